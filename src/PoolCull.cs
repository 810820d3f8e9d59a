using System.Collections;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Switches the pool water meshes off per room, by the room's distance from the
/// active camera, and back on when the camera comes close again.
///
/// It does not hide the room itself.
/// </summary>
internal static class PoolCull
{
    /// <summary>
    /// Hysteresis in metres: a shown room hides past 28 m, a hidden room shows within 24 m, and
    /// between the two it keeps its state.
    /// </summary>
    const float On = 24f, Off = 28f;     // on while the camera is this close; a gap between, so standing on the line cannot flicker it
    const float Interval = 0.5f;

    internal static IEnumerator Run(Dungeon d)
    {
        // Tiles and their water objects are gathered once, after this delay; anything added to a
        // tile later is never culled.
        yield return new WaitForSeconds(2.5f);
        if (d == null) yield break;

        var rooms = new List<Room>();
        foreach (var tile in d.AllTiles)
        {
            if (tile == null) continue;
            var room = new Room { Tile = tile };
            foreach (var t in tile.GetComponentsInChildren<Transform>(true))
            {
                // Meshes only, never the scene's lights
                string n = t.name;
                if (n == "PrPoolWater" || n == "PrPoolWaterOwn" || n == "PrPoolGlow" || n == "Mesh_pr_gutter_water")
                    room.Things.Add(t.gameObject);
            }
            if (room.Things.Count > 0) rooms.Add(room);
        }
        if (rooms.Count == 0) yield break;

        // Each object's own state, so coming close restores it rather than forcing it on
        var wanted = new Dictionary<GameObject, bool>();
        // Snapshot taken once, so an object that was inactive here stays inactive whenever its
        // room is shown.
        foreach (var room in rooms)
            foreach (var g in room.Things)
                if (g != null) wanted[g] = g.activeSelf;

        var wait = new WaitForSeconds(Interval);
        // Ends by itself once the dungeon object is destroyed.
        while (d != null)
        {
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : Camera.main;
            if (cam != null)
            {
                var p = cam.transform.position;
                foreach (var room in rooms)
                {
                    if (room.Tile == null) continue;
                    // Distance to the tile's bounds rather than its centre, so it is zero anywhere
                    // inside the room.
                    float d2 = Mathf.Sqrt(room.Tile.Bounds.SqrDistance(p));
                    bool show = room.Shown ? d2 < Off : d2 < On;
                    // SetActive is only called on a change, so objects are left alone between
                    // transitions.
                    if (show == room.Shown) continue;
                    room.Shown = show;
                    foreach (var g in room.Things)
                        if (g != null) g.SetActive(show && wanted.TryGetValue(g, out bool w) && w);
                }
            }
            yield return wait;
        }
    }

    private sealed class Room
    {
        public Tile Tile;
        public readonly List<GameObject> Things = new List<GameObject>();
        /// <summary>
        /// Starts true because everything is assumed visible; the first pass hides only the far
        /// rooms.
        /// </summary>
        public bool Shown = true;
    }
}
