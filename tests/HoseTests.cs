/*
 * Tests the elastic hose, which hangs a simulated tube between two endpoint transforms and
 * rebuilds its mesh. Ring reads back the centre of one tube ring by averaging that ring's
 * vertices. This works because the hose object sits at the origin, and it lets the tests check
 * sag, resting on colliders, rebuilds after teleports and edit-mode previews. The tension checks
 * compare the hose against HoseTension.Calculate.
 */
using M2FT;
using UnityEngine;
using Xunit;
using static Check;

/// <summary>Job 9: the elastic hose.</summary>
public class HoseTests
{
    static ElasticHose Hose(Vector3 start, Vector3 end)
    {
        // Each hose starts from a reset engine loop, with plain transforms as endpoints.
        EngineLoop.Reset();
        var hose = new GameObject("hose").AddComponent<ElasticHose>();
        hose.startPoint = new GameObject("start").transform;
        hose.startPoint.position = start;
        hose.endPoint = new GameObject("end").transform;
        hose.endPoint.position = end;
        return hose;
    }

    static MeshFilter Filter(ElasticHose hose) => hose.GetComponentsInChildren<MeshFilter>(true)[0];

    /// <summary>The centre of a ring of the tube, from the mesh (the hose object sits at the origin).</summary>
    static Vector3 Ring(ElasticHose hose, int ring)
    {
        var vertices = Filter(hose).sharedMesh.vertices;
        var sum = Vector3.zero;
        // Each ring stores radialSides + 1 vertices, which sets the stride. Only the first
        // radialSides are summed, leaving out the last one, which repeats the first vertex at the
        // seam.
        for (int side = 0; side < hose.radialSides; side++) sum += vertices[ring * (hose.radialSides + 1) + side];
        return sum / hose.radialSides;
    }

    [Fact]
    public void TheHoseHangsAsACappedTubeBetweenItsEnds()
    {
        var hose = Hose(new Vector3(0, 1, 0), new Vector3(1, 1, 0));
        EngineLoop.Run(1);
        // There are 33 rings of 9 vertices, which means 32 segments and 8 sides plus the seam
        // vertex, plus two caps of 10 vertices each.
        Assert.Equal(33 * 9 + 2 * 10, Filter(hose).sharedMesh.vertices.Length);
        Assert.Equal("Standard", Filter(hose).GetComponent<MeshRenderer>().sharedMaterial.shader.name);
        Near(hose.startPoint.position, Ring(hose, 0));
        Near(hose.endPoint.position, Ring(hose, 32));
        Assert.True(Ring(hose, 16).y < .9f);

        hose = Hose(new Vector3(0, 2, 0), new Vector3(0, 1, 0));
        EngineLoop.RunFrame(.02f);
        // A vertical hose must bow sideways after one frame, with its middle more than 0.1 off the
        // axis.
        Assert.True(Ring(hose, 16).x > .1f);
    }

    [Fact]
    public void TheHoseRestsOnABoxButNotOnIgnoredCollidersOrTriggers()
    {
        for (int setup = 0; setup < 3; setup++)
        {
            var hose = Hose(new Vector3(0, 1, 0), new Vector3(1, 1, 0));
            var box = Example.Rig.Box("box", null, new Vector3(.5f, .4f, 0), new Vector3(2, 1, 1)).GetComponent<Collider>();
            // The three setups are a solid box, a box on the ignore list, and a trigger box.
            if (setup == 1) hose.ignoreColliders = new[] { box };
            box.isTrigger = setup == 2;
            EngineLoop.Run(1);
            // On a solid box, every inner ring must rest above the box top at y = 0.9 by at least
            // 0.4 of the thickness.
            if (setup == 0) for (int ring = 1; ring < 32; ring++) Assert.True(Ring(hose, ring).y > .9f + hose.thickness * .4f);
            else Assert.True(Ring(hose, 16).y < .85f);
        }
    }

    [Fact]
    public void TheHosePullsItsDynamicEndBodiesOnceStretched()
    {
        var hose = Hose(new Vector3(0, 1, 0), new Vector3(1, 1, 0));
        hose.hoseLength = .5f;
        var a = hose.startPoint.gameObject.AddComponent<Rigidbody>();
        var b = hose.endPoint.gameObject.AddComponent<Rigidbody>();
        EngineLoop.RunFrame(.02f);
        // 250 × Lerp(0.1, 1, 0.65) = 250 × 0.685 = 171.25.
        float strength = 250 * Mathf.Lerp(.1f, 1, .65f);
        // The endpoints are 1 m apart on a 0.5 m hose, so the stretch passed in is 0.5.
        Assert.Equal(HoseTension.Calculate(.5f, 0, strength, 25, 500, 2, .02f), hose.CurrentTension, 3);
        // The pull draws the start body toward +x and the end body toward -x, so the two move
        // toward each other.
        Assert.True(a.velocity.x > 0 && b.velocity.x < 0);
        a.isKinematic = b.isKinematic = true;
        EngineLoop.RunFrame(.02f);
        // Tension stays zero when both bodies are kinematic, and also when the same body is on
        // both ends.
        Assert.Equal(0, hose.CurrentTension);
        a.isKinematic = false;
        hose.startBody = hose.endBody = a;
        EngineLoop.RunFrame(.02f);
        Assert.Equal(0, hose.CurrentTension);
    }

    [Fact]
    public void HoseTensionIsZeroWhenSlackOrInvalidAndStaysWithinItsCap()
    {
        // With these inputs the tension is 100 / 1.24 ≈ 80.65.
        Assert.Equal(100 / 1.24f, HoseTension.Calculate(1, 0, 100, 10, 1000, 1, .02f), 3);
        // The tension is zero in each of these cases: no stretch, a time step of 0, a cap of 0, or
        // a zero sixth argument.
        Assert.Equal(0, HoseTension.Calculate(0, 5, 100, 10, 1000, 1, .02f));
        Assert.Equal(0, HoseTension.Calculate(1, 0, 100, 10, 1000, 1, 0));
        Assert.Equal(0, HoseTension.Calculate(1, 0, 100, 10, 0, 1, .02f));
        Assert.Equal(0, HoseTension.Calculate(1, 0, 100, 10, 1000, 0, .02f));
        // The raw value of about 80.65 is over the cap of 50, so 50 is returned.
        Assert.Equal(50, HoseTension.Calculate(1, 0, 100, 10, 50, 1, .02f));
        // A small stretch against a strongly negative second argument gives zero, never a negative
        // tension.
        Assert.Equal(0, HoseTension.Calculate(.1f, -100, 100, 10, 1000, 1, .02f));
    }

    [Fact]
    public void TheHoseRebuildsOnATeleportNewEndpointsOrNewSizesAndHidesWithoutAnEnd()
    {
        var hose = Hose(new Vector3(0, 1, 0), new Vector3(1, 1, 0));
        hose.hoseLength = 1;
        hose.startPoint.gameObject.AddComponent<Rigidbody>();
        hose.endPoint.gameObject.AddComponent<Rigidbody>();
        EngineLoop.Run(.1f);
        // A 5 m jump of the endpoint in one frame counts as a teleport. That frame rebuilds the
        // tube with no tension, and the pull resumes on the next frame.
        hose.endPoint.position += new Vector3(5, 0, 0);
        EngineLoop.RunFrame(.02f);
        Assert.Equal(0, hose.CurrentTension);
        Assert.True(Ring(hose, 16).x > 2);
        EngineLoop.RunFrame(.02f);
        Assert.True(hose.CurrentTension > 0);

        // With a reset distance of 0, the endpoint change through SetEndpoints must rebuild
        // straight to the far end.
        hose.teleportResetDistance = 0;
        var far = new GameObject("far").transform;
        far.position = new Vector3(0, 1, 20);
        hose.SetEndpoints(hose.startPoint, far);
        EngineLoop.RunFrame(.02f);
        Assert.True(Ring(hose, 16).z > 9);

        hose.segments = 16;
        EngineLoop.RunFrame(.02f);
        // 16 segments give 17 rings of 9 vertices plus the two caps of 10.
        Assert.Equal(17 * 9 + 2 * 10, Filter(hose).sharedMesh.vertices.Length);
        var renderer = Filter(hose).GetComponent<MeshRenderer>();
        hose.endPoint = null;
        EngineLoop.RunFrame(.02f);
        // A missing endpoint hides the renderer.
        Assert.False(renderer.enabled);
    }

    [Fact]
    public void InEditModeTheHosePreviewsWithoutSimulatingAndValidationClampsItsSettings()
    {
        var hose = Hose(new Vector3(0, 1, 0), new Vector3(1, 1, 0));
        // Outside play mode, OnValidate clamps segments to 128, radialSides to 3 and stiffness to
        // 1.
        Application.isPlaying = false;
        hose.segments = 1000;
        hose.radialSides = 1;
        hose.stiffness = 2;
        hose.SendMessage("OnValidate");
        Assert.Equal((128, 3, 1f), (hose.segments, hose.radialSides, hose.stiffness));
        hose.segments = 8;
        hose.hoseLength = .5f;
        hose.startPoint.gameObject.AddComponent<Rigidbody>();
        hose.endPoint.gameObject.AddComponent<Rigidbody>();
        EngineLoop.Run(.5f);
        // The edit-mode preview does not simulate, so the hose pulls nothing even though it is
        // stretched between bodies.
        Assert.Equal(0, hose.CurrentTension);
        hose.hoseLength = 0;
        hose.endPoint.position = new Vector3(2, 1, 0);
        EngineLoop.RunFrame(.02f);
        // The expected sag of the middle ring is √(2.3² − 4) × 0.35 = √1.29 × 0.35 ≈ 0.40, which
        // puts it at y ≈ 0.60.
        Near(new Vector3(1, 1 - Mathf.Sqrt(2.3f * 2.3f - 4) * .35f, 0), Ring(hose, 4));
    }
}
