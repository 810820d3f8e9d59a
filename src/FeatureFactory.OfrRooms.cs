/*
 * Adds the set pieces of several office room layouts to a tile being built: a stage back wall, a
 * colonnade slab over the far end, an angled lobby, a sloped attic, a counter nook and a border
 * soffit, plus small props such as a floor cable coil, a fake door and a stairs sign. Each builder
 * reads the room size and spec from the TileBuildContext and draws into material-keyed meshes
 * fetched with ctx.Mesh. It also adds colliders, light anchors and floor-grid marks. Builders
 * share the WallPlan: they claim the wall spans they cover and add NoPanelZones and Soffits that
 * keep ceiling panels out. Optional decoration goes through Switched with a detail name.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // A coiled floor cable next to a random column, laid only where the floor is walkable.
        private static bool OfrCableCoil(TileBuildContext ctx)
        {
            // Each column is packed as a Vector4: x and y are its floor position (x, z), and z is
            // the width used to step off its face.
            List<Vector4> cols = OfrColumns(ctx);
            if (cols.Count == 0) return false;
            Vector4 col = ctx.Pick(cols);
            // sweep the slab edge's open side rather than spawning ON the column
            float cyaw = ctx.Range(0f, 360f) * Mathf.Deg2Rad;
            // to is a random horizontal direction, and the coil centre ends up 0.6–1 m beyond the
            // column face along it.
            Vector3 to = new(Mathf.Cos(cyaw), 0f, Mathf.Sin(cyaw));
            Vector3 edge = new(col.x, 0.012f, col.y);
            // center sits 3 cm outside the column's half-width on the floor and is the first path
            // point, so the tube starts as a short lead from the column to the coil.
            Vector3 center = edge + to * (col.z / 2f + 0.03f);
            Vector3 spawn = center + to * ctx.Range(0.6f, 1f);
            // An 0.8 m square around the coil centre must be walkable; otherwise nothing is laid
            // and false tells the caller nothing was placed.
            if (!ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(spawn.x, spawn.z, 0.8f, 0.8f)))
                return false;
            List<Vector3> path = new() { center };
            // Starting the angle at cyaw + π puts the coil's first point on the side facing the
            // column, which keeps the lead from center short.
            float r = ctx.Range(0.28f, SyncColumn), a0 = cyaw + Mathf.PI;
            for (int i = 0; i <= 32; i++)                    // two turns, coiled on the floor
            {
                // Each step is 1/16 of a turn, so the 33 points give exactly two turns (4π at i =
                // 32). The radius shrinks linearly to 92%, so the second turn lies just inside the
                // first. Points at i = 0, 16 and 32, where a turn begins over the previous one,
                // are raised 6 mm.
                float a = i / 16f * Mathf.PI * 2f, rr = r * (1f - 0.08f * i / 32f);
                path.Add(spawn + new Vector3(Mathf.Cos(a0 + a) * rr, 0.012f + (i % 16 == 0 ? 0.006f : 0f),
                    Mathf.Sin(a0 + a) * rr));
            }
            // Both ends of the tube are left uncapped.
            ctx.Mesh("furn_rubber").SweepTube(path, 0.011f, 6, capStart: false, cap: false);
            return true;
        }

        /// <summary>
        /// Places a fake door centred at lateral position sc on the face, drawn by OfficeDoorLook.
        /// A 1.5 m wide, 3.2 m tall, 5 cm thick collider centred 1.6 m above the face origin and
        /// 2.5 cm out from it spans from that origin up and is turned to the wall's yaw.
        /// </summary>
        private static void OfrFakeDoor(TileBuildContext ctx, WallFace face, float sc)
        {
            float yaw = WallPlan.Yaw(face.A);
            Vector3 sp = face.Point(sc, 0.025f, 1.6f);
            OfficeDoorLook(ctx, k => ctx.Mesh(k), face, sc);
            ctx.Collider(sp, new Vector3(1.5f, 3.2f, 0.05f), yaw);
        }

        // A small stairs sign: a trim-coloured plate with a white step outline climbing across it and two
        // white bars below.
        private static void OfrStairsSign(TileBuildContext ctx, WallFace f, float s, float y)
        {
            // The plate spans ±0.1 m along the wall and ±0.135 m vertically around (s, y) at 0–8
            // mm depth, and every white piece sits 8–11 mm out, just in front of it.
            MeshBuilder header = ctx.Mesh(ctx.Biome.TrimKey), white = ctx.Mesh("home_trim");
            WallPlan.Piece(header, f, s - 0.100f, s + 0.100f, y - 0.135f, y + 0.135f, 0, 0.008f);
            float uni = 0.030f, ph = 0.025f, start = s + 0.06f, by = y + 0.01f;
            const float bars = 0.007f;
            // Each of four steps adds a 3 cm tread plus a riser at its front edge that reaches up
            // to the next tread. Step k starts 3 cm further toward lower s and 2.5 cm higher, so
            // the outline climbs from s + 0.06 to s − 0.06.
            for (int k = 0; k < 4; k++)
            {
                float back = start - k * uni, front = back - uni;
                WallPlan.Piece(white, f, front, back, by + k * ph, by + k * ph + bars, 0.008f, 0.011f);
                WallPlan.Piece(white, f, front, front + bars, by + k * ph, by + (k + 1) * ph + bars, 0.008f, 0.011f);
            }
            // The two bars below are 15 cm wide by 6 mm and 9 cm wide by 2 cm.
            WallPlan.Piece(white, f, s - 0.075f, s + 0.075f, y - 0.035f, y - 0.029f, 0.008f, 0.011f);
            WallPlan.Piece(white, f, s - 0.045f, s + 0.045f, y - 0.085f, y - 0.065f, 0.008f, 0.011f);
        }

        // The stage's back wall: a fake door, a cork panel with a walnut outline, and leaning boards.
        private static void OfrStageHall(TileBuildContext ctx, WallPlan plan)
        {
            // Only the first platform in the spec is used as the stage; with none, nothing is
            // built.
            if (ctx.Spec.Platforms.Count == 0) return;
            Platform stage = ctx.Spec.Platforms[0];
            WallFace back = null;
            // The last perimeter face whose normal points toward −z becomes the back wall.
            foreach (WallFace f in plan.Faces)
                if (f.Perimeter && f.N.z < -0.9f) back = f;
            if (back == null) return;
            // the back wall, lifted onto the stage top
            WallFace up = new() { O = back.O + Vector3.up * stage.Height, N = back.N, A = back.A, Len = back.Len, Perimeter = true };
            // sa and sb are the lateral positions of the stage's x extent, each inset 0.3 m.
            // Min/max puts them in order because the face's lateral axis may run toward −x.
            float sa = up.Lateral(new Vector3(stage.X0 + 0.3f, up.O.y, up.O.z));
            float sb = up.Lateral(new Vector3(stage.X1 - 0.3f, up.O.y, up.O.z));
            float lo = Mathf.Min(sa, sb), hi = Mathf.Max(sa, sb);
            // The door falls 30–45% of the way across that span and the cork panel 68–78%. The
            // walnut outline is 5 cm larger than the cork on every side.
            float door = Mathf.Lerp(lo, hi, ctx.Range(0.3f, 0.45f));
            OfrFakeDoor(ctx, up, door);
            float cork = Mathf.Lerp(lo, hi, ctx.Range(0.68f, 0.78f));
            WallPlan.Piece(ctx.Mesh("off_cork"), up, cork - 0.45f, cork + 0.45f, 1.25f, 2.35f, 0f, PanelLift);
            FaceOutline(ctx.Mesh("off_walnut"), up, cork - 0.5f, cork + 0.5f, 1.2f, 2.4f, 0.05f, 0.03f);
            // The leaning boards go near one end of the span, at 10% or 90% with equal chance, and
            // are passed the stage height as well.
            Switched(ctx, () => OfrLeaningBoardsAt(ctx, plan, up, Mathf.Lerp(lo, hi, ctx.Chance(0.5f) ? 0.1f : 0.9f),
                stage.Height), OffDetailName);
        }

        // A lowered slab over the far part of the room, resting on the columns, with can lights in its
        // underside and fake doors on the back wall below it.
        private static void OfrColonnade(TileBuildContext ctx, WallPlan plan)
        {
            // edgeZ, the slab's near edge, is taken from the first column's z. The slab runs from
            // there to the far wall at +hd, 1 m below the ceiling height H.
            List<Vector4> cols = OfrColumns(ctx);
            if (cols.Count == 0) return;
            float H = ctx.H, hw = ctx.HalfW - 0.10f, hd = ctx.HalfD - 0.10f;
            float edgeZ = cols[0].y, y = H - 1f;
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            ctx.Mesh(ctx.CeilingKey).FlatRect(-hw, edgeZ, hw, hd, y, false, 1.2f);
            // A 0.3 m thick fascia in the wall material closes the gap between the slab and the
            // real ceiling along the slab's front edge. One collider fills the whole volume above
            // the slab.
            wall.SolidBox(new Vector3(0f, (y + H) / 2f, edgeZ), new Vector3(2f * hw, H - y, 0.3f), 0f, 1f, false, true);
            ctx.Collider(new Vector3(0f, (y + H) / 2f, (edgeZ + hd) / 2f), new Vector3(2f * hw, H - y, hd - edgeZ), 0f);
            OfrCollars(ctx);
            // The underside rect reaches 15 cm in front of the edge to cover the fascia. It is
            // recorded as a soffit at height y, and panels are kept a further 0.3 m away on every
            // side.
            Rect under = Rect.MinMaxRect(-hw, edgeZ - 0.15f, hw, hd);
            ctx.NoPanelZones.Add(Grow(under, 0.3f));
            ctx.Soffits.Add((under, y));
            float mz = (edgeZ + hd) / 2f;
            int n = 0;
            // Cans run along the slab's mid-depth every 3.4 m, starting 2.2 m from the left and
            // stopping 1.5 m short of the right. With hw = 6 that gives x = −3.8, −0.4 and 3.0.
            // The 1st and 3rd get anchors named colon1 and colon3, because n is incremented before
            // it is appended.
            for (float x = -hw + 2.2f; x < hw - 1.5f; x += 3.4f)
            {
                ctx.Mesh("home_can").Disc(x, mz, y - 0.012f, 0.14f, 18, true);
                ctx.Mesh(ctx.Biome.TrimKey).Ring(x, mz, y - 0.008f, 0.14f, 0.19f, 18, true);
                if (n++ % 2 == 0)
                    ctx.Child("LightAnchor_S_colon" + n + "_dz", new Vector3(x, y - 0.03f, mz));
            }
            foreach (WallFace f in plan.Faces)
                if (f.Perimeter && f.N.z < -0.9f)
                {
                    // Each −z-facing perimeter wall gets up to two 2.3 m spans, each with a door
                    // centred 1.15 m into it (0.4 plus half the 1.5 m door). Each span is claimed
                    // before the next search.
                    for (int k = 0; k < 2; k++)
                        if (FindSpan(ctx, plan, f, 2.3f, 0f, 3.4f, 0.6f, out float s))
                        {
                            OfrFakeDoor(ctx, f, s + 0.4f + 0.75f);
                            plan.ClaimWall(f, s, s + 1.5f + 0.8f, 0f, 3.4f);
                        }
                    // The band from 0.3 m under the slab up to the ceiling is then claimed along
                    // the whole wall.
                    plan.ClaimWall(f, 0f, f.Len, y - 0.3f, H);
                }
        }

        // A fake door and stairs sign on one of the angled inner walls, a chair rail, and sometimes a carpet zone.
        private static void OfrAngledLobby(TileBuildContext ctx, WallPlan plan)
        {
            WallFace party = null;
            // An inner face counts as angled only when both the x and z components of its normal
            // exceed 0.3 in size. The first one found is kept, and each later one replaces it on a
            // coin flip.
            foreach (WallFace f in plan.Faces)
                if (!f.Perimeter && Mathf.Abs(f.N.x) > 0.3f && Mathf.Abs(f.N.z) > 0.3f)
                    if (party == null || ctx.Chance(0.5f)) party = f;
            // Faces 3.1 m or shorter get no door or sign.
            if (party != null && party.Len > 3.1f)
            {
                // The door lands within 0.3 m of the face's middle.
                float door = party.Len * 0.5f + ctx.Range(-0.3f, 0.3f);
                OfrFakeDoor(ctx, party, door);
                // The sign sits 1.1 m past the door centre, which is the door's 0.75 m half-width
                // plus 0.35 m. It is left out when sign + 0.15 m would pass the face's end.
                float sign = door + 0.75f + 0.35f;
                if (sign + 0.15f < party.Len) OfrStairsSign(ctx, party, sign, 1.6f);
                // The chosen face is claimed in full, from the floor to the ceiling.
                plan.ClaimWall(party, 0f, party.Len, 0f, ctx.H);
            }
            OfrChairRail(ctx, plan);
            // A carpet zone is added 60% of the time.
            if (ctx.Chance(0.6f))
                Switched(ctx, () => OfrCarpetZone(ctx), OffDetailName);
        }

        // Two mirrored sloped ceilings running from 2 m at the far walls up to the full height, a wooden
        // floor border, two ceiling fans and two rows of can lights.
        private static void OfrAttic(TileBuildContext ctx, WallPlan plan)
        {
            // On each side the slope rises from 2 m at the wall (z = ±hd) to H at 2.2 m in from
            // it. side 1 is the +z wall and −1 is the −z wall.
            float H = ctx.H, hw = ctx.HalfW - 0.10f, hd = ctx.HalfD - 0.10f;
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            foreach (float side in new[] { 1f, -1f })
            {
                float zLow = side * hd, zHigh = side * (hd - 2.2f);
                Vector3 p0 = new(-hw, 2f, zLow), p1 = new(hw, 2f, zLow), p2 = new(hw, H, zHigh), p3 = new(-hw, H, zHigh);
                Vector3 along = (p3 - p0).normalized;
                // The normal is +x crossed with the slope direction, flipped if needed so that it
                // points down into the room.
                Vector3 n = Vector3.Cross(Vector3.right, along).normalized;
                if (n.y > 0f) n = -n;
                float len = (p3 - p0).magnitude;
                // The UVs use half the width and half the slope length, so the texture repeats
                // every 2 m both ways.
                OfrQuad(wall, p0, p1, p2, p3, n, new Vector2(0f, 0f), new Vector2(2f * hw / 2f, 0f),
                    new Vector2(2f * hw / 2f, len / 2f), new Vector2(0f, len / 2f));
                // The 0.2 m thick collider is moved 0.1 m along −n, which is upward, so its lower
                // face lies on the visible slope. LookRotation aligns its local z with the slope
                // and its local y with −n.
                ctx.Collider((p0 + p2) / 2f - n * 0.1f, new Vector3(2f * hw, 0.2f, len), 0f).transform.localRotation =
                    Quaternion.LookRotation(along, -n);
                ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw - 1f, Mathf.Min(zLow, zHigh) - 0.3f, hw + 1f, Mathf.Max(zLow, zHigh) + 0.3f));
                // block the floor under the slope until it clears 2.7 m
                float reach = (2.7f - 2f) / (H - 2f) * 2.2f;
                // Min/max keep the rect valid on both sides, since zLow − side·reach always lies
                // on the room side of zLow.
                ctx.Grid.Mark(Rect.MinMaxRect(-hw, Mathf.Min(zLow, zLow - side * reach), hw, Mathf.Max(zLow, zLow - side * reach)),
                    Cell.Blocked);
            }
            // On both z-facing perimeter walls, everything from 1.85 m up is claimed.
            foreach (WallFace f in plan.Faces)
                if (f.Perimeter && Mathf.Abs(f.N.z) > 0.9f) plan.ClaimWall(f, 0f, f.Len, 1.85f, H);

            // A wood border frames the floor, 1.6 m deep along both z ends and 0.8 m wide along
            // both x ends. FloorSeam then edges the inner rectangle.
            MeshBuilder wood = ctx.Mesh("off_woodfloor");
            float fw = ctx.HalfW, fd = ctx.HalfD;
            wood.FlatRect(-fw, fd - 1.6f, fw, fd, 0.003f, true, 1.725f);
            wood.FlatRect(-fw, -fd, fw, -fd + 1.6f, 0.003f, true, 1.725f);
            wood.FlatRect(-fw, -fd + 1.6f, -fw + 0.8f, fd - 1.6f, 0.003f, true, 1.725f);
            wood.FlatRect(fw - 0.8f, -fd + 1.6f, fw, fd - 1.6f, 0.003f, true, 1.725f);
            FloorSeam(ctx, Rect.MinMaxRect(-fw + 0.8f, -fd + 1.6f, fw - 0.8f, fd - 1.6f));

            // Two fans hang at ±45% of the half-width on z = 0, each with a 2.2 m square kept free
            // of panels.
            foreach (float fx in new[] { -hw * 0.45f, hw * 0.45f })
            {
                Geo.CeilingFan(ctx, fx, 0f, H, 1f, false);
                ctx.NoPanelZones.Add(new Rect(fx - 1.1f, -1.1f, 2.2f, 2.2f));
            }

            // The two rows sit at ±55% of hd − 2.2, where the slopes meet the flat ceiling. count
            // is about one can per 2.6 m of width, never fewer than 2, and each can is centred in
            // one of count equal cells.
            float rowZ = (hd - 2.2f) * 0.55f;
            int count = Mathf.Max(2, Mathf.RoundToInt(2f * hw / 2.6f));
            int anchors = 0;
            MeshBuilder can = ctx.Mesh("home_can"), trim = ctx.Mesh("home_trim");
            foreach (float z in new[] { -rowZ, rowZ })
                for (int i = 0; i < count; i++)
                {
                    float x = -hw + 2f * hw * (i + 0.5f) / count;
                    can.Disc(x, z, H - 0.012f, 0.13f, 18, true);
                    trim.Ring(x, z, H - 0.008f, 0.13f, 0.175f, 18, true);
                    // Only two anchors are made. The −z row, drawn first, gets one at index count
                    // − 1 − count/4 and the +z row gets one at count/4. With count = 5 these are
                    // index 3 and then index 1, mirror images of each other.
                    if (anchors < 2 && i == (z > 0f ? count / 4 : count - 1 - count / 4))
                        ctx.Child("LightAnchor_S_attic" + anchors++, new Vector3(x, H - 0.05f, z));
                }
            // Panels are kept out of the flat ceiling between the slopes and 0.3 m beyond it.
            ctx.NoPanelZones.Add(Rect.MinMaxRect(-hw - 1f, -(hd - 2.2f) - 0.3f, hw + 1f, hd - 2.2f + 0.3f));
            // The paper pile is the optional part here, and the lambda always reports true.
            Switched(ctx, () =>
            {
                PaperScatterNow(ctx);
                return true;
            }, OffDetailName);
        }

        // A small pile of loose sheets on the first walkable spot found in ten tries.
        private static void PaperScatterNow(TileBuildContext ctx)
        {
            // Each try picks a point at least 1.5 m from the walls and needs a walkable 1.8 m
            // square around it. After ten misses nothing is placed.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                float x = ctx.Range(-ctx.HalfW + 1.5f, ctx.HalfW - 1.5f);
                float z = ctx.Range(-ctx.HalfD + 1.5f, ctx.HalfD - 1.5f);
                if (!ctx.Grid.IsWalkable(new Rect(x - 0.9f, z - 0.9f, 1.8f, 1.8f))) continue;
                MeshBuilder paper = ctx.Mesh(PaperKey);
                // Sheets scatter within ±0.8 m of the point at random yaw, each 3 mm above the
                // last so overlapping sheets never share a plane.
                for (int i = 0, n = ctx.RangeInt(3, 8); i < n; i++)
                    paper.SolidBox(new Vector3(x + ctx.Range(-0.8f, 0.8f), 0.006f + i * 0.003f, z + ctx.Range(-0.8f, 0.8f)),
                        new Vector3(0.29f, 0.002f, 0.4f), ctx.Range(0f, 360f), 1f, true, false);
                return;
            }
        }

        // A wall counter with brackets along the back wall up to the first inner wall, a chair, a clock, and
        // trim around that inner wall.
        private static void OfrCounterNook(TileBuildContext ctx, WallPlan plan)
        {
            // As in the stage hall, the last −z-facing perimeter face is the back wall, and the
            // first interior wall's x bounds the counter.
            WallFace back = null;
            foreach (WallFace f in plan.Faces)
                if (f.Perimeter && f.N.z < -0.9f) back = f;
            if (back == null || ctx.Spec.InteriorWalls.Count == 0) return;
            float wallX = ctx.Spec.InteriorWalls[0].A.x;
            // The counter runs from 0.15 m inside the room's −x edge to 0.15 m short of the
            // interior wall. Under 1.5 m, nothing is built.
            float sa = back.Lateral(new Vector3(-ctx.HalfW + 0.1f + 0.05f, 0f, back.O.z));
            float sb = back.Lateral(new Vector3(wallX - 0.15f, 0f, back.O.z));
            float s0 = Mathf.Min(sa, sb), s1 = Mathf.Max(sa, sb), len = s1 - s0;
            if (len < 1.5f) return;

            var counter = new FurniturePiece("wall_counter");
            // The piece is built around its own origin: a 4.5 cm top centred at 0.9775 m and a 10
            // cm splash at its rear edge (z = −0.295), with brackets near each end.
            counter.Top("off_desk_white", new Vector3(0f, 0.9775f, 0f), new Vector3(len, 0.045f, 0.62f), 0.006f);
            counter.Top("off_desk_white", new Vector3(0f, 1.05f, -0.29500002f), new Vector3(len, 0.1f, 0.03f), 0.004f);
            foreach (float bx in new[] { -len / 2f + 0.3f, 0f, len / 2f - 0.3f })
            {
                if (len < 2.4f && Mathf.Abs(bx) < 0.01f) continue;   // short counters skip the middle bracket
                // Each bracket is an upright against the rear plus an arm under the top reaching
                // forward.
                counter.Top(GapKey, new Vector3(bx, 0.815f, -0.28f), new Vector3(0.035f, 0.28f, 0.04f), 0.004f);
                counter.Top(GapKey, new Vector3(bx, 0.935f, -0.09f), new Vector3(0.035f, 0.035f, 0.42f), 0.004f);
            }
            counter.Collide(new Vector3(0f, 0.9775f, 0f), new Vector3(len, 0.105000004f, 0.62f), 0f);
            // This yaw turns the piece's +z to the wall normal, so its rear (−z) faces the wall.
            // The counter is placed 0.32 m out from the face.
            float yaw = Mathf.Atan2(back.N.x, back.N.z) * Mathf.Rad2Deg;
            Vector3 at = back.Point((s0 + s1) / 2f, 0.32f, 0f);
            FurnitureFactory.PlaceFixed(ctx, counter, new Vector2(at.x, at.z), yaw, 0.67499995f, false);

            // The chair stands 1.07 m out, at 35–65% along the counter, turned back toward it with
            // up to 25° of random twist. A null or empty chair is skipped.
            Vector3 seat = back.Point(Mathf.Lerp(s0, s1, ctx.Range(0.35f, 0.65f)), 1.0699999f, 0f);
            FurniturePiece chair = OfficePieces.Chair(ctx);
            if (chair != null && !chair.IsEmpty)
                FurnitureFactory.PlaceFixed(ctx, chair, new Vector2(seat.x, seat.z), yaw + 180f + ctx.Range(-25f, 25f), 0f, true);
            // The wall behind the counter is claimed from the floor to 1.4 m.
            plan.ClaimWall(back, s0, s1, 0f, 1.4f);

            FurniturePiece clock = OfficeAdditions.WallClock(ctx);
            if (clock != null && !clock.IsEmpty)
            {
                // The clock goes near the counter's middle, within ±0.3 m. A 1.2 m wide band from
                // 1.8 to 2.5 m is claimed around that middle.
                Vector3 cp = back.Point((s0 + s1) / 2f + ctx.Range(-0.3f, 0.3f), 0.035f, 0f);
                FurnitureFactory.PlaceFixed(ctx, clock, new Vector2(cp.x, cp.z), yaw, 2f, true);
                plan.ClaimWall(back, (s0 + s1) / 2f - 0.6f, (s0 + s1) / 2f + 0.6f, 1.8f, 2.5f);
            }

            InteriorWall iw = ctx.Spec.InteriorWalls[0];
            // Trim is added only to walls with height. The wall is treated as running along z at x
            // = iw.A.x.
            if (iw.Height > 0f)
            {
                float x = iw.A.x, z0 = Mathf.Min(iw.A.y, iw.B.y), z1 = Mathf.Max(iw.A.y, iw.B.y);
                float h = iw.Height, ht = iw.Thickness / 2f;
                MeshBuilder baseTrim = ctx.Mesh(ctx.Biome.TrimKey), cap = ctx.Mesh("home_trim");
                // Both long faces and the z0 end get 12 cm baseboards, the top gets a 4 cm cap,
                // and a thin strip covers the z0 end face up to the cap. The z1 end gets none.
                foreach (float side in new[] { -1f, 1f })
                    baseTrim.SolidBox(new Vector3(x + side * (ht + 0.01f), 0.06f, (z0 + z1) / 2f - 0.01f),
                        new Vector3(0.02f, 0.12f, z1 - z0 + 0.02f), 0f, 1f, true, false);
                baseTrim.SolidBox(new Vector3(x, 0.06f, z0 - 0.01f), new Vector3(iw.Thickness + 0.04f, 0.12f, 0.02f),
                    0f, 1f, true, false);
                cap.SolidBox(new Vector3(x, h + 0.02f, (z0 + z1) / 2f - 0.015f),
                    new Vector3(iw.Thickness + 0.05f, 0.04f, z1 - z0 + 0.03f), 0f, 1f, true, false);
                cap.SolidBox(new Vector3(x, (h + 0.12f) / 2f, z0 - 0.012f),
                    new Vector3(iw.Thickness + 0.03f, h - 0.12f, 0.025f), 0f, 1f, true, false);
            }
            Wainscot(ctx, plan);
        }

        internal static void FloorSeam(TileBuildContext ctx, Rect r, string key = null)
        {
            // The biome trim is used unless a key is given. Each seam is a 5.6 cm wide, 8 mm tall
            // strip.
            MeshBuilder m = ctx.Mesh(key ?? ctx.Biome.TrimKey);
            float hw = ctx.HalfW - 0.05f, hd = ctx.HalfD - 0.05f;
            float x0 = Mathf.Max(r.xMin, -ctx.HalfW), x1 = Mathf.Min(r.xMax, ctx.HalfW);
            float z0 = Mathf.Max(r.yMin, -ctx.HalfD), z1 = Mathf.Min(r.yMax, ctx.HalfD);
            const float t = 0.028f;
            // An edge gets a strip only if it lies more than 5 cm inside the room, so edges
            // against a wall are skipped. Strip lengths are clamped to the room, so a rect
            // reaching past a wall is cut at the wall.
            if (r.yMin > -hd)
            {
                m.SolidBox(new Vector3((x0 + x1) / 2f, 0.004f, r.yMin), new Vector3(x1 - x0, 0.008f, t * 2f),
                    0f, 1f, true, false);
            }
            if (r.yMax < hd)
                m.SolidBox(new Vector3((x0 + x1) / 2f, 0.004f, r.yMax), new Vector3(x1 - x0, 0.008f, t * 2f),
                    0f, 1f, true, false);
            if (r.xMin > -hw)
                m.SolidBox(new Vector3(r.xMin, 0.004f, (z0 + z1) / 2f), new Vector3(t * 2f, 0.008f, z1 - z0),
                    0f, 1f, true, false);
            if (r.xMax < hw)
                m.SolidBox(new Vector3(r.xMax, 0.004f, (z0 + z1) / 2f), new Vector3(t * 2f, 0.008f, z1 - z0),
                    0f, 1f, true, false);
        }

        /// <summary>Picks one of four door variants: 35% / 25% / 20% / 20%.</summary>
        internal static int OfficeDoorLite(TileBuildContext ctx)
        {
            // One uniform draw is tested against rising thresholds: first the OutpostWall
            // constant, then 0.60 and 0.80.
            float u = ctx.Range(0f, 1f);
            if (u < OutpostWall) return 0;
            if (u < 0.60f) return 1;
            if (u < 0.80f) return 2;
            return 3;
        }

        // ───────── BORDER SOFFIT ─────────

        private static void BorderSoffit(TileBuildContext ctx, WallPlan plan)
        {
            // The soffit is tried 14% of the time and skipped when either half-size is under 3.5 m
            // after the 0.1 m inset.
            if (!ctx.Chance(0.14f)) return;
            float H = ctx.H, hw = ctx.HalfW - 0.10f, hd = ctx.HalfD - 0.10f;
            float dep = ctx.Range(0.8f, 1.2f), drop = ctx.Range(0.4f, 0.6f);
            float yb = H - drop;
            if (hw < 3.5f || hd < 3.5f) return;
            // inner is the open ceiling left in the middle. The bands are four dep-deep strips
            // framing it: full-width strips at the +z and −z ends, and side strips between them,
            // so no two overlap.
            Rect inner = Rect.MinMaxRect(-hw + dep, -hd + dep, hw - dep, hd - dep);
            Rect[] bands = { Rect.MinMaxRect(-hw, hd - dep, hw, hd), Rect.MinMaxRect(-hw, -hd, hw, -hd + dep),
                Rect.MinMaxRect(hw - dep, -hd + dep, hw, hd - dep), Rect.MinMaxRect(-hw, -hd + dep, -hw + dep, hd - dep) };
            // The whole soffit is dropped before anything is drawn if any band is blocked. It is
            // also dropped if any perimeter wall has something claimed from 15 cm below the band
            // upward, or if an opening's top comes within 20 cm of the band.
            foreach (Rect b in bands) if (BandBlocked(ctx, b)) return;
            foreach (WallFace f in plan.Faces)                 // the lowered band must not meet anything on the walls
                if (f.Perimeter)
                {
                    if (!plan.WallFree(f, 0.05f, f.Len - 0.05f, yb - 0.15f, H)) return;
                    foreach (OpeningRecord op in f.Openings) if (op.Top > yb - 0.2f) return;
                }

            Switched(ctx, () =>
            {
                MeshBuilder w = ctx.Mesh(ctx.WallKey ?? ctx.Biome.WallKey), ce = ctx.Mesh(ctx.CeilingKey);
                MeshBuilder fa = ctx.Mesh(ctx.Biome.TrimKey), lp = ctx.Mesh("home_can"), ln = ctx.Mesh("home_trim");
                foreach (Rect band in bands)
                {   // the lowered ceiling band, both faces
                    ce.FlatRect(band.xMin, band.yMin, band.xMax, band.yMax, yb, false, TileFactory.CeilUv(ctx.Biome));
                    ce.FlatRect(band.xMin, band.yMin, band.xMax, band.yMax, yb, true, TileFactory.CeilUv(ctx.Biome));
                }
                // the drop panels along the inner edge of the band, and a trim strip along their bottom
                float mid = (yb + H) / 2f;
                // Four thin drop panels stand on the edges of inner, each as tall as drop, with a
                // 4 cm trim strip at their foot. Each band also gets a collider filling it from yb
                // to H.
                w.SolidBox(new Vector3(0f, mid, inner.yMax), new Vector3(inner.width, drop, 0.02f), 0f, 1f, false, false);
                w.SolidBox(new Vector3(0f, mid, inner.yMin), new Vector3(inner.width, drop, 0.02f), 0f, 1f, false, false);
                w.SolidBox(new Vector3(inner.xMax, mid, 0f), new Vector3(0.02f, drop, inner.height), 0f, 1f, false, false);
                w.SolidBox(new Vector3(inner.xMin, mid, 0f), new Vector3(0.02f, drop, inner.height), 0f, 1f, false, false);
                fa.SolidBox(new Vector3(0f, yb + 0.02f, inner.yMax), new Vector3(inner.width + 0.035f, 0.04f, 0.035f), 0f, 1f, true, true);
                fa.SolidBox(new Vector3(0f, yb + 0.02f, inner.yMin), new Vector3(inner.width + 0.035f, 0.04f, 0.035f), 0f, 1f, true, true);
                fa.SolidBox(new Vector3(inner.xMax, yb + 0.02f, 0f), new Vector3(0.035f, 0.04f, inner.height), 0f, 1f, true, true);
                fa.SolidBox(new Vector3(inner.xMin, yb + 0.02f, 0f), new Vector3(0.035f, 0.04f, inner.height), 0f, 1f, true, true);
                foreach (Rect band in bands)
                    ctx.Collider(new Vector3(band.center.x, mid, band.center.y),
                        new Vector3(band.width, drop, band.height), 0f);

                // a row of small can lights along the middle of the band; a few of them get a light anchor
                float bh = dep / 2f;
                // The cans follow the band centre lines, dep/2 in from the walls. End lines run
                // the full width, and side lines run only between the end bands. With hw = hd = 5
                // and dep = 1, an end line spans 9 m, which gives round(2.7) = 3 segments and 4
                // cans.
                var path = new List<Vector2>();
                void Ani(Vector2 a, Vector2 b) => AddLine(path, a, b, 0.3f);
                Ani(new Vector2(-hw + bh, hd - bh), new Vector2(hw - bh, hd - bh));
                Ani(new Vector2(-hw + bh, -hd + bh), new Vector2(hw - bh, -hd + bh));
                Ani(new Vector2(hw - bh, -hd + dep), new Vector2(hw - bh, hd - dep));
                Ani(new Vector2(-hw + bh, -hd + dep), new Vector2(-hw + bh, hd - dep));
                const float eaveY = 0.02f, lampDrop = 0.05f;
                int cap = 0;
                // Every third can starting from the second (indices 1, 4, 7…) gets an anchor 5 cm
                // under the band, up to six in all.
                for (int i = 0; i < path.Count; i++)
                {
                    Vector2 p = path[i];
                    lp.Disc(p.x, p.y, yb - eaveY * 0.6f, 0.13f, 18, true);
                    ln.Ring(p.x, p.y, yb - eaveY * 0.4f, 0.13f, 0.175f, 18, true);
                    if (i % 3 == 1 && cap < 6)
                        ctx.Child("LightAnchor_S_bsoffit" + cap++ + "_lamp", new Vector3(p.x, yb - lampDrop, p.y));
                }
                // Inside the switched part, every perimeter wall is claimed from TbSlab below the
                // band up to the ceiling.
                foreach (WallFace f in plan.Faces) if (f.Perimeter) plan.ClaimWall(f, 0f, f.Len, yb - TbSlab, H);
                return true;
            }, BorderSoffitName);
            // The panel exclusion and the log line run outside the Switched call.
            foreach (Rect band in bands) ctx.NoPanelZones.Add(Grow(band, 0.3f));
            Plugin.Log.LogInfo($"[Office] {ctx.Root.name}: border soffit {dep:0.0} m deep, {drop:0.00} m drop.");
        }

        // Points from a to b, both ends included, evenly spaced at about perMetre to the metre:
        // 0.3 puts a can about every 3.3 m, as the other can rows space theirs.
        private static void AddLine(List<Vector2> path, Vector2 a, Vector2 b, float perMetre)
        {
            // n is at least 1, so a zero-length line still adds two equal points. Lerping by i/n
            // makes the first and last points exactly a and b.
            int n = Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(a, b) * perMetre));
            for (int i = 0; i <= n; i++) path.Add(Vector2.Lerp(a, b, i / (float)n));
        }
    }
}
