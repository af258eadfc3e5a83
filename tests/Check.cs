/*
 * Holds the helpers the tests share. They include a vector assertion with a distance tolerance, a
 * fresh fluid world built after resetting the engine loop and setting gravity, and readers that
 * pull a drop's private fields by name through Rig. Test parallelisation is turned off for the
 * whole assembly because every test resets and drives the same global engine loop and
 * Physics.gravity.
 */
using System.Linq;
using Example;
using M2FT;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared checks and a bare fluid world for the tests.</summary>
static class Check
{
    /// <summary>
    /// The tolerance applies to the length of the difference vector, so it bounds the straight-line
    /// distance rather than each axis separately.
    /// </summary>
    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// Gravity defaults to zero so that drops stay where they were put unless a test asks for a
    /// fall.
    /// </summary>
    public static FluidWorld World(float gravity = 0)
    {
        EngineLoop.Reset();
        Physics.gravity = new Vector3(0, gravity, 0);
        return new GameObject("world").AddComponent<FluidWorld>();
    }

    /// <summary>Emits one drop and returns it.</summary>
    public static object Drop(FluidWorld world, Vector3 position, Vector3 velocity, bool burning = false)
    {
        // This relies on the newly emitted drop being the last entry in Rig.Drops.
        Assert.True(world.Emit(position, velocity, burning));
        return Rig.Drops(world).Last();
    }

    /// <summary>
    /// These read the drop's private "p" and "v" fields and any named bool flag, so renaming those
    /// fields breaks every test that uses them.
    /// </summary>
    public static Vector3 P(object drop) => Rig.Get<Vector3>(drop, "p");
    public static Vector3 V(object drop) => Rig.Get<Vector3>(drop, "v");
    public static bool Is(object drop, string flag) => Rig.Get<bool>(drop, flag);
    /// <summary>
    /// This takes the first MeshFilter under the world, including inactive ones, which is assumed
    /// to be the liquid mesh.
    /// </summary>
    public static Mesh LiquidMesh(FluidWorld world) => world.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
    public static ParticleSystem Effect(FluidWorld world, string name) =>
        world.GetComponentsInChildren<ParticleSystem>(true).First(p => p.gameObject.name == name);
}
