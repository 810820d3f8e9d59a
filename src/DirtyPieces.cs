using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>Procedural dirty props.</summary>
    internal static class DirtyPieces
    {
        public const string Bag = "furn_trashbag";
        public const string BagWhite = "furn_trashbag_white";
        public const string CanRed = "furn_can_red";
        public const string CanBlue = "furn_can_blue";
        public const string BottleKey = "furn_bottle";

        /// <summary>A heap of trash bags with crumpled paper, cans, a carton, a bottle and a flattened box around it.</summary>
        public static FurniturePiece TrashPile(TileBuildContext ctx)
        {
            var p = new FurniturePiece("trash_pile");
            int bags = ctx.RangeInt(3, 6);
            float topY = 0f;
            // 1. The bags. The first sits near the centre, the next two ring it on the floor, and any further ones are
            //    stacked on top of the first.
            for (int i = 0; i < bags; i++)
            {
                string bag = ctx.Chance(0.2f) ? BagWhite : Bag;
                float w = ctx.Range(0.2f, 0.27f), d = ctx.Range(0.2f, 0.27f), h = ctx.Range(0.18f, 0.24f);
                // Stacked bags read topY, which bag 0 has already set by the time i reaches 3.
                bool later = i >= 3;
                // 2.4 radians, about 137.5 degrees, between successive bags keeps the two ringed
                // bags well apart.
                float ang = i * 2.4f + ctx.Range(-0.4f, 0.4f);
                float rad = i == 0 || later ? ctx.Range(0f, 0.08f) : ctx.Range(0.3f, 0.42f);
                float baseY = later ? topY - 0.12f : 0f;   // sink slightly into the bag below
                // d is the vertical size here (the Y of the Blob size), so the centre sits 0.55 of
                // it above the base.
                Vector3 center = new Vector3(Mathf.Cos(ang) * rad, baseY + d * 0.55f, Mathf.Sin(ang) * rad);
                Quaternion tilt = Quaternion.Euler(ctx.Range(-14f, 14f), ctx.Range(0f, 360f), ctx.Range(-14f, 14f));
                p.Blob(bag, center, new Vector3(w, d, h), ctx.RangeInt(0, 100000), 0.12f, 0.3f, tilt);
                // Only the first bag sets topY, so every stacked bag (index 3 and up) gets the
                // same base, 0.12 below the first bag's top. Stacked bags do not pile on each
                // other. Example: d = 0.24 gives a centre y of 0.132, topY 0.324 and a stacked
                // base of 0.204.
                if (i == 0) topY = center.y + d * 0.8f;
                // This is the top of the bag along its own tilted up axis. The neck, handles and
                // knots all hang off this point.
                Vector3 plane = center + tilt * new Vector3(0f, d * 1.02f, 0f);
                p.Top(bag, plane, new Vector3(0.07f, 0.08f, 0.065f), 0.028f, tilt);
                Vector3 fold = plane + tilt * new Vector3(0f, 0.035f, 0f);
                p.Rod(bag, fold, plane + tilt * new Vector3(0.08f, 0.1f, 0.03f), 0.013f, 8, true);
                p.Rod(bag, fold, plane + tilt * new Vector3(-0.07f, 0.11f, -0.03f), 0.013f, 8, true);
                // Knots at the handle ends.
                p.Top(bag, plane + tilt * new Vector3(0.08f, 0.1f, 0.03f), new Vector3(0.03f, 0.02f, 0.03f), 0.009f, tilt);
                p.Top(bag, plane + tilt * new Vector3(-0.07f, 0.11f, -0.03f), new Vector3(0.03f, 0.02f, 0.03f), 0.009f, tilt);
            }

            // 2. Crumpled paper: seven clumps of three scraps each.
            for (int i = 0; i < 7; i++)
            {
                Vector3 onPile = new Vector3(ctx.Range(-0.85f, 0.85f), 0.035f, ctx.Range(-0.75f, 0.75f));
                float size = ctx.Range(0.05f, 0.08f);
                for (int s = 0; s < 3; s++)
                    p.Top("furn_paper", onPile + new Vector3(ctx.Range(-0.012f, 0.012f), ctx.Range(-0.008f, 0.01f), ctx.Range(-0.012f, 0.012f)),
                        new Vector3(size, size * 0.8f, size * 0.9f), 0.018f,
                        Quaternion.Euler(ctx.Range(0f, 360f), ctx.Range(0f, 360f), ctx.Range(0f, 360f)));
            }

            // 3. Cans, either crushed flat or lying on their side.
            string[] cans = { CanRed, CanBlue, "furn_metal" };
            for (int i = 0; i < 4; i++)
            {
                string can = ctx.Pick(cans);
                Vector3 pos = new Vector3(ctx.Range(-0.8f, 0.8f), 0.033f, ctx.Range(-0.7f, 0.7f));
                Vector3 side = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.right;
                if (ctx.Chance(0.35f))
                {
                    // Crushed flat.
                    p.Top(can, pos + Vector3.down * 0.02f, new Vector3(0.12f, 0.025f, 0.075f), 0.008f,
                        Quaternion.LookRotation(Vector3.Cross(side, Vector3.up)));
                    // Flattened cans get no rims or nozzle.
                    continue;
                }
                // Lying on its side.
                p.Rod(can, pos - side * 0.055f, pos + side * 0.055f, 0.033f, 12, true);
                // Metal rims at both ends and a small nozzle.
                p.Rod("furn_metal", pos - side * 0.062f, pos - side * 0.054f, 0.031f, 12, true);
                p.Rod("furn_metal", pos + side * 0.054f, pos + side * 0.062f, 0.029f, 12, true);
                p.Top("furn_metal", pos + side * 0.064f + Vector3.up * 0.01f, new Vector3(0.004f, 0.012f, 0.02f), 0.002f,
                    Quaternion.LookRotation(side));
            }

            // 4. A paper tube on its side with a plastic end and a thin plastic stub.
            Vector3 crPos = new Vector3(ctx.Range(-0.7f, 0.7f), 0.045f, ctx.Range(0.4f, 0.75f));
            Vector3 crAxis = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.right;
            p.Rod("furn_paper", crPos - crAxis * 0.08f, crPos + crAxis * 0.08f, 0.042f, 12, true);
            p.Rod("furn_plastic", crPos + crAxis * 0.08f, crPos + crAxis * 0.095f, 0.046f, 12, true);
            p.Rod("furn_plastic", crPos + crAxis * 0.095f, crPos + crAxis * 0.15f, 0.004f, 4, true);

            // 5. A bottle on its side: body, neck and cap.
            Vector3 bp = new Vector3(ctx.Range(-0.7f, 0.7f), 0.035f, ctx.Range(-0.75f, -0.4f));
            Vector3 bAxis = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.right;
            p.Rod(BottleKey, bp - bAxis * 0.1f, bp + bAxis * 0.06f, 0.034f, 10, true);
            p.Rod(BottleKey, bp + bAxis * 0.06f, bp + bAxis * 0.11f, 0.015f, 8, true);
            // Cap.
            p.Rod(CanRed, bp + bAxis * 0.11f, bp + bAxis * 0.125f, 0.016f, 8, true);

            // 6. A few flat scraps on the floor.
            for (int i = 0; i < 3; i++)
                p.Top(ctx.Pick(new[] { CanRed, CanBlue, "furn_paper" }),
                    new Vector3(ctx.Range(-0.8f, 0.8f), 0.003f, ctx.Range(-0.7f, 0.7f)),
                    new Vector3(ctx.Range(0.08f, 0.16f), 0.004f, ctx.Range(0.05f, 0.1f)), 0.008f, Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f));

            // 7. A flattened cardboard box with one flap bent up.
            Quaternion boxRot = Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f);
            Vector3 boxPos = new Vector3(ctx.Range(-0.45f, 0.45f), 0f, ctx.Range(0.5f, 0.75f));
            // Centred at half the 0.04 thickness, so the box's underside is on the floor.
            p.Top("furn_cardboard", boxPos + Vector3.up * 0.02f, new Vector3(0.38f, 0.04f, 0.38f), 0.008f, boxRot);
            p.Top("furn_cardboard", boxPos + boxRot * new Vector3(0f, 0.12f, -0.27f), new Vector3(0.38f, 0.008f, 0.38f), 0.008f,
                boxRot * Quaternion.Euler(-35f, 0f, 0f));

            p.RestOnFloor();
            // A fixed box from the floor up to 0.6. It does not follow the random bag count or
            // stack height.
            p.Collide(new Vector3(0f, 0.3f, 0f), new Vector3(1.1f, 0.6f, 1f), 0f);
            return p;
        }

        private static readonly string[] Cloth = { "furn_cloth_denim", "furn_cloth_grey", "furn_cloth_red", "furn_cloth_olive", "furn_fabric_warm" };

        /// <summary>Clothes dumped in a heap, with socks and a single shoe around it.</summary>
        public static FurniturePiece ClothesPile(TileBuildContext ctx)
        {
            var p = new FurniturePiece("clothes_pile");

            // Height of the heap: highest at the centre, falling to zero 0.55 from it.
            float Mound(float x, float z) => Mathf.Max(0f, 0.28f * (1f - Mathf.Sqrt(x * x + z * z) / 0.55f));
            Quaternion Tumble(float max) => Quaternion.Euler(ctx.Range(-max, max), ctx.Range(0f, 360f), ctx.Range(-max, max));

            // A crumpled garment: 2-3 slabs along its length, each turned a little further than the last.
            void Crumple(string key, Vector3 w, float len, float wid, float thick, Quaternion y)
            {
                int n = ctx.RangeInt(2, 4);
                float piece = len / n;
                // Start half a slab in, so the first slab begins at the garment's end, len/2
                // behind w. Example: len 0.62 and n 2 give piece 0.31 and a first centre 0.155
                // behind w.
                Vector3 cursor = w - y * new Vector3(0f, 0f, len / 2f - piece / 2f);
                Quaternion twist = y;
                for (int j = 0; j < n; j++)
                {
                    // Each slab is 15% longer than its step, so neighbours still overlap after
                    // turning. Rounding is capped at 0.03.
                    p.Top(key, cursor, new Vector3(wid * ctx.Range(0.8f, 1.1f), thick, piece * 1.15f), Mathf.Min(thick * 0.45f, 0.03f), twist);
                    twist *= Quaternion.Euler(ctx.Range(-38f, 38f), ctx.Range(-30f, 30f), ctx.Range(-20f, 20f));
                    // The step uses the twist just updated, so each slab follows the cumulative
                    // bend of those before it.
                    cursor += twist * new Vector3(0f, 0f, piece);
                }
            }
            // Arms and legs: 2-3 rod segments, each bent a little away from the last.
            void Limb(string key, Vector3 from, Vector3 dir, float len, float rad)
            {
                int n = ctx.RangeInt(2, 4);
                Vector3 prev = from;
                for (int j = 0; j < n; j++)
                {
                    dir = Quaternion.Euler(ctx.Range(-25f, 25f), ctx.Range(-50f, 50f), 0f) * dir;
                    // Clamping before normalizing keeps segments from pointing steeply up or down.
                    // dir carries over between segments, so each bend builds on the last.
                    dir.y = Mathf.Clamp(dir.y, -0.5f, 0.4f);
                    Vector3 next = prev + dir.normalized * (len / n);
                    p.Rod(key, prev, next, rad * ctx.Range(0.85f, 1.05f), 7, true);
                    prev = next;
                }
            }

            // 1. Garments of four kinds scattered over the heap.
            int garments = ctx.RangeInt(7, 11);
            for (int i = 0; i < garments; i++)
            {
                string key = ctx.Pick(Cloth);
                // Bias toward the middle: a pile, not a fringe.
                float a = ctx.Range(0f, 6.283f), rr = ctx.Range(0f, 0.5f);
                float x = Mathf.Cos(a) * rr, z = Mathf.Sin(a) * rr;
                // Mound peaks at 0.28 and falls linearly to zero at 0.55. With rr at most 0.5, its
                // lowest value here is about 0.025. Example: at radius 0.275 it is 0.14, then
                // scaled by 0.4-1 and lifted 0.03.
                Vector3 w = new Vector3(x, Mound(x, z) * ctx.Range(0.4f, 1f) + 0.03f, z);
                Quaternion y = Tumble(48f);
                int kind = ctx.RangeInt(0, 4);
                if (kind == 0)
                {
                    // A dropped sweater / dress / jumper / hoodie.
                    Crumple(key, w, 0.62f, 0.48f, 0.045f, y);
                    Limb(key, w + y * new Vector3(0.22f, 0.02f, 0.2f), y * new Vector3(1f, 0.1f, 0.3f), 0.2f, 0.06f);
                    Limb(key, w + y * new Vector3(-0.22f, 0.02f, 0.2f), y * new Vector3(-1f, -0.1f, 0.4f), 0.2f, 0.06f);
                }
                else if (kind == 1)
                {
                    // A pair of jeans: waist and two legs.
                    p.Soft("furn_cloth_denim", w, new Vector3(0.42f, 0.09f, 0.3f), 0.035f, y);
                    Limb("furn_cloth_denim", w + y * new Vector3(-0.1f, 0f, 0.12f), y * new Vector3(ctx.Range(-0.6f, 0.2f), 0.05f, 1f), 0.75f, 0.085f);
                    Limb("furn_cloth_denim", w + y * new Vector3(0.1f, 0f, 0.12f), y * new Vector3(ctx.Range(0.3f, 1.2f), 0f, ctx.Range(-0.4f, 0.8f)), 0.7f, 0.085f);
                }
                else if (kind == 2)
                {
                    // A thicker sweater with a bunched lump on it and long sleeves.
                    Crumple(key, w, 0.62f, 0.55f, 0.08f, y);
                    p.Top(key, w + y * new Vector3(ctx.Range(-0.1f, 0.1f), 0.07f, -0.3f), new Vector3(0.28f, 0.14f, 0.22f), 0.06f, y * Tumble(35f));
                    Limb(key, w + y * new Vector3(0.26f, 0.03f, -0.1f), y * new Vector3(1f, -0.2f, ctx.Range(-0.5f, 0.8f)), 0.55f, 0.065f);
                    Limb(key, w + y * new Vector3(-0.26f, 0.03f, -0.1f), y * new Vector3(-1f, -0.1f, ctx.Range(-0.8f, 0.5f)), 0.55f, 0.065f);
                }
                else
                {
                    // A loose bundle of ragged slabs at slight offsets.
                    for (int j = 0; j < ctx.RangeInt(3, 6); j++)
                        p.Top(key, w + new Vector3(ctx.Range(-0.08f, 0.08f), ctx.Range(-0.02f, 0.06f), ctx.Range(-0.08f, 0.08f)),
                            new Vector3(ctx.Range(0.12f, 0.24f), ctx.Range(0.04f, 0.09f), ctx.Range(0.12f, 0.22f)), 0.03f, Tumble(70f));
                }
            }

            // 2. Socks: one balled up, one lying stretched out.
            for (int i = 0; i < 2; i++)
            {
                float a = ctx.Range(0f, 6.283f);
                // Socks (0.6-0.95), the side garment (0.85) and the shoe (0.75) all sit beyond
                // 0.55, where the mound is zero, so they lie at floor height.
                float r = ctx.Range(0.6f, 0.95f);
                Vector3 w = new Vector3(Mathf.Cos(a) * r, 0.03f, Mathf.Sin(a) * r);
                if (i == 0)
                    p.Top(ctx.Pick(Cloth), w, new Vector3(0.09f, 0.07f, 0.08f), 0.03f, Tumble(30f));
                else
                    Limb("furn_cloth_grey", w, Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.forward, 0.28f, 0.03f);
            }

            // 3. Sometimes a crumpled garment off to the side.
            if (ctx.Chance(0.6f))
            {
                float a = ctx.Range(0f, 6.283f);
                Vector3 w = new Vector3(Mathf.Cos(a) * 0.85f, 0.025f, Mathf.Sin(a) * 0.85f);
                Crumple(ctx.Pick(Cloth), w, 0.55f, 0.45f, 0.04f, Tumble(10f));
            }

            // 4. A single shoe on its side: sole, upper, toe cap and laces.
            float sa = ctx.Range(0f, 6.283f);
            Vector3 sw = new Vector3(Mathf.Cos(sa) * 0.75f, 0.06f, Mathf.Sin(sa) * 0.75f);
            // 80 degrees about Z lays the shoe nearly on its side. Sole, upper, toe cap and lace
            // offsets are all in this tilted frame.
            Quaternion tilt = Quaternion.Euler(0f, ctx.Range(0f, 360f), 80f);
            p.Top("furn_rubber", sw + tilt * new Vector3(0f, -0.045f, 0f), new Vector3(0.11f, 0.03f, 0.28f), 0.01f, tilt);
            p.Soft("furn_cloth_grey", sw + tilt * new Vector3(0f, 0.01f, -0.02f), new Vector3(0.1f, 0.08f, 0.22f), 0.03f, tilt);
            p.Top("furn_rubber", sw + tilt * new Vector3(0f, -0.01f, 0.12f), new Vector3(0.1f, 0.05f, 0.06f), 0.02f, tilt);
            for (int i = 0; i < 3; i++)
                p.Rod("furn_paper", sw + tilt * new Vector3(-0.035f, 0.05f, 0.02f + i * 0.03f),
                    sw + tilt * new Vector3(0.035f, 0.05f, 0.02f + i * 0.03f), 0.004f, 4, true);

            p.RestOnFloor();
            // One collider for the whole heap, centred on the pile.
            p.Collide(new Vector3(0f, 0.14f, 0f), new Vector3(1.1f, 0.28f, 1.1f), 0f);
            return p;
        }

        /// <summary>A cold fireplace: wooden surround, firebrick opening, iron grate, two logs and a hearth.</summary>
        public static FurniturePiece ColdFireplace(TileBuildContext ctx)
        {
            var p = new FurniturePiece("cold_fireplace");
            // Firebox and firebrick depths are measured from this setback behind the surround's
            // centre.
            const float z = -0.16f;

            // Firebox back behind the opening.
            p.Top("home_firebox", new Vector3(0f, 0.44f, z + 0.12f), new Vector3(0.88f, 0.76f, 0.24f), 0.008f);

            // Two wooden side pillars, each with a plinth, a panel and a cap.
            float w = 0.36f;
            foreach (float x in new[] { -1f, 1f })
            {
                // Pillar centres are at plus and minus 0.57.
                float cx = x * 2.28f / 4f;
                p.Top("furn_wood", new Vector3(cx, 0.07f, 0.01f), new Vector3(w + 0.03f, 0.14f, 0.34f), 0.008f);
                // A panel depth of 0.32 puts its front face at z 0.16. The grain slats at 0.161
                // sit just in front of it.
                p.Top("furn_wood", new Vector3(cx, 0.47f, 0f), new Vector3(w - 0.02f, 0.66f, 0.36f - 0.04f), 0.006f);
                // Plank grain: three dark slats on the front of each panel.
                foreach (float gx in new[] { -0.06f, 0f, 0.06f })
                    p.Top("old_wood_dark", new Vector3(cx + gx, 0.47f, 0.161f),
                        new Vector3(0.02f, 0.54f, 0.004f), 0.002f);
                p.Top("furn_wood", new Vector3(cx, 0.83f, 0.01f), new Vector3(w + 0.02f, 0.05f, 0.34f), 0.008f);
            }

            // Lintel across the top.
            p.Top("furn_wood", new Vector3(0f, 1f, 0f), new Vector3(1.92f - 0.44f, 1f - 0.6f, 0.36f - 0.04f), 0.008f);
            // The lintel's front face is at 0.16, so this panel at 0.165 sits just proud of it.
            p.Top("furn_wood", new Vector3(0f, 1f, 0.16f + 0.005f), new Vector3(1.92f - 1.24f, 1f - 0.6f - 0.18f, 0.01f), 0.004f);
            // Moulding under the mantel shelf.
            Kit.Moulding(p, "furn_wood", 1.92f - 0.42f, 0.36f - 0.04f, 1.2f - 0.06f, 0.015f, 0.05f, false);
            p.Top("furn_wood", new Vector3(0f, 1.23f, 0.03f), new Vector3(1.92f - 0.26f, 0.05f, 0.36f + 0.06f), 0.012f);

            // Firebrick jambs either side of the opening, angled slightly.
            foreach (float x in new[] { -1f, 1f })
                p.Top("home_firebrick", new Vector3(x * 0.37f, 0.44f, z + 0.13f), new Vector3(0.04f, 1.2f - 0.48f, 0.36f - 0.16f), 0.004f,
                    Quaternion.Euler(0f, x * 12f, 0f));

            // Firebrick back wall.
            p.Top("home_firebrick", new Vector3(0f, 0.44f, z + 0.03f), new Vector3(0.74f, 1.2f - 0.48f, 0.02f), 0.004f);

            // Iron grate bars.
            foreach (float rx in new[] { -0.2f, -0.07f, 0.07f, 0.2f })
                p.Rod("pr_iron", new Vector3(rx, 0.1f, -0.08f), new Vector3(rx, 0.1f, 0.1f), 0.008f, 6);

            // Grate cross bars, then the low hearth in front of the opening.
            foreach (float rz in new[] { -0.06f, 0.08f })
                p.Rod("pr_iron", new Vector3(-0.16f - 0.08f, 0.1f, rz), new Vector3(0.16f + 0.08f, 0.1f, rz), 0.009f, 6);
            // The hearth collider further down repeats this centre and size, with its y at half
            // the height. Change both together.
            p.Top("home_hearth", new Vector3(0f, 0.03f, 0.18f), new Vector3(2f - 0.4f, 0.06f, 0.9f - 0.18f), 0.008f);
            p.Top("home_firebox", new Vector3(0f, 0.065f, 0.02f), new Vector3(0.78f, 0.01f, 0.36f - 0.18f), 0.008f);

            p.Cylinder("feat_sign", new Vector3(0f, 0.07f, 0f), 0.28f, 0.015f, 12, true);
            p.Rod("furn_wood", new Vector3(-0.25f, 0.13f, -0.02f), new Vector3(0.24f, 0.12f, 0.03f), 0.055f, 8);
            p.Rod("furn_wood", new Vector3(-0.2f, 0.17f, 0.06f), new Vector3(0.18f, 0.2f, -0.05f), 0.045f, 8);
            // Spans from the floor up to 1.2 (centre at half the height), 1.5 wide and 0.32 deep.
            p.Collide(new Vector3(0f, 1.2f / 2f, 0f), new Vector3(1.6f - 0.1f, 1.2f, 0.32f), 0f);
            // Separate collider for the hearth.
            p.Collide(new Vector3(0f, 0.06f / 2f, 0.18f), new Vector3(2f - 0.4f, 0.06f, 0.9f - 0.18f), 0f);
            return p;
        }

        /// <summary>Office chairs in a heap.</summary>
        public static FurniturePiece ChairPile(TileBuildContext ctx)
        {
            var p = new FurniturePiece("chair_pile");
            int n = ctx.RangeInt(5, 8);
            for (int i = 0; i < n; i++)
            {
                // The first three lie on the floor, some on their sides; the rest are tipped over and stacked higher.
                int band = i < 3 ? 0 : (i < 6 ? 1 : 2);   // 0 on the floor, 1 and 2 stacked higher
                Quaternion rot = band == 0
                    ? Quaternion.Euler(ctx.Chance(0.5f) ? 0f : ctx.Pick(90f, -90f), 0f, ctx.Chance(0.4f) ? ctx.Pick(90f, -90f) : 0f)
                    : Quaternion.Euler(ctx.Pick(180f, 120f, 70f, -110f), 0f, ctx.Range(-40f, 40f));
                FurniturePiece chair = OfficePieces.Chair(ctx, rot);
                // This is the lowest point of the rotated chair relative to its own origin.
                // Subtracting it in pos.y puts that point at band * 0.45, so band 0 touches the
                // floor and bands 1 and 2 start at 0.45 and 0.9. Example: bottom -0.3 in band 1
                // gives pos.y 0.75.
                float bottom = chair.BoundsCenter.y - chair.BoundsSize.y / 2f;
                float ang = ctx.Range(0f, 6.283f);
                // Floor chairs ring the centre at 0.3-0.6. Stacked ones stay within 0.35 so they
                // land on the heap.
                float rad = band == 0 ? ctx.Range(0.3f, 0.6f) : ctx.Range(0f, 0.35f);
                Vector3 pos = new Vector3(Mathf.Cos(ang) * rad, -bottom + band * 0.45f, Mathf.Sin(ang) * rad);
                p.Merge(chair, pos, ctx.Range(0f, 360f));
            }
            // Drop the colliders gathered so far and use a single box over the merged bounds, so
            // the heap has one collider whatever the chair count.
            p.Cols.Clear();
            p.CollideBounds();
            return p;
        }
    }
}
