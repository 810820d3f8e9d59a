/*
 * Builds flooded two-level Poolrooms geometry on a tile, driven through the shared
 * TileBuildContext, which hands out meshes by key and creates colliders, children and random
 * values. BuildPrSpiralTile is the entry point. It calls PrFloodedFloor for the lower floor and
 * basin, then builds the upper slab, ceiling, central column, a stair and landing made of Wedge
 * sectors, a railing, perimeter walls, the PrTunnelArch mouth, sconces, furniture, AI nodes and
 * scrap spawns. PrFaces and PrFace turn upper-floor door slots into wall face segments for the
 * wall dressing pass. ctx.SoundClear is set true only while the column, stair and railing are
 * built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    // ---- Poolrooms / flooded floor (L0) ------------------------------------

    /// <summary>Floor at y0 up to zL, then a flooded basin one metre lower
    /// from zL to the back wall, walled on all four sides, with a trim line
    /// at the upper floor edge and pool water over the basin.</summary>
    private static void PrFloodedFloor(TileBuildContext ctx, float y0, float zL)
    {
        float hw = ctx.HalfW, hd = ctx.HalfD;
        // yT is the basin floor, one metre below y0. iw and id pull the basin in by Inset so it
        // ends at the inside faces of the walls.
        float yT = y0 - 1f, thick = 2f;
        float iw = hw - Inset, id = hd - Inset;

        var mb = ctx.Mesh(ctx.FloorKey);
        var mw = ctx.Mesh(ctx.WallKey);
        string tag = ctx.Biome.FloorTag;

        mb.FlatRect(-hw, -hd, hw, zL, y0, true, thick);
        // The box spans from yT - 0.5 up to y0, so it fills the whole step under the upper strip.
        // Its depth zL + hd runs from the front edge to zL; for example, hd = 10 and zL = -5.4
        // give depth 4.6, centred at z = -7.7.
        SafeTag(ctx.Collider(new Vector3(0, (y0 + yT - 0.5f) / 2f, (-hd + zL) / 2f),
                new Vector3(ctx.Spec.W, y0 - yT + 0.5f, zL + hd),
                0f, null).gameObject, tag);

        mb.FlatRect(-iw, zL, iw, id, yT, true, thick);           // basin floor to the wall inside faces
        // A 0.5-thick slab under the basin, full width, running from zL to the tile's back edge
        // hd.
        SafeTag(ctx.Collider(new Vector3(0, yT - L0PillarChance, (zL + hd) / 2f),
                new Vector3(ctx.Spec.W, 0.5f, hd - zL), 0f, null).gameObject, tag);

        // Four walls, each from yT up to y0, enclose the basin: a riser at zL, two side walls at
        // ±iw and a back wall at id, each turned toward the basin.
        mw.WallRect(new Vector3(0, 0, zL), Vector3.forward, -iw, iw, yT, y0, 0f, thick, thick);
        mw.WallRect(new Vector3(-iw, 0, 0), Vector3.right, zL, id, yT, y0, 0f, thick, thick);
        mw.WallRect(new Vector3(iw, 0, 0), Vector3.left, -id, -zL, yT, y0, 0f, thick, thick);
        mw.WallRect(new Vector3(0, 0, id), Vector3.back, -iw, iw, yT, y0, 0f, thick, thick);

        // These fill the band between the outer tile edge and the inset walls on the left, right
        // and back, so nothing can pass beside the basin walls. The zero y sizes are replaced in
        // the loop by the one-metre drop.
        Vector3[] centres = [new(-hw + 0.05f, 0, (zL + hd) / 2f), new(hw - 0.05f, 0, (zL + hd) / 2f),
                             new(0, 0, hd - 0.05f)];
        Vector3[] sizes = [new(Inset, 0, hd - zL), new(Inset, 0, hd - zL), new(ctx.Spec.W, 0, Inset)];
        for (int i = 0; i < 3; i++)
            ctx.Collider(new Vector3(centres[i].x, (y0 + yT) / 2f, centres[i].z),
                         new Vector3(sizes[i].x, y0 - yT, sizes[i].z), 0f, null);

        // A trim line along the edge of the upper floor.
        ctx.Mesh("home_trim").SweepTube([new(-iw, y0 - 0.02f, zL), new(iw, y0 - 0.02f, zL)], 0.055f, 10, false, false);

        // Water covers the same inset rectangle as the basin floor, from zL to id.
        FeatureFactory.PoolWaterAt(ctx, Rect.MinMaxRect(-iw, zL, iw, id), y0, 1f);
    }

    // ---- Poolrooms walls (L0) -----------------------------------------------

    private static WallFace PrFace(Side side, TileBuildContext ctx, float a, float b, float y)
    {
        // Places a span [a, b] along one side on the inset boundary plane, with the normal facing
        // into the room. O is one end and A runs Len = b - a toward the other end. For example,
        // North with a = -3 and b = 2 starts at x = 2 and runs 5 m along -x to x = -3. Any side
        // other than North, South or East falls to the West case.
        float hw = ctx.HalfW, hd = ctx.HalfD, ins = Inset;
        return side switch
        {
            Side.North => new WallFace { O = new Vector3(b, y, hd - ins), N = Vector3.back, A = Vector3.left, Len = b - a, Perimeter = true },
            Side.South => new WallFace { O = new Vector3(a, y, -(hd - ins)), N = Vector3.forward, A = Vector3.right, Len = b - a, Perimeter = true },
            Side.East => new WallFace { O = new Vector3(hw - ins, y, a), N = Vector3.left, A = Vector3.forward, Len = b - a, Perimeter = true },
            _ => new WallFace { O = new Vector3(-(hw - ins), y, b), N = Vector3.right, A = Vector3.back, Len = b - a, Perimeter = true },
        };
    }

    /// <summary>Face segments on one side, split around the opening of each
    /// door on that side.</summary>
    private static IEnumerable<WallFace> PrFaces(TileBuildContext ctx, Side side, List<Slot> doors, float y)
    {
        // North/South run along X (half-width hw); East/West along Z (half-depth hd).
        float half = (side is Side.North or Side.South ? ctx.HalfW : ctx.HalfD) - Inset;
        // prev is where the next uncovered span begins, starting at the low end of the side.
        float prev = -half;
        var offs = new List<float>();
        // Only doors on this side count. Sorting lets the gaps be walked once from low to high.
        foreach (var dr in doors) if (dr.Side == side) offs.Add(dr.Offset);
        offs.Sort();
        foreach (float o in offs)
        {
            // Each door clears OfficeDoorW + 0.3 on both sides of its offset. The span before it
            // is kept only when it is longer than NarrowRampHalf, so slivers and the negative
            // spans left by overlapping doors are dropped.
            if (o - OfficeDoorW - 0.3f - prev > NarrowRampHalf) yield return PrFace(side, ctx, prev, o - OfficeDoorW - 0.3f, y);
            // The next span starts at the far edge of this door's cleared opening.
            prev = o + OfficeDoorW + 0.3f;
        }
        // The last span runs from the final door to the far end of the side, under the same length
        // test.
        if (half - prev > NarrowRampHalf) yield return PrFace(side, ctx, prev, half, y);
    }

    /// <summary>Pitch-black tunnel mouth on the back wall: a void rectangle
    /// topped by a half-disc, framed by a wall-material arch and two jambs.</summary>
    private static void PrTunnelArch(TileBuildContext ctx, float x, float bottom, float spring, float r)
    {
        // Just inside the boundary plane (hd - ins).
        float z = ctx.HalfD - Inset - 0.004f;
        // The opening is drawn in the void material, and its frame in the wall material.
        var mv = ctx.Mesh("feat_void");
        var mo = ctx.Mesh(ctx.WallKey);
        // The rectangular part of the opening runs from bottom to spring and is 2r wide, facing -z
        // into the tile.
        mv.Quad(new Vector3(x - r, bottom, z), new Vector3(x - r, spring, z), new Vector3(x + r, spring, z), new Vector3(x + r, bottom, z),
                Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        const int segs = 18;
        for (int i = 0; i < segs; i++)
        {
            // The 18 slices sweep the angle from 0 to π, tracing the half-disc above spring from
            // +x over to -x.
            float a0 = Mathf.PI * i / segs, a1 = Mathf.PI * (i + 1) / segs;
            Vector3 P0 = new(x + Mathf.Cos(a0) * r, spring + Mathf.Sin(a0) * r, z);
            Vector3 P1 = new(x + Mathf.Cos(a1) * r, spring + Mathf.Sin(a1) * r, z);
            Vector3 C = new(x, spring, z);
            // Repeating P1 makes the quad a fan triangle from the arch centre.
            mv.Quad(C, P0, P1, P1, Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);

            // The frame ring is 0.22 wider than the opening and sits 0.05 nearer the room. Q0 and
            // Q1 are the inner edge moved by the same 0.05.
            Vector3 P2 = new(x + Mathf.Cos(a0) * (r + 0.22f), spring + Mathf.Sin(a0) * (r + 0.22f), z - 0.05f);
            Vector3 P3 = new(x + Mathf.Cos(a1) * (r + 0.22f), spring + Mathf.Sin(a1) * (r + 0.22f), z - 0.05f);
            Vector3 Q0 = P0 + Vector3.back * 0.05f, Q1 = P1 + Vector3.back * 0.05f;
            // The front face of the ring has UVs from x and y halved, giving one texture repeat
            // per 2 m.
            mo.Quad(Q0, P2, P3, Q1, Vector3.back, new Vector2(Q0.x / 2f, Q0.y / 2f), new Vector2(P2.x / 2f, P2.y / 2f),
                    new Vector2(P3.x / 2f, P3.y / 2f), new Vector2(Q1.x / 2f, Q1.y / 2f));
            // This is the soffit strip between the frame face and the void plane, its normal
            // pointing toward the arch centre.
            mo.Quad(Q0, Q1, Q1 + Vector3.forward * 0.05f, Q0 + Vector3.forward * 0.05f,
                    (C - (P0 + P1) / 2f).normalized, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }
        foreach (float s in new[] { -1f, 1f })
        {
            float inX = x + s * r, outX = x + s * (r + 0.22f);
            // Each jamb fills the 0.22 band beside the opening, from bottom to spring. Its depth
            // and centre match the ring's 0.05 offset.
            mo.SolidBox(new Vector3((inX + outX) / 2f, (bottom + spring) / 2f, z - 0.025f),
                new Vector3(0.22f, spring - bottom, 0.05f), 0f, 2f, false, false);
        }
    }

    // ---- Spiral tile --------------------------------------------------------

    /// <summary>Spiral Poolroom tile: a flooded lower level linked to the
    /// upper floor by a spiral stair wound round a central column, a railed
    /// landing at the top, a tunnel arch, sconces, AI nodes and scrap
    /// spawns.</summary>
    private static void BuildPrSpiralTile(TileBuildContext ctx)
    {
        TileSpec spec = ctx.Spec;
        BiomeDef biome = ctx.Biome;
        float height = ctx.H;
        float drop = spec.Drop;
        float hw = ctx.HalfW, hd = ctx.HalfD;
        // yLow is the lower floor, and yPit is the basin floor one metre lower, which is the yT
        // that PrFloodedFloor derives. The front 4.6 m up to zL stays dry floor, and the stair is
        // centred at z = 2.3.
        float yLow = -drop;
        float yPit = yLow - 1f;
        float thick = 2f;
        float zL = -hd + 4.6f;
        Vector3 centre = new(0, 0, 2.3f);

        // Dir turns an angle in degrees into a unit direction in XZ: 0° gives +x and 90° gives +z.
        static Vector3 Dir(float deg) => new(Mathf.Cos(deg * Mathf.Deg2Rad), 0f, Mathf.Sin(deg * Mathf.Deg2Rad));

        ctx.Mesh(ctx.FloorKey);
        var mw = ctx.Mesh(ctx.WallKey);
        var mc = ctx.Mesh(ctx.CeilingKey);
        PrFloodedFloor(ctx, yLow, zL);
        // The upper floor sits at y = 0, with a hole of radius SpiralHole around the stair centre.
        PrSlabWithHole(ctx, centre, SpiralHole, 0f);
        mc.FlatRect(-hw, -hd, hw, hd, height, false, thick);
        ctx.Collider(new Vector3(0, height - RedTubeChance, 0), new Vector3(spec.W, 0.12f, spec.D), 0f, null);
        // This flag is set true only for the column, stair and railing, and cleared again before
        // the perimeter walls.
        ctx.SoundClear = true;

        // Central column, collided as two overlapping boxes.
        mw.Cylinder(new Vector3(centre.x, yPit, centre.z), 1f, height - yPit, 40, false, false, thick);
        // A square and the same square turned 45° together form an octagon standing in for the
        // radius-1 column.
        foreach (float rot in new[] { 0f, 45f })
            ctx.Collider(new Vector3(centre.x, (yPit + height) / 2f, centre.z), new Vector3(1.86f, height - yPit, 1.86f), rot, null);

        // Spiral treads from the pit floor up to the upper floor.
        float rise = -yPit;
        // The stair climbs from the pit floor to y = 0, in steps no taller than 0.27. For example,
        // drop = 3 gives rise 4, ceil(14.8) = 15 steps and stepH ≈ 0.267.
        int steps = Mathf.CeilToInt(rise / 0.27f);
        float stepH = rise / steps;
        float start = -101f;
        var treads = ctx.Mesh(ctx.FloorKey);
        var trim = ctx.Mesh("home_trim");
        for (int s = 0; s < steps; s++)
        {
            float top = yPit + (s + 1) * stepH;
            // Each tread is at most 0.3 thick, clamped so it never reaches below the pit floor.
            float bot = Mathf.Max(yPit, top - 0.3f);
            float from = start + s * SpiralStep, to = from + SpiralStep;
            Wedge(treads, trim, centre, from, to, 1f, SpiralOuter, top, bot);
            const float rad = 2.05f;
            // The collider sits at radius 2.05 at the tread's mid-angle. len is the chord of
            // SpiralStep at that radius, grown 8% so neighbouring boxes overlap. The yaw
            // -(mid-angle) lays the box's z along the tangent, so the 2.1 width runs radially from
            // about 1.0 to 3.1.
            Vector3 pos = centre + Dir((from + to) / 2f) * rad + Vector3.up * ((top + bot) / 2f);
            float len = 2f * rad * Mathf.Sin(SpiralStep / 2f * Mathf.Deg2Rad) * 1.08f;
            SafeTag(ctx.Collider(pos, new Vector3(2.1f, top - bot, len), -(from + to) / 2f, null).gameObject, biome.FloorTag);
        }

        // Landing at the top of the stair.
        float land0 = start + steps * SpiralStep, land1 = land0 + 40f;
        Wedge(treads, trim, centre, land0, land1, 1f, SpiralHole, 0f, -0.3f);
        for (int s = 0; s < 2; s++)
        {
            float from = land0 + s * 20f, to = from + 20f;
            // The landing has two 20° boxes at radius 2.35. 7.4·sin 10° is the chord of 20° at
            // radius 3.7, enlarged by 5%.
            Vector3 pos = centre + Dir((from + to) / 2f) * 2.35f + Vector3.up * -0.15f;
            SafeTag(ctx.Collider(pos, new Vector3(2.8f, 0.3f, 7.4f * Mathf.Sin(10f * Mathf.Deg2Rad) * 1.05f), -(from + to) / 2f, null).gameObject, biome.FloorTag);
        }

        // Railing round the stairwell hole.
        var metal = ctx.Mesh("furn_metal");
        const float railR = 3.82f;
        // rail1 = land0 + 356 is the same direction as land0 - 4. The rail therefore wraps almost
        // a full turn and leaves a 48° gap, from 4° before the landing to 4° after it.
        float rail0 = land1 + 4f, rail1 = land0 + 356f;
        foreach (float ry in new[] { 1.05f, 0.55f })
        {
            var path = new List<Vector3>();
            // The +0.01 keeps the end angle in the path despite float error building up over 48
            // increments.
            for (float a = rail0; a <= rail1 + 0.01f; a += (rail1 - rail0) / 48f)
                path.Add(centre + Dir(a) * railR + Vector3.up * ry);
            metal.SweepTube(path, ry > 1f ? 0.03f : 0.018f, 10, true, true);
        }
        const int posts = 16;
        // Using <= gives 17 posts, one at each end of the rail.
        for (int p = 0; p <= posts; p++)
        {
            Vector3 foot = centre + Dir(Mathf.Lerp(rail0, rail1, (float)p / posts)) * railR;
            metal.Tube(foot, foot + Vector3.up * 1.05f, 0.022f, 8, true);
        }
        for (int p = 0; p < 24; p++)
        {
            float from = Mathf.Lerp(rail0, rail1, p / 24f), to = Mathf.Lerp(rail0, rail1, (p + 1) / 24f);
            Vector3 pos = centre + Dir((from + to) / 2f) * railR + Vector3.up * 0.55f;
            // There are 24 chord boxes, 1.1 tall and centred at 0.55, each 10% longer than its
            // chord so the barrier has no seams.
            ctx.Collider(pos, new Vector3(0.12f, 1.1f, 2f * railR * Mathf.Sin((to - from) / 2f * Mathf.Deg2Rad) * 1.1f), -(from + to) / 2f, null);
        }
        ctx.SoundClear = false;

        // Perimeter walls, lower and upper level.
        int wallIdx = 0;
        foreach (Side side in new[] { Side.South, Side.East, Side.West, Side.North })
        {
            // The lower wall starts at yLow with drop - 0.35, and the upper one starts at 0 with
            // the full height, each taking only this side's doors. wallIdx is passed by ref so
            // numbering runs on across all eight calls.
            BuildPerimeterWall(ctx, side, ref wallIdx, yLow, drop - 0.35f, spec.LowerDoors.FindAll(d => d.Side == side));
            BuildPerimeterWall(ctx, side, ref wallIdx, 0f, height, spec.Doors.FindAll(d => d.Side == side));
        }
        // The arch stands on the pit floor and springs 0.6 above the lower floor, with radius 1.5.
        PrTunnelArch(ctx, LbBoxE, yPit, yLow + 0.6f, 1.5f);

        // Lighting.
        int light = 0;
        // The single light counter gives each "lo" and "up" sconce name a distinct number. "lo"
        // sconces hang 2.9 above the lower floor, and "up" sconces at 3 on the upper floor.
        foreach (float x in new[] { -4.5f, 4.5f })
            FeatureFactory.PoolSconce(ctx, new Vector3(x, yLow + 2.9f, -hd + Inset), Vector3.forward, "lo" + light++);
        FeatureFactory.PoolSconce(ctx, new Vector3(-hw + Inset, yLow + 2.9f, -6.5f), Vector3.right, "lo" + light++);
        ctx.Child("LightAnchor_S_amb0_fill", new Vector3(0, -0.6f, 5.5f), null, null);
        ctx.Child("LightAnchor_S_amb1_fill", new Vector3(0, -0.6f, -6.5f), null, null);
        foreach (var (pos, n) in new (Vector3, Vector3)[]
                 {
                     (new Vector3(-hw + Inset, 3f, -4f), Vector3.right), (new Vector3(hw - Inset, 3f, 4f), Vector3.left),
                     (new Vector3(-4f, 3f, hd - Inset), Vector3.back), (new Vector3(4f, 3f, -hd + Inset), Vector3.forward),
                 })
            FeatureFactory.PoolSconce(ctx, pos, n, "up" + light++);
        ctx.Child("LightAnchor_S_amb2_fill", new Vector3(0, height - L0PillarChance, -5f), null, null);
        foreach (var (pos, n) in new (Vector3, Vector3)[]
                 {
                     (new Vector3(hw - Inset, yLow + 2.9f, LbTurnZ), Vector3.left), (new Vector3(hw - Inset, yLow + 2.9f, 4.5f), Vector3.left),
                     (new Vector3(-hw + Inset, yLow + 2.9f, 0.5f), Vector3.right), (new Vector3(-hw + Inset, yLow + 2.9f, 5.5f), Vector3.right),
                     (new Vector3(-4f, yLow + 2.9f, hd - Inset), Vector3.back), (new Vector3(4f, yLow + 2.9f, hd - Inset), Vector3.back),
                 })
            FeatureFactory.PoolSconce(ctx, pos, n, "lo" + light++);
        foreach (var (pos, n) in new (Vector3, Vector3)[]
                 {
                     (new Vector3(hw - Inset, 3f, -4f), Vector3.left), (new Vector3(-4f, 3f, -hd + Inset), Vector3.forward),
                     (new Vector3(6f, 3f, hd - Inset), Vector3.back), (new Vector3(-hw + Inset, 3f, -0.5f), Vector3.right),
                 })
            FeatureFactory.PoolSconce(ctx, pos, n, "up" + light++);

        // Keep the stairwell clear, then dress the walls and place furniture.
        ctx.Grid.Mark(OccupancyGrid.RectFromCenter(centre.x, centre.z, 8.6f, 8.6f), Cell.Blocked);
        var plan = new WallPlan { H = height };
        foreach (Side side in new[] { Side.North, Side.South, Side.East, Side.West })
            plan.Faces.AddRange(PrFaces(ctx, side, spec.Doors, 0f));
        FeatureFactory.ApplyPoolroomsTwoLevel(ctx, plan);
        // The lounger is turned 90° plus a random ±10°.
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Lounger(ctx), new Vector2(-hw + 2.2f, -hd + 3f), 90f + ctx.Range(-10f, 10f), 0f);
        // There is an even chance of a plant near the back-right corner.
        if (ctx.Chance(0.5f))
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(hw - NarrowRampHalf, hd - NarrowRampHalf), 0f, 0f);

        // AI nodes: front floor, pit, along the stair, upper floor.
        foreach (float x in new[] { -5f, 0f, 5f })
            AiNode(ctx, new Vector3(x, yLow + 0.3f, -hd + 2.2f));
        // AI nodes sit 0.3 above the surface they mark.
        foreach (var (x, z) in new[] { (-5f, 0f), (5f, 0f), (-5f, 6.5f), (5f, 6.5f) })
            AiNode(ctx, new Vector3(x, yPit + 0.3f, z));
        foreach (int s in new[] { 4, 10, 16 })
            AiNode(ctx, centre + Dir(start + (s + 0.5f) * SpiralStep) * 2.05f + Vector3.up * (yPit + (s + 1) * stepH + 0.3f));
        foreach (var (x, z) in new[] { (-5.5f, -5.5f), (5.5f, -5.5f), (-5.5f, 7f), (5.5f, 7f), (5.5f, 2.3f) })
            AiNode(ctx, new Vector3(x, 0.3f, z));

        int scrap = 0;
        // The first two spawns are on the lower floor and the other two are on the upper floor.
        // The running index makes each name unique.
        foreach (Vector3 p in new[] { new Vector3(-4f, yLow, -hd + 2f), new Vector3(4.5f, yLow, -hd + 2.5f), new Vector3(-5f, 0f, -5.5f), new Vector3(5.5f, 0f, 7f) })
            ctx.Child("ScrapSpawn_" + scrap++ + "_General", p + Vector3.up * HbFrontEndZ, null, 0)
               .AddComponent<RandomScrapSpawn>().itemSpawnRange = NarrowRampHalf;
    }

    /// <summary>One annular sector from angle a0 to a1 (degrees) between
    /// radii r0 and r1: top and bottom faces on topMb, outer rim and both end
    /// faces on edgeMb.</summary>
    private static void Wedge(MeshBuilder topMb, MeshBuilder edgeMb, Vector3 c, float a0, float a1, float r0, float r1, float top, float bot)
    {
        // Wedge uses one slice per 6°, with at least two; for example, a 40° landing gets
        // ceil(6.67) = 7 slices.
        int segs = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 6f));
        const float uvScale = 2f;
        Vector3 P(float a, float r, float y) =>
            c + new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0f, Mathf.Sin(a * Mathf.Deg2Rad)) * r + Vector3.up * y;
        // UVs are planar in world x and z, repeating every 2 m.
        Vector2 U(Vector3 t) => new(t.x / uvScale, t.z / uvScale);

        for (int i = 0; i < segs; i++)
        {
            float s0 = Mathf.Lerp(a0, a1, (float)i / segs), s1 = Mathf.Lerp(a0, a1, (float)(i + 1) / segs);
            Vector3 ti0 = P(s0, r0, top), ti1 = P(s1, r0, top), to0 = P(s0, r1, top), to1 = P(s1, r1, top);
            topMb.Quad(ti0, ti1, to1, to0, Vector3.up, U(ti0), U(ti1), U(to1), U(to0));
            Vector3 bi0 = P(s0, r0, bot), bi1 = P(s1, r0, bot), bo0 = P(s0, r1, bot), bo1 = P(s1, r1, bot);
            // The bottom face lists its corners in reverse order from the top face, so it faces
            // down.
            topMb.Quad(bi0, bo0, bo1, bi1, Vector3.down, U(bi0), U(bo0), U(bo1), U(bi1));
            float mid = (s0 + s1) / 2f * Mathf.Deg2Rad;
            // The outer rim's normal points radially out at the slice's mid-angle.
            edgeMb.Quad(bo0, to0, to1, bo1, new Vector3(Mathf.Cos(mid), 0f, Mathf.Sin(mid)),
                        Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }
        float e0 = a0 * Mathf.Deg2Rad, e1 = a1 * Mathf.Deg2Rad;
        // The end caps face along the tangent: the a0 cap points toward decreasing angle and the
        // a1 cap toward increasing angle.
        edgeMb.Quad(P(a0, r0, bot), P(a0, r0, top), P(a0, r1, top), P(a0, r1, bot), new Vector3(Mathf.Sin(e0), 0f, -Mathf.Cos(e0)),
                    Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        edgeMb.Quad(P(a1, r0, bot), P(a1, r0, top), P(a1, r1, top), P(a1, r1, bot), new Vector3(-Mathf.Sin(e1), 0f, Mathf.Cos(e1)),
                    Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
    }
}
