// Stand-in for UnityEngine.Mesh and its holders (MeshFilter, CombineInstance, BoneWeight): real
// vertex, index, normal, uv and colour data with real bounds, normal recalculation, CombineMeshes,
// and the unit meshes of GameObject.CreatePrimitive. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector2[] m_UV = Array.Empty<Vector2>();
        Color[] m_Colors = Array.Empty<Color>();
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        List<int[]> m_SubMeshes = new() { Array.Empty<int>() };
        Bounds m_Bounds;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }

        /// <summary>All indices of every sub-mesh; setting it leaves one sub-mesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // No check is made that the count is a multiple of three or that each index names
                // an existing vertex; Unity rejects such an array with an error.
                m_SubMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = Copy(inVertices);
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => m_Normals = Copy(inNormals);
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => m_Colors = Copy(inColors);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector2[] uvs)
        {
            // Only channel 0 is kept and any other channel is dropped, while Unity stores UV
            // channels 0 to 7 separately.
            if (channel == 0) m_UV = Copy(uvs);
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // An index past the last sub-mesh grows subMeshCount to fit; Unity instead reports an
            // error for a sub-mesh index out of range.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetIndices(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored; there is no vertex layout to keep here.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_UV = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_BoneWeights = Array.Empty<BoneWeight>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_Bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Tangents only serve shading, which is not done here.</summary>
        public void RecalculateTangents() { }


        /// <summary>Joins the meshes (moved by their matrices) into this one: one sub-mesh, or one per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyNormals = false, anyUV = false, anyColors = false;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int offset = verts.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (Vector3 v in m.m_Vertices) verts.Add(mat.MultiplyPoint3x4(v));
                anyNormals |= m.m_Normals.Length > 0;
                anyUV |= m.m_UV.Length > 0;
                anyColors |= m.m_Colors.Length > 0;
                for (int i = 0; i < m.m_Vertices.Length; i++)
                {
                    normals.Add(i < m.m_Normals.Length ? mat.MultiplyVector(m.m_Normals[i]).normalized : Vector3.up);
                    uvs.Add(i < m.m_UV.Length ? m.m_UV[i] : Vector2.zero);
                    colors.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                }
                // Only the first sub-mesh of each source mesh is taken, since CombineInstance has
                // no subMeshIndex here; in Unity that field chooses which sub-mesh each instance
                // contributes.
                int[] src = m.m_SubMeshes[0];
                var shifted = new int[src.Length];
                for (int i = 0; i < src.Length; i++) shifted[i] = src[i] + offset;
                if (mergeSubMeshes) merged.AddRange(shifted); else subs.Add(shifted);
            }
            m_Vertices = verts.ToArray();
            m_Normals = anyNormals ? normals.ToArray() : Array.Empty<Vector3>();
            m_UV = anyUV ? uvs.ToArray() : Array.Empty<Vector2>();
            m_Colors = anyColors ? colors.ToArray() : Array.Empty<Color>();
            m_SubMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs.Count > 0 ? subs : new List<int[]> { Array.Empty<int>() };
            if (m_Vertices.Length > 65535) indexFormat = IndexFormat.UInt32;
            RecalculateBounds();
        }

        // ---- primitives -----------------------------------------------------------------------

        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new();

        /// <summary>The shared unit mesh of a primitive (Unity's sizes: cube and sphere 1, cylinder
        /// and capsule 1 wide and 2 high, plane 10 x 10, quad 1 x 1).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_Primitives.TryGetValue(type, out Mesh cached) && cached) return cached;
            var m = new Mesh { name = type.ToString() };
            // These meshes are coarser than Unity's built-in ones: the sphere here has 13 rings of
            // 17 vertices, 221 in all. The cylinder's caps share their rim vertices with its side,
            // so RecalculateNormals smooths across that edge, whereas Unity's cylinder has
            // separate flat caps.
            switch (type)
            {
                case PrimitiveType.Cube: m.BuildCube(); break;
                case PrimitiveType.Plane: m.BuildGrid(10f, 10); break;
                case PrimitiveType.Quad: m.BuildQuad(); break;
                case PrimitiveType.Sphere: m.BuildLathe(Profile(0.5f, 0f, 12)); break;
                case PrimitiveType.Cylinder:
                    m.BuildLathe(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
                case PrimitiveType.Capsule: m.BuildLathe(Profile(0.5f, 0.5f, 12)); break;
            }
            m.RecalculateNormals();
            m.RecalculateBounds();
            return s_Primitives[type] = m;
        }

        // Bottom-to-top outline (radius, height) of a sphere split by a straight part of 2 * half.
        static Vector2[] Profile(float r, float half, int steps)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                float a = -Mathf.PI / 2f + Mathf.PI * i / steps;
                if (half > 0f && 2 * i == steps)
                {
                    pts.Add(new Vector2(r, -half));
                    pts.Add(new Vector2(r, half));
                }
                else pts.Add(new Vector2(r * MathF.Cos(a), r * MathF.Sin(a) + (a < 0f ? -half : half)));
            }
            return pts.ToArray();
        }

        void BuildLathe(Vector2[] profile, int segments = 16)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int i = 0; i < profile.Length; i++)
                for (int s = 0; s <= segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(profile[i].x * MathF.Cos(a), profile[i].y, profile[i].x * MathF.Sin(a)));
                    uv.Add(new Vector2((float)s / segments, (float)i / (profile.Length - 1)));
                }
            int row = segments + 1;
            for (int i = 0; i + 1 < profile.Length; i++)
                for (int s = 0; s < segments; s++)
                {
                    int a = i * row + s, b = a + 1, c = a + row, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            m_Vertices = v.ToArray();
            m_UV = uv.ToArray();
            m_SubMeshes = new List<int[]> { t.ToArray() };
        }

        void BuildGrid(float size, int cells)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    v.Add(new Vector3(size * ((float)x / cells - 0.5f), 0f, size * ((float)z / cells - 0.5f)));
                    uv.Add(new Vector2((float)x / cells, (float)z / cells));
                }
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int a = z * (cells + 1) + x, b = a + 1, c = a + cells + 1, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            m_Vertices = v.ToArray();
            m_UV = uv.ToArray();
            m_SubMeshes = new List<int[]> { t.ToArray() };
        }

        void BuildQuad()
        {
            m_Vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            m_UV = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m_SubMeshes = new List<int[]> { new[] { 0, 3, 1, 3, 0, 2 } };
        }

        void BuildCube()
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(n, u);
                int b = v.Count;
                v.Add((n - u - w) * 0.5f); v.Add((n + u - w) * 0.5f); v.Add((n + u + w) * 0.5f); v.Add((n - u + w) * 0.5f);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
                t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            m_Vertices = v.ToArray();
            m_UV = uv.ToArray();
            m_SubMeshes = new List<int[]> { t.ToArray() };
        }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
