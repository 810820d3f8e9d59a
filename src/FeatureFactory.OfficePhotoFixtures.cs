/*
 * Adds office fixtures to a tile: raceway trim, wall stains, ceiling rods, an exit sign, an
 * emergency light, an extinguisher, a mail counter, a wall frame, a broom, blank plates, traces of
 * a removed kitchen, wall furniture and a red window wall. Each helper writes geometry into mesh
 * builders fetched by key from the TileBuildContext, then records what it used: WallPlan.ClaimWall
 * reserves wall spans, ctx.Grid.Mark blocks floor cells, and NoPanelZones and Soffits mark ceiling
 * areas. Later helpers test against those records through WallFree, FindSpan, Grid.IsFree and the
 * NoPanelZones checks, so the order of calls decides which fixture gets contested space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0 {

    internal static partial class FeatureFactory {
        // Low raceway trim along the longest free perimeter run, with signal boxes, jacks and phone boxes set into it.
        private static bool PhRaceway(TileBuildContext ctx, WallPlan plan) {
            // Walks every perimeter face in 0.2 m slices from Tread to Len - Tread and tests each
            // slice against the 0.98–1.28 m height band the trim uses. It keeps the longest
            // unbroken run of free slices found on any face.
            WallFace chosen = null;
            float bestA = 0f, bestB = 0f;
            foreach (WallFace f in plan.Faces) {
                if (!f.Perimeter) continue;
                float run = -1f;
                for (float s = Tread; s <= f.Len - Tread; s += 0.2f) {
                    bool free = plan.WallFree(f, s, s + 0.2f, 0.98f, 1.28f, 0.20f, 0.12f);
                    if (free && run < 0f) run = s;
                    // A run closes at the first blocked slice or at the last slice that fits. It
                    // ends at s + 0.2 when the last slice was free and at s when it was blocked.
                    // Example: free slices at 1.0, 1.2 and 1.4 and a blocked one at 1.6 give a run
                    // from 1.0 to 1.6, which is 0.6 m.
                    if (!free || s + 0.2f > f.Len - Tread) {
                        if (run >= 0f) {
                            float end = free ? s + 0.2f : s;
                            // The comparison is strict, so when two runs are equally long the
                            // first one found is kept.
                            if (end - run > bestB - bestA) { chosen = f; bestA = run; bestB = end; }
                            run = -1f;
                        }
                    }
                }
            }
            // The run must be at least 5 m. After 0.3 m is trimmed from each end, the trim is at
            // least 4.4 m long.
            if (chosen == null || bestB - bestA < 5f) return false;
            bestA += 0.3f; bestB -= 0.3f;
            float yaw = WallPlan.Yaw(chosen.A);
            float width = bestB - bestA;
            float mid = (bestA + bestB) * 0.5f;
            MeshBuilder trim = ctx.Mesh("home_trim"), gap = ctx.Mesh(GapKey), cab = ctx.Mesh("off_cabinet_grey");
            // The second argument of Point is the offset out from the wall. It is half the box
            // depth (0.045 / 2), so the back of the box sits on the wall, centred at 1.13 m in the
            // claimed band.
            trim.SolidBox(chosen.Point(mid, 0.0225f, 1.13f), new Vector3(width, 0.10f, 0.045f), yaw, 1, true, true);
            foreach (float e in new[] { bestA, bestB })
                trim.SolidBox(chosen.Point(e, 0.0245f, 1.13f), new Vector3(0.03f, 0.108f, 0.051f), yaw, 1, true, true);
            // Devices start 0.9 m in, are spaced 1.6–2.4 m apart at random, and stop 0.5 m before
            // the end. Example: bestA 1.3 and bestB 5.7 put the first device at 2.2 and a second
            // near 4.2; the next position, near 6.2, is past 5.2, so no third device is placed.
            for (float x = bestA + 0.9f; x < bestB - 0.5f; x += ctx.Range(1.6f, 2.4f)) {
                // One draw picks the device: below 0.55 a signal box (55%), below 0.8 a junction
                // (25%), otherwise a phone box (20%).
                float kind = ctx.Range(0f, 1f);
                if (kind < 0.55f) {                                      // signal box: dark throat, two LED dots under it
                    foreach (float o in new[] { -0.028f, 0.028f })
                        gap.SolidBox(chosen.Point(x + o, 0.046f, 1.13f), new Vector3(0.022f, 0.030f, 0.002f), yaw, 1, false, false);
                    trim.SolidBox(chosen.Point(x, 0.047f, 1.13f), new Vector3(0.10f, 0.085f, 0.003f), yaw, 1, true, true);
                } else if (kind < 0.8f) {                                 // conduit junction: narrower box with two jacks
                    trim.SolidBox(chosen.Point(x, 0.047f, 1.13f), new Vector3(0.070f, 0.085f, 0.003f), yaw, 1, true, true);
                    foreach (float o in new[] { -0.018f, 0.018f })
                        ctx.Mesh("off_jack_blue").SolidBox(chosen.Point(x, 0.0495f, 1.13f + o), new Vector3(0.030f, 0.022f, 0.002f), yaw, 1, false, false);
                } else {                                                  // phone box: grey, with two short cords
                    cab.SolidBox(chosen.Point(x, 0.046f, 1.13f), new Vector3(0.10f, 0.085f, 0.002f), yaw, 1, false, false);
                    gap.SolidBox(chosen.Point(x, 0.0475f, 1.13f), new Vector3(0.07f, 0.06f, 0.001f), yaw, 1, false, false);
                    ctx.Mesh("off_fire_red").Tube(chosen.Point(x - 0.015f, 0.045f, 1.13f), chosen.Point(x - 0.02f, 0.095f, 1.1f), 0.003f, 5, true);
                    trim.Tube(chosen.Point(x + 0.015f, 0.045f, 1.13f), chosen.Point(x + 0.022f, 0.090f, 1.09f), 0.003f, 5, true);
                }
            }
            // Reserves the band 0.1 m past each trimmed end, so later wall items keep clear of the
            // end caps.
            plan.ClaimWall(chosen, bestA - 0.10f, bestB + 0.10f, 0.98f, 1.28f);
            return true;
        }

        // Sparse water-stained patches on a few wall faces, either low near the floor or higher up.
        private static void PhPatches(TileBuildContext ctx, WallPlan plan, int count, bool low = false) {
            // Stops after count patches are placed or after count * 6 attempts, whichever comes
            // first. It also stops as soon as PickFace returns no face. A count of zero places
            // nothing.
            for (int j = 0, placed = 0; placed < count && j < count * 6; j++) {
                WallFace f = PickFace(ctx, plan, 2.5f, true); if (f == null) break;
                float len = ctx.Range(0.4f, 1.6f), hh = ctx.Range(0.4f, 1.3f);
                // Low patches start 0.15–0.4 m up. Other patches start 0.6–2.6 m up. The height hh
                // is added on top in both cases.
                float y0 = low ? ctx.Range(0.15f, 0.4f) : ctx.Range(0.6f, 2.6f);
                if (!FindSpan(ctx, plan, f, len, y0, y0 + hh, 0.2f, out float sa)) continue;
                // 75% use the light stain and the rest the tan one. The 0.003 offset keeps the
                // quad just off the wall surface.
                FaceQuad(ctx.Mesh(ctx.Chance(0.75f) ? "off_patch_light" : "off_patch_tan"), f, sa, sa + len, y0, y0 + hh, 0.003f, false);
                // Claiming the rectangle makes FindSpan skip it, so later patches in this loop
                // cannot overlap it.
                plan.ClaimWall(f, sa, sa + len, y0, y0 + hh); placed++;
            }
        }

        // A few short steel rods down from the ceiling, each with a base disc and a ring at its tip.
        private static void PhCeilingHangers(TileBuildContext ctx, int count) {
            // Positions are kept 1.2 m inside each half extent of the tile, so rods stay away from
            // the walls.
            float cy = ctx.H; float hx = ctx.HalfW - 1.2f; float hz = ctx.HalfD - 1.2f;
            MeshBuilder metal = ctx.Mesh(MetalKey);
            for (int j = 0; j < count; j++) {
                float x = ctx.Range(-hx, hx), z = ctx.Range(-hz, hz);
                Rect spot = OccupancyGrid.RectFromCenter(x, z, 0.4f, 0.4f);
                // A blocked spot is skipped, not retried, so fewer than count rods can appear.
                if (ctx.NoPanelZones.Exists(r => r.Overlaps(spot))) continue;
                // 30% are long rods of 0.35–0.7 m. The rest are short stubs of 6–14 cm.
                float len = ctx.Chance(0.3f) ? ctx.Range(0.35f, 0.7f) : ctx.Range(0.06f, 0.14f);
                metal.Disc(x, z, cy - 0.004f, 0.018f, 8, true);
                // The tip drifts up to 3 cm in x and z, so the rods do not hang perfectly plumb.
                metal.Tube(new Vector3(x, cy, z), new Vector3(x + ctx.Range(-0.03f, 0.03f), cy - len, z + ctx.Range(-0.03f, 0.03f)), 0.0035f, 5, true);
                // The ring is centred on the base x and z, not on the drifted tip, and hangs 2.5
                // cm below the nominal length.
                metal.Torus(new Vector3(x, cy - len - 0.025f, z), Vector3.right, 0.022f, 0.003f, 10, 4);
            }
        }

        // Exit sign on a wall: a box with the lettering on its front, kept below the ceiling.
        private static void PhWallExit(TileBuildContext ctx, Vector3 pt, Vector3 n, float frameCy) {
            // Keeps the top of the 0.28 m body 0.10 m below the ceiling. Example: with H 3.0, a
            // frameCy of 2.9 is lowered to 2.76.
            if (frameCy + 0.14f > ctx.H - 0.10f) frameCy = ctx.H - 0.10f - 0.14f;
            // right is horizontal and perpendicular to the wall normal. The body yaw is derived
            // from it.
            Vector3 right = Vector3.Cross(Vector3.up, n).normalized;
            // The body centre is pushed 0.0395 m out, about half its 0.075 m depth, so its back
            // lies near the wall plane.
            Vector3 p = new Vector3(pt.x, frameCy, pt.z) + n * 0.0395f;
            ctx.Mesh("feat_exitsign_body").SolidBox(p, new Vector3(0.74f, 0.28f, 0.075f), WallPlan.Yaw(right), 1, true, true);
            // Letters are laid on the front plane, a further 0.0395 m out, with -right as their
            // horizontal axis and n as their depth axis.
            Vector3 f0 = p + n * 0.0395f, r0 = -right, d0 = n;
            ExitLetters(ctx.Mesh("feat_exitsign"), f0, r0, d0);
        }
        // Wall emergency light: a housing with a red indicator and two round lamp heads.
        private static void PhEmergencyLight(TileBuildContext ctx, WallFace f, float sc, float y) {
            float yaw = WallPlan.Yaw(f.A);
            MeshBuilder trim = ctx.Mesh("home_trim");
            trim.SolidBox(f.Point(sc, 0.05f, y), new Vector3(0.34f, 0.16f, 0.10f), yaw, 1, true, true);
            // The indicator sits at 0.101 m out, just in front of the housing face at 0.05 + 0.05.
            // It is near the right end and 4 cm below the housing centre.
            ctx.Mesh("off_fire_red").SolidBox(f.Point(sc + 0.12f, 0.101f, y - 0.04f), new Vector3(0.012f, 0.012f, 0.004f), yaw, 1, false, false);
            foreach (float o in new[] { -0.11f, 0.11f }) {
                // The lamp heads sit 0.13 m out, past the housing front, one at each end, 0.11 m
                // either side of the centre.
                Vector3 c = f.Point(sc + o, 0.13f, y + 0.02f);
                trim.Cylinder(c + Vector3.down * 0.04f, 0.045f, 0.075f, 14, true, true, 1);
                ctx.Mesh("home_can").Cylinder(c + f.N * 0 + Vector3.down * 0.045f, 0.03f, 0.004f, 12, false, true, 1);
            }
        }

        // Red floor extinguisher: a lathed cylinder with a collar, a handle and a hose, blocking its floor spot.
        private static void PhFloorExtinguisher(TileBuildContext ctx, Vector3 at, float yaw) {
            MeshBuilder red = ctx.Mesh("off_fire_red"), steel = ctx.Mesh(GapKey);
            // The extinguisher is built from floor level; the y of at is ignored.
            Vector3 g = new Vector3(at.x, 0f, at.z);
            // The profile pairs are radius and height. The body is 0.082 m in radius up to 0.52 m
            // and then narrows to the top at 0.61 m.
            red.Lathe(g, new[] { new Vector2(0.001f, 0), new Vector2(0.075f, 0), new Vector2(0.082f, 0.020f), new Vector2(0.082f, 0.52f),
                new Vector2(0.066f, 0.58f), new Vector2(0.028f, 0.60f), new Vector2(0.001f, 0.61f) }, 16, 0f);
            steel.Cylinder(g + Vector3.up * 0.60f, 0.022f, 0.05f, 8, true, false, 1);     // top collar / nozzle seat
            Quaternion q = Quaternion.Euler(0, yaw + 20f, 0);                              // handle and hose turned slightly off the yaw
            steel.SolidBox(g + Vector3.up * 0.67f, new Vector3(0.13f, 0.02f, 0.03f), yaw + 20f, 1, true, true);
            // The hose leaves the top 3 cm off axis, swings out to 11 cm, then drops to 0.3 m
            // along the rotated side.
            steel.SweepTube(new List<Vector3> { g + Vector3.up * 0.64f + q * Vector3.right * 0.03f, g + Vector3.up * 0.62f + q * Vector3.right * 0.11f,
                g + Vector3.up * 0.3f + q * Vector3.right * 0.11f }, 0.012f, 6, false, true);
            // The collider is 0.66 m tall and centred at 0.33 m, so it spans from the floor to
            // just under the handle.
            ctx.Collider(g + Vector3.up * 0.33f, new Vector3(0.18f, 0.66f, 0.18f));
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(at.x, at.z, 0.4f, 0.4f), Cell.Blocked);
        }

        // Mail counter along a wall: white body with a toe recess, a desktop, handles per bay, an open sorter grid with papers and
        // file boxes, a ceiling drop above it with two lights, and colliders for the counter and the grid.
        private static void PhMailCounter(TileBuildContext ctx, WallPlan plan, WallFace f, float s0, float s1) {
            // s0 and s1 are the counter ends along the face, and w is its length.
            float w = s1 - s0, mid = (s0 + s1) * 0.5f, yaw = WallPlan.Yaw(f.A), cy = ctx.H;
            MeshBuilder pine = ctx.Mesh("off_desk_white"), gap = ctx.Mesh(GapKey), top = ctx.Mesh("off_desktop"), steel = ctx.Mesh(MetalKey);
            // The body is 0.91 m tall and centred at 0.565 m, spanning 0.11–1.02 m under the
            // desktop's 1.02–1.06 m. It is 0.63 m deep, while the toe recess below is 0.56 m deep,
            // so the front overhangs by 7 cm.
            pine.SolidBox(f.Point(mid, 0.315f, 0.565f), new Vector3(w, 0.91f, 0.63f), yaw, 1, false, false);                         // counter body
            gap.SolidBox(f.Point(mid, 0.28f, 0.055f), new Vector3(w - 0.02f, 0.11f, 0.56f), yaw, 1, false, false);                       // toe recess
            top.SolidBox(f.Point(mid, 0.34f, 1.04f), new Vector3(w + 0.04f, 0.04f, 0.68f), yaw, 1, true, true);                         // desktop
            // There are at least two bays, each near 0.62 m. Example: w 2.4 gives round(3.87) = 4
            // bays of 0.6 m.
            int cols = Mathf.Max(2, Mathf.RoundToInt(w / 0.62f)); float colW = w / cols;                                                  // bays with steel handles
            for (int i = 0; i < cols; i++) {
                float x0 = s0 + (i + 0.5f) * colW;
                if (i > 0) gap.SolidBox(f.Point(s0 + i * colW, 0.632f, 0.565f), new Vector3(0.005f, 0.87f, 0.002f), yaw, 1, false, false);  // divider slot
                // Even bays put the handle 7 cm inside their right edge and odd bays 7 cm inside
                // their left edge, so neighbouring handles pair up at a shared divider.
                float bx = x0 + (i % 2 == 0 ? 1f : -1f) * (colW * 0.5f - 0.07f);                                                         // steel rod handles
                steel.SolidBox(f.Point(bx, 0.648f, 0.86f), new Vector3(0.012f, 0.12f, 0.012f), yaw, 1, true, true);
                // The two standoffs at 0.81 and 0.91 m fall inside the rod, which spans 0.80–0.92
                // m.
                foreach (float d in new[] { 0.81f, 0.91f }) steel.SolidBox(f.Point(bx, 0.638f, d), new Vector3(0.010f, 0.010f, 0.02f), yaw, 1, true, true);
            }
            gap.SolidBox(f.Point(mid, 0.632f, 1.015f), new Vector3(w, 0.006f, 0.002f), yaw, 1, false, false);                           // reveal shadow under the desktop
            // The sorter is 0.8 m narrower than the counter and at most 3.6 m wide. Example: w 2.4
            // gives mw 1.6, mc round(5.33) = 5 cells of 0.32 m, and three rows of about 0.233 m
            // starting at msd 1.06, the desktop top.
            float mw = Mathf.Min(w - 0.8f, 3.6f), mh = 0.34f, mt = 0.7f;                                                              // mail-sorter grid on the desktop
            int mc = Mathf.Max(3, Mathf.RoundToInt(mw / 0.3f)), mr = 3; float mcell = mw / mc, mrow = mt / mr, msd = 1.06f;
            pine.SolidBox(f.Point(mid, 0.01f, msd + mt * 0.5f), new Vector3(mw, mt, 0.02f), yaw, 1, false, false);                       // back plate behind the cells
            // mr + 1 rails bound the mr rows. The bottom rail is lifted by half its 0.018 m
            // thickness so it rests on the desktop.
            for (int rw = 0; rw <= mr; rw++) pine.SolidBox(f.Point(mid, mh * 0.5f, msd + rw * mrow + (rw == 0 ? 0.009f : 0f)), new Vector3(mw, 0.018f, mh), yaw, 1, true, true);    // shelf rails
            // mc + 1 dividers bound the mc columns.
            for (int cc = 0; cc <= mc; cc++) pine.SolidBox(f.Point(mid - mw * 0.5f + cc * mcell, mh * 0.5f, msd + mt * 0.5f), new Vector3(0.016f, mt, mh), yaw, 1, true, true);    // divider walls
            MeshBuilder paper = ctx.Mesh(PaperKey), box = ctx.Mesh("off_filebox");
            for (int cc = 0; cc < mc; cc++) for (int rw = 0; rw < mr; rw++) {
                // About 40% of the cells get contents. Of those, 75% get papers and the rest a
                // file box.
                if (!ctx.Chance(0.4f)) continue;
                float cx = mid - mw * 0.5f + (cc + 0.5f) * mcell, cd = msd + rw * mrow + 0.012f;
                if (ctx.Chance(0.75f)) {                                                          // 1-4 stacked papers
                    int pn = ctx.RangeInt(1, 5);
                    // Each paper sits 6 mm above the one below, with a small random shift and a
                    // twist of up to 4°.
                    for (int k = 0; k < pn; k++) paper.SolidBox(f.Point(cx + ctx.Range(-0.02f, 0.02f), mh * 0.5f + ctx.Range(-0.03f, 0.03f), cd + 0.004f + k * 0.006f), new Vector3(mcell - 0.06f, 0.004f, 0.24f), yaw + ctx.Range(-4f, 4f), 1, true, false);
                } else {                                                                          // otherwise a file box
                    box.SolidBox(f.Point(cx, mh * 0.45f, cd + mrow * 0.3f), new Vector3(mcell - 0.07f, mrow * 0.6f, mh * 0.7f), yaw + ctx.Range(-5f, 5f), 1, true, false);
                }
            }
            // The counter collider runs from the floor to 1.06 m. The second collider covers the
            // sorter grid.
            ctx.Collider(f.Point(mid, 0.33f, 0.53f), new Vector3(w + 0.04f, 1.06f, 0.68f), yaw);
            ctx.Collider(f.Point(mid, mh * 0.5f, msd + mt * 0.5f), new Vector3(mw, mt, mh), yaw);
            // The drop fills from 3.35 m up to the ceiling, 0.95 m deep and 0.15 m wider than the
            // counter at each end.
            ctx.Mesh(ctx.WallKey).SolidBox(f.Point(mid, 0.475f, (3.35f + cy) / 2f), new Vector3(w + 0.3f, cy - 3.35f, 0.95f), yaw, 1, false, true);   // ceiling drop above the counter
            // Two lights, at a quarter of the counter length either side of its middle.
            foreach (float d in new[] { -w * 0.25f, w * 0.25f }) {
                Vector3 p = f.Point(mid + d, 0.475f, 3.35f);
                // The disc and ring sit a few millimetres under the drop's underside at 3.35 m.
                ctx.Mesh("home_can").Disc(p.x, p.z, 3.344f, 0.10f, 18, true); ctx.Mesh("home_trim").Ring(p.x, p.z, 3.346f, 0.10f, 0.14f, 18, true);
                // Anchors are suffixed 0 for the left light and 1 for the right one and placed 4
                // cm below the drop.
                ctx.Child("LightAnchor_S_mail" + (d > 0 ? 1 : 0) + "_dz", new Vector3(p.x, 3.31f, p.z));
            }
            // The corners cover the counter plus 0.15 m at each end and out to 1.05 m from the
            // wall. Min and max are used because the face direction can flip the signs in world x
            // and z.
            Vector3 lo = f.Point(s0 - 0.15f, 0f, 0f), hi = f.Point(s1 + 0.15f, 1.05f, 0f);
            Rect r = Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.z, hi.z), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.z, hi.z));
            // Ceiling panels are kept 0.3 m clear around the counter, and the soffit records the
            // lowered 3.35 m ceiling over it.
            ctx.NoPanelZones.Add(Grow(r, 0.3f)); ctx.Soffits.Add((r, 3.35f));               // soffit over the counter
            Vector3 chi = f.Point(s1, 0.66f, 0f);
            // The blocked floor area runs from s0 - 0.15 to s1 and 0.66 m out, grown by 0.1 m.
            ctx.Grid.Mark(Grow(Rect.MinMaxRect(Mathf.Min(lo.x, chi.x), Mathf.Min(lo.z, chi.z), Mathf.Max(lo.x, chi.x), Mathf.Max(lo.z, chi.z)), 0.1f), Cell.Blocked);
            // The whole wall height is claimed, 0.2 m past each end.
            plan.ClaimWall(f, s0 - 0.2f, s1 + 0.2f, 0f, cy);
        }

        // Wall-mounted frame with two legs, a power plate and cables. It only places where a wall spot fits and then claims the run.
        private static bool PhTvMount(TileBuildContext ctx, WallPlan plan) {
            // Needs a 1 m free wall spot from 1.4 m up to the ceiling. sa is the start of that
            // spot.
            WallFace f = WallSpot(ctx, plan, 1f, 1.4f, ctx.H, out float sa);
            if (f == null) return false;
            // at is the centre of the 1 m spot. The frame is centred 2.25 m up.
            float at = sa + 0.5f, yaw = WallPlan.Yaw(f.A), yc = 2.25f, cy = ctx.H;
            MeshBuilder gap = ctx.Mesh(GapKey), trim = ctx.Mesh("home_trim");
            gap.SolidBox(f.Point(at, 0.008f, yc), new Vector3(0.46f, 0.26f, 0.016f), yaw, 1, true, true);             // frame
            foreach (float d in new[] { -0.19f, 0.19f }) {
                gap.SolidBox(f.Point(at + d, 0.045f, yc), new Vector3(0.045f, 0.62f, 0.022f), yaw, 1, true, true);    // legs
                gap.SolidBox(f.Point(at + d, 0.026f, yc + 0.08f), new Vector3(0.030f, 0.03f, 0.04f), yaw, 1, true, true);
                gap.SolidBox(f.Point(at + d, 0.026f, yc - 0.08f), new Vector3(0.030f, 0.03f, 0.04f), yaw, 1, true, true);
            }
            Vector3 pp = f.Point(at - 0.05f, 0.004f, yc + 0.55f);                                                      // power plate
            trim.SolidBox(pp, new Vector3(0.07f, 0.11f, 0.006f), yaw, 1, true, true);
            gap.SweepTube(new List<Vector3> {                                                                          // cable from the plate down past the left leg
                f.Point(at - 0.05f, 0.006f, yc + 0.55f), f.Point(at - 0.07f, 0.05f, yc + 0.4f), f.Point(at - 0.12f, 0.07f, yc - 0.1f),
                f.Point(at - 0.18f, 0.06f, yc - 0.45f), f.Point(at - 0.1f, 0.05f, yc - 0.62f) }, 0.006f, 6, false, true);
            // The ceiling cable drops 0.42 m right of the centre and ends just above the frame.
            float tbx = at + 0.42f;                                                                                    // cable down from the ceiling on the right
            gap.SweepTube(new List<Vector3> { f.Point(tbx, 0.006f, cy), f.Point(tbx, 0.008f, yc + 0.9f), f.Point(tbx - 0.05f, 0.03f, yc + 0.5f), f.Point(tbx - 0.02f, 0.06f, yc + 0.2f) }, 0.005f, 6, false, true);
            // Claims the spot plus 0.1 m each side, from 1.4 m to the ceiling, matching what
            // WallSpot searched.
            plan.ClaimWall(f, sa - 0.1f, sa + 1.1f, 1.4f, cy);
            return true;
        }
        // Push broom: a wooden head and handle with a short steel brace, placed against a free wall.
        private static bool PhBroom(TileBuildContext ctx, WallPlan plan) {
            // The piece is built in its own local frame, 0.4 m in z from its origin, and then
            // placed as a whole.
            var p = new FurniturePiece("push_broom");
            p.Box("off_studwood", new Vector3(0, 0.075f, 0.4f), new Vector3(0.60f, 0.045f, 0.07f));                                       // head
            p.Box(GapKey, new Vector3(0, 0.03f, 0.4f), new Vector3(0.58f, 0.06f, 0.06f));                                                 // dark bristle strip along the floor
            p.Rod("off_studwood", new Vector3(0, 0.1f, 0.4f), new Vector3(0.05f, 1.42f, 0.02f), 0.013f, 8, true);
            p.Rod(MetalKey, new Vector3(0, 0.1f, 0.4f), new Vector3(0f, 0.15f, 0.38f), 0.016f, 8, true);                                   // short steel brace
            p.Collide(new Vector3(0, 0.07f, 0.4f), new Vector3(0.62f, 0.14f, 0.10f));
            // Up to six attempts; it stops early if no face is returned.
            for (int i = 0; i < 6; i++) {
                WallFace f = PickFace(ctx, plan, 2f, true); if (f == null) break;
                if (!FindSpan(ctx, plan, f, 0.9f, 0f, 1.917f, 0.3f, out float sa)) continue;
                // The centre is pushed out from the wall by 1.35 times the piece's HalfZ plus 2
                // cm.
                Vector3 at = f.Point(sa + 0.45f, p.HalfZ * 1.35f + 0.02f, 0f);
                Rect spot = OccupancyGrid.RectFromCenter(at.x, at.z, 0.9f, 0.9f);
                // The 0.9 m square must clear doorways and be free in the occupancy grid.
                if (!TileFactory.DoorwaysClear(ctx.Spec, spot) || !ctx.Grid.IsFree(spot)) continue;
                // Atan2 of the face normal gives its heading in degrees, so the piece is turned to
                // face out of the wall.
                FurnitureFactory.PlaceFixed(ctx, p, new Vector2(at.x, at.z), Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg, 0f, true);
                plan.ClaimWall(f, sa, sa + 0.9f, 0f, 1.917f); return true;
            }
            return false;
        }

        // Blank wall plate with two screws; white trim or grey steel.
        private static void PhBlankPlate(TileBuildContext ctx, WallFace f, float sc, float y, bool steel) {
            float yaw = WallPlan.Yaw(f.A);
            ctx.Mesh(steel ? "off_cabinet_grey" : "home_trim").SolidBox(f.Point(sc, 0.003f, y), new Vector3(0.075f, 0.118f, 0.006f), yaw, 1, true, true);
            // The two screws sit 4.2 cm above and below the plate centre.
            foreach (float d in new[] { -0.042f, 0.042f }) ctx.Mesh(GapKey).SolidBox(f.Point(sc, 0.0065f, y + d), new Vector3(0.008f, 0.008f, 0.002f), yaw, 1, false, false);
        }
        // Traces of a removed kitchen along a wall: a ceramic floor patch edged in aluminium, stained wall patches, tile joints,
        // copper pipe stubs with straps and a gas stub, with a collider over the stubs.
        private static void PhKitchenGhost(TileBuildContext ctx, WallPlan plan, WallFace f, float s0, float s1, float x0, float x1, float zWall) {
            float flH = 2.1f;
            // The floor patch spans world x from x0 to x1 and z from zWall to 2.1 m past it.
            ctx.Mesh("off_ceramic").FlatRect(x0, zWall, x1, zWall + flH, 0.006f, true, 1.8f);
            MeshBuilder alu = ctx.Mesh(Alu);
            // Aluminium strips edge the patch along its x0 side and along its far z edge.
            alu.SolidBox(new Vector3((x0 - 0.025f), 0.006f, zWall + flH / 2f), new Vector3(0.05f, 0.012f, flH), 0, 1, true, false);
            alu.SolidBox(new Vector3((x0 + x1) / 2f, 0.006f, zWall + flH + 0.025f), new Vector3(x1 - x0 + 0.05f, 0.012f, 0.05f), 0, 1, true, false);
            // The wall work is inset 0.2 m at the start of the span and 0.1 m at its end.
            float a = s0 + 0.2f, b = s1 - 0.1f;
            FaceQuad(ctx.Mesh("off_patch_tan"), f, a, b, 0.14f, 1.42f, 0.003f, false);
            FaceQuad(ctx.Mesh("off_patch_tan"), f, a, b, 2.05f, 2.95f, 0.003f, false);
            MeshBuilder gap = ctx.Mesh(GapKey);
            // Joint marks every 0.4 m at heights 2.2 and 2.8 m, inside the upper stain band.
            for (float sc = a + 0.15f; sc < b - 0.1f; sc += 0.4f)                                                            // tile joints
                foreach (float z in new[] { 2.2f, 2.8f })
                    gap.SolidBox(f.Point(sc, 0.0035f, z), new Vector3(0.01f, 0.01f, 0.002f), WallPlan.Yaw(f.A), 1, false, false);
            float mid = (a + b) / 2f;
            MeshBuilder copper = ctx.Mesh("off_copper"), trim = ctx.Mesh("home_trim");
            foreach (float d in new[] { -0.12f, 0.12f }) {                                                   // copper stubs
                // Each stub runs 0.14 m out from the wall at 0.62 m height and ends in a wider 3
                // cm cap along the normal.
                Vector3 o = f.Point(mid + d, 0.0f, 0.62f), t = f.Point(mid + d, 0.14f, 0.62f);
                copper.Tube(o, t, 0.012f, 10, true);
                copper.Tube(t, t + f.N * 0.03f, 0.015f, 10, true);
                trim.SolidBox(f.Point(mid + d, 0.004f, 0.62f), new Vector3(0.1f, 0.1f, 0.008f), WallPlan.Yaw(f.A), 1, true, true);   // pipe straps
            }
            Vector3 p0 = f.Point(mid, 0.0f, 0.42f), p1 = f.Point(mid, 0.12f, 0.42f);          // gas stub
            trim.Tube(p0, p1, 0.028f, 12, true); trim.Tube(p1, p1 + f.N * 0.04f, 0.034f, 12, true);
            // SoundClear is set for this one collider only and reset right after it, so later
            // colliders are not affected.
            ctx.SoundClear = true;
            ctx.Collider(f.Point(mid, 0.09f, 0.52f), new Vector3(0.4f, 0.3f, 0.18f), WallPlan.Yaw(f.A));                     // stubs you do not walk into
            ctx.SoundClear = false;
            // Claims the full span up to 3.1 m, so no other wall items land on the traces.
            plan.ClaimWall(f, s0, s1, 0f, 3.1f);
        }

        // Places a furniture piece against a free wall on the requested side of bayX.
        private static void PhPlaceAgainstWall(TileBuildContext ctx, WallPlan plan, FurniturePiece p, float w, float bayX, bool inBay = false) {
            // A null or empty piece is ignored without placing anything.
            if (p == null || p.IsEmpty) return;
            for (int tries = 0; tries < 10; tries++) {
                WallFace f = PickFace(ctx, plan, w + 1f, true); if (f == null) return;
                if (!FindSpan(ctx, plan, f, w + 0.4f, 0f, 2.2f, 0.3f, out float sa)) continue;
                // The span has 0.2 m of padding on each side of width w, and the piece is centred
                // in it.
                Vector3 at = f.Point(sa + w * 0.5f + 0.2f, p.HalfZ * 1.35f + 0.04f, 0f);
                // The > is evaluated before the !=. When inBay is false, spots with x > bayX are
                // skipped; when it is true, spots with x ≤ bayX are skipped.
                if (at.x > bayX != inBay) continue;
                Rect spot = OccupancyGrid.RectFromCenter(at.x, at.z, w + 0.4f, w + 0.4f);
                if (!TileFactory.DoorwaysClear(ctx.Spec, spot) || !ctx.Grid.IsFree(spot)) continue;
                FurnitureFactory.PlaceFixed(ctx, p, new Vector2(at.x, at.z), Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg, 0f, true);
                plan.ClaimWall(f, sa, sa + w + 0.4f, 0f, 2.2f); return;
            }
        }

        private static void RedWindows(TileBuildContext ctx, WallPlan plan) {
            // Only the first chamfered interior wall is used; without one nothing is built.
            InteriorWall wall = ctx.Spec.InteriorWalls.Find(w => w.Chamfer);
            if (wall == null) { return; }
            Vector3 a = new Vector3(wall.A.x, 0, wall.A.y), b = new Vector3(wall.B.x, 0, wall.B.y);
            Vector3 dir = (b - a).normalized;                               // along the wall
            Vector3 n = Vector3.Cross(Vector3.up, dir);                      // toward the tile centre
            // The normal is flipped if it points away from the tile origin, so n always faces the
            // origin.
            if (Vector3.Dot(n, -(a + b) / 2f) < 0) n = -n;
            // face is the wall's surface on that side, half the wall thickness out from its centre
            // line.
            Vector3 face = (a + b) / 2f + n * (wall.Thickness / 2f);
            float len = Vector3.Distance(a, b), cy = ctx.H;
            float ry = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg - 90f;
            MeshBuilder gap = ctx.Mesh(GapKey), glow = ctx.Mesh("off_redglow");
            // There are at least two windows, each taking 2.02 m (a 1.9 m pane and a 0.12 m
            // mullion). Example: len 9 gives floor(7.8 / 2.02) = 3 windows, a span of 3 × 1.9 + 4
            // × 0.12 = 6.18 m, and s0 of -3.09.
            int windows = Mathf.Max(2, Mathf.FloorToInt((len - 1.2f) / 2.02f));
            float span = windows * 1.9f + (windows + 1) * 0.12f, s0 = -span / 2f, sill = cy * 0.72f;
            // Maps a position along the wall s, an offset out d and a height y to world space,
            // centred on the wall's midpoint.
            System.Func<float, float, float, Vector3> bnr = (s, d, y) => face + dir * s + n * d + Vector3.up * y;
            // windows + 1 mullions, each centred in its 0.12 m gap.
            for (int i = 0; i <= windows; i++)
                gap.SolidBox(bnr(s0 + i * 2.02f + 0.06f, 0.05f, cy / 2f), new Vector3(0.12f, cy, 0.100f), ry, 1.0f, true, true);   // mullions
            // Rails at the floor, at the sill (0.72 of the ceiling height) and at the top. The
            // sill rail is the thinner 0.10 m one.
            foreach (float y in new[] { 0.06f, sill, cy - 0.06f })
                gap.SolidBox(bnr(0f, 0.052f, y), new Vector3(span, y == sill ? 0.10f : 0.12f, 0.096f), ry, 1.0f, true, true);     // rails
            for (int i = 0; i < windows; i++) {
                // Pane centre: past the first mullion, one pitch per window, then half a pane.
                float cx = s0 + 0.12f + i * 2.02f + 0.95f;
                Vector3 gLo = bnr(cx - 0.95f, 0.008f, 0f), gHi = bnr(cx + 0.95f, 0.008f, 0f);
                glow.Quad(gLo, gLo + Vector3.up * cy, gHi + Vector3.up * cy, gHi, n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);   // glowing pane
                GameObject anc = ctx.Child("LightAnchor_S_win" + i + "_redwin", bnr(cx, 0.05f, cy / 2f));
                // Each anchor faces out along n and is scaled to the pane, 1.9 m wide and 0.3 m
                // shorter than the ceiling.
                anc.transform.localRotation = Quaternion.LookRotation(n); anc.transform.localScale = new Vector3(1.9f, cy - 0.3f, 1f);
            }
            // Two hum sources, a quarter of the span either side of the middle, 0.4 m out and 1.8
            // m up, with indices 0 and 1.
            RedWindowHum.Build(ctx, bnr(-span * 0.25f, 0.4f, 1.8f), 0);
            RedWindowHum.Build(ctx, bnr(span * 0.25f, 0.4f, 1.8f), 1);
            // Looks for a perimeter face lying within 0.3 m of the wall line whose OutV agrees
            // with n. If one is found, its full length is claimed.
            WallFace chosen = plan.Faces.Find(f => f.Perimeter && WallPlan.NearLine(f.A, a, b, 0.3f) && Vector2.Dot(f.OutV, new Vector2(n.x, n.z)) > 0.3f);
            if (chosen != null) plan.ClaimWall(chosen, 0f, chosen.Len, 0f, cy);
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(face.x + n.x * 0.6f, face.z + n.z * 0.6f, 1.2f, 1.2f), Cell.Blocked);  // no furniture right in front of the wall
            ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(face.x, face.z, 2.5f, 2.5f));                                // no panels in front of the windows
            // The set centre is 0.8 m from the tile origin toward the wall.
            Vector3 dv = n * -1f * 0.8f; Vector2 bd = new Vector2(dv.x, dv.z);
            float bdy = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;       // boardroom set, kept clear around it
            FurniturePiece bdg = OfficeMore.BoardroomSet(ctx); FurnitureFactory.PlaceFixed(ctx, bdg, bd, bdy, 0, true);
            // A 9.5 m square around the set is blocked, so other furniture stays clear of it.
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(bd.x, bd.y, 9.5f, 9.5f), Cell.Blocked);
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: red window wall, {windows} windows over {len:0.0} m.");
        }
    }
}
