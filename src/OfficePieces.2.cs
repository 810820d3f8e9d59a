/*
 * Builds office furniture as FurniturePiece meshes from bevel boxes, rods, cylinders and lathed
 * profiles, each part tagged with a material key. Each builder makes a new piece and adds parts in
 * piece-local coordinates, standing on y = 0 and mostly centered on the origin in X and Z. Most
 * builders then add box colliders (PaperLitter adds none) and return the piece. Random choices
 * come from the TileBuildContext through Pick, Chance, Range and RangeInt. DeskUnit and Cubicle
 * reuse Desk through Merge, and DeskUnit may also merge in a Chair, whose optional tilt rotates
 * every part about the origin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // ==================================================================
    // WORLD-SPACE FURNITURE KIT (everything reusable)
    // Pieces are built centered at the origin, like Unity primitives:
    // the caller places one with a position anywhere in the tile.
    // ==================================================================

    internal static class OfficePieces
    {
        /// <summary>
        /// Height of the desktop's upper face above the floor. Desk stacks its monitor, keyboard,
        /// mug, paper and scrap spot from this value, and its collider reaches exactly this height.
        /// </summary>
        public const float DeskTop = 0.74f;

        // ---- office desk (beveled top with rubber edge, side panel,
        // modesty panel, box drawer pedestal, optional monitor) ----
        public static FurniturePiece Desk(TileBuildContext ctx, float w, float d, bool monitor)
        {
            var p = new FurniturePiece("desk");
            float top = DeskTop;
            // wide beveled top + thin rubber top-edge trim
            p.BevelBox("furn_wood", new Vector3(0f, top - 0.02f, 0f), new Vector3(w - 0.006f, 0.036f, d - 0.006f), 0.004f);
            p.BevelBox("furn_rubber", new Vector3(0f, top - 0.022f, 0f), new Vector3(w, 0.028f, d), 0.005f);
            // round cable grommet on the top, then the left side panel
            p.Cylinder("furn_rubber", new Vector3(-w / 2f + 0.12f, top, -d / 2f + 0.08f), 0.03f, 0.002f, sides: 10, top: true, bottom: false);
            p.BevelBox("furn_wood", new Vector3(-w / 2f + 0.03f, 0.35f, 0f), new Vector3(0.035f, 0.7f, d - 0.06f), 0.006f);
            // back modesty panel
            p.BevelBox("furn_wood", new Vector3(0f, 0.46f, -d / 2f + 0.06f), new Vector3(w - 0.1f, 0.44f, 0.02f), 0.004f);

            // right pedestal: drawer box + drawer stack with pulls
            float pedW = 0.4f, pedX = w / 2f - pedW / 2f - 0.02f;
            p.BevelBox("furn_wood", new Vector3(pedX, 0.36f, -0.01f), new Vector3(pedW, 0.68f, d - 0.08f), 0.006f);
            // This is the +Z face of the pedestal box, which is centered at z = -0.01 with depth d
            // - 0.08. For d = 0.7, frontZ = -0.01 + 0.31 = 0.30. Drawer fronts, pulls and the kick
            // strip are all offset from it.
            float frontZ = -0.01f + (d - 0.08f) / 2f;
            p.BevelBox("furn_rubber", new Vector3(pedX, 0.03f, frontZ - 0.02f), new Vector3(pedW - 0.02f, 0.06f, 0.01f), 0.003f);
            // Drawer centers are 0.21 apart and each drawer is 0.195 tall, which leaves 0.015
            // gaps. The top drawer ends at about 0.6775, under the pedestal top at 0.70.
            float[] drawers = { 0.16f, 0.37f, 0.58f };
            for (int i = 0; i < drawers.Length; i++)
            {
                p.BevelBox("furn_wood", new Vector3(pedX, drawers[i], frontZ + 0.01f), new Vector3(pedW - 0.03f, 0.195f, 0.02f), 0.004f);
                Kit.BarHandle(p, "furn_metal", new Vector3(pedX, drawers[i] + 0.04f, frontZ + 0.02f), 0.12f, horizontal: false, radius: 0.022f, thickness: 0.006f);
            }

            // One box runs from the floor to the desktop over the full w by d footprint. The
            // monitor, keyboard and desk items added after it get no collider of their own in this
            // method.
            p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(w, top, d));

            if (monitor)
            {
                // A negative offset puts the monitor behind the desk's center, toward the modesty
                // panel at -Z. For d = 0.7, mz = -0.084. The bezel and screen sit at mz + 0.17, so
                // the screen faces +Z, toward the keyboard.
                float mz = -d * 0.12f;
                // riser stand arm
                p.BevelBox("furn_plastic", new Vector3(0f, top + 0.015f, mz), new Vector3(0.24f, 0.03f, 0.2f), 0.008f);
                p.Rod("furn_plastic", new Vector3(0f, top + 0.03f, mz), new Vector3(0f, top + 0.06f, mz), 0.05f, sides: 10);
                // CRT: fat body with screen curving back into the case, glass panel
                p.BevelBox("furn_plastic", new Vector3(0f, top + 0.245f, mz + 0.1f), new Vector3(0.38f, 0.33f, 0.14f), 0.02f);
                p.BevelBox("furn_plastic", new Vector3(0f, top + 0.235f, mz - 0.02f), new Vector3(0.34f, 0.29f, 0.12f), 0.03f);
                p.BevelBox("furn_plastic", new Vector3(0f, top + 0.225f, mz - 0.13f), new Vector3(0.24f, 0.21f, 0.12f), 0.03f);
                // vent slits, bezel, screen and power button
                for (int k = 0; k < 5; k++)
                    p.BevelBox("furn_rubber", new Vector3(-0.08f + k * 0.04f, top + 0.331f, mz - 0.13f), new Vector3(0.02f, 0.002f, 0.08f), 0.001f);
                // The bezel, screen and button are pushed slightly further out in Z, one after
                // another (0.171, 0.173, 0.172 past mz). This keeps each part in front of the body
                // box rather than in its plane.
                p.BevelBox("furn_rubber", new Vector3(0f, top + 0.255f, mz + 0.171f), new Vector3(0.31f, 0.25f, 0.004f), 0.002f);
                p.BevelBox("furn_screen", new Vector3(0f, top + 0.255f, mz + 0.173f), new Vector3(0.28f, 0.22f, 0.006f), 0.003f);
                p.BevelBox("furn_rubber", new Vector3(0.14f, top + 0.09f, mz + 0.172f), new Vector3(0.03f, 0.012f, 0.008f), 0.002f);
            }

            // keyboard: low slab with trim and a key field
            float kz = d * 0.3f;
            // The keyboard is centered at 0.3·d toward +Z, the same side the chair is merged on in
            // DeskUnit. For d = 0.7 that is z = 0.21.
            p.BevelBox("furn_plastic", new Vector3(0f, top + 0.012f, kz), new Vector3(0.44f, 0.024f, 0.15f), 0.006f);
            // Five key rows are spaced 0.022 apart in Z, from kz - 0.045 to kz + 0.043. Row k = 4
            // is the shortest (0.2 wide) and is shifted 0.02 toward -X.
            for (int k = 0; k < 5; k++)
                p.BevelBox("furn_plastic", new Vector3(k == 4 ? -0.02f : 0f, top + 0.029f, kz - 0.045f + k * 0.022f), new Vector3(k == 4 ? 0.2f : 0.39f, 0.008f, 0.017f), 0.002f);
            p.BevelBox("furn_rubber", new Vector3(0f, top + 0.024f, kz - 0.003f), new Vector3(0.405f, 0.004f, 0.118f), 0.0015f);
            p.BevelBox("furn_plastic", new Vector3(0.3f, top + 0.016f, kz), new Vector3(0.06f, 0.032f, 0.1f), 0.012f); // mouse

            // loose paper half the time, a mug sometimes
            if (ctx.Chance(0.5f))
                p.BevelBox("furn_paper", new Vector3(-w * 0.28f, top + 0.003f, -d * 0.15f), new Vector3(0.21f, 0.004f, 0.29f), 0.008f,
                    Quaternion.Euler(0f, ctx.Range(-15f, 15f), 0f));
            // These are independent Chance draws, so a desk can get the paper, the mug, both or
            // neither.
            if (ctx.Chance(0.4f))
            {
                p.Lathe("furn_plastic", new Vector3(-w * 0.38f, top, d * 0.25f), new[] { new Vector2(0.034f, 0f), new Vector2(0.04f, 0.008f), new Vector2(0.042f, 0.1f) }, sides: 12, bevel: 0.005f);
                p.Rod("furn_plastic", new Vector3(-w * 0.38f + 0.04f * 1f, top + 0.03f, d * 0.25f), new Vector3(-w * 0.38f + 0.065f, top + 0.06f, d * 0.25f), 0.01f, sides: 8);
            }
            // The scrap spot is registered at desktop height on the left, front part of the top,
            // clear of the pedestal on the right.
            p.AddSpot(new Vector3(-w * 0.25f, top, d * 0.2f), ScrapKind.Tabletop);
            return p;
        }

        // desk with random width/depth and monitor, plus a chair some of
        // the time
        public static FurniturePiece DeskUnit(TileBuildContext ctx)
        {
            // The width, depth, monitor and chair draws are made in this order on the same ctx,
            // followed by whatever draws Desk and Chair make. Reordering them changes which values
            // each choice receives.
            float w = ctx.Pick(1.2f, 1.4f, 1.6f);
            float d = ctx.Pick(0.6f, 0.7f, 0.75f);
            bool monitor = ctx.Chance(0.8f);
            var piece = Desk(ctx, w, d, monitor);
            if (ctx.Chance(0.55f))
            {
                // chair on the keyboard side (+Z), turned to face the desk
                var chair = Chair(ctx);
                // The chair's origin sits 0.45 beyond the desk's +Z edge; for d = 0.7 that is z =
                // 0.8. The 180 turn swings Chair's front edge roll, built at +Z, back toward the
                // desk.
                piece.Merge(chair, new Vector3(0f, 0f, d / 2f + 0.45f), 180f);
            }
            return piece;
        }

        // roller chair with swivel base and hydraulic column; optional tilt
        // (fallen on its side) via a rotation about the origin
        public static FurniturePiece Chair(TileBuildContext ctx, Quaternion? tilt = null)
        {
            var p = new FurniturePiece(tilt.HasValue ? "fallen_chair" : "chair");
            // When tilt is null, t is the identity, so the B and R helpers below build an upright
            // chair unchanged.
            Quaternion t = tilt ?? Quaternion.identity;
            // helpers that place parts under the tilt
            void B(string key, Vector3 m, Vector3 s, float bevel, Quaternion r)
            { p.BevelBox(key, t * m, s, bevel, t * r); }
            // R rotates both rod endpoints by the tilt. The rod's direction comes only from its
            // endpoints, so it needs no separate rotation the way B does.
            void R(string key, Vector3 a, Vector3 n, float rad)
            { p.Rod(key, t * a, t * n, rad); }
            // swivel base: 5 legs each with twin rubber wheels, caster fork + stem
            for (int i = 0; i < 5; i++)
            {
                // Five legs at 72 degree steps close the full circle. Each leg box is centered
                // 0.16 out with length 0.3 and dips 4 degrees; its caster sits at 0.31 out.
                Quaternion q = Quaternion.Euler(0f, i * 72f, 0f);
                Vector3 dir = q * Vector3.forward;
                B("furn_metal", dir * 0.16f + Vector3.up * 0.065f, new Vector3(0.045f, 0.035f, 0.3f), 0.012f, q * Quaternion.Euler(-4f, 0f, 0f));
                Vector3 foot = dir * 0.31f + Vector3.up * 0.03f;
                Vector3 side = q * Vector3.right;
                // Each caster gets two short horizontal rods of radius 0.03, one on each side of
                // the fork, offset 0.012 to 0.03 along the leg's sideways axis. They read as a
                // pair of thin wheels.
                for (int w = -1; w <= 1; w += 2)
                    R("furn_rubber", foot + side * (w * 0.012f), foot + side * (w * 0.03f), 0.03f); // wheel
                B("furn_plastic", foot + Vector3.up * 0.02f, new Vector3(0.024f, 0.03f, 0.05f), 0.008f, q); // fork cap
                R("furn_metal", foot + Vector3.up * 0.035f, dir * 0.3f + Vector3.up * 0.075f, 0.01f); // stem
            }
            R("furn_plastic", new Vector3(0f, 0.065f, 0f), new Vector3(0f, 0.2f, 0f), 0.034f); // column
            R("furn_metal", new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.37f, 0f), 0.024f);   // rails
            B("furn_metal", new Vector3(0f, 0.375f, 0f), new Vector3(0.16f, 0.04f, 0.2f), 0.01f, Quaternion.identity);
            R("furn_plastic", new Vector3(0.08f, 0.37f, 0.06f), new Vector3(0.2f, 0.36f, 0.08f), 0.008f); // control rod
            // seat pan + upholstered cushion + front edge roll
            B("furn_plastic", new Vector3(0f, 0.405f, 0f), new Vector3(0.42f, 0.03f, 0.4f), 0.012f, Quaternion.identity);
            B("furn_fabric", new Vector3(0f, 0.455f, -0.005f), new Vector3(0.5f, 0.07f, 0.45f), 0.032f, Quaternion.identity);
            B("furn_fabric", new Vector3(0f, 0.445f, 0.215f), new Vector3(0.5f, 0.06f, 0.06f), 0.028f, Quaternion.Euler(25f, 0f, 0f));
            // backrest: support + tilted shell, cushion and lumbar pad
            B("furn_plastic", new Vector3(0f, 0.5f, -0.25f), new Vector3(0.07f, 0.22f, 0.03f), 0.01f, Quaternion.identity);
            Quaternion back = Quaternion.Euler(-8f, 0f, 0f);
            B("furn_plastic", new Vector3(0f, 0.78f, -0.268f), new Vector3(0.47f, 0.5f, 0.025f), 0.012f, back);
            B("furn_fabric", new Vector3(0f, 0.79f, -0.235f), new Vector3(0.45f, 0.46f, 0.055f), 0.026f, back);
            B("furn_fabric", new Vector3(0f, 0.66f, -0.21f), new Vector3(0.38f, 0.12f, 0.03f), 0.015f, back);
            // armrests: bracket, support + top pad each side
            for (int side = -1; side <= 1; side += 2)
            {
                // The bracket sits at 0.88 of the armrest offset (about ±0.238), so it reaches
                // inward under the seat edge. The post and pad stay at ±0.27.
                B("furn_plastic", new Vector3(side * 0.27f * 0.88f, 0.41f, -0.05f), new Vector3(0.1f, 0.025f, 0.05f), 0.008f, Quaternion.identity);
                B("furn_plastic", new Vector3(side * 0.27f, 0.52f, -0.05f), new Vector3(0.03f, 0.2f, 0.05f), 0.01f, Quaternion.identity);
                B("furn_rubber", new Vector3(side * 0.27f, 0.635f, -0.02f), new Vector3(0.065f, 0.03f, 0.25f), 0.012f, Quaternion.identity);
            }
            // The fixed boxes in the else branch assume an upright chair. For any tilt, the
            // collider comes from CollideBounds instead, so it follows the rotated parts.
            if (tilt.HasValue)
                p.CollideBounds();
            else
            {
                // The first box covers the base and seat from the floor to 0.49. The second covers
                // the backrest, centered behind the seat.
                p.Collide(new Vector3(0f, 0.245f, 0f), new Vector3(0.5f, 0.49f, 0.48f));
                p.Collide(new Vector3(0f, 0.78f, -0.235f), new Vector3(0.46f, 0.5f, 0.06f));
            }
            return p;
        }

        // fabric cubicle: three beveled panels with steel edge trims and
        // top rails, and a desk inside
        public static FurniturePiece Cubicle(TileBuildContext ctx)
        {
            var p = new FurniturePiece("cubicle");
            // w sets both the back panel's width and the side panels' depth, so changing it
            // resizes and moves every panel together.
            float w = 1.4f, h = 1.5f;
            // The back panel spans z -0.80 to -0.74 and x ±0.84, and stands 0.02 off the floor.
            Vector3 back = new Vector3(0f, h / 2f + 0.02f, -(w / 2f + 0.07f));
            // Side panels centered at x ±0.87 with 0.06 thickness span 0.84 to 0.90. They butt
            // against the back panel's ends, and in Z they run from -0.80 (flush with the back) to
            // 0.24.
            Vector3 side0 = new Vector3(-0.87f, h / 2f + 0.02f, -w * 0.2f);
            Vector3 side1 = new Vector3(0.87f, h / 2f + 0.02f, -w * 0.2f);
            Vector3 panW = new Vector3(w + 0.28f, h, 0.06f);
            Vector3 panS = new Vector3(0.06f, h, w - 0.36f);
            p.BevelBox("furn_fabric", back, panW, 0.01f);
            p.BevelBox("furn_fabric", side0, panS, 0.01f);
            p.BevelBox("furn_fabric", side1, panS, 0.01f);
            // The same trim is applied to all three panels by iterating their center and size
            // pairs.
            foreach ((Vector3 pos, Vector3 size) in new[] { (back, panW), (side0, panS), (side1, panS) })
            {
                // The longer horizontal axis tells whether a panel runs along X (the back) or
                // along Z (the sides). The two metal end caps go at both ends of that axis.
                bool alongX = size.x > size.z;
                for (int end = -1; end <= 1; end += 2)
                {
                    p.BevelBox("furn_metal", pos + (alongX ? new Vector3(end * size.x / 2f, 0f, 0f) : new Vector3(0f, 0f, end * size.z / 2f)),
                        alongX ? new Vector3(0.025f, size.y, size.z + 0.008f) : new Vector3(size.x + 0.008f, size.y, 0.025f), 0.004f);
                }
                // This is a 0.04 tall kick rail along the bottom of each panel. For h = 1.5 its
                // center is at 0.77 - 0.73 = 0.04.
                p.BevelBox("furn_metal", pos - Vector3.up * (size.y / 2f - 0.02f), new Vector3(size.x + 0.003f, 0.04f, size.z + 0.003f), 0.004f);
            }
            // The top rails run at 1.53, just above the panel tops at 0.02 + 1.5 = 1.52.
            p.Rod("furn_metal", new Vector3(-panW.x / 2f, 1.53f, back.z), new Vector3(panW.x / 2f, 1.53f, back.z), 0.02f);
            for (int end = 0; end < 2; end++)
            {
                Vector3 sp = end == 0 ? side0 : side1;
                p.Rod("furn_metal", new Vector3(sp.x, 1.53f, sp.z - panS.z / 2f), new Vector3(sp.x, 1.53f, sp.z + panS.z / 2f), 0.02f);
                // The vertical posts stand 0.02 inside each side panel's open (+Z) end, from the
                // floor to the rail height.
                p.Rod("furn_metal", new Vector3(sp.x, 0f, sp.z + (panS.z / 2f - 0.02f)), new Vector3(sp.x, 1.53f, sp.z + (panS.z / 2f - 0.02f)), 0.018f); // legs
                p.BevelBox("furn_metal", new Vector3(sp.x, 0.012f, sp.z + 0.35f), new Vector3(0.1f, 0.024f, 0.16f), 0.006f); // skirt
            }
            // The colliders match the three panel boxes. The merged desk below brings whatever
            // colliders Desk adds.
            p.Collide(back, panW); p.Collide(side0, panS); p.Collide(side1, panS);
            // a desk inside against the back panel
            p.Merge(Desk(ctx, 1.4f, 0.6f, true), new Vector3(0f, 0f, -w * 0.2f - 0.13f), 0f);
            return p;
        }

        // 2-4 drawer steel filing cabinet; each drawer front has a label
        // slot, a pull handle and a paper tag
        public static FurniturePiece FilingCabinet(TileBuildContext ctx)
        {
            var p = new FurniturePiece("filing_cabinet");
            int drawers = ctx.Pick(2, 3, 4);
            // There are 0.33 per drawer plus 0.04 for the base. For 3 drawers, h = 1.03, and the
            // top drawer ends exactly at h.
            float h = drawers * 0.33f + 0.04f;
            p.BevelBox("furn_metal", new Vector3(0f, h / 2f, 0f), new Vector3(0.46f, h, 0.6f), 0.012f);
            p.BevelBox("furn_metal", new Vector3(0f, 0.015f, 0.01f), new Vector3(0.46f - 0.04f, 0.03f, 0.6f - 0.04f), 0.004f); // base line
            for (int i = 0; i < drawers; i++)
            {
                // Drawer i starts at 0.04 + 0.33·i. For i = 1, edgeY = 0.37 and cy = 0.535. Each
                // front is 0.015 shorter than its slot, which leaves a visible seam.
                float dh = 0.33f, edgeY = 0.04f + dh * i, cy = edgeY + dh / 2f;
                // The 0.018 thick fronts are centered 0.009 past the body's +Z face at 0.3, so
                // they sit flush on it.
                float frontZ = 0.6f / 2f + 0.009f;
                p.BevelBox("furn_metal", new Vector3(0f, cy, frontZ), new Vector3(0.43f, dh - 0.015f, 0.018f), 0.004f);
                p.BevelBox("furn_rubber", new Vector3(0f, cy + 0.06f, frontZ + 0.0095f), new Vector3(0.16f, 0.04f, 0.002f), 0.0008f); // label slot
                Kit.BarHandle(p, "furn_metal", new Vector3(0f, cy + 0.06f, frontZ + 0.009f), 0.15f, horizontal: false, radius: 0.012f, thickness: 0.007f);
                p.BevelBox("furn_paper", new Vector3(0f - 0f, cy + 0.11f, frontZ + 0.012f), new Vector3(0.08f, 0.035f, 0.004f), 0.008f);
            }
            // The lock sits near the top right and sticks out 0.015 from the body's front face.
            p.Rod("furn_metal", new Vector3(0.17f, h - 0.05f, 0.6f / 2f), new Vector3(0.17f, h - 0.05f, 0.6f / 2f + 0.015f), 0.012f); // key lock
            p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(0.46f, h, 0.6f));
            return p;
        }

        // cold-water dispenser: plastic body, tap levers, clear
        // bottle dome (plastic lathe), cup shelf
        public static FurniturePiece WaterCooler(TileBuildContext ctx)
        {
            var p = new FurniturePiece("water_cooler");
            p.BevelBox("furn_plastic", new Vector3(0f, 0.45f, 0f), new Vector3(0.34f, 0.9f, 0.36f), 0.03f);
            p.BevelBox("furn_rubber", new Vector3(0f, 0.68f, 0.17f), new Vector3(0.24f, 0.18f, 0.03f), 0.01f); // faucet bay front
            p.BevelBox("furn_rubber", new Vector3(0f, 0.585f, 0.2f), new Vector3(0.22f, 0.02f, 0.08f), 0.006f); // cup shelf
            for (int side = -1; side <= 1; side += 2)
            {
                p.Rod("furn_metal", new Vector3(side * 0.06f, 0.71f, 0.185f), new Vector3(side * 0.06f, 0.71f, 0.225f), 0.014f); // tap post
                p.Rod("furn_plastic", new Vector3(side * 0.06f, 0.71f, 0.22f), new Vector3(side * 0.06f, 0.66f, 0.22f), 0.012f); // lever rod
            }
            // bottle: thin plastic dome sealed on a round collar
            p.Lathe("furn_plastic", new Vector3(0f, 0.9f, 0f), new[] { new Vector2(0.09f, 0f), new Vector2(0.075f, 0.04f), new Vector2(0.06f, 0.06f) }, sides: 12);
            // Vector2 is read as (radius, height) above the body top at 0.9. The clear bottle
            // rises 0.45 to about 1.35 with a widest radius of 0.135. The two 0.128 dips at
            // heights 0.25 and 0.33 form grooves, and the final radius of 0.001 closes the dome to
            // a point.
            p.Lathe("furn_plastic_clear", new Vector3(0f, 0.9f, 0f), new[]
            {
                new Vector2(0.03f, 0f), new Vector2(0.03f, 0.08f), new Vector2(0.12f, 0.14f), new Vector2(0.135f, 0.18f),
                new Vector2(0.135f, 0.24f), new Vector2(0.128f, 0.25f), new Vector2(0.135f, 0.26f), new Vector2(0.135f, 0.32f),
                new Vector2(0.128f, 0.33f), new Vector2(0.135f, 0.34f), new Vector2(0.135f, 0.4f), new Vector2(0.12f, 0.44f), new Vector2(0.001f, 0.45f)
            }, sides: 16);
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.34f, 0.9f, 0.36f));
            // This box spans 0.9 to 1.38 in height and 0.27 across, which matches the bottle's
            // 0.135 radius.
            p.Collide(new Vector3(0f, 1.14f, 0f), new Vector3(0.27f, 0.48f, 0.27f));
            return p;
        }

        // meeting-room whiteboard: white panel in a steel frame with a
        // metal tray holding an eraser and a marker
        public static FurniturePiece Whiteboard(TileBuildContext ctx)
        {
            var p = new FurniturePiece("whiteboard");
            // Only the width is random. The board stays 0.9 tall and is centered at y = 0.5, so it
            // spans 0.05 to 0.95.
            float w = ctx.Pick(1.2f, 1.5f, 1.8f), hgt = 0.9f;
            // Every part lies at z ≥ 0 (the frame rails span 0 to 0.032), so the board's back sits
            // on the piece's XY plane and its face looks toward +Z.
            p.BevelBox("home_trim", new Vector3(0f, 0.5f, 0.012f), new Vector3(w, hgt, 0.012f), 0.008f);
            // top and bottom frame rails
            foreach (float rail in new[] { 0.5f - hgt / 2f - 0.015f, 0.5f + hgt / 2f + 0.015f })
                p.BevelBox("furn_metal", new Vector3(0f, rail, 0.016f), new Vector3(w + 0.06f, 0.035f, 0.032f), 0.006f);
            // The side rails' 0.0125 offset from the panel edge sets where they sit at each end of
            // the board.
            foreach (float side in new[] { -w / 2f - 0.0125f, w / 2f + 0.0125f })
                p.BevelBox("furn_metal", new Vector3(side, 0.5f, 0.016f), new Vector3(0.035f, hgt, 0.032f), 0.006f);
            // tray with pen/eraser decoration
            p.BevelBox("furn_metal", new Vector3(0f, 0.035f, 0.05f), new Vector3(w * 0.45f, 0.02f, 0.06f), 0.004f);
            p.Rod("furn_rubber", new Vector3(-0.1f, 0.055f, 0.055f), new Vector3(0.02f, 0.055f, 0.055f), 0.009f); // eraser
            p.Rod("furn_plastic", new Vector3(0.05f, 0.055f, 0.06f), new Vector3(0.17f, 0.055f, 0.06f), 0.009f); // marker
            // One slab covers the board and frame. The tray, eraser and marker sticking out
            // further in Z have no collider of their own.
            p.Collide(new Vector3(0f, 0.5f, 0.02f), new Vector3(w + 0.06f, hgt + 0.06f, 0.04f));
            return p;
        }

        // half-full bin: rolled plastic rim, base, crumpled paper ball
        public static FurniturePiece Wastebasket(TileBuildContext ctx)
        {
            var p = new FurniturePiece("wastebasket");
            // The body tapers from radius 0.11 at the floor to 0.148 at the 0.3 top, where the rim
            // lathe starts.
            p.Lathe("furn_plastic", Vector3.zero, new[] { new Vector2(0.11f, 0f), new Vector2(0.12f, 0.01f), new Vector2(0.148f, 0.3f) }, sides: 16, bevel: 0.005f);
            p.Lathe("furn_plastic", new Vector3(0f, 0.3f, 0f), new[] { new Vector2(0.15f, 0f), new Vector2(0.156f, 0.012f), new Vector2(0.154f, 0.025f) }, sides: 18, bevel: 0.006f); // rolled rim
            // The disc at 0.17 is roughly halfway up the body and shows the fill level.
            p.Cylinder("furn_paper", new Vector3(0f, 0.17f, 0f), 0.13f, 0.01f, sides: 12, top: true, bottom: false); // crumpled contents
            if (ctx.Chance(0.6f))
                p.BevelBox("furn_paper", new Vector3(0.03f, 0.2f, 0.02f), new Vector3(0.08f, 0.07f, 0.07f), 0.025f, Quaternion.Euler(20f, 40f, 10f)); // loose ball
            p.Collide(new Vector3(0f, 0.16f, 0f), new Vector3(0.28f, 0.32f, 0.28f));
            return p;
        }

        // loose paper sheets scattered over a 3x3 grid of floor cells
        public static FurniturePiece PaperLitter(TileBuildContext ctx)
        {
            var p = new FurniturePiece("paper_litter");
            // The nine cell indices map to a 3x3 grid. Shuffling them in place, walking from the
            // last slot down, leaves a permutation, so the first count entries are always distinct
            // cells.
            var cells = new List<int>();
            for (int i = 0; i < 9; i++) cells.Add(i);
            for (int i = cells.Count - 1; i > 0; i--)
            {
                int j = ctx.RangeInt(0, i + 1);
                (cells[i], cells[j]) = (cells[j], cells[i]);
            }
            // count stays at most 9 for this range, so cells[n] stays within the list.
            int count = ctx.RangeInt(3, 7);
            for (int n = 0; n < count; n++)
            {
                int cell = cells[n];
                // Cell % 3 picks the column and cell / 3 the row, each shifted to -1, 0 or 1 and
                // spaced 0.26 apart. For example, cell 5 gives x = 0.26 and z = 0, plus up to
                // ±0.04 jitter.
                float cx = (cell % 3 - 1) * 0.26f + ctx.Range(-0.04f, 0.04f);
                float cz = (cell / 3 - 1) * 0.26f + ctx.Range(-0.04f, 0.04f);
                // Each later sheet is raised another 0.005, so overlapping sheets never lie in the
                // same plane. The small X and Z tilts keep them from looking perfectly flat.
                p.BevelBox("furn_paper", new Vector3(cx, 0.006f + n * 0.005f, cz), new Vector3(0.21f, 0.004f, 0.29f), 0.008f,
                    Quaternion.Euler(ctx.Range(-2f, 2f), ctx.Range(0f, 360f), ctx.Range(-2f, 2f)));
            }
            return p;
        }
    }
}
