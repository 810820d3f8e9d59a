using BepInEx.Bootstrap;
using UnityEngine;

namespace BackroomsLevel0;

/// The pipe, finished. It uses the vanilla water splash, its material and its small splash: the
/// stream falls from the pipe, and the splash rests where it lands.
internal sealed class PoolSpout : MonoBehaviour
{
    internal const string MarkerName = "PrSpout";

    /// How far below the anchor the stream catches the pool, where the splash sits.
    public float Fall = 2f;

    void Start()
    {
        try
        {
            var go = TimeOfDay.Instance;
            var waterSplash = go != null ? go.waterSplashParticle : null;
            var smallSplash = go != null ? go.waterSplashParticleSmall : null;
            var waterMat = waterSplash != null
                ? waterSplash.GetComponent<ParticleSystemRenderer>()?.sharedMaterial
                : null;
            if (waterMat == null)
            {
                Plugin.Log.LogWarning("[Spout] no vanilla water splash found: the pipe pours sound only.");
                return;
            }
            Stream(waterMat);
            if (smallSplash != null) Splash(smallSplash);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[Spout] " + ex);
        }
    }

    /// The stream itself: thin plates born at the pipe, with the gravity the throw says.
    void Stream(Material mat)
    {
        // Time for a drop launched downward at 0.7 with g 9.81 to fall Fall: the root of 4.905t² +
        // 0.7t − Fall = 0. With Fall 2, that is about 0.571 s. The 0.3 floor keeps it near 0.186 s
        // or more.
        float life = (-0.7f + Mathf.Sqrt(0.49f + 19.62f * Mathf.Max(0.3f, Fall))) / 9.81f;
        var ob = new GameObject("PourStream");
        ob.transform.SetParent(transform, false);
        // Turns the cone's forward axis, which is the emission direction, to point straight down.
        ob.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        var ps = ob.AddComponent<ParticleSystem>();
        // The component starts playing on its own, and the duration below may only be set while it
        // is stopped.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.startLifetime = life;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.595f, 0.805f); // the 0.7+-15% of the speed the fall reads with
        main.gravityModifier = 1f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.09f);
        main.startColor = new Color(0.86f, 0.93f, 0.96f, 0.6f);
        main.maxParticles = 400;
        // In world space, drops already falling stay put if the pipe moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = true;
        var emission = ps.emission;
        emission.rateOverTime = 130f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 1.2f;
        shape.radius = 0.035f;
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.9f, 1f, 1.5f));
        // the stream thins as it falls: clear at the pipe, faint where it reaches the pool
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.75f, 0.85f), new GradientAlphaKey(0.2f, 1f) });
        col.color = grad;
        var pr = ob.GetComponent<ParticleSystemRenderer>();
        // Stretch draws each drop as a streak along its velocity.
        pr.renderMode = ParticleSystemRenderMode.Stretch;
        pr.velocityScale = 0.05f;
        pr.lengthScale = 1.4f;
        pr.sharedMaterial = mat;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }

    /// The foam where the water falls: the vanilla small splash, silenced and looping, resting
    /// at the pool's surface.
    void Splash(ParticleSystem small)
    {
        // Cloned as a child, so it follows the spout and the position below is local.
        var ob = Instantiate(small.gameObject, transform);
        ob.name = "PourSplash";
        ob.transform.localPosition = Vector3.down * Fall;
        ob.transform.localRotation = Quaternion.identity;
        ob.transform.localScale = Vector3.one * 0.22f;
        foreach (var src in ob.GetComponentsInChildren<AudioSource>(true))
            Destroy(src);
        foreach (var child in ob.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each child is stopped and cleared before looping is set, then restarted.
            child.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = child.main;
            main.loop = true;
            // With Hierarchy scaling, the 0.22 scale above also shrinks the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            child.Play();
        }
    }

    /// The pour: filtered white noise with a gentle tremor and a handful of plinks, four seconds,
    /// the tail joined over its own start. Synthesized, nothing to ship.
    static AudioClip pour;
    /// <summary>
    /// Built once on first use and shared by every spout.
    /// </summary>
    internal static AudioClip PourClip => pour ??= Plugin.Keep(MakePour());

    static AudioClip MakePour()
    {
        const int rate = 22050;
        const int span = rate * 4;
        // 0.3 × 22050 samples, generated past the four seconds so they can be blended into the
        // start.
        const int tail = 6615; // 0.3 s, joined over the clip's own start
        var data = new float[span + tail];
        // A fixed seed gives the same clip on every run.
        var rng = new System.Random(4242);
        float low = 0f, deep = 0f, prev = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float white = (float)(rng.NextDouble() * 2 - 1);
            // One-pole low-pass filters. The smaller coefficient in the next line gives the lower
            // rumble.
            low += (white - low) * 0.18f; // the gentle high end
            deep += (white - deep) * 0.04f;
            // The step between low-passed samples keeps only the fast changes.
            float bright = low - prev;
            prev = low;
            float v = bright * 0.22f + low * 0.3f + deep * 1.4f;
            // Gain swings between 0.7 and 1.0 with two slow sines.
            v *= 0.85f + 0.15f * Mathf.Sin(i / (float)rate * 7.3f) * Mathf.Sin(i / (float)rate * 2.1f);
            data[i] = v;
        }
        // a handful of little plinks, each a sine blip rising in pitch as it sounds
        for (int n = 0; n < 70; n++)
        {
            // Upper bound of 2000 leaves room for the 1200-sample blip, so at + j stays inside
            // data.
            int at = rng.Next(0, data.Length - 2000);
            float f0 = 380f + (float)rng.NextDouble() * 600f;
            float amp = 0.05f + (float)rng.NextDouble() * 0.07f;
            for (int j = 0; j < 1200; j++)
            {
                float t = j / (float)rate;
                // Decays fast: after 1200 samples, about 0.054 s, the envelope is near 0.038.
                float env = Mathf.Exp(-t * 60f);
                data[at + j] += Mathf.Sin(2f * Mathf.PI * f0 * t * (1f + t * 18f)) * amp * env;
            }
        }
        var body = new float[span];
        for (int i = 0; i < span; i++) body[i] = data[i];
        // Crossfade: at k = 0 the body holds only data[span], which follows the clip's last
        // sample, so the loop joins without a click. By k = tail it is back to data[k].
        for (int k = 0; k < tail; k++)
        {
            float x = k / (float)tail;
            body[k] = data[k] * x + data[span + k] * (1f - x);
        }
        // The 0.001 floor keeps silence from dividing by zero.
        float peak = 0.001f;
        foreach (float v in body) peak = Mathf.Max(peak, Mathf.Abs(v));
        // Scales the loudest sample to 0.55.
        for (int i = 0; i < span; i++) body[i] = body[i] / peak * 0.55f;

        var clip = AudioClip.Create("BR_pour", span, 1, rate, false);
        clip.SetData(body, 0);
        return clip;
    }
}
