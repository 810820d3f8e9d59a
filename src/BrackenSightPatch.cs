using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0
{
    // While the Bracken updates, a failed line-of-sight check from a player is retried
    // once from the Bracken's eye (or a point above it), when that is higher than the
    // checked position. Only on this mod's dungeons.
    [HarmonyPatch]
    static class BrackenSightPatch
    {
        static FlowermanAI current;
        /// <summary>
        /// The retry calls the patched method again. This flag makes that inner call's postfix
        /// return at once.
        /// </summary>
        static bool retrying;

        [HarmonyPatch(typeof(FlowermanAI), "Update")]
        [HarmonyPrefix] static void Enter(FlowermanAI __instance) { current = __instance; }

        [HarmonyPatch(typeof(FlowermanAI), "Update")]
        [HarmonyFinalizer] static void Leave() => current = null;

        [HarmonyPatch(typeof(PlayerControllerB), "HasLineOfSightToPosition")]
        [HarmonyPostfix]
        static void Retry(PlayerControllerB __instance, ref bool __result,
                          Vector3 pos, float width, int range, float proximityAwareness, int layerMask)
        {
            // Only failed checks made during a Bracken's Update are retried.
            if (__result || retrying || current == null) return;
            if (!DungeonDiagnostics.CurrentIsOurs()) return;
            Vector3 head = current.eye != null
                         ? current.eye.position
                         : current.transform.position + Vector3.up * 1.4f;
            // With pos.y at 1.0, the head must be above 1.1.
            if (head.y <= pos.y + 0.1f) return;                        // eye isn't higher: nothing gained
            retrying = true;
            try { __result = __instance.HasLineOfSightToPosition(head, width, range, proximityAwareness, layerMask); }
            finally { retrying = false; }
        }
    }
}
