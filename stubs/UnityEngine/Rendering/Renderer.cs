// Stand-in for the Unity engine (UnityEngine): renderers as data; bounds come from the mesh moved into world space.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's enum also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _enabled = true, _instanced;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public uint renderingLayerMask { get; set; } = 1u;
        /// <summary>
        /// Always false in this stub; Unity reports true for renderers combined by static batching.
        /// </summary>
        public bool isPartOfStaticBatch => false;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = (Material[])(value ?? new Material[0]).Clone();
                _instanced = false;
            }
        }

        public Material material
        {
            get
            {
                if (!_instanced && _materials.Length > 0 && _materials[0] != null)
                    sharedMaterial = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
                _instanced = true;
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
                _instanced = false;
            }
        }

        protected virtual Mesh BoundsMesh()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : WorldBounds(transform, mesh.bounds);
            }
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
