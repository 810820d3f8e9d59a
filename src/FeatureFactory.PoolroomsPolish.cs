using UnityEngine;

namespace BackroomsLevel0
{
    // Tile dressing: palm trees, structural ceiling features (vault, slats, skylights, mural),
    // pool lighting and dressing, floor gutters and grime decals.
    internal static partial class FeatureFactory
    {
        // PalmTree: a tapering trunk that bends along `lean`, topped by a crown of fronds;
        // every fourth frond is a shorter, stiffer young one.
        private static FurniturePiece PalmTree(TileBuildContext ctx, float height, Vector3 lean)
        {
            var f = new FurniturePiece("palm_tree");
            float reach = height * ctx.Range(0.22f, 0.3f);
            // The lean offset grows with t squared, so the base rises straight and the bend is
            // strongest at the top. For example, height 6 and reach 1.5 give 0.375 times lean at
            // mid-height and 1.5 times lean at the top.
            Vector3 Trunk(float t) => Vector3.up * (height * t) + lean * (reach * t * t);
            for (int i = 0; i < 14; i++)
            {
                float t0 = i / 14f, t1 = (i + 1) / 14f;
                // Each segment runs 4% past the next joint so neighbouring rods overlap and no gap
                // opens at the bends. The radius tapers from 0.15 towards 0.09.
                f.Rod("pr_palm_bark", Trunk(t0), Trunk(t1) + (Trunk(t1) - Trunk(t0)) * 0.04f,
                    Mathf.Lerp(0.15f, 0.09f, t0), 10, true);
            }
            Vector3 top = Trunk(1f);
            f.Cylinder("pr_palm_bark", top - Vector3.up * 0.05f, 0.14f, 0.22f, 10, true, false);
            int fronds = ctx.RangeInt(9, 12);
            float spin = ctx.Range(0f, 360f);
            for (int i = 0; i < fronds; i++)
            {
                float yaw = spin + i * 360f / fronds + ctx.Range(-12f, 12f);
                Vector3 heading = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                // Fronds 0, 4 and 8 are young, so with 9 to 12 fronds there are always exactly
                // three.
                bool young = i % 4 == 0;
                f.LeafBlade("pr_leaf", top + Vector3.up * 0.12f, heading,
                    young ? ctx.Range(1.1f, 1.4f) : ctx.Range(1.6f, 2.1f),
                    ctx.Range(0.42f, 0.55f), young ? GreatRoomFurred : OutpostWall,
                    young ? 0.3f : ctx.Range(0.9f, 1.3f), ctx.Range(-15f, 15f));
            }
            return f;
        }
        /// <summary>
        /// A hole counts as a gutter when its narrower side is at most 0.5 m, so 0.4 by 3 qualifies
        /// and 0.6 by 0.6 does not.
        /// </summary>
        internal static bool IsGutter(FloorHole h) => Mathf.Min(h.SX, h.SZ) <= 0.5f;

        private static void PolishStructure(TileBuildContext ctx, WallPlan plan)
        {
            var tags = ctx.Spec.Tags;
            // Tags are tested independently, so several features can stack in one tile.
            if (tags.Contains("vault")) BarrelVault(ctx);
            if (tags.Contains("slats")) Slats(ctx);
            if (tags.Contains("skylight")) Skylights(ctx);
            if (tags.Contains("mural")) Mural(ctx, plan);
            if (tags.Contains("sunroom"))
            {
                SunWindows(ctx, plan);
                // navigation probes: one on the platform, one outside each door
                ctx.Child("BR_NavProbe_In", new Vector3(PlatX, TbSlab, 0f), null, layer: 0);
                // The counter keeps probe names unique when two doors share a side.
                int sd = 0;
                foreach (var d in ctx.Spec.Doors)
                    ctx.Child($"BR_NavProbe_Door{sd++}_{d.Side}",
                        TileFactory.SlotPoint(ctx.Spec, d) + TileFactory.Outward(d.Side) * 1.6f + Vector3.up * TbSlab, null, layer: 0);
            }
            // Gutters are dressed in every tile, tagged or not.
            foreach (var h in ctx.Spec.Holes)
                if (IsGutter(h)) Gutter(ctx, HoleRectOf(ctx, h));
        }

        // Pool dressing: lamps or an underwater glow, sometimes a waterline scum
        // strip, and a few damp patches on the deck.
        private static void PolishPool(TileBuildContext ctx, Rect r, float depth, bool plainRect)
        {
            // The "poollight" tag forces lamps. Otherwise lamps or the glow are chosen at random,
            // never both.
            if (ctx.Spec.Tags.Contains("poollight") || ctx.Chance(Tread)) PoolLamp(ctx, r, depth);
            else CausticGlow(ctx, r, depth);
            // WaterlineScum lays strips on the four edges of r, so it is limited to plain
            // rectangles.
            if (plainRect && ctx.Chance(SkylightWell)) WaterlineScum(ctx, r, depth);
            if (ctx.Chance(0.5f)) DampDeck(ctx, r, ctx.RangeInt(1, 4));
        }

        // PolishWear: on tiled walls, one or two square grime decals at random
        // heights and rotations on free wall spans.
        private static void PolishWear(TileBuildContext ctx, WallPlan plan)
        {
            if (!ctx.WallKey.StartsWith("pr_tile") || !ctx.Chance(0.5f)) return;
            // Failed picks do not decrement n, and 12 tries cap the loop, so fewer than n decals
            // may appear.
            for (int n = ctx.RangeInt(1, 3), tries = 0; n > 0 && tries < 12; tries++)
            {
                float w = ctx.Range(0.7f, 1.3f);
                // The face must be 0.6 m longer than the decal.
                var f = PickFace(ctx, plan, w + 0.6f, perimeterOnly: true);
                if (f == null || !FindSpan(ctx, plan, f, w, 0.3f, 2.4f, 0.1f, out float s0)) continue;
                // Decals are square, w by w, and centred 0.5 to 2 m up.
                WallDecal(ctx, f.Point(s0 + w / 2f, 0f, ctx.Range(0.5f, 2f)), f.N, w, w,
                    24, ctx.Range(0.75f, 0.95f), ctx.Range(0f, 360f));
                n--;
            }
        }

        // RustUnder: in the PR biome, a rust streak running down the wall below a fixture.
        internal static void RustUnder(TileBuildContext ctx, WallFace f, float sCentre, float yBottom, float w)
        {
            if (ctx.Biome.Id != "PR" || !ctx.Chance(0.6f)) return;
            float hh = ctx.Range(0.9f, 1.8f);
            // The decal is centred hh / 2 below yBottom, so its top edge sits at the fixture and
            // the streak hangs down from it, jittered up to 10 cm sideways.
            WallDecal(ctx, f.Point(sCentre + ctx.Range(-0.1f, 0.1f), 0f, yBottom - hh / 2f + PanelLift),
                f.N, w * ctx.Range(0.5f, 0.9f), hh,
                25, ctx.Range(0.6f, 0.85f), 0f);
        }

        // WallDecal: a grime decal ON a wall. At `at` (already on the surface),
        // rotated `turn` about the normal, lifted 5 cm off it, face turned
        // flush in (-n); randomly mirrored so neighbours never look alike
        private static void WallDecal(TileBuildContext ctx, Vector3 at, Vector3 n,
            float w, float h, int v, float fade, float turn = 0f)
        {
            var go = ctx.Child(GrimePrefix + v, at + n * 0.05f, null, layer: 0);
            go.transform.localRotation = Quaternion.LookRotation(-n, Vector3.up) * Quaternion.Euler(0f, 0f, turn);
            // The z scale carries fade.
            go.transform.localScale = new Vector3(w * (ctx.Chance(0.5f) ? 1f : -1f), h, fade);
        }
        // FloorDecal: lying flat on the floor, spun to a random angle in the plane
        private static void FloorDecal(TileBuildContext ctx, Vector3 at, float w, float h, int v, float fade)
        {
            var go = ctx.Child(GrimePrefix + v, at + Vector3.up * 0.05f, null, layer: 0);
            // Forward points down into the floor and the random horizontal up vector sets the
            // spin. That vector is always perpendicular to down, so the rotation is well defined.
            go.transform.localRotation = Quaternion.LookRotation(Vector3.down,
                Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.forward);
            go.transform.localScale = new Vector3(w * (ctx.Chance(0.5f) ? 1f : -1f), h, fade);
        }

        // PoolLamp: round lamps set into the two long pool walls below the
        // waterline, each with a wide cone of light
        private static void PoolLamp(TileBuildContext ctx, Rect r, float depth)
        {
            // Lamp depth is depth * 0.55, clamped between 0.32 and 0.5. Depth 0.8 gives -0.44,
            // depth 2 gives -0.5, and depth 0.4 gives -0.32.
            float surface = -Mathf.Min(0.5f, Mathf.Max(0.32f, depth * 0.55f));
            bool alongX = r.width >= r.height;
            // Lamps go on the two walls along the longer side, 3 per wall past 9 m and 2
            // otherwise, so 4 or 6 in all.
            int lamps = (alongX ? r.width : r.height) > 9f ? 3 : 2;
            var glow = ctx.Mesh("pr_poollamp");
            var rim = ctx.Mesh("home_trim");
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < lamps; i++)
                {
                    // Lamps sit at the centres of equal slices: 0.25 and 0.75 for two lamps, and
                    // 1/6, 1/2 and 5/6 for three.
                    float t = (i + 0.5f) / lamps;
                    Vector3 o = alongX
                        ? new Vector3(Mathf.Lerp(r.xMin, r.xMax, t), surface, side < 0 ? r.yMin : r.yMax)
                        : new Vector3(side < 0 ? r.xMin : r.xMax, surface, Mathf.Lerp(r.yMin, r.yMax, t));
                    Vector3 inward = alongX ? new Vector3(0f, 0f, -side) : new Vector3(-side, 0f, 0f);
                    // The rim disc sits 6 mm off the wall and the smaller glow 12 mm off it, so
                    // the glow draws in front and the rim shows as a 4 cm ring.
                    VerticalDisc(rim, o + inward * 0.006f, inward, 0.16f, 16);
                    VerticalDisc(glow, o + inward * 0.012f, inward, 0.12f, 16);
                    // wide 150 deg cone, angled up and in over the water
                    var d = (inward + Vector3.up).normalized;
                    var go = ctx.Child("PrPoolGlow", o + inward * 0.08f, null, null);
                    go.transform.localRotation = Quaternion.LookRotation(d, Vector3.up);
                    var l = go.AddComponent<PrLight>();
                    l.Kind = 1;
                    l.Angle = 150f;
                    l.Lumens = 700f;
                    l.Range = ctx.H + depth + 4f;
                    l.Colour = new Color(0.55f, 0.88f, 1f);
                }
        }

        // CausticGlow: a single wide cyan spot under the water, pointing up
        private static void CausticGlow(TileBuildContext ctx, Rect r, float depth)
        {
            void Sky(Vector3 at, float angle, float lumens, float range)
            {
                var go = ctx.Child("PrPoolGlow", at, null, null);
                // The up hint is forward because the light points straight up.
                go.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                var l = go.AddComponent<PrLight>();
                l.Kind = 1;
                l.Angle = angle;
                l.Lumens = lumens;
                l.Range = range;
                l.Colour = new Color(0.7f, 0.92f, 1f);
            }
            // The glow sits under the pool centre at half the depth, but no deeper than TbSlab.
            var at = new Vector3(r.center.x, -Mathf.Min(TbSlab, depth * 0.5f), r.center.y);
            Sky(at, 160f, 450f, ctx.H + depth + 2f);
        }

        // VerticalDisc: a fan of wedges forming a disc of radius `radius`
        // around point c, facing n, standing vertically
        private static void VerticalDisc(MeshBuilder mb, Vector3 c, Vector3 n, float radius, int segs)
        {
            // n must not be vertical, because Cross(up, n) would then be zero and every wedge
            // would collapse onto a vertical line.
            var tg = Vector3.Cross(Vector3.up, n).normalized;
            var bt = Vector3.up;
            for (int k = 0; k < segs; k++)
            {
                float a0 = k * Mathf.PI * 2f / segs, a1 = (k + 1) * Mathf.PI * 2f / segs;
                var p0 = c + (tg * Mathf.Cos(a0) + bt * Mathf.Sin(a0)) * radius;
                var p1 = c + (tg * Mathf.Cos(a1) + bt * Mathf.Sin(a1)) * radius;
                // Passing c twice turns each quad into a triangle. The UVs map the disc into the
                // unit square around (0.5, 0.5).
                mb.Quad(c, p0, p1, c, n,
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f + 0.5f * Mathf.Cos(a0), 0.5f + 0.5f * Mathf.Sin(a0)),
                    new Vector2(0.5f + 0.5f * Mathf.Cos(a1), 0.5f + 0.5f * Mathf.Sin(a1)),
                    new Vector2(0.5f, 0.5f));
            }
        }

        // WaterlineScum: a scum decal strip along each pool wall around the
        // water surface; walls shorter than 0.8 m are skipped
        private static void WaterlineScum(TileBuildContext ctx, Rect r, float depth)
        {
            float band = Mathf.Min(0.5f, depth * 0.7f);
            // The strip is centred a quarter band below PoolSurface, so it reaches 0.25 band above
            // the surface and 0.75 band below. Depth 0.5 gives a band of 0.35 and a centre about 9
            // cm under.
            float y = PoolSurface - 0.25f * band;
            void Side(Vector3 mid, Vector3 n, float len)
            {
                if (len < 0.8f) return;
                // Trimming 10 cm keeps strips on adjacent walls from overlapping in the corners.
                WallDecal(ctx, mid + Vector3.up * y, n, len - 0.1f, band,
                    26, ctx.Range(0.55f, 0.8f));
            }
            // Each normal points into the pool, away from the wall it sits on.
            Side(new Vector3(r.xMin, 0f, r.center.y), Vector3.right, r.height);
            Side(new Vector3(r.xMax, 0f, r.center.y), Vector3.left, r.height);
            Side(new Vector3(r.center.x, 0f, r.yMin), Vector3.forward, r.width);
            Side(new Vector3(r.center.x, 0f, r.yMax), Vector3.back, r.width);
        }

        // DampDeck: a few damp patches on the deck just outside the pool rim,
        // kept at least 0.8 m inside the tile edges
        private static void DampDeck(TileBuildContext ctx, Rect r, int count)
        {
            // Only placed patches advance i. After 12 tries the loop stops, so fewer than count
            // patches may appear.
            for (int i = 0, tries = 0; i < count && tries < 12; tries++)
            {
                int side = ctx.RangeInt(0, 4);
                float away = ctx.Range(0.7f, 1.3f);
                var p = side switch
                {
                    0 => new Vector2(r.xMin - away, ctx.Range(r.yMin, r.yMax)),
                    1 => new Vector2(r.xMax + away, ctx.Range(r.yMin, r.yMax)),
                    2 => new Vector2(ctx.Range(r.xMin, r.xMax), r.yMin - away),
                    _ => new Vector2(ctx.Range(r.xMin, r.xMax), r.yMax + away)
                };
                // Tile coordinates are centred on the origin, and spots within 0.8 m of a tile
                // edge are rejected and retried.
                if (Mathf.Abs(p.x) > ctx.HalfW - 0.8f || Mathf.Abs(p.y) > ctx.HalfD - 0.8f) continue;
                float m = ctx.Range(1.2f, 2.2f);
                // Each patch is m long and 60 to 90% of m across.
                FloorDecal(ctx, new Vector3(p.x, 0f, p.y), m, m * ctx.Range(0.6f, 0.9f),
                    27, ctx.Range(0.55f, 0.8f));
                i++;
            }
        }

        // Gutter: a shallow water surface in a narrow floor hole, sometimes
        // with a damp stain over it
        private static void Gutter(TileBuildContext ctx, Rect r)
        {
            // The water sits 14 cm below floor level.
            ctx.Mesh(GutterWaterKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, -0.14f, true, 1.5f);
            if (ctx.Chance(0.5f))
                FloorDecal(ctx, new Vector3(r.center.x, 0f, r.center.y),
                    Mathf.Max(r.width, r.height) * 0.4f, 0.9f, 27, 0.5f);
        }

        // BarrelVault: a faceted barrel-vault ceiling spanning the tile's width,
        // its end walls filled up to the ceiling height, steel hoops along each
        // facet and a trim beam along each wall at the springing line.
        private static void BarrelVault(TileBuildContext ctx)
        {
            float hx = ctx.HalfW - 0.1f, zA = -ctx.HalfD + 0.1f, zB = ctx.HalfD - 0.1f;
            float spring = Mathf.Clamp(ctx.H - Eave, 1f, HallHW);       // arch height above the springing line (1 - 1.9 m)
            float crownY = ctx.H - 0.04f;                 // apex clearance
            float rise = crownY - spring;
            // Worked example: hx 4.9 and spring 1.5 give arch (24.01 + 2.25) / 3 = 8.75, so the
            // vault is a shallow slice of a large circle whose edges land exactly at crownY -
            // spring.
            float arch = (hx * hx + spring * spring) / (2f * spring);  // radius of the circle through the walls' tops and the crown
            float yc = crownY - arch;                                  // the circle's centre, on the axis
            float Y(float x) => yc + Mathf.Sqrt(Mathf.Max(0f, arch * arch - x * x));
            var floor = ctx.Mesh(ctx.CeilingKey);
            var wall = ctx.Mesh(ctx.WallKey);
            var trim = ctx.Mesh("pr_trim");
            const int facets = 28;
            // run accumulates arc length so the texture continues across facets without
            // stretching, repeating every 2 m.
            float run = 0f;
            for (int i = 0; i < facets; i++)
            {
                float x0 = -hx + 2f * hx * i / facets, x1 = -hx + 2f * hx * (i + 1) / facets;
                var a = new Vector3(x0, Y(x0), 0f);
                var b = new Vector3(x1, Y(x1), 0f);
                float len = Vector3.Distance(a, b);
                var mid = (a + b) / 2f;
                var n = (new Vector3(0f, yc, 0f) - mid).normalized;       // points back toward the axis
                const float rep = 2f;
                floor.Quad(new Vector3(x0, a.y, zA), new Vector3(x0, a.y, zB),
                    new Vector3(x1, b.y, zB), new Vector3(x1, b.y, zA), n,
                    new Vector2(run / rep, zA / rep), new Vector2(run / rep, zB / rep),
                    new Vector2((run + len) / rep, zB / rep), new Vector2((run + len) / rep, zA / rep));
                run += len;
                foreach (float zw in new[] { zA, zB })                    // end walls filled up to the ceiling height
                {
                    var side = zw < 0f ? Vector3.forward : Vector3.back;  // points back into the room
                    // Each end-wall strip fills from the vault edge up to ctx.H, closing the gap
                    // between the curve and the flat ceiling line.
                    wall.Quad(new Vector3(x0, a.y, zw), new Vector3(x0, ctx.H, zw),
                        new Vector3(x1, ctx.H, zw), new Vector3(x1, b.y, zw), side,
                        new Vector2(x0 / 2f, a.y / 2f), new Vector2(x0 / 2f, ctx.H / 2f),
                        new Vector2(x1 / 2f, ctx.H / 2f), new Vector2(x1 / 2f, b.y / 2f));
                }
                // Hoops start 3 m in from zA and repeat every 4 m while more than 1.5 m remains,
                // so a 12 m deep tile gets two. Each facet draws its own piece, and together the
                // pieces form full rings 14 cm wide, 3 cm off the surface.
                for (float tz = zA + 3f; tz < zB - 1.5f; tz += 4f)        // steel hoop rings along each facet
                    trim.Quad(a + n * 0.03f + Vector3.forward * (tz - 0.07f),
                        a + n * 0.03f + Vector3.forward * (tz + 0.07f),
                        b + n * 0.03f + Vector3.forward * (tz + 0.07f),
                        b + n * 0.03f + Vector3.forward * (tz - 0.07f), n,
                        Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }
            // a trim beam along each side wall, just under the vault's springing line
            foreach (float sx in new[] { -1f, 1f })
                ctx.Mesh("home_trim").SolidBox(new Vector3(sx * (hx - 0.06f), rise - 0.04f, 0f),
                    new Vector3(0.12f, 0.08f, zB - zA), 0f, 1f, true, true);
        }
        // Slats: thin plastic slats across the room under the ceiling, carried by two runners
        private static void Slats(TileBuildContext ctx)
        {
            float roomHW = ctx.HalfW - 0.1f - 0.05f;
            float z0 = -ctx.HalfD + 0.45f, z1 = ctx.HalfD - 0.45f;
            float sy = ctx.H - BeamT;                                              // slat centre height
            var beam = ctx.Mesh("pr_plastic");
            var rail = ctx.Mesh("pr_column");
            for (float sz = z0; sz <= z1; sz += BeamT)
                beam.SolidBox(new Vector3(0f, sy, sz), new Vector3(2f * roomHW, 0.16f, 0.07f), 0f, 1f, false, true);
            // The runners sit a quarter of the room width each side of centre and run 20 cm past
            // the outer slats.
            foreach (float ox in new[] { -roomHW * 0.5f, roomHW * 0.5f })
                rail.SolidBox(new Vector3(ox, sy + ThermoW, 0f), new Vector3(CurbT, 0.18f, z1 - z0 + 0.4f), 0f, 1f, false, true);
        }
        // =====================================================================
        // Skylights: a dropped ceiling with one to three recessed daylight
        // wells along the room's depth, each with a trim frame, a slanted
        // haze shaft and a sun spot.
        // =====================================================================
        private static void Skylights(TileBuildContext ctx)
        {
            // There is one well per 6.5 m of depth, clamped to 1 to 3. D 14 gives 2, D 24 gives 3,
            // and D 5 still gives 1.
            int n = Mathf.Clamp(Mathf.FloorToInt(ctx.Spec.D / 6.5f), 1, 3);
            // The opening is at most 2.2 m wide and leaves 1.5 m on each side in narrow rooms, so
            // W 4 gives 1 m.
            float tw = Mathf.Min(2.2f, ctx.Spec.W - 3f), th = 1.8f;
            float wellY = SkylightWell, sky = ctx.H - wellY;
            float hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f;
            const float rep = 2f;
            var light = ctx.Mesh("pr_daylight");
            var well = ctx.Mesh(ctx.WallKey);
            var spine = ctx.Mesh("home_trim");
            var zs = new System.Collections.Generic.List<float>();
            // well centres spread evenly along the depth
            for (int i = 0; i < n; i++)
                zs.Add(-ctx.HalfD + ctx.Spec.D * (i + 0.5f) / n);
            // The dropped ceiling is laid as strips around the wells: two full-depth side strips,
            // then centre strips between the openings. With n of 2 or 3, well centres are at least
            // 6.5 m apart, so the 1.8 m openings never overlap and no strip has negative length.
            ctx.Mesh(ctx.CeilingKey).FlatRect(-hx, -hz, -tw / 2f, hz, sky, false, rep); ctx.Mesh(ctx.CeilingKey).FlatRect(tw / 2f, -hz, hx, hz, sky, false, rep);
            float szL = -hz;
            foreach (var z in zs)
            { ctx.Mesh(ctx.CeilingKey).FlatRect(-tw / 2f, szL, tw / 2f, z - th / 2f, sky, false, rep); szL = z + th / 2f; }
            ctx.Mesh(ctx.CeilingKey).FlatRect(-tw / 2f, szL, tw / 2f, hz, sky, false, rep);
            foreach (var z in zs)
            {
                light.FlatRect(-tw / 2f, z - th / 2f, tw / 2f, z + th / 2f, ctx.H - 0.012f, false, 1f);
                // well walls from the dropped ceiling up to the daylight pane,
                // then a trim frame around the opening
                float x0 = -tw / 2f, x1 = tw / 2f, z0 = z - th / 2f, z1 = z + th / 2f, yt = ctx.H;
                well.Quad(new Vector3(x0, sky, z0), new Vector3(x0, yt, z0), new Vector3(x1, yt, z0), new Vector3(x1, sky, z0), Vector3.forward, new Vector2(x0 / rep, sky / rep), new Vector2(x0 / rep, yt / rep), new Vector2(x1 / rep, yt / rep), new Vector2(x1 / rep, sky / rep));
                well.Quad(new Vector3(x0, sky, z1), new Vector3(x0, yt, z1), new Vector3(x1, yt, z1), new Vector3(x1, sky, z1), Vector3.back, new Vector2(x0 / rep, sky / rep), new Vector2(x0 / rep, yt / rep), new Vector2(x1 / rep, yt / rep), new Vector2(x1 / rep, sky / rep));
                well.Quad(new Vector3(x0, sky, z0), new Vector3(x0, yt, z0), new Vector3(x0, yt, z1), new Vector3(x0, sky, z1), Vector3.right, new Vector2(z0 / rep, sky / rep), new Vector2(z0 / rep, yt / rep), new Vector2(z1 / rep, yt / rep), new Vector2(z1 / rep, sky / rep));
                well.Quad(new Vector3(x1, sky, z0), new Vector3(x1, yt, z0), new Vector3(x1, yt, z1), new Vector3(x1, sky, z1), Vector3.left, new Vector2(z0 / rep, sky / rep), new Vector2(z0 / rep, yt / rep), new Vector2(z1 / rep, yt / rep), new Vector2(z1 / rep, sky / rep));
                // Frame bars hang PanelLift below the dropped ceiling. The long bars run 6 cm past
                // each end to cover the corners.
                float below = sky - PanelLift;
                spine.SolidBox(new Vector3(0f, below, z0 - 0.03f), new Vector3(tw + 0.12f, 0.04f, 0.06f), 0f, 1f, false, true);
                spine.SolidBox(new Vector3(0f, below, z1 + 0.03f), new Vector3(tw + 0.12f, 0.04f, 0.06f), 0f, 1f, false, true);
                spine.SolidBox(new Vector3(x0 - 0.03f, below, z), new Vector3(0.06f, 0.04f, th), 0f, 1f, false, true);
                spine.SolidBox(new Vector3(x1 + 0.03f, below, z), new Vector3(0.06f, 0.04f, th), 0f, 1f, false, true);
                // a slanted haze shaft down to the floor and a sun spot, one per well
                var ev = new Vector3(0.12f, 0f, 0.18f);
                // The shaft and the sun spot slant along the same ev, the light by half as much.
                HazeShaft(ctx, new Vector3(x0, yt - PanelLift, z0), new Vector3(tw, 0f, 0f), new Vector3(0f, 0f, th),
                    (Vector3.down + ev).normalized, yt - 0.05f);
                SunLight(ctx, new Vector3(0f, ctx.H - WallBand, z), (Vector3.down + ev * 0.5f).normalized, 150f, 3400f, yt + 5f);
            }
        }
        // HazeShaft: three nested open tubes slanting from the opening down to the floor
        private static void HazeShaft(TileBuildContext ctx, Vector3 corner, Vector3 eu, Vector3 ev, Vector3 dir, float height)
        {
            var haze = ctx.Mesh("pr_haze");
            // Insets are fractions of eu and ev, not metres. For example, 0.34 trims 34% off each
            // side and leaves the middle 32% of the opening.
            foreach (float inset in new[] { 0f, ThermoW, 0.34f })
            {
                var c0 = corner + (eu + ev) * inset;
                var u = eu * (1f - 2f * inset);
                var v = ev * (1f - 2f * inset);
                var tl = new[] { c0, c0 + u, c0 + u + v, c0 + v };
                var bl = new Vector3[4];
                for (int i = 0; i < 4; i++)
                    bl[i] = tl[i] + dir * (Mathf.Max(0.2f, tl[i].y - 0.02f) / Mathf.Max(0.2f, -dir.y));
                for (int i = 0; i < 4; i++)
                {
                    int j = (i + 1) % 4;
                    var outward = Vector3.Cross(tl[j] - tl[i], dir).normalized;
                    haze.Quad(bl[i], tl[i], tl[j], bl[j], outward,
                        new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                }
            }
        }
        private static void SunLight(TileBuildContext ctx, Vector3 at, Vector3 dir, float angle, float lumens, float range)
        {
            var go = ctx.Child("PrSun", at, null, null);
            // When dir is nearly vertical the up hint switches to forward, since LookRotation
            // cannot use an up hint parallel to the direction.
            go.transform.localRotation = Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up);
            var l = go.AddComponent<PrLight>();
            l.Kind = 0;
            l.Angle = angle;
            l.Lumens = lumens;
            l.Range = range;
            l.Colour = new Color(1f, 0.97f, 0.9f);
        }

        // =====================================================================
        // Mural: a bronze-framed mural centred on the longest north-facing
        // perimeter wall, lit by floor uplights, with the floor strip in front
        // of it blocked; then the ceiling tray. Image shape is 3.22 wide for
        // 1 tall; size follows ceiling height.
        // =====================================================================
        private static void Mural(TileBuildContext ctx, WallPlan plan)
        {
            WallFace best = null;
            foreach (var f in plan.Faces)
                if (f.Perimeter && f.N.z < -0.9f && (best == null || f.Len > best.Len)) best = f;
            if (best == null) return;
            // This is the height left above the 1.05 m frame bottom. Because the mural is w / 3.22
            // tall and w is at most scale * 3.22, its top never rises above H - TrayDrop -
            // DivingRimH.
            float scale = ctx.H - TrayDrop(ctx) - DivingRimH - 1.05f;
            // The width also leaves at least 1.2 m of wall at each end.
            float w = Mathf.Min(best.Len - 2.4f, scale * 3.2210526f);
            float s0 = (best.Len - w) / 2f, s1 = s0 + w;
            float yB = 1.05f, yT = yB + w / 3.2210526f;
            FaceQuad(ctx.Mesh("pr_mural"), best, s0, s1, yB, yT, PanelLift, true);
            FaceOutline(ctx.Mesh("pr_bronze"), best, s0 - 0.07f, s1 + 0.07f, yB - 0.07f, yT + 0.07f, 0.08f, 0.035f);
            plan.ClaimWall(best, s0 - Tread, s1 + Tread, 0f, ctx.H);
            // There is about one uplight per 3.4 m, clamped to 3 to 5. w 8 gives 3 and w 14 gives
            // 4.
            int lamps = Mathf.Clamp(Mathf.RoundToInt(w / 3.4f), 3, 5);
            for (int k = 0; k < lamps; k++)
            {
                float s = Mathf.Lerp(s0, s1, (k + 0.5f) / lamps);
                // Each lamp sits on the floor 1 m out from the wall.
                var o = best.Point(s, 1f, 0f);
                ctx.Mesh("pr_uplight").Disc(o.x, o.z, 0.006f, 0.1f, 18, false);
                ctx.Mesh("home_trim").Ring(o.x, o.z, DecalLift, 0.1f, CurbH, 18, false);
                var go = ctx.Child("PrUplight", o + Vector3.up * PanelLift, null, null);
                // Each uplight aims at the mural's mid-height point directly above its own
                // position along the wall.
                var d = (best.Point(s, 0f, (yB + yT) / 2f) - (o + Vector3.up * PanelLift)).normalized;
                go.transform.localRotation = Quaternion.LookRotation(d, -best.N);
                var l = go.AddComponent<PrLight>();
                l.Kind = 2;
                l.Angle = 140f;
                l.Lumens = 520f;
                l.Range = 9f;
                l.Colour = new Color(1f, 0.84f, 0.64f);
                // a small glow just above the lamp
                var bl = ctx.Child("PrUplightGlow", o + Vector3.up * 0.08f, null, null).AddComponent<PrLight>();
                bl.Kind = 3;
                bl.Lumens = 45f;
                bl.Range = 1.3f;
                bl.Colour = l.Colour;
            }
            // The blocked strip runs 0.4 m past each frame end and 1.6 m out from the wall. Min
            // and Max order the corners whichever way the face runs.
            var fo = best.Point(s0 - 0.4f, 0f, 0f);
            var lim = best.Point(s1 + 0.4f, 1.6f, 0f);
            ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(fo.x, lim.x), Mathf.Min(fo.z, lim.z),
                Mathf.Max(fo.x, lim.x), Mathf.Max(fo.z, lim.z)), Cell.Blocked);
            PoolTray(ctx);
        }

        // TrayDrop: how far the ceiling tray hangs; deeper in taller rooms
        private static float TrayDrop(TileBuildContext ctx) => ctx.H > 5.5f ? 0.55f : 0.36f;
    }
}
