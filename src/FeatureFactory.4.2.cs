/*
 * Furnishes one tile from the seeded random source on ctx. Classify buckets the tile by tags and
 * floor area, PlaceDetails runs shuffled detail functions until a target count succeeds, and
 * PlaceSetPiece tries shuffled, preference-ranked, biome-filtered set pieces until one succeeds.
 * Every random choice goes through ctx.Range or ctx.RangeInt, so the order and number of calls
 * decides the layout a seed produces. The shared helpers sample free rects and wall spans, pick
 * wall faces, draw geometry on a face through WallFace.Point, and build blobs, stain bands,
 * railings with colliders and a grid of panel cell centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0 {
    /// <summary>
    /// Room furnishing: picks seeded detail pieces and a set piece per tile, plus shared helpers for
    /// placement, face-aligned decals, blots, stains and railings.
    /// </summary>
    internal static partial class FeatureFactory {
        /// <summary>
        /// A "small" tag overrides everything, then a "large" tag or an area of at least
        /// SpeakerMinArea gives Large. An untagged 6 by 5 tile (area 30) is Small unless
        /// SpeakerMinArea is 30 or less.
        /// </summary>
        static TileSize Classify(TileBuildContext ctx) {
            if (ctx.Spec.Tags.Contains("small")) return TileSize.Small;
            float area = ctx.Spec.W * ctx.Spec.D;
            return (ctx.Spec.Tags.Contains("large") || area >= SpeakerMinArea) ? TileSize.Large
                 : (area < 40f) ? TileSize.Small : TileSize.Normal;
        }

        /// <summary>
        /// Works on a copy so the shuffle leaves DetailFns untouched. Only functions that return
        /// true count toward target. If nothing is placed, including when target is 0, WallOutlets
        /// runs as a fallback and its result is ignored.
        /// </summary>
        static void PlaceDetails(TileBuildContext ctx, WallPlan plan, TileSize size, int target) {
            List<FeatureFn> order = new List<FeatureFn>(DetailFns);
            Shuffle(ctx, order);
            int placed = 0;
            foreach (FeatureFn fn in order) {
                if (placed >= target) break;
                if (fn(ctx, plan, size)) placed++;
            }
            if (placed == 0) WallOutlets(ctx, plan, size);
        }

        /// <summary>
        /// LINQ OrderBy is stable, so entries of the same rank keep their shuffled order. Entries
        /// whose tile preferences are met or absent are tried before the rest. The query is lazy
        /// and stops at the first entry that builds; if none builds, the tile gets no set piece.
        /// </summary>
        static void PlaceSetPiece(TileBuildContext ctx, WallPlan plan, TileSize size) {
            List<SetEntry> order = new List<SetEntry>(SetPieceList);
            Shuffle(ctx, order);
            IEnumerable<SetEntry> ranked = order
                .OrderBy(entry => Rank(ctx, entry.Prefer))
                .Where(entry => !ctx.Biome.NoVoids || !IsVoidFeature(entry.Fn))
                .Where(entry => ctx.Biome.Id != "OFF"
                    || (entry.Fn != (FeatureFn)Pit && entry.Fn != (FeatureFn)StairsDown));
            foreach (SetEntry entry in ranked)
                if (entry.Fn(ctx, plan, size)) return;
        }
        internal static bool IsVoidFeature(FeatureFn fn) { return VoidFeatures.Contains(fn); }
        /// <summary>
        /// Returns 0 when there is no preference list or any preferred tag is on the tile, and 1
        /// otherwise.
        /// </summary>
        static int Rank(TileBuildContext ctx, string[] prefer) {
            return prefer != null && prefer.Length > 0 && !prefer.Any(t => ctx.Spec.Tags.Contains(t)) ? 1 : 0;
        }

        /// <summary>
        /// Only the preferred key is checked against the library; fallback is returned as is.
        /// </summary>
        internal static string Key(string preferred, string fallback) {
            return MaterialLibrary.Has(preferred) ? preferred : fallback;
        }

        // ---- shared helpers --------------------------------------------------

        internal static void Shuffle<T>(TileBuildContext ctx, List<T> list) {
            // Walks from the end and swaps each slot with one chosen from the unshuffled prefix.
            // The i + 1 bound lets an element stay where it is, as in a Fisher–Yates shuffle.
            // Lists of zero or one element draw no random numbers.
            for (int i = list.Count - 1; i > 0; i--) {
                int j = ctx.RangeInt(0, i + 1);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        /// <summary>
        /// Moves every edge outward by m and keeps the centre, so a 2 by 1 rect grown by 0.5
        /// becomes 3 by 2. A negative m shrinks it.
        /// </summary>
        internal static Rect Grow(Rect r, float m) { return new Rect(r.xMin - m, r.yMin - m, r.width + 2f * m, r.height + 2f * m); }

        internal static bool Claim(TileBuildContext ctx, Rect r) { return ctx.TryClaim(r.center.x, r.center.y, r.width, r.height); }

        /// <summary>
        /// Limits the centre so the whole rect stays margin inside the tile. With HalfW 3, margin
        /// 0.5 and sx 2, the centre x lies in [-1.5, 1.5]. A rect too large to fit returns false
        /// without drawing any random numbers.
        /// </summary>
        internal static bool RandomRect(TileBuildContext ctx, float sx, float sz, float margin, out Rect r) {
            float x0 = -ctx.HalfW + margin + sx * 0.5f, x1 = ctx.HalfW - margin - sx * 0.5f;
            float z0 = -ctx.HalfD + margin + sz * 0.5f, z1 = ctx.HalfD - margin - sz * 0.5f;
            if (x1 < x0 || z1 < z0) { r = new Rect(); return false; }
            r = OccupancyGrid.RectFromCenter(ctx.Range(x0, x1), ctx.Range(z0, z1), sx, sz);
            return true;
        }

        internal static bool FindSpan(TileBuildContext ctx, WallPlan plan, WallFace f, float w, float y0, float y1,
                                     float pad, out float s0) {
            // Both ends of the span keep this distance from the face ends.
            const float edge = 0.12f;               // keep clear of room-shape corners near walls
            // hi is the last start that still fits w before the far edge; a face shorter than w +
            // 2 * edge gives hi < lo and no attempts.
            float lo = edge, hi = f.Len - edge - w;
            // Gives up after 12 random starts, so a crowded face can fail even when a free gap
            // exists.
            if (hi >= lo) for (int a = 0; a < 12; a++) {
                float t = ctx.Range(lo, hi);
                if (plan.WallFree(f, t, t + w, y0, y1, pad, edge)) { s0 = t; return true; }
            }
            s0 = 0f; return false;
        }

        /// <summary>A random wall (optionally only the long perimeter walls - walls that define the room
        /// rather than cut a parallelogram corner).</summary>
        internal static WallFace PickFace(TileBuildContext ctx, WallPlan plan, float minLen, bool perimeterOnly = false) {
            // Returns null when no face qualifies, so callers must check. A random number is drawn
            // only when there is at least one candidate.
            List<WallFace> cand = new List<WallFace>();
            foreach (WallFace f in plan.Faces) {
                if (f.Len < minLen) continue;
                if (perimeterOnly && !f.Perimeter) continue;
                cand.Add(f);
            }
            return cand.Count > 0 ? cand[ctx.RangeInt(0, cand.Count)] : null;
        }

        // ---- face-local drawing (face-aligned overlay decals / outlines / lines) ----

        internal static void FaceQuad(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float d,
                                     bool unitUv = false) {
            // Skips slivers under a millimetre. Without unitUv the UVs are in the same units as s
            // and y, so a texture keeps one scale on any quad size; with unitUv it is stretched
            // over the quad once.
            if (s1 - s0 < 0.001f || y1 - y0 < 0.001f) return;
            float w = s1 - s0, h = y1 - y0;
            Vector2 uv00 = Vector2.zero;
            Vector2 uv01 = unitUv ? new Vector2(0f, 1f) : new Vector2(0f, h);
            Vector2 uv11 = unitUv ? Vector2.one : new Vector2(w, h);
            Vector2 uv10 = unitUv ? new Vector2(1f, 0f) : new Vector2(w, 0f);
            mb.Quad(f.Point(s0, d, y0), f.Point(s0, d, y1), f.Point(s1, d, y1), f.Point(s1, d, y0),
                    f.N, uv00, uv01, uv11, uv10);
        }

        /// <summary>Border outline: four strips of thickness <paramref name="t"/> just inside the rect.</summary>
        internal static void FaceOutline(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1,
                                        float t, float d) {
            // The top and bottom strips span the full width and overlap the side strips at the
            // corners.
            FaceQuad(mb, f, s0,      s0 + t, y0,     y1,     d);   // left strip
            FaceQuad(mb, f, s1 - t,  s1,     y0,     y1,     d);   // right strip
            FaceQuad(mb, f, s0,      s1,     y1 - t, y1,     d);   // top strip
            FaceQuad(mb, f, s0,      s1,     y0,     y0 + t, d);   // bottom strip
        }

        /// <summary>A straight wall-flush slit/line of width <paramref name="w"/> from local (s,y)
        /// <paramref name="p"/> to <paramref name="q"/>.</summary>
        internal static void FaceLine(MeshBuilder mb, WallFace f, Vector2 p, Vector2 q, float w, float d) {
            Vector2 dir = q - p;
            if (dir.sqrMagnitude < 1e-6f) return;
            // Perpendicular of half the line width in face coordinates. For p (0,1), q (2,1) and w
            // 0.1, perp is (0, 0.05), giving a strip from height 0.95 to 1.05.
            Vector2 perp = new Vector2(-dir.y, dir.x).normalized * (w * 0.5f);
            Vector3 p0 = f.Point(p.x + perp.x, d, p.y + perp.y);
            Vector3 p1 = f.Point(p.x - perp.x, d, p.y - perp.y);
            Vector3 p2 = f.Point(q.x - perp.x, d, q.y - perp.y);
            Vector3 p3 = f.Point(q.x + perp.x, d, q.y + perp.y);
            mb.Quad(p0, p1, p2, p3, f.N, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        /// <summary>Star-shaped radial blob: a fan of <paramref name="spokes"/> jittered-radius rays
        /// from the centre, facing <paramref name="normal"/>.</summary>
        internal static void Blob(TileBuildContext ctx, MeshBuilder mb, Vector2 c, float radius, float y,
                                 int spokes, Vector3 normal) {
            // The ring lies flat at height y in the XZ plane; normal is only passed to the mesh.
            // Each spoke draws one random factor from ColumnW to 1 that scales its radius.
            Vector3[] ring = new Vector3[spokes];
            for (int i = 0; i < spokes; i++) {
                float a = i * Mathf.PI * 2f / spokes;
                float rr = radius * ctx.Range(ColumnW, 1f);
                ring[i] = new Vector3(c.x + Mathf.Cos(a) * rr, y, c.y + Mathf.Sin(a) * rr);
            }
            Vector3 cen = new Vector3(c.x, y, c.y);
            for (int i = 0; i < spokes; i++) {
                // The modulo joins the last spoke back to the first to close the fan.
                Vector3 p0 = ring[i], p1 = ring[(i + 1) % spokes];
                // Repeating p1 as the fourth corner makes each quad a triangle. UVs come from
                // world X and Z.
                mb.Quad(cen, p0, p1, p1, normal, Uv(cen), Uv(p0), Uv(p1), Uv(p1));
            }
        }
        static Vector2 Uv(Vector3 v) { return new Vector2(v.x, v.z); }

        internal static void StainBand(MeshBuilder mb, WallFace f, float s0, float s1, float maxH, float phase) {
            // Fixed base height of the stain above the floor.
            const float y0 = 0.135f;
            const int bands = 12;
            // If s1 is not past s0, stepS is not positive and FaceQuad skips every band.
            float stepS = (s1 - s0) / bands;
            for (int i = 0; i < bands; i++) {
                float a = s0 + i * stepS, b = a + stepS;
                // ragged top edge
                float h = maxH * (ColumnW + 0.45f * Mathf.Abs(Mathf.Sin(phase + i * 1.7f)));
                FaceQuad(mb, f, a, b, y0, y0 + h, 0.004f);
            }
        }

        // ---- tile-piece details ----

        /// <summary>Railing hugging the inner perimeter of a rect: a trim curb plus posts and two
        /// horizontal bars, with collision.</summary>
        internal static void Railing(TileBuildContext ctx, Rect o) {
            // Front and back runs take the full width, while the side runs are shortened by CurbT
            // at both ends so the corners are not built twice.
            RailRun(ctx, o.xMin, o.yMin, o.xMax, o.yMin + CurbT);                 // front
            RailRun(ctx, o.xMin, o.yMax - CurbT, o.xMax, o.yMax);                 // back
            RailRun(ctx, o.xMin, o.yMin + CurbT, o.xMin + CurbT, o.yMax - CurbT); // left
            RailRun(ctx, o.xMax - CurbT, o.yMin + CurbT, o.xMax, o.yMax - CurbT); // right
        }

        static void RailRun(TileBuildContext ctx, float x0, float z0, float x1, float z1) {
            float w = x1 - x0, d = z1 - z0;
            Vector3 c = new Vector3((x0 + x1) * 0.5f, 0f, (z0 + z1) * 0.5f);
            // The longer extent sets the run's direction, so a square run counts as horizontal.
            bool horiz = w >= d;
            float len = horiz ? w : d;

            // trim curb running the full run, wearing the biome's trim material
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(c + Vector3.up * (CurbH * 0.5f), new Vector3(w, CurbH, d));
            // The collider covers the run's full footprint up to 0.95, the same height as the
            // posts.
            ctx.Collider(c + Vector3.up * (0.95f * 0.5f), new Vector3(w, 0.95f, d));

            MeshBuilder mb = ctx.Mesh(MetalKey);
            // vertical posts, one per brick-course spacing
            int posts = Mathf.Max(2, Mathf.CeilToInt(len / BrickUv) + 1);
            for (int i = 0; i < posts; i++) {
                // Posts are spread evenly between two points inset by SunPaintingChance from each
                // end, while the bars below still span the full length.
                float t = Mathf.Lerp(-len * 0.5f + SunPaintingChance, len * 0.5f - SunPaintingChance, i / (posts - 1f));
                Vector3 p = horiz ? c + new Vector3(t, 0f, 0f) : c + new Vector3(0f, 0f, t);
                mb.SolidBox(new Vector3(p.x, 0.95f * 0.5f, p.z), new Vector3(SlabD, 0.95f, SlabD));
            }
            // two horizontal bars (a top rail and a mid rail) running across every post
            foreach (float y in new[] {0.92f, 0.5f}) {
                Vector3 s = horiz ? new Vector3(len, SlabD, SlabD) : new Vector3(SlabD, SlabD, len);
                mb.SolidBox(new Vector3(c.x, y, c.z), s);
            }
        }

        /// <summary>
        /// Same corner scheme as Railing: full-width front and back strips, side strips shortened
        /// by t.
        /// </summary>
        internal static void FlatOutline(MeshBuilder mb, Rect r, float t, float y) {
            mb.FlatRect(r.xMin, r.yMin, r.xMax, r.yMin + t, y, true);
            mb.FlatRect(r.xMin, r.yMax - t, r.xMax, r.yMax, y, true);
            mb.FlatRect(r.xMin, r.yMin + t, r.xMin + t, r.yMax - t, y, true);
            mb.FlatRect(r.xMax - t, r.yMin + t, r.xMax, r.yMax - t, y, true);
        }

        internal static List<Vector2> PanelCells(TileBuildContext ctx) {
            TileSpec spec = ctx.Spec;
            // Spacing is at least 2, whatever the biome sets.
            float sp = Mathf.Max(2f, ctx.Biome.PanelSpacing);
            // Each axis has the rounded number of cells, at least one.
            int nx = Mathf.Max(1, Mathf.RoundToInt(spec.W / sp)), nz = Mathf.Max(1, Mathf.RoundToInt(spec.D / sp));
            List<Vector2> cells = new List<Vector2>();
            for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
                cells.Add(new Vector2(-ctx.HalfW + (i + 0.5f) * spec.W / nx, -ctx.HalfD + (j + 0.5f) * spec.D / nz));
            return cells;
        }
    }
}
