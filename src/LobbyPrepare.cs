/*
 * After StartOfRound.Start runs, a Harmony postfix has VanillaBridge ensure its patches on the
 * round manager, logging any exception instead of throwing.
 */
using HarmonyLib;

namespace BackroomsLevel0;

[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class LobbyPrepare
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            VanillaBridge.EnsurePatched(RoundManager.Instance, "lobby load");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[Timing] lobby setup failed: " + e?.ToString());
        }
    }
}
