using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Slowed-down and backwards copies of a clip, made from its samples. Each returns null when the
/// clip's samples cannot be read (a streamed or compressed clip), and the caller keeps the clip as
/// it is.
/// </summary>
internal static class AudioStretch
{
    /// 2048 samples, about 46 ms at 44.1 kHz: Hann frames overlapping by half sum to 1.
    private const int Frame = 2048, Hop = Frame / 2;

    /// <summary>
    /// The clip <paramref name="by"/> times longer at the same pitch: windowed frames read
    /// Hop / by apart are overlap-added Hop apart. Null for a clip shorter than one frame.
    /// </summary>
    public static AudioClip Get(AudioClip clip, float by)
    {
        float[] x = Read(clip);
        if (x == null || by <= 0f || clip.samples < Frame) return null;
        int ch = clip.channels;
        int frames = (int)((clip.samples - Frame) * by / Hop) + 1;
        var y = new float[((frames - 1) * Hop + Frame) * ch];
        for (int k = 0; k < frames; k++)
        {
            // The read position is kept within the clip, so the last frame ends at its end.
            int from = Mathf.Min((int)(k * Hop / by), clip.samples - Frame), to = k * Hop;
            for (int i = 0; i < Frame; i++)
            {
                float w = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / Frame);
                for (int c = 0; c < ch; c++) y[(to + i) * ch + c] += x[(from + i) * ch + c] * w;
            }
        }
        return Make(clip.name + "_stretched", y, ch, clip.frequency);
    }

    /// <summary>The clip played backwards.</summary>
    public static AudioClip Reversed(AudioClip clip)
    {
        float[] x = Read(clip);
        if (x == null) return null;
        int ch = clip.channels, n = clip.samples;
        var y = new float[x.Length];
        // Frames are mirrored whole, so the channels keep their order within each frame.
        for (int i = 0; i < n; i++)
            for (int c = 0; c < ch; c++) y[i * ch + c] = x[(n - 1 - i) * ch + c];
        return Make(clip.name + "_reversed", y, ch, clip.frequency);
    }

    private static float[] Read(AudioClip clip)
    {
        if (clip == null || clip.samples == 0 || clip.channels == 0) return null;
        var x = new float[clip.samples * clip.channels];
        return clip.GetData(x, 0) ? x : null;
    }

    private static AudioClip Make(string name, float[] data, int channels, int frequency)
    {
        var c = AudioClip.Create(name, data.Length / channels, channels, frequency, false);
        c.SetData(data, 0);
        return c;
    }
}
