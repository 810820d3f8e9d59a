/*
 * Adds optional architectural features to a tile: ceiling beams, cornices, wall alcoves,
 * bulkheads, column beams, a north soffit band and tag-driven set pieces such as the cube room,
 * ramped pits and end windows. Each builder draws random sizes from ctx, then tests the candidate
 * against the shared WallPlan (WallFree, HitsOpening), the occupancy grid and the spec's walls,
 * openings and platforms before emitting anything. Once a feature is built it records what it
 * took: it claims wall spans on the plan, marks grid cells, and adds NoPanelZones or Soffits
 * rectangles, so features built later avoid it. Most builders retry a few random placements and
 * report whether one succeeded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// A beam under the ceiling from one perimeter wall across to the opposite one, kept clear of the
        /// openings it would cross and of wall already claimed at its ends. Returns whether it was built.
        /// </summary>
        private static bool CeilingBeam(TileBuildContext ctx, WallPlan plan)
        {
            float h = ctx.H;
            // The depth is capped so the beam's underside stays at least 0.1 m above FrontDoorTop;
            // if the ceiling leaves less than 0.28 m for that, no beam is tried at all.
            float bh = Mathf.Min(ctx.Range(0.32f, 0.5f), h - FrontDoorTop - 0.1f);
            float bw = ctx.Range(0.5f, 0.8f);
            float bot = h - bh;
            if (bh < 0.28f)
            {
                return false;
            }

            // Up to eight random tries; each picks an axis and a cross position, and the first
            // that passes BeamClear is built.
            for (int i = 0; i < 8; i++)
            {
                bool alongX = ctx.Chance(0.5f);
                float half = alongX ? ctx.HalfW : ctx.HalfD;
                float across = alongX ? ctx.HalfD : ctx.HalfW;
                // Tiles longer than 24 m along the chosen axis, or narrower than 6 m across it,
                // are skipped for this try.
                if (2f * half > 24f || across < 3f)
                {
                    continue;
                }

                // Keeps the beam at least 2.5 m from the side walls; with across = 3 the range is
                // only [-0.5, 0.5].
                float u = ctx.Range(-across + 2.5f, across - 2.5f);
                float line = half - 0.1f;
                // s0 is the beam's start corner just inside one end wall, shifted half a width so
                // the beam is centred on u; BeamClear gets that centreline, s0 + n * bw/2.
                Vector3 s0 = alongX ? new Vector3(-line, 0, u - bw / 2f) : new Vector3(u - bw / 2f, 0, -line);
                Vector3 a = alongX ? Vector3.right : Vector3.forward;
                Vector3 n = alongX ? Vector3.forward : Vector3.right;
                if (!BeamClear(ctx, plan, s0 + n * (bw / 2f), a, 2f * line, bw, bot))
                {
                    continue;
                }

                // A temporary face along the beam lets the wall-face helpers draw it; Point is
                // used throughout as (distance along A, distance along N, height).
                WallFace f = new WallFace { O = s0, A = a, N = n, Len = 2f * line };
                MeshBuilder wall = ctx.Mesh(ctx.WallKey);
                PaperBox(ctx, wall, f, 0f, f.Len, bw, bot, h, false, true);
                // PaperBox draws no side at the face's origin line, since boxes there normally sit
                // against a wall; this panel, facing -n, closes the beam's back side.
                Geo.Panel(wall, f.Point(f.Len, 0f, 0f), f.Point(0f, 0f, 0f), bot, h, bot, h, -n, ctx.WallV);
                Vector3 c = f.Point(f.Len / 2f, bw / 2f, (bot + h) / 2f);
                // The collider uses yaw 0, so its size is swapped between x and z by hand to match
                // the axis.
                ctx.Collider(c, alongX ? new Vector3(f.Len, bh, bw) : new Vector3(bw, bh, f.Len), 0f);
                Vector3 p0 = f.Point(0f, -0.3f, 0f);
                Vector3 p1 = f.Point(f.Len, bw + 0.3f, 0f);
                // The no-panel rectangle covers the beam's footprint plus 0.3 m on each side
                // across it.
                ctx.NoPanelZones.Add(Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z),
                    Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z)));
                return true;
            }

            return false;
        }

        /// <summary>Whether a ceiling beam along the given line keeps clear of every tall opening in the
        /// partitions it crosses and of claimed wall where its ends meet the perimeter.</summary>
        private static bool BeamClear(TileBuildContext ctx, WallPlan plan, Vector3 start, Vector3 dir, float len, float bw, float bottom)
        {
            // Works in the x,z plane; the beam runs from p to q.
            Vector2 p = new Vector2(start.x, start.z);
            Vector2 q = p + new Vector2(dir.x, dir.z) * len;
            foreach (InteriorWall w in ctx.Spec.InteriorWalls)
            {
                float u;
                // SegmentsCross returns u as the fraction along the wall from A to B; scaled by
                // the wall's Length it is where the beam meets that wall.
                if (!SegmentsCross(p, q, w.A, w.B, out u))
                {
                    continue;
                }

                float lat = u * w.Length;
                foreach (WallOpening o in w.Openings)
                {
                    // Openings topping out more than 0.1 m below the beam's underside pass beneath
                    // it. Others block the beam when their centre lies within half the opening
                    // width, half the beam width and 0.3 m of the crossing point.
                    if (o.Top <= bottom - 0.1f || Mathf.Abs(o.Center - lat) >= o.Width / 2f + bw / 2f + 0.3f)
                    {
                        continue;
                    }

                    return false;
                }

                _ = w.Chamfer;
            }

            foreach (WallFace k in plan.Faces)
            {
                if (!k.Perimeter)
                {
                    continue;
                }

                // Both beam ends are checked against every perimeter face.
                foreach (Vector3 e in new[] { start, start + dir * len })
                {
                    // An end counts only if it lies within 0.2 m of the face's plane and within
                    // 0.1 m beyond either end of the face.
                    if (Mathf.Abs(Vector3.Dot(e - k.O, k.N)) > 0.2f)
                    {
                        continue;
                    }

                    float lat = k.Lateral(e);
                    if (lat < -0.1f || lat > k.Len + 0.1f)
                    {
                        continue;
                    }

                    // The wall must be free from 0.05 m below the beam to the ceiling, over the
                    // beam width plus 0.2 m on each side.
                    if (!plan.WallFree(k, lat - bw / 2f - 0.2f, lat + bw / 2f + 0.2f, bottom - 0.05f, ctx.H, 0f, 0f))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Whether two 2-D segments meet, and where along the second.
        /// </summary>
        private static bool SegmentsCross(Vector2 p, Vector2 p2, Vector2 q, Vector2 q2, out float u)
        {
            Vector2 r = p2 - p;
            Vector2 s = q2 - q;
            // The 2-D cross product of the two directions; near zero the segments are parallel or
            // collinear and are reported as not crossing, even when they overlap.
            float denom = r.x * s.y - r.y * s.x;
            u = 0f;
            if (Mathf.Abs(denom) < 1e-5f)
            {
                return false;
            }

            Vector2 qp = q - p;
            // t is the fraction along the first segment and u along the second; they meet only
            // when both lie in [0, 1], endpoints included.
            float t = (qp.x * s.y - qp.y * s.x) / denom;
            u = (qp.x * r.y - qp.y * r.x) / denom;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        /// <summary>
        /// A cornice along every free perimeter wall just under the ceiling: a board with a thin bead
        /// below it.
        /// </summary>
        private static void Cornice(TileBuildContext ctx, WallPlan plan)
        {
            float h = ctx.H;
            MeshBuilder m = ctx.Mesh(ctx.Biome.TrimKey);
            foreach (WallFace f in plan.Faces)
            {
                // A face gets a cornice only if it is at least 0.5 m long and its whole length is
                // free over the top CurbT of wall.
                if (!f.Perimeter || f.Len < 0.5f || !plan.WallFree(f, 0f, f.Len, h - CurbT, h, 0f, 0f))
                {
                    continue;
                }

                float yaw = WallPlan.Yaw(f.A);
                // The board sits 0.025 m out from the wall; the 0.024 m square bead runs under it,
                // 0.062 m out.
                m.SolidBox(f.Point(f.Len / 2f, 0.025f, h - 0.07f), new Vector3(f.Len, CurbT, 0.05f),
                    yaw, 1f, false, true);
                m.SolidBox(f.Point(f.Len / 2f, 0.062f, h - CurbT - 0.012f), new Vector3(f.Len, 0.024f, 0.024f),
                    yaw, 1f, false, true);
                // The claim reaches 0.05 m lower than the band that was tested, so later features
                // keep a small gap below the cornice.
                plan.ClaimWall(f, 0, f.Len, h - CurbT - 0.05f, h);
            }
        }

        /// <summary>
        /// An alcove stepped out of a perimeter wall: two side piers, a head above the opening, and either
        /// a low sill under it or an opening right down to the floor, which may hold a radiator. Returns
        /// whether it was built.
        /// </summary>
        private static bool WallAlcove(TileBuildContext ctx, WallPlan plan)
        {
            float h = ctx.H;
            // Each attempt draws a new face and new sizes; the first one that fits is built.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace f = PickFace(ctx, plan, 5f, true);
                if (f == null)
                {
                    return false;
                }

                float depth = ctx.Range(0.5f, 0.7f);
                float width = ctx.Range(Tread, 0.8f);
                float well = ctx.Range(1.8f, 3.2f);
                // span is the well plus a pier on each side; with width 0.6 and well 2.4 it is 3.6
                // m.
                float span = well + 2f * width;
                bool drop = ctx.Chance(0.45f);
                // yTop is the top of the sill and yBottom the underside of the head. In the
                // floor-reaching case yTop is 0; in the sill case the head sits SwitchScale to 1.8
                // m above the sill. Either way the head stays at least SkylightWell below the
                // ceiling.
                float yTop = drop ? 0f : ctx.Range(0.85f, 1.15f);
                float yBottom = drop ? ctx.Range(2.3f, 2.8f) : yTop + ctx.Range(SwitchScale, 1.8f);
                yBottom = Mathf.Min(yBottom, h - SkylightWell);

                float start;
                // The span must also leave at least 1 m of face at each end.
                if (!FindSpan(ctx, plan, f, span, 0f, h, 0.6f, out start) || start < 1f
                    || start + span > f.Len - 1f)
                {
                    continue;
                }

                // The footprint runs along the span and out to depth, shifted CurbH further out
                // from the wall.
                Vector3 ca = f.Point(start, CurbH, 0);
                Vector3 cb = f.Point(start + span, depth + CurbH, 0);
                Rect keep = Rect.MinMaxRect(Mathf.Min(ca.x, cb.x), Mathf.Min(ca.z, cb.z),
                    Mathf.Max(ca.x, cb.x), Mathf.Max(ca.z, cb.z));
                // Rejects the spot if the grid is taken there, if a wall opening lies within 1.2
                // m, or if the footprint grown by 0.3 m would reach a doorway.
                if (!ctx.Grid.IsFree(keep) || plan.HitsOpening(keep, 1.2f) || !TileFactory.DoorwaysClear(ctx.Spec, Grow(keep, 0.3f)))
                {
                    continue;
                }

                float yaw = WallPlan.Yaw(f.A);
                MeshBuilder wall = ctx.Mesh(ctx.WallKey);
                MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                float wellStart = start + width;
                float wellEnd = start + span - width;
                // Draws one papered box standing out of the wall between s0 and s1 and from yb to
                // yt, with a matching collider; boxes under 0.01 m tall are skipped entirely.
                System.Action<float, float, float, float, bool, bool> block = (s0, s1, yb, yt, top, bottom) =>
                {
                    if (yt - yb < 0.01f) { return; }
                    Vector3 center = f.Point((s0 + s1) / 2f, depth / 2f, (yb + yt) / 2f);
                    Vector3 size = new Vector3(s1 - s0, yt - yb, depth);
                    PaperBox(ctx, wall, f, s0, s1, depth, yb, yt, top, bottom);
                    ctx.Collider(center, size, yaw);
                };

                // The order is sill, left pier, right pier, head. In the floor-reaching case yTop
                // is 0, so the sill block is skipped and the piers run down to the floor.
                block(start, start + span, 0f, yTop, true, false);
                block(start, start + width, yTop, h, false, false);
                block(start + span - width, start + span, yTop, h, false, false);
                block(start + width, start + span - width, yBottom, h, false, true);

                // An alcove open to the floor gets its own floor face.
                if (drop)
                {
                    float sk = TileFactory.FloorUv(ctx);
                    // The floor face is lifted by VoidLift and covers only the well, with UVs in
                    // metres divided by the floor scale.
                    ctx.Mesh(ctx.FloorKey).Quad(f.Point(wellStart, 0f, VoidLift), f.Point(wellStart, depth, VoidLift),
                        f.Point(wellEnd, depth, VoidLift), f.Point(wellEnd, 0f, VoidLift), Vector3.up, Vector2.zero,
                        new Vector2(0f, depth / sk), new Vector2(well / sk, depth / sk), new Vector2(well / sk, 0f));
                }

                if (!NoBaseboard(ctx))
                {
                    // Baseboards in the floor-reaching case run along each pier front and along
                    // the back of the well; with a sill there is one board along the whole front.
                    // Both cases add a board on each end, depth long.
                    if (drop)
                    {
                        trim.SolidBox(f.Point(start + width / 2f, depth + 0.01f, 0.0675f), new Vector3(width + 0.04f, 0.135f, 0.02f), yaw, 1f, true, false);
                        trim.SolidBox(f.Point(start + span - width / 2f, depth + 0.01f, 0.0675f), new Vector3(width + 0.04f, 0.135f, 0.02f), yaw, 1f, true, false);
                        trim.SolidBox(f.Point((wellStart + wellEnd) / 2f, 0.012f, 0.0675f), new Vector3(well, 0.135f, 0.02f), yaw, 1f, true, false);
                    }
                    else
                    {
                        trim.SolidBox(f.Point(start + span / 2f, depth + 0.01f, 0.0675f), new Vector3(span + 0.04f, 0.135f, 0.02f), yaw, 1f, true, false);
                    }

                    trim.SolidBox(f.Point(start - 0.01f, depth / 2f, 0.0675f), new Vector3(0.02f, 0.135f, depth), yaw, 1f, true, false);
                    trim.SolidBox(f.Point(start + span + 0.01f, depth / 2f, 0.0675f), new Vector3(0.02f, 0.135f, depth), yaw, 1f, true, false);
                }

                // A sill alcove gets a ledge on top of its low block.
                if (!drop)
                {
                    // The ledge covers the well plus 0.02 m each side and overhangs the sill front
                    // by 0.015 m; it uses the rail mesh.
                    ctx.Mesh(RailKey(ctx)).SolidBox(f.Point((wellStart + wellEnd) / 2f, depth / 2f + 0.015f, yTop + 0.015f),
                        new Vector3(well + 0.04f, 0.03f, depth + 0.03f), yaw, 1f, true, true);
                }

                // Records the alcove in the grid, the no-panel list (grown 0.3 m) and the wall
                // plan over the full height, so later features avoid it.
                ctx.Grid.Mark(keep, Cell.Blocked);
                ctx.NoPanelZones.Add(Rect.MinMaxRect(keep.xMin - 0.3f, keep.yMin - 0.3f, keep.xMax + 0.3f, keep.yMax + 0.3f));
                plan.ClaimWall(f, start, start + span, 0f, h);
                // Floor-reaching alcoves have a 35% chance of a radiator.
                if (drop && ctx.Chance(0.35f))
                {
                    FurniturePiece radiator = HomePieces.Radiator(ctx);
                    // The radiator is placed only if its footprint, scaled by 1.35, fits in the
                    // well with 0.3 m spare and within the alcove depth.
                    if (radiator != null && !radiator.IsEmpty && radiator.HalfX * 2f * 1.35f < well - 0.3f
                        && radiator.HalfZ * 2f * 1.35f < depth)
                    {
                        // Placed near the well's centre, shifted randomly by up to 15% of the
                        // well, with its back 0.04 m from the wall and facing along the face
                        // normal.
                        Vector3 at = f.Point((wellStart + wellEnd) / 2f + ctx.Range(-well * 0.15f, well * 0.15f),
                            radiator.HalfZ * 1.35f + 0.04f, 0f);
                        FurnitureFactory.PlaceFixed(ctx, radiator, new Vector2(at.x, at.z),
                            Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg, 0f, true);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A bulkhead along a whole perimeter wall under the ceiling, papered, with a ceiling face on its
        /// underside. Returns whether it was built.
        /// </summary>
        private static bool WallBulkhead(TileBuildContext ctx, WallPlan plan, float outScale)
        {
            float h = ctx.H;
            // As with the ceiling beam, the bulkhead's underside must stay above FrontDoorTop,
            // here by at least 0.12 m; less than 0.25 m of room means no bulkhead.
            float bh = Mathf.Min(ctx.Range(0.3f, 0.5f), h - FrontDoorTop - 0.12f);
            if (bh < 0.25f)
            {
                return false;
            }

            for (int attempt = 0; attempt < 6; attempt++)
            {
                WallFace f = PickFace(ctx, plan, 5f, true);
                if (f == null)
                {
                    return false;
                }

                // depth is drawn before the wall check, so every attempt uses the same number of
                // random draws whether or not the face passes.
                float depth = ctx.Range(0.5f, 1f) * outScale;
                // The whole face must be free from 0.1 m below the bulkhead up to the ceiling; the
                // same band is claimed after building.
                if (!plan.WallFree(f, 0f, f.Len, h - bh - 0.1f, h, 0f, 0f))
                {
                    continue;
                }

                float yaw = WallPlan.Yaw(f.A);
                Vector3 c = f.Point(f.Len / 2f, depth / 2f, h - bh / 2f);
                Vector3 size = new Vector3(f.Len, bh, depth);
                // Both top and bottom are false: the underside gets a ceiling quad below instead
                // of wall paper.
                PaperBox(ctx, ctx.Mesh(ctx.WallKey), f, 0f, f.Len, depth, h - bh, h, false, false);
                float uv = TileFactory.CeilUv(ctx.Biome);
                Vector3 c0 = f.Point(0f, 0f, h - bh);
                Vector3 c1 = f.Point(f.Len, 0f, h - bh);
                Vector3 c2 = f.Point(f.Len, depth, h - bh);
                Vector3 c3 = f.Point(0f, depth, h - bh);
                // The underside faces down, with UVs taken from world x,z over the ceiling scale,
                // so its tiling follows world position rather than the face.
                ctx.Mesh(ctx.CeilingKey).Quad(c0, c1, c2, c3, Vector3.down,
                    new Vector2(c0.x, c0.z) / uv, new Vector2(c1.x, c1.z) / uv,
                    new Vector2(c2.x, c2.z) / uv, new Vector2(c3.x, c3.z) / uv);
                ctx.Collider(c, size, yaw);
                // The no-panel zone runs from the wall out to 0.3 m past the bulkhead's front.
                Vector3 p0 = f.Point(0f, 0f, 0f);
                Vector3 p1 = f.Point(f.Len, depth + 0.3f, 0f);
                ctx.NoPanelZones.Add(Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z),
                    Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z)));
                plan.ClaimWall(f, 0f, f.Len, h - bh - 0.1f, h);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A box standing out of a wall face, wrapped in the wall paper: its front and both ends, and
        /// optionally its top and underside.
        /// </summary>
        private static void PaperBox(TileBuildContext ctx, MeshBuilder mb, WallFace f, float s0, float s1, float depth, float yb, float yt, bool top, bool bottom)
        {
            float v = ctx.WallV;
            // Front at depth facing N, then the end at s0 facing -A and the end at s1 facing A; no
            // side is drawn against the wall.
            Geo.Panel(mb, f.Point(s0, depth, 0f), f.Point(s1, depth, 0f), yb, yt, yb, yt, f.N, v);
            Geo.Panel(mb, f.Point(s0, 0f, 0f), f.Point(s0, depth, 0f), yb, yt, yb, yt, -f.A, v);
            Geo.Panel(mb, f.Point(s1, depth, 0f), f.Point(s1, 0f, 0f), yb, yt, yb, yt, f.A, v);
            if (top)
            {
                // Top and underside UVs are in half-metres, so the paper repeats every 2 m.
                mb.Quad(f.Point(s0, 0f, yt), f.Point(s0, depth, yt), f.Point(s1, depth, yt), f.Point(s1, 0f, yt),
                    Vector3.up, Vector2.zero, new Vector2(0f, depth / 2f), new Vector2((s1 - s0) / 2f, depth / 2f),
                    new Vector2((s1 - s0) / 2f, 0f));
            }

            if (bottom)
            {
                mb.Quad(f.Point(s0, 0f, yb), f.Point(s0, depth, yb), f.Point(s1, depth, yb), f.Point(s1, 0f, yb),
                    Vector3.down, Vector2.zero, new Vector2(0f, depth / 2f), new Vector2((s1 - s0) / 2f, depth / 2f),
                    new Vector2((s1 - s0) / 2f, 0f));
            }
        }

        /// <summary>
        /// Builds the tag-driven set pieces in fixed order; a vault tile gets its fan before its
        /// window.
        /// </summary>
        private static void Level0RefPieces(TileBuildContext ctx, WallPlan plan)
        {
            if (ctx.Spec.Tags.Contains(CubeRoomTag))
            {
                CubeRoom(ctx, plan);
            }

            if (ctx.Spec.Tags.Contains(RampPitsTag))
            {
                RampPits(ctx);
            }

            if (ctx.Spec.Tags.Contains(EndWindowsTag))
            {
                EndWindows(ctx, plan);
            }

            if (IsVault(ctx))
            {
                VaultFan(ctx);
                VaultWindow(ctx, plan);
            }
        }

        private static WallFace NorthFace(WallPlan plan)
        {
            // Returns the first perimeter face whose inward normal points within about 25 degrees
            // of -z, or null if there is none.
            return plan.Faces.Find(f => f.Perimeter && Vector3.Dot(f.N, Vector3.back) > 0.9f);
        }

        /// <summary>
        /// A closed box in the tile's north-east corner, a fake door on the north wall above its roof and
        /// a chair on top.
        /// </summary>
        private static void CubeRoom(TileBuildContext ctx, WallPlan plan)
        {
            // ce and cn are the east and north wall lines, 0.1 m inside the tile edge.
            float ce = ctx.HalfW - 0.1f;
            float cn = ctx.HalfD - 0.1f;
            // The 3.9 m box is centred so its east and north sides touch those lines; its roof is
            // at 3.4 m.
            Vector3 c = new Vector3(ce - 1.95f, 1.7f, cn - 1.95f);
            Vector3 size = new Vector3(3.9f, 3.4f, 3.9f);
            ctx.Mesh(ctx.WallKey).BoxSides(c, size, ctx.WallV);
            // The roof gets a floor surface at 3.4 m for the chair to stand on.
            ctx.Mesh(ctx.FloorKey).FlatRect(ce - 3.9f, cn - 3.9f, ce, cn, 3.4f, true, TileFactory.FloorUv(ctx));
            ctx.Collider(c, size, 0f);
            // The grid marking is extended by TbSlab on the west and south sides only.
            ctx.Grid.Mark(Rect.MinMaxRect(ce - 3.9f - TbSlab, cn - 3.9f - TbSlab, ce, cn), Cell.Blocked);
            WallFace north = NorthFace(plan);
            if (north != null)
            {
                // The door is centred over the box's east–west centre on the north wall; it is 1.5
                // m wide and starts at the box roof.
                float lat = north.Lateral(new Vector3(ce - 1.95f, 0f, cn));
                (string, string, string, Vector3, float) door = FakeDoorStyle(ctx);
                float s0 = lat - 0.75f;
                float s1 = lat + 0.75f;
                WallPlan.Piece(ctx.Mesh(door.Item2), north, s0, s1, 3.4f, 6.6000004f, 0f, 0.05f);
                FaceQuad(ctx.Mesh(door.Item1), north, s0, s1, 3.4f, 6.6000004f, 0.052f, true);
                // Two handles, 0.95 and 1.25 m above the roof, 0.54 m from the door's centre.
                foreach (float y in new[] { 1.25f, 0.95f })
                {
                    FakeDoorHandle(ctx, ctx.Mesh(door.Item3), north, lat + 0.54f, 3.4f + y, 0.05f);
                }

                // Claims 0.6 m beyond each door edge over the full wall height.
                plan.ClaimWall(north, s0 - 0.6f, s1 + 0.6f, 0f, ctx.H);
            }

            // The chair stands on the roof at y = 3.4, even when there is no north face and so no
            // door.
            FurnitureFactory.PlaceFixed(ctx, Level0Pieces.Chair(ctx), new Vector2(ce - 1.95f - 0.25f, cn - 1.95f - CurbH), 215f, 3.4f, true);
            Plugin.Log.LogInfo($"[L0Ref] {ctx.Root.name}: the cube, a door above it, a chair on top.");
        }

        /// <summary>
        /// Each non-fatal floor hole gets a sloped floor face and a tilted collider under it, so the
        /// player slides down into the hole rather than dropping.
        /// </summary>
        private static void RampPits(TileBuildContext ctx)
        {
            MeshBuilder mb = ctx.Mesh(ctx.FloorKey);
            float sk = TileFactory.FloorUv(ctx);
            foreach (FloorHole h in ctx.Spec.Holes)
            {
                if (h.Fatal)
                {
                    continue;
                }

                // The ramp runs from the hole's +z edge at floor level down to -Depth across 72%
                // of the hole's z size, so it ends short of the far edge.
                float x0 = h.X - h.SX / 2;
                float x1 = h.X + h.SX / 2;
                float z1 = h.Z + h.SZ / 2;
                float half = h.SZ * 0.72f;
                float z0 = z1 - half;
                float drop = h.Depth;
                // The normal is the cross product of the x edge and the downslope edge, which
                // points up and tilts toward -z. The v coordinate uses the slanted length, so the
                // texture is not stretched along the slope.
                mb.Quad(new Vector3(x0, 0, z1), new Vector3(x1, 0, z1), new Vector3(x1, -drop, z0), new Vector3(x0, -drop, z0),
                    Vector3.Cross(new Vector3(x1 - x0, 0, 0), new Vector3(0, -drop, z0 - z1)).normalized,
                    new Vector2(x0 / sk, z1 / sk), new Vector2(x1 / sk, z1 / sk),
                    new Vector2(x1 / sk, (z1 - Mathf.Sqrt(half * half + drop * drop)) / sk),
                    new Vector2(x0 / sk, (z1 - Mathf.Sqrt(half * half + drop * drop)) / sk));
                // Example: SZ = 2 and Depth = 1 give half = 1.44, a slant of about 1.75 m and a
                // tilt of about 34.8 degrees.
                float slope = Mathf.Sqrt(half * half + drop * drop);
                // A negative pitch about x raises the box's +z end, matching the slope that rises
                // toward z1.
                Quaternion tilt = Quaternion.Euler(-(Mathf.Atan2(drop, half) * Mathf.Rad2Deg), 0f, 0f);
                // The 0.3 m thick box is centred on the slope's midpoint and pushed 0.15 m along
                // its tilted up axis, so its top surface lies on the visible slope.
                Vector3 at = new Vector3(h.X, -drop / 2f, z1 - half / 2f) - tilt * Vector3.up * 0.15f;
                GameObject ramp = ctx.Child("Col_Ramp", at, ctx.Colliders, null);
                ramp.transform.localRotation = tilt;
                ramp.AddComponent<BoxCollider>().size = new Vector3(h.SX, 0.3f, slope);
                // The ramp collider is tagged as floor.
                TileFactory.SafeTag(ramp, ctx.Biome.FloorTag);
            }
        }

        /// <summary>
        /// Two tall windows on the north wall: a frame, the void material behind it and a sash bar.
        /// </summary>
        private static void EndWindows(TileBuildContext ctx, WallPlan plan)
        {
            WallFace north = NorthFace(plan);
            if (north == null)
            {
                return;
            }

            float mid = north.Len / 2f;
            // The two windows are placed asymmetrically about the wall's middle: 1.9 m to one side
            // and 1.4 m to the other.
            foreach (float offset in new[] { -1.9f, 1.4f })
            {
                float center = mid + offset;
                float s0 = center - 0.625f;
                // Each window is 1.25 m wide; it needs 0.2 m of free wall beyond each edge, and
                // any window that does not fit is skipped alone.
                if (!plan.WallFree(north, s0 - 0.2f, s0 + 1.25f + 0.2f, 1.0999999f, 2.7f, 0.2f, 0.12f))
                {
                    continue;
                }

                plan.ClaimWall(north, s0 - 0.2f, s0 + 1.25f + 0.2f, 1.0999999f, 2.7f);
                MeshBuilder frame = ctx.Mesh(TrimBuilder.WindowKey(ctx));
                TrimBuilder.Frame(frame, north, center, 1.25f, 1.3f, 2.5f, true, 0.006f);
                // The void surface is inset 0.05 m inside the frame on each side and sits 0.02 m
                // out from the wall.
                FaceQuad(ctx.Mesh(VoidKey), north, s0 + 0.05f, s0 + 1.25f - 0.05f, 1.3f, 2.5f, 0.02f, false);
                TrimBuilder.Sashes(frame, north, center, 1.15f, 1.3f, 2.5f, 0.045f);
            }
        }

        /// <summary>A lowered soffit band along the north wall, reaching back over any blocks near it.</summary>
        private static void Level0Soffit(TileBuildContext ctx)
        {
            float h = ctx.H;
            float hz = ctx.HalfD - 0.1f;
            float l = -ctx.HalfW + 0.1f;
            float r = ctx.HalfW - 0.1f;
            // The band's front edge starts 1.6 m south of the north wall line.
            float by0 = hz - 1.6f;
            foreach (Vector4 b in ctx.Spec.Blocks)
            {
                // Blocks whose north edge lies within 3 m of the wall pull the front edge back to
                // their south edge (y is used as the z centre and w as the z size). Example: with
                // hz = 5.9, a block at y = 4 with w = 1 moves by0 from 4.3 to 3.5.
                if (hz - (b.y + b.w / 2f) < 3f)
                {
                    by0 = Mathf.Min(by0, b.y - b.w / 2f);
                }
            }

            float y = h - L0SoffitDrop;
            // The band and its ceiling are built in their own MeshBuilders and attached as a
            // separate group, not added to the tile's shared meshes.
            MeshBuilder band = new MeshBuilder();
            MeshBuilder ceiling = new MeshBuilder();
            // The front face stands at by0, faces -z and spans from the lowered height y up to the
            // ceiling, across the full tile width.
            band.WallRect(new Vector3(0f, 0f, by0), Vector3.back, l, r, y, h, 0f, 2f, ctx.WallV);
            ceiling.FlatRect(l, by0, r, hz, y, false, TileFactory.CeilUv(ctx.Biome));
            TileFactory.CloseBand(band, Rect.MinMaxRect(l, by0, r, hz), y, h, Vector3.back, ctx.WallV);
            GameObject group = TileFactory.SpotGroup(ctx, "L0SoffitBand");
            TileFactory.SpotMesh(ctx, group, ctx.WallKey, band);
            TileFactory.SpotMesh(ctx, group, ctx.CeilingKey, ceiling);
            // Panels are kept off the band's footprint and TbSlab in front of it; the band's
            // rectangle and height are also recorded in ctx.Soffits.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(l, by0 - TbSlab, r, hz));
            ctx.Soffits.Add((Rect.MinMaxRect(l, by0, r, hz), y));
            Plugin.Log.LogInfo(
                $"[L0Volumes] {ctx.Root.name}: soffit band {hz - by0:0.0} m deep along the north wall.");
        }

        private static void OfficeCeilingDetails(TileBuildContext ctx, WallPlan plan, bool hall)
        {
            HashSet<string> tags = ctx.Spec.Tags;
            // Any of these tags counts as a window floor; like the tags listed next to it, it
            // stops the border soffit.
            bool windowFloor = tags.Contains(WindowFloorTag) || tags.Contains(UnfinishedTag)
                || tags.Contains(CheckInTag) || tags.Contains(PrivateOfficesTag) || tags.Contains(RedWindowsTag);
            if (!hall && !windowFloor && !tags.Contains(TallOfficesTag) && !tags.Contains(AtticTag)
                && !tags.Contains(StageHallTag) && !tags.Contains(AngledLobbyTag)
                && !tags.Contains(OffColonnadeTag) && !tags.Contains("authored")
                && !tags.Contains("breakroom"))
            {
                // The border soffit goes through ctx.OwnStream, and only for non-hall tiles that
                // carry none of the listed tags.
                ctx.OwnStream(5306135, delegate { BorderSoffit(ctx, plan); });
            }

            // Chance is drawn before the tag test, so the draw happens even on TallOffices tiles,
            // where no exit sign is hung.
            if (ctx.Chance(hall ? 0.3f : 0.22f) && !tags.Contains(TallOfficesTag))
            {
                HangingExit(ctx, null);
            }
        }

        /// <summary>
        /// Ceiling beams through the tile's square columns, wall to wall along one axis; the wall under
        /// each end of a beam is claimed.
        /// </summary>
        private static void ColumnBeams(TileBuildContext ctx, WallPlan plan)
        {
            // Square blocks no wider than 1.2 m are columns.
            List<Vector4> cols = new List<Vector4>();
            foreach (Vector4 bl in ctx.Spec.Blocks)
            {
                // A block is a column when its two sizes (z and w) differ by less than 0.05 m and
                // it is at most 1.2 m wide.
                if (Mathf.Abs(bl.z - bl.w) < 0.05f && bl.z <= 1.2f)
                {
                    cols.Add(bl);
                }
            }

            if (cols.Count == 0)
            {
                return;
            }

            // One axis is chosen for every beam in the tile.
            bool alongX = ctx.Chance(0.5f);
            float h = ctx.H;
            float lx = ctx.HalfW - 0.1f;
            float lz = ctx.HalfD - 0.1f;
            float bottom = h - 0.25f;
            // Falls back to the biome's wall key when the tile's own WallKey is null.
            MeshBuilder mb = ctx.Mesh(ctx.WallKey ?? ctx.Biome.WallKey);
            MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
            List<float> lines = new List<float>();
            int done = 0;
            foreach (Vector4 c in cols)
            {
                // line is the column's centre across the beam axis, and across its position along
                // it.
                float line = alongX ? c.y : c.x;
                float across = alongX ? c.x : c.y;
                float a = alongX ? lx : lz;
                float span = c.z;
                // Columns within 0.3 m of a line that already has a beam are skipped, so aligned
                // columns share one beam.
                if (lines.Exists(delegate (float l) { return Mathf.Abs(l - line) < 0.3f; }))
                {
                    continue;
                }

                lines.Add(line);
                float start = -a;
                float end = a;
                // A beam that would cross a wall or platform is cut back to end at its column.
                if (CrossesWall(ctx, alongX, line, start, end, span))
                {
                    if (across < 0)
                    {
                        end = across;
                    }
                    else
                    {
                        start = across;
                    }

                    if (CrossesWall(ctx, alongX, line, start, end, span))
                    {
                        continue;
                    }
                }

                // The box is centred 0.25 m below the ceiling with a height of 0.5 m; its width
                // across the axis equals the column's width.
                Vector3 o = alongX ? new Vector3((start + end) / 2, bottom, line) : new Vector3(line, bottom, (start + end) / 2);
                Vector3 size = alongX ? new Vector3(end - start, 0.5f, span) : new Vector3(span, 0.5f, end - start);
                mb.SolidBox(o, size, 0f, 1f, false, true);
                Rect nr = alongX ? Rect.MinMaxRect(start, line - span / 2, end, line + span / 2)
                    : Rect.MinMaxRect(line - span / 2, start, line + span / 2, end);
                // Panels are kept 0.35 m clear of the beam's footprint.
                ctx.NoPanelZones.Add(Grow(nr, 0.35f));
                foreach (WallFace f in plan.Faces)
                {
                    if (!f.Perimeter)
                    {
                        continue;
                    }

                    Vector3 s0 = alongX ? new Vector3(start, 0, line) : new Vector3(line, 0, start);
                    Vector3 s1 = alongX ? new Vector3(end, 0, line) : new Vector3(line, 0, end);
                    foreach (Vector3 st in new[] { s0, s1 })
                    {
                        // Only beam ends within 0.15 m of a perimeter face's plane and within 0.5
                        // m beyond the face's ends claim that face; a cut beam's column end
                        // usually claims nothing.
                        if (Mathf.Abs(Vector3.Dot(st - f.O, f.N)) >= 0.15f)
                        {
                            continue;
                        }

                        float lat = f.Lateral(st);
                        if (lat > -0.5f && lat < f.Len + 0.5f)
                        {
                            // The claim covers the beam width plus 0.1 m each side, from Tread
                            // below the beam's 0.5 m depth up to the ceiling.
                            plan.ClaimWall(f, lat - span / 2 - 0.1f, lat + span / 2 + 0.1f, h - 0.5f - Tread, h);
                        }
                    }
                }

                done++;
            }

            if (done > 0)
            {
                Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: {done} column beam(s) {(alongX ? "along x" : "along z")}.");
            }
        }

        /// <summary>
        /// Whether a beam's footprint would meet an interior wall, a partition or a platform.
        /// </summary>
        private static bool CrossesWall(TileBuildContext ctx, bool alongX, float line, float a0, float a1, float s)
        {
            // The beam's footprint grown by 0.05 m, compared against axis-aligned boxes.
            Rect nr = alongX ? Rect.MinMaxRect(a0, line - s / 2, a1, line + s / 2) : Rect.MinMaxRect(line - s / 2, a0, line + s / 2, a1);
            nr = Grow(nr, 0.05f);
            foreach (InteriorWall w in ctx.Spec.InteriorWalls)
            {
                // Each wall is tested by its bounding box grown by 0.1 m, so for a diagonal wall
                // the whole box counts, not just the segment.
                Rect wr = Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - 0.1f, Mathf.Min(w.A.y, w.B.y) - 0.1f,
                    Mathf.Max(w.A.x, w.B.x) + 0.1f, Mathf.Max(w.A.y, w.B.y) + 0.1f);
                if (wr.Overlaps(nr))
                {
                    return true;
                }
            }

            foreach (InteriorWall w in ctx.Partitions)
            {
                Rect wr = Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - 0.1f, Mathf.Min(w.A.y, w.B.y) - 0.1f,
                    Mathf.Max(w.A.x, w.B.x) + 0.1f, Mathf.Max(w.A.y, w.B.y) + 0.1f);
                if (wr.Overlaps(nr))
                {
                    return true;
                }
            }

            foreach (Platform p in ctx.Spec.Platforms)
            {
                // Platforms are tested by their x,z rectangle, whatever order the corner
                // coordinates come in.
                Rect pr = Rect.MinMaxRect(Mathf.Min(p.X0, p.X1), Mathf.Min(p.Z0, p.Z1),
                    Mathf.Max(p.X0, p.X1), Mathf.Max(p.Z0, p.Z1));
                if (pr.Overlaps(nr))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
