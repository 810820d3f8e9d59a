/*
 * Shows a HUD tip with a generated chime in place of the game's tip sound. Tip swaps HUDManager's
 * tipsSFX array for one containing the chime, shows the tip, and puts the previous array back in
 * finally, even when showing it throws. Clip builds the chime once and caches it.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0
{
    // Dev-build tips play their own chime instead of the game's tip sound, so they
    // cannot be mistaken for in-game messages.
    internal static class DevDing
    {
        private static AudioClip clip;

        private static AudioClip Clip()
        {
            if (clip != null) return clip;
            const float sr = 44100f, f1 = 8284.38f, f2 = 12412.433f, dur = 0.35f,
                        a1 = 0.16f, a2 = 0.06f, attack = 0.004f, decay = 11f;
            // 0.35 s at 44100 Hz gives 15435 samples.
            int n = Mathf.CeilToInt(sr * dur);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / sr;
                // A linear rise over 4 ms, then an exponential decay that reaches about exp(-3.85)
                // ≈ 0.021 of full level at the end.
                float env = Mathf.Min(1f, t / attack) * Mathf.Exp(-t * decay);
                d[i] = env * (a1 * Mathf.Sin(f1 * t) + a2 * Mathf.Sin(f2 * t));
            }
            clip = AudioClip.Create("BR_DevDing", n, 1, (int)sr, false);
            clip.SetData(d, 0);
            return Plugin.Keep(clip);
        }

        internal static void Tip(string header, string body)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;
            // When the field lookup fails, TipSfx is null and the tip shows with its usual sound.
            var prev = TipSfx?.GetValue(hud);
            try
            {
                TipSfx?.SetValue(hud, new[] { Clip() });
                hud.DisplayTip(header, body, false, false, "LC_Tip1");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[DevDing] " + e.Message);
            }
            finally
            {
                // The original array is restored even if DisplayTip throws, so later in-game tips
                // keep the game's sound.
                if (TipSfx != null) TipSfx.SetValue(hud, prev);
            }
        }

        /// <summary>
        /// Looked up once by name through Harmony's AccessTools.
        /// </summary>
        private static readonly FieldInfo TipSfx =
            AccessTools.Field(typeof(HUDManager), "tipsSFX");
    }
}
