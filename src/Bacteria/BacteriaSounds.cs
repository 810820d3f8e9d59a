/*
 * Finds a folder of "bacteria_" audio files, loads each file by the kind named after that prefix,
 * and gives the monster code clip arrays that prefer these pack clips over built-in fallbacks.
 * Loading runs as concurrent coroutines on a hidden object that survives scene loads, so the
 * per-kind lists in custom keep growing after LoadCustomAsync returns. Crackle clips are
 * peak-limited and normalised before they join their list. Roar and Groan read a clip's raw
 * samples to build stretched, reversed or cut variants, cache them per source clip, and remember
 * clips whose samples could not be read. Play sends a one-shot through an AudioSource at the
 * configured volume and relays it to walkie-talkies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BackroomsLevel0.Bacteria
{
    internal static class BacteriaSounds
    {
        // Fallback sounds, only used where the pack has nothing of its own.
        internal static AudioClip Kill, Die;

        /// <summary>
        /// These start empty rather than null, so Roar's Length checks and the fallbacks passed to
        /// Pick never see null.
        /// </summary>
        internal static AudioClip[] Steps = Array.Empty<AudioClip>();
        internal static AudioClip[] Roars = Array.Empty<AudioClip>();
        internal static AudioClip[] Snaps = Array.Empty<AudioClip>();
        internal static AudioClip[] StepBass = Array.Empty<AudioClip>();
        internal static AudioClip[] DoorBash = Array.Empty<AudioClip>();
        internal static readonly List<AudioClip> Wake = new List<AudioClip>();
        internal static readonly List<AudioClip> Idle = new List<AudioClip>();

        /// <summary>
        /// Keyed by the kind names in LoadCustomAsync. A kind's list is created only when its first
        /// clip finishes loading, so a kind with no files has no entry and Pick returns the
        /// fallback.
        /// </summary>
        private static readonly Dictionary<string, List<AudioClip>> custom = new Dictionary<string, List<AudioClip>>();

        /// <summary>
        /// Returns a fresh copy of the pack list when it has clips, otherwise the given array
        /// itself (null when none is given, as for a kind with no built-in clips). Pack files load
        /// asynchronously, so the result can grow between calls.
        /// </summary>
        internal static AudioClip[] Pick(string kind, AudioClip[] vanilla = null)
        {
            return custom.TryGetValue(kind, out var c) && c.Count > 0 ? c.ToArray() : vanilla;
        }

        // Clips from the pack all start with "BR_" (that's how the loader names them).
        internal static bool IsRecorded(AudioClip c) => c != null && c.name.StartsWith("BR_");

        // Recorded clips only get a slight pitch variation.
        internal static float RoarPitch(AudioClip c, float low, float high) =>
            IsRecorded(c) ? UnityEngine.Random.Range(0.95f, 1.04f) : UnityEngine.Random.Range(low, high);

        /// <summary>
        /// Null for a null or empty array; the int Range excludes its upper bound, so a length of 3
        /// yields index 0, 1 or 2 with equal odds.
        /// </summary>
        internal static AudioClip Random(AudioClip[] clips) =>
            clips == null || clips.Length == 0 ? null : clips[UnityEngine.Random.Range(0, clips.Length)];

        internal static AudioClip[] StepClips => Pick("step", Steps);
        internal static AudioClip[] RoarClips => Pick("chase", Roars);
        internal static AudioClip[] SnapClips => Pick("snap", Snaps);
        /// <summary>
        /// Kill is wrapped in a one-element array, so the built-in clip is used only while the pack
        /// has no "kill" clips. The kinds below with no built-in clip return an empty array rather
        /// than null.
        /// </summary>
        internal static AudioClip[] KillClips => Pick("kill", Kill != null ? new[] { Kill } : Array.Empty<AudioClip>());
        internal static AudioClip[] KillScreamClips => Pick("killscream", Array.Empty<AudioClip>());
        internal static AudioClip[] WakeClips => Pick("wake", Array.Empty<AudioClip>());
        internal static AudioClip[] CrackleClips => Pick("crackle", Array.Empty<AudioClip>());
        internal static AudioClip[] IdleClips => Pick("idle", Array.Empty<AudioClip>());
        internal static AudioClip[] DoorClips => Pick("door", DoorBash);

        // Picks a chase roar: sometimes a long one from the pack, sometimes a stretched or reversed
        // variant derived from the same recording.
        internal static AudioClip Roar(bool allowLong)
        {
            AudioClip[] pack = Pick("chase", Array.Empty<AudioClip>());
            AudioClip[] longer = Pick("chaselong", Array.Empty<AudioClip>());
            float roll = UnityEngine.Random.value;
            // One roll serves both tests. With long roars allowed and present, rolls under 0.18
            // pick a long roar and rolls from 0.18 to 0.68 pick a pack roar, 50% in all. Otherwise
            // pack roars get 68%. When no built-in roars exist, pack roars are always used.
            if (allowLong && longer.Length > 0 && roll < 0.18f) return Random(longer);
            if (pack.Length > 0 && (Roars.Length == 0 || roll < 0.68f))
            {
                AudioClip picked = Random(pack);
                // Index 2 of the variant array is the reversed copy, so 15% of pack roars play
                // backwards.
                if (UnityEngine.Random.value < 0.15f)
                {
                    AudioClip[] v = Variants(picked);
                    if (v != null && v[2] != null) return v[2];
                }
                return picked;
            }
            // Reached with Roars empty only when the pack is empty too, so Random gets an empty
            // array and returns null.
            AudioClip vanilla = Random(Roars.Length > 0 ? Roars : pack);
            if (vanilla == null) return null;
            AudioClip[] all = Variants(vanilla);
            if (all == null) return vanilla;
            float v1 = UnityEngine.Random.value;
            // Short roars choose only between the original (60%) and its reversed copy. The
            // stretched copies are left out.
            if (!allowLong) return v1 < 0.6f ? vanilla : all[2] ?? vanilla;
            // Long roars: 35% original, 20% stretched 1.5x, 15% stretched 2.1x, 15% reversed, 15%
            // reversed and stretched 1.6x.
            if (v1 < 0.35f) return vanilla;
            if (v1 < 0.55f) return all[0] ?? vanilla;
            if (v1 < 0.7f) return all[1] ?? vanilla;
            if (v1 < 0.85f) return all[2] ?? vanilla;
            return all[3] ?? vanilla;
        }
        /// <summary>
        /// Keyed by source clip; nothing in this class removes entries, so each clip's variants are
        /// built at most once.
        /// </summary>
        private static readonly Dictionary<AudioClip, AudioClip[]> roarVariants = new Dictionary<AudioClip, AudioClip[]>();
        /// <summary>
        /// Clips whose samples could not be read once, so Variants does not retry them on every
        /// roar.
        /// </summary>
        private static readonly HashSet<AudioClip> unreadable = new HashSet<AudioClip>();

        private static AudioClip[] Variants(AudioClip c)
        {
            if (roarVariants.TryGetValue(c, out var v)) return v;
            if (unreadable.Contains(c)) return null;
            try
            {
                if (c.loadState != AudioDataLoadState.Loaded) c.LoadAudioData();
                // GetData fills an interleaved buffer: clip.samples counts frames per channel, so
                // the size is frames times channels.
                float[] src = new float[c.samples * c.channels];
                // GetData needs the audio loaded. If LoadAudioData has not finished or GetData
                // fails, the clip is marked unreadable.
                if (c.loadState != AudioDataLoadState.Loaded || !c.GetData(src, 0)) { unreadable.Add(c); return null; }
                // The reversed buffer is computed once and reused for both the plain and the
                // stretched reversed variant.
                float[] rev = Reverse(src, c.channels);
                // Roar relies on this order: [0] stretch 1.5x, [1] long 2.1x, [2] reversed, [3]
                // reversed stretch 1.6x. Each stretch has its own fixed seed, so its jitter
                // differs from the others but is the same on every build.
                v = new[] { Make(c, "stretch", Stretch(src, c.channels, c.frequency, 1.5f, 1)),
                            Make(c, "long", Stretch(src, c.channels, c.frequency, 2.1f, 2)),
                            Make(c, "rev", rev),
                            Make(c, "revstretch", Stretch(rev, c.channels, c.frequency, 1.6f, 3)) };
                roarVariants[c] = v;
                return v;
            }
            catch (Exception ex)
            {
                // A clip that throws is also never retried.
                unreadable.Add(c);
                Plugin.Log.LogWarning("[Bacteria] roar variants failed: " + ex.Message);
                return null;
            }
        }

        // A groan is an idle clip, or a wake clip, a stretched version of it or a piece cut out of it.
        private static readonly Dictionary<AudioClip, AudioClip[]> groanVariants = new Dictionary<AudioClip, AudioClip[]>();

        internal static AudioClip Groan()
        {
            AudioClip[] idle = Pick("idle", Array.Empty<AudioClip>());
            AudioClip[] wake = Pick("wake", Array.Empty<AudioClip>());
            // Idle clips are used when there are no wake clips, or half the time when both kinds
            // exist. With neither kind loaded, Random(idle) returns null.
            if (wake.Length == 0 || (idle.Length > 0 && UnityEngine.Random.value < 0.5f)) return Random(idle);
            AudioClip word = Random(wake);
            if (!groanVariants.TryGetValue(word, out var v))
            {
                v = null;
                try
                {
                    if (word.loadState != AudioDataLoadState.Loaded) word.LoadAudioData();
                    float[] src = new float[word.samples * word.channels];
                    if (word.loadState == AudioDataLoadState.Loaded && word.GetData(src, 0))
                    {
                        v = new[] { Make(word, "long", Stretch(src, word.channels, word.frequency, 1.4f, 11)),
                                    Make(word, "longer", Stretch(src, word.channels, word.frequency, 1.9f, 12)),
                                    Make(word, "start", Segment(src, word.channels, word.frequency, 0f, 0.4f)),
                                    Make(word, "mid", Segment(src, word.channels, word.frequency, 0.3f, 0.4f)),
                                    Make(word, "end", Segment(src, word.channels, word.frequency, 0.6f, 0.4f)) };
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Bacteria] groan variants failed: " + ex.Message); }
                // A null result is cached too, so a wake clip that failed is played plain from
                // then on without another attempt.
                groanVariants[word] = v;
            }
            if (v == null) return word;
            // Range(-1, 5) gives six equally likely values. -1 plays the original word, and 0 to 4
            // play the two stretches or the three segments.
            int pick = UnityEngine.Random.Range(-1, v.Length);
            return pick < 0 ? word : v[pick];
        }

        internal static float GroanPitch() => UnityEngine.Random.Range(0.78f, 1.12f);

        /// <summary>
        /// Cuts a fraction of the clip with short fades at both ends. Start is clamped to the last
        /// frame, and length is clamped to at least one frame and to what remains. For example,
        /// 10000 frames with start 0.6 and length 0.4 gives frames 6000 to 9999.
        /// </summary>
        private static float[] Segment(float[] src, int ch, int rate, float startFrac, float lenFrac)
        {
            int frames = src.Length / ch;
            int start = Mathf.Clamp(Mathf.RoundToInt(frames * startFrac), 0, frames - 1);
            int len = Mathf.Clamp(Mathf.RoundToInt(frames * lenFrac), 1, frames - start);
            float[] d = new float[len * ch];
            Array.Copy(src, start * ch, d, 0, d.Length);
            // Fade-in is capped at 50 ms and fade-out at 250 ms. At 48000 Hz a 4000-frame segment
            // gets fi = 1000 and fo = 1333. If either value rounds to 0, its test below is never
            // true, so it cannot divide by zero.
            int fi = Mathf.Min(len / 4, rate / 20), fo = Mathf.Min(len / 3, rate / 4);
            for (int i = 0; i < len; i++)
            {
                float g = 1f;
                if (i < fi) g = (float)i / fi;
                // Min keeps the smaller gain where fade-in and fade-out overlap in a very short
                // segment.
                if (i >= len - fo) g = Mathf.Min(g, (float)(len - i) / fo);
                if (g < 1f) for (int c = 0; c < ch; c++) d[i * ch + c] *= g;
            }
            return d;
        }

        private static AudioClip Make(AudioClip from, string tag, float[] data)
        {
            int frames = data.Length / from.channels;
            // The new name keeps the source name as a prefix, so variants of pack clips still
            // start with "BR_" and IsRecorded treats them as recorded.
            AudioClip c = AudioClip.Create(from.name + "_" + tag, frames, from.channels, from.frequency, false);
            c.SetData(data, 0);
            return Plugin.Keep(c);
        }

        /// <summary>
        /// Reverses frame order but keeps channel order inside each frame, so stereo sides are not
        /// swapped.
        /// </summary>
        private static float[] Reverse(float[] src, int ch)
        {
            int frames = src.Length / ch;
            float[] d = new float[src.Length];
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < ch; c++)
                    d[i * ch + c] = src[(frames - 1 - i) * ch + c];
            return d;
        }

        /// <summary>
        /// Overlap-add granular stretch: Hann-windowed grains are read from the source every
        /// hop/factor frames and written every hop frames, so the output is factor times longer at
        /// unchanged pitch.
        /// </summary>
        private static float[] Stretch(float[] src, int ch, int rate, float factor, int seed)
        {
            int frames = src.Length / ch;
            // At 44100 Hz, rate/22 = 2004, so grain = 2048 and hop = 512. With factor 1.5 the
            // source advances about 341.3 frames per grain.
            int grain = Mathf.Max(256, Mathf.NextPowerOfTwo(rate / 22));
            int hop = grain / 4;
            float advance = hop / factor;
            // One extra grain of room lets the last grain fit. The unused tail is trimmed below.
            int outFrames = Mathf.CeilToInt(frames * factor) + grain;
            float[] outData = new float[outFrames * ch];
            float[] weight = new float[outFrames];
            float[] window = new float[grain];
            for (int i = 0; i < grain; i++) window[i] = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / (grain - 1));
            System.Random rnd = new System.Random(seed);
            for (int k = 0; ; k++)
            {
                int outStart = k * hop;
                // From the second grain on, the read position is jittered by up to a tenth of a
                // grain to break up regular repetition. The clamp keeps every grain inside the
                // source.
                int srcStart = Mathf.RoundToInt(k * advance) + (k > 0 ? rnd.Next(-grain / 10, grain / 10) : 0);
                srcStart = Mathf.Clamp(srcStart, 0, Mathf.Max(0, frames - grain));
                // Stops when the output is full or the unjittered read position would pass the
                // source end. A clip shorter than one grain writes no grain and comes out as a
                // single silent frame.
                if (outStart + grain > outFrames || k * advance + grain > frames) break;
                for (int i = 0; i < grain; i++)
                {
                    float w = window[i];
                    int o = (outStart + i) * ch, s = (srcStart + i) * ch;
                    for (int c = 0; c < ch; c++) outData[o + c] += src[s + c] * w;
                    weight[outStart + i] += w;
                }
            }
            int last = 0;
            for (int i = 0; i < outFrames; i++)
            {
                // Frames that no grain reached are skipped. last ends on the final covered frame,
                // so the padding after it is cut off.
                if (weight[i] > 0.001f)
                {
                    // Dividing by at least 1 only lowers frames where windows add up past 1: with
                    // quarter-grain hops that is about 2 in the middle. The edges, where weight is
                    // below 1, keep their natural taper.
                    float inv = 1f / Mathf.Max(weight[i], 1f);
                    for (int c = 0; c < ch; c++) outData[i * ch + c] *= inv;
                    last = i;
                }
            }
            int n = last + 1;
            // A 10 ms fade-out (441 frames at 44100 Hz), capped at the clip length. The gain falls
            // from 1 to 1/fade.
            int fade = Mathf.Min(n, rate / 100);
            float[] trimmed = new float[n * ch];
            Array.Copy(outData, trimmed, trimmed.Length);
            for (int i = n - fade; i < n; i++)
            {
                float f = (float)(n - i) / fade;
                for (int c = 0; c < ch; c++) trimmed[i * ch + c] *= f;
            }
            return trimmed;
        }

        // ---- the pack ----

        internal static void LoadCustomAsync()
        {
            // Find the folder holding the pack: audio files named "bacteria_...".
            string dir = MediaLocator.Find("Sounds (Bacteria)", "Sounds", f =>
                f.StartsWith("bacteria_", StringComparison.OrdinalIgnoreCase) && IsAudio(f));
            // Without a pack folder, custom stays empty and every clip property returns its
            // fallback.
            if (dir == null) return;

            // The static class cannot run coroutines, so a hidden MonoBehaviour on an object kept
            // across scene loads hosts them.
            GameObject holder = new GameObject("BacteriaSoundLoader");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Runner r = holder.AddComponent<Runner>();

            // Matching is by prefix, so longer names must come first: "chaselong" before "chase"
            // and "killscream" before "kill". Otherwise "bacteria_chaselong1" would be filed as
            // chase.
            string[] kinds = { "wake", "crackle", "chaselong", "chase", "step", "snap", "killscream", "kill", "idle", "door" };
            foreach (string file in Directory.GetFiles(dir))
            {
                string name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                if (!name.StartsWith("bacteria_") || !IsAudio(file)) continue;
                string rest = name.Substring("bacteria_".Length);
                foreach (string k in kinds)
                    if (rest.StartsWith(k)) { r.StartCoroutine(Load(file, k)); break; }
            }
        }

        private static bool IsAudio(string f)
        {
            string e = Path.GetExtension(f).ToLowerInvariant();
            return e == ".ogg" || e == ".wav" || e == ".mp3";
        }

        private static IEnumerator Load(string file, string kind)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Any other extension maps to Ogg, though IsAudio has already limited files to these
            // three.
            AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
            // The path becomes a file URI so UnityWebRequest can read the local file.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
            {
                // Asks for a fully decoded clip kept in memory rather than streamed, because Tame
                // and the variant builders read its samples with GetData.
                if (req.downloadHandler is DownloadHandlerAudioClip dh) { dh.streamAudio = false; dh.compressed = false; }
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Plugin.Log.LogWarning("[Bacteria] could not load " + file + ": " + req.error); yield break; }
                AudioClip c = DownloadHandlerAudioClip.GetContent(req);
                if (c == null) yield break;
                // IsRecorded checks this prefix. The name keeps the file's own casing, although
                // kind matching used the lower-cased name.
                c.name = "BR_" + Path.GetFileNameWithoutExtension(file);
                // Crackle clips are processed before they are added, so callers never receive one
                // that has not been tamed.
                if (kind == "crackle") Tame(c);
                if (!custom.TryGetValue(kind, out var list)) custom[kind] = list = new List<AudioClip>();
                list.Add(Plugin.Keep(c));
                Plugin.Log.LogInfo($"[Bacteria] sound '{Path.GetFileName(file)}' ({kind}, {c.length:0.00} s).");
            }
        }

        // Limits the clip's spikes, then scales it so its peak sits at the target.
        private static void Tame(AudioClip clip, float limit = 0.40f, float target = 0.8f)
        {
            try
            {
                int ch = clip.channels, rate = clip.frequency;
                float[] d = new float[clip.samples * ch];
                if (!clip.GetData(d, 0)) return;
                int frames = clip.samples;

                // At 44100 Hz the look-ahead is 220 frames, so the gain is already down when a
                // spike arrives.
                int look = Mathf.Max(1, rate / 200);      // look 5 ms ahead for spikes
                // Per-frame recovery factor for a 150 ms time constant: after 150 ms the gain has
                // closed about 63% of the gap.
                float release = Mathf.Exp(-1f / (0.15f * rate));
                // One magnitude per frame, the loudest channel, so all channels are turned down
                // together.
                float[] mag = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float m = 0f;
                    for (int c = 0; c < ch; c++) m = Mathf.Max(m, Mathf.Abs(d[i * ch + c]));
                    mag[i] = m;
                }
                float[] peak = new float[frames];
                LinkedList<int> win = new LinkedList<int>();
                // Backward scan with a deque of indices in falling magnitude order: peak[i]
                // becomes the maximum of mag over frames i to i+look without rescanning the
                // window.
                for (int i = frames - 1; i >= 0; i--)
                {
                    while (win.Count > 0 && mag[win.Last.Value] <= mag[i]) win.RemoveLast();
                    win.AddLast(i);
                    while (win.First.Value > i + look) win.RemoveFirst();
                    peak[i] = mag[win.First.Value];
                }

                // Only turns down; the gain recovers slowly after a spike.
                float now = 1f, maxOut = 0f;
                for (int i = 0; i < frames; i++)
                {
                    // For example, a peak of 0.8 against the limit of 0.4 wants a gain of 0.5.
                    float want = peak[i] > limit ? limit / peak[i] : 1f;
                    // The gain drops at once to any lower target and recovers exponentially toward
                    // higher ones.
                    now = want < now ? want : want + (now - want) * release;
                    for (int c = 0; c < ch; c++)
                    {
                        d[i * ch + c] *= now;
                        maxOut = Mathf.Max(maxOut, Mathf.Abs(d[i * ch + c]));
                    }
                }
                // Near-silent clips are not normalised, since that would need a huge gain.
                if (maxOut > 0.0001f)
                {
                    // For example, a limited peak of 0.4 is scaled by 2 to reach 0.8, so the whole
                    // clip is raised while its spikes stay in proportion to the body.
                    float k = target / maxOut;
                    for (int i = 0; i < d.Length; i++) d[i] *= k;
                }

                clip.SetData(d, 0);
                Plugin.Log.LogInfo($"[Bacteria] '{clip.name}' evened out (spikes limited, peak now {target:0.00}).");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Bacteria] could not even out " + clip.name + ": " + ex.Message); }
        }

        internal static void Play(AudioSource src, AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            // A null source or clip is ignored, so a result from Random can be passed straight in.
            if (src == null || clip == null) return;
            // The pitch is set on the source itself and stays for anything it plays later.
            // PlayOneShot does not stop sounds already playing.
            src.pitch = pitch;
            src.PlayOneShot(clip, volume * BacteriaConfig.Volume.Value);
            // Bouncing it through walkie-talkies plays it on the handsets too.
            WalkieTalkie.TransmitOneShotAudio(src, clip, volume * BacteriaConfig.Volume.Value);
        }

        // Hosts the loading coroutines.
        private sealed class Runner : MonoBehaviour { }
    }
}
