/*
 * Supplies one painting material whose texture is decoded from an embedded PNG the first time the
 * library calls the factory, then cached in sun. If the resource is missing or will not decode, a
 * warning is logged and the 2x2 texture made up front comes back instead.
 */
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Wall-painting artwork, loaded from an embedded image.</summary>
internal static class PaintingTextures
{
    public const string SunKey = "feat_painting_sun";
    private static Texture2D sun;

    public static void Register()
    {
        MaterialLibrary.Register(SunKey, () => sun ??= Load("sun_painting.png", "BR_painting_sun"), smoothness: 0.15f);
    }

    private static Texture2D Load(string resource, string name)
    {
        var t = TextureFactory.NewTex(2, 2, name);
        t.wrapMode = TextureWrapMode.Repeat;
        using (var st = typeof(PaintingTextures).Assembly.GetManifestResourceStream(resource))
        {
            if (st == null) { Plugin.Log.LogWarning($"[Painting] missing embedded {resource}"); return t; }
            var bytes = new byte[st.Length];
            // Read may return fewer bytes than asked for, so it loops until the buffer is full.
            int r = 0; while (r < bytes.Length) r += st.Read(bytes, r, bytes.Length - r);
            if (!ImageConversion.LoadImage(t, bytes)) Plugin.Log.LogWarning($"[Painting] could not decode {resource}");
        }
        return Plugin.Keep(t);
    }
}
