/*
 * Decorates a tile with pool drains and a looping water sound, wall recesses, small office
 * fixtures, sunk or wall-embedded chairs, a framed painting, and the fixed geometry of a raised
 * platform room. Most placements follow the same path: PickFace chooses a wall face, FindSpan
 * finds a free stretch along it, ctx.Grid confirms the floor area is free, meshes are appended to
 * material-keyed builders from ctx.Mesh, and plan.ClaimWall reserves the span so later placements
 * avoid it. Retry loops are capped at 8 or 10 attempts, and a false return means nothing was
 * placed. ctx.SoundClear is set only around particular Collider calls and is reset straight
 * afterwards, and the pool's sound clip is built once and kept in the static lapClip.
 */
using DunGen;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Rare set pieces and office clutter on walls and floors, the platform room and pool sound.
    /// </summary>
    internal static partial class FeatureFactory
    {
        // Floor drains around the pool, then a looping lap sound over the first floor hole.
        private static void ApplyPool(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Small tiles get exactly one drain, and every other size draws its count from
            // ctx.RangeInt(1, 3).
            int n = size == TileSize.Small ? 1 : ctx.RangeInt(1, 3);
            for (int i = 0; i < n; i++) FloorDrain(ctx, plan, size);
            // With no floor holes there is nowhere to anchor the sound, so the drains are the
            // whole result.
            if (ctx.Spec.Holes.Count == 0) return;
            FloorHole h = ctx.Spec.Holes[0];
            GameObject go = ctx.Child(PoolWaterName, new Vector3(h.X, 0.3f, h.Z), logical: 0);
            AudioSource a = go.AddComponent<AudioSource>();
            // MakeLapClip runs only while lapClip is null, so every later pool reuses the same
            // clip.
            a.clip = lapClip ?? (lapClip = MakeLapClip());
            a.loop = true; a.playOnAwake = true; a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff fades to silence at maxDistance, which grows with the hole's larger
            // side: a 6 by 4 hole gives 6 + 12 = 18.
            a.minDistance = 2f; a.maxDistance = Mathf.Max(h.SX, h.SZ) + 12f;
            // The configured hum volume is scaled by 1.6 and clamped to 0..1, so any hum setting
            // of 0.625 or more plays the pool at full volume.
            a.volume = Mathf.Clamp01(Plugin.CfgHumVolume.Value * 1.6f);
            a.dopplerLevel = 0f;
            AudioCull.Add(go, 210);
            AudioOcclusion.Add(go, false);
        }

        /// <summary>
        /// Tries up to 8 faces for a 1.30-wide free span from height 0 to BrickUv, then stands a
        /// waiting chair at the middle of that span, 0.65 along it. If PickFace returns null, the
        /// method stops at once rather than retrying.
        /// </summary>
        private static bool ChairInWall(TileBuildContext ctx, WallPlan plan)
        {
            for (int tries = 0; tries < 8; tries++)
            {
                WallFace f = PickFace(ctx, plan, 3f, true);
                if (f == null) return false;
                if (!FindSpan(ctx, plan, f, 1.30f, 0f, BrickUv, 0.6f, out float s0))
                    continue;
                // Point takes a distance along the face, an offset out from the wall and a height.
                // The chair stands CurbH out from the wall, and the 0.8 square checked next is
                // centred 1.0 out.
                Vector3 sp = f.Point(s0 + 0.65f, CurbH, 0f);
                Vector3 mid = f.Point(s0 + 0.65f, 1.0f, 0f);
                if (!ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(mid.x, mid.z, 0.8f, 0.8f))) continue;
                // Atan2 of the normal's x and z gives the yaw that faces straight out of the wall,
                // and a random 22 to 38 degree turn to either side is then added.
                float yaw = Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg + (ctx.Chance(0.5f) ? 1f : -1f) * ctx.Range(22f, 38f);
                FurnitureFactory.PlaceFixed(ctx, OfficeAdditions.WaitingChair(ctx), new Vector2(sp.x, sp.z), yaw, 0f);
                // The claim covers the same 1.3 span that FindSpan tested, so later wall features
                // skip it.
                plan.ClaimWall(f, s0, s0 + 1.3f, yBot: 0f, BrickUv);
                return true;
            }
            return false;
        }

        // Recess in a wall: two columns, a lintel slab and a floored shelf between them.
        private static bool WallNiche(TileBuildContext ctx, WallPlan plan)
        {
            float h = ctx.H;
            for (int tries = 0; tries < 8; tries++)
            {
                // Faces shorter than 8.4 are never offered, which keeps the width range on the
                // next line from going below its lower bound of 6.
                WallFace f = PickFace(ctx, plan, 8.4f, true);
                if (f == null) return false;
                float w = ctx.Range(6f, Mathf.Min(f.Len - DeckD, 12f));
                float rh = ctx.Range(0.8f, 1.6f);
                float niD = ctx.Range(0.8f, 1.1f);
                bool hasC = ctx.Chance(0.6f);
                // With columns the sill top is drawn between Tread and ColumnW; without them it
                // lies between 0.95 and 1.15.
                float colTop = hasC ? ctx.Range(Tread, ColumnW) : ctx.Range(0.95f, 1.15f);
                // voidTop is capped at h - 1.1 so that at least 1.1 of lintel is left above the
                // opening.
                float voidTop = Mathf.Min(h - 1.1f, colTop + ctx.Range(HallHW, DeckD));
                // Rejects a shelf narrower than 3 between the columns or an opening shorter than
                // 1.3. For example, w = 6 with rh = 1.6 leaves 6 - 3.2 = 2.8, so that draw is
                // retried.
                if (w - 2 * rh < 3f || voidTop - colTop < 1.3f)
                    continue;
                if (!FindSpan(ctx, plan, f, w, 0f, h, 0.8f, out float s0)) continue;
                // Keeps the niche at least BrickUv away from both ends of the face.
                if (s0 < BrickUv || s0 + w > f.Len - BrickUv) continue;
                // The footprint runs from the wall line at CurbH out to niD + CurbH. Min and max
                // are taken because the face's direction decides which corner is smaller.
                Vector3 c0 = f.Point(s0, CurbH, 0f), c1 = f.Point(s0 + w, niD + CurbH, 0f);
                Rect cell = Rect.MinMaxRect(Mathf.Min(c0.x, c1.x), Mathf.Min(c0.z, c1.z),
                                            Mathf.Max(c0.x, c1.x), Mathf.Max(c0.z, c1.z));
                if (!ctx.Grid.IsFree(cell) || plan.HitsOpening(cell, BrickUv)) continue;
                float yaw = WallPlan.Yaw(f.A);
                MeshBuilder m = ctx.Mesh(ctx.WallKey);
                // Emits one solid block reaching from the wall out to depth niD, between
                // along-positions s0 and s1 and heights yb and yt, and gives it a matching
                // collider.
                void Block(float s0, float s1, float yb, float yt, bool top, bool bottom)
                {
                    Vector3 c = f.Point((s0 + s1) / 2f, niD / 2f, (yb + yt) / 2f);
                    Vector3 sz = new Vector3(s1 - s0, yt - yb, niD);
                    m.SolidBox(c, sz, yaw, 1f, top, bottom);
                    ctx.Collider(c, sz, yaw, null);
                }
                // a and b are the inner edges of the two columns, each of which is rh wide.
                float a = s0 + rh, b = s0 + w - rh;
                // The base fills the full width up to colTop, the columns rise from there to the
                // ceiling, and only the lintel's underside is capped because it is the one face
                // seen from inside the opening.
                Block(s0, s0 + w, 0f, colTop, false, false);
                Block(s0, a, colTop, h, false, false);
                Block(b, s0 + w, colTop, h, false, false);
                Block(a, b, voidTop, h, false, true);
                // The shelf surface is a separate floor quad set 0.002 above colTop so it does not
                // coincide with the top of the base block.
                Vector3 fA = f.Point(a, 0f, colTop + 0.002f), fB = f.Point(b, 0f, colTop + 0.002f);
                Vector3 fC = f.Point(b, niD, colTop + 0.002f), fD = f.Point(a, niD, colTop + 0.002f);
                // UVs are half the world size, so the floor texture repeats every 2 units.
                ctx.Mesh(ctx.FloorKey).Quad(fA, fD, fC, fB, Vector3.up,
                    new Vector2(0f, 0f), new Vector2(0f, niD / 2f), new Vector2((b - a) / 2f, niD / 2f),
                    new Vector2((b - a) / 2f, 0f));
                MeshBuilder strips = ctx.Mesh(ctx.Biome.TrimKey);
                // Trim strips run along the front edge at depth niD + 0.01 and down both ends,
                // each 0.135 high.
                strips.SolidBox(f.Point(s0 + w / 2f, niD + 0.01f, 0.0675f), new Vector3(w + 0.04f, 0.135f, 0.02f), yaw, 1f, true, false);
                strips.SolidBox(f.Point(s0 - 0.01f, niD / 2f, 0.0675f), new Vector3(0.02f, 0.135f, niD), yaw, 1f, true, false);
                strips.SolidBox(f.Point(s0 + w + 0.01f, niD / 2f, 0.0675f), new Vector3(0.02f, 0.135f, niD), yaw, 1f, true, false);
                ctx.Grid.Mark(cell, Cell.Blocked);
                // The no-panel zone pads the niche footprint by 0.3 on every side.
                ctx.NoPanelZones.Add(Rect.MinMaxRect(cell.xMin - 0.3f, cell.yMin - 0.3f, cell.xMax + 0.3f, cell.yMax + 0.3f));
                plan.ClaimWall(f, s0, s0 + w, yBot: 0f, h);
                // A furnishing is tried with 80% chance when columns exist and with 30% chance
                // otherwise.
                if (hasC ? ctx.Chance(0.8f) : ctx.Chance(0.3f))
                {
                    // The wire shelf needs columns, more than 2.2 of opening and a roll against
                    // OutpostWall. Otherwise columns give a low cabinet at 60% odds, and in every
                    // other case a potted plant is chosen.
                    FurniturePiece q = hasC && voidTop - colTop > 2.2f && ctx.Chance(OutpostWall) ? OpenOfficePieces.WireShelf(ctx)
                        : hasC && ctx.Chance(0.6f) ? OpenOfficePieces.LowCabinet(ctx) : OfficeExtras.PottedPlant(ctx);
                    // The piece must fit with a 1.35 margin: a piece 1.0 tall needs an opening
                    // taller than 1.35 + 0.1 = 1.45.
                    if (q != null && q.HalfZ * 2 * 1.35f < niD - SlabD && q.Height * 1.35f < voidTop - colTop - 0.1f)
                    {
                        // The piece is shifted by up to WallBand of the shelf width either side of
                        // the shelf centre, and set down at colTop.
                        float off = ctx.Range(-(b - a) * WallBand, (b - a) * WallBand);
                        Vector3 qp = f.Point((a + b) / 2f + off, niD / 2f, 0f);
                        float qy = Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg;
                        FurnitureFactory.PlaceFixed(ctx, q, new Vector2(qp.x, qp.z), qy, colTop);
                    }
                }
                return true;
            }
            return false;
        }

        // A few small fixtures on the walls; halls get at most one.
        private static void OfficeWallDetails(TileBuildContext ctx, WallPlan plan, bool hall)
        {
            // The five builders are shuffled and each is tried at most once. The loop stops after
            // n successes or when the list runs out, so no fixture kind appears twice.
            var fs = new List<Func<TileBuildContext, WallPlan, bool>> { Thermostat, PullStation, EvacuationPlan,
                                                                        CoatHooks, WallPhone };
            Shuffle(ctx, fs);
            // Halls get one fixture half the time and none otherwise; other rooms aim for
            // ctx.RangeInt(1, 3).
            int n = hall ? (ctx.Chance(0.5f) ? 1 : 0) : ctx.RangeInt(1, 3);
            for (int i = 0, done = 0; i < fs.Count && done < n; i++) if (fs[i](ctx, plan)) done++;
            // The extinguisher, register and floor chair are rolled independently of n. Halls
            // never get the last two.
            if (ctx.Chance(WallBand)) FireExtinguisher(ctx, plan);
            if (!hall && ctx.Chance(0.3f)) FloorRegister(ctx, plan);
            if (!hall && ctx.Chance(0.05f)) ChairInFloor(ctx);
        }

        // Free wall spot of width w over [y0,y1], claimed when found.
        private static WallFace WallSpot(TileBuildContext ctx, WallPlan plan, float w, float y0, float y1, out float s)
        {
            // s is set first so the out parameter is assigned on the null returns too.
            s = 0f;
            for (int tries = 0; tries < 8; tries++)
            {
                // The face must be at least 0.6 longer than the requested width.
                WallFace f = PickFace(ctx, plan, w + 0.6f, false);
                if (f == null) return null;
                if (!FindSpan(ctx, plan, f, w, y0, y1, 0.3f, out s)) continue;
                // Claiming before returning stops the other fixtures from landing on the same span
                // and heights.
                plan.ClaimWall(f, s, s + w, y0, y1);
                return f;
            }
            return null;
        }

        private static bool Thermostat(TileBuildContext ctx, WallPlan plan)
        {
            // The span is 0.2 wide, and the box is centred at s + 0.1, which is the middle of that
            // span.
            WallFace f = WallSpot(ctx, plan, 0.2f, 1.35f, 1.65f, out float s);
            if (f == null) return false;
            float yaw = WallPlan.Yaw(f.A);
            Vector3 b = f.Point(s + 0.1f, 0.005f + 0.011f, 1.50f);
            ctx.Mesh("off_beige").SolidBox(b, new Vector3(0.13f, 0.11f, 0.032f), yaw, 1f, true, true);
            ctx.Mesh(GapKey).SolidBox(f.Point(s + 0.1f, 0.034f, 1.52f), new Vector3(0.06f, 0.03f, 0.004f), yaw, 1f, true, true);
            return true;
        }

        private static bool PullStation(TileBuildContext ctx, WallPlan plan)
        {
            WallFace f = WallSpot(ctx, plan, 0.2f, 1.0f, ClosetW, out float s);
            if (f == null) return false;
            float yaw = WallPlan.Yaw(f.A);
            ctx.Mesh("off_fire_red").SolidBox(f.Point(s + 0.1f, 0.005f + 0.025f, 1.20f), new Vector3(0.13f, 0.18f, 0.06f), yaw, 1f, true, true);
            ctx.Mesh(PlateKey).SolidBox(f.Point(s + 0.1f, 0.064f, 1.21f), new Vector3(0.09f, 0.025f, 0.012f), yaw, 1f, true, true);
            ctx.Mesh(PlateKey).SolidBox(f.Point(s + 0.1f, 0.061f, 1.27f), new Vector3(0.08f, 0.018f, 0.004f), yaw, 1f, true, true);
            return true;
        }

        // Framed evacuation map.
        private static bool EvacuationPlan(TileBuildContext ctx, WallPlan plan)
        {
            WallFace f = WallSpot(ctx, plan, ColumnW, 1.25f, 1.8f, out float s);
            if (f == null) return false;
            // b is the middle of the ColumnW-wide span.
            float yaw = WallPlan.Yaw(f.A), b = s + ColumnW / 2f;
            // The layers step outward, with paper at 0.016, frame lines at 0.018 and the red
            // marker at 0.019, so each sits in front of the one behind it.
            ctx.Mesh(MetalKey).SolidBox(f.Point(b, 0.005f + 0.005f, 1.52f), new Vector3(0.5f, 0.38f, PanelLift), yaw, 1f, true, true);
            ctx.Mesh(PaperKey).SolidBox(f.Point(b, 0.005f + 0.016f, 1.52f), new Vector3(0.46f, 0.34f, 0.002f), yaw, 1f, true, true);
            MeshBuilder frame = ctx.Mesh(GapKey);
            // Each tuple is an along-wall offset, a vertical offset from 1.52, a width and a
            // height.
            var bars = new (float ds, float y, float w, float h)[] {
                (0f, 0.13f, 0.38f, 0.006f), (0f, -0.13f, 0.38f, 0.006f),
                (-0.19f, 0f, 0.006f, 0.26f), (0.19f, 0f, 0.006f, 0.26f),
                (0f, PanelLift, 0.38f, 0.004f),
                (-0.08f, 0.075f, 0.004f, 0.11f), (0.06f, -0.06f, 0.004f, 0.13f), (0.12f, 0.075f, 0.004f, 0.11f)};
            foreach (var (ds, dy, w, h) in bars)
                frame.SolidBox(f.Point(b + ds, 0.005f + 0.018f, 1.52f + dy), new Vector3(w, h, 0.002f), yaw, 1f, true, true);
            ctx.Mesh("off_fire_red").SolidBox(f.Point(b - 0.03f, 0.005f + 0.019f, 1.50f),
                new Vector3(PanelLift, PanelLift, 0.002f), yaw, 1f, true, true);
            return true;
        }

        // Coat rail with four hooks.
        private static bool CoatHooks(TileBuildContext ctx, WallPlan plan)
        {
            WallFace f = WallSpot(ctx, plan, 0.95f, 1.5f, LockerH, out float s);
            if (f == null) return false;
            float yaw = WallPlan.Yaw(f.A);
            // The rail is centred at s + 0.475, the middle of the 0.95 span.
            ctx.Mesh("off_desktop").SolidBox(f.Point(s + 0.475f, 0.012f, 1.68f), new Vector3(0.9f, 0.09f, 0.024f), yaw, 1f, true, true);
            MeshBuilder hk = ctx.Mesh(MetalKey);
            // Hooks sit at 0.15, 0.36, 0.57 and 0.78 along the span. Each hook is two tubes: one
            // runs 0.07 out while dropping 0.02, and the next turns up to a tip 0.03 above the
            // base.
            for (int i = 0; i < 4; i++)
            {
                Vector3 b = f.Point(s + 0.15f + i * 0.21f, 0.024f, 1.68f);
                hk.Tube(b, b + f.N * 0.07f + Vector3.down * 0.02f, 0.008f, 6, true);
                hk.Tube(b + f.N * 0.07f + Vector3.down * 0.02f, b + f.N * 0.075f + Vector3.up * 0.03f, 0.008f, 6, true);
            }
            return true;
        }

        private static bool WallPhone(TileBuildContext ctx, WallPlan plan)
        {
            WallFace f = WallSpot(ctx, plan, 0.24f, 1.0f, 1.65f, out float s);
            if (f == null) return false;
            float yaw = WallPlan.Yaw(f.A), b = s + 0.12f;
            MeshBuilder m = ctx.Mesh("off_beige");
            // The body box is followed by a narrower handset box offset 0.045 to one side and
            // standing further out.
            m.SolidBox(f.Point(b, 0.025f, 1.45f), new Vector3(0.17f, 0.24f, 0.05f), yaw, 1f, true, true);
            m.SolidBox(f.Point(b - 0.045f, 0.07f, 1.45f), new Vector3(0.05f, 0.22f, 0.045f), yaw, 1f, true, true);
            var w = new List<Vector3>();
            Vector3 c = f.Point(b - 0.045f, 0.07f, 1.34f);
            // The cord has 41 points. g reaches 14π, giving 7 loops of radius PanelLift in the
            // plane of the wall and its normal. The cord drifts 0.06 along the wall and sags by up
            // to OutpostWall at its midpoint.
            for (int i = 0; i <= 40; i++)
            {
                float t = i / 40f, g = t * 14f * Mathf.PI;
                float arc = Mathf.Sin(t * Mathf.PI) * OutpostWall;
                w.Add(c + f.A * (PanelLift * Mathf.Cos(g) + 0.06f * t) + f.N * (PanelLift * Mathf.Sin(g)) + Vector3.down * arc);
            }
            ctx.Mesh(GapKey).SweepTube(w, 0.004f, 5, false, false);
            return true;
        }

        // Glazed extinguisher cabinet with the extinguisher standing inside.
        private static bool FireExtinguisher(TileBuildContext ctx, WallPlan plan)
        {
            WallFace f = WallSpot(ctx, plan, 0.54f, 0.9f, 1.78f, out float s);
            if (f == null) return false;
            // b is the cabinet centre along the wall, and h = 1.34 is its centre height.
            float yaw = WallPlan.Yaw(f.A), b = s + SlabD + HalfWallT, h = 1.34f;
            MeshBuilder k = ctx.Mesh("off_cabinet_grey"), pl = ctx.Mesh(PlateKey);
            k.SolidBox(f.Point(b, DecalLift, h), new Vector3(PlatH, 0.78f, 0.01f), yaw, 1f, true, true);
            foreach (float e in new[] { -1f, 1f })
                k.SolidBox(f.Point(b + e * 0.205f, 0.065f, h), new Vector3(0.03f, 0.78f, 0.13f), yaw, 1f, true, true);
            // The top and bottom rails sit at 0.965 and 1.715, which is 1.34 ± 0.375.
            foreach (float a in new[] { 0.965f, 1.715f })
                k.SolidBox(f.Point(b, 0.065f, a), new Vector3(PlatH, 0.03f, 0.13f), yaw, 1f, true, true);
            // vw by vh is the door and mw by mh its glass. Each stile is (0.37 - 0.16) / 2 = 0.105
            // wide, centred 0.08 + 0.0525 = 0.1325 from b. The rails work the same way vertically,
            // 0.105 high and centred 0.3025 from h.
            float vw = 0.37f, vh = 0.71f, mw = 0.16f, mh = 0.50f, r = CurbT;
            foreach (float e in new[] { -1f, 1f })
                k.SolidBox(f.Point(b + e * (mw / 2f + (vw - mw) / 4f), r, h), new Vector3((vw - mw) / 2f, vh, 0.02f), yaw, 1f, true, true);
            foreach (float e in new[] { -1f, 1f })
                k.SolidBox(f.Point(b, r, h + e * (mh / 2f + (vh - mh) / 4f)), new Vector3(mw, (vh - mh) / 2f, 0.02f), yaw, 1f, true, true);
            foreach (float e in new[] { -1f, 1f })
            {
                pl.SolidBox(f.Point(b + e * (mw / 2f + 0.01f), r + 0.011f, h), new Vector3(0.008f, mh + 0.02f, VoidLift), yaw, 1f, true, true);
                pl.SolidBox(f.Point(b, r + 0.011f, h + e * (mh / 2f + 0.01f)), new Vector3(mw + 0.028f, 0.008f, VoidLift), yaw, 1f, true, true);
            }
            // The glass gets no top or bottom faces.
            ctx.Mesh("feat_glass").SolidBox(f.Point(b, r - 0.004f, h), new Vector3(mw, mh, 0.004f), yaw, 1f, false, false);
            // The handle sits 0.045 in from the door's left edge, with two mounts above and below
            // it and a grip standing out along the normal.
            Vector3 q = f.Point(b - vw / 2f + 0.045f, r + 0.012f, h);
            pl.SolidBox(q + Vector3.up * 0.06f, new Vector3(0.018f, 0.018f, 0.03f), yaw, 1f, true, true);
            pl.SolidBox(q - Vector3.up * 0.06f, new Vector3(0.018f, 0.018f, 0.03f), yaw, 1f, true, true);
            pl.SolidBox(q + f.N * 0.02f, new Vector3(0.016f, r, 0.012f), yaw, 1f, true, true);
            Vector3 c = f.Point(b + PanelLift, 0.065f, 1.01f);
            MeshBuilder rm = ctx.Mesh("off_fire_red"), wl = ctx.Mesh(GapKey);
            // The body is a lathed 14-sided profile rising 0.53 from its base at height 1.01. The
            // valve, handle and hose then sit above it.
            rm.Lathe(c, new[] { new Vector2(0.001f, 0f), new Vector2(0.06f, 0f), new Vector2(0.068f, PanelLift), new Vector2(0.068f, PlatH),
                                new Vector2(0.055f, 0.5f), new Vector2(0.025f, 0.52f), new Vector2(0.001f, 0.53f) }, 14, 0f);
            wl.Cylinder(c + Vector3.up * 0.52f, PanelLift, SlabD, 8, true, false, 1f);
            wl.SolidBox(c + Vector3.up * 0.59f, new Vector3(0.1f, 0.018f, 0.025f), yaw, 1f, true, true);
            wl.SweepTube(new List<Vector3> { c + Vector3.up * (0.53f + 0.03f) + f.A * 0.03f,
                c + Vector3.up * (0.53f + 0.03f) + f.A * 0.09f, c + Vector3.up * (0.275f + 0.025f) + f.A * 0.1f }, 0.01f, 6, false, true);
            ctx.SoundClear = true;
            // Only this collider is made while SoundClear is true, and the flag is cleared
            // straight after.
            ctx.Collider(f.Point(b, 0.075f, h), new Vector3(PlatH, 0.78f, 0.15f), yaw, null);
            ctx.SoundClear = false;
            return true;
        }

        // Low heater run along the foot of a wall: casing, pipe and two dark slots.
        private static bool FloorRegister(TileBuildContext ctx, WallPlan plan)
        {
            // The run length is drawn between ClosetW and BeamY0, and stays fixed across all 8
            // tries.
            float reach = ctx.Range(ClosetW, BeamY0);
            for (int tries = 0; tries < 8; tries++)
            {
                WallFace f = PickFace(ctx, plan, reach + 0.8f, true);
                if (f == null) return false;
                if (!FindSpan(ctx, plan, f, reach, 0f, 0.3f, 0.3f, out float s)) continue;
                Vector3 cpt = f.Point(s + reach / 2f, 0.35f, 0f);
                // A 0.5 square of floor centred 0.35 out from the wall must be free.
                if (!ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(cpt.x, cpt.z, 0.5f, 0.5f))) continue;
                plan.ClaimWall(f, s, s + reach, yBot: 0f, 0.3f);
                float yaw = WallPlan.Yaw(f.A), c = s + reach / 2f;
                MeshBuilder plaster = ctx.Mesh(PlateKey), g = ctx.Mesh(GapKey);
                plaster.SolidBox(f.Point(c, 0.0425f, 0.035f + 0.07f), new Vector3(reach, 0.17f, 0.085f), yaw, 1f, false, false);
                plaster.Tube(f.Point(s, 0.04675f, 0.035f + 0.13f), f.Point(s + reach, 0.04675f, 0.035f + 0.13f), 0.042f, 12, false);
                // The two dark slots are set into the casing 0.087 out from the wall and are 0.12
                // shorter than the run.
                foreach (float chan in new[] { 0.035f + 0.135f, 0.035f + 0.110f })
                    g.SolidBox(f.Point(c, 0.087f, chan), new Vector3(reach - 0.12f, 0.008f, 0.004f), yaw, 1f, true, true);
                // End caps at each end are slightly larger than the casing and close it off.
                foreach (float ex in new[] { s + 0.025f, s + reach - 0.025f })
                    plaster.SolidBox(f.Point(ex, 0.0475f, 0.035f + 0.07f), new Vector3(0.05f, 0.21f, 0.105f), yaw, 1f, true, true);
                ctx.SoundClear = true;   // decorative trim inside the tile's sound shell is not a baffle.
                ctx.Collider(f.Point(c, 0.0425f, 0.035f + 0.065f), new Vector3(reach, 0.2f, 0.105f), yaw);
                ctx.SoundClear = false;
                return true;
            }
            return false;
        }

        // Waiting chair or chair row sunk into the floor at a tilt.
        private static bool ChairInFloor(TileBuildContext ctx)
        {
            for (int i = 0; i < 8; i++)
            {
                // The point is kept 1.5 inside the tile edges, and a 1.2 square around it must be
                // free.
                Vector2 p = new Vector2(ctx.Range(-ctx.HalfW + 1.5f, ctx.HalfW - 1.5f), ctx.Range(-ctx.HalfD + 1.5f, ctx.HalfD - 1.5f));
                if (!ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(p.x, p.y, 1.2f, 1.2f))) continue;
                FurniturePiece m = ctx.Chance(0.5f) ? OfficeAdditions.WaitingChair(ctx) : OfficeAdditions.WaitingChairs(ctx);
                // A random yaw, a sink depth between Tread and 0.6, and tilts of up to 18 degrees
                // on two axes are passed to PlaceSunk.
                FurnitureFactory.PlaceSunk(ctx, m, p, ctx.Range(0f, 360f), ctx.Range(Tread, 0.6f), new Vector2(ctx.Range(-18f, 18f), ctx.Range(-18f, 18f)));
                return true;
            }
            return false;
        }

        // Framed sun painting centred at centreY.
        private static bool SunPainting(TileBuildContext ctx, WallPlan plan, float centreY = 1.75f)
        {
            // The picture is 0.85 square. The default centre of 1.75 puts it between 1.325 and
            // 2.175.
            float yB = centreY - 0.85f / 2f, yT = yB + 0.85f;
            for (int i = 0; i < 10; i++)
            {
                WallFace f = PickFace(ctx, plan, 1.65f, false);
                if (f == null) return false;
                // The span adds 0.1 of margin on each side and above and below. The claim on the
                // next step uses the same padded box.
                if (!FindSpan(ctx, plan, f, 0.85f + 0.2f, yB - 0.1f, yT + 0.1f, 0.3f, out float s)) continue;
                float s0 = s + 0.1f, s1 = s0 + 0.85f, cs = (s0 + s1) / 2f;
                plan.ClaimWall(f, s, s1 + 0.1f, yB - 0.1f, yT + 0.1f);
                // Backing plate, with the picture quad just in front of it.
                ctx.Mesh(PlateKey).SolidBox(f.Point(cs, PanelLift, (yB + yT) / 2f), new Vector3(0.85f, 0.85f, 0.04f), WallPlan.Yaw(f.A), 1f, true, false);
                // Whether A runs right or left as seen from the front decides which U edge starts
                // the image, so the picture never appears mirrored.
                float tu = Vector3.Dot(f.A, Vector3.Cross(Vector3.up, -f.N)) > 0f ? 0f : 1f, tv = 1f - tu;
                // The quad sits 0.042 out from the wall, just ahead of the backing plate.
                ctx.Mesh("feat_painting_sun").Quad(f.Point(s0, 0.042f, yB), f.Point(s0, 0.042f, yT),
                    f.Point(s1, 0.042f, yT), f.Point(s1, 0.042f, yB), f.N,
                    new Vector2(tu, 0f), new Vector2(tu, 1f), new Vector2(tv, 1f), new Vector2(tv, 0f));
                return true;
            }
            return false;
        }

        // Raised platform behind a low front wall with a doorway, a lowered ceiling strip
        // along one side and a back wall with three window openings.
        private static void PlatformRoom(TileBuildContext ctx, WallPlan plan)
        {
            // The layout uses fixed coordinates. innerZ keeps the platform 0.1 short of the tile's
            // back edge.
            float hw = ctx.HalfW, hd = ctx.HalfD, h = ctx.H, innerZ = hd - 0.1f;
            float lintelBot = 1.39f;
            MeshBuilder floor = ctx.Mesh(ctx.FloorKey), wall = ctx.Mesh(ctx.WallKey), cap = ctx.Mesh(WoodKey), trim = ctx.Mesh(ctx.Biome.TrimKey);

            BoxRect(-4.5f, 1.5f, PlatX, innerZ, PlatH, floor, wall, cap);     // raised floor.
            BoxRect(-1.6f, 1.05f, 1.6f, 1.5f, HalfWallT, floor, wall, cap);   // step across the doorway.
            BoxRect(PlatX, 3.9f, 4.95f, 6.1f, HalfWallT, floor, wall, cap);   // step at the side opening.

            // Front wall with its doorway.
            float frontZ = 1.4f, xL = -4.6f, xR = 4.6f;
            Seg(new Vector3(xL, 0f, frontZ), new Vector3(-1.6f, 0f, frontZ), lintelBot, lintelBot);
            Seg(new Vector3(1.6f, 0f, frontZ), new Vector3(xR, 0f, frontZ), lintelBot, lintelBot);
            // Short returns at x = ±1.7 run from the front wall back toward z = 0.25.
            Seg(new Vector3(-1.7f, 0f, frontZ), new Vector3(-1.7f, 0f, 0.25f), lintelBot, 0.95f);
            Seg(new Vector3(1.7f, 0f, frontZ), new Vector3(1.7f, 0f, 0.25f), lintelBot, 0.95f);

            // Side walls; the right one leaves an opening between z 3.9 and 6.1.
            Seg(new Vector3(xL, 0f, frontZ), new Vector3(xL, 0f, 5.5f), lintelBot, lintelBot);
            Seg(new Vector3(xL, 0f, 5.5f), new Vector3(xL, 0f, innerZ), 0f, 0f, perimeter: true);
            Seg(new Vector3(xR, 0f, frontZ), new Vector3(xR, 0f, 3.9f), lintelBot, lintelBot);
            Seg(new Vector3(xR, 0f, 6.1f), new Vector3(xR, 0f, innerZ), lintelBot, lintelBot);
            Seg(new Vector3(xR, 0f, 3.8f), new Vector3(5.75f, 0f, 3.8f), lintelBot, 0.95f);
            Seg(new Vector3(xR, 0f, 6.2f), new Vector3(5.75f, 0f, 6.2f), lintelBot, 0.95f);
            // The grid is blocked from x -4.9 to 6 and z 0 to hd, which covers the platform and
            // the side step.
            ctx.Grid.Mark(Rect.MinMaxRect(-4.9f, 0f, 6f, hd), Cell.Blocked);

            // Two posts at x = ±2.2 run from the platform top to the ceiling. Their colliders are
            // made while SoundClear is on.
            foreach (float x in new[] { -2.2f, 2.2f })
            {
                Vector3 pos = new Vector3(x, (PlatH + h) / 2f, 4.6f), size = new Vector3(0.18f, h - PlatH, 0.18f);
                trim.SolidBox(pos, size, 0f, 1f, false, false);
                ctx.SoundClear = true;
                ctx.Collider(pos, size, 0f);
                ctx.SoundClear = false;
            }
            Geo.CeilingFan(ctx, 0f, 5.4f, h, 1f);

            // Lowered ceiling strip along the left side, lit by three fixtures.
            float vx = -5.6f, ceilY = h - 0.7f;
            ctx.Mesh(ctx.CeilingKey).FlatRect(-hw, -hd, vx, hd, ceilY, false, BrickUv);
            Geo.Panel(wall, new Vector3(vx, 0f, -hd), new Vector3(vx, 0f, hd), ceilY, h, ceilY, h, Vector3.right, 4f, 0f);
            // The collider fills the space between ceilY and h. For hw = 10 it is 10 - 5.6 = 4.4
            // wide, centred at (-5.6 - 10) / 2 = -7.8.
            ctx.Collider(new Vector3((vx - hw) / 2f, (ceilY + h) / 2f, 0f), new Vector3(hw + vx, h - ceilY, 2f * hd), 0f);
            // The no-panel zone reaches Tread past the drop edge.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw, -hd, vx + Tread, hd));
            foreach (float z in new[] { -5.5f, 0f, 5.5f })
                TileFactory.StairFixture(ctx, (vx - hw) / 2f, z, ceilY, false, false);

            // Back wall with three window openings.
            float fz0 = -hd + 0.1f, fz1 = fz0 + CurbH;
            float lx0 = 2.2f, lx3 = 8.6f, ly0 = 0.9f, ly1 = 2.7f;
            float[] lrs = { 3.5f, 5.4f, 7.3f };
            // The first two calls fill below ly0 and above ly1. Between those heights the loop
            // builds the piers 2.2–3.05, 3.95–4.95 and 5.85–6.85, and the call after it adds
            // 7.75–8.6, leaving three 0.9-wide windows centred on lrs.
            WindowWall(ctx, wall, lx0, lx3, 0f, ly0, fz0, fz1);
            WindowWall(ctx, wall, lx0, lx3, ly1, h, fz0, fz1);
            float px0 = lx0;
            foreach (float rx in lrs) { WindowWall(ctx, wall, px0, rx - 0.45f, ly0, ly1, fz0, fz1); px0 = rx + 0.45f; }
            WindowWall(ctx, wall, px0, lx3, ly0, ly1, fz0, fz1);
            trim.SolidBox(new Vector3((lx0 + lx3) / 2f, 0.0675f, fz1 + 0.01f),
                new Vector3(lx3 - lx0, 0.135f, 0.02f), 0f, 1f, true, false);
            // The grid is blocked 0.1 beyond both window-wall ends and CurbH in front of the wall.
            ctx.Grid.Mark(Rect.MinMaxRect(lx0 - 0.1f, -hd, lx3 + 0.1f, fz1 + CurbH), Cell.Blocked);

            // This finds the perimeter face whose normal points mostly along +z.
            WallFace p = plan.Faces.Find(f => f.Perimeter && f.N.z > 0.9f);
            if (p != null)
            {
                // The window wall's ends are mapped to along-face positions. Min and max are taken
                // because the face's direction may reverse them, and the span is then widened by
                // 0.2 and claimed to full height.
                float lo = Mathf.Min(p.Lateral(new Vector3(lx0, 0f, fz0)), p.Lateral(new Vector3(lx3, 0f, fz0)));
                float hi = Mathf.Max(p.Lateral(new Vector3(lx0, 0f, fz0)), p.Lateral(new Vector3(lx3, 0f, fz0)));
                plan.ClaimWall(p, lo - 0.2f, hi + 0.2f, yBot: 0f, yTop: h);
            }
        }
    }
}
