using System;
using Unity.AI.Navigation;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        #region Props
        private static FurniturePiece Mower(float roll = 0f, float pitch = 0f)
        {
            // A push mower at an angle. A single prop rolls with (roll) or pitches with (pitch) the
            // floor, or stands faithful when both are zero; the detailed level-0 model rolls/pitches
            // as one assembly, while the primitive fallback uses the original part offsets.
            var model = ModelLibrary.Mesh("mower.mesh");
            // When the mesh loads, roll and pitch tilt the whole placed model; the primitive
            // fallback below ignores both.
            if (model != null)
            {
                var placed = new FurniturePiece("mower");
                placed.Model("ent_mower", model, Matrix4x4.Rotate(Quaternion.Euler(pitch, 0f, roll))
                    * Matrix4x4.TRS(new Vector3(0f, 0.425f, 0.58f), Quaternion.Euler(0f, 180f, 0f)
                    * Quaternion.Euler(90f, 0f, 0f), Vector3.one));
                // The collider is the same for any roll or pitch; it does not tilt with the model.
                placed.Collide(new Vector3(0f, 0.2f, CurbH), new Vector3(0.52f, Tread, 0.8f));
                return placed;
            }
            var piece = new FurniturePiece("mower");
            piece.BevelBox("ent_orange", new Vector3(0f, 0.2f, 0f), new Vector3(0.5f, 0.12f, 0.55f), SlabD);
            piece.BevelBox(MetalKey, new Vector3(0f, 0.33f, 0.04f), new Vector3(RiseH, 0.18f, RiseH), 0.04f); // engine
            // Level-0 push-mower handle: duct-taped tubing bent into a T, NOT a flying crossbar.
            piece.Cylinder("furn_plastic", new Vector3(0f, 0.42f, 0.04f), 0.08f, 0.04f, 10, true);
            foreach (float sx in new[] { -0.27f, 0.27f })
            {
                foreach (float sz in new[] { -0.22f, RiseH })
                {
                    // Each wheel is a short 0.06 m rod pushed outward by the sign of its x, so
                    // left and right wheels mirror each other.
                    piece.Rod("furn_rubber", new Vector3(sx - 0.03f * Mathf.Sign(sx), 0.09f, sz),
                        new Vector3(sx + 0.03f * Mathf.Sign(sx), 0.09f, sz), 0.09f, 12, true);
                }
            }
            foreach (float sx in new[] { -0.21f, 0.21f })
            {
                // The handle rails splay 10% wider at the grip than at the deck.
                piece.Rod(MetalKey, new Vector3(sx, RiseH, -0.25f), new Vector3(sx * 1.1f, 0.95f, -0.75f), 0.012f, 6, true);
            }
            piece.Rod(MetalKey, new Vector3(-0.23f, 0.95f, -0.75f), new Vector3(0.23f, 0.95f, -0.75f), 0.014f, 6, true);
            piece.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(0.62f, 0.5f, 0.6f)); // tall walkable block: body + tubing bump
            return piece;
        }

        // A cast-off running shoe lying on its side.
        private static FurniturePiece Shoe()
        {
            var piece = new FurniturePiece("shoe");
            piece.Blob("furn_cloth_red", new Vector3(0f, 0.04f, 0f), new Vector3(0.05f, 0.04f, 0.14f), 77, 0.05f);
            piece.Box("furn_rubber", new Vector3(0f, 0.008f, 0f), new Vector3(0.09f, 0.016f, 0.27f));
            // RestOnFloor runs after every part is added, so the drop is measured from the
            // finished piece.
            piece.RestOnFloor();
            return piece;
        }

        // A crumpled baseball cap.
        private static FurniturePiece Cap()
        {
            var piece = new FurniturePiece("cap");
            piece.Blob("furn_cloth_denim", new Vector3(0f, 0.05f, 0f), new Vector3(0.100f, 0.060f, 0.110f), 91, 0.03f);
            piece.Box("furn_cloth_denim", new Vector3(0f, 0.01f, 0.13f), new Vector3(0.16f, 0.012f, 0.09f), Quaternion.Euler(-8f, 0f, 0f));
            piece.RestOnFloor();
            return piece;
        }
        #endregion

        #region Quad and Wall Helpers
        private static void VQuad(MeshBuilder mb, Vector3 p0, Vector3 p1, float y0, float y1, Vector3 n)
        {
            // Span is measured in the XZ plane only, so p0.y and p1.y never affect the texture
            // width.
            float span = Vector3.Distance(new Vector3(p0.x, 0f, p0.z), new Vector3(p1.x, 0f, p1.z));
            var a = new Vector3(p0.x, y0, p0.z);
            var b = new Vector3(p0.x, y1, p0.z);
            var c = new Vector3(p1.x, y1, p1.z);
            var d = new Vector3(p1.x, y0, p1.z);
            // UVs map one texture repeat per 2 m on both axes, keyed to world height and
            // horizontal span, so adjacent wall quads line up; a 3 m wide quad from 0 to 2.5 m
            // runs u 0..1.5, v 0..1.25.
            mb.Quad(a, b, c, d, n,
                new Vector2(0f, y0 / 2f), new Vector2(0f, y1 / 2f),
                new Vector2(span / 2f, y1 / 2f), new Vector2(span / 2f, y0 / 2f));
        }

        // An open box frame (theater screen, rigging) in the casing material: four side bars plus a
        // top bar, optionally a bottom bar. (x0,y0)-(x1,y1) is the inner rectangle at depth zf.
        private static void Frame(
            MeshBuilder mb, float x0, float x1, float y0, float y1,
            float zf, float w, bool bottom = true)
        {
            // Each side bar is w wide and y1 - y0 + w tall, centred on the inner rectangle, and
            // sits 0.05 m deep just in front of zf.
            mb.SolidBox(new Vector3(x0 - w / 2f, (y0 + y1) / 2f, zf - 0.025f), new Vector3(w, y1 - y0 + w, 0.05f));
            mb.SolidBox(new Vector3(x1 + w / 2f, (y0 + y1) / 2f, zf - 0.025f), new Vector3(w, y1 - y0 + w, 0.05f));
            // The top bar spans x1 - x0 + 2w so it covers the tops of both side bars.
            mb.SolidBox(new Vector3((x0 + x1) / 2f, y1 + w / 2f, zf - 0.025f), new Vector3(x1 - x0 + 2f * w, w, 0.05f));
            if (bottom)
            {
                mb.SolidBox(new Vector3((x0 + x1) / 2f, y0 - w / 2f, zf - 0.025f), new Vector3(x1 - x0 + 2f * w, w, 0.05f));
            }
        }

        // A flight slab of thickness `t`: top surface over the run (z0..z1), soffit underneath,
        // plus the back edge and one side edge.
        private static void Slab(MeshBuilder mb, Vector3 e, Vector3 r, float z0, float z1, Vector3 up, float t)
        {
            var a = new Vector3(e.x, e.y, z0);
            var b = new Vector3(e.x, e.y, z1);
            var c = new Vector3(r.x, r.y, z0);
            var d = new Vector3(r.x, r.y, z1);
            float span = Vector3.Distance(e, r);
            float width = z1 - z0;
            // The top surface uses BrickUv tiling over span and width, while the soffit and edges
            // below use a single 0..1 UV square regardless of size.
            mb.Quad(a, c, d, b, up, Vector2.zero, new Vector2(span / BrickUv, 0f),
                new Vector2(span / BrickUv, width / BrickUv), new Vector2(0f, width / BrickUv));
            var dn = -up * t;
            mb.Quad(a + dn, c + dn, d + dn, b + dn, -up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            mb.Quad(a, c, c + dn, a + dn, Vector3.back, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            // The side edge faces outward along the sign of e.x, so only the edge on e's side of
            // the flight gets a face.
            mb.Quad(a, b, b + dn, a + dn, new Vector3(Mathf.Sign(e.x), 0f, 0f),
                Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }

        private static void SafeFloorCollider(TileBuildContext ctx, Vector3 c, Vector3 s)
        {
            // The collider is tagged with the biome's floor tag so it is treated like floor rather
            // than plain geometry.
            TileFactory.SafeTag(ctx.Collider(c, s).gameObject, ctx.Biome.FloorTag);
        }
        #endregion

        #region Wall Decoration and Hall Niches
        // Hall side-wall nook: a recess with a sill, 1-2 shelves and ceiling fluorescents. The
        // wall around it is built from blocks (sill wall, jambs, header) with trim around the
        // window, so it reads as a deliberate built feature and not a hole someone forgot to
        // wall over.
        private static void HallNiches(TileBuildContext ctx, WallPlan plan)
        {
            // Strictly halls (Length >= 14, Width ~4): this is an office-hallway feature, NOT a
            // generic wall void — level-0 open plans (lobbies, office floors, sample tiles) keep
            // their walls uncut. `hall` tag = the authored corridor markers (shaft stacks are 3.8 m
            // wide too).
            if (!ctx.Spec.Tags.Contains("hall") || Mathf.Max(ctx.Spec.W, ctx.Spec.D) < 14f || !ctx.Chance(0.75f))
            {
                return;
            }
            int wanted = ctx.Chance(0.5f) ? 2 : 1; // headroom for windmill slivers (often refused)
            // Tries are capped at 12 independently of placed niches, so a hall whose faces keep
            // being refused ends with fewer niches than wanted, possibly none.
            for (int placed = 0, tries = 0; tries < 12 && placed < wanted; tries++)
            {
                if (HallNiche(ctx, plan, placed))
                {
                    placed++;
                }
            }
        }

        private static bool HallNiche(TileBuildContext ctx, WallPlan plan, int index)
        {
            // Sill 0.85-1.0 m, cap 1.7-2.0 m above it (at least 0.9 m under the ceiling), shelves
            // in between, fluorescents under the cap. Width is bounded by gaps between openings,
            // so we scan candidate widths; if nothing usable opens up, the niche is skipped entirely.
            float H = ctx.H;                              // real ceiling height
            WallFace face = PickFace(ctx, plan, 4f, true);
            if (face == null)
            {
                return false;
            }
            float sill = ctx.Range(0.85f, 1.00f);          // stair-wall band under the window
            // The cap stays at least 0.9 m under the ceiling, so for a low ceiling it can drop
            // below sill + 1.7 m.
            float cap = Mathf.Min(H - 0.9f, sill + ctx.Range(1.7f, 2.0f));
            // 0.56 m covers the two 0.28 m jambs, and 2 m more keeps 1 m clear at each face end; a
            // 10 m face gives maxW = min(9, 7.44) = 7.44.
            float maxW = Mathf.Min(9f, face.Len - 2f - 0.56f);
            float depth = 0f, start = 0f, nw = 0f;
            Rect footprint = default;
            // The loop stops once depth is set, so the first, widest width that passes every test
            // wins; if maxW is under 2.2 no width is tried at all.
            for (float ww = maxW; ww >= 2.2f && depth <= 0f; ww -= Tread) // widest fitting recess first
            {
                float len = ww + 0.56f;                   // recess + jambs on both sides
                if (!FindSpan(ctx, plan, face, len, 0f, H, 0.6f, out float s0))
                {
                    continue;
                }
                // FindSpan can return a start within 1 m of a face end, so the edge margin is
                // checked again here.
                if (s0 < 1f || s0 + len > face.Len - 1f)
                {
                    continue; // keep off the edges
                }
                // The floor footprint reaches from 0.15 m to Tread + 0.17 m out from the wall
                // face.
                Vector3 a = face.Point(s0, 0.15f, 0f);
                Vector3 b = face.Point(s0 + len, Tread + 0.17f, 0f);
                Rect r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z));
                // The footprint must be free in the grid, at least 1 m from any opening, and 0.3 m
                // away from doorways once grown.
                if (ctx.Grid.IsFree(r) && !plan.HitsOpening(r, 1.0f) && TileFactory.DoorwaysClear(ctx.Spec, Grow(r, 0.30f)))
                {
                    depth = ww; start = s0; nw = len; footprint = r;
                }
            }
            if (depth <= 0f)
            {
                return false; // no straight strip > 2.2 m wide free of openings
            }
            float yaw = WallPlan.Yaw(face.A);
            MeshBuilder wall = ctx.Mesh(ctx.WallKey), trim = ctx.Mesh(ctx.Biome.TrimKey);
            // Blocks are 0.42 m deep, centred 0.21 m out from the face, and each gets a matching
            // collider.
            void Block(float s0, float s1, float yb, float yt, bool top, bool bottom)
            {
                Vector3 c = face.Point((s0 + s1) / 2f, 0.21f, (yb + yt) / 2f);
                Vector3 s = new Vector3(s1 - s0, yt - yb, 0.42f);
                wall.SolidBox(c, s, yaw, 1f, top, bottom);
                ctx.Collider(c, s, yaw);
            }
            // The window starts and ends 0.28 m inside the strip, leaving that width for each
            // jamb.
            float winS0 = start + 0.28f, winS1 = start + nw - 0.28f;
            Block(start, start + nw, 0f, sill, false, false);   // wall under the sill
            Block(start, winS0, sill, H, false, false);          // full-height block left of the window
            Block(winS1, start + nw, sill, H, false, false);     // full-height block right of the window
            // Only the header's underside is capped, since it is the only block face seen from
            // inside the window.
            Block(winS0, winS1, cap, H, false, true);            // header above the cap

            // Exposed interior faces: the building's casing around the window.
            trim.SolidBox(face.Point((winS0 + winS1) / 2f, 0.23f, sill + 0.015f), new Vector3(depth + 0.06f, 0.03f, 0.46f), yaw, 1f, true, true);
            // Shelves: the sill plus `n` trimmed boards spread between sill and cap.
            int n = ctx.Chance(0.5f) ? 2 : 1;
            var shelfZ = new float[n + 1];
            shelfZ[0] = sill + 0.03f;
            for (int k = 1; k <= n; k++)
            {
                // Shelves are spaced evenly strictly between sill and cap; with n = 2 they sit at
                // 1/3 and 2/3 of the gap.
                float y = Mathf.Lerp(sill, cap, k / (n + 1f));
                // shelfZ keeps each board's top surface: board centre plus half its 0.03 m
                // thickness, and sill + 0.03 for the sill itself.
                shelfZ[k] = y + 0.015f;
                trim.SolidBox(face.Point((winS0 + winS1) / 2f, 0.19f, y), new Vector3(depth, 0.03f, 0.38f), yaw, 1f, true, true);
            }
            trim.SolidBox(face.Point(winS0 - 0.03f, 0.4275f, (sill + cap + 0.06f) / 2f), new Vector3(0.06f, cap - sill + 0.06f, 0.015f), yaw);
            trim.SolidBox(face.Point(winS1 + 0.03f, 0.4275f, (sill + cap + 0.06f) / 2f), new Vector3(0.06f, cap - sill + 0.06f, 0.015f), yaw);
            trim.SolidBox(face.Point((winS0 + winS1) / 2f, 0.4275f, cap + 0.03f), new Vector3(depth + 0.12f, 0.06f, 0.015f), yaw);
            // Skirting along the front and both ends of the niche block.
            trim.SolidBox(face.Point(start + nw / 2f, 0.43f, 0.0675f), new Vector3(nw + 0.04f, 0.135f, 0.02f), yaw);
            trim.SolidBox(face.Point(start - 0.01f, 0.21f, 0.0675f), new Vector3(0.02f, 0.135f, 0.42f), yaw);
            trim.SolidBox(face.Point(start + nw + 0.01f, 0.21f, 0.0675f), new Vector3(0.02f, 0.135f, 0.42f), yaw);

            // Ceiling cans and niche light anchors
            {
                // At least two cans, about one per 1.1 m of window; a 5 m window gets 5.
                int cans = Mathf.Max(2, Mathf.RoundToInt(depth / 1.1f));
                for (int i = 0; i < cans; i++)
                {
                    Vector3 c = face.Point(winS0 + depth * (i + 0.5f) / cans, 0.21f, cap);
                    ctx.Mesh("home_can").Disc(c.x, c.z, cap - 0.006f, 0.055f, 14, down: false);
                    trim.Ring(c.x, c.z, cap - 0.004f, 0.055f, 0.080f, 14, down: false);
                }
                // The light count is ceiled, so a 3.6 m window already gets two fixtures.
                int lights = Mathf.Max(1, Mathf.CeilToInt(depth / 3.5f)); // a fixture every 3.5 m (hotel nook: ceiling strip)
                for (int i = 0; i < lights; i++)
                {
                    // Anchor names carry the niche index and fixture index so two niches in one
                    // tile never share a name.
                    ctx.Child($"LightAnchor_S_niche{index}x{i}{NicheLightSuffix}", face.Point(winS0 + depth * (i + 0.5f) / lights, 0.21f, cap - 0.03f));
                }
            }
            // Items face along the wall normal, so each one turns toward the hall.
            float rot = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg;
            for (int k = 0; k < shelfZ.Length; k++)
            {
                // Roughly one slot per 1.6 m of window on every shelf level, sill included, each
                // filled with a 75% chance.
                int slots = Mathf.Max(1, Mathf.RoundToInt(depth / 1.6f)); // items seat ON the faces (furn, not deco)
                for (int i = 0; i < slots; i++)
                {
                    if (!ctx.Chance(0.75f))
                    {
                        continue; // not every shelf
                    }
                    float step = depth / slots;
                    // The offset stays 0.45 m inside each slot end when the slot allows it; for
                    // slots under 0.9 m both bounds collapse to the slot's midpoint.
                    Vector3 c = face.Point(winS0 + step * i + ctx.Range(Mathf.Min(0.45f, step / 2f), Mathf.Max(step / 2f, step - 0.45f)), 0.21f, 0f);
                    FurnitureFactory.PlaceFixed(ctx, NicheItem(ctx), new Vector2(c.x, c.z), rot, shelfZ[k]);
                }
            }
            // The footprint is blocked and the wall span claimed only after everything is built,
            // so earlier checks in this tile still see it free.
            ctx.Grid.Mark(footprint, Cell.Blocked);
            // Panels are kept off a margin of one Tread around the niche footprint.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(footprint.xMin - Tread, footprint.yMin - Tread, footprint.xMax + Tread, footprint.yMax + Tread));
            plan.ClaimWall(face, start, start + nw, 0f, H);
            Plugin.Log.LogInfo($"[HallNiche] {ctx.Root.name}: lit niche {depth:0.0} m wide, {n} shelf/shelves (TEST).");
            return true;
        }

        private static FurniturePiece NicheItem(TileBuildContext ctx)
        {
            // One item per niche, picked loosely in these styles:
            var p = new FurniturePiece("nicheitem");
            float choice = ctx.Range(0f, 1f);
            if (choice < 0.50f)
            {
                // ~50%: a row of upright scraps - paper, card, fabric, old wood - the last one
                // sometimes leaning over.
                string[] scrapMat = { PaperKey, "furn_cardboard", "furn_fabric_warm", "furn_fabric", "old_wood_dark" };
                // Five to ten strips starting at x = -0.17, each 25-45 mm wide plus a small gap,
                // so the row's length varies with the roll.
                int strips = ctx.RangeInt(5, 10);
                float x = -0.17f;
                for (int i = 0; i < strips; i++)
                {
                    float w = ctx.Range(0.025f, 0.045f), hh = ctx.Range(0.17f, 0.23f), d = ctx.Range(0.13f, 0.17f);
                    // Only the last strip can lean, which leaves the others standing upright.
                    bool leaf = i == strips - 1 && ctx.Chance(0.5f);
                    var tilt = leaf ? Quaternion.Euler(0f, 0f, -16f) : Quaternion.identity;
                    p.BevelBox(ctx.Pick(scrapMat), new Vector3(x + w / 2f + (leaf ? 0.03f : 0f), hh / 2f + 0.002f, 0f), new Vector3(w, hh, d), 0.004f, tilt);
                    x += w + VoidLift;  // small gaps between the scraps
                }
            }
            else if (choice < 0.80f)
            {
                // ~30%: a narrow wooden card leaning back with a paper face on its front, and a
                // small wooden strip tipped over in front of it.
                var lean = Quaternion.Euler(-10f, 0f, 0f);
                p.BevelBox(WoodKey, new Vector3(0f, 0.1f, 0f), new Vector3(0.16f, 0.20f, 0.018f), 0.004f, lean);
                // The paper face is pushed forward along the board's lean so it sits on its front
                // rather than inside it.
                p.Box(PaperKey, new Vector3(0f, 0.1f, VoidLift) + lean * new Vector3(0f, 0f, 0.008f), new Vector3(0.12f, 0.15f, 0.004f), lean);
                p.Box(WoodKey, new Vector3(0f, 0.06f, -0.05f), new Vector3(0.02f, 0.11f, 0.012f), Quaternion.Euler(28f, 0f, 0f));
            }
            else
            {
                // the rest: a shoebox-sized cardboard box with a flat lid on top.
                p.BevelBox("furn_cardboard", new Vector3(0f, SlabD, 0f), new Vector3(0.22f, 0.1f, 0.15f), 0.006f);
                p.BevelBox("furn_cardboard", new Vector3(0f, 0.105f, 0f), new Vector3(0.23f, PanelLift, 0.16f), DecalLift);
            }
            return p;
        }

        private static void Level0Details(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The sample tiles reproduce the original exports and must stay literal.
            TileSpec spec = ctx.Spec;
            // Tile names starting with this prefix return before any detail, so their geometry is
            // left as built.
            if (spec.Name.StartsWith("Belnotor")) // all four verified sample tiles
            {
                return;
            }
            bool hall = spec.Tags.Contains("hall");
            bool small = size == TileSize.Small;
            // Spare the corridors: a single thin pier at most. Open plans (lobbies, office floors,
            // courtyards) get up to three, deeper and longer.
            if (ctx.Chance(hall ? 0.35f : 0.5f))                     // reception-counter house style
            {
                // Halls get exactly one pier per roll; open plans get 1-3, or just 1 on small
                // tiles.
                int c = hall ? 1 : ctx.RangeInt(1, small ? 2 : 4);
                for (int i = 0; i < c; i++)
                {
                    WallPier(ctx, plan, hall);
                }
            }
            // ceiling beams span the room (skipped in halls and small tiles); bulkheads & cornice
            // run along the walls; alcoves and rail stacks are kept to the larger open plans
            if (!hall && !small && ctx.Chance(0.25f))                // old-lobby bearing beams: lobbies only
            {
                CeilingBeam(ctx, plan);
            }
            if (ctx.Chance(hall ? 0.15f : 0.25f))                    // ceiling-joist bulkheads
            {
                // The argument is 0.6 in halls and 1 elsewhere.
                WallBulkhead(ctx, plan, hall ? 0.6f : 1f); // corridors: one thin bulkhead
            }
            if (!hall && !small && ctx.Chance(0.25f))                // paint-pail storage bays
            {
                WallAlcove(ctx, plan);
            }
            if (ctx.Chance(0.25f))                                   // room cornice
            {
                Cornice(ctx, plan);
            }
            if (!small && ctx.Chance(0.12f))                         // wall rail stack
            {
                RailStack(ctx, plan);
            }
        }

        // Wall rail stack: three or four thin wooden rails stacked on a free wall face.
        private static bool RailStack(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 4f, false);
                if (face == null)
                {
                    return false;
                }
                // With a face under 3.6 m the upper bound drops under 3.0.
                float len = ctx.Range(3.0f, Mathf.Min(6.0f, face.Len - 0.6f));
                int levels = ctx.Chance(0.5f) ? 4 : 3;
                float z0 = ctx.Range(0.55f, 0.75f), pitch = ctx.Range(0.5f, 0.62f);
                // Top of the stack: last rail plus 0.1 m; for 4 levels at 0.6 m pitch from 0.6
                // that is 2.5 m.
                float z1 = z0 + (levels - 1) * pitch + 0.1f;
                // Stacks that would reach within Tread of the ceiling, or find no free span, use
                // up one of the eight attempts.
                if (z1 > ctx.H - Tread || !FindSpan(ctx, plan, face, len, z0 - 0.1f, z1, 0.30f, out float s0))
                {
                    continue;
                }
                float yaw = WallPlan.Yaw(face.A);
                MeshBuilder tray = ctx.Mesh(WoodKey);
                for (int k = 0; k < levels; k++)
                {
                    tray.SolidBox(face.Point(s0 + len / 2f, 0.012f, z0 + k * pitch), new Vector3(len, 0.045f, 0.024f), yaw, 1f, true, true);
                }
                plan.ClaimWall(face, s0, s0 + len, z0 - 0.1f, z1);
                return true;
            }
            return false;
        }

        // A full-height pier built out from a wall: a wall-clad block with skirting trim on its
        // three exposed faces, blocking the floor in front of it.
        private static bool WallPier(TileBuildContext ctx, WallPlan plan, bool hall)
        {
            float H = ctx.H;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 3f, true);
                if (face == null)
                {
                    return false;
                }
                // Depth: 0.35-1.1 m in open plans, 0.3-0.45 m stub columns in corridors.
                float wallD = hall ? ctx.Range(0.30f, 0.45f) : ctx.Range(0.35f, 1.1f);
                float wallLen = ctx.Range(0.8f, hall ? 1.6f : 3f);
                if (!FindSpan(ctx, plan, face, wallLen, 0f, H, Tread, out float s0))
                {
                    continue;
                }
                Vector3 oa = face.Point(s0, 0f, 0f), ob = face.Point(s0 + wallLen, wallD, 0f);
                Rect r = Rect.MinMaxRect(Mathf.Min(oa.x, ob.x), Mathf.Min(oa.z, ob.z), Mathf.Max(oa.x, ob.x), Mathf.Max(oa.z, ob.z));
                // The grid is tested on a rect shrunk by PanelLift on every side, so a pier may
                // just touch neighbouring blocked cells.
                Rect paint = Rect.MinMaxRect(r.xMin + PanelLift, r.yMin + PanelLift, r.xMax - PanelLift, r.yMax - PanelLift);
                if (!ctx.Grid.IsFree(paint) || plan.HitsOpening(r, 1f) || !TileFactory.DoorwaysClear(ctx.Spec, Grow(r, 0.3f)))
                {
                    continue;
                }
                float yaw = WallPlan.Yaw(face.A);
                // Pier faces use the same wall material as the wall, so they read as a built-out
                // part of it.
                PaperBox(ctx, ctx.Mesh(ctx.WallKey), face, s0, s0 + wallLen, wallD, 0f, H, false, false); // same strip as the wall: no paint band
                ctx.Collider(face.Point(s0 + wallLen / 2f, wallD / 2f, H / 2f), new Vector3(wallLen, H, wallD), yaw);
                MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                // The skirting's top is capped but not its bottom, which sits on the floor.
                trim.SolidBox(face.Point(s0 + wallLen / 2f, wallD + 0.01f, 0.0675f), new Vector3(wallLen + 0.04f, 0.135f, 0.02f), yaw, 1f, true, false);
                trim.SolidBox(face.Point(s0 - 0.01f, wallD / 2f, 0.0675f), new Vector3(0.02f, 0.135f, wallD), yaw, 1f, true, false);
                trim.SolidBox(face.Point(s0 + wallLen + 0.01f, wallD / 2f, 0.0675f), new Vector3(0.02f, 0.135f, wallD), yaw, 1f, true, false);
                ctx.Grid.Mark(r, Cell.Blocked);
                ctx.NoPanelZones.Add(Grow(r, 0.30f));
                plan.ClaimWall(face, s0, s0 + wallLen, 0f, H);
                return true;
            }
            return false;
        }

        // Big-store bearing beam across the room from wall to wall, hanging under the ceiling
        // with its bottom above standard door tops. Rejected when it would clip an opening in
        // an interior wall it crosses or run into used perimeter wall at either end.
        private static bool CeilingBeam(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H;
            // Thickness is capped so the beam bottom stays 0.1 m above FrontDoorTop; below 0.28 m
            // the beam is dropped.
            float thick = Mathf.Min(ctx.Range(0.32f, 0.50f), H - FrontDoorTop - 0.1f); // clears standard door tops: open-plan store paths walkable under it
            float bw = ctx.Range(0.5f, 0.8f);
            float bottom = H - thick;
            if (thick < 0.28f)                             // ceiling too low for a box beam
            {
                return false;
            }
            for (int attempt = 0; attempt < 8; attempt++)
            {
                bool horizontal = ctx.Chance(0.5f);
                float across = horizontal ? ctx.HalfW : ctx.HalfD, along = horizontal ? ctx.HalfD : ctx.HalfW;
                // Rooms wider than 24 m across the span, or under 3 m half-length along it, are
                // skipped for that attempt.
                if (2 * across > 24f || along < 3f)
                {
                    continue;
                }
                // The beam stays at least 2.5 m from the end walls along the room.
                float cz = ctx.Range(-along + 2.5f, along - 2.5f); // along-position on the face
                float perim = across - 0.1f;               // beam touches the wall corners
                Vector3 origin = horizontal ? new Vector3(-perim, 0f, cz - bw / 2f) : new Vector3(cz - bw / 2f, 0f, -perim);
                Vector3 A = horizontal ? Vector3.right : Vector3.forward, N = horizontal ? Vector3.forward : Vector3.right;
                float len = 2 * perim;
                // The check runs down the beam's centre line, half the width in from its origin.
                if (!BeamClear(ctx, plan, origin + N * (bw / 2f), A, len, bw, bottom))
                {
                    continue;
                }
                var inner = new WallFace { O = origin, A = A, N = N, Len = len };
                MeshBuilder m = ctx.Mesh(ctx.WallKey);
                PaperBox(ctx, m, inner, 0f, inner.Len, bw, bottom, H, false, true); // same strip as the walls
                // The back panel faces -N, closing the side that PaperBox leaves open.
                Geo.Panel(m, inner.Point(inner.Len, 0f, 0f), inner.Point(0f, 0f, 0f), bottom, H, bottom, H, -N, ctx.WallV, 0f); // back wall
                Vector3 center = inner.Point(inner.Len / 2f, bw / 2f, (bottom + H) / 2f);
                ctx.Collider(center, horizontal ? new Vector3(inner.Len, thick, bw) : new Vector3(bw, thick, inner.Len));
                // The panel-free zone extends 0.3 m beyond both long sides of the beam's floor
                // projection.
                Vector3 a = inner.Point(0f, -0.30f, 0f), b = inner.Point(inner.Len, bw + 0.30f, 0f);
                ctx.NoPanelZones.Add(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z)));
                return true;
            }
            return false;
        }

        // Hard reject for the beam: any interior wall it crosses with an opening reaching up
        // under the beam, or a perimeter wall at either end that is not free around the beam.
        private static bool BeamClear(TileBuildContext ctx, WallPlan plan, Vector3 start, Vector3 dir, float len, float bw, float bottom)
        {
            var p = new Vector2(start.x, start.z);
            var p2 = p + new Vector2(dir.x, dir.z) * len;
            foreach (InteriorWall wall in ctx.Spec.InteriorWalls)
            {
                if (!SegmentsCross(p, p2, wall.A, wall.B, out float u))
                {
                    continue;
                }
                // u is the crossing's fraction along the interior wall, turned here into metres
                // from A.
                float along = u * wall.Length; // along-distance from the wall's A end
                foreach (WallOpening o in wall.Openings)
                {
                    // An opening is ignored when its top is more than 0.1 m under the beam bottom
                    // or its centre is clear by half its width, half the beam width and 0.3 m.
                    if (o.Top <= bottom - 0.1f || Mathf.Abs(o.Center - along) >= o.Width / 2f + bw / 2f + 0.3f)
                    {
                        continue; // below the beam or off to the side
                    }
                    return false; // would clip the opening
                }
            }
            foreach (WallFace f in plan.Faces)
            {
                if (!f.Perimeter)
                {
                    continue;
                }
                foreach (Vector3 c in new[] { start, start + dir * len }) // beam's along-ends
                {
                    // Only perimeter faces within 0.2 m of a beam end, and laterally within 0.1 m
                    // of the face, are checked.
                    if (Mathf.Abs(Vector3.Dot(c - f.O, f.N)) > 0.2f)
                    {
                        continue;
                    }
                    float lat = f.Lateral(c);
                    if (lat < -0.1f || lat > f.Len + 0.1f)
                    {
                        continue;
                    }
                    // The end must find wall free 0.2 m past each side of the beam, from SlabD
                    // under the beam bottom up to the ceiling.
                    if (!plan.WallFree(f, lat - bw / 2f - 0.2f, lat + bw / 2f + 0.2f, bottom - SlabD, ctx.H))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool SegmentsCross(Vector2 p, Vector2 p2, Vector2 q, Vector2 q2, out float u)
        {
            var r = p2 - p;
            var s = q2 - q;
            float den = r.x * s.y - r.y * s.x;
            u = 0;
            // Near-parallel segments count as not crossing, and u is left at zero.
            if (Mathf.Abs(den) < 1e-5f)
            {
                return false; // parallel
            }
            var w = q - p;
            float t = (w.x * s.y - w.y * s.x) / den;
            u = (w.x * r.y - w.y * r.x) / den;
            // t and u are the crossing fractions along each segment; both must lie in 0..1 for a
            // real crossing.
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }
        #endregion

        #region Cornice and Content Placement
        // Room cornice: a trim band + bearer strip just under the ceiling on free perimeter walls.
        private static void Cornice(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H;
            MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
            foreach (WallFace f in plan.Faces)
            {
                // A face gets the cornice only when its whole length is free in the top CurbT
                // band; partly used faces are skipped whole.
                if (!f.Perimeter || f.Len < 0.5f || !plan.WallFree(f, 0f, f.Len, H - CurbT, H))
                {
                    continue;
                }
                float rot = WallPlan.Yaw(f.A);
                trim.SolidBox(f.Point(f.Len / 2f, 0.025f, H - 0.07f), new Vector3(f.Len, CurbT, 0.05f), rot, 1f, false, true);
                trim.SolidBox(f.Point(f.Len / 2f, 0.062f, H - CurbT - 0.012f), new Vector3(f.Len, 0.024f, 0.024f), rot, 1f, false, true);
                // The claim reaches SlabD below the band so later wall features keep clear of the
                // cornice.
                plan.ClaimWall(f, 0f, f.Len, H - CurbT - SlabD, H);
            }
        }
        #endregion
    }
}
