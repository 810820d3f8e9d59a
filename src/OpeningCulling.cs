using System.Collections.Generic;
using System.Reflection;
using DunGen;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Extends AdjacentRoomCullingModified through the tiles linked by NeighbourOpenings:
///  * after each visible-tiles update, adds every linked tile to the visible list
///    (plus that tile's own doorway neighbours);
///  * after each search for the player's tile, resolves a position that has left the
///    current tile into a linked tile whose bounds contain it.
/// </summary>
[HarmonyPatch]
internal static class OpeningCulling
{
    // --------------------------------------------------------------- visibility

    private static readonly AccessTools.FieldRef<AdjacentRoomCullingModified, List<Tile>> Visible =
        AccessTools.FieldRefAccess<AdjacentRoomCullingModified, List<Tile>>("visibleTiles");
    private static readonly AccessTools.FieldRef<AdjacentRoomCullingModified, Tile> Current =
        AccessTools.FieldRefAccess<AdjacentRoomCullingModified, Tile>("currentTile");
    private static readonly AccessTools.FieldRef<AdjacentRoomCullingModified, bool> Dirty =
        AccessTools.FieldRefAccess<AdjacentRoomCullingModified, bool>("dirty");
    private static readonly MethodInfo Target =
        AccessTools.PropertyGetter(typeof(AdjacentRoomCullingModified), "targetTransform");

    private static readonly List<Tile> extra = new List<Tile>();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(AdjacentRoomCullingModified), "UpdateVisibleTiles")]
    private static void AddOpeningRooms(AdjacentRoomCullingModified __instance)
    {
        // Returns early when there are no linked tiles, which keeps this postfix cheap in normal
        // rooms.
        if (NeighbourOpenings.Links.Count == 0) return;
        var visible = Visible(__instance);
        if (visible == null) return;

        // New tiles go into a separate list and are appended afterwards, because the visible list
        // cannot change while it is being enumerated.
        extra.Clear();
        foreach (var t in visible)
        {
            if (t == null || !NeighbourOpenings.Links.TryGetValue(t, out var chain)) continue;
            foreach (var far in chain)
            {
                if (far == null) continue;
                Add(visible, far);
                // The neighbours one doorway away from a linked tile are added too, so rooms
                // beyond the opening are drawn.
                foreach (var door in far.UsedDoorways)
                    if (door != null && door.ConnectedDoorway != null)
                        Add(visible, door.ConnectedDoorway.Tile);
            }
        }
        visible.AddRange(extra);
    }

    private static void Add(List<Tile> visible, Tile t)
    {
        if (t != null && !visible.Contains(t) && !extra.Contains(t))
            extra.Add(t);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(AdjacentRoomCullingModified), "SearchForNewCurrentTile")]
    private static void ThroughOpening(AdjacentRoomCullingModified __instance, ref Tile __result)
    {
        // Only acts when the original search came back empty, that is, when the target has left
        // every tile doorway culling knows about.
        if (__result != null || Target == null) return;
        Tile current = Current(__instance);
        if (current == null || !NeighbourOpenings.Links.TryGetValue(current, out var chain)) return;
        // targetTransform is a property getter called through reflection; a missing or destroyed
        // transform leaves the result null.
        if (Target.Invoke(__instance, null) is not Transform t || t == null) return;
        foreach (var far in chain)
            if (far != null && far.Bounds.Contains(t.position))
            {
                __result = far;
                return;
            }
    }

    /// <summary>Marks every culling component in the scene dirty.</summary>
    internal static void Refresh()
    {
        foreach (var c in Object.FindObjectsOfType<AdjacentRoomCullingModified>())
            Dirty(c) = true;
    }
}
