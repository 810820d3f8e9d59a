/*
 * Generates the geometry, colliders, fixtures and spawn points for a split-level tile whose upper
 * floor at height 0 drops by spec.Drop to a lower floor by an open staircase, and adds a helper
 * that builds a wall pierced by round arches. BuildOpenStairTile derives the stair layout once
 * (step count, rise, run, sFront, topEnd and the lane from insetL to stairR), and it places every
 * later part from those values, mostly by depth z along the tile. The local functions RailY, Skirt
 * and SkirtRun capture railH, gapHalf, t and bh, which are assigned only partway through, so those
 * assignments must stay ahead of the first calls. ArchedSupport stands alone and takes its meshes
 * and endpoints from the caller.
 */
using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Adapters;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
    /// <summary>
    /// Fills the tile through ctx's mesh and collider factories and returns nothing; it also stores
    /// sFront in ctx.UpperFloorMaxZ, where code outside this method can read it.
    /// </summary>
    private static void BuildOpenStairTile(TileBuildContext ctx)
    {
        TileSpec spec = ctx.Spec;
        BiomeDef b = ctx.Biome;
        float h = ctx.H;
        // These are declared unassigned because the local functions below capture them; railH is
        // set before the first RailY call, and the other three are set before the first Skirt
        // call.
        float railH, gapHalf, t, bh;

        // Split-level tile: upper entry floor, an open wooden staircase down to the lower
        // floor, handrail with newel post, skirting, wall cushions, a rug and fixtures.
        float drop = spec.Drop, halfW = ctx.HalfW, halfD = ctx.HalfD;
        // There are at least four steps, each rising no more than 0.26. A drop of 3 gives
        // ceil(11.54) = 12 steps with a rise of 0.25 and a run of 12 × 0.34 = 4.08, so the stair
        // spans z from sFront = -halfD + 4 to topEnd = sFront + 4.08.
        int steps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
        float rise = drop / steps;
        float tread = 0.34f;
        float run = steps * tread;
        float sBack = -halfD, sFront = -halfD + 4f, topEnd = sFront + run;
        // Ceiling height over the lower level.
        float exitEase = Mathf.Min(-drop + h, -0.3f);
        // insetR mirrors insetL, so the inner wall faces are symmetric about x = 0, and the stair
        // lane is always 3 wide, starting at the left face.
        float insetL = -halfW + Inset, insetR = -insetL;
        float stairR = insetL + 3f;                 // the stair lane runs from insetL to stairR
        ctx.UpperFloorMaxZ = sFront;

        // Upper level: one sheet up to the lip, then the lower level as a separate surface.
        MeshBuilder upper = ctx.Mesh(ctx.FloorKey), lip = ctx.Mesh(ctx.CeilingKey), wall = ctx.Mesh(ctx.WallKey);
        MeshBuilder wood = ctx.Mesh("home_rail_wood"), white = ctx.Mesh(b.TrimKey);
        upper.FlatRect(-halfW, sBack, halfW, sFront, 0, true, 2f);
        wall.WallRect(new Vector3(0, -drop, sFront), Vector3.forward, -halfW, halfW, 0, drop, 0, 2f, drop);
        // The box fills the whole volume under the upper floor, from 0 down to -drop, so the upper
        // floor and the face of the drop share one collider.
        SafeTag(ctx.Collider(new Vector3(0, -drop / 2f, (sBack + sFront) / 2f), new Vector3(spec.W, drop, sFront - sBack)).gameObject, b.FloorTag);
        // The lower-floor sheet starts at sFront, the foot of the drop face, and runs to the far
        // edge at height -drop.
        upper.FlatRect(-halfW, sFront, halfW, halfD, -drop, true, 2f);
        SafeTag(ctx.Collider(new Vector3(0, -drop - L0PillarChance, (sFront + halfD) / 2f), new Vector3(spec.W, 0.5f, halfD - sFront)).gameObject, b.FloorTag);

        // Wall closing the upper opening beside the stair.
        Geo.Panel(wall, new Vector3(insetR, 0, sFront), new Vector3(stairR, 0, sFront), 0, h, 0, h, Vector3.back, 4f, 0f);
        // This collider matches the closing wall from stairR to insetR and reaches Inset forward
        // of sFront.
        ctx.Collider(new Vector3((stairR + insetR) / 2f, h / 2f, sFront + Inset / 2f), new Vector3(insetR - stairR, h, Inset));

        // Wooden staircase inside the stair lane, from the lip down to the lower floor.
        MeshBuilder stairWood = ctx.Mesh("home_rail_wood"), brass = ctx.Mesh("home_brass");
        float treadOut = (stairR - insetL) / 2f - 0.32f, treadMid = (insetL + stairR) / 2f;
        for (int i = 0; i < steps; i++)
        {
            // Step i has its top at -(i + 1) × rise, and y is that top's height above the lower
            // floor. With a drop of 3 and 12 steps, step 0 is at -0.25 (y = 2.75) and step 11 is
            // at -3 (y = 0).
            float y = drop - (i + 1) * rise, z0 = sFront + i * tread, z1 = z0 + tread;
            // A solid block fills the space from the lower floor up to each tread top; the last
            // step has y = 0, so it gets none.
            if (y >= 0.01f)
            {
                Vector3 c = new(treadMid, -drop + y / 2f, sFront + (i + 0.5f) * tread), sz = new(stairR - insetL, y, tread);
                upper.SolidBox(c, sz, 0); ctx.Collider(c, sz);
            }
            float stepTop = -(i + 1) * rise;
            stairWood.SolidBox(new Vector3(treadMid, stepTop + 0.012f, (z0 + z1) / 2f + 0.015f), new(stairR - insetL, 0.03f, tread + 0.03f), 0, 1f, raySolid: true);
            stairWood.Tube(new(insetL, stepTop + 0.012f, z1 + 0.03f), new(stairR, stepTop + 0.012f, z1 + 0.03f), 0.016f, 8, true);   // nose cord
            // The riser face is drawn only between treads, because the last step sits on the lower
            // floor with nothing below it. The small extra z offsets on this quad and the next one
            // set each face just ahead of the previous one.
            if (i + 1 < steps) white.Quad(new(insetL, stepTop - rise, z1 + 0.002f), new(insetL, stepTop - 0.003f, z1 + 0.002f), new(stairR, stepTop - 0.003f, z1 + 0.002f), new(stairR, stepTop - rise, z1 + 0.002f), Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            upper.SolidBox(new Vector3(treadMid, stepTop + 0.03f, (z0 + z1) / 2f), new(2f * treadOut, 0.012f, tread));
            // Riser face between each pair of treads.
            if (i + 1 < steps)
                upper.Quad(new(treadMid - treadOut, stepTop - rise + 0.03f, z1 + 0.006f), new(treadMid - treadOut, stepTop + 0.036f, z1 + 0.006f), new(treadMid + treadOut, stepTop + 0.036f, z1 + 0.006f), new(treadMid + treadOut, stepTop - rise + 0.03f, z1 + 0.006f), Vector3.forward, Vector2.zero, new(0, rise / 2f), new(treadOut, rise / 2f), new(treadOut, 0));
            // Brass rod under each tread.
            brass.Tube(new(treadMid - treadOut - 0.04f, stepTop - rise + 0.045f, z1 + 0.02f), new(treadMid + treadOut + 0.04f, stepTop - rise + 0.045f, z1 + 0.02f), 0.007f, 6, true);
        }
        // Ceiling over the upper level.
        lip.FlatRect(-halfW, sBack, halfW, sFront, h, false, NarrowRampHalf);
        ctx.Collider(new Vector3(0, h - 0.06f, (sBack + sFront) / 2f), new(spec.W, 0.12f, sFront - sBack));
        // This is the sloped length of the stair, used for the ceiling's V texture coordinate and
        // for the length of its collider; a drop of 3 with a run of 4.08 gives about 5.06.
        float runLen = Mathf.Sqrt(run * run + drop * drop);
        // Sloped ceiling above the stair.
        Vector3 normal = new Vector3(0, run, drop).normalized;
        lip.Quad(new Vector3(-halfW, h, sFront), new Vector3(-halfW, exitEase, topEnd), new Vector3(stairR, exitEase, topEnd), new Vector3(stairR, h, sFront), -normal, Vector2.zero,
            new Vector2(0, runLen / NarrowRampHalf), new Vector2(2.5f, runLen / NarrowRampHalf), new Vector2(2.5f, 0));
        // The thin collider is centred on the sloped quad, pushed back along the normal, and
        // tilted about X by atan(drop / run), which is about 36° for a drop of 3 and a run of
        // 4.08.
        ctx.Collider(new Vector3((-halfW + stairR) / 2f, (h + exitEase) / 2f, (sFront + topEnd) / 2f) - normal * RedTubeChance,
            new Vector3(stairR + halfW, 0.12f, runLen)).transform.localRotation = Quaternion.Euler(Mathf.Atan2(drop, run) * Mathf.Rad2Deg, 0, 0);
        // Lower-level ceiling and the wall along the stair.
        lip.FlatRect(-halfW, topEnd, stairR, halfD, exitEase, false, NarrowRampHalf);
        lip.FlatRect(stairR, sFront, halfW, halfD, exitEase, false, NarrowRampHalf);
        ctx.Collider(new Vector3(0, exitEase + 0.06f, (topEnd + halfD) / 2f), new Vector3(spec.W, 0.12f, halfD - topEnd));
        ctx.Collider(new Vector3((stairR + halfW) / 2f, exitEase + 0.06f, (sFront + halfD) / 2f), new Vector3(halfW - stairR, 0.12f, halfD - sFront));
        Geo.Panel(wall, new Vector3(stairR, 0, sFront), new Vector3(stairR, 0, topEnd), exitEase, h, exitEase, exitEase, Vector3.left, 4f);

        // Beam and end post along the stair edge.
        wood.SolidBox(new Vector3(stairR, exitEase - 0.09f, (sFront + halfD - Inset) / 2f), new(0.3f, 0.18f, halfD - Inset - sFront));
        wood.SolidBox(new Vector3(stairR + 0.12f, (exitEase - drop) / 2f, halfD - Inset - 0.08f), new(0.06f, drop + exitEase, 0.16f));

        // Handrail along the open side of the stair.
        float railX = stairR + 0.0175f;
        // StepTop is the straight line through the step noses, 0 at sFront and -drop at topEnd,
        // and held at those values outside that range. TreadTop is the stepped surface: for
        // example, z = sFront + 0.5 with a tread of 0.34 lies on step 1 and gives -2 × rise.
        float StepTop(float id) => id <= sFront ? 0f : id >= topEnd ? -drop : -drop * (id - sFront) / run;
        float TreadTop(float z) => z <= sFront ? 0 : z >= topEnd ? -drop : -(Mathf.Floor((z - sFront) / tread) + 1f) * rise;
        Vector3 SA(float off) => new(railX, off, sFront - 0.02f);
        Vector3 SB(float off) => new(railX, -drop + off, topEnd + 0.02f);
        float RailY(float inZ) => StepTop(Mathf.Min(inZ, topEnd)) + railH;
        Geo.Bar(white, SA(-0.17f), SB(-0.17f), 0.035f, 0.46f);
        Geo.Bar(wood, SA(0.072f), SB(0.072f), 0.055f, 0.024f);       // rail cap
        Geo.Panel(wall, new Vector3(stairR + 0.065f, 0, topEnd), new Vector3(stairR + 0.065f, 0, sFront), -drop, -drop, -drop, -0.3f, Vector3.right, 4f);

        // This value must be set before the first RailY call just below.
        railH = 0.95f;
        float crossY = exitEase - 0.18f;
        float crossX = stairR - 0.07f;
        // This solves RailY(z) = crossY on the sloped rail, which is where the rail meets the beam
        // line under the lower ceiling. With a drop of 3, h of 3 and run of 4.08: exitEase = -0.3,
        // crossY = -0.48, so z ≈ sFront + 4.08 × 1.43 / 3 ≈ sFront + 1.94; the clamp keeps it on
        // the stair.
        float stanchionZ = Mathf.Clamp(sFront + run * -(crossY - railH) / drop, sFront, topEnd);
        float padZ = topEnd + 0.12f;
        Vector3 crossStanchion = new Vector3(crossX, RailY(stanchionZ), stanchionZ);
        Vector3 crossLanding = new Vector3(crossX, RailY(topEnd), topEnd);
        Geo.Bar(wood, crossStanchion, crossLanding, 0.075f, 0.065f);
        Geo.Bar(wood, crossStanchion + Vector3.down * 0.045f, crossLanding + Vector3.down * 0.045f, 0.05f, 0.03f);
        for (int i = 0; i < steps; i++)
            foreach (float frac in new[] { 0.28f, 0.72f })
            {
                float insetZ = sFront + (i + frac) * tread;
                // Each tread gets two spindles, at 28% and 72% of its depth; a spindle is dropped
                // when it falls before the stanchion or too close to the landing.
                if (insetZ < stanchionZ + 0.06f || insetZ > topEnd - 0.04f) continue;
                Geo.Spindle(white, new Vector3(crossX, 0f, insetZ), TreadTop(insetZ) + 0.026f, RailY(insetZ) - 0.035f, 0.02f);
            }
        // Newel post at the foot of the stair.
        Vector3 post = new(crossX, -drop, padZ);
        wood.SolidBox(post + Vector3.up * 0.11f, new(0.23f, 0.22f, 0.23f));
        wood.SolidBox(post + Vector3.up * 0.63f, new(0.16f, 0.82f, 0.16f));
        foreach (Vector3 side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            white.SolidBox(post + Vector3.up * 0.63f + side * 0.081f, new(side.x != 0 ? 0.004f : Inset, 0.6f, side.z != 0 ? 0.004f : Inset));
        wood.SolidBox(post + Vector3.up * 1.065f, new(HbFrontEndZ, 0.05f, HbFrontEndZ));
        wood.Cylinder(post + Vector3.up * 1.09f, RedTubeChance, 0.05f, ChasmStoreys, true, false);
        wood.Cylinder(post + Vector3.up * 1.14f, 0.075f, 0.08f, 14, true, true);
        wood.Cylinder(post + Vector3.up * 1.22f, 0.05f, 0.03f, ChasmStoreys, true, false);
        // Wall-side handrail on brackets.
        float ax = insetL + 0.09f;
        Geo.Bar(wood, new(ax, RailY(sFront) - 0.03f, sFront - 0.3f), new(ax, RailY(sFront) - 0.03f, sFront), 0.065f, 0.055f);
        Geo.Bar(wood, new(ax, RailY(sFront) - 0.03f, sFront), new(ax, RailY(topEnd) - 0.03f, topEnd), 0.065f, 0.055f);
        // Brackets go every 1.4 along the stair while z stays before topEnd, and each one sits
        // just under the rail height at its z.
        for (float z = sFront + FloodSlab; z < topEnd; z += 1.4f)
        { float y = RailY(z) - 0.03f; WallBracket(ctx, new(insetL, y - 0.07f, z), new(ax, y - 0.03f, z)); }
        // Trim strip along the wall-side stringer.
        Geo.Bar(white, new(insetL + 0.012f, -0.13f, sFront - 0.02f), new(insetL + 0.012f, -drop - 0.13f, topEnd + 0.02f), 0.024f, FloodTread);
        // The flag is raised only while the per-step colliders along the open side are made. Each
        // of those spans from its tread top to 1 above it, is Inset wide at x = stairR, and the
        // flag is lowered again before the perimeter walls.
        ctx.SoundClear = true;
        for (int i = 0; i < steps; i++)
            ctx.Collider(new Vector3(stairR, -(i + 1) * rise + 0.5f, sFront + (i + 0.5f) * tread),
                new Vector3(Inset, 1f, tread));
        ctx.SoundClear = false;

        // Perimeter walls for both levels with their door slots.
        int ah = 0;
        // The upper walls get a fresh copy of spec.Doors on each call, while the lower walls get
        // only the lower doors on their own side, from FindAll.
        BuildPerimeterWall(ctx, Side.South, ref ah, 0, h, new(spec.Doors));
        BuildPerimeterWall(ctx, Side.North, ref ah, -drop, h, spec.LowerDoors.FindAll(d => d.Side == Side.North));
        // Skirting along a lower-level wall, broken at each doorway.
        void Skirt(bool alongX, float fixedAt, float a, float @is, float inward, IEnumerable<float> doors)
        {
            // Door offsets are sorted so runs go in increasing order, and each door cuts gapHalf
            // on either side. With a = -5, an end of 5, one door at 0 and gapHalf of 1.76, this
            // makes runs -5..-1.76 and 1.76..5; with no doors, one run covers the whole side.
            List<float> gs = new(doors); gs.Sort(); float d = a;
            foreach (float dz in gs) { SkirtRun(alongX, fixedAt, d, Mathf.Min(dz - gapHalf, @is), inward); d = Mathf.Max(d, dz + gapHalf); }
            SkirtRun(alongX, fixedAt, d, @is, inward);
        }
        void SkirtRun(bool alongX, float fixedAt, float a, float lo, float inward)
        {
            // Runs shorter than 0.05 are skipped, which also drops the negative lengths produced
            // by overlapping or duplicate doors. The strip is offset by inward × t / 2, so it sits
            // on the room side of fixedAt.
            if (lo - a < 0.05f) return; float d = (a + lo) / 2f, mid = fixedAt + inward * t / 2f;
            white.SolidBox(alongX ? new(d, -drop + bh / 2f, mid) : new(mid, -drop + bh / 2f, d),
                alongX ? new(lo - a, bh, t) : new(t, bh, lo - a));
        }
        foreach (Side side in new[] { Side.East, Side.West })
        {
            BuildPerimeterWall(ctx, side, ref ah, 0, h, new(spec.Doors));
            BuildPerimeterWall(ctx, side, ref ah, -drop, drop, spec.LowerDoors.FindAll(d => d.Side == side));
        }

        // Register panel on the east wall.
        ctx.Mesh("home_register").Quad(new(insetR - 0.005f, -drop + L0PillarChance, 1.55f), new(insetR - 0.005f, -drop + HomeDoorChance, 1.55f),
            new(insetR - 0.005f, -drop + HomeDoorChance, HbFrontEndZ + 1.95f), new(insetR - 0.005f, -drop + L0PillarChance, HbFrontEndZ + 1.95f), Vector3.left);
        // These are the skirting height, thickness and half the door gap, which Skirt and SkirtRun
        // need before the calls below.
        bh = 0.135f; t = 0.02f; gapHalf = 1.76f;
        float backWall = halfD - Inset;
        var bzs = spec.LowerDoors.FindAll(d => d.Side == Side.North).ConvertAll(d => d.Offset);
        var doorEast = spec.LowerDoors.FindAll(d => d.Side == Side.East).ConvertAll(d => d.Offset);
        var doorWest = spec.LowerDoors.FindAll(d => d.Side == Side.West).ConvertAll(d => d.Offset);
        Skirt(true, backWall, insetL, insetR, -1, bzs);
        Skirt(false, insetR, sFront, backWall, -1, doorEast);
        Skirt(true, sFront, stairR + 0.065f, insetR, 1, System.Array.Empty<float>());
        // The strip along the stair's side wall has no door list, so it is a single run from
        // sFront to topEnd.
        SkirtRun(false, stairR + 0.065f, sFront, topEnd, 1);
        Skirt(false, insetL, topEnd + 0.02f, backWall, 1, doorWest);
        var univ = ctx.Mesh("furn_cloth_cream"); var armTrim = ctx.Mesh("home_wall_tan");

        // Three upholstered panels on the stair wall, varied in height.
        for (int i = 0; i < 3; i++)
        {
            // Three panels are evenly spaced from sFront + 0.9 to topEnd - 0.9 (i / 2 = 0, 0.5,
            // 1), each about 0.75 above the rail and the middle one 0.08 higher. A panel whose top
            // would come too near the ceiling h is left out.
            float z = Mathf.Lerp(sFront + 0.9f, topEnd - 0.9f, i / 2f);
            float d = 0.44f, w = 0.56f, cy = RailY(z) + 0.75f + (i == 1 ? 0.08f : 0);
            if (cy + w / 2f > h - L0PillarChance) continue;
            wood.SolidBox(new(insetL + 0.015f, cy, z), new(0.03f, w, d), 0, 1f, raySolid: true);          // exposed wood frame
            univ.Quad(new(insetL + 0.031f, cy - w / 2f + 0.04f, z + d / 2f - 0.04f), new(insetL + 0.031f, cy + w / 2f - 0.04f, z + d / 2f - 0.04f), new(insetL + 0.031f, cy + w / 2f - 0.04f, z - d / 2f + 0.04f), new(insetL + 0.031f, cy - w / 2f + 0.04f, z - d / 2f + 0.04f), Vector3.right);
            armTrim.Quad(new(insetL + 0.033f, cy - 0.14f, z + Inset), new(insetL + 0.033f, cy + 0.12f, z + Inset), new(insetL + 0.033f, cy + 0.12f, z - Inset), new(insetL + 0.033f, cy - 0.14f, z - Inset), Vector3.right);
        }

        // Rug on the lower floor beside the stair.
        float zoneX = (stairR + 0.065f + insetR) / 2f;
        // The rug is at most 0.55 wide on each side and stays 0.5 clear of both the stair wall and
        // the east wall. It is drawn only when its half-width and depth pass the thresholds, with
        // a wider border layer 0.002 below it.
        float rugHalf = Mathf.Min(0.55f, (insetR - stairR) / 2f - 0.5f);
        float rugBack = sFront + 0.7f, rugFront = backWall - 1.1f;
        if (rugHalf > HbFrontEndZ && rugFront - rugBack > 2f)
        {
            ctx.Mesh("home_rug").FlatRect(zoneX - rugHalf, rugBack, zoneX + rugHalf, rugFront, -drop + 0.008f, true, 2f);
            ctx.Mesh("furn_fabric_warm").FlatRect(zoneX - rugHalf - RedTubeChance, rugBack - RedTubeChance, zoneX + rugHalf + RedTubeChance, rugFront + RedTubeChance, -drop + 0.006f, true, 1f);
        }
        white.Cylinder(new(0.9f, h - 0.035f, (sBack + sFront) / 2f + 0.6f), 0.07f, 0.035f, 16, false, true);

        // One fixture goes at the upper ceiling, and two go at the lower ceiling height exitEase,
        // one on each side of the stair wall.
        StairFixture(ctx, 0, (sBack + sFront) / 2f, h, false, false);
        StairFixture(ctx, (stairR + insetR) / 2f, (sFront + halfD) / 2f, exitEase, false, false);
        StairFixture(ctx, (insetL + stairR) / 2f, (topEnd + halfD) / 2f, exitEase, false, false);
        // AI nodes: upper floor, the stair, and the lower level.
        AiNode(ctx, new(0, 0.3f, (sBack + sFront) / 2f)); AiNode(ctx, new((insetL + stairR) / 2f, StepTop((sFront + topEnd) / 2f) + 0.3f, (sFront + topEnd) / 2f));
        // The lower-level nodes sit 0.3 above -drop: one past the stair foot in the lane, and two
        // beside the stair near its front and back.
        AiNode(ctx, new((insetL + stairR) / 2f, -drop + 0.3f, (topEnd + halfD) / 2f)); AiNode(ctx, new((stairR + insetR) / 2f, -drop + 0.3f, sFront + 1.5f)); AiNode(ctx, new((stairR + insetR) / 2f, -drop + 0.3f, halfD - 1.5f));
        int sn = 0;
        // sn names the two spawn objects ScrapSpawn_0_General and ScrapSpawn_1_General, both
        // lifted above the lower floor.
        foreach (Vector3 corner in new Vector3[] { new((stairR + insetR) / 2f, -drop, 0f), new((insetL + stairR) / 2f, -drop, (topEnd + halfD) / 2f) })
            ctx.Child($"ScrapSpawn_{sn++}_General", corner + Vector3.up * HbFrontEndZ, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = NarrowRampHalf;
    }

    // Wall from a to b pierced by `count` round-arched openings: solid segments between
    // the openings, arch soffits with colliders, and trim along the arch edges and jambs.
    private static void ArchedSupport(TileBuildContext ctx, MeshBuilder wall, MeshBuilder trim,
        Vector3 a, Vector3 b, Vector3 side, float th, float bottom, float top, int count)
    {
        // d becomes the unit direction from a to b, so a and b must differ. yaw turns colliders
        // and trim boxes to face along that direction.
        Vector3 d = b - a; float len = d.magnitude; d /= len;
        float yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        float hHalf = th / 2f;
        float h = bottom, span = top - bottom;
        // A count of zero or less picks two arches when (len - 1.5) / 2 >= 2.2, that is when len
        // >= 5.9, and one arch otherwise.
        if (count <= 0) count = (len - 1.5f) / 2f >= 2.2f ? 2 : 1;
        // This is the opening width, capped at 2.8 and leaving at least 0.5 for each solid
        // segment; px then splits the rest evenly. For len 8 and two arches: pilW = min(2.8, 3.25)
        // = 2.8 and px = (8 - 5.6) / 3 = 0.8.
        float pilW = Mathf.Min(2.8f, (len - (count + 1) * 0.5f) / count);
        float pilHalf = pilW / 2f;
        // The spring line height above bottom is capped at 2.7 and kept the arch radius plus a
        // margin below top, so the semicircle fits.
        float spring = Mathf.Min(span - pilHalf - L0PillarChance, 2.7f);
        float r = pilHalf;                                    // full semicircle
        Vector3 P(float az) => a + d * az;
        float px = (len - count * pilW) / (count + 1), z = 0f;
        // This draws count + 1 solid segments at full height; after the last one, the loop breaks
        // before starting another opening.
        for (int i = 0; i <= count; i++)                      // solid wall segment before each opening
        {
            Geo.Slab(ctx, wall, P(z), P(z + px), th, bottom, top, top, true, ctx.WallV, h);
            z += px;
            if (i == count) break;
            float zs = z, ze = z + pilW, cz = (zs + ze) / 2f;
            // Height of the arch soffit across the opening.
            float Y(float az) => bottom + spring + Mathf.Sqrt(Mathf.Max(0f, r * r - (az - cz) * (az - cz)));
            // Each opening is cut into 14 slices. For each slice, both wall faces run from the
            // soffit up to top, the soffit quad faces down, and a collider covers the slice from
            // its lower edge to top. Y clamps the square root at 0 so the ends at zs and ze meet
            // the spring line.
            for (int k = 0; k < 14; k++)
            {
                float az0 = Mathf.Lerp(zs, ze, k / 14f), az1 = Mathf.Lerp(zs, ze, (k + 1) / 14f);
                float y0 = Y(az0), y1 = Y(az1);
                Geo.Panel(wall, P(az0) + side * hHalf, P(az1) + side * hHalf, y0, top, y1, top, side, ctx.WallV, h);
                Geo.Panel(wall, P(az1) - side * hHalf, P(az0) - side * hHalf, y1, top, y0, top, -side, ctx.WallV, h);
                // Soffit face and the collider above it.
                Vector3 e0 = P(az0) + Vector3.up * y0;
                Vector3 e1 = P(az1) + Vector3.up * y1;
                wall.Quad(e0 - side * hHalf, e0 + side * hHalf, e1 + side * hHalf, e1 - side * hHalf, Vector3.down, new(az0 / 2, 0), new(az0 / 2, th), new(az1 / 2, th), new(az1 / 2, 0));
                float lo = Mathf.Min(y0, y1);
                ctx.Collider(P((az0 + az1) / 2f) + Vector3.up * ((lo + top) / 2f),
                    new Vector3(az1 - az0, top - lo, th), yaw);
                foreach (float s in new[] { 1f, -1f })        // trim lip at each face of the arch
                { Vector3 o = side * s * (hHalf + 0.012f); trim.Quad(e0 + o, e0 + o + Vector3.up * 0.09f, e1 + o + Vector3.up * 0.09f, e1 + o, side * s, Vector2.zero, Vector2.up, Vector2.one, Vector2.right); }
            }
            // Trim strips on both jambs up to the spring line.
            foreach (float s in new[] { 1f, -1f })
                foreach (float jz in new[] { zs - 0.045f, ze + 0.045f })
                    trim.SolidBox(P(jz) + side * s * (hHalf + 0.012f) + Vector3.up * (bottom + (spring + 0.02f) / 2f),
                        new Vector3(0.09f, spring + 0.02f, 0.024f), yaw);
            // The position resumes past the opening, so the next solid segment starts at its far
            // jamb.
            z = ze;
        }
    }
}
