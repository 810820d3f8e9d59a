/*
 * Builds optional office details for one tile: ceiling treatments (a tray, a duct soffit, an open
 * ceiling tile), wall pieces (a chase, a rail, a repainted patch, leaning boards), floor strips,
 * column collars and a fan. Each builder draws into the tile's per-material mesh builders from
 * ctx.Mesh and takes its sizes and choices from ctx's random draws. Most return whether anything
 * was placed. Builders that place something record what they took so later builders steer clear:
 * NoPanelZones and Soffits for ceiling areas, Grid marks for floor space, and ClaimWall spans on
 * the WallPlan. Switched wraps any builder so its output lands in a separate child group.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0 {
    internal static partial class FeatureFactory {
        /// <summary> Builds into a child group with its own meshes; the group is dropped again when nothing
        /// ended up in it. </summary>
        private static bool Switched(TileBuildContext ctx, System.Func<bool> build, string name = "OffDetail") {
            // The group is created before building so that objects parented through GroupRedirect
            // can land in it; the fresh dictionary collects the mesh builders, keyed by material,
            // that are turned into meshes after the build.
            var root = ctx.Child(name);
            var meshRedirect = new Dictionary<string, MeshBuilder>();
            var prevMesh = ctx.MeshRedirect;
            var prevGroup = ctx.GroupRedirect;
            ctx.MeshRedirect = meshRedirect;
            ctx.GroupRedirect = root;
            bool built;
            // The finally block puts the previous redirects back even if build throws, so a nested
            // Switched call hands control back to the outer one's group and dictionary.
            try { built = build(); }
            finally {
                ctx.MeshRedirect = prevMesh;
                ctx.GroupRedirect = prevGroup;
            }
            // Each non-empty builder becomes its own child named Mesh_<key>; empty builders are
            // skipped. The mesh name joins the tile root, group name, group instance id and key,
            // so two groups with the same name still get distinct meshes.
            foreach (var pair in meshRedirect) {
                if (pair.Value.IsEmpty) continue;
                var m = ctx.Child($"Mesh_{pair.Key}", Vector3.zero, root);
                m.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(pair.Value.ToMesh($"{ctx.Root.name}_{name}{root.GetInstanceID()}_{pair.Key}"));
                m.AddComponent<MeshRenderer>();
            }
            // Any child counts, including objects parented straight under the group, so the group
            // survives with no meshes if something else was placed; otherwise it is destroyed and
            // false is returned even when build reported true.
            if (root.transform.childCount == 0) { Object.DestroyImmediate(root); return false; }
            return built;
        }

        // ---------- free-standing columns -------
        private static List<Vector4> OfrColumns(TileBuildContext ctx) {
            // A block is kept when its z and w differ by under 0.05 and z is at most 1.2: for
            // example z 0.6, w 0.62 passes, while z 0.6, w 0.7 or z 1.3, w 1.3 do not.
            var list = new List<Vector4>();
            foreach (var b in ctx.Spec.Blocks) {
                if (Mathf.Abs(b.z - b.w) < 0.05f && b.z <= 1.2f) list.Add(b);   // a slim, square block
            }
            return list;
        }

        private static void OfrCollars(TileBuildContext ctx) {
            foreach (var b in OfrColumns(ctx)) {
                // The collar is a 0.07 m tall box at height 1.32, 0.04 wider than the block in
                // both z and w, so it stands just proud of the column faces.
                ctx.Mesh("off_cabinet_grey").SolidBox(new Vector3(b.x, 1.32f, b.y),
                    new Vector3(b.z + 0.04f, 0.07f, b.w + 0.04f), 0f, 1f, true, true);
            }
        }

        // ---------- low ceiling tray -------------
        // A lowered ring and a higher centre.
        private static bool OfrTray(TileBuildContext ctx, WallPlan plan) {
            // With HalfW 4 and band 1.0, halfW is 3.9 and the inner half-width iw is 2.9; the tray
            // is refused when either inner half-size falls below 1.5.
            float sy = ctx.H;
            float halfW = ctx.HalfW - 0.1f, halfD = ctx.HalfD - 0.1f;
            float band = ctx.Range(0.9f, 1.3f);
            // The ring hangs OutpostWall below the ceiling height sy, while the inner opening
            // stays at full height.
            float innerY = sy - OutpostWall;
            float iw = halfW - band, id2 = halfD - band;
            if (iw < 1.5f || id2 < 1.5f) return false;
            var tile = ctx.Mesh(ctx.CeilingKey);
            var trim = ctx.Mesh(ctx.WallKey);
            // Ring rectangles (band around a rectangular inner opening), lowered.
            var ring = new[] {
                Rect.MinMaxRect(-halfW, id2, halfW, halfD),
                Rect.MinMaxRect(-halfW, -halfD, halfW, -id2),
                Rect.MinMaxRect(iw, -id2, halfW, id2),
                Rect.MinMaxRect(-halfW, -id2, -iw, id2)
            };
            // The north and south strips span the full width and the east and west strips only run
            // between -id2 and id2, so the four pieces meet without overlapping at the corners;
            // each is also recorded as a soffit and a panel-free zone grown by 0.25.
            foreach (var r in ring) {
                tile.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, innerY, false, 1.2f);
                ctx.NoPanelZones.Add(Grow(r, 0.25f));
                ctx.Soffits.Add((r, innerY));
            }
            // The step strips are centred halfway between the ring and the ceiling and are
            // OutpostWall tall, so they close the vertical gap at the edge of the opening; the
            // extra 0.02 on the long strips covers the corners.
            float stepY = innerY + OutpostWall / 2f;
            // Step as solid box strips around the opening.
            trim.SolidBox(new Vector3(0, stepY, id2), new Vector3(2f * iw + 0.02f, OutpostWall, 0.02f), 0f, 1f, false, true);
            trim.SolidBox(new Vector3(0, stepY, -id2), new Vector3(2f * iw + 0.02f, OutpostWall, 0.02f), 0f, 1f, false, true);
            trim.SolidBox(new Vector3(iw, stepY, 0), new Vector3(0.02f, OutpostWall, 2f * id2), 0f, 1f, false, true);
            trim.SolidBox(new Vector3(-iw, stepY, 0), new Vector3(0.02f, OutpostWall, 2f * id2), 0f, 1f, false, true);
            // Every perimeter face is claimed along its full length from just below the ring
            // (TbSlab lower) up to the ceiling, so wall features stay out of the tray's edge.
            foreach (var face in plan.Faces) if (face.Perimeter)
                plan.ClaimWall(face, 0f, face.Len, innerY - TbSlab, sy);
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: tray ceiling, band {band:0.0} m.");
            return true;
        }

        // ---------- a soffit over a side aisle ------
        private static bool OfrDuctSoffit(TileBuildContext ctx, WallPlan plan) {
            // Sides are tried in turn from a random start, and the first one that passes every
            // check gets the soffit. Sides 0 and 1 are bands along the +z and -z edges, sides 2
            // and 3 along the +x and -x edges.
            float sy = ctx.H;
            float halfW = ctx.HalfW - 0.1f, halfD = ctx.HalfD - 0.1f;
            float depth = ctx.Range(0.6f, 0.95f);
            float dropH = ctx.Range(0.45f, 0.6f);
            float newY = sy - dropH;
            int first = ctx.RangeInt(0, 4);
            for (int k = 0; k < 4; k++) {
                int s = (first + k) % 4;
                bool eastWest = s < 2;
                float sign = s == 0 || s == 2 ? 1f : -1f;
                Rect band = eastWest
                    ? Rect.MinMaxRect(-halfW, sign > 0 ? halfD - depth : -halfD, halfW, sign > 0 ? halfD : -halfD + depth)
                    : Rect.MinMaxRect(sign > 0 ? halfW - depth : -halfW, -halfD, sign > 0 ? halfW : -halfW + depth, halfD);
                if (BandBlocked(ctx, band)) continue;
                WallFace face = null;
                // The wall under the band is the perimeter face whose normal points against the
                // side's direction: for side 0 (band at +halfD) that is the face with N.z near -1,
                // facing into the room.
                foreach (var f in plan.Faces) if (f.Perimeter && (eastWest ? Mathf.Abs(f.N.z + sign) < 0.1f : Mathf.Abs(f.N.x + sign) < 0.1f)) { face = f; break; }
                if (face == null) continue;
                // The wall must be free from 0.2 below the soffit up to the ceiling, and no
                // opening may reach above that line, or the soffit would cut into a door or
                // window.
                if (!plan.WallFree(face, 0.05f, face.Len - 0.05f, newY - 0.2f, sy, 0f, 0f)) continue;
                bool big = false; foreach (var o in face.Openings) if (o.Top > newY - 0.2f) big = true;
                if (big) continue;
                SoffitShell(ctx.Mesh(ctx.WallKey), ctx.Mesh(ctx.CeilingKey), band, newY, sy, 1.2f);
                // the soffit's front face, with register grilles in it.
                var inner = new WallFace { O = face.O + face.N * depth, N = face.N, A = face.A, Len = face.Len, Perimeter = false };
                int grilles = ctx.RangeInt(1, 3);
                // Grille height is capped at 0.26 and at the drop less 0.16, and is centred in the
                // drop: with dropH 0.5, gh is 0.26 and gy is newY + 0.12.
                float gw = 0.62f, gh = Mathf.Min(0.26f, dropH - 0.16f), gy = newY + (dropH - gh) / 2f;
                for (int i = 0; i < grilles; i++) {
                    // Grilles are spread evenly and then jittered by up to 0.8 m: with Len 4 and
                    // two grilles the bases are 1.33 and 2.67. The clamp to gw..Len-gw keeps each
                    // grille and its 0.03 outline on the face.
                    float w = face.Len * (i + 1f) / (grilles + 1) + ctx.Range(-0.8f, 0.8f);
                    w = Mathf.Clamp(w, gw, face.Len - gw);
                    FaceQuad(ctx.Mesh("off_return"), inner, w - gw / 2f, w + gw / 2f, gy, gy + gh, 0.004f, true);
                    FaceOutline(ctx.Mesh("off_cabinet_grey"), inner, w - gw / 2f - 0.03f, w + gw / 2f + 0.03f,
                        gy - 0.03f, gy + gh + 0.03f, 0.03f, 0.008f);
                }
                // The soffit's band is recorded for later ceiling builders, and the wall is
                // claimed from 0.3 below the soffit so nothing is mounted against its underside.
                ctx.NoPanelZones.Add(Grow(band, 0.3f));
                ctx.Soffits.Add((band, newY));
                plan.ClaimWall(face, 0f, face.Len, newY - 0.3f, sy);
                Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: duct soffit along side {s}, {grilles} grille(s).");
                return true;
            }
            return false;
        }

        // ---------- a rail ringing the room at 1.2 m -------------
        private static bool OfrChairRail(TileBuildContext ctx, WallPlan plan) {
            // The rail runs at 1.2 m with the home_trim material; this builder returns true in
            // every case.
            RailAround(ctx, plan, "home_trim", 1.2f, 0.06f, PanelLift);
            return true;
        }

        // ---------- a wall chase -----------
        //
        // A chase is a box built out from a wall: a list of pieces, each with a width along the wall, a depth
        // out from it and a gap to the next. Kind 3 rounds one outer corner; which end carries the rounded
        // nose is picked at random. Everything is placed per edge with explicit outward vectors.
        private static bool OfrChase(TileBuildContext ctx, WallPlan plan, int kind) {
            // Each piece is (w along the wall, h out from it, gap to the next). Kind 0 is one box,
            // kind 1 two boxes where one is deeper by 0.2–0.35, kind 2 a row of RangeInt(2, 4)
            // boxes, each 0.45–0.6 along the wall and 0.18–0.28 out, with 0.1 gaps, and any other
            // kind one larger box.
            var pieces = new List<(float w, float h, float gap)>();
            if (kind == 0) pieces.Add((ctx.Range(0.6f, 1f), ctx.Range(0.3f, 0.5f), 0f));
            else if (kind == 1) {
                float lowH = ctx.Range(0.2f, 0.3f);
                pieces.Add((ctx.Range(0.4f, 0.6f), lowH, 0f));
                pieces.Add((ctx.Range(0.6f, 0.9f), lowH + ctx.Range(0.2f, 0.35f), 0f));
                if (ctx.Chance(0.5f)) pieces.Reverse();   // sometimes the tall one comes first
            }
            else if (kind == 2) {
                int n = ctx.RangeInt(2, 4);
                float pw = ctx.Range(0.18f, 0.28f), depth = ctx.Range(0.45f, 0.6f);
                for (int i = 0; i < n; i++) pieces.Add((depth, pw, i < n - 1 ? 0.1f : 0f));   // gapped, not joined
            }
            else pieces.Add((ctx.Range(0.7f, 1f), ctx.Range(0.5f, 0.75f), 0f));

            // Width adds every piece's w and gap, and the last gap is zero, so width ends at the
            // last box: kind 1 pieces of 0.5 and 0.75 give 1.25. maxH is the deepest piece.
            float width = 0f, maxH = 0f;
            foreach (var p in pieces) { width += p.w + p.gap; maxH = Mathf.Max(maxH, p.h); }
            // Drawn once before the loop so every piece of one chase puts its rounded nose at the
            // same end; it only changes the shape when a radius is passed, which is kind 3.
            bool changeLast = ctx.Chance(0.5f);
            // Up to ten tries; a null face ends the search at once, while a face without a free
            // span or with a blocked footprint just moves on to the next try.
            for (int attempt = 0; attempt < 10; attempt++) {
                var face = PickFace(ctx, plan, width + 2.4f, true);
                if (face == null) return false;
                if (!FindSpan(ctx, plan, face, width, 0f, ctx.H, 0.5f, out float s0)) continue;
                // The test rectangle runs 0.1 past each end and from 0.1 out to 0.5 beyond the
                // deepest piece, and must be free in the grid and keep a 0.9 margin from wall
                // openings.
                var r = WallPlan.FaceRect(face, s0 - 0.1f, s0 + width + 0.1f, 0.1f, maxH + 0.5f);
                if (!ctx.Grid.IsFree(r) || plan.HitsOpening(r, 0.9f)) continue;
                float cs = s0;
                foreach (var p in pieces) {
                    // Kind 3 rounds its nose with a radius of the smaller piece size times
                    // L0SoffitDrop; other kinds pass zero and get square corners.
                    OfrChaseBox(ctx, face, cs, cs + p.w, p.h, kind == 3 ? Mathf.Min(p.w, p.h) * L0SoffitDrop : 0f, changeLast);
                    cs += p.w + p.gap;
                }
                // The footprint is blocked in the grid and the wall claimed full height with 0.2
                // margins, so floor furniture and wall features avoid the chase.
                ctx.Grid.Mark(WallPlan.FaceRect(face, s0 - 0.05f, s0 + width + 0.05f, 0f, maxH + CurbH), Cell.Blocked);
                plan.ClaimWall(face, s0 - 0.2f, s0 + width + 0.2f, 0f, ctx.H);
                Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: wall chase kind {kind}, {width:0.0} m wide, {maxH:0.00} m deep.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The outline is open on the wall side: it starts at (s0, 0), goes out to depth d, along
        /// to s1 and back to the wall. A rounded corner is a quarter circle of radius r centred at
        /// (s0 + r, d - r), walked from 180 to 90 degrees in seven inner steps; at k 4 the angle is
        /// 135 degrees.
        /// </summary>
        private static void OfrChaseBox(TileBuildContext ctx, WallFace f, float s0, float s1, float d, float r, bool noseAtEnd) {
            // footprint, in wall-plane coordinates: along-wall from s0 to s1, out from 0 to d.
            var poly = new List<Vector2> { new Vector2(s0, 0f) };
            if (r > 0.01f && !noseAtEnd) {                       // rounded nose at s0: a quarter ring
                poly.Add(new Vector2(s0, d - r));
                for (int k = 1; k < 8; k++) {
                    float a = Mathf.Lerp(180f, 90f, k / 8f) * Mathf.Deg2Rad;
                    poly.Add(new Vector2(s0 + r + r * Mathf.Cos(a), d - r + r * Mathf.Sin(a)));
                }
                poly.Add(new Vector2(s0 + r, d));
            } else poly.Add(new Vector2(s0, d));
            // The nose at s1 mirrors the one at s0, centred at (s1 - r, d - r) and swept from 90
            // to 0 degrees.
            if (r > 0.01f && noseAtEnd) {                        // rounded nose at s1
                poly.Add(new Vector2(s1 - r, d));
                for (int k = 1; k < 8; k++) {
                    float a = Mathf.Lerp(90f, 0f, k / 8f) * Mathf.Deg2Rad;
                    poly.Add(new Vector2(s1 - r + r * Mathf.Cos(a), d - r + r * Mathf.Sin(a)));
                }
                poly.Add(new Vector2(s1, d - r));
            } else poly.Add(new Vector2(s1, d));
            poly.Add(new Vector2(s1, 0f));

            float h = ctx.H;
            // The vertical texture span is floored at 0.1 so h / v stays finite when WallV is zero
            // or tiny.
            float v = Mathf.Max(0.1f, ctx.WallV);
            var mesh = ctx.Mesh(ctx.WallKey);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            bool baseboard = !NoBaseboard(ctx);
            float u = 0f;
            // For this walking direction the edge normal (-ab.y, ab.x) points away from the box:
            // the first edge (s0, 0) to (s0, d) gives (-1, 0), against the wall axis, and the
            // front edge gives +N.
            for (int e = 0; e + 1 < poly.Count; e++) {
                var a = poly[e]; var b = poly[e + 1]; var ab = b - a;
                // Zero-length edges, such as where a rounded corner ends on a point already in the
                // outline, would give no normal and are skipped.
                if (ab.sqrMagnitude < 1e-6f) continue;
                var out2 = new Vector2(-ab.y, ab.x).normalized;
                // P turns wall-plane coordinates (along, out) plus an extra offset along the wall
                // normal and a height into a world position.
                Vector3 P(Vector2 p, float y, float off) => f.O + f.A * p.x + f.N * p.y + f.N * off + Vector3.up * y;
                Vector3 outv = (f.A * out2.x + f.N * out2.y).normalized;
                // u advances by half of each edge's length so the texture runs on around the
                // corners without restarting on each facet.
                float u1 = u + ab.magnitude / 2f;
                // outer face (facets at corners, never mitred)
                OfrQuad(mesh, P(a, 0, 0), P(a, h, 0), P(b, h, 0), P(b, 0, 0), outv,
                    new Vector2(u, 0), new Vector2(u, h / v), new Vector2(u1, h / v), new Vector2(u1, 0));
                // a baseboard along each edge
                if (baseboard) {
                    // The baseboard is a 0.135 m strip set PanelLift out, plus an upward-facing
                    // cap closing it to the wall; the offset follows the wall normal, not the
                    // edge's own outward vector.
                    OfrQuad(trim, P(a, 0, PanelLift), P(a, 0.135f, PanelLift), P(b, 0.135f, PanelLift), P(b, 0, PanelLift), outv,
                        Vector2.zero, new Vector2(0, 0.1f), new Vector2(1, 0.1f), new Vector2(1, 0));
                    OfrQuad(trim, P(a, 0.135f, 0), P(a, 0.135f, PanelLift), P(b, 0.135f, PanelLift), P(b, 0.135f, 0), Vector3.up,
                        Vector2.zero, new Vector2(0, PanelLift), new Vector2(1, PanelLift), new Vector2(1, 0));
                }
                u = u1;
            }
            // One box collider covers the whole rectangle s0..s1 by 0..d, including the rounded
            // nose, turned to the wall's yaw.
            ctx.Collider(f.Point((s0 + s1) / 2f, d / 2f, h / 2f), new Vector3(s1 - s0, h, d), WallPlan.Yaw(f.A));
        }

        /// <summary>
        /// The quad is split into triangles a-b-c and a-c-d.
        /// </summary>
        private static void OfrQuad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n,
                                    Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud) {
            // If a triangle's cross product points against n, two corners and their UVs are
            // swapped, so callers may list the corners in either order.
            void Tri(Vector3 p, Vector3 q, Vector3 r, Vector2 up, Vector2 uq, Vector2 ur) {
                // winding must agree with n.
                if (Vector3.Dot(Vector3.Cross(q - p, r - p), n) < 0f) { (q, r) = (r, q); (uq, ur) = (ur, uq); }
                mb.AddTriangles(new[] { p, q, r }, new[] { n, n, n }, new[] { up, uq, ur }, new[] { 0, 1, 2 });
            }
            Tri(a, b, c, ua, ub, uc);
            Tri(a, c, d, ua, uc, ud);
        }

        // ---------- a repainted patch in the other wall variant -----
        //
        // Variant ~2 walls get a plain off_wall patch, plain walls a ~2 patch, with four small screw dots
        // near its corners.
        private static bool OfrGhostMark(TileBuildContext ctx, WallPlan plan) {
            // A null WallKey becomes empty and fails the prefix test. Only off_wall materials
            // qualify, excluding the off_wall_warm ones; exactly off_wall~2 gets a plain off_wall
            // patch, and every other qualifying material gets an off_wall~2 patch.
            string variant = ctx.WallKey ?? "";
            if (!variant.StartsWith("off_wall") || variant.StartsWith("off_wall_warm")) return false;
            string over = variant == "off_wall~2" ? "off_wall" : "off_wall~2";
            float width = ctx.Range(1f, 1.8f), height = ctx.Range(0.7f, 1.1f), bottom = ctx.Range(1.4f, 1.8f);
            for (int attempt = 0; attempt < 10; attempt++) {
                var face = PickFace(ctx, plan, width + 1.2f, true);
                if (face == null) return false;
                // The span is tested from 0.05 below the patch to 0.05 above it, with a TbSlab
                // margin along the wall.
                if (!FindSpan(ctx, plan, face, width, bottom - 0.05f, bottom + height + 0.05f, TbSlab, out float s0)) continue;
                // The patch sits 0.0015 off the wall so it draws in front of the wall surface.
                FaceQuad(ctx.Mesh(over), face, s0, s0 + width, bottom, bottom + height, 0.0015f, false);
                var trim = ctx.Mesh(ctx.Biome.TrimKey);
                // The four dots are 0.014 m squares set 0.06 in from each corner of the patch.
                foreach (float hz in new[] { s0 + 0.06f, s0 + width - 0.06f })
                    foreach (float vt in new[] { bottom + 0.06f, bottom + height - 0.06f })
                        WallPlan.Piece(trim, face, hz - 0.007f, hz + 0.007f, vt - 0.007f, vt + 0.007f, 0f, VoidLift);
                plan.ClaimWall(face, s0, s0 + width, bottom, bottom + height);
                return true;
            }
            return false;
        }

        // ---------- a carpet strip along one side -------------------
        //
        // Never in aisles, nor in tiles with holes or platforms.
        private static bool OfrCarpetZone(TileBuildContext ctx) {
            // Holes, platforms or an aisle tag rule the strip out.
            if (ctx.Spec.Holes.Count > 0 || ctx.Spec.Platforms.Count > 0 || ctx.Spec.Tags.Contains("aisle")) return false;
            var carpets = new List<string> { "off_carpettile", "off_carpet_gray", "off_carpet_blue", "off_carpet_green" };
            // If the floor uses none of these four carpets, Remove changes nothing; either way at
            // least three remain for Pick.
            carpets.Remove(ctx.FloorKey);                 // never the same carpet as the floor under it
            string key = ctx.Pick(carpets);
            float hw = ctx.HalfW, hd = ctx.HalfD;
            float depth = ctx.Range(0.3f, 0.55f);
            Rect z;
            int side = ctx.RangeInt(0, 4);
            // Depth is a share of the tile's full size, not metres: with hd 5 and depth 0.4, side
            // 0 covers z from 1 to 5. Sides 0 and 1 are the +z and -z edges, 2 and 3 the +x and -x
            // edges.
            z = side == 0 ? Rect.MinMaxRect(-hw, hd - 2f * hd * depth, hw, hd)
              : side == 1 ? Rect.MinMaxRect(-hw, -hd, hw, -hd + 2f * hd * depth)
              : side == 2 ? Rect.MinMaxRect(hw - 2f * hw * depth, -hd, hw, hd) : Rect.MinMaxRect(-hw, -hd, -hw + 2f * hw * depth, hd);
            // The strip sits VoidLift above the floor; it uses the biome's floor UV scale when
            // that is positive, otherwise 2.
            ctx.Mesh(key).FlatRect(z.xMin, z.yMin, z.xMax, z.yMax, VoidLift, true, ctx.Biome.FloorUvScale > 0 ? ctx.Biome.FloorUvScale : 2f);
            FloorSeam(ctx, z);
            return true;
        }

        // ---------- a hard vct floor strip by a door --------
        private static bool OfrHardFloor(TileBuildContext ctx) {
            // A door is needed; the strip lies along the side of one randomly chosen door and is
            // TbDepth to 3 metres deep. Any side other than East, South or North falls to the west
            // edge.
            if (ctx.Spec.Holes.Count > 0 || ctx.Spec.Platforms.Count > 0 || ctx.Spec.Doors.Count == 0) return false;
            var side0 = ctx.Pick(ctx.Spec.Doors).Side;
            float hw = ctx.HalfW, hd = ctx.HalfD, depth = ctx.Range(TbDepth, 3f);
            Rect z = side0 switch {
                Side.East => Rect.MinMaxRect(hw - depth, -hd, hw, hd),
                Side.South => Rect.MinMaxRect(-hw, -hd, hw, -hd + depth),
                Side.North => Rect.MinMaxRect(-hw, hd - depth, hw, hd),
                _ => Rect.MinMaxRect(-hw, -hd, -hw + depth, hd)
            };
            ctx.Mesh("off_vct").FlatRect(z.xMin, z.yMin, z.xMax, z.yMax, VoidLift, true, 2f);
            FloorSeam(ctx, z);
            return true;
        }

        // ---------- a ceiling fan near the centre -------------------------------
        private static bool OfrBreakFan(TileBuildContext ctx) {
            // The fan is offset at most 0.6 m from the centre in each axis, and a 2.2 m square
            // centred on it is kept free of ceiling panels.
            float x = ctx.Range(-0.6f, 0.6f), z = ctx.Range(-0.6f, 0.6f);
            Geo.CeilingFan(ctx, x, z, ctx.H, 1f, false);
            ctx.NoPanelZones.Add(new Rect(x - 1.1f, z - 1.1f, 2.2f, 2.2f));
            return true;
        }

        // ---------- boards leaning against a wall --------------
        private static bool OfrLeaningBoards(TileBuildContext ctx, WallPlan plan) {
            // Needs a face at least 3.2 m long and a free 2 m span from the floor up to 2 m; the
            // boards are centred 1 m into that span.
            for (int attempt = 0; attempt < 10; attempt++) {
                var face = PickFace(ctx, plan, 3.2f, true);
                if (face == null) return false;
                if (!FindSpan(ctx, plan, face, 2f, 0f, 2f, Tread, out float s0)) continue;
                if (OfrLeaningBoardsAt(ctx, plan, face, s0 + 1f, 0f)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each board tilts 9–14 degrees. Its centre sits cos(a)·h/2 up and sin(a)·h/2 + PanelLift
        /// + k·0.04 out, so its foot is pushed out and each later board stands 0.04 further from
        /// the wall. With h 1.2 and 12 degrees the centre is about 0.59 up and 0.125 + PanelLift
        /// out.
        /// </summary>
        private static bool OfrLeaningBoardsAt(TileBuildContext ctx, WallPlan plan, WallFace face, float sc, float baseY) {
            var p = new FurniturePiece("leaning_boards");
            int n = ctx.RangeInt(1, 4);
            float slot = 0f;
            for (int k = 0; k < n; k++) {
                float w = ctx.Range(0.75f, 1f), h = ctx.Range(1.1f, 1.35f);
                float deg = ctx.Range(9f, 14f), a = deg * Mathf.Deg2Rad;
                float outY = Mathf.Sin(a) * h + PanelLift + k * 0.04f;
                var rot = Quaternion.Euler(-deg, ctx.Range(-3f, 3f), 0f);
                var c = new Vector3(slot, Mathf.Cos(a) * h / 2f, outY - Mathf.Sin(a) * h / 2f);
                p.Top("home_trim", c, new Vector3(w, h, PanelLift), 0.004f, rot);
                var up = rot * Vector3.up; var right = rot * Vector3.right;
                // The rod runs around the board's four corners, nudged 0.012 along the board's
                // tilted forward axis.
                var nudge = rot * Vector3.forward * 0.012f;
                p.BentRod(FeatureFactory.MetalKey, new[] {
                    c - right * (w / 2f) - up * (h / 2f) + nudge,
                    c - right * (w / 2f) + up * (h / 2f) + nudge,
                    c + right * (w / 2f) + up * (h / 2f) + nudge,
                    c + right * (w / 2f) - up * (h / 2f) + nudge
                }, 0.012f, PanelLift);
                // Each next board shifts sideways by 0.12–0.4 m in a random direction, so the
                // stack staggers.
                slot += ctx.Range(0.12f, 0.4f) * (ctx.Chance(0.5f) ? 1f : -1f);
            }
            p.CollideBounds();
            p.Scale(1.35f);
            // The yaw comes from the face normal, so the piece faces into the room.
            float yaw = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg;
            // On the floor, skip the spot when the occupancy grid is already taken there.
            var pos = face.Point(sc, p.HalfZ + FeatureFactory.PanelLift, 0f);
            var pFoot = OccupancyGrid.RectFromCenter(pos.x, pos.z, 2f * Mathf.Max(p.HalfX, p.HalfZ), 2f * Mathf.Max(p.HalfX, p.HalfZ));
            if (baseY <= 0f && !ctx.Grid.IsFree(pFoot)) return false;
            FurnitureFactory.PlaceFixed(ctx, p, new Vector2(pos.x, pos.z), yaw, baseY);
            // Sometimes a partition panel beside the boards, when its spot is free.
            if (ctx.Chance(0.3f)) {
                // The panel goes HalfX + 0.8 m to either side, 0.5 m out, turned up to 8 degrees
                // off the wall's facing; raised placements skip the grid check.
                var ppos = face.Point(sc + (ctx.Chance(0.5f) ? 1f : -1f) * (p.HalfX + 0.8f), 0.5f, 0f);
                var panelFoot = OccupancyGrid.RectFromCenter(ppos.x, ppos.z, 1.2f, 1.2f);
                if (baseY > 0f || ctx.Grid.IsFree(panelFoot))
                    FurnitureFactory.PlaceFixed(ctx, OfficeUnfinishedPieces.PartitionPanel(ctx), new Vector2(ppos.x, ppos.z),
                    Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg + ctx.Range(-8f, 8f), baseY, true);
            }
            // A few loose sheets on the floor in front of the boards.
            if (ctx.Chance(0.45f)) {
                var mb = ctx.Mesh(PaperKey);
                // The sheets land 2·HalfZ + 0.5 out from the wall, each 0.003 higher than the last
                // so they do not overlap, at random angles.
                var at = face.Point(sc + ctx.Range(-0.6f, 0.6f), p.HalfZ * 2f + 0.5f, baseY);
                int pairs = ctx.RangeInt(2, 6);
                for (int i = 0; i < pairs; i++)
                    mb.SolidBox(at + new Vector3(ctx.Range(-0.5f, 0.5f), 0.004f + i * 0.003f, ctx.Range(-0.5f, 0.5f)),
                        new Vector3(0.29f, 0.002f, Tread), ctx.Range(0f, 360f), 1f, true, false);
            }
            // Only the band from baseY up TbDepth is claimed, widened 0.2 past each side of the
            // boards.
            plan.ClaimWall(face, sc - p.HalfX - 0.2f, sc + p.HalfX + 0.2f, baseY, baseY + TbDepth);
            return true;
        }

        // ---------- a ceiling tile taken out -------------
        //
        // One tile is left open: the plenum shows, the grid frame edges stay around the hole, cables sag
        // out of it and a stepladder stands under it. Drawn only, apart from the stepladder.
        private static bool OfrCeilingWork(TileBuildContext ctx) {
            // Tile indices are limited so that a whole tile, from i·s to (i+1)·s, stays 1.5 m
            // inside the walls. With HalfW 4 and s 0.6, i0 is ceil(-4.17) = -4 and i1 is
            // floor(4.17) - 1 = 3, so the tiles span x -2.4 to 2.4.
            float s = ctx.Biome.CeilingTile, sy = ctx.H;
            if (s <= 0f) return false;
            int i0 = Mathf.CeilToInt((-ctx.HalfW + 1.5f) / s), i1 = Mathf.FloorToInt((ctx.HalfW - 1.5f) / s) - 1;
            int j0 = Mathf.CeilToInt((-ctx.HalfD + 1.5f) / s), j1 = Mathf.FloorToInt((ctx.HalfD - 1.5f) / s) - 1;
            if (i1 < i0 || j1 < j0) return false;
            for (int attempt = 0; attempt < 16; attempt++) {
                // Up to 16 random tiles are tried. A tile is rejected when, grown by 0.3, it
                // overlaps any recorded zone (trays, soffits, fans) or, grown by 0.9, it is not
                // free in the grid.
                var r = new Rect(ctx.RangeInt(i0, i1 + 1) * s, ctx.RangeInt(j0, j1 + 1) * s, s, s);
                if (ctx.NoPanelZones.Exists(z => z.Overlaps(Grow(r, 0.3f)))) continue;
                if (!ctx.Grid.IsFree(Grow(r, 0.9f))) continue;
                // the open plenum, just under the ceiling plane.
                ctx.Mesh("off_plenum").Quad(new Vector3(r.xMin, sy - 0.004f, r.yMin), new Vector3(r.xMin, sy - 0.004f, r.yMax),
                    new Vector3(r.xMax, sy - 0.004f, r.yMax), new Vector3(r.xMax, sy - 0.004f, r.yMin), Vector3.down,
                    Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                // the grid frame around the opening.
                var mt = ctx.Mesh(ctx.CeilingKey);
                // The frame bars are 0.024 thick, 0.03 tall, and 0.024 longer than the tile so
                // they overlap at the corners.
                mt.SolidBox(new Vector3(r.center.x, sy - 0.01f, r.yMin), new Vector3(s + 0.024f, 0.03f, 0.024f), 0f, 4f, true, true);
                mt.SolidBox(new Vector3(r.center.x, sy - 0.01f, r.yMax), new Vector3(s + 0.024f, 0.03f, 0.024f), 0f, 4f, true, true);
                mt.SolidBox(new Vector3(r.xMin, sy - 0.01f, r.center.y), new Vector3(0.024f, 0.03f, s + 0.024f), 0f, 4f, true, true);
                mt.SolidBox(new Vector3(r.xMax, sy - 0.01f, r.center.y), new Vector3(0.024f, 0.03f, s + 0.024f), 0f, 4f, true, true);
                // cables sagging between two points above the opening.
                var rubber = ctx.Mesh("furn_rubber");
                // Each cable runs between two random points inside the tile, 0.05 above the
                // ceiling, through eleven points dropping by sag·sin(πu). At u = 0.5 it hangs the
                // full 0.6–1.6 m below the line between its ends.
                for (int c = 0, n = ctx.RangeInt(2, 4); c < n; c++) {
                    var hole = new Vector3(ctx.Range(r.xMin + 0.1f, r.xMax - 0.1f), sy + 0.05f,
                                           ctx.Range(r.yMin + 0.1f, r.yMax - 0.1f));
                    var hook = new Vector3(ctx.Range(r.xMin + 0.1f, r.xMax - 0.1f), sy + 0.05f,
                                           ctx.Range(r.yMin + 0.1f, r.yMax - 0.1f));
                    float sag = ctx.Range(0.6f, 1.6f);
                    var pts = new List<Vector3>();
                    for (int k = 0; k <= 10; k++) {
                        float u = k / 10f;
                        pts.Add(Vector3.Lerp(hole, hook, u) + Vector3.down * (sag * Mathf.Sin(u * Mathf.PI)));
                    }
                    rubber.SweepTube(pts, 0.012f, 6, false, false);
                }
                // a stepladder standing under it.
                var ladder = OfficeUnfinishedPieces.StepLadder(ctx);
                // The stepladder is skipped when it comes back null or empty, but the tile still
                // counts as built.
                if (ladder != null && !ladder.IsEmpty)
                    FurnitureFactory.PlaceFixed(ctx, ladder, r.center + new Vector2(ctx.Range(-0.5f, 0.5f), ctx.Range(-0.5f, 0.5f)),
                        ctx.Range(0f, 360f), 0f, true);
                // The opening, grown by 0.1, is recorded so later ceiling panels avoid it.
                ctx.NoPanelZones.Add(Grow(r, 0.1f));
                Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: a ceiling tile out, cables hanging, a stepladder under it.");
                return true;
            }
            return false;
        }
    }
}
