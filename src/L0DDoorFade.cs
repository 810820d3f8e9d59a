/*
 * Replaces the materials of the white doors in Level 0D tiles with faded versions after
 * generation. It walks each connected doorway, takes the door instance placed on either side and
 * handles each instance once. An instance counts as a white door if any of its renderers has the
 * home_door key. Then its door parts, and its trim parts when a faded trim material exists, get
 * the faded materials.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Gives the white doors of Level 0D, and their trim, a faded finish.
    internal static class L0DDoorFade
    {
        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) return;
            Material door = MaterialLibrary.Get("home_door_faded");
            // Without the door material nothing is changed. The trim material is optional.
            if (door == null)
            {
                Plugin.Log.LogWarning("[L0DDoorFade] the faded door material was not built.");
                return;
            }
            Material trim = MaterialLibrary.Get("home_trim_faded");
            HashSet<GameObject> seen = new HashSet<GameObject>();
            int faded = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                // Only tiles whose biome id is L0D are affected.
                if (TileFactory.BiomeOf(tile.gameObject)?.Id != "L0D") continue;
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    if (doorway.ConnectedDoorway == null) continue;
                    // The door instance may be recorded on either side of the connection, so the
                    // connected doorway is checked as a fallback.
                    GameObject instance = doorway.UsedDoorPrefabInstance != null
                        ? doorway.UsedDoorPrefabInstance
                        : doorway.ConnectedDoorway.UsedDoorPrefabInstance;
                    // Both sides of a connection can point to the same instance; the set ensures
                    // that each instance is faded and counted only once.
                    if (instance == null || !seen.Add(instance)) continue;
                    bool isWhiteDoor = false;
                    foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
                    {
                        if (MaterialLibrary.KeyFromObjectName(r.gameObject.name) == "home_door")
                            isWhiteDoor = true;
                    }
                    if (!isWhiteDoor) continue;
                    foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
                    {
                        string key = MaterialLibrary.KeyFromObjectName(r.gameObject.name);
                        if (key == "home_door")
                        {
                            r.sharedMaterial = door;
                            // The count is of renderers changed, not of doors.
                            faded++;
                        }
                        else if (key == "home_trim" && trim != null)
                        {
                            r.sharedMaterial = trim;
                            faded++;
                        }
                    }
                }
            }
            if (faded > 0)
                Plugin.Log.LogInfo(string.Format("[L0DDoorFade] {0} white door part(s) faded in Level 0D.", faded));
        }
    }
}
