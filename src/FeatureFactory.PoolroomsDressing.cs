using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FeatureFactory
{
    //=== Kit dressing ==================================================================

    /// <summary>
    /// The kit alcove atop a platform: a raised shelf block against the far wall,
    /// furnishings on top, two light anchors, a ceiling panel strip and trailing vines.
    /// </summary>
    private static void AlcoveShelf(TileBuildContext ctx, WallPlan plan)
    {
        float hx = ctx.HalfW, hz = ctx.HalfD, ty = ctx.H;
        const float nicheD = 0.1f;                                //inset from the side and back walls
        float recessZ = hz - ClosetW - 0.4f;                      //alcove opening plane (behind the closet strip)
        const float alcoveH = 1.35f;                              //shelf height

        // The front plane sits half the combined niche inset and slab depth in front of
        // recessZ, so the shelf front is offset from the closet strip.
        float zNear = recessZ + (nicheD + SlabD) / 2f;            //shelf front plane
        float zFar = hz - nicheD;                                 //shelf back plane
        float zMid = (zNear + zFar) / 2f;
        var slab = new Vector3(0f, alcoveH / 2f, zMid);
        var slabSize = new Vector3((hx - nicheD) * 2f, alcoveH, zFar - zNear);
        ctx.Mesh(ctx.WallKey).SolidBox(slab, slabSize, 0f, 2f, true, false);
        TileFactory.SafeTag(ctx.Collider(slab, slabSize, 0f, null).gameObject, ctx.Biome.FloorTag);
        //keep bodies off the alcove in the growth map
        ctx.Grid.Mark(Rect.MinMaxRect(-hx, recessZ - CurbH, hx, hz), Cell.Blocked);
        //no ceiling panels over the alcove; claim the walls behind and beside it
        ctx.NoPanelZones.Add(Rect.MinMaxRect(-hx, recessZ - 0.1f, hx, hz));
        foreach (var face in plan.Faces)
        {
            var a0 = face.Point(0f, 0f, 0f);
            var a1 = face.Point(face.Len, 0f, 0f);
            // A face whose lowest z is in front of the opening plane by less than 0.01 is the
            // back wall. A face that only crosses the plane is a side wall beside the shelf.
            if (Mathf.Min(a0.z, a1.z) > recessZ - 0.01f)
                plan.ClaimWall(face, 0f, face.Len, 0f, ty);       //back wall: no canvas behind the shelf
            else if (Mathf.Max(a0.z, a1.z) > recessZ)             //side wall: claim the span beside the shelf
            {
                // Both ends are projected with a0.x, so this assumes side walls run along z
                // with a fixed x. uA and uB are sorted because the face direction decides
                // which one is smaller.
                float uA = face.Lateral(new Vector3(a0.x, 0f, recessZ - 0.2f));
                float uB = face.Lateral(new Vector3(a0.x, 0f, hz));
                plan.ClaimWall(face, Mathf.Min(uA, uB), Mathf.Max(uA, uB), 0f, ty);
            }
        }

        //span of the opening in the interior wall along the alcove front, if any
        float spanL = -2f, spanR = 2f;
        foreach (var w in ctx.Spec.InteriorWalls)
        {
            // Only interior walls that lie on the alcove opening plane (within 0.01) and have
            // an opening are used. If several match, the last one sets the span. With no
            // match, the default span stays at -2 to 2.
            if (Mathf.Abs(w.A.y - recessZ) >= 0.01f || w.Openings.Count <= 0)
                continue;
            var o = w.Openings[0];
            spanL = w.A.x + o.Center - o.Width / 2f;
            spanR = w.A.x + o.Center + o.Width / 2f;
        }

        //panel strip under the ceiling across the opening span
        ctx.Mesh(ctx.Biome.PanelKey).FlatRectUnit(spanL + 0.3f, zMid - WallBand, spanR - 0.3f, zMid + WallBand, ty - 0.01f, false);

        //two light anchors under the ceiling
        for (int i = 0; i < 2; i++)
            ctx.Child("LightAnchor_Alc" + i, new Vector3(Mathf.Lerp(spanL, spanR, WallBand + 0.5f * i), ty - 0.1f, zMid), null, null);

        //a few seats, a mailbox and plants spread along the shelf, facing out
        int count = ctx.RangeInt(2, 5);
        // Stool appears twice, so it is twice as likely as each other piece.
        var furns = new Func<TileBuildContext, FurniturePiece>[] { PoolroomsPieces.Stool, PoolroomsPieces.Stool, PoolroomsPieces.WoodChair, PoolroomsPieces.Mailbox, PoolroomsPieces.Plant };

        for (int n = 0; n < count; n++)
        {
            // Pieces sit at the centres of count equal slots inside the span, which is inset
            // by 0.6 on each side. For count 4 these are the fractions 0.125, 0.375, 0.625 and
            // 0.875, each with up to 0.2 of jitter.
            float x = Mathf.Lerp(spanL + 0.6f, spanR - 0.6f, (n + 0.5f) / count) + ctx.Range(-0.2f, 0.2f);
            // The yaw of 180 turns the pieces toward -z, out of the alcove, and they are
            // lifted to the shelf top.
            FurnitureFactory.PlaceFixed(ctx, ctx.Pick(furns)(ctx), new Vector2(x, zMid + ctx.Range(-0.1f, CurbH)), 180f + ctx.Range(-25f, 25f), alcoveH);
        }
        float sideX = ctx.Chance(0.5f) ? spanL + 0.6f : spanR - 0.6f;
        Vines(ctx, new Vector3(sideX, 0f, recessZ + 0.12f), Vector3.right, -Vector3.forward, ctx.Range(0.8f, ClosetW), 2.8f, ctx.Range(0.6f, 1.1f));
    }

    /// <summary>
    /// The kit ceiling run: an offset overhang from the -X wall plus a row of
    /// small discs under it.
    /// </summary>
    private static void Soffit(TileBuildContext ctx)
    {
        float hx = ctx.HalfW, hz = ctx.HalfD, ty = ctx.H;
        // The depth is capped at 60% of the half width, so the overhang stays inside the room
        // on narrow tiles.
        float depth = Mathf.Min(DeckD, ctx.HalfW * 0.6f);          //overhang depth along the -X end wall
        const float thick = 0.45f;
        float x0 = -hx + 0.1f, x1 = x0 + depth;
        ctx.Mesh(ctx.CeilingKey).SolidBox(new Vector3((x0 + x1) / 2f, ty - thick / 2f, 0f), new Vector3(depth, thick, 2f * hz), 0f, 2f, false, true);
        //no ceiling panels over or beside the overhang
        ctx.NoPanelZones.Add(Rect.MinMaxRect(-hx, -hz, x1 + 0.3f, hz));

        //small discs along the underside of the overhang
        for (float y = -hz + 2f; y < hz - 1.5f; y += BeamY0)
            ctx.Mesh(ctx.Biome.PanelKey).Disc((x0 + x1) / 2f, y, ty - thick - DecalLift, 0.11f, 12, true);
    }

    //=== Lighting ======================================================================

    /// <summary>
    /// Wall sconces on the longest walls first, evenly spaced, capped by room size.
    /// </summary>
    private static void WallLights(TileBuildContext ctx, WallPlan plan)
    {
        BiomeDef biome = ctx.Biome;
        float spacing = Mathf.Max(3f, biome.WallLightSpacing);
        float y = Mathf.Min(3.3f, ctx.H - 0.9f);
        // One sconce per 25 units of floor area, kept between 2 and 5. A 10 by 10 room gets 4.
        int max = Mathf.Clamp(Mathf.RoundToInt(ctx.Spec.W * ctx.Spec.D / 25f), 2, 5);
        int placed = 0;

        var faces = new List<WallFace>(plan.Faces);
        faces.Sort((p, q) => q.Len.CompareTo(p.Len));
        foreach (var face in faces)
        {
            // Walls are taken longest first, so the sconce budget goes to long walls. Faces
            // shorter than ClosetW get no sconce.
            if (face.Len < ClosetW || placed >= max)
                continue;
            // Sconces sit at slot centres. A face of length 7 with spacing 3 gets 2 slots, at
            // 1.75 and 5.25.
            int slots = Mathf.Max(1, Mathf.FloorToInt(face.Len / spacing));
            for (int i = 0; i < slots && placed < max; i++)
            {
                float u = (i + 0.5f) * face.Len / slots;
                if (!plan.WallFree(face, u - OutpostWall, u + OutpostWall, y - 0.45f, y + Tread, 0.2f, 0.12f))
                    continue;
                plan.ClaimWall(face, u - OutpostWall, u + OutpostWall, y - 0.45f, y + Tread);
                PoolSconce(ctx, face.Point(u, 0f, y), face.N, placed.ToString());
                placed++;
            }
        }
    }

    /// <summary>
    /// A half-round glass shade against the wall with a bronze frame of two struts,
    /// a bottom bar and three rings. With a fixture, the shade gets its own mesh object.
    /// </summary>
    private static void Sconce(TileBuildContext ctx, Vector3 p, Vector3 n, string glassKey, GameObject fixture = null)
    {
        Vector3 right = Vector3.Cross(Vector3.up, -n).normalized;
        Vector3 Around(float yy, float a, float r) => p + Vector3.up * yy + (n * Mathf.Cos(a) + right * Mathf.Sin(a)) * r;

        // With a fixture, the glass goes into a separate mesh under it so it can be handled on
        // its own. Without one, it merges into the shared glass mesh.
        MeshBuilder glass = fixture != null ? new MeshBuilder() : ctx.Mesh(glassKey);
        HalfCone(glass, p, n, right, -0.32999998f, HalfWallT,
            y => y < -0.26f ? Mathf.Lerp(0.060000002f, 0.075f, (y + 0.26f + 0.07f) / 0.07f) : SlopeDepth(y));
        if (fixture != null)
        {
            GameObject shade = ctx.Child("Mesh_" + glassKey, Vector3.zero, fixture, null);
            shade.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(glass.ToMesh(ctx.Root.name + "_" + fixture.name));
            shade.AddComponent<MeshRenderer>();
        }

        MeshBuilder frame = ctx.Mesh("pr_bronze");
        foreach (float side in new[] { -1f, 1f })
            frame.Tube(p + Vector3.up * -0.29f + right * side * 0.11f + n * 0.012f,
                       p + Vector3.up * 0.21f + right * side * 0.215f + n * 0.012f, 0.013f, 4, true);
        frame.Tube(p + Vector3.up * -0.29f - right * 0.11f + n * 0.012f,
                   p + Vector3.up * -0.29f + right * 0.11f + n * 0.012f, 0.012f, 4, true);
        foreach (float ringY in new[] { -0.24f, -0.019999996f, 0.17f })
        {
            var ring = new List<Vector3>();
            // Thirteen points from -90 to +90 degrees make a half ring flush with the wall,
            // 0.008 outside the shade.
            for (int k = 0; k <= 12; k++)
                ring.Add(Around(ringY, -Mathf.PI / 2f + k * Mathf.PI / 12f, SlopeDepth(ringY) + 0.008f));
            frame.SweepTube(ring, 0.008f, 6, true, true);
        }
    }

    /// <summary>
    /// Half a surface of revolution in front of the wall (both faces), radius by height,
    /// with a downward cap at the bottom.
    /// </summary>
    private static void HalfCone(MeshBuilder mb, Vector3 p, Vector3 n, Vector3 right, float y0, float y1, Func<float, float> radius)
    {
        // The surface is emitted twice with flipped normals so the shade shows from both
        // sides. Winding order is not changed.
        for (int side = 0; side < 2; side++)
        {
            for (int row = 0; row < 8; row++)
            {
                for (int seg = 0; seg < 12; seg++)
                {
                    float ya = Mathf.Lerp(y0, y1, row / 8f);
                    float yb = Mathf.Lerp(y0, y1, (row + 1) / 8f);
                    float a0 = -Mathf.PI / 2f + seg * Mathf.PI / 12f;
                    float a1 = a0 + Mathf.PI / 12f;
                    Vector3 d0 = n * Mathf.Cos(a0) + right * Mathf.Sin(a0);
                    Vector3 d1 = n * Mathf.Cos(a1) + right * Mathf.Sin(a1);
                    Vector3 v0 = p + Vector3.up * ya + d0 * radius(ya);
                    Vector3 v1 = p + Vector3.up * yb + d0 * radius(yb);
                    Vector3 v2 = p + Vector3.up * yb + d1 * radius(yb);
                    Vector3 v3 = p + Vector3.up * ya + d1 * radius(ya);
                    Vector3 normal = ((d0 + d1) * 0.5f).normalized * (side == 0 ? 1f : -1f);
                    mb.Quad(v0, v1, v2, v3, normal, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                }
            }
        }

        float rBase = radius(y0);
        for (int seg = 0; seg < 12; seg++)
        {
            float a0 = -Mathf.PI / 2f + seg * Mathf.PI / 12f;
            float a1 = a0 + Mathf.PI / 12f;
            Vector3 c = p + Vector3.up * y0;
            // Each bottom cap quad repeats the centre vertex, which makes it a triangle fan
            // facing down.
            mb.Quad(c, c + (n * Mathf.Cos(a0) + right * Mathf.Sin(a0)) * rBase, c + (n * Mathf.Cos(a1) + right * Mathf.Sin(a1)) * rBase, c,
                Vector3.down, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.right, new Vector2(0.5f, 0.5f));
        }
    }

    private static void ApplyPoolrooms(TileBuildContext ctx, WallPlan plan, TileSize size)
    {
        var hall = ctx.Spec.Tags.Contains("hall");
        // Stone-walled rooms get spa dressing and shrubs instead of most of the plumbing.
        var wet = ctx.WallKey.StartsWith("pr_stone");

        // Diving rooms get only their own dressing and skip all extras. Shift groups are still
        // ensured on this exit as well.
        if (ctx.Spec.Tags.Contains(DivingTag))
        {
            DivingDressing(ctx, plan);
            Plugin.Log.LogInfo($"[Poolrooms] {ctx.Root.name}: diving room");
            EnsureShiftGroups(ctx);
            return;
        }
        if (ctx.Spec.Tags.Contains("bath")) BathSet(ctx, plan);
        if (ctx.Spec.Tags.Contains("pipes"))
        {
            BentPipe(ctx, plan, TbSlab, ctx.Range(TbDepth, NookWallZ), "pr_pipe", valve: false);
            VerticalPipes(ctx, plan);
        }
        if (ctx.Spec.Tags.Contains("plants"))
        {
            for (var i = ctx.RangeInt(2, 4); i > 0; i--)
                WallPiece(ctx, plan, PoolroomsPieces.Plant(ctx), 0.5f);
            VineOnWall(ctx, plan);
        }
        if (ctx.Spec.Tags.Contains("tables")) TableGroups(ctx, ctx.RangeInt(2, 4));
        if (ctx.Spec.Tags.Contains("basin"))
        {
            Terrace(ctx);
            BlueColumns(ctx);
        }
        // Spa dressing goes only into stone-walled rooms that are not halls.
        if (wet && !hall) SpaWallDressing(ctx, plan);
        PoolroomsNewDressing(ctx, plan);
        PoolLockersRoll(ctx, plan, size);

        // Poolrooms extras — a weighted roll over wall and floor features; each can be tried at most twice.
        var roll = new List<(float, Func<bool>)>
        {
            (3.0f, () => ArchPipe(ctx, plan)),
            (hall ? 0f : 2.0f, () => NicheBlock(ctx, plan)),
            (hall ? 0.5f : 1.8f, () => Done(() => SignFan(ctx, plan))),
            (2.0f, () => Done(() => VineOnWall(ctx, plan))),
            (1.5f, () => Done(() => ConduitRun(ctx, plan))),
            // Valve pipes stay out of halls and stone-walled rooms.
            (hall || wet ? 0f : 1.3f, () => Done(() => BentPipe(ctx, plan, 0.15f, 0.55f, "pr_pipe", valve: true))),
            (wet ? 0f : 1.0f, () => Done(() => VerticalPipes(ctx, plan))),
            (wet ? 0f : 1.2f, () => Done(() => TrimLine(ctx, plan))),
            (ctx.Spec.Tags.Contains("pool") ? 2.5f : 0f, () => Done(() => Lifebuoy(ctx, plan))),
            (hall || wet || ctx.Spec.Tags.Contains("bath") ? 0f : 1.2f, () => SinkWall(ctx, plan)),
            (hall ? 0f : 1.2f, () => WallPiece(ctx, plan, PoolroomsPieces.Plant(ctx), 0.5f)),
            (wet ? 2.0f : 0f, () => Done(() => WallShrub(ctx, plan))),
            (0.6f, () => Done(() => FakeDoor(ctx, plan))),
            (0.8f, () => FloorDrain(ctx, plan, size))
        };
        // Names are matched to the roll by index, so an entry added to one list needs its name at
        // the same position in the other.
        var names = new[]
        {
            "arch pipe", "niches", "sign fan", "vines", "pipe run", "valve pipe", "vertical pipes", "trim line", "lifebuoy",
            "sink wall", "plant", "shrub", "fake door", "drain"
        };
        var made = new List<string>();
        var tries = new int[roll.Count];
        tries[2] = 1; // the sign fan gets a single try
        // Halls aim for 1 to 3 extras, other rooms 3 to 6.
        var target = hall ? ctx.RangeInt(1, 3) : ctx.RangeInt(3, 6);
        // guard caps the loop at 30 picks, because picks that fail do not advance built. Entries
        // with two tries are left out of the total.
        for (int built = 0, guard = 0; built < target && guard < 30; guard++)
        {
            float total = 0f;
            for (var i = 0; i < roll.Count; i++) if (tries[i] < 2) total += roll[i].Item1;
            // Every remaining entry is either used up or has zero weight, so nothing is left to
            // pick.
            if (total <= 0f) break;
            var pick = ctx.Range(0f, total);
            var idx = 0;
            for (; idx < roll.Count; idx++)
            {
                if (tries[idx] >= 2) continue;
                pick -= roll[idx].Item1;
                if (pick <= 0f) break;
            }
            // Float rounding can leave pick just above zero after every weight is subtracted.
            // Without this clamp idx would run past the end of the list.
            if (idx >= roll.Count) idx = roll.Count - 1;
            tries[idx]++;
            // A failed builder still uses up one of its two tries but does not count toward
            // target.
            if (!roll[idx].Item2()) continue;
            built++;
            made.Add(names[idx]);
        }
        // Some pool rooms are clean; the rest get patches of grime on the floor, non-hall rooms more.
        if (!wet && ctx.Chance(0.75f)) FloorGrime(ctx, ctx.RangeInt(1, hall ? 3 : 5));
        // Rare trash, never in halls.
        if (!hall && ctx.Chance(0.09f))
        {
            Rubbish(ctx, plan);
            made.Add("rubbish");
        }
        // The chance is rolled first. WarningDoor is tried only when it passes, and is logged only
        // if it succeeded.
        if (!hall && ctx.Chance(0.2f) && WarningDoor(ctx, plan)) made.Add("warning door");
        PolishWear(ctx, plan);
        Plugin.Log.LogInfo($"[Poolrooms] {ctx.Root.name}: {string.Join(", ", made)}");
        EnsureShiftGroups(ctx);
    }

    /// <summary>
    /// Adapts a void builder for the roll. It always returns true, so the roll always counts that
    /// builder as built.
    /// </summary>
    private static bool Done(Action a)
    {
        a();
        return true;
    }

    private static bool WallPiece(TileBuildContext ctx, WallPlan plan, FurniturePiece p, float depth, float yawOffset = 0f)
    {
        // The slot is 1.35 times the piece's width plus 0.2. A HalfX of 0.4, with TbSlab smaller,
        // gives 2 × 0.4 × 1.35 + 0.2 = 1.28.
        var width = 2f * Mathf.Max(p.HalfX, TbSlab) * 1.35f + 0.2f;
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var face = PickFace(ctx, plan, width + 0.5f, false);
            if (face == null) return false;
            if (!FindSpan(ctx, plan, face, width, 0f, 1.6f, 0.1f, out var start)) continue;
            var s = start + width / 2f;
            // The piece's centre stands out from the wall by half its scaled depth plus 0.05.
            // Depth 0.5 gives 0.3875.
            var c = face.Point(s, depth * 1.35f / 2f + 0.05f, 0f);
            // The floor in front must be free to the scaled depth plus 0.2, which is 0.875 for
            // depth 0.5.
            if (!FrontFree(ctx, face, start, start + width, 0f, depth * 1.35f + 0.2f)) continue;
            plan.ClaimWall(face, start, start + width, 0f, 1.6f);
            // Atan2 of the normal's x and z gives the yaw that turns the piece to face out of the
            // wall. yawOffset turns it further, by 90 for the bathtub.
            var yaw = Mathf.Atan2(face.N.x, face.N.z) * Mathf.Rad2Deg + yawOffset;
            FurnitureFactory.PlaceFixed(ctx, p, new Vector2(c.x, c.z), yaw, 0f, true);
            return true;
        }
        return false;
    }

    // Bathroom set: tub, a sink (wall-mounted if possible), a fake door and sometimes a valve pipe.
    private static void BathSet(TileBuildContext ctx, WallPlan plan)
    {
        WallPiece(ctx, plan, PoolroomsPieces.Bathtub(ctx), 0.8f, 90f);
        // If no wall-mounted sink fits, a freestanding sink piece is placed instead.
        if (!SinkWall(ctx, plan)) WallPiece(ctx, plan, PoolroomsPieces.Sink(ctx), 0.5f);
        FakeDoor(ctx, plan);
        if (ctx.Chance(0.6f)) BentPipe(ctx, plan, 0.15f, 0.55f, "pr_pipe", valve: true);
    }

    // Octagon tables ringed by plastic chairs at an even angular spacing.
    private static void TableGroups(TileBuildContext ctx, int groups)
    {
        for (int placed = 0, guard = 0; placed < groups && guard < 20; guard++)
        {
            if (!RandomRect(ctx, 2.6f, 2.6f, 1.2f, out var r) || !ctx.Grid.IsWalkable(r)) continue;
            TableGroup(ctx, r.center, 0f);
            placed++;
        }
    }

    // Pieces of one group are parented under a named child while they are placed.
    private static void TableGroup(TileBuildContext ctx, Vector2 c, float baseY)
    {
        // FixedParent is static. The finally clears it even if placement throws, so later fixed
        // pieces are not parented under this group.
        FurnitureFactory.FixedParent = ctx.Child(TableGroupName, Vector3.zero);
        try { TableGroupPieces(ctx, c, baseY); }
        finally { FurnitureFactory.FixedParent = null; }
    }

    private static void TableGroupPieces(TileBuildContext ctx, Vector2 c, float baseY)
    {
        FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.OctagonTable(ctx), c, ctx.Range(0f, 45f), baseY);
        var chairs = ctx.RangeInt(2, 4);
        var start = ctx.Range(0f, 360f);
        for (var i = 0; i < chairs; i++)
        {
            // Chairs face the table, then jitter.
            var away = start + i * (360f / chairs) + ctx.Range(-20f, 20f);
            // Sin and cos here follow the same yaw convention as the placement, so away + 180
            // turns each chair back toward the table.
            var dir = new Vector2(Mathf.Sin(away * Mathf.Deg2Rad), Mathf.Cos(away * Mathf.Deg2Rad));
            FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.PlasticChair(ctx), c + dir * ctx.Range(1.0f, 1.25f),
                away + 180f + ctx.Range(-25f, 25f), baseY);
        }
    }

    // A step terrace gets its own octagon group(s), raised to its deck.
    private static void Terrace(TileBuildContext ctx)
    {
        foreach (var p in ctx.Spec.Platforms)
        {
            var x0 = Mathf.Max(p.X0, -ctx.HalfW + 1.5f);
            var x1 = Mathf.Min(p.X1, ctx.HalfW - 1.5f);
            var z0 = p.Z0 + 1.4f; // clear of the riser
            var z1 = Mathf.Min(p.Z1, ctx.HalfD - 1.5f);
            // Platforms less than 1 wide, or with no depth left once the riser is cleared, get no
            // tables.
            if (x1 - x0 < 1f || z1 < z0) continue;
            // Platforms wider than 4 get two groups, centred at one quarter and three quarters of
            // the usable width.
            var across = x1 - x0 > 4f ? 2 : 1;
            for (var i = 0; i < across; i++)
                TableGroup(ctx, new Vector2(Mathf.Lerp(x0, x1, (i + 0.5f) / across), (z0 + z1) / 2f), p.Height);
        }
    }

    // Corrugated support columns in one corner of a basin room.
    private static void BlueColumns(TileBuildContext ctx)
    {
        const float r = 0.32f;
        var x = ctx.HalfW - 0.1f;
        var z = ctx.HalfD - 0.1f;
        // A row of three columns goes into the first corner whose footprint stays clear.
        var corners = new[] { new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1), new Vector2(1, 1) };
        foreach (var corner in corners)
        {
            var col = new List<Vector3>();
            for (var k = 0; k < 3; k++)
                col.Add(new Vector3(corner.x * (x - r - 0.05f - k * 0.72f), 0f, corner.y * (z - r - 0.05f)));
            // Min/max are taken because the corner's sign decides whether column 0 or column 2
            // lies further out. Each side gets r plus TbSlab as margin.
            var footprint = Rect.MinMaxRect(Mathf.Min(col[0].x, col[2].x) - r - TbSlab, col[0].z - r - TbSlab,
                Mathf.Max(col[0].x, col[2].x) + r + TbSlab, col[0].z + r + TbSlab);
            if (col.Exists(p => !ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(p.x, p.z, r, r)))) continue;
            var col1 = ctx.Mesh("pr_column");
            var g1 = ctx.Mesh(GapKey);
            foreach (var ct in col)
            {
                CorrugatedColumn(col1, ct, ctx.H, r);
                // Two dark collars below the ceiling, plus one vent box.
                foreach (var y in new[] { ctx.H - 0.9f, ctx.H - 0.75f })
                    g1.Tube(ct + Vector3.up * y, ct + Vector3.up * (y + 0.05f), r + 0.02f, 14);
                ColumnVent(ctx, ct, r, ctx.H - 0.55f);
                ctx.Collider(ct + Vector3.up * (ctx.H / 2f), new Vector3(2 * r, ctx.H, 2 * r), 0f);
            }
            // The footprint is blocked only after building, so later features avoid the columns.
            ctx.Grid.Mark(footprint, Cell.Blocked);
            // Only the first clear corner gets columns. Corners are tried in a fixed order, not at
            // random.
            return;
        }
    }

    // Vines hanging from the ceiling along a wall.
    private static void VineOnWall(TileBuildContext ctx, WallPlan plan)
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var face = PickFace(ctx, plan, 2f, false);
            if (face == null) break;
            var width = ctx.Range(0.9f, 2.2f);
            var maxDrop = ctx.Range(0.9f, 2.4f);
            // The span runs from the deepest possible drop up to the ceiling, so the whole vine
            // curtain is claimed.
            if (!FindSpan(ctx, plan, face, width, ctx.H - maxDrop, ctx.H, 0.2f, out var start)) continue;
            plan.ClaimWall(face, start, start + width, ctx.H - maxDrop, ctx.H);
            Vines(ctx, face.Point(start + width / 2f, 0f, 0f), face.A, face.N, width, ctx.H - 0.02f, maxDrop);
            return;
        }
    }

    private static void Vines(TileBuildContext ctx, Vector3 mid, Vector3 along, Vector3 n, float width, float topY, float maxDrop)
    {
        var leaf = ctx.Mesh(Leaf);
        var dark = ctx.Mesh("pr_leaf_dark");
        // Leaf count grows with both width and drop. Width 2 and drop 2.4 give 2 × 55 × 1.4 = 154
        // leaves.
        var count = Mathf.RoundToInt(width * 55f * (0.6f + maxDrop / 3f));
        for (var i = 0; i < count; i++)
        {
            // Lowest at centre; outer strands dangle short, the centre reaches its full drop.
            var t = ctx.Range(-1f, 1f);
            // The envelope is 1.0 at the centre (t = 0) and 0.3 at either edge (t = ±1).
            var envelope = (1f - t * t) * 0.7f + 0.3f;
            // Raising a uniform value to the power 0.7 skews drops toward the envelope's full
            // length.
            var drop = maxDrop * envelope * Mathf.Pow(ctx.Range(0f, 1f), 0.7f);
            var pos = new Vector3(mid.x, topY - drop, mid.z) + along * (t * width / 2f) + n * ctx.Range(0.02f, 0.11f);
            LeafQuad(ctx.Chance(0.4f) ? dark : leaf, ctx, pos, along, n, ctx.Range(0.045f, 0.085f));
        }
    }

    /// <summary>
    /// Two quads with opposite winding and opposite normals make each leaf visible from both sides.
    /// </summary>
    private static void LeafQuad(MeshBuilder mb, TileBuildContext ctx, Vector3 c, Vector3 along, Vector3 n, float size)
    {
        var t = ctx.Range(0f, Mathf.PI * 2f);
        var across = along * Mathf.Cos(t) + Vector3.up * Mathf.Sin(t);
        var tang = Vector3.Cross(n, across).normalized;
        var tilt = (n + new Vector3(ctx.Range(-0.4f, 0.4f), ctx.Range(-0.2f, 0.4f), ctx.Range(-0.4f, 0.4f))).normalized;
        mb.Quad(c - across * size, c + tang * size * 0.55f, c + across * size, c - tang * size * 0.55f, tilt,
            new Vector2(0f, .5f), new Vector2(.5f, 1f), new Vector2(1f, .5f), new Vector2(.5f, 0f));
        mb.Quad(c - across * size, c - tang * size * 0.55f, c + across * size, c + tang * size * 0.55f, -tilt,
            new Vector2(0f, .5f), new Vector2(.5f, 0f), new Vector2(1f, .5f), new Vector2(.5f, 1f));
    }

    // Leafy shrubs on the walls, built from the same leaves as the ceiling vines.
    private static void WallShrub(TileBuildContext ctx, WallPlan plan)
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var face = PickFace(ctx, plan, 1.5f, false);
            if (face == null) break;
            var r = ctx.Range(0.28f, 0.42f);
            var y = ctx.Range(TbDepth, 2.9f);
            var length = 2f * r + 0.2f;
            if (!FindSpan(ctx, plan, face, length, y - r - 0.1f, y + r + 0.1f, 0.6f, out var start)) continue;
            plan.ClaimWall(face, start, start + length, y - r - 0.1f, y + r + 0.1f);
            var mid = face.Point(start + r + 0.1f, 0f, y);
            var leaf = ctx.Mesh(Leaf);
            var dark = ctx.Mesh("pr_leaf_dark");
            for (var i = 0; i < 90; i++)
            {
                var dir = RandomDirection(ctx);
                // A direction pointing into the wall, or almost along it, is mirrored across the
                // wall plane so the leaves sit in front of the face.
                if (Vector3.Dot(dir, face.N) < 0.05f) dir = Vector3.Reflect(dir, face.N);
                LeafQuad(ctx.Chance(0.4f) ? dark : leaf, ctx, mid + dir * r * ctx.Range(0.55f, 1f), face.A, dir, ctx.Range(0.05f, 0.09f));
            }
            return;
        }
    }

    /// <summary>
    /// A uniform height u with a uniform angle gives directions spread evenly over the unit sphere.
    /// </summary>
    private static Vector3 RandomDirection(TileBuildContext ctx)
    {
        var u = ctx.Range(-1f, 1f);
        var a = ctx.Range(0f, Mathf.PI * 2f);
        var s = Mathf.Sqrt(1f - u * u);
        return new Vector3(s * Mathf.Cos(a), u, s * Mathf.Sin(a));
    }

    // A fan of sign placards spread like an open book on one wall.
    private static void SignFan(TileBuildContext ctx, WallPlan plan)
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var face = PickFace(ctx, plan, 3.8f, false);
            if (face == null) break;
            var w = 3.4f;
            if (!FindSpan(ctx, plan, face, w, 0.6f, Mathf.Min(4.4f, ctx.H - 0.15f), TbSlab, out var start)) continue;
            plan.ClaimWall(face, start, start + w, 0.6f, Mathf.Min(4.4f, ctx.H - 0.15f));
            var mid = face.Point(start + 0.45f, 0f, ctx.Range(TbDepth, 2.4f));
            var size = ctx.Range(1.65f, 1.85f);
            var signs = new MeshBuilder();
            var base_ = new MeshBuilder();
            var go = ctx.Child("SignFan", Vector3.zero, null, 0);
            var n = ctx.RangeInt(4, 6);
            var a0 = ctx.Range(-45f, -38f);
            var step = ctx.Range(15f, 19f);
            for (var i = 0; i < n; i++)
            {
                // Sign angles run from a0 in steps of step. For example a0 -40, step 17 and 6
                // signs span -40° to 45°.
                var t = (a0 + i * step) * Mathf.Deg2Rad;
                var u = face.A * Mathf.Cos(t) + Vector3.up * Mathf.Sin(t);
                var v = face.A * -Mathf.Sin(t) + Vector3.up * Mathf.Cos(t);
                // Sizes vary a little per sign so the fan never looks stamped.
                var sc = size * ctx.Range(0.93f, 1.07f);
                // Each later sign sits 0.014 further off the wall, so overlapping placards do not
                // z-fight.
                var p = mid + u * (0.62f * sc) + face.N * (0.03f + i * 0.014f);
                signs.Quad(p - u * 0.52f * sc - v * 0.13f * sc, p - u * 0.52f * sc + v * 0.13f * sc,
                    p + u * 0.52f * sc + v * 0.13f * sc, p + u * 0.52f * sc - v * 0.13f * sc, face.N,
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                // The backing plate sits 0.006 behind its sign and 0.01 larger on every side,
                // forming a border.
                var q = p - face.N * 0.006f;
                base_.Quad(q - u * (0.52f * sc + 0.01f) - v * (0.13f * sc + 0.01f), q - u * (0.52f * sc + 0.01f) + v * (0.13f * sc + 0.01f),
                    q + u * (0.52f * sc + 0.01f) + v * (0.13f * sc + 0.01f), q + u * (0.52f * sc + 0.01f) - v * (0.13f * sc + 0.01f), face.N, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
            }
            foreach (var (key, mb) in new[] { ("pr_sign", signs), (SignKey, base_) })
            {
                var mgo = ctx.Child("Mesh_" + key, Vector3.zero, go);
                mgo.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_SignFan_" + key));
                // Sign meshes cast no shadows.
                mgo.AddComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return;
        }
    }

    // Fake door: white trim frame and slab with two recessed panels and a knob, set against a wall
    // with the floor in front of it kept walkable.
    private static void FakeDoor(TileBuildContext ctx, WallPlan plan)
    {
        const float w = 1.5f, h = 3.1f, frame = 0.09f, trimT = 0.03f;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var face = PickFace(ctx, plan, 2.5f, false);
            if (face == null) break;
            // The claimed slot is the door plus both frame posts plus 0.1: 1.5 + 0.18 + 0.1 = 1.78
            // wide and 3.29 tall.
            if (!FindSpan(ctx, plan, face, w + 2f * frame + 0.1f, 0f, h + frame + 0.1f, 0.4f, out var start)) continue;
            var center = face.Point(start + 0.05f + frame + w / 2f, 0.6f, 0f);
            if (!ctx.Grid.IsWalkable(OccupancyGrid.RectFromCenter(center.x, center.z, w, 1f))) continue; // front lane keeps the approach open
            plan.ClaimWall(face, start, start + w + 2f * frame + 0.1f, 0f, h + frame + 0.1f);
            var c = start + 0.05f + frame + w / 2f;
            float yaw() => WallPlan.Yaw(face.A);
            var trim = ctx.Mesh("home_trim");
            void Box(float s, float g, float y, float bw, float bh, float bt) // s along wall, g from wall face
                => trim.SolidBox(face.Point(s, g, y), new Vector3(bw, bh, bt), yaw());
            Box(c - w / 2f - frame / 2f, trimT / 2f, (h + frame) / 2f, frame, h + frame, trimT); // left frame post
            Box(c + w / 2f + frame / 2f, trimT / 2f, (h + frame) / 2f, frame, h + frame, trimT); // right frame post
            Box(c, trimT / 2f, h + frame / 2f, w + 2f * frame, frame, trimT); // head
            Box(c, 0.02f, h / 2f, w, h, 0.04f); // door slab
            // The lower panel spans 0.279 to 1.581 and the upper one 1.829 to 2.883, both inside
            // the 3.1 slab.
            Box(c, 0.046f, 0.93f, 1.2f, 1.302f, 0.012f); // recessed panel
            Box(c, 0.046f, 2.356f, 1.2f, 1.054f, 0.012f);
            // The knob sits 0.14 in from the slab's edge at 1.457 high and sticks 0.06 out from
            // it.
            var knob = face.Point(c + w / 2f - 0.14f, 0.04f, 1.457f);
            ctx.Mesh("furn_metal").Tube(knob, knob + face.N * 0.06f, 0.028f, 10);
            return;
        }
    }

    // ------------------------------------------------------- decay system
    // Faint grime stains: small decals in many variants, rotated every which way.
    private static void FloorGrime(TileBuildContext ctx, int count)
    {
        for (int done = 0, guard = 0; done < count && guard < 20; guard++)
        {
            var r = ctx.Range(0.5f, 1.2f);
            if (!RandomRect(ctx, r * 2f, r * 2f, 0.5f, out var rect) || !ctx.Grid.IsWalkable(rect)) continue;
            FloorStain(ctx, new Vector3(rect.center.x, 0f, rect.center.y), r);
            done++;
        }
    }

    // One grime decal, randomly rolled, stretched and mirrored; a kind picks its variant family.
    private static void FloorStain(TileBuildContext ctx, Vector3 at, float radius, int kind = -1)
    {
        // Without a kind the variant is 16 plus a random offset. With a kind it starts at 16 +
        // kind and steps by 4, so kind 2 gives 18 plus a multiple of 4.
        var variant = 16 + (kind >= 0 ? kind + 4 * ctx.RangeInt(0, 2) : ctx.RangeInt(0, 8));
        // The decal is raised 0.05 above the floor.
        var go = ctx.Child(GrimePrefix + variant, at + Vector3.up * 0.05f, null, 0);
        // The decal projects down onto the floor and spins in its plane by a random roll.
        go.transform.localRotation = Quaternion.LookRotation(Vector3.down,
            Quaternion.Euler(0f, ctx.Range(0f, 360f), 0f) * Vector3.forward);
        // A negative x scale mirrors the decal.
        go.transform.localScale = new Vector3(2f * radius * (ctx.Chance(0.5f) ? 1f : -1f),
            2f * radius * ctx.Range(0.7f, 1.3f), ctx.Range(0.7f, 1f));
    }

    // A pipe running out from the wall and bending down into a floor flange, optionally with a valve wheel.
    private static void BentPipe(TileBuildContext ctx, WallPlan plan, float r, float y, string key, bool valve = false)
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var face = PickFace(ctx, plan, 2f, false);
            if (face == null) break;
            // l is how far the pipe reaches out from the wall before turning down, 1.0 to 1.6 plus
            // the radius.
            var l = ctx.Range(1.0f, 1.6f) + r;
            // A valved pipe needs 0.7 of headroom above it for the wheel, otherwise 0.1.
            if (!FindSpan(ctx, plan, face, 2f * r + 0.6f, 0f, y + r + (valve ? 0.7f : 0.1f), TbSlab, out var start)) continue;
            var s = start + r + TbSlab;
            var tip = face.Point(s, l, 0f); // the T hub
            if (!FrontFree(ctx, face, start, start + 2f * r + 0.6f, 0f, l + r + 0.2f)) continue;
            var bottom = face.Point(s, 0f, 0f);
            var fp = Rect.MinMaxRect(Mathf.Min(bottom.x, tip.x) - r - 0.2f, Mathf.Min(bottom.z, tip.z) - r - 0.2f,
                Mathf.Max(bottom.x, tip.x) + r + 0.2f, Mathf.Max(bottom.z, tip.z) + r + 0.2f);
            plan.ClaimWall(face, start, start + 2f * r + 0.6f, 0f, y + r + 0.7f);
            var mb = ctx.Mesh(key);
            // The bend radius is kept to at most 0.8 of the pipe height, so the bend stays above
            // the floor. For y 0.55 that caps it at 0.44.
            var g1 = Mathf.Min(r * TbDepth, y * 0.8f); // bend radius
            // The pipe starts 0.05 inside the wall and ends 0.05 below the floor, so neither joint
            // shows a seam.
            var above = face.Point(s, -0.05f, y);
            var curve = new List<Vector3> { above };
            curve.AddRange(MeshBuilder.Bend(face.Point(s, l - g1, y), face.N, Vector3.down, g1, 10));
            curve.Add(face.Point(s, l, -0.05f));
            mb.SweepTube(curve, r);
            FloorFlange(mb, ctx.Mesh("furn_metal"), tip, r);
            // A collar where the pipe leaves the wall.
            mb.Tube(face.Point(s, 0.02f, y), face.Point(s, 0.12f, y), r * 1.25f, 12);
            var mid = (above + face.Point(s, l, y)) / 2f;
            // The collider box covers the run from the wall out to l, and from the floor to the
            // top of the pipe.
            ctx.Collider(new Vector3(mid.x, y / 2f + r / 2f, mid.z), Abs3(face.N * l) + Vector3.up * (y + r) + Abs3(face.A * 2f * r));
            ctx.Grid.Mark(fp, Cell.Blocked);
            // A valved run drips — a grime patch just off the wall under the T.
            if (valve && ctx.Chance(0.6f)) FloorStain(ctx, tip + face.N * TbSlab, 0.35f, kind: 2);
            if (valve)
            {
                // A valve wheel above the pipe: a ring with three spokes and a hub on a short stem.
                var hub = face.Point(s, l * 0.45f, y + r + 0.42f);
                // rim indexes 16 points round the ring. Integer division j*16/3 gives 0, 5 and 10,
                // so the three spokes land 112.5° apart, not exactly 120°.
                Vector3 rim(int j) => hub + (face.A * Mathf.Cos(j * Mathf.PI * 2f / 16f) + face.N * Mathf.Sin(j * Mathf.PI * 2f / 16f)) * 0.26f;
                var valveMb = ctx.Mesh("pr_valve");
                ctx.Mesh("furn_metal").Tube(face.Point(s, l * 0.45f, y + r - 0.02f), hub, 0.03f, 6);
                valveMb.Torus(hub, Vector3.up, 0.26f, 0.025f, 26, 8);
                for (var j = 0; j < 3; j++) valveMb.Tube(hub, rim(j * 16 / 3), 0.018f, 8);
                valveMb.Tube(hub - Vector3.up * 0.03f, hub + Vector3.up * 0.04f, 0.045f, 12);
            }
            return;
        }
    }

    /// <summary>
    /// Face vectors can point along negative axes, and collider sizes need positive extents.
    /// </summary>
    private static Vector3 Abs3(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
}
