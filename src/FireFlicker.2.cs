using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Gives a hearth a living fire: the lights under it and the emission of its
/// "home_fire" flame material swell with Perlin noise on the shared clock, seeded
/// by position so every client sees the same flicker.
///
/// Also starts the FireplaceAudio loop under the hearth, at a start offset seeded
/// by its position.
/// </summary>
internal sealed class FireFlicker : MonoBehaviour
{
    private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

    private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData[] lights;
    private float[] baseIntensity;
    private Material flame;
    private Color baseEmission;
    private float seed;

    private void Start()
    {
        // Seeding from position gives each hearth its own phase while matching on every client.
        seed = SharedRandom.Value(transform.position, 21) * 100f;

        lights = GetComponentsInChildren<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>(true);
        baseIntensity = new float[lights.Length];
        for (int i = 0; i < lights.Length; i++)
            baseIntensity[i] = lights[i].intensity;

        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (MaterialLibrary.KeyFromObjectName(r.gameObject.name) == "home_fire" &&
                r.sharedMaterial != null && r.sharedMaterial.HasProperty(EmissiveId))
            {
                // Instanced copy is destroyed in OnDestroy so the shared material is never
                // altered.
                flame = r.material; // instanced copy, safe to drive
                baseEmission = flame.GetColor(EmissiveId);
                break;
            }
        }

        var src = transform.Find("FireplaceAudio");
        if (src != null && src.TryGetComponent<AudioSource>(out var audio) && audio.clip != null)
        {
            audio.time = SharedRandom.LoopTime(src.position, 22, audio.clip.length);
            if (!audio.isPlaying) audio.Play();
        }
    }

    private void Update()
    {
        // The clock is wrapped at 10000 to keep float precision for the noise input.
        float t = (float)(SharedRandom.Clock % 10000.0) + seed;

        // Overall swell around 1, with a quicker small wiggle on top.
        float s = 0.8f
                + 0.2f * Mathf.PerlinNoise(t * 1.3f, seed)
                + 0.14f * (Mathf.PerlinNoise(t * 9f, seed + 7f) - 0.5f);

        for (int i = 0; i < lights.Length; i++)
            if (lights[i] != null) lights[i].intensity = baseIntensity[i] * s;

        if (flame != null)
            flame.SetColor(EmissiveId, baseEmission * s);
    }

    private void OnDestroy()
    {
        if (flame != null) Destroy(flame);
    }
}
