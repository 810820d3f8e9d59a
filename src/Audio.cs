/*
 * Produces looping ambience beds and one-shot sounds for the level, either synthesised or loaded
 * from recorded files. AmbientFactory turns a biome id into a cached AudioClip by asking
 * AmbientSynth for a sample buffer. AmbientSynth builds each bed from seeded noise passed through
 * Biquad filters, plus LoopBuffer layers. The circular filters run the tail of a loop through
 * first, so the filtered buffer has no seam where it wraps. HumLibrary separately loads recorded
 * hums and flicker takes with coroutines on a hidden persistent GameObject, crossfading or folding
 * them into mono loops. It publishes them through static fields that stay null until loading
 * succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BackroomsLevel0;

/// <summary>
/// A two-pole IIR filter, processed one sample at a time.
///
/// Coefficients follow the RBJ audio-EQ cookbook (low-pass / high-pass / band-pass).
/// </summary>
internal sealed class Biquad
{
    /// <summary>
    /// Sample rate assumed by every coefficient formula; filtering a buffer recorded at another
    /// rate would shift each corner frequency by the ratio of the two rates.
    /// </summary>
    private const double Rate = 44100d;

    /// <summary>
    /// Feed-forward (b) and feedback (a) coefficients, already divided by a0 so Process needs no
    /// per-sample division.
    /// </summary>
    private readonly double b0;
    private readonly double b1;
    private readonly double b2;
    private readonly double a1;
    private readonly double a2;
    /// <summary>
    /// The last two inputs (x1, x2) and outputs (y1, y2) carry across calls to Process until Reset
    /// clears them.
    /// </summary>
    private double x1;
    private double x2;
    private double y1;
    private double y2;

    /// <summary>
    /// Takes the six raw coefficients and normalises them by a0, which leaves a0 implicitly 1 in
    /// the difference equation.
    /// </summary>
    private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0;
        this.a1 = a1 / a0; this.a2 = a2 / a0;
    }

    public static Biquad LowPass(double hz, double q)
    {
        // w is the normalised angular frequency and al = sin(w)/(2q). For example, 180 Hz gives w
        // ≈ 0.0256 rad, so with q = 0.6 al ≈ 0.0214; a larger q shrinks al and sharpens the
        // response around hz.
        double w = 2d * Math.PI * hz / Rate, cos = Math.Cos(w), al = Math.Sin(w) / (2d * q);
        return new Biquad((1d - cos) / 2d, 1d - cos, (1d - cos) / 2d, 1d + al, -2d * cos, 1d - al);
    }

    public static Biquad HighPass(double hz, double q)
    {
        double w = 2d * Math.PI * hz / Rate, cos = Math.Cos(w), al = Math.Sin(w) / (2d * q);
        // Uses the same w and al as LowPass, but the numerator now cancels at DC, since b0 + b1 +
        // b2 = 0.
        return new Biquad((1d + cos) / 2d, -(1d + cos), (1d + cos) / 2d, 1d + al, -2d * cos, 1d - al);
    }

    public static Biquad BandPass(double hz, double q)
    {
        double w = 2d * Math.PI * hz / Rate, cos = Math.Cos(w), al = Math.Sin(w) / (2d * q);
        // In this band-pass form the gain at hz is 1 (b0 = al, b2 = -al, no b1 term), so q sets
        // only the width of the band.
        return new Biquad(al, 0d, -al, 1d + al, -2d * cos, 1d - al);
    }

    public void Reset()
    {
        // Clears the history so the next Process starts as if it followed silence; ProcessCircular
        // calls this before its warm-up.
        x1 = x2 = y1 = y2 = 0d;
    }

    public float Process(float x)
    {
        double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
        x2 = x1; x1 = x; y2 = y1; y1 = y;
        return (float)y;
    }

    /// Filter a whole loop seamlessly. The last `warm` samples of the loop are run
    /// through the filter first and discarded, so by the first kept sample the filter
    /// is already in the state it would have after wrapping around the loop.
    public float[] ProcessCircular(float[] input, int warm = 44100 * 2)
    {
        int n = input.Length;
        float[] output = new float[n];
        Reset();
        // i starts at -warm, and negative indices map to i + n. With n = 10 and warm = 3, the
        // samples fed are 7, 8, 9 and then 0 to 9, so output[0] follows input[9] just as it does
        // in looped playback. The wrapped index stays in range only when input holds at least warm
        // samples; the default warm is 88200 samples, two seconds at Rate.
        for (int i = -warm; i < n; i++)
        {
            float y = Process(input[i < 0 ? i + n : i]);
            if (i >= 0)
            {
                output[i] = y;
            }
        }

        return output;
    }
}

/// <summary>
/// A damped feedback comb: each output sample is the input plus the low-passed,
/// fed-back output from one delay earlier.
/// </summary>
internal sealed class FeedbackComb
{
    /// <summary>
    /// Length of the delay line in samples; it must be at least 1, because line[write] is read from
    /// the very first sample.
    /// </summary>
    private readonly int delay;
    /// <summary>
    /// g scales the damped feedback. damp is the one-pole smoothing factor applied to the delayed
    /// sample: 1 passes it straight through, and values near 0 smooth it heavily.
    /// </summary>
    private readonly double g;
    private readonly double damp;

    public FeedbackComb(int delaySamples, double feedback, double damping)
    {
        delay = delaySamples;
        g = feedback;
        damp = damping;
    }

    /// Circular, like Biquad.ProcessCircular: the loop's tail is run through first as
    /// a discarded warm-up so the start of the output is already settled.
    public float[] ProcessCircular(float[] input, int warm = 44100 * 2)
    {
        int n = input.Length;
        float[] output = new float[n];
        // line is a ring buffer of the last delay outputs; at each step write first reads the
        // oldest entry, then overwrites it with the newest output.
        double[] line = new double[delay];
        int write = 0;
        double state = 0d;
        for (int i = -warm; i < n; i++)
        {
            double x = input[i < 0 ? i + n : i];
            double delayed = line[write];
            // One-pole low-pass on the delayed signal: state moves a fraction damp of the way
            // towards delayed each sample, so damp 0.25, state 0 and delayed 0.8 give state 0.2.
            state += damp * (delayed - state);
            // The output is the dry input plus the filtered feedback, and that output (not the
            // input) goes back into the line, so echoes recur every delay samples, scaled by g on
            // each pass.
            double y = x + (g * state);
            line[write] = y;
            if (++write == delay)
            {
                write = 0;
            }

            if (i >= 0)
            {
                output[i] = (float)y;
            }
        }

        return output;
    }
}

/// <summary>
/// Builds and caches one synthesised ambience clip per biome id.
/// </summary>
internal static class AmbientFactory
{
    private const int Rate = 44100;

    /// <summary>
    /// Clips keyed by biome id. Only synthesised clips are stored, so an unknown id reruns the
    /// AmbientSynth switch on each call and keeps returning null.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> cache = new();

    public static AudioClip Get(string biomeId)
    {
        // A null key would make the dictionary lookup throw, so it is turned away first.
        if (biomeId == null)
        {
            return null;
        }

        if (cache.TryGetValue(biomeId, out AudioClip cached))
        {
            return cached;
        }

        float[] data = AmbientSynth.Synthesize(biomeId);
        if (data == null)
        {
            return null;
        }

        // Mono, non-streamed clip at 44100 Hz with one sample frame per float in data, matching
        // the rate the filters assume.
        AudioClip clip = AudioClip.Create("BR_Ambient_" + biomeId, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        // Keeps Unity's unused-asset sweep from unloading the clip, so the reference held in the
        // cache stays valid even when no scene object uses it.
        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        cache[biomeId] = clip;
        return clip;
    }
}

/// <summary>
/// Seeded, loopable ambience for each biome, used when no recorded hum is available.
/// </summary>
internal static class AmbientSynth
{
    /// <summary>
    /// Target peak handed to LoopBuffer.Finish for every biome.
    /// </summary>
    public const float Peak = 0.65f;

    /// <summary>
    /// Maps a biome id to its recipe; any other id yields null, which AmbientFactory passes on
    /// without caching.
    /// </summary>
    public static float[] Synthesize(string biomeId)
    {
        switch (biomeId)
        {
            case "L0":
                return ClassicL0();
            case "L0D":
                return LightsOutL0D();
            case "OFF":
                return AbandonedOffice();
            case "CON":
                return ConcreteMaintenance();
            case "TIL":
                return TiledWing();
            case "WRH":
                return Megastructure();
            case "HAL":
                return InstitutionalHalls();
            case "HOME":
                return SuburbanBasement();
            default:
                return null;
        }
    }

    private static float[] ClassicL0()
    {
        LoopBuffer buffer = new(12d);
        // Each recipe has its own fixed seed, so a biome produces the same samples on every run.
        // All random draws share this rng, so reordering, adding or removing a call in a recipe
        // changes every layer drawn after it.
        System.Random rng = new(7001);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(180d, 0.6)), 1d, 0.1, 0.25);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(600d, 0.9)), 0.12, 0.05, 0.3);
        // Each Filtered call draws a fresh noise buffer, so layers never share noise even when
        // their filters are alike.
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(2600d, 3.5)), 0.05, 0.75, 0.6);
        for (int i = 0; i < 2; i++)
        {
            buffer.Thump(LoopBuffer.RandomIndex(rng, buffer.N), LoopBuffer.Range(rng, 50d, 68d), 0.22, 0.7);
        }

        buffer.Glide(LoopBuffer.RandomIndex(rng, buffer.N), 150d, 205d, 1.2, 0.04);
        return buffer.Finish(Peak);
    }

    private static float[] LightsOutL0D()
    {
        LoopBuffer buffer = new(14d);
        System.Random rng = new(7002);
        double baseHz = buffer.Snap(36d);
        double beatHz = buffer.Snap(0.22);
        buffer.Tone(baseHz, 0.5, 0d, 0d, 0d);
        buffer.Tone(baseHz + beatHz, 0.5, 0d, 0d, 0d);
        buffer.Tone(72d, 0.12, 0.6, 0d, 0d);
        buffer.Tone(54d, 0.15, 0d, beatHz, 0.4);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(60d, 0.7)), 0.35, 0.07, 0.5);
        for (int i = 0; i < 2; i++)
        {
            buffer.Thump(LoopBuffer.RandomIndex(rng, buffer.N), LoopBuffer.Range(rng, 45d, 70d), 0.18, 0.6);
        }

        buffer.Swell(LoopBuffer.RandomIndex(rng, buffer.N), 2.5, 0.12, Biquad.BandPass(420d, 2d), rng);
        return buffer.Finish(Peak);
    }

    private static float[] AbandonedOffice()
    {
        LoopBuffer buffer = new(10d);
        System.Random rng = new(7003);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(1100d, 0.6)), 0.45, 0.1, 0.3);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(380d, 0.7)), 0.6, 0.5, 0.2);
        buffer.Thump(LoopBuffer.RandomIndex(rng, buffer.N), LoopBuffer.Range(rng, 55d, 75d), 0.12, 0.5);
        return buffer.Finish(Peak);
    }

    private static float[] ConcreteMaintenance()
    {
        LoopBuffer buffer = new(12d);
        System.Random rng = new(7004);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(90d, 0.7)), 0.6, 0.1, 0.3);
        buffer.Tone(47d, 0.08, 0d, 0.25, 0.5);
        buffer.Glide(LoopBuffer.RandomIndex(rng, buffer.N), 95d, 62d, 2.2, 0.14);
        buffer.Glide(LoopBuffer.RandomIndex(rng, buffer.N), 80d, 110d, 3d, 0.07);
        foreach (int start in buffer.PoissonStarts(rng, 0.5))
        {
            buffer.Thump(start, LoopBuffer.Range(rng, 140d, 220d), 0.05, 0.08);
        }

        return buffer.Finish(Peak);
    }

    private static float[] TiledWing()
    {
        LoopBuffer buffer = new(16d);
        // The drips are built in their own buffer and mixed into the bed as a single layer at the
        // end.
        LoopBuffer drips = new(16d);
        System.Random rng = new(7005);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(300d, 0.6)), 0.8, 0.06, 0.3);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(180d, 1.2)), 0.25, 0.2, 0.4);
        drips.Swell(LoopBuffer.RandomIndex(rng, drips.N), 3d, 0.05, Biquad.BandPass(1200d, 1.2), rng);
        foreach (int start in drips.PoissonStarts(rng, 0.4))
        {
            drips.Thump(start, LoopBuffer.Range(rng, 120d, 200d), 0.04, 0.08);
        }

        buffer.Mix(drips.Data, 0.8, 0d, 0d);
        return buffer.Finish(Peak);
    }

    private static float[] Megastructure()
    {
        LoopBuffer buffer = new(16d);
        System.Random rng = new(7006);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(70d, 0.7)), 0.9, 0.08, 0.4);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(260d, 0.5)), 0.35, 0.35, 0.18);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(900d, 0.6)), 0.06, 0.6, 0.12);
        for (int i = 0; i < 2; i++)
        {
            buffer.Thump(LoopBuffer.RandomIndex(rng, buffer.N), LoopBuffer.Range(rng, 32d, 45d), 0.25, 1.4);
        }

        buffer.Swell(LoopBuffer.RandomIndex(rng, buffer.N), 4d, 0.08, Biquad.LowPass(160d, 0.7), rng);
        return buffer.Finish(Peak);
    }

    private static float[] InstitutionalHalls()
    {
        LoopBuffer buffer = new(12d);
        System.Random rng = new(7007);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(220d, 0.6)), 0.7, 0.06, 0.25);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(1500d, 0.8)), 0.1, 0.4, 0.2);
        buffer.Thump(LoopBuffer.RandomIndex(rng, buffer.N), LoopBuffer.Range(rng, 60d, 80d), 0.14, 0.45);
        return buffer.Finish(Peak);
    }

    private static float[] SuburbanBasement()
    {
        LoopBuffer buffer = new(16d);
        System.Random rng = new(7008);
        buffer.Mix(Filtered(buffer, rng, Biquad.LowPass(140d, 0.6)), 0.5, 0.04, 0.2);
        buffer.Mix(Filtered(buffer, rng, Biquad.BandPass(320d, 0.6)), 0.3, 0.0625, 0.6);
        buffer.Thump(LoopBuffer.RandomIndex(rng, buffer.N), LoopBuffer.Range(rng, 50d, 65d), 0.1, 0.5);
        return buffer.Finish(Peak);
    }

    /// <summary>
    /// Draws noise from the shared rng and filters it circularly with a two-second warm-up, so the
    /// layer loops without a step at its seam.
    /// </summary>
    private static float[] Filtered(LoopBuffer buffer, System.Random rng, Biquad filter)
    {
        return filter.ProcessCircular(buffer.Noise(rng), 44100 * 2);
    }
}

/// <summary>
/// Loads the recorded hums from the mod's sound folder. An absent or unreadable file
/// leaves its clip null and the caller falls back to the synthesised ambience.
/// </summary>
internal static class HumLibrary
{
    /// <summary>
    /// These fields stay null until the matching coroutine finishes, so readers must handle null at
    /// any time.
    /// </summary>
    public static AudioClip Clip;    // the plain fluorescent buzz
    public static AudioClip ClipL0;  // the Level 0 buzz
    public static AudioClip ClipOff; // the office hum
    public static AudioClip Air;     // the home air room tone
    public static AudioClip PoolWater;  // the pool water bed
    public static AudioClip Warble1;
    public static AudioClip Warble2;
    public static AudioClip Ping;    // the entrance ping, folded onto PingPeriod

    // Fluorescent flicker takes, keyed by lower-case file name.
    public static readonly SortedList<string, AudioClip> Flickers = new();

    /// <summary>
    /// Length in seconds of the ping clip built by MakePeriodic; for a 44100 Hz file that is 110250
    /// frames.
    /// </summary>
    public const float PingPeriod = 2.5f;

    /// <summary>
    /// Empty behaviour used only to host coroutines on the hidden loader object.
    /// </summary>
    private sealed class Runner : MonoBehaviour;

    private enum Kind { Buzz, BuzzL0, BuzzOff, Air, Pool, Warble1, Warble2, Ping }

    /// Target RMS for a recorded bed; the gain is also capped so the peak stays at 0.95.
    private const float TargetRms = 0.20f;

    /// Crossfade length in seconds for hums that are not already seamless loops.
    private const float Crossfade = 2f;

    private const string L0Prefix = "fluorescent_buzz_l0";
    private const string OffPrefix = "fluorescent_buzz_off";

    /// <summary>
    /// Starts one coroutine per chosen file and returns at once; the static fields fill in later,
    /// in whatever order the requests finish. A missing folder leaves everything null, and each
    /// call creates a new hidden loader object.
    /// </summary>
    public static void LoadAsync(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        GameObject go = new("BackroomsHumLoader");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        var runner = go.AddComponent<Runner>();

        // The biome-specific buzz takes are resolved before the plain fluorescent buzz.
        (string Prefix, Kind Kind)[] wanted =
        {
            (L0Prefix, Kind.BuzzL0),
            (OffPrefix, Kind.BuzzOff),
            ("fluorescent_buzz", Kind.Buzz),
            ("home_air", Kind.Air),
            ("pool_water", Kind.Pool),
            ("office_window_warble_1", Kind.Warble1),
            ("office_window_warble_2", Kind.Warble2),
            ("threshold_guidepost", Kind.Ping),
        };

        // Every flicker take is loaded. Because keys are lower-cased file names, two files that
        // differ only in case share one key, and whichever finishes last wins.
        foreach (string file in Directory.GetFiles(folder))
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            if (stem.StartsWith("fluorescent_flicker", StringComparison.OrdinalIgnoreCase))
            {
                runner.StartCoroutine(LoadFlicker(file));
            }
        }

        foreach ((string prefix, Kind kind) in wanted)
        {
            // Only the first file whose stem matches the prefix, in the order Directory.GetFiles
            // returns, is loaded; the break ends the search, giving at most one clip per kind.
            foreach (string file in Directory.GetFiles(folder))
            {
                string stem = Path.GetFileNameWithoutExtension(file);
                if (!stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Plain "fluorescent_buzz" must not pick up a biome-specific take.
                if (kind == Kind.Buzz && (
                        stem.StartsWith(L0Prefix, StringComparison.OrdinalIgnoreCase) ||
                        stem.StartsWith(OffPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                runner.StartCoroutine(Load(file, kind));
                break;
            }
        }
    }

    private static IEnumerator LoadFlicker(string file)
    {
        // Local paths become file URIs because UnityWebRequest loads the audio through a URL.
        string path = new Uri(file).AbsoluteUri;
        string ext = Path.GetExtension(file).ToLowerInvariant();
        // Any extension other than .mp3 or .wav is requested as Ogg Vorbis.
        AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;

        using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(path, type);
        if (req.downloadHandler is DownloadHandlerAudioClip handler)
        {
            handler.streamAudio = false;
            handler.compressed = false;
        }

        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"Hum: could not load {file}: {req.error}");
            yield break;
        }

        AudioClip src = DownloadHandlerAudioClip.GetContent(req);
        if (src == null)
        {
            yield break;
        }

        // Kept as a one-shot, not turned into a loop.
        src.name = "BR_" + Path.GetFileNameWithoutExtension(file);
        // The key is the lower-cased file name with its extension, so lookups must use the same
        // form.
        Flickers[Path.GetFileName(file).ToLowerInvariant()] = Plugin.Keep(src);
        Plugin.Log.LogInfo($"Hum: flicker take '{Path.GetFileName(file)}' ({src.length:0.00} s).");
    }

    private static IEnumerator Load(string file, Kind kind)
    {
        string path = new Uri(file).AbsoluteUri;
        string ext = Path.GetExtension(file).ToLowerInvariant();
        AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
        string stem = Path.GetFileNameWithoutExtension(file);

        // Files ending in "_loop" are already seamless and are used without a crossfade;
        // every other hum is crossfaded into a loop.
        bool looped = stem.EndsWith("_loop", StringComparison.OrdinalIgnoreCase);

        using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(path, type);
        if (req.downloadHandler is DownloadHandlerAudioClip handler)
        {
            handler.streamAudio = false;
            handler.compressed = false;   // PCM, for the sample maths below
        }

        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"Hum: could not load {file}: {req.error}");
            yield break;
        }

        AudioClip src = DownloadHandlerAudioClip.GetContent(req);

        // The ping branch runs before the length check, so a ping shorter than one second is still
        // accepted.
        if (kind == Kind.Ping)
        {
            // Folded onto PingPeriod so the ping repeats on a steady count.
            if (src != null)
            {
                Ping = Plugin.Keep(MakePeriodic(src, "BR_SyncPing", PingPeriod));
                Plugin.Log.LogInfo($"Hum: using the entrance ping '{Path.GetFileName(file)}' ({src.length:0.00} s, every {PingPeriod:0.#} s).");
                UnityEngine.Object.Destroy(src);
            }

            yield break;
        }

        // An unlooped take needs at least 6 s so the 2 s crossfade still leaves a 4 s body; a
        // seamless take needs only 1 s. Shorter clips are dropped and the field stays null.
        if (src == null || src.length < (looped ? 1f : 6f))
        {
            yield break;
        }

        string name = kind == Kind.Warble1 ? "BR_Warble1"
            : kind == Kind.Warble2 ? "BR_Warble2"
            : kind == Kind.Pool ? "BR_PoolWater"
            : kind == Kind.Air ? "BR_HomeAir"
            : kind == Kind.BuzzL0 ? "BR_FluorescentBuzzL0"
            : kind == Kind.BuzzOff ? "BR_OfficeHum"
            : "BR_FluorescentBuzz";
        // MakeLoop destroys src, so src must not be used after this line.
        AudioClip loop = Plugin.Keep(MakeLoop(src, name, looped ? 0f : Crossfade));

        if (kind == Kind.Warble1) Warble1 = loop;
        else if (kind == Kind.Warble2) Warble2 = loop;
        else if (kind == Kind.Pool) PoolWater = loop;
        else if (kind == Kind.Air) Air = loop;
        else if (kind == Kind.BuzzL0) ClipL0 = loop;
        else if (kind == Kind.BuzzOff) ClipOff = loop;
        else Clip = loop;

        Plugin.Log.LogInfo($"Hum: using recorded {(kind == Kind.Warble1 || kind == Kind.Warble2 ? "window warble" : kind == Kind.Pool ? "pool water" : kind == Kind.Air ? "air" : kind == Kind.BuzzL0 ? "Level 0 buzz" : kind == Kind.BuzzOff ? "office hum" : "buzz")} '{Path.GetFileName(file)}' ({loop.length:0.0} s loop{(looped ? ", as recorded" : "")}).");
    }

    /// Mixes the clip down to mono and folds it onto a buffer of one period, so it
    /// repeats at that period when looped.
    private static AudioClip MakePeriodic(AudioClip src, string name, float period)
    {
        // channels is at least 1, so the mixdown never divides by zero.
        int channels = Math.Max(1, src.channels);
        float[] data = new float[src.samples * channels];
        src.GetData(data, 0);
        // The output is one period long in frames: 2.5 s at 44100 Hz gives 110250, and the Max
        // keeps it at least 1.
        int out_ = Mathf.Max(1, Mathf.RoundToInt(period * src.frequency));
        float[] output = new float[out_];
        for (int i = 0; i < src.samples; i++)
        {
            float s = 0f;
            for (int c = 0; c < channels; c++)
            {
                s += data[(i * channels) + c];
            }

            // Frame i lands at i mod out_, so a 3 s take at 44100 Hz wraps its last 22050 frames
            // onto the first 22050 and sums with them. A take shorter than the period leaves the
            // rest of the buffer silent.
            output[i % out_] += s / channels;
        }

        float peak = 0f;
        for (int i = 0; i < out_; i++)
        {
            peak = Mathf.Max(peak, Mathf.Abs(output[i]));
        }

        if (peak > 0.98f)   // overlapping folds could clip; attenuation only
        {
            for (int i = 0; i < out_; i++)
            {
                output[i] *= 0.98f / peak;
            }
        }

        AudioClip clip = AudioClip.Create(name, out_, 1, src.frequency, false);
        clip.SetData(output, 0);
        return clip;
    }

    /// Turn a recorded hum into an endless mono bed: the last `crossfade` seconds are
    /// cut off and faded into the head, then the result is gain-matched.
    private static AudioClip MakeLoop(AudioClip src, string name, float crossfade)
    {
        int channels = Math.Max(1, src.channels);
        float[] data = new float[src.samples * channels];
        src.GetData(data, 0);

        // fade is the crossfade in frames (88200 for 2 s at 44100 Hz, or 0 for seamless takes).
        // body is what remains, and it becomes the loop length.
        int fade = (int)(crossfade * src.frequency);
        int body = src.samples - fade;
        float[] mono = new float[body];

        for (int i = 0; i < body; i++)
        {
            float s = 0f;
            for (int c = 0; c < channels; c++)
            {
                s += data[(i * channels) + c];
            }

            mono[i] = s / channels;
        }

        // Tail frame body + i is blended into head frame i with weight 1 - t. At i = 0 the output
        // is the tail frame that directly follows frame body - 1, so wrapping from the end back to
        // the start continues the recording; by i = fade the head is fully itself. With fade 0
        // this loop does not run, so t never divides by zero.
        for (int i = 0; i < fade; i++)
        {
            float head = 0f;
            for (int c = 0; c < channels; c++)
            {
                head += data[((body + i) * channels) + c];
            }

            head /= channels;
            float t = (float)i / fade;
            mono[i] = (mono[i] * t) + (head * (1f - t));
        }

        // Measure first, then scale towards the target RMS within the peak ceiling.
        double sum = 0d;
        float peak = 0f;
        for (int i = 0; i < body; i++)
        {
            sum += mono[i] * mono[i];
            peak = Mathf.Max(peak, Mathf.Abs(mono[i]));
        }

        // gain is the smaller of the RMS match and the peak ceiling: rms 0.05 with peak 0.5 gives
        // min(4, 1.9) = 1.9. A near-silent take, with rms at most 1e-5, keeps gain 1.
        double rms = Math.Sqrt(sum / body);
        float gain = rms > 1e-5d
            ? Mathf.Min((float)(TargetRms / rms), 0.95f / Mathf.Max(peak, 1e-5f))
            : 1f;
        for (int i = 0; i < body; i++)
        {
            mono[i] *= gain;
        }

        AudioClip clip = AudioClip.Create(name, body, 1, src.frequency, false);
        clip.SetData(mono, 0);
        // The source clip is destroyed here, so callers are left with only the new clip.
        UnityEngine.Object.Destroy(src);
        return clip;
    }
}
