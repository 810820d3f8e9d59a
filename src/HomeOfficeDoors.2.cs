using System.Collections.Generic;
using System.Reflection;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Puts a closet door panel on each doorway between a Liminal Home tile and an office
/// tile, hiding the door DunGen placed there and pointing both doorways at the new panel.
/// </summary>
internal static class HomeOfficeDoors
{
    /// <summary>
    /// Reflection on DunGen's private field. If it is absent, the value is null, and the panels are
    /// still placed but not assigned.
    /// </summary>
    static readonly FieldInfo DoorInstance =
        typeof(Doorway).GetField("doorPrefabInstance", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static void Apply(Dungeon dungeon)
    {
        if (dungeon == null || TileFactory.ClosetDoorPrefab == null) return;

        var swapped = 0;
        var done = new HashSet<Doorway>();
        foreach (var tile in dungeon.AllTiles)
        {
            // Only HOME tiles drive the loop, so each HOME–OFF crossing is handled once, from the
            // home side.
            if (tile == null || BiomeId(tile) != "HOME") continue;
            foreach (var dw in tile.UsedDoorways)
            {
                var other = dw != null ? dw.ConnectedDoorway : null;
                if (other == null || other.Tile == null || done.Contains(dw)) continue;
                if (BiomeId(other.Tile) != "OFF") continue;
                done.Add(dw);
                // Both ends are recorded so the same crossing is never handled twice.
                done.Add(other);

                // One closet per crossing, placed where the doorway was.
                var original = dw.UsedDoorPrefabInstance != null ? dw.UsedDoorPrefabInstance : other.UsedDoorPrefabInstance;
                if (original != null) original.SetActive(false);

                var panel = Object.Instantiate(TileFactory.ClosetDoorPrefab, dw.transform.position,
                    dw.transform.rotation, tile.transform);
                panel.name = "ClosetDoor";
                panel.SetActive(true);
                DoorInstance?.SetValue(dw, panel);
                DoorInstance?.SetValue(other, panel);
                swapped++;
            }
        }

        if (swapped > 0) Plugin.Log.LogInfo($"[ClosetDoor] {swapped} closet door(s) between Liminal Home and the offices.");
    }

    static string BiomeId(Tile t) => TileFactory.BiomeOf(t.gameObject)?.Id;
}
