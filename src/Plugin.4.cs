/*
 * Harmony patches and post-generation passes for this interior. While the interior is loaded, one
 * prefix raises the vent-spawn weight of one enemy entry for a single roll, and a finalizer
 * restores it. The static helpers take a generated Dungeon and walk its tiles. CrtSpacing hides
 * CRT groups that stand too close together. DoorwayFixup clears or realigns doorway blockers,
 * corrects connectors, frames doors and then probes the finished scene. DoorwayJoins strips doors
 * from narrow ramps and links spare doorways that meet between neighbouring tiles.
 */
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
    internal static class ClarkChance
    {
        /// <summary>
        /// Multiplier applied to the matching entry's rarity, for example 10 becomes 30 for the
        /// duration of one vent roll.
        /// </summary>
        internal const int Factor = 3;

        /// <summary>
        /// Static and never reset here, so the info line is written once per process rather than
        /// once per round.
        /// </summary>
        private static bool logged;

        /// <remarks>Raises Captain Clark's rarity for the duration of the vent
        /// roll while this interior is loaded; the finalizer puts it back.</remarks>
        [HarmonyPrefix]
        private static void Prefix(RoundManager __instance, out (SpawnableEnemyWithRarity entry, int original) __state)
        {
            // Set before the try block so the finalizer always receives a defined state; (null, 0)
            // tells it there is nothing to restore.
            __state = (null, 0);
            try
            {
                SelectableLevel level = __instance.currentLevel;
                if (level == null || level.Enemies == null) { return; }

                DungeonGenerator generator = __instance.dungeonGenerator != null ? __instance.dungeonGenerator.Generator : null;
                DungeonFlow saved = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
                // The weight is only changed when the current dungeon is recognised as this mod's;
                // in every other interior the vanilla roll is left untouched.
                if (!DungeonDiagnostics.IsOurDungeon(generator != null ? generator.CurrentDungeon : null,
                                                     generator != null ? generator.DungeonFlow : null, saved))
                {
                    return;
                }

                foreach (SpawnableEnemyWithRarity e in level.Enemies)
                {
                    EnemyType type = e != null ? e.enemyType : null;
                    if (type == null) { continue; }

                    // Both the display name and the asset name are searched, case-insensitively,
                    // so a match in either one counts.
                    string name = (type.enemyName + "|" + type.name);
                    if (name.IndexOf("Clark", StringComparison.OrdinalIgnoreCase) < 0) { continue; }

                    // Only the first matching entry is considered; if its weight is zero or
                    // negative it is left alone and the search stops.
                    if (e.rarity <= 0) { return; }

                    // The entry and its unmodified weight are recorded before the multiply, so the
                    // finalizer can put back the exact original value.
                    __state = (e, e.rarity);
                    e.rarity *= Factor;
                    if (!logged)
                    {
                        logged = true;
                        Plugin.Log.LogInfo($"[Clark] Captain Clark ('{type.enemyName}') weight x{Factor} in this interior ({__state.original} -> {e.rarity} on {level.PlanetName}).");
                    }
                    return;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[Clark] could not raise Captain Clark's weight: " + ex); }
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws, so the raised weight
        /// cannot stay behind after a failed roll.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer((SpawnableEnemyWithRarity entry, int original) __state)
        {
            if (__state.entry != null) { __state.entry.rarity = __state.original; }
        }
    }

    /// <summary>Reports colliders that form surfaces slightly raised above a tile's floor.</summary>
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
    internal static class CollisionAudit
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
        }

        private static void Run()
        {
            // Takes the first Dungeon in the scene and stops unless the extended flow is
            // registered and the first tile belongs to a known biome.
            Dungeon dungeon = Object.FindObjectOfType<Dungeon>();
            if (dungeon == null || Plugin.ExtendedFlow == null) { return; }

            Tile[] tiles = dungeon.GetComponentsInChildren<Tile>();
            if (tiles.Length == 0 || TileFactory.BiomeOf(tiles[0].gameObject) == null) { return; }

            int layer = LayerMask.NameToLayer("Room");
            // The "Room" layer bit, or bit 8 if that layer is not defined, combined with bit 0
            // (the Default layer).
            int mask = (1 << (layer < 0 ? 8 : layer)) | 1;

            var found = new Dictionary<Collider, (int samples, float maxRaise, string tile)>();
            foreach (Tile tile in tiles)
            {
                Bounds b = tile.Bounds;
                float floorY = tile.transform.position.y;
                // Samples a 1 m grid that starts half a metre inside the tile bounds, so a 10 m
                // wide tile gets 10 columns at x = min+0.5 … min+9.5.
                for (float x = b.min.x + 0.5f; x < b.max.x; x++)
                {
                    for (float z = b.min.z + 0.5f; z < b.max.z; z++)
                    {
                        // Casts from 0.7 m above the floor and downward for 1.2 m, so hits from
                        // 0.7 m above to 0.5 m below the floor are returned.
                        if (!Physics.Raycast(new Vector3(x, floorY + 0.7f, z), Vector3.down, out RaycastHit hit, 1.2f, mask, QueryTriggerInteraction.Ignore)) { continue; }
                        float raise = hit.point.y - floorY;
                        // Only hits 3 cm to 60 cm above the floor count; a hit at floor+0.2 is
                        // kept, while a bare-floor hit (raise ≈ 0) is skipped.
                        if (raise < 0.03f || raise > 0.6f) { continue; }

                        // A missing key leaves prev as the default tuple (0, 0, null), so the
                        // first hit stores (1, raise, tile). The tile name is overwritten with the
                        // latest tile that hit.
                        found.TryGetValue(hit.collider, out var prev);
                        found[hit.collider] = (prev.samples + 1, Mathf.Max(prev.maxRaise, raise), tile.name);
                    }
                }
            }

            // Ranked by sample count, which is roughly the area in square metres the raised
            // surface covers, and the top eight are kept.
            var largest = found.OrderByDescending(kv => kv.Value.samples).Take(8).ToList();
            Plugin.Log.LogInfo($"[CollisionAudit] {found.Count} colliders form surfaces 3-60 cm above a tile floor; largest:");
            foreach (var kv in largest)
            {
                Collider c = kv.Key;
                // For boxes, the local size is scaled by the world scale, which ignores rotation.
                // Other collider types report their world-space axis-aligned bounds.
                string size = c is BoxCollider box
                    ? Vector3.Scale(box.size, c.transform.lossyScale).ToString("F2")
                    : c.bounds.size.ToString("F2");
                Plugin.Log.LogInfo($"[CollisionAudit]   {Path(c.transform)}  size {size}  raised {kv.Value.maxRaise:0.00} m over {kv.Value.samples} samples (layer {LayerMask.LayerToName(c.gameObject.layer)})");
            }
        }

        private static string Path(Transform t)
        {
            var parts = new List<string>();
            // Climbs at most five levels, so deep objects show only their last five names. The
            // list is then reversed to read from root to leaf.
            for (int i = 0; t != null && i < 5; i++, t = t.parent) { parts.Add(t.name); }
            parts.Reverse();
            return string.Join("/", parts);
        }
    }

    /// <summary>Keeps the boxy CRT TVs from standing near each other.</summary>
    internal static class CrtSpacing
    {
        /// <summary>
        /// Distance in metres between CRT positions; any group closer than this to an already kept
        /// one is switched off.
        /// </summary>
        private const float MinSpacing = 40f;

        public static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) { return; }

            var placed = new List<Vector3>();
            int hidden = 0;

            // Greedy in AllTiles order: the first group found in a cluster is kept. Later ones are
            // measured only against kept groups, never against hidden ones.
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) { continue; }
                foreach (Transform child in tile.transform)
                {
                    // Only direct children of a tile named exactly "CrtTvGroup" that are active
                    // themselves are considered.
                    if (child.name != "CrtTvGroup" || !child.gameObject.activeSelf) { continue; }

                    var renderer = child.GetComponentInChildren<Renderer>(true);
                    // The first renderer, including inactive ones, gives the visual centre;
                    // without one, the group's own transform position is used.
                    Vector3 pos = renderer != null ? renderer.bounds.center : child.position;

                    bool crowded = false;
                    // Example: with one group kept at x=0, a group at x=30 is hidden and a group
                    // at x=45 is kept.
                    foreach (Vector3 other in placed) { if (Vector3.Distance(other, pos) < MinSpacing) { crowded = true; break; } }

                    if (crowded)
                    {
                        child.gameObject.SetActive(false);
                        hidden++;
                        continue;
                    }

                    placed.Add(pos);
                    Plugin.Log.LogInfo($"[CRT] in {tile.name} at {pos.ToString("F0")}"
                        + (tile.Placement != null
                            ? $", room {tile.Placement.PathDepth} of the {(tile.Placement.IsOnMainPath ? "main path" : "branch")}"
                            : "") + ".");
                }
            }

            Plugin.Log.LogInfo($"[CRT] {placed.Count} boxy CRT(s) this round{(hidden > 0 ? $", {hidden} removed for standing within {MinSpacing:0} m of another" : "")}.");
        }
    }

    /// <summary>
    /// Removes blockers from connected doorways and realigns the others to
    /// their tile, checks the door connectors, draws surrounds around our
    /// doors and reports anything solid standing in front of a connected
    /// doorway.
    /// </summary>
    internal static class DoorwayFixup
    {
        internal static void Run(Dungeon dungeon)
        {
            if (dungeon == null) { return; }

            // Order matters here: blockers first, then connectors, then surrounds, and the physics
            // probe last.
            int removed = 0, realigned = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) { continue; }
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    bool connected = doorway.ConnectedDoorway != null;
                    // The array is a snapshot, and Unity's overloaded null check skips children
                    // already destroyed earlier in this loop, such as a nested Blocker_.
                    foreach (Transform child in doorway.GetComponentsInChildren<Transform>(true))
                    {
                        if (child == null || !child.name.StartsWith("Blocker_")) { continue; }

                        if (connected)
                        {
                            // DestroyImmediate removes the blocker at once, so the later passes in
                            // this same call no longer find it.
                            UnityEngine.Object.DestroyImmediate(child.gameObject);
                            removed++;
                        }
                        else if ((child.position - tile.transform.position).sqrMagnitude > 1e-4f
                              || Quaternion.Angle(child.rotation, tile.transform.rotation) > 0.5f)
                        {
                            // An unconnected blocker is realigned to the tile's own position and
                            // rotation when it is more than 1 cm away (sqrMagnitude 1e-4) or
                            // turned more than 0.5 degrees.
                            Plugin.Log.LogWarning($"[Doorways] blocker '{child.name}' in '{tile.name}' was off its tile pose "
                                + $"({Quaternion.Angle(child.rotation, tile.transform.rotation):0} deg); realigned.");
                            child.SetPositionAndRotation(tile.transform.position, tile.transform.rotation);
                            realigned++;
                        }
                    }
                }
            }
            Plugin.Log.LogInfo($"[Doorways] removed {removed} blockers of connected doorways, realigned {realigned}.");

            // Runs after the blocker pass; it handles Blocker_ objects that sit outside any
            // doorway's hierarchy.
            CheckConnectors(dungeon);
            Plugin.Log.LogInfo($"[Doorways] {SeamlessDoorSurrounds(dungeon)} door surrounds redrawn in their walls.");

            // Reads the world, so last: by now every mesh, door and the
            // connector sections in between are in place.
            try { ProbeDoorways(dungeon); } catch (Exception e) { Plugin.Log.LogWarning("[DoorwayProbe] failed: " + e.Message); }
        }

        /// <summary>
        /// Dev aid.  Settles the scene, then reports every solid collider
        /// standing where a connected doorway's threshold sits.
        /// </summary>
        private static void ProbeDoorways(Dungeon dungeon)
        {
            // Pushes the transform changes made above into the physics scene, so OverlapBox sees
            // the moved and destroyed objects.
            Physics.SyncTransforms();
            var reported = new HashSet<Collider>();
            int doorways = 0, blocked = 0;

            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) { continue; }
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    if (doorway.ConnectedDoorway == null) { continue; }
                    doorways++;

                    // A connection stores its door instance on one side or the other, so both
                    // sides are checked.
                    GameObject door = doorway.UsedDoorPrefabInstance != null
                        ? doorway.UsedDoorPrefabInstance : doorway.ConnectedDoorway.UsedDoorPrefabInstance;
                    Vector3 outward = -doorway.transform.forward;
                    // The box centre sits 0.95 m out along the doorway's back direction and 1.2 m
                    // up. With half height 1.0 it spans 0.2 m to 2.2 m above the doorway, across
                    // 1.2 m of width and 1.3 m of depth.
                    Vector3 threshold = doorway.transform.position + outward * 0.95f
                                      + Vector3.up * 1.2f;
                    Vector3 halfExtents = new Vector3(0.6f, 1.0f, 0.65f);

                    foreach (Collider c in Physics.OverlapBox(threshold, halfExtents, doorway.transform.rotation, ~0, QueryTriggerInteraction.Ignore))
                    {
                        // The door's own colliders are excluded. Because && binds tighter than ||,
                        // this reads as null, or (door exists and c is under it).
                        if (c == null || door != null && c.transform.IsChildOf(door.transform)) { continue; }
                        // Added before the player check, so a player's collider is also marked as
                        // seen and is not tested again at later doorways.
                        if (!reported.Add(c)) { continue; } // each collider once, at its first doorway
                        if (c.GetComponentInParent<PlayerControllerB>() != null) { continue; }

                        Bounds b = c.bounds;
                        // Skips anything whose top lies less than 25 cm above the doorway, such as
                        // floors and low trim.
                        if (b.max.y < doorway.transform.position.y + 0.25f) { continue; }

                        string path = c.name;
                        // Builds the path up to the tile's parent, so the tile's own name is the
                        // first segment.
                        for (var t = c.transform.parent; t != null && t != tile.transform.parent; t = t.parent)
                        {
                            path = t.name + "/" + path;
                        }
                        Plugin.Log.LogWarning("[DoorwayProbe] in front of a doorway of '" + tile.name + "' at "
                            + doorway.transform.position.ToString("F1") + ": '" + path + "' (layer "
                            + LayerMask.LayerToName(c.gameObject.layer) + ", size " + b.size.ToString("F2") + ").");
                        blocked++;
                    }
                }
            }
            Plugin.Log.LogInfo($"[DoorwayProbe] {doorways} connected doorway side(s) checked, {blocked} solid thing(s) found in front of them.");
        }

        /// <summary>
        /// Snaps each door connector that is turned off its doorway, removes
        /// blockers left on connected doorways and reports connectors that
        /// stand close together.
        /// </summary>
        private static void CheckConnectors(Dungeon dungeon)
        {
            var seen = new List<(GameObject door, Doorway doorway)>();
            int snapped = 0, removed = 0;

            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) { continue; }
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    if (doorway.ConnectedDoorway == null) { continue; }

                    // Only the instance stored on this side is checked. The seen list also makes a
                    // door reachable from both sides count once.
                    GameObject door = doorway.UsedDoorPrefabInstance;
                    if (door == null || seen.Exists(x => x.door == door)) { continue; }
                    seen.Add((door, doorway));

                    // A 180-degree difference means the door faces the other side, and that is
                    // accepted. Example: 90 degrees is snapped to the doorway rotation, while 0,
                    // 0.5 or 180 is left alone.
                    float turned = Vector3.Angle(door.transform.forward, doorway.transform.forward);
                    if (turned > 1f && turned < 179f)
                    {
                        Plugin.Log.LogWarning($"[Doorways] connector '{door.name}' at {door.transform.position.ToString("F1")} "
                            + $"was turned {turned:0} deg off its doorway in '{tile.name}'; snapped.");
                        door.transform.rotation = doorway.transform.rotation;
                        snapped++;
                    }
                }

                // Searches the whole tile, so it also catches Blocker_ objects that are not under
                // the doorway they block.
                foreach (Transform child in tile.GetComponentsInChildren<Transform>(true))
                {
                    if (child == null || !child.name.StartsWith("Blocker_")) { continue; }

                    Doorway doorway = child.GetComponentInParent<Doorway>(true);
                    if (doorway == null)
                    {
                        // A blocker with no parent Doorway is assigned to the nearest doorway
                        // within 0.5 m (squared distance 0.25); farther ones are ignored.
                        float nearest = float.MaxValue;
                        foreach (Doorway d in tile.GetComponentsInChildren<Doorway>(true))
                        {
                            float dist = (d.transform.position - child.position).sqrMagnitude;
                            if (dist < nearest && dist < 0.25f) { nearest = dist; doorway = d; }
                        }
                    }
                    if (doorway == null || doorway.ConnectedDoorway == null) { continue; }

                    Plugin.Log.LogWarning($"[Doorways] stray blocker '{child.name}' in '{tile.name}' at "
                        + child.position.ToString("F1") + " on a connected doorway; removed.");
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                    removed++;
                }
            }

            // Two connectors closer than 1.5 m to each other are reported.
            for (int i = 0; i < seen.Count; i++)
            {
                for (int j = i + 1; j < seen.Count; j++)
                {
                    // Every pair is compared, which is quadratic in the number of connectors;
                    // close pairs are only logged, nothing is moved.
                    if (Vector3.Distance(seen[i].door.transform.position, seen[j].door.transform.position) < 1.5f)
                    {
                        Plugin.Log.LogWarning($"[Doorways] two door connectors {Vector3.Distance(seen[i].door.transform.position, seen[j].door.transform.position):0.00} m apart: "
                            + $"'{seen[i].door.name}' at {seen[i].door.transform.position.ToString("F1")} and '{seen[j].door.name}' at {seen[j].door.transform.position.ToString("F1")}");
                    }
                }
            }

            Plugin.Log.LogInfo($"[Doorways] {seen.Count} door connectors checked: {snapped} snapped to their doorway, {removed} stray blockers removed.");
        }

        // Door surrounds: each of our doors gets a framing wall piece on both
        // sides of its connection.
        private static int SeamlessDoorSurrounds(Dungeon dungeon)
        {
            // A door shared by both sides of a connection is reached twice; the set lets only the
            // first visit through.
            var done = new HashSet<GameObject>();
            int surrounded = 0;

            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) { continue; }
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    Doorway other = doorway.ConnectedDoorway;
                    if (other == null) { continue; }

                    GameObject door = doorway.UsedDoorPrefabInstance != null ? doorway.UsedDoorPrefabInstance : other.UsedDoorPrefabInstance;
                    if (door == null || !done.Add(door)) { continue; }
                    if (!door.name.StartsWith("BR_HomeDoor") && !door.name.StartsWith("BR_PoolEntranceDoor") && !door.name.StartsWith("BR_WoodDoor") && !door.name.StartsWith("BR_OfficeDoor")) { continue; } // only the doors we skin

                    // Opening width and height per door type.
                    float dw, dh;
                    // The remaining accepted prefix, BR_OfficeDoor, gets the wider 1.7 m opening.
                    if (door.name.StartsWith("BR_HomeDoor") || door.name.StartsWith("BR_PoolEntranceDoor")) { dw = 1.5f; dh = 3.2f; }
                    else if (door.name.StartsWith("BR_WoodDoor")) { dw = 1.5f; dh = 3.3f; }
                    else { dw = 1.7f; dh = 3.3f; }
                    // The non-short-circuit & makes both sides try to build a surround even when
                    // the first side fails.
                    bool surroundedNow = Surround(doorway, dw, dh) & Surround(other, dw, dh);

                    // With both sides surrounded, the door's InfillVisual is hidden.
                    if (surroundedNow)
                    {
                        // The infill is hidden only when both sides succeeded, so a one-sided
                        // failure keeps the door's own filler visible.
                        Transform infill = door.transform.Find("InfillVisual");
                        if (infill != null) { infill.gameObject.SetActive(false); }
                        surrounded++;
                    }
                }
            }
            // Counts doors framed on both sides, not the individual surround meshes.
            return surrounded;
        }

        /// <summary>
        /// Draws a frame around the door opening - two jambs and the strip
        /// above the door - in the material named by the doorway's DoorInfo
        /// record.  Returns false when the record or its material is missing.
        /// </summary>
        private static bool Surround(Doorway d, float dw, float dh)
        {
            Transform info = null;
            foreach (Transform ch in d.transform)
            {
                // Only direct children of the doorway are searched, and the first one whose name
                // starts with "DoorInfo|" is used.
                if (ch.name.StartsWith("DoorInfo|")) { info = ch; break; }
            }
            if (info == null) { return false; }

            // Example: "DoorInfo|M|2.5|3" splits into ["M", "2.5", "3"], giving material key M, w
            // = 2.5 and hh = 3. Extra fields beyond the third are ignored.
            string[] p = info.name.Substring("DoorInfo|".Length).Split('|');
            if (p.Length < 3) { return false; }
            // The invariant culture makes "2.5" parse the same under any system locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!float.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out float w) || !float.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out float hh)) { return false; }
            Material mat = MaterialLibrary.Get(p[0]);
            if (mat == null) { return false; }

            // Jambs 1.7 m out to either side and 3.6 m tall, plus the strip
            // above the opening.
            var mb = new MeshBuilder();
            // The frame is offset about 10 cm along the doorway's local back axis from its origin.
            var facing = new Vector3(0f, 0f, -0.103f);
            float jw = 1.7f, jh = 3.6f;
            // With dw = 1.5 and dh = 3.2: jambs cover x −1.7 to −0.75 and 0.75 to 1.7 over 0 to
            // 3.6 m height, and the strip covers −0.75 to 0.75 from 3.2 to 3.6 m.
            mb.WallRect(facing, Vector3.back, -jw,      -dw / 2f, 0f, jh, w, 2f, hh);
            mb.WallRect(facing, Vector3.back, dw / 2f,  jw,       0f, jh, w, 2f, hh);
            mb.WallRect(facing, Vector3.back, -dw / 2f, dw / 2f, dh, jh, w, 2f, hh);

            var go = new GameObject("DoorSurround") { layer = d.gameObject.layer };
            // worldPositionStays is false, so the mesh coordinates above are taken relative to the
            // doorway.
            go.transform.SetParent(d.transform, false);
            // The mesh is registered with OwnedMeshes together with the object that uses it.
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_DoorSurround"));
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return true;
        }
    }

    /// <summary>
    /// Makes two tiles' spare doorways that stand together and face each
    /// other into one connected doorway between the tiles: the blockers of
    /// the pair are hidden, their connector objects shown, and one connector
    /// door, picked by weight, is placed between them.
    /// </summary>
    internal static class DoorwayJoins
    {
        /// <summary>
        /// Compared squared: pairs whose distance squared is at most 0.0225 qualify.
        /// </summary>
        private const float Near = 0.15f; // doorways this close are one shared doorway

        /// <summary>
        /// Private DunGen fields are written through reflection; if either lookup returns null, the
        /// methods that need it exit without doing anything.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Connected =
            typeof(Doorway).GetField("connectedDoorway", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.FieldInfo DoorInstance =
            typeof(Doorway).GetField("doorPrefabInstance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <remarks>Name part of the narrow ramp tiles whose doors are removed.</remarks>
        internal const string NarrowRampName = "NarrowRamp";

        /// <remarks>
        /// Removes the connector door of every placed narrow ramp and clears the
        /// doorways' reference to it.
        /// </remarks>
        internal static void StripDoors(Dungeon dungeon)
        {
            if (dungeon == null || DoorInstance == null) { return; }
            int removed = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                // The tile match is by substring, so any tile whose name contains NarrowRamp is
                // affected.
                if (tile == null || !tile.name.Contains(NarrowRampName)) { continue; }
                foreach (Doorway doorway in tile.UsedDoorways)
                {
                    GameObject door = doorway != null ? doorway.UsedDoorPrefabInstance : null;
                    Doorway other = doorway != null ? doorway.ConnectedDoorway : null;
                    if (door == null && other != null) { door = other.UsedDoorPrefabInstance; }
                    if (door == null) { continue; }
                    // Deactivated first because Destroy only takes effect at the end of the frame;
                    // the door disappears immediately.
                    door.SetActive(false);
                    UnityEngine.Object.Destroy(door);
                    // Both sides are cleared, so neither doorway still refers to the destroyed
                    // instance.
                    DoorInstance.SetValue(doorway, null);
                    if (other != null) { DoorInstance.SetValue(other, null); }
                    removed++;
                }
            }
            if (removed > 0) { Plugin.Log.LogInfo($"[Doorways] {removed} door(s) taken off narrow ramps."); }
        }

        /// <summary>
        /// Finds pairs of spare doorways of different tiles that stand within
        /// <see cref="Near"/> of each other and face opposite ways, and joins them.
        /// </summary>
        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || Connected == null) { return; }

            try
            {
                // Seeded from the map seed plus a constant, so the same seed always picks the same
                // connector doors. Without a round instance, the seed is 9133.
                var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 9133);

                // A separate copy of the spare doorways, so the removals from UnusedDoorways
                // inside Join do not disturb this loop.
                var spare = new List<Doorway>();
                foreach (Tile tile in dungeon.AllTiles)
                {
                    if (tile == null) { continue; }
                    foreach (Doorway d in tile.UnusedDoorways)
                    {
                        if (d != null) { spare.Add(d); }
                    }
                }

                int joined = 0;
                var done = new HashSet<Doorway>();
                // Greedy pairing: each doorway joins the first later unpaired doorway that
                // qualifies, and the inner loop then stops.
                for (int i = 0; i < spare.Count; i++)
                {
                    Doorway a = spare[i];
                    if (done.Contains(a)) { continue; }
                    for (int j = i + 1; j < spare.Count; j++)
                    {
                        Doorway b = spare[j];
                        if (done.Contains(b) || b.Tile == a.Tile) { continue; }
                        if ((a.transform.position - b.transform.position).sqrMagnitude > Near * Near) { continue; }
                        // A dot product of at most −0.95 means the two forward vectors point
                        // within about 18 degrees of opposite directions.
                        if (Vector3.Dot(a.transform.forward, b.transform.forward) > -0.95f) { continue; }

                        Join(a, b, rng);
                        done.Add(a);
                        done.Add(b);
                        joined++;
                        break;
                    }
                }

                if (joined > 0) { Plugin.Log.LogInfo($"[Doorways] joined {joined} pair(s) of meeting spare doorways between neighbouring rooms."); }
            }
            catch (Exception e) { Plugin.Log.LogError($"[Doorways] joining meeting doorways failed: {e}"); }
        }

        private static void Join(Doorway a, Doorway b, System.Random rng)
        {
            foreach (Doorway d in new[] { a, b })
            {
                // The private connected field is set in both directions, and each doorway moves
                // from its tile's unused list to its used list.
                Connected.SetValue(d, d == a ? b : a);
                d.Tile.UnusedDoorways.Remove(d);
                if (!d.Tile.UsedDoorways.Contains(d)) { d.Tile.UsedDoorways.Add(d); }
                foreach (GameObject wall in d.BlockerSceneObjects) { if (wall != null) { wall.SetActive(false); } }
                foreach (GameObject door in d.ConnectorSceneObjects) { if (door != null) { door.SetActive(true); } }
            }

            // Prefers a's weighted list and uses b's only when a's yields nothing.
            GameObject prefab = Pick(a.ConnectorPrefabWeights, rng) ?? Pick(b.ConnectorPrefabWeights, rng);
            if (prefab == null) { return; }

            // Placed at a's pose under a's tile, and the same instance is recorded on both
            // doorways, as a normal connection would be.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, a.transform.position, a.transform.rotation, a.Tile.transform);
            instance.SetActive(true);
            DoorInstance?.SetValue(a, instance);
            DoorInstance?.SetValue(b, instance);
        }

        private static GameObject Pick(System.Collections.Generic.List<GameObjectWeight> weights, System.Random rng)
        {
            if (weights == null || weights.Count == 0) { return null; }
            float total = 0f;
            // Entries without a GameObject are skipped both here and in the roll, so they never
            // take part in the draw.
            foreach (var w in weights) { if (w?.GameObject != null) { total += w.Weight; } }
            if (total <= 0f) { return null; }
            // Example: weights 1 and 3 give a total of 4. A roll of 2.5 becomes 1.5 after the
            // first entry and −1.5 after the second, so the second is chosen.
            float roll = (float)rng.NextDouble() * total;
            foreach (var w in weights)
            {
                if (w?.GameObject == null) { continue; }
                roll -= w.Weight;
                if (roll <= 0f) { return w.GameObject; }
            }
            return null;
        }
    }

}
