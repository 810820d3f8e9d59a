/*
 * Builds the meshes, colliders and floor-grid marks for a tile's interior walls, and lays out its
 * ceiling light panels. BuildInteriorWall sorts a wall's openings along its length and splits the
 * faces into rectangular runs around them. It emits jambs, heads and sills through Quad4, arched
 * heads through ArchLintel, and glazing through OfficeGlazing for office windows. SlotObject and
 * TapeOutline set up entrance anchors and their cleared floor. BuildLighting chooses which ceiling
 * spots carry a light through a spacing-based greedy pick, then creates panel meshes and light
 * anchors. All of these write into the shared TileBuildContext (meshes, colliders, Grid, WallSegs,
 * Openings).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DunGen;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Builds a semicircular arch head between positions a and b along sDir, topping out at
        /// crown: a front face from the curve up to H, an optional back face at depth, the curved
        /// underside, and stacked box colliders filling the space above the curve. P maps (along,
        /// height, depth) to world space, with depth running toward -n. For example, a=1, b=3 and
        /// crown=3 give r=1, mid=2 and spring=2, so ArcY(1)=2 and ArcY(2)=3.
        /// </summary>
        internal static void ArchLintel(TileBuildContext ctx, MeshBuilder mb, Vector3 sOrigin, Vector3 sDir, Vector3 n, float depth,
            float a, float b, float crown, float H, float uBase, bool twoSided, float colYaw, float vBase = 0f, float vScale = 0f)
        {
            float r = (b - a) / 2f, mid = (a + b) / 2f, spring = crown - r;
            Vector3 P(float w, float y, float x) { return sOrigin + sDir * w + Vector3.up * y - n * x; }
            float ArcY(float ab) { float ao = ab - mid; return spring + Mathf.Sqrt(Mathf.Max(0f, r * r - ao * ao)); }
            // d is the texture height used to scale v; vScale replaces the context's wall height
            // when positive.
            float d = vScale > 0f ? vScale : ctx.WallV;
            // s accumulates arc length so the underside texture runs on without seams from slice
            // to slice.
            float s = 0f;
            // soffit
            const int q = 14;
            // The span is cut into q equal slices along the wall, and each slice approximates the
            // curve with a straight chord.
            for (int k = 0; k < q; k++)
            {
                float w0 = a + (b - a) * k / q, w1 = a + (b - a) * (k + 1) / q;
                float y0 = ArcY(w0), y1 = ArcY(w1);
                // ln is the chord length of this slice, used both to advance s and to set the
                // underside quad's u width.
                float ln = Vector2.Distance(new Vector2(w0, y0), new Vector2(w1, y1));
                mb.Quad(P(w0, y0, 0), P(w0, H, 0), P(w1, H, 0), P(w1, y1, 0), n,
                    new Vector2((uBase + w0) / 2, (y0 - vBase) / d), new Vector2((uBase + w0) / 2, (H - vBase) / d),
                    new Vector2((uBase + w1) / 2, (H - vBase) / d), new Vector2((uBase + w1) / 2, (y1 - vBase) / d));
                // The back face sits depth behind the front, with reversed vertex order and normal
                // -n so it faces the other way.
                if (twoSided) mb.Quad(P(w1, y1, depth), P(w1, H, depth), P(w0, H, depth), P(w0, y0, depth), -n,
                    new Vector2(w1 / 2, (y1 - vBase) / d), new Vector2(w1 / 2, (H - vBase) / d),
                    new Vector2(w0 / 2, (H - vBase) / d), new Vector2(w0 / 2, (y0 - vBase) / d));
                // underside of the arch across the wall's depth
                Vector3 ofN = (Vector3.up * (spring - (y0 + y1) / 2) + sDir * (mid - (w0 + w1) / 2)).normalized;
                // The normal points from the slice toward the circle's centre, so it faces down
                // and inward. It falls back to straight down only if the normalised vector comes
                // out near zero.
                if (ofN.sqrMagnitude < 0.5f) ofN = Vector3.down;
                mb.Quad(P(w0, y0, 0), P(w0, y0, depth), P(w1, y1, depth), P(w1, y1, 0), ofN,
                    new Vector2(s / 2, 0), new Vector2(s / 2, depth / d), new Vector2((s + ln) / 2, depth / d), new Vector2((s + ln) / 2, 0));
                s += ln;
            }
            // box colliders between the curve and the top of the lintel
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                // Each half of the span is split into six column boxes, working inward from the
                // jamb toward mid.
                for (int k = 0; k < 6; k++)
                {
                    float x0 = r * k / 6f, x1 = r * (k + 1) / 6f;
                    float w0 = sgn < 0 ? a + x0 : b - x1, w1 = sgn < 0 ? a + x1 : b - x0;
                    // The arc height is sampled at the slice edge nearer mid, which is the higher
                    // one, so no box dips below the curve into the opening.
                    float yc = ArcY(sgn < 0 ? w1 : w0);
                    // Slices near the crown leave less than 5 cm between the curve and H and get
                    // no box.
                    if (H - yc < 0.05f) continue;
                    Vector3 o = sOrigin + sDir * ((w0 + w1) / 2) + Vector3.up * ((yc + H) / 2) - n * (depth / 2);
                    ctx.Collider(o, new Vector3(w1 - w0, H - yc, depth), colYaw);
                }
            }
        }
        // One interior wall: faces cut around its openings, jambs and lintels, colliders, grid marks and the top trim.
        static void BuildInteriorWall(TileBuildContext ctx, InteriorWall w)
        {
            // A non-positive Height means full storey height, and any height is capped at ctx.H.
            float h = w.Height > 0 ? Mathf.Min(w.Height, ctx.H) : ctx.H;
            float V = ctx.WallV;
            Vector3 A = new Vector3(w.A.x, 0, w.A.y), B = new Vector3(w.B.x, 0, w.B.y);
            float len = Vector3.Distance(A, B);
            // Walls shorter than 5 cm are skipped entirely, with no mesh, collider or WallSeg.
            if (len < 0.05f) return;
            // n is the horizontal normal of the wall; the faces sit ht to either side of the A–B
            // line.
            Vector3 d = (B - A) / len, n = Vector3.Cross(Vector3.up, d).normalized;
            float t = Mathf.Max(0.05f, w.Thickness), ht = t / 2f;
            // ang is the wall's yaw in degrees, passed to colliders and boxes so they line up with
            // the wall.
            float ang = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            string key = string.IsNullOrEmpty(w.MaterialKey)
                ? WallPatches.KeyAt(ctx, (w.A.x + w.B.x) / 2, (w.A.y + w.B.y) / 2) : w.MaterialKey;
            MeshBuilder mb = ctx.Mesh(key);
            ctx.WallSegs.Add(new WallSeg { A = A, B = B, Thickness = t, Bottom = 0f, Top = h, Key = key });
            // The flag stays set while this wall's colliders are created and is cleared again
            // after the face loop.
            ctx.SoundClear = w.Height > 0;
            // the faces' runs along the wall, as (a0, a1, bottom, top) spans cut around the openings
            var parts = new List<Vector4>();
            var ordered = new List<WallOpening>(w.Openings);
            // Sorting by Center lets prev carry the end of the previous opening, so a later
            // opening is pushed past an earlier one and never overlaps it.
            ordered.Sort((x, y) => x.Center.CompareTo(y.Center));
            float prev = 0f;
            foreach (WallOpening o in ordered)
            {
                // a doorway that is not exact gets at least 2.4 m of width and 3.3 m of height
                float width = o.Kind == (int)OpeningKind.Door && !o.Exact ? Mathf.Max(o.Width, 2.4f) : o.Width;
                float top = o.Kind == (int)OpeningKind.Door && !o.Exact ? Mathf.Max(o.Top, 3.3f) : o.Top;
                // center actually holds the opening's left edge. It is kept at least 0.3 m from
                // the wall start and past prev, and the right edge is kept 0.3 m short of the wall
                // end. Example: a non-exact door of width 1 centred at 5 on a 10 m wall becomes
                // 2.4 wide, spanning 3.8 to 6.2.
                float center = Mathf.Clamp(o.Center - width / 2f, Mathf.Max(prev, 0.3f), len - 0.3f);
                float clampedEnd = Mathf.Clamp(o.Center + width / 2f, center, len - 0.3f);
                // Openings squeezed below 5 cm by the clamping are dropped and leave prev
                // unchanged.
                if (clampedEnd - center < 0.05f) continue;
                // The head stays between 0.5 m and 0.3 m below the wall top; the sill stays
                // between the floor and HbFrontEndZ below the head.
                float dy = Mathf.Clamp(top, 0.5f, h - 0.3f);
                float by = Mathf.Clamp(o.Bottom, 0f, dy - HbFrontEndZ);
                // An explicit Arch needs its springing line (head minus half the width) to clear
                // the sill by 0.3 m. A biome arch also needs a door, a springing line above 1.6 m
                // and a won chance roll. The roll happens only when the earlier tests pass.
                bool arch = o.Arch ? dy - (clampedEnd - center) / 2f > by + 0.3f : (!o.Flat && ctx.Biome.Arches && o.Kind == (int)OpeningKind.Door
                    && dy - (clampedEnd - center) / 2f > 1.6f && ctx.Chance(ctx.Biome.ArchChance));
                // For the 2.4 m door with a 3.3 m head, the springing line is 3.3 - 1.2 = 2.1,
                // where the jambs stop and the curve begins.
                float bottomEffective = arch ? dy - (clampedEnd - center) / 2f : dy; // full height through the springing line
                // Any wall between the previous opening and this one becomes a full-height run.
                if (center > prev) parts.Add(new Vector4(prev, center, 0f, h));
                if (by > 0.001f) parts.Add(new Vector4(center, clampedEnd, 0f, by)); // wall below a raised opening
                // The arch is built from the +n face with depth t, and it makes its own faces and
                // colliders in place of a run above the opening.
                if (arch) ArchLintel(ctx, mb, A + n * ht, d, n, t, center, clampedEnd, dy, h, 0, true, ang);
                else if (dy < h - 0.001f) parts.Add(new Vector4(center, clampedEnd, dy, h)); // wall above a flat opening
                Vector3 p0 = A + d * center, p1 = A + d * clampedEnd;
                Vector3 botY = Vector3.up * by, toppedY = Vector3.up * dy, lintelY = Vector3.up * (arch ? bottomEffective : dy);
                // jambs, head and sill faces
                Quad4(mb, p0 - n * ht + botY, p0 - n * ht + lintelY, p0 + n * ht + lintelY, p0 + n * ht + botY, d);
                Quad4(mb, p1 - n * ht + botY, p1 - n * ht + lintelY, p1 + n * ht + lintelY, p1 + n * ht + botY, -d);
                if (!arch) Quad4(mb, p0 - n * ht + toppedY, p1 - n * ht + toppedY, p1 + n * ht + toppedY, p0 + n * ht + toppedY, Vector3.down);
                if (by > 0.001f)
                    Quad4(mb, p0 - n * ht + botY, p1 - n * ht + botY, p1 + n * ht + botY, p0 + n * ht + botY, Vector3.up);
                if ((int)o.Kind == (int)OpeningKind.Window && ctx.Biome.Id == "OFF") OfficeGlazing(ctx, p0, p1, by, dy, d);
                // keep the floor on both sides of a doorway free
                Vector3 oMid = A + d * ((center + clampedEnd) / 2f);
                // Doors reserve a grid rect across the doorway that reaches beyond the wall
                // thickness on both sides, so nothing is placed in front of the passage.
                if (o.Kind == (int)OpeningKind.Door) ctx.Grid.Mark(FlatRect(oMid,
                    Abs(d * (clampedEnd - center + HbFrontEndZ)) + Abs(n * (t + 2f))), Cell.Reserved);
                // The record holds the clamped width and heights, not the requested ones.
                ctx.Openings.Add(new OpeningRecord { Kind = o.Kind, Perimeter = false, Center = oMid, Normal = n,
                    Width = clampedEnd - center, Bottom = by, Top = dy, WallThickness = t, Arch = arch, Wall = w });
                prev = clampedEnd;
            }
            // This closes the run after the last opening, or covers the whole wall when there are
            // no openings.
            if (prev < len) parts.Add(new Vector4(prev, len, 0f, h));
            foreach (Vector4 p in parts)
            {
                float a0 = p.x, a1 = p.y, y0 = p.z, y1 = p.w;
                if (a1 - a0 < 0.001f || y1 - y0 < 0.001f) continue;
                Vector3 p0 = A + d * a0, p1 = A + d * a1;
                // The +n face runs its u backwards from len so that its texture reads left to
                // right when seen from that side. The -n face uses the distance from A directly.
                FaceRect(mb, p1 + n * ht, p0 + n * ht, y0, y1, n, len - a1, len - a0, V);
                FaceRect(mb, p0 - n * ht, p1 - n * ht, y0, y1, -n, a0, a1, V);
                // the collider is as thick as the wall
                Vector3 mid = (p0 + p1) / 2 + Vector3.up * ((y0 + y1) / 2);
                ctx.Collider(mid, new Vector3(a1 - a0, y1 - y0, t), ang);
                // only floor-standing segments block their run
                if (y0 < 0.01f) ctx.Grid.Mark(FlatRect((p0 + p1) / 2, Abs(d * (a1 - a0)) + Abs(n * (t + 0.3f))), Cell.Blocked);
            }
            ctx.SoundClear = false;
            // end caps
            Quad4(mb, A + n * ht, A + n * ht + Vector3.up * h, A - n * ht + Vector3.up * h, A - n * ht, -d);
            Quad4(mb, B - n * ht, B - n * ht + Vector3.up * h, B + n * ht + Vector3.up * h, B + n * ht, d);
            // a partial-height wall gets a finish along its top
            if (w.Height > 0)
            {
                // The L0 biomes get a raised rail box slightly longer and thicker than the wall;
                // other biomes get a flat trim quad laid over the top.
                if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D")
                    // a rail standing proud of the wall
                    ctx.Mesh(FeatureFactory.RailKey(ctx)).SolidBox((A + B) / 2 + Vector3.up * (h + 0.022f),
                        new Vector3(len + SoftEdgeR, 0.044f, t + 0.05f), ang, 1f, true, true);
                else
                    ctx.Mesh(ctx.Biome.TrimKey).Quad(A + n * ht + Vector3.up * h, B + n * ht + Vector3.up * h, B - n * ht + Vector3.up * h, A - n * ht + Vector3.up * h,
                        Vector3.up, new Vector2(0, 0), new Vector2(len / 2, 0), new Vector2(len / 2, t), new Vector2(0, t));
            }
        }
        // Office window: glass on both sides, black posts, a rail and a sill.
        static void OfficeGlazing(TileBuildContext ctx, Vector3 pa, Vector3 pb, float bottom, float top,
            Vector3 d)
        {
            // The glass is a double panel 4 mm to each side of the wall line, with one facing each
            // way.
            MeshBuilder gl = ctx.Mesh("feat_glass"), bk = ctx.Mesh("furn_metal_black");
            Vector3 n = Vector3.Cross(Vector3.up, d).normalized;
            foreach (float s in new[] { 1f, -1f })
                Geo.Panel(gl, pa + n * (0.004f * s), pb + n * (0.004f * s), bottom, top, bottom, top, n * s, 4f);
            float len = Vector3.Distance(pa, pb), ang = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            // Posts sit about 1.1 m apart, with one at each end. Example: len 2.4 rounds to 2
            // gaps, giving 3 posts at 0, 1.2 and 2.4.
            int posts = Mathf.Max(1, Mathf.RoundToInt(len / 1.1f));
            for (int i = 0; i <= posts; i++)
                bk.SolidBox(Vector3.Lerp(pa, pb, (float)i / posts) + Vector3.up * ((bottom + top) / 2f),
                    new Vector3(0.05f, top - bottom, ShaftLip), ang, 1f, true);
            // The transom rail sits 22% of the opening height below the head, and the sill box
            // rests 2 cm above the bottom.
            float railY = top - (top - bottom) * 0.22f;
            bk.SolidBox((pa + pb) / 2 + Vector3.up * railY, new Vector3(len, 0.04f, 0.06f), ang, 1f, true);
            bk.SolidBox((pa + pb) / 2 + Vector3.up * (bottom + 0.02f), new Vector3(len, 0.04f, 0.08f), ang, 1f, true);
        }
        // Quad over a rect between heights y0 and y1, UVs scaled by the wall's texture height
        static void FaceRect(MeshBuilder mb, Vector3 p0, Vector3 p1, float y0, float y1, Vector3 normal,
            float u0, float u1, float H)
        {
            // u is the distance along the wall halved, so the texture repeats every 2 m; v is
            // height over H.
            mb.Quad(p0 + Vector3.up * y0, p0 + Vector3.up * y1, p1 + Vector3.up * y1, p1 + Vector3.up * y0,
                normal, new Vector2(u0 / 2, y0 / H), new Vector2(u0 / 2, y1 / H), new Vector2(u1 / 2, y1 / H), new Vector2(u1 / 2, y0 / H));
        }
        static void Quad4(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            // UVs follow the quad's real size: the a–d edge repeats every 2 m and the a–b edge
            // every 3 m.
            float u = Vector3.Distance(a, d), v = Vector3.Distance(a, b);
            mb.Quad(a, b, c, d, n, new Vector2(0, 0), new Vector2(0, v / 3), new Vector2(u / 2, v / 3), new Vector2(u / 2, 0));
        }
        // An entrance slot: anchor facing inward, optional fire-exit global prop, spawner child and the cleared floor in front.
        static void SlotObject(TileBuildContext ctx, string name, Slot slot, bool withGlobalProp,
            float clearW, float clearD)
        {
            // The anchor sits at the slot point and is turned to look into the tile.
            Vector3 o = SlotPoint(ctx.Spec, slot), inward = -Outward(slot.Side);
            GameObject anchor = ctx.Child(name, o, null, 0);
            anchor.transform.localRotation = Quaternion.LookRotation(inward, Vector3.up);
            // A fire-exit global prop has equal main and branch weights and a flat depth curve.
            if (withGlobalProp) { GlobalProp gp = anchor.AddComponent<DunGen.GlobalProp>(); gp.PropGroupID = FireExitPropId; gp.MainPathWeight = 1f; gp.BranchPathWeight = 1f; gp.DepthWeightScale = AnimationCurve.Constant(0, 1, 1); }
            ctx.Child(SpawnerName, Vector3.zero, anchor, 0).AddComponent<SpawnSyncedObject>();
            anchor.AddComponent<EntranceAnchor>();
            // Fire-exit doors are chosen by name prefix, and the main entrance by exact name
            // unless the spec carries the syncentrance tag.
            if (name.StartsWith(FireExitPrefix)) FireExitDoor(anchor);
            if (name == MainEntranceName && !ctx.Spec.Tags.Contains("syncentrance")) TapeOutline(ctx, o, inward);
            // This reserves a clearW by clearD area inward of the slot, offset by FloodSlab, then
            // blocks a thin strip at HbFrontEndZ in front of the anchor.
            ctx.Grid.Mark(FlatRect(o + inward * (clearD / 2 + FloodSlab), Abs(Along(slot.Side) * clearW) + Abs(inward * clearD)), Cell.Reserved);
            ctx.Grid.Mark(FlatRect(o + inward * HbFrontEndZ, Abs(Along(slot.Side) * (clearW - FloodSlab)) + Abs(inward * FloodSlab)), Cell.Blocked);
        }
        // Blue tape framing the main entrance on its wall: two sides, a top band and a floor strip.
        static void TapeOutline(TileBuildContext ctx, Vector3 p, Vector3 inward)
        {
            // Each jitter call draws a fresh offset of up to 3 cm, so the tape edges come out
            // slightly uneven.
            float jitter() => ctx.Range(-0.03f, 0.03f);
            // The tape sits 12 mm in front of the wall. The top band and floor strip go another 1
            // mm out so they cover the side strips where they cross.
            MeshBuilder mb = ctx.Mesh("feat_tape_blue"); Vector3 o = p + inward * 0.012f;
            mb.WallRect(o, inward, -1.39f + jitter(), -1.28f + jitter(), 0f, 3.35f, 0f, 1f, 1f);
            mb.WallRect(o, inward, 1.28f + jitter(), 1.39f + jitter(), 0f, 3.34f, 0f, 1f, 1f);
            mb.WallRect(o + inward * 0.001f, inward, -1.43f, 1.42f, 3.23f + jitter(), 3.3f + jitter() * 0.5f + 0.02f, 0f, 1f, 1f);
            mb.WallRect(o + inward * 0.001f, inward, -1.35f, 1.35f, 0.02f, 0.09f, 0f, 1f, 1f);
        }
        // Ceiling lights: lays out panel spots, chooses which carry a light and which are dead,
        // builds the panel meshes and places a light anchor at each lit panel.
        static void BuildLighting(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef b = ctx.Biome;
            if (b.NoCeilingLights) return;
            // The spot grid is at least 2 m apart, with at least one spot per axis.
            float grid = Math.Max(2f, b.PanelSpacing);
            int nx = Math.Max(1, Mathf.RoundToInt(spec.W / grid)), nz = Math.Max(1, Mathf.RoundToInt(spec.D / grid));
            int per = Mathf.Max(1, b.LightEvery);
            float spacing = b.CeilingTile;
            bool vault = FeatureFactory.IsVault(ctx);
            bool middle = TileLayout(ctx, out bool bottom);
            // per spot: position, dead panel, and whether it carries a light
            var spots = new List<(float x, float z, bool cold, bool mep)>();
            for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
                {
                    // Spots start at the cell centres of an nx by nz grid spread over the tile.
                    float px = -ctx.HalfW + (i + 0.5f) * spec.W / nx, pz = -ctx.HalfD + (j + 0.5f) * spec.D / nz;
                    if (spacing > 0 && b.Panels == PanelShape.Square)
                    {
                        px = (Mathf.Floor(px / spacing) + 0.5f) * spacing;
                        if (vault) px = FeatureFactory.VaultSnapX(ctx, px, spacing);
                        // For square panels, z snaps to the ceiling tile in one of three ways set
                        // by TileLayout. With spacing 0.6 and pz 1.0, middle gives 0.9, bottom
                        // gives 0.6 (odd multiples only), and otherwise the result is 1.2.
                        pz = middle ? (Mathf.Floor(pz / spacing) + 0.5f) * spacing
                            : (bottom ? (Mathf.Floor(pz / (2 * spacing)) * 2 + 1) * spacing : Mathf.Round(pz / spacing) * spacing);
                    }
                    if (PanelBlocked(ctx, px, pz)) continue;
                    // In each tuple, cold marks a dead panel and mep marks a spot chosen to carry
                    // a light.
                    spots.Add((px, pz, ctx.Chance(b.DeadPanelChance), false));
                }
            bool chasm = spec.Tags.Contains(ChasmTag);
            // The light cap comes from area: 24 m² per light, clamped to 12..20, so 12×12 gives 6
            // and is raised to 12. Chasm tiles allow 28.
            int max = chasm ? 28 : Mathf.Clamp(Mathf.CeilToInt(spec.W * spec.D / 24f), 12, 20);
            // cover is the minimum distance between two lights.
            float cover = chasm ? ShaftBand : Mathf.Max(grid * per * 0.75f, Mathf.Sqrt(spec.W * spec.D / max) * 0.95f);
            if (b.Id == "OFF" && !chasm) { max = Mathf.CeilToInt(max * BalconyRailH); cover *= 0.894f; }
            var order = new List<int> { }; for (int i = 0; i < spots.Count; i++) order.Add(i);
            // on the chasm, spots farthest past the ledge line come first
            if (chasm)
            {
                float px = ctx.HalfW - ChasmLedge, pz = ctx.HalfD - ChasmLedge;
                // The sort runs in descending order of how far a spot lies past the ledge line on
                // either axis.
                order.Sort((a, c) => Mathf.Max(Mathf.Abs(spots[c].x) - px, Mathf.Abs(spots[c].z) - pz)
                    .CompareTo(Mathf.Max(Mathf.Abs(spots[a].x) - px, Mathf.Abs(spots[a].z) - pz)));
            }
            int entrance = -1; Vector2 eg = new Vector2(ctx.HalfW - Inset - DbLedgeD, ctx.HalfD - Inset - 2.1f);
            if (spec.Tags.Contains("l0cube"))
            {
                float em = float.MaxValue;
                for (int i = 0; i < spots.Count; i++) { float e = (new Vector2(spots[i].x, spots[i].z) - eg).sqrMagnitude; if (e < em) { em = e; entrance = i; } }
                // The spot nearest the entrance point is forced live so it can be the first light.
                if (entrance >= 0) spots[entrance] = (spots[entrance].x, spots[entrance].z, false, false);
            }
            var picked = new List<Vector2>();
            // greedy dispersion: the first light is the entrance spot (or the one nearest the centre),
            // each next the spot whose nearest pick is farthest away
            if (!chasm)
            {
                order.Clear();
                var queued = new HashSet<int>();
                while (order.Count < max)
                {
                    int best = -1; float bd = float.MinValue;
                    for (int i = 0; i < spots.Count; i++)
                        if (spots[i].cold || queued.Contains(i)) { } else
                    {
                        var p = new Vector2(spots[i].x, spots[i].z);
                        // The first pick goes to the entrance spot, if any; otherwise -magnitude
                        // favours the spot nearest the centre. Each later pick takes the spot
                        // whose nearest queued pick lies farthest away.
                        float d = order.Count == 0 ? (entrance >= 0 ? (entrance == i ? 0f : float.MinValue / 2f) : -p.magnitude)
                            : (float)order.Aggregate(float.MaxValue, (a, k) => Mathf.Min(a, (p - new Vector2(spots[k].x, spots[k].z)).magnitude));
                        if (d > bd) { bd = d; best = i; }
                    }
                    if (best < 0 || (order.Count > 0 && bd < cover)) break; // nothing left, or the rest sit too close to a pick
                    queued.Add(best); order.Add(best);
                }
            }
            foreach (int i in order)
            {
                // This pass re-checks the cap and cover because on chasm tiles order still holds
                // every spot, sorted but unfiltered.
                if (picked.Count >= max) break;
                var c = spots[i];
                if (c.cold) continue;
                var p = new Vector2(c.x, c.z);
                if (picked.Exists(q => (q - p).magnitude < cover)) continue;
                picked.Add(p); spots[i] = (c.x, c.z, false, true);
            }
            for (int i = 0; i < spots.Count; i++)
            {
                var c = spots[i];
                if (c.cold || c.mep) continue;
                var p = new Vector2(c.x, c.z);
                // Unpicked spots go dead if the biome or tags say so, or if no light lies within
                // cover. Other unpicked spots keep a live panel without a light.
                bool dark = b.Id == "L0D" || b.Id == "HOME" || spec.Tags.Contains("litonly") || (b.Id == "L0" && b.DeadPanelChance >= PlanTh) || !picked.Exists(q => (q - p).magnitude < cover);
                if (dark) spots[i] = (c.x, c.z, true, false);
            }
            // platform rooms: a share of the panels goes dead, keeping at least three lights
            if (spec.Tags.Contains("platformroom"))
            {
                int litLeft = spots.Count(s => s.mep);
                for (int i = 0; i < spots.Count; i++)
                {
                    var c = spots[i];
                    // The chance is rolled for every non-dead spot. Lit spots go dead only while
                    // more than three lights remain.
                    if (c.cold || ctx.Chance(FloodSlab) == false) continue;
                    if (c.mep) { if (litLeft <= 3) continue; litLeft--; }
                    spots[i] = (c.x, c.z, true, false);
                }
            }
            // vault panels come in pairs: spots without a partner and duplicates go, and a pair shares one state
            if (vault)
            {
                // A spot's partner is the one mirrored across the ridge, at -x on the same z; -1
                // when there is none.
                int VaultLightPartner(int k) => spots.FindIndex(q => Mathf.Abs(q.x + spots[k].x) < 0.01f && Mathf.Abs(q.z - spots[k].z) < 0.01f);
                // The loop runs backward so RemoveAt leaves the indices still to be checked
                // untouched. FindIndex keeps the first of any duplicates.
                for (int k = spots.Count - 1; k >= 0; k--)
                    if (VaultLightPartner(k) < 0 || spots.FindIndex(q => q.x == spots[k].x && q.z == spots[k].z) != k)
                        spots.RemoveAt(k);
                for (int i = 0; i < spots.Count; i++)
                {
                    int j = VaultLightPartner(i);
                    // j <= i visits each pair once and skips a spot at x=0, which is its own
                    // partner.
                    if (j <= i) continue;
                    bool live = !spots[i].cold || !spots[j].cold;
                    spots[i] = (spots[i].x, spots[i].z, !live, spots[i].mep);
                    spots[j] = (spots[j].x, spots[j].z, !live, spots[j].mep);
                }
            }
            int lit = 0; foreach (var s in spots) if (s.mep) lit++;
            // The red, orange and green picks are indices among the lit spots. They match li,
            // which counts only lit spots as anchors are made.
            int lit1 = b.Id == "L0D" && lit > 0 && ctx.Chance(RedTubeChance) ? ctx.RangeInt(0, lit) : -1;
            int lit4 = b.Id == "OFF" && lit > 0 && ctx.Chance(0.3f) ? ctx.RangeInt(0, lit) : -1;
            int lit2 = ctx.GreenLight && lit > 0 ? ctx.RangeInt(0, lit) : -1;
            int li = 0, tubes = 0;
            // long L0 halls give each live panel its own fixture object
            bool hall = b.Id == "L0" && spec.Tags.Contains("hall") && Mathf.Max(spec.W, spec.D) >= 16f;
            foreach (var s in spots)
            {
                // Green yields to red or orange when they fall on the same light.
                bool isRed = s.mep && li == lit1, isOrange = s.mep && li == lit4, isGreen = s.mep && li == lit2 && !isRed && !isOrange;
                bool ownFixture = !s.cold && hall && !isRed && !isOrange && !isGreen;
                // On vaults the panel is drawn into a separate builder and appended with the
                // vault's curved transform.
                MeshBuilder mb = ctx.Mesh(isRed ? "dark_panel_red" : isOrange ? "off_panel_warm" : !s.cold ? b.PanelKey : b.DeadPanelKey), geo = vault ? new MeshBuilder() : mb; float gs = Mathf.Max(HbFrontEndZ, b.PanelSize);
                switch (b.Panels)
                {
                    case PanelShape.Square: geo.FlatRectUnit(s.x - gs / 2, s.z - gs / 2, s.x + gs / 2, s.z + gs / 2, ctx.H - 0.01f);
                        ctx.Mesh(b.TrimKey).Ring(s.x, s.z, ctx.H - 0.008f, gs * 0.5f, gs * 0.5f + 0.05f, 4, true); break;
                    default:
                        float rx = spacing > 0 ? spacing / 2 - 0.02f : 0.3f, rz = spacing > 0 ? (middle ? spacing / 2 : spacing) - 0.02f : 0.6f;
                        // Panels with their own fixture skip the shared mesh and are drawn below
                        // as a separate object.
                        if (!ownFixture) geo.FlatRectUnit(s.x - rx, s.z - rz, s.x + rx, s.z + rz, ctx.H - 0.01f);
                        break;
                    case PanelShape.Round: geo.Disc(s.x, s.z, ctx.H - 0.012f, gs / 2, 20, true);
                        ctx.Mesh(b.TrimKey).Ring(s.x, s.z, ctx.H - 0.008f, gs / 2, gs / 2 + 0.07f, 20, true); break;
                }
                if (vault) mb.Append(geo, FeatureFactory.VaultPanel(ctx, s.x, ctx.H - 0.01f));
                if (ownFixture && b.Panels == PanelShape.Rect)
                {
                    float rx = spacing > 0 ? spacing / 2 - 0.02f : 0.3f, rz = spacing > 0 ? (middle ? spacing / 2 : spacing) - 0.02f : 0.6f;
                    MeshBuilder tube = new MeshBuilder(); tube.FlatRectUnit(s.x - rx, s.z - rz, s.x + rx, s.z + rz, ctx.H - 0.01f);
                    // Lit fixtures are named by their light index, and dead ones by a running
                    // tubes count, so each child and mesh name is unique.
                    string suffix = s.mep ? li.ToString() : "x" + tubes;
                    GameObject fixture = ctx.Child("Mesh_" + b.PanelKey, Vector3.zero, ctx.Child("Fixture_hall" + suffix, Vector3.zero, null), null);
                    fixture.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(tube.ToMesh(ctx.Root.name + "_hallTube" + suffix));
                    if (!s.mep) tubes++;
                    fixture.AddComponent<MeshRenderer>();
                }
                if (s.mep)
                    ctx.Child(LightAnchorPrefix + (isRed ? RedAnchorTag : isOrange ? WarmAnchorTag : isGreen ? "C" : "") + li++, new Vector3(s.x, (vault ? FeatureFactory.VaultY(ctx, s.x) : ctx.H) - 0.03f, s.z), null);
            }
            // Every remaining spot, lit or dead, is passed on as a panel position.
            var free = spots.ConvertAll(s => new Vector2(s.x, s.z));
            if (!vault) CeilingVents(ctx, free);
            if (b.Id == "OFF") OfficeCeiling(ctx, free);
        }
    }
}
