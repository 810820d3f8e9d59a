/*
 * Keeps the inside AI node list to nodes a navmesh agent can walk to from the layout's main
 * entrance. A Harmony postfix on the navmesh bake runs CountCut at once, which records in shared
 * static state the nodes that are unreachable at that moment. It also starts a coroutine that
 * calls Prune three seconds later. Prune recomputes reachability with the same Reached search and,
 * when the bake check ran, drops only nodes that check had also flagged. Boundaries logs the
 * doorways where reached and cut-off rooms meet. Both checks return early unless
 * DungeonDiagnostics.CurrentIsOurs() holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0;

// ============================================================
// NodePrune — removes inside AI nodes that cannot be reached over the
// dungeon's navmesh from the level entrance, so monsters cannot pick one.
//
// Reachability is checked right after BakeDunGenNavMesh returns and again
// 3 s later; only nodes that were already cut off at the bake are dropped.
// ============================================================
[HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
internal static class NodePrune
{
    // If more than this share of a dungeon's AI nodes looks unreachable, assume
    // the navmesh is broken rather than the nodes.
    private const float MaxDropShare = 0.35f;

    /// <summary>
    /// Low priority makes this postfix run after normal-priority postfixes on the bake. The
    /// CountCut call sits inside the log message, so building the message is what fills cutAtBake,
    /// and the empty catch lets the delayed check start even if that fails.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void Postfix(RoundManager __instance)
    {
        // First, now: were the nodes already cut off when the bake returned?
        try { Plugin.Log.LogInfo($"[Nodes] right after the bake, {CountCut(__instance)} AI node(s) looked unreachable (checked again in 3 s)."); }
        catch (Exception) { }
        if (__instance != null)
        {
            // The coroutine runs on the RoundManager, so Unity stops it if that component is
            // destroyed or its object deactivated before the 3 s pass.
            __instance.StartCoroutine(Later(__instance));
        }
    }

    // Nodes reachable from the origin, either directly or through one of the
    // three nearest nodes already found reachable.
    private static HashSet<GameObject> Reached(GameObject[] nodes, Vector3 origin, NavMeshQueryFilter filter)
    {
        // Nodes with no navmesh point within 1.0 units are never added to mapped, so callers count
        // them as unreachable.
        var reached = new HashSet<GameObject>();
        var mapped = new List<(GameObject node, Vector3 pos)>();
        foreach (var n in nodes)
        {
            if (n == null) continue;
            if (NavMesh.SamplePosition(n.transform.position, out var h, 1.0f, filter))
                mapped.Add((n, h.position));
        }
        // Every Ok call reuses this one NavMeshPath; each CalculatePath overwrites it, and only
        // its status is read.
        var path = new NavMeshPath();
        // A pair counts as joined only when the path is complete; partial paths that end at a
        // navmesh edge are rejected.
        bool Ok(Vector3 a, Vector3 b) => NavMesh.CalculatePath(a, b, filter, path) && path.status == NavMeshPathStatus.PathComplete;
        var kept = new List<Vector3>();
        var pending = new List<(GameObject node, Vector3 pos)>();
        foreach (var m in mapped)
        {
            // In this first pass, nodes with a direct complete path from the origin seed kept,
            // which holds the position of every reached node so far.
            if (Ok(origin, m.pos)) { reached.Add(m.node); kept.Add(m.pos); }
            else pending.Add(m);
        }
        bool changed = true;
        // Passes repeat until one adds nothing. If no node is reached directly, kept stays empty,
        // no relay is tried, and only direct hits are returned.
        while (changed && pending.Count > 0 && kept.Count > 0)
        {
            changed = false;
            // Walking pending backwards lets RemoveAt(i) drop the current entry without skipping
            // the next one. Nodes added during this pass are already in kept for the entries still
            // to be checked.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var m = pending[i];
                var best = float.MaxValue; var second = float.MaxValue; var third = float.MaxValue;
                int ib = -1, i2 = -1, i3 = -1;
                for (int j = 0; j < kept.Count; j++)
                {
                    float d = (kept[j] - m.pos).sqrMagnitude;
                    // Keeps the three smallest squared distances in order by shifting values down
                    // on each insert. For distances 4, 1, 9 to kept[0..2]: j=0 sets best=4; j=1
                    // moves 4 to second and sets best=1; j=2 beats only third, so i3=2. With fewer
                    // than three kept entries, the unused indices stay at -1.
                    if (d < best) { third = second; i3 = i2; second = best; i2 = ib; best = d; ib = j; }
                    else if (d < second) { third = second; i3 = i2; second = d; i2 = j; }
                    else if (d < third) { third = d; i3 = j; }
                }
                // Try the few nearest reached nodes as relays.
                if ((ib >= 0 && Ok(kept[ib], m.pos)) || (i2 >= 0 && Ok(kept[i2], m.pos)) || (i3 >= 0 && Ok(kept[i3], m.pos)))
                {
                    // For example, if A is reached from the origin and B only from A, B is found
                    // in the first relay pass and can then relay for a node beyond it.
                    reached.Add(m.node); kept.Add(m.pos); pending.RemoveAt(i); changed = true;
                }
            }
        }
        return reached;
    }

    // How many of a dungeon's AI nodes the bake left unreachable from the
    // entrance; the same question Prune asks 3 s later.
    private static readonly HashSet<GameObject> cutAtBake = new HashSet<GameObject>();
    /// <summary>
    /// Set only once CountCut has found an origin and filled cutAtBake; Prune reads it to decide
    /// whether the bake result applies.
    /// </summary>
    private static bool bakeChecked = false;

    private static int CountCut(RoundManager rm)
    {
        // Because both are reset first, an early return below leaves Prune with no bake result, so
        // Prune then relies on the delayed reachability alone.
        cutAtBake.Clear(); bakeChecked = false;
        var nodes = rm != null ? rm.insideAINodes : null;
        if (nodes == null || NavMesh.GetSettingsCount() == 0 || !DungeonDiagnostics.CurrentIsOurs()) return 0;
        // Queries use the first registered navmesh agent type over all areas, the same filter that
        // Prune and Boundaries use.
        var filter = new NavMeshQueryFilter { agentTypeID = NavMesh.GetSettingsByIndex(0).agentTypeID, areaMask = NavMesh.AllAreas };
        // The level's own main entrance, else any node on the navmesh.
        Vector3? origin = null;
        // The origin is the first EntranceTeleport that is not a building entrance, has entranceId
        // 0 and lies within 3.0 units of the navmesh. Without one, the first node within 1.0 units
        // of the navmesh is used instead.
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (e != null && !e.isEntranceToBuilding && e.entranceId == 0 && NavMesh.SamplePosition(e.transform.position, out var h, 3.0f, filter))
            { origin = h.position; break; }
        }
        if (origin == null)
        {
            foreach (var n in nodes)
                if (n != null && NavMesh.SamplePosition(n.transform.position, out var h, 1.0f, filter))
                { origin = h.position; break; }
        }
        if (origin == null) return 0;
        bakeChecked = true;
        var reached = Reached(nodes, origin.Value, filter);
        int n2 = 0;
        // cutAtBake collects both nodes that are off the navmesh and nodes no path reaches; the
        // returned count is used only for the log.
        foreach (var n in nodes) if (n != null && !reached.Contains(n)) { n2++; cutAtBake.Add(n); }
        return n2;
    }

    private static IEnumerator Later(RoundManager rm)
    {
        yield return new WaitForSeconds(3.0f);
        // An exception in Prune is logged instead of escaping the coroutine.
        try { Prune(rm); }
        catch (Exception e) { Plugin.Log.LogError("[Nodes] pruning failed: " + e); }
    }

    private static void Prune(RoundManager rm)
    {
        var nodes = rm != null ? rm.insideAINodes : null;
        // Unlike CountCut, this also returns on an empty node array.
        if (nodes == null || nodes.Length == 0 || NavMesh.GetSettingsCount() == 0) return;
        if (!DungeonDiagnostics.CurrentIsOurs()) return; // another mod's map or facility is loaded — not ours to change
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Only the layout's own main entrance is used as the origin.
        var filter = new NavMeshQueryFilter { agentTypeID = NavMesh.GetSettingsByIndex(0).agentTypeID, areaMask = NavMesh.AllAreas };
        Vector3? origin = null;
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (e != null && !e.isEntranceToBuilding && e.entranceId == 0 && NavMesh.SamplePosition(e.transform.position, out var h, 3.0f, filter))
            { origin = h.position; break; }
        }
        if (origin == null)
        {
            // No EntranceTeleport placed in this layout: fall back to any seed node.
            foreach (var n in nodes)
                if (n != null && NavMesh.SamplePosition(n.transform.position, out var h, 1.0f, filter))
                { origin = h.position; break; }
        }
        if (origin == null) return;

        // Nodes that were reachable at the bake are kept even if they are cut off now.
        var keep = new List<GameObject>(nodes.Length);
        var drop = new List<GameObject>();
        var path = new NavMeshPath();
        int unmapped = 0, isolated = 0;
        var laterOnly = new List<GameObject>();
        var reached = Reached(nodes, origin.Value, filter);
        foreach (var n in nodes)
        {
            if (n == null) continue;
            // When the bake check ran, a node it found reachable is kept whatever the current
            // result, and is noted in laterOnly if it is unreachable now. Without a bake result,
            // every node goes through the tests below.
            if (bakeChecked && !cutAtBake.Contains(n)) { keep.Add(n); if (!reached.Contains(n)) laterOnly.Add(n); continue; }
            // Off-navmesh nodes are counted separately from on-navmesh nodes that no path joins,
            // for the summary log.
            if (!NavMesh.SamplePosition(n.transform.position, out var hit, 1.0f, filter))
            {
                drop.Add(n); unmapped++; continue; // off the navmesh entirely
            }
            if (!reached.Contains(n))
            {
                drop.Add(n); isolated++; continue; // in a pocket the navmesh never joins to the entrance
            }
            keep.Add(n);
        }

        // This report runs before the drop decision, so it appears even when nothing is dropped or
        // the drop is refused.
        if (laterOnly.Count > 0)
        {
            Plugin.Log.LogWarning($"[Nodes] {laterOnly.Count} AI node(s) reachable at the bake but cut off 3 s later: kept. Where it happens:");
            {
                int b = 0, c = 0;
                foreach (var o in UnityEngine.Object.FindObjectsOfType<NavMeshObstacle>())
                    if (o != null && o.isActiveAndEnabled) { b++; if (o.carving) c++; }
                Plugin.Log.LogInfo($"[Nodes] {b} active navmesh obstacle(s) in the scene, {c} carving.");
            }
            // Here the nodes lost since the bake play the cut-off part, and the other kept nodes
            // play the reached part.
            Boundaries(laterOnly, keep.FindAll(k => !laterOnly.Contains(k)), origin.Value, filter);
        }

        if (drop.Count == 0)
        {
            Plugin.Log.LogInfo($"[Nodes] all {keep.Count} AI nodes reachable ({sw.ElapsedMilliseconds} ms).");
            return;
        }
        // The bound is strict: with 100 nodes the limit is 35.0, so 35 drops still go ahead, while
        // 36 keep every node.
        if (drop.Count > nodes.Length * MaxDropShare)
        {
            Plugin.Log.LogWarning($"[Nodes] {drop.Count} of {nodes.Length} AI nodes looked unreachable: too many, so none were dropped (navmesh problem?).");
            // Counts the would-be drops per DunGen Tile, with "(Clone)" stripped and "?" for nodes
            // outside any tile. It then lists up to 25 rooms, most affected first.
            var byRoom = new Dictionary<string, int>();
            foreach (var d in drop)
            {
                var tile = d.GetComponentInParent<Tile>();
                string room = tile != null ? tile.name.Replace("(Clone)", "") : "?";
                byRoom[room] = byRoom.TryGetValue(room, out var c) ? c + 1 : 1;
            }
            var top = new List<KeyValuePair<string, int>>(byRoom);
            top.Sort((x, y) => y.Value.CompareTo(x.Value));
            Plugin.Log.LogWarning($"[Nodes]   {unmapped} off the navmesh, {isolated} with no way in; by room: {string.Join(", ", top.GetRange(0, Mathf.Min(25, top.Count)).ConvertAll(r => r.Key + " " + r.Value))}");
            return;
        }

        // Name the boundaries of the unreached part: each is a doorway between an
        // unreached room and a room the bake did reach.
        {
            int b = 0, c = 0;
            foreach (var o in UnityEngine.Object.FindObjectsOfType<NavMeshObstacle>())
                if (o != null && o.isActiveAndEnabled) { b++; if (o.carving) c++; }
            Plugin.Log.LogInfo($"[Nodes] {b} active navmesh obstacle(s) in the scene, {c} carving.");
        }
        // Doorway diagnostics run only when some dropped node was on the navmesh; when every drop
        // is off the navmesh they are skipped.
        if (isolated > 0) Boundaries(drop, keep, origin.Value, filter);
        foreach (var n in drop)
        {
            // Besides being left out of the new array, each dropped node loses its tag and is
            // deactivated.
            n.tag = "Untagged";
            n.SetActive(false);
            Plugin.Log.LogInfo($"[Nodes]   dropped {n.name} at {n.transform.position} in {n.transform.parent?.name}");
        }
        // Replacing the array is what takes the nodes out of insideAINodes; null entries in the
        // old array are not carried over.
        rm.insideAINodes = keep.ToArray();
        Plugin.Log.LogInfo($"[Nodes] dropped {drop.Count} unreachable AI node(s) of {nodes.Length} ({unmapped} off the navmesh, {isolated} with no way in), {sw.ElapsedMilliseconds} ms.");
    }

    // The doorways on the line between the rooms the navmesh reaches and the
    // rooms it cuts off, with what lies around each of them.
    private static void Boundaries(List<GameObject> drop, List<GameObject> keep, Vector3 origin, NavMeshQueryFilter filter)
    {
        var cut = new HashSet<Tile>();
        var got = new HashSet<Tile>();
        foreach (var n in drop) { var t = n.GetComponentInParent<Tile>(); if (t != null) cut.Add(t); }
        foreach (var n in keep) { var t = n.GetComponentInParent<Tile>(); if (t != null) got.Add(t); }
        // A room counts as cut only if none of its nodes is on the keep side, so rooms split
        // between reached and unreached nodes are left out.
        cut.ExceptWith(got);
        var path = new NavMeshPath();
        int boundaries = 0;
        foreach (var cutTile in cut)
        {
            foreach (var dw in cutTile.UsedDoorways)
            {
                // After 20 doorway boundaries the rest are skipped; continue keeps the loop going
                // but logs nothing more.
                if (dw == null || dw.ConnectedDoorway == null || boundaries >= 20) continue;
                var other = dw.ConnectedDoorway.Tile;
                if (other == null || cut.Contains(other)) continue;
                var doorPos = dw.transform.position;
                // The doorway's forward is flattened to horizontal. Probe points 1.2 units behind
                // and ahead of the doorway, raised 0.3, are sampled within 1.2 units and tested
                // for a complete path from the origin.
                var outward = dw.transform.forward;
                outward.y = 0; outward.Normalize();
                var insideSide = doorPos - outward * 1.2f + Vector3.up * 0.3f;
                var outsideSide = doorPos + outward * 1.2f + Vector3.up * 0.3f;
                bool oA = NavMesh.SamplePosition(insideSide, out var navA, 1.2f, filter) && NavMesh.CalculatePath(origin, navA.position, filter, path) && path.status == NavMeshPathStatus.PathComplete;
                bool oB = NavMesh.SamplePosition(outsideSide, out var navB, 1.2f, filter) && NavMesh.CalculatePath(origin, navB.position, filter, path) && path.status == NavMeshPathStatus.PathComplete;
                if (oA || oB)
                {
                    // One side of the doorway is reached: find where the navmesh stops
                    // on the way to the nearest cut-off node in this room.
                    var onNav = oA ? navA : navB;
                    {
                    // Starting from the reached probe point, picks the cut-off node in this room
                    // that is closest by squared distance.
                    GameObject target = null;
                    float best = float.MaxValue;
                    foreach (var n in drop)
                    {
                        if (n != null && n.GetComponentInParent<Tile>() == cutTile)
                        {
                            var dd = (n.transform.position - onNav.position).sqrMagnitude;
                            if (dd < best) { best = dd; target = n; }
                        }
                    }
                    // NavMesh.Raycast returns true when the line along the navmesh hits an edge
                    // before the target, and rayHit.position is where it stops. A clear line logs
                    // nothing here.
                    if (target != null && NavMesh.SamplePosition(target.transform.position, out var onNavFar, 1.0f, filter) && NavMesh.Raycast(onNav.position, onNavFar.position, out var rayHit, filter))
                    {
                        var containers = new List<string>();
                        // Lists up to 10 enabled renderers from the two rooms whose bounds lie
                        // within 0.5 units (squared 0.25) of a point 0.4 above the stop point.
                        var p = rayHit.position + Vector3.up * 0.4f;
                        foreach (var t in new Tile[] { cutTile, other })
                            foreach (var r in t.GetComponentsInChildren<Renderer>())
                                if (r != null && r.enabled && containers.Count < 10 && r.bounds.SqrDistance(p) < 0.25f)
                                    containers.Add(r.transform.parent?.name + "/" + r.name + " (layer " + LayerMask.LayerToName(r.gameObject.layer) + ", " + r.bounds.size.ToString("F2") + ")");
                        Plugin.Log.LogWarning($"[Nodes]   drawn there: " + (containers.Count == 0 ? "nothing" : string.Join("; ", containers)));
                        var near = new List<string>();
                        // Lists up to 8 colliders on any layer, triggers ignored, within a
                        // 0.9-radius sphere centred 1.0 above the stop point.
                        foreach (var col in Physics.OverlapSphere(rayHit.position + Vector3.up * 1.0f, 0.9f, ~0, QueryTriggerInteraction.Ignore))
                            if (col != null && near.Count < 8) near.Add(col.transform.parent?.name + "/" + col.name + " (" + col.GetType().Name + ", layer " + LayerMask.LayerToName(col.gameObject.layer) + ")");
                        Plugin.Log.LogWarning($"[Nodes]   navmesh ends at {rayHit.position} on the way from {onNav.position} to {target.name} at {target.transform.position}; around it: {(near.Count == 0 ? "no colliders" : string.Join("; ", near))}");
                    }
                    }
                }
                var nearby = new List<string>();
                // Obstacles within 5 units are listed for every boundary doorway, whether or not
                // either side was reached.
                foreach (var o in UnityEngine.Object.FindObjectsOfType<NavMeshObstacle>())
                {
                    if (o != null && o.isActiveAndEnabled && Vector3.Distance(o.transform.position, doorPos) < 5.0f && nearby.Count < 6)
                        nearby.Add($"{o.transform.parent?.name}/{o.name} (carve {o.carving}, size {o.size})");
                }
                if (nearby.Count > 0) Plugin.Log.LogWarning($"[Nodes]   obstacles near it: " + string.Join("; ", nearby));
                // "cut side" is the probe point behind the doorway's forward, and "other side" is
                // the one ahead of it. The suffix marks a BridgeCorridors span that joins these
                // two tiles in either order.
                Plugin.Log.LogWarning($"[Nodes] boundary {cutTile.name.Replace("(Clone)", "")} -> {other.name.Replace("(Clone)", "")} at {doorPos}: " +
                    $"cut side " + Side(doorPos - outward * 1.2f + Vector3.up * 0.3f) + "; other side " + Side(doorPos + outward * 1.2f + Vector3.up * 0.3f) +
                    (BridgeCorridors.Spans.Exists(s => (s.Item2 == cutTile && s.Item3 == other) || (s.Item2 == other && s.Item3 == cutTile)) ? " (forced corridor/room)" : ""));
                boundaries++;
            }
        }
        // Forced spans share the boundary count, so they are reported only until the total reaches
        // 30.
        for (int si = 0; si < BridgeCorridors.Spans.Count && boundaries < 30; si++)
        {
            var span = BridgeCorridors.Spans[si];
            if (span.Item2 == null || span.Item3 == null) continue;
            // Only spans with exactly one end in a cut room pass; equal results mean both ends are
            // cut or both are reached.
            if (cut.Contains(span.Item2) == cut.Contains(span.Item3)) continue;
            // Item1 is read as the span's point list, and its first and last points are probed as
            // the two ends.
            Plugin.Log.LogWarning($"[Nodes] boundary via forced span {si}: {span.Item2.name.Replace("(Clone)","")} -> {span.Item3.name.Replace("(Clone)","")}; A end {Side(span.Item1[0] + Vector3.up * 0.3f)}, B end {Side(span.Item1[span.Item1.Length - 1] + Vector3.up * 0.3f)}");
            boundaries++;
        }
        // The count is also zero when every cut room's doorways lead only to other cut rooms.
        if (boundaries == 0) Plugin.Log.LogWarning($"[Nodes] boundary: {cut.Count} cut-off room(s) but no doorway joins them to a reached room (a pocket within mixed rooms?).");

        // Reports whether a point has navmesh within 1.2 units and, if so, its height and whether
        // the origin reaches it, reusing the shared path.
        string Side(Vector3 p)
        {
            if (!NavMesh.SamplePosition(p, out var h, 1.2f, filter)) return "no navmesh";
            bool r = NavMesh.CalculatePath(origin, h.position, filter, path) && path.status == NavMeshPathStatus.PathComplete;
            return $"navmesh y {h.position.y:0.00} {(r ? "reached" : "NOT reached")}";
        }
    }
}
