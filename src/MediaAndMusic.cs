using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using LethalLib.Modules;
using Unity.AI.Navigation;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    /// <summary>
    /// Finds asset folders: the named subfolder next to the .dll, the .dll's own folder, any folder under
    /// BepInEx/plugins with "Backrooms" in its path, or any folder there with the subfolder's name.
    /// Subfolder names are case-insensitive.
    /// </summary>
    internal static class MediaLocator
    {
        private static string DllDir
        {
            get { return Path.GetDirectoryName(typeof(MediaLocator).Assembly.Location) ?? "."; }
        }

        /// <summary>The first candidate folder holding a file that <c>match</c> accepts (given the bare file name), or null. Logs what it used.</summary>
        public static string Find(string label, string sub, Func<string, bool> match)
        {
            try
            {
                foreach (string dir in Candidates(sub))
                {
                    // Missing folders are skipped. The first folder holding any accepted file
                    // wins.
                    if (!Directory.Exists(dir) || !Directory.GetFiles(dir).Any(f => match(Path.GetFileName(f)))) continue;
                    Plugin.Log.LogInfo("[Media] " + label + ": " + dir);
                    return dir;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Media] " + label + ": search failed: " + e.Message); }

            Plugin.Log.LogWarning("[Media] " + label + ": not found (looked in " + Path.Combine(DllDir, sub) + " and under " + Paths.PluginPath + ").");
            return null;
        }

        private static IEnumerable<string> Candidates(string sub)
        {
            yield return Path.Combine(DllDir, sub);   // our own folder
            yield return DllDir;                      // loose, next to the .dll
            string plugins = Paths.PluginPath;
            if (!Directory.Exists(plugins)) yield break;

            // The plugins tree is walked only when both folders beside the .dll fail, because this
            // sequence is lazy and Find stops at the first hit. Errors from the walk land in
            // Find's catch.
            List<string> all = Directory.GetDirectories(plugins, "*", SearchOption.AllDirectories).ToList();
            foreach (string dir in all.Where(d => d.IndexOf("Backrooms", StringComparison.OrdinalIgnoreCase) >= 0))
                yield return dir;
            // A folder can come up twice, by path and by name. This does no harm, since Find
            // returns at the first hit.
            foreach (string dir in all.Where(d => string.Equals(Path.GetFileName(d), sub, StringComparison.OrdinalIgnoreCase)))
                yield return dir;
        }

        // ---------- what the assets are ----------

        public static bool IsMusic(string file)
        {
            return file.StartsWith("Still Life", StringComparison.OrdinalIgnoreCase) && IsAudio(file);
        }

        public static bool IsBuzzOrAir(string file)
        {
            return (file.StartsWith("fluorescent_buzz", StringComparison.OrdinalIgnoreCase)
                 || file.StartsWith("home_air", StringComparison.OrdinalIgnoreCase)
                 || file.StartsWith("pool_water", StringComparison.OrdinalIgnoreCase)
                 || file.StartsWith("threshold_guidepost", StringComparison.OrdinalIgnoreCase)
                 || file.StartsWith("fluorescent_flicker", StringComparison.OrdinalIgnoreCase)) && IsAudio(file);
        }

        public static bool IsSpeakerRoom(string file)
        {
            return file.StartsWith("speaker_room", StringComparison.OrdinalIgnoreCase) && IsAudio(file);
        }

        public static bool IsChristmas(string file)
        {
            return file.StartsWith("christmas_tree", StringComparison.OrdinalIgnoreCase) && IsAudio(file);
        }

        public static bool IsVideo(string file)
        {
            return file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".webm", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAudio(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            return ext == ".mp3" || ext == ".ogg" || ext == ".wav";
        }
    }

    /// <summary>The wall-speaker music (Sounds folder).</summary>
    internal static class MusicLibrary
    {
        public static readonly List<AudioClip> Clips = new List<AudioClip>();

        /// <summary>
        /// "Still Life" slowed to 0.8x with the pitch kept, built by <see cref="BuildSlowed"/> once the
        /// music has loaded; null until then.
        /// </summary>
        public static AudioClip Slowed;

        /// <summary>Name given to the synthesised clip, <see cref="BuildSlowed"/>.</summary>
        public const string SlowedTrack = "Still Life Slowed";

        /// <summary>Playback speed of the slowed track.</summary>
        private const float SlowedSpeed = 0.8f;

        /// <summary>Loads the wall music from the folder in the background.</summary>
        public static void LoadAsync(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                Plugin.Log.LogInfo("Music: no folder at " + folder + " (wall speakers stay silent).");
                return;
            }
            // Coroutines need a MonoBehaviour host. This hidden object survives scene loads, so
            // loading is not cut off.
            GameObject driver = new GameObject("BackroomsMusicLoader");
            Object.DontDestroyOnLoad(driver);
            driver.hideFlags = HideFlags.HideAndDontSave;
            driver.AddComponent<Runner>().StartCoroutine(LoadAll(folder));
        }

        private sealed class Runner : MonoBehaviour { }

        /// <summary>
        /// Makes the music sound like old tape: the clip is mixed to mono, each value is held for a few
        /// samples and rounded to a coarse amplitude step, and a little hiss is added.
        /// <paramref name="level"/> is the config Sound Quality level; at 0 the source clip is returned
        /// untouched. The hiss is seeded per clip, so it does not change between loads.
        /// </summary>
        private static AudioClip LoFi(AudioClip src, int level)
        {
            if (level <= 0) return src;

            int hold = level >= 2 ? 4 : 3;      // samples each value is held (at 44.1 kHz: one value every 90 us / 68 us)
            float steps = level >= 2 ? 24f : 48f; // amplitude steps
            int channels = Mathf.Max(1, src.channels);
            int total = src.samples * channels;
            float[] data = new float[total];
            // If the samples cannot be read, the clip comes back unchanged and keeps its name
            // without "_lofi".
            if (!src.GetData(data, 0)) return src;

            float[] outp = new float[src.samples];
            var rng = new System.Random(src.samples);
            float held = 0f;
            for (int i = 0; i < src.samples; i++)
            {
                if (i % hold == 0)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++) sum += data[i * channels + c];
                    // The channel average is rounded to 1/steps. At 24 steps, 0.10 becomes 0.0833
                    // (2/24).
                    held = Mathf.Round(sum / channels * steps) / steps;
                }
                // The added hiss is at most ±0.002 before clamping to -1..1.
                outp[i] = Mathf.Clamp(held + (float)(rng.NextDouble() - 0.5) * 0.004f, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create(src.name + "_lofi", src.samples, 1, src.frequency, false);
            clip.SetData(outp, 0);
            // The source clip is destroyed here, so callers must keep only the returned clip.
            Object.Destroy(src);
            return clip;
        }

        /// <summary>
        /// Builds the 0.8x, same-pitch copy of "Still Life" in the background, then registers
        /// it as <see cref="Slowed"/> under <see cref="SlowedTrack"/>.
        /// </summary>
        /// <remarks>
        /// The clip is read and mixed to mono on the main thread, the time stretch runs on a
        /// <see cref="Task"/>, and the new <c>AudioClip</c> is created back on the main thread,
        /// since Unity clips can only be created there.
        /// </remarks>
        private static IEnumerator BuildSlowed(AudioClip src)
        {
            float[] mono = null;
            float[] outp = null;

            int ch = Mathf.Max(1, src.channels);
            float[] data = new float[src.samples * ch];
            if (!src.GetData(data, 0)) yield break;

            mono = new float[src.samples];
            for (int i = 0; i < src.samples; i++)
            {
                float sum = 0f;
                for (int c = 0; c < ch; c++) sum += data[i * ch + c];
                mono[i] = sum / ch;
            }

            // 1.25 is 1 / 0.8, the slowed speed. Only plain float arrays reach the worker thread,
            // since AudioClips may only be used on the main thread.
            Task task = Task.Run(() => outp = Stretch(mono, 1.25f));

            while (!task.IsCompleted) yield return null;
            // outp stays null when Stretch threw, and the task's exception is then logged.
            if (outp == null)
            {
                Plugin.Log.LogWarning("Music: slowing Still Life failed: " + task.Exception?.GetBaseException().Message);
                yield break;
            }

            AudioClip clip = AudioClip.Create(SlowedTrack, outp.Length, 1, src.frequency, false);
            clip.SetData(outp, 0);
            Slowed = Plugin.Keep(clip);
            Plugin.Log.LogInfo(string.Format("Music: '{0}' made ({1:0} s, same pitch).", SlowedTrack, clip.length));
        }

        /// <summary>
        /// Overlap-add time stretch, <paramref name="factor"/>x longer at the same pitch: Hann-windowed
        /// frames are read 3 072 / factor samples apart, each nudged by up to 256 samples to the offset
        /// that best continues the previous frame, and written 3 072 apart.
        /// </summary>
        private static float[] Stretch(float[] x, float factor)
        {
            const int NFFT = 6144, A = 3072, MaxOff = 256;
            // Input frames are 3,072 / factor apart and output frames 3,072 apart. At factor 1.25
            // the input spacing is 2,457.6, so 60 s of 44.1 kHz audio (2,646,000 samples) gives L
            // = 1,074 frames and an output of 3,305,472 samples, about 75 s.
            float A_out = A / factor;                                   // input frame spacing (kept fractional)
            int L = (int)((x.Length - NFFT - MaxOff) / A_out);

            // Sized for L frames plus one whole window, so the last frame's tail fits.
            float[] y = new float[L * A + NFFT];
            float[] win = new float[NFFT];
            // The window uses i / NFFT, and frames are 3,072 apart, so neighbouring windows
            // overlap by half and sum to 1. Overlap-add therefore keeps the original level.
            for (int i = 0; i < NFFT; i++) win[i] = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / NFFT);

            int prev = 0;
            for (int k = 0; k < L; k++)
            {
                int row = (int)(k * A_out);
                int off = row;
                if (k > 0)
                {
                    // pick the offset whose start correlates best with where the previous frame continues
                    int idealPos = prev + A;
                    float bestVal = float.NegativeInfinity;
                    // prev + A is where the previous frame's second half continues in the input.
                    // To save work, offsets are tried every 2 samples and the correlation uses
                    // every 4th of 3,072 samples.
                    for (int o = -MaxOff; o <= MaxOff; o += 2)
                    {
                        int srcIn = row + o, target = idealPos;
                        // Offsets that would read past the input are skipped. If none fits, off
                        // stays at row.
                        if (srcIn < 0 || srcIn + NFFT >= x.Length || target + NFFT >= x.Length) continue;
                        float corr = 0f;
                        for (int i = 0; i < A; i += 4) corr += x[srcIn + i] * x[target + i];
                        if (corr > bestVal) { bestVal = corr; off = srcIn; }
                    }
                }
                // Once a frame would run past the input the loop stops, and the rest of y stays
                // zero.
                if (off < 0 || off + NFFT > x.Length) break;

                for (int i = 0; i < NFFT; i++) y[k * A + i] += x[off + i] * win[i];
                prev = off;
            }
            return y;
        }

        private static IEnumerator LoadAll(string folder)
        {
            var names = new List<string>();
            foreach (string f in Directory.GetFiles(folder))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                string fn = Path.GetFileName(f);
                if ((ext == ".mp3" || ext == ".ogg" || ext == ".wav")
                    && !MediaLocator.IsBuzzOrAir(fn) && !MediaLocator.IsSpeakerRoom(fn) && !MediaLocator.IsChristmas(fn))
                    names.Add(f);     // ambience, speaker-room and Christmas tracks are not wall music
            }
            // Sorting ignores case, so the order of Clips does not depend on the file system's
            // listing order.
            names.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (string file in names)
            {
                AudioType type = System.IO.Path.GetExtension(file).ToLowerInvariant() == ".mp3" ? AudioType.MPEG
                               : System.IO.Path.GetExtension(file).ToLowerInvariant() == ".ogg" ? AudioType.OGGVORBIS
                               : AudioType.WAV;

                // AbsoluteUri turns the path into a file URI with spaces escaped, as in "Still
                // Life".
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(file).AbsoluteUri, type))
                {
                    DownloadHandlerAudioClip dl = req.downloadHandler as DownloadHandlerAudioClip;
                    // Decompressed on load so LoFi and BuildSlowed can read the samples through
                    // GetData.
                    if (dl != null) { dl.streamAudio = false; dl.compressed = false; }
                    yield return req.SendWebRequest();

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log.LogWarning("Music: could not load " + System.IO.Path.GetFileName(file) + ": " + req.error);
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    // Clips shorter than 1 s are dropped as failed decodes.
                    if (clip == null || clip.length < 1f)
                    {
                        Plugin.Log.LogWarning("Music: " + System.IO.Path.GetFileName(file) + " decoded to an empty clip.");
                        continue;
                    }

                    clip.name = System.IO.Path.GetFileNameWithoutExtension(file);
                    clip = LoFi(clip, Plugin.CfgMusicLoFi.Value);
                    Clips.Add(Plugin.Keep(clip));
                    Plugin.Log.LogInfo(string.Format("Music: loaded '{0}' ({1:0} s).", clip.name, clip.length));
                }
            }

            // LoFi appends "_lofi" to the name. At level 0, or when GetData fails, it returns the
            // source under its own name, so both names are checked.
            var still = Clips.Find(c => c != null && (c.name == "Still Life" || c.name == "Still Life_lofi"));
            // Yielding the nested enumerator runs BuildSlowed inside this coroutine, after every
            // file has loaded.
            if (still != null) yield return BuildSlowed(still);
        }
    }

    /// <summary>
    /// Gives each room template its own reverb trigger: a copy of the vanilla trigger, stripped to the
    /// trigger component, with a box over the room and a preset worked out from the room's size and
    /// surfaces (Sabine decay), adjusted for speaker rooms, large rooms and chasms, and otherwise
    /// clamped to the range of the vanilla presets.
    /// </summary>
    internal static class RoomReverb
    {
        private static bool logged;

        internal static void Attach(GameObject template, AudioReverbTrigger vanilla, List<ReverbPreset> vanillaPresets)
        {
            if (vanilla == null || !TileFactory.TemplateSpec.TryGetValue(template, out TileSpec s)) return;
            TileFactory.TemplateBiome.TryGetValue(template, out BiomeDef biome);
            // The tile's own look takes precedence over its template's biome.
            BiomeDef look = s.Look ?? biome;
            if (look == null) return;
            // A spec height of zero or less falls back to the biome's ceiling height.
            float H = s.Height > 0f ? s.Height : look.CeilingHeight;
            ReverbPreset preset = Make(s, look, H, vanillaPresets, out float rt);

            GameObject go = Object.Instantiate(vanilla.gameObject, template.transform, false);
            go.name = "RoomReverb";
            // keep only the trigger component of the vanilla copy
            foreach (Transform child in go.transform.Cast<Transform>().ToList()) Object.DestroyImmediate(child.gameObject);
            foreach (Component c in go.GetComponents<Component>())
                if (c is Collider || c is Renderer || c is MeshFilter) Object.DestroyImmediate(c);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The box spans y = -Drop to H. With H = 3 and Drop = 1 the centre is 1 and the size
            // 4, covering -1 to 3.
            box.center = new Vector3(0f, (H - s.Drop) / 2f, 0f);
            // The box sits 0.1 in from each side of the footprint, but is never narrower than 1.
            box.size = new Vector3(Mathf.Max(1f, s.W - 0.2f), H + s.Drop, Mathf.Max(1f, s.D - 0.2f));

            AudioReverbTrigger t = go.GetComponent<AudioReverbTrigger>();
            t.reverbPreset = preset;
            t.usePreset = -1;
            t.elevatorTriggerForProps = false;
            t.isShipRoom = false;
            t.audioChanges = new switchToAudio[0];     // no audio changes on entering
            t.toggleLocalFog = false;
            t.localFog = null;
            // Only the first template's preset is logged.
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo(
                    $"[Reverb] room reverb from vanilla trigger '{vanilla.name}' ({vanillaPresets.Count} vanilla presets: decay " +
                    (vanillaPresets.Count > 0 ? vanillaPresets.Min(p => p.decayTime).ToString("0.0") + "-" + vanillaPresets.Max(p => p.decayTime).ToString("0.0") : "?") +
                    " s, room " +
                    (vanillaPresets.Count > 0 ? vanillaPresets.Min(p => p.room).ToString("0") + ".." + vanillaPresets.Max(p => p.room).ToString("0") : "?") +
                    "); " +
                    $"first: {template.name} decay {preset.decayTime:0.00} s, room {preset.room:0}, HF {preset.highFreq:0}.");
            }
        }

        private static ReverbPreset Make(TileSpec s, BiomeDef look, float H, List<ReverbPreset> vanilla, out float rt)
        {
            float W = s.W, D = s.D, Hadj = H + s.Drop;
            float volume = W * D * Hadj;
            float floorArea = W * D;
            float ceilingArea = W * D;                       // every tile has a ceiling
            float wallArea = 2f * (W + D) * Hadj;
            bool WOOD = look.FloorTag == "Carpet";

            // Sabine: RT = 0.161 V / A, with per-material absorption coefficients
            float aFloor = WOOD ? 0.32f : look.FloorTag == "Wood" ? 0.10f : look.FloorTag == "Tiles" ? 0.02f : 0.04f;
            float aCeil = look.CeilingTile > 0f ? 0.30f
                : look.Id == "PR" ? (look.CeilingKey.StartsWith("pr_plaster") ? 0.05f : 0.02f) : 0.06f;
            float aWall = look.Id == "PR" ? (look.WallKey.StartsWith("pr_stone") ? 0.04f : 0.02f)
                : look.Id == "OFF" ? 0.07f : 0.05f;
            float furnishing = floorArea * Mathf.Clamp01(look.FurnitureDensity) * 0.08f;   // furniture
            float doors = (s.Doors.Count + s.LowerDoors.Count) * 6f;   // open-doorway sabins
            // The extra 1 sabin keeps A above zero. Example: a 10 x 10 x 3 room with a Carpet
            // floor, ceiling tiles, 0.05 walls, furniture density 0.5 and two doors gives A = 32 +
            // 30 + 6 + 4 + 12 + 1 = 85, so rt = 0.161 x 300 / 85 = 0.57 s.
            float A = floorArea * aFloor + ceilingArea * aCeil + wallArea * aWall + furnishing + doors + 1.0f;
            rt = Mathf.Clamp(0.161f * volume / A, 0.25f, 7f);

            var P = ScriptableObject.CreateInstance<ReverbPreset>();
            P.name = "BR_reverb_" + s.Name;
            // k: 0 for a 0.3 s decay, 1 for 5 s (log scale)
            float k = Mathf.InverseLerp(Mathf.Log(0.3f), Mathf.Log(5f), Mathf.Log(rt));
            P.changeDecayTime = true; P.decayTime = rt;
            P.changeRoom = true; P.room = Mathf.Lerp(-2400f, -500f, k) - (WOOD ? 500f : 0f);
            P.changeHighFreq = true;
            // carpet damps the highs most, absorbent ceilings a little, hard rooms least the longer they ring
            P.highFreq = WOOD ? -1400f
                : aCeil >= 0.2f ? -800f
                : Mathf.Lerp(-700f, -200f, k);
            P.changeLowFreq = true; P.lowFreq = -250f;
            P.changeDryLevel = true; P.dryLevel = 0f;
            P.hasEcho = rt > 4f && volume > 1500f && !WOOD;      // echo only in large, hard, long-ringing rooms

            bool SPK = s.Tags.Contains("speakerroom");

            // These values are only minimums. Unless the tile is also a chasm, the vanilla-range
            // clamp below runs afterwards and can lower them.
            if (SPK)
            {
                // speaker rooms: at least a 2.8 s decay, a louder room level, brighter highs and an echo
                P.decayTime = Mathf.Max(P.decayTime, 2.8f);
                P.room = Mathf.Max(P.room, -600f);
                P.highFreq = Mathf.Max(P.highFreq, -350f);
                P.hasEcho = true;
            }
            else if (look.Id != "PR" && floorArea >= 150f)
            {
                // large rooms (150-500 m2 floor): raise the decay to 1.1-1.7 s and the room level to -1600..-1150
                float bf = Mathf.InverseLerp(150f, 500f, floorArea);
                // At 325 m2, halfway through the range, the decay is at least 1.4 s and the room
                // level at least -1375.
                P.decayTime = Mathf.Max(P.decayTime, Mathf.Lerp(1.1f, 1.7f, bf));
                P.room = Mathf.Max(P.room, Mathf.Lerp(-1600f, -1150f, bf));
                if (WOOD) P.highFreq = Mathf.Max(P.highFreq, -1000f);
            }

            // The chasm tag overrides everything above, including the speaker-room values.
            if (s.Tags.Contains("chasm"))
            {
                // chasm tiles get a fixed vast-space preset, not clamped to the vanilla range
                P.decayTime = 5.2f; P.room = -350f; P.highFreq = -450f; P.lowFreq = -100f; P.hasEcho = true;
                return Plugin.Keep(P);
            }

            // keep decay and room level near the range the vanilla presets use
            if (vanilla.Count > 0)
            {
                // Decay is kept between 0.8x the shortest and 1.2x the longest vanilla decay. Room
                // level is kept from 300 below the lowest to 200 above the highest. With no
                // vanilla presets, nothing is clamped.
                P.decayTime = Mathf.Clamp(P.decayTime,
                    vanilla.Min(v => v.decayTime) * 0.8f, vanilla.Max(v => v.decayTime) * 1.2f);
                P.room = Mathf.Clamp(P.room,
                    vanilla.Min(v => v.room) - 300f, vanilla.Max(v => v.room) + 200f);
            }
            return Plugin.Keep(P);
        }
    }

    /// <summary>
    /// Plays the speaker-room track in sync on every speaker-room emitter. All emitters share one
    /// clock taken from the music clock: when one becomes audible, or the group has drifted, every
    /// emitter is restarted at the same scheduled time and sample.
    ///
    /// An emitter fades in while the local player (or the player being spectated) is inside the
    /// facility and within range of it, and fades out otherwise; once none is audible the group stops.
    /// </summary>
    internal sealed class RoomSpeakerSync : MonoBehaviour
    {
        public const string EmitterName = "RoomSpeakerAudio";

        private const float Range = 34f;          // from the speaker
        private const float Resync = 0.35f;
        private const float FadeSpeed = 0.8f;     // volume per second

        private AudioSource src;
        private bool want;                        // the listening player is inside and near this speaker

        private static readonly List<RoomSpeakerSync> group = new List<RoomSpeakerSync>();
        private static int ranFrame = -1;         // the group decision runs once per frame
        private static bool playing;              // the group has been started
        private static double startedDsp;         // ... when it started (dspTime), and where the clock was there
        private static double startedAt;
        private const double Lead = 0.2;          // the scheduled start lies this far ahead so it is not already past
        private const double MaxDrift = 0.5;      // beyond this the group is restarted on the clock

        /// <summary>
        /// True while a speaker-room emitter wants to play (within the last few frames).
        /// </summary>
        public static bool Audible { get { return Time.frameCount - audibleFrame < 3; } }
        /// <summary>
        /// Starts at -10 so Audible is false from the first frame.
        /// </summary>
        private static int audibleFrame = -10;

        private void Awake()
        {
            src = GetComponent<AudioSource>();
            group.Add(this);
            playing = false;                      // a new emitter makes the whole group restart together
        }

        private void OnDestroy()
        {
            group.Remove(this);
            if (group.Count == 0) playing = false;   // the next emitter to appear starts the group again
        }

        private void Update()
        {
            if (src == null) return;

            AudioClip clip = SpeakerRoomAudio.Clip;
            PlayerControllerB p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // A dead player hears from the position of the player being spectated.
            if (p != null && p.isPlayerDead && p.spectatedPlayerScript != null) p = p.spectatedPlayerScript;
            float vol = Plugin.CfgMusicVolume.Value * 0.9f;   // a little quieter than the music setting
            want = clip != null && vol > 0f && p != null && p.isInsideFactory
                && Vector3.Distance(p.transform.position, transform.position) < Range;

            // one group decision per frame, whichever emitter updates first
            if (ranFrame != Time.frameCount)
            {
                ranFrame = Time.frameCount;
                // Group sees this frame's want for emitters already updated and last frame's want
                // for the rest.
                Group(clip);
            }

            // At 0.8 per second, fading up to 0.9 takes about 1.1 s.
            src.volume = Mathf.MoveTowards(src.volume, want ? vol : 0f, FadeSpeed * Time.deltaTime);
            if (want) audibleFrame = Time.frameCount;
        }

        /// <summary>
        /// One clock for every emitter: while any emitter wants to play, the whole group is started (or
        /// restarted when not all are playing the clip or it has drifted from the music clock); once
        /// none wants to play and all have faded out, the group is stopped.
        /// </summary>
        private static void Group(AudioClip clip)
        {
            bool audible = false, any = false, running = true;
            foreach (RoomSpeakerSync s in group)
            {
                if (s == null || s.src == null) continue;
                audible |= s.want;
                any |= s.src.volume > 0f;
                // If one emitter is stopped or holds another clip, running is false and the whole
                // group restarts.
                running &= s.src.isPlaying && s.src.clip == clip;
            }

            if (!audible)
            {
                // The group stops only after every emitter has faded to zero, so fade-outs are not
                // cut short.
                if (playing && !any)
                {
                    foreach (RoomSpeakerSync s in group) if (s != null && s.src != null) s.src.Stop();
                    playing = false;                   // the next arrival starts from the clock
                }
                return;
            }

            if (clip == null) return;
            double now = AudioSettings.dspTime;
            bool drift = false;
            // Checked only after the scheduled start, so the elapsed time is never negative during
            // the lead.
            if (playing && now > startedDsp)
            {
                double clock = (startedAt + (now - startedDsp)) % clip.length;
                double mine = MusicSpeaker.Clock % clip.length;
                double delta = Math.Abs(clock - mine);
                // Distance is measured round the loop. For a 120 s clip, positions 119.8 and 0.1
                // are 0.3 s apart, not 119.7.
                drift = Math.Min(delta, clip.length - delta) > MaxDrift;
            }
            if (playing && running && !drift) return;

            startedDsp = now + Lead;
            // This is the position the music clock will have reached when playback begins. A clock
            // at 30 s gives 30.2 s, which is sample 1,449,600 at 48 kHz.
            startedAt = (MusicSpeaker.Clock + Lead) % clip.length;
            // The clamp keeps a position at the very end on a valid sample.
            int sample = Mathf.Clamp((int)(startedAt * clip.frequency), 0, clip.samples - 1);
            foreach (RoomSpeakerSync s in group)
            {
                if (s == null || s.src == null) continue;
                // Each source is stopped before timeSamples is set, so every one starts from the
                // same sample at startedDsp.
                s.src.Stop();
                s.src.clip = clip;
                s.src.loop = true;
                s.src.timeSamples = sample;
                s.src.PlayScheduled(startedDsp);   // every emitter starts at the same dsp time
            }
            playing = true;
            Plugin.Log.LogInfo(string.Format("[SpeakerRoom] {0} speaker(s) started together at {1:0.0} s{2}.",
                group.Count, startedAt, drift ? " (the clock had run away)" : ""));
        }
    }

    /// <summary>The Speaker Room's own track, loaded from the first speaker_room.* file in the folder.</summary>
    internal static class SpeakerRoomAudio
    {
        public static AudioClip Clip;

        public static void LoadAsync(string folder)
        {
            if (!Directory.Exists(folder)) return;
            string file = null;
            foreach (string f in Directory.GetFiles(folder))
            {
                // The first match in GetFiles order is used, and the extension is not checked
                // here.
                if (Path.GetFileNameWithoutExtension(f).StartsWith("speaker_room", StringComparison.OrdinalIgnoreCase))
                { file = f; break; }
            }
            if (file == null)
            {
                Plugin.Log.LogWarning("[SpeakerRoom] no Sounds/speaker_room.* track found: the speakers stay silent.");
                return;
            }

            GameObject driver = new GameObject("BackroomsSpeakerRoomLoader");
            Object.DontDestroyOnLoad(driver);
            driver.hideFlags = HideFlags.HideAndDontSave;
            driver.AddComponent<Runner>().StartCoroutine(Load(file));
        }

        private sealed class Runner : MonoBehaviour { }

        private static IEnumerator Load(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Any extension other than .mp3 and .wav is requested as Ogg Vorbis.
            AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
            {
                DownloadHandlerAudioClip dl = req.downloadHandler as DownloadHandlerAudioClip;
                if (dl != null) { dl.streamAudio = false; dl.compressed = true; }   // kept compressed in memory, not streamed
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[SpeakerRoom] could not load " + file + ": " + req.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) yield break;
                clip.name = "BR_SpeakerRoom";
                Clip = Plugin.Keep(clip);
                Plugin.Log.LogInfo(string.Format("[SpeakerRoom] track loaded ({0:0} s).", Clip.length));
            }
        }
    }
}
