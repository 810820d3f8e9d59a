/*
 * Builds home-style wall fixtures and fixed room layouts for one tile, and the shared helpers they
 * use: columns, paper-textured blocks and stacked wall recesses. The heater and vent pick a wall
 * face, search it for a free span and claim it in the WallPlan before emitting meshes, retrying up
 * to eight times. The room layouts fetch perimeter faces by normal, fur them with Cut lists
 * through BuildFurred or BuildStacked, and add meshes, colliders, grid blocks and furniture
 * through the shared TileBuildContext. BuildStacked groups cuts that share a lateral span, so
 * BuildFurred only ever sees the lowest cut of each group and the rest is filled in with blocks
 * and lintels. Several methods set ctx.SoundClear true just around colliders and reset it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Home-style wall and room features: heaters, vents, half-wall dividers, and the great room's platform and arched walls.
    /// </summary>
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// A baseboard heater at foot height along a free wall span: a trim body with end caps and two dark slots.
        /// </summary>
        static bool BaseboardHeater(TileBuildContext ctx, WallPlan plan)
        {
            // The length is drawn once and kept across all retries; each retry only tries another
            // face and span.
            float len = ctx.Range(1.4f, BeamY0);
            for (int tries = 0; tries < 8; tries++)
            {
                var f = PickFace(ctx, plan, len + 1.0f, true);
                // A null face ends the whole attempt at once instead of using up the remaining
                // tries.
                if (f == null) return false;
                // The span is len + 0.1, leaving a 0.05 margin at each end; with no free span on
                // this face, the next try picks again.
                if (!FindSpan(ctx, plan, f, len + 0.1f, 0, Tread, WallBand, out float s0)) continue;
                var rect = WallPlan.FaceRect(f, s0, s0 + len + 0.1f, 0.12f, TbSlab);
                // The floor rectangle in front of the span must still be walkable, so the heater
                // never overlaps floor cells that other features have blocked.
                if (!ctx.Grid.IsWalkable(rect)) continue;
                // The claim and the grid mark come only after both checks pass, so failed tries
                // leave nothing claimed.
                plan.ClaimWall(f, s0, s0 + len + 0.1f, 0, Tread);
                ctx.Grid.Mark(rect, Cell.Blocked);
                // Example: s0 = 2 and len = 1.5 claim 2 to 3.6, and the body runs from a = 2.05 to
                // b = 3.55.
                float a = s0 + 0.05f, b = a + len;
                var trim = ctx.Mesh(ctx.Biome.TrimKey); var metal = ctx.Mesh(GapKey);
                // The body is inset 0.04 at each end so the two end caps fill those gaps and stand
                // slightly taller and deeper than it.
                WallPlan.Piece(trim, f, a + 0.04f, b - 0.04f, 0.05f, 0.27f, 0, 0.095f);
                WallPlan.Piece(trim, f, a, a + 0.04f, 0.015f, 0.278f, 0, 0.105f);
                WallPlan.Piece(trim, f, b - 0.04f, b, 0.015f, 0.278f, 0, 0.105f);
                // The slots sit on the face shifted by 0.095, the body's front, each 0.01 tall and
                // 0.02 apart, inset 0.06 from the ends.
                FaceQuad(metal, Shifted(f, 0.095f), a + 0.06f, b - 0.06f, 0.225f, 0.235f, 0.002f);
                FaceQuad(metal, Shifted(f, 0.095f), a + 0.06f, b - 0.06f, 0.245f, 0.255f, 0.002f);
                return true;
            }
            // Reached only after eight tries each found a face but no usable span.
            return false;
        }

        /// <summary>A long low HVAC register along a free wall span, framed by a trim outline.</summary>
        static bool LongVent(TileBuildContext ctx, WallPlan plan)
        {
            float len = ctx.Range(1.6f, 2.4f);
            for (int tries = 0; tries < 8; tries++)
            {
                var f = PickFace(ctx, plan, len + 1.0f, true);
                if (f == null) return false;
                // The span is len + 0.08, a 0.04 margin per end, up to 0.54 high; unlike the
                // heater, no floor rectangle is checked or marked.
                if (!FindSpan(ctx, plan, f, len + 0.08f, 0, 0.54f, WallBand, out float s0)) continue;
                plan.ClaimWall(f, s0, s0 + len + 0.08f, 0, 0.54f);
                float a = s0 + 0.04f, b = a + len;
                // The grille is split into at least two equal tiles of about GreatRoomFurred each;
                // e.g. len / GreatRoomFurred = 3.4 gives 3 tiles of pitch len / 3, ending exactly
                // at b.
                int segs = Mathf.Max(2, Mathf.RoundToInt(len / GreatRoomFurred));
                float pitch = len / segs;
                var grille = ctx.Mesh("home_register");
                var trim = ctx.Mesh(ctx.Biome.TrimKey);
                for (int i = 0; i < segs; i++)
                    PartQuad(grille, f, a + i * pitch, a + (i + 1) * pitch, 0.22f, 0.5f, 0.008f, 0.08f, 0.92f, 0.12f, 0.88f);
                // The outline reaches 0.04 past both ends into the claimed margins, and from 0.18
                // to 0.54 so it frames the grille's 0.22 to 0.5.
                FaceOutline(trim, f, a - 0.04f, b + 0.04f, 0.18f, 0.54f, 0.04f, 0.014f);
                return true;
            }
            return false;
        }

        /// <summary>The media room: a built-in on the back wall, a frame row on the west wall, and two
        /// curtained arched recesses on the east wall.</summary>
        static void MediaRoomWalls(TileBuildContext ctx, WallPlan plan)
        {
            // Each wall is built only when PerimFace returns a face with that normal; a missing
            // face is skipped.
            var back = PerimFace(plan, Vector3.back);
            if (back != null) BuiltIn(ctx, plan, back, 0, back.Len);
            var west = PerimFace(plan, Vector3.left);
            if (west != null) FrameRow(ctx, plan, 2, west);
            var sink = PerimFace(plan, Vector3.right);
            if (sink != null)
            {
                // l0 and l1 are where z = HalfD and z = -2.6 fall along the east face; their order
                // depends on the face direction, hence Min/Max and the clamp to 0..Len.
                float l0 = sink.Lateral(new Vector3(0, 0, ctx.HalfD)), l1 = sink.Lateral(new Vector3(0, 0, -2.6f));
                float s0 = Mathf.Max(0f, Mathf.Min(l0, l1)), s1 = Mathf.Min(sink.Len, Mathf.Max(l0, l1));
                float rowLen = s1 - s0, ch = 2f;
                // Two equal bays, each with a 2 m cut centred in it; e.g. s0 = 0 and s1 = 8 give
                // centres 2 and 6 and cuts 1..3 and 5..7.
                float pitch = rowLen / 2;
                var cuts = new List<Cut>();
                for (int i = 0; i < 2; i++)
                {
                    float c = s0 + (i + 0.5f) * pitch;
                    cuts.Add(new Cut { S0 = c - ch / 2f, S1 = c + ch / 2f, Y0 = 0.55f, Y1 = 3.4f, Depth = DivingRimH, Arch = true });
                }
                // The span between s0 and s1 is furred 0.50 deep with the two arched cuts, 0.55 to
                // 3.4 high.
                BuildFurred(ctx, plan, sink, s0, s1, 0.50f, cuts);
                foreach (var col in cuts)
                {
                    // Per recess: a trim sill under its bottom edge, 0.03 wider on each side, a
                    // curtain above it, and a scrap point at its middle.
                    WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), sink, col.S0 - 0.03f, col.S1 + 0.03f, 0.51f, 0.55f, 0.05f, 0.55f);
                    WallPlan.Piece(ctx.Mesh(CurtainKey), sink, col.S0 + 0.05f, col.S1 - 0.05f, 0.55f, 0.66f, 0.07f, LockerD);
                    ctx.AddScrapPoint(sink.Point((col.S0 + col.S1) / 2f, 0.28f, SkylightWell), ScrapKind.Small, true, 1.5f);
                }
            }
            // HomeCeiling is set only when Tray reports success.
            if (Tray(ctx, 0f)) ctx.HomeCeiling = true;
        }

        /// <summary>A 4.2 m furred bump on the back wall, at the corner nearer +x, with a bifold closet in its face.</summary>
        static void BumpCloset(TileBuildContext ctx, WallPlan plan)
        {
            var face = PerimFace(plan, Vector3.back);
            if (face == null) return;
            // If the +x point projects past the face midpoint the bump takes the last 4.2 m of the
            // face, otherwise the first 4.2 m.
            float s0 = face.Lateral(new Vector3(ctx.HalfW, 0, 0)) > face.Len / 2f ? face.Len - 4.2f : 0f;
            float s1 = s0 + 4.2f;
            // An empty cut list makes the bump solid; the closet goes on the face shifted by
            // TbDepth, the bump's front, centred on it.
            BuildFurred(ctx, plan, face, s0, s1, TbDepth, new List<Cut>());
            BifoldCloset(ctx, plan, Shifted(face, TbDepth), (s0 + s1) / 2f);
        }

        /// <summary>A living nook: a recliner and a floor lamp with its light anchor.</summary>
        static void LivingNook(TileBuildContext ctx)
        {
            // Each piece is placed only if its 0.2 m footprint can be claimed, so the recliner and
            // the lamp can each be left out on their own.
            var recl = new Vector2(-4.6f, FrontDoorTop);
            if (ctx.TryClaim(recl.x, recl.y, 0.2f, 0.2f))
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Recliner(ctx), recl, 145, 0, true);
            var lamp = new Vector2(-6.2f, NookOpenW);
            if (ctx.TryClaim(lamp.x, lamp.y, 0.2f, 0.2f))
            {
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx), lamp, 0, 0, true);
                // The light anchor is added only with the lamp, at height ThermoY over the lamp's
                // spot.
                ctx.Child("LightAnchor_S_floorlamp_lamp", new Vector3(lamp.x, ThermoY, lamp.y));
            }
        }

        /// <summary>A room split by two half walls with a wood cap, columns standing on them, and a header beam
        /// across the middle opening.</summary>
        static void DividerRoom(TileBuildContext ctx, WallPlan plan)
        {
            // north and south are x bounds, inset by the pilaster width from the side walls.
            float hw = ctx.HalfW, h = ctx.H, pilasterW = 0.1f, north = -hw + pilasterW, south = hw - pilasterW;
            float capTop = h - DivingRimH;
            var wall = ctx.Mesh(ctx.WallKey); var wood = ctx.Mesh(WoodKey); var trim = ctx.Mesh(ctx.Biome.TrimKey);
            bool nogeometry = NoTrim(ctx);
            foreach (float side in new[] { -1f, 1f })
            {
                // Side -1 runs from north to -1.8 and side +1 from 1.8 to south, leaving a 3.6 m
                // opening centred on x = 0.
                float x0 = side < 0 ? north : 1.8f, x1 = side < 0 ? -1.8f : south;
                ctx.SoundClear = true;
                // With NoTrim the half wall is a paper-textured block with its own collider;
                // otherwise Geo.Slab builds it.
                if (nogeometry) { var pc = new Vector3((x0 + x1) / 2f, GreatRoomFurred, 0f); var ps = new Vector3(Mathf.Abs(x1 - x0), 1.2f, RiseH); PaperBlock(ctx, wall, pc, ps, false, false); ctx.Collider(pc, ps, 0.0f, null); } else Geo.Slab(ctx, wall, new Vector3(x0, 0, 0), new Vector3(x1, 0, 0), RiseH, 0f, 1.2f, 1.2f);
                ctx.SoundClear = false;
                // The cap reaches to ±1.75, 0.05 past the half wall's open end.
                float c0 = side < 0 ? north : 1.75f, c1 = side < 0 ? -1.75f : south;
                wood.SolidBox(new Vector3((c0 + c1) / 2f, 1.23f, 0), new Vector3(c1 - c0, 0.06f, 0.34f), 0, 1, true, true); // the wood cap on the half wall
                if (!nogeometry) foreach (float e in new[] { -1f, 1f }) trim.SolidBox(new Vector3((x0 + x1) / 2f, 0.0675f, e * 0.13f), new Vector3(x1 - x0, 0.135f, PanelLift), 0, 1, true, false); // baseboards on both faces
                float ex = side < 0 ? x1 : x0;
                if (!nogeometry) trim.SolidBox(new Vector3(ex + side * -0.01f, 0.0675f, 0), new Vector3(PanelLift, 0.135f, 0.28f), 0, 1, true, false); // baseboard on the open end
                // The grid is blocked over the half wall's x range, DivingRimH each side of z = 0.
                ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(x0, x1), -DivingRimH, Mathf.Max(x0, x1), DivingRimH), Cell.Blocked);
                float tz = side < 0 ? north + TbSlab : south - TbSlab;
                float landing = side < 0 ? -1.95f : 1.95f;
                // tz and landing are the x positions handed to Column. Example: a distance of 4.8
                // gives piles = 2 and columns at landing, halfway and tz; a distance of 1.0 gives
                // piles = 1, and the break leaves only the landing column.
                int piles = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(tz - landing) / 2.4f));
                for (int i = 0; i <= piles; i++)
                {
                    if (i == piles && Mathf.Abs(tz - landing) < 1.2f) break;
                    float z = Mathf.Lerp(landing, tz, piles == 0 ? 0f : (float)i / piles);
                    // The last column is snapped exactly onto tz.
                    if (i == piles) z = tz;
                    // Columns start at 1.26, the top of the wood cap (1.23 + 0.03), and stop at
                    // capTop under the header.
                    Column(ctx, wall, trim, z, 1.26f, capTop, TbSlab);
                }
            }
            // The header beam across the full width, under the ceiling.
            var hc = new Vector3(0, capTop + DivingRimH / 2f, 0); var hs = new Vector3(south - north, DivingRimH, Tread);
            // The header fills capTop to h across the full inner width; its collider is added in
            // both modes.
            if (nogeometry) PaperBlock(ctx, wall, hc, hs, false, true); else wall.SolidBox(hc, hs, 0f, 1f, false, true);
            ctx.Collider(hc, hs, 0);
            if (!nogeometry) foreach (float e in new[] { -1f, 1f }) trim.SolidBox(new Vector3(0, h - 0.025f, e * 0.22f), new Vector3(south - north, 0.05f, 0.04f), 0, 1, false, true);

            // No wall panels in a 1.8 m band across the room along the header line.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw, -0.9f, hw, 0.9f));
            // On the two perimeter faces whose normals point mostly along x, the wall is claimed
            // full height GreatRoomFurred each side of where the header meets it.
            foreach (var f in plan.Faces)
                if (f.Perimeter && Mathf.Abs(f.N.x) > 0.9f) { float l = f.Lateral(Vector3.zero); plan.ClaimWall(f, Mathf.Max(0f, l - GreatRoomFurred), Mathf.Min(f.Len, l + GreatRoomFurred), 0f, h); }
            Plugin.Log.LogInfo($"[HomeDivider] {ctx.Root.name}: half walls with columns and a header beam, {FrontDoorTop:0.0} m opening.");
        }

        /// <summary>A square column with a base and a capital of trim.</summary>
        static void Column(TileBuildContext ctx, MeshBuilder wall, MeshBuilder trim, float x, float y0, float y1, float w)
        {
            var cc = new Vector3(x, (y0 + y1) / 2f, 0);
            bool nogeometry = NoTrim(ctx);
            // In NoTrim mode the column is a paper block without top or bottom, and the trim base
            // and capital below are skipped.
            if (nogeometry) PaperBlock(ctx, wall, cc, new Vector3(w, y1 - y0, w), false, false); else wall.SolidBox(cc, new Vector3(w, y1 - y0, w), 0f, 1f, false, false);
            ctx.SoundClear = true;
            ctx.Collider(cc, new Vector3(w, y1 - y0, w), 0f);
            ctx.SoundClear = false;
            if (nogeometry) return;
            // The base is 0.05 wider than the shaft and the capital 0.04 wider, so both stand
            // proud of it.
            trim.SolidBox(new Vector3(x, y0 + 0.05f, 0f), new Vector3(w + 0.05f, 0.1f, w + 0.05f), 0, 1, true, false);
            trim.SolidBox(new Vector3(x, y1 - 0.04f, 0f), new Vector3(w + 0.04f, 0.08f, w + 0.04f), 0, 1, false, true);
        }

        /// <summary>A box with wall-paper UVs on its four sides, and optionally its top and bottom.</summary>
        static void PaperBlock(TileBuildContext ctx, MeshBuilder mb, Vector3 c, Vector3 s, bool top, bool bottom)
        {
            float v = ctx.WallV, x0 = c.x - s.x / 2, x1 = c.x + s.x / 2, z0 = c.z - s.z / 2, z1 = c.z + s.z / 2, y0 = c.y - s.y / 2, y1 = c.y + s.y / 2;
            // Each side is a vertical quad from a to b; U is half the horizontal world coordinate
            // and V is height / WallV, so the paper lines up across separate blocks by world
            // position.
            void Face(Vector3 a, Vector3 b, Vector3 n, float ua, float ub)
            {
                mb.Quad(new Vector3(a.x, y0, a.z), new Vector3(a.x, y1, a.z), new Vector3(b.x, y1, b.z), new Vector3(b.x, y0, b.z), n,
                    new Vector2(ua / 2f, y0 / v), new Vector2(ua / 2f, y1 / v), new Vector2(ub / 2f, y1 / v), new Vector2(ub / 2f, y0 / v));
            }
            Face(new Vector3(x0, 0, z0), new Vector3(x1, 0, z0), Vector3.back, x0, x1);
            // The opposite faces use negated coordinates so U still increases to the right when
            // each face is seen from outside.
            Face(new Vector3(x1, 0, z1), new Vector3(x0, 0, z1), Vector3.forward, -x1, -x0);
            Face(new Vector3(x0, 0, z1), new Vector3(x0, 0, z0), Vector3.left, -z1, -z0);
            Face(new Vector3(x1, 0, z0), new Vector3(x1, 0, z1), Vector3.right, z0, z1);
            // Top and bottom use a fixed thin V strip, 0 to 0.1, with U taken from x.
            if (bottom) mb.Quad(new Vector3(x0, y0, z1), new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), Vector3.down, new Vector2(x0 / 2f, 0), new Vector2(x0 / 2f, 0.1f), new Vector2(x1 / 2f, 0.1f), new Vector2(x1 / 2f, 0f));
            if (top) mb.Quad(new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), Vector3.up, new Vector2(x0 / 2f, 0), new Vector2(x0 / 2f, 0.1f), new Vector2(x1 / 2f, 0.1f), new Vector2(x1 / 2f, 0f));
        }

        /// <summary>A raised platform in the south-east corner with two steps, trim nosings, seating, and a light switch.</summary>
        internal static void GreatRoomPlatform(TileBuildContext ctx, float furred = GreatRoomFurred)
        {
            float maxY = ctx.HalfW - 0.1f - furred; // the platform's east edge, inside the furred wall
            // south is a z bound 0.1 in from the wall; playX, also a z value, is 2.5 m in, the
            // middle of the 5 m deep platform.
            float south = -ctx.HalfD + 0.1f;
            float playX = south + 2.5f;
            float westEdge = maxY - 4.2f;

            // The block covers the 4.2 by 5 m platform plus the 0.5 m step strip along its west
            // and north edges.
            ctx.Grid.Mark(Rect.MinMaxRect(westEdge - 0.5f, south, maxY, south + 5f + 0.5f), Cell.Blocked);

            var carpet = ctx.Mesh(ctx.FloorKey); var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // Tier is a carpet box from the floor up to height y, with a matching collider.
            void Tier(float x0, float z0, float x1, float z1, float y)
            {
                var c = new Vector3((x0 + x1) / 2f, y / 2f, (z0 + z1) / 2f); var s = new Vector3(x1 - x0, y, z1 - z0);
                carpet.SolidBox(c, s, 0f, 1f, true, false);
                ctx.Collider(c, s, 0f);
            }
            // Nosing is a trim strip 0.03 tall whose top sits 0.003 above y; a zero extent is
            // widened to 0.016.
            void Nosing(float x0, float z0, float x1, float z1, float y)
                => trim.SolidBox(new Vector3((x0 + x1) / 2f, y - 0.012f, (z0 + z1) / 2f), new Vector3(Mathf.Max(0.016f, x1 - x0), 0.03f, Mathf.Max(0.016f, z1 - z0)), 0f, 1f, true, false);
            Tier(westEdge, south, maxY, south + 5f, DivingRimH); // the platform
            Tier(westEdge - 0.5f, south, westEdge, south + 5f + 0.5f, DivingRimH * 0.5f); // the step along the west edge
            Tier(westEdge, south + 5f, maxY, south + 5f + 0.5f, DivingRimH * 0.5f); // the step along the north edge
            // The first two nosings edge the platform, the next two the steps, each pushed 0.008
            // outward.
            Nosing(westEdge - 0.008f, south, westEdge - 0.008f, south + 5f + 0.008f, DivingRimH);
            Nosing(westEdge - 0.008f, south + 5f + 0.008f, maxY, south + 5f + 0.008f, DivingRimH);
            Nosing(westEdge - 0.5f - 0.008f, south, westEdge - 0.5f - 0.008f, south + 5f + 0.5f + 0.008f, DivingRimH * 0.5f);
            Nosing(westEdge - 0.5f - 0.008f, south + 5f + 0.5f + 0.008f, maxY, south + 5f + 0.5f + 0.008f, DivingRimH * 0.5f);

            // Either two recliners with a side table and two cup rings, or a couch.
            if (ctx.Chance(0.5f))
            {
                // The recliners sit at z = playX ∓ 0.8, turned to 270 and raised by DivingRimH,
                // with the side table centred between them at z = rx.
                float ryFront = playX - 0.8f;
                float ryBack = playX + 0.8f;
                float rx = playX;
                float px = maxY - 0.55f;
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Recliner(ctx, false), new Vector2(maxY - SkylightWell, ryFront), 270f, DivingRimH, true);
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Recliner(ctx, false), new Vector2(maxY - SkylightWell, ryBack), 270f, DivingRimH, true);
                ctx.Mesh(WoodKey).SolidBox(new Vector3(px, 0.75f + 2 * DecalLift, rx), new Vector3(0.75f, 0.62f, RiseH), 0, 1, true, false);
                ctx.Collider(new Vector3(px, 0.75f + 2 * DecalLift, rx), new Vector3(0.75f, 0.62f, RiseH), 0f);
                var glow = ctx.Mesh(VoidKey); var rim = ctx.Mesh(MetalKey);
                // Two cup rings on the table top; each glow disc is lifted 0.0005 above its metal
                // rim so the two surfaces do not overlap.
                foreach (float dx in new[] { -0.2f, -0.02f })
                {
                    var p = new Vector3(px + dx, 1.07f, rx);
                    rim.Cylinder(p, 0.05f, 0.006f, 16, true, false); glow.Cylinder(p + Vector3.up * 0.0005f, 0.04f, 0.006f, 16, true, false);
                }
            }
            else
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Couch(ctx, TbDepth, 3), new Vector2(maxY - GreatRoomFurred, playX), 270, DivingRimH, true);

            // A light switch on the south wall beside the steps.
            float sx = westEdge + 0.5f, sy = 0.75f;
            // The switch plate sits 0.006 out from the south wall, 0.5 m east of the west edge.
            trim.SolidBox(new Vector3(sx, sy, south + 0.006f), new Vector3(0.08f, 0.13f, 0.012f), 0f, 1f, true, false);
            var voidMesh = ctx.Mesh(VoidKey);
            // Four small dark marks, two rows (±0.03 in height) by two columns (±0.008 sideways).
            foreach (float lamp in new[] { -0.03f, 0.03f })
                foreach (float offset in new[] { -0.008f, 0.008f })
                    voidMesh.SolidBox(new Vector3(sx + offset, sy + lamp + VoidLift, south + 0.0125f), new Vector3(VoidLift, 0.01f, 0.002f), 0f, 1f, true, false);
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: great room platform in the south-east corner.");
        }

        /// <summary>Furs a wall span with its cuts; cuts sharing a lateral span are stacked, the lowest built by
        /// the furring and the rest filled in with blocks and arch lintels.</summary>
        static void BuildStacked(TileBuildContext ctx, WallPlan plan, WallFace f, float s0, float s1, float depth, List<Cut> cuts)
        {
            // Cuts whose S0 and S1 both match a group's first cut within 0.01 join that group;
            // otherwise they start a new one.
            var spans = new List<List<Cut>>();
            foreach (var c in cuts)
            {
                var same = spans.Find(l => Mathf.Abs(l[0].S0 - c.S0) < 0.01f && Mathf.Abs(l[0].S1 - c.S1) < 0.01f);
                if (same == null) spans.Add(new List<Cut> { c }); else same.Add(c);
            }
            var heights = new List<Cut>();
            foreach (var col in spans)
            {
                // Sorting by Y0 puts each group's lowest cut first.
                col.Sort((p, q) => p.Y0.CompareTo(q.Y0));
                heights.Add(col[0]);
            }
            // When no group holds more than one cut, all cuts go straight to BuildFurred and
            // nothing else is built.
            if (spans.TrueForAll(col => col.Count == 1)) { BuildFurred(ctx, plan, f, s0, s1, depth, heights); return; }
            var first = new List<Cut>(); var split = new List<(Cut, Cut)>();
            foreach (var col in spans)
                if (col.Count == 1) first.Add(col[0]);
                else
                {
                    var lowest = col[0];
                    // The lowest cut of a stacked group goes to BuildFurred flagged Custom; only
                    // it and the next cut up are paired for filling.
                    lowest.Custom = true;
                    first.Add(lowest);
                    split.Add((col[0], col[1]));
                }
            BuildFurred(ctx, plan, f, s0, s1, depth, first);
            float yaw = WallPlan.Yaw(f.A), h = ctx.H;
            var wall = ctx.Mesh(ctx.WallKey);
            // Block adds a wall box with a collider turned to the face yaw; it builds nothing if
            // any extent is under DecalLift (depth under 0.8 × DecalLift), so zero gaps between
            // cuts add nothing.
            void Block(float a, float b, float y0, float y1, float d0, float d1)
            {
                if (b - a < DecalLift || y1 - y0 < DecalLift || d1 - d0 < DecalLift * 0.8f) return;
                var c = f.Point((a + b) / 2f, (d0 + d1) / 2f, (y0 + y1) / 2f);
                var s = new Vector3(b - a, y1 - y0, d1 - d0);
                WallBox(ctx, wall, f, a, b, y0, y1, d0, d1); ctx.Collider(c, s, yaw);
            }
            foreach (var (lo, hi) in split)
            {
                // Fill between the lower and the upper cut, and above the upper one up to the ceiling.
                if (lo.Depth < depth) Block(lo.S0, lo.S1, lo.Y0, lo.Y1, 0, depth - lo.Depth);
                // Between the two cuts an arched lower cut gets a lintel plus backing; a square
                // one gets a solid full-depth block.
                if (lo.Arch)
                {
                    TileFactory.ArchLintel(ctx, wall, f.Point(0, depth, 0), f.A, f.N, lo.Depth, lo.S0, lo.S1, lo.Y1, hi.Y0, 0, false, yaw);
                    if (lo.Depth < depth) Block(lo.S0, lo.S1, lo.Y1, hi.Y0, 0, depth - lo.Depth);
                }
                else Block(lo.S0, lo.S1, lo.Y1, hi.Y0, 0, depth);
                // For an arched upper cut the backing runs to the ceiling and a lintel fills above
                // Y1; otherwise a solid block fills above it.
                if (hi.Depth < depth) Block(hi.S0, hi.S1, hi.Y0, hi.Arch ? h : hi.Y1, 0, depth - hi.Depth);
                if (hi.Arch) TileFactory.ArchLintel(ctx, wall, f.Point(0, depth, 0), f.A, f.N, hi.Depth, hi.S0, hi.S1, hi.Y1, h, 0, false, yaw);
                else Block(hi.S0, hi.S1, hi.Y1, h, 0, depth);
            }
        }

        /// <summary>The great room's walls: on the north wall a tall arched recess flanked by stacked bays; on the
        /// west and east walls an arched recess over a lower one, with a railed balcony.</summary>
        static void GreatRoomWalls(TileBuildContext ctx, WallPlan plan)
        {
            float h = ctx.H;
            var north = PerimFace(plan, Vector3.back);
            if (north != null)
            {
                // A 4.2 m central arch 5 m high, and on each side a bay 2.9 to 5.1 from mid with a
                // low cut and a high cut sharing its span, so BuildStacked pairs them.
                float mid = north.Len / 2f;
                var cuts = new List<Cut>
                {
                    new Cut { S0 = mid - 2.1f, S1 = mid + 2.1f, Y0 = 0, Y1 = 5f, Depth = GreatRoomFurred, Arch = true },
                    new Cut { S0 = mid - 5.1f, S1 = mid - 2.9f, Y0 = 0, Y1 = PrivateSideX, Depth = GreatRoomFurred },
                    new Cut { S0 = mid + 2.9f, S1 = mid + 5.1f, Y0 = 0, Y1 = PrivateSideX, Depth = GreatRoomFurred },
                    new Cut { S0 = mid - 5.1f, S1 = mid - 2.9f, Y0 = Eave, Y1 = Mathf.Min(h - GreatRoomFurred, 5.7f), Depth = OutpostWall },
                    new Cut { S0 = mid + 2.9f, S1 = mid + 5.1f, Y0 = Eave, Y1 = Mathf.Min(h - GreatRoomFurred, 5.7f), Depth = OutpostWall },
                };
                BuildStacked(ctx, plan, north, 0, north.Len, GreatRoomFurred, cuts);
                // Mouldings and a trim band centred on each side bay at mid ± 4, the middle of 2.9
                // to 5.1.
                foreach (float on in new[] { mid - 4f, mid + 4f })
                {
                    Moulding(ctx, north, on - 0.75f, on + 0.75f, 0.8f, 3.2f, 0, 1);
                    WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), north, on - 1.12f, on + 1.12f, 4.37f, 4.405f, 0.25f, 0.65f);
                }
            }
            foreach (var dir in new[] { Vector3.left, Vector3.right })
            {
                var side = PerimFace(plan, dir);
                if (side == null) continue;
                float openA = side.Lateral(new Vector3(0, 0, -ctx.HalfD)), openB = side.Lateral(new Vector3(0, 0, TbSlab));
                // The span runs from the south wall (z = -HalfD) to z = TbSlab along the side
                // face, clamped to the face.
                float p0 = Mathf.Max(0, Mathf.Min(openA, openB)), p1 = Mathf.Min(side.Len, Mathf.Max(openA, openB));
                float mid = (p0 + p1) / 2f;
                // Both cuts share one span: an arched upper recess from 3.4 and a shallow 0.12 m
                // recess from 0.9 to 2.9, with BuildStacked filling 2.9 to 3.4.
                var cuts = new List<Cut>
                {
                    new Cut { S0 = mid - 1.25f, S1 = mid + 1.25f, Y0 = 3.4f, Y1 = Mathf.Min(h - 0.5f, 5.8f), Depth = GreatRoomFurred, Arch = true },
                    new Cut { S0 = mid - 1.25f, S1 = mid + 1.25f, Y0 = 0.9f, Y1 = 2.9f, Depth = 0.12f },
                };
                BuildStacked(ctx, plan, side, p0, p1, GreatRoomFurred, cuts);
                // The balcony: a trim sill, spindles, and a top rail.
                var wood = ctx.Mesh("home_rail_wood");
                // The sill's top, 3.41, sits just above the arch's 3.4 base.
                WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), side, mid - 1.28f, mid + 1.28f, 3.37f, 3.41f, 0, 0.65f);
                // Spindles every 0.22 from mid - 1.1 to mid + 1.1, eleven in all; the 0.01 slack
                // keeps the last one despite float drift.
                for (float a = mid - 1.1f; a <= mid + 1.1f + 0.01f; a += 0.22f)
                    Geo.Spindle(wood, side.Point(a, 0.48f, 0), 3.41f, 4.25f, 0.025f);
                var railB = side.Point(mid - 1.25f, 0.48f, 4.28f);
                var railD = side.Point(mid + 1.25f, 0.48f, 4.28f);
                // The 2.5 m rail is centred between the span's end points and turned to the face
                // yaw.
                wood.SolidBox((railB + railD) / 2f, new Vector3(2.5f, 0.06f, 0.09f), WallPlan.Yaw(side.A), 1, true, true);
            }
            // Tray's result is ignored here and HomeCeiling is set regardless.
            Tray(ctx, 1);
            ctx.HomeCeiling = true;
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: great room walls (arched door recess, bays, balcony arches).");
        }
    }
}
