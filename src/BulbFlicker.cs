/*
 * Gives each room's fixtures a chance to flicker on a fixed schedule. Start collects fixtures and
 * their lights and animators, seeds a random from the room position and map seed, turns off about
 * 65% of rooms, and fast-forwards the schedule to the shared music clock. Update waits for the
 * next scheduled time, picks a pattern and a fixture, and toggles that fixture's lights along the
 * pattern. Finish, also reached through OnDisable, restores lights, animators and panel
 * brightness.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Makes a share of rooms' light fixtures flicker now and then. Timing and the
/// choice of fixture and pattern come from a position- and map-seeded random,
/// run against the shared music clock, so every client sees the same flicker.
/// </summary>
internal sealed class BulbFlicker : MonoBehaviour
{
    public const string FixturePrefix = "Fixture_";
    const double FaultyShare = 0.35;
    const double GapMin = 120d;
    const double GapMax = 360d;

    /// <summary>On/off switch times in seconds; the light is off from the first entry, then toggles at each.</summary>
    internal static readonly float[][] Patterns =
    {
        new[] { 0f, 0.05f, 0.11f, 0.14f, 0.38f, 0.43f, 0.47f, 0.52f, 0.95f },
        new[] { 0f, 0.03f, 0.06f, 0.09f, 0.13f, 0.6f, 0.68f, 0.71f, 1.4f },
        new[] { 0f, 0.22f, 0.27f, 0.31f, 0.36f, 0.39f, 0.75f },
        new[] { 0f, 0.04f, 0.09f, 0.12f, 0.16f, 0.2f, 0.26f, 0.29f, 0.85f, 0.9f, 1.6f },
    };

    /// <summary>
    /// Filled once in Start with direct children that carry the fixture prefix and have at least
    /// one light.
    /// </summary>
    readonly List<Fixture> fixtures = new();
    PanelSync panels;
    AudioSource src;
    System.Random rng;
    double next;
    double eventStart;
    int pattern = -1;
    Fixture current;

    void Start()
    {
        foreach (Transform child in transform)
        {
            if (!child.name.StartsWith(FixturePrefix)) continue;
            var fixture = new Fixture { Root = child };
            foreach (var light in child.GetComponentsInChildren<Light>(true))
            {
                fixture.Lights.Add(light);
                var anim = light.GetComponentInParent<Animator>(true);
                if (anim && !fixture.Animators.Contains(anim)) fixture.Animators.Add(anim);
            }
            if (fixture.Lights.Count > 0) fixtures.Add(fixture);
        }

        var p = transform.position;
        // Position is rounded to half-metre steps, and each axis is multiplied by its own large
        // constant before being mixed with the map seed.
        int seed = Mathf.RoundToInt(p.x * 2f) * 19349663 ^ Mathf.RoundToInt(p.y * 2f) * 83492791 ^
                   Mathf.RoundToInt(p.z * 2f) * 73856093 ^
                   (StartOfRound.Instance ? StartOfRound.Instance.randomMapSeed : 0) ^ 23319;
        rng = new System.Random(seed);
        // With no fixtures, or a roll above 0.35, the component stays disabled and never flickers.
        if (fixtures.Count == 0 || rng.NextDouble() > FaultyShare)
        {
            enabled = false;
            return;
        }

        panels = GetComponent<PanelSync>();
        var audio = transform.Find("FlickerAudio");
        if (audio) src = audio.GetComponent<AudioSource>();

        // Catch up with events already past on the shared clock, drawing the same numbers they would have.
        next = Gap();
        double now = MusicSpeaker.Clock;
        // Every skipped event uses up a pattern draw, a fixture draw and a gap draw, in the same
        // order as Update, which keeps the random sequence aligned with a client that ran from the
        // start.
        while (next < now)
        {
            rng.Next(Patterns.Length);
            rng.Next(fixtures.Count);
            next += Gap();
        }
    }

    /// <summary>
    /// Seconds until the next event, between 120 and 360.
    /// </summary>
    double Gap() => GapMin + rng.NextDouble() * (GapMax - GapMin);

    void Update()
    {
        double now = MusicSpeaker.Clock;
        if (pattern < 0)
        {
            if (now < next) return;
            // The draws and the gap advance happen before the power check, so a skipped event
            // still uses up the same numbers.
            int pick = rng.Next(Patterns.Length);
            var fixture = fixtures[rng.Next(fixtures.Count)];
            // The event is timed from its scheduled moment, not from the frame that noticed it.
            eventStart = next;
            next += Gap();
            if (!Powered(fixture)) return;
            pattern = pick;
            current = fixture;
            // Each light's state at the start is recorded, so only lights that were lit take part
            // in the toggling.
            fixture.WasOn.Clear();
            foreach (var light in fixture.Lights)
                fixture.WasOn.Add(light && light.enabled);
            // Animators are turned off for the event and turned back on in Finish.
            foreach (var anim in fixture.Animators)
                if (anim) anim.enabled = false;
            if (src)
            {
                src.transform.position = fixture.Lights[0] ? fixture.Lights[0].transform.position : fixture.Root.position;
                src.clip = AudioFactory.BulbFlicker(pattern);
                src.Play();
            }
        }

        var times = Patterns[pattern];
        float t = (float)(now - eventStart);
        if (t >= times[times.Length - 1] || t < 0f)
        {
            Finish();
            return;
        }
        int passed = 0;
        while (passed < times.Length && times[passed] <= t) passed++;
        bool on = passed % 2 == 0;
        for (int i = 0; i < current.Lights.Count; i++)
            if (current.Lights[i] && current.WasOn[i])
                current.Lights[i].enabled = on;
        // Panels are dimmed to 6% while off and set back to full while on.
        if (panels) panels.SetFixture(current.Root, on ? 1f : 0.06f);
    }

    static bool Powered(Fixture f)
    {
        foreach (var light in f.Lights)
            if (light && light.enabled && light.intensity > 0.01f)
                return true;
        return false;
    }

    void Finish()
    {
        if (current != null)
        {
            for (int i = 0; i < current.Lights.Count; i++)
                if (current.Lights[i])
                    current.Lights[i].enabled = current.WasOn[i];
            foreach (var anim in current.Animators)
                if (anim) anim.enabled = true;
            if (panels) panels.SetFixture(current.Root, 1f);
        }
        current = null;
        pattern = -1;
    }

    void OnDisable()
    {
        // Restores the fixture if the component is disabled in the middle of an event, so no
        // lights are left switched off.
        if (pattern >= 0) Finish();
    }

    sealed class Fixture
    {
        public Transform Root;
        public readonly List<Light> Lights = new();
        public readonly List<Animator> Animators = new();
        public readonly List<bool> WasOn = new();
    }
}
