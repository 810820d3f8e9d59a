/*
 * Builds the geometry, colliders, lights, AI path nodes and scrap spawns for two kinds of
 * split-level tile: a flooded room with a raised dock, and a stair or ramp room. It also holds the
 * shared ceiling-light fixture and the lookup from a template object to its biome. Each builder
 * reads sizes from the TileBuildContext, pulls named meshes from it and appends quads and boxes,
 * usually pairing a visible solid with a collider of the same center and size. The stair builder
 * first lays out a (z, height) profile along the tile centerline, then derives treads, landings,
 * ceilings, rails and lights from that one list so they stay aligned. Perimeter wall calls in each
 * builder share one counter passed by ref.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Builds a slab spanning the tile with a circular hole of radius R centered at c. The slab
        /// has its top at y, its underside at y - 0.35, an inward wall lining the hole, and box
        /// colliders that leave the hole open. The ring around the hole is cut into angular wedges,
        /// each a quad running from the rim circle out to the tile boundary.
        /// </summary>
        static void PrSlabWithHole(TileBuildContext ctx, Vector3 c, float R, float y)
        {
            float hw = ctx.HalfW, hd = ctx.HalfD;
            // Texture divisor: UVs are world x and z divided by 2, so one texture repeat covers
            // two units.
            float g = 2f;
            const int n = 64;
            // Casts a ray in the XZ plane from c at angle a and returns where it meets the tile
            // rectangle, taking the smallest distance among the walls the ray heads toward.
            // Near-zero direction components are skipped so there is no division by them. Example:
            // c at the origin, hw = 5, hd = 3 and a = 0 give t = 5 and the point (5, 0, 0).
            Vector3 Edge(float a)
            {
                float co = Mathf.Cos(a), si = Mathf.Sin(a);
                float t = float.MaxValue;
                if (co > 1e-5f)
                {
                    t = Mathf.Min(t, (hw - c.x) / co);
                }

                if (co < -1e-5f)
                {
                    t = Mathf.Min(t, (-hw - c.x) / co);
                }

                if (si > 1e-5f)
                {
                    t = Mathf.Min(t, (hd - c.z) / si);
                }

                if (si < -1e-5f)
                {
                    t = Mathf.Min(t, (-hd - c.z) / si);
                }

                return new Vector3(c.x + co * t, 0f, c.z + si * t);
            }
            ;

            Vector3 Rim(float a) => new Vector3(
                    c.x + Mathf.Cos(a) * R,
                    0f,
                    c.z + Mathf.Sin(a) * R);
            ;

            Vector2 U(Vector3 d) => new Vector2(d.x / g, d.z / g);
            ;
            // Underside height, 0.35 below the top; the colliders below use the same thickness,
            // centered at y - 0.175.
            float b = y - 0.35f;
            var floor = ctx.Mesh(ctx.FloorKey);
            var ceiling = ctx.Mesh(ctx.CeilingKey);
            var wall = ctx.Mesh(ctx.WallKey);
            // The 64 evenly spaced angles are joined by the four corner bearings, so no wedge
            // spans a corner and the outer edge follows the rectangle instead of cutting its
            // corners off.
            var angles = new List<float>();
            for (int i = 0; i < n; i++)
            {
                angles.Add(i * 2f * Mathf.PI / n);
            }

            foreach (var (bx, bz) in new[] {
                (hw, hd),
                (-hw, hd),
                (-hw, -hd),
                (hw, -hd)
            })
            {
                float a = Mathf.Atan2(bz - c.z, bx - c.x);   // corner bearing
                // Atan2 returns -π..π; shifting negatives by 2π keeps every angle in 0..2π, so the
                // corners sort into one sweep with the even angles.
                angles.Add(a < 0f ? a + 2f * Mathf.PI : a);
            }

            angles.Sort();
            for (int i = 0; i < angles.Count; i++)
            {
                float a = angles[i];
                // The last wedge wraps from the largest angle back to the first angle plus 2π,
                // which closes the ring.
                float bb = i + 1 < angles.Count ? angles[i + 1] : angles[0] + 2f * Mathf.PI;
                // A corner bearing that coincides with one of the 64 angles would give a
                // zero-width wedge, so that wedge is skipped.
                if (bb - a < 0.0001f)
                {
                    continue;
                }

                var ri = Rim(a);
                var ro = Rim(bb);
                var ei = Edge(a);
                var eo = Edge(bb);
                var up = Vector3.up * y;
                var dn = Vector3.up * b;
                // The top faces up and the underside faces down, and both use the same world-based
                // UVs so neighbouring wedges line up.
                floor.Quad(ri + up, ro + up, eo + up, ei + up, Vector3.up, U(ri), U(ro), U(eo), U(ei));
                ceiling.Quad(ri + dn, ro + dn, eo + dn, ei + dn, Vector3.down, U(ri), U(ro), U(eo), U(ei));
                // The hole wall's normal uses the wedge's middle angle and points back toward c.
                // Its u coordinate is the angle times R (the arc length along the rim) divided by
                // g, so the texture runs on continuously around the hole.
                float mid = (a + bb) / 2f;
                wall.Quad(     // inward-facing wall around the hole
                    ri + dn, ri + up, ro + up, ro + dn,
                    new Vector3(-Mathf.Cos(mid), 0f, -Mathf.Sin(mid)),
                    new Vector2(a * R / g, b / g),
                    new Vector2(a * R / g, y / g),
                    new Vector2(bb * R / g, y / g),
                    new Vector2(bb * R / g, b / g));
            }

            // Colliders are x slices FloodSlab wide. The last slice is clamped to hw and may be
            // narrower, and the 0.001 margin keeps floating drift from adding a sliver slice at
            // the end.
            for (float bx = -hw; bx < hw - 0.001f; bx += FloodSlab)
            {
                float xb = Mathf.Min(hw, bx + FloodSlab);
                // Adds one floor-tagged collider filling this slice between z0 and z1 over the
                // slab thickness; spans under 0.02 are dropped.
                void Box(float z0, float z1)
                {
                    if (z1 - z0 < 0.02f)
                    {
                        return;
                    }

                    SafeTag(ctx.Collider(new Vector3((bx + xb) / 2f, y - 0.175f, (z0 + z1) / 2f),
                        new Vector3(xb - bx, 0.35f, z1 - z0), 0f, null).gameObject,
                        ctx.Biome.FloorTag);
                }

                // Distance from c.x to the nearest x in this slice, which is zero when the slice
                // contains c.x. Using the nearest x gives the widest the hole gets within the
                // slice, so the two boxes never cover any of it.
                float dxx = Mathf.Abs(Mathf.Clamp(c.x, bx, xb) - c.x);
                if (dxx >= R)
                {
                    Box(-hd, hd);
                }
                else
                {
                    float half = Mathf.Sqrt(R * R - dxx * dxx);    // hole z-extent in this slice
                    // Example: R = 3 and a slice whose nearest edge is 2 from c.x give half = √5 ≈
                    // 2.24, so the boxes stop 2.24 either side of c.z.
                    Box(-hd, c.z - half);
                    Box(c.z + half, hd);
                }
            }
        }

        /// <summary>
        /// Builds a tile whose lower level sits at Fl = -Drop with a bottom level Bot one unit
        /// deeper. A dock at height 0 runs along the north end, and a stair climbs from Bot up to
        /// the dock edge. The tile also gets pilings, two bands of perimeter wall, lights, AI nodes
        /// and scrap spawns.
        /// </summary>
        static void BuildPrFloodedTile(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            var bio = ctx.Biome;
            float H = ctx.H;
            float Dr = spec.Drop;
            float hw = ctx.HalfW;
            float hd = ctx.HalfD;
            float Fl = -Dr;
            float Bot = Fl - 1f;
            float T = 2f;
            float zBd = -hd + 4.6f;
            float zDock = hd - FloodBalcony;
            float dockEdge = hw - Inset;
            float ladderX = dockEdge - 3.6f;
            // The stair climbs from Bot to the dock at 0, so span = Drop + 1 is split into n equal
            // rises of at most 0.27. Example: Drop 4 gives span 5, n = ceil(18.5) = 19 and step ≈
            // 0.263.
            float span = -Bot;
            int n = Mathf.CeilToInt(span / 0.27f);
            float step = span / n;
            // The stair ends at the dock edge zDock, so its first tread starts n treads south of
            // it.
            float zArc = zDock - n * FloodTread;
            var floor = ctx.Mesh(ctx.FloorKey);
            var wall = ctx.Mesh(ctx.WallKey);
            var ceiling = ctx.Mesh(ctx.CeilingKey);
            var trim = ctx.Mesh("home_trim");
            PrFloodedFloor(ctx, Fl, zBd);  // fill floor with hole
            ceiling.FlatRect(-hw, -hd, hw, hd, H, false, T);              // drop-room box ceiling
            ctx.Collider(new Vector3(0f, H - RedTubeChance, 0f), new Vector3(spec.W, 0.12f, spec.D), 0f, null);
            floor.FlatRect(-hw, zDock, hw, hd, 0f, true, T);               // dock floor
            // The dock underside sits at -FloodSlab, and its collider spans from there up to 0,
            // making the dock a slab FloodSlab thick.
            ceiling.FlatRect(-hw, zDock, hw, hd, -FloodSlab, false, T);
            SafeTag(ctx.Collider(new Vector3(0f, -0.5f * FloodSlab, (zDock + hd) / 2f),
                new Vector3(spec.W, FloodSlab, hd - zDock), 0f, null).gameObject, bio.FloorTag);
            trim.Tube(new Vector3(-hw + Inset, -0.5f * FloodSlab, zDock), new Vector3(ladderX - 0.3f, -0.5f * FloodSlab, zDock),
                HbFrontEndZ, 16, false);
            // The bench runs along the dock edge from the west inset to just short of the stair,
            // and its center and length come from the same two x bounds. It is 1.1 tall, sitting
            // from 0 upward, and its 0.24 depth spans zDock to zDock + 0.24 on the dock.
            var bench = new Vector3((-hw + Inset + ladderX - 0.15f) / 2f, 0.55f, zDock + 0.12f);
            var benchSz = new Vector3(ladderX - 0.15f + hw - Inset, 1.1f, 0.24f);
            trim.SolidBox(bench, benchSz, 0f, 1f, true, false);
            // The bench, the stair treads and the ladder frame are all built while ctx.SoundClear
            // is true; it is reset before the walls are built.
            ctx.SoundClear = true;
            ctx.Collider(bench, benchSz, 0f, null);
            for (float x = -5f; x <= 3f; x += 4f)             // boardwalk pilings
            {
                foreach (float z in new[] {
                    -2f,
                    2.2f
                })
                {
                    // At each x (-5, -1 and 3), two full-height pilings run from Bot up to the
                    // ceiling at H.
                    var p = new Vector3(x, (Bot + H) / 2f, z);
                    wall.BoxSides(p, new Vector3(0.9f, H - Bot, 0.9f), T);
                    ctx.Collider(p, new Vector3(0.9f, H - Bot, 0.9f), 0f, null);
                }

                // A shorter piling, 1.8 in from the dock edge, reaches from Bot up to the dock
                // underside at -FloodSlab.
                var pp = new Vector3(x, (Bot - FloodSlab) / 2f, zDock + 1.8f);
                wall.BoxSides(pp, new Vector3(0.9f, -FloodSlab - Bot, 0.9f), T);
                ctx.Collider(pp, new Vector3(0.9f, -FloodSlab - Bot, 0.9f), 0f, null);
            }
            // Each tread is a solid box from Bot up to its top and shares its center and size with
            // its collider. The last tread (i = n - 1) tops out at Bot + n·step = 0, flush with
            // the dock.
            for (int i = 0; i < n; i++)
            {
                float yTop = Bot + (i + 1) * step;
                // x centers the stair between ladderX and dockEdge, whose 3.6 gap matches the 2 ×
                // 1.8 tread width.
                var c = new Vector3((ladderX + dockEdge) / 2f, (Bot + yTop) / 2f, zArc + (i + 0.5f) * FloodTread);
                var sz = new Vector3(2 * 1.8f, yTop - Bot, FloodTread);
                floor.SolidBox(c, sz, 0f, 1f, true, false);
                // A thin trim strip marks the south (front) edge of each tread, sitting just above
                // its top.
                trim.SolidBox(
                    new Vector3(c.x, yTop + 0.006f, c.z - sz.z / 2f + 0.03f), new Vector3(sz.x, 0.012f, RedTubeChance),
                    0f, 1f, true, false);
                SafeTag(ctx.Collider(c, sz, 0f, null).gameObject, bio.FloorTag);
            }
            Geo.Slab(
                ctx, trim, new Vector3(ladderX - 0.15f, 0f, zArc), new Vector3(ladderX - 0.15f, 0f, zDock),
                0.3f, Bot, Bot + step + 1.05f, 1.05f, true, 4f, 0f);           // ladder frame
            ctx.SoundClear = false;
            // wi is passed by ref, so each wall call starts from the value the previous call left.
            int wi = 0;
            // Each side gets a lower band starting at Fl, built with the lower door slots, and an
            // upper band starting at 0, built with the main door slots.
            BuildPerimeterWall(ctx, Side.South, ref wi, Fl, Dr, new List<Slot>(spec.LowerDoors.FindAll(k => k.Side == Side.South)));
            BuildPerimeterWall(ctx, Side.South, ref wi, 0f, H, new List<Slot>(spec.Doors.FindAll(k => k.Side == Side.South)));
            foreach (var s in new[] {
                Side.East,
                Side.West
            })
            {
                BuildPerimeterWall(ctx, s, ref wi, Fl, Dr, new List<Slot>(spec.LowerDoors.FindAll(k => k.Side == s)));
                BuildPerimeterWall(ctx, s, ref wi, 0f, H, new List<Slot>(spec.Doors.FindAll(k => k.Side == s)));
            }
            // The north lower band is FloodSlab shorter than the others, so it stops under the
            // dock slab.
            BuildPerimeterWall(
                ctx, Side.North, ref wi, Fl, Dr - FloodSlab, new List<Slot>(spec.LowerDoors.FindAll(k => k.Side == Side.North)));
            BuildPerimeterWall(ctx, Side.North, ref wi, 0f, H, new List<Slot>(spec.Doors.FindAll(k => k.Side == Side.North)));
            PrTunnelArch(ctx, -6.8f, Bot, Fl + 0.7f, 1.4f);
            // sc keeps counting across both loops, so the sconce names run lo0 and lo1, then hi2
            // through hi6.
            int sc = 0;
            foreach (float lx in new[] {
                -6.5f,
                3.5f
            })
            {
                FeatureFactory.PoolSconce(ctx, new Vector3(lx, Fl + 2.9f, -hd + Inset), Vector3.forward, "lo" + sc++);
            }

            // halogens on poles
            foreach ((Vector3 p, Vector3 fn) in new[]
            {
                (new Vector3(-hw + Inset, 2.2f, -1f), Vector3.right),
                (new Vector3(-2f, 2.2f, -hd + Inset), Vector3.forward),
                (new Vector3(4f, 2.2f, -hd + Inset), Vector3.forward),
                (new Vector3(2.5f, 3.0f, hd - Inset), Vector3.back),
                (new Vector3(-7f, 3.0f, hd - Inset), Vector3.back)
            })
            {
                FeatureFactory.PoolSconce(ctx, p, fn, "hi" + sc++);
            }

            ctx.Child("LightAnchor_T_amb0_fill", new Vector3(-3f, H - 0.3f, -3f), null);
            ctx.Child("LightAnchor_T_amb1_fill", new Vector3(3f, H - 0.3f, 1.5f), null);
            ctx.Child("LightAnchor_S_amb2_fill", new Vector3(-2f, -0.65f, zDock + 2.6f), null);
            // Marks the grid as blocked from the south end to 0.3 past the dock edge, leaving only
            // the rest of the dock open.
            ctx.Grid.Mark(Rect.MinMaxRect(-hw, -hd, hw, zDock + 0.3f), Cell.Blocked);
            var wPr = new WallPlan { H = H };
            wPr.Faces.AddRange(PrFaces(ctx, Side.North, spec.Doors, 0f));
            foreach (var s in new[] {
                Side.East,
                Side.West
            })
            {
                // East and west faces are clipped to the stretch beside the dock, from FloodSlab
                // past its edge to Inset short of the north end. A face is dropped when that
                // stretch is not longer than NarrowRampHalf.
                foreach (var f in PrFaces(ctx, s, spec.Doors, 0f))
                {
                    // The z of both face endpoints, read from its origin and from the point at its
                    // full length.
                    float a = f.O.z, b = f.Point(f.Len, 0f, 0f).z;
                    float csq = Mathf.Max(Mathf.Min(a, b), zDock + FloodSlab), csw = Mathf.Min(Mathf.Max(a, b), hd - Inset);
                    if (csw - csq > NarrowRampHalf)
                    {
                        wPr.Faces.Add(PrFace(s, ctx, csq, csw, 0f));
                    }
                }
            }
            FeatureFactory.ApplyPoolroomsTwoLevel(ctx, wPr);
            // The yaw is 90 degrees with up to 8 degrees of random jitter either way.
            FurnitureFactory.PlaceFixed(
                ctx, PoolroomsPieces.Lounger(ctx), new Vector2(3.2f, hd - 1.8f),
                90f + ctx.Range(-8f, 8f), 0f);   // lounger on dock
            foreach (float fbx in new[] {
                -6f,
                0f,
                5f
            })
            {
                // Three nodes on the lower level near the south wall.
                ctx.Child("AINode_S", new Vector3(fbx, Fl + 0.3f, -hd + 2.2f), null, 0).tag = "AINode";
            }

            foreach ((float nx, float nz) in new[]
            {
                (-7f, 0f),
                (-3f, 0f),
                (1f, 0f),
                (-3f, 4f),
                (1f, 7.5f),
                (-6.5f, 7.5f)
            })
            {
                // Six nodes spread over the bottom level at Bot.
                ctx.Child("AINode_S", new Vector3(nx, Bot + 0.3f, nz), null, 0).tag = "AINode";
            }

            // The node positions reuse the stair loop's formulas, so with n of 18 or more each
            // node sits 0.3 above the top of tread 3, 10 or 17.
            foreach (int ti in new[] {
                3,
                10,
                17
            })
            {
                ctx.Child(
                    "AINode_S", new Vector3((ladderX + dockEdge) / 2f, Bot + (ti + 1) * step + 0.3f, zArc + (ti + 0.5f) * FloodTread), null, 0).tag = "AINode";
            }

            foreach (float dxd in new[] {
                -6f,
                -1f,
                4f
            })
            {
                // Three nodes across the dock at its mid-depth.
                ctx.Child("AINode_S", new Vector3(dxd, 0.3f, (zDock + hd) / 2f), null, 0).tag = "AINode";
            }

            // Two spawns on the lower level and two on the dock, named ScrapSpawn_0_General to
            // ScrapSpawn_3_General and raised 0.2.
            int ss = 0;
            foreach (var sp in new[]
            {
                new Vector3(-6f, Fl, -hd + 2.5f),
                new Vector3(5f, Fl, -hd + 2f),
                new Vector3(-4f, 0f, hd - 2f),
                new Vector3(5.5f, 0f, hd - 2.5f)
            })
            {
                ctx.Child("ScrapSpawn_" + ss++ + "_General", sp + Vector3.up * 0.2f, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.2f;
            }
        }

        /// <summary>
        /// Builds a tile with an upper floor at 0 toward the south and a lower floor at -drop
        /// toward the north. The two are joined by a straight stair or, with the "ramp" tag, a 30
        /// degree ramp. The tile also gets walls, ceilings that follow the descent, rails, lights,
        /// AI nodes and a scrap spawn.
        /// </summary>
        static void BuildStairTile(TileBuildContext ctx)
        {
            var spec = ctx.Spec;
            float H = ctx.H;
            float drop = spec.Drop;
            float hw = ctx.HalfW;
            float hd = ctx.HalfD;
            bool ramp = spec.Tags.Contains("ramp");
            // Uses at least 4 steps, each with a rise of at most 0.26. Example: drop 3 gives 12
            // steps of 0.25.
            int steps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
            float rise = drop / steps;
            const float run = 0.34f;
            // Stairs split into 2 flights, or 3 when drop exceeds 6. occ is the run of all treads
            // plus 1.3 for each landing between flights. Example: 12 steps in 2 flights give
            // 12·0.34 + 1.3 = 5.38.
            int seg = ramp ? 1 : drop > 6f ? 3 : 2;
            float occ = steps * run + (seg - 1) * 1.3f;
            if (ramp)
            {
                // A 30 degree ramp needs a horizontal run of drop / tan 30 ≈ 1.73·drop; drop 3
                // gives about 5.2.
                occ = drop / Mathf.Tan(30f * Mathf.Deg2Rad);
            }

            // The run is centered in the tile depth, but stair padding is held to 2.5..6 and ramp
            // padding to at least 0.8. When those bounds apply, the run is off center.
            float pad = ramp ? Mathf.Max(0.8f, (spec.D - occ) / 2f) : Mathf.Clamp((spec.D - occ) / 2f, 2.5f, 6f);
            float uA = -hd;
            float uS = -hd + pad;
            float uE = uS + occ;
            ctx.UpperFloorMaxZ = uS;
            // The lower ceiling sits H above the lower floor, but never higher than -0.3. Example:
            // drop 3 with H 3.5 gives -0.3 rather than 0.5.
            float lowerCeil = Mathf.Min(-drop + H, -0.3f);
            // Ceiling height over a profile point: lowerCeil once the point is down at the lower
            // floor, otherwise H above the point.
            float Ceil(float p) => p <= -drop + 0.001f ? lowerCeil : p + H;
            var prof = new List<Vector2> {
                new Vector2(uA, 0f),
                new Vector2(uS, 0f)
            };  // (z,y) along centerline
            // Returns the walking-surface height at pz, interpolated linearly between profile
            // points; any pz past the last point gives -drop. It places the mid-run AI node.
            float StepTop(float pz)
            {
                for (int k = 1; k < prof.Count; k++)
                {
                    if (pz <= prof[k].x)
                    {
                        return Mathf.Lerp(prof[k - 1].y, prof[k].y, Mathf.InverseLerp(prof[k - 1].x, prof[k].x, pz));
                    }
                }

                return -drop;
            }

            // One entry per flight: its start z, the index of its first step overall, and its step
            // count.
            var runs = new List<(float z0, int first, int n)>();
            if (ramp)
            {
                prof.Add(new Vector2(uE, -drop));
            }
            else
            {
                float z = uS;
                int first = 0;
                for (int s = 0; s < seg; s++)
                {
                    // Each flight gets steps / seg steps and the last flight takes the remainder.
                    // Example: 13 steps in 3 flights give 4, 4 and 5.
                    int n = s == seg - 1 ? steps - first : steps / seg;
                    runs.Add((z, first, n));
                    z += n * run;
                    first += n;
                    // After a flight, the profile records where it ends at the height reached.
                    // Between flights, a second point 1.3 further at the same height forms a
                    // landing. For 2 flights the profile is uA, uS, flight end, landing end, uE,
                    // hd.
                    prof.Add(new Vector2(z, -first * rise));
                    if (s < seg - 1)
                    {
                        z += 1.3f;
                        prof.Add(new Vector2(z, -first * rise));
                    }
                }
            }

            prof.Add(new Vector2(hd, -drop));
            string fKey = ctx.FloorKey;
            string wKey = ctx.WallKey;
            string cKey = ctx.CeilingKey;
            // upper floor + wall over the drop + open floor under it
            ctx.Mesh(fKey).FlatRect(-hw, uA, hw, uS, 0f, true, 10f);
            // A vertical face at uS covers the drop from -drop up to 0, and the collider below
            // fills the whole block under the upper floor.
            ctx.Mesh(wKey).WallRect(
                new Vector3(0f, -drop, uS), Vector3.forward, -hw, hw, 0f, drop, 0f, 2f, drop);
            SafeTag(ctx.Collider(new Vector3(0f, -drop / 2f, (uA + uS) / 2f),
                new Vector3(spec.W, drop, uS - uA), 0f, null).gameObject, ctx.Biome.FloorTag);
            const float LowerFloor = .5f;

            // The lower floor spans from uS to the north end, with a 0.5-thick collider just
            // beneath it.
            ctx.Mesh(fKey).FlatRect(-hw, uS, hw, hd, -drop, true, 10f);
            SafeTag(ctx.Collider(
                    new Vector3(0f, -drop - LowerFloor / 2f, (uS + hd) / 2f), new Vector3(spec.W, LowerFloor, hd - uS),
                    0f, null).gameObject, ctx.Biome.FloorTag);
            // stairs
            if (ramp)
            {
                // g is the slope length. d is the unit normal of the ramp surface, perpendicular
                // to the downhill direction (0, -drop, occ).
                float g = Mathf.Sqrt(occ * occ + drop * drop);
                var d = new Vector3(0f, occ, drop).normalized;
                float ht = hw - Inset;
                ctx.Mesh(fKey).Quad(     // top face
                    new Vector3(-ht, 0f, uS), new Vector3(ht, 0f, uS), new Vector3(ht, -drop, uE),
                    new Vector3(-ht, -drop, uE),
                    d, new Vector2(-ht / 2f, 0f), new Vector2(ht / 2f, 0f), new Vector2(ht / 2f, g / 2f),
                    new Vector2(-ht / 2f, g / 2f));
                // The collider is a 0.5-thick slab, shifted half its thickness along -d so its top
                // lies on the ramp surface, and 0.36 longer than the slope. It is pitched by
                // atan2(drop, occ), which tilts its z axis downward toward +z like the ramp.
                var col = ctx.Collider(new Vector3(0f, -drop / 2f, (uS + uE) / 2f) - d * LowerFloor / 2f,
                    new Vector3(spec.W, LowerFloor, g + 0.36f), 0f, null);
                col.transform.localRotation = Quaternion.Euler(Mathf.Atan2(drop, occ) * Mathf.Rad2Deg, 0f, 0f);
                SafeTag(col.gameObject, ctx.Biome.FloorTag);
            }
            else
            {
                foreach ((float z0, int first, int n) in runs)
                {
                    for (int s = 0; s < n; s++)
                    {
                        // top is the step's height above the lower floor, so each box fills down
                        // to -drop. The first step sits one rise below the upper floor, and the
                        // last step of the last flight has top 0.
                        float top = drop - (first + s + 1) * rise;
                        if (top < 0.01f)
                        {
                            continue;  // riser meets the lower floor
                        }

                        var c = new Vector3(0f, -drop + top / 2f, z0 + (s + 0.5f) * run);
                        // Treads are HbFrontEndZ narrower than the tile.
                        var sz = new Vector3(spec.W - HbFrontEndZ, top, run);
                        ctx.Mesh(fKey).SolidBox(c, sz, 0f, 1f, true, false);
                        ctx.Collider(c, sz, 0f, null);
                    }
                }

                // Profile points 2 and 3, then 4 and 5, and so on bound each landing. The loop
                // stops before the uE–hd pair, and the landing height is turned into a height
                // above the lower floor.
                for (int li = 2; li + 1 < prof.Count - 1; li += 2)  // landing panels
                {
                    float z0 = prof[li].x;
                    float z1 = prof[li + 1].x;
                    float top = drop + prof[li].y;
                    var c = new Vector3(0f, -drop + top / 2f, (z0 + z1) / 2f);
                    var sz = new Vector3(spec.W - HbFrontEndZ, top, z1 - z0);
                    ctx.Mesh(fKey).SolidBox(c, sz, 0f, 1f, true, false);
                    SafeTag(ctx.Collider(c, sz, 0f, null).gameObject, ctx.Biome.FloorTag);
                }
            }

            int es = 0;
            // East and west walls get an empty opening list. The south upper band takes all main
            // doors, and the north band, starting at -drop, takes all lower doors.
            var allOpen = new List<Slot>();
            BuildPerimeterWall(ctx, Side.South, ref es, 0f, H, new List<Slot>(spec.Doors));
            BuildPerimeterWall(ctx, Side.North, ref es, -drop, H, new List<Slot>(spec.LowerDoors));
            foreach (var s in new[] {
                Side.East,
                Side.West
            })
            {
                BuildPerimeterWall(ctx, s, ref es, 0f, H, allOpen);
                BuildPerimeterWall(ctx, s, ref es, -drop, drop, allOpen);
            }

            // --- ceilings ---
            var ceil = ctx.Mesh(cKey);
            // Adds one ceiling piece per profile segment at the heights from Ceil, so the ceiling
            // steps and slopes with the stair; zero-length segments are skipped.
            for (int li = 1; li < prof.Count; li++)
            {
                float z0 = prof[li - 1].x;
                float z1 = prof[li].x;
                float c0 = Ceil(prof[li - 1].y);
                float c1 = Ceil(prof[li].y);
                if (z1 - z0 < 0.001f)
                {
                    continue;
                }

                if (Mathf.Abs(c1 - c0) < 0.001f)
                {
                    // Flat piece, with a 0.12-thick collider whose top lies on the ceiling plane.
                    ceil.FlatRect(-hw, z0, hw, z1, c0, false, 1.2f);
                    ctx.Collider(new Vector3(0f, c0 - .06f, (z0 + z1) / 2f),
                        new Vector3(spec.W, 0.12f, z1 - z0), 0f, null);
                }
                else
                {
                    // Sloped piece: the quad normal -d points down into the room, and v runs along
                    // the slope length at the same 1.2 divisor as the flat pieces. The collider is
                    // shifted 0.06 along -d and pitched by the segment's descent angle.
                    float len = Mathf.Sqrt((z1 - z0) * (z1 - z0) + (c1 - c0) * (c1 - c0));
                    var d = new Vector3(0f, z1 - z0, c0 - c1).normalized;  // perpendicular outward
                    ceil.Quad(
                        new Vector3(-hw, c0, z0), new Vector3(-hw, c1, z1), new Vector3(hw, c1, z1), new Vector3(hw, c0, z0), -d,
                        new Vector2(-hw / 1.2f, z0 / 1.2f), new Vector2(-hw / 1.2f, (z0 + len) / 1.2f),
                        new Vector2(hw / 1.2f, (z0 + len) / 1.2f), new Vector2(hw / 1.2f, z0 / 1.2f));
                    var col = ctx.Collider(new Vector3(0f, (c0 + c1) / 2f, (z0 + z1) / 2f) - d * .06f,
                        new Vector3(spec.W, 0.12f, len), 0f, null);
                    col.transform.localRotation = Quaternion.Euler(Mathf.Atan2(c0 - c1, z1 - z0) * Mathf.Rad2Deg, 0f, 0f);
                }
            }

            // --- rails ---
            var trim = ctx.Mesh("furn_wood");
            if (!ramp)
            {
                // Two rails, each set in twice Inset from its side, and built only for stairs.
                foreach (float rx in new[] {
                    -hw + Inset + Inset,
                    hw - Inset - Inset
                })
                {
                    FeatureFactory.HandrailBar(
                        trim, new Vector3(rx, 1.0f, uS - FloodSlab), new Vector3(rx, 1.0f, uS), 0.07f);
                    // After a short bar on the upper floor, bars follow each flight and landing
                    // from uS to uE at 1 above the profile; a final bar continues on the lower
                    // floor past uE.
                    for (int li = 2; li < prof.Count - 1; li++)
                    {
                        FeatureFactory.HandrailBar(
                            trim, new Vector3(rx, 1f + prof[li - 1].y, prof[li - 1].x),
                            new Vector3(rx, 1f + prof[li].y, prof[li].x), 0.07f);
                    }

                    FeatureFactory.HandrailBar(trim, new Vector3(rx, 1f - drop, uE), new Vector3(rx, 1f - drop, uE + FloodSlab), 0.07f);
                }
            }

            // lights
            StairFixture(ctx, 0f, (uA + uS) / 2f, H, false, false);
            // One fixture over each landing, H above it; the last fixture goes midway over the
            // lower floor at lowerCeil and is turned across for ramps.
            if (!ramp)
            {
                for (int li = 2; li + 1 < prof.Count - 1; li += 2)
                {
                    StairFixture(
                        ctx, 0f, (prof[li].x + prof[li + 1].x) / 2f, prof[li].y + H, false, false);
                }
            }

            StairFixture(ctx, 0f, (uE + hd) / 2f, lowerCeil, ramp, false);
            // AI nodes for monster pathing
            ctx.Child("AINode_S", new Vector3(0f, 0.3f, (uA + uS) / 2f), null, 0).tag = "AINode";
            // The mid-run node sits at the walking-surface height from StepTop.
            ctx.Child("AINode_S", new Vector3(0f, StepTop((uS + uE) / 2f) + 0.3f, (uS + uE) / 2f), null, 0).tag = "AINode";
            ctx.Child("AINode_S", new Vector3(0f, -drop + 0.3f, (uE + hd) / 2f), null, 0).tag = "AINode";
            // The spawn range is 1.5, or hw - 1 when that is smaller.
            ctx.Child("ScrapSpawn_0_General", new Vector3(0f, -drop + 0.2f, (uE + hd) / 2f), null, 0)
                .AddComponent<RandomScrapSpawn>().itemSpawnRange = Mathf.Min(1.5f, hw - 1f);
            // narrowramp poke-out
            if (spec.Tags.Contains("narrowramp"))
            {
                // On each side, a solid collider fills x from NarrowRampHalf to the inset bound,
                // over the full depth and from -drop to H. An inward wall at ±NarrowRampHalf and
                // end caps at both z ends face it, leaving a channel 2·NarrowRampHalf wide.
                foreach (float sx in new[] {
                    -1f,
                    1f
                })
                {
                    float iw = NarrowRampHalf;
                    float bound = hw - Inset;
                    ctx.Collider(
                        new Vector3(sx * (iw + bound) / 2f, (H - drop) / 2f, 0f),
                        new Vector3(bound - iw, H + drop, spec.D), 0f, null);
                    var m = ctx.Mesh(wKey);
                    m.WallRect(new Vector3(sx * iw, -drop, 0f), new Vector3(-sx, 0f, 0f), -hd, hd, 0f, H + drop, 0f, 2f,
                        ctx.WallV);
                    foreach (float std in new[] {
                        -1f,
                        1f
                    })      // end caps
                    {
                        m.WallRect(
                            new Vector3(sx * (iw + bound) / 2f, -drop, std * hd), new Vector3(0f, 0f, std), -(bound - iw) / 2f,
                            (bound - iw) / 2f, 0f, H + drop, 0f, 2f,
                            ctx.WallV);
                    }
                }
            }
        }

        /// <summary>
        /// Creates one AI node at p with the same name and tag as the inline nodes above.
        /// </summary>
        static void AiNode(TileBuildContext ctx, Vector3 p) => ctx.Child("AINode_S", p, null, 0).tag = "AINode";
        // --- ceiling/wall/floor fixtures ---
        internal static void StairFixture(
            TileBuildContext ctx, float x, float z, float ceilY, bool across = false,
            bool reach = false)
        {
            // Adds a ceiling panel centered at (x, z) just below ceilY, plus a light anchor; the
            // panel size is at least HbFrontEndZ.
            var bio = ctx.Biome;
            float pw = Mathf.Max(HbFrontEndZ, bio.PanelSize);
            var m = ctx.Mesh(bio.PanelKey);
            var shape = bio.Panels;
            if (shape == PanelShape.Square)
            {
                m.FlatRectUnit(x - pw / 2f, z - pw / 2f, x + pw / 2f, z + pw / 2f, ceilY - .01f, false);
            }
            else if (shape == PanelShape.Round)
            {
                // Round panels get a disc plus a trim ring 0.07 wide. The disc sits 0.012 below
                // ceilY, the ring 0.008 and the flat panels 0.01, each a hair under the ceiling
                // plane.
                m.Disc(x, z, ceilY - .012f, pw / 2f, 20, true);
                ctx.Mesh(bio.TrimKey).Ring(x, z, ceilY - .008f, pw / 2f, pw / 2f + .07f, 20, true);
            }
            else if (across)
            {
                m.FlatRectUnit(x - .6f, z - .3f, x + .6f, z + .3f, ceilY - .01f, false);
            }
            else
            {
                m.FlatRectUnit(x - .3f, z - .6f, x + .3f, z + .6f, ceilY - .01f, false);
            }

            // The anchor name is the prefix, then T when reach is set or S otherwise, then z in
            // tenths rounded (z = 2.54 gives 25). The anchor sits 0.03 under the ceiling.
            ctx.Child(
                LightAnchorPrefix + (reach ? "T" : "S") + Mathf.RoundToInt(z * 10f), new Vector3(x, ceilY - .03f, z), null);
        }

        // --- template recognition ---
        public static bool IsTemplate(GameObject go) => go != null && TemplateSet.Contains(go);
        public static BiomeDef BiomeOf(GameObject go)
        {
            if (go == null)
            {
                return null;
            }

            // Registered templates map directly to their biome. Otherwise the name part before the
            // first underscore is looked up, so "abc_12" looks up "abc"; a name with no
            // underscore, or one starting with one, gives null.
            if (TemplateBiome.TryGetValue(go, out var b))
            {
                return b;
            }

            int u = go.name.IndexOf('_');
            return u > 0 ? BiomeLibrary.Find(go.name.Substring(0, u)) : null;
        }
    }
}
