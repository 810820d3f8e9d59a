/*
 * Adds room-shape variation and small dressing pieces to level tiles, choosing positions with
 * ctx.Range, ctx.RangeInt and ctx.Chance. A candidate rectangle is kept only after it clears
 * doorways, partitions, interior geometry, slots or the occupancy grid. Dressing routines build a
 * named group with meshes and colliders and leave it inactive. Shape routines (notch, jog,
 * pillars) only append a centre-and-size Vector4 to Spec.Blocks. Successful pieces also update
 * state shared through ctx: grid cells, NoPanelZones, Soffits, SpotPlatforms and Partitions.
 * Level0Shape runs chamfers, notch, jog and pillars in that order, and StageEdge fills staged
 * doorways and then cuts baseboard runs around those openings.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    static partial class TileFactory
    {
        // ==================== Dressing micro-variety ====================

        // Dropped ceiling band along one wall.
        static bool SoffitSpot(TileBuildContext ctx, int side)
        {
            float half = SideLen(ctx, side);
            float depth = ctx.Range(MaxZoneReach, DbLedgeD);
            float h = ctx.H;
            // Drop is capped at 0.85 and otherwise set so the underside lands at 3.72: h = 4.0
            // gives drop 0.28 and y 3.72, while h = 5.0 hits the cap and gives y 4.15.
            float drop = Mathf.Min(0.85f, h - 3.6f - 0.12f);
            float y = h - drop;
            // A non-positive drop means the ceiling is at or below 3.72, so there is no room for
            // the band.
            if (drop <= 0f || y < 3.6999998f) return false;
            float x0 = -half, x1 = half;
            Rect band = SideBand(ctx, side, depth, x0, x1);
            // A full-length band that hits interior geometry is retried only on planned tiles. The
            // retries use shorter segments, up to 12 times, and also require 0.3 of
            // clearance around the band.
            if (!InteriorClear(ctx, band))
            {
                if (!ctx.Spec.Tags.Contains("planned")) return false;
                bool found = false;
                for (int tries = 0; tries < 12 && !found; tries++)
                {
                    // Each retry rolls a new segment length, clamped so it never exceeds the full
                    // side length 2 * half.
                    float len = Mathf.Min(ctx.Range(GateH, 8f), 2f * half);
                    // The start is rolled so that x0 + len stays at or before half.
                    x0 = ctx.Range(-half, half - len);
                    x1 = x0 + len;
                    band = SideBand(ctx, side, depth, x0, x1);
                    found = InteriorClear(ctx, Grow(band, 0.3f));
                }
                // The x0 and x1 of the first clear segment carry on into the wall mesh below.
                if (!found) return false;
            }
            // The band is recorded together with its underside height y.
            ctx.Soffits.Add((band, y));
            GameObject group = SpotGroup(ctx, SoffitSpotName);
            var wall = new MeshBuilder();
            var ceil = new MeshBuilder();
            // Sides 0 to 3 map to back, forward, left and right; any other value falls through to
            // right.
            Vector3 normal = side == 0 ? Vector3.back
                           : side == 1 ? Vector3.forward
                           : side == 2 ? Vector3.left
                                       : Vector3.right;
            // The wall face is placed on the band edge that matches the normal, e.g. yMin for side
            // 0, whose face points along -z.
            Vector3 origin = side == 0 ? new Vector3(0f, 0f, band.yMin)
                           : side == 1 ? new Vector3(0f, 0f, band.yMax)
                           : side == 2 ? new Vector3(band.xMin, 0f, 0f)
                                       : new Vector3(band.xMax, 0f, 0f);
            // The vertical face spans x0 to x1 sideways and runs from the band underside y up to
            // the ceiling h.
            wall.WallRect(origin, normal, x0, x1, y, h, 0f, 2f, ctx.WallV, 0f);
            ceil.FlatRect(band.xMin, band.yMin, band.xMax, band.yMax, y, false, CeilUv(ctx.Biome));
            CloseBand(wall, band, y, h, normal, ctx.WallV);
            SpotMesh(ctx, group, ctx.WallKey, wall);
            SpotMesh(ctx, group, ctx.CeilingKey, ceil);
            // Panels are kept 0.3 clear of the band on every side.
            ctx.NoPanelZones.Add(Grow(band, 0.3f));
            group.SetActive(false);
            return true;
        }

        // Raised deck along one wall with a half-height step in front.
        static bool DaisSpot(TileBuildContext ctx, int side)
        {
            float half = SideLen(ctx, side);
            // All placement tests use the full footprint, which is the deck plus the step strip.
            float depth = ctx.Range(2.4f, DoorW);
            float rise = FloodSlab;
            float step = 0.55f;
            Rect deck = SideBand(ctx, side, depth, -half, half);
            Rect full = SideBand(ctx, side, depth + step, -half, half);
            if (!DoorwaysClear(ctx.Spec, Grow(full, 0.8f)) || !PartitionClear(ctx, Grow(full, 0.3f)) ||
                !InteriorClear(ctx, Grow(full, 0.3f))) return false;
            // The grid must be free under the whole footprint, not only the grown rectangle used
            // for the clearance tests.
            if (!ctx.Grid.IsFree(full)) return false;
            GameObject group = SpotGroup(ctx, DaisSpotName);
            var top = new MeshBuilder();
            var sides = new MeshBuilder();
            // Builds one solid box from the floor up to y: a top face at y, the side faces, and a
            // collider of the same size.
            void Deck(Rect r, float y)
            {
                top.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, y, true, 2f);
                Vector3 c = new Vector3(r.center.x, y / 2f, r.center.y);
                Vector3 size = new Vector3(r.width, y, r.height);
                sides.BoxSides(c, size, 1f);
                SpotCollider(ctx, group, c, size, true);
            }
            Deck(deck, rise);
            // The step strip sits on the deck edge away from the wall, e.g. for side 0 it spans
            // deck.yMin - 0.55 to deck.yMin.
            Rect stepRect = side == 0 ? Rect.MinMaxRect(deck.xMin, deck.yMin - step, deck.xMax, deck.yMin)
                          : side == 1 ? Rect.MinMaxRect(deck.xMin, deck.yMax, deck.xMax, deck.yMax + step)
                          : side == 2 ? Rect.MinMaxRect(deck.xMin - step, deck.yMin, deck.xMin, deck.yMax)
                                      : Rect.MinMaxRect(deck.xMax, deck.yMin, deck.xMax + step, deck.yMax);
            // The step is half the deck rise.
            Deck(stepRect, rise / 2f);
            SpotMesh(ctx, group, ctx.FloorKey, top);
            SpotMesh(ctx, group, ctx.FloorKey, sides);
            // The step area is reserved as well, and the platform covers the whole footprint at
            // deck height rise, including the lower step.
            ctx.Grid.Mark(full, Cell.Reserved);
            ctx.SpotPlatforms.Add(new Platform(full.xMin, full.yMin, full.xMax, full.yMax, rise));
            group.SetActive(false);
            return true;
        }

        // Solid bench block against one wall.
        static bool BenchSpot(TileBuildContext ctx, int side)
        {
            float half = SideLen(ctx, side);
            // The length is clamped to leave 0.6 free at both ends of the side: with half = 2 it
            // can be at most 2.8.
            float len = Mathf.Min(ctx.Range(GateH, 6.5f), 2f * half - 1.2f);
            float depth = 0.9f;
            float seat = PcDrop;
            // Too little room for a 2.5 bench; no retry is made.
            if (len < 2.5f) return false;
            // The start is rolled so the bench lies between -half + 0.6 and half - 0.6.
            float x0 = ctx.Range(-half + 0.6f, half - 0.6f - len);
            Rect band = SideBand(ctx, side, depth, x0, x0 + len);
            if (!DoorwaysClear(ctx.Spec, Grow(band, 0.8f)) || !PartitionClear(ctx, Grow(band, FloodSlab)) ||
                !InteriorClear(ctx, Grow(band, 0.3f))) return false;
            // The grid test and the Blocked mark both use the band grown by Inset, so the same
            // area is checked and then claimed.
            if (!ctx.Grid.IsFree(Grow(band, Inset))) return false;
            GameObject group = SpotGroup(ctx, BenchSpotName);
            var mb = new MeshBuilder();
            Vector3 c = new Vector3(band.center.x, seat / 2f, band.center.y);
            Vector3 size = new Vector3(band.width, seat, band.height);
            mb.BoxSides(c, size, ctx.WallV);
            mb.FlatRect(band.xMin, band.yMin, band.xMax, band.yMax, seat, true, 2f);
            SpotMesh(ctx, group, ctx.WallKey, mb);
            SpotCollider(ctx, group, c, size, false);
            ctx.Grid.Mark(Grow(band, Inset), Cell.Blocked);
            // The platform uses the ungrown band at seat height PcDrop.
            ctx.SpotPlatforms.Add(new Platform(band.xMin, band.yMin, band.xMax, band.yMax, seat));
            group.SetActive(false);
            return true;
        }

        // An office chair hanging upside down from the ceiling.
        static void AddCeilingChair(TileBuildContext ctx)
        {
            TileSpec s = ctx.Spec;
            // Any of these tags rules out a ceiling chair.
            foreach (string t in new[] { "authored", "balcony", "speakerroom", "async", "stairs", "ramp", "tall", "homeentrance", ChasmTag })
                if (s.Tags.Contains(t)) return;
            if (!ctx.Chance(L0PillarChance)) return;
            FurniturePiece p = OfficePieces.Chair(ctx, null)?.Scale(WorldScale);
            // The chair is skipped when the gap left below it, ceiling height minus chair height,
            // would be less than StairWidth.
            if (p == null || p.IsEmpty || ctx.H - p.Height < StairWidth) return;
            // The anchor is kept 1.5 in from each wall.
            float lx = ctx.Range(-ctx.HalfW + 1.5f, ctx.HalfW - 1.5f), lz = ctx.Range(-ctx.HalfD + 1.5f, ctx.HalfD - 1.5f);
            float yaw = ctx.Range(0f, 360f);
            // Matrices apply right to left: the pivot moves to the origin, the chair flips 180
            // degrees about x, turns by a random yaw, and is placed 0.005 under the ceiling.
            Matrix4x4 m = Matrix4x4.TRS(new Vector3(lx, ctx.H - 0.005f, lz),
                              Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(180f, 0f, 0f), Vector3.one) *
                          Matrix4x4.Translate(-p.Pivot);
            GameObject app = FurnitureFactory.GroupMeshes(ctx, CeilingChairName, p, m, false, null);
            // A 2.4 by 2.4 square centred on the anchor is kept free of panels.
            ctx.NoPanelZones.Add(new Rect(lx - 1.2f, lz - 1.2f, 2.4f, 2.4f));
            app.SetActive(false);
        }

        // Corner notch: a block cut out of one corner of the room.
        static bool AddNotch(TileBuildContext ctx)
        {
            TileSpec s = ctx.Spec;
            float eX = ctx.HalfW, eZ = ctx.HalfD;
            for (int tries = 0; tries < 8; tries++)
            {
                // Random signs pick one of the four corners.
                float sx = ctx.Chance(0.5f) ? 1f : -1f, sz = ctx.Chance(0.5f) ? 1f : -1f;
                float nx = ctx.Range(2.4f, Mathf.Min(FloodSlab * s.W, 7f)), nz = ctx.Range(2.4f, Mathf.Min(FloodSlab * s.D, 7f));
                // If either size rolls under 2.4, the whole notch is given up instead of retried.
                if (nx < 2.4f || nz < 2.4f) return false;
                // The rectangle is anchored in the chosen corner: with sx = 1, eX = 5 and nx = 3
                // it spans x from 2 to 5.
                Rect n = Rect.MinMaxRect(sx > 0 ? eX - nx : -eX, sz > 0 ? eZ - nz : -eZ, sx > 0 ? eX : -eX + nx, sz > 0 ? eZ : -eZ + nz);
                // Slots need 2.3 of clearance, doorways 0.3 and partitions FloodSlab.
                if (SlotsClear(s, Grow(n, 2.3000002f)) && DoorwaysClear(s, Grow(n, 0.3f)) &&
                    PartitionClear(ctx, Grow(n, FloodSlab)))
                {
                    // A block is stored as centre x, centre z, width and depth.
                    s.Blocks.Add(new Vector4(n.center.x, n.center.y, n.width, n.height));
                    return true;
                }
            }
            return false;
        }

        // Boxy pillars placed away from the centre, walkways and partitions.
        static void L0Pillars(TileBuildContext ctx, bool planned)
        {
            TileSpec s = ctx.Spec;
            // Rooms under 140 in area get no pillars.
            if (s.W * s.D < 140f)
            {
                return;
            }
            // Planned rooms use FloodSlab as the probability; other rooms use L0PillarChance.
            if (!ctx.Chance(planned ? FloodSlab : L0PillarChance))
            {
                return;
            }
            // One or two pillars are wanted, with 30 attempts in total shared between them.
            int roomTries = ctx.Chance(0.3f) ? 2 : 1;
            // The width is rolled once, so every pillar in the room is the same square size.
            float w = ctx.Range(0.9f, ClosetDoorW);
            for (int c = 0, tries = 0; c < roomTries && tries < 30; tries++)
            {
                float margin = StairWidth;
                // A room too narrow for the StairWidth margin ends the loop at once.
                if (ctx.HalfW - margin < 1f || ctx.HalfD - margin < 1f) break;
                float lx = ctx.Range(-ctx.HalfW + margin, ctx.HalfW - margin), lz = ctx.Range(-ctx.HalfD + margin, ctx.HalfD - margin);
                Vector2 ctr = new Vector2(lx, lz);
                // Pillars stay at least 2.4 from the room centre.
                if (ctr.magnitude < 2.4f) continue;
                if (!OffWalkways(s, ctr, 1.9f)) continue;
                Rect fp = OccupancyGrid.RectFromCenter(lx, lz, w, w);
                if (!PartitionClear(ctx, Grow(fp, ClosetDoorW)) ||
                    (planned && !InteriorClear(ctx, Grow(fp, 1.6f)))) continue;
                s.Blocks.Add(new Vector4(lx, lz, w, w));
                // The count advances only on success; failed attempts use up tries.
                c++;
            }
        }

        // ==================== Jogs & notches ====================
        // Jog: a shallow slab set into part of one wall.
        static bool AddJog(TileBuildContext ctx)
        {
            TileSpec s = ctx.Spec;
            for (int tries = 0; tries < 10; tries++)
            {
                // Edges 0 and 1 lie along the width (s.W); edges 2 and 3 lie along the depth.
                int edge = ctx.RangeInt(0, 4);
                bool sx = edge < 2;
                float len = sx ? s.W : s.D;
                // o is the jog length along the wall and d its depth into the room; each is capped
                // by a fraction of the room size.
                float o = ctx.Range(1.5f, Mathf.Min(4f, len * 0.3f)), d = ctx.Range(1f, Mathf.Min(2.5f, (sx ? s.D : s.W) * HbFrontEndZ));
                // An upper bound below the minimum can yield a short roll, and that ends the
                // method rather than retrying.
                if (o < 1.5f || d < 1f) return false;
                // The centre keeps the jog at least 1.5 from both ends of the wall.
                float c = ctx.Range(-len / 2f + o / 2f + 1.5f, len / 2f - o / 2f - 1.5f);
                // Edge 0 is at +HalfD, 1 at -HalfD, 2 at +HalfW and 3 at -HalfW; with edge 0, c =
                // 1, o = 2, d = 1.5 and HalfD = 4 the jog spans x 0 to 2 and z 2.5 to 4.
                Rect n = edge == 2 ? Rect.MinMaxRect(ctx.HalfW - d, c - o / 2f, ctx.HalfW, c + o / 2f)
                       : edge == 1 ? Rect.MinMaxRect(c - o / 2f, -ctx.HalfD, c + o / 2f, -ctx.HalfD + d)
                       : edge == 0 ? Rect.MinMaxRect(c - o / 2f, ctx.HalfD - d, c + o / 2f, ctx.HalfD)
                       :             Rect.MinMaxRect(-ctx.HalfW, c - o / 2f, -ctx.HalfW + d, c + o / 2f);
                if (SlotsClear(s, Grow(n, 2.3000002f)) && DoorwaysClear(s, Grow(n, 0.3f)) &&
                    PartitionClear(ctx, Grow(n, FloodSlab)))
                {
                    s.Blocks.Add(new Vector4(n.center.x, n.center.y, n.width, n.height));
                    return true;
                }
            }
            return false;
        }

        // ==================== Floor details ====================
        static void AddFloorDetails(TileBuildContext ctx)
        {
            TileSpec s = ctx.Spec;
            foreach (string t in new[] { "authored", "balcony", "speakerroom", "async", "stairs", "ramp", "tall", "homeentrance", ChasmTag, "christmas" })
                if (s.Tags.Contains(t)) return;
            // Paper and chair are rolled independently, so a room can get both, either or neither;
            // halls never get the chair.
            if (ctx.Chance(0.35f)) PaperScatter(ctx);
            if (!s.Tags.Contains("hall") && ctx.Chance(0.3f)) WallChair(ctx);
        }

        // Loose paper: 2–5 sheets on a free patch of floor.
        static void PaperScatter(TileBuildContext ctx)
        {
            for (int tries = 0; tries < 10; tries++)
            {
                float lx = ctx.Range(-ctx.HalfW + 1.2f, ctx.HalfW - 1.2f), lz = ctx.Range(-ctx.HalfD + 1.2f, ctx.HalfD - 1.2f);
                // The patch starts 0.9 below and left of the centre point and is BlastDoorW
                // square.
                Rect widened = new Rect(lx - 0.9f, lz - 0.9f, BlastDoorW, BlastDoorW);
                if (!ctx.Grid.IsFree(widened) || !DoorwaysClear(ctx.Spec, widened) || !PartitionClear(ctx, widened)) continue;
                var mb = new MeshBuilder();
                int num = ctx.RangeInt(2, 6);
                for (int i = 0; i < num; i++)
                    mb.SolidBox(new Vector3(lx + ctx.Range(-0.7f, 0.7f), 0.004f + i * 0.003f, lz + ctx.Range(-0.7f, 0.7f)),
                        new Vector3(0.29f, 0.002f, 0.4f), ctx.Range(0f, 360f), 1f, true, false);
                var app = ctx.Child(PaperScatterName, Vector3.zero);
                SpotMesh(ctx, app, "furn_paper", mb);
                app.SetActive(false);
                // Stops after the first placed scatter; the grid is not marked for paper.
                break;
            }
        }

        // A chair placed against a free stretch of wall.
        static void WallChair(TileBuildContext ctx)
        {
            for (int tries = 0; tries < 10; tries++)
            {
                int side = ctx.RangeInt(0, 4);
                // The chair centre stays at least 1 from each end of the side.
                float half = SideLen(ctx, side), off = ctx.Range(-half + 1f, half - 1f);
                // The footprint is 1.2 wide along the wall and MaxZoneReach deep.
                Rect fp = SideBand(ctx, side, MaxZoneReach, off - 0.6f, off + 0.6f);
                if (!ctx.Grid.IsFree(fp) || !DoorwaysClear(ctx.Spec, Grow(fp, 0.6f)) ||
                    !PartitionClear(ctx, fp) || !InteriorClear(ctx, fp)) continue;
                FurniturePiece p = Level0Pieces.Chair(ctx);
                // A missing or empty chair piece ends every remaining try, not just this one.
                if (p == null || p.IsEmpty) return;
                // The yaw is chosen from the side so the chair faces per wall: 0, 180, 90 or 270
                // degrees.
                float yaw = (side == 0 ? 0f : side == 1 ? 180f : side == 2 ? 90f : 270f);
                // The chair sits 0.55 in from one long edge of the footprint, the edge being
                // chosen per side.
                Vector2 pos = side == 0 ? new Vector2(off, fp.yMax - 0.55f)
                            : side == 1 ? new Vector2(off, fp.yMin + 0.55f)
                            : side == 2 ? new Vector2(fp.xMax - 0.55f, off)
                                        : new Vector2(fp.xMin + 0.55f, off);
                var app = ctx.Child(WallChairName, Vector3.zero);
                FurnitureFactory.PlaceFixedIn(ctx, app, p, pos, yaw, 0f);
                // The footprint is marked Blocked so later grid checks avoid it.
                ctx.Grid.Mark(fp, Cell.Blocked);
                app.SetActive(false);
                break;
            }
        }

        // ==================== Zoned walls ====================
        static bool ZonedWalls(TileBuildContext ctx, float yBase, float wallH)
        {
            string id = ctx.Biome.Id;
            // Only these biome ids use zoned walls.
            if (id != "L0" && id != "L0D" && id != "HOME" && id != "OFF" && id != "PR") return false;
            // Only full-height floor-level walls qualify: base at 0, no set wall height and no
            // floor drop.
            if (!Mathf.Approximately(yBase, 0f) || wallH > 0f || ctx.Spec.Drop > 0f) return false;
            foreach (string t in new[] { "async", "authored", "nodoors", "speakerroom", "syncentrance", "homeentrance", "deliveryship",
                "christmas", ChasmTag, "poolentrance", PrSpiralTag, PrFloodedTag })
                if (ctx.Spec.Tags.Contains(t)) return false;
            return !ctx.Spec.MainEntrance;
        }

        // How far a zone may reach sideways from an opening before meeting a neighbour, an interior wall end or a block.
        static float ZoneReach(TileBuildContext ctx, List<float> openings, int oi, float half,
            Vector3 face, Vector3 right, Vector3 inward)
        {
            float center = openings[oi];
            // Each opening is treated as spanning 1.7 on either side of its centre.
            float lo = center - 1.7f, hi = center + 1.7f;
            // The first and last openings reach to 0.6 short of the wall end. Between two openings
            // each one takes half the free gap less 0.25: openings at 0 and 6 leave a
            // 2.6 gap, so each gets 1.3 minus 0.25.
            float before = oi == 0 ? lo + half - 0.6f : (lo - (openings[oi - 1] + 1.7f)) / 2f - 0.25f;
            float after = oi == openings.Count - 1 ? half - hi - 0.6f : (openings[oi + 1] - 1.7f - hi) / 2f - 0.25f;
            // The reach is also capped at MaxZoneReach.
            float reach = Mathf.Min(MaxZoneReach, Mathf.Min(before, after));
            Vector3 surf = face + inward * Inset;
            // Lat gives a point's sideways offset along the wall; Near is true for points less
            // than dist inward from the inset surface, points behind it included.
            float Lat(Vector3 p) => Vector3.Dot(p - face, right);
            bool Near(Vector3 p, float dist) => Vector3.Dot(p - surf, inward) < dist;
            foreach (InteriorWall w in ctx.Spec.InteriorWalls)
            {
                foreach (Vector2 end in new[] { w.A, w.B })
                {
                    var p = new Vector3(end.x, 0f, end.y);
                    if (Near(p, 0.5f))
                        reach = Mathf.Min(reach, Mathf.Abs(Lat(p) - center) - 1.7f - w.Thickness / 2f - 0.3f);
                }
            }
            foreach (Vector4 b in ctx.Spec.Blocks)
            {
                var p = new Vector3(b.x, 0f, b.y);
                Vector3 halfSize = new Vector3(b.z, 0f, b.w) * 0.5f;
                float latHalf = Mathf.Abs(Vector3.Dot(halfSize, right));
                float depthHalf = Mathf.Abs(Vector3.Dot(halfSize, inward));
                // Blocks whose near face lies within 0.6 of the surface limit reach by their
                // lateral distance less half their width, 1.7 and 0.3.
                if (!(Vector3.Dot(p - surf, inward) - depthHalf > 0.6f))
                    reach = Mathf.Min(reach, Mathf.Abs(Lat(p) - center) - latHalf - 1.7f - 0.3f);
            }
            // Reaches under Inset, negative ones included, collapse to 0.
            return reach < Inset ? 0f : reach;
        }

        // ==================== Level 0 room shapes ====================
        static void Level0Shape(TileBuildContext ctx)
        {
            TileSpec s = ctx.Spec;
            // Planned rooms that are not authored get only pillars, run in planned mode.
            if (s.Tags.Contains("planned") && !s.Tags.Contains("authored")) { L0Pillars(ctx, true); return; }
            foreach (string t in new[] { "hall", "authored", "balcony", "speakerroom", "async", "stairs", "ramp", "tall", "rohnerarch",
                "anomaly", "dividerroom", "planned", "powerline", "homeentrance", "christmas" }) if (s.Tags.Contains(t)) return;
            if (IsDesignedLevel0Room(s)) return;
            if (s.Holes.Count > 0) return;
            float area = s.W * s.D;
            if (area >= 70f && ctx.Chance(0.5f))
            {
                var corners = new System.Collections.Generic.List<Vector2> { new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1) };
                // A Fisher–Yates shuffle puts the four corners in random order.
                for (int i = corners.Count - 1; i > 0; i--) { int j = ctx.RangeInt(0, i + 1); (corners[i], corners[j]) = (corners[j], corners[i]); }
                // Large rooms (area 150 or more) sometimes aim for two chamfers; the loop counts
                // only the AddChamfer calls that succeed.
                int tries = area >= 150f && ctx.Chance(0.3f) ? 2 : 1; int done = 0;
                foreach (Vector2 cd in corners) if (done < tries && AddChamfer(ctx, cd.x, cd.y)) done++;
            }
            // The notch, jog and pillar steps each pass their own area and chance tests.
            if (area >= 100f && ctx.Chance(0.35f)) AddNotch(ctx);
            if (area >= 90f && ctx.Chance(0.3f)) AddJog(ctx);
            L0Pillars(ctx, false);
        }

        // ==================== Connecting fins ====================
        // Short partition stubs running from a wall into the room.
        static void AddWallFins(TileBuildContext ctx)
        {
            TileSpec s = ctx.Spec;
            if (s.W * s.D < 90f || IsDesignedLevel0Room(s) || !ctx.Chance(0.6f)) return;
            foreach (string t in new[] { "hall", "authored", "balcony", "speakerroom", "async", "stairs", "ramp", "tall", "powerline" })
                if (s.Tags.Contains(t)) return;
            // One or two fins are wanted, with 30 attempts shared between them.
            int wanted = ctx.Chance(FloodSlab) ? 2 : 1;
            int done = 0;
            for (int tries = 0; done < wanted && tries < 30; tries++)
            {
                Side edge = (Side)ctx.RangeInt(0, 4);
                // North and South fins stand on walls that run along x, so len is HalfW and across
                // is HalfD.
                bool sx = edge == Side.North || edge == Side.South;
                float len = sx ? ctx.HalfW : ctx.HalfD, across = sx ? ctx.HalfD : ctx.HalfW;
                float lateral = ctx.Range(-len + 1.2f, len - 1.2f);
                // The fin length is rolled between ClosetDoorW and 3, limited by the room depth
                // less StairWidth.
                float room = ctx.Range(ClosetDoorW, Mathf.Min(3f, across - StairWidth));
                if (room < ClosetDoorW) continue;
                bool on = true;
                foreach (var q in new[] { s.Doors, s.FireExits, s.Vents })
                    foreach (Slot p in q) if (p.Side == edge && Mathf.Abs(p.Offset - lateral) < PlanMinCell) on = false;
                if (!on) continue;
                // The fin starts just inside the wall face and runs inward by room; t sets the
                // sign, positive for North and East.
                float wall = across - Inset - 0.02f;
                float wallFar = wall - room;
                float t = edge == Side.North || edge == Side.East ? 1f : -1f;
                var fin = sx ? new InteriorWall(lateral, t * wall, lateral, t * wallFar)
                             : new InteriorWall(t * wall, lateral, t * wallFar, lateral);
                Vector2 mid = new Vector2((fin.A.x + fin.B.x) / 2f, (fin.A.y + fin.B.y) / 2f);
                if (!OffWalkways(s, mid, 1.6f)) continue;
                // The fin's axis-aligned bounds, grown by Inset and then by 1.2, must be clear of
                // existing partitions.
                Rect fr = Rect.MinMaxRect(Mathf.Min(fin.A.x, fin.B.x) - Inset, Mathf.Min(fin.A.y, fin.B.y) - Inset,
                                    Mathf.Max(fin.A.x, fin.B.x) + Inset, Mathf.Max(fin.A.y, fin.B.y) + Inset);
                if (!PartitionClear(ctx, Grow(fr, 1.2f))) continue;
                fin.Height = PartitionHeights[ctx.RangeInt(0, PartitionHeights.Length)];
                fin.Thickness = ctx.Chance(FloodSlab) ? 0.3f : PlanTh;
                // Adding before the build call matters: BuildPartitionSpot is given the fin's
                // index, Count - 1.
                ctx.Partitions.Add(fin);
                BuildPartitionSpot(ctx, fin, ctx.Partitions.Count - 1, 0f);
                done++;
            }
            // The static L0Fins total grows by the number of fins placed.
            if (done > 0) L0Fins += done;
        }

        internal static bool IsDesignedLevel0Room(TileSpec t)
        {
            // Names starting "Rohner" or "Narrow", or exactly "Entrance", count as designed rooms.
            return t.Name.StartsWith("Rohner") || t.Name == "Entrance" || t.Name.StartsWith("Narrow");
        }

        // Fills staged doorways on one edge and runs baseboard trim along matching platforms, skipping the doorway gaps.
        internal static void StageEdge(TileBuildContext ctx, Side side, float sh, List<Slot> stage)
        {
            TileSpec s = ctx.Spec;
            Vector3 face = FaceCenter(s, side);
            Vector3 inward = -Outward(side);
            Vector3 right = Right(side);
            Vector3 surf = face + inward * Inset;
            var gaps = new List<Vector2>();
            foreach (Slot slot in stage)
            {
                // The slot offset is projected onto the right vector, giving a signed lateral
                // position on this edge.
                float lat = Vector3.Dot(Along(side) * slot.Offset, right);
                gaps.Add(new Vector2(lat - 1.7f, lat + 1.7f));
                // The filler box is DoorW wide, sh tall and 0.104 deep, centred 0.05 inside the
                // face, with a collider of the same size.
                Vector3 c = face + inward * 0.05f + right * lat + Vector3.up * (sh / 2f);
                Vector3 size = Abs(right * DoorW) + Vector3.up * sh + Abs(inward * 0.104f);
                ctx.Mesh(ctx.Biome.FloorKey).SolidBox(c, size, 0f, FloorUv(ctx), true, true);
                ctx.Collider(c, size, 0f, null);
            }
            // Doorway fillers are still built when baseboards are off; only the trim is skipped.
            if (FeatureFactory.NoBaseboard(ctx)) return;
            string key = PaintedTrim(ctx) ? ctx.WallKey : ctx.Biome.TrimKey;
            float trimH = 0.135f;
            float trimD = 0.02f;
            bool ns = side == Side.North || side == Side.South;
            // The inset surface's position along the wall's normal axis, z for north and south, x
            // for east and west.
            float depthPos = ns ? Vector3.Dot(surf, Vector3.forward) : Vector3.Dot(surf, Vector3.right);
            foreach (Platform p in s.Platforms)
            {
                // Only platforms within 0.05 of the stage height get trim.
                if (Mathf.Abs(p.Height - sh) > 0.05f) continue;
                float d0 = ns ? Mathf.Min(p.Z0, p.Z1) : Mathf.Min(p.X0, p.X1);
                float d1 = ns ? Mathf.Max(p.Z0, p.Z1) : Mathf.Max(p.X0, p.X1);
                // The platform must span the wall surface, with 0.3 of slack on either side.
                if (depthPos < d0 - 0.3f || depthPos > d1 + 0.3f) continue;
                float a0 = ns ? Mathf.Min(p.X0, p.X1) : Mathf.Min(p.Z0, p.Z1);
                float a1 = ns ? Mathf.Max(p.X0, p.X1) : Mathf.Max(p.Z0, p.Z1);
                float l0 = Vector3.Dot(ns ? new Vector3(a0, 0f, 0f) : new Vector3(0f, 0f, a0), right);
                float l1 = Vector3.Dot(ns ? new Vector3(a1, 0f, 0f) : new Vector3(0f, 0f, a1), right);
                if (l1 < l0) (l0, l1) = (l1, l0);
                // Runs are clamped to the side length less Inset at both ends.
                float lim = SideLength(s, side) / 2f - Inset;
                l0 = Mathf.Max(l0, -lim);
                l1 = Mathf.Min(l1, lim);
                var runs = new List<Vector2> { new Vector2(l0, l1) };
                // Each gap is cut out of every run: the run [-3, 3] minus the gap [-1.7, 1.7]
                // leaves [-3, -1.7] and [1.7, 3], and a gap that misses a run leaves it whole.
                foreach (Vector2 g in gaps)
                {
                    var next = new List<Vector2>();
                    foreach (Vector2 r in runs)
                    {
                        if (g.x > r.x) next.Add(new Vector2(r.x, Mathf.Min(r.y, g.x)));
                        if (g.y < r.y) next.Add(new Vector2(Mathf.Max(r.x, g.y), r.y));
                    }
                    runs = next;
                }
                foreach (Vector2 r in runs)
                {
                    // Slivers shorter than 0.03 are dropped.
                    if (r.y - r.x < 0.03f) continue;
                    // The trim is 0.135 tall and 0.02 deep, sitting on the platform top against
                    // the surface.
                    Vector3 c = surf + inward * (trimD / 2f) + right * ((r.x + r.y) / 2f) + Vector3.up * (sh + trimH / 2f);
                    ctx.Mesh(key).SolidBox(c, Abs(right * (r.y - r.x)) + Vector3.up * trimH + Abs(inward * trimD), 0f, 1f, true, false);
                }
            }
        }

        // Tags raised or lowered doorways with a "NaturalStep" child.
        internal static void MarkNaturalSteps(TileBuildContext ctx)
        {
            // Inactive doorways are included too.
            foreach (Doorway d in ctx.Root.GetComponentsInChildren<Doorway>(true))
            {
                // Doorways more than 0.05 off the floor get the child once; the Find check stops
                // repeat calls from adding duplicates.
                if (Mathf.Abs(d.transform.localPosition.y) > 0.05f && d.transform.Find("NaturalStep") == null)
                    ctx.Child("NaturalStep", Vector3.zero, d.gameObject, 0);
            }
        }
    }
}
