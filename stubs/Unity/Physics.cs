// Stand-in for Unity's physics (the engine is not available here): the ground plane y = 0 on the
// world layer is the only level geometry; sphere, box and capsule colliders on scene objects are
// hit by rays and overlaps through their layer. Rigidbodies move by their velocity.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        /// <summary>
        /// Only gravity and velocity act here: mass is never read and there is no drag or contact
        /// with colliders, whereas Unity's physics engine resolves collisions for a non-kinematic
        /// body.
        /// </summary>
        void FixedUpdate()
        {
            if (isKinematic) return;
            if (useGravity) velocity += Physics.gravity * Time.fixedDeltaTime;
            transform.position += velocity * Time.fixedDeltaTime;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A cube of side 2 × Extent around the transform's position, which ignores the collider's
        /// center offset. Unity gives the tight axis-aligned box of the shape. For example, a unit
        /// BoxCollider at scale 1 has Extent √3/2 ≈ 0.87, so it is 1.73 across here instead of 1.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one * 2f * Extent);
        internal abstract float Extent { get; }
        // The point of this collider nearest to the given point (the point itself when inside).
        internal abstract Vector3 Closest(Vector3 point);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));
        internal override float Extent => WorldRadius;
        internal override Vector3 Closest(Vector3 point)
        {
            Vector3 c = transform.TransformPoint(center), d = point - c;
            return d.magnitude <= WorldRadius ? point : c + d.normalized * WorldRadius;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override float Extent => Vector3.Scale(size, transform.lossyScale).magnitude / 2f;
        internal override Vector3 Closest(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point) - center, half = size / 2f;
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return transform.TransformPoint(local + center);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override float Extent => Mathf.Max(height / 2f, radius) * transform.lossyScale.magnitude / Mathf.Sqrt(3f);
        internal override Vector3 Closest(Vector3 point)
        {
            float scale = transform.lossyScale.magnitude / Mathf.Sqrt(3f), r = radius * scale;
            Vector3 axis = transform.TransformDirection(direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            Vector3 c = transform.TransformPoint(center);
            float half = Mathf.Max(0f, height * scale / 2f - r);
            Vector3 onAxis = c + axis * Mathf.Clamp(Vector3.Dot(point - c, axis), -half, half), d = point - onAxis;
            return d.magnitude <= r ? point : onAxis + d.normalized * r;
        }
    }

    public static class Physics
    {
        internal const int WorldLayer = 11;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction query) =>
            Engine.SceneObjects.SelectMany(o => o.GetComponentsInChildren<Collider>())
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, query);

        /// <summary>
        /// The default mask ~0 also hits layer 2. Unity's default is Physics.DefaultRaycastLayers,
        /// which leaves out the Ignore Raycast layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            float best = maxDistance;
            bool hit = false;
            // The ground: a plane at y = 0, hit from either side.
            if ((layerMask & (1 << WorldLayer)) != 0 && direction.y != 0f)
            {
                float t = -origin.y / direction.y;
                if (t >= 0f && t <= best) { best = t; hit = true; hitInfo = new RaycastHit { point = origin + direction * t, normal = Vector3.up, distance = t }; }
            }
            // Colliders: marched in steps, which is enough for bodies and projectiles. As in Unity, a
            // collider the ray starts inside is not hit.
            foreach (var collider in Colliders(layerMask, query))
            {
                if ((collider.Closest(origin) - origin).sqrMagnitude <= 1e-6f) continue;
                Vector3 toCenter = collider.transform.position - origin;
                float along = Vector3.Dot(toCenter, direction), reach = collider.Extent + 0.01f;
                if ((toCenter - direction * along).magnitude > reach * 2f + 1f || along < -reach * 2f - 1f) continue;
                float start = Mathf.Max(0f, along - reach * 2f - 1f), end = Mathf.Min(best, along + reach * 2f + 1f);
                for (float t = start; t <= end; t += 0.05f)
                {
                    Vector3 p = origin + direction * t;
                    if ((collider.Closest(p) - p).sqrMagnitude > 1e-6f) continue;
                    best = t;
                    hit = true;
                    // The normal is always the reversed ray direction, and the point can lie up to
                    // one 0.05 step inside the surface. Unity reports the surface normal and the
                    // exact contact point.
                    hitInfo = new RaycastHit { point = p, normal = -direction, distance = t, collider = collider };
                    break;
                }
            }
            return hit;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, query).Where(c => (c.Closest(position) - position).magnitude <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, query);
            int count = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
    }
}
