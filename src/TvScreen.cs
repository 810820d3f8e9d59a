using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DunGen;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace BackroomsLevel0;

// Marker "tv_screen" carries a display: a flat (or curved) quad with the tv_clips
// video played onto it through a RenderTexture on a cloned template material.
//
// It stays OFF until someone is close (TvPlayRadius) — never more than TvMaxPlaying at
// once. The video file is found beside the plugin (Video/), is decoded by Unity's
// VideoPlayer, and the set's sound is spatially blended. Nothing loads when it's missing.
//
// The video material is a clone with every texture property cleared before the
// VideoPlayer's RenderTexture is assigned.
internal sealed class TvScreen : MonoBehaviour
{
    // Marker "tv_screen": at most one playing TV per room, and only for RoundTvChance
    // (40%) of rounds, each set separately with TvVideoChance and TvMinSpacing between sets.
    // "tv_screen_always" skips the lottery and runs on its own schedule.
    public const string MarkerName = "tv_screen";
    public const string AlwaysMarkerName = "tv_screen_always";
    const string AlwaysName = "TV_ALWAYS";

    static string videoPath;
    static bool searched;
    static bool broken;
    static Material videoTemplate;

    Renderer screen;
    Material idle;
    VideoPlayer vp;
    AudioSource audioSrc;
    RenderTexture rt;
    Material videoMat;       // our own instance (we mutate its texture props)
    Transform room;
    float nextCheck;
    bool alwaysOn;
    double programSince = -1;
    int shownIndex = -1;
    float screenAspect = 16f / 9f;

    // 40% of rounds have a playing TV at all. Once the sets have settled (designateAfter),
    // one round-wide RoundTvChance lottery decides; only the designated sets run the
    // program, the others stay off.
    //
    // designatedFor is the number of sets it was drawn for — a set destroyed or built
    // since then changes it, and the draw is made again.
    const double RoundTvChance = 0.4;
    static readonly List<TvScreen> all = new();
    static readonly HashSet<TvScreen> designated = new();
    static int designatedFor = -1;
    static float designateAfter;

    // The scheduled sets alternate on a weighted random schedule: a switch on
    // (TvMinSeconds-TvMaxSeconds) and a switch off (45-240 s), picked from a per-screen
    // random seeded by the level seed + position, so each set runs its own seeded
    // program on the same clock for the whole match.
    double switchAt;
    double onSince;
    System.Random scheduleRng;
    bool on;
    TvProgram program;
    bool prepared;
    bool showingVideo;
    float nextDriftCheck;
    Texture shownTex;

    // Process-wide dark material shown on the screen while no video is playing.
    static Material offMat;

    public static void Build(TileBuildContext ctx, Vector3 pos, float yaw, Vector2 size, bool alwaysOn = false, MeshBuilder curved = null)
    {
        var root = ctx.Child(alwaysOn ? AlwaysName : "TV", pos, null, 0);
        root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

        var furn = ctx.Child("Mesh_furn_screen", Vector3.zero, root);

        // The screen is a quad of the given size, or the caller's curved mesh.
        float halfW = size.x * 0.5f, halfH = size.y * 0.5f;
        var disc = curved ?? new MeshBuilder();
        if (curved == null)
            disc.Quad(new Vector3(halfW, -halfH, 0), new Vector3(halfW, halfH, 0),
                      new Vector3(-halfW, halfH, 0), new Vector3(-halfW, -halfH, 0),
                      Vector3.forward, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));

        // In front of the case face (a hair, barely visible on a curve) so the plastic
        // frame never sticks out of the screen.
        if (curved != null)
            furn.transform.localPosition = new Vector3(0f, 0f, 0.006f);
        furn.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(disc.ToMesh("BR_TvSurface"));
        furn.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;

        root.AddComponent<TvScreen>();
    }

    bool Playing => vp != null;

    void OnEnable()
    {
        // The first set of a level resets the static designation. The draw then waits 4 s so that
        // sets enabled over the next frames are counted first.
        if (all.Count == 0)
        {
            designatedFor = -1;
            designated.Clear();
            designateAfter = Time.time + 4f;
        }
        all.Add(this);
    }

    /// <summary>
    /// Removing the set changes the count, which forces a new draw.
    /// </summary>
    void OnDisable() { all.Remove(this); StopVideo(); }

    void Start()
    {
        screen = GetComponentInChildren<Renderer>();
        if (screen != null)
        {
            // Show the dark off material while idle; keep the screen's own material
            // when HDRP/Unlit is not available.
            idle = OffMaterial() ?? screen.sharedMaterial;
            screen.sharedMaterial = idle;
        }
        room = GetComponentInParent<Tile>()?.transform;
        alwaysOn = name.StartsWith(AlwaysName);
        // The random offset spreads the half-second checks of different sets across frames.
        nextCheck = Time.time + UnityEngine.Random.Range(0f, 0.5f);
    }

    void Update()
    {
        if (Playing) { Tick(); NoSignalScreen.Tick(); }

        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.5f;

        var path = VideoPath();
        if (path == null || screen == null || broken)
        {
            if (Playing) StopVideo();
            return;
        }

        // A dead player spectating a living teammate gets the TVs near that teammate,
        // so proximity is always measured from the person being shown.
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null && player.isPlayerDead && player.spectatedPlayerScript != null)
            player = player.spectatedPlayerScript;
        bool inside = player != null && player.isInsideFactory;
        float radius = Plugin.CfgTvPlayRadius.Value;
        float dist = inside ? Vector3.Distance(player.transform.position, transform.position) : float.MaxValue;

        EnsureDesignation();
        bool wanted = IsTestTv()
            ? (onSince = 0) == 0                                        // proximity only — always on
            : (alwaysOn || designated.Contains(this)) && ScheduleOn();  // clocked / lottery

        // Playing but no longer wanted or too far away: stop now;
        // close-and-wanted but over the playing cap: wait our turn.
        if (Playing)
        {
            // Starting needs dist <= radius but stopping needs radius + 10, so a player standing
            // at the edge doesn't toggle the set. Example: radius 20 starts within 20 m and stops
            // beyond 30 m.
            if (dist > radius + 10f || !wanted) StopVideo();
            return;
        }
        if (!wanted || dist > radius) return;
        // Sets outside any Tile have a null room, and all of them count as one room.
        if (all.Any(t => t != this && t.room == room && t.Playing)) return;   // one per room

        var playing = all.Where(t => t.Playing).ToList();
        // The cap is at least 1 even if configured as 0 or less. To get here dist <= radius, so
        // player is non-null and inside.
        if (playing.Count >= Mathf.Max(1, Plugin.CfgTvMaxPlaying.Value))
        {
            var farthest = playing.OrderByDescending(t => Vector3.Distance(player.transform.position, t.transform.position)).First();
            // The farthest set is evicted only if it is more than 5 m farther than this one, so
            // two sets at similar range don't keep swapping.
            if (Vector3.Distance(player.transform.position, farthest.transform.position) > dist + 5f) farthest.StopVideo();
            else return;
        }
        PlayVideo(path);
    }

    bool IsTestTv() => false;

    // Once per set count (after designateAfter): one round-wide lottery decides whether
    // the round has a playing TV at all, then the sets, sorted by position and shuffled
    // with the map seed, each get their own TvVideoChance, kept TvMinSpacing apart.
    static void EnsureDesignation()
    {
        // designatedFor is set before the lottery, so a round that draws no TV is not redrawn
        // every frame. Only a change in the set count triggers another draw.
        if (all.Count == designatedFor || Time.time < designateAfter) return;
        designatedFor = all.Count;
        designated.Clear();
        if (all.Count == 0) return;
        // Sorting by position gives the shuffle the same starting order on every client, whatever
        // order the sets were enabled in. Ties on x and z keep list order.
        var placed = all.OrderBy(t => t.transform.position.x).ThenBy(t => t.transform.position.z).ToList();
        var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ 0x7E1E);
        float spacing = Plugin.CfgTvMinSpacing.Value;
        // One lottery for the whole level: only these rounds have a playing TV at all.
        if (rng.NextDouble() >= RoundTvChance) return; // no TV this round
        for (int i = placed.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (placed[i], placed[j]) = (placed[j], placed[i]); }
        foreach (var t in placed)
        {
            // alwaysOn sets skip the draw without consuming a random value, so they shift which
            // value later sets receive.
            if (t.alwaysOn || rng.NextDouble() >= Plugin.CfgTvVideoChance.Value) continue;
            // The spacing check is greedy in shuffled order, so earlier winners block later sets.
            // A set rejected here has still used up one random draw.
            if (designated.All(d => Vector3.Distance(d.transform.position, t.transform.position) >= spacing))
                designated.Add(t); // each placed set decides with its OWN chance
        }
    }

    // The scheduled TVs run a weighted random program alternating on/off from a
    // per-screen seeded random (seed + position), so players come across them sometimes
    // rather than always or never. Advances switch times to the current clock.
    bool ScheduleOn()
    {
        double now = MusicSpeaker.Clock;
        // A clock more than 400 s before the next switch is treated as a new clock. The program is
        // then rebuilt from the seed with the set off.
        if (scheduleRng == null || now < switchAt - 400) // new level clock -> new program
        {
            scheduleRng = new System.Random(Seed() ^ 0x5C4E);
            on = false;
            onSince = 0;
            // The first switch falls between 20 and 120 s on the clock.
            switchAt = 20 + scheduleRng.NextDouble() * 100; // first switch soon after boot
        }
        // max is clamped to min so the on-length range is never negative.
        float min = Plugin.CfgTvMinSeconds.Value, max = Mathf.Max(min, Plugin.CfgTvMaxSeconds.Value);
        // Catches up through every switch missed while this set went unchecked, so its state
        // matches a set that ran all along. onSince takes the switch time, not the current time,
        // so every client gets the same value. Example: min 30, max 60, switchAt 50 at clock 200
        // gives on at 50, off at 80 to 110, and so on until past 200.
        while (now >= switchAt)
        {
            on = !on;
            if (on) onSince = switchAt;
            switchAt += on ? (min + scheduleRng.NextDouble() * (max - min)) : (45.0 + scheduleRng.NextDouble() * 195.0);
        }
        return on;
    }

    int Seed()
    {
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        var p = transform.position;
        // Position is rounded to tenths of a metre, so small float differences still give the same
        // seed. Example: x 12.34 gives 123. seed * 31 wraps on overflow rather than throwing.
        return seed * 31 + MusicSpeaker.StableHash(Mathf.RoundToInt(p.x * 10) + "," + Mathf.RoundToInt(p.z * 10));
    }

    void Tick()
    {
        // Runs the set's seeded program from the time it switched on: each window is
        // either a clip (video picture and the scary sound) or static (our own drawn
        // no-signal picture and the signal-lost sound), the same on every client.
        double now = MusicSpeaker.Clock;
        // A new on-window (a new onSince) gets a new program. onSince * 10 is mixed into the seed
        // so each window differs but matches across clients.
        if (program == null || programSince != onSince)
        {
            programSince = onSince;
            program = new TvProgram(Seed() ^ 0x7C11 ^ (int)(onSince * 10), onSince);
            shownIndex = -1;
        }
        program.Advance(now);
        double into = now - program.Start;

        if (program.Index != shownIndex)
        {
            shownIndex = program.Index;
            ShowSegment(into);
        }
        else if (program.IsClip && !showingVideo && prepared)
            ShowSegment(into, false); // the clip is ready: the picture joins the sound already playing
        // Between clips: show our own drawing.
        if (!showingVideo)
        {
            var tex = NoSignalScreen.Get();
            if (tex != null && videoMat != null && shownTex != tex)
                SetPicture(tex, NoSignalScreen.Aspect);
        }
        else if (Time.time >= nextDriftCheck && vp != null && vp.isPrepared)
        {
            // Drift resync.
            nextDriftCheck = Time.time + 1.5f;
            double expected = TvProgram.ClipStart[program.Clip] + into;
            // Checked every 1.5 s; the video jumps back into line only when it is more than 0.4 s
            // off.
            if (Math.Abs(vp.time - expected) > 0.4) vp.time = expected;
        }
    }

    // (Re)shows the current window: starts its video clip at the right offset,
    // and (re)starts its sound from the right offset into the track. into >= 0.
    void ShowSegment(double into, bool sound = true)
    {
        if (program.IsClip && prepared && vp != null)
        {
            vp.time = TvProgram.ClipStart[program.Clip] + into;
            vp.Play();
            showingVideo = true;            // hide the drawn no-signal picture
            nextDriftCheck = Time.time + 1;
            SetPicture(rt, (float)rt.width / rt.height);
        }
        else
        {
            if (vp != null && vp.isPlaying) vp.Pause();
            showingVideo = false;
            shownTex = null;                // force the drawn no-signal picture back on
        }

        AudioClip a = program.IsClip ? TvProgram.Scary : TvProgram.SignalLost;
        if (audioSrc == null || !sound) return;
        if (a == null) { audioSrc.Stop(); return; }
        audioSrc.clip = a;
        audioSrc.loop = true;
        // The modulo keeps the looping track in phase. Example: offset 3 plus 70 s into a 60 s
        // clip starts at 13 s.
        audioSrc.time = (float)((program.SoundOffset + into) % a.length);
        audioSrc.Play();
    }

    // Writes a picture into every colour map the video material has (_UnlitColorMap,
    // _BaseColorMap, _MainTex).
    void SetPicture(Texture tex, float texAspect)
    {
        shownTex = tex;
        if (videoMat == null) return;
        // The video render texture fills the screen; our own pictures are scaled
        // down and centred, resting on the shader's black.
        var tile = Vector2.one;
        var shift = Vector2.zero;
        if (tex != rt && screenAspect > 0.01f && texAspect > 0.01f)
        {
            // Example: screen 16/9 and a square picture give tile.y = sqrt(1 / 1.78) ≈ 0.75 and
            // offset 0.125, centring it.
            if (texAspect > screenAspect) tile.x = Mathf.Sqrt(screenAspect / texAspect);
            else tile.y = Mathf.Sqrt(texAspect / screenAspect);
            shift = (Vector2.one - tile) * 0.5f;
        }
        foreach (string p in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex" })
            if (videoMat.HasProperty(p)) { videoMat.SetTexture(p, tex); videoMat.SetTextureScale(p, tile); videoMat.SetTextureOffset(p, shift); }
    }

    // Starts a VideoPlayer into a RenderTexture sized to the screen mesh's aspect, sets up
    // the set's spatial sound, and puts a fresh video material on the screen.
    void PlayVideo(string path)
    {
        // The screen mesh's own aspect drives the fit in SetPicture.
        var mf = screen.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            var b = mf.sharedMesh.bounds.size;
            if (b.y > 0.01f) screenAspect = b.x / b.y;
        }
        // RenderTexture matches the screen's aspect.
        int rtH = 256;
        // Example: 16:9 gives 455x256. The clamp to 128–640 wide bounds the size, so at the limits
        // the aspect no longer matches the mesh.
        int rtW = Mathf.Clamp(Mathf.RoundToInt(rtH * screenAspect), 128, 640);
        rt = new RenderTexture(rtW, rtH, 0) { name = "BR_TvVideo" };
        rt.Create();

        // The set's sound: 3D, low-passed, occluded, and on the room hum's mixer group.
        if (audioSrc == null)
        {
            audioSrc = gameObject.AddComponent<AudioSource>();
            audioSrc.spatialBlend = 1; // fully 3D
            audioSrc.rolloffMode = AudioRolloffMode.Logarithmic;
            audioSrc.minDistance = 1.5f;
            // The audible range never drops below 28 m, whatever the config says.
            audioSrc.maxDistance = Mathf.Max(Plugin.CfgTvAudioRange.Value, 28f);
            audioSrc.dopplerLevel = 0;
            audioSrc.playOnAwake = false;
            audioSrc.priority = 170;
            var low = gameObject.AddComponent<AudioLowPassFilter>();
            low.cutoffFrequency = 5000;
            AudioOcclusion.Add(gameObject, true, false);
            // The room's "Hum" child lends its mixer group when it has an AudioSource; otherwise
            // the default output is used.
            var humBus = room != null ? room.Find("Hum") : null;
            if (humBus != null && humBus.TryGetComponent<AudioSource>(out var humSrc))
                audioSrc.outputAudioMixerGroup = humSrc.outputAudioMixerGroup;
        }
        audioSrc.volume = Plugin.CfgTvVolume.Value;

        // prepared is set again only by the prepareCompleted callback below.
        prepared = false;
        showingVideo = false;
        shownIndex = -1;
        shownTex = null;
        vp = gameObject.AddComponent<VideoPlayer>();
        vp.playOnAwake = false;
        vp.source = VideoSource.Url;
        vp.url = new Uri(path).AbsoluteUri;
        vp.isLooping = false; // the program owns the timing
        vp.renderMode = VideoRenderMode.RenderTexture;
        vp.targetTexture = rt;
        vp.aspectRatio = VideoAspectRatio.FitInside; // belt-and-braces: even if our RT aspect is off, we still letterbox
        vp.audioOutputMode = VideoAudioOutputMode.None; // the picture never speaks
        // broken is static, so one decode error stops every set for the rest of the process;
        // Update checks it on each pass.
        vp.errorReceived += (p, msg) => { Plugin.Log.LogWarning("TV video error: " + msg); broken = true; StopVideo(); };
        vp.skipOnDrop = true;
        // Pausing right after preparation holds the first frame until the program reaches a clip
        // window.
        vp.prepareCompleted += p => { prepared = true; p.Pause(); }; // wait for the clip window before the first picture
        vp.Prepare();

        videoMat = VideoMaterial(rt);
        screen.sharedMaterial = videoMat;
        Plugin.Log.LogInfo($"TV: on in {(room != null ? room.name : "?")} ({rtW}x{rtH})");
    }

    void StopVideo()
    {
        if (vp != null) { vp.Stop(); Destroy(vp); vp = null; }
        prepared = false;
        showingVideo = false;
        shownIndex = -1;
        shownTex = null;
        if (audioSrc != null) audioSrc.Stop();
        // The shared idle material goes back on before the clone is destroyed, so the renderer
        // never holds a destroyed material. Each step checks its own field, so repeated calls are
        // harmless.
        if (screen != null && idle != null) screen.sharedMaterial = idle;
        if (rt != null) { rt.Release(); Destroy(rt); rt = null; }
        if (videoMat != null) { Destroy(videoMat); videoMat = null; }
    }

    // The first file named tv_clips* in the media Video folder; searched once.
    static string VideoPath()
    {
        // The result is cached even when nothing was found, so a file added later is only seen
        // after a restart.
        if (searched) return videoPath;
        searched = true;
        var dir = MediaLocator.Find("Video", "Video", MediaLocator.IsVideo);
        if (dir == null) return null;
        videoPath = Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f).StartsWith("tv_clips", StringComparison.OrdinalIgnoreCase));
        Plugin.Log.LogInfo(videoPath != null ? $"TV: video file {Path.GetFileName(videoPath)}" : $"TV: no video in {dir}");
        return videoPath;
    }

    // A fresh, near-black "HDRP/Unlit" material for the screen while no video is playing.
    static Material OffMaterial()
    {
        if (offMat != null) return offMat;
        var sh = Shader.Find("HDRP/Unlit");
        // offMat stays null here, so every later call retries Shader.Find.
        if (sh == null) return null; // caller keeps the prefab material
        offMat = Plugin.Keep(new Material(sh) { name = "BR_TvOff" });
        var base2 = new Color(0.018f, 0.021f, 0.02f);
        if (offMat.HasProperty("_UnlitColor")) offMat.SetColor("_UnlitColor", base2);
        if (offMat.HasProperty("_BaseColor")) offMat.SetColor("_BaseColor", base2);
        return offMat;
    }

    // Clones the video template (a fresh HDRP/Unlit, else an unlit material already
    // loaded, else MaterialLibrary's furn_screen), CLEARS every texture property on the
    // clone, then binds the RenderTexture to its colour maps and sets the brightness.
    static Material VideoMaterial(RenderTexture tex)
    {
        if (videoTemplate == null)
        {
            var sh = Shader.Find("HDRP/Unlit");
            if (sh != null) videoTemplate = new Material(sh) { name = "BR_TvVideoTemplate" };
            if (videoTemplate == null)
            {
                // Only loaded HDRP/Unlit materials are considered, excluding alpha-tested ones,
                // window materials and those named BR_.
                videoTemplate = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m =>
                    m != null && m.shader != null && m.shader.name == "HDRP/Unlit" && !m.IsKeywordEnabled("_ALPHATEST_ON") &&
                    !m.name.Contains("Window") && !m.name.Contains("window") && !m.name.StartsWith("BR_"));
            }
            if (videoTemplate == null) videoTemplate = MaterialLibrary.Get("furn_screen");
        }

        var mat = new Material(videoTemplate) { name = "BR_TvVideoMat" };
        // Textures inherited from a borrowed template would otherwise stay bound on properties
        // this method never sets.
        foreach (var p in mat.GetTexturePropertyNames())
            mat.SetTexture(p, null);

        float bright = Plugin.CfgTvBrightness.Value;
        // _EmissiveColor is only a fallback for shaders without an unlit colour map.
        if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", tex);
        if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", Color.white * bright);
        if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        // Emission is set at half brightness, and only when there is no unlit colour map.
        if (mat.HasProperty("_EmissiveColor") && !mat.HasProperty("_UnlitColorMap")) mat.SetColor("_EmissiveColor", Color.white * bright * 0.5f);
        return mat;
    }
}
