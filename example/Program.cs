/*
 * Runs the sprayer through a scripted session and prints what happens. It resets the engine loop
 * and lets the plug-in component add its bundle request to OtherLoader's static queue, then builds
 * the rig. After that it alternates between setting hand input on the rig and running frames
 * through Step, which prints the rig's report after each run. Later sections move the gun to
 * stretch the hose and hold a burn lease on the target while a BurnClock is advanced frame by
 * frame. The session ends by destroying the rig's root.
 */
using System;
using System.Linq;
using DalbeTia.M2FT;
using FistVR;
using M2FT;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The start: loads the plug-in as BepInEx would, builds the sprayer as its prefab would, plays
    /// the player's hands and prints what came of each job from the project's own state.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shared with Step, which dereferences it, so it must be assigned by Rig.Build before the
        /// first Step.
        /// </summary>
        static Rig rig;

        static void Step(string what, float seconds)
        {
            // Runs whole 0.02 s frames: Step(..., .04f) runs two frames (t = 0 and t = 0.02), so
            // Time.time rises by 0.04.
            EngineLoop.Run(seconds);
            Console.WriteLine($"[t={Time.time:F2}s] {what}: {rig.Report()}");
        }

        public static void Main()
        {
            Console.WriteLine("== Loading the plug-in (job 1)");
            EngineLoop.Reset();
            new GameObject("BepInEx manager").AddComponent<M2FTPlugin>();
            // The queue is static, so it is read here with no frame run yet, before Rig.Build
            // resets the loop.
            foreach (var load in OtherLoader.OtherLoader.Queue)
                Console.WriteLine($"OtherLoader queue: {load.Guid} loads bundle '{load.LoadAny}' from {load.Folder}");

            Console.WriteLine("== The sprayer, idle (jobs 2, 3, 9, 10)");
            rig = Rig.Build();
            Step("idle, mixture two selected at start; the reserve fills", 4.2f);
            Console.WriteLine($"tank snapped to the player's back at {rig.Tank.transform.position}");

            Console.WriteLine("== Spraying mixture two (jobs 2, 4-8)");
            // Grab must come before Pull: Pull only writes to the rig's hand objects, and the gun
            // and grip reach those through the m_hand fields that Grab sets.
            rig.Grab();
            rig.Pull(1, 1);
            Step("both triggers pulled", .04f);
            Step("after the pre-spray", .06f);
            Step("spraying", .5f);
            Step("spraying", .5f);
            Step("burst of 1.5 s over", .6f);
            rig.Pull(1, 0);
            Step("grip trigger released", .3f);

            Console.WriteLine("== Switching to mixture one with the flipper (job 3)");
            rig.Flipper.m_isLargeAperture = true;
            Step("flipped", .5f);
            var c = rig.Controller;
            Console.WriteLine($"burst {c.bursttar}s, refill {c.recover}/s, port at {c.portStart.transform.localPosition}, lifetime {rig.World.lifetime:F2}, burn {rig.World.burnDuration:F2}");
            for (int burst = 1; burst <= 3; burst++)
            {
                rig.Pull(1, 1);
                Step($"burst {burst}", .4f);
                rig.Pull(1, 0);
                Step("released", .1f);
            }
            rig.Pull(.5f, 1);
            Step("safety on (gun trigger at 0.5), grip pulled", .5f);
            Step("waiting", 2.5f);
            rig.Pull(1, 1);
            Step("reserve full again, spraying", .3f);
            rig.Pull(1, 0);
            Step("released; drops settle and burn", 1.5f);

            Console.WriteLine("== The hose (job 9)");
            rig.GunObject.transform.position += new Vector3(0, 0, 1.5f);
            Step("gun moved 1.5 m forward", .2f);
            rig.GunObject.transform.position -= new Vector3(0, 0, 1.5f);
            Step("gun brought back", .5f);
            rig.LetGo();
            Step("both hands let go", .5f);
            Step("later", 3);

            Console.WriteLine("== The burn lease and the burn clock (jobs 11, 12)");
            // The lease gets the target and its current DamagesSelf before the flag is cleared, so
            // the value it keeps is the one the target had.
            var lease = new GameObject("Burn lease").AddComponent<NativeBurnLease>();
            lease.target = rig.Ignitable;
            lease.originalSelfDamage = rig.Ignitable.DamagesSelf;
            rig.Ignitable.DamagesSelf = false;
            // Heat 1 meets the stub's default IgnitionThreshold of 1 (the check is >=), so the
            // target lights with a 5 s BurnTime.
            FXM.Ignite(rig.Ignitable, 1);
            var clock = new BurnClock();
            clock.Refresh(1);
            float damage = 0;
            // Sixty 0.02 s frames advance 1.2 s. The clock's Advance is summed per frame, while
            // RunFrame moves the target's fire timer by the same step.
            for (int frame = 0; frame < 60; frame++) { damage += clock.Advance(.02f); EngineLoop.RunFrame(.02f); }
            lease.Release();
            Console.WriteLine($"target alight {rig.Ignitable.IsOnFire()}, self-damage {rig.Ignitable.DamagesSelf}, lease held {(bool)lease}; clock paid {damage:F1} for 1 s of burn");
            // Runs a further full BurnTime, so the fire timer, 1.2 s into its 5 s, reaches zero.
            EngineLoop.Run(rig.Ignitable.BurnTime);
            Console.WriteLine($"fire out: target alight {rig.Ignitable.IsOnFire()}, self-damage {rig.Ignitable.DamagesSelf}, lease held {(bool)lease}");

            Console.WriteLine("== Losing the gun");
            // Destroy is deferred until the end of the next frame, hence the RunFrame before the
            // check. The gun is a child of Root.
            UnityEngine.Object.Destroy(rig.Root);
            EngineLoop.RunFrame(.02f);
            Console.WriteLine($"controller destroyed: gun {((bool)rig.Gun ? "still there" : "destroyed")}");
            // AudioEvent has no equality of its own, so these counts match by reference against
            // the controller's two events.
            Console.WriteLine($"core sounds played: {SM.Played.Count(p => p.sound == c.click)} clicks, {SM.Played.Count(p => p.sound == c.end)} end sounds");
        }
    }
}
