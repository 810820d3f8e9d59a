/*
 * Builds the Level 0 balcony tile: a lower floor sunk by spec.Drop beneath a raised balcony at
 * height 0, with a stair along the west side leading up to a landing and a small room. Geometry
 * goes into the material meshes returned by ctx.Mesh, colliders come from ctx.Collider, and
 * ctx.NoPanelZones collects the rectangles where later wall panels must not be placed. The balcony
 * edge is described once as the ring of plan points LbFrontE, LbProw, LbFrontW, and the railing,
 * hanging rim wall and arched supports all walk that ring. Lights, partitions, furniture, AI nodes
 * and scrap spawns are then placed on both levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using MeshBuilder = BackroomsLevel0.MeshBuilder;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        private static void BuildL0BalconyTile(TileBuildContext ctx)
        {
            // Lifts a plan point (x, z) to a 3D point at y = 0.
            Vector3 V(Vector2 p) { return new Vector3(p.x, 0f, p.y); }
            // Emits one horizontal quad at height y; the UVs are the plan coordinates divided by
            // uv, so the texture tiles in world space.
            void Quad4(MeshBuilder m, float y, Vector3 n, Vector2 a, Vector2 b, Vector2 c,
                Vector2 d, float uv)
            {
                m.Quad(new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y),
                    new Vector3(c.x, y, c.y), new Vector3(d.x, y, d.y), n,
                    a / uv, b / uv, c / uv, d / uv);
            }

            var spec = ctx.Spec;
            var b = ctx.Biome;
            float H = ctx.H;
            float drop = spec.Drop;
            float hw = ctx.HalfW, hd = ctx.HalfD;
            // Inner edges of the tile, pulled in by Inset from the half extents.
            float farZ = hd - Inset;
            float nearZ = -hw + Inset;
            float eastX = hw - Inset;
            float northZ = -hd + Inset;

            // stairs up the west side: step count follows the drop
            int steps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
            float stepH = drop / steps;
            const float stepP = 0.34f;
            float spanLen = steps * stepP;
            float stepStart = -8.9f;
            float stepEnd = stepStart + 2.3f;
            float stairZ = LbBoxS + Inset;
            float landingZ = stairZ + spanLen;

            var floor = ctx.Mesh(ctx.FloorKey);
            var ceiling = ctx.Mesh(ctx.CeilingKey);
            var wall = ctx.Mesh(ctx.WallKey);
            var trim = ctx.Mesh(b.TrimKey);
            var wood = ctx.Mesh("furn_wood");

            // With no ceiling tile size the ceiling falls back to a UV scale of 1.2.
            float ceilUv = b.CeilingTile > 0 ? 2f * b.CeilingTile : 1.2f;
            // Walls span from the lower floor up to the ceiling, so the wall UV height covers drop
            // + H.
            ctx.WallV = drop + H;

            // platform slab, ceiling
            floor.FlatRect(-hw, -hd, hw, hd, -drop, true, b.FloorUvScale);
            SafeTag(ctx.Collider(new Vector3(0, -drop - L0PillarChance, 0), new Vector3(spec.W, 0.5f, spec.D)).gameObject, b.FloorTag);
            ceiling.FlatRect(-hw, -hd, hw, hd, H, false, ceilUv);
            ctx.Collider(new Vector3(0, H - RedTubeChance, 0), new Vector3(spec.W, 0.12f, spec.D));

            // balcony floor and its underside
            Vector2 notch = new Vector2(8f, hd);
            // Two passes over the same footprint: the walkable top at y 0 facing up with the floor
            // material, and its underside at -0.35 facing down with the ceiling material.
            foreach (var pass in new[] {
                (floor, 0f, Vector3.up, b.FloorUvScale),
                (ceiling, -0.35f, Vector3.down, ceilUv) })
            {
                var (m, y, n, uv) = pass;
                Quad4(m, y, n, LbFrontW, new Vector2(LbFrontW.x, hd),
                    new Vector2(LbProw.x, hd), LbProw, uv);
                Quad4(m, y, n, LbProw, new Vector2(LbProw.x, hd), notch, LbFrontE, uv);
                Quad4(m, y, n, new Vector2(-hw, 4.8f), new Vector2(-hw, hd),
                    new Vector2(LbBoxE, hd), new Vector2(LbBoxE, 4.8f), uv);
            }
            // The slab under the sloped front edge is split into ten strips; each strip starts at
            // the larger FrontZ of its two ends.
            for (int q = 0; q < 10; q++)
            {
                float qx0 = Mathf.Lerp(LbFrontW.x, LbFrontE.x, q / 10f);
                float qx1 = Mathf.Lerp(LbFrontW.x, LbFrontE.x, (q + 1) / 10f);
                SlabSpan(qx0, qx1, Mathf.Max(FrontZ(qx0), FrontZ(qx1)), hd);
            }
            SlabSpan(LbFrontE.x, (LbFrontE.x + 8f) / 2f, (LbFrontE.y + hd) / 2f + 1f, hd);
            SlabSpan(-hw, LbBoxE, 4.8f, hd);

            // railing along the balcony's open edge
            ctx.SoundClear = true;
            // Two railing runs: LbFrontE to LbProw, then LbProw to LbFrontW.
            Vector3[] ring = { V(LbFrontE), V(LbProw), V(LbFrontW) };
            // Reference point used to orient each run's normal; iw is flipped so it points toward
            // this point.
            Vector3 w = new Vector3(0f, 0f, 9f);
            for (int i = 1; i < ring.Length; i++)
            {
                Vector3 a = ring[i - 1], bp = ring[i];
                Vector3 d = bp - a;
                float len = d.magnitude;
                Vector3 iw = Vector3.Cross(Vector3.up, d / len);
                if (Vector3.Dot(iw, w - (a + bp) / 2f) < 0) iw = -iw;
                // The edge fascia panel faces -iw, away from the reference point, while the rails
                // sit Inset in the iw direction.
                Geo.Panel(trim, a, bp, -0.47f, 0.02f, -0.47f, 0.02f, -iw, 4f, 0f);
                Vector3 rA = a + iw * Inset, rB = bp + iw * Inset;
                Geo.Bar(wood, rA + Vector3.up * 1.05f, rB + Vector3.up * 1.05f, Inset, 0.07f);
                Geo.Bar(wood, rA + Vector3.up * 0.12f, rB + Vector3.up * 0.12f, 0.07f, 0.06f);
                // Intermediate posts only (k runs from 1 to postsN - 1); the start post of each
                // run is added below, and the post at LbFrontW after the loop closes the final
                // run.
                int postsN = Mathf.Max(1, Mathf.RoundToInt(len / HbFrontEndZ));
                float ang = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
                for (int k = 1; k < postsN; k++)
                {
                    wood.SolidBox(Vector3.Lerp(rA, rB, k / (float)postsN) + Vector3.up * 0.585f,
                        new Vector3(0.04f, 0.93f, 0.04f), ang);
                }
                // post at the run's start
                wood.SolidBox(rA + Vector3.up * 0.6f, new Vector3(0.13f, NarrowRampHalf, 0.13f));
                // One box collider per run, 1.1 high and rotated to the run's heading.
                ctx.Collider((rA + rB) / 2f + Vector3.up * 0.55f,
                    new Vector3(len, 1.1f, 0.15f), ang);
            }
            // post at the far end of the railing
            wood.SolidBox(V(LbFrontW) + Vector3.up * 0.6f,
                new Vector3(0.13f, NarrowRampHalf, 0.13f));
            ctx.SoundClear = false;

            // rim wall hanging from the ceiling over the open edge, mitred at the corners
            {
                const float rimIn = 0.08f, rimW = 0.25f;
                float outer = 0f;
                // Total ring length, used so the rim height can depend on the distance from the
                // nearer end of the whole edge.
                for (int i = 1; i < ring.Length; i++) outer += Vector3.Distance(ring[i - 1], ring[i]);

                // each run's outward direction
                int runs = ring.Length - 1;
                var outs = new Vector3[runs];
                for (int i = 0; i < runs; i++)
                {
                    var dR = ring[i + 1] - ring[i];
                    var fR = dR.normalized;
                    var oR = Vector3.Cross(Vector3.up, fR);
                    // Unlike iw above, this normal is flipped to point away from the reference
                    // point.
                    if (Vector3.Dot(oR, w - (ring[i] + ring[i + 1]) / 2f) > 0f) oR = -oR;
                    outs[i] = oR;
                }
                // mitre at each interior corner: bisector of the neighbouring
                // runs, scaled so the joint keeps the run's depth
                Vector3 Mitre(int i)
                {
                    if (i == 0) return outs[0];
                    if (i == runs) return outs[runs - 1];
                    var m = (outs[i - 1] + outs[i]).normalized;
                    return m / Mathf.Max(0.3f, Vector3.Dot(m, outs[i]));
                }

                float runStart = 0f;
                for (int i = 0; i < runs; i++)
                {
                    Vector3 p0 = ring[i], p1 = ring[i + 1];
                    Vector3 d = p1 - p0;
                    float len = d.magnitude;
                    Vector3 f = d / len;
                    Vector3 outw = outs[i];
                    Vector3 m0 = Mitre(i), m1 = Mitre(i + 1);
                    Vector3 Pt(float t, float o) => Vector3.Lerp(p0 + m0 * o, p1 + m1 * o, t / len);
                    float ang = -Mathf.Atan2(f.z, f.x) * Mathf.Rad2Deg;
                    // Each run is cut into segments of about 0.12 along its length, with at least
                    // eight.
                    for (int segs = Mathf.Max(8, Mathf.CeilToInt(len / 0.12f)), q = 0; q < segs; q++)
                    {
                        float t0 = len * q / segs;
                        float t1 = len * (q + 1) / segs;
                        // Distance from the nearer end of the ring; e.g. with outer = 10 and a
                        // point 3 along it, min(3, 7) = 3 is passed to RimHeight.
                        float hi = Mathf.Min(runStart + t0, outer - runStart - t0);
                        float tro = Mathf.Min(runStart + t1, outer - runStart - t1);
                        float th = RimHeight(hi), tr = RimHeight(tro);
                        // U advances with the distance along the ring, so the texture runs on
                        // across the corner.
                        float u0 = (runStart + t0) / 2f;
                        float u1 = (runStart + t1) / 2f;
                        float rep = ctx.WallV;
                        // Outer face at offset 0.33 facing outward, inner face at 0.08 facing back
                        // in; both span from the rim's bottom edge up to the ceiling.
                        foreach (var pass in new[] { (rimIn + rimW, outw), (rimIn, -outw) })
                        {
                            float o = pass.Item1; Vector3 n = pass.Item2;
                            Vector3 p = Pt(t0, o), qq = Pt(t1, o);
                            wall.Quad(p + Vector3.up * th, p + Vector3.up * H,
                                qq + Vector3.up * H, qq + Vector3.up * tr, n,
                                WallUv(u0, th), WallUv(u0, H),
                                WallUv(u1, H), WallUv(u1, tr));
                        }
                        // The rim's underside is only added where the rim reaches below the
                        // ceiling height somewhere in the segment.
                        if (th > 0.01f || tr > 0.01f)
                            ceiling.Quad(Pt(t0, rimIn) + Vector3.up * th, Pt(t0, rimIn + rimW) + Vector3.up * th,
                            Pt(t1, rimIn + rimW) + Vector3.up * tr, Pt(t1, rimIn) + Vector3.up * tr,
                            Vector3.down, new Vector2(u0 * 2f, 0), new Vector2(u0 * 2f, rimW),
                            new Vector2(u1 * 2f, rimW), new Vector2(u1 * 2f, 0));
                        float blo = Mathf.Min(th, tr);
                        // Offset 0.205 is the midpoint of the rim's two faces (0.08 and 0.33); the
                        // collider is widened by 0.02 so neighbouring segments overlap.
                        Vector3 mc = (Pt(t0, 0.205f) + Pt(t1, 0.205f)) / 2f;
                        ctx.Collider(mc + Vector3.up * ((blo + H) / 2f),
                            new Vector3(Vector3.Distance(Pt(t0, 0.205f), Pt(t1, 0.205f)) + 0.02f,
                                H - blo, rimW), ang);
                    }
                    runStart += len;
                }
            }

            // keep wall panels off the balcony edge
            ctx.NoPanelZones.Add(Rect.MinMaxRect(LbFrontW.x - 0.5f, LbProw.y - 0.8f,
                LbFrontE.x + 0.5f, LbFrontE.y + 0.6f));

            // arched supports under the open edge
            for (int i = 1; i < ring.Length; i++)
            {
                Vector3 a = ring[i - 1], bp = ring[i];
                Vector3 d = bp - a;
                Vector3 f = d.normalized;
                Vector3 o = Vector3.Cross(Vector3.up, f);
                if (Vector3.Dot(o, w - (a + bp) / 2f) < 0) o = -o;
                // Supports are pushed HbFrontEndZ toward the reference point, under the balcony
                // rather than beyond its edge.
                ArchedSupport(ctx, wall, trim, a + o * HbFrontEndZ, bp + o * HbFrontEndZ, o,
                    0.35f, -drop, -0.35f, 0);
            }

            // interior walls: balcony edges, the small room and the stairwell
            WallRun(new Vector3(hw, 0, LbTurnZ), V(LbFrontE), 0.3f, -drop, H, H);
            WallRun(V(LbFrontE), new Vector3(8f, 0, farZ), 0.3f, -drop, H, H);
            WallRun(new Vector3(-hw, 0, LbSwZ), new Vector3(-5.5f, 0, -hd), 0.3f, -drop, H, H);
            WallRun(new Vector3(-9f, 0, LbBoxS), new Vector3(-9f, 0, 4.8f), 0.2f, -drop, H, H);
            WallRun(new Vector3(-9f, 0, 4.8f), new Vector3(LbBoxE, 0, 4.8f), 0.2f, -drop, H, H);
            WallRun(new Vector3(LbBoxE, 0, -0.4f), new Vector3(LbCutX, 0, LbBoxS), 0.2f, -drop, H, H);
            // Header over the opening at the foot of the stairs, starting 3.6 above the lower
            // floor to match frameTop below.
            WallRun(new Vector3(-9f, 0, LbBoxS), new Vector3(LbCutX, 0, LbBoxS), 0.2f, -drop + 3.6f, H, H);
            // The small room's east side is split: below the balcony floor down to -drop, then
            // above it solid between z -0.4 and 3.15 and from 4.65 to 4.8, leaving a doorway from
            // 3.15 to 4.65 topped by a header from 3.6.
            WallRun(new Vector3(LbBoxE, 0, -0.4f), new Vector3(LbBoxE, 0, 4.8f), 0.2f, -drop, -0.02f, -0.02f);
            WallRun(new Vector3(LbBoxE, 0, -0.4f), new Vector3(LbBoxE, 0, 3.15f), 0.2f, -0.02f, H, H);
            WallRun(new Vector3(LbBoxE, 0, 4.65f), new Vector3(LbBoxE, 0, 4.8f), 0.2f, 0f, H, H);
            WallRun(new Vector3(LbBoxE, 0, 3.15f), new Vector3(LbBoxE, 0, 4.65f), 0.2f, 3.6f, H, H);
            WallRun(new Vector3(nearZ, 0, LbBoxS), new Vector3(-9f, 0, LbBoxS), 0.2f, -drop, H, H);
            WallRun(new Vector3(nearZ, 0, 4.8f), new Vector3(-9f, 0, 4.8f), 0.2f, -drop, H, H);
            WallRun(new Vector3(LbBoxE, 0, 4.8f), new Vector3(LbBoxE, 0, farZ), 0.2f, -drop, -0.35f, -0.35f);
            WallRun(new Vector3(stepEnd + Inset, 0, LbBoxS), new Vector3(stepEnd + Inset, 0, landingZ), 0.2f, -drop, H, H);
            WallRun(new Vector3(stepEnd, 0, LbBoxS), new Vector3(LbCutX, 0, LbBoxS), 0.2f, -drop, H, H);
            // Low wall along the landing's edge, rising from balcony level.
            WallRun(new Vector3(stepEnd + 0.2f, 0, landingZ - Inset), new Vector3(LbBoxE, 0, landingZ - Inset), 0.2f, 0f, H, H);

            // the steps
            for (int s = 0; s < steps; s++)
            {
                // Each step is a solid box from the lower floor up to its own tread height, so the
                // flight is a stack of progressively taller blocks.
                float z0 = stairZ + s * stepP, z1 = z0 + stepP;
                float top = -drop + (s + 1) * stepH;
                Vector3 c = new Vector3((stepStart + stepEnd) / 2f, (-drop + top) / 2f, (z0 + z1) / 2f);
                Vector3 sz = new Vector3(stepEnd - stepStart, top + drop, stepP);
                floor.SolidBox(c, sz);
                ctx.Collider(c, sz);
            }

            // landing slab at the top of the stairs
            const float landingEnd = -4.7f;
            // The landing fills from the top step to just short of z 4.8 and from stepStart to x
            // -4.7, and from -drop up to 0.
            Vector3 lc = new Vector3((stepStart + landingEnd) / 2f, -drop / 2f,
                (landingZ + 4.8f - Inset) / 2f);
            Vector3 ls = new Vector3(landingEnd - stepStart, drop, 4.8f - Inset - landingZ);
            floor.SolidBox(lc, ls);
            SafeTag(ctx.Collider(lc, ls).gameObject, b.FloorTag);
            // handrail along the stairs
            FeatureFactory.HandrailBar(wood, new Vector3(stepStart + 0.08f, -drop + 1f, stairZ),
                new Vector3(stepStart + 0.08f, 1f, landingZ), 0.07f);

            // features along the high back wall
            HighWallFeatures(ctx, hd, new float[] { 0.8f, 3f, 5.2f }, new[] { LbBoxS });

            // lower level: full-height walls on three sides
            int wallServed = 0;
            foreach (Side s in new[] { Side.South, Side.East, Side.West })
                BuildPerimeterWall(ctx, s, ref wallServed, -drop, drop + H, new List<Slot>(
                    spec.LowerDoors.FindAll(d => d.Side == s)));
            // the north side only up to the balcony's underside
            BuildPerimeterWall(ctx, Side.North, ref wallServed, -drop, drop - 0.35f, new List<Slot>(
                spec.LowerDoors.FindAll(d => d.Side == Side.North)));

            WallFace Face(Vector3 o, Vector3 n, float len) => new WallFace
            {
                O = o,
                N = n,
                A = Vector3.Cross(Vector3.up, n),
                Len = len,
                Perimeter = true
            };
            // The upper north wall runs from the balcony floor to the ceiling and uses spec.Doors
            // instead of LowerDoors.
            BuildPerimeterWall(ctx, Side.North, ref wallServed, 0f, H,
                new List<Slot>(spec.Doors));

            // baseboards
            float bh = 0.135f, bt = 0.02f, gap = 1.76f;
            Vector3 room = new Vector3(0f, 0f, -4f);
            Baseboard(new Vector3(-5.5f, 0, northZ), new Vector3(eastX, 0, northZ), 0f, new[] { 4.5f });
            Baseboard(new Vector3(eastX, 0, northZ), new Vector3(eastX, 0, LbTurnZ), 0f, new[] { -7f - northZ });
            Baseboard(new Vector3(nearZ, 0, LbSwZ), new Vector3(nearZ, 0, -3.5f), 0f, new[] { 3f });
            Baseboard(new Vector3(-hw, 0, LbSwZ), new Vector3(-5.5f, 0, -hd), 0.15f, Array.Empty<float>());
            Baseboard(new Vector3(hw, 0, LbTurnZ), V(LbFrontE), 0.15f, Array.Empty<float>());
            Baseboard(V(LbFrontE), new Vector3(8f, 0, farZ), 0.15f, Array.Empty<float>());
            Baseboard(new Vector3(nearZ, 0, LbBoxS), new Vector3(-9f, 0, LbBoxS), Inset, Array.Empty<float>());
            Baseboard(new Vector3(LbBoxE, 0, -0.4f), new Vector3(LbCutX, 0, LbBoxS), Inset, Array.Empty<float>());
            Baseboard(new Vector3(LbBoxE, 0, -0.4f), new Vector3(LbBoxE, 0, farZ), Inset, Array.Empty<float>());

            // door frame at the foot of the stairs
            float frameX0 = stepStart, frameX1 = stepEnd;
            const float frameZ = -3.51f;
            float frameTop = -drop + 3.6f;
            // Jambs sit 0.045 outside each side of the stair opening and run from -drop to just
            // above frameTop.
            foreach (float px in new[] { frameX0 - 0.045f, frameX1 + 0.045f })
                trim.SolidBox(new Vector3(px, (frameTop + 0.09f - drop) / 2f, frameZ),
                    new Vector3(0.09f, frameTop + 0.09f + drop, 0.02f));
            trim.SolidBox(new Vector3((frameX0 + frameX1) / 2f, frameTop + 0.045f, frameZ),
                new Vector3(frameX1 - frameX0 + 0.18f, 0.09f, 0.02f));

            // door frame into the small room upstairs
            const float frameX = -4.49f;
            // Jambs at 3.105 and 4.695 sit 0.045 outside the 3.15 to 4.65 doorway cut into the
            // room's east wall.
            foreach (float pz in new[] { 3.105f, 4.695f })
                trim.SolidBox(new Vector3(frameX, (3.6f + 0.09f) / 2f, pz),
                    new Vector3(0.02f, 3.6f + 0.09f, 0.09f));
            trim.SolidBox(new Vector3(frameX, 3.645f, 3.9f), new Vector3(0.02f, 0.09f, 4.65f - 3.15f + 0.18f));

            // ceiling lights; in dead biomes some are dark, but at least two stay lit
            var fixtures = new List<(float x, float z, float y, bool lower)>
            {
                (-3.5f, LbSwZ, H, true), (5f, LbSwZ, H, true), (5.5f, -2f, H, true), (-2.5f, -1f, H, true),
                (2f, 8f, H, false), (-7f, 8.5f, H, false), (2.5f, 6.5f, -0.35f, false),
                ((stepStart + stepEnd) / 2f, 1.7f, H, false)
            };
            bool deadAllowed = b.Id == "L0D";
            int lit = 0;
            for (int i = 0; i < fixtures.Count; i++)
            {
                var (fx, fz, fy, lower) = fixtures[i];
                // A fixture may go dark only while enough fixtures remain to reach two lit ones;
                // with eight fixtures and none lit by i = 6, 2 > 2 fails, so the last two are
                // forced lit.
                if (deadAllowed && fixtures.Count - i > 2 - lit && ctx.Chance(b.DeadPanelChance))
                {
                    ctx.Mesh(b.DeadPanelKey).FlatRectUnit(fx - 0.3f, fz - 0.6f, fx + 0.3f, fz + 0.6f, fy - 0.01f, false);
                }
                else
                {
                    StairFixture(ctx, fx, fz, fy, false, lower);
                    lit++;
                }
                // Every fixture position, lit or dark, blocks wall panels in a 1 by 1.4 area.
                ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(fx, fz, 1f, 1.4f));
            }
            Geo.CeilingFan(ctx, 1.5f, -5f, H, 1.6f);
            ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(1.5f, -5f, 4f, 4f));

            // partitions on the lower floor
            var spots = new[]
            {
                new InteriorWall(-1f, -7f, 2.6f, -7f),
                new InteriorWall(5.5f, -9.5f, 5.5f, -5.8f),
                new InteriorWall(-1.8f, -3.3f, 1.8f, -3.3f)
            };
            float[] heights = { 1.2f, 1.7f, 2.3f };
            foreach (InteriorWall spot in spots)
            {
                spot.Height = heights[ctx.RangeInt(0, heights.Length)];
                spot.Thickness = ctx.Chance(0.3f) ? 0.3f : 0.15f;
                ctx.Partitions.Add(spot);
                // The partition's index is its position in ctx.Partitions right after it is added.
                BuildPartitionSpot(ctx, spot, ctx.Partitions.Count - 1, -drop);
            }
            // Running totals kept across every tile built.
            PartitionRooms++;
            PartitionWalls += spots.Length;

            // furniture
            FurnitureFactory.PlaceFixed(ctx, Level0Pieces.Couch(ctx, ctx.Chance(0.5f)),
                new Vector2(2f, -hd + 2.4f), 0f, -drop);
            FurnitureFactory.PlaceFixed(ctx, Level0Pieces.Chair(ctx),
                new Vector2(-2.2f, -hd + 3.2f), 25f, -drop);

            // Two lower-level wall faces for the room features, each drop - 0.2 high.
            var plan = new WallPlan { H = drop - 0.2f };
            plan.Faces.Add(Face(new Vector3(eastX, -drop, landingEnd), Vector3.left, 2.9f));
            plan.Faces.Add(Face(new Vector3(1.3f, -drop, northZ), Vector3.forward, eastX - 1.3f));
            FeatureFactory.ApplyL0BalconyRoom(ctx, plan);

            // AI nodes
            for (float gx = -hw + NarrowRampHalf; gx < hw - 1f; gx += DoorW)
                for (float gz = -hd + 2f; gz < hd - 1f; gz += DoorW)
                {
                    if (IsOpenFloor(gx, gz) && (Mathf.Abs(gx - 2f) >= 2f || gz >= -hd + 4.5f))
                        AiNode(ctx, new Vector3(gx, -drop + 0.3f, gz));
                }
            AiNode(ctx, new Vector3(1, -drop + 0.3f, 8));      // lower floor
            AiNode(ctx, new Vector3(1, 0.3f, 7));              // balcony
            AiNode(ctx, new Vector3(-7, 0.3f, 9));             // balcony, west end
            AiNode(ctx, new Vector3((stepStart + stepEnd) / 2f, 0.3f, (landingZ + 4.8f) / 2f)); // landing
            AiNode(ctx, new Vector3((stepStart + stepEnd) / 2f, -drop / 2f + 0.3f,
                (stairZ + landingZ) / 2f)); // middle of the stairs

            // scrap spawns
            int si = 0;
            // Three spawns on the lower floor and two on the balcony, named ScrapSpawn_0_General
            // up to ScrapSpawn_4_General because si is post-incremented.
            foreach (Vector3 spawn in new[] {
                new Vector3(-1, -drop, -6), new Vector3(6, -drop, -6),
                new Vector3(1, -drop, 8),
                new Vector3(2, 0, 7.5f),
                new Vector3(-7, 0, 9) })
                ctx.Child("ScrapSpawn_" + si++ + "_General", spawn + Vector3.up * HbFrontEndZ, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = NarrowRampHalf;
        }
    }
}
