/*
 * Keeps one shared on/off flag, SyncPing.Enabled, in step across the session and shows it on every
 * lever in the scene. A pull sets the flag locally at once, then the host broadcasts the new value
 * while a client asks the host, which sets it and broadcasts in turn. Setting the flag plays a
 * sound on every live lever through the static list, and each lever's Update swings its arm and
 * swaps its lamps and tip whenever the flag differs from what it last drew. A second component
 * picks one face per sign from the map seed.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// The pull switch that toggles the guide ping for everyone, host-authoritative.
/// "LeverArm" turns, "LampOn/LampOff" show the state.
/// </summary>
internal sealed class SyncPingLever : MonoBehaviour
{
    public const string ArmName = "LeverArm";
    public const string InteractName = "LeverInteract";
    public const string OnLampName = "LampOn";
    public const string OffLampName = "LampOff";

    private const string ReqMsg = "BR_PingReq";
    private const string SetMsg = "BR_PingSet";

    private const float DownAngle = 140f;
    private const float UpAngle = 40f;

    /// <summary>
    /// Every started lever registers here and leaves on destroy, so one change sounds on all of
    /// them.
    /// </summary>
    private static readonly List<SyncPingLever> levers = new();
    /// <summary>
    /// Remembers the messaging manager the handlers went on, so they are registered once per
    /// manager.
    /// </summary>
    private static CustomMessagingManager registeredOn;

    /// <summary>
    /// Starts down; if the flag is already on, Update swings it up in the first frames.
    /// </summary>
    private float angle = DownAngle;
    private Transform arm;
    private GameObject onLamp;
    private GameObject offLamp;
    private InteractTrigger trigger;
    private AudioSource clunk;
    private bool shown;

    // The game's own lever sound, searched once: a name must hold "lever";
    // "pull" scores higher than "flip" or "switch", and a clip under 2.5 s
    // scores over a longer one.
    private static AudioClip vanillaLever;
    private static bool leverSearched;
    private static AudioClip clunkClip;

    private void Start()
    {
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == ArmName) arm = t;
            else if (t.name == OnLampName) onLamp = t.gameObject;
            else if (t.name == OffLampName) offLamp = t.gameObject;
        }
        clunk = gameObject.AddComponent<AudioSource>();
        clunk.spatialBlend = 1;
        clunk.maxDistance = 14f;
        clunk.volume = 0.8f;
        clunk.dopplerLevel = 0f;
        clunk.priority = 150;
        levers.Add(this);
        SetupTrigger();
        EnsureHandlers();
        // Set opposite to the flag so the first Update always refreshes lamps and tip.
        shown = !SyncPing.Enabled;
    }

    private void OnDestroy() { levers.Remove(this); }

    private void SetupTrigger()
    {
        Transform root = null;
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == InteractName) { root = t; break; }
        // Without a child named LeverInteract there is no trigger: the lever still shows the state
        // but cannot be pulled.
        if (root == null) return;
        trigger = root.gameObject.AddComponent<InteractTrigger>();
        // Borrow the hover icons from another trigger already in the scene.
        var scene = FindObjectsOfType<InteractTrigger>();
        foreach (var t in scene)
            if (t != trigger && t.hoverIcon != null) { trigger.hoverIcon = t.hoverIcon; trigger.disabledHoverIcon = t.disabledHoverIcon; break; }
        trigger.hoverTip = "Turn on guide ping : [E]";
        trigger.disabledHoverTip = "";
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 0.6f;
        // Each event field gets its own fresh instance, so none of them is null.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        // Asks for the opposite of the shared flag, not of this lever's drawn state.
        trigger.onInteract.AddListener(_ => Request(!SyncPing.Enabled));
    }

    private static void Request(bool on)
    {
        // Applied before sending, so the puller sees the change without waiting; offline it is the
        // only step.
        Apply(on);
        var m = NetworkManager.Singleton;
        if (m == null || !m.IsListening || m.CustomMessagingManager == null) return;
        // Four bytes, room enough for the one bool written.
        using var w = new FastBufferWriter(sizeof(int), Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(on);
        // The host tells everyone; a client sends only to the server, client id 0, whose handler
        // runs Request and so broadcasts.
        if (m.IsServer) m.CustomMessagingManager.SendNamedMessageToAll(SetMsg, w);
        else m.CustomMessagingManager.SendNamedMessage(ReqMsg, 0UL, w);
    }

    private static void Apply(bool on)
    {
        // Repeats of the same value, such as the echo of a client's own request, do nothing and
        // play no second sound.
        if (SyncPing.Enabled == on) return;
        SyncPing.Enabled = on;
        foreach (var l in levers) l.Thrown();
    }

    private void Thrown()
    {
        if (clunk != null)
            clunk.PlayOneShot(VanillaLever() ?? Clunk);
    }

    // The game's lever, from the game itself, chosen by the rule above.
    private static AudioClip VanillaLever()
    {
        if (leverSearched) return vanillaLever;
        leverSearched = true;
        // Strict greater-than keeps the first clip found on a tied score.
        int best = 0;
        foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (c == null) continue;
            string n = c.name.ToLowerInvariant();
            if (!n.Contains("lever")) continue;
            // For example "lever_pull" under 2.5 s scores 1 + 2 + 0 + 1 = 4; the most is 5.
            int score = 1 + (n.Contains("pull") ? 2 : 0) + ((n.Contains("flip") || n.Contains("switch")) ? 1 : 0) + (c.length < 2.5f ? 1 : 0);
            if (score > best) { best = score; vanillaLever = c; }
        }
        Plugin.Log.LogInfo(vanillaLever != null
            ? $"[SyncPing] lever sound: the game's '{vanillaLever.name}' ({vanillaLever.length:0.0} s)."
            : "[SyncPing] no lever sound in the game: using the made clunk.");
        return vanillaLever;
    }

    // Made, for when the game ships none: a metal clunk (noise burst and an
    // inharmonic ring) over ~0.3 s, fixed seed, made once.
    private static AudioClip Clunk
    {
        get
        {
            if (clunkClip != null) return clunkClip;
            // 13230 samples at 44100 Hz is 0.3 s, mono.
            const int n = 13230;
            var d = new float[n];
            var r = new System.Random(3100);
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float noise = ((float)r.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 180f) * 0.6f;
                float ring = (Mathf.Sin(578.05304f * t) * 0.7f + Mathf.Sin(2708.053f * t) * 0.25f + Mathf.Sin(7414.1587f * t) * 0.1f) * Mathf.Exp(-t * 22f);
                // The ring fades in over the first 1/400 s (2.5 ms), and the sum is clamped to
                // ±0.95.
                d[i] = Mathf.Clamp(noise + ring * Mathf.Clamp01(t * 400f), -0.95f, 0.95f);
            }
            clunkClip = Plugin.Keep(AudioClip.Create("BR_LeverClunk", n, 1, 44100, false));
            clunkClip.SetData(d, 0);
            return clunkClip;
        }
    }

    private static void EnsureHandlers()
    {
        var m = NetworkManager.Singleton;
        // A new manager in a later session gets the handlers again.
        if (m == null || m.CustomMessagingManager == null || registeredOn == m.CustomMessagingManager) return;
        registeredOn = m.CustomMessagingManager;
        registeredOn.RegisterNamedMessageHandler(ReqMsg, (_, r) => { r.ReadValueSafe(out bool on); Request(on); });
        registeredOn.RegisterNamedMessageHandler(SetMsg, (_, r) => { r.ReadValueSafe(out bool on); Apply(on); });
    }

    private void Update()
    {
        float target = SyncPing.Enabled ? UpAngle : DownAngle;
        if (arm != null && !Mathf.Approximately(angle, target))
        {
            // At 420 degrees a second, the 100-degree swing between the two angles takes about
            // 0.24 s.
            angle = Mathf.MoveTowards(angle, target, 420f * Time.deltaTime);
            arm.localRotation = Quaternion.Euler(angle, 0, 0);
        }
        // Lamps and tip change only on a change of state, not every frame.
        if (shown != SyncPing.Enabled)
        {
            shown = SyncPing.Enabled;
            if (onLamp != null) onLamp.SetActive(shown);
            if (offLamp != null) offLamp.SetActive(!shown);
            // The tip names what the next pull does.
            if (trigger != null) trigger.hoverTip = shown ? "Turn off guide ping : [E]" : "Turn on guide ping : [E]";
        }
    }
}

/// <summary>
/// Three signs ("Sign0".."Sign2"), each showing the one child face whose name
/// starts with the letter the shuffle gives it; the other faces are hidden.
/// </summary>
internal sealed class SyncBranchSigns : MonoBehaviour
{
    public const string RootName = "SyncBranchSigns";

    private void Start()
    {
        // Deterministic from the host's seed: every client shuffles to the
        // same result without a thing on the wire.
        var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) ^ 739900);
        var letters = new[] { 'A', 'B', 'C' };
        // Fisher–Yates shuffle of the three letters.
        for (int k = letters.Length - 1; k > 0; k--)
        {
            int j = rng.Next(k + 1);
            (letters[k], letters[j]) = (letters[j], letters[k]);
        }
        for (int i = 0; i < 3; i++)
        {
            var sign = transform.Find("Sign" + i);
            if (sign == null) continue;
            // Iterating a Transform visits only its direct children.
            foreach (Transform face in sign)
                face.gameObject.SetActive(face.name[0] == letters[i]);
        }
    }
}
