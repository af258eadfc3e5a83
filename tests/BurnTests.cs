/*
 * Tests the burn lease and the burn clock. The lease keeps an ignitable target's self-damage flag
 * off until it is released and the target's fire has gone out, and then it restores the flag and
 * removes itself. The clock is fed burn time through Refresh and pays an amount out of Advance in
 * batches, with the remainder paid when the burn ends.
 */
using System.Linq;
using FistVR;
using M2FT;
using UnityEngine;
using Xunit;

/// <summary>Jobs 11 and 12: the burn lease and the burn clock.</summary>
public class BurnTests
{
    [Fact]
    public void TheLeasePutsSelfDamageBackOnlyAfterReleaseAndOnceTheFireIsOut()
    {
        EngineLoop.Reset();
        var target = new GameObject("target").AddComponent<FVRIgnitable>();
        target.BurnTime = 1;
        target.DamagesSelf = false;
        var lease = new GameObject("lease").AddComponent<NativeBurnLease>();
        lease.target = target;
        lease.originalSelfDamage = true;
        lease.marker = lease.gameObject.AddComponent<ParticleSystem>();
        lease.marker.Emit(new ParticleSystem.EmitParams { startLifetime = 10 }, 3);
        FXM.Ignite(target, 1);
        // One second of burn has passed, but the lease is not released yet, so self-damage must
        // stay off and the lease must still exist.
        EngineLoop.Run(1.5f);
        Assert.False(target.DamagesSelf);
        Assert.True(lease);
        // The target is lit again before release, so the release has to wait for this second fire
        // to end.
        FXM.Ignite(target, 1);
        // Releasing clears the marker's particles at once, even though they were emitted with a
        // ten second lifetime.
        lease.Release();
        Assert.Equal(0, lease.marker.particleCount);
        // After 0.5 s the new one-second fire is still burning, so the flag stays off. After 1.1 s
        // it is out, so the original value is restored and the lease destroys its own object.
        EngineLoop.Run(.5f);
        Assert.False(target.DamagesSelf);
        EngineLoop.Run(.6f);
        Assert.True(target.DamagesSelf);
        Assert.False(lease.gameObject);

        // A lease with no target removes itself within one frame.
        var orphan = new GameObject("orphan").AddComponent<NativeBurnLease>();
        EngineLoop.RunFrame(.02f);
        Assert.False(orphan.gameObject);
    }

    [Fact]
    public void TheBurnClockPaysInBatchesAndTheRestWhenTheBurnEnds()
    {
        var clock = new BurnClock();
        Assert.Equal(0, clock.Advance(.1f));
        // The second, shorter refresh does not cut the burn down to 0.5 s, because the expected
        // payments below run for 22 steps of 0.0625 s, which is 1.375 s.
        clock.Refresh(1.375f);
        clock.Refresh(.5f);
        Assert.Equal(0, clock.Advance(0));
        Assert.Equal(0, clock.Advance(-1));
        var paid = Enumerable.Range(0, 24).Select(_ => clock.Advance(.0625f)).ToList();
        // 2.5 is paid every fourth step (0.25 s), which is 10 per second. At step 22 the burn ends
        // and the unpaid 0.125 s yields 1.25. The total is 5 × 2.5 + 1.25 = 13.75, which matches
        // 1.375 s × 10, and the last two steps pay nothing.
        var expected = Enumerable.Range(1, 24).Select(step => step <= 20 && step % 4 == 0 ? 2.5f : step == 22 ? 1.25f : 0).ToList();
        Assert.Equal(expected, paid);
        Assert.False(clock.Burning);
    }
}
