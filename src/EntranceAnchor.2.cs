using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Unity.Netcode;

namespace BackroomsLevel0;

/// <summary>
/// Pins a stock fixture onto a slot marker placed in a tile: a marker named
/// "Slot_Vent_..." takes the nearest unclaimed enemy vent, any other marker the
/// nearest unclaimed inside entrance, both looked for within <see cref="MatchRadius"/>
/// of the slot on the horizontal plane.
///
/// The vent is laid against the wall at a fixed height with its solid colliders
/// switched off and its audio moved to the slot. The entrance is squared to the wall
/// and turned to face into the room, and its prompts are stretched over the slot.
/// Either way the arrival point is dropped onto the floor in front of the slot.
///
/// The marker keeps looking every <see cref="CheckInterval"/> seconds until it has
/// pinned something or <see cref="GiveUpAfter"/> has passed.
/// </summary>
internal sealed class EntranceAnchor : MonoBehaviour
{
    /// <summary>
    /// Candidates are compared against the squared radius, so the first match must already be
    /// within 2 m.
    /// </summary>
    private const float MatchRadius = 2f;      // measured from the slot, so anything found is the pin target
    private const float GiveUpAfter = 300f;    // ~5 min
    private const float CheckInterval = 0.5f;
    private const float ScanInterval = 1f;

    // Arrival point distance out of the slot face into the room.
    private const float MainLookAhead = 1.6f;
    private const float VentLookAhead = 1.2f;

    // The vent pins to a fixed height on its slot: 0.75 m standing height,
    // -1 cm behind the wall, dropped 5 cm.
    private const float VentHeight = 0.75f;
    private const float VentOffWall = -0.01f;
    private const float VentDrop = 0.05f;

    private static readonly List<EntranceTeleport> teleports = new List<EntranceTeleport>();
    private static readonly List<EnemyVent> vents = new List<EnemyVent>();
    /// <summary>
    /// Shared by every anchor so two slots never pin the same fixture; destroyed entries are
    /// dropped on each rescan.
    /// </summary>
    private static readonly HashSet<Component> claimed = new HashSet<Component>();
    private static float nextScan;

    private float nextCheck;
    private float started;
    private bool done;

    private void Start() => started = Time.time;

    private void Update()
    {
        if (done || Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;

        if (Time.time - started > GiveUpAfter) { done = true; return; }

        try { TryPin(); }
        catch (System.Exception e)
        {
            done = true;
            Plugin.Log.LogError($"EntranceAnchor on {name} failed: {e}");
        }
    }

    private void TryPin()
    {
        RefreshScan();

        var slot = transform.position;
        var inward = transform.forward;

        if (name.StartsWith("Slot_Vent_"))
        {
            var vent = Nearest(vents, slot, null);
            if (vent == null) return;
            // Claimed before placement so a failure below still keeps other slots from taking this
            // vent.
            claimed.Add(vent);

            // Lay the vent against the wall at its standing height and aim the
            // arrival point down the room.
            var cRoot = RootOf(vent);
            var cFloor = EnsurePoint(vent, ref vent.floorNode, ((Component)vent).transform);

            // The floor node's local z, scaled, is used as the standing height only when it hangs
            // straight off the root; outside 0.3-2 m the fixed height is used.
            float cPath = cFloor.parent == cRoot ? cFloor.localPosition.z * cRoot.lossyScale.z : 0f;
            if (cPath < 0.3f || cPath > 2f) cPath = VentHeight;

            // Aims the vent's forward straight down with its up along the wall, so it lies flat
            // against the slot face.
            cRoot.rotation = Quaternion.LookRotation(Vector3.down, Vector3.Cross(Vector3.up, inward));
            cRoot.position = slot + Vector3.up * (cPath - VentDrop) + inward * VentOffWall;
            cFloor.position = FloorSpot(slot + inward * VentLookAhead);
            cFloor.rotation = Quaternion.LookRotation(inward, Vector3.up);

            // Disabled solids keep the vent body from blocking movement; triggers stay so
            // interaction still works.
            foreach (var c in ((Component)cRoot).GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) c.enabled = false;

            PlaceVentAudio(vent, slot, inward);
            Plugin.Log.LogInfo($"EntranceAnchor: pinned enemy vent {vent.name} at {cFloor.position:F1}");
            done = true;
            return;
        }

        var pick = Nearest(teleports, slot, InsideOnly);
        if (pick == null) return;
        claimed.Add(pick);

        var root = RootOf(pick);
        var land = EnsurePoint(pick, ref pick.entrancePoint, ((Component)pick).transform);

        // square the door to the wall and turn it to face into the room
        FixFacing(root, land, slot, inward);
        land.position = FloorSpot(slot + inward * MainLookAhead);
        land.rotation = Quaternion.LookRotation(inward, Vector3.up); // face into the room

        // The main entrance's meshes are hidden, leaving only its prompts and arrival point.
        if (name == "Slot_MainEntrance")
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        // give each InteractTrigger (prompt hover box + use collider) the slot's full footprint
        bool beside = name == "Slot_MainEntrance";
        StretchPrompt(root, beside ?  2.7f : 1.7f, beside ? 3.3f : 3.3f);

        Plugin.Log.LogInfo(
            $"EntranceAnchor: pinned {pick.name} (id {pick.entranceId}) at {land.position:F1} " +
            $"for slot {name} in {GetComponentInParent<Tile>()?.name ?? "?"}.");
        done = true;
    }

    private static void PlaceVentAudio(EnemyVent vent, Vector3 slot, Vector3 inward)
    {
        var a = vent.ventAudio;
        if (a == null) { Plugin.Log.LogWarning($"EntranceAnchor: {vent.name} has no vent audio."); return; }

        a.enabled = true;
        if (!a.gameObject.activeSelf) a.gameObject.SetActive(true);
        // Audio sitting on a networked or vent object is not moved, since that would drag the
        // whole fixture.
        if (a.GetComponent<NetworkObject>() == null && a.GetComponent<EnemyVent>() == null)
            a.transform.position = slot + inward * 0.25f + Vector3.up * 0.47f;
        if (vent.lowPassFilter != null) vent.lowPassFilter.enabled = true;
        Plugin.Log.LogInfo(
            $"EntranceAnchor: vent audio '{a.name}' at {(a.transform.position - slot).magnitude:0.00} m from the slot, " +
            $"range {a.minDistance:0.#}-{a.maxDistance:0.#} m, blend {a.spatialBlend:0.##}, crawl clip {(vent.ventCrawlSFX ? vent.ventCrawlSFX.name : "none")}.");
    }

    /// <summary>
    /// Size every InteractTrigger under the pinned entrance to the slot: a box
    /// <paramref name="wide"/> across and <paramref name="tall"/> high, half a metre
    /// deep just inside the slot face. A trigger without a BoxCollider gets one in
    /// place of its own colliders.
    /// </summary>
    private void StretchPrompt(Transform etRoot, float wide, float tall)
    {
        // Box centre sits half the height up and a quarter metre in front of the slot, matching
        // the 0.5 m depth centred there.
        var back = transform.position + Vector3.up * (tall / 2f) + transform.forward * 0.25f;
        foreach (var trigger in etRoot.GetComponentsInChildren<InteractTrigger>(true))
        {
            var tt = trigger.transform;

            Vector3 ExtentIn(Vector3 world)
            {
                var l = tt.InverseTransformVector(world);
                return new Vector3(Mathf.Abs(l.x), Mathf.Abs(l.y), Mathf.Abs(l.z));
            }

            var box = trigger.GetComponent<BoxCollider>();
            if (box == null)
            {
                foreach (var c in trigger.GetComponents<Collider>()) c.enabled = false;
                box = trigger.gameObject.AddComponent<BoxCollider>();
                box.isTrigger = true;
            }

            box.center = tt.InverseTransformPoint(back);
            // Each world axis is mapped into trigger space and summed as absolutes, so the box
            // covers the slot whatever the trigger's rotation.
            box.size = ExtentIn(transform.right * wide) + ExtentIn(Vector3.up * tall) +
                       ExtentIn(transform.forward * 0.5f);
        }
    }

    /// <summary>Re-find teleports and vents at most once per <see cref="ScanInterval"/>.</summary>
    private static void RefreshScan()
    {
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + ScanInterval;

        claimed.RemoveWhere(c => c == null);
        teleports.Clear();
        teleports.AddRange(Object.FindObjectsOfType<EntranceTeleport>());
        vents.Clear();
        vents.AddRange(Object.FindObjectsOfType<EnemyVent>());
    }

    private static bool InsideOnly(EntranceTeleport et) => !et.isEntranceToBuilding;

    private static T Nearest<T>(List<T> list, Vector3 slot, System.Func<T, bool> accept)
        where T : Component
    {
        var linSlot = slot;
        T best = null;
        // Starting at the radius squared makes anything farther than 2 m a non-match.
        float bestSq = MatchRadius * MatchRadius;
        foreach (var item in list)
        {
            if (item == null || claimed.Contains(item)) continue;
            if (accept != null && !accept(item)) continue;

            var p = item.transform.position;
            p.y = linSlot.y; // compare on the horizontal plane only
            float sq = (p - linSlot).sqrMagnitude;
            if (sq > bestSq) continue;
            bestSq = sq;
            best = item;
        }
        return best;
    }

    private static Transform RootOf<T>(T behaviour) where T : Component
        => behaviour is NetworkBehaviour nb && nb.NetworkObject != null
            ? nb.NetworkObject.transform
            : behaviour.transform;

    /// <summary>
    /// The transform the fixture teleports the player to. Stock ones have one;
    /// if one does not, parent a marker on the given transform.
    /// </summary>
    private static Transform EnsurePoint<T>(T owner, ref Transform reference, Transform parent)
        where T : Component
    {
        if (reference != null) return reference;

        var go = new GameObject("BackroomsArrivalPoint");
        var t = go.transform;
        t.SetParent(parent, worldPositionStays: false);
        reference = t;
        Plugin.Log.LogWarning($"EntranceAnchor: {owner.name} had no arrival transform; created one.");
        return t;
    }

    /// <summary>
    /// Square the stock mesh to the wall and aim it into the room, turning it
    /// around the slot point.
    /// </summary>
    private static void FixFacing(Transform prefabRoot, Transform roomSide, Vector3 slot, Vector3 inward)
    {
        if (prefabRoot == null) return;

        float want = Quaternion.LookRotation(inward, Vector3.up).eulerAngles.y;
        float have = prefabRoot.eulerAngles.y;
        // The nearest multiple of 90 degrees to the current offset; turns smaller than 0.5 degrees
        // off it are left alone.
        float step = Mathf.Round(Mathf.DeltaAngle(want, have) / 90f) * 90f;
        if (Mathf.Abs(Mathf.DeltaAngle(want, have) - step) > 0.5f)
        {
            // Rotates about the slot so the door stays on the wall while snapping to that
            // multiple.
            prefabRoot.RotateAround(slot, Vector3.up, step - Mathf.DeltaAngle(want, have));
            Plugin.Log.LogInfo($"EntranceAnchor: squared {prefabRoot.name} to the wall " +
                               $"({Mathf.DeltaAngle(want, have):0.0} -> {step:0} deg).");
        }

        if (roomSide == null) return;
        var toRoom = roomSide.position - slot;
        toRoom.y = 0f;
        // A flip happens only if the arrival point is more than 10 cm away horizontally and on the
        // wall side of the slot.
        if (toRoom.sqrMagnitude > 0.01f && Vector3.Dot(toRoom, inward) < 0f)
        {
            prefabRoot.RotateAround(slot, Vector3.up, 180f);
            Plugin.Log.LogInfo($"EntranceAnchor: flipped {prefabRoot.name} to face into the room.");
        }
    }

    private static int roomLayer = -1;

    /// <summary>
    /// Drop a point onto the floor collider below it (Room or Default layer),
    /// 10 cm up. If nothing is found, keep it level with the slot and say so.
    /// </summary>
    private Vector3 FloorSpot(Vector3 p)
    {
        if (roomLayer < 0)
        {
            roomLayer = LayerMask.NameToLayer("Room");
            // Falls back to layer 8 when no layer is named Room.
            if (roomLayer < 0) roomLayer = 8;
        }

        // Casts from 1.5 m above the slot down 3 m, so floors up to 1.5 m below the slot are
        // found; Default is layer bit 1.
        var from = new Vector3(p.x, transform.position.y + 1.5f, p.z);
        var mask = (1 << roomLayer) | 1;
        if (Physics.Raycast(from, Vector3.down, out var hit, 3f, mask, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * 0.1f;

        Plugin.Log.LogWarning($"EntranceAnchor: no floor collider found under {from:F1} - check tile collision!");
        return new Vector3(p.x, transform.position.y + 0.1f, p.z);
    }
}
