// Stands in for Unity's Mesh, MeshFilter, Renderer, MeshRenderer and Light: the data and settings
// only, nothing is drawn or lit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[][] _uvs = new Vector2[8][];
        Color[] _colors = new Color[0];
        int[] _triangles = new int[0];
        internal MeshFilter _owner;

        static T[] Copy<T>(T[] items) => items == null ? new T[0] : (T[])items.Clone();

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        // Like Unity, the arrays go in and come out as copies.
        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uvs[0]); set => _uvs[0] = Copy(value); }
        public Color[] colors { get => Copy(_colors); set => _colors = Copy(value); }
        /// <summary>
        /// This stub checks no index against the vertex count, unlike Unity, which logs an error
        /// and rejects triangles that point past the last vertex.
        /// </summary>
        public int[] triangles { get => Copy(_triangles); set => _triangles = Copy(value); }

        public void SetVertices(IEnumerable<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetUVs(int channel, IEnumerable<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the indices replace the whole triangle list, whereas
        /// Unity sets only the given submesh's triangles.
        /// </summary>
        public void SetTriangles(IEnumerable<int> triangles, int submesh) => _triangles = triangles.ToArray();

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0];
            _uvs = new Vector2[8][]; _colors = new Color[0]; _triangles = new int[0];
        }


        // Each vertex gets the normalised sum of its triangles' face normals (larger faces weigh more).
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Tangents along +u from the first UV channel, square to the normals, w giving the bitangent's side.
        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            var uv = _uvs[0] ?? new Vector2[0];
            if (_normals.Length != count || uv.Length != count) return;
            var u = new Vector3[count];
            var v = new Vector3[count];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (r == 0f) continue;
                var su = (e1 * d2.y - e2 * d1.y) / r;
                var sv = (e2 * d1.x - e1 * d2.x) / r;
                u[a] += su; u[b] += su; u[c] += su;
                v[a] += sv; v[b] += sv; v[c] += sv;
            }
            _tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = _normals[i];
                var t = (u[i] - n * Vector3.Dot(n, u[i])).normalized;
                _tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), v[i]) < 0f ? -1f : 1f);
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var p in _vertices) b.Encapsulate(p);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // Like Unity: the first read gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh._owner != this)
                {
                    var mine = Instantiate(sharedMesh);
                    mine.name = sharedMesh.name + " Instance";
                    mine._owner = this;
                    sharedMesh = mine;
                }
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else _materials[0] = value; }
        }

        // Like Unity: the first read gives this renderer its own copy, which then is its shared material.
        public Material material { get => Own(0); set => sharedMaterial = value; }

        public Material[] materials
        {
            get { for (int i = 0; i < _materials.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        Material Own(int index)
        {
            if (index >= _materials.Length) return null;
            var m = _materials[index];
            if (m == null || m._owner == this) return m;
            return _materials[index] = new Material(m) { name = m.name + " (Instance)", _owner = this };
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
