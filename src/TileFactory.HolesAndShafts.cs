using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        // ---- floor holes ----
        // A hole is cut in the floor and walled on every exposed edge down
        // to its bottom; fatal holes become shafts instead.
        private static void BuildHole(TileBuildContext ctx, FloorHole h)
        {
            Rect rect = HoleRect(ctx, h);
            // Depth is held at no less than 0.05, so zero or negative depths still give walls and
            // a bottom.
            float depth = Mathf.Max(0.05f, h.Depth);
            // Deep holes take the wall material, shallow ones the floor's.
            string wallKey = depth > 1.2f ? ctx.WallKey : ctx.FloorKey;
            // A wet, non-fatal hole in a PR room may be lined with the
            // vanilla pool tile.
            bool pcPool = ctx.Biome.Id == "PR" && !h.Dry && !h.Fatal
                && Mathf.Min(h.SX, h.SZ) > 0.5f && ctx.Chance(PcDrop);
            // Pools lined with this tile are recorded in VanillaPools.
            if (pcPool) VanillaPools.Add(h);
            if (pcPool) wallKey = "vanilla_pool_tile";
            // Otherwise the room may line it with the mosaic.
            bool spa = !pcPool && SpaMosaic(ctx);
            if (spa) wallKey = "pr_mosaic";
            if (pcPool) Plugin.Log.LogWarning(
                $"[PoolTile] {ctx.Root.name}: a pool lined in the mansion tile ({h.Depth:0.0} m deep).");
            float cx = rect.center.x, cz = rect.center.y;
            // Stays default for shallow holes; only fatal holes assign and use it.
            ShaftLook look = default(ShaftLook);
            if (h.Fatal)
            {
                // L0/L0D shafts carry the floor material down their sides,
                // at the floor's texture scale, with a soft lip. Every other
                // shaft uses the wall material.
                bool l0 = ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D";
                if (l0) wallKey = ctx.FloorKey;
                // The seed mixes the room name with the centre in tenths, so the same room and
                // hole always wander the same way. For example, cx 3.26 rounds to 33, and 33 *
                // 7919 gives 261327.
                look = new ShaftLook
                {
                    USc = l0 ? FloorUv(ctx) : 2f,
                    VSc = l0 ? FloorUv(ctx) : ctx.WallV * 3f,
                    Soft = l0,
                    Seed = MusicSpeaker.StableHash(ctx.Root.name)
                        ^ (Mathf.RoundToInt(cx * 10f) * 7919)
                        ^ (Mathf.RoundToInt(cz * 10f) * 104729),
                };
                BuildShaft(ctx, new Vector3(cx, 0f, cz),
                    rect.width, rect.height, depth, wallKey, look);
            }
            else
            {
                MeshBuilder wm = ctx.Mesh(wallKey);
                // Texture scale of the walls, in world units.
                float floodUv = pcPool ? 7f
                    : wallKey == ctx.FloorKey ? FloorUv(ctx) : 2f;
                // A soft rim lowers the top of the walls by the fillet radius.
                bool soft = SoftRim(ctx, h);
                // Walls stop the fillet radius below the floor, so the rim fillet covers their
                // top.
                float insetUp = soft ? -SoftEdgeR : 0f;
                foreach (var sp in Trim(Exposed(ctx, h, rect, true, rect.yMax, 1f), rect.xMin, rect.xMax, soft)) // back (+z)
                {
                    float x0 = sp.Item1, x1 = sp.Item2;
                    wm.WallRect(new Vector3(cx, 0f, rect.yMax), Vector3.back,
                        x0 - cx, x1 - cx, -depth, insetUp, cx, floodUv, floodUv, 0f);
                    // The box sits just outside the wall, and it reaches 0.4 past each end so
                    // neighbouring edges' boxes overlap at corners. A 2 m span gives a 2.8 m box.
                    ctx.Collider(new Vector3((x0 + x1) / 2f, -depth / 2f, rect.yMax + HbFrontEndZ),
                        new Vector3(x1 - x0 + 0.8f, depth, FloodSlab), 0f);
                }
                foreach (var sp in Trim(Exposed(ctx, h, rect, true, rect.yMin, -1f), rect.xMin, rect.xMax, soft)) // forward (-z)
                {
                    float x0 = sp.Item1, x1 = sp.Item2;
                    wm.WallRect(new Vector3(cx, 0f, rect.yMin), Vector3.forward,
                        cx - x1, cx - x0, -depth, insetUp, -cx, floodUv, floodUv, 0f);
                    ctx.Collider(new Vector3((x0 + x1) / 2f, -depth / 2f, rect.yMin - HbFrontEndZ),
                        new Vector3(x1 - x0 + 0.8f, depth, FloodSlab), 0f);
                }
                foreach (var sp in Trim(Exposed(ctx, h, rect, false, rect.xMax, 1f), rect.yMin, rect.yMax, soft)) // right (+x)
                {
                    float z0 = sp.Item1, z1 = sp.Item2;
                    wm.WallRect(new Vector3(rect.xMax, 0f, cz), Vector3.left,
                        cz - z1, cz - z0, -depth, insetUp, -cz, floodUv, floodUv, 0f);
                    ctx.Collider(new Vector3(rect.xMax + HbFrontEndZ, -depth / 2f, (z0 + z1) / 2f),
                        new Vector3(FloodSlab, depth, z1 - z0), 0f);
                }
                foreach (var sp in Trim(Exposed(ctx, h, rect, false, rect.xMin, -1f), rect.yMin, rect.yMax, soft)) // left (-x)
                {
                    float z0 = sp.Item1, z1 = sp.Item2;
                    wm.WallRect(new Vector3(rect.xMin, 0f, cz), Vector3.right,
                        z0 - cz, z1 - cz, -depth, insetUp, cz, floodUv, floodUv, 0f);
                    ctx.Collider(new Vector3(rect.xMin - HbFrontEndZ, -depth / 2f, (z0 + z1) / 2f),
                        new Vector3(FloodSlab, depth, z1 - z0), 0f);
                }
                // The rounded rim: a fillet along each exposed edge, in the
                // floor material, with rounded corners where spans end
                if (soft)
                {
                    var nose = ctx.Mesh(ctx.FloorKey);
                    float fu = FloorUv(ctx), R = SoftEdgeR;
                    void Run(bool alongX, float at, Vector3 @as,
                             float lo, float hi, List<(float el, float eh)> spans)
                    {
                        Vector3 P(float at2) => alongX
                            ? new Vector3(at2, 0f, at) : new Vector3(at, 0f, at2);
                        foreach (var sp in spans)
                        {
                            float a = sp.el, b = sp.eh;
                            // A span end within 0.01 of the hole's own corner counts as ending at
                            // that corner.
                            bool cutA = Mathf.Abs(a - lo) < 0.01f;
                            bool cutB = Mathf.Abs(b - hi) < 0.01f;
                            // ends away from the hole's corners are pulled
                            // back by the radius to leave room for a corner
                            float ra = cutA ? a : a + R, rb = cutB ? b : b - R;
                            Vector3 along = alongX ? Vector3.right : Vector3.forward;
                            // A span no longer than the corner room left at its ends gets no
                            // straight fillet.
                            if (rb - ra > 0.01f)
                                nose.Fillet(P(ra), P(rb), @as, R, cutA, cutB, fu);
                            // Only runs along x add corner pieces.
                            if (alongX)
                            {
                                if (!cutA)
                                    nose.RoundCorner(a, at, -depth, 0f, @as, -along, R, fu);
                                if (!cutB)
                                    nose.RoundCorner(b, at, -depth, 0f, @as, along, R, fu);
                            }
                        }
                    }
                    Run(true, rect.yMax, Vector3.back,
                        rect.xMin, rect.xMax, Exposed(ctx, h, rect, true, rect.yMax, 1f));
                    Run(true, rect.yMin, Vector3.forward,
                        rect.xMin, rect.xMax, Exposed(ctx, h, rect, true, rect.yMin, -1f));
                    Run(false, rect.xMax, Vector3.left,
                        rect.yMin, rect.yMax, Exposed(ctx, h, rect, false, rect.xMax, 1f));
                    Run(false, rect.xMin, Vector3.right,
                        rect.yMin, rect.yMax, Exposed(ctx, h, rect, false, rect.xMin, -1f));
                }

                // The bottom of the hole
                ctx.Mesh(pcPool ? "vanilla_pool_tile" : spa ? "pr_mosaic" : ctx.FloorKey).FlatRect(
                    rect.xMin, rect.yMin, rect.xMax, rect.yMax, -depth, true,
                    pcPool ? 7f : spa ? 2f : FloorUv(ctx));
                // This box is 0.5 thick, centred 0.25 below the hole's bottom.
                var hbot = ctx.Collider(new Vector3(cx, -depth - 0.25f, cz),
                    new Vector3(rect.width, 0.5f, rect.height), 0f);
                // The hole's bottom collider carries the biome's floor tag.
                SafeTag(hbot.gameObject, ctx.Biome.FloorTag);
                ExitSteps(ctx, h, rect, depth);
            }
            // Water is added to fatal holes as well as pools, whenever the biome names a water
            // material and the hole is wet.
            if (!string.IsNullOrEmpty(ctx.Biome.WaterKey) && !h.Dry)
            {
                // Fatal holes use the deep water material where the biome
                // has one; shallow pools fill to just under the floor
                string waterKey = h.Fatal && !string.IsNullOrEmpty(ctx.Biome.DeepWaterKey)
                    ? ctx.Biome.DeepWaterKey : ctx.Biome.WaterKey;
                // Pool water sits 35% of the depth down, capped at 0.18. A 0.4 deep hole gives
                // -0.14, and a 1 m hole gives -0.18. Fatal holes always sit at -0.3.
                float waterY = h.Fatal ? -0.3f : -Mathf.Min(0.18f, depth * 0.35f);
                ctx.Mesh(waterKey).FlatRect(rect.xMin, rect.yMin,
                    rect.xMax, rect.yMax, waterY, true, 3f);
                // The underside of the surface, a hair below it
                ctx.Mesh(waterKey).FlatRect(rect.xMin, rect.yMin,
                    rect.xMax, rect.yMax, waterY - 0.01f, false, 3f);
            }

            // The railing runs 0.14 outside the hole on every side, fatal or not.
            if (ctx.Spec.Tags.Contains("railed"))
            {
                const float RailInset = 0.14f;
                FeatureFactory.Railing(ctx, Rect.MinMaxRect(
                    rect.xMin - RailInset, rect.yMin - RailInset,
                    rect.xMax + RailInset, rect.yMax + RailInset));
            }

            // The layout grid is blocked out to FloodSlab past each edge, which covers the wall
            // colliders placed outside the hole.
            ctx.Grid.Mark(Rect.MinMaxRect(rect.xMin - FloodSlab, rect.yMin - FloodSlab,
                rect.xMax + FloodSlab, rect.yMax + FloodSlab), Cell.Blocked);
            // Panels are kept out to Inset past the hole's edges.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(rect.xMin - Inset, rect.yMin - Inset,
                rect.xMax + Inset, rect.yMax + Inset));

            if (h.Fatal)
            {
                var ho = ctx.Child("FatalHole", new Vector3(cx, 0f, cz), null, 0);
                var fh = ho.AddComponent<FatalHole>();
                fh.Size = new Vector2(rect.width, rect.height);
                fh.Depth = depth;
                fh.Look = look;
                // Finds the shaft by the name BuildShaft gave it; both round the centre to tenths
                // the same way, so the rounding here and there must stay identical.
                fh.Shaft = ctx.Root.transform.Find($"PitShaft_{Mathf.RoundToInt(cx * 10f)}_{Mathf.RoundToInt(cz * 10f)}");
            }
        }

        internal static List<(float, float)> Exposed(TileBuildContext ctx, FloorHole h, Rect r,
            bool alongX, float at, float outward)
        {
            var spans = new List<(float, float)>
            {
                alongX ? (r.xMin, r.xMax) : (r.yMin, r.yMax)
            };
            foreach (var o in ctx.Spec.Holes)
            {
                // A hole is recognised as itself by equal position and size. Fatal neighbours
                // never remove span, so walls stay built against shafts.
                if (o.Fatal || (o.X == h.X && o.Z == h.Z && o.SX == h.SX && o.SZ == h.SZ))
                    continue;
                var or2 = HoleRect(ctx, o);
                // The probe lies 0.02 outside this edge. Only a hole that strictly contains it
                // across the edge cuts the span.
                float p = at + outward * 0.02f;        // just past this edge, outside the hole
                if (alongX ? p <= or2.yMin || p >= or2.yMax : p <= or2.xMin || p >= or2.xMax)
                    continue;
                float a = alongX ? or2.xMin : or2.yMin, b = alongX ? or2.xMax : or2.yMax;
                var next = new List<(float, float)>();
                foreach (var sp in spans)
                {
                    // Subtracts the neighbour's interval from each span. For example, (0,4) minus
                    // (1,2) leaves (0,1) and (2,4). A fully covered edge leaves no spans and so no
                    // wall.
                    if (b <= sp.Item1 || a >= sp.Item2) { next.Add(sp); continue; }
                    if (a > sp.Item1) next.Add((sp.Item1, a));
                    if (b < sp.Item2) next.Add((b, sp.Item2));
                }
                spans = next;
            }
            // Drop slivers left between neighbouring holes.
            spans.RemoveAll(s => s.Item2 - s.Item1 < 0.01f);
            return spans;
        }

        /// <summary>How a fatal shaft's walls look: the texture scale across (USc) and down (VSc),
        /// a rounded lip at the top (Soft), and the seed of its band offsets.</summary>
        internal struct ShaftLook
        {
            public float USc, VSc;
            public bool Soft;
            public int Seed;
        }

        // ---- the fatal shaft: its own object holding the wall and bottom
        //      meshes and five box colliders sized by ShaftColliders ----
        private static void BuildShaft(TileBuildContext ctx, Vector3 centre,
            float w, float dz, float d, string wallKey, ShaftLook look)
        {
            // The name encodes the centre in tenths of a unit, e.g. cx 3.26 gives 33, and
            // FatalHole later finds the shaft by this exact name.
            var shaft = ctx.Child($"PitShaft_{Mathf.RoundToInt(centre.x * 10f)}_{Mathf.RoundToInt(centre.z * 10f)}", centre);
            ShaftGeometry(w, dz, d, look, out var walls, out var bottom);
            foreach (var (key, mb) in new (string, MeshBuilder)[]
            {
                (wallKey, walls), ("feat_void", bottom)
            })
                {
                    var go = ctx.Child($"Mesh_{key}", Vector3.zero, shaft);
                    var m = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_" + shaft.name + "_" + key));
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    go.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                    // The void bottom gets no mesh collider; Col_ShaftBottom stands in for it.
                    if (key != "feat_void") go.AddComponent<MeshCollider>().sharedMesh = m;
                }
                // These boxes are created empty and only sized by ShaftColliders.
                foreach (var n in new[] { "Col_ShaftN", "Col_ShaftS", "Col_ShaftE",
                    "Col_ShaftW", "Col_ShaftBottom" })
                    ctx.Child(n, Vector3.zero, shaft).AddComponent<BoxCollider>();
                SafeTag(shaft.transform.Find("Col_ShaftBottom").gameObject, ctx.Biome.FloorTag);
            ShaftColliders(shaft.transform, w, dz, d);
        }

        // Seeded horizontal offsets of the shaft at each band boundary.
        private static Vector2[] ShaftOffsets(int seed, int count)
        {
            var rng = new Random(seed);
            var o = new Vector2[count];
            // One axis alternates side to side, the other drifts slightly.
            bool xWander = rng.NextDouble() < 0.5;
            float a = rng.NextDouble() < 0.5 ? 1f : -1f, prev = 0f, prev2 = 0f;
            // o[0] stays zero, so the top band lines up with the rim cut in the floor.
            for (int k = 1; k < count; k++)
            {
                float cross = a * 1.2f * (0.45f + 0.55f * (float)rng.NextDouble());
                if (Mathf.Abs(cross - prev) > 2.4f)      // limit the shift between bands
                    cross = prev + Mathf.Sign(cross - prev) * 2.4f;
                // The other axis takes a random-walk step of up to 0.25, held within
                // ±0.35.
                float along = Mathf.Clamp(prev2 + ((float)rng.NextDouble() * 2f - 1f)
                    * 0.25f, -0.35f, 0.35f);
                o[k] = xWander ? new Vector2(cross, along) : new Vector2(along, cross);
                prev = cross; prev2 = along;
                // The sign alternates, so successive bands swing to opposite sides by between 0.54
                // and 1.2.
                a = -a;
            }
            return o;
        }

        /// <summary>One panel per band on each of the four sides, from the
        /// rim down to the bottom, each band shifted by its seeded offset;
        /// a soft look adds a rounded lip at the top, and the bottom sits
        /// under the last offset.</summary>
        internal static void ShaftGeometry(float w, float dz, float d, ShaftLook look,
            out MeshBuilder walls, out MeshBuilder bottom)
        {
            float halfX = w / 2f, halfZ = dz / 2f;
            float lip = look.Soft ? -ShaftLip : 0f;   // the walls start below the rounded lip
            // There is at least one band. The lip shortens the run, and a partial band rounds up,
            // so 2.5 bands' worth gives 3.
            int bands = Mathf.Max(1, Mathf.CeilToInt((d + lip) / ShaftBand));
            var off = ShaftOffsets(look.Seed, bands + 1);
            float Y(int k) => k == 0 ? 0f : k < bands ? -k * ShaftBand : -d;
            Vector2 Off(int k) => k < bands ? off[k]
                : Vector2.Lerp(off[bands - 1], off[bands], (d - (bands - 1) * ShaftBand) / ShaftBand);
            Vector2 U(float a, float v) => new Vector2(a / look.USc, v / look.VSc);
            walls = new MeshBuilder();
            (Vector3 n, Vector3 c, float r)[] sides =
            {
                (Vector3.back, new Vector3(0f, 0f, halfZ), halfX),
                (Vector3.forward, new Vector3(0f, 0f, -halfZ), halfX),
                (Vector3.left, new Vector3(halfX, 0f, 0f), halfZ),
                (Vector3.right, new Vector3(-halfX, 0f, 0f), halfZ),
            };
            foreach (var (n, c, r) in sides)
            {
                var right = Vector3.Cross(Vector3.up, -n).normalized;
                Vector3 P(int k, float a, float v)
                { var o2 = Off(k); return c + right * a + new Vector3(o2.x, v, o2.y); }
                Vector3 L(float x, float y, float sgn)
                    => c - n * x + right * (sgn * (r + x)) + Vector3.up * y;
                for (int k = 0; k < bands; k++)
                {
                    // The first band starts under the lip so it meets the rounded edge.
                    float y0 = k == 0 ? lip : Y(k), y1 = Y(k + 1);
                    var ul = P(k, -r, y0); var ur = P(k, r, y0);
                    var ll = P(k + 1, -r, y1); var lr = P(k + 1, r, y1);
                    var nrm = Vector3.Cross(ur - ul, ll - ul).normalized;
                    // Normals are flipped to face n, into the shaft.
                    if (Vector3.Dot(nrm, n) < 0f) nrm = -nrm;
                    walls.Quad(ll, ul, ur, lr, nrm,
                        U(-r, y1), U(-r, y0), U(r, y0), U(r, y1));
                }
                if (!look.Soft) continue;
                for (int k = 0; k < 4; k++)
                {
                    // The lip is a quarter arc built from four quads.
                    float a0 = 0.5f * Mathf.PI * k / 4f;
                    float a1 = 0.5f * Mathf.PI * (k + 1) / 4f;
                    float e0 = ShaftLip * (1f - Mathf.Sin(a0));
                    // The top ring is raised 0.003 above the arc.
                    float y0 = -0.07f + ShaftLip * Mathf.Cos(a0) + (k == 0 ? 0.003f : 0f);
                    float e1 = ShaftLip * (1f - Mathf.Sin(a1));
                    float y1 = -0.07f + ShaftLip * Mathf.Cos(a1);
                    var nrm = (Vector3.up * Mathf.Cos((a0 + a1) / 2f)
                        + n * Mathf.Sin((a0 + a1) / 2f)).normalized;   // the arc's own normal
                    var ul = L(e0, y0, -1f); var ur = L(e0, y0, 1f);
                    var ll = L(e1, y1, 1f); var lr = L(e1, y1, -1f);
                    // Lip UVs come from world x and z, so the lip's texture is mapped in the
                    // floor's plane.
                    walls.Quad(ul, ur, ll, lr, nrm,
                        new Vector2(ul.x, ul.z) / look.USc, new Vector2(ur.x, ur.z) / look.USc,
                        new Vector2(ll.x, ll.z) / look.USc, new Vector2(lr.x, lr.z) / look.USc);
                }
            }
            bottom = new MeshBuilder();
            var fo = Off(bands);
            // The bottom is shifted by the final offset, so it sits under the lowest band.
            bottom.FlatRect(-halfX + fo.x, -halfZ + fo.y, halfX + fo.x, halfZ + fo.y, -d, true, 2f);
        }

        /// <summary>Places and sizes the shaft's box colliders: four walls
        /// around the shaft and one box below its floor. Missing children
        /// are skipped.</summary>
        internal static void ShaftColliders(Transform shaft, float w, float dz, float d)
        {
            void Set(string n, Vector3 c, Vector3 s)
            {
                var t = shaft.Find(n);
                // Missing children and children without a BoxCollider are left alone.
                if (t == null || !t.TryGetComponent(out BoxCollider b)) return;
                t.localPosition = c; b.size = s;
            }
            // The 1.22 margin exceeds the largest band offset ShaftOffsets can give (|cross| at
            // most 1.2, |along| at most 0.35), so the wandering walls stay inside these boxes.
            const float m = 1.22f;
            // The N and S boxes run past the E and W boxes by FloodSlab + m at each end, closing
            // the corners.
            Set("Col_ShaftN", new Vector3(0f, -d / 2f, dz / 2f + m + HbFrontEndZ),
                new Vector3(w + 2f * (FloodSlab + m), d, FloodSlab));
            Set("Col_ShaftS", new Vector3(0f, -d / 2f, -dz / 2f - m - HbFrontEndZ),
                new Vector3(w + 2f * (FloodSlab + m), d, FloodSlab));
            Set("Col_ShaftE", new Vector3(w / 2f + m + HbFrontEndZ, -d / 2f, 0f),
                new Vector3(FloodSlab, d, dz + 2f * m));
            Set("Col_ShaftW", new Vector3(-w / 2f - m - HbFrontEndZ, -d / 2f, 0f),
                new Vector3(FloodSlab, d, dz + 2f * m));
            Set("Col_ShaftBottom", new Vector3(0f, -d - 0.25f, 0f),
                new Vector3(w + 2f * m, 0.5f, dz + 2f * m));
        }
    }
}
