/*
 * Builds a new mesh from a captured Data snapshot, removing or trimming the triangles that the
 * caller's predicate picks and that reach into an XZ footprint or past a horizontal plane, keeping
 * only the parts outside. Faces left untouched reuse remapped original vertices, while each
 * clipped piece gets fresh vertices and is fan-triangulated by Emit. Clip cuts a polygon against
 * one axis-aligned plane into a caller-owned scratch list, so a remainder must be copied back with
 * Swap before that list is reused. Attribute arrays that are missing or of the wrong length fall
 * back to defaults and are left out of the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

/// <summary>The full triangles of a mesh, for cutting pieces out of destructible prefabs.</summary>
/// <remarks>Cutting deletes faces: a cut polygon is clipped against the footprint's planes (Sutherland-Hodgman), every attribute interpolated at its crossings, and only the pieces outside are kept.</remarks>
internal static class MeshCut
{
    /// <summary>Cuts by the far side of the horizontal plane <paramref name="y"/>.</summary>
    internal static Mesh CutPlane(Data d, string name, float y, bool keepAbove, Func<Vector3, bool> cut)
    {
        // The four footprint bounds are passed as zeros because Cut ignores them when plane is
        // true.
        return Cut(d, name, 0f, 0f, 0f, 0f, cut, true, y, keepAbove);
    }

    /// <summary>Cuts by the four planes of an XZ footprint — or, with <paramref name="plane"/>, by the far side of the horizontal plane <paramref name="planeY"/>. <paramref name="cut"/> picks the faces to cut, tested at their centroid. Returns null when nothing was cut.</summary>
    internal static Mesh Cut(Data d, string name, float x0, float x1, float z0, float z1, Func<Vector3, bool> cut, bool plane = false, float planeY = 0f, bool keepAbove = true)
    {
        // An attribute counts only when its array matches the vertex count; otherwise Get fills a
        // default and that channel is not written to the new mesh.
        bool hasN = d.N != null && d.N.Length == d.P.Length;
        bool hasU = d.U != null && d.U.Length == d.P.Length;
        bool hasU2 = d.U2 != null && d.U2.Length == d.P.Length;
        bool hasT = d.T != null && d.T.Length == d.P.Length;
        bool hasC = d.C != null && d.C.Length == d.P.Length;
        var outV = new List<V>(d.P.Length + 64);
        // One index list per source submesh, so the result keeps the same submesh count and order.
        var outIdx = new int[d.Sub.Length][];
        // a holds the polygon still being peeled; b receives each remainder before Swap copies it
        // back, and ping receives each piece handed to Emit.
        var a = new List<V>(8);
        var b = new List<V>(8);
        var ping = new List<V>(8);
        bool any = false;
        int[] remap = new int[d.P.Length];
        V Get(int i) => new V { P = d.P[i],
            N = hasN ? d.N[i] : Vector3.up, U = hasU ? d.U[i] : Vector2.zero,
            U2 = hasU2 ? d.U2[i] : Vector2.zero, T = hasT ? d.T[i] : Vector4.zero,
            C = hasC ? d.C[i] : Color.white };
        // remap starts at -1 for "not copied yet". Keep copies an original vertex once and returns
        // its new index afterwards, so faces kept whole still share vertices.
        int Keep(int orig)
        {
            int k = remap[orig];
            if (k >= 0)
                return k;
            k = outV.Count;
            outV.Add(Get(orig));
            remap[orig] = k;
            return k;
        }
        for (int i = 0; i < remap.Length; i++)
            remap[i] = -1;
        for (int s = 0; s < d.Sub.Length; s++)
        {
            int[] t = d.Sub[s];
            var keep = new List<int>(t.Length);
            // Indices are read in threes; a trailing incomplete triple is ignored.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int x = t[i];
                int y = t[i + 1];
                int z = t[i + 2];
                Vector3 p = d.P[x];
                Vector3 q = d.P[y];
                Vector3 w = d.P[z];
                // A face wholly on the kept side of the plane, or wholly outside the footprint, stays whole.
                bool near;
                if (plane)
                {
                    // With keepAbove, a face is near unless its lowest vertex is at or above
                    // planeY, within 0.0001. For example, with planeY = 1 and vertex heights 1.5,
                    // 2 and 3, the minimum is 1.5, so the face is not near and is kept whole.
                    near = keepAbove ? !(Mathf.Min(p.y, Mathf.Min(q.y, w.y)) >= planeY - 0.0001f)
                        : !(Mathf.Max(p.y, Mathf.Max(q.y, w.y)) <= planeY + 0.0001f);
                }
                else
                    near = !(Mathf.Max(p.x, Mathf.Max(q.x, w.x)) <= x0 + 0.0001f
                        || Mathf.Min(p.x, Mathf.Min(q.x, w.x)) >= x1 - 0.0001f
                        || Mathf.Max(p.z, Mathf.Max(q.z, w.z)) <= z0 + 0.0001f
                        || Mathf.Min(p.z, Mathf.Min(q.z, w.z)) >= z1 - 0.0001f);
                // The predicate is asked only about near faces, at their centroid; a face failing
                // either test is copied unchanged.
                if (!near || !cut((p + q + w) / 3f))
                {
                    keep.Add(Keep(x));
                    keep.Add(Keep(y));
                    keep.Add(Keep(z));
                    continue;
                }
                // Set even when the face turns out to be dropped entirely, so removing faces alone
                // still produces a new mesh.
                any = true;
                if (plane)
                {
                    // A face wholly on the cut side is dropped; one crossing the plane is clipped.
                    if (keepAbove ? q.y <= planeY && w.y <= planeY && p.y <= planeY
                                  : q.y >= planeY && w.y >= planeY && p.y >= planeY)
                        continue;
                    a.Clear();
                    a.Add(Get(x));
                    a.Add(Get(y));
                    a.Add(Get(z));
                    // keepBelow is the inverse of keepAbove, so Clip keeps exactly the side that
                    // survives. With keepAbove, that is the part at or above planeY.
                    Emit(Clip(a, ping, 1, planeY, !keepAbove), keep, outV);
                    continue;
                }
                // A face wholly inside the footprint is dropped; others keep their
                // pieces outside each of the four planes.
                if (p.x >= x0 && q.x >= x0 && w.x >= x0 && p.x <= x1 && q.x <= x1 && w.x <= x1 &&
                    p.z >= z0 && q.z >= z0 && w.z >= z0 && p.z <= z1 && q.z <= z1 && w.z <= z1)
                    continue;
                a.Clear();
                a.Add(Get(x));
                a.Add(Get(y));
                a.Add(Get(z));
                // The face is peeled one plane at a time. Each Emit keeps the piece beyond one
                // side of the footprint, and each Swap carries on with the rest. The pieces cannot
                // overlap, and whatever remains after the last plane is inside the footprint and
                // is discarded.
                Emit(Clip(a, ping, 0, x0, true), keep, outV);
                Swap(Clip(a, b, 0, x0, false), a);
                Emit(Clip(a, ping, 0, x1, false), keep, outV);
                Swap(Clip(a, b, 0, x1, true), a);
                Emit(Clip(a, ping, 2, z0, true), keep, outV);
                Swap(Clip(a, b, 2, z0, false), a);
                Emit(Clip(a, ping, 2, z1, false), keep, outV);
            }
            outIdx[s] = keep.ToArray();
        }
        if (!any)
            return null;
        int n = outV.Count;
        var vtx = new Vector3[n];
        var nrm = new Vector3[n];
        var uv = new Vector2[n];
        var uv2 = new Vector2[n];
        var tan = new Vector4[n];
        var col = new Color[n];
        for (int i = 0; i < n; i++)
        {
            V v = outV[i];
            vtx[i] = v.P;
            nrm[i] = v.N;
            uv[i] = v.U;
            uv2[i] = v.U2;
            tan[i] = v.T;
            col[i] = v.C;
        }
        var m = new Mesh { name = name };
        // 16-bit indices cannot address more than 65535 vertices, so larger results switch to
        // 32-bit indices.
        if (n > 65000)
            m.indexFormat = IndexFormat.UInt32;
        m.vertices = vtx;
        if (hasN)
            m.normals = nrm;
        if (hasU)
            m.uv = uv;
        if (hasU2)
            m.uv2 = uv2;
        if (hasT)
            m.tangents = tan;
        if (hasC)
            m.colors = col;
        m.subMeshCount = outIdx.Length;
        for (int s = 0; s < outIdx.Length; s++)
            m.SetTriangles(outIdx[s], s, false);
        m.RecalculateBounds();
        // Keeps the mesh readable after upload.
        m.UploadMeshData(false);
        return m;
    }

    private static void Swap(List<V> from, List<V> into)
    {
        into.Clear();
        into.AddRange(from);
    }

    /// <summary>
    /// One Sutherland-Hodgman pass keeps vertices whose signed distance is zero or more, negated
    /// when keepBelow, and inserts a crossing wherever an edge changes side. into is cleared first,
    /// so it must not be the same list as poly.
    /// </summary>
    private static List<V> Clip(List<V> poly, List<V> into, int axis, float at, bool keepBelow)
    {
        into.Clear();
        int n = poly.Count;
        for (int i = 0; i < n; i++)
        {
            V cur = poly[i];
            V nxt = poly[(i + 1) % n];
            float d = cur.P[axis] - at;
            float e = nxt.P[axis] - at;
            if (keepBelow)
            {
                d = -d;
                e = -e;
            }
            bool dIn = d >= 0f;
            bool eIn = e >= 0f;
            if (dIn)
                into.Add(cur);
            if (dIn == eIn)
                continue;
            // The fraction along the edge where the distance reaches zero. For example, d = 0.5
            // and e = -1.5 give t = 0.25, a quarter of the way from cur to nxt.
            float t = d / (d - e);
            into.Add(V.Lerp(cur, nxt, t));
        }
        return into;
    }

    private static void Emit(List<V> poly, List<int> tris, List<V> verts)
    {
        // Clipping can leave fewer than three vertices, which is no face.
        if (poly.Count < 3)
            return;
        // Degenerate slivers are dropped.
        Vector3 area = Vector3.zero;
        // Summing the fan's cross products gives twice the polygon's area vector, and a squared
        // length under 1e-10 counts as a sliver.
        for (int i = 1; i + 1 < poly.Count; i++)
            area += Vector3.Cross(poly[i].P - poly[0].P, poly[i + 1].P - poly[0].P);
        if (area.sqrMagnitude < 1e-10f)
            return;
        int f = verts.Count;
        verts.AddRange(poly);
        // A fan from the first vertex suffices because clipping a triangle by planes yields a
        // convex polygon. Indices are offset by f, where this polygon's vertices begin.
        for (int i = 1; i + 1 < poly.Count; i++)
        {
            tris.Add(f);
            tris.Add(f + i);
            tris.Add(f + i + 1);
        }
    }

    private struct V
    {
        public Vector3 P, N;
        public Vector2 U, U2;
        public Vector4 T;
        public Color C;

        /// <summary>
        /// Interpolation is unclamped, and the normal is renormalized because a blend of two unit
        /// vectors is shorter than one.
        /// </summary>
        public static V Lerp(V a, V b, float t) => new V
        {
            P = Vector3.LerpUnclamped(a.P, b.P, t),
            N = Vector3.LerpUnclamped(a.N, b.N, t).normalized,
            U = Vector2.LerpUnclamped(a.U, b.U, t),
            U2 = Vector2.LerpUnclamped(a.U2, b.U2, t),
            T = Vector4.LerpUnclamped(a.T, b.T, t),
            C = Color.LerpUnclamped(a.C, b.C, t),
        };
    }

    /// <summary>A mesh's full triangles, captured once so every cut reads the original geometry.</summary>
    internal sealed class Data
    {
        public Vector3[] P, N;
        public Vector2[] U, U2;
        public Vector4[] T;
        public Color[] C;
        public int[][] Sub;

        public Data(Mesh m)
        {
            P = m.vertices;
            N = m.normals;
            U = m.uv;
            U2 = m.uv2;
            T = m.tangents;
            C = m.colors;
            // Each submesh's triangle index list is stored, and Cut walks it in threes.
            Sub = new int[m.subMeshCount][];
            for (int s = 0; s < Sub.Length; s++)
                Sub[s] = m.GetTriangles(s);
        }
    }
}
