/*
 * Builds the set pieces that make each home-level room template recognisable, as part of
 * FeatureFactory. HomeNewRooms switches on the tile spec's name to build a window gallery, an
 * attic with sloped ceilings and shrinking doors, a dining room, or twin parlours. HallNiches runs
 * separately and may cut one lit shelf niche into a long hall. Every builder follows the same
 * pattern: it writes geometry into MeshBuilders fetched from the TileBuildContext by material key,
 * adds colliders, marks grid cells blocked, adds no-panel zones, and claims wall spans on the
 * shared WallPlan. ShingleCourse and Slab are quad helpers for sloped strips.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// The volumes that make each home-level template recognisable on arrival: lit wall niches in long
    /// halls, a window gallery with window seats, a dining room under a lit chandelier with a persian rug,
    /// twin parlours, and an attic under the sloping roof with its row of shrinking doors.
    /// </summary>
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// Emits three faces of a sloped strip running from the lo edge to the hi edge and from z0
        /// to z1, raised by lift along up: a top face offset t along up, a face across the lo edge
        /// facing from hi toward lo, and an end face at z0. UVs repeat every 1.2 units, so a run of
        /// 2.4 gives u = 2.
        /// </summary>
        static void ShingleCourse(MeshBuilder mb, Vector3 lo, Vector3 hi, Vector3 up, float z0, float z1, float t, float lift)
        {
            var a = new Vector3(lo.x, lo.y, z0) + up * lift;
            var b = new Vector3(lo.x, lo.y, z1) + up * lift;
            var c = new Vector3(hi.x, hi.y, z0) + up * lift;
            var d = new Vector3(hi.x, hi.y, z1) + up * lift;
            var topUp = up * t;
            // Normal of the lo-edge face points from hi back toward lo, away from the strip.
            var dir = (lo - hi).normalized;
            float run = Vector3.Distance(lo, hi), len = z1 - z0;
            mb.Quad(a + topUp, c + topUp, d + topUp, b + topUp, up, Vector2.zero, new Vector2(run / 1.2f, 0), new Vector2(run / 1.2f, len / 1.2f), new Vector2(0, len / 1.2f));
            mb.Quad(a, a + topUp, b + topUp, b, dir, Vector2.zero, new Vector2(0, PanelLift), new Vector2(len / 1.2f, PanelLift), new Vector2(len / 1.2f, 0));
            mb.Quad(a, c, c + topUp, a + topUp, Vector3.back, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }

        /// <summary>
        /// Emits a slab of thickness t whose top runs from edge e to edge r and from z0 to z1. It
        /// emits top, bottom, the z0 end and the side at e; that side's normal takes the sign of
        /// e.x, so e.x = -3 faces -X.
        /// </summary>
        static void Slab(MeshBuilder mb, Vector3 e, Vector3 r, float z0, float z1, Vector3 up, float t)
        {
            var a = new Vector3(e.x, e.y, z0); var b = new Vector3(e.x, e.y, z1);
            var c = new Vector3(r.x, r.y, z0); var d = new Vector3(r.x, r.y, z1);
            float run = Vector3.Distance(e, r), len = z1 - z0;
            mb.Quad(a, c, d, b, up, Vector2.zero, new Vector2(run / 1.2f, 0), new Vector2(run / 1.2f, len / 1.2f), new Vector2(0, len / 1.2f));
            // The bottom face is the top face moved t against up, with its normal flipped.
            var down = -up * t;
            mb.Quad(a + down, c + down, d + down, b + down, -up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            mb.Quad(a, c, c + down, a + down, Vector3.back, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            mb.Quad(a, b, b + down, a + down, new Vector3(Mathf.Sign(e.x), 0, 0), Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }

        /// <summary>
        /// Adds a box collider at c with size s and tags its object with the biome's floor tag
        /// through TileFactory.SafeTag.
        /// </summary>
        static void SafeFloorCollider(TileBuildContext ctx, Vector3 c, Vector3 s) =>
            TileFactory.SafeTag(ctx.Collider(c, s).gameObject, ctx.Biome.FloorTag);

        /// <summary>
        /// Tries to place one lit niche in a hall-tagged tile whose longer side is at least 14, as
        /// long as the home-detail budget has room. Each success increments HomeDetails so the
        /// budget check counts it.
        /// </summary>
        static void HallNiches(TileBuildContext ctx, WallPlan plan)
        {
            // Because of short-circuiting, the 75% chance is drawn only after the cheaper checks
            // pass, so whether a random value is consumed depends on them.
            if (!ctx.Spec.Tags.Contains("hall") || Mathf.Max(ctx.Spec.W, ctx.Spec.D) < 14f ||
                ctx.HomeDetails >= ctx.HomeDetailTarget || !ctx.Chance(0.75f))
            {
                return;
            }
            int want = 1;
            int made = 0;
            // Up to 12 attempts to get the single niche wanted. Each attempt runs HallNiche
            // through Switched with HallNicheName and counts as made only when that call returns
            // true.
            for (int attempt = 0; attempt < 12 && made < want; attempt++)
            {
                if (Switched(ctx, () => HallNiche(ctx, plan, made), HallNicheName)) { made++; ctx.HomeDetails++; }
            }
        }

        /// <summary>
        /// Builds one niche on a face chosen by PickFace: walls below, beside and above the
        /// opening, a sill, shelves, trim, ceiling cans, light anchors and random shelf items.
        /// Returns false, having built nothing, when no face or no clear span is found. index keeps
        /// the light anchor names apart.
        /// </summary>
        static bool HallNiche(TileBuildContext ctx, WallPlan plan, int index)
        {
            float wallH = ctx.H;
            var face = PickFace(ctx, plan, 4f, true);
            if (face == null) return false;

            // The head keeps at least 0.9 below the ceiling. Example: with wallH 3, sill 0.8 and a
            // drawn 1.8, sill + 1.8 = 2.6 is capped to 2.1.
            float sill = ctx.Range(L0SoffitDrop, 1f);
            float head = Mathf.Min(wallH - 0.9f, sill + ctx.Range(1.7f, 2f));

            // Widest opening that fits, stepping down a tread at a time; the span adds a jamb on each side.
            float width = 0f, at = 0f, span = 0f;
            Rect foot = default;
            // Starts at min(9, face.Len - 2.56) and steps down by Tread until a fit is found or
            // the width falls below TbDepth. Example: face.Len 8 gives width 5.44 and span 6.0,
            // and then a must be exactly 1 to leave 1 clear at each end.
            for (float depth = Mathf.Min(9f, face.Len - 2f - 0.56f); depth >= TbDepth && width <= 0f; depth -= Tread)
            {
                // The span adds two 0.28 jambs to the opening width, the same 0.28 used later for
                // left and right.
                float step0 = depth + 0.56f;
                if (!FindSpan(ctx, plan, face, step0, 0f, wallH, GreatRoomFurred, out float a)) continue;
                if (a < 1f || a + step0 > face.Len - 1f) continue;
                var a0 = face.Point(a, CurbH, 0f);
                var a1 = face.Point(a + step0, 0.57f, 0f);
                // The footprint runs along the span from CurbH to 0.57 off the wall, normalised
                // into a min/max rect on the XZ plane.
                var box = Rect.MinMaxRect(Mathf.Min(a0.x, a1.x), Mathf.Min(a0.z, a1.z), Mathf.Max(a0.x, a1.x), Mathf.Max(a0.z, a1.z));
                // Accepted only if the grid cells are free, no wall opening is within 1, and the
                // footprint grown by TbSlab keeps the doorways clear.
                if (ctx.Grid.IsFree(box) && !plan.HitsOpening(box, 1f) && TileFactory.DoorwaysClear(ctx.Spec, Grow(box, TbSlab)))
                {
                    width = depth; at = a; span = step0; foot = box;
                }
            }
            if (width <= 0f) return false;

            float yaw = WallPlan.Yaw(face.A);
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            // Builds one wall block between positions s0 and s1 along the face and heights yb to
            // yt. It sits 0.21 out from the face, is BeamT thick, and gets a matching rotated
            // collider.
            void Block(float s0, float s1, float yb, float yt, bool top, bool bottom)
            {
                Vector3 c = face.Point((s0 + s1) / 2f, 0.21f, (yb + yt) / 2f);
                Vector3 s = new Vector3(s1 - s0, yt - yb, BeamT);
                wall.SolidBox(c, s, yaw, 1f, top, bottom);
                ctx.Collider(c, s, yaw);
            }

            var moulding = ctx.Mesh(ctx.Biome.TrimKey);
            float left = at + 0.28f;
            float right = at + span - 0.28f;
            Block(at, at + span, 0f, sill, false, false);        // below the sill
            Block(at, left, sill, wallH, false, false);          // left jamb
            Block(right, at + span, sill, wallH, false, false);  // right jamb
            Block(left, right, head, wallH, false, true);        // above the head
            // Sill board 0.06 wider than the opening. Its centre at sill + 0.015 puts its top at
            // sill + 0.03, which matches levels[0].
            moulding.SolidBox(face.Point((left + right) / 2f, 0.23f, sill + 0.015f), new Vector3(width + 0.06f, 0.03f, 0.46f), yaw, 1f, true, true);

            // One or two shelves between sill and head; items stand on the sill and on every shelf.
            int shelves = ctx.Chance(0.5f) ? 2 : 1;
            // levels[0] is the sill surface, and levels[i] is the top of shelf i. Shelves divide
            // the sill-to-head height evenly. Example: sill 0.8, head 2.1 and two shelves put
            // shelf centres at 1.233 and 1.667.
            float[] levels = new float[shelves + 1];
            levels[0] = sill + 0.03f;
            for (int i = 1; i <= shelves; i++)
            {
                float y = Mathf.Lerp(sill, head, i / (shelves + 1f));
                // Shelves are 0.03 thick and centred on y, so items stand at y + 0.015.
                levels[i] = y + 0.015f;
                moulding.SolidBox(face.Point((left + right) / 2f, 0.19f, y), new Vector3(width, 0.03f, 0.38f), yaw, 1f, true, true);
            }

            // Architrave round the opening and a baseboard across the span.
            moulding.SolidBox(face.Point(left - 0.03f, 0.4275f, (sill + head + 0.06f) / 2f), new Vector3(0.06f, head - sill + 0.06f, 0.015f), yaw, 1f, true, false);
            moulding.SolidBox(face.Point(right + 0.03f, 0.4275f, (sill + head + 0.06f) / 2f), new Vector3(0.06f, head - sill + 0.06f, 0.015f), yaw, 1f, true, false);
            moulding.SolidBox(face.Point((left + right) / 2f, 0.4275f, head + 0.03f), new Vector3(width + 0.12f, 0.06f, 0.015f), yaw, 1f, true, false);
            moulding.SolidBox(face.Point(at + span / 2f, 0.43f, 0.0675f), new Vector3(span + 0.04f, 0.135f, PanelLift), yaw, 1f, true, false);
            // Short end pieces just beyond each end of the span, at both ends of the baseboard.
            moulding.SolidBox(face.Point(at - 0.01f, 0.21f, 0.0675f), new Vector3(PanelLift, 0.135f, BeamT), yaw, 1f, true, false);
            moulding.SolidBox(face.Point(at + span + 0.01f, 0.21f, 0.0675f), new Vector3(PanelLift, 0.135f, BeamT), yaw, 1f, true, false);

            // Ceiling cans in the head of the niche, and the light anchors that light them.
            int cans = Mathf.Max(2, Mathf.RoundToInt(width / 1.1f));
            var mb = ctx.Mesh("home_can");
            for (int i = 0; i < cans; i++)
            {
                Vector3 c = face.Point(left + width * (i + 0.5f) / cans, 0.21f, head);
                mb.Disc(c.x, c.z, head - 0.006f, 0.055f, 14, false);
                moulding.Ring(c.x, c.z, head - 0.004f, 0.055f, 0.08f, 14, false);
            }
            // One light anchor per 3.5 of width, rounded up. Width 5.44 gives 2 anchors, spaced
            // across the head just below the cans.
            int anchors = Mathf.Max(1, Mathf.CeilToInt(width / 3.5f));
            for (int i = 0; i < anchors; i++)
            {
                ctx.Child("LightAnchor_S_niche" + index + "x" + i + NicheLightSuffix, face.Point(left + width * (i + 0.5f) / anchors, 0.21f, head - 0.03f), null);
            }

            // Heading of the face normal in degrees, measured from +Z toward +X.
            float ang = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg;
            for (int level = 0; level < levels.Length; level++)
            {
                // The shelf is split into equal slots, and each slot gets an item with 75% chance.
                // Its position is drawn inside the slot, at least 0.45 from the slot's edges where
                // the slot is wider than 0.9. Example: slot 2 gives an offset of 0.45 to 1.55, and
                // slot 0.8 gives exactly the centre, 0.4.
                int slots = Mathf.Max(1, Mathf.RoundToInt(width / 1.6f));
                for (int j = 0; j < slots; j++)
                {
                    if (!ctx.Chance(0.75f)) continue;
                    float slot = width / slots;
                    var s = face.Point(left + slot * j + ctx.Range(Mathf.Min(0.45f, slot / 2f), Mathf.Max(slot / 2f, slot - 0.45f)), 0.21f, 0f);
                    FurnitureFactory.PlaceFixed(ctx, NicheItem(ctx), new Vector2(s.x, s.z), ang, levels[level], true);
                }
            }

            // Blocks the footprint in the grid, keeps panels a Tread away from it, and claims the
            // whole span of wall from floor to ceiling on the plan.
            ctx.Grid.Mark(foot, Cell.Blocked);
            ctx.NoPanelZones.Add(Rect.MinMaxRect(foot.xMin - Tread, foot.yMin - Tread, foot.xMax + Tread, foot.yMax + Tread));
            plan.ClaimWall(face, at, at + span, 0f, wallH);
            Plugin.Log.LogInfo($"[HallNiche] {ctx.Root.name}: lit niche {width:0.0} m wide, {shelves} shelf/shelves (TEST).");
            return true;
        }

        /// <summary>
        /// Picks one small shelf item from a single draw: books below 0.5 (half the time), a
        /// picture frame from 0.5 to 0.8, and a box otherwise.
        /// </summary>
        static FurniturePiece NicheItem(TileBuildContext ctx)
        {
            var p = new FurniturePiece("nicheitem");
            float r = ctx.Range(0f, 1f);
            if (r < 0.5f)
            {
                // A row of books, the last one sometimes leaning.
                string[] mix = { PaperKey, "furn_cardboard", CurtainKey, "furn_fabric", "old_wood_dark" };
                // Books stand side by side from x = -0.17 with 0.003 gaps. At most ten books 0.045
                // wide end near x = 0.31.
                int layers = ctx.RangeInt(5, 10);
                float x = -0.17f;
                for (int i = 0; i < layers; i++)
                {
                    float w = ctx.Range(0.025f, 0.045f);
                    float h = ctx.Range(0.17f, 0.23f);
                    float th = ctx.Range(0.13f, 0.17f);
                    // Only the last book may lean: it is rolled -16 degrees about Z and moved 0.03
                    // along the row.
                    bool lift = i == layers - 1 && ctx.Chance(0.5f);
                    var tilt = lift ? Quaternion.Euler(0f, 0f, -16f) : Quaternion.identity;
                    p.Top(ctx.Pick(mix), new Vector3(x + w / 2f + (lift ? 0.03f : 0f), h / 2f + 0.002f, 0f),
                        new Vector3(w, h, th), 0.004f, tilt);
                    x += w + 0.003f;
                }
            }
            else if (r < 0.8f)
            {
                // A small standing picture frame.
                var bend = Quaternion.Euler(-10f, 0f, 0f);
                // The frame leans back 10 degrees. The paper insert is moved 0.008 along the
                // tilted forward axis so it sits on the frame's face, and a strut angled at 28
                // degrees props the frame from behind.
                p.Top(WoodKey, new Vector3(0f, 0.1f, 0f), new Vector3(0.16f, 0.2f, 0.018f), 0.004f, bend);
                p.Box(PaperKey, new Vector3(0f, 0.1f, 0.003f) + bend * new Vector3(0f, 0f, 0.008f), new Vector3(0.12f, 0.15f, 0.004f), bend);
                p.Box(WoodKey, new Vector3(0f, 0.06f, -0.05f), new Vector3(0.02f, 0.11f, 0.012f), Quaternion.Euler(28f, 0f, 0f));
            }
            else
            {
                p.VanillaBox(new Vector3(0f, 0.06f, 0f), new Vector3(0.23f, 0.12f, 0.16f), Quaternion.identity);
            }
            return p;
        }

        /// <summary>
        /// Builds a window seat from a plinth, a trim box, a seat cushion and a back cushion tilted
        /// 10 degrees. The trim box spans heights 0.07 to 0.32 and the cushion 0.32 to 0.42, so the
        /// single collision box, 0.42 tall and centred at 0.21, reaches the top of the cushion but
        /// not the back cushion.
        /// </summary>
        static FurniturePiece WindowSeat()
        {
            var p = new FurniturePiece("window_seat");
            p.Top("furn_rubber", new Vector3(0f, 0.035f, -0.03f), new Vector3(1.38f, 0.07f, 0.4f), 0.004f, null);
            p.Top("home_trim", new Vector3(0f, 0.195f, 0f), new Vector3(1.4f, 0.25f, 0.46f), 0.01f, null);
            p.SoftBox("home_sofa_slate", new Vector3(0f, 0.37f, 0.01f), new Vector3(1.38f, 0.1f, 0.44f), 0.035f, null, 2);
            p.SoftBox("home_sofa_slate", new Vector3(0f, 0.59f, -0.17f), new Vector3(1.34f, 0.34f, 0.1f), 0.045f, Quaternion.Euler(-10f, 0f, 0f), 2);
            p.Collide(new Vector3(0f, 0.21f, 0f), new Vector3(1.4f, 0.42f, 0.46f), 0f);
            return p;
        }

        /// <summary>
        /// Builds a brass six-arm chandelier hanging from the ceiling point top, with a light
        /// anchor and a 2.4 square no-panel zone under it.
        /// </summary>
        static void DiningChandelier(TileBuildContext ctx, Vector3 top)
        {
            const float scale = 1.3f;
            MeshBuilder brass = ctx.Mesh(BrassKey);
            MeshBuilder glass = ctx.Mesh("home_can");
            MeshBuilder trim = ctx.Mesh("home_trim");
            // Drop is capped at 0.9 and shrinks with a low ceiling. Example: H = 3.5 gives 0.5, so
            // the body hangs 0.5 below top.
            float drop = Mathf.Min(0.9f, ctx.H - 3f);
            float y = top.y - drop;

            // Ceiling rose, stem and the turned centre body.
            brass.Cylinder(top + Vector3.down * 0.05f, 0.143f, 0.05f, 20, false, true, 1f);
            // The stem runs from just under the ceiling rose down to y + 0.416 on the body.
            brass.Tube(top + Vector3.down * 0.05f, new Vector3(top.x, y + 0.416f, top.z), 0.0156f, 8, true);
            brass.Lathe(new Vector3(top.x, y, top.z), new[]
            {
                new Vector2(0.0013f, 0f), new Vector2(0.065f, 0.026f), new Vector2(0.117f, 0.117f), new Vector2(0.091f, 0.208f),
                new Vector2(0.0455f, 0.26f), new Vector2(0.065f, 0.351f), new Vector2(0.026f, 0.416f), new Vector2(0.0013f, 0.429f)
            }, 18, 0f);

            // Six curved arms, each with a cup, a candle sleeve and a bulb.
            for (int i = 0; i < 6; i++)
            {
                // Arms point every 60 degrees around Y. Arm positions are scaled by 1.3 but tube
                // and cup radii are not, so each cup sits 0.546 out and 0.208 up from the hub.
                Vector3 dir = Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward;
                Vector3 hub = new Vector3(top.x, y, top.z);
                Vector3 cup = hub + dir * 0.42f * scale + Vector3.up * 0.16f * scale;
                // Each arm is a tube swept through four points: out from the upper hub, dipping,
                // then rising into the cup.
                brass.SweepTube(new List<Vector3>
                {
                    hub + Vector3.up * 0.1f * scale + dir * 0.06f * scale,
                    hub + dir * 0.25f * scale + Vector3.up * 0.02f * scale,
                    hub + dir * 0.4f * scale + Vector3.up * 0.06f * scale,
                    cup
                }, 0.0143f, 8, false, false);
                brass.Cylinder(cup, 0.0494f, 0.0325f, 12, true, true, 1f);
                // On each cup stand a trim sleeve and then a glass bulb, both placed higher by
                // scale.
                trim.Cylinder(cup + Vector3.up * 0.025f * scale, 0.0169f, 0.117f, 8, true, false, 1f);
                glass.Cylinder(cup + Vector3.up * 0.115f * scale, 0.0208f, 0.0585f, 10, true, false, 1f);
            }
            ctx.Child("LightAnchor_S_lamp", new Vector3(top.x, y + 0.1f, top.z), null);
            ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(top.x, top.z, 2.4f, 2.4f));
        }

        /// <summary>
        /// Adds the fixed features for four named home templates; any other spec name falls through
        /// the switch and adds nothing. The local helpers share ctx and plan.
        /// </summary>
        static void HomeNewRooms(TileBuildContext ctx, WallPlan plan)
        {
            // Longest perimeter face on the given side of the room.
            WallFace Side(char side)
            {
                WallFace best = null;
                foreach (WallFace f in plan.Faces)
                {
                    if (!f.Perimeter) continue;
                    bool match;
                    // The side names the wall by where its inward normal points: the 'S' face has
                    // a normal toward +Z. Any letter other than S, N or E is treated as W. Among
                    // matching faces the longest wins, and on a tie the first one found is kept.
                    switch (side)
                    {
                        case 'S': match = f.N.z > 0.9f; break;
                        case 'N': match = f.N.z < -0.9f; break;
                        case 'E': match = f.N.x < -0.9f; break;
                        default: match = f.N.x > 0.9f; break;
                    }
                    if (match && (best == null || f.Len > best.Len)) best = f;
                }
                return best;
            }

            // Lays a floor rug of w by d centred at (x, z): a top quad at 0.012 plus a thin box
            // under it.
            void Rug(float x, float z, float w, float d, string key)
            {
                var verts = new List<Vector3>
                {
                    new Vector3(x - w / 2f, 0.012f, z - d / 2f),
                    new Vector3(x - w / 2f, 0.012f, z + d / 2f),
                    new Vector3(x + w / 2f, 0.012f, z + d / 2f),
                    new Vector3(x + w / 2f, 0.012f, z - d / 2f)
                };
                var normals = new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                var uvs = new List<Vector2> { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                // The winding is picked so the triangles agree with the up normal. For these
                // corners the cross product is (0, w·d, 0), so positive sizes take the first
                // order.
                var tris = new List<int>(Vector3.Dot(Vector3.Cross(verts[1] - verts[0], verts[2] - verts[0]), Vector3.up) >= 0f
                    ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 });
                ctx.Mesh(key).AddTriangles(verts, normals, uvs, tris);
                ctx.Mesh(key).SolidBox(new Vector3(x, 0.006f, z), new Vector3(w, 0.01f, d), 0f, 1f, false, false);
            }

            // Places a painting marker 0.03 off the given face, turned to face along the face
            // normal and flipped 180 degrees about Z, with its Y scale set to h. w only sizes the
            // claim. The claim adds 0.2 on each side: with y 2.35 and h 0.85 it covers heights
            // 1.725 to 2.975.
            void Picture(WallFace wallFace, float along, float y, float w, float h)
            {
                if (wallFace == null) return;
                GameObject art = ctx.Child(VanillaPaintingMarker, wallFace.Point(along, 0.03f, y), null);
                art.transform.localRotation = Quaternion.LookRotation(wallFace.N) * Quaternion.Euler(0f, 0f, 180f);
                art.transform.localScale = new Vector3(1f, h, 1f);
                plan.ClaimWall(wallFace, along - w / 2f - 0.2f, along + w / 2f + 0.2f, y - h / 2f - 0.2f, y + h / 2f + 0.2f);
            }

            switch (ctx.Spec.Name)
            {
                case "WindowGallery":
                {
                    // Four tall windows along the east wall, each with a seat in front of it.
                    WallFace east = Side('E');
                    // Windows sit 0.1 inside the east edge. The seat centre is 0.31 in from there,
                    // which is about half the seat's 0.46 depth plus a small gap.
                    float x = ctx.HalfW - 0.1f;
                    ctx.Mesh("home_rail_wood");
                    ctx.Mesh(CurtainKey);
                    ctx.Mesh("l0_curtain");
                    // The four windows are placed symmetrically along Z, about 5 apart.
                    foreach (float z in new[] { -7.6f, -2.55f, 2.55f, 7.6f })
                    {
                        TileFactory.LvWindow(ctx, x, z, Vector3.left, 1f, 3.1f, 1.45f);
                        FurnitureFactory.PlaceFixed(ctx, WindowSeat(), new Vector2(x - 0.31f, z), 270f, 0f, true);
                        // Blocks 1.12 of floor in from the window line and 1.05 to each side of
                        // the window centre, so layout keeps clear of each seat.
                        ctx.Grid.Mark(Rect.MinMaxRect(x - 0.62f - 0.5f, z - 0.95f - 0.1f, x, z + 0.95f + 0.1f), Cell.Blocked);
                        if (east != null)
                        {
                            // The window centre is turned into a position along the east face, and
                            // 1.1 either side of it is claimed full height.
                            float along = east.Lateral(new Vector3(x, 0f, z));
                            plan.ClaimWall(east, along - 1.1f, along + 1.1f, 0f, ctx.H);
                        }
                    }
                    // Two long runners down the middle of the room. The plain runner is narrower
                    // and sits 0.003 higher, so the band shows as a border around it.
                    ctx.Mesh("home_rug_band").SolidBox(new Vector3(0f, 0.01f, 0f), new Vector3(2.6f, 0.02f, 16f), 0f, 1f, true, false);
                    ctx.Mesh("home_rug_plain").SolidBox(new Vector3(0f, 0.013f, 0f), new Vector3(2.2f, 0.02f, 15.6f), 0f, 1f, true, false);
                    return;
                }
                case "AtticRoom":
                {
                    // Two roof slopes from the eaves up to a flat ridge strip.
                    float h = ctx.H;
                    // The slopes run from the eave line at height 1.7 near the side walls up to
                    // the full height at x = ±2.2, leaving a flat strip between them.
                    float eave = 1.7f;
                    float outer = ctx.HalfW - 0.1f;
                    float inner = 2.2f;
                    float halfD = ctx.HalfD;
                    MeshBuilder ceiling = ctx.Mesh(ctx.CeilingKey ?? ctx.Biome.CeilingKey);
                    ctx.Mesh(ctx.WallKey);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var lo0 = new Vector3(side * outer, eave, -halfD);
                        var lo1 = new Vector3(side * outer, eave, halfD);
                        var hi0 = new Vector3(side * inner, h, -halfD);
                        var hi1 = new Vector3(side * inner, h, halfD);
                        // The normal is flipped to point downward, so the slope faces into the
                        // room.
                        Vector3 n = Vector3.Cross(hi1 - lo0, lo1 - lo0).normalized;
                        if (n.y > 0f) n = -n;
                        float slope = Vector3.Distance(lo0, hi0);
                        var verts = new List<Vector3> { lo0, lo1, hi1, hi0 };
                        var normals = new List<Vector3> { n, n, n, n };
                        // UVs repeat every 2 units along the length and up the slope.
                        var uvs = new List<Vector2>
                        {
                            new Vector2(-halfD / 2f, 0f), new Vector2(halfD / 2f, 0f), new Vector2(halfD / 2f, slope / 2f), new Vector2(-halfD / 2f, slope / 2f)
                        };
                        var tris = new List<int>(Vector3.Dot(Vector3.Cross(verts[1] - verts[0], verts[2] - verts[0]), n) >= 0f
                            ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 });
                        ceiling.AddTriangles(verts, normals, uvs, tris);
                        // The collider is pushed 0.06 up out of the slope, which is half its 0.12
                        // thickness. It is rotated about Z so its X axis follows the slope.
                        // Example: H 4 and HalfW 6 give a rise of 2.3 and a run of 3.7, which is
                        // 148.1 degrees on the +X side and 31.9 on the -X side.
                        ctx.Collider((lo0 + hi1) / 2f + n * -0.06f, new Vector3(slope, 0.12f, 2f * halfD)).transform.localRotation =
                            Quaternion.Euler(0f, 0f, Mathf.Atan2(h - eave, side * (inner - outer)) * Mathf.Rad2Deg);
                        // The lowest 1.4 under each slope, next to the side wall, is blocked in
                        // the grid. Panels are kept off the whole sloped band.
                        ctx.Grid.Mark(Rect.MinMaxRect(side > 0f ? outer - 1.4f : -outer, -halfD, side > 0f ? outer : -outer + 1.4f, halfD), Cell.Blocked);
                        ctx.NoPanelZones.Add(Rect.MinMaxRect(side > 0f ? inner - 0.4f : -outer - 0.2f, -halfD, side > 0f ? outer + 0.2f : -inner + 0.4f, halfD));
                    }

                    // Three ever smaller doors in a row on the west wall.
                    WallFace west = Side('W');
                    // Without a west perimeter face the attic keeps its slopes but gets no doors.
                    if (west == null) return;
                    MeshBuilder door = ctx.Mesh("home_door_small");
                    MeshBuilder trim = ctx.Mesh("home_trim");
                    MeshBuilder brass = ctx.Mesh(BrassKey);
                    // The first door is centred at z = -7.5 on the west wall.
                    float at = west.Lateral(new Vector3(-outer, 0f, -7.5f));
                    foreach (float size in new[] { 1f, 0.72f, 0.48f })
                    {
                        float dw = 0.9f * size;
                        float dh = 1.55f * size;
                        float frame = 0.07f * size;
                        float s0 = at - dw / 2f;
                        float s1 = at + dw / 2f;
                        // Each door is a flat quad 0.026 off the wall. Its winding is chosen with
                        // the same cross-product check against the face normal.
                        var verts = new List<Vector3> { west.Point(s0, 0.026f, 0f), west.Point(s0, 0.026f, dh), west.Point(s1, 0.026f, dh), west.Point(s1, 0.026f, 0f) };
                        var normals = new List<Vector3> { west.N, west.N, west.N, west.N };
                        var uvs = new List<Vector2> { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                        var tris = new List<int>(Vector3.Dot(Vector3.Cross(verts[1] - verts[0], verts[2] - verts[0]), west.N) >= 0f
                            ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 });
                        door.AddTriangles(verts, normals, uvs, tris);
                        // The side jambs and the head trim are scaled with the door.
                        WallPlan.Piece(trim, west, s0 - frame, s0, 0f, dh + frame, 0f, 0.045f);
                        WallPlan.Piece(trim, west, s1, s1 + frame, 0f, dh + frame, 0f, 0.045f);
                        WallPlan.Piece(trim, west, s0 - frame, s1 + frame, dh, dh + frame, 0f, 0.045f);
                        // The brass knob sits 0.12·size in from the s1 edge at 0.48 of the door
                        // height.
                        brass.SolidBox(west.Point(s1 - 0.12f * size, 0.05f, 0.48f * dh), new Vector3(0.05f * size, 0.05f * size, 0.05f * size), WallPlan.Yaw(west.A), 1f, true, true);
                        plan.ClaimWall(west, s0 - 0.3f, s1 + 0.3f, 0f, dh + 0.3f);
                        // Advances to the next door centre, with a direction taken from the sign
                        // of west.A.z. Example: after the full-size door the step is 0.45 + 1 +
                        // 0.324 = 1.774; after the 0.72 door it is 0.324 + 1 + 0.214 = 1.538.
                        at += (west.A.z < 0f ? -1f : 1f) * (dw / 2f + 1f + 0.324f * (size < 0.9f ? 0.66f : 1f));
                    }
                    return;
                }
                case "DiningRoom":
                {
                    // The rug and the chandelier share the centre point (0, -0.4), so the
                    // chandelier hangs over the rug.
                    Rug(0f, -0.4f, 5.6f, 3.9f, "l0_rug_persian");
                    DiningChandelier(ctx, new Vector3(0f, ctx.H, -0.4f));
                    WallFace east = Side('E');
                    WallFace west = Side('W');
                    if (east != null)
                    {
                        // The two pictures face each other across the room, at z = -2.2 and
                        // centred 2.35 high.
                        Picture(east, east.Lateral(new Vector3(ctx.HalfW, 0f, -2.2f)), 2.35f, 1.1f, 0.85f);
                    }
                    if (west != null)
                    {
                        Picture(west, west.Lateral(new Vector3(-ctx.HalfW, 0f, -2.2f)), 2.35f, 1.1f, 0.85f);
                    }
                    return;
                }
                case "TwinParlors":
                {
                    WallFace north = Side('N');
                    // Each parlour, at x = ±5, gets its own rug and a picture above it on the
                    // north wall.
                    foreach (float side in new[] { -1f, 1f })
                    {
                        Rug(side * 5f, -0.6f, 4f, 3.2f, "l0_rug_persian");
                        if (north != null)
                        {
                            Picture(north, north.Lateral(new Vector3(side * 5f, 0f, ctx.HalfD)), 2.3f, 1.2f, 0.95f);
                        }
                    }
                    return;
                }
            }
        }
    }
}
