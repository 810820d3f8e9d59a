using System;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    // On the client whose voice it is, speaking inside the facility is reported to the bacteria as a
    // noise that carries further, and better through walls, the louder the voice is.
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class BacteriaVoice
    {
        private const float Interval = 0.35f;    // well inside a second, and never once a frame
        private const float Quiet = 0.012f;      // so background noise doesn't count
        /// <summary>
        /// Time of the next check, shared by all calls.
        /// </summary>
        private static float next;

        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            // Nothing is checked while no bacteria exist.
            if (BacteriaAI.All.Count == 0 || Time.time < next) return;
            // Set before the try, so the 10 s back-off below overrides it.
            next = Time.time + Interval;
            try
            {
                PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                DissonanceComms comms = __instance.voiceChatModule;
                if (me == null || me.isPlayerDead || !me.isInsideFactory ||
                    comms == null || !comms.enabled || comms.IsMuted) return;

                // Amplitude here is the local player's own voice level.
                VoicePlayerState mine = comms.FindPlayer(comms.LocalPlayerName);
                if (mine == null || !mine.IsSpeaking || mine.Amplitude < Quiet) return;

                // Louder carries further: a whisper stays close, a shout is heard down a corridor.
                float a = Mathf.Clamp01(mine.Amplitude / 0.15f);
                float radius = Mathf.Lerp(7f, 20f, a);
                float throughWall = Mathf.Lerp(0.45f, 0.9f, a);
                Vector3 at = me.transform.position;

                // The server delivers the noise itself; a client forwards it to the server.
                if (NetworkManager.Singleton == null) return;
                if (NetworkManager.Singleton.IsServer)
                    BacteriaHearing.Deliver(at, radius, throughWall, 0, BacteriaPresence.Voice);
                else
                    BacteriaNet.ForwardNoise(at, radius, throughWall, BacteriaPresence.Voice);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Bacteria] voice hearing: " + ex.Message);
                next = Time.time + 10f;   // back off for a while after an error
            }
        }
    }
}
