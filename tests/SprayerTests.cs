/*
 * Tests the sprayer through the Rig test harness. This covers plug-in loading, which queues the
 * asset bundle, the snap of one object onto another's world pose, and the controller's spray
 * sequence of pre-spray, burning emission, burst end, safety, letting go, reserve drain and
 * refill, and mixture switching. Ready fills the reserve and takes hold with both hands before
 * each spray test, and Played counts recorded plays of a sound.
 */
using System.IO;
using System.Linq;
using DalbeTia.M2FT;
using Example;
using FistVR;
using UnityEngine;
using Xunit;
using static Check;

/// <summary>Jobs 1, 2, 3 and 10: loading the plug-in, spraying, switching mixture, snapping.</summary>
public class SprayerTests
{
    [Fact]
    public void LoadingThePluginQueuesItsBundle()
    {
        EngineLoop.Reset();
        OtherLoader.OtherLoader.Queue.Clear();
        new GameObject("BepInEx").AddComponent<M2FTPlugin>();
        var load = Assert.Single(OtherLoader.OtherLoader.Queue);
        Assert.Equal("DalbeTia.M2FT", load.Guid);
        Assert.Equal("m2ft", load.LoadAny);
        // The bundle is loaded from the folder that holds the plug-in assembly.
        Assert.Equal(Path.GetDirectoryName(typeof(M2FTPlugin).Assembly.Location), load.Folder);
    }

    [Fact]
    public void SnapToPointCopiesTheTargetsWorldPose()
    {
        EngineLoop.Reset();
        var parent = new GameObject("parent");
        parent.transform.position = new Vector3(1, 2, 3);
        parent.transform.rotation = Quaternion.Euler(0, 90, 0);
        var target = new GameObject("target");
        target.transform.SetParent(parent.transform, false);
        target.transform.localPosition = new Vector3(1, 0, 0);
        target.transform.localEulerAngles = new Vector3(30, 0, 0);
        var obj = new GameObject("obj");
        var snap = obj.AddComponent<SnapToPoint>();
        snap.Obj = obj;
        snap.Targ = target;
        EngineLoop.RunFrame(.02f);
        // The parent's 90° yaw turns the child's local (1, 0, 0) into (0, 0, -1), which placed at
        // (1, 2, 3) gives (1, 2, 2).
        Near(new Vector3(1, 2, 2), obj.transform.position);
        // A 30° pitch gives a local forward of (0, -0.5, 0.866), and the 90° yaw turns it into
        // (0.866, -0.5, 0).
        Near(new Vector3(.866f, -.5f, 0), obj.transform.forward);
    }

    /// <summary>The rig with a full reserve, both hands holding.</summary>
    static Rig Ready(bool mixtureOne = false)
    {
        var rig = Rig.Build();
        rig.Flipper.m_isLargeAperture = mixtureOne;
        // Five seconds of running lets the reserve fill before the hands take hold.
        EngineLoop.Run(5);
        rig.Grab();
        return rig;
    }

    static int Played(Rig rig, AudioEvent sound) => SM.Played.Count(p => p.sound == sound);

    [Fact]
    public void SprayingStartsAfterThePreSprayAndEmitsBurningDrops()
    {
        var rig = Ready();
        var c = rig.Controller;
        rig.Pull(1, 1);
        // At 0.04 s only the pre-spray sound plays. By 0.08 s the emitter is running with burning
        // drops, and the pre-spray has given way to the spray and start sounds.
        EngineLoop.Run(.04f);
        Assert.True(c.PreSpray.isPlaying);
        Assert.False(rig.Emitter.emitting);
        EngineLoop.Run(.04f);
        Assert.True(rig.Emitter.emitting && rig.Emitter.burning);
        Assert.True(c.Spray.isPlaying && c.start.isPlaying);
        Assert.False(c.PreSpray.isPlaying);
        float reserve = c.quantity;
        EngineLoop.Run(.5f);
        // Half a second of spraying takes 100 off the reserve.
        Assert.Equal(reserve - 100, c.quantity, 1);
        Assert.True(rig.World.ActiveCount > 10);
        Assert.All(Rig.Drops(rig.World), d => Assert.True(Is(d, "burning")));
    }

    [Fact]
    public void ABurstEndsUntilTheGripTriggerIsPulledAgain()
    {
        var rig = Ready();
        rig.Pull(1, 1);
        // By 1.7 s the default 1.5 s burst has ended and the end sound has played once.
        EngineLoop.Run(1.7f);
        Assert.False(rig.Emitter.emitting);
        Assert.Equal(1, Played(rig, rig.Controller.end));
        EngineLoop.Run(.5f);
        Assert.False(rig.Emitter.emitting);
        // Easing the second pull value to 0.7 and back to 1 starts a new burst.
        rig.Pull(1, .7f);
        EngineLoop.Run(.02f);
        rig.Pull(1, 1);
        EngineLoop.Run(.1f);
        Assert.True(rig.Emitter.emitting);
    }

    [Fact]
    public void TheSafetyOrLettingGoStopsTheSpray()
    {
        var rig = Ready();
        var c = rig.Controller;
        // A first value of 0.79 leaves the safety on and nothing is emitted, while 0.8 takes it
        // off.
        rig.Pull(.79f, 1);
        EngineLoop.Run(.5f);
        Assert.False(c.SafetyOff);
        Assert.Equal(0, rig.World.ActiveCount);
        rig.Pull(.8f, 1);
        EngineLoop.Run(.2f);
        Assert.True(rig.Emitter.emitting);
        // Dropping the first value to 0.5 stops the spray and plays the end sound.
        rig.Pull(.5f, 1);
        EngineLoop.Run(.02f);
        Assert.False(rig.Emitter.emitting || c.Spray.isPlaying);
        Assert.Equal(1, Played(rig, c.end));
        rig.Pull(1, 1);
        EngineLoop.Run(.2f);
        // Letting go also stops emitting and burning, and plays a second end sound.
        rig.LetGo();
        EngineLoop.Run(.02f);
        Assert.False(rig.Emitter.emitting || rig.Emitter.burning);
        Assert.Equal(2, Played(rig, c.end));
    }

    [Fact]
    public void AnEmptyReserveStopsTheSprayUntilItHasRefilled()
    {
        var rig = Ready(mixtureOne: true);
        var c = rig.Controller;
        for (int burst = 0; burst < 3; burst++)
        {
            rig.Pull(1, 1);
            EngineLoop.Run(.4f);
            // Three bursts of 0.4 s, each followed by a release, drain the reserve of mixture one.
            rig.Pull(1, 0);
            EngineLoop.Run(.02f);
        }
        rig.Pull(1, 1);
        // The expected wait is the missing reserve at 50 per second. For example, if the reserve
        // is down to 40, the wait is 60 / 50 = 1.2 s.
        float waited = 0, refill = (100 - c.quantity) / 50;
        for (; c.empty && waited < 3; waited += .02f)
        {
            Assert.False(rig.Emitter.emitting);
            EngineLoop.Run(.02f);
        }
        Assert.InRange(waited, refill - .03f, refill + .03f);
        // The sprayer stays empty until the reserve is back to the full 100, and spraying resumes
        // only after that.
        Assert.Equal(100, c.quantity);
        EngineLoop.Run(.1f);
        Assert.True(rig.Emitter.emitting);
    }

    [Fact]
    public void TriggerAndSafetyPartsFollowTheHands()
    {
        var rig = Ready();
        var c = rig.Controller;
        var parts = new[] { c.Trigger, c.Safety1, c.Safety2 };
        rig.Pull(1, 1);
        EngineLoop.Run(.5f);
        // While the sprayer is held and pulled, the trigger and both safeties sit at 15°. Half a
        // second after letting go they are back at 0°.
        Assert.All(parts, p => Assert.Equal(15, p.transform.localEulerAngles.x, 0));
        rig.LetGo();
        EngineLoop.Run(.5f);
        Assert.All(parts, p => Assert.Equal(0, p.transform.localEulerAngles.x, 0));
    }

    [Fact]
    public void TheFlipperSwitchesMixtureOncePerSwitch()
    {
        var rig = Rig.Build();
        var c = rig.Controller;
        EngineLoop.Run(.1f);
        // The default mixture is a reserve of 500, a 1.5 s burst and 100 per second of recovery,
        // with the port at mix2.
        Assert.Equal((500f, 1.5f, 100f), (c.quantitytar, c.bursttar, c.recover));
        Near(c.mix2.localPosition, c.portStart.transform.localPosition);
        Near(c.mix2.localEulerAngles, c.portStart.transform.localEulerAngles);
        rig.Flipper.m_isLargeAperture = true;
        EngineLoop.Run(.02f);
        // Just after the flip the burn duration is between 3.7 and 4, on its way to 4.5.
        Assert.InRange(rig.World.burnDuration, 3.7f, 4);
        EngineLoop.Run(2);
        // After one flip and 2 s of running, the click has played twice.
        Assert.Equal(2, Played(rig, c.click));
        // Mixture one is 100, 0.25 s and 50 per second, with the port at mix1, a lifetime of 5 and
        // a burn of 4.5. The reserve sits at its new full value of 100.
        Assert.Equal((100f, .25f, 50f), (c.quantitytar, c.bursttar, c.recover));
        Near(c.mix1.localPosition, c.portStart.transform.localPosition);
        Assert.Equal(5, rig.World.lifetime, 1);
        Assert.Equal(4.5, rig.World.burnDuration, 1);
        Assert.Equal(100, c.quantity);
    }

    [Fact]
    public void TheGunAndTheControllerAreDestroyedTogether()
    {
        var rig = Rig.Build();
        EngineLoop.Run(.1f);
        Object.Destroy(rig.GunObject);
        EngineLoop.Run(.04f);
        // Destroying the gun object takes the controller with it within 0.04 s, and destroying the
        // root takes the gun.
        Assert.False(rig.Controller);
        rig = Rig.Build();
        EngineLoop.Run(.1f);
        Object.Destroy(rig.Root);
        EngineLoop.Run(.02f);
        Assert.False(rig.Gun);
    }
}
