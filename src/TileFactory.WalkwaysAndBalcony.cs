/*
 * Builds parts of generated tiles: office ceiling details, checks that keep rectangles clear of
 * wall openings and their approaches, pillar moves off aisle walkways, a decorative fake door, and
 * a whole split-level balcony tile. Everything works through a TileBuildContext, which supplies
 * the spec, biome, random draws, named mesh builders, colliders and child objects.
 * PillarsOffWalkways edits TileSpec.Blocks in place and relies on OnWalkway to define where a
 * walkway runs. SlotsClear and DoorwaysClear only read the spec and answer yes or no for a
 * candidate rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using Random = UnityEngine.Random;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Adds sprinklers on a sparse grid, then, only for tiles whose W*D is at least 50, a few
        /// return-air slots. Fixtures are (x, z) points that both kinds must keep away from.
        /// </summary>
        private static void OfficeCeiling(TileBuildContext ctx, List<Vector2> fixtures)
        {
            // A zero or negative biome value falls back to a 0.6 ceiling tile.
            float tile = ctx.Biome.CeilingTile > 0f ? ctx.Biome.CeilingTile : 0.6f;

            // The z window is one tile longer than the x window: with ab 0.6 and tile 0.6 a
            // fixture blocks |dx| < 0.6 and |dz| < 1.2. An empty fixture list never blocks.
            bool NearFixture(float x, float z, float ab)
            {
                foreach (Vector2 p in fixtures)
                {
                    if (Mathf.Abs(p.x - x) < ab && Mathf.Abs(p.y - z) < ab + tile) return true;
                }
                return false;
            }
            float topY = ctx.H;
            // Grid indices run from -cols to cols-1 with centres at (g + 0.5) * tile. For example,
            // HalfW 3.1 and tile 0.6 give cols 5, so centres run from -2.7 to 2.7.
            int cols = Mathf.FloorToInt(ctx.HalfW / tile);
            int rows = Mathf.FloorToInt(ctx.HalfD / tile);

            // Sprinklers on a sparse grid, kept clear of fixtures and panels.
            MeshBuilder sprinklers = ctx.Mesh("off_sprinkler");
            // When plan is false the loop condition skips every sprinkler, but pitch and both
            // offsets are still drawn.
            bool plan = ctx.Chance(0.6f);
            int pitch = ctx.RangeInt(6, 8);
            int oc = ctx.RangeInt(0, pitch);
            int orw = ctx.RangeInt(0, pitch);
            for (int gx = -cols; plan && gx < cols; gx++)
            {
                for (int gz = -rows; gz < rows; gz++)
                {
                    // Adding 64 keeps the left operand non-negative while indices stay above -64,
                    // since C# % keeps a negative sign. With pitch 7 and oc 3, columns -4, 3, 10
                    // pass.
                    if ((gx + 64 + oc) % pitch != 0 || (gz + 64 + orw) % pitch != 0) continue;
                    float x = (gx + 0.5f) * tile, z = (gz + 0.5f) * tile;
                    // Sprinklers keep 0.6 clear of the side walls.
                    if (Mathf.Abs(x) > ctx.HalfW - 0.6f || Mathf.Abs(z) > ctx.HalfD - 0.6f) continue;
                    if (NearFixture(x, z, tile) || PanelBlocked(ctx, x, z)) continue;
                    // A disc flush under the ceiling, a thin stem hanging below it and a wider
                    // head at its foot.
                    sprinklers.Disc(x, z, topY - 0.004f, 0.06f, 12, true);
                    sprinklers.Cylinder(new Vector3(x, topY - 0.13f, z), 0.014f, 0.126f, 8, false, false, 1f);
                    sprinklers.Cylinder(new Vector3(x, topY - 0.145f, z), 0.042f, 0.015f, 12, true, true, 1f);
                }
            }

            // Return-air slots, kept clear of fixtures and panels.
            if (ctx.Spec.W * ctx.Spec.D < 50f) return;
            // Only tiles with W*D of 50 or more reach this point.
            MeshBuilder returns = ctx.Mesh("off_return");
            int runs = ctx.RangeInt(1, 4);
            // tries counts every attempt and placed counts only successes, so after 20 failed or
            // blocked draws fewer than runs slots may exist.
            for (int placed = 0, tries = 0; placed < runs && tries < 20; tries++)
            {
                // Bounds one cell inside the grid keep slots off the outermost cells.
                int gx = ctx.RangeInt(-cols + 1, cols - 1), gz = ctx.RangeInt(-rows + 1, rows - 1);
                bool long_ = ctx.Chance(0.4f);
                // A long slot covers two tiles in z, so its centre shifts half a tile. With tile
                // 0.6 a short slot is 0.56 by 0.56 and a long one 0.56 by 1.16.
                float x = (gx + 0.5f) * tile, z = (gz + (long_ ? 1f : 0.5f)) * tile;
                float hw = tile / 2f - 0.02f, hd = (long_ ? tile : tile / 2f) - 0.02f;
                // Slots use a wider fixture margin of 1.5 tiles than sprinklers use.
                if (NearFixture(x, z, tile * 1.5f) || PanelBlocked(ctx, x, z)) continue;
                returns.FlatRectUnit(x - hw, z - hd, x + hw, z + hd, topY - 0.008f, false);
                placed++;
            }
        }

        // True when no door, exit or vent point lies inside the rectangle.
        internal static bool SlotsClear(
            TileSpec t, Rect inside)
        {
            // Each slot is reduced to its x, z point. A rectangle on a tile with no slots is
            // clear.
            foreach (List<Slot> list in new[] { t.Doors, t.FireExits, t.Vents, t.LowerDoors, t.StageDoors })
                foreach (Slot s in list)
                {
                    Vector3 p = SlotPoint(t, s);
                    if (inside.Contains(new Vector2(p.x, p.z))) return false;
                }
            return true;
        }

        // Does the rectangle stay out of every doorway's approach?
        internal static bool DoorwaysClear(TileSpec t, Rect inside)
        {
            // Door-like openings claim a 4.6-wide, 3.2-deep zone in front of them, and vents a
            // smaller 2 by 1.5 zone.
            foreach (List<Slot> list in new[] { t.Doors, t.LowerDoors, t.FireExits, t.StageDoors })
                foreach (Slot s in list) if (SlotZone(t, s, 4.6000004f, 3.2f).Overlaps(inside)) return false;
            foreach (Slot s in t.Vents) if (SlotZone(t, s, 2f, 1.5f).Overlaps(inside)) return false;
            return true;
        }

        /// <summary>
        /// Returns the rectangle against side s, centred at the slot's Offset along the wall, w
        /// wide and depth deep into the tile; Rect y holds world z. North sits at +D/2, South at
        /// -D/2, East at +W/2, and any other side is treated as the west wall. Example: D 8, North,
        /// Offset 1, w 4.6, depth 3.2 gives x -1.3..3.3, z 0.8..4.
        /// </summary>
        private static Rect SlotZone(TileSpec t, Slot s, float w, float depth)
        {
            float hw = t.W / 2f, hd = t.D / 2f;
            float along = s.Offset;
            switch (s.Side)
            {
                case Side.North: return Rect.MinMaxRect(along - w / 2f, hd - depth, along + w / 2f, hd);
                case Side.South: return Rect.MinMaxRect(along - w / 2f, -hd, along + w / 2f, -hd + depth);
                case Side.East: return Rect.MinMaxRect(hw - depth, along - w / 2f, hw, along + w / 2f);
                default: return Rect.MinMaxRect(-hw, along - w / 2f, -hw + depth, along + w / 2f);
            }
        }

        // A block counts as a pillar when its longer side is under 1.3 and its shorter side over
        // 0.3, the same test RareSwitch uses.
        static bool IsPillar(Vector4 b) => Mathf.Max(b.z, b.w) < 1.3f && Mathf.Min(b.z, b.w) > 0.3f;

        // A pillar on an aisle is one a player can hide behind: move it off the line, or out.
        // The blocks a walkway crosses, taken as a run and moved together.
        internal static void PillarsOffWalkways(TileBuildContext ctx)
        {
            // First moves rows or columns of pillars as a unit, then handles any pillar still on a
            // walkway one at a time. Blocks are read as centre x, centre z, then footprint sizes.
            TileSpec t = ctx.Spec;
            // Pass 0 groups pillars sharing a z and shifts them along z. Pass 1 does the same with
            // a shared x, shifting along x.
            for (int pass = 0; pass < 2; pass++)
            {
                bool alongZ = pass == 0;
                var bucket = new Dictionary<int, List<int>>();
                for (int i = 0; i < t.Blocks.Count; i++)
                {
                    if (!IsPillar(t.Blocks[i])) continue;
                    // Keys round to 0.1, so y values of 1.96 and 2.04 both land in bucket 20 and
                    // count as one row.
                    int k = Mathf.RoundToInt((alongZ ? t.Blocks[i].y : t.Blocks[i].x) * 10f);
                    if (!bucket.TryGetValue(k, out List<int> idx)) bucket[k] = idx = new List<int>();
                    idx.Add(i);
                }
                foreach (List<int> run in bucket.Values)
                {
                    // A lone pillar is left to the single-pillar search below.
                    if (run.Count < 2) continue;
                    // Only a run with a pillar on a walkway is moved.
                    if (!run.Exists(i => OnWalkway(t, new Vector2(t.Blocks[i].x, t.Blocks[i].y), t.Blocks[i].z / 2f))) continue;
                    List<Vector4> b = run.ConvertAll(i => t.Blocks[i]);
                    // The sentinel at 9999 marks these blocks, which the RemoveAll after the pass
                    // deletes if they are not given new positions.
                    foreach (int i in run) t.Blocks[i] = new Vector4(9999f, 9999f, 0f, 0f);   // out of the world's way
                    float shift = float.NaN;
                    // Offsets are tried in order from the list, and the first one that fits every
                    // pillar of the run wins. A fit means staying 2 inside the walls, off
                    // walkways, with the footprint grown by 1 clear of partitions.
                    foreach (float d in new[] { 0.5f, -0.5f, 1f, -1f, 1.5f, LbTurnZ, 2f, -2f, 2.5f, HbBoxE, 3f, -3f })
                    {
                        bool ok = true;
                        foreach (Vector4 p in b)
                        {
                            Vector2 q = alongZ ? new Vector2(p.x, p.y + d) : new Vector2(p.x + d, p.y);
                            if (Mathf.Abs(q.x) > ctx.HalfW - 2f || Mathf.Abs(q.y) > ctx.HalfD - 2f
                                || OnWalkway(t, q, p.z / 2f)
                                || !PartitionClear(ctx, Grow(OccupancyGrid.RectFromCenter(q.x, q.y, p.z, p.z), 1f)))
                            { ok = false; break; }
                        }
                        if (ok) { shift = d; break; }
                    }
                    for (int i = 0; i < run.Count; i++)
                    {
                        Vector4 p = b[i];
                        // With a shift every block moves by the same amount. Without one, pillars
                        // get the sentinel and are removed below.
                        t.Blocks[run[i]] = !float.IsNaN(shift)
                            ? (alongZ ? new Vector4(p.x, p.y + shift, p.z, p.w) : new Vector4(p.x + shift, p.y, p.z, p.w))
                            : (IsPillar(p) ? new Vector4(9999f, 9999f, 0f, 0f) : p);
                    }
                    // The +0.0;-0.0 format always prints a sign, such as +1.5 or -0.5.
                    Plugin.Log.LogInfo($"[OfficeShape] {t.Name}: a {(alongZ ? "row" : "column")} of {run.Count} pillars crossed a walkway: "
                        + (float.IsNaN(shift) ? "those on it left out" : $"shifted {shift:+0.0;-0.0} m as one") + ".");
                }
                // Runs after each pass, so pass 1 groups only the pillars that survived pass 0.
                t.Blocks.RemoveAll(b => b.x > 9000f);
            }

            // Walking backwards keeps RemoveAt and Insert at i from shifting blocks not yet
            // visited.
            for (int i = t.Blocks.Count - 1; i >= 0; i--)
            {
                Vector4 b = t.Blocks[i]; if (!IsPillar(b)) continue;
                Vector2 p = new Vector2(b.x, b.y); float half = b.z / 2f;
                if (!OnWalkway(t, p, half)) continue;
                t.Blocks.RemoveAt(i);
                bool placed = false;
                Vector2 at = p;
                // Searches rings of radius 0.5 to 5 in 0.5 steps, 16 directions 22.5 degrees
                // apart, up to 160 spots, and takes the first valid one.
                for (float r = 0.5f; r <= 5f && !placed; r += 0.5f)
                {
                    for (int k = 0; k < 16 && !placed; k++)
                    {
                        float a = k * Mathf.PI / 8f;
                        at = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                        if (Mathf.Abs(at.x) <= ctx.HalfW - 2f && Mathf.Abs(at.y) <= ctx.HalfD - 2f
                            && !OnWalkway(t, at, half))
                            placed = PartitionClear(ctx, Grow(OccupancyGrid.RectFromCenter(at.x, at.y, b.z, b.z), 1f));
                    }
                }
                // Reinserting at i keeps list order. If no spot was found, the pillar stays
                // removed.
                if (placed) t.Blocks.Insert(i, new Vector4(at.x, at.y, b.z, b.w));
                Plugin.Log.LogInfo($"[OfficeShape] {t.Name}: pillar at ({p.x:0.0}, {p.y:0.0}) stood on a walkway, " +
                    (placed ? $"moved to ({at.x:0.0}, {at.y:0.0})" : "left out") + ".");
            }
        }

        /// <summary>
        /// Only tiles tagged aisle have walkways. hc widens each strip by the pillar's half-size,
        /// so a 0.8 pillar gives hc 2.0.
        /// </summary>
        private static bool OnWalkway(TileSpec t, Vector2 p, float half)
        {
            if (!t.Tags.Contains("aisle")) return false;
            float hc = 1.2f + half + 0.4f;    // strip half-width + pillar half + a step's clearance
            bool InRect(Vector3 a, Vector3 c) =>
                p.x > Mathf.Min(a.x, c.x) - hc && p.x < Mathf.Max(a.x, c.x) + hc
                && p.y > Mathf.Min(a.z, c.z) - hc && p.y < Mathf.Max(a.z, c.z) + hc;

            // The main aisle runs along z unless tags force an axis; untagged tiles follow the
            // longer side, and ties go to z. The aisle lies on the centre line x = 0 or z = 0.
            bool alongZ = t.Tags.Contains("aislez") || (!t.Tags.Contains("aislex") && t.D >= t.W);
            if ((alongZ ? Mathf.Abs(p.x) : Mathf.Abs(p.y)) < hc) return true;

            // The doorway approaches: a strip from each opening towards the aisle, and where
            // needed a second strip on to it - together, L-shaped.
            foreach (Slot s in t.Doors)
            {
                // c is the door's point on its wall, and outward is the negation of Outward for
                // that side.
                Vector3 c = FaceCenter(t, s.Side) + Along(s.Side) * s.Offset;
                Vector3 outward = -Outward(s.Side);
                // If the door's direction crosses the aisle axis, one strip runs straight from the
                // door to the aisle line. Otherwise the strip steps 2.5 from the door and a second
                // strip turns onto the aisle, giving an L.
                bool runs = alongZ ? Mathf.Abs(outward.x) > 0.5f : Mathf.Abs(outward.z) > 0.5f;
                Vector3 land = runs
                    ? (alongZ ? new Vector3(0f, 0f, c.z) : new Vector3(c.x, 0f, 0f))
                    : c + outward * 2.5f;
                if (InRect(c, land)) return true;
                if (!runs)
                {
                    Vector3 run = alongZ ? new Vector3(0f, 0f, land.z) : new Vector3(land.x, 0f, 0f);
                    if (InRect(land, run)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false within clear + 1.5 of any door, fire exit or vent point. It also returns
        /// false within clear of the segment from that point to the tile centre. Example: slot (5,
        /// 0), p (2, 0.5), clear 1 gives u 0.6, closest point (2, 0), distance 0.5, so false.
        /// </summary>
        private static bool OffWalkways(TileSpec t, Vector2 p, float clear)
        {
            foreach (List<Slot> list in new[] { t.Doors, t.FireExits, t.Vents })
                foreach (Slot s in list)
                {
                    Vector3 o = SlotPoint(t, s);
                    Vector2 q = new Vector2(o.x, o.z);
                    if (Vector2.Distance(p, q) < clear + 1.5f) return false;
                    Vector2 along = -q;
                    // The 0.0001 floor avoids dividing by zero for a slot at the origin.
                    float u = Mathf.Clamp01(Vector2.Dot(p - q, along) / Mathf.Max(0.0001f, along.sqrMagnitude));
                    if (Vector2.Distance(p, q + along * u) < clear) return false;
                }
            return true;
        }

        /// <summary>
        /// Builds casing, slab, door face and knob under plug as three separate meshes. P maps
        /// door-local x (along right, offset by s), y (up) and n (along inward) to world points. R
        /// applies the same axes to sizes without the offsets.
        /// </summary>
        private static void PoolEntranceFakeDoor(TileBuildContext ctx, GameObject plug,
            Vector3 surface, Vector3 inward, Vector3 right, float s)
        {
            MeshBuilder trim = new MeshBuilder();
            Vector3 P(float x, float y, float n) => surface + right * (s + x) + Vector3.up * y + inward * n;
            Vector3 R(float x, float y, float p) => right * x + Vector3.up * y + inward * p;   // no s: size
            void Box(float x, float y, float q, float sx, float sy, float sd)
            {
                Vector3 d = R(sx, sy, sd);
                // The size is rotated into world axes with each component made positive, since a
                // box takes positive extents.
                trim.SolidBox(P(x, y, q), new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z)), 0f, 1f, true, true);
            }

            MeshBuilder door = new MeshBuilder();
            MeshBuilder brass = new MeshBuilder();

            // Door 1.5 by 3.2 with 0.1 casing. The casings sit at ±0.8 and span 0 to 3.3, and the
            // slab stands 0.04 proud of the surface.
            float dw = 1.5f, dh = 3.2f, th = 0.1f, fake = 0.04f;
            foreach (float sgn in new[] { -1f, 1f })
                Box(sgn * (dw / 2f + th / 2f), (dh + th) / 2f, 0.015f, th, dh + th, 0.03f);   // raised casing
            Box(0f, dh + th / 2f, 0.015f, dw + 2f * th, th, 0.03f);                           // lintel
            Box(0f, dh / 2f, fake / 2f, dw, dh, fake);                                        // slab

            // The door face: a quad just in front of the slab.
            door.Quad(P(-dw / 2f, 0, fake + 0.002f), P(-dw / 2f, dh, fake + 0.002f),
                      P(dw / 2f, dh, fake + 0.002f), P(dw / 2f, 0, fake + 0.002f),
                      inward, new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), Vector2.zero);

            // Brass doorknob: a plate, a stem, a round knob.
            Vector3 bp = P(dw / 2f - PlanTh, 1.27f, fake);
            // Three coaxial tubes stepping out along inward: a plate to 0.012, a stem to 0.05 and
            // a knob to 0.095.
            brass.Tube(bp, bp + inward * 0.012f, 0.05f, 14, true);
            brass.Tube(bp + inward * 0.012f, bp + inward * 0.05f, 0.013f, 10, false);
            brass.Tube(bp + inward * 0.05f, bp + inward * 0.095f, 0.038f, 14, true);

            // Each builder becomes its own child, named Mesh_ plus its key. The mesh name includes
            // the root's name.
            foreach ((string key, MeshBuilder mb) in new[] { ("home_trim", trim), ("home_door", door), ("home_brass", brass) })
            {
                GameObject m = ctx.Child("Mesh_" + key, Vector3.zero, plug);
                m.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh($"{ctx.Root.name}_PoolFakeDoor_{key}"));
                m.AddComponent<MeshRenderer>();
            }
        }

        /// <summary>
        /// Builds a two-level room: a lower floor at -drop, and a high deck at height 0 from frontZ
        /// to the north wall. A straight stair climbs along the west wall between them.
        /// </summary>
        private static void BuildBalconyTile(TileBuildContext ctx)
        {
            TileSpec spec = ctx.Spec;
            BiomeDef biome = ctx.Biome;
            float wallH = ctx.H;
            float drop = spec.Drop;
            float halfW = ctx.HalfW, halfD = ctx.HalfD;
            // Uses at least 4 steps with risers at most 0.26. Drop 3 gives 12 steps of 0.25, a run
            // of 4.08, and runZ = frontZ - 4.08.
            int steps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
            float stepH = drop / steps;
            float stepD = 0.34f;
            float runLen = steps * stepD;
            // The deck is always 4.6 deep from the north wall.
            float frontZ = halfD - 4.6f;
            float runZ = frontZ - runLen;
            float stairXMin = -halfW + 0.1f;
            float stairXMax = stairXMin + 2.6f;

            string floor = ctx.FloorKey, wall = ctx.WallKey, ceiling = ctx.CeilingKey;
            // Ceiling UVs use twice the biome tile, or 1.2 by default.
            float tile = biome.CeilingTile > 0f ? 2f * biome.CeilingTile : 1.2f;
            ctx.Mesh(floor).FlatRect(-halfW, -halfD, halfW, halfD, -drop, true, biome.FloorUvScale);
            // Floor collider is 0.5 thick with its top at -drop. The ceiling collider below is
            // 0.12 thick with its top at wallH.
            SafeTag(ctx.Collider(new Vector3(0f, -drop - 0.25f, 0f), new Vector3(spec.W, 0.5f, spec.D), 0f).gameObject, biome.FloorTag);
            ctx.Mesh(ceiling).FlatRect(-halfW, -halfD, halfW, halfD, wallH, false, tile);
            ctx.Collider(new Vector3(0f, wallH - 0.06f, 0f), new Vector3(spec.W, 0.12f, spec.D), 0f);

            // The high deck: from the landing to the back wall, same floor height.
            ctx.Mesh(floor).FlatRect(-halfW, frontZ, halfW, halfD, 0f, true, biome.FloorUvScale);
            // The deck slab is 0.35 thick: its underside is at -0.35, and a trim fascia faces back
            // along -z on its front edge. Its collider fills -0.35 to 0.
            ctx.Mesh(ceiling).FlatRect(-halfW, frontZ, halfW, halfD, -0.35f, false, tile);
            ctx.Mesh(biome.TrimKey).WallRect(new Vector3(0f, -0.35f, frontZ), Vector3.back,
                -halfW, halfW, 0f, 0.35f, 0f, 2f, 0.35f, 0f);
            SafeTag(ctx.Collider(new Vector3(0f, -0.175f, (frontZ + halfD) / 2f),
                new Vector3(spec.W, 0.35f, halfD - frontZ), 0f).gameObject, biome.FloorTag);

            // Pillars under the deck's front edge, clear of the stairs.
            for (float x = -halfW + 6f; x < halfW - 2f; x += 7f)
            {
                // Skips pillars within 1 of the stair's outer edge. Each pillar stands 0.6 back
                // under the deck and reaches from the lower floor to the slab's underside.
                if (x < stairXMax + 1f) continue;
                Vector3 c = new Vector3(x, -drop + (drop - 0.35f) / 2f, frontZ + 0.6f);
                Vector3 s = new Vector3(0.8f, drop - 0.35f, 0.8f);
                ctx.Mesh(wall).BoxSides(c, s, drop);
                ctx.Collider(c, s, 0f);
            }
            // Solid steps, each with its own box collider.
            for (int i = 0; i < steps; i++)
            {
                // Each step box rises from the lower floor to its own top. The last top lands at
                // 0, flush with the deck, and the last box ends exactly at frontZ.
                float topY = -drop + (i + 1) * stepH;
                float height = topY + drop;
                Vector3 c = new Vector3((stairXMin + stairXMax) / 2f, -drop + height / 2f,
                    runZ + (i + 0.5f) * stepD);
                Vector3 scale = new Vector3(StairWidth, height, stepD);
                ctx.Mesh(floor).SolidBox(c, scale, 0f, 1f, true);
                ctx.Collider(c, scale, 0f);
            }

            // The stair's handrail and its spindles.
            MeshBuilder rail = ctx.Mesh("furn_wood");
            MeshBuilder spindles = ctx.Mesh("furn_metal");
            // The rail runs 1.05 above the lower floor at runZ to 1.05 above the deck at frontZ,
            // along the stair's outer edge.
            FeatureFactory.HandrailBar(rail, new Vector3(stairXMax - 0.08f, 1.05f - drop, runZ),
                new Vector3(stairXMax - 0.08f, 1.05f, frontZ), ShaftLip);
            for (int i = 0; i <= 4; i++)
            {
                float z = Mathf.Lerp(runZ + 0.2f, frontZ - 0.2f, i / 4f);
                // Stands each of the five spindles on the step under it. At z = runZ + 0.2 with
                // stepD 0.34, ceil(0.59) = 1 puts it on the first step's top.
                float topY = -drop + stepH * Mathf.Ceil((z - runZ) / stepD);
                spindles.SolidBox(new Vector3(stairXMax - 0.08f, topY + 0.52f, z),
                    new Vector3(0.05f, 1.05f, 0.05f), 0f, 1f);
            }

            // The deck's edge runs from the stair to the far wall.
            float wx0 = stairXMax, wx1 = halfW - Inset;

            // The deck's edge: a parapet or a rail.
            if (spec.Tags.Contains("parapet"))
            {
                // A parapet instead, with a cap.
                Vector3 c = new Vector3((wx0 + wx1) / 2f, 0.55f + 0.025f, frontZ + 0.11f);
                // The parapet spans 0 to 1.15 above the deck, and its 0.06 cap sits on top from
                // 1.15 to 1.21.
                Vector3 s = new Vector3(wx1 - wx0, 1.05f + 0.1f, 0.22f);
                ctx.Mesh(wall).BoxSides(c, s, wallH);
                ctx.Mesh(biome.TrimKey).SolidBox(new Vector3(c.x, c.y + s.y / 2f + 0.03f, c.z),
                    new Vector3(s.x + 0.06f, 0.06f, 0.3f), 0f, 1f);
                ctx.Collider(c, s, 0f);
            }
            else
            {
                // Builds a top bar at BalconyRailH, a mid bar at 0.625 and a 0.15 kick strip, with
                // spindles every 1.2 from wx0 + 0.1. One box collider covers the whole rail.
                spindles.SolidBox(new Vector3((wx0 + wx1) / 2f, BalconyRailH, frontZ + 0.05f),
                    new Vector3(wx1 - wx0, 0.06f, 0.06f), 0f, 1f);
                spindles.SolidBox(new Vector3((wx0 + wx1) / 2f, 0.625f, frontZ + 0.05f),
                    new Vector3(wx1 - wx0, 0.04f, 0.04f), 0f, 1f);
                ctx.Mesh(biome.TrimKey).SolidBox(new Vector3((wx0 + wx1) / 2f, 0.075f, frontZ + 0.08f),
                    new Vector3(wx1 - wx0, 0.15f, 0.14f), 0f, 1f);
                for (float x = wx0 + 0.1f; x <= wx1; x += 1.2f)
                    spindles.SolidBox(new Vector3(x, 0.625f, frontZ + 0.05f), new Vector3(0.05f, 1.25f, 0.05f), 0f, 1f);
                ctx.Collider(new Vector3((wx0 + wx1) / 2f, 0.625f, frontZ + 0.05f),
                    new Vector3(wx1 - wx0, BalconyRailH, 0.2f), 0f);
            }

            // Interior walls on the lower floor, each with a trim cap.
            foreach (InteriorWall iw in spec.InteriorWalls)
            {
                // Height defaults to 1.7 when not positive, and thickness is at least 0.08. The
                // longer span of A to B, in x or y (world z), sets the orientation.
                float h = iw.Height > 0f ? iw.Height : 1.7f;
                float th = Mathf.Max(0.08f, iw.Thickness);
                bool alongX = Mathf.Abs(iw.B.x - iw.A.x) > Mathf.Abs(iw.B.y - iw.A.y);
                Vector3 c2 = new Vector3((iw.A.x + iw.B.x) / 2f, -drop + h / 2f, (iw.A.y + iw.B.y) / 2f);
                Vector3 s2 = alongX ? new Vector3(iw.Length, h, th) : new Vector3(th, h, iw.Length);
                ctx.Mesh(wall).BoxSides(c2, s2, drop);
                // The cap is 0.05 high and 0.04 wider than the wall. Its centre at top + 0.025
                // seats it on the wall.
                ctx.Mesh(biome.TrimKey).SolidBox(new Vector3(c2.x, -drop + h + 0.025f, c2.z),
                    s2 + new Vector3(0.04f, 0.05f - h, 0.04f), 0f, 1f);
                ctx.Collider(c2, s2, 0f);
            }

            // Perimeter walls: lower and upper storey on every side.
            int wallIndex = 0;
            // Passed empty, so the upper south, east and west walls and the lower north wall get
            // no openings. The lower walls take that side's LowerDoors, and the upper north wall
            // takes every spec door. wallIndex is threaded by ref through each call.
            var southHoles = new List<Slot>();
            foreach (Side side in new[] { Side.South, Side.East, Side.West })
            {
                BuildPerimeterWall(ctx, side, ref wallIndex, -drop, drop,
                    new List<Slot>(spec.LowerDoors.FindAll(s => s.Side == side)));
                BuildPerimeterWall(ctx, side, ref wallIndex, 0f, wallH, southHoles);
            }
            // The lower north wall stops at -0.35, the deck's underside.
            BuildPerimeterWall(ctx, Side.North, ref wallIndex, -drop, drop - 0.35f, southHoles);
            BuildPerimeterWall(ctx, Side.North, ref wallIndex, 0f, wallH,
                new List<Slot>(spec.Doors));

            // Trim strips along three walls at deck height.
            {
                // Strips sit at deck height, 0.16 high. The right strip runs from the south wall
                // to frontZ, and the left strip stops at runZ where the stair begins.
                MeshBuilder m = ctx.Mesh(biome.TrimKey);
                m.SolidBox(new Vector3(0f, 0f, -halfD + Inset + SoftEdgeR),
                    new Vector3(spec.W - 0.2f, 0.16f, 0.08f), 0f, 1f);                        // sill
                m.SolidBox(new Vector3(halfW - Inset - SoftEdgeR, 0f, (frontZ - halfD) / 2f),
                    new Vector3(0.08f, 0.16f, frontZ + halfD), 0f, 1f);                        // right
                m.SolidBox(new Vector3(-halfW + Inset + SoftEdgeR, 0f, (runZ - halfD) / 2f),
                    new Vector3(0.08f, 0.16f, runZ + halfD), 0f, 1f);                          // left
            }

            // Tiles tagged homebalcony get no high-wall features.
            if (!spec.Tags.Contains("homebalcony"))
                HighWallFeatures(ctx, frontZ);
            BuildLighting(ctx);
            // Fixtures are placed under the deck slab at -0.35, mid-depth, every 7 along x.
            for (float x = -halfW + 2.6f + 3f; x < halfW - 1.5f; x += 7f)
            {
                StairFixture(ctx, x, (frontZ + halfD) / 2f, -0.35f, false, false, false, "");
            }
            // AI nodes sit 0.3 above the lower floor on a 6-unit grid short of the deck. One more
            // sits on the deck and one at mid-stair.
            for (float x = -halfW + 5f; x < halfW - 2f; x += 6f)
                for (float z = -halfD + 4f; z < frontZ - 2f; z += 6f)
                    AiNode(ctx, new Vector3(x, -drop + 0.3f, z));
            AiNode(ctx, new Vector3(halfW * FloodSlab, 0.3f, (frontZ + halfD) / 2f));
            AiNode(ctx, new Vector3((stairXMin + stairXMax) / 2f, -drop / 2f + 0.3f, (runZ + frontZ) / 2f));
            int scN = 0;
            // Adds four scrap spawns numbered 0 to 3: three on the lower floor and one on the
            // deck. Each is raised 0.2 with a spawn range of 1.5.
            foreach (Vector3 sp in new[] {
                new Vector3(halfW * FloodSlab, -drop, -halfD * FloodSlab),
                new Vector3(-halfW * 0.2f, -drop, 0f),
                new Vector3(halfW * 0.5f, -drop, frontZ - 3f),
                new Vector3(halfW * 0.6f, 0f, (frontZ + halfD) / 2f) })
                ctx.Child("ScrapSpawn_" + scN++ + "_General", sp + Vector3.up * 0.2f, null, 0)
                    .AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.5f;
        }
    }
}
