/*
 * Builds a home-style tile with a sunken living room, plus two geometry helpers for this partial
 * TileFactory class. BuildHomeSunkenTile makes a single pass over the shared TileBuildContext. It
 * appends geometry to per-material MeshBuilders fetched from ctx.Mesh by key, and adds colliders,
 * child objects and no-panel zones to ctx as it goes. Some values are shared between calls:
 * descendSeed is threaded by ref through the perimeter walls, and streetWallLength feeds both east
 * walls and the lower east baseboard. HomeStairDressing decorates a stair run described by (z,
 * floor height) profile points and flight tuples with skirts, soffit trim and handrails.
 * ArchedSupport builds a straight wall between two points, pierced by semicircular arches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Dressing for the home stairs: trim skirts along the cut edges and the stair flights,
        /// soffit trim under the ceiling, and a wooden handrail with brass brackets on each side.
        /// </summary>
        // prof: (z, floor height) points along the stair run.
        // flights: (zStart, startStep, stepCount) of the visible steps.
        static void HomeStairDressing(TileBuildContext ctx, List<Vector2> prof, List<(float, int, int)> flights,
            float hw, float drop, float rise, float tread, float zTop, float zs, float ze, float hd, Func<float, float> ceilAt)
        {
            // xi is the inner wall face; every skirt, soffit strip and bracket below sits at ±xi
            // or a small offset inside it, mirrored by side = -1 and 1.
            float xi = hw - Inset;
            // Wood is used for the rail and its end returns, the biome trim key for skirts and
            // soffit trim, and brass for the brackets.
            var T = ctx.Mesh("furn_wood");
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            var E = ctx.Mesh("home_brass");
            // Narrow-edged box rim around one planar cutout segment.
            void FlatSkirt(float za, float zb, float bg)
            {
                // Each side gets a 0.135-tall board face 0.02 inside the wall, facing into the
                // stair (normal -side), and a 0.02-wide top cap back to the wall face.
                foreach (float side in new[] { -1f, 1f })
                {
                    float px = side * (xi - 0.02f);
                    trim.Quad(new Vector3(px, bg, za), new Vector3(px, bg + 0.135f, za),
                              new Vector3(px, bg + 0.135f, zb), new Vector3(px, bg, zb), new Vector3(-side, 0, 0),
                              Vector2.zero, new Vector2(0, 0.1f), new Vector2(1, 0.1f), new Vector2(1, 0));
                    trim.Quad(new Vector3(px, bg + 0.135f, za), new Vector3(side * xi, bg + 0.135f, za),
                              new Vector3(side * xi, bg + 0.135f, zb), new Vector3(px, bg + 0.135f, zb), Vector3.up,
                              Vector2.zero, new Vector2(0, 0.02f), new Vector2(1, 0.02f), new Vector2(1, 0));
                }
            }
            // Flat segments come as point pairs. Starting at index 2 and stepping by 2 skips the
            // first pair and stops before the last point: with 8 points it skirts pairs (2,3) and
            // (4,5), at the floor height of each pair's first point.
            for (int i = 2; i + 1 < prof.Count - 1; i += 2) FlatSkirt(prof[i].x, prof[i + 1].x, prof[i].y);
            // The bottom landing skirt runs from ze to 0.02 short of the far inset wall at -drop.
            // The top one runs from 0.02 past the inset at zTop to zs at floor height 0.
            FlatSkirt(ze, hd - Inset - 0.02f, -drop); FlatSkirt(zTop + Inset + 0.02f, zs, 0f);
            foreach (var f in flights)
            {
                float z0 = f.Item1; int s0 = f.Item2, n = f.Item3;
                // Each step drops rise and advances tread. For example, s0=2, n=3, rise=0.18,
                // tread=0.28 gives yTop=-0.36 at z0 and yBot=-0.9 at z0+0.84.
                float taTop = z0, taBot = z0 + n * tread, yTop = -s0 * rise, yBot = -(s0 + n) * rise;
                foreach (float side in new[] { -1f, 1f })
                {
                    float px = side * (xi - 0.02f); var nrm = new Vector3(-side, 0, 0);
                    // The sloped skirt spans from 0.34 below to 0.135 above the step line at both
                    // ends, so its top edge stays level with the flat skirts' 0.135 height.
                    trim.Quad(new Vector3(px, yTop - 0.34f, taTop), new Vector3(px, yTop + 0.135f, taTop),
                              new Vector3(px, yBot + 0.135f, taBot), new Vector3(px, yBot - 0.34f, taBot), nrm,
                              Vector2.zero, new Vector2(0, 0.1f), new Vector2(1, 0.1f), new Vector2(1, 0));
                    trim.Quad(new Vector3(px, yTop + 0.135f, taTop), new Vector3(side * xi, yTop + 0.135f, taTop),
                              new Vector3(side * xi, yBot + 0.135f, taBot), new Vector3(px, yBot + 0.135f, taBot), Vector3.up,
                              Vector2.zero, new Vector2(0, 0.02f), new Vector2(1, 0.02f), new Vector2(1, 0));
                }
            }
            // Soffit trim follows each non-vertical profile segment. ceilAt maps a floor height to
            // the ceiling above it, so the trim tracks the ceiling as the floor descends.
            for (int k = 1; k < prof.Count; k++)
            {
                float za = prof[k - 1].x, zb = prof[k].x;
                if (zb - za < 0.01f) continue; // vertical step
                float ca = ceilAt(prof[k - 1].y), cb = ceilAt(prof[k].y);
                foreach (float side in new[] { -1f, 1f })
                {
                    float x = side * xi, x2 = side * (xi - 0.07f);
                    // This is a bevel from 0.11 below the ceiling at the wall face to the ceiling
                    // 0.07 further in, with its normal tilted down and inward. The thin tube beads
                    // its lower edge just inside the wall.
                    trim.Quad(new Vector3(x, ca - 0.11f, za), new Vector3(x2, ca, za),
                              new Vector3(x2, cb, zb), new Vector3(x, cb - 0.11f, zb), new Vector3(-side, -1, 0).normalized,
                              Vector2.zero, new Vector2(0, 0.1f), new Vector2(1, 0.1f), new Vector2(1, 0));
                    trim.Tube(new Vector3(x - side * 0.006f, ca - 0.11f, za), new Vector3(x - side * 0.006f, cb - 0.11f, zb), 0.009f, 6, true);
                }
            }
            // Handrail on each side following the steps, with brass brackets along it.
            foreach (float side in new[] { -1f, 1f })
            {
                // The rail runs 0.1 inside the wall, 1.0 above the floor beneath it. It starts 0.4
                // before zs and ends 0.4 past ze at 1 - drop. In between it passes through every
                // interior profile point inside [zs, ze], with 0.001 tolerance; the first and last
                // points are excluded.
                float px = side * (xi - 0.1f);
                var path = new List<Vector3> { new Vector3(px, 1.0f, zs - 0.4f) };
                for (int i = 1; i < prof.Count - 1; i++)
                    if (prof[i].x >= zs - 0.001f && prof[i].x <= ze + 0.001f)
                        path.Add(new Vector3(px, 1f + prof[i].y, prof[i].x));
                path.Add(new Vector3(px, 1f - drop, ze + 0.4f));
                T.SweepTube(path, 0.035f, 12, true, true);
                // Both rail ends get a return tube straight back to the wall at the same height
                // and z.
                foreach (var esd in new[] { path[0], path[path.Count - 1] }) T.Tube(esd, new Vector3(side * xi, esd.y, esd.z), 0.03f, 10, true);
                for (int i = 1; i < path.Count; i++)
                {
                    var a = path[i - 1]; var b = path[i];
                    // A segment 2.6 ClosetDoorW long gets 3 brackets, at 1/6, 3/6 and 5/6 of its
                    // length; a segment gets at least one. Each bracket sits 0.05 below the rail
                    // centreline.
                    int n = Mathf.Max(1, Mathf.RoundToInt(Vector3.Distance(a, b) / ClosetDoorW));
                    for (int j = 0; j < n; j++)
                    {
                        var p = Vector3.Lerp(a, b, (j + .5f) / n) + Vector3.down * 0.05f;
                        // Each bracket is an arm from the wall plus a stub up to p.y + 0.015. That
                        // is 0.035 below the rail centre, which is the rail's underside for its
                        // 0.035 radius. A 0.03-radius disc against the wall completes it.
                        E.Tube(new Vector3(side * xi, p.y - 0.03f, p.z), new Vector3(p.x, p.y - 0.03f, p.z), 0.009f, 6, true);
                        E.Tube(new Vector3(p.x, p.y - 0.03f, p.z), new Vector3(p.x, p.y + 0.015f, p.z), 0.009f, 6, true);
                        E.Tube(new Vector3(side * (xi - 0.004f), p.y - 0.03f, p.z), new Vector3(side * (xi - 0.012f), p.y - 0.03f, p.z),
                            0.03f, 12, true);
                    }
                }
            }
        }

        /// <summary>
        /// Living room sunk below the surrounding deck, with short stairs down, a raised hip
        /// ceiling, windows in the south wall, baseboards, a couch, AI nodes and scrap spawns.
        /// </summary>
        static void BuildHomeSunkenTile(TileBuildContext ctx)
        {
            var s = ctx.Spec; var b = ctx.Biome;
            // Wall face with outward normal N; the run axis A is up x N.
            WallFace F(Vector3 mp, Vector3 nrm, float len)
            {
                // own = up × N. With N = right, own = (0,0,-1), so O moves to mp + len along z.
                // With N = left, own = (0,0,1) and O stays at mp. Either way the face covers z
                // from mp.z to mp.z + len.
                var own = Vector3.Cross(Vector3.up, nrm);
                return new WallFace { O = own.z < 0 ? mp + Vector3.forward * len : mp, N = nrm, A = own, Len = len, Perimeter = true };
            }
            float H = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;
            float DropM = SkDrop;
            var fl = ctx.Mesh(ctx.FloorKey);
            var ceil = ctx.Mesh(ctx.CeilingKey);
            var wall = ctx.Mesh(ctx.WallKey);
            ctx.WallV = Mathf.Max(ctx.WallV, H + DropM); // the wall texture height also spans the drop
            float wIn = hw - Inset, wZ = hd - Inset;
            // Raised hip ceiling over the room.
            {
                // The hip ridge runs along z at H + 2.4, with half-length wZ - wIn, held at 0.5 or
                // more so it keeps a length when wZ ≤ wIn. For example, wZ=7 and wIn=5 put the
                // ridge from z=-2 to 2.
                float deckW = Mathf.Max(0.5f, wZ - wIn);
                Vector3 sh = new Vector3(0, H + 2.4f, -deckW), nz = new Vector3(0, H + 2.4f, deckW);
                Vector3 fb0 = new Vector3(-wIn, H, -wZ), fb1 = new Vector3(wIn, H, -wZ), fb2 = new Vector3(wIn, H, wZ), fb3 = new Vector3(-wIn, H, wZ);
                // Two trapezoids rise from the east and west base edges to the ridge, and two
                // triangles close the south and north ends.
                CeilingFace(ctx, ceil, new[] { fb1, fb2, nz, sh }); CeilingFace(ctx, ceil, new[] { fb3, fb0, sh, nz });
                CeilingFace(ctx, ceil, new[] { fb0, fb1, sh }); CeilingFace(ctx, ceil, new[] { fb2, fb3, nz });
                // The ceiling collider is a single flat 0.12-thick slab over the whole tile just
                // above H; it does not follow the raised hip.
                ctx.Collider(new Vector3(0, H + 0.06f, 0), new Vector3(s.W, 0.12f, s.D), 0, null);
            }
            // Deck floor on the south and west sides, sunken floor DropM lower in the north-east.
            fl.FlatRect(-hw, -hd, hw, SkLandingZ, 0f, true, 2f);
            fl.FlatRect(-hw, SkLandingZ, SkWalkX, hd, 0f, true, 2f);
            fl.FlatRect(SkWalkX, SkLandingZ, hw, hd, -DropM, true, 2f);
            // Floor colliders carry the biome's floor tag.
            SafeTag(ctx.Collider(new Vector3(0, -0.25f, (-hd + SkLandingZ) / 2), new Vector3(s.W, 0.5f, SkLandingZ + hd), 0, null).gameObject, b.FloorTag);
            SafeTag(ctx.Collider(new Vector3((-hw + SkWalkX) / 2, -0.25f, (SkLandingZ + hd) / 2), new Vector3(SkWalkX + hw, 0.5f, hd - SkLandingZ), 0, null).gameObject, b.FloorTag);
            SafeTag(ctx.Collider(new Vector3((SkWalkX + hw) / 2, -DropM - 0.25f, (SkLandingZ + hd) / 2), new Vector3(hw - SkWalkX, 0.5f, hd - SkLandingZ), 0, null).gameObject, b.FloorTag);
            // Faces of the drop between the deck and the sunken floor.
            wall.Quad(new Vector3(SkWalkX, -DropM, SkLandingZ), new Vector3(SkWalkX, 0, SkLandingZ), new Vector3(hw, 0, SkLandingZ), new Vector3(hw, -DropM, SkLandingZ),
                Vector3.forward, new Vector2(SkWalkX / 2, -DropM / ctx.WallV), new Vector2(SkWalkX / 2, 0), new Vector2(hw / 2, 0), new Vector2(hw / 2, -DropM / ctx.WallV));
            // The +z face at SkLandingZ and the +x face at SkWalkX span -DropM to 0. V runs from
            // -DropM/WallV to 0, so the wall texture continues below the deck line.
            wall.Quad(new Vector3(SkWalkX, -DropM, hd), new Vector3(SkWalkX, 0, hd), new Vector3(SkWalkX, 0, SkLandingZ), new Vector3(SkWalkX, -DropM, SkLandingZ),
                Vector3.right, new Vector2(hd / 2, -DropM / ctx.WallV), new Vector2(hd / 2, 0), new Vector2(SkLandingZ / 2, 0), new Vector2(SkLandingZ / 2, -DropM / ctx.WallV));
            // Outer walls from the deck up; the east wall also gets the street slot.
            int descendSeed = 0;
            // The street slot is capped at 5.1025 and kept DoorW/2 + 0.6 short of wZ.
            float streetWallLength = Mathf.Min(5.1025f, wZ - DoorW / 2 - 0.6f);
            var streetAperture = new List<Slot> { new Slot(Side.East, streetWallLength) };
            // Upper walls span 0 to H and receive only the spec's doors on their own side; the
            // east wall alone gets the street aperture. On the lower pass the east wall receives
            // the same slot in the door-list position.
            foreach (Side side in new[] { Side.North, Side.South, Side.East, Side.West })
                BuildPerimeterWall(ctx, side, ref descendSeed, 0f, H,
                    new List<Slot>(s.Doors.FindAll(d => d.Side == side)), side == Side.East ? streetAperture : null,
                    3.6f - DropM);
            // Lower walls along the sunken floor on the north and east sides.
            foreach (Side side in new[] { Side.North, Side.East })
                BuildPerimeterWall(ctx, side, ref descendSeed, -DropM, DropM,
                    side == Side.East ? streetAperture : new List<Slot>(), null, 0f);
            MarkNaturalSteps(ctx);
            // Two steps from the deck down to the sunken floor.
            float descX = (SkWalkX + wIn) / 2 + 1.2f, descSh = DropM / 3f;
            // The two steps split DropM into three equal risers. With j=1 the step tops out at
            // -2/3·DropM and is 0.8 deep; with j=2 it tops out at -1/3·DropM and is 0.4 deep. Both
            // are 3.2 wide around descX, which sits 1.2 east of the sunken floor's midline.
            for (int j = 1; j <= 2; j++)
            {
                float sy = -DropM + j * descSh, yl = (3 - j) * 0.4f;
                SoftStep(ctx, descX - 1.6f, SkLandingZ, descX + 1.6f, SkLandingZ + yl, -DropM, sy, false, false, false, true);
            }
            // Posts flanking the steps.
            foreach (float stX in new[] { -1f, 1f })
            {
                // The posts stand at descX ± 1.67, just outside the steps' ±1.6. They span -DropM
                // to 0 and run 0.8 north of SkLandingZ, matching the lower step's depth.
                var stP = new Vector3(descX + stX * 1.67f, -DropM / 2, SkLandingZ + 0.4f);
                wall.SolidBox(stP, new Vector3(0.14f, DropM, 0.8f), 0, 1f, true, false);
                ctx.Collider(stP, new Vector3(0.14f, DropM, 0.8f), 0, null);
            }
            // Second short stair at the west edge of the drop.
            for (int j = 1; j <= 2; j++)
            {
                // Here depth runs in x from SkWalkX: 0.72 for the lower step and 0.36 for the
                // upper, across z from SkLandingZ + 0.5 to + 1.7, with the same thirds of DropM.
                float sy = -DropM + j * DropM / 3f, yt = (3 - j) * 0.36f;
                SoftStep(ctx, SkWalkX, SkLandingZ + 0.5f, SkWalkX + yt, SkLandingZ + 1.7f, -DropM, sy, false, true, true, true);
            }
            // Bulkhead along the north wall over the sunken floor, with three fixtures under it.
            {
                float exitX = (SkWalkX + wIn) / 2, exitZ = wZ, exitH = H - 0.45f;
                // wEndZ is the ceiling 1.3 in from the north wall plus 0.1. The 1.3-deep slab
                // spans from H - 0.45 up to that height.
                float wEndZ = CeilingAt(ctx, exitX, exitZ - 1.3f) + 0.1f;
                var climbSlab = new Vector3(exitX, (exitH + wEndZ) / 2, exitZ - 1.3f / 2);
                wall.SolidBox(climbSlab, new Vector3(wIn - SkWalkX, wEndZ - exitH, 1.3f), 0, 2f, false, true);
                // The fixtures go at exitX - 2.6, exitX and exitX + StairWidth, 0.55 off the wall.
                // Each also reserves a 1×1 no-panel zone.
                foreach (float cdx in new[] { -2.6f, 0, StairWidth })
                {
                    StairFixture(ctx, exitX + cdx, exitZ - 0.55f, exitH, false, false, false, "");
                    ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(exitX + cdx, exitZ - 0.55f, 1f, 1f));
                }
                // This scans every transform under Root, including inactive ones, for anchors
                // whose name holds exitZ - 0.55 in tenths (6.4 gives LightAnchor_S64), and appends
                // _dz. Matching anchors at any x are renamed.
                foreach (var lz in ctx.Root.GetComponentsInChildren<Transform>(true))
                    if (lz.name == "LightAnchor_S" + Mathf.RoundToInt((exitZ - 0.55f) * 10)) lz.name += "_dz";
                // Posts from the sunken floor up to the ceiling.
                foreach (var bd in new[] { (SkWalkX, SkLandingZ, -DropM), (wIn - 0.07f, SkLandingZ, -DropM), (SkWalkX, 2.5f, -DropM), (SkWalkX, wZ - 0.07f, -DropM) })
                {
                    // Each post runs from the sunken floor to 0.05 above the ceiling at its own x,
                    // z, so posts under the sloped hip differ in height.
                    float by = CeilingAt(ctx, bd.Item1, bd.Item2) + 0.05f;
                    wall.SolidBox(new Vector3(bd.Item1, (bd.Item3 + by) / 2, bd.Item2), new Vector3(0.14f, by - bd.Item3, 0.14f), 0, 2f, false, false);
                    ctx.Collider(new Vector3(bd.Item1, (bd.Item3 + by) / 2, bd.Item2), new Vector3(0.14f, by - bd.Item3, 0.14f), 0, null);
                }
                foreach (float wz in new[] { -1.4f, StairWidth }) // two windows in the south wall
                {
                    // wz is used as the x position here. Each window spans y 0.45 to 3.3 on the
                    // south inset wall, and its collider is shifted 0.07 inward so its 0.14 depth
                    // starts at the wall face.
                    var bcPg = ctx.Child("VanillaClone|BedroomWindow|wall", new Vector3(wz, 1.875f, -wZ), null, null); bcPg.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up); bcPg.transform.localScale = new Vector3(1.45f, 2.85f, 0.14f);
                    ctx.Collider(new Vector3(wz, 1.875f, -wZ + 0.07f), new Vector3(1.45f, 2.85f, 0.14f), 0, null);
                }
                // The trim box covers x -1.2 to 2.4 and y 0.08 to 0.32 against the south wall. The
                // DoorW-wide black strip sits at y 0.27, just in front of the box's face.
                ctx.Mesh(b.TrimKey).SolidBox(new Vector3(0.6f, 0.2f, -wZ + 0.07f), new Vector3(3.6f, 0.24f, 0.12f), 0, 1f, true, false);
                ctx.Mesh("furn_metal_black").SolidBox(new Vector3(0.6f, 0.27f, -wZ + 0.132f), new Vector3(DoorW, 0.05f, 0.005f), 0, 1f, true, false);
                // bh and bt match the stair skirts' 0.135 height and 0.02 thickness.
                float bh = 0.135f, bt = 0.02f, gap = 1.7f;
                var doorAt = new List<(Side s, float o)>();
                foreach (var d in s.Doors) doorAt.Add((d.Side, d.Offset));
                // Baseboards along every edge of the deck and the sunken floor.
                AddPocketCap(new Vector3(-wIn, 0, -wZ), new Vector3(-wIn, 0, wZ), Vector3.right, 0, Side.West, null, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(-wIn, 0, -wZ), new Vector3(wIn, 0, -wZ), Vector3.forward, 0, Side.South, null, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(wIn, 0, -wZ), new Vector3(wIn, 0, SkLandingZ), Vector3.left, 0, Side.East, null, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(-wIn, 0, wZ), new Vector3(SkWalkX, 0, wZ), Vector3.back, 0, Side.North, null, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(SkWalkX, 0, wZ), new Vector3(wIn, 0, wZ), Vector3.back, -DropM, null, null, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(wIn, 0, SkLandingZ), new Vector3(wIn, 0, wZ), Vector3.left, -DropM, Side.East, new List<(Side s, float o)> { (Side.East, streetWallLength) }, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(SkWalkX, 0, SkLandingZ), new Vector3(wIn, 0, SkLandingZ), Vector3.forward, -DropM, null, null, ctx, bh, bt, gap, doorAt);
                AddPocketCap(new Vector3(SkWalkX, 0, SkLandingZ), new Vector3(SkWalkX, 0, wZ), Vector3.right, -DropM, null, null, ctx, bh, bt, gap, doorAt);
                PlaceDecor(ctx, 0.6f, -6.5f);
                PlaceDecor(ctx, -5.5f, 4f);
                PlaceDecor(ctx, 5.5f, 4f);
                // Couch against the east wall of the sunken floor.
                var seat = HomeSeating.Couch(ctx, 2.3f, 3);
                if (seat != null && !seat.IsEmpty)
                    FurnitureFactory.PlaceFixed(ctx, seat, new Vector2(wIn - 0.55f, 1.5f), 270f, -DropM, true);
                // Wall plan for the deck walls beside the drop.
                var sunkenPocket = new WallPlan { H = H - 0.3f };
                // The deck west face covers z from SkLandingZ + 0.5 to wZ - 0.1; the deck east
                // face covers -wZ + 0.3 to SkLandingZ - 0.3. The plan height is H - 0.3.
                sunkenPocket.Faces.Add(F(new Vector3(-wIn, 0, SkLandingZ + 0.5f), Vector3.right, wZ - SkLandingZ - 0.6f)); // deck west
                sunkenPocket.Faces.Add(F(new Vector3(wIn, 0, -wZ + 0.3f), Vector3.left, SkLandingZ + wZ - 0.6f)); // deck east
                foreach (var d in s.Doors) // keep the door openings clear
                    foreach (var f in sunkenPocket.Faces)
                    {
                        // Only west and east doors map onto the deck walls. The others become
                        // (999,0,999), which the plane-distance test below rejects.
                        Vector3 dP = d.Side == Side.West ? new Vector3(-wIn, 0, d.Offset) : d.Side == Side.East ? new Vector3(wIn, 0, d.Offset) : new Vector3(999, 0, 999);
                        // dac is the door's distance along the face's run from O. On the deck east
                        // face (O at z = -wZ + 0.3, A = +z), a door at offset 0 gives wZ - 0.3.
                        float dac = Vector3.Dot(dP - f.O, f.A);
                        // A door within 0.3 of the face's plane claims DoorW/2 + 0.3 on each side
                        // of its centre, over the full height 0 to H.
                        if (Mathf.Abs(Vector3.Dot(dP - f.O, f.N)) < 0.3f) sunkenPocket.ClaimWall(f, dac - DoorW / 2 - 0.3f, dac + DoorW / 2 + 0.3f, 0, H);
                    }
                FeatureFactory.ApplySunkenRoom(ctx, sunkenPocket);
                // One AI node on the sunken floor, one on the west deck and one on the south deck.
                foreach (int aiSlot in new[] { 0, 1, 2 })
                    for (int att = 0; att < 20; att++)
                    {
                        float px, pz;
                        // Slot 0 samples the sunken floor 1.5 in from its edges. Slot 1 samples
                        // the west deck, x up to SkWalkX - 1 over the full depth. Slot 2 samples
                        // the south band up to SkLandingZ - 1.
                        if (aiSlot == 0)  { px = Rand(ctx, SkWalkX + 1.5f, hw - 1.5f); pz = Rand(ctx, SkLandingZ + 1.5f, hd - 1.5f); }
                        else if (aiSlot == 1) { px = Rand(ctx, -hw + 1f, SkWalkX - 1f); pz = Rand(ctx, -hd + 1.5f, hd - 1.5f); }
                        else { px = Rand(ctx, -hw + 1.5f, hw - 1.5f); pz = Rand(ctx, -hd + 1f, SkLandingZ - 1f); }
                        // This rejects the couch area: within 1.8 of the east inset wall and
                        // within 1.8 of z = 1.5.
                        if (aiSlot == 0 && px > wIn - 1.8f && Mathf.Abs(pz - 1.5f) < 1.8f) continue;
                        // Deck samples within FloodSlab of the sunken corner are rejected.
                        if (aiSlot != 0 && px > SkWalkX - FloodSlab && pz > SkLandingZ - FloodSlab) continue;
                        if (px < -hw + 0.5f || px > hw - 0.5f || pz < -hd + 0.5f || pz > hd - 0.5f) continue;
                        // The first accepted candidate is placed 0.3 above its floor and ends the
                        // tries; if all 20 tries fail, that slot gets no node.
                        AiNode(ctx, new Vector3(px, (aiSlot == 0 ? -DropM : 0) + 0.3f, pz)); break;
                    }
                int scrapSlot = 0;
                // Two spawns sit on the sunken floor and two on the deck. They are numbered 0 to 3
                // in their names and lifted 0.2.
                foreach (Vector3 sp in new[] { new Vector3(1.5f, -DropM, 3), new Vector3(4.5f, -DropM, 6.5f), new Vector3(-5.5f, 0, 6), new Vector3(-4, 0, -7) })
                    ctx.Child("ScrapSpawn_" + scrapSlot++ + "_General", sp + Vector3.up * 0.2f, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;
                Plugin.Log.LogWarning("[HomeSunken] " + ctx.Root.name + ": sunken living room built.");
            }
        }


        /// <summary>Wall from a to b with 'count' round-arched openings (chosen from the length when count is 0 or less):
        /// solid slabs between the openings, each arch soffit in 14 strips with its own collider, and trim along the arch edges.</summary>
        static void ArchedSupport(TileBuildContext ctx, MeshBuilder wall, MeshBuilder trim,
            Vector3 a, Vector3 b, Vector3 side, float th, float bottom, float top, int count)
        {
            // d becomes the unit run direction; P measures t along it from a.
            var d = b - a; float len = d.magnitude; d /= len;
            // For a run along +z, atan2 gives 90°, so ang = -90, which turns local X onto +z.
            float ang = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg; // local X onto the run
            float w = th / 2, vv = ctx.WallV, ou = 0;
            float rise = top - bottom;
            // The length test is (len - 1.5)/2 ≥ DbLedgeD for two openings; otherwise there is
            // one.
            if (count <= 0) count = (len - 1.5f) / 2f >= DbLedgeD ? 2 : 1; // long runs get two openings
            // span is capped at 2.8 and otherwise leaves at least 0.5 for each of the count + 1
            // piers. For len 8 and count 2: (8 - 1.5)/2 = 3.25 → 2.8, and gap = (8 - 5.6)/3 = 0.8.
            float span = Mathf.Min(2.8f, (len - (count + 1) * 0.5f) / count);
            float r = span / 2;
            // spring is the straight jamb height under the semicircle. The crown at bottom +
            // spring + r stays 0.25 under top unless spring hits 2.7. For example, r 1.4 and rise
            // 4 give spring 2.35 and a crown 3.75 up.
            float spring = Mathf.Min(rise - r - 0.25f, 2.7f);
            Vector3 P(float t) => a + d * t;
            float gap = (len - count * span) / (count + 1);
            float t0 = 0;
            // The loop alternates pier and opening: count + 1 piers of width gap and count
            // openings. The break after the last pier stops at b.
            for (int c = 0; c <= count; c++)
            {
                Geo.Slab(ctx, wall, P(t0), P(t0 + gap), th, bottom, top, top, true, vv, ou); // solid wall between (and around) openings
                t0 += gap;
                if (c == count) break;
                float o0 = t0, p0 = t0 + span;
                float cu = (o0 + p0) / 2;
                // Y traces a semicircle of radius r about cu; Max(0, …) keeps the root's argument
                // non-negative at the ends.
                float Y(float u) => bottom + spring + Mathf.Sqrt(Mathf.Max(0, r * r - (u - cu) * (u - cu)));
                int steps = 14;
                for (int j = 0; j < steps; j++)
                {
                    float pa = Mathf.Lerp(o0, p0, j / (float)steps), pb = Mathf.Lerp(o0, p0, (j + 1f) / steps);
                    float ya = Y(pa), yb = Y(pb);
                    // Each strip fills from the curve up to top on both faces; the -side panel
                    // lists its ends reversed so it faces outward the other way.
                    Geo.Panel(wall, P(pa) + side * w, P(pb) + side * w, ya, top, yb, top, side, vv, ou); // arch faces on both sides
                    Geo.Panel(wall, P(pb) - side * w, P(pa) - side * w, yb, top, ya, top, -side, vv, ou);
                    Vector3 qa = P(pa) + Vector3.up * ya, qb = P(pb) + Vector3.up * yb;
                    // The soffit quad faces down across the thickness, with u = t/2 along the run
                    // and v across th.
                    wall.Quad(qa - side * w, qa + side * w, qb + side * w, qb - side * w, Vector3.down,
                        new Vector2(pa / 2, 0), new Vector2(pa / 2, th), new Vector2(pb / 2, th), new Vector2(pb / 2, 0));
                    float my = Mathf.Min(ya, yb);
                    // The collider reaches down to the lower of the strip's two curve heights, is
                    // th thick, and is yawed by ang.
                    ctx.Collider(P((pa + pb) / 2) + Vector3.up * ((my + top) / 2), new Vector3(pb - pa, top - my, th), ang, null);
                    if (!FeatureFactory.NoTrim(ctx)) foreach (float sd in new[] { 1f, -1f })
                    {
                        var off = side * sd * (w + 0.012f);
                        // A 0.09-tall trim ribbon follows the curve just outside each face, at w +
                        // 0.012.
                        trim.Quad(qa + off, qa + off + Vector3.up * 0.09f, qb + off + Vector3.up * 0.09f, qb + off, side * sd, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                    }
                }
                if (!FeatureFactory.NoTrim(ctx)) // trim blocks at the arch springing
                    foreach (float sd in new[] { 1f, -1f }) foreach (float at in new[] { o0 - 0.045f, p0 + 0.045f })
                    {
                        // Jamb blocks sit 0.045 outside each opening edge on both faces. They are
                        // 0.09 wide and 0.024 thick, rising from bottom to 0.02 above the
                        // springing.
                        trim.SolidBox(P(at) + side * sd * (w + 0.012f) + Vector3.up * (bottom + (spring + 0.02f) / 2),
                            new Vector3(0.09f, spring + 0.02f, 0.024f), ang, 1, true, false);
                    }
                // The next pier starts at the opening's far edge.
                t0 = p0;
            }
        }
    }
}
