using System;
using DunGen.Graph;
using HarmonyLib;

namespace BackroomsLevel0;

/// <summary>
/// While scrap is spawned in this interior, the round's scrap amount multiplier is doubled;
/// the finalizer puts the original value back afterwards.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
internal static class ScrapAmount
{
  internal const float Factor = 2f;

  [HarmonyPrefix]
  private static void Prefix(RoundManager __instance, out float __state)
  {
    // The finalizer restores this value.
    __state = __instance.scrapAmountMultiplier;
    try
    {
      DungeonGenerator? gen = __instance.dungeonGenerator != null ? __instance.dungeonGenerator.Generator : null;
      DungeonFlow? flow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
      if (!DungeonDiagnostics.IsOurDungeon(gen != null ? gen.CurrentDungeon : null, gen != null ? gen.DungeonFlow : null, flow))
      {
        return;
      }

      __instance.scrapAmountMultiplier = __state * Factor;
      Plugin.Log.LogInfo($"[Scrap] this interior: scrap amount x{Factor:0.##} (game multiplier {__state:0.##} -> {__instance.scrapAmountMultiplier:0.##})");
    }
    catch (Exception e)
    {
      Plugin.Log.LogError("[Scrap] could not scale the scrap amount: " + e);
    }
  }

  [HarmonyFinalizer]
  private static void Finalizer(RoundManager __instance, float __state)
  {
    __instance.scrapAmountMultiplier = __state;
  }
}
