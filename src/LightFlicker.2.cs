using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// On a faulty fixture, plays a scripted on/off sequence on its lights over the
/// flicker clip. Timing is seeded from the fixture position and the map seed, so
/// every player sees the identical pattern.
/// </summary>
internal sealed class LightFlicker : MonoBehaviour
{
    public const string AudioName = "FlickerAudio";

    // Share of fixtures that are faulty; fixtures named L0D_ fault far more often.
    double faultyShare = 0.35;

    // Seconds between events on one fixture; L0D_ fixtures flicker more often.
    double gapMin = 120;
    double gapMax = 360;

    // Switch times in seconds: the lights toggle at each one, starting off, and the
    // last entry ends the sequence.
    internal static readonly float[][] Patterns =
    {
        new[] { 0f, 0.07f, 0.16f, 0.22f, 0.45f, 0.52f, 0.9f },
        new[] { 0f, 0.05f, 0.1f, 0.35f, 0.4f, 0.43f, 0.5f, 1.15f, 1.3f },
        new[] { 0f, 0.12f, 0.2f, 0.24f, 0.6f },
    };

    readonly List<Light> lights = new();
    readonly List<Animator> animators = new();
    readonly List<bool> wasOn = new();
    AudioSource src;
    System.Random rng;
    int pattern = -1;
    double next;
    double eventStart;

    void Start()
    {
        foreach (var l in GetComponentsInChildren<Light>(true))
        {
            // Fire lights have their own flicker.
            if (l.GetComponentInParent<FireFlicker>(true) != null) continue;
            lights.Add(l);
            // Animators above the lights are held off for the duration of a sequence.
            var anim = l.GetComponentInParent<Animator>(true);
            if (anim != null && !animators.Contains(anim)) animators.Add(anim);
        }

        // Seed from the lamp position and map seed.
        var p = transform.position;
        // Positions are rounded to 0.5 m, so tiny float differences between clients give the same
        // seed.
        var seed = Mathf.RoundToInt(p.x * 2f) * 73856093 ^ Mathf.RoundToInt(p.y * 2f) * 19349663
                   ^ Mathf.RoundToInt(p.z * 2f) * 83492791
                   ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
        rng = new System.Random(seed);

        // Applied before the fault roll, so the L0D_ rates take effect for this fixture.
        if (name.StartsWith("L0D_")) { faultyShare = 0.85; gapMin = 35; gapMax = 120; }

        // The fault roll is the first draw, so every client agrees on which fixtures flicker.
        if (lights.Count == 0 || rng.NextDouble() > faultyShare) { enabled = false; return; }

        var sound = transform.Find(AudioName);
        if (sound != null) src = sound.GetComponent<AudioSource>();

        next = Gap();
        // Prime past rolls, so loading later does not change timing.
        var prime = MusicSpeaker.Clock;
        // Each past event consumed one pattern roll and one gap, so both are replayed to keep the
        // stream aligned.
        while (next < prime) { rng.Next(Patterns.Length); next += Gap(); }
    }

    double Gap() => gapMin + rng.NextDouble() * (gapMax - gapMin);

    void Update()
    {
        var clock = MusicSpeaker.Clock;
        if (pattern < 0)
        {
            if (clock < next) return;
            // Always consume the roll so timing stays fixed, but only a powered
            // fixture runs the sequence.
            var nextPattern = rng.Next(Patterns.Length);
            eventStart = next;
            next += Gap();
            // When unpowered, the roll and gap are still consumed, keeping the sequence identical
            // across clients.
            if (!Powered()) return;
            pattern = nextPattern;
            wasOn.Clear();
            // Lights already off stay off and are restored as they were.
            foreach (var l in lights) wasOn.Add(l != null && l.enabled);
            foreach (var a in animators) if (a != null) a.enabled = false;
            if (src != null) { src.clip = AudioFactory.Flicker(pattern); src.Play(); }
        }

        var t = Patterns[pattern];
        var et = (float)(clock - eventStart);
        // A negative elapsed time means the clock went backwards, so the sequence is ended.
        if (et >= t[t.Length - 1] || et < 0) { Finish(); return; }
        var i = 0;
        while (i < t.Length && t[i] <= et) i++;
        // Even counts of passed switch times mean on. Right at 0 s, one time has passed, so the
        // lights start off.
        var on = i % 2 == 0;
        for (var k = 0; k < lights.Count; k++)
            if (lights[k] != null && wasOn[k]) lights[k].enabled = on;
    }

    bool Powered()
    {
        foreach (var l in lights)
            if (l != null && l.enabled && l.intensity > 0.01f) return true;
        return false;
    }

    void Finish()
    {
        for (var k = 0; k < lights.Count; k++)
            if (lights[k] != null) lights[k].enabled = wasOn[k];
        foreach (var a in animators) if (a != null) a.enabled = true;
        pattern = -1;
    }

    void OnDisable()
    {
        // Restores the lights and animators if the component is disabled mid-sequence.
        if (pattern >= 0) Finish();
    }
}
