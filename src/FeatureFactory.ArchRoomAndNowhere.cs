/*
 * Builds Level 0 tile features. One is a fixed arched colonnade room with its rails, outlets and
 * furniture. The others are optional props that each return whether they were placed. Most props
 * make a bounded number of random attempts, test a candidate rectangle against the occupancy grid,
 * wall openings and wall claims, and claim the space before emitting any geometry, so later props
 * avoid it. Mesh output goes through ctx.Mesh material keys, colliders through ctx.Collider, and
 * areas that must stay free of ceiling panels are added to ctx.NoPanelZones. ReachNearestWall and
 * SpotClear serve HalfHeightWall, and FramePos serves RecursiveFrames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FeatureFactory
{
    private static void RohnerArchRoom(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The "L0D" biome id picks the alternate plaster and trim materials here, and further down
        // it adds grime and tears to the walls.
        bool dark = ctx.Biome.Id == "L0D";
        MeshBuilder plaster = ctx.Mesh(dark ? "rohner_offwhite_l0d" : "rohner_offwhite_l0");
        MeshBuilder trim = ctx.Mesh(dark ? "rohner_tan_l0d" : "rohner_tan_l0");
        float h = ctx.H;
        int cOlnas = 7;
        float zEnd = ArcZ0 + cOlnas * 4f;
        // SoundClear stays true only while the columns and beams are emitted. It is reset before
        // the rail, outlets and furniture are built.
        ctx.SoundClear = true;
        // The loop bound is inclusive, so cOlnas = 7 gives 8 columns at ArcZ0 + 0, 4, …, 28. That
        // makes one more column than beams, and zEnd is the last column's z.
        for (int cOlna = 0; cOlna <= cOlnas; cOlna++)
        {
            float z = ArcZ0 + cOlna * 4f;
            var center = new Vector3(2f, h * 0.5f, z);
            var size2 = new Vector3(0.55f, h, 0.55f);
            trim.SolidBox(center, size2, 0f, 1f, top: false, bottom: false);
            ctx.Collider(center, size2, 0f);
            // The no-panel zone is a 1.15 square around each 0.55 column, leaving about 0.3 of
            // clearance on each side.
            ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(2f, z, 0.575f * 2f, 0.575f * 2f));
        }

        float qX = 1.79f;
        float yX = 2.21f;
        for (int i = 0; i < cOlnas; i++)
        {
            // Each beam spans the gap between two columns. It is inset 0.275 (half a column) from
            // each column centre, so it runs 3.45 long with its middle zc at ArcZ0 + 4i + 2.
            float zq = ArcZ0 + i * 4f + 0.275f;
            float zy = ArcZ0 + (i + 1) * 4f - 0.275f;
            float zc = (zq + zy) * 0.5f;
            // Bottom describes the beam underside. Within 0.75 of zc it follows a circle of radius
            // 0.75, since 0.25 * 2.25 = 0.5625 = 0.75². Its peak is BeamY0 + 0.87 at zc and it
            // falls to BeamY0 + 0.12 at the arch ends. Outside the arch it is flat at BeamY0.
            float Bottom(float zb) =>
                Mathf.Abs(zb - zc) >= 0.75f
                    ? BeamY0
                    : BeamY0 + 0.12f + Mathf.Sqrt(0.25f * 2.25f - (zb - zc) * (zb - zc));
            Geo.Slab(ctx, plaster, new Vector3(2f, 0, zq), new Vector3(2f, 0, zy), 0.22f, 0f, 0.725f * 2f, 0.725f * 2f, collide: true, vScale: 4f);
            // The cut list is zq, the arch start, 19 interior points 0.075 apart, the arch end and
            // zy. That gives 23 values and 22 segments, with k = 1 and k = 22 being the flat parts
            // before and after the arch.
            var cuts = new List<float> { zq, zc - 0.75f };
            for (int k = 1; k < 20; k++)
            {
                cuts.Add(zc - 0.75f + 1.5f * k / 20f);
            }
            cuts.Add(zc + 0.75f);
            cuts.Add(zy);
            for (int k = 1; k < cuts.Count; k++)
            {
                float zA = cuts[k - 1], zB = cuts[k];
                // The 1e-4 tolerance keeps the arch endpoints, which come from float arithmetic,
                // counted as inside the arch.
                bool on = zA >= zc - 0.75f - 1e-4f && zB <= zc + 0.75f + 1e-4f;
                // Clamping 1e-4 inside the arch keeps Bottom on its circle branch and keeps the
                // square-root argument positive at the exact endpoints.
                float bA = on ? Bottom(Mathf.Clamp(zA, zc - 0.75f + 1e-4f, zc + 0.75f - 1e-4f)) : BeamY0;
                float bB = on ? Bottom(Mathf.Clamp(zB, zc - 0.75f + 1e-4f, zc + 0.75f - 1e-4f)) : BeamY0;
                // The first and last arch segments start and end at the same height as the top of
                // the end quads emitted below, so the arch surface meets those faces without a
                // gap.
                if (on && k == 2)
                {
                    bA = 2.7199998f;
                }
                if (on && k == cuts.Count - 2)
                {
                    bB = 2.7199998f;
                }
                // The two side faces use reversed point order so that the qX face points left and
                // the yX face points right. Each face spans from the local underside height up to
                // BeamY1.
                Geo.Panel(plaster, new Vector3(qX, 0, zB), new Vector3(qX, 0, zA), bB, BeamY1, bA, BeamY1, Vector3.left, 4f);
                Geo.Panel(plaster, new Vector3(yX, 0, zA), new Vector3(yX, 0, zB), bA, BeamY1, bB, BeamY1, Vector3.right, 4f);
                // The normal (0, -(zB-zA), bB-bA) is perpendicular to the segment direction (0,
                // bB-bA, zB-zA) in the YZ plane. For rising segments it tilts downward and toward
                // -z.
                Vector3 arcFaceNormal = new Vector3(0f, -(zB - zA), bB - bA).normalized;
                plaster.Quad(new Vector3(qX, bA, zA), new Vector3(yX, bA, zA),
                    new Vector3(yX, bB, zB), new Vector3(qX, bB, zB),
                    arcFaceNormal,
                    new Vector2(0f, zA / 2f), new Vector2(0.21f, zA / 2f),
                    new Vector2(0.21f, zB / 2f), new Vector2(0f, zB / 2f));
            }
            // Two vertical quads close the step between the flat underside at BeamY0 and the arch
            // ends. The one at zc-0.75 faces +z and the one at zc+0.75 faces -z, both looking into
            // the opening.
            foreach ((float zb, float rn) in new[] { (zc - 0.75f, 1f), (zc + 0.75f, -1f) })
            {
                plaster.Quad(new Vector3(qX, BeamY0, zb), new Vector3(qX, 2.7199998f, zb),
                    new Vector3(yX, 2.7199998f, zb), new Vector3(yX, BeamY0, zb),
                    new Vector3(0f, 0f, rn),
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            }
            plaster.FlatRect(qX, zq, yX, zy, BeamY1, true, 2f);
            // A single box collider covers the whole beam from BeamY0 to BeamY1, ignoring the arch
            // cut-out.
            ctx.Collider(new Vector3(2f, (BeamY0 + BeamY1) * 0.5f, zc), new Vector3(BeamT, BeamY1 - BeamY0, zy - zq), 0f);
            // Only odd beams (i = 1, 3, 5) get the pair of small home_trim boxes. They are
            // mirrored 0.115 either side of x = 2 and placed 1 before the beam's middle.
            if (i % 2 == 1)
            {
                foreach (float rn in new[] { -1f, 1f })
                {
                    ctx.Mesh("home_trim").SolidBox(
                        new Vector3(2f + rn * 0.115f, OutpostWall, zc - 1f),
                        new Vector3(0.01f, 0.16f, 0.1f), 0f, 1f, true, false);
                }
            }
        }
        // The whole colonnade strip is blocked in the grid, from x 1.55 to 2.45 and 0.5 beyond the
        // first and last columns, so later props stay off it.
        ctx.Grid.Mark(Rect.MinMaxRect(1.75f - 0.2f, ArcZ0 - 0.5f, 2.45f, zEnd + 0.5f), Cell.Blocked);
        ctx.SoundClear = false;
        // The rail, outlets and dark-biome wall grime and tears run after the colonnade so they
        // work on the tile's wall plan.
        RailAround(ctx, plan, RailKey(ctx), ThermoY, 0.07f, 0.025f);
        WallOutlets(ctx, plan, size);
        if (dark)
        {
            WallGrime(ctx, plan);
            WallTears(ctx, plan);
        }
        float hw = ctx.HalfW, hd = ctx.HalfD;
        // The bin and the first chair go along the -x side, 1.1 and 1.0 in from the edge. Their z
        // is random within a margin of the tile ends, and each gets a random rotation around 0–360
        // or 90 ± 15 degrees.
        FurnitureFactory.PlaceFixed(ctx, TrashBin(ctx), new Vector2(-hw + 1.1f, ctx.Range(-hd + 6f, hd - 6f)),
            ctx.Range(0f, 360f), baseY: 0f, rescale: true);
        FurnitureFactory.PlaceFixed(ctx, WoodChair(ctx), new Vector2(-hw + 1.0f, ctx.Range(-hd + 3f, -4f)),
            90f + ctx.Range(-15f, 15f), baseY: 0f, rescale: true);
        // A second chair is placed with probability GreatRoomFurred at x = 4.2.
        if (ctx.Chance(GreatRoomFurred))
        {
            FurnitureFactory.PlaceFixed(ctx, WoodChair(ctx), new Vector2(4.2f, ctx.Range(-8f, 8f)),
                ctx.Range(0f, 360f), baseY: 0f, rescale: true);
        }
    }

    /* A trim strand along every face, broken where an opening crosses
       its height, and claimed on the wall afterwards. */
    private static void RailAround(TileBuildContext ctx, WallPlan plan, string key,
        float y, float h, float proud)
    {
        var mesh = ctx.Mesh(key);
        foreach (WallFace f in plan.Faces)
        {
            // Faces shorter than Tread get no rail and no wall claim.
            if (f.Len < Tread)
            {
                continue;
            }
            List<(float, float)> blocked = new List<(float, float)>();
            foreach (OpeningRecord op in f.Openings)
            {
                // Only openings that overlap the rail band [y, y + h] break the rail. Each break
                // is the opening's lateral span widened by 0.06 on both sides, so an opening
                // centred at 3 with width 1 blocks 2.44 to 3.56.
                if (op.Bottom > y + h || op.Top < y)
                {
                    continue;
                }
                float o = f.Lateral(op.Center);
                blocked.Add((o - op.Width * 0.5f - 0.06f, o + op.Width * 0.5f + 0.06f));
            }
            // Breaks are sorted by their start so the runs can be emitted in one left-to-right
            // pass.
            blocked.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            float cur = PanelLift;
            foreach ((float bA, float bB) in blocked)
            {
                RailRun(mesh, f, cur, Mathf.Min(bA, f.Len - PanelLift), y, h, proud);
                // Taking the max keeps cur from moving backward when a break is nested inside or
                // overlaps an earlier, wider break.
                cur = Mathf.Max(cur, bB);
            }
            RailRun(mesh, f, cur, f.Len - PanelLift, y, h, proud);
            // The claim covers the full face length regardless of breaks, padded 0.05 above and
            // below the band, so later wall props avoid the rail height everywhere.
            plan.ClaimWall(f, 0f, f.Len, y - 0.05f, y + h + 0.05f);
        }
    }

    private static FurniturePiece TrashBin(TileBuildContext ctx)
    {
        var fp = new FurniturePiece("trash_bin");
        // The bin body is a cylinder. A rubber rim is lathed at 0.64 and a lumpy blob sits at 0.72
        // as the top, with a seed that varies per call so each bin differs.
        fp.Cylinder("rohner_bin", Vector3.zero, FeatureFactory.RiseH, 0.72f, 18, false, true);
        fp.Lathe("furn_rubber", new Vector3(0f, 0.64f, 0f),
            new[] { new Vector2(FeatureFactory.WallBand, 0f), new Vector2(0.255f, 0.06f), new Vector2(0.245f, 0.10f) }, 18, 0.004f);
        fp.Blob("furn_rubber", new Vector3(0f, 0.72f, 0f), new Vector3(0.22f, 0.06f, 0.22f),
            seed: 61 + ctx.RangeInt(0, 50), lumps: 0.12f);
        // The 0.76-tall collision box is centred at 0.38, so it rests on the piece's base at y =
        // 0.
        fp.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(0.5f, 0.76f, 0.5f), 0f);
        return fp;
    }

    private static FurniturePiece WoodChair(TileBuildContext ctx)
    {
        var fp = new FurniturePiece("wood_chair");
        // Four legs stand at the corners ±0.18 and run from the floor to PlatH, where the wood
        // seat and the teal pad sit.
        foreach (float sx in new[] { -0.18f, 0.18f })
        {
            foreach (float sz in new[] { -0.18f, 0.18f })
            {
                fp.Rod(WoodKey, new Vector3(sx, 0, sz), new Vector3(sx, FeatureFactory.PlatH, sz), 0.016f, segments: 8, caps: true);
            }
        }
        fp.Top(WoodKey, new Vector3(0f, FeatureFactory.PlatH + 0.01f, 0f), new Vector3(0.42f, 0.03f, 0.42f), 0.006f);
        fp.Top("rohner_teal", new Vector3(0f, FeatureFactory.PlatH + 0.045f, 0.01f), new Vector3(0.38f, 0.04f, 0.36f), 0.012f);
        foreach (float sx in new[] { -0.18f, 0.18f })
        {
            // The back posts rise from 0.46 to 0.98 and lean back from z = -0.18 to -0.22. The
            // three slats are set at about the posts' depth.
            fp.Rod(WoodKey, new Vector3(sx, 0.46f, -0.18f), new Vector3(sx, 0.98f, -0.22f), 0.016f, segments: 8, caps: true);
        }
        foreach (float lift in new[] { 0.66f, 0.80f, 0.94f })
        {
            fp.Top(WoodKey, new Vector3(0f, lift, -0.21f), new Vector3(0.38f, 0.04f, 0.02f), 0.004f);
        }
        fp.Collide(new Vector3(0f, 0.49f, 0f), new Vector3(0.42f, 0.98f, 0.42f), 0f);
        return fp;
    }

    private static bool PillarGrove(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Groves are never placed in tiny tiles or in the "OFF" biome.
        if (size == TileSize.Tiny || ctx.Biome.Id == "OFF")
        {
            return false;
        }
        for (int attempt = 0; attempt < 20; attempt++)
        {
            int cols = ctx.RangeInt(2, 4);
            int rows = ctx.RangeInt(2, 5);
            float s = ctx.Range(0.55f, 0.75f);
            float pitch = ctx.Range(2.2f, FeatureFactory.NookWallZ);
            // The footprint spans the outer edges of the outer pillars. For example, cols 3, pitch
            // 2.5 and s 0.6 give w = 2 * 2.5 + 0.6 = 5.6.
            float w = (cols - 1) * pitch + s;
            float d = (rows - 1) * pitch + s;
            // Failing to find a rectangle ends the whole feature rather than retrying with other
            // dimensions.
            if (!RandomRect(ctx, w, d, 1.4f, out Rect r))
            {
                return false;
            }
            // The rectangle is rejected if its GreatRoomFurred-grown version hits an opening
            // within 0.9, or if the slightly grown version is not walkable.
            if (plan.HitsOpening(Grow(r, FeatureFactory.GreatRoomFurred), 0.9f) ||
                !ctx.Grid.IsWalkable(Grow(r, 0.1f)))
            {
                continue;
            }
            // Every pillar cell, padded 0.2, is checked before any is claimed, so a grove is
            // placed whole or not at all.
            bool free = true;
            for (int ix = 0; ix < cols && free; ix++)
            {
                for (int iz = 0; iz < rows && free; iz++)
                {
                    free = ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(
                        r.xMin + s * 0.5f + ix * pitch, r.yMin + s * 0.5f + iz * pitch,
                        s + 0.2f, s + 0.2f));
                }
            }
            if (!free)
            {
                continue;
            }
            for (int ix = 0; ix < cols; ix++)
            {
                for (int iz = 0; iz < rows; iz++)
                {
                    float cx = r.xMin + s * 0.5f + ix * pitch;
                    float cz2 = r.yMin + s * 0.5f + iz * pitch;
                    Claim(ctx, OccupancyGrid.RectFromCenter(cx, cz2, s + 0.2f, s + 0.2f));
                    Pillar(ctx, cx, cz2, s);
                }
            }
            return true;
        }
        return false;
    }

    private static void Pillar(TileBuildContext ctx, float cx, float cz, float s)
    {
        // The pillar runs the full room height, so only its sides are meshed, with the tile's wall
        // material. The collider has the same size.
        var center = new Vector3(cx, ctx.H * 0.5f, cz);
        var size = new Vector3(s, ctx.H, s);
        ctx.Mesh(ctx.WallKey).BoxSides(center, size, ctx.WallV);
        ctx.Collider(center, size, 0f);
    }

    /* A flight of steps against a wall that climbs straight into the
       ceiling, with a void panel where it meets the roof and no ceiling
       panels over its foot. */
    private static bool StairToNowhere(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        float rise = ctx.H;
        // The step count rounds up so the steps reach the ceiling. With H = 3 and RiseH = 0.2,
        // count is 15. Fewer than 6 steps rejects the feature.
        int count = Mathf.CeilToInt(rise / FeatureFactory.RiseH);
        if (size == TileSize.Tiny || count < 6)
        {
            return false;
        }
        // Stairs are never placed in the "OFF" or "L0" biomes.
        if (ctx.Biome.Id == "OFF" ||
            ctx.Biome.Id == "L0")
        {
            return false;
        }
        float run = count * FeatureFactory.Tread;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            WallFace f = PickFace(ctx, plan, FeatureFactory.TbDepth, false);
            if (f == null)
            {
                return false;
            }
            float w = ctx.Range(1.4f, 1.7f);
            if (f.Len < w + 1f)
            {
                continue;
            }
            float center = ctx.Range(w * 0.5f + 0.5f, f.Len - w * 0.5f - 0.5f);
            // The claimed zone runs from CurbH out to the full run plus 0.1, and 0.1 wider than
            // the flight on each side.
            Rect zone = WallPlan.FaceRect(f, center - w * 0.5f - 0.1f, center + w * 0.5f + 0.1f,
                FeatureFactory.CurbH, FeatureFactory.CurbH + run + 0.1f);
            if (plan.HitsOpening(zone, FeatureFactory.GreatRoomFurred) || !Claim(ctx, zone))
            {
                continue;
            }
            float yaw = WallPlan.Yaw(f.A);
            for (int i = 0; i < count; i++)
            {
                // Step 0 sits nearest the wall and is the tallest, capped at the room height. Each
                // step further out is one RiseH lower, so the flight climbs toward the wall. Each
                // step is a solid block from the floor to its tread height.
                float topY = Mathf.Min((count - i) * FeatureFactory.RiseH, rise);
                float depth = FeatureFactory.CurbH + (i + 0.5f) * FeatureFactory.Tread;
                ctx.Solid(ctx.WallKey, f.Point(center, depth, topY * 0.5f),
                    new Vector3(w, topY, FeatureFactory.Tread), yaw, collider: true);
            }
            // The void box sits above the ceiling line at the wall, 0.55 out from the face, where
            // the top step meets the roof.
            ctx.Mesh(FeatureFactory.VoidKey).SolidBox(
                f.Point(center, 0.55f, rise + FeatureFactory.RiseH), new Vector3(w, 0.52f, 0.8f), yaw, 1f, false, true);
            // The no-panel strip covers the flight's width from CurbH to 0.95 out from the wall,
            // the part nearest the wall.
            ctx.NoPanelZones.Add(WallPlan.FaceRect(f, center - w * 0.5f, center + w * 0.5f,
                FeatureFactory.CurbH, 0.95f));
            return true;
        }
        return false;
    }

    /* A door leaf set against a wall that leads nowhere: an office door in
       the office biome, otherwise a colored leaf with glass, trim frame and
       handles. */
    private static bool DoorToNowhere(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Doors need at least about 3.8 of room height for the 3.2-tall leaf and its frame.
        if (ctx.H < 3.8000002f)
        {
            return false;
        }
        for (int attempt = 0; attempt < 30; attempt++)
        {
            WallFace f = PickFace(ctx, plan, 2.5f, false);
            if (f == null)
            {
                return false;
            }
            // FindSpan yields lo, the start of a 1.5-wide wall span clear from 0 to 3.35, so the
            // door is centred at lo + 0.75.
            if (!FindSpan(ctx, plan, f, 1.5f, 0f, 3.35f, FeatureFactory.TbSlab, out float lo))
            {
                continue;
            }
            float center = lo + 0.75f;
            // The floor in front of the door, from 0.2 to 0.9 out and 0.2 past each edge, must be
            // free.
            if (!ctx.Grid.IsFree(WallPlan.FaceRect(f, center - 0.75f - 0.2f, center + 0.75f + 0.2f, 0.2f, 0.9f)))
            {
                continue;
            }
            // The wall is claimed before any geometry is built, so nothing else uses that span.
            plan.ClaimWall(f, lo, lo + 1.5f, 0f, 3.35f);
            float yaw = WallPlan.Yaw(f.A);
            var leafPos = f.Point(center, 0.025f, 1.6f);
            var leafSize = new Vector3(1.5f, 3.2f, 0.05f);
            // In the "OFF" biome the office door replaces the whole styled build and only its
            // collider is added.
            if (ctx.Biome.Id == "OFF")
            {
                OfficeDoorLook(ctx, k => ctx.Mesh(k), f, center);
                ctx.Collider(leafPos, leafSize, yaw);
                return true;
            }
            (string glass, string colorKey, string trimKey, Vector3 vault, float specular) = FakeDoorStyle(ctx);
            ctx.Mesh(colorKey).SolidBox(leafPos, leafSize, yaw, 1f, top: true, bottom: false);
            // The leaf is 0.05 deep, centred 0.025 from the wall, so the glass quad at 0.052 sits
            // just in front of its face.
            FaceQuad(ctx.Mesh(glass), f, center - 0.75f, center + 0.75f, 0f, 3.2f, 0.052f,
                unitUv: true);
            ctx.Collider(leafPos, leafSize, yaw);
            if (!NoTrim(ctx))
            {
                TrimBuilder.Frame(ctx.Mesh(ctx.Biome.TrimKey), f, center, 1.5f, 0f, 3.2f, window: false,
                    lip: 0.006f);
            }
            if (ctx.Biome.Id == "OFF")
            {
                FakeDoorHandle(ctx, ctx.Mesh(trimKey), f, center + 0.75f - FeatureFactory.CurbH, 1.27f, 0.05f);
                OfficeFakeDoor(ctx.Mesh(FakeGlassKey), ctx.Mesh(trimKey), f, center, 1.5f, 3.2f, 0.05f, OfficeDoorLite(ctx));
            }
            else
            {
                // Handles depend on the biome. "HOME" doors get one handle at 1.27, plus one at
                // 1.6 with a 25% chance. Half of them use the metal material and home-style
                // handles. Other biomes get two handles, at 1.25 and 0.95.
                bool house = ctx.Biome.Id == "HOME";
                bool home = house && ctx.Chance(0.5f);
                foreach (float height in house ? (ctx.Chance(0.25f) ? new[] { 1.27f, 1.6f } : new[] { 1.27f })
                    : new[] { 1.25f, 0.95f })
                {
                    if (house)
                    {
                        HouseHandle(ctx.Mesh(home ? MetalKey : trimKey), f,
                            center + 0.75f - FeatureFactory.CurbH, height, 0.05f, home);
                    }
                    else
                    {
                        FakeDoorHandle(ctx, ctx.Mesh(trimKey), f, center + 0.54f, height, 0.05f);
                    }
                }
            }
            return true;
        }
        return false;
    }

    /* A small patch of missing ceiling tiles: a void box at roof level,
       kept clear of ceiling panels. */
    private static bool MissingCeilingTiles(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The seven patch sizes are width/depth pairs measured in GreatRoomFurred units, and one
        // is chosen at random.
        int[,] cuts = { { 1, 2 }, { 2, 1 }, { 1, 3 }, { 3, 1 }, { 2, 2 }, { 2, 3 }, { 3, 2 } };
        int k = ctx.RangeInt(0, cuts.GetLength(0));
        float w = cuts[k, 0] * FeatureFactory.GreatRoomFurred, h = cuts[k, 1] * FeatureFactory.GreatRoomFurred;
        // The patch is kept TbSlab inside every wall. If the tile is too small for the chosen
        // size, the feature fails without trying another size.
        float minX = -ctx.HalfW + FeatureFactory.TbSlab, maxX = ctx.HalfW - FeatureFactory.TbSlab - w;
        float minZ = -ctx.HalfD + FeatureFactory.TbSlab, maxZ = ctx.HalfD - FeatureFactory.TbSlab - h;
        if (maxX < minX || maxZ < minZ)
        {
            return false;
        }
        float x = ctx.Range(minX, maxX);
        float z = ctx.Range(minZ, maxZ);
        float roof = ctx.H;
        // The 0.52-tall void box has its bottom at roof - PanelLift.
        ctx.Mesh(FeatureFactory.VoidKey).SolidBox(new Vector3(x + w * 0.5f, roof - FeatureFactory.PanelLift + 0.26f, z + h * 0.5f),
            new Vector3(w, 0.52f, h), 0f, 1f, false, true);
        // Rect takes the min corner, so (x, z, w, h) matches the box footprint.
        ctx.NoPanelZones.Add(new Rect(x, z, w, h));
        return true;
    }

    /* A lone pillar somewhere in the open floor, claimed so other props
       stay off it. */
    private static bool LoneColumn(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Centres are kept 1.2 from every wall. Tiles with less than that on either axis get no
        // column.
        float hx = ctx.HalfW - 1.2f, hz = ctx.HalfD - 1.2f;
        if (hx <= 0f || hz <= 0f)
        {
            return false;
        }
        for (int attempt = 0; attempt < 30; attempt++)
        {
            float s = ctx.Range(0.75f, 1.1f), cx = ctx.Range(-hx, hx), cz = ctx.Range(-hz, hz);
            // The claim is 0.2 larger than the pillar, so neighbouring props keep a small gap.
            if (!Claim(ctx, OccupancyGrid.RectFromCenter(cx, cz, s + 0.2f, s + 0.2f)))
            {
                continue;
            }
            Pillar(ctx, cx, cz, s);
            return true;
        }
        return false;
    }

    /* A half-height wall stub, either standing out from a perimeter wall
       or stretched to the nearest wall, with a baseboard and a cap rail. */
    private static bool HalfHeightWall(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size != TileSize.Large)
        {
            return false;
        }
        // The 1.5 margin bounds the random free-standing centre. Tiles without that room on either
        // axis get no stub.
        float hx = ctx.HalfW - 1.5f, hz = ctx.HalfD - 1.5f;
        if (hx <= 0f || hz <= 0f)
        {
            return false;
        }
        // In "L0" and "L0D", 75% of calls try to grow the stub out from a perimeter wall.
        bool outpost = (ctx.Biome.Id == "L0" ||
            ctx.Biome.Id == "L0D") && ctx.Chance(0.75f);
        for (int attempt = 0; attempt < 30; attempt++)
        {
            // In this method h is the stub's length along its axis and t is its height.
            float h = ctx.Range(1f, 3f), t = ctx.Range(1f, 1.4f);
            bool horiz = ctx.Chance(0.5f);
            float cx = ctx.Range(-hx, hx), cz = ctx.Range(-hz, hz);
            // Only the first 24 attempts try the perimeter-wall anchor. The last 6 fall back to
            // the nearest-wall search.
            if (outpost && attempt < 24)
            {
                List<WallFace> outerFaces = plan.Faces.FindAll(f => f.Perimeter && f.Len > 2f);
                if (outerFaces.Count == 0)
                {
                    // With no perimeter face longer than 2, the anchor is switched off for the
                    // rest of the call and this attempt is used up.
                    outpost = false;
                    continue;
                }
                WallFace face = outerFaces[ctx.RangeInt(0, outerFaces.Count)];
                float at = ctx.Range(0.9f, face.Len - 0.9f);
                if (!plan.WallFree(face, at - FeatureFactory.OutpostWall, at + FeatureFactory.OutpostWall, 0f, t + 0.1f))
                {
                    continue;
                }
                // The centre lies half the stub's length out from the face at floor level, so the
                // stub runs along the wall normal and starts at the wall.
                Vector3 on = face.Point(at, h * 0.5f, 0f);
                cx = on.x;
                cz = on.z;
                horiz = Mathf.Abs(face.N.x) > 0.5f;
                float rw = horiz ? h : 0.2f, rl = horiz ? 0.2f : h;
                // The footprint is shifted 0.05 away from the wall and shortened 0.1 along the
                // stub, so it does not overlap the wall cell. It is widened 0.2 across.
                if (!Claim(ctx, OccupancyGrid.RectFromCenter(cx + face.N.x * 0.05f, cz + face.N.z * 0.05f,
                    rw + (horiz ? -0.1f : 0.2f), rl + (horiz ? 0.2f : -0.1f))))
                {
                    continue;
                }
                plan.ClaimWall(face, at - FeatureFactory.OutpostWall, at + FeatureFactory.OutpostWall, 0f, t + 0.1f);
            }
            else if (!ReachNearestWall(ctx, plan, ref cx, ref cz, ref h, ref horiz, t))
            {
                continue;
            }
            // A stub is always 0.2 thick, and horiz decides which of x or z carries its length.
            float w = horiz ? h : 0.2f, l = horiz ? 0.2f : h;
            var center = new Vector3(cx, t * 0.5f, cz);
            ctx.Mesh(ctx.WallKey).BoxSides(center, new Vector3(w, t, l), ctx.WallV);
            ctx.Collider(center, new Vector3(w, t, l), 0f);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // The baseboard is 0.135 tall and 0.04 wider than the stub. The cap rail is 0.04 thick
            // and uses the rail material in "L0"/"L0D" and the biome trim elsewhere.
            if (!NoBaseboard(ctx))
            {
                trim.SolidBox(new Vector3(cx, 0.0675f, cz),
                    new Vector3(w + 0.04f, 0.135f, l + 0.04f), 0f, 1f, true, false);
            }
            (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D" ? ctx.Mesh(FeatureFactory.RailKey(ctx)) : trim).SolidBox(
                new Vector3(cx, t + FeatureFactory.PanelLift, cz),
                new Vector3(w + 0.05f, 0.04f, l + 0.05f), 0f, 1f, true, true);
            return true;
        }
        return false;
    }

    /* Moves or lengthens a stub so it meets the nearest wall that is clear
       behind it, nearest first. */
    private static bool ReachNearestWall(TileBuildContext ctx, WallPlan plan,
        ref float cx, ref float cz, ref float len, ref bool alongX, float h)
    {
        Vector3 center = new Vector3(cx, 0f, cz);
        List<(float, Vector3, WallFace, float, float)> best = new();
        foreach (Vector3 d in new[] { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
        {
            // clear is the distance from the centre to the stub's surface in direction d. It is
            // half the length along the stub's axis and half the 0.2 thickness across it.
            float clear = Mathf.Abs(d.x) > 0.5f == alongX ? len * 0.5f : 0.1f;
            foreach (WallFace f in plan.Faces)
            {
                float den = Vector3.Dot(d, f.N);
                // Only faces whose normal points back against d, with a dot product of at most
                // -0.95, can be reached in that direction.
                if (den > -0.95f)
                {
                    continue;
                }
                // ts is the distance along d from the centre to the face's plane, and near is the
                // gap between the stub's surface and that plane. Gaps at or below PanelLift, or
                // above 3, are skipped.
                float ts = Vector3.Dot(f.O - center, f.N) / den;
                float near = ts - clear;
                if (near <= FeatureFactory.PanelLift || near > 3f)
                {
                    continue;
                }
                // The hit point must lie at least TbSlab inside both ends of the face.
                float s = f.Lateral(center + d * ts);
                if (s < FeatureFactory.TbSlab || s > f.Len - FeatureFactory.TbSlab)
                {
                    continue;
                }
                if (SpotClear(plan, f, s, h))
                {
                    best.Add((near, d, f, s, ts));
                }
            }
        }
        // Candidates are tried in order of increasing gap, so the closest reachable wall wins
        // unless its footprint cannot be claimed.
        best.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        foreach ((float near, Vector3 d, WallFace f, float s, float ts) in best)
        {
            bool hAxisD = Mathf.Abs(d.x) > 0.5f;
            float nLen;
            Vector3 nc;
            if (hAxisD == alongX)
            {
                /* Along the stub's own axis: the near end grows to the
                   wall. */
                nLen = len + near;
                // Only the near end moves. For example, len 2 with a wall 2.5 ahead gives near
                // 1.5, nLen 3.5 and a centre shift of 0.75, putting the near end at 0.75 + 1.75 =
                // 2.5.
                nc = center + d * (near * 0.5f);
            }
            else
            {
                /* Across the stub's axis: the stub moves until it meets
                   the wall. */
                nLen = len;
                // The length is kept and the centre is moved along d to len/2 short of the face
                // plane.
                nc = center + d * (ts - len * 0.5f);
            }
            // The claimed footprint is pulled back 0.06 from the wall and shortened 0.12, so it
            // stays off the wall's own cells. Its width is Tread.
            Vector3 nc2 = nc - d * 0.06f;
            float nl = nLen - 0.12f;
            if (!Claim(ctx, OccupancyGrid.RectFromCenter(nc2.x, nc2.z,
                hAxisD ? nl : FeatureFactory.Tread, hAxisD ? FeatureFactory.Tread : nl)))
            {
                continue;
            }
            // A 0.4-wide strip of the wall is claimed up to the stub's height plus 0.1, so wall
            // props avoid the joint.
            plan.ClaimWall(f, s - 0.2f, s + 0.2f, 0f, h + 0.1f);
            cx = nc.x;
            cz = nc.z;
            len = nLen;
            alongX = hAxisD;
            return true;
        }
        /* No wall reaches at any end (a free-standing stub): claim the
           anchored rectangle as-is. */
        return Claim(ctx, OccupancyGrid.RectFromCenter(cx, cz,
            (alongX ? len : 0.2f) + 0.2f, (alongX ? 0.2f : len) + 0.2f));
    }

    private static bool SpotClear(WallPlan plan, WallFace f, float s, float h)
    {
        foreach (OpeningRecord op in f.Openings)
        {
            // A spot is blocked by an opening within its half-width plus 0.25 laterally whose
            // bottom is below the stub top plus 0.1.
            if (Mathf.Abs(f.Lateral(op.Center) - s) < op.Width * 0.5f + 0.25f && op.Bottom < h + 0.1f)
            {
                return false;
            }
        }
        foreach (WallPlan.WallClaim c in plan.Claims)
        {
            // A spot is also blocked by an existing claim on the same face that overlaps s ± 0.2
            // and starts below the stub top plus 0.1.
            if (c.Face == f && s + 0.2f > c.S0 && s - 0.2f < c.S1 && c.Y0 < h + 0.1f)
            {
                return false;
            }
        }
        return true;
    }

    /* A row of free-standing trim frames, each one narrower and lower
       than the one before it. */
    private static bool RecursiveFrames(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < 3.2f)
        {
            return false;
        }
        int count = ctx.RangeInt(3, 6);
        // span is the distance from the first frame to the last. Frames are one GreatRoomFurred
        // apart along the chosen axis.
        float span = (count - 1) * FeatureFactory.GreatRoomFurred;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            bool alongX = ctx.Chance(0.5f);
            float halfAlong = alongX ? ctx.HalfW : ctx.HalfD;
            float halfAcross = alongX ? ctx.HalfD : ctx.HalfW;
            // The row keeps 0.8 from the walls along its axis and 1.2 across it. If either range
            // collapses, the attempt is retried with a new axis.
            float minA = -halfAlong + 0.8f, maxA = halfAlong - 0.8f - span;
            float minC = -halfAcross + 1.2f, maxC = halfAcross - 1.2f;
            if (maxA <= minA || maxC <= minC)
            {
                continue;
            }
            float along = ctx.Range(minA, maxA);
            float across = ctx.Range(minC, maxC);
            Vector3 side = alongX ? Vector3.forward : Vector3.right;
            bool clear = true;
            var rects = new List<Rect>();
            for (int i = 0; i < count && clear; i++)
            {
                // Each frame is 0.1 narrower per side and 0.12 lower than the one before it. Frame
                // 0 has half-width 0.8 and top 3.2; frame 3 has 0.5 and 2.84.
                float half = 0.8f - 0.1f * i;
                Vector3 p = FramePos(alongX, along + i * FeatureFactory.GreatRoomFurred, across);
                // Each footprint is a 0.12-thin strip across the row, 0.1 wider than the opening
                // on each side.
                Rect r = alongX
                    ? new Rect(p.x - 0.06f, p.z - half - 0.1f, 0.12f, 2f * (half + 0.1f))
                    : new Rect(p.x - half - 0.1f, p.z - 0.06f, 2f * (half + 0.1f), 0.12f);
                if (!ctx.Grid.IsWalkable(r) || plan.HitsOpening(r, 0.8f))
                {
                    clear = false;
                }
                rects.Add(r);
            }
            if (!clear)
            {
                continue;
            }
            // Cells are only reserved once every frame's footprint has passed the checks.
            foreach (var fr in rects) ctx.Grid.Mark(fr, Cell.Reserved);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            float yaw = WallPlan.Yaw(side);
            for (int i = 0; i < count; i++)
            {
                float half = 0.8f - 0.1f * i;
                float top = 3.2f - 0.12f * i;
                Vector3 p = FramePos(alongX, along + i * FeatureFactory.GreatRoomFurred, across);
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    // The posts sit at ±(half + 0.05) and rise to top + 0.11. The lintel above
                    // spans 2 * half + 0.22, reaching over the posts' outer edges.
                    trim.SolidBox(p + side * (sgn * (half + 0.05f)) + Vector3.up * ((top + 0.11f) * 0.5f),
                        new Vector3(0.11f, top + 0.11f, 0.11f), yaw, 1f, true, false);
                }
                trim.SolidBox(p + Vector3.up * (top + 0.055f),
                    new Vector3(2f * half + 0.22f, 0.11f, 0.11f), yaw, 1f, true, false);
            }
            return true;
        }
        return false;
    }

    private static Vector3 FramePos(bool alongX, float along, float across)
    {
        // FramePos maps the along/across coordinates onto x/z according to which axis the row
        // follows.
        return alongX ? new Vector3(along, 0f, across) : new Vector3(across, 0f, along);
    }

    /* A lowered soffit box along a perimeter wall, its underside a flat
       patch of ceiling. */
    private static bool LowSoffit(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.Biome.Id == "OFF")
        {
            return false;
        }
        // The drop must fit at least Tread below the ceiling after NookWallZ is reserved.
        // Otherwise there is no soffit.
        float max = ctx.H - FeatureFactory.NookWallZ;
        if (max < FeatureFactory.Tread)
        {
            return false;
        }
        List<WallFace> outer = new List<WallFace>();
        foreach (WallFace f in plan.Faces)
        {
            if (f.Perimeter)
            {
                outer.Add(f);
            }
        }
        if (outer.Count == 0)
        {
            return false;
        }
        // The drop is chosen once before the attempts, so every attempt uses the same underside
        // height botY.
        float drop = ctx.Range(FeatureFactory.Tread, Mathf.Min(FeatureFactory.GreatRoomFurred, max));
        float botY = ctx.H - drop;
        for (int attempt = 0; attempt < 30; attempt++)
        {
            WallFace f = outer[ctx.RangeInt(0, outer.Count)];
            float w = ctx.Range(2.5f, FeatureFactory.PlatX);
            if (f.Len < w + 1f)
            {
                continue;
            }
            float depth = ctx.Range(2f, 3.5f);
            float center = ctx.Range(w * 0.5f + 0.5f, f.Len - w * 0.5f - 0.5f);
            // The box covers w along the face and extends depth out from it. It must lie inside
            // the tile and keep 0.8 from openings.
            Rect r = WallPlan.FaceRect(f, center - w * 0.5f, center + w * 0.5f, 0f, depth);
            if (!ctx.Grid.InsideTile(r) || plan.HitsOpening(r, 0.8f))
            {
                continue;
            }
            Vector2 c = r.center;
            var pos = new Vector3(c.x, (botY + ctx.H) * 0.5f, c.y);
            var box = new Vector3(r.width, drop, r.height);
            // The box runs from botY up to the ceiling. Its sides use the wall material, and its
            // underside is a ceiling-material flat rectangle at botY. The footprint is kept free
            // of ceiling panels.
            ctx.Mesh(ctx.WallKey).BoxSides(pos, box, ctx.WallV);
            ctx.Mesh(ctx.CeilingKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, botY, false, 1.2f);
            ctx.Collider(pos, box, 0f);
            ctx.NoPanelZones.Add(r);
            return true;
        }
        return false;
    }
}
