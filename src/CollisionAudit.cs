using System.Collections.Generic;
using System.Linq;
using DunGen;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0
{
    // Finds collision that stands slightly above a tile's floor. Each tile is sampled on a
    // one-metre grid: a surface hit between 3 and 60 cm above the floor marks its collider
    // as a suspect (a floor should sit flush).
    //
    // NOTE: a collider lying at floor level won't show here — this catches raised ones.
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
    internal static class CollisionAudit
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
        }

        /// <summary>
        /// Does nothing unless a Dungeon exists, Plugin.ExtendedFlow is set and the first tile has
        /// a biome. It then logs up to eight suspect colliders, ranked by how many grid samples hit
        /// them.
        /// </summary>
        private static void Run()
        {
            var dungeon = Object.FindObjectOfType<Dungeon>();
            if (dungeon == null || Plugin.ExtendedFlow == null)
            {
                return;
            }
            var tiles = dungeon.GetComponentsInChildren<Tile>();
            if (tiles.Length == 0 || TileFactory.BiomeOf(tiles[0].gameObject) == null)
            {
                return;
            }

            // This is the "Room" layer's bit, or layer 8's if no layer has that name, plus bit 0
            // for the Default layer. With Room on layer 8 the mask is 0x101.
            var mask = (1 << (LayerMask.NameToLayer("Room") is int l && l >= 0 ? l : 8)) | 1;
            var suspects = new Dictionary<Collider, (int samples, float protrusion, string where)>();
            foreach (var tile in tiles)
            {
                var b = tile.Bounds;
                float floorY = tile.transform.position.y;
                // Samples sit at cell centres. A tile from x = 0 to 4 is tested at 0.5, 1.5, 2.5
                // and 3.5.
                for (float x = b.min.x + 0.5f; x < b.max.x; x++)
                {
                    for (float z = b.min.z + 0.5f; z < b.max.z; z++)
                    {
                        // Cast down from just above the floor: the first surface hit is what
                        // a player would stand on at this spot.
                        if (Physics.Raycast(new Vector3(x, floorY + 0.7f, z), Vector3.down, out var hit, 1.2f, mask, QueryTriggerInteraction.Ignore))
                        {
                            // The ray starts 0.7 m above the floor and runs 1.2 m, so it reaches
                            // 0.5 m below it and "raised" can only fall between -0.5 and 0.7. Only
                            // the 0.03–0.6 band counts.
                            float raised = hit.point.y - floorY;
                            if (raised >= 0.03f && raised <= 0.6f)
                            {
                                // A collider not yet seen yields the default tuple (0, 0, null),
                                // so its first sample counts as 1. "where" keeps the tile of the
                                // latest sample.
                                suspects.TryGetValue(hit.collider, out var old);
                                suspects[hit.collider] = (old.samples + 1, Mathf.Max(old.protrusion, raised), tile.name);
                            }
                        }
                    }
                }
            }

            var top = suspects.OrderByDescending(kv => kv.Value.samples).Take(8).ToList();
            Plugin.Log.LogInfo("[CollisionAudit] " + suspects.Count + " colliders form surfaces 3-60 cm above a tile floor; largest:");
            foreach (var kv in top)
            {
                var c = kv.Key;
                // A BoxCollider's size times lossyScale gives its own dimensions. Any other
                // collider reports its world-aligned bounds instead.
                string size = c is BoxCollider bc ? Vector3.Scale(bc.size, c.transform.lossyScale).ToString("F2") : c.bounds.size.ToString("F2");
                Plugin.Log.LogInfo("[CollisionAudit]   " + Path(c.transform) + "  size " + size + "  raised " + kv.Value.protrusion.ToString("0.00") + " m over " + kv.Value.samples + " samples (layer " + LayerMask.LayerToName(c.gameObject.layer) + ")");
            }
        }

        /// <summary>
        /// Joins at most five names, from the fifth ancestor up down to t itself.
        /// </summary>
        private static string Path(Transform t)
        {
            var parts = new List<string>();
            for (int i = 0; t != null && i < 5; i++, t = t.parent)
            {
                parts.Add(t.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
