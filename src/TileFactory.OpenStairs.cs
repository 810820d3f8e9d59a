/*
 * Builds a DunGen stair tile from the TileBuildContext. The tile has an upper floor at y 0 in the
 * south, a straight flight down the west lane and a lower floor at -drop to the north. The method
 * first fixes the step count and the shared coordinates: zs, ze, upInner, upOuter, x1 and roofY.
 * Floors, the window wall, the flight, the ceilings, the banister, the perimeter walls, the
 * linings and the props then all build from those values. The local functions at the end read the
 * same captured values, so TreadSurface, RailSurface and RimSurface match the built steps.
 * ctx.SoundClear is set only around the guard colliders and cleared right after.
 */
using DunGen;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>Stair tile: an upper floor at the south end, a straight flight
        /// down to the lower floor, a windowed wall on the upper floor and a railed
        /// post at the foot of the flight.</summary>
        private static void BuildOpenStairTile(TileBuildContext ctx)
        {
            var spec = ctx.Spec; var L = ctx.Biome; float H = ctx.H;
            float drop = spec.Drop;
            float hw = ctx.HalfW, hd = ctx.HalfD;

            // Descent: one straight run, tread depth 0.34 m, at least 4 risers.
            int n = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f)); float rise = drop / n;
            // n and rise come from the line above, and tread is fixed. For drop 3: ceil(3 / 0.26)
            // = ceil(11.54) = 12 risers of 0.25 m, so run = 12 × 0.34 = 4.08 m. The total rise
            // always equals drop exactly, because rise is drop / n.
            float tread = 0.34f; float run = n * tread;
            // The upper floor is 4 m deep from the south edge. The flight starts at zs and ends at
            // ze.
            float zSouth = -hd, zs = -hd + 4f;
            float ze = zs + run;

            // Lowest height of the sloped ceiling over the flight.
            float roofY = Mathf.Min(-drop + H, -0.3f);

            // Stair lane: 3 m wide along the west wall.
            float upInner = -hw + Inset, upOuter = upInner + 3f;
            // x1 is the inner face of the east wall, and upInner is that of the west wall.
            // Everything east of upOuter is open lower floor.
            float x1 = hw - Inset;
            // Records zs on the context as the north limit of the upper floor.
            ctx.UpperFloorMaxZ = zs;

            // ---- Floors ----
            var floorM = ctx.Mesh(ctx.FloorKey);
            var ceilM = ctx.Mesh(ctx.CeilingKey);
            var wallM = ctx.Mesh(ctx.WallKey);
            var railM = ctx.Mesh("home_rail_wood");
            var whiteM = ctx.Mesh(L.TrimKey);
            // Upper floor from the south edge to the top of the flight.
            floorM.FlatRect(-hw, zSouth, hw, zs, 0f, true, 2f);
            // This quad at zs faces +z and spans the full width from -drop up to 0. It is the face
            // of the step that is seen from the lower floor.
            wallM.WallRect(new Vector3(0, -drop, zs), Vector3.forward, -hw, hw, 0f, drop, 0f, 2f, drop, 0f);
            // A solid box fills the space under the upper floor, from -drop to 0. Its top is the
            // walkable upper floor.
            SafeTag(ctx.Collider(new Vector3(0, -drop / 2f, (zSouth + zs) / 2f),
                new Vector3(spec.W, drop, zs - zSouth)).gameObject, L.FloorTag);
            // Lower floor from the top of the flight to the north edge.
            floorM.FlatRect(-hw, zs, hw, hd, -drop, true, 2f);
            // A 0.5 m slab whose top sits at -drop, so the lower floor collider lies wholly below
            // the visible floor.
            SafeTag(ctx.Collider(new Vector3(0, -drop - 0.25f, (zs + hd) / 2f),
                new Vector3(spec.W, 0.5f, hd - zs)).gameObject, L.FloorTag);

            // ---- Window in the wall east of the stair lane ----
            float bw = Mathf.Clamp(0.6f * (x1 - upOuter), 0.9f, 1.6f);
            // The window is centred between upOuter and x1, and its width is 60% of that gap
            // clamped to 0.9–1.6 m. For a 4 m gap that is 2.4 clamped to 1.6, giving bR = winMid +
            // 0.8.
            float winMid = (upOuter + x1) / 2f, bR = winMid + bw / 2, bL = winMid - bw / 2;
            float bb = 0.8f, bt = Mathf.Min(H - 0.35f, 2.35f);
            // SouthPanel skips any span where xa - xb < 1e-3, so each call passes the east edge
            // first. The four panels leave a hole from bb to bt between bL and bR.
            SouthPanel(x1, bR, 0f, H);
            SouthPanel(bL, upOuter, 0f, H);
            SouthPanel(bR, bL, 0f, bb);       // sill
            SouthPanel(bR, bL, bt, H);
            // window reveal back to zs + FloodSlab
            float zBot = zs + FloodSlab;
            // These four quads line the opening back to zBot: the back face, the two side reveals
            // and the head. The reveal u runs to HbFrontEndZ.
            wallM.Quad(new Vector3(bR, bb, zBot), new Vector3(bR, bt, zBot), new Vector3(bL, bt, zBot), new Vector3(bL, bb, zBot),
                Vector3.back, new Vector2(0, bb / ctx.WallV), new Vector2(0, bt / ctx.WallV), new Vector2(bw / 2f, bt / ctx.WallV), new Vector2(bw / 2f, bb / ctx.WallV));
            wallM.Quad(new Vector3(bR, bb, zs), new Vector3(bR, bt, zs), new Vector3(bR, bt, zBot), new Vector3(bR, bb, zBot),
                Vector3.left, new Vector2(0, bb / ctx.WallV), new Vector2(0, bt / ctx.WallV), new Vector2(HbFrontEndZ, bt / ctx.WallV), new Vector2(HbFrontEndZ, bb / ctx.WallV));
            wallM.Quad(new Vector3(bL, bb, zBot), new Vector3(bL, bt, zBot), new Vector3(bL, bt, zs), new Vector3(bL, bb, zs),
                Vector3.right, new Vector2(0, bb / ctx.WallV), new Vector2(0, bt / ctx.WallV), new Vector2(HbFrontEndZ, bt / ctx.WallV), new Vector2(HbFrontEndZ, bb / ctx.WallV));
            wallM.Quad(new Vector3(bR, bt, zs), new Vector3(bL, bt, zs), new Vector3(bL, bt, zBot), new Vector3(bR, bt, zBot),
                Vector3.down, Vector2.zero, new Vector2(bw / 2f, 0), new Vector2(bw / 2f, HbFrontEndZ), new Vector2(0, HbFrontEndZ));
            // Sill board, jambs and head trim.
            float frameY = bb + 0.015f, fz = zs + HbFrontEndZ - 0.02f;
            // The sill board sits 0.015 m above bb, and the side jambs and head trim sit just
            // south of zs on the wall face.
            whiteM.SolidBox(new Vector3(winMid, frameY, fz), new Vector3(bw + 0.06f, 0.03f, 0.44f), 0, 1f, true, true);
            whiteM.SolidBox(new Vector3(bR + 0.03f, (bb + bt + 0.06f) / 2f, zs - 0.0075f), new Vector3(0.06f, bt - bb + 0.06f, 0.015f), 0, 1f, true, false);
            whiteM.SolidBox(new Vector3(bL - 0.03f, (bb + bt + 0.06f) / 2f, zs - 0.0075f), new Vector3(0.06f, bt - bb + 0.06f, 0.015f), 0, 1f, true, false);
            whiteM.SolidBox(new Vector3(winMid, bt + 0.03f, zs - 0.0075f), new Vector3(bw + 0.12f, 0.06f, 0.015f), 0, 1f, true, false);
            // This segment count is shared by the two thin post cylinders below. The thicker
            // collar uses 14.
            const int Segments = 12;
            // Small can light in the window head.
            ctx.Mesh("home_can_dead").Disc(winMid, zs + HbFrontEndZ, bt - 0.006f, 0.065f, 16, true);
            whiteM.Ring(winMid, zs + HbFrontEndZ, bt - 0.004f, 0.065f, 0.095f, 16, true);
            // This box spans the whole window wall from upOuter to x1 at full height, including
            // the opening. The window therefore cannot be passed through.
            ctx.Collider(new Vector3((upOuter + x1) / 2f, H / 2f, zs + Inset / 2f),
                new Vector3(x1 - upOuter, H, Inset));
            // baseboard under the window wall
            whiteM.SolidBox(new Vector3((upOuter + x1) / 2f, 0.125f * 0.54f, zs - 0.01f), new Vector3(x1 - upOuter, 0.25f * 0.54f, 0.02f), 0, 1f, true, false);

            // ---- Flight: tread boxes, wooden treads, risers and brass nosings ----
            var frame = ctx.Mesh("home_rail_wood");
            var brass = ctx.Mesh("home_brass");
            // axl is the runner half-width, the lane half-width less 0.32 m. On the 3 m lane it is
            // 1.18 m, and axc is the lane centre.
            float axl = (upOuter - upInner) / 2f - 0.32f, axc = (upInner + upOuter) / 2f;

            // Step i covers z from zs + i·tread to zs + (i+1)·tread, and its surface is at ry =
            // -(i+1)·rise.
            for (int i = 0; i < n; i++) {
                // yi is the height of step i above the lower floor. For drop 3 and rise 0.25: i =
                // 0 gives 2.75, and i = 11 gives 0.
                float yi = drop - (i + 1) * rise, z0 = zs + i * tread, z1 = z0 + tread;
                // Only the last step has yi = 0, so it gets no box or collider. The 0.01 margin
                // absorbs float error.
                if (yi >= 0.01f)     // the lowest step is the floor itself
                {
                    // Each box rises from -drop to ry, so the boxes stack into a solid flight with
                    // one collider per step.
                    var cen = new Vector3(axc, -drop + yi / 2f, zs + (i + 0.5f) * tread);
                    var size = new Vector3(upOuter - upInner, yi, tread);
                    floorM.SolidBox(cen, size);
                    ctx.Collider(cen, size);
                }
                // The tread surface is the same value that RailSurface returns for this step.
                float ry = -(i + 1) * rise;   // tread surface height
                // The wooden tread is 3 cm thick and overhangs 3 cm north, over the riser below
                // it.
                frame.SolidBox(new Vector3(axc, ry + 0.012f, (z0 + z1) / 2f + 0.015f), new Vector3(upOuter - upInner, 0.03f, tread + 0.03f), 0, 1f, true, true);
                // The round nosing runs across the whole lane at the tread's north edge.
                frame.Tube(new Vector3(upInner, ry + 0.012f, z1 + 0.03f), new Vector3(upOuter, ry + 0.012f, z1 + 0.03f), 0.016f);
                // The riser spans from the next tread up to just under this one, at z1. It is
                // skipped after the last step, where the lower floor continues.
                if (i + 1 < n) // riser between treads
                    whiteM.Quad(new Vector3(upInner, ry - rise, z1 + 0.002f), new Vector3(upInner, ry - 0.003f, z1 + 0.002f),
                        new Vector3(upOuter, ry - 0.003f, z1 + 0.002f), new Vector3(upOuter, ry - rise, z1 + 0.002f), Vector3.forward,
                        new Vector2(), Vector2.up, new Vector2(1, 1), Vector2.right);
                floorM.SolidBox(new Vector3(axc, ry + 0.03f, (z0 + z1) / 2f), new Vector3(2 * axl, 0.012f, tread)); // runner on the tread
                // The runner carries on down the riser face, 6 mm proud of it. Its v goes to rise
                // / 2.
                if (i + 1 < n) // runner down the riser
                        floorM.Quad(new Vector3(axc - axl, ry - rise + 0.03f, z1 + 6f / 1000),
                        new Vector3(axc - axl, ry + 0.036f, z1 + 0.006f), new Vector3(axc + axl, ry + 0.036f, z1 + 0.006f),
                        new Vector3(axc + axl, ry - rise + 0.03f, z1 + 0.006f),
                        Vector3.forward, Vector2.zero, new Vector2(0, rise / 2f), new Vector2(axl, rise / 2f), new Vector2(axl, 0));
                // Brass stair rod at the foot of each riser.
                brass.Tube(new Vector3(axc - axl - SoftEdgeR, ry - rise + 0.045f, z1 + 0.02f),
                    new Vector3(axc + axl + SoftEdgeR, ry - rise + 0.045f, z1 + 0.02f), 7f / 1000, 6, true);
            }
            // The flat ceiling at H covers only the upper floor. Its collider is 0.12 m thick,
            // hanging down from H.
            ceilM.FlatRect(-hw, zSouth, hw, zs, H, false, 1.2f);
            ctx.Collider(new Vector3(0, H - 0.06f, (zSouth + zs) / 2f), new Vector3(spec.W, 0.12f, zs - zSouth), 0);

            // ---- Ceiling: a slope over the flight, flat bands north and east of it ----
            float roofM = Mathf.Sqrt(run * run + drop * drop);
            // (0, run, drop) is perpendicular to the slope direction (0, -drop, run). The quad
            // faces the negation, downward and south.
            Vector3 slopeN = new Vector3(0f, run, drop).normalized;
            // The slope falls from H at zs to roofY at ze over the lane and the part west of it. u
            // is fixed at 2.5, and v is roofM / 1.2.
            ceilM.Quad(new Vector3(-hw, H, zs), new Vector3(-hw, roofY, ze), new Vector3(upOuter, roofY, ze), new Vector3(upOuter, H, zs),
                -slopeN, Vector2.zero, new Vector2(0, roofM / 1.2f), new Vector2(2.5f, roofM / 1.2f), new Vector2(2.5f, 0));
            // The box is tilted by atan(drop / run) about x, about 36° for drop 3 and run 4.08. It
            // is offset by 0.06 along -slopeN, the direction the quad faces.
            ctx.Collider(new Vector3((-hw + upOuter) / 2, (H + roofY) / 2, (zs + ze) / 2) - slopeN * 0.06f,
                new Vector3(upOuter + hw, 0.12f, roofM)).transform.localRotation = Quaternion.Euler(Mathf.Atan2(drop, run) * Mathf.Rad2Deg, 0, 0);
            // The north and east bands overlap in the corner north of ze and east of upOuter. Both
            // lie flat at roofY.
            ceilM.FlatRect(-hw, ze, upOuter, hd, roofY, false, 1.2f);              // north band
            ceilM.FlatRect(upOuter, zs, hw, hd, roofY, false, 1.2f);               // east band
            // Colliders for the two bands, each 0.12 m thick above roofY.
            ctx.Collider(new Vector3(0, roofY + 0.06f, (ze + hd) / 2), new Vector3(spec.W, 0.12f, hd - ze));
            ctx.Collider(new Vector3((upOuter + hw) / 2, roofY + 0.06f, (zs + hd) / 2), new Vector3(hw - upOuter, 0.12f, hd - zs));

            // Wall between the sloped ceiling and the upper ceiling along the lane edge.
            Geo.Panel(wallM, new Vector3(upOuter, 0, zs), new Vector3(upOuter, 0, ze), roofY, H, roofY,
                roofY, Vector3.left, ctx.WallV, 0f);
            // A beam under the ceiling edge along upOuter runs from zs to the north wall face. Its
            // underside is at roofY - 0.18, which is plateY below.
            railM.SolidBox(new Vector3(upOuter, roofY - 0.09f, (zs + hd - Inset) / 2), new Vector3(0.3f, 0.18f, hd - Inset - zs));
            // A post at the beam's north end runs from -drop up to roofY. Its height is drop +
            // roofY, centred halfway.
            railM.SolidBox(new Vector3(upOuter + 0.12f, (roofY - drop) / 2, hd - Inset - 0.08f), new Vector3(0.06f, drop + roofY, 0.16f));

            // Handrail along the open side of the flight.
            float sx = upOuter + 0.0175f;
            // Both bars slope from zs - 0.02 at the upper level to ze + 0.02 at the lower floor,
            // so they follow the flight. The offsets set each bar's height relative to the tread
            // line.
            Geo.Bar(whiteM, RailTop(-0.17f), RailBottom(-0.17f), 0.035f, 0.46f);
            Geo.Bar(railM, RailTop(0.072f), RailBottom(0.072f), 0.055f, 0.024f);

            // Wall facing the flight from the lower floor.
            Geo.Panel(wallM, new Vector3(upOuter + 0.065f, 0, ze), new Vector3(upOuter + 0.065f, 0, zs), -drop, -drop, -drop, -0.3f, Vector3.right, ctx.WallV, -drop);

            // ---- Banister: rail and spindles from the cutoff to the foot, newel post at the foot ----
            float railH = 0.95f, plateY = roofY - 0.18f;  // soffit of the ceiling band
            // cutoff is where RimSurface reaches plateY, the beam underside. Solving -drop·(z -
            // zs)/run + railH = plateY gives z - zs = run·(railH - plateY)/drop. Example: drop 3,
            // run 4.08, plateY -0.48 gives 4.08·1.43/3 ≈ 1.95 m, clamped into zs..ze.
            float shRx = upOuter - ShaftLip, cutoff = Mathf.Clamp(zs + run * -(plateY - railH) / drop, zs, ze);
            float postZ = ze + 0.12f;
            // The rail runs from cutoff to ze at railH above the sloped tread line. The second bar
            // sits 4.5 cm under it.
            var l3p0 = new Vector3(shRx, RimSurface(cutoff), cutoff); var l3p3 = new Vector3(shRx, RimSurface(ze), ze);
            Geo.Bar(railM, l3p0, l3p3, 0.075f, 0.065f);
            Geo.Bar(railM, l3p0 + Vector3.down * 0.045f, l3p3 + Vector3.down * 0.045f, 0.05f, 0.03f);
            // There are two spindles per tread, at 28% and 72% of its depth. Each stands on the
            // stepped tread top and reaches to just under the rail.
            for (int u = 0; u < n; u++)
                foreach (float frac in new[] { 0.28f, 0.72f })
                {
                    float sz = zs + (u + frac) * tread;
                    // Spindles are skipped where the rail does not exist yet (before cutoff +
                    // 0.06) and at the foot end.
                    if (sz < cutoff + 0.06f || sz > ze - SoftEdgeR) continue;
                    Geo.Spindle(whiteM, new Vector3(shRx, 0, sz), RailSurface(sz) + 0.026f,
                        RimSurface(sz) - 0.035f, 0.02f);
                }
            // The newel post stands on the lower floor 0.12 m past the foot. The stack is a 0.22 m
            // base, a shaft from 0.22 to 1.04, a cap and a turned top.
            var pO = new Vector3(shRx, -drop, postZ);
            railM.SolidBox(pO + Vector3.up * 0.11f, new Vector3(0.23f, 0.22f, 0.23f));
            railM.SolidBox(pO + Vector3.up * 0.63f, new Vector3(0.16f, 0.82f, 0.16f));
            // One thin white panel on each face of the shaft, set 0.081 out. It is thin along
            // whichever axis dd points.
            foreach (var dd in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                whiteM.SolidBox(pO + Vector3.up * 0.63f + dd * 0.081f, new Vector3(dd.x != 0 ? 0.004f : 0.1f, 0.6f, dd.z != 0 ? 0.004f : 0.1f));
            railM.SolidBox(pO + Vector3.up * 1.065f, new Vector3(0.2f, 0.05f, 0.2f));
            railM.Cylinder(pO + Vector3.up * 1.09f, 0.06f, 0.05f, Segments, true, false, 1f);
            railM.Cylinder(pO + Vector3.up * 1.14f, 0.075f, 0.08f, 14, true, true, 1f);
            railM.Cylinder(pO + Vector3.up * 1.22f, 0.05f, 0.03f, Segments, true, false, 1f);

            // ---- Wall-side handrail on brackets ----
            float NearEdge = upInner + 0.09f;
            // The wall-side rail has a level 0.3 m lead-in south of zs, then a sloped run to ze.
            // Both are 0.03 m below RimSurface.
            Geo.Bar(railM, new Vector3(NearEdge, RimSurface(zs) - 30f / 1000, zs - 0.3f), new Vector3(NearEdge, RimSurface(zs) - 30f / 1000, zs),
                0.065f, 5.5f / 100);
            Geo.Bar(railM, new Vector3(NearEdge, RimSurface(zs) - 30f / 1000, zs),
                new Vector3(NearEdge, RimSurface(ze) - 30f / 1000, ze), 0.065f, 5.5f / 100);
            // Brackets start FloodSlab past the top of the flight and repeat every ClosetDoorW
            // until ze. Each one spans from the wall at upInner to the rail.
            for (float wz = zs + FloodSlab; wz < ze; wz += ClosetDoorW)
            {
                float wy = RimSurface(wz) - 0.03f;
                WallBracket(ctx, new Vector3(upInner, wy - ShaftLip, wz), new Vector3(NearEdge, wy - 0.03f, wz));
            }
            // Skirting strip along the wall side of the flight.
            float skirtY = -0.1025f;
            // The skirting strip falls from the upper floor line at zs to the lower floor line
            // past ze, following the slope.
            Geo.Bar(whiteM, new Vector3(upInner + 0.01f, skirtY, zs), new Vector3(upInner + 0.01f, -drop + skirtY, ze + 0.02f), 0.02f, 0.47500002f);

            // Sound-clear guard colliders along the open side of the flight.
            ctx.SoundClear = true;
            // One guard box per tread along the open edge. Each is 1 m tall from the tread surface
            // and Inset thick.
            for (int i = 0; i < n; i++)
            {
                float hz = zs + (i + 0.5f) * tread, yI = -(i + 1) * rise;
                ctx.Collider(new Vector3(upOuter, yI + 0.5f, hz), new Vector3(Inset, 1f, tread));
            }
            // SoundClear is cleared here, so colliders made after this point are built with it
            // false.
            ctx.SoundClear = false;

            // ---- Perimeter walls and doorways ----
            int bi = 0;
            // bi is passed by ref through every call, so the count carries on from wall to wall in
            // call order.
            BuildPerimeterWall(ctx, Side.South, ref bi, 0f, H, new List<Slot>(spec.Doors));
            // The north wall stands only at lower floor level and uses LowerDoors on the north
            // side. Nothing on the north is at y 0.
            BuildPerimeterWall(ctx, Side.North, ref bi, -drop, H,
                spec.LowerDoors.FindAll(d => d.Side == Side.North));
            // East and west each get two calls. One starts at 0 with spec.Doors. The other starts
            // at -drop with height drop and the lower doors on that side, which covers the drop.
            foreach (var s in new[] { Side.East, Side.West })
            {
                BuildPerimeterWall(ctx, s, ref bi, 0f, H, new List<Slot>(spec.Doors));
                BuildPerimeterWall(ctx, s, ref bi, -drop, drop, spec.LowerDoors.FindAll(d => d.Side == s));
            }
            // A register quad on the east wall face, 0.25–0.45 m above the lower floor, spanning z
            // 1.55 to 2.15.
            ctx.Mesh("home_register").Quad(new Vector3(x1 - 0.005f, -drop + 0.25f, 1.275f + 0.275f), new Vector3(x1 - 0.005f, -drop + 0.45f, 1.275f + 0.275f),
                new Vector3(x1 - 0.005f, -drop + 0.45f, 2.15f), new Vector3(x1 - 0.005f, -drop + 0.25f, 2.15f), Vector3.left, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);

            // ---- Drywall linings with door gaps ----
            float B_w = 0.135f;
            // Linings are B_w tall and B_h thick. gapHalf clears 1.7 m on each side of every door
            // offset.
            float B_h = 0.02f;
            float gapHalf = 1.7f;
            // M is the inner face of the north wall. Door offsets are compared directly with the
            // run's a..c coordinates, so they share that axis.
            float M = hd - Inset;
            var BE = spec.LowerDoors.FindAll(d => d.Side == Side.North).ConvertAll(d => d.Offset);
            var rb = spec.LowerDoors.FindAll(d => d.Side == Side.East).ConvertAll(d => d.Offset);
            var lb = spec.LowerDoors.FindAll(d => d.Side == Side.West).ConvertAll(d => d.Offset);
            // Five lower runs: the north wall facing south, the east wall facing west, the north
            // face of the step-down wall, the wall beside the flight, and the west wall from ze.
            Drywall(true, M, upInner, x1, -1f, BE, 0.3f, 0.3f);
            Drywall(false, x1, zs, M, -1f, rb, 0f, 0.3f);
            // No doors here. An empty array gives a single segment from upOuter + 0.065 to x1.
            Drywall(true, zs, upOuter + 0.065f, x1, 1f, new float[0], 0f, 0f);
            StairDrywall(false, upOuter + 0.065f, zs, ze, 1f);
            Drywall(false, upInner, ze + 0.02f, M, 1f, lb, 0f, 0.3f);
            // The upper runs sit at y 0 along the south wall and along the east and west walls up
            // to zs. The side runs are trimmed by B_h at each end to clear the south lining.
            float zUp = zSouth + Inset;
            UpperDrywall(true, zUp, upInner, x1, 1f,
                spec.Doors.FindAll(d => d.Side == Side.South).ConvertAll(d => d.Offset), 0.3f, 0.3f);
            UpperDrywall(false, x1, zUp + B_h, zs - B_h, -1f,
                spec.Doors.FindAll(d => d.Side == Side.East).ConvertAll(d => d.Offset), 0f, 0f);
            UpperDrywall(false, upInner, zUp + B_h, zs, 1f,
                spec.Doors.FindAll(d => d.Side == Side.West).ConvertAll(d => d.Offset), 0f, 0f);

            // ---- Framed pictures along the stair wall ----
            var sheet = ctx.Mesh("furn_cloth_cream");
            var wood = ctx.Mesh("home_wall_tan");
            for (int i = 0; i < 3; i++)
            {
                // Three pictures spread from zs + 0.9 to ze - 0.9. Lerp at i/2 gives 0, 0.5 and 1.
                float z = Mathf.Lerp(zs + 0.9f, ze - 0.9f, i / 2f);
                float p = 0.44f, h = 0.56f;
                // The picture height follows the rail line at its z, so each picture steps down
                // with the flight.
                float cy = RimSurface(z) + PcDrop + (i == 1 ? 0.08f : 0f);     // the middle one sits a little higher
                // With a low H a picture is dropped rather than drawn into the ceiling.
                if (cy + h / 2 > H - 0.25f) continue;                 // would reach the ceiling
                railM.SolidBox(new Vector3(upInner + 0.015f, cy, z), new Vector3(0.03f, h, p), 0, 1f, true, true);
                sheet.Quad(new Vector3(upInner + 0.031f, cy - h / 2 + SoftEdgeR, z + p / 2 - SoftEdgeR), new Vector3(upInner + 0.031f, cy + h / 2 - SoftEdgeR, z + p / 2 - SoftEdgeR),
                    new Vector3(upInner + 0.031f, cy + h / 2 - SoftEdgeR, z - p / 2 + SoftEdgeR), new Vector3(upInner + 0.031f, cy - h / 2 + SoftEdgeR, z - p / 2 + SoftEdgeR),
                    Vector3.right, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                // The tan quad sits 2 mm in front of the cloth, 0.26 m tall and 2·Inset wide.
                wood.Quad(
                    new Vector3(upInner + 0.033f, cy - 0.14f, z + Inset), new Vector3(upInner + 0.033f, cy + 0.12f, z + Inset),
                    new Vector3(upInner + 0.033f, cy + 0.12f, z - Inset), new Vector3(upInner + 0.033f, cy - 0.14f, z - Inset),
                    Vector3.right, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }

            // ---- Rug on the lower floor east of the flight ----
            float rugX = (upOuter + 0.065f + x1) / 2f;
            // The rug is centred between the flight wall and x1, 0.5 m clear of each, with
            // half-width at most 0.55. For a 2 m gap that is min(0.55, 0.5) = 0.5.
            float rugHalfW = Mathf.Min(0.55f, (x1 - upOuter) / 2f - 0.5f);
            float rugZ0 = zs + 0.7f;
            float rugZ1 = M - 1.1f;
            // The rug is only laid if it is wider than 0.4 m and longer than 2 m.
            if (rugHalfW > 0.2f && rugZ1 - rugZ0 > 2f)
            {
                ctx.Mesh("home_rug").FlatRect(rugX - rugHalfW, rugZ0, rugX + rugHalfW, rugZ1, -drop + 0.008f, true, 2f);
                // The border is 6 cm larger on each side and 2 mm lower than the rug, so only its
                // rim shows.
                ctx.Mesh("furn_fabric_warm").FlatRect(rugX - rugHalfW - 0.06f, rugZ0 - 0.06f, rugX + rugHalfW + 0.06f, rugZ1 + 0.06f, -drop + 0.006f, true, 1f);
            }

            // ---- Lights, AI nodes and scrap spawns ----
            whiteM.Cylinder(new Vector3(0.9f, H - 0.035f, (zSouth + zs) / 2f + 0.6f), 0.07f, 0.035f, 16, false, true, 1f);
            // cx is the middle of the open lower area east of the flight. It is used by the
            // lights, AI nodes and spawns below.
            float cx = (upOuter + x1) / 2f;
            // Three fixtures: the upper ceiling at H, the east band, and the north band north of
            // the flight, the last two at roofY.
            StairFixture(ctx, 0, (zSouth + zs) / 2, H, false, false, false, "");
            StairFixture(ctx, cx, (zs + hd) / 2, roofY, false, false, false, "");
            StairFixture(ctx, (upInner + upOuter) / 2, (ze + hd) / 2, roofY, false, false, false, "");

            // Five nodes, each 0.3 m above its floor. The one on the flight uses TreadSurface at
            // the flight midpoint.
            AiNode(ctx, new Vector3(0, 0.3f, (zSouth + zs) / 2f));
            AiNode(ctx, new Vector3((upInner + upOuter) / 2f, TreadSurface((zs + ze) / 2) + 0.3f,
                (zs + ze) / 2));
            AiNode(ctx, new Vector3((upInner + upOuter) / 2, -drop + 0.3f, (ze + hd) / 2));
            AiNode(ctx, new Vector3(cx, -drop + 0.3f, zs + 1.5f));
            AiNode(ctx, new Vector3(cx, -drop + 0.3f, hd - 1.5f));
            // Spawn points on the lower floor. li++ names them ScrapSpawn_0_General and
            // ScrapSpawn_1_General in order.
            var pLobbyD = new[] { new Vector3(cx, -drop, 0f), new Vector3((upInner + upOuter) / 2f, -drop, (ze + hd) / 2) };
            int li = 0;
            foreach (var p in pLobbyD)
                ctx.Child("ScrapSpawn_" + li++ + "_General", p + Vector3.up * 0.2f, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;

            // ---- stair packs ----
            float TreadSurface(float z)
            {
                // Linear height of the tread line. It is 0 up to zs and -drop from ze. Example:
                // the midpoint of run 4.08 with drop 3 gives -1.5.
                if (z <= zs) return 0f;
                if (z >= ze) return -drop;
                return -drop * (z - zs) / run;
            }

            // Floor under the pack, stepped by tread.
            float RailSurface(float z)
            {
                // Stepped height of the actual tread at z. Example: rise 0.25, tread 0.34, z = zs
                // + 0.5: floor(1.47) + 1 = 2 gives -0.5, the top of step i = 1.
                if (z <= zs) return 0f;
                if (z >= ze) return -drop;
                return -(Mathf.Floor((z - zs) / tread) + 1f) * rise;
            }

            // Riser wall at the start of the stairs, facing -z.
            void SouthPanel(float xa, float xb, float ya, float yb)
            {
                // Empty or inverted spans are skipped, so xa must be east of xb.
                if (xa - xb < 1e-3f || yb - ya < 1e-3f) return;
                // u is measured from x1 at half scale, so the texture stays continuous across the
                // separate panels.
                wallM.Quad(new Vector3(xa, ya, zs), new Vector3(xa, yb, zs),
                            new Vector3(xb, yb, zs), new Vector3(xb, ya, zs),
                            Vector3.back, new Vector2((x1 - xa) / 2f, ya / ctx.WallV),
                            new Vector2((x1 - xa) / 2f, yb / ctx.WallV),
                            new Vector2((x1 - xb) / 2f, yb / ctx.WallV), new Vector2((x1 - xb) / 2f, ya / ctx.WallV));
            }

            // The handrail bar ends, 2 cm beyond each end of the flight, at height off relative to
            // the upper and lower floors.
            Vector3 RailTop(float off) => new(sx, off, zs - 0.02f);
            Vector3 RailBottom(float off) => new(sx, -drop + off, ze + 0.02f);

            // Rail top height: railH above the sloped tread line. Past ze it stays at -drop +
            // railH.
            float RimSurface(float z) => TreadSurface(Mathf.Min(z, ze)) + railH;

            // Lining run at the foot of the stairs from a to c, with gaps at the door positions.
            void Drywall(bool alongX, float fixedAt, float a, float c, float inward,
                IEnumerable<float> doors, float pa = 0f, float pc = 0f) => LiningRun(-drop, alongX, fixedAt, a, c, inward, doors, pa, pc);

            // The same lining at floor level.
            void UpperDrywall(bool alongX, float fixedAt, float a, float c, float inward,
                IEnumerable<float> doors, float pa = 0f, float pc = 0f) => LiningRun(0f, alongX, fixedAt, a, c, inward, doors, pa, pc);

            // White lining segment at the foot of the stairs between a and c; alongX: fixedAt is a z coordinate.
            void StairDrywall(bool alongX, float fixedAt, float a, float c, float inward) => Lining(-drop, alongX, fixedAt, a, c, inward);

            // Lining at height y from a to c, with gaps at the door positions.
            void LiningRun(float y, bool alongX, float fixedAt, float a, float c, float inward,
                IEnumerable<float> doors, float pa, float pc)
            {
                // Offsets are copied and sorted, so the caller's order does not matter and the
                // doors input is left unchanged.
                var ds = new List<float>(doors); ds.Sort();
                float s = a;
                foreach (float d in ds)
                {
                    // Each segment ends 1.7 m before a door, capped at c. The pa extension applies
                    // only while no earlier door has advanced s.
                    Lining(y, alongX, fixedAt, s == a ? s - pa : s, Mathf.Min(d - gapHalf, c), inward);
                    // Max keeps s from moving backwards when gaps overlap. Example: a = -3, c = 3,
                    // one door at 0 gives -3-pa..-1.7 and 1.7..3+pc.
                    s = Mathf.Max(s, d + gapHalf);
                }
                // The closing segment runs to c + pc. If a door gap passes c, it is too short and
                // Lining drops it.
                Lining(y, alongX, fixedAt, s == a ? s - pa : s, c + pc, inward);
            }

            // White lining segment at height y between a and c.
            void Lining(float y, bool alongX, float fixedAt, float a, float c, float inward)
            {
                // Segments shorter than 5 cm are skipped, which also drops negative spans left by
                // doors near the ends.
                if (c - a < 0.05f) return;
                float m = (a + c) / 2;
                // The box is shifted half its thickness toward inward, so its back face sits on
                // fixedAt.
                float o = fixedAt + inward * B_h / 2;
                whiteM.SolidBox(alongX ? new Vector3(m, y + B_w / 2, o) : new Vector3(o, y + B_w / 2, m),
                                 alongX ? new Vector3(c - a, B_w, B_h) : new Vector3(B_h, B_w, c - a), 0f, 1f, true, false);
            }
        }
    }
}
