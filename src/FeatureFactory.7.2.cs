/*
 * Builds architectural detail for one tile: recessed bays, wall niches, an arched built-in, a
 * framed recess, rows of wall mouldings with sconces, soffit beams and a tray ceiling. Each bool
 * builder either takes a wall span from the caller or picks one with PickSpan. It returns false
 * when the tile or span cannot hold the feature, otherwise it emits geometry and logs a line. The
 * recess builders call BuildFurred to thicken the wall with cuts first, then dress the cuts with
 * pieces on the raw face or on the furred front from Shifted. All state lives in the
 * TileBuildContext: meshes keyed by material, colliders, light anchors, scrap points, claimed
 * floor and wall regions, NoPanelZones, and ctx.Chance and ctx.Range for every random pick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // Rule-driven architecture: each builder reads a TileSpec and emits meshes, colliders
    // and spawn points. Recessed bays, niches, built-ins, soffit beams, tray ceilings,
    // mouldings and the sconces mounted on them happen here.
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// Draws a rectangular frame whose bars stand 0.028 m proud of depth d between s0..s1 and
        /// y0..y1. The frame is made of four CurbH-wide boxes, with a bead laid on each bar.
        /// </summary>
        private static void Moulding(TileBuildContext ctx, WallFace f, float s0, float s1, float y0, float y1, float d)
        {
            MeshBuilder m = ctx.Mesh(ctx.WallKey);
            // The two stiles run the full height and the rails fit between them, s0 + CurbH to s1
            // - CurbH, so no two boxes overlap at a corner.
            WallBox(ctx, m, f, s0, s0 + CurbH, y0, y1, d, d + 0.028f);
            WallBox(ctx, m, f, s1 - CurbH, s1, y0, y1, d, d + 0.028f);
            WallBox(ctx, m, f, s0 + CurbH, s1 - CurbH, y1 - CurbH, y1, d, d + 0.028f);
            WallBox(ctx, m, f, s0 + CurbH, s1 - CurbH, y0, y0 + CurbH, d, d + 0.028f);

            // A half-round bead swept along each edge of the frame on its 0.075 m
            // centreline, the ends mitred so every corner meets flush.
            float x0 = s0 + CurbH / 2f;
            float x1 = s1 - CurbH / 2f;
            float y0m = y0 + CurbH / 2f;
            float y1m = y1 - CurbH / 2f;
            // Moves d to the outer face of the boxes so the bead sits on the frame's front rather
            // than inside it.
            d += 0.028f;
            // Corners in (s, y) wall coordinates, ordered so that edge i runs from pts[i] to
            // pts[(i + 1) % 4] and the four edges close the loop.
            Vector2[] pts = new[] { new Vector2(x0, y0m), new Vector2(x0, y1m), new Vector2(x1, y1m), new Vector2(x1, y0m) };
            for (int i = 0; i < 4; i++)
            {
                Vector2 c = pts[i], nx = pts[(i + 1) % 4];
                Vector2 dirIn = (nx - c).normalized;
                // Rotates dirIn by -90 degrees to get the in-plane direction across the bar, along
                // which the bead's width spreads.
                Vector2 sideT = new Vector2(dirIn.y, -dirIn.x);
                // Adds the neighbour edge's perpendicular to this one and rescales the sum so its
                // projection on sideT is 1. The end vertex then lies on the corner's bisector at
                // the same cross-bar offset. At a right-angle corner, sideT (1,0) plus other (0,1)
                // gives (1,1) with dot 1, so the offset is the 45-degree diagonal. The 0.3 floor
                // caps the stretch at about 3.3 times for sharp angles.
                Vector2 Mitre(Vector2 other) { Vector2 s = sideT + other; return s / Mathf.Max(0.3f, Vector2.Dot(s, sideT)); }
                // Directions of the previous and next edges. Their perpendiculars give the mitre
                // at this edge's start and end.
                Vector2 mPrev = (c - pts[(i + 3) % 4]).normalized, mNext = (pts[(i + 2) % 4] - nx).normalized;
                Vector2 ns = Mitre(new Vector2(mPrev.y, -mPrev.x)), ne = Mitre(new Vector2(mNext.y, -mNext.x));
                var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
                float len = Vector2.Distance(c, nx);
                // Thirteen profile rings from -90 to +90 degrees. The cosine pushes out of the
                // wall to a peak of 0.036 m and the sine spreads sideways by SlabD, tracing a half
                // ellipse.
                for (int seg = 0; seg <= 12; seg++)
                {
                    float a = Mathf.Lerp(-Mathf.PI * 0.5f, Mathf.PI * 0.5f, seg / 12f);
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    // The normal of an ellipse with radii 0.036 and SlabD is (cos/0.036,
                    // sin/SlabD). It is shared by both ends of the ring.
                    Vector3 norm = (f.N * (ca / 0.036f) + (f.A * sideT.x + Vector3.up * sideT.y) * (sa / SlabD)).normalized;
                    // Two vertices per ring: the start end is offset along ns and the end along
                    // ne. U runs 0 to len/2 along the edge and V climbs 0.012 per ring.
                    v.Add(f.Point(c.x, d, c.y) + f.N * (ca * 0.036f) + (f.A * ns.x + Vector3.up * ns.y) * (sa * SlabD)); n.Add(norm); u.Add(new Vector2(0, seg * 0.012f));
                    v.Add(f.Point(nx.x, d, nx.y) + f.N * (ca * 0.036f) + (f.A * ne.x + Vector3.up * ne.y) * (sa * SlabD)); n.Add(norm); u.Add(new Vector2(len / 2f, seg * 0.012f));
                }
                for (int seg = 0; seg < 12; seg++)
                {
                    int a0 = seg * 2, a1 = a0 + 1; int b0 = a0 + 2, b1 = a0 + 3;
                    // The quad's winding is chosen by comparing its geometric normal with the
                    // summed vertex normals, so the faces point outward whichever way the edge
                    // runs.
                    Vector3 cr = Vector3.Cross(v[a1] - v[a0], v[b1] - v[a0]);
                    if (Vector3.Dot(cr, n[a0] + n[b0]) >= 0f) { t.AddRange(new[] { a0, a1, b1, a0, b1, b0 }); } else { t.AddRange(new[] { a0, b1, a1, a0, b0, b1 }); }
                }
                // Each edge is added as its own batch, so edges share no vertices and meet only
                // along their mitred ends.
                m.AddTriangles(v, n, u, t);
            }
        }

        // A wall sconce: a glass half cone against the wall (a dead can when unlit),
        // a brass backplate under it, and an omni light anchor in front when lit.
        private static void HomeSconce(TileBuildContext ctx, Vector3 p, Vector3 n, string id, bool lit)
        {
            // Horizontal axis along the wall, perpendicular to n, used to orient both the cone and
            // the backplate.
            Vector3 right = Vector3.Cross(Vector3.up, -n).normalized;
            // The cone spans y from -0.15 to +0.13 about p, so (y + 0.15) / 0.28 runs 0 to 1. Its
            // radius grows from 0.045 at the bottom to CurbT at the top. An unlit sconce uses the
            // dead can material instead of the glass.
            HalfCone(ctx.Mesh(lit ? SconceGlassKey : "home_can_dead"), p + n * 0.006f, n, right,
                -0.15f, 0.13f, y => Mathf.Lerp(0.045f, CurbT, (y - -0.15f) / 0.28f));
            // The backplate is 0.10 by 0.07 by 0.012, centred 0.12 below p and 0.006 off the wall
            // like the cone.
            ctx.Mesh(BrassKey).SolidBox(p + n * 0.006f + Vector3.up * -0.12f, new Vector3(0.10f, 0.07f, 0.012f), WallPlan.Yaw(right), 1f, true, false);
            // The anchor sits OutpostWall out along n and CurbH above p.
            if (lit) ctx.Child("LightAnchor_S_sconce" + id + "_omni", p + n * OutpostWall + Vector3.up * CurbH);
        }

        // Cabinet faces: a trim panel per door leaf, a dark gap at every seam and
        // along the top, and a brass pull on each door.
        private static void CabinetFront(TileBuildContext ctx, WallFace front, float s0, float s1, float y0, float y1, int doors)
        {
            MeshBuilder gap = ctx.Mesh(GapKey), trim = ctx.Mesh(ctx.Biome.TrimKey), brass = ctx.Mesh(BrassKey);
            float dw = (s1 - s0) / doors;
            for (int i = 0; i < doors; i++)
            {
                float a = s0 + i * dw, b = a + dw;
                // The seam gap is 2 × DecalLift wide, centred on the boundary with the previous
                // leaf. Leaf 0 has none, so no gap appears on the outer edges.
                if (i > 0) FaceQuad(gap, front, a - DecalLift, a + DecalLift, y0 + 0.03f, y1 - 0.03f, 0.006f);
                WallPlan.Piece(trim, front, a + 0.07f, b - 0.07f, y0 + 0.09f, y1 - 0.09f, 0, 0.012f);
                // Pulls alternate sides: even leaves near their right edge b, odd leaves near
                // their left edge a. With four doors, the pulls of leaves 0 and 1 meet at their
                // shared seam, as do those of 2 and 3.
                float pullS = i % 2 == 0 ? b - 0.06f : a + 0.06f;
                brass.Cylinder(front.Point(pullS, 0.012f, y1 - 0.16f), 0.016f, 0.035f, 8, true, true, 1f);
            }
            // Dark strip 0.01 m high, just under y1 across the whole width.
            FaceQuad(gap, front, s0, s1, y1 - 0.012f, y1 - 0.002f, 0.006f);
        }

        // An arched built-in: a cabinet under a niche with a downlight, flanked by two
        // shelf recesses with a cabinet under each, and a moulding beyond each recess
        // where the wall has room.
        private static bool BuiltIn(TileBuildContext ctx, WallPlan plan, WallFace face, float a, float b)
        {
            if (face == null && !PickSpan(ctx, plan, FeatureFactory.ColumnW, 6.4f, 12f, out face, out a, out b))
            {
                return false;
            }
            // The arched opening is 3 m on spans of 8 m or more, else 2.5 m, centred on mid.
            float span = b - a, mid = (a + b) / 2f, flank = ctx.H, opening = span >= 8f ? 3f : 2.5f;
            // The arch top stays at least 0.7 m under the ceiling. Shelves start at 1.05 m and
            // step 0.78 m, so stepTop is 1.05 + 3 × 0.78 = 3.39.
            float op = Mathf.Min(flank - 0.7f, FireRoomOpeningTop), plY = 1.05f, stepDY = 0.78f;
            float stepTop = plY + 3f * stepDY, s0 = mid - opening / 2f, s1 = mid + opening / 2f;

            // Index 0 is the arch and indices 1 and 2 are the side recesses. The apron code below
            // reads cut[1] and cut[2], so this order must hold.
            var cut = new List<Cut> { new Cut { S0 = s0, S1 = s1, Y0 = 0f, Y1 = op, Depth = ColumnW, Arch = true } };
            // Each side recess is 0.9 m wide and sits BeamT away from the arch, left first, then
            // right.
            foreach ((float p, float q) in new[] { (s0 - BeamT - 0.9f, s0 - BeamT), (s1 + BeamT, s1 + BeamT + 0.9f) })
            {
                cut.Add(new Cut { S0 = p, S1 = q, Y0 = plY, Y1 = stepTop, Depth = BeamT, BackKey = ctx.Biome.TrimKey });
            }
            // Must run before the pieces below, which sit in the cuts and on the furred front it
            // creates.
            BuildFurred(ctx, plan, face, a, b, ColumnW, cut);

            var front = Shifted(face, ColumnW);
            var mb = ctx.Mesh(ctx.Biome.TrimKey);
            float yaw = WallPlan.Yaw(face.A);
            // Cabinet carcass 0.95 m tall under the arch. It gets a matching collider, and the
            // worktop goes on top at 0.97.
            Vector3 back = face.Point(mid, 0.29f, 0.475f); Vector3 backS = new Vector3(opening - FeatureFactory.PanelLift, 0.95f, 0.58f);
            mb.SolidBox(back, backS, yaw, 1f, false, false);
            ctx.Collider(back, backS, yaw);
            mb.SolidBox(face.Point(mid, 0.305f, 0.97f), new Vector3(opening - 0.01f, 0.04f, 0.61f), yaw, 1f, true, true);
            // Four doors under the 3 m opening and three under the 2.5 m one.
            CabinetFront(ctx, Shifted(face, 0.58f), s0 + 0.01f, s1 - 0.01f, 0.1f, 0.95f, opening >= 2.9f ? 4 : 3);
            ctx.AddScrapPoint(face.Point(mid, 0.275f, 1f), ScrapKind.Tabletop, true, 1.5f);
            // A can light just under the arch top, ringed in trim, with its light anchor dropped
            // PanelLift below.
            Vector3 apex = face.Point(mid, 0.275f, op - 0.01f);
            ctx.Mesh("home_can").Disc(apex.x, apex.z, op - 0.012f, 0.06f, 16, true);
            mb.Ring(apex.x, apex.z, op - 0.009f, 0.06f, 0.09f, 16);
            ctx.Child("LightAnchor_S_builtin_niche", apex + Vector3.down * FeatureFactory.PanelLift);
            // The same two flank spans as the recess cuts above.
            foreach ((float p, float q) in new[] { (s0 - BeamT - 0.9f, s0 - BeamT), (s1 + BeamT, s1 + BeamT + 0.9f) })
            {
                // One scrap point on each of the three shelves, at plY, plY + 0.78 and plY + 1.56.
                for (int i = 0; i < 3; i++)
                    ctx.AddScrapPoint(face.Point((p + q) / 2f, 0.34f, plY + i * stepDY + 0.03f), ScrapKind.Small, true, 1.5f);
                // Only the two upper shelves get treads. The bottom one is the deeper base slab
                // below, 0.04 m wider than the recess.
                for (int i = 1; i < 3; i++)
                    mb.SolidBox(face.Point((p + q) / 2f, 0.35f, plY + i * stepDY), new Vector3(q - p - 0.006f, 0.03f, FeatureFactory.Tread), yaw, 1f, true, true);
                mb.SolidBox(face.Point((p + q) / 2f, 0.34f, plY - 0.006f), new Vector3(q - p + 0.04f, 0.03f, 0.46f), yaw, 1f, true, true);
                // A trim panel and a one-door cabinet face fill the wall under each recess, from
                // 0.135 m to just under the base shelf.
                WallPlan.Piece(mb, front, p, q, 0.135f, plY - 0.03f, -0.004f, 0.01f);
                CabinetFront(ctx, Shifted(face, 0.56f), p, q, 0.135f, plY - 0.03f, 1);
            }
            // Apron width is capped at 1.3 m and also leaves 0.9 m beyond cut[1].S0 back to a.
            // Only the left side is measured, because the built-in is centred on mid.
            float apron = Mathf.Min(1.3f, cut[1].S0 - a - 0.9f);
            if (apron >= 0.7f)
            {
                // Each moulding lies just outside its recess, BeamT beyond it, running from the
                // worktop height up to CurbH above the top shelf line.
                Moulding(ctx, front, cut[1].S0 - BeamT - apron, cut[1].S0 - BeamT, 0.95f, stepTop + FeatureFactory.CurbH, 0);
                Moulding(ctx, front, cut[2].S1 + BeamT, cut[2].S1 + BeamT + apron, 0.95f, stepTop + FeatureFactory.CurbH, 0);
            }
            Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: arched built-in, {1:0.0} m of wall.", ctx.Root.name, span));
            return true;
        }

        /// <summary>
        /// arch selects arched tops for the bays. With a null face, PickSpan chooses a 5–13 m span
        /// with BeamT of furring.
        /// </summary>
        private static bool Bays(TileBuildContext ctx, WallPlan plan, WallFace face, float a, float b, bool arch)
        {
            if (face == null && !PickSpan(ctx, plan, FeatureFactory.BeamT, 5f, 13f, out face, out a, out b))
            {
                return false;
            }
            float span = b - a;
            // The bay width scales with the wall, capped at 2.2 m; a wall too short
            // for 1.3 m bays gets none.
            float flank = ctx.H;
            // For example, a 6 m span gives 2 bays of min(2.2, 3 − 1.1) = 1.9 m, and a 10 m span
            // gives 3 bays of min(2.2, 2.23) = 2.2 m.
            int bays = span >= 10f ? 3 : 2;
            // Bay openings stop at FrontDoorTop or 0.9 m below the ceiling, whichever is lower.
            float bayW = Mathf.Min(2.2f, span / bays - 1.1f), oh = Mathf.Min(flank - 0.9f, FeatureFactory.FrontDoorTop);
            if (bayW < 1.3f)
            {
                return false;
            }
            bool moulded = ctx.Chance(0.5f);
            var cut = new List<Cut>();
            for (int i = 0; i < bays; i++)
            {
                // Bays are centred at equal fractions (i + 0.5) / bays along the span.
                float c = a + (i + 0.5f) * span / bays;
                cut.Add(new Cut { S0 = c - bayW / 2f, S1 = c + bayW / 2f, Y0 = 0f, Y1 = oh, Depth = FeatureFactory.BeamT, Arch = arch });
            }
            BuildFurred(ctx, plan, face, a, b, FeatureFactory.BeamT, cut);
            if (moulded)
            {
            foreach (Cut k in cut)
                Moulding(ctx, face, k.S0 + 0.3f, k.S1 - 0.3f, 0.75f, (arch ? k.Y1 - bayW / 2f : k.Y1) - FeatureFactory.OutpostWall, 0);
            }
            Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: {1} recessed bays{2}{3}.", ctx.Root.name, bays, arch ? " (arched)" : "", moulded ? " with mouldings" : ""));
            return true;
        }

        // Wall niches: one or two 0.4 m recesses in a 0.45 m furred wall, each with a
        // random sill height, a trim outline, a sill shelf and a scrap point on it.
        private static bool Niches(TileBuildContext ctx, WallPlan plan)
        {
            WallFace face; float a, b;
            // Longer walls only: a niche is a milestone, not a wall feature.
            if (!PickSpan(ctx, plan, 0.45f, 3.4f, 9f, out face, out a, out b))
            {
                return false;
            }
            float span = b - a, flank = ctx.H;
            // Two niches only on spans of 7 m or more, and then only half the time.
            int n = span >= 7f && ctx.Chance(0.5f) ? 2 : 1;
            // Width, sill height and lintel are drawn once and shared by both niches. The lintel
            // is sill + 2.1, kept 0.8 m below the ceiling.
            float w = ctx.Range(FeatureFactory.ClosetW, 1.7f), sill = ctx.Range(0.75f, 0.95f), lintel = Mathf.Min(flank - 0.8f, sill + 2.1f);
            var cut = new List<Cut>();
            for (int i = 0; i < n; i++)
            {
                float c = a + (i + 0.5f) * span / n;
                // A cut 0.4 deep in 0.45 furring leaves 0.05 m of backing behind each niche.
                cut.Add(new Cut { S0 = c - w / 2f, S1 = c + w / 2f, Y0 = sill, Y1 = lintel, Depth = 0.4f });
            }
            BuildFurred(ctx, plan, face, a, b, 0.45f, cut);

            var front = Shifted(face, 0.45f);
            var mb = ctx.Mesh(ctx.Biome.TrimKey);
            foreach (Cut k in cut)
            {
                // The trim outline on the furred front reaches 0.06 m beyond the sides and top of
                // the opening.
                FeatureFactory.FaceOutline(mb, front, k.S0 - 0.06f, k.S1 + 0.06f, sill - PanelLift, lintel + 0.06f, 0.06f, 0.015f);
                // The sill shelf starts at depth 0.45 − 0.4, the niche's back, and extends 0.03 m
                // past each side.
                WallPlan.Piece(mb, face, k.S0 - 0.03f, k.S1 + 0.03f, sill - 0.03f, sill + 0.006f, 0.45f - 0.4f, 0.5f);
                ctx.AddScrapPoint(face.Point((k.S0 + k.S1) / 2f, 0.25f, sill + 0.03f), ScrapKind.Small, true, 1.5f);
            }
            Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: {1} wall niche(s).", ctx.Root.name, n));
            return true;
        }

        /// <summary>
        /// One quad in the plane at depth d, with the corners (s0,y0), (s0,y1), (s1,y1), (s1,y0)
        /// paired in order with the UVs u0/u1 by v0/v1.
        /// </summary>
        private static void PartQuad(MeshBuilder mb, WallFace f, float s0, float s1, float y0, float y1, float d, float u0, float u1, float v0, float v1)
        {
            mb.Quad(f.Point(s0, d, y0), f.Point(s0, d, y1), f.Point(s1, d, y1), f.Point(s1, d, y0),
                    f.N, new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0));
        }

        /// <summary>
        /// A single recess 0.27 m deep in 0.32 m furring, with a sill ledge and two or three
        /// mouldings on its back.
        /// </summary>
        private static bool RecessFrames(TileBuildContext ctx, WallPlan plan)
        {
            WallFace face; float a, b;
            if (!PickSpan(ctx, plan, 0.32f, 4.6f, 9f, out face, out a, out b))
            {
                return false;
            }
            // The recess keeps at least 0.8 m of wall on each side and is capped at 6.5 m. A 9 m
            // span gives min(7.4, 6.5) = 6.5.
            float span = Mathf.Min(b - a - 1.6f, 6.5f), mid = (a + b) / 2f;
            float plY = 0.9f, yh = Mathf.Min(ctx.H - 0.8f, 3.7f);
            var cut = new Cut { S0 = mid - span / 2f, S1 = mid + span / 2f, Y0 = plY, Y1 = yh, Depth = 0.27f };
            BuildFurred(ctx, plan, face, a, b, 0.32f, new List<Cut> { cut });
            WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), face, cut.S0 - FeatureFactory.PanelLift, cut.S1 + FeatureFactory.PanelLift, plY - 0.03f, plY + 0.005f, 0.32f - 0.27f, 0.37f);
            // A 6.5 m recess gets 3 bays of about 2.17 m, with frames 0.68 of the bay wide and the
            // middle one narrower at 0.62.
            int bays = span >= 5f ? 3 : 2;
            float bayW = span / bays;
            for (int i = 0; i < bays; i++)
            {
                float ow = bayW * (i == 1 && bays == 3 ? 0.62f : 0.68f), c = cut.S0 + (i + 0.5f) * bayW;
                // The frames sit 0.25 m inside the recess's top and bottom, at depth 0.32 − 0.27
                // on the recess back.
                Moulding(ctx, face, c - ow / 2f, c + ow / 2f, plY + 0.25f, yh - 0.25f, 0.32f - 0.27f);
            }
            Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: recessed wall with {1} mouldings.", ctx.Root.name, bays));
            return true;
        }

        // Soffit beams along the lines the posts stand on, or a single beam on a
        // square pillar when no two posts line up.
        private static bool Beams(TileBuildContext ctx)
        {
            // Blocks are read as plan positions: x across the tile and y as world z.
            TileSpec spec = ctx.Spec;
            float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
            var lines = new List<(bool z, float value)>();
            foreach (Vector4 pil in spec.Blocks)
            {
                // Each count includes the post itself, so 2 or more means another post lies within
                // SlabD of the same row or column.
                int alongH = spec.Blocks.FindAll(q => Mathf.Abs(q.y - pil.y) < FeatureFactory.SlabD).Count;
                int alongV = spec.Blocks.FindAll(q => Mathf.Abs(q.x - pil.x) < FeatureFactory.SlabD).Count;
                // A row through the post is preferred. A column is used only when the post has no
                // row partner, and the tolerance check keeps any line from being added twice.
                if (alongH >= 2 && !lines.Exists(l => l.z && Mathf.Abs(l.value - pil.y) < FeatureFactory.SlabD))
                {
                    lines.Add((true, pil.y));
                }
                else if (alongH < 2 && alongV >= 2 && !lines.Exists(l => !l.z && Mathf.Abs(l.value - pil.x) < FeatureFactory.SlabD))
                {
                    lines.Add((false, pil.x));
                }
            }
            bool freeStanding = (lines.Count == 0);
            if (freeStanding)
            {
                // With no aligned posts there is a single beam. When W ≤ D it runs along x at a
                // random z within OutpostWall of the half depth, otherwise along z.
                bool along = (spec.W <= spec.D);
                float half = along ? hd : hw;
                lines.Add((along, ctx.Range(-half * FeatureFactory.OutpostWall, half * FeatureFactory.OutpostWall)));
            }
            int n = 0;
            foreach ((bool z, float value) in lines)
            {
                // A line that an interior wall without a height of its own runs
                // across gets no beam.
                bool clear = true;
                foreach (InteriorWall iw in spec.InteriorWalls)
                {
                    // Walls with a positive height are skipped and never block a beam.
                    if (iw.Height > 0f)
                    {
                        continue;
                    }
                    float lo = z ? Mathf.Min(iw.A.y, iw.B.y) : Mathf.Min(iw.A.x, iw.B.x);
                    // The wall's extent on the line's cross axis is tested against value ±
                    // ColumnW, wherever the wall sits along the line.
                    if ((z ? Mathf.Max(iw.A.y, iw.B.y) : Mathf.Max(iw.A.x, iw.B.x)) > value - FeatureFactory.ColumnW && lo < value + FeatureFactory.ColumnW)
                    {
                        clear = false;
                    }
                }
                if (!clear)
                {
                    continue;
                }
                // The beam's footprint is ColumnW wide, centred on the line, running to 0.1 m
                // short of the tile edges.
                Rect block = z
                    ? Rect.MinMaxRect(-hw, value - FeatureFactory.ColumnW / 2f, hw, value + FeatureFactory.ColumnW / 2f)
                    : Rect.MinMaxRect(value - FeatureFactory.ColumnW / 2f, -hd, value + FeatureFactory.ColumnW / 2f, hd);
                if (freeStanding)
                {
                    // With no posts to rest on, the beam gets a 0.5 m pillar: up to
                    // eight tries in the middle of the line for a spot it can claim.
                    float along = z ? 2f * hw : 2f * hd, lo = z ? -hw : -hd;
                    bool placed = false;
                    for (int j = 0; j < 8 && !placed; j++)
                    {
                        float t = lo + along * ctx.Range(0.3f, 0.7f);
                        float x = z ? t : value, zp = z ? value : t;
                        if (!ctx.TryClaim(x, zp, 0.9f, 0.9f))
                        {
                            continue;
                        }
                        float colH = ctx.H - FeatureFactory.BeamT;
                        FeatureFactory.WallBox(ctx, ctx.Mesh(ctx.WallKey), FeatureFactory.XFace(x - 0.25f, zp - 0.25f),
                             0f, 0.5f, 0f, colH, 0f, 0.5f, true);
                        // SoundClear is set only while the pillar's collider is added, then reset.
                        ctx.SoundClear = true;
                        ctx.Collider(new Vector3(x, colH / 2f, zp), new Vector3(0.5f, colH, 0.5f), 0f);
                        ctx.SoundClear = false;
                        ctx.Mesh(ctx.Biome.TrimKey).SolidBox(new Vector3(x, 0.135f / 2f, zp), new Vector3(0.54f, 0.135f, 0.54f), 0f, 1f, true, false);
                        placed = true;
                    }
                    if (!placed)
                    {
                        // The free-standing case has exactly one line, so failing all eight tries
                        // means no beam and no log.
                        return false;
                    }
                }
                // The beam fills the top BeamT of the room over the footprint.
                WallBox(ctx, ctx.Mesh(ctx.WallKey), XFace(block.xMin, block.yMin),
                    0f, block.width, ctx.H - FeatureFactory.BeamT, ctx.H, 0f, block.height, true);

                // Keep ceiling panels off the beam.
                ctx.NoPanelZones.Add(Grow(block, 0.3f));
                n++;
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: {1} soffit beam(s){2}.", ctx.Root.name, n, freeStanding ? " on a square pillar" : " over the posts"));
            }
            // False when every line was blocked by a wall or the pillar could not be placed.
            return n > 0;
        }

        /// <summary>
        /// Drops a ceiling band of four slabs to wallD below the ceiling around a central well that
        /// keeps the full height. fanChance is the odds of a fan at the centre.
        /// </summary>
        private static bool Tray(TileBuildContext ctx, float fanChance)
        {
            float surf = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;
            // The band is CurbT of the shorter tile side, clamped to 1.3–2.0 m.
            float band = Mathf.Clamp(Mathf.Min(ctx.Spec.W, ctx.Spec.D) * FeatureFactory.CurbT, 1.3f, 2.0f);
            float wallD = surf > 5.5f ? 0.5f : 0.34f;
            float wellY = surf - wallD;
            float wellX = hw - band, wellZ = hd - band;
            // The well must be at least 4 m across both ways, or nothing is built.
            if (wellX < 2f || wellZ < 2f)
            {
                return false;
            }
            // The slabs and the well walls are ceiling surface, so they take the
            // ceiling material.
            MeshBuilder m = ctx.Mesh(ctx.CeilingKey), mb = ctx.Mesh(ctx.Biome.TrimKey);
            // The two z-side slabs run the full width, and the x-side slabs fill only between
            // them, so no slab overlaps another.
            m.FlatRect(-hw, -hd, hw, -wellZ, wellY, false, 1.2f);
            m.FlatRect(-hw, wellZ, hw, hd, wellY, false, 1.2f);
            m.FlatRect(-hw, -wellZ, -wellX, wellZ, wellY, false, 1.2f);
            m.FlatRect(wellX, -wellZ, hw, wellZ, wellY, false, 1.2f);
            // The four well walls face into the well, with U along the wall and V up to wallD.
            m.Quad(new Vector3(-wellX, wellY, -wellZ), new Vector3(-wellX, surf, -wellZ), new Vector3(wellX, surf, -wellZ), new Vector3(wellX, wellY, -wellZ), Vector3.forward, Vector2.zero, new Vector2(0, wallD), new Vector2(2f * wellX, wallD), new Vector2(2f * wellX, 0));
            m.Quad(new Vector3(-wellX, wellY, wellZ), new Vector3(-wellX, surf, wellZ), new Vector3(wellX, surf, wellZ), new Vector3(wellX, wellY, wellZ), Vector3.back, Vector2.zero, new Vector2(0, wallD), new Vector2(2f * wellX, wallD), new Vector2(2f * wellX, 0));
            m.Quad(new Vector3(-wellX, wellY, -wellZ), new Vector3(-wellX, surf, -wellZ), new Vector3(-wellX, surf, wellZ), new Vector3(-wellX, wellY, wellZ), Vector3.right, Vector2.zero, new Vector2(0, wallD), new Vector2(2f * wellZ, wallD), new Vector2(2f * wellZ, 0));
            m.Quad(new Vector3(wellX, wellY, -wellZ), new Vector3(wellX, surf, -wellZ), new Vector3(wellX, surf, wellZ), new Vector3(wellX, wellY, wellZ), Vector3.left, Vector2.zero, new Vector2(0, wallD), new Vector2(2f * wellZ, wallD), new Vector2(2f * wellZ, 0));
            mb.SolidBox(new Vector3(0f, surf - 0.06f / 2f, -wellZ + 0.06f / 2f), new Vector3(2f * wellX, 0.06f, 0.06f), 0f, 1f, false, true);
            mb.SolidBox(new Vector3(0f, surf - 0.06f / 2f, wellZ - 0.06f / 2f), new Vector3(2f * wellX, 0.06f, 0.06f), 0f, 1f, false, true);
            // The x-side trim pieces are 0.12 m shorter, so they fit between the z-side pieces at
            // the corners.
            mb.SolidBox(new Vector3(-wellX + 0.06f / 2f, surf - 0.06f / 2f, 0f), new Vector3(0.06f, 0.06f, 2f * wellZ - 0.12f), 0f, 1f, false, true);
            mb.SolidBox(new Vector3(wellX - 0.06f / 2f, surf - 0.06f / 2f, 0f), new Vector3(0.06f, 0.06f, 2f * wellZ - 0.12f), 0f, 1f, false, true);
            // Keep ceiling panels off the four slabs, reaching 0.35 m into the well.
            foreach (Rect slab in new[] {
                Rect.MinMaxRect(-hw, -hd, hw, -wellZ + FeatureFactory.OutpostWall), Rect.MinMaxRect(-hw, wellZ - FeatureFactory.OutpostWall, hw, hd),
                Rect.MinMaxRect(-hw, -hd, -wellX + FeatureFactory.OutpostWall, hd), Rect.MinMaxRect(wellX - FeatureFactory.OutpostWall, -hd, hw, hd) })
            {
                ctx.NoPanelZones.Add(slab);
            }

            // Cans along the middle of the band about 3.6 m apart, the two z sides
            // first; every other working can carries a light.
            var lotPads = new List<Vector2>();
            float ix = hw - band / 2f, iz = hd - band / 2f;
            // sx is at least 1. sz drops one can so that the x sides leave out the corners already
            // covered. For example, hw 6 with a 1.8 m band gives ix 5.1 and 3 cans per z side, and
            // hd 5 gives 1 can per x side at z 0.
            int sx = Mathf.Max(1, Mathf.RoundToInt(2f * ix / 3.6f)), sz = Mathf.Max(0, Mathf.RoundToInt(2f * iz / 3.6f) - 1);
            foreach (float zs in new[] { -1f, 1f })
            {
                for (int i = 0; i < sx; i++)
                {
                    lotPads.Add(new Vector2(-ix + (i + 0.5f) * 2f * ix / sx, zs * iz));
                }
            }
            foreach (float xs in new[] { -1f, 1f })
            {
                for (int i = 0; i < sz; i++)
                {
                    // Cans on the x sides are spaced at (i + 1) / (sz + 1), so both ends are
                    // excluded.
                    lotPads.Add(new Vector2(xs * ix, -iz + (i + 1f) * 2f * iz / (sz + 1f)));
                }
            }
            int built = 0, count = 0;
            foreach (Vector2 q in lotPads)
            {
                // No can within 0.8 m of a block on both axes.
                if (ctx.Spec.Blocks.Exists(b => Mathf.Abs(b.x - q.x) < 0.8f && Mathf.Abs(b.y - q.y) < 0.8f))
                {
                    continue;
                }
                // About a third of the cans are dead.
                bool dead = ctx.Chance(0.3f);
                ctx.Mesh(dead ? "home_can_dead" : "home_can").Disc(q.x, q.y, wellY - 0.012f, 0.21f, 20, true);
                mb.Ring(q.x, q.y, wellY - 0.008f, 0.21f, 0.28f, 20);
                if (!dead)
                {
                    // count advances only for working cans, so the 1st, 3rd, 5th and later working
                    // cans get anchors, numbered by built.
                    if (count++ % 2 == 0)
                    {
                        ctx.Child("LightAnchor_S_tray" + built++, new Vector3(q.x, wellY - 0.03f, q.y));
                    }
                }
            }
            // The fan is refused if any block lies within about 1.48 m (√2.2) of the centre.
            bool fan = (ctx.Chance(fanChance) && !ctx.Spec.Blocks.Exists(b => b.x * b.x + b.y * b.y < 2.2f));
            if (fan)
            {
                Geo.CeilingFan(ctx, 0f, 0f, surf, 1f);
                ctx.NoPanelZones.Add(Rect.MinMaxRect(-1.1f, -1.1f, 1.1f, 1.1f));
            }
            Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: tray ceiling ({1:0.0} m band, {2} band light(s)){3}.", ctx.Root.name, band, built, fan ? " with a fan" : ""));
            return true;
        }

        /// <summary>
        /// Lines one perimeter face of at least 5 m, or only the given face, with framed mouldings.
        /// It adds up to sconces lit or dead sconces.
        /// </summary>
        private static bool FrameRow(TileBuildContext ctx, WallPlan plan, int sconces, WallFace only = null)
        {
            float y0 = 0.95f, y1 = Mathf.Min(ctx.H - 1f, 3.7f);
            List<WallFace> faces = only == null
                ? plan.Faces.FindAll(f => f.Perimeter && f.Len >= 5f)
                : new List<WallFace> { only };
            // Longest first. Without a forced face and with more than two faces, half the time the
            // second longest is tried first.
            faces.Sort((p, q) => q.Len.CompareTo(p.Len));
            if (only == null && faces.Count > 2 && ctx.Chance(0.5f))
            {
                (faces[0], faces[1]) = (faces[1], faces[0]);
            }
            foreach (WallFace f in faces)
            {
                // For example, a 9 m wall gives 3 bays of 3 m with frames min(1.5, 2.1) = 1.5 m
                // wide. A 5 m wall still gets the minimum of 2 bays.
                int bays = Mathf.Clamp(Mathf.FloorToInt(f.Len / 2.6f), 2, 6);
                float bayLen = f.Len / bays;
                // One moulding up to 1.5 m wide per bay, and only if nothing in its
                // bay is already in the way.
                float fw = Mathf.Min(1.5f, bayLen - 0.9f);
                var trueBays = new List<float>();
                for (int bay = 0; bay < bays; bay++)
                {
                    float c = (bay + 0.5f) * bayLen;
                    // A bay counts only if its frame plus a 0.1 m margin is free on the wall plan.
                    if (plan.WallFree(f, c - fw / 2f - 0.1f, c + fw / 2f + 0.1f, y0 - 0.1f, y1 + 0.1f, 0.25f, 0.12f))
                        trueBays.Add(c);
                }
                // The first face with two or more free bays takes the whole row and ends the
                // search.
                if (trueBays.Count >= 2)
                {
                    int placed = 0;
                    for (int k = 0; k < trueBays.Count; k++)
                    {
                        float c = trueBays[k];
                        // Claiming before drawing keeps later features off the frame.
                        plan.ClaimWall(f, c - fw / 2f - 0.1f, c + fw / 2f + 0.1f, y0 - 0.1f, y1 + 0.1f);
                        Moulding(ctx, f, c - fw / 2f, c + fw / 2f, y0, y1, 0f);
                        // With two free bays both can get a sconce. With more, only odd-indexed
                        // bays do, until sconces is used up.
                        if (placed < sconces && (trueBays.Count <= 2 || k % 2 == 1))
                        {
                            // The sconce sits at 62% of the frame height. Its id is the root
                            // name's hash in hex plus the sconce index, and it is lit unless
                            // ctx.Chance(CurbH) comes up.
                            HomeSconce(ctx, f.Point(c, 0f, y0 + 0.62f * (y1 - y0)), f.N,
                                ctx.Root.name.GetHashCode().ToString("x") + placed,
                                !ctx.Chance(FeatureFactory.CurbH));
                            placed++;
                        }
                    }
                    Plugin.Log.LogInfo(string.Format("[HomeDetail] {0}: {1} wall mouldings, {2} cone light(s).",
                        ctx.Root.name, trueBays.Count, placed));
                    return true;
                }
            }
            return false;
        }
    }
}
