/*
 * Provides the level's audio. MusicLibrary scans a folder, decodes each accepted track one at a
 * time in a coroutine on a hidden, persistent object, and optionally degrades it to lo-fi mono.
 * When all tracks are loaded, it builds a slowed copy of Still Life with a WSOLA stretch on a
 * worker thread. RoomReverb turns a room template's size and finishes into a ReverbPreset using
 * Sabine's formula, then attaches that preset to a trimmed copy of the vanilla reverb trigger.
 * SpeakerRoomAudio loads a single clip into a static field, and RoomSpeakerSync loops that clip
 * against the shared MusicSpeaker.Clock, fading it in and out, so it stays silent until the load
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace BackroomsLevel0
{
    /// <summary>
    /// Loads the tracks found in the music folder for the wall speakers,
    /// plus one slowed-down version of Still Life.
    /// </summary>
    internal static class MusicLibrary
    {
        /// <summary>
        /// Tracks are added in sorted file order as each one decodes, so a reader may see a partial
        /// list while loading runs. Failed files are skipped, so an index does not map to a file.
        /// </summary>
        public static readonly List<AudioClip> Clips = new List<AudioClip>();
        /// <summary>
        /// Stays null until LoadAll has finished every track, found a Still Life clip and stretched
        /// it successfully.
        /// </summary>
        public static AudioClip Slowed;                 // Still Life at 80% speed, same pitch
        public const string SlowedTrack = "Still Life Slowed";
        private const float SlowedSpeed = 0.8f;

        /// <summary>
        /// Returns at once, and loading continues over later frames; each call creates another
        /// loader object.
        /// </summary>
        public static void LoadAsync(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                Plugin.Log.LogInfo("Music: no folder at " + folder + " (wall speakers stay silent).");
                return;
            }
            // Coroutines need a MonoBehaviour on a live GameObject. DontDestroyOnLoad and
            // HideAndDontSave keep the loader alive across scene loads and out of the hierarchy,
            // so a scene change does not cut loading short.
            var go = new GameObject("BackroomsMusicLoader");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            var runner = go.AddComponent<Runner>();
            runner.StartCoroutine(LoadAll(folder));
        }

        // ---- degrade: mono mixdown with step-quantization, sample-and-hold and output noise ----
        private static AudioClip LoFi(AudioClip src, int level)
        {
            // Level 1 holds each value for 3 samples with 48 steps; level 2 and up hold for 4
            // samples with 24 steps.
            if (level <= 0) return src;
            int holdSamples = level >= 2 ? 4 : 3;
            float steps = level >= 2 ? 24f : 48f;
            int ch = Mathf.Max(1, src.channels);
            // The buffer is interleaved: sample i of channel c sits at i * ch + c.
            var data = new float[src.samples * ch];
            // If the samples cannot be read, the untouched source is returned instead of a silent
            // clip.
            if (!src.GetData(data, 0)) return src;
            var mono = new float[src.samples];
            // Seeding with the sample count makes the hiss repeat identically for the same clip on
            // every run.
            var rnd = new System.Random(src.samples);    // deterministic per clip
            float held = 0f;
            for (int i = 0; i < src.samples; i++)
            {
                // Only every holdSamples-th frame recomputes the value, which lowers the effective
                // rate; at 44100 Hz with a hold of 4, the value updates about 11025 times a
                // second.
                if (i % holdSamples == 0)
                {
                    float sum = 0f;
                    for (int c = 0; c < ch; c++) sum += data[i * ch + c];
                    float m = sum / ch;
                    // Example with 24 steps: 0.37 * 24 = 8.88 rounds to 9, giving 0.375.
                    held = Mathf.Round(m * steps) / steps;
                }
                // The noise lies within ±0.002.
                float noise = (float)(rnd.NextDouble() - 0.5) * 0.004f;   // speaker hiss
                mono[i] = Mathf.Clamp(held + noise, -1f, 1f);
            }
            var clip = AudioClip.Create(src.name + "_lofi", src.samples, 1, src.frequency, false);
            clip.SetData(mono, 0);
            // After this line only the returned clip is valid. Its name gains "_lofi", which
            // LoadAll's Still Life lookup allows for.
            UnityEngine.Object.Destroy(src);             // full-rate source is no longer needed
            return clip;
        }

        // ---- slowed version of Still Life: 80% speed, same pitch (WSOLA time-stretch) ----
        private static IEnumerator BuildSlowed(AudioClip src)
        {
            int ch = Mathf.Max(1, src.channels);
            var data = new float[src.samples * ch];
            // Unreadable samples end the coroutine and leave Slowed null.
            if (!src.GetData(data, 0)) yield break;
            var mono = new float[src.samples];
            for (int i = 0; i < src.samples; i++)
            {
                float sum = 0f;
                for (int c = 0; c < ch; c++) sum += data[i * ch + c];
                mono[i] = sum / ch;
            }
            // the stretch runs off the main thread
            float[] outp = null;
            // A factor of 1.25 sets the input hop to N / 1.25, so the output is 1.25 times longer,
            // which is 80% speed. Unity calls stay on the main thread, before and after the task.
            // If Stretch throws, outp stays null and the task's exception is logged below.
            var job = Task.Run(() => outp = Stretch(mono, 1.25f));
            while (!job.IsCompleted) yield return null;
            if (outp == null)
            {
                Plugin.Log.LogWarning("Music: slowing Still Life failed: " + job.Exception?.GetBaseException().Message);
                yield break;
            }
            // The clip is mono at the source frequency, with the stretched sample count as its
            // length.
            var clip = AudioClip.Create(SlowedTrack, outp.Length, 1, src.frequency, false);
            clip.SetData(outp, 0);
            Slowed = Plugin.Keep(clip);
            Plugin.Log.LogInfo($"Music: '{SlowedTrack}' made ({clip.length:0} s, same pitch).");
        }

        // Waveform-similarity overlap-add time stretch (WSOLA): each Hann-windowed frame is taken
        // where it best correlates with the continuation of the previous frame, near its nominal position.
        private static float[] Stretch(float[] x, float factor)
        {
            // N is the output hop. The frame length W is 2N, so Hann windows overlap by half. MAX
            // is the search radius in input samples.
            const int N = 3072, W = 2 * N, MAX = 256;            // sweep +-256 samples
            // With factor 1.25, each 3072 output samples advance the input by 2457.6 samples.
            float hop = N / factor;                              // input advance per output frame
            // Frames are counted so the last nominal frame, its window and the search all fit in
            // the input. For 441000 samples: (441000 - 6144 - 256) / 2457.6 = 176.8, truncated to
            // 176 frames.
            int count = (int)((x.Length - W - MAX) / hop);
            var output = new float[count * N + W];
            var win = new float[W];
            // Hann windows shifted by N sum to 1, so the overlap-added frames keep their
            // amplitude.
            for (int i = 0; i < W; i++)
                win[i] = 0.5f - 0.5f * Mathf.Cos(2 * Mathf.PI * i / W);
            int prevStart = 0;
            for (int g = 0; g < count; g++)
            {
                int target = (int)(g * hop);
                int best = target;
                // Frame 0 has no predecessor and is taken straight from input position 0.
                if (g > 0)
                {
                    // This is what the previous frame's input would have continued with one output
                    // hop later; the candidate is chosen to match it.
                    int pos = prevStart + N;                     // where the previous frame's body ends
                    float bestCorr = float.NegativeInfinity;
                    // Stepping the lag by 2 and the sum by 4 cuts the work about eightfold, at the
                    // cost of 2-sample alignment precision.
                    for (int l = -MAX; l <= MAX; l += 2)
                    {
                        int c0 = target + l;
                        // Candidates whose windows would run past the input are skipped. If every
                        // candidate is skipped, best stays at target.
                        if (c0 < 0 || c0 + W >= x.Length || pos + W >= x.Length) continue;
                        float corr = 0f;
                        // The score is an unnormalized dot product over the first N samples. On a
                        // tie, the earliest lag is kept.
                        for (int i = 0; i < N; i += 4)
                            corr += x[c0 + i] * x[pos + i];
                        if (corr > bestCorr) { bestCorr = corr; best = c0; }
                    }
                }
                // An out-of-range frame stops the loop, and the rest of the output stays zero.
                if (best < 0 || best + W > x.Length) break;
                int o = g * N;
                // Each frame adds onto the second half of the previous one.
                for (int i = 0; i < W; i++)
                    output[o + i] += x[best + i] * win[i];
                prevStart = best;
            }
            return output;
        }

        private static IEnumerator LoadAll(string folder)
        {
            var files = new List<string>();
            foreach (var file in Directory.GetFiles(folder))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                string name = Path.GetFileName(file);
                // Only these three extensions are accepted, and any name that the MediaLocator
                // checks match is left out.
                if ((ext == ".mp3" || ext == ".ogg" || ext == ".wav")
                    && !MediaLocator.IsBuzzOrAir(name) && !MediaLocator.IsSpeakerRoom(name)
                    && !MediaLocator.IsChristmas(name))
                    files.Add(file);
            }
            // A case-insensitive ordinal sort fixes the order of Clips, whatever order GetFiles
            // returns.
            files.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Any extension other than mp3 or ogg falls through to WAV; only wav can reach
                // that branch.
                var type = ext == ".mp3" ? AudioType.MPEG : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
                // The local path becomes a file URI, and using disposes each request even on
                // continue.
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
                {
                    if (req.downloadHandler is DownloadHandlerAudioClip dh)
                    {
                        dh.streamAudio = false;          // full decode (long files: mind RAM)
                        dh.compressed = false;           // uncompressed PCM so the effects can read the samples
                    }
                    // Waits for the full decode, so files load one after another.
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log.LogWarning("Music: could not load " + Path.GetFileName(file) + ": " + req.error);
                        continue;
                    }
                    var clip = DownloadHandlerAudioClip.GetContent(req);
                    // Clips shorter than one second are dropped.
                    if (clip == null || clip.length < 1f)
                    {
                        Plugin.Log.LogWarning("Music: " + Path.GetFileName(file) + " decoded to an empty clip.");
                        continue;
                    }
                    // This extension-free name is the one the Still Life lookup matches.
                    clip.name = Path.GetFileNameWithoutExtension(file);
                    // LoFi may destroy the decoded clip and return a new one, so the result must
                    // replace clip.
                    clip = LoFi(clip, Plugin.CfgMusicLoFi.Value);
                    Clips.Add(Plugin.Keep(clip));
                    Plugin.Log.LogInfo($"Music: loaded '{clip.name}' ({clip.length:0} s).");
                }
            }

            // the slow down lives and dies with Still Life: drop the file, skip the work.
            var sourceTrack = Clips.Find(c => c != null && (c.name == "Still Life" || c.name == "Still Life_lofi"));
            // Yielding the nested IEnumerator runs BuildSlowed inside this coroutine, so LoadAll
            // ends only after the slowed clip is done.
            if (sourceTrack != null)
                yield return BuildSlowed(sourceTrack);
        }

        /// <summary>
        /// An empty component whose only job is to host the coroutines.
        /// </summary>
        private sealed class Runner : MonoBehaviour { }
    }

    /// <summary>
    /// The level's own reverb trigger per room, worked out from the room's geometry and finish,
    /// on a copy of the vanilla trigger sized to the room.
    /// </summary>
    internal static class RoomReverb
    {
        /// <summary>
        /// Static, so only the first room attached in the process logs the summary.
        /// </summary>
        private static bool logged;

        internal static void Attach(GameObject template, AudioReverbTrigger vanilla,
            List<ReverbPreset> vanillaPresets)
        {
            // Templates not registered in TemplateSpec get no reverb. The look comes from the spec
            // and falls back to the biome.
            if (vanilla == null || !TileFactory.TemplateSpec.TryGetValue(template, out var s)) return;
            TileFactory.TemplateBiome.TryGetValue(template, out var biome);
            var look = s.Look ?? biome;
            if (look == null) return;
            // A height of zero or less falls back to the look's ceiling height.
            float H = s.Height > 0 ? s.Height : look.CeilingHeight;

            var preset = Make(s, look, H, vanillaPresets, out float rt);

            // copy of the vanilla trigger, stripped of children, colliders and visuals
            var go = UnityEngine.Object.Instantiate(vanilla.gameObject, template.transform, false);
            go.name = "RoomReverb";
            // ToList takes a snapshot first, because destroying children while enumerating the
            // transform would change the sequence.
            foreach (Transform child in go.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            // DestroyImmediate removes the copied colliders now, rather than at frame end, so only
            // the BoxCollider added below remains.
            foreach (var c in go.GetComponents<Component>())
                if (c is Collider || c is Renderer || c is MeshFilter) UnityEngine.Object.DestroyImmediate(c);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The box spans from -Drop to H. Example: H = 3 and Drop = 1 give center 1 and height
            // 4, covering -1 to 3. Width and depth are shrunk by 0.2 with a minimum of 1.
            box.center = new Vector3(0f, (H - s.Drop) / 2f, 0f);
            box.size = new Vector3(Mathf.Max(1f, s.W - 0.2f), H + s.Drop, Mathf.Max(1f, s.D - 0.2f));
            var trig = go.GetComponent<AudioReverbTrigger>();
            trig.reverbPreset = preset;                // no clips, no fog
            trig.usePreset = -1;
            trig.elevatorTriggerForProps = false;
            trig.isShipRoom = false;
            // Set to an empty array rather than null.
            trig.audioChanges = new switchToAudio[0];
            trig.toggleLocalFog = false;
            trig.localFog = null;

            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo($"[Reverb] room reverb from vanilla trigger '{vanilla.name}' " +
                    $"({vanillaPresets.Count} vanilla presets: decay " +
                    (vanillaPresets.Count > 0
                        ? $"{vanillaPresets.Min(p => p.decayTime):0.0}-{vanillaPresets.Max(p => p.decayTime):0.0}"
                        : "?") + " s, room " +
                    (vanillaPresets.Count > 0
                        ? $"{vanillaPresets.Min(p => p.room):0}..{vanillaPresets.Max(p => p.room):0}"
                        : "?") + "); " +
                    $"first: {template.name} decay {preset.decayTime:0.00} s, room {preset.room:0}, HF {preset.highFreq:0}.");
            }
        }

        private static ReverbPreset Make(TileSpec s, BiomeDef look, float H, List<ReverbPreset> vanilla, out float rt)
        {
            // The ceiling area is taken as equal to the floor area.
            float floor = s.W * s.D;
            float ceil = floor;
            float vol = floor * (H + s.Drop);
            // Wall area is the perimeter times the full height, including the drop.
            float perim = 2f * (s.W + s.D) * (H + s.Drop);
            bool carpet = look.FloorTag == "Carpet";
            // Absorption coefficients per floor finish; an unmatched tag gets 0.04.
            float floorA = carpet ? 0.32f : look.FloorTag == "Wood" ? 0.10f : look.FloorTag == "Tiles" ? 0.02f : 0.04f;
            float ceilA = look.CeilingTile > 0f ? 0.30f
                : look.Id == "PR" ? (look.CeilingKey.StartsWith("pr_plaster") ? 0.05f : 0.02f) : 0.06f;
            float wallA = look.Id == "PR" ? (look.WallKey.StartsWith("pr_stone") ? 0.04f : 0.02f)
                : look.Id == "OFF" ? 0.07f : 0.05f;
            // Furniture adds up to 8% of the floor area as absorption.
            float fu = floor * Mathf.Clamp01(look.FurnitureDensity) * 0.08f;
            // Each door opening counts as 6 m² of full absorption.
            float open = (s.Doors.Count + s.LowerDoors.Count) * 6f;
            // The +1 keeps A above zero for any room.
            float A = floor * floorA + ceil * ceilA + perim * wallA + fu + open + 1f;
            // Sabine's RT60 = 0.161 V / A. Example: 10×10, H = 3, tile floor 0.02, tiled ceiling
            // 0.30, walls 0.05, no furniture, 2 doors gives V = 300 and A = 2 + 30 + 6 + 12 + 1 =
            // 51, so rt ≈ 0.95 s.
            rt = Mathf.Clamp(0.161f * vol / A, 0.25f, 7f);

            var p = ScriptableObject.CreateInstance<ReverbPreset>();
            p.name = "BR_reverb_" + s.Name;
            // room level follows the decay time on a log scale; carpet sits deeper
            float roomScale = Mathf.InverseLerp(Mathf.Log(0.3f), Mathf.Log(5f), Mathf.Log(rt));
            p.changeDecayTime = true;
            p.decayTime = rt;
            p.changeRoom = true;
            p.room = Mathf.Lerp(-2400f, -500f, roomScale) - (carpet ? 500f : 0f);
            p.changeHighFreq = true;
            // Carpet gives -1400 and an absorbing ceiling -800. Otherwise the value rises with
            // roomScale, from -700 to -200.
            p.highFreq = carpet ? -1400f
                : (ceilA >= 0.2f) ? -800f : Mathf.Lerp(-700f, -200f, roomScale);
            p.changeLowFreq = true;
            p.lowFreq = -250f;
            p.changeDryLevel = true;
            p.dryLevel = 0f;
            // Echo only for long decays in large volumes without carpet.
            p.hasEcho = rt > 4f && vol > 1500f && !carpet;

            // the speaker room gets a live, echoing reverb on top of the geometry above
            if (s.Tags.Contains("speakerroom"))
            {
                // The Max calls only raise values; they never lower what the geometry produced.
                p.decayTime = Mathf.Max(p.decayTime, 2.8f);
                p.room = Mathf.Max(p.room, -600f);
                p.highFreq = Mathf.Max(p.highFreq, -350f);
                p.hasEcho = true;
            }
            // mid-size finished rooms (floor of 150 m2 and up) get a longer decay and a louder room
            else if (look.Id != "PR" && floor >= 150f)
            {
                // 150 m² maps to 0 and 500 m² to 1. For example, 325 m² gives 0.5, which means a
                // decay of at least 1.40 s and a room of at least -1375.
                float m = Mathf.InverseLerp(150f, 500f, floor);
                p.decayTime = Mathf.Max(p.decayTime, Mathf.Lerp(1.10f, 1.70f, m));
                p.room = Mathf.Max(p.room, Mathf.Lerp(-1600f, -1150f, m));
                if (carpet) p.highFreq = Mathf.Max(p.highFreq, -1000f);
            }

            // the chasm: fixed 5.2 s decay, -450 highs, -350 room, -100 lows, full echo
            if (s.Tags.Contains("chasm")) {
                p.decayTime = 5.2f;
                p.room = -350f;
                p.highFreq = -450f;
                p.lowFreq = -100f;
                p.hasEcho = true;
                return Plugin.Keep(p);
            }
            // keep decay and room near the range of the level's vanilla presets
            if (vanilla.Count > 0)
            {
                p.decayTime = Mathf.Clamp(p.decayTime,
                    vanilla.Min(v => v.decayTime) * 0.8f, vanilla.Max(v => v.decayTime) * 1.2f);
                p.room = Mathf.Clamp(p.room,
                    vanilla.Min(v => v.room) - 300f, vanilla.Max(v => v.room) + 200f);
            }
            return Plugin.Keep(p);
        }
    }

    /// <summary>
    /// Loads the speaker room's track: the first file named speaker_room.* in the folder.
    /// </summary>
    internal static class SpeakerRoomAudio
    {
        /// <summary>
        /// Null until a load succeeds; RoomSpeakerSync reads it every frame.
        /// </summary>
        public static AudioClip Clip;

        public static void LoadAsync(string folder)
        {
            if (!Directory.Exists(folder)) return;
            string file = null;
            // Takes the first prefix match in unsorted GetFiles order, so speaker_room2.ogg also
            // qualifies.
            foreach (var f in Directory.GetFiles(folder))
                if (Path.GetFileNameWithoutExtension(f).StartsWith("speaker_room", StringComparison.OrdinalIgnoreCase))
                { file = f; break; }
            if (file == null)
            {
                Plugin.Log.LogWarning("[SpeakerRoom] no Sounds/speaker_room.* track found: the speakers stay silent.");
                return;
            }
            var go = new GameObject("BackroomsSpeakerRoomLoader");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>().StartCoroutine(Load(file));
        }

        private static IEnumerator Load(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Any extension other than mp3 or wav is decoded as Ogg.
            var type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
            {
                // Keeps the clip compressed to save memory, since no code here reads its samples.
                if (req.downloadHandler is DownloadHandlerAudioClip dh) { dh.streamAudio = false; dh.compressed = true; }
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[SpeakerRoom] could not load " + file + ": " + req.error);
                    yield break;
                }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                // A null clip ends the load without a log entry.
                if (clip == null)
                {
                    yield break;
                }
                clip.name = "BR_SpeakerRoom";
                Clip = Plugin.Keep(clip);
                Plugin.Log.LogInfo($"[SpeakerRoom] track loaded ({Clip.length:0} s).");
            }
        }

        private sealed class Runner : MonoBehaviour { }
    }

    /// <summary>Loops the speaker room's track in sync with the music clock while the listener
    /// (or the spectated player) is inside and within range; fades it out otherwise.</summary>
    internal sealed class RoomSpeakerSync : MonoBehaviour
    {
        public const string EmitterName = "RoomSpeakerAudio";
        private AudioSource src;
        /// <summary>
        /// Range is a distance, Resync is the allowed drift in seconds, and FadeSpeed is volume
        /// change per second.
        /// </summary>
        private const float Range = 34f, Resync = 0.35f, FadeSpeed = 0.8f;

        /// <summary>
        /// Starts at -10 so Audible is false before any speaker plays.
        /// </summary>
        private static int audibleFrame = -10;
        /// <summary>
        /// Static across all speakers: true if any instance played within the last two frames.
        /// </summary>
        public static bool Audible => Time.frameCount - audibleFrame < 3;

        /// <summary>
        /// Without an AudioSource on the same object, Update does nothing.
        /// </summary>
        private void Awake() => src = GetComponent<AudioSource>();

        private void Update()
        {
            if (src == null) return;
            var clip = SpeakerRoomAudio.Clip;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // A dead player hears from the player they spectate.
            if (local != null && local.isPlayerDead && local.spectatedPlayerScript != null)
                local = local.spectatedPlayerScript;
            bool hear = clip != null && local != null && local.isInsideFactory
                        && Vector3.Distance(local.transform.position, transform.position) < Range;
            float vol = Plugin.CfgMusicVolume.Value * 0.9f;
            // A silent or disabled state fades out a playing source and stops it once it reaches
            // zero.
            if (!hear || vol <= 0f)
            {
                if (src.isPlaying)
                {
                    src.volume = Mathf.MoveTowards(src.volume, 0f, FadeSpeed * Time.deltaTime);
                    if (src.volume <= 0f) src.Stop();
                }
                return;
            }
            // The loop position comes from the shared clock, so every speaker lines up. For
            // example, a clock of 250 s with a 100 s clip gives t = 50.
            float t = (float)(MusicSpeaker.Clock % clip.length);
            if (src.clip != clip || !src.isPlaying)
            {
                src.clip = clip;
                src.loop = true;
                src.volume = 0f;
                // Clamped just short of the end so the start position stays inside the clip.
                src.time = Mathf.Clamp(t, 0f, clip.length - 0.05f);
                src.Play();
            }
            else if (Mathf.Abs(src.time - t) > Resync && t > 0.5f && t < clip.length - 0.5f)
            {
                src.time = t;
            }
            // Fading to 0.72 at 0.8 per second takes 0.9 s.
            src.volume = Mathf.MoveTowards(src.volume, vol, FadeSpeed * Time.deltaTime);
            audibleFrame = Time.frameCount;
        }
    }
}
