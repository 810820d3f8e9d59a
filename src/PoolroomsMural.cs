/*
 * Supplies the beach mural material: its texture is decoded from an embedded JPEG on first use and
 * cached in tex, and Aspect is published as a constant for callers. If the resource is missing or
 * will not decode, a warning is logged and the 2x2 starting texture stands in.
 */
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Beach mural artwork, loaded from an embedded image.</summary>
internal static class PoolroomsMural
{
    public const string Key = "pr_mural";
    public const float Aspect = 3.2210526f;
    private const string Resource = "beach_mural.jpg";
    private static Texture2D tex;

    public static void Register()
    {
        MaterialLibrary.Register(Key, () => tex ??= Load(), smoothness: 0.3f);
    }

    private static Texture2D Load()
    {
        var t = TextureFactory.NewTex(2, 2, "BR_pr_mural");
        t.wrapMode = TextureWrapMode.Repeat;
        using (var st = typeof(PoolroomsMural).Assembly.GetManifestResourceStream(Resource))
        {
            if (st == null) { Plugin.Log.LogWarning($"[Poolrooms] missing embedded {Resource}"); return Plugin.Keep(t); }
            var bytes = new byte[st.Length];
            // Read may return fewer bytes than requested, so it loops until the whole stream
            // length has been copied.
            int r = 0; while (r < bytes.Length) r += st.Read(bytes, r, bytes.Length - r);
            if (!ImageConversion.LoadImage(t, bytes)) Plugin.Log.LogWarning($"[Poolrooms] could not decode {Resource}");
        }
        return Plugin.Keep(t);
    }
}
