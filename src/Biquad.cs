/*
 * Biquad filters with RBJ-style coefficients and a damped feedback comb, each able to run a whole
 * loop circularly. Both first pass over a warm-up span taken from the end of the input and discard
 * it, so the recursive state at sample 0 matches the loop's own tail. Process keeps per-sample
 * state across calls, so separate signals need Reset in between; ProcessCircular does this itself.
 */
using System;

namespace BackroomsLevel0;

/// <summary>Direct-form I biquad, RBJ cookbook (low/high pass, band pass), plus a circular-padded 2 s
/// warm-up so the first loop sample sees the second-order state of sample -1.</summary>
internal sealed class Biquad
{
    private readonly double b0, b1, b2, a1, a2;
    private double x1, x2, y1, y2;

    private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        // Every coefficient is divided by a0 here, so Process needs no division and a0 is not
        // stored.
        this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0; this.a1 = a1 / a0; this.a2 = a2 / a0;
    }

    public static Biquad LowPass(double hz, double q)
    {
        // Angular frequency per sample, e.g. 180 Hz gives 2π·180/44100 ≈ 0.0256 rad.
        var w = 2 * Math.PI * hz / LoopBuffer.Rate;
        var c = Math.Cos(w);
        var alpha = Math.Sin(w) / (2 * q);
        return new Biquad((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + alpha, -2 * c, 1 - alpha);
    }

    public static Biquad HighPass(double hz, double q)
    {
        var w = 2 * Math.PI * hz / LoopBuffer.Rate;
        var c = Math.Cos(w);
        var alpha = Math.Sin(w) / (2 * q);
        return new Biquad((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + alpha, -2 * c, 1 - alpha);
    }

    public static Biquad BandPass(double hz, double q)
    {
        var w = 2 * Math.PI * hz / LoopBuffer.Rate;
        var c = Math.Cos(w);
        var alpha = Math.Sin(w) / (2 * q);
        // b0 = alpha with b1 = 0 gives a band pass whose peak gain is 1 at the centre frequency.
        return new Biquad(alpha, 0, -alpha, 1 + alpha, -2 * c, 1 - alpha);
    }

    public void Reset() => x1 = x2 = y1 = y2 = 0;

    public float Process(float x)
    {
        var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
        x2 = x1; x1 = x; y2 = y1; y1 = y;
        return (float)y;
    }

    /// <summary>Process a full circular signal, discarding <paramref name="warm"/> samples so state at loop start is consistent.</summary>
    public float[] ProcessCircular(float[] input, int warm = LoopBuffer.Warmup)
    {
        var n = input.Length;
        var output = new float[n];
        Reset();
        for (var i = -warm; i < n; i++)
        {
            // Negative indices wrap to the end, e.g. n = 529200 (12 s) and i = -88200 reads
            // input[441000].
            var x = input[i < 0 ? i + n : i];
            var y = Process(x);
            // Outputs from the warm-up pass only settle the state and are dropped.
            if (i >= 0) output[i] = y;
        }
        return output;
    }
}

/// <summary>Feedback comb with one-pole damping inside the loop, processed circularly.</summary>
internal sealed class FeedbackComb
{
    private readonly int delay;
    private readonly double g;
    private readonly double damp;

    public FeedbackComb(int delaySamples, double feedback, double damping)
    {
        delay = delaySamples; g = feedback; damp = damping;
    }

    public float[] ProcessCircular(float[] input, int warm = LoopBuffer.Warmup)
    {
        var n = input.Length;
        var output = new float[n];
        // The ring starts zeroed; the warm-up fills it from the loop's tail.
        var buf = new double[delay];
        var idx = 0;
        var lp = 0.0;
        for (var i = -warm; i < n; i++)
        {
            var x = input[i < 0 ? i + n : i];
            var y = buf[idx];
            // One-pole low pass on the delayed value; damping 1 passes it unchanged.
            lp += damp * (y - lp);
            var v = x + g * lp;
            buf[idx] = v;
            if (++idx == delay) idx = 0;
            if (i >= 0) output[i] = (float)v;
        }
        return output;
    }
}
