/*
 * Builds old, worn furniture pieces (couch, nightstand, dresser, book pile, suitcase, chair,
 * radiator) from boxes, rods, lathed and soft shapes, and registers the materials those pieces
 * use. Each builder takes a TileBuildContext, draws sizes, chances and picks from it, adds
 * geometry to a new FurniturePiece, then adds colliders and sometimes a Tabletop scrap spot. The
 * builders name materials only by key, and RegisterMaterials is where the keys from the constants
 * and the Fabrics and Covers arrays are given to MaterialLibrary. The couch alone can come from an
 * imported mesh instead of being built from parts.
 */
using System;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    internal static class OldPieces
    {
        /// <summary>
        /// Material keys shared by RegisterMaterials and the builders; more keys live in Fabrics
        /// and Covers at the end of the class.
        /// </summary>
        public const string Wood = "old_wood";
        public const string WoodDark = "old_wood_dark";
        public const string Stain = "old_stain";
        public const string Foam = "old_foam";
        public const string Leather = "old_leather";
        public const string Strap = "old_strap";
        public const string Rust = "old_rust";
        public const string Paint = "old_paint";

        /// <summary>
        /// Registers every key this class uses: the eight constants one by one, then one entry per
        /// Fabrics and Covers element, each with a texture source, one or more numbers and a tint.
        /// </summary>
        public static void RegisterMaterials()
        {
            // wood
            MaterialLibrary.Register(Wood, GameWood.Maple, GameWood.Smooth(0.25f), tint: GameWood.Tint(new Color(0.66f, 0.54f, 0.43f)));
            MaterialLibrary.Register(WoodDark, GameWood.MapleDark, GameWood.Smooth(0.3f), tint: GameWood.Tint(new Color(0.42f, 0.3f, 0.22f)));
            // Stain, Foam, Leather and Strap all use the generated fabric texture and differ only
            // in the number and the tint passed.
            MaterialLibrary.Register(Stain, () => FurnitureTextureGen.Fabric, 0.05f, tint: new Color(0.24f, 0.21f, 0.16f));
            MaterialLibrary.Register(Foam, () => FurnitureTextureGen.Fabric, 0.05f, tint: new Color(0.82f, 0.74f, 0.52f));
            MaterialLibrary.Register(Leather, () => FurnitureTextureGen.Fabric, 0.3f, tint: new Color(0.40f, 0.24f, 0.15f));
            MaterialLibrary.Register(Strap, () => FurnitureTextureGen.Fabric, 0.3f, tint: new Color(0.22f, 0.14f, 0.09f));
            // Rust is the only call here that passes a second number after the first, on the
            // painted-pipe texture.
            MaterialLibrary.Register(
                Rust,
                () => FurnitureTextureGen.PaintedPipe,
                0.25f,
                0.3f,
                tint: new Color(0.40f, 0.34f, 0.26f));
            // Paint passes every argument by position, including an explicit 0f and false, rather
            // than naming the tint.
            MaterialLibrary.Register(Paint, () => FurnitureTextureGen.Plastic, 0.1f, 0f, false, new Color(0.70f, 0.66f, 0.52f));

            // Tints are matched to Fabrics by index, so this array needs at least as many entries
            // as Fabrics (four each); a shorter one throws IndexOutOfRangeException in the loop.
            Color[] fabricTint =
            {
                new Color(0.42f, 0.43f, 0.30f),
                new Color(0.47f, 0.31f, 0.23f),
                new Color(0.56f, 0.46f, 0.26f),
                new Color(0.33f, 0.37f, 0.43f)
            };
            for (int i = 0; i < Fabrics.Length; i++)
                MaterialLibrary.Register(Fabrics[i], () => FurnitureTextureGen.Fabric, 0.05f, tint: fabricTint[i]);
            // Five tints matched by index to the five Covers keys, under the same length rule as
            // fabricTint.
            Color[] coverTint =
            {
                new Color(0.45f, 0.16f, 0.14f), new Color(0.2f, 0.27f, 0.38f), new Color(0.22f, 0.32f, 0.22f),
                new Color(0.6f, 0.48f, 0.3f), new Color(0.32f, 0.2f, 0.13f)
            };
            for (int i = 0; i < Covers.Length; i++)
                MaterialLibrary.Register(Covers[i], () => FurnitureTextureGen.Fabric, 0.2f, tint: coverTint[i]);
        }

        // Imported model, scaled to the drawn size.
        private static FurniturePiece? OldCouchModel(TileBuildContext ctx)
        {
            // A null mesh makes this return null, which tells OldCouch to build the couch from
            // parts.
            var mesh = ModelLibrary.Mesh("old_couch.mesh");
            if (mesh == null) return null;
            var p = new FurniturePiece("old_couch");
            // Scales the 2.02 m mesh to a random length: drawing 2.02 gives s = 1, and drawing
            // 2.15 gives s ≈ 1.064.
            float s = ctx.Range(1.95f, 2.15f) / 2.02f;   // mesh length 2.02 m
            p.Model("l0d_old_couch", mesh, Matrix4x4.Scale(Vector3.one * s));
            // Two boxes, seat block and backrest block, scaled by the same s so they match the
            // scaled mesh.
            p.Collide(new Vector3(0f, 0.24f, 0.04f) * s, new Vector3(2f, 0.48f, 0.94f) * s, 0f);
            p.Collide(new Vector3(0f, 0.66f, -0.38f) * s, new Vector3(2f, 0.50f, 0.26f) * s, 0f);
            return p;
        }

        public static FurniturePiece OldCouch(TileBuildContext ctx)
        {
            // Only the L0D biome tries the imported model; elsewhere, or when the mesh is missing,
            // the couch below is built from parts.
            if (ctx.Biome.Id == "L0D") { var model = OldCouchModel(ctx); if (model != null) return model; }
            var p = new FurniturePiece("old_couch");
            // One fabric is picked for the whole couch, so seat, arms, backrest and cushions all
            // match.
            string fab = ctx.Pick(Fabrics);
            float w = ctx.Range(1.9f, 2.2f);
            // low wooden frame
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    p.Lathe(WoodDark,
                        new Vector3(sx * (w / 2f - 0.11f), 0f, sz * (0.84f / 2f - 0.09f)),
                        new[] { new Vector2(0.025f, 0f), new Vector2(0.033f, 0.025f),
                                new Vector2(0.034f, 0.05f), new Vector2(0.028f, 0.07f) }, 10);
            // seat
            p.Soft(fab, new Vector3(0f, 0.22f, 0f), new Vector3(w - 0.30f, 0.30f, 0.84f), 0.03f);
            // arms
            foreach (float sx in new[] { -1f, 1f })
            {
                // Arm centers sit 0.10 m inside each end of the width and are nudged another 5 mm
                // outward.
                float ax = sx * (w / 2f - 0.10f);
                p.SoftBox(fab, new Vector3(ax + sx * 0.005f, 0.375f, -0.02f), new Vector3(0.21f, 0.61f, 0.84f), 0.10f);
            }
            // backrest
            p.Soft(fab, new Vector3(0f, 0.48f, -0.34f), new Vector3(w - 0.38f, 0.66f, 0.20f), 0.05f);
            // The doily's 0.695 height puts it just above the arm top, which is 0.375 + 0.61 / 2 =
            // 0.68.
            if (ctx.Chance(0.6f)) // doilies / towels on the arm
            {
                // The doily goes on one arm, left or right by a coin flip, at that arm's center.
                float sx = (ctx.Chance(0.5f) ? -1f : 1f) * (w / 2f - 0.10f);
                p.Top(Foam, new Vector3(sx, 0.695f, ctx.Range(-0.1f, 0.2f)), new Vector3(0.12f, 0.012f, ctx.Range(0.12f, 0.25f)),
                      0.004f, Quaternion.Euler(0f, ctx.Range(-20f, 20f), 0f));
            }
            // cushions across the seat, one of them sometimes knocked onto the floor
            float inner = w - 0.4f - 0.04f;
            // Three equal cushions fill the width left after 0.2 m for each arm and 0.04 m of
            // gaps.
            float cw = inner / 3f;
            // With 30% chance one cushion index from RangeInt(0, 3) is knocked off; -1 matches no
            // index, so then all three stay on the seat.
            int rumple = ctx.Chance(0.3f) ? ctx.RangeInt(0, 3) : -1;
            for (int i = 0; i < 3; i++)
            {
                // Centers step by one cushion plus a 0.01 m gap. For w = 2.0: cw = 0.52, giving
                // centers -0.53, 0 and 0.53, even about the middle.
                float cx = -w / 2f + 0.2f + 0.01f + cw / 2f + i * (cw + 0.01f);
                if (i == rumple)
                {
                    // The knocked cushion lies near the floor at y 0.09 and z 0.89, in front of
                    // the seat's front edge at z 0.42, tilted and turned at random.
                    p.Soft(fab, new Vector3(cx + ctx.Range(-0.2f, 0.2f), 0.09f, 0.89f),
                           new Vector3(cw, 0.14f, 0.62f), 0.045f,
                           Quaternion.Euler(ctx.Range(-8f, 8f), ctx.Range(-40f, 40f), ctx.Range(-12f, 12f)));
                }
                else
                {
                    // dip lowers the cushion's center and thins it by the same amount, so it reads
                    // as sagging.
                    float dip = ctx.Range(0f, 0.035f);
                    // Cushion depth sits at z 0.08 plus jitter, forward of the backrest.
                    p.Soft(fab, new Vector3(cx + ctx.Range(-0.03f, 0.03f), 0.44f - dip, -0.17f + 0.25f + ctx.Range(-0.02f, 0.06f)),
                           new Vector3(cw, 0.14f - dip, 0.62f), 0.045f,
                           Quaternion.Euler(ctx.Range(-5f, 5f), ctx.Range(-6f, 6f), ctx.Range(-5f, 5f)));
                    // The stain sits on the cushion top, 0.5 less the same dip, so it follows the
                    // sag.
                    if (ctx.Chance(0.5f))
                        p.Top(Stain, new Vector3(cx + ctx.Range(-0.1f, 0.1f), 0.5f + 0.012f - dip, 0.1f + ctx.Range(-0.1f, 0.15f)),
                              new Vector3(ctx.Range(0.12f, 0.30f), 0.006f, ctx.Range(0.1f, 0.22f)), 0.003f,
                              Quaternion.Euler(0f, ctx.Range(0f, 90f), 0f));
                }
                // throw pillow, sometimes fallen off
                bool off = ctx.Chance(0.2f);
                // A pillow that has fallen sits lower, at y 0.58, and is tipped -60° forward; one
                // that stays leans back 8° to 25° against the backrest.
                p.Soft(fab, off ? new Vector3(cx, 0.58f, 0.0f) : new Vector3(cx + ctx.Range(-0.02f, 0.02f), 0.7f, -0.20f),
                       new Vector3(cw, 0.38f, 0.16f), 0.05f,
                       off ? Quaternion.Euler(-60f, ctx.Range(-10f, 10f), 0f)
                           : Quaternion.Euler(ctx.Range(-25f, -8f), ctx.Range(-6f, 6f), ctx.Range(-4f, 4f)));
            }
            // One box spans the full width and depth up to 0.84 m; a knocked-off cushion in front
            // falls outside it.
            p.Collide(new Vector3(0f, 0.42f, 0f), new Vector3(w, 0.84f, 0.88f));
            // The scrap spot is on the seat, slightly forward of center.
            p.AddSpot(new Vector3(0f, 0.52f, 0.1f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// A fixed-size bedside table: plank top, four legs, side and back panels, a drawer that is
        /// sometimes open, and sometimes a book on top.
        /// </summary>
        public static FurniturePiece Nightstand(TileBuildContext ctx)
        {
            // Plank centers are z -0.147, 0 and 0.147, each plank 4 mm narrower than a third of
            // 0.44 m so thin gaps show between them.
            var p = new FurniturePiece("nightstand");
            // tabletop made of three planks
            for (int i = 0; i < 3; i++)
                p.Top(Wood, new Vector3(0f, 0.608f, -0.22f + (i + 0.5f) * 0.44f / 3f),
                      new Vector3(0.60f, 0.024f, 0.44f / 3f - 0.004f), 0.004f);
            // legs
            foreach (float lx in new[] { -0.26f, 0.26f })
                foreach (float lz in new[] { -0.19f, 0.19f })
                    p.Top(WoodDark, new Vector3(lx, 0.596f / 2f, lz), new Vector3(0.04f, 0.596f, 0.04f), 0.004f);
            // back and sides panels
            p.Top(WoodDark, new Vector3(0f, 0.51f, -0.20f), new Vector3(0.48f, 0.17f, 0.012f), 0.008f);
            // Side panels at x ±0.27 span the drawer height around y 0.51.
            foreach (float sx in new[] { -0.27f, 0.27f })
                p.Top(WoodDark, new Vector3(sx, 0.51f, 0f), new Vector3(0.012f, 0.17f, 0.34f), 0.008f);
            // drawer carcass
            p.Top(WoodDark, new Vector3(0f, 0.42f, 0f), new Vector3(0.48f, 0.012f, 0.34f), 0.008f);   // bottom inside
            // The base board at 0.14 is a lower shelf between the legs.
            p.Top(Wood, new Vector3(0f, 0.14f, 0f), new Vector3(0.48f, 0.018f, 0.34f), 0.003f);       // base board
            // drawer: sometimes slightly open
            float open = ctx.Chance(0.25f) ? ctx.Range(0.12f, 0.25f) : 0f;
            // Opening the drawer moves its front, knob and box forward by 0.12 to 0.25 m.
            float zFront = 0.205f + open;                // 0.205 is the default front of the drawer
            p.Top(Wood, new Vector3(0f, 0.51f, zFront), new Vector3(0.47f, 0.15f, 0.02f), 0.004f);
            // The knob sits 1 cm in front of the drawer front.
            Kit.Knob(p, "furn_metal", new Vector3(0f, 0.51f, zFront + 0.01f), 0.016f, 0.028f);
            // The drawer box is only drawn when open; a closed drawer shows just its front.
            if (open > 0f)   // the drawer box poking out
            {
                // Box bottom and sides are centered half their 0.34 m depth behind the front, so
                // the box trails back into the carcass.
                p.Top(Wood, new Vector3(0f, 0.44f, zFront - 0.34f / 2f), new Vector3(0.45f, 0.01f, 0.34f), 0.008f);
                foreach (float sx in new[] { -0.22f, 0.22f })
                    p.Top(Wood, new Vector3(sx, 0.49f, zFront - 0.34f / 2f), new Vector3(0.01f, 0.1f, 0.34f), 0.008f);
            }
            // The book's y of 0.64 puts its 0.035 m thickness just above the 0.62 tabletop
            // surface.
            if (ctx.Chance(0.35f)) // a book on the nightstand
                p.Top(ctx.Pick(Covers), new Vector3(ctx.Range(-0.1f, 0.1f), 0.64f, ctx.Range(-0.05f, 0.05f)),
                      new Vector3(0.17f, 0.035f, 0.24f), 0.004f,
                      Quaternion.Euler(0f, ctx.Range(-40f, 40f), 0f));
            // The collider is the closed footprint, so an open drawer reaches past it.
            p.Collide(new Vector3(0f, 0.31f, 0f), new Vector3(0.60f, 0.62f, 0.44f));
            p.AddSpot(new Vector3(0f, 0.62f, 0f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// A chest of drawers of random width, split into a drawer column and a shelf column behind
        /// a hinged door.
        /// </summary>
        public static FurniturePiece Dresser(TileBuildContext ctx)
        {
            var p = new FurniturePiece("dresser");
            float w = ctx.Range(1.40f, 1.70f);
            // Most sizes below come from half and depth, so changing w rescales the whole carcass.
            float half = w / 2f, depth = 0.48f;
            // top: bevelled slab
            p.Top(WoodDark, new Vector3(0f, 0.845f, 0.01f), new Vector3(w + 0.04f, 0.03f, depth + 0.03f), 0.006f);
            // A second, slightly smaller slab under the top gives the stepped edge.
            p.Top(WoodDark, new Vector3(0f, 0.824f, 0.01f), new Vector3(w + 0.02f, 0.012f, depth + 0.02f), 0.003f);
            // base and carcass sides
            p.Top(WoodDark, new Vector3(0f, 0.08f / 2f, 0f), new Vector3(w - 0.04f, 0.08f, depth - 0.04f), 0.008f);
            // Side panels sit 1 cm in from each end, above the 0.08 m base.
            foreach (float sx in new[] { -half + 0.01f, half - 0.01f })
                p.Top(Wood, new Vector3(sx, 0.75f / 2f + 0.08f, 0f), new Vector3(0.02f, 0.75f, depth), 0.008f);
            // back panel
            p.Top(Wood, new Vector3(0f, 0.08f + 0.75f / 2f, -depth / 2f + 0.006f), new Vector3(w - 0.04f, 0.75f, 0.012f), 0.008f);
            // bottom board
            p.Top(Wood, new Vector3(0f, 0.086f, 0f), new Vector3(w - 0.04f, 0.012f, depth - 0.02f), 0.008f);
            // one vertical divider splits the case into two columns
            float split = -half + 0.02f + (w - 0.04f) * 0.62f;
            p.Top(Wood, new Vector3(split, 0.08f + 0.75f / 2f, 0f), new Vector3(0.018f, 0.75f, depth - 0.02f), 0.008f);
            float innerH = 0.75f;
            // Adds one drawer at a given center and size. Each call makes its own open draw, so
            // drawers open independently.
            void Drawer(float cx, float cy, float gw, float gh)
            {
                float open = ctx.Chance(0.35f) ? ctx.Range(0.15f, 0.32f) : 0f;
                // The closed front sits 5 mm inside the front face, and opening moves it out by
                // 0.15 to 0.32 m.
                float z = depth / 2f - 0.005f + open;
                p.Top(Wood, new Vector3(cx, cy, z), new Vector3(gw, gh - 0.012f, 0.022f), 0.004f);
                // The handle is capped at 0.14 m and at 40% of the drawer width, and sits 15% of
                // the drawer height above center.
                Kit.BarHandle(p, "furn_metal", new Vector3(cx, cy + gh * 0.15f, z + 0.011f), Mathf.Min(0.14f, gw * 0.4f), false);
                if (open > 0f)
                {
                    // An open drawer gets a 0.4 m deep box: a bottom, two sides 5 cm shorter than
                    // the front, and a back at full depth.
                    float d = 0.4f;
                    float sides = gh - 0.05f;
                    p.Top(Wood, new Vector3(cx, cy - gh / 2f + 0.02f, z - d / 2f), new Vector3(gw - 0.03f, 0.01f, d), 0.008f);
                    foreach (float sx in new[] { -1f, 1f })
                        p.Top(Wood, new Vector3(cx + sx * (gw / 2f - 0.02f), cy - gh / 2f + 0.02f + sides / 2f, z - d / 2f), new Vector3(0.01f, sides, d), 0.008f);
                    p.Top(Wood, new Vector3(cx, cy - gh / 2f + 0.02f + sides / 2f, z - d), new Vector3(gw - 0.03f, sides, 0.01f), 0.008f);
                }
            }
            // left column: two small drawers on top, two wide ones below
            float left = -half + 0.02f, cell = (split - left) / 2f;
            // Row centers at 82%, 50% and 18% of innerH are 0.24 m apart, and each drawer is 0.225
            // m tall, so the rows don't overlap.
            Drawer(left + cell * 0.5f, 0.08f + innerH * 0.82f, cell - 0.012f, innerH * 0.3f);
            Drawer(left + cell * 1.5f, 0.08f + innerH * 0.82f, cell - 0.012f, innerH * 0.3f);
            Drawer(left + cell, 0.08f + innerH * 0.5f, cell * 2f - 0.012f, innerH * 0.3f);
            Drawer(left + cell, 0.08f + innerH * 0.18f, cell * 2f - 0.012f, innerH * 0.3f);
            // right column: a shelf halfway up
            float slotX = split + 0.01f, slotX2 = half - 0.02f, slotW = slotX2 - slotX;
            p.Top(Wood, new Vector3((slotX + slotX2) / 2f, 0.08f + innerH * 0.5f, 0f), new Vector3(slotW, 0.012f, depth - 0.04f), 0.008f);
            // The book stands upright on the shelf, its 0.23 m height centered 0.12 above it,
            // leaning up to 25° sideways.
            if (ctx.Chance(0.4f))
                p.Top(ctx.Pick(Covers), new Vector3((slotX + slotX2) / 2f, 0.08f + innerH * 0.5f + 0.12f, 0f),
                      new Vector3(0.04f, 0.23f, 0.17f), 0.003f, Quaternion.Euler(0f, 0f, ctx.Range(-25f, 25f)));
            // linen press: one tall hinged door over the right column
            bool doorOpen = ctx.Chance(0.55f);
            // An open door swings 50° to 110° about the vertical.
            float angle = doorOpen ? ctx.Range(50f, 110f) : 0f;
            var hingeRot = Quaternion.Euler(0f, angle, 0f);
            // The hinge is at the column's outer right edge on the front face, halfway up.
            var hingePos = new Vector3(slotX2, 0.08f + innerH / 2f, depth / 2f);
            // The center is offset half the door width along the door's own x. At angle 0 it lands
            // on the column center, and turning hingeRot swings the door about the hinge.
            var doorCenter = hingePos + hingeRot * new Vector3(-slotW / 2f, 0f, 0.011f);
            p.Top(Wood, doorCenter, new Vector3(slotW - 0.01f, innerH - 0.02f, 0.012f), 0.003f, hingeRot);
            // Stiles, rails and the recessed panel all take their offsets through hingeRot, so
            // they move with the door.
            foreach (float sx in new[] { -1f, 1f })
                p.Top(Wood, doorCenter + hingeRot * new Vector3(sx * (slotW - 0.07f) / 2f, 0f, 0.008f), new Vector3(0.05f, innerH - 0.02f, 0.01f), 0.003f, hingeRot);
            foreach (float sy in new[] { -1f, 1f })
                p.Top(Wood, doorCenter + hingeRot * new Vector3(0f, sy * (innerH - 0.07f) / 2f, 0.008f), new Vector3(slotW - 0.11f, 0.05f, 0.01f), 0.003f, hingeRot);
            p.Top(WoodDark, doorCenter + hingeRot * new Vector3(0f, 0f, 0.006f), new Vector3(slotW - 0.12f, innerH - 0.13f, 0.006f), 0.004f, hingeRot);
            // The lock goes 6 cm from the door's free edge, on its outer face.
            var lock_ = hingePos + hingeRot * new Vector3(-slotW + 0.06f, 0f, 0.022f);
            // Up is left unrotated because hingeRot turns only about the vertical axis.
            var lockForward = hingeRot * Vector3.forward;
            // A vertical bar 2 cm in front of the lock, from 0.04 to 0.16 above it, held by two
            // short standoff rods.
            p.Rod("furn_metal", lock_ + lockForward * 0.02f + Vector3.up * 0.04f, lock_ + lockForward * 0.02f + Vector3.up * 0.16f, 0.006f, 8, true);
            p.Rod("furn_metal", lock_ + Vector3.up * 0.04f, lock_ + lockForward * 0.02f + Vector3.up * 0.04f, 0.005f, 8, false);
            p.Rod("furn_metal", lock_ + Vector3.up * 0.16f, lock_ + lockForward * 0.02f + Vector3.up * 0.16f, 0.005f, 8, false);
            // The collider is the closed carcass with its top overhang; an open door or drawer
            // reaches outside it.
            p.Collide(new Vector3(0f, 0.43f, 0f), new Vector3(w + 0.04f, 0.86f, depth + 0.03f));
            // The scrap spot lands at a random x within 60% of the half-width, on top.
            p.AddSpot(new Vector3(ctx.Range(-half * 0.6f, half * 0.6f), 0.86f, 0f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Scatters three or more books over about 1.1 × 0.9 m of floor. The result has no collider
        /// or spot.
        /// </summary>
        public static FurniturePiece Books(TileBuildContext ctx)
        {
            var p = new FurniturePiece("books");
            int count = ctx.RangeInt(3, 8);
            for (int i = 0; i < count; i++)
            {
                float w = ctx.Range(0.15f, 0.22f), h = ctx.Range(0.21f, 0.29f), th = ctx.Range(0.025f, 0.05f);
                var pos = new Vector3(ctx.Range(-0.55f, 0.55f), 0f, ctx.Range(-0.45f, 0.45f));
                float y = ctx.Range(0f, 360f);
                // Only the first book can be open, so at most one per pile.
                if (i == 0 && ctx.Chance(0.3f)) // an open one: both halves of the cover with pages on top
                {
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Each cover half is tilted 6° about its spine and centered half a width
                        // to its side.
                        var rot = Quaternion.Euler(0f, y, side * 6f);
                        p.Top(ctx.Pick(Covers), pos + rot * new Vector3(side * w / 2f, 0.004f, 0f),
                              new Vector3(w, 0.006f, h), 0.008f, rot);
                        p.Top("furn_paper", pos + rot * new Vector3(side * w / 2f, 0.014f, 0f),
                              new Vector3(w - 0.01f, 0.014f, h - 0.012f), 0.008f, rot);
                    }
                }
                else
                {
                    // Each later book is raised 1 mm more, so books that overlap don't share a
                    // surface.
                    p.Top(ctx.Pick(Covers), pos + Vector3.up * (th / 2f + 0.001f * i), new Vector3(w, th, h),
                          0.004f, Quaternion.Euler(0f, y, 0f));
                    // A thin paper strip just inside one long edge shows the page block.
                    p.Top("furn_paper", pos + Vector3.up * (th / 2f + 0.001f * i)
                                        + Quaternion.Euler(0f, y, 0f) * new Vector3(w / 2f - 0.002f, 0f, 0f),
                          new Vector3(0.006f, th - 0.008f, h - 0.016f), 0.008f, Quaternion.Euler(0f, y, 0f));
                }
            }
            return p;
        }

        /// <summary>
        /// A leather suitcase with strap, buckles, metal corners and handle. When open is drawn it
        /// stands on end instead of lying flat.
        /// </summary>
        public static FurniturePiece Suitcase(TileBuildContext ctx)
        {
            var p = new FurniturePiece("suitcase");
            float w = ctx.Range(0.6f, 0.75f), h = ctx.Range(0.18f, 0.24f), d = ctx.Range(0.4f, 0.48f);
            bool open = ctx.Chance(0.35f);
            // Euler(-90, 0, 0) turns local +z to world up. A standing case is then d tall, which
            // is why center uses d / 2.
            Quaternion rot = open ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
            Vector3 center = open ? new Vector3(0f, d / 2f, 0f) : new Vector3(0f, h / 2f, 0f);

            // Places a part from the case's local frame into the same center and rotation as the
            // body.
            void Part(string key, Vector3 at, Vector3 size, float bevel)
                => p.Top(key, center + rot * at, size, bevel, rot);

            Part(Leather, Vector3.zero, new Vector3(w, h, d), 0.025f);
            // The strap and buckles are 6 mm larger than the body so they stand out of its
            // surface.
            Part(Strap, Vector3.zero, new Vector3(w + 0.006f, 0.02f, d + 0.006f), 0.004f);   // the raised strap across the lid
            foreach (float sx in new[] { -w * 0.28f, w * 0.28f }) // two buckles
                Part(Strap, new Vector3(sx, 0f, 0f), new Vector3(0.05f, h + 0.006f, d + 0.006f), 0.004f);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Part("furn_metal", new Vector3(sx * (w / 2f - 0.02f), 0f, sz * (d / 2f - 0.02f)),
                         new Vector3(0.05f, h + 0.008f, 0.05f), 0.01f);
            // carrying handle: a grip on two short posts
            var hingePos = center + rot * new Vector3(-0.08f, 0f, d / 2f + 0.01f);
            var hingePosBumped = center + rot * new Vector3(0.08f, 0f, d / 2f + 0.01f);
            p.Rod(Strap, hingePos + rot * new Vector3(0f, 0f, 0.035f), hingePosBumped + rot * new Vector3(0f, 0f, 0.035f), 0.014f);
            foreach (var corner in new[] { hingePos, hingePosBumped })
                p.Rod(Strap, corner, corner + rot * new Vector3(0f, 0f, 0.035f), 0.010f);
            // Bounds-based collision follows the geometry in either pose.
            p.CollideBounds();
            return p;
        }

        /// <summary>
        /// A wooden chair with splayed legs and a slatted back, either standing with a small turn
        /// or fallen over.
        /// </summary>
        public static FurniturePiece OldChair(TileBuildContext ctx)
        {
            bool fallen = ctx.Chance(0.3f);
            var p = new FurniturePiece(fallen ? "old_chair_fallen" : "old_chair");
            // A fallen chair is tipped about 82° or -88° about x, so it lies on its front or back,
            // then turned to a random heading.
            var rot = fallen
                ? Quaternion.Euler(ctx.Chance(0.5f) ? 82f : -88f, ctx.Range(0f, 360f), ctx.Range(-8f, 8f))
                : Quaternion.Euler(0f, ctx.Range(-15f, 15f), 0f);
            // lift raises a fallen chair by 0.24 m so the rotated parts rest near the floor
            // instead of through it.
            var lift = fallen ? new Vector3(0f, 0.24f, 0f) : Vector3.zero;
            string wood = ctx.Chance(0.5f) ? Wood : WoodDark;

            // Rods, the seat and the headrail all take rot and lift, so the whole chair turns as
            // one.
            void Rod(Vector3 a, Vector3 b, float r) => p.Rod(wood, lift + rot * a, lift + rot * b, r);

            // seat board and four legs
            p.Top(wood, lift + rot * new Vector3(0f, 0.45f, 0f), new Vector3(0.42f, 0.03f, 0.42f), 0.008f, rot);
            // Feet are 8% farther out than the tops of the legs, which gives the splay.
            foreach (float sx in new[] { -0.18f, 0.18f })
                foreach (float sz in new[] { -0.18f, 0.18f })
                    Rod(new Vector3(sx * 1.08f, 0f, sz * 1.08f), new Vector3(sx, 0.45f - 0.015f, sz), 0.017f);
            // rails between the legs
            Rod(new Vector3(-0.18f, 0.16f, 0.18f), new Vector3(0.18f, 0.16f, 0.18f), 0.010f);
            Rod(new Vector3(-0.18f, 0.45f - 0.25f, -0.18f), new Vector3(0.18f, 0.45f - 0.25f, -0.18f), 0.010f);
            Rod(new Vector3(-0.18f, 0.13f, -0.18f), new Vector3(-0.18f, 0.13f, 0.18f), 0.010f);
            Rod(new Vector3(0.18f, 0.13f, -0.18f), new Vector3(0.18f, 0.13f, 0.18f), 0.010f);
            // back posts that kick back at the top
            foreach (float sx in new[] { -0.18f, 0.18f })
                Rod(new Vector3(sx, 0.45f, -0.18f), new Vector3(sx * 0.95f, 0.98f, -0.18f - 0.05f), 0.016f);
            // headrail, tipped back a little
            p.Top(wood, lift + rot * new Vector3(0f, 0.95f, -0.225f), new Vector3(0.38f, 0.07f, 0.025f), 0.006f,
                  rot * Quaternion.Euler(-6f, 0f, 0f));
            // vertical slats
            for (int i = 0; i < 4; i++)
            {
                // Slat x values step by 0.084: -0.126, -0.042, 0.042, 0.126, even about the
                // middle. Each top moves 5% inward.
                float x = -0.126f + i * 0.18f * 1.4f / 3f;
                Rod(new Vector3(x, 0.45f + 0.015f, -0.18f), new Vector3(x * 0.95f, 0.91f, -0.22f), 0.007f);
            }
            // A fallen chair gets bounds collision, because the box colliders take only a yaw
            // angle.
            if (fallen) p.CollideBounds();
            else
            {
                // Standing colliders pass only the yaw. The seat box is centered and the backrest
                // box's position is turned by rot.
                p.Collide(new Vector3(0f, 0.45f / 2f, 0f), new Vector3(0.42f, 0.45f, 0.42f), rot.eulerAngles.y);
                p.Collide(rot * new Vector3(0f, 0.72f, -0.20f), new Vector3(0.42f, 0.5f, 0.06f), rot.eulerAngles.y);
            }
            return p;
        }

        // Cast-iron radiator on two feet, with a pipe and valve at one end.
        public static FurniturePiece OldRadiator(TileBuildContext ctx)
        {
            // A cast-iron radiator of 10 or more sections, each 0.062 m long, rusted, with a pipe
            // and valve at one end.
            var p = new FurniturePiece("old_radiator");
            int wings = ctx.RangeInt(10, 17);
            // Length follows section count, for example 12 sections give 0.744 m.
            float len = wings * 0.062f;
            for (int i = 0; i < wings; i++)
            {
                // Section centers are spaced 0.062 apart and centered on x = 0.
                float lx = -len / 2f + (i + 0.5f) * 0.062f;
                // Each section has two columns at z ±0.05, a thin web between them, and a knuckle
                // at each header height.
                foreach (float lz in new[] { -0.05f, 0.05f })
                    p.Rod(Rust, new Vector3(lx, 0.11f, lz), new Vector3(lx, 0.67f, lz), 0.021f);
                p.Top(Rust, new Vector3(lx, 0.11f + (0.67f - 0.11f) / 2f, 0f), new Vector3(0.012f, 0.67f - 0.15f, 0.10f), 0.004f);
                foreach (float ty in new[] { 0.11f, 0.67f })
                    p.Top(Rust, new Vector3(lx, ty, 0f), new Vector3(0.052f, 0.060f, 0.14f), 0.022f);
            }
            // Header rods at 0.11 and 0.67 run the full length through every section.
            foreach (float ty in new[] { 0.11f, 0.67f })
                p.Rod(Rust, new Vector3(-len / 2f, ty, 0f), new Vector3(len / 2f, ty, 0f), 0.025f, 10);
            // Despite its name, fy is an x position: the feet go 6 cm in from each end.
            foreach (float fy in new[] { -len / 2f + 0.06f, len / 2f - 0.06f })
                p.Top(Rust, new Vector3(fy, 0.03f, 0f), new Vector3(0.05f, 0.06f, 0.18f), 0.008f);
            // The supply pipe rises from the floor 6 cm past the right end, then bends back into
            // the radiator at 0.16 m.
            float cx = len / 2f + 0.06f;
            p.Rod(Rust, new Vector3(cx, 0f, 0.02f), new Vector3(cx, 0.16f, 0.02f), 0.018f);
            p.Rod(Rust, new Vector3(cx, 0.16f, 0.02f), new Vector3(len / 2f - 0.01f, 0.16f, 0.02f), 0.018f);
            // The valve body sits on the riser at 0.08 m, with its handle rod angled out toward
            // +z.
            p.Cylinder(Rust, new Vector3(cx, 0.08f, 0.02f), 0.032f, 0.05f, 10, true, true);
            p.Rod("furn_metal", new Vector3(cx, 0.13f, 0.02f), new Vector3(cx, 0.18f, 0.06f), 0.008f);
            // The collider spans 0 to 0.72 m high and extends 0.07 m past each end to take in most
            // of the side pipe.
            p.Collide(new Vector3(0f, 0.36f, 0f), new Vector3(len + 0.14f, 0.67f + 0.05f, 0.18f));
            return p;
        }

        /// <summary>
        /// Static initializers run before any static method, so these arrays are filled before
        /// RegisterMaterials loops over them, even though they are declared last. Their lengths
        /// must match fabricTint and coverTint.
        /// </summary>
        private static readonly string[] Fabrics = { "old_fabric_olive", "old_fabric_rust", "old_fabric_mustard", "old_fabric_blue" };
        private static readonly string[] Covers = { "old_book_red", "old_book_blue", "old_book_green", "old_book_tan", "old_book_brown" };
    }
}
