// Stand-in for the Unity engine (UnityEngine): physics queries over the live colliders, trigger enter/exit messages, layers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray
    {
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly HashSet<Pair> Touching = new HashSet<Pair>();

        static Physics() => Engine.AfterFixedStep += Step;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static List<Collider> Query(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Colliders.FindAll(c => c.IsLive && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Query(layerMask, queryTriggerInteraction).FindAll(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Each collider is tested as its world bounding box, so spheres and capsules are hit at
        /// box faces, unlike Unity, which tests the true shape. A ray that starts inside a box hits
        /// it at distance 0 with a zero normal, whereas Unity ignores colliders that contain the
        /// origin.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (var c in Query(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                float near = 0f, far = best;
                int axis = -1;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float o = ray.origin[i], d = ray.direction[i];
                    if (Mathf.Abs(d) < 1e-9f)
                    {
                        if (o < b.min[i] || o > b.max[i]) far = -1f;
                        continue;
                    }
                    float t1 = (b.min[i] - o) / d, t2 = (b.max[i] - o) / d;
                    if (Mathf.Min(t1, t2) > near)
                    {
                        near = Mathf.Min(t1, t2);
                        axis = i;
                    }
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (near > far) continue;
                var n = Vector3.zero;
                if (axis >= 0) n[axis] = -Mathf.Sign(ray.direction[axis]);
                best = near;
                hitInfo = new RaycastHit { point = ray.GetPoint(near), normal = n, distance = near, collider = c };
            }
            return hitInfo.collider != null;
        }

        /// <summary>
        /// Only trigger enter and exit messages come from bounds overlap here; Unity also sends
        /// OnTriggerStay every step, resolves collisions and sends OnCollision messages, none of
        /// which this stub does.
        /// </summary>
        private static void Step()
        {
            foreach (var body in Bodies.ToArray())
                if (body != null && body.gameObject.activeInHierarchy) body.Integrate(Time.fixedDeltaTime);
            Touching.RemoveWhere(p => !p.A.IsLive || !p.B.IsLive);
            var live = Colliders.FindAll(c => c.IsLive);
            foreach (var c in live)
            {
                if (!c.isTrigger) continue;
                Rigidbody rc = c.attachedRigidbody;
                foreach (var o in live)
                {
                    Rigidbody ro = o.attachedRigidbody;
                    if (ReferenceEquals(o, c) || (rc == null && ro == null) || (rc != null && rc == ro)) continue;
                    bool now = c.bounds.Intersects(o.bounds);
                    if (now ? !Touching.Add(new Pair(c, o)) : !Touching.Remove(new Pair(c, o))) continue;
                    string message = now ? "OnTriggerEnter" : "OnTriggerExit";
                    Send(c, message, o);
                    Send(o, message, c);
                }
            }
        }

        private static void Send(Collider target, string message, Collider other)
        {
            if (!target.IsLive) return;
            Engine.Send(target.gameObject, message, other);
            Rigidbody rb = target.attachedRigidbody;
            if (rb != null && rb.gameObject != target.gameObject) Engine.Send(rb.gameObject, message, other);
        }

        private readonly struct Pair : System.IEquatable<Pair>
        {
            public readonly Collider A, B;
            public Pair(Collider a, Collider b) { A = a; B = b; }
            public bool Equals(Pair o) => (ReferenceEquals(A, o.A) && ReferenceEquals(B, o.B)) || (ReferenceEquals(A, o.B) && ReferenceEquals(B, o.A));
            public override bool Equals(object obj) => obj is Pair p && Equals(p);
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(A) ^ RuntimeHelpers.GetHashCode(B);
        }
    }
}
