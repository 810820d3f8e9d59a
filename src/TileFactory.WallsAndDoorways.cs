/*
 * Generates the wall-side geometry of a tile: perimeter walls with door openings, DunGen doorways
 * with blocker fill and door prefab choices, raised platforms, and wall pilasters.
 * BuildPerimeterWall handles one side at a time. It walks the door positions in order, filling the
 * wall between them through WallSegment and calling BuildDoorway for each door. All methods share
 * state through TileBuildContext: mesh builders keyed by material, the occupancy grid, the
 * Openings list, and the random rolls. The caller's ref doorIndex numbers doorways across sides.
 * BuildPilasters checks ctx.Grid.IsWalkable before placing each column, so the Blocked and
 * Reserved marks left by earlier calls decide where columns can go.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DunGen;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Builds one side's wall from yBase up to wallH, or up to ctx.H when wallH is not
        /// positive. Doors come from doorList, or from spec.Doors when doorList is null. Cutouts
        /// leave the wall open from the floor up to cutTop but get no doorway. Each door consumes
        /// one doorIndex value, so numbering carries on across the caller's calls.
        /// </summary>
        static void BuildPerimeterWall(TileBuildContext ctx, Side side, ref int doorIndex,
            float yBase = 0f, float wallH = -1f, List<Slot> doorList = null, List<Slot> cutouts = null, float cutTop = 0f)
        {
            TileSpec spec = ctx.Spec;
            float H = wallH > 0f ? wallH : ctx.H;
            float length = SideLength(spec, side);
            Vector3 face = FaceCenter(spec, side) + Vector3.up * yBase;
            Vector3 outward = Outward(side);
            Vector3 inward = -outward;
            Vector3 right = Right(side);
            Vector3 surface = face + inward * Inset;

            // The texture u origin is half the side length plus a random 0 to 2 m. Only
            // ground-level walls (yBase of 0) publish it in WallPhase, so upper wall bands do not
            // overwrite the phase of the ground floor.
            float uBase = length * 0.5f + ctx.Range(0f, 2f);
            if (Mathf.Approximately(yBase, 0f))
                ctx.WallPhase[side] = uBase;
            ctx.SideKey = WallPatches.SideKey(ctx, side);
            MeshBuilder walls = ctx.Mesh(ctx.SideKey);

            // Blocks a strip the full length of the wall, centred on the inset wall surface and
            // HbFrontEndZ deep, so the grid keeps other placements off the wall face.
            ctx.Grid.Mark(FlatRect(face + inward * Inset, Abs(right * length) + Abs(inward * HbFrontEndZ)), Cell.Blocked);

            List<float> offsets = new List<float>();
            // Offsets are projected onto the right axis so that positions share one sign
            // convention. For example, if Along(side) equals -right, a door at offset 2 lands at
            // -2. Sorting lets the cursor sweep from -halfLen to +halfLen without going backwards.
            foreach (Slot door in doorList ?? spec.Doors)
                if (door.Side == side)
                    offsets.Add(Vector3.Dot(Along(side) * door.Offset, right));
            offsets.Sort();

            float halfLen = length / 2f;
            float cursor = -halfLen;

            // Each cutout becomes a DoorW-wide interval that Segment leaves open below cutTop. It
            // is also recorded as a perimeter door opening whose top is cutTop, not 3.6.
            List<(float a, float b)> cuts = new List<(float, float)>();
            if (cutouts != null)
                foreach (Slot cut in cutouts)
                    if (cut.Side == side)
                    {
                        float off = Vector3.Dot(Along(side) * cut.Offset, right);
                        cuts.Add((off - DoorW / 2f, off + DoorW / 2f));
                        ctx.Openings.Add(new OpeningRecord
                        {
                            Kind = OpeningKind.Door, Perimeter = true,
                            Center = face + right * off, Normal = inward, Width = DoorW,
                            Bottom = 0f, Top = cutTop, WallThickness = Inset
                        });
                    }

            for (int i = 0; i < offsets.Count; i++)
            {
                float center = offsets[i];
                float left = center - DoorW / 2f;
                float right2 = center + DoorW / 2f;

                // Arches need a full-height wall (3.6 m or more), a biome that allows them, and a
                // successful chance roll. Because of short-circuit evaluation, the roll is only
                // made when the earlier conditions hold.
                bool arches = (wallH <= 0f || wallH >= 3.6f) && ctx.Biome.Arches && ctx.Chance(ctx.Biome.ArchChance)
                    && !ctx.Spec.Tags.Contains("syncentrance"); // the blast door frame owns the opening
                // In HOME, half of the arched doors on zoned walls become square openings instead,
                // with an ArchWanted marker added under the zone node. Since openPlan requires
                // ZonedWalls, those doors always take the zoned path below.
                bool openPlan = arches && ctx.Biome.Id == "HOME" && ZonedWalls(ctx, yBase, wallH) && ctx.Chance(0.5f);
                if (openPlan)
                    arches = false;
                bool zoned = !arches && ZonedWalls(ctx, yBase, wallH);
                // baseReach widens the opening on both sides for zoned doors, so the plain wall
                // stops baseReach short of the door edge.
                float baseReach = zoned ? ZoneReach(ctx, offsets, i, halfLen, face, right, inward) : 0f;
                Segment(cursor, left - baseReach);

                MeshBuilder full = walls;
                GameObject zoneNode = null;
                GameObject outerRedirect = ctx.GroupRedirect;
                if (zoned)
                {
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    bool bareZone = false;
                    // The OFF biome rolls a 12% chance to drop the baseboard. The roll happens
                    // inside ctx.OwnStream with the same key and chance that BuildDoorway uses for
                    // its bareRoom roll.
                    if (ctx.Biome.Id == "OFF")
                        ctx.OwnStream(31514, () => bareZone = ctx.Chance(0.12f));
                    // The conditional binds looser than ||, so the zone gets no trim key whenever
                    // NoBaseboard or bareZone is true. Otherwise it takes the wall key for painted
                    // trim, or the biome trim key.
                    string zBase = FeatureFactory.NoBaseboard(ctx) || bareZone ? ""
                        : (PaintedTrim(ctx) ? ctx.WallKey : ctx.Biome.TrimKey);
                    // The node name carries baseReach, height and trim key, formatted with "R" and
                    // the invariant culture so the values read back exactly on any locale, for
                    // example "DoorZone|0.8|4.2|" with no trim.
                    zoneNode = ctx.Child("DoorZone|" + baseReach.ToString("R", inv) + "|" + H.ToString("R", inv) + "|" + zBase, Vector3.zero);
                    if (openPlan)
                        ctx.Child("ArchWanted", Vector3.zero, zoneNode, 0);
                    // While a zone is open, all of the door's wall pieces go into a separate
                    // builder, and GroupRedirect points at zoneNode. Both are restored at the end
                    // of the zone block.
                    full = new MeshBuilder();
                    ctx.GroupRedirect = zoneNode;
                    WallSegment(ctx, full, surface, face, inward, right, left - baseReach, left, 0f, H, uBase);
                    WallSegment(ctx, full, surface, face, inward, right, right2, right2 + baseReach, 0f, H, uBase);
                    // The skirting strips are 0.135 m tall and 0.02 m deep, centred 0.0675 m up so
                    // their bottom sits on the floor, and set 0.01 m proud of the wall surface.
                    // They are skipped when there is no trim key or the reach is negligible.
                    if (zBase.Length > 0 && baseReach > 0.01f)
                    {
                        MeshBuilder trim = new MeshBuilder();
                        foreach ((float a, float b) in new[] { (left - baseReach, left), (right2, right2 + baseReach) })
                            trim.SolidBox(surface + right * ((a + b) / 2f) + inward * 0.01f + Vector3.up * 0.0675f,
                                Abs(right * (b - a)) + Vector3.up * 0.135f + Abs(inward * 0.02f), 0f, 1f, true, false);
                        GameObject node = ctx.Child("Mesh_" + zBase, Vector3.zero, zoneNode);
                        node.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(trim.ToMesh(ctx.Root.name + "_DoorZoneBase" + doorIndex));
                        node.AddComponent<MeshRenderer>();
                    }
                }

                // The jambs of an arched door stop at the spring line, 3.6 - DoorW/2; with DoorW 2
                // that is 2.6 m, and the arch curve covers the rest. Square doors run their jambs
                // to 3.6.
                float lintelBottom = arches ? 3.6f - DoorW / 2f : 3.6f;
                if (arches)
                    ArchLintel(ctx, full, surface, right, inward, Inset, left, right2, 3.6f, H, uBase,
                        true, -Mathf.Atan2(right.z, right.x) * Mathf.Rad2Deg, 0f, 0f);
                else
                    WallSegment(ctx, full, surface, face, inward, right, left, right2, 3.6f, H, uBase);

                // Jamb faces span the wall thickness (Inset). Their u is (uBase + s)/2, matching
                // the u scale of 2 that WallSegment passes to WallRect. RevealEps offsets u by
                // 0.05 across the thickness, so the reveal continues the wall texture instead of
                // stretching a single texel.
                Vector3 bl = face + right * left, br = face + right * right2;
                float sl = (uBase + left) / 2f, sr = (uBase + right2) / 2f;
                float vPerM = ctx.WallV;
                const float RevealEps = 0.05f;
                full.Quad(bl, bl + Vector3.up * lintelBottom, bl + Vector3.up * lintelBottom + inward * Inset, bl + inward * Inset, right,
                    new Vector2(sl - RevealEps, 0), new Vector2(sl - RevealEps, lintelBottom / vPerM), new Vector2(sl, lintelBottom / vPerM), new Vector2(sl, 0));
                full.Quad(br, br + Vector3.up * lintelBottom, br + Vector3.up * lintelBottom + inward * Inset, br + inward * Inset, -right,
                    new Vector2(sr + RevealEps, 0), new Vector2(sr + RevealEps, lintelBottom / vPerM), new Vector2(sr, lintelBottom / vPerM), new Vector2(sr, 0));
                if (!arches)
                {
                    // The soffit under a square lintel at 3.6 m faces down, with v running from
                    // the lintel height by RevealEps across the thickness.
                    Vector3 tl = bl + Vector3.up * 3.6f, tr = br + Vector3.up * 3.6f;
                    full.Quad(tl, tr, tr + inward * Inset, tl + inward * Inset, Vector3.down,
                        new Vector2(sl, 3.6f / vPerM + RevealEps), new Vector2(sr, 3.6f / vPerM + RevealEps),
                        new Vector2(sr, 3.6f / vPerM), new Vector2(sl, 3.6f / vPerM));
                    // In L0 and L0D, the lintel also gets a top cap at H and two side faces from
                    // 3.6 to H, so the box above the door is closed.
                    if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D")
                    {
                        Vector3 tlH = bl + Vector3.up * H, trH = br + Vector3.up * H;
                        full.Quad(tlH, trH, trH + inward * Inset, tlH + inward * Inset, Vector3.up,
                            new Vector2(sl, H / vPerM), new Vector2(sr, H / vPerM),
                            new Vector2(sr, H / vPerM + RevealEps), new Vector2(sl, H / vPerM + RevealEps));
                        full.Quad(tl, tlH, tlH + inward * Inset, tl + inward * Inset, -right,
                            new Vector2(sl, 3.6f / vPerM), new Vector2(sl, H / vPerM),
                            new Vector2(sl - RevealEps, H / vPerM), new Vector2(sl - RevealEps, 3.6f / vPerM));
                        full.Quad(tr, trH, trH + inward * Inset, tr + inward * Inset, right,
                            new Vector2(sr, 3.6f / vPerM), new Vector2(sr, H / vPerM),
                            new Vector2(sr + RevealEps, H / vPerM), new Vector2(sr + RevealEps, 3.6f / vPerM));
                    }
                }

                // Thin lips 0.03 m deep stand outside the wall plane. They are moved 0.002 m
                // outward from each jamb edge and raised to 3.602 m at the top, so they do not
                // share a plane with the reveal faces.
                Vector3 outCut = -inward * 0.03f;
                Vector3 blO = bl - right * 0.002f, brO = br + right * 0.002f;
                full.Quad(blO, blO + outCut, blO + outCut + Vector3.up * lintelBottom, blO + Vector3.up * lintelBottom, right,
                    new Vector2(sl - RevealEps, 0), new Vector2(sl - RevealEps - 0.015f, 0), new Vector2(sl - RevealEps - 0.015f, lintelBottom / vPerM), new Vector2(sl - RevealEps, lintelBottom / vPerM));
                full.Quad(brO, brO + outCut, brO + outCut + Vector3.up * lintelBottom, brO + Vector3.up * lintelBottom, -right,
                    new Vector2(sr + RevealEps, 0), new Vector2(sr + RevealEps + 0.015f, 0), new Vector2(sr + RevealEps + 0.015f, lintelBottom / vPerM), new Vector2(sr + RevealEps, lintelBottom / vPerM));
                if (!arches)
                {
                    Vector3 tlO = bl + Vector3.up * 3.602f, trO = br + Vector3.up * 3.602f;
                    full.Quad(tlO, tlO + outCut, trO + outCut, trO, Vector3.down,
                        new Vector2(sl, 3.6f / vPerM + RevealEps), new Vector2(sl, 3.6f / vPerM + RevealEps + 0.015f),
                        new Vector2(sr, 3.6f / vPerM + RevealEps + 0.015f), new Vector2(sr, 3.6f / vPerM + RevealEps));
                }

                // Emits the zone's own mesh under zoneNode, then restores the redirect and the
                // main wall builder for the rest of the side.
                if (zoned)
                {
                    ctx.GroupRedirect = outerRedirect;
                    GameObject node = ctx.Child("Mesh_" + (ctx.SideKey ?? ctx.WallKey), Vector3.zero, zoneNode);
                    node.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(full.ToMesh(ctx.Root.name + "_DoorZone" + doorIndex));
                    node.AddComponent<MeshRenderer>();
                    full = walls;
                }

                Vector3 doorPos = face + right * center;
                // The post-increment passes this door's index and advances the counter that the
                // caller shares.
                BuildDoorway(ctx, doorPos, outward, surface, inward, right, center, uBase, doorIndex++, arches);

                // Moves the zone node under the matching Doorway_n, found among zoneNode's
                // siblings, while keeping its world position. If that doorway is not found, the
                // zone stays where it was created.
                if (zoned)
                {
                    Transform doorway = zoneNode.transform.parent;
                    string doorwayName = "Doorway_" + (doorIndex - 1);
                    Transform underDoor = doorway.Find(doorwayName);
                    if (underDoor != null)
                        zoneNode.transform.SetParent(underDoor, true);
                }

                // Reserves a 3.9 by 2.5 m patch inside the room in front of the door, offset
                // inward by BalconyRailH, so later placements keep the doorway clear.
                ctx.Grid.Mark(FlatRect(doorPos + inward * BalconyRailH, Abs(right * 3.9f) + Abs(inward * 2.5f)), Cell.Reserved);

                // The recorded width includes the zone reach on both sides, for example DoorW +
                // 1.6 for a reach of 0.8.
                ctx.Openings.Add(new OpeningRecord
                {
                    Kind = OpeningKind.Door, Perimeter = true,
                    Center = doorPos, Normal = inward,
                    Width = DoorW + 2f * baseReach, Bottom = 0f, Top = 3.6f,
                    WallThickness = Inset, Arch = arches
                });
                // The next plain stretch starts after this door's right zone edge.
                cursor = right2 + baseReach;
            }
            Segment(cursor, halfLen);

            // A plain stretch of wall from s0 to s1. Over each cutout it stays open up to cutTop.
            void Segment(float s0, float s1)
            {
                // Cuts are handled left to right. For each one that overlaps, the method builds
                // the solid wall before it, then the wall above cutTop over the overlap, then
                // moves s0 past it. For a stretch from -5 to 5 with a cut from -1 to 1, that gives
                // a full wall from -5 to -1, a wall above cutTop from -1 to 1, and a full wall
                // from 1 to 5. When a cut starts before s0, the first call is zero or negative in
                // width and WallSegment drops it.
                cuts.Sort((p, q) => p.a.CompareTo(q.a));
                foreach ((float a, float b) in cuts)
                {
                    if (b <= s0 || a >= s1) continue;
                    WallSegment(ctx, walls, surface, face, inward, right, s0, a, 0f, H, uBase);
                    WallSegment(ctx, walls, surface, face, inward, right, Mathf.Max(s0, a), Mathf.Min(b, s1), cutTop, H, uBase);
                    s0 = Mathf.Min(b, s1);
                }
                WallSegment(ctx, walls, surface, face, inward, right, s0, s1, 0f, H, uBase);
            }
        }

        /// <summary>
        /// Adds one rectangle of wall face between s0 and s1 along the right axis and between y0
        /// and y1 in height, plus a box collider filling the wall thickness. Rectangles narrower or
        /// shorter than 1 mm are skipped, so callers can pass empty or inverted ranges.
        /// </summary>
        static void WallSegment(TileBuildContext ctx, MeshBuilder walls,
            Vector3 surface, Vector3 face, Vector3 inward, Vector3 right, float s0, float s1, float y0, float y1, float uBase)
        {
            if (s1 - s0 < 0.001f || y1 - y0 < 0.001f) return;

            walls.WallRect(surface, inward, s0, s1, y0, y1, uBase, 2f, ctx.WallV, ctx.WallVBase);

            float mid = (s0 + s1) / 2f;
            Vector3 center = face + right * mid + inward * (Inset / 2f) + Vector3.up * ((y0 + y1) / 2f);
            // The collider is centred at half the inset behind the wall face and covers the wall
            // thickness, the span length and the height.
            ctx.Collider(center, Abs(right * (s1 - s0)) + Vector3.up * (y1 - y0) + Abs(inward * Inset));
        }

        // More home-styled wall/ceiling finishes get flat paint with a skirting line at the
        // base; the other biomes keep their delivered in-tile trim material.
        static bool PaintedTrim(TileBuildContext ctx) =>
            ctx.Biome.TrimKey == ctx.WallKey || ctx.Spec.Tags.Contains("greatroom")
            || ctx.Spec.Tags.Contains(HomeSunkenTag) || ctx.Spec.Tags.Contains(HomeLevelsTag);

        /// <summary>
        /// Creates the Doorway_index node at the wall face, turned to look outward, and adds a
        /// DunGen Doorway. It also builds the blocker that fills the opening when it is unused, and
        /// picks the door prefabs with their priority. Tag and biome checks run as an ordered
        /// chain: the first matching branch wins, and the nodoors tag skips prefabs entirely.
        /// </summary>
        static void BuildDoorway(TileBuildContext ctx,
            Vector3 facePoint, Vector3 outward, Vector3 surface, Vector3 inward, Vector3 right,
            float s, float uBase, int index, bool arch)
        {
            GameObject doorwayGo = ctx.Child("Doorway_" + index, facePoint);
            doorwayGo.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
            Doorway doorway = doorwayGo.AddComponent<Doorway>();

            // The info child's name encodes the side's material key, the u coordinate at the door
            // centre (uBase + s), WallV, and a paint flag, using round-trip invariant formatting.
            ctx.Child(DoorInfoPrefix + (ctx.SideKey ?? ctx.WallKey) + "|" + (uBase + s).ToString("R", CultureInfo.InvariantCulture) + "|" + ctx.WallV.ToString("R", CultureInfo.InvariantCulture)
                + (PaintedTrim(ctx) ? "|paint" : ""), Vector3.zero, doorwayGo, 0);
            // The socket is only set when DoorwaySocketField is present; the null-conditional call
            // skips it otherwise.
            DoorwaySocketField?.SetValue(doorway, Socket);
            if (arch)
                ctx.Child("ArchMark", Vector3.zero, doorwayGo, 0);

            // Everything that fills the opening goes into a blocker node that is parented to
            // the doorway.
            MeshBuilder fill = new MeshBuilder();
            if (arch)
            {
                float aL = s - DoorW / 2f, aR = s + DoorW / 2f;
                float archH = DoorW / 2f;
                fill.WallRect(surface, inward, aL, aR, 0f, 3.6f - archH, uBase, 2f, ctx.WallV, 0f);
                const int Segs = 14;
                for (int k = 0; k < Segs; k++)
                {
                    float u0 = aL + (aR - aL) * k / Segs;
                    float u1 = aL + (aR - aL) * (k + 1) / Segs;
                    // Max(0, ...) keeps the square root real at the end points, where rounding can
                    // push r² - d² slightly below zero.
                    float y0 = 3.6f - archH + Mathf.Sqrt(Mathf.Max(0, archH * archH - (u0 - s) * (u0 - s)));
                    float y1 = 3.6f - archH + Mathf.Sqrt(Mathf.Max(0, archH * archH - (u1 - s) * (u1 - s)));
                    Vector3 f0 = surface + right * u0, f1 = surface + right * u1;
                    fill.Quad(f0 + Vector3.up * (3.6f - archH), f0 + Vector3.up * y0, f1 + Vector3.up * y1, f1 + Vector3.up * (3.6f - archH), inward,
                        new Vector2((uBase + u0) / 2, (3.6f - archH) / ctx.WallV), new Vector2((uBase + u0) / 2, y0 / ctx.WallV),
                        new Vector2((uBase + u1) / 2, y1 / ctx.WallV), new Vector2((uBase + u1) / 2, (3.6f - archH) / ctx.WallV));
                }
            }
            else
                fill.WallRect(surface, inward, s - DoorW / 2f, s + DoorW / 2f, 0f, 3.6f, uBase, 2f, ctx.WallV, 0f);

            GameObject blocker = ctx.Child(BlockerPrefix + index, Vector3.zero);
            GameObject fillNode = ctx.Child("Mesh_" + (ctx.SideKey ?? ctx.WallKey), Vector3.zero, blocker);
            fillNode.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(fill.ToMesh(ctx.Root.name + "_Blocker" + index));
            fillNode.AddComponent<MeshRenderer>();

            // The blocker's skirting box has the same 0.135 m height and 0.0675 m centre as the
            // zone trim, spans the full door width, and sits 0.01 m proud.
            MeshBuilder fillGloss = new MeshBuilder();
            const float Proud = 0.01f;
            float gFace = DoorW;
            Vector3 gMid = surface + right * s + inward * Proud + Vector3.up * 0.0675f;
            fillGloss.SolidBox(gMid, Abs(right * gFace) + Vector3.up * 0.135f + Abs(inward * (Proud * 2f)), 0f, 1f, true, false);
            bool OpenPlanRoll()
            {
                return ctx.Chance(0.12f);
            }

            bool bareRoom = false;
            // OFF uses the same stream key and 12% chance as the zone baseboard roll in
            // BuildPerimeterWall.
            if (ctx.Biome.Id == "OFF")
                ctx.OwnStream(31514, () => bareRoom = OpenPlanRoll());
            if (!FeatureFactory.NoBaseboard(ctx) && !bareRoom)
            {
                GameObject gn = ctx.Child("Mesh_" + (PaintedTrim(ctx) ? ctx.WallKey : ctx.Biome.TrimKey), Vector3.zero, blocker);
                gn.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(fillGloss.ToMesh(ctx.Root.name + "_BlockerSkirt" + index));
                gn.AddComponent<MeshRenderer>();
            }

            // The collider is centred 1.8 m up and halfway into the wall, so its 3.6 m height runs
            // from the floor to the opening top across the full wall thickness.
            BoxCollider barrier = ctx.Child("BlockerCollider", facePoint + inward * (Inset / 2f) + Vector3.up * 1.8f, blocker).AddComponent<BoxCollider>();
            barrier.size = Abs(right * DoorW) + Vector3.up * 3.6f + Abs(inward * Inset);

            // A pool entrance needs the tag and a wall whose outward normal points mostly along
            // +z.
            bool poolEntrance = ctx.Spec.Tags.Contains("poolentrance") && outward.z > 0.5f;
            if (poolEntrance)
                PoolEntranceFakeDoor(ctx, blocker, surface, inward, right, s);

            // The world position is kept on reparenting. DunGen treats BlockerSceneObjects as
            // content for a doorway left unconnected.
            blocker.transform.SetParent(doorwayGo.transform, true);
            doorway.BlockerSceneObjects.Add(blocker);

            // DoorPrefabPriority sets which doorway's door wins when two connect: 100 for
            // syncentrance, 50 for christmas or pool, 10 for HOME, 5 for wood. Each later Chance
            // is rolled only when the branches before it fail.
            if (!ctx.Spec.Tags.Contains("nodoors"))
            {
                if (ctx.Spec.Tags.Contains("syncentrance") && BlastDoorPrefab != null)
                {
                    doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(BlastDoorPrefab, 1f));
                    doorway.DoorPrefabPriority = 100;
                }
                else if (ctx.Spec.Tags.Contains("christmas") && HomeDoorPrefab != null)
                {
                    // HOME, or a missing plain prefab, uses the knob door; other christmas tiles
                    // use the plain door and its lever.
                    bool plain = ctx.Biome.Id == "HOME" || HomeDoorPlainPrefab == null;
                    WhiteDoor(doorway, plain ? HomeDoorPrefab : HomeDoorPlainPrefab, plain ? HomeDoorLeverPrefab : HomeDoorPlainLeverPrefab);
                    doorway.DoorPrefabPriority = 50;
                }
                else if (poolEntrance && PoolDoorPrefab != null)
                {
                    WhiteDoor(doorway, PoolDoorPrefab, PoolDoorLeverPrefab);
                    doorway.DoorPrefabPriority = 50;
                }
                else if (!arch && ctx.Biome.Id == "HOME" && HomeDoorPrefab != null && ctx.Chance(HomeDoorChance))
                {
                    WhiteDoor(doorway, HomeDoorPrefab, HomeDoorLeverPrefab);
                    if (HomeHoneyPrefab != null)
                        doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(HomeHoneyPrefab, 0.7f));
                    doorway.DoorPrefabPriority = 10;
                }
                else if (!arch && WoodDoorPrefabs.TryGetValue(ctx.Biome.Id, out GameObject woodDoor) && ctx.Chance(WoodDoorChance))
                {
                    // L0 and L0D choose a honey door 35% of the time, then a plain white door half
                    // of the remaining time, and otherwise the biome's wood door. In OFF, the wood
                    // door is paired with an office glass door at weight 0.3.
                    bool generalLevel = ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D";
                    if (generalLevel && HoneyDoorPrefabs.TryGetValue(ctx.Biome.Id, out GameObject honeyDoor) && ctx.Chance(0.35f))
                        doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(honeyDoor, 1f));
                    else if (generalLevel && HomeDoorPlainPrefab != null && ctx.Chance(0.5f))
                        WhiteDoor(doorway, HomeDoorPlainPrefab, HomeDoorPlainLeverPrefab);
                    else
                        doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(woodDoor, 1f));
                    if (ctx.Biome.Id == "OFF" && OfficeGlassDoorPrefab != null)
                        doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(OfficeGlassDoorPrefab, 0.3f));
                    doorway.DoorPrefabPriority = 5;
                }
            }
        }

        /// <summary>
        /// Adds the knob door at weight 1, and the lever variant at equal weight when it exists.
        /// </summary>
        static void WhiteDoor(Doorway doorway, GameObject knob, GameObject lever)
        {
            doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(knob, 1f));
            if (lever != null) doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(lever, 1f));
        }

        /// <summary>
        /// Clamps the platform inside the inset walls and drops it if either side of the result is
        /// under 1 m. Each edge that does not touch a wall gets a half-height lip 0.55 m wide.
        /// Where two lipped edges meet, a corner lip fills the gap. The whole footprint, lips
        /// included, is reserved on the grid.
        /// </summary>
        static void BuildPlatform(TileBuildContext ctx, Platform pf)
        {
            float x0 = Mathf.Max(pf.X0, -ctx.HalfW + Inset);
            float x1 = Mathf.Min(pf.X1, ctx.HalfW - Inset);
            float z0 = Mathf.Max(pf.Z0, -ctx.HalfD + Inset);
            float z1 = Mathf.Min(pf.Z1, ctx.HalfD - Inset);
            if (x1 - x0 < 1f || z1 - z0 < 1f) return;

            // The height is kept between HbFrontEndZ and 0.9 m, and the lips are half that height.
            float h = Mathf.Clamp(pf.Height, HbFrontEndZ, 0.9f);
            float lipH = h * 0.5f;
            const float lipW = 0.55f;
            // drop, rise, south and north are true when the west, east, south or north edge sits
            // more than 1 cm away from its wall.
            bool drop = x0 > -ctx.HalfW + Inset + 0.01f, rise = x1 < ctx.HalfW - Inset - 0.01f;
            bool south = z0 > -ctx.HalfD + Inset + 0.01f, north = z1 < ctx.HalfD - Inset - 0.01f;

            // the deck body follows the floor; HOME decks get rounded edges in the floor material
            string topKey = ctx.FloorKey;
            // In HOME, sideKey always equals the floor key, so softDeck holds exactly for HOME.
            string sideKey = ctx.Biome.Id == "HOME" || FeatureFactory.NoTrim(ctx) ? ctx.FloorKey : ctx.Biome.TrimKey;
            bool softDeck = ctx.Biome.Id == "HOME" && sideKey == topKey;

            // The main deck rounds every exposed edge. Each lip passes only its own outward edges,
            // so rounding appears only on the outer rim.
            Deck(ctx, x0, z0, x1, z1, h, topKey, sideKey, softDeck, drop, rise, south, north);
            if (drop) Deck(ctx, x0 - lipW, z0, x0, z1, lipH, topKey, sideKey, softDeck, true, false, false, false);
            if (rise) Deck(ctx, x1, z0, x1 + lipW, z1, lipH, topKey, sideKey, softDeck, false, true, false, false);
            if (south) Deck(ctx, x0, z0 - lipW, x1, z0, lipH, topKey, sideKey, softDeck, false, false, true, false);
            if (north) Deck(ctx, x0, z1, x1, z1 + lipW, lipH, topKey, sideKey, softDeck, false, false, false, true);
            if (drop && south) Deck(ctx, x0 - lipW, z0 - lipW, x0, z0, lipH, topKey, sideKey, softDeck, true, false, true, false);
            if (drop && north) Deck(ctx, x0 - lipW, z1, x0, z1 + lipW, lipH, topKey, sideKey, softDeck, true, false, false, true);
            if (rise && south) Deck(ctx, x1, z0 - lipW, x1 + lipW, z0, lipH, topKey, sideKey, softDeck, false, true, true, false);
            if (rise && north) Deck(ctx, x1, z1, x1 + lipW, z1 + lipW, lipH, topKey, sideKey, softDeck, false, true, false, true);

            ctx.Grid.Mark(Rect.MinMaxRect(x0 - (drop ? lipW : 0f), z0 - (south ? lipW : 0f),
                x1 + (rise ? lipW : 0f), z1 + (north ? lipW : 0f)), Cell.Reserved);
        }

        /// <summary>
        /// Emits one deck box of height h with a matching collider, by one of three paths: a
        /// rounded carpet box with a 0.04 m radius on the flagged edges when soft; a single carpet
        /// box when top and side share one material; otherwise a flat top in topKey and sides in
        /// sideKey.
        /// </summary>
        static void Deck(TileBuildContext ctx, float x0, float z0, float x1, float z1, float h,
            string topKey, string sideKey, bool soft = false, bool rW = false, bool rE = false, bool rS = false, bool rN = false)
        {
            float floorUv = FloorUv(ctx);
            // rounded deck edges
            if (soft && (rW || rE || rS || rN))
            {
                const float R = 0.04f;
                int divs = 6;
                ctx.Mesh(topKey).RoundedCarpetBox(x0, z0, x1, z1, h, R, rW, rE, rS, rN, floorUv, divs);
                ctx.Collider(new Vector3((x0 + x1) / 2f, h / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, h, z1 - z0));
                return;
            }
            if (sideKey == topKey)
            {
                ctx.Mesh(topKey).CarpetBox(new Vector3((x0 + x1) / 2f, h / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, h, z1 - z0), floorUv, true);
                ctx.Collider(new Vector3((x0 + x1) / 2f, h / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, h, z1 - z0));
                return;
            }
            ctx.Mesh(topKey).FlatRect(x0, z0, x1, z1, h, true, floorUv);
            Vector3 center = new Vector3((x0 + x1) / 2f, h / 2f, (z0 + z1) / 2f);
            // Side v scale uses WallV only in the PR biome and 1 elsewhere.
            ctx.Mesh(sideKey).BoxSides(center, new Vector3(x1 - x0, h, z1 - z0), ctx.Biome.Id == "PR" ? ctx.WallV : 1f);
            ctx.Collider(center, new Vector3(x1 - x0, h, z1 - z0));
        }

        /// <summary>
        /// Places columns against every wall, starting 1.2 m from each end and stepping by band;
        /// with half 6 and band 4, columns sit at t = -4.8, -0.8 and 3.2. A column is skipped near
        /// a door, near a fire exit, vent or main entrance point, or where the grid is not
        /// walkable. Each placed column blocks its footprint.
        /// </summary>
        static void BuildPilasters(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            bool eggs = ctx.Biome.Id == "OFF";
            float w = 0.7f, d = 0.3f;
            // OFF uses a random spacing from 3.6 to 5.8 m and random column sizes; other biomes
            // use ShaftBand and 0.7 by 0.3 m.
            float band = eggs ? ctx.Range(3.6f, 5.8f) : ShaftBand;
            List<Vector3> reserved = new List<Vector3>();
            foreach (Slot fire in spec.FireExits) reserved.Add(SlotPoint(spec, fire));
            foreach (Slot vent in spec.Vents) reserved.Add(SlotPoint(spec, vent));
            if (spec.MainEntrance) reserved.Add(SlotPoint(spec, new Slot(Side.South, 0f)));

            foreach (Side side in new[] { Side.North, Side.South, Side.East, Side.West })
            {
                float half = SideLength(spec, side) / 2f;
                Vector3 out_ = -Outward(side), along = Along(side);
                Vector3 face = FaceCenter(spec, side);
                for (float t = -half + 1.2f; t <= half - 1.2f; t += band)
                {
                    bool atDoor = false;
                    foreach (Slot door in spec.Doors)
                        if (door.Side == side && Mathf.Abs(door.Offset - t) < StairWidth) atDoor = true;
                    Vector3 a = face + along * t + out_ * Inset;
                    foreach (Vector3 rp in reserved)
                        if ((new Vector3(rp.x, 0, rp.z) - a).magnitude < DbLedgeD) atDoor = true;
                    if (atDoor) continue;

                    if (eggs)
                    {
                        // Sizes are rolled only after the door checks pass, but before the
                        // walkable check, so a column rejected there still consumes its rolls.
                        w = ctx.Range(0.35f, 1.1f);
                        d = ctx.Range(0.16f, 0.4f);
                    }
                    Vector3 center = a + out_ * (d / 2f) + Vector3.up * (ctx.H / 2f);
                    Vector3 size = Abs(along * w) + Vector3.up * ctx.H + Abs(out_ * d);
                    Rect footprint = FlatRect(center, size);
                    if (!ctx.Grid.IsWalkable(footprint)) continue;

                    ctx.Mesh(ctx.WallKey).BoxSides(center, size, ctx.WallV);
                    if (eggs)
                    {
                        // office plinths carry a skirting ring at the floor
                        string trimKey = ctx.Chance(0.3f) ? ctx.WallKey : ctx.Biome.TrimKey;
                        // The ring is 0.024 m wider and 0.012 m deeper, shifted 0.006 m into the
                        // room. Its back stays flush with the wall while it stands 0.012 m proud
                        // in front and 0.012 m on each side.
                        ctx.Mesh(trimKey).BoxSides(new Vector3(center.x, 0.065f, center.z) + out_ * 0.006f, Abs(along * (w + 0.024f)) + Vector3.up * 0.13f + Abs(out_ * (d + 0.012f)), 1f);
                    }
                    ctx.Collider(center, size);
                    ctx.Grid.Mark(footprint, Cell.Blocked);
                }
            }
        }

        /// <summary>
        /// An explicit CeilingUvScale wins. Otherwise the scale is twice CeilingTile (0.6 gives
        /// 1.2), and it falls back to 1.2 when neither is positive.
        /// </summary>
        internal static float CeilUv(BiomeDef b) => b.CeilingUvScale > 0 ? b.CeilingUvScale
            : b.CeilingTile > 0 ? 2.0f * b.CeilingTile : 1.2f;
    }
}
