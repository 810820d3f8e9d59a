using System;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Briefly flashes the child renderers now and then, on a schedule seeded from the
/// position and driven by the shared clock.
/// </summary>
internal sealed class LedBlink : MonoBehaviour
{
    Renderer[] leds;
    System.Random rng;
    double next;
    double offAt;

    void Start()
    {
        // The true argument includes inactive children.
        leds = GetComponentsInChildren<Renderer>(true);
        Restart();
        Set(false);
    }

    void Restart()
    {
        // Seeded from the position, so every client plans the same blinks.
        rng = new System.Random(SharedRandom.Seed(transform.position, 31));
        // The first blink falls within 0–12 s; later gaps are 8–14 s.
        next = rng.NextDouble() * 12;
        offAt = 0;
        var clock = SharedRandom.Clock;
        while (next < clock) next += 8 + rng.NextDouble() * 6; // first planned slot in the future
    }

    void Update()
    {
        var clock = SharedRandom.Clock;
        // A reset clock is a new timeline.
        if (clock < next - 30) Restart();

        if (clock >= next)
        {
            Set(true);
            // Each flash lasts 0.12 s after its scheduled time, not after the frame that noticed
            // it.
            offAt = next + 0.12;
            while (next <= clock) next += 8 + rng.NextDouble() * 6; // the next scheduled slot, in the future
        }
        else if (offAt > 0 && clock >= offAt)
        {
            Set(false);
            offAt = 0;
        }
    }

    void Set(bool on)
    {
        foreach (var r in leds)
            if (r != null) r.enabled = on;
    }
}
