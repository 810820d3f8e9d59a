/*
 * Chooses, builds and places furniture on one tile. Weighted kind picks feed TryPlace, which
 * fetches a cached or freshly built piece. It then tries random wall or free-floor spots until one
 * passes the surface, grid, footprint, solid, opening, berth and wall-plan tests and still fits
 * the tile's area budget in State. Fixed layouts such as private offices, centrepieces and wall
 * mounts use PlaceAt, PlaceCentrepiece and TryMount, which run the same kinds of test. On office
 * tiles a wall span is checked with WallFree before Commit and claimed with ClaimWall after it, so
 * later pieces see that stretch of wall as taken.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FurnitureFactory
{
    // pool room hallway furniture kinds
    private static List<Kind> PoolroomsHallKinds() => new()
    {
        K("pool plant", 1.0f, Place.Wall, ctx => PoolroomsPieces.Plant(ctx)),
        K("drum", 0.6f, Place.Wall, ctx => PoolroomsPieces.Drum(ctx)),
        K("plastic chair", 0.5f, Place.Wall, ctx => PoolroomsPieces.PlasticChair(ctx))
    };

    // hallway furniture kinds
    private static List<Kind> HallKinds() => new()
    {
        K("cardboard", 2.0f, Place.Wall, ctx => StoragePieces.CardboardStack(ctx), small: true),
        K("paper litter", 1.0f, Place.Wall, ctx => OfficePieces.PaperLitter(ctx), small: true),
        K("ceiling tiles", 1.0f, Place.Wall, ctx => DebrisPieces.CeilingTiles(ctx), small: true)
    };

    /// <summary>
    /// Weighted random pick: the roll falls in [0, total) and each kind's weight is subtracted
    /// until it drops to zero or below. With weights 2, 1, 1 and a roll of 2.5, the first step
    /// leaves 0.5 and the second leaves -0.5, so the second kind wins. The list must not be empty.
    /// </summary>
    private static Kind PickKind(TileBuildContext ctx, List<Kind> kinds)
    {
        float total = 0f;
        foreach (var k in kinds) total += k.Weight;
        float roll = ctx.Range(0f, total);
        foreach (var k in kinds)
        {
            roll -= k.Weight;
            if (roll <= 0f) return k;
        }
        // Reached only when float rounding leaves the roll a hair above zero after every weight;
        // the last kind takes that case.
        return kinds[^1];
    }

    // fill a tile the pass left empty: a lone chair or a box
    private static void PopulateEmpty(State st, bool hall)
    {
        TileBuildContext ctx = st.Ctx;
        bool home = ctx.Biome.Id == "L0";
        // Most empty tiles stay empty. Level 0 uses one constant as the fill chance and every
        // other biome uses another.
        if (!ctx.Chance(home ? RoadSignHomeShare : CrtCandidateMax)) return;

        // L0 and L0D tiles always get a chair, and other biomes get one half the time. In L0, 40%
        // of chairs are the Level 0 design. Everything else gets a floor-only box.
        Kind k = home || ctx.Biome.Id == "L0D" || ctx.Chance(0.5f)
            ? (home && ctx.Chance(0.4f)
                ? K("l0 chair", 1.0f, Place.Either, ctx => Level0Pieces.Chair(ctx))
                : K("lone chair", 1.0f, Place.Either, ctx => OfficePieces.Chair(ctx)))
            : K("box", 1.0f, Place.Floor, ctx => StoragePieces.CardboardStack(ctx), small: true);
        TryPlace(st, k, hall);
    }

    // one piece dead centre facing the entrance; clearWalkways keeps room around it
    private static bool PlaceCentrepiece(State st, FurniturePiece p, Vector2 c, float yaw,
        bool clearWalkways = false, bool scaled = false)
    {
        TileBuildContext ctx = st.Ctx;
        // Callers with an already scaled piece pass scaled so it is not scaled twice.
        if (!scaled) p = p?.Scale();
        if (p == null || p.IsEmpty) return false;
        // Odd quarter turns swap the half extents. Yaw 90 gives RoundToInt(1) % 2 = 1, so HalfZ
        // runs along x; yaw 180 gives 2 % 2 = 0, so the extents stay as they are.
        bool quarter = Mathf.RoundToInt(yaw / 90f) % 2 != 0;
        float hx = quarter ? p.HalfZ : p.HalfX, hz = quarter ? p.HalfX : p.HalfZ;
        var r = new Rect(c.x - hx, c.y - hz, 2f * hx, 2f * hz);
        if (!InsideSurface(ctx, r)) return false;
        Rect claim = Expand(r, ClaimMargin);
        // Unlike PlaceAt, this tests that the grid is walkable rather than free, and it skips the
        // wall plan.
        if (!ctx.Grid.IsWalkable(claim) || !SolidFree(ctx, claim) ||
            !OpeningsFree(ctx, r, 0f, p.Height)) return false;
        // Optional stricter test: a 0.6 m ring around the piece must also be free on the grid, so
        // paths stay open around the centrepiece.
        if (clearWalkways && !GridFree(ctx.Grid, Expand(r, 0.6f))) return false;
        Commit(st, p, c, yaw, 0f, r);
        return true;
    }

    // per cubicle: a desk near its centre line with a chair pulled up to it and
    // visitor chairs in front, a cabinet against the back wall, a plant, maybe a
    // coat rack and a wastebasket; waiting chairs along the south wall

    private static void PrivateOfficesFurniture(State st)
    {
        TileBuildContext ctx = st.Ctx;
        const float scale = 1.35f; // the rest of the level rendering is upscaled

        // Sets a piece against the back wall (yaw 180) or the south wall (yaw 0), with its centre
        // pushed off the wall by its depth. HalfZ is read before PlaceAt scales the piece, so it
        // is multiplied by scale here. For HalfZ 0.3 the margin is 0.3 × 1.35 + 0.03 = 0.435.
        bool Against(FurniturePiece p, float alongX, float wallZ, float yaw)
        {
            if (p == null || p.IsEmpty) return false;
            float margin = p.HalfZ * scale + 0.03f;
            // Yaw above 90 means the wall is on the +Z side, so the centre moves toward -Z.
            return PlaceAt(st, p, new Vector2(alongX, wallZ + (yaw > 90f ? -1f : 1f) * margin), yaw);
        }

        // A 0.1 m inset from the tile's half size keeps pieces off the outer edge.
        float hw = ctx.HalfW - 0.1f, hd = ctx.HalfD - 0.1f;
        float start = 1.080f, cEnd = 3.700f; // plate interiors, metres

        // In 30% of tiles one of the three cubicles, index 0 to 2, is left bare. Otherwise -1
        // matches no cubicle.
        int emptyLand = ctx.Chance(0.3f) ? ctx.RangeInt(0, 3) : -1;
        for (int i = 0; i < 3; i++)
        {
            float ax = FeatureFactory.PrivateOfficeX[i];
            // Cubicle x bounds: cubicle 0 runs from -hw to -3.78, cubicle 1 from -3.62 to 3.62,
            // and cubicle 2 from 3.78 to hw. The 0.08 trims keep pieces off the partitions at
            // ±cEnd.
            float rx = i == 2 ? hw : (i == 1 ? cEnd : -cEnd) - 0.08f;
            float lx = i == 0 ? -hw : (i == 1 ? -cEnd : cEnd) + 0.08f;
            // The desk sits 52% of the way from the plate interior start toward the back wall.
            float deskZ = Mathf.Lerp(start, hd, 0.52f);
            if (i == emptyLand)
            {
                // leave the cubicle visibly unfurnished: just a few boxes
                for (int b = ctx.RangeInt(2, 4); b > 0; b--)
                {
                    FurniturePiece cb = ctx.Chance(0.5f) ? StoragePieces.CardboardStack(ctx, 2) : OfficeAdditions.FileBoxes(ctx);
                    PlaceAt(st, cb, new Vector2(ctx.Range(lx + 0.6f, rx - 0.6f),
                        ctx.Range(start + 1.2f, hd - 0.5f)), ctx.RangeInt(0, 4) * 90f);
                }
                PlaceAt(st, OfficePieces.Chair(ctx), new Vector2(ctx.Range(lx + 0.8f, rx - 0.8f),
                    ctx.Range(start + 1.5f, hd - 1.0f)), ctx.Chance(0.5f) ? 90f : 270f);
                continue;
            }
            FurniturePiece desk = ctx.Chance(0.5f) ? OfficeMore.TankerDesk(ctx) : OfficePieces.DeskUnit(ctx);
            float deskX = ax;
            bool deskPlaced = false;
            // Tries a small random jitter first, then steps 0.9 m and 1.6 m to either side. The
            // first spot that fits fixes deskX for the pieces that follow.
            foreach (float off in new[] { ctx.Range(-0.4f, 0.4f), 0.9f, -0.9f, 1.6f, -1.6f })
            {
                if (!PlaceAt(st, desk, new Vector2(ax + off, deskZ), 0f)) continue;
                deskX = ax + off;
                deskPlaced = true;
                break;
            }
            if (deskPlaced)
            {
                // The desk chair sits 0.95 m behind the desk, facing it at yaw 180. Visitor chairs
                // sit 1.05 m in front at yaw 0; a pair is split 0.5 m to each side.
                PlaceAt(st, OfficePieces.Chair(ctx), new Vector2(deskX + ctx.Range(-0.15f, 0.15f), deskZ + 0.95f), 180f);
                int visitors = ctx.Chance(0.5f) ? 2 : 1;
                for (int v = 0; v < visitors; v++)
                    PlaceAt(st, OfficePieces.Chair(ctx), new Vector2(
                        deskX + (visitors == 1 ? 0f : v == 0 ? -0.5f : 0.5f), deskZ - 1.05f), 0f);
            }
            // If no desk was placed, deskX stays at the cubicle's nominal x, so the cabinet and
            // wastebasket still have an anchor.
            FurniturePiece cab = ctx.Chance(0.6f) ? OfficeAdditions.LateralCabinet(ctx, ctx.Chance(0.5f)) : OfficePieces.FilingCabinet(ctx);
            foreach (float cx in new[] { deskX + 1.6f, deskX - 1.6f, deskX + 2.2f, deskX - 2.2f })
            {
                // Skips cabinet spots within 0.5 m of the cubicle's side bounds, so a cabinet
                // never crosses into a neighbouring cubicle.
                if (cx <= lx + 0.5f || cx >= rx - 0.5f) continue;
                if (Against(cab, cx, hd, 180f)) break;
            }
            // The plant goes in the back-right corner, or the back-left corner if the right one is
            // taken.
            foreach (float px in new[] { rx - 0.4f, lx + 0.4f })
                if (PlaceAt(st, OfficeExtras.PottedPlant(ctx), new Vector2(px, hd - 0.4f), 180f)) break;
            if (ctx.Chance(0.6f)) PlaceAt(st, OfficeExtras.CoatRack(ctx), new Vector2(rx - 0.35f, start + 0.4f), 270f);
            if (ctx.Chance(0.5f)) PlaceAt(st, OfficePieces.Wastebasket(ctx), new Vector2(deskX + 0.9f, deskZ + 0.2f), 0f);
        }

        // A single waiting-chair build is tried at several x positions along the south wall until
        // one fits. The plant and water cooler that follow also stop at their first success.
        FurniturePiece wait = OfficeAdditions.WaitingChairs(ctx);
        foreach (float wx in new[] { 4.5f, -4.5f, 7.5f, -3.5f })
            if (Against(wait, wx, -hd, 0f)) break;
        foreach (float px in new[] { 9.8f, -9.8f })
            if (PlaceAt(st, OfficeExtras.PottedPlant(ctx), new Vector2(px, -hd + 0.4f), 0f)) break;
        if (ctx.Chance(0.6f))
            foreach (float wx in new[] { -9.6f, 9.6f })
                if (Against(OfficePieces.WaterCooler(ctx), wx, -hd, 0f)) break;
    }

    // conference light: a panel over the table, a light anchor, no ceiling panels around it
    private static void ConferenceLight(TileBuildContext ctx, Vector2 c, float yaw)
    {
        BiomeDef b = ctx.Biome;
        // Falls back to 0.6 m when the biome sets no positive ceiling tile size.
        float tile = b.CeilingTile > 0f ? b.CeilingTile : 0.6f;
        // The panel is one tile wide and two tiles long, less 2 cm per half. A 0.6 m tile gives
        // half sizes 0.28 and 0.58.
        float hx = tile / 2f - 0.02f, hz = tile - 0.02f;
        // This flag is true for even quarter turns, which is the opposite of the other methods. At
        // yaw 0 or 180 the long side therefore lies along x: wx 0.58, wz 0.28.
        bool quarter = Mathf.RoundToInt(yaw / 90f) % 2 == 0;
        float wx = quarter ? hz : hx, wz = quarter ? hx : hz;
        // The panel sits 1 cm below the ceiling height, and the light anchor sits 3 cm below it.
        ctx.Mesh(b.PanelKey).FlatRectUnit(c.x - wx, c.y - wz, c.x + wx, c.y + wz, ctx.H - 0.01f);
        ctx.Child("LightAnchor_S_conference", new Vector3(c.x, ctx.H - 0.03f, c.y));
        // Keeps ordinary ceiling panels out of a 3.2 m square around the light.
        ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(c.x, c.y, 3.2f, 3.2f));
    }

    /// <summary>
    /// A dry run of PlaceAt's tests. It does not scale the piece, does not check the wall plan and
    /// commits nothing.
    /// </summary>
    private static bool FitsAt(TileBuildContext ctx, FurniturePiece p, Vector2 c, float yaw)
    {
        if (p == null || p.IsEmpty) return false;
        bool quarter = Mathf.RoundToInt(yaw / 90f) % 2 != 0;
        float hx = quarter ? p.HalfZ : p.HalfX, hz = quarter ? p.HalfX : p.HalfZ;
        var r = new Rect(c.x - hx, c.y - hz, 2f * hx, 2f * hz);
        if (!InsideSurface(ctx, r)) return false;
        Rect claim = Expand(r, ClaimMargin);
        return GridFree(ctx.Grid, claim) && SolidFree(ctx, claim) && OpeningsFree(ctx, r, 0f, p.Height);
    }

    /// <summary>
    /// Places a piece at an exact spot and yaw, or returns false with nothing changed. It applies
    /// no area budget and no footprint-overlap scan; it relies on the grid claim test instead.
    /// </summary>
    private static bool PlaceAt(State st, FurniturePiece p, Vector2 c, float yaw, bool scaled = false)
    {
        TileBuildContext ctx = st.Ctx;
        if (!scaled) p = p?.Scale();
        if (p == null || p.IsEmpty) return false;
        bool quarter = Mathf.RoundToInt(yaw / 90f) % 2 != 0;
        float hx = quarter ? p.HalfZ : p.HalfX, hz = quarter ? p.HalfX : p.HalfZ;
        var r = new Rect(c.x - hx, c.y - hz, 2f * hx, 2f * hz);
        if (!InsideSurface(ctx, r)) return false;
        Rect claim = Expand(r, ClaimMargin);
        if (!GridFree(ctx.Grid, claim) || !SolidFree(ctx, claim) ||
            !OpeningsFree(ctx, r, 0f, p.Height)) return false;
        WallFace wallFace = null;
        float s0 = 0f, s1 = 0f;
        // The wall plan is consulted only on office tiles, and only when the yaw lies within half
        // a degree above a multiple of 90.
        if (OfficeWalls(ctx) && Mathf.Abs(Mathf.Repeat(yaw, 90f)) < 0.5f)
        {
            wallFace = WallSpan(ctx, r, yaw, out s0, out s1);
            if (wallFace != null &&
                !ctx.Plan.WallFree(wallFace, s0, s1, 0f, Mathf.Min(p.Height + ClaimMargin, ctx.Plan.H)))
                return false;
        }
        // ClaimWall comes after Commit, and only once every test has passed, so a refused spot
        // leaves the wall plan untouched.
        Commit(st, p, c, yaw, 0f, r);
        if (wallFace != null) ctx.Plan.ClaimWall(wallFace, s0, s1, 0f, p.Height);
        return true;
    }

    /// <summary>
    /// A biome's own rate is used only when it is positive; otherwise the default applies.
    /// </summary>
    private static float CrtChance(TileBuildContext ctx) =>
        ctx.Biome.CrtTvChance > 0f ? ctx.Biome.CrtTvChance : DefaultCrtTvChance;

    /// <summary>Candidate chance: four times the biome's rate, capped.</summary>
    internal static float CrtCandidateChance(TileBuildContext ctx) =>
        Mathf.Min(CrtCandidateMax, CrtChance(ctx) * 4f);

    /// <summary>
    /// Rolls against the candidate chance: four times the biome rate, never above CrtCandidateMax.
    /// A biome rate of 0.05 gives 0.2 before the cap.
    /// </summary>
    internal static bool RollCrt(TileBuildContext ctx) => ctx.Chance(CrtCandidateChance(ctx));

    /// <summary>
    /// The returned piece is already scaled, so it can go straight to PlaceCrt.
    /// </summary>
    internal static FurniturePiece CrtPiece(TileBuildContext ctx) => HomePieces.CrtTv(ctx)?.Scale();

    /// <summary>
    /// Builds a throwaway State with an unlimited cap, so no budget check can refuse the CRT.
    /// </summary>
    internal static void PlaceCrt(TileBuildContext ctx, FurniturePiece p, UnityEngine.Vector2 centre, float yaw, float baseY)
        => Commit(new State { Ctx = ctx, Cap = float.MaxValue }, p, centre, yaw, baseY);

    // lights-out dressing: rare trash and abandoned furniture

    private static void LightsOutClutter(State st)
    {
        // Each item is rolled on its own. Once a placement sets st.Full, later TryPlace calls for
        // this tile make no attempts.
        TileBuildContext ctx = st.Ctx;
        if (ctx.Chance(0.16f)) TryPlace(st,
            K("trash pile", 1f, Place.FaceWall, c => DirtyPieces.TrashPile(c)), false);
        if (ctx.Chance(0.04f)) TryPlace(st,
            K("cold fireplace", 1f, Place.Wall, c => DirtyPieces.ColdFireplace(c)), false);
        if (ctx.Chance(0.05f)) TryPlace(st,
            K("chair pile", 1f, Place.Floor, c => DirtyPieces.ChairPile(c)), false);

        // old furnishings
        if (ctx.Chance(0.3f)) TryPlace(st,
            K("old nightstand", 1f, Place.Wall, c => OldPieces.Nightstand(c)), false);
        if (ctx.Chance(0.18f)) TryPlace(st,
            K("old dresser", 1f, Place.Wall, c => OldPieces.Dresser(c)), false);
        if (ctx.Chance(0.35f)) TryPlace(st,
            K("books", 1f, Place.Floor, c => OldPieces.Books(c), small: true), false);
        if (ctx.Chance(0.2f)) TryPlace(st,
            K("suitcase", 1f, Place.FaceWall, c => OldPieces.Suitcase(c)), false);
        if (ctx.Chance(0.3f))
        {
            // One to three old chairs, each placed by its own TryPlace call.
            int n = ctx.RangeInt(1, 4);
            for (int i = 0; i < n; i++)
                TryPlace(st, K("old chair", 1f, Place.FaceWall, c => OldPieces.OldChair(c)), false);
        }
        if (ctx.Chance(0.2f)) TryPlace(st,
            K("old radiator", 1f, Place.Wall, c => OldPieces.OldRadiator(c)), false);
        if (ctx.Chance(0.12f)) TryPlace(st,
            K("old couch", 1f, Place.Wall, c => OldPieces.OldCouch(c)), false);
    }

    /// <summary>Starts from empty caches.</summary>
    internal static void ClearVariants() { variants.Clear(); noCache.Clear(); ClearPlainCache(); pairChair = null; }

    // distinct variants per kind per biome, cap 5, then a random pick

    /// <summary>The kind's up-to-five cached builds; noCache kinds always rebuild.</summary>
    private static FurniturePiece Variant(TileBuildContext ctx, Kind k) => Cached(ctx, k.Name, k.Make);

    /// <summary>
    /// Keys the bank by biome id and kind name; a null biome yields "/name". Once a key holds five
    /// builds, calls return a random one of them. A sixth call picks among the five banked pieces.
    /// </summary>
    private static FurniturePiece Cached(TileBuildContext ctx, string name, Func<TileBuildContext, FurniturePiece> make)
    {
        string key = (ctx.Biome != null ? ctx.Biome.Id : "") + "/" + name;
        // Kinds whose build touched the tile are rebuilt on every call and never banked.
        if (noCache.Contains(key)) return make(ctx)?.Scale();
        if (!variants.TryGetValue(key, out var bank)) variants[key] = bank = new List<FurniturePiece>();
        if (bank.Count >= 5) return bank[ctx.RangeInt(0, bank.Count)];
        // Touches is compared before and after the build. A change means the maker altered the
        // tile, so its result cannot be reused elsewhere.
        int t0 = ctx.Touches;
        FurniturePiece p = make(ctx)?.Scale();
        // That key is moved to noCache and its bank dropped; the fresh piece is still returned for
        // this use.
        if (ctx.Touches != t0) { noCache.Add(key); variants.Remove(key); return p; } // the build touched the tile
        // Null builds are not banked, so a maker that returns null is called again next time.
        if (p != null) bank.Add(p);
        return p;
    }

    private static bool TryPlace(State st, Kind k, bool hall)
    {
        // Wraps the real placement so its time is logged under the kind's stage name even when it
        // returns early or throws. The name is built once and stored on the kind.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return TryPlaceInner(st, k, hall); }
        finally { FurnitureTiming.AddStage(k.StageName ??= "(place " + k.Name + ")", sw.Elapsed.TotalMilliseconds); }
    }

    private static bool TryPlaceInner(State st, Kind k, bool hall)
    {
        // Unit front vector for a yaw: yaw 0 faces +Z, and yaw 90 faces +X.
        Vector2 FrontAt(float y) => new Vector2(Mathf.Sin(y * Mathf.Deg2Rad), Mathf.Cos(y * Mathf.Deg2Rad));

        TileBuildContext ctx = st.Ctx;
        FurniturePiece p = Variant(ctx, k);
        if (p == null || p.IsEmpty) return false;
        if (!Sane(ctx, p, 0f)) return false;
        // Wall-mounted kinds skip the floor search entirely.
        if (k.Where == Place.Mount) return TryMount(st, p, k.MountLo, k.MountHi);

        // In hallways every kind is pushed against a wall.
        Place where = hall ? Place.Wall : k.Where;
        // Gives up after Attempts random tries, or as soon as the tile's budget is marked full.
        for (int a = 0; a < Attempts && !st.Full; a++)
        {
            // Wall and FaceWall kinds always go against a wall; Either kinds do so half the time.
            bool against = where is Place.Wall or Place.FaceWall
                || (where == Place.Either && ctx.Chance(0.5f));
            int face = ctx.RangeInt(0, 4);
            float yaw;
            float setback;
            if (against)
            {
                yaw = WallYaw(face);
                // FaceWall pieces are turned around and set 0.3 to 0.5 m off the wall, so they
                // face it with room in front. Plain wall pieces sit 1 to 6 cm off.
                if (where == Place.FaceWall) yaw += 180f;
                setback = where == Place.FaceWall ? ctx.Range(0.3f, 0.5f) : ctx.Range(0.01f, 0.06f);
            }
            else
            {
                yaw = ctx.RangeInt(0, 4) * 90f;
                setback = 0f;
            }
            bool yawQuarter = Mathf.RoundToInt(yaw / 90f) % 2 != 0;
            // Angled kinds turn between a floor and AngleMax. With AngleMax 30 and TurnChance 0.5,
            // the range is 4.5 to 30 degrees; with TurnChance 1, it is 15 to 30.
            float turn = against && k.AngleMax > 0f
                && ctx.Chance(k.TurnChance)
                    ? ctx.Range(Mathf.Min(15f, k.AngleMax) * (k.TurnChance < 1f ? 0.3f : 1f), k.AngleMax)
                    : 0f; // mostly square; angled kinds get a floor so the feature shows
            // free-standing pieces may turn up to FreeTurn, at least MinTurn to
            // either side when that is set; the footprint grows to the rotated bound
            float freeTurn = !against && k.FreeTurn > 0f && (k.MinTurn > 0f || ctx.Chance(0.75f))
                ? (k.MinTurn > 0f
                    ? (ctx.Chance(0.5f) ? 1f : -1f) * ctx.Range(k.MinTurn, k.FreeTurn) // to the side, never square
                    : ctx.Range(-k.FreeTurn, k.FreeTurn))
                : 0f;
            // Start from the axis-aligned half extents, swapped on odd quarter turns.
            float halfX = yawQuarter ? p.HalfZ : p.HalfX;
            float halfZ = yawQuarter ? p.HalfX : p.HalfZ;
            if (turn > 0f || freeTurn != 0f)
            {
                // rotating about the centre stretches the bounding box
                float degrees = turn > 0f ? turn : freeTurn;
                float cos = Mathf.Abs(Mathf.Cos(degrees * Mathf.Deg2Rad));
                float sin = Mathf.Abs(Mathf.Sin(degrees * Mathf.Deg2Rad));
                // The axis-aligned bound of a rotated rectangle. Half extents 1 by 0.5 at 30
                // degrees give 0.866 + 0.25 = 1.116 by 0.5 + 0.433 = 0.933.
                float nx = cos * halfX + sin * halfZ;
                halfZ = sin * halfX + cos * halfZ;
                halfX = nx;
            }
            yaw += freeTurn;

            Vector2 c = default;
            if (!(against ? WallCentre(ctx, face, halfX, halfZ, setback, out c)
                          : FreeCentre(ctx, halfX, halfZ, out c))) continue;

            if (turn > 0f) // turn toward the tile centre
            {
                // The tile centre is the origin, so -c points from the piece back into the room.
                // The turn takes whichever sign aims the front more that way.
                Vector2 wall = -c;
                float plus = Vector2.Dot(FrontAt(yaw + turn), wall);
                float minus = Vector2.Dot(FrontAt(yaw - turn), wall);
                yaw += plus >= minus ? turn : -turn;
            }

            var r = new Rect(c.x - halfX, c.y - halfZ, 2f * halfX, 2f * halfZ);
            if (!InsideSurface(ctx, r)) continue;
            Rect claim = Expand(r, ClaimMargin);
            if (!GridFree(ctx.Grid, claim)) continue;
            bool overlaps = false;
            // Unlike PlaceAt, this also scans the recorded footprints for an overlap with the
            // claim rectangle.
            for (int i = 0; i < ctx.Footprints.Count && !overlaps; i++)
                overlaps = Overlaps(ctx.Footprints[i], claim);
            if (overlaps || !SolidFree(ctx, claim)) continue;
            if (!OpeningsFree(ctx, r, 0f, p.Height)) continue;
            // Kinds with a berth also need a clear strip in front of them.
            if (k.Berth > 0f && !BerthFree(ctx, r, yaw, k.Berth)) continue;
            WallFace wallFace = null;
            float s0 = 0f, s1 = 0f;
            // Turned pieces skip the wall plan, since their footprint no longer lies flat along a
            // face.
            if (against && turn <= 0f && OfficeWalls(ctx))
            {
                wallFace = WallSpan(ctx, r, yaw, out s0, out s1);
                if (wallFace != null && !ctx.Plan.WallFree(wallFace, s0, s1, 0f,
                        Mathf.Min(p.Height + ClaimMargin, ctx.Plan.H)))
                    continue;
            }
            // refuse once the tile's furniture budget would be exceeded
            if (st.Used + r.width * r.height > st.Cap)
            {
                // The area used is the enlarged rotated bound. Going over the cap marks the tile
                // full, so any further TryPlace calls for it do nothing.
                st.Full = true;
                return false;
            }

            Commit(st, p, c, yaw, 0f, r);
            if (wallFace != null) ctx.Plan.ClaimWall(wallFace, s0, s1, 0f, p.Height);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sets the berth depth on the kind and returns it, so the call can wrap a K(...) expression
    /// inline.
    /// </summary>
    private static Kind Berthed(Kind k, float m) { k.Berth = m; return k; }

    /// <summary>The strip a berthed piece opens onto must stay clear: inside the
    /// surface, walkable, outside every footprint and free of solids.</summary>
    internal static bool BerthFree(TileBuildContext ctx, Rect r, float yaw, float depth)
    {
        Vector2 f = new Vector2(Mathf.Sin(yaw * Mathf.Deg2Rad), Mathf.Cos(yaw * Mathf.Deg2Rad));
        // The strip runs along the dominant front axis, depth deep and 0.3 m wider than the piece
        // on each side. Yaw 90 gives front (1, 0), so the strip spans xMax to xMax + depth.
        Rect strip = Mathf.Abs(f.x) > Mathf.Abs(f.y)
            ? Rect.MinMaxRect(f.x > 0f ? r.xMax : r.xMin - depth,
                r.yMin - 0.3f, f.x > 0f ? r.xMax + depth : r.xMin, r.yMax + 0.3f)
            : Rect.MinMaxRect(r.xMin - 0.3f,
                f.y > 0f ? r.yMax : r.yMin - depth, r.xMax + 0.3f, f.y > 0f ? r.yMax + depth : r.yMin);
        if (!InsideSurface(ctx, strip) || !ctx.Grid.IsWalkable(strip)) return false;
        if (ctx.Footprints.Exists(fp => Overlaps(fp, strip))) return false;
        return SolidFree(ctx, strip);
    }

    // wall-mounted pieces: hung on a wall at a height within the kind's range

    private static bool TryMount(State st, FurniturePiece p, float lo, float hi)
    {
        // The top of the piece must stay 0.1 m below the ceiling. If that leaves under 0.6 m for
        // the base, the piece is refused.
        TileBuildContext ctx = st.Ctx;
        float room = ctx.H - 0.1f - p.Height;
        if (room < 0.6f) return false; // no room to hang it
        // The kind's height range is multiplied by 1.35 and capped by room. With H 3 and piece
        // height 0.5, room is 2.4, and a 1 to 1.5 range becomes 1.35 to 2.03.
        float baseY = Mathf.Min(ctx.Range(lo, hi) * 1.35f, room);
        if (!Sane(ctx, p, baseY)) return false;

        for (int a = 0; a < Attempts; a++)
        {
            int face = ctx.RangeInt(0, 4);
            float yaw = WallYaw(face);
            bool quarter = Mathf.RoundToInt(yaw / 90f) % 2 != 0;
            float halfX = quarter ? p.HalfZ : p.HalfX;
            float halfZ = quarter ? p.HalfX : p.HalfZ;
            // Mounted pieces sit 0.5 to 2 cm off the wall.
            if (!WallCentre(ctx, face, halfX, halfZ, ctx.Range(0.005f, 0.02f), out Vector2 c)) continue;

            var r = new Rect(c.x - halfX, c.y - halfZ, 2f * halfX, 2f * halfZ);
            if (!InsideSurface(ctx, r)) continue;
            // The floor grid is not checked, since the piece hangs above the floor. Solids and
            // openings are tested only within its own height band.
            if (!SolidFree(ctx, r)) continue;
            if (!OpeningsFree(ctx, r, baseY, baseY + p.Height)) continue;
            WallFace wallFace = null;
            float s0 = 0f, s1 = 0f;
            if (OfficeWalls(ctx))
            {
                wallFace = WallSpan(ctx, r, yaw, out s0, out s1);
                // On office tiles the piece must press against a face. It must stay 0.35 m clear
                // of openings along that face, keep a 0.25 m margin of free wall around itself,
                // and keep doorways clear within 0.3 m.
                if (wallFace == null || OverOpening(wallFace, s0, s1, 0.35f) ||
                    !ctx.Plan.WallFree(wallFace, s0 - 0.25f, s1 + 0.25f, baseY - 0.25f,
                        Mathf.Min(baseY + p.Height + 0.25f, ctx.Plan.H))
                    || !TileFactory.DoorwaysClear(ctx.Spec, Expand(r, 0.3f)))
                            continue;
            }

            // Mounted pieces take no share of the tile's floor budget.
            Commit(st, p, c, yaw, baseY);
            if (wallFace != null) ctx.Plan.ClaimWall(wallFace, s0, s1, baseY, baseY + p.Height);
            return true;
        }
        return false;
    }

    // office tiles carry a wall plan whose spans pieces claim
    private static bool OfficeWalls(TileBuildContext ctx)
        => ctx.Biome.Id == "OFF" && ctx.Plan != null;

    // the perimeter face a piece's footprint presses against at this yaw
    private static WallFace WallSpan(TileBuildContext ctx, Rect r, float yaw, out float s0, out float s1)
    {
        s0 = s1 = 0f;
        Vector3 normal = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
        Vector3 centre = new Vector3(r.center.x, 0f, r.center.y);
        // If the piece faces along x, its extent along the wall is the rectangle's z size. Its
        // depth toward the wall is then the x size.
        float halfAcross = Mathf.Abs(normal.x) > 0.5f ? r.height / 2f : r.width / 2f;
        float height = Mathf.Abs(normal.x) > 0.5f ? r.width : r.height;
        foreach (var f in ctx.Plan.Faces)
        {
            // Only perimeter faces whose normal points within about 25 degrees of the piece's
            // front are considered.
            if (!f.Perimeter || Vector3.Dot(f.N, normal) < 0.9f) continue;
            float lat = f.Lateral(centre);
            // The centre must lie between 0.2 m behind the face and half its depth plus 0.4 m in
            // front of it. Pieces well out in the room are therefore not matched.
            float depth = Vector3.Dot(centre - f.O, f.N);
            if (lat < -halfAcross || lat > f.Len + halfAcross || depth < -0.2f ||
                depth > height / 2f + 0.4f) continue;
            // The span is clamped to the face's length. The first matching face is returned.
            s0 = Mathf.Clamp(lat - halfAcross, 0f, f.Len);
            s1 = Mathf.Clamp(lat + halfAcross, 0f, f.Len);
            return f;
        }
        return null;
    }

    // whether the span comes within pad of an opening on that face
    private static bool OverOpening(WallFace f, float s0, float s1, float pad)
    {
        foreach (var op in f.Openings)
        {
            float c = f.Lateral(op.Center);
            // An interval overlap test with padding. An opening centred at 2 with width 1 and pad
            // 0.35 blocks spans that reach into the range 1.15 to 2.85.
            if (s1 > c - op.Width * 0.5f - pad && s0 < c + op.Width * 0.5f + pad) return true;
        }
        return false;
    }

    private static void PlaceSunken(State st)
    {
        TileBuildContext ctx = st.Ctx;
        var picks = new List<Func<TileBuildContext, FurniturePiece>>
        {
            c => OfficePieces.DeskUnit(c), c => LoungePieces.Couch(c),
            c => OfficePieces.FilingCabinet(c), c => OfficePieces.Chair(c),
            c => HomePieces.Bookshelf(c)
        };
        // One random build per call, not taken from the variant cache.
        FurniturePiece p = ctx.Pick(picks).Invoke(ctx)?.Scale();
        if (p == null || p.IsEmpty) return;
        for (int a = 0; a < Attempts; a++)
        {
            // Quarter-turn yaw with up to 12 degrees of tilt, so the piece reads as having sunk
            // unevenly.
            float yaw = ctx.RangeInt(0, 4) * 90f + ctx.Range(-12f, 12f);
            // The footprint is a square sized to the larger half extent plus 0.15 m, so the search
            // and opening tests can ignore the tilt.
            float half = Mathf.Max(p.HalfX, p.HalfZ) + 0.15f; // conservative rotated bound
            // The grid search chooses the spot. Footprint, solid and budget tests are not run
            // here.
            if (!ctx.Grid.TryFind(ctx.Rng, 2f * half, 2f * half, out Vector2 c)) continue;
            var r = new Rect(c.x - half, c.y - half, 2f * half, 2f * half);
            if (!OpeningsFree(ctx, r, 0f, p.Height)) continue;
            // A negative base height buries 30 to 60% of the piece's height below the floor.
            float depth = p.Height * ctx.Range(0.3f, 0.6f); // buried to 30-60%
            Commit(st, p, c, yaw, -depth, r);
            return;
        }
    }
}
