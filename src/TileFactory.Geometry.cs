/*
 * Builds the procedural geometry for one tile. It covers doorway connectors with their blocker
 * patches and door prefab choice, raised platforms with a half-height step ring, pilasters along
 * the perimeter faces, interior walls cut by rectangular or arched openings, office window
 * glazing, and slot anchors with a tape outline. Every builder writes into the shared
 * TileBuildContext: per-material MeshBuilders fetched by key, box colliders, the placement Grid
 * (marked Reserved or Blocked), and the Openings and WallSegs lists. Pilasters check the grid
 * before placing, so anything marked earlier (doorway clearances, wall spans, slot clearances,
 * platforms) suppresses them.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
// ---- Openings (doorway connectors + visible frames + opaque blockers) -------
static void BuildDoorway(TileBuildContext ctx, Vector3 facePoint, Vector3 outward,
    Vector3 surface, Vector3 inward, Vector3 right, float s, float uBase, int index, bool arch)
{
    // The root sits on the wall face and is turned so its forward axis points along outward; the
    // Doorway component and the blocker both live under it.
    var root = ctx.Child("Doorway_" + index, facePoint);
    root.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
    var doorway = root.AddComponent<Doorway>();

    // Records the wall material and texture placement of this opening.
    ctx.Child(DoorInfoPrefix + ctx.WallKey + "|" + (uBase + s).ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
              "|" + ctx.WallV.ToString("R", System.Globalization.CultureInfo.InvariantCulture), Vector3.zero, root, 0);

    // The socket is set through a reflected field; if that field is null, the socket is not
    // assigned at all.
    DoorwaySocketField?.SetValue(doorway, Socket);

    // Wall patch that fills the opening while it is blocked.
    var open = new MeshBuilder();
    // The patch has the same footprint as the opening: 2·OfficeDoorW wide, centred at s along the
    // face, and 3.6 high at its top.
    if (arch)
    {
        // Arched opening: a rectangle up to the spring line, then the half circle in strips.
        float x0 = s - OfficeDoorW, x1 = s + OfficeDoorW;
        // The half-width doubles as the arch radius, and the spring line sits one radius below
        // 3.6, so the crown of the half circle reaches exactly 3.6, the height of the flat patch.
        float w = OfficeDoorW, a = 3.6f - w;
        open.WallRect(surface, inward, x0, x1, 0f, a, uBase, 2f, ctx.WallV);
        const int SEG = 14;
        for (int k = 0; k < SEG; k++)
        {
            // Each strip runs from the spring line up to the circle at both of its edges. Max(0)
            // keeps rounding at the outer edges (xa = s − w) from producing a negative square
            // root; there the strip edge has zero height.
            float xa = x0 + (x1 - x0) * k / SEG, xb = x0 + (x1 - x0) * (k + 1) / SEG;
            float ya = a + Mathf.Sqrt(Mathf.Max(0f, w * w - (xa - s) * (xa - s)));
            float yb = a + Mathf.Sqrt(Mathf.Max(0f, w * w - (xb - s) * (xb - s)));
            var pa = surface + right * xa; var pb = surface + right * xb;
            // U is (uBase + x)/2 and V is height/WallV, so the texture continues across strips at
            // the same scale as the wall.
            open.Quad(pa + Vector3.up * a, pa + Vector3.up * ya, pb + Vector3.up * yb, pb + Vector3.up * a, inward,
                new Vector2((uBase + xa) / 2f, a / ctx.WallV), new Vector2((uBase + xa) / 2f, ya / ctx.WallV),
                new Vector2((uBase + xb) / 2f, yb / ctx.WallV), new Vector2((uBase + xb) / 2f, a / ctx.WallV));
        }
    }
    else
        open.WallRect(surface, inward, s - OfficeDoorW, s + OfficeDoorW, 0f, 3.6f,
            uBase, 2f, ctx.WallV);
    // The blocker groups the patch mesh, the skirting and the collider, so the whole blocked state
    // hangs off one object.
    var blocker = ctx.Child(BlockerPrefix + index, Vector3.zero);
    var slab = ctx.Child("Mesh_" + ctx.WallKey, Vector3.zero, blocker);
    slab.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(open.ToMesh(ctx.Root.name + "_Blocker" + index));
    slab.AddComponent<MeshRenderer>();
    // Skirting strip along the foot of the blocker.
    var jamb = new MeshBuilder();
    // The skirting box is DoorW wide, 0.135 high and 0.02 deep. Its centre sits 0.01 inward and at
    // half height, so the back lies on the wall surface and the bottom on the floor. Abs keeps
    // each size component positive whichever way right and inward point.
    const float dw = DoorW;
    float dCentre = s;
    var jc = surface + right * dCentre + inward * .01f + Vector3.up * (.135f / 2);   // trim
    jamb.SolidBox(jc, Abs(right * dw) + Vector3.up * .135f + Abs(inward * .02f), 0f, 1f, true, false);
    var tr = ctx.Child("Mesh_" + ctx.Biome.TrimKey, Vector3.zero, blocker);
    tr.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(jamb.ToMesh(ctx.Root.name + "_BlockerSkirt" + index));
    tr.AddComponent<MeshRenderer>();
    // Solid collider so a blocked opening can't be walked through.
    ctx.Child("BlockerCollider", facePoint + inward * .05f + Vector3.up * 1.8f,
        blocker).AddComponent<BoxCollider>().size =
        Abs(right * DoorW) + Vector3.up * 3.6f + Abs(inward * Inset);
    // A pool door needs the poolentrance tag and an outward direction whose z part exceeds 0.5,
    // that is, pointing broadly along +z.
    bool poolDoor = ctx.Spec.Tags.Contains("poolentrance") && outward.z > .5f;
    if (poolDoor)
    {
        PoolEntranceFakeDoor(ctx, blocker, surface, inward, right, s);
    }
    // With worldPositionStays true, the blocker keeps the world placement it was built at while
    // moving under the doorway root.
    blocker.transform.SetParent(root.transform, true);
    doorway.BlockerSceneObjects.Add(blocker);

    // The nodoors tag leaves ConnectorPrefabWeights empty, so no door prefab is offered.
    if (!ctx.Spec.Tags.Contains("nodoors"))
    {
        // The branches run in precedence order: christmas, then pool door, then the chance of a
        // home door in the HOME biome, then a chance of a wood door. The first match is the only
        // prefab added. The priority it sets (50, 50, 10 or 5) is what DunGen compares when two
        // joined doorways both offer a door.
        if (ctx.Spec.Tags.Contains("christmas") && HomeDoorPrefab != null)
        {
            doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(HomeDoorPrefab, 1f));
            doorway.DoorPrefabPriority = 50;
        }
        else if (poolDoor && PoolDoorPrefab != null)
        {
            doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(PoolDoorPrefab, 1f));
            doorway.DoorPrefabPriority = 50;
        }
        else if (!arch && ctx.Biome.Id == "HOME" && HomeDoorPrefab != null && ctx.Chance(HomeDoorChance))
        {
            // Arched openings never reach this branch or the wood-door branch. Chance is only
            // rolled once the cheaper conditions hold, so the random sequence depends on tags and
            // biome.
            doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(HomeDoorPrefab, 1f));
            doorway.DoorPrefabPriority = 10;
        }
        else if (!arch && WoodDoorPrefabs.TryGetValue(ctx.Biome.Id, out var wp) && ctx.Chance(WoodDoorChance))
        {
            // 50/50 with the country-home door in L0 only; every other level keeps its own door wholesale.
            bool l0 = ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D";
            // The 50/50 roll happens only in L0/L0D when HomeDoorPrefab exists, so only then does
            // it consume a random draw.
            doorway.ConnectorPrefabWeights.Add(new GameObjectWeight(
                l0 && HomeDoorPrefab != null && ctx.Chance(.5f) ? HomeDoorPrefab : wp, 1f));
            doorway.DoorPrefabPriority = 5;
        }
    }
}

// ---- Permitted platform spans (union of decks) ------------------------------
static void BuildPlatform(TileBuildContext ctx, Platform pf)
{
    // The deck height is clamped between HbFrontEndZ and 0.9; the step ring is half of that.
    float h = Mathf.Clamp(pf.Height, HbFrontEndZ, .9f);
    float t = h / 2f; // height of the step ring around the deck
    // The deck is clipped to the tile, less Inset on every side.
    float x0 = Mathf.Max(pf.X0, -ctx.HalfW + Inset), x1 = Mathf.Min(pf.X1, ctx.HalfW - Inset);
    float z0 = Mathf.Max(pf.Z0, -ctx.HalfD + Inset), z1 = Mathf.Min(pf.Z1, ctx.HalfD - Inset);
    float th = .55f;
    // A side gets steps only when the deck stops more than 1 cm short of the inset bound. A deck
    // that is flush with a wall has no step there.
    bool west = x0 > -ctx.HalfW + Inset + .01f, east = x1 < ctx.HalfW - Inset - .01f;
    bool south = z0 > -ctx.HalfD + Inset + .01f, north = z1 < ctx.HalfD - Inset - .01f;
    string deckTop = ctx.FloorKey, slab = ctx.Biome.TrimKey;
    // Half-height steps on every side (and corner) that stops short of the tile edge.
    if (x1 - x0 < 1f || z1 - z0 < 1f)
    {
        return; // platform smaller than 1×1 after inset/clamp: nothing sensible to extrude
    }

    // The main deck is built first. Then come 0.55 m strips on each open side, and corner squares
    // only where both neighbouring sides are open, so the ring has no notches.
    Deck(ctx, x0, z0, x1, z1, h, deckTop, slab);
    if (west)
    {
        Deck(ctx, x0 - th, z0, x0, z1, t, deckTop, slab);
    }

    if (east)
    {
        Deck(ctx, x1, z0, x1 + th, z1, t, deckTop, slab);
    }

    if (south)
    {
        Deck(ctx, x0, z0 - th, x1, z0, t, deckTop, slab);
    }

    if (north)
    {
        Deck(ctx, x0, z1, x1, z1 + th, t, deckTop, slab);
    }

    if (west && south)
    {
        Deck(ctx, x0 - th, z0 - th, x0, z0, t, deckTop, slab);
    }

    if (west && north)
    {
        Deck(ctx, x0 - th, z1, x0, z1 + th, t, deckTop, slab);
    }

    if (east && south)
    {
        Deck(ctx, x1, z0 - th, x1 + th, z0, t, deckTop, slab);
    }

    if (east && north)
    {
        Deck(ctx, x1, z1, x1 + th, z1 + th, t, deckTop, slab);
    }

    // Reserve the deck and its steps so nothing else is placed there.
    ctx.Grid.Mark(Rect.MinMaxRect(x0 - (west ? th : 0), z0 - (south ? th : 0),
        x1 + (east ? th : 0), z1 + (north ? th : 0)), Cell.Reserved);
}

/// <summary>
/// The top is drawn at height h and the box is centred at h/2, so the sides run from the floor to
/// the top. The collider matches the box. Side V tiles by WallV only in the PR biome, otherwise by
/// 1.
/// </summary>
static void Deck(TileBuildContext ctx, float x0, float z0, float x1, float z1, float h,
    string topKey, string sideKey)
{
    ctx.Mesh(topKey).FlatRect(x0, z0, x1, z1, h, true, 2f);
    var c = new Vector3((x0 + x1) / 2f, h / 2f, (z0 + z1) / 2f);
    ctx.Mesh(sideKey).BoxSides(c, new Vector3(x1 - x0, h, z1 - z0),
        ctx.Biome.Id == "PR" ? ctx.WallV : 1f);
    ctx.Collider(c, new Vector3(x1 - x0, h, z1 - z0), 0f);
}

// ---- Pilasters (feature wall, not an opening) -------------------------------
static void BuildPilasters(TileBuildContext ctx)
{
    // Points to keep clear: every fire exit, every vent, and the main entrance at the centre of
    // the south side.
    var spec = ctx.Spec;
    var blockers = new List<Vector3>();
    foreach (var s in spec.FireExits)
    {
        blockers.Add(SlotPoint(spec, s));
    }

    foreach (var s in spec.Vents)
    {
        blockers.Add(SlotPoint(spec, s));
    }

    if (spec.MainEntrance)
    {
        blockers.Add(SlotPoint(spec, new Slot(Side.South, 0f)));
    }

    foreach (var side in new[] { Side.North, Side.South, Side.East, Side.West })
    {
        float half = SideLength(spec, side) / 2f;
        var n = -Outward(side);
        var a = Along(side);
        var c = FaceCenter(spec, side);
        // Candidates are spaced 4.5 apart, starting NarrowRampHalf in from each end of the side.
        for (float o = -half + NarrowRampHalf; o <= half - NarrowRampHalf; o += 4.5f)
        {
            bool clash = false;
            // At doors: a full-height box reads as a pilaster embedded in the door frame.
            foreach (var d in spec.Doors)
            {
                // A candidate is dropped when a door on the same side lies within StairWidth of it
                // along the wall.
                if (d.Side == side && Mathf.Abs(d.Offset - o) < StairWidth)
                {
                    clash = true;
                }
            }

            var pos = c + a * o + n * Inset;
            foreach (var b in blockers)
            {
                // The distance is measured in the horizontal plane only. Anything closer than 2.2
                // to a blocker point drops the candidate.
                if ((new Vector3(b.x, 0f, b.z) - pos).magnitude < 2.2f)
                {
                    clash = true;
                }
            }

            if (clash)
            {
                continue;
            }
            // The pilaster stands slightly proud of the wall, centred at half height.
            pos += n * .15f + Vector3.up * (ctx.H / 2f);
            // The box is 0.7 along the wall, full height and 0.3 deep. The 0.15 shift is half its
            // depth, so its back rests on the inset line.
            var size = Abs(a * .7f) + Vector3.up * ctx.H + Abs(n * .3f);
            var r = FlatRect(pos, size);
            // Cells that are already reserved or blocked veto the pilaster.
            if (!ctx.Grid.IsWalkable(r))
            {
                continue;
            }

            ctx.Mesh(ctx.WallKey).BoxSides(pos, size, ctx.WallV);
            ctx.Collider(pos, size, 0f);
            ctx.Grid.Mark(r, Cell.Blocked);
        }
    }
}

// Arched lintel over an opening: fills the wall between the arc and the top,
// with stepped colliders under the arc.
internal static void ArchLintel(TileBuildContext ctx, MeshBuilder mb,
    Vector3 sOrigin, Vector3 sDir, Vector3 n, float depth, float a, float b, float crown,
    float H, float uBase, bool twoSided, float colYaw)
{
    // Circular arch: radius from the aperture width, crown at the measured head height.
    float r = (b - a) / 2f, mid = (a + b) / 2f, spring = crown - r;
    // P maps w (along sDir), y (up) and x (depth behind the face, against n) to a world point.
    Vector3 P(float w, float y, float x) => sOrigin + sDir * w + Vector3.up * y - n * x;
    // The circle is centred at (mid, spring) with radius r, so both ends sit at spring and the
    // middle at crown. Example: a=1, b=3, crown=3.3 gives r=1 and spring=2.3; ArcY(1.5) = 2.3 +
    // √0.75 ≈ 3.17.
    float ArcY(float w) { var t = w - mid; return spring + Mathf.Sqrt(Mathf.Max(0f, r * r - t * t)); }
    // sD is the running arc length along the soffit, used as its U.
    float v = ctx.WallV, sD = 0f;
    const int N = 14;
    for (int i = 0; i < N; i++)
    {
        float w0 = a + (b - a) * i / N, w1 = a + (b - a) * (i + 1) / N;
        float u0 = ArcY(w0), u1 = ArcY(w1);
        float sLen = Vector2.Distance(new Vector2(w0, u0), new Vector2(w1, u1));
        // The front face fills the region from the arc up to H for this strip.
        mb.Quad(P(w0, u0, 0f), P(w0, H, 0f), P(w1, H, 0f), P(w1, u1, 0f), n,
            new Vector2((uBase + w0) / 2f, u0 / v), new Vector2((uBase + w0) / 2f, H / v),
            new Vector2((uBase + w1) / 2f, H / v), new Vector2((uBase + w1) / 2f, u1 / v));
        if (twoSided)
        {
            // The back face sits at depth with reversed winding and normal −n; its U ignores
            // uBase.
            mb.Quad(P(w1, u1, depth), P(w1, H, depth), P(w0, H, depth), P(w0, u0, depth), -n,
                new Vector2(w1 / 2f, u1 / v), new Vector2(w1 / 2f, H / v),
                new Vector2(w0 / 2f, H / v), new Vector2(w0 / 2f, u0 / v));
        }

        // The soffit normal points from the strip's midpoint toward the circle centre. It only
        // degenerates to near zero when the aperture has no width, hence the fallback to down.
        var down = (Vector3.up * (spring - (u0 + u1) / 2f) + sDir * (mid - (w0 + w1) / 2f)).normalized;
        if (down.sqrMagnitude < .5f)
        {
            down = Vector3.down;
        }

        // The soffit U advances by each strip's arc length, so the texture is not stretched where
        // the arc is steep.
        mb.Quad(P(w0, u0, 0f), P(w0, u0, depth), P(w1, u1, depth), P(w1, u1, 0f), down,
            new Vector2(sD / 2f, 0f), new Vector2(sD / 2f, depth / v),
            new Vector2((sD + sLen) / 2f, depth / v), new Vector2((sD + sLen) / 2f, 0f));
        sD += sLen;
    }

    // Stepped collider pieces under the arc; slivers thinner than 5 cm are skipped.
    const float tooLowForCollider = .05f;
    // side −1 walks in from a and +1 walks in from b. Each half is cut into six pieces of width
    // r/6.
    for (int side = -1; side <= 1; side += 2)
    {
        for (int i = 0; i < 6; i++)
        {
            float starts = r * i / 6f, ends = r * (i + 1) / 6f;
            float s0 = side < 0 ? a + starts : b - ends, s1 = side < 0 ? a + ends : b - starts;
            // Starting the collider at the higher, inner end keeps the box entirely above the arc,
            // at the cost of a small open wedge beneath each piece.
            float u = ArcY(side < 0 ? s1 : s0); // spring height = higher end of the piece
            if (H - u < tooLowForCollider)
            {
                continue;
            }

            var mid2 = sOrigin + sDir * ((s0 + s1) / 2f) + Vector3.up * ((u + H) / 2f) - n * (depth / 2f);
            // Each piece is centred half the wall depth behind the face and turned by colYaw.
            ctx.Collider(mid2, new Vector3(s1 - s0, H - u, depth), colYaw);
        }
    }
}

static void BuildInteriorWall(TileBuildContext ctx, InteriorWall w)
{
    // A positive Height makes a partial wall, capped at the room height; zero or negative means
    // full height.
    var h = w.Height > 0f ? Mathf.Min(w.Height, ctx.H) : ctx.H;
    float th = ctx.WallV;
    var a = new Vector3(w.A.x, 0f, w.A.y);
    var b = new Vector3(w.B.x, 0f, w.B.y);
    // Walls shorter than 5 cm are skipped. This also keeps the division by len below from being by
    // zero.
    float len = Vector3.Distance(a, b);
    if (len < .05f)
    {
        return;
    }

    var d = (b - a) / len;
    var n = Vector3.Cross(Vector3.up, d).normalized; // +n = left of a→b
    // Thickness is held to at least 5 cm.
    float thick = Mathf.Max(.05f, w.Thickness);
    float hw = thick / 2f;
    // Collider yaw matching rotation.eulerAngles.y = -atan2(z, x) converted to deg.
    float colYaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
    var matKey = string.IsNullOrEmpty(w.MaterialKey) ? ctx.WallKey : w.MaterialKey;
    var mb = ctx.Mesh(matKey);
    // The segment is recorded at its full span and height, whatever openings are cut into it.
    ctx.WallSegs.Add(new WallSeg { A = a, B = b, Thickness = thick, Bottom = 0f, Top = h, Key = matKey });
    // The flag stays set while this wall's colliders are made and is cleared after the span loop.
    ctx.SoundClear = w.Height > 0f;
    // Solid spans (start, end, bottom, top) left over after cutting the openings.
    var solid = new List<Vector4>();
    // The openings are copied and sorted by centre, so prevEnd can sweep from a toward b.
    var cuts = new List<WallOpening>(w.Openings);
    cuts.Sort((x, y) => x.Center.CompareTo(y.Center));
    float prevEnd = 0f;
    foreach (var op in cuts)
    {
        // Doorways are widened to at least 2.4.
        float halfW = (op.Kind == OpeningKind.Doorway ? Mathf.Max(op.Width, 2.4f) : op.Width) / 2f;
        const float WallEndpointMargin = .3f;
        // Each opening is kept 0.3 from both wall ends and starts no earlier than the previous
        // cut. Example: len 5 and a doorway centred at 0.5 give c0=0.3 and c1=1.7.
        float wf = Mathf.Max(prevEnd, WallEndpointMargin), wh = len - WallEndpointMargin;
        float c0 = Mathf.Clamp(op.Center - halfW, wf, wh), c1 = Mathf.Clamp(op.Center + halfW, c0, wh);
        // Slivers are skipped without advancing prevEnd.
        if (c1 - c0 < .05f)
        {
            continue;
        }

        // Doorways are at least 3.3 high. The top is clamped to leave at least 0.3 of lintel, and
        // the bottom stays at least HbFrontEndZ below the top.
        float hd = op.Kind == OpeningKind.Doorway ? Mathf.Max(op.Top, 3.3f) : op.Top;
        float t = Mathf.Clamp(hd, .5f, h - .3f);
        float bot = Mathf.Clamp(op.Bottom, 0f, t - HbFrontEndZ);
        const float TinyGapHalf = .3f;
        // An explicit Arch is honoured if the spring line clears the bottom by 0.3. Otherwise only
        // non-flat doorways in arch biomes with a spring above 1.6 may arch, and they roll
        // ArchChance last.
        bool arch = op.Arch
            ? t - (c1 - c0) / 2f > bot + TinyGapHalf
            : !op.Flat && ctx.Biome.Arches && op.Kind == OpeningKind.Doorway
                && t - (c1 - c0) / 2f > 1.6f && ctx.Chance(ctx.Biome.ArchChance);

        // For arches, the jamb faces stop at the spring line and the arc takes over above it.
        var zW = arch ? t - (c1 - c0) / 2f : t;
        // Wall before the opening.
        if (c0 > prevEnd)
        {
            solid.Add(new Vector4(prevEnd, c0, 0f, h));
        }

        // Wall below a raised opening.
        if (bot > .001f)
        {
            solid.Add(new Vector4(c0, c1, 0f, bot));
        }

        // The arch starts on the +n face and spans the full thickness, two-sided, so it supplies
        // the lintel, the soffit and the colliders under the arc.
        if (arch)
        {
            ArchLintel(ctx, mb, a + n * hw, d, n, thick, c0, c1, t, h, 0f, true, colYaw);
        }
        else if (t < h - .001f)
        {
            solid.Add(new Vector4(c0, c1, t, h));
        }

        var pa = a + d * c0;
        var pb = a + d * c1;
        var yb = Vector3.up * bot;
        var ytop = Vector3.up * t;
        var yhd = Vector3.up * zW;
        // The two jamb faces look into the gap: +d at the start and −d at the end.
        Quad4(mb, pa - n * hw + yb, pa - n * hw + yhd, pa + n * hw + yhd, pa + n * hw + yb, d);
        Quad4(mb, pb - n * hw + yb, pb - n * hw + yhd, pb + n * hw + yhd, pb + n * hw + yb, -d);
        if (!arch)
        {
            // A flat head gets a downward-facing soffit; arches already have theirs.
            Quad4(mb, pa - n * hw + ytop, pb - n * hw + ytop, pb + n * hw + ytop, pa + n * hw + ytop, Vector3.down);
        }

        if (bot > .001f)
        {
            // The sill top faces up.
            Quad4(mb, pa - n * hw + yb, pb - n * hw + yb, pb + n * hw + yb, pa + n * hw + yb, Vector3.up);
        }

        if (op.Kind == OpeningKind.Window && ctx.Biome.Id == "OFF")
        {
            // Office windows get glass and a metal frame.
            OfficeGlazing(ctx, pa, pb, bot, t, d);
        }

        var gapC = a + d * ((c0 + c1) / 2f);
        // Keep the floor on both sides of a doorway free.
        if (op.Kind == OpeningKind.Doorway)
        {
            // Doorways reserve a patch slightly wider than the gap (by HbFrontEndZ) and reaching 1
            // m past each face.
            ctx.Grid.Mark(FlatRect(gapC, Abs(d * (c1 - c0 + HbFrontEndZ)) + Abs(n * (thick + 2f))), Cell.Reserved);
        }

        ctx.Openings.Add(new OpeningRecord
        {
            Kind = op.Kind, Perimeter = false, Center = gapC, Normal = n, Width = c1 - c0,
            Bottom = bot, Top = t, WallThickness = thick, Arch = arch
        });
        // The next opening and the trailing span start from here.
        prevEnd = c1;
    }

    // Wall after the last opening.
    if (prevEnd < len)
    {
        solid.Add(new Vector4(prevEnd, len, 0f, h));
    }

    foreach (var sp in solid)
    {
        // Zero-length or zero-height spans are skipped.
        if (sp.y - sp.x < .001f || sp.w - sp.z < .001f)
        {
            continue;
        }

        var c0 = a + d * sp.x;
        var c1 = a + d * sp.y;
        // The +n face runs b-to-a with U measured from b, so both sides read left to right at the
        // same scale.
        FaceRect(mb, c1 + n * hw, c0 + n * hw, sp.z, sp.w, n, len - sp.y, len - sp.x, th);
        FaceRect(mb, c0 - n * hw, c1 - n * hw, sp.z, sp.w, -n, sp.x, sp.y, th);
        var ctr = (c0 + c1) / 2f + Vector3.up * ((sp.z + sp.w) / 2f);
        const float BlockedHeadroomZ = .01f;
        const float MeshFrontGapPad = .3f;
        // Every solid span gets a collider. Only spans that reach the floor block the grid, padded
        // 0.3 in depth.
        ctx.Collider(ctr, new Vector3(sp.y - sp.x, sp.w - sp.z, thick), colYaw);
        if (sp.z < BlockedHeadroomZ)
        {
            ctx.Grid.Mark(FlatRect((c0 + c1) / 2f, Abs(d * (sp.y - sp.x)) + Abs(n * (thick + MeshFrontGapPad))), Cell.Blocked);
        }
    }

    ctx.SoundClear = false;
    // Lit end caps so the wall terminates cleanly.
    Quad4(mb, a + n * hw, a + n * hw + Vector3.up * h, a - n * hw + Vector3.up * h, a - n * hw, -d);
    Quad4(mb, b - n * hw, b - n * hw + Vector3.up * h, b + n * hw + Vector3.up * h, b + n * hw, d);
    // Only partial walls get a top cap; full-height walls meet the ceiling.
    if (w.Height > 0f)
    {
        // Trim cap on top of a partial-height wall.
        ctx.Mesh(ctx.Biome.TrimKey).Quad(a + n * hw + Vector3.up * h, b + n * hw + Vector3.up * h,
            b - n * hw + Vector3.up * h, a - n * hw + Vector3.up * h, Vector3.up,
            new Vector2(0f, 0f), new Vector2(len / 2f, 0f), new Vector2(len / 2f, thick), new Vector2(0f, thick));
    }
}

static void OfficeGlazing(TileBuildContext ctx,
    Vector3 pa, Vector3 pb, float bottom, float top, Vector3 d)
{
    // WINDOW GLAZING
    var gm = ctx.Mesh("feat_glass");
    // Glass and black metal each go into their own material mesh.
    var gm2 = ctx.Mesh("furn_metal_black");
    const float GlazePanelOffset = .004f;
    var n = Vector3.Cross(Vector3.up, d).normalized;
    // Glass on both faces of the opening.
    foreach (var side in new[] { 1f, -1f })
    {
        // The two glass panels sit 4 mm either side of the wall centreline and face opposite ways.
        Geo.Panel(gm, pa + n * (GlazePanelOffset * side), pb + n * (GlazePanelOffset * side),
            bottom, top, bottom, top, n * side, 4f, 0f);
    }

    var yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
    float span = Vector3.Distance(pa, pb);
    const float AreaOpeningSpacing = 1.1f;
    // There are round(span/1.1) bays, at least one, and the loop places bays+1 posts, including
    // both ends. Example: span 2.4 gives 2 bays and posts at 0, ½ and 1 of the way along.
    int mullions = Mathf.Max(1, Mathf.RoundToInt(span / AreaOpeningSpacing)); // ~1.1 m frame bays
    for (int i = 0; i <= mullions; i++)
    {
        gm2.SolidBox(Vector3.Lerp(pa, pb, (float)i / mullions) + Vector3.up * ((bottom + top) / 2f),
            new Vector3(.05f, top - bottom, .07f), yaw, 1f, true, false);
    }

    // TRANSOM + continuous SILL
    gm2.SolidBox((pa + pb) / 2f + Vector3.up * (top - (top - bottom) * .22f),
        new Vector3(span, .04f, .06f), yaw, 1f, true, false);
    // The sill sits 2 cm above the bottom and is deeper (0.08) than the transom (0.06), which is
    // hung 22% of the height below the top.
    gm2.SolidBox((pa + pb) / 2f + Vector3.up * (bottom + .02f),
        new Vector3(span, .04f, .08f), yaw, 1f, true, false);
}

/// <summary>
/// The quad runs from p0 to p1 between heights y0 and y1. U is the given distance halved and V is
/// height/H.
/// </summary>
static void FaceRect(MeshBuilder mb, Vector3 p0, Vector3 p1, float y0, float y1,
    Vector3 normal, float u0, float u1, float H)
{
    var v = H;
    var a = p0 + Vector3.up * y0;
    var b = p0 + Vector3.up * y1;
    var c = p1 + Vector3.up * y1;
    var e = p1 + Vector3.up * y0;
    mb.Quad(a, b, c, e, normal,
        new Vector2(u0 / 2f, y0 / v), new Vector2(u0 / 2f, y1 / v),
        new Vector2(u1 / 2f, y1 / v), new Vector2(u1 / 2f, y0 / v));
}

/// <summary>
/// U comes from the a→d length halved and V from the a→b length divided by 3. Each quad's UVs start
/// at zero, so neighbouring quads don't share a texture origin.
/// </summary>
static void Quad4(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
{
    var u = Vector3.Distance(a, d);
    var v = Vector3.Distance(a, b);
    mb.Quad(a, b, c, d, n, new Vector2(0f, 0f), new Vector2(0f, v / 3f),
        new Vector2(u / 2f, v / 3f), new Vector2(u / 2f, 0f));
}

// ---- Slots --------------------------------------------------------------
static void SlotObject(TileBuildContext ctx,
    string name, Slot slot, bool withGlobalProp,
    float clearW, float clearD)
{
    // The root faces opposite Outward(slot.Side), the same direction BuildPilasters uses to step
    // off a face.
    var p = SlotPoint(ctx.Spec, slot);
    var outward = -Outward(slot.Side);
    var root = ctx.Child(name, p, null, 0);
    root.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
    if (withGlobalProp)
    {
        // The GlobalProp uses equal main and branch weights and a constant depth scale of 1 over
        // 0..1.
        var p2 = root.AddComponent<GlobalProp>();
        p2.PropGroupID = FireExitPropId;
        p2.MainPathWeight = 1f;
        p2.BranchPathWeight = 1f;
        p2.DepthWeightScale = AnimationCurve.Constant(0f, 1f, 1f);
    }

    // Every slot gets a spawner child and an EntranceAnchor; only fire-exit names get a door and
    // only the main entrance gets tape.
    ctx.Child(SpawnerName, Vector3.zero, root, 0).AddComponent<SpawnSyncedObject>();
    root.AddComponent<EntranceAnchor>();
    if (name.StartsWith(FireExitPrefix))
    {
        FireExitDoor(root);
    }

    if (name == MainEntranceName)
    {
        // Tape outline round the main entrance.
        TapeOutline(ctx, p, outward);
    }

    // A clearD-deep, clearW-wide area starting 0.4 off the face is reserved, and the 0.4 strip at
    // the face (0.4 narrower) is blocked. Example: clearD 2 reserves 0.4 to 2.4 out.
    ctx.Grid.Mark(FlatRect(p + outward * (clearD / 2f + .4f),
        Abs(Along(slot.Side) * clearW) + Abs(outward * clearD)), Cell.Reserved);
    ctx.Grid.Mark(FlatRect(p + outward * .2f,
        Abs(Along(slot.Side) * (clearW - .4f)) + Abs(outward * .4f)), Cell.Blocked);
}

static void TapeOutline(TileBuildContext ctx, Vector3 p, Vector3 inward)
{
    const float p0 = 0.012f, p1 = 3.35f, p2 = 3.23f, p3 = 3.3f, f = .001f;
    var m = ctx.Mesh("feat_tape_blue");
    // Each call draws a fresh jitter of ±3 cm, so every tape edge is offset independently.
    float j() => ctx.Range(-.03f, .03f);
    // The tape floats 1.2 cm off the wall.
    var o = p + inward * p0;
    // Two uprights, a header strip and a floor strip.
    const float LeftArchOut = 1.39f, LeftArchIn = 1.28f, RightArchIn = 1.28f, RightArchOut = 1.39f, MainEntranceStep = WorldScale;
    // The uprights reach 3.35 on the left and 3.34 on the right. The header lies roughly between
    // 3.23 and 3.32, and the floor strip runs ±WorldScale from 0.02 to 0.09. The header and floor
    // strips sit a further f out, in front of the uprights.
    m.WallRect(o, inward, -LeftArchOut + j(), -LeftArchIn + j(), 0f, p1, 0f, 1f, 1f);
    m.WallRect(o, inward, RightArchIn + j(), RightArchOut + j(), 0f, 3.34f, 0f, 1f, 1f);
    m.WallRect(o + inward * f, inward, -1.4300001f, 1.4200001f, p2 + j(), p3 + j() * .5f + .02f, 0f, 1f, 1f);
    m.WallRect(o + inward * f, inward, -MainEntranceStep, MainEntranceStep, .02f, 0.09f, 0f, 1f, 1f);
}
}
