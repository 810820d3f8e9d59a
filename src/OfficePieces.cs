/*
 * Builds office furniture as FurniturePiece objects, each assembled from material-keyed primitive
 * calls (Top, Rod, Lathe, BentRod, SoftBox, Box) in piece-local metres with y up, plus separate
 * collision boxes. Every random choice is drawn from the TileBuildContext (Pick, Chance, Range,
 * RangeInt), so a piece's variation follows the order of those draws. Composite pieces reuse
 * others: DeskUnit and Cubicle build a Desk and merge it in, and DeskUnit may also merge a Chair.
 * Desk hands its computer props to RetroComputer when that reports Available, and otherwise models
 * its own monitor, keyboard and mouse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Office furniture pieces: desks, office chair, cubicle, filing cabinet, water cooler,
    /// whiteboard, wastebasket and loose paper litter, sized to a human build (desk top 0.74 m).
    /// </summary>
    internal static class OfficePieces
    {
        /// <summary>
        /// Desk top height in metres. Desk derives its panels from it, hanging them below top -
        /// 0.03 (the tabletop's thickness), and places props on it.
        /// </summary>
        public const float DeskTop = 0.74f;

        // ===== Desk =================================================================

        /// <summary>Desk with a drawer pedestal, keyboard and optional monitor.</summary>
        public static FurniturePiece Desk(TileBuildContext ctx, float w, float d, bool monitor)
        {
            var p = new FurniturePiece("desk");
            float top = DeskTop;
            // Pedestal depth, 6 cm shallower than the desk; for example d = 0.7 gives 0.64.
            float depth = d - 0.06f;
            // Top with a rubber edge underneath.
            p.Top("furn_wood", new Vector3(0f, top - 0.015f, 0f), new Vector3(w - 0.006f, 0.03f, d - 0.006f), 0.004f);
            // The rubber slab is full w × d and 1 mm lower, while the wood is 6 mm smaller each
            // way, so the rubber shows as a thin edge band.
            p.Top("furn_rubber", new Vector3(0f, top - 0.015f - 0.001f, 0f), new Vector3(w, 0.028f, d), 0.006f);
            // Cable grommet on the back edge.
            p.Cylinder("furn_rubber", new Vector3(-w / 2f + 0.12f, top, -d / 2f + 0.08f), 0.03f, 0.002f);
            // Side leg panel on the left.
            p.Top("furn_wood", new Vector3(-w / 2f + 0.035f, (top - 0.03f) / 2f, 0f), new Vector3(0.03f, top - 0.03f, d - 0.04f), 0.006f);
            // Rubber foot under the leg panel, 12 mm tall and centred at 6 mm so it rests on the
            // floor.
            p.Top("furn_rubber", new Vector3(-w / 2f + 0.035f, 0.006f, 0f), new Vector3(0.036f, 0.012f, d - 0.06f), 0.004f);

            // Drawer pedestal on the right with three drawers.
            float pedW = 0.4f;
            // Pedestal centre is half of pedW plus 2 cm in from the right edge, for example 0.48
            // for w = 1.4. The literal 0.2 stands for half of pedW here and in sideW, so those
            // values must change together.
            float pedX = w / 2f - 0.2f - 0.02f;
            // Front face of the pedestal carcass, which is centred at z = -0.01 with the pedestal
            // depth; drawer fronts are placed relative to it.
            float pedZ = -0.01f + depth / 2f;
            float sideX = -w / 2f + 0.05f;
            // Modesty panel spans from 5 cm inside the left edge to the pedestal's left side; for
            // w = 1.4, sideX = -0.65 and pedX - 0.2 = 0.28, so sideW = 0.93.
            float sideW = pedX - 0.2f - sideX;
            p.Top("furn_wood", new Vector3((sideX + sideW / 2f), top - 0.03f - 0.2f, -d / 2f + 0.08f),
                  new Vector3(sideW + 0.01f, 0.4f, 0.018f), 0.004f);                       // modesty back panel
            // Carcass runs from the plinth top at 0.07 to the underside of the tabletop at top -
            // 0.03, so it is 0.64 tall.
            p.Top("furn_wood", new Vector3(pedX, (0.07f + top - 0.03f) / 2f, -0.01f), new Vector3(pedW, top - 0.03f - 0.07f, depth), 0.006f);
            // The plinth is flush with the carcass at the back and recessed 3 cm at the front
            // (front edge depth/2 - 0.04 against depth/2 - 0.01).
            p.Top("furn_rubber", new Vector3(pedX, 0.035f, -0.025f), new Vector3(pedW - 0.03f, 0.07f, depth - 0.03f), 0.004f); // plinth
            // Height available for the drawer stack, 0.64 with the default DeskTop.
            float zTop = top - 0.03f - 0.07f;
            float runner = 0.012f;
            // One half-height file drawer and two quarter-height drawers, each 4 mm short. With
            // zTop 0.64 these are 0.31, 0.153 and 0.153, and with 8 mm gaps the stack ends at
            // 0.708, just under the carcass top at 0.71.
            var heights = new float[] { (zTop - runner) * 0.5f - 0.004f, (zTop - runner) * 0.25f - 0.004f,
                                        (zTop - runner) * 0.25f - 0.004f };
            // Running bottom of the next drawer, starting 6 mm above the plinth.
            float zc = 0.076f;
            foreach (float hd in heights)
            {
                float zz = zc + hd / 2f;
                // The 2 cm drawer front is centred 11 mm ahead of the carcass face, so its outer
                // face is at pedZ + 0.021, where the handle is placed.
                p.Top("furn_wood", new Vector3(pedX, zz, pedZ + 0.011f), new Vector3(pedW - 0.02f, hd, 0.02f), 0.004f);
                // Each handle sits 3.5 cm below its drawer's top edge.
                Kit.BarHandle(p, "furn_metal", new Vector3(pedX, zz + hd * 0.5f - 0.035f, pedZ + 0.021f), 0.12f, false, 0.022f, 0.006f);
                // Step past this drawer and an 8 mm gap.
                zc += hd + 0.008f;
            }
            // A single collider box covers the desk from floor to top; props placed above the top
            // get no collider from this call.
            p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(w, top, d));

            // When RetroComputer reports Available its calls replace the built-in monitor and
            // keyboard. The x argument to OnDesk is measured from the left edge past half the
            // tower's width, so it follows the desk width.
            if (RetroComputer.Available)
            {
                if (monitor)
                    RetroComputer.OnDesk(ctx, p, top, d, -0.05f, true, -w / 2f + 0.0475f + RetroComputer.TowerSize.x / 2f + 0.04f);
                else
                    RetroComputer.KeyboardAndMouse(p, new Vector3(-0.05f, top, d / 2f - RetroComputer.KeyboardSize.z / 2f - 0.04f),
                                                   ctx.Range(-4f, 4f), ctx.Range(-12f, 12f));
            }
            else
            {
                // Optional fat-bezel consumer monitor on the rear edge (used when the
                // retro-computer content isn't loaded).
                if (monitor)
                {
                    // Monitor stands 12% of the depth toward the back; for d = 0.7 that is z =
                    // -0.084. The user side is +z, where the keyboard goes.
                    float backZ = -d * 0.12f;
                    p.Top("furn_plastic", new Vector3(0f, top + 0.015f, backZ), new Vector3(0.24f, 0.03f, 0.2f), 0.008f);
                    p.Rod("furn_plastic", new Vector3(0f, top + 0.03f, backZ), new Vector3(0f, top + 0.06f, backZ), 0.05f, 10);
                    // Three stacked boxes shrink toward the back to form a deep tapered shell; the
                    // largest one's front face is at backZ + 0.17.
                    p.Top("furn_plastic", new Vector3(0f, top + 0.06f + 0.185f, backZ + 0.1f), new Vector3(0.38f, 0.33f, 0.14f), 0.02f);
                    p.Top("furn_plastic", new Vector3(0f, top + 0.06f + 0.175f, backZ - 0.02f), new Vector3(0.34f, 0.29f, 0.12f), 0.03f);
                    p.Top("furn_plastic", new Vector3(0f, top + 0.06f + 0.165f, backZ - 0.13f), new Vector3(0.24f, 0.21f, 0.12f), 0.03f);
                    // Five vent slats at 4 cm spacing (x from -0.08 to 0.08) lie on top of the
                    // rearmost box.
                    for (int i = 0; i < 5; i++)
                        p.Top("furn_rubber", new Vector3(-0.08f + i * 0.04f, top + 0.331f, backZ - 0.13f), new Vector3(0.02f, 0.002f, 0.08f), 0.001f);
                    // Bezel, screen and small button are layered a few millimetres apart on the
                    // shell's front face, each a little further forward.
                    p.Top("furn_rubber", new Vector3(0f, top + 0.255f, backZ + 0.171f), new Vector3(0.31f, 0.25f, 0.004f), 0.002f);
                    p.Top("furn_screen", new Vector3(0f, top + 0.255f, backZ + 0.173f), new Vector3(0.28f, 0.22f, 0.006f), 0.003f);
                    p.Top("furn_rubber", new Vector3(0.14f, top + 0.09f, backZ + 0.172f), new Vector3(0.03f, 0.012f, 0.008f), 0.002f);
                }
                // Keyboard & mouse at the front.
                p.Top("furn_plastic", new Vector3(0f, top + 0.012f, d * 0.3f), new Vector3(0.44f, 0.024f, 0.15f), 0.006f);
                // Five key rows at 22 mm pitch; the last row, nearest the user, is 0.20 wide and
                // shifted 2 cm left instead of 0.39 wide.
                for (int i = 0; i < 5; i++)
                    p.Top("furn_plastic", new Vector3(i == 4 ? -0.02f : 0f, top + 0.029f, d * 0.3f - 0.045f + i * 0.022f),
                          new Vector3(i == 4 ? 0.20f : 0.39f, 0.008f, 0.017f), 0.002f);
                p.Top("furn_rubber", new Vector3(0f, top + 0.024f, d * 0.3f - 0.003f), new Vector3(0.405f, 0.004f, 0.118f), 0.0015f);
                // Mouse sits 30 cm to the right of the keyboard's centre.
                p.Top("furn_plastic", new Vector3(0.30f, top + 0.016f, d * 0.3f), new Vector3(0.06f, 0.032f, 0.10f), 0.012f);
            }

            // Desk debris.
            if (ctx.Chance(0.5f))
                p.Top("furn_paper", new Vector3(-w * 0.28f, top + 0.003f, -d * 0.15f), new Vector3(0.21f, 0.004f, 0.29f), 0.008f,
                      Quaternion.Euler(0f, ctx.Range(-15f, 15f), 0f));
            // 40% chance of a mug: a lathe profile widening from 3.4 to 4.2 cm radius over 10 cm,
            // plus a short rod handle on its +x side.
            if (ctx.Chance(0.4f))
            {
                p.Lathe("furn_plastic", new Vector3(-w * 0.38f, top, d * 0.25f),
                        new[] { new Vector2(0.034f, 0f), new Vector2(0.040f, 0.008f), new Vector2(0.042f, 0.100f) }, 12, 0.005f);
                p.Rod("furn_plastic", new Vector3(-w * 0.38f + 0.04f, top + 0.03f, d * 0.25f),
                      new Vector3(-w * 0.38f + 0.065f, top + 0.06f, d * 0.25f), 0.01f, 8);
            }

            // Registers a ScrapKind.Tabletop spot on the desk top, 20 cm in from the left edge.
            p.AddSpot(new Vector3(-w / 2f + 0.20f, top, -d * 0.2f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Draws width, depth, monitor (80%) and chair (55%) in that order; the monitor Chance runs
        /// before Desk's own draws because it is an argument.
        /// </summary>
        public static FurniturePiece DeskUnit(TileBuildContext ctx)
        {
            float w = ctx.Pick(new[] { 1.2f, 1.4f, 1.6f });
            float d = ctx.Pick(new[] { 0.6f, 0.7f, 0.75f });
            var p = Desk(ctx, w, d, ctx.Chance(0.8f));
            if (ctx.Chance(0.55f))
            {
                var chair = Chair(ctx);
                // The chair's backrest is at local -z, so the sitter faces +z. Placing it d/2 +
                // 0.45 in front of the desk with 180 passed to Merge turns it to face the desk.
                p.Merge(chair, new Vector3(0f, 0f, d / 2f + 0.45f), 180f);
            }
            return p;
        }

        // ===== Chair =================================================================

        /// <summary>
        /// Office chair: five-spoke castor base, gas lift, seat with cushion, reclined
        /// backrest and armrests. A non-null <paramref name="tilt"/> rotates the whole
        /// chair (a fallen chair) and replaces the collider with simple bounds.
        /// </summary>
        public static FurniturePiece Chair(TileBuildContext ctx, Quaternion? tilt = null)
        {
            var p = new FurniturePiece(tilt.HasValue ? "fallen_chair" : "chair");
            // With no tilt, t is identity and the chair stands upright.
            Quaternion t = tilt ?? Quaternion.identity;

            // All geometry is authored upright in chair-local space and passed through
            // `t`; when `tilt` is null t==identity and the chair stands upright.
            void Slab(string key, Vector3 c, Vector3 s, float round, Quaternion r) => p.Top(key, t * c, s, round, t * r);
            void Soft(string key, Vector3 c, Vector3 s, float round, Quaternion r) => p.SoftBox(key, t * c, s, round, t * r);
            // These helpers route positions and rotations through t. BentRod calls are not
            // wrapped, so they multiply each point by t themselves; any new geometry must do the
            // same or it will not tilt with the chair.
            void Tube(string key, Vector3 a, Vector3 b, float rad, int seg = 10) => p.Rod(key, t * a, t * b, rad, seg);

            // Hub of the castor base.
            Tube("furn_plastic", new Vector3(0f, 0.065f, 0f), new Vector3(0f, 0.115f, 0f), 0.05f, 14);

            // Five-spoke castor base.
            for (int i = 0; i < 5; i++)
            {
                // Spokes sit at 36 + 72i degrees, so one points straight back along -z under the
                // backrest and none points straight forward.
                Quaternion ry = Quaternion.Euler(0f, i * 72f + 36f, 0f);
                Vector3 outD = ry * Vector3.forward;
                Vector3 side = ry * Vector3.right;
                // Each spoke bends down from the hub edge at 10 cm height, through 20 cm out at
                // 8.5 cm, to the tip 30 cm out at 7 cm.
                Vector3 tip = outD * 0.30f + Vector3.up * 0.07f;      // spoke tip
                p.BentRod("furn_plastic", new[] { t * (outD * 0.03f + Vector3.up * 0.10f), t * (outD * 0.2f + Vector3.up * 0.085f), t * tip },
                          0.019f, 0.06f, false, 10);
                // Castor stem, fork and twin wheels.
                Tube("furn_metal", tip, tip - Vector3.up * 0.022f, 0.008f, 8);
                // Wheel axle is 4.2 cm below the tip and trails 1.2 cm outward.
                Vector3 hub = tip + Vector3.down * 0.042f + outD * 0.012f;
                Soft("furn_plastic", tip + Vector3.down * 0.03f + outD * 0.006f, new Vector3(0.026f, 0.034f, 0.050f), 0.010f, ry);
                // Two wheels of 2.7 cm radius sit 8 to 24 mm either side of the fork; their bottom
                // is at 0.07 - 0.042 - 0.027 = 0.001, just on the floor.
                foreach (float wheel in new[] { -1f, 1f })
                    Tube("furn_rubber", hub + side * (wheel * 0.008f), hub + side * (wheel * 0.024f), 0.027f, 14);
            }

            // Gas lift column and seat mechanism.
            Tube("furn_plastic", new Vector3(0f, 0.10f, 0f), new Vector3(0f, 0.22f, 0f), 0.032f, 14);
            // The metal column starts at 0.20, inside the plastic sleeve that ends at 0.22.
            Tube("furn_metal", new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.37f, 0f), 0.022f, 14);
            Slab("furn_metal", new Vector3(0f, 0.372f, 0.01f), new Vector3(0.18f, 0.03f, 0.22f), 0.008f, Quaternion.identity);
            // Height lever.
            p.BentRod("furn_plastic", new[] { t * new Vector3(0.08f, 0.37f, 0.08f), t * new Vector3(0.17f, 0.37f, 0.09f),
                                              t * new Vector3(0.2f, 0.355f, 0.1f) }, 0.007f, 0.02f, false, 8);

            // Seat shell and cushion.
            Slab("furn_plastic", new Vector3(0f, 0.4f, 0f), new Vector3(0.44f, 0.028f, 0.42f), 0.012f, Quaternion.identity);
            Soft("home_sofa_charcoal", new Vector3(0f, 0.452f, 0.005f), new Vector3(0.5f, 0.085f, 0.47f), 0.038f, Quaternion.identity);

            // Backrest support, shell and cushion.
            p.BentRod("furn_plastic", new[] { t * new Vector3(0f, 0.39f, -0.1f), t * new Vector3(0f, 0.39f, -0.27f),
                                              t * new Vector3(0f, 0.62f, -0.3f) }, 0.022f, 0.08f, false, 10);
            // A -8 degree rotation about x tips the backrest's top toward -z, reclining it.
            Quaternion back = Quaternion.Euler(-8f, 0f, 0f);
            Slab("furn_plastic", new Vector3(0f, 0.79f, -0.285f), new Vector3(0.46f, 0.5f, 0.024f), 0.012f, back);
            Soft("home_sofa_charcoal", new Vector3(0f, 0.79f, -0.25f), new Vector3(0.45f, 0.48f, 0.065f), 0.028f, back);

            // Armrests: bent support with a rubber pad on top.
            foreach (float arm in new[] { -1f, 1f })
            {
                // Armrests at x = ±0.265, just outside the cushion's half-width of 0.25.
                float x = arm * 0.265f;
                p.BentRod("furn_plastic", new[] { t * new Vector3(arm * 0.17f, 0.395f, -0.05f), t * new Vector3(x, 0.395f, -0.05f),
                                                  t * new Vector3(x, 0.61f, -0.05f) }, 0.016f, 0.05f, false, 10);
                Soft("furn_rubber", new Vector3(x, 0.632f, -0.03f), new Vector3(0.07f, 0.035f, 0.25f), 0.015f, Quaternion.identity);
            }

            // A tilted chair gets bounds that follow the rotated geometry. An upright chair gets
            // two boxes: the base and seat from the floor to 0.49, and the backrest slab.
            if (tilt.HasValue)
                p.CollideBounds();   // collider follows the tilted chair
            else
            {
                p.Collide(new Vector3(0f, 0.245f, 0f), new Vector3(0.50f, 0.49f, 0.48f), 0f);
                p.Collide(new Vector3(0f, 0.78f, -0.235f), new Vector3(0.46f, 0.50f, 0.06f), 0f);
            }
            return p;
        }

        // ===== Cubicle panel ========================================================

        /// <summary>
        /// Cubicle: upholstered panels with a metal top cap, rubber base strip and metal
        /// posts. A back panel and two end panels 1.5 m tall surround a desk.
        /// </summary>
        public static FurniturePiece Cubicle(TileBuildContext ctx)
        {
            var p = new FurniturePiece("cubicle");
            // Builds one panel from centre and size. It runs along x when s.x > s.z and along z
            // otherwise (equal sizes count as z), with fabric between a 7 cm rubber base strip and
            // a 3 cm metal cap, and optional end posts inset 2.5 cm.
            void Panel(Vector3 c, Vector3 s, bool postA, bool postB)
            {
                bool alongX = s.x > s.z;
                Vector3 Size(float along, float hgt, float th) => alongX
                    ? new Vector3(along, hgt, th) : new Vector3(th, hgt, along);
                Vector3 n = alongX ? Vector3.right : Vector3.forward;
                float along0 = alongX ? s.x : s.z;
                // For the 1.5 m panels centred at 0.77 this gives a base at 0.02 and a top at
                // 1.52.
                float baseY = c.y - s.y / 2f;
                float topY = c.y + s.y / 2f;
                // Fabric fills the span between the base strip and the cap, 1.40 m for these
                // panels.
                p.Box("home_sofa_slate", new Vector3(c.x, (baseY + 0.07f + topY - 0.03f) / 2f, c.z),
                      Size(along0, topY - 0.03f - baseY - 0.07f, 0.048f));
                p.BevelBox("furn_metal", new Vector3(c.x, topY - 0.015f, c.z), Size(along0 + 0.004f, 0.03f, 0.068f), 0.002f);
                p.BevelBox("furn_rubber", new Vector3(c.x, baseY + 0.035f, c.z), Size(along0, 0.07f, 0.056f), 0.002f);
                // postA goes at the negative end of the panel's length, postB at the positive end.
                if (postA) p.BevelBox("furn_metal", new Vector3(c.x, (baseY + topY - 0.03f) / 2f, c.z) - n * (along0 / 2f - 0.025f),
                                      Size(0.05f, topY - baseY - 0.03f, 0.066f), 0.002f);
                if (postB) p.BevelBox("furn_metal", new Vector3(c.x, (baseY + topY - 0.03f) / 2f, c.z) + n * (along0 / 2f - 0.025f),
                                      Size(0.05f, topY - baseY - 0.03f, 0.066f), 0.002f);
            }
            // Back + two end panels, 1.5 m tall, with metal posts at the back corners.
            var back = new Vector3(0f, 0.77f, -0.77f);
            // End panels at x = ±0.87 are 6 cm thick, so their inner faces at ±0.84 meet the 1.68
            // m back panel's ends. Their 1.04 m length spans z from -0.80 to 0.24, overlapping the
            // back panel's depth.
            var leftEnd = new Vector3(-0.87f, 0.77f, -0.28f);
            var rightEnd = new Vector3(0.87f, 0.77f, -0.28f);
            var backSize = new Vector3(1.68f, 1.50f, 0.06f);
            var endSize = new Vector3(0.06f, 1.50f, 1.04f);
            Panel(back, backSize, false, false);
            // postB puts each end panel's post at its open front end; the back corners get the
            // separate posts below.
            Panel(leftEnd, endSize, false, true);
            Panel(rightEnd, endSize, false, true);
            foreach (float sx in new[] { -1f, 1f })
                p.BevelBox("furn_metal", new Vector3(sx * 0.87f, 0.755f, -0.77f), new Vector3(0.068f, 1.49f, 0.068f), 0.002f);
            // A floor foot under each end panel, centred 40 cm forward of the panel's middle and
            // 20 cm long.
            foreach (var ep in new[] { leftEnd, rightEnd })
                p.Box("furn_metal", new Vector3(ep.x, 0.012f, ep.z + 0.40f), new Vector3(0.09f, 0.024f, 0.20f));
            // Colliders match the three panel boxes exactly.
            p.Collide(back, backSize);
            p.Collide(leftEnd, endSize);
            p.Collide(rightEnd, endSize);

            // Desk against the back panel.
            p.Merge(Desk(ctx, 1.400f, 0.6f, true), new Vector3(0f, 0f, -0.41f), 0f);
            // The 0.6 m deep desk at z = -0.41 has its back edge at -0.71, 3 cm clear of the back
            // panel's front face at -0.74. Its 1.4 m width leaves 14 cm each side inside the end
            // panels. The desk draws its own random values from ctx.
            return p;
        }

        // ===== Filing cabinet =======================================================

        public static FurniturePiece FilingCabinet(TileBuildContext ctx)
        {
            // Picks two, three or four drawers.
            return FilingCabinet(ctx, ctx.Pick(new[] { 2, 3, 4 }));
        }

        /// <summary>Filing cabinet with the given number of drawers.</summary>
        public static FurniturePiece FilingCabinet(TileBuildContext ctx, int drawers)
        {
            var p = new FurniturePiece("filing_cabinet");
            // Height is 0.33 per drawer plus 4 cm; three drawers give 1.03 m.
            float h = drawers * 0.33f + 0.04f;
            p.Top("furn_metal", new Vector3(0f, (0.05f + h) / 2f, 0f), new Vector3(0.46f, h - 0.05f, 0.6f), 0.014f);
            p.Top("furn_metal", new Vector3(0f, h - 0.008f, -0.005f), new Vector3(0.466f, 0.016f, 0.602f), 0.006f); // top seam
            p.Top("furn_rubber", new Vector3(0f, 0.025f, -0.010f), new Vector3(0.42f, 0.05f, 0.54f), 0.004f);      // plinth
            // Drawer pitch shares the space between the plinth top (0.05) and 3 cm below the top.
            // For three drawers this is (1.03 - 0.08) / 3 ≈ 0.317. The division and loop assume
            // drawers is at least 1.
            float dh = (h - 0.05f - 0.03f) / drawers;
            for (int i = 0; i < drawers; i++)
            {
                // Drawers start 1 cm above the plinth; the last one's slot ends at 0.06 + 3 × dh ≈
                // 1.01 for three drawers.
                float yc = 0.06f + dh * i + dh / 2f;
                p.Top("furn_metal", new Vector3(0f, yc, 0.308f), new Vector3(0.43f, dh - 0.012f, 0.018f), 0.006f);
                // Handle plate and bar sit 18% of the pitch above the drawer centre, and the label
                // holder and card at 34%.
                p.Top("furn_rubber", new Vector3(0f, yc + dh * 0.18f, 0.315f), new Vector3(0.17f, 0.045f, 0.006f), 0.003f);
                Kit.BarHandle(p, "furn_metal", new Vector3(0f, yc + dh * 0.18f, 0.317f), 0.15f, false, 0.012f, 0.007f);
                p.Top("furn_metal", new Vector3(0f, yc + dh * 0.34f, 0.318f), new Vector3(0.095f, 0.045f, 0.006f), 0.003f);
                p.Top("furn_paper", new Vector3(0f, yc + dh * 0.34f, 0.321f), new Vector3(0.08f, 0.032f, 0.002f), 0.001f);
            }
            p.Rod("furn_metal", new Vector3(0.17f, h - 0.05f, 0.30f), new Vector3(0.17f, h - 0.05f, 0.315f), 0.012f);   // top lock bar
            // A single box covers the full cabinet height.
            p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(0.46f, h, 0.6f));
            return p;
        }

        // ===== Water cooler ========================================================

        public static FurniturePiece WaterCooler(TileBuildContext ctx)
        {
            var p = new FurniturePiece("water_cooler");
            // Cabinet body runs from 0.04 to 0.90 on a rubber base.
            p.Top("furn_plastic", new Vector3(0f, 0.47f, 0f), new Vector3(0.34f, 0.86f, 0.36f), 0.035f);
            p.Top("furn_rubber", new Vector3(0f, 0.02f, 0f), new Vector3(0.30f, 0.04f, 0.32f), 0.006f);
            // Front panel with bezel, drip tray and taps.
            p.Top("furn_rubber", new Vector3(0f, 0.68f, 0.17f), new Vector3(0.24f, 0.20f, 0.03f), 0.012f);
            p.Top("furn_plastic", new Vector3(0f, 0.59f, 0.19f), new Vector3(0.22f, 0.024f, 0.08f), 0.008f);
            p.Top("furn_rubber", new Vector3(0f, 0.603f, 0.19f), new Vector3(0.18f, 0.004f, 0.06f), 0.001f);
            // Taps at x = ±0.06; the left handle uses the blue plastic key and the right one the
            // red cloth key.
            foreach (float sx in new[] { -0.06f, 0.06f })
            {
                p.Rod("furn_metal", new Vector3(sx, 0.71f, 0.17f), new Vector3(sx, 0.71f, 0.215f), 0.014f);   // tap body
                p.Rod(sx < 0 ? "furn_plastic_blue" : "furn_cloth_red",
                      new Vector3(sx, 0.725f, 0.21f), new Vector3(sx, 0.665f, 0.21f), 0.011f, 10);             // tap handle
            }
            // Collar at the cabinet top that the bottle profile sits on.
            p.Lathe("furn_plastic", new Vector3(0f, 0.90f, 0f),
                    new[] { new Vector2(0.11f, 0f), new Vector2(0.09f, 0.03f), new Vector2(0.06f, 0.06f) }, 16, 0f);
            // Bottle profile rises from a 3 cm neck to a 13.5 cm body, with two ribs where the
            // radius dips to 12.8 cm at 0.25 and 0.33, and closes near zero radius at 0.45.
            p.Lathe("furn_plastic_clear", new Vector3(0f, 0.9f, 0f),
                    new[] { new Vector2(0.03f, 0f), new Vector2(0.03f, 0.08f), new Vector2(0.12f, 0.14f), new Vector2(0.135f, 0.18f),
                            new Vector2(0.135f, 0.24f), new Vector2(0.128f, 0.25f), new Vector2(0.135f, 0.26f), new Vector2(0.135f, 0.32f),
                            new Vector2(0.128f, 0.33f), new Vector2(0.135f, 0.34f), new Vector2(0.135f, 0.40f), new Vector2(0.12f, 0.44f),
                            new Vector2(0.001f, 0.45f) }, 16, 0f);    // clear ribbed bottle
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.34f, 0.9f, 0.36f));
            // A second box for the bottle spans 0.90 to 1.38, on top of the cabinet's box.
            p.Collide(new Vector3(0f, 1.14f, 0f), new Vector3(0.27f, 0.48f, 0.27f));
            return p;
        }

        // ===== Whiteboard ===========================================================

        public static FurniturePiece Whiteboard(TileBuildContext ctx)
        {
            var p = new FurniturePiece("whiteboard");
            float w = ctx.Pick(new[] { 1.2f, 1.5f, 1.8f });
            // Board surface.
            p.Top("home_trim", new Vector3(0f, 0.5f, 0.012f), new Vector3(w, 0.90f, 0.014f), 0.004f);
            // The frame runs 12 mm outside the board's side edges.
            float halfW = w / 2f + 0.012f;
            // Aluminium frame around the board.
            p.BentRod("furn_metal", new[] { new Vector3(-halfW, 0.038f, 0.02f), new Vector3(-halfW, 0.962f, 0.02f),
                                            new Vector3(halfW, 0.962f, 0.02f), new Vector3(halfW, 0.038f, 0.02f) }, 0.016f, 0.03f, true, 10);
            // Corner connectors.
            foreach (float sx in new[] { -halfW, halfW })
                foreach (float y in new[] { 0.038f, 0.962f })
                    p.SoftBox("furn_plastic", new Vector3(sx, y, 0.022f), new Vector3(0.050f, 0.05f, 0.036f), 0.012f);
            // Marker tray along the bottom edge with its brackets.
            p.Top("furn_metal", new Vector3(0f, 0.035f, 0.05f), new Vector3(w * 0.45f, 0.018f, 0.06f), 0.005f);
            // Lip along the tray's front edge; the tray is 45% of the board width, with brackets
            // at ±20%.
            p.Top("furn_metal", new Vector3(0f, 0.048f, 0.078f), new Vector3(w * 0.45f, 0.012f, 0.006f), 0.002f);
            foreach (float sx in new[] { -w * 0.2f, w * 0.2f })
                p.Top("furn_metal", new Vector3(sx, 0.03f, 0.035f), new Vector3(0.02f, 0.04f, 0.04f), 0.004f);
            // Eraser and marker lying in the tray.
            p.Rod("furn_rubber", new Vector3(-0.10f, 0.055f, 0.055f), new Vector3(0.02f, 0.055f, 0.055f), 0.009f, 10);
            p.Rod("furn_plastic", new Vector3(0.05f, 0.055f, 0.06f), new Vector3(0.17f, 0.055f, 0.06f), 0.009f, 10);
            // Collider is 6 cm wider than the board so it covers the frame.
            p.Collide(new Vector3(0f, 0.50f, 0.02f), new Vector3(w + 0.06f, 0.96f, 0.04f));
            return p;
        }

        // ===== Wastebasket & paper litter ==========================================

        /// <summary>Round plastic wastebin with paper inside.</summary>
        public static FurniturePiece Wastebasket(TileBuildContext ctx)
        {
            var p = new FurniturePiece("wastebasket");
            // Tapered bin body and rim lip.
            p.Lathe("furn_plastic", Vector3.zero,
                    new[] { new Vector2(0.11f, 0f), new Vector2(0.120f, 0.010f), new Vector2(0.148f, 0.300f) }, 16, 0.005f);
            // Rim lip sits on the body's top edge at 0.30, slightly wider than the body's 0.148
            // top radius.
            p.Lathe("furn_plastic", new Vector3(0f, 0.30f, 0f),
                    new[] { new Vector2(0.150f, 0f), new Vector2(0.156f, 0.012f), new Vector2(0.154f, 0.025f) }, 18, 0.006f);
            // A wad of discarded paper in the middle.
            p.Cylinder("furn_paper", new Vector3(0f, 0.17f, 0f), 0.13f, 0.010f);
            // 60% chance of an extra tilted paper lump on top of the wad.
            if (ctx.Chance(0.6f))
                p.Top("furn_paper", new Vector3(0.030f, 0.200f, 0.020f), new Vector3(0.08f, 0.07f, 0.07f), 0.025f,
                      Quaternion.Euler(20f, 40f, 10f));
            // Box collider of the bin's full width and 0.32 height.
            p.Collide(new Vector3(0f, 0.16f, 0f), new Vector3(0.28f, 0.32f, 0.28f));
            return p;
        }

        /// <summary>Loose paper sheets scattered over a 3x3 grid of cells.</summary>
        public static FurniturePiece PaperLitter(TileBuildContext ctx)
        {
            var p = new FurniturePiece("paper_litter");
            // Choose distinct cell indices to avoid overlapping sheets.
            var cells = new List<int>();
            for (int i = 0; i < 9; i++) cells.Add(i); // 3x3 grid
            // Shuffle.
            for (int i = cells.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle of the nine cell indices using ctx.RangeInt, so the first
                // entries of cells are distinct cells.
                int j = ctx.RangeInt(0, i + 1);
                int tmp = cells[i]; cells[i] = cells[j]; cells[j] = tmp;
            }
            // Sheets take the first count entries, so count must not exceed the 9 cells.
            int count = ctx.RangeInt(3, 7);
            for (int k = 0; k < count; k++)
            {
                int cell = cells[k];
                // Cell index to grid offsets -1..1; for example cell 5 gives cx = 1 and cz = 0, so
                // the sheet centre is near (0.26, 0).
                int cx = cell % 3 - 1;
                int cz = cell / 3 - 1;
                // Slight jitter around the cell centre.
                float x = cx * 0.26f + ctx.Range(-0.04f, 0.04f);
                float z = cz * 0.26f + ctx.Range(-0.04f, 0.04f);
                // Slight vertical offset per sheet so they don't z-fight.
                float yOff = 0.006f + k * 0.005f;
                // Each sheet gets a random yaw over the full circle and up to 2 degrees of tilt on
                // the other two axes.
                p.Top("furn_paper", new Vector3(x, yOff, z), new Vector3(0.21f, 0.004f, 0.29f), 0.008f,
                      Quaternion.Euler(ctx.Range(-2f, 2f), ctx.Range(0f, 360f), ctx.Range(-2f, 2f)));
            }
            return p;
        }
    }
}
