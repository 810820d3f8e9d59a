/*
 * Runs after the dungeon's navmesh bake and makes sure each built bridge corridor can be crossed.
 * AllWalkable tries a complete path between each corridor's two inner ends for every registered
 * agent type. If any corridor fails, Rebake adds the corridor meshes as extra sources to each
 * active NavMeshSurface and updates its data in place. Check then tests every corridor and agent
 * again, this time with a length limit as well, and adds NavMeshLinks along the corridor for each
 * agent that still fails. Both steps log their results.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.AI.Navigation;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0;

/// <summary>After the dungeon navmesh bake, makes sure the bridge corridors can be walked: if one
/// cannot, the active surfaces are rebuilt with the corridor meshes added, and any corridor an agent
/// still cannot cross gets explicit links.</summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.BakeDunGenNavMesh))]
static class BridgeNavMesh
{
    /// <summary>
    /// Width in metres of each NavMeshLink that LinkThrough adds.
    /// </summary>
    const float LinkWidth = 2.6f;

    [HarmonyPostfix]
    static void Postfix()
    {
        // Without built corridors there is nothing to check or link.
        if (BridgeCorridors.Built.Count == 0) return;
        // The rebake runs only when some corridor fails for some agent. Each step has its own try,
        // so an exception in the rebake is logged and the check still runs.
        try { if (!AllWalkable()) Rebake(); }
        catch (Exception e) { Plugin.Log.LogError("[Bridges] navmesh rebake failed: " + e); }
        try { Check(); }
        catch (Exception e) { Plugin.Log.LogError("[Bridges] navmesh check failed: " + e); }
    }

    static void Check()
    {
        // "unlinked" counts corridors that needed no link for any agent, which the final log
        // reports as walkable as baked. Corridors with a destroyed root are skipped and counted in
        // neither total.
        int unlinked = 0, linked = 0;
        int settingsCount = NavMesh.GetSettingsCount();
        for (int i = 0; i < BridgeCorridors.Built.Count; i++)
        {
            var (root, path, inA, inB) = BridgeCorridors.Built[i];
            if (root == null) continue;
            string report = "";
            for (int s = 0; s < settingsCount; s++)
            {
                int agent = NavMesh.GetSettingsByIndex(s).agentTypeID;
                var filter = new NavMeshQueryFilter { agentTypeID = agent, areaMask = NavMesh.AllAreas };
                var full = new NavMeshPath();
                // A pass needs both ends to sample within 2 m, a complete path, and a length under
                // 2.5 × (straight distance + 6). For ends 10 m apart the limit is 40 m, so a 45 m
                // detour still counts as a failure and gets links.
                bool ok = Sample(inA, filter, out var a) && Sample(inB, filter, out var b)
                    && NavMesh.CalculatePath(a, b, filter, full)
                    && full.status == NavMeshPathStatus.PathComplete
                    && PathLength(full) < 2.5f * (Vector3.Distance(inA, inB) + 6f);
                if (ok) { report += $" agent {agent}: ok;"; continue; }
                // The diagnostic stops are inA, a point 0.6 m in from each end of the path, the
                // midpoint of every path segment, and inB. This needs at least two path points.
                var stops = new List<Vector3> { inA, path[0] + (path[1] - path[0]).normalized * 0.6f };
                for (int p = 0; p + 1 < path.Length; p++) stops.Add((path[p] + path[p + 1]) / 2f);
                stops.Add(path[path.Length - 1] + (path[path.Length - 2] - path[path.Length - 1]).normalized * 0.6f);
                stops.Add(inB);
                string ys = "";
                // Each stop is sampled from 0.3 m above, within 0.6 m. The log records the signed
                // height of the hit relative to the stop, or "n" when nothing is found.
                foreach (var q in stops)
                    ys += NavMesh.SamplePosition(q + Vector3.up * 0.3f, out var h, 0.6f, filter)
                        ? $"y({h.position.y - q.y:+0.00;-0.00}) " : "n ";
                report += " [" + ys.Trim() + "]";
                // Links are added for this agent whatever the diagnostic found.
                LinkThrough(root, path, inA, inB, agent, i);
                report += $" agent {agent}: linked;";
                linked++;
            }
            // A corridor counts as walkable only if no agent's report contains "linked".
            if (!report.Contains("linked")) unlinked++;
            Plugin.Log.LogInfo($"[Bridges] navmesh, corridor {i}:{report}");
        }
        Plugin.Log.LogInfo($"[Bridges] navmesh: {unlinked} of {BridgeCorridors.Built.Count} corridor(s) walkable as baked; {linked} agent link set(s) added.");
    }

    /// <summary>Rebuild every active NavMeshSurface over the bounds of its collected sources, with the
    /// corridor meshes added as extra sources.</summary>
    static void Rebake()
    {
        // Collects the MeshFilters under the corridor roots, inactive ones included, that have a
        // shared mesh, a name starting "Mesh_" and no Light among their parents. The roots go into
        // a set so a shared root's filters are not gathered twice.
        var meshFilters = new List<MeshFilter>();
        var roots = new HashSet<Transform>();
        foreach (var (root, _, _, _) in BridgeCorridors.Built) if (root != null) roots.Add(root);
        foreach (var root in roots)
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.name.StartsWith("Mesh_") && mf.GetComponentInParent<Light>() == null)
                    meshFilters.Add(mf);
        if (meshFilters.Count == 0) return;
        // Lookup set for the corridor objects; the count at the next surface checks it by game
        // object.
        var corridorIds = new HashSet<UnityEngine.Object>();
        foreach (var mf in meshFilters)
        {
            corridorIds.Add(mf.sharedMesh);
            corridorIds.Add(mf);
            corridorIds.Add(mf.gameObject);
        }

        int updated = 0;
        foreach (var surface in UnityEngine.Object.FindObjectsOfType<NavMeshSurface>())
        {
            // UpdateNavMeshData updates existing data, so surfaces without baked data are skipped,
            // as are inactive ones.
            if (surface == null || !surface.isActiveAndEnabled || surface.navMeshData == null) continue;
            // The surface's own source collection is run again so the rebuilt data keeps
            // everything the original bake had.
            var sources = (List<NavMeshBuildSource>)AccessTools.Method(typeof(NavMeshSurface), "CollectSources").Invoke(surface, null);

            // "had" and the log below are diagnostics only. The log is written for each surface
            // handled while no surface has been rebuilt yet.
            int had = 0;
            foreach (var s in sources)
                if (s.component != null && corridorIds.Contains(s.component.gameObject)) had++;
            if (updated == 0)
                Plugin.Log.LogInfo($"[Bridges] navmesh bake: surface on '{surface.gameObject.name}' (agent {surface.agentTypeID}, collect {surface.collectObjects}, geometry {surface.useGeometry}, mask {surface.layerMask.value}); " +
                    $"its collection held {sources.Count} source(s), {had} of the corridors' {meshFilters.Count} mesh(es); corridor layer {meshFilters[0].gameObject.layer} " +
                    $"(in mask: {(surface.layerMask.value & (1 << meshFilters[0].gameObject.layer)) != 0}).");

            // A corridor mesh is added only if no collected source already has its game object. It
            // is added as a world-space mesh source with the surface's default area.
            foreach (var mf in meshFilters)
            {
                bool have = false;
                foreach (var s in sources)
                    if (s.component != null && (UnityEngine.Object)s.component.gameObject == mf.gameObject) { have = true; break; }
                if (have) continue;
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Mesh,
                    sourceObject = mf.sharedMesh,
                    transform = mf.transform.localToWorldMatrix,
                    area = surface.defaultArea,
                    component = mf
                });
            }

            // The bounds are gathered in the surface's frame, using its position and rotation
            // without scale.
            var toSurface = Matrix4x4.TRS(surface.transform.position, surface.transform.rotation, Vector3.one).inverse;
            var bounds = new Bounds();
            bool any = false;
            foreach (var s in sources)
            {
                Bounds lb;
                // Mesh sources use the mesh's own bounds. Terrain is left out. Other shapes use a
                // box of s.size centred on the source's origin.
                if (s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh msh) lb = Transformed(msh.bounds, s.transform);
                else if (s.shape == NavMeshBuildSourceShape.Terrain) continue;
                else lb = Transformed(new Bounds(Vector3.zero, s.size), s.transform);
                var b = Transformed(lb, toSurface);
                if (!any) { bounds = b; any = true; } else bounds.Encapsulate(b);
            }
            if (!any) continue;
            // Expand grows the size by 1 m, so each side moves out 0.5 m.
            bounds.Expand(1f);
            if (NavMeshBuilder.UpdateNavMeshData(surface.navMeshData, surface.GetBuildSettings(), sources, bounds)) updated++;
        }
        Plugin.Log.LogInfo($"[Bridges] navmesh: {updated} surface(s) rebuilt with the corridors' {meshFilters.Count} mesh(es) added.");
    }

    /// <summary>
    /// Returns the axis-aligned box around the transformed box. Each half-axis is mapped through m,
    /// and the absolute components are summed per world axis. For example, extents (1,0,2) turned
    /// 90° about y give half-axes (0,0,−1) and (2,0,0), a half-size of (2,0,1) and a size of
    /// (4,0,2).
    /// </summary>
    static Bounds Transformed(Bounds b, Matrix4x4 m)
    {
        var c = m.MultiplyPoint3x4(b.center);
        var e = b.extents;
        var ax = m.MultiplyVector(new Vector3(e.x, 0, 0));
        var ay = m.MultiplyVector(new Vector3(0, e.y, 0));
        var az = m.MultiplyVector(new Vector3(0, 0, e.z));
        var size = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
            Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
            Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
        return new Bounds(c, 2f * size);
    }

    /// <summary>
    /// Returns false at the first corridor and agent pair with no complete path. Unlike Check, it
    /// sets no length limit.
    /// </summary>
    static bool AllWalkable()
    {
        for (int c = 0; c < BridgeCorridors.Built.Count; c++)
        {
            var (root, _, inA, inB) = BridgeCorridors.Built[c];
            if (root == null) continue;
            for (int s = 0; s < NavMesh.GetSettingsCount(); s++)
            {
                var filter = new NavMeshQueryFilter { agentTypeID = NavMesh.GetSettingsByIndex(s).agentTypeID, areaMask = NavMesh.AllAreas };
                var path = new NavMeshPath();
                if (!Sample(inA, filter, out var a) || !Sample(inB, filter, out var b)
                    || !NavMesh.CalculatePath(a, b, filter, path) || path.status != NavMeshPathStatus.PathComplete)
                {
                    Plugin.Log.LogInfo($"[Bridges] corridor {c} not walkable as baked: rebuilding the navmesh with the corridors added.");
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Snaps p to the nearest navmesh point within 2 m. On failure hit keeps p.
    /// </summary>
    static bool Sample(Vector3 p, NavMeshQueryFilter filter, out Vector3 hit)
    {
        hit = p;
        if (!NavMesh.SamplePosition(p, out var h, 2f, filter)) return false;
        hit = h.position;
        return true;
    }

    /// <summary>
    /// Sums the lengths of the corner-to-corner segments; it returns zero for fewer than two
    /// corners.
    /// </summary>
    static float PathLength(NavMeshPath p)
    {
        float d = 0;
        for (int i = 1; i < p.corners.Length; i++) d += Vector3.Distance(p.corners[i - 1], p.corners[i]);
        return d;
    }

    /// <summary>NavMeshLink endpoints are agent-type-specific, so each corridor an agent could not
    /// cross gets an explicit link for every agent it failed on. The link ends are nudged a touch
    /// above the path points.</summary>
    static void LinkThrough(Transform root, Vector3[] path, Vector3 inA, Vector3 inB, int agent, int index)
    {
        // The link chain runs inA, every path point, then inB. Segments shorter than 0.2 m
        // (squared length 0.04) get no link.
        var pts = new List<Vector3> { inA };
        pts.AddRange(path);
        pts.Add(inB);
        for (int p = 0; p + 1 < pts.Count; p++)
        {
            if ((pts[p + 1] - pts[p]).sqrMagnitude < 0.04f) continue;
            // The name carries the corridor index, agent type and segment index.
            var go = new GameObject($"BridgeLink_{index}_{agent}_{p}");
            go.transform.SetParent(root, false);
            // Once parented to root, the object is moved to the world origin. The endpoints are
            // converted into its local space, so they land on the world points whatever the root's
            // rotation or scale.
            go.transform.position = Vector3.zero;
            var link = go.AddComponent<NavMeshLink>();
            link.agentTypeID = agent;
            link.startPoint = go.transform.InverseTransformPoint(pts[p] + Vector3.up * 0.05f);
            link.endPoint = go.transform.InverseTransformPoint(pts[p + 1] + Vector3.up * 0.05f);
            link.width = LinkWidth;
            link.bidirectional = true;
            link.UpdateLink();
        }
    }
}
