/*
 * Makes a seeded share of fixture groups flicker now and then. Start collects the child fixtures,
 * seeds a random generator from the group's position and the map seed, and disables the component
 * for most groups. It then schedules events on MusicSpeaker.Clock and replays the random picks up
 * to the current clock, so that groups with the same seed and clock choose the same events. Update
 * starts an event, saving light states and pausing animators, toggles the lights by the chosen
 * pattern, and Finish puts everything back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Every few minutes one fixture's lights flicker out in one of a few patterns, with a
/// sputter from the flicker audio source, and then return to the state they were in.</summary>
sealed class BulbFlicker : MonoBehaviour
{
    public const string FixturePrefix = "Fixture_";

    /// <summary>
    /// A group stays enabled only if its first random draw is at most 0.35. Event gaps are drawn
    /// uniformly between 120 and 360 seconds.
    /// </summary>
    const double FaultyShare = 0.35;
    const double GapMin = 120, GapMax = 360;

    // Toggle times in seconds from the event's start: the lights go off at the first and the
    // event ends at the last.
    internal static readonly float[][] Patterns =
    {
        new[] {0f, .05f, .11f, .14f, .38f, .43f, .47f, .52f, .95f},
        new[] {0f, .03f, .06f, .09f, .13f, .6f, .68f, .71f, 1.4f},
        new[] {0f, .22f, .27f, .31f, .36f, .39f, .75f},
        new[] {0f, .04f, .09f, .12f, .16f, .2f, .26f, .29f, .85f, .9f, 1.6f},
    };

    /// <summary>
    /// WasOn lines up with Lights by index and is filled when an event starts.
    /// </summary>
    sealed class Fixture
    {
        public Transform Root;
        public readonly List<Light> Lights = new();
        public readonly List<Animator> Animators = new();
        public readonly List<bool> WasOn = new();
    }

    readonly List<Fixture> fixtures = new();
    PanelSync panels;
    AudioSource src;
    System.Random rng;
    /// <summary>
    /// MusicSpeaker.Clock time of the next scheduled event; pattern −1 means no event is running.
    /// </summary>
    double next;

    int pattern = -1;
    double eventStart;
    Fixture current;

    void Start()
    {
        foreach (Transform c in transform)
        {
            if (!c.name.StartsWith(FixturePrefix)) continue;
            var f = new Fixture { Root = c };
            foreach (var l in c.GetComponentsInChildren<Light>(true))
            {
                f.Lights.Add(l);
                // Animators are found from each light upward and kept once each, so Update can
                // pause them.
                var a = l.GetComponentInParent<Animator>(true);
                if (a != null && !f.Animators.Contains(a)) f.Animators.Add(a);
            }
            if (f.Lights.Count > 0) fixtures.Add(f);
        }
        var p = transform.position;
        // Built from the position rounded to half metres and the map seed, so the same layout
        // gives the same seed.
        int seed = Mathf.RoundToInt(p.x * 2) * 19349663 ^ Mathf.RoundToInt(p.y * 2) * 83492791
            ^ Mathf.RoundToInt(p.z * 2) * 73856093 ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ 23319;
        rng = new System.Random(seed);
        if (fixtures.Count == 0 || rng.NextDouble() > FaultyShare) { enabled = false; return; }
        panels = GetComponent<PanelSync>();
        var aud = transform.Find("FlickerAudio");
        if (aud != null) src = aud.GetComponent<AudioSource>();
        next = Gap();
        // Consume the random picks of every cycle that ran before this session began, so this
        // fixture picks the next events exactly as it would have.
        double R = MusicSpeaker.Clock;
        // Every skipped cycle draws the same two picks as Update, which keeps this generator's
        // sequence in step.
        while (next < R)
        {
            rng.Next(Patterns.Length);
            rng.Next(fixtures.Count);
            next += Gap();
        }
    }

    double Gap() { return GapMin + rng.NextDouble() * (GapMax - GapMin); }

    void Update()
    {
        double t = MusicSpeaker.Clock;
        if (pattern < 0)
        {
            if (t < next) return;
            int pat = rng.Next(Patterns.Length);
            int fx = rng.Next(fixtures.Count);
            // The event is timed from its scheduled moment, not from now. A late frame therefore
            // starts partway through the pattern, or finishes at once if it is past the end.
            eventStart = next;
            next += Gap();
            var f = fixtures[fx];
            // An unpowered fixture skips the event, but both picks have already been drawn, so the
            // sequence stays aligned.
            if (!Powered(f)) return;
            pattern = pat; current = f;
            // Record current state, then stop the animators from driving the lights.
            f.WasOn.Clear();
            foreach (var l in f.Lights) f.WasOn.Add(l != null && l.enabled);
            // The animators are paused so they do not override the lights' enabled state during
            // the event.
            foreach (var a in f.Animators) if (a != null) a.enabled = false;
            if (src != null)
            {
                src.transform.position = f.Lights[0] != null ? f.Lights[0].transform.position : f.Root.position;
                src.clip = AudioFactory.BulbFlicker(pattern);
                src.Play();
            }
        }

        var times = Patterns[pattern];
        float dt = (float)(t - eventStart);
        if (dt >= times[times.Length - 1] || dt < 0) { Finish(); return; }
        // seg counts the toggle times already passed; an odd count means off. With pattern 0 at dt
        // 0.12, three times (0, .05, .11) have passed, so the lights are off. At dt 0.06 two have
        // passed, so they are on.
        int seg = 0; while (seg < times.Length && times[seg] <= dt) seg++;
        bool on = seg % 2 == 0;
        for (int i = 0; i < current.Lights.Count; i++)
        {
            var l = current.Lights[i];
            // Only lights that were on are toggled; lights that were off stay off.
            if (l != null && current.WasOn[i]) l.enabled = on;
        }
        if (panels != null) panels.SetFixture(current.Root, on ? 1f : 0.06f);
    }

    /// <summary>
    /// A fixture counts as powered if any light is enabled with intensity above 0.01.
    /// </summary>
    static bool Powered(Fixture f)
    {
        foreach (var l in f.Lights) if (l != null && l.enabled && l.intensity > 0.01f) return true;
        return false;
    }

    void Finish()
    {
        if (current != null)
        {
            for (int i = 0; i < current.Lights.Count; i++)
                if (current.Lights[i] != null) current.Lights[i].enabled = current.WasOn[i];
            foreach (var a in current.Animators) if (a != null) a.enabled = true;
            if (panels != null) panels.SetFixture(current.Root, 1f);
        }
        current = null; pattern = -1;
    }

    /// <summary>
    /// Disabling the component mid-event restores the lights and animators.
    /// </summary>
    void OnDisable() { if (pattern >= 0) Finish(); }
}
