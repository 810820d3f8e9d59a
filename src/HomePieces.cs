/*
 * Builds house furniture as FurniturePiece objects. Each public builder makes a new piece and adds
 * primitives (Top, Box, Lathe, Rod, Plate, Cylinder, Model) at positions local to the piece, with
 * y measured up from the floor. It then sets a collider, and some builders add markers or scrap
 * spots. The TileBuildContext supplies every random choice (Range, RangeInt, Chance, Pick), so
 * each call draws from it in a fixed order. Bookshelf hands single books to the private Book
 * helper, and Totes tries ContainerTotes before falling back to plain boxes. The only shared state
 * is the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0
{
    // House-scale furniture for home tiles.
    internal static class HomePieces
    {
        /// <summary>
        /// Material key for the white painted parts of the vase, the laundry machines, the water
        /// heater tank and the radiator.
        /// </summary>
        private const string White = "home_trim";

        internal const float TvSize = 0.75f;

        internal const string StandWood = "furn_walnut";

        internal const float TvMeshScale = 0.0128f;
        /// <summary>
        /// A 90° roll about z, used both by TvGlassPlacement and to lay the books of a stack on
        /// their side in Bookshelf.
        /// </summary>
        internal const float TvRoll = 90f;
        internal const string TvScreenMesh = "tv_screen.mesh";
        internal const string VanillaTvMarker = "VanillaTv";

        internal static readonly Vector3 TvMeshExtents = new Vector3(46.241f, 46.483f, 35.872f);

        // ---------------------------------------------------------------- Block

        // Small stray block in the biome's trim material.
        public static FurniturePiece Block(TileBuildContext ctx)
        {
            // The block is centred at h/2, so its base sits on the floor for any random height
            // from 0.4 to 0.6, and CollideBounds makes the collider fit whatever size was drawn.
            var p = new FurniturePiece("block");
            float w = ctx.Range(0.6f, 0.9f), h = ctx.Range(0.4f, 0.6f), d = ctx.Range(0.5f, 0.8f);
            p.Top(ctx.Biome.TrimKey, new Vector3(0, h / 2, 0), new Vector3(w, h, d), 0.02f);
            p.CollideBounds();
            return p;
        }

        // ---------------------------------------------------------------- TV stand

        public static FurniturePiece TvStand(TileBuildContext ctx)
        {
            // Front faces point toward +z: the doors, knobs and TV screen all sit at the most
            // positive z of their parts.
            var p = new FurniturePiece("tv_stand");

            // Tapered metal feet under the corners.
            foreach (float x in new float[] { -0.7f, 0.7f })
                foreach (float z in new float[] { -0.15f, 0.15f })
                    p.Lathe("furn_metal", new Vector3(x, 0, z), new Vector2[]
                    {
                        new Vector2(0.012f, 0), new Vector2(0.02f, 0.08f), new Vector2(0.03f, 0.085f),
                    }, 8, 0f);

            // Cabinet: top, bottom, end panels, dividers and two doors.
            p.Top("furn_wood", new Vector3(0, 0.487f, 0), new Vector3(1.62f, 0.026f, 0.45999998f), 0.006f);
            // The bottom board spans y 0.085 to 0.105, so it rests on the tops of the lathe feet,
            // whose profiles end at height 0.085.
            p.Top("furn_wood", new Vector3(0, 0.095f, 0), new Vector3(1.6f, 0.02f, 0.45f), 0.004f);
            foreach (float s in new float[] { -1f, 1f })
            {
                // End panels at ±0.789 with width 0.022 reach x = ±0.8, which leaves the 1.62-wide
                // top overhanging by 0.01 on each side; they span y 0.085 to 0.5.
                p.Top("furn_wood", new Vector3(s * 0.78900003f, 0.2925f, 0), new Vector3(0.022f, 0.415f, 0.45f), 0.004f);
                p.Top("furn_wood", new Vector3(s * 0.31f, 0.2925f, 0), new Vector3(0.02f, 0.39499998f, 0.44f), 0.003f);
                float doorX = s * 0.555f;
                // Each door is centred at ±0.555 and is 0.46 wide, so it covers x 0.325 to 0.785
                // between a divider and an end panel. Its knob at ±0.36 sits near the inner edge.
                Kit.PanelFront(p, "furn_wood", new Vector3(doorX, 0.2925f, 0.235f), 0.46f, 0.375f, 0.02f, 0.045f);
                Kit.Knob(p, "furn_metal", new Vector3(s * 0.36f, 0.3f, 0.247f), 0.012f, 0.02f);
            }
            // The dark back board sits at z -0.219, inside the 0.45-deep cabinet.
            p.Top("old_wood_dark", new Vector3(0, 0.2925f, -0.219f), new Vector3(1.5600001f, 0.39499998f, 0.01f), 0.003f);

            // Open middle bay: a shelf with a box of gear below and another on it.
            p.Top("furn_wood", new Vector3(0, 0.29f, 0), new Vector3(0.6f, 0.016f, 0.42f), 0.003f);
            p.Top("furn_plastic", new Vector3(0, 0.137f, 0.08f), new Vector3(0.36f, 0.07f, 0.24f), 0.01f);
            p.Top("furn_rubber", new Vector3(-0.08f, 0.327f, 0.05f), new Vector3(0.36f, 0.06f, 0.26f), 0.008f);
            p.Top("furn_metal", new Vector3(-0.08f, 0.327f, 0.181f), new Vector3(0.3f, 0.012f, 0.004f), 0.008f);

            // The TV: foot, neck, body and screen.
            p.Top("furn_rubber", new Vector3(0, 0.51f, -0.05f), new Vector3(0.36f, 0.02f, 0.2f), 0.006f);
            p.Top("furn_rubber", new Vector3(0, 0.6f, -0.08f), new Vector3(0.08f, 0.18f, 0.04f), 0.008f);
            // The TV body spans y 0.6 to 1.34. The screen is 0.06 narrower and shorter, and it
            // stands slightly proud of the body's front face (z -0.05).
            p.Top("furn_rubber", new Vector3(0, 0.97f, -0.08f), new Vector3(1.25f, 0.74f, 0.06f), 0.01f);
            p.Top("furn_screen", new Vector3(0, 0.975f, -0.046f), new Vector3(1.19f, 0.68f, 0.008f), 0.008f);
            // The marker sits 0.003 in front of the screen's front face (-0.042) and is 0.02
            // smaller each way, so whatever is attached to it covers the screen without
            // z-fighting.
            p.AddMarker("tv_screen", new Vector3(0f, 0.975f, -0.039f), new Vector2(1.17f, 0.66f));

            // The collider runs from the floor (centre 0.67, height 1.34) to the top of the TV
            // body at 0.97 + 0.37 = 1.34, so the cabinet and the set block as one box.
            p.Collide(new Vector3(0, 0.67f, 0), new Vector3(1.6f, 1.34f, 0.45f));
            // The scrap spot is placed just above the cabinet top (top face at 0.5), to the right
            // of the TV foot.
            p.AddSpot(new Vector3(0.55f, 0.51f, 0.10f), ScrapKind.Tabletop);
            return p;
        }

        // ---------------------------------------------------------------- CRT TV cabinet

        // Low cabinet against the wall that the TV set stands on.
        public static FurniturePiece CrtTv(TileBuildContext ctx)
        {
            // screenW and screenH serve here as layout dimensions: screenW sets the half-width of
            // the case and screenH sets the depth of the door and back planes.
            const float screenW = 0.475f, screenH = 0.275f;
            const float caseH = 0.47f, caseBase = 0.085f;
            var p = new FurniturePiece("crt_tv");

            // Case: plinth, top and base shelf.
            p.Top(StandWood, new Vector3(0, 0.035f, 0.01f), new Vector3(0.9f, 0.07f, 0.51f), 0.006f);
            p.Top(StandWood, new Vector3(0, 0.485f, 0), new Vector3(0.97f, 0.03f, 0.57f), 0.008f);
            p.Top(StandWood, new Vector3(0, caseBase - 0.0075f, 0f), new Vector3(0.95f, 0.015f, 0.55f), 0.008f);

            // Side panels, dividers and the two doors with their pulls.
            foreach (float s in new float[] { -1f, 1f })
            {
                // Side panels at ±(0.475 - 0.015) = ±0.46 with width 0.03 reach x = ±0.475. Their
                // height of caseH - caseBase = 0.385, centred at 0.2775, fills y 0.085 to 0.47.
                p.Top(StandWood, new Vector3(s * (screenW - 0.015f), (caseBase + caseH) / 2, 0),
                    new Vector3(0.03f, caseH - caseBase, 0.55f), 0.008f);
                p.Top(StandWood, new Vector3(s * 0.17f, (caseBase + caseH) / 2, 0),
                    new Vector3(0.02f, caseH - caseBase, 0.54f), 0.008f);

                // Door geometry: the centre is halfway between the divider (0.17) and the inner
                // face of the side panel (0.445), giving ±0.3075. The width 0.475 - 0.03 - 0.17 -
                // 0.012 = 0.263 leaves small gaps, and the height is 0.385 - 0.012 = 0.373.
                float backX = s * (0.17f + screenW - 0.03f) / 2, backWidth = screenW - 0.03f - 0.17f - 0.012f;
                float backHeight = caseH - caseBase - 0.012f;
                p.Top(StandWood, new Vector3(backX, (caseBase + caseH) / 2, screenH - 0.008f),
                    new Vector3(backWidth, backHeight, 0.018f), 0.004f);
                p.Top(StandWood, new Vector3(backX, (caseBase + caseH) / 2, screenH + 0.004f),
                    new Vector3(backWidth - 0.06f, backHeight - 0.07f, 0.01f), 0.004f);
                // The pull is a short rod standing out from z 0.276 to 0.297 in front of the door
                // face, 0.03 above the door's centre height.
                p.Rod("furn_metal", new Vector3(s * 0.2f, (caseBase + caseH) / 2 + 0.03f, screenH + 0.001f),
                    new Vector3(s * 0.2f, (caseBase + caseH) / 2 + 0.03f, screenH + 0.022f), 0.009f, 8, true);
            }
            // Back panel.
            p.Top(StandWood, new Vector3(0, (caseBase + caseH) / 2, -screenH + 0.006f),
                new Vector3(0.89f, caseH - caseBase, 0.012f), 0.008f);

            // Middle shelf with a small device on it, turned slightly.
            p.Top(StandWood, new Vector3(0, 0.27f, -0.01f), new Vector3(0.32f, 0.015f, 0.51f), 0.008f);
            float tiltDegreesOnY = 9f;
            // The same rotation is applied to the device and to the label offset below, so the
            // label stays attached to the device's front when the device is turned.
            var fasciaRotation = Quaternion.Euler(0, tiltDegreesOnY, 0);
            var fasciaCenter = new Vector3(0.015f, 0.287f, 0.05f);
            var buttonSize = new Vector3(0.139f, 0.019f, 0.076f);
            p.Top("furn_rubber", fasciaCenter, buttonSize, 0.002f, fasciaRotation);
            // The offset 0.0385 is half the device depth (0.076) plus 0.0005, which places the
            // paper label just in front of its rotated front face.
            p.Top("furn_paper", fasciaCenter + fasciaRotation * new Vector3(0, 0, 0.0385f),
                new Vector3(0.10f, 0.012f, 0.002f), 0.008f, fasciaRotation);

            // Markers for the TV set that sits on the cabinet top.
            const float markerW = 0.65555555f, markerH = 0.6611111f;
            // Two markers share one position and size on the cabinet top (top face at 0.5): one
            // named by VanillaTvMarker and one "tv_screen_always".
            p.AddMarker(VanillaTvMarker, new Vector3(0, 0.5f, -0.02f), new Vector2(markerW, markerH));
            p.AddMarker("tv_screen_always", new Vector3(0, 0.5f, -0.02f), new Vector2(markerW, markerH));
            // The collider height 0.5 + markerH ≈ 1.161, centred at half that, spans from the
            // floor to the top of the marker area, so it covers both the cabinet and the set
            // placed on it.
            p.Collide(new Vector3(0, (0.5f + markerH) / 2, 0), new Vector3(0.95f, 0.5f + markerH, 0.55f));
            return p;
        }

        // Placement of the TV glass mesh: rolled, scaled and lifted so it rests on y = 0.
        internal static Matrix4x4 TvGlassPlacement()
        {
            float scale = 0.0095999995f;
            var roll = Quaternion.Euler(0f, 0f, TvRoll);
            Vector3 extents = TvMeshExtents;
            // With a 90° roll about z, the y of the rotated extents is extents.x (46.241). At this
            // scale that gives a lift of about 0.444.
            float height = Mathf.Abs((roll * extents).y);
            // Rotating (0, -46.483, 0) by the roll gives (46.483, 0, 0). Scaled, that is an x
            // shift of about 0.446, so the translation below works out to roughly (0.446, 0.444,
            // 0).
            Vector3 offset = roll * new Vector3(0f, -extents.y, 0f) * scale;
            // Matrix order is scale first, then roll, then translation, so the offsets above are
            // in scaled, rotated units.
            return Matrix4x4.Translate(new Vector3(0f, height * scale, 0f) + offset)
                * Matrix4x4.Rotate(roll) * Matrix4x4.Scale(Vector3.one * scale);
        }

        // ---------------------------------------------------------------- Stop sign

        // Stop sign on a base plate; the pole collides.
        public static FurniturePiece StopSign(TileBuildContext ctx)
        {
            var p = new FurniturePiece("stop_sign");
            p.Top("furn_metal", new Vector3(0, 0.015f, 0), new Vector3(0.36f, 0.03f, 0.36f), 0.006f);
            // The pole spans from the floor to 2.25 and is set 0.04 behind the sign plate, which
            // faces +z at 1.95.
            p.Top("furn_metal", new Vector3(0, 1.125f, -0.04f), new Vector3(0.055f, 2.25f, 0.055f), 0.008f);
            p.Plate("feat_stop", "furn_metal", new Vector3(0, 1.95f, 0), 0.4f, 0.02f, 8, 22.5f);
            p.Top("furn_metal", new Vector3(0, 1.95f, -0.025f), new Vector3(0.05f, 0.1f, 0.03f), 0.008f);
            // Only a 0.2 × 0.2 column around the pole collides; the plate's outer area sits
            // outside the collider.
            p.Collide(new Vector3(0, 1.125f, -0.02f), new Vector3(0.2f, 2.25f, 0.2f));
            return p;
        }

        // ---------------------------------------------------------------- Bookshelf

        // Wooden shelving, five levels, mixed content.
        public static FurniturePiece Bookshelf(TileBuildContext ctx)
        {
            var p = new FurniturePiece("bookshelf");

            // shelfW is half the 0.9 width. backZ is the magnitude of the back planes: the dark
            // back board sits near -backZ, while the flanges and rails are placed at +backZ
            // offsets.
            float shelfW = 0.9f / 2, backZ = 0.16f, innerW = 0.85999995f;

            // Side panels with a recessed back flange.
            foreach (float s in new float[] { -1, 1 })
            {
                // Side panels at ±0.44 with width 0.02 reach x = ±0.45, and run from the floor to
                // 1.899.
                p.Top("furn_wood", new Vector3(s * (shelfW - 0.01f), 0.95f, -0.01f),
                    new Vector3(0.020f, 1.898f, 0.29999998f), 0.003f);
                p.Top("furn_wood", new Vector3(s * (shelfW - 0.0225f), 0.96250004f, backZ - 0.01f),
                    new Vector3(0.045f, 1.785f, 0.020f), 0.004f);
            }
            p.Top("old_wood_dark", new Vector3(0, 0.96999997f, -backZ + 0.012f),
                new Vector3(innerW, 1.8199999f, 0.008f), 0.002f);
            p.Top("furn_wood", new Vector3(0, 1.81f, backZ - 0.01f), new Vector3(0.8119999f, 0.07f, 0.02f), 0.004f);
            p.Top("old_wood_dark", new Vector3(0, 0.0425f, backZ - 0.04f),
                new Vector3(innerW, 0.085f, 0.018f), 0.003f);

            // Mouldings at the base and the top.
            Kit.Moulding(p, "furn_wood", 0.9f, 0.29999998f, 0.060000002f, 0.008f, 0.025f, true);
            Kit.Moulding(p, "furn_wood", 0.9f, 0.32f, 1.845f, 0.014f, 0.035f, false);

            // Top cap, slightly proud.
            p.Top("furn_wood", new Vector3(0, 1.8889999f, 0.006f), new Vector3(0.94f, 0.022f, 0.342f), 0.006f);

            var cloths = new[]
            {
                "furn_cloth_red", "furn_cloth_olive", "furn_cloth_denim", "furn_cloth_mustard",
                "furn_cloth_cream", "furn_cloth_grey", "furn_fabric_warm", "old_wood_dark",
            };
            // These are the top faces of the five shelf boards. Gaps to the next level set the
            // room for books in each row.
            float[] levelTops = { 0.105000004f, 0.440f, 0.795f, 1.150f, 1.500f };
            var panelEdge = -shelfW + 0.02f;
            var shelfEdge = shelfW - 0.02f;
            for (int level = 0; level < levelTops.Length; level++)
            {
                float top = levelTops[level];

                // The board is centred 0.0095 below top with a thickness of 0.019, so its upper
                // face is exactly at top, where items are placed.
                p.Top("furn_wood", new Vector3(0, top - 0.0095f, -0.006f),
                    new Vector3(innerW - 0.003f, 0.019f, 0.27999997f), 0.003f);

                // Rail under the back of the shelf.
                p.Top("furn_wood", new Vector3(0, top - 0.013f, backZ - 0.02f - 0.014f),
                    new Vector3(innerW - 0.003f, 0.026f, 0.016f), 0.004f);

                // The lowest level sits on the plinth, so only the upper four shelves get the
                // brass support pins under their ends.
                if (level > 0)
                {
                    foreach (float s in new float[] { -1, 1 })
                        foreach (float slot in new float[] { -0.09f, 0.07f })
                            p.Box("home_brass", new Vector3(s * (shelfEdge - 0.004f), top - 0.024f, slot),
                                new Vector3(0.008f, 0.006f, 0.006f));
                }

                // Free height is the distance to the next shelf minus 0.03. The top level is
                // capped at 1.77 instead. For example, level 0 gets 0.44 - 0.03 - 0.105 = 0.305,
                // and level 4 gets 1.77 - 1.5 = 0.27.
                float rowHeight = (level + 1 < levelTops.Length ? levelTops[level + 1] - 0.03f : 1.77f) - top;
                var rowX = panelEdge + 0.004f;
                var scanLimit = shelfEdge - 0.004f;
                // On the middle shelf the row starts 0.34 in from the left panel. That leaves free
                // room where the scrap spot is placed at the end of this method.
                if (level == 2) rowX = panelEdge + 0.34f;

                // Some shelves stay empty.
                if (ctx.Chance(0.12f)) continue;

                // Items are laid left to right until less than 0.05 of the 0.852 usable width
                // remains. Every branch below advances rowX, so the loop ends.
                while (scanLimit - rowX > 0.05f)
                {
                    var kind = ctx.Range(0f, 1f);
                    // When a roll picks a stack or a vase but there is too little room for it,
                    // control falls through to the next branch. With under 0.14 left, the roll
                    // always yields an upright row.
                    if (kind < 0.14f && scanLimit - rowX > 0.3f)
                    {
                        // A stack of books lying flat.
                        float y = top;
                        float standHeight = ctx.Range(0.20f, 0.26f);
                        int n = ctx.RangeInt(3, 5);
                        for (; n > 0; n--)
                        {
                            float bookThickness = ctx.Range(0.025f, 0.045f);
                            // Rolling 90° about z turns each book's size (thickness, height,
                            // depth) so that its thickness runs vertically. A random yaw of up to
                            // 4° keeps the stack uneven.
                            var tilt = Quaternion.Euler(0, ctx.Range(-4f, 4f), 0) * Quaternion.Euler(0, 0, TvRoll);
                            Book(p, ctx.Pick(cloths), new Vector3(rowX + standHeight / 2 + 0.01f,
                                y + bookThickness / 2, 0.01f), new Vector3(bookThickness, standHeight,
                                    ctx.Range(0.17f, 0.22f)), tilt, ctx);
                            y += bookThickness;
                        }

                        // The stack's footprint along x equals its book length, plus 0.04 of
                        // spacing.
                        rowX += standHeight + 0.04f;
                    }
                    else if (kind < 0.22f && scanLimit - rowX > 0.14f)
                    {
                        // A vase or a small lidded box.
                        if (ctx.Chance(0.5f))
                        {
                            p.Lathe(White, new Vector3(rowX + 0.06f, top, 0f), new Vector2[]
                            {
                                new Vector2(0.035f, 0f), new Vector2(0.05f, 0.06f), new Vector2(0.045f, 0.12f),
                                new Vector2(0.02f, 0.16f), new Vector2(0.028f, 0.18f),
                            }, 14, 0f);
                        }
                        else
                        {
                            p.Top("old_wood_dark", new Vector3(rowX + 0.065f, top + 0.045f, 0f),
                                new Vector3(0.12f, 0.09f, 0.16f), 0.004f);
                            p.Top("old_wood_dark", new Vector3(rowX + 0.065f, top + 0.098f, 0f),
                                new Vector3(0.126f, 0.018f, 0.166f), 0.005f);
                        }
                        rowX += 0.14f;
                    }
                    else
                    {
                        int n = ctx.RangeInt(5, 14);
                        // The shared spine height is capped 0.03 below the next shelf, and each
                        // book below may vary from 0.9 to 1.06 times it.
                        float spineHeight = Mathf.Min(ctx.Range(0.19f, 0.29f), rowHeight - 0.03f);
                        float lastH = spineHeight;
                        float lastX  = rowX;
                        for (int i = 0; i < n && scanLimit - rowX > 0.03f; i++)
                        {
                            float thickness = ctx.Range(0.018f, 0.045f);
                            // Each book is capped 0.02 below the next shelf, so a 1.06× book on a
                            // low row still fits. For example, with rowHeight 0.27, no book
                            // exceeds 0.25.
                            float bookHeight = Mathf.Min(spineHeight * ctx.Range(0.9f, 1.06f), rowHeight - 0.02f);
                            float bookDepth = Mathf.Min(bookHeight * 0.72f, ctx.Range(0.15f, 0.22f));
                            // Depth is at most 0.72 of the height. The z centre of 0.13 minus half
                            // the depth puts every spine's front face at z = 0.13, so books of
                            // different depths line up at the front.
                            Book(p, ctx.Pick(cloths), new Vector3(rowX + thickness / 2, top + bookHeight / 2,
                                0.13f - bookDepth / 2),
                                new Vector3(thickness, bookHeight, bookDepth), Quaternion.identity, ctx);
                            rowX += thickness + 0.0015f;
                            lastH = bookHeight;
                            lastX = rowX;
                        }

                        // After the row, a leaning book is added if at least 0.1 of width remains
                        // (45% chance). Otherwise a bookend is added if at least 0.06 remains.
                        if (scanLimit - rowX > 0.1f && ctx.Chance(0.45f))
                        {
                            float tilt = ctx.Range(14f, 24f), fallenThickness = 0.03f;
                            float fallenHeight = Mathf.Min(lastH * 0.95f, rowHeight - 0.02f), fallenDepth = 0.18f;
                            // The leaning book pivots at its bottom corner. Its top leans back
                            // toward the row by height·sin(tilt). For example, a height of 0.2 at
                            // 20° gives 0.2 × 0.342 ≈ 0.068, so the base starts that far right of
                            // the last book.
                            float x = lastX + fallenHeight * Mathf.Sin(Mathf.Deg2Rad * tilt) + 0.002f;
                            var cant = Quaternion.Euler(0, 0, tilt);
                            // The rotated half-size offset moves the centre so that the corner at
                            // (x, top) stays on the shelf surface after the cant.
                            Book(p, ctx.Pick(cloths), new Vector3(x, top, 0.04f) + cant * new Vector3(
                                fallenThickness / 2, fallenHeight / 2, 0), new Vector3(fallenThickness,
                                    fallenHeight, fallenDepth), cant, ctx);
                            rowX = x + fallenThickness + 0.03f;
                        }
                        else if (scanLimit - rowX > 0.06f)
                        {
                            // L-shaped metal bookend.
                            var pinLift = new Vector3(0.003f, 0.07f, 0.04f);
                            p.Top("furn_metal_black", new Vector3(rowX + 0.003f, top + pinLift.y, pinLift.z),
                                new Vector3(0.004f, 0.14f, 0.12f), 0.0015f);
                            // The base plate runs from rowX - 0.095 to rowX + 0.005, so it reaches
                            // back under the last books of the row. The upright sits at the row's
                            // end.
                            p.Box("furn_metal_black", new Vector3(rowX - 0.045f, top + 0.001f, pinLift.z),
                                new Vector3(0.100f, 0.002f, 0.12f));
                            rowX += 0.05f;
                        }
                        // A random gap of 0.02 to 0.08 always follows an upright row, which
                        // guarantees that rowX grows.
                        rowX += ctx.Range(0.02f, 0.08f);
                    }
                }
            }

            p.Collide(new Vector3(0, 0.95f, 0.005f), new Vector3(0.91999996f, 1.9f, 0.34f));
            // The spot lies in the gap left on the middle shelf by its later row start (x ≈
            // -0.26), just above the board.
            p.AddSpot(new Vector3(panelEdge + 0.17f, levelTops[2] + 0.005f, 0.02f), ScrapKind.Small);
            return p;
        }

        private static void Book(FurniturePiece p, string cloth, Vector3 c, Vector3 size, Quaternion r,
            TileBuildContext ctx)
        {
            // th, hh and dd are the book's local thickness, height and depth. All offsets are
            // rotated by r, so the details follow the book whether it stands, lies flat or leans.
            float th = size.x, hh = size.y, dd = size.z;
            p.Box(cloth, c, size, r);
            // The paper strip sits just above the cover's top face, slightly inset and set back,
            // as the page edges.
            p.Box("furn_paper", c + r * new Vector3(0, hh / 2 + 0.0006f, -0.003f), new Vector3(th - 0.004f, 0.0012f, dd - 0.012f), r);
            // Only books taller than 0.22 can get a brass band on the +z spine face. Chance is
            // evaluated only for those books, so short books draw nothing more from the context.
            if (hh > 0.22f && ctx.Chance(0.25f))
                p.Box("home_brass", c + r * new Vector3(0, 0.36f * hh, dd / 2 + 0.0006f), new Vector3(th - 0.002f, 0.008f, 0.0012f), r);
        }

        // ---------------------------------------------------------------- Totes

        public static FurniturePiece Totes(TileBuildContext ctx)
        {
            // Prefer the container model when it is available.
            var atlas = ContainerTotes(ctx);
            // The modelled version is used whenever ContainerTotes returns a piece; the boxes
            // below are the fallback.
            if (atlas != null) return atlas;

            var p = new FurniturePiece("totes");
            int stacks = ctx.RangeInt(1, 4);
            var tubColor = ctx.Pick("furn_plastic_blue", "furn_plastic_grey", "furn_plastic_green");
            for (int i = 0; i < stacks; i++)
            {
                // Each tier is 0.345 high: a 0.30 tub plus a 0.03 lid occupy up to 0.33, which
                // leaves a 0.015 gap before the next tub.
                float y = i * 0.345f;
                p.Top("furn_plastic", new Vector3(0, y + 0.15f, 0), new Vector3(0.58f, 0.30f, 0.40f), 0.025f);
                // One lid colour is picked before the loop, so all lids and handles in the stack
                // match.
                p.Top(tubColor, new Vector3(0, y + 0.30f + 0.015f, 0), new Vector3(0.63f, 0.030f, 0.45f), 0.012f);
                foreach (float s in new float[] { -1, 1 })
                    p.Top(tubColor, new Vector3(s * 0.305f, y + 0.30f - 0.04f, 0), new Vector3(0.03f, 0.05f, 0.12f), 0.008f);
            }

            p.CollideBounds();
            return p;
        }

        /// <summary>Stack of container models scaled to a 0.6 m width, sitting on the floor.
        /// Returns null when the model is missing or empty.</summary>
        static FurniturePiece ContainerTotes(TileBuildContext ctx)
        {
            // A missing model returns null, which makes Totes build the box version.
            var mesh = ModelLibrary.Mesh("container.mesh");
            if (mesh == null) return null;

            var min = Vector3.one * float.MaxValue;
            var max = Vector3.one * float.MinValue;
            foreach (var v in mesh.Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            // min.x stays above max.x only when the mesh has no vertices, so an empty mesh also
            // yields null.
            if (min.x > max.x) return null;
            var extents = max - min;
            // The model is scaled so its x size becomes 0.6, and the 0.01 floor keeps a degenerate
            // mesh from dividing by zero. For example, an x extent of 1.2 gives a scale of 0.5.
            var scale = 0.6f / Mathf.Max(extents.x, 0.01f);
            var stackHeight = extents.y * scale;
            // One key is picked for the whole stack, so every container shares the same look.
            var key = ctx.Pick(ModelLibrary.ToteKeys);
            var p = new FurniturePiece("totes");
            int stacks = ctx.RangeInt(1, 4);
            for (int i = 0; i < stacks; i++)
            {
                // Each copy is recentred on x and z and raised by -min.y·scale, so the lowest one
                // touches the floor whatever the mesh origin. Each tier then adds stackHeight -
                // 0.004, so consecutive containers overlap slightly.
                var center = new Vector3(-(min.x + max.x) / 2 * scale, i * (stackHeight - 0.004f) - min.y * scale,
                    -(min.z + max.z) / 2 * scale);
                p.Model(key, mesh, Matrix4x4.TRS(center, Quaternion.identity, Vector3.one * scale));
            }

            p.CollideBounds();
            return p;
        }

        // ---------------------------------------------------------------- Laundry

        public static FurniturePiece LaundryPair(TileBuildContext ctx)
        {
            var p = new FurniturePiece("laundry");

            for (int i = 0; i < 2; i++)
            {
                // Two machines side by side at x = ±0.36. The left one (i == 0) takes the drawer
                // branch below.
                float off = i == 0 ? -0.36f : 0.36f;
                bool stacker = i == 0;
                foreach (var sx in new[] { -0.28f, 0.28f })
                foreach (var sz in new[] { -0.28f, 0.28f })
                    p.Cylinder("furn_rubber", new Vector3(off + sx, 0, sz), 0.022f, 0.02f, 8, true);

                // The body spans y 0.02 to 0.91 and rests on the 0.02-high rubber feet. The top
                // sheet covers it from 0.905 to 0.925.
                p.Top(White, new Vector3(off, 0.465f, 0f), new Vector3(0.68f, 0.89f, 0.66f), 0.025f);
                p.Top(White, new Vector3(off, 0.915f, 0.005f), new Vector3(0.69f, 0.020f, 0.67f), 0.008f);

                // Control console at the back, with a display, a dial and two small knobs.
                p.Top(White, new Vector3(off, 1f, -0.28f), new Vector3(0.68f, 0.16f, 0.1f),
                    0.03f, Quaternion.Euler(-12, 0, 0));
                // The display shares the console's -12° tilt about x, so it lies flush with the
                // slanted face.
                p.Top("furn_rubber", new Vector3(off - 0.1f, 1.01f, -0.226f), new Vector3(0.2f, 0.06f, 0.006f), 0.002f, Quaternion.Euler(-12, 0, 0));
                Kit.Knob(p, "furn_metal", new Vector3(off + 0.19f, 1f, -0.232f), 0.032f, 0.03f);
                foreach (var x in new[] { 0.03f, 0.07f })
                    Kit.Knob(p, "furn_metal", new Vector3(off + x, 1f, -0.228f), 0.008f, 0.01f);

                // Washer carries a detergent drawer, the dryer a vent grille.
                if (stacker)
                {
                    p.Top(White, new Vector3(off - 0.2f, 0.84f, 0.335f), new Vector3(0.22f, 0.07f, 0.012f), 0.006f);
                    p.Top("furn_plastic", new Vector3(off - 0.2f, 0.835f, 0.343f), new Vector3(0.10f, 0.016f, 0.008f), 0.004f);
                }
                else
                {
                    for (int k = 0; k < 4; k++)
                    {
                        p.Top(White, new Vector3(off, 0.820f + k * 0.018f, 0.333f), new Vector3(0.30f, 0.008f, 0.008f), 0.003f);
                    }
                }

                // Door: rim, gasket and window.
                p.Plate("furn_metal", "furn_metal", new Vector3(off, 0.48f, 0.338f), 0.25f, 0.016f, 24, 0f);
                // The rim, gasket and window are stacked forward from z 0.338 to 0.36, in front of
                // the body's face at 0.33, with decreasing radii.
                p.Plate("furn_rubber", "furn_rubber", new Vector3(off, 0.48f, 0.35f), 0.215f, 0.01f, 24, 0f);
                p.Plate("furn_metal_black", "furn_metal", new Vector3(off, 0.48f, 0.36f), 0.195f, 0.016f, 24, 0f);
                Kit.BarHandle(p, "furn_metal", new Vector3(off + 0.21f, 0.48f, 0.352f), 0.10f, true, 0.02f, 0.009f);
                p.Top(White, new Vector3(off, 0.06f, 0.334f), new Vector3(0.60f, 0.080f, 0.008f),
                    0.003f);
            }

            // One box covers both machines: 0.36 + 0.34 = 0.70 on each side, so the width is 1.4.
            // It rises to 1.08, which includes the consoles.
            p.Collide(new Vector3(0, 0.54f, 0), new Vector3(1.4f, 1.08f, 0.7f));
            // The scrap spot is on top of the right-hand machine.
            p.AddSpot(new Vector3(0.36f, 0.91f, 0.10f), ScrapKind.Small);
            return p;
        }

        // ---------------------------------------------------------------- Water heater

        public static FurniturePiece WaterHeater(TileBuildContext ctx)
        {
            var p = new FurniturePiece("water_heater");

            // The metal base ring is drawn first, and the tank body starts 0.01 above it.
            p.Lathe("furn_metal", Vector3.zero, new Vector2[]
            {
                new Vector2(0.33f, 0), new Vector2(0.335f, 0.04f), new Vector2(0.325f, 0.045f),
            }, 20, 0.006f);
            // This profile revolves the tank: a flared foot, a slight bead at 0.70 to 0.72, a
            // shoulder from 1.36, and a last radius of 0.001 that closes the top at 1.47.
            p.Lathe(White, new Vector3(0, 0.01f, 0), new Vector2[]
            {
                new Vector2(0.25f, 0), new Vector2(0.27f, 0.02f), new Vector2(0.28f, 0.06f),
                new Vector2(0.28f, 0.70f), new Vector2(0.284f, 0.71f), new Vector2(0.28f, 0.72f),
                new Vector2(0.28f, 1.36f), new Vector2(0.26f, 1.41f), new Vector2(0.20f, 1.45f),
                new Vector2(0.06f, 1.47f), new Vector2(0.001f, 1.47f),
            }, 20);
            p.Lathe("furn_metal", new Vector3(0, 1.47f, 0), new Vector2[]
            {
                new Vector2(0.05f, 0), new Vector2(0.05f, 0.05f), new Vector2(0.11f, 0.10f),
                new Vector2(0.075f, 0.16f), new Vector2(0.06f, 0.18f),
            }, 14);
            // The flue rises from 1.64 to 1.85, then runs back 0.45 toward the wall.
            p.Rod("furn_metal", new Vector3(0, 1.64f, 0), new Vector3(0, 1.85f, 0), 0.06f, 14, true);
            p.Rod("furn_metal", new Vector3(0, 1.85f, 0), new Vector3(0, 1.88f, -0.45f), 0.06f, 14, true);

            // Supply pipes on top, bending back to the wall.
            foreach (var s in new[] { -0.15f, 0.15f })
            {
                // Each supply pipe rises to 1.75 and then turns back 0.4 toward the wall. The
                // short, wider rod at 1.55 to 1.58 adds a fitting on each pipe.
                p.Rod("furn_metal", new Vector3(s, 1.43f, 0), new Vector3(s, 1.75f, 0), 0.016f, 8, true);
                p.Rod("furn_metal", new Vector3(s, 1.75f, 0), new Vector3(s, 1.75f, -0.4f), 0.016f, 8, true);
                p.Rod("furn_metal", new Vector3(s, 1.55f, 0), new Vector3(s, 1.58f, 0), 0.026f, 8, true);
            }
            p.Rod("pr_valve", new Vector3(-0.15f, 1.65f, 0), new Vector3(-0.15f, 1.65f, 0.08f), 0.03f, 8, true);

            // The control box sits at z 0.30, just outside the tank radius of 0.28, so it shows on
            // the front.
            p.Top("furn_rubber", new Vector3(0, 0.32f, 0.30f), new Vector3(0.14f, 0.13f, 0.06f), 0.012f);
            Kit.Knob(p, "pr_valve", new Vector3(0, 0.34f, 0.33f), 0.022f, 0.02f);

            // Relief line down the side and the drain valve.
            p.Rod("furn_metal", new Vector3(-0.2f, 1.25f, 0.21f), new Vector3(-0.26f, 1.25f, 0.26f), 0.014f, 8, true);
            p.Rod("furn_metal", new Vector3(-0.26f, 1.25f, 0.26f), new Vector3(-0.26f, 0.08f, 0.26f), 0.012f, 8, true);
            p.Rod("furn_metal", new Vector3(0, 0.2f, 0.275f), new Vector3(0, 0.2f, 0.33f), 0.012f, 8, true);
            p.Rod("pool_trim", new Vector3(-0.03f, 0.2f, 0.33f), new Vector3(0.03f, 0.2f, 0.33f), 0.012f, 8, true);

            // Both labels sit at z 0.281, just outside the 0.28 tank wall.
            p.Top("furn_paper", new Vector3(0, 0.95f, 0.281f), new Vector3(0.16f, 0.22f, 0.004f), 0.002f);
            p.Top("pr_safety_yellow", new Vector3(0, 0.70f, 0.281f), new Vector3(0.12f, 0.06f, 0.004f), 0.002f);

            // The collider covers the tank from the floor to 1.70. The flue and pipes above it are
            // not included.
            p.Collide(new Vector3(0, 0.85f, 0), new Vector3(0.56f, 1.70f, 0.56f));
            return p;
        }

        // ---------------------------------------------------------------- Radiator

        // Cast-iron radiator: 10-16 columns on lathe feet, with a valve at one end.
        public static FurniturePiece Radiator(TileBuildContext ctx)
        {
            var p = new FurniturePiece("radiator");
            // The random column count sets the radiator's length, so everything below scales with
            // n.
            int n = ctx.RangeInt(10, 17);
            float pitch = 0.06f, lenght = n * pitch;
            for (int i = 0; i < n; i++)
            {
                // Columns are centred on x = 0. For example, n = 10 gives lenght 0.6, so the
                // columns sit from -0.27 to 0.27, 0.06 apart.
                float x = -lenght / 2 + pitch / 2 + i * pitch;
                foreach (var z in new[] { -0.05f, 0.05f })
                {
                    p.Rod(White, new Vector3(x, 0.16f, z), new Vector3(x, 0.69f, z), 0.02f, 8, true);
                }
                p.Top(White, new Vector3(x, 0.425f, 0), new Vector3(0.012f, 0.5f, 0.10f), 0.004f);
                foreach (var y in new[] { 0.16f, 0.69f })
                {
                    p.Top(White, new Vector3(x, y, 0), new Vector3(0.05f, 0.05f, 0.13f), 0.020f);
                }
            }

            // The two lathe feet sit 0.05 in from each end. They are 0.14 high and reach up toward
            // the lower header at 0.16.
            foreach (var x in new[] { -lenght / 2 + 0.05f, lenght / 2 - 0.05f })
            {
                p.Lathe(White, new Vector3(x, 0, 0), new Vector2[]
                {
                    new Vector2(0.05f, 0), new Vector2(0.05f, 0.02f), new Vector2(0.03f, 0.05f), new Vector2(0.025f, 0.14f),
                }, 10);
            }

            // Valve at one end: a short stub and a riser.
            p.Rod("furn_metal", new Vector3(lenght / 2, 0.16f, 0), new Vector3(lenght / 2 + 0.1f, 0.16f, 0), 0.02f, 8, true);
            // The riser sits 0.06 along the stub, at the +x end only.
            p.Rod("furn_metal", new Vector3(lenght / 2 + 0.06f, 0.16f, 0), new Vector3(lenght / 2 + 0.06f, 0.24f, 0), 0.025f, 8, true);

            // The collider grows with lenght plus 0.1, is centred on the body, and spans the floor
            // to 0.8, above the top header at 0.69.
            p.Collide(new Vector3(0, 0.4f, 0), new Vector3(lenght + 0.1f, 0.8f, 0.18f));
            return p;
        }
    }
}
