/*
 * Builds one two-level pool tile, plus a helper that draws an arched opening on the north face.
 * BuildPrSpiralTile builds the pool floor, ledge steps and a ground-level slab with a round hole
 * around an off-centre pillar (PrSlabWithHole). It then adds a spiral of Wedge steps with matching
 * colliders, a landing and a railing around the hole. Perimeter walls follow for both levels, then
 * sconces, furniture, navigation probes, AI nodes and scrap spawns. The methods share state
 * through the context: keyed mesh builders, ctx.SoundClear (switched on only around the pillar,
 * stair and railing) and ctx.WallVBase (set before each wall call).
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        // Arched opening on the north face: a void panel up to the spring line
        // with a half-disc on top, framed by a soffit ring and two side jambs.
        static void PrTunnelArch(TileBuildContext ctx, float x, float bottom, float spring, float r)
        {
            // The plane sits 4 mm in front of the inset north wall, so the void panel does not lie
            // in the same plane as the wall surface.
            float z = ctx.HalfD - Inset - 0.004f;
            var vmb = ctx.Mesh("feat_void"); var wmb = ctx.Mesh(ctx.WallKey);
            // A rectangle 2r wide from bottom up to the spring line, facing -z into the tile.
            vmb.Quad(new Vector3(x - r, bottom, z), new Vector3(x - r, spring, z),
                     new Vector3(x + r, spring, z), new Vector3(x + r, bottom, z),
                     Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            // The half-disc is cut into 18 slices of 10 degrees each.
            const int n = 18;
            for (int i = 0; i < n; i++)
            {
                // Angles run from 0 (the +x side) over the top to π (the -x side); for example, i
                // = 0 gives a0 = 0 and a1 = π/18.
                float a0 = Mathf.PI * i / n, a1 = Mathf.PI * (i + 1) / n;
                var p0 = new Vector3(x + Mathf.Cos(a0) * r, spring + Mathf.Sin(a0) * r, z);
                var p1 = new Vector3(x + Mathf.Cos(a1) * r, spring + Mathf.Sin(a1) * r, z);
                var c = new Vector3(x, spring, z);
                // A fan triangle written as a quad with p1 repeated; the 18 triangles fill the
                // half-disc above the void rectangle.
                vmb.Quad(c, p0, p1, p1, Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                // Soffit: front face and inner face.
                const float depth = 0.22f, dZ = 0.05f;
                // The outer soffit ring lies 0.22 beyond the arch radius and 0.05 nearer the room
                // than the void plane.
                var q0 = new Vector3(x + Mathf.Cos(a0) * (r + depth), spring + Mathf.Sin(a0) * (r + depth), z - dZ);
                var q1 = new Vector3(x + Mathf.Cos(a1) * (r + depth), spring + Mathf.Sin(a1) * (r + depth), z - dZ);
                var f0 = p0 + Vector3.back * dZ; var f1 = p1 + Vector3.back * dZ;
                // UVs come from world x and y halved, so the wall texture repeats every 2 units
                // and lines up between slices.
                wmb.Quad(f0, q0, q1, f1, Vector3.back, new Vector2(f0.x / 2f, f0.y / 2f), new Vector2(q0.x / 2f, q0.y / 2f),
                    new Vector2(q1.x / 2f, q1.y / 2f), new Vector2(f1.x / 2f, f1.y / 2f));
                // The inner face joins the front ring back to the arch plane; its normal points
                // from the slice midpoint toward the arch centre.
                wmb.Quad(f0, f1, f1 + Vector3.forward * dZ, f0 + Vector3.forward * dZ, (new Vector3(x, spring, z) - (p0 + p1) / 2f).normalized,
                    Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            }
            // One jamb on each side of the opening, under the two ends of the soffit.
            foreach (float s in new[] { -1f, 1f })
            {
                float xo = x + s * r, xi = x + s * (r + 0.22f);
                // Each jamb is 0.22 wide, the same as the soffit depth, and spans z-0.05 to z,
                // matching the soffit's 0.05 offset.
                wmb.SolidBox(new Vector3((xo + xi) / 2f, (bottom + spring) / 2f, z - 0.025f), new Vector3(0.22f, spring - bottom, 0.05f));
            }
        }

        // PR two-level tile: a pool floor at -Drop with a flooded strip and ledge
        // steps, a ground-level slab with a round hole beside the pillar, a spiral
        // stair of wedge steps around the pillar, a railing around the hole,
        // perimeter walls on both levels, sconces, furniture, AI nodes and scrap spawns.
        static void BuildPrSpiralTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef biome = ctx.Biome;
            float h = ctx.H, drop = spec.Drop, halfW = ctx.HalfW, halfD = ctx.HalfD;
            // shelfTop, the stair base, is 1 below the pool floor, so the spiral climbs drop + 1
            // in total.
            float lower = -drop, shelfTop = lower - 1f, sh = 2f;
            // The flooded strip runs from the south edge up to 4.6 into the tile.
            float waterLine = -halfD + 4.6f;   // edge of the flooded strip
            var pillarOri = new Vector3(0f, 0f, 2.3f);   // pillar centre
            ctx.Mesh(ctx.FloorKey); var wmb = ctx.Mesh(ctx.WallKey); var topMb = ctx.Mesh(ctx.CeilingKey);
            PrFloodedFloor(ctx, lower, waterLine);
            PrLedgeSteps(ctx, lower, waterLine, 0f, 2.4f);   // ledge steps along the flood line
            PrSlabWithHole(ctx, pillarOri, 3.7f, 0f);   // ground-level slab around the stair hole
            // A single ceiling sheet covers the whole footprint at height h.
            topMb.FlatRect(-halfW, -halfD, halfW, halfD, h, false, sh);
            // The 0.12-thick box is centred 0.06 below h, so its top face is exactly at the
            // ceiling.
            ctx.Collider(new Vector3(0f, h - 0.06f, 0f), new Vector3(spec.W, 0.12f, spec.D), 0f);   // ceiling
            // Stays true for the pillar, stair and railing colliders and is reset before the
            // perimeter walls.
            ctx.SoundClear = true;
            // A radius-1 cylinder with 40 sides, running from the stair base to the ceiling; the
            // steps' inner radius of 1 meets its surface.
            wmb.Cylinder(new Vector3(pillarOri.x, shelfTop, pillarOri.z), 1f, h - shelfTop, 40, false, false, sh);   // pillar from the stair base to the ceiling
            // Two 1.86 squares, one turned 45 degrees, overlap into an octagon whose flat faces
            // sit 0.93 from the centre, approximating the round pillar.
            foreach (float rr in new[] { 0f, 45f })   // pillar colliders: two square boxes, 45 degrees apart
                ctx.Collider(new Vector3(pillarOri.x, (shelfTop + h) / 2f, pillarOri.z), new Vector3(1.86f, h - shelfTop, 1.86f), rr);

            // Spiral stair: wedge steps around the pillar from the stair base up
            // to ground level, then a 40-degree landing at the top.
            float rise = -shelfTop;
            // Chooses enough steps that none is taller than 0.27; for example, drop 3 gives rise
            // 4, steps = ceil(14.81) = 15 and stepDrop ≈ 0.267.
            int steps = Mathf.CeilToInt(rise / 0.27f);
            // a0 is the start angle of the first step, in degrees.
            float stepDrop = rise / steps, a0 = -101f;
            var pbmb = ctx.Mesh(ctx.FloorKey); var trimmb = ctx.Mesh("home_trim");
            for (int i = 0; i < steps; i++)
            {
                // Each step is up to 0.3 thick, but its underside is clamped at shelfTop; at i =
                // 0, top = shelfTop + stepDrop and bot = shelfTop.
                float top = shelfTop + (i + 1) * stepDrop, bot = Mathf.Max(shelfTop, top - 0.3f);
                // Steps sit end to end, each spanning SpiralStep degrees.
                float aa0 = a0 + i * SpiralStep, aa1 = aa0 + SpiralStep;
                Wedge(pbmb, trimmb, pillarOri, aa0, aa1, 1f, 3.1f, top, bot);
                // The collider is centred at radius 2.05, midway between 1 and 3.1, and is 2.1
                // deep. Its width is the chord of SpiralStep at that radius, widened 8% so
                // neighbouring boxes overlap, and it is turned by the negated mean angle.
                float ma = (aa0 + aa1) / 2f * Mathf.Deg2Rad, cc = 2.05f, tcx = 2f * cc * Mathf.Sin(SpiralStep / 2f * Mathf.Deg2Rad) * 1.08f;
                SafeTag(ctx.Collider(pillarOri + new Vector3(Mathf.Cos(ma), 0, Mathf.Sin(ma)) * cc + Vector3.up * ((top + bot) / 2f), new Vector3(2.1f, top - bot, tcx), -(aa0 + aa1) / 2f)
                    .gameObject, biome.FloorTag);
            }
            // The landing starts where the last step ends.
            float ha0 = a0 + steps * SpiralStep, ha1 = ha0 + 40f;   // top landing, 40 degrees wide
            // The landing's top is at 0, flush with the slab, and its outer radius of 3.7 equals
            // the hole radius passed to PrSlabWithHole.
            Wedge(pbmb, trimmb, pillarOri, ha0, ha1, 1f, 3.7f, 0f, -0.3f);
            for (int hh = 0; hh < 2; hh++)
            {
                // The 40-degree landing is covered by two 20-degree collider boxes centred at
                // radius 2.35, midway between 1 and 3.7.
                float ca0 = ha0 + hh * 20f, ca1 = ca0 + 20f, cam = (ca0 + ca1) / 2f * Mathf.Deg2Rad, hc = 2.35f;
                var hpos = pillarOri + new Vector3(Mathf.Cos(cam), 0, Mathf.Sin(cam)) * hc + Vector3.up * -0.15f;
                // 7.4·sin(10°) is the chord of 20 degrees at radius 3.7, widened by 5%.
                SafeTag(ctx.Collider(hpos, new Vector3(2.8f, 0.3f, 7.4f * Mathf.Sin(20f / 2f * Mathf.Deg2Rad) * 1.05f), -(ca0 + ca1) / 2f)
                    .gameObject, biome.FloorTag);
            }

            // Railing around the stair hole: two rails, uprights and a ring of colliders.
            var hbmb = ctx.Mesh("furn_metal");
            // The railing runs at radius 3.82, just outside the 3.7 hole. It goes from 4 degrees
            // past the landing round to 4 degrees before it (ha0 + 356 = ha0 - 4 + 360), which
            // leaves the landing open and covers 312 degrees.
            float lr = 3.82f, a1d = ha1 + 4f, a2d = ha0 + 356f;
            foreach (float y in new[] { 1.05f, 0.55f })
            {
                var pipe = new List<Vector3>();
                // 48 increments; the 0.01 tolerance keeps the end point in despite float build-up
                // in ax.
                for (float ax = a1d; ax <= a2d + 0.01f; ax += (a2d - a1d) / 48f)
                    pipe.Add(pillarOri + new Vector3(Mathf.Cos(ax * Mathf.Deg2Rad), 0, Mathf.Sin(ax * Mathf.Deg2Rad)) * lr + Vector3.up * y);
                // The top rail at 1.05 is thicker (0.03) than the middle rail (0.018).
                hbmb.SweepTube(pipe, y > 1f ? 0.03f : 0.018f, 10);
            }
            // 17 uprights, including both ends of the arc.
            for (int p = 0; p <= 16; p++)
            {
                float ax = Mathf.Lerp(a1d, a2d, p / 16f) * Mathf.Deg2Rad;
                var pos = pillarOri + new Vector3(Mathf.Cos(ax), 0, Mathf.Sin(ax)) * lr;
                hbmb.Tube(pos, pos + Vector3.up * 1.05f, 0.022f, 8);
            }
            for (int b = 0; b < 24; b++)
            {
                // 24 collider segments of 13 degrees each along the same arc.
                float ax = Mathf.Lerp(a1d, a2d, b / 24f), bx = Mathf.Lerp(a1d, a2d, (b + 1) / 24f);
                float cx = (ax + bx) / 2f * Mathf.Deg2Rad;
                // Each segment is 1.1 tall, centred at 0.55 so it spans 0 to 1.1. Its length is
                // the chord of the segment, widened 10% so the boxes overlap.
                ctx.Collider(pillarOri + new Vector3(Mathf.Cos(cx), 0, Mathf.Sin(cx)) * lr + Vector3.up * 0.55f,
                    new Vector3(0.12f, 1.1f, 2f * lr * Mathf.Sin((bx - ax) / 2f * Mathf.Deg2Rad) * 1.1f), -(ax + bx) / 2f);
            }

            ctx.SoundClear = false;
            // Perimeter walls on both levels: lower doors on the pool level,
            // upper doors on the ground level.
            int id = 0;
            // id is passed by reference through all eight calls, so wall numbering continues
            // across sides and levels.
            foreach (Side side in new[] { Side.South, Side.East, Side.West, Side.North })
            {
                // WallVBase is set before each wall call: lower for the pool-level wall and 0 for
                // the ground-level wall.
                ctx.WallVBase = lower;
                BuildPerimeterWall(ctx, side, ref id, lower, drop - 0.35f,
                    new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == side)));
                ctx.WallVBase = 0f;
                BuildPerimeterWall(ctx, side, ref id, 0f, h, new List<Slot>(spec.Doors.FindAll(d => d.Side == side)));
            }

            // ac is shared by all sconce groups, so every sconce gets a distinct number; "lo" and
            // "up" only mark the level.
            int ac = 0;
            foreach (float sx in new[] { -4.5f, ShaftBand })
                FeatureFactory.PoolSconce(ctx, new Vector3(sx, lower + 2.9f, -halfD + Inset), Vector3.forward, "lo" + (ac++));
            FeatureFactory.PoolSconce(ctx, new Vector3(-halfW + Inset, lower + 2.9f, -6.5f), Vector3.right, "lo" + (ac++));
            ctx.Child("LightAnchor_S_amb0_fill", new Vector3(0f, -0.6f, 5.5f));
            ctx.Child("LightAnchor_S_amb1_fill", new Vector3(0f, -0.6f, -6.5f));
            // ground-level sconces
            foreach (var c in new[] { (new Vector3(-halfW + Inset, 3f, -4f), Vector3.right),
                                      (new Vector3(halfW - Inset, 3f, 4f), Vector3.left),
                                      (new Vector3(-4f, 3f, halfD - Inset), Vector3.back),
                                      (new Vector3(4f, 3f, -halfD + Inset), Vector3.forward) })
                FeatureFactory.PoolSconce(ctx, c.Item1, c.Item2, "up" + (ac++));
            ctx.Child("LightAnchor_S_amb2_fill", new Vector3(0f, h - 0.25f, -5f));
            // pool-level sconces
            foreach (var c in new[] { (new Vector3(halfW - Inset, lower + 2.9f, LbTurnZ), Vector3.left),
                                      (new Vector3(halfW - Inset, lower + 2.9f, ShaftBand), Vector3.left),
                                      (new Vector3(-halfW + Inset, lower + 2.9f, 0.5f), Vector3.right),
                                      (new Vector3(-halfW + Inset, lower + 2.9f, 5.5f), Vector3.right),
                                      (new Vector3(-4f, lower + 2.9f, halfD - Inset), Vector3.back),
                                      (new Vector3(4f, lower + 2.9f, halfD - Inset), Vector3.back) })
                FeatureFactory.PoolSconce(ctx, c.Item1, c.Item2, "lo" + (ac++));
            // more ground-level sconces
            foreach (var c in new[] { (new Vector3(halfW - Inset, 3f, -4f), Vector3.left),
                                      (new Vector3(-4f, 3f, -halfD + Inset), Vector3.forward),
                                      (new Vector3(6f, 3f, halfD - Inset), Vector3.back),
                                      (new Vector3(-halfW + Inset, 3f, -0.5f), Vector3.right) })
                FeatureFactory.PoolSconce(ctx, c.Item1, c.Item2, "up" + (ac++));

            // Keep the stair hole and pillar clear of placement.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(pillarOri.x, pillarOri.z, 8.6f, 8.6f), Cell.Blocked);
            // The faces come only from the ground-level doors, at y = 0.
            var faces = new WallPlan { H = h };
            foreach (Side side in new[] { Side.North, Side.South, Side.East, Side.West })
                faces.Faces.AddRange(PrFaces(ctx, side, spec.Doors, 0f));
            FeatureFactory.ApplyPoolroomsTwoLevel(ctx, faces);
            // Furniture: lounger near the west wall, plant in the north-east corner half the time.
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Lounger(ctx), new Vector2(-halfW + DbLedgeD, -halfD + 3f), 90f + ctx.Range(-10f, 10f));
            if (ctx.Chance(0.5f)) FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(halfW - 1.2f, halfD - 1.2f), 0f);

            ctx.Child("BR_NavProbe_Low", new Vector3(-5f, lower + 0.3f, -halfD + DbLedgeD), null, 0);
            ctx.Child("BR_NavProbe_High", new Vector3(-halfW + 1.5f, 0.3f, halfD - 1.5f), null, 0);
            // AI nodes on the pool floor, the stair base level, the stair and the ground floor.
            foreach (float x0 in new[] { -5f, 0f, 5f })    // pool floor
                AiNode(ctx, new Vector3(x0, lower + 0.3f, -halfD + DbLedgeD));
            // These nodes stand 0.3 above the stair base, at the four corners around the pillar.
            foreach (var ra in new[] { (-5f, 0f), (5f, 0f), (-5f, 6.5f), (5f, 6.5f) })   // stair base level
                AiNode(ctx, new Vector3(ra.Item1, shelfTop + 0.3f, ra.Item2));
            foreach (int i in new[] { 4, 10, 16 })          // stair steps
            {
                // Uses the step-centre angle and the same 2.05 radius as the step colliders; the
                // height is step i's top plus 0.3.
                float t = (a0 + (i + 0.5f) * SpiralStep) * Mathf.Deg2Rad;
                AiNode(ctx, pillarOri + new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t)) * 2.05f + Vector3.up * (shelfTop + (i + 1) * stepDrop + 0.3f));
            }
            foreach (var oc in new[] { (-5.5f, -5.5f), (5.5f, -5.5f), (-5.5f, 7f), (5.5f, 7f), (5.5f, 2.3f) })   // ground floor
                AiNode(ctx, new Vector3(oc.Item1, 0.3f, oc.Item2));

            int sc = 0;
            foreach (Vector3 sp in new[] { new Vector3(-4f, lower, -halfD + 2f),   // pool floor
                                           new Vector3(ShaftBand, lower, -halfD + 2.5f),  // pool floor
                                           new Vector3(-5f, 0f, -5.5f), new Vector3(5.5f, 0f, 7f) })     // ground floor
                ctx.Child("ScrapSpawn_" + (sc++) + "_General", sp + Vector3.up * 0.2f, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;
        }

        // One stair wedge: top and bottom faces on topMb, outer rim and both ends on edgeMb.
        static void Wedge(MeshBuilder topMb, MeshBuilder edgeMb, Vector3 c, float a0, float a1, float r0, float r1, float top, float bot)
        {
            // Segments are at most 6 degrees and there are at least 2; for example, a 40-degree
            // landing gives ceil(6.67) = 7.
            int segs = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) / 6f)); float uv = 2f;
            // Converts an angle in degrees, a radius and a height relative to c into a world
            // point.
            Vector3 P(float a, float r, float y) => c + new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0, Mathf.Sin(a * Mathf.Deg2Rad)) * r + Vector3.up * y;
            Vector2 U(Vector3 p) => new Vector2(p.x / uv, p.z / uv);
            for (int i = 0; i < segs; i++)
            {
                float aA = Mathf.Lerp(a0, a1, (float)i / segs), aB = Mathf.Lerp(a0, a1, (float)(i + 1) / segs);
                var t0 = P(aA, r0, top); var t1 = P(aB, r0, top); var t2 = P(aA, r1, top); var t3 = P(aB, r1, top);
                // The top and bottom quads use opposite windings so they face up and down.
                topMb.Quad(t0, t1, t3, t2, Vector3.up, U(t0), U(t1), U(t3), U(t2));
                var b0 = P(aA, r0, bot); var b1 = P(aB, r0, bot); var b2 = P(aA, r1, bot); var b3 = P(aB, r1, bot);
                topMb.Quad(b0, b2, b3, b1, Vector3.down, U(b0), U(b2), U(b3), U(b1));
                float am = (aA + aB) / 2f * Mathf.Deg2Rad; var nm = new Vector3(Mathf.Cos(am), 0, Mathf.Sin(am));
                // Only the outer rim gets a face; the inner edge at r0 meets the pillar.
                edgeMb.Quad(b2, t2, t3, b3, nm, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }
            float sd0 = a0 * Mathf.Deg2Rad, sd1 = a1 * Mathf.Deg2Rad;
            // The end caps face along the tangent: the a0 cap toward decreasing angle and the a1
            // cap toward increasing angle.
            edgeMb.Quad(P(a0, r0, bot), P(a0, r0, top), P(a0, r1, top), P(a0, r1, bot), new Vector3(Mathf.Sin(sd0), 0, -Mathf.Cos(sd0)), Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            edgeMb.Quad(P(a1, r0, bot), P(a1, r0, top), P(a1, r1, top), P(a1, r1, bot), new Vector3(-Mathf.Sin(sd1), 0, Mathf.Cos(sd1)), Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        // Full-footprint slab at height y, 0.35 m thick, with a round hole of radius R
        // around c: top, underside and hole rim as meshes, colliders in strips that skip the hole.
        static void PrSlabWithHole(TileBuildContext ctx, Vector3 c, float R, float y)
        {
            float hw = ctx.HalfW, hd = ctx.HalfD;
            float uv = 2f;
            Vector3 Edge(float a)   // where the ray from c at angle a leaves the footprint
            {
                // Takes the nearest crossing with the four footprint edges, skipping any axis the
                // ray runs almost parallel to. For example, c.z = 2.3 at 90 degrees gives dist =
                // hd - 2.3.
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                float dist = float.MaxValue;
                if (ca > 1e-05f) dist = Mathf.Min(dist, (hw - c.x) / ca);
                if (ca < -1e-05f) dist = Mathf.Min(dist, (-hw - c.x) / ca);
                if (sa > 1e-05f) dist = Mathf.Min(dist, (hd - c.z) / sa);
                if (sa < -1e-05f) dist = Mathf.Min(dist, (-hd - c.z) / sa);
                return new Vector3(c.x + ca * dist, 0f, c.z + sa * dist);
            }
            Vector3 Rim(float a) => new Vector3(c.x + Mathf.Cos(a) * R, 0f, c.z + Mathf.Sin(a) * R);
            Vector2 U(Vector3 p) => new Vector2(p.x / uv, p.z / uv);
            float under = y - 0.35f;
            var floorMb = ctx.Mesh(ctx.FloorKey); var ceilMb = ctx.Mesh(ctx.CeilingKey); var rimMb = ctx.Mesh(ctx.WallKey);

            // Angles around the hole: 64 even steps plus the four footprint corners.
            var angles = new List<float>();
            // Adding each corner's angle lets the outer edge of a quad bend exactly at the
            // footprint corners instead of cutting across them.
            for (int i = 0; i < 64; i++)
                angles.Add(i * 2f * Mathf.PI / 64f);
            foreach (var corner in new[] { (hw, hd), (-hw, hd), (-hw, -hd), (hw, -hd) })
            {
                float ang = Mathf.Atan2(corner.Item2 - c.z, corner.Item1 - c.x);
                // Atan2 returns values in (-π, π]; they are shifted into [0, 2π) to sort with the
                // even steps.
                angles.Add(ang < 0f ? ang + 2f * Mathf.PI : ang);
            }
            angles.Sort();
            for (int i = 0; i < angles.Count; i++)
            {
                float an = angles[i];
                // The last interval wraps to the first angle plus 2π, closing the ring.
                float bn = i + 1 < angles.Count ? angles[i + 1] : angles[0] + 2f * Mathf.PI;
                // Skips an empty interval where a corner falls on an even step.
                if (bn - an < 0.0001f) continue;
                Vector3 r0 = Rim(an), r1 = Rim(bn), e0 = Edge(an), e1 = Edge(bn);
                Vector3 up = Vector3.up * y, down = Vector3.up * under;
                // Each quad runs from the hole rim out to the footprint edge along two rays, so
                // the pieces tile the slab.
                floorMb.Quad(r0 + up, r1 + up, e1 + up, e0 + up, Vector3.up, U(r0), U(r1), U(e1), U(e0));
                ceilMb.Quad(r0 + down, r1 + down, e1 + down, e0 + down, Vector3.down, U(r0), U(r1), U(e1), U(e0));
                float mid = (an + bn) / 2f;
                // The rim faces inward toward c; its U is the arc length an·R, so the texture runs
                // around the hole.
                rimMb.Quad(r0 + down, r0 + up, r1 + up, r1 + down, new Vector3(-Mathf.Cos(mid), 0f, -Mathf.Sin(mid)),
                    new Vector2(an * R / uv, under / uv), new Vector2(an * R / uv, y / uv),
                    new Vector2(bn * R / uv, y / uv), new Vector2(bn * R / uv, under / uv));
            }

            // Colliders in x strips; a strip crossing the hole is split around it.
            for (float xa = -hw; xa < hw - 0.001f; xa += FloodSlab)
            {
                float xb = Mathf.Min(hw, xa + FloodSlab);
                void Box(float z0, float z1)
                {
                    // Slivers under 2 cm are dropped.
                    if (z1 - z0 < 0.02f) return;
                    // Centred 0.175 below y and 0.35 thick, matching the mesh from under to y.
                    SafeTag(ctx.Collider(new Vector3((xa + xb) / 2f, y - 0.175f, (z0 + z1) / 2f), new Vector3(xb - xa, 0.35f, z1 - z0), 0f)
                        .gameObject, ctx.Biome.FloorTag);
                }
                // dx is the distance from c.x to the nearest x inside the strip, and it is 0 when
                // the strip contains c.x.
                float dx = Mathf.Abs(Mathf.Clamp(c.x, xa, xb) - c.x);
                if (dx >= R)
                    Box(-hd, hd);
                else
                {
                    // This is the widest z half-extent of the hole within the strip, so neither
                    // box intrudes into it; with dx = 0 and R = 3.7, the boxes stop at c.z ± 3.7.
                    float halfChord = Mathf.Sqrt(R * R - dx * dx);
                    Box(-hd, c.z - halfChord);
                    Box(c.z + halfChord, hd);
                }
            }
        }
    }
}
