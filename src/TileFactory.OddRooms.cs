/*
 * Builds a tile's irregular features from random draws on the build context. Most helpers make a
 * bounded number of tries, check each candidate with SideFree, PartitionClear, SlotsClear,
 * DoorwaysClear or OffWalkways, then add an interior wall, platform, floor hole or block to
 * ctx.Spec and return true, or return false when every try fails. OddHalfWall and OddCeiling
 * instead write meshes straight into the context and update its grid, no-panel zones and soffits.
 * HomeOddBuild runs one of those two from the tile's OddState, and HomeOddLights tags light
 * anchors by position. OfficeShape uses AddChamfer and adds blocks for rooms outside a tag
 * blacklist.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Runtime tile builder. The odd-shape passes below give a room at most one
    // shape-breaker: a skewed or chamfered wall, a bench, a sunk or raised area,
    // an arched partition, a half wall or a lowered ceiling step.
    internal static partial class TileFactory
    {
        // ---- HomeOddHook: the generic tile world's odd seasoning ----
        private static void HomeOddBuild(TileBuildContext ctx)
        {
            // A missing or differently typed HomeOdd state means the tile gets no odd pass at all.
            var st = ctx.HomeOdd as OddState;
            if (st == null) return;
            // The whole pass draws from its own stream keyed by this constant, so its random
            // results stay apart from the other passes' draws.
            ctx.OwnStream(0xDD1F, () =>
            {
                // Holds whether the chosen pass succeeded; it stays true for kinds other than
                // HalfWall and Ceiling, which leaves their Kind untouched.
                bool retry = true;
                // For a skewed room, every chamfer wall longer than 5 m has its bounding box,
                // grown by Inset on each side, marked Blocked so that later placement on the grid
                // avoids it.
                if (st.Kind == OddKind.Skew)
                    foreach (var w in ctx.Spec.InteriorWalls)
                        if (w.Chamfer && w.Length > 5f)
                            ctx.Grid.Mark(UnityEngine.Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - Inset,
                                Mathf.Min(w.A.y, w.B.y) - Inset, Mathf.Max(w.A.x, w.B.x) + Inset,
                                Mathf.Max(w.A.y, w.B.y) + Inset), Cell.Blocked);
                // Only the half wall and the lowered ceiling are built here; the other kinds are
                // not handled in this method.
                if (st.Kind == OddKind.HalfWall) retry = OddHalfWall(ctx);
                else if (st.Kind == OddKind.Ceiling) retry = OddCeiling(ctx);
                // A failed pass clears the Kind, so later code sees no odd shape for this tile.
                if (!retry) st.Kind = OddKind.None;
            });
        }

        /// <summary>
        /// Needs an eligible room that is not a hall and has at least 110 m² of floor, e.g. 12 × 10
        /// = 120 passes while 10 × 10 = 100 does not.
        /// </summary>
        private static void HomeOddLights(TileBuildContext ctx)
        {
            if (!HomeOddEligible(ctx) || ctx.Spec.Tags.Contains("hall")) return;
            var spec = ctx.Spec;
            if (spec.W * spec.D < 110f) return;
            ctx.OwnStream(0xDD20, () =>
            {
                // Rooms tagged with HomeOddTag get the light split 60% of the time, others 30%.
                if (!ctx.Chance(spec.Tags.Contains(HomeOddTag) ? 0.6f : 0.3f)) return;
                bool alongX = spec.W >= spec.D;
                // Example: W = 12, D = 10 gives alongX true and half = 6, so divide lands between
                // −3 and 3 on the x axis.
                float half = (alongX ? spec.W : spec.D) / 2f;
                // The line's offset from the centre is a fraction, drawn from −0.25 to
                // 0.25, of the full length along the long axis.
                float divide = ctx.Range(-0.25f, 0.25f) * half * 2f;
                // With lean = 1 the lights whose coordinate is greater than divide are renamed,
                // with −1 those below it; lights exactly on the line are never renamed.
                float lean = ctx.Chance(0.5f) ? 1f : -1f;   // side to dim
                string suffix = ctx.Chance(0.5f) ? "_dz" : "_cz";   // dimmer or cooler
                // Counts renamed anchors, only for the log line.
                int hit = 0;
                // Walks every Transform under the root, inactive ones too, because of the true
                // argument.
                foreach (Transform t in ctx.Root.GetComponentsInChildren<Transform>(true))
                {
                    string name = t.name;
                    // Keeps only names of the form prefix followed by a digit with no underscore
                    // after the prefix, so anchors that already carry a suffix such as _dz or _cz
                    // are skipped and never tagged twice.
                    if (!name.StartsWith(LightAnchorPrefix)
                        || name.Length <= LightAnchorPrefix.Length
                        || !char.IsDigit(name[LightAnchorPrefix.Length])
                        || name.IndexOf('_', LightAnchorPrefix.Length) >= 0) continue;
                    // Converts the anchor's world position into the root's local frame, where the
                    // room is centred on the origin like spec coordinates.
                    Vector3 local = ctx.Root.transform.InverseTransformPoint(t.position);
                    float side = alongX ? local.x : local.z;
                    // The sign test picks the side: e.g. divide = 1, lean = −1 and side = 3 gives
                    // (3 − 1) × −1 = −2, so the anchor is left alone.
                    if ((side - divide) * lean <= 0f) continue;
                    t.name = name + suffix; hit++;
                }
                if (hit > 0) Plugin.Log.LogWarning(string.Format("[HomeOdd] {0}: {1} light(s) {2} past a line across the room.",
                    ctx.Root.name, hit, suffix == "_dz" ? "dimmer" : "cooler"));
            });
        }

        // no slot (door, fire exit, vent or lower door) opens on this side
        private static bool SideFree(TileSpec t, Side s)
        {
            // Checks all four slot lists; a single slot on side s makes the side unusable.
            foreach (var lst in new List<Slot>[] { t.Doors, t.FireExits, t.Vents, t.LowerDoors })
                foreach (var d in lst) if (d.Side == s) return false;
            return true;
        }

        // A skewed wall along one slot-free side, running from near that side's edge at one end
        // to a little way into the room at the other.
        private static bool OddSkew(TileBuildContext ctx)
        {
            // Returns true after adding one chamfered wall, or false when no side passes every
            // check.
            var spec = ctx.Spec;
            var order = new List<Side> { Side.North, Side.South, Side.East, Side.West };
            // Fisher–Yates shuffle, so each side is tried in a random order and the first that
            // passes wins.
            for (int i = order.Count - 1; i > 0; i--) { int j = ctx.RangeInt(0, i + 1); var tmp = order[i]; order[i] = order[j]; order[j] = tmp; }
            float hw = spec.W / 2f, hd = spec.D / 2f;
            foreach (Side side in order)
            {
                if (!SideFree(spec, side)) continue;
                bool along = (side == Side.North || side == Side.South);
                float baseLen = along ? spec.W : spec.D;
                // g is +1 for North and East, whose walls sit on the positive half-axis, and −1
                // for South and West.
                float g = side == Side.North || side == Side.East ? 1f : -1f;
                float width = ctx.Range(DbLedgeD, ShaftBand);   // angle, degrees
                // far is how far the wall's far end sits from the side wall, e.g. baseLen = 10 at
                // 3° gives 10 × tan 3° ≈ 0.52 m, and any result is held between 0.25 and 0.7 m.
                float far = Mathf.Clamp(baseLen * Mathf.Tan(width * Mathf.Deg2Rad), 0.25f, 0.7f);
                bool farLow = ctx.Chance(0.5f);
                bool posture = true;
                // Slots on the two perpendicular walls are checked: one whose offset lies within
                // far + 2.3 m of this side's end rejects the side, since the skewed wall would
                // reach toward it.
                foreach (var lst in new List<Slot>[] { spec.Doors, spec.FireExits, spec.Vents, spec.LowerDoors })
                    foreach (var sl in lst)
                        if (along ? sl.Side == Side.East || sl.Side == Side.West
                                  : sl.Side == Side.North || sl.Side == Side.South)
                        {
                            float cellHalf = along ? hd : hw;
                            if (sl.Offset * g > cellHalf - (far + 1.7f + 0.6f)) posture = false;
                        }
                if (!posture) continue;
                // The partition check on a slice of depth far + 0.6 along the side is only needed
                // when the room already holds blocks, platforms or holes.
                if (spec.Blocks.Count > 0 || spec.Platforms.Count > 0 || spec.Holes.Count > 0)
                {
                    var slice = along ? UnityEngine.Rect.MinMaxRect(-hw, g > 0 ? hd - far - 0.6f : -hd,
                        hw, g > 0 ? hd : -hd + far + 0.6f) : UnityEngine.Rect.MinMaxRect(g > 0 ? hw - far - 0.6f : -hw,
                        -hd, g > 0 ? hw : -hw + far + 0.6f, hd);
                    if (!PartitionClear(ctx, slice)) continue;
                }
                float near = 0.05f, farSt = near + far;
                // farLow picks which end of the wall hugs the side (0.05 m in) and which end
                // stands far + 0.05 m into the room.
                float sNear = farLow ? near : farSt, sFar = farLow ? farSt : near;
                Vector2 a, b;
                if (along) { a = new Vector2(-hw + 0.05f, g * (hd - sNear)); b = new Vector2(hw - 0.05f, g * (hd - sFar)); }
                else { a = new Vector2(g * (hw - sNear), -hd + 0.05f); b = new Vector2(g * (hw - sFar), hd - 0.05f); }
                var T = new Vector3(b.x - a.x, 0f, b.y - a.y);
                var n = Vector3.Cross(Vector3.up, T);
                Vector2 mid = (a + b) / 2f;
                // Cross(up, a→b) is (dz, 0, −dx); if that normal points away from the room centre
                // the endpoints are swapped, so every added chamfer faces inward.
                if (n.x * -mid.x + n.z * -mid.y < 0f) { var t = b; b = a; a = t; }
                spec.InteriorWalls.Add(new InteriorWall(a.x, a.y, b.x, b.y)
                    { Thickness = PlanTh, Chamfer = true });
                return true;
            }
            return false;
        }

        // A low bench strip along one wall, clear of partitions and slots.
        private static bool OddBench(TileBuildContext ctx)
        {
            // Up to 12 random placements; returns true on the first bench that clears partitions
            // and slots.
            var spec = ctx.Spec;
            float hw = spec.W / 2f, hd = spec.D / 2f;
            for (int t = 0; t < 12; t++)
            {
                var side = (Side)ctx.RangeInt(0, 4);
                float baseLen = side == Side.North || side == Side.South ? spec.W : spec.D;
                // The upper width limit is baseLen − 2.5, so on short walls the draw can fall
                // under 2.5 m and the try is then discarded.
                float width = ctx.Range(3f, Mathf.Min(7f, baseLen - 2.5f));
                if (width < 2.5f) continue;
                // The centre keeps each strip end at least 0.6 m from the corners, e.g. baseLen =
                // 8 and width = 4 gives a centre between −1.4 and 1.4.
                float center = ctx.Range(-baseLen / 2f + 0.6f + width / 2f, baseLen / 2f - 0.6f - width / 2f);
                // The strip reaches 0.7 m out from the wall in every case below.
                const float depth = 0.70000005f;
                UnityEngine.Rect rect;
                switch (side)
                {
                    case Side.North: rect = UnityEngine.Rect.MinMaxRect(center - width / 2f, hd - depth, center + width / 2f, hd); break;
                    case Side.South: rect = UnityEngine.Rect.MinMaxRect(center - width / 2f, -hd, center + width / 2f, -hd + depth); break;
                    case Side.East: rect = UnityEngine.Rect.MinMaxRect(hw - depth, center - width / 2f, hw, center + width / 2f); break;
                    default: rect = UnityEngine.Rect.MinMaxRect(-hw, center - width / 2f, -hw + depth, center + width / 2f); break;
                }
                // Partitions need 0.7 m of clearance and door or vent slots 1.5 m, measured from
                // the strip's rectangle.
                if (!PartitionClear(ctx, Grow(rect, 0.7f)) || !SlotsClear(spec, Grow(rect, 1.5f))) continue;
                float depth2 = ctx.Range(FloodSlab, 0.48f);
                // The bench is stored as a platform whose last value is drawn between FloodSlab
                // and 0.48.
                spec.Platforms.Add(new Platform(rect.xMin, rect.yMin, rect.xMax, rect.yMax, depth2));
                return true;
            }
            return false;
        }

        // Either a dry sunken well away from the centre (big rooms only), or a raised corner bay
        // clear of partitions and slots.
        private static bool OddLevel(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            float hw = spec.W / 2f, hd = spec.D / 2f;
            // The well is chosen once for all tries and needs both sides at least 10 m; every well
            // try either returns or continues, so a room set on a well never falls back to a
            // corner bay.
            bool well = ctx.Chance(FloodSlab) && spec.W >= 10f && spec.D >= 10f;
            for (int t = 0; t < 16; t++)
            {
                if (well)
                {
                    // Well sizes start at 3 m and are capped by 5.5 and 5 m or by FloodSlab times
                    // the room side.
                    float wx = ctx.Range(3f, Mathf.Min(5.5f, spec.W * FloodSlab));
                    float wz = ctx.Range(3f, Mathf.Min(5f, spec.D * FloodSlab));
                    // The well's centre keeps its edges at least 1.6 m from the walls.
                    float hx = ctx.Range(-hw + wx / 2f + 1.6f, hw - wx / 2f - 1.6f);
                    float hz = ctx.Range(-hd + wz / 2f + 1.6f, hd - wz / 2f - 1.6f);
                    // A centre within 0.8 m of the room centre on both axes is rejected, keeping
                    // the well off-centre.
                    if (Mathf.Abs(hx) < 0.8f && Mathf.Abs(hz) < 0.8f) continue;
                    var rect = OccupancyGrid.RectFromCenter(hx, hz, wx, wz);
                    if (!PartitionClear(ctx, Grow(rect, 1.2f))
                        || !OffWalkways(spec, new Vector2(hx, hz), Mathf.Max(wx, wz) / 2f + 0.8f)) continue;
                    spec.Holes.Add(new FloorHole(hx, hz, wx, wz, ctx.Range(FloodSlab, 0.55f)) { Dry = true });
                    return true;
                }
                // The bay takes up to 45% of each side, capped at 7 m across and 6 m deep.
                float w = ctx.Range(3f, Mathf.Min(7f, spec.W * 0.45f));
                float dpt = ctx.Range(2.5f, Mathf.Min(6f, spec.D * 0.45f));
                float cornerX = ctx.Chance(0.5f) ? 1f : -1f, cornerZ = ctx.Chance(0.5f) ? 1f : -1f;
                // The corner signs pick which of the four corners the bay fills, flush with both
                // walls.
                var bay = UnityEngine.Rect.MinMaxRect(
                    cornerX > 0 ? hw - w : -hw, cornerZ > 0 ? hd - dpt : -hd,
                    cornerX > 0 ? hw : -hw + w, cornerZ > 0 ? hd : -hd + dpt);
                if (!PartitionClear(ctx, Grow(bay, 0.7f)) || !SlotsClear(spec, Grow(bay, 1.6f))) continue;
                spec.Platforms.Add(new Platform(bay.xMin, bay.yMin, bay.xMax, bay.yMax, ctx.Range(0.3f, 0.5f)));
                return true;
            }
            return false;
        }

        // one slot-free end of the room sunk or raised, wall to wall
        private static bool OddSplit(TileBuildContext ctx)
        {
            // Returns true after sinking or raising one end, or false when no side is slot-free
            // and clear.
            var spec = ctx.Spec;
            float hw = spec.W / 2f, hd = spec.D / 2f;
            var order = new List<Side> { Side.North, Side.South, Side.East, Side.West };
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = ctx.RangeInt(0, i + 1);
                var tmp = order[i]; order[i] = order[j]; order[j] = tmp;
            }
            // Drawn once before the side loop; the value can still be cleared below when the strip
            // is too narrow.
            bool deep = ctx.Chance(0.45f);   // 55% shallow raised ledge
            foreach (Side side in order)
            {
                if (!SideFree(spec, side)) continue;
                bool along = side == Side.North || side == Side.South;
                // tileLen is the room's extent perpendicular to the chosen wall, so r is the
                // band's depth into the room.
                float tileLen = along ? spec.D : spec.W;
                // Example: D = 8 caps r at 8 × 0.42 = 3.36 m whatever the 3–5 m draw, and a depth
                // under StairWidth skips the side.
                float r = Mathf.Min(ctx.Range(3f, 5f), tileLen * 0.42f);
                if (r < StairWidth) continue;
                float g = side == Side.North || side == Side.East ? 1f : -1f;
                float edge = g * (along ? hd : hw);
                // lineFar is the band's inner edge: e.g. North with hd = 4 and r = 3 gives edge 4
                // and lineFar 1, so the rect spans z from 1 to 4 across the full width.
                float lineFar = edge - g * r;
                UnityEngine.Rect rect = along
                    ? UnityEngine.Rect.MinMaxRect(-hw, Mathf.Min(lineFar, edge), hw, Mathf.Max(lineFar, edge))
                    : UnityEngine.Rect.MinMaxRect(Mathf.Min(lineFar, edge), -hd, Mathf.Max(lineFar, edge), hd);
                // Unlike OddSkew, the partition check here always runs, on the band itself; slots
                // need 1.6 m of clearance.
                if (!PartitionClear(ctx, rect) || !SlotsClear(spec, Grow(rect, 1.6f))) continue;
                // The sunk version needs the band at least StairWidth on its shorter side;
                // otherwise it becomes a raised platform.
                deep = deep && Mathf.Min(rect.width, rect.height) >= StairWidth;
                if (deep)
                    spec.Holes.Add(new FloorHole(rect.center.x, rect.center.y, rect.width, rect.height,
                        ctx.Range(0.4f, 0.6f)) { Dry = true });
                else
                    spec.Platforms.Add(new Platform(rect.xMin, rect.yMin, rect.xMax, rect.yMax,
                        ctx.Range(0.3f, 0.5f)));
                Plugin.Log.LogWarning(string.Format("[HomeOdd] {0}: the {1} end {2} {3:0.0} m deep, wall to wall.",
                    ctx.Root.name, side, deep ? "sunk" : "raised", r));
                return true;
            }
            return false;
        }

        // An off-centre partition across the long axis with two or three arched openings.
        private static bool OddArches(TileBuildContext ctx)
        {
            // Adds at most one partition wall, after up to 10 tries at placement and opening
            // widths.
            var spec = ctx.Spec;
            float hw = spec.W / 2f, hd = spec.D / 2f;
            bool alongX = spec.W >= spec.D;
            float big = alongX ? spec.W : spec.D;
            float small = alongX ? spec.D : spec.W;
            for (int t = 0; t < 10; t++)
            {
                // The wall sits 12–24% of the long side away from the centre on a random side,
                // e.g. big = 10 gives an offset of ±1.2 to ±2.4 m.
                float off = (ctx.Chance(0.5f) ? 1f : -1f) * ctx.Range(0.12f, 0.24f) * big;
                UnityEngine.Rect rect = alongX
                    ? UnityEngine.Rect.MinMaxRect(off - 0.3f, -hd, off + 0.3f, hd)
                    : UnityEngine.Rect.MinMaxRect(-hw, off - 0.3f, hw, off + 0.3f);
                // The 0.6 m strip the wall occupies must be clear of existing partitions.
                if (!PartitionClear(ctx, rect)) continue;

                var wall = alongX
                    ? new InteriorWall(off, -hd, off, hd)
                    : new InteriorWall(-hw, off, hw, off);
                // Three openings need the short side to reach PlanMinSide and a 60% draw;
                // otherwise two.
                int count = small >= PlanMinSide && ctx.Chance(0.6f) ? 3 : 2;
                // 1.2 m is kept solid at each end of the wall, so usable is the span left for
                // openings and the gaps between them.
                float usable = small - 2.4f;
                float minGap = 1.2f;
                List<float> widths = new List<float>();
                for (int s = 0; s < count; s++) widths.Add(ctx.Range(1.9f, 3f));
                float total = 0f;
                foreach (float w in widths) total += w;
                // Rejects widths that leave less than 1 m for each gap between openings, e.g.
                // small = 10 and two widths of 2.5 gives total 5 against a limit of 7.6 − 1 = 6.6,
                // so it passes.
                if (total > usable - 1f * (count - 1)) continue;

                // gap spreads the spare length over count + 1 spaces, e.g. (7.6 − 5) / 3 ≈ 0.87 m;
                // center starts at the 1.2 m end margin and then tracks the previous opening's far
                // edge.
                float gap = (usable - total) / (count + 1), center = minGap;
                for (int s = 0; s < count; s++)
                {
                    // Each gap is scaled by a random 0.6–1.4, so openings are spaced unevenly.
                    center += gap * ctx.Range(0.6f, 1.4f);
                    // The clamp stops an opening from passing small − 1.2; in the example the
                    // first centre is 1.2 + 0.87 + 1.25 ≈ 3.32 and the second ≈ 4.57 + 0.87 + 1.25
                    // ≈ 6.69, under the 7.55 cap.
                    float c = Mathf.Min(center + widths[s] / 2f, small - 1.2f - widths[s] / 2f);
                    wall.Openings.Add(new WallOpening
                    {
                        Kind = OpeningKind.Door, Center = c, Width = widths[s],
                        Bottom = 0f, Top = ctx.Range(2.7f, 3.3f), Arch = true
                    });
                    // Moves the running position to the far edge of the opening just placed.
                    center = c + widths[s] / 2f;
                }
                spec.InteriorWalls.Add(wall);
                return true;
            }
            return false;
        }

        // a free-standing half-height wall, turned a few degrees off the grid, with a wooden rail on top
        private static bool OddHalfWall(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            // Uses the context's half extents rather than the spec's width and depth.
            float hw = ctx.HalfW, hd = ctx.HalfD;
            for (int a = 0; a < 24; a++)
            {
                float length = ctx.Range(2.4f, 4.6f), th = ctx.Range(1f, 1.15f);   // th = the wall's height
                // The wall runs near the x axis (0°) or the z axis (90°) and is turned 4–12°
                // either way off it.
                float angle = (ctx.Chance(0.5f) ? 0f : 90f) + ctx.Range(4f, 12f) * (ctx.Chance(0.5f) ? 1f : -1f);
                float cx = ctx.Range(-hw + DbLedgeD, hw - DbLedgeD), cz = ctx.Range(-hd + DbLedgeD, hd - DbLedgeD);
                Vector3 u = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0, Mathf.Sin(angle * Mathf.Deg2Rad));
                Vector3 pa = new Vector3(cx, 0, cz) - u * (length / 2f), pb = new Vector3(cx, 0, cz) + u * (length / 2f);
                var rect = UnityEngine.Rect.MinMaxRect(Mathf.Min(pa.x, pb.x), Mathf.Min(pa.z, pb.z),
                    Mathf.Max(pa.x, pb.x), Mathf.Max(pa.z, pb.z));
                // The wall's bounding box must keep ClosetDoorW clear of every outer wall, so
                // walking room remains around it.
                if (Mathf.Abs(rect.xMin) > hw - ClosetDoorW || Mathf.Abs(rect.xMax) > hw - ClosetDoorW
                    || Mathf.Abs(rect.yMin) > hd - ClosetDoorW || Mathf.Abs(rect.yMax) > hd - ClosetDoorW) continue;
                // Needs 1.1 m of clearance from partitions and half its length plus 0.9 m from the
                // walkways.
                if (!PartitionClear(ctx, Grow(rect, 1.1f))
                    || !OffWalkways(spec, new Vector2(cx, cz), length / 2f + 0.9f)) continue;
                var w = ctx.Mesh(ctx.WallKey);
                // The slab is 0.16 m thick and runs from the floor to th at both ends.
                Geo.Slab(ctx, w, pa, pb, 0.16f, 0f, th, th, true, ctx.WallV, 0f);
                // Removes the last entry of ctx.WallSegs, so the half wall is not kept in that
                // list with the full-height walls.
                ctx.WallSegs.RemoveAt(ctx.WallSegs.Count - 1);
                // The rail sits 0.02 m above the wall top and overhangs each end by 0.03 m.
                Geo.Bar(ctx.Mesh("home_rail_wood"), pa - u * 0.03f + Vector3.up * (th + 0.02f), pb + u * 0.03f + Vector3.up * (th + 0.02f),
                    0.22f, SoftEdgeR);
                Vector3 n = Vector3.Cross(Vector3.up, u);
                const float lipH = 0.135f, lipD = 0.02f;
                // One trim lip on each face, set 0.09 m off the wall's axis (half the 0.16 m slab
                // plus half the lip's depth) and centred at half its 0.135 m height.
                foreach (float side in new[] { 1f, -1f })
                    ctx.Mesh(ctx.Biome.TrimKey).SolidBox((pa + pb) / 2f + n * side * (0.08f + lipD / 2f) + 0.5f * lipH * Vector3.up,
                        new Vector3(length, lipH, lipD), -angle, 1f, true, false);
                // The footprint plus 0.25 m is marked Blocked on the grid so later passes keep off
                // it.
                ctx.Grid.Mark(Grow(rect, 0.25f), Cell.Blocked);
                Plugin.Log.LogWarning(string.Format("[HomeOdd] {0}: HalfWall ({1:0.0} m, {2:0} deg).",
                    ctx.Root.name, length, angle));
                return true;
            }
            return false;
        }

        // A lowered ceiling strip along one wall, its inner edge skewed, with drop faces around the step.
        // The strip is kept free of ceiling panels, recorded as a soffit, and may get extra fixtures.
        private static bool OddCeiling(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            // Only one lowered ceiling per tile: the flag set below makes any later call return
            // false.
            if (ctx.HomeCeiling) return false;

            // Ceiling UVs are planar in x and z with a 1.2 m repeat.
            Vector2 FlatUv(Vector3 p) { return new Vector2(p.x / 1.2f, p.z / 1.2f); }

            // The strip's corners are pulled in by Inset from the walls.
            float hw = ctx.HalfW - Inset, hd = ctx.HalfD - Inset, h = ctx.H;
            var side = (Side)ctx.RangeInt(0, 4);
            bool along = side == Side.North || side == Side.South;
            // baseLen is the room's extent away from the chosen wall, i.e. the direction the strip
            // reaches into.
            float baseLen = along ? spec.D : spec.W;
            float g = side == Side.North || side == Side.East ? 1f : -1f;
            float nearLen = ctx.Range(0.22f, 0.42f) * baseLen;
            // The inner edge is skewed by making its two ends differ by 0.5–1.4 m, clamped to 1.2
            // m–half the room, e.g. D = 10 and nearLen = 3 with −0.8 gives farLen = 2.2.
            float farLen = Mathf.Clamp(nearLen + ctx.Range(0.5f, 1.4f) * (ctx.Chance(0.5f) ? 1f : -1f), 1.2f, baseLen * 0.5f);
            float sillDrop = ctx.Range(0.32f, 0.6f);
            float sillY = h - sillDrop;                  // height of the lowered strip
            // s1, s2: the strip's ends on the wall; e1, e2: its inner edge
            Vector3 s1, s2, e1, e2;
            if (along) { float gC = g * hd; s1 = new Vector3(-hw, sillY, gC); s2 = new Vector3(hw, sillY, gC);
                e1 = new Vector3(-hw, sillY, gC - g * nearLen); e2 = new Vector3(hw, sillY, gC - g * farLen); }
            else { float gC = g * hw; s1 = new Vector3(gC, sillY, -hd); s2 = new Vector3(gC, sillY, hd);
                e1 = new Vector3(gC - g * nearLen, sillY, -hd); e2 = new Vector3(gC - g * farLen, sillY, hd); }

            var ceil = ctx.Mesh(ctx.CeilingKey);
            var wall = ctx.Mesh(ctx.WallKey);
            // The strip's underside faces down, so it is seen from below at height sillY.
            ceil.Quad(s1, s2, e2, e1, Vector3.down, FlatUv(s1), FlatUv(s2), FlatUv(e2), FlatUv(e1));

            // drop faces from the strip up to the ceiling
            Vector3 rise = Vector3.up * sillDrop;
            Vector3 dir = e2 - e1;
            Vector3 nrm = Vector3.Cross(Vector3.up, dir).normalized;
            // The inner drop face's normal is flipped if needed so it points toward the room's
            // vertical centre axis, where the viewer stands.
            if (Vector3.Dot(nrm, -((e1 + e2) / 2f - new Vector3(0, sillY, 0))) < 0f) nrm = -nrm;
            float span = dir.magnitude;
            // Wall UVs run u over half the span and v as height divided by WallV, so the drop face
            // lines up vertically with the wall texture.
            wall.Quad(e1, e1 + rise, e2 + rise, e2, nrm, new Vector2(0f, sillY / ctx.WallV), new Vector2(0f, h / ctx.WallV), new Vector2(span / 2f, h / ctx.WallV), new Vector2(span / 2f, sillY / ctx.WallV));
            Vector3 outN = (s2 - s1).normalized;
            // The two end faces close the step where the strip meets the side walls, facing along
            // the wall line away from each other.
            wall.Quad(s1, s1 + rise, e1 + rise, e1, -outN, new Vector2(0f, sillY / ctx.WallV), new Vector2(0f, h / ctx.WallV), new Vector2(nearLen / 2f, h / ctx.WallV), new Vector2(nearLen / 2f, sillY / ctx.WallV));
            wall.Quad(s2, s2 + rise, e2 + rise, e2, outN, new Vector2(0f, sillY / ctx.WallV), new Vector2(0f, h / ctx.WallV), new Vector2(farLen / 2f, h / ctx.WallV), new Vector2(farLen / 2f, sillY / ctx.WallV));
            Vector3 pitch = ((s1 + s2) / 2f - (e1 + e2) / 2f).normalized;
            span = (s2 - s1).magnitude;
            // A face along the wall line itself, facing from the inner edge toward the wall.
            wall.Quad(s1, s1 + rise, s2 + rise, s2, pitch, new Vector2(0f, sillY / ctx.WallV), new Vector2(0f, h / ctx.WallV), new Vector2(span / 2f, h / ctx.WallV), new Vector2(span / 2f, sillY / ctx.WallV));

            // no ceiling panels over the strip
            float stripD = Mathf.Max(nearLen, farLen) + 0.5f;
            var dn = along ? (g > 0 ? UnityEngine.Rect.MinMaxRect(-hw, hd - stripD, hw, hd) : UnityEngine.Rect.MinMaxRect(-hw, -hd, hw, -hd + stripD))
                           : (g > 0 ? UnityEngine.Rect.MinMaxRect(hw - stripD, -hd, hw, hd) : UnityEngine.Rect.MinMaxRect(-hw, -hd, -hw + stripD, hd));
            ctx.NoPanelZones.Add(dn);
            ctx.HomeCeiling = true;

            // the part of the strip that is low across its full length, for the light pass
            float minLen = Mathf.Min(nearLen, farLen);
            var sr = along ? (g > 0 ? UnityEngine.Rect.MinMaxRect(-hw, hd - minLen, hw, hd)
                                    : UnityEngine.Rect.MinMaxRect(-hw, -hd, hw, -hd + minLen))
                           : (g > 0 ? UnityEngine.Rect.MinMaxRect(hw - minLen, -hd, hw, hd)
                                    : UnityEngine.Rect.MinMaxRect(-hw, -hd, -hw + minLen, hd));
            ctx.Soffits.Add((sr, sillY));

            // one or two fixtures hung under the strip
            if (ctx.Chance(0.55f))
            {
                // Two fixtures only when the strip's depth extent exceeds 9 m and a 50% draw
                // passes.
                int extra = baseLen > 9f && ctx.Chance(0.5f) ? 2 : 1;
                for (int n = 0; n < extra; n++)
                {
                    // e is a fraction along the strip; with two fixtures one sits in an earlier
                    // range and the other at 0.6–0.85, spreading them apart.
                    float e = extra == 1 ? ctx.Range(0.25f, PcDrop)
                              : (n == 0 ? ctx.Range(PlanTh, FloodSlab) : ctx.Range(0.6f, 0.85f));
                    Vector3 mid = Vector3.Lerp(s1, s2, e), edge = Vector3.Lerp(e1, e2, e);
                    // Each fixture hangs halfway between the wall line and the inner edge, at the
                    // strip's height.
                    Vector3 c = Vector3.Lerp(mid, edge, 0.5f);
                    StairFixture(ctx, c.x, c.z, sillY, false, false, false, "");
                }
            }

            Plugin.Log.LogWarning(string.Format("[HomeOdd] {0}: Ceiling step ({1:0.00} m down along the {2} wall).",
                ctx.Root.name, sillDrop, side));
            return true;
        }

        // Adds the occasional corner chamfer in plan, and in big rooms a few free-standing blocks.
        private static void OfficeShape(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            // Rooms with any of these tags get neither chamfers nor blocks.
            string[] never = {
                "hall", "authored", "stairs", "ramp", "speakerroom", "async", "checkin", "unfinished",
                "windowfloor", "talloffices", "stagehall", "offcolonnade", "angledlobby", "attic", "counternook"
            };
            for (int t = 0; t < never.Length; t++) if (spec.Tags.Contains(never[t])) return;

            float area = spec.W * spec.D;
            // Rooms of at least 80 m² get corner chamfers half of the time.
            if (area >= 80f && ctx.Chance(0.5f))
            {
                var corners = new List<Vector2> { new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1) };
                for (int i = corners.Count - 1; i > 0; i--)
                {
                    int j = ctx.RangeInt(0, i + 1);
                    var tmp = corners[i]; corners[i] = corners[j]; corners[j] = tmp;
                }
                // One corner is cut, or two with a 30% draw; shuffled corners that fail AddChamfer
                // are skipped and the next one tried.
                int cut = ctx.Chance(0.3f) ? 2 : 1, done = 0;
                for (int i = 0; i < corners.Count && done < cut; i++)
                    if (AddChamfer(ctx, corners[i].x, corners[i].y)) done++;
            }

            // one or two free-standing blocks, off the walkways and away from the centre
            if (area >= 100f && ctx.Chance(0.35f))
            {
                const float notch = 2.5f;
                int want = ctx.Chance(0.35f) ? 2 : 1;
                for (int i = 0, done = 0; done < want && i < 30; i++)
                {
                    // Stops once either half extent is under notch + 1 = 3.5 m, i.e. a side under
                    // 7 m, leaving no band for the block centre.
                    if (ctx.HalfW - notch < 1f || ctx.HalfD - notch < 1f) break;
                    float nx = ctx.Range(-ctx.HalfW + notch, ctx.HalfW - notch), nz = ctx.Range(-ctx.HalfD + notch, ctx.HalfD - notch);
                    var at = new Vector2(nx, nz);
                    // Keeps blocks at least DbLedgeD from the room centre.
                    if (at.magnitude < DbLedgeD) continue;
                    if (!OffWalkways(spec, at, BlastDoorW) || OnWalkway(spec, at, 0.475f)) continue;
                    const float s = 0.95f;
                    // Each block is 0.95 m square and needs ClosetDoorW of clearance from
                    // partitions; it is stored as centre x, z and size.
                    if (PartitionClear(ctx, Grow(OccupancyGrid.RectFromCenter(nx, nz, s, s), ClosetDoorW)))
                    { spec.Blocks.Add(new Vector4(nx, nz, s, s)); done++; }
                }
            }
        }

        /// <summary>
        /// sx and sz are ±1 and pick the corner; returns true once a chamfer wall is added, after
        /// up to 6 sized attempts.
        /// </summary>
        private static bool AddChamfer(TileBuildContext ctx, float sx, float sz)
        {
            var spec = ctx.Spec;
            float hw = ctx.HalfW, hd = ctx.HalfD;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Both legs draw from 2.4 m up to FloodSlab times the room side, capped at 7.5 m.
                float w = ctx.Range(2.4f, Mathf.Min(FloodSlab * spec.W, 7.5f));
                float dpt = ctx.Range(2.4f, Mathf.Min(FloodSlab * spec.D, 7.5f));
                // A leg under 2.4 m means the room is too small for any try, so the method gives
                // up at once.
                if (w < 2.4f || dpt < 2.4f) return false;
                var rect = UnityEngine.Rect.MinMaxRect(
                    sx > 0 ? hw - w : -hw, sz > 0 ? hd - dpt : -hd,
                    sx > 0 ? hw : -hw + w, sz > 0 ? hd : -hd + dpt);
                // Slots need 2.3 m of clearance from the cut-off corner, doorways 0.3 m and
                // partitions 0.6 m.
                if (!SlotsClear(spec, Grow(rect, 2.3000002f))
                    || !DoorwaysClear(spec, Grow(rect, 0.3f)) || !PartitionClear(ctx, Grow(rect, 0.6f))) continue;
                // The diagonal runs from w along one wall to dpt along the other, each end 0.05 m
                // in from its wall.
                var a = new Vector2(sx * (hw - w), sz * (hd - 0.05f));
                var b = new Vector2(sx * (hw - 0.05f), sz * (hd - dpt));
                var n = Vector3.Cross(Vector3.up, new Vector3(b.x - a.x, 0f, b.y - a.y));
                Vector2 mid = (a + b) / 2f;
                // Same facing rule as OddSkew: the endpoints are swapped so Cross(up, a→b) points
                // toward the room centre.
                if (n.x * -mid.x + n.z * -mid.y < 0f) { var t = b; b = a; a = t; }
                spec.InteriorWalls.Add(new InteriorWall(a.x, a.y, b.x, b.y) { Thickness = PlanTh, Chamfer = true });
                return true;
            }
            return false;
        }
    }
}
