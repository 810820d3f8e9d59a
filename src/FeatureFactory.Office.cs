/*
 * Builds office features for a procedural level tile: a furnished reception counter under a
 * lowered wooden ceiling, floor finishes (vinyl aisle, green carpet, wood band) and wall pieces
 * (fire strobe, chair set into a wall, display niche). ApplyOffice is the entry point; it reads
 * the tile spec's tags and ctx.Chance rolls to choose which helpers to run, and it runs the
 * ceiling details and fallen tiles inside ctx.OwnStream calls with their own fixed keys. Wall
 * helpers try a face and span up to eight times, build geometry, then call plan.ClaimWall on that
 * stretch. Floor and niche helpers mark ctx.Grid cells Blocked. All geometry goes into
 * MeshBuilders fetched by material key through ctx.Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Office tile features: the check-in counter, floor finishes and wall details.
    /// </summary>
    internal static partial class FeatureFactory
    {
        /// <summary>Check-in counter: an L-shaped reception desk with monitors, a service bell,
        /// a shelf unit, a wall speaker and a lowered wooden ceiling with can lights.</summary>
        private static void BuildCheckIn(TileBuildContext ctx, WallPlan plan,
            System.Func<float, float, float, Vector3> P, Vector3 ua, Vector3 ub, Vector3 corner, float sx, float sz,
            float X, float Z, float H)
        {
            // Three corners of the L-shaped counter in the 2D local plane that P maps to world
            // space, scaled by CheckInK; line[1] is the corner shared by both legs.
            Vector2[] line =
            {
                new Vector2(6f, 3f) * CheckInK, new Vector2(3.2f, 3f) * CheckInK, new Vector2(1.15f, 5.05f) * CheckInK
            };
            // The variable names do not match the material keys: "chair" holds the chair-wood
            // material and is used for the counter slats, and "blue" holds the GapKey material
            // used for the plinth, front panel and monitors.
            MeshBuilder chair = ctx.Mesh("off_chairwood");
            MeshBuilder blue = ctx.Mesh(GapKey);
            MeshBuilder wood = ctx.Mesh("off_desk_white");
            MeshBuilder brass = ctx.Mesh(MetalKey);
            MeshBuilder scr = ctx.Mesh("furn_screen");
            MeshBuilder plastic = ctx.Mesh("furn_plastic");
            MeshBuilder paper = ctx.Mesh(PaperKey);
            Vector2 path = Vector2.zero;                        // local inward reference for normal orientation

            // d0 and d1 run along the two legs; n0 and n1 are their clockwise perpendiculars (d.y,
            // -d.x).
            Vector2 d0 = (line[1] - line[0]).normalized;
            Vector2 d1 = (line[2] - line[1]).normalized;
            Vector2 n0 = new Vector2(d0.y, -d0.x);
            Vector2 n1 = new Vector2(d1.y, -d1.x);
            // Both normals flip together so they point away from path, on the same side of the
            // midpoint of the first leg. Example: line[0]=(6,3)K and line[1]=(3.2,3)K give
            // d0=(-1,0) and n0=(0,1), and the dot with the midpoint (4.6,3)K is 3K > 0, so nothing
            // flips.
            if (Vector2.Dot(n0, (line[0] + line[1]) / 2f - path) < 0f)
            {
                n0 = -n0;
                n1 = -n1;
            }
            // Bisector of the two leg normals, passed to every CounterRun call so both legs meet
            // along the same corner line.
            Vector2 mitre = (n0 + n1).normalized;

            // counter body along the L: plinth, front panel, slats, top and work surface
            CounterRun(blue, PanelLift, 0.41f, 0f, 0.12f, -0.02f, false, P, line, d0, d1, n0, n1, mitre);
            CounterRun(blue, PanelLift, 0.445f, 0.12f, 1.38f, -0.01f, false, P, line, d0, d1, n0, n1, mitre);
            // Slats are 0.124 tall on a 0.152 pitch, leaving 0.028 gaps. The loop stops before a
            // slat would pass 1.36, so slats stay under the brass strip.
            for (float y = CurbH; y + 0.12f <= 1.36f; y += 0.152f)
            {
                CounterRun(chair, 0.445f, 0.48f, y, y + 0.124f, -0.01f, true, P, line, d0, d1, n0, n1, mitre);
            }
            CounterRun(brass, 0f, 0.46f, 1.36f, 1.38f, 0f, false, P, line, d0, d1, n0, n1, mitre);
            CounterRun(wood, -0.06f, 0.55f, 1.38f, 1.44f, PanelLift, true, P, line, d0, d1, n0, n1, mitre);
            CounterRun(brass, 0.55f, 0.558f, 1.376f, 1.442f, PanelLift, false, P, line, d0, d1, n0, n1, mitre);
            // The negative-offset runs form the staff side: a 0.78-deep work surface at 0.96–1.0,
            // which the 0.96-tall brass legs below hold up, plus thin wood skins under and above
            // it.
            CounterRun(wood, -0.78f, 0f, 0.96f, 1f, -0.02f, true, P, line, d0, d1, n0, n1, mitre);
            CounterRun(wood, -0.03f, 0f, 0f, 0.96f, -0.05f, false, P, line, d0, d1, n0, n1, mitre);
            CounterRun(wood, -0.02f, 0f, 1f, 1.36f, -0.02f, false, P, line, d0, d1, n0, n1, mitre);

            for (int n = 0; n < 2; n++)
            {
                // o is the counter-clockwise perpendicular, flipped to the same side as n0/n1.
                Vector2 p = line[n], e = line[n + 1];
                Vector2 d = (e - p).normalized;
                Vector2 o = new Vector2(-d.y, d.x);
                if (Vector2.Dot(o, (p + e) / 2f - path) < 0f) o = -o;
                // Each leg piece is 0.26 longer than its leg, and mid moves 0.13 toward the
                // corner, so the far end stays flush and the corner end runs 0.26 past line[1].
                // For a leg of length 3, mid moves 0.13 and the span becomes 3.26.
                float segW = (e - p).magnitude + 0.26f;
                Vector2 mid = (p + e) / 2f + d * (n == 0 ? 0.13f : -0.13f);
                // Yaw comes from the world direction of the leg: +x gives 0° and +z gives −90°,
                // the negated atan2(z, x).
                Vector3 dir = (LinePoint(P, e, 0f) - LinePoint(P, p, 0f)).normalized;
                float yaw = Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg * -1f;

                // desk legs under the work surface
                int stub = Mathf.Max(2, Mathf.CeilToInt(segW / 1.8f) + 1);
                for (int k = 0; k < stub; k++)
                {
                    // Legs are spaced evenly from 0.12 inside one end to 0.12 inside the other.
                    float p0 = -segW / 2f + 0.12f + k * (segW - 2f * 0.12f) / (stub - 1);
                    CounterPiece(brass, -0.73999995f, -0.67999995f, 0f, 0.96f, 0.06f, p0, false, P, mid, d, o, yaw);
                }

                // End panels sit 0.025 inside the outer end of each leg, at line[0] for the first
                // leg and line[2] for the second. Each spans the full depth from −0.79 to 0.5 and
                // rises to the 1.38 top.
                float doorTo = n == 0 ? -segW / 2f + 0.025f : segW / 2f - 0.025f;
                CounterPiece(wood, -0.78999996f, 0.5f, 0f, 1.38f, 0.05f, doorTo, true, P, mid, d, o, yaw);

                // monitor, keyboard and mouse at each workstation
                int hang = n == 0 ? 2 : 1;
                for (int k = 0; k < hang; k++)
                {
                    float t = hang == 1 ? 0f : (k == 0 ? -0.75f : 0.75f);
                    CounterPiece(blue, -0.3f, -0.08f, 1f, 1.02f, 0.26f, t, true, P, mid, d, o, yaw);
                    CounterPiece(blue, -0.2f, -0.15f, 1.02f, 1.3f, 0.06f, t, false, P, mid, d, o, yaw);
                    CounterPiece(blue, -0.24f, -0.19f, 1.22f, 1.6800001f, 0.76f, t, true, P, mid, d, o, yaw);
                    // The screen slab sits on the negative face of the housing, 0.008 thick, just
                    // inset from the housing's edges.
                    CounterPiece(scr, -0.248f, -0.24f, 1.25f, 1.65f, 0.7f, t, false, P, mid, d, o, yaw);
                    CounterPiece(plastic, -0.6f, -0.42f, 1f, 1.03f, 0.6f, t, true, P, mid, d, o, yaw);
                    // The second small plastic piece is offset 0.48 along the leg from the first.
                    CounterPiece(plastic, -0.58f, -0.48f, 1f, 1.03f, 0.08f, t + 0.48f, true, P, mid, d, o, yaw);
                }

                if (n == 0)
                {
                    // Both pieces share one spot 0.55 inside the first leg's positive end.
                    CounterPiece(blue, -0.62f, -0.38f, 1f, 1.08f, 0.27f, segW / 2f - 0.55f, true, P, mid, d, o, yaw);
                    CounterPiece(blue, -0.62f, -0.56f, 1.06f, 1.12f, 0.27f, segW / 2f - 0.55f, true, P, mid, d, o, yaw);
                    // service bell on the counter top
                    Vector3 bell = LinePoint(P, mid + o * 0.42999998f + d * (-segW / 2f + 0.8f), 1.44f);
                    // The bell stands on the 1.44 counter top, 0.43 along o (inside the 0.55 top),
                    // and 0.8 in from the first leg's negative end.
                    brass.Cylinder(bell, 0.07f, 0.015f, 14, true, false, 1f);
                    brass.Cylinder(bell + Vector3.up * 0.015f, 0.06f, 0.06f, 14, true, false, 1f);
                }

                // Each paper is VoidLift thick and raised VoidLift × i above the 1.0 work surface,
                // so the random count stacks into a pile with a random spin of ±25°.
                for (int i = ctx.RangeInt(1, 4); i > 0; --i)
                {
                    paper.SolidBox(LinePoint(P, mid - o * ctx.Range(OutpostWall, 0.65f)
                                                + d * ctx.Range(-segW / 2f + Tread, segW / 2f - Tread), 1f + VoidLift * i),
                        new Vector3(0.28f, VoidLift, 0.38f), yaw + ctx.Range(-25f, 25f), 1f, true, false);
                }
                // One box collider for the counter body (0.55 deep, 0–1.44 high) and one thin slab
                // for the work surface (0.78 deep, about 0.89–1.01 high), sharing the leg's yaw.
                ctx.Collider(LinePoint(P, mid + o * 0.275f, 0.72f),
                    new Vector3(segW, 1.44f, 0.55f), yaw, null);
                ctx.Collider(LinePoint(P, mid - o * 0.39f, 0.95f),
                    new Vector3(segW, 0.12000002f, 0.78f), yaw, null);
            }

            // visitor chairs facing the counter
            Vector3 refl = P(5.4279995f, 3.54f, 0f) - P(5.4279995f, 2.36f, 0f);
            Vector3 refDir = refl.normalized;
            float refYaw = Mathf.Atan2(refDir.x, refDir.z) * Mathf.Rad2Deg;
            // Two visitor chairs sit 0.9 outside the x of line[0] and line[1], at line[0].y − 1.33
            // (the 0.78 surface depth plus 0.55), each turned up to 15° off refYaw.
            foreach (float bx in new[] { line[0].x - 0.9f, line[1].x + 0.9f })
            {
                Vector3 q = P(bx, line[0].y - 0.78f - 0.55f, 0f);
                float chairYaw = refYaw + ctx.Range(-15f, 15f);
                FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), new Vector2(q.x, q.z), chairYaw, 0f, true);
            }

            // open shelf unit against the back wall
            float shelfX = 2.832f;
            float shelfW = 1.6f;
            float shelfD = Tread;
            float shelfH = 2.5f;
            float shelfYaw = WallPlan.Yaw(ua);
            // The shelf spans local x 2.832–4.432 and stands half its depth plus PanelLift off the
            // y = 0 wall line.
            Vector3 shelf = P(shelfX + shelfW / 2f, shelfD / 2f + PanelLift, 0f);
            MeshBuilder trim = ctx.Mesh("home_trim");
            foreach (float side in new[] { -1f, 1f })
            {
                trim.SolidBox(shelf + ua * (side * (shelfW / 2f - 0.015f)) + Vector3.up * (shelfH / 2f),
                    new Vector3(0.03f, shelfH, shelfD), shelfYaw, 1f, true, true);
            }
            // Five boards at heights 0.05 + s × 0.605: 0.05, 0.655, 1.26, 1.865 and 2.47. The top
            // board ends at 2.4825, under the 2.5 sides.
            for (int s = 0; s < 5; s++)
            {
                trim.SolidBox(shelf + Vector3.up * (0.05f + s * (shelfH - 0.08f) / 4f),
                    new Vector3(shelfW, 0.025f, shelfD), shelfYaw, 1f, true, true);
            }
            // The back panel is 0.01 thick at the shelf's −ub face.
            trim.SolidBox(shelf + ub * (-shelfD / 2f + 0.01f) + Vector3.up * (shelfH / 2f),
                new Vector3(shelfW, shelfH, 0.01f), shelfYaw, 1f, true, true);
            ctx.Collider(shelf + Vector3.up * (shelfH / 2f), new Vector3(shelfW, shelfH, shelfD), shelfYaw, null);

            // wall speaker above the counter
            Vector3 speakerAt = P(4.838f, 0f, 0f);
            WallFace speakerFace = new WallFace { O = speakerAt, A = ua, N = ub, Len = 1.6f, Perimeter = true };
            WallPlan speakerPlan = new WallPlan { H = H };
            speakerPlan.Faces.Add(speakerFace);
            WallSpeaker(ctx, speakerPlan, false, null, H - 1.15f);

            // lowered wooden ceiling over the check-in area
            Vector2[] soffit =
            {
                new Vector2(0f, 0f), new Vector2(7.67f, 0f), new Vector2(7.67f, 4.15f),
                new Vector2(3.9999995f, 4.15f), new Vector2(0f, 8.15f)
            };
            float soffitY = H - 0.75f;
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            MeshBuilder ceil = ctx.Mesh("off_ceiling_wood");
            // hub is the mean of the five corners, not the area centroid. It is used as the fan
            // centre and to orient the fascia normals.
            Vector3 hub = Vector3.zero;
            foreach (Vector2 v in soffit)
            {
                hub += P(v.x, v.y, soffitY);
            }
            hub /= soffit.Length;
            for (int s = 0; s < soffit.Length; s++)
            {
                Vector2 s0 = soffit[s], s1 = soffit[(s + 1) % soffit.Length];
                Vector3 a0 = P(s0.x, s0.y, soffitY);
                Vector3 a1 = P(s1.x, s1.y, soffitY);
                // Passing a1 twice turns the quad into a triangle, so the loop builds a fan from
                // hub. UVs are world x/z halved, so the texture lines up across triangles.
                ceil.Quad(hub, a0, a1, a1, Vector3.down, new Vector2(hub.x, hub.z) / 2f,
                    new Vector2(a0.x, a0.z) / 2f, new Vector2(a1.x, a1.z) / 2f, new Vector2(a1.x, a1.z) / 2f);
                // Edges lying on x = 0 or y = 0 run along room walls and get no drop face. The
                // three others get a vertical fascia from soffitY up to H.
                bool onWall = (s0.y == 0f && s1.y == 0f) || (s0.x == 0f && s1.x == 0f);
                if (!onWall)
                {
                    // Horizontal normal perpendicular to the edge, flipped to face away from hub
                    // so the fascia faces out of the soffit.
                    Vector3 fn = Vector3.Cross(a1 - a0, Vector3.up).normalized;
                    if (Vector3.Dot(fn, (a0 + a1) / 2f - hub) < 0f) fn = -fn;
                    wall.Quad(a0, a0 + Vector3.up * (H - soffitY), a1 + Vector3.up * (H - soffitY), a1, fn,
                        Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                }
            }
            // Thin strips every 0.3 in local y. They span the full 7.67 up to y = 4.15, then
            // follow the slanted edge, x = 8.15 − y (y = 6 gives 2.15). Strips shorter than Tread
            // are skipped.
            for (float z = 0.3f; z < 7.8499994f; z += 0.3f)
            {
                float len = z <= 4.15f ? 7.67f : Mathf.Max(0f, 8.15f - z);
                if (len < Tread) continue;
                blue.SolidBox(P(len / 2f, z, soffitY - VoidLift), new Vector3(len - 0.1f, 0.004f, 0.025f),
                    WallPlan.Yaw(ua), 1f, false, true);
            }

            // recessed can lights, two of them lit
            int lamp = 0;
            (float, float)[] cans = { (1.3f, 1.4f), (3.2f, 1.4f), (5.2f, 1.4f), (2f, 3.6f), (5.2f, 2.9f), (1f, 4.8f) };
            // Can positions are scaled by CheckInK. Cans 1 and 5 get light anchors, named with
            // lamp 0 and 1 in that order.
            for (int c = 0; c < cans.Length; c++)
            {
                Vector3 at = P(cans[c].Item1 * CheckInK, cans[c].Item2 * CheckInK, soffitY);
                ctx.Mesh("pr_can").Disc(at.x, at.z, soffitY - 0.012f, 0.11f, 16, true);
                ctx.Mesh("home_trim").Ring(at.x, at.z, soffitY - 0.008f, 0.11f, 0.16f, 16, true);
                if (c == 1 || c == 5)
                {
                    ctx.Child("LightAnchor_S_checkin" + (lamp++) + "_lamp", at + Vector3.down * 0.03f, null);
                }
            }
        }

        /// <summary>Canonical plain-hall preset: stacked drywall offices on a full gypsum ceiling.</summary>
        private static void ApplyOffice(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Hall tiles skip the niche, fallen tiles and the chair in the wall, and hall is
            // passed on to the ceiling and wall detail builders.
            bool hall = ctx.Spec.Tags.Contains("hall");
            // A niche is tried only on non-hall tiles of at least 70 square units of footprint,
            // one time in five.
            if (!hall && ctx.Spec.W * ctx.Spec.D >= 70f && ctx.Chance(0.2f))
            {
                WallNiche(ctx, plan);
            }
            if (ctx.Spec.Tags.Contains("officeframes")) FrameRow(ctx, plan, 0, null);
            if (ctx.Spec.Tags.Contains(PrivateOfficesTag)) PrivateOfficeCarpet(ctx);
            // An "aisle" tag always gets the vinyl aisle. Otherwise a wood band is rolled at 8% on
            // tiles whose longer side is at least 14 and that lack PhotoOfficeTag.
            if (ctx.Spec.Tags.Contains("aisle")) TileAisle(ctx);
            else if (Mathf.Max(ctx.Spec.W, ctx.Spec.D) >= 14f && ctx.Chance(0.08f)
                     && !ctx.Spec.Tags.Contains(PhotoOfficeTag)) WoodStripFloor(ctx);
            // Ceiling details run inside ctx.OwnStream under one fixed key, and fallen tiles under
            // another, instead of directly on ctx.
            ctx.OwnStream(0xCE11D7, () =>
            {
                OfficeCeilingDetails(ctx, plan, hall);
            });
            if (!hall && !ctx.Spec.Tags.Contains(UnfinishedTag))
            {
                ctx.OwnStream(0xFA11E8, () =>
                {
                    if (ctx.Chance(0.18f)) FallenCeilingTiles(ctx, plan, false);
                });
            }
            // alarm strobe
            if (ctx.Chance(0.45f)) FireStrobe(ctx, plan);
            if (!hall && ctx.Chance(0.06f)) ChairInWall(ctx, plan);
            // Spread is TbSlab only while OfficeWallDetails runs and is reset to 0 before
            // OfficeCupboards and anything after.
            plan.Spread = TbSlab;
            OfficeWallDetails(ctx, plan, hall);
            plan.Spread = 0f;
            OfficeCupboards(ctx, plan, size);
        }

        /// <summary>
        /// Vinyl-tile aisle along the room's long axis, with spurs out to each perimeter door.
        /// </summary>
        private static void TileAisle(TileBuildContext ctx)
        {
            // Half extents pulled in 0.1 from the tile edges; every piece is clipped to them.
            float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
            const float half = 1.2f;
            // "aislez" forces the aisle along Z and "aislex" along X. Without either tag the
            // longer side wins, and a square tile goes along Z.
            bool alongZ = ctx.Spec.Tags.Contains("aislez") ||
                          (!ctx.Spec.Tags.Contains("aislex") && ctx.Spec.D >= ctx.Spec.W);
            MeshBuilder stone = ctx.Mesh("off_vct");
            var parts = new List<Rect>();
            parts.Add(alongZ
                ? Rect.MinMaxRect(-half, -hd, half, hd)
                : Rect.MinMaxRect(-hw, -half, hw, half));
            // one stub per perimeter door, reaching the aisle; its width follows the
            // door width (within the aisle width), so the L-turns stay open.
            foreach (OpeningRecord op in ctx.Openings)
            {
                // Only perimeter doors get a spur, each at most as wide as the 2.4 aisle.
                if (!op.Perimeter || op.Kind != OpeningKind.Door) continue;
                Vector3 c = op.Center, n = op.Normal;
                float wHalf = Mathf.Min(half, op.Width / 2f);
                // The door normal lies mostly along x, so the door is on an x-facing wall. A Z
                // aisle gets one spur running straight from the door to x = 0. An X aisle gets an
                // L: 2.5 along the normal, then a leg in z back to the aisle. Example: c=(−6,0,3),
                // n=(1,0,0) gives to=−3.5, a rect at x −6−w to −3.5+w, and a leg at x −3.5±w over
                // z 0 to 3.
                if (Mathf.Abs(n.x) > 0.5f)
                {
                    float from = c.x, to = alongZ ? 0f : c.x + n.x * 2.5f;
                    parts.Add(Rect.MinMaxRect(Mathf.Min(from, to) - (alongZ ? 0f : wHalf), c.z - wHalf,
                        Mathf.Max(from, to) + (alongZ ? 0f : wHalf), c.z + wHalf));
                    if (!alongZ) parts.Add(Rect.MinMaxRect(to - wHalf, Mathf.Min(c.z, 0f), to + wHalf, Mathf.Max(c.z, 0f)));
                }
                else
                {
                    // Mirror case for doors on z-facing walls: the straight spur runs in z when
                    // the aisle is along X, and the L is used when it is along Z.
                    float from = c.z, to = alongZ ? c.z + n.z * 2.5f : 0f;
                    parts.Add(Rect.MinMaxRect(c.x - wHalf, Mathf.Min(from, to) - (alongZ ? wHalf : 0f),
                        c.x + wHalf, Mathf.Max(from, to) + (alongZ ? wHalf : 0f)));
                    if (alongZ) parts.Add(Rect.MinMaxRect(Mathf.Min(c.x, 0f), to - wHalf, Mathf.Max(c.x, 0f), to + wHalf));
                }
            }
            // Each rect is clipped to the inset bounds, and slivers under 0.05 are dropped.
            for (int i = 0; i < parts.Count; i++)
            {
                Rect r = Rect.MinMaxRect(Mathf.Max(-hw, parts[i].xMin), Mathf.Max(-hd, parts[i].yMin),
                    Mathf.Min(hw, parts[i].xMax), Mathf.Min(hd, parts[i].yMax));
                if (r.width < 0.05f || r.height < 0.05f) continue;
                // Each later rect is laid 0.0006 higher, so overlapping pieces never share a
                // plane. The grid is blocked 0.2 beyond each rect.
                stone.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, 0.004f + i * 0.0006f, true, 2f);
                ctx.Grid.Mark(Rect.MinMaxRect(r.xMin - 0.2f, r.yMin - 0.2f, r.xMax + 0.2f, r.yMax + 0.2f),
                    Cell.Blocked);
            }
        }

        /// <summary>
        /// Green carpet over the private-office side of the room, edged with a trim strip.
        /// </summary>
        private static void PrivateOfficeCarpet(TileBuildContext ctx)
        {
            float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
            MeshBuilder stone = ctx.Mesh("off_carpet_green");
            MeshBuilder wood = ctx.Mesh(ctx.Biome.TrimKey);
            // Carpet covers local z from 1 to the far edge in three x bands split at ±3.7. A
            // 0.03-wide trim strip runs along the z = 1 edge of each band.
            foreach ((float lx, float hx) in
                     new[] { (-hw, -3.7f), (-3.7f, 3.7f), (3.7f, hw) })
            {
                stone.FlatRect(lx, 1f, hx, hd, 0.004f, true, 1.725f);
                wood.FlatRect(lx, 0.985f, hx, 1.015f, 0.006f, true, 1f);
            }
        }

        /// <summary>
        /// Wood floor band across one end of a large office, edged with a trim strip.
        /// </summary>
        private static void WoodStripFloor(TileBuildContext ctx)
        {
            float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
            // When D ≥ W the band splits the x extent, otherwise the z extent. edgeA picks the
            // positive or negative end.
            bool alongZ = ctx.Spec.D >= ctx.Spec.W;
            bool edgeA = ctx.Chance(0.5f);
            float length = alongZ ? 2f * hw : 2f * hd;
            // Band width is at least 2.4, otherwise a random fraction of the length. center is the
            // inner edge. Example: length 10 and band 3 with edgeA give center 2, so the wood
            // covers 2 to 5.
            float band = Mathf.Max(2.4f, length * ctx.Range(OutpostWall, 0.5f));
            float center = (edgeA ? 1f : -1f) * (length / 2f - band);
            float lo = edgeA ? center : -length / 2f;
            float hi = edgeA ? length / 2f : center;
            MeshBuilder wood = ctx.Mesh("off_woodfloor");
            MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
            if (alongZ)
            {
                wood.FlatRect(lo, -hd, hi, hd, 0.004f, true, 1.725f);
                // The trim strip is 2 × PanelLift wide, centred on the band's inner edge.
                trim.FlatRect(center - PanelLift, -hd, center + PanelLift, hd, 0.006f, true, 1f);
            }
            else
            {
                wood.FlatRect(-hw, lo, hw, hi, 0.004f, true, 1.725f);
                trim.FlatRect(-hw, center - PanelLift, hw, center + PanelLift, 0.006f, true, 1f);
            }
        }

        /// <summary>Upper-wall rail around the full perimeter at accent height.</summary>
        private static void UpperRail(TileBuildContext ctx, WallPlan plan)
        {
            RailAround(ctx, plan, ctx.Biome.TrimKey, 3.05f, 0.05f, PanelLift);
        }

        /// <summary>
        /// Fire-alarm appliance — a small red strobe plate with a trim bar, high on a wall.
        /// </summary>
        private static bool FireStrobe(TileBuildContext ctx, WallPlan plan)
        {
            // Up to eight faces are tried. A null face ends the search at once, and a face with no
            // free 0.24-wide span between heights 2.4 and 2.85 leads to another pick.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 1f, false);
                if (face == null) return false;
                if (!FindSpan(ctx, plan, face, 0.24f, 2.4f, 2.85f, 0.2f, out float x0)) continue;

                float yaw = WallPlan.Yaw(face.A);
                float cx = x0 + 0.12f;
                // The plate is centred 0.03 off the face and 0.05 deep, so it stands 0.005 proud.
                // The trim bar sits at 0.058, just in front of the plate's face at 0.055, and a
                // little higher.
                ctx.Mesh("off_strobe_red").SolidBox(face.Point(cx, 0.03f, 2.6f),
                    new Vector3(0.13f, 0.19f, 0.05f), yaw, 1f, true, true);
                ctx.Mesh("home_trim").SolidBox(face.Point(cx, 0.058f, 2.65f),
                    new Vector3(0.09f, 0.035f, 0.012f), yaw, 1f, true, true);
                // The claimed span and heights match the ones searched, so later wall features
                // skip this stretch.
                plan.ClaimWall(face, x0, x0 + 0.24f, 2.4f, 2.85f);
                return true;
            }
            return false;
        }

        /// <summary>A waiting chair set against an outer wall, turned a little off square.</summary>
        private static bool ChairInWall(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 3f, true);
                if (face == null) return false;
                // The span is SwitchScale wide from the floor to 1.2, so the chair does not share
                // wall with other claims.
                if (!FindSpan(ctx, plan, face, SwitchScale, 0f, 1.2f, 0.6f, out float x0)) continue;

                Vector3 stub = face.Point(x0 + SwitchScale / 2f, CurbH, 0f);
                Vector3 seat = face.Point(x0 + SwitchScale / 2f, 1f, 0f);
                // The free check is an 0.8 square one unit out from the wall; the chair itself is
                // placed at CurbH out from the face.
                if (!ctx.Grid.IsFree(OccupancyGrid.RectFromCenter(seat.x, seat.z, 0.8f, 0.8f))) continue;

                float outward = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg;
                // The chair faces along the face normal, turned 22–38° to a random side.
                float yaw = outward + (ctx.Chance(0.5f) ? 1f : -1f) * ctx.Range(22f, 38f);
                FurnitureFactory.PlaceFixed(ctx, OfficeAdditions.WaitingChair(ctx), new Vector2(stub.x, stub.z), yaw, 0f, true);
                plan.ClaimWall(face, x0, x0 + SwitchScale, 0f, 1.2f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Display nook recessed into an outer wall, with trim round the opening and
        /// sometimes a piece of furniture inside.
        /// </summary>
        private static bool WallNiche(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 8.4f, true);
                if (face == null) return false;

                // Width is drawn from 6 up to face length − 2.4, capped at 12. PickFace's 8.4
                // minimum keeps that upper bound at 6 or more.
                float w = ctx.Range(6f, Mathf.Min(face.Len - 2.4f, 12f));
                float jamb = ctx.Range(0.8f, 1.6f);
                float depth = ctx.Range(0.8f, 1.1f);
                bool floored = ctx.Chance(0.6f);
                // Floored niches have a low sill (Tread to 0.55); the others have a raised one
                // (0.95 to 1.15). The header stays at least 1.1 below the ceiling.
                float sill = floored ? ctx.Range(Tread, 0.55f) : ctx.Range(0.95f, 1.15f);
                float header = Mathf.Min(H - 1.1f, sill + ctx.Range(1.9f, 2.4f));
                // A try is rejected if the opening between the jambs is under 3 wide, shorter than
                // SwitchScale, has no free span, or lies within 1.2 of either face end.
                if (w - 2f * jamb < 3f) continue;
                if (header - sill < SwitchScale) continue;
                if (!FindSpan(ctx, plan, face, w, 0f, H, 0.8f, out float x0)) continue;
                if (x0 < 1.2f || x0 + w > face.Len - 1.2f) continue;

                // The footprint spans the full width and reaches from CurbH out to depth + CurbH
                // from the face. The try is also rejected if it is not free or lies within 1.2 of
                // an opening.
                Vector3 c1 = face.Point(x0, CurbH, 0f);
                Vector3 c2 = face.Point(x0 + w, depth + CurbH, 0f);
                Rect fp = Rect.MinMaxRect(Mathf.Min(c1.x, c2.x), Mathf.Min(c1.z, c2.z),
                    Mathf.Max(c1.x, c2.x), Mathf.Max(c1.z, c2.z));
                if (!ctx.Grid.IsFree(fp) || plan.HitsOpening(fp, 1.2f)) continue;

                float yaw = WallPlan.Yaw(face.A);
                MeshBuilder wall = ctx.Mesh(ctx.WallKey);
                float j0 = x0 + jamb, j1 = x0 + w - jamb;
                // The niche is built outward: blocks depth thick stand out from the face (a sill
                // block, two jambs and a header). The original face between j0 and j1 becomes the
                // recessed back.
                Jamb(wall, face, yaw, depth, x0, x0 + w, 0f, sill, false, false);          // sill face
                Jamb(wall, face, yaw, depth, x0, j0, sill, H, false, false);
                Jamb(wall, face, yaw, depth, j1, x0 + w, sill, H, false, false);
                Jamb(wall, face, yaw, depth, j0, j1, header, H, false, true);
                // The niche floor sits 0.002 above the sill top, with UVs at half scale.
                Vector3 a2 = face.Point(j0, 0f, sill + 0.002f);
                Vector3 b2 = face.Point(j1, 0f, sill + 0.002f);
                Vector3 c2b = face.Point(j1, depth, sill + 0.002f);
                Vector3 d2 = face.Point(j0, depth, sill + 0.002f);
                ctx.Mesh(ctx.FloorKey).Quad(a2, d2, c2b, b2, Vector3.up, Vector2.zero,
                    new Vector2(0f, depth / 2f), new Vector2((j1 - j0) / 2f, depth / 2f), new Vector2((j1 - j0) / 2f, 0f));
                // trim around the opening
                MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                // The trim bands are 0.135 high from the floor: one along the front at depth +
                // 0.01, and one down each outer side.
                trim.SolidBox(face.Point(x0 + w / 2f, depth + 0.01f, 0.0675f),
                    new Vector3(w + 0.04f, 0.135f, 0.02f), yaw, 1f, true, false);
                trim.SolidBox(face.Point(x0 - 0.01f, depth / 2f, 0.0675f),
                    new Vector3(0.02f, 0.135f, depth), yaw, 1f, true, false);
                trim.SolidBox(face.Point(x0 + w + 0.01f, depth / 2f, 0.0675f),
                    new Vector3(0.02f, 0.135f, depth), yaw, 1f, true, false);

                // The raised back panel is added only for floored niches at least 0.8 deep with an
                // opening of at least 2.4, at 40%.
                if (floored && depth >= 0.8f && j1 - j0 >= 2.4f && ctx.Chance(0.4f))
                {
                    Switched(ctx, () => NicheDetail(ctx, face, wall, yaw, j0, j1, sill, header, depth), OffDetailName);
                }
                // The footprint is blocked in the grid, wall panels are kept 0.3 clear of it, and
                // the full height of the span is claimed.
                ctx.Grid.Mark(fp, Cell.Blocked);
                ctx.NoPanelZones.Add(Rect.MinMaxRect(fp.xMin - 0.3f, fp.yMin - 0.3f,
                    fp.xMax + 0.3f, fp.yMax + 0.3f));
                plan.ClaimWall(face, x0, x0 + w, 0f, H);

                // an open niche sometimes holds a wire shelf, a low cabinet or a potted plant
                if (floored ? ctx.Chance(0.8f) : ctx.Chance(0.3f))
                {
                    // A wire shelf is chosen only for floored niches taller than 2.2 at 35%.
                    // Otherwise floored niches take a low cabinet at 60%, and everything else a
                    // potted plant.
                    FurniturePiece inner = floored && header - sill > 2.2f && ctx.Chance(0.35f)
                        ? (OpenOfficePieces.WireShelf(ctx))
                        : floored && ctx.Chance(0.6f)
                            ? (OpenOfficePieces.LowCabinet(ctx))
                            : OfficeExtras.PottedPlant(ctx);
                    // The piece is placed only if 1.35 × its depth fits within depth − 0.05 and
                    // 1.35 × its height within the opening height − 0.1. A null result places
                    // nothing.
                    if (inner != null && inner.HalfZ * 2f * 1.35f < depth - 0.05f
                        && inner.Height * 1.35f < header - sill - 0.1f)
                    {
                        // The piece goes within the middle half of the opening, halfway into the
                        // niche, facing along the face normal and lifted to the sill height.
                        float along = ctx.Range(-(j1 - j0) * 0.25f, (j1 - j0) * 0.25f);
                        Vector3 d = face.Point((j0 + j1) / 2f + along, depth / 2f, 0f);
                        float ring = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg;
                        FurnitureFactory.PlaceFixed(ctx, inner, new Vector2(d.x, d.z), ring, sill, true);
                    }
                }
                return true;
            }
            return false;
        }

        // One block of the niche's surround, standing out of the face to the niche depth; top and
        // bottom say which of its caps are built.
        private static void Jamb(MeshBuilder wall, WallFace face, float yaw, float depth, float s0, float s1,
            float yb, float yt, bool top, bool bottom)
        {
            // The box is centred depth/2 off the face, so it spans from the face out to depth.
            wall.SolidBox(face.Point((s0 + s1) / 2f, depth / 2f, (yb + yt) / 2f), new Vector3(s1 - s0, yt - yb, depth),
                yaw, 1f, top, bottom);
        }

        // A raised back panel inside the niche, 2 cm proud of the wall and 0.1 in from the
        // opening, outlined in trim; flat, so whatever stands in the niche still fits.
        private static bool NicheDetail(TileBuildContext ctx, WallFace face, MeshBuilder wall, float yaw, float j0, float j1,
            float sill, float header, float depth)
        {
            // The panel is inset 0.1 on every side of the opening. Centring it at 0.01 with 0.02
            // thickness puts its back on the face.
            float s0 = j0 + 0.1f, s1 = j1 - 0.1f, y0 = sill + 0.1f, y1 = header - 0.1f;
            wall.SolidBox(face.Point((s0 + s1) / 2f, 0.01f, (y0 + y1) / 2f), new Vector3(s1 - s0, y1 - y0, 0.02f), yaw, 1f, true, true);
            FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), face, s0, s1, y0, y1, 0.03f, 0.025f);
            return true;
        }
    }
}
