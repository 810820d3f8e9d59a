// Stand-in for UnityEngine's AudioClip and AudioSettings (Unity's audio engine is not available here): a clip
// keeps its interleaved samples, which Create, SetData and GetData write and read; nothing is played.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2 }

    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : samples / (float)frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("An audio clip needs at least one sample.");
            if (channels <= 0) throw new ArgumentException("An audio clip needs at least one channel.");
            if (frequency <= 0) throw new ArgumentException("An audio clip needs a frequency above 0.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        public bool LoadAudioData() => true;

        // offsetSamples counts frames (one sample of every channel); past the clip's end both wrap to its start.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || data.Length == 0 || this.data.Length == 0 || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(at + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || data.Length == 0 || this.data.Length == 0 || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(at + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public struct AudioConfiguration
    {
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public sealed class AudioSettings
    {
        static AudioConfiguration configuration = new AudioConfiguration { numRealVoices = 32, numVirtualVoices = 512 };

        // The mixer's clock follows the frame clock here, as nothing is mixed.
        public static double dspTime => Time.timeAsDouble;
        public static AudioConfiguration GetConfiguration() => configuration;
    }
}
