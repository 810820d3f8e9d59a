/*
 * Each round, up to two paints (beige, then bright gray) each get a 70% roll from one Random
 * seeded by the map seed. A paint that passes grows a connected region of unclaimed plain HOME
 * rooms through their doorways. Every room in the region then has its wall and trim renderers
 * swapped to the paint, and for beige its carpet too. Renderers, door markers and door zones are
 * renamed to the new key. MarkUsed registers the paint keys in MaterialLibrary.UsedKeys, and Apply
 * assumes the rooms still wear their generated names.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Paint sub-biomes in the Liminal House: per round, each paint may claim a
    // connected region of plain HOME rooms and repaint their walls and trim (and,
    // for beige, the carpet). The choice is deterministic by map seed.
    internal static class HomePaintSubBiome
    {
        internal const string Beige = "home_wall_beige";
        internal const string Gray  = "home_wall_brightgray";
        internal const string BeigeCarpet = "home_carpet_l0";

        private const string Carpet = "home_carpet";
        private const string Wall   = "home_wall";
        private const string Trim   = "home_trim";

        // Chance per paint per round.
        private const double PaintChance = 0.7;

        // Largest share of the HOME rooms one paint region may take.
        private const float MaxShare = 0.6f;

        /// <summary>
        /// Adds nine keys: each of the three paint keys, plus the same key with "~1" and with "~2".
        /// </summary>
        internal static void MarkUsed()
        {
            // Each paint key is registered with its ~1 and ~2 channel variants.
            foreach (string key in new[] { Beige, Gray, BeigeCarpet })
            {
                for (int i = 0; i < 3; i++)
                {
                    MaterialLibrary.UsedKeys.Add(i == 0 ? key : key + "~" + i);
                }
            }
        }

        // The key without its ~N channel suffix.
        private static string Base(string key)
        {
            if (key == null)
            {
                return null;
            }
            // For example, "home_wall~2" becomes "home_wall". A key without '~' comes back
            // unchanged, and a null key stays null, so callers comparing against Wall skip it.
            int t = key.IndexOf('~');
            return t < 0 ? key : key.Substring(0, t);
        }

        /// <summary>
        /// True only for a HOME tile with at least one home_wall renderer, where every renderer
        /// keyed with the home_wall prefix is exactly home_wall, home_wall~1 or home_wall~2.
        /// </summary>
        private static bool Plain(Tile t)
        {
            BiomeDef biome = TileFactory.BiomeOf(t.gameObject);
            if (biome == null || biome.Id != "HOME")
            {
                return false;
            }
            bool wall = false;
            foreach (Renderer mr in t.GetComponentsInChildren<Renderer>(true))
            {
                string key = MaterialLibrary.KeyFromObjectName(mr.gameObject.name);
                if (key == null || !key.StartsWith(Wall))
                {
                    continue;
                }
                if (Base(key) != Wall)
                {
                    return false;   // already painted
                }
                // Base matched Wall here, so the key is home_wall or home_wall~N. Any suffix other
                // than ~1 or ~2 rejects the room.
                string c = key.Substring(Wall.Length);
                if (c.Length > 0 && c != "~1" && c != "~2")
                {
                    return false;   // home_wallpaper reads the same way
                }
                wall = true;
            }
            return wall;
        }

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null)
            {
                return;
            }

            // The offset 9137 separates this stream from other rolls on the same map seed. With no
            // StartOfRound the seed is just 9137.
            System.Random rand = new System.Random((StartOfRound.Instance != null
                                          ? StartOfRound.Instance.randomMapSeed : 0) + 9137);

            // Counts every HOME tile, plain or not, because the region cap below is a share of all
            // HOME rooms.
            int homes = 0;
            List<Tile> plain = new List<Tile>();
            foreach (Tile t in dungeon.AllTiles)
            {
                if (t == null)
                {
                    continue;
                }
                BiomeDef biome = TileFactory.BiomeOf(t.gameObject);
                if (biome != null && biome.Id == "HOME")
                {
                    homes++;
                }
                if (Plain(t))
                {
                    plain.Add(t);
                }
            }
            if (plain.Count == 0)
            {
                return;
            }
            // Ordinal sort on name plus position, so the candidate index drawn from rand picks the
            // same room whatever order AllTiles yields.
            plain.Sort((a, b) => string.CompareOrdinal(a.name + a.transform.position.ToString("F1"),
                                                       b.name + b.transform.position.ToString("F1")));
            HashSet<Tile> free = new HashSet<Tile>(plain);

            foreach (string paint in new[] { Beige, Gray })
            {
                // The roll comes first for each paint, in the fixed order Beige then Gray.
                if (rand.NextDouble() >= PaintChance)
                {
                    continue;
                }
                if (free.Count == 0)
                {
                    continue;
                }

                // A region starts on a free plain room and grows through doorways into
                // other free plain rooms, so two regions never overlap.
                List<Tile> candidates = plain.FindAll(free.Contains);
                // Worked example: homes = 10 gives cap = 6, and target = 2 + Next(5), so 2 to 6
                // rooms. With homes = 4, cap = 2 and target is always 2. With homes = 3, cap = 1,
                // target = 1, and the region is dropped below.
                int cap = Mathf.Max(1, Mathf.FloorToInt(homes * MaxShare));
                int target = cap < 2 ? cap : 2 + rand.Next(cap - 1);

                Tile anchor = candidates[rand.Next(candidates.Count)];
                HashSet<Tile> region = new HashSet<Tile> { anchor };
                List<Tile> frontier = new List<Tile>();
                // Queues every free, unclaimed neighbour reached through this tile's connected
                // doorways. A room reached by two doorways is queued twice, which raises its
                // chance of being drawn.
                void Grow(Tile t)
                {
                    foreach (Doorway d in t.GetComponentsInChildren<Doorway>(true))
                    {
                        Tile n = d.ConnectedDoorway != null
                            ? d.ConnectedDoorway.GetComponentInParent<Tile>() : null;
                        if (n != null && free.Contains(n) && !region.Contains(n))
                        {
                            frontier.Add(n);
                        }
                    }
                }
                Grow(anchor);
                // Growth stops at the target or when no free neighbour remains, so a region can
                // end smaller than target.
                while (region.Count < target && frontier.Count > 0)
                {
                    Tile next = frontier[rand.Next(frontier.Count)];
                    // Every copy is removed so the drawn room cannot be queued again from older
                    // entries.
                    frontier.RemoveAll(x => x == next);
                    if (region.Add(next))
                    {
                        Grow(next);
                    }
                }
                // The rooms of a dropped region stay free, so the next paint may still claim them.
                if (region.Count < 2)
                {
                    continue;   // a single room is not painted
                }

                foreach (Tile t in region)
                {
                    // Taking painted rooms out of free keeps the gray region from claiming any
                    // beige room.
                    free.Remove(t);
                    Paint(t, paint);
                }
                Plugin.Log.LogWarning("[HomePaint] " + region.Count + " of " + plain.Count
                                      + " grey HOME room(s) painted " + paint + " this round.");
            }
        }

        /// <summary>
        /// HomeOfficeDoors names the doors it hangs "ClosetDoor", so those doors match here.
        /// </summary>
        private static bool IsCloset(GameObject door)
        {
            string n = door.name;
            return n.StartsWith("ClosetDoor") || n.StartsWith("BR_ClosetDoor");
        }

        // Closet doors are office hardware and keep their own materials.
        private static bool IsClosetObject(Transform t)
        {
            // The walk starts at t itself and climbs through every ancestor.
            for (; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("ClosetDoor") || n.StartsWith("BR_ClosetDoor"))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Paint(Tile t, string paint)
        {
            // The paint takes the channel suffix of the room's first wall, if it has one.
            string paintName = paint;
            // For example, a first wall keyed home_wall~1 turns Beige into home_wall_beige~1.
            foreach (Renderer line in t.GetComponentsInChildren<Renderer>(true))
            {
                string k = MaterialLibrary.KeyFromObjectName(line.gameObject.name);
                if (Base(k) != Wall)
                {
                    continue;
                }
                string c = k.Substring(Wall.Length);
                if (c == "~1" || c == "~2")
                {
                    paintName = paint + c;
                }
                break;
            }

            Dictionary<string, Material> cache = new Dictionary<string, Material>();

            // Closet doors hung in the room's doorways, and the doorways that hold them.
            List<Transform> closets = new List<Transform>();
            List<Transform> closetGates = new List<Transform>();
            foreach (Doorway d in t.GetComponentsInChildren<Doorway>(true))
            {
                // A doorway can hold the door on either side of the connection, so the partner
                // doorway is checked too. closetGates keeps this room's doorway so its DoorInfo
                // marker is not tagged with paint.
                GameObject inst = d.UsedDoorPrefabInstance != null ? d.UsedDoorPrefabInstance
                                : d.ConnectedDoorway != null ? d.ConnectedDoorway.UsedDoorPrefabInstance : null;
                if (inst != null && IsCloset(inst))
                {
                    closets.Add(inst.transform);
                    closetGates.Add(d.transform);
                }
            }

            foreach (Renderer mr in t.GetComponentsInChildren<Renderer>(true))
            {
                string key = MaterialLibrary.KeyFromObjectName(mr.gameObject.name);
                string b = Base(key);

                if (InsideClosetDoor(mr.transform, ref closets))
                {
                    continue;
                }

                // Only carpet keeps a channel: home_carpet~2 becomes home_carpet_l0~2. Any other
                // suffix, or a non-carpet key, gives "".
                string cc = b == Carpet ? key.Substring(b.Length) : "";
                if (cc != "~1" && cc != "~2")
                {
                    cc = "";
                }

                // Walls and trim take the paint; carpet changes only for beige.
                string targetKey = b == Wall ? paintName
                    : b == Trim ? paintName
                    : b == Carpet && paint == Beige ? BeigeCarpet + cc : null;
                if (targetKey != null)
                {
                    // If the material is missing, the renderer keeps both its material and its old
                    // name.
                    Material mat = Cached(targetKey, ref cache);
                    if (mat == null)
                    {
                        continue;
                    }
                    mr.sharedMaterial = mat;

                    // The renderer name tells what it wears now.
                    mr.gameObject.name = "Mesh_" + targetKey;
                }
            }

            // Door markers that name the wall or trim material follow the paint.
            foreach (Transform tf in t.GetComponentsInChildren<Transform>(true))
            {
                if (tf.name.StartsWith("DoorInfo|"))
                {
                    // role[0] is the material key. For example, "DoorInfo|home_wall~1|x" becomes
                    // "DoorInfo|home_wall_beige~1|x|paint" when its parent is not a closet
                    // doorway.
                    string[] role = tf.name.Substring("DoorInfo|".Length).Split('|');
                    if (Base(role[0]) != Wall)
                    {
                        continue;
                    }
                    role[0] = paintName;
                    string name = "DoorInfo|" + string.Join("|", role);
                    // Markers with four or more fields are renamed but never get the paint tag.
                    if (role.Length < 4 && !closetGates.Contains(tf.parent))
                    {
                        name += "|paint";
                    }
                    tf.name = name;
                }
                else if (tf.name.StartsWith("DoorZone|") && tf.name.EndsWith("|" + Trim))
                {
                    // Only the trailing trim field is replaced, for example "DoorZone|…|home_trim"
                    // becomes "DoorZone|…|home_wall_beige".
                    tf.name = tf.name.Substring(0, tf.name.Length - "|home_trim".Length) + "|" + paintName;
                }
            }

        }

        /// <summary>
        /// Each key is fetched from MaterialLibrary once per dictionary. A null result is stored
        /// too, so a missing key is not requested again within the same room.
        /// </summary>
        private static Material Cached(string key, ref Dictionary<string, Material> cache)
        {
            Material mat;
            if (!cache.TryGetValue(key, out mat))
            {
                cache[key] = mat = MaterialLibrary.Get(key);
            }
            return mat;
        }

        private static bool InsideClosetDoor(Transform x, ref List<Transform> closets)
        {
            for (int i = 0; i < closets.Count; i++)
            {
                // IsChildOf is also true when x is the closet root itself. Closets not found
                // through doorways are caught by the name walk after the loop.
                if (x.IsChildOf(closets[i]))
                {
                    return true;
                }
            }
            return IsClosetObject(x);
        }
    }
}
