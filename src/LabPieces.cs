/*
 * Builds a workbench, a stool, a two-door cabinet and a three-shelf cart with fixed measures. None
 * of these builders reads the TileBuildContext, so each call gives the same geometry. Each part is
 * placed by offsets worked from the part it rests on or joins, and each piece ends with one
 * collision box from the floor to its top.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class LabPieces
    {
        /// <summary>
        /// The rubber work surface is at 0.92. Below it, a metal frame spans 0.83 to 0.88, and the
        /// 0.83-tall legs rise from the floor to meet it.
        /// </summary>
        public static FurniturePiece Bench(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_bench");
            p.Top("furn_rubber", new Vector3(0f, 0.900f, 0f), new Vector3(2.0f, 0.040f, 0.75f), 0.010f);
            p.Top("furn_metal", new Vector3(0f, 0.855f, 0f), new Vector3(1.92f, 0.050f, 0.67f), 0.006f);
            foreach (float x in new float[] { -0.93f, 0.93f })
            {
                foreach (float z in new float[] { -0.305f, 0.305f })
                {
                    p.Top("furn_metal", new Vector3(x, 0.415f, z), new Vector3(0.045f, 0.830f, 0.045f), 0.008f);
                }
            }
            // The lower shelf at 0.2 measures 1.84 by 0.59 and stops just short of the leg centers
            // at ±0.93 and ±0.305.
            p.Top("furn_metal", new Vector3(0f, 0.200f, 0f), new Vector3(1.84f, 0.020f, 0.59f), 0.004f);
            // Three lathed vessels stand on the left of the surface at 0.92, and the first gets a
            // rubber cap lathed at the same x and z.
            p.Lathe("furn_screen", new Vector3(-0.50f, 0.920f, 0.10f), new[]
            {
                new Vector2(0.040f, 0f), new Vector2(0.045f, 0.006f), new Vector2(0.045f, 0.11f), new Vector2(0.050f, 0.12f),
            }, 14, 0.003f);
            p.Lathe("furn_screen", new Vector3(-0.36f, 0.920f, -0.10f), new[]
            {
                new Vector2(0.030f, 0f), new Vector2(0.035f, 0.005f), new Vector2(0.035f, 0.085f), new Vector2(0.039f, 0.09f),
            }, 12, 0.003f);
            p.Lathe("furn_screen", new Vector3(-0.20f, 0.920f, 0.12f), new[]
            {
                new Vector2(0.060f, 0f), new Vector2(0.065f, 0.01f), new Vector2(0.020f, 0.12f),
                new Vector2(0.018f, 0.18f), new Vector2(0.022f, 0.185f),
            }, 14, 0.003f);
            p.Lathe("furn_rubber", new Vector3(-0.50f, 0.925f, 0.10f), new[]
            {
                new Vector2(0.040f, 0f), new Vector2(0.040f, 0.04f), new Vector2(0.001f, 0.04f),
            }, 14, 0f);
            // The block is 0.14 tall and centered at 0.99, so its top is at 1.06, where the rubber
            // rod begins.
            p.Top("furn_plastic", new Vector3(0.60f, 0.99f, 0.05f), new Vector3(0.07f, 0.14f, 0.07f), 0.012f);
            p.Rod("furn_rubber", new Vector3(0.60f, 1.06f, 0.05f), new Vector3(0.60f, 1.09f, 0.05f), 0.018f, 8, true);
            p.Collide(new Vector3(0f, 0.46f, 0f), new Vector3(2.0f, 0.92f, 0.75f));
            // The spot at x = 0.2 lies between the vessels on the left and the block at x = 0.6.
            p.AddSpot(new Vector3(0.2f, 0.92f, 0f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Made of a disk base, a column to 0.6 and a foot ring at half height tied to the column
        /// by four spokes. A metal seat pan and a rubber cushion sit on top.
        /// </summary>
        public static FurniturePiece Stool(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_stool");
            p.Cylinder("furn_metal", Vector3.zero, 0.20f, 0.03f, 16, true, false);
            p.Rod("furn_metal", new Vector3(0f, 0.03f, 0f), new Vector3(0f, 0.60f, 0f), 0.025f, 8, true);
            p.Ring("furn_metal", new Vector3(0f, 0.30f, 0f), Vector3.up, 0.16f, 0.009f, 24, 8);
            foreach (float angle in new float[] { 0f, Mathf.PI / 2f, Mathf.PI, 3f * Mathf.PI / 2f })
            {
                // Spokes end at radius 0.16, the ring's radius, at 0°, 90°, 180° and 270°.
                p.Rod("furn_metal", new Vector3(0, 0.30f, 0), new Vector3(Mathf.Cos(angle) * 0.16f, 0.30f, Mathf.Sin(angle) * 0.16f), 0.007f, 8, true);
            }
            // The pan spans 0.58 to 0.625, where the cushion starts, and the cushion rises another
            // 0.06 to 0.685.
            p.Lathe("furn_metal", new Vector3(0, 0.58f, 0), new[]
            {
                new Vector2(0.030f, 0f), new Vector2(0.150f, 0.035f), new Vector2(0.150f, 0.045f),
            }, 16, 0f);
            p.Lathe("furn_rubber", new Vector3(0, 0.625f, 0), new[]
            {
                new Vector2(0.150f, 0f), new Vector2(0.17f, 0.010f), new Vector2(0.175f, 0.035f), new Vector2(0.165f, 0.052f), new Vector2(0.001f, 0.06f),
            }, 18, 0f);
            p.Collide(new Vector3(0, 0.34f, 0), new Vector3(0.36f, 0.68f, 0.36f));
            return p;
        }

        /// <summary>
        /// The metal body runs from 0.06 to 0.9 on an inset rubber plinth that starts at the floor,
        /// with two doors on the +z face.
        /// </summary>
        public static FurniturePiece Cabinet(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_cabinet");
            p.Top("furn_metal", new Vector3(0f, 0.480f, 0f), new Vector3(0.900f, 0.84f, 0.50f), 0.012f);
            p.Top("furn_rubber", new Vector3(0f, 0.030f, -0.010f), new Vector3(0.84f, 0.06f, 0.44f), 0.004f);
            foreach (float dx in new float[] { -0.222f, 0.222f })
            {
                // Doors 0.016 thick are centered at z = 0.258, just ahead of the body's front face
                // at 0.25. Their inner edges are at ±0.007, leaving a 0.014 gap.
                p.Top("furn_metal", new Vector3(dx, 0.480f, 0.258f), new Vector3(0.43f, 0.80f, 0.016f), 0.005f);
            }
            Kit.BarHandle(p, "furn_metal", new Vector3(-0.040f, 0.500f, 0.266f), 0.16f, true, 0.022f, 0.007f);
            Kit.BarHandle(p, "furn_metal", new Vector3(0.040f, 0.500f, 0.266f), 0.16f, true, 0.022f, 0.007f);
            // Four thin rubber strips, spaced 0.03 apart from 0.18 upward, sit on the face of the
            // left door.
            for (int unitIndex = 0; unitIndex < 4; unitIndex++)
            {
                p.Top("furn_rubber", new Vector3(-0.222f, 0.180f + unitIndex * 0.030f, 0.2675f), new Vector3(0.20f, 0.010f, 0.004f), 0.008f);
            }
            p.Collide(new Vector3(0, 0.45f, 0), new Vector3(0.90f, 0.90f, 0.50f));
            return p;
        }

        /// <summary>
        /// Four corner posts each get a wheel and a stem. The cart also has three shelves with
        /// front and back lips and a push handle off the −x end.
        /// </summary>
        public static FurniturePiece Cart(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lab_cart");
            foreach (float x in new float[] { -0.47f, 0.47f })
            {
                foreach (float z in new float[] { -0.27f, 0.27f })
                {
                    p.Rod("furn_metal", new Vector3(x, 0.080f, z), new Vector3(x, 0.90f, z), 0.015f, 8, true);
                    // The wheel is a short rubber rod along x with radius 0.04, centered 0.04 up,
                    // so it touches the floor. The stem joins it to the post, which starts at
                    // 0.08.
                    p.Rod("furn_rubber", new Vector3(x - 0.020f, 0.040f, z), new Vector3(x + 0.020f, 0.040f, z), 0.040f, 10, true);
                    p.Rod("furn_metal", new Vector3(x, 0.040f, z), new Vector3(x, 0.09f, z), 0.010f, 8, true);
                }
            }
            foreach (float py in new float[] { 0.220f, 0.520f, 0.890f })
            {
                p.Top("furn_metal", new Vector3(0f, py, 0f), new Vector3(0.98f, 0.020f, 0.58f), 0.004f);
                foreach (float z in new float[] { -0.288f, 0.288f })
                {
                    // Lips sit 0.025 above each shelf at z = ±0.288, just inside the 0.29 shelf
                    // edge.
                    p.Top("furn_metal", new Vector3(0f, py + 0.025f, z), new Vector3(0.93f, 0.03f, 0.01f), 0.008f);
                }
            }
            // The handle bar at x = −0.52 lies 0.05 beyond the posts and is held by two short rods
            // from x = −0.47.
            p.Rod("furn_rubber", new Vector3(-0.52f, 0.98f, -0.22f), new Vector3(-0.52f, 0.98f, 0.22f), 0.016f, 8, true);
            p.Rod("furn_metal", new Vector3(-0.47f, 0.98f, -0.22f), new Vector3(-0.52f, 0.98f, -0.22f), 0.010f, 8, false);
            p.Rod("furn_metal", new Vector3(-0.47f, 0.98f, 0.22f), new Vector3(-0.52f, 0.98f, 0.22f), 0.010f, 8, false);
            // The top shelf's upper face is at 0.9, matching the bottom of this 0.09-tall box
            // centered at 0.945.
            p.Top("furn_plastic", new Vector3(-0.20f, 0.945f, 0f), new Vector3(0.22f, 0.09f, 0.32f), 0.01f);
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(1.0f, 0.9f, 0.6f));
            return p;
        }
    }
}
