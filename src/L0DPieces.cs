/*
 * Builds a floor lamp and three wooden tables as FurniturePiece objects from lathed profiles,
 * boards, legs and rods, each with collision boxes. The tables draw their width, depth and often
 * height from ctx.Range, so each call can give a different size, while the lamp has fixed
 * measures. Rails, legs and finials are placed by offsets worked from those random sizes, which
 * keeps the parts joined whatever values are drawn. Each table ends with one Tabletop spot on its
 * surface.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class L0DPieces
    {
        public const string LampLightMarker = "l0d_lamp_light";
        public const string LampGroupName = "L0DLamp";
        /// <summary>
        /// Shade material keys: Lamp uses the second one when litShade is true.
        /// </summary>
        public const string ShadeKey = "furn_fabric_warm";
        public const string ShadeLitKey = "furn_lampshade_lit";
        /// <summary>
        /// Material keys shared by the builders below.
        /// </summary>
        private const string Wood = "old_wood_dark";
        private const string WoodLight = "old_wood";
        private const string Brass = "home_brass";

        /// <summary>
        /// Stacks the lamp upward from the floor. A turned base reaches 0.2, and the column lathed
        /// from 0.2 rises 1.08 to about 1.28. A brass cap starts at 1.27 to overlap it, followed by
        /// a stem to 1.42, the bulb, the shade and a brass finial. Each height follows from the
        /// part below, so moving one part means shifting the rest.
        /// </summary>
        public static FurniturePiece Lamp(TileBuildContext ctx, bool litShade = false)
        {
            var p = new FurniturePiece("l0d_lamp");
            string shade = litShade ? ShadeLitKey : ShadeKey;
            // Brass and the lit shade key are added to the used set whatever litShade is, so the
            // lit material is recorded even for a lamp built with the plain shade.
            MaterialLibrary.UsedKeys.Add(Brass);
            MaterialLibrary.UsedKeys.Add(ShadeLitKey);
            p.Lathe(Wood, Vector3.zero, new[]
            {
                new Vector2(0.19f, 0f), new Vector2(0.192f, 0.020f), new Vector2(0.175f, 0.035f),
                new Vector2(0.150f, 0.040f), new Vector2(0.145f, 0.060f), new Vector2(0.110f, 0.075f),
                new Vector2(0.070f, 0.090f), new Vector2(0.075f, 0.130f), new Vector2(0.060f, 0.170f), new Vector2(0.035f, 0.200f),
            }, 24, 0f);
            p.Lathe(Wood, new Vector3(0f, 0.2f, 0f), new[]
            {
                new Vector2(0.032f, 0f), new Vector2(0.028f, 0.12f), new Vector2(0.034f, 0.45f),
                new Vector2(0.040f, 0.6f), new Vector2(0.034f, 0.75f), new Vector2(0.026f, 1.0f), new Vector2(0.024f, 1.08f),
            }, 14, 0f);
            p.Lathe(Brass, new Vector3(0f, 1.27f, 0f), new[]
            {
                new Vector2(0.030f, 0f), new Vector2(0.034f, 0.015f), new Vector2(0.034f, 0.04f), new Vector2(0.018f, 0.06f),
            }, 14, 0f);
            p.Rod(Brass, new Vector3(0f, 1.32f, 0f), new Vector3(0f, 1.42f, 0f), 0.011f, 8, true);
            p.Lathe("furn_paper", new Vector3(0f, 1.42f, 0f), new[]
            {
                new Vector2(0.018f, 0f), new Vector2(0.036f, 0.05f), new Vector2(0.032f, 0.09f), new Vector2(0.001f, 0.11f),
            }, 12, 0f);
            // The shade starts at 1.36, below the bulb, and narrows from radius 0.254 to 0.128 at
            // height 0.29. It ends at 1.65, where the finial rod (1.62 to 1.67) passes its top.
            p.Lathe(shade, new Vector3(0f, 1.36f, 0f), new[]
            {
                new Vector2(0.25f, 0f), new Vector2(0.254f, 0.01f), new Vector2(0.235f, 0.05f),
                new Vector2(0.200f, 0.10f), new Vector2(0.165f, 0.17f), new Vector2(0.140f, 0.24f),
                new Vector2(0.125f, 0.28f), new Vector2(0.128f, 0.29f),
            }, 28, 0.008f);
            p.Rod(Brass, new Vector3(0f, 1.62f, 0f), new Vector3(0f, 1.67f, 0f), 0.01f, 8, true);
            p.Lathe(Brass, new Vector3(0f, 1.67f, 0f), new[]
            {
                new Vector2(0.018f, 0f), new Vector2(0.022f, 0.015f), new Vector2(0.001f, 0.04f),
            }, 10, 0f);
            // svet — v kolbe lampochki, vnutri abazhura
            p.AddMarker(LampLightMarker, new Vector3(0f, 1.5f, 0f));
            // Three stacked boxes follow the outline, taking each size as centered on its point.
            // The base spans 0 to 0.2, the column 0.2 to 1.5 and the shade 1.35 to 1.65.
            p.Collide(new Vector3(0f, 0.1f, 0f), new Vector3(0.38f, 0.2f, 0.38f));
            p.Collide(new Vector3(0f, 0.85f, 0f), new Vector3(0.08f, 1.3f, 0.08f));
            p.Collide(new Vector3(0f, 1.5f, 0f), new Vector3(0.44f, 0.3f, 0.44f));
            return p;
        }

        /// <summary>
        /// A narrow console table with these parts: a thin top whose upper face is at legTop, four
        /// legs, and a rail frame with a drawer front and knob on the +z side. At the back it has a
        /// board and turned finials at the two rear corners.
        /// </summary>
        public static FurniturePiece HallTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("l0d_hall_table");
            float w = ctx.Range(0.78f, 0.95f);
            float d = ctx.Range(0.38f, 0.44f);
            float legTop = ctx.Range(0.74f, 0.79f);
            p.Top(Wood, new Vector3(0f, legTop - 0.014f, 0f), new Vector3(w, 0.028f, d), 0.008f);
            // Leg centers are inset by 0.035 plus half the 0.045 leg width, so each leg's outer
            // face is 0.035 inside the top's edge. For example, with w = 0.9, lx = 0.45 − 0.0575 =
            // 0.3925.
            float lx = w / 2f - 0.035f - 0.0225f;
            float lz = d / 2f - 0.035f - 0.0225f;
            foreach (float sx in new float[] { -1f, 1f })
            {
                foreach (float sz in new float[] { -1f, 1f })
                {
                    // Legs run from the top's underside (legTop − 0.028) down to the floor.
                    p.Leg(Wood, new Vector3(sx * lx, legTop - 0.028f, sz * lz), new Vector3(sx * lx, 0f, sz * lz), 0.045f);
                }
            }
            // Rails are 0.13 tall and centered 0.065 below the top's underside, so their upper
            // edges meet the top flush. They run along the leg centers.
            float shelfY = legTop - 0.028f - 0.065f;
            p.Top(Wood, new Vector3(0f, shelfY, -lz), new Vector3(2f * lx, 0.13f, 0.02f), 0.005f);
            foreach (float sx in new float[] { -1f, 1f })
            {
                p.Top(Wood, new Vector3(sx * lx, shelfY, 0f), new Vector3(0.02f, 0.13f, 2f * lz), 0.005f);
            }
            p.Top(Wood, new Vector3(0f, shelfY, lz), new Vector3(2f * lx, 0.13f, 0.02f), 0.005f);
            // The drawer front is 0.16 narrower than the front rail and sits 0.012 proud of it,
            // and the knob is 0.02 out on its center.
            float gw = 2f * lx - 0.16f;
            p.Top(WoodLight, new Vector3(0f, shelfY, lz + 0.012f), new Vector3(gw, 0.095f, 0.016f), 0.006f);
            Kit.Knob(p, Brass, new Vector3(0f, shelfY, lz + 0.02f), 0.014f, 0.024f);
            float top = legTop + 0.045f;
            p.Top(Wood, new Vector3(0f, top, -d / 2f + 0.03f), new Vector3(w - 0.08f, 0.06f, 0.018f), 0.006f);
            foreach (float sx in new float[] { -1f, 1f })
            {
                p.Lathe(Wood, new Vector3(sx * (w / 2f - 0.035f), legTop, -d / 2f + 0.03f), new[]
                {
                    new Vector2(0.016f, 0f), new Vector2(0.013f, 0.05f), new Vector2(0.018f, 0.075f), new Vector2(0.001f, 0.09f),
                }, 10, 0f);
            }
            // A single box from the floor to legTop + 0.06 encloses the legs, the top and most of
            // the back board.
            p.Collide(new Vector3(0f, legTop / 2f + 0.03f, 0f), new Vector3(w, legTop + 0.06f, d));
            p.AddSpot(new Vector3(ctx.Range(-0.15f, 0.15f), legTop, 0.03f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// A long, low table with a thicker top (0.044), built on the same pattern as HallTable
        /// plus an H-shaped stretcher near the floor.
        /// </summary>
        public static FurniturePiece BenchTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("l0d_bench_table");
            float w = ctx.Range(1.35f, 1.7f);
            float d = ctx.Range(0.34f, 0.4f);
            float top = ctx.Range(0.46f, 0.52f);
            p.Top(Wood, new Vector3(0f, top - 0.022f, 0f), new Vector3(w, 0.044f, d), 0.010f);
            // The inset is 0.05 along x but 0.035 along z, each plus half the 0.055 leg width.
            float lx = w / 2f - 0.05f - 0.0275f;
            float lz = d / 2f - 0.035f - 0.0275f;
            foreach (float sx in new float[] { -1f, 1f })
            {
                foreach (float sz in new float[] { -1f, 1f })
                {
                    p.Leg(Wood, new Vector3(sx * lx, top - 0.044f, sz * lz), new Vector3(sx * lx, 0f, sz * lz), 0.055f);
                }
            }
            // Apron rails are 0.09 tall and centered 0.045 below the top's underside, so they meet
            // it flush.
            float rim = top - 0.044f - 0.045f;
            foreach (float sz in new float[] { -1f, 1f })
            {
                p.Top(Wood, new Vector3(0f, rim, sz * lz), new Vector3(2f * lx, 0.09f, 0.022f), 0.005f);
            }
            foreach (float sx in new float[] { -1f, 1f })
            {
                p.Top(Wood, new Vector3(sx * lx, rim, 0f), new Vector3(0.022f, 0.09f, 2f * lz), 0.005f);
            }
            // At 0.11 above the floor, two side stretchers along z join each leg pair, and one
            // along x joins their middles.
            foreach (float sx in new float[] { -1f, 1f })
            {
                p.Top(Wood, new Vector3(sx * lx, 0.11f, 0f), new Vector3(0.03f, 0.03f, 2f * lz), 0.006f);
            }
            p.Top(Wood, new Vector3(0f, 0.11f, 0f), new Vector3(2f * lx, 0.03f, 0.03f), 0.006f);
            p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(w, top, d));
            p.AddSpot(new Vector3(ctx.Range(-0.4f, 0.4f), top, 0f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Only width and depth vary here, while the height is fixed at 0.76.
        /// </summary>
        public static FurniturePiece DinnerTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("l0d_dinner_table");
            float w = ctx.Range(1.6f, 1.95f);
            float d = ctx.Range(0.9f, 1.0f);
            float top = 0.76f;
            p.Top(Wood, new Vector3(0f, top - 0.02f, 0f), new Vector3(w, 0.04f, d), 0.012f);
            // Legs 0.075 wide are inset 0.07 from each edge. For example, with w = 1.8 and d =
            // 0.95, lx = 0.9 − 0.1075 = 0.7925 and lz = 0.475 − 0.1075 = 0.3675.
            float lx = w / 2f - 0.07f - 0.0375f;
            float lz = d / 2f - 0.07f - 0.0375f;
            foreach (float sx in new float[] { -1f, 1f })
            {
                foreach (float sz in new float[] { -1f, 1f })
                {
                    p.Leg(Wood, new Vector3(sx * lx, top - 0.04f, sz * lz), new Vector3(sx * lx, 0f, sz * lz), 0.075f);
                }
            }
            float rim = top - 0.04f - 0.055f;
            foreach (float sz in new float[] { -1f, 1f })
            {
                p.Top(Wood, new Vector3(0f, rim, sz * lz), new Vector3(2f * lx, 0.11f, 0.025f), 0.005f);
            }
            foreach (float sx in new float[] { -1f, 1f })
            {
                p.Top(Wood, new Vector3(sx * lx, rim, 0f), new Vector3(0.025f, 0.11f, 2f * lz), 0.005f);
            }
            p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(w, top, d));
            // The spot varies by ±0.5 in x and ±0.2 in z, which stays inside the smallest top of
            // 1.6 by 0.9.
            p.AddSpot(new Vector3(ctx.Range(-0.5f, 0.5f), top, ctx.Range(-0.2f, 0.2f)), ScrapKind.Tabletop);
            return p;
        }
    }
}
