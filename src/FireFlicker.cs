using UnityEngine;
using HDAdditional = UnityEngine.Rendering.HighDefinition.HDAdditionalLightData;

namespace BackroomsLevel0;

/// <summary>
/// Makes a fireplace flicker. All of its lights and the flame material's
/// emission follow one noise value, so the glow and the flame breathe together.
/// The noise runs on the shared clock with a position-based seed, so every
/// client sees the same fire. The fireplace audio loop also starts at a shared
/// offset.
/// </summary>
internal sealed class FireFlicker : MonoBehaviour
{
    /// <summary>HDRP emissive colour property of the flame material.</summary>
    private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

    private HDAdditional[] lights;
    private float[] baseIntensity;
    private Material flame;
    private Color baseEmission;
    private float seed;

    private void Start()
    {
        // Depends only on position, so every client derives the same seed.
        seed = SharedRandom.Value(transform.position, 21) * 100f;
        lights = GetComponentsInChildren<HDAdditional>(true);
        // Base intensities are read once here. Any later change made elsewhere is overwritten
        // every frame.
        baseIntensity = new float[lights.Length];
        for (int i = 0; i < lights.Length; i++)
            baseIntensity[i] = lights[i].intensity;

        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (MaterialLibrary.KeyFromObjectName(r.gameObject.name) == "home_fire"
                && r.sharedMaterial != null && r.sharedMaterial.HasProperty(EmissiveId))
            {
                // .material gives this renderer its own copy, so other renderers sharing the
                // material keep their glow. The copy is destroyed in OnDestroy.
                flame = r.material;
                baseEmission = flame.GetColor(EmissiveId);
                break;
            }
        }

        // The crackle loop starts at a shared offset, so every client hears
        // the same point of it.
        Transform fireAudio = transform.Find("FireplaceAudio");
        if (fireAudio != null && fireAudio.TryGetComponent(out AudioSource src) && src.clip != null)
        {
            src.time = SharedRandom.LoopTime(fireAudio.position, 22, src.clip.length);
            if (!src.isPlaying)
                src.Play();
        }
    }

    private void Update()
    {
        // A slow and a fast noise on the shared clock.
        float t = (float)(SharedRandom.Clock % 10000d) + seed;
        // A base of 0.8, a slow swing of up to +0.2 and a fast jitter of about ±0.07 keep the
        // level between roughly 0.73 and 1.07 of the base.
        float level = 0.8f + 0.2f * Mathf.PerlinNoise(t * 1.3f, seed)
                    + 0.14f * (Mathf.PerlinNoise(t * 9f, seed + 7f) - 0.5f);
        for (int i = 0; i < lights.Length; i++)
            if (lights[i] != null) lights[i].intensity = baseIntensity[i] * level;
        if (flame != null)
            flame.SetColor(EmissiveId, baseEmission * level);
    }

    private void OnDestroy()
    {
        if (flame != null) Destroy(flame);
    }
}
