// Stand-in for Unity's UnityEngine.Mesh: vertex positions, normals, uvs and colours, triangle
// lists per sub-mesh and local bounds, with Unity's checks (a channel must match the vertex
// count, indices must be in range) and a real RecalculateBounds. UnitCube()
// is the mesh GameObject.CreatePrimitive(Cube) puts in its MeshFilter. Nothing is uploaded.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color32[] _colors = new Color32[0];
        readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };
        Bounds _bounds;

        public Mesh()
        {
            name = "";
        }

        public int vertexCount => _vertices.Length;

        /// <summary>
        /// Read-only in this stub, whereas Unity's Mesh.bounds also has a setter. On an existing
        /// mesh the value changes only through RecalculateBounds, Clear, the triangles setter and
        /// SetTriangles.
        /// </summary>
        public Bounds bounds
        {
            get => _bounds;
        }

        // ------------------------------------------------------------ vertex channels

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => SetVertexArray(value ?? new Vector3[0]);
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set { if (Fits(value, "normals")) { _normals = (Vector3[])value.Clone(); } }
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set { if (Fits(value, "uv")) { _uv = (Vector2[])value.Clone(); } }
        }

        public Color32[] colors32
        {
            get => (Color32[])_colors.Clone();
            set { if (Fits(value, "colors32")) { _colors = (Color32[])value.Clone(); } }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only the first uv channel is kept; the others have no reader here.
            if (channel == 0) { uv = uvs.ToArray(); }
        }

        void SetVertexArray(Vector3[] v)
        {
            int n = v.Length;
            // Other channels follow a new vertex count; a shrink that orphans indices is refused, as Unity does.
            foreach (int[] tris in _subMeshes)
            {
                foreach (int i in tris)
                {
                    if (i >= n)
                    {
                        Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                        return;
                    }
                }
            }
            _vertices = (Vector3[])v.Clone();
            if (_normals.Length > 0 && _normals.Length != n) { Array.Resize(ref _normals, n); }
            if (_uv.Length > 0 && _uv.Length != n) { Array.Resize(ref _uv, n); }
            if (_colors.Length > 0 && _colors.Length != n) { Array.Resize(ref _colors, n); }
        }

        bool Fits(Array values, string channel)
        {
            // An empty array clears the channel.
            if (values == null || values.Length == 0 || values.Length == _vertices.Length) { return values != null; }
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        // ------------------------------------------------------------ triangles

        /// <summary>All sub-meshes' triangles, one after the other; setting makes one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] t in _subMeshes) { all.AddRange(t); }
                return all.ToArray();
            }
            set
            {
                if (!ValidIndices(value)) { return; }
                _subMeshes.Clear();
                _subMeshes.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // Nothing here adds sub-meshes, since there is no subMeshCount setter as Unity has. So
            // _subMeshes always holds exactly one entry and only submesh 0 passes this check,
            // while Unity accepts any index below its subMeshCount.
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!ValidIndices(triangles)) { return; }
            _subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) { RecalculateBounds(); }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        bool ValidIndices(int[] t)
        {
            if (t == null) { throw new ArgumentNullException("triangles"); }
            if (t.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in t)
            {
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + _vertices.Length);
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------ whole mesh

        public void Clear(bool keepVertexLayout = true)
        {
            // keepVertexLayout is ignored: every channel and the sub-mesh list are emptied either
            // way. In Unity that argument decides whether the vertex attribute layout survives the
            // clear.
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _colors = new Color32[0];
            _subMeshes.Clear();
            _subMeshes.Add(new int[0]);
            _bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>A copy with every channel and sub-mesh (Instantiate uses it).</summary>
        internal Mesh Copy(string copyName)
        {
            var m = new Mesh { name = copyName };
            m._vertices = (Vector3[])_vertices.Clone();
            m._normals = (Vector3[])_normals.Clone();
            m._uv = (Vector2[])_uv.Clone();
            m._colors = (Color32[])_colors.Clone();
            m._subMeshes.Clear();
            foreach (int[] t in _subMeshes) { m._subMeshes.Add((int[])t.Clone()); }
            m._bounds = _bounds;
            return m;
        }

        // Instantiate(mesh) copies every channel.
        internal override Object InstantiateAsset() => Copy(name);

        // ------------------------------------------------------------ the primitive cube

        static Mesh _cube;

        /// <summary>The built-in cube mesh, shared by every primitive cube as in Unity (rebuilt if destroyed).</summary>
        internal static Mesh UnitCube()
        {
            if (_cube == null)
            {
                _cube = BuildCube();
                KeepAcrossShutdown(_cube);
            }
            return _cube;
        }

        // A 1 m cube centred on its origin: 4 vertices per face (flat normals), 12 triangles wound
        // so their front faces point outwards.
        static Mesh BuildCube()
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Vector3[] axes = { new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
            for (int a = 0; a < 3; a++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = axes[a] * sign;
                    Vector3 u = axes[(a + 1) % 3], v = axes[(a + 2) % 3];
                    int start = verts.Count;
                    Vector3 centre = n * 0.5f;
                    verts.Add(centre - u * 0.5f - v * 0.5f);
                    verts.Add(centre + u * 0.5f - v * 0.5f);
                    verts.Add(centre + u * 0.5f + v * 0.5f);
                    verts.Add(centre - u * 0.5f + v * 0.5f);
                    for (int k = 0; k < 4; k++) { norms.Add(n); }
                    uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f)); uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(0f, 1f));
                    // Unity's front faces are clockwise: Cross(b - a, c - a) points out of the face.
                    bool outward = Vector3.Dot(Vector3.Cross(verts[start + 1] - verts[start], verts[start + 2] - verts[start]), n) > 0f;
                    if (outward) { tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 }); }
                    else { tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 }); }
                }
            }
            var m = new Mesh { name = "Cube" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            return m;
        }
    }
}
