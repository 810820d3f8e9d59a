/*
 * Places hold-to-interact exit spots on flat interior walls after the dungeon is generated, and
 * moves the local player outdoors when one is used. PlaceAll seeds a generator from the map seed,
 * collects candidate tiles and points to keep away from, then picks tiles at random and lets
 * TryFindWall validate a wall spot with physics probes. Build turns each accepted spot into a tape
 * outline mesh, a trigger box and a NullZone component. The static placed list is shared by
 * PlaceAll and TryFindWall to keep spots apart, so PlaceAll clears it before placing. On interact,
 * the player leaves through the inside main entrance and then, if FindSafeOutdoorSpot succeeds, is
 * moved on to that outdoor point.
 */
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace BackroomsLevel0;

/// <summary>
/// "Null zones" — spots on flat walls inside the facility, outlined by torn tape.
/// Holding interact there sends the local player out by the main entrance and on to
/// a safe outdoor spot.
/// </summary>
internal sealed class NullZone : MonoBehaviour
{
    /// <summary>
    /// Used only as the trigger box width; the tape outline is instead drawn at plus or minus
    /// BigMoonSize, which also gives 3.6 m across.
    /// </summary>
    private const float ZoneW = 3.6f;             // opening width (walls + ceiling on each side)
    /// <summary>
    /// zoneH is the smaller of this and the measured wall height minus 0.3 m.
    /// </summary>
    private const float MaxZoneH = 3.9f;          // never taller than the doorway arch
    private const float Tape = 0.075f;            // overlay strip width
    /// <summary>
    /// Serves three roles: the factorySizeMultiplier threshold for an extra zone, the half-width of
    /// the tape outline, and the half-extent along the wall of the headroom box.
    /// </summary>
    private const float BigMoonSize = 1.8f;       // wall above the box must reach this
    private const double BigMoonExtraChance = 0.4;

    private InteractTrigger trigger;
    /// <summary>
    /// Static and shared by every call; holds the floor-level points of the zones placed so far
    /// this round, for the 30 m spacing test.
    /// </summary>
    private static readonly List<Vector3> placed = new List<Vector3>();

    // ----------------------------------------------------------------- placement

    internal static void PlaceAll(Dungeon dungeon)
    {
        // Cleared before the null check, so points from an earlier round never block spacing, even
        // when no dungeon is given.
        placed.Clear();
        if (dungeon == null) return;

        int min = Mathf.Max(0, Plugin.CfgNullZonesMin.Value);
        int max = Mathf.Max(min, Plugin.CfgNullZonesMax.Value);
        // Same map seed gives the same sequence of picks, e.g. seed 100 gives 100 * 7 + 31337 =
        // 32037; with no StartOfRound the seed is 31337.
        var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) * 7 + 31337);

        int target = -1;
        // Flushes transform changes to the physics scene so the raycasts below see the freshly
        // generated tile colliders where they are.
        Physics.SyncTransforms();
        int mask = LayerMask.GetMask("Room");
        // Falls back to layer 8 when no layer is named "Room".
        if (mask == 0) mask = 1 << 8;

        var avoid = new List<Vector3>();             // exits, air vents, breaker box
        Vector3? entrance = null;
        var candidates = new List<Tile>();
        foreach (var tile in dungeon.AllTiles)
        {
            if (tile == null) continue;
            string name = tile.name;
            // Inactive children are included, so slots and breaker boxes count even when disabled.
            foreach (var t in tile.GetComponentsInChildren<Transform>(true))
                if (t.name == "Slot_MainEntrance" || t.name.StartsWith("Slot_FireExit_") ||
                    t.name.StartsWith("Slot_Vent_") || t.name == "BreakerBox")
                {
                    avoid.Add(t.position);
                    if (t.name == "Slot_MainEntrance") entrance = t.position;
                }
            // This name filter runs after the avoid scan, so excluded tiles still contribute their
            // exits and vents to the avoid list.
            if (name.Contains("Stair") || name.Contains("Balcony") || name.Contains("Ramp") || name.Contains("Entrance")) continue;
            candidates.Add(tile);
        }
        if (candidates.Count == 0) return;

        // Example: 120 candidate tiles gives 3, plus 0 or 1 from Next(0, 2), so 3 or 4; with min 1
        // and max 3 the result is 3.
        target = Mathf.Clamp(Mathf.RoundToInt(candidates.Count / 40f) + rng.Next(0, 2), min, max);
        float sizeMul = RoundManager.Instance != null && RoundManager.Instance.currentLevel != null
            ? RoundManager.Instance.currentLevel.factorySizeMultiplier : 1f;
        // Applied after the clamp, so on large levels the target can end up one above the
        // configured maximum.
        if (sizeMul >= BigMoonSize && rng.NextDouble() < BigMoonExtraChance) target++;

        if (target == 0) { Plugin.Log.LogInfo("[NullZone] none this round."); return; }

        // Without a main entrance slot, the dungeon root position stands in for the spacing
        // anchor.
        Vector3 anchor = entrance ?? dungeon.transform.position;
        var parent = new GameObject("NullZones");
        parent.transform.SetParent(dungeon.transform, false);

        // Tiles are picked with replacement, and each try uses a new random stand point and
        // facing, so a tile that failed once can succeed later; 400 tries bound the loop when few
        // walls qualify.
        for (int attempt = 0; attempt < 400 && placed.Count < target; attempt++)
        {
            Tile tile = candidates[rng.Next(candidates.Count)];
            if (!TryFindWall(tile, rng, mask, avoid, anchor, out Vector3 point, out Vector3 normal, out float height))
                continue;
            Build(parent.transform, point, normal, height);
            // Recording the point makes every later TryFindWall reject walls within 30 m of it.
            placed.Add(point);
            Plugin.Log.LogInfo($"[NullZone] placed in '{tile.name}' at {point} ({height:0.0} m tall).");
        }

        if (placed.Count < target)
            Plugin.Log.LogInfo($"[NullZone] placed {placed.Count} of {target} (no more suitable walls found).");
    }

    /// <summary>
    /// Returns a floor-level point on the wall face, the horizontal normal pointing into the room,
    /// and the usable height; the outputs are left zero whenever it returns false.
    /// </summary>
    private static bool TryFindWall(Tile t, System.Random rng, int mask, List<Vector3> avoid, Vector3 entrance,
                                    out Vector3 point, out Vector3 normal, out float height)
    {
        point = normal = Vector3.zero;
        height = 0f;

        Bounds b = t.Bounds;
        float floorY = t.transform.position.y;
        // The stand point is inset 2 m from every side of the world-axis bounds, so tiles under 6
        // m on x or z are rejected outright.
        if (b.size.x < 6f || b.size.z < 6f) return false;

        // Stand somewhere inside the tile, away from its edges.
        float lx = Mathf.Lerp(b.min.x + 2f, b.max.x - 2f, (float)rng.NextDouble());
        float lz = Mathf.Lerp(b.min.z + 2f, b.max.z - 2f, (float)rng.NextDouble());
        // 1.6 m above the tile origin height; the sphere check rejects points that lie inside
        // geometry.
        var standPos = new Vector3(lx, floorY + 1.6f, lz);
        if (Physics.CheckSphere(standPos, 0.4f, mask, QueryTriggerInteraction.Ignore)) return false;

        // Walk-on check: there must be solid floor right where we stand.
        if (!Physics.Raycast(standPos, Vector3.down, out RaycastHit down, 2.5f, mask, QueryTriggerInteraction.Ignore) ||
            Mathf.Abs(down.point.y - floorY) > 0.15f) return false;

        // One of the tile's four facings — no diagonal walls.
        Vector3[] dirs = { t.transform.forward, -t.transform.forward, t.transform.right, -t.transform.right };
        // Directions follow the tile's own rotation, so walls are searched square to the tile.
        Vector3 forward = dirs[rng.Next(dirs.Length)];

        if (!Physics.Raycast(standPos, forward, out RaycastHit hit, 30f, mask, QueryTriggerInteraction.Ignore))
            return false;
        Vector3 n = hit.normal;
        // The wall must be vertical (normal y within 0.05) and face the ray almost head-on (dot of
        // at least 0.99, about 8 degrees).
        if (Mathf.Abs(n.y) > 0.05f || Vector3.Dot(n, -forward) < 0.99f) return false;
        // Walls closer than 1.5 m to the stand point are rejected.
        if (hit.distance < 1.5f) return false;

        // Dropping the small allowed vertical tilt keeps the zone upright when it is built from
        // this normal.
        n.y = 0f;
        n.Normalize();

        // Wall height at this spot.
        Vector3 measure = hit.point + n * 0.6f;
        float h;
        // Ceiling height is measured 0.6 m out from the wall, starting 0.5 m above the floor; with
        // no hit within 10 m a 4 m wall is assumed.
        if (Physics.Raycast(new Vector3(measure.x, floorY + 0.5f, measure.z), Vector3.up, out RaycastHit up, 10f, mask, QueryTriggerInteraction.Ignore))
            h = up.point.y - floorY;
        else
            h = 4f;
        // Example: a ceiling at 3.8 m gives 3.5 and passes; 3.5 m gives 3.2 and fails the 3.3
        // minimum; no ceiling hit gives 3.7.
        float zoneH = Mathf.Min(MaxZoneH, h - 0.3f);
        if (zoneH < 3.3f) return false;

        // Horizontal unit vector along the wall face, used to step sideways across the zone.
        Vector3 side = Vector3.Cross(Vector3.up, n);

        // Wall flatness under the pocket: a grid check at three heights.
        Vector3 faceBase = new Vector3(hit.point.x, floorY, hit.point.z);
        // Five columns out to 2 m each side, covering the tape strips near plus or minus 1.9 m, at
        // three heights gives 15 rays; each starts 0.4 m out and must land within 0.05 m of that
        // distance on a surface within about 11 degrees of n.
        foreach (float along in new[] { -2f, -0.9f, 0f, 0.9f, 2f })
        {
            foreach (float yy in new[] { 0.35f, zoneH * 0.5f, zoneH - 0.15f })
            {
                Vector3 origin = faceBase + side * along + Vector3.up * yy + n * 0.4f;
                if (!Physics.Raycast(origin, -n, out RaycastHit s, 0.8f, mask, QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(s.distance - 0.4f) > 0.05f || Vector3.Dot(s.normal, n) < 0.98f) return false;
            }
        }

        // Headroom where the zone will be.
        if (Physics.CheckBox(faceBase + n * 1.4f + Vector3.up * 1.7f, new Vector3(BigMoonSize, 1.5f, 1.1f),
                             Quaternion.LookRotation(n), mask, QueryTriggerInteraction.Ignore))
            return false;

        // No drop in front of it — solid floor across the width.
        foreach (float a in new[] { -1.2f, 0f, 1.2f })
        {
            // Three probes 1.2 m out from the wall, dropped from 0.5 m, must each find floor
            // within 0.1 m of the tile floor height.
            Vector3 probe = faceBase + side * a + n * 1.2f + Vector3.up * 0.5f;
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit fl, 1f, mask, QueryTriggerInteraction.Ignore) ||
                Mathf.Abs(fl.point.y - floorY) > 0.1f) return false;
        }

        // Discoverability spacing.
        foreach (var a in avoid) if (Vector3.Distance(a, faceBase) < 7f) return false;
        // Zones must be at least 30 m apart and at least 7 m from exits, vents and the breaker
        // box.
        foreach (var p in placed) if (Vector3.Distance(p, faceBase) < 30f) return false;
        // When the dungeon has no main entrance slot, this measures from the dungeon root instead.
        if (Vector3.Distance(entrance, faceBase) < 30f) return false;

        // The floor-height base is stored, not the raycast hit at 1.6 m, because Build draws the
        // outline upward from local y = 0.
        point = faceBase;
        normal = n;
        height = zoneH;
        return true;
    }

    // ---------------------------------------------------------------- geometry

    private static void Build(Transform parent, Vector3 point, Vector3 normal, float h)
    {
        var go = new GameObject("NullZone");
        go.transform.SetParent(parent, true);
        go.transform.position = point;
        // Local +z points out of the wall into the room, so the strip z offsets lift the tape off
        // the wall surface.
        go.transform.rotation = Quaternion.LookRotation(normal, Vector3.up);

        var mb = new MeshBuilder();
        // Seeded from the point's hash so the same point always gets the same jitter.
        var rng = new System.Random(point.GetHashCode());
        // Jitter lies within plus or minus 0.015 m.
        float jitter() => ((float)rng.NextDouble() - 0.5f) * 0.03f;

        // Torn-edge strips along the face (local, z forward): two vertical strips
        // (left/right), a top strip and a bottom strip.
        void Strip(Vector3 a, Vector3 c, float zOff)
        {
            // perp is the in-plane normal of the strip at half the tape width; the slightly larger
            // z offset of the horizontal strips keeps them off the vertical ones where they cross.
            Vector3 dir = (c - a).normalized;
            Vector3 perp = new Vector3(-dir.y, dir.x, 0f) * (Tape / 2f);
            mb.Quad(a - perp + Vector3.forward * zOff, a + perp + Vector3.forward * zOff,
                    c + perp + Vector3.forward * zOff, c - perp + Vector3.forward * zOff,
                    Vector3.forward,
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
        }
        // Vertical strips sit at x = plus or minus 1.8 and run to h + 0.05; the top and bottom
        // strips reach 0.1 and 0.08 m past them so the corners overlap.
        float s = BigMoonSize;
        Strip(new Vector3(-s - 0.06f, 0.02f + jitter(), 0f), new Vector3(-s + jitter(), h + 0.05f, 0f), 0.008f);
        Strip(new Vector3(s + 0.06f, 0.02f + jitter(), 0f), new Vector3(s + jitter(), h + 0.05f, 0f), 0.008f);
        Strip(new Vector3(-s - 0.1f, h + jitter(), 0f), new Vector3(s + 0.1f, h + jitter(), 0f), 0.010f);
        Strip(new Vector3(-s - 0.08f, 0.06f + jitter(), 0f), new Vector3(s + 0.08f, 0.06f + jitter(), 0f), 0.010f);

        var tapeGo = new GameObject("Tape");
        tapeGo.transform.SetParent(go.transform, false);
        // Registering the mesh with OwnedMeshes destroys it together with tapeGo.
        tapeGo.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(tapeGo, mb.ToMesh("BR_NullZoneTape"));
        Renderer r = tapeGo.AddComponent<MeshRenderer>();
        r.sharedMaterial = MaterialLibrary.Get("feat_tape_blue");
        r.shadowCastingMode = ShadowCastingMode.Off;

        // Interact trigger: invisible box over the opening on the InteractableObject layer.
        int layer = LayerMask.NameToLayer("InteractableObject");
        // Falls back to layer 9 when no layer is named "InteractableObject".
        var trigObj = new GameObject("NullZoneTrigger") { layer = layer >= 0 ? layer : 9 };
        trigObj.transform.SetParent(go.transform, false);
        // Centred at half height and 0.25 m out, so the 0.5 m deep box spans from the wall face to
        // 0.5 m into the room.
        trigObj.transform.localPosition = new Vector3(0f, h / 2f, 0.25f);
        // Assigning a tag that is not defined throws; the exception is ignored and the object
        // stays untagged.
        try { trigObj.tag = "InteractTrigger"; } catch (System.Exception) { }
        var box = trigObj.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(ZoneW, h, 0.5f);

        // The component lives on the zone root while the InteractTrigger goes on the child trigger
        // object.
        var z = go.AddComponent<NullZone>();
        z.SetupTrigger(trigObj);
    }

    private void SetupTrigger(GameObject zone)
    {
        trigger = zone.AddComponent<InteractTrigger>();
        // The new trigger has no icons, so they are copied from the first other InteractTrigger
        // that has a hover icon.
        foreach (var other in FindObjectsOfType<InteractTrigger>())
            if (other != trigger && other.hoverIcon != null) { trigger.hoverIcon = other.hoverIcon; trigger.disabledHoverIcon = other.disabledHoverIcon; break; }
        trigger.hoverTip = "Step through : [E]";
        trigger.disabledHoverTip = "";
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        // Players must hold for 1.5 s, and a 2 s cooldown follows each use.
        trigger.holdInteraction = true;
        trigger.timeToHold = 1.5f;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 2f;
        // Every event field gets a fresh instance, so none is null when the trigger raises it.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.onInteract.AddListener(OnPlayerInteract);
    }

    // ----------------------------------------------------------------- entering

    private void OnPlayerInteract(PlayerControllerB player)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Only the local, living player acts; calls for any other player are ignored.
        if (player == null || player != local || player.isPlayerDead) return;

        EntranceTeleport main = null;
        // The inside side of the main entrance is the one that is not an entrance to the building
        // and has id 0.
        foreach (var et in FindObjectsOfType<EntranceTeleport>())
            if (!et.isEntranceToBuilding && et.entranceId == 0)
            {
                main = et;
                break;
            }
        if (main == null)
        {
            Plugin.Log.LogWarning("[NullZone] no inside main entrance found.");
            return;
        }
        // The player leaves by the main entrance first, so when no outdoor spot is found they stay
        // at that exit.
        main.TeleportPlayer();
        if (FindSafeOutdoorSpot(out Vector3 outside))
        {
            player.TeleportPlayer(outside, false, 0f, false, true);
            Plugin.Log.LogInfo($"[NullZone] stepped through to {outside}.");
        }
        else
        {
            Plugin.Log.LogInfo("[NullZone] no safe outdoor spot found; left by the main entrance instead.");
        }
    }

    /// <summary>
    /// A random navmeshed outside AI node, placed on gentle ground with clearance above,
    /// dry, away from the ship, and away from any outdoor enemy.
    /// </summary>
    internal static bool FindSafeOutdoorSpot(out Vector3 spot)
    {
        spot = Vector3.zero;
        var rm = RoundManager.Instance;
        GameObject[] nodes = rm != null ? rm.outsideAINodes : null;
        // Falls back to a tag lookup when RoundManager has no outside nodes.
        if (nodes == null || nodes.Length == 0) nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (nodes == null || nodes.Length == 0) return false;

        // With no StartOfRound the mask is -1, which tests every layer.
        int terrainMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        // Without a ship transform, a point far below the map stands in so the ship distance test
        // never rejects.
        Vector3 shipPos = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null
            ? StartOfRound.Instance.elevatorTransform.position : new Vector3(0f, -1000f, 0f);

        var order = new List<int>();
        for (int i = 0; i < nodes.Length; i++) order.Add(i);
        // Fisher-Yates shuffle using UnityEngine.Random, so node order is not tied to the map
        // seed.
        for (int i = order.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }

        foreach (int ni in order)
        {
            if (nodes[ni] == null) continue;
            // Each node is snapped to the NavMesh within 3 m, and skipped if none is found.
            if (!NavMesh.SamplePosition(nodes[ni].transform.position, out NavMeshHit nh, 3f, NavMesh.AllAreas)) continue;
            Vector3 p = nh.position;
            // Solid, gentle ground below.
            if (!Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit dn, 6f, terrainMask, QueryTriggerInteraction.Ignore)) continue;
            // Ground steeper than 30 degrees is skipped.
            if (Vector3.Angle(dn.normal, Vector3.up) > 30f) continue;
            p = dn.point + Vector3.up * 0.05f;
            // Headroom.
            if (Physics.CheckCapsule(p + Vector3.up * 0.6f, p + Vector3.up * 2.4f, 0.45f, terrainMask, QueryTriggerInteraction.Ignore)) continue;
            // Dry: no quicksand nearby.
            bool wet = false;
            // Triggers are included and all layers tested, so any QuicksandTrigger within 2.5 m
            // marks the node as unusable.
            foreach (var col in Physics.OverlapSphere(p + Vector3.up * 0.5f, 2.5f, ~0, QueryTriggerInteraction.Collide))
                if (col.GetComponentInParent<QuicksandTrigger>() != null) { wet = true; break; }
            if (wet) continue;
            // Not the ship.
            if (Vector3.Distance(p, shipPos) < 12f) continue;
            // Nothing hostile already outside near it.
            if (rm != null && rm.SpawnedEnemies != null)
                foreach (var e in rm.SpawnedEnemies)
                    if (e != null && !e.isEnemyDead && e.isOutside && Vector3.Distance(e.transform.position, p) < 18f) { wet = true; break; }
            // The wet flag is reused for the enemy test: any living outdoor enemy within 18 m
            // skips the node.
            if (wet) continue;
            // The first node in shuffled order that passes every test is returned.
            spot = p;
            return true;
        }
        // Every node failed, so the output stays at Vector3.zero.
        return false;
    }
}
