/*
 * Registers one feature material whose texture is decoded from a PNG embedded in the assembly. The
 * factory lambda caches its result in sun, so loading runs at most once.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    // Embedded painting image registered as a feature material.
    internal static class PaintingTextures
    {
        public const string SunKey = "feat_painting_sun";

        private static Texture2D sun;

        public static void Register()
        {
            MaterialLibrary.Register(SunKey, () =>
                sun ??= Load("sun_painting.png", "BR_painting_sun"), 0.15f);
        }

        private static Texture2D Load(string resource, string name)
        {
            // 2x2 placeholder, resized by LoadImage
            var t = TextureFactory.NewTex(2, 2, name, false);
            // Clamp keeps the image edges from wrapping into each other.
            t.wrapMode = TextureWrapMode.Clamp;
            using (var s = typeof(PaintingTextures).Assembly
                .GetManifestResourceStream(resource))
            {
                // A missing resource returns the bare 2x2 texture, which ??= then caches, so the
                // lookup is never retried.
                if (s == null) { Plugin.Log.LogWarning("[Painting] missing embedded " + resource); return t; }
                var buf = new byte[s.Length];
                int r = 0;
                while (r < buf.Length) r += s.Read(buf, r, buf.Length - r);
                // On success LoadImage resizes the texture, and markNonReadable false keeps its
                // pixels readable; on failure the 2x2 texture is still returned.
                if (!ImageConversion.LoadImage(t, buf, markNonReadable: false))
                    Plugin.Log.LogWarning("[Painting] could not decode " + resource);
            }
            return Plugin.Keep(t);
        }
    }
}
