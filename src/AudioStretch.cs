using System;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Stretched and reversed copies of a clip, made from its samples. Null where the samples
    /// can't be read (a clip not loaded, or one that streams), so callers keep the plain clip.
    /// </summary>
    internal static class AudioStretch
    {
        /// <summary>
        /// The clip played <paramref name="by"/> times as long at the same pitch.
        /// </summary>
        internal static AudioClip Get(AudioClip clip, float by)
        {
            float[] src = Samples(clip);
            return src == null ? null : Make(clip, "stretched", Stretch(src, clip.channels, clip.frequency, by, 0));
        }

        internal static AudioClip Reversed(AudioClip clip)
        {
            float[] src = Samples(clip);
            return src == null ? null : Make(clip, "reversed", Reverse(src, clip.channels));
        }

        /// <summary>
        /// samples counts frames per channel, so the interleaved buffer needs samples × channels
        /// floats.
        /// </summary>
        private static float[] Samples(AudioClip clip)
        {
            if (clip == null) return null;
            if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
            float[] d = new float[clip.samples * clip.channels];
            return clip.loadState == AudioDataLoadState.Loaded && clip.GetData(d, 0) ? d : null;
        }

        private static AudioClip Make(AudioClip from, string tag, float[] data)
        {
            AudioClip c = AudioClip.Create(from.name + "_" + tag, data.Length / from.channels, from.channels, from.frequency, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// Reverses frame order but keeps channel order inside each frame, so left and right aren't
        /// swapped.
        /// </summary>
        internal static float[] Reverse(float[] src, int ch)
        {
            int frames = src.Length / ch;
            float[] d = new float[src.Length];
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < ch; c++)
                    d[i * ch + c] = src[(frames - 1 - i) * ch + c];
            return d;
        }

        /// <summary>
        /// Overlap-add time stretch: Hann-windowed grains are read advance frames apart and written
        /// hop frames apart. At 44.1 kHz, grain = 2048 (44100 / 22 = 2004, next power of two) and
        /// hop = 512. Factor 1.5 reads every 341.3 frames, making the clip 1.5× longer at the same
        /// pitch.
        /// </summary>
        internal static float[] Stretch(float[] src, int ch, int rate, float factor, int seed)
        {
            int frames = src.Length / ch;
            int grain = Mathf.Max(256, Mathf.NextPowerOfTwo(rate / 22));
            int hop = grain / 4;
            float advance = hop / factor;
            int outFrames = Mathf.CeilToInt(frames * factor) + grain;
            float[] outData = new float[outFrames * ch];
            float[] weight = new float[outFrames];
            float[] window = new float[grain];
            for (int i = 0; i < grain; i++) window[i] = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / (grain - 1));
            System.Random rnd = new System.Random(seed);
            for (int k = 0; ; k++)
            {
                int outStart = k * hop;
                // Every grain after the first is read from up to grain/10 frames off, breaking up
                // the regular grain spacing.
                int srcStart = Mathf.RoundToInt(k * advance) + (k > 0 ? rnd.Next(-grain / 10, grain / 10) : 0);
                // Keeps the read inside the source. A source shorter than one grain reads from 0.
                srcStart = Mathf.Clamp(srcStart, 0, Mathf.Max(0, frames - grain));
                // The stop test uses the unjittered position. A source shorter than one grain
                // writes no grain and comes out as one silent frame.
                if (outStart + grain > outFrames || k * advance + grain > frames) break;
                for (int i = 0; i < grain; i++)
                {
                    float w = window[i];
                    int o = (outStart + i) * ch, s = (srcStart + i) * ch;
                    for (int c = 0; c < ch; c++) outData[o + c] += src[s + c] * w;
                    weight[outStart + i] += w;
                }
            }
            int last = 0;
            for (int i = 0; i < outFrames; i++)
            {
                if (weight[i] > 0.001f)
                {
                    // With hop = grain/4 the windows overlap to a sum of about 2, which this
                    // divides out. Thinner edges, with a sum under 1, are left as they are rather
                    // than boosted.
                    float inv = 1f / Mathf.Max(weight[i], 1f);
                    for (int c = 0; c < ch; c++) outData[i * ch + c] *= inv;
                    // last ends up as the last frame any grain reached, so the padding after it is
                    // dropped.
                    last = i;
                }
            }
            int n = last + 1;
            // 10 ms fade-out at the end (441 frames at 44.1 kHz), or the whole clip if it is
            // shorter.
            int fade = Mathf.Min(n, rate / 100);
            float[] trimmed = new float[n * ch];
            Array.Copy(outData, trimmed, trimmed.Length);
            for (int i = n - fade; i < n; i++)
            {
                float f = (float)(n - i) / fade;
                for (int c = 0; c < ch; c++) trimmed[i * ch + c] *= f;
            }
            return trimmed;
        }
    }
}
