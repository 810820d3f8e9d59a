using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        // Rounded pool corner: a quarter-circle floor fan and matching
        // basin wall strip, plus stepped box colliders along the curve.
        // Returns the arc points.
        static List<Vector3> FillRoundCorner(TileBuildContext ctx, float cx, float cz,
                                             float sx, float sz, float R, float depth)
        {
            const int FilletRings = 10;

            Vector2 Uv(Vector3 y) { return new Vector2(y.x / 2f, y.z / 2f); }
            var V = new Vector3(cx, 0f, cz);                        // corner vertex
            // The arc runs from R along z from the corner (i = 0) to R along x (i = FilletRings).
            // The fan fills the area between the corner and the arc.
            var E = new Vector3(cx + sx * R, 0f, cz + sz * R);      // arc center
            var pX = new Vector3(-sx, 0, 0); var pZ = new Vector3(0, 0, -sz);
            var E2 = new List<Vector3>();
            for (int i = 0; i <= FilletRings; i++)
            {
                float th = i / (float)FilletRings * Mathf.PI / 2f;
                E2.Add(E + (pX * Mathf.Cos(th) + pZ * Mathf.Sin(th)) * R);
            }
            var f = ctx.Mesh(ctx.FloorKey);
            var mb = ctx.Mesh(PoolWallKey(ctx));
            float u = 0;
            for (int i = 0; i < FilletRings; i++)
            {
                // The repeated last vertex makes each quad a triangle, so the loop builds a fan
                // from the corner to each arc chord.
                f.Quad(V, E2[i], E2[i + 1], E2[i + 1], Vector3.up, Uv(V), Uv(E2[i]), Uv(E2[i + 1]), Uv(E2[i + 1]));
                var n = (E - (E2[i] + E2[i + 1]) * 0.5f).normalized;   // toward the arc center
                float w = Vector3.Distance(E2[i], E2[i + 1]);
                mb.Quad(E2[i] + Vector3.down * depth, E2[i], E2[i + 1], E2[i + 1] + Vector3.down * depth, n,
                    new Vector2(u / PoolUv, -depth / PoolUv), new Vector2(u / PoolUv, 0f),
                    new Vector2((u + w) / PoolUv, 0f), new Vector2((u + w) / PoolUv, -depth / PoolUv));
                // u adds up arc length so the wall texture runs on across the chords.
                u += w;
            }
            // collider slabs along the curve, one pair per step
            const int FChords = 4;
            for (int i = 0; i < FChords; i++)
            {
                float r0 = i / (float)FChords * R, r1 = (i + 1) / (float)FChords * R, rm = (r0 + r1) / 2f;
                // This is the horizontal gap between the straight basin edge and the arc, at
                // distance rm from the corner. For R = 1 the four steps give w of about 0.516,
                // 0.219, 0.073 and 0.008. The Max guards against a negative root from rounding.
                float w = R - Mathf.Sqrt(Mathf.Max(0f, R * R - (R - rm) * (R - rm)));   // fillet width at this step
                // This drops slivers; with R = 1 the last step (w of about 0.008) is skipped.
                if (w < 0.03f) continue;
                var c = new Vector3(cx + sx * w / 2f, -depth / 2f, cz + sz * (r0 + r1) / 2f);
                ctx.Collider(c, new Vector3(w, depth, r1 - r0), 0f);
                // This is the same slab mirrored across the corner's diagonal, for the other edge.
                var d = new Vector3(cx + sx * (r0 + r1) / 2f, -depth / 2f, cz + sz * w / 2f);
                ctx.Collider(d, new Vector3(r1 - r0, depth, w), 0f);
            }
            return E2;
        }
        // Straight flight between two floor levels: solid box treads, each
        // with a collider tagged as floor.
        static void StepFlight(TileBuildContext ctx, float cx, float w, float z0,
                               float dirZ, float y0, float y1)
        {
            float drop = y1 - y0;
            // There is one tread fewer than slabs, with at least two. The rise divides by treads +
            // 1, so the floor at y1 forms the last step; a drop needing 5 slabs gives 4 treads and
            // 5 equal rises.
            int treads = Mathf.Max(2, Mathf.CeilToInt(drop / TbSlab) - 1);
            float rise = drop / (treads + 1);
            float tread = DivingRimH;
            var mb = ctx.Mesh(PoolFloorKey(ctx));
            for (int i = 0; i < treads; i++)
            {
                // Each box runs from y0 to its tread top and is one tread shorter than the box
                // below (4, 3, 2 and 1 treads deep for four treads). The stack is solid and climbs
                // toward z0.
                float yTop = y0 + rise * (i + 1), h = tread * (treads - i);
                var c = new Vector3(cx, (y0 + yTop) / 2f, z0 + dirZ * h / 2f);
                var s = new Vector3(w, yTop - y0, h);
                mb.SolidBox(c, s, 0f, PoolUv, true, false);
                TileFactory.SafeTag(ctx.Collider(c, s, 0f).gameObject, ctx.Biome.FloorTag);
            }
        }

        // Closed coping tube along a pool outline.
        static void CopingAlong(TileBuildContext ctx, List<Vector3> outline)
        {
            if (outline.Count < 3) return;
            // A copy with the first point appended lets the tube close without changing the
            // caller's list.
            var closed = new List<Vector3>(outline) { outline[0] };
            ctx.Mesh("home_trim").SweepTube(closed, 0.055f, 10, false, false);
        }
        // Rectangular prism from a to b with half-extents hx and hz,
        // capped at the b end.
        static void Prism(MeshBuilder mb, Vector3 a, Vector3 b, float hx, float hz)
        {
            // a and b must differ and d must not run along x, or sz normalizes to zero.
            var d = (b - a).normalized;
            var sx = Vector3.right;
            var sz = Vector3.Cross(d, sx).normalized;
            Vector3 C(Vector3 o, float m, float n) { return o + sx * (m * hx) + sz * (n * hz); }
            // C captures sx, so this reassignment changes every corner built below; A and B must
            // be built after it, with sx orthogonal to both d and sz.
            sx = Vector3.Cross(sz, d).normalized;   // re-orthogonalize
            var A = new[] { C(a, -1, -1), C(a, 1, -1), C(a, 1, 1), C(a, -1, 1) };
            var B = new[] { C(b, -1, -1), C(b, 1, -1), C(b, 1, 1), C(b, -1, 1) };
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                var n = Vector3.Cross(A[j] - A[i], B[i] - A[i]).normalized;
                // This makes the normal point away from the axis whatever the winding.
                if (Vector3.Dot(n, (A[i] + A[j]) / 2f - a) < 0f) n = -n;
                float w = (A[j] - A[i]).magnitude, hgt = (b - a).magnitude;
                mb.Quad(A[i], A[j], B[j], B[i], n, new Vector2(0, 0), new Vector2(w, 0), new Vector2(w, hgt), new Vector2(0, hgt));
            }
            mb.Quad(B[0], B[1], B[2], B[3], d, Vector2.zero, new Vector2(hx * 2, 0), new Vector2(hx * 2, hz * 2), new Vector2(0, hz * 2));
        }
        // Corrugated cylinder: 56 sides alternating between the full radius
        // and 94% of it.
        static void CorrugatedColumn(MeshBuilder mb, Vector3 p, float h, float r)
        {
            const int Sides = 56;
            for (int i = 0; i < Sides; i++)
            {
                float a = i * Mathf.PI * 2f / Sides, b = (i + 1) * Mathf.PI * 2f / Sides;
                // Even vertices sit at the full radius and odd ones at 94%. Sides must stay even
                // so that vertex 56 wraps onto vertex 0 at full radius and the seam closes.
                float r0 = (i & 1) == 0 ? r : r * 0.94f, r1 = ((i + 1) & 1) == 0 ? r : r * 0.94f;
                var d0 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var d1 = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
                var v0 = p + d0 * r0;
                var v1 = p + d1 * r1;
                var n = ((d0 + d1) / 2f).normalized;
                float u0 = i / (float)Sides * 2f * Mathf.PI * r, u1 = (i + 1) / (float)Sides * 2f * Mathf.PI * r;
                mb.Quad(v0, v1, v1 + Vector3.up * h, v0 + Vector3.up * h, n, new Vector2(u0, 0), new Vector2(u1, 0), new Vector2(u1, h), new Vector2(u0, h));
            }
        }

        // Small vent on a column shaft, facing the tile center: a void face
        // with five metal slats in front of it.
        static void ColumnVent(TileBuildContext ctx, Vector3 p, float r, float y)
        {
            // p must be off the tile's vertical axis, or n0 is zero.
            var n0 = new Vector3(-p.x, 0, -p.z).normalized;   // toward the tile center
            float yaw = Mathf.Atan2(n0.x, n0.z) * Mathf.Rad2Deg;   // face normal (+z at yaw 0)
            var c = p + n0 * (r + DecalLift) + Vector3.up * y;
            ctx.Mesh("feat_void").SolidBox(c, new Vector3(0.2f, 0.26f, 0.02f), yaw, 1f, true, false);
            var mb = ctx.Mesh("furn_metal");
            for (int i = 0; i < 5; i++)
                mb.SolidBox(c + n0 * 0.012f + Vector3.up * (-0.1f + i * 0.05f), new Vector3(0.2f, 0.012f, 0.012f), yaw, 1f, true, false);
        }

        // Pool ladder on the basin's +x face: two bent handrails and teal
        // rungs down to the basin floor, plus a life buoy and a tipped-over
        // bucket lying in the basin.
        static void SpaBasinDressing(TileBuildContext ctx, Rect r, float d, float k, float kh)
        {
            float yTop = -d;
            var mbFrame = ctx.Mesh("pr_board_frame");
            var mbTeal = ctx.Mesh("pr_teal");
            // Rect y maps to world z here.
            float fY = r.center.y - r.height * CurbH;
            float faceX = r.xMax;   // the basin's +x face
            foreach (float wy in new float[] { -0.24f, 0.24f })
            {
                var pts = new List<Vector3> { new Vector3(faceX - 0.14f, yTop, fY + wy) };
                var c1 = new Vector3(faceX - 0.14f, kh + 0.55f, fY + wy);
                var c2 = new Vector3(faceX + 0.05f, kh + 0.78f, fY + wy);
                var c3 = new Vector3(faceX + 0.3f, kh + 0.55f, fY + wy);
                var c4 = new Vector3(faceX + 0.34f, kh, fY + wy);
                for (int j = 1; j <= 14; j++) pts.Add(Bezier(c1, c2, c3, c4, j / 14f, pts[0]));
                mbFrame.SweepTube(pts, 0.022f, 10, true, true);
                mbFrame.Cylinder(c4, 0.045f, 0.012f, 12, true);
            }
            // A rung goes every 0.3 m from 0.3 above the basin floor. The 0.05 margin stops a rung
            // from landing at deck height; yTop = -1.5 with kh = 0 gives four rungs.
            for (float y = yTop + 0.3f; y < kh - 0.05f; y += 0.3f)
                mbTeal.SolidBox(new Vector3(faceX - 0.12f, y, fY), new Vector3(0.09f, 0.03f, 0.46f), 0f, 1f, true, true);
            // Life buoy on the basin floor, random heading.
            var bPos = new Vector3(Mathf.Lerp(r.xMin + 0.8f, r.xMax - 0.8f, ctx.Range(0.2f, 0.6f)), yTop + 0.03f, Mathf.Lerp(r.yMin + 1f, r.yMax - 2.6f, ctx.Range(0.2f, 0.5f)));
            float a = ctx.Range(0f, 360f);
            var dirF = Quaternion.Euler(0, a, 0) * Vector3.right;
            LifebuoyRing(ctx, bPos, dirF, Vector3.Cross(dirF, Vector3.up).normalized);
            // Bucket lying on its side near the basin's far end.
            var p = new FurniturePiece("pr_bucket");
            p.Lathe("pr_buoy_red", Vector3.zero,
                new[] { new Vector2(0.11f, 0f), new Vector2(0.115f, 0.01f), new Vector2(0.14f, 0.26f), new Vector2(0.15f, 0.27f), new Vector2(0.15f, 0.30f) },
                20, 0.01f);
            p.Cylinder("pr_buoy_red", Vector3.zero, 0.112f, 0.008f, 20, true, true);
            // This lifts the axis of the tipped bucket by about its 0.14 to 0.15 m radius so it
            // rests on the basin floor.
            var pos = new Vector3(Mathf.Lerp(r.xMin + 0.6f, r.xMax - 0.6f, ctx.Range(0.5f, 0.85f)), yTop + 0.14f, r.yMax - 0.9f);
            // Quaternion products apply right to left, so the bucket is first tipped 80° onto its
            // side and then turned to a random heading.
            var pose = Matrix4x4.TRS(pos, Quaternion.Euler(0, ctx.Range(0f, 360f), 0) * Quaternion.Euler(0, 0, 80), Vector3.one);
            foreach (var kv in p.Parts)
                ctx.Mesh(kv.Key).Append(kv.Value, pose);
        }
        // The point at t on the Bezier curve that starts at a and runs through the control
        // points b, c and d to e; t = 0 gives a, and a rail sampled from t = 1/n on starts at a.
        static Vector3 Bezier(Vector3 b, Vector3 c, Vector3 d, Vector3 e, float t, Vector3 a)
        {
            float u = 1f - t;
            return u * u * u * u * a + 4f * u * u * u * t * b + 6f * u * u * t * t * c + 4f * u * t * t * t * d + t * t * t * t * e;
        }
        // Spa-room walls: curtained windows, a planter row and, often, a
        // wicker vase.
        static void SpaWallDressing(TileBuildContext ctx, WallPlan plan)
        {
            CurtainedWindows(ctx, plan);
            WallPlanterRow(ctx, plan);
            if (ctx.Chance(SkylightWell))
                WallPiece(ctx, plan, PoolroomsPieces.WickerVase(ctx), GreatRoomFurred, 0f);
        }

        static bool CurtainedWindows(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var f = PickFace(ctx, plan, 6.6f, false);
                // If no face is left, the search ends at once. A failed span or a blocked front
                // retries with a new pick, up to 10 times.
                if (f == null) return false;
                float s0;
                if (!FindSpan(ctx, plan, f, WindowSpan, 0f, 3.3f, TbSlab, out s0)) continue;
                if (!FrontFree(ctx, f, s0, s0 + WindowSpan, 0f, 0.9f)) continue;
                // The claim must come before WindowPair so later wall pieces in this plan skip the
                // span.
                plan.ClaimWall(f, s0, s0 + WindowSpan, 0f, 3.3f);
                WindowPair(ctx, f, s0);
                return true;
            }
            return false;
        }
        // Two curtained windows along a 6.2 m span, two plants in front of
        // it, and the floor in front of the span kept clear.
        static void WindowPair(TileBuildContext ctx, WallFace f, float s0)
        {
            foreach (float fr in new[] { WallBand, 0.75f }) CurtainWindow(ctx, f, s0 + WindowSpan * fr);
            foreach (float ds in new[] { 0.5f, 0.97f })
            {
                var p = f.Point(s0 + WindowSpan * ds, Tread, 0);
                FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(p.x, p.z), ctx.Range(0f, 360f), 0f);
            }
            // The keepout runs from the wall to 0.9 m out over the whole span, the same depth
            // FrontFree checked. Min/Max is used because the face may point any way.
            var pa = f.Point(s0, 0f, 0); var pb = f.Point(s0 + WindowSpan, 0.9f, 0);
            ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(pa.x, pb.x), Mathf.Min(pa.z, pb.z), Mathf.Max(pa.x, pb.x), Mathf.Max(pa.z, pb.z)), Cell.Blocked);
        }

        // Curtained window: white frame rails and mullions, drapes, and
        // optionally a radiator below, with a floor keepout in front.
        internal static void CurtainWindow(TileBuildContext ctx, WallFace f, float sc, bool radiator = true)
        {
            Vector3 P(float ds, float out_, float y) { return f.Point(sc + ds, out_, y); }
            float yaw = Mathf.Atan2(f.N.x, f.N.z) * Mathf.Rad2Deg;
            var wh = ctx.Mesh(FrameWhiteKey); var cur = ctx.Mesh("pr_curtain");
            var tie = ctx.Mesh("pr_curtain_tie");
            var iron = ctx.Mesh("pr_iron");
            // These are the bottom, top and middle rails. 2.05 is midway between 1.325 and 2.775,
            // so the 1.45 m mullions centred there fill the gap exactly, and the outer mullions at
            // ±0.65 end flush with the 1.36 m rails.
            foreach (float ly in new[] { 1.325f, 2.775f, 2.05f })
                wh.SolidBox(P(0.0f, 0.03f, ly), new Vector3(1.36f, 0.06f, 0.06f), yaw, 1f, true, true);
            foreach (float lx in new[] { -0.65f, 0.65f, 0f })
                wh.SolidBox(P(lx, 0.03f, 2.05f), new Vector3(0.06f, 1.45f, 0.06f), yaw, 1f, true, true);   // mullion spans full glass
            Drapes(ctx, f, sc, SwitchScale, 1.45f, 2.05f);
            // Radiator under the window.
            if (radiator)
            {
                var r = HomePieces.Radiator(ctx);
                var rp = P(0f, r.HalfZ * 1.35f + 0.04f, 0f);
                FurnitureFactory.PlaceFixed(ctx, r, new Vector2(rp.x, rp.z), yaw);
            }
            // This keepout is marked even when no radiator is placed.
            var pa = P(-0.9f, 0f, 0f); var pb = P(0.9f, GreatRoomFurred, 0f);   // window + radiator keepout
            ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(pa.x, pb.x), Mathf.Min(pa.z, pb.z), Mathf.Max(pa.x, pb.x), Mathf.Max(pa.z, pb.z)), Cell.Blocked);
        }
        // Row of three wall planters on a 6 m span in the upper wall band
        // (2.9 m to 4.2 m).
        static bool WallPlanterRow(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var f = PickFace(ctx, plan, Ridge, false);
                if (f == null) return false;
                float s0;
                if (!FindSpan(ctx, plan, f, 6f, 2.9f, 4.2f, TbSlab, out s0)) continue;
                plan.ClaimWall(f, s0, s0 + 6f, 2.9f, 4.2f);
                PlanterRow(ctx, f, s0, 6f, 3.4f);
                return true;
            }
            return false;
        }
        static void PlanterRow(TileBuildContext ctx, WallFace f, float s0, float span, float y)
        {
            const int Pots = 3, Cards = 70;
            var mbTrunk = ctx.Mesh(Leaf);
            var mbDark = ctx.Mesh("pr_leaf_dark");
            for (int i = 0; i < Pots; i++)
            {
                // The pots sit in the middle of each third: 1, 3 and 5 m along a 6 m span.
                var p = f.Point(s0 + span * (i + 0.5f) / Pots, 0.187f, y);
                var lathe = new FurniturePiece("pr_wall_planter");
                lathe.Lathe("pr_planter", Vector3.zero, new[]
                {
                    new Vector2(0.06f, -0.30f), new Vector2(0.22f, -0.24f), new Vector2(0.31f, -0.10f),
                    new Vector2(0.34f, 0.04f), new Vector2(0.36f, 0.07f)
                }, 24, 0.02f);
                // At y = 0 the pot wall's radius is about 0.33, so the 0.31 disc sits just inside
                // it.
                lathe.Cylinder("furn_cardboard", Vector3.zero, 0.31f, 0.02f, 20, true, false);   // soil disc
                var pose = Matrix4x4.Translate(p);
                foreach (var kv in lathe.Parts) ctx.Mesh(kv.Key).Append(kv.Value, pose);
                for (int k = 0; k < Cards; k++)
                {
                    var dir = RandomDirection(ctx);
                    // Steeply downward leaves are folded up at half height; for example, y = -0.6
                    // becomes 0.3.
                    if (dir.y < -0.2f) dir.y = -dir.y * 0.5f;   // fold steep downward leaves up
                    // Reflect flips any part pointing into the wall, which keeps every leaf on the
                    // room side.
                    if (Vector3.Dot(dir, f.N) < 0f) dir = Vector3.Reflect(dir, f.N);   // hemisphere off the wall
                    var m = ctx.Chance(DivingRimH) ? mbDark : mbTrunk;
                    LeafQuad(m, ctx, p + Vector3.up * 0.08f + dir * 0.34f * ctx.Range(0.6f, 1.15f), f.A, dir, ctx.Range(0.05f, 0.09f));
                }
                // A few leaves hanging over the pot's front rim.
                for (int k = 0; k < Cards / 5; k++)
                    LeafQuad(ctx.Chance(0.5f) ? mbDark : mbTrunk, ctx,
                        p + f.N * 0.238f + f.A * ctx.Range(-0.34f, 0.34f) + Vector3.down * ctx.Range(0.05f, 0.45f),
                        f.A, f.N, ctx.Range(0.05f, 0.08f));
            }
        }

        // Pool water over a rect: the scaled water volume, a two-sided
        // surface mesh and the slosh effect.
        internal static void PoolWaterAt(TileBuildContext ctx, Rect r, float floorY, float depth)
        {
            float surfaceY = floorY + PoolSurface;
            ctx.Child(PrPoolWaterName, new Vector3(r.center.x, surfaceY, r.center.y), null, 0).transform.localScale = new Vector3(r.width, depth, r.height);
            var own = ctx.Child(PrPoolWaterOwnName, Vector3.zero, null, null);
            var mb = new MeshBuilder();
            mb.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, surfaceY, true, 3f);
            // The second face is 1 cm below the first and has the opposite flag, so the surface
            // shows from below without the two faces meeting.
            mb.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, surfaceY - 0.01f, false, 3f);
            var go = ctx.Child("Mesh_pr_water", Vector3.zero, own, null);
            // The rect centre and floorY go into the name so each pool surface in a tile gets its
            // own mesh name.
            go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_poolwater_" + r.center.ToString() + "_" + floorY.ToString()));
            go.AddComponent<MeshRenderer>();
            PoolSlosh.Build(ctx, r, surfaceY);
        }

        // Pool wall sconce: sometimes a dead panel (more often in diving
        // rooms), otherwise a lit fixture with its light anchor out front.
        internal static void PoolSconce(TileBuildContext ctx, Vector3 p, Vector3 n, string id)
        {
            var biome = ctx.Biome;
            float deadChance = ctx.Spec.Tags.Contains(DivingTag) ? Mathf.Max(DivingRimH, biome.DeadPanelChance) : biome.DeadPanelChance;
            if (ctx.Chance(deadChance))
            {
                // A dead panel gets no fixture and no light anchor.
                Sconce(ctx, p, n, biome.DeadPanelKey, null);
                return;
            }
            var fixture = ctx.Child("Fixture_" + id, Vector3.zero, null, null);
            Sconce(ctx, p, n, biome.PanelKey, fixture);
            ctx.Child("LightAnchor_S_pool" + id + "_omni", p + n * 1.6f + Vector3.up * CurbH, fixture, null);
        }

        // Two-level poolroom walls: a speaker, a rare sun painting, maybe a
        // CRT, a life buoy, a vine, often an arch pipe and a floor plant.
        internal static void ApplyPoolroomsTwoLevel(TileBuildContext ctx, WallPlan plan)
        {
            WallSpeaker(ctx, plan, false, null, -1f);
            if (ctx.Chance(SunPaintingChance))
                SunPainting(ctx, plan, 1.75f);
            if (FurnitureFactory.RollCrt(ctx))
            {
                var pc = FurnitureFactory.CrtPiece(ctx);
                // A null or empty CRT piece skips the placement.
                WallFace cf = pc != null && !pc.IsEmpty ? PickFace(ctx, plan, 2f * pc.HalfX + GreatRoomFurred, false) : null;
                float cs;
                if (cf != null && FindSpan(ctx, plan, cf, 2f * pc.HalfX + TbSlab, 0f, pc.Height + CurbH, 0.2f, out cs))
                {
                    var cp = cf.Point(cs + pc.HalfX + CurbH, pc.HalfZ + 0.05f, 0);
                    FurnitureFactory.PlaceCrt(ctx, pc, new Vector2(cp.x, cp.z), Mathf.Atan2(cf.N.x, cf.N.z) * Mathf.Rad2Deg, cf.O.y);
                    // This claims the same band FindSpan cleared, so later wall pieces avoid it.
                    plan.ClaimWall(cf, cs, cs + 2f * pc.HalfX + TbSlab, 0f, pc.Height + CurbH);
                }
            }
            Lifebuoy(ctx, plan);
            VineOnWall(ctx, plan);
            if (ctx.Chance(GreatRoomFurred)) ArchPipe(ctx, plan);

            if (ctx.Chance(0.5f)) WallPiece(ctx, plan, PoolroomsPieces.Plant(ctx), 0.5f, 0f);
        }
        // Five leaning wooden power poles down the room: a crossarm and
        // brace, three insulators, sometimes a transformer, and step pegs
        // up each shaft. Wires sag between the insulators, fed from the back
        // wall and trailing off to the floor past the last pole.
        static void PowerlineRoom(TileBuildContext ctx, WallPlan plan)
        {
            float hw = ctx.HalfW, hd = ctx.HalfD, H = ctx.H;
            var mbWood = ctx.Mesh("old_wood_dark");
            var mbMetal = ctx.Mesh(MetalKey);
            var mbGap = ctx.Mesh(GapKey);
            var mb = ctx.Mesh("home_trim");
            float boardsZ0 = -hw * Tread;   // pole row offset from the center line
            float cz = -hd + 3.5f;
            // The five poles cover z from -hd + 3.5 to hd - 3.5 in four gaps. With hd = 10 they
            // sit at -6.5, -3.25, 0, 3.25 and 6.5 before jitter.
            float span = (2f * hd - 7f) / 4f;
            float yaw = 0f;
            var tops = new Vector3[5][];
            for (int i = 0; i < 5; i++)
            {
                // The lean adds up down the row: the first pole leans 1 to 4°, and the fifth leans
                // 21 to 40° in total.
                yaw += i == 0 ? ctx.Range(1f, 4f) : ctx.Range(5f, 9f);
                // Each pole sinks deeper than the one before, so its base stays below the floor as
                // the lean grows.
                float rise = Tread + i * ctx.Range(TbSlab, DivingRimH);
                float yTop = H - OutpostWall + rise;
                var baseT = new Vector3(boardsZ0 + ctx.Range(-0.4f, 0.4f),
                                        -rise,
                                        cz + i * span + ctx.Range(-0.5f, 0.5f));
                // Turning about world z tilts the shaft toward +x by yaw. The ±8° turn about y is
                // applied first and leaves the up axis as it is, so it only twists the crossarm,
                // transformer and pegs.
                var rot = Quaternion.AngleAxis(-yaw, Vector3.forward)
                        * Quaternion.AngleAxis(ctx.Range(-8f, 8f), Vector3.up);
                Vector3 up = rot * Vector3.up, fwd = rot * Vector3.right;
                var end = baseT + up * yTop;
                mbWood.Tube(baseT, end, CurbH, 12, true);   // leaning pole shaft
                // This is where the shaft crosses y = 0. The base is rise below the floor, so the
                // crossing is rise / up.y along the shaft; at a 30° lean and a rise of 1 that is
                // about 1.15. The 0.2 lower bound keeps the division bounded.
                var lip = baseT + up * (rise / Mathf.Max(0.2f, up.y));   // where the shaft clears the floor
                var landStart = end - up * Tread;
                mbWood.Tube(landStart - fwd * 0.85f, landStart + fwd * 0.85f, 0.065f, 4, true);   // crossarm
                mbWood.Tube(landStart - up * 0.45f, landStart + fwd * 0.45f, 0.025f, 4, true);   // crossarm brace
                tops[i] = new Vector3[3];
                int t = 0;
                foreach (float zOff in new[] { -0.7f, 0f, 0.7f })
                {
                    var post = landStart + fwd * zOff + up * 0.07f;
                    mb.Tube(post, post + up * 0.13f, 0.038f, 8, true);
                    tops[i][t++] = post + up * CurbT;
                }
                if (ctx.Chance(0.5f))   // transformer can
                {
                    var po = landStart - up * SwitchScale - Vector3.Cross(up, fwd) * 0.28f;
                    mbMetal.Tube(po - up * 0.28f, po + up * 0.28f, 0.2f, 12, true);
                }
                // Step pegs up the shaft, alternating sides, above the floor.
                for (float s2 = 1.2f; s2 < yTop - 1.5f; s2 += ctx.Range(1.2f, 1.8f))
                {
                    var pivot = baseT + up * (rise + s2);
                    // Pegs at or below TbSlab height are skipped.
                    if (pivot.y <= TbSlab) continue;   // near the floor
                    mbMetal.Tube(pivot, pivot + Vector3.Cross(up, ctx.Chance(0.5f) ? fwd : -fwd) * 0.22f, 0.012f, 5, true);
                }
                var a0 = end; var b0 = lip;   // collider through the visible shaft
                // The box's local y follows rot, which matches the shaft axis. It spans only from
                // the lip to the top, so the buried part has no collider.
                ctx.Collider((a0 + b0) / 2f, new Vector3(TbSlab, Vector3.Distance(a0, b0), TbSlab), 0f).transform.localRotation = rot;
                // The keepout covers the ground footprint of the shaft up to 2.4 m above the
                // floor, padded on every side. At a 30° lean it reaches about 1.4 m sideways from
                // the lip.
                var b1 = lip + up * (2.4f / Mathf.Max(0.2f, up.y));
                ctx.Grid.Mark(Rect.MinMaxRect(Mathf.Min(lip.x, b1.x) - GreatRoomFurred, Mathf.Min(lip.z, b1.z) - GreatRoomFurred,
                                              Mathf.Max(lip.x, b1.x) + GreatRoomFurred, Mathf.Max(lip.z, b1.z) + GreatRoomFurred), Cell.Blocked);
            }
            // Claim the back wall's upper band where the feed wires come in.
            foreach (var f in plan.Faces)
                if (f.Perimeter && Vector3.Dot(f.N, Vector3.forward) >= 0.9f)
                {
                    // This is the lateral spot on the back wall facing the first pole's middle
                    // insulator. The claim is 3.2 m wide over the top 1.8 m.
                    float dc = f.Lateral(new Vector3(tops[0][1].x, 0, -hd));
                    plan.ClaimWall(f, dc - 1.6f, dc + 1.6f, H - 1.8f, H);
                }
            // Wires: from the back wall to the first pole, pole to pole,
            // then off the last pole down to the floor and along it.
            var gsag = mbGap;
            // t picks the insulator, so each wire threads the same slot on every pole.
            for (int t = 0; t < 3; t++)
            {
                var top = tops[0][t];
                Catenary(gsag, new Vector3(top.x, top.y + TbSlab, -hd + 0.1f), top, 0.5f);
                for (int k = 0; k + 1 < 5; k++)
                    Catenary(gsag, tops[k][t], tops[k + 1][t], ctx.Range(0.5f, 1.1f) + 0.12f * k);
                var last = tops[4][t];
                // The floor end is held 1 m short of the far wall at hd.
                var post = new Vector3(last.x + ctx.Range(-0.8f, 1.2f), 0.02f, Mathf.Min(hd - 1f, last.z + ctx.Range(1.2f, 2.6f)));
                Catenary(gsag, last, post, 0.3f);
                // Zero sag is used for the stretch lying on the floor.
                Catenary(gsag, post, post + new Vector3(ctx.Range(-1f, 1f), 0f, ctx.Range(0.4f, 1.2f)), 0f);
            }
        }
    }
}
