/*
 * Builds two office furniture pieces out of boxes, rods and merged cabinets, and registers the
 * wood and binder materials the bookcase uses. RegisterMaterials stores each material under a
 * string key, and Bookcase refers to materials only through those keys. Both builders draw their
 * random choices from the TileBuildContext passed in: binder count and colour, a loose paper and
 * the cabinet pairing.
 */
using UnityEngine;
using static BackroomsLevel0.OfficePieces;

namespace BackroomsLevel0
{
    // Large-furniture clusters: a lawyer's bookcase (wood carcase, shelf
    // boards, binder spines, hinged doors) and joined double filing cabinets.
    internal static class OfficeReferencePieces
    {
        /// <summary>
        /// Keys passed to MaterialLibrary and to the piece primitives in place of material objects.
        /// </summary>
        private const string Wood = "off_bookwood";
        private const string WoodDark = "off_bookwood_dark";
        private const string BinderA = "off_binder_a";
        private const string BinderB = "off_binder_b";

        public static void RegisterMaterials()
        {
            // The woods pass a GameWood value where the binders pass null, and the binders get a
            // flat colour instead of a wood tint.
            MaterialLibrary.Register(Wood, GameWood.Maple, GameWood.Smooth(0.4f), 0f, false, GameWood.Tint(new Color(0.62f, 0.43f, 0.27f)));
            MaterialLibrary.Register(WoodDark, GameWood.MapleDark, GameWood.Smooth(0.35f), 0f, false, GameWood.Tint(new Color(0.36f, 0.24f, 0.15f)));
            MaterialLibrary.Register(BinderA, null, 0.3f, 0f, false, new Color(0.16f, 0.2f, 0.32f));
            MaterialLibrary.Register(BinderB, null, 0.3f, 0f, false, new Color(0.5f, 0.48f, 0.44f));
        }

        // 0.9 x 1.9 x 0.4 lawyer's shelf on a dark plinth. Doors close the
        // bottom and top cases; the middle shelves hold binder spines.
        public static FurniturePiece Bookcase(TileBuildContext ctx)
        {
            var p = new FurniturePiece("off_bookcase");
            // boardT is the thickness of every board, so interiorW is 0.9 - 0.05 = 0.85 between
            // the side panels.
            float boardT = 0.025f;
            float top = 1.9f;
            // h1 and h2 split the height into a closed lower case, two open middle shelves and a
            // closed upper case.
            float h1 = 0.8f;
            float h2 = 1.5f;
            float interiorW = 0.9f - 2f * boardT;

            void Doors(float ya, float yb)
            {
                // Two doors, each with a pivot rod handle.
                float dw = (interiorW - 0.008f) / 2f;
                // For the bottom call (0.095 to 0.8), each door is 0.421 wide and 0.697 tall,
                // leaving 8 mm gaps.
                float dh = yb - ya - 0.008f;
                float yc = (ya + yb) / 2f;
                foreach (float sgn in new float[] { -1f, 1f })
                {
                    // At x = ±0.2125 with z 0.19, each 2 cm door sits flush with the carcase front
                    // at 0.2.
                    float x = sgn * (dw / 2f + 0.002f);
                    p.Top(Wood, new Vector3(x, yc, 0.19f), new Vector3(dw, dh, 0.02f), 0.004f);
                    // The handle sits 5 cm in from the door's inner edge, near x ±0.052, and
                    // sticks out from z 0.20 to 0.225.
                    p.Rod(WoodDark, new Vector3(x - sgn * (dw / 2f - 0.05f), yc, 0.20f), new Vector3(x - sgn * (dw / 2f - 0.05f), yc, 0.225f), 0.012f, 10);
                }
            }

            // Carcase and framing
            p.Top(Wood, new Vector3(-0.9f / 2f + boardT / 2f, top / 2f, 0f), new Vector3(boardT, top, 0.4f), 0.004f);
            p.Top(Wood, new Vector3(0.9f / 2f - boardT / 2f, top / 2f, 0f), new Vector3(boardT, top, 0.4f), 0.004f);
            // The top overhangs the sides and the depth by 1 cm on each side.
            p.Top(Wood, new Vector3(0f, top - boardT / 2f, 0f), new Vector3(0.9f + 0.02f, boardT, 0.42f), 0.005f);
            // The plinth spans z -0.19 to 0.17, so it is set back 3 cm from the front.
            p.Top(WoodDark, new Vector3(0f, 0.07f / 2f, -0.01f), new Vector3(interiorW, 0.07f, 0.4f - 0.04f), 0.003f);
            p.Top(WoodDark, new Vector3(0f, top / 2f, -0.4f / 2f + 0.006f), new Vector3(interiorW, top, 0.012f), 0.002f);
            // Board tops land at y+0.025 (0.095, 0.825, 1.175 and 1.525), which the door and
            // binder heights below reuse.
            foreach (float y in new float[] { 0.07f, h1, (h1 + h2) / 2f, h2 })
            {
                p.Top(Wood, new Vector3(0f, y + boardT / 2f, 0f), new Vector3(interiorW, boardT, 0.38f), 0.003f);
            }

            Doors(0.07f + boardT, h1);
            Doors(h2 + boardT, top - boardT);

            // Middle shelves: a row of binder spines, 3-6 per shelf.
            foreach (float plankTop in new float[] { h1 + boardT, (h1 + h2) / 2f + boardT })
            {
                float x = -interiorW / 2f + 0.02f;
                // The clear height between shelf boards is 0.325, and minus 3 cm of headroom that
                // gives 0.295, just under the 0.3 spine cap.
                float gaps = (h1 + h2) / 2f - h1 - boardT - 0.03f;
                int n = ctx.RangeInt(3, 7);
                // One colour is chosen per shelf, so every spine on a shelf matches.
                string binder = ctx.Chance(0.5f) ? BinderA : BinderB;
                // The row starts at x -0.405 and advances 0.06 per spine, and it also stops once x
                // reaches 0.325.
                for (int i = 0; i < n && x < 0.325f; i++)
                {
                    float w = 0.06f;
                    float hh = Mathf.Min(0.3f, gaps);
                    p.Top(binder, new Vector3(x + w / 2f, plankTop + hh / 2f, 0.01f),
                        new Vector3(w - 0.004f, hh, 0.27f), 0.005f);
                    x += w;
                }
                // A leaf is added only if the row ended before x 0.275. It is placed 8 cm past the
                // last spine and tilted 14 degrees.
                if (ctx.Chance(0.6f) && x < 0.275f)
                {
                    // a loose leaf leaning against the spines
                    p.Top("furn_paper", new Vector3(x + 0.08f, plankTop + 0.12f, 0.0f),
                        new Vector3(0.035f, 0.24f, 0.20f), 0.004f, Quaternion.Euler(0, 0f, -14f));
                }
            }

            // This spot sits on the lower middle shelf near the right side, clear of the binder
            // row's start.
            p.AddSpot(new Vector3(0.252f, h1 + boardT, 0.02f), ScrapKind.Tabletop);

            // A single box covers the whole 0.9 x 1.9 x 0.4 volume.
            p.Collide(new Vector3(0, top / 2f, 0), new Vector3(0.9f, top, 0.4f), 0f);
            return p;
        }

        // Two joined filing cabinets: a 4+4 pair, or a 4+2 pair that may
        // carry a box on the shorter cabinet.
        public static FurniturePiece FilingGroup(TileBuildContext ctx)
        {
            var group = new FurniturePiece("off_filing_group");
            // With a 30% chance both cabinets have four drawers. Otherwise the right cabinet has
            // two drawers.
            bool faceDown = ctx.Chance(0.3f);
            group.Merge(FilingCabinet(ctx, 4), new Vector3(-0.235f, 0f, 0f));
            // The cabinets are offset ±0.235, so their centres are 0.47 apart.
            group.Merge(FilingCabinet(ctx, faceDown ? 4 : 2), new Vector3(0.235f, 0f, 0f));
            if (!faceDown && ctx.Chance(0.4f))
            {
                // The box only appears in the 4+2 pairing and sits over the shorter right cabinet.
                group.VanillaBox(new Vector3(0.235f, 0.83f, 0f), new Vector3(0.4f, 0.26f, 0.32f), Quaternion.identity);
            }
            return group;
        }
    }
}
