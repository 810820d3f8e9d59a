/*
 * Builds the optional set-pieces that can be added to a level tile: partitions, door frames,
 * soffits, pits, puddles, fake doors and windows, and the "shift" props that differ between
 * variants. Each placement method takes the build context, the tile's wall plan and the tile size.
 * It makes a bounded number of random tries and tests each candidate against the occupancy grid
 * and the plan's openings. Only after a candidate passes does it claim floor or wall space, then
 * emit meshes and colliders, and it returns true when something was built. PlaceShiftDecor runs a
 * shuffled pool of shift features until enough succeed, then EnsureShiftGroups adds a tiny quad to
 * each of the three shift variants (indices 0 to 2) used by the shift features.
 */
namespace BackroomsLevel0;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static partial class FeatureFactory
{
    /// <summary>A free-standing partition of waist to shoulder height, only in large tiles.</summary>
    static bool HalfHeightWall(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size != TileSize.Large) return false;
        // The centre must stay 1.5 inside the tile edges on each axis, so a tile whose half width
        // or half depth is 1.5 or less cannot hold the partition.
        float spanX = ctx.HalfW - 1.5f, spanZ = ctx.HalfD - 1.5f;
        if (spanX <= 0f || spanZ <= 0f) return false;
        // Each failed claim draws a fresh length, height, orientation and position, for at most 20
        // tries.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            float len = ctx.Range(1f, 3f);
            float h = ctx.Range(1f, 1.4f);
            bool alongX = ctx.Chance(0.5f);
            // The partition is 0.2 thick, and alongX picks which axis carries its length; for
            // example, len 2.5 along X gives a 2.5 by 0.2 footprint.
            float w = alongX ? len : 0.2f;
            float d = alongX ? 0.2f : len;
            float x = ctx.Range(-spanX, spanX);
            float z = ctx.Range(-spanZ, spanZ);
            // The claimed footprint is 0.2 larger than the wall on each axis, so nearby claims are
            // kept a small distance from it.
            if (!Claim(ctx, OccupancyGrid.RectFromCenter(x, z, w + 0.2f, d + 0.2f))) continue;
            // The box is centred at half its height, so its base rests on the floor at y 0.
            var c = new Vector3(x, h * 0.5f, z);
            ctx.Mesh(ctx.WallKey).BoxSides(c, new Vector3(w, h, d), ctx.WallV);
            ctx.Collider(c, new Vector3(w, h, d), 0f, null);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // The base band is 0.135 tall and centred at 0.0675, so it spans y 0 to 0.135 and is
            // 0.04 wider than the wall on each axis.
            trim.SolidBox(new Vector3(x, 0.0675f, z), new Vector3(w + 0.04f, 0.135f, d + 0.04f), 0f, 1f, true, false);
            // The cap is 0.04 tall and centred at h + 0.02, so it sits on top of the wall from h
            // to h + 0.04.
            trim.SolidBox(new Vector3(x, h + 0.02f, z), new Vector3(w + 0.05f, 0.04f, d + 0.05f), 0f, 1f, true, true);
            return true;
        }
        return false;
    }

    /// <summary>A row of free-standing door frames, each one smaller than the one before.</summary>
    static bool RecursiveFrames(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The first and largest frame has its opening DoorH high, so a lower ceiling rules the
        // whole row out.
        if (ctx.H < DoorH) return false;
        // The upper bound is exclusive, as in the other index draws here, so the row has 3 to 5
        // frames.
        int count = ctx.RangeInt(3, 6);
        // Frames are spaced 0.6 apart, so run is the distance from the first frame to the last;
        // for example, 4 frames give 1.8.
        float run = (count - 1) * 0.6f;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            bool alongX = ctx.Chance(0.5f);
            float halfAlong = alongX ? ctx.HalfW : ctx.HalfD;
            float halfAcross = alongX ? ctx.HalfD : ctx.HalfW;
            // The row start keeps 0.8 clear of both tile ends, with room left for the run, and the
            // row keeps 1.2 from the sides across it.
            float a0 = -halfAlong + 0.8f, a1 = halfAlong - 0.8f - run;
            float c0 = -halfAcross + 1.2f, c1 = halfAcross - 1.2f;
            // If this axis is too short the attempt is dropped, and the next attempt may pick the
            // other axis.
            if (a1 <= a0 || c1 <= c0) continue;
            float along = ctx.Range(a0, a1);
            float across = ctx.Range(c0, c1);
            // Posts are offset along side, so each opening faces down the row and the frames are
            // seen nested one inside another.
            Vector3 side = alongX ? Vector3.forward : Vector3.right;
            bool clear = true;
            var rects = new List<Rect>();
            // Checking stops at the first blocked frame, and that attempt is then thrown away.
            for (int i = 0; i < count && clear; i++)
            {
                // Half-widths shrink by 0.1 per frame: 0.8, 0.7, 0.6, 0.5, 0.4 for five frames.
                float half = 0.8f - 0.1f * i;
                Vector3 p = FramePos(alongX, along + i * 0.6f, across);
                // Each footprint is 0.12 thick along the row and half + 0.1 each side across it;
                // the first frame is 1.8 wide.
                Rect r = alongX
                    ? new Rect(p.x - 0.06f, p.z - half - 0.1f, 0.12f, 2f * (half + 0.1f))
                    : new Rect(p.x - half - 0.1f, p.z - 0.06f, 2f * (half + 0.1f), 0.12f);
                if (!ctx.Grid.IsWalkable(r) || plan.HitsOpening(r, 0.8f)) clear = false;
                rects.Add(r);
            }
            if (!clear) continue;
            // Cells are reserved only after every frame has passed, so a rejected attempt leaves
            // the grid unchanged.
            foreach (var fr in rects) ctx.Grid.Mark(fr, Cell.Reserved);
            var m = ctx.Mesh(ctx.Biome.TrimKey);
            float yaw = WallPlan.Yaw(side);
            for (int i = 0; i < count; i++)
            {
                float half = 0.8f - 0.1f * i;
                // Each smaller frame is also 0.12 lower: DoorH, DoorH - 0.12, DoorH - 0.24 and so
                // on.
                float top = DoorH - 0.12f * i;
                Vector3 p = FramePos(alongX, along + i * 0.6f, across);
                // sgn takes the values -1 and +1 for the two posts; each post is centred at half
                // its height, so it stands on the floor.
                for (int sgn = -1; sgn <= 1; sgn += 2)
                    m.SolidBox(p + side * (sgn * (half + 0.05f)) + Vector3.up * ((top + 0.11f) * 0.5f),
                        new Vector3(0.11f, top + 0.11f, 0.11f), yaw, 1f, true, false);
                // The lintel spans the opening plus both posts (2·half + 0.22) and is centred at
                // top + 0.055, so its underside lies at top.
                m.SolidBox(p + Vector3.up * (top + 0.055f), new Vector3(2f * half + 0.22f, 0.11f, 0.11f), yaw, 1f, true, false);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps the row and cross coordinates onto x and z, so the same loop serves both orientations.
    /// </summary>
    static Vector3 FramePos(bool alongX, float along, float across) =>
        alongX ? new Vector3(along, 0f, across) : new Vector3(across, 0f, along);

    /// <summary>A stretch of lowered ceiling running out from a perimeter wall.</summary>
    static bool LowSoffit(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // room is the headroom above 2.8; at least 0.4 is needed for the smallest drop.
        float room = ctx.H - 2.8f;
        if (room < 0.4f) return false;
        var faces = new List<WallFace>();
        foreach (var face in plan.Faces)
            if (face.Perimeter) faces.Add(face);
        if (faces.Count == 0) return false;
        // The drop lies between 0.4 and the smaller of 0.6 and room; for example, H 3.3 gives room
        // 0.5 and a drop from 0.4 to 0.5.
        float drop = ctx.Range(0.4f, Mathf.Min(0.6f, room));
        float y = ctx.H - drop;
        for (int attempt = 0; attempt < 30; attempt++)
        {
            var f = faces[ctx.RangeInt(0, faces.Count)];
            float len = ctx.Range(2.5f, 4.5f);
            // The face must be at least 1 longer than the soffit, to leave 0.5 at each end.
            if (f.Len < len + 1f) continue;
            float depth = ctx.Range(2f, 3.5f);
            // With a face of length 5 and a soffit of length 3, mid falls between 2 and 3, so the
            // soffit stays 0.5 inside both ends.
            float mid = ctx.Range(len * 0.5f + 0.5f, f.Len - len * 0.5f - 0.5f);
            Rect r = WallPlan.FaceRect(f, mid - len * 0.5f, mid + len * 0.5f, 0f, depth);
            // The rectangle is only tested against the tile and the openings; the occupancy grid
            // is neither checked nor marked here.
            if (!ctx.Grid.InsideTile(r, 0f) || plan.HitsOpening(r, 0.8f)) continue;
            Vector2 c = r.center;
            // The box fills from the soffit underside y up to the ceiling, so it is centred
            // halfway between them and is drop tall.
            var center = new Vector3(c.x, (y + ctx.H) * 0.5f, c.y);
            var box = new Vector3(r.width, drop, r.height);
            ctx.Mesh(ctx.WallKey).BoxSides(center, box, ctx.WallV);
            ctx.Mesh(ctx.CeilingKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, y, false, 1.2f);
            ctx.Collider(center, box, 0f, null);
            ctx.NoPanelZones.Add(r);
            return true;
        }
        return false;
    }

    /// <summary>A railed-off hole in the floor.</summary>
    static bool Pit(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Small tiles are excluded.
        if (size == TileSize.Small) return false;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            // A failed RandomRect ends the feature at once rather than starting another attempt.
            if (!RandomRect(ctx, ctx.Range(2f, 3.2f), ctx.Range(2f, 3.2f), 0.9f, out var r)) return false;
            var outer = Grow(r, 0.14f);
            // The opening test and the claim use the grown rectangle, so the ring where the
            // railing stands is also kept clear; Claim runs only when the opening test passes.
            if (plan.HitsOpening(outer, 0.9f) || !Claim(ctx, outer)) continue;
            // The void surface covers only the inner hole, at VoidLift.
            ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift, true, 1f);
            Railing(ctx, outer);
            return true;
        }
        return false;
    }

    /// <summary>A puddle on the floor, with damp stains creeping up nearby walls.</summary>
    static bool WetFloor(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            float rad = ctx.Range(0.9f, 1.8f);
            // The test rectangle is the square that bounds a puddle of radius rad.
            if (!RandomRect(ctx, 2f * rad, 2f * rad, 0.6f, out var r)) return false;
            // The puddle area must be walkable and clear of openings, but it is not claimed.
            if (plan.HitsOpening(r, 0.4f) || !ctx.Grid.IsWalkable(r)) continue;
            Blob(ctx, ctx.Mesh(Key(WaterKey, VoidKey)), r.center, rad, DecalLift, 16, Vector3.up);
            // One or two stains.
            int stains = ctx.RangeInt(1, 3);
            for (int i = 0; i < stains; i++)
            {
                var f = PickFace(ctx, plan, 1.2f, false);
                // If no face qualifies, the stains stop, but the puddle already drawn still counts
                // as placed.
                if (f == null) break;
                float len = ctx.Range(1f, 2.2f);
                // A stain with no free span is skipped, and the next one is still tried.
                if (!FindSpan(ctx, plan, f, len, 0.135f, 1f, 0.1f, out float s)) continue;
                // The wall band from 0.135 to 1 is claimed before drawing, so later wall features
                // avoid the stain.
                plan.ClaimWall(f, s, s + len, 0.135f, 1f);
                StainBand(ctx.Mesh(Key(StainKey, VoidKey)), f, s, s + len, ctx.Range(0.4f, 0.8f), ctx.Range(0f, 6f));
            }
            return true;
        }
        return false;
    }

    /// <summary>A square of dead ceiling panels around a single lit one, with its own light anchor.</summary>
    static bool ColumnOfLight(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size == TileSize.Small || ctx.H < DoorH) return false;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // A 2.6 square holds a 2 by 2 grid of 1.3 cells.
            if (!RandomRect(ctx, 2.6f, 2.6f, 0.9f, out var r)) return false;
            // Openings are tested against the square grown by 0.4, so the feature keeps extra
            // distance from doorways.
            if (plan.HitsOpening(Grow(r, 0.4f), 0.2f) || !ctx.Grid.IsWalkable(r)) continue;
            Vector2 c = r.center;
            // Reserves a 2.4 square around the centre, slightly inside the 2.6 test square.
            ctx.Grid.Mark(new Rect(c.x - 1.2f, c.y - 1.2f, 2.4f, 2.4f), Cell.Reserved);
            ctx.NoPanelZones.Add(r);
            var dead = ctx.Mesh(ctx.Biome.DeadPanelKey);
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Each dead panel is inset 0.05 in its 1.3 cell, making it 1.2 wide; cell (1,
                    // 0) spans xMin + 1.35 to xMin + 2.55.
                    float x = r.xMin + i * 1.3f;
                    float z = r.yMin + j * 1.3f;
                    dead.FlatRectUnit(x + 0.05f, z + 0.05f, x + 1.25f, z + 1.25f, ctx.H - 0.01f, false);
                }
            }
            // The lit panel, 0.6 by 1.2, sits across the seam at the centre, 0.002 lower than the
            // dead panels, so it shows in front where they overlap.
            ctx.Mesh(ctx.Biome.PanelKey).FlatRectUnit(c.x - 0.3f, c.y - 0.6f, c.x + 0.3f, c.y + 0.6f, ctx.H - 0.012f, false);
            ctx.Child("LightAnchor_Column", new Vector3(c.x, ctx.H - 0.03f, c.y), null, null);
            return true;
        }
        return false;
    }

    /// <summary>A corridor painted onto a wall: nested outlines shrinking toward a dark end.</summary>
    static bool CorridorIllusion(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The drawing is capped at 3.6 and kept 0.5 below the ceiling, and it needs at least 3 of
        // height.
        float top = Mathf.Min(ctx.H - 0.5f, 3.6f);
        if (top < 3f) return false;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // The face must be 3.4 long: the 2.6 span plus 0.8.
            var f = PickFace(ctx, plan, 2.6f + 0.8f, false);
            if (f == null) return false;
            if (!FindSpan(ctx, plan, f, 2.6f, 0f, top + 0.05f, 0.3f, out float s)) continue;
            plan.ClaimWall(f, s, s + 2.6f, 0f, top + 0.05f);
            // The mouth is inset 0.2 from each end of the claimed span, so it is 2.2 wide and runs
            // from the floor to top.
            Rect mouth = Rect.MinMaxRect(s + 0.2f, 0f, s + 2.6f - 0.2f, top);
            // Lines converge on the horizontal centre of the span, at 0.45 of the drawing height.
            var vanish = new Vector2(s + 1.3f, top * 0.45f);
            var rings = new List<Rect>();
            for (int i = 0; i < 5; i++)
            {
                // t runs from about 0.142 (i 0) to about 0.708 (i 4), so the innermost ring keeps
                // about 29% of the mouth size.
                float t = (i + 1) / 6f * 0.85f;
                rings.Add(Rect.MinMaxRect(Mathf.Lerp(mouth.xMin, vanish.x, t), Mathf.Lerp(mouth.yMin, vanish.y, t),
                    Mathf.Lerp(mouth.xMax, vanish.x, t), Mathf.Lerp(mouth.yMax, vanish.y, t)));
            }
            Rect end = rings[4];
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // The dark end sits 0.004 off the face, less than the outlines' 0.012, so the outlines
            // show in front of it.
            FaceQuad(ctx.Mesh(VoidKey), f, end.xMin, end.xMax, end.yMin, end.yMax, 0.004f, false);
            foreach (var ring in rings)
                FaceOutline(trim, f, ring.xMin, ring.xMax, ring.yMin, ring.yMax, 0.1f, 0.012f);
            // These four lines join each mouth corner to the matching corner of the end ring, like
            // the edges of a receding hallway.
            FaceLine(trim, f, new Vector2(mouth.xMin, mouth.yMin), new Vector2(end.xMin, end.yMin), 0.05f, 0.012f);
            FaceLine(trim, f, new Vector2(mouth.xMax, mouth.yMin), new Vector2(end.xMax, end.yMin), 0.05f, 0.012f);
            FaceLine(trim, f, new Vector2(mouth.xMin, mouth.yMax), new Vector2(end.xMin, end.yMax), 0.05f, 0.012f);
            FaceLine(trim, f, new Vector2(mouth.xMax, mouth.yMax), new Vector2(end.xMax, end.yMax), 0.05f, 0.012f);
            return true;
        }
        return false;
    }

    /// <summary>A small walled room standing inside a large tile, with one framed doorway.</summary>
    static bool RoomInRoom(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Large tiles only, with at least 4 of ceiling height; the wall top then lies between 3.4
        // and 3.6.
        if (size != TileSize.Large || ctx.H < 4f) return false;
        float top = Mathf.Min(ctx.H - 0.6f, 3.6f);
        for (int attempt = 0; attempt < 20; attempt++)
        {
            float hw = ctx.Range(1.6f, 2.2f);
            float hd = ctx.Range(1.6f, 2.2f);
            // The rectangle is 0.4 larger than the interior on each axis, leaving room for a 0.2
            // wall on every side.
            if (!RandomRect(ctx, 2f * hw + 0.4f, 2f * hd + 0.4f, 0.9f, out var r)) return false;
            var outer = Grow(r, 0.15f);
            if (plan.HitsOpening(outer, 0.8f) || !Claim(ctx, outer)) continue;
            float cx = r.center.x, cz = r.center.y;
            float x0 = cx - hw, x1 = cx + hw, z0 = cz - hd, z1 = cz + hd;
            // Each normal points from its wall line toward the room centre. The two X faces start
            // 0.2 beyond the corners and run 2·hw + 0.4, while the two Z faces run only the
            // interior depth 2·hd.
            WallFace[] faces =
            {
                new WallFace { O = new Vector3(x0 - 0.2f, 0f, z1), N = new Vector3(0f, 0f, -1f), A = new Vector3(1f, 0f, 0f), Len = 2f * hw + 0.4f },
                new WallFace { O = new Vector3(x1 + 0.2f, 0f, z0), N = new Vector3(0f, 0f, 1f), A = new Vector3(-1f, 0f, 0f), Len = 2f * hw + 0.4f },
                new WallFace { O = new Vector3(x1, 0f, z1), N = new Vector3(-1f, 0f, 0f), A = new Vector3(0f, 0f, -1f), Len = 2f * hd },
                new WallFace { O = new Vector3(x0, 0f, z0), N = new Vector3(1f, 0f, 0f), A = new Vector3(0f, 0f, 1f), Len = 2f * hd },
            };
            // One of the four faces gets the doorway.
            int door = ctx.RangeInt(0, 4);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            for (int i = 0; i < 4; i++)
            {
                var f = faces[i];
                if (i != door)
                {
                    WallSlab(ctx, f, 0f, f.Len, 0f, top, 0.2f);
                }
                else
                {
                    // The 1.5 wide opening is centred between 40% and 60% of the face; the
                    // shortest face is 3.2, so s0 stays above 0.5.
                    float mid = f.Len * ctx.Range(0.4f, 0.6f);
                    float s0 = mid - 0.75f, s1 = mid + 0.75f;
                    WallSlab(ctx, f, 0f, s0, 0f, top, 0.2f);
                    WallSlab(ctx, f, s1, f.Len, 0f, top, 0.2f);
                    // The piece above the door runs from DoorH to top; WallSlab drops it if top is
                    // not above DoorH.
                    WallSlab(ctx, f, s0, s1, DoorH, top, 0.2f);
                    TrimBuilder.Frame(trim, f, mid, 1.5f, 0f, DoorH, false, 0f);
                }
            }
            // The roof covers the outer footprint, walls included, at the wall top.
            ctx.Mesh(ctx.CeilingKey).FlatRect(x0 - 0.2f, z0 - 0.2f, x1 + 0.2f, z1 + 0.2f, top, false, 1.2f);
            return true;
        }
        return false;
    }

    /// <summary>A wall piece of thickness t behind a face, with its collider; slivers are skipped.</summary>
    static void WallSlab(TileBuildContext ctx, WallFace f, float s0, float s1, float y0, float y1, float t)
    {
        // Pieces thinner than 0.01 in length or height are skipped, so a zero-width side piece
        // produces no mesh and no collider.
        if (s1 - s0 < 0.01f || y1 - y0 < 0.01f) return;
        WallPlan.Piece(ctx.Mesh(ctx.WallKey), f, s0, s1, y0, y1, -t, 0f);
        // The collider is centred mid-span, half the thickness behind the face and at mid-height,
        // and turned to the face axis.
        Vector3 c = f.Point((s0 + s1) * 0.5f, -t * 0.5f, (y0 + y1) * 0.5f);
        ctx.Collider(c, new Vector3(s1 - s0, y1 - y0, t), WallPlan.Yaw(f.A), null);
    }

    /// <summary>A framed doorway on a wall that opens onto nothing.</summary>
    static bool DoorwayToWall(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Needs 3.9 of ceiling height.
        if (ctx.H < 3.9f) return false;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            var f = PickFace(ctx, plan, 2.7f, true);
            if (f == null) return false;
            // The span is 1.5 wide and runs from the floor to DoorH + CurbH.
            if (!FindSpan(ctx, plan, f, 1.5f, 0f, DoorH + CurbH, 0.3f, out float s)) continue;
            float cs = s + 0.75f;
            // The floor strip in front of the doorway, 0.3 wider than it at each end, must be
            // walkable.
            if (!ctx.Grid.IsWalkable(WallPlan.FaceRect(f, cs - 0.75f - 0.3f, cs + 0.75f + 0.3f, 0.1f, 1.2f))) continue;
            // The wall is claimed only after the floor test passes.
            plan.ClaimWall(f, s, s + 1.5f, 0f, DoorH + CurbH);
            TrimBuilder.Frame(ctx.Mesh(ctx.Biome.TrimKey), f, cs, 1.5f, 0f, DoorH, false, 0f);
            // The opening is filled with void 0.006 off the face.
            FaceQuad(ctx.Mesh(VoidKey), f, s, s + 1.5f, 0f, DoorH, 0.006f, false);
            return true;
        }
        return false;
    }

    /// <summary>A railed hole in the floor with nested outlines suggesting steps going down.</summary>
    static bool StairsDown(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (size == TileSize.Small) return false;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // The hole is 2 to 2.6 by 2.6 to 3.6.
            if (!RandomRect(ctx, ctx.Range(2f, 2.6f), ctx.Range(2.6f, 3.6f), 0.9f, out var r)) return false;
            var outer = Grow(r, 0.14f);
            if (plan.HitsOpening(outer, 0.9f) || !Claim(ctx, outer)) continue;
            ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift, true, 1f);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            // Three outlines come from growing the hole by -0.35, -0.7 and -1.05. Each lies 0.001
            // higher than the one before (0.005, 0.006, 0.007), so the inner ones show in front.
            for (int i = 1; i <= 3; i++)
                FlatOutline(trim, Grow(r, -i * 0.35f), 0.06f, 0.004f + 0.001f * i);
            Railing(ctx, outer);
            return true;
        }
        return false;
    }

    /// <summary>A dark opening in the ceiling, boxed in by short walls hanging below it.</summary>
    static bool CeilingShaft(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < 3.9f || size == TileSize.Small) return false;
        // The shaft's walls hang from just under the ceiling (PanelLift) down to 0.6 below it.
        float top = ctx.H - PanelLift;
        float bottom = ctx.H - 0.6f;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (!RandomRect(ctx, ctx.Range(2f, 3f), ctx.Range(2f, 3f), 0.6f, out var r)) return false;
            // The floor grid is not claimed here, only the openings are tested.
            if (plan.HitsOpening(Grow(r, 0.2f), 0.5f)) continue;
            // The shaft's footprint is added to NoPanelZones.
            ctx.NoPanelZones.Add(r);
            ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, top, false, 1f);
            var wall = ctx.Mesh(ctx.WallKey);
            float cx = r.center.x, cz = r.center.y;
            float h = top - bottom, y = (top + bottom) * 0.5f;
            // The walls on the two Z sides are r.width + 0.4 long and so cover the corners; the
            // walls on the X sides span only r.height.
            wall.SolidBox(new Vector3(cx, y, r.yMin - 0.1f), new Vector3(r.width + 0.4f, h, 0.2f), 0f, 1f, false, true);
            wall.SolidBox(new Vector3(cx, y, r.yMax + 0.1f), new Vector3(r.width + 0.4f, h, 0.2f), 0f, 1f, false, true);
            wall.SolidBox(new Vector3(r.xMin - 0.1f, y, cz), new Vector3(0.2f, h, r.height), 0f, 1f, false, true);
            wall.SolidBox(new Vector3(r.xMax + 0.1f, y, cz), new Vector3(0.2f, h, r.height), 0f, 1f, false, true);
            return true;
        }
        return false;
    }

    /// <summary>A framed window on a wall with nothing behind it.</summary>
    static bool WindowToNowhere(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The window top at 2.7 needs 0.6 of ceiling above it.
        if (ctx.H < 2.7f + 0.6f) return false;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            var f = PickFace(ctx, plan, 3f, true);
            if (f == null) return false;
            // The span is 2.2 wide and claims from CurbH below the sill at 1.1 to CurbH above the
            // head at 2.7.
            if (!FindSpan(ctx, plan, f, 2.2f, 1.1f - CurbH, 2.7f + CurbH, 0.3f, out float s)) continue;
            plan.ClaimWall(f, s, s + 2.2f, 1.1f - CurbH, 2.7f + CurbH);
            float cs = s + 1.1f;
            if (TrimBuilder.WhiteWindows(ctx))
            {
                var white = ctx.Mesh("feat_window_white");
                TrimBuilder.Frame(white, f, cs, 2.2f, 1.1f, 2.7f, true, 0.006f);
                // The void is inset 0.05 inside the frame at each end.
                FaceQuad(ctx.Mesh(VoidKey), f, s + 0.05f, s + 2.2f - 0.05f, 1.1f, 2.7f, PanelLift, false);
                TrimBuilder.Sashes(white, f, cs, 2.2f - 0.1f, 1.1f, 2.7f, 0.045f);
                return true;
            }
            TrimBuilder.Frame(ctx.Mesh("feat_glass_frame"), f, cs, 2.2f, 1.1f, 2.7f, true, 0f);
            FaceQuad(ctx.Mesh(VoidKey), f, s + 0.05f, s + 2.2f - 0.05f, 1.1f, 2.7f, PanelLift, false);
            // The horizontal bar sits at the window's mid-height of 1.9 and is 0.05 tall.
            float mullion = (1.1f + 2.7f) * 0.5f;
            FaceQuad(ctx.Mesh("feat_glass_frame"), f, s + 0.05f, s + 2.2f - 0.05f, mullion - 0.025f, mullion + 0.025f, 0.025f, false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tries shift features in random order until the target count succeeds or the pool runs out,
    /// then makes sure every shift variant exists.
    /// </summary>
    static void PlaceShiftDecor(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The pool is a copy, so the shuffle does not reorder ShiftFns.
        var pool = new List<FeatureFn>(ShiftFns);
        Shuffle(ctx, pool);
        int want = ctx.RangeInt(1, 4);   // up to three props
        int done = 0;
        // When the biome has NoVoids, void features are filtered out. Each feature is tried at
        // most once, and only successes count toward want.
        foreach (var f in pool.Where(f => !ctx.Biome.NoVoids || !IsVoidFeature(f)))
        {
            if (done >= want) break;
            if (f(ctx, plan, size)) done++;
        }
        // Runs whether or not any feature was placed.
        EnsureShiftGroups(ctx);
    }

    /// <summary>
    /// Gives every shift variant a degenerate, camera-invisible wall quad so that its group
    /// exists even when nothing was placed in it.
    /// </summary>
    static void EnsureShiftGroups(TileBuildContext ctx)
    {
        // Variants 0, 1 and 2 are the indices used by the shift features; each quad is 0.0001 on a
        // side.
        for (int i = 0; i < 3; i++)
            ctx.ShiftMesh(i, ctx.WallKey).Quad(Vector3.zero,
                new Vector3(0.0001f, 0f, 0f), new Vector3(0.0001f, 0f, 0.0001f),
                new Vector3(0f, 0f, 0.0001f), Vector3.up,
                Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
    }

    /// <summary>A framed door slab with its hardware on a wall face.</summary>
    static bool ShiftDoorAppears(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        if (ctx.H < DoorH + 0.6f) return false;
        var f = PickFace(ctx, plan, 2.5f, false);
        if (f == null) return false;
        // A single try: failure to find a span returns false at once.
        if (!FindSpan(ctx, plan, f, 1.5f, 0f, DoorH + CurbH, 0.3f, out float s)) return false;
        plan.ClaimWall(f, s, s + 1.5f, 0f, DoorH + CurbH);
        float cs = s + 0.75f;
        // v is 1 or 2, so the door appears in one of those variants and never in variant 0.
        int v = ctx.RangeInt(1, 3);
        var (faceKey, slabKey, knobKey, knobSize, knobShift) = FakeDoorStyle(ctx);
        WallPlan.Piece(ctx.ShiftMesh(v, slabKey), f, s, s + 1.5f, 0f, DoorH, 0f, SlabD);
        // The door face sits 0.052 off the wall, just in front of the slab.
        FaceQuad(ctx.ShiftMesh(v, faceKey), f, s, s + 1.5f, 0f, DoorH, 0.052f, true);
        TrimBuilder.Frame(ctx.ShiftMesh(v, ctx.Biome.TrimKey), f, cs, 1.5f, 0f, DoorH, false, 0f);
        // Two knobs at heights 1.25 and 0.95, placed 0.54 plus the style shift from the door
        // centre and 0.085 off the face.
        foreach (float z in new[] { 1.25f, 0.95f })
            ctx.ShiftMesh(v, knobKey).SolidBox(f.Point(cs + 0.54f + knobShift, 0.085f, z), knobSize, WallPlan.Yaw(f.A), 1f, true, false);
        return true;
    }

    /// <summary>
    /// Places a poster in variant 0 and, if a second spot is found, another in variant 1; it
    /// returns true even if the second fails.
    /// </summary>
    static bool ShiftPosterMoves(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var f = PickFace(ctx, plan, 1.41f, false);
        if (f == null || !FindSpan(ctx, plan, f, 0.81f, 0.95f, 2.27f, WallBand, out float s)) return false;
        // The claim runs 0.05 beyond the poster, which spans 1 to 2.22 in height.
        plan.ClaimWall(f, s, s + 0.81f, 0.95f, 2.27f);
        FaceQuad(ctx.ShiftMesh(0, Key(PosterKey, PaperKey)), f, s, s + 0.81f, 1f, 2.22f, 0.01f, true);
        var f2 = PickFace(ctx, plan, 1.41f, false);
        if (f2 != null && FindSpan(ctx, plan, f2, 0.81f, 0.95f, 2.27f, WallBand, out float s2))
        {
            plan.ClaimWall(f2, s2, s2 + 0.81f, 0.95f, 2.27f);
            FaceQuad(ctx.ShiftMesh(1, Key(PosterKey, PaperKey)), f2, s2, s2 + 0.81f, 1f, 2.22f, 0.01f, true);
        }
        return true;
    }

    /// <summary>A patch of ceiling goes dark.</summary>
    static bool ShiftCeilingLoss(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Patch sizes are counted in 0.6 ceiling cells; for example, {2, 3} gives a 1.2 by 1.8
        // patch.
        int[,] dims = { { 1, 2 }, { 2, 1 }, { 1, 3 }, { 3, 1 }, { 2, 2 }, { 2, 3 }, { 3, 2 } };
        int i = ctx.RangeInt(0, dims.GetLength(0));
        float w = dims[i, 0] * 0.6f, d = dims[i, 1] * 0.6f;
        if (!RandomRect(ctx, w, d, Tread, out var r)) return false;
        // The dark patch exists only in variant 2.
        ctx.ShiftMesh(2, VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, ctx.H - PanelLift, false, 1f);
        return true;
    }

    /// <summary>
    /// A stain band along a wall that sits at a different height in each shift variant.
    /// </summary>
    static bool ShiftStainGrows(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var f = PickFace(ctx, plan, 1.5f, false);
        if (f == null) return false;
        // The stain length ranges from BrickUv to 2.
        float len = ctx.Range(BrickUv, 2f);
        if (!FindSpan(ctx, plan, f, len, 0f, 1.5f, CurbH, out float s)) return false;
        plan.ClaimWall(f, s, s + len, 0f, 1.5f);
        // The same cyy is used in every variant, so only the height of the band changes between
        // them.
        float cyy = ctx.Range(0f, 6f);
        float[] hs = { OutpostWall, 0.8f, 1.35f };
        for (int k = 0; k < 3; k++)
            StainBand(ctx.ShiftMesh(k, Key(StainKey, VoidKey)), f, s, s + len, hs[k], cyy);
        return true;
    }

    /// <summary>
    /// Darkens 2 or 3 ceiling panels, or fewer if fewer panel cells exist, in variant 1 only.
    /// </summary>
    static bool ShiftDeadPanels(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var cells = PanelCells(ctx);
        if (cells.Count == 0) return false;
        Shuffle(ctx, cells);
        int k = Mathf.Min(cells.Count, ctx.RangeInt(2, 4));
        var m = ctx.ShiftMesh(1, ctx.Biome.DeadPanelKey);
        for (int i = 0; i < k; i++)
        {
            var c = cells[i];
            m.FlatRectUnit(c.x - 0.3f, c.y - 0.6f, c.x + 0.3f, c.y + 0.6f, ctx.H - PanelLift, false);
        }
        return true;
    }

    /// <summary>An exit sign that isn't where it usually is, so you look again twice.</summary>
    static bool ShiftSignMoves(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The sign spans 2.7 to 2.95 and needs 0.5 of headroom above that.
        if (ctx.H < 3.45f) return false;
        var f = PickFace(ctx, plan, 1.3f, false);
        if (f == null || !FindSpan(ctx, plan, f, 0.7f, 2.7f, 2.95f, 0.2f, out float s)) return false;
        plan.ClaimWall(f, s, s + 0.7f, 2.7f, 2.95f);
        // The sign appears in variant 0 and, if a second place is found, in variant 1.
        ExitSignBox(ctx, 0, f, s, 2.7f, 2.95f);
        var f2 = PickFace(ctx, plan, 1.3f, false);
        if (f2 != null && FindSpan(ctx, plan, f2, 0.7f, 2.7f, 2.95f, 0.2f, out float s2))
        {
            plan.ClaimWall(f2, s2, s2 + 0.7f, 2.7f, 2.95f);
            ExitSignBox(ctx, 1, f2, s2, 2.7f, 2.95f);
        }
        return true;
    }

    /// <summary>A backing plate and the sign face over it, in one shift variant.</summary>
    static void ExitSignBox(TileBuildContext ctx, int variant, WallFace f, float s0,
        float y0, float y1)
    {
        // The backing plate is 0.7 wide and 0.04 deep, centred 0.02 off the face so it spans 0 to
        // 0.04.
        ctx.ShiftMesh(variant, ctx.Biome.TrimKey).SolidBox(f.Point(s0 + 0.35f, 0.02f, (y0 + y1) * 0.5f),
            new Vector3(0.7f, y1 - y0, 0.04f), WallPlan.Yaw(f.A), 1f, true, false);
        // The sign face lies 0.041 off the wall, just in front of the plate, inset SlabD at each
        // end and 0.02 at top and bottom.
        FaceQuad(ctx.ShiftMesh(variant, Key(SignKey, MetalKey)), f,
                 s0 + SlabD, s0 + 0.7f - SlabD, y0 + 0.02f, y1 - 0.02f, 0.041f, true);
    }

    /// <summary>A framed doorway onto the void.</summary>
    static bool ShiftDoorwayAppears(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // Works like DoorwayToWall, but with one try, no test of the floor in front, and output
        // only in variant 2.
        if (ctx.H < 3.9f) return false;
        var f = PickFace(ctx, plan, 2.7f, true);
        if (f == null) return false;
        if (!FindSpan(ctx, plan, f, 1.5f, 0f, DoorH + CurbH, 0.3f, out float s)) return false;
        plan.ClaimWall(f, s, s + 1.5f, 0f, DoorH + CurbH);
        float cs = s + 0.75f;
        TrimBuilder.Frame(ctx.ShiftMesh(2, ctx.Biome.TrimKey), f, cs, 1.5f, 0f, DoorH, false, 0f);
        FaceQuad(ctx.ShiftMesh(2, VoidKey), f, s, s + 1.5f, 0f, DoorH, 0.006f, false);
        return true;
    }
}
