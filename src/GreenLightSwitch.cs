using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    // A few Level 0 rooms get one of their working lights recoloured.
    // Deterministic per round from the map seed and the tile's position (no sync needed
    // at room-appear time); only tiles of the L0 and L0D biomes are considered.
    internal static class GreenLightSwitch
    {
        static readonly Color Green = new Color(0.62f, 0.86f, 1f);
        const double Chance = 0.03; // 3% of rooms

        /// <summary>
        /// Nothing stops repeat calls, but running again picks the same light and sets the same
        /// colour.
        /// </summary>
        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || StartOfRound.Instance == null) return;

            int seed = StartOfRound.Instance.randomMapSeed;
            int rooms = 0;
            int greenedCount = 0;
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                var biome = TileFactory.BiomeOf(tile.gameObject);

                // Level 0 both flavours only.
                if (biome == null || (biome.Id != "L0" && biome.Id != "L0D")) continue;
                rooms++;

                var pos = tile.transform.position;
                // Position is rounded to 0.1 m so float noise between machines leaves the hash
                // unchanged. The int arithmetic wraps on overflow.
                var rng = new Random(seed * 131 + MusicSpeaker.StableHash(
                    "greenlight" + Mathf.RoundToInt(pos.x * 10f) + "," + Mathf.RoundToInt(pos.y * 10f) + "," + Mathf.RoundToInt(pos.z * 10f)));
                if (rng.NextDouble() >= Chance) continue;

                const string prefix = "LightAnchor_";
                var candidates = new List<Light>();
                foreach (var t in tile.GetComponentsInChildren<Transform>(true))
                {
                    // Requires a digit right after the prefix, so other names starting with it are
                    // skipped. Only enabled lights in active objects count.
                    if (!t.name.StartsWith(prefix) || t.name.Length <= prefix.Length || !char.IsDigit(t.name[prefix.Length])) continue;
                    var l = t.GetComponentInChildren<Light>(true);
                    if (l != null && l.enabled && l.gameObject.activeInHierarchy) candidates.Add(l);
                }
                if (candidates.Count == 0) continue;

                // Uses the same rng as the roll, so every machine picks the same light. The draw
                // order must stay roll first, then pick.
                candidates[rng.Next(candidates.Count)].color = Green;
                greenedCount++;
            }

            if (greenedCount > 0)
                Plugin.Log.LogInfo($"[GreenLight] {greenedCount} of {rooms} Level 0 room(s) got the green light this round.");
        }
    }
}
