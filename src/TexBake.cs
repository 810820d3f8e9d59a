using System;
using System.Threading.Tasks;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class TexBake
    {
        // Bakes a w x h texture by evaluating shade(x, y, u, v) for every pixel.
        internal static Texture2D Bake(string name, int w, int h, Shade shade)
        {
            Texture2D t = TextureFactory.NewTex(w, h, name, false);
            Color32[] px = new Color32[w * h];
            // Rows write disjoint slices of px, but shade may run on worker threads. It must be
            // thread-safe and avoid main-thread-only Unity calls.
            Rows(h, y =>
            {
                // Sampling is at pixel centres: with w = 4, u is 0.125, 0.375, 0.625 and 0.875.
                float v = (y + 0.5f) / h; int yw = y * w;
                for (int x = 0; x < w; x++) px[yw + x] = TextureFactory.ToC32(shade(x, y, (x + 0.5f) / w, v));
            });
            t.SetPixels32(px);
            // The second true makes the texture unreadable afterwards, so GetPixels on it will
            // fail.
            t.Apply(true, true);
            return t;
        }

        // Runs row(0..h-1) across the cores; small textures stay serial (thread spin-up costs more than it saves).
        internal static void Rows(int h, Action<int> row)
        {
            if (h < 64 || Environment.ProcessorCount < 2)
            {
                for (int y = 0; y < h; y++) row(y);
                return;
            }
            Parallel.For(0, h, row);
        }

        // Like Rows, but stays serial when the extra-parallelism config option is switched off.
        internal static void RowsX(int h, Action<int> row)
        {
            // A null config entry counts as switched on.
            if (Plugin.CfgTexParallelExtra != null && !Plugin.CfgTexParallelExtra.Value) { for (int y = 0; y < h; y++) row(y); return; }
            Rows(h, row);
        }

        /// <summary>
        /// The result is always in [0, 1), e.g. Frac(-0.25) = 0.75.
        /// </summary>
        internal static float Frac(float x) { return x - Mathf.Floor(x); }
        internal static Color Scale(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }
        internal static Color Mix(Color a, Color b, float t) { return Color.Lerp(a, b, Mathf.Clamp01(t)); }
        internal static float Hash(int x, int y, int seed) { return TextureFactory.Hash(x, y, seed); }
        /// <summary>
        /// True inside a band of half-width w around the rectangle's edges. For u0 = 0.2 and w =
        /// 0.01, that covers u from 0.19 to 0.21.
        /// </summary>
        internal static bool RectOutline(float u, float v, float u0, float u1, float v0, float v1, float w)
        {
            return (u >= u0 - w && u <= u1 + w && v >= v0 - w && v <= v1 + w) && !(u > u0 + w && u < u1 - w && v > v0 + w && v < v1 - w);
        }

        internal delegate Color Shade(int x, int y, float u, float v);
    }
}
