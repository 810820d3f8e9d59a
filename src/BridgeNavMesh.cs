/*
 * Ensures that bridge corridors can be walked by every navmesh agent type, running after the
 * game's navmesh bake. Each entry in BridgeCorridors.Built supplies a corridor root, its path
 * points and an inward and an outward end point. Postfix first calls AllWalkable, and only if a
 * corridor fails it calls Rebake, which feeds the corridor meshes into each matching live
 * NavMeshSurface and updates its data in place. Check then repeats the path test per agent type,
 * logs probe results and calls LinkThrough for each agent that still cannot pass. Corridors whose
 * root has been destroyed are skipped throughout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0;

/// <summary>
/// Makes every built bridge corridor walkable for the game's enemies. After the
/// game's navmesh bake, each corridor is checked for a complete path between its
/// two ends for every agent type. If any corridor fails, the corridor meshes are
/// added to the live navmesh surfaces and those surfaces are rebuilt. Corridors
/// that are still not walkable afterwards get off-mesh links along their path.
/// </summary>
[HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
internal static class BridgeNavMesh
{
    /// <summary>Width of each off-mesh link, in metres.</summary>
    const float LinkWidth = 2.6f;

    [HarmonyPostfix]
    static void Postfix()
    {
        if (BridgeCorridors.Built.Count == 0) return;
        // The two steps sit in separate try blocks, so Check still runs and places links even when
        // the rebuild throws.
        try { if (!AllWalkable()) Rebake(); }
        catch (Exception e) { Plugin.Log.LogError($"[Bridges] navmesh rebake failed: {e}"); }
        try { Check(); }
        catch (Exception e) { Plugin.Log.LogError($"[Bridges] navmesh check failed: {e}"); }
    }

    static void Check()
    {
        int walkable = 0, linked = 0;
        // Check probes every agent type registered in the navmesh settings, not just the types of
        // the surfaces that were rebuilt.
        int agentTypes = NavMesh.GetSettingsCount();
        for (int i = 0; i < BridgeCorridors.Built.Count; i++)
        {
            var (root, path, inward, outward) = BridgeCorridors.Built[i];
            if (!root) continue;
            string per = "";
            for (int a = 0; a < agentTypes; a++)
            {
                var settings = NavMesh.GetSettingsByIndex(a);
                int t = settings.agentTypeID;
                var filter = new NavMeshQueryFilter { agentTypeID = t, areaMask = NavMesh.AllAreas };
                var nm = new NavMeshPath();
                // An end point counts as reached only when it is snapped within 2 m, the path is
                // complete and the route is not a long detour. For ends 10 m apart, for example,
                // the path must be shorter than 2.5 × (10 + 6) = 40 m.
                bool via = Sample(inward, filter, out var vIn) && Sample(outward, filter, out var vOut)
                    && NavMesh.CalculatePath(vIn, vOut, filter, nm) && nm.status == NavMeshPathStatus.PathComplete
                    && PathLength(nm) < 2.5f * (Vector3.Distance(inward, outward) + 6f);
                if (via) { per += $" agent {t}: ok;"; continue; }
                // Probe stops run from the inward end, to 0.6 m inside the first path point,
                // through each segment midpoint, to 0.6 m before the last point, and on to the
                // outward end, so the path needs at least two points. They are only logged: "y"
                // with the height offset of the navmesh found within 0.6 m, or "n" where none is
                // found.
                var stops = new List<Vector3> { inward, path[0] + (path[1] - path[0]).normalized * 0.6f };
                for (int c = 0; c + 1 < path.Length; c++) stops.Add((path[c] + path[c + 1]) / 2);
                stops.Add(path[^1] + (path[^2] - path[^1]).normalized * 0.6f);
                stops.Add(outward);
                string probe = "";
                foreach (var s in stops)
                    probe += NavMesh.SamplePosition(s + Vector3.up * 0.3f, out var hit, 0.6f, filter)
                        ? $"y({hit.position.y - s.y:+0.00;-0.00}) " : "n ";
                per += $" [{probe.Trim()}]";
                // Links are built once for each failing agent type, so a single corridor can gain
                // several link sets.
                LinkThrough(root, path, inward, outward, t, i);
                per += $" agent {t}: linked;";
                linked++;
            }
            // A corridor counts as walkable only if no agent type needed links on it.
            if (!per.Contains("linked")) walkable++;
            Plugin.Log.LogInfo($"[Bridges] navmesh, corridor {i}:{per}");
        }
        Plugin.Log.LogInfo($"[Bridges] navmesh: {walkable} of {BridgeCorridors.Built.Count} corridor(s) walkable as baked; {linked} agent link set(s) added.");
    }

    /// <summary>
    /// Adds the corridor meshes to each live navmesh surface whose collection
    /// would reach them, and rebuilds that surface from its collected sources
    /// plus the corridors, within the sources' bounds in the surface's frame.
    /// </summary>
    static void Rebake()
    {
        var quads = new List<MeshFilter>();
        var seen = new HashSet<Transform>();
        // The hash set removes duplicate roots, so each corridor hierarchy is scanned only once.
        foreach (var (root, _, _, _) in BridgeCorridors.Built) if (root) seen.Add(root);
        // Only meshes named with the "Mesh_" prefix that have a mesh assigned and do not sit under
        // a Light are treated as corridor geometry.
        foreach (var root in seen)
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh &&
                    filter.name.StartsWith("Mesh_") &&
                    !filter.GetComponentInParent<Light>())
                    quads.Add(filter);
        if (quads.Count == 0) return;

        var corridor = new HashSet<UnityEngine.Object>();
        foreach (var q in quads)
        {
            corridor.Add(q.sharedMesh);
            corridor.Add(q);
            corridor.Add(q.gameObject);
        }

        int surfaces = 0;
        foreach (var navSurface in UnityEngine.Object.FindObjectsOfType<NavMeshSurface>())
        {
            if (!navSurface || !navSurface.isActiveAndEnabled || !navSurface.navMeshData) continue;
            // A surface that does not collect everything is used only if the first corridor mesh
            // lies inside its hierarchy.
            if (navSurface.collectObjects != CollectObjects.All &&
                !quads[0].transform.IsChildOf(navSurface.transform)) continue;
            // The surface's own collection (modifiers, ignore rules, volume) as its bake had it.
            var sources = (List<NavMeshBuildSource>)AccessTools.Method(typeof(NavMeshSurface), "CollectSources").Invoke(navSurface, null);
            int corridorSources = 0;
            // Corridor membership is tested by game object, so the mesh and filter entries in the
            // set are not looked up here.
            foreach (var s in sources) if (s.component && corridor.Contains(s.component.gameObject)) corridorSources++;
            if (surfaces == 0)
                Plugin.Log.LogInfo($"[Bridges] navmesh bake: surface on '{navSurface.gameObject.name}' (agent {navSurface.agentTypeID}, collect {navSurface.collectObjects}, geometry {navSurface.useGeometry}, mask {navSurface.layerMask.value}); " +
                    $"its collection held {sources.Count} source(s), {corridorSources} of the corridors' {quads.Count} mesh(es); corridor layer {quads[0].gameObject.layer} " +
                    $"(in mask: {(navSurface.layerMask.value & (1 << quads[0].gameObject.layer)) != 0}).");
            // If the collected sources already include as many corridor objects as there are
            // corridor meshes, a rebuild would change nothing and the surface is left alone.
            if (corridorSources >= quads.Count)
            {
                Plugin.Log.LogInfo("[Bridges] navmesh: the game's bake already held every corridor mesh; no rebuild (links cover the rest).");
                continue;
            }

            foreach (var q in quads)
            {
                bool present = false;
                foreach (var s in sources)
                    if (s.component && s.component.gameObject == q.gameObject) { present = true; break; }
                // Only meshes missing from the collection are appended, in world space and with
                // the surface's default area, so no mesh is listed twice.
                if (!present)
                    sources.Add(new NavMeshBuildSource
                    {
                        shape = NavMeshBuildSourceShape.Mesh,
                        sourceObject = q.sharedMesh,
                        transform = q.transform.localToWorldMatrix,
                        area = navSurface.defaultArea,
                        component = q,
                    });
            }

            // The bounds are built in the surface's position and rotation frame, leaving out
            // scale, as the local bounds that UpdateNavMeshData expects.
            var toLocal = Matrix4x4.TRS(navSurface.transform.position, navSurface.transform.rotation, Vector3.one).inverse;
            var bounds = default(Bounds);
            bool any = false;
            foreach (var s in sources)
            {
                Bounds world;
                if (s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh mesh)
                    world = Transformed(mesh.bounds, s.transform);
                else if (s.shape == NavMeshBuildSourceShape.Terrain)
                    continue;
                else
                    world = Transformed(new Bounds(Vector3.zero, s.size), s.transform);
                var local = Transformed(world, toLocal);
                if (!any) { bounds = local; any = true; }
                else bounds.Encapsulate(local);
            }
            if (any)
            {
                // Expand(1f) grows the size by 1 m, which adds 0.5 m on each side so edge geometry
                // is not clipped.
                bounds.Expand(1f);
                // A surface is counted only when the update reports success.
                if (NavMeshBuilder.UpdateNavMeshData(navSurface.navMeshData, navSurface.GetBuildSettings(), sources, bounds))
                    surfaces++;
            }
        }
        Plugin.Log.LogInfo($"[Bridges] navmesh: {surfaces} surface(s) rebuilt with the corridors' {quads.Count} mesh(es) added.");
    }

    /// <summary>Axis-aligned bounds of a box after transforming it by a matrix.</summary>
    static Bounds Transformed(Bounds b, Matrix4x4 m)
    {
        // The three extent axes are mapped through the matrix, and their absolute components are
        // summed on each world axis. For example, extents of (2, 1, 3) rotated 90° about Y give
        // half sizes of (3, 1, 2).
        var centre = m.MultiplyPoint3x4(b.center);
        var ext = b.extents;
        var x = m.MultiplyVector(new Vector3(ext.x, 0f, 0f));
        var y = m.MultiplyVector(new Vector3(0f, ext.y, 0f));
        var z = m.MultiplyVector(new Vector3(0f, 0f, ext.z));
        var half = new Vector3(
            Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
            Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
            Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        return new Bounds(centre, 2f * half);
    }

    static bool AllWalkable()
    {
        // This applies the same snap, path and completeness test as Check, without the
        // detour-length limit, and stops at the first failure.
        for (int i = 0; i < BridgeCorridors.Built.Count; i++)
        {
            var (root, _, inward, outward) = BridgeCorridors.Built[i];
            if (!root) continue;
            for (int a = 0; a < NavMesh.GetSettingsCount(); a++)
            {
                var filter = new NavMeshQueryFilter { agentTypeID = NavMesh.GetSettingsByIndex(a).agentTypeID, areaMask = NavMesh.AllAreas };
                var nm = new NavMeshPath();
                if (!Sample(inward, filter, out var vIn) || !Sample(outward, filter, out var vOut) ||
                    !NavMesh.CalculatePath(vIn, vOut, filter, nm) || nm.status != NavMeshPathStatus.PathComplete)
                {
                    Plugin.Log.LogInfo($"[Bridges] corridor {i} not walkable as baked: rebuilding the navmesh with the corridors added.");
                    return false;
                }
            }
        }
        return true;
    }

    static bool Sample(Vector3 p, NavMeshQueryFilter filter, out Vector3 hit)
    {
        // On failure, hit keeps the input point, and the false return tells the caller to ignore
        // it.
        hit = p;
        if (!NavMesh.SamplePosition(p, out var nh, 2f, filter)) return false;
        hit = nh.position;
        return true;
    }

    static float PathLength(NavMeshPath p)
    {
        float length = 0f;
        // Sums the straight-line distances between corners. A path with fewer than two corners has
        // length 0.
        for (int i = 1; i < p.corners.Length; i++)
            length += Vector3.Distance(p.corners[i - 1], p.corners[i]);
        return length;
    }

    /// <summary>Ties the corridor's ends and path points together with bidirectional off-mesh links for one agent type.</summary>
    static void LinkThrough(Transform root, Vector3[] path, Vector3 inA, Vector3 inB, int agent, int index)
    {
        // Link chain: the inward end, every path point, then the outward end, with one link
        // between each neighbouring pair.
        var points = new List<Vector3> { inA };
        points.AddRange(path);
        points.Add(inB);
        for (int i = 0; i + 1 < points.Count; i++)
        {
            // Pairs closer than 0.2 m (0.04 squared) are skipped, so no links are made with
            // near-zero length.
            if ((points[i + 1] - points[i]).sqrMagnitude < 0.04f) continue;
            var go = new GameObject($"BridgeLink_{index}_{agent}_{i}");
            // The link object is parented to the corridor root and placed at the world origin.
            // InverseTransformPoint then turns world points into its local frame, taking in the
            // root's rotation and scale.
            go.transform.SetParent(root, false);
            go.transform.position = Vector3.zero;
            var link = go.AddComponent<NavMeshLink>();
            link.agentTypeID = agent;
            // Both link ends are raised 0.05 m above the path points.
            link.startPoint = go.transform.InverseTransformPoint(points[i] + Vector3.up * 0.05f);
            link.endPoint = go.transform.InverseTransformPoint(points[i + 1] + Vector3.up * 0.05f);
            link.width = LinkWidth;
            link.bidirectional = true;
            link.UpdateLink();
        }
    }
}
