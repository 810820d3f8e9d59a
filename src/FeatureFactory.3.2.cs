using System;
using System.Collections.Generic;
using DunGen.Adapters;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // conversation pit: couch runs on three sides of a sunken floor with a step at the open
        // side, a coffee table under a pendant shade, and a row of recesses in the wall behind
        static void ConversationPit (TileBuildContext ctx, WallPlan plan)
        {
            var couch = new FurniturePiece("pit_couch");
            float xMin = -3.5f, xMax = 3.5f, zMin = -2f, zMax = 3f,
                floor = -0.5f;
            void CouchRun (Vector3 from, Vector3 to, Vector3 facing, bool armStart, bool armEnd)
            {
                Vector3 run = to - from;
                float len = run.magnitude;
                // A zero-length run would divide by zero here. Every run below has a different
                // start and end.
                Vector3 dir = run / len;
                float yaw = Quaternion.LookRotation(facing).eulerAngles.y;
                // The 0.31 offset is half the 0.62 seat depth, so the back of the couch lies on
                // the from–to line and the seat extends toward facing.
                Vector3 mid = (from + to) / 2f + facing * 0.31f;
                MeshBuilder fabric = couch.Mesh("furn_fabric_warm");
                fabric.SolidBox(mid + Vector3.up * (floor + 0.21f), new Vector3(len, 0.42f, 0.62f), yaw, 1f, true, false);
                fabric.SolidBox(mid - facing * 0.23f + Vector3.up * (floor + 0.6f), new Vector3(len, 0.36f, 0.16f), yaw, 1f, true, false);
                if (armStart) fabric.SolidBox(from + facing * 0.31f + dir * 0.08f + Vector3.up * (floor + 0.3f), new Vector3(0.16f, 0.6f, 0.62f), yaw, 1f, true, false);
                if (armEnd) fabric.SolidBox(to + facing * 0.31f - dir * 0.08f + Vector3.up * (floor + 0.3f), new Vector3(0.16f, 0.6f, 0.62f), yaw, 1f, true, false);
            }
            CouchRun (new Vector3(xMin, 0f, zMax), new Vector3(xMax, 0f, zMax), Vector3.back, false, false);
            // The side runs stop at zMax - 0.62 so they butt against the back run's seat instead
            // of overlapping it. They start 0.1 in from zMin, where the step sits.
            CouchRun (new Vector3(xMin, 0f, zMin + 0.1f), new Vector3(xMin, 0f, zMax - 0.62f), Vector3.right, true, false);
            // This run goes from back to front, so its armEnd is the open-side end. That matches
            // armStart on the left run: arms appear only at the open side.
            CouchRun (new Vector3(xMax, 0f, zMax - 0.62f), new Vector3(xMax, 0f, zMin + 0.1f), Vector3.left, false, true);
            foreach (var part in couch.Parts) ctx.Mesh(part.Key).Append(part.Value, Matrix4x4.identity
            );
            // These are the seat footprints of the three runs, 0.62 deep, blocked so placed
            // furniture stays off the couch.
            ctx.Grid.Mark(Rect.MinMaxRect(xMin, zMax - 0.62f, xMax, zMax), Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(xMin, zMin,	xMin + 0.62f, zMax),     Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(xMax - 0.62f, zMin, xMax, zMax), Cell.Blocked);
            const float slabUs = 2f;
            // The step under the open side is half the pit depth. With floor = -0.5 the centre is
            // (-0.5 + -0.25) / 2 = -0.375 and the height is 0.25, so the slab spans y -0.5 to
            // -0.25.
            var runner	= new Vector3(0f, (floor + floor / 2f) / 2f, zMin + 0.225f);
            ctx.Mesh(ctx.FloorKey).SolidBox(  runner, new Vector3(2.2f, -floor / 2f, 0.45f), 0f, slabUs, true, false);
            TileFactory.SafeTag(ctx.Collider(runner, new Vector3(2.2f, -floor / 2f, 0.45f), 0f, null).gameObject, ctx.Biome.FloorTag);
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.CoffeeTable(ctx), new Vector2(0f, 0.7f), 0f, floor);
            ctx.Mesh(GapKey).Tube(new Vector3(0f, ctx.H, 0.7f), new Vector3(0f, ctx.H - ClosetW, 0.7f), 0.008f, 6, true);
            ctx.Mesh("furn_fabric_warm").Lathe(new Vector3(0f, ctx.H - 1.75f, 0.7f), new[] { new Vector2(0.33f, 0f), new Vector2(0.335f, 0.01f), new Vector2(0.32f, 0.34f), new Vector2(0.325f, OutpostWall) }, 28, 0.006f);
            ctx.Mesh(GapKey).Cylinder(new Vector3(0f, ctx.H - 1.42f, 0.7f), 0.05f, 0.03f, 10, true, true, 1f);
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx), new Vector2(xMax + BrickUv, zMax + BrickUv), 0f, 0f);
            FurnitureFactory.PlaceFixed(ctx, HomeSeating.Armchair(ctx), new Vector2(xMin - 1.6f, 0.5f), 90f, 0f);
            FurnitureFactory.PlaceFixed(ctx, EntryPieces.PottedPlant(ctx), new Vector2(-ctx.HalfW + BrickUv, ctx.HalfD - BrickUv), 0f, 0f);
            WallRecesses(ctx, plan, Side.South, 0.5f, 7.5f, new[] { 2f, 4f, 6f }, 1f, 2.2f, WallBand);
        }

        static void WallRecesses (TileBuildContext ctx, WallPlan plan, Side side, float x0, float x1,
            float[] centres, float size,
            float yc,
            float depth = WallBand)
        {
            // A side with no wall phase gets no recesses and no claims.
            if (!ctx.WallPhase.TryGetValue(side, out float uBase)) return;
            var inward	= -TileFactory.Outward(side);
            var right	= TileFactory.Right(side);
            var surface	= TileFactory.FaceCenter(ctx.Spec, side) + inward * 0.1f;
            var front	= surface + inward * depth;
            var y1	= ctx.H;
            var wallV	= ctx.WallV;
            var half	= size / 2f;
            var y0	= yc - half;
            var y2	= yc + half;
            // Lateral positions are shifted by the side's wall phase so they line up with the
            // face's own coordinate frame.
            float Adjust (float x) => x - uBase;
            var mn	= Mathf.Min(Adjust(x0), Adjust(x1));
            var mx	= Mathf.Max(Adjust(x0), Adjust(x1));
            var sortedCentres = new List<float > ();
            foreach (var centre in centres) sortedCentres.Add(Adjust(centre));
            // The pier walk below goes left to right and assumes ascending centres. Unsorted
            // centres would leave a pier over a cutout and skip the real ones.
            sortedCentres.Sort();
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);

            void Fill (float u0, float u1, float v0, float v1)
            {
                // Zero or inverted spans are dropped, so touching or overlapping cutouts simply
                // lose the pier between them.
                if (u1 <= u0 || v1 <= v0) return;
                wall.SolidBox(surface + inward * (depth / 2f) + right * ((u0 + u1) / 2f) + Vector3.up * ((v0 + v1) / 2f), Abs(right * (u1 - u0)) + Vector3.up * (v1 - v0) + Abs(inward * depth), 0f, wallV, true, false);
            }
            void Jamb (float u, float v0, float v1, Vector3 normal)
            {
                Vector3 atWall = surface + right * u, atFront = front + right * u;
                wall.Quad(atWall + Vector3.up * v0, atFront + Vector3.up * v0, atFront + Vector3.up * v1, atWall + Vector3.up * v1, normal,
                    new Vector2(0f, v0 * wallV), new Vector2(depth * wallV, v0 * wallV), new Vector2(depth * wallV, v1 * wallV), new Vector2(0f, v1 * wallV));
            }
            void Sill (float u0, float u1, float v, Vector3 normal)
            {
                Vector3 lift = Vector3.up * v;
                wall.Quad(surface + right * u0 + lift, surface + right * u1 + lift, front + right * u1 + lift, front + right * u0 + lift, normal,
                    new Vector2(u0 * wallV, 0f), new Vector2(u1 * wallV, 0f), new Vector2(u1 * wallV, depth * wallV), new Vector2(u0 * wallV, depth * wallV));
            }

            // fill the wall out to the recess depth: a strip below and above the row, and the
            // piers between the cutouts
            Fill (mn, mx, 0f, y0); Fill (mn, mx, y2, y1);
            float edge = mn;
            // Worked example with x0 = 0.5, x1 = 7.5, centres 2/4/6, size 1 and a phase of 0: the
            // piers are 0.5–1.5, 2.5–3.5, 4.5–5.5, then 6.5–7.5 from the line after.
            foreach (var centre in sortedCentres) { Fill(edge, centre - half, y0, y2); edge = centre + half; }
            Fill (edge, mx, y0, y2);

            // each cutout's sides, sill and head
            foreach (var centre in sortedCentres)
            {
                // Each cutout gets two side faces with opposing normals, a floor facing up at y0
                // and a head facing down at y2.
                Jamb(centre - half, y0, y2, right); Jamb(centre + half, y0, y2, -right); Sill(centre - half, centre + half, y0, Vector3.up); Sill(centre - half, centre + half, y2, Vector3.down);
            }

            // end faces of the thickened run, and a skirting strip along its foot
            Jamb (mn, 0f, y1, -right); Jamb (mx, 0f, y1, right);
            float bandU	= (mn + mx) / 2f;
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(front + right * bandU + inward * 0.01f + Vector3.up * 0.0675f, Abs(right * (mx - mn)) + Vector3.up * 0.135f + Abs(inward * PanelLift), 0f, 1f, true, false);

            // keep furniture off the thickened run
            Vector3 zp	= surface + right * mn, zn = front + right * mx + inward * 0.15f;
            ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(zp.x, zn.x) - 0.1f, Mathf.Min(zp.z, zn.z), Mathf.Max(zp.x, zn.x) + 0.1f, Mathf.Max(zp.z, zn.z)), Cell.Blocked);
            WallFace face	= plan.Faces.Find(f => f.Perimeter && Vector3.Dot(f.N, inward) > 0.9f);
            // Only a perimeter face whose normal matches inward within about 25° is claimed. The
            // 0.2 margin each side keeps other wall details clear of the run's ends.
            if (face != null) { float t1 = face.Lateral(surface + right * mn); float t2 = face.Lateral(surface + right * mx); plan.ClaimWall(face, Mathf.Min(t1, t2) - 0.2f, Mathf.Max(t1, t2) + 0.2f, 0f, y1); }
        }
        static Vector3 Abs (Vector3 v)		=> new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        // chair rail at 0.8m, broken around openings that cross it
        static void WoodRail (TileBuildContext ctx, WallPlan plan)
        {
            MeshBuilder mb = ctx.Mesh(WoodKey);
            foreach (var f in plan.Faces)
            {
                // Faces shorter than Tread are skipped. Otherwise each face gets a rail half the
                // time.
                if (f.Len < Tread || !ctx.Chance(0.5f)) continue;
                var gaps = new List<(float, float)> ();
                // Only openings that reach into the 0.8–0.845 rail band break it. The gap is
                // padded by 0.06 on both sides of the opening.
                foreach (var o in f.Openings) if (o.Bottom <= 0.845f && o.Top >= 0.8f) { var lo = f.Lateral(o.Center); gaps.Add((lo - o.Width / 2f - 0.06f, lo + o.Width / 2f + 0.06f)); }
                gaps.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                float s = PanelLift;
                // The start only ever moves forward, so overlapping gaps cannot produce a run that
                // goes back over an opening. The end is clamped to the face's inset end.
                foreach (var gap in gaps) { var lo = gap.Item1; var hi = gap.Item2; RailRun(mb, f, s, Mathf.Min(lo, f.Len - PanelLift), 0.8f, 0.045f, 0.022f); s = Mathf.Max(s, hi); }
                RailRun(mb, f, s, f.Len - PanelLift, 0.8f, 0.045f, 0.022f);
                // The whole rail band is claimed across the face, including the gaps, so nothing
                // else is placed along that height.
                plan.ClaimWall(f, 0f, f.Len, 0.77f, 0.875f);
            }
        }
        static void RailRun (MeshBuilder mb, WallFace f, float s0, float s1, float y, float h, float proud)
        {
            // Pieces shorter than 0.1, and inverted spans, are not built. This also drops the
            // slivers between close gaps.
            if (s1 - s0 < 0.1f) return;
            mb.SolidBox(f.Point((s0 + s1) / 2f, proud / 2f, y + h / 2f), new Vector3 (s1 - s0, h, proud), WallPlan.Yaw (f.A), 1f, true, true);
        }

        // wall outlet: a duplex plate with two slot pairs and a ground hole each
        static bool WallOutlets (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            float sc	= 1.35f;
            float pitch	= BeamT					* sc, plateT = 0.12f		* sc, plateH = 0.19f		* sc;
            // Up to 30 face picks are tried. A null pick means no usable face, so the search stops
            // at once.
            for (int a = 0; a < 30; a++)
            {
                var f	= PickFace (ctx, plan, 1f				, false);
                if (f == null) return false;
                // The span is the plate width plus 0.05 each side. The vertical band adds 0.05
                // above and below the plate. The plate is then centred in the span.
                if (FindSpan(ctx, plan, f, plateT + 0.1f				, pitch - plateH / 2f - 0.05f				, pitch + plateH / 2f + 0.05f				, 0.2f, out float pitchU))
                {
                    plan.ClaimWall(f, pitchU, pitchU + plateT + 0.1f, pitch - plateH / 2f - 0.05f, pitch + plateH / 2f + 0.05f);
                    var lateral	= pitchU + 0.05f + plateT / 2f;
                    var yaw	= WallPlan.Yaw(f.A);
                    ctx.Mesh(PlateKey).SolidBox(f.Point(lateral, 0.006f, pitch), new Vector3(plateT, plateH, 0.012f), yaw, 1f, true, false);
                    MeshBuilder hole = ctx.Mesh(VoidKey);
                    // There are two outlets, one above and one below the plate centre. Each gets
                    // two slots and a lower ground hole.
                    foreach (float hzn in new[] { -0.045f * sc, 0.045f * sc })
                    {
                        ctx.Mesh(PlateKey).SolidBox(f.Point(lateral, 0.014f, pitch + hzn), new Vector3(0.05f *		sc, 0.045f * sc, 0.006f), yaw, 1f, true, false);
                        foreach (float side in new[] { -0.012f * sc, 0.012f * sc }) hole.SolidBox(f.Point(lateral + side, 0.0175f, pitch + hzn + 0.004f * sc), new Vector3(0.004f * sc, 0.014f * sc, 0.002f), yaw, 1f, true, false);
                        hole.SolidBox(f.Point(lateral, 0.0175f, pitch + hzn - 0.013f * sc), new Vector3(0.006f * sc, 0.006f * sc, 0.002f), yaw, 1f, true, false);
                    }
                    return true;
                }
            }
            return false;
        }

        // light switch: a small plate with a dark slot and the toggle
        static bool SwitchPlate (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            float sc	= 1.35f;
            float pitch	= 1.25f					* sc, plateT = 0.075f		* sc, plateH = 0.12f		* sc;
            for (int a = 0; a < 30; a++)
            {
                var f	= PickFace (ctx, plan, 1f				, false);
                if (f == null) return false;
                if (FindSpan(ctx, plan, f, plateT + 0.1f				, pitch - plateH / 2f - 0.05f				, pitch + plateH / 2f + 0.05f				, 0.2f, out float pitchU))
                {
                    plan.ClaimWall(f, pitchU, pitchU + plateT + 0.1f, pitch - plateH / 2f - 0.05f, pitch + plateH / 2f + 0.05f);
                    var lateral	= pitchU + 0.05f + plateT / 2f;
                    var yaw	= WallPlan.Yaw(f.A);
                    ctx.Mesh(PlateKey).SolidBox(f.Point(lateral, 0.006f, pitch), new Vector3(plateT, plateH, 0.012f), yaw, 1f, true, false);
                    ctx.Mesh(VoidKey).SolidBox(f.Point(lateral, 0.0125f, pitch), new Vector3(0.012f * sc, 0.028f * sc, 0.002f), yaw, 1f, true, false);
                    // The toggle sits slightly above the slot centre and stands proud of the
                    // plate.
                    ctx.Mesh(PlateKey).SolidBox(f.Point(lateral, PanelLift, pitch + 0.006f * sc), new Vector3(0.01f * sc, PanelLift * sc, 0.016f), yaw, 1f, true, false);
                    return true;
                }
            }
            return false;
        }

        // poster: a paper sheet on a wall with a thin frame
        static bool Poster (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.4100001f				, false);
                if (f == null) return false;
                var h	= ctx.Range(1f, 1.3f);
                // The sheet is 0.81 wide and 1.22 tall, starting at a random height of 1–1.3.
                // Claims add 0.05 above and below.
                if (FindSpan(ctx, plan, f, 0.81f				, h - 0.05f				, h + 1.22f				+ 0.05f				, WallBand, out float u))
                {
                    plan.ClaimWall(f, u, u + 0.81f				, h - 0.05f				, h + 1.22f				+ 0.05f				);
                    FaceQuad(ctx.Mesh(Key (PosterKey, PaperKey)), f, u, u + 0.81f				, h, h + 1.22f				, 0.01f					, true);
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, u, u + 0.81f				, h, h + 1.22f				, 0.025f					, 0.012f					);
                    return true;
                }
            }
            return false;
        }

        // exit sign: a framed panel above an arch opening
        static bool ExitSign (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var list	= new List<KeyValuePair < WallFace, OpeningRecord>>();
            foreach (WallFace f in plan.Faces) foreach (OpeningRecord o in f.Openings) if (o.Kind == TileSocket.Arch) list.Add(new KeyValuePair<WallFace, OpeningRecord> (f, o));
            if (list.Count == 0) return false;
            var pick	=  list[ctx.RangeInt(0, list.Count)];
            WallFace f2	= pick.Key;
            OpeningRecord o2	= pick.Value;
            // The sign's lower edge sits 0.16 above the opening top.
            var bar	= o2.Top + 0.06f					+ 0.1f					;
            var top	= bar + HalfWallT				;
            // The sign is refused if its top would come within 0.1 of the ceiling.
            if (top > ctx.H - 0.1f) return false;
            var u	= f2.Lateral(o2.Center);
            if (!plan.WallFree(f2, u - 0.35f				, u + 0.35f				, bar, top, 0f, 0.12f					)) return false;
            plan.ClaimWall(f2, u - 0.35f				, u + 0.35f				, bar, top);
            var yaw	= WallPlan.Yaw(f2.A);
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(f2.Point(u, PanelLift, (bar + top) * 0.5f), new Vector3(0.7f						, top - bar				, 0.04f						), yaw, 1f, true, false);
            FaceQuad(ctx.Mesh(Key(SignKey, MetalKey)), f2					, u - 0.3f						, u + 0.3f						, bar + PanelLift			, top - PanelLift			, 0.041f					, true);
            return true;
        }

        // door plate: a framed sign panel beside an inner arch opening
        static bool DoorPlate (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var list	= new List<KeyValuePair < WallFace, OpeningRecord>>();
            // Only inner arches qualify; perimeter openings are excluded.
            foreach (WallFace f in plan.Faces) foreach (OpeningRecord o in f.Openings) if (o.Kind == TileSocket.Arch							&& !o.Perimeter) list.Add(new KeyValuePair<WallFace, OpeningRecord> (f, o));
            if (list.Count == 0) return false;
            var pick	=  list[ctx.RangeInt(0, list.Count)];
            WallFace f2	= pick.Key;
            OpeningRecord o2	= pick.Value;
            var u	= f2.Lateral(o2.Center);
            var side	= ctx.Chance(0.5f) ? 1f : -1f;
            // The plate goes on a random side, 0.3 beyond the opening edge. Its centre is 0.3 +
            // half the width from the opening centre.
            var mid	= u + side * (o2.Width / 2f + 0.3f);
            if (!plan.WallFree(f2, mid - 0.14f				, mid + 0.14f				, ClosetW, 1.7f, 0.05f, 0.12f					)) return false;
            plan.ClaimWall(f2, mid - 0.14f				, mid + 0.14f				, ClosetW, 1.7f);
            FaceQuad(ctx.Mesh(Key(SignKey, MetalKey)), f2				, mid - 0.14f				, mid + 0.14f				, ClosetW, 1.7f, 0.008f					, true);
            FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f2, mid - 0.14f, mid + 0.14f, ClosetW, 1.7f, PanelLift, 0.01f);
            return true;
        }

        // floor drain: a dark square on the floor with three metal bars across it
        static bool FloorDrain (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var mx	= ctx.HalfW - 0.8f					;
            var mz	= ctx.HalfD - 0.8f					;
            // Rooms whose usable half-extent after the 0.8 border is within WallBand get no drain.
            if (mx <= WallBand || mz <= WallBand) return false;
            for (int a = 0; a < 20; a++)
            {
                var u	= ctx.Range(-mx, mx);
                var v	= ctx.Range(-mz, mz);
                // The rect is a fixed 0.5 square, offset by WallBand from the picked point.
                var r	= new Rect(u - WallBand, v - WallBand, 0.5f, 0.5f);
                if (ctx.Grid.IsFree(r))
                {
                    ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift, true, Tread);
                    for (int bar = -1; bar <= 1; bar++)
                    {
                        // The three bars sit at v - 0.15, v and v + 0.15.
                        var barV	= v + bar * 0.15f;
                        ctx.Mesh(MetalKey).FlatRect(r.xMin + 0.03f, barV - 0.015f, r.xMax - 0.03f, barV + 0.015f, 0.006f, true, Tread);
                    }
                    return true;
                }
            }
            return false;
        }

        // high vent: a slatted grille near the top of a wall
        static bool VentGrille (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            float top	= ctx.H - 0.25f				, width = 0.68f			;
            var bottom	= top - 0.4f				;
            // The vent needs its bottom at 2.4 or higher, so the ceiling must be at least 3.05.
            if (bottom < 2.4f) return false;
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.28f				, false);
                if (f == null) return false;
                if (FindSpan(ctx, plan, f, width				, bottom - 0.05f				, top				+ 0.05f				, 0.2f, out float u))
                {
                    plan.ClaimWall(f, u, u + width				, bottom - 0.05f				, top				+ 0.05f				);
                    FaceQuad(ctx.Mesh(MetalKey), f, u, u + width				, bottom, top				, 0.008f					, false);
                    for (int sl = 0; sl < 5; sl++)
                    {
                        var v	= bottom + 0.06f					+ sl * 0.07f				;
                        FaceQuad(ctx.Mesh(VoidKey), f, u + 0.06f				, u + width				- 0.06f				, v, v + 0.025f					, 0.012f					, false);
                    }
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, u - 0.03f				, u + width				+ 0.03f				, bottom - 0.03f				, top				+ 0.03f				, 0.03f					, 0.02f					);
                    return true;
                }
            }
            return false;
        }

        // ceiling stain: a dark damp patch just under the ceiling
        static bool CeilingStain (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var r	= ctx.Range(0.5f				, 1.2f);
            // The stain needs a free square of side 2r, where r ranges 0.5–1.2.
            if (!RandomRect(ctx, 2f * r, 2f * r, 0.4f				, out Rect p)) return false;
            Blob(  ctx, ctx.Mesh(Key (StainKey, VoidKey)), p.center, r, ctx.H - 0.005f					, 14, Vector3.down);
            return true;
        }

        // wall stain: a dark ragged band low on a wall
        static bool WallStain (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.2f				, false);
                if (f == null) return false;
                var w	= ctx.Range(1f, 2f);
                if (FindSpan(ctx, plan, f, w, 0.135f					, 0.9f				, 0.12f					, out float u))
                {
                    plan.ClaimWall(f, u, u + w, 0.135f					, 0.9f				);
                    StainBand(ctx.Mesh(Key (StainKey, VoidKey)), f, u, u + w, ctx.Range(0.4f, 0.9f), ctx.Range(0f, 6f));
                    return true;
                }
            }
            return false;
        }

        // dead panel: a dark overlay on one full ceiling panel cell outside the no-panel zones
        static bool DeadPanelOverlay (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var cells	= PanelCells(   ctx);
            for (int a = 0; a < 10 && cells.Count > 0; a++)
            {
                Vector2 c	= cells[   ctx.RangeInt(0, cells.Count)];
                if (!ctx.NoPanelZones.Exists(z => z.Contains(c)))
                {
                    ctx.Mesh(ctx.Biome.DeadPanelKey).FlatRectUnit(c.x - 0.3f				, c.y - 0.6f				, c.x + 0.3f				, c.y + 0.6f				, ctx.H - PanelLift				, false);
                    return true;
                }
            }
            return false;
        }

        // hanging tile: a ceiling tile dropped at one edge, sagging below the ceiling line
        static bool HangingTile (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Ceilings lower than 3.8 get no hanging tile.
            if (ctx.H < 3.8f) return false;
            if (!RandomRect(ctx, 1.296f				, 1.296f				, 0.5f				, out Rect cell)) return false;
            var c	= cell.center;
            // A random one of the four horizontal directions is the side that drops.
            Vector3 outward	= ctx.RangeInt(0, 4) switch { 0 => Vector3.right, 1 => Vector3.left, 2 => Vector3.forward, _ => Vector3.back };
            Vector3 along	= Vector3.Cross(Vector3.up, outward);
            var bottom	= new Vector3(c.x, ctx.H - 0.03f				, c.y);
            var near	= bottom + outward * 0.81f				;
            var left	= bottom - along * 0.405f					;
            var right	= bottom + along * 0.405f					;
            var tipNear	= near + along * 0.405f					+ Vector3.down * 0.16f					;
            var tipFar	= near - along * 0.405f					+ Vector3.down * 0.16f					;
            // The normal is taken from the tile's plane. It is flipped to point down, so the
            // sagging face is lit from below.
            var n	= Vector3.Cross(right - left, tipFar - left).normalized;
            if (n.y > 0f) n = -n;
            ctx.Mesh(ctx.CeilingKey).Quad(left, right, tipNear, tipFar,    n, Uv(left), Uv(right), Uv(tipNear), Uv(tipFar));
            // Recording the cell keeps the dead panel overlay, which skips NoPanelZones, off this
            // tile when it runs later.
            ctx.NoPanelZones.Add(cell);
            return true;
        }

        // wallpaper peel: a strip curling away from the wall at its lower end, beside a
        // full-height seam
        static bool WallpaperPeel (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The peel needs a ceiling of at least 3 so the strip from 0.6 to H - 0.3 has room.
            if (ctx.H < 3f) return false;
            var top	= ctx.H - 0.3f					;
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1f				, false);
                if (f == null) return false;
                if (FindSpan(ctx, plan, f, 0.3f					, 0.6f				, top, 0.15f, out float u))
                {
                    plan.ClaimWall(f, u, u + 0.3f					, 0.6f				, top);
                    var drop	= ctx.Range(1.6f				, 2.4f);
                    // The strip lies flat on the wall at the drop height and curls out to 0.035
                    // from the wall at 0.6.
                    ctx.Mesh(ctx.WallKey).Quad(f.Point(u, 0.004f						, drop	), f.Point(u, 0.035f					, 0.6f				), f.Point(u + 0.3f					, 0.035f					, 0.6f				), f.Point(u + 0.3f					, 0.004f						, drop	), f.N, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                    FaceQuad(ctx.Mesh(ctx.Biome.TrimKey), f, u - 0.008f					, u + 0.008f					, 0f, ctx.H, 0.006f					, false);
                    return true;
                }
            }
            return false;
        }

        // exposed studs: a dark patch of wall with bare studs and rails in front of it
        static bool ExposedStuds (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            for (int a = 0; a < 20; a++)
            {
                var f	= PickFace (ctx, plan, 1.5f				, false);
                if (f == null) return false;
                var w	= ctx.Range(1f, ClosetW);
                var h	= ctx.Range(ClosetW, HallHW);
                // The Max keeps the range's upper bound at or above 0.5 when the room is too low
                // for h. The next line then rejects the too-tall patch.
                var bot	= ctx.Range(0.5f				, Mathf.Max(0.5f				, ctx.H - h - 0.4f				));
                // The patch must end at least 0.3 below the ceiling. This is retried rather than
                // returned, so another face and size get a chance.
                if (bot + h > ctx.H - 0.3f) continue;
                if (FindSpan(ctx, plan, f, w, bot - 0.05f					, bot + h				+ 0.05f					, 0.2f, out float u))
                {
                    plan.ClaimWall(f, u, u + w, bot - 0.05f					, bot + h				+ 0.05f					);
                    FaceQuad(ctx.Mesh(VoidKey), f, u, u + w, bot, bot + h				, 0.004f					, false);
                    MeshBuilder stud	= ctx.Mesh(Key (WoodKey, MetalKey));
                    var yaw	= WallPlan.Yaw(f.A);
                    // Studs sit about 0.4 apart, with at least two. For example, w = 1.2 gives
                    // floor(3) + 1 = 4 studs. The minimum of two also keeps beams - 1 in the next
                    // spacing from being zero.
                    var beams	= Mathf.Max(2, Mathf.FloorToInt(w / 0.4f				) + 1);
                    for (int b = 0; b < beams; b++)
                    {
                        // The outer studs sit 0.08 in from each edge, and the rest are spaced
                        // evenly between them.
                        var lo	= u + 0.08f						+ b * (w - 0.16f				) / (beams - 1);
                        stud.SolidBox(f.Point(lo, 0.025f					, bot + h				/ 2f), new Vector3 (0.05f					, h				, 0.05f					), yaw, 1f, true, false);
                    }

                    // a bottom and a top rail across the studs
                    for (int rail = 0; rail < 2; rail++)
                    {
                        var v	= bot + 0.03f					+ rail * (h - 0.06f				);
                        stud.SolidBox(f.Point(u + w				/ 2f, 0.025f						, v), new Vector3 (w				, 0.06f					, 0.05f					), yaw, 1f, true, false);
                    }
                    return true;
                }
            }
            return false;
        }

        // fake door keys for the tile's biome: door, frame and hardware keys, hardware size and offset
        internal static (string Door, string Wood, string Gap, UnityEngine.Vector3 Size, float Dx) FakeDoorStyle (TileBuildContext ctx)
            => ctx.Biome.Id != "OFF"
            ? (DoorKey, WoodKey, BrassKey, new Vector3(0.06f, 0.06f, 0.07f), 0f)
            : ("office_door", ctx.Biome.TrimKey, MetalKey, new Vector3 (CurbH, 0.03f, 0.06f), -0.06f);

        public static void Apply (TileBuildContext ctx)
        {
            // The wall plan and trim come before any tag check, so every early return below still
            // has trim and a plan.
            var plan	= WallPlan.Build(ctx);
            TrimBuilder.Build (ctx, plan);
            TileSize size	 = Classify(ctx);
            // The tagged rooms below each return early and skip the biome details, set pieces and
            // shift decor.
            if (ctx.Spec.Tags.Contains("async")) { AsyncOutpost(ctx); return; }

            if (ctx.Spec.Tags.Contains("speakerroom")) { SpeakerRoom(ctx); return; }

            // home entrance: a speaker on a perimeter face along the east side playing the home track
            if (ctx.Spec.Tags.Contains(HomeEntranceTag)) { HomeEntrance(ctx); var hx = ctx.HalfW; var hz = ctx.HalfD; var hg = new WallFace {
                    O = new Vector3(hx - 0.1f, 0f, 0.5f), N = Vector3.left, A = Vector3.forward, Len = hz - 2f, Perimeter = true}; var hp = new WallPlan {H = ctx.H}; hp.Faces.Add(hg); WallSpeaker(ctx, hp, true, HomeTrack, 3f); return; }

            if (ctx.Spec.Tags.Contains(PoolEntranceTag)) { PoolEntrance(ctx, plan); return; }

            if (ctx.Spec.Tags.Contains(ChristmasTag)) { ChristmasRoom(ctx, plan); return; }

            if (ctx.Spec.Tags.Contains("rohnerarch")) { RohnerArchRoom(ctx, plan, size); WallSpeaker(ctx, plan, true, null, -1f); if (ctx.Chance(0.04f					)) SunPainting(ctx, plan, 1.3f); return; }

            // preset rooms
            if (ctx.Spec.Tags.Contains("fireroom")) FireRoom(ctx, plan);
            // Preset tags do not return, so a room can combine them and still receive the normal
            // details after.
            if (ctx.Spec.Tags.Contains("pitroom")) ConversationPit(ctx, plan);
            if (ctx.Spec.Tags.Contains("sunkenlounge")) SunkenLounge(ctx, plan);
            if (ctx.Spec.Tags.Contains("platformroom")) PlatformRoom(ctx, plan);

            if (ctx.Spec.Tags.Contains(PowerlineTag)) PowerlineRoom(ctx, plan);

            if (ctx.Biome.Id == "PR") PoolroomsStructure(ctx, plan);
            if (ctx.Biome.Id == "OFF") OfficeStructure(ctx, plan);

            // home structure draws from its own random stream
            if (ctx.Biome.Id == "HOME") ctx.OwnStream(4251258, () => HomeStructure(ctx, plan));
            // With a cove, the speaker sits 0.4 below it. With -1, placement height is left to
            // WallSpeaker.
            WallSpeaker(ctx, plan, false, null, ctx.Cove > 0f ? ctx.H - ctx.Cove - 0.4f				: -1f);
            if (ctx.Chance(0.04f					)) SunPainting(ctx, plan, 1.75f);
            BreakerSlot(ctx, plan);
            // These biomes finish in their own detail pass and skip the generic details and set
            // pieces.
            if (ctx.Biome.Id == "HOME") { ApplyHome(ctx, plan, size); return; }
            if (ctx.Biome.Id == "PR") { ApplyPoolrooms(ctx, plan, size); return; }
            if (ctx.Biome.Id == "POOL") { ApplyPool(ctx, plan, size); return; }
            // The office pass does not return, so offices continue into the generic details below.
            if (ctx.Biome.Id == "OFF") ApplyOffice(ctx, plan, size);
            if (ctx.Biome.Id == "L0D")
            {
                WallGrime(ctx, plan);
                WallTears(ctx, plan);
                Cupboards(ctx, plan, size, true, false);
                ctx.OwnStream(52753, () => CeilingGrime(ctx));
            }

            // Level 0 staples: wood rail, cupboards, wall outlets, switch plates
            if (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D")
            {
                // For L0D the details use a separate stream. Plain L0 draws from the main stream.
                if (ctx.Biome.Id == "L0D") ctx.OwnStream(14580241, () => Level0Details(ctx, plan, size));
                else Level0Details(   ctx, plan, size);
                if (ctx.Chance(ctx.Biome.Id == "L0" ? 0.4f				: 0.3f)) WoodRail(ctx, plan);
                if (ctx.Biome.Id == "L0" && ctx.Chance(0.4f				)) Cupboards(ctx, plan, size, false, true);
                if (ctx.Chance(0.45f				)) WallOutlets(ctx, plan, size);
                if (ctx.Chance(0.3f				)) SwitchPlate(ctx, plan, size);
            }
            var featureRoll	= 1 + (size == TileSize.Small ? ctx.RangeInt(0, 2) : size == TileSize.Large ? ctx.RangeInt(1, 3) : ctx.RangeInt(0, 2));
            PlaceDetails(ctx, plan, size, featureRoll);
            var setPieceRoll	= size == TileSize.Small ? ctx.RangeInt(0, 2) : size == TileSize.Large ? ctx.RangeInt(2, 4) : ctx.RangeInt(1, 3);
            // Each roll is gated by the biome's feature chance. Powerline rooms still consume the
            // chance rolls but place no set pieces.
            for (int i = 0; i < setPieceRoll; i++) if (ctx.Chance(ctx.Biome.FeatureChance))
                if (!ctx.Spec.Tags.Contains(PowerlineTag)        ) PlaceSetPiece(ctx, plan, size);
            PlaceShiftDecor(ctx, plan, size);
        }
    }
}
