/*
 * Passes game noises on to Bacteria enemies. A Harmony postfix on RoundManager.PlayAudibleNoise
 * runs after each audible noise: the host hands it straight to Deliver, and a client relays voice
 * noise to the host through BacteriaNet, which then calls Deliver there.
 */
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    // Hearing. Watches RoundManager.PlayAudibleNoise and hands each noise to every living Bacteria on the host.
    [HarmonyPatch(typeof(RoundManager), "PlayAudibleNoise")]
    internal static class BacteriaHearing
    {
        /// <summary>
        /// Only noises with this id leave a client, and the id reaches Deliver unchanged.
        /// </summary>
        internal const int VoiceNoise = 75;

        [HarmonyPostfix]
        private static void Postfix(Vector3 noisePosition, float noiseRange, float noiseLoudness,
            int timesPlayedInSameSpot, bool noiseIsInsideClosedShip, int noiseID)
        {
            if (BacteriaAI.All.Count == 0 || noiseIsInsideClosedShip) return;
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null) return;
            // A client forwards only voice noise to the host.
            if (!nm.IsServer) { if (noiseID == VoiceNoise) BacteriaNet.ForwardNoise(noisePosition, noiseRange, noiseLoudness, noiseID); return; }
            Deliver(noisePosition, noiseRange, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }

        internal static void Deliver(Vector3 noisePosition, float noiseRange, float noiseLoudness, int timesPlayedInSameSpot, int noiseID)
        {
            // Walks backwards so RemoveAt can drop destroyed entries without skipping the next
            // one; a failing HearNoise is logged and does not stop the rest.
            for (int i = BacteriaAI.All.Count - 1; i >= 0; i--)
            {
                var ai = BacteriaAI.All[i];
                if (ai == null) { BacteriaAI.All.RemoveAt(i); continue; }
                if (ai.isEnemyDead) continue;
                try { ai.HearNoise(noisePosition, noiseRange, noiseLoudness, timesPlayedInSameSpot, noiseID); }
                catch (System.Exception e) { Plugin.Log.LogError($"[Bacteria] hearing failed: {e}"); }
            }
        }
    }
}
