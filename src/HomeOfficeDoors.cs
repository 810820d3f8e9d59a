using System.Collections.Generic;
using System.Reflection;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Every doorway between a HOME tile and an OFF tile gets a closet door in place
    // of the door prefab the generator placed there.
    internal static class HomeOfficeDoors
    {
        // DunGen's private door instance field, set on both sides of a swapped doorway.
        private static readonly FieldInfo DoorInstance =
            typeof(Doorway).GetField("doorPrefabInstance", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || TileFactory.ClosetDoorPrefab == null)
            {
                return;
            }

            int swapped = 0;
            // Both doorways of a swapped pair are recorded, so the pair gets one closet door.
            HashSet<Doorway> done = new HashSet<Doorway>();
            foreach (Tile t in dungeon.AllTiles)
            {
                if (t == null || BiomeId(t) != "HOME")
                {
                    continue;
                }

                foreach (Doorway d in t.UsedDoorways)
                {
                    Doorway c = d != null ? d.ConnectedDoorway : null;
                    if (c == null || c.Tile == null || done.Contains(d) || BiomeId(c.Tile) != "OFF")
                    {
                        continue;
                    }

                    done.Add(d);
                    done.Add(c);

                    // The door already placed on either side is hidden.
                    GameObject wired = d.UsedDoorPrefabInstance != null
                        ? d.UsedDoorPrefabInstance : c.UsedDoorPrefabInstance;
                    if (wired != null)
                    {
                        wired.SetActive(false);
                    }

                    GameObject door = Object.Instantiate(TileFactory.ClosetDoorPrefab,
                        d.transform.position, d.transform.rotation, t.transform);
                    // Instantiate appends (Clone) to the name. HomePaintSubBiome's closet checks
                    // look for this fixed name.
                    door.name = "ClosetDoor";
                    door.SetActive(true);

                    // DoorInstance is null when the field is absent, and then neither doorway is
                    // updated.
                    DoorInstance?.SetValue(d, door);
                    DoorInstance?.SetValue(c, door);
                    swapped++;
                }
            }

            if (swapped > 0)
            {
                Plugin.Log.LogInfo("[ClosetDoor] " + swapped + " closet door(s) between Liminal Home and the offices.");
            }
        }

        private static string BiomeId(Tile t)
        {
            return TileFactory.BiomeOf(t.gameObject)?.Id;
        }
    }
}
