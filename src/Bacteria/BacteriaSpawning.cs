using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    /// <summary>
    /// Adds the monster to the current level's enemy list for one round and takes it out again.
    /// Only one level is changed at a time.
    /// </summary>
    internal static class BacteriaSpawning
    {
        // Used when the level has no jester to take the weight from.
        internal const int VentRarityFallback = 10;

        private static SelectableLevel changedLevel;
        private static List<SpawnableEnemyWithRarity> original;
        private static SpawnableEnemyWithRarity added;

        // Adds the monster to the level's enemy list for this round, with the jester's weight.
        private static void Apply(RoundManager rm)
        {
            // Undoes any earlier change first, so generating again never adds a second entry.
            Restore();

            EnemyType type = BacteriaRegistry.Type;
            SelectableLevel level = rm.currentLevel;

            if (!BacteriaConfig.Enabled.Value || type == null || level == null || level.Enemies == null)
                return;
            // Monsters are turned off on this level.
            if (!level.spawnEnemiesAndScrap)
                return;

            // Not in our own interior, which is identified from dungeon generation itself.
            DunGen.DungeonGenerator g = rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator : null;
            DunGen.Graph.DungeonFlow ours = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
            if (DungeonDiagnostics.IsOurDungeon(g?.CurrentDungeon, g?.DungeonFlow, ours))
                return;

            // Spawn as often as the level's jester does.
            int rarity = 0;
            // Takes the highest weight among entries whose prefab has a JesterAI. Broken entries
            // are skipped.
            foreach (SpawnableEnemyWithRarity e in level.Enemies)
                if (e?.enemyType?.enemyPrefab?.GetComponent<JesterAI>() != null)
                    rarity = Math.Max(rarity, e.rarity);
            // With no jester, or only jester weights of 0, the weight is 10.
            if (rarity <= 0) rarity = VentRarityFallback;

            original = level.Enemies;
            changedLevel = level;
            added = new SpawnableEnemyWithRarity(type, rarity);
            // The level gets a new list with the entry appended. The list it had before is not
            // modified.
            level.Enemies = new List<SpawnableEnemyWithRarity>(original) { added };
        }

        private static void Restore()
        {
            // Removes this exact entry by reference, so calling Restore again, or with nothing
            // applied, does nothing.
            if (changedLevel != null && added != null && changedLevel.Enemies != null)
                changedLevel.Enemies.Remove(added);
            added = null;
            changedLevel = null;
            original = null;
        }

        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
        private static class ApplyPatch
        {
            // Late, after the other postfixes.
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void Postfix(RoundManager __instance)
            {
                // Errors are logged, not thrown, so level generation still finishes.
                try { Apply(__instance); }
                catch (Exception ex) { Plugin.Log.LogError("[Bacteria] could not change the enemy list: " + ex); }
            }
        }
        // The entry is taken out again when the ship leaves and before the next level loads.
        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft"), HarmonyPriority(Priority.High)]
        private static class RestoreOnLeave { private static void Postfix() => Restore(); }
        /// <summary>
        /// High priority, so the entry is gone before other prefixes read the list.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel"), HarmonyPriority(Priority.High)]
        private static class RestoreOnLoad { private static void Prefix() => Restore(); }
        // And on quitting.
        [HarmonyPatch(typeof(StartOfRound), "OnDestroy"), HarmonyPriority(Priority.High)]
        private static class RestoreOnQuit { private static void Prefix() => Restore(); }
    }
}
