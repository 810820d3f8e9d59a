/*
 * Registers nine extra office material ids and builds five procedural furniture pieces: a water
 * cooler, a waste bin, an L-shaped desk, an oval conference set and a steel tanker desk. Each
 * builder creates a FurniturePiece, adds bevelled boxes, rods, cylinders, lathed profiles and
 * sweeps by centre and full size, then adds collision boxes and sometimes a tabletop scrap spot
 * before returning it. Every random choice is drawn from the shared TileBuildContext, so merged
 * sub-pieces such as chairs and TrashCan take their draws from the same ctx. Builders mix the ids
 * registered here with other ids such as off_desk_white that are not registered in this class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0
{
    static class OfficeMore
    {
        // ---- material ids ----
        public const string WaterBlue = "off_water_blue";
        public const string TapRed = "off_tap_red";
        public const string TapBlue = "off_tap_blue";
        public const string Steel = "off_steel";
        public const string Linoleum = "off_linoleum";
        public const string FireRed = "off_fire_red";
        public const string Beige = "off_beige";
        public const string CabinetGrey = "off_cabinet_grey";
        public const string BinGrey = "off_bin_grey";

        /// <summary>
        /// Colour-only entries pass just a smoothness and a colour. The rest also pass a lambda
        /// that returns a FurnitureTextureGen texture, and the two metal entries pass an extra 0.05
        /// after the smoothness.
        /// </summary>
        public static void RegisterMaterials()
        {
            MaterialLibrary.Register(WaterBlue, smooth: 0.92f, color: new Color(0.32f, 0.58f, 0.86f));
            MaterialLibrary.Register(TapRed, smooth: 0.6f, color: new Color(0.75f, 0.08f, 0.07f));
            MaterialLibrary.Register(TapBlue, smooth: 0.6f, color: new Color(0.10f, 0.30f, 0.80f));
            MaterialLibrary.Register(Steel, () => FurnitureTextureGen.Metal, 0.35f, 0.05f,
                color: new Color(0.55f, 0.57f, 0.56f));
            MaterialLibrary.Register(Linoleum, () => FurnitureTextureGen.Worn, 0.30f, color: new Color(0.36f, 0.42f, 0.38f));
            MaterialLibrary.Register(FireRed, () => FurnitureTextureGen.Worn, 0.55f, color: new Color(0.72f, 0.06f, 0.05f));
            MaterialLibrary.Register(Beige, () => FurnitureTextureGen.Worn, 0.30f, color: new Color(0.84f, 0.80f, 0.70f));
            MaterialLibrary.Register(CabinetGrey, () => FurnitureTextureGen.Metal, 0.45f, 0.05f,
                color: new Color(0.68f, 0.68f, 0.67f));
            MaterialLibrary.Register(BinGrey, () => FurnitureTextureGen.Plastic, 0.35f, color: new Color(0.72f, 0.76f, 0.78f));
        }

        // water cooler: red & blue taps, jug of water, cup dispenser
        public static FurniturePiece WaterDispenser(TileBuildContext ctx)
        {
            // Boxes are given by centre and full extent, so a centre at 0.48 with a height of 0.96
            // puts the cabinet's bottom exactly on the floor at y 0.
            FurniturePiece p = new FurniturePiece("water_dispenser");
            p.BevelBox("off_desk_white", new Vector3(0f, 0.48f, 0f), new Vector3(0.32f, 0.96f, 0.34f), 0.025f);
            // The top cap spans 0.96 to 0.984, sitting right on the cabinet top, and is a few
            // millimetres wider so it overhangs the body slightly.
            p.BevelBox("furn_metal_black", new Vector3(0f, 0.972f, 0f), new Vector3(0.326f, 0.024f, 0.346f), 0.008f);
            // upper bay door + drip tray
            p.BevelBox("furn_rubber", new Vector3(0f, 0.72f, 0.166f), new Vector3(0.22f, 0.22f, 0.02f), 0.01f);
            p.BevelBox("furn_metal", new Vector3(0f, 0.62f, 0.22f), new Vector3(0.2f, 0.012f, 0.08f), 0.008f);
            // Six slats step 0.032 apart from x -0.08 to x 0.08, which centres the grille on the
            // drip tray.
            for (int i = 0; i < 6; i++)
                p.BevelBox("furn_metal_black", new Vector3(-0.08f + i * 0.032f, 0.63f, 0.22f), new Vector3(0.012f, 0.008f, 0.07f), 0.008f);
            // taps (two valves) under the spout area
            foreach ((float x, string coltex) in new[] { (-0.055f, TapRed), (0.055f, TapBlue) })
            {
                // lever mount rod
                p.Rod("furn_metal", new Vector3(x, 0.77f, 0.165f), new Vector3(x, 0.77f, 0.22f), 0.012f);
                // lever paddle
                p.BevelBox(coltex, new Vector3(x, 0.79f, 0.215f), new Vector3(0.035f, 0.05f, 0.03f), 0.006f);
                // This short rod hangs downward from each paddle and acts as the spout under that
                // tap.
                p.Rod("furn_plastic", new Vector3(x, 0.765f, 0.21f), new Vector3(x, 0.735f, 0.21f), 0.008f);
            }
            // cup holder
            p.BevelBox("off_desk_white", new Vector3(0f, 0.3f, 0.181f), new Vector3(0.26f, 0.42f, 0.01f), 0.004f);
            // The cup tube sits at x 0.205, outside the body's 0.16 half-width, so it hangs on the
            // side. The slightly narrower paper cylinder inside it shows a cup.
            p.Cylinder("off_desk_white", new Vector3(0.205f, 0.5f, 0.05f), 0.04f, 0.32f, sides: 12, capBottom: true);
            p.Cylinder("furn_paper", new Vector3(0.205f, 0.47f, 0.05f), 0.034f, 0.04f, sides: 12, capBottom: false);
            // base ring of the water jug
            p.Cylinder("furn_metal_black", new Vector3(0f, 0.984f, 0f), 0.07f, 0.04f, sides: 14, capTop: false);
            // lathe the jug
            p.Lathe(WaterBlue, new Vector3(0f, 0.99f, 0f),
                new Vector2[]
                {
                    new Vector2(0.001f, 0.0f),
                    new Vector2(0.030f, 0.0f),
                    new Vector2(0.032f, 0.05f),
                    new Vector2(0.09f, 0.09f),
                    new Vector2(0.13f, 0.12f),
                    new Vector2(0.137f, 0.16f),
                    new Vector2(0.13f, 0.20f),
                    new Vector2(0.137f, 0.24f),
                    new Vector2(0.13f, 0.28f),
                    new Vector2(0.137f, 0.32f),
                    new Vector2(0.137f, 0.40f),
                    new Vector2(0.120f, 0.45f),
                    new Vector2(0.060f, 0.475f),
                    new Vector2(0.001f, 0.48f),
                }, sides: 20);
            // The first box matches the cabinet. The second covers the jug: the lathe starts at
            // 0.99 and its profile rises 0.48, ending near 1.47 inside this box's 0.98 to 1.48
            // span, and its widest radius of 0.137 fits within the 0.27 width.
            p.Collide(new Vector3(0f, 0.48f, 0f), new Vector3(0.32f, 0.96f, 0.34f), 0f);
            p.Collide(new Vector3(0f, 1.23f, 0f), new Vector3(0.27f, 0.5f, 0.27f), 0f);
            return p;
        }

        // grey waste bin
        public static FurniturePiece TrashCan(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("trash_can");
            // The base slab is 0.02 thick with its centre at 0.01, so it rests on the floor.
            p.BevelBox(BinGrey, new Vector3(0f, 0.01f, 0f), new Vector3(0.24f, 0.02f, 0.20f), 0.008f);
            // The loop runs s = -1 and then s = 1, mirroring each wall. The tilt sign follows s,
            // so every wall's top leans outward by 4 degrees and the bin widens toward its rim.
            for (int s = -1; s <= 1; s += 2)
            {
                p.BevelBox(BinGrey, new Vector3(s * 0.135f, 0.19f, 0f), new Vector3(0.015f, 0.38f, 0.22f), 0.008f, Quaternion.Euler(0f, 0f, -s * 4f));
                p.BevelBox(BinGrey, new Vector3(0f, 0.19f, s * 0.115f), new Vector3(0.27f, 0.38f, 0.015f), 0.008f, Quaternion.Euler(s * 4f, 0f, 0f));
            }
            // rubbish spilling over the rim
            foreach (float s in new float[] { -1f, 1f })
            {
                // The sheets sit just outside the walls at x ±0.15 and z ±0.13 and are tipped
                // further out than the walls. Small random turns keep them from lining up.
                p.BevelBox("furn_paper", new Vector3(s * 0.15f, 0.34f, 0f), new Vector3(0.012f, 0.09f, 0.255f), 0.008f, Quaternion.Euler(ctx.Range(-3f, 3f), 0f, -s * 6f));
                p.BevelBox("furn_paper", new Vector3(0f, 0.34f, s * 0.13f), new Vector3(0.30f, 0.09f, 0.012f), 0.008f, Quaternion.Euler(s * 6f, ctx.Range(-2f, 2f), 0f));
            }
            // A single crumpled blob always sits on top, with random jitter in x and z and its own
            // random seed.
            p.Blob("furn_paper", new Vector3(ctx.Range(-0.06f, 0.06f), 0.37f, ctx.Range(-0.05f, 0.05f)),
                new Vector3(0.04f, 0.025f, 0.035f), seed: ctx.RangeInt(0, 999), 0.2f, 0.3f);
            // a screwed-up ball or two inside the bin
            if (ctx.Chance(0.5f))
            {
                // Half the time, a small random number of extra balls is scattered inside, below
                // the rim. Each has its own size and seed.
                int nb = ctx.RangeInt(1, 4);
                for (int i = 0; i < nb; i++)
                    p.Blob("furn_paper", new Vector3(ctx.Range(-0.07f, 0.07f), ctx.Range(0.08f, 0.20f), ctx.Range(-0.05f, 0.05f)),
                        Vector3.one * ctx.Range(0.03f, 0.045f), seed: ctx.RangeInt(0, 999), 0.25f, 0.3f);
            }
            // The collider is slightly larger than the walls' footprint, so it contains the
            // outward flare.
            p.Collide(new Vector3(0f, 0.19f, 0f), new Vector3(0.30f, 0.38f, 0.26f), 0f);
            return p;
        }

        // L-shaped executive desk + matching chair + computer + keyboard
        public static FurniturePiece LDesk(TileBuildContext ctx)
        {
            // The bar spans x ±0.80 with its front edge at z 0.375. The return's depth of 0.87
            // around a centre at z 0.81 starts exactly at z 0.375, and its x range of 0.30 to 0.80
            // is flush with the bar's right end, which joins the two into an L.
            FurniturePiece p = new FurniturePiece("l_desk");
            // long bar along X (front edge faces +z)
            p.BevelBox("off_desktop", new Vector3(0f, 0.725f, 0f), new Vector3(1.60f, 0.03f, 0.75f), 0.006f);
            // short return along Z
            p.BevelBox("off_desktop", new Vector3(0.55f, 0.725f, 0.81f), new Vector3(0.50f, 0.03f, 0.87f), 0.006f);
            // modesty panel under the bar
            p.BevelBox("off_cabinet", new Vector3(0f, 0.407f, -0.36f), new Vector3(1.50f, 0.444f, 0.02f), 0.008f);
            // side panel at the left end of the bar
            foreach (float ux in new[] { -0.78f })
                p.BevelBox("off_cabinet", new Vector3(ux, 0.355f, 0f), new Vector3(0.03f, 0.71f, 0.72f), 0.008f);
            // side and end panels of the return
            p.BevelBox("off_cabinet", new Vector3(0.78f, 0.355f, 0.40f), new Vector3(0.03f, 0.71f, 1.60f), 0.008f);
            // The end panel at z 1.235 closes off the return's far edge at 1.245.
            p.BevelBox("off_cabinet", new Vector3(0.55f, 0.355f, 1.235f),
                new Vector3(0.47f, 0.71f, 0.03f), 0.008f);
            // This pedestal under the bar's left half holds three drawers centred at y 0.13, 0.33
            // and 0.53. Each face sits at z 0.337, just in front of the pedestal's front face at
            // 0.33.
            p.BevelBox("off_cabinet", new Vector3(-0.55f, 0.33f, 0.02f), new Vector3(0.42f, 0.66f, 0.62f), 0.008f);
            for (int dr = 0; dr < 3; dr++)
            {
                // drawer faces with bar handles
                p.BevelBox("off_cabinet", new Vector3(-0.55f, 0.13f + dr * 0.2f, 0.337f),
                    new Vector3(0.40f, 0.19f, 0.016f), 0.004f);
                Kit.BarHandle(p, "furn_metal", new Vector3(-0.55f, 0.18f + dr * 0.2f, 0.345f), 0.12f, false, 0.016f, 0.005f);
            }
            // monitor base
            p.BevelBox("furn_metal_black", new Vector3(-0.15f, 0.75f, -0.18f), new Vector3(0.20f, 0.02f, 0.16f), 0.008f);
            // monitor on a slim stand
            p.BevelBox("furn_metal_black", new Vector3(-0.15f, 0.89f, -0.20f), new Vector3(0.04f, 0.28f, 0.03f), 0.008f);
            // The bezel, the rear housing and the screen layer front to back. The screen's centre
            // at z -0.156 sits just ahead of the bezel's front face at about -0.1575, so it does
            // not z-fight.
            p.BevelBox("furn_metal_black", new Vector3(-0.15f, 1.07f, -0.17f), new Vector3(0.58f, 0.34f, 0.025f), 0.006f);
            p.BevelBox("furn_metal_black", new Vector3(-0.15f, 1.05f, -0.19f), new Vector3(0.40f, 0.22f, 0.03f), 0.015f);
            p.BevelBox("furn_screen", new Vector3(-0.15f, 1.078f, -0.156f), new Vector3(0.55f, 0.30f, 0.002f), 0.001f);
            // The keyboard slab is followed by four thin key rows stepping 0.026 apart in z.
            p.BevelBox("furn_plastic", new Vector3(-0.15f, 0.752f, 0.10f), new Vector3(0.44f, 0.020f, 0.14f), 0.005f);
            for (int i = 0; i < 4; i++)
                p.BevelBox("furn_plastic", new Vector3(-0.15f, 0.764f, 0.06f + i * 0.026f), new Vector3(0.40f, 0.006f, 0.020f), 0.002f);
            // mouse
            p.BevelBox("furn_plastic", new Vector3(0.18f, 0.752f, 0.12f), new Vector3(0.06f, 0.02f, 0.10f), 0.008f);
            // desk phone on the return: a plinth + handset
            p.BevelBox("furn_metal_black", new Vector3(0.60f, 0.775f, 0.70f), new Vector3(0.20f, 0.07f, 0.18f), 0.015f);
            // The handset runs along the left side of the phone plinth, whose top is at about
            // 0.81.
            p.BevelBox("furn_metal_black", new Vector3(0.53f, 0.82f, 0.70f), new Vector3(0.05f, 0.04f, 0.20f), 0.012f);
            // Twelve keys form 3 columns by 4 rows: i % 3 picks the column and the integer i / 3
            // picks the row. For example, i = 7 gives column 1 and row 2, which is x 0.625 and z
            // 0.694.
            for (int i = 0; i < 12; i++)
                p.BevelBox("furn_plastic", new Vector3(0.60f + (i % 3) * 0.025f, 0.725f + 0.087f, 0.65f + (i / 3) * 0.022f),
                    new Vector3(0.016f, 0.006f, 0.016f), 0.002f);
            // phone cord
            p.Sweep("furn_metal_black", new Vector3[]
            {
                new Vector3(0.53f, 0.81f, 0.6f),
                new Vector3(0.50f, 0.76f, 0.58f),
                new Vector3(0.52f, 0.745f, 0.62f),
                new Vector3(0.56f, 0.76f, 0.62f),
            }, 0.004f, 5, true);
            // a few papers on the return
            for (int i = 0; i < ctx.RangeInt(1, 4); i++)
                p.BevelBox("furn_paper", new Vector3(ctx.Range(0.40f, 0.70f), 0.742f + i * 0.002f, ctx.Range(0.95f, 1.10f)),
                    new Vector3(0.21f, 0.002f, 0.29f), 0.008f, Quaternion.Euler(0f, ctx.Range(-25f, 25f), 0f));
            // The two colliders match the bar and return footprints up to desk height. In the
            // paper loop above, the bound ctx.RangeInt(1, 4) is drawn again on every pass of the
            // condition.
            p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(1.60f, 0.74f, 0.75f), 0f);
            p.Collide(new Vector3(0.55f, 0.37f, 0.81f), new Vector3(0.50f, 0.74f, 0.87f), 0f);
            // The scrap spot is on the return, at tabletop height.
            p.AddSpot(new Vector3(0.55f, 0.74f, 0.90f), ScrapKind.Tabletop);
            // desk chair
            p.Merge(OpenOfficePieces.MeshChair(ctx), new Vector3(-0.15f, 0f, 0.80f), 180f + ctx.Range(-25f, 25f));
            // The optional bin stands at x -1.0, past the bar's left end at -0.80.
            if (ctx.Chance(0.4f)) p.Merge(TrashCan(ctx), new Vector3(-1.0f, 0f, 0.15f), ctx.Range(-20f, 20f));
            return p;
        }

        // oval conference table + chairs all round (some gaps). Oval built from a sketched outline
        public static FurniturePiece ConferenceSet(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("conference_set");
            // The table length is one of two values. The width is fixed, so only the length of the
            // straight runs changes.
            float len = ctx.Pick(4.6f, 5.2f);
            float wid = 1.7f;
            float h = 0.74f, thick = 0.05f;
            // outline: two semicircles + two straight runs
            float r = wid * 0.5f;
            // For example, a length of 4.6 gives r = 0.85 and straight = 2.3 - 0.85 = 1.45.
            float straight = len * 0.5f - r;
            var pts = new List<Vector3>();
            // Each arc has 29 points. This one sweeps from -90 to +90 degrees around the +x end,
            // and the next sweeps from 90 to 270 degrees around the -x end. The gap between the
            // two arcs forms each straight edge.
            for (int i = 0; i <= 28; i++)
            {
                float a = -Mathf.PI / 2f + i * Mathf.PI / 28f;
                pts.Add(new Vector3(straight + Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            for (int i = 0; i <= 28; i++)
            {
                float a = Mathf.PI / 2f + i * Mathf.PI / 28f;
                pts.Add(new Vector3(-straight + Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            MeshBuilder top = new MeshBuilder(), rim = new MeshBuilder();
            Vector3 up = Vector3.up * h, down = Vector3.up * (h - thick);
            // Each pair of outline points makes a fan triangle from the centre, drawn as a quad
            // with its last corner repeated. The underside reverses the winding so it faces down.
            // Top UVs are world x and z divided by 1.5.
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo joins the last outline point back to the first, which closes the fan.
                Vector3 a2 = pts[i], b2 = pts[(i + 1) % pts.Count];
                top.Quad(up, up + a2, up + b2, up + b2, Vector3.up, new Vector2(0f, 0f),
                    new Vector2(a2.x, a2.z) / 1.5f, new Vector2(b2.x, b2.z) / 1.5f, new Vector2(b2.x, b2.z) / 1.5f);
                top.Quad(down, down + b2, down + a2, down + a2, Vector3.down, Vector2.zero, Vector2.one, Vector2.one, Vector2.one);
            }
            p.Model("off_oxblood", top);
            // rim edging
            List<Vector3> loop = new List<Vector3>();
            // The rim tube follows the outline at mid-thickness. Repeating the first point closes
            // the loop, and the extra 0.004 on the radius lets the tube cover the slab edge.
            foreach (Vector3 v in pts) loop.Add(v + Vector3.up * (h - thick / 2f));
            loop.Add(loop[0]);
            rim.SweepTube(loop, thick / 2f + 0.004f, 12, capStart: false, capEnd: false);
            p.Model("off_oxblood", rim);
            // The two pedestal columns stand at 70% of the straight half-length, ±1.015 for a
            // length of 4.6, each on a wide flat foot.
            foreach (float x in new[] { -straight * 0.7f, straight * 0.7f })
            {
                p.BevelBox("furn_metal_black", new Vector3(x, (h - thick) / 2f, 0f), new Vector3(0.14f, h - thick, 0.14f), 0.01f);
                p.BevelBox("furn_metal_black", new Vector3(x, 0.02f, 0f), new Vector3(0.70f, 0.04f, 0.90f), 0.01f);
            }
            // The collider is inset by 0.2 in length and 0.1 in width from the outline.
            p.Collide(new Vector3(0f, h / 2f, 0f), new Vector3(len - 0.2f, h, wid - 0.1f), 0f);
            // Chairs per side are spaced about 0.85 apart. A length of 4.6 gives 2.9 / 0.85 ≈
            // 3.41, which rounds to 3, plus 1 makes 4. A length of 5.2 gives 5.
            int side = Mathf.RoundToInt(2f * straight / 0.85f) + 1;
            foreach (float f in new[] { -1f, 1f })
                for (int i = 0; i < side; i++)
                    if (ctx.Chance(0.9f))
                    {
                        // The side == 1 case avoids dividing by zero in (side - 1). Otherwise
                        // chairs spread evenly from -straight to +straight at z ±(r + 0.42), and
                        // each is skipped with a 10% chance.
                        float x = side == 1 ? 0f : Mathf.Lerp(-straight, straight, (float)i / (side - 1));
                        p.Merge(OpenOfficePieces.MeshChair(ctx),
                            new Vector3(x + ctx.Range(-0.08f, 0.08f), 0f, f * (r + 0.42f)), (f > 0 ? 180f : 0f) + ctx.Range(-14f, 14f));
                    }
            // Each end gets a chair 0.40 beyond the table's tip with an 80% chance, turned 90 or
            // 270 degrees.
            foreach (float f in new[] { -1f, 1f })
                if (ctx.Chance(0.8f))
                    p.Merge(OpenOfficePieces.MeshChair(ctx),
                        new Vector3(f * (len / 2f + 0.40f), 0f, 0f), (f > 0 ? 270f : 90f) + ctx.Range(-12f, 12f));
            p.AddSpot(new Vector3(0.4f, h, 0f), ScrapKind.Tabletop);
            return p;
        }

        // a teacher tanker desk (the grey metal one): two pedestals of drawers;
        // its chair and bin are built in
        public static FurniturePiece TankerDesk(TileBuildContext ctx)
        {
            FurniturePiece p = new FurniturePiece("tanker_desk");
            // desktop: linoleum top with a metal edge strip
            p.BevelBox(Linoleum, new Vector3(0f, 0.738f, 0f), new Vector3(1.50f, 0.024f, 0.76f), 0.008f);
            p.BevelBox("furn_metal", new Vector3(0f, 0.73f, 0.384f), new Vector3(1.50f, 0.030f, 0.008f), 0.008f);
            // double pedestal of drawers each side
            foreach (float sx in new[] { -1f, 1f })
            {
                // The pedestals centred at x ±0.53 span 0.32 to 0.74 in x, inside the top's 0.75
                // half-width.
                float x = sx * 0.53f;
                p.BevelBox(Steel, new Vector3(x, 0.36f, 0f), new Vector3(0.42f, 0.72f, 0.74f), 0.01f);
                // Each tuple gives a drawer's centre height and slot height. The slots span 0.05
                // to 0.35, 0.38 to 0.52 and 0.53 to 0.67, and each face is 0.02 shorter than its
                // slot, which leaves a visible gap.
                foreach ((float yc, float dh) in new[] { (0.20f, 0.30f), (0.45f, 0.14f), (0.60f, 0.14f) })
                {
                    // drawer faces with pulls
                    p.BevelBox(Steel, new Vector3(x, yc, 0.378f), new Vector3(0.38f, dh - 0.02f, 0.008f), 0.008f);
                    // Each pull sits a fifth of the slot height above the drawer's centre.
                    p.BevelBox("furn_metal", new Vector3(x, yc + dh * 0.20f, 0.392f), new Vector3(0.10f, 0.016f, 0.02f), 0.008f);
                }
            }
            // rail between the pedestals
            p.BevelBox(Steel, new Vector3(0f, 0.68f, 0.36f), new Vector3(0.62f, 0.07f, 0.04f), 0.008f);
            // back panel
            p.BevelBox(Steel, new Vector3(0f, 0.4f, -0.36f), new Vector3(0.64f, 0.62f, 0.02f), 0.008f);
            // black desk lamp near a corner
            Vector3 lp = new Vector3(-0.55f, 0.75f, -0.20f);
            p.Cylinder("furn_metal_black", lp, 0.08f, 0.025f, sides: 14, capBottom: true, capTop: false);
            p.Rod("furn_metal_black", lp + Vector3.up * 0.02f, lp + new Vector3(0.05f, 0.32f, 0.05f), 0.010f);
            // The arm has two rod segments sharing a joint. The shade's lathe profile narrows from
            // radius 0.08 to 0.02 over 0.11 in height, so its top at 0.35 meets the arm's end near
            // 0.36, and the wall value gives the cone a thickness.
            p.Rod("furn_metal_black", lp + new Vector3(0.05f, 0.32f, 0.05f), lp + new Vector3(0.20f, 0.36f, 0.14f), 0.010f);
            // shade: a small conical part around the end of the arm
            p.Lathe("furn_metal_black", lp + new Vector3(0.22f, 0.24f, 0.15f), new[]
            {
                new Vector2(0.08f, 0f), new Vector2(0.05f, 0.06f), new Vector2(0.02f, 0.11f),
            }, sides: 14, wall: 0.005f);
            // a few papers fanned on the top
            for (int i = 0; i < ctx.RangeInt(2, 5); i++)
                p.BevelBox("furn_paper", new Vector3(ctx.Range(-0.2f, 0.5f), 0.752f + i * 0.002f, ctx.Range(-0.15f, 0.2f)),
                    new Vector3(0.21f, 0.002f, 0.29f), 0.008f, Quaternion.Euler(0f, ctx.Range(-30f, 30f), 0f));
            // One box covers the whole desk, including both pedestals, up to the top surface.
            p.Collide(new Vector3(0f, 0.375f, 0f), new Vector3(1.50f, 0.75f, 0.76f), 0f);
            p.AddSpot(new Vector3(0.3f, 0.75f, 0.05f), ScrapKind.Tabletop);
            // its chair and bin are part of the same piece
            p.Merge(OfficePieces.Chair(ctx), new Vector3(ctx.Range(-0.15f, 0.15f), 0f, 0.68f), 180f + ctx.Range(-20f, 20f));
            // The optional bin stands at x 0.97, just past the desktop's right end at 0.75.
            if (ctx.Chance(0.4f)) p.Merge(TrashCan(ctx), new Vector3(0.97f, 0f, 0.10f), ctx.Range(-20f, 20f));
            return p;
        }
    }
}
