using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // A level that is one colour throughout gets monotonous. This splits the level's tiles
    // into regions of connected rooms, each with its own mood:
    //   Default — the level's normal lights, left alone;
    //   Cool    — 2–6 rooms in a cold white light, panel glow slightly dimmed;
    //   Green   — 1–3 rooms in a green-tinted light;
    //   Warm    — 2–6 rooms in a warm light, slightly dimmed.
    internal static class ColdWhiteRooms
    {
        private static readonly Color Cool = new Color(0.96f, 0.985f, 1f);
        private static readonly Color Green = new Color(0.935f, 1f, 0.95f);
        private static readonly Color Warm = new Color(1f, 0.925f, 0.83f);
        // Panel glow in a cool region is dimmed a little so the cold tint doesn't read as neon.
        private const float CoolPanelDim = 0.9f;
        // Light intensity in a warm region.
        private const float WarmDim = 0.83f;
        private const int MinRooms = 2;
        private const int MaxRooms = 6;

        private enum Mood { Default, Cool, Green, Warm }

        // Default 60% / cool 26% / green 3% / warm 11%.
        private static Mood Roll(System.Random rng)
        {
            double r = rng.NextDouble();
            // The thresholds are cumulative: 0.60, then +0.26, +0.03 and +0.11.
            return r < 0.60 ? Mood.Default : r < 0.86 ? Mood.Cool : r < 0.89 ? Mood.Green : Mood.Warm;
        }

        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || StartOfRound.Instance == null)
            {
                return;
            }
            // The map seed is XORed with a fixed value so this stream differs from other streams
            // built from the same seed. The same seed always gives the same regions.
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 245789);
            var tiles = new List<Tile>();
            foreach (var t in dungeon.AllTiles)
            {
                if (t != null)
                {
                    var b = TileFactory.BiomeOf(t.gameObject);
                    if (b != null && b.Id == "L0")
                    {
                        tiles.Add(t);
                    }
                }
            }
            if (tiles.Count == 0)
            {
                return;
            }
            // Deterministic order (name plus position, since names repeat), then shuffled with the seed.
            tiles.Sort((a, b) => string.CompareOrdinal(a.name + a.transform.position.ToString("F1"), b.name + b.transform.position.ToString("F1")));
            var left = new HashSet<Tile>(tiles);
            var order = new List<Tile>(tiles);
            // Fisher–Yates shuffle over the sorted list, so seed order depends only on the seed
            // and the tiles.
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1); var s = order[i]; order[i] = order[j]; order[j] = s;
            }
            var tally = new int[4]; // default, cool, green, warm
            var frontier = new List<Tile>();
            // Adds every connected tile that is still unassigned. A tile reachable through two
            // doorways is added twice, which is why a pick is removed from the frontier with
            // RemoveAll.
            void Grow(Tile t)
            {
                foreach (var d in t.GetComponentsInChildren<Doorway>(true))
                {
                    var other = d.ConnectedDoorway != null ? d.ConnectedDoorway.GetComponentInParent<Tile>() : null;
                    if (other != null && left.Contains(other))
                    {
                        frontier.Add(other);
                    }
                }
            }
            // Each still-unassigned tile starts a region, so every Level 0 tile ends up in exactly
            // one region.
            foreach (var seed in order)
            {
                if (!left.Contains(seed))
                {
                    continue;
                }
                var mood = Roll(rng);
                // Green wants 1 + Next(3), that is 1–3 rooms. Other moods want 2 + Next(5), that
                // is 2–6.
                int want = mood == Mood.Green ? 1 + rng.Next(3) : MinRooms + rng.Next(MaxRooms - MinRooms + 1); // green 1–3, else 2–6
                var group = new List<Tile> { seed };
                left.Remove(seed);
                frontier.Clear();
                Grow(seed);
                // A region stops short of its target when no unassigned neighbours are left.
                while (group.Count < want && frontier.Count > 0)
                {
                    var pick = frontier[rng.Next(frontier.Count)];
                    frontier.RemoveAll(x => x == pick);
                    if (left.Remove(pick))
                    {
                        group.Add(pick);
                        Grow(pick);
                    }
                }
                // A lone non-green tile stays default: one recoloured room on its own reads
                // as a broken light.
                if (group.Count < 2 && mood != Mood.Green)
                {
                    mood = Mood.Default;
                }
                // The tally counts regions, not tiles. A lone tile that was demoted counts as
                // default.
                tally[(int)mood]++;
                if (mood == Mood.Default)
                {
                    continue;
                }
                var c = mood == Mood.Cool ? Cool : mood == Mood.Green ? Green : Warm;
                // The panel glow is tinted relative to the vanilla light colour (1 = no change).
                var tint = new Color(c.r / VanillaBridge.L0Light.r, c.g / VanillaBridge.L0Light.g, c.b / VanillaBridge.L0Light.b, 1);
                // A light channel equal to L0Light gives 1 in the tint. In a cool region every
                // channel is then scaled by 0.9.
                if (mood == Mood.Cool)
                {
                    tint *= CoolPanelDim;
                }
                foreach (var t in group)
                {
                    Recolour(t, c, tint, mood == Mood.Warm ? WarmDim : 1f);
                }
                Plugin.Log.LogInfo("[LightRegions] " + mood + ": " + string.Join(", ", group.ConvertAll(t => t.name.Replace("(Clone)", ""))) + ".");
            }
            Plugin.Log.LogInfo("[LightRegions] Level 0 regions this round: " + tally[0] + " default, " + tally[1] + " cool, " + tally[2] + " green, " + tally[3] + " warm.");
        }

        /// <summary>
        /// Only lights within 0.02 of the level colour change. Intensity is multiplied, so
        /// recolouring the same tile twice dims it twice.
        /// </summary>
        private static void Recolour(Tile t, Color c, Color tint, float dim)
        {
            foreach (var light in t.GetComponentsInChildren<Light>(true))
            {
                var col = light.color;
                // Sum of the absolute differences per channel. For example, 0.01 off in red and
                // 0.011 off in blue already exceeds 0.02.
                if (Mathf.Abs(col.r - VanillaBridge.L0Light.r) + Mathf.Abs(col.g - VanillaBridge.L0Light.g) + Mathf.Abs(col.b - VanillaBridge.L0Light.b) > 0.02f)
                {
                    continue; // a light that isn't the level colour keeps its own
                }
                // With colour temperature off, the light shows exactly the colour set below.
                light.useColorTemperature = false;
                light.color = c;
                if (dim < 1f)
                {
                    light.intensity *= dim;
                }
            }
            // The ceiling panels' glow follows the region's tint.
            foreach (var ps in t.GetComponentsInChildren<PanelSync>(true))
            {
                ps.TintGlow(tint);
            }
        }
    }
}
