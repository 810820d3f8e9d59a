using UnityEngine;

namespace BackroomsLevel0
{
    // Pauses looping sources while the listener is beyond their max distance (plus a
    // margin) and resumes them at a position-derived loop time. Sources that played on
    // awake are held back and only start once the listener first comes near.
    internal sealed class AudioCull : MonoBehaviour
    {
        // Shared source priorities.
        internal static class Priority
        {
            public const int Door = 150, SpeakerRoom = 160, Music = 170, Tv = 170, Fire = 190, Flicker = 200, Water = 210,
                             Hum = 230, Ambient = 240;
        }

        AudioSource src;
        bool paused;
        float next;
        [SerializeField] bool startWhenNear;

        // Sets the source's priority and adds the culling component; a looping source
        // that plays on awake is switched to start when the listener is near.
        public static void Add(GameObject go, int priority)
        {
            AudioSource s = go.GetComponent<AudioSource>();
            if (s == null) return;
            s.priority = priority;
            // An existing component is reused, so calling Add twice leaves one AudioCull.
            AudioCull c = go.GetComponent<AudioCull>() ?? go.AddComponent<AudioCull>();
            if (s.loop && s.playOnAwake)
            {
                s.playOnAwake = false;
                c.startWhenNear = true;
            }
        }

        void Awake()
        {
            src = GetComponent<AudioSource>();
            // A random start phase spreads the half-second checks so the sources don't all test on
            // the same frame.
            next = Random.value * Step;
        }

        const float Step = 0.5f;
        const float Margin = 3f;

        void Update()
        {
            // Non-looping sources are never paused or resumed here.
            if (src == null || !src.loop || Time.time < next) return;
            next = Time.time + Step;
            AudioListener l = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            if (l == null) return;
            // With maxDistance 20, the source pauses once the listener is beyond 23 units. The
            // squared compare avoids a square root.
            float r = src.maxDistance + Margin;
            bool away = (l.transform.position - transform.position).sqrMagnitude > r * r;
            if (startWhenNear)
            {
                if (away)
                {
                    // A held-back source that is already playing while far away is paused and
                    // handed to the normal paused/resume path below.
                    if (src.isPlaying) { src.Pause(); paused = true; startWhenNear = false; }
                }
                else
                {
                    startWhenNear = false;
                    // The start point comes from position and name rather than from when the
                    // listener arrived.
                    if (src.clip != null) src.time = SharedRandom.LoopTime(transform.position, MusicSpeaker.StableHash(name), src.clip.length);
                    src.Play();
                }
                return;
            }
            if (away && src.isPlaying) { src.Pause(); paused = true; }
            else if (!away && paused)
            {
                src.UnPause(); paused = false;
                // The loop time is set after UnPause, so a resumed source jumps to its
                // position-derived point.
                if (src.clip != null) src.time = SharedRandom.LoopTime(transform.position, MusicSpeaker.StableHash(name), src.clip.length);
            }
        }
    }
}
