using System;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Poolrooms lighting: the material keys for the sconce haze, the daylight
/// strips, the pool lamps, the gutter water and the uplights, plus the haze
/// texture and the animated caustic cookies.
/// </summary>
internal static class PoolroomsLight
{
    public const string HazeKey      = "pr_haze";       // sconce window, lit inside
    public const string DaylightKey  = "pr_daylight";   // daylight strips
    public const string PoolLampKey  = "pr_poollamp";   // lamps over the water
    public const string UplightKey   = "pr_uplight";    // uplight glow

    static Texture2D haze;
    static Texture2D caustics;
    public const int CausticFrames = 60;
    static Texture2D[] causticFrames;

    public static void Register()
    {
        MaterialLibrary.Register(HazeKey, () => HazeTexture);

        MaterialLibrary.Register(DaylightKey, null,
            smoothness: 0.2f, metallic: 0f, emissive: false,
            tint: new Color(0.95f, 0.96f, 0.97f));

        // The row of lamps hanging over the water
        MaterialLibrary.Register(PoolLampKey, null, 0.8f, 0f, true, null, 0.99f,
            new Color(0.6f, 0.92f, 1f));

        MaterialLibrary.Register("pr_gutter_water", null,   // gutter channel water
            smoothness: 0.96f, metallic: 0f, emissive: false,
            tint: new Color(0.16f, 0.24f, 0.25f));

        MaterialLibrary.Register(UplightKey, null, 0.6f, 0f, true, null, 2.2f,
            new Color(1f, 0.86f, 0.62f));
    }

    /// `glassSrc` is the scene's glass material; the haze is built from a copy of it.
    public static void Build(Material glassSrc, float panelEmission)
    {
        // Without a glass source the haze keeps the material registered in Register.
        if (glassSrc != null)
        {
            // A copy, so the scene's own glass material is left unchanged.
            var m = new Material(glassSrc) { name = "BR_pr_haze" };
            // Cleared so no detail from the glass maps shows through the haze.
            foreach (var key in new[] { "_NormalMap", "_MaskMap", "_EmissiveColorMap" })
                if (m.HasProperty(key)) m.SetTexture(key, null);
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", HazeTexture);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(1f, 0.98f, 0.94f, 0.13f));
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_EmissiveColor"))
                m.SetColor("_EmissiveColor", new Color(1f, 0.97f, 0.9f) * panelEmission * 0.08f);
            // Double-sided both ways
            foreach (var key in new[] { "_CullMode", "_CullModeForward" })
                if (m.HasProperty(key)) m.SetFloat(key, 0f);   // CullMode.Off
            if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 1f);
            // Set even when the shader has none of the properties above.
            m.EnableKeyword("_DOUBLESIDED_ON");
            MaterialLibrary.Override(HazeKey, Plugin.Keep(m));
        }

        var sun = MaterialLibrary.Get(DaylightKey);
        if (sun != null)
        {
            var m = new Material(sun) { name = "BR_pr_daylight" };
            if (m.HasProperty("_EmissiveColor"))
                m.SetColor("_EmissiveColor", new Color(1f, 0.99f, 0.96f) * panelEmission * 2.2f);
            MaterialLibrary.Override(DaylightKey, Plugin.Keep(m));
        }
    }

    // --- textures ---------------------------------------------------------

    static Texture2D HazeTexture => haze ?? (haze = MakeHaze());

    /// A soft vertical glow: round across, rising from the bottom and fading just before the top edge.
    static Texture2D MakeHaze()
    {
        var t = TextureFactory.NewTex(64, 128, "BR_pr_haze", false);
        // Clamp, so the faded edges do not wrap into the opposite side.
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[64 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Sampled at pixel centres, so u and v stay strictly inside 0..1.
                float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 128f;
                // Zero at the side edges and one in the middle column; squared below for a softer
                // falloff.
                float side = Mathf.Sin(u * Mathf.PI);
                // Row 0 is the bottom. At v 0.5 the glow is 0.33; above v 0.88 the smoothstep
                // fades it, reaching zero at the top edge.
                float down = Mathf.Pow(v, 1.6f) * Mathf.SmoothStep(0f, 1f, (1f - v) / 0.12f);
                // v is fixed, so the grain varies only across the width and shows as vertical
                // streaks.
                float grain = 0.8f + 0.2f * TextureFactory.Noise(u, 0.5f, 12, 1, 77);
                float a = Mathf.Clamp01(side * side * down * grain);
                // White throughout; the shape is carried by alpha alone.
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        }
        t.SetPixels32(px);
        // Builds mipmaps and releases the CPU copy, so the pixels cannot be read back afterwards.
        t.Apply(true, true);
        return Plugin.Keep(t);
    }

    /// <summary>
    /// Built on first use: 60 textures of 128x128 in one call.
    /// </summary>
    public static Texture2D[] Caustics => causticFrames != null ? causticFrames : causticFrames = MakeCaustics();

    /// Caustic cookie frames: a Voronoi ridge pattern (distance between the nearest two cell seeds) over a drifting distortion, faded out towards the edges.
    static Texture2D[] MakeCaustics()
    {
        var frames = new Texture2D[CausticFrames];
        // One buffer for every frame; each frame overwrites all of it before SetPixels32.
        var px = new Color32[128 * 128];
        for (int f = 0; f < CausticFrames; f++)
        {
            // One full turn over the 60 frames, so the last frame leads smoothly back into frame
            // 0.
            float time = f * Mathf.PI * 2f / CausticFrames;
            var t = TextureFactory.NewTex(128, 128, "BR_pr_caustics_" + f, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f, v = (y + 0.5f) / 128f;
                    // A slowly drifting distortion field under the lattice
                    float wu = u + (TextureFactory.Noise(u, v, 4, 4, 31) - 0.5f) * 0.08f + Mathf.Sin(time + v * 9f) * 0.012f;
                    float wv = v + (TextureFactory.Noise(u, v, 4, 4, 37) - 0.5f) * 0.08f + Mathf.Cos(time + u * 9f) * 0.012f;

                    // Smallest and second-smallest SQUARED distance to a seed point.
                    float dA = 9f, dB = 9f;
                    // A 6x6 lattice. FloorToInt sends warped coordinates below zero into cell -1
                    // rather than cell 0.
                    int cu = Mathf.FloorToInt(wu * 6f), cv = Mathf.FloorToInt(wv * 6f);
                    for (int oy = -1; oy <= 1; oy++)
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int ax = cu + ox, ay = cv + oy;
                            // Each seed orbits its cell centre, in a direction and from a starting
                            // angle taken from the cell's hash.
                            float ang = time * (TextureFactory.Hash(ax, ay, 47) > 0.5f ? 1f : -1f) + TextureFactory.Hash(ax, ay, 53) * 6.283f;
                            // The orbit radius is 0.2 of a cell; the fixed jitter adds up to 0.075
                            // either way.
                            float sx = (ax + 0.5f + 0.2f * Mathf.Cos(ang) + 0.15f * (TextureFactory.Hash(ax, ay, 41) - 0.5f)) / 6f;
                            float sy = (ay + 0.5f + 0.2f * Mathf.Sin(ang) + 0.15f * (TextureFactory.Hash(ax, ay, 43) - 0.5f)) / 6f;
                            float d = (wu - sx) * (wu - sx) + (wv - sy) * (wv - sy);
                            if (d < dA) { dB = dA; dA = d; }
                            else if (d < dB) dB = d;
                        }

                    float e = Mathf.Sqrt(dB) - Mathf.Sqrt(dA);    // F2 - F1, pure Voronoi ridge
                    // Bright along the ridges: at a gap of zero cracks is 1, and at 1/10.2 (about
                    // 0.098) or more it is 0.
                    float cracks = Mathf.Clamp01(1f - e * 6f * 1.7f);
                    float r = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                    // One at the centre, zero from the inscribed circle outwards, so the corners
                    // are always black.
                    float falloff = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - r));
                    // A 0.35 floor inside the circle. Example: cracks 0.5 at the centre gives
                    // 0.51, or byte 130.
                    byte b = (byte)(Mathf.Clamp01((0.35f + 0.65f * cracks * cracks) * falloff) * 255);
                    px[y * 128 + x] = new Color32(b, b, b, 255);
                }
            }
            t.SetPixels32(px);
            t.Apply(true, true);
            frames[f] = Plugin.Keep(t);
        }
        return frames;
    }
}

/// <summary>
/// A light that moves: it drifts and sweeps slowly around its aim, and - for
/// Kind==PoolGlow - swaps the caustic cookie.
/// </summary>
internal sealed class PrLight : MonoBehaviour
{
    public const int Sun = 0;
    public const int PoolGlow = 1;
    public const int Uplight = 2;
    public const int Glow = 3;   // coloured room light - a point emitter, not a spotlight

    public int Kind = Sun;
    public float Angle = 40f, Lumens = 1500f, Range = 14f;
    public Color Colour = Color.white;

    Quaternion baseRot;
    Vector3 basePos;
    float phase;
    UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd;
    int frame;

    /// <summary>
    /// In Start, so Kind, Lumens and the rest set right after AddComponent are already in place.
    /// </summary>
    void Start()
    {
        var l = gameObject.AddComponent<Light>();
        l.type = Kind == Glow ? LightType.Point : LightType.Spot;   // Glow is a point emitter, nothing to aim
        l.color = Colour;
        l.shadows = Kind == Sun ? LightShadows.Soft : LightShadows.None;
        var hd = gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        hd.lightUnit = UnityEngine.Rendering.HighDefinition.LightUnit.Lumen;
        // A negative brightness setting gives a dark light rather than a negative one.
        hd.intensity = Lumens * Mathf.Max(0f, Plugin.CfgLightBrightness.Value);
        hd.range = Range;
        // The second argument is the inner cone percent: 30 for uplights, 8 for the other spots.
        if (Kind != Glow) hd.SetSpotAngle(Angle, Kind == Uplight ? 30f : 8f);
        hd.fadeDistance = 35f;
        if (Kind == Sun)
        {
            hd.EnableShadows(true);
            hd.shadowNearPlane = 0.3f;
        }
        else hd.EnableShadows(false);

        hd.affectsVolumetric = Kind == Sun;
        hd.volumetricDimmer = Kind == Sun ? 1.25f : 0f;
        hd.volumetricFadeDistance = 30f;

        // Only PoolGlow keeps hd, so only it swaps cookies; -1 forces the first Update to set one.
        if (Kind == PoolGlow) { this.hd = hd; frame = -1; }
        baseRot = transform.localRotation; basePos = transform.localPosition;
        // Spread the phases so the water is not pulsing in step across the pool
        phase = (transform.position.x * 0.37f + transform.position.z * 0.61f) % 6.28f;
        // Only PoolGlow runs Update; the other kinds stay fixed after Start.
        enabled = Kind == PoolGlow;
    }

    void Update()
    {
        // 25 cookie frames a second, one loop every 2.4 s; Repeat also wraps negative phase
        // offsets.
        int f = (int)Mathf.Repeat(Time.time * (60f / 2.4f) + phase * 10f, PoolroomsLight.CausticFrames);
        if (f != frame && hd != null)
        {
            frame = f;
            hd.SetCookie(PoolroomsLight.Caustics[f]);
        }

        // The lights swing slowly around
        float t = Time.time * 0.35f + phase;
        // Rolls at 2 degrees a second about local forward, with a tilt wobble of up to 2.5
        // degrees.
        transform.localRotation = baseRot
            * Quaternion.AngleAxis(Time.time * 2f + phase * 30f, Vector3.forward)
            * Quaternion.Euler(Mathf.Sin(t * 1.3f) * 2.5f, Mathf.Cos(t) * 2.5f, 0f);
        // Drifts up to 6 cm from its base position.
        transform.localPosition = basePos + new Vector3(Mathf.Sin(t * 0.9f), 0f, Mathf.Cos(t * 0.7f)) * 0.06f;
    }
}

/// <summary>
/// A pool you can hear: a looping water sound at the centre of the pool, with a
/// per-position pitch and start time.
/// </summary>
internal sealed class PoolSlosh : MonoBehaviour
{
    public const string Name = "PoolSlosh";

    public static void Build(TileBuildContext ctx, Rect r, float y)
    {
        GameObject go = ctx.Child(Name, new Vector3(r.center.x, y + 0.3f, r.center.y), null, 0);
        var src = go.AddComponent<AudioSource>();
        // Not played on awake, since the clip is set and started only in Start.
        src.playOnAwake = false;
        src.loop = true;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        // Example: a 6x10 pool gives full volume within 3 m and, with linear rolloff, silence past
        // 17 m.
        src.minDistance = Mathf.Max(2f, Mathf.Min(r.width, r.height) * 0.5f);
        src.maxDistance = Mathf.Max(r.width, r.height) * 0.5f + 12f;
        src.volume = 0.45f;
        // No doppler, so moving through the room does not bend the pitch.
        src.dopplerLevel = 0f;
        AudioOcclusion.Add(go);
        AudioCull.Add(go, AudioCull.Priority.Water);
        go.AddComponent<PoolSlosh>();
    }

    void Start()
    {
        var src = GetComponent<AudioSource>();
        // Without a pool water clip the source stays silent.
        if (src == null || HumLibrary.PoolWater == null) return;
        src.clip = HumLibrary.PoolWater;
        // Derived from position, so neighbouring pools do not play in unison.
        src.pitch = SharedRandom.Range(transform.position, 81, 0.94f, 1.04f);
        src.time = SharedRandom.LoopTime(transform.position, 82, src.clip.length);
        src.Play();
    }
}
