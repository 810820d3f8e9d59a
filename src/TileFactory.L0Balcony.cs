/*
 * Builds one tile as a two-level room: a sunken lower floor at -drop and an upper deck at y 0
 * whose edge follows a three-point spine carrying a railing, a wall with a wide opening, arches
 * and a corner pier. Everything runs inside one method whose local functions close over ctx, drop,
 * H, inside, spots and the mesh builders, so ctx.WallV has to be set before any wall helper runs.
 * Geometry comes first (floors, deck, rail, edge wall, block walls, stairs, landing, perimeter,
 * trim, frames). Lights, partitions, furniture variants, the wall plan, AI nodes and scrap spawns
 * follow, and OnFloor reads the partition spots when it places AI nodes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        private static void BuildL0BalconyTile(TileBuildContext ctx)
        {
            // Emits a flat quad at height y whose UVs are the plan coordinates divided by scale,
            // so neighbouring quads tile seamlessly; with scale 2 the point (4, 6) gets UV (2, 3).
            void Quad4(MeshBuilder M, float y, Vector3 nrm, Vector2 a, Vector2 b, Vector2 c, Vector2 d, float scale)
            {
                M.Quad(new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y), new Vector3(c.x, y, c.y), new Vector3(d.x, y, d.y),
                    nrm, a / scale, b / scale, c / scale, d / scale);
            }
            // Lifts a plan point (x, z) into world space on the y 0 plane, which is the upper
            // deck's floor level.
            Vector3 V(Vector2 p) => new Vector3(p.x, 0f, p.y);

            var spec = ctx.Spec;
            var b = ctx.Biome;
            float H = ctx.H;
            float drop = spec.Drop;
            float hw = ctx.HalfW, hd = ctx.HalfD;
            // The room's edges pulled in by Inset; rimE and nearZ are the north and south lines,
            // and outX and inX are the west and east lines.
            float rimE = hd - Inset, outX = -hw + Inset, inX = hw - Inset, nearZ = -hd + Inset;
            // At least four rungs, otherwise about 0.26 of rise each: drop 3 gives ceil(11.54) =
            // 12 rungs of 0.25, while drop 0.5 is clamped up to 4 rungs of 0.125.
            int rungs = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
            float stepH = drop / rungs;
            float tread = 0.34f;
            // Horizontal run of the whole flight: 12 rungs × 0.34 = 4.08, so the stair starting at
            // sfBot -3.3 ends at sfTop 0.78.
            float levelK = rungs * tread;
            float wideX = -8.9f, narrX = wideX + 2.3f;
            float sfBot = -3.3000002f;
            float sfTop = sfBot + levelK;

            var f = ctx.Mesh(ctx.FloorKey);
            var ceil = ctx.Mesh(ctx.CeilingKey);
            var wall = ctx.Mesh(ctx.WallKey);
            var trim = ctx.Mesh(b.TrimKey);
            var rail = ctx.Mesh(FeatureFactory.RailKey(ctx));
            // Ceiling UV scale is twice the biome's tile size when one is set, for example 0.6
            // gives 1.2, and falls back to 1.2 otherwise.
            float ceilC = b.CeilingTile > 0f ? 2f * b.CeilingTile : 1.2f;
            // Vertical UV repeat for every wall helper: WallUv maps y = -drop to v 0 and y = H to
            // v 1, and BlockWall passes it to Geo.Slab, so this must be set before any wall is
            // built.
            ctx.WallV = drop + H;
            f.FlatRect(-hw, -hd, hw, hd, -drop, true, b.FloorUvScale);
            // A 0.5-thick slab centred 0.25 below -drop, so its top is exactly the lower floor
            // surface.
            SafeTag(ctx.Collider(new Vector3(0f, -drop - 0.25f, 0f), new Vector3(spec.W, 0.5f, spec.D)).gameObject, b.FloorTag);
            ceil.FlatRect(-hw, -hd, hw, hd, H, false, ceilC);
            // A 0.12-thick slab whose top sits at H, just under the ceiling plane.
            ctx.Collider(new Vector3(0f, H - 0.06f, 0f), new Vector3(spec.W, 0.12f, spec.D));

            // North end (z = +hd): floor and ceiling caps around the prow.
            var prow = new Vector2(8f, hd);
            // The same plan quads are emitted twice: once as the deck's walkable top at y 0 facing
            // up, and once as its underside at -0.35 facing down into the lower room, so the deck
            // is 0.35 thick.
            foreach (var fl in new[] { (f, 0f, Vector3.up, b.FloorUvScale), (ceil, -0.35f, Vector3.down, ceilC) })
            {
                var M = fl.Item1; float y = fl.Item2; Vector3 n = fl.Item3; float sc = fl.Item4;
                Quad4(M, y, n, LbFrontW, new Vector2(LbFrontW.x, hd), new Vector2(LbProw.x, hd), LbProw, sc);
                Quad4(M, y, n, LbProw, new Vector2(LbProw.x, hd), prow, LbFrontE, sc);
                Quad4(M, y, n, new Vector2(-hw, 4.8f), new Vector2(-hw, hd), new Vector2(LbBoxE, hd), new Vector2(LbBoxE, 4.8f), sc);
            }
            // The deck's walkable collider is cut into ten strips between LbFrontW.x and
            // LbFrontE.x, each starting at the larger WallH of its two ends, so together they step
            // along the varying edge line.
            for (int k = 0; k < 10; k++)
            {
                float x0 = Mathf.Lerp(LbFrontW.x, LbFrontE.x, k / 10f), x1 = Mathf.Lerp(LbFrontW.x, LbFrontE.x, (k + 1) / 10f);
                WallRun(x0, x1, Mathf.Max(WallH(x0), WallH(x1)), hd);
            }
            // WallRun makes a deck-thickness floor collider from -0.35 to 0 between z0 and z1.
            // This strip covers the prow side east of LbFrontE, and the next one matches the
            // western quad at z 4.8 to hd.
            WallRun(LbFrontE.x, (LbFrontE.x + 8f) / 2f, (LbFrontE.y + hd) / 2f + 1f, hd);
            WallRun(-hw, LbBoxE, 4.8f, hd);
            // The flag is raised only while the railing is built and cleared right after, so the
            // later colliders are created without it.
            ctx.SoundClear = true;
            // The balcony edge polyline, east end → prow → west end; the rail, edge wall, arches
            // and pier all follow it.
            Vector3[] spine = { V(LbFrontE), V(LbProw), V(LbFrontW) };
            // A point on the upper-floor side; every normal along the spine is flipped relative to
            // it so that "inside" and "outside" stay consistent.
            Vector3 inside = new Vector3(0f, 0f, 9f);
            for (int i = 1; i < spine.Length; i++)
            {
                Vector3 a = spine[i - 1], c = spine[i]; Vector3 ab = c - a; float len = ab.magnitude;
                // Horizontal perpendicular of the run, flipped below so it points toward the deck,
                // then used to pull the rail back by Inset from the edge.
                Vector3 n = Vector3.Cross(Vector3.up, ab / len);
                if (Vector3.Dot(n, inside - (a + c) / 2f) < 0f) n = -n;
                Vector3 p0 = a + n * Inset, p1 = c + n * Inset;
                // Top rail at 1.05 and bottom rail at 0.12; the balusters below are centred at
                // 0.585 with height 0.93, so they span exactly between the two rails.
                Geo.Bar(rail, p0 + Vector3.up * 1.05f, p1 + Vector3.up * 1.05f, Inset, ShaftLip);
                Geo.Bar(rail, p0 + Vector3.up * 0.12f, p1 + Vector3.up * 0.12f, ShaftLip, 0.06f);
                // pk - 1 balusters are evenly spaced and skip both ends, because the run start
                // gets a post and the final end gets the post after the loop. A run of 3 with
                // HbFrontEndZ 0.5 gives pk 6 and 5 balusters.
                int pk = Mathf.Max(1, Mathf.RoundToInt(len / HbFrontEndZ));
                // Yaw that turns local +x onto the run direction in Unity's Y rotation: a run
                // along +x gives 0, and one along +z gives -90.
                float rotY = -Mathf.Atan2(ab.z, ab.x) * Mathf.Rad2Deg;
                for (int k = 1; k < pk; k++)
                    rail.SolidBox(Vector3.Lerp(p0, p1, k / (float)pk) + Vector3.up * 0.585f, new Vector3(SoftEdgeR, 0.93f, SoftEdgeR), rotY, 1f, true, false);
                rail.SolidBox(p0 + Vector3.up * 0.6f, new Vector3(0.13f, 1.2f, 0.13f), 0f, 1f, true, false);
                // One rotated collider per run, 1.1 tall from the deck up, with PlanTh depth.
                ctx.Collider((p0 + p1) / 2f + Vector3.up * 0.55f, new Vector3(len, 1.1f, PlanTh), rotY);
            }
            rail.SolidBox(V(LbFrontW) + Vector3.up * 0.6f, new Vector3(0.13f, 1.2f, 0.13f), 0f, 1f, true, false);
            ctx.SoundClear = false;

            { // Upper-floor wall along the balcony edge, stepped down toward the ends of the spine.
                float total = 0f;
                for (int i = 1; i < spine.Length; i++)
                    total += Vector3.Distance(spine[i - 1], spine[i]);
                // outs holds each run's normal, turned away from the deck this time, which is the
                // opposite of the rail's normal.
                int runs = spine.Length - 1;
                Vector3[] outs = new Vector3[runs];
                // Offset direction at spine vertex idx. The ends use their own run's normal. An
                // interior vertex uses the bisector divided by its cosine to the run normal, so
                // offset lines meet at the corner: a 90° turn gives length 1/0.707 ≈ 1.41. The 0.3
                // floor caps very sharp turns at about 3.3×.
                Vector3 Mitre(int idx)
                {
                    if (idx == 0) return outs[0];
                    if (idx == runs) return outs[runs - 1];
                    Vector3 mid = (outs[idx - 1] + outs[idx]).normalized;
                    return mid / Mathf.Max(0.3f, Vector3.Dot(mid, outs[idx]));
                }
                for (int r = 0; r < runs; r++)
                {
                    Vector3 dir = (spine[r + 1] - spine[r]).normalized;
                    Vector3 o = Vector3.Cross(Vector3.up, dir);
                    if (Vector3.Dot(o, inside - (spine[r] + spine[r + 1]) / 2f) > 0f) o = -o;
                    outs[r] = o;
                }
                float acc = 0f;
                for (int r = 0; r < runs; r++)
                {
                    Vector3 p0 = spine[r], p1 = spine[r + 1];
                    Vector3 dir = p1 - p0;
                    float len = dir.magnitude;
                    dir /= len;
                    Vector3 outN = outs[r];
                    Vector3 m0 = Mitre(r), m1 = Mitre(r + 1);
                    // Point at distance along the run, pushed out by off, interpolating between
                    // the two mitred end offsets so adjacent runs join without gaps or overlaps.
                    Vector3 At(float along, float off) => Vector3.Lerp(p0 + m0 * off, p1 + m1 * off, along / len);
                    float rotY = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
                    // Segments of about 0.12 and never fewer than eight, so the curved wall bottom
                    // from StepRise looks smooth.
                    int segs = Mathf.Max(8, Mathf.CeilToInt(len / 0.12f));
                    for (int s = 0; s < segs; s++)
                    {
                        float a0 = len * s / segs, a1 = len * (s + 1) / segs;
                        // Distance along the whole spine to its nearer end; the wall bottom
                        // depends on it, so both ends of the spine get the same profile.
                        float d0 = Mathf.Min(acc + a0, total - acc - a0);
                        float d1 = Mathf.Min(acc + a1, total - acc - a1);
                        float y0 = StepRise(d0), y1 = StepRise(d1);
                        // Horizontal UV is half the along-spine distance, and acc carries it
                        // across runs so the texture continues around the prow.
                        float u0 = (acc + a0) / 2f, u1 = (acc + a1) / 2f;
                        float rep = ctx.WallV;
                        // Outer face at offset 0.33 facing out and inner face at 0.08 facing the
                        // deck, which gives a 0.25-thick wall hanging from the ceiling down to
                        // y0..y1.
                        foreach (var (off, faceN) in new[] { (0.32999998f, outN), (0.08f, -outN) })
                        {
                            Vector3 q0 = At(a0, off), q1 = At(a1, off);
                            wall.Quad(q0 + Vector3.up * y0, q0 + Vector3.up * H, q1 + Vector3.up * H, q1 + Vector3.up * y1, faceN,
                                WallUv(u0, y0, rep), WallUv(u0, H, rep), WallUv(u1, H, rep), WallUv(u1, y1, rep));
                        }
                        Vector3 e0 = At(a0, 0.32999998f), e1 = At(a1, 0.32999998f);
                        // Covers the deck slab's exposed edge, -0.35 to 0, on the outer face.
                        wall.Quad(e0 + Vector3.up * -0.35f, e0, e1, e1 + Vector3.up * -0.35f, outN,
                            WallUv(u0, -0.35f, rep), WallUv(u0, 0f, rep), WallUv(u1, 0f, rep), WallUv(u1, -0.35f, rep));
                        // Where the wall bottom is lifted, the floor strip between the deck edge
                        // and the outer face would be open, so it is filled at y 0.
                        if (y0 > 0.01f || y1 > 0.01f)
                            f.Quad(At(a0, 0f), At(a0, 0.32999998f), At(a1, 0.32999998f), At(a1, 0f), Vector3.up,
                                new Vector2(u0 * 2f, 0f), new Vector2(u0 * 2f, 0.25f), new Vector2(u1 * 2f, 0.25f), new Vector2(u1 * 2f, 0f));
                        // Soffit under the lifted wall bottom between the inner and outer faces,
                        // following y0 to y1 so it matches the curve.
                        if (y0 > 0.01f || y1 > 0.01f)
                            ceil.Quad(At(a0, 0.08f) + Vector3.up * y0, At(a0, 0.32999998f) + Vector3.up * y0, At(a1, 0.32999998f) + Vector3.up * y1, At(a1, 0.08f) + Vector3.up * y1, Vector3.down,
                                new Vector2(u0 * 2f, 0f), new Vector2(u0 * 2f, 0.25f), new Vector2(u1 * 2f, 0.25f), new Vector2(u1 * 2f, 0f));
                        float low = Mathf.Min(y0, y1);
                        Vector3 mid = (At(a0, 0.205f) + At(a1, 0.205f)) / 2f;
                        // Collider centred in the 0.25 wall thickness at offset 0.205, spanning
                        // from the lower end of the segment to H. The extra 0.02 in length
                        // overlaps neighbouring segments so no seam opens between them.
                        ctx.Collider(mid + Vector3.up * ((low + H) / 2f),
                            new Vector3(Vector3.Distance(At(a0, 0.205f), At(a1, 0.205f)) + 0.02f, H - low, 0.25f), rotY);
                    }
                    acc += len;
                }
            }
            // Keeps panels out of the balcony front area, with a margin around the spine's
            // bounding box.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(LbFrontW.x - 0.5f, LbProw.y - 0.8f, LbFrontE.x + 0.5f, LbFrontE.y + 0.6f));
            for (int i = 1; i < spine.Length; i++)
            {
                Vector3 from = spine[i - 1], to = spine[i];
                Vector3 dir = (to - from).normalized;
                Vector3 n = Vector3.Cross(Vector3.up, dir);
                if (Vector3.Dot(n, inside - (from + to) / 2f) < 0f) n = -n;
                // Arches run under each spine run from the lower floor up to the deck underside;
                // the -n shift moves them 0.155 away from the deck side.
                ArchedSupport(ctx, wall, trim, from - n * 0.155f, to - n * 0.155f, n, 0.35f, -drop, -0.35f, 0);
            }

            { // Pier under the prow corner.
                Vector3 prowPt = V(LbProw);
                // Both normals point away from the deck; their normalized sum is the bisector of
                // the prow corner.
                Vector3 nE = OutNormal(V(LbFrontE), prowPt);
                Vector3 nW = OutNormal(prowPt, V(LbFrontW));
                Vector3 bis = (nE + nW).normalized;
                // Mitred corner at the same 0.33 offset as the outer wall face, with the cosine
                // capped at 0.3 as in Mitre, so the two pier faces meet the wall face line.
                Vector3 corner = prowPt + bis * (0.33f / Mathf.Max(0.3f, Vector3.Dot(bis, nE)));
                Vector3 cE = prowPt + nE * 0.33f;
                Vector3 cW = prowPt + nW * 0.33f;
                float pierY0 = -drop, pierY1 = -0.35f;
                PierFace(cE, corner, nE, 0f, pierY0, pierY1);
                // The second face starts its UV at the first face's length, so the texture wraps
                // around the corner without a jump.
                PierFace(corner, cW, nW, Vector3.Distance(cE, corner), pierY0, pierY1);
                ctx.Collider((corner + prowPt) / 2f + Vector3.up * ((pierY0 + pierY1) / 2f), new Vector3(0.6f, pierY1 - pierY0, 0.6f), -Mathf.Atan2(bis.x, bis.z) * Mathf.Rad2Deg);
            }

            BlockWall(new Vector3(hw, 0f, LbTurnZ), V(LbFrontE), 0.3f, -drop, H, H);
            BlockWall(V(LbFrontE), new Vector3(8f, 0f, rimE), 0.3f, -drop, H, H);
            BlockWall(new Vector3(-hw, 0f, LbSwZ), new Vector3(-5.5f, 0f, -hd), 0.3f, -drop, H, H);
            // The slab helper draws a wall from a to c with thickness th, from bottom up to top0
            // and top1 at the two ends; these calls outline the stair and landing block.
            BlockWall(new Vector3(LbBoxW, 0f, LbBoxS), new Vector3(LbBoxW, 0f, LbBoxN), HbFrontEndZ, -drop, H, H);
            BlockWall(new Vector3(LbBoxW, 0f, LbBoxN), new Vector3(LbBoxE, 0f, LbBoxN), HbFrontEndZ, -drop, H, H);
            BlockWall(new Vector3(LbBoxE, 0f, LbCutZ), new Vector3(LbCutX, 0f, LbBoxS), HbFrontEndZ, -drop, H, H);
            // Bottom at -drop + 3.6 leaves a 3.6-high opening below; the stair opening's door
            // frame, whose top is at frameTop = -drop + 3.6, trims it.
            BlockWall(new Vector3(LbBoxW, 0f, LbBoxS), new Vector3(LbCutX, 0f, LbBoxS), HbFrontEndZ, -drop + 3.6f, H, H);
            // The LbBoxE line is split by height and by z: the lower part stops just below the
            // deck, and the upper part leaves a 3.6-high doorway between z 3.15 and 4.65 that the
            // landing frame trims.
            BlockWall(new Vector3(LbBoxE, 0f, LbCutZ), new Vector3(LbBoxE, 0f, LbBoxN), HbFrontEndZ, -drop, -0.02f, -0.02f);
            BlockWall(new Vector3(LbBoxE, 0f, LbCutZ), new Vector3(LbBoxE, 0f, 3.15f), HbFrontEndZ, -0.02f, H, H);
            BlockWall(new Vector3(LbBoxE, 0f, 4.65f), new Vector3(LbBoxE, 0f, LbBoxN), HbFrontEndZ, 0f, H, H);
            BlockWall(new Vector3(LbBoxE, 0f, 3.15f), new Vector3(LbBoxE, 0f, 4.65f), HbFrontEndZ, 3.6f, H, H);
            BlockWall(new Vector3(outX, 0f, LbBoxS), new Vector3(LbBoxW, 0f, LbBoxS), HbFrontEndZ, -drop, H, H);
            BlockWall(new Vector3(outX, 0f, LbBoxN), new Vector3(LbBoxW, 0f, LbBoxN), HbFrontEndZ, -drop, H, H);
            // Reaches only up to the deck underside at -0.35, because the deck continues above it.
            BlockWall(new Vector3(LbBoxE, 0f, LbBoxN), new Vector3(LbBoxE, 0f, rimE), HbFrontEndZ, -drop, -0.35f, -0.35f);
            BlockWall(new Vector3(narrX + Inset, 0f, LbBoxS), new Vector3(narrX + Inset, 0f, sfTop), HbFrontEndZ, -drop, H, H);
            BlockWall(new Vector3(narrX, 0f, LbBoxS), new Vector3(LbCutX, 0f, LbBoxS), HbFrontEndZ, -drop, H, H);
            BlockWall(new Vector3(narrX + HbFrontEndZ, 0f, sfTop - Inset), new Vector3(LbBoxE, 0f, sfTop - Inset), HbFrontEndZ, 0f, H, H);

            // Stairs up to the landing.
            for (int s = 0; s < rungs; s++)
            {
                // Each rung is a solid box from the lower floor up to its own tread: with drop 3
                // and 12 rungs, rung 0 tops out at -2.75 and rung 11 at 0, level with the upper
                // floor at z = sfTop.
                float z0 = sfBot + s * tread;
                float z1 = z0 + tread;
                float top = -drop + (s + 1) * stepH;
                Vector3 center = new Vector3((wideX + narrX) / 2f, (-drop + top) / 2f, (z0 + z1) / 2f);
                Vector3 size = new Vector3(narrX - wideX, top + drop, tread);
                f.CarpetBox(center, size, b.FloorUvScale, true);
                ctx.Collider(center, size);
            }
            {
                float landE = -4.7f;
                // The landing fills the block from the lower floor up to y 0, from the top of the
                // stairs at sfTop northward to z 4.7.
                Vector3 landC = new Vector3((wideX + landE) / 2f, -drop / 2f, (sfTop + 4.8f - Inset) / 2f);
                Vector3 landS = new Vector3(landE - wideX, drop, 4.7000003f - sfTop);
                f.CarpetBox(landC, landS, b.FloorUvScale, true);
                SafeTag(ctx.Collider(landC, landS).gameObject, b.FloorTag);
            }
            // Handrail 1 above the stair line from its bottom at sfBot to its top at sfTop, just
            // inside the wide side.
            FeatureFactory.HandrailBar(rail, new Vector3(wideX + 0.08f, -drop + 1f, sfBot), new Vector3(wideX + 0.08f, 1f, sfTop), ShaftLip);
            HighWallFeatures(ctx, hd, new float[] { 0.8f, 3f, HomeChasmLedge }, new float[] { LbBoxS });

            // wallIdx is passed by ref so numbering continues across all the perimeter calls
            // below.
            int wallIdx = 0;
            foreach (Side side in new[] { Side.South, Side.East, Side.West })
                BuildPerimeterWall(ctx, side, ref wallIdx, -drop, drop + H, new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == side)), null, 0f);
            // The north wall's lower part stops at the deck underside (-drop up to -0.35) and gets
            // only the north lower doors. The upper north wall is built separately from 0 to H
            // with the tile's own doors.
            BuildPerimeterWall(ctx, Side.North, ref wallIdx, -drop, drop - 0.35f, new List<Slot>(spec.LowerDoors.FindAll(d => d.Side == Side.North)), null, 0f);
            WallFace Face(Vector3 origin, Vector3 nrm, float faceLen)
            {
                // A runs along the wall, up × N, so a face built with normal left runs toward +z,
                // and one built with forward runs toward +x.
                return new WallFace { O = origin, N = nrm, A = Vector3.Cross(Vector3.up, nrm), Len = faceLen, Perimeter = true };
            }
            BuildPerimeterWall(ctx, Side.North, ref wallIdx, 0f, H, new List<Slot>(spec.Doors), null, 0f);

            if (!FeatureFactory.NoTrim(ctx))
            {
                // Baseboard height 0.135, thickness 0.02, and the half-width of the gap left at
                // each doorway.
                float bh = 0.135f, bt = 0.02f, gap = 1.76f;
                Vector3 room = new Vector3(0f, 0f, -4f);
                // The values in the array are distances along the run where door gaps are cut,
                // each 2 × gap wide.
                TrimRun(new Vector3(-5.5f, 0f, nearZ), new Vector3(inX, 0f, nearZ), 0f, new float[] { ShaftBand }, bh, bt, gap, room);
                TrimRun(new Vector3(inX, 0f, nearZ), new Vector3(inX, 0f, LbTurnZ), 0f, new float[] { -7f - nearZ }, bh, bt, gap, room);
                TrimRun(new Vector3(outX, 0f, LbSwZ), new Vector3(outX, 0f, SkLandingZ), 0f, new float[] { 3f }, bh, bt, gap, room);
                // From here on, the wallHalf argument pushes the trim out by the slab's
                // half-thickness, so it sits on the face of a BlockWall instead of the bare line.
                TrimRun(new Vector3(-hw, 0f, LbSwZ), new Vector3(-5.5f, 0f, -hd), PlanTh, Array.Empty<float>(), bh, bt, gap, room);
                TrimRun(new Vector3(hw, 0f, LbTurnZ), V(LbFrontE), PlanTh, Array.Empty<float>(), bh, bt, gap, room);
                TrimRun(V(LbFrontE), new Vector3(8f, 0f, rimE), PlanTh, Array.Empty<float>(), bh, bt, gap, room);
                TrimRun(new Vector3(outX, 0f, LbBoxS), new Vector3(LbBoxW, 0f, LbBoxS), Inset, Array.Empty<float>(), bh, bt, gap, room);
                TrimRun(new Vector3(LbBoxE, 0f, LbCutZ), new Vector3(LbCutX, 0f, LbBoxS), Inset, Array.Empty<float>(), bh, bt, gap, room);
                TrimRun(new Vector3(LbBoxE, 0f, LbCutZ), new Vector3(LbBoxE, 0f, rimE), Inset, Array.Empty<float>(), bh, bt, gap, room);
            }

            { // Door frames: stair opening and landing doorway.
                float frameW = -8.9f;
                float frameE = narrX;
                float frameZ = -3.51f;
                float frameTop = -drop + 3.6f;
                foreach (float fx in new float[] { frameW - 0.045f, frameE + 0.045f })
                    trim.SolidBox(new Vector3(fx, (frameTop + 0.09f - drop) / 2f, frameZ), new Vector3(0.09f, frameTop + 0.09f + drop, 0.02f), 0f, 1f, true, false);
                // The head spans the opening plus both 0.09 jambs.
                trim.SolidBox(new Vector3((frameW + frameE) / 2f, frameTop + 0.045f, frameZ), new Vector3(frameE - frameW + 0.18f, 0.09f, 0.02f), 0f, 1f, true, false);
                float doorX = -4.49f;
                foreach (float fz in new float[] { SkSofaLen, 4.695f })
                    trim.SolidBox(new Vector3(doorX, 1.8449999f, fz), new Vector3(0.02f, 3.6899998f, 0.09f), 0f, 1f, true, false);
                trim.SolidBox(new Vector3(doorX, 3.645f, 3.9f), new Vector3(0.02f, 0.09f, 1.6800001f), 0f, 1f, true, false);
            }

            // Ceiling light fixtures as (x, z, y, bright); the 2.5, 6.5 entry hangs under the deck
            // at -0.35 instead of at H.
            var fixtures = new List<(float x, float z, float y, bool bright)>
            {
                (SkLandingZ, LbSwZ, H, true),
                (5f, LbSwZ, H, true),
                (5.5f, -2f, H, true),
                (HbBoxE, -1f, H, true),
                (2f, 8f, H, false),
                (-7f, 8.5f, H, false),
                (2.5f, 6.5f, -0.35f, false),
                ((wideX + narrX) / 2f, 1.7f, H, false),
            };
            bool deadBiome = b.Id == "L0D";
            int lit = 0;
            for (int fi = 0; fi < fixtures.Count; fi++)
            {
                var (fxX, fxZ, fxY, bright) = fixtures[fi];
                // Chance that a fixture is dead: 0.3 for bright ones and 0.5 for dim ones, raised
                // to the biome's DeadPanelChance when the biome id is "L0D".
                float deadChance = Mathf.Max(bright ? 0.3f : 0.5f, deadBiome ? b.DeadPanelChance : 0f);
                // A fixture may die only while more fixtures remain, the current one included,
                // than are still needed to reach three lit. With eight entries and none lit by
                // index 5, the last three are forced on, so at least three always light. Because
                // of short-circuiting, ctx.Chance is not drawn for forced fixtures.
                if (fixtures.Count - fi > 3 - lit && ctx.Chance(deadChance))
                {
                    // A dead fixture is drawn as a 0.6 × 1.2 unlit panel 0.01 below its mount
                    // height.
                    ctx.Mesh(b.DeadPanelKey).FlatRectUnit(fxX - 0.3f, fxZ - 0.6f, fxX + 0.3f, fxZ + 0.6f, fxY - 0.01f, false);
                }
                else
                {
                    StairFixture(ctx, fxX, fxZ, fxY, false, bright, false, bright ? "" : BalconyDimSuffix);
                    lit++;
                }
                // Every fixture, lit or dead, reserves its footprint so no other panel is placed
                // there.
                ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(fxX, fxZ, 1f, ClosetDoorW));
            }
            Geo.CeilingFan(ctx, 1.5f, -5f, H, 1.6f, false);
            ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(1.5f, -5f, 4f, 4f));

            var spots = new[]
            {
                new InteriorWall(-1f, -7f, StairWidth, -7f),
                new InteriorWall(5.5f, -9.5f, 5.5f, -5.8f),
                new InteriorWall(-1.8f, -3.3f, BlastDoorW, -3.3f),
            };
            float[] heights = { 1.2f, 1.7f, 2.3f };
            foreach (InteriorWall spot in spots)
            {
                // Random height from the three listed options, and a 30% chance of the thicker 0.3
                // wall.
                spot.Height = heights[ctx.RangeInt(0, heights.Length)];
                spot.Thickness = ctx.Chance(0.3f) ? 0.3f : PlanTh;
                ctx.Partitions.Add(spot);
                // The spot is added before it is built so the index passed is its own position in
                // ctx.Partitions.
                BuildPartitionSpot(ctx, spot, ctx.Partitions.Count - 1, -drop);
            }
            PartitionRooms++;
            PartitionWalls += spots.Length;

            // Four alternative furniture sets are built as separate Variant children under one
            // VariantSet; all of them are placed at lower floor level.
            var sets = ctx.Child("VariantSet", Vector3.zero, null, null);
            GameObject setA = NewVariant(sets);
            FurnitureFactory.PlaceFixedIn(ctx, setA, Level0Pieces.Couch(ctx, ctx.Chance(0.5f)), new Vector2(2f, -hd + 2.4f), 0f, -drop);
            FurnitureFactory.PlaceFixedIn(ctx, setA, Level0Pieces.Chair(ctx), new Vector2(-2.2f, -hd + 3.2f), 25f, -drop);
            GameObject setB = NewVariant(sets);
            FurnitureFactory.PlaceFixedIn(ctx, setB, Level0Pieces.Chair(ctx), new Vector2(-0.6f, -hd + DbLedgeD), ctx.Range(10f, 20f), -drop);
            FurnitureFactory.PlaceFixedIn(ctx, setB, Level0Pieces.Chair(ctx), new Vector2(ClosetDoorW, -hd + DbLedgeD), -ctx.Range(10f, 20f), -drop);
            FurnitureFactory.PlaceFixedIn(ctx, setB, LoungePieces.CoffeeTable(ctx), new Vector2(FloodSlab, -hd + 3.9f), 0f, -drop);
            GameObject setC = NewVariant(sets);
            FurnitureFactory.PlaceFixedIn(ctx, setC, Level0Pieces.Couch(ctx, ctx.Chance(0.5f)), new Vector2(ChasmLedge, -hd + 3.2f), -90f, -drop);
            FurnitureFactory.PlaceFixedIn(ctx, setC, OfficePieces.Chair(ctx, null), new Vector2(1.6f, -hd + 3f), 90f + ctx.Range(-20f, 20f), -drop);
            FurnitureFactory.PlaceFixedIn(ctx, setC, LoungePieces.FloorLamp(ctx, false), new Vector2(4.6f, -hd + ClosetDoorW), 0f, -drop);
            GameObject setD = NewVariant(sets);
            FurnitureFactory.PlaceFixedIn(ctx, setD, Level0Pieces.Chair(ctx), new Vector2(ctx.Range(-1f, 2f), -hd + DoorW), 180f + ctx.Range(-30f, RampSlope), -drop);

            // Two room faces for the feature pass: the first runs 2.9 along +z on the inner east
            // line from z -4.7, and the second runs along +x from x 1.3 exactly to inX.
            var plan = new WallPlan { H = drop - HbFrontEndZ };
            plan.Faces.Add(Face(new Vector3(inX, -drop, -4.7000003f), Vector3.left, 2.9000003f));
            plan.Faces.Add(Face(new Vector3(1.3000001f, -drop, nearZ), Vector3.forward, inX - 1.3000001f));
            FeatureFactory.ApplyL0BalconyRoom(ctx, plan);

            // AI nodes on a grid with DoorW spacing across the lower floor, 0.3 above it.
            for (float nx = -hw + 1.2f; nx < hw - 1f; nx += DoorW)
            {
                for (float nz = -hd + 2f; nz < hd - 1f; nz += DoorW)
                {
                    // Skips points that fail OnFloor, and also points that are both within 2 of x
                    // 2 and south of -hd + ShaftBand.
                    if (OnFloor(nx, nz) && (!(Mathf.Abs(nx - 2f) < 2f) || !(nz < -hd + ShaftBand)))
                        AiNode(ctx, new Vector3(nx, -drop + 0.3f, nz));
                }
            }
            AiNode(ctx, new Vector3(1f, -drop + 0.3f, 8f));
            AiNode(ctx, new Vector3(1f, 0.3f, 7f));
            AiNode(ctx, new Vector3(-7f, 0.3f, 9f));
            // Hand-placed nodes that join the levels: the landing top and the middle of the stairs
            // at half height.
            AiNode(ctx, new Vector3((wideX + narrX) / 2f, 0.3f, (sfTop + 4.8f) / 2f));
            AiNode(ctx, new Vector3((wideX + narrX) / 2f, -drop / 2f + 0.3f, (sfBot + sfTop) / 2f));

            int scrapIdx = 0;
            foreach (Vector3 pos in new[] { new Vector3(-1f, -drop, -6f), new Vector3(6f, -drop, -6f), new Vector3(1f, -drop, 8f), new Vector3(2f, 0f, 7.5f), new Vector3(-7f, 0f, 9f) })
            {
                int idx = scrapIdx++;
                // Each spawn gets a unique sequential index in its name and is lifted HbFrontEndZ
                // above its floor.
                ctx.Child("ScrapSpawn_" + idx.ToString() + "_General", pos + Vector3.up * HbFrontEndZ, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;
            }

            // ---- the balcony's own walls, floor and trim, shared by the passes above ----
            void BlockWall(Vector3 a, Vector3 c, float th, float bottom, float top0, float top1) { Geo.Slab(ctx, wall, a, c, th, bottom, top0, top1, true, ctx.WallV, -drop); }
            // Despite the name, this makes a deck-thickness floor collider (y -0.35 to 0) over the
            // x0..x1, z0..z1 rectangle, tagged as floor.
            void WallRun(float x0, float x1, float z0, float z1) { SafeTag(ctx.Collider(new Vector3((x0 + x1) / 2f, -.175f, (z0 + z1) / 2f), new Vector3(x1 - x0, .35f, z1 - z0), 0f, null).gameObject, b.FloorTag); }
            // v is the height above the lower floor divided by rep: with drop 3 and rep 6, y 0
            // maps to v 0.5.
            Vector2 WallUv(float u, float y, float rep) { return new Vector2(u, (y + drop) / rep); }
            // Bottom of the edge wall for distance e from the nearer spine end. It is 0 (full
            // height) before 0.45, then jumps to H - 1.9 and rises along a quarter circle of
            // radius 0.9 to H - 1 at 1.35, staying there. With H 3, e 0.9 gives 1.1 + √(0.81 −
            // 0.2025) ≈ 1.88.
            float StepRise(float e)
            {
                if (e < .45f) return 0f;
                float b = 1.3499999f - e;
                if (b <= 0f) return H - 1f;
                return H - 1f - .9f + Mathf.Sqrt(Mathf.Max(0f, .9f * .9f - b * b));
            }
            // The outward normal of the run a -> c, turned away from the interior point.
            Vector3 OutNormal(Vector3 a, Vector3 c)
            {
                Vector3 o = Vector3.Cross(Vector3.up, (c - a).normalized);
                return Vector3.Dot(o, inside - (a + c) / 2f) > 0f ? -o : o;
            }
            // One face of the pier from a to c, y0 to y1; u0 carries the texture on from the
            // face before it.
            void PierFace(Vector3 a, Vector3 c, Vector3 n, float u0, float y0, float y1)
            {
                float u1 = u0 + Vector3.Distance(a, c);
                wall.Quad(a + Vector3.up * y0, a + Vector3.up * y1, c + Vector3.up * y1, c + Vector3.up * y0, n,
                    WallUv(u0 / 2f, y0, ctx.WallV), WallUv(u0 / 2f, y1, ctx.WallV), WallUv(u1 / 2f, y1, ctx.WallV), WallUv(u1 / 2f, y0, ctx.WallV));
            }
            GameObject NewVariant(GameObject set) => ctx.Child("Variant", Vector3.zero, set);
            void TrimRun(Vector3 a, Vector3 c, float wallHalf, float[] doorsAlong, float bh, float bt, float gap, Vector3 room)
            {
                Vector3 dir = (c - a); float total = dir.magnitude; dir /= total;
                Vector3 nrm = Vector3.Cross(Vector3.up, dir);
                // room is a point inside the lower room, and the normal is flipped toward it so
                // the trim sits on the room-facing side.
                if (Vector3.Dot(nrm, room - (a + c) * 0.5f) < 0f) nrm = -nrm;  // face the room
                float yaw = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;

                var bays = new List<Vector2>();
                // Each door distance d becomes a bay from d − gap to d + gap; sorting keeps cur
                // moving forward. A run of 6 with a door at 3 yields pieces 0–1.24 and 4.76–6.
                foreach (float d in doorsAlong) bays.Add(new Vector2(d - gap, d + gap));
                bays.Sort((p, q) => p.x.CompareTo(q.x));
                float cur = 0f;
                foreach (Vector2 bay in bays)
                {
                    Piece(cur, Mathf.Min(bay.x, total));
                    cur = Mathf.Max(cur, bay.y);
                }
                Piece(cur, total);

                void Piece(float s0, float s1)
                {
                    // Drops slivers shorter than 0.02, which also covers bays that start before
                    // cur.
                    if (s1 - s0 < 0.02f) return;
                    Vector3 center = a + dir * ((s0 + s1) / 2f)
                                     + nrm * (wallHalf + bt / 2f)
                                     + Vector3.up * (-drop + bh / 2f);
                    trim.SolidBox(center, new Vector3(s1 - s0, bh, bt), yaw, 1f, true, false);
                }
            }

            bool OnFloor(float x, float z)
            {
                // Excludes the stair and landing block in the north-west.
                if (x < -4.1f && z > -3.9f) return false;
                // Sums the fractions of the way from the south-west corner toward x -5.5 and
                // toward z LbSwZ: 0 at the corner and 1 on the diagonal wall, and points below
                // 1.15 are rejected to stay clear of that cut.
                float t = (x - -hw) / (-5.5f - -hw)
                        + (z - -hd) / (LbSwZ - -hd);
                if (t < 1.15f) return false;
                Vector2 corner = new Vector2(hw, LbTurnZ);
                Vector2 f = LbFrontE;
                // Cross product over length gives the signed distance from the corner-to-front
                // line; points on the deck side or within 0.6 of it, north of LbTurnZ, are
                // rejected.
                if ((f.x - corner.x) * (z - corner.y) - (f.y - corner.y) * (x - corner.x)
                    > -0.6f * (f - corner).magnitude && z > LbTurnZ)
                    return false;
                foreach (InteriorWall iw in spots)
                {
                    Vector2 p = new Vector2(x, z);
                    Vector2 d = iw.B - iw.A;
                    // Distance to each partition segment uses the projection clamped to its ends.
                    float tt = Mathf.Clamp01(Vector2.Dot(p - iw.A, d) / d.sqrMagnitude);
                    if (Vector2.Distance(p, iw.A + d * tt) < 0.8f) return false;  // too close to an interior wall
                }
                // The point must be at least 0.5 south of the balcony edge line at that x, with x
                // clamped to the spine's span.
                return z < WallH(Mathf.Clamp(x, LbFrontW.x, LbFrontE.x)) - 0.5f;
            }
        }
    }
}
