/*
 * Tidies a generated dungeon's doorways in one call to Run. Run first deletes Blocker_ objects
 * under connected doorways and pins those of unconnected ones back to their tile's pose.
 * CheckConnectors then straightens turned door instances, removes stray blockers at connected
 * doorways and logs connectors closer than 1.5 m. SeamlessDoorSurrounds builds wall meshes on both
 * sides of each connected door from DoorInfo| name markers, with steps under raised doors and
 * paint from nearby DoorPaint_ markers. ProbeDoorways last logs colliders in front of doorways;
 * the only shared state is a per-tile marker cache that each surround pass refills.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using DunGen;
using LethalLevelLoader;

namespace BackroomsLevel0
{
    // Cleans up doorways after generation: filler blockers of connected doorways are removed, those
    // of unconnected doorways are pinned to their tile, door connectors are checked and every
    // connected door gets a wall surround drawn around it.
    internal static class DoorwayFixup
    {
        /// <summary>
        /// Cache of each tile's DoorPaint_ transforms, filled lazily by PaintSurround and cleared
        /// at the start of every SeamlessDoorSurrounds call, so entries never outlive one pass.
        /// </summary>
        static readonly Dictionary<Tile, List<Transform>> paintMarkers = new Dictionary<Tile, List<Transform>>();

        /// <summary>
        /// The order of steps matters: blockers are cleared and connectors snapped before surrounds
        /// are built, and the probe runs last so it sees the finished geometry.
        /// </summary>
        internal static void Run(Dungeon dungeon)
        {
            if (dungeon == null) return;

            // Counters feed only the summary log line after the loop.
            int cleared = 0, realigned = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                // Passing true includes inactive doorways and children, so disabled blockers are
                // handled too.
                foreach (Doorway dw in tile.GetComponentsInChildren<Doorway>(true))
                {
                    bool connected = dw.ConnectedDoorway != null;
                    // The search includes the doorway's own transform, and it returns a snapshot
                    // array, so it still holds entries destroyed earlier in this loop.
                    foreach (Transform t in dw.GetComponentsInChildren<Transform>(true))
                    {
                        // The null test also catches blockers that Unity reports as destroyed, for
                        // example a Blocker_ nested inside one already removed along with its
                        // parent.
                        if (t == null || !t.name.StartsWith("Blocker_")) continue;

                        if (connected)
                        {
                            // A connected doorway must stay open, so its blocker goes.
                            Object.DestroyImmediate(t.gameObject);
                            cleared++;
                        }
                        else if ((t.position - tile.transform.position).sqrMagnitude > 1e-4f
                            || Quaternion.Angle(t.rotation, tile.transform.rotation) > 0.5f)
                        {
                            // A blocker off its tile's pose no longer closes the passage; pin it back.
                            Plugin.Log.LogWarning("[Doorways] blocker '" + t.name + "' in '" + tile.name
                                + "' was off its tile pose (" + Quaternion.Angle(t.rotation, tile.transform.rotation).ToString("0")
                                + " deg); realigned.");
                            // Moves the blocker onto the tile's origin and rotation, so a blocker
                            // is only left alone when it already sits at that pose.
                            t.SetPositionAndRotation(tile.transform.position, tile.transform.rotation);
                            realigned++;
                        }
                    }
                }
            }
            Plugin.Log.LogInfo("[Doorways] removed " + cleared + " blockers of connected doorways, realigned " + realigned + ".");

            // Also removes blockers that are not children of a doorway, which the loop above
            // cannot see.
            CheckConnectors(dungeon);
            Plugin.Log.LogInfo("[Doorways] " + SeamlessDoorSurrounds(dungeon) + " door surrounds redrawn in their walls.");

            // The probe only logs, so any exception it throws is caught and logged rather than
            // allowed to abort Run after the real work is done.
            try { ProbeDoorways(dungeon); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[DoorwayProbe] failed: " + e.Message); }
        }

        // Report every collider standing just inside a connected doorway - the door prefab's own
        // colliders and players exempted. Things that end below step height are skipped.
        static void ProbeDoorways(Dungeon dungeon)
        {
            // Transforms were just moved and colliders added above; without syncing, the overlap
            // query would test stale physics positions.
            Physics.SyncTransforms();
            // Shared across all doorways so a collider seen from two doorways is reported once.
            var seen = new HashSet<Collider>();
            int sides = 0, hits = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Doorway doorway in tile.GetComponentsInChildren<Doorway>(true))
                {
                    if (doorway.ConnectedDoorway == null) continue;
                    sides++;

                    // Either side of a connection may hold the door instance, so the connected
                    // doorway's instance is the fallback.
                    GameObject door = (doorway.UsedDoorPrefabInstance != null
                        ? doorway.UsedDoorPrefabInstance : doorway.ConnectedDoorway.UsedDoorPrefabInstance);

                    // Just inside the doorway, where someone standing here would be.
                    Vector3 fwd = -doorway.transform.forward;
                    // The box centre is 0.95 m along the doorway's back axis and 1.2 m up. With
                    // half extents 0.6, 1.0, 0.65 the box is 1.2 m wide, reaches from 0.2 m to 2.2
                    // m high and from 0.3 m to 1.6 m out.
                    Vector3 ctr = doorway.transform.position + fwd * 0.95f + Vector3.up * 1.2f;
                    // ~0 tests every layer, and trigger colliders are ignored.
                    Collider[] overlaps = Physics.OverlapBox(ctr, new Vector3(0.6f, 1.0f, 0.65f),
                        doorway.transform.rotation, ~0, QueryTriggerInteraction.Ignore);
                    foreach (Collider col in overlaps)
                    {
                        if (col == null) continue;
                        // This runs before the dedupe, so door colliders are never added to seen.
                        if (door != null && col.transform.IsChildOf(door.transform)) continue; // the door itself
                        if (!seen.Add(col)) continue;
                        if (col.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null) continue;

                        Bounds b = col.bounds;
                        // A collider whose top is below 25 cm over the doorway floor counts as
                        // steppable and is not reported.
                        if (b.max.y < doorway.transform.position.y + 0.25f) continue; // something you step over
                        string path = col.name;
                        // Builds a readable path from the collider up to the tile itself, stopping
                        // at the tile's parent so the tile name starts the path.
                        for (Transform p = col.transform.parent; p != null && p != tile.transform.parent; p = p.parent)
                            path = p.name + "/" + path;
                        Plugin.Log.LogWarning("[DoorwayProbe] in front of a doorway of '" + tile.name + "' at "
                            + doorway.transform.position.ToString("F1") + ": '" + path + "' (layer "
                            + LayerMask.LayerToName(col.gameObject.layer) + ", size "
                            + b.size.ToString("F2") + ").");
                        hits++;
                    }
                }
            }
            Plugin.Log.LogInfo("[DoorwayProbe] " + sides + " connected doorway side(s) checked, "
                + hits + " solid thing(s) found in front of them.");
        }

        // Snap every door connector that is turned off its doorway back onto it, and leave a note
        // when one was turned.
        static void CheckConnectors(Dungeon dungeon)
        {
            // Each door instance is listed once, together with the first doorway that held it; the
            // list also feeds the distance check below.
            var connectors = new List<(GameObject door, Doorway spawnPoint)>();
            int snapped = 0, floating = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Doorway dw in tile.GetComponentsInChildren<Doorway>(true))
                {
                    if (dw.ConnectedDoorway == null) continue;
                    GameObject door = dw.UsedDoorPrefabInstance;
                    // Exists is a linear search, so the dedupe costs O(n) per doorway; a door held
                    // by both sides of a connection is checked only once.
                    if (door == null || connectors.Exists(x => x.door == door)) continue;
                    connectors.Add((door, dw));
                    // Facing along or exactly against the doorway (0 or 180 degrees) is accepted,
                    // since a connector may face either side; anything between 1 and 179 degrees
                    // is snapped.
                    float off = Vector3.Angle(door.transform.forward, dw.transform.forward);
                    if (off > 1f && off < 179f)
                    {
                        Plugin.Log.LogWarning("[Doorways] connector '" + door.name + "' at " + door.transform.position.ToString("F1")
                            + " was turned " + off.ToString("0") + " deg off its doorway in '" + tile.name + "'; snapped.");
                        // Only rotation is corrected; position is left as it was.
                        door.transform.rotation = dw.transform.rotation;
                        snapped++;
                    }
                }

                // Then any Blocker_* left in the tile that belongs to - or lies right at - a
                // connected doorway is removed as well.
                foreach (Transform t in tile.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !t.name.StartsWith("Blocker_")) continue;
                    // GetComponentInParent includes the blocker itself and, with true, inactive
                    // parents.
                    Doorway owner = t.GetComponentInParent<Doorway>(true);
                    if (owner == null)
                    {
                        // With no parent doorway, the nearest doorway of the tile within 0.5 m
                        // (squared distance under 0.25) is taken as owner; farther blockers stay
                        // ownerless and are kept.
                        float best = float.MaxValue;
                        foreach (Doorway c in tile.GetComponentsInChildren<Doorway>(true))
                        {
                            float d = (c.transform.position - t.position).sqrMagnitude;
                            if (d < best && d < 0.25f) { best = d; owner = c; }
                        }
                    }
                    // Blockers of unconnected doorways stay, because those openings must remain
                    // closed.
                    if (owner == null || owner.ConnectedDoorway == null) continue;
                    Plugin.Log.LogWarning("[Doorways] stray blocker '" + t.name + "' in '" + tile.name + "' at "
                        + t.position.ToString("F1") + " on a connected doorway; removed.");
                    Object.DestroyImmediate(t.gameObject);
                    floating++;
                }
            }

            // Two connectors that end up nearly on the same spot are flagged.
            for (int i = 0; i < connectors.Count; i++)
            {
                // Checks each unordered pair once, O(n²) in the connector count; it only logs and
                // changes nothing.
                for (int j = i + 1; j < connectors.Count; j++)
                {
                    if (Vector3.Distance(connectors[i].door.transform.position, connectors[j].door.transform.position) < 1.5f)
                        Plugin.Log.LogWarning("[Doorways] two door connectors " + Vector3.Distance(connectors[i].door.transform.position, connectors[j].door.transform.position).ToString("0.00") + " m apart: "
                            + "'" + connectors[i].door.name + "' at " + connectors[i].door.transform.position.ToString("F1") + " and '" + connectors[j].door.name + "' at " + connectors[j].door.transform.position.ToString("F1"));
                }
            }
            Plugin.Log.LogInfo("[Doorways] " + connectors.Count + " door connectors checked: " + snapped + " snapped to their doorway, " + floating + " stray blockers removed.");
        }

        // Draw the tile's own wall around each connected door, on both sides of the connection, and
        // hide the door's infill once both sides have a surround.
        static int SeamlessDoorSurrounds(Dungeon dungeon)
        {
            // Tracks door instances already handled, so the second doorway of a connected pair is
            // skipped whichever side holds the instance.
            var done = new HashSet<GameObject>();
            // Clearing here keeps marker lists from a previous dungeon from reaching
            // PaintSurround.
            paintMarkers.Clear();
            int count = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Doorway dw in tile.GetComponentsInChildren<Doorway>(true))
                {
                    Doorway other = dw.ConnectedDoorway;
                    if (other == null) continue;
                    GameObject door = dw.UsedDoorPrefabInstance != null ? dw.UsedDoorPrefabInstance : other.UsedDoorPrefabInstance;
                    // Doors whose name is missing from the DoorSize table get no surround at all.
                    if (door == null || !done.Add(door) || !DoorSize(door, out float width, out float height)) continue;

                    // Cased doors get casing and baseboards in Surround; BR_HomeDoor counts as
                    // cased unless its name contains Plain.
                    bool cased = (door.name.StartsWith("BR_HomeDoor") && !door.name.Contains("Plain"))
                        || door.name.StartsWith("ClosetDoor") || door.name.StartsWith("BR_ClosetDoor");
                    // The last argument is how far the door sits above this doorway, per side; for
                    // example, a door at y 0.3 over a doorway at y 0 raises that side by 0.3 m.
                    bool here = Surround(dw, width, height, cased, door.transform.position.y - dw.transform.position.y);
                    bool there = Surround(other, width, height, cased, door.transform.position.y - other.transform.position.y);
                    // If only one side succeeded, its surround stays built but the infill stays
                    // visible and the door is not counted.
                    if (!here || !there) continue;

                    Transform infill = door.transform.Find("InfillVisual");
                    if (infill != null) infill.gameObject.SetActive(false);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Looks up opening width and height by name prefix, in metres; the BR_HomeDoor test comes
        /// first and therefore also catches its Plain variants. Unknown names give zeros and false.
        /// </summary>
        internal static bool DoorSize(GameObject door, out float dw, out float dh)
        {
            dw = dh = 0f;
            if (door.name.StartsWith("BR_HomeDoor") || door.name.StartsWith("BR_PoolEntranceDoor")) { dw = 1.5f; dh = 3.2f; }
            else if (door.name.StartsWith("BR_WoodDoor")) { dw = 1.5f; dh = 3.3f; }
            else if (door.name.StartsWith("BR_OfficeDoor")) { dw = 1.7f; dh = 3.3f; }
            else if (door.name.StartsWith("ClosetDoor") || door.name.StartsWith("BR_ClosetDoor")) { dw = 1.4f; dh = 3.1f; }
            else return false;
            return true;
        }

        // The doorway's "DoorInfo|material|uBase|vScale[|paint]" marker says which wall to draw.
        static bool Surround(Doorway d, float dw, float dh, bool cased, float off = 0f)
        {
            // Only direct children are searched, and the first DoorInfo| child wins.
            Transform info = null;
            foreach (Transform child in d.transform)
            {
                if (child.name.StartsWith("DoorInfo|")) { info = child; break; }
            }
            if (info == null) return false;

            // For example, a marker name of DoorInfo|mat|0.5|3|paint splits into the material key,
            // uBase 0.5, vScale 3 and the optional paint flag.
            string[] parts = info.name.Substring("DoorInfo|".Length).Split('|');
            if (parts.Length < 3) return false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point fixed, whatever the machine's locale.
            if (!float.TryParse(parts[1], NumberStyles.Float, inv, out float uBase)
                || !float.TryParse(parts[2], NumberStyles.Float, inv, out float vScale)) return false;
            Material wallMat = MaterialLibrary.Get(parts[0]);
            if (wallMat == null) return false;

            var mb = new MeshBuilder();
            // All geometry is in the doorway's local space, 10 cm back from its plane, facing
            // Vector3.back.
            Vector3 origin = new Vector3(0f, 0f, -0.1f);
            float half = 1.7f;
            float top = 3.6f;
            // The wall is 3.4 m wide (±1.7) and 3.6 m tall, minus the opening. For a 1.5 m door
            // the side panels span -1.7 to -0.75 and 0.75 to 1.7.
            mb.WallRect(origin, Vector3.back, -half, -dw / 2f, 0f, top, uBase, 2f, vScale, 0f);
            mb.WallRect(origin, Vector3.back, dw / 2f, half, 0f, top, uBase, 2f, vScale, 0f);
            bool raised = off > 0.02f;
            // The lintel starts at the door's top, which is raised by off when the door sits high:
            // a 3.2 m door raised 0.3 m gets a lintel from 3.5 to 3.6.
            mb.WallRect(origin, Vector3.back, -dw / 2f, dw / 2f, raised ? dh + off : dh, top, uBase, 2f, vScale, 0f);
            if (raised)
            {
                // The door stands higher than the doorway: close the gap beneath it and give a step.
                mb.WallRect(origin, Vector3.back, -dw / 2f, dw / 2f, 0f, off, uBase, 2f, vScale, 0f);
                // When the raised door's top rises above the 3.6 m wall, a quad fills from 3.6 up
                // to the door top, with v scaled by vScale as on the wall.
                if (dh + off > top)
                {
                    float z = -0.098f;
                    mb.Quad(new Vector3(-dw / 2f, top, z), new Vector3(-dw / 2f, dh + off, z),
                        new Vector3(dw / 2f, dh + off, z), new Vector3(dw / 2f, top, z), Vector3.back,
                        new Vector2(0f, top / vScale), new Vector2(0f, (dh + off) / vScale),
                        new Vector2(dw / 2f, (dh + off) / vScale), new Vector2(dw / 2f, top / vScale));
                }
                // The gap under the raised door also gets a walkable step with its own collider.
                StepUnder(d, dw, off);
            }

            // Casing and baseboards join the wall mesh, so they use the wall material; a marker
            // with only three fields skips them.
            if (cased && parts.Length > 3 && parts[3] == "paint")
            {
                float baseH = 0.135f;
                float baseT = 0.02f;
                float left = -dw / 2f;
                float right = dw / 2f;
                float casingZ = -0.113f;
                // The baseboard is 2.4 cm deep with its back face at z -0.1, so its centre lies at
                // -0.112.
                float baseZ = -0.1f - (baseT + 0.004f) / 2f;
                float doorTop = raised ? dh + off : dh;
                float casingH = doorTop + 0.09f + 0.004f;
                // Casing uprights are 9.8 cm wide, centred 4.5 cm outside the opening and 9.4 cm
                // taller than the door's top. They sit at z −0.113, 1.3 cm proud of the surround.
                mb.SolidBox(new Vector3(left - 0.045f, casingH / 2f, casingZ), new Vector3(0.098f, casingH, 0.026f), 0f, 2f, true, false);
                mb.SolidBox(new Vector3(right + 0.045f, casingH / 2f, casingZ), new Vector3(0.098f, casingH, 0.026f), 0f, 2f, true, false);
                // The header is 9.8 cm tall, centred 4.5 cm above the door top, and 18.8 cm wider
                // than the opening so it covers both uprights.
                mb.SolidBox(new Vector3(0f, doorTop + 0.045f, casingZ), new Vector3(dw + 0.18f + 0.008f, 0.098f, 0.026f), 0f, 2f, true, true);
                // Each baseboard runs from the wall's outer edge to 9 cm outside the opening, plus
                // 4 mm. For a 1.5 m door the left one spans -1.7 to -0.84, so it is 0.864 m wide
                // and centred at -1.27.
                mb.SolidBox(new Vector3((-half + left - 0.09f) / 2f, (baseH + 0.004f) / 2f, baseZ),
                    new Vector3(left - 0.09f + half + 0.004f, baseH + 0.004f, baseT + 0.004f), 0f, 2f, true, false);
                mb.SolidBox(new Vector3((half + right + 0.09f) / 2f, (baseH + 0.004f) / 2f, baseZ),
                    new Vector3(half - right - 0.09f + 0.004f, baseH + 0.004f, baseT + 0.004f), 0f, 2f, true, false);
            }

            if (cased && parts[0].StartsWith("off_"))
            {
                // Cased doors on off_ walls get the same baseboard shapes in a separate mesh
                // carrying the off_trim material; if that material is missing, this is skipped.
                if (MaterialLibrary.Get("off_trim") is Material trim)
                {
                    float baseH = 0.135f;
                    float baseT = 0.02f;
                    float left = -dw / 2f;
                    float right = dw / 2f;
                    float baseZ = -0.1f - (baseT + 0.004f) / 2f;
                    var baseMb = new MeshBuilder();
                    baseMb.SolidBox(new Vector3((-half + left - 0.09f) / 2f, (baseH + 0.004f) / 2f, baseZ),
                        new Vector3(left - 0.09f + half + 0.004f, baseH + 0.004f, baseT + 0.004f), 0f, 1f, true, false);
                    baseMb.SolidBox(new Vector3((half + right + 0.09f) / 2f, (baseH + 0.004f) / 2f, baseZ),
                        new Vector3(half - right - 0.09f + 0.004f, baseH + 0.004f, baseT + 0.004f), 0f, 1f, true, false);
                    var baseGo = new GameObject("DoorSurroundBase") { layer = d.gameObject.layer };
                    // false keeps the default local pose, so the mesh stays in the doorway's
                    // frame.
                    baseGo.transform.SetParent(d.transform, false);
                    baseGo.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(baseGo, baseMb.ToMesh("BR_DoorSurroundBase"));
                    baseGo.AddComponent<MeshRenderer>().sharedMaterial = trim;
                }
            }

            if (!cased && parts[0].StartsWith("off_"))
            {
                string zoneMat = null;
                // The loop does not stop at a match, so the last DoorZone| child's third field
                // decides the material.
                foreach (Transform child in d.transform)
                {
                    if (child.name.StartsWith("DoorZone|"))
                    {
                        string[] zone = child.name.Substring("DoorZone|".Length).Split('|');
                        zoneMat = zone.Length >= 3 ? zone[2] : null;
                    }
                }
                if (!string.IsNullOrEmpty(zoneMat))
                {
                    // The width check requires more than 1 cm of wall beside the opening; every
                    // width in DoorSize leaves at least 0.85 m.
                    if (MaterialLibrary.Get(zoneMat) is Material baseMat && half - dw / 2f > 0.01f)
                    {
                        float baseH = 0.135f;
                        float baseT = 0.02f;
                        float baseZ = -0.1f - baseT / 2f;
                        var baseMb = new MeshBuilder();
                        // Without casing these baseboards run right up to the opening edge, 13.5
                        // cm tall and 2 cm deep.
                        baseMb.SolidBox(new Vector3((-half - dw / 2f) / 2f, baseH / 2f, baseZ), new Vector3(half - dw / 2f, baseH, baseT), 0f, 1f, true, false);
                        baseMb.SolidBox(new Vector3((half + dw / 2f) / 2f, baseH / 2f, baseZ), new Vector3(half - dw / 2f, baseH, baseT), 0f, 1f, true, false);
                        var baseGo = new GameObject("DoorSurroundBase") { layer = d.gameObject.layer };
                        baseGo.transform.SetParent(d.transform, false);
                        baseGo.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(baseGo, baseMb.ToMesh("BR_DoorSurroundBase"));
                        baseGo.AddComponent<MeshRenderer>().sharedMaterial = baseMat;
                    }
                }
            }

            // Built only after every early return has passed, so a false result means nothing was
            // added to this doorway.
            var surround = new GameObject("DoorSurround") { layer = d.gameObject.layer };
            surround.transform.SetParent(d.transform, false);
            surround.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(surround, mb.ToMesh("BR_DoorSurround"));
            surround.AddComponent<MeshRenderer>().sharedMaterial = wallMat;
            // Paint runs up to the door's actual top, including any raise.
            PaintSurround(d, dw, raised ? dh + off : dh, uBase, vScale);
            return true;
        }

        // A walkable step filling the gap under a raised door.
        static void StepUnder(Doorway d, float dw, float off)
        {
            // The step is 20 cm deep, straddling the doorway plane from z -0.1 to 0.1.
            float depth = 0.1f;
            var mb = new MeshBuilder();
            mb.Quad(new Vector3(-dw / 2f, off, -depth), new Vector3(-dw / 2f, off, depth),
                new Vector3(dw / 2f, off, depth), new Vector3(dw / 2f, off, -depth), Vector3.up,
                new Vector2(-dw / 4f, -depth / 2f), new Vector2(-dw / 4f, depth / 2f),
                new Vector2(dw / 4f, depth / 2f), new Vector2(dw / 4f, -depth / 2f));
            // A doorway outside a tile, or a tile with no biome, falls back to the l0_carpet
            // floor.
            Tile tile = d.GetComponentInParent<Tile>();
            BiomeDef biome = tile != null ? TileFactory.BiomeOf(tile.gameObject) : null;
            Material floor = MaterialLibrary.Get(biome != null ? biome.FloorKey : "l0_carpet");
            var step = new GameObject("DoorStepUnder") { layer = d.gameObject.layer };
            step.transform.SetParent(d.transform, false);
            // Without a floor material the step is invisible but still gets its collider below.
            if (floor != null)
            {
                step.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(step, mb.ToMesh("BR_DoorStepUnder"));
                step.AddComponent<MeshRenderer>().sharedMaterial = floor;
            }
            // The collider is a solid block from the floor up to the step top. With off 0.3 and a
            // 1.5 m door it is 1.5 × 0.3 × 0.2 m, centred at y 0.15.
            BoxCollider box = step.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, off / 2f, 0f);
            box.size = new Vector3(dw, off, 2f * depth);
        }

        // A "DoorPaint_material|height|railHeight" marker near the doorway paints the wall around
        // the door up to that height, with an optional rail.
        static void PaintSurround(Doorway d, float dw, float dh, float uBase, float vScale)
        {
            Tile tile = d.GetComponentInParent<Tile>();
            if (tile == null) return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The first request per tile scans all of the tile's descendants once; later doorways
            // in the same tile reuse the list.
            if (!paintMarkers.TryGetValue(tile, out List<Transform> markers))
            {
                paintMarkers[tile] = markers = new List<Transform>();
                foreach (Transform t in tile.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.StartsWith("DoorPaint_")) markers.Add(t);
                }
            }

            foreach (Transform marker in markers)
            {
                if (marker == null) continue;
                // Only markers within 0.6 m of the doorway (squared 0.36) apply.
                if ((marker.position - d.transform.position).sqrMagnitude > 0.36f) continue;
                string[] parts = marker.name.Substring("DoorPaint_".Length).Split('|');
                // A marker that fails to parse is skipped, and the next nearby one is tried.
                if (parts.Length < 3
                    || !float.TryParse(parts[1], NumberStyles.Float, inv, out float height)
                    || !float.TryParse(parts[2], NumberStyles.Float, inv, out float rail)) continue;
                Material paint = MaterialLibrary.Get(parts[0]);
                Material trim = MaterialLibrary.Get("off_trim");
                if (paint == null) continue;

                float half = 1.7f;
                // Paint height is capped at the 3.6 m wall; for example, a marker height of 1.2
                // paints only the two side panels, with no lintel.
                float top = Mathf.Min(3.6f, height);
                // This lies 3 mm in front of the surround at z -0.1, so the paint sits over that
                // wall.
                Vector3 origin = new Vector3(0f, 0f, -0.103f);
                var mb = new MeshBuilder();
                mb.WallRect(origin, Vector3.back, -half, -dw / 2f, 0f, top, uBase, 2f, vScale, 0f);
                mb.WallRect(origin, Vector3.back, dw / 2f, half, 0f, top, uBase, 2f, vScale, 0f);
                if (top > dh)
                    mb.WallRect(origin, Vector3.back, -dw / 2f, dw / 2f, dh, top, uBase, 2f, vScale, 0f);
                Attach(marker, d, "DoorPaintSurround", mb, paint);

                if (rail > 0f && trim != null)
                {
                    var railMb = new MeshBuilder();
                    float railZ = -0.111f;
                    // Each rail is 5 cm tall with its bottom at the rail height, running from the
                    // wall's outer edge to the opening edge on its side.
                    railMb.SolidBox(new Vector3((-half - dw / 2f) / 2f, rail + 0.025f, railZ), new Vector3(half - dw / 2f, 0.05f, 0.022f), 0f, 1f, true, true);
                    railMb.SolidBox(new Vector3((half + dw / 2f) / 2f, rail + 0.025f, railZ), new Vector3(half - dw / 2f, 0.05f, 0.022f), 0f, 1f, true, true);
                    Attach(marker, d, "DoorPaintRail", railMb, trim);
                }
                // Only the first valid nearby marker paints a doorway.
                return;
            }
        }

        /// <summary>
        /// The object lives under the marker but is posed at the doorway, so meshes built in
        /// doorway-local space line up with the surround.
        /// </summary>
        static void Attach(Transform marker, Doorway d, string name, MeshBuilder mb, Material mat)
        {
            var go = new GameObject(name) { layer = d.gameObject.layer };
            go.transform.SetParent(marker, false);
            go.transform.SetPositionAndRotation(d.transform.position, d.transform.rotation);
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_" + name));
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }
}
