/*
 * Picks, once per dungeon, a seeded random share of Office tiles that meet the size and tag
 * limits, and raises the intensity and range of their near-grey lights.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Once per dungeon, a seeded share of small Office rooms gets its neutral
/// (greyish) lights brightened and their range extended.
/// </summary>
internal static class BrightOfficeRooms
{
    const float Chance = 0.3f;
    const float MaxArea = 150f;
    const float Boost = 1.6f;
    const float RangeBoost = 1.2f;

    /// <summary>
    /// Holds the last dungeon handled, so that repeat calls for the same dungeon change nothing.
    /// </summary>
    static DunGen.Dungeon done;

    internal static void Apply(DunGen.Dungeon dungeon)
    {
        if (!dungeon || dungeon == done || !StartOfRound.Instance) return;
        done = dungeon;
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 1044942);
        int rooms = 0;
        foreach (var tile in dungeon.AllTiles)
        {
            if (!tile) continue;
            // The roll is drawn for every live tile before any other test, so each tile uses up
            // exactly one number and the picks depend only on the seed and the tile order.
            bool roll = rng.NextDouble() < Chance;
            var biome = TileFactory.BiomeOf(tile.gameObject);
            if (!roll || biome == null || biome.Id != "OFF") continue;
            var spec = SpecOf(tile);
            // Size limits: no floor drop, both sides at least 5 m, and an area of at most 150 m²,
            // so a 10 × 15 room qualifies but a 10 × 16 room does not.
            if (spec == null || spec.Drop > 0f || Mathf.Min(spec.W, spec.D) < 5f || spec.W * spec.D > MaxArea ||
                spec.Tags.Contains("ownlight") || spec.Tags.Contains("hall") ||
                spec.Tags.Contains("speakerroom") || spec.Tags.Contains("chasm"))
                continue;
            int lit = 0;
            foreach (var light in tile.GetComponentsInChildren<Light>(true))
            {
                var c = light.color;
                // A light counts as neutral only when red differs from green, and green from blue,
                // by no more than 0.12 each.
                if (Mathf.Abs(c.r - c.g) > 0.12f || Mathf.Abs(c.g - c.b) > 0.12f) continue;
                light.intensity *= Boost;
                light.range *= RangeBoost;
                lit++;
            }
            if (lit > 0)
            {
                rooms++;
                Plugin.Log.LogInfo($"[BrightOffice] {tile.name}: {lit} light(s) brightened.");
            }
        }
        if (rooms > 0)
            Plugin.Log.LogInfo($"[BrightOffice] {rooms} small Office room(s) brightly lit this round.");
    }

    static TileSpec SpecOf(DunGen.Tile t)
    {
        // Instance names lose the "(Clone)" suffix and are matched against template names, and the
        // first match wins.
        string name = t.name.Replace("(Clone)", "").Trim();
        foreach (KeyValuePair<GameObject, TileSpec> entry in TileFactory.TemplateSpec)
            if (entry.Key && entry.Key.name == name)
                return entry.Value;
        return null;
    }
}
