/*
 * Builds decorative furniture as FurniturePiece geometry, with one static builder per piece. Each
 * builder takes a TileBuildContext that supplies random sizes (Range, RangeInt) and optional
 * extras (Chance). Every builder follows the same path: record material keys through Use, create a
 * FurniturePiece with an id, stack primitives in local space, add one or more colliders and, where
 * a surface is usable, a Tabletop spot, then return the piece. RegisterMaterials adds the two keys
 * defined here, Ebony and Ivory, to MaterialLibrary. Local space has y up from a floor at 0 and
 * the front facing +z, so front details sit at z = dep/2 (on the piano, z = 0); Panel is the
 * shared helper that raises panels on those fronts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // -------------------------------------------------------------------------
    //  L0DMorePieces — a second furniture set of fancier, NON-institutional
    //  pieces: a wardrobe, a fine chest of drawers, an upright piano with its
    //  bench, a brass-bound trunk, a hat & coat stand, a rocker, a pedestal
    //  table and a china hutch.
    // -------------------------------------------------------------------------
    internal static class L0DMorePieces
    {
        /// <summary>
        /// Material keys used by the builders; only Ebony and Ivory are registered in this class,
        /// while the other three are referenced by name.
        /// </summary>
        const string Wood = "old_wood_dark";
        const string WoodLight = "old_wood";
        const string Brass = "home_brass";
        public const string Ebony = "l0d_ebony";
        public const string Ivory = "l0d_ivory";

        /// <summary>
        /// Ebony reuses the dark maple wood texture with a near-black tint and a higher smoothness;
        /// Ivory uses the furniture plastic texture with a warm yellowish tint.
        /// </summary>
        internal static void RegisterMaterials()
        {
            MaterialLibrary.Register(Ebony, GameWood.MapleDark,
                smoothness: 0.55f,
                tint: GameWood.Tint(new Color(0.09f, 0.075f, 0.065f)));
            MaterialLibrary.Register(Ivory, () => FurnitureTextureGen.Plastic,
                smoothness: 0.35f,
                tint: new Color(0.82f, 0.76f, 0.6f));
        }

        /// <summary>
        /// Adds each given key to MaterialLibrary.UsedKeys; each builder except PedestalTable calls
        /// it first with the non-wood keys it names.
        /// </summary>
        static void Use(params string[] keys)
        {
            foreach (var k in keys) MaterialLibrary.UsedKeys.Add(k);
        }

        // A raised panel (box-section frame) on a furniture front at height `centre`.
        static void Panel(FurniturePiece p, string key, Vector3 centre, float w, float h)
        {
            // The frame plate is 0.012 deep and centred 0.006 in front of centre, so it spans
            // centre to centre + 0.012. The inner plate is 0.06 smaller each way and 0.01 deep,
            // centred at +0.014 (spanning +0.009 to +0.019), so it stands 0.007 proud. For w = 0.5
            // and h = 0.4 the raised field is 0.44 by 0.34, leaving a 0.03 border.
            p.Top(key, centre + new Vector3(0, 0, 0.006f), new Vector3(w, h, 0.012f), 0.004f);
            p.Top(key, centre + new Vector3(0, 0, 0.014f), new Vector3(w - 0.06f, h - 0.06f, 0.01f), 0.006f);
        }

        // -------------------------------------------------------------------
        // Wardrobe (tall, two panelled doors, plinth, crown moulding)
        // -------------------------------------------------------------------
        public static FurniturePiece Wardrobe(TileBuildContext ctx)
        {
            Use(Brass);
            var d = new FurniturePiece("l0d_wardrobe");
            float w = ctx.Range(1.0f, 1.2f);
            float dep = ctx.Range(0.52f, 0.6f);
            float h = ctx.Range(1.85f, 2.0f);
            // Vertical stack: the plinth runs from 0 to 0.12, the carcass from 0.12 to h - 0.10
            // (height h - 0.22), and the crown from h - 0.10 to h. The plinth and crown overhang
            // the carcass by 0.03 and 0.07 in width.
            d.BevelBox(Wood, new Vector3(0, 0.06f, 0), new Vector3(w + 0.03f, 0.12f, dep + 0.03f), 0.012f); // plinth
            d.BevelBox(Wood, new Vector3(0, 0.12f + (h - 0.22f) / 2f, 0), new Vector3(w, h - 0.22f, dep), 0.01f);
            d.BevelBox(Wood, new Vector3(0, h - 0.05f, 0), new Vector3(w + 0.07f, 0.10f, dep + 0.05f), 0.014f);
            // two doors: tall upper panel in a frame, low under-panel, brass knob
            float doorH = h - 0.36f;
            // The door zone runs from 0.19 to h - 0.17 with doorY0 at its middle; for h = 1.9,
            // doorH = 1.54 and doorY0 = 0.96. Each door gets half the width less 0.05 (pw).
            float doorY0 = 0.19f + doorH / 2f;
            float pw = w / 2f - 0.05f;
            foreach (float side in new[] { -1f, 1f })
            {
                // The upper panel is centred 0.2·doorH above the middle and is half the door high;
                // the lower one is 0.3·doorH below and 0.3·doorH high. For doorH = 1.54 they sit
                // at 1.268 (0.77 high) and 0.498 (0.462 high), leaving a plain rail between 0.729
                // and 0.883.
                Panel(d, Wood, new Vector3(side * (w / 4f), doorY0 + doorH * 0.2f, dep / 2f), pw - 0.06f, doorH * 0.5f);
                Panel(d, Wood, new Vector3(side * (w / 4f), doorY0 - doorH * 0.3f, dep / 2f), pw - 0.06f, doorH * 0.3f);
                // The knobs sit 0.05 either side of centre, beside the stile where the doors meet,
                // not at each door's own centre of w/4.
                Kit.Knob(d, Brass, new Vector3(side * 0.05f, doorY0, dep / 2f + 0.012f), 0.014f, 0.026f);
            }
            // The stile stands 0.008 in front of the face and covers the join between the doors
            // over the full door height.
            d.Top(Wood, new Vector3(0, doorY0, dep / 2f + 0.008f), new Vector3(0.02f, doorH, 0.016f), 0.004f); // door stile
            // A single box collider uses the plinth footprint from floor to top; the crown's extra
            // overhang lies outside it.
            d.Collide(new Vector3(0, h / 2f, 0), new Vector3(w + 0.03f, h, dep + 0.03f), 0);
            return d;
        }

        // -------------------------------------------------------------------
        // Chest of drawers (graduated drawers, block feet, brass knobs)
        // -------------------------------------------------------------------
        public static FurniturePiece ChestOfDrawers(TileBuildContext ctx)
        {
            Use(Brass);
            var d = new FurniturePiece("l0d_chest_of_drawers");
            float w = ctx.Range(0.85f, 1.0f);
            float dep = ctx.Range(0.45f, 0.5f);
            float h = ctx.Range(0.9f, 1.02f);
            // Four block feet 0.1 tall, with centres 0.05 in from each corner of the carcass
            // footprint.
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    d.Top(Wood, new Vector3(x * (w / 2f - 0.05f), 0.05f, z * (dep / 2f - 0.05f)), new Vector3(0.08f, 0.1f, 0.08f), 0.01f);
            // The carcass fills the space between the feet (top at 0.1) and the 0.03 top slab,
            // i.e. from 0.1 to h - 0.03.
            d.BevelBox(Wood, new Vector3(0, 0.1f + (h - 0.1f - 0.03f) / 2f, 0), new Vector3(w, h - 0.1f - 0.03f, dep), 0.008f);
            d.Top(Wood, new Vector3(0, h - 0.015f, 0.01f), new Vector3(w + 0.04f, 0.03f, dep + 0.03f), 0.01f); // top
            // graduated drawers
            float[] wgt = { 0.26f, 0.24f, 0.22f, 0.18f };
            // The weights are divided by their sum (0.90), so the drawers always fill total
            // exactly, with the bottom drawer deepest.
            float sum = 0; foreach (var g in wgt) sum += g;
            // Drawers start at 0.12 and share h - 0.17. For h = 1.0, total = 0.83 and the slot
            // heights come out about 0.240, 0.221, 0.203 and 0.166, ending at 0.95, below the top
            // slab.
            float y = 0.12f, total = h - 0.1f - 0.07f;
            foreach (var g in wgt)
            {
                float dh = total * g / sum;
                // Each front is 0.02 shorter than its slot, leaving 0.01 above and below, and 0.06
                // narrower than the carcass.
                d.Top(WoodLight, new Vector3(0, y + dh / 2f, dep / 2f + 0.008f), new Vector3(w - 0.06f, dh - 0.02f, 0.016f), 0.006f);
                foreach (float side in new[] { -1f, 1f })
                    Kit.Knob(d, Brass, new Vector3(side * w * 0.25f, y + dh / 2f, dep / 2f + 0.016f), 0.013f, 0.024f);
                // y advances by the full slot height, so the next drawer starts where this slot
                // ended.
                y += dh;
            }
            d.Collide(new Vector3(0, h / 2f, 0), new Vector3(w + 0.04f, h, dep + 0.03f), 0);
            // The Tabletop spot sits on the top surface at y = h, shifted randomly up to 0.2
            // sideways.
            d.AddSpot(new Vector3(ctx.Range(-0.2f, 0.2f), h, 0), ScrapKind.Tabletop);
            return d;
        }

        // -------------------------------------------------------------------
        // Piano — an upright with a panelled front, a rosette, brass candle
        // sconces, a music desk, a keyboard (or a closed fallboard), turned
        // front legs, a pedal box with three pedals, and usually a padded
        // bench in front of it.
        // -------------------------------------------------------------------
        public static FurniturePiece Piano(TileBuildContext ctx)
        {
            // Records every non-wood key the piano may use, including those for the candles, sheet
            // music and bench cushion, whether or not those optional parts are built.
            Use(Ebony, Ivory, Brass, "furn_paper", "old_leather");
            var d = new FurniturePiece("l0d_piano");
            float w = ctx.Range(1.42f, 1.5f);
            float height = ctx.Range(1.2f, 1.3f);
            // The case spans z from -0.31 to 0, so its front face is z = 0; the panels, desk, key
            // bed, legs and bench all sit at z of 0 or more.
            float back = -0.155f, depth = 0.31f;

            // ---- plinth + case, with a ledge and a cornice on top
            d.BevelBox(Wood, new Vector3(0, 0.04f, back), new Vector3(w + 0.02f, 0.08f, depth + 0.02f), 0.01f);
            // The case runs from y 0.06 to height - 0.02, overlapping the plinth; the ledge and
            // cornice above it reach about height + 0.02.
            d.BevelBox(Wood, new Vector3(0, (height - 0.04f) / 2f + 0.04f, back), new Vector3(w, height - 0.08f, depth), 0.01f);
            d.BevelBox(Wood, new Vector3(0, height - 0.02f, back + 0.005f), new Vector3(w + 0.03f, 0.03f, depth + 0.03f), 0.008f);
            d.BevelBox(Wood, new Vector3(0, height + 0.008f, back + 0.005f), new Vector3(w + 0.05f, 0.025f, depth + 0.05f), 0.010f);
            // brass strip along the top
            d.Box(Brass, new Vector3(0, height + 0.022f, -0.27f), new Vector3(w * 0.8f, 0.004f, 0.02f));

            // ---- upper front: two raised panels and a turned rosette between them
            float y0 = 0.88f, y1 = height - 0.07f, hh = y1 - y0, yc = (y0 + y1) / 2f;
            // The upper zone runs from 0.88 to height - 0.07, above the key bed. The panels sit at
            // ±0.23·w and are each 0.36·w wide, leaving a 0.1·w strip at the middle for the
            // rosette.
            foreach (float side in new[] { -1f, 1f })
            {
                Panel(d, WoodLight, new Vector3(side * w * 0.23f, yc, 0), w * 0.36f, hh - 0.04f);
            }
            // The rosette is a 0.065-radius disc with a smaller 0.035 boss stacked in front of it.
            d.Rod(WoodLight, new Vector3(0, yc, 0), new Vector3(0, yc, 0.018f), 0.065f, 20, true);
            d.Rod(Wood, new Vector3(0, yc, 0.018f), new Vector3(0, yc, 0.03f), 0.035f, 16, true);

            // ---- brass candle sconces swinging out from both ends
            foreach (float side in new[] { -1f, 1f })
            {
                // The mount is 0.08 in from each end and 0.05 above the panel centre. The cup is
                // 0.03 further out, 0.05 higher and 0.1 forward, and the arm bends through a point
                // that dips below the mount.
                Vector3 mount = new Vector3(side * (w / 2f - 0.08f), yc + 0.05f, 0.005f);
                Vector3 cup = mount + new Vector3(side * 0.03f, 0.05f, 0.1f);
                d.Rod(Brass, mount, mount + Vector3.forward * 0.012f, 0.025f, 12, true);
                d.BentRod(Brass, new Vector3[] { mount, mount + new Vector3(side * 0.02f, -0.02f, 0.06f), cup }, 0.006f, 0.03f, false, 10);
                d.Lathe(Brass, cup, new Vector2[] { new Vector2(0.001f, 0), new Vector2(0.03f, 0.005f), new Vector2(0.022f, 0.025f), new Vector2(0.016f, 0.028f) }, 12, 0f);
                // Each sconce separately gets a candle with 70% chance, 0.03 to 0.09 tall and
                // starting 0.02 above the cup point.
                if (ctx.Chance(0.7f))
                    d.Cylinder("furn_paper", cup + Vector3.up * 0.02f, 0.011f, ctx.Range(0.03f, 0.09f), 8, true, false);   // candle
            }

            // ---- music desk: a shelf and a tilted board
            d.Top(Wood, new Vector3(0, 0.92f, 0.03f), new Vector3(w * 0.62f, 0.022f, 0.06f), 0.006f);
            // The desk board is tilted 8° about x; the sheet music uses the same -8° so that it
            // lies on the board.
            d.Top(WoodLight, new Vector3(0, 0.99f, 0.012f), new Vector3(w * 0.62f, 0.12f, 0.018f), 0.005f,
                  Quaternion.Euler(-8f, 0, 0));

            // ---- key bed: cheek blocks at the ends with a scroll on each, the bed and its front rail
            float keyZ = 0.12f;
            // The cheek blocks are centred at keyZ = 0.12 and are 0.24 deep, so the key bed
            // projects from the case front to z = 0.24; each block carries a crosswise scroll rod
            // at its front top.
            foreach (float side in new[] { -1f, 1f })
            {
                float eX = side * (w / 2f - 0.035f);
                d.BevelBox(Wood, new Vector3(eX, 0.71f, keyZ), new Vector3(0.07f, 0.13f, 0.24f), 0.01f);
                d.Rod(Wood, new Vector3(eX - 0.035f, 0.76f, 0.22f), new Vector3(eX + 0.035f, 0.76f, 0.22f), 0.03f, 12, true);
            }
            // kw = w - 0.14 is exactly the gap between the inner faces of the cheek blocks (each
            // inner face is at w/2 - 0.07).
            float kw = w - 0.14f;
            d.Top(Wood, new Vector3(0, 0.675f, keyZ), new Vector3(kw, 0.05f, 0.24f), 0.004f);
            d.Top(Wood, new Vector3(0, 0.715f, 0.232f), new Vector3(kw, 0.05f, 0.016f), 0.004f);   // key slip

            // Keys run 0.205 deep from z = 0.01, so keyMid = 0.1125 and the key fronts reach
            // 0.215, behind the key slip at 0.232.
            float keyLen = 0.205f;
            float keyMid = 0.01f + keyLen / 2f;
            // With 25% chance the fallboard is closed; only the open branch builds the keys, the
            // name board and possibly the sheet music.
            if (ctx.Chance(0.25f))
            {
                // fallboard closed over the keys, with a brass lock plate
                d.Top(Wood, new Vector3(0, 0.755f, keyMid), new Vector3(kw, 0.02f, keyLen + 0.02f), 0.006f);
                d.Box(Brass, new Vector3(0, 0.74f, 0.241f), new Vector3(0.018f, 0.022f, 0.006f));
            }
            else
            {
                // keyboard: ivory naturals, ebony sharps (none after E and B)
                const float pitch = 0.0235f;
                // Counts the whole naturals that fit. For w = 1.46, kw = 1.32 gives 56 keys (1.32
                // / 0.0235 ≈ 56.2), and wx0 = -0.658 centres the row.
                int nW = Mathf.FloorToInt(kw / pitch);
                float wx0 = -nW * pitch / 2f;
                for (int k = 0; k < nW; k++)
                    d.Box(Ivory, new Vector3(wx0 + (k + 0.5f) * pitch, 0.73f, keyMid), new Vector3(0.022f, 0.02f, keyLen));
                // Each sharp sits on the boundary between natural k and k + 1. Counting k % 7 from
                // C, boundaries 2 (E–F) and 6 (B–C) are skipped, which gives groups of two and
                // three. With 56 naturals there are 55 boundaries, 15 skipped, so 40 sharps.
                for (int k = 0; k < nW - 1; k++)
                {
                    int m = k % 7;
                    if (m == 2 || m == 6) continue;
                    // The sharp is centred at z = 0.06 and spans 0.0125 to 0.1075, the rear half
                    // of the naturals, and is raised to 0.748 above their 0.73.
                    d.Box(Ebony, new Vector3(wx0 + (k + 1) * pitch, 0.748f, keyMid - keyLen / 2f + 0.05f), new Vector3(0.013f, 0.016f, 0.095f));
                }
                d.Top(Wood, new Vector3(0, 0.8f, 0.012f), new Vector3(kw, 0.1f, 0.022f), 0.005f);   // name board behind the keys
                // Sheet music appears on 30% of open pianos, placed at random x within ±0.15 with
                // up to ±4° of roll.
                if (ctx.Chance(0.3f))
                    d.Box("furn_paper", new Vector3(ctx.Range(-0.15f, 0.15f), 1.01f, 0.026f),
                          new Vector3(0.22f, 0.28f, 0.003f), Quaternion.Euler(-8f, 0, ctx.Range(-4f, 4f)));   // sheet music on the desk
            }

            // ---- lower front panel
            Panel(d, WoodLight, new Vector3(0, 0.38f, 0), w * 0.74f, 0.52f);

            // ---- front legs: a toe block and a turned column under each cheek
            foreach (float side in new[] { -1f, 1f })
            {
                // Each toe block runs along the floor from just behind the case front to z = 0.23.
                // The turned column rises from 0.06 at z = 0.19 to about 0.66, just under the key
                // bed bottom at 0.65.
                float fx = side * (w / 2f - 0.045f);
                float legZ = 0.19f;
                d.BevelBox(Wood, new Vector3(fx, 0.03f, legZ / 2f + 0.01f), new Vector3(0.07f, 0.06f, legZ + 0.06f), 0.01f);
                d.Lathe(Wood, new Vector3(fx, 0.06f, legZ),
                        new Vector2[] { new Vector2(0.032f, 0), new Vector2(0.036f, 0.03f), new Vector2(0.024f, 0.09f), new Vector2(0.034f, 0.26f),
                                        new Vector2(0.04f, 0.38f), new Vector2(0.03f, 0.5f), new Vector2(0.034f, 0.59f), new Vector2(0.03f, 0.6f) }, 12, 0f);
            }

            // ---- pedal box and three brass pedals
            d.BevelBox(Wood, new Vector3(0, 0.1f, 0.02f), new Vector3(0.3f, 0.06f, 0.05f), 0.008f);
            // Each pedal is a bent brass rod from the pedal box at z = 0.04, going down and
            // forward to z = 0.13, at x = -0.08, 0 and 0.08.
            foreach (float px in new[] { -0.08f, 0f, 0.08f })
                d.BentRod(Brass, new Vector3[] { new Vector3(px, 0.1f, 0.04f), new Vector3(px, 0.06f, 0.1f), new Vector3(px, 0.06f, 0.13f) }, 0.009f, 0.03f, false, 10);

            // Two colliders: the case, 0.03 oversize each way, and a block for the key bed and
            // legs from the floor up to 0.77, 0.24 deep around keyZ.
            d.Collide(new Vector3(0, height / 2f, back), new Vector3(w + 0.03f, height + 0.03f, depth + 0.03f), 0);
            d.Collide(new Vector3(0, 0.38f, keyZ), new Vector3(w, 0.78f, 0.24f), 0);
            // The Tabletop spot sits on the case top, shifted up to 0.4 along its length.
            d.AddSpot(new Vector3(ctx.Range(-0.4f, 0.4f), height + 0.02f, back), ScrapKind.Tabletop);

            if (ctx.Chance(0.7f))                       // piano bench
            {
                float bw = ctx.Range(0.72f, 0.82f);
                float bd = 0.36f;
                float bh = 0.5f;
                // The bench centre sits 0.46 to 0.56 in front of the case face. With half its
                // depth at 0.18, the back edge lands at 0.28 to 0.38, leaving a 0.04 to 0.14 gap
                // to the key bed front at 0.24 before yaw.
                float bz = 0.24f + ctx.Range(0.22f, 0.32f);
                // The small random yaw q is applied to every bench part, to the leg offsets
                // through q * offset, and to the collider via CollideTurned, so the parts stay
                // aligned.
                Quaternion q = Quaternion.Euler(0, ctx.Range(-6f, 6f), 0);
                Vector3 bp = new Vector3(ctx.Range(-0.08f, 0.08f), 0, bz);
                // The seat slab is 0.04 thick with its top surface at bh; the optional cushion
                // (60%) sits just above it.
                d.Top(Wood, bp + Vector3.up * (bh - 0.02f), new Vector3(bw, 0.04f, bd), 0.01f, q);
                if (ctx.Chance(0.6f)) d.SoftBox("old_leather", bp + Vector3.up * (bh + 0.012f), new Vector3(bw - 0.04f, 0.03f, bd - 0.04f), 0.012f, q);
                d.Top(Wood, bp + Vector3.up * (bh - 0.08f), new Vector3(bw - 0.08f, 0.08f, bd - 0.06f), 0.006f, q);   // apron
                foreach (float sx in new[] { -1f, 1f })
                    foreach (float sz in new[] { -1f, 1f })
                    {
                        // Leg feet are inset 0.05 from each seat corner and rotated by q around
                        // bp; each leg runs from just under the seat (bh - 0.04) down to the
                        // floor.
                        Vector3 fp = bp + q * new Vector3(sx * (bw / 2f - 0.05f), 0, sz * (bd / 2f - 0.05f));
                        d.Leg(Wood, fp + Vector3.up * (bh - 0.04f), fp, 0.045f, 0.03f);
                    }
                d.CollideTurned(bp + Vector3.up * (bh / 2f), new Vector3(bw, bh, bd), q);
            }
            return d;
        }

        // -------------------------------------------------------------------
        // Trunk — a brass-bound chest with a domed lid on brass corner feet
        // -------------------------------------------------------------------
        public static FurniturePiece Trunk(TileBuildContext ctx)
        {
            Use(Brass, "old_leather");
            var d = new FurniturePiece("l0d_trunk");
            float w = ctx.Range(0.85f, 1.0f);
            float dep = ctx.Range(0.48f, 0.55f);
            float h = ctx.Range(0.5f, 0.58f);
            // The body fills 0 to 0.8h. Three lid layers follow at 0.8h–0.88h, 0.88h–0.96h and
            // 0.955h–1.005h, with depths of dep + 0.01, 0.86·dep and 0.6·dep, so they step up into
            // a dome.
            d.BevelBox(Wood, new Vector3(0, h * 0.4f, 0), new Vector3(w, h * 0.8f, dep), 0.01f);
            d.BevelBox(Wood, new Vector3(0, h * 0.84f, 0), new Vector3(w + 0.01f, h * 0.08f, dep + 0.01f), 0.008f);
            d.BevelBox(Wood, new Vector3(0, h * 0.92f, 0), new Vector3(w + 0.01f, h * 0.08f, dep * 0.86f), 0.012f);
            d.BevelBox(Wood, new Vector3(0, h * 0.98f, 0), new Vector3(w + 0.01f, h * 0.05f, dep * 0.6f), 0.012f);   // dome
            // Two brass bands at ±0.3·w, each made of a strip down the front and a block across
            // the lid layers.
            foreach (float x in new[] { -0.3f, 0.3f })
            {
                d.Box(Brass, new Vector3(x * w, h * 0.45f, dep / 2f + 0.004f), new Vector3(0.04f, h * 0.88f, 0.008f)); // band front
                d.Box(Brass, new Vector3(x * w, h * 0.92f, 0), new Vector3(0.04f, h * 0.14f, dep * 0.9f));            // band top
            }
            // Brass foot cubes of 0.06, centred 0.025 in from each corner.
            foreach (float cx in new[] { -1f, 1f })
                foreach (float cz in new[] { -1f, 1f })
                    d.Box(Brass, new Vector3(cx * (w / 2f - 0.025f), 0.03f, cz * (dep / 2f - 0.025f)), new Vector3(0.06f, 0.06f, 0.06f)); // corner feet
            // The lock plate sits on the front just below the lid line, at 0.78h.
            d.Box(Brass, new Vector3(0, h * 0.78f, dep / 2f + 0.008f), new Vector3(0.07f, 0.08f, 0.014f), default);          // lock plate
            // Leather straps sit on both ends at 0.6h, 0.012 outside the side faces.
            foreach (float side in new[] { -1f, 1f })
                d.Box("old_leather", new Vector3(side * (w / 2f + 0.012f), h * 0.6f, 0), new Vector3(0.02f, 0.03f, 0.16f), default); // strap
            d.Collide(new Vector3(0, h / 2f, 0), new Vector3(w + 0.02f, h, dep + 0.02f), 0);
            d.AddSpot(new Vector3(ctx.Range(-0.2f, 0.2f), h, 0), ScrapKind.Tabletop);
            return d;
        }

        // -------------------------------------------------------------------
        // Coat stand — central pole that gets a coat / hat / jacket (or not)
        // -------------------------------------------------------------------
        public static FurniturePiece CoatStand(TileBuildContext ctx)
        {
            Use(Brass, "old_leather");
            var d = new FurniturePiece("l0d_coat_stand");
            float h = ctx.Range(1.75f, 1.9f);
            // Three feet at 0°, 120° and 240° around y. Each bent rod leaves the pole at 0.32,
            // arches to 0.1 high at radius 0.2, and ends near the floor at radius 0.3.
            for (int i = 0; i < 3; i++)  // splayed feet
            {
                float ang = i * 120f * Mathf.Deg2Rad; Vector3 dv = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                d.BentRod(Wood, new Vector3[] { new Vector3(0, 0.32f, 0) + dv * 0.02f, dv * 0.2f + Vector3.up * 0.1f, dv * 0.3f + Vector3.up * 0.015f }, 0.016f, 0.08f, false, 10);
            }
            // The pole is turned from a profile placed at y = 0.25, below where the feet meet it
            // at 0.32.
            d.Lathe(Wood, Vector3.zero + Vector3.up * 0.25f, new Vector2[] { new Vector2(0.03f, 0), new Vector2(0.035f, 0.06f), new Vector2(0.022f, 0.15f), new Vector2(0.02f, h - 0.4f), new Vector2(0.026f, h - 0.3f), new Vector2(0.03f, h - 0.27f), new Vector2(0.001f, h - 0.2f) }, 12, 0f);
            // Four brass hooks at 45°, 135°, 225° and 315°. Each leaves the pole at h - 0.15, dips
            // at 0.12 out and rises again at 0.15.
            for (int i = 0; i < 4; i++)  // hooks
            {
                float ang = (45f + i * 90f) * Mathf.Deg2Rad; Vector3 dv = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                Vector3 c = new Vector3(0, h - 0.15f, 0);
                d.BentRod(Brass, new Vector3[] { c, c + dv * 0.12f - Vector3.up * 0.04f, c + dv * 0.15f + Vector3.up * 0.03f }, 0.008f, 0.04f, false, 10);
            }
            // Garment count is 0 with 45% chance; otherwise it is 2 with 35% and 1 with the rest.
            // That gives 0, 1 and 2 with about 45%, 35.75% and 19.25% overall.
            int co = ctx.Chance(0.45f) ? 0 : (ctx.Chance(0.35f) ? 2 : 1);
            // kind sets the first garment's style; the second uses (kind + 2) % 5, and the % 5
            // keeps every style index within 0..4.
            int kind = ctx.RangeInt(0, 5);
            for (int i = 0; i < co; i++)
            {
                // Garment i hangs on hook i (45°, then 135°), near the hook's midpoint, turned to
                // face along the hook with a 3° tilt.
                float ang = (45f + i * 90f) * Mathf.Deg2Rad; Vector3 dv = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                Vector3 p = Vector3.up * (h - 0.17f) + dv * 0.12f;
                Quaternion q = Quaternion.LookRotation(dv) * Quaternion.Euler(3, 0, 0);
                d.HungShirt(p + q * new Vector3(0, 0.02f, 0.06f), q, (kind + i * 2) % 5, 0.74f);
            }
            if (ctx.Chance(0.3f))        // a scarf draped over a hook
            {
                // The scarf always uses the hook at 225° (index 2), which no garment takes, since
                // at most indices 0 and 1 are used.
                float ang = (45f + 2 * 90f) * Mathf.Deg2Rad; Vector3 dv = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                Vector3 c = Vector3.up * (h - 0.16f) + dv * 0.14f;
                Quaternion q = Quaternion.LookRotation(dv);
                // Two tails of different lengths (0.42 and 0.58) are offset by side and rolled
                // ±5°; the rod across the hook forms the fold.
                foreach (float side in new[] { -1f, 1f })
                    d.Soft("furn_cloth_red", c + q * new Vector3(side * 0.03f, -0.28f + side * 0.04f, 0.02f), new Vector3(0.13f, 0.5f + side * 0.08f, 0.02f), 0.008f, q * Quaternion.Euler(0, 0, side * 5));
                d.SmoothRod("furn_cloth_red", c + q * new Vector3(-0.06f, -0.02f, 0.02f), c + q * new Vector3(0.06f, -0.02f, 0.02f), 0.025f, 10);
            }
            // With 25% chance a hat sits on the top of the pole.
            if (ctx.Chance(0.25f)) d.Lathe(Wood, Vector3.up * (h - 0.07f), new Vector2[] { new Vector2(0.001f, 0), new Vector2(0.15f, 0), new Vector2(0.15f, 0.012f), new Vector2(0.09f, 0.015f), new Vector2(0.085f, 0.11f), new Vector2(0.001f, 0.12f) }, 18);   // hat on top
            // The collider is a 0.5 square column, narrower than the roughly 0.6 span of the feet.
            d.Collide(new Vector3(0, h / 2f, 0), new Vector3(0.5f, h, 0.5f), 0f);
            return d;
        }

        // -------------------------------------------------------------------
        // Rocking chair — turned spindles + two rocker runners
        // -------------------------------------------------------------------
        public static FurniturePiece RockingChair(TileBuildContext ctx)
        {
            Use("old_leather");
            var d = new FurniturePiece("l0d_rocking_chair");
            // Each runner has 11 points from z = 0.42 to -0.48 at x = ±0.23, with y = 0.025 +
            // 0.175·z². This parabola is lowest at z = 0 (0.025), about 0.056 at the front tip and
            // 0.065 at the back. Chair size is fixed; ctx only decides the cushion.
            foreach (float side in new[] { -1f, 1f })
            {
                var rocker = new List<Vector3>();
                for (int i = 0; i <= 10; i++)
                {
                    float t = i / 10f; float z = Mathf.Lerp(0.42f, -0.48f, t);
                    rocker.Add(new Vector3(side * 0.23f, 0.025f + 0.5f * z * z * 0.35f, z));
                }
                d.Sweep(Wood, rocker, 0.02f, 8, true);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                // Front legs run from the seat at 0.41 down to 0.05 on the runner, and back legs
                // do the same at z -0.22. The third Leg carries each back post from 0.44 up to
                // 1.08, leaning back to z = -0.35.
                d.Leg(Wood, new Vector3(side * 0.22f, 0.41f, 0.19f), new Vector3(side * 0.23f, 0.05f, 0.21f), 0.035f, 0.03f);
                d.Leg(Wood, new Vector3(side * 0.22f, 0.41f, -0.19f), new Vector3(side * 0.23f, 0.05f, -0.22f), 0.035f, 0.03f);
                d.Leg(Wood, new Vector3(side * 0.22f, 0.44f, -0.2f), new Vector3(side * 0.22f, 1.08f, -0.35f), 0.035f, 0.028f);
                // The armrest sits at 0.68 over z 0.21 to -0.27, held by a rod from the seat up to
                // it at z 0.18.
                d.Top(Wood, new Vector3(side * 0.22f, 0.68f, -0.03f), new Vector3(0.05f, 0.025f, 0.48f), 0.008f);
                d.Rod(Wood, new Vector3(side * 0.22f, 0.42f, 0.18f), new Vector3(side * 0.22f, 0.675f, 0.18f), 0.013f, 8);
            }
            d.Top(Wood, new Vector3(0, 0.425f, 0), new Vector3(0.5f, 0.03f, 0.46f), 0.01f);
            // The crest rail at 1.04 is tilted 14° to follow the lean of the back posts.
            d.Top(Wood, new Vector3(0, 1.04f, -0.34f), new Vector3(0.46f, 0.08f, 0.03f), 0.01f, Quaternion.Euler(-14f, 0, 0));
            // Five spindles at x = -0.15, -0.075, 0, 0.075 and 0.15, each leaning from the seat
            // back up to below the crest rail.
            for (int i = 0; i < 5; i++)
            {
                float x = Mathf.Lerp(-0.15f, 0.15f, i / 4f);
                d.Rod(Wood, new Vector3(x, 0.44f, -0.2f), new Vector3(x, 1.0f, -0.33f), 0.01f, 6);
            }
            if (ctx.Chance(0.5f)) d.SoftBox("old_leather", new Vector3(0, 0.465f, 0.01f), new Vector3(0.44f, 0.05f, 0.4f), 0.02f);
            d.Collide(new Vector3(0, 0.55f, -0.03f), new Vector3(0.56f, 1.1f, 0.9f), 0);
            return d;
        }

        // -------------------------------------------------------------------
        // Pedestal table — tall fancy small table for a vase / clock
        // -------------------------------------------------------------------
        public static FurniturePiece PedestalTable(TileBuildContext ctx)
        {
            var d = new FurniturePiece("l0d_pedestal_table");
            float r = ctx.Range(0.24f, 0.3f); float h = ctx.Range(0.6f, 0.7f);
            // The top is turned at h - 0.03 and its profile rises 0.03, so the surface lies at h,
            // where the spot goes.
            d.Lathe(Wood, new Vector3(0, h - 0.03f, 0), new Vector2[] { new Vector2(r - 0.01f, 0), new Vector2(r, 0.01f), new Vector2(r, 0.022f), new Vector2(r - 0.008f, 0.03f), new Vector2(0.001f, 0.03f) }, 28);
            // The column starts at 0.12 and reaches h - 0.04, meeting the underside of the top.
            d.Lathe(Wood, new Vector3(0, 0.12f, 0), new Vector2[] { new Vector2(0.045f, 0), new Vector2(0.05f, 0.04f), new Vector2(0.03f, 0.12f), new Vector2(0.042f, 0.25f), new Vector2(0.026f, h - 0.25f), new Vector2(0.04f, h - 0.16f) }, 14);
            for (int i = 0; i < 3; i++)  // feet
            {
                // Feet at 60°, 180° and 300°; each starts on the column at 0.2 and ends near the
                // floor at radius 0.24.
                float ang = (i * 120f + 60f) * Mathf.Deg2Rad; Vector3 dv = new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang));
                d.BentRod(Wood, new Vector3[] { Vector3.up * 0.2f + dv * 0.03f, dv * 0.16f + Vector3.up * 0.06f, dv * 0.24f + Vector3.up * 0.018f }, 0.02f, 0.06f, false, 10);
            }
            // With 50% chance a thin disc 0.6·r in radius lies on the top.
            if (ctx.Chance(0.5f)) d.Cylinder("old_foam", new Vector3(0, h, 0), r * 0.6f, 0.003f);
            d.Collide(new Vector3(0, h / 2f, 0), new Vector3(2 * r, h, 2 * r), 0);
            d.AddSpot(new Vector3(0, h, 0), ScrapKind.Tabletop);
            return d;
        }

        // -------------------------------------------------------------------
        // Hutch — cupboard base with an open top of shelves
        // -------------------------------------------------------------------
        public static FurniturePiece Hutch(TileBuildContext ctx)
        {
            Use(Brass, "furn_paper");
            var d = new FurniturePiece("l0d_hutch");
            float w = ctx.Range(1.1f, 1.3f);
            float dep = 0.48f;
            float baseH = 0.86f;
            float total = ctx.Range(1.85f, 1.95f);
            // base cupboard
            d.BevelBox(Wood, new Vector3(0, baseH / 2f, 0), new Vector3(w, baseH, dep), 0.01f);
            // The top slab covers the base from 0.86 to 0.89, overhanging 0.02 at each side.
            d.Top(Wood, new Vector3(0, baseH + 0.015f, 0.01f), new Vector3(w + 0.04f, 0.03f, dep + 0.03f), 0.01f);
            foreach (float side in new[] { -1f, 1f })
            {
                // Door panels sit at x = ±w/4, each w/2 - 0.07 wide; the knobs sit 0.06 either
                // side of centre.
                Panel(d, Wood, new Vector3(side * w / 4f, 0.36f, dep / 2f), w / 2f - 0.07f, 0.5f);
                Kit.Knob(d, Brass, new Vector3(side * 0.06f, 0.42f, dep / 2f + 0.02f), 0.013f, 0.024f);
            }
            d.Top(WoodLight, new Vector3(0, baseH - 0.1f, dep / 2f + 0.008f), new Vector3(w - 0.08f, 0.12f, 0.016f), 0.006f);   // drawer front
            Kit.Knob(d, Brass, new Vector3(0, baseH - 0.1f, dep / 2f + 0.016f), 0.013f, 0.024f);
            // upper part: frame pieces + shelves with plates
            float uDep = 0.28f;
            // The upper part is 0.28 deep and set against the back: uz = -0.24 + 0.14 = -0.10, so
            // it spans z -0.24 to 0.04 and leaves the front 0.2 of the base top open.
            float uz = -dep / 2f + uDep / 2f;
            // The upper height runs from the base top at 0.89 to total; for total = 1.9, uh =
            // 1.01.
            float uh = total - (baseH + 0.03f);
            // back panel
            d.Top(Wood, new Vector3(0, baseH + 0.03f + uh / 2f, -dep / 2f + 0.01f), new Vector3(w - 0.04f, uh, 0.02f), 0.004f);
            // side rails
            foreach (float side in new[] { -1f, 1f })
                d.Top(Wood, new Vector3(side * (w / 2f - 0.03f), baseH + 0.03f + uh / 2f, uz), new Vector3(0.025f, uh, uDep), 0.006f);
            // shelves
            foreach (float fy in new[] { 0.36f, 0.68f })
            {
                // Shelves sit at 36% and 68% of the upper height; for uh = 1.01 that is about y
                // 1.254 and 1.577.
                float sy = baseH + 0.03f + uh * fy;
                d.Top(Wood, new Vector3(0, sy, uz), new Vector3(w - 0.08f, 0.022f, uDep - 0.01f), 0.005f);
                // plate rack rail
                d.Rod(Wood, new Vector3(-w / 2f + 0.05f, sy + 0.05f, uz + uDep / 2f - 0.025f), new Vector3(w / 2f - 0.05f, sy + 0.05f, uz + uDep / 2f - 0.025f), 0.007f, 6);
                // Each shelf draws its own count of plate stacks.
                int plates = ctx.RangeInt(0, 4);
                for (int i = 0; i < plates; i++)
                {
                    // Stacks are spread evenly from -w/2 + 0.18 to w/2 - 0.18. A single stack goes
                    // in the middle, which also keeps plates - 1 out of the divisor.
                    float x = Mathf.Lerp(-w / 2f + 0.18f, w / 2f - 0.18f, plates == 1 ? 0.5f : i / (float)(plates - 1));
                    // Each stack is a disc of radius 0.1 whose height is 0.012 times RangeInt(1,
                    // 4).
                    d.Cylinder("furn_paper", new Vector3(x, sy + 0.011f, uz), 0.1f, 0.012f * ctx.RangeInt(1, 4), 16);   // stack of plates
                }
            }
            // entablature
            d.BevelBox(Wood, new Vector3(0, total - 0.03f, uz + 0.02f), new Vector3(w + 0.05f, 0.06f, uDep + 0.05f), 0.01f);
            // Separate colliders for the base and for the shallower upper part, so the open front
            // strip of the base top stays reachable.
            d.Collide(new Vector3(0, baseH / 2f, 0), new Vector3(w + 0.04f, baseH, dep + 0.03f), 0);
            d.Collide(new Vector3(0, baseH + 0.03f + uh / 2f, uz), new Vector3(w, uh, uDep), 0);
            // The spot is on that open strip, at z = dep/2 - 0.08 = 0.16, in front of the upper
            // part's face at 0.04, and shifted up to 0.3 sideways.
            d.AddSpot(new Vector3(ctx.Range(-0.3f, 0.3f), baseH + 0.03f, dep / 2f - 0.08f), ScrapKind.Tabletop);
            return d;
        }
    }
}
