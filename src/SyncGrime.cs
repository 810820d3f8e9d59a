using UnityEngine;
using Color = UnityEngine.Color;

namespace BackroomsLevel0
{
    // Wear, dirt and grime for the "Sync Test" map. The mask map packs mask.r = metallic, mask.g = ambient
    // occlusion, mask.a = smoothness, driven by source luminance relative to the image mean: bright patches
    // read as worn and reflective, dark gaps read as dull and occluded.
    internal static class SyncGrime
    {
        /// <summary>
        /// Nothing is loaded here: each spec gets lazy getters, and textures are built on the first
        /// call to a getter.
        /// </summary>
        internal static void Apply()
        {
            // Patch the shared concrete spec with a derived normal map and a grime mask.
            MaterialSpec conc = MaterialLibrary.Spec("async_concrete");
            if (conc != null)
            {
                Texture2D cn = null, cm = null;
                // The closure caches the derived map in cn, so it is built once. conc.Texture() is
                // read when the getter first runs, not now.
                conc.NormalMap = () => cn ?? (cn = NormalFrom(conc.Texture(), 2.2f, "BR_async_concrete_n"));
                conc.MaskMap = () => cm ?? (cm = Mask(conc.Texture(), null, 0.1f, 0f, "BR_async_concrete_mask"));
            }

            Set("async_floor", "sync_floor.png", "sync_floor_n.png", null, 0.24f, 0f, Vector2.one, 0f);
            Set("sync_cmu", "sync_block.png", "sync_block_n.png", null, 0.12f, 0f, Vector2.one * 0.32f, 0f);

            // The second tuple value is passed to Set as smooth. The third is passed as metal.
            foreach ((string key, float roughness, float metal) in new (string, float, float)[] { ("async_cabinet", 0.4f, 0.25f), ("async_cabinet_dark", 0.42f, 0.25f), ("sync_switchgear", 0.38f, 0.2f) })
            {
                MaterialSpec spec = MaterialLibrary.Spec(key);
                if (spec == null) continue;
                // The tint has to be read before Set, because Set resets it to white for these
                // keys.
                Color laid = spec.Tint;
                Set(key, "sync_steel.png", "sync_steel_n.png", "sync_steel_r.png", roughness, metal, Vector2.one * 0.35f, 0f);
                // Each channel is brightened ×1.7 and capped at 1.6. For example, 0.5 becomes 0.85
                // and 1.0 becomes 1.6. Alpha comes out as 1.
                spec.Tint = new Color(Mathf.Min(1.6f, laid.r * 1.7f), Mathf.Min(1.6f, laid.g * 1.7f), Mathf.Min(1.6f, laid.b * 1.7f));
                // Set writes metal only into the mask's red channel, so the spec's own Metallic is
                // set here.
                spec.Metallic = metal;
            }

            // PR announcement cabinets are clean and white.
            if (MaterialLibrary.Spec("pr_locker") != null)
            {
                // Set resets Tint to white, so the clean white tint below must come after this
                // call.
                Set("pr_locker", "sync_steel.png", "sync_steel_n.png", "sync_steel_r.png", 0.42f, 0.3f, Vector2.one * 0.5f, 0f);
                MaterialSpec pr = MaterialLibrary.Spec("pr_locker");
                pr.Tint = new Color(0.9f, 0.93f, 0.96f);
                pr.Metallic = 0.3f;
            }


            Set("sync_blastdoor", "sync_steel.png", "sync_steel_n.png", "sync_steel_r.png", 0.45f, 0.35f, new Vector2(1f, 1.78f), 0f);
        }

        // Points a material spec at a lazily loaded albedo, normal map (loaded, or derived from the albedo when
        // `deriveNormal` > 0) and grime mask (using the roughness texture when `rough` is given).
        private static void Set(string key, string albedo, string normal, string rough, float smooth, float metal, Vector2 tiling, float deriveNormal)
        {
            MaterialSpec spec = MaterialLibrary.Spec(key);
            if (spec == null) return;
            Texture2D baseTex = null;
            // baseTex is shared by the Texture, NormalMap and MaskMap getters, so the albedo loads
            // once whichever runs first.
            spec.Texture = () => baseTex ?? (baseTex = ModelLibrary.Image(albedo, "BR_" + key + "_grime", false));
            spec.Tiling = tiling;
            if (key == "sync_blastdoor")
                spec.Tint = new Color(0.78f, 0.83f, 0.88f);   // the blast door stays cool-tinted
            else if (key == "async_floor")
                spec.Tint = new Color(1.2f, 1.27f, 1.36f);    // a small brightness lift so the floor stays legible
            else spec.Tint = Color.white;
            Texture2D n = null, m = null;
            // A supplied normal file takes precedence over deriveNormal.
            if (normal != null) spec.NormalMap = () => n ?? (n = ModelLibrary.Image(normal, "BR_" + key + "_n", true));
            else if (deriveNormal > 0f) spec.NormalMap = () => n ?? (n = NormalFrom(baseTex ?? (baseTex = ModelLibrary.Image(albedo, "BR_" + key + "_grime", false)), deriveNormal, "BR_" + key + "_n"));
            spec.MaskMap = () => m ?? (m = Mask(baseTex ?? (baseTex = ModelLibrary.Image(albedo, "BR_" + key + "_grime", false)), rough != null ? ModelLibrary.Image(rough, "BR_" + key + "_r", true) : null, smooth, metal, "BR_" + key + "_mask"));
        }

        // Normalised luminance (0..255 -> 0..1) of every pixel, plus the image mean.
        private static float[] Lum(Texture2D t, out float mean)
        {
            Color32[] px = t.GetPixels32();
            float[] l = new float[px.Length];
            double sum = 0;
            // These are the Rec. 601 luma weights.
            for (int i = 0; i < px.Length; i++) { l[i] = (0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b) / 255f; sum += l[i]; }
            // Max(1, …) keeps an empty pixel array from dividing by zero. The mean is then 0.
            mean = (float)(sum / Mathf.Max(1, px.Length));
            return l;
        }

        // mask.r metallic, mask.g AO, mask.a smoothness from luminance relative to the albedo mean. When a
        // roughness texture of the same size is supplied, smoothness is derived from it instead.
        private static Texture2D Mask(Texture2D albedo, Texture2D rough, float smooth, float metal, string name)
        {
            int w = albedo.width, h = albedo.height;
            float mean;
            float[] lum = Lum(albedo, out mean);
            // If the roughness size differs from the albedo, smoothness falls back to the
            // luminance path.
            Color32[] rp = rough != null && rough.width == w && rough.height == h ? rough.GetPixels32() : null;
            Color32[] px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                // The 0.01 floor guards an all-black albedo. Example: lum 0.3 with mean 0.5 gives
                // k = 0.6.
                float k = Mathf.Clamp(lum[i] / Mathf.Max(0.01f, mean), 0.4f, 1.6f);   // >1 bright (worn), <1 dark (grimed)
                // With a roughness map at smooth 0.45, r = 51 gives 0.8 × 0.8 = 0.64. Without one,
                // smooth 0.24 spans 0.132 (k 0.4) to 0.276 (k 1.6).
                float sm = rp != null ? (1f - rp[i].r / 255f) * (smooth / 0.45f) * 0.8f : smooth * Mathf.Lerp(0.55f, 1.15f, Mathf.InverseLerp(0.4f, 1.6f, k));
                // Pixels below half the mean get AO 0.78, and those at or above the mean get 1.
                float ao = Mathf.Lerp(0.78f, 1f, Mathf.InverseLerp(0.5f, 1f, k));
                px[i] = new Color32((byte)(metal * 255f), (byte)(ao * 255f), 0, (byte)(Mathf.Clamp01(sm) * 255f));
            }
            // Apply(true, false) builds mipmaps and leaves the texture readable.
            Texture2D m = TextureFactory.NewTex(w, h, name, true); m.SetPixels32(px); m.Apply(true, false);
            return Plugin.Keep(m);
        }

        // Tangent-space normal map derived from the albedo's luminance (a smoothed central-difference).
        // strength scales the height-to-tilt.
        private static Texture2D NormalFrom(Texture2D albedo, float strength, string name)
        {
            int w = albedo.width, h = albedo.height;
            float[] lum = Lum(albedo, out _);
            float[] s = new float[lum.Length];
            // Indices wrap at the edges, so the result tiles without a seam.
            for (int y = 0; y < h; y++)                 // 3x3 box smooth to take the pixel-level noise out first
                for (int x = 0; x < w; x++)
                {
                    float acc = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            acc += lum[((y + dy + h) % h) * w + ((x + dx + w) % w)];
                    s[y * w + x] = acc / 9f;
                }
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = s[y * w + ((x + 1) % w)] - s[y * w + ((x - 1 + w) % w)];
                    float dy = s[((y + 1) % h) * w + x] - s[((y - 1 + h) % h) * w + x];
                    // Negated, so brighter reads as raised. A flat area encodes as (127, 127,
                    // 255).
                    Vector3 n = new Vector3(-dx * strength, -dy * strength, 1f).normalized;
                    px[y * w + x] = new Color32((byte)((n.x * 0.5f + 0.5f) * 255), (byte)((n.y * 0.5f + 0.5f) * 255), (byte)((n.z * 0.5f + 0.5f) * 255), 255);
                }
            Texture2D nm = TextureFactory.NewTex(w, h, name, true); nm.SetPixels32(px); nm.Apply(true, false);
            return Plugin.Keep(nm);
        }
    }
}
