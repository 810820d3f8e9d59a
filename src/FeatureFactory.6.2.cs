/*
 * Builds procedural home-interior details for one tile: ceiling fixtures, a closet door, a
 * carpeted stair run, a high window, furred-out walls with cuts, and the budgeted passes that
 * decide how many wall and structure pieces a room gets. Pieces avoid each other through state
 * they share: ctx.NoPanelZones keeps ceiling fixtures apart, ctx.Grid marks floor cells, and the
 * WallPlan's wall claims keep wall pieces apart. HomeStructure runs before HomeWallDetails; it
 * sets ctx.HomeDetailTarget and counts its pieces in ctx.HomeDetails, and HomeWallDetails then
 * fills up to that same target. Wall placements find room by sampling perimeter faces every 0.1 m
 * in FreeSpans, and PickSpan picks one of the longest runs and trims it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Authored warehouse prop placement.
    /// </summary>
    internal static partial class FeatureFactory
    {
        /// <summary>Smoke detector and register grille in the ceiling panels.</summary>
        private static void CeilingDetails(TileBuildContext ctx)
        {
            // All ceiling pieces hang from h, the ceiling height, and use the chosen spot's x and
            // y as world x and z.
            float h = ctx.H;
            // The detector uses the Tread constant as its chance, and it also needs CeilingSpot to
            // claim a ceiling patch with 0.5 m half-clearance.
            if (ctx.Chance(Tread) && CeilingSpot(ctx, 0.5f, out Vector2 s))
            {
                // Two plate cylinders make the housing: a lower body, and a thinner, wider disc
                // right under the ceiling.
                ctx.Mesh(PlateKey).Cylinder(new Vector3(s.x, h - 0.045f, s.y), 0.075f, 0.045f, 18, false, true, 1f);
                ctx.Mesh(PlateKey).Cylinder(new Vector3(s.x, h - 0.012f, s.y), 0.085f, 0.012f, 18, false, true, 1f);
                // The LED goes into its own MeshBuilder rather than the shared plate mesh, so it
                // can become a separate GameObject under the object that carries LedBlink.
                MeshBuilder mb = new();
                // The disc sits 0.035 m off centre in x, just below the body's lower face, so it
                // shows from the floor.
                mb.Disc(s.x + 0.035f, s.y, h - 0.0465f, 0.006f, 8, true);
                GameObject sensor = ctx.Child(SmokeLedName, Vector3.zero, null, 0);
                GameObject led = ctx.Child("Mesh_home_led_red", Vector3.zero, sensor, 0);
                // The mesh name starts with the tile root's name, so each tile's LED mesh has its
                // own name.
                led.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_SmokeLed"));
                led.AddComponent<MeshRenderer>();
                sensor.AddComponent<LedBlink>();
            }
            // The register grille is a separate 50% roll, and it needs a larger 0.7 m
            // half-clearance patch than the detector.
            if (ctx.Chance(0.5f) && CeilingSpot(ctx, 0.7f, out Vector2 p))
            {
                // wide picks the orientation: a wide grille is 0.6 m along x by 0.34 m along z,
                // and a narrow one is the reverse.
                bool wide = ctx.Chance(0.5f);
                float hx = wide ? 0.3f : 0.17f;
                float hz = wide ? 0.17f : 0.3f;
                // The plate extends 0.02 m past the grille on each side; for a wide grille that is
                // 0.64 by 0.38 m. It is 0.016 m thick and centred 0.008 m down, so its top meets
                // the ceiling.
                ctx.Mesh(PlateKey).SolidBox(new Vector3(p.x, h - 0.008f, p.y), new Vector3(2 * hx + 0.04f, 0.016f, 2 * hz + 0.04f), 0f, 1f, false, true);
                MeshBuilder mb = ctx.Mesh("home_register");
                if (wide)
                {
                    // The grille quad sits at h - 0.017, just under the plate's underside at h -
                    // 0.016, and faces down. In this branch u runs along x, the long side.
                    mb.Quad(new Vector3(p.x - hx, h - 0.017f, p.y - hz), new Vector3(p.x - hx, h - 0.017f, p.y + hz),
                        new Vector3(p.x + hx, h - 0.017f, p.y + hz), new Vector3(p.x + hx, h - 0.017f, p.y - hz),
                        Vector3.down, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                    // Returning here is fine because the grille is the method's last step. The
                    // narrow branch below draws the same quad with the UVs turned a quarter, so u
                    // again follows the long side, which is z there.
                    return;
                }
                mb.Quad(new Vector3(p.x - hx, h - 0.017f, p.y - hz), new Vector3(p.x - hx, h - 0.017f, p.y + hz),
                    new Vector3(p.x + hx, h - 0.017f, p.y + hz), new Vector3(p.x + hx, h - 0.017f, p.y - hz),
                    Vector3.down, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
            }
        }

        /// <summary>Pick and claim a free patch of ceiling away from the walls.</summary>
        private static bool CeilingSpot(TileBuildContext ctx, float clear, out Vector2 p)
        {
            // Up to 12 random samples are tried; each one is independent of the others.
            for (int i = 0; i < 12; i++)
            {
                // The candidate is inset by BrickUv from every wall in both axes.
                p = new Vector2(ctx.Range(-ctx.HalfW + BrickUv, ctx.HalfW - BrickUv),
                    ctx.Range(-ctx.HalfD + BrickUv, ctx.HalfD - BrickUv));
                // The zone is a square of side 2 * clear in the x–z plane, centred on the
                // candidate.
                Rect zone = new(p.x - clear, p.y - clear, 2 * clear, 2 * clear);
                bool taken = false;
                // A candidate is rejected if it overlaps any existing zone. These include other
                // fixtures, furred walls and stair runs.
                foreach (Rect z in ctx.NoPanelZones)
                {
                    if (z.Overlaps(zone))
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                {
                    // Claiming by adding the zone is what keeps fixtures placed later away from
                    // this one.
                    ctx.NoPanelZones.Add(zone);
                    return true;
                }
            }
            // After 12 failures p is zeroed and false is returned, so callers must check the
            // result before using p.
            p = Vector2.zero;
            return false;
        }

        /// <summary>Closet run in free wall: louvered door+frame in front, casing above, knob pull.</summary>
        private static bool ClosetDoor(TileBuildContext ctx, WallPlan plan, bool shift, int variant)
        {
            // Each of the 10 tries may pick a different face. A floor zone that is not walkable
            // just moves on to the next try.
            for (int tries = 0; tries < 10; tries++)
            {
                WallFace face = PickFace(ctx, plan, BeamY0, false);
                // A null face means PickFace found nothing usable, so the search ends at once
                // instead of retrying.
                if (face == null)
                {
                    return false;
                }
                // The span is the door width plus 0.09 m of casing on each side, and it must be
                // free from the floor up to 3.19 m; a is where it starts.
                if (FindSpan(ctx, plan, face, ClosetW + 0.18f, 0f, 3.19f, Tread, out float a))
                {
                    // The door leaf starts 0.09 m into the span, after the left casing.
                    float x0 = a + 0.09f, x1 = x0 + ClosetW;
                    // The floor in front of the door, 0.1 m wider on each side and from CurbH to
                    // 1.1 m out, must be walkable; otherwise the door could open onto blocked
                    // floor.
                    Rect zone = WallPlan.FaceRect(face, x0 - 0.1f, x1 + 0.1f, CurbH, 1.1f);
                    if (!ctx.Grid.IsWalkable(zone))
                    {
                        continue;
                    }
                    // The claim covers the full span including both casings, so later wall pieces
                    // keep clear of the trim.
                    plan.ClaimWall(face, a, x1 + 0.09f, 0f, 3.19f);
                    // Only the non-shift build reserves the floor zone on the grid.
                    if (!shift)
                    {
                        ctx.Grid.Mark(zone, Cell.Reserved);
                    }
                    // The leaf is either the plain door or the louvered mesh, chosen by a coin
                    // flip.
                    string leaf = ctx.Chance(0.5f) ? HomeDoorKey : HomeLouverKey;
                    // In shift mode all three builders come from ctx.ShiftMesh for the given
                    // variant instead of the tile's shared meshes.
                    MeshBuilder wd = shift ? ctx.ShiftMesh(variant, leaf) : ctx.Mesh(leaf);
                    MeshBuilder tr = shift ? ctx.ShiftMesh(variant, ctx.Biome.TrimKey) : ctx.Mesh(ctx.Biome.TrimKey);
                    MeshBuilder br = shift ? ctx.ShiftMesh(variant, BrassKey) : ctx.Mesh(BrassKey);
                    FaceQuad(wd, face, x0, x1, 0f, ClosetH, 0.035f, true);
                    FaceOutline(tr, face, x0 - 0.09f, x1 + 0.09f, 0f, 3.19f, 0.09f, 0.025f);
                    // The knob goes 0.12 m in from one side of the leaf, chosen at random, at 1.22
                    // m high and 0.07 m out.
                    float px = ctx.Chance(0.5f) ? x1 - 0.12f : x0 + 0.12f;
                    br.Cylinder(face.Point(px, 0.07f, 1.22f), 0.04f, 0.06f, 10, true, true, 1f);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Carpeted straight stair run along a free wall: one tread block per rise,
        /// balusters and a handrail.</summary>
        private static bool CarpetStairs(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H;
            // There is one step per rise, rounded up, so the last step may be shorter. For
            // example, H = 3.0 with a RiseH of 0.2 gives 15 steps, and run = 15 * BeamT.
            int steps = Mathf.CeilToInt(H / RiseH);
            float run = steps * BeamT;
            for (int tries = 0; tries < 16; tries++)
            {
                WallFace face = PickFace(ctx, plan, run + ClosetW, true);
                if (face == null)
                {
                    return false;
                }
                // The run's start is random but keeps 0.6 m clear of each face end.
                float a = ctx.Range(0.6f, face.Len - run - 0.6f);
                // The wall must be free for the full height along the run, because the stair
                // climbs to the ceiling.
                if (!plan.WallFree(face, a, a + run, 0f, H, 0.3f, 0.12f))
                {
                    continue;
                }
                // The floor footprint extends from 0.02 to 1.77 m off the wall, with 0.1 m of
                // margin at each end of the run.
                Rect zone = WallPlan.FaceRect(face, a - 0.1f, a + run + 0.1f, 0.02f, 1.77f);
                if (!Claim(ctx, zone))
                {
                    continue;
                }
                plan.ClaimWall(face, a, a + run, 0f, H);
                float yaw = WallPlan.Yaw(face.A);
                MeshBuilder st = ctx.Mesh(ctx.FloorKey);
                MeshBuilder cv = ctx.Mesh(ctx.Biome.TrimKey);
                MeshBuilder rail = ctx.Mesh(WoodKey);
                // ax is the distance from the face to the centre of each 1.5 m deep tread block.
                float ax = CurbH + 0.62f;
                for (int s = 0; s < steps; s++)
                {
                    // Each step is a solid block from the floor to its own top, (s + 1) * RiseH,
                    // capped at H. The block is centred at top / 2, so its height equals top.
                    float top = Mathf.Min((s + 1) * RiseH, H);
                    float c = a + (s + 0.5f) * BeamT;
                    st.SolidBox(face.Point(c, ax, top / 2f), new Vector3(BeamT, top, 1.5f), yaw, 1f, true, false);
                    // Every tread block gets a matching collider, so the stair can be walked on.
                    ctx.Collider(face.Point(c, ax, top / 2f), new Vector3(BeamT, top, 1.5f), yaw);
                    // A thin trim slab 1.54 m out matches the height of each step.
                    cv.SolidBox(face.Point(c, 1.54f, top / 2f), new Vector3(BeamT, top, 0.04f), yaw, 1f, false, false);
                    // A baluster is placed on every other step, and only when its top stays about
                    // 0.1 m below the ceiling.
                    if (s % 2 == 0 && top + 1.0f < H - 0.1f)
                    {
                        rail.Cylinder(face.Point(c, 1.44f, top), 0.025f, 0.95f, 8, false, false, 1f);
                    }
                }
                // The newel post at the foot of the run gets its own collider.
                rail.SolidBox(face.Point(a + 0.08f, 1.44f, 0.62f), new Vector3(CurbT, 1.24f, CurbT), yaw, 1f, true, false);
                ctx.Collider(face.Point(a + 0.08f, 1.44f, 0.62f), new Vector3(CurbT, 1.24f, CurbT), yaw);
                // The handrail climbs RiseH per BeamT of run. ucut stops it at the point along the
                // run where that climb reaches H - 1.15, or at the end of the run if that comes
                // first.
                float ucut = Mathf.Min(run, (H - 1.15f) / RiseH * BeamT);
                Vector3 h0 = face.Point(a + 0.08f, 1.44f, BrickUv);
                // The end height follows the same slope: it starts at BrickUv and rises ucut /
                // BeamT * RiseH.
                Vector3 h1 = face.Point(a + ucut, 1.44f, BrickUv + ucut / BeamT * RiseH);
                Bar(rail, h0, h1, 0.06f);
                // xT0 marks the last DoorH of the run, or the whole run if the run is shorter.
                float xT0 = Mathf.Max(a, a + run - DoorH);
                // A void-material box is centred 0.6 m above the ceiling over the top end of the
                // run.
                Vector3 c0 = face.Point((xT0 + a + run) / 2f, ax, H + 0.6f);
                ctx.Mesh(VoidKey).SolidBox(c0, new Vector3(a + run - xT0, 1.24f, 1.6f), yaw, 1f, false, true);
                // The stair footprint, plus 0.5 m at each end and out to 2.1 m, becomes a no-panel
                // zone so CeilingSpot keeps fixtures off it.
                ctx.NoPanelZones.Add(WallPlan.FaceRect(face, a - 0.5f, a + run + 0.5f, 0f, 2.1f));
                return true;
            }
            return false;
        }

        /// <summary>Square handrail tube of thickness t from p0 to p1.</summary>
        internal static void HandrailBar(MeshBuilder mb, Vector3 p0, Vector3 p1, float t)
        {
            Bar(mb, p0, p1, t);
        }

        /// <summary>
        /// Sweeps a square section along p0→p1. u is horizontal and perpendicular to the bar, and v
        /// is perpendicular to both, so the section stays level.
        /// </summary>
        private static void Bar(MeshBuilder mb, Vector3 p0, Vector3 p1, float t)
        {
            Vector3 d = (p1 - p0).normalized;
            Vector3 u = Vector3.Cross(Vector3.up, d).normalized * (t / 2f);
            Vector3 v = Vector3.Cross(d, u).normalized * (t / 2f);
            Vector3[] ring = { -u - v, u - v, u + v, -u + v };
            for (int k = 0; k < 4; k++)
            {
                // The four side quads leave both ends open. Each side's normal is the normalized
                // sum of its two corner offsets, which points straight out of that side.
                Vector3 a = ring[k], b = ring[(k + 1) % 4];
                Vector3 n = (a + b).normalized;
                mb.Quad(p0 + a, p1 + a, p1 + b, p0 + b, n,
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
            }
        }

        /// <summary>Tall rooms only: a high window band with trim and a center mullion.</summary>
        private static bool BasementWindow(TileBuildContext ctx, WallPlan plan)
        {
            // The window band sits at 2.67–3.53 m, so lower rooms are skipped.
            if (ctx.H < 3.75f)
            {
                return false;
            }
            for (int tries = 0; tries < 8; tries++)
            {
                WallFace face = PickFace(ctx, plan, 2.7f, true);
                if (face == null)
                {
                    return false;
                }
                // The span is 1.86 m: 1.7 m of glass plus 0.08 m of trim on each side.
                if (FindSpan(ctx, plan, face, 1.86f, 2.67f, 3.53f, 0.3f, out float a))
                {
                    float x0 = a + 0.08f, x1 = x0 + 1.7f;
                    plan.ClaimWall(face, a, x1 + 0.08f, 2.67f, 3.53f);
                    FaceQuad(ctx.Mesh(HomeWindowKey), face, x0, x1, 2.75f, 3.45f,
                        0.012f, true);
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), face, x0 - 0.08f, x1 + 0.08f,
                        2.67f, 3.53f, 0.08f, 0.03f);
                    // The mullion is 0.04 m wide and centred at x0 + 0.85, the middle of the 1.7 m
                    // glass.
                    FaceQuad(ctx.Mesh(ctx.Biome.TrimKey), face, x0 + 0.85f - 0.02f, x0 + 0.85f + 0.02f,
                        2.75f, 3.45f, 0.02f, false);
                    return true;
                }
            }
            return false;
        }



        // ---- home structure -------------------------------------------------------

        /// <summary>Offsets a face's plane by d meters along its normal.</summary>
        private static WallFace Shifted(WallFace f, float d)
        {
            // Only the origin moves; the normal, axis, length and perimeter flag are copied
            // unchanged.
            return new WallFace { O = f.O + f.N * d, N = f.N, A = f.A, Len = f.Len, Perimeter = f.Perimeter };
        }

        /// <summary>The perimeter face whose normal points along n.</summary>
        private static WallFace PerimFace(WallPlan plan, Vector3 n)
        {
            // A dot product above 0.9 allows about 25° of deviation. Find returns the first match,
            // or null if no perimeter face matches.
            return plan.Faces.Find(f => f.Perimeter && Vector3.Dot(f.N, n) > 0.9f);
        }

        /// <summary>How many of the stacked detail plates the room leaves room for.</summary>
        private static int HomeDetailTarget(TileBuildContext ctx)
        {
            TileSpec t = ctx.Spec;
            // Small rooms (tagged or under 40 m²) get the lowest range, halls get the middle
            // range, and all other rooms get the highest.
            return t.Tags.Contains("small") || t.W * t.D < 40f
                ? ctx.RangeInt(1, 3)
                : t.Tags.Contains("hall") ? ctx.RangeInt(2, 5) : ctx.RangeInt(3, 6);
        }

        /// <summary>The structure pass: tagged room shapes, built-ins and niches, then the
        /// ceiling slot.</summary>
        private static void HomeStructure(TileBuildContext ctx, WallPlan plan)
        {
            TileSpec t = ctx.Spec;
            // The target is set before any piece is counted, and HomeWallDetails reuses it.
            ctx.HomeDetailTarget = HomeDetailTarget(ctx);
            if (t.Tags.Contains("greatroom"))
            {
                GreatRoomWalls(ctx, plan);
                // A great room or media room counts as three details, so it uses up most of the
                // budget.
                ctx.HomeDetails += 3;
            }
            if (t.Tags.Contains("mediaroom"))
            {
                MediaRoomWalls(ctx, plan);
                ctx.HomeDetails += 3;
            }
            if (t.Tags.Contains("bumpcloset"))
            {
                BumpCloset(ctx, plan);
                ctx.HomeDetails += 1;
            }
            if (t.Tags.Contains("livingnook"))
            {
                LivingNook(ctx);
                ctx.HomeDetails += 1;
            }
            // structural details stack up to a target scaled by footprint and room tags
            bool small = t.Tags.Contains("small") || t.W * t.D < 40f;
            bool lounge = t.Tags.Contains("lounge") || t.Tags.Contains("large");
            // Each entry holds the tag key, the builder, and whether the piece may be used in this
            // room at all.
            List<(string, Func<bool>, bool)> structure = new List<(string, Func<bool>, bool)>
            {
                ("builtin", () => Builtin(ctx, plan), lounge || t.Tags.Contains("builtin")),
                ("bays", () => Bays(ctx), !small && !t.Tags.Contains("hall")),
                ("niches", () => Niches(ctx, plan), true),
                ("recessframes", () => RecessFrames(ctx, plan), !small)
            };
            // bounded so a small room's random stack can't take the whole target and
            // starve the ceiling slot
            int structures = 0;
            // Structures are capped at 2, and at target - 1. With a target of 1 the cap is 0 and
            // none are placed.
            int structureCap = Mathf.Min(2, ctx.HomeDetailTarget - 1);
            foreach ((string, Func<bool>, bool) p in Ordered(ctx, structure))
            {
                string key = p.Item1;
                Func<bool> run = p.Item2;
                bool fits = p.Item3;
                // The loop also stops once HomeDetails reaches target - 1, leaving one slot for
                // the ceiling or wall details.
                if (structures >= structureCap || ctx.HomeDetails >= ctx.HomeDetailTarget - 1)
                {
                    break;
                }
                // Tagged pieces are rolled at 0.85 and others at 0.3. The builder runs only if
                // fits and the roll pass, and a piece counts only if its builder returns true.
                if (fits && ctx.Chance(t.Tags.Contains(key) ? 0.85f : 0.3f) && run())
                {
                    structures++;
                    ctx.HomeDetails += 1;
                }
            }
            // ceiling slot: beams or a tray, whichever the tags favour tried first
            bool reserved = t.InteriorWalls.Exists(w => w.Height <= 0f);
            if (!reserved && !small && !t.Tags.Contains("stairs") && !t.Tags.Contains("hall") &&
                !t.Tags.Contains("authored") && !ctx.HomeCeiling && ctx.HomeDetails < ctx.HomeDetailTarget)
            {
                // Beams go first when the room is tagged beam, or on a coin flip when it is not
                // tagged tray.
                bool oddBeam = t.Tags.Contains("beam") || (!t.Tags.Contains("tray") && ctx.Chance(0.5f));
                // Untagged rooms use the constants CurbH and WallBand as their chances here.
                float beamChance = t.Tags.Contains("beam") ? 0.85f : lounge ? 0.3f : CurbH;
                float trayChance = t.Tags.Contains("tray") ? 0.85f : lounge ? WallBand : 0.1f;
                // At most two attempts are made, one beams and one tray, and the loop ends after
                // the first success because HomeCeiling is set.
                for (int p = 0; p < 2 && !ctx.HomeCeiling; p++)
                {
                    // first is true when this pass is the beam pass. For example, with oddBeam
                    // true, p = 0 tries beams and p = 1 tries the tray.
                    bool first = (p == 0) == oddBeam;
                    if (ctx.Chance(first ? beamChance : trayChance) &&
                        (first ? Beams(ctx) : Tray(ctx, t.Tags.Contains("tray") ? 0.6f : OutpostWall)))
                    {
                        ctx.HomeCeiling = true;
                        ctx.HomeDetails += 1;
                    }
                }
            }
        }

        /// <summary>Wall pieces - bifold closet, frames, shutter, heater and long vent - up
        /// to the room's detail target.</summary>
        private static void HomeWallDetails(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            TileSpec t = ctx.Spec;
            bool hall = t.Tags.Contains("hall");
            // Small here comes from the size argument, not from the tags and area the structure
            // pass uses.
            bool small = size == TileSize.Small;
            // keep the target the structure pass set, if it ran
            if (ctx.HomeDetailTarget == 0)
            {
                ctx.HomeDetailTarget = HomeDetailTarget(ctx);
            }
            List<(string, Func<bool>, bool)> all = new List<(string, Func<bool>, bool)>
            {
                ("bifold", () => BifoldCloset(ctx, plan), !small),
                ("frames", () => FrameRow(ctx, plan), !small),
                ("shutter", () => ShutterWindow(ctx, plan), !small && !hall),
                ("heater", () => HeaterFins(ctx, plan), true),
                ("longvent", () => LongVent(ctx, plan), true)
            };
            foreach ((string, Func<bool>, bool) p in Ordered(ctx, all))
            {
                string key = p.Item1;
                Func<bool> run = p.Item2;
                bool fits = p.Item3;
                if (ctx.HomeDetails >= ctx.HomeDetailTarget)
                {
                    break;
                }
                // Tagged pieces are always attempted. Because of the short-circuit, they also skip
                // the 0.8 roll, which changes how many random draws the stream consumes.
                if (fits && (t.Tags.Contains(key) || ctx.Chance(0.8f)) && run())
                {
                    ctx.HomeDetails++;
                }
            }
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: {ctx.HomeDetails} of {ctx.HomeDetailTarget} detail(s).");
        }

        /// <summary>Shuffles so personality-chosen types are placed first; the rest still
        /// stack in a random order behind them.</summary>
        private static List<(string, Func<bool>, bool)> Ordered(TileBuildContext ctx,
            List<(string, Func<bool>, bool)> all)
        {
            // The tagged and untagged entries are split by their key, and together they keep every
            // entry exactly once.
            List<(string, Func<bool>, bool)> pick = all.FindAll(k => ctx.Spec.Tags.Contains(k.Item1));
            List<(string, Func<bool>, bool)> rest = all.FindAll(k => !ctx.Spec.Tags.Contains(k.Item1));
            // Each group is shuffled on its own, then tagged entries go first. The two Shuffle
            // calls always consume random draws in this order.
            Shuffle(ctx, pick);
            Shuffle(ctx, rest);
            pick.AddRange(rest);
            return pick;
        }

        /// <summary>The balcony room's counterpart of HomeWallDetails: frames, bifold closet,
        /// long vent and shutter, on their own random stream.</summary>
        internal static void HomeBalconyDetails(TileBuildContext ctx, WallPlan plan)
        {
            // Runs on its own random stream, seeded with a fixed value, so the balcony's choices
            // do not shift the tile's main stream.
            ctx.OwnStream(4251260, () =>
            {
                // The balcony sets its own target; any target set earlier is overwritten.
                ctx.HomeDetailTarget = ctx.RangeInt(3, 5);
                List<(string, Func<bool>, bool)> all = new List<(string, Func<bool>, bool)>
                {
                    ("frames", () => FrameRow(ctx, plan, 1, null), true),
                    ("bifold", () => BifoldCloset(ctx, plan, null, -1f), true),
                    ("longvent", () => LongVent(ctx, plan), true),
                    ("shutter", () => ShutterWindow(ctx, plan), true)
                };
                foreach ((string, Func<bool>, bool) p in Ordered(ctx, all))
                {
                    Func<bool> run = p.Item2;
                    // There is no break: once the target is reached the remaining entries are
                    // skipped without calling their builders. The fits flag is not read here.
                    if (ctx.HomeDetails < ctx.HomeDetailTarget && run())
                    {
                        ctx.HomeDetails++;
                    }
                }
                Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: balcony room, {ctx.HomeDetails} detail(s).");
            });
        }

        /// <summary>Free runs along perimeter faces at least minLen long; runs ending
        /// within 0.5m of a face end are extended to it.</summary>
        private static List<(WallFace, float, float)> FreeSpans(TileBuildContext ctx, WallPlan plan,
            float depth, float minLen)
        {
            List<(WallFace, float, float)> spans = new List<(WallFace, float, float)>();
            foreach (WallFace face in plan.Faces)
            {
                if (!face.Perimeter || face.Len < minLen)
                {
                    continue;
                }
                float a = -1f;
                // The face is sampled every 0.1 m. The extra index i == steps is always treated as
                // not free, so a run still open at the face end gets closed.
                int steps = Mathf.FloorToInt(face.Len / 0.1f);
                for (int i = 0; i <= steps; i++)
                {
                    // Each sample sits at the middle of its 0.1 m cell, capped at Len - SlabD so
                    // the sampled wall window stays on the face.
                    float s = Mathf.Min((i + 0.5f) * 0.1f, face.Len - SlabD);
                    bool free = i < steps && SampleFree(ctx, plan, face, s, depth);
                    if (free && a < 0f)
                    {
                        a = i * 0.1f;
                    }
                    if (!free && a >= 0f)
                    {
                        // Run ends within 0.5 m of a face end snap to it. For example, a run found
                        // free from 0.3 to 3.7 on a 4 m face is stored as 0 to 4.
                        float x0 = a, x1 = i * 0.1f;
                        if (x0 < 0.5f)
                        {
                            x0 = 0f;
                        }
                        if (x1 > face.Len - 0.5f)
                        {
                            x1 = face.Len;
                        }
                        // The length check happens after snapping, so snapping can lift a short
                        // run over minLen.
                        if (x1 - x0 >= minLen)
                        {
                            spans.Add((face, x0, x1));
                        }
                        a = -1f;
                    }
                }
            }
            return spans;
        }

        private static bool SampleFree(TileBuildContext ctx, WallPlan plan, WallFace f, float s, float depth)
        {
            // The wall must be free for the full height over a window of ±SlabD around s.
            if (!plan.WallFree(f, s - SlabD, s + SlabD, 0f, ctx.H, 0.4f, 0f))
            {
                return false;
            }
            // The floor test is clamped 0.5 m from each face end so its rectangle stays in front
            // of the face.
            float cx = Mathf.Clamp(s, 0.5f, f.Len - 0.5f);
            Rect rect = WallPlan.FaceRect(f, cx - SlabD, cx + SlabD, CurbH, depth + WallBand);
            // The floor strip, from CurbH out to depth + WallBand, must be free on the grid and
            // must not block a doorway.
            if (!ctx.Grid.IsFree(rect) || !TileFactory.DoorwaysClear(ctx.Spec, rect))
            {
                return false;
            }
            foreach (Platform p in ctx.Spec.Platforms)
            {
                // Each platform is grown by 0.7 m on every side before the overlap test.
                if (Rect.MinMaxRect(p.X0 - 0.7f, p.Z0 - 0.7f, p.X1 + 0.7f, p.Z1 + 0.7f).Overlaps(rect))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool PickSpan(TileBuildContext ctx, WallPlan plan, float depth, float minLen, float maxLen,
            out WallFace f, out float a, out float b)
        {
            List<(WallFace, float, float)> spans = FreeSpans(ctx, plan, depth, minLen);
            f = null;
            a = b = 0f;
            if (spans.Count == 0)
            {
                return false;
            }
            // Spans are sorted longest first, and the index comes from RangeInt(0, min(2, count)),
            // so only the front of the sorted list can be picked.
            spans.Sort((p, q) => (q.Item3 - q.Item2).CompareTo(p.Item3 - p.Item2));
            (WallFace, float, float) pick = spans[ctx.RangeInt(0, Mathf.Min(2, spans.Count))];
            f = pick.Item1;
            a = pick.Item2;
            b = pick.Item3;
            // An over-long span is trimmed. For example, span 0–5 with maxLen 3 becomes 0–3. An
            // interior span 1–6 on an 8 m face becomes 2–5, around its midpoint of 3.5.
            if (b - a > maxLen)
            {
                // keep the end that meets a face end, else trim around the midpoint
                if (a <= 0f)
                {
                    b = a + maxLen;
                }
                else if (b >= f.Len)
                {
                    a = b - maxLen;
                }
                else
                {
                    float m = (a + b) / 2;
                    a = m - maxLen / 2;
                    b = m + maxLen / 2;
                }
            }
            return true;
        }

        /// <summary>Builds a furred-out wall of depth D along f from a to b, leaving the
        /// cuts open, with base trim; claims the wall, the floor behind it and the
        /// neighbouring faces it reaches.</summary>
        private static void BuildFurred(TileBuildContext ctx, WallPlan plan, WallFace f, float a, float b, float D,
            List<Cut> cuts)
        {
            float H = ctx.H;
            float yaw = WallPlan.Yaw(f.A);
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
            // The caller's cut list is sorted in place. The steps below assume the cuts lie inside
            // a..b and do not overlap.
            cuts.Sort((p, q) => p.S0.CompareTo(q.S0));
            float s = a;
            List<Vector2> opens = new List<Vector2>();
            foreach (Cut c in cuts)
            {
                // A full-height solid fills the gap between the previous cut and this one.
                Box(ctx, wall, f, yaw, s, c.S0, 0f, H, 0f, D, null, true);
                // A cut raised above DecalLift gets solid wall below its sill.
                if (c.Y0 > DecalLift)
                {
                    Box(ctx, wall, f, yaw, c.S0, c.S1, 0f, c.Y0, 0f, D, null, true);
                }
                // back is the wall depth left behind a recess. A cut as deep as the furring gives
                // back = 0, and then no back box is drawn.
                float back = D - c.Depth;
                MeshBuilder bp = c.BackKey != null ? ctx.Mesh(c.BackKey) : null;
                // Custom cuts get no header or back geometry here.
                if (!c.Custom)
                {
                    if (c.Arch)
                    {
                        if (back > 0.004f)
                        {
                            Box(ctx, wall, f, yaw, c.S0, c.S1, c.Y0, H, 0f, back, bp, true);
                        }
                        TileFactory.ArchLintel(ctx, wall, f.Point(0f, D, 0f), f.A, f.N, c.Depth, c.S0,
                            c.S1, c.Y1, H, 0f, false, yaw);
                    }
                    else
                    {
                        if (back > 0.004f)
                        {
                            Box(ctx, wall, f, yaw, c.S0, c.S1, c.Y0, c.Y1, 0f, back, bp, true);
                        }
                        // A rectangular cut gets a full-depth header from Y1 to the ceiling.
                        Box(ctx, wall, f, yaw, c.S0, c.S1, c.Y1, H, 0f, D, null, true);
                    }
                }
                // Floor-level openings are recorded so the base trim breaks there. They also get
                // 0.02 m trim returns on both jambs and across the back.
                if (c.Y0 <= DecalLift)
                {
                    opens.Add(new Vector2(c.S0, c.S1));
                    Box(ctx, wall, f, yaw, c.S0, c.S0 + 0.02f, 0f, 0.135f, back, D, trim, false);
                    Box(ctx, wall, f, yaw, c.S1 - 0.02f, c.S1, 0f, 0.135f, back, D, trim, false);
                    if (back > 0.004f)
                    {
                        Box(ctx, wall, f, yaw, c.S0, c.S1, 0f, 0.135f, back, back + 0.02f, trim, false);
                    }
                }
                s = c.S1;
            }
            // The tail box runs from the end of the last cut to b; with no cuts it covers the
            // whole furring.
            Box(ctx, wall, f, yaw, s, b, 0f, H, 0f, D, null, true);
            float k0 = a;
            foreach (Vector2 o in opens)
            {
                // The front base trim runs between the recorded openings.
                Box(ctx, wall, f, yaw, k0, o.x, 0f, 0.135f, D, D + 0.02f, trim, false);
                k0 = o.y;
            }
            Box(ctx, wall, f, yaw, k0, b, 0f, 0.135f, D, D + 0.02f, trim, false);
            // End caps are added only where the furring stops short of a face end.
            if (a > 0.01f)
            {
                Box(ctx, wall, f, yaw, a - 0.02f, a, 0f, 0.135f, 0f, D + 0.02f, trim, false);
            }
            if (b < f.Len - 0.01f)
            {
                Box(ctx, wall, f, yaw, b, b + 0.02f, 0f, 0.135f, 0f, D + 0.02f, trim, false);
            }
            // The floor is blocked 0.1 m beyond the furring depth, and ceiling panels keep 0.3 m
            // clear of its footprint.
            ctx.Grid.Mark(WallPlan.FaceRect(f, a, b, 0f, D + 0.1f), Cell.Blocked);
            ctx.NoPanelZones.Add(Grow(WallPlan.FaceRect(f, a, b, 0f, D), 0.3f));
            plan.ClaimWall(f, a, b, 0f, H);
            // claim the stretch of every other face that the furring reaches
            foreach (WallFace o in plan.Faces)
            {
                if (o == f)
                {
                    continue;
                }
                float lo = float.MaxValue, hi = float.MinValue;
                // Every other face is probed every 0.1 m at SlabD out. Probe points inside the
                // furring's footprint, within the along and outward limits below, mark that face
                // as reached.
                for (float cs = 0f; cs <= o.Len; cs += 0.1f)
                {
                    Vector3 pt = o.Point(cs, SlabD, 0f);
                    float along = f.Lateral(pt);
                    float out_ = Vector3.Dot(pt - f.O, f.N);
                    if (along > a - 0.1f && along < b + 0.1f && out_ > -0.15f && out_ < D + CurbH)
                    {
                        lo = Mathf.Min(lo, cs);
                        hi = Mathf.Max(hi, cs);
                    }
                }
                // lo and hi start inverted, so hi >= lo only when at least one probe hit. The hit
                // stretch is then claimed with CurbH margins.
                if (hi >= lo)
                {
                    plan.ClaimWall(o, lo - CurbH, hi + CurbH, 0f, H);
                }
            }
        }

        /// <summary>A box on face f spanning s0..s1 along it, y0..y1 up and d0..d1 out;
        /// the wall-side face is drawn only when back is set.</summary>
        private static void WallBox(TileBuildContext ctx, MeshBuilder mb, WallFace f, float s0, float s1,
            float y0, float y1, float d0, float d1, bool back = false)
        {
            // P maps (along, up, out) to f.Point, whose arguments are ordered along, out, up.
            Vector3 P(float s, float y, float d) => f.Point(s, d, y);
            // Any dimension under VoidLift returns without drawing anything.
            if (s1 - s0 < VoidLift || y1 - y0 < VoidLift || d1 - d0 < VoidLift)
            {
                return; // degenerate boxes cast no faces
            }
            // Along and outward UVs are scaled by 1/2, and vertical UVs by 1/WallV.
            float v = ctx.WallV;
            // The wall-side face is drawn only when back is requested.
            if (back)
            {
                mb.Quad(P(s0, y0, d0), P(s0, y1, d0), P(s1, y1, d0), P(s1, y0, d0), -f.N,
                    new Vector2(s0 / 2, y0 / v), new Vector2(s0 / 2, y1 / v),
                    new Vector2(s1 / 2, y1 / v), new Vector2(s1 / 2, y0 / v));
            }
            mb.Quad(P(s0, y0, d1), P(s0, y1, d1), P(s1, y1, d1), P(s1, y0, d1), f.N,
                new Vector2(s0 / 2, y0 / v), new Vector2(s0 / 2, y1 / v),
                new Vector2(s1 / 2, y1 / v), new Vector2(s1 / 2, y0 / v));
            mb.Quad(P(s0, y0, d0), P(s0, y1, d0), P(s0, y1, d1), P(s0, y0, d1), -f.A,
                new Vector2(d0 / 2, y0 / v), new Vector2(d0 / 2, y1 / v),
                new Vector2(d1 / 2, y1 / v), new Vector2(d1 / 2, y0 / v));
            mb.Quad(P(s1, y0, d0), P(s1, y1, d0), P(s1, y1, d1), P(s1, y0, d1), f.A,
                new Vector2(d0 / 2, y0 / v), new Vector2(d0 / 2, y1 / v),
                new Vector2(d1 / 2, y1 / v), new Vector2(d1 / 2, y0 / v));
            mb.Quad(P(s0, y1, d0), P(s0, y1, d1), P(s1, y1, d1), P(s1, y1, d0), Vector3.up,
                new Vector2(s0 / 2, d0 / 2), new Vector2(s0 / 2, d1 / 2),
                new Vector2(s1 / 2, d1 / 2), new Vector2(s1 / 2, d0 / 2));
            mb.Quad(P(s0, y0, d0), P(s0, y0, d1), P(s1, y0, d1), P(s1, y0, d0), Vector3.down,
                new Vector2(s0 / 2, d0 / 2), new Vector2(s0 / 2, d1 / 2),
                new Vector2(s1 / 2, d1 / 2), new Vector2(s1 / 2, d0 / 2));
        }

        /// <summary>A synthetic face at (x, z) facing +Z and running along +X, long
        /// enough for any run.</summary>
        private static WallFace XFace(float x, float z)
        {
            // Perimeter is left false, so perimeter-only searches such as FreeSpans and PerimFace
            // never pick this face.
            return new WallFace { O = new Vector3(x, 0, z), N = Vector3.forward, A = Vector3.right, Len = 99f };
        }
    }
}
