using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>DROPPED CEILING TRAY: a lowered ring round the room with its centre
        /// left at full height, edged with trim strips on both edges of the drop.</summary>
        static void PoolTray(TileBuildContext ctx)
        {
            float off = ctx.H, hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f;
            // Ring width is 16% of the room's shorter side, at least 1.6 m and at most BeamY0. A
            // 12 m side gives 1.92 m unless BeamY0 is lower.
            float tau = Mathf.Clamp(Mathf.Min(ctx.Spec.W, ctx.Spec.D) * 0.16f, 1.6f, BeamY0);
            // step is the ring's underside height, and ±rx, ±rz bound the full-height centre.
            float drop = TrayDrop(ctx), step = off - drop, rx = hx - tau, rz = hz - tau;
            // The centre must be at least 4 m across each way, or nothing is built.
            if (rx < 2f || rz < 2f) return;                 // too small to spare
            MeshBuilder ceil = ctx.Mesh(ctx.CeilingKey), trim = ctx.Mesh("pr_trim");
            const float uv = 2f;
            // The first two strips span the full width and the side strips only −rz..rz, so the
            // four rects tile the ring without overlap.
            ceil.FlatRect(-hx, -hz, hx, -rz, step, false, uv);   // lowered ring around the centre
            ceil.FlatRect(-hx, rz, hx, hz, step, false, uv);
            ceil.FlatRect(-hx, -rz, -rx, rz, step, false, uv);
            ceil.FlatRect(rx, -rz, hx, rz, step, false, uv);
            //  Inner faces of the drop, from the ring up to the full-height centre
            float u = drop / uv;
            // U is length/uv and V is drop/uv, so the drop faces keep the flat ceiling's 2 m
            // tiling.
            ceil.Quad(new Vector3(-rx, step, -rz), new Vector3(-rx, off, -rz), new Vector3(rx, off, -rz), new Vector3(rx, step, -rz),
                      Vector3.forward, Vector2.zero, new Vector2(0f, u), new Vector2(2f * rx / uv, u), new Vector2(2f * rx / uv, 0f));
            ceil.Quad(new Vector3(-rx, step, rz), new Vector3(-rx, off, rz), new Vector3(rx, off, rz), new Vector3(rx, step, rz),
                      Vector3.back, Vector2.zero, new Vector2(0f, u), new Vector2(2f * rx / uv, u), new Vector2(2f * rx / uv, 0f));
            ceil.Quad(new Vector3(-rx, step, -rz), new Vector3(-rx, off, -rz), new Vector3(-rx, off, rz), new Vector3(-rx, step, rz),
                      Vector3.right, Vector2.zero, new Vector2(0f, u), new Vector2(2f * rz / uv, u), new Vector2(2f * rz / uv, 0f));
            ceil.Quad(new Vector3(rx, step, -rz), new Vector3(rx, off, -rz), new Vector3(rx, off, rz), new Vector3(rx, step, rz),
                      Vector3.left, Vector2.zero, new Vector2(0f, u), new Vector2(2f * rz / uv, u), new Vector2(2f * rz / uv, 0f));
            //  Outer faces, from the ring up to the ceiling line at the walls
            ceil.Quad(new Vector3(-hx, step, -hz), new Vector3(-hx, off, -hz), new Vector3(hx, off, -hz), new Vector3(hx, step, -hz),
                      Vector3.back, Vector2.zero, new Vector2(0f, u), new Vector2(2f * hx / uv, u), new Vector2(2f * hx / uv, 0f));
            ceil.Quad(new Vector3(-hx, step, hz), new Vector3(-hx, off, hz), new Vector3(hx, off, hz), new Vector3(hx, step, hz),
                      Vector3.forward, Vector2.zero, new Vector2(0f, u), new Vector2(2f * hx / uv, u), new Vector2(2f * hx / uv, 0f));
            ceil.Quad(new Vector3(-hx, step, -hz), new Vector3(-hx, off, -hz), new Vector3(-hx, off, hz), new Vector3(-hx, step, hz),
                      Vector3.left, Vector2.zero, new Vector2(0f, u), new Vector2(2f * hz / uv, u), new Vector2(2f * hz / uv, 0f));
            ceil.Quad(new Vector3(hx, step, -hz), new Vector3(hx, off, -hz), new Vector3(hx, off, hz), new Vector3(hx, step, hz),
                      Vector3.right, Vector2.zero, new Vector2(0f, u), new Vector2(2f * hz / uv, u), new Vector2(2f * hz / uv, 0f));
            //  7 cm strips along the top of the drop, then 6 cm strips along its lower edge.
            trim.SolidBox(new Vector3(0f, off - ThermoD, -rz + ThermoD), new Vector3(2f * rx, 0.07f, 0.07f), 0f, 1f, top: false);
            trim.SolidBox(new Vector3(0f, off - ThermoD, rz - ThermoD), new Vector3(2f * rx, 0.07f, 0.07f), 0f, 1f, top: false);
            trim.SolidBox(new Vector3(-rx + ThermoD, off - ThermoD, 0f), new Vector3(0.07f, 0.07f, 2f * rz - CurbT), 0f, 1f, top: false);
            trim.SolidBox(new Vector3(rx - ThermoD, off - ThermoD, 0f), new Vector3(0.07f, 0.07f, 2f * rz - CurbT), 0f, 1f, top: false);
            // The front and back lower strips run 3 cm past each end, out to the side strips'
            // centre lines.
            trim.SolidBox(new Vector3(0f, step - 0.03f, -rz - 0.03f), new Vector3(2f * rx + 0.06f, 0.06f, 0.06f), 0f, 1f, top: false);
            trim.SolidBox(new Vector3(0f, step - 0.03f, rz + 0.03f), new Vector3(2f * rx + 0.06f, 0.06f, 0.06f), 0f, 1f, top: false);
            trim.SolidBox(new Vector3(-rx - 0.03f, step - 0.03f, 0f), new Vector3(0.06f, 0.06f, 2f * rz), 0f, 1f, top: false);
            trim.SolidBox(new Vector3(rx + 0.03f, step - 0.03f, 0f), new Vector3(0.06f, 0.06f, 2f * rz), 0f, 1f, top: false);
        }

        /// <summary>Sunlit windows in the longest perimeter wall facing −X: the wall is
        /// rebuilt around its openings and the window groups, each window gets a daylight
        /// pane, a sill, a haze shaft and a sun light, and bounce lights follow.</summary>
        static void SunWindows(TileBuildContext ctx, WallPlan plan)
        {
            WallFace f = null;
            foreach (WallFace w in plan.Faces)
                if (w.Perimeter && w.N.x < -0.9f && (f == null || w.Len > f.Len)) f = w;
            if (f == null) return;
            const float sill = 0.8f;
            // The window head sits SkylightWell below the ceiling, never above 5.8 m.
            float wy = Mathf.Min(ctx.H - SkylightWell, 5.8f);
            Vector3 sun = (f.N + Vector3.down * 0.55f).normalized;
            // Unity yaw in degrees: Atan2(x, z) gives 0 for a normal along +Z.
            float yaw = Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg;
            const float seg = 4.2f;    // window spacing along the wall
            var entries = new List<float>();
            // Candidate centres are spaced 4.2 m apart from BeamY0 on, and stay more than 2.4 m
            // short of the face's end.
            for (float e = BeamY0; e < f.Len - 2.4f; e += seg)
            {
                float s0 = e - SwitchScale, s1 = e + SwitchScale;
                bool cut = true;
                foreach (OpeningRecord o in f.Openings)   // wall cuts refuse outright
                {
                    float c = f.Lateral(o.Center);
                    // A candidate is dropped when its window, widened by DivingRimH per side,
                    // comes within 0.5 m of any opening's edge.
                    if (s1 + DivingRimH > c - o.Width / 2f - 0.5f && s0 - DivingRimH < c + o.Width / 2f + 0.5f) { cut = false; break; }
                }
                // The candidate must also find the wall free over that widened run, at full
                // height.
                if (cut && plan.WallFree(f, s0 - DivingRimH, s1 + DivingRimH, 0f, ctx.H, 0.1f, 0.12f)) entries.Add(e);
            }
            if (entries.Count == 0) return;
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            const float tR = 2f;
            var spans = new List<(float s0, float s1, float top)>();
            foreach (OpeningRecord o in f.Openings)
            {
                float c = f.Lateral(o.Center);
                spans.Add((c - o.Width / 2f - 0.1f, c + o.Width / 2f + 0.1f, o.Top + 0.1f));
            }
            // Windows closer than PlatX share one group and one wall span. A gap of PlatX or more,
            // left by a rejected candidate or by the spacing itself, starts a new group. Running j
            // up to entries.Count flushes the last group. A top of −1 marks a window group rather
            // than an opening.
            for (int i = 0, j = 1; j <= entries.Count; j++)
                if (j >= entries.Count || entries[j] - entries[j - 1] >= PlatX)
                {
                    spans.Add((entries[i] - SwitchScale - DivingRimH, entries[j - 1] + SwitchScale + DivingRimH, -1));
                    i = j;
                }
            spans.Sort((p, q) => p.s0.CompareTo(q.s0));
            float last = 0f;
            foreach (var (s0, s1, top) in spans)
            {
                // Solid wall from the previous span's end to this span's start. Where spans
                // overlap, Max makes the strip zero-length.
                WallStrip(wall, f, last, Mathf.Max(last, s0), 0f, ctx.H, tR);
                // Only openings (top > 0) get a lintel here. Window groups stay open until the
                // loop below walls them.
                if (top > 0f) WallStrip(wall, f, Mathf.Max(0f, s0), Mathf.Min(f.Len, s1), Mathf.Min(top, ctx.H), ctx.H, tR);
                // Max keeps last from moving back when a short span lies inside an earlier one.
                last = Mathf.Max(last, s1);
            }
            WallStrip(wall, f, last, f.Len, 0f, ctx.H, tR);
            // The whole face is claimed once rebuilt, so no other feature adds to this wall.
            plan.ClaimWall(f, 0f, f.Len, 0f, ctx.H);
            // The solid stretches between spans keep a 0.65 m band of floor along the wall free of
            // placements. The window fronts get the same band below.
            for (int i = 0; i <= spans.Count; i++)
            {
                float p0 = i == 0 ? 0f : spans[i - 1].s1, q = i == spans.Count ? f.Len : spans[i].s0;
                if (q <= p0) continue;
                Vector3 a = f.Point(p0, 0f, 0f), b = f.Point(q, 0.65000004f, 0f);
                ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z)), Cell.Blocked);
            }
            // Walks the same groups as above, walling each one below the sill, above the head and
            // in the piers between its windows.
            for (int i = 0, j = 1; j <= entries.Count; j++)
                if (j >= entries.Count || entries[j] - entries[j - 1] >= PlatX)
                {
                    float s0 = entries[i] - SwitchScale - DivingRimH, s1 = entries[j - 1] + SwitchScale + DivingRimH;
                    WallStrip(wall, f, s0, s1, 0f, sill, tR);
                    WallStrip(wall, f, s0, s1, wy, ctx.H, tR);
                    // The pier strips leave a 2·SwitchScale gap centred on each window.
                    float last1 = s0;
                    for (int k = i; k < j; k++)
                    {
                        WallStrip(wall, f, last1, entries[k] - SwitchScale, sill, wy, tR);
                        last1 = entries[k] + SwitchScale;
                    }
                    WallStrip(wall, f, last1, s1, sill, wy, tR);
                    // This claim reaches TbSlab past each group end, beyond the face.
                    plan.ClaimWall(f, s0 - TbSlab, s1 + TbSlab, 0f, ctx.H);
                    Vector3 a = f.Point(s0, 0f, 0f), b = f.Point(s1, 0.65000004f, 0f);
                    ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z)), Cell.Blocked);
                    i = j;
                }
            foreach (float e in entries)
            {
                float s0 = e - SwitchScale, s1 = e + SwitchScale;
                FaceQuad(ctx.Mesh("pr_daylight"), f, s0, s1, sill, wy, 0.1f, false);
                // The 24 mm trim box rests its base on the sill line and is turned to the wall's
                // yaw.
                ctx.Mesh("home_trim").SolidBox(f.Point(e, 0.53000003f, sill + 0.012f), new Vector3(2.5979998f, 0.024f, 0.07f), yaw);
                //  A haze column through the window, so the glow reads before the beam.
                HazeShaft(ctx, f.Point(s0 + 0.05f, 0.57f, sill + 0.05f), f.A * 2.5f, Vector3.up * (wy - sill - 0.1f), sun, wy);
                //  The lamp rides its window's mouth.
                SunLight(ctx, f.Point(e, L0SoffitDrop, (sill + wy) / 2f), sun, 112f, 2600f, 26f);
            }
            SunBounce(ctx, f, entries, 0.55f, (sill + wy) / 2f, sun);

            void WallStrip(MeshBuilder wall, WallFace f, float sa, float sb, float ya, float yb, float tg)
            {
                if (!(sb - sa < 0.01f) && !(yb - ya < 0.01f))
                {
                    wall.Quad(ThickPoint(sa, 0.55f, ya), ThickPoint(sa, 0.55f, yb), ThickPoint(sb, 0.55f, yb), ThickPoint(sb, 0.55f, ya), f.N, ThickUv(sa, ya), ThickUv(sa, yb), ThickUv(sb, yb), ThickUv(sb, ya));
                    // Side UVs are offset by the 0.55 depth so the texture carries on around the corner.
                    wall.Quad(ThickPoint(sa, 0f, ya), ThickPoint(sa, 0f, yb), ThickPoint(sa, 0.55f, yb), ThickPoint(sa, 0.55f, ya), -f.A, ThickUv(sa - 0.55f, ya), ThickUv(sa - 0.55f, yb), ThickUv(sa, yb), ThickUv(sa, ya));
                    wall.Quad(ThickPoint(sb, 0f, ya), ThickPoint(sb, 0f, yb), ThickPoint(sb, 0.55f, yb), ThickPoint(sb, 0.55f, ya), f.A, ThickUv(sb + 0.55f, ya), ThickUv(sb + 0.55f, yb), ThickUv(sb, yb), ThickUv(sb, ya));
                    wall.Quad(ThickPoint(sa, 0f, yb), ThickPoint(sa, 0.55f, yb), ThickPoint(sb, 0.55f, yb), ThickPoint(sb, 0f, yb), Vector3.up, ThickUv(sa, yb + 0.55f), ThickUv(sa, yb), ThickUv(sb, yb), ThickUv(sb, yb + 0.55f));
                    // The underside is built only when the piece is lifted off the floor, for example a
                    // lintel.
                    if (ya > 0.01f)
                    {
                        wall.Quad(ThickPoint(sa, 0f, ya), ThickPoint(sa, 0.55f, ya), ThickPoint(sb, 0.55f, ya), ThickPoint(sb, 0f, ya), Vector3.down, ThickUv(sa, ya - 0.55f), ThickUv(sa, ya), ThickUv(sb, ya), ThickUv(sb, ya - 0.55f));
                    }
                    Vector3 position = f.Point((sa + sb) / 2f, 0.275f, (ya + yb) / 2f);
                    // The collider spans the full 0.55 thickness, so it is centred at depth 0.275.
                    ctx.Collider(position, new Vector3(sb - sa, yb - ya, 0.55f), yaw);
                }

                Vector3 ThickPoint(float s, float d, float y)
                {
                    return f.Point(s, d, y);
                }

                Vector2 ThickUv(float u, float v)
                {
                    return new Vector2(u / tg, v / tg);
                }
            }
        }

        /// <summary>Daylight that arrives bent: flat area lights on the floor patch under
        /// each window, on the walls facing and beyond the windows, and two point lights
        /// under the ceiling.</summary>
        static void SunBounce(TileBuildContext ctx, WallFace f, List<float> centres, float deep,
                              float winY, Vector3 dir)
        {
            Color warm = new Color(1f, 0.93f, 0.8f), cool = new Color(0.97f, 0.95f, 0.9f);
            // Distance along the sun ray from the window centre's height down to the floor. −dir.y
            // is floored at 0.2, so a near-level sun cannot blow the distance up.
            float reach = winY / Mathf.Max(0.2f, -dir.y);
            var horiz = new Vector3(dir.x, 0f, dir.z).normalized;
            int fi = 0;
            foreach (float e in centres)
            {
                // With SunWindows' sun, dir.y ≈ −0.48 and the horizontal share is ≈ 0.88, so a
                // window centre at 3 m lands about 5.45 m from the wall. W·SkylightWell caps that
                // distance.
                Vector3 at = f.Point(e, deep) + horiz * Mathf.Min(reach * new Vector2(dir.x, dir.z).magnitude, ctx.Spec.W * SkylightWell);
                at.y = WallBand;
                // fi gives each floor light a distinct child name.
                Bounce(ctx, "floor" + (fi++), at, Vector3.up, LightKind.Area, 150f, 520f, ctx.H + 3f, warm);
            }
            Vector3 m = f.Point(f.Len / 2f, 0f);
            Vector3 wall = m + f.N * Mathf.Min(FireRoomOpeningW, ctx.Spec.W * 0.55f) + Vector3.up * 1.6f;
            Bounce(ctx, "towin", wall, -f.N + Vector3.up * WallBand, LightKind.Area, 140f, 320f, 16f, cool);
            Vector3 far = m + f.N * Mathf.Min(ctx.Spec.W * GreatRoomFurred, 11f) + Vector3.up * 1.2f;
            Bounce(ctx, "far", far, f.N + Vector3.up * TbSlab, LightKind.Area, 140f, 260f, 12f, warm);
            //  Two point lights just under the ceiling, out in the room.
            foreach (float frac in new[] {TbSlab, SkylightWell})
            {
                Vector3 aim = f.Point(f.Len * frac) + f.N * (ctx.Spec.W * Tread);
                aim.y = ctx.H - 0.8f;
                // The suffix comes from which side of 0.5 each fraction lies on.
                Bounce(ctx, "ceil" + (frac < 0.5f ? "0" : "1"), aim, Vector3.down, LightKind.Point, 0f, 160f, FireRoomOpeningW, cool);
            }
        }
        // The PrLight kinds the bounce lights use: wide soft spots, and plain point lights.
        static class LightKind
        {
            public const int Area = PrLight.Uplight, Point = PrLight.Glow;
        }
        static void Bounce(TileBuildContext ctx, string name, Vector3 at, Vector3 aim,
                           int kind, float angle, float lumens, float range, Color col)
        {
            GameObject o = ctx.Child("PrSunBounce_" + name, at);
            // Point lights shine every way, so only the other kinds are turned.
            if (kind != LightKind.Point)
                o.transform.localRotation = Quaternion.LookRotation(aim.normalized,
                    Mathf.Abs(aim.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            PrLight pl = o.AddComponent<PrLight>();
            pl.Kind = kind; pl.Angle = angle; pl.Lumens = lumens; pl.Range = range; pl.Colour = col;
        }
        /// <summary>Rounded corners for large plain tiled rooms: each corner becomes a
        /// quarter cylinder under a quarter dome, each side's run coves up to the ceiling
        /// on the same radius, colliders fill behind the curves and the corner floor is
        /// blocked. Skipped whenever a door, vent, fire exit, block or hole lies near a corner.</summary>
        static void RoundedRoom(TileBuildContext ctx, WallPlan plan)
        {
            TileSpec spec = ctx.Spec;
            if (!ctx.WallKey.StartsWith("pr_tile") || spec.W < FireRoomOpeningW || spec.D < 10f || ctx.H < 5f) return;
            //  Rooms with any of these features keep square corners.
            foreach (string fancy in new[] {"hall", "small", "alcove", "bleachers", "showers", "tier", "colonnade", "vault", "slats", "skylight", "mural", "sunroom"})
                if (spec.Tags.Contains(fancy)) return;
            if (spec.InteriorWalls.Count > 0 || spec.Platforms.Count > 0) return;
            // The cove radius is SwitchScale for ceilings of 6 m or more, and 1 m below that.
            float cR = ctx.H >= 6f ? SwitchScale : 1f, hx = ctx.HalfW - 0.1f, hz = ctx.HalfD - 0.1f;
            float clear = cR + Tread;   // nothing may sit this close to a corner
            // A slot counts as near a corner when its outer edge (|Offset| plus its half width)
            // reaches within clear of its side's end. North and south sides run along X, so they
            // use HalfW.
            bool nearCorner(Slot s, float half) => Mathf.Abs(s.Offset) + half >
                (s.Side == Side.North || s.Side == Side.South ? ctx.HalfW : ctx.HalfD) - clear;
            const float uv = 2f;
            Vector2 U(float a, float b) => new Vector2(a / uv, b / uv);
            foreach (Slot s in spec.Doors) if (nearCorner(s, 1.7f)) return;
            foreach (Slot s in spec.Vents) if (nearCorner(s, 1.2f)) return;
            foreach (Slot s in spec.FireExits) if (nearCorner(s, 1.6f)) return;
            foreach (Vector4 b in spec.Blocks)
                if (Mathf.Abs(b.x) + b.z / 2f > hx - clear && Mathf.Abs(b.y) + b.w / 2f > hz - clear) return;
            foreach (FloorHole hole in spec.Holes)
            {
                Rect q = HoleRectOf(ctx, hole);
                // Holes get an extra GreatRoomFurred of margin on both axes.
                if (Mathf.Max(Mathf.Abs(q.xMin), Mathf.Abs(q.xMax)) > hx - clear - GreatRoomFurred &&
                    Mathf.Max(Mathf.Abs(q.yMin), Mathf.Abs(q.yMax)) > hz - clear - GreatRoomFurred) return;
            }
            // The chance is rolled only after every check passes, so ineligible rooms never call
            // ctx.Chance.
            if (!ctx.Chance(OutpostWall)) return;
            spec.Tags.Add(RoundedTag);
            ctx.Cove = cR;
            // Walls rise straight to dy. The cove then turns through a quarter circle and meets
            // the ceiling at dy + cR = off.
            float off = ctx.H, dy = off - cR;
            MeshBuilder tile = ctx.Mesh(ctx.WallKey);
            foreach (float sx in new[] {-1f, 1f})
                foreach (float sz in new[] {-1f, 1f})
                {
                    // The centre is inset cR from both walls, so the arc touches each wall
                    // tangentially.
                    Vector3 o = new Vector3(sx * (hx - cR), 0f, sz * (hz - cR));   // the arc's centre
                    for (int i = 0; i < 8; i++)         // the curved face: wall strip
                    {
                        float a = i * 90f / 8f * Mathf.Deg2Rad, b = (i + 1) * 90f / 8f * Mathf.Deg2Rad;
                        Vector3 p = new Vector3(sx * Mathf.Cos(a), 0f, sz * Mathf.Sin(a));
                        Vector3 q = new Vector3(sx * Mathf.Cos(b), 0f, sz * Mathf.Sin(b));
                        Vector3 p0 = o + p * cR, q0 = o + q * cR;
                        // The normal −(p+q) points back at the arc's centre, into the room. U is
                        // arc length, so tiles keep their size round the curve.
                        tile.Quad(p0, p0 + Vector3.up * dy, q0 + Vector3.up * dy, q0,
                            -(p + q).normalized, U(a * cR, 0f), U(a * cR, dy), U(b * cR, dy), U(b * cR, 0f));
                    }
                    Vector3 c0 = o + Vector3.up * dy;
                    for (int r = 0; r < 8; r++)         // the quarter dome, ring by ring
                    for (int ci = 0; ci < 8; ci++)
                    {
                        float t0 = r * 90f / 8f * Mathf.Deg2Rad, t1 = (r + 1) * 90f / 8f * Mathf.Deg2Rad;
                        float f0 = ci * 90f / 8f * Mathf.Deg2Rad, f1 = (ci + 1) * 90f / 8f * Mathf.Deg2Rad;
                        Vector3 a = DomeDir(t0, f0, sx, sz), b = DomeDir(t0, f1, sx, sz);
                        Vector3 c2 = DomeDir(t1, f1, sx, sz), d = DomeDir(t1, f0, sx, sz);
                        // V continues upward from dy by arc length, matching the top of the curved
                        // wall strip and the side coves.
                        tile.Quad(c0 + a * cR, c0 + d * cR, c0 + c2 * cR, c0 + b * cR,
                            -(a + b + d + c2).normalized, U(f0 * cR, dy + t0 * cR), U(f0 * cR, dy + t1 * cR),
                            U(f1 * cR, dy + t1 * cR), U(f1 * cR, dy + t0 * cR));
                    }
                    //  Stepped colliders fill the space behind the curve.
                    for (int i = 0; i < 4; i++)
                    {
                        // Four slices per corner side. f is a slice's middle measured in from the
                        // wall, and z is the gap between wall and arc there. With cR = 1 the first
                        // slice (f = 0.125) fills 0.52 m and the last (f = 0.875) only 0.008 m, so
                        // the 3 cm test skips it.
                        float x0 = i * cR / 4f, x1 = (i + 1) * cR / 4f, f = (x0 + x1) / 2f;
                        float z = cR - Mathf.Sqrt(Mathf.Max(0f, cR * cR - (cR - f) * (cR - f)));
                        if (z < 0.03f) continue;
                        ctx.Collider(new Vector3(sx * (hx - f), dy / 2f, sz * (hz - z / 2f)),
                            new Vector3(x1 - x0, dy, z), 0f, null);
                        ctx.Collider(new Vector3(sx * (hx - z / 2f), dy / 2f, sz * (hz - f)),
                            new Vector3(z, dy, x1 - x0), 0f, null);
                    }
                    //  The corner's floor is kept clear of placements.
                    float ex = sx * (hx - cR - 0.2f), ez = sz * (hz - cR - 0.2f);
                    ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(sx * hx, ex), Mathf.Min(sz * hz, ez),
                        Mathf.Max(sx * hx, ex), Mathf.Max(sz * hz, ez)), Cell.Blocked);
                }
            //  Each side's run between the corners coves up to the ceiling on the same radius.
            foreach (var (outward, along, reach, half) in new[] {
                (Vector3.forward, Vector3.right, hz, hx - cR), (Vector3.back, Vector3.right, hz, hx - cR),
                (Vector3.right, Vector3.forward, hx, hz - cR), (Vector3.left, Vector3.forward, hx, hz - cR) })
            {
                // The cove axis sits cR in from the wall at height dy. Each run spans ±half,
                // exactly between the corner arc centres.
                Vector3 centre = outward * (reach - cR) + Vector3.up * dy;
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 90f / 8f * Mathf.Deg2Rad, b = (i + 1) * 90f / 8f * Mathf.Deg2Rad;
                    Vector3 ao = outward * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
                    Vector3 bo = outward * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                    Vector3 c = centre + ao * cR, d = centre + bo * cR;
                    tile.Quad(c - along * half, c + along * half,
                        d + along * half, d - along * half,
                        -(ao + bo).normalized, U(-half, dy + a * cR), U(half, dy + a * cR),
                        U(half, dy + b * cR), U(-half, dy + b * cR));
                }
            }
            foreach (WallFace f in plan.Faces)
                if (f.Perimeter)
                {
                    //  Nothing else may claim the walls under the cove or at the curved corners.
                    plan.ClaimWall(f, 0f, f.Len, dy - 0.1f, off);
                    Vector3 lo = f.Point(0f), hi = f.Point(f.Len);
                    // A face end within clear of both walls sits at a rounded corner, so cR +
                    // TbSlab from that end is claimed at full height.
                    if (Mathf.Abs(lo.x) > hx - clear && Mathf.Abs(lo.z) > hz - clear)
                        plan.ClaimWall(f, 0f, Mathf.Min(f.Len, cR + TbSlab), 0f, off);
                    if (Mathf.Abs(hi.x) > hx - clear && Mathf.Abs(hi.z) > hz - clear)
                        plan.ClaimWall(f, Mathf.Max(0f, f.Len - cR - TbSlab), f.Len, 0f, off);
                }
            Plugin.Log.LogDebug($"[Poolrooms] {ctx.Root.name}: rounded edges (radius {cR} m).");
        }

        /// <summary>Which print of the pool floor this room wears: the pool tile when the
        /// pool is tiled, otherwise the spa mosaic where it applies, else the room's floor.</summary>
        static string PoolFloorKey(TileBuildContext ctx) => PoolTiled ? "vanilla_pool_tile"
            : TileFactory.SpaMosaic(ctx) ? "pr_mosaic" : ctx.FloorKey;

        /// <summary>The pool carcase's print: the pool tile when tiled, else the room's wall.</summary>
        static string PoolWallKey(TileBuildContext ctx) => PoolTiled ? "vanilla_pool_tile" : ctx.WallKey;

        /// <summary>The UV scale of the pool's steps and shelf: 7 on the tile print,
        /// 2 elsewhere.</summary>
        static float PoolUv => PoolTiled ? 7f : 2f;

        /// <summary>The pool's outline: the plain rectangle, or the shape variant its tags
        /// ask for — an L with one corner filled, fully or partly rounded corners, or a
        /// shallow shelf with a stair down into the basin. The water follows whatever
        /// outline is returned here.</summary>
        static List<Vector3> PoolShape(TileBuildContext ctx, Rect r, float depth, bool first)
        {
            HashSet<string> tags = ctx.Spec.Tags;
            // Shape variants apply only when first is set. Every other call gets the plain
            // rectangle.
            if (first && tags.Contains("poolL"))
            {
                //  L-shaped basin: the far corner block is filled up to the floor.
                float rw = r.width * DivingRimH, rh = r.height * DivingRimH;
                FillBlock(ctx, Rect.MinMaxRect(r.xMax - rw, r.yMax - rh, r.xMax, r.yMax), depth);
                return new List<Vector3>
                {
                    new Vector3(r.xMin, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMin),
                    new Vector3(r.xMax, -0.02f, r.yMax - rh), new Vector3(r.xMax - rw, -0.02f, r.yMax - rh),
                    new Vector3(r.xMax - rw, -0.02f, r.yMax), new Vector3(r.xMin, -0.02f, r.yMax),
                };
            }
            if (first && (tags.Contains("poolRound") || tags.Contains("poolRounded")))
            {
                //  Rounded basin: every corner filled to an arc, fully round for poolRound,
                //  at a radius of up to 2.4 m for poolRounded; the arcs are joined in order.
                float rad = tags.Contains("poolRound") ? Mathf.Min(r.width, r.height) / 2f
                    : Mathf.Min(2.4f, Mathf.Min(r.width, r.height) / 2f - 0.5f);
                var full = new List<Vector3>();
                foreach (var (cx, cy, sx, sy) in new[] {
                    (r.xMin, r.yMin, 1f, 1f), (r.xMax, r.yMin, -1f, 1f),
                    (r.xMax, r.yMax, -1f, -1f), (r.xMin, r.yMax, 1f, -1f) })
                {
                    var seg = FillRoundCorner(ctx, cx, cy, sx, sy, rad, depth);
                    // An arc is flipped when its far end lies nearer the previous point, so the
                    // outline runs on without doubling back. The first arc is turned to run toward
                    // +X, toward the second corner.
                    if (full.Count > 0 && Vector3.Distance(full[full.Count - 1], seg[0]) >
                        Vector3.Distance(full[full.Count - 1], seg[seg.Count - 1]))
                        seg.Reverse();
                    else if (full.Count == 0 && seg[0].x > seg[seg.Count - 1].x) seg.Reverse();
                    // Every point is set 2 cm below the floor, whatever height the arc came back
                    // with.
                    foreach (Vector3 p in seg) full.Add(new Vector3(p.x, -0.02f, p.z));
                }
                return full;
            }
            if (first && (tags.Contains("poolShelf")))
            {
                //  A shelf to stand on: the first 40% of the basin's depth-wise run is
                //  raised to a shallow floor, with a stair down its face into the basin.
                const float lip = 0.4f;
                // st is the shelf's depth below the floor: depth·Tread, capped at 1 m. The shelf
                // takes the first 40% of the basin's run from yMin.
                float st = Mathf.Min(1f, depth * Tread), yr = r.height * lip;
                Rect shelf = Rect.MinMaxRect(r.xMin, r.yMin, r.xMax, r.yMin + yr);
                ctx.Mesh(PoolFloorKey(ctx)).FlatRect(shelf.xMin, shelf.yMin, shelf.xMax, shelf.yMax, -st, first, PoolUv);
                // The block under the shelf spans −depth to −st. For example, depth 2 and st 0.6
                // give a centre of −1.3 and a height of 1.4.
                Vector3 c = new Vector3(shelf.center.x, (-depth - st) / 2f, shelf.center.y);
                Vector3 sz = new Vector3(shelf.width, depth - st, shelf.height);
                ctx.Mesh(PoolWallKey(ctx)).BoxSides(c, sz, PoolTiled ? PoolUv : ctx.WallV, PoolTiled ? PoolUv : 2.0f);
                TileFactory.SafeTag(ctx.Collider(c, sz, 0, null).gameObject, ctx.Biome.FloorTag);
                //  The stair from the basin floor up to the shelf's top.
                StepFlight(ctx, shelf.center.x, Mathf.Min(TbDepth, r.width - GreatRoomFurred),
                           shelf.yMax, 1f, -depth, -st);
            }
            // The shelf variant ends here too, so its outline stays the full rectangle with the
            // shelf inside it.
            return new List<Vector3> {
                new Vector3(r.xMin, -0.02f, r.yMin), new Vector3(r.xMax, -0.02f, r.yMin),
                new Vector3(r.xMax, -0.02f, r.yMax), new Vector3(r.xMin, -0.02f, r.yMax),
            };
        }

        /// <summary>One rectangular block of the pool's carcase — the room's floor print
        /// on top, the pool walls on its sides and a matching collider.</summary>
        static void FillBlock(TileBuildContext ctx, Rect q, float depth)
        {
            // The filled top sits flush with the room floor (y = 0) and uses the room's floor
            // print rather than the pool's.
            ctx.Mesh(ctx.FloorKey).FlatRect(q.xMin, q.yMin, q.xMax, q.yMax, 0f, faceUp: true, uvScale: 2f);
            Vector3 c = new Vector3(q.center.x, -depth / 2f, q.center.y), sz = new Vector3(q.width, depth, q.height);
            ctx.Mesh(PoolWallKey(ctx)).BoxSides(c, sz, PoolTiled ? PoolUv : ctx.WallV, PoolTiled ? PoolUv : 2.0f);
            TileFactory.SafeTag(ctx.Collider(c + Vector3.up * 0f, sz, 0, null).gameObject, ctx.Biome.FloorTag);
        }
    }
}
