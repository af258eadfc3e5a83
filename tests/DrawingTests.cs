/*
 * Tests how the fluid world is drawn. This covers the merged liquid surface and its build limits,
 * adaptive surface resolution, octahedron drops when merging is off, the fire, smoke and ember
 * effects drawn as cubes, and lighting game ignitables through the game's own fire. Target builds
 * a box with an optional Damageable and an ignitable that has a spawn point, so the ignition tests
 * can vary one property at a time.
 */
using System.Collections.Generic;
using System.Linq;
using FistVR;
using M2FT;
using UnityEngine;
using Xunit;
using static Check;

/// <summary>Jobs 6, 7 and 8: the liquid mesh, the fire, and setting targets alight.</summary>
public class DrawingTests
{
    [Fact]
    public void TheMergedSurfaceIsOneClosedMeshInTheWorldsLocalSpace()
    {
        var world = World();
        // The world is moved to x = 10 so that the vertex bound checked below proves the mesh is
        // in the world's local space rather than world space.
        world.transform.position = new Vector3(10, 0, 0);
        Drop(world, new Vector3(10, 0, 0), Vector3.zero);
        Drop(world, new Vector3(10.06f, 0, 0), Vector3.zero);
        EngineLoop.Run(.3f);
        var mesh = LiquidMesh(world);
        Assert.NotEmpty(mesh.triangles);
        Assert.Equal(mesh.vertices.Length, mesh.normals.Length);
        Assert.Equal(mesh.vertices.Length, mesh.uv.Length);
        // The drops sit at world x = 10 to 10.06, so every local vertex being within 0.3 of the
        // origin rules out world coordinates.
        Assert.All(mesh.vertices, v => Assert.InRange(v.magnitude, 0, .3f));
        // Each edge is counted with its vertex pair sorted. In a closed surface every edge belongs
        // to exactly two triangles, so any count of 1 means a hole and 3 or more means a
        // non-manifold seam.
        var edges = new Dictionary<(int, int), int>();
        for (int t = 0; t < mesh.triangles.Length; t += 3)
            for (int k = 0; k < 3; k++)
            {
                int a = mesh.triangles[t + k], b = mesh.triangles[t + (k + 1) % 3];
                var edge = (System.Math.Min(a, b), System.Math.Max(a, b));
                edges[edge] = edges.GetValueOrDefault(edge) + 1;
            }
        Assert.All(edges.Values, n => Assert.Equal(2, n));
    }

    [Fact]
    public void ABuildOverItsBudgetOrSizeCapsFailsAndKeepsTheLastMesh()
    {
        EngineLoop.Reset();
        // With a budget of 0, the first build below is expected to succeed.
        var surface = new FluidSurface { BudgetMilliseconds = 0 };
        var mesh = new Mesh();
        var origin = new GameObject("origin").transform;
        var drop = new List<FluidSurface.Particle> { new() { rotation = Quaternion.identity, scale = Vector3.one * .1f } };
        Assert.True(surface.Build(drop, mesh, origin, .02f, .2f));
        var built = mesh.vertices;
        Assert.NotEmpty(built);
        var huge = new List<FluidSurface.Particle> { new() { rotation = Quaternion.identity, scale = Vector3.one * 10 } };
        // A drop with a scale of 10 exceeds the size caps, so the build fails.
        Assert.False(surface.Build(huge, mesh, origin, .02f, .2f));
        surface.BudgetMilliseconds = 1e-6f;
        // A 0.005 cell with an almost zero time budget runs out of time. Neither failed build may
        // touch the mesh, so the vertices from the first build must remain.
        Assert.False(surface.Build(drop, mesh, origin, .005f, .2f));
        Assert.Same(built, mesh.vertices);
    }

    [Fact]
    public void AdaptiveQualityCoarsensWhileFramesAreSlowAndRefinesOnlyAfter45QuickFrames()
    {
        var world = World();
        Drop(world, Vector3.zero, Vector3.zero);
        // Twenty frames at 0.05 s (20 fps) are slow enough to coarsen the resolution above 1.
        for (int i = 0; i < 20; i++) EngineLoop.RunFrame(.05f);
        Assert.True(world.ActualSurfaceResolution > 1);
        while (Time.smoothDeltaTime > 1 / world.targetFrameRate) EngineLoop.RunFrame(.02f);
        EngineLoop.RunFrame(.02f);
        float coarse = world.ActualSurfaceResolution;
        // One frame plus these 43 make 44 quick frames with the resolution unchanged. The 0.1 s
        // run that follows adds 5 more frames, and by then the resolution must have refined.
        for (int i = 0; i < 43; i++)
        {
            EngineLoop.RunFrame(.02f);
            Assert.Equal(coarse, world.ActualSurfaceResolution);
        }
        EngineLoop.Run(.1f);
        Assert.True(world.ActualSurfaceResolution < coarse);
    }

    [Fact]
    public void WithoutTheMergedSurfaceEachDropIsAnOctahedron()
    {
        var world = World();
        world.mergedSurface = false;
        for (int i = 0; i < 3; i++) Drop(world, new Vector3(i, 0, 0), Vector3.zero);
        EngineLoop.Run(.3f);
        // Each octahedron has 6 vertices and 8 triangles, so 3 drops give 18 vertices and 3 × 8 ×
        // 3 = 72 triangle indices.
        Assert.Equal(18, LiquidMesh(world).vertices.Length);
        Assert.Equal(3 * 8 * 3, LiquidMesh(world).triangles.Length);
    }

    [Fact]
    public void BurningDropsFeedFireSmokeAndEmbersDrawnAsCubes()
    {
        var world = World();
        world.flameRollSpeed = 10;
        for (int i = 0; i < 5; i++) Drop(world, new Vector3(i * .5f, 0, 0), Vector3.zero, true);
        EngineLoop.Run(.5f);
        var effects = new[] { "Fire particles", "Smoke particles", "Ember particles" }.Select(n => Effect(world, n)).ToList();
        Assert.All(effects, e => Assert.True(e.particleCount > 0));
        var fire = effects[0].GetComponent<ParticleSystemRenderer>();
        Assert.Equal(ParticleSystemRenderMode.Mesh, fire.renderMode);
        // There are 24 vertices, four per face, and 36 indices, which are 12 triangles, two per
        // face.
        Assert.Equal(24, fire.mesh.vertices.Length);
        Assert.Equal(36, fire.mesh.triangles.Length);
        var block = new MaterialPropertyBlock();
        fire.GetPropertyBlock(block);
        Assert.Equal(6, block.GetFloat("_RollSpeed"));
        // Asking for a cube of zero size still gives a 0.001 cube instead of a degenerate mesh.
        Near(Vector3.one * .001f, FireCubeMesh.Create(Vector3.zero).bounds.size, 1e-6f);

        var renderers = world.GetComponentsInChildren<Renderer>(true);
        // Disabling the world must disable every renderer under it, and enabling it must turn them
        // all back on.
        world.enabled = false;
        Assert.All(renderers, r => Assert.False(r.enabled));
        world.enabled = true;
        Assert.All(renderers, r => Assert.True(r.enabled));
        world.Clear();
        Assert.All(effects, e => Assert.Equal(0, e.particleCount));
        // Destroying the world must take the effect systems and the generated fire mesh with it
        // after one frame.
        Object.Destroy(world.gameObject);
        EngineLoop.RunFrame(.02f);
        Assert.All(effects, e => Assert.False(e));
        Assert.False(fire.mesh);
    }

    [Fact]
    public void FirePatchesAreCappedAtMaxFirePatches()
    {
        var world = World();
        // With 20 burning drops and a cap of 8, the smoke count equals the cap after one frame.
        world.maxFirePatches = 8;
        world.smokeAmount = 3;
        for (int i = 0; i < 20; i++) Drop(world, new Vector3(i * .5f, 0, 0), Vector3.zero, true);
        EngineLoop.RunFrame(.1f);
        Assert.Equal(8, Effect(world, "Smoke particles").particleCount);
    }

    /// <summary>
    /// This builds a half-metre box with an optional Damageable, and an ignitable whose spawn point
    /// is a child of the box, which is where fire visuals are looked for.
    /// </summary>
    static (GameObject box, FVRIgnitable ignitable) Target(Vector3 position, bool damageable = true)
    {
        var box = Example.Rig.Box("target", null, position, Vector3.one * .5f);
        if (damageable) box.AddComponent<Damageable>();
        var ignitable = box.AddComponent<FVRIgnitable>();
        ignitable.SpawnPoint = new GameObject("spawn").transform;
        ignitable.SpawnPoint.SetParent(box.transform, false);
        return (box, ignitable);
    }

    [Fact]
    public void ABurningDropLightsADamageableIgnitableTargetThroughTheGamesFire()
    {
        var world = World();
        // Turning splashes off keeps the single burning drop from breaking into extra drops before
        // it reaches the box.
        world.splashCount = 0;
        var (box, ignitable) = Target(new Vector3(0, 0, 1));
        // This stands in for an effect already under the spawn point, so the test can show that
        // the cube visual is a separate new object.
        var existing = new GameObject("existing effect").AddComponent<ParticleSystem>();
        existing.transform.SetParent(ignitable.SpawnPoint, false);
        Drop(world, Vector3.zero, new Vector3(0, 0, 4), true);
        EngineLoop.Run(.5f);
        Assert.True(ignitable.IsOnFire());
        Assert.Single(box.transform.GetComponentsInChildren<FluidBurnTarget>(true));
        var visual = Assert.Single(ignitable.SpawnPoint.GetComponentsInChildren<NativeCubeFireVisual>(true));
        Assert.NotSame(existing.gameObject, visual.gameObject);
        var renderer = visual.GetComponent<ParticleSystemRenderer>();
        Assert.Equal(24, renderer.mesh.vertices.Length);
        // The visual's material is a separate instance that shares the world flame material's
        // shader.
        Assert.NotSame(world.flameMaterial, renderer.sharedMaterial);
        Assert.Equal(world.flameMaterial.shader, renderer.sharedMaterial.shader);
        EngineLoop.Run(1);
        // After a second more, the world's own fire particles are gone, so the burning carries on
        // only through the target's fire.
        Assert.Equal(0, Effect(world, "Fire particles").particleCount);

        // After the ignitable's full BurnTime the fire is out. The burn target component is
        // removed, and the visual's mesh and material instance are destroyed.
        EngineLoop.Run(ignitable.BurnTime);
        Assert.False(ignitable.IsOnFire());
        Assert.Empty(box.transform.GetComponentsInChildren<FluidBurnTarget>(true));
        Assert.False(renderer.mesh);
        Assert.False(renderer.sharedMaterial);
    }

    [Fact]
    public void TargetsThatAreNotDamageableIgniteableOrFreeAreNotLitAgain()
    {
        var world = World();
        // The four targets are not damageable, not igniteable, covered by an ignored collider, and
        // already lit through FXM.
        var targets = new[] { Target(new Vector3(0, 0, 1), damageable: false), Target(new Vector3(2, 0, 1)), Target(new Vector3(4, 0, 1)), Target(new Vector3(6, 0, 1)) };
        targets[1].ignitable.Igniteable = false;
        world.ignoreColliders = new[] { targets[2].box.GetComponent<Collider>() };
        FXM.Ignite(targets[3].ignitable, 1);
        // Each drop starts 1 m in front of its own target and flies straight at it.
        foreach (var (box, _) in targets) Drop(world, box.transform.position - new Vector3(0, 0, 1), new Vector3(0, 0, 4), true);
        EngineLoop.Run(.5f);
        Assert.All(targets.Take(3), t => Assert.False(t.ignitable.IsOnFire()));
        // The target that was already burning keeps a single particle system, so no cube visual
        // was added to it.
        Assert.Single(targets[3].ignitable.SpawnPoint.GetComponentsInChildren<ParticleSystem>(true));
        Assert.All(targets, t => Assert.Empty(t.box.transform.GetComponentsInChildren<FluidBurnTarget>(true)));
    }
}
