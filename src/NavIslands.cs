/*
 * Finds navmesh triangles on pieces that no AI node reaches, and steers random positions and
 * inverse-teleport targets away from them. Build triangulates the navmesh and runs a union-find
 * over vertices. Vertices are joined by welded position, by triangle corners and by off-mesh link
 * ends, and any set without an AI-node anchor is marked sealed. A 2-unit grid over x and z lets
 * Under find the triangles beneath a point. The bake postfix clears the built flag, so the next
 * IsSealed call rebuilds; the other two postfixes test their results with IsSealed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0;

/// <summary>
/// Finds navmesh pieces that cannot be reached from the rest: pieces with no connection to any AI node. Such sealed
/// pieces are kept out of random and teleport destinations.
/// </summary>
[HarmonyPatch]
internal static class NavIslands
{
    /// <summary>
    /// Positions are divided by this and rounded, so x 1.01 and 1.02 (20.2, 20.4) share key 20,
    /// while 1.024 and 1.026 (20.48, 20.52) do not.
    /// </summary>
    private const float Weld = 0.05f;
    /// <summary>
    /// Build sets this to true before it does any work, so a build that throws is not retried until
    /// the next bake clears it.
    /// </summary>
    private static bool built;
    private static Vector3[] verts;
    private static int[] tris;
    /// <summary>
    /// Indexed by triangle number; while null, IsSealed answers false for every point.
    /// </summary>
    private static bool[] sealedTri;
    private const float Cell = 2f;
    /// <summary>
    /// Maps a grid cell to every triangle whose x/z bounding box overlaps that cell.
    /// </summary>
    private static readonly Dictionary<long, List<int>> grid = new();

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.BakeDunGenNavMesh))]
    [HarmonyPostfix]
    private static void AfterBake() => built = false;

    /// <summary>
    /// The cast to uint keeps a negative z from sign-extending over the x bits: x=1, z=-1 gives
    /// 0x1FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

    private static void Build()
    {
        built = true;
        grid.Clear();
        sealedTri = null;
        var sw = Stopwatch.StartNew();
        var mesh = NavMesh.CalculateTriangulation();
        verts = mesh.vertices;
        tris = mesh.indices;
        int n = tris.Length / 3;
        // With no triangles, built stays true and sealedTri stays null, so nothing counts as
        // sealed until the next bake.
        if (n == 0) return;

        // A triangle's piece is the set of its first corner, because the corners of each triangle
        // are joined below.
        int[] parent = new int[verts.Length];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Uses path halving, so chains stay short across repeated finds.
        int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }

        // Vertices that share a position are joined, as are the corners of each triangle.
        Dictionary<(int, int, int), int> hash = new();
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            var key = (Mathf.RoundToInt(v.x / Weld), Mathf.RoundToInt(v.y / Weld), Mathf.RoundToInt(v.z / Weld));
            if (hash.TryGetValue(key, out int j)) Union(i, j); else hash[key] = i;
        }
        for (int t = 0; t < n; t++)
        {
            Union(tris[3 * t], tris[3 * t + 1]);
            Union(tris[3 * t], tris[3 * t + 2]);
        }
        for (int t = 0; t < n; t++)
        {
            var a = verts[tris[3 * t]]; var b = verts[tris[3 * t + 1]]; var c = verts[tris[3 * t + 2]];
            // These are the cells the bounding box covers; x from 1.5 to 4.1 spans cells 0 to 2.
            int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / Cell);
            int x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / Cell);
            int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / Cell);
            int z1 = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / Cell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    if (!grid.TryGetValue(k, out var list)) grid[k] = list = new List<int>();
                    list.Add(t);
                }
        }

        // Off-mesh links connect two places on the baked surface, so their ends are joined too.
        int links = 0;
        void JoinAt(Vector3 from, Vector3 to)
        {
            int fa = -1, fb = -1;
            // Takes the first triangle within 1 unit vertically of the end. If there is none, the
            // end is snapped to the navmesh within 1.5 units and tested more tightly.
            foreach (int t in Under(from, 1.0f)) { fa = tris[3 * t]; break; }
            foreach (int t in Under(to, 1.0f)) { fb = tris[3 * t]; break; }
            if (fa < 0 && NavMesh.SamplePosition(from, out var h, 1.5f, NavMesh.AllAreas))
                foreach (int t in Under(h.position, 0.5f)) { fa = tris[3 * t]; break; }
            if (fb < 0 && NavMesh.SamplePosition(to, out var h2, 1.5f, NavMesh.AllAreas))
                foreach (int t in Under(h2.position, 0.5f)) { fb = tris[3 * t]; break; }
            // Two link ends are joined only when both of them land on a triangle.
            if (fa >= 0 && fb >= 0) Union(fa, fb);
        }
        foreach (var link in UnityEngine.Object.FindObjectsOfType<NavMeshLink>())
        {
            if (link == null || !link.isActiveAndEnabled) continue;
            JoinAt(link.transform.TransformPoint(link.startPoint), link.transform.TransformPoint(link.endPoint));
            links++;
        }
        foreach (var link in UnityEngine.Object.FindObjectsOfType<OffMeshLink>())
        {
            if (link == null || !link.isActiveAndEnabled || link.startTransform == null || link.endTransform == null) continue;
            JoinAt(link.startTransform.position, link.endTransform.position);
            links++;
        }

        // Anchor the walkable level at the AI nodes.
        var roots = new HashSet<int>();
        var rm = RoundManager.Instance;
        int nodes = 0;
        foreach (var arr in new[] { rm != null ? rm.insideAINodes : null, rm != null ? rm.outsideAINodes : null })
        {
            if (arr == null) continue;
            foreach (var node in arr)
            {
                if (node == null) continue;
                Vector3 np = node.transform.position;
                bool anchored = false;
                // Every triangle under the node adds its piece, so a node on overlapping floors
                // anchors all of them.
                foreach (int t in Under(np, 1.2f)) { roots.Add(Find(tris[3 * t])); anchored = true; }
                if (!anchored && NavMesh.SamplePosition(np, out var nh, 3.0f, NavMesh.AllAreas))
                    foreach (int t in Under(nh.position, 0.5f)) roots.Add(Find(tris[3 * t]));
                nodes++;
            }
        }

        // Without anchored nodes nothing can be decided; leave it to the next caller to build again.
        if (nodes == 0 || roots.Count == 0) { grid.Clear(); built = false; return; }

        sealedTri = new bool[n];
        int count = 0;
        float area = 0f;
        var pieces = new HashSet<int>();
        for (int t = 0; t < n; t++)
        {
            int r = Find(tris[3 * t]);
            // A triangle is sealed exactly when its piece holds no anchored root.
            if (roots.Contains(r)) continue;
            sealedTri[t] = true;
            count++;
            pieces.Add(r);
            var a = verts[tris[3 * t]]; var b = verts[tris[3 * t + 1]]; var c = verts[tris[3 * t + 2]];
            // The area of a triangle is half the length of the cross product of two of its edges.
            area += Vector3.Cross(b - a, c - a).magnitude * 0.5f;
        }
        Plugin.Log.LogInfo($"[NavIslands] {pieces.Count} sealed navmesh piece(s), {count} of {n} triangles, {area:0} m2, kept off for teleports and random positions ({links} links, {nodes} nodes, {sw.Elapsed.TotalMilliseconds:0} ms).");
    }

    private static IEnumerable<int> Under(Vector3 p, float dy)
    {
        // Only the cell containing p is searched. Because triangles are listed in every cell their
        // box overlaps, that cell is enough.
        if (!grid.TryGetValue(Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell)), out var list)) yield break;
        foreach (int t in list)
        {
            Vector3 a = verts[tris[3 * t]], b = verts[tris[3 * t + 1]], c = verts[tris[3 * t + 2]];
            // Barycentric coordinates in the x/z plane. Triangles that are nearly edge-on from
            // above give a near-zero denominator and are skipped.
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) < 1e-6f) continue;
            float u = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / den;
            float v = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / den;
            float w = 1f - u - v;
            // The small tolerance lets a point lying on a shared edge match both neighbouring
            // triangles.
            if (u < -0.01f || v < -0.01f || w < -0.01f) continue;
            float y = u * a.y + v * b.y + w * c.y;
            // Height comes from interpolating the corners, so a triangle matches only if p is
            // within dy of its surface.
            if (Mathf.Abs(p.y - y) <= dy) yield return t;
        }
    }

    internal static bool IsSealed(Vector3 p)
    {
        if (!built) { try { Build(); } catch (Exception e) { Plugin.Log.LogError("[NavIslands] " + e); sealedTri = null; } }
        if (sealedTri == null) return false;
        bool any = false;
        // A point is sealed only if at least one triangle lies under it and every one of them is
        // sealed; a point with no triangle under it counts as not sealed.
        foreach (int t in Under(p, 0.6f))
        {
            if (!sealedTri[t]) return false;
            any = true;
        }
        return any;
    }

    // A random position that lands on a sealed piece counts as a miss and falls back to the given position.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GetRandomNavMeshPositionInBoxPredictable),
        new Type[] { typeof(Vector3), typeof(float), typeof(NavMeshHit), typeof(System.Random), typeof(int), typeof(float) })]
    [HarmonyPostfix]
    private static void BoxPredictable(RoundManager __instance, Vector3 pos, ref Vector3 __result)
    {
        // Only successful results are checked. A sealed hit is reported as a miss and returns the
        // input position.
        if (!__instance.GotNavMeshPositionResult || !IsSealed(__result)) return;
        __instance.GotNavMeshPositionResult = false;
        __result = pos;
    }

    [HarmonyPatch(typeof(ShipTeleporter), nameof(ShipTeleporter.GetInverseTelePosition))]
    [HarmonyPostfix]
    private static void InverseTele(ref Vector3 __result)
    {
        if (!IsSealed(__result)) return;
        var rm = RoundManager.Instance;
        if (rm == null || rm.insideAINodes == null) return;
        GameObject nearest = null;
        float best = float.MaxValue;
        // Picks the inside node nearest to the sealed target by squared distance; outside nodes
        // are not considered.
        foreach (var node in rm.insideAINodes)
        {
            if (node == null) continue;
            float d = (node.transform.position - __result).sqrMagnitude;
            if (d < best) { best = d; nearest = node; }
        }
        if (nearest == null) return;
        Vector3 was = __result;
        // Snaps the node onto the navmesh within 2 units, or uses the node's own position if that
        // fails.
        __result = NavMesh.SamplePosition(nearest.transform.position, out var h, 2.0f, NavMesh.AllAreas)
            ? h.position
            : nearest.transform.position;
        Plugin.Log.LogInfo($"[NavIslands] inverse teleport target {was} was sealed off: moved to the nearest AI node, {__result}.");
    }
}
