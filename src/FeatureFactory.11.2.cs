/*
 * Builds wall features and office dressing for a tile. Each builder picks a wall face from the
 * WallPlan and tests a candidate spot against the walk grid, existing openings and doorways. It
 * then adds geometry to keyed MeshBuilders and box colliders through the TileBuildContext. A
 * builder that succeeds records the space it used: it marks grid cells blocked, adds no-panel
 * rectangles and claims wall ranges in the plan, so the order the builders run in decides which
 * feature gets a spot. Random choices go through ctx.Range, ctx.Chance and ctx.RangeInt, and
 * ApplyOffice and OfficeStructure decide which office builders run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

//! wall features and office dressing
internal static partial class FeatureFactory
{
    //! one wall alcove: two curbs, the sill and the lintel around the opening
    static bool WallAlcove(TileBuildContext ctx, WallPlan plan)
    {
        float H = ctx.H;
        // Up to eight candidate spots are tried; a spot that fails any test just moves on to the
        // next try, and one that passes builds the alcove and returns true at once.
        for (int tries = 0; tries < 8; tries++)
        {
            MeshBuilder wall;
            float yaw;
            // A null face means there is nothing left to pick, so the method gives up instead of
            // spending the remaining tries.
            WallFace f = PickFace(ctx, plan, 5f, true);
            if (f == null)
                return false;

            float depth = ctx.Range(Tread * 1.25f, Tread * 1.75f);
            // Block captures wall and yaw, which are only assigned further down, so it must not be
            // called before the placement tests have passed.
            void Block(float s0, float s1, float yb, float yt, bool top, bool bottom)
            {
                // Pieces thinner than a centimetre are skipped: for a door the sill runs from 0 to
                // 0 and produces no geometry or collider.
                if (yt - yb < 0.01f)
                    return;
                // Collider centre in face coordinates: middle of the span along the wall, half the
                // depth out from it, middle of the height band.
                var c3 = f.Point((s0 + s1) / 2f, depth / 2f, (yb + yt) / 2f);
                var size = new Vector3(s1 - s0, yt - yb, depth);
                PaperBox(ctx, wall, f, s0, s1, depth, yb, yt, top, bottom);
                ctx.Collider(c3, size, yaw);
            }

            // opening width: step-through or a full playable doorway
            float curb = ctx.Range(Tread, 2f * Tread);
            float width = ctx.Range(1.8f, DoorH);
            float span = width + curb * 2f;
            // Door or window is chosen here, before the span search, so both cases share the same
            // width and span.
            bool door = ctx.Chance(0.45f);
            float sill = door ? 0f : ctx.Range(0.85f, 1.15f);
            // Door openings get a lintel of 2.3 to 2.8; a window's lintel is its sill plus a
            // random opening height. With sill 1.0 and an opening of 1.5, the lintel sits at 2.5.
            float lintel = door ? ctx.Range(2.3f, 2.8f) : sill + ctx.Range(52f / 40f, 72f / 40f);
            // The lintel is clamped so at least 0.7 of wall stays above it; with H = 3.0 it can be
            // no higher than 2.3.
            lintel = Mathf.Min(lintel, H - 28f / 40f);

            // Besides the span search, the alcove must start at least 1 from each end of the face.
            // With span 2.6 on a 6-long face, s0a must lie between 1 and 2.4.
            if (!FindSpan(ctx, plan, f, span, 0f, H, 0.6f, out float s0a) || s0a < 1f || s0a + span > f.Len - 1f)
                continue;

            // the hole plus clearance around the curbs: no other opening of any kind may sit there
            Vector3 A = f.Point(s0a, CurbH, 0f), B = f.Point(s0a + span, depth + CurbH, 0f);
            // Building the world-space rectangle from min/max of the two corners makes it
            // axis-aligned whatever way the face points.
            Rect hole = Rect.MinMaxRect(Mathf.Min(A.x, B.x), Mathf.Min(A.z, B.z), Mathf.Max(A.x, B.x), Mathf.Max(A.z, B.z));
            // All three tests must pass: the cells are free, the plan reports no other opening
            // overlapping the hole, and tile doorways stay clear of the hole grown by 0.3 on each
            // side.
            if (!ctx.Grid.IsFree(hole) || plan.HitsOpening(hole, BrickUv) || !TileFactory.DoorwaysClear(ctx.Spec, Grow(hole, 12f / 40f)))
                continue;

            yaw = WallPlan.Yaw(f.A);
            wall = ctx.Mesh(ctx.WallKey);
            var trim = ctx.Mesh(ctx.Biome.TrimKey);
            float xc8 = s0a + curb;
            float xg8 = s0a + span - curb;

            // Sill runs the full span and gets a top cap. The curbs stand on the sill up to the
            // ceiling. The lintel fills only the gap between the curbs and gets a bottom cap, so
            // the four blocks never overlap.
            Block(s0a, s0a + span, 0f, sill, true, false);         // sill
            Block(s0a, xc8, sill, H, false, false);                // left curb
            Block(xg8, s0a + span, sill, H, false, false);         // right curb
            Block(xc8, xg8, lintel, H, false, true);               // lintel

            // Only the door case needs a floor through the opening, because a window's sill block
            // covers that strip.
            if (door)
                ctx.Mesh(ctx.FloorKey).Quad(                       // floor through the opening
                    f.Point(xc8, 0f, VoidLift), f.Point(xc8, depth, VoidLift),
                    f.Point(xg8, depth, VoidLift), f.Point(xg8, 0f, VoidLift),
                    Vector3.up, Vector2.zero, new Vector2(0f, depth / 2f), new Vector2(width / 2f, depth / 2f), new Vector2(width / 2f, 0f));

            // trim along the floor edges of the opening
            if (door)
            {
                // For a door the trim runs across each curb face and along the back of the opening
                // at the wall plane, leaving the walkway between the curbs open at the front.
                trim.SolidBox(f.Point(s0a + curb / 2f, depth + 0.01f, 1.35f / 20f), new Vector3(curb + SunPaintingChance, 0.135f, PanelLift), yaw, 1f, true, false);
                trim.SolidBox(f.Point(s0a + span - curb / 2f, depth + 0.01f, 1.35f / 20f), new Vector3(curb + SunPaintingChance, 0.135f, PanelLift), yaw, 1f, true, false);
                trim.SolidBox(f.Point((xc8 + xg8) / 2f, 0.012f, 1.35f / 20f), new Vector3(width, 0.135f, PanelLift), yaw, 1f, true, false);
            }
            else
            {
                // Without a door nothing passes through, so a single strip runs the whole front of
                // the block.
                trim.SolidBox(f.Point(s0a + span / 2f, depth + 0.01f, 1.35f / 20f), new Vector3(span + SunPaintingChance, 0.135f, PanelLift), yaw, 1f, true, false);
            }

            // trim on both outer side edges of the hole
            trim.SolidBox(f.Point(s0a - 0.01f, depth / 2f, 1.35f / 20f), new Vector3(PanelLift, 0.135f, depth), yaw, 1f, true, false);
            // These two strips sit 0.01 outside each end of the span, so they do not share faces
            // with the block's side panels.
            trim.SolidBox(f.Point(s0a + span + 0.01f, depth / 2f, 1.35f / 20f), new Vector3(PanelLift, 0.135f, depth), yaw, 1f, true, false);

            // a sill without a door gets a wooden board on top
            if (!door)
                ctx.Mesh(WoodKey).SolidBox(
                    f.Point((xc8 + xg8) / 2f, depth / 2f + PanelLift * 0.75f, sill + PanelLift * 0.75f),
                    new Vector3(width + SunPaintingChance, PanelLift * 1.5f, depth + PanelLift * 1.5f), yaw, 1f, true, true);


            // Recording the hole in the grid, in the no-panel zones (grown by 0.3) and as a
            // full-height wall claim keeps later builders from placing anything over the alcove.
            ctx.Grid.Mark(hole, Cell.Blocked);
            ctx.NoPanelZones.Add(Rect.MinMaxRect(hole.xMin - 0.3f, hole.yMin - 0.3f, hole.xMax + 0.3f, hole.yMax + 0.3f));
            plan.ClaimWall(f, s0a, s0a + span, 0f, H);

            // the void wall is blank and the whole room sees it: dress it around the opening
            if (door && ctx.Chance(OutpostWall))
            {
                var rad = HomePieces.Radiator(ctx);
                // The radiator is only placed if, scaled up by 1.35, it still fits in the opening
                // width less 0.3 and within the alcove depth; otherwise the alcove stays bare.
                if (rad != null && !rad.IsEmpty && rad.HalfX * 2f * 1.35f < width - 0.3f && rad.HalfZ * 2f * 1.35f < depth)
                {
                    // Centred in the opening with up to 15% of the width as sideways jitter, and
                    // set out from the wall by the radiator's scaled half-depth so its back clears
                    // the wall.
                    var p = f.Point((xc8 + xg8) / 2f + ctx.Range(-width * 0.15f, width * 0.15f), rad.HalfZ * 1.35f + SunPaintingChance, 0f);
                    FurnitureFactory.PlaceFixed(ctx, rad, new Vector2(p.x, p.z), Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg);
                }
            }
            return true;
        }
        // Reached only after all eight tries failed.
        return false;
    }

    //! wall bulkhead: a header that runs the full length of a wall under the ceiling
    static bool WallBulkhead(TileBuildContext ctx, WallPlan plan, float outScale)
    {
        float H = ctx.H;
        // The depth is capped so the underside stays 0.12 above FrontDoorTop. With H = 3.0 and a
        // random depth of 0.4, dy0 becomes 2.6, unless the cap is lower.
        float depth = Mathf.Min(ctx.Range(3f / 10f, 5f / 10f), H - FrontDoorTop - 0.12f);
        if (depth < WallBand)//only a header 25 cm or deeper is worth building
            return false;
        float dy0 = H - depth;

        for (int tries = 0; tries < 6; tries++)
        {
            WallFace f = PickFace(ctx, plan, 5f, true);
            if (f == null)
                return false;

            // Thickness out from the wall is scaled by outScale, so callers can make the header
            // project further or less.
            float td = ctx.Range(1f / 2f, 1f) * outScale;
            // The whole face length must be free from just under the header (0.1 below dy0) up to
            // the ceiling; a partly used face is rejected rather than shortened.
            if (!plan.WallFree(f, 0f, f.Len, dy0 - 0.1f, H, 0f, 0f))
                continue;

            float yaw = WallPlan.Yaw(f.A);

            // bulkhead panel with its underside and collider
            var bp = f.Point(f.Len / 2f, td / 2f, dy0 + depth / 2f);
            var bs = new Vector3(f.Len, depth, td);
            // PaperBox gets no caps because the ceiling closes the top and the underside is added
            // separately as a ceiling-material quad.
            PaperBox(ctx, ctx.Mesh(ctx.WallKey), f, 0f, f.Len, td, dy0, H, false, false);
            var ba = f.Point(0f, 0f, dy0);
            var bb = f.Point(f.Len, 0f, dy0);
            var bc = f.Point(f.Len, td, dy0);
            var bd = f.Point(0f, td, dy0);
            // Underside UVs come from world x and z divided by BrickUv, so the texture lines up
            // across neighbouring pieces no matter where the header lies.
            ctx.Mesh(ctx.CeilingKey).Quad(ba, bb, bc, bd, Vector3.down,
                new Vector2(ba.x, ba.z) / BrickUv, new Vector2(bb.x, bb.z) / BrickUv, new Vector2(bc.x, bc.z) / BrickUv, new Vector2(bd.x, bd.z) / BrickUv);
            ctx.Collider(bp, bs, yaw);

            // no-panel zone under the bulkhead and 0.3 m in front of it
            var zLo = f.Point(0f, 0f, 0f);
            // Zone covers the full face length from the wall out to the header's front plus 0.3,
            // on the floor plane.
            var zHi = f.Point(f.Len, td + 0.3f, 0f);
            ctx.NoPanelZones.Add(Rect.MinMaxRect(
                Mathf.Min(zLo.x, zHi.x), Mathf.Min(zLo.z, zHi.z),
                Mathf.Max(zLo.x, zHi.x), Mathf.Max(zLo.z, zHi.z)));

            // The claim starts 0.1 below the header, matching the band tested by WallFree above.
            plan.ClaimWall(f, 0f, f.Len, dy0 - 0.1f, H);
            return true;
        }
        return false;
    }

    //! open box of wall panels in front of a wall face, with optional top and bottom caps
    static void PaperBox(TileBuildContext ctx, MeshBuilder mb, WallFace f, float s0, float s1, float depth, float yb, float yt, bool top, bool bottom)
    {
        float v = ctx.WallV;
        // Only the front and the two ends are emitted; the back lies against the wall face and is
        // never seen.
        Geo.Panel(mb, f.Point(s0, depth, 0f), f.Point(s1, depth, 0f), yb, yt, yb, yt, f.N, v);
        // End panels are wound in opposite directions (wall-to-front at s0, front-to-wall at s1),
        // so their normals -A and A both point out of the box.
        Geo.Panel(mb, f.Point(s0, 0f, 0f), f.Point(s0, depth, 0f), yb, yt, yb, yt, -f.A, v);
        Geo.Panel(mb, f.Point(s1, depth, 0f), f.Point(s1, 0f, 0f), yb, yt, yb, yt, f.A, v);
        // Cap UVs are half the box's size in each direction, so a 2 by 0.5 cap maps to 1 by 0.25.
        if (top)
            mb.Quad(
                f.Point(s0, 0f, yt), f.Point(s0, depth, yt), f.Point(s1, depth, yt), f.Point(s1, 0f, yt),
                Vector3.up, Vector2.zero, new Vector2(0f, depth / 2f), new Vector2((s1 - s0) / 2f, depth / 2f), new Vector2((s1 - s0) / 2f, 0f));
        if (bottom)
            mb.Quad(
                f.Point(s0, 0f, yb), f.Point(s0, depth, yb), f.Point(s1, depth, yb), f.Point(s1, 0f, yb),
                Vector3.down, Vector2.zero, new Vector2(0f, depth / 2f), new Vector2((s1 - s0) / 2f, depth / 2f), new Vector2((s1 - s0) / 2f, 0f));
    }

    //! office structure: the check-in desk where the tile asks for one
    static void OfficeStructure(TileBuildContext ctx, WallPlan plan)
    {
        // Nothing is built without the tag; a warning is logged only when the tag asks for a desk
        // and every corner failed.
        if (ctx.Spec.Tags.Contains(CheckInTag) && !CheckIn(ctx, plan))
            Plugin.Log.LogWarning($"[Office] {ctx.Root.name}: no free corner for the check-in desk.");
    }

    //! check-in desk: an L bench in a free corner
    static bool CheckIn(TileBuildContext ctx, WallPlan plan)
    {
        var spec = ctx.Spec;
        // Corner is inset 0.1 from the half extents, so the desk sits just inside the walls.
        float sx4 = ctx.HalfW - 0.1f, sz4 = ctx.HalfD - 0.1f;
        float H = ctx.H;
        // Shuffling makes the first corner that passes all tests a random one among those that
        // would work.
        var corners = new List<(float sx, float sz)> { (1f, 1f), (-1f, 1f), (1f, -1f), (-1f, -1f) };
        Shuffle(ctx, corners);

        foreach (var (sx, sz) in corners)
        {
            // Each corner touches two walls: A is the north or south wall, picked by the sign of
            // sz, and B is the east or west wall, picked by sx.
            Side sideA = sz > 0f ? Side.North : Side.South;
            Side sideB = sx > 0f ? Side.East : Side.West;

            // A corner is skipped if NearWall fails for doors, vents or fire exits, each checked
            // with its own clearance.
            if (!NearWall(spec.Doors, sideA, sideB, 3f, Tread + 1.7f, sx4, sz4)
            || !NearWall(spec.Vents, sideA, sideB, 3f, BrickUv, sx4, sz4)
            || !NearWall(spec.FireExits, sideA, sideB, 3f, 1.8f, sx4, sz4))
                continue;

            Vector3 corner = new (sx * sx4, 0f, sz * sz4);
            // ua and ub point from the corner into the room. For the north-east corner (1, 1) they
            // are (-1, 0, 0) and (0, 0, -1).
            Vector3 ua = new (-sx, 0f, 0f), ub = new (0f, 0f, -sz);

            // ua/ub: along / away from wall A
            Vector3 P(float a, float b, float h) => corner + ua * a + ub * b + Vector3.up * h;

            // Bench footprint in desk coordinates runs from (0.3, 0.3) to (CheckInA, CheckInB).
            var bt = P(0.3f, 0.3f, 0f);
            var bu = P(CheckInA, CheckInB, 0f);
            Rect bench = Rect.MinMaxRect(Mathf.Min(bt.x, bu.x), Mathf.Min(bt.z, bu.z), Mathf.Max(bt.x, bu.x), Mathf.Max(bt.z, bu.z));
            if (!ctx.Grid.IsWalkable(bench))
                continue;
            bool hitsPost = false;
            // An interior wall counts as hitting the bench if its midpoint or either end falls
            // inside the bench rectangle.
            foreach (var iw in spec.InteriorWalls)
                if (bench.Contains((iw.A + iw.B) * 0.5f) || bench.Contains(iw.A) || bench.Contains(iw.B))
                    hitsPost = true;
            if (hitsPost)
                continue;

            BuildCheckIn(ctx, plan, P, ua, ub, corner, sx, sz, sx4, sz4, H);
            // Grid blocking uses the bench grown by Tread, and the no-panel zone uses the bench
            // grown by 0.6, so panels stay further away than other blockers.
            ctx.Grid.Mark(Rect.MinMaxRect(bench.xMin - Tread, bench.yMin - Tread, bench.xMax + Tread, bench.yMax + Tread), Cell.Blocked);
            ctx.NoPanelZones.Add(Rect.MinMaxRect(bench.xMin - 6f / 10f, bench.yMin - 6f / 10f, bench.xMax + 6f / 10f, bench.yMax + 6f / 10f));

            // claim the perimeter walls along the desk so nothing else hangs there
            foreach (var face in plan.Faces)
                if (face.Perimeter)
                    for (float t = 0f; t < face.Len; t += WallBand * 2f)
                    {
                        // The wall is sampled in steps of 2·WallBand; each step is tested at its
                        // midpoint, on the wall plane.
                        var wp = face.Point(t + WallBand, 0f, 0f);
                        // va and vb are the sample's distances from the corner along ua and ub, in
                        // the same frame as the bench.
                        float va = Vector3.Dot(wp - corner, ua), vb = Vector3.Dot(wp - corner, ub);
                        // A step is claimed when its midpoint lies within the desk footprint,
                        // widened by 0.2 behind the corner and 0.5 past the far ends.
                        if (va > -0.2f && vb > -0.2f && va < CheckInA + 0.5f && vb < CheckInB + 0.5f)
                            plan.ClaimWall(face, t, t + WallBand * 2f, 0f, H);
                    }

            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: check-in desk in the {(sz > 0 ? "north" : "south")}-{(sx > 0 ? "east" : "west")} corner.");
            return true;
        }
        return false;
    }

    //! check-in desk body: two counter arms with monitors, chairs, a shelf, a speaker and a lowered ceiling with downlights
    static void BuildCheckIn(TileBuildContext ctx, WallPlan plan, System.Func<float, float, float, Vector3> P, Vector3 ua, Vector3 ub, Vector3 corner, float sx, float sz, float X, float Z, float H)
    {
        // Three points form an L outline in desk coordinates, and each pair of neighbours becomes
        // one counter arm; all are scaled by CheckInK.
        var an = new Vector2[] { new Vector2(6f, 3f) * CheckInK, new Vector2(3.2f, 3f) * CheckInK, new Vector2(1.15f, 5.05f) * CheckInK };

        var wv = ctx.Mesh("off_chairwood");
        var dk = ctx.Mesh(GapKey);
        var mg = ctx.Mesh("off_desk_white");
        var me = ctx.Mesh(MetalKey);
        var sc = ctx.Mesh("furn_screen");
        var pl = ctx.Mesh("furn_plastic");
        var pa = ctx.Mesh(PaperKey);
        // Reference point for orienting each arm's normal.
        var much = Vector2.zero;

        for (int i = 0; i + 1 < an.Length; i++)
        {
            Vector2 o = an[i], e = an[i + 1];
            var d = (e - o).normalized;
            var on = new Vector2(-d.y, d.x);
            // The normal is flipped if needed so it points from the origin toward the arm's
            // middle, which gives both arms a consistent front and back.
            if (Vector2.Dot(on, (o + e) / 2f - much) < 0f)
                on = -on;
            Vector2 dl = e - o;
            float span = dl.magnitude + 0.26f;
            // Each arm is 0.26 longer than its segment, and the shift by 0.13 keeps one end fixed.
            // Arm 0 starts at an[0] and runs 0.26 past an[1]; arm 1 starts 0.26 before an[1] and
            // ends at an[2], so the arms overlap at the joint.
            Vector2 mid = (o + e) / 2f + d * (i == 0 ? 0.13f : -0.13f);
            float caYaw;
            {
                // Yaw comes from the arm's direction in world space after mapping through P, so it
                // follows whichever corner was chosen.
                var tl = DeskPoint(P, e, 0f) - DeskPoint(P, o, 0f); var t = tl.normalized; caYaw = Mathf.Atan2(t.z, t.x) * -Mathf.Rad2Deg;
            }

            // kick plate, front panel and wood slats
            DeskSlab(dk, P, d, on, mid, caYaw, PanelLift, 0.41f, 0f, 0.12f, span - 0.04f, 0f, false);
            DeskSlab(dk, P, d, on, mid, caYaw, PanelLift, 0.445f, 0.12f, 1.38f, span - PanelLift, 0f, false);
            // Slats start at CurbH and repeat every 0.152. A slat is added only if 0.12 above its
            // start still stays at or below 1.36.
            for (float skin = CurbH; skin + 0.12f <= 1.36f; skin += 0.152f)
                DeskSlab(wv, P, d, on, mid, caYaw, 0.445f, 0.48f, skin, skin + 0.124f, span - PanelLift, 0f, true);

            // counter top with metal edges
            DeskSlab(me, P, d, on, mid, caYaw, 0f, 0.46f, 1.36f, 1.38f, span, 0f, false);
            DeskSlab(mg, P, d, on, mid, caYaw, -0.06f, 0.55f, 1.38f, 1.44f, span + 0.04f, 0f, true);
            DeskSlab(me, P, d, on, mid, caYaw, 0.55f, 0.558f, 1.376f, 1.442f, span + 0.04f, 0f, false);

            // work surface, back panel and legs
            DeskSlab(mg, P, d, on, mid, caYaw, -0.78f, 0f, 0.96f, 1f, span - 0.04f, 0f, true);
            DeskSlab(mg, P, d, on, mid, caYaw, -0.03f, 0f, 0f, 0.96f, span - 0.1f, 0f, false);
            // Leg count grows with length and is never below 2, so the spacing divisor stiff - 1
            // is never zero. For span 3.0: ceil(1.67) = 2, plus 1, gives three legs.
            int stiff = Mathf.Max(2, Mathf.CeilToInt(span / 1.8f) + 1);
            for (int bay = 0; bay < stiff; bay++)
            {
                // Legs are spread evenly from 0.12 inside one end to 0.12 inside the other.
                float aBay = -span / 2f + 0.12f + bay * (span - 0.24f) / (stiff - 1);
                DeskSlab(me, P, d, on, mid, caYaw, -0.74f, -0.68f, 0f, 0.96f, 0.06f, aBay, false);
            }

            // end panel
            float eAt2 = (i == 0) ? -span / 2f + 0.025f : span / 2f - 0.025f;
            // The end panel goes at the arm's free end: the start of arm 0 and the end of arm 1,
            // never at the joint.
            DeskSlab(mg, P, d, on, mid, caYaw, -0.79f, 0.5f, 0f, 1.38f, SlabD, eAt2, true);

            // monitors with stands, screens, keyboards and mice
            int brAll = (i == 0) ? 2 : 1;
            // Arm 0 gets two monitor sets at ±0.75 along the arm; arm 1 gets one centred set.
            for (int br = 0; br < brAll; br++)
            {
                float b2 = (brAll == 1) ? 0f : (br == 0) ? -0.75f : 0.75f;
                DeskSlab(dk, P, d, on, mid, caYaw, -0.3f, -0.08f, 1f, 1.02f, 0.26f, b2, true);
                DeskSlab(dk, P, d, on, mid, caYaw, -0.2f, -0.15f, 1.02f, 1.3f, 0.06f, b2, false);
                DeskSlab(dk, P, d, on, mid, caYaw, -0.24f, -0.19f, 1.22f, 1.68f, 0.76f, b2, true);
                DeskSlab(sc, P, d, on, mid, caYaw, -0.248f, -0.24f, 1.25f, 1.65f, 0.7f, b2, false);
                DeskSlab(pl, P, d, on, mid, caYaw, -0.6f, -0.42f, 1f, 1.03f, 0.6f, b2, true);
                // The mouse sits 0.48 along the arm from the keyboard centre.
                DeskSlab(pl, P, d, on, mid, caYaw, -0.58f, -0.48f, 1f, 1.03f, 0.08f, b2 + 0.48f, true);
            }

            // tray and bell on the first arm
            if (i == 0)
            {
                DeskSlab(dk, P, d, on, mid, caYaw, -0.62f, -0.38f, 1f, 1.08f, 0.27f, span / 2f - 0.55f, true);
                DeskSlab(dk, P, d, on, mid, caYaw, -0.62f, -0.56f, 1.06f, 1.12f, 0.27f, span / 2f - 0.55f, true);
                // The bell sits 0.8 in from the start of arm 0, on the counter top at 1.44.
                var bell = DeskPoint(P, mid + on * 0.43f + d * (-span / 2f + 0.8f), 1.44f);
                me.Cylinder(bell, 0.07f, 0.015f, 14, true, false, 1f);
                me.Cylinder(bell + Vector3.up * 0.015f, 0.06f, 0.06f, 14, true, false, 1f);
            }

            // loose papers on the work surface
            for (int k = ctx.RangeInt(1, 4); k > 0; k--)
                pa.SolidBox(DeskPoint(P, mid - on * ctx.Range(OutpostWall, 0.65f) + d * ctx.Range(-span / 2f + Tread, span / 2f - Tread), 1f + VoidLift * k),
                    new Vector3(0.28f, VoidLift, 0.38f),
                    caYaw + ctx.Range(-25f, 25f), 1f, true, false);
            // Two colliders per arm: one for the raised counter block, and one thin slab for the
            // work surface on the other side of the arm line.
            ctx.Collider(DeskPoint(P, mid + on * 0.275f, 0.72f), new Vector3(span, 1.44f, 0.55f), caYaw, null);
            ctx.Collider(DeskPoint(P, mid - on * 0.39f, 0.95f), new Vector3(span, 0.12f, 0.78f), caYaw, null);
        }

        // chairs at both arm ends
        Vector3 nv = (P(4.6f * CheckInK, 3f * CheckInK, 0f) - P(4.6f * CheckInK, 2f * CheckInK, 0f)).normalized;
        // nv works out to ub, so the chairs face along ub.
        float yaw = Mathf.Atan2(nv.x, nv.z) * Mathf.Rad2Deg;
        foreach (float f in new float[] { an[0].x - 9f / 10f, an[1].x + 9f / 10f })
        {
            // Chairs sit 0.9 beyond the outer ends of the first arm, on the corner side of that
            // arm (lower b than an[0].y).
            var c = P(f, an[0].y - 78f / 100f - ColumnW, 0f);
            FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), new Vector2(c.x, c.z), yaw + ctx.Range(-15f, 15f));
        }
        {
            // shelf unit against wall A
            float ta = 2.832f, tc = 16f / 10f, te = Tread, tb = 25f / 10f;
            // Shelf centre: 1.6 wide, starting at 2.832 along wall A, set half its depth plus
            // PanelLift away from the wall.
            Vector3 nf = P(ta + tc / 2f, te / 2f + PanelLift, 0f), sf = new Vector3(tc, tb, te);
            float q2 = WallPlan.Yaw(ua);
            var tr = ctx.Mesh(PlateKey);
            foreach (float z in new float[] { -1f, 1f })
                tr.SolidBox(nf + ua * (z * (tc / 2f - 15f / 1000f)) + Vector3.up * (tb / 2f), new Vector3(3f / 100f, tb, te), q2, 1f, true, true);
            // Five shelves spaced evenly from SlabD up through the 2.5 height.
            for (int k = 0; k < 5; k++)
                tr.SolidBox(nf + Vector3.up * (SlabD + k * (tb - 8f / 100f) / 4f), new Vector3(tc, 25f / 1000f, te), q2, 1f, true, true);
            tr.SolidBox(nf + ub * (-te / 2f + 1f / 100f) + Vector3.up * (tb / 2f), new Vector3(tc, tb, 1f / 100f), q2, 1f, true, true);
            ctx.Collider(nf + Vector3.up * (tb / 2f), sf, q2, null);

            // speaker on the wall next to the shelf
            Vector3 po = P(4.838f, 0f, 0f);
            // A temporary WallPlan with this single 1.6-long perimeter face limits WallSpeaker to
            // the wall beside the shelf.
            WallFace tw = new WallFace { O = po, A = ua, N = ub, Len = 16f / 10f, Perimeter = true };
            var to = new WallPlan { H = H };
            to.Faces.Add(tw);
            WallSpeaker(ctx, to, false, null, H - 115f / 100f);

            // lowered ceiling over the desk area
            var pj = new Vector2[] { new Vector2(0f, 0f), new Vector2(7.67f, 0f), new Vector2(7.67f, 4.15f), new Vector2(8.15f - 4.15f, 4.15f), new Vector2(0f, 8.15f) };
            // The lowered ceiling hangs 0.75 below the room ceiling.
            float y3 = H - 3f / 4f;
            var wt = ctx.Mesh(ctx.WallKey);
            var ch = ctx.Mesh("off_chairwood");
            // The average of the outline points serves as the centre for a fan of triangles; each
            // Quad repeats s4, so it draws a triangle.
            Vector3 xc = Vector3.zero;
            foreach (Vector2 g in pj)
                xc += P(g.x, g.y, y3);
            xc /= pj.Length;
            for (int k = 0; k < pj.Length; k++)
            {
                // The outline is closed with the modulo, so the last point joins back to the
                // first.
                Vector3 v = P(pj[k].x, pj[k].y, y3), s4 = P(pj[(k + 1) % pj.Length].x, pj[(k + 1) % pj.Length].y, y3);
                ch.Quad(xc, v, s4, s4, Vector3.down, new Vector2(xc.x, xc.z) / 2f, new Vector2(v.x, v.z) / 2f, new Vector2(s4.x, s4.z) / 2f, new Vector2(s4.x, s4.z) / 2f);
                // edges along the room walls get no face
                if (!((pj[k].y == 0f && pj[(k + 1) % pj.Length].y == 0f) || (pj[k].x == 0f && pj[(k + 1) % pj.Length].x == 0f)))
                {
                    // The fascia normal is the edge crossed with up, flipped if it points toward
                    // the centre, so every fascia faces out of the lowered area.
                    nv = Vector3.Cross(s4 - v, Vector3.up); var fv = nv.normalized;
                    if (Vector3.Dot(fv, (v + s4) / 2f - xc) < 0f)
                        fv = -fv;
                    wt.Quad(v, v + Vector3.up * (H - y3), s4 + Vector3.up * (H - y3), s4, fv, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                }
            }
            // grooves under the lowered ceiling
            for (float u = 3f / 10f; u < 8.15f - 0.3f; u += 3f / 10f)
            {
                // Groove length follows the outline: 7.67 up to b = 4.15, then 8.15 − u along the
                // diagonal edge. At u = 6.0 a groove is 2.15 long.
                float plA = u <= 415f / 100f ? 7.67f : Mathf.Max(0f, 815f / 100f - u);
                // Grooves shorter than Tread are not drawn.
                if (plA >= Tread)
                {
                    // Grooves are centred at half their length, so each one starts at wall B.
                    var bm = P(plA / 2f, u, y3 - VoidLift);
                    dk.SolidBox(bm, new Vector3(plA - 0.1f, 4f / 1000f, 25f / 1000f), WallPlan.Yaw(ua), 1f, false, true);
                }
            }

            // downlights, two of them with a light anchor
            var cans = new (float x, float y)[] { (1.3f, 1.4f), (3.2f, 1.4f), (5.2f, 1.4f), (2f, 3.6f), (5.2f, 2.9f), (1f, 4.8f) };
            int lamp = 0;
            for (int k = 0; k < cans.Length; k++)
            {
                var cp = P(cans[k].x * CheckInK, cans[k].y * CheckInK, y3);
                ctx.Mesh("pr_can").Disc(cp.x, cp.z, y3 - 0.012f, 0.11f, 16, true);
                ctx.Mesh(PlateKey).Ring(cp.x, cp.z, y3 - 0.008f, 0.11f, 0.16f, 16, true);
                // Only the second and sixth cans get light anchors, named with a running index 0
                // and 1.
                if (k == 1 || k == 5)
                    ctx.Child("LightAnchor_S_checkin" + lamp++ + "_lamp", cp + Vector3.down * 0.03f, null);
            }
        }
    }

    //! office dressing: optional features, then wall details and cupboards
    static void ApplyOffice(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        // The hall tag rules out the niche and the chair-in-wall feature.
        bool hall = ctx.Spec.Tags.Contains("hall");
        // A niche needs at least 70 of floor area; the wood floor needs a longest side of at least
        // 14.
        if (!hall && ctx.Spec.W * ctx.Spec.D >= 70f && ctx.Chance(0.2f)) WallNiche(ctx, plan);
        if (Mathf.Max(ctx.Spec.W, ctx.Spec.D) >= 14f && ctx.Chance(0.08f)) WoodStripFloor(ctx);
        if (ctx.Chance(0.3f)) UpperRail(ctx, plan);
        if (ctx.Chance(0.45f)) FireStrobe(ctx, plan);
        if (!hall && ctx.Chance(0.06f)) ChairInWall(ctx, plan);
        // Wall details and cupboards always run, after the chance-based features above.
        OfficeWallDetails(ctx, plan, hall);
        OfficeCupboards(ctx, plan, size);
    }

    //! wood-strip floor over one part of the room, with a metal strip along its edge
    static void WoodStripFloor(TileBuildContext ctx)
    {
        float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
        // The deck boundary runs along the longer side: for a room deeper than wide, the split is
        // across x and the deck spans the full depth.
        bool alongZ = ctx.Spec.D >= ctx.Spec.W;
        bool deckMin = ctx.Chance(0.5f);
        float span = alongZ ? 2f * hw : 2f * hd;
        // The deck is a random fraction of the cross span, but never narrower than DeckD.
        float deckD = Mathf.Max(DeckD, span * ctx.Range(OutpostWall, 0.5f));
        // c is where the deck starts. With span 8 and deckD 3.2, deckMin gives c = 0.8 and wood
        // from 0.8 to 4; otherwise c = −0.8 and wood from −4 to −0.8.
        float c = (deckMin ? 1f : -1f) * (span / 2f - deckD);
        float min = deckMin ? c : -span / 2f;
        float maxE = deckMin ? span / 2f : c;

        var wood = ctx.Mesh("off_woodfloor");
        var strip2 = ctx.Mesh(MetalKey);
        if (alongZ)
        {
            wood.FlatRect(min, -hd, maxE, hd, 0.004f, true, 1.6f);
            // The metal strip is 2·PanelLift wide, centred on the deck's inner edge, and sits
            // 0.002 above the wood to avoid z-fighting.
            strip2.FlatRect(c - PanelLift, -hd, c + PanelLift, hd, 0.006f, true);
        }
        else
        {
            wood.FlatRect(-hw, min, hw, maxE, 0.004f, true, 1.6f);
            strip2.FlatRect(-hw, c - PanelLift, hw, c + PanelLift, 0.006f, true);
        }
    }

    //! trim band at 3.05 m around the office
    static void UpperRail(TileBuildContext ctx, WallPlan plan)
    {
        RailAround(ctx, plan, ctx.Biome.TrimKey, 122f / 40f, SlabD, PanelLift);
    }

    //! wall fire strobe: red unit with a small trim plate below it
    static bool FireStrobe(TileBuildContext ctx, WallPlan plan)
    {
        for (int tries = 0; tries < 8; tries++)
        {
            WallFace f = PickFace(ctx, plan, 1f, false);
            if (f == null) return false;
            // The span search uses the same width and height band, DeckD up to 2.85, that is
            // claimed below.
            if (!FindSpan(ctx, plan, f, RiseH, DeckD, 2.85f, 0.2f, out float s0))
                continue;

            float yaw = WallPlan.Yaw(f.A);
            // The unit sits 0.12 in from the start of the span.
            float car = s0 + 0.12f;
            ctx.Mesh("off_strobe_red").SolidBox(f.Point(car, 0.03f, 2.6f), new Vector3(0.13f, 0.19f, 0.05f), yaw, 1f, true, true);
            // Plate sits just in front of and 0.05 above the unit's centre.
            ctx.Mesh(PlateKey).SolidBox(f.Point(car, 0.058f, 2.65f), new Vector3(0.09f, 0.035f, 0.012f), yaw, 1f, true, true);
            plan.ClaimWall(f, s0, s0 + RiseH, DeckD, 2.85f);
            return true;
        }
        return false;
    }
}
