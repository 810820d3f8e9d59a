using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Room moods for the Poolrooms, seeded per room from the map seed and the room's
/// position: some rooms go dark with only the water lit, some keep a single
/// sconce, and some go a touch colder.
///
/// Runs once per dungeon.
/// </summary>
internal static class PoolLightMoods
{
    static readonly Color ColdWhite = new Color(0.88f, 0.95f, 1f);
    const float ColdChance = 0.40f;   // share of rooms whose lights turn cold white
    const float OneChance  = 0.08f;   // a one-sconce pool
    const float NightChance = 0.10f;  // a baked pool with only the water lit
    /// <summary>
    /// The last dungeon handled; a repeat call for the same dungeon returns at once.
    /// </summary>
    static Dungeon done;

    internal static void Apply(Dungeon dungeon)
    {
        if (dungeon == null || dungeon == done || StartOfRound.Instance == null) return;
        done = dungeon;

        int seed = StartOfRound.Instance.randomMapSeed;
        int cold = 0, dark = 0, night = 0;
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            var biome = TileFactory.BiomeOf(tile.gameObject);
            if (biome == null || biome.Id != "PR") continue;
            if (tile.name.Contains("Entrance") || tile.name.Contains("Christmas")
                || tile.name.Contains("Speaker")) continue;

            // Position quantised to the decimetre, so the seed does not depend on tiny float differences
            var pos = tile.transform.position;
            // Example: position (12.34, 0, -4.51) with seed 7 gives "poolmood|7|123,0,-45".
            string key = "poolmood|" + seed + "|" + Mathf.RoundToInt(pos.x * 10) + "," + Mathf.RoundToInt(pos.y * 10) + "," + Mathf.RoundToInt(pos.z * 10);
            // Same map seed and same tile position always give the same rolls.
            var rand = new System.Random(unchecked((int)Mix((uint)MusicSpeaker.StableHash(key))));
            // The draw order is part of the seeding: r decides cold white, r2 the night or
            // one-sconce mood, and rand.Next below comes third. Reordering changes every room's
            // mood.
            double r = rand.NextDouble(), r2 = rand.NextDouble();

            // The real lamps: sconce windows (_S_pool) and the other anchored lights
            var anchors = new List<Transform>();
            var lights = new List<Light>();
            foreach (var l in tile.GetComponentsInChildren<Light>(true))
            {
                if (l.GetComponentInParent<PrLight>(true) != null) continue;   // our own
                // Walk up to the LightAnchor_ above it. A light with no anchor inside the tile is left alone.
                Transform anc = l.transform;
                while (anc != null && anc != tile.transform && !anc.name.StartsWith("LightAnchor_")) anc = anc.parent;
                if (anc == null || anc == tile.transform) continue;
                lights.Add(l);
                // Only S_pool anchors count as sconce windows; several lights can share one
                // anchor, hence the duplicate check.
                if (anc.name.StartsWith("LightAnchor_S_pool") && !anchors.Contains(anc)) anchors.Add(anc);
            }
            // A room with no anchored lights gets no mood and is not counted.
            if (lights.Count == 0) continue;
            // Sorted by name, so the kept sconce depends on names and the seed, not on hierarchy
            // order.
            anchors.Sort((x, y) => string.CompareOrdinal(x.name, y.name));

            // The baked pool carries its own glowing water
            bool baked = false;
            foreach (var t in tile.GetComponentsInChildren<Transform>(true))
                if (t.name == "PrPoolGlow") { baked = true; break; }

            string mood = null;

            // r2 below 0.10 means night, but only in a baked pool with at least one sconce. Any
            // other room in that band gets neither mood.
            if (baked && r2 < NightChance && anchors.Count > 0)
            {
                foreach (var a in anchors) SconceOff(tile, a, biome);
                foreach (var l in lights) if (l != null && l.gameObject.activeSelf) Off(l);
                AmbientFloor.Dim[tile] = 0.15f;
                mood = "night: only the water lit"; night++;
            }
            else if (r2 >= NightChance && r2 < NightChance + OneChance && anchors.Count >= 2)
            {
                Transform keep = anchors[rand.Next(anchors.Count)];
                foreach (var a in anchors)
                    if (a != keep) SconceOff(tile, a, biome);
                AmbientFloor.Dim[tile] = 0.40f;
                mood = "one sconce left (" + keep.name + ")"; dark++;
            }

            // Only reachable when the cold roll missed, so a SpaHall room gets at most one of the
            // two tints.
            if (r >= ColdChance && tile.name.Contains("SpaHall"))
                foreach (var l in lights)
                {
                    // Lights switched off by the night or one-sconce mood are inactive by now and
                    // are skipped, so the moods must run before the tints.
                    if (l == null || !l.gameObject.activeSelf) continue;
                    // The effective colour, taken before the colour temperature is switched off
                    Color c = l.useColorTemperature ? l.color * Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature) : l.color;
                    l.useColorTemperature = false;
                    l.color = Color.Lerp(c, ColdWhite, ColdChance);
                }
            if (r < ColdChance)
            {
                int flipped = 0;
                foreach (var l in lights) if (l != null && l.gameObject.activeSelf) { l.useColorTemperature = false; l.color = ColdWhite; flipped++; }
                // The room is reported and counted only if at least one light actually changed.
                if (flipped > 0) { mood = (mood != null ? mood + ", " : "") + "cold white"; cold++; }
            }

            if (mood != null) Plugin.Log.LogInfo("[PoolMood] " + tile.name + ": " + mood + ".");
        }
        Plugin.Log.LogInfo($"[PoolMood] this round: {cold} Poolrooms room(s) cold white, {dark} with one sconce left, {night} lit only by the water.");
    }

    // Integer hash, so a one-decimetre shift of the centre re-seeds
    // rather than sliding along a System.Random sequence.
    static uint Mix(uint h)
    {
        // Both multipliers are odd and each xor-shift is invertible, so distinct keys' hashes
        // never collide here.
        h ^= h >> 16; h *= 0x7feb352du; h ^= h >> 15; h *= 0x846ca68bu; h ^= h >> 16;
        return h;
    }

    static void Off(Light l)
    {
        l.enabled = false; l.intensity = 0f;
        l.gameObject.SetActive(false);
    }

    /// Kill a sconce window: the anchor's own lights, the panel meshes in its frame, and the flicker over it.
    static void SconceOff(Tile t, Transform anchor, BiomeDef b)
    {
        foreach (var l in anchor.GetComponentsInChildren<Light>(true)) Off(l);

        Transform frame = anchor.parent;
        // An anchor sitting directly under the tile has no frame, so only its own lights go out.
        if (frame == null || frame == t.transform) return;

        // Without a dead-panel key the panel keeps its material and only leaves the sync.
        Material dark  = !string.IsNullOrEmpty(b.DeadPanelKey) ? MaterialLibrary.Get(b.DeadPanelKey) : null;
        var sync       = t.GetComponent<PanelSync>() ?? t.GetComponentInChildren<PanelSync>(true);
        foreach (var mr in frame.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr.name != "Mesh_" + b.PanelKey) continue;
            if (dark != null) mr.sharedMaterial = dark;
            if (sync != null) sync.Kill(mr);            // and out of the sync list
            else mr.SetPropertyBlock(null);
        }
        foreach (var flick in frame.GetComponentsInChildren<BulbFlicker>(true)) flick.enabled = false;
    }
}
