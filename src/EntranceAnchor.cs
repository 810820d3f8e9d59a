using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0;

/// <summary>
/// Pins the nearest free inside entrance onto this slot. On a vent slot it pins
/// the nearest free enemy vent instead. The prefab is squared to the wall and
/// turned to face into the room. Its arrival point goes onto the floor just
/// inside, and its interact trigger is stretched over the doorway. Keeps trying
/// until it finds a match or gives up.
/// </summary>
internal sealed class EntranceAnchor : MonoBehaviour
{
    /// <summary>How close, horizontally, a free entrance or vent must be to
    /// the slot to be taken.</summary>
    private const float MatchRadius = 2f;

    /// <summary>Stop hunting after this long, so a slot that never gets a
    /// match costs five idle minutes, not the whole run.</summary>
    private const float GiveUpAfter = 300f;
    /// <summary>
    /// Each anchor retries this often. Between shared scans it reuses the lists from the last scan.
    /// </summary>
    private const float CheckInterval = 0.5f;

    /// <summary>Rescan the scene this often while hunting. Shared process-wide,
    /// so all anchors together cost one scan per second, not one each.</summary>
    private const float ScanInterval = 1f;

    /// <summary>How far into the room the arrival point sits.</summary>
    private const float MainLookAhead = 1.6f;

    /// <summary>How far into the room a vent's floor node sits.</summary>
    private const float VentLookAhead = 1.2f;

    /// <summary>Mount height used when the vent's floor node gives no
    /// plausible one.</summary>
    private const float VentHeight = 0.75f;
    /// <summary>
    /// Negative, so the vent body sits 1 cm behind the wall plane, away from the room.
    /// </summary>
    private const float VentOffWall = -0.01f;

    /// <summary>How far the vent body sits below its mount height.</summary>
    private const float VentDrop = 0.05f;
    private static readonly List<EntranceTeleport> teleports = new();
    private static readonly List<EnemyVent> vents = new();
    /// <summary>
    /// An entrance or vent taken by one slot is skipped by every other slot, so no two slots pin
    /// the same one. An entry leaves only when its object is destroyed.
    /// </summary>
    private static readonly HashSet<Component> claimed = new();
    private static float nextScan;
    private float nextCheck;
    private float started;
    private bool done;
    /// <summary>
    /// -1 until the first FloorSpot call looks the layer up. After that it is cached for every
    /// anchor.
    /// </summary>
    private static int roomLayer = -1;

    private void Start() => started = Time.time;

    private void Update()
    {
        if (done || Time.time < nextCheck) return;

        nextCheck = Time.time + CheckInterval;
        // Measured from Start on scaled time.
        if (Time.time - started > GiveUpAfter) { done = true; return; }

        try
        {
            TryPin();
        }
        catch (System.Exception ex)
        {
            // A slot that throws stops for good, so it logs one error instead of one every half
            // second.
            done = true;
            Plugin.Log.LogError($"EntranceAnchor on {name} failed: {ex}");
        }
    }

    private void TryPin()
    {
        RefreshScan();

        Vector3 slot = transform.position; // on the floor, on the wall plane
        Vector3 inward = transform.forward;
        Transform root, point;

        if (name.StartsWith("Slot_Vent_"))
        {
            EnemyVent vent = Nearest(vents, slot, null);
            if (vent == null) return;

            // Claimed before anything moves, so even if a later step throws, no other slot takes
            // this vent.
            claimed.Add(vent);

            root = RootOf(vent);
            point = EnsurePoint(vent, ref vent.floorNode, vent.transform);

            // Mount height from the floor node's offset under the root, when
            // it gives a plausible one.
            float off = ReferenceEquals(point.parent, root)
                ? point.localPosition.z * root.lossyScale.z
                : 0f;
            // Worked example: a node 0.4 m along local z under a root scaled 2 gives 0.8 m, which
            // is kept. A node outside 0.3–2 m, or one that is not a direct child of the root,
            // falls back to 0.75 m, so the body sits at 0.70 m.
            if (off < 0.3f || off > 2f)
                off = VentHeight;
            float surface = off - VentDrop;

            // The vent's forward axis points straight down and its up axis lies along the wall.
            // This needs a non-vertical inward, or the up hint is zero.
            root.rotation = Quaternion.LookRotation(Vector3.down, Vector3.Cross(Vector3.up, inward));
            root.position = slot + Vector3.up * surface + inward * VentOffWall;

            point.position = FloorSpot(slot + inward * VentLookAhead);
            point.rotation = Quaternion.LookRotation(inward, Vector3.up);

            // Solid colliders on the vent are switched off; triggers stay.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) c.enabled = false;

            PlaceVentAudio(vent, slot, inward);

            Plugin.Log.LogInfo($"EntranceAnchor: pinned enemy vent {vent.name} at {point.position:F1}");
            done = true;
            return;
        }

        var teleport = Nearest(teleports, slot, InsideOnly);
        if (teleport == null) return;

        claimed.Add(teleport);

        root = RootOf(teleport);
        point = EnsurePoint(teleport, ref teleport.entrancePoint, teleport.transform);

        // Must run before the arrival point moves. The flip test reads the point's old position,
        // and afterwards the point always lies inward.
        FixFacing(root, point, slot, inward);

        // The arrival point goes onto the scanned floor just inside the slot.
        point.position = FloorSpot(slot + inward * MainLookAhead);
        point.rotation = Quaternion.LookRotation(inward, Vector3.up);

        // The main entrance's own visuals are hidden.
        if (name == "Slot_MainEntrance")
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        bool main = name == "Slot_MainEntrance";
        // The main doorway's prompt is 2.7 m wide and the others are 1.7 m; all are 3.3 m tall.
        StretchPrompt(root, main ? 2.7f : 1.7f, main ? 3.3f : 3.3f);

        Plugin.Log.LogInfo($"EntranceAnchor: pinned {teleport.name} (id {teleport.entranceId}) at " +
                           $"{point.position:F1} for slot {name} in {GetComponentInParent<Tile>()?.name ?? "?"}.");
        done = true;
    }

    /// <summary>Makes sure the vent's audio is on, moves a loose audio child
    /// next to the slot and enables the low-pass filter.</summary>
    private static void PlaceVentAudio(EnemyVent vent, Vector3 slot, Vector3 inward)
    {
        AudioSource audio = vent.ventAudio;
        if (audio == null)
        {
            Plugin.Log.LogWarning($"EntranceAnchor: {vent.name} has no vent audio.");
            return;
        }

        audio.enabled = true;
        if (!audio.gameObject.activeSelf)
            audio.gameObject.SetActive(true);

        // Only a child of its own is moved, never the vent or a networked object.
        if (audio.GetComponent<NetworkObject>() == null && audio.GetComponent<EnemyVent>() == null)
            audio.transform.position = slot + inward * 0.25f + Vector3.up * 0.47f;

        if (vent.lowPassFilter != null)
            vent.lowPassFilter.enabled = true;

        float fromSlot = (audio.transform.position - slot).magnitude;
        string crawl = vent.ventCrawlSFX ? vent.ventCrawlSFX.name : "none";
        Plugin.Log.LogInfo($"EntranceAnchor: vent audio '{audio.name}' at {fromSlot:0.00} m from the slot, " +
                           $"range {audio.minDistance:0.#}-{audio.maxDistance:0.#} m, blend {audio.spatialBlend:0.##}, crawl clip {crawl}.");
    }

    /// <summary>Turns every interact trigger under the entrance into a box
    /// <paramref name="w"/> wide, <paramref name="h"/> tall and half a metre
    /// deep, centred on the doorway just inside the slot. A trigger without a
    /// box collider gets one, and its other colliders are switched off.</summary>
    private void StretchPrompt(Transform etRoot, float w, float h)
    {
        // Centred on the doorway: half the height up, 0.25 m into the room.
        Vector3 doorCenter = transform.position + Vector3.up * (h / 2f) + transform.forward * 0.25f;

        foreach (InteractTrigger t in etRoot.GetComponentsInChildren<InteractTrigger>(true))
        {
            Transform tf = t.transform;

            // Turns a world vector into the trigger's local axes and drops the signs, so sizes
            // stay positive under any rotation or mirroring. Scale is included, so the box keeps
            // its world size: on a trigger scaled 2, a 1.7 m width becomes 0.85 local.
            System.Func<Vector3, Vector3> local = d =>
            {
                Vector3 l = tf.InverseTransformVector(d);
                return new Vector3(Mathf.Abs(l.x), Mathf.Abs(l.y), Mathf.Abs(l.z));
            };
            if (t.GetComponent<BoxCollider>() == null)
            {
                // The trigger's other colliders go off so only the new box sets where the prompt
                // can be used.
                foreach (Collider ec in t.GetComponents<Collider>()) ec.enabled = false;
                BoxCollider fresh = t.gameObject.AddComponent<BoxCollider>();
                fresh.isTrigger = true;
            }

            BoxCollider bc = t.GetComponent<BoxCollider>();

            bc.center = tf.InverseTransformPoint(doorCenter);
            // Summing the three axes gives an exact w by h by 0.5 box only when the trigger is
            // turned by a multiple of 90 degrees against the slot. At other angles the box comes
            // out larger.
            bc.size = local(transform.right * w) + local(Vector3.up * h) + local(transform.forward * 0.5f);
        }
    }

    // ── shared scan ────────────────────────────────────────────────────────

    private static void RefreshScan()
    {
        // Runs on unscaled time. The first anchor past the interval rescans for all of them.
        if (Time.unscaledTime < nextScan) return;

        nextScan = Time.unscaledTime + ScanInterval;

        claimed.RemoveWhere(c => c == null); // destroyed objects free up
        teleports.Clear();
        // FindObjectsOfType returns active objects only, so an inactive entrance or vent is not
        // found until it becomes active.
        teleports.AddRange(FindObjectsOfType<EntranceTeleport>());
        vents.Clear();
        vents.AddRange(FindObjectsOfType<EnemyVent>());
    }

    private static bool InsideOnly(EntranceTeleport et) => !et.isEntranceToBuilding;

    /// <summary>Closest unclaimed, accepted object within
    /// <see cref="MatchRadius"/> of the slot, measured horizontally.</summary>
    private static T Nearest<T>(List<T> list, Vector3 slot, System.Func<T, bool> accept) where T : Component
    {
        T best = null;
        // Squared, so 2 m is compared as 4. It shrinks to the best distance found so far, and on a
        // tie the later object wins.
        float radius = MatchRadius * MatchRadius;
        foreach (T t in list)
        {
            if (t == null || claimed.Contains(t)) continue;
            if (accept != null && !accept(t)) continue;

            Vector3 p = t.transform.position;
            // A candidate straight above or below the slot counts as zero distance.
            p.y = slot.y; // height free
            float d = (p - slot).sqrMagnitude;
            if (d > radius) continue;

            radius = d;
            best = t;
        }

        return best;
    }

    /// <summary>The network object's transform for networked behaviours,
    /// otherwise the component's own.</summary>
    private static Transform RootOf<T>(T behaviour) where T : Component
    {
        if (behaviour is NetworkBehaviour nb && nb.NetworkObject != null)
            return nb.NetworkObject.transform;
        return behaviour.transform;
    }

    /// <summary>Returns the referenced point, creating a child under
    /// <paramref name="parent"/> when the prefab shipped none.</summary>
    private static Transform EnsurePoint<T>(T owner, ref Transform reference, Transform parent) where T : Component
    {
        if (reference != null) return reference;

        var point = new GameObject("BackroomsArrivalPoint").transform;
        point.SetParent(parent, false);
        // Written back through the ref, so the entrance or vent itself uses the new point from now
        // on. The point exists on this client only.
        reference = point;
        Plugin.Log.LogWarning($"EntranceAnchor: {owner.name} had no arrival transform; created one.");
        return point;
    }

    /// <summary>Snaps the prefab's yaw to a multiple of 90 degrees against the
    /// wall, then turns it round if its room-side point lies behind the
    /// wall.</summary>
    private static void FixFacing(Transform prefabRoot, Transform roomSide, Vector3 slot, Vector3 inward)
    {
        if (prefabRoot == null) return;

        float delta = Mathf.DeltaAngle(Quaternion.LookRotation(inward, Vector3.up).eulerAngles.y,
                                       prefabRoot.eulerAngles.y);
        // Worked example: a delta of 87 degrees snaps to 90, and the root turns 3 degrees about
        // the slot. Deltas within 0.5 degrees of a multiple of 90 are left alone.
        float snapped = Mathf.Round(delta / 90f) * 90f;
        if (Mathf.Abs(delta - snapped) > 0.5f)
        {
            prefabRoot.RotateAround(slot, Vector3.up, snapped - delta);
            Plugin.Log.LogInfo($"EntranceAnchor: squared {prefabRoot.name} to the wall ({delta:0.0} -> {snapped:0} deg).");
        }

        if (roomSide == null) return;

        Vector3 outward = roomSide.position - slot;
        outward.y = 0f;
        // A point within 0.1 m of the slot horizontally is too close to tell which side it is on.
        // A point already inward needs no flip.
        if (outward.sqrMagnitude <= 0.01f || Vector3.Dot(outward, inward) >= 0f) return;

        prefabRoot.RotateAround(slot, Vector3.up, 180f);
        Plugin.Log.LogInfo($"EntranceAnchor: flipped {prefabRoot.name} to face into the room.");
    }

    /// <summary>The room's floor under <paramref name="p"/>, found by raycast
    /// against the Room and Default layers, 0.1 m up. Falls back to the slot's
    /// own height.</summary>
    private Vector3 FloorSpot(Vector3 p)
    {
        if (roomLayer < 0)
        {
            // Room layer by name, not a guessed index.
            roomLayer = LayerMask.NameToLayer("Room");

            if (roomLayer < 0) roomLayer = 8;
        }

        // The ray starts 1.5 m above the slot's height and runs 3 m, so a floor from 1.5 m above
        // to 1.5 m below the slot is found.
        Vector3 from = new(p.x, transform.position.y + 1.5f, p.z);
        // Room layer plus bit 0, Unity's Default layer. Triggers are ignored.
        int mask = (1 << roomLayer) | 1;
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * 0.1f;

        Plugin.Log.LogWarning($"EntranceAnchor: no floor collider found under {from:F1} - check tile collision!");
        return new Vector3(p.x, transform.position.y + 0.1f, p.z);
    }
}
