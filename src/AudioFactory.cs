/*
 * Synthesizes mono 44.1 kHz clips sample by sample: a 4-second fluorescent hum, and flicker clips
 * driven by the switch-time arrays in LightFlicker.Patterns and BulbFlicker.Patterns. Each clip is
 * built on first request and stored in a static field or per-pattern slot, so later calls return
 * the same object. The flicker builders walk sample time, advancing an index past each switch time
 * it reaches. An odd count of passed switches means the light is off, and after the last switch it
 * stays on while its sound fades. Seeded System.Random keeps each pattern's noise repeatable, and
 * samples are peak-normalized before SetData.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0 {
    // Procedural clips, generated at runtime from code.
    internal static class AudioFactory {
        static AudioClip hum;
        // Cached fluorescent flicker clips, one per pattern.
        static readonly AudioClip[] flicker = new AudioClip[LightFlicker.Patterns.Length];
        // Cached bulb flicker clips, one per pattern.
        static readonly AudioClip[] bulb = new AudioClip[BackroomsLevel0.BulbFlicker.Patterns.Length];

        public static AudioClip Hum {
            get { return hum ?? (hum = MakeHum()); }
        }
        /// <summary>
        /// pattern must index both the cache and LightFlicker.Patterns, whose times must ascend
        /// because the scan only moves forward.
        /// </summary>
        public static AudioClip Flicker(int pattern) {
            if (flicker[pattern] != null) return flicker[pattern];
            float[] outs = LightFlicker.Patterns[pattern];
            // The last switch time ends the pattern.
            float el = outs[outs.Length - 1];
            // 0.45 s of tail gives the reseat thud room to decay.
            float length = el + 0.45f;
            // For example, el = 1.2 gives a length of 1.65 s, which is 72765 samples.
            int n = (int)(44100 * length);
            float[] data = new float[n];
            var rng = new System.Random(4100 + pattern);
            float peak = 0f, thud = 0f;
            int oi = 0;
            for (int i = 0; i < n; i++) {
                float t = i / 44100f;
                float w = 2f * Mathf.PI * t;
                // Each switch crossed bumps the count and restarts the thud at full strength.
                while (oi < outs.Length && outs[oi] <= t) { oi++; thud = 1f; }
                // Even counts are lit, so the first switch turns the light off.
                bool on = (oi % 2 == 0) || t >= el;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Scaling the 120 Hz sine by five before clamping turns it into a near-square
                // buzz, and the two harmonics are added on top.
                float mains = Mathf.Clamp(Mathf.Sin(w * 120f) * 5f, -1f, 1f) * 0.45f
                            + 0.25f * Mathf.Sin(w * 240f) + 0.12f * Mathf.Sin(w * 360f + 0.4f);
                float s;
                if (on) {
                    float fade = t >= el ? Mathf.Exp(-(t - el) * 9f) : 1f;
                    // After the last switch the level fades as exp(-9 t), reaching about 0.017 at
                    // the 0.45 s tail end.
                    s = mains * (0.35f + 0.65f * fade) * (t >= el ? fade : 1f);
                } else {
                    // A loud crackle fires on about 0.4% of samples; the rest are faint hiss.
                    float crackle = rng.NextDouble() < 0.004 ? noise * 0.8f : noise * 0.04f;
                    s = crackle + mains * 0.06f;
                }
                // Reseat thud: a brief broadband-noise burst when power cycles.
                s += noise * thud * 0.9f;
                // This per-sample decay halves the thud in about 99 samples, roughly 2.2 ms.
                thud *= 0.993f;
                // The envelope ramps in over 3 ms and out over the final 20 ms to avoid clicks.
                float edge = Mathf.Min(1f, t / 0.003f) * Mathf.Min(1f, (length - t) / 0.02f);
                data[i] = s * edge;
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            // The clip is scaled so its loudest sample sits at 0.90.
            if (peak > 0f) for (int i = 0; i < n; i++) data[i] *= 0.90f / peak;
            var clip = AudioClip.Create("BR_LightFlicker" + pattern, n, 1, 44100, false);
            clip.SetData(data, 0);
            return flicker[pattern] = Plugin.Keep(clip);
        }
        public static AudioClip BulbFlicker(int pattern) {
            if (bulb[pattern] != null) return bulb[pattern];
            float[] outs = BackroomsLevel0.BulbFlicker.Patterns[pattern];
            float el = outs[outs.Length - 1];
            // Short tail after the last switch so the clip does not cut hard.
            float length = el + 0.35f;
            int n = (int)(44100 * length);
            float[] data = new float[n];
            var rng = new System.Random(5300 + pattern);
            float R() { return (float)(rng.NextDouble() * 2.0 - 1.0); }
            float peak = 0f, thud = 0f, glow = 0f, bzzp = 0f, bzzt = 0f, d1 = 0f, buzz = 0f;
            int oi = 0;
            for (int i = 0; i < n; i++) {
                float t = i / 44100f;
                while (oi < outs.Length && outs[oi] <= t) {
                    oi++;
                    thud = 1f;
                    // Each switch sets a glow of random strength between 0.6 and 1.0.
                    glow = 0.6f + 0.4f * (float)rng.NextDouble();
                    // Switching on also restarts a 0.12 s tonal zap.
                    if (oi % 2 == 0) { bzzp = 0.35f; bzzt = 0f; }
                }
                bool on = (oi % 2 == 0) || t >= el;
                float noise = R();
                // Taking the difference of successive noise samples tilts the noise toward high
                // frequencies.
                float t1 = noise - d1; d1 = noise;
                float s = t1 * thud * 0.9f;
                thud *= 0.985f;
                // The glow adds sparse crackle on about a quarter of samples while it decays.
                if (glow > 0.01f && rng.NextDouble() < 0.25) s += t1 * glow * 0.5f;
                glow *= 0.9975f;
                if (on) {
                    float fade = t >= el ? Mathf.Exp(-(t - el) * 12f) : 1f;
                    // Occasional buzz bursts come in while the light is lit.
                    if (rng.NextDouble() < 0.0015) buzz = 1f;
                    s += t1 * (0.05f + 0.25f * buzz) * fade;
                    buzz *= 0.996f;
                }
                if (bzzp > 0.001f) {
                    float w = 2f * Mathf.PI * bzzt;
                    s += (Mathf.Sin(w * 3150f) + 0.5f * Mathf.Sin(w * 5230f)) * bzzp * Mathf.Exp(-bzzt * 55f);
                    bzzt += 1f / 44100f;
                    // At 0.12 s the exp(-55 t) envelope is already about 0.0014, so the zap is
                    // dropped.
                    if (bzzt > 0.12f) bzzp = 0f;
                }
                float edge = Mathf.Min(1f, t / 0.002f) * Mathf.Min(1f, (length - t) / 0.03f);
                data[i] = s * edge;
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            if (peak > 0f) for (int i = 0; i < n; i++) data[i] *= 0.85f / peak;
            var clip = AudioClip.Create("BR_BulbFlicker" + pattern, n, 1, 44100, false);
            clip.SetData(data, 0);
            return bulb[pattern] = Plugin.Keep(clip);
        }
        static AudioClip MakeHum() {
            // 176400 samples is 4 s. Every tone here, from 60 Hz down to 0.25 Hz, completes whole
            // cycles in that time, so the tonal part lines up at the wrap.
            int n = 176400;
            float[] data = new float[n];
            var rng = new System.Random(1234);
            float lp = 0f, peak = 0f;
            for (int i = 0; i < n; i++) {
                float t = i / 44100f;
                float w = 2f * Mathf.PI * t;
                float s = 0.12f * Mathf.Sin(w * 60f) + 0.55f * Mathf.Sin(w * 120f)
                        + 0.22f * Mathf.Sin(w * 240f + 0.6f) + 0.12f * Mathf.Sin(w * 360f + 1.1f)
                        + 0.06f * Mathf.Sin(w * 480f + 2.0f) + 0.03f * Mathf.Sin(w * 600f + 0.3f);
                float gate = Mathf.Clamp(Mathf.Sin(w * 120f) * 4f, -1f, 1f);
                s += 0.05f * gate * (0.6f + 0.4f * Mathf.Sin(w * 0.25f));
                s *= 0.85f + 0.10f * Mathf.Sin(w * 0.25f) + 0.05f * Mathf.Sin(w * 0.5f + 1.0f);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // A one-pole low-pass turns the white noise into a soft rumble.
                lp += (noise - lp) * 0.08f;
                s += lp * 0.05f;
                data[i] = s;
                peak = Mathf.Max(peak, Mathf.Abs(s));
            }
            float scale = 0.80f / Mathf.Max(peak, 0.0001f);
            for (int i = 0; i < n; i++) data[i] *= scale;
            int fade = 2205;
            // The last 2205 samples (50 ms) are blended toward the first 2205, with a weight
            // rising from 0 to nearly 1.
            for (int i = 0; i < fade; i++) {
                float k = i / (float)fade;
                int j = n - fade + i;
                data[j] = Mathf.Lerp(data[j], data[i], k);
            }
            var clip = AudioClip.Create("BR_FluorescentHum", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
