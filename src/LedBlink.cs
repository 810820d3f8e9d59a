/*
 * Flashes the LEDs under this object on a schedule derived from its position and the shared clock.
 * Restart seeds a generator and steps the schedule forward to the present. Update turns the LEDs
 * on for 0.12 s at each blink time and reschedules if the clock goes backwards.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Briefly flashes its LEDs on a schedule seeded by position and the shared clock.
    internal sealed class LedBlink : MonoBehaviour
    {
        private Renderer[] leds;
        private System.Random rng;
        private double next;
        private double offAt;

        private void Start()
        {
            leds = GetComponentsInChildren<Renderer>(true);
            Restart();
            Set(false);
        }

        private void Restart()
        {
            rng = new System.Random(SharedRandom.Seed(transform.position, 31));
            // The first blink falls in the first 12 s, and later blinks follow every 8 to 14 s.
            // Stepping from this seeded start, clients with the same position and clock reach the
            // same schedule.
            next = rng.NextDouble() * 12d;
            offAt = 0d;
            double now = SharedRandom.Clock;
            while (next < now)
                next += 8d + rng.NextDouble() * 6d;
        }

        private void Update()
        {
            double now = SharedRandom.Clock;
            // A clock that moves back more than 30 s before the next blink starts the schedule
            // again from the seed.
            if (now < next - 30d) Restart();
            if (now >= next)
            {
                Set(true);
                // For example, with next = 10 and now = 10.05, the LEDs go off at 10.12 and the
                // next blink moves 8 to 14 s later.
                offAt = next + 0.12;
                while (next <= now)
                    next += 8d + rng.NextDouble() * 6d;
                return;
            }
            if (offAt > 0d && now >= offAt)
            {
                Set(false);
                offAt = 0d;
            }
        }

        private void Set(bool on)
        {
            foreach (Renderer led in leds)
            {
                if (led != null) led.enabled = on;
            }
        }
    }
}
