/*
 * Harmony prefix on RoundManager.BakeDunGenNavMesh that, only when the generated dungeon passes
 * DungeonDiagnostics.IsOurDungeon, switches on seeded partition walls and room plans and then runs
 * a fixed chain of other layout switches, all before the bake itself runs. For any other interior,
 * Prefix empties the static collections held by BridgeCorridors, ForcedCulling and
 * NeighbourOpenings and switches nothing. Apply runs the sub-biome passes, filters partition spots
 * against doorways with Footprint, NearDoorway and MoveClear, lights some of them, picks room
 * plans, and ends with the doorway and corridor passes. The static field done stops Apply from
 * working twice on one Dungeon object.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using LethalLevelLoader;

namespace BackroomsLevel0
{
    // Switches on the Level 0 half-wall partitions and room plans, and runs the other pre-bake
    // switches, just before the navmesh bakes, so the bake sees the final layout. Everything is
    // seeded from the map seed, so every client lands on the same answer as the host.
    [HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
    internal static class PartitionSwitch
    {
        /// <summary>
        /// Compared against System.Random.NextDouble draws in Apply, so each must stay within 0..1;
        /// SecondChance is only drawn for rooms that already passed RoomChance, so about 0.45 ×
        /// 0.20 = 9% of eligible rooms get two walls.
        /// </summary>
        private const double RoomChance = 0.45;    // a room carries at least one wall this often
        private const double SecondChance = 0.20;  // and a second wall if it does
        private const double PlanChance = 0.8;     // a big room is split by one of its plans this often

        /// <summary>
        /// Compared by reference in Apply: a second bake of the same Dungeon object returns early,
        /// while a newly generated dungeon replaces it.
        /// </summary>
        private static DunGen.Dungeon done;                        // the layout switched on above

        [HarmonyPrefix]
        private static void Prefix(RoundManager __instance)
        {
            // An exception is logged and swallowed, so the navmesh bake still runs, but every
            // switch after the failing one is skipped for that round.
            try
            {
                // Each missing link yields a null dungeon or flow, which is still handed to
                // IsOurDungeon below.
                var gen = __instance.dungeonGenerator ? __instance.dungeonGenerator.Generator : null;
                var dungeon = gen != null ? gen.CurrentDungeon : null;
                var flow = Plugin.ExtendedFlow != null ? Plugin.ExtendedFlow.DungeonFlow : null;
                // Reset runs before the ownership test, so it happens on every bake, for other
                // interiors as well as ours.
                OpeningCulling.Reset();
                // Another interior: drop what an earlier round of ours left behind and switch nothing.
                if (!DungeonDiagnostics.IsOurDungeon(dungeon, gen != null ? gen.DungeonFlow : null, flow))
                {
                    // These collections are static and live across rounds, so they are emptied
                    // here rather than relying on the next Level 0 round to overwrite them.
                    BridgeCorridors.Built.Clear();
                    BridgeCorridors.Spans.Clear();
                    ForcedCulling.Clear();
                    BridgeCorridors.RoomBoxes.Clear();
                    BridgeCorridors.RoomParts.Clear();
                    NeighbourOpenings.Links.Clear();
                    return;
                }
                Plugin.Log.LogInfo($"[Timing] rooms placed (DunGen) {VanillaBridge.GenTimer.Elapsed.TotalMilliseconds:0} ms after generation began; the navmesh bake starts now.");
                // Times Apply plus every switch after it, so the warning below reports their
                // combined cost.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Apply carries its own guard on done; the switches after it have no guard shown
                // here and are called on every bake of our dungeon.
                Apply(dungeon);
                RoadSignSwitch.Apply(dungeon);
                RareSwitch.Apply(dungeon);
                L0DLampSwitch.Apply(dungeon);
                GreenLightSwitch.Apply(dungeon);
                DistortSwitch.Apply(dungeon);
                FilmChairs.Apply(dungeon);
                DeliveryShipSwitch.Apply(dungeon);
                CeilingRaise.Apply(dungeon);
                FloorShafts.Apply(dungeon);
                FloralBaseboard.Apply(dungeon);
                PlasterTrim.Apply(dungeon);
                StackSeal.Apply(dungeon);
                Plugin.Log.LogWarning($"[Timing] pre-navmesh switches took {sw.Elapsed.TotalMilliseconds:0} ms.");
            }
            catch (Exception e) { Plugin.Log.LogError("[Partitions] switch failed: " + e); }
        }

        // World-space bounds of a spot's meshes. Walks each mesh's eight corners rather than the
        // centre alone, so rotated and scaled meshes are covered whole.
        private static bool Footprint(GameObject spot, out Bounds b)
        {
            // Stays false when no child has a mesh; b is then the default box, and the caller
            // keeps such a spot as a candidate without moving it.
            bool started = false;
            b = default;
            // The true argument includes inactive children, which matters because spots are only
            // switched on later with SetActive.
            foreach (var mf in spot.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                var m = mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i = 0 is the (-,-,-)
                    // corner and i = 7 the (+,+,+) corner of the mesh's local box.
                    Vector3 c = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                                                                                  (i & 2) == 0 ? -1 : 1,
                                                                                  (i & 4) == 0 ? -1 : 1));
                    Vector3 w = m.MultiplyPoint3x4(c);
                    // The first corner seeds a zero-size box at itself; encapsulating into the
                    // default box instead would drag the world origin into the bounds.
                    if (!started) { b = new Bounds(w, Vector3.zero); started = true; }
                    else b.Encapsulate(w);
                }
            }
            return started;
        }

        /// <summary>
        /// True when any doorway is within 2.4 units of the box horizontally and its height lies
        /// between 1 unit below the box's floor and the box's top.
        /// </summary>
        private static bool NearDoorway(Bounds b, List<Transform> doorways)
        {
            foreach (var d in doorways)
            {
                Vector3 p = d.position;
                if (p.y < b.min.y - 1f || p.y > b.max.y) continue;
                // Distance to the footprint on the floor plane, not to its centre.
                var p2 = b.ClosestPoint(new Vector3(p.x, Mathf.Clamp(p.y, b.min.y, b.max.y), p.z));
                // Because y is clamped into the box, ClosestPoint only moves sideways: a doorway 2
                // units off the box's side gives 2 < 2.4 and counts as near, one 2.5 units off
                // does not.
                if (new Vector2(p2.x - p.x, p2.z - p.z).magnitude < 2.4f) return true;
            }
            return false;
        }

        // Slide a spot along the nearest doorway's width until it is clear of every doorway,
        // inside its tile and not overlapping other geometry.
        private static bool MoveClear(GameObject spot, DunGen.Tile tile, Bounds fb, List<Transform> doorways)
        {
            // Chooses the horizontally closest doorway inside the same height band NearDoorway
            // uses; if none is in the band, the spot cannot be moved.
            Transform near = null;
            float best = float.MaxValue;
            foreach (var d in doorways)
            {
                Vector3 p2 = fb.ClosestPoint(d.position);
                float dist = new Vector2(p2.x - d.position.x, p2.z - d.position.z).magnitude;
                if (dist < best && d.position.y >= fb.min.y - 1f && d.position.y <= fb.max.y)
                    { best = dist; near = d; }
            }
            if (near == null) return false;
            // Flattened onto the floor so a slide never changes the spot's height, even if the
            // doorway is tilted.
            Vector3 along = Vector3.ProjectOnPlane(near.right, Vector3.up).normalized;
            var tb = tile.Bounds;
            // Without StartOfRound the mask ~0 tests every layer.
            int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // Tries offsets of 0.6, 1.2 … 4.8 units, positive before negative at each step, and
            // keeps the first that passes, so the smallest clear shift wins and ties go to the
            // positive side.
            for (int i = 1; i <= 8; i++)
                foreach (float sign in new float[] { 1f, -1f })
                {
                    var off = along * (sign * 0.6f * i);
                    var nb = new Bounds(fb.center + off, fb.size);      // must stay inside the tile
                    // Keeps a 0.05 margin inside the tile on x and z only; height is not checked
                    // against the tile.
                    if (nb.min.x < tb.min.x + 0.05f || nb.max.x > tb.max.x - 0.05f
                        || nb.min.z < tb.min.z + 0.05f || nb.max.z > tb.max.z - 0.05f) continue;
                    // The moved box must clear every doorway, not just the one it slid along.
                    if (NearDoorway(nb, doorways)) continue;
                    // a slightly shrunk box, and colliders only touching its top or bottom don't count (floor, ceiling)
                    var box = Vector3.Max(nb.extents - new Vector3(0.15f, 0.15f, 0.15f), Vector3.one * 0.01f);
                    bool hit = false;
                    // The overlap box is axis-aligned like the footprint; the spot's own colliders
                    // are excluded, and anything barely reaching into the top or bottom 0.3 units
                    // is not counted as a hit.
                    foreach (var c in Physics.OverlapBox(nb.center, box, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                        if (c != null && !c.transform.IsChildOf(spot.transform)
                            && c.bounds.max.y >= nb.min.y + 0.3f && c.bounds.min.y <= nb.max.y - 0.3f) { hit = true; break; }
                    if (hit) continue;
                    // The spot moves by exactly the offset whose test box passed.
                    spot.transform.position += off;
                    return true;
                }
            return false;
        }

        internal static void Apply(DunGen.Dungeon dungeon)
        {
            // A null dungeon or the one already handled returns at once, so repeated calls for one
            // layout change nothing.
            if (dungeon == null || dungeon == done) return;
            done = dungeon;
            // Both region sets are emptied before the sub-biome passes below refill them.
            PlasterSubBiome.Region.Clear();
            FloralSubBiome.Region.Clear();
            // The seed decides whether the floral sub-biome claims its tiles before or after the plaster one.
            bool floralFirst = ((StartOfRound.Instance ? StartOfRound.Instance.randomMapSeed : 0) * 2654435761L & 65536L) != 0L;
            // InnerDoors, the clock and the door fade run in the same place either way; only the
            // floral pass moves before or after the plaster one.
            InnerDoors.Apply(dungeon);
            if (floralFirst) FloralSubBiome.Apply(dungeon);
            PlasterSubBiome.Apply(dungeon);
            L0DClock.Apply(dungeon);
            L0DDoorFade.Apply(dungeon);
            if (!floralFirst) FloralSubBiome.Apply(dungeon);
            HomePaintSubBiome.Apply(dungeon);
            ElevationSubBiome.Apply(dungeon);

            // Chasm tiles are only counted and logged here; nothing is switched for them.
            int chasms = 0;
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null || !tile.name.Contains("_Chasm")) continue;
                chasms++;
                Plugin.Log.LogInfo("[Chasm] placed: " + tile.name + " at " + tile.transform.position.ToString("F0")
                    + (tile.Placement != null && !tile.Placement.IsOnMainPath ? ", end of a branch" : "") + ".");
            }
            if (chasms == 0) Plugin.Log.LogInfo("[Chasm] none placed this round.");

            int seed = StartOfRound.Instance ? StartOfRound.Instance.randomMapSeed : 0;
            // Partition draws use their own generator offset from the map seed, so they are the
            // same on every client as long as every client filters the same spots.
            var rng = new System.Random(seed + 4421);
            int rooms = 0, walls = 0;
            var doorways = new List<Transform>();
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (var dw in tile.GetComponentsInChildren<DunGen.Doorway>(true))
                    doorways.Add(dw.transform);
            }
            int kept = 0, moved = 0;
            // Pushes pending transform changes into physics so the OverlapBox checks in MoveClear
            // see current positions.
            Physics.SyncTransforms();
            var spots = new List<GameObject>();
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                spots.Clear();
                // Only direct children of the tile are candidates; spots nested deeper are never
                // considered.
                foreach (Transform child in tile.transform)
                    if (child.name.StartsWith("PartitionSpot")) spots.Add(child.gameObject);
                // A spot too close to a doorway slides clear of it, or stays off.
                spots.RemoveAll(s =>
                {
                    if (!Footprint(s, out var fb) || !NearDoorway(fb, doorways)) return false;
                    if (MoveClear(s, tile, fb, doorways)) { moved++; return false; }
                    kept++;
                    return true;
                });
                // Tiles left with no candidates draw nothing from rng, so the draw sequence
                // depends on how many spots survived the doorway filter.
                if (spots.Count == 0) continue;
                rooms++;
                // For example draws of 0.30 then 0.15: 0.30 < 0.45 lights walls, 0.15 < 0.20 asks
                // for two; a tile with one spot still gets only one, since the loop stops when
                // spots run out.
                if (rng.NextDouble() >= RoomChance) continue;
                int count = rng.NextDouble() < SecondChance ? 2 : 1;
                for (int i = 0; i < count && spots.Count > 0; i++)
                {
                    int pick = rng.Next(spots.Count);
                    spots[pick].SetActive(true);
                    // Removing the picked spot keeps a second wall from landing on the same spot.
                    spots.RemoveAt(pick);
                    walls++;
                }
            }
            if (rooms > 0)
                Plugin.Log.LogInfo($"[Partitions] {walls} half wall(s) switched on across {rooms} rooms with partition spots this round. {moved} spot(s) next to a doorway slid clear of it, {kept} left off (nowhere clear to go).");

            // Plans use a separate generator, so how many partition draws happened above never
            // shifts which plans are chosen.
            var planRng = new System.Random(seed + 5531);
            int bigRooms = 0, split = 0;
            var plans = new List<GameObject>();
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                plans.Clear();
                foreach (Transform child in tile.transform)
                    if (child.name.StartsWith("RoomPlan")) plans.Add(child.gameObject);
                // Tiles without a RoomPlan child draw nothing; others draw once for the chance
                // and, if it passes, once more to pick a plan.
                if (plans.Count == 0) continue;
                bigRooms++;
                if (planRng.NextDouble() >= PlanChance) continue;
                // Exactly one plan is switched on in a split room; the rest stay as they were.
                plans[planRng.Next(plans.Count)].SetActive(true);
                split++;
            }
            if (bigRooms > 0)
                Plugin.Log.LogInfo($"[RoomPlans] {split} of {bigRooms} big Level 0 room(s) split into rooms and hallways this round.");

            // The doorway and corridor passes run only after partitions and plans are active, in
            // this fixed order, ending with BridgeCorridors.
            DoorwayJoins.Apply(dungeon);
            HomeOfficeDoors.Apply(dungeon);
            DoorwayJoins.StripDoors(dungeon);
            NeighbourOpenings.Apply(dungeon);
            DoorwaySizes.Apply(dungeon);
            OfficeDoorLinks.Apply(dungeon);
            ArchMatch.Apply(dungeon);
            CrtSpacing.Switch(dungeon);
            BridgeCorridors.Apply(dungeon);
        }
    }
}
