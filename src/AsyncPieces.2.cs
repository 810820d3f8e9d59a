using UnityEngine;

namespace BackroomsLevel0
{
    // Asynchronous-device pieces: equipment console, equipment rack, and the apparatus
    // machine. Static geometry only: bevelled casework, rod trim, LED pinlights and
    // printed papers. The machine carries the single "apparatus" marker.
    internal static class AsyncPieces
    {
        public const string ApparatusMarker = "apparatus";

        private const string Cab = "async_cabinet";
        private const string Dark = "async_cabinet_dark";
        private static readonly string[] Leds =
            { "async_led_green", "async_led_green", "async_led_amber", "async_led_red" };

        // Account/control console: 1.6 m desk span, chunky drawer faces with recessed
        // pulls, a slightly tilted control deck, readout screens on a hood behind it,
        // tiny LEDs wired around the deck, a fabricator tray with spools, and printed papers.
        public static FurniturePiece ControlConsole(TileBuildContext ctx)
        {
            var p = new FurniturePiece("async_console");

            // Dark base plinth under the desk, slightly narrower and set back from the body's
            // front edge.
            p.BevelBox(Dark, new Vector3(0f, 0.03f, -0.03f), new Vector3(1.54f, 0.06f, 0.62f), 0.006f);

            // Desk body: kickplate recess, two-drawer faces, slab top.
            p.BevelBox(Cab, new Vector3(0f, 0.40f, 0f), new Vector3(1.6f, 0.68f, 0.70f), 0.012f);
            // Two drawer faces sit either side of centre at x = ±0.40, each 0.76 wide, so they
            // nearly fill the 1.6 m span.
            for (int d = 0; d < 2; d++)
            {
                var dx = d == 0 ? -0.40f : 0.40f;
                // The face centre at z 0.36 sits just in front of the body's front plane at 0.35
                // (half of 0.70), so it stands proud of the casework.
                p.BevelBox(Cab, new Vector3(dx, 0.40f, 0.36f), new Vector3(0.76f, 0.60f, 0.020f), 0.006f);
                // Five slats per face, at y 0.18 to 0.32 in 0.035 steps, sit at z 0.372, in front
                // of the drawer face.
                for (int k = 0; k < 5; k++)
                {
                    p.BevelBox(Dark, new Vector3(dx, 0.18f + k * 0.035f, 0.372f), new Vector3(0.50f, 0.012f, 0.006f), 0.008f);
                }
                // Recessed pull channel + chunky grip.
                Kit.BarHandle(p, "furn_metal", new Vector3(dx - Mathf.Sign(dx) * 0.32f, 0.48f, 0.37f), 0.14f, true, 0.020f, 0.007f);
            }

            // Control deck: a mild slope tilts toward the seated user.
            var slope = Quaternion.Euler(18f, 0f, 0f);
            var deck = new Vector3(0f, 0.80f, 0.12f);
            // Maps deck-local (x, z, height) through the same tilt as the deck slab, so items
            // follow the slope. The 0.025 is half the slab's 0.05 thickness, which puts items on
            // its upper face.
            System.Func<float, float, float, Vector3> OnDeck = (x, z, up) => deck + slope * new Vector3(x, 0.025f + up, z);
            p.BevelBox(Cab, deck, new Vector3(1.6f, 0.05f, 0.50f), 0.010f, slope);
            // LED pinlights wired across the deck (raised by the slope normal).
            for (int col = 0; col < 8; col++)
                for (int row = 0; row < 2; row++)
                {
                    // This 8 × 2 grid covers x -0.62 to -0.06 on the left half of the deck, clear
                    // of the spool row on the right.
                    var at = OnDeck(-0.62f + col * 0.08f, -0.12f + row * 0.08f, 0f);
                    // The stem runs along the tilted normal rather than world up, so the LEDs
                    // stand square to the sloped deck.
                    p.Rod(ctx.Pick(Leds), at, at + slope * Vector3.up * 0.016f, 0.014f, 8);
                }
            // Fabricator tray: a row of spools + printed parts, on the right.
            for (int spool = 0; spool < 6; spool++)
            {
                var at = OnDeck(0.20f + spool * 0.07f, -0.10f, 0f);
                // Each spool leans a random ±0.02 forward or back, which breaks up the row.
                p.Rod("furn_metal", at, at + slope * new Vector3(0f, 0.045f, ctx.Chance(0.5f) ? 0.02f : -0.02f), 0.005f, 8);
            }
            p.BevelBox("furn_plastic", OnDeck(0.38f, 0.10f, 0.012f), new Vector3(0.44f, 0.024f, 0.15f), 0.006f, slope);
            // The rubber mat is raised 0.016 above the plastic tray so it shows on top.
            p.BevelBox("furn_rubber", OnDeck(0.38f, 0.10f, 0.028f), new Vector3(0.40f, 0.008f, 0.115f), 0.008f, slope);

            // Monitor hood behind the deck: readout glows + two printed desk bits.
            p.BevelBox(Cab, new Vector3(0f, 0.93f, -0.24f), new Vector3(1.6f, 0.26f, 0.20f), 0.012f);
            foreach (var sx in new[] { -0.35f, 0.25f })
            {
                // Screens at z -0.134 sit just in front of the hood's front face at -0.14 (-0.24 +
                // 0.10).
                p.BevelBox("async_screen", new Vector3(sx, 0.94f, -0.134f), new Vector3(0.36f, 0.17f, 0.012f), 0.004f);
            }
            foreach (var sx in new[] { -0.66f, 0.62f })
            {
                p.Plate("furn_paper", "furn_metal", new Vector3(sx, 0.94f, -0.13f), 0.055f, 0.012f);
            }
            // Tiny cabinet-face LEDs along the top of the hood.
            for (int led = 0; led < 6; led++)
            {
                // Six LEDs span x -0.10 to 0.10 between the two screens.
                p.BevelBox(ctx.Pick(Leds), new Vector3(-0.10f + led * 0.040f, 1.03f, -0.137f), new Vector3(0.022f, 0.014f, 0.010f), 0.003f);
            }
            p.BevelBox("furn_paper", new Vector3(-0.66f, 1.035f, -0.137f), new Vector3(0.10f, 0.03f, 0.004f), 0.008f);

            // The single box covers the floor up to 1.06, which is the hood top (0.93 + 0.13).
            // Small deck parts get no collision of their own.
            p.Collide(new Vector3(0f, 0.53f, 0f), new Vector3(1.6f, 1.06f, 0.72f));
            p.AddSpot(new Vector3(-0.45f, 0.86f, 0.12f), ScrapKind.Small);
            return p;
        }

        // Equipment rack: 0.8 m square cabinet, a little over 2 m tall. Variant A: a door
        // panel on the front face with a screen, an LED column and a bar handle.
        // Variant B: up to 16 open shelves with LEDs and metal tags. Both variants carry
        // a paper label and ceiling collars.
        public static FurniturePiece EquipmentRack(TileBuildContext ctx)
        {
            var p = new FurniturePiece("async_rack");

            // The base is inset from the 0.80 body. The body, centred at 1.08 and 2.00 tall, spans
            // 0.08 to 2.08.
            p.BevelBox(Dark, new Vector3(0f, 0.04f, -0.02f), new Vector3(0.74f, 0.08f, 0.74f), 0.006f);
            p.BevelBox(Cab, new Vector3(0f, 1.08f, 0f), new Vector3(0.80f, 2.00f, 0.80f), 0.015f);

            // Half the 0.80 depth, so front-face parts are offset from the cabinet's front plane.
            const float front = 0.4f;
            if (ctx.Chance(0.5f))
            {
                // ---- Equipment door on the front face ----
                p.BevelBox(Cab, new Vector3(0f, 1.06f, front + 0.012f), new Vector3(0.74f, 1.86f, 0.024f), 0.006f);
                p.BevelBox("furn_screen", new Vector3(-0.04f, 1.10f, front + 0.027f), new Vector3(0.56f, 1.50f, 0.006f), 0.008f);
                // Fourteen LEDs climb from y 0.45 to 1.62 in a column beside the screen.
                for (int i = 0; i < 14; i++)
                {
                    p.BevelBox(ctx.Pick(Leds), new Vector3(0.31f, 0.45f + i * 0.09f, front + 0.030f), new Vector3(0.030f, 0.018f, 0.012f), 0.003f);
                }
                Kit.BarHandle(p, "furn_metal", new Vector3(-0.31f, 1.10f, front + 0.024f), 0.22f, true, 0.022f, 0.008f);
            }
            else
            {
                // ---- Open shelves ----
                for (int i = 0; i < 16; i++)
                {
                    // Shelves run from y 0.25 to 1.90 in 0.11 steps. Skipped rows leave gaps
                    // rather than shifting the rows above.
                    var sy = 0.25f + i * 0.11f;
                    if (ctx.Chance(0.2f)) continue;
                    p.BevelBox(Dark, new Vector3(0f, sy, front + 0.010f), new Vector3(0.70f, 0.095f, 0.020f), 0.004f);
                    var forms = ctx.RangeInt(1, 5);
                    for (int f = 0; f < forms; f++)
                    {
                        p.BevelBox(ctx.Pick(Leds), new Vector3(-0.28f + f * 0.050f, sy, front + 0.024f), new Vector3(0.018f, 0.018f, 0.010f), 0.003f);
                    }
                    p.BevelBox("furn_metal", new Vector3(0.20f, sy, front + 0.022f), new Vector3(0.16f, 0.050f, 0.006f), 0.008f);
                }
            }
            // The label at 2.00 sits above both variants' front-face parts, so it never overlaps
            // them.
            p.BevelBox("furn_paper", new Vector3(-0.22f, 2.00f, front + 0.012f), new Vector3(0.20f, 0.06f, 0.006f), 0.008f);

            // Flanged ceiling collar ring + adapter nut (both variants).
            foreach (var cx in new[] { -0.18f, 0.18f })
            {
                // The collars sit at 2.08, level with the top of the cabinet body.
                p.Cylinder("furn_metal", new Vector3(cx, 2.08f, 0f), 0.13f, 0.012f, 16, flat: true);
                p.Cylinder(Dark, new Vector3(cx, 2.092f, 0f), 0.040f, 0.010f, 10, flat: true);
            }

            // This box spans 0 to 2.08, covering the base, the body and the collar height.
            p.Collide(new Vector3(0f, 1.04f, 0f), new Vector3(0.80f, 2.08f, 0.80f));
            return p;
        }

        // The apparatus machine: 1.3 m square footprint, 0.72 m working height.
        // Plinth, central drum with a metal collar, four diagonal braces, a side control
        // cabinet with a tag and LEDs, and conduits. The "apparatus" marker sits on top.
        public static FurniturePiece ApparatusMachine(TileBuildContext ctx)
        {
            var p = new FurniturePiece("async_apparatus_machine");

            // Milled plinth with a raised step.
            p.BevelBox(Dark, new Vector3(0f, 0.06f, 0f), new Vector3(1.30f, 0.12f, 1.30f), 0.020f);
            p.BevelBox(Cab, new Vector3(0f, 0.15f, 0f), new Vector3(1.00f, 0.06f, 1.00f), 0.015f);

            // Central drum: cabinet body up to the collar.
            p.Cylinder(Cab, new Vector3(0f, 0.18f, 0f), 0.32f, 0.50f, 20, flat: true);
            // Heavy flat collar ring forming the machine top.
            p.Cylinder("furn_metal", new Vector3(0f, 0.66f, 0f), 0.36f, 0.06f, 20, flat: true, chamfer: true);

            // Four diagonal braces rising above the collar.
            for (int i = 0; i < 4; i++)
            {
                // 45° offsets put the braces on the diagonals, away from the axis-aligned side
                // cabinet and the conduits.
                var q = Quaternion.Euler(0f, i * 90f + 45f, 0f);
                // Brace rod, capped with a small metal block.
                p.Rod("furn_metal", q * new Vector3(0f, 0.72f, 0.30f), q * new Vector3(0f, 0.98f, 0.24f), 0.020f, 8);
                p.BevelBox("furn_metal", q * new Vector3(0f, 0.99f, 0.22f), new Vector3(0.06f, 0.03f, 0.05f), 0.006f, q);
            }

            // Bedding ring between the braces.
            p.Lathe("furn_metal", new Vector3(0f, 0.90f, 0f),
                new[] { new Vector2(0.270f, 0.0f), new Vector2(0.275f, 0.012f), new Vector2(0.270f, 0.025f) }, 24, 0.012f);
            // Dark disc on top of the collar.
            p.Cylinder(Dark, new Vector3(0f, 0.72f, 0f), 0.20f, 0.012f, 16, flat: true);

            // Small control cabinet on one side: deep casework, glance plate, LEDs.
            p.BevelBox(Cab, new Vector3(0.58f, 0.45f, 0.15f), new Vector3(0.18f, 0.60f, 0.36f), 0.012f);
            p.Plate("furn_paper", "furn_metal", new Vector3(0.58f, 0.55f, 0.338f), 0.05f, 0.012f);
            for (int led = 0; led < 4; led++)
            {
                // led % 2 and led / 2 lay the four LEDs out as a 2 × 2 grid, 0.12 apart across and
                // 0.06 apart up.
                p.BevelBox(ctx.Pick(Leds), new Vector3(0.52f + (led % 2) * 0.12f, 0.33f + (led / 2) * 0.06f, 0.336f), new Vector3(0.020f, 0.020f, 0.010f), 0.003f);
            }
            p.BevelBox("furn_paper", new Vector3(0f, 0.45f, 0.322f), new Vector3(0.16f, 0.10f, 0.004f), 0.008f);

            // Utility connections at the far side: two conduits running out and down.
            foreach (var ang in new[] { 150f, 210f })
            {
                // The 150° and 210° turns place both conduits toward -z, on the far side from the
                // cabinet face.
                var q = Quaternion.Euler(0f, ang, 0f);
                p.Rod("furn_metal", q * new Vector3(0f, 0.55f, 0.32f), q * new Vector3(0f, 0.55f, 0.52f), 0.035f, 10);
                p.Rod("furn_metal", q * new Vector3(0f, 0.55f, 0.52f), q * new Vector3(0f, 0.12f, 0.52f), 0.035f, 10);
            }
            // Three floor conduits at the front.
            for (int r = 0; r < 3; r++)
            {
                p.Rod("furn_rubber", new Vector3(-0.20f + r * 0.20f, 0.14f, -0.60f), new Vector3(-0.20f + r * 0.20f, 0.03f, -0.90f), 0.030f, 8);
            }

            // Apparatus marker on the top surface.
            p.AddMarker(ApparatusMarker, new Vector3(0f, 0.73f, 0f), Vector2.zero, 0f);

            // The three boxes cover the plinth from 0 to 0.18, the drum and collar from 0.18 to
            // 0.72, and the side cabinet, whose box matches its casework exactly.
            p.Collide(new Vector3(0f, 0.09f, 0f), new Vector3(1.30f, 0.18f, 1.30f));
            p.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(0.72f, 0.54f, 0.72f));
            p.Collide(new Vector3(0.58f, 0.45f, 0.15f), new Vector3(0.18f, 0.60f, 0.36f));
            return p;
        }
    }
}
