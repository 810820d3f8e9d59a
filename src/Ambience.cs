using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BackroomsLevel0
{
    // ---- synthesised biome beds ----

    /// <summary>One seamless 10-16 s mono PCM per biome. Fixed seeds keep each bed identical between runs.</summary>
    internal static class AmbientSynth
    {
        /// <summary>
        /// Every bed is normalised so its loudest sample lands on this value.
        /// </summary>
        public const float Peak = 0.65f;

        /// <summary>
        /// Unknown ids return null, which AmbientFactory.Get passes on unchanged.
        /// </summary>
        public static float[] Synthesize(string biomeId) => biomeId switch
        {
            "L0" => ClassicL0(),
            "L0D" => LightsOutL0D(),
            "OFF" => AbandonedOffice(),
            "CON" => ConcreteMaintenance(),
            "TIL" => TiledWing(),
            "WRH" => Megastructure(),
            "HAL" => InstitutionalHalls(),
            "HOME" => SuburbanBasement(),
            _ => null,
        };

        /// <summary>L0: a slowly swelling low drone, a mid air band and a faint high band, with two low
        /// knocks and one glide.</summary>
        private static float[] ClassicL0()
        {
            var lb = new LoopBuffer(12);
            // Fixed seed. Each call below draws from rng in order, so adding, removing or
            // reordering a call changes the rest of the bed.
            var rng = new Random(7001);

            // drone: low-passed noise plus mid and high noise bands, each with its own slow swell
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(180, 0.6)), 1.0, amHz: 0.1, depth: 0.25);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(600, 0.9)), 0.12, amHz: 0.05, depth: 0.3);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(2600, 3.5)), 0.05, amHz: 0.75, depth: 0.6);

            // two low knocks and one glide at random points of the loop
            for (var i = 0; i < 2; i++)
                lb.Thump(LoopBuffer.RandomIndex(rng, lb.N), LoopBuffer.Range(rng, 50, 68), amp: 0.22, durSec: 0.7);
            lb.Glide(LoopBuffer.RandomIndex(rng, lb.N), f0: 150, f1: 205, seconds: 1.2, amp: 0.04);
            return lb.Finish(Peak);
        }

        /// <summary>L0D: a 36 Hz tone beating against a slightly detuned partner, weaker 72 Hz and pulsing
        /// 54 Hz tones, a low rumble, two knocks and one swell.</summary>
        private static float[] LightsOutL0D()
        {
            var lb = new LoopBuffer(14);
            var rng = new Random(7002);

            // 36 Hz × 14 s is exactly 504 cycles, so c stays 36 Hz.
            var c = lb.Snap(36.0);
            // 0.22 Hz × 14 s = 3.08, which rounds to 3 cycles, so c5 ≈ 0.214 Hz. This is the beat
            // rate between the two tones below.
            var c5 = lb.Snap(0.22);
            lb.Tone(c, 0.5);
            lb.Tone(c + c5, 0.5);
            lb.Tone(72.0, 0.12, phase: 0.6);
            // Uses c5 as the AM rate, so this pulse moves in step with the 36 Hz beat.
            lb.Tone(54.0, 0.15, amHz: c5, depth: 0.4);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(60, 0.7)), 0.35, amHz: 0.07, depth: 0.5);
            for (var i = 0; i < 2; i++)
                lb.Thump(LoopBuffer.RandomIndex(rng, lb.N), LoopBuffer.Range(rng, 45, 70), amp: 0.18, durSec: 0.6);
            lb.Swell(LoopBuffer.RandomIndex(rng, lb.N), seconds: 2.5, amp: 0.12, Biquad.BandPass(420, 2.0), rng);
            return lb.Finish(Peak);
        }

        /// <summary>Office: a broad drone, a mid band and one knock per loop.</summary>
        private static float[] AbandonedOffice()
        {
            var lb = new LoopBuffer(10);
            var rng = new Random(7003);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(1100, 0.6)), 0.45, amHz: 0.1, depth: 0.3);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(380, 0.7)), 0.6, amHz: 0.5, depth: 0.2);
            lb.Thump(LoopBuffer.RandomIndex(rng, lb.N), LoopBuffer.Range(rng, 55, 75), amp: 0.12, durSec: 0.5);
            return lb.Finish(Peak);
        }

        /// <summary>Concrete: a low rumble, a pulsing 47 Hz tone, two slow glides and a scatter of short
        /// 140-220 Hz taps.</summary>
        private static float[] ConcreteMaintenance()
        {
            var lb = new LoopBuffer(12);
            var rng = new Random(7004);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(90, 0.7)), 0.6, amHz: 0.1, depth: 0.3);
            lb.Tone(47, 0.08, amHz: 0.25, depth: 0.5);
            lb.Glide(LoopBuffer.RandomIndex(rng, lb.N), f0: 95, f1: 62, seconds: 2.2, amp: 0.14);
            lb.Glide(LoopBuffer.RandomIndex(rng, lb.N), f0: 80, f1: 110, seconds: 3.0, amp: 0.07);
            foreach (var s in lb.PoissonStarts(rng, meanSec: 0.5))
                lb.Thump(s, LoopBuffer.Range(rng, 140, 220), amp: 0.05, durSec: 0.08);
            return lb.Finish(Peak);
        }

        /// <summary>Tiles: a low drone and a 180 Hz band, with a separate event layer (one swell and
        /// frequent short taps) mixed in.</summary>
        private static float[] TiledWing()
        {
            var lb = new LoopBuffer(16);
            // Events are rendered into their own ring and added at a single gain, so the whole
            // layer can be balanced against the drone at once.
            var lbLo = new LoopBuffer(16);    // event layer
            var rng = new Random(7005);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(300, 0.6)), 0.8, amHz: 0.06, depth: 0.3);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(180, 1.2)), 0.25, amHz: 0.2, depth: 0.4);
            lbLo.Swell(LoopBuffer.RandomIndex(rng, lbLo.N), seconds: 3.0, amp: 0.05, Biquad.BandPass(1200, 1.2), rng);
            foreach (var s in lbLo.PoissonStarts(rng, meanSec: 0.4))
                lbLo.Thump(s, LoopBuffer.Range(rng, 120, 200), amp: 0.04, durSec: 0.08);
            // The raw event ring, not yet passed through Finish; lb.Finish below removes DC and
            // normalises the combined sum.
            lb.Mix(lbLo.Data, 0.8);
            return lb.Finish(Peak);
        }

        /// <summary>Warehouse: a deep sub drone with 260 Hz and faint 900 Hz bands, two long low knocks
        /// and one low swell.</summary>
        private static float[] Megastructure()
        {
            var lb = new LoopBuffer(16);
            var rng = new Random(7006);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(70, 0.7)), 0.9, amHz: 0.08, depth: 0.4);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(260, 0.5)), 0.35, amHz: 0.35, depth: 0.18);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(900, 0.6)), 0.06, amHz: 0.6, depth: 0.12);
            for (var i = 0; i < 2; i++)
                lb.Thump(LoopBuffer.RandomIndex(rng, lb.N), LoopBuffer.Range(rng, 32, 45), amp: 0.25, durSec: 1.4);
            lb.Swell(LoopBuffer.RandomIndex(rng, lb.N), seconds: 4.0, amp: 0.08, Biquad.LowPass(160, 0.7), rng);
            return lb.Finish(Peak);
        }

        /// <summary>Halls: a low drone under a faint 1.5 kHz air band, with one knock per loop.</summary>
        private static float[] InstitutionalHalls()
        {
            var lb = new LoopBuffer(12);
            var rng = new Random(7007);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(220, 0.6)), 0.7, amHz: 0.06, depth: 0.25);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(1500, 0.8)), 0.1, amHz: 0.4, depth: 0.2);
            lb.Thump(LoopBuffer.RandomIndex(rng, lb.N), LoopBuffer.Range(rng, 60, 80), amp: 0.14, durSec: 0.45);
            return lb.Finish(Peak);
        }

        /// <summary>Basement: a soft low drone and a strongly pulsing 320 Hz band, with one knock per loop.</summary>
        private static float[] SuburbanBasement()
        {
            var lb = new LoopBuffer(16);
            var rng = new Random(7008);
            lb.Mix(Filtered(lb, rng, Biquad.LowPass(140, 0.6)), 0.5, amHz: 0.04, depth: 0.2);
            lb.Mix(Filtered(lb, rng, Biquad.BandPass(320, 0.6)), 0.3, amHz: 0.0625, depth: 0.6);
            lb.Thump(LoopBuffer.RandomIndex(rng, lb.N), LoopBuffer.Range(rng, 50, 65), amp: 0.10, durSec: 0.5);
            return lb.Finish(Peak);
        }

        private static float[] Filtered(LoopBuffer lb, Random rng, Biquad filter)
            => filter.ProcessCircular(lb.Noise(rng));
    }

    /// <summary>Builds and caches one looping mono AudioClip per biome from the synthesised beds.</summary>
    internal static class AmbientFactory
    {
        private const int Rate = 44100;
        /// <summary>
        /// One clip per id for the life of the process. Only known ids are stored; unknown ids are
        /// looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> cache = new();

        /// <summary>The synthesized bed for a biome id, or null for an unknown id.</summary>
        public static AudioClip Get(string biomeId)
        {
            if (biomeId == null) return null;
            if (cache.TryGetValue(biomeId, out var cached)) return cached;
            var data = AmbientSynth.Synthesize(biomeId);
            if (data == null) return null;
            var clip = AudioClip.Create("BR_Ambient_" + biomeId, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the clip from being freed by an unused-asset sweep while it sits in the cache
            // between scenes.
            clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            cache[biomeId] = clip;
            return clip;
        }
    }

    /// <summary>Loads recorded hum, air and water files from a folder and turns each into a seamless mono loop.</summary>
    internal static class HumLibrary
    {
        /// <summary>Recorded fluorescent buzz loop (fluorescent_buzz*), or null.</summary>
        public static AudioClip Clip;

        /// <summary>Level 0 fluorescent buzz loop (fluorescent_buzz_l0*), or null.</summary>
        public static AudioClip ClipL0;

        /// <summary>Office hum loop (fluorescent_buzz_off*), or null.</summary>
        public static AudioClip ClipOff;

        /// <summary>Recorded air loop (home_air*), or null.</summary>
        public static AudioClip Air;

        /// <summary>Recorded pool-water loop (pool_water*), or null.</summary>
        public static AudioClip PoolWater;

        /// <summary>Loudness target for the recordings, in amplitude RMS. The peak cap in MakeLoop keeps the
        /// loudest sample from clipping.</summary>
        private const float TargetRms = 0.2f;
        private const float Crossfade = 2f; // seconds
        private const string L0Prefix = "fluorescent_buzz_l0";
        private const string OffPrefix = "fluorescent_buzz_off";

        public static void LoadAsync(string folder)
        {
            // A missing folder means no recordings; the static clips stay null.
            if (!Directory.Exists(folder)) return;
            // The class is static, so coroutines need a MonoBehaviour host. The host persists
            // across scene loads and stays hidden.
            var host = new GameObject("BackroomsHumLoader");
            Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            var runner = host.AddComponent<Runner>();
            (string Prefix, Kind Kind)[] jobs =
            {
                (L0Prefix, Kind.BuzzL0),
                (OffPrefix, Kind.BuzzOff),
                ("fluorescent_buzz", Kind.Buzz),
                ("home_air", Kind.Air),
                ("pool_water", Kind.Pool),
            };
            foreach (var (prefix, kind) in jobs)
                foreach (var file in Directory.GetFiles(folder))
                    if (Path.GetFileNameWithoutExtension(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && (kind != Kind.Buzz || (!Path.GetFileNameWithoutExtension(file).StartsWith(L0Prefix, StringComparison.OrdinalIgnoreCase)
                            && !Path.GetFileNameWithoutExtension(file).StartsWith(OffPrefix, StringComparison.OrdinalIgnoreCase))))
                    {
                        // Only the first match for each kind is loaded. The order comes from
                        // Directory.GetFiles.
                        runner.StartCoroutine(Load(file, kind));
                        break;
                    }
        }

        private static System.Collections.IEnumerator Load(string file, Kind kind)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            // Any extension other than .mp3 or .wav is treated as Ogg Vorbis.
            var type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
            var looped = Path.GetFileNameWithoutExtension(file).EndsWith("_loop", StringComparison.OrdinalIgnoreCase);
            using var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type);
            // Asks for a non-streamed, decompressed clip, so GetData in MakeLoop can read the
            // samples.
            if (req.downloadHandler is DownloadHandlerAudioClip dh) { dh.streamAudio = false; dh.compressed = false; }
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("Hum: could not load " + file + ": " + req.error);
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(req);
            // A recording without _loop must be longer than the 2 s crossfade; 6 s leaves at least
            // 4 s of loop. A _loop file only needs 1 s.
            if (clip == null || clip.length < (looped ? 1f : 6f)) yield break;
            var name = kind == Kind.Pool ? "BR_PoolWater" : kind == Kind.Air ? "BR_HomeAir"
                     : kind == Kind.BuzzL0 ? "BR_FluorescentBuzzL0"
                     : kind == Kind.BuzzOff ? "BR_OfficeHum" : "BR_FluorescentBuzz";
            // a *_loop file is already exactly one cycle, so it is used without a crossfade
            var looped_clip = Plugin.Keep(MakeLoop(clip, name, looped ? 0f : Crossfade));
            // The fields are filled whenever each coroutine finishes, so readers see null until
            // the load completes.
            if (kind == Kind.Pool) PoolWater = looped_clip;
            else if (kind == Kind.Air) Air = looped_clip;
            else if (kind == Kind.BuzzL0) ClipL0 = looped_clip;
            else if (kind == Kind.BuzzOff) ClipOff = looped_clip;
            else Clip = looped_clip;
            Plugin.Log.LogInfo($"Hum: using recorded {(kind == Kind.Pool ? "pool water" : kind == Kind.Air ? "air" : kind == Kind.BuzzL0 ? "Level 0 buzz" : kind == Kind.BuzzOff ? "office hum" : "buzz")} '{Path.GetFileName(file)}' ({looped_clip.length:0.0} s loop{(looped ? ", as recorded" : "")}).");
        }

        /// <summary>Crossfades the tail into the head with a linear ramp and returns a mono clip the length of
        /// the source minus the crossfade. With a crossfade of 0 the clip wraps with no blend at all.</summary>
        private static AudioClip MakeLoop(AudioClip src, string name, float crossfade)
        {
            // Treats a clip that reports 0 channels as mono.
            var ch = Mathf.Max(1, src.channels);
            // read the interleaved data and average the channels to mono
            var data = new float[src.samples * ch];
            src.GetData(data, 0);
            var cross = (int)(crossfade * src.frequency);
            // Example: a 10 s source at 44100 Hz with a 2 s crossfade gives 352800 output samples,
            // and the last 88200 are blended into the head.
            var outLen = src.samples - cross;
            var mono = new float[outLen];
            for (var j = 0; j < outLen; j++)
            {
                float a = 0;
                for (var c = 0; c < ch; c++) a += data[j * ch + c];
                mono[j] = a / ch;
            }
            // tail blends into the head: linear fade out x linear fade in
            for (var j = 0; j < cross; j++)
            {
                float b = 0;
                for (var c = 0; c < ch; c++) b += data[(outLen + j) * ch + c];
                b /= ch;
                var t = j / (float)cross;
                // At j = 0 the output takes the tail sample right after the last kept sample. The
                // join from the end back to the start therefore follows the source's own sample
                // order, and the blend moves to the head's original audio by j = cross.
                mono[j] = mono[j] * t + b * (1 - t);
            }
            // Level the whole mono loop to TargetRms with one gain; the peak cap keeps the loudest sample
            // from clipping.
            double sum = 0; float peak = 0;
            for (var j = 0; j < outLen; j++) { sum += mono[j] * mono[j]; peak = Mathf.Max(peak, Mathf.Abs(mono[j])); }
            var rms = (float)System.Math.Sqrt(sum / outLen);
            // The smaller of the two gains wins. For example, rms 0.05 and peak 0.5 give 4 and
            // 1.9, so 1.9 is used. Near-silent input is left at gain 1.
            var gain = rms > 1e-5f ? Mathf.Min(TargetRms / rms, 0.95f / Mathf.Max(peak, 1e-5f)) : 1f;
            for (var j = 0; j < outLen; j++) mono[j] *= gain;

            var clip = AudioClip.Create(name, outLen, 1, src.frequency, false);
            clip.SetData(mono, 0);
            // src is destroyed here; callers must not use it after MakeLoop.
            Object.Destroy(src); // drop the source once the loop clip is cut
            return clip;
        }

        private enum Kind { Buzz, BuzzL0, BuzzOff, Air, Pool }
        private sealed class Runner : MonoBehaviour { }
    }

    /// <summary>Finds files that ship next to the plugin DLL regardless of install folder name.</summary>
    internal static class MediaLocator
    {
        /// <summary>
        /// Falls back to the working directory if the assembly location has no directory.
        /// </summary>
        private static string DllDir => Path.GetDirectoryName(typeof(MediaLocator).Assembly.Location) ?? ".";

        public static string Find(string label, string sub, Func<string, bool> match)
        {
            // Any search error is logged and then treated as not found, so callers only ever see a
            // folder or null.
            try
            {
                foreach (var dir in Candidates(sub))
                    if (Directory.Exists(dir) && Directory.GetFiles(dir).Any(f => match(Path.GetFileName(f))))
                    { Plugin.Log.LogInfo($"[Media] {label}: {dir}"); return dir; }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Media] {label}: search failed: {ex.Message}"); }
            Plugin.Log.LogWarning($"[Media] {label}: not found (looked in {Path.Combine(DllDir, sub)} and under {BepInEx.Paths.PluginPath}).");
            return null;
        }

        private static IEnumerable<string> Candidates(string sub)
        {
            // Search order: sub beside the DLL, then the DLL folder, then plugin folders whose
            // path contains "Backrooms", then any folder named sub. The first folder holding a
            // match wins.
            yield return Path.Combine(DllDir, sub);
            yield return DllDir;
            var plugins = BepInEx.Paths.PluginPath;
            if (!Directory.Exists(plugins)) yield break;
            // The iterator is lazy, so the recursive scan of the plugin tree only runs if the
            // folders beside the DLL have no match.
            var all = Directory.GetDirectories(plugins, "*", SearchOption.AllDirectories).ToList();
            foreach (var d in all.Where(d => d.IndexOf("Backrooms", StringComparison.OrdinalIgnoreCase) >= 0)) yield return d;
            foreach (var d in all.Where(d => string.Equals(Path.GetFileName(d), sub, StringComparison.OrdinalIgnoreCase))) yield return d;
        }

        /// <summary>
        /// match receives the bare file name, so these prefix tests compare against file names, not
        /// full paths.
        /// </summary>
        public static bool IsMusic(string file) => file.StartsWith("Still Life", StringComparison.OrdinalIgnoreCase) && IsAudio(file);
        public static bool IsBuzzOrAir(string file) =>
            (file.StartsWith("fluorescent_buzz", StringComparison.OrdinalIgnoreCase) ||
             file.StartsWith("home_air", StringComparison.OrdinalIgnoreCase) ||
             file.StartsWith("pool_water", StringComparison.OrdinalIgnoreCase)) && IsAudio(file);
        public static bool IsSpeakerRoom(string file) => file.StartsWith("speaker_room", StringComparison.OrdinalIgnoreCase) && IsAudio(file);
        public static bool IsChristmas(string file) => file.StartsWith("christmas_tree", StringComparison.OrdinalIgnoreCase) && IsAudio(file);
        public static bool IsVideo(string file) => file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".webm", StringComparison.OrdinalIgnoreCase);

        // exact whitelist: other files can share the prefixes
        private static bool IsAudio(string file)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            return ext == ".mp3" || ext == ".ogg" || ext == ".wav";
        }
    }
}
