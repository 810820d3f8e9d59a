using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Monitors in the mall. A designated share of them play the video found
    /// in the media folder; each of those runs its own on-off routine on the
    /// shared clock, so every client sees the same sets running.
    /// </summary>
    internal sealed class TvScreen : MonoBehaviour
    {
        public const string MarkerName = "tv_screen";
        /// <summary>
        /// Markers for sets that are always on, so every such set plays
        /// rather than taking the designated share the others do.
        /// </summary>
        public const string AlwaysMarkerName = "tv_screen_always";
        private const string AlwaysName = "TV_ALWAYS";

        private static string videoPath;
        private static bool searched;
        private static bool broken;
        private static Material videoTemplate;

        /// <summary>Builds one monitor screen.</summary>
        public static void Build(TileBuildContext ctx, Vector3 pos, float yaw, Vector2 size,
            bool alwaysOn = false, MeshBuilder curved = null)
        {
            // The root name carries the always-on flag, and Start reads it back through
            // StartsWith.
            GameObject root = ctx.Child(alwaysOn ? AlwaysName : "TV", pos, null, 0);
            root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            GameObject surface = ctx.Child("Mesh_furn_screen", Vector3.zero, root);
            float x = size.x / 2f, y = size.y / 2f;
            if (curved == null)
            {
                curved = new MeshBuilder();
                curved.Quad(new Vector3(x, -y, 0f), new Vector3(x, y, 0f),
                    new Vector3(-x, y, 0f), new Vector3(-x, -y, 0f), Vector3.forward,
                    new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            }
            // Without a supplied curved mesh a flat quad of the given size is built, facing +Z in
            // the root's frame.
            surface.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(curved.ToMesh("BR_TvSurface"));
            var mr = surface.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            root.AddComponent<TvScreen>();
        }

        // -------------------------------------------------------------------

        private static readonly List<TvScreen> all = new List<TvScreen>();

        /// <summary>Which monitors are running the video are chosen whole-mall, not per tile.</summary>
        private static readonly HashSet<TvScreen> designated = new HashSet<TvScreen>();
        private static int designatedFor = -1;
        private static float designateAfter;

        private Renderer screen;
        private Material idle;
        private UnityEngine.Video.VideoPlayer vp;
        private AudioSource audioSrc;
        private RenderTexture rt;
        private Material videoMat;
        private Transform room;
        private float nextCheck;

        private bool alwaysOn;
        private double switchAt, onSince;
        private System.Random scheduleRng;
        private bool on;

        private bool seeking;
        private float nextSeek;
        private bool Playing => vp != null;

        private void OnEnable()
        {
            // A fresh mall (new seed in one session) re-draws its designation.
            if (all.Count == 0) { designatedFor = -1; designated.Clear(); designateAfter = Time.time + 4f; }
            all.Add(this);
        }
        /// <summary>
        /// Disabling frees the player, texture and material, so a hidden set never keeps decoding.
        /// </summary>
        private void OnDisable() { all.Remove(this); StopVideo(); }

        private void Start()
        {
            screen = GetComponentInChildren<Renderer>();
            if (screen != null) idle = screen.sharedMaterial;
            room = GetComponentInParent<Tile>()?.transform;
            alwaysOn = name.StartsWith(AlwaysName);
            nextCheck = Time.time + UnityEngine.Random.Range(0f, 0.5f);
        }

        private void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;

            string path = VideoPath();
            if (path == null || screen == null || broken)
            {
                if (Playing) StopVideo();
                return;
            }

            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player != null && player.isPlayerDead && player.spectatedPlayerScript != null)
                player = player.spectatedPlayerScript;
            bool inside = player != null && player.isInsideFactory;
            float play = Plugin.CfgTvPlayRadius.Value;
            // Outside the building the distance is infinite, so nothing starts and anything
            // playing stops.
            float dist = inside ? Vector3.Distance(player.transform.position, transform.position) : float.MaxValue;

            EnsureDesignation();
            // The always-on sets play whenever you are in range. The regular
            // monitors have a designated share, all on the one shared
            // schedule.
            bool shouldShow = alwaysOn ||
                (designated.Contains(this) && ScheduleOn());

            if (Playing)
            {
                // Stopping uses a 10 m wider radius than starting, so a player at the edge does
                // not make a set flicker on and off.
                if (dist > play + 10f || !shouldShow) { StopVideo(); }
                else Resync();
                return;
            }
            if (!shouldShow || dist > play) return;
            // One playing monitor per area: a neighbour's screen competes
            // for the same speaker.
            if (all.Any(t => t != this && t.room == room && t.Playing)) return;
            // The mall as a whole caps how many videos run at once.
            var live = all.Where(t => t.Playing).ToList();
            if (live.Count >= Mathf.Max(1, Plugin.CfgTvMaxPlaying.Value))
            {
                // At the cap, the farthest running set gives way only if it is more than 5 m
                // farther than this one, which avoids two sets trading places.
                TvScreen farthest = live.OrderByDescending(
                    t => Vector3.Distance(player.transform.position, t.transform.position)).First();
                if (Vector3.Distance(player.transform.position, farthest.transform.position) > dist + 5f)
                    farthest.StopVideo();
                else return;
            }
            PlayVideo(path);
        }

        /// <summary>The shared draw: which monitors run the video.</summary>
        private static void EnsureDesignation()
        {
            // Redrawn whenever the monitor count changes, but not before the settle delay.
            if (all.Count == designatedFor || Time.time < designateAfter) return;
            designatedFor = all.Count;
            designated.Clear();
            if (all.Count == 0) return;

            // Sorting by position gives every client the same order, so the same draw from the
            // shared seed picks the same sets.
            var sorted = all.OrderBy(t => t.transform.position.x)
                .ThenBy(t => t.transform.position.z).ToList();
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ 0x7E1E);
            double chance = Plugin.CfgTvVideoChance.Value;
            float spacing = Plugin.CfgTvMinSpacing.Value;   // metres, so two running sets never stand beside each other
            foreach (TvScreen t in sorted)
            {
                if (t.alwaysOn) continue;                   // always-on sets play on their own
                if (rng.NextDouble() >= chance) continue;
                // Candidates are taken greedily in sorted order, so a set drawn later is dropped
                // if it stands within spacing of one already chosen.
                if (designated.All(d => Vector3.Distance(d.transform.position, t.transform.position) >= spacing))
                    designated.Add(t);
            }
        }

        /// <summary>
        /// When this set switches itself between video and off. Everything
        /// is computed from the clock and the position, so a monitor wakes
        /// at the same moment on every client and fast-forwards into the
        /// pattern rather than starting at zero when you arrive.
        /// </summary>
        private bool ScheduleOn()
        {
            double now = MusicSpeaker.Clock;
            int seed = Seed();
            // As in ShiftController, a clock that has gone back far enough rebuilds the schedule
            // from time zero.
            if (scheduleRng == null || now < switchAt - 400d)
            {
                scheduleRng = new System.Random(seed ^ 0x5C4E);
                // The first change comes 10 to 60 s in, and the set starts on or off with even
                // odds.
                on = scheduleRng.NextDouble() < 0.5;
                onSince = 0d;
                switchAt = 10d + scheduleRng.NextDouble() * 50d;
            }
            float minOn = Plugin.CfgTvMinSeconds.Value;
            // If the maximum is set below the minimum, every on or off span is exactly the
            // minimum.
            float maxOn = Mathf.Max(minOn, Plugin.CfgTvMaxSeconds.Value);
            // Replays every switch since the start, so a set first seen late arrives in the same
            // state as on the other clients.
            while (now >= switchAt)
            {
                on = !on;
                if (on) onSince = switchAt;
                switchAt += minOn + scheduleRng.NextDouble() * (maxOn - minOn);
            }
            return on;
        }

        private int Seed()
        {
            int map = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            Vector3 p = transform.position;
            return map * 31 + MusicSpeaker.StableHash(
                Mathf.RoundToInt(p.x * 10f) + "," + Mathf.RoundToInt(p.z * 10f));
        }

        /// <summary>
        /// Where in the film this set is, from the clock. Every screen
        /// carries its own fixed offset, so they are never in step.
        /// </summary>
        private double VideoTime(double length)
        {
            // Films of a second or less always start at zero, which also keeps the modulo off a
            // zero length.
            if (length <= 1d) return 0d;
            double offset = new System.Random(Seed() ^ 0x1D0).NextDouble() * length;
            // Regular sets count from the moment they last came on, so each run starts at the
            // fixed offset; always-on sets count from zero on the clock.
            double elapsed = MusicSpeaker.Clock - (alwaysOn ? 0d : onSince);
            double t = (offset + elapsed) % length;
            // Fmod keeps the sign of a negative elapsed time, so the result is wrapped back into 0
            // to length.
            return t < 0d ? t + length : t;
        }

        /// <summary>
        /// Pulls a set that has wandered off back onto the film. Small
        /// drift is left alone, since a hard seek reads as a glitch.
        /// </summary>
        private void Resync()
        {
            // A seek that never reports completion is cleared 5 s after it began, so resync cannot
            // stay locked out.
            if (seeking && Time.time > nextSeek - 5f) seeking = false;      // safety
            if (vp == null || !vp.isPrepared || vp.length <= 1 || seeking || Time.time < nextSeek) return;
            double target = VideoTime(vp.length);
            double diff = Math.Abs(vp.time - target);
            // Example: length 100, player at 99, target at 1 counts as 2 s apart, not 98.
            diff = Math.Min(diff, vp.length - diff);            // loops, so either way round counts
            if (diff <= 2.0) return;
            // After a seek no further seek happens for 10 s.
            seeking = true;
            nextSeek = Time.time + 10f;
            vp.time = target;
        }

        private void PlayVideo(string path)
        {
            // A new texture is made for each play and released in StopVideo; the audio source is
            // made once and kept.
            rt = new RenderTexture(640, 360, 0) { name = "BR_TvVideo" };
            rt.Create();
            if (audioSrc == null)
            {
                audioSrc = gameObject.AddComponent<AudioSource>();
                audioSrc.spatialBlend = 1f;
                audioSrc.rolloffMode = AudioRolloffMode.Linear;
                audioSrc.minDistance = 1.5f;
                // The audio range is never below 28 m, whatever the setting.
                audioSrc.maxDistance = Mathf.Max(Plugin.CfgTvAudioRange.Value, 28f);
                audioSrc.dopplerLevel = 0f;
                audioSrc.priority = 170;
                gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 5000f;
                AudioOcclusion.Add(gameObject, true);
                Transform hum = room != null ? room.Find("Hum") : null;
                if (hum != null && hum.TryGetComponent(out AudioSource amb))
                    audioSrc.outputAudioMixerGroup = amb.outputAudioMixerGroup;
            }
            audioSrc.volume = Plugin.CfgTvVolume.Value;

            vp = gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();
            vp.playOnAwake = false;
            vp.source = UnityEngine.Video.VideoSource.Url;
            vp.url = new Uri(path).AbsoluteUri;
            vp.isLooping = true;
            vp.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
            vp.targetTexture = rt;
            vp.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.AudioSource;
            vp.controlledAudioTrackCount = 1;
            vp.EnableAudioTrack(0, true);
            vp.SetTargetAudioSource(0, audioSrc);
            vp.errorReceived += (_, msg) =>
            {
                Plugin.Log.LogWarning("TV video error: " + msg);
                // One error stops video on every set for the rest of the session, because the flag
                // is static and never cleared.
                broken = true;                       // stop re-trying every half second
                StopVideo();
            };
            vp.skipOnDrop = true;
            vp.seekCompleted += _ => seeking = false;
            vp.prepareCompleted += p =>
            {
                // The start seek is made on prepare, and resync is held off until it completes or
                // 10 s pass.
                seeking = true;                          // suppress resync until this lands
                nextSeek = Time.time + 10f;
                p.time = VideoTime(p.length);
                p.Play();
            };
            vp.Prepare();

            videoMat = VideoMaterial(rt);
            screen.sharedMaterial = videoMat;
            Plugin.Log.LogInfo("TV: playing " + Path.GetFileName(path) + " in " +
                               (room != null ? room.name : "?"));
        }

        private void StopVideo()
        {
            if (vp != null)
            {
                vp.Stop();
                // Only the player component is destroyed; the audio source and filter stay for the
                // next play.
                UnityEngine.Object.Destroy(vp);
                vp = null;
            }
            seeking = false;
            if (audioSrc != null) audioSrc.Stop();
            if (screen != null && idle != null) screen.sharedMaterial = idle;
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                rt = null;
            }
            if (videoMat != null)
            {
                UnityEngine.Object.Destroy(videoMat);
                videoMat = null;
            }
        }

        private static string VideoPath()
        {
            // The folder is searched once per session; a video added later is not seen.
            if (searched) return videoPath;
            searched = true;
            string dir = MediaLocator.Find("Video", "Video", MediaLocator.IsVideo);
            if (dir == null) return null;
            // The first .mp4 or .webm listed is used; any others are ignored.
            videoPath = Directory.GetFiles(dir)
                .FirstOrDefault(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                                     f.EndsWith(".webm", StringComparison.OrdinalIgnoreCase));
            Plugin.Log.LogInfo(videoPath != null ? "TV: video file " + Path.GetFileName(videoPath) : "TV: no video in " + dir);
            return videoPath;
        }

        /// <summary>
        /// An HDRP unlit copy carrying the video texture. The template is an
        /// existing unlit material without alpha test, else a fresh one from
        /// the unlit shader, else the screen material from the library.
        /// </summary>
        private static Material VideoMaterial(RenderTexture tex)
        {
            if (videoTemplate == null)
            {
                videoTemplate = Resources.FindObjectsOfTypeAll<Material>()
                    .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Unlit"
                                         && !m.IsKeywordEnabled("_ALPHATEST_ON"));
                if (videoTemplate == null)
                {
                    Shader unlit = Shader.Find("HDRP/Unlit");
                    if (unlit != null) videoTemplate = new Material(unlit);
                }
                if (videoTemplate == null) videoTemplate = MaterialLibrary.Get("furn_screen");
            }
            // Each set gets its own copy because each carries its own render texture, which
            // StopVideo destroys.
            var mat = new Material(videoTemplate) { name = "BR_TvVideoMat" };
            float b = Plugin.CfgTvBrightness.Value;
            if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", tex);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", Color.white * b);
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            // Emission is only set on materials without an unlit colour map, the fallbacks that
            // are not HDRP unlit.
            if (mat.HasProperty("_EmissiveColor") && !mat.HasProperty("_UnlitColorMap"))
                mat.SetColor("_EmissiveColor", Color.white * b * 0.5f);
            return mat;
        }
    }
}
