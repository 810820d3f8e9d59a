/*
 * Picks, each round, a connected group of Level 0 and 0D tiles and repaints its wallpaper with
 * floral materials. Apply uses a generator seeded from the round's map seed, leaves out tiles
 * already in PlasterSubBiome.Region, grows the group through connected doorways, then swaps wall
 * materials and rewrites DoorInfo names for the chosen tiles. Region holds the result until the
 * next Apply and is read by FloralBaseboard. IsFloral and MarkUsed give other code the six floral
 * keys derived from Papers.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // A connected group of Level 0 / 0D rooms, chosen per round from the map seed, whose
    // wallpaper is swapped for the floral variant.
    internal static class FloralSubBiome
    {
        /// <summary>
        /// At most this share of the Level 0 / 0D room count may turn floral, rounded down.
        /// </summary>
        private const float MaxShare = 0.6f;

        internal static readonly HashSet<Tile> Region = new HashSet<Tile>();
        /// <summary>
        /// Wallpaper keys that can be swapped; each maps to TeldavexTextures.FloralKey of itself.
        /// </summary>
        private static readonly string[] Papers = { "l0_wallpaper", "l0_wallpaper_tall", "l0_wallpaper_balcony", "dark_wallpaper", "dark_wallpaper_tall", "dark_wallpaper_balcony" };

        internal static bool IsFloral(string key)
        {
            if (key == null) return false;
            foreach (string paper in Papers)
                if (key == TeldavexTextures.FloralKey(paper)) return true;
            return false;
        }

        internal static void MarkUsed()
        {
            foreach (string paper in Papers) MaterialLibrary.UsedKeys.Add(TeldavexTextures.FloralKey(paper));
        }

        private static string Swap(string key)
        {
            if (key == null) return null;
            // A '~' and everything after it are ignored, so a suffixed variant maps to the same
            // floral key; keys not in Papers give null.
            int tilde = key.IndexOf('~');
            string plain = tilde >= 0 ? key.Substring(0, tilde) : key;
            foreach (string paper in Papers)
                if (plain == paper) return TeldavexTextures.FloralKey(paper);
            return null;
        }

        internal static void Apply(Dungeon dungeon)
        {
            // Clearing first means a null dungeon or a round with no region leaves Region empty
            // rather than holding the previous round's tiles.
            Region.Clear();
            if (dungeon == null) return;
            // The same map seed gives the same draws; with no StartOfRound instance the seed is 0
            // plus the offset.
            System.Random rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 8803);
            List<Tile> candidates = new List<Tile>();
            int level0Rooms = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                BiomeDef biome = TileFactory.BiomeOf(tile.gameObject);
                if (biome == null || (biome.Id != "L0" && biome.Id != "L0D")) continue;
                level0Rooms++;
                // Rooms already in the plaster region still count toward the cap but cannot turn
                // floral, so PlasterSubBiome.Apply has to run first for this exclusion to hold.
                if (!PlasterSubBiome.Region.Contains(tile)) candidates.Add(tile);
            }
            if (candidates.Count == 0) return;
            // Sorting by name plus a position string fixes the order before any random draw, so
            // the result does not depend on the order of AllTiles.
            candidates.Sort((a, b) => string.CompareOrdinal(a.name + a.transform.position.ToString("F1"), b.name + b.transform.position.ToString("F1")));
            HashSet<Tile> eligible = new HashSet<Tile>(candidates);
            // Example: 7 Level 0 rooms with 5 candidates give floor(4.2) = 4 and cap = 4, so size
            // = 2 + Next(3), which is 2 to 4 rooms; a cap under 2 means no region.
            int cap = Mathf.Min(candidates.Count, Mathf.Max(1, Mathf.FloorToInt(level0Rooms * MaxShare)));
            if (cap < 2) return;
            int size = 2 + rng.Next(cap - 1);

            HashSet<Tile> region = Region;
            List<Tile> frontier = new List<Tile>();
            // Grow queues each eligible neighbour not yet taken, reached through a connected
            // doorway; a tile reached through several doors is queued several times, which raises
            // its chance of being picked.
            void Grow(Tile from)
            {
                foreach (Doorway door in from.GetComponentsInChildren<Doorway>(true))
                {
                    Tile next = door.ConnectedDoorway != null ? door.ConnectedDoorway.GetComponentInParent<Tile>() : null;
                    if (next != null && eligible.Contains(next) && !region.Contains(next)) frontier.Add(next);
                }
            }

            List<Tile> starts = new List<Tile>(candidates);
            // Fisher–Yates shuffle of the start order.
            for (int i = starts.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                Tile swap = starts[i];
                starts[i] = starts[j];
                starts[j] = swap;
            }
            // Each start is tried in turn until one grows to at least two tiles; a region may stop
            // short of size when the frontier runs out.
            foreach (Tile start in starts)
            {
                region.Clear();
                frontier.Clear();
                region.Add(start);
                Grow(start);
                while (region.Count < size && frontier.Count > 0)
                {
                    Tile pick = frontier[rng.Next(frontier.Count)];
                    // Every copy is removed so a picked tile is not drawn again.
                    frontier.RemoveAll(x => x == pick);
                    if (region.Add(pick)) Grow(pick);
                }
                if (region.Count >= 2) break;
            }
            // If no candidate has an eligible connected neighbour, Region is left empty.
            if (region.Count < 2)
            {
                region.Clear();
                return;
            }

            Dictionary<string, Material> materials = new Dictionary<string, Material>();
            int pieces = 0;
            foreach (Tile tile in region)
            {
                foreach (Renderer rend in tile.GetComponentsInChildren<Renderer>(true))
                {
                    // Only renderers whose object name maps through Swap are repainted; each
                    // material is loaded once per key, and a key with no material is skipped.
                    string key = Swap(MaterialLibrary.KeyFromObjectName(rend.gameObject.name));
                    if (key == null) continue;
                    if (!materials.TryGetValue(key, out Material mat)) materials[key] = mat = MaterialLibrary.Get(key);
                    if (mat == null) continue;
                    rend.sharedMaterial = mat;
                    // The rename makes the name carry the floral key, dropping any '~' suffix;
                    // FloralBaseboard checks this name with IsFloral.
                    rend.gameObject.name = "Mesh_" + key;
                    pieces++;
                }
                foreach (Transform t in tile.GetComponentsInChildren<Transform>(true))
                {
                    // DoorInfo names take the form DoorInfo|key or DoorInfo|key|rest; only the key
                    // part is swapped, and the rest is kept as it was.
                    if (!t.name.StartsWith("DoorInfo|")) continue;
                    string rest = t.name.Substring("DoorInfo|".Length);
                    int bar = rest.IndexOf('|');
                    string key = Swap(bar > 0 ? rest.Substring(0, bar) : rest);
                    if (key != null) t.name = "DoorInfo|" + key + (bar > 0 ? rest.Substring(bar) : "");
                }
            }
            Plugin.Log.LogWarning(string.Format("[Floral] {0} of {1} Level 0 / 0D room(s) papered in the floral this round ({2} wall pieces): {3}",
                region.Count, candidates.Count, pieces,
                string.Join(", ", new List<Tile>(region).ConvertAll(x => x.name.Replace("(Clone)", "")))));
        }
    }
}
