/*
 * Builds home-style wall and ceiling details for one tile: furred walls with arched built-ins,
 * recessed bays, niches and recesses, soffit beams, tray ceilings, rows of wall mouldings with
 * sconces, bifold closets and shuttered windows. Each builder returns false when it finds no room,
 * usually before any geometry is made, so the caller can try something else. Wall features pick a
 * face and span, cut openings through BuildFurred, then add trim into meshes fetched by key from
 * the context. Wall ranges and floor cells they use are claimed on the WallPlan and grid so later
 * features avoid them. Each success is logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>One face quad between along-wall s coordinates s0..s1 and heights
        /// y0..y1, with its own UV rectangle u0..u1, v0..v1.</summary>
        private static void PartQuad(MeshBuilder mb, WallFace f, float s0, float s1, float y0,
            float y1, float d, float u0, float u1, float v0, float v1)
        {
            // Corners run bottom-left, top-left, top-right, bottom-right in face coordinates, and
            // the UVs follow the same order, so u runs along the wall and v up it; the closet
            // leaves use this to map the lower louvres to v 0.03..0.5 and the upper ones to
            // 0.5..0.97 of one texture.
            mb.Quad(f.Point(s0, d, y0), f.Point(s0, d, y1), f.Point(s1, d, y1), f.Point(s1, d, y0),
                f.N, new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1),
                new Vector2(u1, v0));
        }
        /// <summary>A built-in under an arch: the wall furs out round an arched opening over a
        /// cabinet, with a shelved niche and a cabinet to each side, a can light in the arch
        /// and mouldings beside the niches.</summary>
        private static bool BuiltIn(TileBuildContext ctx, WallPlan plan, WallFace face = null,
            float a = 0f, float b = 0f)
        {
            // A face passed in by the caller is used with the given a..b; otherwise PickSpan
            // chooses one. The 0.55 here is the same furring depth later passed to BuildFurred and
            // Shifted.
            if (face == null && !PickSpan(ctx, plan, 0.55f, Ridge, 12f, out face, out a, out b))
                return false;
            float len = b - a, mid = (a + b) / 2f, sc = ctx.H;
            // The arch is 3 m wide on spans of 8 m or more and 2.5 m otherwise; only the 3 m case
            // passes the pw >= 2.9 test below, which gives the central cabinet four doors instead
            // of three.
            float pw = len >= 8f ? 3f : 2.5f;
            // The opening top is capped both below the ceiling and by FireRoomOpeningTop; the can
            // light below hangs from this same height.
            float opW = Mathf.Min(sc - SkylightWell, FireRoomOpeningTop); // top of the opening
            float sl = 0.78f;                                   // shelf pitch
            // The side niches start at 1.05 m and are three shelf pitches tall, so they end at
            // 1.05 + 2.34 = 3.39 m.
            float py0 = 1.05f, py1 = 1.05f + 3f * sl;           // the side niches
            float px0 = mid - pw / 2f, px1 = mid + pw / 2f;
            // The arch runs from the floor and cuts the full 0.55 furring depth, back to the
            // original wall plane.
            var cuts = new List<Cut> { new Cut { S0 = px0, S1 = px1, Y0 = 0f, Y1 = opW,
                Depth = 0.55f, Arch = true } }; // the arched opening
            // Each side niche is 0.9 m wide and is separated from the arch by a BeamT-wide pier;
            // the cuts are BeamT deep and their backs take the trim material.
            var sides = new[] { (px0 - BeamT - 0.9f, px0 - BeamT),
                (px1 + BeamT, px1 + BeamT + 0.9f) };
            foreach (var (x0, x1) in sides)
                cuts.Add(new Cut { S0 = x0, S1 = x1, Y0 = py0, Y1 = py1, Depth = BeamT,
                    BackKey = ctx.Biome.TrimKey });
            BuildFurred(ctx, plan, face, a, b, 0.55f, cuts); // the arch and the two side niches
            // The front plane of the furring, 0.55 out from the original wall, which carries the
            // lower cabinets and the mouldings.
            var outer = Shifted(face, 0.55f);
            var mb = ctx.Mesh(ctx.Biome.TrimKey);
            float yaw = WallPlan.Yaw(face.A);
            // The cabinet body under the arch and its top.
            var cb = face.Point(mid, 0.29f, 0.475f);
            // A 0.95 m tall, 0.58 m deep body, centred at depth 0.29 and height 0.475, so it
            // stands on the floor against the back of the arch.
            var cs = new Vector3(pw - PanelLift, 0.95f, 0.58f);
            mb.SolidBox(cb, cs, yaw, 1f, false, false);
            ctx.Collider(cb, cs, yaw);
            // The top spans heights 0.95..0.99 and is 0.61 deep, centred at 0.305, so it overhangs
            // the body's front by 3 cm.
            mb.SolidBox(face.Point(mid, 0.305f, 0.97f),
                new Vector3(pw - 0.01f, 0.04f, 0.61f), yaw, 1f, true, true);
            // Doors sit on the body's front plane at 0.58, inset 1 cm at each end, from 0.1 m up
            // to the top.
            CabinetFront(ctx, Shifted(face, 0.58f), px0 + 0.01f, px1 - 0.01f, 0.1f,
                0.95f, pw >= 2.9f ? 4 : 3);
            ctx.AddScrapPoint(face.Point(mid, 0.275f, 1f), ScrapKind.Tabletop, true);
            // A can light under the top of the arch, with its light anchor just below.
            var can = face.Point(mid, 0.275f, opW - 0.01f);
            // The can is a 0.06 m disc just under the opening top, and the trim ring covers radii
            // 0.06..0.09 around it.
            ctx.Mesh("home_can").Disc(can.x, can.z, opW - 0.012f, 0.06f, 16, true);
            mb.Ring(can.x, can.z, opW - 0.009f, 0.06f, 0.09f, 16, true);
            ctx.Child($"LightAnchor_S_builtin_niche", can + Vector3.down * PanelLift, null);
            foreach (var (x0, x1) in sides)
            {
                // One scrap point per shelf level: py0 is the bottom shelf and py0 + sl and py0 +
                // 2·sl are the two slats, each lifted 3 cm onto the board.
                for (int sIx = 0; sIx < 3; sIx++)
                    ctx.AddScrapPoint(face.Point((x0 + x1) / 2f,
                        0.34f, py0 + sIx * sl + 0.03f), ScrapKind.Small, true);
                // shelves across the side niche
                for (int slat = 1; slat < 3; slat++)
                    mb.SolidBox(face.Point((x0 + x1) / 2f, 0.35f,
                        py0 + slat * sl), new Vector3(x1 - x0 - 0.006f, 0.03f, Tread), yaw, 1f,
                        true, true);
                // The bottom shelf is 4 cm wider than the niche and 0.46 deep, so it laps into the
                // piers and projects past the furring face.
                mb.SolidBox(face.Point((x0 + x1) / 2f, 0.34f,
                    py0 - 0.006f), new Vector3(x1 - x0 + 0.04f, 0.03f, 0.46f), yaw, 1f,
                    true, true); // the bottom shelf
                // a cabinet below each niche
                WallPlan.Piece(mb, outer, x0, x1, 0.135f, py0 - 0.03f,
                    -0.004f, 0.01f);
                // Doors run from 0.135 m up to 3 cm under the niche bottom, that is to 1.02 m.
                CabinetFront(ctx, Shifted(face, 0.56f), x0, x1, 0.135f, py0 - 0.03f,
                    1);
            }
            // The moulding width comes from the free wall left of the left niche minus 0.9 m;
            // because the arch is centred on the span, the wall right of the right niche is the
            // same length.
            float cw = Mathf.Min(SwitchScale, sides[0].Item1 - a - 0.9f);
            // On short spans the mouldings are dropped rather than squeezed.
            if (cw >= SkylightWell)
            {
                Moulding(ctx, outer, sides[0].Item1 - BeamT - cw, sides[0].Item1 - BeamT, 0.95f,
                    py1 + CurbH, 0f, 1f);
                Moulding(ctx, outer, sides[1].Item2 + BeamT, sides[1].Item2 + BeamT + cw, 0.95f,
                    py1 + CurbH, 0f, 1f);
            }
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: arched built-in, {len:0.0} m of wall.");
            return true;
        }

        /// <summary>Two or three recessed bays in a furred wall, optionally arched, some with
        /// mouldings inside.</summary>
        private static bool Bays(TileBuildContext ctx, WallPlan plan, WallFace face, float a,
            float b, bool arch)
        {
            // Same pattern as BuiltIn, but the furring is BeamT deep.
            if (face == null && !PickSpan(ctx, plan, BeamT, 5f, 13f, out face, out a, out b))
                return false;
            float len = b - a, sc = ctx.H;
            // Three bays when the span reaches FireRoomOpeningW, otherwise two.
            int bays = len >= FireRoomOpeningW ? 3 : 2;
            // Bay width is capped by TbDepth and by each bay's share of the span less 1.1 m, which
            // leaves at least that much wall between bays and at the ends; a 9 m span with 3 bays
            // caps it at 3 − 1.1 = 1.9 m.
            float gap = Mathf.Min(TbDepth, len / bays - 1.1f), top = Mathf.Min(sc - 0.9f, FrontDoorTop);
            // Too narrow a bay gives up before anything is built.
            if (gap < SwitchScale)
                return false;
            bool moulded = ctx.Chance(0.5f);
            var cuts = new List<Cut>();
            for (int i = 0; i < bays; i++)
            {
                // Bays sit at the centres of equal shares: a 6 m span with two bays puts them at a
                // + 1.5 and a + 4.5.
                float c = a + (i + 0.5f) * len / bays;
                // The cut depth equals the furring depth, so each bay's back is the original wall
                // face, which is where the mouldings below are placed.
                cuts.Add(new Cut { S0 = c - gap / 2f, S1 = c + gap / 2f, Y0 = 0f, Y1 = top,
                    Depth = BeamT, Arch = arch });
            }
            BuildFurred(ctx, plan, face, a, b, BeamT, cuts);
            // Mouldings are inset TbSlab from the bay sides; their top is lowered by OutpostWall,
            // and on arched bays first by half the bay width as well.
            if (moulded)
                foreach (var c in cuts)
                    Moulding(ctx, face, c.S0 + TbSlab, c.S1 - TbSlab, 0.75f,
                        (arch ? c.Y1 - gap / 2f : c.Y1) - OutpostWall, 0f, 1f);
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {bays} recessed bays" +
                $"{(arch ? " (arched)" : "")}{(moulded ? " with mouldings" : "")}.");
            return true;
        }
        /// <summary>One or two wall niches with a ledge, cut into a furred wall, each framed
        /// and given a sill.</summary>
        private static bool Niches(TileBuildContext ctx, WallPlan plan)
        {
            // Same pattern as the other furred features, with DivingRimH as the furring depth.
            if (!PickSpan(ctx, plan, DivingRimH, 3.4f, 9f, out var face, out float a, out float b))
                return false;
            float len = b - a, sc = ctx.H;
            // Because && short-circuits, the coin is only tossed on spans of 7 m or more.
            int niches = len >= 7f && ctx.Chance(0.5f) ? 2 : 1;
            // Each call draws a niche width of 1.4..1.7 m and a ledge height of 0.75..0.95 m,
            // shared by every niche it makes.
            float nw = ctx.Range(1.4f, 1.7f), bot = ctx.Range(0.75f, 0.95f);
            // The niche top stays at least 0.8 m under the ceiling and at most 2.1 m above the
            // ledge.
            float ytop = Mathf.Min(sc - 0.8f, bot + 2.1f);             // headroom above the ledge
            var cuts = new List<Cut>();
            for (int i = 0; i < niches; i++)
            {
                float c = a + (i + 0.5f) * len / niches;
                // Niches start at the ledge rather than the floor and are cut Tread deep, so the
                // niche back lies at DivingRimH − Tread from the original face, the depth the sill
                // uses below.
                cuts.Add(new Cut { S0 = c - nw / 2f, S1 = c + nw / 2f, Y0 = bot, Y1 = ytop,
                    Depth = Tread });
            }
            BuildFurred(ctx, plan, face, a, b, DivingRimH, cuts);
            var outer = Shifted(face, DivingRimH);
            var mb = ctx.Mesh(ctx.Biome.TrimKey);
            foreach (var c in cuts)
            {
                // The frame is drawn on the furring front, 6 cm beyond each side and the top, and
                // PanelLift below the ledge.
                FaceOutline(mb, outer, c.S0 - 0.06f, c.S1 + 0.06f, bot - PanelLift,
                    ytop + 0.06f, 0.06f, 0.015f);
                // a sill under each mouth
                WallPlan.Piece(mb, face, c.S0 - 0.03f, c.S1 + 0.03f, bot - 0.03f, bot + 0.006f,
                    DivingRimH - Tread, 0.5f);
                // One small scrap point on each ledge, 3 cm above its height.
                ctx.AddScrapPoint(face.Point((c.S0 + c.S1) / 2f, 0.25f, bot + 0.03f), ScrapKind.Small, true);
            }
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {niches} wall niche(s).");
            return true;
        }
        /// <summary>A wide shallow recess in a furred wall, with a sill and a row of mouldings
        /// inside.</summary>
        private static bool RecessFrames(TileBuildContext ctx, WallPlan plan)
        {
            // Here the face comes back in a and the span in pa..pb; 0.32 is the furring depth.
            if (!PickSpan(ctx, plan, 0.32f, 4.6f, 9f, out var a, out float pa, out float pb))
                return false;
            // The recess leaves at least 0.8 m of furring at each end and is at most 6.5 m wide.
            float w = Mathf.Min(pb - pa - 1.6f, 6.5f), mid = (pa + pb) / 2f;
            float fy0 = 0.9f, fy1 = Mathf.Min(ctx.H - 0.8f, PrivateSideX);
            // A 0.27 cut into 0.32 of furring leaves its back 0.05 out from the original face, the
            // depth the sill and mouldings use.
            var cut = new Cut { S0 = mid - w / 2f, S1 = mid + w / 2f, Y0 = fy0, Y1 = fy1, Depth = 0.27f };
            BuildFurred(ctx, plan, a, pa, pb, 0.32f, new List<Cut> { cut });
            // a sill across the recess's bottom, and a row of mouldings inside it
            WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), a, cut.S0 - PanelLift, cut.S1 + PanelLift,
                fy0 - 0.03f, fy0 + DecalLift, 0.32f - 0.27f, 0.37f);
            // Three mouldings when the recess is at least 5 m wide, otherwise two.
            int layers = w >= 5f ? 3 : 2;
            float fl = w / layers;
            for (int i = 0; i < layers; i++)
            {
                // Each moulding fills 68% of its slot, the middle of three only 62%; with w = 6 m
                // each slot is 2 m, giving 1.36 m outer and 1.24 m middle mouldings.
                float ww = fl * (i == 1 && layers == 3 ? 0.62f : 0.68f);
                float fc = cut.S0 + (i + 0.5f) * fl;
                // Mouldings are inset WallBand from the recess bottom and top.
                Moulding(ctx, a, fc - ww / 2f, fc + ww / 2f, fy0 + WallBand, fy1 - WallBand,
                    0.32f - 0.27f, 1f);
            }
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: recessed wall with {layers} mouldings.");
            return true;
        }
        /// <summary>Soffit beams dropped from the ceiling over rows of pillars.</summary>
        private static bool Beams(TileBuildContext ctx)
        {
            var ts = ctx.Spec;
            // Beams stop 0.1 m short of the tile edges.
            float hx = ctx.HalfW - 0.1f;
            float hz = ctx.HalfD - 0.1f;
            // The beams to drop: every row of pillars gets one down its middle; rooms without
            // pillars get a single beam near the middle instead, carried by one square pillar.
            var lines = new List<(bool dir, float pos)>();
            // For each pillar, run counts pillars sharing its y (within 5 cm) and arm those
            // sharing its x. A shared y gives a beam along x at that y; otherwise a shared x gives
            // a beam along z at that x. A pillar sharing neither adds nothing, and each line is
            // only added once.
            foreach (var q in ts.Blocks)
            {
                int run = ts.Blocks.FindAll(b => Mathf.Abs(b.y - q.y) < 0.05f).Count;
                int arm = ts.Blocks.FindAll(b => Mathf.Abs(b.x - q.x) < 0.05f).Count;
                if (run >= 2 && !lines.Exists(l => l.dir && Mathf.Abs(l.pos - q.y) < 0.05f))
                    lines.Add((true, q.y));
                else if (run < 2 && arm >= 2
                    && !lines.Exists(l => !l.dir && Mathf.Abs(l.pos - q.x) < 0.05f))
                    lines.Add((false, q.x));
            }
            bool single = lines.Count == 0;
            if (single)
            {
                // When the tile is no wider than deep the beam runs along x and its z position is
                // drawn within OutpostWall times the half depth of the centre; otherwise it runs
                // along z with an x position drawn the same way across the width.
                bool longAxis = ts.W <= ts.D;
                float half = longAxis ? hz : hx;
                lines.Add((longAxis, ctx.Range(-half * OutpostWall, half * OutpostWall)));
            }
            int made = 0;
            foreach (var (dir, pos) in lines)
            {
                // Only interior walls with Height of zero or less are tested: if their extent
                // across the beam reaches within 0.55 m of its line, the beam is skipped. A beam
                // at pos 2 is blocked by any such wall touching 1.45..2.55.
                bool clear = true;
                foreach (var iw in ts.InteriorWalls)
                    if (iw.Height <= 0f)
                    {
                        float lo = dir ? Mathf.Min(iw.A.y, iw.B.y) : Mathf.Min(iw.A.x, iw.B.x);
                        float hi = dir ? Mathf.Max(iw.A.y, iw.B.y) : Mathf.Max(iw.A.x, iw.B.x);
                        if (hi > pos - 0.55f && lo < pos + 0.55f)
                            clear = false;
                    }
                if (!clear)
                    continue;
                // A 0.55 m wide band centred on the line, spanning the tile along the beam's
                // direction.
                var band = dir ? Rect.MinMaxRect(-hx, pos - 0.275f, hx, pos + 0.275f)
                    : Rect.MinMaxRect(pos - 0.275f, -hz, pos + 0.275f, hz);
                if (single)
                {
                    // a pillar has to stand under the lone beam: try up to 8 spots along it,
                    // and give up when none of them can be claimed.
                    float lineHalf = dir ? hx : hz, span = 2f * lineHalf, ctr = -lineHalf;
                    bool placed = false;
                    for (int attempt = 0; attempt < 8 && !placed; attempt++)
                    {
                        // The pillar spot is drawn as a fraction TbSlab..SkylightWell along the
                        // line, measured from its start at −lineHalf; c and s are its x and z.
                        float p = ctr + span * ctx.Range(TbSlab, SkylightWell), c = dir ? p : pos,
                            s = dir ? pos : p;
                        // A spot whose 0.9 m square cannot be claimed costs one of the eight
                        // tries.
                        if (!ctx.TryClaim(c, s, 0.9f, 0.9f))
                            continue;
                        // The pillar rises to the beam's underside.
                        float cy = ctx.H - BeamT;
                        WallBox(ctx, ctx.Mesh(ctx.WallKey), XFace(c - WallBand,
                            s - WallBand), 0f, 0.5f, 0f, cy, 0f, 0.5f, true); // the pillar
                        // SoundClear is raised just for this collider and lowered straight after,
                        // so later colliders do not carry it.
                        ctx.SoundClear = true;
                        ctx.Collider(new Vector3(c, cy / 2f, s),
                            new Vector3(0.5f, cy, 0.5f), 0f, null);
                        ctx.SoundClear = false;
                        // A 0.54 m square base, 0.135 m tall, centred at half its height so it
                        // sits on the floor.
                        ctx.Mesh(ctx.Biome.TrimKey).SolidBox(
                            new Vector3(c, 0.0675f, s),
                            new Vector3(0.54f, 0.135f, 0.54f),
                            0f, 1f, true, false); // its base
                        placed = true;
                    }
                    // In the single case there is only this one line, so failing to seat its
                    // pillar means no beam is made at all.
                    if (!placed)
                        return false;
                }
                // The beam box fills the band from BeamT below the ceiling up to the ceiling.
                WallBox(ctx, ctx.Mesh(ctx.WallKey), XFace(band.xMin, band.yMin), 0f, band.width,
                    ctx.H - BeamT, ctx.H, 0f, band.height, true);
                // Panels are kept off a margin of TbSlab round the beam, and its underside is
                // recorded as a soffit at H − BeamT.
                ctx.NoPanelZones.Add(Grow(band, TbSlab));
                ctx.Soffits.Add((band, ctx.H - BeamT));
                made++;
            }
            if (made > 0)
                Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {made} soffit beam(s)" +
                    $"{(single ? " on a square pillar" : " over the posts")}.");
            return made > 0;
        }
        /// <summary>A tray ceiling: a lowered band round the walls with can lights in it, and
        /// sometimes a fan in the middle.</summary>
        private static bool Tray(TileBuildContext ctx, float fanChance)
        {
            float sc = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD;
            // Band width is the room's smaller side times CurbT, clamped to SwitchScale..2 m.
            float t = Mathf.Clamp(Mathf.Min(ctx.Spec.W, ctx.Spec.D) * CurbT, SwitchScale, 2f);
            // The drop is 0.5 m on ceilings over 5.5 m and 0.34 m otherwise.
            float dy = sc > 5.5f ? 0.5f : 0.34f, lowY = sc - dy;
            // Half-size of the raised middle; under 2 m either way the tray is abandoned before
            // any mesh is made.
            float x2 = hw - t, z2 = hd - t;
            if (x2 < 2f || z2 < 2f)
                return false;
            var ceil = ctx.Mesh(ctx.CeilingKey);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // Four non-overlapping strips tile the band: full-width strips front and back, and
            // side strips only between −z2 and z2.
            ceil.FlatRect(-hw, -hd, hw, -z2, lowY, false, 1.2f);                 // the lowered band
            ceil.FlatRect(-hw, z2, hw, hd, lowY, false, 1.2f);
            ceil.FlatRect(-hw, -z2, -x2, z2, lowY, false, 1.2f);
            ceil.FlatRect(x2, -z2, hw, z2, lowY, false, 1.2f);
            // Each strip's underside is recorded as a soffit at the lowered height.
            ctx.Soffits.Add((Rect.MinMaxRect(-hw, -hd, hw, -z2), lowY)); // the drop's underside, lit
            ctx.Soffits.Add((Rect.MinMaxRect(-hw, z2, hw, hd), lowY));

            ctx.Soffits.Add((Rect.MinMaxRect(-hw, -z2, -x2, z2), lowY));
            ctx.Soffits.Add((Rect.MinMaxRect(x2, -z2, hw, z2), lowY));
            // Vertical faces from lowY up to the ceiling round the raised middle, each normal
            // pointing into the middle; UVs are in metres, u along the edge and v over the drop
            // height.
            ceil.Quad(new Vector3(-x2, lowY, -z2), new Vector3(-x2, sc, -z2), new Vector3(x2, sc, -z2),
                new Vector3(x2, lowY, -z2), Vector3.forward, Vector2.zero, new Vector2(0f, dy),
                new Vector2(2f * x2, dy), new Vector2(2f * x2, 0f)); // drop walls, unlit
            ceil.Quad(new Vector3(-x2, lowY, z2), new Vector3(-x2, sc, z2), new Vector3(x2, sc, z2),
                new Vector3(x2, lowY, z2), Vector3.back, Vector2.zero, new Vector2(0f, dy),
                new Vector2(2f * x2, dy), new Vector2(2f * x2, 0f));
            ceil.Quad(new Vector3(-x2, lowY, -z2), new Vector3(-x2, sc, -z2), new Vector3(-x2, sc, z2),
                new Vector3(-x2, lowY, z2), Vector3.right, Vector2.zero, new Vector2(0f, dy),
                new Vector2(2f * z2, dy), new Vector2(2f * z2, 0f));
            ceil.Quad(new Vector3(x2, lowY, -z2), new Vector3(x2, sc, -z2), new Vector3(x2, sc, z2),
                new Vector3(x2, lowY, z2), Vector3.left, Vector2.zero, new Vector2(0f, dy),
                new Vector2(2f * z2, dy), new Vector2(2f * z2, 0f));
            // A capping line along the top of each drop wall.
            trim.SolidBox(new Vector3(0f, sc - 0.03f, -z2 + 0.03f), new Vector3(2 * x2, 0.06f, 0.06f),
                0f, 1f, false, true);
            trim.SolidBox(new Vector3(0f, sc - 0.03f, z2 - 0.03f), new Vector3(2 * x2, 0.06f, 0.06f),
                0f, 1f, false, true);
            // The caps along z are 0.12 m shorter so they butt against the two caps along x at the
            // corners instead of overlapping them.
            trim.SolidBox(new Vector3(-x2 + 0.03f, sc - 0.03f, 0f), new Vector3(0.06f, 0.06f, 2 * z2 - 0.12f),
                0f, 1f, false, true);
            trim.SolidBox(new Vector3(x2 - 0.03f, sc - 0.03f, 0f), new Vector3(0.06f, 0.06f, 2 * z2 - 0.12f),
                0f, 1f, false, true);
            // Can lights in the lowered band, which is kept clear of panels; spots next to a
            // pillar are skipped, and every other live can gets a light anchor.
            var washZ = new[] { Rect.MinMaxRect(-hw, -hd, hw, -z2 + OutpostWall),
                Rect.MinMaxRect(-hw, z2 - OutpostWall, hw, hd), Rect.MinMaxRect(-hw, -hd, -x2 + OutpostWall, hd),
                Rect.MinMaxRect(x2 - OutpostWall, -hd, hw, hd) };
            foreach (var wz in washZ)
                ctx.NoPanelZones.Add(wz);
            var gw = new List<Vector2>();
                // Cans sit a fraction fDy of the way into the band: its middle, or deeper on
                // great-room tiles. fdz is the x offset and fdx the z offset of the can lines.
                float fDy = ctx.Spec.Tags.Contains("greatroom") ? 0.72f : 0.5f;
                float fdz = hw - t * fDy, fdx = hd - t * fDy;
                // The front and back rows get fnx cans at cell centres, at least one; the side
                // rows get fny cans at interior points only, with their ends at ±fdx left out.
                // With fny = 2 the side cans sit at −fdx/3 and +fdx/3.
                int fnx = Mathf.Max(1, Mathf.RoundToInt(2f * fdz / FrontDoorTop));
                int fny = Mathf.Max(0, Mathf.RoundToInt(2f * fdx / FrontDoorTop) - 1);
                foreach (float side in new[] { -1f, 1f })
                    for (int i = 0; i < fnx; i++)
                        gw.Add(new Vector2(-fdz + (i + 0.5f) * 2f * fdz / fnx, side * fdx));
                foreach (float side in new[] { -1f, 1f })
                    for (int j = 0; j < fny; j++)
                        gw.Add(new Vector2(side * fdz, -fdx + (j + 1f) * 2f * fdx / (fny + 1)));
            int lampN = 0, n = 0;
            foreach (var g in gw)
            {
                // A can within 0.8 m of a pillar on both axes is skipped entirely.
                if (ctx.Spec.Blocks.Exists(b =>
                    Mathf.Abs(b.x - g.x) < 0.8f && Mathf.Abs(b.y - g.y) < 0.8f))
                    continue; // no can right next to a pillar
                // A dead can uses its own mesh key and never gets a light anchor.
                bool dead = ctx.Chance(TbSlab);
                ctx.Mesh(dead ? "home_can_dead" : "home_can").Disc(g.x, g.y, lowY - 0.012f,
                    0.21f, 20, true);
                trim.Ring(g.x, g.y, lowY - 0.008f, 0.21f, 0.28f, 20, true);
                // n counts only live cans, so the 1st, 3rd, 5th… live can gets an anchor; lampN
                // numbers the anchors from 0.
                if (!dead && n++ % 2 == 0)
                {
                    ctx.Child($"LightAnchor_S_tray{lampN}",
                        new Vector3(g.x, lowY - 0.03f, g.y), null);
                    lampN++;
                }
            }
            // The fan chance is always drawn; the fan is only added when no pillar stands within
            // sqrt(TbDepth) of the room centre.
            bool fan = ctx.Chance(fanChance) && !ctx.Spec.Blocks.Exists(
                b => b.x * b.x + b.y * b.y < TbDepth);
            if (fan)
            {
                Geo.HomeFan(ctx, 0f, 0f, sc, ctx.RangeInt(0, 3), FanRod(ctx, OutpostWall));
                // A 2.2 m square under the fan is kept free of panels.
                ctx.NoPanelZones.Add(Rect.MinMaxRect(-1.1f, -1.1f, 1.1f, 1.1f)); // the fan's sweep
            }
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: tray ceiling ({t:0.0} m band, {lampN} band light(s))"
                + $"{(fan ? " with a fan" : "")}.");
            return true;
        }
        /// <summary>A row of wall mouldings on the first long perimeter wall with room for two or
        /// more, with cone-light sconces on some of them.</summary>
        private static bool FrameRow(TileBuildContext ctx, WallPlan plan, int sconces,
            WallFace only = null)
        {
            // Mouldings run from 0.95 m up to 1 m under the ceiling, capped at PrivateSideX.
            float y0 = 0.95f, y1 = Mathf.Min(ctx.H - 1f, PrivateSideX);
            // Candidates are perimeter faces of at least 5 m, or only the face the caller gave.
            var faces = only == null ? plan.Faces.FindAll(f => f.Perimeter && f.Len >= 5f)
                : new List<WallFace> { only };
            // Longest faces come first; with more than two candidates, half the time the two
            // longest swap so the second-longest is tried first.
            faces.Sort((p, q) => q.Len.CompareTo(p.Len));
            if (only == null && faces.Count > 2 && ctx.Chance(0.5f))
                (faces[0], faces[1]) = (faces[1], faces[0]);
            // The first face that yields two or more clear spots gets the row and the method
            // returns, so at most one face is decorated.
            foreach (var f in faces)
            {
                // The face is split into 2..6 slots of length g; each moulding is at most 1.5 m
                // and leaves at least 0.9 m of its slot free.
                int spans = Mathf.Clamp(Mathf.FloorToInt(f.Len / BeamY0), 2, 6);
                float g = f.Len / spans, inner = Mathf.Min(1.5f, g - 0.9f);
                var cs = new List<float>();
                for (int i = 0; i < spans; i++)
                {
                    float x = (i + 0.5f) * g;
                    // Each spot is tested with 0.1 m of padding round the moulding; blocked spots
                    // are dropped, not moved.
                    if (plan.WallFree(f, x - inner / 2f - 0.1f, x + inner / 2f + 0.1f,
                        y0 - 0.1f, y1 + 0.1f, WallBand, 0.12f))
                        cs.Add(x);
                }
                if (cs.Count < 2)
                    continue;
                int sc = 0;
                for (int i = 0; i < cs.Count; i++)
                {
                    float c = cs[i];
                    plan.ClaimWall(f, c - inner / 2f - 0.1f, c + inner / 2f + 0.1f,
                        y0 - 0.1f, y1 + 0.1f);
                    Moulding(ctx, f, c - inner / 2f, c + inner / 2f, y0, y1, 0f, 1f);
                    // With only two mouldings each can take a sconce; otherwise only the 2nd, 4th…
                    // do, until the sconces limit is reached. Each sconce sits 62% of the way up
                    // its moulding.
                    if (sc < sconces && (cs.Count <= 2 || i % 2 == 1))
                    {
                        HomeSconce(ctx, f.Point(c, 0f, y0 + 0.62f * (y1 - y0)), f.N,
                            ctx.Root.name.GetHashCode().ToString("x") + sc,
                            !ctx.Chance(CurbH));
                        sc++;
                    }
                }
                Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {cs.Count} wall mouldings, {sc} cone light(s).");
                return true;
            }
            return false;
        }
        /// <summary>A full-height bifold closet: four louvred leaves with a rail, a dark gap
        /// behind them, a casing and two knobs.</summary>
        private static bool BifoldCloset(TileBuildContext ctx, WallPlan plan, WallFace only = null,
                float at = -1f)
        {
            // The opening width is drawn once and reused across all ten tries.
            float opening = ctx.Range(2.4f, NookWallZ);
            for (int i = 0; i < 10; i++)
            {
                // A fixed face is retried as is; PickFace returning null ends the search at once.
                var face = only ?? PickFace(ctx, plan, opening + 1.2f, false);
                if (face == null) return false;
                float a;
                // A caller-given centre places the casing directly and skips both the span search
                // and the walkability test.
                if (at >= 0f)
                {
                    a = at - opening / 2f - 0.09f;
                }
                else if (!FindSpan(ctx, plan, face, opening + 0.18f, 0f,
                        3.09f, Tread, out a))
                {
                    continue;
                }
                // jx..jw is the opening inside the casings.
                var (jx, jw) = (a + 0.09f, a + 0.09f + opening);
                // The floor strip in front of the doors, reaching 0.1 m beyond each side of the
                // opening.
                var rect = WallPlan.FaceRect(face, jx - 0.1f, jw + 0.1f, CurbH,
                    1.1f);
                if (at < 0f && !ctx.Grid.IsWalkable(rect))
                    continue;
                // The claim covers both casings and the head casing above the 3 m opening.
                plan.ClaimWall(face, a, jw + 0.09f, 0f, 3.09f);
                ctx.Grid.Mark(rect, Cell.Reserved);
                var gap = ctx.Mesh(HomeLouverKey);
                var trim = ctx.Mesh(ctx.Biome.TrimKey);
                // The dark gap fills the whole opening just in front of the wall; the leaves go
                // 0.03 out, in front of it.
                FaceQuad(ctx.Mesh(GapKey), face, jx, jw, 0f, 3f, 0.006f, false);
                // Four equal leaves, each trimmed 6 mm at both edges.
                float cw = opening / 4f;
                for (int p = 0; p < 4; p++)
                {
                    var c0 = jx + p * cw + 0.006f;
                    var c1 = jx + (p + 1) * cw - 0.006f;
                    PartQuad(gap, face, c0, c1, 0.03f, 1.45f, 0.03f, 0f,
                        1f, 0.03f, 0.5f);
                    PartQuad(gap, face, c0, c1, 1.55f, 2.99f, 0.03f, 0f, 1f,
                        0.5f, 0.97f);
                    WallPlan.Piece(trim, face, c0, c1, 1.45f,
                        1.55f, 0f, 0.04f); // rail between the upper and lower louvres
                }
                FaceOutline(trim, face, jx - 0.09f, jw + 0.09f, 0f, 3.09f,
                    0.09f, 0.025f); // jamb and head casing
                var brass = ctx.Mesh(BrassKey);
                // k = −1 and +1 put one knob on each side of the centre seam between leaves 2 and
                // 3, CurbT away from it, at 1.5 m.
                for (int k = -1; k <= 1; k += 2)
                    ClosetKnob(brass, face, jx + 2f * cw + k * CurbT, 1.5f,
                        0.04f, 1.35f);
                return true;
            }
            return false;
        }
        /// <summary>A shuttered window high on a wall, placed during the window pass.</summary>
        private static bool ShutterWindow(TileBuildContext ctx, WallPlan plan)
        {
            // The flag stays up only while the inner search runs; the finally block lowers it
            // whatever the inner call returns or throws.
            plan.WindowPass = true;
            try { return ShutterWindowInner(ctx, plan); }
            finally { plan.WindowPass = false; }
        }
        private static bool ShutterWindowInner(TileBuildContext ctx, WallPlan plan)
        {
            // by is the window's upper edge, 0.55 m under the ceiling, and top is its lower edge,
            // SkylightWell below that.
            float by = ctx.H - 0.55f, top = by - SkylightWell;
            float wo = ctx.Range(1.8f, 2.4f);
            for (int ctry = 0; ctry < 8; ctry++)
            {
                var face = PickFace(ctx, plan, wo + 1.2f, true);
                if (face == null) return false;
                // The span has to cover the pane plus its 0.08 m frame on each side and at top and
                // bottom.
                if (!FindSpan(ctx, plan, face, wo + 0.16f, top - 0.08f, by + 0.08f, TbSlab, out float wa))
                    continue;
                var here = face.Point(wa + wo / 2f, 0f, 0f);
                // Windows are kept at least 5 m apart, comparing squared distance with 25 between
                // floor-level centre points.
                if (plan.Windows.Exists(win => (win.Item1.Point((win.Item2 + win.Item3) / 2f, 0f, 0f) - here).sqrMagnitude < 25f))
                    continue;
                // wi..wj is the pane inside the frame.
                float wi = wa + 0.08f, wj = wi + wo;
                plan.ClaimWall(face, wa, wj + 0.08f, top - 0.08f, by + 0.08f);
                var trim = ctx.Mesh(ctx.Biome.TrimKey);
                var gap = ctx.Mesh(HomeLouverKey);
                FaceQuad(ctx.Mesh(HomeWindowKey), face, wi, wj, top, by, 0.008f, true);
                // Three shutter panels across the pane; bh only sets their v range.
                float bw = wo / 3f, bh = (by - top) / 3.1f;
                for (int k = 0; k < 3; k++)
                {
                    // Each shutter is inset 2.5 cm at its sides and PanelLift at top and bottom,
                    // and stands PanelLift off the wall; u runs 0.1..0.9 and v covers bh starting
                    // at TbSlab.
                    PartQuad(gap, face, wi + k * bw + 0.025f, wi + (k + 1) * bw - 0.025f,
                        top + PanelLift, by - PanelLift, PanelLift, 0.1f, 0.9f, TbSlab, TbSlab + bh);
                    // Muntins only sit at the two inner boundaries, k = 1 and 2, each 5 cm wide.
                    if (k > 0)
                        WallPlan.Piece(trim, face, wi + k * bw - 0.025f, wi + k * bw + 0.025f,
                            top, by, 0f, ThermoD); // muntins between the three panes
                }
                FaceOutline(trim, face, wi - 0.08f, wj + 0.08f, top - 0.08f, by + 0.08f,
                    0.08f, 0.03f); // frame around the pane
                // The sill is 3 cm tall, directly under the frame's bottom edge, and projects 0.07
                // from the wall.
                WallPlan.Piece(trim, face, wi - 0.08f, wj + 0.08f, top - 0.08f - 0.03f, top - 0.08f,
                    0f, 0.07f); // sill under the frame
                return true;
            }
            return false;
        }
    }
}
