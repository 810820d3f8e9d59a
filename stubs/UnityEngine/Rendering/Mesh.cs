// Stand-in for UnityEngine.Mesh, CombineInstance, BoneWeight and UnityEngine.Rendering.IndexFormat/SubMeshDescriptor
// (Unity's own engine is not available here): the mesh keeps its data (vertices, normals, uv channels, colours,
// tangents, submesh indices, bounds), and RecalculateBounds/Normals/Tangents and CombineMeshes really compute.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector4[][] uvs = new Vector4[8][];
        readonly List<int[]> subIndices = new List<int[]> { new int[0] };
        readonly List<MeshTopology> subTopology = new List<MeshTopology> { MeshTopology.Triangles };
        BoneWeight[] boneW = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        Bounds boundsField;
        bool readable = true;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => readable;
        public int vertexCount => verts.Length;
        public Bounds bounds { get => boundsField; set => boundsField = value; }

        public int subMeshCount
        {
            get => subIndices.Count;
            set
            {
                while (subIndices.Count > value) { subIndices.RemoveAt(subIndices.Count - 1); subTopology.RemoveAt(subTopology.Count - 1); }
                while (subIndices.Count < value) { subIndices.Add(new int[0]); subTopology.Add(MeshTopology.Triangles); }
            }
        }

        // ---- vertex attributes ----

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                // A 16-bit index buffer cannot reach past 65535 vertices: Unity refuses the array with an error.
                if (value != null && value.Length > 65535 && indexFormat == IndexFormat.UInt16)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with a 16-bit index buffer.");
                    return;
                }
                verts = value == null ? new Vector3[0] : (Vector3[])value.Clone();
            }
        }
        /// <summary>
        /// Normals, tangents, colours and bone weights of any length are stored here, and a getter
        /// then returns an empty array when the length differs from the vertex count. Unity instead
        /// logs an error and rejects an array whose length differs from the vertex count.
        /// </summary>
        public Vector3[] normals { get => Sized(norms); set => norms = Copy(value); }
        public Vector4[] tangents { get => Sized(tans); set => tans = Copy(value); }
        public Color[] colors { get => Sized(cols); set => cols = Copy(value); }
        /// <summary>
        /// A uv array whose length differs from the vertex count is kept here and read back as
        /// empty. Unity rejects such an array with an error when it is set.
        /// </summary>
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public BoneWeight[] boneWeights { get => Sized(boneW); set => boneW = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        T[] Sized<T>(T[] a) => a.Length == verts.Length ? (T[])a.Clone() : new T[0];

        Vector2[] GetUV2(int ch)
        {
            var a = uvs[ch];
            if (a == null || a.Length != verts.Length) return new Vector2[0];
            return a.Select(v => new Vector2(v.x, v.y)).ToArray();
        }
        void SetUV2(int ch, Vector2[] a) => uvs[ch] = a == null || a.Length == 0 ? null : a.Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uvs[channel] = u == null || u.Count == 0 ? null : u.Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray();
        public void GetUVs(int channel, List<Vector2> u)
        {
            u.Clear();
            var a = uvs[channel];
            if (a != null && a.Length == verts.Length) u.AddRange(a.Select(v => new Vector2(v.x, v.y)));
        }

        // ---- indices ----

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subIndices.Count; i++) if (subTopology[i] == MeshTopology.Triangles) all.AddRange(subIndices[i]);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int[] GetTriangles(int submesh) => subTopology[submesh] == MeshTopology.Triangles ? (int[])subIndices[submesh].Clone() : new int[0];
        public uint GetIndexCount(int submesh) => (uint)subIndices[submesh].Length;

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            // Unity logs bad input as an error and leaves the mesh as it was.
            if (submesh < 0 || submesh >= subIndices.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            indices = indices ?? new int[0];
            foreach (var i in indices)
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + verts.Length); return; }
            subIndices[submesh] = (int[])indices.Clone();
            subTopology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            var idx = subIndices[index];
            int start = 0;
            for (int i = 0; i < index; i++) start += subIndices[i].Length;
            var d = new SubMeshDescriptor(start, idx.Length, subTopology[index]);
            if (idx.Length > 0)
            {
                int lo = idx.Min(), hi = idx.Max();
                d.firstVertex = lo;
                d.vertexCount = hi - lo + 1;
                var b = new Bounds(verts[idx[0]], Vector3.zero);
                foreach (var i in idx) b.Encapsulate(verts[i]);
                d.bounds = b;
            }
            return d;
        }

        // ---- whole-mesh operations ----

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, because this stub keeps no vertex layout. Bind poses are
        /// not reset here either.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = null;
            boneW = new BoneWeight[0];
            subIndices.Clear(); subTopology.Clear();
            subIndices.Add(new int[0]); subTopology.Add(MeshTopology.Triangles);
            boundsField = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsField = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            boundsField = b;
        }

        // Area-weighted face normals summed per vertex (vertices are not welded, as in Unity).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subIndices.Count; s++)
            {
                if (subTopology[s] != MeshTopology.Triangles) continue;
                var t = subIndices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Per-triangle tangents from positions and the first uv channel, orthogonalised against the
        // normal, with the bitangent sign in w.
        public void RecalculateTangents()
        {
            int count = verts.Length;
            var tan1 = new Vector3[count];
            var tan2 = new Vector3[count];
            var uv0 = uvs[0] != null && uvs[0].Length == count ? uvs[0] : new Vector4[count];
            for (int s = 0; s < subIndices.Count; s++)
            {
                if (subTopology[s] != MeshTopology.Triangles) continue;
                var t = subIndices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x;
                    float t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    var sdir = (e1 * t2 - e2 * t1) * r;
                    var tdir = (e2 * s1 - e1 * s2) * r;
                    tan1[a] += sdir; tan1[b] += sdir; tan1[c] += sdir;
                    tan2[a] += tdir; tan2[b] += tdir; tan2[c] += tdir;
                }
            }
            var n = norms.Length == count ? norms : new Vector3[count];
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var nn = n[i];
                var tt = (tan1[i] - nn * Vector3.Dot(nn, tan1[i])).normalized;
                if (tt.sqrMagnitude < 1e-12f)
                {
                    var axis = Math.Abs(nn.x) < 0.9f ? Vector3.right : Vector3.up;
                    tt = Vector3.Cross(nn, Vector3.Cross(axis, nn)).normalized;
                }
                float w = Vector3.Dot(Vector3.Cross(nn, tt), tan2[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            tans = result;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var pos = new List<Vector3>();
            var nor = new List<Vector3>();
            var tan = new List<Vector4>();
            var col = new List<Color>();
            var uv = new List<Vector4>[8];
            for (int c = 0; c < 8; c++) uv[c] = new List<Vector4>();
            bool anyNormals = false, anyTangents = false, anyColors = false;
            var anyUv = new bool[8];
            var parts = new List<int[]>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                anyNormals |= m.norms.Length == m.verts.Length && m.verts.Length > 0;
                anyTangents |= m.tans.Length == m.verts.Length && m.verts.Length > 0;
                anyColors |= m.cols.Length == m.verts.Length && m.verts.Length > 0;
                for (int c = 0; c < 8; c++) anyUv[c] |= m.uvs[c] != null && m.uvs[c].Length == m.verts.Length && m.verts.Length > 0;
            }
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int baseIndex = pos.Count;
                var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                var normalMat = mat.inverse.transpose;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    pos.Add(mat.MultiplyPoint3x4(m.verts[i]));
                    if (anyNormals) nor.Add(m.norms.Length == m.verts.Length ? normalMat.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                    if (anyTangents)
                    {
                        var t = m.tans.Length == m.verts.Length ? m.tans[i] : Vector4.zero;
                        var d = mat.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tan.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (anyColors) col.Add(m.cols.Length == m.verts.Length ? m.cols[i] : Color.white);
                    for (int c = 0; c < 8; c++)
                        if (anyUv[c]) uv[c].Add(m.uvs[c] != null && m.uvs[c].Length == m.verts.Length ? m.uvs[c][i] : Vector4.zero);
                }
                var src = m.subIndices[Math.Min(ci.subMeshIndex, m.subIndices.Count - 1)];
                var idx = new int[src.Length];
                for (int i = 0; i < src.Length; i++) idx[i] = src[i] + baseIndex;
                // A mirroring matrix flips the winding, as Unity does.
                if (useMatrices && mat.determinant < 0f)
                    for (int i = 0; i + 2 < idx.Length; i += 3) { var k = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = k; }
                parts.Add(idx);
            }
            Clear();
            verts = pos.ToArray();
            norms = nor.ToArray();
            tans = tan.ToArray();
            cols = col.ToArray();
            for (int c = 0; c < 8; c++) uvs[c] = anyUv[c] ? uv[c].ToArray() : null;
            if (mergeSubMeshes)
            {
                subIndices[0] = parts.SelectMany(p => p).ToArray();
            }
            else
            {
                subMeshCount = Math.Max(1, parts.Count);
                for (int i = 0; i < parts.Count; i++) subIndices[i] = parts[i];
            }
            RecalculateBounds();
        }

        /// <summary>
        /// Only isReadable changes here; nothing is uploaded. Unity also frees the CPU-side copy,
        /// after which reading the mesh data fails, whereas this stub still returns the vertices,
        /// indices and other attributes.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
