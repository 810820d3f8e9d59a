/*
 * Builds fixed furniture meshes for the Home wing. Each public method creates a FurniturePiece and
 * stacks primitives in named materials (bevelled boxes, lathes, sweeps, rods and Kit helpers) at
 * hard-coded piece-local coordinates. It then adds one or more Collide boxes, sometimes an AddSpot
 * marker, and returns the piece. The TileBuildContext argument supplies the random choices, such
 * as widths, chair counts, materials and toy placement, through Range, RangeInt, Chance and Pick,
 * and several builders never use it. DiningChair is built as a separate piece and merged into
 * DiningSet with an offset and a turn, while Bottle writes directly into the piece it is handed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0 {
    /// <summary>
    /// Additional domestic pieces for the Home wing. Each is authored as one
    /// fixed-topology mesh using the same palette and vertex-color material
    /// truths as the room shell.
    /// Piece-local Z faces +Z (north), X faces +X (east), Y is up.
    /// </summary>
    internal static class HomeExtras {
        /// <summary>
        /// Material key shared by the counter carcass and doors, fridge shell, bed linens,
        /// toy-chest posts and lid, vanity top and the toilet, so changing it restyles all of them
        /// together.
        /// </summary>
        const string White = "home_trim";

        /// <summary>
        /// Counter top with cabinet boxes below and a drawer above each door,
        /// sink basin with faucet set into the top.
        /// Depth .56; front Z .285.
        /// </summary>
        public static FurniturePiece KitchenCounter(TileBuildContext ctx) {
            var p = new FurniturePiece("kitchen_counter");
            // Snaps the random width to a multiple of 0.5 so it divides evenly into 0.5-wide door
            // bays. Range 1.8–2.6 becomes 3.6–5.2 after dividing, and Mathf.Round gives 4 or 5
            // (4.5 rounds to even, 4), so w is 2.0 or 2.5. For example, 2.3 → 4.6 → 5 → 2.5.
            float w = Mathf.Round(ctx.Range(1.8f, 2.6f) / 0.5f) * 0.5f;
            p.BevelBox("furn_rubber", new Vector3(0f, 0.05f, -0.05f), new Vector3(w - 0.02f, 0.10f, 0.5f), 0.004f);
            p.BevelBox(White, new Vector3(0f, 0.48f, -0.02f), new Vector3(w, 0.76f, 0.56f), 0.006f);
            // Door count is w in 0.5 steps, so 4 or 5. For w = 2.5 the loop places door centres at
            // -1.0, -0.5, 0, 0.5 and 1.0, and each 0.47-wide face leaves a 0.03 gap to its
            // neighbour.
            int doors = Mathf.RoundToInt(w / 0.5f);
            for (int i = 0; i < doors; i++) {
                float x = -w / 2f + 0.25f + i * 0.5f;
                Kit.PanelFront(p, White, new Vector3(x, 0.40f, 0.28f), 0.47f, 0.54f, 0.02f, 0.06f);
                p.BevelBox(White, new Vector3(x, 0.77f, 0.285f), new Vector3(0.47f, 0.13f, 0.02f), 0.005f);
                // Knobs alternate sides: even doors put theirs at +0.18 and odd doors at -0.18.
                // Door 0's knob (x0+0.18) and door 1's knob (x0+0.5-0.18) therefore sit either
                // side of their shared edge, like a pair of doors meeting.
                Kit.Knob(p, "furn_metal", new Vector3(x + ((i % 2 == 0) ? 0.18f : -0.18f), 0.60f, 0.295f), 0.013f, 0.022f);
                Kit.BarHandle(p, "furn_metal", new Vector3(x, 0.785f, 0.296f), 0.12f, false, 0.018f, 0.006f);
            }
            // The basin is offset toward -X by a fifth of the width (w 2.0 → -0.4, w 2.5 → -0.5).
            // The hole, basin floor, walls, drain and faucet all take this X, so they stay aligned
            // whichever width was rolled.
            float basinX = -w * 0.20f;
            // Hole centre (basinX, 0.02) and the values 0.25 and 0.17 match the basin walls built
            // below, which sit at ±0.248 in X and ±0.168 in Z around the same centre.
            Kit.SlabWithHole(p, "furn_plastic", new Vector3(0f, 0.890f, 0.01f), w + 0.04f, 0.62f, 0.03f,
                new Vector2(basinX, 0.02f), 0.25f, 0.17f);
            // The worktop spans Z -0.30 to 0.32 (depth 0.62 centred at 0.01), so this 0.012-deep
            // strip at 0.314 finishes flush with the front edge.
            p.BevelBox("furn_plastic", new Vector3(0f, 0.848f, 0.314f), new Vector3(w + 0.04f, 0.024f, 0.012f), 0.004f);
            // Backsplash rising from 0.89 to 1.03 near the worktop's back edge at -0.30, behind
            // the faucet at Z -0.22.
            p.BevelBox("furn_plastic", new Vector3(0f, 0.96f, -0.28f), new Vector3(w + 0.04f, 0.14f, 0.015f), 0.004f);
            // Basin floor at 0.730. The walls below are 0.16 tall centred at 0.81, so they span
            // 0.73–0.89 and meet the underside region of the worktop.
            p.BevelBox("furn_metal", new Vector3(basinX, 0.730f, 0.02f), new Vector3(0.50f, 0.010f, 0.34f), 0.003f);
            foreach (float sx in new[] { -1f, 1f }) {
                // The side wall (±0.248 in X) and the front/back wall (±0.168 in Z) are built in
                // the same pass, so one loop closes all four sides of the basin.
                p.Box("furn_metal", new Vector3(basinX + sx * 0.248f, 0.81f, 0.02f), new Vector3(0.004f, 0.16f, 0.34f));
                p.Box("furn_metal", new Vector3(basinX, 0.81f, 0.02f + sx * 0.168f), new Vector3(0.50f, 0.16f, 0.004f));
            }
            p.Cylinder("furn_rubber", new Vector3(basinX, 0.736f, 0.02f), 0.030f, 0.003f, 10, true);
            // Faucet base sits between the basin's back wall (Z ≈ -0.148) and the backsplash
            // (-0.28), starting at worktop height 0.89.
            p.Lathe("furn_metal", new Vector3(basinX, 0.89f, -0.22f), new[] {
                new Vector2(0.030f, 0f), new Vector2(0.025f, 0.02f), new Vector2(0.016f, 0.03f) }, 10);
            // Spout path climbs from the base to 1.17, runs forward to Z -0.10, then drops to 1.08
            // at Z -0.06, so its outlet hangs over the basin opening.
            p.Sweep("furn_metal", new[] {
                new Vector3(basinX, 0.92f, -0.22f), new Vector3(basinX, 1.11f, -0.22f),
                new Vector3(basinX, 1.17f, -0.18f), new Vector3(basinX, 1.17f, -0.10f),
                new Vector3(basinX, 1.12f, -0.06f), new Vector3(basinX, 1.08f, -0.06f) }, 0.012f, 8, true);
            // Short mixer lever angled up and out to the +X side of the faucet base.
            p.Rod("furn_metal", new Vector3(basinX + 0.06f, 0.91f, -0.22f), new Vector3(basinX + 0.12f, 0.96f, -0.20f), 0.007f);
            // Collider covers floor to worktop (0–0.89) and uses the worktop's overhanging width
            // w+0.04 and depth 0.62. The faucet and backsplash above are not covered.
            p.Collide(new Vector3(0f, 0.445f, 0f), new Vector3(w + 0.04f, 0.89f, 0.62f));
            // Spot placed at +w/4 on the worktop surface, on the opposite side of centre from the
            // basin at -w/5.
            p.AddSpot(new Vector3(w * 0.25f, 0.890f, 0.05f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Narrow retro fridge, 1.76 tall: rounded body, thick rubber door
        /// seal, two doors with handles, top grip, vent slats, condenser
        /// grille, magnets and a stuck note.
        /// </summary>
        public static FurniturePiece Fridge(TileBuildContext ctx) {
            var p = new FurniturePiece("fridge");
            // Body spans Y 0.02–1.76 and Z -0.35 to 0.27. The seal, doors and front details are
            // all placed relative to that 0.27 front face.
            p.BevelBox(White, new Vector3(0f, 0.89f, -0.04f), new Vector3(0.76f, 1.74f, 0.62f), 0.030f);
            // Seal plate just proud of the body front, slightly smaller than the doors so its
            // rubber edge shows between and around them.
            p.BevelBox("furn_rubber", new Vector3(0f, 0.89f, 0.275f), new Vector3(0.74f, 1.70f, 0.012f), 0.004f);
            // Upper door covers Y 1.20–1.74 and the lower door 0.12–1.18, leaving a 0.02 gap at
            // 1.19 where the seal shows through.
            p.BevelBox(White, new Vector3(0f, 1.47f, 0.305f), new Vector3(0.75f, 0.54f, 0.045f), 0.018f);
            p.BevelBox(White, new Vector3(0f, 0.65f, 0.305f), new Vector3(0.75f, 1.06f, 0.045f), 0.018f);
            // Small top grip resting on the body top (1.76), offset to the -X side.
            p.BevelBox(White, new Vector3(-0.3f, 1.765f, 0.29f), new Vector3(0.1f, 0.02f, 0.07f), 0.006f);
            // Each tuple is a handle's centre and length: the upper handle spans 1.19–1.45 on the
            // upper door, and the lower one 0.57–1.07 on the lower door.
            foreach ((float centerY, float height) in new[] { (1.32f, 0.26f), (0.82f, 0.50f) }) {
                // Bar held at Z 0.37, clear of the door face at about 0.33, so a hand fits behind
                // it.
                p.Rod("furn_metal", new Vector3(0.31f, centerY - height / 2f, 0.37f),
                    new Vector3(0.31f, centerY + height / 2f, 0.37f), 0.012f, 8, true);
                // Two standoff blocks per handle, inset 0.02 from each bar end, bridge the door
                // face and the bar.
                foreach (float end in new[] { -1f, 1f })
                    p.BevelBox("furn_metal", new Vector3(0.31f, centerY + end * (height / 2f - 0.02f), 0.345f),
                        new Vector3(0.022f, 0.030f, 0.04f), 0.006f);
            }
            // vent slats at the foot
            for (int r = 0; r < 5; r++)
                p.BevelBox("furn_rubber", new Vector3(0f, 0.035f + r * 0.012f, 0.27f), new Vector3(0.62f, 0.006f, 0.01f), 0.002f);
            // condenser grille at the bottom
            p.BevelBox("furn_plastic", new Vector3(0f, 0.11f, 0.268f), new Vector3(0.70f, 0.10f, 0.008f), 0.003f);
            // magnets
            p.BevelBox("furn_plastic_blue", new Vector3(-0.15f, 0.95f, 0.333f), new Vector3(0.05f, 0.05f, 0.012f), 0.004f);
            // Second magnet, just proud of the lower door face (about 0.3275) like the first
            // magnet and the note.
            p.BevelBox("pr_buoy_red", new Vector3(-0.05f, 1.02f, 0.333f), new Vector3(0.04f, 0.06f, 0.012f), 0.004f);
            // stuck note on the lower door
            p.BevelBox("furn_paper", new Vector3(-0.10f, 0.90f, 0.330f), new Vector3(0.16f, 0.21f, 0.002f), 0.001f);
            // Collider height 1.76 matches the body top. Its depth is centred on Z 0.
            p.Collide(new Vector3(0f, 0.88f, 0f), new Vector3(0.76f, 1.76f, 0.72f));
            return p;
        }

        /// <summary>
        /// Small 1.30×0.85 breakfast set: top, aprons, four turned legs,
        /// two to four slat-back chairs.
        /// </summary>
        public static FurniturePiece DiningSet(TileBuildContext ctx) {
            var p = new FurniturePiece("dining_set");
            const string surf = "furn_wood";
            // Top at 0.760 matches the collider height. The 1.30×0.85 size also sets the collider
            // footprint.
            Kit.Top(p, surf, new Vector3(0f, 0.760f, 0f), 1.30f, 0.85f, 0.040f);
            Kit.Apron(p, surf, 1.20f, 0.75f, 0.72f, 0.090f, 0.040f, 0.020f);
            // Four legs inset to ±0.56 and ±0.335, inside the top's ±0.65 and ±0.425 edges.
            foreach (float lx in new[] { -0.56f, 0.56f })
                foreach (float lz in new[] { -0.335f, 0.335f })
                    Kit.TurnedLeg(p, surf, lx, lz, 0.72f, 0.028f, 0.120f);
            // Chair count indexes the four slots below, so it must never exceed four.
            int chairs = ctx.RangeInt(2, 5);
            // Order matters: the first two slots are diagonally opposite (-X front side, +X back
            // side), so a two-chair roll seats people across from each other. The third and fourth
            // slots fill the remaining places.
            var slots = new[] { new Vector3(-0.35f, 0f, 0.70f), new Vector3(0.35f, 0f, -0.70f),
                new Vector3(0.35f, 0f, 0.70f), new Vector3(-0.35f, 0f, -0.70f) };
            for (int i = 0; i < chairs; i++)
                p.Merge(DiningChair(), slots[i], slots[i].z > 0f ? 180f : 0f);
            // This collider covers only the table body. The chairs declare their own boxes inside
            // DiningChair.
            p.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(1.30f, 0.76f, 0.85f));
            // Spot sits 0.01 above the 0.76 top.
            p.AddSpot(new Vector3(0.20f, 0.770f, 0f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Builds one chair facing +Z, front legs at Z +0.17 and back uprights at -0.17. It is used
        /// only through Merge in DiningSet, which supplies position and turn.
        /// </summary>
        static FurniturePiece DiningChair() {
            var p = new FurniturePiece("dining_chair");
            const string c = "furn_wood";
            // seat board, frame and pad
            p.BevelBox(c, new Vector3(0f, 0.435f, 0.005f), new Vector3(0.42f, 0.03f, 0.41f), 0.008f);
            // Seat frame under the board, inset so the board overhangs it on each side.
            p.BevelBox(c, new Vector3(0f, 0.40f, 0f), new Vector3(0.38f, 0.05f, 0.36f), 0.004f);
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.465f, 0.015f), new Vector3(0.37f, 0.035f, 0.35f), 0.015f);
            // per side: turned front leg, upright tilting back with a bead
            // finial, side stretcher
            foreach (float x in new[] { -0.18f, 0.18f }) {
                // Front leg profile runs 0–0.42 and reaches up under the seat board, which sits at
                // 0.42–0.45.
                p.Lathe("furn_wood", new Vector3(x, 0f, 0.17f),
                    new[] { new Vector2(0.013f, 0f), new Vector2(0.017f, 0.30f), new Vector2(0.021f, 0.32f), new Vector2(0.018f, 0.42f) }, 8);
                // Back upright leans back from Z -0.17 at the floor to -0.20 at 0.95. The finial
                // lathe below starts at that top point.
                p.Rod("furn_wood", new Vector3(x, 0f, -0.17f), new Vector3(x, 0.95f, -0.20f), 0.017f, 8, true);
                p.Lathe("furn_wood", new Vector3(x, 0.95f, -0.20f),
                    new[] { new Vector2(0.018f, 0f), new Vector2(0.024f, 0.02f), new Vector2(0.001f, 0.045f) }, 8);
                // Side stretcher joins the front leg and back upright at 0.16 height.
                p.Rod("furn_wood", new Vector3(x, 0.16f, 0.17f), new Vector3(x, 0.16f, -0.17f), 0.009f);
            }
            // cross stretcher
            p.Rod("furn_wood", new Vector3(-0.18f, 0.12f, 0f), new Vector3(0.18f, 0.12f, 0f), 0.009f);
            // slats between the uprights, tilted with the back
            for (int i = 0; i < 3; i++) {
                float y = 0.60f + i * 0.12f;
                // Slats at Y 0.60, 0.72 and 0.84, each tilted -4° about X to follow the leaning
                // back.
                p.BevelBox(c, new Vector3(0f, y, -0.19f + i * 0.000f), new Vector3(0.34f, 0.045f, 0.016f), 0.005f,
                    Quaternion.Euler(-4f, 0f, 0f));
            }
            // Top rail at 0.90 with the same tilt as the slats, just under the finials at 0.95.
            p.BevelBox(c, new Vector3(0f, 0.90f, -0.20f), new Vector3(0.36f, 0.07f, 0.022f), 0.008f, Quaternion.Euler(-4f, 0f, 0f));
            // Two boxes: one for the seat and legs (0–0.50) and one thin box for the back
            // (0.49–0.95). Together they avoid a single box filling the space above the seat.
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(0.42f, 0.50f, 0.42f));
            p.Collide(new Vector3(0f, 0.72f, -0.19f), new Vector3(0.40f, 0.46f, 0.05f));
            return p;
        }

        /// <summary>
        /// Bed 1.0 or 1.4 m wide, 2 m long; headboard on the -Z end,
        /// footboard toward +Z. Posts with ball finials, side rails,
        /// panelled headboard, mattress, one or two pillows, comforter panel.
        /// </summary>
        public static FurniturePiece Bed(TileBuildContext ctx) {
            var p = new FurniturePiece("bed");
            // Even chance of a 1.4 or a 1.0 width, which also decides the pillow count below.
            float w = ctx.Chance(0.5f) ? 1.4f : 1.0f;
            // Posts sit 0.03 outside the mattress half-width, e.g. ±0.73 for w = 1.4.
            float half = w / 2f + 0.03f;
            // Head end is at Z -1. Head posts at hz+0.03 = -0.97 and foot posts at -hz-0.03 = 0.97
            // mirror each other around the 2 m length.
            float hz = -1.0f;
            // head posts (ball finials), foot posts and side rails
            foreach (float s in new[] { -1f, 1f }) {
                // Head post from 0 to 1.10. The ball finial lathe starts exactly at its top.
                p.BevelBox("furn_wood", new Vector3(s * half, 0.55f, hz + 0.03f), new Vector3(0.060f, 1.10f, 0.060f), 0.008f);
                p.Lathe("furn_wood", new Vector3(s * half, 1.10f, hz + 0.03f),
                    new[] { new Vector2(0.030f, 0f), new Vector2(0.036f, 0.025f), new Vector2(0.001f, 0.060f) }, 8);
                // Foot posts are only 0.60 tall.
                p.BevelBox("furn_wood", new Vector3(s * half, 0.30f, -hz - 0.03f), new Vector3(0.06f, 0.60f, 0.06f), 0.008f);
                // Rails of length 1.92 span Z -0.96 to 0.96, fitting between the head and foot
                // posts.
                p.BevelBox("furn_wood", new Vector3(s * half, 0.24f, 0f), new Vector3(0.03f, 0.16f, 1.92f), 0.005f);
            }
            // head panel
            Kit.PanelFront(p, "furn_wood", new Vector3(0f, 0.75f, hz + 0.03f), w, 0.55f, 0.03f, 0.07f);
            // Cap rail at 1.05 across the headboard, 0.02 wider than the panel.
            p.BevelBox("furn_wood", new Vector3(0f, 1.05f, hz + 0.03f), new Vector3(w + 0.02f, 0.05f, 0.05f), 0.010f);
            // footboard low
            p.BevelBox("furn_wood", new Vector3(0f, 0.38f, 1.0f - 0.03f), new Vector3(w, 0.30f, 0.025f), 0.006f);
            // box spring and mattress
            p.BevelBox(White, new Vector3(0f, 0.27f, 0.00f), new Vector3(w - 0.02f, 0.14f, 1.90f), 0.020f);
            // Mattress (0.335–0.505) rests on the box spring (0.20–0.34) and is slightly narrower.
            p.BevelBox(White, new Vector3(0f, 0.42f, 0f), new Vector3(w - 0.03f, 0.17f, 1.88f), 0.050f);
            // Only the 1.4 bed gets two pillows.
            int pillows = w > 1.2f ? 2 : 1;
            for (int i = 0; i < pillows; i++) {
                // Two pillows sit at ±w/4 (±0.35 for 1.4) and each is w/2-0.10 = 0.60 wide. A
                // single pillow is centred and 0.90 wide on the 1.0 bed.
                float px = pillows == 1 ? 0f : (i == 0 ? -w / 4f : w / 4f);
                // Pillows centred 0.30 in from the head end and tilted -10° about X.
                p.BevelBox(White, new Vector3(px, 0.555f, hz + 0.30f), new Vector3(w / pillows - 0.10f, 0.11f, 0.36f), 0.050f,
                    Quaternion.Euler(-10f, 0f, 0f));
            }
            // comforter panel over the lower body, hanging over the sides
            p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.515f, 0.30f), new Vector3(w + 0.04f, 0.03f, 1.20f), 0.012f);
            // Side drops at ±(w/2+0.01) hang from 0.28 to 0.52, covering the mattress edges.
            foreach (float s in new[] { -1f, 1f })
                p.BevelBox("furn_fabric_warm", new Vector3(s * (w / 2f + 0.01f), 0.40f, 0.30f), new Vector3(0.02f, 0.24f, 1.20f), 0.008f);
            // Turned-down sheet strip placed just beyond the comforter's head edge at -0.30.
            p.BevelBox(White, new Vector3(0f, 0.535f, -0.31f), new Vector3(w + 0.05f, 0.03f, 0.16f), 0.012f);
            // Collider height 0.60 stops at the mattress and foot posts. The taller headboard is
            // not included.
            p.Collide(new Vector3(0f, 0.30f, 0f), new Vector3(w + 0.10f, 0.60f, 2.00f));
            p.AddSpot(new Vector3(0f, 0.55f, 0.20f), ScrapKind.Small);
            return p;
        }

        /// <summary>
        /// Dresser: bracket feet, moulding, case, top (surface at .95),
        /// three-drawer face with bar handles.
        /// </summary>
        public static FurniturePiece Dresser(TileBuildContext ctx) {
            var p = new FurniturePiece("dresser");
            // bracket feet at the corners
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f }) {
                    // Each corner gets an L-shaped bracket foot: one board along X at Z ±0.22 and
                    // one along Z at X ±0.53.
                    p.BevelBox("furn_wood", new Vector3(x * 0.49f, 0.05f, z * 0.22f), new Vector3(0.12f, 0.10f, 0.03f), 0.006f);
                    p.BevelBox("furn_wood", new Vector3(x * 0.53f, 0.05f, z * 0.18f), new Vector3(0.03f, 0.10f, 0.12f), 0.006f);
                }
            Kit.Moulding(p, "furn_wood", 1.10f, 0.48f, 0.10f, 0.006f, 0.03f, false);
            // Case spans 0.10–0.92, sitting on the 0.10-tall feet and moulding.
            p.BevelBox("furn_wood", new Vector3(0f, 0.51f, -0.01f), new Vector3(1.10f, 0.82f, 0.46f), 0.006f);
            // top slab: .95 surface
            Kit.Top(p, "furn_wood", new Vector3(0f, 0.95f, 0.005f), 1.14f, 0.51f, 0.03f);
            // Face heights stack from the bottom: 0.30, then 0.26, then 0.22, for 0.78 in total.
            float drawerH = 0.30f, drawerH2 = 0.26f, bandH = 0.22f;
            // Running bottom edge of the current face. It starts at 0.12 and advances by each
            // height, giving centres at 0.27, 0.55 and 0.79 and a top edge at 0.90, under the case
            // top at 0.92.
            float faceY = 0.12f;
            foreach (float h in new[] { drawerH, drawerH2, bandH }) {
                // Each face is drawn 0.015 shorter than its slot, which leaves a visible gap
                // between faces.
                Kit.PanelFront(p, "furn_wood", new Vector3(0f, faceY + h / 2f, 0.235f), 1.04f, h - 0.015f, 0.020f, 0.045f);
                foreach (float x in new[] { -0.27f, 0.27f })
                    Kit.BarHandle(p, "home_brass", new Vector3(x, faceY + h / 2f, 0.252f), 0.10f, false, 0.018f, 0.006f);
                // Must follow the face and handles: advancing first would shift every face up by
                // its own height.
                faceY += h;
            }
            // Collider runs from the floor to the 0.95 top surface, at the case footprint.
            p.Collide(new Vector3(0f, 0.475f, 0f), new Vector3(1.10f, 0.95f, 0.48f));
            p.AddSpot(new Vector3(0.25f, 0.950f, 0f), ScrapKind.Small);
            return p;
        }

        /// <summary>
        /// Weight bench with a press rack cast into the same mesh: padded
        /// bench on two T-legs, two uprights with hole markings, hooks,
        /// crossbar, and a loaded barbell resting on the hooks.
        /// </summary>
        public static FurniturePiece WeightBench(TileBuildContext ctx) {
            var p = new FurniturePiece("weight_bench");
            // bench: rubber pad on T-legs
            p.BevelBox("furn_rubber", new Vector3(0f, 0.465f, 0.05f), new Vector3(0.30f, 0.07f, 1.15f), 0.030f);
            p.BevelBox("furn_plastic", new Vector3(0f, 0.42f, 0.05f), new Vector3(0.26f, 0.02f, 1.10f), 0.006f);
            p.BevelBox("furn_metal", new Vector3(0f, 0.39f, 0.05f), new Vector3(0.06f, 0.04f, 1.05f), 0.010f);
            // T-legs at Z -0.45 and 0.50, inside the pad length. Each has a post (0.015–0.385), a
            // 0.45-wide foot and two rubber caps at ±0.21.
            foreach (float z in new[] { -0.45f, 0.50f }) {
                p.BevelBox("furn_metal", new Vector3(0f, 0.20f, z), new Vector3(0.06f, 0.37f, 0.06f), 0.010f);
                p.BevelBox("furn_metal", new Vector3(0f, 0.025f, z), new Vector3(0.45f, 0.05f, 0.06f), 0.010f);
                foreach (float x in new[] { -0.21f, 0.21f })
                    p.Cylinder("furn_rubber", new Vector3(x, 0f, z), 0.030f, 0.012f, 8, true);
            }
            // press rack: uprights, hole markings, hooks, feet
            foreach (float x in new[] { -0.30f, 0.30f }) {
                // Uprights stand 0–1.24 at Z -0.55, with their front face at -0.52.
                p.BevelBox("furn_metal", new Vector3(x, 0.62f, -0.55f), new Vector3(0.06f, 1.24f, 0.06f), 0.010f);
                // Ten hole markers from 0.55 to 1.09, 0.06 apart, at Z -0.519, just proud of the
                // upright's front face.
                for (int s = 0; s < 10; s++)
                    p.Box("furn_rubber", new Vector3(x, 0.55f + s * 0.06f, -0.519f), new Vector3(0.016f, 0.016f, 0.004f));
                // Hook arm at 1.03 reaches forward to Z -0.43. The lip above at 1.07, Z -0.43,
                // stops the bar from rolling off.
                p.BevelBox("furn_metal", new Vector3(x, 1.03f, -0.48f), new Vector3(0.05f, 0.03f, 0.10f), 0.008f);
                // The lip's back face (about -0.44) and the upright front (-0.52) bracket the
                // barbell at Z -0.47.
                p.BevelBox("furn_metal", new Vector3(x, 1.07f, -0.43f), new Vector3(0.05f, 0.08f, 0.02f), 0.006f);
                p.BevelBox("furn_metal", new Vector3(x, 0.025f, -0.55f), new Vector3(0.07f, 0.05f, 0.45f), 0.010f);
            }
            // Crossbar joins both uprights near their top.
            p.BevelBox("furn_metal", new Vector3(0f, 1.22f, -0.55f), new Vector3(0.66f, 0.05f, 0.05f), 0.010f);
            // loaded barbell: bar, sleeve stops, two plates per side, collars
            p.Rod("furn_metal", new Vector3(-0.95f, 1.09f, -0.47f), new Vector3(0.95f, 1.09f, -0.47f), 0.014f, 8, true);
            foreach (float side in new[] { -1f, 1f }) {
                // Sleeve stop at 0.56–0.60, inside the first plate.
                p.Rod("furn_metal", new Vector3(side * 0.56f, 1.09f, -0.47f), new Vector3(side * 0.60f, 1.09f, -0.47f), 0.025f, 10, true);
                for (int pl = 0; pl < 2; pl++) {
                    // Plates stack outward at 0.62–0.67 and 0.69–0.74 (0.05 thick, 0.02 apart).
                    float plx = side * (0.62f + pl * 0.07f);
                    // Inner plate is larger (0.20), so its bottom reaches 0.89 and stays clear of
                    // the floor.
                    float plr = (pl == 0) ? 0.20f : 0.16f;
                    p.Rod("furn_rubber", new Vector3(plx, 1.09f, -0.47f), new Vector3(plx + side * 0.05f, 1.09f, -0.47f), plr, 16, true);
                    // Hub rod reaches 0.006 past each plate face with a 0.05 radius, showing the
                    // centre boss on both sides.
                    p.Rod("furn_rubber", new Vector3(plx - side * 0.006f, 1.09f, -0.47f), new Vector3(plx + side * 0.056f, 1.09f, -0.47f), 0.05f, 10);
                }
                // Collar at 0.77–0.80 sits just beyond the outer plate.
                p.Rod("furn_metal", new Vector3(side * 0.77f, 1.09f, -0.47f), new Vector3(side * 0.80f, 1.09f, -0.47f), 0.030f, 10, true);
            }
            // One box covers the bench, rack and barbell together.
            p.Collide(new Vector3(0f, 0.60f, -0.10f), new Vector3(1.70f, 1.30f, 1.30f));
            return p;
        }

        /// <summary>
        /// Treadmill: base frame, motor hood at the -Z end, belt deck with
        /// side rails, rear roller, handlebar uprights with grips, tilted
        /// console with display and buttons.
        /// </summary>
        public static FurniturePiece Treadmill(TileBuildContext ctx) {
            var p = new FurniturePiece("treadmill");
            // low base frame and motor hood
            p.BevelBox("furn_plastic", new Vector3(0f, 0.11f, 0.12f), new Vector3(0.74f, 0.12f, 1.55f), 0.030f);
            // Motor hood at the -Z end, taller and wider than the base frame.
            p.BevelBox("furn_plastic", new Vector3(0f, 0.16f, -0.70f), new Vector3(0.80f, 0.22f, 0.30f), 0.060f);
            // belt deck with side rails
            p.BevelBox("furn_rubber", new Vector3(0f, 0.176f, 0.15f), new Vector3(0.50f, 0.012f, 1.42f), 0.004f);
            foreach (float x in new[] { -0.31f, 0.31f })
                p.BevelBox("furn_rubber", new Vector3(x, 0.178f, 0.15f), new Vector3(0.10f, 0.012f, 1.42f), 0.004f);
            // rear roller
            p.Rod("furn_plastic", new Vector3(-0.37f, 0.11f, 0.90f), new Vector3(0.37f, 0.11f, 0.90f), 0.060f, 12, true);
            // handlebar uprights at the -Z end, grips + display
            foreach (float x in new[] { -0.36f, 0.36f }) {
                // Uprights rise from the hood (Z -0.72) to 1.18 while leaning toward +Z to -0.62.
                p.Rod("furn_metal", new Vector3(x, 0.20f, -0.72f), new Vector3(x, 1.18f, -0.62f), 0.030f, 10, true);
                // Handrails run from the uprights at 1.00 toward the user to Z -0.22, and the
                // rubber grip covers -0.50 to -0.24.
                p.Rod("furn_metal", new Vector3(x, 1.00f, -0.62f), new Vector3(x, 1.00f, -0.22f), 0.018f, 8);
                p.Rod("furn_rubber", new Vector3(x, 1.00f, -0.50f), new Vector3(x, 1.00f, -0.24f), 0.024f, 8);
            }
            // One rotation shared by the console, screen and buttons, so all three tilt 25° about
            // X together.
            var screenTilt = Quaternion.Euler(25f, 0f, 0f);
            p.BevelBox("furn_plastic", new Vector3(0f, 1.25f, -0.66f), new Vector3(0.82f, 0.22f, 0.16f), 0.040f, screenTilt);
            p.BevelBox("furn_screen", new Vector3(0f, 1.275f, -0.598f), new Vector3(0.30f, 0.10f, 0.006f), 0.002f, screenTilt);
            // Four buttons from X -0.32 to -0.14, 0.06 apart, left of the screen.
            for (int b = 0; b < 4; b++)
                p.BevelBox("furn_rubber", new Vector3(-0.32f + b * 0.06f, 1.20f, -0.590f), new Vector3(0.04f, 0.02f, 0.012f), 0.004f, screenTilt);
            // Collider covers 0–1.36 height and 1.80 length, including the console.
            p.Collide(new Vector3(0f, 0.68f, 0f), new Vector3(0.82f, 1.36f, 1.80f));
            return p;
        }

        /// <summary>
        /// Kids' table: aproned round-cornered top, two small chairs.
        /// </summary>
        public static FurniturePiece KidsTable(TileBuildContext ctx) {
            var p = new FurniturePiece("kids_table");
            // One random colour for the top only. The apron, legs and chair frames stay plain
            // plastic.
            string accent = ctx.Pick("furn_plastic_blue", "furn_plastic_green", "furn_plastic");
            // Top spans 0.4825–0.5175, which the collider height 0.52 and the spot height 0.52
            // follow.
            p.BevelBox(accent, new Vector3(0f, 0.50f, 0f), new Vector3(0.80f, 0.035f, 0.80f), 0.04f);
            Kit.Apron(p, "furn_plastic", 0.70f, 0.70f, 0.483f, 0.05f, 0.02f, 0.015f);
            Kit.RoundLegs(p, "furn_plastic", 0.80f, 0.80f, 0.485f, 0.07f, 0.025f);
            // Two chairs centred at Z ±0.65.
            foreach (float side in new[] { -0.65f, 0.65f }) {
                // Offset sign matches the chair's side, so each back is built on the outer side
                // away from the table and the seat faces it.
                float z = (side > 0f) ? 0.13f : -0.13f;
                p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.28f, side), new Vector3(0.30f, 0.03f, 0.30f), 0.012f);
                // RoundLegs takes no position, so each chair's leg set is built on its own piece
                // and merged in under its seat.
                var legs = new FurniturePiece("kids_chair_legs");
                Kit.RoundLegs(legs, "furn_plastic", 0.30f, 0.30f, 0.27f, 0.030f, 0.014f);
                p.Merge(legs, new Vector3(0f, 0f, side), 0f);
                foreach (float lx in new[] { -0.12f, 0.12f })
                    p.Rod("furn_plastic", new Vector3(lx, 0.28f, side + z), new Vector3(lx, 0.52f, side + z * 1.10f), 0.012f, 8);
                // Back panel at side+1.08z, between the posts' lower and upper ends, so it follows
                // their lean.
                p.BevelBox("furn_fabric_warm", new Vector3(0f, 0.47f, side + z * 1.08f), new Vector3(0.30f, 0.12f, 0.025f), 0.012f);
            }
            // Collider depth 1.60 (±0.80) reaches past both chairs, whose outer parts end near
            // ±0.80.
            p.Collide(new Vector3(0f, 0.26f, 0f), new Vector3(0.80f, 0.52f, 1.60f));
            p.AddSpot(new Vector3(0.15f, 0.52f, 0.10f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Low toy chest: case with front panels, corner posts, lid, hinges,
        /// side grab handles; a few toys on the lid and sometimes a ball.
        /// </summary>
        public static FurniturePiece ToyChest(TileBuildContext ctx) {
            var p = new FurniturePiece("toy_chest");
            p.BevelBox("furn_wood", new Vector3(0f, 0.27f, 0f), new Vector3(0.90f, 0.46f, 0.45f), 0.006f);
            // Three front panels at X -0.30, 0 and 0.30, each 0.3-0.006 wide, at Z 0.229, just
            // proud of the case front at 0.225.
            for (int i = 0; i < 3; i++)
                p.BevelBox("furn_wood", new Vector3(-0.9f / 2f + 0.9f / 6f + i * 0.9f / 3f, 0.27f, 0.229f),
                    new Vector3(0.9f / 3f - 0.006f, 0.42f, 0.010f), 0.003f);
            // Corner posts at ±0.435 and ±0.22 overlap the case corners over its full 0.04–0.50
            // height.
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    p.BevelBox(White, new Vector3(x * 0.435f, 0.27f, z * 0.22f), new Vector3(0.05f, 0.46f, 0.038f), 0.006f);
            Kit.Moulding(p, White, 0.9f, 0.45f, 0.02f, 0.008f, 0.04f, true);
            // lid
            p.BevelBox(White, new Vector3(0f, 0.51f, 0f), new Vector3(0.94f, 0.03f, 0.49f), 0.008f);
            // Inlay on the lid has its top at 0.531, which the toys below rest on.
            p.BevelBox("furn_wood", new Vector3(0f, 0.527f, 0f), new Vector3(0.84f, 0.008f, 0.39f), 0.003f);
            // Hinges at Z -0.231, on the lid's back side.
            foreach (float x in new[] { -0.28f, 0.28f })
                p.BevelBox("furn_metal", new Vector3(x, 0.50f, -0.231f), new Vector3(0.07f, 0.04f, 0.006f), 0.002f);
            // side grab handles
            foreach (float x in new[] { -1f, 1f })
                p.Sweep("furn_cardboard", new[] { new Vector3(x * (0.9f / 2f + 0.002f), 0.36f, -0.07f),
                    new Vector3(x * (0.9f / 2f + 0.030f), 0.33f, -0.05f), new Vector3(x * (0.9f / 2f + 0.035f), 0.31f, 0f),
                    new Vector3(x * (0.9f / 2f + 0.030f), 0.33f, 0.05f), new Vector3(x * (0.9f / 2f + 0.002f), 0.36f, 0.07f) }, 0.010f, 6, true);
            // toys on the lid
            var toyDef = new[] { "furn_plastic_blue", "pr_buoy_red", "pr_safety_yellow", "furn_plastic_green" };
            // Cubes centred at 0.586 with 0.11 size, so their bottoms sit at 0.531 on the inlay
            // top. X and Z stay within ±0.32 and ±0.12, and yaw 0–90° covers every distinct turn
            // of a cube.
            for (int i = 0; i < 3; i++)
                p.BevelBox(ctx.Pick(toyDef),
                    new Vector3(ctx.Range(-0.32f, 0.32f), 0.536f + 0.05f, ctx.Range(-0.12f, 0.12f)),
                    new Vector3(0.11f, 0.11f, 0.11f), 0.012f, Quaternion.Euler(0f, ctx.Range(0f, 90f), 0f));
            // Half the time a ball is added. Its profile is 0.17 tall and its base at 0.53 is at
            // the lid surface, with Z fixed at 0.10.
            if (ctx.Chance(0.5f))
                p.Lathe(ctx.Pick(toyDef), new Vector3(ctx.Range(-0.3f, 0.3f), 0.48f + 0.05f, 0.10f),
                    new[] { new Vector2(0.001f, 0f), new Vector2(0.060f, 0.015f), new Vector2(0.085f, 0.085f), new Vector2(0.060f, 0.155f), new Vector2(0.001f, 0.170f) }, 12);
            // Collider height 0.54 covers the case and lid but not the toys.
            p.Collide(new Vector3(0f, 0.27f, 0f), new Vector3(0.94f, 0.54f, 0.49f));
            return p;
        }

        /// <summary>
        /// Freestanding workbench with slatted shelf under the bench top,
        /// framing behind, and a pegboard upper wall: hooks, wrenches, a
        /// brush rack, a cleaner panel and a coiled loop; a tool case and a
        /// vise on the bench.
        /// </summary>
        public static FurniturePiece Workbench(TileBuildContext ctx) {
            var p = new FurniturePiece("workbench");
            // bench top boards
            for (int i = 0; i < 6; i++)
                p.BevelBox("furn_wood", new Vector3(0f, 0.87f, -0.35f + 0.70f / 12f + i * 0.70f / 6f), new Vector3(1.80f, 0.06f, 0.70f / 6f - 0.003f), 0.004f);
            Kit.Apron(p, "furn_wood", 1.72f, 0.62f, 0.84f, 0.10f, 0.05f, 0.025f);
            // legs and bracing
            foreach (float x in new[] { -0.81f, 0.81f })
                foreach (float z in new[] { -0.26f, 0.26f })
                    p.BevelBox("furn_wood", new Vector3(x, 0.42f, z), new Vector3(0.08f, 0.84f, 0.08f), 0.008f);
            // Side braces at 0.24 join each pair of legs front to back.
            foreach (float x in new[] { -0.81f, 0.81f })
                p.BevelBox("furn_wood", new Vector3(x, 0.24f, 0f), new Vector3(0.05f, 0.07f, 0.50f), 0.005f);
            // slatted shelf under the top
            for (int i = 0; i < 5; i++)
                p.BevelBox("furn_wood", new Vector3(0f, 0.29f, -0.22f + i * 0.11f), new Vector3(1.56f, 0.022f, 0.095f), 0.004f);
            // upper back frame behind the pegboard
            foreach (float y in new[] { 1.08f, 1.82f })
                p.BevelBox("furn_wood", new Vector3(0f, y, -0.350f), new Vector3(1.70f, 0.050f, 0.020f), 0.004f);
            // pegboard: 1.8×0.9 panel centered 1.45 up
            p.BevelBox("furn_pegboard", new Vector3(0f, 1.45f, -0.33f), new Vector3(1.80f, 0.90f, 0.006f), 0.002f);
            // Z plane of the pegboard front (the board face is at about -0.327). Everything hung
            // on it is offset from this value, so moving the board means changing only this value.
            float peg = -0.32f;
            // pegboard hooks
            p.Rod("furn_wood", new Vector3(-0.650f, 1.20f, peg + 0.012f), new Vector3(-0.650f, 1.50f, peg + 0.012f), 0.014f, 8, true);
            // Hook rod plus angled tip at the top of the hanging stick.
            p.BevelBox("furn_metal", new Vector3(-0.630f, 1.530f, peg + 0.014f), new Vector3(0.100f, 0.035f, 0.028f), 0.008f);
            p.BevelBox("furn_metal", new Vector3(-0.700f, 1.510f, peg + 0.014f), new Vector3(0.050f, 0.022f, 0.022f), 0.006f,
                Quaternion.Euler(0f, 0f, -30f));
            // two wrenches with jaws at both ends
            for (int i = 0; i < 2; i++) {
                // Wrench 0 is at X -0.42, 0.24 long, Y 1.48. Wrench 1 is at -0.34, 0.20 long, Y
                // 1.46, so it is shorter and slightly lower.
                float x = -0.42f + i * 0.08f;
                float len = 0.24f - i * 0.04f;
                float y = 1.48f - i * 0.02f;
                p.BevelBox("furn_metal", new Vector3(x, y, peg + 0.006f), new Vector3(0.018f, len, 0.006f), 0.002f);
                foreach (float end in new[] { -1f, 1f }) {
                    // Each end gets two jaw blocks, one either side of the shank at ±0.012.
                    p.BevelBox("furn_metal", new Vector3(x - 0.012f, y + end * len / 2f, peg + 0.006f), new Vector3(0.012f, 0.03f, 0.008f), 0.003f);
                    p.BevelBox("furn_metal", new Vector3(x + 0.012f, y + end * len / 2f, peg + 0.006f), new Vector3(0.012f, 0.03f, 0.008f), 0.003f);
                }
            }
            // brush rack: three brushes of different lengths
            for (int i = 0; i < 3; i++) {
                // Brushes at X -0.18, -0.13 and -0.08. The middle one is blue and the others red.
                float x = -0.18f + i * 0.050f;
                p.Lathe((i == 1) ? "furn_plastic_blue" : "pr_buoy_red", new Vector3(x, 1.500f, peg + 0.016f),
                    new[] { new Vector2(0.006f, 0f), new Vector2(0.014f, 0.010f), new Vector2(0.015f, 0.090f), new Vector2(0.008f, 0.100f) }, 8);
                // Wire rods hang down 0.12, 0.14 and 0.16, giving the three brushes different
                // lengths.
                p.Rod("furn_metal", new Vector3(x, 1.500f, peg + 0.016f), new Vector3(x, 1.500f - 0.12f - i * 0.020f, peg + 0.016f), 0.0035f, 5);
            }
            // metal panel on the right of the pegboard
            p.Panel("furn_metal", new Vector3(0.12f, 1.620f, peg + 0.004f), new Vector3(0.62f, 1.60f, peg + 0.004f),
                new Vector3(0.62f, 1.48f, peg + 0.004f), new Vector3(0.12f, 1.55f, peg + 0.004f));
            p.BevelBox("furn_wood", new Vector3(0.67f, 1.560f, peg + 0.010f), new Vector3(0.11f, 0.13f, 0.022f), 0.010f);   // cleaner
            p.BevelBox("furn_rubber", new Vector3(0.67f, 1.565f, peg + 0.022f), new Vector3(0.05f, 0.05f, 0.004f), 0.002f);
            // coiled loop hanging on the pegboard
            var loop = new List<Vector3>();
            // Seventeen points with i = 16 giving angle 2π, so the last point repeats the first
            // and the ellipse (radii 0.10 × 0.12 around 0.38, 1.25) closes.
            for (int i = 0; i <= 16; i++) {
                float a = i * Mathf.PI * 2f / 16f;
                loop.Add(new Vector3(0.38f + Mathf.Cos(a) * 0.10f, 1.25f + Mathf.Sin(a) * 0.12f, peg + 0.02f));
            }
            p.Sweep("furn_plastic_green", loop, 0.012f, 6, false);
            // tool case on the bench
            var tr = new Vector3(0.68f, 0.90f, 0.30f);
            p.BevelBox("furn_plastic_blue", tr + new Vector3(0f, 0.06f, -0.040f), new Vector3(0.16f, 0.10f, 0.120f), 0.012f);
            p.BevelBox("furn_plastic_blue", tr + new Vector3(0f, 0.07f, 0.060f), new Vector3(0.16f, 0.08f, 0.050f), 0.010f);
            // Two latch strips near the case's front, 0.01 apart in Z.
            foreach (float zz in new[] { 0.025f, 0.035f })
                p.BevelBox("furn_metal", tr + new Vector3(0f, 0.10f, zz), new Vector3(0.15f, 0.04f, 0.008f), 0.002f);
            // Handle runs forward from the case to Z 0.18 with a crossbar at its end.
            p.Rod("furn_metal", tr + new Vector3(0f, 0.06f, 0.080f), tr + new Vector3(0f, 0.06f, 0.18f), 0.011f, 8);
            p.Rod("furn_metal", tr + new Vector3(-0.08f, 0.06f, 0.18f), tr + new Vector3(0.08f, 0.06f, 0.18f), 0.007f);
            // vise on the bench's -X side
            var vs = new Vector3(-0.50f, 0.90f, 0f);
            p.BevelBox("pr_buoy_red", vs + new Vector3(0f, 0.08f, 0f), new Vector3(0.42f, 0.16f, 0.20f), 0.010f);
            p.BevelBox("pr_buoy_red", vs + new Vector3(0f, 0.175f, 0f), new Vector3(0.43f, 0.030f, 0.21f), 0.008f);
            p.Rod("furn_rubber", vs + new Vector3(-0.10f, 0.21f, 0f), vs + new Vector3(0.10f, 0.21f, 0f), 0.012f, 8);
            // The two offsets are applied along X, placing the screw ends at both ends of the
            // handle.
            foreach (float zz in new[] { -0.10f, 0.10f })
                p.Rod("furn_metal", vs + new Vector3(zz, 0.19f, 0f), vs + new Vector3(zz, 0.21f, 0f), 0.006f, 6);
            // four small rods lying on the top
            for (int b = 0; b < 4; b++)
                p.Rod("furn_metal", new Vector3(0.10f + b * 0.04f, 0.90f + 0.006f, 0.12f + (b % 2) * 0.03f), new Vector3(0.13f + b * 0.04f, 0.90f + 0.006f, 0.10f + (b % 2) * 0.03f), 0.005f, 5);
            // Collider covers only the bench body to 0.90. The pegboard and wall above are not
            // included.
            p.Collide(new Vector3(0f, 0.450f, 0f), new Vector3(1.80f, 0.90f, 0.70f));
            p.AddSpot(new Vector3(0.20f, 0.91f, 0.05f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Dressing table with mirror: plinth, case, two doors with knobs,
        /// top slab with backsplash, a dish and bent arm on the top, and a
        /// framed mirror standing on the back edge.
        /// </summary>
        public static FurniturePiece Vanity(TileBuildContext ctx) {
            var p = new FurniturePiece("vanity");
            // Plinth is slightly smaller than the case and set back, forming a recessed toe kick.
            p.BevelBox("furn_rubber", new Vector3(0f, 0.04f, -0.04f), new Vector3(0.86f, 0.08f, 0.40f), 0.003f);
            // Case spans 0.08–0.80 with its front at 0.21. The doors sit at 0.215.
            p.BevelBox("furn_wood", new Vector3(0f, 0.44f, -0.02f), new Vector3(0.90f, 0.72f, 0.46f), 0.006f);
            // two doors
            foreach (float x in new[] { -0.22f, 0.22f }) {
                Kit.PanelFront(p, "furn_wood", new Vector3(x, 0.44f, 0.215f), 0.43f, 0.66f, 0.020f, 0.06f);
                // Knob X is a quarter of the door centre (±0.055), placing both knobs beside the
                // middle seam.
                Kit.Knob(p, "furn_metal", new Vector3(x * 0.25f, 0.62f, 0.23f), 0.012f, 0.020f);
            }
            // top slab and backsplash
            p.BevelBox(White, new Vector3(0f, 0.83f, 0.01f), new Vector3(0.94f, 0.05f, 0.52f), 0.012f);
            p.BevelBox(White, new Vector3(0f, 0.92f, -0.24f), new Vector3(0.94f, 0.13f, 0.02f), 0.006f);
            // dish on the top
            p.LatheStretched(White, new Vector3(0f, 0.855f, 0.04f), new[] {
                new Vector2(0.45f, 0f), new Vector2(0.75f, 0.03f), new Vector2(0.95f, 0.09f), new Vector2(1.0f, 0.13f) },
                new Vector3(0.20f, 1f, 0.15f), 20, 0.008f);
            p.Cylinder("furn_metal", new Vector3(0f, 0.865f, 0.040f), 0.018f, 0.003f, 8);
            // bent arm and two small stands
            p.Sweep("furn_metal", new[] { new Vector3(0f, 0.855f, -0.19f), new Vector3(0f, 0.96f, -0.19f),
                new Vector3(0f, 0.98f, -0.14f), new Vector3(0f, 0.95f, -0.10f) }, 0.011f, 8, true);
            foreach (float sx in new[] { -0.11f, 0.11f }) {
                // Two small stands either side of the arm, each with a short crossbar at 0.89.
                p.Lathe("furn_metal", new Vector3(sx, 0.855f, -0.19f), new[] {
                    new Vector2(0.022f, 0f), new Vector2(0.016f, 0.03f), new Vector2(0.001f, 0.04f) }, 8);
                p.Rod("furn_metal", new Vector3(sx - 0.030f, 0.89f, -0.19f), new Vector3(sx + 0.030f, 0.89f, -0.19f), 0.005f, 5);
            }
            // mirror: frame, inner step, glass
            p.BevelBox("furn_wood", new Vector3(0f, 1.55f, -0.255f), new Vector3(0.78f, 0.88f, 0.030f), 0.010f);
            p.BevelBox("furn_wood", new Vector3(0f, 1.55f, -0.240f), new Vector3(0.72f, 0.82f, 0.012f), 0.006f);
            p.BevelBox("home_window", new Vector3(0f, 1.55f, -0.232f), new Vector3(0.66f, 0.76f, 0.006f), 0.002f);
            // Collider covers the case and top to 0.86. The mirror above is not included.
            p.Collide(new Vector3(0f, 0.430f, 0f), new Vector3(0.94f, 0.860f, 0.54f));
            return p;
        }

        /// <summary>
        /// Five-shelf wine rack, 1.2 m wide: uprights, shelves with front
        /// lips, top board, and bottles lying on the shelves — neck,
        /// capsule, label.
        /// </summary>
        public static FurniturePiece WineRack(TileBuildContext ctx) {
            var p = new FurniturePiece("wine_rack");
            // Five uprights at X -0.6, -0.3, 0, 0.3, 0.6 form four bays. The same loop places five
            // shelves at Y 0.02, 0.485, 0.95, 1.415 and 1.88, each with a front lip at Z 0.16.
            for (int s = 0; s <= 4; s++) {
                p.BevelBox("furn_wood", new Vector3(-1.2f / 2f + s * 1.2f / 4f, 0.95f, 0f), new Vector3(0.03f, 1.9f, 0.35f), 0.005f);
                float y = 0.02f + s * 1.86f / 4f;
                p.BevelBox("furn_wood", new Vector3(0f, y, 0f), new Vector3(1.2f - 0.04f, 0.024f, 0.340f), 0.005f);
                p.BevelBox("furn_wood", new Vector3(0f, y + 0.02f, 0.16f), new Vector3(1.2f - 0.04f, 0.02f, 0.020f), 0.004f);
            }
            // Top board at 1.912 rests on the uprights, which end at 1.9.
            p.BevelBox("furn_wood", new Vector3(0f, 1.912f, 0.005f), new Vector3(1.2f + 0.03f, 0.024f, 0.37f), 0.006f);
            // Thirty-two bottle slots (4 bays × 4 levels × 2 per bay). Each is filled
            // independently with a 55% chance.
            for (int s = 0; s < 4; s++)
                for (int b = 0; b < 4; b++)
                    for (int k = 0; k < 2; k++) {
                        if (!ctx.Chance(0.55f)) continue;
                        // Two bottles per bay at 0.3 and 0.7 of the bay width. Bay 0 gives X -0.51
                        // and -0.39.
                        float x = -1.2f / 2f + (s + 0.3f + 0.4f * k) * 1.2f / 4f;
                        // Centre height 0.075 above each shelf step. With the 0.037 body radius,
                        // the bottle bottom is at 0.038, on the 0.032 shelf top.
                        float y = 0.075f + b * 0.465f;
                        // Base at Z -0.145 laid toward +Z. The 0.30 length ends at 0.155, just
                        // behind the lip at 0.16.
                        Bottle(p, new Vector3(x, y, -0.145f), Vector3.forward);
                    }
            p.Collide(new Vector3(0f, 0.95f, 0f), new Vector3(1.2f, 1.9f, 0.35f));
            p.AddSpot(new Vector3(0f, 0.95f, 0.05f), ScrapKind.Small);
            return p;
        }

        /// <summary>Bottle with its base at b, laid along dir.</summary>
        static void Bottle(FurniturePiece p, Vector3 b, Vector3 dir) {
            // Distances along dir are multiplied by its length, so a unit direction such as
            // Vector3.forward gives the sizes in metres.
            float len = 0.30f;
            Vector3 end = b + dir * len;
            // Body covers 0–0.20 and the shoulder 0.20–0.235. The neck continues to 0.30.
            p.Rod("furn_rubber", b, b + dir * 0.20f, 0.037f, 10);
            p.Rod("furn_rubber", b + dir * 0.20f, b + dir * 0.235f, 0.027f, 10);
            p.Rod("furn_rubber", b + dir * 0.235f, end, 0.014f, 8);
            // Capsule over 0.27–0.302, 0.002 wider than the neck and reaching 0.002 past its end.
            p.Rod("pr_buoy_red", b + dir * 0.27f, b + dir * 0.302f, 0.016f, 8);
            // Label radius 0.0385 is just over the 0.037 body radius, so it shows over the body
            // between 0.06 and 0.15.
            p.Rod("furn_paper", b + dir * 0.06f, b + dir * 0.15f, 0.0385f, 10, false);
        }

        /// <summary>
        /// Toilet: oval bowl with water surface and rolled rim, seat ring,
        /// hinge bolts, tank with lid on the -Z wall, flush lever, supply
        /// line, two small feet.
        /// </summary>
        public static FurniturePiece Toilet(TileBuildContext ctx) {
            var p = new FurniturePiece("toilet");
            // Profile pairs are (radius, height). Radii are unit-scaled and stretched by bowlScale
            // below, and height runs from the foot at 0 to the rim at about 0.40.
            Vector2[] bowl = new[] {
                new Vector2(0.62f, 0.000f), new Vector2(0.64f, 0.020f),
                new Vector2(0.58f, 0.080f), new Vector2(0.60f, 0.180f),
                new Vector2(0.75f, 0.270f), new Vector2(0.90f, 0.330f),
                new Vector2(0.98f, 0.370f), new Vector2(1.00f, 0.390f),
                new Vector2(0.97f, 0.405f), new Vector2(0.90f, 0.400f) };
            // Bowl axis at Z 0.07. The water, seat and rim are placed relative to this point.
            var mouth = new Vector3(0f, 0f, 0.07f);
            // Bowl radii become 0.19 in X and 0.25 in Z at profile radius 1.0, giving the oval
            // plan.
            var bowlScale = new Vector3(0.19f, 1f, 0.25f);
            p.LatheStretched(White, mouth, bowl, bowlScale, 28, 0.12f);
            // water surface
            p.LatheStretched("feat_water", mouth + Vector3.up * 0.24f, new[] {
                new Vector2(0.62f, 0f), new Vector2(0.62f, 0.003f), new Vector2(0f, 0.003f) },
                bowlScale, 20, 0f);
            // rolled rim
            p.Sweep(White, MeshBuilder.Oval(new Vector3(0f, 0.35f + 0.075f, 0.07f), 0.17f, 0.22f, 28), 0.022f, 10);
            // seat ring
            p.LatheStretched(White, mouth + Vector3.up * 0.445f, new[] {
                new Vector2(1.00f, 0f), new Vector2(1.00f, 0.012f), new Vector2(0.90f, 0.022f), new Vector2(0f, 0.028f) },
                new Vector3(0.18f, 1f, 0.23f), 24, 0f);
            // seat hinge bolts
            foreach (float x in new[] { -0.07f, 0.07f })
                p.Cylinder("furn_metal", new Vector3(x, 0.43f, -0.15f), 0.014f, 0.025f, 8);
            // hinge block, tank and tank lid on the -Z wall
            p.BevelBox(White, new Vector3(0f, 0.430f, -0.19f), new Vector3(0.20f, 0.070f, 0.100f), 0.020f);
            // Tank spans 0.43–0.83 at Z -0.27 with its front face at about -0.185. The lid tops it
            // at 0.8275–0.8625.
            p.BevelBox(White, new Vector3(0f, 0.63f, -0.27f), new Vector3(0.46f, 0.40f, 0.17f), 0.025f);
            p.BevelBox(White, new Vector3(0f, 0.845f, -0.27f), new Vector3(0.49f, 0.035f, 0.19f), 0.012f);
            // flush lever and supply line
            p.Rod("furn_metal", new Vector3(-0.17f, 0.76f, -0.18f), new Vector3(-0.17f, 0.76f, -0.165f), 0.018f, 10, true);
            p.Rod("furn_metal", new Vector3(-0.17f, 0.76f, -0.168f), new Vector3(-0.08f, 0.75f, -0.168f), 0.007f, 8);
            // Supply line runs down the back from 0.43 to 0.20, then bends back to Z -0.36 toward
            // the wall.
            p.Rod("furn_metal", new Vector3(0.15f, 0.43f, -0.30f), new Vector3(0.15f, 0.200f, -0.30f), 0.010f, 8);
            p.Rod("furn_metal", new Vector3(0.15f, 0.200f, -0.30f), new Vector3(0.15f, 0.200f, -0.36f), 0.010f, 8);
            // two low feet
            foreach (float x in new[] { -0.13f, 0.13f })
                p.Lathe(White, new Vector3(x, 0f, 0.08f), new[] {
                    new Vector2(0.025f, 0f), new Vector2(0.022f, 0.020f), new Vector2(0f, 0.028f) }, 10);
            // Collider spans 0–0.84 and Z -0.38 to 0.28, covering the tank and bowl.
            p.Collide(new Vector3(0f, 0.420f, -0.05f), new Vector3(0.48f, 0.840f, 0.660f));
            return p;
        }
    }
}
