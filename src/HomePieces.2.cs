using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The pieces a home zone is made of. They are real flat geometry, not
    /// props: built from boxes, rods and lathed profiles, with their own
    /// collision.
    /// </summary>
    internal static class HomePieces
    {
        const string White = "home_trim";

        // The CRT glass is scaled by this on top of the mesh scale.
        internal const float TvSize = 0.75f;

        // Dark stained wood for the TV cabinet.
        internal const string StandWood = "furn_walnut";

        // Brings the imported TV model to world units.
        internal const float TvMeshScale = 0.0128f;

        // Roll applied to the TV model about its forward axis.
        internal const float TvRoll = 90f;

        internal const string TvScreenMesh = "tv_screen.mesh";

        internal const string VanillaTvMarker = "VanillaTv";

        // A plain box. Collidable, and nothing on it.
        public static FurniturePiece Block(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("block");

            float w = ctx.Range(0.6f, 0.9f);
            float h = ctx.Range(0.4f, 0.6f);
            float d = ctx.Range(0.5f, 0.8f);
            // The box is raised by half its height so that its bottom rests at y = 0, whatever
            // height is rolled.
            piece.BevelBox(ctx.Biome.TrimKey, new Vector3(0f, h / 2f, 0f),
                           new Vector3(w, h, d), 0.02f);
            // The bounds are taken after the box is added, so they match the random size.
            piece.CollideBounds();
            return piece;
        }

        // The console with a flat set standing on it.
        public static FurniturePiece TvStand(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("tv_stand");

            // Turned metal feet.
            Vector2[] tube = new Vector2[]
            {
                new Vector2(0.012f, 0f), new Vector2(0.020f, 0.08f), new Vector2(0.030f, 0.085f),
            };
            // The feet sit just inside the ±0.80 ends of the shelves.
            foreach (float x in new[] { -0.70f, 0.70f })
            {
                foreach (float z in new[] { -0.15f, 0.15f })
                {
                    piece.Lathe("furn_metal",
                                new Vector3(x, 0f, z), tube, 8, 0f);
                }
            }

            // Top and bottom shelves.
            piece.BevelBox("furn_wood", new Vector3(0f, 0.487f, 0f),
                           new Vector3(1.62f, 0.026f, 0.46f), 0.006f);
            piece.BevelBox("furn_wood", new Vector3(0f, 0.095f, 0f),
                           new Vector3(1.60f, 0.020f, 0.45f), 0.004f);

            // End panels and dividers.
            foreach (float side in new[] { -1f, 1f })
            {
                piece.BevelBox("furn_wood", new Vector3(side * 0.789f, 0.2925f, 0f),
                               new Vector3(0.022f, 0.415f, 0.45f), 0.004f);
                piece.BevelBox("furn_wood", new Vector3(side * 0.31f, 0.2925f, 0f),
                               new Vector3(0.020f, 0.395f, 0.44f), 0.003f);

                // Framed panel doors either side of the open middle, each with
                // a knob.
                float panelCx = side * 0.555f;
                Kit.PanelFront(piece, "furn_wood", new Vector3(panelCx, 0.2925f, 0.235f),
                               0.46f, 0.375f, 0.020f, 0.045f);
                Kit.Knob(piece, "furn_metal", new Vector3(side * 0.36f, 0.30f, 0.247f),
                         0.012f, 0.020f);
            }

            // Back: a dark stained panel.
            piece.BevelBox("old_wood_dark", new Vector3(0f, 0.2925f, -0.219f),
                           new Vector3(1.56f, 0.395f, 0.01f), 0.003f);

            // Middle shelf in the open bay.
            piece.BevelBox("furn_wood", new Vector3(0f, 0.29f, 0f),
                           new Vector3(0.6f, 0.016f, 0.42f), 0.003f);

            // Devices in the open bay.
            piece.BevelBox("furn_plastic", new Vector3(0f, 0.137f, 0.08f),
                           new Vector3(0.36f, 0.07f, 0.24f), 0.010f);
            piece.BevelBox("furn_rubber",  new Vector3(-0.08f, 0.327f, 0.05f),
                           new Vector3(0.36f, 0.06f, 0.26f), 0.008f);
            piece.BevelBox("furn_metal", new Vector3(-0.08f, 0.327f, 0.181f),
                           new Vector3(0.30f, 0.012f, 0.004f), 0.008f);

            // The set: foot, neck, body and glass.
            piece.BevelBox("furn_rubber",  new Vector3(0f, 0.510f, -0.05f),
                           new Vector3(0.36f, 0.02f, 0.20f), 0.006f);
            piece.BevelBox("furn_rubber",  new Vector3(0f, 0.600f, -0.08f),
                           new Vector3(0.08f, 0.18f, 0.04f), 0.008f);
            piece.BevelBox("furn_rubber",  new Vector3(0f, 0.970f, -0.080f),
                           new Vector3(1.25f, 0.74f, 0.06f), 0.010f);
            piece.BevelBox("furn_screen",  new Vector3(0f, 0.975f, -0.046f),
                           new Vector3(1.19f, 0.68f, 0.008f), 0.008f);

            // Placed just in front of the glass, so it is on the screen.
            piece.AddMarker("tv_screen", new Vector3(0f, 0.975f, -0.039f), new Vector2(1.17f, 0.66f));

            // The collider is 1.34 tall. That reaches the top of the set body (0.97 + 0.37) as
            // well as the console.
            piece.Collide(new Vector3(0f, 0.670f, 0f), new Vector3(1.6f, 1.34f, 0.45f));

            piece.AddSpot(new Vector3(0.55f, 0.51f, 0.10f), ScrapKind.Tabletop);
            return piece;
        }

        // The cabinet the CRT set stands on: side walls, framed doors either
        // side of an open middle bay, a back, and a shelf in the bay.
        public static FurniturePiece CrtTv(TileBuildContext ctx)
        {
            // The outer half-width and half-depth, and the cabinet top height. The doors, walls
            // and back are all worked out from these.
            const float halfW = 0.475f, halfD = 0.275f, top = 0.47f;

            // The body rises from a plinth on the floor.
            const float floor = 0.085f;

            var piece = new FurniturePiece("crt_tv");

            // Plinth, top, and the board the body rests on.
            piece.BevelBox(StandWood, new Vector3(0f, (floor - 0.015f) / 2f, 0.01f),
                           new Vector3(0.90f, floor - 0.015f, 0.51f), 0.006f);
            piece.BevelBox(StandWood, new Vector3(0f, 0.485f, 0f),
                           new Vector3(0.97f, 0.030f, 0.57f), 0.008f);
            piece.BevelBox(StandWood, new Vector3(0f, floor - 0.0075f, 0f),
                           new Vector3(0.95f, 0.015f, 0.55f), 0.008f);

            // With floor 0.085 and top 0.47, cy = 0.2775 and hIn = 0.385. The walls then fill
            // exactly the space from the board up to the top.
            float cy = (floor + top) / 2f;
            float hIn = top - floor;
            foreach (float side in new[] { -1f, 1f })
            {
                // Outer side wall, and the divider beside the open bay.
                piece.BevelBox(StandWood, new Vector3(side * (halfW - 0.015f), cy, 0f),
                               new Vector3(0.03f, hIn, 0.55f), 0.008f);
                piece.BevelBox(StandWood, new Vector3(side * 0.17f, cy, 0f),
                               new Vector3(0.02f, hIn, 0.54f), 0.008f);

                // Framed door between them, with its pull.
                float doorX = side * (0.17f + halfW - 0.03f) / 2f;
                float doorW = halfW - 0.03f - 0.17f - 0.012f;
                float doorH = hIn - 0.012f;
                piece.BevelBox(StandWood, new Vector3(doorX, cy, halfD - 0.008f),
                               new Vector3(doorW, doorH, 0.018f), 0.004f);
                // The inner panel is 0.06 narrower and 0.07 shorter than the frame, and it stands
                // 0.012 proud of it.
                piece.BevelBox(StandWood, new Vector3(doorX, cy, halfD + 0.004f),
                               new Vector3(doorW - 0.06f, doorH - 0.07f, 0.01f), 0.004f);
                piece.Rod("furn_metal", new Vector3(side * 0.2f, cy + 0.03f, halfD + 0.001f),
                          new Vector3(side * 0.2f, cy + 0.03f, halfD + 0.022f), 0.009f);
            }

            // Back panel.
            piece.BevelBox(StandWood, new Vector3(0f, cy, -halfD + 0.006f),
                           new Vector3(0.89f, hIn, 0.012f), 0.008f);

            // Shelf in the open bay.
            piece.BevelBox(StandWood, new Vector3(0f, 0.27f, -0.01f),
                           new Vector3(0.32f, 0.015f, 0.51f), 0.008f);

            // A small box on the shelf, its lid turned a little.
            Quaternion lidA = Quaternion.Euler(0, 9f, 0);
            var lid = new Vector3(0.015f, 0.287f, 0.05f);
            piece.BevelBox("furn_rubber", lid, new Vector3(0.139f, 0.019f, 0.076f), 0.002f, lidA);
            // The offset is turned by the same rotation as the lid, so the label stays on the
            // lid's front edge. 0.0385 is about half the lid's 0.076 depth.
            piece.BevelBox("furn_paper", lid + lidA * new Vector3(0, 0, 0.0385f),
                           new Vector3(0.100f, 0.012f, 0.002f), 0.008f, lidA);

            // The screen's footprint on the cabinet top.
            float screenW = 0.65555555f;
            float screenH = 0.6611111f;

            piece.AddMarker(VanillaTvMarker, new Vector3(0, 0.5f, -0.02f),
                            new Vector2(screenW, screenH));
            piece.AddMarker("tv_screen_always", new Vector3(0, 0.5f, -0.02f),
                            new Vector2(screenW, screenH));

            // Collision: a solid block covering the cabinet and the set on it.
            piece.Collide(new Vector3(0f, (0.5f + screenH) / 2f, 0f),
                          new Vector3(0.95f, 0.5f + screenH, 0.55f));
            return piece;
        }

        // Places the TV model: scaled, rolled, and lifted so its lowest point
        // sits at the origin.
        internal static Matrix4x4 TvGlassPlacement()
        {
            // TvSize multiplies on top of TvMeshScale, so changing either one changes the placed
            // size.
            float scale = TvMeshScale * TvSize;
            Quaternion roll = Quaternion.Euler(0f, 0f, TvRoll);
            Vector3 extents = TvMeshExtents;
            float height = Mathf.Abs((roll * extents).y);
            // The model's own half-height, rolled the same way as the model and scaled. This keeps
            // the lift correct for whatever roll is used.
            Vector3 offset = roll * new Vector3(0f, -extents.y, 0f) * scale;
            return Matrix4x4.Translate(new Vector3(0f, height * scale, 0f) + offset)
                 * Matrix4x4.Rotate(roll)
                 * Matrix4x4.Scale(Vector3.one * scale);
        }

        // Traffic sign: a post on a metal foot, with an octagonal sign plate.
        public static FurniturePiece StopSign(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("stop_sign");
            piece.BevelBox("furn_metal", new Vector3(0f, 0.015f, 0f),
                           new Vector3(0.36f, 0.030f, 0.36f), 0.006f);
            piece.BevelBox("furn_metal", new Vector3(0f, 1.125f, -0.04f),
                           new Vector3(0.055f, 2.25f, 0.055f), 0.008f);
            // Eight sides, turned 22.5 degrees so a flat edge is on top.
            piece.Plate("feat_stop", "furn_metal",
                        new Vector3(0f, 1.95f, 0f), 0.4f, 0.020f, 8, 22.5f);
            // The bracket is set behind the plate and joins it to the post.
            piece.BevelBox("furn_metal", new Vector3(0f, 1.95f, -0.025f),
                           new Vector3(0.05f, 0.10f, 0.03f), 0.008f);
            // The collider is a thin column the full height of the post. The plate overhang and
            // the base plate are wider than it.
            piece.Collide(new Vector3(0f, 1.125f, -0.02f),
                          new Vector3(0.20f, 2.25f, 0.20f));
            return piece;
        }

        // A bookshelf with random rows of books and the odd cardboard box.
        public static FurniturePiece Bookshelf(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("bookshelf");
            const float halfW = 0.45f, halfD = 0.16f;

            // Side uprights.
            foreach (float side in new[] { -1f, 1f })
            {
                piece.BevelBox("furn_wood",
                               new Vector3(side * (halfW - 0.011f), 0.95f, 0f),
                               new Vector3(0.022f, 1.898f, 0.32f), 0.004f);
            }

            // Back, as four dark panels.
            for (int i = 0; i < 4; i++)
            {
                // The inside width between the uprights is split into four. (0.9 - 0.044) / 4 =
                // 0.214 per panel, and a 0.003 gap is left between panels.
                float w = (2f * halfW - 0.044f) / 4f;
                piece.BevelBox("old_wood_dark",
                               new Vector3(-halfW + 0.022f + w * (i + 0.5f), 0.95f, -halfD + 0.009f),
                               new Vector3(w - 0.003f, 1.85f, 0.01f), 0.0025f);
            }

            // Plinth, cornice and top.
            piece.BevelBox("furn_wood", new Vector3(0f, 0.040f, halfD - 0.02f),
                           new Vector3(2f * halfW - 0.044f, 0.080f, 0.020f), 0.003f); // plinth
            Kit.Moulding(piece, "furn_wood", 2f * halfW, 2f * halfD, 0.08f, 0.008f, 0.030f, true);
            piece.BevelBox("furn_wood", new Vector3(0f, 1.888f, 0.004f),
                           new Vector3(2f * halfW + 0.030f, 0.024f, 2f * halfD + 0.018f), 0.005f); // top
            Kit.Moulding(piece, "furn_wood", 2f * halfW, 2f * halfD, 1.84f, 0.012f, 0.050f, false);

            piece.BevelBox("furn_wood", new Vector3(0f, 1.8250f, halfD - 0.008f),
                           new Vector3(2f * halfW - 0.044f, 0.050f, 0.016f), 0.003f);

            string[] card = new[]
            {
                "furn_cloth_red", "furn_cloth_olive", "furn_cloth_denim",
                "furn_cloth_mustard", "furn_cloth_cream", "furn_cloth_grey",
                "furn_fabric_warm",
            };
            // Five shelves; the top one stays empty.
            for (int s = 0; s < 5; s++)
            {
                // The decks are at 0.092, 0.447, 0.802, 1.157 and 1.512. The top one, s == 4, only
                // ever gets its board.
                float deck = 0.092f + s * 0.355f;
                // The shelf board and its front edge.
                piece.BevelBox("furn_wood", new Vector3(0f, deck - 0.009f, -0.004f),
                               new Vector3(2f * halfW - 0.044f, 0.018f, 2f * halfD - 0.03f), 0.003f);
                piece.BevelBox("furn_wood", new Vector3(0f, deck - 0.014f, halfD - 0.02f),
                               new Vector3(2f * halfW - 0.044f, 0.028f, 0.020f), 0.004f);
                // An empty shelf is skipped here before anything is drawn on it. When a shelf is
                // skipped, no random picks are made for its books or box.
                if (s == 4 || !ctx.Chance(0.8f)) { continue; }

                // A row of books from the left, the last one sometimes leaning.
                float lx = -halfW + 0.022f + 0.010f;
                int nCards = ctx.RangeInt(6, 16);
                // The row stops at the book count or when the left edge passes 0.368 (halfW -
                // 0.022 - 0.06), whichever comes first. A book that starts just before that limit
                // can still run past it.
                for (int c = 0; c < nCards && lx < halfW - 0.022f - 0.06f; c++)
                {
                    float cw = ctx.Range(0.025f, 0.050f), ch = ctx.Range(0.200f, 0.300f);
                    float cd = ctx.Range(0.170f, 0.230f);
                    // Only the last book in the row can lean. It is shifted 0.04 to the right so
                    // the tilted cover clears its neighbour.
                    bool tilted = c == nCards - 1 && ctx.Chance(0.5f);
                    Quaternion q = tilted ? Quaternion.Euler(0f, 0f, -18f) : Quaternion.identity;
                    Vector3 bp = new Vector3(lx + cw / 2f + (tilted ? 0.04f : 0f),
                                             deck + ch / 2f + 0.002f, 0.02f);
                    // The cover, and the page edges at the front.
                    piece.BevelBox(ctx.Pick(card), bp + q * new Vector3(0f, 0f, -0.004f),
                                   new Vector3(cw, ch, cd - 0.006f), 0.003f, q);
                    // The page edge is offset along the book's own rotation, so it follows a
                    // leaning book.
                    piece.Box("furn_paper", bp + q * new Vector3(0f, 0f, cd / 2f - 0.006f),
                              new Vector3(cw - 0.006f, ch - 0.008f, 0.006f), q);
                    lx += cw + 0.003f;
                }
                // The box needs the row to end before x = 0.2, leaving room for the 0.16-wide box
                // centred at 0.3.
                if (lx < halfW - 0.25f && ctx.Chance(0.5f))
                {
                    // A cardboard box with its lid, at the right end of the
                    // shelf.
                    var box = new Vector3(halfW - 0.15f, deck + 0.090f, 0.02f);
                    piece.BevelBox("furn_cardboard", box, new Vector3(0.16f, 0.180f, 0.20f), 0.006f);
                    piece.BevelBox("furn_cardboard", box + Vector3.up * 0.085f,
                                   new Vector3(0.165f, 0.012f, 0.205f), 0.003f);
                }
            }

            // The collider covers the whole carcass, including empty shelves. The spot at 0.82
            // sits just above the third deck.
            piece.Collide(new Vector3(0f, 0.95f, 0f), new Vector3(2f * halfW, 1.9f, 2f * halfD));
            piece.AddSpot(new Vector3(0f, 0.82f, 0.02f), ScrapKind.Small);
            return piece;
        }

        // A stack of one to three plastic totes.
        public static FurniturePiece Totes(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("totes");

            const float w = 0.58f, h = 0.3f;
            // The same lid colour is picked once here and used for every tote and handle in the
            // stack.
            int n = ctx.RangeInt(1, 4);
            string plain = ctx.Pick(new[] { "furn_plastic_blue", "furn_plastic_grey", "furn_plastic_green" });

            for (int i = 0; i < n; i++)
            {
                // Each tote rises 0.345. The shell is 0.3 tall and the lid adds 0.03, which leaves
                // a 0.015 gap between one lid and the next shell.
                float y = i * 0.345f;

                // Shell, then a contrast lid over its rim.
                piece.BevelBox("furn_plastic", new Vector3(0f, y + h / 2f, 0f),
                               new Vector3(w, h, 0.4f), 0.025f);
                piece.BevelBox(plain, new Vector3(0f, y + h + 0.015f, 0f),
                               new Vector3(w + 0.05f, 0.03f, 0.4f + 0.05f), 0.012f);

                // Handles in the same colour as the lid.
                foreach (float side in new[] { -1f, 1f })
                {
                    piece.BevelBox(plain,
                                   new Vector3(side * (w / 2f + 0.015f), y + h - 0.04f, 0f),
                                   new Vector3(0.03f, 0.05f, 0.12f), 0.008f);
                }
            }

            // The bounds are taken after all the totes are built, so the collider fits whatever
            // stack height was rolled.
            piece.CollideBounds();
            return piece;
        }

        // A washer and a dryer side by side.
        public static FurniturePiece LaundryPair(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("laundry");

            for (int m = 0; m < 2; m++)
            {
                // The cabinets are 0.68 wide and centred at ±0.36, so there is a 0.04 gap between
                // them. Together they span 1.40, which matches the collider width.
                float cx = (m == 0) ? -0.36f : 0.36f;
                // Only the left one has the detergent drawer.
                bool vat = m == 0;

                // Four rubber feet.
                foreach (float lx in new[] { -0.28f, 0.28f })
                {
                    foreach (float lz in new[] { -0.28f, 0.28f })
                    {
                        piece.Cylinder("furn_rubber",
                                       new Vector3(cx + lx, 0f, lz), 0.022f, 0.020f);
                    }
                }

                // Cabinet and top.
                Vector3 c = new Vector3(cx, 0.465f, 0f);
                piece.BevelBox(White, c, new Vector3(0.68f, 0.89f, 0.66f), 0.025f);
                piece.BevelBox(White, new Vector3(cx, 0.915f, 0.005f), new Vector3(0.69f, 0.020f, 0.67f), 0.008f);

                // Control panel, tilted back, with a display.
                piece.BevelBox(White, new Vector3(cx, 1.000f, -0.28f), new Vector3(0.68f, 0.16f, 0.1f), 0.03f, Quaternion.Euler(-12f, 0f, 0f));
                piece.BevelBox("furn_rubber", new Vector3(cx - 0.1f, 1.010f, -0.226f), new Vector3(0.20f, 0.06f, 0.006f), 0.002f, Quaternion.Euler(-12f, 0f, 0f));

                Kit.Knob(piece, "furn_metal", new Vector3(cx + 0.19f, 1.000f, -0.232f), 0.032f, 0.030f);
                // Two small buttons.
                foreach (float bx in new[] { 0.03f, 0.07f })
                {
                    Kit.Knob(piece, "furn_metal", new Vector3(cx + bx, 1.000f, -0.228f), 0.008f, 0.010f);
                }

                if (vat)
                {
                    // Detergent drawer with its handle.
                    piece.BevelBox(White, new Vector3(cx - 0.20f, 0.84f, 0.335f), new Vector3(0.22f, 0.07f, 0.012f), 0.006f);
                    piece.BevelBox("furn_plastic", new Vector3(cx - 0.20f, 0.835f, 0.343f), new Vector3(0.1f, 0.016f, 0.008f), 0.004f);
                }
                else
                {
                    // Four vent ribs.
                    for (int r = 0; r < 4; r++)
                    {
                        piece.BevelBox(White, new Vector3(cx, 0.820f + r * 0.018f, 0.333f),
                                       new Vector3(0.30f, 0.008f, 0.008f), 0.003f);
                    }
                }

                // The door: a steel ring, a seal and the glass.
                piece.Plate("furn_metal", "furn_metal", new Vector3(cx, 0.480f, 0.338f), 0.250f, 0.016f, 24);
                piece.Plate("furn_rubber", "furn_rubber",  new Vector3(cx, 0.480f, 0.350f), 0.215f, 0.010f, 24);
                piece.Plate("furn_screen", "furn_metal",  new Vector3(cx, 0.480f, 0.360f), 0.195f, 0.016f, 24);
                Kit.BarHandle(piece, "furn_metal", new Vector3(cx + 0.21f, 0.480f, 0.352f), 0.100f, true);

                // Kick strip.
                piece.BevelBox(White, new Vector3(cx, 0.060f, 0.334f), new Vector3(0.6f, 0.08f, 0.008f), 0.003f);
            }

            piece.Collide(new Vector3(0f, 0.54f, 0f), new Vector3(1.40f, 1.08f, 0.70f));

            // The spot is on the right machine's top, which finishes at 0.925.
            piece.AddSpot(new Vector3(0.36f, 0.91f, 0.10f), ScrapKind.Small);
            return piece;
        }

        // A water heater tank with its flue, pipes, gauges and controls.
        public static FurniturePiece WaterHeater(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("water_heater");

            // Base ring.
            piece.Lathe("furn_metal", Vector3.zero, new[] { new Vector2(0.33f, 0f), new Vector2(0.335f, 0.04f), new Vector2(0.325f, 0.045f) }, 20, 0.006f);

            // The tank.
            piece.Lathe(White, new Vector3(0f, 0.01f, 0f), new[]
            {
                new Vector2(0.25f, 0f), new Vector2(0.27f, 0.02f), new Vector2(0.28f, 0.06f),
                new Vector2(0.28f, 0.70f), new Vector2(0.284f, 0.710f), new Vector2(0.28f, 0.72f),
                new Vector2(0.28f, 1.36f), new Vector2(0.26f, 1.41f), new Vector2(0.20f, 1.45f),
                new Vector2(0.06f, 1.47f), new Vector2(0.001f, 1.47f),
            }, 20, 0f);

            // Flue hood and the flue pipe to the wall.
            piece.Lathe("furn_metal", new Vector3(0f, 1.470f, 0f), new[]
            {
                new Vector2(0.05f, 0f), new Vector2(0.05f, 0.05f), new Vector2(0.11f, 0.100f),
                new Vector2(0.075f, 0.16f), new Vector2(0.06f, 0.18f),
            }, 14, 0f);
            // The flue starts at 1.64, which is the hood base (1.47) plus the hood's 0.18 height,
            // less a little overlap.
            piece.Rod("furn_metal", new Vector3(0f, 1.64f, 0f), new Vector3(0f, 1.85f, 0f), 0.06f, 14);
            piece.Rod("furn_metal", new Vector3(0f, 1.85f, 0f), new Vector3(0f, 1.88f, -0.45f), 0.06f, 14);

            // Hot and cold pipes up and back to the wall, each with a fitting,
            // and a valve on one.
            foreach (float gx in new[] { -0.15f, 0.15f })
            {
                piece.Rod("furn_metal", new Vector3(gx, 1.430f, 0f), new Vector3(gx, 1.750f, 0f), 0.016f);
                piece.Rod("furn_metal", new Vector3(gx, 1.750f, 0f), new Vector3(gx, 1.750f, -0.40f), 0.016f);
                piece.Rod("furn_metal", new Vector3(gx, 1.550f, 0f), new Vector3(gx, 1.580f, 0f), 0.026f);
            }
            piece.Rod("pr_valve", new Vector3(-0.15f, 1.650f, 0f), new Vector3(-0.15f, 1.650f, 0.080f), 0.03f);
            // Control box with its knob.
            piece.BevelBox("furn_rubber", new Vector3(0f, 0.320f, 0.300f), new Vector3(0.14f, 0.13f, 0.06f), 0.012f);
            Kit.Knob(piece, "pr_valve", new Vector3(0f, 0.340f, 0.330f), 0.022f, 0.020f);

            // Relief pipe down the side, and the drain tap.
            piece.Rod("furn_metal", new Vector3(-0.20f, 1.250f, 0.210f), new Vector3(-0.26f, 1.250f, 0.26f), 0.014f);
            piece.Rod("furn_metal", new Vector3(-0.26f, 1.250f, 0.26f), new Vector3(-0.26f, 0.080f, 0.26f), 0.012f);
            piece.Rod("furn_metal", new Vector3(0f, 0.200f, 0.275f), new Vector3(0f, 0.200f, 0.33f), 0.012f);
            piece.Rod("pool_trim", new Vector3(-0.03f, 0.200f, 0.330f), new Vector3(0.03f, 0.200f, 0.330f), 0.012f);

            // Labels on the tank.
            piece.BevelBox("furn_paper", new Vector3(0f, 0.950f, 0.281f), new Vector3(0.16f, 0.22f, 0.004f), 0.002f);
            piece.BevelBox("pr_safety_yellow", new Vector3(0f, 0.700f, 0.281f), new Vector3(0.12f, 0.06f, 0.004f), 0.002f);

            // The collider is a 0.56 square column, the tank's diameter. The flue and pipes above
            // 1.70 are left outside it.
            piece.Collide(new Vector3(0f, 0.85f, 0f), new Vector3(0.56f, 1.70f, 0.56f));
            return piece;
        }

        // A cast-iron radiator: sections joined top and bottom, on two feet,
        // with a valve at one end.
        public static FurniturePiece Radiator(TileBuildContext ctx)
        {
            var piece = new FurniturePiece("radiator");

            int count = ctx.RangeInt(10, 17);
            float spacing = 0.06f;
            // The total width comes from the section count, so the feet, the valve and the
            // collider all follow it. For example, 10 sections make 0.6.
            float width = count * spacing;

            // Each section: twin tubes with a web between them.
            for (int i = 0; i < count; i++)
            {
                // The sections are centred on the origin. With 10 sections the first is at -0.27
                // and the last at 0.27.
                float x = -width / 2f + spacing / 2f + i * spacing;
                foreach (float zOff in new[] { -0.05f, 0.05f })
                {
                    piece.Rod(White, new Vector3(x, 0.16f, zOff), new Vector3(x, 0.69f, zOff), 0.020f);
                }
                piece.BevelBox(White, new Vector3(x, 0.425f, 0f), new Vector3(0.012f, 0.50f, 0.10f), 0.004f);
                // Bottom and top headers.
                foreach (float hy in new[] { 0.16f, 0.69f })
                {
                    piece.BevelBox(White, new Vector3(x, hy, 0f), new Vector3(0.050f, 0.05f, 0.13f), 0.02f);
                }
            }

            // Feet.
            foreach (float hx in new[] { -width / 2f + 0.05f, width / 2f - 0.05f })
            {
                piece.Lathe(White, new Vector3(hx, 0f, 0f), new[]
                {
                    new Vector2(0.050f, 0f), new Vector2(0.050f, 0.02f), new Vector2(0.030f, 0.05f),
                    new Vector2(0.025f, 0.14f)
                }, 10, 0f);
            }
            // Valve at the bottom header.
            piece.Rod("furn_metal", new Vector3(width / 2f, 0.16f, 0f), new Vector3(width / 2f + 0.10f, 0.16f, 0f), 0.020f);
            piece.Rod("furn_metal", new Vector3(width / 2f + 0.06f, 0.160f, 0f), new Vector3(width / 2f + 0.06f, 0.240f, 0f), 0.025f);

            // The collider is 0.10 wider than the sections, which covers the valve's reach past
            // width / 2.
            piece.Collide(new Vector3(0f, 0.40f, 0f), new Vector3(width + 0.10f, 0.80f, 0.18f));
            return piece;
        }

        // Half-size of the imported TV model's bounds, in model units.
        internal static readonly Vector3 TvMeshExtents = new Vector3(46.241f, 46.483f, 35.872f);
    }
}
