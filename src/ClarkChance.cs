/*
 * A Harmony prefix and finalizer wrap RoundManager.AssignRandomEnemyToVent. In this mod's dungeon,
 * the prefix finds the first level enemy whose name contains "Clark", multiplies its rarity and
 * passes the entry and old weight through __state. The finalizer writes the old weight back
 * afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0;

// While vent enemies are assigned in this interior, Captain Clark's spawn weight is multiplied
// by Factor and restored afterwards.
[HarmonyPatch(typeof(RoundManager), "AssignRandomEnemyToVent")]
internal static class ClarkChance
{
    internal const int Factor = 3;
    /// <summary>
    /// The weight change is logged only once.
    /// </summary>
    private static bool logged;

    [HarmonyPrefix]
    private static void Prefix(RoundManager __instance, out (SpawnableEnemyWithRarity entry, int weight) __state)
    {
        // Defaults so the finalizer restores nothing when the prefix exits early or throws.
        __state = (null, 0);
        try
        {
            var level = __instance.currentLevel;
            if (level == null || level.Enemies == null) return;
            var dg = __instance.dungeonGenerator != null ? __instance.dungeonGenerator.Generator : null;
            var flow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
            if (!DungeonDiagnostics.IsOurDungeon(dg?.CurrentDungeon, dg?.DungeonFlow, flow)) return;

            foreach (var entry in level.Enemies)
            {
                var et = entry?.enemyType;
                if (et == null) continue;
                var id = et.enemyName + "|" + et.name;
                // Matched case-insensitively against both the display name and the asset name.
                if (id.IndexOf("Clark", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A zero weight is left at zero and the search stops.
                if (entry.rarity <= 0) return;
                __state = (entry, entry.rarity);
                entry.rarity *= Factor;
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"[Clark] Captain Clark ('{et.enemyName}') weight x{Factor} in this interior ({__state.weight} -> {entry.rarity} on {level.PlanetName}).");
                }
                // Only the first matching entry is changed.
                return;
            }
        }
        catch (Exception e) { Plugin.Log.LogError("[Clark] could not raise Captain Clark's weight: " + e); }
    }

    /// <summary>
    /// A finalizer runs even when the patched method throws, so the multiplied weight never
    /// outlasts the call.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer((SpawnableEnemyWithRarity entry, int weight) __state)
    {
        if (__state.entry != null) __state.entry.rarity = __state.weight;
    }
}
