/*
 * Tests emitting and the fluid simulation. The emitter's rate, cone and inherited body velocity
 * are checked, along with capacity and Clear. The simulation checks cover gravity and lifetime,
 * neighbour repulsion, bouncing, pooling, adhesion coating, burning drops sticking, deposit
 * merging, splashes, pushes on rigid bodies and ignored colliders. Drops are read back through the
 * Check helpers, which read private drop fields by name.
 */
using System.Linq;
using Example;
using M2FT;
using UnityEngine;
using Xunit;
using static Check;

/// <summary>Jobs 4 and 5: emitting, and the fluid simulation.</summary>
public class FluidTests
{
    static FluidEmitter Emitter(FluidWorld world)
    {
        var emitter = new GameObject("emitter").AddComponent<FluidEmitter>();
        emitter.world = world;
        return emitter;
    }

    /// <summary>
    /// The dot product is clamped because rounding can push it just past ±1, where Acos returns
    /// NaN.
    /// </summary>
    static float Angle(Vector3 a, Vector3 b) => System.MathF.Acos(Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1, 1)) * Mathf.Rad2Deg;

    [Fact]
    public void TheEmitterEmitsItsRateOnlyWhileOnWithAWorld()
    {
        var world = World();
        var emitter = Emitter(world);
        EngineLoop.Run(1);
        // At the emitter's default rate, one second gives 79 or 80 drops, depending on how the
        // fractional emission rounds.
        Assert.InRange(world.ActiveCount, 79, 80);
        emitter.emitting = false;
        EngineLoop.Run(.5f);
        emitter.emitting = true;
        // Neither switching emitting off nor removing the world may add any drops, so the count
        // must not change.
        emitter.world = null;
        EngineLoop.Run(.5f);
        Assert.InRange(world.ActiveCount, 79, 80);
    }

    [Fact]
    public void EmittedDirectionsStayInTheConeAndCarryTheBodysVelocity()
    {
        var world = World();
        var emitter = Emitter(world);
        emitter.transform.rotation = Quaternion.Euler(0, 90, 0);
        // 500 per second over a 0.02 s frame gives exactly 10 drops.
        emitter.particlesPerSecond = 500;
        emitter.spread = 10;
        emitter.coherentStream = false;
        EngineLoop.RunFrame(.02f);
        var velocities = Rig.Drops(world).Select(V).ToList();
        Assert.Equal(10, velocities.Count);
        // Every direction lies within the 10° spread, and at least one lies beyond 2°, which shows
        // the directions are spread rather than all on the axis.
        Assert.All(velocities, v => Assert.InRange(Angle(v, Vector3.right), 0, 10.01f));
        Assert.True(velocities.Max(v => Angle(v, Vector3.right)) > 2);
        world.Clear();
        emitter.coherentStream = true;
        EngineLoop.RunFrame(.02f);
        // A coherent stream gives every drop in the frame the same velocity.
        Assert.Single(Rig.Drops(world).Select(V).Distinct());
        world.Clear();
        emitter.spread = 0;
        emitter.inheritVelocity = emitter.gameObject.AddComponent<Rigidbody>();
        emitter.inheritVelocity.velocity = new Vector3(0, 3, 0);
        EngineLoop.RunFrame(.02f);
        // The emitter faces +x after the 90° yaw. The expected velocity is the emitter's speed of
        // 8 along +x plus the body's 3 upward.
        Assert.All(Rig.Drops(world), d => Near(new Vector3(8, 3, 0), V(d)));
    }

    [Fact]
    public void EmitIsRefusedWhenEverySlotIsAliveAndClearEmptiesTheWorld()
    {
        var world = World();
        // Every slot is filled with a live drop, so one more emit must be refused.
        for (int i = 0; i < world.capacity; i++) Drop(world, new Vector3(i, 0, 0), Vector3.zero);
        Assert.False(world.Emit(Vector3.zero, Vector3.zero, false));
        EngineLoop.Run(.2f);
        Assert.NotEmpty(LiquidMesh(world).vertices);
        world.Clear();
        Assert.Equal(0, world.ActiveCount);
        Assert.Empty(Rig.Drops(world));
        // Clear must empty the drop list and the liquid mesh, and must free slots so that emitting
        // works again.
        Assert.Empty(LiquidMesh(world).vertices);
        Assert.True(world.Emit(Vector3.zero, Vector3.zero, false));
    }

    [Fact]
    public void DropsFallUnderGravityAndDieAtTheEndOfTheirLife()
    {
        var world = World(-9.81f);
        world.lifetime = 1;
        var drop = Drop(world, new Vector3(0, 10, 0), Vector3.zero);
        EngineLoop.Run(.5f);
        // From rest, v = -9.81 × 0.5 = -4.905 and y = 10 - 0.5 × 9.81 × 0.25 ≈ 8.774. The ranges
        // allow for stepping error.
        Assert.InRange(V(drop).y, -4.95f, -4.85f);
        Assert.InRange(P(drop).y, 8.7f, 8.8f);
        EngineLoop.Run(.6f);
        // At 1.1 s the drop has passed its one-second lifetime.
        Assert.Equal(0, world.ActiveCount);
    }

    [Fact]
    public void NeighboursInsideTwoRadiiPushApartWithEqualAndOppositeForces()
    {
        var world = World();
        var a = Drop(world, Vector3.zero, Vector3.zero);
        var b = Drop(world, new Vector3(.05f, 0, 0), Vector3.zero);
        EngineLoop.Run(.1f);
        // The drops start 0.05 apart and must be pushed beyond 0.06.
        Assert.True(Vector3.Distance(P(a), P(b)) > .06f);
        Assert.True(V(b).x > 0);
        // The velocities summing to zero shows that the two pushes are equal and opposite.
        Near(Vector3.zero, V(a) + V(b));
    }

    [Fact]
    public void ADropBouncesOffABoxWithRestitutionAndFriction()
    {
        var world = World();
        world.splashCount = 0;
        Rig.Box("wall", null, new Vector3(0, 0, 1), new Vector3(2, 2, .2f));
        var drop = Drop(world, Vector3.zero, new Vector3(1, 0, 5));
        EngineLoop.Run(.4f);
        // The incoming velocity is (1, 0, 5). The expected result shows the normal speed of 5
        // reversed and scaled to 0.5, and the sliding speed of 1 cut to 0.35.
        Near(new Vector3(.35f, 0, -.5f), V(drop));
        // The wall's near face is at z = 0.9, and the drop must end at least one radius in front
        // of it.
        Assert.True(P(drop).z < .9f - world.radius);
        Assert.False(Is(drop, "attached"));
    }

    [Fact]
    public void ADropPoolsOnGroundFacingUpButNotOnASteepSlope()
    {
        var world = World(-9.81f);
        world.splashCount = 0;
        // The ground box's top face is at y = 0. The slope is tilted 70° about z, which is too
        // steep to pool on.
        Rig.Box("ground", null, new Vector3(0, -.5f, 0), new Vector3(4, 1, 4));
        var slope = Rig.Box("slope", null, new Vector3(10, -.5f, 0), new Vector3(4, .05f, 4));
        slope.transform.rotation = Quaternion.Euler(0, 0, 70);
        var pooled = Drop(world, new Vector3(0, .5f, 0), new Vector3(1, 0, 0));
        var sliding = Drop(world, new Vector3(10.4f, 2, 0), Vector3.zero);
        EngineLoop.Run(1);
        Assert.True(Is(pooled, "pooled") && Is(pooled, "attached"));
        Assert.InRange(P(pooled).y, 0, .01f);
        var rest = P(pooled);
        EngineLoop.Run(1);
        // A pooled drop must stay put for another full second.
        Near(rest, P(pooled));
        Assert.False(Is(sliding, "attached"));
        Assert.True(V(sliding).x < 0);
    }

    [Fact]
    public void ADropCoatsAColliderOnAnAdhesionLayer()
    {
        var world = World();
        // The mask 1 << 8 selects layer 8, which is the layer the coated box is given.
        world.adhesionLayers = 1 << 8;
        var coated = Rig.Box("coated", null, new Vector3(0, 0, 1), new Vector3(.1f, .1f, .2f));
        coated.layer = 8;
        var drop = Drop(world, Vector3.zero, new Vector3(0, 0, 3));
        EngineLoop.Run(.5f);
        Assert.True(Is(drop, "adhesionCoating") && Is(drop, "attached") && !Is(drop, "pooled"));
        // A coated drop records how many times it coated, and here that count is expected to be
        // between 2 and 9.
        Assert.InRange(Rig.Get<int>(drop, "coatCount"), 2, 9);
    }

    [Fact]
    public void BurningDropsStickAndFollowTheirColliderUnlessStickBurningIsOff()
    {
        var world = World();
        world.splashCount = 0;
        var wall = Rig.Box("wall", null, new Vector3(0, 0, 1), new Vector3(2, 2, .2f));
        var drop = Drop(world, Vector3.zero, new Vector3(0, 0, 3), true);
        EngineLoop.Run(.5f);
        Assert.True(Is(drop, "attached") && !Is(drop, "pooled"));
        var stuck = P(drop);
        wall.transform.position += new Vector3(1, 0, 0);
        // The wall moves 1 m along x, and the stuck drop must follow within one 0.02 s step.
        EngineLoop.Run(.02f);
        Near(stuck + new Vector3(1, 0, 0), P(drop));
        world.Clear();
        world.stickBurning = false;
        drop = Drop(world, Vector3.zero, new Vector3(1, 0, 3), true);
        EngineLoop.Run(.5f);
        Assert.False(Is(drop, "attached"));
    }

    [Fact]
    public void ADepositNearAMatchingOneIsMerged()
    {
        var world = World(-9.81f);
        world.splashCount = 0;
        Rig.Box("ground", null, new Vector3(0, -.5f, 0), new Vector3(4, 1, 4));
        var first = Drop(world, new Vector3(0, .05f, 0), Vector3.zero);
        EngineLoop.Run(.3f);
        // The second drop lands 0.03 from the pooled first one and is merged into it, so only one
        // drop stays active.
        Drop(world, new Vector3(.03f, .05f, 0), Vector3.zero);
        EngineLoop.Run(.3f);
        Assert.Equal(1, world.ActiveCount);
        Assert.True(Is(first, "pooled"));
        world.mergeNearbyDeposits = false;
        Drop(world, new Vector3(.03f, .05f, 0), Vector3.zero);
        EngineLoop.Run(.3f);
        Assert.Equal(2, world.ActiveCount);
    }

    [Fact]
    public void AFastHitSplashesSmallerDropsOnce()
    {
        var world = World();
        Rig.Box("wall", null, new Vector3(0, 0, 1), new Vector3(4, 4, .2f));
        var drop = Drop(world, Vector3.zero, new Vector3(0, 0, 10));
        EngineLoop.Run(.5f);
        var drops = Rig.Drops(world);
        // A 10 m/s hit gives exactly the original drop plus splashCount new drops. This shows the
        // splash drops do not splash again.
        Assert.Equal(1 + world.splashCount, drops.Count);
        Assert.All(drops, d => Assert.True(Is(d, "splash")));
        // Only the spawned splash drops have a size of 0.55.
        Assert.Equal(world.splashCount, drops.Count(d => Rig.Get<float>(d, "size") == .55f));
    }

    [Fact]
    public void DropsPushDynamicBodiesWithACappedImpulse()
    {
        var world = World();
        world.splashCount = 0;
        world.particleMass = 1;
        var dynamic = Rig.Box("dynamic", null, new Vector3(0, 0, 1), Vector3.one * .5f).AddComponent<Rigidbody>();
        var kinematic = Rig.Box("kinematic", null, new Vector3(5, 0, 1), Vector3.one * .5f).AddComponent<Rigidbody>();
        kinematic.isKinematic = true;
        Drop(world, Vector3.zero, new Vector3(0, 0, 5));
        Drop(world, new Vector3(5, 0, 0), new Vector3(0, 0, 5));
        EngineLoop.Run(.3f);
        // A 1 kg drop at 5 m/s leaves the dynamic box moving at 0.5 along z, while the kinematic
        // box is not moved at all.
        Near(new Vector3(0, 0, .5f), dynamic.velocity);
        Near(Vector3.zero, kinematic.velocity);
    }

    [Fact]
    public void IgnoredCollidersArePassedThroughAndLetStuckDropsFall()
    {
        var world = World();
        var wall = Rig.Box("wall", null, new Vector3(0, 0, 1), new Vector3(2, 2, .2f));
        var other = Rig.Box("other", null, new Vector3(5, 0, 1), new Vector3(2, 2, .2f));
        world.ignoreColliders = new Collider[] { wall.GetComponent<Collider>() };
        var through = Drop(world, Vector3.zero, new Vector3(0, 0, 3));
        var stuck = Drop(world, new Vector3(5, 0, 0), new Vector3(0, 0, 3), true);
        EngineLoop.Run(.6f);
        // The ignored wall spans z from 0.9 to 1.1, so z > 1.2 means the drop passed through it.
        Assert.True(P(through).z > 1.2f);
        Assert.True(Is(stuck, "attached"));
        // Changing the ignore list at runtime releases a drop that is stuck to the newly ignored
        // collider.
        world.ignoreColliders = new Collider[] { other.GetComponent<Collider>() };
        Physics.gravity = new Vector3(0, -9.81f, 0);
        EngineLoop.Run(.2f);
        Assert.False(Is(stuck, "attached"));
        // Gravity is switched on only now. After 0.2 s a free fall reaches about -1.96, so a speed
        // below -1 shows the drop is falling.
        Assert.True(V(stuck).y < -1);
    }
}
