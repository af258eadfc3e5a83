// Stand-in for the Unity engine (UnityEngine): the frame loop, Time and Application. EngineLoop is
// not a Unity API: it is the entry with which a host here runs frames, as the engine would.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time, deltaTime, smoothDeltaTime, fixedDeltaTime = .02f;
    }

    public static class Application
    {
        /// <summary>False runs the loop as the editor does outside play mode.</summary>
        public static bool isPlaying = true;
    }

    public static class EngineLoop
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(System.Type, string), MethodInfo> messages = new Dictionary<(System.Type, string), MethodInfo>();
        static double frameTime, fixedTime;

        /// <summary>Destroys every object and starts time, gravity and randomness afresh, in play mode.</summary>
        public static void Reset()
        {
            foreach (var b in behaviours.ToArray()) b.gameObject.DestroyNow();
            foreach (var c in Collider.all.ToArray()) c.gameObject.DestroyNow();
            foreach (var p in ParticleSystem.all.ToArray()) p.gameObject.DestroyNow();
            behaviours.Clear(); pending.Clear();
            Application.isPlaying = true;
            frameTime = fixedTime = 0;
            Time.time = Time.deltaTime = Time.smoothDeltaTime = 0;
            Physics.gravity = new Vector3(0, -9.81f, 0);
            Random.state = new System.Random(0);
        }

        /// <summary>Runs one frame of the given length: the fixed steps that fit, then Update, the
        /// particle systems, LateUpdate and the destroys asked for during the frame.</summary>
        public static void RunFrame(float seconds)
        {
            if (Application.isPlaying)
                while (fixedTime + Time.fixedDeltaTime <= frameTime + seconds + 1e-6)
                {
                    fixedTime += Time.fixedDeltaTime;
                    Time.time = (float)fixedTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    Broadcast("FixedUpdate");
                }
            frameTime += seconds;
            Time.time = (float)frameTime;
            Time.deltaTime = seconds;
            Time.smoothDeltaTime = Time.smoothDeltaTime <= 0 ? seconds : Mathf.Lerp(Time.smoothDeltaTime, seconds, .2f);
            Broadcast("Update");
            foreach (var p in ParticleSystem.all.ToArray()) p.Simulate(seconds);
            Broadcast("LateUpdate");
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
        }

        public static void Run(float seconds, float frame = .02f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += frame) RunFrame(frame);
        }

        static void Broadcast(string message)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled || !Runs(b)) continue;
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start", true);
                }
                Send(b, message, true);
            }
        }

        /// <summary>Outside play mode only [ExecuteInEditMode] behaviours get messages.</summary>
        internal static bool Runs(Component c) =>
            Application.isPlaying || c.GetType().IsDefined(typeof(ExecuteInEditMode), true);

        internal static void Send(Component target, string message, bool anyMode = false)
        {
            if (!anyMode && !Runs(target)) return;
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                messages[key] = method;
            }
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
