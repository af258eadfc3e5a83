// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies and the physics queries,
// answered for real for box and sphere colliders. Bodies keep their velocities; nothing
// integrates their motion. Written from the calls in src/, not the engine's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Shapes without geometry here are passed over by the queries.</summary>
        internal virtual bool HasShape => false;
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { hit = default; return false; }

        internal override void Added() => all.Add(this);
        internal override void Removed() => all.Remove(this);

        protected bool Hit(Ray ray, float distance, Vector3 normal, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit { point = ray.GetPoint(distance), normal = normal.normalized, distance = distance, collider = this };
            return distance >= 0 && distance <= maxDistance;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool HasShape => true;

        /// <summary>Clamped in the box's own space, so rotation and scale are kept.</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position) - center;
            var clamped = local;
            for (int i = 0; i < 3; i++) clamped[i] = Mathf.Clamp(local[i], -size[i] * .5f, size[i] * .5f);
            return clamped == local ? position : transform.TransformPoint(center + clamped);
        }

        public override Bounds bounds
        {
            get
            {
                var middle = transform.TransformPoint(center);
                var extents = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    var axis = center;
                    axis[i] += size[i] * .5f;
                    var half = transform.TransformPoint(axis) - middle;
                    extents += new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
                }
                return new Bounds(middle, extents * 2);
            }
        }

        /// <summary>Slab test in the box's own space; a ray that starts inside does not hit.</summary>
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            var origin = transform.InverseTransformPoint(ray.origin) - center;
            var direction = transform.InverseTransformPoint(ray.origin + ray.direction) - transform.InverseTransformPoint(ray.origin);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * .5f;
                if (Mathf.Abs(direction[i]) < 1e-9f)
                {
                    if (Mathf.Abs(origin[i]) > half) { hit = default; return false; }
                    continue;
                }
                float t1 = (-half - origin[i]) / direction[i], t2 = (half - origin[i]) / direction[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; normal = Vector3.zero; normal[i] = direction[i] > 0 ? -1 : 1; }
                far = Mathf.Min(far, t2);
            }
            if (near > far) { hit = default; return false; }
            return Hit(ray, near, transform.TransformDirection(normal), maxDistance, out hit);
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override bool HasShape => true;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius
        {
            get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 middle = WorldCenter, offset = position - middle;
            float r = WorldRadius;
            return offset.magnitude <= r ? position : middle + offset.normalized * r;
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (WorldRadius * 2));

        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            Vector3 middle = WorldCenter, offset = ray.origin - middle;
            float r = WorldRadius, b = Vector3.Dot(offset, ray.direction), c = offset.sqrMagnitude - r * r;
            float discriminant = b * b - c;
            if (c < 0 || discriminant < 0) { hit = default; return false; }
            float t = -b - Mathf.Sqrt(discriminant);
            return Hit(ray, t, ray.GetPoint(t) - middle, maxDistance, out hit);
        }
    }

    /// <summary>
    /// This collider has no geometry here: Raycast never hits, ClosestPoint gives back the query
    /// point and bounds are empty at the transform, unlike Unity's capsule.
    /// </summary>
    public sealed class CapsuleCollider : Collider { }

    public sealed class MeshCollider : Collider
    {
        /// <summary>
        /// The convex flag is ignored, since a mesh collider has no shape in this stub whether
        /// convex or not.
        /// </summary>
        public bool convex;
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1;
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;

        /// <summary>
        /// The offset is taken from the transform position, whereas Unity measures it from the
        /// body's world centre of mass.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);

        /// <summary>Changes the velocity only: by F/m over a fixed step, or by J/m for an impulse.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            // The position and isKinematic are ignored, so no torque is added and a kinematic body
            // is pushed too; Unity adds torque from the offset and leaves kinematic bodies
            // unmoved.
            velocity += force / Mathf.Max(1e-6f, mass) * (mode == ForceMode.Force ? Time.fixedDeltaTime : 1);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            // Only box and sphere colliders pass HasShape, so capsule and mesh colliders are never
            // found, unlike Unity. UseGlobal lets triggers in, as Unity does under its default
            // queriesHitTriggers setting, which this stub has no switch for.
            foreach (var c in Collider.all)
                if (c.enabled && c.HasShape && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)) found.Add(c);
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = Candidates(layerMask, triggers);
            found.RemoveAll(c => (c.ClosestPoint(position) - position).sqrMagnitude > radius * radius);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(OverlapSphere(position, radius, layerMask, triggers), results);

        /// <summary>Each collider is approached along the path until they touch. The gap to a box or
        /// sphere is convex along the path, so neither the gap nor the secant through the last two gaps
        /// steps past the first touch, and a gap that stops shrinking never shrinks again. A collider
        /// that the sphere overlaps at the start is reported as the engine does: distance zero, point
        /// zero, normal against the cast.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var c in Candidates(layerMask, triggers))
            {
                float t = 0, lastT = 0, lastGap = float.PositiveInfinity;
                if ((c.ClosestPoint(origin) - origin).magnitude <= radius)
                {
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -direction, distance = 0, collider = c });
                    continue;
                }
                while (t <= maxDistance)
                {
                    var centre = origin + direction * t;
                    var contact = c.ClosestPoint(centre);
                    float gap = (centre - contact).magnitude - radius;
                    if (gap < 1e-5f)
                    {
                        hits.Add(new RaycastHit { point = contact, normal = (centre - contact).normalized, distance = t, collider = c });
                        break;
                    }
                    if (gap >= lastGap) break;
                    float step = t > 0 ? Mathf.Max(gap, gap * (t - lastT) / (lastGap - gap)) : gap;
                    lastT = t; lastGap = gap; t += step;
                }
            }
            return hits.ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, triggers), results);

        static int Fill<T>(T[] found, T[] results)
        {
            int n = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }
    }
}
