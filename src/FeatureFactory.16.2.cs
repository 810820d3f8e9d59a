/*
 * Builds room features for generated tiles as meshes, colliders and child objects inside a shared
 * TileBuildContext. The features are rounded pool corners, stair flights, pool coping, water and
 * wall lights, a powerline room, an arched arcade, wall rails, furniture pieces, pillar groups,
 * stairs and doors that lead nowhere, and ceiling holes. Most builders draw through ctx.Mesh keyed
 * by material and add collision with ctx.Collider. Space is shared through plan.ClaimWall for wall
 * strips, ctx.Grid.Mark and Claim for floor cells, and NoPanelZones for ceiling panels, so
 * anything built later sees what earlier builders took. The bool builders retry random spots a
 * fixed number of times and return false when nothing fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Prvky místností: zaoblené rohy bazénu, hladina, světla u bazénu, sloupy elektrického vedení,
    /// obloukové podloubí, zábradlí, sloupy, schodiště a dveře do nikam a chybějící stropní kazety.
    /// </summary>
    internal static partial class FeatureFactory
    {
        #region Bazén: zaoblený roh a schodiště

        /// <summary>
        /// Zaoblený roh (čtvrtkruh o poloměru <paramref name="R"/>) s podlahou, boční stěnou do hloubky
        /// <paramref name="depth"/> a kolizemi. Vrací body oblouku.
        /// </summary>
        private static List<Vector3> FillRoundCorner(TileBuildContext ctx, float cx, float cz, float sx, float sz,
            float R, float depth)
        {
            // Floor UVs tile every 2 m of world XZ, so neighbouring floor pieces line up.
            Vector2 Uv(Vector3 x) => new(x.x / 2f, x.z / 2f);
            var origin = new Vector3(cx, 0f, cz);
            // The arc is centred at outer, R from the corner on both axes toward sx/sz. As phi
            // goes from 0 to a quarter turn it runs from (cx, cz+sz*R) to (cx+sx*R, cz), bulging
            // toward the corner.
            var outer = new Vector3(cx + sx * R, 0f, cz + sz * R);
            var along = new Vector3(-sx, 0f, 0f);
            var across = new Vector3(0f, 0f, -sz);
            var ring = new List<Vector3>();
            // ring holds FireRoomOpeningW + 1 points with both ends included, so the caller gets
            // the arc as a polyline.
            for (var k = 0; k <= FireRoomOpeningW; k++)
            {
                var phi = k / FireRoomOpeningW * Mathf.PI / 2f;
                ring.Add(outer + (along * Mathf.Cos(phi) + across * Mathf.Sin(phi)) * R);
            }

            var floor = ctx.Mesh(ctx.FloorKey);
            var wall = ctx.Mesh(ctx.WallKey);
            var u = 0f;
            for (var k = 0; k < FireRoomOpeningW; k++)
            {
                // Repeating ring[k+1] turns each quad into a triangle, so the floor is a fan from
                // the corner to the arc that fills the area between them.
                floor.Quad(origin, ring[k], ring[k + 1], ring[k + 1], Vector3.up,
                    Uv(origin), Uv(ring[k]), Uv(ring[k + 1]), Uv(ring[k + 1]));
                // The wall normal points from the segment midpoint toward the arc centre, away
                // from the filled corner.
                var segN = (outer - (ring[k] + ring[k + 1]) * 0.5f).normalized;
                var len = Vector3.Distance(ring[k], ring[k + 1]);
                wall.Quad(ring[k] + Vector3.down * depth, ring[k], ring[k + 1], ring[k + 1] + Vector3.down * depth,
                    segN, new Vector2(u / 2f, -depth / 2f), new Vector2(u / 2f, 0f), new Vector2((u + len) / 2f, 0f),
                    new Vector2((u + len) / 2f, -depth / 2f));
                // u accumulates arc length, so the wall texture runs on around the curve at the
                // same 2 m scale as the floor.
                u += len;
            }

            // Kolize: čtyři pásy podél obou ramen rohu.
            for (var q = 0; q < 4; q++)
            {
                // At distance am along a leg, the filled width between the leg and the arc is R
                // minus the circle offset. For example, R=2 and band 0 give am=0.25, so thickness
                // = 2 - sqrt(4 - 1.75²) ≈ 1.03 m. The Max(0, …) stops rounding from giving a
                // negative root.
                float a0 = q / 4f * R, a1 = (q + 1) / 4f * R, am = (a0 + a1) / 2f;
                var thickness = R - Mathf.Sqrt(Mathf.Max(0f, R * R - (R - am) * (R - am)));
                // Bands near the far end of a leg are almost empty: with R=2 the last band is
                // about 0.016 m wide and is skipped.
                if (thickness < 0.03f)
                {
                    continue;
                }

                // Each band adds mirrored boxes on both legs, reaching from the floor down to
                // -depth, so the curved wall is approximated by a staircase of slabs.
                ctx.Collider(
                    new Vector3(cx + sx * thickness / 2f, -depth / 2f, cz + sz * (a0 + a1) / 2f),
                    new Vector3(thickness, depth, a1 - a0));
                ctx.Collider(
                    new Vector3(cx + sx * (a0 + a1) / 2f, -depth / 2f, cz + sz * thickness / 2f),
                    new Vector3(a1 - a0, depth, thickness));
            }

            return ring;
        }

        /// <summary>Schody z <paramref name="y0"/> do <paramref name="y1"/> ve směru <paramref name="dirZ"/>.</summary>
        private static void StepFlight(TileBuildContext ctx, float cx, float w, float z0, float dirZ, float y0, float y1)
        {
            var rise = y1 - y0;
            // n is one less than the number of 0.30 m rises, but never below 2. step splits the
            // rise into n+1 equal parts: rise 1.5 gives n=4 and step 0.3, so the boxes stop one
            // step below y1.
            var n = Mathf.Max(2, Mathf.CeilToInt(rise / 0.30f) - 1);
            var step = rise / (n + 1);
            var horizontal = 0.45f;
            var mesh = ctx.Mesh(ctx.FloorKey);
            // Every box starts at y0 and at z0 and extends dirZ by 0.45 m per remaining step. The
            // tallest box is therefore the shortest, and the flight climbs toward z0: with n=4 the
            // boxes are 1.8, 1.35, 0.9 and 0.45 m long.
            for (var k = 0; k < n; k++)
            {
                var top = y0 + step * (k + 1);
                var len = horizontal * (n - k);
                var center = new Vector3(cx, (y0 + top) / 2f, z0 + dirZ * len / 2f);
                var size = new Vector3(w, top - y0, len);
                mesh.SolidBox(center, size, 0f, 2f);
                // Each step gets its own collider tagged with the biome floor tag.
                TileFactory.SafeTag(ctx.Collider(center, size, 0f).gameObject, ctx.Biome.FloorTag);
            }
        }

        #endregion

        #region Bazén: lem, hladina, světla

        /// <summary>Lem podél uzavřeného obrysu.</summary>
        private static void CopingAlong(TileBuildContext ctx, List<Vector3> outline)
        {
            // A closed rim needs at least three points; a shorter outline produces nothing.
            if (outline.Count < 3)
            {
                return;
            }

            // Appending the first point again closes the loop for the sweep.
            var rim = new List<Vector3>(outline) { outline[0] };
            ctx.Mesh(PlateKey).SweepTube(rim, 0.055f, 10, false, false);
        }

        /// <summary>Hladina bazénu nad obdélníkem <paramref name="r"/>.</summary>
        internal static void PoolWaterAt(TileBuildContext ctx, Rect r, float floorY, float depth)
        {
            var y = floorY + PoolSurface;
            // The prefab water is placed at the surface height and scaled to the rectangle
            // footprint and to depth.
            ctx.Child(PrPoolWaterName, new Vector3(r.center.x, y, r.center.y),
                prefabIndex: 0).transform.localScale = new Vector3(r.width, depth, r.height);
            var own = ctx.Child(PrPoolWaterOwnName);
            var mb = new MeshBuilder();
            // The separate mesh is a pair of rectangles: one at the surface with the flag true,
            // and one 1 cm below with the flag false.
            mb.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, y, true, 3f);
            mb.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, y - 0.01f, false, 3f);
            var backup = ctx.Child("Mesh_pr_water", parent: own);
            backup.AddComponent<MeshFilter>().sharedMesh =
                Plugin.Keep(mb.ToMesh(ctx.Root.name + "_poolwater_" + r.center + "_" + floorY));
            backup.AddComponent<MeshRenderer>();
            PoolSlosh.Build(ctx, r, y);
        }

        /// <summary>
        /// Nástěnné světlo u bazénu; s pravděpodobností mrtvého panelu zůstane zhasnuté,
        /// jinak dostane kotvu pro světlo.
        /// </summary>
        internal static void PoolSconce(TileBuildContext ctx, Vector3 p, Vector3 n, string id)
        {
            var biome = ctx.Biome;
            // A dead roll builds the sconce with the dead panel key and returns without a fixture
            // or light anchor.
            if (ctx.Chance(biome.DeadPanelChance))
            {
                Sconce(ctx, p, n, biome.DeadPanelKey);
                return;
            }

            var fixture = ctx.Child("Fixture_" + id);
            Sconce(ctx, p, n, biome.PanelKey, fixture);
            // The anchor sits ColumnW out from the wall along n and CurbH up, is parented to the
            // fixture, and its name carries id.
            ctx.Child("LightAnchor_S_pool" + id + "_omni", p + n * ColumnW + Vector3.up * CurbH, fixture);
        }

        /// <summary>Výbava dvoupatrových poolrooms: reproduktor, obraz, CRT, záchranný kruh, popínavka, trubka, rostlina.</summary>
        internal static void ApplyPoolroomsTwoLevel(TileBuildContext ctx, WallPlan plan)
        {
            WallSpeaker(ctx, plan, false);
            if (ctx.Chance(SunPaintingChance))
            {
                SunPainting(ctx, plan, 1.75f);
            }

            if (FurnitureFactory.RollCrt(ctx))
            {
                var crt = FurnitureFactory.CrtPiece(ctx);
                // An empty CRT piece skips face picking. The face must be 0.6 m wider than the
                // CRT, and the span search needs 0.3 m extra width and CRT height plus CurbH.
                var face = crt is { IsEmpty: false }
                    ? PickFace(ctx, plan, 2f * crt.HalfX + 0.6f)
                    : null;
                if (face != null &&
                    FindSpan(ctx, plan, face, 2f * crt.HalfX + 0.3f, 0f, crt.Height + CurbH, 0.2f, out var sA))
                {
                    // The centre lies CurbH plus half the CRT width along the span and HalfZ +
                    // SlabD out from the wall. The yaw from the face normal turns the CRT outward,
                    // and it stands at the face's base height.
                    var center = face.Point(sA + crt.HalfX + CurbH, crt.HalfZ + SlabD, 0f);
                    FurnitureFactory.PlaceCrt(ctx, crt, new Vector2(center.x, center.z),
                        Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg, face.O.y);
                    // Claiming this strip keeps the wall items placed after it off the CRT.
                    plan.ClaimWall(face, sA, sA + 2f * crt.HalfX + 0.3f, 0f, crt.Height + CurbH);
                }
            }

            Lifebuoy(ctx, plan);
            VineOnWall(ctx, plan);
            if (ctx.Chance(0.6f))
            {
                ArchPipe(ctx, plan);
            }

            if (ctx.Chance(0.5f))
            {
                WallPiece(ctx, plan, PoolroomsPieces.Plant(ctx), 0.5f, 0f);
            }
        }

        #endregion

        #region Elektrické vedení

        /// <summary>Pět nakloněných dřevěných sloupů s izolátory a třemi prověšenými vodiči.</summary>
        private static void PowerlineRoom(TileBuildContext ctx, WallPlan plan)
        {
            var x = ctx.HalfW;
            var z = ctx.HalfD;
            var yTop = ctx.H;

            const string wood = "old_wood_dark";
            var wm = ctx.Mesh(wood);
            var mm = ctx.Mesh(MetalKey);
            var sm = ctx.Mesh(GapKey);
            var trim = ctx.Mesh(PlateKey);

            var baseX = -x * Tread;
            var z0 = -z + 3.5f;
            // Five poles are spread evenly from 3.5 m inside one end to 3.5 m inside the other.
            // With HalfD 10 they sit at z = -6.5, -3.25, 0, 3.25 and 6.5 before ±0.5 m jitter.
            var dz = (2f * z - 7f) / 4f;
            var along = 0f;
            var cf = new Vector3[5][];
            for (var k = 0; k < 5; k++)
            {
                // along is cumulative, so the lean about the z axis grows from pole to pole, for
                // example 3, 10, 17, 24 and 31 degrees.
                along += k == 0 ? ctx.Range(1f, 4f) : ctx.Range(5f, 9f);
                // Each root is sunk rise below the floor, deeper for later poles. primaryHeight
                // adds that rise back, so the length above the floor stays yTop - OutpostWall
                // along the axis.
                var rise = Tread + k * ctx.Range(0.3f, 0.45f);
                var primaryHeight = yTop - OutpostWall + rise;
                var root = new Vector3(baseX + ctx.Range(-0.4f, Tread), -rise, z0 + k * dz + ctx.Range(-0.5f, 0.5f));
                var rot = Quaternion.AngleAxis(-along, Vector3.forward) *
                          Quaternion.AngleAxis(ctx.Range(-8f, 8f), Vector3.up);
                var axis = rot * Vector3.up;
                var right = rot * Vector3.right;
                var rail = root + axis * primaryHeight;
                wm.Tube(root, rail, CurbH, 12);
                // end is where the tilted axis crosses floor level: moving rise/axis.y along it
                // lifts y by rise from the sunk root. The 0.2 lower bound on axis.y limits that
                // distance for steep leans.
                var end = root + axis * (rise / Mathf.Max(0.2f, axis.y));
                var deckEnd = rail - axis * Tread;
                // A 1.7 m crossarm sits Tread below the top, with a thinner diagonal brace from
                // 0.45 m down the pole to 0.45 m along the arm.
                wm.Tube(deckEnd - right * 0.85f, deckEnd + right * 0.85f, 0.065f, 4);
                wm.Tube(deckEnd - axis * 0.45f, deckEnd + right * 0.45f, 0.025f, 4);
                cf[k] = new Vector3[3];
                var i = 0;
                foreach (var off in new[] { -0.7f, 0f, 0.7f })
                {
                    var foot = deckEnd + right * off + axis * 0.07f;
                    trim.Tube(foot, foot + axis * 0.13f, 0.038f, 8);
                    // cf[k][i] stores the wire attachment point CurbT above each insulator foot at
                    // -0.7, 0 and 0.7 m along the arm, so index i is the same wire on every pole.
                    cf[k][i++] = foot + axis * CurbT;
                }

                if (ctx.Chance(0.5f))
                {
                    // The optional can hangs 1.3 m below the top, pushed sideways along the
                    // axis×right direction.
                    var head = rail - axis * 1.3f - Vector3.Cross(axis, right) * 0.28f;
                    mm.Tube(head - axis * 0.28f, head + axis * 0.28f, 0.2f, 12);
                }

                // Stupačky na sloupu.
                for (var t = BrickUv; t < primaryHeight - 1.5f; t += ctx.Range(BrickUv, 1.8f))
                {
                    var p = root + axis * (rise + t);
                    // Pegs below 0.3 m height are skipped so none sit in or just above the floor;
                    // each peg goes to a random side.
                    if (p.y > 0.3f)
                    {
                        mm.Tube(p, p + Vector3.Cross(axis, ctx.Chance(0.5f) ? right : -right) * HalfWallT, 0.012f, 5);
                    }
                }

                var a = end;
                var b = rail;
                // The collider covers the pole only from its floor crossing to the top and is
                // rotated with the pole.
                ctx.Collider((a + b) / 2f, new Vector3(0.3f, Vector3.Distance(a, b), 0.3f)).transform.localRotation =
                    rot;
                var deckRect = end + axis * (DeckD / Mathf.Max(0.2f, axis.y));
                // Floor cells are blocked around the floor crossing and the point DeckD further up
                // the axis, with a 0.6 m margin.
                ctx.Grid.Mark(Rect.MinMaxRect(
                    Mathf.Min(end.x, deckRect.x) - 0.6f, Mathf.Min(end.z, deckRect.z) - 0.6f,
                    Mathf.Max(end.x, deckRect.x) + 0.6f, Mathf.Max(end.z, deckRect.z) + 0.6f), Cell.Blocked);
            }

            // Místo na stěně, odkud vodiče vycházejí.
            foreach (var face in plan.Faces)
            {
                // Only perimeter faces with a normal along +z (dot at least 0.9) are claimed,
                // matching the wires that start at z = -HalfD. Each gets a 3.2 m strip centred on
                // the first pole's middle wire, from 1.8 m below the ceiling up to it.
                if (!face.Perimeter || Vector3.Dot(face.N, Vector3.forward) < 0.9f)
                {
                    continue;
                }

                var s = face.Lateral(new Vector3(cf[0][1].x, 0f, -z));
                plan.ClaimWall(face, s - 1.6f, s + 1.6f, yTop - 1.8f, yTop);
            }

            for (var i = 0; i < 3; i++)
            {
                // První úsek vede ze stěny, další mezi sloupy, poslední na podlahu.
                var start = cf[0][i];
                // Wire i starts 0.3 m above its first attachment and 0.1 m off the -z wall.
                Catenary(sm, new Vector3(start.x, start.y + 0.3f, -z + 0.1f), start, 0.5f);
                for (var k = 0; k + 1 < 5; k++)
                {
                    // Sag is a 0.5–1.1 random value plus 0.12 per span index, so the far spans
                    // droop more.
                    Catenary(sm, cf[k][i], cf[k + 1][i], ctx.Range(0.5f, 1.1f) + 0.12f * k);
                }

                var end = cf[4][i];
                // The loose end drops to height PanelLift at a point kept at least 1 m from the +z
                // wall, then ends in one more zero-sag piece at that height.
                var far = new Vector3(end.x + ctx.Range(-0.8f, BrickUv), PanelLift,
                    Mathf.Min(z - 1f, end.z + ctx.Range(BrickUv, BeamY0)));
                Catenary(sm, end, far, 0.3f);
                Catenary(sm, far, far + new Vector3(ctx.Range(-1f, 1f), 0f, ctx.Range(Tread, BrickUv)), 0f);
            }
        }

        #endregion

        #region Obloukové podloubí

        /// <summary>Řada sloupů s obloukovými průchody, zábradlím, zásuvkami, košem a židlemi.</summary>
        private static void RohnerArchRoom(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // ret selects the L0D material variants here and adds grime and tears further down.
            var ret = ctx.Biome.Id == "L0D";
            var pi = ctx.Mesh(ret ? "rohner_offwhite_l0d" : "rohner_offwhite_l0");
            var bm = ctx.Mesh(ret ? "rohner_tan_l0d" : "rohner_tan_l0");
            var yTop = ctx.H;
            // n = 7 bays between 8 columns set 4 m apart along x = 2, starting at ArcZ0.
            var n = 7;
            var zEnd = ArcZ0 + n * 4f;
            // SoundClear is on while the arcade geometry is built and is switched off before the
            // rail and furniture.
            ctx.SoundClear = true;
            for (var k = 0; k <= n; k++)
            {
                var z = ArcZ0 + k * 4f;
                var c = new Vector3(2f, yTop / 2f, z);
                var sz = new Vector3(ColumnW, yTop, ColumnW);
                bm.SolidBox(c, sz, 0f, 1f, false);
                ctx.Collider(c, sz);
                // Each column keeps ceiling panels 0.3 m clear on every side.
                ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(2f, z,
                    ColumnW + 0.6f,
                    ColumnW + 0.6f));
            }

            // xi and xo are the two faces of the 0.42 m beam centred on x = 2.
            var xi = 1.79f;
            var xo = 2.21f;
            var spring = BeamY1 - 0.83f;
            for (var i = 0; i < n; i++)
            {
                var z0 = ArcZ0 + i * 4f + ColumnW / 2f;
                var z1 = ArcZ0 + (i + 1) * 4f - ColumnW / 2f;
                var zc = (z0 + z1) / 2f;
                // Bottom gives the soffit height. Within 0.75 m of the bay centre it follows a
                // semicircle of radius 0.75 standing on spring, peaking at spring + 0.75 at zc;
                // elsewhere it stays flat at BeamY0.
                float Bottom(float zz) =>
                    Mathf.Abs(zz - zc) < 0.75f
                        ? spring + Mathf.Sqrt(0.75f * 0.75f - (zz - zc) * (zz - zc))
                        : BeamY0;
                Geo.Slab(ctx, pi, new Vector3(2f, 0f, z0), new Vector3(2f, 0f, z1), HalfWallT, 0f, HalfWallH, HalfWallH,
                    true, 4f);
                // The sample points are z0, the arch start, 19 inner points, the arch end and z1.
                // That makes 22 segments: one flat segment at each end and 20 along the curve.
                var xs = new List<float> { z0, zc - 0.75f };
                for (var k = 1; k < 20; k++)
                {
                    xs.Add(zc - 0.75f + 1.5f * k / 20f);
                }

                xs.Add(zc + 0.75f);
                xs.Add(z1);
                for (var k = 1; k < xs.Count; k++)
                {
                    var za = xs[k - 1];
                    var zb = xs[k];
                    // The 1e-4 tolerances keep curve segments classed as arch despite rounding,
                    // and the clamp keeps the square root argument positive.
                    var oblouk = za >= zc - 0.75f - 1e-4f && zb <= zc + 0.75f + 1e-4f;
                    var bi = oblouk ? Bottom(Mathf.Clamp(za, zc - 0.75f + 1e-4f, zc + 0.75f - 1e-4f)) : BeamY0;
                    var bo = oblouk ? Bottom(Mathf.Clamp(zb, zc - 0.75f + 1e-4f, zc + 0.75f - 1e-4f)) : BeamY0;
                    // At the arch feet the clamped sample would sit about 1.2 cm above spring
                    // (sqrt(0.75² − 0.7499²)). The outer ends are therefore forced to exactly
                    // spring so they meet the face quads below.
                    if (oblouk && k == 2)
                    {
                        bi = spring;
                    }

                    if (oblouk && k == xs.Count - 2)
                    {
                        bo = spring;
                    }

                    // Both beam faces are panels from the soffit up to BeamY1, wound in opposite
                    // order for the left and right normals.
                    Geo.Panel(pi, new Vector3(xi, 0f, zb), new Vector3(xi, 0f, za), bo, BeamY1, bi, BeamY1,
                        Vector3.left, 4f);
                    Geo.Panel(pi, new Vector3(xo, 0f, za), new Vector3(xo, 0f, zb), bi, BeamY1, bo, BeamY1,
                        Vector3.right, 4f);
                    // The soffit normal is perpendicular to the segment in the y-z plane; on a
                    // flat stretch dir is (0, -(zb-za), 0), straight down.
                    var dir = new Vector3(0f, -(zb - za), bo - bi);
                    var nrm = dir.normalized;
                    pi.Quad(new Vector3(xi, bi, za), new Vector3(xo, bi, za), new Vector3(xo, bo, zb),
                        new Vector3(xi, bo, zb), nrm, new Vector2(0, za / 2), new Vector2(0.21f, za / 2),
                        new Vector2(0.21f, zb / 2), new Vector2(0, zb / 2)); // podhled oblouku
                }

                // Čela oblouku mezi patkou a výchozí výškou.
                foreach (var (z, s) in new[] { (zc - 0.75f, 1f), (zc + 0.75f, -1f) })
                {
                    // These quads fill between BeamY0 and spring at both feet, facing toward the
                    // bay centre: +z at the start and -z at the end.
                    pi.Quad(new Vector3(xi, BeamY0, z), new Vector3(xi, spring, z),
                        new Vector3(xo, spring, z), new Vector3(xo, BeamY0, z),
                        new Vector3(0f, 0f, s), Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                }

                pi.FlatRect(xi, z0, xo, z1, BeamY1, true, 2f);
                // One box collider spans the whole beam from BeamY0 to BeamY1, arch opening
                // included.
                ctx.Collider(new Vector3(2f, (BeamY0 + BeamY1) / 2f, zc), new Vector3(BeamT, BeamY1 - BeamY0, z1 - z0));
                // Every odd bay gets a pair of 0.01 m plates, one on each side of x = 2, 1 m
                // before the bay centre.
                if (i % 2 == 1)
                {
                    foreach (var s in new[] { -1f, 1f })
                    {
                        ctx.Mesh(PlateKey).SolidBox(new Vector3(2f + s * ((HalfWallT + 0.01f) / 2f), OutpostWall,
                            zc - 1f), new Vector3(0.01f, 0.16f, 0.1f));
                    }
                }
            }

            // The floor strip under the arcade, x 1.55–2.45 and 0.5 m past both ends, is blocked.
            ctx.Grid.Mark(Rect.MinMaxRect(1.55f, ArcZ0 - 0.5f, 2.45f, zEnd + 0.5f), Cell.Blocked);
            ctx.SoundClear = false;
            RailAround(ctx, plan, WoodKey, 1.95f, 0.07f, 0.025f);
            WallOutlets(ctx, plan, size);
            if (ret) { WallGrime(ctx, plan); WallTears(ctx, plan); }
            var xh = ctx.HalfW;
            var zh = ctx.HalfD;
            // The bin stays at least 6 m from both z ends. The first chair stands between 3 m from
            // the -z end and z = -4, and a second chair at x = 4.2 appears 60% of the time.
            FurnitureFactory.PlaceFixed(ctx, TrashBin(ctx),
                new Vector2(-xh + 1.1f, ctx.Range(-zh + 6f, zh - 6f)), ctx.Range(0f, 360f));
            FurnitureFactory.PlaceFixed(ctx, WoodChair(ctx),
                new Vector2(-xh + 1.0f, ctx.Range(-zh + 3f, -4f)), 90f + ctx.Range(-15f, 15f));
            if (ctx.Chance(0.6f))
            {
                FurnitureFactory.PlaceFixed(ctx, WoodChair(ctx),
                    new Vector2(4.2f, ctx.Range(-8f, 8f)), ctx.Range(0f, 360f));
            }
        }

        /// <summary>
        /// Lišta ve výšce <paramref name="y"/> kolem všech stěn; otvory, které zasahují do jejího pásu, přeruší.
        /// </summary>
        private static void RailAround(TileBuildContext ctx, WallPlan plan, string key, float y, float h, float proud)
        {
            // Faces shorter than 0.4 m get no rail.
            var m = ctx.Mesh(key);
            foreach (var face in plan.Faces)
            {
                if (face.Len < 0.4f)
                {
                    continue;
                }

                var cuts = new List<(float, float)>();
                foreach (var b in face.Openings)
                {
                    // Only openings that overlap the band from y to y+h cut the rail, each widened
                    // by 0.06 m on both sides.
                    if (b.Bottom > y + h || b.Top < y)
                    {
                        continue;
                    }

                    var c = face.Lateral(b.Center);
                    cuts.Add((c - b.Width / 2f - 0.06f, c + b.Width / 2f + 0.06f));
                }

                // Cuts are sorted by start. sn is a cursor that starts PanelLift in and jumps past
                // each cut's end without moving back. For example, a 5 m face with a cut (1, 2)
                // gets runs PanelLift..1 and 2..5-PanelLift.
                cuts.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                var sn = PanelLift;
                foreach (var (s0, s1) in cuts)
                {
                    RailRun(m, face, sn, Mathf.Min(s0, face.Len - PanelLift), y, h, proud);
                    sn = Mathf.Max(sn, s1);
                }

                RailRun(m, face, sn, face.Len - PanelLift, y, h, proud);
                // The whole face length is claimed in the band plus SlabD above and below,
                // openings included.
                plan.ClaimWall(face, 0f, face.Len, y - SlabD, y + h + SlabD);
            }
        }

        /// <summary>Odpadkový koš s gumovým okrajem.</summary>
        private static FurniturePiece TrashBin(TileBuildContext ctx)
        {
            var bin = new FurniturePiece("trash_bin");
            bin.Cylinder("rohner_bin", Vector3.zero, RiseH, 0.72f, 18, false, true);
            bin.Lathe("furn_rubber", new Vector3(0f, 0.64f, 0f), new[]
            {
                new Vector2(WallBand, 0f), new Vector2(0.255f, 0.06f), new Vector2(0.245f, 0.10f)
            }, 18, 0.004f);
            bin.Blob("furn_rubber", new Vector3(0f, 0.72f, 0f), new Vector3(HalfWallT, 0.06f, HalfWallT),
                seed: 61 + ctx.RangeInt(0, 50), relief: 0.12f);
            // The collision box runs from the floor to 0.76 m and is 0.5 m square.
            bin.Collide(new Vector3(0f, 0.38f, 0f), new Vector3(0.5f, 0.76f, 0.5f));
            return bin;
        }

        /// <summary>Dřevěná židle s čalouněným sedákem.</summary>
        private static FurniturePiece WoodChair(TileBuildContext ctx)
        {
            // Legs at ±0.18 m run from the floor to PlatH. Back posts rise from 0.46 to 0.98 m and
            // lean 4 cm back, carrying three slats at 0.66, 0.80 and 0.94 m.
            var f = new FurniturePiece("wood_chair");
            foreach (var x in new[] { -0.18f, 0.18f })
            {
                foreach (var z in new[] { -0.18f, 0.18f })
                {
                    f.Rod(WoodKey, new Vector3(x, 0f, z), new Vector3(x, PlatH, z), 0.016f, 8);
                }
            }

            f.BevelBox(WoodKey, new Vector3(0f, 0.45f, 0f), new Vector3(BeamT, 0.03f, BeamT), 0.006f);
            f.BevelBox("rohner_teal", new Vector3(0f, 0.485f, 0.01f),
                new Vector3(0.38f, SunPaintingChance, 0.36f), 0.012f); // sedák
            foreach (var x in new[] { -0.18f, 0.18f })
            {
                f.Rod(WoodKey, new Vector3(x, 0.46f, -0.18f), new Vector3(x, 0.98f, -0.22f), 0.016f, 8);
            }

            foreach (var y in new[] { 0.66f, 0.80f, 0.94f })
            {
                f.BevelBox(WoodKey, new Vector3(0f, y, -0.21f), new Vector3(0.38f, SunPaintingChance, PanelLift),
                    0.004f);
            }

            // One box covers the chair from the floor to 0.98 m.
            f.Collide(new Vector3(0f, 0.49f, 0f), new Vector3(BeamT, 0.98f, BeamT));
            return f;
        }

        #endregion

        #region Sloupy

        /// <summary>Mřížka sloupů na volném místě místnosti.</summary>
        private static bool PillarGrove(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Rooms of size zero get no grove.
            if ((int)size == 0)
            {
                return false;
            }

            // Up to 20 tries. A failed RandomRect ends the search, while a rect that hits an
            // opening or non-walkable ground only retries.
            for (var i = 0; i < 20; i++)
            {
                var a = ctx.RangeInt(2, 4);
                var b = ctx.RangeInt(2, 5);
                var col = ctx.Range(ColumnW, 0.75f);
                var st = ctx.Range(2.2f, 2.8f);
                // The footprint comes from pillar count, spacing and width: 3 pillars at 2.5 m
                // spacing and 0.6 m wide give 2*2.5+0.6 = 5.6 m.
                var w = (a - 1) * st + col;
                var d = (b - 1) * st + col;
                if (!RandomRect(ctx, w, d, ClosetW, out var r))
                {
                    return false;
                }

                // The rect grown by 0.6 m is checked against openings, and the rect grown by 0.1 m
                // must be walkable.
                if (plan.HitsOpening(Grow(r, 0.6f), 0.9f) || !ctx.Grid.IsWalkable(Grow(r, 0.1f)))
                {
                    continue;
                }

                for (var cx = 0; cx < a; cx++)
                {
                    for (var cz = 0; cz < b; cz++)
                    {
                        var x = r.xMin + col / 2f + cx * st;
                        var z = r.yMin + col / 2f + cz * st;
                        // Each pillar claims its cell with 0.1 m clearance on every side before it
                        // is built.
                        Claim(ctx, OccupancyGrid.RectFromCenter(x, z, col + 0.2f, col + 0.2f));
                        Pillar(ctx, x, z, col);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>Čtvercový sloup od podlahy ke stropu.</summary>
        private static void Pillar(TileBuildContext ctx, float cx, float cz, float s)
        {
            // The box is centred at half the height, so it spans floor to ceiling; only its sides
            // are drawn.
            var c = new Vector3(cx, ctx.H * 0.5f, cz);
            var sz = new Vector3(s, ctx.H, s);
            ctx.Mesh(ctx.WallKey).BoxSides(c, sz, ctx.WallV);
            ctx.Collider(c, sz);
        }

        #endregion

        #region Schodiště a dveře do nikam, chybějící kazety

        /// <summary>Schodiště u stěny, které končí ve stropě.</summary>
        private static bool StairToNowhere(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            var h = ctx.H;
            // One block per RiseH of ceiling height, rounded up; fewer than 6 means no stairs.
            var flights = Mathf.CeilToInt(h / RiseH);
            if ((int)size == 0 || flights < 6)
            {
                return false;
            }

            var hor = flights * Tread;
            for (var i = 0; i < 24; i++)
            {
                var face = PickFace(ctx, plan, 2.2f);
                if (face == null)
                {
                    return false;
                }

                var w = ctx.Range(ClosetW, 1.7f);
                if (face.Len < w + 1f)
                {
                    continue;
                }

                // The centre keeps half the width plus 0.5 m from both ends of the face. The
                // claimed rect reaches from CurbH to CurbH + hor + 0.1 out from the wall, with 0.1
                // m side margins.
                var sC = ctx.Range(w / 2f + 0.5f, face.Len - w / 2f - 0.5f);
                var rect = WallPlan.FaceRect(face, sC - w / 2f - 0.1f, sC + w / 2f + 0.1f, CurbH, CurbH + hor + 0.1f);
                if (plan.HitsOpening(rect, 0.6f) || !Claim(ctx, rect))
                {
                    continue;
                }

                var yaw = WallPlan.Yaw(face.A);
                for (var k = 0; k < flights; k++)
                {
                    // Block k sits (k+0.5) treads out, and its height is (flights − k) rises
                    // capped at h. The block at the wall reaches the ceiling, and each block
                    // further out is one rise lower; with 6 flights the heights are 6, 5, 4, 3, 2
                    // and 1 rises.
                    var top = Mathf.Min((flights - k) * RiseH, h);
                    var uc = CurbH + (k + 0.5f) * Tread;
                    ctx.Solid(ctx.WallKey, face.Point(sC, uc, top / 2f), new Vector3(w, top, Tread), yaw, true, true,
                        false, 1f);
                }

                ctx.Mesh(VoidKey).SolidBox(face.Point(sC, ColumnW, h + RiseH), new Vector3(w, 0.52f, 0.8f), yaw, 1f,
                    false, true); // otvor ve stropě nad schody
                // Ceiling panels are kept off the stair strip from CurbH to 0.95 m out.
                ctx.NoPanelZones.Add(WallPlan.FaceRect(face, sC - w / 2f, sC + w / 2f, CurbH, 0.95f));
                return true;
            }

            return false;
        }

        /// <summary>Dveře ve stěně, které nikam nevedou.</summary>
        private static bool DoorToNowhere(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Rooms lower than DoorH + 0.6 get no door.
            if (ctx.H < DoorH + 0.6f)
            {
                return false;
            }

            for (var i = 0; i < 30; i++)
            {
                var face = PickFace(ctx, plan, 2.5f);
                if (face == null)
                {
                    return false;
                }

                // The door needs a free 1.5 m span from the floor to DoorH + 0.15; s is its
                // centre.
                if (FindSpan(ctx, plan, face, 1.5f, 0f, DoorH + 0.15f, 0.3f, out var s0))
                {
                    var s = s0 + 0.75f;
                    // A 1.9 m wide patch 0.2 to 0.9 m in front of the door must be free floor,
                    // otherwise another face is tried.
                    var rect = WallPlan.FaceRect(face, s - 0.95f, s + 0.95f, 0.2f, 0.9f);
                    if (!ctx.Grid.IsFree(rect))
                    {
                        continue;
                    }

                    plan.ClaimWall(face, s0, s0 + 1.5f, 0f, DoorH + 0.15f);
                    var yaw = WallPlan.Yaw(face.A);
                    // The back slab is centred 0.025 m out from the wall at height 1.6, with size
                    // 1.5 × DoorH × SlabD.
                    var center = face.Point(s, 0.025f, 1.6f);
                    var dim = new Vector3(1.5f, DoorH, SlabD);
                    // FakeDoorStyle supplies the mesh keys for rim, back and edge pieces, plus the
                    // edge size and sideways offset jut.
                    var (rim, back, edge, edgeSize, jut) = FakeDoorStyle(ctx);
                    ctx.Mesh(back).SolidBox(center, dim, yaw);
                    FaceQuad(ctx.Mesh(rim), face, s - 0.75f, s + 0.75f, 0f, DoorH, 0.052f, true);
                    ctx.Collider(center, dim, yaw);
                    TrimBuilder.Frame(ctx.Mesh(ctx.Biome.TrimKey), face, s, 1.5f, 0f, DoorH, false);
                    // Závěsy dveří.
                    foreach (var z in new[] { 1.25f, 0.95f })
                    {
                        // The pieces sit 0.54 m plus jut to the right of the door centre and 0.085
                        // m off the wall.
                        ctx.Mesh(edge).SolidBox(face.Point(s + 0.54f + jut, 0.085f, z), edgeSize, yaw);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>Chybějící stropní kazety (násobky 0.6 m) na náhodném místě.</summary>
        private static bool MissingCeilingTiles(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Each row is a width × depth count of 0.6 m tiles; for example, row 5 gives 1.2 m ×
            // 1.8 m.
            int[,] kvm = { { 1, 2 }, { 2, 1 }, { 1, 3 }, { 3, 1 }, { 2, 2 }, { 2, 3 }, { 3, 2 } };
            var q = ctx.RangeInt(0, kvm.GetLength(0));
            var w = kvm[q, 0] * 0.6f;
            var d = kvm[q, 1] * 0.6f;
            // The hole keeps 0.3 m from every wall; a room too small for the hole plus margins
            // returns false.
            var x0 = -ctx.HalfW + 0.3f;
            var x1 = ctx.HalfW - 0.3f - w;
            var z0 = -ctx.HalfD + 0.3f;
            var z1 = ctx.HalfD - 0.3f - d;
            if (x1 < x0 || z1 < z0)
            {
                return false;
            }

            var x = ctx.Range(x0, x1);
            var z = ctx.Range(z0, z1);
            var y = ctx.H;
            // The void box is 0.52 m thick, with its bottom PanelLift below the ceiling height.
            ctx.Mesh(VoidKey).SolidBox(new Vector3(x + w / 2f, y - PanelLift + 0.26f, z + d / 2f),
                new Vector3(w, 0.52f, d), 0f, 1f, false, true);
            // Ceiling panels are kept out of the same rectangle.
            ctx.NoPanelZones.Add(new Rect(x, z, w, d));
            return true;
        }

        /// <summary>Jediný sloup na náhodném volném místě.</summary>
        private static bool LoneColumn(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // The column centre stays BrickUv from the side walls; a room no larger than that
            // returns false.
            var x0 = ctx.HalfW - BrickUv;
            var z0 = ctx.HalfD - BrickUv;
            if (x0 <= 0f || z0 <= 0f)
            {
                return false;
            }

            for (var t = 0; t < 30; t++)
            {
                // Up to 30 tries with a side of 0.75–1.1 m. The claim adds 0.1 m clearance all
                // round, and a failed claim retries.
                var s = ctx.Range(0.75f, 1.1f);
                var x = ctx.Range(-x0, x0);
                var z = ctx.Range(-z0, z0);
                if (!Claim(ctx, OccupancyGrid.RectFromCenter(x, z, s + 0.2f, s + 0.2f)))
                {
                    continue;
                }

                Pillar(ctx, x, z, s);
                return true;
            }

            return false;
        }

        #endregion
    }
}
