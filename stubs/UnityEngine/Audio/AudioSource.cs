// Stand-in for UnityEngine's AudioSource, AudioListener, the audio filters and UnityEngine.Audio's
// AudioMixerGroup (Unity's audio engine is not available here): settings are kept and read back; a source
// that is told to play counts as playing for its clip's length (or until stopped, when it loops) on the frame
// clock, and makes no sound.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public enum AudioReverbPreset { User = 27 }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        bool playing, paused, woken;
        double startedAt;       // frame-clock time at which the clip's first sample plays
        float startOffset;      // where in the clip it started
        double oneShotsUntil;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        AnimationCurve customRolloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => customRolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => customRolloff;

        // Seconds of the clip played so far, on the frame clock.
        float Elapsed => (float)(Time.timeAsDouble - startedAt) * Mathf.Abs(pitch);

        // A clip that has played to its end stops, as Unity's does, and its time goes back to 0. A source
        // set to play on awake starts when it is first looked at live (the stand-in engine calls no
        // Awake on engine components), unless it was played or stopped before.
        void Settle()
        {
            if (!woken && isActiveAndEnabled)
            {
                woken = true;
                if (playOnAwake && clip != null && !playing && !paused)
                {
                    playing = true;
                    startOffset = 0f;
                    startedAt = Time.timeAsDouble;
                }
            }
            if (playing && !loop && (clip == null || startOffset + Elapsed >= clip.length))
            {
                playing = false;
                startOffset = 0f;
            }
        }

        public bool isPlaying
        {
            get
            {
                Settle();
                if (!isActiveAndEnabled) return false;
                return playing || Time.timeAsDouble < oneShotsUntil;
            }
        }

        public float time
        {
            get
            {
                Settle();
                if (clip == null || clip.length <= 0f) return 0f;
                if (!playing) return startOffset;
                float t = startOffset + Mathf.Max(0f, Elapsed);
                return loop ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set
            {
                Settle();
                startOffset = value;
                startedAt = Time.timeAsDouble;
            }
        }

        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set => time = clip == null ? 0f : value / (float)clip.frequency;
        }

        public void Play() => PlayScheduled(Time.timeAsDouble);

        public void PlayScheduled(double time)
        {
            // A stopped or paused source starts where its time was set; a playing one starts over.
            Settle();
            if (playing) startOffset = 0f;
            playing = woken = true;
            paused = false;
            startedAt = time;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || pitch == 0f) return;
            double end = Time.timeAsDouble + clip.length / Mathf.Abs(pitch);
            if (end > oneShotsUntil) oneShotsUntil = end;
        }

        public void Stop()
        {
            playing = paused = false;
            woken = true;
            startOffset = 0f;
            oneShotsUntil = 0;
        }

        public void Pause()
        {
            Settle();
            if (!playing) return;
            startOffset = time;
            playing = false;
            paused = true;
        }

        public void UnPause()
        {
            Settle();
            if (!paused) return;
            paused = false;
            playing = true;
            startedAt = Time.timeAsDouble;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float decayHFRatio { get; set; } = 0.5f;
        public float reflectionsLevel { get; set; } = -10000f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; } = 0.04f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }
}
