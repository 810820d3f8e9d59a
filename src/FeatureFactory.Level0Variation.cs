/*
 * Builds the fixed and random room dressing for house tiles and Level 0 walls. L0Variation places
 * hand-set windows, frames, rugs and pictures by tile name, and Level0Details rolls random piers,
 * beams, bulkheads, alcoves, rail stacks, vents and paintings. Most wall features follow the same
 * path: pick a face from the WallPlan, find or test a free span, build meshes through the
 * context's builders, then ClaimWall so that features placed later avoid that span. NookRoom,
 * WallPier and the corner tile also mark the occupancy grid as blocked or add NoPanelZones. Claims
 * made earlier limit what later calls can find, so the call order changes the result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

// Room features for the house tiles and the Level 0 wall details.
internal static partial class FeatureFactory
{
    // A raised nook behind the nook wall: a dropped ceiling, a recessed lamp and a tiny door.
    private static void NookRoom(TileBuildContext ctx, WallPlan plan)
    {
        // All nook geometry is in tile-local coordinates. The nook spans x from -3 to 3 and z from
        // just past the nook wall plus the ledge to the back wall minus the slab thickness.
        float hd = ctx.HalfD;
        float h = ctx.H;
        const float slab = 0.1f;
        const float ledge = 0.075f;
        // soffitHeight is the base height of the tiny door and of the lower trim band, not the
        // dropped ceiling. The ceiling height is soffitY.
        float nx0 = -3.0f, nx1 = 3.0f, nz0 = NookWallZ + ledge, nz1 = hd - slab, soffitHeight = 0.8f;
        const float nookLookY = BeamY0;
        // The dropped ceiling sits at 3.1 m, or lower on tiles whose ceiling height minus Tread is
        // below that.
        float soffitY = Mathf.Min(3.1f, h - Tread);
        MeshBuilder nookTrim = ctx.Mesh(ctx.Biome.TrimKey);
        // Draws one trim band at height y with thickness t and depth depth. The side pieces run
        // from nz0 only up to nz1 - depth, so they meet the front face of the back piece without
        // overlapping it.
        void NookBand(float y, float t, float depth)
        {
            // A band along the back and both sides; the side pieces stop short of the back piece.
            nookTrim.SolidBox(new Vector3(0, y + t / 2, nz1 - depth / 2), new Vector3(nx1 - nx0, t, depth), 0, 1, true, false);
            nookTrim.SolidBox(new Vector3(nx0 + depth / 2, y + t / 2, (nz0 + nz1 - depth) / 2), new Vector3(depth, t, nz1 - nz0 - depth), 0, 1, true, false);
            nookTrim.SolidBox(new Vector3(nx1 - depth / 2, y + t / 2, (nz0 + nz1 - depth) / 2), new Vector3(depth, t, nz1 - nz0 - depth), 0, 1, true, false);
        }
        // The dropped ceiling covers exactly the nook footprint. The collider below fills the gap
        // between it and the tile ceiling, with height h - soffitY centred halfway between them.
        ctx.Mesh(ctx.CeilingKey).FlatRect(nx0, nz0, nx1, nz1, soffitY, false, 1.2f);
        ctx.Collider(new Vector3(0, (soffitY + h) / 2, (nz0 + nz1) / 2), new Vector3(nx1 - nx0, h - soffitY, nz1 - nz0));
        // No wall panels in and around the nook.
        ctx.NoPanelZones.Add(Rect.MinMaxRect(nx0 - Tread, 2.4f, nx1 + Tread, hd));
        // A recessed can light in the dropped ceiling.
        float lampZ = (nz0 + nz1) / 2;
        // The can disc is 0.012 below the dropped ceiling and the ring is 0.008 below it, with an
        // inner radius equal to the disc radius. The ring therefore frames the disc without
        // overlapping it, and neither coincides with the ceiling plane.
        ctx.Mesh("home_can").Disc(0, lampZ, soffitY - 0.012f, 0.21f, 20, true);
        nookTrim.Ring(0, lampZ, soffitY - 0.008f, 0.21f, 0.28f, 20, true);
        // The light anchor hangs 0.03 below the ceiling at the lamp centre.
        ctx.Child("LightAnchor_S_nook_lamp", new Vector3(0, soffitY - 0.03f, lampZ));
        // The lower band runs at the door's base height. The upper band sits directly under the
        // dropped ceiling, its top at soffitY.
        NookBand(soffitHeight, 0.12f, 0.025f);
        NookBand(soffitY - 0.05f, 0.05f, 0.05f);
        // A beam frame across the nook opening.
        float beamY = nookLookY;
        float beamZ = NookWallZ - ledge - 0.012f;
        float bt = 0.09f;
        // The header spans 2 * beamY + 2 * bt, so it reaches the outer faces of the two posts,
        // which are centred at ±(beamY + bt / 2). The posts run from soffitHeight up to soffitY.
        nookTrim.SolidBox(new Vector3(0, soffitY + bt / 2, beamZ), new Vector3(2 * beamY + 2 * bt, bt, 0.024f), 0, 1, true, true);
        nookTrim.SolidBox(new Vector3(-beamY - bt / 2, (soffitHeight + soffitY) / 2, beamZ), new Vector3(bt, soffitY - soffitHeight, 0.024f), 0, 1, true, true);
        nookTrim.SolidBox(new Vector3(beamY + bt / 2, (soffitHeight + soffitY) / 2, beamZ), new Vector3(bt, soffitY - soffitHeight, 0.024f), 0, 1, true, true);
        // A thin strip along the front edge of the nook.
        nookTrim.SolidBox(new Vector3(0, soffitHeight - PanelLift, NookWallZ - ledge - 0.04f), new Vector3(2 * nookLookY + 0.06f, 0.04f, 0.09f), 0, 1, true, true);
        // A tiny door in the back wall of the nook at a random offset.
        const float tdW = 0.837f, tdH = 1.107f;
        // The door's centre x is random, drawn between -1.3 and SwitchScale.
        float tdX = ctx.Range(-1.3f, SwitchScale);
        float dwz = nz1 - 0.01f;
        float fr = 0.07f;
        float gap = 0.04f;
        // The door face is recessed gap in front of the back wall and faces -z toward the room.
        // Its UVs map the whole texture once over the door.
        ctx.Mesh("home_door_small").Quad(
            new Vector3(tdX - tdW / 2, soffitHeight, dwz - gap), new Vector3(tdX - tdW / 2, soffitHeight + tdH, dwz - gap),
            new Vector3(tdX + tdW / 2, soffitHeight + tdH, dwz - gap), new Vector3(tdX + tdW / 2, soffitHeight, dwz - gap),
            Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        // The two side liners and the top liner fill the gap depth between the door face and the
        // back wall. Each is inset by DecalLift so it sits just inside the door edge.
        nookTrim.SolidBox(new Vector3(tdX - tdW / 2 + DecalLift, soffitHeight + tdH / 2, dwz - gap / 2), new Vector3(0.01f, tdH, gap), 0, 1, false, false);
        nookTrim.SolidBox(new Vector3(tdX + tdW / 2 - DecalLift, soffitHeight + tdH / 2, dwz - gap / 2), new Vector3(0.01f, tdH, gap), 0, 1, false, false);
        nookTrim.SolidBox(new Vector3(tdX, soffitHeight + tdH - DecalLift, dwz - gap / 2), new Vector3(tdW, 0.01f, gap), 0, 1, true, false);
        // The outer frame is fr wide on the top and both sides. The top piece spans tdW + 2 * fr,
        // so it covers the tops of the side pieces.
        nookTrim.SolidBox(new Vector3(tdX, soffitHeight + tdH + fr / 2, dwz - PanelLift), new Vector3(tdW + 2 * fr, fr, 0.05f), 0, 1, true, true);
        nookTrim.SolidBox(new Vector3(tdX - tdW / 2 - fr / 2, soffitHeight + tdH / 2, dwz - PanelLift), new Vector3(fr, tdH, 0.05f), 0, 1, true, true);
        nookTrim.SolidBox(new Vector3(tdX + tdW / 2 + fr / 2, soffitHeight + tdH / 2, dwz - PanelLift), new Vector3(fr, tdH, 0.05f), 0, 1, true, true);
        // A black metal knob and handle on the door.
        MeshBuilder gapM = ctx.Mesh(GapKey);
        // The knob sits 0.1 in from the door's right edge at 47% of the door height. For example,
        // a door at tdX 0 has its knob at x 0.3185 and y 0.8 + 0.52 ≈ 1.32.
        float kx = tdX + tdW / 2 - 0.1f;
        float ky = soffitHeight + tdH * 0.47f;
        // The rosette is a lathed disc of radius 0.03 and 0.012 thick. The spindle projects 0.04
        // from the door face and the lever runs 0.12 toward -x from the spindle's end.
        gapM.Lathe(new Vector3(kx, ky, dwz - gap - 0.012f), new[] { new Vector2(0.03f, 0f), new Vector2(0.03f, 0.012f) }, 12);
        gapM.Tube(new Vector3(kx, ky, dwz - gap), new Vector3(kx, ky, dwz - gap - 0.04f), 0.01f, 6);
        gapM.Tube(new Vector3(kx, ky, dwz - gap - 0.04f), new Vector3(kx - 0.12f, ky, dwz - gap - 0.04f), 0.011f, 6);
        // Claim the back wall, the side walls along the nook and the nook's inner walls.
        foreach (WallFace f in plan.Faces)
        {
            Vector3 mid = f.Point(f.Len / 2, 0, 0);
            // A perimeter face whose normal points toward -z is the back wall at +z, and all of
            // its length and height is claimed.
            if (f.Perimeter && f.N.z < -0.9f) { plan.ClaimWall(f, 0, f.Len, 0, h); continue; }                             // back wall
            if (f.Perimeter && Mathf.Abs(f.N.x) > 0.9f)
            {
                // Lateral converts the nook's z range (2.5 to hd) to positions along this side
                // face. Min/max and clamping to [0, Len] handle faces that run in either
                // direction.
                float a = f.Lateral(new Vector3(0, 0, 2.5f)), b = f.Lateral(new Vector3(0, 0, hd));
                plan.ClaimWall(f, Mathf.Max(0f, Mathf.Min(a, b)), Mathf.Min(f.Len, Mathf.Max(a, b)), 0, h);
            }
            // Inner faces whose midpoint lies behind the nook wall belong to the nook itself and
            // are claimed whole.
            if (!f.Perimeter && mid.z > NookWallZ + 0.01f) { plan.ClaimWall(f, 0, f.Len, 0, h); }                         // nook walls
        }
        // Grid cells across the whole tile width from z = BeamY0 to the back wall are blocked,
        // which keeps floor items away from the nook.
        ctx.Grid.Mark(Rect.MinMaxRect(-ctx.HalfW, BeamY0, ctx.HalfW, hd), Cell.Blocked);
        Plugin.Log.LogInfo($"[HomeNook] {ctx.Root.name}: raised nook {nx1 - nx0:0.0} x {nz1 - nz0:0.0} m at {soffitHeight:0.0} m, tiny door at x {tdX:0.0}.");
    }

    // A thermostat plate on a perimeter wall beside a door.
    private static void HomeThermostat(TileBuildContext ctx, WallPlan plan, TileSize bound)
    {
        // The thermostat is never placed on small tiles, on the listed service-room tags, or when
        // the chance roll fails.
        if (bound == TileSize.Small) return;
        HashSet<string> tags = ctx.Spec.Tags;
        if (tags.Contains("hall") || tags.Contains("stairs") || tags.Contains("bath") || tags.Contains("utility") || tags.Contains("storage")) return;
        if (!ctx.Chance(DivingRimH)) return;
        // Doors in the perimeter walls.
        List<KeyValuePair<WallFace, OpeningRecord>> runs = new();
        // Collects every door opening on a perimeter face, paired with its face, so that one can
        // be picked at random.
        foreach (WallFace f in plan.Faces)
        {
            if (!f.Perimeter) continue;
            foreach (OpeningRecord o in f.Openings) if (o.Kind == OpeningKind.Door) runs.Add(new KeyValuePair<WallFace, OpeningRecord>(f, o));
        }
        if (runs.Count == 0) return;
        KeyValuePair<WallFace, OpeningRecord> pick = runs[ctx.RangeInt(0, runs.Count)];
        WallFace wf = pick.Key;
        OpeningRecord near = pick.Value;
        // nc is the door centre as a position along the wall.
        float nc = wf.Lateral(near.Center);
        const float pb = 0.085f;                                  // plate half-width
        float clear = ctx.Range(0.5f, 0.9f);                      // plate edge to door frame
        const float ty0 = 1.79f, ty1 = 2.11f;                     // claimed height
        // The first side tried is random. The loop tries it and then the opposite side, and builds
        // nothing if both fail.
        float side = ctx.Chance(0.5f) ? 1f : -1f;
        for (int attempt = 0; attempt < 2; attempt++)             // the other side before giving up
        {
            // The plate centre is offset from the door centre by half the door width, the random
            // clearance and the plate half-width. For example, nc 2, width 0.9 and clear 0.6 on
            // the + side give c = 2 + 0.45 + 0.6 + 0.085 = 3.135.
            float c = nc + side * (near.Width * 0.5f + clear + pb);
            // The claim adds 0.04 on each side of the plate. With c 3.135 it runs from 3.011 to
            // 3.259, and it must stay 0.12 from both face ends and be free on the wall.
            float t0 = c - pb - 0.04f, t1 = c + pb + 0.04f;
            if (t0 < 0.12f || t1 > wf.Len - 0.12f || !plan.WallFree(wf, t0, t1, ty0, ty1, 0.1f, 0.12f))
            {
                side = -side;
                continue;
            }
            plan.ClaimWall(wf, t0, t1, ty0, ty1);
            float yaw = WallPlan.Yaw(wf.A);
            // The 0.17 x 0.22 plate is centred at 1.95 m and 0.0175 out, half its 0.035 depth, so
            // its back lies on the wall. Its 1.84 to 2.06 height falls inside the claimed 1.79 to
            // 2.11.
            ctx.Mesh("home_trim").SolidBox(wf.Point(c, 0.0175f, 1.95f), new Vector3(0.17f, 0.22f, 0.035f), yaw, 1, true, false);
            // A dark inset slightly above the plate centre stands just proud of the plate's front
            // face.
            ctx.Mesh(GapKey).SolidBox(wf.Point(c, 0.037f, 1.98f), new Vector3(0.06f, 0.035f, 0.004f), yaw, 1, true, false);
            MeshBuilder lug = ctx.Mesh("home_trim");
            // Two small lugs sit 0.03 either side of centre near the bottom of the plate.
            foreach (float qx in new float[] { -0.03f, 0.03f })
            {
                lug.SolidBox(wf.Point(c + qx, 0.039f, 1.89f), new Vector3(0.016f, 0.016f, 0.008f), yaw, 1, true, false);
            }
            return;
        }
    }

    // One to three empty picture frames on a wall, a later one sometimes stacked above the one before.
    private static void EmptyFrames(TileBuildContext ctx, WallPlan plan)
    {
        // About 12% of calls build anything at all.
        if (!ctx.Chance(0.12f)) return;   // rarely
        // One frame with 45% chance, otherwise two (0.55 × 0.6 = 33%) or three (22%).
        int runs = ctx.Chance(0.45f) ? 1 : (ctx.Chance(0.6f) ? 2 : 3);
        List<(float a0, float a1, float s0, float s1)> fr = new();
        WallFace wall = null;
        // Up to 8 faces are tried. The frame list is rebuilt for each face and kept only when
        // every frame of that attempt fits.
        for (int tries = 0; tries < 8 && wall == null; tries++)
        {
            WallFace f = PickFace(ctx, plan, 2.4f, true);
            if (f == null) return;
            fr.Clear();
            // The first frame starts between 0.6 and a bound that leaves about 0.9 per frame
            // before the far end. The bound never falls below 0.7, so short faces still get a
            // valid range.
            float cx = ctx.Range(0.6f, Mathf.Max(0.7f, f.Len - 0.6f - 0.9f * runs));
            bool fits = true;
            for (int i = 0; i < runs && fits; i++)
            {
                // lo is the frame width along the wall and w is its height.
                float lo = ctx.Range(0.28f, 0.85f), w = ctx.Range(0.32f, 0.95f);
                float bot, a0, a1;
                // A stacked frame is only tried when its height fits under the ceiling margin of
                // 0.35 above a 0.12 gap over the previous frame.
                if (i > 0 && ctx.Chance(0.35f) && fr[i - 1].s1 + 0.12f + w < ctx.H - 0.35f)
                {
                    // The stacked frame is centred over the previous one, give or take 0.12, and
                    // starts 0.08 to 0.22 above its top.
                    a0 = (fr[i - 1].a0 + fr[i - 1].a1) / 2 + ctx.Range(-0.12f, 0.12f) - lo / 2;
                    a1 = a0 + lo;
                    float hi = fr[i - 1].s1 + ctx.Range(0.08f, 0.22f);
                    bot = hi;
                }
                else
                {
                    // Later frames start past the ones before.
                    float s0c = i == 0 ? cx : Mathf.Max(fr[i - 1].a1, fr.Count > 0 ? MaxA1(fr) : 0) + ctx.Range(0.1f, 0.35f);
                    a0 = s0c;
                    a1 = s0c + lo;
                    // A frame that is not stacked is centred at 1.15 to 1.85 m, its bottom is kept
                    // at 0.5 m or higher, and its height is cut so its top stays 0.35 below the
                    // ceiling. For example, centre 1.2 and height 0.9 give a bottom of 0.75 and a
                    // top of 1.65.
                    float c = ctx.Range(1.15f, 1.85f);
                    bot = Mathf.Max(0.5f, c - w / 2);
                    w = Mathf.Min(bot + w, ctx.H - 0.35f) - bot;
                }
                // Each frame must keep 0.3 from both face ends and find its area free on the wall.
                // A failed frame is still added, but it ends this attempt.
                if (a0 < 0.3f || a1 > f.Len - 0.3f || !plan.WallFree(f, a0, a1, bot, bot + w, 0.05f, 0.12f)) fits = false;
                fr.Add((a0, a1, bot, bot + w));
            }
            if (fits) wall = f;
        }
        if (wall == null) return;
        // The trim and the wall claims for each frame are both made inside the callback passed to
        // Switched.
        Switched(ctx, () =>
        {
            MeshBuilder tim = ctx.Mesh("old_wood");
            foreach ((float a0, float a1, float s0, float s1) in fr)
            {
                // Each frame gets its own random trim width and depth. The top and bottom rails
                // span the full width and the two stiles fit between them.
                float wd = ctx.Range(0.035f, 0.06f);              // trim face width
                float b = ctx.Range(0.025f, 0.04f);               // trim depth
                WallPlan.Piece(tim, wall, a0, a1, s0, s0 + wd, 0, b);
                WallPlan.Piece(tim, wall, a0, a1, s1 - wd, s1, 0, b);
                WallPlan.Piece(tim, wall, a0, a0 + wd, s0 + wd, s1 - wd, 0, b);
                WallPlan.Piece(tim, wall, a1 - wd, a1, s0 + wd, s1 - wd, 0, b);
                plan.ClaimWall(wall, a0, a1, s0, s1);
            }
            return true;
        }, EmptyFramesName);
    }

    // The furthest frame end along the wall so far.
    private static float MaxA1(List<(float a0, float a1, float s0, float s1)> fs)
    {
        // Starts at 0, so an empty list gives 0.
        float m = 0;
        foreach ((float a0, float a1, float s0, float s1) in fs) m = Mathf.Max(m, a1);
        return m;
    }

    // Fixed dressing for the house tiles, picked by tile name.
    internal static void L0Variation(TileBuildContext ctx, WallPlan plan)
    {
        // The counters are shared through ref by every helper called for the tile.
        int sconce = 0, tubes = 0;
        // Coordinates below are tile-local positions on the named side. A tile name not listed
        // here gets no fixed dressing.
        switch (ctx.Spec.Name)
        {
            case "HouseKitchen": // two north windows, door frames, a braided rug, the counter runs kept clear
                Window(ctx, plan, 'N', -7.3f, 1.2f, 1.5f, 1.6f, 2, 3, ref sconce, ref tubes);
                Window(ctx, plan, 'N', -4.4f, 1.2f, 1.5f, 1.6f, 2, 3, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'N', -7.3f, 1.2f, 1.5f, 1.6f, true, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'N', -4.4f, 1.2f, 1.5f, 1.6f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', -6.5f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', 0.5f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'E', 3.5f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'W', 0f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'N', 1.2f, true, ref sconce, ref tubes);
                RoundRug(ctx, plan, 4.3f, 1.6f, HallHW, "l0_rug_braid", ref sconce, ref tubes);
                CentrePiece(ctx, plan, -5.8f, 4.3f, ref sconce, ref tubes);
                (char side, float lo, float hi)[] spans = { ('N', -9.0f, -2.3f), ('W', SwitchScale, 7.0f) };
                // The counter runs are claimed from floor to ceiling, so random wall features
                // placed later leave them bare. AlongFace converts each end to a position along
                // the face, and min/max and clamping handle the face's direction.
                foreach ((char side, float lo, float hi) in spans)
                {
                    WallFace face = FaceOn(ctx, plan, side);
                    if (face == null) continue;
                    float a = AlongFace(ctx, face, side, lo), b = AlongFace(ctx, face, side, hi);
                    plan.ClaimWall(face, Mathf.Max(0f, Mathf.Min(a, b)), Mathf.Min(face.Len, Mathf.Max(a, b)), 0, ctx.H);
                }
                Rug(ctx, plan, -4.6f, -3.6f, 4.2f, 3.4f, "l0_rug_persian", false, ref sconce, ref tubes);
                MansionPainting(ctx, plan, 2.3f);
                SunPainting(ctx, plan, 2.25f);
                WallPicture(ctx, plan, 'E', 4.6f, HallHW, 0.5f, 0.65f, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'S', 2.4f, LockerH, SkylightWell, 0.5f, ref sconce, ref tubes);
                break;
            case "HouseGreatRoom": // two windows, door frames, two rugs, paintings and pictures
                Window(ctx, plan, 'W', 4.6f, BeamY0, 1f, 1.5f, 4, 3, ref sconce, ref tubes);
                Window(ctx, plan, 'N', -6.2f, 1.1f, 1f, 1.5f, 2, 3, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'W', 4.6f, BeamY0, 1f, 1.5f, false, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'N', -6.2f, 1.1f, 1f, 1.5f, false, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'N', 4f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', 4f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', -3f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'E', PlatX, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'E', -4.5f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'W', -5f, true, ref sconce, ref tubes);
                Rug(ctx, plan, 6.6f, -3.6f, 4f, 5.4f, "l0_rug_persian", true, ref sconce, ref tubes);
                CentrePiece(ctx, plan, -4.8f, GreatRoomFurred, ref sconce, ref tubes);
                Rug(ctx, plan, -4.8f, GreatRoomFurred, 5f, FireRoomOpeningTop, "l0_rug_stripe", false, ref sconce, ref tubes);
                MansionPainting(ctx, plan, 2.3f);
                MansionPainting(ctx, plan, 2.3f);
                SunPainting(ctx, plan, 2.25f);
                WallPicture(ctx, plan, 'S', -6f, HallHW, GreatRoomFurred, 0.8f, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'S', -4.9f, 2f, Tread, 0.5f, ref sconce, ref tubes);
                break;
            case "HouseDen": // door frames, one window, a striped rug, a painting and two pictures
                FrameOpening(ctx, plan, 'N', -2.5f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', 1.5f, false, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'E', 4.3f, true, ref sconce, ref tubes);
                Window(ctx, plan, 'N', GreatRoomFurred, 1f, 1.2f, SwitchScale, 2, 3, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'N', GreatRoomFurred, 1f, 1.2f, SwitchScale, false, ref sconce, ref tubes);
                Rug(ctx, plan, -2.8f, -1.5f, 3f, 2.4f, "l0_rug_stripe", true, ref sconce, ref tubes);
                CentrePiece(ctx, plan, -2.8f, -1.5f, ref sconce, ref tubes);
                MansionPainting(ctx, plan, 2.3f);
                WallPicture(ctx, plan, 'W', FireRoomOpeningTop, HallHW, 0.5f, Tread, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'E', 1.8f, ThermoY, DivingRimH, GreatRoomFurred, ref sconce, ref tubes);
                break;
            case "HouseCorner":
                // Cells behind the diagonal corner wall are blocked.
                float winX = 9f;
                // Walks 0.5 m cells, with stop as the x centre and gx as the z centre, and blocks
                // every cell whose x + z exceeds winX - GreatRoomFurred. This blocks the cells on
                // the far side of a diagonal line.
                float stop = winX - ctx.HalfD - 0.5f;
                while (stop < ctx.HalfW)
                {
                    for (float gx = winX - ctx.HalfW - 0.5f; gx < ctx.HalfD; gx += 0.5f)
                    {
                        if (stop + gx <= winX - GreatRoomFurred) continue;
                        ctx.Grid.Mark(OccupancyGrid.RectFromCenter(stop, gx, 0.5f, 0.5f), Cell.Blocked);
                    }
                    stop += 0.5f;
                }
                Window(ctx, plan, 'W', -3.5f, TbDepth, 1f, 1.5f, 4, 3, ref sconce, ref tubes);
                Window(ctx, plan, 'S', PlatX, 1.2f, 1f, 1.5f, 2, 3, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'W', -3.5f, TbDepth, 1f, 1.5f, false, ref sconce, ref tubes);
                WindowTrim(ctx, plan, 'S', PlatX, 1.2f, 1f, 1.5f, false, ref sconce, ref tubes);
                // The longest diagonal inner wall gets a curtained window.
                WallFace diag = null;
                foreach (WallFace f in plan.Faces)
                {
                    // The diagonal wall is found as the longest inner face whose normal points
                    // toward both -x and -z.
                    if (!f.Perimeter && f.N.x < -0.5f && f.N.z < -0.5f && (diag == null || f.Len > diag.Len)) diag = f;
                }
                if (diag != null)
                {
                    // The window and drapes are centred on the diagonal face, and a 2.3 m wide
                    // band is claimed around that centre.
                    WindowOn(ctx, plan, diag, diag.Len / 2, 1.4f, 1f, 1.5f, 2, 3, ref sconce, ref tubes);
                    Drapes(ctx, diag, diag.Len / 2, 1.4f, 1.5f, 1.75f, 0f, true, "l0_curtain");
                    plan.ClaimWall(diag, diag.Len / 2 - 1.15f, diag.Len / 2 + 1.15f, SkylightWell, 2.95f);
                }
                FrameOpening(ctx, plan, 'N', 0.2f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', 1.8f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'S', -6.4f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'E', -0.6f, true, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'W', -0.6f, false, ref sconce, ref tubes);
                Rug(ctx, plan, -3.5f, -3.4f, 4.2f, 3.4f, "l0_rug_persian", false, ref sconce, ref tubes);
                CentrePiece(ctx, plan, -3.5f, -3.4f, ref sconce, ref tubes);
                MansionPainting(ctx, plan, 2.3f);
                SunPainting(ctx, plan, 2.25f);
                WallPicture(ctx, plan, 'E', -5.6f, HallHW, 0.5f, 0.65f, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'N', -0.9f, ThermoY, DivingRimH, GreatRoomFurred, ref sconce, ref tubes);
                break;
            case "ChairRoom": // four pictures on the north wall
                WallPicture(ctx, plan, 'N', -4.2f, 2.4f, 0.55f, 0.75f, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'N', -3.1f, BeamY0, Tread, Tread, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'N', -4.6f, 1.75f, DivingRimH, OutpostWall, ref sconce, ref tubes);
                WallPicture(ctx, plan, 'N', -2.9f, 1.75f, 0.55f, OutpostWall, ref sconce, ref tubes);
                break;
            case "PaleRoom": // one picture and a door frame
                WallPicture(ctx, plan, 'S', 2.5f, 2f, 0.9f, GreatRoomFurred, ref sconce, ref tubes);
                FrameOpening(ctx, plan, 'E', TbDepth, true, ref sconce, ref tubes);
                break;
            case "BrickEndRoom": // two sconces on either side of the gate, grime on walls and ceiling
                // The gate wall is at z = back. One sconce hangs on its near side facing -z, and
                // the other hangs on its far side facing +z, offset along x.
                float lx = -0.6f, yy = 3.51f, back = 7f;
                // The first sconce's height is capped at TbSlab below the ceiling.
                HomeSconce(ctx, new Vector3(lx, Mathf.Min(yy + OutpostWall, ctx.H - TbSlab), back - WallBand - 0.001f), Vector3.back, "gate", true);
                HomeSconce(ctx, new Vector3(lx + 1.135f + 0.37f, 2.4f, back + WallBand + 0.001f), Vector3.forward, "gateback", true);
                WallGrime(ctx, plan);
                CeilingGrime(ctx);
                break;
        }
    }

    private static void Level0Details(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        TileSpec spec = ctx.Spec;
        // Tiles whose name starts with "Rohner", and vault tiles, get none of these details.
        if (spec.Name.StartsWith("Rohner")) return;
        if (IsVault(ctx)) return;
        bool hall = spec.Tags.Contains("hall"), small = size == TileSize.Small;
        if (ctx.Chance(hall ? OutpostWall : 0.5f))
        {
            // A hall gets exactly one pier when the roll passes. Other tiles get a random count
            // from RangeInt, with a lower upper bound on small tiles.
            int piers = hall ? 1 : ctx.RangeInt(1, small ? 2 : 4);
            for (int i = 0; i < piers; i++) { WallPier(ctx, plan, hall); }
        }
        if (!hall && !small && ctx.Chance(WallBand))
        {
            CeilingBeam(ctx, plan);
        }
        // Halls pass GreatRoomFurred to WallBulkhead and other tiles pass 1.
        if (ctx.Chance(hall ? CurbH : WallBand))
        {
            WallBulkhead(ctx, plan, hall ? GreatRoomFurred : 1f);
        }
        if (!hall && !small && ctx.Chance(WallBand)) { WallAlcove(ctx, plan); }
        ctx.Chance(WallBand);
        if (!small && ctx.Chance(0.12f)) { RailStack(ctx, plan); }    // stacked rails against the wall
        // Only the biome with Id "L0D" gets vents and the extra painting roll.
        if (ctx.Biome.Id == "L0D")
        {
            // Gives zero, one or two vents. Each vent is placed low at 0.32 m or high at 2.55 m.
            int vents = ctx.Chance(hall ? TbSlab : 0.5f) ? (ctx.Chance(TbSlab) ? 2 : 1) : 0;
            for (int i = 0; i < vents; i++) SmallWallVent(ctx, plan, ctx.Chance(GreatRoomFurred) ? 0.32f : 2.55f);
            if (!hall && ctx.Chance(0.07f)) MansionPainting(ctx, plan);
        }
    }

    private static void SmallWallVent(TileBuildContext ctx, WallPlan plan, float centreY)
    {
        // The vent is one of two widths and 0.2 tall.
        float w = ctx.Chance(0.5f) ? TbSlab : Tread;
        float ht = 0.2f;
        float y0 = centreY - ht / 2, y1 = y0 + ht;
        // Up to 8 faces are tried. Running out of faces ends the search, but a face without a span
        // only moves on to the next attempt.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            WallFace f = PickFace(ctx, plan, w + GreatRoomFurred, false);
            if (f == null) { return; }
            // The span adds 0.05 on each side of the vent and 0.05 above and below it.
            if (!FindSpan(ctx, plan, f, w + 0.1f, y0 - 0.05f, y1 + 0.05f, WallBand, out float s))
            {
                continue;
            }
            // cs centres the vent inside the claimed span, 0.05 in from its start.
            float cs = s + 0.05f + w / 2;
            plan.ClaimWall(f, s, s + w + 0.1f, y0 - 0.05f, y1 + 0.05f);
            MeshBuilder m = ctx.Mesh("l0d_duct");
            MaterialLibrary.UsedKeys.Add("l0d_duct");
            // Four edge strips, louvres between them and a void backing.
            float yawV = WallPlan.Yaw(f.A);
            // The 0.022 wide, 0.012 deep edge strips are set 0.006 out, half their depth, so their
            // backs lie on the wall.
            m.SolidBox(f.Point(cs, 0.006f, y1 - 0.011f), new Vector3(w, 0.022f, 0.012f), yawV, 1, true, false);
            m.SolidBox(f.Point(cs, 0.006f, y0 + 0.011f), new Vector3(w, 0.022f, 0.012f), yawV, 1, true, false);
            m.SolidBox(f.Point(cs - w / 2 + 0.011f, 0.006f, (y0 + y1) / 2), new Vector3(0.022f, ht, 0.012f), yawV, 1, true, false);
            m.SolidBox(f.Point(cs + w / 2 - 0.011f, 0.006f, (y0 + y1) / 2), new Vector3(0.022f, ht, 0.012f), yawV, 1, true, false);
            // Four louvres evenly divide the 0.156 m between the top and bottom strips into five
            // gaps, so they sit at y0 + 0.022 + i × 0.0312.
            for (int i = 1; i <= 4; i++)                                   // horizontal louvres
            {
                m.SolidBox(f.Point(cs, 0.006f, y0 + 0.022f + i * (ht - 0.044f) / 5), new Vector3(w - 0.044f, 0.014f, 0.012f), yawV, 1, true, false);
            }
            // The dark backing is inset by the strip width and lies 0.001 off the wall, behind the
            // strips and louvres.
            ctx.Mesh(VoidKey).Quad(f.Point(cs - w / 2 + 0.022f, 0.001f, y0 + 0.022f), f.Point(cs - w / 2 + 0.022f, 0.001f, y1 - 0.022f),
                f.Point(cs + w / 2 - 0.022f, 0.001f, y1 - 0.022f), f.Point(cs + w / 2 - 0.022f, 0.001f, y0 + 0.022f), f.N,
                Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            MaterialLibrary.UsedKeys.Add(VoidKey);
            return;
        }
    }

    // Marks a spot for a vanilla painting on a free wall span, centred at the given height.
    private static void MansionPainting(TileBuildContext ctx, WallPlan plan, float cyAt = 1.85f)
    {
        // cy is the painting centre height. The searched band reaches 0.575 above and below it.
        float cy = cyAt;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            WallFace f = PickFace(ctx, plan, TbDepth, false);
            if (f == null) { return; }
            if (!FindSpan(ctx, plan, f, 1.5f, cy - 0.475f - 0.1f, cy + 0.475f + 0.1f, Tread, out float px))
            {
                continue;
            }
            // The claim starts at the span start and runs 1.2 + TbSlab along the wall, within the
            // same vertical band.
            plan.ClaimWall(f, px, px + 1.2f + TbSlab, cy - 0.475f - 0.1f, cy + 0.475f + 0.1f);
            // Facing out of the wall, turned half a turn about its forward axis and slightly squashed.
            GameObject fr = ctx.Child("VanillaPainting", f.Point(px + CurbH + GreatRoomFurred, 0.03f, cy), null);
            // LookRotation aims the child's forward along the wall normal. The extra 180° about z
            // turns it upside down around that axis.
            fr.transform.localRotation = Quaternion.LookRotation(f.N) * Quaternion.Euler(0, 0, 180f);
            fr.transform.localScale = new Vector3(1, 0.95f, 1);
            return;
        }
    }

    // Rails laid up against a wall like gates against a fence.
    private static bool RailStack(TileBuildContext ctx, WallPlan plan)
    {
        // Up to 8 faces are tried. The method returns false when no face is offered or every
        // attempt fails, and callers here ignore the result.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            WallFace f = PickFace(ctx, plan, 4f, false);
            if (f == null) { return false; }
            // Rails are 3 m long up to 6 m, or up to the face length minus GreatRoomFurred if that
            // is shorter.
            float length = ctx.Range(3f, Mathf.Min(6f, f.Len - GreatRoomFurred));
            int count = ctx.Chance(0.5f) ? 4 : 3;
            float bottom = ctx.Range(0.55f, 0.75f);
            float spacing = ctx.Range(0.5f, 0.62f);
            // The claimed top is 0.1 above the highest rail. For example, 4 rails from 0.6 with
            // spacing 0.55 give 0.6 + 1.65 + 0.1 = 2.35.
            float top = bottom + (count - 1) * spacing + 0.1f;
            if (top > ctx.H - Tread || !FindSpan(ctx, plan, f, length, bottom - 0.1f, top, TbSlab, out float s))
            {
                continue;
            }
            float yaw = WallPlan.Yaw(f.A);
            MeshBuilder rail = ctx.Mesh(RailKey(ctx));
            for (int i = 0; i < count; i++)
            {
                // Each rail is 0.045 tall and 0.024 deep, set 0.012 out so its back lies on the
                // wall, and evenly spaced upward from bottom.
                rail.SolidBox(f.Point(s + length / 2, 0.012f, bottom + i * spacing), new Vector3(length, 0.045f, 0.024f), yaw, 1,
                    true, true);
            }
            plan.ClaimWall(f, s, s + length, bottom - 0.1f, top);
            return true;
        }
        return false;
    }

    // A full-height wall pier standing out from a wall, shallower in halls.
    private static bool WallPier(TileBuildContext ctx, WallPlan plan, bool hall)
    {
        float h = ctx.H;
        // Up to 10 faces are tried. The method returns false when no face is offered or every
        // attempt fails.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            WallFace f = PickFace(ctx, plan, 3f, true);
            if (f == null) { return false; }
            // topY is the distance the pier stands out from the wall, shallower in halls, and is
            // used as the second argument to f.Point.
            float topY = hall ? ctx.Range(TbSlab, DivingRimH) : ctx.Range(OutpostWall, 1.1f);
            // pl is the pier length along the wall, at most 1.6 m in halls and 3 m elsewhere.
            float pl = ctx.Range(0.8f, hall ? 1.6f : 3f);
            if (!FindSpan(ctx, plan, f, pl, 0, h, Tread, out float pa))
            {
                continue;
            }
            Vector3 w0 = f.Point(pa, 0, 0), w1 = f.Point(pa + pl, topY, 0);
            // The pier's floor footprint is built from two opposite corners. Min/max gives a valid
            // rect for any face direction.
            Rect col = Rect.MinMaxRect(Mathf.Min(w0.x, w1.x), Mathf.Min(w0.z, w1.z), Mathf.Max(w0.x, w1.x), Mathf.Max(w0.z, w1.z));
            // Slightly inset for the free-space check.
            Rect free = Rect.MinMaxRect(col.xMin + PanelLift, col.yMin + PanelLift, col.xMax - PanelLift, col.yMax - PanelLift);
            // The pier is rejected if its inset footprint isn't free, if it comes within 1 m of an
            // opening, or if it blocks a doorway with a TbSlab margin around it.
            if (!ctx.Grid.IsFree(free) || plan.HitsOpening(col, 1f) || !TileFactory.DoorwaysClear(ctx.Spec, Grow(col, TbSlab))) { continue; }
            float yaw = WallPlan.Yaw(f.A);
            // The pier shell uses the wall material, and its collider is the full pl by topY
            // footprint at full height.
            PaperBox(ctx, ctx.Mesh(ctx.WallKey), f, pa, pa + pl, topY, 0, h, false, false);
            ctx.Collider(f.Point(pa + pl / 2, topY / 2, h / 2), new Vector3(pl, h, topY), yaw);
            MeshBuilder pt = ctx.Mesh(ctx.Biome.TrimKey);
            if (!NoBaseboard(ctx))
            {
                // Baseboard runs across the pier's front face and along both ends, unless the tile
                // has no baseboard.
                pt.SolidBox(f.Point(pa + pl / 2, topY + PanelLift * 0.5f, 0.0675f), new Vector3(pl + 0.04f, CurbH * 0.9f, PanelLift), yaw, 1, true, false);
                pt.SolidBox(f.Point(pa - 0.01f, topY / 2, 0.0675f), new Vector3(PanelLift, CurbH * 0.9f, topY), yaw, 1, true, false);
                pt.SolidBox(f.Point(pa + pl + 0.01f, topY / 2, 0.0675f), new Vector3(PanelLift, CurbH * 0.9f, topY), yaw, 1, true, false);
            }
            // After building, the footprint is blocked on the grid, a grown area is kept free of
            // wall panels, and the wall span is claimed full height so later features avoid it.
            ctx.Grid.Mark(col, Cell.Blocked);
            ctx.NoPanelZones.Add(Grow(col, TbSlab));
            plan.ClaimWall(f, pa, pa + pl, 0, h);
            return true;
        }
        return false;
    }
}
