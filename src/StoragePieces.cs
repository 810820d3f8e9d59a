/*
 * Builds storage furniture as FurniturePiece objects from boxes, rods and lathe profiles, plus
 * VanillaBox props for cardboard. Sizes, counts and yes/no choices come from the TileBuildContext
 * passed in. Each piece ends with collision: explicit boxes where the shape is known up front, or
 * CollideBounds once all the geometry is placed. Pallet builds a separate CardboardStack and
 * merges it onto its deck. Shelving adds a small scrap spot on the first shelf that was left
 * empty.
 */
#nullable enable
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0 {
    /// <summary>
    /// Backstock furniture: shelving, cardboard box stacks, wooden crates, drum stacks and
    /// pallets. An empty shelf gets a small scrap spot.
    /// </summary>
    internal static class StoragePieces {
        // -- floor backstock --

        public static FurniturePiece Shelving(TileBuildContext ctx) {
            var p = new FurniturePiece("shelving");
            var w = ctx.Pick(1f, 1.2f);            // 1.0m or 1.2m bay
            // Posts sit 0.02 inside each end of the bay.
            var half = w / 2f - 0.02f;
            const float halfD = 0.205f;
            // posts: two angle plates and a rubber foot
            foreach (var x in new[] { -half, half }) {
                foreach (var z in new[] { -halfD, halfD }) {
                    // outX and outZ are ±1, pointing away from the centre. Each corner gets two
                    // 0.04-wide plates, one facing z and one facing x, each pulled 0.012 inward so
                    // together they form an angle post. The terms multiplied by 0f add nothing.
                    var outX = Mathf.Sign(x);
                    var outZ = Mathf.Sign(z);
                    // A 2-tall plate centred at y 1 runs from the floor to 2.
                    p.Top("furn_metal", new Vector3(x + outX * 0f, 1f, z - outZ * 0.012f), new Vector3(0.04f, 2f, 0.006f), 0.008f);
                    p.Top("furn_metal", new Vector3(x - outX * 0.012f, 1f, z + outZ * 0f), new Vector3(0.006f, 2f, 0.04f), 0.008f);
                    p.Top("furn_rubber", new Vector3(x, 0.012f, z), new Vector3(0.06f, 0.024f, 0.06f), 0.006f);
                }
            }
            // cross braces
            p.Rod("furn_metal", new Vector3(-half, 0.35f, -halfD - 0.01f), new Vector3(half, 1.75f, -halfD - 0.01f), 0.006f, segments: 8, caps: true);
            // The second diagonal sits 0.004 further back so the two crossed rods do not pass
            // through each other.
            p.Rod("furn_metal", new Vector3(half, 0.35f, -halfD - 0.014f), new Vector3(-half, 1.75f, -halfD - 0.014f), 0.006f, segments: 8, caps: true);
            // shelves, sometimes loaded with boxes
            var loadedShelf = -1;
            for (var i = 0; i < 4; i++) {
                // Decks sit at 0.30, 0.80, 1.30 and 1.80.
                var y = 0.30f + 0.5f * i;
                p.Top("furn_metal", new Vector3(0f, y - 0.008f, 0f), new Vector3(w - 0.03f, 0.016f, 0.42f), 0.008f); // wire deck
                foreach (var edge in new[] { -0.205f - 0.01f, 0.205f + 0.01f }) {
                    p.Top("furn_metal", new Vector3(0f, y - 0.025f, edge), new Vector3(w - 0.07f, 0.05f, 0.012f), 0.008f);
                }
                // This is the headroom for boxes. Under another deck it is 0.44; on the top deck
                // it is 2 - 1.80 - 0.04 = 0.16, so box heights there fall between 0.12 and 0.16.
                var backRoom = i < 3 ? 0.44f : 2f - y - 0.04f; // cardboard can't reach the shelf above
                // A shelf gets no boxes when Chance(0.6f) fails. The first such shelf is
                // remembered for the scrap spot.
                if (!ctx.Chance(0.6f)) {
                    if (loadedShelf < 0) {
                        loadedShelf = i;
                    }
                    continue;
                }
                var x0 = -w / 2f + 0.07f;
                var n = ctx.RangeInt(1, 4);
                for (var b = 0; b < n; b++) {
                    var bw = ctx.Range(0.18f, 0.34f);
                    var bh = ctx.Range(0.12f, Mathf.Min(0.34f, backRoom));
                    var bd = ctx.Range(0.20f, 0.33f);
                    // Boxes are packed from the left edge with 0.03 gaps. The first box that would
                    // cross w/2 - 0.05 ends the row, and no later box is tried. With w = 1.0 the
                    // row starts at -0.43 and must end by 0.45.
                    if (x0 + bw > w / 2f - 0.05f) {
                        break;
                    }
                    // The box bottom rests 0.002 above the deck height y.
                    var at = new Vector3(x0 + bw / 2f, y + bh / 2f + 0.002f, 0f);
                    var size = new Vector3(bw, bh, bd);
                    p.VanillaBox(at, size, Quaternion.identity);
                    x0 += bw + 0.03f;
                }
            }
            if (loadedShelf >= 0) {
                // The spot sits at the deck height of the first empty shelf.
                p.AddSpot(new Vector3(0f, 0.30f + 0.5f * loadedShelf, 0f), ScrapKind.Small);
            }
            // One box covers the whole 2-tall frame, boxes included.
            p.Collide(new Vector3(0f, 1f, 0f), new Vector3(w, 2f, 0.45f), 0f);
            return p;
        }

        public static FurniturePiece CardboardStack(TileBuildContext ctx, int maxLayers = 3) {
            var p = new FurniturePiece("cardboard");
            // Between 1 and maxLayers layers.
            var layers = ctx.RangeInt(1, maxLayers + 1);
            var y = 0f;
            var prevW = 0.60f;
            var prevD = 0.60f;
            for (var i = 0; i < layers; i++) {
                // Each upper layer is at least 0.03 narrower and shallower than the layer below. A
                // 0.50 base allows at most 0.47 for the next layer.
                var w = Mathf.Min(ctx.Range(0.35f, 0.65f), prevW - 0.03f);
                var d = Mathf.Min(ctx.Range(0.30f, 0.55f), prevD - 0.03f);
                var h = ctx.Range(0.25f, 0.42f);
                // The base layer still makes the three draws above, then replaces its width and
                // depth with wider ranges of its own. This is why the 0.60 seeds never limit it.
                if (i == 0) {
                    w = ctx.Range(0.40f, 0.65f);
                    d = ctx.Range(0.35f, 0.55f);
                }
                prevW = w;
                prevD = d;
                // Upper layers shift up to 0.03 off centre; the base stays at the origin.
                var x = i == 0 ? 0f : ctx.Range(-0.03f, 0.03f);
                var z = i == 0 ? 0f : ctx.Range(-0.03f, 0.03f);
                var ang = Quaternion.Euler(0f, ctx.Range(-6f, 6f), 0f);
                var centre = new Vector3(x, y + h / 2f, z);
                var size = new Vector3(w, h, d);
                p.VanillaBox(centre, size, ang);
                // y collects each layer's height plus a 0.004 gap, so the next layer starts just
                // above the last one.
                y += h + 0.004f; // small gap between layers
            }
            p.CollideBounds();
            return p;
        }

        public static FurniturePiece WoodenCrates(TileBuildContext ctx) {
            var p = new FurniturePiece("crates");
            var side = ctx.Range(0.6f, 0.85f);
            var n = ctx.Chance(0.4f) ? 2 : 1;
            for (var i = 0; i < n; i++) {
                // The second crate rests on the full-size crate below, so its base sits at side +
                // 0.004.
                var y = i * (side + 0.004f);
                var shrink = i == 0 ? 1f : 0.92f;
                var s = side * shrink;
                var x = i == 0 ? 0f : ctx.Range(-0.03f, 0.03f);
                var z = i == 0 ? 0f : ctx.Range(-0.03f, 0.03f);
                var c = new Vector3(x, y + s / 2f, z);
                // inner panels
                p.Top("furn_cardboard", c, new Vector3(s - 0.04f, s - 0.04f, s - 0.04f), 0.004f);
                // The four (px, pz) corner pairs, each with battens along three axes, give 12
                // battens, one per cube edge.
                var halfInner = s / 2f - 0.025f;
                foreach (var px in new[] { -halfInner, halfInner }) {
                    foreach (var pz in new[] { -halfInner, halfInner }) {
                        // edge battens on three axes
                        p.Top("furn_wood", c + new Vector3(0f, px, pz), new Vector3(s, 0.05f, 0.05f), 0.006f);
                        p.Top("furn_wood", c + new Vector3(px, 0f, pz), new Vector3(0.046f, s - 0.004f, 0.046f), 0.006f);
                        p.Top("furn_wood", c + new Vector3(px, pz, 0f), new Vector3(0.054f, 0.054f, s - 0.11f), 0.006f);
                    }
                }
                // front batten
                p.Top("furn_wood", c + new Vector3(0f, 0f, s / 2f - 0.01f), new Vector3(s - 0.10f, 0.08f, 0.02f), 0.004f);
                // diagonal brace on the front face
                var dLen = Mathf.Sqrt(2f) * (s - 0.10f);
                p.Top("furn_wood", c + new Vector3(0f, 0f, s / 2f - 0.002f),
                    new Vector3(dLen, 0.06f, 0.016f), 0.004f, Quaternion.Euler(0f, 0f, 45f));
            }
            p.CollideBounds();
            return p;
        }

        public static FurniturePiece OilDrums(TileBuildContext ctx) {
            var p = new FurniturePiece("oil_drums");
            var n = ctx.Chance(0.5f) ? 2 : 1;
            for (var i = 0; i < n; i++) {
                // One drum sits at x 0. Two drums sit at -0.32 and 0.32, 0.64 apart; with an outer
                // radius of 0.302 this leaves a small gap.
                var x = i * 0.64f - (n - 1) * 0.32f;
                // Each drum draws its own material, so a pair can mix rusty and plain metal.
                var rust = ctx.Chance(0.4f) ? "old_rust" : "furn_metal";
                // the beaded, crimped 55-gallon profile
                var rings = new[] {
                    new Vector2(0.270f, 0f), new Vector2(0.292f, 0.008f), new Vector2(0.300f, 0.030f),
                    new Vector2(0.290f, 0.050f), new Vector2(0.288f, 0.280f), new Vector2(0.300f, 0.290f),
                    new Vector2(0.288f, 0.300f), new Vector2(0.288f, 0.570f), new Vector2(0.300f, 0.580f),
                    new Vector2(0.288f, 0.590f), new Vector2(0.288f, 0.830f), new Vector2(0.300f, 0.860f),
                    new Vector2(0.302f, 0.880f), new Vector2(0.285f, 0.885f), new Vector2(0.280f, 0.865f),
                    new Vector2(0.001f, 0.865f),
                };
                // Each point is a (radius, height) pair. The last point, at radius 0.001 and the
                // lid height of 0.865, closes the top.
                p.Lathe(rust, new Vector3(x, 0f, 0f), rings, segments: 20);
                // bungs in the lid
                p.Lathe(rust, new Vector3(x + 0.15f, 0.865f, 0.06f),
                    new[] { new Vector2(0.035f, 0f), new Vector2(0.035f, 0.012f), new Vector2(0.001f, 0.014f) }, 8);
                p.Lathe(rust, new Vector3(x - 0.17f, 0.865f, -0.05f),
                    new[] { new Vector2(0.022f, 0f), new Vector2(0.022f, 0.010f), new Vector2(0.001f, 0.012f) }, 6);
                // One box per drum, 0.88 tall, centred at half its height.
                p.Collide(new Vector3(x, 0.44f, 0f), new Vector3(0.60f, 0.88f, 0.60f), 0f);
            }
            return p;
        }

        public static FurniturePiece Pallet(TileBuildContext ctx) {
            var p = new FurniturePiece("pallet");
            // three bottom boards
            for (var i = -1; i <= 1; i++) {
                // The bottom boards span y 0 to 0.02 at z -0.42, 0 and 0.42.
                p.Top("furn_wood", new Vector3(0f, 0.01f, i * 0.42f), new Vector3(1.18f, 0.02f, 0.12f), 0.003f);
            }
            // three bearer blocks
            for (var i = -1; i <= 1; i++) {
                // The bearers span y 0.02 to 0.10, between the bottom boards and the deck.
                p.Top("furn_wood", new Vector3(i * 0.54f, 0.06f, 0f), new Vector3(0.09f, 0.08f, 0.98f), 0.006f);
            }
            // five deck boards
            for (var i = -2; i <= 2; i++) {
                // The deck boards span y 0.10 to 0.125, the top of the pallet.
                p.Top("furn_wood", new Vector3(0f, 0.1125f, i * 0.205f), new Vector3(1.2f, 0.025f, 0.15f), 0.004f);
            }
            p.Collide(new Vector3(0f, 0.0625f, 0f), new Vector3(1.2f, 0.125f, 1f), 0f);
            if (ctx.Chance(0.7f)) {
                var cards = CardboardStack(ctx, 2);
                // The stack has at most 2 layers. Its offset y of 0.127 sits just above the 0.125
                // deck top, and it may shift up to 0.2 in x and z.
                p.Merge(cards, new Vector3(ctx.Range(-0.2f, 0.2f), 0.117f + 0.01f, ctx.Range(-0.2f, 0.2f)));
            }
            return p;
        }
    }
}
