/*
 * Assembles the sprayer scene in code and gives the host hands and readings. Build resets the
 * engine loop and the sound log, then adds a ground, a damageable and ignitable target and a fluid
 * world. It then adds the controller with its gun, grip, flipper, mixture points, emitter, parts
 * and sounds, and finally a tank snapped behind the gun with a hose between them. Grab, Pull and
 * LetGo stand in for the player by writing held flags, hands and trigger values on the game
 * objects. Report reads state back from the world, emitter, controller, hose and sound log,
 * reaching the world's private drop pool by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FistVR;
using M2FT;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The sprayer put together as the asset bundle's prefab would, with a ground, a target that is
    /// damageable and igniteable, and the player's hands. The host's part only: the readings come
    /// from the project's own objects.
    /// </summary>
    public sealed class Rig
    {
        /// <summary>
        /// Root holds the controller and parents the gun and the back point. Tank and Target are
        /// created unparented, so destroying Root leaves them in place.
        /// </summary>
        public GameObject Root, GunObject, Ground, Target, Tank, Back;
        public MiraVio.M2FT Controller;
        public FVRPhysicalObject Gun;
        public FVRAlternateGrip Grip;
        public AR15HandleSightFlipper Flipper;
        public FluidEmitter Emitter;
        public FluidWorld World;
        public ElasticHose Hose;
        public FVRIgnitable Ignitable;
        public Rigidbody GunBody, TankBody;
        /// <summary>
        /// Made once per rig and kept. Grab attaches them, and Pull writes to them whether or not
        /// they are attached.
        /// </summary>
        public readonly PlayerHand GunHand = new PlayerHand(), GripHand = new PlayerHand();

        public static Rig Build()
        {
            // Reset destroys every existing object, including an earlier rig's, and clearing
            // SM.Played makes the sound counts in Report start at zero.
            EngineLoop.Reset();
            SM.Played.Clear();
            var rig = new Rig();
            rig.Ground = Box("Ground", null, new Vector3(0, -.5f, 0), new Vector3(20, 1, 20));
            rig.Target = Box("Target", null, new Vector3(0, 1, 2.5f), Vector3.one);
            rig.Target.AddComponent<Damageable>();
            rig.Ignitable = rig.Target.AddComponent<FVRIgnitable>();

            rig.World = new GameObject("Fluid world").AddComponent<FluidWorld>();
            rig.Root = new GameObject("M2FT");
            rig.Controller = rig.Root.AddComponent<MiraVio.M2FT>();
            // Box sets the world position after parenting, so the gun sits at world (0, 1.2, 0)
            // wherever Root is.
            rig.GunObject = Box("Gun", rig.Root.transform, new Vector3(0, 1.2f, 0), new Vector3(.1f, .2f, .6f));
            rig.Gun = rig.GunObject.AddComponent<FVRPhysicalObject>();
            rig.GunBody = rig.GunObject.AddComponent<Rigidbody>();
            rig.GunBody.mass = 3;
            rig.Grip = Part("Grip", rig.GunObject, new Vector3(0, -.05f, .2f)).AddComponent<FVRAlternateGrip>();
            rig.Flipper = Part("Flipper", rig.GunObject, new Vector3(0, .1f, -.1f)).AddComponent<AR15HandleSightFlipper>();

            var c = rig.Controller;
            c.mix1 = Part("Mix 1", rig.GunObject, new Vector3(0, .05f, .35f)).transform;
            c.mix2 = Part("Mix 2", rig.GunObject, new Vector3(0, .02f, .4f)).transform;
            // 350° about x is a 10° upward pitch: mixture two's forward becomes about (0, 0.17,
            // 0.98).
            c.mix2.localEulerAngles = new Vector3(350, 0, 0);
            // The port starts on mixture one's local position and carries the emitter, so the
            // emitter goes wherever the port is moved.
            c.portStart = Part("Port", rig.GunObject, c.mix1.localPosition);
            rig.Emitter = c.FE = c.portStart.AddComponent<FluidEmitter>();
            rig.Emitter.world = rig.World;
            rig.Emitter.inheritVelocity = rig.GunBody;
            c.Gun = rig.Gun;
            c.Grip = rig.Grip;
            c.mix = rig.Flipper;
            c.Trigger = Part("Trigger", rig.GunObject, new Vector3(0, -.08f, .15f));
            c.Safety1 = Part("Safety 1", rig.GunObject, new Vector3(0, -.08f, -.1f));
            c.Safety2 = Part("Safety 2", rig.GunObject, new Vector3(0, -.06f, -.12f));
            c.Spray = Part("Spray sound", rig.GunObject, Vector3.zero).AddComponent<AudioSource>();
            c.PreSpray = Part("Pre-spray sound", rig.GunObject, Vector3.zero).AddComponent<AudioSource>();
            c.start = Part("Start sound", rig.GunObject, Vector3.zero).AddComponent<AudioSource>();
            c.click = new AudioEvent();
            c.end = new AudioEvent();
            rig.World.ignoreColliders = new Collider[] { rig.GunObject.GetComponent<Collider>() };

            // The tank rides on the player's back; the hose runs from its outlet to the gun's inlet.
            rig.Back = Part("Player back", rig.Root, new Vector3(0, 1.1f, -.35f));
            // The tank is unparented, placed at the back point's world position (0, 1.1, -0.35);
            // SnapToPoint on Root is given the tank and the back point.
            rig.Tank = Box("Tank", null, rig.Back.transform.position, new Vector3(.3f, .5f, .2f));
            rig.TankBody = rig.Tank.AddComponent<Rigidbody>();
            rig.TankBody.mass = 8;
            var snap = rig.Root.AddComponent<SnapToPoint>();
            snap.Obj = rig.Tank;
            snap.Targ = rig.Back;
            rig.Hose = new GameObject("Hose").AddComponent<ElasticHose>();
            // With the tank 0.5 m tall, y = -0.25 puts the outlet on its bottom face.
            rig.Hose.startPoint = Part("Outlet", rig.Tank, new Vector3(.1f, -.25f, 0)).transform;
            // The gun box is 0.2 m tall and 0.6 m long, so (0, -0.1, -0.25) lies on its underside,
            // 5 cm from the rear.
            rig.Hose.endPoint = Part("Inlet", rig.GunObject, new Vector3(0, -.1f, -.25f)).transform;
            // Both colliders are those of the bodies the hose's two ends sit on.
            rig.Hose.ignoreColliders = new Collider[] { rig.GunObject.GetComponent<Collider>(), rig.Tank.GetComponent<Collider>() };
            return rig;
        }

        /// <summary>
        /// The size goes to the collider, not the scale, so localScale stays one. The position is
        /// set in world space after parenting.
        /// </summary>
        public static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>
        /// Parts get no collider, so GetComponent&lt;Collider&gt;() on the gun finds only its box.
        /// Passing false keeps the local position relative to the parent.
        /// </summary>
        static GameObject Part(string name, GameObject parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>The player takes the gun in one hand and the grip in the other.</summary>
        public void Grab()
        {
            Gun.IsHeld = Grip.IsHeld = true;
            Gun.m_hand = GunHand;
            Grip.m_hand = GripHand;
        }

        public void Pull(float gunTrigger, float gripTrigger)
        {
            GunHand.Input.TriggerFloat = gunTrigger;
            GripHand.Input.TriggerFloat = gripTrigger;
        }

        public void LetGo()
        {
            Gun.IsHeld = Grip.IsHeld = false;
            // The hand objects survive, and Pull still writes to them, but the gun and grip no
            // longer refer to them.
            Gun.m_hand = Grip.m_hand = null;
        }

        /// <summary>The world's live drops (its private pool, read as it stands).</summary>
        public static List<object> Drops(FluidWorld world)
        {
            // This depends on FluidWorld having a private instance field named drops that holds an
            // array. Without it, GetField gives null and this line throws.
            var pool = (System.Array)typeof(FluidWorld).GetField("drops", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
            return pool.Cast<object>().Where(d => Get<bool>(d, "active")).ToList();
        }

        /// <summary>
        /// Reads public instance fields only. Unboxing needs the exact type, so reading a float
        /// field as Get&lt;int&gt; throws InvalidCastException.
        /// </summary>
        public static T Get<T>(object drop, string field) => (T)drop.GetType().GetField(field).GetValue(drop);

        /// <summary>
        /// First throws when no child, active or not, is named "Fluid droplets". The hose lookup
        /// uses FirstOrDefault and ?. and so gives null, which Report prints as 0 vertices.
        /// </summary>
        public Mesh LiquidMesh => World.GetComponentsInChildren<MeshFilter>(true).First(f => f.gameObject.name == "Fluid droplets").sharedMesh;
        public Mesh HoseMesh => Hose.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault()?.sharedMesh;

        /// <summary>
        /// Sums every system of that name under the world, inactive ones included.
        /// </summary>
        public int Particles(string system) =>
            World.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.gameObject.name == system).Sum(p => p.particleCount);

        public string Report()
        {
            // Pooled and stuck are counted among the active drops only. The triangle count is the
            // index count over three, for example 36 indices give 12 triangles. The sound count
            // covers every core sound since Build.
            var drops = Drops(World);
            var hose = HoseMesh;
            return $"emitter {(Emitter.emitting ? "on" : "off")}{(Emitter.burning ? " burning" : "")}, reserve {Controller.quantity:F0}/{Controller.quantitytar:F0}"
                + $"{(Controller.empty ? " empty" : "")}, drops {World.ActiveCount} ({drops.Count(d => Get<bool>(d, "pooled"))} pooled, {drops.Count(d => Get<bool>(d, "attached"))} stuck)"
                + $", liquid mesh {LiquidMesh.vertices.Length} vertices/{LiquidMesh.triangles.Length / 3} triangles"
                + $", fire {Particles("Fire particles")} smoke {Particles("Smoke particles")} embers {Particles("Ember particles")}"
                + $", target {(Ignitable.IsOnFire() ? "alight" : "not alight")}, sounds {SM.Played.Count}"
                + $"{(Controller.PreSpray.isPlaying ? " pre-spray" : "")}{(Controller.Spray.isPlaying ? " spray" : "")}"
                + $", hose tension {Hose.CurrentTension:F1} N, mesh {hose?.vertices.Length ?? 0} vertices";
        }
    }
}
