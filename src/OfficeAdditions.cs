/*
 * Builds office furniture as FurniturePiece objects made from bevelled boxes and rods, with
 * colliders and in places tabletop scrap spots. Each public builder takes a TileBuildContext and
 * draws its random sizes, counts, angles and jitter from it. WaitingChair and WaitingChairs share
 * AddWaitingChair, which adds geometry only, so each caller adds its own collider. CubiclePod also
 * merges chairs from OfficePieces into itself.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    // Extra office furniture: wall clock, pin board, cubicles, cabinets,
    // waiting-room chairs and file boxes
    internal static class OfficeAdditions
    {
        const string Black = "furn_metal_black";

        public static FurniturePiece WallClock(TileBuildContext ctx)
        {
            var p = new FurniturePiece("wall_clock");
            // The face centre sits 0.18 above the origin; the back disc runs 0.045 forward and the
            // trim ring sits just in front, so ticks at z 0.052 and hands at 0.056 lie on top.
            var face = new Vector3(0f, 0.18f, 0f);
            p.Rod(Black, face, face + Vector3.forward * 0.045f, 0.174f, 24, true);
            p.Rod("home_trim", face + Vector3.forward * 0.044f, face + Vector3.forward * 0.05f, 0.154f, 24, true);
            // Twelve ticks at 30° steps on a 0.128 radius; every third tick (i = 0, 3, 6, 9) is
            // almost twice as long.
            for (int i = 0; i < 12; i++) {
                var tick = Quaternion.Euler(0f, 0f, i * 30f);
                p.BevelBox(Black, face + tick * new Vector3(0f, 0.128f, 0.052f),
                    new Vector3(0.008f, i % 3 == 0 ? 0.03f : 0.016f, 0.002f), 0.008f, tick);
            }
            // The three hand angles are drawn independently, so the hands show no consistent time.
            float hour = ctx.Range(0f, 360f);
            float minute = ctx.Range(0f, 360f);
            float second = ctx.Range(0f, 360f);
            foreach (var (angle, length, width, material) in new[] {
                (hour, 0.075f, 0.012f, Black), (minute, 0.115f, 0.008f, Black), (second, 0.12f, 0.003f, "off_strobe_red")}) {
                // The angle is negated, so hands turn the opposite way from the tick order;
                // centring the box at length/2 - 0.01 lets each hand overhang the pivot by 0.01,
                // e.g. the hour hand spans -0.01 to 0.065.
                var rot = Quaternion.Euler(0f, 0f, -angle);
                p.BevelBox(material, face + rot * new Vector3(0f, length / 2f - 0.01f, 0.056f),
                    new Vector3(width, length, 0.002f), 0.008f, rot);
            }
            p.Collide(face + Vector3.forward * 0.025f, new Vector3(0.32f, 0.32f, 0.05f), 0f);
            return p;
        }

        public static FurniturePiece PinBoard(TileBuildContext ctx)
        {
            var p = new FurniturePiece("pin_board");
            float width = ctx.Pick(new[] { 1.2f, 1.5f });
            float height = 0.9f;
            // Cork panel framed by black strips: top and bottom strips overshoot the width by 0.03
            // to cover the side strips' ends, and a 0.08-deep ledge runs along the bottom.
            p.BevelBox("off_cork", new Vector3(0f, height / 2f, 0.012f), new Vector3(width, height, 0.02f), 0.008f);
            foreach (float y in new[] { 0.015f, height - 0.015f })
                p.BevelBox(Black, new Vector3(0f, y, 0.018f), new Vector3(width + 0.03f, 0.03f, 0.036f), 0.004f);
            foreach (float x in new[] { -width / 2f, width / 2f })
                p.BevelBox(Black, new Vector3(x, height / 2f, 0.018f), new Vector3(0.03f, height, 0.036f), 0.004f);
            p.BevelBox(Black, new Vector3(0f, 0.01f, 0.06f), new Vector3(width + 0.04f, 0.02f, 0.08f), 0.004f);

            int notes = ctx.RangeInt(3, 10);
            for (int i = 0; i < notes; i++) {
                var rot = Quaternion.Euler(0f, 0f, ctx.Range(-25f, 25f));
                // Note centres stay 0.15 in from the sides and 0.2 from top and bottom, e.g. x in
                // -0.45..0.45 for width 1.2; each note steps 0.0006 forward, so overlapping notes
                // never share a depth.
                var pos = new Vector3(ctx.Range(-width / 2f + 0.15f, width / 2f - 0.15f),
                    ctx.Range(0.2f, height - 0.2f), 0.023f + i * 0.0006f);
                p.BevelBox("furn_paper", pos, new Vector3(0.21f, 0.28f, 0.0015f), 0.008f, rot);
                // The pin sits 0.12 up the note's rotated axis, 0.02 below its top edge, so it
                // follows the note's tilt.
                p.Rod("off_strobe_red", pos + rot * new Vector3(0f, 0.12f, 0f),
                    pos + rot * new Vector3(0f, 0.12f, 0.012f), 0.006f, 8, true);
            }
            p.Collide(new Vector3(0f, height / 2f, 0.02f), new Vector3(width + 0.04f, height, 0.04f), 0f);
            return p;
        }

        public static FurniturePiece CubiclePod(TileBuildContext ctx)
        {
            var p = new FurniturePiece("cubicle_pod");
            // Each panel gets a white body, a slightly wider black cap 0.01 above its top, and its
            // own collider.
            void Panel(Vector3 centre, Vector3 size)
            {
                p.BevelBox("off_cubicle_white", centre, size, 0.008f);
                p.BevelBox(Black, centre + Vector3.up * (size.y / 2f + 0.01f),
                    new Vector3(size.x + 0.01f, 0.02f, size.z + 0.01f), 0.008f);
                p.Collide(centre, size, 0f);
            }

            float width = 3.4f;
            float back = 0.775f;
            // With back 0.775, the back panel is centred at z -0.745, and the three dividers (x =
            // -1.67, 0, 1.67) are centred at z -0.05, spanning -0.775 to 0.675 so their rear ends
            // meet the back panel.
            Panel(new Vector3(0f, 0.725f, -back + 0.03f), new Vector3(width, 1.45f, 0.06f));
            foreach (float x in new[] { -width / 2f + 0.03f, 0f, width / 2f - 0.03f })
                Panel(new Vector3(x, 0.725f, -back + 0.775f - 0.05f), new Vector3(0.06f, 1.45f, 1.45f));

            // One workstation per half: a 1.56-wide main desk against the back panel, plus a
            // 0.6-wide return further forward at side = x ± 0.48 toward the outer divider (-1.33
            // for x = -0.85), held up by one leg.
            foreach (float x in new[] { -0.85f, 0.85f }) {
                p.BevelBox("off_desk_white", new Vector3(x, 0.725f, -back + 0.06f + 0.33f),
                    new Vector3(1.56f, 0.03f, 0.62f), 0.006f);
                float side = x + 0.48f * (x < 0f ? -1f : 1f);
                p.BevelBox("off_desk_white", new Vector3(side, 0.725f, -back + 0.06f + 0.95f),
                    new Vector3(0.6f, 0.03f, 0.62f), 0.006f);
                p.BevelBox(Black, new Vector3(side, 0.37f, -back + 0.06f + 1.2f), new Vector3(0.04f, 0.71f, 0.04f), 0.008f);
                // Only the main desk gets a collider and a scrap spot, and the spot height of 0.74
                // matches the desk's top surface (0.725 + 0.015).
                p.Collide(new Vector3(x, 0.37f, -back + 0.06f + 0.33f), new Vector3(1.58f, 0.74f, 0.62f), 0f);
                p.AddSpot(new Vector3(x, 0.74f, -back + 0.06f + 0.33f), ScrapKind.Tabletop);
                // With chance 0.8, a chair is merged near z 0.285 with up to 0.2 of x jitter and a
                // turn of 180° ± 30°.
                if (ctx.Chance(0.8f))
                    p.Merge(OfficePieces.Chair(ctx), new Vector3(x + ctx.Range(-0.2f, 0.2f), 0f, -back + 0.06f + 1f),
                        180f + ctx.Range(-30f, 30f));
            }
            return p;
        }

        public static FurniturePiece LateralCabinet(TileBuildContext ctx, bool tall)
        {
            var p = new FurniturePiece(tall ? "lateral_cabinet_tall" : "lateral_cabinet");
            float width = tall ? 0.92f : 0.8f;
            float depth = 0.46f;
            float height = tall ? 1.38f : 1.02f;
            int drawers = tall ? 4 : 3;
            p.BevelBox("off_cabinet", new Vector3(0f, height / 2f, 0f), new Vector3(width, height, depth), 0.008f);
            // The pitch leaves 0.04 below and 0.02 above the drawer fronts: short gives 0.96/3 =
            // 0.32, tall gives 1.32/4 = 0.33; fronts are 0.02 shorter than the pitch to leave
            // gaps, and handles sit 0.22 pitch above each centre.
            float pitch = (height - 0.06f) / drawers;
            for (int i = 0; i < drawers; i++) {
                float y = 0.04f + (i + 0.5f) * pitch;
                p.BevelBox("off_cabinet", new Vector3(0f, y, depth / 2f + 0.006f),
                    new Vector3(width - 0.04f, pitch - 0.02f, 0.012f), 0.004f);
                p.BevelBox("furn_metal", new Vector3(0f, y + pitch * 0.22f, depth / 2f + 0.016f),
                    new Vector3(0.14f, 0.018f, 0.012f), 0.008f);
            }
            p.Collide(new Vector3(0f, height / 2f, 0f), new Vector3(width, height, depth), 0f);
            p.AddSpot(new Vector3(0f, height, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece WaitingChair(TileBuildContext ctx)
        {
            var p = new FurniturePiece("waiting_chair");
            AddWaitingChair(p, Vector3.zero);
            // One box covers the whole chair, rods and cushions included.
            p.Collide(new Vector3(0f, 0.4f, -0.02f), new Vector3(0.64f, 0.8f, 0.6f), 0f);
            return p;
        }

        public static FurniturePiece WaitingChairs(TileBuildContext ctx)
        {
            var p = new FurniturePiece("waiting_chairs");
            int count = ctx.RangeInt(2, 4);
            for (int i = 0; i < count; i++)
                AddWaitingChair(p, new Vector3((i - (count - 1) / 2f) * 0.68f, 0f, 0f));
            p.Collide(new Vector3(0f, 0.4f, -0.02f), new Vector3(count * 0.68f, 0.8f, 0.6f), 0f);
            return p;
        }

        /// <summary>
        /// Adds one chair's geometry at offset o with no collider.
        /// </summary>
        static void AddWaitingChair(FurniturePiece p, Vector3 o)
        {
            string wood = "off_chairwood";
            foreach (float x in new[] { -0.29f, 0.29f }) {
                var frontFoot = o + new Vector3(x, 0.02f, 0.24f);
                var armFront = o + new Vector3(x, 0.62f, 0.2f);
                var armBack = o + new Vector3(x, 0.64f, -0.14f);
                var backBend = o + new Vector3(x, 0.3f, -0.3f);
                var backFoot = o + new Vector3(x, 0.02f, -0.28f);
                // The five rods per side form a closed loop: front foot, arm front, arm back, back
                // bend, back foot and back to the front foot.
                p.Rod(wood, frontFoot, armFront, 0.024f, 8, true);
                p.Rod(wood, armFront, armBack, 0.024f, 8, true);
                p.Rod(wood, armBack, backBend, 0.024f, 8, true);
                p.Rod(wood, backBend, backFoot, 0.024f, 8, true);
                p.Rod(wood, backFoot, frontFoot, 0.02f, 8, true);
            }
            p.Rod(wood, o + new Vector3(-0.29f, 0.36f, 0.18f), o + new Vector3(0.29f, 0.36f, 0.18f), 0.018f, 8, true);
            p.BevelBox("off_upholstery", o + new Vector3(0f, 0.43f, 0f), new Vector3(0.54f, 0.11f, 0.5f), 0.035f);
            p.BevelBox("off_upholstery", o + new Vector3(0f, 0.76f, -0.25f), new Vector3(0.5f, 0.46f, 0.1f), 0.04f,
                Quaternion.Euler(-12f, 0f, 0f));
        }

        public static FurniturePiece FileBoxes(TileBuildContext ctx)
        {
            var p = new FurniturePiece("file_boxes");
            for (int count = ctx.RangeInt(2, 4), i = 0; i < count; i++) {
                // The third box (i == 2) is stacked at y 0.27, just above the first two boxes'
                // 0.26 height; the others stand side by side at x -0.18 and 0.18 with small z
                // jitter.
                var pos = i == 2
                    ? new Vector3(-0.05f, 0.27f, 0.02f)
                    : new Vector3(i * 0.36f - 0.18f, 0f, ctx.Range(-0.05f, 0.05f));
                var rot = Quaternion.Euler(0f, ctx.Range(-12f, 12f), 0f);
                p.BevelBox("off_filebox", pos + Vector3.up * 0.13f, new Vector3(0.32f, 0.26f, 0.4f), 0.006f, rot);
                // The label sits at 0.201, just past half the 0.4 depth, and is turned with the
                // box so it stays on the front face.
                p.BevelBox(Black, pos + Vector3.up * 0.2f + rot * new Vector3(0f, 0f, 0.201f),
                    new Vector3(0.1f, 0.03f, 0.002f), 0.008f, rot);
            }
            p.CollideBounds();
            return p;
        }
    }
}
