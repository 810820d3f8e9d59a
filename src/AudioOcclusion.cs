using UnityEngine;

namespace BackroomsLevel0
{
    // Adds wall/floor muffling to a sound source, optionally with a reverb-using OccludeAudio.
    internal static class AudioOcclusion
    {
        public static void Add(GameObject go, bool reverb = false, bool softOwnRoom = false)
        {
            // A second call on the same object does nothing, so the first call's reverb and
            // softOwnRoom settings stay.
            if (go == null || go.GetComponent<SoundMuffle>() != null) return;
            go.AddComponent<SoundMuffle>().SoftOwnRoom = softOwnRoom;
            if (reverb) { OccludeAudio o = go.AddComponent<OccludeAudio>(); o.useReverb = true; o.overridingLowPass = false; }
        }
    }

    // Lowers a source's low-pass cutoff while walls or floors lie between it and the
    // listener. With SoftOwnRoom, walls of the source's own tile only muffle partly.
    // The cutoff is eased toward its target rather than stepped.
    internal sealed class SoundMuffle : MonoBehaviour
    {
        AudioLowPassFilter filter; AudioSource src; float cap = 10000f, current, next, written = -1f;
        bool occluded, light, silent;
        public bool SoftOwnRoom;
        Transform ownRoom;                     // the tile the source sits in
        bool ownRoomSought;
        const float MuffledShare = 0.18f, OwnRoomShare = 0.6f, OpenCutoff = 10000f, CheckEvery = 0.25f, EndGap = 0.2f;
        // Layer 8 only.
        const int RoomMask = 1 << 8;
        /// <summary>
        /// Shared by all instances. Hits beyond 24 on one ray are dropped.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[24];
        internal int Walls, Floors;

        void Awake()
        {
            src = GetComponent<AudioSource>();
            filter = GetComponent<AudioLowPassFilter>();
            // An existing filter's cutoff becomes the cap. Otherwise a new filter is opened at
            // 10000 Hz.
            if (filter != null) cap = filter.cutoffFrequency;
            else (filter = gameObject.AddComponent<AudioLowPassFilter>()).cutoffFrequency = cap;
            current = cap;
            next = Random.value * 0.25f;
        }

        void LateUpdate()
        {
            if (filter == null) return;
            // While stopped, next is 0, so a check runs on the first playing frame. silent makes
            // that frame jump straight to the target instead of easing.
            if (src != null && !src.isPlaying) { next = 0f; silent = true; return; }
            if (Time.time >= next) { next = Time.time + CheckEvery; occluded = Blocked(); }
            // With a cap of 10000, the cutoff is 1800 behind walls or floors and 6000 behind
            // own-room walls only. occluded outranks light.
            float target = occluded ? cap * MuffledShare : light ? cap * OwnRoomShare : cap;
            // At 60 fps this closes about 13% of the remaining gap each frame.
            current = silent ? target : Mathf.Lerp(current, target, Time.deltaTime * 8f);
            silent = false;
            // Writes only on changes over 1 Hz. written starts at -1, so the first frame always
            // writes.
            if (Mathf.Abs(current - written) > 1f) { filter.cutoffFrequency = current; written = current; }
        }

        // Whether walls or floors stand between the listener and the source; a source
        // beyond its hearable range counts as blocked.
        bool Blocked()
        {
            Walls = 0; Floors = 0; light = false;
            if (SoftOwnRoom && !ownRoomSought)
            {
                ownRoomSought = true;
                DunGen.Tile tile = GetComponentInParent<DunGen.Tile>();
                ownRoom = tile != null ? tile.transform : null;
            }
            int own = 0;
            AudioListener l = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            if (l == null) return false;
            Vector3 origin = l.transform.position, to = transform.position - origin;
            float range = to.magnitude;
            if (range < 0.4f) return false;
            // Out of range counts as three walls, so Walls reads as blocked.
            if (src != null && range > src.maxDistance + 2f) { Walls = 3; return true; }
            // Each collider is counted once, however often the ray hits it.
            int n = Physics.RaycastNonAlloc(origin, to / range, hits, range - EndGap, RoomMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                // Colliders named Col_Clear never block.
                if (c == null || c.name.StartsWith("Col_Clear")) continue;
                bool dup = false;
                for (int j = 0; j < i; j++) if (hits[j].collider == c) { dup = true; break; }
                if (dup) continue;
                // A normal with |y| over 0.7 is a floor or ceiling. Walls of the source's own tile
                // only set light and never add to Walls. Own-tile floors still count as Floors.
                if (ownRoom != null && c.transform.IsChildOf(ownRoom) && Mathf.Abs(hits[i].normal.y) <= 0.7f) own++;
                else if (Mathf.Abs(hits[i].normal.y) > 0.7f) Floors++;
                else Walls++;
            }
            light = own > 0;
            return Walls + Floors > 0;
        }
    }
}
