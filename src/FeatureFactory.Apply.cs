/*
 * Runs the per-tile decoration pass and supplies the shared placement and mesh helpers that the
 * feature routines call. Apply builds a WallPlan, stores it on the context and claims wall space
 * behind platforms. It then builds trim, sizes the tile, and dispatches on spec tags and biome id:
 * a few tags return early, while the rest add to each other before the generic details, set pieces
 * and shift decor. Every random choice here is drawn through ctx (Range, RangeInt, Chance), and
 * some calls are wrapped in ctx.OwnStream with a fixed number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static BackroomsLevel0.FeatureFactory;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        public static void Apply(TileBuildContext ctx)
        {
            // The plan is stored on ctx before any feature runs, so routines that read ctx.Plan
            // see this tile's faces.
            WallPlan plan = WallPlan.Build(ctx);
            ctx.Plan = plan;
            // HOME and OFF claim behind the spec's own platforms; spot platforms are claimed in
            // any biome that has them.
            if (ctx.Biome.Id == "HOME" || ctx.Biome.Id == "OFF") plan.ClaimBehindPlatforms(ctx.Spec);
            if (ctx.SpotPlatforms.Count > 0) plan.ClaimBehindPlatforms(ctx.SpotPlatforms);

            // Trim is built first, ahead of every tag branch, including the early-return ones.
            TrimBuilder.Build(ctx, plan);
            // Size is computed once and passed to room, detail and set-piece placement below.
            TileSize size = Classify(ctx);

            // These tags are exclusive: the first match in this order builds its room and returns,
            // skipping speakers, paintings, outlets, details and set pieces.
            if (ctx.Spec.Tags.Contains("async"))
            {
                AsyncOutpost(ctx);
                return;
            }
            if (ctx.Spec.Tags.Contains("speakerroom"))
            {
                SpeakerRoom(ctx);
                return;
            }
            if (ctx.Spec.Tags.Contains(SyncEntranceTag))
            {
                SyncEntrance(ctx);
                return;
            }
            if (ctx.Spec.Tags.Contains(HomeEntranceTag))
            {
                HomeEntrance(ctx);
                // A one-face plan is made just for the speaker, separate from the main plan. Its
                // face sits 0.1 inside the +x wall, faces -x and runs along +z from z = 2.4. With
                // HalfD = 6 its length is 2.1, so it ends at z = 4.5, 1.5 short of the far edge.
                float ew = ctx.HalfW, ed = ctx.HalfD;
                WallFace ef = new()
                {
                    O = new Vector3(ew - 0.1f, 0, 2.4f),
                    N = Vector3.left,
                    A = Vector3.forward,
                    Len = ed - 3.9f,
                    Perimeter = true
                };
                WallPlan ep = new() { H = ctx.H };
                ep.Faces.Add(ef);
                WallSpeaker(ctx, ep, true, HomeTrack, FireRoomOpeningTop);
                return;
            }
            if (ctx.Spec.Tags.Contains(PoolEntranceTag))
            {
                PoolEntrance(ctx, plan);
                return;
            }
            if (ctx.Spec.Tags.Contains(ChristmasTag))
            {
                ChristmasRoom(ctx, plan);
                return;
            }
            // The arch room still gets a wall speaker and, by chance, a sun painting (argument 1.3
            // here, 1.75 on the general path), then returns.
            if (ctx.Spec.Tags.Contains("rohnerarch"))
            {
                RohnerArchRoom(ctx, plan, size);
                WallSpeaker(ctx, plan, true, null, -1f);
                if (ctx.Chance(SunPaintingChance)) SunPainting(ctx, plan, 1.3f);
                return;
            }
            // From here on, tags are not exclusive: a spec carrying several of them gets each
            // routine, in this order.
            if (ctx.Spec.Tags.Contains(DeliveryShipTag)) DeliveryShipRoom(ctx);
            if (ctx.Spec.Tags.Contains("fireroom")) FireRoom(ctx, plan);
            if (ctx.Spec.Tags.Contains("pitroom")) ConversationPit(ctx, plan);
            if (ctx.Spec.Tags.Contains(HomeNewTag)) HomeNewRooms(ctx, plan);
            if (ctx.Spec.Tags.Contains("sunkenlounge")) SunkenLounge(ctx, plan);
            if (ctx.Spec.Tags.Contains("platformroom")) PlatformRoom(ctx, plan);
            if (ctx.Spec.Tags.Contains("greatroom")) GreatRoomPlatform(ctx, GreatRoomFurred);
            // Background-identity pieces (cupboard bank, paint strips, clutter) add geometry, so skip
            // them on trimmed tiles — keep the tile's real silhouette (e.g. pillar-connector stubs).
            bool open = NoTrim(ctx);
            if (open && ctx.Spec.Tags.Contains(SoffitTag)) Level0Soffit(ctx);
            InnerDoors.Mark(ctx);
            SpecSoffits(ctx);
            if (open) Level0RefPieces(ctx, plan);
            if (ctx.Spec.Tags.Contains("bar")) HomeBar(ctx, plan);
            if (ctx.Spec.Tags.Contains("nookroom")) NookRoom(ctx, plan);
            if (ctx.Spec.Tags.Contains("dividerroom"))
            {
                DividerRoom(ctx, plan);
                ctx.HomeCeiling = true;
            }
            if (ctx.Spec.Tags.Contains("coffered"))
            {
                CofferedCeiling(ctx);
                ctx.HomeCeiling = true;
            }
            if (ctx.Spec.Tags.Contains(UnfinishedTag)) UnfinishedOffice(ctx, plan);
            if (ctx.Spec.Tags.Contains(TallOfficesTag)) TallOfficeRoom(ctx, plan);
            if (ctx.Spec.Tags.Contains(WindowFloorTag)) OfficeWindowFloor(ctx, plan);
            if (ctx.Spec.Tags.Contains(PowerlineTag)) PowerlineRoom(ctx, plan);
            if (ctx.Biome.Id == "PR") PoolroomsStructure(ctx, plan);
            if (ctx.Biome.Id == "OFF" && ctx.Spec.Tags.Contains(PhotoOfficeTag)) OfficePhotoRoom(ctx, plan);
            if (ctx.Biome.Id == "OFF") OfficeStructure(ctx, plan);
            if (ctx.Spec.Tags.Contains(RedWindowsTag)) RedWindows(ctx, plan);
            // HomeStructure runs inside its own OwnStream call, after all the tag-driven rooms
            // above.
            if (ctx.Biome.Id == "HOME") ctx.OwnStream(4251258, () => HomeStructure(ctx, plan));

            // When the tile has a cove, the height argument is H - Cove - Tread; otherwise it is
            // -1.
            WallSpeaker(ctx, plan, false, null, ctx.Cove > 0 ? ctx.H - ctx.Cove - Tread : -1);
            if (ctx.Chance(SunPaintingChance)) SunPainting(ctx, plan, 1.75f);
            BreakerSlot(ctx, plan);
            // HOME and PR finish in their own Apply routines and return, so they never reach
            // generic details, set pieces or shift decor; OFF continues past its block.
            if (ctx.Biome.Id == "HOME")
            {
                ApplyHome(ctx, plan, size);
                return;
            }
            if (ctx.Biome.Id == "PR")
            {
                ApplyPoolrooms(ctx, plan, size);
                return;
            }
            if (ctx.Biome.Id == "OFF")
            {
                ApplyOffice(ctx, plan, size);
                // This uses the same OwnStream number, 47079, as PartitionOutlets in the Level 0
                // block below.
                ctx.OwnStream(47079, () => PartitionOutlets(ctx));
            }
            // L0D adds its grime, tears and cupboards here and then also falls into the shared
            // L0/L0D block.
            if (ctx.Biome.Id == "L0D")
            {
                WallGrime(ctx, plan);
                WallTears(ctx, plan);
                Cupboards(ctx, plan, size, true, false);
                ctx.OwnStream(52753, () => CeilingGrime(ctx));
                ctx.OwnStream(16032741, () => EmptyFrames(ctx, plan));
            }
            if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D")
            {
                // Only L0D wraps Level0Details in its own OwnStream; L0 calls it directly.
                if (ctx.Biome.Id == "L0D") ctx.OwnStream(14580241, () => Level0Details(ctx, plan, size));
                else Level0Details(ctx, plan, size);
                ctx.OwnStream(828647, () => CarpetStains(ctx));
                if (ctx.Spec.Tags.Contains("l0variation")) ctx.OwnStream(501018, () => L0Variation(ctx, plan));
                WoodRail(ctx, plan, ctx.Chance(ctx.Biome.Id == "L0" ? Tread : 0.3f));
                RareWallFeatures.Record(ctx, plan);
                if (ctx.Biome.Id == "L0" && ctx.Chance(Tread))
                {
                    Cupboards(ctx, plan, size, false, true);
                }
                // A tile can get up to four WallOutlets calls: this roll at 0.62, then 0.5 and 0.2
                // in the stream below, plus a fourth on L0 at OutpostWall.
                if (ctx.Chance(0.62f)) WallOutlets(ctx, plan, size);
                ctx.OwnStream(47080, () =>
                {
                    if (ctx.Chance(0.5f)) WallOutlets(ctx, plan, size);
                    if (ctx.Chance(0.2f)) WallOutlets(ctx, plan, size);
                    if (ctx.Biome.Id == "L0" && ctx.Chance(OutpostWall)) WallOutlets(ctx, plan, size);
                });
                ctx.OwnStream(47079, () => PartitionOutlets(ctx));
                if (ctx.Chance(0.3f)) SwitchPlate(ctx, plan, size);
                ctx.OwnStream(16388583, () => { if (ctx.Chance(0.3f)) FallenCeilingTiles(ctx, plan); });
            }

            // Small and Normal tiles draw the same range here; only Large draws RangeInt(1, 3).
            // The 1 + ... makes the target at least 1.
            int target = 1 + (size == TileSize.Small ? ctx.RangeInt(0, 2) : size == TileSize.Large ? ctx.RangeInt(1, 3) : ctx.RangeInt(0, 2));
            PlaceDetails(ctx, plan, size, target);

            int rolls = size == TileSize.Small ? ctx.RangeInt(0, 2) : size == TileSize.Large ? ctx.RangeInt(2, 4) : ctx.RangeInt(1, 3);
            // Each roll is gated by the biome's FeatureChance and is skipped outright on
            // powerline, unfinished and vault tiles.
            for (int i = 0; i < rolls; i++)
                if (ctx.Chance(ctx.Biome.FeatureChance) && !ctx.Spec.Tags.Contains(PowerlineTag) && !ctx.Spec.Tags.Contains(UnfinishedTag) && !IsVault(ctx))
                    PlaceSetPiece(ctx, plan, size);

            PlaceShiftDecor(ctx, plan, size);
        }

        // The delivery ship stands in the middle of the room: DeliveryShipSwitch copies the
        // ship onto this childless marker before the nav mesh bakes, fitted to the ShipFootL by
        // ShipFootW bay (long side along z), which is kept clear of furniture.
        private static void DeliveryShipRoom(TileBuildContext ctx)
        {
            ctx.Child(DeliveryShipMarker, Vector3.zero);
            ctx.Grid.Mark(OccupancyGrid.RectFromCenter(0f, 0f, ShipFootW, ShipFootL), Cell.Blocked);
        }

        /// <summary>
        /// An explicit "small" tag is checked first and wins over "large". Otherwise area decides:
        /// a 6×6 tile (36) is Small, and an 8×6 tile (48) is Normal unless SpeakerMinArea is at
        /// most 48.
        /// </summary>
        private static TileSize Classify(TileBuildContext ctx)
        {
            if (ctx.Spec.Tags.Contains("small")) return TileSize.Small;
            float area = ctx.Spec.W * ctx.Spec.D;
            if (ctx.Spec.Tags.Contains("large") || area >= SpeakerMinArea) return TileSize.Large;
            return area < 40 ? TileSize.Small : TileSize.Normal;
        }

        /// <summary>
        /// Tries shuffled detail functions until target of them report success; functions that
        /// return false do not count. If none succeeds, WallOutlets is called so the tile still
        /// gets something.
        /// </summary>
        private static void PlaceDetails(TileBuildContext ctx, WallPlan plan, TileSize size, int target)
        {
            // The list is copied, so removals here leave the shared DetailFns intact.
            List<FeatureFn> fns = new(DetailFns);
            fns.Remove(FloorDrain); // un-gated floor drain belongs to the bathroom only
            // OFF drops one HangingTile entry with Remove, while L0/L0D drop every entry with
            // RemoveAll.
            if (ctx.Biome.Id == "OFF") fns.Remove(HangingTile);
            if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D") fns.RemoveAll(fn => fn == HangingTile); // L0 has no ceiling tiles
            Shuffle(ctx, fns);
            int placed = 0;
            foreach (FeatureFn fn in fns)
            {
                if (placed >= target) break;
                if (fn(ctx, plan, size)) placed++;
            }
            if (placed == 0) WallOutlets(ctx, plan, size);
        }

        /// <summary>
        /// Places at most one set piece per call, stopping at the first entry whose function
        /// returns true. Shuffling first and then using LINQ's stable OrderBy puts preferred
        /// entries ahead of the rest while keeping their order random within each rank.
        /// </summary>
        private static void PlaceSetPiece(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            List<SetEntry> candidates = new(SetPieceList);
            Shuffle(ctx, candidates);
            foreach (SetEntry entry in candidates.OrderBy(entry => Rank(ctx, entry.Prefer))
                .Where(entry => !ctx.Biome.NoVoids || !IsVoidFeature(entry.Fn))
                .Where(entry => ctx.Biome.Id != "OFF" || (entry.Fn != Pit && entry.Fn != StairsDown)))
                if (entry.Fn(ctx, plan, size)) break;
        }

        internal static bool IsVoidFeature(FeatureFn fn) => VoidFeatures.Contains(fn);

        /// <summary>
        /// Rank 0 goes to entries with no preference list or with at least one tag found on the
        /// spec; all others get 1 and are tried later.
        /// </summary>
        private static int Rank(TileBuildContext ctx, string[] prefer) =>
            prefer == null || prefer.Length == 0 || prefer.Any(t => ctx.Spec.Tags.Contains(t)) ? 0 : 1;

        /// <summary>
        /// Falls back to the second key when the material library lacks the preferred one.
        /// </summary>
        internal static string Key(string preferred, string fallback) =>
            MaterialLibrary.Has(preferred) ? preferred : fallback;

        /// <summary>
        /// Fisher–Yates pass from the end, swapping each slot with an index drawn by RangeInt(0, i
        /// + 1); lists of zero or one entries are left as they are.
        /// </summary>
        internal static void Shuffle<T>(TileBuildContext ctx, List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = ctx.RangeInt(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Expands the rect by m on every side, so Rect(1, 2, 3, 4) with m = 0.5 becomes (0.5, 1.5,
        /// 4, 5); a negative m shrinks it.
        /// </summary>
        internal static Rect Grow(Rect r, float m) => new(r.xMin - m, r.yMin - m, r.width + m * 2, r.height + m * 2);

        /// <summary>
        /// TryClaim takes a centre and size, so the min-corner Rect is converted here.
        /// </summary>
        internal static bool Claim(TileBuildContext ctx, Rect r) => ctx.TryClaim(r.center.x, r.center.y, r.width, r.height);

        /// <summary>
        /// Picks a centre so that the sx × sz rect stays margin inside the tile. With HalfW = 3,
        /// margin 0.5 and sx = 2, cx is drawn from -1.5 to 1.5. It returns false without drawing
        /// when the rect does not fit on either axis.
        /// </summary>
        internal static bool RandomRect(TileBuildContext ctx, float sx, float sz, float margin, out Rect r)
        {
            float x0 = -ctx.HalfW + margin + sx * 0.5f, x1 = ctx.HalfW - margin - sx * 0.5f;
            float z0 = -ctx.HalfD + margin + sz * 0.5f, z1 = ctx.HalfD - margin - sz * 0.5f;
            if (x1 < x0 || z1 < z0) { r = default; return false; }
            float cx = ctx.Range(x0, x1), cz = ctx.Range(z0, z1);
            r = OccupancyGrid.RectFromCenter(cx, cz, sx, sz);
            return true;
        }

        /// <summary>
        /// Makes up to 12 random tries for a start offset s along the face, keeping a 0.12 inset at
        /// both ends, and returns the first s whose span is free in the plan. With Len = 2 and w =
        /// 1, s is drawn from 0.12 to 0.88. Faces shorter than w + 0.24 fail with no draws.
        /// </summary>
        internal static bool FindSpan(TileBuildContext ctx, WallPlan plan, WallFace f, float w, float y0, float y1, float pad, out float s0)
        {
            const float inset = 0.12f;
            float hi = f.Len - inset - w;
            if (hi >= inset)
                for (int k = 0; k < 12; k++)
                {
                    float s = ctx.Range(inset, hi);
                    if (plan.WallFree(f, s, s + w, y0, y1, pad, inset)) { s0 = s; return true; }
                }
            s0 = 0; return false;
        }

        /// <summary>
        /// Picks uniformly among faces of at least minLen, optionally only perimeter faces. It
        /// returns null when none qualify, so callers must check.
        /// </summary>
        internal static WallFace PickFace(TileBuildContext ctx, WallPlan plan, float minLen, bool perimeterOnly = false)
        {
            List<WallFace> cands = new();
            foreach (WallFace f in plan.Faces)
                if (f.Len >= minLen && (!perimeterOnly || f.Perimeter)) cands.Add(f);
            return cands.Count > 0 ? cands[ctx.RangeInt(0, cands.Count)] : null;
        }

        /// <summary>
        /// Spans thinner than 1 mm on either axis are skipped. By default the UVs are in metres
        /// along and up the face, so textures tile by size; unitUv maps the quad to 0..1 instead. d
        /// is the offset along the face normal.
        /// </summary>
        internal static void FaceQuad(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float d,
            bool unitUv = false)
        {
            if (s1 - s0 < 0.001f || y1 - y0 < 0.001f) return;
            float iw = s1 - s0, ih = y1 - y0;
            Vector2 uv0 = Vector2.zero, uv1 = unitUv ? new Vector2(0, 1) : new Vector2(0, ih),
                uv2 = unitUv ? Vector2.one : new Vector2(iw, ih), uv3 = unitUv ? new Vector2(1, 0) : new Vector2(iw, 0);
            mb.Quad(f.Point(s0, d, y0), f.Point(s0, d, y1), f.Point(s1, d, y1), f.Point(s1, d, y0),
                f.N, uv0, uv1, uv2, uv3);
        }

        /// <summary>
        /// Builds a rectangular frame of thickness t from four quads. The side strips run the full
        /// height and the top and bottom strips the full width, so the corners are covered twice.
        /// </summary>
        internal static void FaceOutline(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float t,
            float d)
        {
            FaceQuad(mb, f, s0, s0 + t, y0, y1, d);
            FaceQuad(mb, f, s1 - t, s1, y0, y1, d);
            FaceQuad(mb, f, s0, s1, y1 - t, y1, d);
            FaceQuad(mb, f, s0, s1, y0, y0 + t, d);
        }

        /// <summary>
        /// p and q are face coordinates (along, height). The strip is offset by half of w on each
        /// side, perpendicular to p→q, and a zero-length line draws nothing.
        /// </summary>
        internal static void FaceLine(MeshBuilder mb, WallFace f, Vector2 p, Vector2 q, float w, float d)
        {
            Vector2 dir = q - p;
            if (dir.sqrMagnitude < 1e-6f) return;
            Vector2 off = new Vector2(-dir.y, dir.x).normalized * (w * 0.5f);
            Vector3 a = f.Point(p.x + off.x, d, p.y + off.y), b = f.Point(p.x - off.x, d, p.y - off.y),
                c2 = f.Point(q.x - off.x, d, q.y - off.y), d2 = f.Point(q.x + off.x, d, q.y + off.y);
            mb.Quad(a, b, c2, d2, f.N, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }

        /// <summary>
        /// Draws an irregular horizontal star at height y: each spoke gets a radius of 55–100% of
        /// radius, and each wedge is sent to Quad with its last vertex repeated, so it renders as a
        /// triangle. UVs come from world x and z.
        /// </summary>
        internal static void Blob(TileBuildContext ctx, MeshBuilder mb, Vector2 c, float radius, float y, int spokes,
            Vector3 normal)
        {
            Vector3[] pts = new Vector3[spokes];
            for (int i = 0; i < spokes; i++)
            {
                float a = i * Mathf.PI * 2 / spokes;
                float rr = radius * ctx.Range(0.55f, 1f);
                pts[i] = new Vector3(c.x + Mathf.Cos(a) * rr, y, c.y + Mathf.Sin(a) * rr);
            }
            Vector3 ctr = new Vector3(c.x, y, c.y);
            for (int i = 0; i < spokes; i++)
            {
                Vector3 a = pts[i], b = pts[(i + 1) % spokes];
                mb.Quad(ctr, a, b, b, normal, Uv(ctr), Uv(a), Uv(b), Uv(b));
            }
        }

        private static Vector2 Uv(Vector3 v) => new(v.x, v.z);

        /// <summary>
        /// Splits the span into 12 columns rising from 0.135, set 4 mm off the wall. Each column is
        /// 55–100% of maxH, following |sin(phase + 1.7·i)|; with phase 0, column 0 is 0.55·maxH
        /// tall.
        /// </summary>
        internal static void StainBand(MeshBuilder mb, WallFace f, float s0, float s1, float maxH, float phase)
        {
            const float baseY = 0.135f;
            const int cols = 12;
            float cell = (s1 - s0) / cols;
            for (int i = 0; i < cols; i++)
            {
                float a = s0 + i * cell, b = a + cell;
                float hgt = maxH * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(phase + i * 1.7f)));
                FaceQuad(mb, f, a, b, baseY, baseY + hgt, 0.004f);
            }
        }

        /// <summary>
        /// The two runs along x cover the full width, and the side runs are shortened by CurbT at
        /// both ends so the four curbs don't overlap.
        /// </summary>
        internal static void Railing(TileBuildContext ctx, Rect o)
        {
            RailRun(ctx, o.xMin, o.yMin, o.xMax, o.yMin + CurbT);
            RailRun(ctx, o.xMin, o.yMax - CurbT, o.xMax, o.yMax);
            RailRun(ctx, o.xMin, o.yMin + CurbT, o.xMin + CurbT, o.yMax - CurbT);
            RailRun(ctx, o.xMax - CurbT, o.yMin + CurbT, o.xMax, o.yMax - CurbT);
        }

        /// <summary>
        /// Each run gets a trim-material curb, a 0.95-tall collider and metal posts and rails. The
        /// run lies along its longer side. Posts are spaced by Max(2, CeilToInt(len / 1.2) + 1) and
        /// inset 0.04 from the ends, so len = 3 gives 4 posts. Two rails sit at heights 0.92 and
        /// 0.5.
        /// </summary>
        private static void RailRun(TileBuildContext ctx, float x0, float z0, float x1, float z1)
        {
            float sx = x1 - x0, sz = z1 - z0;
            Vector3 p = new((x0 + x1) * 0.5f, 0, (z0 + z1) * 0.5f);
            bool alongX = sx >= sz;
            float len = alongX ? sx : sz;
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(p + Vector3.up * 0.075f, new Vector3(sx, CurbH, sz), 0, top: true);
            ctx.Collider(p + Vector3.up * 0.475f, new Vector3(sx, 0.95f, sz));
            MeshBuilder m = ctx.Mesh(MetalKey);
            int posts = Mathf.Max(2, Mathf.CeilToInt(len / 1.2f) + 1);
            for (int i = 0; i < posts; i++)
            {
                float o = Mathf.Lerp(-len * 0.5f + 0.04f, len * 0.5f - 0.04f, i / (posts - 1f));
                Vector3 at = alongX ? p + new Vector3(o, 0, 0) : p + new Vector3(0, 0, o);
                m.SolidBox(new Vector3(at.x, 0.475f, at.z), new Vector3(0.05f, 0.95f, 0.05f), 0, top: true);
            }
            foreach (float y in new[] { 0.92f, 0.5f })
                m.SolidBox(new Vector3(p.x, y, p.z), alongX ? new Vector3(len, 0.05f, 0.05f) : new Vector3(0.05f, 0.05f, len), 0, top: true);
        }

        /// <summary>
        /// Flat frame at height y with the same corner layout as Railing: full-length strips along
        /// x, side strips shortened by t.
        /// </summary>
        internal static void FlatOutline(MeshBuilder mb, Rect r, float t, float y)
        {
            mb.FlatRect(r.xMin, r.yMin, r.xMax, r.yMin + t, y);
            mb.FlatRect(r.xMin, r.yMax - t, r.xMax, r.yMax, y);
            mb.FlatRect(r.xMin, r.yMin + t, r.xMin + t, r.yMax - t, y);
            mb.FlatRect(r.xMax - t, r.yMin + t, r.xMax, r.yMax - t, y);
        }

        /// <summary>
        /// k scales every radius and depth. The stem starts VoidLift behind the panel point, and
        /// the profile rings stack outward from depth 0.016.
        /// </summary>
        internal static void ClosetKnob(MeshBuilder mb, WallFace f, float s, float y, float face, float k = 1)
        {
            Vector3 a = f.Point(s, face, y), n = f.N;
            // stem into the panel so the existing decal quad embeds it — no overlay, no z-fight
            mb.Tube(a - n * VoidLift, a + n * DecalLift * k, 0.016f * k, 14, true);
            // handle: dome → shank → collar → shank → swell → tip, tangent-continuous profile
            mb.Tube(a + n * DecalLift * k, a + n * 0.016f * k, 0.007f * k, 10, false);
            // The ring depths add up to 0.026, so the tip ends 0.042·k in front of the face.
            float d = 0.016f;
            foreach ((float r, float dd) in new[] { (0.014f, 0.004f), (0.019f, 0.005f), (0.021f, 0.008f),
                (0.019f, 0.004f), (0.014f, 0.003f), (0.008f, 0.002f) })
            {
                mb.Tube(a + n * d * k, a + n * (d + dd) * k, r * k, 16, true);
                d += dd;
            }
        }

        /// <summary>
        /// Returns the centres of an nx × nz grid spread evenly over the tile. The spacing is at
        /// least 2, and each count is rounded but never below 1; W = 7 with spacing 2 gives nx = 4.
        /// </summary>
        internal static List<Vector2> PanelCells(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            float sp = Mathf.Max(2f, ctx.Biome.PanelSpacing);
            int nx = Mathf.Max(1, Mathf.RoundToInt(spec.W / sp));
            int nz = Mathf.Max(1, Mathf.RoundToInt(spec.D / sp));
            List<Vector2> cells = new();
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                    cells.Add(new Vector2(-ctx.HalfW + (ix + 0.5f) * spec.W / nx, -ctx.HalfD + (iz + 0.5f) * spec.D / nz));
            return cells;
        }

        /// <summary>
        /// lite chooses the glass layout. 0 is a strip between BeamT and CurbT in from the +s edge;
        /// 1 is a 0.26-wide strip starting 0.16 from the -s edge, from 0.55 up; 3 is a pane inset
        /// 0.22 from both edges over roughly the upper half. With 2 there is no glass, only a thin
        /// metal plate near the floor.
        /// </summary>
        internal static void OfficeFakeDoor(MeshBuilder glass, MeshBuilder metal, WallFace f,
            float sc, float w, float h, float slab, int lite = 0)
        {
            // The pane runs from g to nv along the face and from height top to bot, so top is the
            // lower edge here.
            float g = sc + w / 2 - BeamT;
            float nv = sc + w / 2 - CurbT;
            float top = 1.75f, bot = Mathf.Min(h - 0.35f, 2.85f);
            if (lite == 1) { g = sc - w / 2 + 0.16f; nv = g + 0.26f; top = 0.55f; bot = Mathf.Min(h - 0.3f, 2.95f); }
            else if (lite == 3) { g = sc - w / 2 + 0.22f; nv = sc + w / 2 - 0.22f; top = h * 0.52f; bot = h - 0.3f; }
            if (lite != 2)
            {
                FaceQuad(glass, f, g, nv, top, bot, slab + 0.004f, true);
                // The four frame bars sit 6 mm in front of the glass, which itself sits 4 mm off
                // the slab.
                float yaw = WallPlan.Yaw(f.A), d = slab + 0.004f + 0.006f;
                metal.SolidBox(f.Point(g - 0.015f, d, (top + bot) / 2), new Vector3(0.03f, bot - top + 0.06f, 0.012f), yaw, 1f, true, true);
                metal.SolidBox(f.Point(nv + 0.015f, d, (top + bot) / 2), new Vector3(0.03f, bot - top + 0.06f, 0.012f), yaw, 1f, true, true);
                metal.SolidBox(f.Point((g + nv) / 2, d, top - 0.015f), new Vector3(nv - g, 0.03f, 0.012f), yaw, 1f, true, true);
                metal.SolidBox(f.Point((g + nv) / 2, d, bot + 0.015f), new Vector3(nv - g, 0.03f, 0.012f), yaw, 1f, true, true);
            }
            else
            {
                metal.SolidBox(f.Point(sc, slab + VoidLift, 0.13f), new Vector3(w - 0.08f, RiseH, 0.006f), WallPlan.Yaw(f.A), 1f, true, true);
            }
            // Three short vertical tubes sit 0.01 inside the -s edge, at heights 0.35, h/2 and h -
            // 0.35, and every layout gets them.
            float ls = sc - (w / 2 - 0.01f);
            foreach (float y in new[] { 0.35f, h * 0.5f, h - 0.35f })
                metal.Tube(f.Point(ls, slab, y - 0.08f), f.Point(ls, slab, y + 0.08f), 0.011f, 8, true);
        }
    }
}
