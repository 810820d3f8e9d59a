using System.IO;
using UnityEngine;

namespace BackroomsLevel0
{
    // Maple wood-veneer grain pattern, loaded from the mod's embedded resources and sampled as a luminance
    // map tiled every 1.5 m.
    internal static class Veneer
    {
        private const float TileMetres = 1.5f;
        private static float[] lum;                       // luminance of the grain tile, relative to its mean (around 0)
        private static int w, h;
        // Loads the embedded maple veneer PNG once and caches its luminance relative to the mean.
        internal static void Load()
        {
            // Any completed load, including the missing-resource fallback, is never retried.
            if (lum != null) return;
            // This is a placeholder size; LoadImage resizes the texture to the PNG.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            using (Stream s = typeof(Veneer).Assembly.GetManifestResourceStream("maple_veneer.png"))
            {
                // The one-element array makes At return 0 everywhere.
                if (s == null) { Plugin.Log.LogWarning("[Veneer] missing embedded maple_veneer.png"); lum = new float[1]; w = h = 1; return; }
                // Read may return fewer bytes than asked, hence the loop.
                byte[] b = new byte[s.Length]; int o = 0; while (o < b.Length) o += s.Read(b, o, b.Length - o);
                ImageConversion.LoadImage(t, b, false);
            }
            w = t.width; h = t.height;
            Color32[] px = t.GetPixels32();
            lum = new float[px.Length];
            double sum = 0;
            for (int i = 0; i < px.Length; i++) { lum[i] = 0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b; sum += lum[i]; }
            float mean = (float)(sum / px.Length);
            // Example: luminance 150 with a mean of 120 gives 0.25. Max(1, mean) guards an
            // all-black image.
            for (int i = 0; i < lum.Length; i++) lum[i] = lum[i] / Mathf.Max(1f, mean) - 1f;
            // The pixels are copied out already, so the texture isn't needed.
            Object.Destroy(t);
        }

        // Samples the tiled grain at a position in metres (bilinear).
        // Positive = light grain, negative = dark grain (callers scale by their own strength).
        internal static float At(float x, float y)
        {
            // Returns 0 before Load, and for tiles under four texels.
            if (lum == null || lum.Length < 4) return 0f;
            // One tile spans 1.5 m. At w = 512, x = 0.75 m maps to u = 256.
            float u = x / TileMetres * w, v = y / TileMetres * h;
            int x0 = Mathf.FloorToInt(u), y0 = Mathf.FloorToInt(v);
            float fx = u - x0, fy = v - y0;
            float a = L(x0, y0), b = L(x0 + 1, y0), c = L(x0, y0 + 1), d = L(x0 + 1, y0 + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        // Wrapped texel lookup.
        private static float L(int x, int y)
        {
            // C# % keeps the sign, so negatives are shifted back into range.
            x %= w; if (x < 0) x += w;
            y %= h; if (y < 0) y += h;
            return lum[y * w + x];
        }
    }
}
