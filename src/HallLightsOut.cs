using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    // Level 0 long halls open with every ceiling light out
    // but one, which stays with a slim glow — a hall you walk in the dark until you find
    // the working fixture. Deterministic per round from the dungeon position (same
    // pattern as the green-light switch), so host and clients agree without syncing.
    internal static class HallLightsOut
    {
        public const string TubePrefix = "Fixture_hall";
        public const string GlowTag = "x";

        const float KeepGlow = 3.2f; // metres (XZ) — glows this close to the working tube keep their lights
        const float Chance = 0.35f;  // a little over a third of the halls
        /// <summary>
        /// Holds only the last dungeon, so a new dungeon object is processed again.
        /// </summary>
        static Dungeon done;         // RegenerateDungeon fires once per player: apply once

        internal static void Apply(Dungeon dungeon)
        {
            // Dungeon generation runs per player (each one generates an instance):
            // apply once per dungeon object.
            if (dungeon == null || ReferenceEquals(dungeon, done) || StartOfRound.Instance == null) return;
            done = dungeon;

            int seed = StartOfRound.Instance.randomMapSeed;
            int halls = 0;
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                var tubes = new SortedDictionary<int, Transform>(); // numbered ceiling tubes
                var others = new List<Transform>();                 // the glow fixtures
                var lightAnchors = new Dictionary<int, Transform>();
                // Only direct children of the tile are scanned.
                foreach (Transform child in tile.transform)
                {
                    // Glow names also start with TubePrefix, so they are sorted out first.
                    if (child.name.StartsWith("Fixture_hall" + GlowTag)) { others.Add(child); continue; }
                    if (child.name.StartsWith(TubePrefix)
                        && int.TryParse(child.name.Substring(TubePrefix.Length), out int n)) { tubes[n] = child; continue; }
                    if (child.name.StartsWith("LightAnchor_")
                        && int.TryParse(child.name.Substring("LightAnchor_".Length), out int a)) lightAnchors[a] = child;
                }

                // Tiles with at least two numbered tubes only.
                if (tubes.Count < 2) continue;

                var pos = tile.transform.position;
                // Only x and z feed the hash, rounded to 0.1 m. Its own multiplier and string keep
                // this roll separate from the green-light one.
                var rng = new Random(seed * 53 + MusicSpeaker.StableHash(
                    $"hall{Mathf.RoundToInt(pos.x * 10f)},{Mathf.RoundToInt(pos.z * 10f)}"));
                if (rng.NextDouble() >= Chance) continue;

                // Keys come from the sorted dictionary, so the same index names the same tube on
                // every machine. The roll must stay before this pick.
                int keep = new List<int>(tubes.Keys)[rng.Next(tubes.Count)];
                var biome = TileFactory.BiomeOf(tile.gameObject);
                var deadPanel = biome != null ? MaterialLibrary.Get(biome.DeadPanelKey) : null;
                var ps = tile.GetComponent<PanelSync>();

                // Kill every tube but the keeper: dead-panel material, no property block,
                // fixture off, and its anchor's lights (when it has one) switched off.
                foreach (var kv in tubes)
                {
                    if (kv.Key == keep) continue;
                    foreach (var mr in kv.Value.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Same as the glow branch below: put the dead-panel material back.
                        // The editor colours tube bulbs with a property block, and SetFixture
                        // only toggles lights — without restoring both, a re-killed tube
                        // keeps its bright-bulb colour.
                        if (deadPanel != null) mr.sharedMaterial = deadPanel;
                        mr.SetPropertyBlock(null);
                    }
                    if (ps != null) ps.SetFixture(kv.Value, 0f);
                    if (lightAnchors.TryGetValue(kv.Key, out var a))
                        foreach (var l in a.GetComponentsInChildren<Light>(true))
                        {
                            // Each light is disabled, zeroed and deactivated.
                            l.enabled = false;
                            l.intensity = 0f;
                            l.gameObject.SetActive(false);
                        }
                }

                // The glows near the keeper tube stay as its slim pool of light.
                Vector3 keepPos = lightAnchors.TryGetValue(keep, out var ka) ? ka.position : new Vector3(float.NaN, 0, 0);
                // keepPos is NaN when the keeper tube has no anchor, and then no glow counts as
                // near, so all are killed.
                foreach (var child in others)
                {
                    bool near = false;
                    if (!float.IsNaN(keepPos.x))
                    {
                        // World-space distance to the glow fixture's mesh (children may sit
                        // below their parent, so the parent's position can't be used).
                        var b = default(Bounds);
                        bool any = false;
                        foreach (var mr in child.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            if (!any) { b = mr.bounds; any = true; }
                            else b.Encapsulate(mr.bounds);
                        }

                        // Uses XZ distance only. A glow with no MeshRenderer never counts as near.
                        near = any && Vector2.Distance(new Vector2(b.center.x, b.center.z), new Vector2(keepPos.x, keepPos.z)) < KeepGlow;
                    }
                    if (near) continue;
                    foreach (var mr in child.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (deadPanel != null) mr.sharedMaterial = deadPanel;
                        mr.SetPropertyBlock(null);
                    }
                    // HallLighting scanned this tile at GENERATION with its working
                    // materials and will counter-force them every tick — the editor's
                    // stamped break-kind survives it, so read it again and let
                    // PanelSync's per-kind pass win.
                    if (ps != null) ps.SetFixture(child, 0f);
                }
                halls++;
                Plugin.Log.LogInfo($"[HallLightsOut] {tile.name}: {tubes.Count - 1} of {tubes.Count} tube(s) out.");
            }

            if (halls > 0)
                Plugin.Log.LogInfo($"[HallLightsOut] {halls} Level 0 long hall(s) with all but one light out this round.");
        }
    }
}
