/*
 * Builds small features for tiles of the procedural level: a sunken conversation pit, rows of wall
 * recesses, chair rails, outlets and switch plates, posters, stains, floor drains, dead or sagging
 * ceiling panels, peeling paper, exposed studs and fallen ceiling tiles, plus curtain and
 * door-hardware helpers. Most wall placers follow one pattern: pick a face with PickFace, search
 * it for a free rectangle with FindSpan, claim that rectangle on the WallPlan so later features
 * avoid it, then append geometry to MeshBuilders fetched from the TileBuildContext by material
 * key. Floor features check or mark the context's grid, and ceiling features add to NoPanelZones
 * so that panel-based features skip those areas. Random choices go through ctx.Chance, Range and
 * RangeInt, so the order of calls decides which values each feature receives.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // conversation pit: couch runs on three sides of a sunken floor with a step at the open
        // side, a coffee table under a pendant shade, and a row of recesses in the wall behind
        static void ConversationPit (TileBuildContext ctx, WallPlan plan)
        {
            // The couch collects its meshes by material key in its own FurniturePiece, so all
            // three runs can be copied into the tile in one pass further down.
            var couch = new FurniturePiece("pit_couch");
            // The pit's footprint is in tile-local x/z, and floor is the sunken floor height.
            // Example: the seat box is centred at floor + 0.21 = -0.29 and is 0.42 tall, so its
            // bottom rests at -0.5 on the pit floor.
            float xMin = -3.5f, xMax = 3.5f, zMin = -2f, zMax = 3f,
                floor = -0.5f;
            // Builds one straight couch segment along the line from `from` to `to`. The seat is
            // pushed 0.31 along facing, so its 0.62 depth spans 0 to 0.62 from the line. The
            // backrest sits 0.23 back from the seat centre, so its 0.16 depth spans 0 to 0.16 from
            // the line.
            void CouchRun (Vector3 from, Vector3 to, Vector3 facing, bool armStart, bool armEnd)
            {
                Vector3 run = to - from;
                float len = run.magnitude;
                // `from` and `to` must differ, because dir divides by the run length.
                Vector3 dir = run / len;
                // This is the yaw of the facing direction, so each box below (len along its x,
                // depth along its z) is turned to lie along the run.
                float yaw = Quaternion.LookRotation(facing).eulerAngles.y;
                Vector3 mid = (from + to) / 2f + facing * 0.31f;
                MeshBuilder fabric = couch.Mesh("furn_fabric_warm");
                fabric.SolidBox(mid + Vector3.up * (floor + 0.21f), new Vector3(len, 0.42f, 0.62f), yaw, 1f, true, false);
                fabric.SolidBox(mid - facing * 0.23f + Vector3.up * (floor + 0.6f), new Vector3(len, 0.36f, 0.16f), yaw, 1f, true, false);
                // The arms are inset 0.08 along the run, so their 0.16 width ends flush with the
                // end of the run.
                if (armStart) fabric.SolidBox(from + facing * 0.31f + dir * 0.08f + Vector3.up * (floor + 0.3f), new Vector3(0.16f, 0.6f, 0.62f), yaw, 1f, true, false);
                if (armEnd) fabric.SolidBox(to + facing * 0.31f - dir * 0.08f + Vector3.up * (floor + 0.3f), new Vector3(0.16f, 0.6f, 0.62f), yaw, 1f, true, false);
            }
            // The back run sits along zMax and faces -z without arms. The side runs stop 0.62
            // short of zMax, so they butt against the back seat instead of overlapping it. Both
            // side runs get their single arm at the zMin + 0.1 end, which is the open front. The
            // right run is drawn back-to-front, so that arm is its armEnd.
            CouchRun (new Vector3(xMin, 0f, zMax), new Vector3(xMax, 0f, zMax), Vector3.back, false, false);
            CouchRun (new Vector3(xMin, 0f, zMin + 0.1f), new Vector3(xMin, 0f, zMax - 0.62f), Vector3.right, true, false);
            CouchRun (new Vector3(xMax, 0f, zMax - 0.62f), new Vector3(xMax, 0f, zMin + 0.1f), Vector3.left, false, true);
            // An identity matrix is used because the couch geometry is already in tile-local
            // coordinates.
            foreach (var part in couch.Parts) ctx.Mesh(part.Key).Append(part.Value, Matrix4x4.identity
            );
            // Blocks the couch footprint on the grid: a 0.62-deep strip along the back, and a
            // 0.62-wide strip down each side over the full zMin..zMax depth.
            ctx.Grid.Mark(Rect.MinMaxRect(xMin, zMax - 0.62f, xMax, zMax), Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(xMin, zMin,	xMin + 0.62f, zMax),     Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(xMax - 0.62f, zMin, xMax, zMax), Cell.Blocked);
            // slabUs is passed to SolidBox as the same slot that other calls fill with 1f or the
            // wall's UV scale.
            const float slabUs = 2f;
            // This is the step at the open side. Its centre y is (floor + floor/2)/2 = -0.375 and
            // its height is -floor/2 = 0.25, so it spans -0.5 to -0.25. In z it runs from zMin to
            // zMin + 0.45.
            var runner	= new Vector3(0f, (floor + floor / 2f) / 2f, zMin + 0.225f);
            ctx.Mesh(ctx.FloorKey).SolidBox(  runner, new Vector3(2.2f, -floor / 2f, 0.45f), 0f, slabUs, true, false);
            // A collider with the same box gets the biome's floor tag, so the step behaves like
            // floor.
            TileFactory.SafeTag(ctx.Collider(runner, new Vector3(2.2f, -floor / 2f, 0.45f), 0f, null).gameObject, ctx.Biome.FloorTag);
            // The coffee table is the only piece here placed with floor as its last argument. The
            // lamp, armchair and plant pass 0.
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.CoffeeTable(ctx), new Vector2(0f, 0.7f), 0f, floor);
            // The pendant over the table is a cord hanging from the ceiling, a lathed fabric shade
            // and a small cylinder. All three are centred on x 0, z 0.7, the table's position.
            ctx.Mesh(GapKey).Tube(new Vector3(0f, ctx.H, 0.7f), new Vector3(0f, ctx.H - ClosetW, 0.7f), 0.008f, 6, true);
            ctx.Mesh("furn_fabric_warm").Lathe(new Vector3(0f, ctx.H - 1.75f, 0.7f), new[] { new Vector2(0.33f, 0f), new Vector2(0.335f, 0.01f), new Vector2(0.32f, 0.34f), new Vector2(0.325f, OutpostWall) }, 28, 0.006f);
            ctx.Mesh(GapKey).Cylinder(new Vector3(0f, ctx.H - 1.42f, 0.7f), 0.05f, 0.03f, 10, true, true, 1f);
            FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx), new Vector2(xMax + BrickUv, zMax + BrickUv), 0f, 0f);
            FurnitureFactory.PlaceFixed(ctx, HomeSeating.Armchair(ctx), new Vector2(xMin - 1.6f, 0.5f), 90f, 0f);
            FurnitureFactory.PlaceFixed(ctx, EntryPieces.PottedPlant(ctx), new Vector2(-ctx.HalfW + BrickUv, ctx.HalfD - BrickUv), 0f, 0f);
            // Lines the south wall from 0.5 to 7.5 with three 1 m square recesses centred at 2, 4
            // and 6, each with its centre 2.2 up.
            WallRecesses(ctx, plan, Side.South, 0.5f, 7.5f, new[] { 2f, 4f, 6f }, 1f, 2.2f, WallBand);
        }

        /// <summary>
        /// Thickens a stretch of one wall by depth and leaves square cutouts in it. x0, x1 and
        /// centres are given in wall-phase coordinates. Fill skips pieces of zero or negative
        /// width, so cutouts that overlap or reach past the run's ends simply leave no pier there.
        /// </summary>
        static void WallRecesses (TileBuildContext ctx, WallPlan plan, Side side, float x0, float x1,
            float[] centres, float size,
            float yc,
            float depth = WallBand)
        {
            // If the side has no wall phase, nothing is built. Otherwise uBase converts wall-phase
            // positions to face-local u, where u = 0 is the face centre.
            if (!ctx.WallPhase.TryGetValue(side, out float uBase)) return;
            var inward	= -TileFactory.Outward(side);
            var right	= TileFactory.Right(side);
            // The thickened layer starts 0.1 inside the face centre, and its front lies a further
            // depth inward.
            var surface	= TileFactory.FaceCenter(ctx.Spec, side) + inward * 0.1f;
            var front	= surface + inward * depth;
            var y1	= ctx.H;
            var wallV	= ctx.WallV;
            var half	= size / 2f;
            // y0 and y2 are the bottom and top of each cutout. With size 1 and yc 2.2 they are 1.7
            // and 2.7. y1 is the ceiling height, the top of the whole run.
            var y0	= yc - half;
            var y2	= yc + half;
            // Example: with a phase of 4, x0 = 0.5 becomes u = -3.5, and centres 2, 4, 6 become
            // -2, 0, 2.
            float Adjust (float x) => x - uBase;
            // Taking the min and max lets callers pass x1 < x0.
            var mn	= Mathf.Min(Adjust(x0), Adjust(x1));
            var mx	= Mathf.Max(Adjust(x0), Adjust(x1));
            var sortedCentres = new List<float > ();
            foreach (var centre in centres) sortedCentres.Add(Adjust(centre));
            // The centres must be sorted, because the pier loop below walks left to right.
            sortedCentres.Sort();
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);

            void Fill (float u0, float u1, float v0, float v1)
            {
                // Empty or inverted rectangles are skipped instead of producing inside-out boxes.
                if (u1 <= u0 || v1 <= v0) return;
                // Abs turns the direction-scaled sizes into positive extents, because right and
                // inward point along negative axes on some sides and the box uses yaw 0.
                wall.SolidBox(surface + inward * (depth / 2f) + right * ((u0 + u1) / 2f) + Vector3.up * ((v0 + v1) / 2f), Abs(right * (u1 - u0)) + Vector3.up * (v1 - v0) + Abs(inward * depth), 0f, wallV, true, false);
            }
            // Builds a vertical face at lateral u that runs from the wall surface to the front.
            // Its UV u follows the depth and its UV v the height, both scaled by wallV.
            void Jamb (float u, float v0, float v1, Vector3 normal)
            {
                Vector3 atWall = surface + right * u, atFront = front + right * u;
                wall.Quad(atWall + Vector3.up * v0, atFront + Vector3.up * v0, atFront + Vector3.up * v1, atWall + Vector3.up * v1, normal,
                    new Vector2(0f, v0 * wallV), new Vector2(depth * wallV, v0 * wallV), new Vector2(depth * wallV, v1 * wallV), new Vector2(0f, v1 * wallV));
            }
            // Builds a horizontal face at height v that spans u0..u1 and runs from the surface to
            // the front. It is used for the cutout floors and heads.
            void Sill (float u0, float u1, float v, Vector3 normal)
            {
                Vector3 lift = Vector3.up * v;
                wall.Quad(surface + right * u0 + lift, surface + right * u1 + lift, front + right * u1 + lift, front + right * u0 + lift, normal,
                    new Vector2(u0 * wallV, 0f), new Vector2(u1 * wallV, 0f), new Vector2(u1 * wallV, depth * wallV), new Vector2(u0 * wallV, depth * wallV));
            }

            // fill the wall out to the recess depth: a strip below and above the row, and the
            // piers between the cutouts
            Fill (mn, mx, 0f, y0); Fill (mn, mx, y2, y1);
            // Example: mn -3.5, centres -2, 0, 2 and half 0.5 give piers [-3.5,-2.5], [-1.5,-0.5]
            // and [0.5,1.5]. The last Fill then adds [2.5,3.5].
            float edge = mn;
            foreach (var centre in sortedCentres) { Fill(edge, centre - half, y0, y2); edge = centre + half; }
            Fill (edge, mx, y0, y2);

            // each cutout's sides, sill and head
            foreach (var centre in sortedCentres)
            {
                // The left jamb faces +right and the right jamb faces -right, both into the
                // opening. The bottom faces up at y0 and the head faces down at y2.
                Jamb(centre - half, y0, y2, right); Jamb(centre + half, y0, y2, -right); Sill(centre - half, centre + half, y0, Vector3.up); Sill(centre - half, centre + half, y2, Vector3.down);
            }

            // end faces of the thickened run, and a skirting strip along its foot
            Jamb (mn, 0f, y1, -right); Jamb (mx, 0f, y1, right);
            // The skirting runs the full length of the run, 0.135 tall from the floor, set 0.01 in
            // front of the thickened face and PanelLift thick.
            float bandU	= (mn + mx) / 2f;
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(front + right * bandU + inward * 0.01f + Vector3.up * 0.0675f, Abs(right * (mx - mn)) + Vector3.up * 0.135f + Abs(inward * PanelLift), 0f, 1f, true, false);

            // keep furniture off the thickened run
            Vector3 zp	= surface + right * mn, zn = front + right * mx + inward * 0.15f;
            // The blocked rectangle runs from the wall surface to 0.15 past the front and is
            // padded 0.1 in x. The min and max are taken because side orientation flips the signs.
            ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(zp.x, zn.x) - 0.1f, Mathf.Min(zp.z, zn.z), Mathf.Max(zp.x, zn.x) + 0.1f, Mathf.Max(zp.z, zn.z)), Cell.Blocked);
            // Looks for the perimeter face whose normal points the same way as inward. If one is
            // found, the full height of the run plus 0.2 at each end is claimed, so wall features
            // stay off it.
            WallFace face	= plan.Faces.Find(f => f.Perimeter && Vector3.Dot(f.N, inward) > 0.9f);
            if (face != null) { float t1 = face.Lateral(surface + right * mn); float t2 = face.Lateral(surface + right * mx); plan.ClaimWall(face, Mathf.Min(t1, t2) - 0.2f, Mathf.Max(t1, t2) + 0.2f, 0f, y1); }
        }
        /// <summary>
        /// Returns the component-wise absolute value, used to turn direction-scaled sizes into
        /// positive box extents.
        /// </summary>
        static Vector3 Abs (Vector3 v)		=> new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        // chair rail at 0.8m, broken around openings that cross it
        static void WoodRail (TileBuildContext ctx, WallPlan plan, bool rail)
        {
            // The caller rolls whether the tile gets a rail at all.
            if (!rail) return;
            MeshBuilder mb = ctx.Mesh(WoodKey);
            foreach (var f in plan.Faces)
            {
                // Faces shorter than Tread are skipped, and each remaining face gets a rail with a
                // 50% chance.
                if (f.Len < Tread || !ctx.Chance(0.5f)) continue;
                var gaps = new List<(float, float)> ();
                // The rail spans heights 0.8 to 0.845. Any opening reaching into that band cuts a
                // gap of the opening's width plus 0.06 on each side.
                foreach (var o in f.Openings) if (o.Bottom <= 0.845f && o.Top >= 0.8f) { var lo = f.Lateral(o.Center); gaps.Add((lo - o.Width / 2f - 0.06f, lo + o.Width / 2f + 0.06f)); }
                // Gaps are sorted by their start, so the runs below can be laid left to right.
                gaps.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                float s = PanelLift;
                // s is the start of the next run. Each run ends where a gap begins, capped at
                // PanelLift short of the face end. s only moves forward, so overlapping gaps never
                // pull it back.
                foreach (var gap in gaps) { var lo = gap.Item1; var hi = gap.Item2; RailRun(mb, f, s, Mathf.Min(lo, f.Len - PanelLift), 0.8f, 0.045f, 0.022f); s = Mathf.Max(s, hi); }
                RailRun(mb, f, s, f.Len - PanelLift, 0.8f, 0.045f, 0.022f);
                // The band is claimed over the whole face, gaps included.
                plan.ClaimWall(f, 0f, f.Len, 0.77f, 0.875f);
            }
        }
        static void RailRun (MeshBuilder mb, WallFace f, float s0, float s1, float y, float h, float proud)
        {
            // Runs shorter than 0.1 are dropped. This also drops runs whose gap starts before s,
            // which gives a negative length.
            if (s1 - s0 < 0.1f) return;
            // The box is centred at the run's middle, half its proud depth out from the face, and
            // turned to the face direction.
            mb.SolidBox(f.Point((s0 + s1) / 2f, proud / 2f, y + h / 2f), new Vector3 (s1 - s0, h, proud), WallPlan.Yaw (f.A), 1f, true, true);
        }

        // wall outlet: a duplex plate with two slot pairs and a ground hole each
        static bool WallOutlets (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // sc scales every dimension of the plate. pitch is the height of the plate centre, and
            // plateT and plateH are its width and height.
            float sc	= 1.35f;
            float pitch	= BeamT					* sc, plateT = 0.12f		* sc, plateH = 0.19f		* sc;
            // Up to 30 attempts are made. If PickFace returns null, the method stops at once with
            // false.
            for (int a = 0; a < 30; a++)
            {
                var f	= PickFace (ctx, plan, 1f				, false);
                if (f == null) return false;
                // The search asks for plateT + 0.1 along the face, between 0.05 below and 0.05
                // above the plate. Example: plateT = 0.162 needs 0.262, and the plate centre ends
                // up at pitchU + 0.131, leaving 0.05 clear on each side.
                if (FindSpan(ctx, plan, f, plateT + 0.1f				, pitch - plateH / 2f - 0.05f				, pitch + plateH / 2f + 0.05f				, 0.2f, out float pitchU))
                {
                    // The claim uses the same rectangle FindSpan tested, so later features cannot
                    // overlap the plate.
                    plan.ClaimWall(f, pitchU, pitchU + plateT + 0.1f, pitch - plateH / 2f - 0.05f, pitch + plateH / 2f + 0.05f);
                    OutletAt(ctx, f, pitchU + 0.05f + plateT / 2f);
                    return true;
                }
            }
            return false;
        }

        // one duplex plate centred at lateral on face f, at the outlet height; M gives the mesh
        // for a key, so a plate can also go into a group of its own
        static void OutletAt (TileBuildContext ctx, WallFace f, float lateral) => OutletAt(k => ctx.Mesh(k), f, lateral);
        /// <summary>
        /// These values must match WallOutlets, so the plate fills the span that was claimed. The
        /// plate sits 0.006 out, half its 0.012 thickness, so its back touches the face.
        /// </summary>
        static void OutletAt (System.Func<string, MeshBuilder> M, WallFace f, float lateral)
        {
            float sc	= 1.35f;
            float pitch	= BeamT * sc, plateT = 0.12f * sc, plateH = 0.19f * sc;
            var yaw	= WallPlan.Yaw(f.A);
            M(PlateKey).SolidBox(f.Point(lateral, 0.006f, pitch), new Vector3(plateT, plateH, 0.012f), yaw, 1f, true, false);
            MeshBuilder hole = M(VoidKey);
            // There are two outlet faces, 0.045 * sc above and below the plate centre.
            foreach (float hzn in new[] { -0.045f * sc, 0.045f * sc })
            {
                // Each outlet face is 0.006 thick at 0.014 out, spanning 0.011 to 0.017. The holes
                // below sit at 0.0175, so they stand just proud of it.
                M(PlateKey).SolidBox(f.Point(lateral, 0.014f, pitch + hzn), new Vector3(0.05f *		sc, 0.045f * sc, 0.006f), yaw, 1f, true, false);
                // Two vertical slots, 0.012 * sc either side of centre and raised 0.004 * sc, go
                // into the dark VoidKey mesh.
                foreach (float side in new[] { -0.012f * sc, 0.012f * sc }) hole.SolidBox(f.Point(lateral + side, 0.0175f, pitch + hzn + 0.004f * sc), new Vector3(0.004f * sc, 0.014f * sc, 0.002f), yaw, 1f, true, false);
                // The ground hole sits 0.013 * sc below the centre of the outlet face.
                hole.SolidBox(f.Point(lateral, 0.0175f, pitch + hzn - 0.013f * sc), new Vector3(0.006f * sc, 0.006f * sc, 0.002f), yaw, 1f, true, false);
            }
        }

        // an outlet low on one side of about half the partition walls. A partition stays
        // inactive until PartitionSwitch turns it on, so its outlet goes into the partition's
        // own group and comes and goes with the wall.
        static void PartitionOutlets (TileBuildContext ctx)
        {
            for (int i = 0; i < ctx.Partitions.Count; i++)
            {
                InteriorWall w = ctx.Partitions[i];
                // Each partition's group is found by its index in ctx.Partitions, so the order of
                // Partitions must match the names the groups were created with.
                Transform group = ctx.Root.transform.Find(TileFactory.PartitionSpotName + i);
                // Thanks to short-circuiting, Chance is drawn only for partitions that have a
                // group and are at least 1 long. Reordering these tests would shift later random
                // draws.
                if (group == null || w.Length < 1f || !ctx.Chance(0.5f)) continue;
                Vector3 a = new Vector3(w.A.x, 0f, w.A.y), b = new Vector3(w.B.x, 0f, w.B.y);
                // A face on the picked side, its normal out of that side and its run along the wall.
                Vector3 n = Vector3.Cross(Vector3.up, b - a).normalized * (ctx.Chance(0.5f) ? 1f : -1f), along = Vector3.Cross(Vector3.up, n);
                // The face is built by hand. Its origin is the wall midpoint pushed out half the
                // thickness along n, then moved back half the length along `along`, so lateral 0
                // is the wall's start on that side.
                WallFace f = new WallFace { O = (a + b) / 2f + n * (w.Thickness / 2f) - along * (w.Length / 2f), A = along, N = n, Len = w.Length };
                var parts = new Dictionary<string, MeshBuilder>();
                // MeshBuilders are created on first use of each key. The lateral range 0.4..Length
                // - 0.4 keeps the plate off the ends, and the length check above keeps this range
                // non-empty.
                OutletAt(k => parts.TryGetValue(k, out MeshBuilder mb) ? mb : parts[k] = new MeshBuilder(), f, ctx.Range(0.4f, w.Length - 0.4f));
                // The meshes go under the partition's group, so the outlet shows and hides with
                // that wall.
                foreach (var part in parts) TileFactory.SpotMesh(ctx, group.gameObject, part.Key, part.Value);
            }
        }

        // light switch: a small plate with a dark slot and the toggle
        static bool SwitchPlate (TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            float sc	= 1.35f;
            // The switch plate uses the same scale as the outlet. Its centre is at 1.25 * sc =
            // 1.6875 high, and it is narrower at 0.075 * sc wide.
            float pitch	= 1.25f					* sc, plateT = 0.075f		* sc, plateH = 0.12f		* sc;
            for (int a = 0; a < 30; a++)
            {
                var f	= PickFace (ctx, plan, 1f				, false);
                if (f == null) return false;
                // This is the same search, claim and centring as WallOutlets: the plate is centred
                // 0.05 plus half its width past pitchU.
                if (FindSpan(ctx, plan, f, plateT + 0.1f				, pitch - plateH / 2f - 0.05f				, pitch + plateH / 2f + 0.05f				, 0.2f, out float pitchU))
                {
                    plan.ClaimWall(f, pitchU, pitchU + plateT + 0.1f, pitch - plateH / 2f - 0.05f, pitch + plateH / 2f + 0.05f);
                    var lateral	= pitchU + 0.05f + plateT / 2f;
                    var yaw	= WallPlan.Yaw(f.A);
                    ctx.Mesh(PlateKey).SolidBox(f.Point(lateral, 0.006f, pitch), new Vector3(plateT, plateH, 0.012f), yaw, 1f, true, false);
                    // The dark slot sits at 0.0125 out, just in front of the plate's front at
                    // 0.012.
                    ctx.Mesh(VoidKey).SolidBox(f.Point(lateral, 0.0125f, pitch), new Vector3(0.012f * sc, 0.028f * sc, 0.002f), yaw, 1f, true, false);
                    // The toggle is raised 0.006 * sc above the slot centre.
                    ctx.Mesh(PlateKey).SolidBox(f.Point(lateral, PanelLift, pitch + 0.006f * sc), new Vector3(0.01f * sc, PanelLift * sc, 0.016f), yaw, 1f, true, false);
                    return true;
                }
            }
            return false;
        }

        #region Decor

        static bool Poster(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: framed poster
            for (int i = 0; i < 20; i++)
            {
                WallFace f = PickFace(ctx, plan, 1.4100001f, false);
                if (f == null) { return false; }
                // hh is the bottom edge of the poster. The poster is 0.81 wide and 1.22 tall, and
                // the span and claim add 0.05 above and below it.
                float hh = ctx.Range(1f, SwitchScale);
                if (FindSpan(ctx, plan, f, 0.81f, hh - 0.05f, hh + 1.22f + 0.05f, WallBand, out float sp))
                {
                    plan.ClaimWall(f, sp, sp + 0.81f, hh - 0.05f, hh + 1.22f + 0.05f);
                    // The paper quad sits 0.01 off the wall, and a trim outline is drawn around
                    // the same rectangle.
                    FaceQuad(ctx.Mesh(Key(PosterKey, PaperKey)), f, sp, sp + 0.81f, hh, hh + 1.22f, 0.01f, true);
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, sp, sp + 0.81f, hh, hh + 1.22f, 0.025f, 0.012f);
                    return true;
                }
            }
            return false;
        }

        static bool DoorPlate(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The result is whatever ClosetDoor reports.
            return ClosetDoor(ctx, plan, true, 2);
        }

        #endregion

        #region Damage

        static bool FloorDrain(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: floor drain: void + grille bars
            float ax = ctx.HalfW - 0.8f, az = ctx.HalfD - 0.8f;
            if (ax <= WallBand || az <= WallBand) { return false; }
            for (int i = 0; i < 20; i++)
            {
                float rx = ctx.Range(-ax, ax), rz = ctx.Range(-az, az);
                // The drain rectangle is 0.5 square, with its corner offset by WallBand from the
                // random point.
                Rect r = new Rect(rx - WallBand, rz - WallBand, 0.5f, 0.5f);
                // Up to 20 points are tried. Only a rectangle that is free on the grid is used.
                if (!ctx.Grid.IsFree(r)) { continue; }
                ctx.Mesh(VoidKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, VoidLift, true, Tread);
                // Three grille bars are drawn at rz and CurbH either side of it. Each is 0.03
                // wide, stops 0.03 short of the drain's x edges and sits 0.006 above the floor.
                for (int j = -1; j <= 1; j++)
                {
                    float gz = rz + j * CurbH;
                    ctx.Mesh(MetalKey).FlatRect(r.xMin + 0.03f, gz - 0.015f, r.xMax - 0.03f,
                        gz + 0.015f, 0.006f, true, Tread);
                }
                return true;
            }
            return false;
        }

        static bool CeilingStain(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: ceiling stain blob
            float r = ctx.Range(0.5f, 1.2f);
            if (!RandomRect(ctx, 2f * r, 2f * r, Tread, out Rect cr)) { return false; }
            // The blob is centred in that square and faces down, placed DecalLift below the
            // ceiling.
            Blob(ctx, ctx.Mesh(Key(StainKey, VoidKey)), cr.center, r, ctx.H - DecalLift, 14, Vector3.down);
            return true;
        }

        static bool WallStain(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: wall stain band
            for (int i = 0; i < 20; i++)
            {
                WallFace f = PickFace(ctx, plan, 1.2f, false);
                if (f == null) { return false; }
                // The band is 1 to 2 wide and covers heights 0.135 to 0.9. 0.135 is also the
                // height of the skirting strip in WallRecesses.
                float w = ctx.Range(1f, 2f);
                if (FindSpan(ctx, plan, f, w, 0.135f, 0.9f, 0.12f, out float s))
                {
                    plan.ClaimWall(f, s, s + w, 0.135f, 0.9f);
                    StainBand(ctx.Mesh(Key(StainKey, VoidKey)), f, s, s + w,
                        ctx.Range(Tread, 0.9f), ctx.Range(0f, 6f));
                    return true;
                }
            }
            return false;
        }

        static bool DeadPanelOverlay(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: dead panel on a free ceiling grid cell
            List<Vector2> cells = PanelCells(ctx);
            for (int i = 0; i < 10 && cells.Count > 0; i++)
            {
                Vector2 c = cells[ctx.RangeInt(0, cells.Count)];
                if (ctx.NoPanelZones.Exists(z => z.Contains(c))) { continue; }
                // The dead panel is centred on the cell, 2 * TbSlab by 2 * GreatRoomFurred, and
                // set PanelLift below the ceiling.
                ctx.Mesh(ctx.Biome.DeadPanelKey).FlatRectUnit(c.x - TbSlab, c.y - GreatRoomFurred,
                    c.x + TbSlab, c.y + GreatRoomFurred, ctx.H - PanelLift, false);
                return true;
            }
            return false;
        }

        static bool HangingTile(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: sagging section of the ceiling tile (tall rooms only)
            if (ctx.H < FireRoomOpeningTop) { return false; }
            // The sag needs a free 1.296 square. Its centre becomes the hinge line.
            if (!RandomRect(ctx, 1.296f, 1.296f, 0.5f, out Rect r)) { return false; }
            Vector2 c = r.center;
            Vector3 dir;
            // Picks one of four compass directions for the panel to drop toward.
            switch (ctx.RangeInt(0, 4))
            {
                case 0: dir = Vector3.right; break;
                case 1: dir = Vector3.left; break;
                case 2: dir = Vector3.forward; break;
                default: dir = Vector3.back; break;
            }
            // The hinge edge runs 0.405 either side of the centre, 0.03 below the ceiling. The far
            // edge lies 0.81 along dir and 0.16 lower, so the panel tilts down away from the
            // hinge.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 o = new Vector3(c.x, ctx.H - 0.03f, c.y);
            Vector3 p = o + dir * 0.81f;
            Vector3 left = o - side * 0.405f, right = o + side * 0.405f;
            Vector3 dl = p + side * 0.405f + Vector3.down * 0.16f;
            Vector3 dr = p - side * 0.405f + Vector3.down * 0.16f;
            Vector3 n = Vector3.Cross(right - left, dr - left).normalized;
            // The normal is flipped when needed so it points down into the room.
            if (n.y > 0f) { n = -n; }
            ctx.Mesh(ctx.CeilingKey).Quad(left, right, dl, dr, n, Uv(left), Uv(right), Uv(dl), Uv(dr));
            // Adding the rectangle to NoPanelZones keeps dead panels and fallen tiles out of this
            // area.
            ctx.NoPanelZones.Add(r);
            return true;
        }

        static bool WallpaperPeel(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: wallpaper peel-back strip
            if (ctx.H < 3f) { return false; }
            float peelTop = ctx.H - TbSlab;
            for (int i = 0; i < 20; i++)
            {
                WallFace f = PickFace(ctx, plan, 1f, false);
                if (f == null) { return false; }
                // The span is TbSlab wide, claimed from GreatRoomFurred up to TbSlab below the
                // ceiling.
                if (FindSpan(ctx, plan, f, TbSlab, GreatRoomFurred, peelTop, CurbH, out float s))
                {
                    plan.ClaimWall(f, s, s + TbSlab, GreatRoomFurred, peelTop);
                    // bottom is 1.6 to 2.4. The quad has its edge at that height nearly flat on
                    // the wall (0.004 out), and its other edge at height GreatRoomFurred standing
                    // ThermoD out from the wall.
                    float bottom = ctx.Range(1.6f, 2.4f);
                    ctx.Mesh(ctx.WallKey).Quad(f.Point(s, 0.004f, bottom), f.Point(s, ThermoD, GreatRoomFurred),
                        f.Point(s + TbSlab, ThermoD, GreatRoomFurred), f.Point(s + TbSlab, 0.004f, bottom),
                        f.N, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                    // A thin trim strip, 0.016 wide, runs the full wall height at the span's
                    // start.
                    FaceQuad(ctx.Mesh(ctx.Biome.TrimKey), f, s - 0.008f, s + 0.008f, 0f, ctx.H, 0.006f, false);
                    return true;
                }
            }
            return false;
        }

        static bool ExposedStuds(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // FeatureFactory: exposed wall framing studs in a wall opening
            for (int i = 0; i < 20; i++)
            {
                WallFace f = PickFace(ctx, plan, 1.5f, false);
                if (f == null) { return false; }
                // w and h are the width and height of the opening. sill is at least 0.5 and at
                // most Tread short of leaving room for h below the ceiling.
                float w = ctx.Range(1f, 1.4f), h = ctx.Range(1.4f, HallHW);
                float sill = ctx.Range(0.5f, Mathf.Max(0.5f, ctx.H - h - Tread));
                // Openings whose top would come within TbSlab of the ceiling are rejected, and
                // another attempt is made.
                if (sill + h > ctx.H - TbSlab) { continue; }
                if (FindSpan(ctx, plan, f, w, sill - 0.05f, sill + h + 0.05f, 0.2f, out float s))
                {
                    plan.ClaimWall(f, s, s + w, sill - 0.05f, sill + h + 0.05f);
                    // The dark quad covers the opening, and the studs stand 0.025 out in front of
                    // it.
                    FaceQuad(ctx.Mesh(VoidKey), f, s, s + w, sill, sill + h, 0.004f, false);
                    MeshBuilder mb = ctx.Mesh(Key(WoodKey, MetalKey));
                    float yaw = WallPlan.Yaw(f.A);
                    // The minimum of two studs keeps the divisor studs - 1 above zero.
                    int studs = Mathf.Max(2, Mathf.FloorToInt(w / Tread) + 1);
                    for (int k = 0; k < studs; k++)
                    {
                        // Studs are spread evenly from 0.08 inside each end. Example: w = 1.2 with
                        // three studs gives spacing 0.52, so u = s + 0.08, s + 0.6 and s + 1.12.
                        float u = s + 0.08f + k * (w - 0.16f) / (studs - 1);
                        mb.SolidBox(f.Point(u, 0.025f, sill + h * 0.5f), new Vector3(0.05f, h, 0.05f),
                            yaw, 1f, true, false);
                    }
                    // The bottom and top plates span the full width, 0.06 tall, lying just inside
                    // the sill and the top.
                    mb.SolidBox(f.Point(s + w * 0.5f, 0.025f, sill + 0.03f), new Vector3(w, 0.06f, 0.05f),
                        yaw, 1f, true, false);
                    mb.SolidBox(f.Point(s + w * 0.5f, 0.025f, sill + h - 0.03f), new Vector3(w, 0.06f, 0.05f),
                        yaw, 1f, true, false);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region House building blocks

        /// <summary>Curtain panels, rod, finials and valance on a wall face (clothKey overrides the cloth material, null = pr_curtain).</summary>
        internal static void Drapes(TileBuildContext ctx, WallFace f, float sc, float ww, float wh, float wy, float out0 = 0f,
            bool sides = true, string clothKey = null)
        {
            // P measures lateral offsets from sc, so sc is the window's centre along the face. wy
            // is the window's centre height.
            Vector3 P(float ds, float cu, float cw) { return f.Point(sc + ds, cu, cw); }
            // yaw is the face normal's heading, used for the tie-back boxes.
            float yaw = Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg;
            float half = ww / 2f;
            // spArc scales every fold and tie-back width with the window width.
            float spArc = ww / SwitchScale;
            MeshBuilder cMb = ctx.Mesh(clothKey ?? "pr_curtain");
            MeshBuilder vMb = ctx.Mesh(clothKey ?? "pr_curtain_tie");
            MeshBuilder iron = ctx.Mesh("pr_iron");
            // The rod sits 0.22 above the window top, and the panels hang to 0.12 below its
            // bottom. curtainTop is the tie-back height.
            float capTop = wy + wh / 2f + 0.22f;
            float capY = wy - wh / 2f - 0.12f;
            float curtainTop = wy - WallBand;
            // The rod reaches WallBand past each side of the window. The finials sit at half +
            // 0.27.
            iron.Tube(P(-(half + WallBand), CurbT + out0, capTop), P(half + WallBand, CurbT + out0, capTop),
                0.014f, 8, true);
            foreach (float sgn in new[] { -1f, 1f })
            {
                iron.Cylinder(P(sgn * (half + 0.27f), CurbT + out0, capTop), 0.025f, 0.03f, 10,
                    true, true, 1f);
            }
            // When sides is false the array is empty, so no panels are built, but the valance
            // block below is still added.
            foreach (float sgn in sides ? new[] { -1f, 1f } : new float[0])
            {
                float col = sgn * (half + 0.21f);
                const int cols = 15, rows = 17;
                Vector3[,] v = new Vector3[cols, rows];
                for (int i = 0; i <= rows - 1; i++)
                {
                    float t = (float)i / (rows - 1);
                    // Rows run from just below the rod down to capY.
                    float cy = Mathf.Lerp(capTop - PanelLift, capY, t);
                    // edgeness is 1 at the tie-back height and falls to 0 at the top and bottom
                    // ends. This way the folds gather narrow at the tie-back and flare above and
                    // below it.
                    float edgeness = (cy > curtainTop)
                        ? Mathf.InverseLerp(capTop, curtainTop, cy)
                        : Mathf.InverseLerp(capY, curtainTop, cy);
                    float foldW = (cy > curtainTop)
                        ? Mathf.Lerp(BeamT * spArc, 0.13f * spArc, Mathf.SmoothStep(0f, 1f, edgeness))
                        : Mathf.Lerp(TbSlab * spArc, 0.13f * spArc, Mathf.SmoothStep(0f, 1f, edgeness));
                    // The wave depth shrinks from ThermoD at the ends toward 0.05 at the tie-back.
                    float amp = Mathf.Lerp(ThermoD, 0.05f, edgeness);
                    for (int j = 0; j <= cols - 1; j++)
                    {
                        float uu = (float)j / (cols - 1);
                        // col lies 0.21 outside the window edge. xc moves from there toward the
                        // window centre across the panel's width.
                        float xc = col - sgn * uu * foldW;
                        // sin(uu·5π) gives two and a half waves across the panel. The second
                        // factor varies the depth per row and mirrors between the two panels
                        // through sgn.
                        float zc = 0.11f + out0 + amp * Mathf.Sin(uu * Mathf.PI * 5f) *
                            (0.6f + 0.4f * Mathf.Sin(t * 3.1f + sgn));
                        v[j, i] = P(xc, zc, cy);
                    }
                }
                for (int i = 0; i < rows - 1; i++)
                {
                    for (int j = 0; j < cols - 1; j++)
                    {
                        Vector3 a = v[j, i], b = v[j + 1, i], cc = v[j + 1, i + 1], d = v[j, i + 1];
                        Vector3 n = Vector3.Cross(cc - a, b - d).normalized;
                        // Each normal is turned to point out of the wall, along f.N.
                        if (Vector3.Dot(n, f.N) < 0f) { n = -n; }
                        Vector2 u0 = new Vector2((float)j / (cols - 1), (float)i / (rows - 1));
                        Vector2 u1 = new Vector2((float)(j + 1) / (cols - 1), (float)i / (rows - 1));
                        Vector2 u2 = new Vector2((float)(j + 1) / (cols - 1), (float)(i + 1) / (rows - 1));
                        Vector2 u3 = new Vector2((float)j / (cols - 1), (float)(i + 1) / (rows - 1));
                        cMb.Quad(a, b, cc, d, n, u0, u1, u2, u3);
                        // Each cell is added a second time with the opposite normal, so both sides
                        // of the cloth are drawn.
                        cMb.Quad(a, b, cc, d, -n, u0, u1, u2, u3);
                    }
                }
                // The tie-back box sits at curtainTop near the panel's outer edge, 0.12 off the
                // wall.
                Vector3 rod = P(col + sgn * -0.065f * spArc, 0.12f + out0, curtainTop);
                vMb.SolidBox(rod, new Vector3(0.17f * spArc, 0.05f, 0.13f), yaw, 1f, true, true);
            }
            {
                // The valance spans the finial-to-finial width. Its top is 0.06 above the rod and
                // its bottom 0.2 below, with up to 0.07 of extra drop in three scallops.
                const int cols = 36;
                Vector3[] vb = new Vector3[cols + 1], lo = new Vector3[cols + 1];
                for (int j = 0; j <= cols; j++)
                {
                    float uu = (float)j / cols;
                    float xx = Mathf.Lerp(-(half + 0.27f), half + 0.27f, uu);
                    // sin(18πu) ripples the valance 0.018 in and out, nine full waves across its
                    // width.
                    float zz = 0.17f + out0 + 0.018f * Mathf.Sin(uu * Mathf.PI * 18f);
                    vb[j] = P(xx, zz, capTop + 0.06f);
                    lo[j] = P(xx, zz, capTop - 0.2f - 0.07f * Mathf.Abs(Mathf.Sin(uu * Mathf.PI * 3f)));
                }
                for (int j = 0; j < cols; j++)
                {
                    // The normal is turned to face out of the wall, and each strip is added twice
                    // with opposite normals, as for the panels.
                    Vector3 n = Vector3.Cross(vb[j + 1] - lo[j], vb[j] - lo[j + 1]).normalized;
                    if (Vector3.Dot(n, f.N) < 0f) { n = -n; }
                    Vector2 u0 = new Vector2((float)j / cols, 1), u1 = new Vector2((float)(j + 1) / cols, 1);
                    Vector2 u2 = new Vector2((float)(j + 1) / cols, 0), u3 = new Vector2((float)j / cols, 0);
                    cMb.Quad(vb[j], vb[j + 1], lo[j + 1], lo[j], n, u0, u1, u2, u3);
                    cMb.Quad(vb[j], vb[j + 1], lo[j + 1], lo[j], -n, u0, u1, u2, u3);
                }
            }
        }

        #endregion

        #region Fallen ceiling

        static void FallenCeilingTiles(TileBuildContext ctx, WallPlan plan, bool onWalkways = false)
        {
            // FeatureFactory: fallen ceiling tiles with open plenum, hanging wires and T-bar grid
            float tile = ctx.Biome.CeilingTile;
            float ch = ctx.H;
            // No tile size, or an authored or stairs tile, means no fallen tiles.
            if (tile <= 0f || ctx.Spec.Tags.Contains("authored") || ctx.Spec.Tags.Contains("stairs")) { return; }
            // The span shapes are: one tile, two along x, two along z, three along x, and an L of
            // three.
            Vector2Int[][] spans = new[]
            {
                new[] { new Vector2Int(0, 0) },
                new[] { new Vector2Int(0, 0), new Vector2Int(1, 0) },
                new[] { new Vector2Int(0, 0), new Vector2Int(0, 1) },
                new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(2, 0) },
                new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(1, 1) }
            };
            Vector2Int[] span = spans[ctx.RangeInt(0, spans.Length)];
            int gi0 = Mathf.CeilToInt((-ctx.HalfW + GreatRoomFurred) / tile);
            // The -3 keeps the farthest tile of any span inside the margin. A tile at index bi + 2
            // ends at (bi + 3) * tile, which is no more than the floored bound.
            int gi1 = Mathf.FloorToInt((ctx.HalfW - GreatRoomFurred) / tile) - 3;
            int gj0 = Mathf.CeilToInt((-ctx.HalfD + GreatRoomFurred) / tile);
            int gj1 = Mathf.FloorToInt((ctx.HalfD - GreatRoomFurred) / tile) - 3;
            // If the room is too small for any index range, nothing is done.
            if (gi1 < gi0 || gj1 < gj0) { return; }
            for (int att = 0; att < 20; att++)
            {
                int bi = ctx.RangeInt(gi0, gi1 + 1), bj = ctx.RangeInt(gj0, gj1 + 1);
                List<Rect> parts = new List<Rect>();
                foreach (Vector2Int s in span) { parts.Add(new Rect((bi + s.x) * tile, (bj + s.y) * tile, tile, tile)); }
                // all is the bounding rectangle of the span's tiles.
                Rect all = parts[0];
                foreach (Rect p in parts)
                {
                    all = Rect.MinMaxRect(Mathf.Min(all.xMin, p.xMin), Mathf.Min(all.yMin, p.yMin),
                        Mathf.Max(all.xMax, p.xMax), Mathf.Max(all.yMax, p.yMax));
                }
                if (ctx.NoPanelZones.Exists(z => z.Overlaps(all))) { continue; }
                Rect well = Grow(all, SkylightWell);
                // The well around the opening must be walkable or free on the grid, depending on
                // onWalkways.
                if (onWalkways ? !ctx.Grid.IsWalkable(well) : !ctx.Grid.IsFree(well)) { continue; }
                Dictionary<string, MeshBuilder> parts2 = new Dictionary<string, MeshBuilder>();
                bool wired = false;
                if (ctx.Biome.Id == "OFF")
                {
                    // Wires are only drawn in the OFF biome. The decision is a Chance taken inside
                    // ctx.OwnStream, keyed by 238053 + att.
                    ctx.OwnStream(238053 + att, delegate { wired = ctx.Chance(GreatRoomFurred); });
                }
                // MeshBuilders are created on first use of each key, so only the materials
                // actually used get child objects.
                MeshBuilder Make(string k) { MeshBuilder m; return parts2.TryGetValue(k, out m) ? m : (parts2[k] = new MeshBuilder()); }
                foreach (Rect p in parts)
                {
                    // A downward-facing quad 0.004 below the ceiling line covers the hole left by
                    // each tile.
                    Make("off_plenum").Quad(new Vector3(p.xMin, ch - 0.004f, p.yMin), new Vector3(p.xMin, ch - 0.004f, p.yMax), new Vector3(p.xMax, ch - 0.004f, p.yMax), new Vector3(p.xMax, ch - 0.004f, p.yMin), Vector3.down, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                    // There are 1 to 3 wires per tile, since RangeInt's upper bound is exclusive,
                    // as the span index above relies on.
                    int nWires = ctx.RangeInt(1, 4);
                    for (int k = nWires; k > 0; k--)
                    {
                        Vector3 at = new Vector3(ctx.Range(p.xMin + 0.1f, p.xMax - 0.1f), ch + 0.1f, ctx.Range(p.yMin + 0.1f, p.yMax - 0.1f));
                        // Each wire's length falls in its own band. Example: with nWires 3, wire k
                        // = 3 lerps between 0.25 and HallHW by a factor between 0.7 and 0.97.
                        float seg = Mathf.Lerp(0.25f, HallHW, (k - 1 + ctx.Range(0.1f, 0.9f)) / nWires);
                        Vector3 dir = new Vector3(ctx.Range(-1f, 1f), 0f, ctx.Range(-1f, 1f)).normalized * ctx.Range(0.06f, 0.25f);
                        List<Vector3> path = new List<Vector3>();
                        for (int i = 0; i <= 6; i++)
                        {
                            float t = (float)i / 6;
                            // The path has seven points. It starts CurbH below its anchor, drops
                            // by seg linearly and drifts sideways by dir·t². Every point after the
                            // first gets a small horizontal jitter.
                            path.Add(at + Vector3.down * (CurbH + seg * t) + dir * (t * t) +
                                new Vector3(ctx.Range(-PanelLift, PanelLift), 0f, ctx.Range(-PanelLift, PanelLift)) * (i > 0 ? 1f : 0f));
                        }
                        bool black = ctx.Chance(GreatRoomFurred);
                        float thk = ctx.Range(0.006f, 0.01f);
                        // The path, colour and thickness are drawn even when wired is false, so
                        // the number of draws from ctx stays the same either way.
                        if (wired)
                        {
                            MeshBuilder wmb = Make(black ? GapKey : MetalKey);
                            Vector3 prev = path[0];
                            for (int i = 1; i < path.Count; i++)
                            {
                                wmb.Tube(prev, path[i], thk,
                                    5, true);
                                prev = path[i];
                            }
                        }
                    }
                    // The fallen tile lies on the floor near the opening's centre. Each tile in
                    // the span passes its index as the layer, so the tiles stack instead of
                    // overlapping.
                    Vector3 at2 = new Vector3(p.center.x + ctx.Range(-0.6f, GreatRoomFurred), 0f, p.center.y + ctx.Range(-0.6f, GreatRoomFurred));
                    FallenTile(Make(ctx.CeilingKey), at2, tile - 0.01f, ctx.Range(0f, 360f),
                        ctx.Chance(WallBand) ? ctx.Range(4f, 12f) : 0f, parts.IndexOf(p), ctx.Chance(0.5f));
                }
                // The set removes edges shared between tiles of a span. Example: two tiles along x
                // share the edge (1,0)-(1,1), and it is drawn once.
                HashSet<(int, int, int, int)> segs = new HashSet<(int, int, int, int)>();
                foreach (Rect p in parts)
                {
                    // T-bar grid edges around each opening
                    int i0 = Mathf.RoundToInt(p.xMin / tile), i1 = i0 + 1, j0 = Mathf.RoundToInt(p.yMin / tile), j1 = j0 + 1;
                    foreach ((int, int, int, int) s in new[] { (i0, j0, i1, j0), (i0, j1, i1, j1), (i0, j0, i0, j1), (i1, j0, i1, j1) })
                    {
                        segs.Add(s);
                    }
                }
                foreach ((int, int, int, int) seg in segs)
                {
                    float ux = (seg.Item1 + seg.Item3) * tile / 2f, uz = (seg.Item2 + seg.Item4) * tile / 2f;
                    // hx is true for an edge that runs along x (equal j). It picks which axis gets
                    // the tile length.
                    bool hx = seg.Item2 == seg.Item4;
                    Vector3 at = new Vector3(ux, ch + 0.007f, uz);
                    // Each edge gets a flange just above the ceiling plus a thin web 0.04 higher.
                    // L0 and L0D use TBarKey, other biomes the ceiling material.
                    Make(NoTrim(ctx) ? TBarKey : ctx.CeilingKey).SolidBox(at, hx ? new Vector3(tile + 0.024f, 0.03f, 0.024f) : new Vector3(0.024f, 0.03f, tile + 0.024f), 0f, 4f, true, true);
                    Make(NoTrim(ctx) ? TBarKey : ctx.CeilingKey).SolidBox(at + Vector3.up * 0.04f, hx ? new Vector3(tile, 0.05f, 0.008f) : new Vector3(0.008f, 0.05f, tile), 0f, 1f, true, false);
                }
                // The padded bounds go into NoPanelZones, so dead panels and later spans avoid
                // this hole.
                ctx.NoPanelZones.Add(Grow(all, 0.05f));

                // Assemble the meshes and block the area on the path grid.
                GameObject g = ctx.Child(FallenTilesName, Vector3.zero);
                foreach (KeyValuePair<string, MeshBuilder> kv in parts2)
                {
                    GameObject go = ctx.Child("Mesh_" + kv.Key, Vector3.zero, g);
                    go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_FallenTiles_" + kv.Key));
                    go.AddComponent<MeshRenderer>();
                }
                // The well is blocked on the grid, and only the first successful attempt builds
                // anything.
                ctx.Grid.Mark(well, Cell.Blocked);
                return;
            }
        }

        static void FallenTile(MeshBuilder mb, Vector3 at, float side, float yaw, float lean, int layer, bool flip)
        {
            // fallen ceiling tile: panel texture on top (UV per flip), edge color on the bottom and sides
            Matrix4x4 m = Matrix4x4.TRS(at + Vector3.up * (0.002f + layer * 0.020000001f + Mathf.Sin(lean * Mathf.Deg2Rad) * side * 0.5f),
                Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(lean, 0f, 0f), Vector3.one);
            Vector3 P(float x, float y, float z) { return m.MultiplyPoint3x4(new Vector3(x, y, z)); }
            Vector3 N(Vector3 v) { return m.MultiplyVector(v).normalized; }
            float h = side / 2f;
            Vector2 u00 = new Vector2(0f, 0f), u11 = new Vector2(0.5f, 0.5f), uEdge = new Vector2(0.25f, 0.25f);
            // The top face samples one quarter of the texture, and flip mirrors it in u.
            mb.Quad(P(-h, 0.016f, -h), P(-h, 0.016f, h), P(h, 0.016f, h), P(h, 0.016f, -h), N(Vector3.up),
                flip ? new Vector2(u11.x, u00.y) : u00, flip ? u11 : new Vector2(u00.x, u11.y),
                flip ? new Vector2(u00.x, u11.y) : u11, flip ? u00 : new Vector2(u11.x, u00.y));
            // The bottom and the four sides all sample one UV point, giving the edge a plain
            // colour.
            mb.Quad(P(-h, 0f, -h), P(h, 0f, -h), P(h, 0f, h), P(-h, 0f, h), N(Vector3.down), uEdge, uEdge, uEdge, uEdge);
            (Vector3, Vector3, Vector3)[] sides = new[] {
                (new Vector3(-h, 0, -h), new Vector3(h, 0, -h), Vector3.back), (new Vector3(h, 0, -h), new Vector3(h, 0, h), Vector3.right),
                (new Vector3(h, 0, h), new Vector3(-h, 0, h), Vector3.forward), (new Vector3(-h, 0, h), new Vector3(-h, 0, -h), Vector3.left) };
            foreach ((Vector3, Vector3, Vector3) s in sides)
            {
                mb.Quad(P(s.Item1.x, 0f, s.Item1.z), P(s.Item2.x, 0f, s.Item2.z), P(s.Item2.x, 0.016f, s.Item2.z), P(s.Item1.x, 0.016f, s.Item1.z), N(s.Item3), uEdge, uEdge, uEdge, uEdge);
            }
        }

        #endregion

        #region OFF / L0D / L0 style

        internal static (string, string, string, Vector3, float) FakeDoorStyle(TileBuildContext ctx)
        {
            // (key, frame mat, hardware mat, dims, base inset)
            if (ctx.Biome.Id == "OFF") { return ("office_door", ctx.Biome.TrimKey, MetalKey, new Vector3(CurbH, 0.03f, 0.06f), -0.06f); }
            // Outside OFF, the door material is the dark one for L0D and DoorKey otherwise. The
            // hardware is door_satin in L0 and brass elsewhere, with no base inset.
            return (ctx.Biome.Id == "L0D" ? "feat_door_dark" : DoorKey, WoodKey, ctx.Biome.Id == "L0" ? "door_satin" : BrassKey, new Vector3(0.06f, 0.06f, 0.07f), 0f);
        }

        /// <summary>True for the L0 and L0D biomes.</summary>
        internal static bool NoTrim(TileBuildContext ctx) { return ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D"; }
        /// <summary>No baseboard in untrimmed L0/L0D tiles or in PR.</summary>
        internal static bool NoBaseboard(TileBuildContext ctx) { return NoTrim(ctx) && !ctx.Spec.Tags.Contains(L0TrimmedTag) || ctx.Biome.Id == "PR"; }

        internal static void FakeDoorHandle(TileBuildContext ctx, MeshBuilder mb, WallFace f, float s, float y, float slab)
        {
            (string key, string frame, string metal, Vector3 dims, float inset) = FakeDoorStyle(ctx);
            // OFF doors get a lever whose arm points toward decreasing s. The other biomes get a
            // round knob.
            if (ctx.Biome.Id == "OFF")
            {
                Vector3 at0 = f.Point(s, slab, y), across = (f.Point(s - 1f, slab, y) - at0).normalized;
                mb.Tube(at0 - f.N * 0.002f, at0 + f.N * 0.012f, 0.05f, 14, true);
                mb.Tube(at0 + f.N * 0.012f, at0 + f.N * 0.05f, 0.013f, 10, false);
                mb.Tube(at0 + f.N * 0.05f - across * 0.012f, at0 + f.N * 0.05f + across * CurbH, 0.014f, 10, true);
                mb.Tube(at0 + f.N * 0.05f + across * CurbH, at0 + f.N * PanelLift + across * CurbH, 0.014f,
                    10, true);
            }
            else
            {
                Vector3 at = f.Point(s, slab, y);
                // The knob is a stack of tubes out along the face normal: escutcheon, neck,
                // barrel, then the wider knob ending 0.08 out.
                mb.Tube(at, at + f.N * 0.012f, 0.042f, 16, true); // flat escutcheon
                mb.Tube(at + f.N * 0.012f, at + f.N * 0.045f, 0.013f, 10, true);
                // Barrel + knob.
                mb.Tube(at + f.N * 0.045f, at + f.N * 0.058f, 0.026f, 16, true);
                mb.Tube(at + f.N * 0.058f, at + f.N * 0.08f, 0.034f, 16, true);
            }
        }

        /// <summary>House door hardware: a round knob or a lever on a round escutcheon, scaled by k.</summary>
        internal static void HouseHandle(MeshBuilder mb, WallFace f, float s, float y, float face, bool lever, float hingeSign = -1f,
            float k = 1f)
        {
            Vector3 at = f.Point(s, face, y), n = f.N;
            // across is the unit direction toward the hinge side along the face, chosen by
            // hingeSign's sign.
            Vector3 across = (f.Point(s + hingeSign, face, y) - at).normalized;
            // All radii and offsets are multiplied by k, so one shape serves any scale.
            mb.Tube(at - n * 0.002f * k, at + n * 0.012f * k, 0.05f * k, 14, true);
            if (!lever)
            {
                mb.Tube(at + n * 0.012f * k, at + n * 0.05f * k, 0.013f * k, 10, false);
                mb.Tube(at + n * 0.05f * k, at + n * 0.095f * k, 0.038f * k, 14, true);
                return;
            }
            Vector3 pole = at + n * 0.05f * k;
            mb.Tube(at + n * 0.012f * k, pole, 0.013f * k, 10, false);
            // Lever: arm across the door, then a short bend back toward the door.
            mb.Tube(pole - across * 0.012f * k, pole + across * CurbH * k, 0.014f * k, 10, true);
            mb.Tube(pole + across * CurbH * k, pole + across * CurbH * k - n * 0.03f * k, 0.014f * k, 10, true);
        }

        #endregion
    }
}
