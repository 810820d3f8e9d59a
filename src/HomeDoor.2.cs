/*
 * Keeps one door's open or closed state, animates the door toward that state each frame and shares
 * changes over two named network messages. Start finds the hinge, levers and interact child,
 * builds a positional audio source, and records the door in a static map keyed by a position hash,
 * which the message handlers use to find it. Player presses and the host's enemy scan both go
 * through Request, which applies the change locally and then either broadcasts a set (host) or
 * asks the server, whose handler runs Request again. Door clips are static and filled by an
 * outside call to FindVanillaSounds; locker clips are looked up on the first locker sound.
 */
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// An animated door, cabinet door or drawer. It finds its hinge, levers and interact
/// child by name, and the object's name decides the kind and the swing direction.
/// E opens and closes it. The local copy changes at once, and one named message syncs
/// it everywhere. The host also opens plain doors for any enemy that comes close.
/// The sounds are taken from the game's own door and locker prefabs, and the game's
/// wooden creaks are the fallback.
/// </summary>
internal sealed class HomeDoor : MonoBehaviour
{
    public const string HingeName = "Hinge";
    public const string InteractName = "DoorInteract";
    public const string LeverName = "Lever";
    public const string CabinetPrefix = "CabinetDoor";
    /// <summary>
    /// Locker and drawer names also begin with CabinetPrefix, so those objects count as cabinets
    /// for angle, tooltip, audio and enemy-scan checks too.
    /// </summary>
    public const string LockerPrefix = "CabinetDoorLocker";
    public const string DrawerPrefix = "CabinetDoorDrawer";

    /// <summary>
    /// Hinge yaw targets in degrees, signed by swingSign: a default door opens to -95 and an
    /// R-named one to +95.
    /// </summary>
    private const float OpenAngle = 95f, CabinetAngle = 105f;
    private const float Speed = 220f; // degrees/second
    /// <summary>
    /// Horizontal metres, measured from a point 1.5 m above the door, within which a living enemy
    /// opens it.
    /// </summary>
    private const float EnemyReach = 2.4f;
    private const string ReqMsg = "BR_DoorReq", SetMsg = "BR_DoorSet";
    /// <summary>
    /// The messaging manager the handlers were last registered on; comparing against it registers
    /// them once per manager, not once per door.
    /// </summary>
    private static CustomMessagingManager registeredOn;

    /// <summary>
    /// Shared by every door so the static handlers can map a received id back to a door; the latest
    /// door to start with a given id owns the entry.
    /// </summary>
    private static readonly Dictionary<int, HomeDoor> doors = new();
    private Transform hinge;
    private AudioSource src;
    private InteractTrigger trigger;
    /// <summary>
    /// For drawers these hold slide progress from 0 to 1 rather than degrees.
    /// </summary>
    private float angle, target; // current / target hinge angle
    private float nextScan;
    /// <summary>
    /// sounds counts this door's plays and feeds the sound RNG seed.
    /// </summary>
    private int id, sounds;
    private bool cabinet, locker, drawer;
    private Vector3 hingeBase;
    private Transform[] levers;
    public float Travel = 0.45f; // metres a drawer slides out
    private float swingSign = -1f; // picked from the name at Start
    /// <summary>
    /// Apply resets this to 0 on each open/closed flip, and Update raises it back to 1 over 0.5 s.
    /// </summary>
    private float leverT = 1f; // 1 = done

    /// <summary>
    /// Stay null until FindVanillaSounds succeeds; until then PlaySound falls back to the wooden
    /// creaks.
    /// </summary>
    private static AudioClip[] openClips, closeClips;
    private static AudioClip[] lockerOpen, lockerClose;
    private static bool lockerSearched;
    private static float vanillaVolume = 1f, vanillaMax = 20f, lockerVolume = 0.8f;

    /// <summary>
    /// Closed is a target of 0 for every kind; an open drawer targets 1, an open door ±95 or ±105.
    /// </summary>
    private bool IsOpen => !Mathf.Approximately(target, 0f);

    private void Start()
    {
        hinge = transform.Find(HingeName);
        if (name.StartsWith("SteelDoorR") || name.StartsWith("CabinetDoorR"))
            swingSign = 1f;
        cabinet = name.StartsWith(CabinetPrefix);
        locker = name.StartsWith(LockerPrefix);
        drawer = name.StartsWith(DrawerPrefix);
        if (hinge != null)
            hingeBase = hinge.localPosition;

        var leverList = new List<Transform>();
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == LeverName)
                leverList.Add(t);
        levers = leverList.ToArray();

        var audioObj = new GameObject("DoorAudio") { layer = 0 };
        audioObj.transform.SetParent(transform, false);
        // Cabinets get a lower sound origin and a 9 m range; doors get 18 m.
        audioObj.transform.localPosition = new Vector3(0f, cabinet ? 0.6f : 1.6f, 0f);
        src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.minDistance = 2f;
        src.maxDistance = cabinet ? 9f : 18f;
        src.volume = 0.7f;
        src.priority = 150;
        src.dopplerLevel = 0f;
        AudioOcclusion.Add(audioObj, false);
        // Route through the floor hum's mixer group.
        var tile = GetComponentInParent<Tile>();
        // Only an AudioSource on a Hum child of the enclosing tile is used; otherwise the source
        // keeps its default output.
        var hum = tile != null ? tile.transform.Find("Hum") : null;
        if (hum != null && hum.TryGetComponent<AudioSource>(out var humSrc))
            src.outputAudioMixerGroup = humSrc.outputAudioMixerGroup;

        // The id comes from world position, so peers that place the door at the same spot compute
        // the same id without sending it.
        id = Id(transform.position);
        doors[id] = this;

        SetupTrigger();
        EnsureHandlers();
    }

    private void OnDestroy()
    {
        // The entry is removed only if it still points at this door, so a later door that took the
        // same id keeps it.
        if (doors.TryGetValue(id, out var d) && d == this)
            doors.Remove(id);
    }

    /// <summary>
    /// Each coordinate is scaled by 20 and rounded, so it snaps to a 0.05 m step (x = 1.02 gives
    /// 20). Each result is multiplied by a fixed constant and the three are XORed. Doors that round
    /// to the same cell share an id.
    /// </summary>
    private static int Id(Vector3 p) =>
        Mathf.RoundToInt(p.x * 20f) * 73856093 ^ Mathf.RoundToInt(p.y * 20f) * 19349663 ^
        Mathf.RoundToInt(p.z * 20f) * 83492791;

    private void SetupTrigger()
    {
        Transform child = null;
        // The first matching child in hierarchy order is used; with none, players get no trigger,
        // but the host's enemy scan can still open the door.
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == InteractName) { child = t; break; }
        if (child == null) return;

        trigger = child.gameObject.AddComponent<InteractTrigger>();
        InteractTrigger borrow = null;
        // Hover icons are copied from the first other trigger in the scene that has one, if any
        // exists.
        foreach (var t in Object.FindObjectsOfType<InteractTrigger>())
            if (t != trigger && t.hoverIcon != null) { borrow = t; break; }
        if (borrow != null) { trigger.hoverIcon = borrow.hoverIcon; trigger.disabledHoverIcon = borrow.disabledHoverIcon; }
        trigger.hoverTip = cabinet ? "Open : [E]" : "Open door : [E]";
        trigger.disabledHoverTip = "";
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 0.35f;
        // Every event gets a new instance, and only onInteract gets a listener.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.onInteract.AddListener(OnPlayerInteract);
    }

    private void OnPlayerInteract(PlayerControllerB player)
    {
        // side is +1 when the player stands on the forward side. Whether to open or close comes
        // from the current target, not the animation.
        var side = Vector3.Dot(player.transform.position - transform.position, transform.forward) >= 0f ? 1f : -1f;
        Request(!IsOpen, side);
    }

    /// <summary>Asks for the state everywhere; applies it to the local copy at once.</summary>
    private void Request(bool open, float side)
    {
        // The change is applied before sending, so the presser sees it at once; with no listening
        // network manager the method ends here and offline play still works.
        Apply(open, side);
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
        // The payload is an int (4 bytes), a bool (1) and a float (4), which is 9 bytes and fits
        // in 16.
        using var w = new FastBufferWriter(16, Allocator.Temp);
        w.WriteValueSafe(id);
        w.WriteValueSafe(open);
        w.WriteValueSafe(side);
        // A client only asks; the server's OnRequest calls Request, which applies the change there
        // and broadcasts the set.
        if (nm.IsServer)
            nm.CustomMessagingManager.SendNamedMessageToAll(SetMsg, w);
        else
            nm.CustomMessagingManager.SendNamedMessage(ReqMsg, NetworkManager.ServerClientId, w);
    }

    private void Apply(bool open, float side)
    {
        var newTarget = open
            ? (drawer ? 1f : swingSign * (cabinet ? CabinetAngle : OpenAngle))
            : 0f;
        // A request for the state already targeted returns here, so echoed or repeated messages
        // neither replay sounds nor restart the levers.
        if (Mathf.Approximately(newTarget, target)) return;
        bool wasOpen = IsOpen;
        target = newTarget;
        // Sound and lever motion start only when the state actually flips.
        if (open != wasOpen) { PlaySound(open); leverT = 0f; }
        if (trigger != null)
            trigger.hoverTip = cabinet
                ? (open ? "Close : [E]" : "Open : [E]")
                : (open ? "Close door : [E]" : "Open door : [E]");
    }

    // ----- network -----

    private static void EnsureHandlers()
    {
        var nm = NetworkManager.Singleton;
        // With no manager yet, nothing is registered here; a later door's Start tries again.
        if (nm == null || nm.CustomMessagingManager == null || registeredOn == nm.CustomMessagingManager) return;
        registeredOn = nm.CustomMessagingManager;
        registeredOn.RegisterNamedMessageHandler(ReqMsg, OnRequest);
        registeredOn.RegisterNamedMessageHandler(SetMsg, OnSet);
    }

    private static void OnRequest(ulong sender, FastBufferReader r)
    {
        // Reads must follow the write order in Request: int, bool, float.
        r.ReadValueSafe(out int doorId);
        r.ReadValueSafe(out bool open);
        r.ReadValueSafe(out float side);
        // Unknown ids are ignored. On the server, Request both applies the change and rebroadcasts
        // it.
        if (doors.TryGetValue(doorId, out var d))
            d.Request(open, side);
    }

    private static void OnSet(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int doorId);
        r.ReadValueSafe(out bool open);
        r.ReadValueSafe(out float side);
        // Receivers only apply the change and never resend it.
        if (doors.TryGetValue(doorId, out var d))
            d.Apply(open, side);
    }

    // ----- motion -----

    private void Update()
    {
        // Without a hinge nothing animates, not even the levers.
        if (hinge == null) return;
        if (leverT < 1f && levers != null && levers.Length > 0)
        {
            leverT = Mathf.Min(1f, leverT + Time.deltaTime / 0.5f);
            // Over 0.5 s the lever weight eases up during the first 30%, holds until 55%, then
            // eases down. At leverT 0.4, w is 1 and the lever sits at 38°.
            float w = leverT < 0.3f ? Mathf.SmoothStep(0f, 1f, leverT / 0.3f)
                : leverT < 0.55f ? 1f
                : 1f - Mathf.SmoothStep(0f, 1f, (leverT - 0.55f) / 0.45f);
            foreach (var l in levers)
                l.localRotation = Quaternion.AngleAxis(38f * w, Vector3.forward);
        }
        if (drawer)
        {
            if (!Mathf.Approximately(angle, target))
            {
                // At 2.6 per second a full slide takes about 0.38 s. Position is eased by
                // SmoothStep: progress 0.5 gives 0.5 × 0.45 = 0.225 m.
                angle = Mathf.MoveTowards(angle, target, 2.6f * Time.deltaTime);
                hinge.localPosition = hingeBase + Vector3.forward * (Mathf.SmoothStep(0f, 1f, angle) * Travel);
            }
            return;
        }
        if (!Mathf.Approximately(angle, target))
        {
            // Speed scales with the remaining angle over 70°. A plain door 95° away moves at
            // 170°/s; with 7° left, it slows to 35 + 0.1 × 135 = 48.5°/s.
            float rate = locker
                ? Mathf.Lerp(160f, 650f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f))
                : Mathf.Lerp(35f, 170f, Mathf.Clamp01(Mathf.Abs(target - angle) / 70f));
            angle = Mathf.MoveTowards(angle, target, rate * Time.deltaTime);
            hinge.localRotation = Quaternion.Euler(0f, angle, 0f);
        }
        // This check comes after the rotation, so cabinets and open doors still animate but skip
        // the enemy scan. The scan runs at most every 0.25 s.
        if (cabinet || Time.time < nextScan || IsOpen) return;
        nextScan = Time.time + 0.25f;
        var nm = NetworkManager.Singleton;
        // nextScan is set first, so clients are throttled too; offline, the scan runs locally.
        if (nm != null && nm.IsListening && !nm.IsServer) return; // the host does the opening

        var rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return;
        var c = transform.position + Vector3.up * 1.5f;
        foreach (var e in rm.SpawnedEnemies)
        {
            if (e == null || e.isEnemyDead) continue;
            var p = e.transform.position;
            // Enemies more than 3 m above or below are skipped, which keeps other floors out.
            if (Mathf.Abs(p.y - transform.position.y) > 3f) continue;
            var d = p - c;
            d.y = 0f;
            if (d.magnitude > EnemyReach) continue;
            // Only the first enemy in range opens the door.
            Request(true, Vector3.Dot(p - transform.position, transform.forward) >= 0f ? 1f : -1f);
            break;
        }
    }

    // ----- sounds -----

    /// <summary>
    /// Walks the loaded dungeon flows for a door's open and close clips. It checks each
    /// tile's doorway connectors for a synced spawn prefab with an AnimatedObjectTrigger.
    /// Flows named Level2 go first, and the mod's own flow is skipped. If nothing is
    /// found, the wooden creaks are used.
    /// </summary>
    public static void FindVanillaSounds(RoundManager rm)
    {
        // Once clips are found this returns at once; a failed search leaves them null, so a later
        // call searches again.
        if (openClips != null) return;
        if (rm == null || rm.dungeonFlowTypes == null) return;
        var flows = new List<DungeonFlow>();
        foreach (var it in rm.dungeonFlowTypes)
            if (it?.dungeonFlow != null && it.dungeonFlow != Plugin.ExtendedFlow.DungeonFlow)
                flows.Add(it.dungeonFlow);
        // Sorting by the bool in descending order puts flows whose names contain Level2 first.
        flows.Sort((a, b) => b.name.Contains("Level2").CompareTo(a.name.Contains("Level2")));
        foreach (var flow in flows)
        foreach (var ts in flow.GetUsedTileSets())
        {
            if (ts == null) continue;
            foreach (var tile in ts.TileWeights.Weights)
            {
                if (tile?.Value == null) continue;
                foreach (var dw in tile.Value.GetComponentsInChildren<Doorway>(true))
                foreach (var wgt in dw.ConnectorPrefabWeights)
                {
                    if (wgt?.GameObject == null) continue;
                    foreach (var sm in wgt.GameObject.GetComponentsInChildren<SpawnSyncedObject>(true))
                    {
                        var t = sm.spawnPrefab != null ? sm.spawnPrefab.GetComponentInChildren<AnimatedObjectTrigger>(true) : null;
                        if (t == null || t.boolTrueAudios == null || t.boolTrueAudios.Length == 0) continue;
                        openClips = t.boolTrueAudios;
                        // Close clips fall back to the open clips when the trigger has none.
                        closeClips = t.boolFalseAudios != null && t.boolFalseAudios.Length > 0 ? t.boolFalseAudios : t.boolTrueAudios;
                        if (t.thisAudioSource != null) { vanillaVolume = t.thisAudioSource.volume; vanillaMax = t.thisAudioSource.maxDistance; }
                        Plugin.Log.LogInfo($"HomeDoor: using door sounds from {sm.spawnPrefab.name} ({flow.name}).");
                        return;
                    }
                }
            }
        }
        Plugin.Log.LogWarning("HomeDoor: no vanilla door sounds found; using wooden creaks.");
    }

    /// <summary>
    /// Finds locker open and close clips among all loaded AnimatedObjectTriggers. Each is
    /// scored on its root name, its own name and its first clip: "locker" beats "closet"
    /// or "storage", which beat "cabinet". This searches once, on first use.
    /// </summary>
    private static bool FindLockerSounds()
    {
        // The flag is set before searching, so only one search runs even if it finds nothing.
        if (lockerSearched) return lockerOpen != null;
        lockerSearched = true;
        AnimatedObjectTrigger best = null;
        int score = 0;
        var seen = new List<string>();
        foreach (AnimatedObjectTrigger t in Resources.FindObjectsOfTypeAll(typeof(AnimatedObjectTrigger)))
        {
            if (t == null || t.boolTrueAudios == null || t.boolTrueAudios.Length == 0 || t.boolTrueAudios[0] == null) continue;
            var path = (t.transform.root.name + "/" + t.name + "/" + t.boolTrueAudios[0].name).ToLowerInvariant();
            // Only the first 12 paths are kept, for the warning text.
            if (seen.Count < 12) seen.Add(path);
            // A path containing "storage" scores 2. The comparison below is strict, so the first
            // trigger with the top score wins ties and score-0 triggers are never picked.
            int s = path.Contains("locker") ? 3 : path.Contains("closet") || path.Contains("storage") ? 2
                : path.Contains("cabinet") ? 1 : 0;
            if (s > score) { best = t; score = s; }
        }
        if (best == null)
        {
            Plugin.Log.LogWarning("[Lockers] no vanilla locker sounds found (seen: " + string.Join("; ", seen) + "); using the cupboard sounds.");
            return false;
        }
        lockerOpen = best.boolTrueAudios;
        lockerClose = best.boolFalseAudios != null && best.boolFalseAudios.Length > 0 && best.boolFalseAudios[0] != null
            ? best.boolFalseAudios : best.boolTrueAudios;
        if (best.thisAudioSource != null)
            lockerVolume = Mathf.Clamp(best.thisAudioSource.volume, 0.3f, 1f);
        Plugin.Log.LogInfo($"[Lockers] using the sounds of '{best.transform.root.name}/{best.name}' (open '{lockerOpen[0].name}', close '{lockerClose[0].name}').");
        return true;
    }

    // ----- audio -----

    private void PlaySound(bool open)
    {
        if (src == null) return;
        // The seed mixes the door id with its play count, so successive plays pick different
        // pitches and clips.
        var rng = new System.Random(id * 31 + sounds++);
        float Range(float a, float f) => a + (float)rng.NextDouble() * (f - a);
        // If the locker search fails, lockers use the door clips below instead.
        if (locker && FindLockerSounds())
        {
            // Opening plays lockerOpen and closing plays lockerClose.
            var pool = open ? lockerOpen : lockerClose;
            src.pitch = Range(0.97f, 1.03f);
            src.volume = lockerVolume;
            src.maxDistance = 12f;
            src.PlayOneShot(pool[rng.Next(pool.Length)]);
            return;
        }
        var clips = open ? openClips : closeClips;
        if (clips != null && clips.Length > 0)
        {
            src.pitch = Range(0.96f, 1.04f) * (cabinet ? 1.3f : 1f); // cabinet doors sound brighter
            src.volume = vanillaVolume * (cabinet ? 0.45f : 1f);
            // Doors reach at least 12 m, or the copied range if that is larger.
            src.maxDistance = cabinet ? 9f : Mathf.Max(12f, vanillaMax);
            src.PlayOneShot(clips[rng.Next(clips.Length)]);
            return;
        }
        // Volume is not set on this path, so the last value set stays in effect.
        var wood = StartOfRound.Instance != null ? StartOfRound.Instance.creakOpenDoorWooden : null;
        if (wood == null || wood.Length == 0) return;
        // Closing is pitched lower: 0.85 × a random 0.94 to 1.06.
        src.pitch = (open ? 1f : 0.85f) * Range(0.94f, 1.06f);
        src.PlayOneShot(wood[rng.Next(wood.Length)]);
    }
}
