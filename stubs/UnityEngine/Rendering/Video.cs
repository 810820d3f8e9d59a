// Stand-in for UnityEngine.Video's VideoPlayer and its enums (Unity's own engine is not available here): the
// settings are kept; no video is decoded, so Prepare ends, on the next frame as Unity's events come, in
// errorReceived (the file cannot be read, or it cannot be decoded here), which the callers handle.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { Url = 1 }
    public enum VideoRenderMode { RenderTexture = 2 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2 }
    public enum VideoAspectRatio { FitHorizontally = 2, FitInside = 3 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        // Nothing is ever prepared here, so prepareCompleted is kept but never raised.
#pragma warning disable CS0067
        public event EventHandler prepareCompleted;
#pragma warning restore CS0067
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public bool isLooping { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool skipOnDrop { get; set; } = true;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        double timeField;
        public double time
        {
            get => timeField;
            set
            {
                timeField = value;
                if (isPrepared) Later(() => seekCompleted?.Invoke(this));
            }
        }

        bool[] tracks = new bool[0];
        AudioSource[] targets = new AudioSource[0];

        public void Prepare()
        {
            if (isPrepared) return;
            string path = url;
            if (source == VideoSource.Url && url != null && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile) path = u.LocalPath;
            string message = path == null || !File.Exists(path)
                ? "VideoPlayer cannot play url : " + url + " (Cannot read file.)"
                : "VideoPlayer cannot play url : " + url + " (no video decoder in this host)";
            Later(() => errorReceived?.Invoke(this, message));
        }

        public void Play()
        {
            if (!isPrepared) { Prepare(); return; }
            isPlaying = true;
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            timeField = 0;
        }

        // Unity raises the player's events from its own loop, after the call that caused them.
        void Later(Action raise)
        {
            if (gameObject == null) { raise(); return; }
            var e = gameObject.AddComponent<VideoPlayerEvents>();
            e.hideFlags = HideFlags.HideAndDontSave;
            e.player = this;
            e.raise = raise;
        }

        sealed class VideoPlayerEvents : MonoBehaviour
        {
            internal VideoPlayer player;
            internal Action raise;

            void Update()
            {
                Destroy(this);
                if (player != null) raise?.Invoke();
            }
        }
    }
}
