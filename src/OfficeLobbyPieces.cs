/*
 * Registers four lobby material keys and builds lobby pieces from two private helpers placed at
 * offsets: one armchair, one end table, or two armchairs at x ±0.72 flanking a table. The
 * armchairs come from OfficeAdditions.AddWaitingChair, and the end table is built from the Wood
 * key, which RegisterMaterials pairs with a GameWood texture and tint.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>The three ambient furniture pieces for the open lobby: an armchair, a low end table,
    /// and a waiting group of two armchairs around an end table.</summary>
    internal static class OfficeLobbyPieces
    {
        private const string Wood = "off_lobbywood";
        private const string Seat = "off_lobbyseat";
        private const string Rug = "off_lobbyrug";
        private const string RugBorder = "off_lobbyrugedge";

        public static void RegisterMaterials()
        {
            MaterialLibrary.Register(Wood, () => GameWood.MapleDark(), GameWood.Smooth(0.45f), tint: GameWood.Tint(new Color(0.55f, 0.32f, 0.19f)));
            MaterialLibrary.Register(Seat, () => FurnitureTextureGen.Fabric, 0.06f, tint: new Color(0.17f, 0.17f, 0.18f));
            MaterialLibrary.Register(Rug, () => FurnitureTextureGen.Fabric, 0.05f, tint: new Color(0.20f, 0.21f, 0.25f));
            MaterialLibrary.Register(RugBorder, () => FurnitureTextureGen.Fabric, 0.05f, tint: new Color(0.42f, 0.36f, 0.27f));
        }

        public static FurniturePiece Armchair(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lobby_armchair");
            AddArmchair(p, Vector3.zero, 0f);
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(0.72f, 0.84f, 0.70f));
            return p;
        }

        public static FurniturePiece EndTable(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lobby_end_table");
            AddEndTable(p, Vector3.zero);
            p.Collide(new Vector3(0f, 0.28f, 0f), new Vector3(0.60f, 0.56f, 0.60f));
            p.AddSpot(new Vector3(0f, 0.56f, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece WaitingGroup(TileBuildContext ctx)
        {
            var p = new FurniturePiece("lobby_waiting_group");
            // The chairs at ±0.72 leave room for the 0.56-wide table at the centre, set 0.04 back;
            // the 2.10-wide box spans all three.
            AddArmchair(p, new Vector3(-0.72f, 0f, 0f), ctx.Range(-4f, 4f));
            AddEndTable(p, new Vector3(0f, 0f, -0.04f));
            AddArmchair(p, new Vector3(0.72f, 0f, 0f), ctx.Range(-4f, 4f));
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(2.10f, 0.84f, 0.72f));
            p.AddSpot(new Vector3(0f, 0.56f, -0.04f), ScrapKind.Tabletop);
            return p;
        }

        private static void AddArmchair(FurniturePiece p, Vector3 o, float yaw)
        {
            // The shared waiting chair, reused by every lobby composition.
            OfficeAdditions.AddWaitingChair(p, o);
        }

        private static void AddEndTable(FurniturePiece p, Vector3 o)
        {
            // topW = 0.516/2 − 0.026 = 0.232 puts leg centres at ±0.232, and legInset = 0.25 puts
            // the side rails inside the top's 0.28 half-width.
            float topH = 0.516f, topW = topH / 2f - 0.026f;
            float legH = 0.524f;
            float legInset = topH / 2f - 0.008f;

            // the tabletop
            p.Top(Wood, o + new Vector3(0f, 0.542f, 0f), new Vector3(0.56f, 0.036f, 0.56f), 0.008f);
            // four light square legs of the wood
            foreach (float lx in new[] { -1f, 1f })
                foreach (float lz in new[] { -1f, 1f })
                    p.Leg(Wood, o + new Vector3(lx * topW, legH, lz * topW),
                        o + new Vector3(lx * topW, 0f, lz * topW), 0.052f, 0.04784f);
            // four sides, each with an upper and a lower rail and a pair of crossed slats between them
            float longW = 2f * topW - 0.052f, shortW = legH - 0.035f, lowerH = 0.1225f, shortY = legH - 0.07f;
            // Worked values: longW = 0.464 − 0.052 = 0.412, shortW = 0.489 (the upper rail
            // height), shortY = 0.454, so dy = 0.3315, panel ≈ 0.529 and ang ≈ 38.8°, with
            // 57.29578 converting radians to degrees.
            float dy = shortY - lowerH, panel = Mathf.Sqrt(longW * longW + dy * dy), ang = Mathf.Atan2(dy, longW) * 57.29578f;
            for (int i = 0; i < 4; i++)
            {
                // Each side is laid out on +z and then rotated i·90° about the table origin,
                // producing all four faces.
                var rot = Quaternion.Euler(0, i * 90f, 0);
                p.Top(Wood, o + rot * new Vector3(0f, shortW, legInset - 0.011f), new Vector3(longW + 0.004f, 0.070f, 0.022f),
                    0.003f, rot);
                p.Top(Wood, o + rot * new Vector3(0f, 0.100f, legInset - 0.011f), new Vector3(longW + 0.004f, 0.045f, 0.022f),
                    0.003f, rot);
                foreach (float skew in new[] { ang, -ang })
                {
                    float zN = skew > 0f ? 0.004f : 0f; // one slat nudged outward so the crossing pair never clips
                    // Slats are centred halfway between the rails at y ≈ 0.288 and made 0.035
                    // shorter than the diagonal length.
                    p.Box(Wood, o + rot * new Vector3(0f, (lowerH + shortY) / 2f, legInset - 0.012f + zN),
                        new Vector3(panel - 0.035f, 0.036f, 0.018f), rot * Quaternion.Euler(0, 0, skew));
                }
            }
            // lower shelf
            p.Top(Wood, o + new Vector3(0f, 0.1315f, 0f), new Vector3(longW + 0.004f, 0.018f, longW + 0.004f), 0.003f);
        }
    }
}
