using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using LethalLib.Modules;
using Unity.AI.Navigation;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BackroomsLevel0;

internal sealed class TvProgram
{
    public const double ScaryLength = 23.91;
    public const double SignalLostLength = 29.98;
    private const double MinClip = 2.0, MinGap = 1.0, MaxGap = 5.0;

    // The nine clips of the video tv_clips.mp4: start, then length.
    public static readonly double[] ClipStart = { 0.0000, 5.9583, 11.3333, 18.6250, 25.3750,
                                                  31.0417, 39.1250, 52.2083, 54.5833 };
    public static readonly double[] ClipLength = { 5.9583, 5.3750, 7.2917, 6.7500, 5.6667,
                                                   8.0833, 13.0833, 2.3750, 3.2083 };

    private sealed class Runner : MonoBehaviour { }    // runs the loading coroutine

    public static AudioClip Scary, SignalLost;        // null until they have loaded

    public double Start { get; private set; }         // when the current beat began, in network time
    public double Length { get; private set; }        // and how long it runs
    public bool IsClip { get; private set; }          // a scary clip, or the No Signal screen
    public int Clip { get; private set; }             // which of the nine (only meaningful when IsClip)
    public double SoundOffset { get; private set; }   // where in its own recording that beat starts
    public int Index { get; private set; }            // which number beat of the run it is

    private readonly System.Random rng;

    public TvProgram(int seed, double since)
    {
        rng = new System.Random(seed);
        Start = since;
        NoSignal();    // every run starts on No Signal
    }

    // Moves the program on until it reaches `now`. A bounded loop, so a large
    // jump in time cannot hang a frame.
    public void Advance(double now)
    {
        int guard = 0;
        // Each pass draws the next beat from the shared seed in order, so two programs built with
        // the same seed and start reach the same beat for any `now`, however far they had to catch
        // up. A beat that ends exactly at `now` is already over.
        while (now >= Start + Length && guard++ < 100_000)
        {
            Start += Length;
            Index++;
            if (IsClip) NoSignal();
            else NextClip();
        }
    }

    private void NoSignal()
    {
        IsClip = false;
        // The order of the two draws here and in NextClip is part of the schedule; reordering them
        // changes every later beat. The gap lasts 1 to 5 seconds.
        Length = MinGap + rng.NextDouble() * (MaxGap - MinGap);
        SoundOffset = rng.NextDouble() * SignalLostLength;
    }

    private void NextClip()
    {
        IsClip = true;
        // 0 to 8, one of the nine clips.
        Clip = rng.Next(ClipStart.Length);
        double have = ClipLength[Clip];
        // A clip of 2 seconds or less plays whole; a longer one plays for 2 seconds up to its full
        // length, e.g. clip 6 (13.0833) runs 2 to 13.0833 seconds.
        Length = have <= MinClip ? have : MinClip + rng.NextDouble() * (have - MinClip);
        SoundOffset = rng.NextDouble() * ScaryLength;    // a different part of the recording each time
    }

    public static bool IsTvSound(string file)
        => file.StartsWith("tv_", StringComparison.OrdinalIgnoreCase)
           && (file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
               || file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase));

    // Decodes the TV sounds straight off the disk with UnityWebRequest, on a hidden
    // object of its own (a coroutine runs on a MonoBehaviour).
    public static void LoadAsync(string folder)
    {
        if (folder == null || !Directory.Exists(folder)) return;
        var holder = new GameObject("BackroomsTvSoundLoader");
        // Kept across scene loads, so the loading coroutine is not stopped by a level change.
        Object.DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;
        var loader = holder.AddComponent<Runner>();
        loader.StartCoroutine(Load(folder));
    }

    private static IEnumerator Load(string folder)
    {
        foreach (string file in Directory.GetFiles(folder).Where(f => IsTvSound(Path.GetFileName(f))))
        {
            AudioType type = file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.OGGVORBIS;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Plugin.Log.LogWarning($"[TV] could not load {file}: {req.error}"); continue; }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) continue;
                string what = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                clip.name = "BR_" + what;
                // A prefix match, so any name starting this way counts; a later file replaces an
                // earlier one.
                if (what.StartsWith("tv_scary"))
                    Scary = Plugin.Keep(clip);
                else if (what.StartsWith("tv_signal_lost"))
                    SignalLost = Plugin.Keep(clip);
            }
        }
        Plugin.Log.LogInfo($"[TV] sounds: scary {(Scary != null ? "loaded" : "missing")}, signal lost {(SignalLost != null ? "loaded" : "missing")}.");
    }
}

/// <summary>
/// The No Signal screen, as a texture the TVs can show.
/// A copy of the ship's SignalLostUI, rebuilt as a world-space canvas with its
/// own camera, rendered at 15 fps into a texture shared by all the TVs, and
/// only while some TV has asked for it.
/// </summary>
internal static class NoSignalScreen
{
    public static float Aspect { get; private set; } = 1.6f;    // width / height, set from the ship's screen when it builds
    private static RenderTexture tex;
    private static Camera cam;
    private static GameObject root;
    private static bool failed;
    private static int wantedFrame = -10;    // set by Get(); the camera only draws while someone asked for it
    private static float nextDraw;
    private static float nextBuild;
    private static int buildTries;

    public static Texture Get()
    {
        if (tex == null && !failed) Build();
        wantedFrame = Time.frameCount;
        return tex;
    }

    public static void Tick()
    {
        // Draws only if Get was called this frame or the one before, and at most 15 times a
        // second. The starting wantedFrame of -10 keeps it idle until the first Get.
        if (cam == null || Time.frameCount - wantedFrame > 1 || Time.unscaledTime < nextDraw) return;
        nextDraw = Time.unscaledTime + 1f / 15f;
        try { cam.Render(); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[TV] No Signal draw failed: {e.Message}");
            failed = true; Object.Destroy(root); cam = null;
        }
    }

    // Retries: the ship's screen may not exist yet when the level is first entered.
    private static void Build()
    {
        if (Time.unscaledTime < nextBuild) return;
        nextBuild = Time.unscaledTime + 10f;
        // At most six searches, ten seconds apart; the seventh call gives up for good, and Get
        // stops calling Build.
        if (++buildTries > 6)
        {
            failed = true;
            Plugin.Log.LogWarning("[TV] No Signal screen not found: the TVs show their own static instead.");
            return;
        }
        GameObject src = Resources.FindObjectsOfTypeAll<GameObject>()
            .FirstOrDefault(g => g != null && g.name == "SignalLostUI" && g.scene.IsValid());
        if (src == null) return;    // ship not loaded yet; try again
        try {
        // The size of the ship's canvas, or of the screen itself when it has none.
        RectTransform canvasRect = src.transform.parent as RectTransform;
        Vector2 rect = canvasRect != null ? canvasRect.rect.size : ((RectTransform)src.transform).rect.size;
        // A zero-sized rect would divide by zero in Aspect.
        if (rect.x < 1 || rect.y < 1) rect = new Vector2(1024, 640);
        Aspect = rect.x / rect.y;
        int origLayer = src.layer;
        root = new GameObject("BR_NoSignalUI");
        Object.DontDestroyOnLoad(root);
        // Far from the level, so nothing else sits in front of this camera's narrow 0.1 to 6
        // range.
        root.transform.position = new Vector3(0, -6000, 0);
        root.layer = origLayer;
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        RectTransform cr = (RectTransform)root.transform;
        cr.sizeDelta = rect;
        // A 1024x640 canvas becomes 10.24 by 6.4 world units, and orthographicSize below is half
        // the height, 3.2.
        cr.localScale = Vector3.one * 0.01f;
        root.SetActive(false);    // inactive while the copy is set up

        // The parent is inactive, so the copy's scripts get no Awake or OnEnable before they are
        // removed below.
        GameObject clone = Object.Instantiate(src, root.transform, false);
        clone.name = "SignalLostUI (TV copy)";
        foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = origLayer;
        // Only UI and TextMeshPro components stay on the copy; the game's own
        // scripts are removed so they do not act on the ship's state.
        int stripped = 0;
        foreach (MonoBehaviour b in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string ns = b == null ? "" : (b.GetType().Namespace ?? "");
            if (b == null || ns.StartsWith("UnityEngine.UI") || ns.StartsWith("TMPro")) continue;
            // Immediate, because Destroy only takes effect at the end of the frame, after the copy
            // is switched on below.
            Object.DestroyImmediate(b);
            stripped++;
        }
        // No player camera ever sees the copy, so its animators must not be culled.
        foreach (Animator a in clone.GetComponentsInChildren<Animator>(true))
            a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        clone.SetActive(true);
        root.SetActive(true);
        Plugin.Log.LogInfo($"[TV] No Signal copy: {stripped} game script(s) removed from it; the ship's own screen is untouched.");

        // The texture is 288 tall and as wide as the shape asks, capped against memory.
        const int texH = 288, texW = 1024;
        int h = texH;
        // At the default 1.6 shape: 288 * 1.6 = 460.8, giving 461x288; never narrower than 160 or
        // wider than 1024.
        int w = Mathf.Clamp(Mathf.RoundToInt(h * Aspect), 160, texW);
        tex = new RenderTexture(w, h, 16) { name = "BR_NoSignalScreen" };
        tex.Create();
        var camGo = new GameObject("BR_NoSignalCam");
        camGo.transform.SetParent(root.transform, false);
        camGo.transform.position = root.transform.position + Vector3.back * 2f;
        camGo.transform.rotation = Quaternion.identity;
        cam = camGo.AddComponent<Camera>();
        // Disabled, so it draws only through cam.Render() in Tick.
        cam.enabled = false;
        cam.orthographic = true;
        cam.orthographicSize = rect.y * 0.01f / 2f;    // fills the screen exactly, in the drawn shape
        cam.aspect = Aspect;
        cam.nearClipPlane = 0.1f; cam.farClipPlane = 6;
        // Only the copy's layer is drawn; the ship's screen on that layer lies outside the clip
        // range.
        cam.cullingMask = 1 << origLayer; cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.black;
        cam.targetTexture = tex;
        canvas.worldCamera = cam;
        var hd = camGo.AddComponent<HDAdditionalCameraData>();
        hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        hd.backgroundColorHDR = Color.black;
        // No volume can change how this camera draws.
        hd.volumeLayerMask = 0;
        // No post-processing, exposure control, fog or volumetrics on this camera.
        hd.customRenderingSettings = true;
        foreach (FrameSettingsField f in new[] { FrameSettingsField.Postprocess, FrameSettingsField.ExposureControl,
                                                 FrameSettingsField.AtmosphericScattering, FrameSettingsField.Volumetrics })
        {
            // The override mask must be set, or the disabled fields below are ignored.
            hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] = true;
            hd.renderingPathCustomFrameSettings.SetEnabled(f, false);
        }
        Plugin.Log.LogInfo($"[TV] No Signal screen copied from the ship ({rect.x:0}x{rect.y:0}, layer {LayerMask.LayerToName(origLayer)}), drawn at {w}x{h}.");
        }
        catch (Exception e)
        {
            failed = true;
            Plugin.Log.LogWarning($"[TV] could not copy the ship's No Signal screen: {e}");
            if (root != null) Object.Destroy(root);
            // Cleared so Get returns null and the TVs fall back, not a half-built texture.
            if (tex != null) { tex.Release(); Object.Destroy(tex); tex = null; }
            cam = null;
        }
    }
}
