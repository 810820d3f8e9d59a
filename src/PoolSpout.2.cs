using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Makes a pipe look like it is pouring: a continuous particle stream out of its end, drawn
/// with the vanilla water splash material, plus a looping copy of the small vanilla water
/// splash where the stream lands.
/// </summary>
internal sealed class PoolSpout : MonoBehaviour
{
  internal const string MarkerName = "PrSpout";

  /// <summary>How far below the pipe's end the water lands.</summary>
  public float Fall = 2f;

  private void Start()
  {
    try
    {
      TimeOfDay tod = TimeOfDay.Instance;
      ParticleSystem? splash = tod != null ? tod.waterSplashParticle : null;
      ParticleSystem? small = tod != null ? tod.waterSplashParticleSmall : null;
      // The stream borrows the splash's material; nothing is built without it.
      Material? mat = splash != null ? splash.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
      if (mat == null)
      {
        // No splash to borrow from: the pour sound still plays.
        Plugin.Log.LogWarning("[Spout] no vanilla water splash found: the pipe pours sound only.");
        return;
      }

      Stream(mat!);
      if (small != null)
      {
        Splash(small);
      }
    }
    catch (System.Exception e)
    {
      Plugin.Log.LogError("[Spout] " + e);
    }
  }

  /// <summary>
  /// A looping stream of stretched particles pointing down from the pipe's end, living just
  /// long enough to fall the distance to the water.
  /// </summary>
  private void Stream(Material mat)
  {
    // Time to fall Fall units from a 0.7 per second start under gravity:
    // Fall = 0.7 t + ½·9.81·t².
    float life = (-0.7f + Mathf.Sqrt(0.7f * 0.7f + 19.62f * Mathf.Max(0.3f, Fall))) / 9.81f;
    GameObject g = new("PourStream");
    g.transform.SetParent(transform, false);
    // Pointing down.
    g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
    ParticleSystem ps = g.AddComponent<ParticleSystem>();
    // Stopped before the modules are set, since some main settings cannot change while playing.
    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

    ParticleSystem.MainModule m = ps.main;
    m.loop = true;
    m.duration = 1f;
    m.startLifetime = life;
    // 0.7 per second, give or take 15%, matching the start speed used for the lifetime.
    m.startSpeed = new ParticleSystem.MinMaxCurve(0.85f * 0.7f, 1.15f * 0.7f);
    m.gravityModifier = 1f;
    m.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.09f);
    m.startColor = new Color(0.86f, 0.93f, 0.96f, 0.6f);
    // 130 a second living under a second stays far below this cap.
    m.maxParticles = 400;
    // World space, so the stream keeps falling straight down even if the pipe moves.
    m.simulationSpace = ParticleSystemSimulationSpace.World;
    m.playOnAwake = true;

    ParticleSystem.EmissionModule em = ps.emission;
    em.rateOverTime = 130f;

    ParticleSystem.ShapeModule sh = ps.shape;
    sh.shapeType = ParticleSystemShapeType.Cone;
    sh.angle = 1.2f;
    sh.radius = 0.035f;

    ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
    sol.enabled = true;
    sol.size = new ParticleSystem.MinMaxCurve(1f,
      AnimationCurve.Linear(0f, 0.9f, 1f, 1.5f));

    ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
    col.enabled = true;
    Gradient grad = new();
    grad.SetKeys(
      new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
      new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.75f, 0.85f), new GradientAlphaKey(0.2f, 1f) });
    col.color = grad;

    ParticleSystemRenderer rend = g.GetComponent<ParticleSystemRenderer>();
    rend.renderMode = ParticleSystemRenderMode.Stretch;
    rend.velocityScale = 0.05f;
    rend.lengthScale = 1.4f;
    rend.sharedMaterial = mat;
    rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    ps.Play();
  }

  /// <summary>
  /// A silent, looping, scaled down copy of the small vanilla water splash where the stream
  /// lands.
  /// </summary>
  private void Splash(ParticleSystem small)
  {
    // A copy, so the shared vanilla splash is left untouched.
    GameObject g = Object.Instantiate(small.gameObject, transform);
    g.name = "PourSplash";
    // Where the stream lands.
    g.transform.localPosition = Vector3.down * Fall;
    g.transform.localRotation = Quaternion.identity;
    // Smaller than the stock splash: this is one thin stream.
    g.transform.localScale = Vector3.one * 0.22f;

    foreach (AudioSource src in g.GetComponentsInChildren<AudioSource>(true))
    {
      // Silent: the pour sound is played elsewhere.
      Object.Destroy(src);
    }
    foreach (ParticleSystem p in g.GetComponentsInChildren<ParticleSystem>(true))
    {
      p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      ParticleSystem.MainModule m = p.main;
      m.loop = true;
      // Hierarchy scaling makes the 0.22 scale apply to the particles too.
      m.scalingMode = ParticleSystemScalingMode.Hierarchy;
      p.Play();
    }
  }

  // -- Pour ---------------------------------------------------------------------------------

  /// <summary>Built once and kept across rounds.</summary>
  private static AudioClip? pour;

  /// <summary>
  /// Kept so the clip outlives scene loads and is built once.
  /// </summary>
  internal static AudioClip PourClip => pour ??= Plugin.Keep(MakePour());

  /// <summary>
  /// Four seconds of filtered noise with short falling chirps mixed in, made to loop by
  /// crossfading the tail into the start, then normalised.
  /// </summary>
  private static AudioClip MakePour()
  {
    const int longRate = 22050;
    // 0.3 s of crossfade at 22050 Hz; the buffer runs that far past four seconds.
    const int cross = 6615;
    int n = longRate * 4;
    float[] d = new float[n + cross];
    System.Random rng = new(4242);
    float lo = 0f, lo2 = 0f, prev = 0f;
    for (int i = 0; i < d.Length; i++)
    {
      float w = (float)(rng.NextDouble() * 2 - 1);
      // Two low passes of white noise, plus the change in the faster one.
      lo += (w - lo) * 0.18f;
      lo2 += (w - lo2) * 0.04f;
      float y = lo - prev;
      prev = lo;
      float hiss = y * 0.22f + lo * 0.3f + lo2 * 1.4f;
      // A slow wobble in level.
      hiss *= 0.85f + 0.15f * Mathf.Sin(i / (float)longRate * 7.3f) * Mathf.Sin(i / (float)longRate * 2.1f);
      d[i] = hiss;
    }
    for (int i = 0; i < 70; i++)
    {
      // Stops 2000 short of the end so each 1200 sample chirp fits inside the buffer.
      int at = rng.Next(0, d.Length - 2000);
      float f = 380f + (float)rng.NextDouble() * 600f, a = 0.05f + (float)rng.NextDouble() * 0.07f;
      for (int j = 0; j < 1200; j++)
      {
        float t = j / (float)longRate;
        // A tone rising over its 54 ms and dying away with a time constant of about 17 ms.
        d[at + j] += Mathf.Sin(Mathf.PI * 2f * f * t * (1f + t * 18f)) * a * Mathf.Exp(-t * 60f);
      }
    }
    float[] s = new float[n];
    System.Array.Copy(d, s, n);
    for (int j = 0; j < cross; j++)
    {
      float m = j / (float)cross;
      // The start fades in while the samples just after the end fade out, so the end of s runs
      // into its start without a click.
      s[j] = d[j] * m + d[n + j] * (1f - m);
    }
    // Starts at 0.001 so a silent buffer cannot divide by zero.
    float peak = 0.001f;
    foreach (float x in s)
    {
      peak = Mathf.Max(peak, Mathf.Abs(x));
    }

    for (int i = 0; i < s.Length; i++)
    {
      s[i] = s[i] / peak * 0.55f;
    }

    AudioClip clip = AudioClip.Create("BR_pour", n, 1, longRate, false);
    clip.SetData(s, 0);
    return clip;
  }
}
