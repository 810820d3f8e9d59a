/*
 * Generates interior variation for Level-0 bays and builds an angled ramp tile. Level0Shape,
 * AddNotch and AddJog cut space out of a bay by appending rectangles to the spec's Blocks, while
 * AddWallFins and AddPartitions append InteriorWall entries to ctx.Partitions and build each one
 * through BuildPartitionSpot, which also marks the occupancy grid. PartitionClear is the shared
 * gate: it tests a candidate rectangle against doorways, interior walls, partitions already on the
 * context, blocks, holes and platforms, so whatever is placed first constrains what is placed
 * after it. BuildAngledRampTile lays out a four-point ramp centreline and derives the floor,
 * ceiling, walls, colliders, rail, AI nodes and pickup spawns from it.
 */
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>Level-0 shape variation: a deterministic, seeded mutation of the rectangular bay — corner chamfers,
        /// a notch, a jog and occasional pillars, all recorded as Blocks on the spec. Skips tagged set pieces, designed
        /// rooms and anything that already has holes.</summary>
        static void Level0Shape(TileBuildContext ctx)
        {
            var t = ctx.Spec;
            // Any one of these tags vetoes every mutation; this list is wider than the ones in
            // AddWallFins and AddPartitions, so anomaly, powerline, home-entrance and christmas
            // tiles can still get partitions.
            foreach (var tag in new[] { "hall", "authored", "balcony", "speakerroom", "async", "stairs",
                                        "ramp", "tall", "rohnerarch", "anomaly", "powerline", "homeentrance", "christmas" })
                if (t.Tags.Contains(tag)) return;
            if (IsDesignedLevel0Room(t)) return;
            if (t.Holes.Count > 0) return;                              // a drop/ramp tile
            // Area in square metres picks which mutations are allowed: chamfer from 70, jog from
            // 90, notch from 100, pillars from 140, and a second chamfer only from 150.
            float area = t.W * t.D;

            // Chamfer — one corner, or two on the biggest bays.
            if (area >= 70 && ctx.Chance(0.5f))
            {
                // Each vector is a corner sign pair (x sign, z sign) handed to AddChamfer.
                var cands = new List<Vector2> { new Vector2(+1, +1), new Vector2(-1, +1), new Vector2(+1, -1), new Vector2(-1, -1) };
                for (int i = cands.Count - 1; i > 0; i--) // seeded Fisher-Yates so no corner is favoured
                {
                    // RangeInt(0, i + 1) must include i itself so an element can stay in place;
                    // that is what makes the shuffle uniform.
                    int j = ctx.RangeInt(0, i + 1);
                    (cands[i], cands[j]) = (cands[j], cands[i]);
                }
                var caps = area >= 150 && ctx.Chance(0.3f) ? 2 : 1; // a second corner on the big bays
                int made = 0;
                // Candidates are tried in shuffled order until caps chamfers succeed, so a corner
                // that AddChamfer rejects passes the turn to the next one instead of losing the
                // chamfer.
                foreach (var c in cands)
                {
                    if (made < caps && AddChamfer(ctx, c.x, c.y)) made++;
                }
            }

            // Notch — a rectangular bite out of one corner.
            if (area >= 100 && ctx.Chance(0.35f)) AddNotch(ctx);

            // Jog — a shallow pop-in on one wall.
            if (area >= 90 && ctx.Chance(0.3f)) AddJog(ctx);

            // Pillar — one or two square columns, kept off the centre, the walkways and the partitions.
            if (area >= 140 && ctx.Chance(L0PillarChance))
            {
                // Pillar size k is drawn once, so both pillars of a bay share the same square
                // footprint.
                int n = ctx.Chance(0.3f) ? 2 : 1; // sometimes a second pillar
                float k = ctx.Range(0.9f, 1.4f);
                // g caps the attempts at 30, so a crowded bay simply ends up with fewer pillars
                // than n.
                for (int g = 0, made = 0; made < n && g < 30; g++)
                {
                    // Inset equal to StairWidth keeps the pillar centre that far from every wall;
                    // when a half-extent leaves less than 1 m of range the bay is too narrow and
                    // the loop stops.
                    float inset = StairWidth;
                    if (ctx.HalfW - inset < 1.0f || ctx.HalfD - inset < 1.0f) break;
                    float px = ctx.Range(-ctx.HalfW + inset, ctx.HalfW - inset);
                    float pz = ctx.Range(-ctx.HalfD + inset, ctx.HalfD - inset);
                    if (new Vector2(px, pz).magnitude < 2.4f) continue;                    // off the centre
                    if (!OffWalkways(t, new Vector2(px, pz), 1.9f)) continue; // never a transit
                    // Blocks are stored as (centre x, centre z, width, depth), the same layout
                    // PartitionClear reads back, so later pillars and notches avoid this one.
                    if (!PartitionClear(ctx, Grow(OccupancyGrid.RectFromCenter(px, pz, k, k), 1.4f))) continue; // never the fins
                    t.Blocks.Add(new Vector4(px, pz, k, k));
                    made++;
                }
            }
        }

        /// <summary>
        /// Hangs one or two short wall fins off the bay's perimeter walls, each running inward
        /// perpendicular to its wall and built as a partition.
        /// </summary>
        static void AddWallFins(TileBuildContext ctx)
        {
            var t = ctx.Spec;
            if (t.W * t.D < 90) return;      // anything smaller is a hallway/stair/special niche — leave it clear
            if (IsDesignedLevel0Room(t)) return;
            // The 60% roll comes after the size and designed-room checks but before the tag check,
            // so tagged tiles still consume one Chance call.
            if (!ctx.Chance(0.6f)) return;

            foreach (var tag in new[] { "hall", "authored", "balcony", "speakerroom", "async", "stairs", "ramp",
                                        "tall", "powerline" })
                if (t.Tags.Contains(tag)) return;

            int want = ctx.Chance(FloodSlab) ? 2 : 1; // one fin, sometimes two
            int made = 0;
            // Up to 30 attempts; each draws a fresh side, position and length, and any failed
            // check simply moves on to the next attempt.
            for (int t2 = 0; made < want && t2 < 30; t2++)
            {
                // The cast assumes Side has exactly four values numbered 0 to 3.
                Side s = (Side)ctx.RangeInt(0, 4);
                bool northSouth = s == Side.North || s == Side.South;
                float halfAlong = northSouth ? ctx.HalfW : ctx.HalfD; // half-extent along the wall
                float halfInto = northSouth ? ctx.HalfD : ctx.HalfW;  // half-extent perpendicular
                // Keeping along NarrowRampHalf from each end of the wall keeps fins out of the
                // bay's corners.
                float along = ctx.Range(-halfAlong + NarrowRampHalf, halfAlong - NarrowRampHalf); // away from the corners
                float height = ctx.Range(1.4f, Mathf.Min(3f, halfInto - StairWidth)); // stops about 2.5 m short of the bay's centre
                // When halfInto - StairWidth is below 1.4 the range cannot give a valid height, so
                // this rejects bays too shallow for a fin on this side.
                if (height < 1.4f) continue;

                // keep fins away from usable wall spots: doors, fire exits and vents keep 4.2 m of wall either side.
                bool doorClear = true;
                // Doors, fire exits and vents share the same side/offset slot shape, so one loop
                // checks them all against the fin position.
                foreach (var ss in new[] { t.Doors, t.FireExits, t.Vents })
                    foreach (var s2 in ss)
                        if (s2.Side == s && Mathf.Abs(s2.Offset - along) < 4.2f) doorClear = false;
                if (!doorClear) continue;

                // outer sits just inside the wall's inner face; inner is height metres further
                // toward the centre, e.g. a North fin with height 2 runs from z = outer to z =
                // outer - 2.
                float outer = halfInto - Inset - 0.02f, inner = outer - height; // hangs off one wall
                // which wall the fin hangs off
                float sign = s == Side.North || s == Side.East ? 1f : -1f;
                var wall = northSouth
                    ? new InteriorWall(along, sign * outer, along, sign * inner)
                    : new InteriorWall(sign * outer, along, sign * inner, along);
                // Only the fin midpoint is tested against walkways, with a 1.6 m margin.
                var mid = new Vector2((wall.A.x + wall.B.x) / 2, (wall.A.y + wall.B.y) / 2);
                if (!OffWalkways(t, mid, 1.2f + 0.4f)) continue; // never into a transit corridor

                float pf = NarrowRampHalf; // clearance around the fin
                // Bounding box of the fin line padded by Inset on every side, then grown by pf
                // below before the clearance test.
                var box = UnityEngine.Rect.MinMaxRect(Mathf.Min(wall.A.x, wall.B.x) - Inset,
                                                      Mathf.Min(wall.A.y, wall.B.y) - Inset,
                                                      Mathf.Max(wall.A.x, wall.B.x) + Inset,
                                                      Mathf.Max(wall.A.y, wall.B.y) + Inset);
                if (!PartitionClear(ctx, Grow(box, pf))) continue;
                // Height is picked from the shared PartitionHeights table, so fins match the
                // free-standing partitions.
                wall.Height = PartitionHeights[ctx.RangeInt(0, PartitionHeights.Length)];
                wall.Thickness = ctx.Chance(FloodSlab) ? 0.30f : 0.15f;
                ctx.Partitions.Add(wall);
                // The index passed is the wall's position in ctx.Partitions, which
                // BuildPartitionSpot uses in the group and mesh names.
                BuildPartitionSpot(ctx, wall, ctx.Partitions.Count - 1);
                made++;
            }
            // L0Fins is a running total kept across tiles.
            if (made > 0) L0Fins += made;
        }

        /// <summary>
        /// A rectangular bite out of one corner of the bay. Returns false if it doesn't fit clean.
        /// </summary>
        static bool AddNotch(TileBuildContext ctx)
        {
            // Notch corner and size are redrawn on each of 8 tries; the first candidate that
            // passes all three clearance checks is recorded.
            var t = ctx.Spec; float hw = ctx.HalfW, hd = ctx.HalfD;
            for (int g = 0; g < 8; g++)
            {
                float sx = ctx.Chance(0.5f) ? 1f : -1f, sz = ctx.Chance(0.5f) ? 1f : -1f;
                // Depth is capped by the bay width and span by its depth, with a hard 7 m maximum.
                float depth = ctx.Range(2.4f, Mathf.Min(FloodSlab * t.W, 7f));  // into the bay
                float span  = ctx.Range(2.4f, Mathf.Min(FloodSlab * t.D, 7f));  // along the wall
                // The caps do not change between tries, so an undersized draw ends the whole notch
                // instead of retrying.
                if (depth < 2.4f || span < 2.4f) return false;
                // min..max so R.xMin<=xMax and R.yMin<=yMax; sx=+1 notch hangs off +X from 'hw-depth' to 'hw'
                var R = UnityEngine.Rect.MinMaxRect(sx > 0 ? hw - depth : -hw, sz > 0 ? hd - span : -hd,
                                                  sx > 0 ? hw : -hw + depth,   sz > 0 ? hd : -hd + span);
                // Each check uses its own margin: wider around wall slots, 0.3 m around doorways,
                // FloodSlab around partitions and other blocks.
                if (!SlotsClear(t, Grow(R, StairWidth - 0.3f))) continue; // keep clear of the wall slots
                if (!DoorwaysClear(t, Grow(R, 0.3f))) continue;
                if (!PartitionClear(ctx, Grow(R, FloodSlab))) continue;
                // Example: hw = 6, depth = 3, sx = +1 gives x from 3 to 6, stored as centre x 4.5
                // and width 3.
                t.Blocks.Add(new Vector4(R.center.x, R.center.y, R.width, R.height));
                return true;                                        // one notch per bay
            }
            return false;
        }

        /// <summary>
        /// A jog — a shallow pop-in on one wall of the bay, kept clear of wall slots, doorways and partitions.
        /// Returns false if it doesn't fit.
        /// </summary>
        static bool AddJog(TileBuildContext ctx)
        {
            // Like AddNotch, but the rectangle sits in the middle of a wall rather than at a
            // corner, with up to 10 tries.
            var t = ctx.Spec; float hw = ctx.HalfW, hd = ctx.HalfD;
            for (int g = 0; g < 10; g++)
            {
                int side = ctx.RangeInt(0, 4);                       // 0:+Z 1:-Z 2:+X 3:-X
                bool lr = side < 2;                                  // the wall being jogged runs along X
                // depth is the jog's length along the wall and flat how far it reaches into the
                // bay; the names do not match AddNotch's usage.
                float wallLen = lr ? t.W : t.D;
                float depth = ctx.Range(1.5f, Mathf.Min(4f, wallLen * 0.3f));
                float flat = ctx.Range(1.0f, Mathf.Min(2.5f, (lr ? t.D : t.W) * HbFrontEndZ));
                // Both caps depend only on the bay size, so an undersized draw gives up rather
                // than retrying.
                if (depth < 1.5f || flat < 1.0f) return false;
                // Keeps the jog 1.5 m from each end of the wall; e.g. wallLen 10 and depth 2 allow
                // along from -2.5 to 2.5.
                float along = ctx.Range(-wallLen / 2 + depth / 2 + 1.5f, wallLen / 2 - depth / 2 - 1.5f);
                // Sides 0 and 1 take along as an x position on the +Z or -Z wall; sides 2 and 3
                // take it as a z position on the +X or -X wall.
                var R = side switch
                {
                    2 => UnityEngine.Rect.MinMaxRect(hw - flat,  along - depth / 2, hw,          along + depth / 2),
                    1 => UnityEngine.Rect.MinMaxRect(along - depth / 2, -hd, along + depth / 2, -hd + flat),
                    0 => UnityEngine.Rect.MinMaxRect(along - depth / 2, hd - flat,  along + depth / 2,  hd),
                    _ => UnityEngine.Rect.MinMaxRect(-hw,        along - depth / 2, -hw + flat,  along + depth / 2)
                };
                if (!SlotsClear(t, Grow(R, StairWidth - 0.3f))) continue;
                if (!DoorwaysClear(t, Grow(R, 0.3f))) continue;
                if (!PartitionClear(ctx, Grow(R, FloodSlab))) continue;
                t.Blocks.Add(new Vector4(R.center.x, R.center.y, R.width, R.height));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Designed rooms that never get shape mutations (notch/chamfer/jog) or wall fins.
        /// </summary>
        internal static bool IsDesignedLevel0Room(TileSpec t) =>
            t.Name.StartsWith("Rohner") || t.Name == "Entrance" || t.Name.StartsWith("Narrow");

        /// <summary>
        /// Builds a ramp tile whose path starts on the south edge at floor level, runs diagonally
        /// across the tile and ends on the north edge Drop metres lower.
        /// </summary>
        static void BuildAngledRampTile(TileBuildContext ctx)
        {
            var t = ctx.Spec; var b = ctx.Biome;
            float h = ctx.H;
            float deepDrop = t.Drop;
            float edge = ctx.HalfD;
            float halfWidth = NarrowRampHalf;
            // The mirror tag swaps which side of the centre the upper and lower ends sit on; the
            // ends are always 4 m apart in x.
            float attachX = (t.Tags.Contains("mirror") ? -1f : 1f) * 2f;
            // Lower ceiling height, clamped to at most -0.3; e.g. h = 3 and Drop = 4 give -1.
            float lowerTopY = Mathf.Min(-deepDrop + h, -0.3f);
            // Centreline: a 2.4 m flat upper landing, a sloped diagonal middle run, then a 3.2 m
            // flat lower landing.
            var points = new[]
            {
                new Vector3(-attachX, 0, -edge),
                new Vector3(-attachX, 0, -edge + 2.4f),
                new Vector3( attachX, -deepDrop, edge - 3.2f),
                new Vector3( attachX, -deepDrop, edge)
            };
            // Ceiling height for each centreline point, which the ceiling, wall tops and ceiling
            // panels all interpolate between.
            var topY = new[] { h, h, lowerTopY, lowerTopY };
            var left = new Vector3[4]; var right = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // The endpoints have no neighbour on one side, so forward stands in for the
                // missing direction.
                Vector3 incoming = i > 0 ? Flat(points[i] - points[i - 1]).normalized : Vector3.forward;
                Vector3 outgoing = i < 3 ? Flat(points[i + 1] - points[i]).normalized : Vector3.forward;
                Vector3 inNormal = new Vector3(-incoming.z, 0, incoming.x);
                Vector3 outNormal = new Vector3(-outgoing.z, 0, outgoing.x);
                Vector3 bend = (inNormal + outNormal).normalized;
                // Dividing the half width by the cosine between the bend and the segment normal
                // keeps the ramp halfWidth wide through the corners; on a straight run the dot is
                // 1 and miter equals halfWidth, and the 0.3 floor limits how far a sharp corner
                // can spike.
                float miter = halfWidth / Mathf.Max(0.3f, Vector3.Dot(bend, inNormal));
                left[i] = points[i] + bend * miter;
                right[i] = points[i] - bend * miter;
            }

            var floor = ctx.Mesh(ctx.FloorKey);
            var wall = ctx.Mesh(ctx.WallKey);
            var ceiling = ctx.Mesh(ctx.CeilingKey);
            var trim = ctx.Mesh(b.TrimKey);
            var floorCollision = new MeshBuilder();
            var wallCollision = new MeshBuilder();
            // UV scales fall back to defaults when the biome leaves them at zero or below.
            float fuv = b.FloorUvScale > 0 ? b.FloorUvScale : 2f;
            float cuv = b.CeilingUvScale > 0 ? b.CeilingUvScale : (b.CeilingTile > 0 ? 2f * b.CeilingTile : NarrowRampHalf);
            // One pass per segment between consecutive centreline points, each giving a floor
            // quad, a ceiling quad and two side walls.
            for (int i = 0; i < 3; i++)
            {
                var a = left[i]; var c = right[i]; var bnext = left[i + 1]; var d = right[i + 1];
                // The cross product's sign depends on winding, so it is flipped to point upward
                // for the floor and reused, negated, for the ceiling.
                var up = Vector3.Cross(d - a, c - a).normalized; if (up.y < 0) up = -up;
                floor.Quad(a, c, d, bnext, up, WMap(a, fuv), WMap(c, fuv), WMap(d, fuv), WMap(bnext, fuv));
                // Ceiling corners are the floor corners raised by each point's ceiling-minus-floor
                // gap.
                var up0 = Vector3.up * (topY[i] - points[i].y); var up1 = Vector3.up * (topY[i + 1] - points[i + 1].y);
                var ca = a + up0; var cc = c + up0; var cb = bnext + up1; var cd = d + up1;
                ceiling.Quad(ca, cc, cd, cb, -up, UV(ca, cuv), UV(cc, cuv), UV(cd, cuv), UV(cb, cuv));
                foreach (bool leftSide in new[] { true, false })
                {
                    var lo = leftSide ? a : c; var hi = leftSide ? bnext : d;
                    var n = Flat(leftSide ? right[i] - left[i] : left[i] - right[i]).normalized;
                    // Visual walls start 0.05 m below the floor and the collision walls below
                    // start 0.5 m below, so neither leaves a gap at the floor edge.
                    Geo.Panel(wall, lo, hi, lo.y - 0.05f, lo.y + (topY[i] - points[i].y),
                              hi.y - 0.05f, hi.y + (topY[i + 1] - points[i + 1].y), n, ctx.WallV, 0);
                    // The trim is pushed 0.012 m off the wall along its normal to avoid
                    // z-fighting; the extra quad caps the top of the 0.135 m skirting.
                    var off = n * 0.012f;
                    Geo.Panel(trim, lo + off, hi + off, lo.y, lo.y + 0.135f, hi.y, hi.y + 0.135f, n, 1, 0);
                    trim.Quad(lo + off + Vector3.up * 0.135f, lo + Vector3.up * 0.135f,
                              hi + Vector3.up * 0.135f, hi + off + Vector3.up * 0.135f,
                              Vector3.up, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                    Geo.Panel(wallCollision, lo, hi, lo.y - 0.5f, lo.y + (topY[i] - points[i].y),
                              hi.y - 0.5f, hi.y + (topY[i + 1] - points[i + 1].y), n, 1, 0);
                }
                floorCollision.Quad(a, c, d, bnext, up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            }
            // Floor and wall collision are built as separate mesh children, so only the floor one
            // receives the biome floor tag.
            foreach (var col in new[] { ("RampFloorCollider", floorCollision, b.FloorTag), ("RampWallCollider", wallCollision, null as string) })
            {
                var child = ctx.Child(col.Item1); child.AddComponent<MeshCollider>().sharedMesh = Plugin.Keep(col.Item2.ToMesh(ctx.Root.name + "_" + col.Item1));
                if (col.Item3 != null) SafeTag(child, col.Item3);
            }

            // Perimeter walls: the upper level on the south side, the lower level on the north side.
            int segment = 0;
            // Both calls share one segment counter, so wall pieces are numbered consecutively
            // across the two sides.
            BuildPerimeterWall(ctx, Side.South, ref segment, 0, h, new List<Slot>(t.Doors));
            BuildPerimeterWall(ctx, Side.North, ref segment, -deepDrop, lowerTopY + deepDrop, new List<Slot>(t.LowerDoors));
            // End walls fill the gap on each tile edge from the ramp's side wall out to 1.72 m
            // from the centreline, at both ends of the path.
            foreach (int endpoint in new[] { 0, 3 })
            {
                float z = endpoint == 0 ? -edge + 0.002f : edge - 0.002f;
                float bottom = points[endpoint].y, top = points[endpoint].y + 3.6f;
                var normal = endpoint == 0 ? Vector3.back : Vector3.forward;
                foreach (float sign in new[] { -1f, 1f })
                {
                    float inner = points[endpoint].x + sign * halfWidth;
                    float outer = points[endpoint].x + sign * 1.72f;
                    var a = new Vector3(Mathf.Min(inner, outer), 0, z); var c = new Vector3(Mathf.Max(inner, outer), 0, z);
                    Geo.Panel(wall, a, c, bottom, top, bottom, top, normal, ctx.WallV, 0);
                    Geo.Panel(trim, a + normal * 0.012f, c + normal * 0.012f, bottom, bottom + 0.135f, bottom, bottom + 0.135f, normal, 1, 0);
                    // Box collider at the centre of each end-wall piece, shifted 0.05 m outward
                    // along the end wall's normal.
                    ctx.Collider(new Vector3((inner + outer) / 2, points[endpoint].y + 1.8f, z - normal.z * 0.05f),
                                 new Vector3(Mathf.Abs(outer - inner), 3.6f, Inset));
                }
            }

            // Handrail along the middle run.
            var down = Flat(left[1] - right[1]).normalized;
            // down points from the right edge toward the left, so the rail sits 0.09 m inside the
            // right wall at 0.95 m height along the sloped run.
            var rail = right[1] + down * 0.09f + Vector3.up * 0.95f;
            var nextRail = right[2] + down * 0.09f + Vector3.up * 0.95f;
            var railMesh = ctx.Mesh("furn_metal");
            railMesh.SweepTube(new List<Vector3> { rail, nextRail }, 0.025f, 8, true, true);
            // Five short brackets at equal spacing, each running back toward the wall and slightly
            // downward.
            for (int n = 0; n <= 4; n++)
            {
                var support = Vector3.Lerp(rail, nextRail, n / 4f);
                railMesh.Tube(support, support - down * 0.08f + Vector3.down * 0.03f, 0.01f, 6, true);
            }

            var tilt = b.CeilingTile > 0 ? b.CeilingTile : 0.6f;
            float tx = tilt / 2f - 0.02f, tz = tilt - 0.02f;
            // One ceiling panel over each landing, then two along the slope at one third and two
            // thirds.
            AngledCeilingPanel(ctx, new Vector3(points[0].x, 0, (points[0].z + points[1].z) / 2), Vector3.forward, h, 0, 0, true, tx, tz);
            AngledCeilingPanel(ctx, new Vector3(points[3].x, 0, (points[2].z + points[3].z) / 2), Vector3.forward, lowerTopY, 0, 3, true, tx, tz);
            for (int n = 1; n <= 2; n++)
            {
                float u = n / 3f; var mid = Vector3.Lerp(points[1], points[2], u);
                var dir = Flat(points[2] - points[1]).normalized;
                // slope is ceiling rise per metre of horizontal run; e.g. tops of 3 and -1 over an
                // 8 m run give -0.5.
                float topAtA = Mathf.Lerp(topY[1], topY[2], u), slope = (topY[2] - topY[1]) / Flat(points[2] - points[1]).magnitude;
                AngledCeilingPanel(ctx, mid, dir, topAtA, slope, n, n == 2, tx, tz);
            }

            var furniture = new WallPlan { H = h };
            // Furniture faces go along both side walls of the upper landing (p = 0) and the lower
            // landing (p = 2), never on the slope.
            foreach (int p in new[] { 0, 2 })
                foreach (float sign in new[] { -1f, 1f })
                {
                    var lower = sign < 0 ? left : right; float along = points[p].x + sign * halfWidth;
                    float start = p == 0 ? -edge + FloodSlab : lower[2].z + 0.3f;
                    float end = p == 0 ? lower[1].z - 0.3f : edge - FloodSlab;
                    // Runs shorter than NarrowRampHalf are skipped as too short to furnish.
                    if (end - start < NarrowRampHalf) continue;
                    furniture.Faces.Add(new WallFace { O = new Vector3(along, points[p].y, start), A = Vector3.forward,
                        N = sign < 0 ? Vector3.right : Vector3.left, Len = end - start });
                }
            FeatureFactory.AngledRampDetails(ctx, furniture, points[2].y);
            for (int n = 0; n < 3; n++)
            {
                var flat = Flat(points[n + 1] - points[n]);
                float length = flat.magnitude;
                // About one AI node per StairWidth of horizontal run, at least one per segment,
                // placed at the sub-segment midpoints 0.3 m above the floor.
                int steps = Mathf.Max(1, Mathf.RoundToInt(length / StairWidth));
                for (int step = 0; step < steps; step++) AiNode(ctx, Vector3.Lerp(points[n], points[n + 1], (step + 0.5f) / steps) + Vector3.up * 0.3f);
            }

            int pickupIndex = 0;
            // One scrap spawn 60% along the upper landing and one at the middle of the lower
            // landing.
            foreach (var position in new[] { Vector3.Lerp(points[0], points[1], 0.6f), Vector3.Lerp(points[2], points[3], 0.5f) })
                ctx.Child("ScrapSpawn_" + (pickupIndex++) + "_General", position + Vector3.up * HbFrontEndZ, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = NarrowRampHalf;
        }

        /// <summary>
        /// Scatters up to three free-standing straight partitions aligned with the x or z axis
        /// inside larger bays.
        /// </summary>
        static void AddPartitions(TileBuildContext ctx)
        {
            var t = ctx.Spec;
            if (t.W * t.D < 100) return; // no tiny niches to wall off
            foreach (var tag in new[] { "hall", "authored", "balcony", "speakerroom", "async", "stairs", "ramp", "stopsign", "tall" })
                if (t.Tags.Contains(tag)) return; // authored set pieces and high multi-story infrastructure stay clean

            // Up to three free-standing partition segments.
            for (int tries = 0; ctx.Partitions.Count < 3 && tries < 40; tries++)
            {
                bool horizontal = ctx.Chance(0.5f); float len = ctx.Range(2f, 4.5f);
                // hw and hd are the segment's half extents: half its length along its axis and
                // Inset across it.
                float hw = horizontal ? len / 2 : Inset, hd = horizontal ? Inset : len / 2; // the segment's own footprint
                float aisle = 2.4f; // clear aisle between the segment and the tile's walls
                // Skips a draw when the bay cannot keep a 2.4 m aisle on both sides plus 0.5 m of
                // placement range.
                if (ctx.HalfW - aisle - hw < 0.5f || ctx.HalfD - aisle - hd < 0.5f) continue;
                float x = ctx.Range(-ctx.HalfW + aisle + hw, ctx.HalfW - aisle - hw);
                float z = ctx.Range(-ctx.HalfD + aisle + hd, ctx.HalfD - aisle - hd);
                var fin = new UnityEngine.Rect(x - hw, z - hd, 2 * hw, 2 * hd);
                if (!PartitionClear(ctx, Grow(fin, 1.4f))) continue;
                var w = horizontal ? new InteriorWall(x - hw, z, x + hw, z) : new InteriorWall(x, z - hd, x, z + hd);
                w.Height = PartitionHeights[ctx.RangeInt(0, PartitionHeights.Length)]; w.Thickness = 0.15f;
                ctx.Partitions.Add(w);
                BuildPartitionSpot(ctx, w, ctx.Partitions.Count - 1);
            }
            // PartitionRooms and PartitionWalls are running totals; the wall total includes any
            // fins in ctx.Partitions.
            if (ctx.Partitions.Count > 0) PartitionRooms++;
            PartitionWalls += ctx.Partitions.Count;
        }

        /// <summary>Builds one partition wall (faces, rail, top cap and a clearance collider) under its own inactive
        /// group and marks its footprint as blocked on the occupancy grid.</summary>
        static void BuildPartitionSpot(TileBuildContext ctx, InteriorWall w, int index, float baseY = 0f)
        {
            // A Height of zero or less means full room height; explicit heights are clamped to
            // ctx.H.
            float height = w.Height > 0 ? Mathf.Min(w.Height, ctx.H) : ctx.H;
            var a = new Vector3(w.A.x, 0, w.A.y);
            var b = new Vector3(w.B.x, 0, w.B.y);
            float len = Vector3.Distance(a, b);
            float thick = w.Thickness, half = thick / 2;
            var dir = (b - a) / len;
            // side is the horizontal normal of the wall; the faces are offset half the thickness
            // along it either way.
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            var mid = (a + b) / 2;
            // Negating atan2 maps the wall direction onto Unity's clockwise yaw, so the rotated
            // local x axis lies along the wall; e.g. dir = +z gives -90.
            float yaw = -Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
            var group = ctx.Child(PartitionSpotName + index, Vector3.zero);

            var faces = new MeshBuilder();
            // The two long faces wind in opposite orders so each one faces outward, and the two
            // quads after them close the ends.
            FaceRect(faces, b + side * half, a + side * half, 0, height, side, 0, len, ctx.H);
            FaceRect(faces, a - side * half, b - side * half, 0, height, -side, 0, len, ctx.H);
            Quad4(faces, a + side * half, a + side * half + Vector3.up * height, a - side * half + Vector3.up * height, a - side * half, -dir);
            Quad4(faces, b - side * half, b - side * half + Vector3.up * height, b + side * half + Vector3.up * height, b + side * half, dir);
            PartitionMesh(ctx, group, ctx.WallKey, faces, index);

            var rail = new MeshBuilder();
            // The wooden rail is only added to partitions taller than this threshold, at 0.8225 m.
            if (height > 0.94500005f)
                rail.SolidBox(mid + Vector3.up * 0.8225f, new Vector3(len + 0.044f, 0.045f, thick + 0.044f), yaw, 1f, true, true);
            PartitionMesh(ctx, group, "furn_wood", rail, index);

            // Only walls with an explicit height get a top cap; full-height walls meet the
            // ceiling.
            if (w.Height > 0)
            {
                var cap = new MeshBuilder();
                cap.SolidBox(mid + Vector3.up * (height + 0.025f), new Vector3(len + 0.04f, 0.05f, thick + 0.04f), yaw, 1f, true, false);
                PartitionMesh(ctx, group, ctx.Biome.TrimKey, cap, index);
            }

            var clear = ctx.Child("Col_Clear", mid + Vector3.up * (height / 2), group);
            clear.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            clear.AddComponent<BoxCollider>().size = new Vector3(len, height, thick);
            // Summing the absolute axis components gives the blocked extent: an axis-aligned wall
            // marks len by thickness plus 0.3 m, a diagonal one its bounding box.
            ctx.Grid.Mark(FlatRect(mid, Abs(dir * len) + Abs(side * (thick + 0.3f))), Cell.Blocked);
            // baseY lifts the whole group, meshes and collider together, after everything is built
            // at floor level.
            if (baseY != 0) group.transform.localPosition += Vector3.up * baseY;
            // The group is left inactive when this method returns.
            group.SetActive(false);
        }

        static void PartitionMesh(TileBuildContext ctx, GameObject group, string key, MeshBuilder mb, int index)
        {
            // Empty builders, such as a rail that was skipped, create no child object.
            if (mb.IsEmpty) return;
            var go = ctx.Child("Mesh_" + key, Vector3.zero, group);
            // The mesh name joins the tile root name, partition index and material key, so each
            // partition mesh gets a distinct name within its tile.
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_Partition" + index + "_" + key));
            go.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// Pads every edge by m; e.g. a 2 by 1 rect at the origin grown by 0.5 becomes 3 by 2
        /// starting at (-0.5, -0.5).
        /// </summary>
        static UnityEngine.Rect Grow(UnityEngine.Rect r, float m) =>
            new UnityEngine.Rect(r.xMin - m, r.yMin - m, r.width + 2 * m, r.height + 2 * m);

        /// <summary>
        /// Axis-aligned bounds of a wall's centre line, padded by pad, whatever order the endpoints
        /// are in.
        /// </summary>
        static UnityEngine.Rect WallRect(InteriorWall w, float pad) =>
            UnityEngine.Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x) - pad, Mathf.Min(w.A.y, w.B.y) - pad,
                                        Mathf.Max(w.A.x, w.B.x) + pad, Mathf.Max(w.A.y, w.B.y) + pad);

        /// <summary>True when the area touches no doorway, interior wall, partition, block, hole or platform.</summary>
        static bool PartitionClear(TileBuildContext ctx, UnityEngine.Rect area)
        {
            var t = ctx.Spec;
            // The checks return at the first overlap, doorways first.
            if (!DoorwaysClear(t, area)) return false;
            foreach (var w in t.InteriorWalls)
                if (WallRect(w, HbFrontEndZ).Overlaps(area)) return false;
            foreach (var w in ctx.Partitions)
                if (WallRect(w, HbFrontEndZ).Overlaps(area)) return false;
            // Blocks are stored as (centre x, centre z, width, depth), so they are converted back
            // to corner-based rects here.
            foreach (var blk in t.Blocks)
                if (new UnityEngine.Rect(blk.x - blk.z / 2, blk.y - blk.w / 2, blk.z, blk.w).Overlaps(area)) return false;
            foreach (var hole in t.Holes)
                if (new UnityEngine.Rect(hole.X - hole.SX / 2, hole.Z - hole.SZ / 2, hole.SX, hole.SZ).Overlaps(area)) return false;
            // Platform corners may come in any order, so min/max normalises them.
            foreach (var p in t.Platforms)
                if (UnityEngine.Rect.MinMaxRect(Mathf.Min(p.X0, p.X1), Mathf.Min(p.Z0, p.Z1),
                                                Mathf.Max(p.X0, p.X1), Mathf.Max(p.Z0, p.Z1)).Overlaps(area)) return false;
            return true;
        }
    }
}
