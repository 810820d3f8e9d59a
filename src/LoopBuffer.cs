using System;
using System.Collections.Generic;

namespace BackroomsLevel0;

/// <summary>
/// A seamlessly loopable mono buffer:
/// 1) every periodic component runs at an integer cycle count over the buffer (no seam);
/// 2) warmup is 2 s (88200 samples) on circular-padded copies for per-sample IIR filters.
/// </summary>
internal sealed class LoopBuffer
{
    /// <summary>
    /// Sample rate shared by every renderer here and by the Biquad coefficient maths; changing it
    /// changes every pitch and time constant.
    /// </summary>
    public const int Rate = 44100;
    public const int Warmup = 88200; // 2 s, so IIR state at t=0 is self-consistent
    private const double TwoPi = Math.PI * 2;

    public readonly int N;
    public readonly double Seconds;
    public readonly float[] Data;

    public LoopBuffer(double seconds)
    {
        // N is rounded first and Seconds is recomputed from it, so Snap works on the exact buffer
        // length. For example, 12 s gives N = 529200.
        N = (int)Math.Round(seconds * Rate);
        Seconds = N / (double)Rate;
        Data = new float[N];
    }

    /// <summary>Snap a frequency to the nearest integer cycles per buffer, so sin() does not jump at the seam.</summary>
    public double Snap(double hz) => Math.Max(1, Math.Round(hz * Seconds)) / Seconds;

    public float[] Noise(Random rng)
    {
        var n = new float[N];
        // Uniform white noise in [-1, 1). Each call draws N values, which moves rng on for
        // everything drawn after it.
        for (var i = 0; i < N; i++) n[i] = (float)(rng.NextDouble() * 2 - 1);
        return n;
    }

    /// <summary>Poisson event starts as sample indices, all falling within [0, Seconds).</summary>
    public int[] PoissonStarts(Random rng, double meanSec)
    {
        var list = new List<int>();
        var t = 0.0;
        while (true)
        {
            // exponential waits with a 0.25*mean floor
            var dt = -meanSec * Math.Log(1 - rng.NextDouble());
            // The floor keeps events at least 0.25*mean apart; a 0.5 s mean gives a 0.125 s
            // minimum gap. Because t always grows, the loop ends, provided meanSec > 0.
            t += Math.Max(0.25 * meanSec, dt);
            if (t >= Seconds) break;
            // t < Seconds = N/Rate, so the truncated index is always below N.
            list.Add((int)(t * Rate));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns a value in [0, n).
    /// </summary>
    public static int RandomIndex(Random rng, int n) => (int)(rng.NextDouble() * n);
    public static double Range(Random rng, double a, double b) => a + (b - a) * rng.NextDouble();
    /// <summary>
    /// Log-uniform between a and b, so each octave is equally likely. a and b must be non-zero and
    /// share a sign; 100..1000 has its median at about 316.
    /// </summary>
    public static double LogRange(Random rng, double a, double b) => a * Math.Pow(b / a, rng.NextDouble());

    public void Add(int index, double v)
    {
        // Wraps indices into the ring, so an event tail that runs past the end continues at the
        // start and the loop stays seamless. C# % keeps the sign, so negative indices are fixed up
        // next.
        index %= N;
        if (index < 0) index += N;
        Data[index] += (float)v;
    }

    // ---- renderers, ring-aware ----

    public void Tone(double hz, double amp, double phase = 0, double amHz = 0, double depth = 0)
    {
        // Snapped, so sample N continues the phase of sample 0.
        var w = TwoPi * Snap(hz) / Rate;
        var wa = amHz > 0 ? TwoPi * Snap(amHz) / Rate : 0.0;
        for (var i = 0; i < N; i++)
        {
            // The gain swings between 1-depth and 1; depth 0.4 gives 0.6..1. The AM rate is
            // snapped too, so the envelope also meets itself at the seam.
            var am = amHz > 0 ? 1 - depth + depth * (0.5 + 0.5 * Math.Sin(wa * i)) : 1.0;
            Data[i] += (float)(amp * am * Math.Sin(w * i + phase));
        }
    }

    public void Mix(float[] src, double gain, double amHz = 0, double depth = 0)
    {
        // src must hold at least N samples. Only its first N are read.
        var wa = amHz > 0 ? TwoPi * Snap(amHz) / Rate : 0.0;
        for (var i = 0; i < N; i++)
        {
            var am = amHz > 0 ? 1 - depth + depth * (0.5 + 0.5 * Math.Sin(wa * i)) : 1.0;
            Data[i] += (float)(gain * am * src[i]);
        }
    }

    /// <summary>Plucked-string / glass droplet.</summary>
    public void Plink(int start, double hz, double decaySec, double amp)
    {
        // The event runs for 8 decay constants; by the end exp(-8) ≈ 0.0003, so almost nothing is
        // cut off.
        var len = (int)(decaySec * 8 * Rate);
        var w1 = TwoPi * hz / Rate;
        var w2 = TwoPi * hz * 2.76 / Rate; // high partial, faster decay
        for (var j = 0; j < len; j++)
        {
            var t = j / (double)Rate;
            var v = Math.Sin(w1 * j) * Math.Exp(-t / decaySec) + 0.3 * Math.Sin(w2 * j) * Math.Exp(-t / (decaySec * 0.35));
            Add(start + j, amp * v * Edge(j, len));
        }
    }

    /// <summary>Low knock with a downward pitch sweep.</summary>
    public void Thump(int start, double hz, double amp, double durSec)
    {
        var len = (int)(durSec * Rate);
        double phase = 0;
        for (var j = 0; j < len; j++)
        {
            var t = j / (double)Rate;
            // Pitch starts at 2.2×hz and falls to hz with a 20 ms time constant. Phase is
            // accumulated, not computed as f*t, so the sweep stays continuous.
            var f = hz * (1 + 1.2 * Math.Exp(-t / 0.02));
            phase += TwoPi * f / Rate;
            // 120 ms amplitude decay, independent of durSec. A short durSec cuts this decay off,
            // and Edge softens the cut.
            var v = Math.Sin(phase) * Math.Exp(-t / 0.12);
            Add(start + j, amp * v * Edge(j, len));
        }
    }

    public void Glide(int start, double f0, double f1, double seconds, double amp)
    {
        var len = (int)(seconds * Rate);
        double phase = 0;
        for (var j = 0; j < len; j++)
        {
            var u = j / (double)len;
            phase += TwoPi * (f0 + (f1 - f0) * u) / Rate;
            // sin² is zero at both ends of the event, so no Edge ramp is needed here.
            var env = Math.Sin(Math.PI * u);
            env *= env;
            var s = Math.Sin(phase) + 0.35 * Math.Sin(2 * phase) + 0.15 * Math.Sin(3 * phase);
            Add(start + j, amp * env * s);
        }
    }

    /// <summary>Filtered-noise swell with a sin² envelope. Filter state is reset at the event.</summary>
    public void Swell(int start, double seconds, double amp, Biquad filter, Random rng)
    {
        var len = (int)(seconds * Rate);
        // Reset makes each event independent of earlier use of the same Biquad. The filter is not
        // warmed up, so its start-up transient falls under the zero of the envelope.
        filter.Reset();
        for (var j = 0; j < len; j++)
        {
            var u = j / (double)len;
            var env = Math.Sin(Math.PI * u);
            env *= env;
            // Draws from the shared rng, so the order of calls decides every later random choice
            // in the bed.
            var v = filter.Process((float)(rng.NextDouble() * 2 - 1));
            Add(start + j, amp * env * v);
        }
    }

    /// <summary>Short metallic click (latch, switch).</summary>
    public void Click(int start, double seconds, double tauSec, double amp, Biquad filter, Random rng)
    {
        var len = (int)(seconds * Rate);
        filter.Reset();
        for (var j = 0; j < len; j++)
        {
            var t = j / (double)Rate;
            var v = filter.Process((float)(rng.NextDouble() * 2 - 1));
            Add(start + j, amp * Math.Exp(-t / tauSec) * v * Edge(j, len));
        }
    }

    public void Beep(int start, double seconds, double f1, double f2, double amp)
    {
        var len = (int)(seconds * Rate);
        var w1 = TwoPi * f1 / Rate;
        var w2 = TwoPi * f2 / Rate;
        for (var j = 0; j < len; j++)
        {
            var v = 0.5 * (Math.Sin(w1 * j) + Math.Sin(w2 * j));
            Add(start + j, amp * v * Edge(j, len));
        }
    }

    /// <summary>Metallic clink: a cluster of decaying inharmonic partials (ratio 1.0/1.59/2.37/3.1)
    /// with per-partial decay.</summary>
    public void Clink(int start, double hz, double amp)
    {
        // Fixed 0.4 s length: about 3.3 time constants of the slowest (0.12 s) partial.
        var len = (int)(0.4 * Rate);
        for (var j = 0; j < len; j++)
        {
            var t = j / (double)Rate;
            var v = Math.Sin(TwoPi * hz * 1.0 * t) * Math.Exp(-t / 0.12)
                  + 0.6 * Math.Sin(TwoPi * hz * 1.59 * t) * Math.Exp(-t / 0.08)
                  + 0.4 * Math.Sin(TwoPi * hz * 2.37 * t) * Math.Exp(-t / 0.05)
                  + 0.25 * Math.Sin(TwoPi * hz * 3.1 * t) * Math.Exp(-t / 0.03);
            Add(start + j, amp * v * Edge(j, len));
        }
    }

    /// <summary>Remove DC on the whole ring and normalise the loudest sample to <paramref name="peak"/>.</summary>
    public float[] Finish(float peak)
    {
        var sum = 0.0;
        for (var i = 0; i < N; i++) sum += Data[i];
        // Mean over the whole ring, so removing it keeps the seam intact.
        sum /= N;
        var mx = 0f;
        for (var i = 0; i < N; i++)
        {
            Data[i] = (float)(Data[i] - sum);
            mx = Math.Max(mx, Math.Abs(Data[i]));
        }
        // An all-silent buffer is left at zero, avoiding a divide by zero.
        if (mx > 0f)
        {
            var k = peak / mx;
            for (var i = 0; i < N; i++) Data[i] *= k;
        }
        // Returns Data itself, not a copy; later writes to this buffer change the returned array.
        return Data;
    }

    private static double Edge(int j, int len)
    {
        // 1 ms attack, 5 ms release: soft-start/stop so nothing clicks if a source stops mid-buffer
        var a = Math.Min(1.0, j / 44.1);
        var r = Math.Min(1.0, (len - j) / 220.5);
        return a * r;
    }
}
