using System;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The lifeless environment: dumped trash bags, crumpled clothing, an extinct fireplace,
    /// and the chairs that never made it back onto their floors.
    /// </summary>
    internal static class DirtyPieces
    {
        private static readonly string[] Cloth =
        {
            "furn_cloth_denim", "furn_cloth_grey", "furn_cloth_red", "furn_cloth_olive", "furn_fabric_warm"
        };

        public const string Bag = "furn_trashbag";
        public const string BagWhite = "furn_trashbag_white";
        public const string CanRed = "furn_can_red";
        public const string CanBlue = "furn_can_blue";
        public const string BottleKey = "furn_bottle";

        /// <summary>A pile of tied rubbish bags heaped at the centre of the tile, with crumpled
        /// paper, cans, a bottle, torn packaging and a flattened carton around it.</summary>
        public static FurniturePiece TrashPile(TileBuildContext ctx)
        {
            var p = new FurniturePiece("trash_pile");

            // The bags: three to five. The first ones ring the centre; later ones settle on top.
            int count = ctx.RangeInt(3, 6);
            float soFar = 0f;
            for (int i = 0; i < count; i++)
            {
                string key = ctx.Chance(0.2f) ? BagWhite : Bag;
                float wid = ctx.Range(0.2f, 0.27f);
                float len = ctx.Range(0.2f, 0.27f);
                float hgt = ctx.Range(0.18f, 0.24f);
                // Only bags from index three on are stacked; the first three sit on the floor so
                // the heap has a base before anything rests on it.
                bool settle = i >= 3;
                // Stepping 2.4 radians per bag puts consecutive bags far apart around the ring.
                // Bag 1 sits near 137° and bag 2 near 275°, so the ring bags don't bunch on one
                // side.
                float ang = i * 2.4f + ctx.Range(-0.4f, 0.4f);
                // Bag 0 and the settled bags stay near the axis, and bags 1 and 2 form the outer
                // ring. Changing either radius range changes how far the settled bags overhang.
                float rad = i == 0 || settle ? ctx.Range(0f, 0.08f) : ctx.Range(0.3f, 0.42f);
                float baseY = settle ? soFar - 0.12f : 0f;
                // The centre is lifted by 0.55 of the bag's length, so a blob of that length
                // starts just about at the floor before tumbling.
                Vector3 g = new Vector3(Mathf.Cos(ang) * rad, baseY + len * 0.55f, Mathf.Sin(ang) * rad);
                var tumble = Quaternion.Euler(ctx.Range(-14f, 14f), ctx.Range(0f, 360f), ctx.Range(-14f, 14f));
                p.Blob(key, g, new Vector3(wid, len, hgt), ctx.RangeInt(0, 100000), 0.12f, 0.3f, tumble);
                // soFar is taken from the first bag alone, so every settled bag sinks 0.12 into
                // the top of that bag. For example, len 0.24 gives a centre at 0.132 and soFar at
                // 0.324, so settled bags start at 0.204.
                if (i == 0) soFar = g.y + len * 0.8f;

                // The knot at the bag's mouth, turned with the bag.
                Vector3 mouth = g + tumble * new Vector3(0f, len * 1.02f, 0f);
                p.BevelBox(key, mouth, new Vector3(0.07f, 0.08f, 0.065f), 0.028f, tumble);
                // A pair of ears rather than a single cylinder: the knot reads as gathered
                // plastic with two ends, not as a stuck peg.
                Vector3 knot = mouth + tumble * new Vector3(0f, 0.035f, 0f);
                // The rod ends here must match the ear-tip box offsets below. If one is changed
                // without the other, the tips detach from the ears.
                p.Rod(key, knot, mouth + tumble * new Vector3(0.08f, 0.1f, 0.03f), 0.013f, 8, true);
                p.Rod(key, knot, mouth + tumble * new Vector3(-0.07f, 0.11f, -0.03f), 0.013f, 8, true);
                p.BevelBox(key, mouth + tumble * new Vector3(0.08f, 0.1f, 0.03f),
                    new Vector3(0.03f, 0.02f, 0.03f), 0.009f, tumble);
                p.BevelBox(key, mouth + tumble * new Vector3(-0.07f, 0.11f, -0.03f),
                    new Vector3(0.03f, 0.02f, 0.03f), 0.009f, tumble);
            }
            // Scatter: balls of crumpled paper low around the pile.
            for (int i = 0; i < 7; i++)
            {
                var at = new Vector3(ctx.Range(-0.85f, 0.85f), 0.035f, ctx.Range(-0.75f, 0.75f));
                float sz = ctx.Range(0.05f, 0.08f);
                for (int j = 0; j < 3; j++)
                    p.BevelBox("furn_paper", at + new Vector3(ctx.Range(-0.012f, 0.012f), ctx.Range(-0.008f, 0.01f), ctx.Range(-0.012f, 0.012f)),
                        new Vector3(sz, sz * 0.8f, sz * 0.9f), 0.018f,
                        Quaternion.Euler(ctx.Range(0f, 360f), ctx.Range(0f, 360f), ctx.Range(0f, 360f)));
            }
            for (int i = 0; i < 4; i++)
            {
                // Some cans are crushed flat; the rest lie on their sides.
                string key = ctx.Pick(CanRed, CanBlue, "furn_metal");
                var spot = new Vector3(ctx.Range(-0.8f, 0.8f), 0.033f, ctx.Range(-0.7f, 0.7f));
                // This is a horizontal unit axis at a random heading. Cans and the crushed-can box
                // are laid along it.
                var lice = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.right;
                if (ctx.Chance(0.35f))
                    p.BevelBox(key, spot + Vector3.down * 0.02f, new Vector3(0.12f, 0.025f, 0.075f), 0.008f,
                        Quaternion.LookRotation(Vector3.Cross(lice, Vector3.up)));
                else
                    can(spot, lice, key);
            }
            // A paper roll with a plastic end, off to one side.
            {
                var at = new Vector3(ctx.Range(-0.7f, 0.7f), 0.045f, ctx.Range(0.4f, 0.75f));
                var lice = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.right;
                // The roll, its plastic end and the tag share endpoints at 0.08 and 0.095 along
                // the axis. Keep these offsets chained or gaps open between the parts.
                p.Rod("furn_paper", at - lice * 0.08f, at + lice * 0.08f, 0.042f, 12, true);
                p.Rod("furn_plastic", at + lice * 0.08f, at + lice * 0.095f, 0.046f, 12, true);
                p.Rod("furn_plastic", at + lice * 0.095f, at + lice * 0.15f, 0.004f, 4, true);
            }
            var bottleAt = new Vector3(ctx.Range(-0.7f, 0.7f), 0.035f, ctx.Range(-0.75f, -0.4f));
            var bottleLice = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.right;
            // The bottle body runs from -0.1 to 0.06, the neck to 0.11 and the cap to 0.125. Each
            // segment starts where the previous one ends.
            p.Rod(BottleKey, bottleAt - bottleLice * 0.1f, bottleAt + bottleLice * 0.06f, 0.034f, 10, true);
            p.Rod(BottleKey, bottleAt + bottleLice * 0.06f, bottleAt + bottleLice * 0.11f, 0.015f, 8, true);
            p.Rod(CanRed, bottleAt + bottleLice * 0.11f, bottleAt + bottleLice * 0.125f, 0.016f, 8, true);
            // Shreds of torn packaging at ground level.
            for (int i = 0; i < 3; i++)
                p.BevelBox(ctx.Pick(CanRed, CanBlue, "furn_paper"),
                    new Vector3(ctx.Range(-0.8f, 0.8f), 0.003f, ctx.Range(-0.7f, 0.7f)),
                    new Vector3(ctx.Range(0.08f, 0.16f), 0.004f, ctx.Range(0.05f, 0.1f)), 0.008f,
                    Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f));
            // A flattened carton with one flap raised.
            {
                var rot = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f);
                var at = new Vector3(ctx.Range(-0.45f, 0.45f), 0f, ctx.Range(0.5f, 0.75f));
                p.BevelBox("furn_cardboard", at + Vector3.up * 0.02f,
                    new Vector3(0.38f, 0.04f, 0.38f), 0.008f, rot);
                // The flap is hinged past the carton's back edge and pitched by -35°. The offset
                // is turned by the carton's own rotation so the flap stays attached at any
                // heading.
                p.BevelBox("furn_cardboard", at + rot * new Vector3(0f, 0.12f, -0.27f),
                    new Vector3(0.38f, 0.008f, 0.38f), 0.008f, rot * Quaternion.Euler(-35f, 0f, 0f));
            }
            // This must come before Collide: the collision box is given in floor-relative
            // coordinates, centred 0.3 up for a 0.6-tall box.
            p.RestOnFloor();
            p.Collide(new Vector3(0f, 0.3f, 0f), new Vector3(1.1f, 0.6f, 1f));
            return p;

            // This local function adds to p from the enclosing method, so it only makes sense
            // inside TrashPile.
            void can(Vector3 baseCenter, Vector3 axis, string key)
            {
                // Body, two metal rims and the ring-pull tab.
                p.Rod(key, baseCenter - axis * 0.055f, baseCenter + axis * 0.055f, 0.033f, 12, true);
                p.Rod("furn_metal", baseCenter - axis * 0.062f, baseCenter - axis * 0.054f, 0.031f, 12, true);
                p.Rod("furn_metal", baseCenter + axis * 0.054f, baseCenter + axis * 0.062f, 0.029f, 12, true);
                p.BevelBox("furn_metal", baseCenter + axis * 0.064f + Vector3.up * 0.01f,
                    new Vector3(0.004f, 0.012f, 0.02f), 0.002f, Quaternion.LookRotation(axis));
            }
        }

        /// <summary>Garments flung off, lumped together and tipped over where they fell.</summary>
        public static FurniturePiece ClothesPile(TileBuildContext ctx)
        {
            var p = new FurniturePiece("clothes_pile");
            // Slight ground rise under the pile so its base never reads as floating.
            float Mound(float x, float z) => Mathf.Max(0f, 0.28f * (1f - Mathf.Sqrt(x * x + z * z) / 0.55f));

            Quaternion Tumble(float max) =>
                Quaternion.Euler(ctx.Range(-max, max), ctx.Range(0f, 360f), ctx.Range(-max, max));

            // A slab folded into a few sections, each bent off the one before; long axis along z.
            void Crumple(string key, Vector3 centre, float len, float wid, float thick, Quaternion tip)
            {
                // Each section's length is len divided by the section count. The first section is
                // centred half a section in from one end, so the chain spans len before bending.
                // For example, with len 0.62 and 2 steps, h is 0.31 and the start is 0.155 back
                // from the centre.
                int steps = ctx.RangeInt(2, 4);
                float h = len / steps;
                Vector3 at = centre - tip * new Vector3(0f, 0f, len / 2f - h / 2f);
                Quaternion r = tip;
                for (int s = 0; s < steps; s++)
                {
                    // Sections are drawn 15% longer than their step so the bends overlap instead
                    // of opening seams. The bevel is capped below half the thickness and at 0.03.
                    p.BevelBox(key, at,
                        new Vector3(wid * ctx.Range(0.8f, 1.1f), thick, h * 1.15f),
                        Mathf.Min(thick * 0.45f, 0.03f), r);
                    // The rotation is updated before the position advances, so each section heads
                    // off along the newly bent direction.
                    r *= Quaternion.Euler(ctx.Range(-38f, 38f), ctx.Range(-30f, 30f), ctx.Range(-20f, 20f));
                    at += r * new Vector3(0f, 0f, h);
                }
            }

            // Sleeves and legs: bent arms of tube, splaying from a shoulder.
            void Limb(string key, Vector3 from, Vector3 dir, float len, float r)
            {
                int joints = ctx.RangeInt(2, 4);
                Vector3 prev = from;
                for (int j = 0; j < joints; j++)
                {
                    dir = Quaternion.Euler(ctx.Range(-25f, 25f), ctx.Range(-50f, 50f), 0f) * dir;
                    // The clamp keeps limbs from diving through the floor or rearing up. It
                    // changes the vector's length, which is why it is normalized on the next line.
                    dir.y = Mathf.Clamp(dir.y, -0.5f, 0.4f);
                    // Each joint covers an equal share of the limb's length, so the total path
                    // length stays len whatever the joint count.
                    Vector3 next = prev + dir.normalized * (len / joints);
                    p.Rod(key, prev, next, r * ctx.Range(0.85f, 1.05f), 7, true);
                    prev = next;
                }
            }

            int garments = ctx.RangeInt(7, 11);
            for (int i = 0; i < garments; i++)
            {
                string key = ctx.Pick(Cloth);
                float ang = ctx.Range(0f, 6.283f);
                float rad = ctx.Range(0f, 0.5f);
                float gx = Mathf.Cos(ang) * rad, gz = Mathf.Sin(ang) * rad;
                // The pile centre rides on the mound, scaled down randomly, plus 0.03 so garments
                // sit slightly above the rise.
                var g = new Vector3(gx, Mound(gx, gz) * ctx.Range(0.4f, 1f) + 0.03f, gz);
                var tip = Tumble(48f);
                int kind = ctx.RangeInt(0, 4);
                switch (kind)
                {
                    case 0: // jumper: a body of layered plies with two arms flung off
                    {
                        Crumple(key, g, 0.62f, 0.48f, 0.045f, tip);
                        Limb(key, g + tip * new Vector3(0.22f, 0.02f, 0.2f), tip * new Vector3(1f, 0.1f, 0.3f), 0.2f, 0.06f);
                        Limb(key, g + tip * new Vector3(-0.22f, 0.02f, 0.2f), tip * new Vector3(-1f, -0.1f, 0.4f), 0.2f, 0.06f);
                        break;
                    }
                    case 1: // jeans: two legs doubled over, waistband on top
                    {
                        // Jeans always use denim, whatever key was picked for this garment.
                        p.BevelBox("furn_cloth_denim", g, new Vector3(0.42f, 0.09f, 0.3f), 0.035f, tip);
                        Limb("furn_cloth_denim", g + tip * new Vector3(-0.1f, 0f, 0.12f), tip * new Vector3(ctx.Range(-0.6f, 0.2f), 0.05f, 1f), 0.75f, 0.085f);
                        Limb("furn_cloth_denim", g + tip * new Vector3(0.1f, 0f, 0.12f), tip * new Vector3(ctx.Range(0.3f, 1.2f), 0f, ctx.Range(-0.4f, 0.8f)), 0.7f, 0.085f);
                        break;
                    }
                    case 2: // hoodie: one pleated panel folded across a lumpy hood, sleeves out
                    {
                        Crumple(key, g, 0.62f, 0.55f, 0.08f, tip);
                        p.BevelBox(key, g + tip * new Vector3(ctx.Range(-0.1f, 0.1f), 0.07f, -0.3f),
                            new Vector3(0.28f, 0.14f, 0.22f), 0.06f, tip * Tumble(35f));
                        Limb(key, g + tip * new Vector3(0.26f, 0.03f, -0.1f), tip * new Vector3(1f, -0.2f, ctx.Range(-0.5f, 0.8f)), 0.55f, 0.065f);
                        Limb(key, g + tip * new Vector3(-0.26f, 0.03f, -0.1f), tip * new Vector3(-1f, -0.1f, ctx.Range(-0.8f, 0.5f)), 0.55f, 0.065f);
                        break;
                    }
                    default: // shirt: a few rumpled sections tumbled together
                    {
                        for (int s = 0; s < ctx.RangeInt(3, 6); s++)
                            p.BevelBox(key,
                                g + new Vector3(ctx.Range(-0.08f, 0.08f), ctx.Range(-0.02f, 0.06f), ctx.Range(-0.08f, 0.08f)),
                                new Vector3(ctx.Range(0.12f, 0.24f), ctx.Range(0.04f, 0.09f), ctx.Range(0.12f, 0.22f)),
                                0.03f, Tumble(70f));
                        break;
                    }
                }
            }
            // Odd items off to the side.
            for (int i = 0; i < 2; i++)
            {
                float ang = ctx.Range(0f, 6.283f);
                float rad = ctx.Range(0.6f, 0.95f);
                var at = new Vector3(Mathf.Cos(ang) * rad, 0.03f, Mathf.Sin(ang) * rad);
                if (i == 0)
                    p.BevelBox(ctx.Pick(Cloth), at, new Vector3(0.09f, 0.07f, 0.08f), 0.03f, Tumble(30f));
                else
                    Limb("furn_cloth_grey", at, Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.forward, 0.28f, 0.03f);
            }
            // Occasionally a second, separate heap nearby.
            if (ctx.Chance(0.6f))
            {
                float ang = ctx.Range(0f, 6.283f);
                var at = new Vector3(Mathf.Cos(ang) * 0.85f, 0.025f, Mathf.Sin(ang) * 0.85f);
                Crumple(ctx.Pick(Cloth), at, 0.55f, 0.45f, 0.04f, Tumble(10f));
            }
            // A shoe on its side: rubber sole, cloth upper, toe cap and laces.
            {
                float ang = ctx.Range(0f, 6.283f);
                var at = new Vector3(Mathf.Cos(ang) * 0.75f, 0.06f, Mathf.Sin(ang) * 0.75f);
                // A roll of 80° about z lays the shoe on its side. The sole, upper and toe offsets
                // are all turned by this rotation.
                var lay = Quaternion.Euler(0f, ctx.Range(0f, 360f), 80f);
                p.BevelBox("furn_rubber", at + lay * new Vector3(0f, -0.045f, 0f),
                    new Vector3(0.11f, 0.03f, 0.28f), 0.01f, lay);
                p.BevelBox("furn_cloth_grey", at + lay * new Vector3(0f, 0.01f, -0.02f),
                    new Vector3(0.1f, 0.08f, 0.22f), 0.03f, lay);
                p.BevelBox("furn_rubber", at + lay * new Vector3(0f, -0.01f, 0.12f),
                    new Vector3(0.1f, 0.05f, 0.06f), 0.02f, lay);
                for (int s = 0; s < 3; s++)
                    p.Rod("furn_paper", at + lay * new Vector3(-0.035f, 0.05f, 0.02f + s * 0.03f),
                        at + lay * new Vector3(0.035f, 0.05f, 0.02f + s * 0.03f), 0.004f, 4, true);
            }
            p.RestOnFloor();
            // The box is 0.28 tall and centred at 0.14, so it spans from the floor up. RestOnFloor
            // runs first so this holds.
            p.Collide(new Vector3(0f, 0.14f, 0f), new Vector3(1.1f, 0.28f, 1.1f));
            return p;
        }

        /// <summary>An extinct fireplace: brick firebox, wood surround with a wood shelf, and
        /// two unburnt logs left on the grate.</summary>
        public static FurniturePiece ColdFireplace(TileBuildContext ctx)
        {
            var p = new FurniturePiece("cold_fireplace");
            // This sets the firebox's back wall; the brick lining is offset from this value.
            float back = -0.16f; // firebox back wall
            // Firebox: dark recess.
            p.BevelBox("home_firebox", new Vector3(0f, 0.44f, back + 0.12f), new Vector3(0.88f, 0.76f, 0.24f), 0.008f);
            // Surround: two piers, each a plinth, a shaft with reveal strips and a cap.
            float w = 0.36f;
            foreach (float sx in new[] { -1f, +1f })
            {
                // The piers sit at ±0.57, and each is 0.36 wide.
                float px = sx * 2.28f / 4f;
                p.BevelBox("furn_wood", new Vector3(px, 0.07f, 0.01f), new Vector3(w + 0.03f, 0.14f, 0.34f), 0.008f);
                p.BevelBox("furn_wood", new Vector3(px, 0.47f, 0f), new Vector3(w - 0.02f, 0.66f, 0.32f), 0.006f);
                foreach (float dx in new[] { -0.06f, 0f, 0.06f })
                    p.BevelBox("old_wood_dark", new Vector3(px + dx, 0.47f, 0.161f), new Vector3(0.02f, 0.54f, 0.004f), 0.002f);
                p.BevelBox("furn_wood", new Vector3(px, 0.83f, 0.01f), new Vector3(w + 0.02f, 0.05f, 0.34f), 0.008f);
            }
            // Lintel over the firebox (firebox top y = 0.82) and mantel shelf above it.
            p.BevelBox("furn_wood", new Vector3(0f, 1.00f, 0f), new Vector3(1.48f, 0.40f, 0.32f), 0.008f);
            p.BevelBox("furn_wood", new Vector3(0f, 1.00f, 0.165f), new Vector3(0.68f, 0.22f, 0.01f), 0.004f);
            Kit.Moulding(p, "furn_wood", 1.5f, 0.32f, 1.14f, 0.015f, 0.05f);
            p.BevelBox("furn_wood", new Vector3(0f, 1.23f, 0.03f), new Vector3(1.66f, 0.05f, 0.42f), 0.012f);
            // Firebricks lining the back and sides.
            foreach (float sx in new[] { -1f, +1f })
                p.BevelBox("home_firebrick", new Vector3(sx * 0.37f, 0.44f, back + 0.13f), new Vector3(0.04f, 0.72f, 0.2f), 0.004f,
                    Quaternion.Euler(0f, sx * 12f, 0f));
            // The back brick panel and the angled side panels all span 0.08 to 0.80 in height,
            // inside the firebox's 0.06 to 0.82.
            p.BevelBox("home_firebrick", new Vector3(0f, 0.44f, back + 0.03f), new Vector3(0.74f, 0.72f, 0.02f), 0.004f);
            // Grate: a line of bars across the firebox mouth at the hearth edge.
            foreach (float gx in new[] { -0.2f, -0.07f, 0.07f, 0.2f })
                p.Rod("pr_iron", new Vector3(gx, 0.10f, -0.08f), new Vector3(gx, 0.10f, 0.10f), 0.008f, 6, true);
            foreach (float gz in new[] { -0.06f, 0.08f })
                p.Rod("pr_iron", new Vector3(-0.24f, 0.10f, gz), new Vector3(0.24f, 0.10f, gz), 0.009f, 6, true);
            // Hearth stone, a floor plate in the firebox and a round plate under the grate.
            p.BevelBox("home_hearth", new Vector3(0f, 0.03f, 0.18f), new Vector3(1.6f, 0.06f, 0.72f), 0.008f);
            p.BevelBox("home_firebox", new Vector3(0f, 0.065f, 0.02f), new Vector3(0.78f, 0.01f, 0.18f), 0.008f);
            p.Cylinder("feat_sign", new Vector3(0f, 0.07f, 0f), 0.28f, 0.015f, 12, true, false);
            // Two unburnt logs lying across the grate.
            p.Rod("furn_wood", new Vector3(-0.25f, 0.13f, -0.02f), new Vector3(0.24f, 0.12f, 0.03f), 0.055f, 8, true);
            p.Rod("furn_wood", new Vector3(-0.20f, 0.17f, 0.06f), new Vector3(0.18f, 0.20f, -0.05f), 0.045f, 8, true);
            // There is no RestOnFloor here. Every part is placed with the hearth's underside at 0,
            // so these boxes are already floor-relative. The second box matches the hearth stone.
            p.Collide(new Vector3(0f, 0.60f, 0f), new Vector3(1.5f, 1.2f, 0.32f));
            p.Collide(new Vector3(0f, 0.03f, 0.18f), new Vector3(1.6f, 0.06f, 0.72f));
            return p;
        }

        /// <summary>A heap of office chairs: some lying on their backs or sides, the rest
        /// flipped and tumbled, stacked higher on top of them.</summary>
        public static FurniturePiece ChairPile(TileBuildContext ctx)
        {
            var p = new FurniturePiece("chair_pile");
            int count = ctx.RangeInt(5, 8);
            for (int i = 0; i < count; i++)
            {
                // The first three lie at the bottom; each later group sits one layer higher.
                int style = i < 3 ? 0 : i < 6 ? 1 : 2;
                // Ground chairs are either upright or turned by 90° about x or z. Higher chairs
                // are flipped or strongly tipped and rolled up to 40°.
                Quaternion r = style == 0
                    ? Quaternion.Euler(ctx.Chance(0.5f) ? 0f : ctx.Pick(90f, -90f), 0f, ctx.Chance(0.4f) ? ctx.Pick(90f, -90f) : 0f)
                    : Quaternion.Euler(ctx.Pick(180f, 120f, 70f, -110f), 0f, ctx.Range(-40f, 40f));
                var chair = OfficePieces.Chair(ctx, r);
                // This is the lowest point of the rotated chair's bounds. Subtracting it below
                // puts that point on the ground before the layer lift is added.
                float g = chair.BoundsCenter.y - chair.BoundsSize.y / 2f; // mesh floor = world ground
                float ang = ctx.Range(0f, 6.283f);
                // Ground chairs ring the centre at 0.3 to 0.6, and higher layers gather within
                // 0.35 so they land on top.
                float rad = style == 0 ? ctx.Range(0.3f, 0.6f) : ctx.Range(0f, 0.35f);
                var at = new Vector3(Mathf.Cos(ang) * rad, -g + style * 0.45f, Mathf.Sin(ang) * rad);
                p.Merge(chair, at, ctx.Range(0f, 360f));
            }
            // Any colliders held so far are dropped and replaced with one box fitted to the whole
            // merged heap.
            p.Cols.Clear();
            p.CollideBounds();
            return p;
        }
    }
}
