using HarmonyLib;
using DunGen;
using DunGen.Graph;

namespace BackroomsLevel0
{
    /// <summary>
    /// Doubles the scrap amount in this interior. Host-only: RoundManager.SpawnScrapInLevel()
    /// runs on the host, clients only receive what it spawns.
    ///
    /// The value is restored when the pass completes, so a dungeon generated after it
    /// never inherits it.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    internal static class ScrapAmount
    {
        internal const float Factor = 2.0f;

        [HarmonyPrefix]
        private static void Prefix(RoundManager __instance, out float __state)
        {
            // Saved before any check, so the finalizer always restores the game's own value.
            __state = __instance.scrapAmountMultiplier;
            try
            {
                var dungeon = __instance.dungeonGenerator != null ? __instance.dungeonGenerator.Generator : null;
                var flow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
                if (!DungeonDiagnostics.IsOurDungeon(dungeon?.CurrentDungeon, dungeon?.DungeonFlow, flow))
                    return; // not this interior; scrap elsewhere stays the game's
                // For example, a game multiplier of 1.5 becomes 3 for this pass only.
                __instance.scrapAmountMultiplier = __state * Factor;
                Plugin.Log.LogInfo($"[Scrap] this interior: scrap amount x{Factor:0.##} (game multiplier {__state:0.##} -> {__instance.scrapAmountMultiplier:0.##})");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[Scrap] could not scale the scrap amount: {ex}");
            }
        }

        /// <summary>
        /// A finalizer runs even when SpawnScrapInLevel throws, so the doubled value never outlives
        /// the call.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(RoundManager __instance, float __state)
        {
            __instance.scrapAmountMultiplier = __state;
        }
    }
}
