// Stand-in for UnityEngine's physics as far as the plug-in's calls go: Rigidbody with the force
// modes, one simple step a frame, box colliders, Physics.Raycast and IgnoreCollision.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        internal Vector3 acceleration, angularAcceleration;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            Apply(ref velocity, ref acceleration, force, mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) =>
            Apply(ref angularVelocity, ref angularAcceleration, torque, mode);

        void Apply(ref Vector3 v, ref Vector3 a, Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: a += f / mass; break;
                case ForceMode.Acceleration: a += f; break;
                case ForceMode.Impulse: v += f / mass; break;
                default: v += f; break;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        internal virtual bool Raycast(Vector3 origin, Vector3 dir, float maxDistance) => false;
    }

    /// <summary>An axis-aligned box (rotation is not taken into account).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance)
        {
            Vector3 c = transform.position + Vector3.Scale(transform.lossyScale, center);
            Vector3 h = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            // near starts at 0, so a ray whose origin lies inside the box counts as a hit here,
            // whereas Unity's Physics.Raycast does not detect colliders that contain the origin.
            float near = 0f, far = maxDistance;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { c.x - h.x, c.y - h.y, c.z - h.z }, hi = { c.x + h.x, c.y + h.y, c.z + h.z };
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            return true;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized;
            return Object.FindObjectsOfType<Collider>().Any(c =>
                c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(origin, dir, maxDistance));
        }

        public static void IgnoreCollision(Collider a, Collider b) => ignored.Add(Pair(a, b));

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Pair(a, b));

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // One simulation step after FixedUpdate: forces, gravity, then motion.
        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                rb.velocity += (rb.acceleration + (rb.useGravity ? gravity : Vector3.zero)) * dt;
                rb.angularVelocity += rb.angularAcceleration * dt;
                rb.acceleration = rb.angularAcceleration = Vector3.zero;
                // Only position changes here: angularVelocity never turns the transform and no
                // contacts are resolved, so IgnoreCollision pairs are only stored for
                // GetIgnoreCollision. Unity, by contrast, rotates bodies and resolves collisions.
                rb.transform.position += rb.velocity * dt;
            }
        }
    }
}
