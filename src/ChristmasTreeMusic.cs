using System.Collections;
using System.IO;
using DunGen;
using UnityEngine;
using UnityEngine.Networking;

namespace BackroomsLevel0
{
    /// <summary>Music box for the Christmas tree room: plays the `christmas_tree.*` clip from the
    /// Sounds folder while the listener is inside the tile, fading in and out, in phase with a shared clock.</summary>
    internal sealed class ChristmasTreeMusic : MonoBehaviour
    {
        public const string EmitterName = "ChristmasTreeMusic";
        const float Resync = 0.35f, FadeSpeed = 1.2f;
        public static AudioClip Clip;          // one clip shared by every room
        static int audibleFrame = -10, insideFrame = -10;
        AudioSource src;
        Tile tile;

        /// <summary>A tree emitter was audible within the last few frames.</summary>
        public static bool Audible => Time.frameCount - audibleFrame < 3;
        /// <summary>The listener stood inside a tree's tile within the last few frames.</summary>
        public static bool ListenerInside => Time.frameCount - insideFrame < 3;

        /// <summary>Looks for a christmas_tree.* file in the folder and loads it in the background.</summary>
        public static void LoadAsync(string folder)
        {
            if (!Directory.Exists(folder)) return;
            string file = null;
            // The first match in directory order wins; the extension picks the decoder and
            // anything besides mp3 or wav is read as Ogg Vorbis.
            foreach (string f in Directory.GetFiles(folder))
                if (Path.GetFileNameWithoutExtension(f).StartsWith("christmas_tree", System.StringComparison.OrdinalIgnoreCase)) { file = f; break; }
            if (file == null) { Plugin.Log.LogWarning("[Christmas] no Sounds/christmas_tree.* found: the tree stays silent."); return; }
            var go = new GameObject("BackroomsChristmasLoader");
            UnityEngine.Object.DontDestroyOnLoad(go);      // loader only: the Keep()'d clip and emitters are not tied to it
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>().StartCoroutine(Load(file));
        }

        static IEnumerator Load(string file)
        {
            var type = Path.GetExtension(file).ToLowerInvariant() == ".mp3" ? AudioType.MPEG
                     : Path.GetExtension(file).ToLowerInvariant() == ".wav" ? AudioType.WAV
                     : AudioType.OGGVORBIS;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri, type))
            {
                // Streaming and compression are turned off so the whole clip is decoded in memory,
                // letting time be set freely for syncing.
                if (req.downloadHandler is DownloadHandlerAudioClip dh) { dh.streamAudio = false; dh.compressed = false; }
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Plugin.Log.LogWarning($"[Christmas] could not load {file}: {req.error}"); yield break; }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) yield break;
                clip.name = "BR_ChristmasTree";
                Clip = Plugin.Keep(clip);
                Plugin.Log.LogInfo($"[Christmas] music box loaded ({Clip.length:0.0} s loop).");
            }
        }

        void Awake()
        {
            src = GetComponent<AudioSource>();
            tile = GetComponentInParent<Tile>();
        }

        void Update()
        {
            if (src == null) return;
            AudioListener al = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            bool inside = al != null && tile != null && tile.Bounds.Contains(al.transform.position);
            if (inside) insideFrame = Time.frameCount;
            bool want = Clip != null && inside;
            float target = Plugin.CfgMusicVolume.Value * 0.85f;
            // With no clip, the listener outside, or zero volume, a playing source fades out at
            // 1.2 per second and stops at silence.
            if (!want || target <= 0f)
            {
                if (src.isPlaying) { src.volume = Mathf.MoveTowards(src.volume, 0f, FadeSpeed * Time.deltaTime); if (src.volume <= 0f) src.Stop(); }
                return;
            }
            float desired = (float)(MusicSpeaker.Clock % Clip.length);   // every room hits the same phase: one track across the whole maze
            // A fresh start jumps straight to the shared phase, kept 0.05 s short of the end, and
            // fades in from 0.
            if (src.clip != Clip || !src.isPlaying) { src.clip = Clip; src.volume = 0f; src.time = Mathf.Clamp(desired, 0f, Clip.length - 0.05f); src.Play(); }
            else if (Mathf.Abs(src.time - desired) > Resync && desired > 0.5f && desired < Clip.length - 0.5f)
                src.time = desired;                                             // gentle resync; no fix-hop at the loop point
            src.volume = Mathf.MoveTowards(src.volume, target, FadeSpeed * Time.deltaTime);
            // Marks this frame as audible; the static flags stay true for up to 3 frames after the
            // last emitter set them.
            audibleFrame = Time.frameCount;
        }

        sealed class Runner : MonoBehaviour { }
    }
}
