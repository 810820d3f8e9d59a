using UnityEngine;

namespace BackroomsLevel0
{
    // Distance culling for looping level sources. When the listener is further
    // than the source's max distance plus a margin, playback pauses; once the
    // listener comes back in range it resumes at a loop time derived from the
    // source's position and name. Looping sources that were set to play on awake
    // start only once the listener is near.
    internal sealed class AudioCull : MonoBehaviour
    {
        /// <summary>
        /// Half a second between checks, so a resume or a pause can land up to that long after the
        /// listener crosses the range.
        /// </summary>
        private const float CheckEvery = 0.5f;
        /// <summary>
        /// Three units of slack past maxDistance, so the pause falls where the source is already
        /// silent.
        /// </summary>
        private const float Margin = 3f;

        private AudioSource src;
        private bool paused;
        private float next;
        [SerializeField]
        private bool startWhenNear;

        public static void Add(GameObject go, int priority)
        {
            var source = go.GetComponent<AudioSource>();
            if (source == null)
                return;

            source.priority = priority;
            // Calling Add again on one object reuses its AudioCull rather than stacking a second
            // one.
            var cull = go.GetComponent<AudioCull>() ?? go.AddComponent<AudioCull>();
            if (source.loop && source.playOnAwake)
            {
                // Play on awake is turned off so the source starts from Update, only once the
                // listener is within range.
                source.playOnAwake = false;
                cull.startWhenNear = true;
            }
        }

        private void Awake()
        {
            src = GetComponent<AudioSource>();
            // A random first check inside one interval spreads many sources over different frames.
            next = UnityEngine.Random.value * CheckEvery;
        }

        private void Update()
        {
            // Only looping sources are culled; a one-shot is left to finish on its own.
            if (src == null || !src.loop || UnityEngine.Time.time < next)
                return;
            next = UnityEngine.Time.time + CheckEvery;

            var listener = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            if (listener == null)
                return;

            var reach = src.maxDistance + Margin;
            // Squared lengths are compared, so no square root is taken; with maxDistance 20 the
            // limit is 23 squared, 529.
            var far = (listener.transform.position - transform.position).sqrMagnitude > reach * reach;

            if (startWhenNear)
            {
                if (far)
                {
                    // A source already started by other code is paused and handed to the normal
                    // resume path, which sets paused.
                    if (src.isPlaying)
                    {
                        src.Pause();
                        paused = true;
                        startWhenNear = false;
                    }
                    return;
                }

                startWhenNear = false;
                if (src.clip != null)
                    src.time = SharedRandom.LoopTime(transform.position, MusicSpeaker.StableHash(name), src.clip.length);
                src.Play();
                return;
            }

            if (far && src.isPlaying)
            {
                src.Pause();
                paused = true;
                return;
            }

            if (!far && paused)
            {
                // The offset is set after the resume, so playback jumps to the derived time rather
                // than carrying on from the paused spot.
                src.UnPause();
                paused = false;
                if (src.clip != null)
                    src.time = SharedRandom.LoopTime(transform.position, MusicSpeaker.StableHash(name), src.clip.length);
            }
        }

        // Lower number wins voice stealing under load; 128 is the engine default.
        internal static class Priority
        {
            public const int Door = 150;
            public const int SpeakerRoom = 160;
            public const int Music = 170;
            public const int Tv = 170;
            public const int Fire = 190;
            public const int Flicker = 200;
            public const int Water = 210;
            public const int Hum = 230;
            public const int Ambient = 240;
        }
    }

    // Adds the raycast muffle to a source, optionally with the vanilla
    // OccludeAudio reverb routing on top.
    internal static class AudioOcclusion
    {
        public static void Add(UnityEngine.GameObject go, bool reverb = false)
        {
            if (go == null || go.GetComponent<SoundMuffle>() != null)
                return;
            go.AddComponent<SoundMuffle>();
            if (!reverb)
                return;
            var route = go.AddComponent<OccludeAudio>();
            route.useReverb = true;
            route.overridingLowPass = false;
        }
    }

    // Low pass on a source, closed down to a share of its cutoff while a wall
    // stands between the listener and the source.
    internal sealed class SoundMuffle : MonoBehaviour
    {
        /// <summary>
        /// A muffled source closes to 18% of its own cutoff, so a 10000 cutoff drops to 1800.
        /// </summary>
        private const float MuffledShare = 0.18f;
        private const float OpenCutoff = 10000f;
        // The raycasts run a quarter of a second apart.
        private const float CheckEvery = 0.25f;
        // The ray ends this short of the source.
        private const float EndGap = 0.2f;
        // Geometry only, the 'Room' layer.
        private const int RoomMask = 1 << 8;

        private UnityEngine.AudioLowPassFilter filter;
        private AudioSource src;
        private float current;
        private float next;
        private bool occluded;
        private bool silent;
        private float cap = OpenCutoff;

        private void Awake()
        {
            src = GetComponent<AudioSource>();
            filter = GetComponent<UnityEngine.AudioLowPassFilter>();
            // An existing filter's cutoff becomes the open ceiling, so the muffle never opens it
            // further than it was set.
            if (filter != null)
                cap = filter.cutoffFrequency;
            else
            {
                filter = gameObject.AddComponent<UnityEngine.AudioLowPassFilter>();
                filter.cutoffFrequency = cap;
            }

            current = cap;
            next = UnityEngine.Random.value * CheckEvery;
        }

        private void LateUpdate()
        {
            if (filter == null)
                return;
            if (src != null && !src.isPlaying)
            {
                // Nothing sounding: the first cue out of cover must not swell in
                // from the muffled cutoff instead of snapping to its own.
                next = 0f;
                silent = true;
                return;
            }

            if (UnityEngine.Time.time >= next)
            {
                next = UnityEngine.Time.time + CheckEvery;
                occluded = Blocked();
            }

            var target = occluded ? cap * MuffledShare : cap;
            current = silent
                ? target
                : UnityEngine.Mathf.Lerp(current, target, UnityEngine.Time.deltaTime * 8f);
            silent = false;
            filter.cutoffFrequency = current;
        }

        private bool Blocked()
        {
            var listenerObject = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            if (listenerObject == null)
                return false;

            var listener = listenerObject.transform.position;
            var toSource = transform.position - listener;
            var distance = toSource.magnitude;
            // Closer than 0.4 units the ray direction is unreliable, so the sound is treated as
            // open.
            if (distance < 0.4f)
                return false;
            // Past the fade end the cue is already inaudible.
            if (src != null && distance > src.maxDistance + 2f)
                return true;

            var hit = UnityEngine.Physics.RaycastNonAlloc(
                listener, toSource / distance, hits, distance - EndGap, RoomMask,
                UnityEngine.QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hit; i++)
            {
                var col = hits[i].collider;
                // Hits on colliders whose name starts with "Col_Clear" are passed over; any other
                // hit means a wall.
                if (col != null && !col.name.StartsWith("Col_Clear"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One shared buffer keeps raycasts allocation free; beyond 24 hits the rest are not
        /// reported.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[24];
    }
}
