/*
 * Builds poolroom fixtures into a tile from tag checks and random rolls. The pieces are a warning
 * door on a wall face, a glimpse room, bleachers, a statue plinth, showers, benches, a lifeguard
 * chair, rounded corner and ceiling coves, and the outline of the first pool. The pieces share the
 * context's occupancy grid, meshes and colliders and the wall plan. Grid cells marked Blocked and
 * wall spans claimed through ClaimWall are what later checks (IsWalkable, FindSpan, FrontFree) can
 * see. So a piece placed earlier in a call sequence narrows the room left for the pieces after it.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    // Poolrooms feature methods.
    internal static partial class FeatureFactory
    {
        // A door parallel to the wall with a warning sign above it.
        private static bool WarningDoor(TileBuildContext ctx, WallPlan plan)
        {
            // The frame posts sit at w ± 0.765 and are 0.08 wide, so their outer edges land at
            // ±0.805, matching the 1.61 head bar.
            const float c = 1.71f;       // clear doorway
            // There are up to ten tries, one wall face each; a missing span or a blocked front
            // moves on to the next try.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var f = PickFace(ctx, plan, BeamY0 - 0.15f, false);
                // A null face ends the search at once, even if tries remain.
                if (f == null) return false;
                // d is the start offset of a span c wide along the face; the 0 to 3.23 height band
                // matches the one claimed below.
                if (!FindSpan(ctx, plan, f, c, 0f, 3.23f, Tread, out var d)) continue;
                f.Point(d + c / 2f, 0.6f);
                // The door is only built if the floor area in front of the span is free; otherwise
                // another face is tried.
                if (!FrontFree(ctx, f, d, d + c, 0f, 1.1f)) continue;
                // The span is claimed before any mesh is added, so later wall features cannot
                // overlap the door.
                plan.ClaimWall(f, d, d + c, 0f, 3.23f);
                var w = d + c / 2f;
                var yaw = WallPlan.Yaw(f.A);
                var tcol = ctx.Mesh("pr_door_grey");
                var iron = ctx.Mesh("pr_iron");
                var hardware = ctx.Mesh(MetalKey);
                // s is the offset along the face, q the distance out from it and y the height;
                // every box is turned by the face's yaw.
                void Box(MeshBuilder mb, float s, float q, float y, float wd, float h, float t)
                { mb.SolidBox(f.Point(s, q, y), new Vector3(wd, h, t), yaw); }
                // Each post is 3.13 tall, centred at 1.565, so it stands on the floor; the head
                // bar spans heights 3.05 to 3.13.
                Box(tcol, w - 0.725f - 0.04f, PanelLift, 1.565f, 0.08f, 3.13f, 0.04f);
                Box(tcol, w + 0.725f + 0.04f, PanelLift, 1.565f, 0.08f, 3.13f, 0.04f);
                Box(tcol, w, PanelLift, 3.09f, 1.61f, 0.08f, 0.04f);
                // The leaf runs from the face to 0.044 out and from 0.005 to 3.045 in height.
                Box(tcol, w, 0.022f, 1.525f, 1.44f, 3.04f, 0.044f);
                // A 1.39 wide iron line at mid-height sits at 0.0455, just proud of the leaf's
                // front at 0.044.
                Box(iron, w, 0.0455f, 1.525f, 1.39f, 0.006f, 0.001f);
                var side = Vector3.Cross(Vector3.up, -f.N).normalized;                       // into the room
                // faceSign mirrors the hinge and handle offsets, so their side depends only on the
                // room-facing direction and not on which way the face's A runs.
                var faceSign = Vector3.Dot(side, f.A) > 0f ? 1f : -1f;                       // lateral side of the hinge...
                // The keepers sit at w - faceSign·0.705 and the handle at w + faceSign·0.595, on
                // opposite sides of the leaf.
                foreach (var hy in new[] { 0.35f, 1.525f, 2.7f })
                    Box(iron, w - faceSign * 0.705f, SlabD, hy, 0.025f, 0.11f, PanelLift); // ...keeper at each hinge height
                var fixtureBase = f.Point(w + faceSign * 0.595f, SlabD, 1.05f);              // the handle fixture
                hardware.SolidBox(fixtureBase, new Vector3(0.06f, 0.2f, 0.012f), yaw);
                // The handle is a stem out along the face normal by SlabD, then a lever 0.13 along
                // -side, then a wider short stub 0.05 below the plate centre.
                hardware.Tube(fixtureBase + Vector3.up * 0.04f, fixtureBase + Vector3.up * 0.04f + f.N * SlabD, 0.012f, 8);
                hardware.Tube(fixtureBase + Vector3.up * 0.04f + f.N * SlabD, fixtureBase + Vector3.up * 0.04f + f.N * SlabD - side * 0.13f, 0.011f, 8);
                hardware.Tube(fixtureBase - Vector3.up * 0.05f, fixtureBase - Vector3.up * 0.05f + f.N * 0.008f, 0.014f, 10);
                // The sign is a 0.54 by 0.4 quad centred 2.1 up, just in front of the leaf; its
                // UVs map the whole texture once.
                var sa = f.Point(w, 0.0456f, 2.1f);
                ctx.Mesh("pr_warning").Quad(sa - side * 0.27f - Vector3.up * 0.2f, sa - side * 0.27f + Vector3.up * 0.2f, sa + side * 0.27f + Vector3.up * 0.2f, sa + side * 0.27f - Vector3.up * 0.2f, f.N,
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each tag is checked on its own, so one tile can receive several of these structures,
        /// built in the order glimpse, bleachers, statue.
        /// </summary>
        private static void PoolroomsNewStructure(TileBuildContext ctx, WallPlan plan)
        {
            var m = ctx.Spec.Tags;
            if (m.Contains("glimpse")) GlimpseRoom(ctx, plan);
            if (m.Contains("bleachers")) Bleachers(ctx);
            if (m.Contains("statue")) StatuePlinth(ctx);
        }

        private static void PoolroomsNewDressing(TileBuildContext ctx, WallPlan plan)
        {
            var m = ctx.Spec.Tags;
            if (m.Contains("showers")) Showers(ctx, plan);
            // The wet-floor sign is rolled on every tile, whatever its tags.
            if (ctx.Chance(0.5f)) WetFloorSign.Place(ctx);
            // Lockers come with a bench at z = -1.2 and, with 60% chance, a second bench at z =
            // 1.8; each bench still skips itself if its footprint is taken.
            if (m.Contains("lockers")) { PoolLockers(ctx, plan, ctx.RangeInt(2, 5)); TiledBench(ctx, new Vector3(0f, 0f, -1.2f), ctx.Range(3f, 4.5f), 0); if (ctx.Chance(0.6f)) TiledBench(ctx, new Vector3(0f, 0f, 1.8f), ctx.Range(2.5f, 4f), 0); }
            // Blocks are read as x,y plan centre with z,w sizes, so the vine anchor is on each
            // block's -z face at half its w depth.
            if (m.Contains("colonnade")) foreach (var cl in ctx.Spec.Blocks)
            {
                // vines hanging from a pillar's far side
                if (ctx.Chance(0.35f))
                { var c = new Vector3(cl.x, 0f, cl.y - cl.w / 2f); Vines(ctx, c, Vector3.right, Vector3.back, cl.z, ctx.H - PanelLift, ctx.Range(0.8f, 1.8f)); }
            }
            if (m.Contains("pool"))
            {
                // A lifeguard tag always asks for a chair; a large pool without it gets one half
                // the time.
                if (m.Contains("lifeguard") || (m.Contains("large") && ctx.Chance(0.5f))) LifeguardChair(ctx);
                // With 60% chance a count from RangeInt(2, 4) is drawn; otherwise the loop runs
                // zero times.
                for (int k = ctx.Chance(0.6f) ? ctx.RangeInt(2, 4) : 0; k > 0; k--)
                    WallPiece(ctx, plan, PoolroomsPieces.Lounger(ctx), 0.7f, 90f);
            }
        }

        // Shower heads with pipes and taps along the far wall; the wall band behind them is claimed.
        private static void Showers(TileBuildContext ctx, WallPlan plan)
        {
            // z0 is 0.1 inside the +z wall; the five heads are spaced 2.4 apart across x = -4.8 to
            // 4.8.
            var d = ctx.HalfD;
            var z0 = d - 0.1f;
            var metal = ctx.Mesh(MetalKey);
            foreach (var x in new[] { -4.8f, -2.4f, 0f, 2.4f, 4.8f })
            {
                // curved pipe
                var pipe = new List<Vector3> { new Vector3(x, 1f, z0 - SunPaintingChance), new Vector3(x, 2.05f, z0 - SunPaintingChance) };
                // The bend starts at 2.05 with radius 0.08, so it ends level with the 2.13
                // horizontal run that reaches out to z0 - 0.36.
                pipe.AddRange(MeshBuilder.Bend(new Vector3(x, 2.05f, z0 - SunPaintingChance), Vector3.up, Vector3.back, 0.08f, 6));
                pipe.Add(new Vector3(x, 2.13f, z0 - 0.36f));
                metal.SweepTube(pipe, 0.014f, 8, true, false);
                var n = new Vector3(x, 2.1f, z0 - Tread);                   // shower head
                // The head's tube axis runs along the diagonal (0, PanelLift, PanelLift), so the
                // head is tilted.
                metal.Tube(n + new Vector3(0, PanelLift, PanelLift), n - new Vector3(0, PanelLift, PanelLift), 0.085f, 16);
                ctx.Mesh("furn_metal_black").Disc(n.x, n.z - PanelLift, n.y - 0.021f, 0.07f, 14); // the strainer
                // Each tap is a round body, a short spout and a crossbar 0.08 wide.
                foreach (var tlen in new[] { PoolSurface, 0.18f })          // two taps
                {
                    var t = new Vector3(x + tlen, 1.15f, z0);
                    metal.Tube(t, t + Vector3.back * 0.03f, 0.04f, 12);
                    metal.Tube(t + Vector3.back * 0.03f, t + Vector3.back * 0.07f, 0.012f, 8);
                    metal.Tube(t + Vector3.back * 0.07f + Vector3.left * 0.04f, t + Vector3.back * 0.07f + Vector3.right * 0.04f, 0.008f, 6);
                }
                // The drain and its rim sit on the floor 1 m out from the wall, below each head.
                ctx.Mesh(VoidKey).Disc(x, z0 - 1f, 0.004f, 0.06f, 12, false); // floor drain
                metal.Ring(x, z0 - 1f, DecalLift, 0.06f, 0.08f, 12, false);   // the drain's metal rim
            }
            // Any face whose two ends both lie beyond d - DeckD in z is near the shower wall and
            // is claimed over its full length and height.
            foreach (var w in plan.Faces) if (Mathf.Min(w.Point(0,0,0).z, w.Point(w.Len,0,0).z) > d - DeckD) plan.ClaimWall(w, 0f, w.Len, 0f, ctx.H);
            TiledBench(ctx, new Vector3(0f, 0f, -1.5f), ctx.Range(3f, 4.5f), 0);
        }

        // A tiled block bench with a coping line on top; skipped if its footprint isn't free.
        private static void TiledBench(TileBuildContext ctx, Vector3 c, float len, float yaw)
        {
            // The bench is len long and 0.45 high and deep; its centre is raised 0.225 so the
            // bottom rests on the floor.
            var s = new Vector3(len, 0.45f, 0.45f);
            var ctr = c + Vector3.up * 0.225f;
            var q = Quaternion.Euler(0f, yaw, 0f);
            // The footprint extents swap with the yaw: for yaw 0 and len 4 they are 4.45 along x
            // and 0.45 along z, and for yaw 90 they are the other way round.
            var ex = Mathf.Abs((q * Vector3.right).x) * len + 0.45f;
            var ex2 = Mathf.Abs((q * Vector3.right).z) * len + 0.45f;
            var rect = OccupancyGrid.RectFromCenter(c.x, c.z, ex, ex2);
            // When the footprint is not walkable the bench is dropped entirely; no partial bench
            // is built.
            if (!ctx.Grid.IsWalkable(rect)) return;
            ctx.Mesh(ctx.WallKey).SolidBox(ctr, s, yaw, 2f, true, false);
            // The coping spans 0.445 to 0.475 in height, capping the 0.45 top and overhanging the
            // sides slightly.
            ctx.Mesh(PlateKey).SolidBox(ctr + Vector3.up * 0.235f, new Vector3(len + SunPaintingChance, 0.03f, 0.49f), yaw);  // coping line
            ctx.Collider(ctr, s, yaw);
            // The bench is marked only after it is built, so later walkability checks avoid it.
            ctx.Grid.Mark(rect, Cell.Blocked);
        }

        private static void Bleachers(TileBuildContext ctx)
        {
            var x0 = ctx.HalfW - 0.1f;
            var z2 = ctx.HalfD - 0.1f;
            var len = 2f * x0 - BrickUv;
            for (int r = 0; r < 4; r++)       // rows front to back
            {
                // Row r starts (4 - r)·0.85 in front of the back line and is (r + 1)·0.42 high:
                // row 0 starts 3.4 out at 0.42, and row 3 starts 0.85 out at 1.68.
                var zf = z2 - (4 - r) * 0.85f;
                var top = (r + 1) * 0.42f;
                var c = new Vector3(0f, top / 2f, (zf + z2) / 2f);
                // Each row's box runs from its front back to z2, so the boxes overlap and their
                // fronts form the steps.
                var s = new Vector3(len, top, z2 - zf);
                ctx.Mesh(ctx.WallKey).BoxSides(c, s, ctx.WallV);
                // Only each row's front 0.85 gets a tread surface; the rest lies under the next,
                // higher row.
                ctx.Mesh(ctx.FloorKey).FlatRect(-len / 2f, zf, len / 2f, zf + 0.85f, top, true);
                ctx.Mesh(PlateKey).SolidBox(new Vector3(0f, top + 0.012f, zf + 0.03f), new Vector3(len, 0.025f, 0.06f), 0f);
                // The step colliders carry the biome floor tag, so the rows can be walked on.
                TileFactory.SafeTag(ctx.Collider(c, s).gameObject, ctx.Biome.FloorTag);
            }
            // The blocked area reaches 3.7 in front of the back line (row 0's front plus 0.3) and
            // 0.2 past each end.
            ctx.Grid.Mark(UnityEngine.Rect.MinMaxRect(-len / 2f - 0.2f, z2 - 3.4f - 0.3f, len / 2f + 0.2f, ctx.HalfD), Cell.Blocked);
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.PlasticChair(ctx), new Vector2(ctx.Range(-1.5f, 1.5f), -ctx.HalfD * 0.35f), ctx.Range(-15f, 15f), 0f);
        }

        // The glimpse room: the area beyond a 1.5m line is blocked off and its walls claimed.
        private static void GlimpseRoom(TileBuildContext ctx, WallPlan plan)
        {
            var hw = ctx.HalfW; var hd = ctx.HalfD; const float step = 1.5f;
            // Everything from z = 1.3 to the far wall is blocked across the full width.
            ctx.Grid.Mark(UnityEngine.Rect.MinMaxRect(-hw, step - 0.2f, hw, hd), Cell.Blocked);
            foreach (var w in plan.Faces)
            {
                var a = w.Point(0f, 0f, 0f); var b = w.Point(w.Len, 0f, 0f);
                // Faces lying wholly beyond the line are claimed in full.
                if (Mathf.Min(a.z, b.z) > step - 0.01f) { plan.ClaimWall(w, 0f, w.Len, 0f, ctx.H); continue; }
                // Faces lying wholly on the near side are left alone.
                if (Mathf.Max(a.z, b.z) <= step) continue;
                // A face crossing the line is claimed only between its lateral offsets at z = 1.3
                // and at the far wall.
                var l1 = w.Lateral(new Vector3(a.x, 0f, step - 0.2f)); var l2 = w.Lateral(new Vector3(a.x, 0f, hd));
                plan.ClaimWall(w, Mathf.Min(l1, l2), Mathf.Max(l1, l2), 0f, ctx.H);
            }
            var se = hd - 0.1f;
            // Two sconces at x = ±3.5, 3.1 up and 0.1 off the far wall, face back into the room
            // and get the names glimpse0 and glimpse1.
            foreach (var x in new[] { -3.5f, 3.5f })
                PoolSconce(ctx, new Vector3(x, 3.1f, se), Vector3.back, "glimpse" + (x < 0 ? 0 : 1));
            // The three props are all placed inside the blocked area, beyond the 1.5 line.
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.LifeguardChair(ctx), new Vector2(ctx.Range(-2f, 2f), hd - 2.6f), 180f + ctx.Range(-20f, 20f), 0f);
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Lounger(ctx), new Vector2(-hw + 2f, step + 2.2f), 90f + ctx.Range(-10f, 10f), 0f);
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(hw - 1.4f, hd - 1.4f), 0f, 0f);
        }

        // A plinth at the room's centre with the statue marker on top and a ceiling lamp in front of it.
        private static void StatuePlinth(TileBuildContext ctx)
        {
            var pc = new Vector3(0f, 0.3f, 0f);                                       // the plinth mass
            // The plinth is 2 by 0.6 by 2 on the floor; the lip above covers heights 0.6 to 0.65.
            ctx.Mesh(ctx.WallKey).SolidBox(pc, new Vector3(2f, 0.6f, 2f), 0f, 2f, false, false);
            ctx.Mesh(PlateKey).SolidBox(new Vector3(0f, 0.625f, 0f), new Vector3(2.1f, 0.05f, 2.1f), 0f); // top lip
            // A single 2.1 by 0.65 by 2.1 collider covers both the mass and the lip.
            SafeCollider(ctx, new Vector3(0f, 0.325f, 0f), new Vector3(2.1f, 0.65f, 2.1f));
            // The 3.4 square leaves 0.65 of blocked margin around each side of the plinth.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(0f, 0f, 3.4f, 3.4f), Cell.Blocked);
            // The statue marker stands on the lip top at 0.65, turned 180 degrees.
            ctx.Child(StatueName, new Vector3(0f, 0.65f, 0f), null).transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // The ceiling lamp is 1.1 towards -z from the plinth centre, with its light anchor
            // 0.03 below the ceiling.
            var h = ctx.H; const float sz = -1.1f;
            ctx.Mesh("pr_can").Disc(0f, sz, h - 0.012f, 0.16f, 18);                   // lamp can with a trim ring
            ctx.Mesh(PlateKey).Ring(0f, sz, h - 0.008f, 0.16f, 0.23f, 18);
            ctx.Child("LightAnchor_S_statue_lamp", new Vector3(0f, h - 0.03f, sz), null);
        }

        // Collider tagged with the biome's floor tag
        private static void SafeCollider(TileBuildContext ctx, Vector3 c, Vector3 size)
        {
            TileFactory.SafeTag(ctx.Collider(c, size).gameObject, ctx.Biome.FloorTag);
        }

        private static void LifeguardChair(TileBuildContext ctx)
        {
            // Only the first hole is used; a tile with no holes gets no chair.
            if (ctx.Spec.Holes.Count == 0) return;
            var r = HoleRectOf(ctx, ctx.Spec.Holes[0]);
            foreach (var sx in new[] { -1f, 1f })     // this side, else the mirror side
            {
                // The -x side is tried first and the +x side only if that fails, each 1.1 beyond
                // the hole's edge.
                var x = sx < 0 ? r.xMin - 1.1f : r.xMax + 1.1f;
                var z = r.center.y + ctx.Range(-1f, 1f);  // y = z in rect terms
                // A spot within 1 m of the side wall limit, or one whose 1.1 square is not
                // walkable, is skipped.
                if (Mathf.Abs(x) > ctx.HalfW - 1f || !ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(x, z, 1.1f, 1.1f))) continue;
                // The yaw of ±90 depends on the side, and the first spot that fits ends the
                // method.
                FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.LifeguardChair(ctx), new Vector2(x, z), sx < 0 ? 90f : -90f, 0f);
                return;
            }
        }

        // Rounds the room's vertical corners and the wall-to-ceiling edges of large, plain tiled rooms.
        private static void RoundedRoom(TileBuildContext ctx, WallPlan plan)
        {
            var s = ctx.Spec;
            // Only tile-walled rooms at least 10 by 10 and 5 high qualify.
            if (!ctx.WallKey.StartsWith("pr_tile") || s.W < 10f || s.D < 10f || ctx.H < 5f) return;
            foreach (var k in new[] { "hall", "small", "alcove", "glimpse", "bleachers", "showers", "tier", "colonnade" }) if (s.Tags.Contains(k)) return;
            if (s.InteriorWalls.Count > 0 || s.Platforms.Count > 0) return;
            // The cove radius is 1.3 for rooms at least 6 high and 1 otherwise.
            var r = ctx.H >= 6f ? 1.3f : 1f;
            var hw = ctx.HalfW - 0.1f; var hd = ctx.HalfD - 0.1f;
            var clear = r + Tread;                 // corner clearance
            // North and south slots have offsets along x, so they are compared to HalfW; a slot is
            // near a corner when |offset| plus its half-width reaches past the clearance line.
            bool NearCorner(Slot q, float hw2) { var l = (q.Side == Side.North || q.Side == Side.South) ? ctx.HalfW : ctx.HalfD; return Mathf.Abs(q.Offset) + hw2 > l - clear; }
            foreach (var q in s.Doors) if (NearCorner(q, 1.7f)) return;
            foreach (var q in s.Vents) if (NearCorner(q, 1.2f)) return;
            foreach (var q in s.FireExits) if (NearCorner(q, 1.6f)) return;
            // A block vetoes the rounding only if its extents reach into the corner zone on both
            // axes.
            foreach (var b in s.Blocks) if (Mathf.Abs(b.x) + b.z / 2f > hw - clear && Mathf.Abs(b.y) + b.w / 2f > hd - clear) return;
            foreach (var h in s.Holes) { var q = HoleRectOf(ctx, h);
                // Holes use an extra 0.6 margin on both axes.
                if (Mathf.Max(Mathf.Abs(q.xMin), Mathf.Abs(q.xMax)) > hw - clear - 0.6f && Mathf.Max(Mathf.Abs(q.yMin), Mathf.Abs(q.yMax)) > hd - clear - 0.6f) return; }
            if (!ctx.Chance(OutpostWall)) return;
            // The tag and ctx.Cove record that this room got rounded and its radius.
            s.Tags.Add(RoundedTag);
            ctx.Cove = r;
            var y0 = ctx.H;
            var UV = 2f;                           // metres per UV unit
            Vector2 U(float u, float v) => new Vector2(u / UV, v / UV);
            var dy = ctx.H - r;                    // height where the ceiling cove starts
            var m = ctx.Mesh(ctx.WallKey);
            foreach (var sx in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                {
                    // c is the axis of the corner cylinder, r in from both walls; o runs from the
                    // axis towards the corner.
                    var c = new Vector3(sx * (hw - r), 0f, sz * (hd - r));
                    for (int q = 0; q < 8; q++)    // quarter-cylinder corner, floor up to the cove
                    {
                        var a0 = q * 90f / 8f * Mathf.Deg2Rad; var a1 = (q + 1) * 90f / 8f * Mathf.Deg2Rad;
                        var o0 = new Vector3(sx * Mathf.Cos(a0), 0f, sz * Mathf.Sin(a0)); var o1 = new Vector3(sx * Mathf.Cos(a1), 0f, sz * Mathf.Sin(a1));
                        var c0 = c + o0 * r; var c1 = c + o1 * r;
                        // The normal points back towards the axis, into the room; u is the arc
                        // length a·r, so the texture is not stretched around the curve.
                        m.Quad(c0, c0 + Vector3.up * dy, c1 + Vector3.up * dy, c1, -(o0 + o1).normalized,
                            U(a0 * r, 0f), U(a0 * r, dy), U(a1 * r, dy), U(a1 * r, 0f));
                    }
                    var top = c + Vector3.up * dy;
                    for (int q = 0; q < 8; q++) for (int j = 0; j < 8; j++)
                        {
                            var i0 = q * 90f / 8f * Mathf.Deg2Rad; var i1 = (q + 1) * 90f / 8f * Mathf.Deg2Rad;
                            var j0 = j * 90f / 8f * Mathf.Deg2Rad; var j1 = (j + 1) * 90f / 8f * Mathf.Deg2Rad;
                            // i is the angle down from vertical and j the angle around; at i = 90°
                            // the ring matches the cylinder top at dy, and at i = 0 the point is r
                            // above dy, at the ceiling.
                            Vector3 P(float i, float j2) => new Vector3(sx * Mathf.Cos(j2) * Mathf.Sin(i), Mathf.Cos(i), sz * Mathf.Sin(j2) * Mathf.Sin(i));
                            var p00 = P(i0, j0); var p01 = P(i0, j1); var p11 = P(i1, j1); var p10 = P(i1, j0);
                            m.Quad(top + p00 * r, top + p10 * r, top + p11 * r, top + p01 * r, -(p00 + p01 + p10 + p11).normalized,
                                U(j0 * r, dy + i0 * r), U(j0 * r, dy + i1 * r), U(j1 * r, dy + i1 * r), U(j1 * r, dy + i0 * r));
                        }
                    // colliders: the corner mass sampled in 4 slices along each wall
                    for (int q = 0; q < 4; q++)
                    {
                        var t0 = q * r / 4f; var t1 = (q + 1) * r / 4f; var tm = (t0 + t1) / 2f;
                        // s2 is how far the curve stands off the wall at the slice midpoint. For r
                        // = 1, slice 0 (tm = 0.125) gives 1 - √(1 - 0.875²) ≈ 0.516, and slice 3
                        // (tm = 0.875) gives about 0.008, which is skipped as under 0.03.
                        var s2 = r - Mathf.Sqrt(Mathf.Max(0f, r * r - (r - tm) * (r - tm))); if (s2 < 0.03f) continue;
                        // Each slice gets a matching box against each of the two walls, as high as
                        // dy.
                        ctx.Collider(new Vector3(sx * (hw - tm), dy / 2f, sz * (hd - s2 / 2f)), new Vector3(t1 - t0, dy, s2));
                        ctx.Collider(new Vector3(sx * (hw - s2 / 2f), dy / 2f, sz * (hd - tm)), new Vector3(s2, dy, t1 - t0));
                    }
                    // The blocked square runs from the walls to r + 0.2 inward; Min and Max keep
                    // the rect ordered whatever the signs.
                    ctx.Grid.Mark(UnityEngine.Rect.MinMaxRect(Mathf.Min(sx * hw, sx * (hw - r - 0.2f)), Mathf.Min(sz * hd, sz * (hd - r - 0.2f)),
                        Mathf.Max(sx * hw, sx * (hw - r - 0.2f)), Mathf.Max(sz * hd, sz * (hd - r - 0.2f))), Cell.Blocked);
                }
            // Each entry gives the wall's outward direction, the direction along it, its distance
            // from the centre and a half-length that ends r short of the corners, where the
            // spherical caps take over.
            foreach (var sd in new[] { (Vector3.forward, Vector3.right, hd, hw - r), (Vector3.back, Vector3.right, hd, hw - r),
                (Vector3.right, Vector3.forward, hw, hd - r), (Vector3.left, Vector3.forward, hw, hd - r) })
            {
                var outV = sd.Item1; var tan = sd.Item2; var a = sd.Item3; var len = sd.Item4;
                // At angle 0 the arc point lies on the wall at height dy; at 90° it lies r inward,
                // at the ceiling height dy + r.
                var c = outV * (a - r) + Vector3.up * dy;
                for (int q = 0; q < 8; q++)
                {
                    var a0 = q * 90f / 8f * Mathf.Deg2Rad; var a1 = (q + 1) * 90f / 8f * Mathf.Deg2Rad;
                    var o0 = outV * Mathf.Cos(a0) + Vector3.up * Mathf.Sin(a0); var o1 = outV * Mathf.Cos(a1) + Vector3.up * Mathf.Sin(a1);
                    var c0 = c + o0 * r; var c1 = c + o1 * r;
                    m.Quad(c0 - tan * len, c0 + tan * len, c1 + tan * len, c1 - tan * len, -(o0 + o1).normalized,
                        U(-len, dy + a0 * r), U(len, dy + a0 * r), U(len, dy + a1 * r), U(-len, dy + a1 * r));
                }
            }
            foreach (var w in plan.Faces)          // perimeter walls: claim the cove band and the rounded corners
            {
                if (!w.Perimeter) continue;
                // Every perimeter face loses the cove band from 0.1 below dy up to the ceiling.
                plan.ClaimWall(w, 0f, w.Len, dy - 0.1f, y0);
                var a = w.Point(0f, 0f, 0f); var b = w.Point(w.Len, 0f, 0f);
                // A face end inside a corner zone has r + 0.3 of full-height wall claimed, clamped
                // to the face's length.
                if (Mathf.Abs(a.x) > hw - clear && Mathf.Abs(a.z) > hd - clear) plan.ClaimWall(w, 0f, Mathf.Min(w.Len, r + 0.3f), 0f, y0);
                if (Mathf.Abs(b.x) > hw - clear && Mathf.Abs(b.z) > hd - clear) plan.ClaimWall(w, Mathf.Max(0f, w.Len - r - 0.3f), w.Len, 0f, y0);
            }
            Plugin.Log.LogDebug($"[Poolrooms] {ctx.Root.name}: rounded edges (radius {r} m).");
        }
        /// <summary>
        /// Only the first pool can be L-shaped, round or shelved; any other pool, and any unmatched
        /// tags, gets the plain rectangle. Every outline point sits at y = -0.02.
        /// </summary>
        private static List<Vector3> PoolShape(TileBuildContext ctx, UnityEngine.Rect r, float depth, bool first)
        {
            var m = ctx.Spec.Tags;
            if (first && m.Contains("poolL"))
            {
                // L-shaped pool: one corner filled back up to floor level
                var L = r.width * 0.45f; var M = r.height * 0.45f;
                FillBlock(ctx, UnityEngine.Rect.MinMaxRect(r.xMax - L, r.yMax - M, r.xMax, r.yMax), depth);
                return new List<Vector3> { new Vector3(r.xMin, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMax - M),
                    new Vector3(r.xMax - L, -0.02f, r.yMax - M), new Vector3(r.xMax - L, -0.02f, r.yMax), new Vector3(r.xMin, -0.02f, r.yMax) };
            }
            if (first && (m.Contains("poolRound") || m.Contains("poolRounded")))
            {
                // poolRound uses half the shorter side as its radius, and poolRounded is capped at
                // 2.4 and kept 0.5 below that half. For a 6 by 4 pool that gives 2 and 1.5.
                var q = m.Contains("poolRound") ? Mathf.Min(r.width, r.height) / 2f : Mathf.Min(2.4f, Mathf.Min(r.width, r.height) / 2f - 0.5f);
                // outline built from the four rounded corners, each arc oriented to continue the previous one
                var pts = new List<Vector3>();
                // The corners go around the pool in order, and sx and sy point from each corner
                // into the pool.
                foreach (var (cx, cz, sx, sy) in new[] { (r.xMin, r.yMin, 1f, 1f), (r.xMax, r.yMin, -1f, 1f), (r.xMax, r.yMax, -1f, -1f), (r.xMin, r.yMax, 1f, -1f) })
                {
                    var arc = FillRoundCorner(ctx, cx, cz, sx, sy, q, depth);
                    // An arc is reversed when its far end is closer to the last point so the
                    // outline stays continuous; the first arc is ordered by rising x.
                    if (pts.Count > 0 && Vector3.Distance(pts[pts.Count - 1], arc[0]) > Vector3.Distance(pts[pts.Count - 1], arc[arc.Count - 1])) arc.Reverse();
                    else if (pts.Count == 0 && arc[0].x > arc[arc.Count - 1].x) arc.Reverse();
                    foreach (var p in arc) pts.Add(new Vector3(p.x, -0.02f, p.z));
                }
                return pts;
            }
            if (first && m.Contains("poolShelf"))
            {
                // a shallow ledge across the pool's south band, with steps down to the full depth
                var sy = Mathf.Min(1f, depth * Tread);
                var sh = r.height * Tread;                   // band depth
                var q = UnityEngine.Rect.MinMaxRect(r.xMin, r.yMin, r.xMax, r.yMin + sh);
                ctx.Mesh(ctx.FloorKey).FlatRect(q.xMin, q.yMin, q.xMax, q.yMax, -sy, true);
                // The box fills from the pool bottom at -depth up to the shelf surface at -sy.
                var c = new Vector3(q.center.x, (-depth - sy) / 2f, q.center.y);
                var s = new Vector3(q.width, depth - sy, q.height);
                ctx.Mesh(ctx.WallKey).BoxSides(c, s, ctx.WallV);
                TileFactory.SafeTag(ctx.Collider(c, s).gameObject, ctx.Biome.FloorTag);
                // The steps are centred on the shelf's +z edge, at most 2.2 wide and at least 0.3
                // in from each side, and connect -depth with -sy. The shelf then falls through to
                // the rectangle outline.
                StepFlight(ctx, q.center.x, Mathf.Min(2.2f, r.width - 0.6f), q.yMax, 1f, -depth, -sy);
            }
            return new List<Vector3> { new Vector3(r.xMin, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMax), new Vector3(r.xMin, -0.02f, r.yMax) };
        }

        /// <summary>
        /// A column fills the rect from -depth up to a floor-level surface, with a floor-tagged
        /// collider so it can be walked on.
        /// </summary>
        private static void FillBlock(TileBuildContext ctx, UnityEngine.Rect q, float depth)
        {
            ctx.Mesh(ctx.FloorKey).FlatRect(q.xMin, q.yMin, q.xMax, q.yMax, 0, true); // surface at floor level
            var c = new Vector3(q.center.x, -depth / 2f, q.center.y);
            var s = new Vector3(q.width, depth, q.height);
            ctx.Mesh(ctx.WallKey).BoxSides(c, s, ctx.WallV);
            TileFactory.SafeTag(ctx.Collider(c, s).gameObject, ctx.Biome.FloorTag);
        }
    }
}
