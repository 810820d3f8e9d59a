// Stand-in for UnityEngine.Networking's UnityWebRequest, UnityWebRequestMultimedia and DownloadHandlerAudioClip
// (Unity's web and audio engine is not available here): a request for a file:// address or a plain path reads
// the file when sent; an audio clip request decodes WAV (PCM 8/16/24/32-bit, float 32) into the clip's
// samples, and any other format ends in the request's error result.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal virtual string Receive(byte[] bytes) => null;
        /// <summary>
        /// Disposing frees nothing in this stub, whereas Unity's DownloadHandler releases its
        /// native buffers here.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType audioType;

        internal DownloadHandlerAudioClip(AudioType audioType) { this.audioType = audioType; }

        /// <summary>
        /// Both settings are stored but never read by Receive, so a clip is always decoded in full
        /// from WAV; in Unity they choose streaming and compressed loading.
        /// </summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override string Receive(byte[] bytes)
        {
            audioClip = Wav.Decode(bytes);
            return audioClip == null ? "Unable to decode the audio data (" + audioType + "): only WAV PCM can be read here" : null;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        readonly string url;

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Load();
            // In Unity the returned operation finishes on a later frame, but here the file is
            // already read, and result and error are set, before this returns with isDone true.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        // The whole request runs at once: there is no network here, only files.
        void Load()
        {
            string path = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                // Any http or https address fails here as ConnectionError, where Unity would fetch
                // it over the network.
                if (!uri.IsFile) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                path = uri.LocalPath;
            }
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            string failure = downloadHandler == null ? null : downloadHandler.Receive(File.ReadAllBytes(path));
            if (failure != null) { Fail(Result.DataProcessingError, failure); return; }
            result = Result.Success;
        }

        void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
    }

    // RIFF/WAVE reader: format 1 (integer PCM), 3 (IEEE float) and 0xFFFE (extensible, either of them).
    static class Wav
    {
        internal static AudioClip Decode(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || size > b.Length - body) size = b.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    return format == 0 ? null : Samples(b, body, size, format, channels, rate, bits);
                }
                pos = body + size + (size & 1);
            }
            return null;
        }

        static AudioClip Samples(byte[] b, int at, int size, int format, int channels, int rate, int bits)
        {
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == 3 && bits == 32;
            if (!pcm && !ieee || channels <= 0 || rate <= 0) return null;
            int width = bits / 8;
            int frames = size / (width * channels);
            if (frames <= 0) return null;
            var data = new float[frames * channels];
            for (int i = 0; i < data.Length; i++, at += width)
            {
                if (ieee) data[i] = BitConverter.ToSingle(b, at);
                else if (bits == 8) data[i] = (b[at] - 128) / 128f;
                else if (bits == 16) data[i] = BitConverter.ToInt16(b, at) / 32768f;
                else if (bits == 24) data[i] = ((b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) >> 8) / 8388608f;
                else data[i] = BitConverter.ToInt32(b, at) / 2147483648f;
            }
            var clip = AudioClip.Create("", frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
