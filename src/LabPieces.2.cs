using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>Lab equipment for the lab rooms: benches, stools,
    /// cabinets and carts built from rubber, metal, plastic and
    /// screen parts.</summary>
    internal static class LabPieces
    {
        /// <summary>Waist-high lab bench: rubber top over a metal
        /// frame, four legs, a low shelf, a few lathed instruments,
        /// a small plastic box with a knob and one tabletop scrap
        /// spot.</summary>
        public static FurniturePiece Bench(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_bench");
            // The top spans y 0.88–0.92. The frame below spans 0.83–0.88, and the legs run from
            // the floor up to 0.83, so the parts stack without gaps.
            p.BevelBox("furn_rubber", new Vector3(0f, 0.9f, 0f),
                new Vector3(2.0f, 0.04f, 0.75f), 0.010f);
            p.BevelBox("furn_metal", new Vector3(0f, 0.855f, 0f),
                new Vector3(1.92f, 0.050f, 0.67f), 0.006f);
            // four legs under the corners
            foreach (float x in new[] { -0.93f, 0.93f })
                foreach (float z in new[] { -0.305f, 0.305f })
                    p.BevelBox("furn_metal",
                        new Vector3(x, 0.415f, z),
                        new Vector3(0.045f, 0.83f, 0.045f), 0.008f);
            // low shelf
            p.BevelBox("furn_metal", new Vector3(0f, 0.2f, 0f),
                new Vector3(1.84f, 0.02f, 0.59f), 0.004f);
            // lathed instruments on the left of the top
            p.Lathe("furn_screen", new Vector3(-0.5f, 0.92f, 0.1f),
                new[] { new Vector2(0.04f, 0f), new Vector2(0.045f, 0.006f),
                    new Vector2(0.045f, 0.11f), new Vector2(0.05f, 0.12f) },
                14, 0.003f);
            p.Lathe("furn_screen", new Vector3(-0.36f, 0.92f, -0.1f),
                new[] { new Vector2(0.03f, 0f), new Vector2(0.035f, 0.005f),
                    new Vector2(0.035f, 0.085f), new Vector2(0.039f, 0.09f) },
                12, 0.003f);
            p.Lathe("furn_screen", new Vector3(-0.2f, 0.92f, 0.12f),
                new[] { new Vector2(0.06f, 0f), new Vector2(0.065f, 0.01f),
                    new Vector2(0.02f, 0.12f), new Vector2(0.018f, 0.18f),
                    new Vector2(0.022f, 0.185f) },
                14, 0.003f);
            // This sits at the same x/z as the first instrument. Its profile closes at radius
            // 0.001 to form a capped lid.
            p.Lathe("furn_rubber", new Vector3(-0.5f, 0.925f, 0.1f),
                new[] { new Vector2(0.04f, 0f), new Vector2(0.04f, 0.04f),
                    new Vector2(0.001f, 0.04f) }, 14, 0f);
            // small box with a knob on the right
            p.BevelBox("furn_plastic", new Vector3(0.6f, 0.99f, 0.05f),
                new Vector3(0.07f, 0.14f, 0.07f), 0.012f);
            // The knob starts at y 1.06, which is the top of the box (0.99 + 0.07).
            p.Rod("furn_rubber", new Vector3(0.6f, 1.06f, 0.05f),
                new Vector3(0.6f, 1.09f, 0.05f), 0.018f, 8);
            // The collider reaches only the top surface at 0.92. The instruments, box and knob
            // above it have no collision.
            p.Collide(new Vector3(0f, 0.46f, 0f),
                new Vector3(2.0f, 0.92f, 0.75f));
            // The spot is on the top surface at x 0.2, clear of the instruments (x ≤ -0.14) and
            // the box (x 0.565–0.635).
            p.AddSpot(new Vector3(0.2f, 0.92f, 0f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>Lab stool without a back: a flat base plate, a
        /// straight post, a ring of spokes halfway up, and a
        /// rubber seat pad on a metal cap.</summary>
        public static FurniturePiece Stool(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_stool");
            p.Cylinder("furn_metal", Vector3.zero, 0.20f, 0.03f, 16,
                true, false);
            // The post starts at 0.03, the top of the base plate.
            p.Rod("furn_metal", new Vector3(0, 0.03f, 0),
                new Vector3(0, 0.6f, 0), 0.025f, 8);
            // foot ring of eight segments
            for (int i = 0; i < 8; i++)
            {
                // Steps are π/4 apart, so eight segments close the ring. The last end angle, 2π,
                // meets the first start angle, 0.
                float a0 = i * Mathf.PI / 4f;
                float a1 = (i + 1) * Mathf.PI / 4f;
                p.Rod("furn_metal",
                    new Vector3(Mathf.Cos(a0) * 0.16f, 0.3f, Mathf.Sin(a0) * 0.16f),
                    new Vector3(Mathf.Cos(a1) * 0.16f, 0.3f, Mathf.Sin(a1) * 0.16f),
                    0.008f, 8);
            }
            // four spokes from the post to the ring
            foreach (float a in new[] { 0f, Mathf.PI * 0.5f, Mathf.PI,
                Mathf.PI * 1.5f })
                p.Rod("furn_metal", new Vector3(0f, 0.3f, 0f),
                    new Vector3(Mathf.Cos(a) * 0.16f, 0.3f,
                    Mathf.Sin(a) * 0.16f), 0.007f, 8);
            // The metal cap runs up to y 0.625, where the rubber pad begins.
            p.Lathe("furn_metal", new Vector3(0f, 0.58f, 0f),
                new[] { new Vector2(0.03f, 0f), new Vector2(0.15f, 0.035f),
                    new Vector2(0.15f, 0.045f) }, 16);
            p.Lathe("furn_rubber", new Vector3(0f, 0.625f, 0f),
                new[] { new Vector2(0.15f, 0f), new Vector2(0.17f, 0.01f),
                    new Vector2(0.175f, 0.035f), new Vector2(0.165f, 0.052f),
                    new Vector2(0.001f, 0.06f) }, 18);
            // The collider covers y 0–0.68 and is 0.36 wide, just over the pad's 0.35 diameter.
            p.Collide(new Vector3(0f, 0.34f, 0f),
                new Vector3(0.36f, 0.68f, 0.36f));
            return p;
        }

        /// <summary>Two-door equipment cabinet with a bar handle
        /// on each door near the centre and a few thin inset
        /// lines low on the left door.</summary>
        public static FurniturePiece Cabinet(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_cabinet");
            // body, with a plinth below
            p.BevelBox("furn_metal", new Vector3(0f, 0.48f, 0f),
                new Vector3(0.90f, 0.84f, 0.50f), 0.012f);
            // The plinth covers y 0–0.06. The body above spans 0.06–0.90.
            p.BevelBox("furn_rubber", new Vector3(0f, 0.03f, -0.01f),
                new Vector3(0.84f, 0.06f, 0.44f), 0.004f);
            // two doors
            foreach (float x in new[] { -0.222f, 0.222f })
                p.BevelBox("furn_metal",
                    new Vector3(x, 0.48f, 0.258f),
                    new Vector3(0.43f, 0.80f, 0.016f), 0.005f);
            // one bar handle per door
            Kit.BarHandle(p, "furn_metal", new Vector3(-0.04f, 0.50f, 0.266f), 0.16f, true);
            // The handles sit at x ±0.04, beside the seam between the doors.
            Kit.BarHandle(p, "furn_metal", new Vector3(0.04f, 0.50f, 0.266f), 0.16f, true);
            // thin inset lines
            for (int s = 0; s < 4; s++)
                p.BevelBox("furn_rubber", new Vector3(-0.222f,
                    0.18f + s * 0.03f, 0.2675f),
                    new Vector3(0.20f, 0.01f, 0.004f), 0.008f);
            // This covers the full 0.90 height of plinth plus body.
            p.Collide(new Vector3(0f, 0.45f, 0f),
                new Vector3(0.90f, 0.90f, 0.50f));
            return p;
        }

        /// <summary>Three-shelf rolling cart: four corner posts on
        /// casters, shelves with raised edge strips, a push handle
        /// at one end and a plastic box on the top shelf.</summary>
        public static FurniturePiece Cart(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_cart");
            // These are half-extents used as the post positions. The shelves are 0.98 × 0.58, so
            // each post sits just inside a shelf corner.
            float hx = 0.47f, hz = 0.27f;
            // corner posts with casters
            foreach (float ex in new[] { -hx, hx })
                foreach (float ez in new[] { -hz, hz })
                {
                    p.Rod("furn_metal",
                        new Vector3(ex, 0.08f, ez),
                        new Vector3(ex, 0.90f, ez), 0.015f, 8);
                    // The caster axle runs along x with radius 0.04, centred at y 0.04, so the
                    // wheel touches y 0.
                    p.Rod("furn_rubber",
                        new Vector3(ex - 0.02f, 0.04f, ez),
                        new Vector3(ex + 0.02f, 0.04f, ez), 0.04f, 10);
                    p.Rod("furn_metal",
                        new Vector3(ex, 0.04f, ez),
                        new Vector3(ex, 0.09f, ez), 0.01f, 8);
                }
            // three shelves, each with edge strips along both long sides
            foreach (float y in new[] { 0.22f, 0.52f, 0.89f })
            {
                p.BevelBox("furn_metal", new Vector3(0f, y, 0f),
                    new Vector3(0.98f, 0.020f, 0.58f), 0.004f);
                // The strips sit at ±0.288, inside the shelf half-depth of 0.29. They rise from
                // the shelf top, y + 0.01, to y + 0.04.
                foreach (float fz in new[] { -0.288f, 0.288f })
                    p.BevelBox("furn_metal",
                        new Vector3(0f, y + 0.025f, fz),
                        new Vector3(0.93f, 0.030f, 0.010f), 0.008f);
            }
            // push handle on the left end, held by two short arms
            p.Rod("furn_rubber",
                new Vector3(-hx - 0.05f, 0.98f, -0.22f),
                new Vector3(-hx - 0.05f, 0.98f, 0.22f), 0.016f, 8);
            p.Rod("furn_metal",
                new Vector3(-hx, 0.98f, -0.22f),
                new Vector3(-hx - 0.05f, 0.98f, -0.22f), 0.010f, 8, false);
            p.Rod("furn_metal",
                new Vector3(-hx, 0.98f, 0.22f),
                new Vector3(-hx - 0.05f, 0.98f, 0.22f), 0.010f, 8, false);
            // plastic box on the top shelf
            p.BevelBox("furn_plastic",
                new Vector3(-0.2f, 0.945f, 0f),
                new Vector3(0.22f, 0.09f, 0.32f), 0.010f);
            // The collider stops at x -0.5 and y 0.90. The handle at x -0.52, y 0.98 and the box
            // top are left out.
            p.Collide(new Vector3(0f, 0.45f, 0f),
                new Vector3(1.0f, 0.90f, 0.60f));
            return p;
        }
    }
}
