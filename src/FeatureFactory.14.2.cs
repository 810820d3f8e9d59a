/*
 * Dresses a Poolrooms tile room. ApplyPoolrooms first places set pieces chosen by the room's tags,
 * then a weighted random pick of extra wall and floor features, then optional grime, rubbish and a
 * warning door, and finally logs what it placed and calls EnsureShiftGroups. The wall placers
 * follow a shared pattern: PickFace finds a wall face, FindSpan finds a free stretch on it, and
 * WallPlan.ClaimWall reserves that stretch so later pieces avoid it. Because the set pieces run
 * first, they claim wall space before the extras. Every random value is drawn through ctx, and
 * geometry goes into MeshBuilders that ctx.Mesh returns for a material key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Procedural props, platform geometry and wall dressing for tile rooms,
    /// built as mesh geometry on shared materials.
    /// </summary>
    internal static partial class FeatureFactory
    {
        //=== Poolrooms branch ==============================================================

        /// <summary>
        /// Poolrooms dressing: tag-driven set pieces, then a weighted random pick of
        /// extras (each at most twice), grime, rubbish and a warning door.
        /// </summary>
        private static void ApplyPoolrooms(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Halls and stone-walled rooms set some extra weights to zero below and get fewer
            // extras.
            bool hall = ctx.Spec.Tags.Contains("hall");
            bool stone = ctx.WallKey.StartsWith("pr_stone");

            if (ctx.Spec.Tags.Contains("bath"))
                BathSet(ctx, plan);
            if (ctx.Spec.Tags.Contains("pipes"))
            {
                BentPipe(ctx, plan, 0.3f, ctx.Range(2.2f, 2.8f), "pr_pipe", false);
                VerticalPipes(ctx, plan);
            }
            if (ctx.Spec.Tags.Contains("plants"))
            {
                // WallPiece can fail when no span fits, so fewer plants than the count may appear.
                for (int i = ctx.RangeInt(2, 4); i > 0; i--)
                    WallPiece(ctx, plan, PoolroomsPieces.Plant(ctx), 0.5f, 0f);
                VineOnWall(ctx, plan);
            }
            if (ctx.Spec.Tags.Contains("tables"))
                TableGroups(ctx, ctx.RangeInt(2, 4));
            if (ctx.Spec.Tags.Contains("basin"))
            {
                Terrace(ctx);
                BlueColumns(ctx);
            }
            PoolroomsNewDressing(ctx, plan);
            PoolLockersRoll(ctx, plan, size);

            // Each entry holds a weight, a name for the log line and a placer. The placer returns
            // whether something was placed. Done wraps placers that return nothing, so those
            // always count as success.
            var extras = new List<(float Weight, string Name, Func<bool> Place)>
            {
                (3f, "arch pipe", () => ArchPipe(ctx, plan)),
                (hall ? 0f : 2f, "niches", () => NicheBlock(ctx, plan)),
                (hall ? 0.5f : 1.8f, "sign fan", () => Done(() => SignFan(ctx, plan))),
                (2f, "vines", () => Done(() => VineOnWall(ctx, plan))),
                (1.5f, "pipe run", () => Done(() => ConduitRun(ctx, plan))),
                (hall || stone ? 0f : 1.3f, "valve pipe", () => Done(() => BentPipe(ctx, plan, CurbH, ColumnW, "pr_pipe", true))),
                (stone ? 0f : 1f, "vertical pipes", () => Done(() => VerticalPipes(ctx, plan))),
                (stone ? 0f : 1.2f, "trim line", () => Done(() => TrimLine(ctx, plan))),
                (ctx.Spec.Tags.Contains("pool") ? 2.5f : 0f, "lifebuoy", () => Done(() => Lifebuoy(ctx, plan))),
                (hall || stone || ctx.Spec.Tags.Contains("bath") ? 0f : 1.2f, "sink wall", () => SinkWall(ctx, plan)),
                (hall ? 0f : 1.2f, "plant", () => WallPiece(ctx, plan, PoolroomsPieces.Plant(ctx), 0.5f, 0f)),
                (stone ? 2f : 0f, "shrub", () => Done(() => WallShrub(ctx, plan))),
                (0.6f, "fake door", () => Done(() => FakeDoor(ctx, plan))),
                (0.8f, "drain", () => FloorDrain(ctx, plan, size)),
                (0.8f, "grille", () => VentGrille(ctx, plan, size)),
            };

            var placed = new List<string>();
            var uses = new int[extras.Count];
            // Index 2 must stay the sign fan entry. Starting it at 1 of the cap of 2 lets it be
            // picked only once, so reordering the list moves this cap to another entry.
            uses[2] = 1;                                              //sign fan at most once
            // A hall wants RangeInt(1, 3) extras and any other room RangeInt(3, 6).
            int want = hall ? ctx.RangeInt(1, 3) : ctx.RangeInt(3, 6);
            // The limit of 30 tries ends the loop when placements keep failing or too few entries
            // remain.
            for (int done = 0, tries = 0; done < want && tries < 30; tries++)
            {
                // Only entries not yet used twice add to the total, so exhausted entries drop out
                // of the draw.
                float total = 0f;
                for (int i = 0; i < extras.Count; i++)
                    if (uses[i] < 2)
                        total += extras[i].Weight;
                // The loop stops when every remaining entry has zero weight or every entry is used
                // up.
                if (total <= 0f)
                    break;

                // Cumulative walk. In a non-hall room, a roll of 4 first subtracts arch pipe's 3,
                // leaving 1, then subtracts niches' 2, leaving -1, so niches is picked.
                float roll = ctx.Range(0f, total);
                int pick = 0;
                for (; pick < extras.Count; pick++)
                {
                    if (uses[pick] >= 2)
                        continue;
                    roll -= extras[pick].Weight;
                    if (roll <= 0f)
                        break;
                }
                // Float rounding can leave the roll slightly above zero after the last entry, so
                // the index is clamped to the last entry.
                if (pick >= extras.Count)
                    pick = extras.Count - 1;

                // The use is counted before Place runs, so a failed placement still uses up one of
                // the entry's two turns.
                uses[pick]++;
                if (extras[pick].Place())
                {
                    done++;
                    placed.Add(extras[pick].Name);
                }
            }

            // Stone rooms get no floor grime.
            if (!stone && ctx.Chance(0.75f))
                FloorGrime(ctx, ctx.RangeInt(1, hall ? 3 : 5));
            if (!hall && ctx.Chance(0.2f))
            {
                Rubbish(ctx, plan);
                placed.Add("rubbish");
            }
            // WarningDoor runs only when the chance passes, and it is logged only if it succeeds.
            if (!hall && ctx.Chance(0.2f) && WarningDoor(ctx, plan))
                placed.Add("warning door");

            // The log lists only the extras, rubbish and warning door, in the order they were
            // placed. The tag set pieces are not in it.
            Plugin.Log.LogInfo("[Poolrooms] " + ctx.Root.name + ": " + string.Join(", ", placed));
            EnsureShiftGroups(ctx);
        }

        /// <summary>
        /// Turns a void placer into a Func&lt;bool&gt; that always reports success.
        /// </summary>
        private static bool Done(Action a)
        {
            a();
            return true;
        }

        /// <summary>
        /// Places a piece against a free wall span with room in front of it, facing out.
        /// </summary>
        private static bool WallPiece(TileBuildContext ctx, WallPlan plan, FurniturePiece p, float depth, float yawOffset = 0f)
        {
            // The footprint is at least 0.6 wide, scaled by 1.35, plus a 0.2 margin. For example,
            // HalfX 0.5 gives 2 × 0.5 × 1.35 + 0.2 = 1.55.
            float width = 2f * Mathf.Max(p.HalfX, 0.3f) * 1.35f + 0.2f;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // The face must be 0.5 longer than the span. A null face means no candidate is
                // left, so the method gives up at once instead of retrying.
                WallFace face = PickFace(ctx, plan, width + 0.5f, false);
                if (face == null)
                    return false;
                if (!FindSpan(ctx, plan, face, width, 0f, 1.6f, 0.1f, out float u))
                    continue;
                // The position is the middle of the span, set out from the wall by half the scaled
                // depth plus SlabD. For example, depth 0.5 gives 0.3375 + SlabD.
                Vector3 pos = face.Point(u + width / 2f, depth * 1.35f / 2f + SlabD, 0f);
                // The floor in front of the span must be clear for the scaled depth plus 0.2, or
                // the attempt is retried.
                if (!FrontFree(ctx, face, u, u + width, 0f, depth * 1.35f + 0.2f))
                    continue;
                // The wall is claimed only after every check passes, so a failed attempt reserves
                // nothing.
                plan.ClaimWall(face, u, u + width, 0f, 1.6f);
                // Atan2(x, z) gives a heading where +Z is 0°, so a normal of (1, 0, 0) gives 90°.
                // The offset turns pieces whose long side should run along the wall, such as the
                // bathtub's 90.
                float yaw = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg + yawOffset;
                FurnitureFactory.PlaceFixed(ctx, p, new Vector2(pos.x, pos.z), yaw, 0f);
                return true;
            }
            return false;
        }

        private static void BathSet(TileBuildContext ctx, WallPlan plan)
        {
            WallPiece(ctx, plan, PoolroomsPieces.Bathtub(ctx), 0.8f, 90f);
            // The sink piece is placed only when SinkWall reports failure.
            if (!SinkWall(ctx, plan))
                WallPiece(ctx, plan, PoolroomsPieces.Sink(ctx), 0.5f, 0f);
            FakeDoor(ctx, plan);
            if (ctx.Chance(0.6f))
                BentPipe(ctx, plan, CurbH, ColumnW, "pr_pipe", true);
        }

        private static void TableGroups(TileBuildContext ctx, int groups)
        {
            // At most 20 random rectangles are tried, so crowded rooms get fewer groups than asked
            // for.
            for (int placed = 0, tries = 0; placed < groups && tries < 20; tries++)
            {
                // A group needs a 2.6 by 2.6 rectangle that is fully walkable on the occupancy
                // grid.
                if (RandomRect(ctx, 2.6f, 2.6f, 1.2f, out Rect area) && ctx.Grid.IsWalkable(area))
                {
                    TableGroup(ctx, area.center, 0f);
                    placed++;
                }
            }
        }

        /// <summary>
        /// An octagon table with two or three chairs around it, facing in.
        /// </summary>
        private static void TableGroup(TileBuildContext ctx, Vector2 c, float baseY)
        {
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.OctagonTable(ctx), c, ctx.Range(0f, 45f), baseY);
            int chairs = ctx.RangeInt(2, 4);
            float start = ctx.Range(0f, 360f);
            for (int i = 0; i < chairs; i++)
            {
                // Chairs are spaced evenly around the table with ±20° jitter. For example, 3
                // chairs starting at 10° sit near 10°, 130° and 250°.
                float angle = start + i * (360f / chairs) + ctx.Range(-20f, 20f);
                // Sin and cos here match the yaw convention above, where 0° points along +Z.
                var dir = new Vector2(Mathf.Sin(angle * Mathf.Deg2Rad), Mathf.Cos(angle * Mathf.Deg2Rad));
                // Each chair sits 1 to 1.25 from the centre. Its yaw of angle + 180° points it
                // back toward the table, with ±25° jitter.
                FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.PlasticChair(ctx), c + dir * ctx.Range(1f, 1.25f), angle + 180f + ctx.Range(-25f, 25f), baseY);
            }
        }

        /// <summary>
        /// Table groups on top of the room's platforms.
        /// </summary>
        private static void Terrace(TileBuildContext ctx)
        {
            foreach (Platform pf in ctx.Spec.Platforms)
            {
                // The usable area is kept 1.5 inside the room's side and far walls and starts
                // ClosetW past the platform's Z0 edge.
                float x0 = Mathf.Max(pf.X0, -ctx.HalfW + 1.5f);
                float x1 = Mathf.Min(pf.X1, ctx.HalfW - 1.5f);
                float z0 = pf.Z0 + ClosetW;
                float z1 = Mathf.Min(pf.Z1, ctx.HalfD - 1.5f);
                // Platforms narrower than 1 or with no depth left after clamping are skipped.
                if (x1 - x0 < 1f || z1 < z0)
                    continue;
                // Areas wider than 4 get two groups, at a quarter and three quarters of the width.
                // For example, x from -3 to 3 puts them at -1.5 and 1.5.
                int groups = x1 - x0 > 4f ? 2 : 1;
                for (int i = 0; i < groups; i++)
                    TableGroup(ctx, new Vector2(Mathf.Lerp(x0, x1, (i + 0.5f) / groups), (z0 + z1) / 2f), pf.Height);
            }
        }

        /// <summary>
        /// A row of three banded columns along the first corner with walkable room for them.
        /// </summary>
        private static void BlueColumns(TileBuildContext ctx)
        {
            float hx = ctx.HalfW - 0.1f;
            float hz = ctx.HalfD - 0.1f;
            float r = 0.32f;
            // Corners are tried in this order, and only the first one that fits gets columns.
            foreach (Vector2 corner in new[] { new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f), new Vector2(1f, 1f) })
            {
                var centres = new List<Vector3>();
                for (int k = 0; k < 3; k++)
                    centres.Add(new Vector3(corner.x * (hx - r - SlabD - k * 0.72f), 0f, corner.y * (hz - r - SlabD)));
                // Min and Max keep the rectangle correct for either sign of corner.x. The
                // rectangle adds a 0.3 margin around the row.
                Rect area = Rect.MinMaxRect(
                    Mathf.Min(centres[0].x, centres[2].x) - r - 0.3f, centres[0].z - r - 0.3f,
                    Mathf.Max(centres[0].x, centres[2].x) + r + 0.3f, centres[0].z + r + 0.3f);
                // The corner is rejected if any single column's footprint is not walkable.
                if (centres.Exists(c => !ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(c.x, c.z, r, r))))
                    continue;

                MeshBuilder column = ctx.Mesh("pr_column");
                MeshBuilder band = ctx.Mesh(GapKey);
                foreach (Vector3 c in centres)
                {
                    column.Tube(c, c + Vector3.up * ctx.H, r, 14, false);
                    foreach (float y in new[] { ctx.H - 0.9f, ctx.H - 0.75f })
                        band.Tube(c + Vector3.up * y, c + Vector3.up * (y + SlabD), r + PanelLift, 14, true);
                    // Each column gets a full-height box collider.
                    ctx.Collider(c + Vector3.up * (ctx.H / 2f), new Vector3(2f * r, ctx.H, 2f * r), 0f, null);
                }
                // The whole row's area is blocked on the grid so later floor placement avoids it.
                ctx.Grid.Mark(area, Cell.Blocked);
                return;
            }
        }

        /// <summary>
        /// Vines hanging from the ceiling over a free wall span.
        /// </summary>
        private static void VineOnWall(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 2f, false);
                if (face == null)
                    return;
                float width = ctx.Range(0.9f, 2.2f);
                // The vine span reaches from the ceiling down by drop, which is at most DeckD.
                float drop = ctx.Range(0.9f, DeckD);
                if (FindSpan(ctx, plan, face, width, ctx.H - drop, ctx.H, 0.2f, out float u))
                {
                    plan.ClaimWall(face, u, u + width, ctx.H - drop, ctx.H);
                    // Leaves hang from just under the ceiling, PanelLift below ctx.H.
                    Vines(ctx, face.Point(u + width / 2f, 0f, 0f), face.A, face.N, width, ctx.H - PanelLift, drop);
                    return;
                }
            }
        }

        /// <summary>
        /// A curtain of leaves hanging from topY, longest in the middle of the width.
        /// </summary>
        private static void Vines(TileBuildContext ctx, Vector3 mid, Vector3 along, Vector3 n, float width, float topY, float maxDrop)
        {
            MeshBuilder light = ctx.Mesh(Leaf);
            MeshBuilder dark = ctx.Mesh("pr_leaf_dark");
            // The leaf count grows with width and drop. For example, width 2 and maxDrop 1.5 give
            // round(2 × 55 × 1.1) = 121.
            int count = Mathf.RoundToInt(width * 55f * (0.6f + maxDrop / 3f));
            for (int i = 0; i < count; i++)
            {
                float s = ctx.Range(-1f, 1f);
                // Reach follows a parabola in s: 1 at the middle of the span and 0.3 at its edges.
                float reach = (1f - s * s) * 0.7f + 0.3f;
                // Raising a uniform value to the power 0.7 moves it upward, for example 0.5 to
                // about 0.62, which favours longer drops.
                float drop = maxDrop * reach * Mathf.Pow(ctx.Range(0f, 1f), 0.7f);
                // Leaves are set out from the wall by PanelLift to 0.11.
                Vector3 pos = new Vector3(mid.x, topY - drop, mid.z) + along * (s * width / 2f) + n * ctx.Range(PanelLift, 0.11f);
                LeafQuad(ctx.Chance(0.4f) ? dark : light, ctx, pos, along, n, ctx.Range(0.045f, 0.085f));
            }
        }

        /// <summary>
        /// One diamond-shaped two-sided leaf at a random spin in the plane facing n.
        /// </summary>
        private static void LeafQuad(MeshBuilder mb, TileBuildContext ctx, Vector3 c, Vector3 along, Vector3 n, float size)
        {
            float spin = ctx.Range(0f, 2f * Mathf.PI);
            // The leaf's long axis spins within the plane made by the wall direction and up.
            Vector3 axis = along * Mathf.Cos(spin) + Vector3.up * Mathf.Sin(spin);
            Vector3 side = Vector3.Cross(n, axis).normalized;
            Vector3 normal = (n + new Vector3(ctx.Range(-0.4f, 0.4f), ctx.Range(-0.2f, 0.4f), ctx.Range(-0.4f, 0.4f))).normalized;
            // The diamond is half as wide as it is long times 0.55. The second quad has reversed
            // winding and the opposite normal, so the leaf shows from both sides.
            mb.Quad(c - axis * size, c + side * size * 0.55f, c + axis * size, c - side * size * 0.55f, normal,
                new Vector2(0f, 0.5f), new Vector2(0.5f, 1f), new Vector2(1f, 0.5f), new Vector2(0.5f, 0f));
            mb.Quad(c - axis * size, c - side * size * 0.55f, c + axis * size, c + side * size * 0.55f, -normal,
                new Vector2(0f, 0.5f), new Vector2(0.5f, 0f), new Vector2(1f, 0.5f), new Vector2(0.5f, 1f));
        }

        /// <summary>
        /// A round leafy shrub mounted high on a free wall span.
        /// </summary>
        private static void WallShrub(TileBuildContext ctx, WallPlan plan)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                WallFace face = PickFace(ctx, plan, 1.5f, false);
                if (face == null)
                    return;
                // The shrub is centred 2.2 to 2.9 high, and its span adds a 0.1 margin around the
                // ball.
                float r = ctx.Range(0.28f, BeamT);
                float y = ctx.Range(2.2f, 2.9f);
                if (FindSpan(ctx, plan, face, 2f * r + 0.2f, y - r - 0.1f, y + r + 0.1f, 0.6f, out float u))
                {
                    plan.ClaimWall(face, u, u + 2f * r + 0.2f, y - r - 0.1f, y + r + 0.1f);
                    // The centre sits on the wall surface, so the leaf directions below make a
                    // half-ball.
                    Vector3 centre = face.Point(u + r + 0.1f, 0f, y);
                    MeshBuilder light = ctx.Mesh(Leaf);
                    MeshBuilder dark = ctx.Mesh("pr_leaf_dark");
                    for (int i = 0; i < 90; i++)
                    {
                        Vector3 dir = Random3(ctx);
                        // Reflect flips the normal component of directions below the SlabD
                        // threshold, which turns most leaves away from the wall.
                        if (Vector3.Dot(dir, face.N) < SlabD)
                            dir = Vector3.Reflect(dir, face.N);
                        LeafQuad(ctx.Chance(0.4f) ? dark : light, ctx, centre + dir * r * ctx.Range(0.55f, 1f), face.A, dir, ctx.Range(0.05f, 0.09f));
                    }
                    return;
                }
            }
        }

        //uniform random unit vector
        private static Vector3 Random3(TileBuildContext ctx)
        {
            // A uniform height in [-1, 1] with a uniform angle gives points spread evenly over the
            // unit sphere, by Archimedes' hat-box result.
            float y = ctx.Range(-1f, 1f);
            float a = ctx.Range(0f, 2f * Mathf.PI);
            float r = Mathf.Sqrt(1f - y * y);
            return new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));
        }
    }
}
