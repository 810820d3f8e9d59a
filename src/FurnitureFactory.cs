using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// Furniture: dressing for interesting rooms.
/// </summary>
internal static partial class FurnitureFactory {
    /// <summary>Footprint budget: fraction of an interior's free floor it may occupy with furniture.</summary>
    private const float MaxCoverage = 0.4f;
    /// <summary>Keep-out beyond a piece's bounding circle before claiming its floor.</summary>
    private const float ClaimMargin = 0.05f;
    private const int Attempts = 28;
    internal const string DistortName = "RareDistort";
    internal const string DistortPlainName = "DistortPlain";
    internal const string DistortOddName = "DistortOdd";
    internal static int Distortable;
    private const float DefaultCrtTvChance = 0.004f;
    internal const bool TestCrtTvRoom = false;
    internal const string CrtGroupName = "CrtTvGroup";
    internal static GameObject TestCrtTile;

    private const int MaxSameKind = 2;

    private const int L0DFurnitureVariants = 1;
    internal const string DinnerTableName = "L0DDinnerTable";
    private const float CrtCandidates = 4f;
    private const float CrtCandidateMax = 0.2f;
    internal const string CrtOddsPrefix = "CrtOn|";
    private const int MaxVariants = 5;
    internal const float LifeguardBerth = 2f;
    internal const string ConferenceGroupName = "RareConference";
    internal const string FilmChairName = "FilmChair";
    internal const string FilmChairPairName = "FilmChairPair";
    private static FurniturePiece pairChair;
    internal const string RareSunkenName = "RareSunken";
    internal const string RareChairPileName = "RareChairPile";
    internal const string RareFurniturePileName = "RareFurniturePile";
    internal const string RareLampNookName = "RareLampNook";
    internal const string RareBookNookName = "RareBookNook";
    internal static int ScenesTried;
    internal static int ScenesPlaced;
    internal static int PilesRoomsOk;
    internal static int PilesRolled;
    internal static int PilesPlaced;
    internal static int PileNoGrid;
    internal static int PileNoDoor;
    internal static int PileNoOpen;
    internal static int PileNoFoot;
    internal static float PileSize;
    private const int PileVariants = 3;
    private const int PilePool = 8;
    internal const string RoadSignName = "RoadSign";
    internal const string RoadSignDoorName = "RoadSignDoor";
    internal const string RoadSignVariantName = "RoadSignVariant";
    private const float RoadSignRoomChance = 0.4f;
    private const float RoadSignDoorChance = 0.25f;
    private const float RoadSignHomeShare = 0.3f;
    private const float RoadSignL0Share = 1.5f;
    private const int RoadSignVariants = 3;
    internal const string PrFurnitureName = "PrFurniture";
    internal static GameObject FixedParent;

    /// <summary>Flush the furniture's baked-mesh cache.</summary>
    internal static void ClearPlainCache() { plainCache.Clear(); }
    private static bool TryDistort(State st, FurniturePiece p, Vector2 c, float yaw, float baseY) {
        var ctx = st.Ctx;
        // Pieces with markers or no parts are never distorted; returning false leaves them to the
        // caller.
        if (p.Markers.Count > 0 || p.Parts.Count == 0) return false;
        if (!plainCache.TryGetValue(p, out var cache)) {
            cache = new PlainCache();
            bool any = false;
            foreach (var pm in p.Parts.Values) foreach (Vector3 v in pm.Vertices) {
                // The first vertex seeds both Lo and Hi so the bounds never include the zero
                // vector by default.
                if (!any) { cache.Lo = cache.Hi = v; any = true; }
                else { cache.Lo = Vector3.Min(cache.Lo, v); cache.Hi = Vector3.Max(cache.Hi, v); }
            }
            // The bounds are computed once per piece and cached even when unusable, so a piece
            // with no vertices or under 0.1 of vertical span is rejected without a rescan.
            cache.Ok = any && cache.Hi.y - cache.Lo.y >= 0.1f;
            plainCache[p] = cache;
        }
        if (!cache.Ok) return false;
        var lo = cache.Lo; var hi = cache.Hi;
        var m = p.Placement(c, yaw, baseY);
        var host = ctx.Child(DistortName, Vector3.zero, ctx.GroupRedirect ?? ctx.Root);
        var renderHost = ctx.Child(DistortPlainName, Vector3.zero, host);
        // Render shell: sound-silent.
        bool silent = ctx.SoundClear; ctx.SoundClear = true;
        var origin = (Vector3)m.GetColumn(3);
        var localRot = Quaternion.Euler(0f, yaw, 0f);
        foreach (var kv in p.Parts) {
            // Each part's mesh is baked once and reused by every later placement of the same
            // piece.
            if (!cache.Meshes.TryGetValue(kv.Key, out var mesh)) cache.Meshes[kv.Key] = mesh = Plugin.Keep(kv.Value.ToMesh("Dist_" + p.Name + "_" + kv.Key));
            var go = ctx.Child("Mesh_" + kv.Key, origin, renderHost);
            go.transform.localRotation = localRot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>();
        }
        // Colliders are built in world space, and SetParent keeps their world position.
        foreach (var col in p.OpenedForSpots(0.45f)) ctx.Collider(m.MultiplyPoint3x4(col.Center), col.Size, yaw + col.Yaw).transform.SetParent(renderHost.transform, true);
        ctx.SoundClear = silent;
        // Ids start at 1 and follow the dictionary size: with 3 entries the next id is 4.
        int id = DistortParts.Count + 1;
        DistortParts[id] = p.Parts;
        var dp = host.AddComponent<DistortPiece>();
        // Room is the headroom above the piece's base less 0.12, e.g. H 3 and baseY 0.5 give 2.38.
        dp.Id = id; dp.M = m; dp.Lo = lo; dp.Hi = hi; dp.Room = ctx.H - 0.12f - baseY; dp.Name = p.Name;
        Distortable++;
        return true;
    }

    public static void Populate(TileBuildContext ctx) {
        PopulateOnce(ctx, ctx.Spec.Tags.Contains("hall"));
    }

    /// <summary>
    /// One furnishing pass over a tile. A room with a hand layout gets only that, the private
    /// offices their own set. Otherwise the footprint budget is the biome's furniture density of
    /// the free floor, never more than MaxCoverage of it. A hall draws from the hall kinds, a
    /// Level 0 lounge from the Level 0 palette and any other room from its theme after the
    /// theme's anchors; kinds are drawn by weight until the budget is spent or Attempts draws have
    /// run, each kind at most MaxSameKind times (a one-per-room kind once, one big table in all).
    /// Lights-out rooms then get their clutter, a road sign may stand in the room or by a door,
    /// and a tile left empty may still get a lone chair or a box.
    /// </summary>
    private static void PopulateOnce(TileBuildContext ctx, bool hall) {
        float free = 0f;
        for (int i = 0; i < ctx.Grid.Nx; i++)
            for (int j = 0; j < ctx.Grid.Nz; j++)
                if (ctx.Grid[i, j] == Cell.Free) free += OccupancyGrid.CellSize * OccupancyGrid.CellSize;
        var st = new State { Ctx = ctx, Cap = free * Mathf.Min(ctx.Biome.FurnitureDensity, MaxCoverage) };
        if (Variation(st)) return;
        if (ctx.Spec.Tags.Contains(FeatureFactory.PrivateOfficesTag)) { PrivateOfficesFurniture(st); return; }
        string id = ctx.Biome.Id;
        List<Kind> kinds;
        if (hall) kinds = id == "PR" ? PoolroomsHallKinds() : HallKinds();
        else if (id == "L0" && ctx.Spec.Tags.Contains("lounge")) kinds = Level0Palette(ctx);
        else {
            string theme = (id == "OFF" ? OfficeTheme(ctx) : null) ?? PickTheme(ctx, ctx.Biome.FurnitureThemes);
            // A conference wing gets the conference set dead centre, along the room's longer
            // axis, as a rare group under its own light, and no meeting table.
            bool conference = (ctx.Spec.Name ?? "").Contains("Conference");
            if (conference) {
                float yaw = ctx.Spec.W >= ctx.Spec.D ? 0f : 90f;
                st.Group = ConferenceGroupName;
                if (PlaceCentrepiece(st, OfficeMore.ConferenceSet(ctx), Vector2.zero, yaw, clearWalkways: true))
                    ConferenceLight(ctx, Vector2.zero, yaw);
                st.Group = null;
            }
            bool table = OfficeAnchored.Contains(theme) && OfficeAnchors(st, theme, conference);
            kinds = ThemeKinds(theme);
            if (table || conference) kinds.RemoveAll(k => BigTables.Contains(k.Name));
        }
        HashSet<string> skips = id == "HOME" ? HomeSkips : id == "L0" ? Level0Skips : null;
        if (skips != null) kinds.RemoveAll(k => skips.Contains(k.Name));
        var count = new Dictionary<string, int>();
        for (int a = 0; a < Attempts && kinds.Count > 0 && !st.Full; a++) {
            var k = PickKind(ctx, kinds);
            if (!TryPlace(st, k, hall)) continue;
            count[k.Name] = count.TryGetValue(k.Name, out int n) ? n + 1 : 1;
            if (BigTables.Contains(k.Name)) kinds.RemoveAll(x => BigTables.Contains(x.Name));
            else if (count[k.Name] >= (OnePerRoom.Contains(k.Name) ? 1 : MaxSameKind)) kinds.Remove(k);
        }
        if (id == "L0D" && !hall) LightsOutClutter(st);
        // Home tiles get fewer road signs and Level 0 more.
        float share = id == "HOME" ? RoadSignHomeShare : id == "L0" ? RoadSignL0Share : 1f;
        if (ctx.Chance(RoadSignRoomChance * share)) PlaceRoadSign(st, false);
        if (ctx.Chance(RoadSignDoorChance * share)) PlaceRoadSign(st, true);
        if (st.Placed == 0) PopulateEmpty(st, hall);
    }
}
