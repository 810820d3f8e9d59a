using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0;

internal sealed class VentCover : MonoBehaviour {
    internal const string Name = "VentCover";
    private const float OpenAngle = 100f;
    private const float FallTime = 0.32f;

    /// <summary>
    /// Reads the game's private ventIsOpen flag through a cached field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyVent, bool> IsOpen =
        AccessTools.FieldRefAccess<EnemyVent, bool>("ventIsOpen");

    internal EnemyVent Vent;
    private float openedAt = -1f;

    private void Update() {
        if (Vent == null) return;
        // A negative openedAt means the cover has not opened yet. Once it is set it is never
        // reset, so a cover stays open even if the vent closes again.
        if (openedAt < 0f) {
            if (IsOpen(Vent)) {
                openedAt = Time.time;
                return;
            }
            // Closed: if the hissing's on, make the cover rattle a little. That
            // is down to the game's own vent volume.
            var hiss = Vent.ventAudio;
            // The volume is clamped, so the rattle tilt never exceeds 2.2 degrees. With missing or
            // silent audio the cover rests flat.
            float s = hiss != null && hiss.isPlaying ? Mathf.Clamp01(hiss.volume) * 2.2f : 0f;
            transform.localRotation = s > 0f
                ? Quaternion.Euler(s * (Mathf.PerlinNoise(Time.time*23f, 0.3f) - .5f) * 2f, 0f,
                    s * (Mathf.PerlinNoise(0.7f, Time.time*19f) - .5f))
                : Quaternion.identity;
            return;
        }
        // Open: fall forward on ease-in and let it flop once at the bottom.
        float t = (Time.time - openedAt) / FallTime, a;
        // For example, t=0.5 gives 25° and t=1 gives 100°. The bounce peaks at 91° when t=1.25 and
        // settles at 100° by t=1.5.
        a = t < 1f ? OpenAngle * t * t : t < 1.5f ? OpenAngle - 9f * Mathf.Sin((t-1f)/0.5f*Mathf.PI) : OpenAngle;
        transform.localRotation = Quaternion.Euler(a, 0f, 0f);
        if (t >= 1.5f) enabled = false; // nothing left to animate; stop ticking every frame
    }
}
