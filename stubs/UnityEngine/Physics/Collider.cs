// Stand-in for the Unity engine (UnityEngine): colliders with world bounds and closest points; live ones are kept for queries.
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool IsLive => this != null && _enabled && gameObject.activeInHierarchy;

        private void OnEnable()
        {
            if (!Physics.Colliders.Contains(this)) Physics.Colliders.Add(this);
        }

        private void OnDisable() => Physics.Colliders.Remove(this);

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal float Scale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        internal static Vector3 OnSphere(Vector3 position, Vector3 centre, float r)
        {
            Vector3 d = position - centre;
            return d.sqrMagnitude <= r * r ? position : centre + d.normalized * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Renderer.WorldBounds(transform, new Bounds(center, size));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, e = size * 0.5f;
            p = new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
            return transform.TransformPoint(p + center);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * Scale));
        public override Vector3 ClosestPoint(Vector3 position) => OnSphere(position, transform.TransformPoint(center), radius * Scale);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void Ends(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            axis *= Mathf.Max(0f, height * 0.5f - radius);
            a = transform.TransformPoint(center + axis);
            b = transform.TransformPoint(center - axis);
        }

        public override Bounds bounds
        {
            get
            {
                Ends(out Vector3 a, out Vector3 b);
                var box = new Bounds(a, Vector3.one * (2f * radius * Scale));
                box.Encapsulate(new Bounds(b, box.size));
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Ends(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            return OnSphere(position, a + ab * t, radius * Scale);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        /// <summary>
        /// With no ClosestPoint override, closest points for mesh colliders fall on the mesh's
        /// world bounding box rather than on the mesh surface, as they do in Unity.
        /// </summary>
        public override Bounds bounds => sharedMesh != null ? Renderer.WorldBounds(transform, sharedMesh.bounds) : base.bounds;

        private void Awake()
        {
            var filter = GetComponent<MeshFilter>();
            if (sharedMesh == null && filter != null) sharedMesh = filter.sharedMesh;
        }
    }
}
