/*
 * Builds procedural furniture meshes for server-room and office tiles: folding tables loaded with
 * electronic gear, an office counter with a computer, switchgear cabinets, drawer pedestals and a
 * tripod camera. Each builder creates a FurniturePiece, adds primitives (Top boxes, Rod, Cylinder,
 * Lathe, Plate) at hand-placed local offsets, then one Collide box. Smaller gear pieces are built
 * on their own and merged into a table or counter at an offset. Every random choice (LED colour,
 * jitter angles, paper positions) comes from the shared TileBuildContext, so the results follow
 * whatever sequence that context supplies.
 */
using System;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using Unity.AI.Navigation;
using Unity.Netcode;
using GameNetcodeStuff;
using Object = UnityEngine.Object;
using Random = System.Random;
using DunGen;
using DunGen.Graph;
using LethalLevelLoader;
using Dissonance;

namespace BackroomsLevel0 {
    internal static class SyncPieces {
        const string Cab = "async_cabinet";
        const string Dark = "async_cabinet_dark";
        const string Screen = "async_screen";
        /// <summary>
        /// Green is listed twice, so it fills two of the four entries that ctx.Pick chooses among.
        /// </summary>
        static readonly string[] Leds = { "async_led_green", "async_led_green", "async_led_amber", "async_led_red" };
        /// <summary>
        /// Height that gear sits on; it equals the folding tabletop's 0.722 centre plus half its
        /// 0.036 thickness.
        /// </summary>
        const float Top = 0.74f;

        /// <summary>
        /// Spreads gear evenly along the table's negative-z side, leaving 0.1 clear at each end.
        /// Gear names other than "tower", "scope" and "deck" fall through to a monitor. With an
        /// empty array the spacing divides by zero, but the loop never runs, so only the table, the
        /// rear rods and the spot are added.
        /// </summary>
        public static FurniturePiece TableWithGear(TileBuildContext ctx, string[] gear, float len, float depth,
            bool tape = false) {
            var f = FoldingTable(len, depth);
            // Example: len 1.8 with three items gives spacing 0.5333 and x positions -0.5333, 0
            // and 0.5333.
            float spacing = (len - 0.2f) / gear.Length;
            for (int i = 0; i < gear.Length; i++) {
                float x = -len / 2f + 0.1f + spacing * (i + 0.5f);
                FurniturePiece p;
                switch (gear[i]) {
                    case "tower": p = Tower(ctx); break;
                    case "scope": p = Scope(ctx); break;
                    case "deck": p = TapeDeck(ctx); break;
                    default: p = Monitor(ctx); break;
                }
                // Items are placed 0.25 in from the negative-z edge.
                f.Merge(p, new Vector3(x, Top, -depth / 2f + 0.25f));
                // A thin rubber rod runs from each item back to the centre of the rear edge, so
                // every item's rod converges on the same point.
                f.Rod("furn_rubber", new Vector3(x, Top + 0.002f, -depth / 2f + 0.06f),
                    new Vector3(0f, Top + 0.002f, -depth / 2f + 0.03f), 0.007f, 6, true);
            }
            // One thicker rubber rod goes from that meeting point over the rear edge, and the next
            // drops it to just above the floor.
            f.Rod("furn_rubber", new Vector3(0f, Top + 0.002f, -depth / 2f + 0.03f),
                new Vector3(0f, 0.72f, -depth / 2f - 0.01f), 0.016f, 8, true);
            f.Rod("furn_rubber", new Vector3(0f, 0.72f, -depth / 2f - 0.01f), new Vector3(0f, 0.012f, -depth / 2f - 0.01f),
                0.016f, 8, true);
            // Optional roll shape near the positive-z left corner: the profile is a ring with
            // inner radius 0.038, outer 0.048 and height 0.048, lathed with 20 segments.
            if (tape) f.Lathe("sync_bluetape", new Vector3(-len / 2f + 0.22f, Top, depth / 2f - 0.14f),
                new[] { new Vector2(0.038f, 0f), new Vector2(0.048f, 0f), new Vector2(0.048f, 0.048f), new Vector2(0.038f, 0.048f), new Vector2(0.038f, 0f) }, 20);
            // Registers a tabletop scrap spot at the positive-z right corner, away from the gear
            // row.
            f.AddSpot(new Vector3(len / 2f - 0.3f, 0.76f, depth / 2f - 0.15f), ScrapKind.Tabletop);
            return f;
        }

        /// <summary>
        /// Legs sit 0.12 in from each end and 0.06 in from each side. Each end gets rubber feet,
        /// two crossbars along z at 0.08 and 0.36, and a diagonal brace. The collider spans the
        /// floor to the tabletop surface.
        /// </summary>
        public static FurniturePiece FoldingTable(float len, float depth) {
            var f = new FurniturePiece("sync_folding_table");
            f.Top("sync_tabletop", new Vector3(0f, 0.722f, 0f), new Vector3(len, 0.036f, depth), 0.012f);
            f.Top("furn_metal", new Vector3(0f, 0.69f, 0f), new Vector3(len - 0.06f, 0.03f, depth - 0.06f), 0.004f);
            float[] xs = { -(len / 2f - 0.12f), len / 2f - 0.12f };
            foreach (float x in xs) {
                foreach (float z in new[] { -1f, 1f }) {
                    f.Rod("furn_metal", new Vector3(x, 0.01f, z * (depth / 2f - 0.06f)), new Vector3(x, 0.68f, z * (depth / 2f - 0.06f)), 0.014f, 8, true);
                    f.Cylinder("furn_rubber", new Vector3(x, 0f, z * (depth / 2f - 0.06f)), 0.02f, 0.012f, 8, true, false);
                }
                f.Rod("furn_metal", new Vector3(x, 0.08f, -(depth / 2f - 0.06f)), new Vector3(x, 0.08f, depth / 2f - 0.06f), 0.014f, 8, true);
                f.Rod("furn_metal", new Vector3(x, 0.36f, -(depth / 2f - 0.06f)), new Vector3(x, 0.36f, depth / 2f - 0.06f), 0.01f, 6, true);
                // The brace runs from the mid crossbar to x * 0.55 under the top, so it leans
                // toward the table centre.
                f.Rod("furn_metal", new Vector3(x, 0.36f, 0f), new Vector3(x * 0.55f, 0.68f, 0f), 0.01f, 6, true);
            }
            // Centre 0.37 is half of Top, so the box covers y 0 to 0.74.
            f.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(len, Top, depth));
            return f;
        }

        /// <summary>
        /// Flat-panel shape: base disc, neck, bezel, rear housing, a screen slightly in front of
        /// the bezel, and one random LED. A low plastic slab 0.2 in front of it sits on the table
        /// as well.
        /// </summary>
        static FurniturePiece Monitor(TileBuildContext ctx) {
            var m = new FurniturePiece("sync_monitor");
            m.Cylinder(Dark, new Vector3(0f, 0f, -0.02f), 0.11f, 0.016f, 20, true, false);
            m.Rod(Dark, new Vector3(0f, 0.016f, -0.04f), new Vector3(0f, 0.17f, -0.04f), 0.02f, 12, true);
            m.Top(Cab, new Vector3(0f, 0.31f, -0.01f), new Vector3(0.52f, 0.33f, 0.035f), 0.012f);
            m.Top(Cab, new Vector3(0f, 0.29f, -0.045f), new Vector3(0.2f, 0.16f, 0.04f), 0.02f);
            m.Top(Screen, new Vector3(0f, 0.32f, 0.0085f), new Vector3(0.48f, 0.28f, 0.002f), 0.001f);
            m.Top(ctx.Pick(Leds), new Vector3(0.22f, 0.152f, 0.009f), new Vector3(0.012f, 0.006f, 0.003f), 0.001f);
            m.Top("furn_plastic", new Vector3(0f, 0.01f, 0.2f), new Vector3(0.44f, 0.02f, 0.14f), 0.008f);
            m.Collide(new Vector3(0f, 0.24f, -0.02f), new Vector3(0.52f, 0.48f, 0.2f));
            return m;
        }

        /// <summary>
        /// Box-shaped instrument with a screen on the left and a 3x3 grid of knobs on the right,
        /// each knob 0.045 apart. Four random LEDs run along the bottom.
        /// </summary>
        static FurniturePiece Scope(TileBuildContext ctx) {
            var s = new FurniturePiece("sync_scope");
            s.Top(Dark, new Vector3(0f, 0.1f, 0f), new Vector3(0.38f, 0.2f, 0.32f), 0.012f);
            s.Top(Screen, new Vector3(-0.08f, 0.11f, 0.162f), new Vector3(0.15f, 0.11f, 0.006f), 0.006f);
            for (int r = 0; r < 3; r++) {
                for (int c = 0; c < 3; c++) {
                    var p = new Vector3(0.06f + c * 0.045f, 0.06f + r * 0.045f, 0.16f);
                    s.Rod("furn_metal", p, p + new Vector3(0f, 0f, 0.018f), 0.011f, 8, true);
                }
            }
            for (int i = 0; i < 4; i++) s.Top(ctx.Pick(Leds), new Vector3(-0.14f + i * 0.03f, 0.03f, 0.162f), new Vector3(0.012f, 0.01f, 0.006f), 0.002f);
            // Two posts and a crossbar form a carry handle on top of the 0.2-high case.
            s.Rod("furn_metal", new Vector3(-0.14f, 0.2f, 0f), new Vector3(-0.14f, 0.23f, 0f), 0.008f, 6, true);
            s.Rod("furn_metal", new Vector3(0.14f, 0.2f, 0f), new Vector3(0.14f, 0.23f, 0f), 0.008f, 6, true);
            s.Rod("furn_metal", new Vector3(-0.14f, 0.23f, 0f), new Vector3(0.14f, 0.23f, 0f), 0.008f, 6, true);
            s.Collide(new Vector3(0f, 0.1f, 0f), new Vector3(0.38f, 0.2f, 0.32f));
            return s;
        }

        /// <summary>
        /// Upright case with five random LEDs stacked 0.03 apart above a dark slot and a paper
        /// label.
        /// </summary>
        static FurniturePiece Tower(TileBuildContext ctx) {
            var t = new FurniturePiece("sync_tower");
            t.Top(Cab, new Vector3(0f, 0.22f, 0f), new Vector3(0.2f, 0.44f, 0.4f), 0.012f);
            for (int i = 0; i < 5; i++) t.Top(ctx.Pick(Leds), new Vector3(0.06f, 0.26f + i * 0.03f, 0.202f), new Vector3(0.016f, 0.012f, 0.006f), 0.002f);
            t.Top(Dark, new Vector3(-0.02f, 0.36f, 0.202f), new Vector3(0.1f, 0.012f, 0.006f), 0.002f);
            t.Top("furn_paper", new Vector3(-0.03f, 0.3f, 0.202f), new Vector3(0.08f, 0.04f, 0.004f), 0.004f);
            t.Collide(new Vector3(0f, 0.22f, 0f), new Vector3(0.2f, 0.44f, 0.4f));
            return t;
        }

        /// <summary>
        /// Low case with two reels at x ±0.1, five keys 0.04 apart, two paper labels and one random
        /// LED.
        /// </summary>
        static FurniturePiece TapeDeck(TileBuildContext ctx) {
            var t = new FurniturePiece("sync_tapedeck");
            t.Top(Cab, new Vector3(0f, 0.06f, 0f), new Vector3(0.42f, 0.12f, 0.32f), 0.012f);
            foreach (float x in new[] { -0.1f, 0.1f }) {
                t.Cylinder(Dark, new Vector3(x, 0.12f, -0.03f), 0.085f, 0.012f, 18, true, false);
                t.Cylinder("furn_metal", new Vector3(x, 0.132f, -0.03f), 0.018f, 0.01f, 10, true, false);
            }
            for (int i = 0; i < 5; i++) t.Top("furn_metal", new Vector3(-0.12f + i * 0.04f, 0.124f, 0.11f), new Vector3(0.03f, 0.01f, 0.025f), 0.003f);
            foreach (float x in new[] { 0.1f, 0.16f }) t.Top("furn_paper", new Vector3(x, 0.124f, 0.11f), new Vector3(0.05f, 0.006f, 0.03f), 0.003f);
            t.Top(ctx.Pick(Leds), new Vector3(0.19f, 0.124f, 0.14f), new Vector3(0.012f, 0.008f, 0.012f), 0.002f);
            t.Collide(new Vector3(0f, 0.07f, 0f), new Vector3(0.42f, 0.14f, 0.32f));
            return t;
        }

        /// <summary>
        /// Office counter 1.8 wide: a drawer unit, a central knee space and a two-door cupboard.
        /// When mirror is true, s is -1, which swaps the drawer unit and cupboard sides. xC is
        /// always 0, so the knee space stays centred.
        /// </summary>
        public static FurniturePiece Counter(TileBuildContext ctx, bool mirror) {
            var f = new FurniturePiece("sync_counter");
            string cab = "sync_white", top = "sync_worktop";
            float s = mirror ? -1f : 1f;
            f.Top(top, new Vector3(0f, 0.88f, 0f), new Vector3(1.8f, 0.04f, 0.7f), 0.008f);
            f.Top(Dark, new Vector3(0f, 0.04f, -0.03f), new Vector3(1.78f, 0.08f, 0.6f), 0.004f);
            float xL = s * -0.65f;
            f.Top(cab, new Vector3(xL, 0.47f, 0f), new Vector3(0.5f, 0.78f, 0.66f), 0.006f);
            // Three drawer fronts at y 0.21, 0.46 and 0.71, each with a handle bar.
            for (int i = 0; i < 3; i++) {
                float y = 0.21f + i * 0.25f;
                f.Top(cab, new Vector3(xL, y, 0.345f), new Vector3(0.47f, 0.23f, 0.02f), 0.006f);
                f.Top("furn_metal", new Vector3(xL, y + 0.08f, 0.362f), new Vector3(0.22f, 0.012f, 0.012f), 0.004f);
            }
            float xC = s * 0f;
            // The loop variable here is an x offset: the knee-space side panels sit at ±0.39.
            foreach (float z in new[] { -1f, 1f }) f.Top(cab, new Vector3(xC + z * 0.39f, 0.43f, 0f), new Vector3(0.02f, 0.86f, 0.66f), 0.004f);
            f.Top(cab, new Vector3(xC, 0.86f, -0.33f), new Vector3(0.78f, 0.6f, 0.02f), 0.004f);
            f.Top(cab, new Vector3(xC, 0.80f, 0.33f), new Vector3(0.76f, 0.1f, 0.02f), 0.004f);
            float xR = s * 0.65f;
            f.Top(cab, new Vector3(xR, 0.47f, 0f), new Vector3(0.5f, 0.78f, 0.66f), 0.006f);
            // Two doors 0.121 either side of the cupboard centre, with handles near the middle
            // gap.
            foreach (float z in new[] { -1f, 1f }) {
                f.Top(cab, new Vector3(xR + z * 0.121f, 0.47f, 0.345f), new Vector3(0.235f, 0.76f, 0.02f), 0.006f);
                f.Top("furn_metal", new Vector3(xR + z * 0.03f, 0.70f, 0.362f), new Vector3(0.012f, 0.1f, 0.012f), 0.004f);
            }
            // Uses the RetroComputer parts when available, otherwise falls back to the CRT built
            // here plus a simple keyboard.
            if (RetroComputer.Available) {
                // The monitor's depth is set from RetroComputer.MonitorSize so its rear sits 0.03
                // in from the worktop's rear edge (the worktop spans z -0.35 to 0.35).
                RetroComputer.Monitor(f, new Vector3(xC, 0.9f, -0.35f + RetroComputer.MonitorSize.z / 2f + 0.03f), ctx.Range(-6f, 6f));
                RetroComputer.KeyboardAndMouse(f, new Vector3(xC + 0.02f, 0.9f, 0.35f - RetroComputer.KeyboardSize.z / 2f - 0.05f),
                    ctx.Range(-5f, 5f), ctx.Range(-12f, 12f));
                // The tower stands on the floor inside the knee space against the side panel
                // toward the drawer unit, 0.03 clear of it, and s keeps that true when mirrored.
                RetroComputer.Tower(f, new Vector3(xC - s * (0.38f - RetroComputer.TowerSize.x / 2f - 0.03f), 0f,
                    -0.30f + RetroComputer.TowerSize.z / 2f), ctx.Range(-3f, 3f));
            } else {
                f.Merge(Crt(ctx), new Vector3(xC, 0.9f, -0.05f), ctx.Range(-6f, 6f));
                f.Top("sync_beige", new Vector3(xC + 0.04f, 0.915f, 0.22f), new Vector3(0.44f, 0.026f, 0.16f), 0.008f,
                    Quaternion.Euler(-5f, ctx.Range(-6f, 6f), 0f));
                f.Top(Dark, new Vector3(xC + 0.04f, 0.931f, 0.22f), new Vector3(0.38f, 0.006f, 0.11f), 0.002f,
                    Quaternion.Euler(-5f, 0f, 0f));
            }
            // A cup is placed over the drawer unit with a small random sideways offset; the rod
            // after it forms the handle.
            float xk = xL + s * ctx.Range(-0.1f, 0.1f);
            f.Lathe("furn_plastic", new Vector3(xk, 0.9f, 0.1f),
                new[] { new Vector2(0f, 0f), new Vector2(0.04f, 0f), new Vector2(0.042f, 0.1f),
                    new Vector2(0.036f, 0.1f), new Vector2(0.034f, 0.01f), new Vector2(0f, 0.01f) }, 16);
            f.Rod("furn_plastic", new Vector3(xk + 0.042f, 0.98f, 0.1f), new Vector3(xk + 0.07f, 0.95f, 0.1f), 0.008f, 6, true);
            // Three sheets of A4 size (0.21 by 0.297) are stacked 0.002 apart over the cupboard,
            // each with a random position and a yaw of up to 20 degrees.
            for (int i = 0; i < 3; i++) {
                f.Top("furn_paper", new Vector3(xR + ctx.Range(-0.12f, 0.12f), 0.903f + i * 0.002f, ctx.Range(-0.05f, 0.15f)),
                    new Vector3(0.21f, 0.002f, 0.297f), 0.001f, Quaternion.Euler(0f, ctx.Range(-20f, 20f), 0f));
            }
            f.Collide(new Vector3(0f, 0.45f, 0f), new Vector3(1.8f, 0.9f, 0.7f));
            // The scrap spot is over the cupboard, where the papers lie.
            f.AddSpot(new Vector3(xR, 0.92f, 0.1f), ScrapKind.Tabletop);
            return f;
        }

        /// <summary>
        /// Beige CRT: base disc, front bezel, main body and a narrower rear section that step back
        /// in z. The screen sits just proud of the bezel, with one random LED below it.
        /// </summary>
        public static FurniturePiece Crt(TileBuildContext ctx) {
            var t = new FurniturePiece("sync_crt");
            string b = "sync_beige";
            t.Cylinder(b, new Vector3(0f, 0f, -0.08f), 0.13f, 0.03f, 20, true, false);
            t.Top(b, new Vector3(0f, 0.24f, 0.05f), new Vector3(0.4f, 0.36f, 0.06f), 0.03f);
            t.Top(b, new Vector3(0f, 0.235f, -0.06f), new Vector3(0.37f, 0.32f, 0.18f), 0.05f);
            t.Top(b, new Vector3(0f, 0.22f, -0.2f), new Vector3(0.24f, 0.22f, 0.14f), 0.05f);
            t.Top(Screen, new Vector3(0f, 0.255f, 0.081f), new Vector3(0.31f, 0.24f, 0.004f), 0.02f);
            t.Top(ctx.Pick(Leds), new Vector3(0.15f, 0.085f, 0.081f), new Vector3(0.01f, 0.006f, 0.003f), 0.001f);
            t.Collide(new Vector3(0f, 0.21f, -0.05f), new Vector3(0.4f, 0.42f, 0.4f));
            return t;
        }

        /// <summary>
        /// Tall cabinet with a plinth, body, top cap, two seam lines and a front panel whose layout
        /// depends on kind. kind 1 swaps the gauge and label sides, kind 2 gives a taller screen,
        /// and any other value uses the default layout.
        /// </summary>
        public static FurniturePiece Switchgear(TileBuildContext ctx, int kind) {
            var f = new FurniturePiece("sync_switchgear");
            string b = "sync_switchgear", d = Dark;
            f.Top(d, new Vector3(0f, 0.04f, -0.02f), new Vector3(0.76f, 0.08f, 0.54f), 0.004f);
            // Centre 1.115 with height 2.07 places the body on top of the 0.08 plinth, reaching
            // 2.15, which the collider matches.
            f.Top(b, new Vector3(0f, 0.115f + 1f, 0f), new Vector3(0.8f, 2.07f, 0.6f), 0.01f);
            f.Top(d, new Vector3(0f, 2.09f, 0.28f), new Vector3(0.76f, 0.08f, 0.06f), 0.006f);
            float[] hs = { 0.75f, 1.45f };
            foreach (float h in hs) f.Top(d, new Vector3(0f, h, 301f * 0.001f), new Vector3(0.78f, 0.008f, 0.004f), 0.001f);
            // Example: kind 1 gives 4 LEDs 0.1667 apart at x -0.25, -0.083, 0.083 and 0.25,
            // coloured red, green, amber, red by i % 3. Max(1, leds - 1) avoids dividing by zero
            // when there is a single LED; at zero or fewer, the loop adds nothing.
            int leds = 3 + kind;
            for (int i = 0; i < leds; i++) {
                var p = new Vector3(-0.25f + i * (0.5f / Mathf.Max(1, leds - 1)), 1.9f, 0.30f);
                f.Rod(i % 3 == 0 ? "async_led_red" : (i % 3 == 1 ? "async_led_green" : "async_led_amber"),
                    p, p + Vector3.forward * 0.02f, 0.018f, 10, true);
            }
            f.Plate("furn_paper", "furn_metal", new Vector3(kind == 1 ? 0.18f : -0.18f, 1.62f, 0.306f), 0.06f, 0.012f, 16);
            f.Top("furn_paper", new Vector3(kind == 1 ? -0.16f : 0.16f, 1.62f, 0.304f), new Vector3(0.14f, 0.08f, 0.006f), 0.003f);
            f.Top(d, new Vector3(0f, 1.15f, 0.306f), new Vector3(0.22f, kind == 2 ? 0.30f : 0.18f, 0.012f), 0.006f);
            f.Top(Screen, new Vector3(0f, 1.15f, 0.313f), new Vector3(0.18f, kind == 2 ? 0.24f : 0.13f, 0.002f), 0.004f);
            f.Cylinder(d, new Vector3(0.25f, 0.95f, 0.30f), 0.04f, 0.03f, 14, true, false);
            f.Top(d, new Vector3(-0.30f, 1.00f, 0.315f), new Vector3(0.025f, 0.16f, 0.03f), 0.008f);
            f.Collide(new Vector3(0f, 1.075f, 0f), new Vector3(0.8f, 2.15f, 0.6f));
            return f;
        }

        /// <summary>
        /// Three-drawer unit: drawer fronts at h 0.15, 0.34 and 0.53 with handles, a body starting
        /// at 0.05, and four rubber feet under the corners.
        /// </summary>
        public static FurniturePiece Pedestal(TileBuildContext ctx) {
            var f = new FurniturePiece("sync_pedestal");
            string b = "sync_switchgear";
            f.Top(b, new Vector3(0f, 0.35f, 0f), new Vector3(0.42f, 0.60f, 0.55f), 0.01f);
            for (int i = 0; i < 3; i++) {
                float h = 0.15f + i * 0.19f;
                f.Top(b, new Vector3(0f, h + 0.05f, 0.28f), new Vector3(0.39f, 0.17f, 0.012f), 0.004f);
                f.Top("furn_metal", new Vector3(0f, h + 0.11f, 0.291f), new Vector3(0.14f, 0.012f, 0.012f), 0.004f);
            }
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    f.Cylinder("furn_rubber", new Vector3(x * 0.16f, 0f, z * 0.225f), 0.025f, 0.05f, 10, true, false);
            f.Collide(new Vector3(0f, 0.325f, 0f), new Vector3(0.42f, 0.65f, 0.55f));
            return f;
        }

        /// <summary>
        /// Three legs spaced 120 degrees apart, starting at 60 degrees, run from a hub at 1.25 to
        /// the floor at radius 0.48, with spreader rods from the centre column. A pan handle points
        /// to -z and the lens points to +z. The collider covers only the legs, up to 1.25.
        /// </summary>
        public static FurniturePiece TripodCamera(TileBuildContext ctx) {
            var f = new FurniturePiece("sync_tripod");
            for (int i = 0; i < 3; i++) {
                var q = Quaternion.Euler(0f, i * 120f + 60f, 0f);
                f.Rod(Dark, new Vector3(0f, 1.25f, 0f), q * new Vector3(0f, 0f, 0.48f), 0.014f, 8, true);
                f.Rod("furn_rubber", q * new Vector3(0f, 0.04f, 0.475f), q * new Vector3(0f, 0f, 0.48f), 0.02f, 8, true);
                f.Rod(Dark, new Vector3(0f, 0.7f, 0f), q * new Vector3(0f, 0.63f, 0.2f), 0.008f, 6, true);
            }
            f.Rod(Dark, new Vector3(0f, 0.65f, 0f), new Vector3(0f, 1.37f, 0f), 0.02f, 10, true);
            f.Top(Dark, new Vector3(0f, 1.40f, 0f), new Vector3(0.08f, 0.05f, 0.10f), 0.01f);
            f.Rod(Dark, new Vector3(0f, 1.40f, -0.04f), new Vector3(0f, 1.35f, -0.30f), 0.008f, 6, true);
            f.Top(Dark, new Vector3(0f, 1.50f, 0f), new Vector3(0.12f, 0.14f, 0.26f), 0.025f);
            f.Rod(Dark, new Vector3(0f, 1.50f, 0.13f), new Vector3(0f, 1.50f, 0.22f), 0.04f, 14, true);
            f.Collide(new Vector3(0f, 0.625f, 0f), new Vector3(0.5f, 1.25f, 0.5f));
            return f;
        }
    }
}
