/*
 * Builds six kinds of procedural office furniture as FurniturePiece instances. Each builder
 * creates a named piece, adds box, rod, lathe, cylinder or leaf-blade parts with a material key,
 * and registers collision boxes. Some builders also add a scrap spot before returning the piece.
 * Random sizes, counts and angles come from ctx, and Cubicle and MeetingTable reuse
 * OfficePieces.Desk and Chair through Merge with an offset and yaw.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Photocopier, cubicle, potted plant, coat rack, stacked chairs,
    // meeting table.
    internal static class OfficeExtras
    {
        public static FurniturePiece Photocopier(TileBuildContext ctx)
        {
            // The feet are a 2×2 grid of short rods at x ±0.3 and z ±0.25, each spanning 0.03
            // along x with radius 0.03.
            FurniturePiece p = new FurniturePiece("photocopier");
            // Feet.
            foreach (float sx in new[] { -0.3f, 0.3f })
                foreach (float sz in new[] { -0.25f, 0.25f })
                    p.Rod("furn_rubber", new Vector3(sx - 0.015f, 0.03f, sz), new Vector3(sx + 0.015f, 0.03f, sz), 0.03f, 8, true);
            // Body.
            p.BevelBox("furn_plastic", new Vector3(0f, 0.47f, 0f), new Vector3(0.7f, 0.86f, 0.62f), 0.02f);
            // Front — three paper drawers.
            for (int i = 0; i < 3; i++)
            {
                // Drawer centres fall at 0.16, 0.36 and 0.56. Each drawer is 0.17 tall, which
                // leaves a 0.03 gap between fronts.
                float y = 0.16f + i * 0.2f;
                // The drawer front is centred at z 0.318 with depth 0.016, so it stands just proud
                // of the body's front face at z 0.31.
                p.BevelBox("furn_plastic", new Vector3(0f, y, 0.318f), new Vector3(0.64f, 0.17f, 0.016f), 0.006f);
                // The handle sits 0.05 above its drawer's centre and slightly further forward than
                // the drawer face.
                p.BevelBox("furn_rubber", new Vector3(0f, y + 0.05f, 0.33f), new Vector3(0.18f, 0.03f, 0.012f), 0.004f);
            }
            // Top surface with the glass plate and lid.
            p.BevelBox("furn_plastic", new Vector3(0f, 0.92f, -0.02f), new Vector3(0.66f, 0.05f, 0.56f), 0.012f);
            // The lid block spans y 0.945 to 1.035, so the glass plate centred at 1.036 lies on
            // its top face.
            p.BevelBox("furn_plastic", new Vector3(-0.08f, 0.99f, -0.05f), new Vector3(0.46f, 0.09f, 0.42f), 0.02f);
            // The button loop that follows lays out a 3×3 grid. i%3 steps x by 0.022, and i/3
            // steps y by 0.006 and z by 0.022; that slope of about 0.27 matches the 15° tilt the
            // buttons are given.
            p.BevelBox("furn_rubber", new Vector3(-0.08f, 1.036f, -0.03f), new Vector3(0.36f, 0.004f, 0.28f), 0.001f);
            // Control panel buttons.
            for (int i = 0; i < 9; i++)
                p.BevelBox("furn_plastic", new Vector3(0.24f + (i % 3) * 0.022f, 0.952f + (i / 3) * 0.006f, 0.27f + (i / 3) * 0.022f), new Vector3(0.016f, 0.006f, 0.016f), 0.002f, Quaternion.Euler(15f, 0f, 0f));
            // Side ventilation slots.
            for (int i = 0; i < 6; i++)
                p.BevelBox("furn_rubber", new Vector3(0.351f, 0.55f + i * 0.03f, -0.1f), new Vector3(0.002f, 0.012f, 0.25f), 0.0005f);
            // Output tray and a print-out sheet.
            p.BevelBox("furn_rubber", new Vector3(0.18f, 0.93f, 0.29f), new Vector3(0.26f, 0.03f, 0.1f), 0.006f, Quaternion.Euler(15f, 0f, 0f));
            // The sheet is nudged 0.02 up and 0.005 forward from the tray and shares its 15° tilt,
            // so it lies on the tray.
            p.BevelBox("furn_screen", new Vector3(0.12f, 0.95f, 0.295f), new Vector3(0.08f, 0.004f, 0.05f), 0.008f, Quaternion.Euler(15f, 0f, 0f));
            // Side platform — the useless leaf extension.
            p.BevelBox("furn_plastic", new Vector3(-0.42f, 0.72f, 0f), new Vector3(0.16f, 0.02f, 0.4f), 0.005f, Quaternion.Euler(0f, 0f, 12f));

            // The collider spans y 0 to 0.96 over the body's footprint. It leaves out the tilted
            // side leaf at x -0.42.
            p.Collide(new Vector3(0f, 0.48f, 0f), new Vector3(0.7f, 0.96f, 0.62f));
            p.AddSpot(new Vector3(-0.15f, 0.95f, 0f), ScrapKind.Small);
            return p;
        }

        // A cubicle divider panel unit with a desk inside — the nine-to-five
        // booth, roof missing.
        public static FurniturePiece Cubicle(TileBuildContext ctx)
        {
            // The back panel sits at z -0.845 and the side panels at x ±0.92, while the +z side is
            // left open as the entrance.
            FurniturePiece p = new FurniturePiece("cubicle");
            // Back panel.
            float backZ = -0.845f;
            // The panel is 1.35 tall and centred at 0.715, so it spans y 0.04 to 1.39; the metal
            // cap at 1.40 covers its top edge.
            p.BevelBox("furn_cubicle", new Vector3(0f, 0.715f, backZ), new Vector3(1.9f, 1.35f, 0.06f), 0.01f);
            // The cap is 0.01 wider and 0.012 deeper than the panel, so it overhangs both faces.
            p.BevelBox("furn_metal", new Vector3(0f, 1.40f, backZ), new Vector3(1.91f, 0.02f, 0.072f), 0.008f);
            // Side panels.
            foreach (float sx in new[] { -0.92f, 0.92f })
            {
                // Each side panel runs 1.75 deep, centred on z 0, so its rear end reaches the back
                // panel at z -0.875.
                p.BevelBox("furn_cubicle", new Vector3(sx, 0.715f, 0f), new Vector3(0.06f, 1.35f, 1.75f), 0.01f);
                p.BevelBox("furn_metal", new Vector3(sx, 1.40f, 0f), new Vector3(0.072f, 0.02f, 1.76f), 0.008f);
                // Panel support foot.
                p.BevelBox("furn_metal", new Vector3(sx, 0.02f, 0.725f), new Vector3(0.08f, 0.04f, 0.30f), 0.008f);
                // The collider is 1.43 tall around centre 0.715, so it runs from the floor up to
                // the top of the metal cap.
                p.Collide(new Vector3(sx, 0.715f, 0f), new Vector3(0.06f, 1.43f, 1.75f));
            }
            p.Collide(new Vector3(0f, 0.715f, backZ), new Vector3(1.9f, 1.43f, 0.06f));

            // The desk inside, against the back panel.
            float deskZ = -0.455f;
            // The desk is placed toward the back panel, and its width of 1.72 fits between the
            // side panels' inner faces at x ±0.89.
            p.Merge(OfficePieces.Desk(ctx, width: 1.72f, depth: 0.70f, drawers: true), new Vector3(0f, 0f, deskZ));
            // The chair pulled up, a paper pinned to the back panel.
            p.Merge(OfficePieces.Chair(ctx), new Vector3(ctx.Range(-0.25f, 0.25f), 0f, deskZ + ctx.Range(0.7f, 0.85f)), 180f + ctx.Range(-30f, 30f));
            // backZ + 0.03 is the back panel's front face. The extra 0.003 covers half the paper's
            // 0.004 thickness plus a small gap, so the sheet hangs just in front of the panel.
            p.BevelBox("furn_paper", new Vector3(ctx.Range(0.2f, 0.6f), 1.08f, backZ + 0.03f + 0.003f), new Vector3(0.21f, 0.29f, 0.004f), 0.008f);
            p.BevelBox("furn_plastic", new Vector3(0f, 1.20f, backZ + 0.03f + 0.004f), new Vector3(0.012f, 0.012f, 0.006f), 0.008f); // Thumb tack.
            return p;
        }

        // A ficus — a tall plastic pot, a trunk with a forked split, and a
        // head of dead leaf blades.
        public static FurniturePiece PottedPlant(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("plant");
            // Read as radius-then-height pairs, the profile widens from 0.14 at the base to 0.20
            // at height 0.40, then turns in to 0.185 for the lip.
            p.Lathe("furn_plastic", Vector3.zero, new[] { new Vector2(0.14f, 0f), new Vector2(0.15f, 0.015f), new Vector2(0.162f, 0.20f), new Vector2(0.168f, 0.205f), new Vector2(0.170f, 0.34f), new Vector2(0.195f, 0.35f), new Vector2(0.200f, 0.40f), new Vector2(0.185f, 0.41f) }, 22, 0.014f); // Pot, with a rolled lip.
            // The soil is a shallow cone at y 0.37. It runs from radius 0.18, inside the pot wall,
            // to almost zero, peaking 0.025 higher.
            p.Lathe("furn_cardboard", new Vector3(0f, 0.37f, 0f), new[] { new Vector2(0.18f, 0f), new Vector2(0.10f, 0.018f), new Vector2(0.001f, 0.025f) }, 16); // Soil.
            // h is the main trunk's height; any second trunk scales from it.
            float h = ctx.Range(0.9f, 1.4f);
            // Trunk, optionally with a second, shorter one beside it.
            int forks = ctx.Chance(0.5f) ? 2 : 1;
            for (int f = 0; f < forks; f++)
            {
                // The second trunk is 60–80% of h, so with h = 1.2 it stands between 0.72 and
                // 0.96.
                float th = h * (f == 0 ? 1f : ctx.Range(0.6f, 0.8f));
                // The trunks root at y 0.38, in the soil, with fixed offsets that keep two trunks
                // apart.
                Vector3 root = new Vector3(f == 0 ? 0.02f : -0.05f, 0.38f, f == 0 ? 0.01f : 0.04f);
                Vector3 top = root + new Vector3(ctx.Range(-0.06f, 0.06f), th, ctx.Range(-0.06f, 0.06f));
                p.Rod("furn_wood", root, top, 0.022f, 7);
                // The nodes sit at 25%, 50% and 75% along the trunk. They are 0.012-long rods of
                // radius 0.026, slightly thicker than the 0.022 trunk, so they show as rings.
                for (int i = 1; i <= 3; i++) // Bark nodes in line.
                    p.Rod("furn_wood", Vector3.Lerp(root, top, i * 0.25f) - Vector3.up * 0.006f, Vector3.Lerp(root, top, i * 0.25f) + Vector3.up * 0.006f, 0.026f, 7);
                // The head of blades at the top of the trunk.
                int blades = ctx.RangeInt(9, 13);
                for (int i = 0; i < blades; i++)
                {
                    // Blades are spread evenly with ±14° jitter; for example, 12 blades start 30°
                    // apart.
                    float yawB = i * (360f / blades) + ctx.Range(-14f, 14f);
                    Vector3 d = Quaternion.Euler(0f, yawB, 0f) * Vector3.forward;
                    // Each blade starts 0.01 out from the trunk top along its own direction.
                    p.LeafBlade("furn_plant_dead", top + d * 0.01f, d, ctx.Range(0.32f, 0.46f), ctx.Range(0.045f, 0.070f), ctx.Range(0.08f, 0.2f), ctx.Range(0.2f, 0.36f), ctx.Range(-25f, 25f));
                }
            }
            // Only the pot collides, as a box 0.40 wide and 0.42 tall; the trunks and leaves have
            // no collider.
            p.Collide(new Vector3(0f, 0.21f, 0f), new Vector3(0.40f, 0.42f, 0.40f));
            return p;
        }

        // A floor coat rack — a wood column, four arms with a small hook.
        public static FurniturePiece CoatRack(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("coat_rack");
            for (int i = 0; i < 4; i++)
            {
                Quaternion rot = Quaternion.Euler(0f, i * 90f + 45f, 0f);
                // The roots slope from the column at y 0.12 to the floor 0.26 out. They are turned
                // 45° from the arms.
                p.Rod("furn_wood", new Vector3(0f, 0.12f, 0f), rot * new Vector3(0f, 0.02f, 0.26f), 0.020f, 8); // Roots.
            }
            // The column runs from y 0.02 to 1.74, and the collar continues it to 1.80.
            p.Rod("furn_wood", new Vector3(0f, 0.02f, 0f), new Vector3(0f, 1.74f, 0f), 0.025f, 8);
            // A collar and four arms near the top.
            p.Rod("furn_wood", new Vector3(0f, 1.74f, 0f), new Vector3(0f, 1.80f, 0f), 0.035f, 8);
            for (int i = 0; i < 4; i++)
            {
                Quaternion rot = Quaternion.Euler(0f, i * 90f, 0f);
                // Each arm rises from the column at y 1.60 to a point 0.13 out at y 1.66.
                p.Rod("furn_metal", new Vector3(0f, 1.60f, 0f), rot * new Vector3(0f, 0f, 0.13f) + Vector3.up * 1.66f, 0.010f, 8);
                // The hook carries on 0.02 further out and 0.06 higher, ending at y 1.72.
                p.Rod("furn_metal", rot * new Vector3(0f, 0f, 0.13f) + Vector3.up * 1.66f, rot * new Vector3(0f, 0f, 0.15f) + Vector3.up * 1.72f, 0.010f, 8); // Hooked up.
            }
            // The coat hangs at z 0.13, below the arm built with rotation 0, which points along
            // +z.
            if (ctx.Chance(0.4f))
                p.BevelBox("furn_fabric_warm", new Vector3(0f, 1.25f, 0.13f), new Vector3(0.42f, 0.75f, 0.08f), 0.03f, Quaternion.Euler(4f, 0f, 0f)); // Single hanging coat.
            // Only the column collides, as a 0.12-square box from the floor to 1.74.
            p.Collide(new Vector3(0f, 0.87f, 0f), new Vector3(0.12f, 1.74f, 0.12f));
            return p;
        }

        // Several plastic meeting chairs in a stacked pile.
        public static FurniturePiece StackedChairs(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("stacked_chairs");
            int n = ctx.RangeInt(3, 6);
            for (int i = 0; i < n; i++)
            {
                // Each chair sits 0.09 above the one below it. Its back also steps 0.004 further
                // back per chair, so the stacked backs do not share a plane.
                float lift = i * 0.09f;
                p.BevelBox("furn_plastic", new Vector3(0f, 0.45f + lift, 0f), new Vector3(0.46f, 0.03f, 0.42f), 0.012f); // Seat.
                p.BevelBox("furn_plastic", new Vector3(0f, 0.44f + lift, 0.215f), new Vector3(0.46f, 0.04f, 0.03f), 0.014f); // Nest of the stacked chair's underside.
                // Back panel, rising.
                p.BevelBox("furn_plastic", new Vector3(0f, 0.72f + lift, -0.21f - i * 0.004f), new Vector3(0.44f, 0.40f, 0.025f), 0.012f, Quaternion.Euler(-8f, 0f, 0f));
                p.BevelBox("furn_rubber", new Vector3(0f, 0.86f + lift, -0.21f - i * 0.004f), new Vector3(0.14f, 0.03f, 0.03f), 0.008f, Quaternion.Euler(-8f, 0f, 0f));
                // Two metal legs each, slightly splayed.
                foreach (float sx in new[] { -0.215f, 0.215f })
                {
                    // The legs splay 6% outward in x and reach 0.02 further in z. The bottom
                    // chair's legs end on the floor, while the upper chairs' legs end 0.09 above
                    // their own lift.
                    p.Rod("furn_metal", new Vector3(sx, 0.44f + lift, 0.19f), new Vector3(sx * 1.06f, lift + (i == 0 ? 0f : 0.09f), 0.21f), 0.011f, 6);
                    p.Rod("furn_metal", new Vector3(sx, 0.44f + lift, -0.19f), new Vector3(sx * 1.06f, lift + (i == 0 ? 0f : 0.09f), -0.21f), 0.011f, 6);
                }
            }
            p.CollideBounds();
            return p;
        }

        // A round meeting table with a few chairs set around it.
        public static FurniturePiece MeetingTable(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("meeting_table");
            // The top has radius 0.58, and the rubber rim built after it wraps it from radius 0.59
            // to 0.60 over heights 0.72 to 0.76.
            p.Cylinder("furn_wood", new Vector3(0f, 0.725f, 0f), 0.58f, 0.035f, 28, true, true);
            // Rubber rim.
            p.Lathe("furn_rubber", new Vector3(0f, 0.72f, 0f), new[] { new Vector2(0.59f, 0f), new Vector2(0.60f, 0.01f), new Vector2(0.60f, 0.03f), new Vector2(0.59f, 0.04f) }, 28);
            // Stem, flaring out under the table top.
            p.Lathe("furn_metal", new Vector3(0f, 0.03f, 0f), new[] { new Vector2(0.09f, 0f), new Vector2(0.06f, 0.06f), new Vector2(0.05f, 0.1f), new Vector2(0.05f, 0.6f), new Vector2(0.07f, 0.63f), new Vector2(0.20f, 0.66f), new Vector2(0.20f, 0.69f) }, 14);
            // Four base feet.
            for (int i = 0; i < 4; i++)
            {
                Quaternion rot = Quaternion.Euler(0f, i * 90f, 0f);
                // Each foot's position and box share the same rotation, so each 0.36-long foot
                // runs from the centre outward in its own direction.
                p.BevelBox("furn_metal", rot * new Vector3(0f, 0.025f, 0.18f), new Vector3(0.06f, 0.05f, 0.36f), 0.01f, rot);
            }
            int chairs = ctx.RangeInt(2, 5);
            for (int i = 0; i < chairs; i++)
            {
                FurniturePiece chair = OfficePieces.Chair(ctx);
                // Chairs are spaced evenly with ±10° jitter; for example, 4 chairs sit near 0°,
                // 90°, 180° and 270°.
                float yaw = i * 360f / chairs + ctx.Range(-10f, 10f);
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                // Each chair is placed 0.95 from the centre along -z turned by yaw, and is given
                // that same yaw.
                p.Merge(chair, rot * new Vector3(0f, 0f, -0.95f), yaw);
            }
            // The collider is 1.2 square, matching the rim's outer diameter, and stands 0.76 tall.
            p.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(1.2f, 0.76f, 1.2f));
            p.AddSpot(new Vector3(0.15f, 0.77f, 0.1f), ScrapKind.Tabletop);
            return p;
        }
    }
}
