using System;
using UnityEngine;

namespace BackroomsLevel0
{
    // Console, rack and apparatus machine, each assembled from boxes, rods, cylinders and plates.
    internal static class AsyncPieces
    {
        // Indicator colours; green is picked twice as often as amber or red.
        private static readonly string[] Leds =
            { "async_led_green", "async_led_green", "async_led_amber", "async_led_red" };

        /// <summary>
        /// Name of the marker ApparatusMachine places; anything that finds that marker by name must
        /// use this same string.
        /// </summary>
        public const string ApparatusMarker = "apparatus";

        private const string Cab = "async_cabinet";
        private const string Dark = "async_cabinet_dark";

        public static FurniturePiece ControlConsole(TileBuildContext ctx)
        {
            var p = new FurniturePiece("async_console");

            // A recessed plinth under the cabinet, then the body itself. Two front panels proud of the
            // cabinet, each with a row of vent slats and a bar handle at its outer edge.
            p.Top(Dark, new Vector3(0f, 0.03f, -0.03f), new Vector3(1.54f, 0.06f, 0.62f), 0.006f);
            p.Top(Cab, new Vector3(0f, 0.4f, 0f), new Vector3(1.6f, 0.68f, 0.7f), 0.012f);
            foreach (float sx in new float[] { -0.4f, 0.4f })
            {
                p.Top(Cab, new Vector3(sx, 0.4f, 0.36f), new Vector3(0.76f, 0.6f, 0.02f), 0.006f); // panel
                for (int i = 0; i < 5; i++)
                    p.Top(Dark, new Vector3(sx, 0.18f + i * 0.035f, 0.372f), new Vector3(0.5f, 0.012f, 0.006f), 0.008f);
                // The offset points toward the middle: sx 0.4 gives x 0.08 and sx -0.4 gives
                // -0.08, so both handles sit near where the two panels meet.
                Kit.BarHandle(p, "furn_metal", new Vector3(sx - Mathf.Sign(sx) * 0.32f, 0.48f, 0.37f), 0.14f,
                    true, 0.02f, 0.007f);
            }

            // Deck board sloped back 18 degrees: sixteen bulbs in two rows, six toggle levers, and a
            // plastic tray with a rubber mat.
            var tilt = Quaternion.Euler(18f, 0f, 0f);
            var deck = new Vector3(0f, 0.8f, 0.12f);
            // The 0.025 is half the deck's 0.05 thickness, so up = 0 is the tilted top surface and
            // x, z run along it.
            Vector3 OnDeck(float x, float z, float up) => deck + tilt * new Vector3(x, 0.025f + up, z);
            p.Top(Cab, deck, new Vector3(1.6f, 0.05f, 0.5f), 0.01f, tilt);
            for (int row = 0; row < 8; row++)
                for (int col = 0; col < 2; col++)
                {
                    // Row steps x from -0.62 to -0.06 and col sets z to -0.12 or -0.04, filling
                    // the left half of the deck.
                    Vector3 bulb = OnDeck(-0.62f + row * 0.08f, -0.12f + col * 0.08f, 0f);
                    // Each bulb stands 0.016 along the deck normal rather than world up, and gets
                    // its own random colour.
                    p.Rod(ctx.Pick(Leds), bulb, bulb + tilt * Vector3.up * 0.016f, 0.014f, 8, true);
                }
            for (int i = 0; i < 6; i++)
            {
                Vector3 knob = OnDeck(0.2f + i * 0.07f, -0.1f, 0f);
                // Levers at x 0.2 to 0.55 lean 0.02 forward or back at random.
                p.Rod("furn_metal", knob, knob + tilt * new Vector3(0f, 0.045f, ctx.Chance(0.5f) ? 0.02f : -0.02f),
                    0.005f, 8, true);
            }
            // The tray is 0.024 thick at up 0.012, so its underside lies on the deck; the mat,
            // 0.008 thick at 0.028, spans 0.024 to 0.032 and rests on the tray.
            p.Top("furn_plastic", OnDeck(0.38f, 0.1f, 0.012f), new Vector3(0.44f, 0.024f, 0.15f), 0.006f, tilt);
            p.Top("furn_rubber", OnDeck(0.38f, 0.1f, 0.028f), new Vector3(0.4f, 0.008f, 0.115f), 0.008f, tilt);

            // Readout column: housing, two screens, two round gauges, a row of indicators and a label.
            p.Top(Cab, new Vector3(0f, 0.93f, -0.24f), new Vector3(1.6f, 0.26f, 0.2f), 0.012f);
            foreach (float sx in new float[] { -0.35f, 0.25f })
                p.Top("async_screen", new Vector3(sx, 0.94f, -0.134f), new Vector3(0.36f, 0.17f, 0.012f), 0.004f);
            foreach (float sx in new float[] { -0.66f, 0.62f })
                p.Plate("furn_paper", "furn_metal", new Vector3(sx, 0.94f, -0.13f), 0.055f, 0.012f);
            for (int i = 0; i < 6; i++)
                p.Top(ctx.Pick(Leds), new Vector3(-0.1f + i * 0.04f, 1.03f, -0.137f), new Vector3(0.022f, 0.014f, 0.01f), 0.003f);
            p.Top("furn_paper", new Vector3(-0.66f, 1.035f, -0.137f), new Vector3(0.1f, 0.03f, 0.004f), 0.008f);

            // One box from the floor to 1.06, the top of the readout housing (0.93 + 0.13); the
            // deck and readout lie inside it.
            p.Collide(new Vector3(0f, 0.53f, 0f), new Vector3(1.6f, 1.06f, 0.72f));
            // Just above the deck's top surface (about 0.825 on its centre line), over the bulb
            // rows.
            p.AddSpot(new Vector3(-0.45f, 0.86f, 0.12f), ScrapKind.Small);
            return p;
        }

        public static FurniturePiece EquipmentRack(TileBuildContext ctx)
        {
            var p = new FurniturePiece("async_rack");
            p.Top(Dark, new Vector3(0f, 0.04f, -0.02f), new Vector3(0.74f, 0.08f, 0.74f), 0.006f);
            // The body spans 0.08 to 2.08, resting on the plinth's top.
            p.Top(Cab, new Vector3(0f, 1.08f, 0f), new Vector3(0.8f, 2f, 0.8f), 0.015f);
            // Half the body depth: the front face that the door, units and label are offset from.
            float fz = 0.4f;

            // Even odds of a closed door front or an open rack.
            if (ctx.Chance(0.5f))
            {
                // Door front with a tall screen, a column of indicators and a bar handle.
                p.Top(Cab, new Vector3(0f, 1.06f, fz + 0.012f), new Vector3(0.74f, 1.86f, 0.024f), 0.006f);
                p.Top("furn_screen", new Vector3(-0.04f, 1.1f, fz + 0.027f), new Vector3(0.56f, 1.5f, 0.006f), 0.008f);
                for (int i = 0; i < 14; i++)
                    p.Top(ctx.Pick(Leds), new Vector3(0.31f, 0.45f + i * 0.09f, fz + 0.03f), new Vector3(0.03f, 0.018f, 0.012f), 0.003f);
                Kit.BarHandle(p, "furn_metal", new Vector3(-0.31f, 1.1f, fz + 0.024f), 0.22f,
                    true, 0.022f, 0.008f);
            }
            else
            {
                // Open rack of units, some slots left empty; each unit has a few indicators and a plate.
                for (int i = 0; i < 16; i++)
                {
                    // Slots run from 0.25 to 1.9 every 0.11; units are 0.095 tall, leaving 0.015
                    // between neighbours.
                    float y = 0.25f + i * 0.11f;
                    // Each slot is skipped with 20% odds, so any number of the 16, even all, can
                    // be empty; y still follows i, so the remaining units keep their slots.
                    if (ctx.Chance(0.2f)) continue;
                    p.Top(Dark, new Vector3(0f, y, fz + 0.01f), new Vector3(0.7f, 0.095f, 0.02f), 0.004f);
                    for (int k = ctx.RangeInt(1, 5), j = 0; j < k; j++)
                        p.Top(ctx.Pick(Leds), new Vector3(-0.28f + j * 0.05f, y, fz + 0.024f), new Vector3(0.018f, 0.018f, 0.01f), 0.003f);
                    p.Top("furn_metal", new Vector3(0.2f, y, fz + 0.022f), new Vector3(0.16f, 0.05f, 0.006f), 0.008f);
                }
            }
            // Added in both front variants.
            p.Top("furn_paper", new Vector3(-0.22f, 2.0f, fz + 0.012f), new Vector3(0.2f, 0.06f, 0.006f), 0.008f);

            // Two round fan housings on top, each with a dark hub.
            foreach (float sx in new float[] { -0.18f, 0.18f })
            {
                // At 2.08, the top of the body.
                p.Cylinder("furn_metal", new Vector3(sx, 2.08f, 0f), 0.13f, 0.012f, 16, true, false);
                p.Cylinder(Dark, new Vector3(sx, 2.092f, 0f), 0.04f, 0.01f, 10, true, false);
            }
            // Matches the body's height, 0 to 2.08.
            p.Collide(new Vector3(0f, 1.04f, 0f), new Vector3(0.8f, 2.08f, 0.8f));
            return p;
        }

        // Machine that holds the apparatus: a drum on a plinth with a metal rim, struts and a ring on
        // top, a side box with a gauge, two bent pipes and cables out the back. Carries the apparatus
        // marker where the apparatus is placed.
        public static FurniturePiece ApparatusMachine(TileBuildContext ctx)
        {
            var p = new FurniturePiece("async_apparatus_machine");
            p.Top(Dark, new Vector3(0f, 0.06f, 0f), new Vector3(1.3f, 0.12f, 1.3f), 0.02f);
            p.Top(Cab, new Vector3(0f, 0.15f, 0f), new Vector3(1f, 0.06f, 1f), 0.015f);
            // The drum starts at 0.18, the top of the plate below; its collider spans 0.18 to 0.72
            // to take the drum and rim.
            p.Cylinder(Cab, new Vector3(0f, 0.18f, 0f), 0.32f, 0.5f);                      // body drum
            p.Cylinder("furn_metal", new Vector3(0f, 0.66f, 0f), 0.36f, 0.06f, 20, true, true); // rim
            for (int i = 0; i < 4; i++)                                                     // struts and pads
            {
                // Yaws 45, 135, 225 and 315 put the struts on the diagonals, clear of the side box
                // at +x and the pipes toward -z.
                var dir = Quaternion.Euler(0f, i * 90f + 45f, 0f);
                // Struts lean inward, from radius 0.30 at 0.72 to 0.24 at 0.98; at the ring's
                // height 0.9 the axis is near 0.26, so with the 0.02 rod radius it meets the ring
                // at 0.27.
                p.Rod("furn_metal", dir * new Vector3(0f, 0.72f, 0.30f), dir * new Vector3(0f, 0.98f, 0.24f), 0.02f);
                p.Top("furn_metal", dir * new Vector3(0f, 0.99f, 0.22f), new Vector3(0.06f, 0.03f, 0.05f), 0.006f, dir);
            }
            // Lathed ring on top of the struts.
            p.Lathe("furn_metal", new Vector3(0f, 0.9f, 0f),
                new[] { new Vector2(0.27f, 0f), new Vector2(0.275f, 0.012f), new Vector2(0.27f, 0.025f) });
            p.Cylinder(Dark, new Vector3(0f, 0.72f, 0f), 0.2f, 0.012f, 16);                // seat disk
            // Side box with a gauge and indicators on the working side.
            p.Top(Cab, new Vector3(0.58f, 0.45f, 0.15f), new Vector3(0.18f, 0.6f, 0.36f), 0.012f);
            p.Plate("furn_paper", "furn_metal", new Vector3(0.58f, 0.55f, 0.338f), 0.05f, 0.012f);
            // Two-by-two grid: i % 2 picks x 0.52 or 0.64 and i / 2 picks y 0.33 or 0.39, on the
            // box's front face at 0.33.
            for (int i = 0; i < 4; i++)
                p.Top(ctx.Pick(Leds), new Vector3(0.52f + (i % 2) * 0.12f, 0.33f + (i / 2) * 0.06f, 0.336f), new Vector3(0.02f, 0.02f, 0.01f), 0.003f);
            // At z 0.322, just proud of the drum's 0.32 radius.
            p.Top("furn_paper", new Vector3(0f, 0.45f, 0.322f), new Vector3(0.16f, 0.1f, 0.004f), 0.008f);
            // Two bent pipes down to the floor.
            foreach (float h in new float[] { 150f, 210f })
            {
                var dir = Quaternion.Euler(0f, h, 0f);
                // Out horizontally from the drum surface (0.32) to 0.52, then down to 0.12, the
                // plinth top, which reaches 0.65.
                p.Rod("furn_metal", dir * new Vector3(0f, 0.55f, 0.32f), dir * new Vector3(0f, 0.55f, 0.52f), 0.035f, 10);
                p.Rod("furn_metal", dir * new Vector3(0f, 0.55f, 0.52f), dir * new Vector3(0f, 0.12f, 0.52f), 0.035f, 10);
            }
            // Cables out the back (-z).
            for (int i = 0; i < 3; i++)
                p.Rod("furn_rubber", new Vector3(-0.2f + i * 0.2f, 0.14f, -0.6f), new Vector3(-0.2f + i * 0.2f, 0.03f, -0.9f), 0.03f);

            // At 0.73, on the seat disk's top face (0.72 + 0.012).
            p.AddMarker(ApparatusMarker, new Vector3(0f, 0.73f, 0f), Vector2.zero, 0f);
            // Plinth and plate together, 0 to 0.18; the drum box is 0.72 wide to take the rim's
            // 0.36 radius. Struts, ring, pipes and cables get no box.
            p.Collide(new Vector3(0f, 0.09f, 0f), new Vector3(1.3f, 0.18f, 1.3f));
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.72f, 0.54f, 0.72f));
            p.Collide(new Vector3(0.58f, 0.45f, 0.15f), new Vector3(0.18f, 0.6f, 0.36f));
            return p;
        }
    }
}
