using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0;

/// <summary>Occasionally flickers a room's lights on a seeded schedule, each tube on its own offset and pattern, with a buzz per tube and matching panel glow.</summary>
internal sealed class LightFlicker : MonoBehaviour
{
    /// <summary>Child name of the sound source whose range, volume and mixer group the tube sounds copy.</summary>
    public const string AudioName = "FlickerAudio";
    /// <summary>
    /// Each row lists the pattern times at which a tube toggles, starting dark at 0. The last entry
    /// ends the pattern. Every row has an odd length, so the tube is lit again when its pattern
    /// ends.
    /// </summary>
    internal static readonly float[][] Patterns =
    {
        new float[] { 0.0f, 0.07f, 0.16f, 0.22f, 0.45f, 0.52f, 0.90f },
        new float[] { 0.0f, 0.05f, 0.10f, 0.35f, 0.40f, 0.43f, 0.50f, 1.15f, 1.30f },
        new float[] { 0.0f, 0.12f, 0.20f, 0.24f, 0.60f },
    };

    private readonly List<Light> lights = new List<Light>();
    private readonly List<Animator> animators = new List<Animator>();
    private readonly List<bool> wasOn = new List<bool>();
    /// <summary>
    /// Only the sign is read. Each light's curve comes from pat.
    /// </summary>
    private int pattern = -1;    // -1 = no flicker event running
    private static readonly List<LightFlicker> all = new List<LightFlicker>();

    private AudioSource src;
    private System.Random rng;
    private double next;
    private double eventStart;
    private int eventIndex;
    private int seedBase;
    private float[] offset;      // per light: when in the event it strikes
    private float[] stretch;     // per light: how long this take runs
    private float[] length;      // per light: that, in world seconds
    private int[] pat;           // per light: which pattern it strikes with
    private bool[] sounded;      // per light: whether its tube sound has played this event
    private float eventEnd;
    private AudioSource[] tubes;
    private bool faulty;
    private int[] clipPicks;
    private static bool loggedPlay;
    private static float nextSearch;
    private static int flickerSearches;
    private static readonly string[] VanillaNames =
    {
        "LightFlicker", "NeonLightFlicker", "FlashlightFlicker", "NeonLightOn", "NeonLightOff",
    };
    private static readonly List<AudioClip> vanilla = new List<AudioClip>();
    private PanelSync panels;
    private bool? perTube;
    private bool[] tubeLit;
    private bool tubeSet;

    private void Start()
    {
        // Lights under a FireFlicker are left to that component.
        foreach (Light l in GetComponentsInChildren<Light>(true))
            if (l.GetComponentInParent<FireFlicker>(true) == null)
            {
                lights.Add(l);
                // Animators are switched off during an event so they cannot overwrite
                // Light.enabled.
                Animator a = l.GetComponentInParent<Animator>(true);
                if (a != null && !animators.Contains(a))
                    animators.Add(a);
            }

        Vector3 p = transform.position;
        // Positions are rounded to half a metre and mixed with the map seed, so every machine
        // derives the same key for the same fixture in the same round. The multiplications bind
        // tighter than the XORs.
        int key = Mathf.RoundToInt(p.x * 2f) * 73856093 ^
                  Mathf.RoundToInt(p.y * 2f) * 19349663 ^
                  Mathf.RoundToInt(p.z * 2f) * 83492791 ^
                  (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
        rng = new System.Random(key);
        seedBase = key;

        // Some prefabs flicker more often than the default, some less.
        if (name.StartsWith("L0D_"))
        {
            faultyShare = 0.85;
            gapMin = 35;
            gapMax = 120;
        }
        else if (name.StartsWith("HOME_"))
        {
            faultyShare = 0.15; gapMin = 240; gapMax = 600;
        }

        Transform t = transform.Find(AudioName);
        if (t != null) src = t.GetComponent<AudioSource>();

        if (lights.Count > 0)
            all.Add(this);

        // The prefab overrides above must come first. This is the first value drawn from rng, so
        // it fixes the order of the whole schedule.
        faulty = lights.Count > 0 && rng.NextDouble() <= faultyShare;
        if (!faulty)
        {
            // A fixture that is not faulty never flickers on schedule, though NearStillLife can
            // still start an event on it.
            enabled = false;
            return;
        }

        next = Gap();
        // Skip every gap already past on the shared clock, drawing each one's
        // pattern so the seeded stream stays in step with the other machines.
        double localNow = MusicSpeaker.Clock;
        while (next < localNow)
        {
            rng.Next(Patterns.Length);
            next += Gap();
            // eventIndex must advance for skipped gaps too, because Plan seeds each event by its
            // index.
            eventIndex++;
        }
    }

    /// <summary>
    /// With the default bounds, a draw of 0.5 gives 120 + 0.5 × 240 = 240 s.
    /// </summary>
    private double Gap() => gapMin + rng.NextDouble() * (gapMax - gapMin);
    private double faultyShare = 0.35;
    private double gapMin = 120, gapMax = 360;

    private void OnDestroy() => all.Remove(this);

    /// <summary>Starts a flicker on every idle, powered instance with a light within <paramref name="radius"/> of <paramref name="at"/>.</summary>
    internal static void NearStillLife(Vector3 at, float radius, double start, int ev)
    {
        foreach (LightFlicker L in all)
        {
            if (L == null || L.pattern >= 0 || !L.Powered())
                continue;
            bool near = false;
            foreach (Light hull in L.lights)
                if (hull != null && (hull.transform.position - at).sqrMagnitude < radius * radius)
                { near = true; break; }
            if (!near)
                continue;
            // This only marks the event as running. Each light still picks its own curve in Plan.
            L.pattern = 0;
            L.eventStart = start;
            // The offset seed keeps these plans apart from scheduled events with the same index.
            L.Plan(ev * 31 + 20979);
            L.wasOn.Clear();
            foreach (Light hull in L.lights)
                L.wasOn.Add(hull != null && hull.enabled);
            foreach (Animator a in L.animators)
                if (a != null)
                    a.enabled = false;
            // With pattern set, Update skips its idle branch, so the event runs even on an
            // instance that is not faulty.
            L.enabled = true;
        }
    }

    private void Update()
    {
        double now = MusicSpeaker.Clock;
        if (pattern < 0)
        {
            if (!faulty)
            {
                enabled = false;
                return;
            }
            if (now < next)
                return;
            // The draws happen whether or not the lights are on, so the stream stays in step.
            int took = rng.Next(Patterns.Length);
            // The event is timed from its scheduled moment rather than from this frame, so a late
            // frame does not shift it.
            eventStart = next;
            next += Gap();
            int ev = eventIndex++;
            // An unpowered room skips this event.
            if (!Powered())
                return;
            pattern = took;
            Plan(ev);
            wasOn.Clear();
            foreach (Light l in lights)
                wasOn.Add(l != null && l.enabled);
            foreach (Animator a in animators)
                if (a != null)
                    a.enabled = false;
            // No sound here: each tube plays its own when it strikes at its offset (PlayTube, below).
        }
        float t = (float)(now - eventStart);
        // A clock that has moved back before the event start also ends it.
        if (t >= eventEnd || t < 0f)
        {
            Finish();
            return;
        }
        for (int i = 0; i < lights.Count; i++)
        {
            // Lights that were dark when the event began stay dark.
            if (lights[i] == null || !wasOn[i])
                continue;
            // Position in light i's pattern: time since its offset, scaled by its stretch.
            float dt = (t - offset[i]) / stretch[i];
            float[] curve = Patterns[pat[i]];
            if (dt < 0f || dt >= curve[curve.Length - 1])
            {
                // Before its offset or after its pattern ends, a tube stays lit.
                lights[i].enabled = true;
                continue;
            }
            // Each tube sounds once per event, on its first frame inside its pattern.
            if (!sounded[i])
            {
                sounded[i] = true;
                PlayTube(i);
            }
            int level = 0;
            // level counts the toggle times already reached, and an odd count means dark. For
            // example, pattern 0 at dt 0.10 has reached 0 and 0.07, so level is 2 and the tube is
            // lit.
            while (level < curve.Length && curve[level] <= dt)
                level++;
            lights[i].enabled = level % 2 == 0;
        }
        if (panels == null)
            panels = GetComponentInParent<PanelSync>();
        // This is asked once and cached. A null value means it has not been asked yet.
        if (panels != null && !perTube.HasValue)
            perTube = panels.SplitByLight(lights);
        if (panels != null && perTube == true)
        {
            tubeLit ??= new bool[lights.Count];
            for (int i = 0; i < lights.Count; i++)
            {
                // Only lights that were on when the event began drive their fixture.
                if (lights[i] == null || !wasOn[i])
                    continue;
                bool on = lights[i].enabled;
                // Fixtures are written only when their state changes. A cleared tubeSet forces a
                // full write on the first frame of each event.
                if (!tubeSet || tubeLit[i] != on)
                {
                    tubeLit[i] = on;
                    panels.SetFixture(lights[i].transform, on ? 1f : 0.04f);
                }
            }
            tubeSet = true;
            panels.Flicker(0.999f);
        }
        else if (panels != null)
        {
            int on = 0, lit = 0;
            for (int i = 0; i < lights.Count; i++)
                if (lights[i] != null && wasOn[i])
                {
                    lit++;
                    if (lights[i].enabled)
                        on++;
                }
            // The glow follows the share of tubes that are lit. For example, 2 of 4 on gives
            // Lerp(0.06, 1, 0.5) = 0.53. With no tube to follow, the glow stays full.
            panels.Flicker(lit > 0 ? Mathf.Lerp(0.06f, 1f, (float)on / lit) : 1f);
        }
    }

    private void Plan(int ev)
    {
        // Using ev + 1 keeps event 0 from being seeded by seedBase alone. The same seed on every
        // machine gives the same plan.
        int n = lights.Count;
        // Seeded per event: the first light starts at once, the others within
        // 1.1 seconds, each with its own pattern and stretch.
        var r = new System.Random(seedBase ^ ((ev + 1) * 7919));
        offset = new float[n];
        stretch = new float[n];
        length = new float[n];
        pat = new int[n];
        sounded = new bool[n];
        eventEnd = 0f;
        for (int i = 0; i < n; i++)
        {
            offset[i] = i == 0 ? 0f : (float)r.NextDouble() * 1.1f;
            pat[i] = r.Next(Patterns.Length);
            // Stretch lies in [0.75, 1.35). For example, pattern 1 (1.30 s) stretched by 1.2 runs
            // 1.56 s. The longest event is therefore about 1.1 + 1.30 × 1.35 ≈ 2.86 s.
            stretch[i] = 0.75f + (float)r.NextDouble() * 0.60f;
            length[i] = Patterns[pat[i]][Patterns[pat[i]].Length - 1] * stretch[i];
            eventEnd = Mathf.Max(eventEnd, offset[i] + length[i]);
        }
        // One seeded pick per light, per event, for the pitch of its own takes.
        clipPicks = new int[n];
        // These are drawn after the loop, so adding them does not shift the offsets, patterns or
        // stretches above.
        for (int i = 0; i < n; i++)
            clipPicks[i] = r.Next(1 << 16);
    }

    /// <summary>Plays light <paramref name="i"/>'s flicker sound from its own 3D source just below it, created on first use.</summary>
    private void PlayTube(int i)
    {
        if (lights[i] == null)
            return;
        tubes ??= new AudioSource[lights.Count];
        if (tubes[i] == null)
        {
            // The source is created on first use and parented here, so it goes when this object
            // does.
            var go = new GameObject("FlickerTube") { layer = 0 };
            go.transform.SetParent(transform, false);
            go.transform.position = lights[i].transform.position + Vector3.down * 0.35f;
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;       // 3D
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 2f;
            s.maxDistance = src != null ? Mathf.Max(16f, src.maxDistance) : 16f;
            s.volume = src != null ? src.volume : 0.55f;
            s.dopplerLevel = 0f;
            s.priority = 200;
            if (src != null)
                s.outputAudioMixerGroup = src.outputAudioMixerGroup;
            AudioOcclusion.Add(go, false, false);
            tubes[i] = s;
        }
        // The game's takes are used whenever any were found. Seeded pitch spans 0.94 to about
        // 1.06; a pick of 50 gives 0.94 + 50/97 × 0.12 ≈ 1.002. The wider spread comes from
        // UnityEngine.Random, not from the seeded stream.
        AudioClip c = VanillaFlicker() ?? AudioFactory.Flicker(pat[i]);
        // Our own takes (BR_) vary a few percent from one bulb to the next, seeded
        // per event; the game's takes get a wider random spread.
        tubes[i].pitch = c.name.StartsWith("BR_")
            ? 0.94f + (clipPicks[i] % 97) / 97f * 0.12f
            : Random.Range(0.85f, 1.12f);
        tubes[i].PlayOneShot(c);
        if (!loggedPlay)
        {
            // The flag is static, so only the first tube sound of the session is logged.
            loggedPlay = true;
            Plugin.Log.LogInfo($"[Flicker] {name}: tube flicker '{c.name}' ({HumLibrary.Flickers.Count} takes loaded).");
        }
    }

    /// <summary>One random take from the game's own flicker sounds, searched for among the loaded clips up to four times, 30 seconds apart; null while none is found.</summary>
    private static AudioClip VanillaFlicker()
    {
        // FindObjectsOfTypeAll scans every loaded clip, so it runs at most four times and stops
        // once every name has been found.
        if (vanilla.Count < VanillaNames.Length && Time.realtimeSinceStartup >= nextSearch)
        {
            if (flickerSearches++ < 4)
            {
                nextSearch = Time.realtimeSinceStartup + 30f;
                var all = Resources.FindObjectsOfTypeAll<AudioClip>();
                for (int i = 0; i < all.Length; i++)
                {
                    AudioClip c = all[i];
                    // Clips are deduplicated by name, since several loaded clips may share one.
                    if (c != null && System.Array.IndexOf(VanillaNames, c.name) >= 0 && !vanilla.Exists(v => v != null && v.name == c.name))
                        vanilla.Add(c);
                }
                // Destroyed clips compare equal to null in Unity and are dropped here.
                vanilla.RemoveAll(v => v == null);
                Plugin.Log.LogInfo($"[Flicker] game flicker sounds found: {vanilla.Count}/{VanillaNames.Length} ({string.Join(", ", vanilla.ConvertAll(v => v.name))}).");
            }
        }
        vanilla.RemoveAll(v => v == null);
        // A new random pick is made on every call.
        return vanilla.Count > 0 ? vanilla[Random.Range(0, vanilla.Count)] : null;
    }

    /// <summary>True while any of the lights is enabled and brighter than a trace.</summary>
    private bool Powered()
    {
        // Lights with near-zero intensity count as off.
        foreach (Light l in lights)
            if (l != null && l.enabled && l.intensity > 0.01f)
                return true;
        return false;
    }

    private void Finish()
    {
        if (panels != null)
            panels.Flicker(1f);
        if (panels != null && perTube == true)
            foreach (Light l in lights)
                if (l != null)
                    panels.SetFixture(l.transform, 1f);
        // This is cleared so the next event writes every fixture again.
        tubeSet = false;
        // Lights that were off at the start stay off, and the rest end lit.
        for (int i = 0; i < lights.Count; i++)
            if (lights[i] != null)
                lights[i].enabled = wasOn[i];
        foreach (Animator a in animators)
            if (a != null)
                a.enabled = true;
        pattern = -1;
    }

    private void OnDisable()
    {
        // If the component is disabled mid-event, this restores the lights, fixtures and
        // animators.
        if (pattern >= 0)
            Finish();
    }
}
