using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>Synthesized clips - no audio files on disk, everything is made.</summary>
    internal static class AudioFactory
    {
        private const int SampleRate = 44100;

        private static AudioClip hum;
        public static AudioClip Hum => hum ?? (hum = MakeHum());

        // One cached clip per flicker pattern.
        private static readonly AudioClip[] flicker = new AudioClip[BackroomsLevel0.LightFlicker.Patterns.Length];
        /// <summary>
        /// The arrays are sized from the pattern tables, so a pattern index outside them throws.
        /// </summary>
        private static readonly AudioClip[] bulb = new AudioClip[BackroomsLevel0.BulbFlicker.Patterns.Length];

        /// <summary>
        /// The sound of a tube following one of the light flicker patterns: a pop
        /// at each switch, faint noise while dark, mains buzz while lit, dying
        /// away after the last switch.
        /// </summary>
        public static AudioClip Flicker(int pattern)
        {
            if (flicker[pattern] != null) return flicker[pattern];
            var onsets = BackroomsLevel0.LightFlicker.Patterns[pattern];
            // Onsets must be non-empty and ascending, because the loop below consumes them in
            // order.
            float last = onsets[onsets.Length - 1];
            // A short tail after the last switch.
            float length = last + 0.45f;
            // For example, a last switch at 1.0 s gives 1.45 s, or 63,945 samples.
            int n = (int)(SampleRate * length);
            var s = new float[n];
            // The seed depends only on the pattern, so each pattern's clip comes out the same
            // every time. Changing the order or number of rng draws changes it.
            var rng = new System.Random(4100 + pattern);
            float peak = 0, pop = 0;
            int switchAt = 0;

            for (int j = 0; j < n; j++)
            {
                float t = (float)j / SampleRate, w = 2f * Mathf.PI * t;
                while (switchAt < onsets.Length && onsets[switchAt] <= t)
                {
                    switchAt++;             // the lamp toggles
                    pop = 1;                // with a pop
                }
                // After an odd number of switches the tube is dark. From the last switch on it
                // stays lit, whatever the count.
                bool on = switchAt % 2 == 0 || t >= last;   // dark first, lit at the end
                float wHiss = (float)(rng.NextDouble() * 2 - 1);
                // This is a 120 Hz sine clipped at a fifth of its swing, so nearly square, plus
                // 240 and 360 Hz.
                float wBuzz = Mathf.Clamp(Mathf.Sin(w * 120) * 5, -1, 1) * 0.45f
                    + 0.25f * Mathf.Sin(w * 240) + 0.12f * Mathf.Sin(w * 360 + 0.4f);
                float v;
                if (on)
                {
                    // held falls from 1 at the last switch to about 0.017 at the end of the 0.45 s
                    // tail.
                    float held = t >= last ? Mathf.Exp(-(t - last) * 9f) : 1f;
                    // Before the last switch the buzz plays at full level; after it, the level
                    // falls roughly as held squared.
                    v = wBuzz * (0.35f + 0.65f * held) * (t >= last ? held : 1f);
                }
                else
                {
                    // While dark, about 0.4% of samples, some 176 a second, carry a loud hiss
                    // spike over the faint floor.
                    v = (rng.NextDouble() < 0.004 ? wHiss * 0.8f : wHiss * 0.04f) + wBuzz * 0.06f;
                }
                v += wHiss * pop * 0.9f;
                // The pop decays with a time constant of about 142 samples, roughly 3 ms.
                pop *= 0.993f;
                // 3 ms fade in, 20 ms fade out.
                float env = Mathf.Min(1f, t / 0.003f) * Mathf.Min(1f, (length - t) / 0.02f);
                s[j] = v * env;
                peak = Mathf.Max(peak, Mathf.Abs(s[j]));
            }
            // The clip is normalised to a 0.9 peak. Silence is left as it is.
            if (peak > 0) for (int j = 0; j < n; j++) s[j] *= 0.9f / peak;
            var c = AudioClip.Create("BR_LightFlicker" + pattern, n, 1, SampleRate, false);
            c.SetData(s, 0);
            return flicker[pattern] = Plugin.Keep(c);
        }

        /// <summary>
        /// The crackle of a bulb following one of the bulb flicker patterns: a
        /// click and a hiss at each switch, crackle while lit, and a short arc
        /// each time it comes back on.
        /// </summary>
        public static AudioClip BulbFlicker(int pattern)
        {
            if (bulb[pattern] != null) return bulb[pattern];
            var onsets = BackroomsLevel0.BulbFlicker.Patterns[pattern];
            float last = onsets[onsets.Length - 1];
            float length = last + 0.35f;
            int n = (int)(SampleRate * length);
            var s = new float[n];
            var rng = new System.Random(5300 + pattern);
            // Every draw comes from the one seeded rng, so the clip depends on the order of draws.
            Func<float> white = () => (float)(rng.NextDouble() * 2 - 1);
            float peak = 0, hiss = 0, click = 0, prevW = 0, arc = 0, buzz = 0;
            float crack = 0;
            int switchAt = 0;
            for (int j = 0; j < n; j++)
            {
                float t = (float)j / SampleRate;
                while (switchAt < onsets.Length && onsets[switchAt] <= t)
                {
                    switchAt++;
                    click = 1f;
                    hiss = 0.6f + 0.4f * (float)rng.NextDouble();
                    // Coming back on strikes a short arc.
                    if (switchAt % 2 == 0) { arc = 0.35f; buzz = 0; }
                }
                bool on = switchAt % 2 == 0 || t >= last;
                float w = white();
                // The difference of successive noise samples tilts it toward the highs, giving
                // crackle rather than hiss.
                float diff = w - prevW;
                prevW = w;
                float v = diff * click * 0.9f;
                // click decays over about 67 samples (1.5 ms). hiss decays over about 400 samples
                // (9 ms) and sounds on a random quarter of them.
                click *= 0.985f;
                if (hiss > 0.01f && rng.NextDouble() < 0.25) v += diff * hiss * 0.5f;
                hiss *= 0.9975f;
                if (on)
                {
                    float held = t >= last ? Mathf.Exp(-(t - last) * 12f) : 1f;
                    // About 0.15% of lit samples, some 66 a second, start a crackle that decays
                    // over about 250 samples.
                    if (rng.NextDouble() < 0.0015) crack = 1f;
                    v += diff * (0.05f + 0.25f * crack) * held;
                    crack *= 0.996f;
                }
                if (arc > 0.001f)
                {
                    // buzz counts seconds since the arc struck. The 3150 and 5230 Hz partials
                    // decay at 55 per second and are cut after 0.12 s, by when they are below
                    // 0.2%.
                    float wc = 2f * Mathf.PI * buzz;
                    v += (Mathf.Sin(wc * 3150) + 0.5f * Mathf.Sin(wc * 5230)) * arc * Mathf.Exp(-buzz * 55);
                    buzz += 1f / SampleRate;
                    if (buzz > 0.12f) arc = 0;
                }
                float env = Mathf.Min(1f, t / 0.002f) * Mathf.Min(1f, (length - t) / 0.03f);
                s[j] = v * env;
                peak = Mathf.Max(peak, Mathf.Abs(s[j]));
            }
            // The clip is normalised to a 0.85 peak.
            if (peak > 0) for (int j = 0; j < n; j++) s[j] *= 0.85f / peak;
            var c = AudioClip.Create("BR_BulbFlicker" + pattern, n, 1, SampleRate, false);
            c.SetData(s, 0);
            return bulb[pattern] = Plugin.Keep(c);
        }

        private static AudioClip MakeHum()
        {
            // The loop is four seconds. Every tone and modulation here completes whole cycles in
            // that time (60 Hz gives 240, 0.25 Hz gives one), so all but the noise floor repeats
            // exactly.
            const int n = SampleRate * 4;
            var s = new float[n];
            var rng = new System.Random(1234);
            float white = 0, peak = 0;
            for (int j = 0; j < n; j++)
            {
                float t = (float)j / SampleRate;
                float w = 2f * Mathf.PI * t;
                // 60 Hz fundamental, square-ish odd/even harmonics...
                float v = 0.12f * Mathf.Sin(w * 60) + 0.55f * Mathf.Sin(w * 120)
                        + 0.22f * Mathf.Sin(w * 240 + 0.6f) + 0.12f * Mathf.Sin(w * 360 + 1.1f)
                        + 0.06f * Mathf.Sin(w * 480 + 2.0f) + 0.03f * Mathf.Sin(w * 600 + 0.3f);
                // ...and the tube's own subtle low-frequency flicker/ripple "wub".
                float sq = Mathf.Clamp(Mathf.Sin(w * 120) * 4f, -1f, 1f);
                v += 0.05f * sq * (0.6f + 0.4f * Mathf.Sin(w * 0.25f));
                v *= 0.85f + 0.10f * Mathf.Sin(w * 0.25f) + 0.05f * Mathf.Sin(w * 0.5f + 1f);
                // A low-passed noise floor so it never feels dead or sterile.
                float wn = (float)(rng.NextDouble() * 2 - 1);
                // This is a one-pole low-pass: each sample moves 8% of the way toward fresh noise.
                white += (wn - white) * 0.08f;
                v += white * 0.05f;
                s[j] = v;
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            // The 1e-4 floor keeps the scale finite.
            float scale = 0.8f / Mathf.Max(peak, 1e-4f);
            for (int j = 0; j < n; j++) s[j] *= scale;

            // 50 ms crossfade at the seam (blend the start into the end) so the
            // loop wraps without a click.
            int fade = (int)(SampleRate * 0.05f);
            // The last 2205 samples are blended toward the first 2205. The start itself is left
            // unchanged.
            for (int j = 0; j < fade; j++)
            {
                float a = (float)j / fade;
                int k = n - fade + j;
                s[k] = Mathf.Lerp(s[k], s[j], a);
            }
            var clip = AudioClip.Create("BR_FluorescentHum", n, 1, SampleRate, false);
            clip.SetData(s, 0);
            return clip;
        }
    }

    /// <summary>
    /// A mono loop buffer at 44.1 kHz: writes wrap around the end, and tones are
    /// snapped to a whole number of cycles per loop so the loop joins cleanly.
    /// </summary>
    internal sealed class LoopBuffer
    {
        public const int Rate = 44100;
        /// <summary>Two seconds of samples.</summary>
        public const int Warmup = 2 * Rate;
        private const double TwoPi = 2 * Math.PI;
        public readonly int N;
        public readonly double Seconds;
        public readonly float[] Data;

        public LoopBuffer(double seconds)
        {
            // The loop's length is rounded to whole samples.
            N = (int)Math.Round(seconds * Rate);
            // Seconds holds the rounded length, which Snap and PoissonStarts use. For example,
            // 1.00001 s gives 44,100 samples and Seconds = 1.0.
            Seconds = N / (double)Rate;
            Data = new float[N];
        }

        /// <summary>A frequency that repeats a whole number of times per buffer.</summary>
        public double Snap(double hz) => Math.Max(1, Math.Round(hz * Seconds)) / Seconds;

        public float[] Noise(System.Random rng)
        {
            var d = new float[N];
            for (int i = 0; i < N; i++) d[i] = (float)(rng.NextDouble() * 2 - 1);
            return d;
        }

        /// <summary>Event starts with exponential gaps, never shorter than a quarter of the mean.</summary>
        public int[] PoissonStarts(System.Random rng, double meanSec)
        {
            var list = new List<int>();
            double t = 0;
            while (true)
            {
                // The gap is exponential. 1 − NextDouble lies in (0, 1], so the log stays finite.
                double gap = -meanSec * Math.Log(1 - rng.NextDouble());
                t += Math.Max(0.25 * meanSec, gap);
                // Only starts inside the loop are kept, and the list can be empty. Events that run
                // past the end wrap round through Add.
                if (t >= Seconds) break;
                list.Add((int)(t * Rate));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The result is 0 to n − 1, since NextDouble is below 1.
        /// </summary>
        public static int RandomIndex(System.Random rng, int n) => (int)(rng.NextDouble() * n);
        public static double Range(System.Random rng, double a, double b) => a + (b - a) * rng.NextDouble();
        /// <summary>
        /// This is log-uniform between a and b, so both must be positive.
        /// </summary>
        public static double LogRange(System.Random rng, double a, double b) => a * Math.Pow(b / a, rng.NextDouble());

        public void Add(int index, double v)
        {
            // Any index wraps, including negative ones and those several loop lengths past the
            // end. Values accumulate.
            index %= N;
            if (index < 0) index += N;
            Data[index] += (float)v;
        }

        public void Tone(double hz, double amp, double phase = 0, double amHz = 0, double depth = 0)
        {
            // Carrier and AM rate are both snapped to whole cycles per loop, with at least one. In
            // a 3 s loop, 60.2 Hz becomes 181 cycles, i.e. 60.333 Hz. The gain swings between 1 −
            // depth and 1, so depth 0.3 gives 0.7 to 1.
            double w = TwoPi * Snap(hz) / Rate, am = amHz > 0 ? TwoPi * Snap(amHz) / Rate : 0;
            for (int i = 0; i < N; i++)
            {
                double g = amHz > 0 ? 1 - depth + depth * (0.5 + 0.5 * Math.Sin(am * i)) : 1;
                Data[i] += (float)(amp * g * Math.Sin(w * i + phase));
            }
        }

        public void Mix(float[] src, double gain, double amHz = 0, double depth = 0)
        {
            double am = amHz > 0 ? TwoPi * Snap(amHz) / Rate : 0;
            for (int i = 0; i < N; i++)
            {
                double g = amHz > 0 ? 1 - depth + depth * (0.5 + 0.5 * Math.Sin(am * i)) : 1;
                // src needs at least N samples.
                Data[i] += (float)(gain * g * src[i]);
            }
        }

        /// <summary>A struck tone: the fundamental and an inharmonic overtone, each decaying.</summary>
        public void Plink(int start, double hz, double decaySec, double amp)
        {
            // The note lasts eight time constants, by when the fundamental is down to about 0.03%.
            int n = (int)(decaySec * 8 * Rate);
            // The overtone at 2.76 times the pitch is inharmonic and decays about three times
            // faster.
            double w1 = TwoPi * hz / Rate, w2 = TwoPi * (hz * 2.76) / Rate;
            for (int j = 0; j < n; j++)
            {
                double s = j / (double)Rate;
                double v = Math.Sin(w1 * j) * Math.Exp(-s / decaySec)
                         + 0.3 * Math.Sin(w2 * j) * Math.Exp(-s / (decaySec * 0.35));
                Add(start + j, amp * v * Edge(j, n));
            }
        }

        /// <summary>A thud: a tone falling onto its pitch and dying away.</summary>
        public void Thump(int start, double hz, double amp, double durSec)
        {
            int n = (int)(durSec * Rate);
            double ph = 0;
            for (int j = 0; j < n; j++)
            {
                double s = j / (double)Rate;
                // The pitch starts at 2.2 × hz and settles with a 20 ms time constant. Phase is
                // accumulated because the pitch moves.
                double f = hz * (1 + 1.2 * Math.Exp(-s / 0.02));
                ph += TwoPi * f / Rate;
                double v = Math.Sin(ph) * Math.Exp(-s / 0.12);
                Add(start + j, amp * v * Edge(j, n));
            }
        }

        /// <summary>A glide from one pitch to another, with its second and third harmonics.</summary>
        public void Glide(int start, double f0, double f1, double seconds, double amp)
        {
            int n = (int)(seconds * Rate);
            double ph = 0;
            for (int j = 0; j < n; j++)
            {
                double u = (double)j / n;
                ph += TwoPi * (f0 + (f1 - f0) * u) / Rate;
                // Sine squared is zero at both ends, so Glide and Swell need no Edge.
                double env = Math.Sin(Math.PI * u); env *= env;     // back to silence
                double v = Math.Sin(ph) + 0.35 * Math.Sin(2 * ph) + 0.15 * Math.Sin(3 * ph);
                Add(start + j, amp * env * v);
            }
        }

        /// <summary>Noise through the given filter under a rising and falling envelope.</summary>
        public void Swell(int start, double seconds, double amp, Biquad filter, System.Random rng)
        {
            int n = (int)(seconds * Rate);
            filter.Reset();
            for (int j = 0; j < n; j++)
            {
                double u = (double)j / n;
                double env = Math.Sin(Math.PI * u); env *= env;
                double v = filter.Process((float)(rng.NextDouble() * 2 - 1));
                Add(start + j, amp * env * v);
            }
        }

        /// <summary>Filtered noise dying away.</summary>
        public void Click(int start, double seconds, double tauSec, double amp, Biquad filter, System.Random rng)
        {
            // The length is set by seconds, not tauSec. A long tau with a short length is cut off
            // by Edge.
            int n = (int)(seconds * Rate);
            filter.Reset();
            for (int j = 0; j < n; j++)
            {
                double t = j / (double)Rate;
                double v = filter.Process((float)(rng.NextDouble() * 2 - 1));
                Add(start + j, amp * Math.Exp(-t / tauSec) * v * Edge(j, n));
            }
        }

        /// <summary>Two tones sounding together.</summary>
        public void Beep(int start, double seconds, double f1, double f2, double amp)
        {
            int n = (int)(seconds * Rate);
            // Halving the sum keeps it within amp.
            double w1 = TwoPi * f1 / Rate, w2 = TwoPi * f2 / Rate;
            for (int j = 0; j < n; j++)
                Add(start + j, amp * 0.5 * (Math.Sin(w1 * j) + Math.Sin(w2 * j)) * Edge(j, n));
        }

        /// <summary>A metallic ring: four partials, each with its own decay.</summary>
        public void Clink(int start, double hz, double amp)
        {
            int n = (int)(0.4 * Rate);
            for (int j = 0; j < n; j++)
            {
                double t = j / (double)Rate;
                double v = Math.Sin(TwoPi * hz * 1 * t) * Math.Exp(-t / 0.12)
                         + 0.6 * Math.Sin(TwoPi * hz * 1.59 * t) * Math.Exp(-t / 0.08)
                         + 0.4 * Math.Sin(TwoPi * hz * 2.37 * t) * Math.Exp(-t / 0.05)
                         + 0.25 * Math.Sin(TwoPi * hz * 3.10 * t) * Math.Exp(-t / 0.03);
                Add(start + j, amp * v * Edge(j, n));
            }
        }

        /// <summary>
        /// Zero mean and a peak level - so two loops fade between without a step
        /// at either edge, and every layer sits at the level its design chose.
        /// </summary>
        public float[] Finish(float peak)
        {
            double sum = 0;
            for (int i = 0; i < N; i++) sum += Data[i];
            // The mean is taken over the whole loop and removed before the peak is measured.
            sum /= N;
            float max = 0;
            for (int i = 0; i < N; i++)
            {
                Data[i] = (float)(Data[i] - sum);
                max = Math.Max(max, Math.Abs(Data[i]));
            }
            // An all-zero buffer stays zero. Data itself is returned, so later writes to the
            // buffer change the returned array.
            if (max > 0) { float k = peak / max; for (int i = 0; i < N; i++) Data[i] *= k; }
            return Data;
        }

        /// <summary>A short fade in and out, so a note's end can land anywhere in the loop.</summary>
        private static double Edge(int j, int len)
        {
            // The rise is 1 ms (about 44 samples) and the fall 5 ms (about 220).
            double env = Math.Min(1, j / (0.001 * Rate));
            double tail = Math.Min(1, (len - j) / (0.005 * Rate));
            return env * tail;
        }
    }
}
