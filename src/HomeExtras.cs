/*
 * Builds furniture for the home rooms as FurniturePiece objects assembled from primitive shapes in
 * local coordinates, with the floor at y = 0. Each public builder takes a TileBuildContext and
 * draws its random choices from it: counter width, bed size, chair count, colours, toys and which
 * wine bays hold bottles. It then adds parts, ends with one or more Collide boxes (centre and full
 * size, as the matching numbers show) and sometimes an AddSpot of a ScrapKind. DiningSet and
 * KidsTable build sub-pieces and Merge them at offsets. VanillaBed clones a prop from the scene
 * instead of building one.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// Kitchen, dining, bedroom, gym, kids' room, workshop and bathroom pieces.
    /// The vanilla bed is a clone of the real bed-frame prop in the level's scene.
    internal static class HomeExtras
    {
        /// <summary>
        /// Material name for the painted white parts. The counter carcass, fridge, mattress,
        /// pillows, toy-chest trim, vanity counter and basin, and toilet all use it, so changing it
        /// recolours them together.
        /// </summary>
        const string White = "home_trim";

        /// <summary>
        /// Builds a run of base cabinets whose width snaps to whole 0.5 door modules, with one door
        /// per module. A countertop is cut for a sink left of centre, a faucet stands behind the
        /// sink, and a tabletop scrap spot sits on the right.
        /// </summary>
        public static FurniturePiece KitchenCounter(TileBuildContext ctx)
        {
            var f = new FurniturePiece("kitchen_counter");
            // Snaps the random width to a multiple of 0.5. The range 1.8..2.6 divided by 0.5 is
            // 3.6..5.2, which Mathf.Round turns into 4 or 5, so W is always 2.0 or 2.5.
            float W = Mathf.Round(ctx.Range(1.8f, 2.6f) / 0.5f) * 0.5f;

            // Low base strip, set back from the door fronts and slightly narrower than the
            // carcass.
            f.Top("furn_rubber", new Vector3(0, 0.05f, -0.05f), new Vector3(W - 0.02f, 0.1f, 0.5f), 0.004f);
            // Carcass body, centred at y 0.48 with height 0.76, so it spans roughly 0.10 to 0.86,
            // above the base strip and below the countertop.
            f.Top(White, new Vector3(0, 0.48f, -0.02f), new Vector3(W, 0.76f, 0.56f), 0.006f);

            // Gives one door per 0.5 module: 4 doors for W = 2.0, 5 for W = 2.5.
            int doors = Mathf.RoundToInt(W / 0.5f);
            for (int i = 0; i < doors; i++)
            {
                // Door centres start a quarter module in from the left edge. For W = 2.0 they fall
                // at -0.75, -0.25, 0.25 and 0.75.
                float cx = -W / 2f + 0.25f + i * 0.5f;
                Kit.PanelFront(f, White, new Vector3(cx, 0.4f, 0.28f), 0.47f, 0.54f, 0.02f, 0.06f);
                f.Top(White, new Vector3(cx, 0.77f, 0.285f), new Vector3(0.47f, 0.13f, 0.02f), 0.005f);
                // knobs of paired doors sit at the edges where the doors meet
                Kit.Knob(f, "furn_metal", new Vector3(cx + (i % 2 == 0 ? 0.18f : -0.18f), 0.6f, 0.295f), 0.013f, 0.022f);
                // Drawer-strip handle, centred on the strip that the previous Top call places at y
                // 0.77.
                Kit.BarHandle(f, "furn_metal", new Vector3(cx, 0.785f, 0.296f), 0.12f, false);
            }

            // countertop with the sink hole, a front lip and a backsplash
            float sinkX = -W * 0.2f;
            // sinkX is -0.4 for W = 2.0 and -0.5 for W = 2.5. The slab overhangs the carcass by
            // 0.02 each side, and its hole is centred on the sink, slightly toward the front.
            Kit.SlabWithHole(f, "furn_plastic", new Vector3(0, 0.89f, 0.01f), W + 0.04f, 0.62f, 0.03f,
                new Vector2(sinkX, 0.02f), 0.25f, 0.17f);
            // Thin front lip under the slab's front edge.
            f.Top("furn_plastic", new Vector3(0, 0.848f, 0.314f), new Vector3(W + 0.04f, 0.024f, 0.012f), 0.004f);
            // Backsplash standing along the back edge of the countertop.
            f.Top("furn_plastic", new Vector3(0, 0.96f, -0.28f), new Vector3(W + 0.04f, 0.14f, 0.015f), 0.004f);

            // sink basin and drain, then the gooseneck faucet and its lever
            f.Top("furn_metal", new Vector3(sinkX, 0.73f, 0.02f), new Vector3(0.5f, 0.01f, 0.34f), 0.003f);
            // h is -1 and then 1, so each pass adds one side wall and one front or back wall. The
            // offsets 0.248 and 0.168 keep the walls just inside the 0.25 and 0.17 hole values.
            // The walls span y 0.73 to 0.89, between the basin floor and the countertop.
            foreach (float h in new[] { -1f, 1f })
            {
                f.Box("furn_metal", new Vector3(sinkX + h * 0.248f, 0.81f, 0.02f), new Vector3(0.004f, 0.16f, 0.34f));
                f.Box("furn_metal", new Vector3(sinkX, 0.81f, 0.02f + h * 0.168f), new Vector3(0.5f, 0.16f, 0.004f));
            }
            // Drain disc a few millimetres above the basin floor at 0.73, so the two surfaces do
            // not overlap.
            f.Cylinder("furn_rubber", new Vector3(sinkX, 0.736f, 0.02f), 0.03f, 0.003f, 10, true);
            // Faucet base turned on the deck behind the basin, at z -0.22, which is behind the
            // hole's back edge.
            f.Lathe("furn_metal", new Vector3(sinkX, 0.89f, -0.22f),
                new[] { new Vector2(0.03f, 0f), new Vector2(0.025f, 0.02f), new Vector2(0.016f, 0.03f) }, 10);
            // Gooseneck path: it rises from the base to 1.11, curves forward over the top at 1.17,
            // then turns down to end at z -0.06, which lies inside the basin's z range of -0.15 to
            // 0.19.
            f.Sweep("furn_metal", new[] {
                new Vector3(sinkX, 0.92f, -0.22f), new Vector3(sinkX, 1.11f, -0.22f),
                new Vector3(sinkX, 1.17f, -0.18f), new Vector3(sinkX, 1.17f, -0.10f), new Vector3(sinkX, 1.12f, -0.06f),
                new Vector3(sinkX, 1.08f, -0.06f),
            }, 0.012f, 8);
            // Short lever rod angled up and outward from the faucet base.
            f.Rod("furn_metal", new Vector3(sinkX + 0.06f, 0.91f, -0.22f), new Vector3(sinkX + 0.12f, 0.96f, -0.20f), 0.007f, 6);

            // One box from the floor to the countertop surface at 0.89. The faucet above it has no
            // collider.
            f.Collide(new Vector3(0, 0.445f, 0), new Vector3(W + 0.04f, 0.89f, 0.62f));
            // Tabletop spot at x = W * 0.25 (0.5 or 0.625), on the side away from the sink.
            f.AddSpot(new Vector3(W * 0.25f, 0.89f, 0.05f), ScrapKind.Tabletop);
            return f;
        }

        /// <summary>
        /// Builds a fixed-size fridge-freezer: cabinet, split doors with bar handles, a grille and
        /// a few items stuck to the door. No random choice is made.
        /// </summary>
        public static FurniturePiece Fridge(TileBuildContext ctx)
        {
            var f = new FurniturePiece("fridge");
            // Cabinet body spanning y 0.02 to 1.76.
            f.Top(White, new Vector3(0, 0.89f, -0.04f), new Vector3(0.76f, 1.74f, 0.62f), 0.03f);
            // Dark gasket layer between the cabinet face and the doors.
            f.Top("furn_rubber", new Vector3(0, 0.89f, 0.275f), new Vector3(0.74f, 1.7f, 0.012f), 0.004f);
            // Freezer door spanning y 1.20 to 1.74.
            f.Top(White, new Vector3(0, 1.47f, 0.305f), new Vector3(0.75f, 0.54f, 0.045f), 0.018f);
            // Fridge door spanning 0.12 to 1.18, leaving a 0.02 gap below the freezer door.
            f.Top(White, new Vector3(0, 0.65f, 0.305f), new Vector3(0.75f, 1.06f, 0.045f), 0.018f);
            f.Top(White, new Vector3(-0.3f, 1.765f, 0.29f), new Vector3(0.1f, 0.02f, 0.07f), 0.006f);

            // freezer handle above the fridge handle
            foreach ((float h, float len) in new[] { (1.32f, 0.26f), (0.82f, 0.50f) })
            {
                // Each handle runs from h - len/2 to h + len/2. The freezer handle runs 1.19 to
                // 1.45 and the fridge handle runs 0.57 to 1.07, both at z 0.37 in front of the
                // doors.
                f.Rod("furn_metal", new Vector3(0.31f, h - len / 2f, 0.37f), new Vector3(0.31f, h + len / 2f, 0.37f), 0.012f, 8);
                // Two standoffs per handle, each 0.02 in from a rod end, bridging back to the door
                // face at z 0.345.
                foreach (float s in new[] { -1f, 1f })
                    f.Top("furn_metal", new Vector3(0.31f, h + s * (len / 2f - 0.02f), 0.345f), new Vector3(0.022f, 0.03f, 0.04f), 0.006f);
            }

            // grille recess + toe kick
            f.Top("furn_plastic", new Vector3(0, 0.065f, 0.262f), new Vector3(0.7f, 0.11f, 0.02f), 0.006f);
            // Two rubber slots across the grille, at y 0.05 and 0.085.
            for (int i = 0; i < 2; i++)
                f.Top("furn_rubber", new Vector3(0, 0.05f + i * 0.035f, 0.272f), new Vector3(0.5f, 0.016f, 0.004f), 0.002f);

            // fridge door junk, drawn as flat stickers
            f.Top("furn_plastic_blue", new Vector3(-0.15f, 0.95f, 0.333f), new Vector3(0.05f, 0.05f, 0.012f), 0.004f);
            // The stickers sit at z 0.333, just proud of the door face near 0.3275, so they show
            // on the door instead of inside it.
            f.Top("pr_buoy_red", new Vector3(-0.05f, 1.02f, 0.333f), new Vector3(0.04f, 0.06f, 0.012f), 0.004f);
            f.Top("furn_paper", new Vector3(-0.10f, 0.90f, 0.33f), new Vector3(0.16f, 0.21f, 0.002f), 0.001f);

            // The collider is 0.72 deep, about z ±0.36, so it reaches forward to the handle rods
            // as well as the cabinet.
            f.Collide(new Vector3(0, 0.88f, 0), new Vector3(0.76f, 1.76f, 0.72f));
            return f;
        }

        /// <summary>
        /// Builds a table on turned legs with two to four dining chairs merged around it.
        /// </summary>
        public static FurniturePiece DiningSet(TileBuildContext ctx)
        {
            var f = new FurniturePiece("dining_set");
            // Tabletop at height 0.76, the same height as the top of the collider below.
            Kit.Top(f, "furn_wood", new Vector3(0, 0.76f, 0), 1.30f, 0.85f, 0.04f);
            Kit.Apron(f, "furn_wood", 1.20f, 0.75f, 0.72f, 0.09f, 0.04f, 0.02f);
            // Legs at x ±0.56 and z ±0.335, inside the 1.20 by 0.75 apron.
            foreach (float lx in new[] { -0.56f, 0.56f })
                foreach (float lz in new[] { -0.335f, 0.335f })
                    Kit.TurnedLeg(f, "furn_wood", lx, lz, 0.72f, 0.028f, 0.12f);

            // The chair count selects how many of the four seat positions below are used, taken in
            // order.
            int chairs = ctx.RangeInt(2, 5);
            // Order matters. The first two positions are on opposite long sides, so two chairs
            // face each other across the table, and the third and fourth fill the remaining
            // places.
            var spots = new[]
            {
                new Vector3(-0.35f, 0, 0.70f), new Vector3(0.35f, 0, -0.70f),
                new Vector3(0.35f, 0, 0.70f), new Vector3(-0.35f, 0, -0.70f),
            };
            // DiningChair builds its back at local -z. Chairs on the +z side are turned 180
            // degrees so their backs face away from the table too.
            for (int i = 0; i < chairs; i++)
                f.Merge(DiningChair(), spots[i], spots[i].z > 0 ? 180f : 0f);

            // Box over the table only, floor to tabletop. The chairs are added through Merge.
            f.Collide(new Vector3(0, 0.38f, 0), new Vector3(1.30f, 0.76f, 0.85f));
            f.AddSpot(new Vector3(0.2f, 0.77f, 0f), ScrapKind.Tabletop);
            return f;
        }

        /// <summary>
        /// Builds one chair at the origin facing +z, with its back at -z. It is a separate piece so
        /// DiningSet can Merge copies with its own offset and turn.
        /// </summary>
        static FurniturePiece DiningChair()
        {
            var f = new FurniturePiece("dining_chair");
            // Seat board, then a slightly smaller frame below it, then an oat-coloured cushion on
            // top at y 0.468.
            f.Top("furn_wood", new Vector3(0, 0.435f, 0.005f), new Vector3(0.42f, 0.03f, 0.41f), 0.008f);
            f.Top("furn_wood", new Vector3(0, 0.40f, 0), new Vector3(0.38f, 0.05f, 0.36f), 0.004f);
            f.SoftBox("home_sofa_oat", new Vector3(0, 0.468f, 0.015f), new Vector3(0.37f, 0.04f, 0.35f), 0.018f);
            // For each side: a turned front leg up to 0.42, a rear post from z -0.17 at the floor
            // to -0.20 at 0.95 so it rakes back, a finial on that post, and a side stretcher at y
            // 0.16.
            foreach (float lx in new[] { -0.18f, 0.18f })
            {
                // turned front leg
                f.Lathe("furn_wood", new Vector3(lx, 0, 0.17f), new[] { new Vector2(0.013f, 0f), new Vector2(0.017f, 0.30f), new Vector2(0.021f, 0.32f), new Vector2(0.018f, 0.42f) }, 8);
                f.Rod("furn_wood", new Vector3(lx, 0, -0.17f), new Vector3(lx, 0.95f, -0.20f), 0.017f, 8);
                // rear post finial
                f.Lathe("furn_wood", new Vector3(lx, 0.95f, -0.20f), new[] { new Vector2(0.018f, 0f), new Vector2(0.024f, 0.02f), new Vector2(0.001f, 0.045f) }, 8);
                f.Rod("furn_wood", new Vector3(lx, 0.16f, 0.17f), new Vector3(lx, 0.16f, -0.17f), 0.009f, 6);
            }
            // Cross stretcher joining the two sides at y 0.12.
            f.Rod("furn_wood", new Vector3(-0.18f, 0.12f, 0f), new Vector3(0.18f, 0.12f, 0f), 0.009f, 6);
            // three slats between the rear posts
            for (int i = 0; i < 3; i++)
            {
                // Slat heights are 0.60, 0.72 and 0.84, below the top rail at 0.90.
                float x = 0.6f + i * 0.12f;
                f.Top("furn_wood", new Vector3(0, x, -0.19f + i * 0.000f), new Vector3(0.34f, 0.045f, 0.016f), 0.005f,
                    Quaternion.Euler(-4f, 0f, 0f)); // gentle rake back
            }
            // top rail joining the posts
            f.Top("furn_wood", new Vector3(0, 0.9f, -0.20f), new Vector3(0.36f, 0.07f, 0.022f), 0.008f, Quaternion.Euler(-4f, 0f, 0f));
            // one seat collider rather than four leg colliders, plus one for the back
            f.Collide(new Vector3(0, 0.25f, 0), new Vector3(0.42f, 0.50f, 0.42f));
            // Back collider spanning y 0.49 to 0.95, just behind the seat box, which ends at 0.50.
            f.Collide(new Vector3(0, 0.72f, -0.19f), new Vector3(0.40f, 0.46f, 0.05f));
            return f;
        }

        /// <summary>
        /// Uses the bed-frame prop named in the scene instead of building geometry. Its collider
        /// and scrap spot are added here as for built pieces.
        /// </summary>
        public static FurniturePiece VanillaBed(TileBuildContext ctx)
        {
            var f = FurniturePiece.Clone("bed", "BedroomBedFrame (1)", new Vector2(2.61f, 3.69f), 1.62f, true);
            // The footprint 2.61 by 3.69 matches the size passed to Clone. The box is 1.08 tall
            // and centred at 0.54, so it stands on the floor.
            f.Collide(new Vector3(0, 0.54f, 0), new Vector3(2.61f, 1.08f, 3.69f));
            f.AddSpot(new Vector3(0, 0.65f, 0.3f), ScrapKind.Small);
            return f;
        }

        /// Built bed: wooden frame with spindled head and foot boards, a boxspring,
        /// linen with side hems and pillows; single or queen width per spawn.
        public static FurniturePiece Bed(TileBuildContext ctx)
        {
            var f = new FurniturePiece("bed");
            // sz is the inner deck width, 1.45 or 1.0 with even odds, and the wide value also
            // selects more spindles and two pillows below.
            float sz = ctx.Chance(0.5f) ? 1.45f : 1f; // single or queen
            // Half-width from the centre to each leg's centre: 0.7625 for sz = 1.45 and 0.5375 for
            // sz = 1.0.
            float frameHW = sz / 2f + 0.0375f;

            // Local helper that captures f and frameHW. It draws a top rail above y1, a bottom
            // rail below y0 and evenly spaced spindles between them at depth z.
            void Board(float z, float y0, float y1, int spindles)
            {
                // Width between the inner faces of the legs, which works out equal to sz.
                float w = 2f * frameHW - 0.075f;
                f.Top("furn_wood", new Vector3(0, y1 + 0.04f, z), new Vector3(w + 0.004f, 0.08f, 0.04f), 0.008f);  // top rail
                f.Top("furn_wood", new Vector3(0, y0 - 0.035f, z), new Vector3(w + 0.004f, 0.07f, 0.035f), 0.006f); // bottom rail
                // Dividing by spindles + 1 leaves an equal gap at each end. For example, 1.45 / 10
                // = 0.145, which puts nine spindles from -0.58 to 0.58.
                float step = w / (spindles + 1);
                for (int i = 1; i <= spindles; i++)
                    f.Top("furn_wood", new Vector3(-w / 2f + i * step, (y0 + y1) / 2f, z),
                        new Vector3(0.03f, y1 - y0, 0.022f), 0.005f); // spindle
            }

            // Legs are 0.075 square and centred 0.0375 inside z = ±1.025, so their outer faces
            // land exactly on the bed's ends.
            float legLen = 1.025f;
            float headZ = -legLen + 0.0375f;
            float footZ = legLen - 0.0375f;

            // corner legs, each with a collar and a cap
            foreach (float s in new[] { -1f, 1f })
                foreach ((float z, float top) in new[] { (headZ, 1.12f), (footZ, 0.68f) })
                {
                    // Leg from its top down to the floor, capped by a collar and a smaller cap.
                    f.Leg("furn_wood", new Vector3(s * frameHW, top, z), new Vector3(s * frameHW, 0f, z), 0.075f, 0.075f, 0f);
                    f.Top("furn_wood", new Vector3(s * frameHW, top + 0.012f, z), new Vector3(0.097f, 0.024f, 0.097f), 0.006f); // collar
                    f.Top("furn_wood", new Vector3(s * frameHW, top + 0.034f, z), new Vector3(0.065f, 0.02f, 0.065f), 0.008f); // cap
                }

            // Headboard spindles span 0.62 to 1.0, with rails at about 0.585 and 1.04. The head
            // legs reach 1.12 and the foot legs 0.68.
            Board(headZ, 0.62f, 1.0f, sz > 1.2f ? 9 : 6); // headboard
            Board(footZ, 0.42f, 0.56f, sz > 1.2f ? 9 : 6); // footboard
            // Side rails between the head and foot legs, 2 * 1.025 - 0.075 = 1.975 long.
            foreach (float s in new[] { -1f, 1f })
                f.Top("furn_wood", new Vector3(s * frameHW, 0.28f, 0f), new Vector3(0.035f, 0.16f, 2f * legLen - 0.075f), 0.006f); // side rail

            // boxspring + mattress
            float deckW = 2f * frameHW - 0.075f - 0.01f, deckL = 1.955f;
            // deckW is sz - 0.01. The boxspring spans y 0.26 to 0.42, and the slightly smaller
            // mattress on it spans about 0.40 to 0.60.
            f.SoftBox(White, new Vector3(0, 0.34f, 0), new Vector3(deckW, 0.16f, deckL), 0.025f);
            f.SoftBox(White, new Vector3(0, 0.50f, 0), new Vector3(deckW - 0.01f, 0.20f, deckL - 0.01f), 0.06f, null, 3);
            // linen: a flat sheet over the mattress, stopping short of the footboard
            string linen = "furn_fabric_warm";
            // The sheet runs from z -0.405 to 0.94, 1.345 long and centred at 0.2675. It leaves
            // the head of the mattress bare for the cushion and pillows and stops before the
            // footboard.
            float lz0 = -legLen + 0.62f, lz1 = legLen - 0.075f - 0.01f;
            f.SoftBox(linen, new Vector3(0, 0.62f, (lz0 + lz1) / 2f), new Vector3(2f * frameHW - 0.01f, 0.05f, lz1 - lz0), 0.024f);
            // side hems hang below the deck, like cloth over a bench
            float hemH = 0.24f;
            // For each side hs: a rolled edge along the mattress at y 0.596, and a hanging panel
            // about 0.35 to 0.59 high. The panel is tilted 4 degrees by the sign hs, so both
            // panels lean the same way relative to the bed.
            foreach (float hs in new[] { -1f, 1f })
            {
                f.SmoothRod(linen, new Vector3(hs * (frameHW - 0.005f), 0.596f, lz0 + 0.02f),
                    new Vector3(hs * (frameHW - 0.005f), 0.596f, lz1), 0.032f, 12, true);
                f.Soft(linen, new Vector3(hs * (frameHW + 0.022f), 0.6f - hemH / 2f - 0.01f, (lz0 + lz1) / 2f + 0.01f),
                    new Vector3(0.022f, hemH, (lz1 - lz0) - 0.02f), 0.009f, Quaternion.Euler(0, 0, hs * 4f));
            }
            // Rolled edge across the foot end at lz1, joining the two side rolls.
            f.SmoothRod(linen, new Vector3(-deckW / 2f - 0.012f, 0.596f, lz1), new Vector3(deckW / 2f + 0.012f, 0.596f, lz1), 0.03f, 12, true);
            f.Soft(linen, new Vector3(0, 0.51f, lz1 + 0.015f), new Vector3(deckW, 0.14f, 0.02f), 0.009f, Quaternion.Euler(-4f, 0, 0)); // foot hem
            // Cushion at lz0 + 0.10, just inside where the sheet starts.
            f.Soft(White, new Vector3(0, 0.65f, lz0 + 0.10f),
                new Vector3(deckW + 0.05f, 0.03f, 0.22f), 0.012f); // a broad cushion at the head of the sheet
            // pillows propped against the headboard, two on the wider bed
            int bows = sz > 1.2f ? 2 : 1;
            // On the queen, bows is 2 and bx is ±deckW/4 = ±0.36, giving pillows about 0.64 wide.
            // The single gets one centred pillow about 0.91 wide. Both tilt back 22 degrees at z
            // about -0.83.
            for (int b = 0; b < bows; b++)
            {
                float bx = bows == 1 ? 0f : (b == 0 ? -deckW / 4f : deckW / 4f);
                f.SoftBox(White, new Vector3(bx, 0.71f, -legLen + 0.075f + 0.12f),
                    new Vector3(deckW / bows - 0.08f, 0.28f, 0.13f), 0.06f, Quaternion.Euler(-22f, 0, 0), 3);
            }

            // one collider for the whole bed
            f.Collide(new Vector3(0, 0.33f, 0), new Vector3(2f * frameHW + 0.075f, 0.66f, legLen * 2f));
            // The collider above is sz + 0.15 wide and 2.05 long, so it covers the legs and caps,
            // and it is 0.66 tall. The spot sits on the sheet just past the middle.
            f.AddSpot(new Vector3(0, 0.65f, 0.30f), ScrapKind.Small);
            return f;
        }

        /// <summary>
        /// Builds a three-drawer wooden dresser on corner feet, with brass handles and a small
        /// scrap spot on top.
        /// </summary>
        public static FurniturePiece Dresser(TileBuildContext ctx)
        {
            var f = new FurniturePiece("dresser");
            // Each of the four corners gets two boards, one facing front or back and one facing
            // the side, so together they form an L-shaped foot.
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                {
                    f.Top("furn_wood", new Vector3(x * 0.49f, 0.05f, z * 0.22f), new Vector3(0.12f, 0.10f, 0.03f), 0.006f);
                    f.Top("furn_wood", new Vector3(x * 0.53f, 0.05f, z * 0.18f), new Vector3(0.03f, 0.10f, 0.12f), 0.006f);
                }
            Kit.Moulding(f, "furn_wood", 1.10f, 0.48f, 0.10f, 0.006f, 0.03f);
            // Carcass spanning about 0.10 to 0.92, above the moulding and below the top.
            f.Top("furn_wood", new Vector3(0, 0.51f, -0.01f), new Vector3(1.10f, 0.82f, 0.46f), 0.006f);
            // Top at 0.95, a little wider than the carcass, giving a small overhang.
            Kit.Top(f, "furn_wood", new Vector3(0, 0.95f, 0.005f), 1.14f, 0.51f, 0.03f);

            // Drawer heights are stacked from y 0.12, giving centres 0.27, 0.55 and 0.79 and a
            // stack top at 0.90. y must advance only after each drawer is drawn.
            float[] heights = { 0.30f, 0.26f, 0.22f };
            float y = 0.12f;
            foreach (float h in heights)
            {
                // Each front is 0.015 shorter than its slot, which leaves a visible gap between
                // drawers.
                Kit.PanelFront(f, "furn_wood", new Vector3(0, y + h / 2f, 0.235f), 1.04f, h - 0.015f, 0.02f, 0.045f);
                foreach (float x in new[] { -0.27f, 0.27f })
                    Kit.BarHandle(f, "home_brass", new Vector3(x, y + h / 2f, 0.252f), 0.10f, false);
                y += h;
            }
            // Box from the floor to the top surface, 0.95 high.
            f.Collide(new Vector3(0, 0.475f, 0), new Vector3(1.10f, 0.95f, 0.48f));
            f.AddSpot(new Vector3(0.25f, 0.95f, 0), ScrapKind.Small);
            return f;
        }

        /// Flat bench in front of a rack holding a loaded straight bar.
        public static FurniturePiece WeightBench(TileBuildContext ctx)
        {
            // Builds a fixed, non-random piece: the bench pad runs along z, and the rack stands
            // behind the bench's -z end.
            var f = new FurniturePiece("weight_bench");

            // bench pad + rails
            f.SoftBox("furn_rubber", new Vector3(0, 0.465f, 0.05f), new Vector3(0.30f, 0.075f, 1.15f), 0.032f);
            // Plastic base under the pad, then a narrow steel spine.
            f.Top("furn_plastic", new Vector3(0, 0.420f, 0.05f), new Vector3(0.26f, 0.02f, 1.10f), 0.006f);
            f.Top("furn_metal", new Vector3(0, 0.39f, 0.05f), new Vector3(0.06f, 0.04f, 1.05f), 0.010f);

            // Bench posts at z -0.45 and 0.50. Each has a 0.45 wide foot with rubber glides at x
            // ±0.21.
            foreach (float z in new[] { -0.45f, 0.50f })
            {
                // bench posts + the low feet
                f.Top("furn_metal", new Vector3(0, 0.2f, z), new Vector3(0.06f, 0.37f, 0.06f), 0.010f);
                f.Top("furn_metal", new Vector3(0, 0.025f, z), new Vector3(0.45f, 0.05f, 0.06f), 0.010f);
                foreach (float x in new[] { -0.21f, 0.21f })
                   f.Cylinder("furn_rubber", new Vector3(x, 0f, z), 0.03f, 0.012f, 8, true); // glides
            }
            foreach (float lx in new[] { -0.3f, 0.3f })
            {
                // Rack uprights at x ±0.3, z -0.55, from the floor to 1.24.
                f.Top("furn_metal", new Vector3(lx, 0.62f, -0.55f), new Vector3(0.06f, 1.24f, 0.06f), 0.010f);
                // Ten hole markers on the front face of each upright, from 0.55 to 1.09 in steps
                // of 0.06.
                for (int i = 0; i < 10; i++)
                    f.Box("furn_rubber", new Vector3(lx, 0.55f + i * 0.06f, -0.519f), new Vector3(0.016f, 0.016f, 0.004f));
                // J-hook: a ledge at y 1.03 reaching forward to z -0.43, and a lip rising at its
                // front edge. Together they cradle the bar, which lies at y 1.09, z -0.47.
                f.Top("furn_metal", new Vector3(lx, 1.03f, -0.48f), new Vector3(0.05f, 0.03f, 0.10f), 0.008f);
                f.Top("furn_metal", new Vector3(lx, 1.07f, -0.43f), new Vector3(0.05f, 0.08f, 0.02f), 0.006f);
                f.Top("furn_metal", new Vector3(lx, 0.025f, -0.55f), new Vector3(0.07f, 0.05f, 0.45f), 0.010f); // long feet
            }
            // Crossbar joining the tops of the uprights.
            f.Top("furn_metal", new Vector3(0, 1.22f, -0.55f), new Vector3(0.66f, 0.05f, 0.05f), 0.010f);

            // bar + two plates per side
            f.Rod("furn_metal", new Vector3(-0.95f, 1.09f, -0.47f), new Vector3(0.95f, 1.09f, -0.47f), 0.014f, 8);
            // On each side s: an inner collar from 0.56 to 0.60, two plates, then an outer collar
            // from 0.77 to 0.80. Multiplying by s mirrors every offset to the left side.
            foreach (float s in new[] { -1f, 1f })
            {
                f.Rod("furn_metal", new Vector3(s * 0.56f, 1.09f, -0.47f), new Vector3(s * 0.6f, 1.09f, -0.47f), 0.025f, 10); // collar
                for (int i = 0; i < 2; i++)
                {
                    // The first plate starts at 0.62 with diameter value 0.20. The second starts
                    // at 0.69 with 0.16, so the smaller plate sits outside.
                    float x = s * (0.62f + i * 0.07f), d = i == 0 ? 0.20f : 0.16f;
                    f.Rod("furn_rubber", new Vector3(x, 1.09f, -0.47f), new Vector3(x + s * 0.05f, 1.09f, -0.47f), d, 16);
                    // The hub is 0.006 longer than the plate at each end so it shows on both
                    // faces.
                    f.Rod("furn_rubber", new Vector3(x - s * 0.006f, 1.09f, -0.47f), new Vector3(x + s * 0.056f, 1.09f, -0.47f), 0.05f, 10); // plate hub
                }
                f.Rod("furn_metal", new Vector3(s * 0.77f, 1.09f, -0.47f), new Vector3(s * 0.8f, 1.09f, -0.47f), 0.03f, 10); // outer collar
            }

            // Box spanning x ±0.85, y -0.05 to 1.25 and z -0.75 to 0.55.
            f.Collide(new Vector3(0, 0.6f, -0.1f), new Vector3(1.7f, 1.3f, 1.3f));
            return f;
        }

        /// Treadmill: side rails with end rollers around the belt, a front motor
        /// shroud, raked uprights with handle grips, and a tilted console with a
        /// screen, keys and a red safety key on its tether.
        public static FurniturePiece Treadmill(TileBuildContext ctx)
        {
            // The belt runs along z, with the console and uprights at the -z front and the rollers
            // at the +z rear.
            var f = new FurniturePiece("treadmill");
            // side rail profile
            var rail = new System.Collections.Generic.List<Vector2>
            {
                new Vector2(-0.04f, 0), new Vector2(0.04f, 0), new Vector2(0.04f, 0.035f),
                new Vector2(0.032f, 0.050f), new Vector2(0.018f, 0.057f), new Vector2(-0.018f, 0.057f), new Vector2(-0.032f, 0.050f), new Vector2(-0.04f, 0.035f),
            };
            // The rail profile above is 0.08 wide and 0.057 high. Each side rail is extruded from
            // z -0.56 over 1.48, ending at 0.92, and gets a tread strip, a rear end cap, a rear
            // foot and a front glide.
            foreach (float s in new[] { -1f, 1f })
            {
                f.Extrude("furn_plastic", rail, new Vector3(s * 0.36f, 0.060f, -0.560f), Quaternion.identity, 1.48f, true);
                f.Top("furn_rubber", new Vector3(s * 0.36f, 0.12f, 0.20f), new Vector3(0.05f, 0.006f, 1.40f), 0.002f); // rail tread strip
                // 0.580 + 0.365 = 0.945, just past the rail's end at 0.92.
                f.Soft("furn_plastic", new Vector3(s * 0.36f, 0.085f, 0.580f + 0.365f), new Vector3(0.09f, 0.075f, 0.07f), 0.020f); // rear end cap, jutting past the rail
                f.Cylinder("furn_rubber", new Vector3(s * 0.36f, 0f, 0.545f + 0.355f), 0.025f, 0.060f, 10, true); // rear foot
                f.Ring("furn_rubber", new Vector3(s * 0.38f, 0.045f, -0.68f), Vector3.right, 0.035f, 0.012f, 16, 6); // glide foot
            }
            // Belt width. With rails at ±0.36, their inner faces are at ±0.32, which clears the
            // belt's half-width of 0.3175.
            float ix = 0.635f;
            f.Top("furn_metal", new Vector3(0, 0.085f, 0.18f), new Vector3(ix + 0.01f, 0.03f, 1.46f), 0.004f); // floor pan
            f.Top("furn_rubber", new Vector3(0, 0.108f, 0.19f), new Vector3(ix, 0.008f, 1.40f), 0.003f); // the belt
            // The belt spans z -0.51 to 0.89, and the roller sits at 0.875 near its rear end.
            f.SmoothRod("furn_rubber", new Vector3(-ix / 2f, 0.085f, 0.875f),
                new Vector3(ix / 2f, 0.085f, 0.875f), 0.027f, 14, true); // rear roller
            f.Soft("furn_plastic", new Vector3(0, 0.14f, -0.62f),
                new Vector3(0.81f, 0.17f, 0.30f), 0.060f, Quaternion.Euler(-6f, 0, 0)); // front motor shroud
            // uprights rising from the rails to the console bar
            var post = new System.Collections.Generic.List<Vector2>();
            // Twelve points on an ellipse with half-widths 0.024 across and 0.038 along.
            for (int i = 0; i < 12; i++) // elliptic tube, wider across the walk
            {
                // Steps of 30 degrees, so the points close the ring without repeating the first
                // point.
                float a = i * Mathf.PI * 2f / 12f;
                post.Add(new Vector2(Mathf.Cos(a) * 0.024f, Mathf.Sin(a) * 0.038f));
            }
            // Centre of the console bar, high at the front.
            var bar = new Vector3(0, 1.24f, -0.74f);
            foreach (float s in new[] { -1f, 1f })
            {
                // root is (±0.35, 0.18, -0.60) and top is (±0.33, 1.18, -0.71). Each upright moves
                // 0.02 inward and 0.11 forward over about 1.0 of rise.
                var root = new Vector3(s * 0.35f, 0.180f, -0.60f);
                var top = new Vector3(s * 0.33f, bar.y - 0.06f, bar.z + 0.03f);
                // LookRotation aims the extrusion axis along top - root. Using the magnitude as
                // the length makes the tube end exactly at top.
                f.Extrude("furn_metal", post, root, Quaternion.LookRotation(top - root, Vector3.forward), (top - root).magnitude, true); // raked inward
                // The brace point is 78% up the upright, at about y 0.96, z -0.69.
                var brace = Vector3.Lerp(root, top, 0.78f);
                // Handle path: a short step out to x ±0.37 and 0.12 back, then a near-level run to
                // 0.42 behind the brace.
                var bTop = new Vector3(s * 0.37f, brace.y - 0.02f, brace.z + 0.12f);
                var bOut = new Vector3(s * 0.37f, brace.y - 0.03f, brace.z + 0.42f);
                f.BentRod("furn_metal", new[] { brace, bTop, bOut }, 0.017f, 0.08f); // side handle
                // The grip covers the handle from 35% of its run to 0.01 past its end.
                f.SmoothRod("furn_rubber", Vector3.Lerp(bTop, bOut, 0.35f), bOut + (bOut - bTop).normalized * 0.01f, 0.022f, 12, true);
                f.Top("furn_metal", Vector3.Lerp(bTop, bOut, 0.18f) + Vector3.up * 0.004f, new Vector3(0.05f, 0.04f, 0.07f), 0.012f);
            }
            // The console is tipped 28 degrees about x. The screen, keys and safety key are all
            // offset in this tilted frame so they follow its face.
            var tilt = Quaternion.Euler(-28f, 0, 0);
            f.Soft("furn_plastic", bar, new Vector3(0.78f, 0.20f, 0.12f), 0.040f, tilt);
            // About half the console's 0.12 depth along the tilted forward axis, which puts items
            // on the face instead of inside it.
            var above = bar + tilt * new Vector3(0, 0, 0.061f);
            f.Top("furn_screen", above + tilt * new Vector3(0, 0.025f, 0), new Vector3(0.26f, 0.09f, 0.006f), 0.003f, tilt);
            // k 0 to 2 give keys at x -0.30, -0.26 and -0.22; k 3 to 5 add 0.48 for 0.18, 0.22 and
            // 0.26. Both groups sit below the screen.
            for (int k = 0; k < 6; k++)
                f.Top("furn_rubber", above + tilt * new Vector3(-0.30f + (k % 3) * 0.040f + (k >= 3 ? 0.48f : 0), -0.045f, 0), new Vector3(0.03f, 0.018f, 0.01f), 0.004f, tilt);
            // The safety key's first tether point uses the tilt. The later points are untilted
            // world offsets, which is what makes the cord drop nearly straight down.
            f.Top("pr_buoy_red", above + tilt * new Vector3(0, -0.06f, 0.006f), new Vector3(0.05f, 0.025f, 0.014f), 0.006f, tilt);
            // the tether hangs nearly straight down from the key
            f.Sweep("pr_buoy_red", new[] {
                above + tilt * new Vector3(0, -0.07f, 0.01f), above + new Vector3(0.02f, -0.20f, 0.06f), above + new Vector3(0.05f, -0.32f, 0.04f),
            }, 0.003f, 5, true);
            // Short turned rubber shape at the right end of the console.
            f.Lathe("furn_rubber", bar + new Vector3(0.30f, 0.07f, 0.04f), new[]
            {
                new Vector2(0.035f, 0), new Vector2(0.037f, 0.035f),
            }, 14, 0.004f);
            // Box spanning z -0.865 to 1.065 and y 0 to 1.40, enclosing the belt, uprights and
            // console.
            f.Collide(new Vector3(0, 0.7f, 0.1f), new Vector3(0.84f, 1.40f, 1.93f));
            return f;
        }

        /// Small plastic table with a low chair at each side.
        public static FurniturePiece KidsTable(TileBuildContext ctx)
        {
            var f = new FurniturePiece("kids_table");
            // The table top colour is picked once per spawn. The legs and apron stay plain
            // plastic.
            string top = ctx.Pick<string>(new[] { "furn_plastic_blue", "furn_plastic_green", "furn_plastic" });
            f.Top(top, new Vector3(0, 0.5f, 0), new Vector3(0.8f, 0.035f, 0.8f), 0.04f);
            Kit.Apron(f, "furn_plastic", 0.7f, 0.7f, 0.483f, 0.05f, 0.02f, 0.015f);
            Kit.RoundLegs(f, "furn_plastic", 0.8f, 0.8f, 0.485f, 0.07f, 0.025f);
            // One chair at each of z -0.65 and 0.65.
            foreach (float z in new[] { -0.65f, 0.65f })
            {
                // back takes the sign of z, so each chair's back is on the side away from the
                // table.
                float back = z > 0 ? 0.13f : -0.13f;
                f.Top("furn_fabric_warm", new Vector3(0, 0.28f, z), new Vector3(0.3f, 0.03f, 0.3f), 0.012f); // seat
                // Legs are built as their own piece at the origin and merged at the chair
                // position. No turn is needed because four round legs look the same either way.
                var legs = new FurniturePiece("kids_chair_legs");
                Kit.RoundLegs(legs, "furn_plastic", 0.3f, 0.3f, 0.27f, 0.03f, 0.014f);
                f.Merge(legs, new Vector3(0, 0, z), 0f);
                // The posts lean outward: the top sits at back * 1.1, for example 0.143 against
                // 0.13 at the seat.
                foreach (float x in new[] { -0.12f, 0.12f })
                    f.Rod("furn_plastic", new Vector3(x, 0.28f, z + back), new Vector3(x, 0.52f, z + back * 1.1f), 0.012f, 8);
                f.Top("furn_fabric_warm", new Vector3(0, 0.47f, z + back * 1.08f), new Vector3(0.3f, 0.12f, 0.025f), 0.012f); // back
            }
            // 1.6 deep, z ±0.8, so one box covers the table and both chairs up to the chair backs'
            // height.
            f.Collide(new Vector3(0, 0.26f, 0), new Vector3(0.8f, 0.52f, 1.6f));
            f.AddSpot(new Vector3(0.15f, 0.52f, 0.1f), ScrapKind.Tabletop);
            return f;
        }

        /// Panelled wooden chest with rope handles and a few toys on the lid.
        public static FurniturePiece ToyChest(TileBuildContext ctx)
        {
            var f = new FurniturePiece("toy_chest");
            // Chest body spanning y 0.04 to 0.50.
            f.Top("furn_wood", new Vector3(0, 0.27f, 0), new Vector3(0.9f, 0.46f, 0.45f), 0.006f);
            // Three front panels centred at x -0.3, 0 and 0.3. Each is 0.294 wide, leaving thin
            // gaps, and they sit at z 0.229, just proud of the front face at 0.225.
            for (int i = 0; i < 3; i++)
                f.Top("furn_wood", new Vector3(-0.3f + i * 0.9f / 3f, 0.27f, 0.229f), new Vector3(0.294f, 0.42f, 0.01f), 0.003f); // front panels
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    f.Top(White, new Vector3(x * 0.435f, 0.27f, z * 0.22f), new Vector3(0.05f, 0.46f, 0.038f), 0.006f); // corner posts
            Kit.Moulding(f, White, 0.9f, 0.45f, 0.02f, 0.008f, 0.04f, true);

            // lid + hinges
            f.Top(White, new Vector3(0, 0.51f, 0), new Vector3(0.94f, 0.03f, 0.49f), 0.008f);
            // Wooden inset on the lid, smaller than the lid on every side.
            f.Top("furn_wood", new Vector3(0, 0.527f, 0), new Vector3(0.84f, 0.008f, 0.39f), 0.003f);
            // Hinges on the back face at z -0.231.
            foreach (float x in new[] { -0.28f, 0.28f })
                f.Top("furn_metal", new Vector3(x, 0.5f, -0.231f), new Vector3(0.07f, 0.04f, 0.006f), 0.002f);

            // rope handles at the ends
            foreach (float s in new[] { -1f, 1f })
                f.Sweep("furn_cardboard", new[] {
                    new Vector3(s * 0.452f, 0.36f, -0.07f), new Vector3(s * 0.48f, 0.33f, -0.05f), new Vector3(s * 0.485f, 0.31f, 0f),
                    new Vector3(s * 0.48f, 0.33f, 0.05f), new Vector3(s * 0.452f, 0.36f, 0.07f),
                }, 0.01f, 6, true);

            // toy blocks, and sometimes a ball
            string[] colours = { "furn_plastic_blue", "pr_buoy_red", "pr_safety_yellow", "furn_plastic_green" };
            // Each block is centred at y 0.586, which is the lid top near 0.531 plus half the 0.11
            // block, so it rests on the lid. A spin of 0 to 90 degrees covers every look a cube
            // has about y.
            for (int i = 0; i < 3; i++)
                f.Top(ctx.Pick<string>(colours), new Vector3(ctx.Range(-0.32f, 0.32f), 0.586f, ctx.Range(-0.12f, 0.12f)),
                    new Vector3(0.11f, 0.11f, 0.11f), 0.012f, Quaternion.Euler(0, ctx.Range(0f, 90f), 0));
            // Half the time a ball is added. Its profile starts and ends at radius 0.001, closing
            // it at the axis, and it stands 0.17 tall on the lid from 0.53.
            if (ctx.Chance(0.5f))
                f.Lathe(ctx.Pick<string>(colours), new Vector3(ctx.Range(-0.3f, 0.3f), 0.53f, 0.1f), new[]
                {
                    new Vector2(0.001f, 0f), new Vector2(0.06f, 0.015f), new Vector2(0.085f, 0.085f), new Vector2(0.06f, 0.155f), new Vector2(0.001f, 0.17f),
                }, 12);

            // Covers the chest and lid, floor to 0.54. The toys on top are left out.
            f.Collide(new Vector3(0, 0.27f, 0), new Vector3(0.94f, 0.54f, 0.49f));
            return f;
        }

        /// Plank workbench with a lower shelf, a pegboard of hand tools, a vise
        /// and a toolbox on top.
        public static FurniturePiece Workbench(TileBuildContext ctx)
        {
            // The loop below lays six planks across z. Each is 0.7/6, about 0.117 wide, minus
            // 0.003 for a gap, and the first centre, -0.2916667, is -0.35 plus half a plank.
            var f = new FurniturePiece("workbench");
            // plank top
            for (int i = 0; i < 6; i++)
                f.Top("furn_wood", new Vector3(0, 0.87f, -0.2916667f + i * 0.7f / 6f), new Vector3(1.8f, 0.06f, 0.7f / 6f - 0.003f), 0.004f);
            // Apron under the planks, inset from the 1.8 by 0.7 top.
            Kit.Apron(f, "furn_wood", 1.72f, 0.62f, 0.84f, 0.1f, 0.05f, 0.025f);
            // Four legs at x ±0.81, z ±0.26, from the apron down to the floor.
            foreach (float x in new[] { -0.81f, 0.81f })
                foreach (float z in new[] { -0.26f, 0.26f })
                    f.Leg("furn_wood", new Vector3(x, 0.84f, z), new Vector3(x, 0f, z), 0.08f, 0.074f, 0f);
            // Side stretchers spanning about 0.205 to 0.275. The shelf slats at 0.29 rest on them.
            foreach (float x in new[] { -0.81f, 0.81f })
                f.Top("furn_wood", new Vector3(x, 0.24f, 0), new Vector3(0.05f, 0.07f, 0.5f), 0.005f);
            // lower shelf slats
            for (int i = 0; i < 5; i++)
                f.Top("furn_wood", new Vector3(0, 0.29f, -0.22f + i * 0.11f), new Vector3(1.63f, 0.022f, 0.095f), 0.004f);

            // pegboard between two rails
            foreach (float y in new[] { 1.08f, 1.82f })
                f.Top("furn_wood", new Vector3(0, y, -0.35f), new Vector3(1.7f, 0.05f, 0.02f), 0.004f);
            // The pegboard spans y 1.0 to 1.9, behind the rails at 1.08 and 1.82.
            f.Top("furn_pegboard", new Vector3(0, 1.45f, -0.33f), new Vector3(1.8f, 0.9f, 0.006f), 0.002f);
            // Plane just in front of the pegboard. Every hanging tool is offset forward from it by
            // a few millimetres.
            float wall = -0.32f;

            // hammer
            f.Rod("furn_wood", new Vector3(-0.65f, 1.2f, wall + 0.012f), new Vector3(-0.65f, 1.5f, wall + 0.012f), 0.014f, 8);
            // Hammer head across the top of the handle, which runs from 1.2 to 1.5.
            f.Top("furn_metal", new Vector3(-0.63f, 1.53f, wall + 0.014f), new Vector3(0.1f, 0.035f, 0.028f), 0.008f);
            // Claw angled down 30 degrees on the left of the head.
            f.Top("furn_metal", new Vector3(-0.7f, 1.51f, wall + 0.014f), new Vector3(0.05f, 0.022f, 0.022f), 0.006f, Quaternion.Euler(0, 0, -30f));

            // two wrenches
            for (int i = 0; i < 2; i++)
            {
                // Wrench 0 is at x -0.42, 0.24 long and centred at 1.48. Wrench 1 is at -0.34,
                // 0.20 long and centred at 1.46.
                float x = -0.42f + i * 0.08f;
                float len = 0.24f - i * 0.04f;
                float y = 1.48f - i * 0.02f;
                f.Top("furn_metal", new Vector3(x, y, wall + 0.006f), new Vector3(0.018f, len, 0.006f), 0.002f);
                // e picks the top or bottom end, and each end gets two prongs, 0.012 either side
                // of the shaft, forming the jaw.
                foreach (float e in new[] { -1f, 1f })
                {
                    f.Top("furn_metal", new Vector3(x - 0.012f, y + e * len / 2f, wall + 0.006f), new Vector3(0.012f, 0.03f, 0.008f), 0.003f);
                    f.Top("furn_metal", new Vector3(x + 0.012f, y + e * len / 2f, wall + 0.006f), new Vector3(0.012f, 0.03f, 0.008f), 0.003f);
                }
            }

            // screwdrivers
            for (int i = 0; i < 3; i++)
            {
                // Screwdrivers at x -0.18, -0.13 and -0.08. The middle one has a blue handle, the
                // others red.
                float x = -0.18f + i * 0.05f;
                f.Lathe(i == 1 ? "furn_plastic_blue" : "pr_buoy_red", new Vector3(x, 1.5f, wall + 0.016f), new[]
                {
                    new Vector2(0.006f, 0f), new Vector2(0.014f, 0.01f), new Vector2(0.015f, 0.09f), new Vector2(0.008f, 0.1f),
                }, 8);
                // Shafts hang down from the handle base by 0.12, 0.14 and 0.16.
                f.Rod("furn_metal", new Vector3(x, 1.5f, wall + 0.016f), new Vector3(x, 1.38f - i * 0.02f, wall + 0.016f), 0.0035f, 5);
            }

            // hand saw
            f.Panel("furn_metal", new Vector3(0.12f, 1.62f, wall + 0.004f), new Vector3(0.62f, 1.6f, wall + 0.004f),
                new Vector3(0.62f, 1.48f, wall + 0.004f), new Vector3(0.12f, 1.55f, wall + 0.004f));
            // Saw handle at the blade's wide end, with a dark grip hole in front of it.
            f.Top("furn_wood", new Vector3(0.67f, 1.56f, wall + 0.01f), new Vector3(0.11f, 0.13f, 0.022f), 0.01f);
            f.Top("furn_rubber", new Vector3(0.67f, 1.565f, wall + 0.022f), new Vector3(0.05f, 0.05f, 0.004f), 0.002f);

            // coiled hose
            var coil = new System.Collections.Generic.List<Vector3>();
            // i runs to 16 inclusive, so the 17th point repeats the first and the sweep closes
            // into a loop. The loop is 0.2 wide and 0.24 tall, centred at (0.38, 1.25).
            for (int i = 0; i <= 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                coil.Add(new Vector3(0.38f + Mathf.Cos(a) * 0.1f, 1.25f + Mathf.Sin(a) * 0.12f, wall + 0.02f));
            }
            f.Sweep("furn_plastic_green", coil, 0.012f, 6, false);

            // bench vise
            var vise = new Vector3(0.68f, 0.9f, 0.3f);
            // The vise sits at the right end near the bench front edge, at z 0.3 against the front
            // at 0.35.
            f.Top("furn_plastic_blue", vise + new Vector3(0, 0.06f, -0.04f), new Vector3(0.16f, 0.1f, 0.12f), 0.012f);
            f.Top("furn_plastic_blue", vise + new Vector3(0, 0.07f, 0.06f), new Vector3(0.16f, 0.08f, 0.05f), 0.01f);
            // Two metal jaw faces, 0.01 apart.
            foreach (float z in new[] { 0.025f, 0.035f })
                f.Top("furn_metal", vise + new Vector3(0, 0.1f, z), new Vector3(0.15f, 0.04f, 0.008f), 0.002f);
            // The screw runs forward from the body, and a crossbar handle sits at its end.
            f.Rod("furn_metal", vise + new Vector3(0, 0.06f, 0.08f), vise + new Vector3(0, 0.06f, 0.18f), 0.011f, 8);
            f.Rod("furn_metal", vise + new Vector3(-0.08f, 0.06f, 0.18f), vise + new Vector3(0.08f, 0.06f, 0.18f), 0.007f, 6);

            // toolbox
            var box = new Vector3(-0.5f, 0.9f, 0);
            // Toolbox body and lid at the left end of the top, with a rubber-gripped handle on two
            // posts.
            f.Top("pr_buoy_red", box + new Vector3(0, 0.08f, 0), new Vector3(0.42f, 0.16f, 0.2f), 0.01f);
            f.Top("pr_buoy_red", box + new Vector3(0, 0.175f, 0), new Vector3(0.43f, 0.03f, 0.21f), 0.008f);
            f.Rod("furn_rubber", box + new Vector3(-0.1f, 0.21f, 0), box + new Vector3(0.1f, 0.21f, 0), 0.012f, 8);
            foreach (float x in new[] { -0.1f, 0.1f })
                f.Rod("furn_metal", box + new Vector3(x, 0.19f, 0), box + new Vector3(x, 0.21f, 0), 0.006f, 6);

            // loose nails on the top
            for (int i = 0; i < 4; i++)
                f.Rod("furn_metal", new Vector3(0.1f + i * 0.04f, 0.906f, 0.12f + i % 2 * 0.03f),
                    new Vector3(0.13f + i * 0.04f, 0.906f, 0.1f + i % 2 * 0.03f), 0.005f, 5);

            // Box over the bench body, floor to 0.9. The pegboard and tools above are outside it.
            f.Collide(new Vector3(0, 0.45f, 0), new Vector3(1.8f, 0.9f, 0.7f));
            f.AddSpot(new Vector3(0.2f, 0.91f, 0.05f), ScrapKind.Tabletop);
            return f;
        }

        /// Bathroom vanity: two-door cabinet, basin with faucet and taps, and a
        /// framed mirror above.
        public static FurniturePiece Vanity(TileBuildContext ctx)
        {
            var f = new FurniturePiece("vanity");
            // Rubber plinth, set back 0.04 from the cabinet front.
            f.Top("furn_rubber", new Vector3(0, 0.04f, -0.04f), new Vector3(0.86f, 0.08f, 0.4f), 0.003f);
            // Cabinet spanning y 0.08 to 0.80.
            f.Top("furn_wood", new Vector3(0, 0.44f, -0.02f), new Vector3(0.9f, 0.72f, 0.46f), 0.006f);
            foreach (float x in new[] { -0.22f, 0.22f })
            {
                // Two doors centred at x ±0.22.
                Kit.PanelFront(f, "furn_wood", new Vector3(x, 0.44f, 0.215f), 0.43f, 0.66f, 0.02f, 0.06f);
                // x * 0.25 puts the knobs at ±0.055, next to the edges where the doors meet.
                Kit.Knob(f, "furn_metal", new Vector3(x * 0.25f, 0.62f, 0.23f), 0.012f, 0.02f);
            }
            // counter + backsplash
            f.Top(White, new Vector3(0, 0.83f, 0.01f), new Vector3(0.94f, 0.05f, 0.52f), 0.012f);
            // Backsplash on the counter's back edge.
            f.Top(White, new Vector3(0, 0.92f, -0.24f), new Vector3(0.94f, 0.13f, 0.02f), 0.006f);
            // basin, drain, faucet and taps
            f.LatheStretched(White, new Vector3(0, 0.855f, 0.04f), new[]
            {
                new Vector2(0.45f, 0f), new Vector2(0.75f, 0.03f), new Vector2(0.95f, 0.09f), new Vector2(1f, 0.13f),
            }, new Vector3(0.2f, 1f, 0.15f), 20, 0.008f);
            // Drain at the basin centre (0, z 0.04), where the stretched profile above is centred.
            f.Cylinder("furn_metal", new Vector3(0, 0.865f, 0.04f), 0.018f, 0.003f, 8, true);
            // The spout rises from the back at z -0.19 to 0.98 and curves forward to end over the
            // basin at z -0.1.
            f.Sweep("furn_metal", new[] {
                new Vector3(0, 0.855f, -0.19f), new Vector3(0, 0.96f, -0.19f), new Vector3(0, 0.98f, -0.14f), new Vector3(0, 0.95f, -0.1f),
            }, 0.011f, 8, true);
            // Taps at x ±0.11 on the spout's line at z -0.19, each a turned base with a crossbar
            // handle at 0.89.
            foreach (float x in new[] { -0.11f, 0.11f })
            {
                f.Lathe("furn_metal", new Vector3(x, 0.855f, -0.19f), new[] { new Vector2(0.022f, 0f), new Vector2(0.016f, 0.03f), new Vector2(0.001f, 0.04f) }, 8);
                f.Rod("furn_metal", new Vector3(x - 0.03f, 0.89f, -0.19f), new Vector3(x + 0.03f, 0.89f, -0.19f), 0.005f, 5);
            }
            // mirror
            f.Top("furn_wood", new Vector3(0, 1.55f, -0.255f), new Vector3(0.78f, 0.88f, 0.03f), 0.01f);
            // A wooden frame in two layers, with the glass in front using the window material.
            f.Top("furn_wood", new Vector3(0, 1.55f, -0.24f), new Vector3(0.72f, 0.82f, 0.012f), 0.006f);
            f.Top("home_window", new Vector3(0, 1.55f, -0.232f), new Vector3(0.66f, 0.76f, 0.006f), 0.002f);
            // Covers the cabinet and counter, floor to 0.86. The mirror is outside it.
            f.Collide(new Vector3(0, 0.43f, 0), new Vector3(0.94f, 0.86f, 0.54f));
            return f;
        }

        /// Open wooden rack of four by four bays, each bay holding up to two bottles.
        public static FurniturePiece WineRack(TileBuildContext ctx)
        {
            var f = new FurniturePiece("wine_rack");
            // Five uprights at x -0.6, -0.3, 0, 0.3 and 0.6. Five shelves at y 0.02, 0.485, 0.95,
            // 1.415 and 1.88, each with a front lip.
            for (int i = 0; i <= 4; i++)
            {
                f.Top("furn_wood", new Vector3(-0.6f + i * 1.2f / 4f, 0.95f, 0), new Vector3(0.03f, 1.9f, 0.35f), 0.005f); // upright
                float y = 0.02f + i * 1.86f / 4f;
                f.Top("furn_wood", new Vector3(0, y, 0), new Vector3(1.16f, 0.024f, 0.34f), 0.005f); // shelf
                f.Top("furn_wood", new Vector3(0, y + 0.02f, 0.16f), new Vector3(1.16f, 0.02f, 0.02f), 0.004f); // front lip
            }
            // Cap board over the top shelf, slightly larger than the frame.
            f.Top("furn_wood", new Vector3(0, 1.912f, 0.005f), new Vector3(1.23f, 0.024f, 0.37f), 0.006f);
            // 4 columns by 4 rows by 2 slots. Each slot gets a bottle with chance 0.55, so on
            // average about 17.6 of the 32 are filled.
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 2; k++)
                        if (ctx.Chance(0.55f))
                        {
                            // Slot centres are 0.3 and 0.7 of the way across each bay. For column
                            // 0 that gives x -0.51 and -0.39.
                            float x = -0.6f + (col + 0.3f + 0.4f * k) * 1.2f / 4f;
                            // One bottle height per shelf: 0.055 above each shelf centre, enough
                            // for a bottle body to rest on the board.
                            float y = 0.075f + row * 0.465f;
                            // Bottles lie along +z from -0.145 to 0.155, necks toward the front.
                            Bottle(f, new Vector3(x, y, -0.145f), Vector3.forward);
                        }
            // Box over the full frame, floor to 1.9.
            f.Collide(new Vector3(0, 0.95f, 0), new Vector3(1.2f, 1.9f, 0.35f));
            f.AddSpot(new Vector3(0, 0.95f, 0.05f), ScrapKind.Small);
            return f;
        }

        /// A bottle lying along dir: body, shoulder, neck, capsule and label.
        static void Bottle(FurniturePiece f, Vector3 at, Vector3 dir)
        {
            // Segments along dir: the body runs 0 to 0.2, the shoulder 0.2 to 0.235, and the neck
            // 0.235 to 0.3, each narrower than the last.
            f.Rod("furn_rubber", at, at + dir * 0.2f, 0.037f, 10);
            f.Rod("furn_rubber", at + dir * 0.2f, at + dir * 0.235f, 0.027f, 10);
            f.Rod("furn_rubber", at + dir * 0.235f, at + dir * 0.3f, 0.014f, 8);
            // The capsule overlaps the neck's last part and runs 0.002 past its end so it covers
            // the tip.
            f.Rod("pr_buoy_red", at + dir * 0.27f, at + dir * 0.302f, 0.016f, 8);
            // The label's radius value of 0.0385 is just over the body's 0.037, so it shows around
            // the body instead of inside it.
            f.Rod("furn_paper", at + dir * 0.06f, at + dir * 0.15f, 0.0385f, 10, false);
        }

        /// Toilet: turned bowl with water, seat ring and lid, tank with a flush
        /// lever, supply pipe and bolt caps.
        public static FurniturePiece Toilet(TileBuildContext ctx)
        {
            var f = new FurniturePiece("toilet");
            // Profile of the bowl: x is a radius fraction and y is a height in metres, rising to
            // the rim near 0.405.
            var bowl = new[]
            {
                new Vector2(0.62f, 0f), new Vector2(0.64f, 0.02f), new Vector2(0.58f, 0.08f), new Vector2(0.6f, 0.18f), new Vector2(0.75f, 0.27f),
                new Vector2(0.9f, 0.33f), new Vector2(0.98f, 0.37f), new Vector2(1f, 0.39f), new Vector2(0.97f, 0.405f), new Vector2(0.9f, 0.4f),
            };
            var centre = new Vector3(0, 0, 0.07f);
            // Radius 1 becomes 0.19 across and 0.25 along z, giving an oval rim about 0.38 by
            // 0.50.
            var scale = new Vector3(0.19f, 1f, 0.25f);
            f.LatheStretched(White, centre, bowl, scale, 28, 0.12f);
            // The water surface is a thin disc at 0.62 of the bowl radius, 0.24 up.
            f.LatheStretched("feat_water", centre + Vector3.up * 0.24f, new[]
            {
                new Vector2(0.62f, 0f), new Vector2(0.62f, 0.003f), new Vector2(0f, 0.003f),
            }, scale, 20, 0f);
            // seat ring + lid
            f.Sweep(White, MeshBuilder.Oval(centre + Vector3.up * 0.425f, 0.17f, 0.22f, 28), 0.022f, 10, false);
            // The lid sits on the seat ring at 0.445, about the same oval size, and domes to 0.028
            // at its centre.
            f.LatheStretched(White, centre + Vector3.up * 0.445f, new[]
            {
                new Vector2(1f, 0f), new Vector2(1f, 0.012f), new Vector2(0.9f, 0.022f), new Vector2(0f, 0.028f),
            }, new Vector3(0.18f, 1f, 0.23f), 24, 0f);
            // seat hinges
            foreach (float x in new[] { -0.07f, 0.07f })
                f.Cylinder("furn_metal", new Vector3(x, 0.43f, -0.15f), 0.014f, 0.025f, 8, true);
            // Block joining the seat hinges to the tank.
            f.Top(White, new Vector3(0, 0.43f, -0.19f), new Vector3(0.2f, 0.07f, 0.1f), 0.02f);
            // tank + lid
            f.Top(White, new Vector3(0, 0.63f, -0.27f), new Vector3(0.46f, 0.4f, 0.17f), 0.025f);
            // Lid slightly larger than the tank, which spans y 0.43 to 0.83.
            f.Top(White, new Vector3(0, 0.845f, -0.27f), new Vector3(0.49f, 0.035f, 0.19f), 0.012f);
            // flush lever
            f.Rod("furn_metal", new Vector3(-0.17f, 0.76f, -0.18f), new Vector3(-0.17f, 0.76f, -0.165f), 0.018f, 10);
            // Lever arm running from the round boss toward the middle of the tank front.
            f.Rod("furn_metal", new Vector3(-0.17f, 0.76f, -0.168f), new Vector3(-0.08f, 0.75f, -0.168f), 0.007f, 8);
            // supply pipe into the wall
            f.BentRod("furn_metal", new[]
            {
                new Vector3(0.15f, 0.43f, -0.3f), new Vector3(0.15f, 0.2f, -0.3f), new Vector3(0.15f, 0.2f, -0.36f),
            }, 0.01f, 0.04f);
            // floor bolt caps
            foreach (float x in new[] { -0.13f, 0.13f })
                f.Lathe(White, new Vector3(x, 0f, 0.08f), new[] { new Vector2(0.025f, 0f), new Vector2(0.022f, 0.02f), new Vector2(0f, 0.028f) }, 10);
            // Box spanning y 0 to 0.84 and z -0.38 to 0.28, enclosing the bowl, seat and tank.
            f.Collide(new Vector3(0, 0.42f, -0.05f), new Vector3(0.48f, 0.84f, 0.66f));
            return f;
        }
    }
}
