// Stand-in for the Unity engine (UnityEngine): meshes and mesh filters as plain vertex/index data.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set { _subMeshes = new List<int[]>(); subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > Mathf.Max(0, value)) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = (inNormals ?? new List<Vector3>()).ToArray();
        public void SetTangents(List<Vector4> inTangents) => _tangents = (inTangents ?? new List<Vector4>()).ToArray();
        /// <summary>
        /// UV channels other than 0 are dropped in this stub, while Unity keeps several channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = (uvs ?? new List<Vector2>()).ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris?.ToArray(), submesh);

        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
                throw new System.IndexOutOfRangeException("Specified sub mesh is out of range. Must be less than subMeshCount.");
            tris = tris ?? new int[0];
            // Only the index range is checked here; Unity also rejects an index count that is not
            // a multiple of 3.
            foreach (int i in tris)
                if (i < 0 || i >= _vertices.Length)
                    throw new System.ArgumentException("Mesh.SetTriangles: some indices are referencing out of bounds vertices.");
            _subMeshes[submesh] = (int[])tris.Clone();
            RecalculateBounds();
        }

        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
