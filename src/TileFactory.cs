using System;
using System.Collections.Generic;
using BepInEx;
using DunGen;
using HarmonyLib;
using LethalLevelLoader;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BackroomsLevel0;

/// <summary>Builds room tiles from tile specs: ceiling diffusers, the fire exit door, odd home
/// rooms, and the shared sizes and names for doors, stairs, chasms, ramps and lights.</summary>
internal static partial class TileFactory
{
    /// <summary>
    /// CeilingVents builds diffusers with DiffuserKey, except in the L0D biome, where it uses
    /// OldDiffuserKey.
    /// </summary>
    internal const string DiffuserKey = "feat_diffuser", OldDiffuserKey = "feat_diffuser_old";
    public const string FireDoorKey = "feat_firedoor", ExitSignKey = "feat_exitsign";
    internal const string ExitSignBodyKey = "feat_exitsign_body";
    /// <summary>
    /// SignBodyKey holds the same string as ExitSignBodyKey, so the sign box parts in FireExitDoor
    /// use the material that RegisterFireExitMaterials registers under ExitSignBodyKey.
    /// </summary>
    private const string HardwareKey = "feat_firedoor_hw", SignBodyKey = "feat_exitsign_body",
        VisionGlassKey = "feat_firedoor_glass";

    /// <summary>A home room carrying this tag leaves None off its odd-kind roll.</summary>
    internal const string HomeOddTag = "homeodd";
    internal const bool HomeUnnatural = true;

    private const float ChamferChance = 0.5f, StrayPillarChance = 0.35f, StrayPillarSize = 0.95f;

    public static GameObject PoolDoorPrefab; // pool exit door
    private const float BalconyDepth = 4.6f, BalconySlab = 0.35f, StairWidth = 2.6f,
        BalconyRailH = 1.25f;

    // Chasm: the room becomes a void ChasmStoreys deep, with 3.6 m storeys and a 0.95 m plenum.
    internal const string ChasmTag = "chasm", ChasmLightSuffix = "_chasmlight";

    internal const float ChasmLedge = 4.4f;
    private const int ChasmStoreys = 12;
    private const float ChasmRoomH = 3.6f, ChasmSlab = 0.3f, ChasmPlenum = 0.95f;
    internal const string ChasmFogName = "BR_ChasmDepthFog", ChasmGreen = "_tg", ChasmWarm = "_tw",
        ChasmPipe = "chasm_pipe", ChasmKraft = "chasm_kraft",
        ChasmRebar = "chasm_rebar", ChasmSteel = "chasm_steel";
    private static int chasmHalls;
    internal const string ChasmDuct = "chasm_duct", ChasmInsulation = "chasm_insulation",
        ChasmInsulationPink = "chasm_insulation_pink";
    internal const float PoolTileUv = 7f;
    private const float StepOutDepth = 0.35f;
    internal const string ShaftName = "PitShaft";
    /// <summary>
    /// ShaftLip (0.07) is also the depth of the fire exit frame and handle mounts, the x offset of
    /// the handle, and the half-height of the X in the EXIT sign, so changing it also reshapes the
    /// door.
    /// </summary>
    private const float ShaftStretch = 3f, ShaftBand = 4.5f, ShaftJog = 1.2f, ShaftLip = 0.07f,
        ShaftMaxSwing = 2.4f;

    private const float HbBack = 3f, HbFlankX = 4f, HbFlankBackX = 3.2f, HbBendX = 0.6f,
        HbStairW = 2.3f, HbBoxW = -6.4f, HbBoxE = -2.5f, HbBoxS = -2.8f, HbBoxN = 4.8f,
        HbCutZ = -0.4f, HbCutX = -3.6f, HbFrontEndZ = 0.2f;

    // HomeChasm: a chasm inside a home room; its lights and haze use these suffixes.
    internal const string HomeChasmTag = "homechasm", HomeChasmTopLight = "_hctop",
        HomeChasmFillLight = "_hcfill", HomeChasmHaze = "_hz";

    internal const float HomeChasmRoomH = 3.7f, HomeChasmPitch = 4.62f, HomeChasmLedge = 5.2f;
    internal const int HomeChasmDoorStoreys = 2;
    internal const string HomeChasmUpperDoor = "ChasmUpperDoor_"; // + index
    private static DoorwaySocket upperSocket;

    internal const int HomeChasmPlatforms = 3;
    internal const string HomeChasmWall = "home_wall_chasm";

    public const float HomeDoorChance = 0.24f, HomeDoorW = 1.5f, HomeDoorH = 3.2f;
    public static GameObject HomeDoorPrefab;
    public static GameObject HomeDoorPlainPrefab;
    public static GameObject HouseDoorPrefab;
    public static GameObject ClosetDoorPrefab;
    public static GameObject HomeDoorLeverPrefab;
    public static GameObject HomeDoorPlainLeverPrefab;
    public static GameObject PoolDoorLeverPrefab;
    public static GameObject BlastDoorPrefab;
    public const float BlastDoorW = 1.8f, BlastDoorH = 3.2f;
    internal const string HomeHoneyKey = "door_panel_white", HoneyDoorKey = "door_honey",
        HoneyFrameKey = "door_frame_brown", HoneyHandleKey = "door_honey_handle";
    internal const float HoneyDoorShare = 0.35f;
    public static GameObject OfficeGlassDoorPrefab;
    public const string InfillVisualName = "InfillVisual", DoorInfoPrefix = "DoorInfo|";
    public const float WoodDoorChance = 0.16f, WoodDoorW = 1.5f, WoodDoorH = 3.3f;
    public const float OfficeDoorW = 1.7f, OfficeDoorH = 3.3f;
    public const float ClosetDoorW = 1.4f, ClosetDoorH = 3.1f;
    public const float GateW = 2.25f, GateH = 3.5f;
    public static GameObject GatePrefab;
    public static GameObject HomeHoneyPrefab;

    internal const string HomeLevelsTag = "homelevels", SplitLevelTag = "splitlevel",
        PitCorridorTag = "pitcorridor", DeadBalconyTag = "deadbalcony";
    private const float SlA = -2f, SlC = 3f, SlLow = 0.5f, SlHigh = 0.5f;
    private const float PcDrop = 0.75f, PcHalf = 4f, PcRise = 1.7f;
    private const float DbLedgeY = 3.2f, DbLedgeD = 2.2f;
    private const float OpenStairWidth = 3f, OpenStairLanding = 4f;

    internal const string HomeSunkenTag = "homesunken";
    private const float SkDrop = 0.68f, SkLandingZ = -3.5f, SkWalkX = -3.1f, SkRise = 2.4f,
        SkSofaZ = 1.5f, SkSofaLen = 3.105f;

    internal const string BalconyDimSuffix = "_bdim";
    internal const string L0BalconyTag = "l0balcony";
    private const float LbTurnZ = -1.5f, LbFlankBackX = 8f, LbBoxW = -9f, LbBoxE = -4.6f,
        LbBoxS = -3.4f, LbBoxN = 4.8f, LbCutZ = -0.4f, LbCutX = -6.2f, LbStairW = 2.3f,
        LbSwZ = -8.5f, LbSwX = -5.5f;
    internal const float LbDoorS = -1f, LbDoorE = -7f, LbDoorW = -5.5f, LbDoorN = 1f;

    internal const string L0DStairTag = "l0dstair";
    internal const float L0DStairDoorX = 5f;
    private const float L0DStairW = 2.3f, L0DLandW = 3.8f;

    internal const string SoffitBandName = "L0SoffitBand", SoffitSpotName = "L0SoffitSpot",
        DaisSpotName = "L0DaisSpot", BenchSpotName = "L0BenchSpot";
    private const float SpotRoomChance = 0.6f;
    internal static int VolumeSpots;
    internal const string CeilingChairName = "L0CeilingChair", PaperScatterName = "L0PaperScatter",
        WallChairName = "L0WallChair";
    private const float MaxZoneReach = 1.3f;
    private const float L0ChamferChance = 0.5f, L0PillarChance = 0.25f, L0FinChance = 0.6f;
    internal static int L0Fins;

    public const string AngledRampTag = "angledramp";
    private const float RampCorridor = 2.4f, RampTopLanding = 2.4f, RampLowLanding = 3.2f,
        RampDoorX = 2f;

    // Partition: a free-standing low wall placed on one of a tile's authored anchors.
    internal const string PartitionSpotName = "PartitionSpot";

    private const int
        PartitionSpots = 3; // candidate anchors per partition tile

    internal static int PartitionRooms; // counters
    internal static int PartitionWalls;

    public const string PrSpiralTag = "prspiral", PrFloodedTag = "prflooded";
    public const float PrSunk = 1f;
    private const float PrLedge = 4.6f, PrSlab = 0.35f;
    private const float SpiralZ = 2.3f, SpiralCore = 1f, SpiralOuter = 3.1f, SpiralHole = 3.7f,
        SpiralTread = 0.3f, SpiralStep = 22f;
    private const float FloodBalcony = 5.4f, FloodSlab = 0.4f, FloodStairW = 3.6f, FloodTread = 0.36f;

    internal const string RoomPlanName = "RoomPlan";
    private const bool PlansEnabled = false;
    private const int RoomPlanCount = 2;
    private const float PlanMinArea = 190f, PlanMinSide = 13f, PlanMinCell = 4.2f, PlanTh = 0.15f;
    internal static int PlanRooms;

    internal const string RampLightSuffix = "_rampwall";
    private const float RampSlope = 30f;
    public const float NarrowRampHalf = 1.2f;

    /// <summary>
    /// Inset (0.1) is also passed as the fourth argument when the vision glass material is
    /// registered.
    /// </summary>
    public const float DoorW = 3.4f, DoorH = 3.6f, StoreyHeight = 4.62f, Inset = 0.1f;

    public const int FireExitPropId = 1231;

    public const float WorldScale = 1.35f;

    public const float MinInteriorDoorW = 2.4f, MinInteriorDoorH = 3.3f;

    public const string BlockerPrefix = "Blocker_";

    public const string LightAnchorPrefix = "LightAnchor_";
    public const string RedAnchorTag = "Red";
    private const float RedTubeChance = 0.06f;
    public const string WarmAnchorTag = "Warm";
    private const float WarmTubeChance = 0.3f;
    public const string HumName = "Hum", AmbientName = "Ambient", MainEntranceName = "Slot_MainEntrance",
        FireExitPrefix = "Slot_FireExit_", VentPrefix = "Slot_Vent_", SpawnerName = "Spawner";
    public static GameObject Root;
    public static DoorwaySocket Socket;

    private static int roomLayer;

    internal const float SoftEdgeR = 0.04f;

    /// <summary>Ceiling vents: on some office and level-0 ceilings, one diffuser (two in some
    /// rooms of 150 m2 or more) on a free ceiling tile, clear of the light fixtures, of each
    /// other and of blocked panels.</summary>
    private static void CeilingVents(TileBuildContext ctx, List<Vector2> fixtures)
    {
        var b = ctx.Biome;
        float s = b.CeilingTile;
        // Without a ceiling tile size there is no grid to place on, and ceilings under 3 m get no
        // diffuser.
        if (s <= 0f || ctx.H < 3f) return;
        // This is the first roll: the office biome gets 0.45, L0D gets 0.35, L0 gets 0.3, and any
        // other biome maps to 0, which returns before any roll.
        float chance = b.Id == "OFF" ? 0.45f : b.Id == "L0D" ? 0.35f : b.Id == "L0" ? 0.3f : 0f;
        if (chance <= 0f || !ctx.Chance(chance)) return;
        // The 40% roll for a second diffuser only runs when the footprint is at least 150 m2,
        // because && short-circuits; smaller rooms always aim for one.
        int diffusers = ctx.Spec.W * ctx.Spec.D >= 150f && ctx.Chance(0.4f) ? 2 : 1;
        // These count whole ceiling tiles from the centre to 1.2 m short of each wall. For
        // example, HalfW 6 and s 0.6 give floor(4.8 / 0.6) = 8.
        int cx = Mathf.FloorToInt((ctx.HalfW - 1.2f) / s), cz = Mathf.FloorToInt((ctx.HalfD - 1.2f) / s);
        // A side with less than one tile of room past the 1.2 m margin cannot hold a diffuser.
        if (cx < 1 || cz < 1) return;
        var metal = ctx.Mesh(b.Id == "L0D" ? OldDiffuserKey : DiffuserKey);
        var dark = ctx.Mesh("feat_void");
        var picked = new List<Vector2>();
        // At most 24 tries, so a crowded ceiling may end up with fewer diffusers than wanted, or
        // none.
        for (int attempt = 0; picked.Count < diffusers && attempt < 24; attempt++)
        {
            // The cell index, bounded by ctx.RangeInt between -cx and cx, is shifted by half a
            // tile, so the point is a tile centre. Index 2 with s 0.6 gives 1.5.
            float x = (ctx.RangeInt(-cx, cx) + 0.5f) * s, z = (ctx.RangeInt(-cz, cz) + 0.5f) * s;
            var p = new Vector2(x, z);
            // A fixture clashes when it is within 1.5 tiles in x and 2.5 tiles in z, a box longer
            // along z. Diffusers must also be at least 3 m apart, and the panel must not be
            // blocked.
            if (!fixtures.Exists(f =>
                    Mathf.Abs(f.x - x) < s * 1.5f && Mathf.Abs(f.y - z) < s * 2.5f) && !picked.Exists(m =>
                    (m - p).magnitude < 3f) && !PanelBlocked(ctx, x, z))
            {
                // The half size is 2 cm less than half a tile, so the diffuser sits just inside
                // its tile. For s 0.6 that gives 0.28.
                Diffuser(metal, dark, x, z, s / 2f - 0.02f, ctx.H);
                // The tile is recorded in NoPanelZones, so later placements that read it see it as
                // taken.
                ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(x, z, s, s));
                // Only placed diffusers go into picked, so the 3 m spacing test compares against
                // real diffusers only.
                picked.Add(p);
            }
        }
    }

    /// <summary>A ceiling diffuser: a dark inset into the tile, a metal drip rim, three stepped
    /// square rings and a flat dust cap, all just under the ceiling.</summary>
    private static void Diffuser(MeshBuilder metal, MeshBuilder dark, float x, float z, float a,
        float H)
    {
        // The dark inset is 5 cm inside the half size and 3 mm under the ceiling height H.
        dark.FlatRectUnit(x - a + 0.05f, z - a + 0.05f, x + a - 0.05f, z + a - 0.05f, H - 0.003f,
            false);
        // With the same size at both ends, this band is a vertical strip dropping from 2 mm to 1
        // cm below H.
        Band(metal, x, z, a, H - 0.002f, a, H - 0.01f); // rim drip edge
        // A flat ledge runs 6.5 cm inward at 1 cm below H.
        Band(metal, x, z, a, H - 0.01f, a - 0.065f, H - 0.01f);
        // The first ring starts 7.5 cm in from the edge and 1.4 cm below H.
        float o = a - 0.075f, oy = H - 0.014f;
        // Each pass adds a band sloping 5 cm in and 2.2 cm down, then a 6 mm vertical lip. The
        // next ring starts 7.2 cm further in and 1.4 cm lower. After three passes o is a − 0.291
        // and oy is H − 0.056.
        for (int i = 0; i < 3; i++)
        {
            Band(metal, x, z, o, oy, o - 0.05f, oy - 0.022f);
            Band(metal, x, z, o - 0.05f, oy - 0.022f, o - 0.05f, oy - 0.028f);
            o -= 0.072f;
            oy -= 0.014f;
        }

        // The cap is flat, 8 mm under the last ring start, and spans o + 0.02 on each side of the
        // centre.
        metal.FlatRectUnit(x - o - 0.02f, z - o - 0.02f, x + o + 0.02f, z + o + 0.02f, oy - 0.008f,
            false); // dust cap
    }

    /// <summary>Open-bottomed square ring of four quads from an outer square at height
    /// <paramref name="oy"/> to an inner one at <paramref name="iy"/>, normals facing outward and
    /// down.</summary>
    private static void Band(MeshBuilder mb, float x, float z, float o, float oy, float i,
        float iy)
    {
        // The centre sits at height zero; each corner adds its own height, so the rings can step
        // downward.
        var c0 = new Vector3(x, 0f, z);
        // Each pair is an outward direction d and an edge tangent t, turning the same way round
        // the square, so the four quads close into a ring.
        var faces = new (Vector3 d, Vector3 t)[]
        {
            (Vector3.right, Vector3.forward), (Vector3.left, Vector3.back),
            (Vector3.forward, Vector3.left), (Vector3.back, Vector3.right)
        };
        foreach (var (d, t) in faces)
        {
            // p0 and p1 are the outer edge corners at ±o along t, at height oy. p2 and p3 are the
            // matching inner corners at ±i, at height iy.
            var p0 = c0 + d * o - t * o + Vector3.up * oy;
            var p1 = c0 + d * o + t * o + Vector3.up * oy;
            var p2 = c0 + d * i + t * i + Vector3.up * iy;
            var p3 = c0 + d * i - t * i + Vector3.up * iy;
            // The winding gives a first normal. For a flat band this is straight up or down.
            var n = Vector3.Cross(p1 - p0, p3 - p0).normalized;
            // If the normal points against outward-and-down (d + down), it is flipped, so every
            // band faces a viewer below and outside the ring.
            if (Vector3.Dot(n, d + Vector3.down) < 0f)
            {
                n = -n;
            }

            // Each face gets the full 0..1 UV square, so a texture stretches over each quad
            // whatever its size.
            mb.Quad(p0, p1, p2, p3, n, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(0f, 1f));
        }
    }

    /// <summary>
    /// This registers the five materials the fire exit door builds with. Only the EXIT letters get
    /// the true flag and a second colour.
    /// </summary>
    internal static void RegisterFireExitMaterials()
    {
        MaterialLibrary.Register(FireDoorKey, null, 0.35f, 0.05f, false, new Color(0.34f, 0.37f, 0.35f));
        MaterialLibrary.Register(HardwareKey, null, 0.55f, 0.3f, false, new Color(0.58f, 0.59f, 0.6f));
        MaterialLibrary.Register(ExitSignBodyKey, null, 0.45f, 0f, false, new Color(0.86f, 0.85f, 0.8f));
        // The glass tint reads its red (0.2) from HbFrontEndZ, so changing that tuning value
        // also recolours the fire exit.
        MaterialLibrary.Register(VisionGlassKey, null, 0.9f, Inset, false,
            new Color(HbFrontEndZ, 0.24f, 0.25f));
        MaterialLibrary.Register(ExitSignKey, null, 0.5f, 0f, true, new Color(1f, 0.12f, 0.08f),
            0.35f, new Color(1f, 0.1f, 0.06f));
    }

    /// <summary>The fire exit door, built from solid boxes and tubes under the slot: frame with an
    /// inner bead, threshold, door leaf with a kickplate and a barred vision panel, handle, closer
    /// arm and a sign box with flat EXIT letters above the frame. One mesh per material
    /// key.</summary>
    private static void FireExitDoor(GameObject slot)
    {
        // Each material key gets one MeshBuilder. At the end, every key in this map becomes one
        // child mesh.
        var parts = new Dictionary<string, MeshBuilder>();
        // M creates a builder on first use of a key, so a key that is never drawn adds no child.
        MeshBuilder M(string key) => parts.TryGetValue(key, out var mb) ? mb : parts[key] = new MeshBuilder();
        void B(string key, Vector3 ci, Vector3 size) => M(key).SolidBox(ci, size);
        // The letter centres are 0.14 apart and symmetric about the sign centre: −0.21, −0.07,
        // 0.07, 0.21.
        float Lx(int i) => -0.21f + i * 0.14f;

        // The sign face box ends at z 0.12, so letters drawn at fz 0.1225 sit 2.5 mm in front of
        // it.
        float sy = 3.72f, fz = 0.1225f;

        // Poly draws a quad in the plane z = fz, facing +Z. Its coordinates are offsets from the
        // sign centre height sy.
        void Poly(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3) => M(ExitSignKey).Quad(
            new Vector3(x0, sy + y0, fz), new Vector3(x1, sy + y1, fz), new Vector3(x2, sy + y2, fz), new Vector3(x3, sy + y3, fz),
            Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);

        // Rect is an axis-aligned Poly given by centre, width and height.
        void Rect(float cx, float cy, float rw, float rh) =>
            Poly(cx - rw / 2, cy - rh / 2, cx - rw / 2, cy + rh / 2, cx + rw / 2, cy + rh / 2, cx + rw / 2, cy - rh / 2);

        const string metal = "furn_metal", hw = HardwareKey;
        // The opening spans x ±0.85, 1.7 m wide. The leaf width F of 1.69 leaves 5 mm free on each
        // side.
        const float F = 1.69f, hx0 = -0.85f;

        // Frame: 10 cm outer jambs and head, a 2.4 cm inner bead.
        B(metal, new Vector3(hx0 - 0.05f, 1.7f, 0.035f), new Vector3(0.1f, 3.4f, ShaftLip));
        // The right jamb mirrors the left at x 0.9.
        B(metal, new Vector3(0.05f - hx0, 1.7f, 0.035f), new Vector3(0.1f, 3.4f, ShaftLip));
        // The 1.9 m head reaches to ±0.95, covering the tops of both 10 cm jambs.
        B(metal, new Vector3(0f, 3.35f, 0.035f), new Vector3(1.9f, 0.1f, ShaftLip));
        // The inner beads sit on the opening edges, at x ±0.838 and on the head at 3.288.
        B(metal, new Vector3(hx0 + 0.012f, 1.65f, 0.012f),
            new Vector3(0.024f, 3.3f, 0.024f));
        B(metal, new Vector3(-hx0 - 0.012f, 1.65f, 0.012f),
            new Vector3(0.024f, 3.3f, 0.024f));
        B(metal, new Vector3(0f, 3.288f, 0.012f),
            new Vector3(1.7f, 0.024f, 0.024f));
        // threshold and the door leaf
        B(metal, new Vector3(0f, 0.008f, 0.12f), new Vector3(1.8f, 0.016f, 0.24f));
        // The leaf is 5 cm thick at z 0..0.05. Most fittings below sit on its front face.
        B(FireDoorKey, new Vector3(0f, 1.65f, 0.025f), new Vector3(F, 3.288f, 0.05f));

        // kickplate
        B(metal, new Vector3(0f, 0.18f, 0.053f), new Vector3(1.58f, 0.3f, 0.006f));

        // Three short vertical tubes along the left edge of the leaf.
        foreach (var yy in new[] { 0.35f, 1.65f, 2.95f })
        {
            // Each tube is 18 cm long and 1.6 cm in radius, centred on one of the three heights, 1
            // cm inside the left opening edge.
            M(metal).Tube(new Vector3(hx0 + 0.01f, yy - 0.09f, 0.060000002f),
                new Vector3(hx0 + 0.01f, yy + 0.09f, 0.060000002f), 0.016f, 8);
        }

        // Vision panel: glass at x +/-0.18, y 1.98..2.64, with a grid of thin bars and a frame.
        const float
            vx0 = -0.18f, vx1 = 0.18f, vy0 = 1.98f, vy1 = 2.64f;
        // The glass sits 2 mm in front of the leaf face. The bars come next, at 0.054, and the
        // frame at 0.058.
        M(VisionGlassKey).Quad(new Vector3(vx0, vy0, 0.052f), new Vector3(vx0, vy1, 0.052f),
            new Vector3(vx1, vy1, 0.052f), new Vector3(vx1, vy0, 0.052f), Vector3.forward, Vector2.zero,
            Vector2.up, Vector2.one, Vector2.right);
        // The three interior bars each way sit at the quarter points. In x that is −0.09, 0 and
        // 0.09; in y it is 2.145, 2.31 and 2.475.
        for (int i = 1; i < 4; i++)
        {
            float fx = Mathf.Lerp(vx0, vx1, i / 4f), fy = Mathf.Lerp(vy0, vy1, i / 4f);
            B(metal, new Vector3(fx, (vy0 + vy1) / 2f, 0.054f), new Vector3(0.004f, vy1 - vy0, 0.002f));
            B(metal, new Vector3(0f, fy, 0.054f), new Vector3(vx1 - vx0, 0.004f, 0.002f));
        }

        // The top and bottom frame bars are 5 cm longer than the glass, so they cover the corners
        // where the side bars meet them.
        foreach (float yy in new[] { vy0, vy1 })
        {
            B(metal, new Vector3(0f, yy, 0.058000002f), new Vector3(vx1 - vx0 + 0.05f, 0.025f, 0.016f));
        }

        foreach (float xx in new[] { vx0, vx1 })
        {
            B(metal, new Vector3(xx, (vy0 + vy1) / 2f, 0.058000002f), new Vector3(0.025f, vy1 - vy0, 0.016f));
        }

        // Handle: two mounts with a bar between them, and a closer arm under the head.
        const float cx = -0.71000004f, ey = 0.75f;
        // The mount sits at x −0.64. Its depth also comes from ShaftLip.
        B(hw, new Vector3(cx + ShaftLip, 1.3f, 0.085f), new Vector3(0.14f, 0.18f, ShaftLip));
        M(hw).Tube(new Vector3(cx + ShaftLip, 1.2099999f, 0.120000005f), new Vector3(cx + ShaftLip, 1.39f, 0.120000005f),
            0.035f, 16);
        B(hw, new Vector3(ey - 0.05f, 1.3f, 0.085f), new Vector3(0.1f, 0.15f, ShaftLip));
        M(hw).Tube(new Vector3(ey - 0.05f, 1.2249999f, 0.120000005f), new Vector3(ey - 0.05f, 1.375f, 0.120000005f),
            0.035f, 16);
        // The push bar runs from x −0.57 to 0.65 at 1.3 m, between the two mount tubes.
        M(hw).Tube(new Vector3(cx + 0.14f, 1.3f, 0.120000005f), new Vector3(ey - 0.1f, 1.3f, 0.120000005f), 0.03f, 16);
        // The closer body runs along the leaf just under the head.
        M(hw).Tube(new Vector3(hx0 + 0.17f, 3.1399999f, 0.095f), new Vector3(hx0 + 0.55f, 3.1399999f, 0.095f), 0.045f, 16);
        // The closer arm has two segments that rise and bend back toward the frame head at 3.27 m.
        M(hw).Tube(new Vector3(hx0 + 0.45f, 3.17f, 0.13f), new Vector3(hx0 + 0.75f, 3.22f, 0.13f), 0.014f, 10);
        M(hw).Tube(new Vector3(hx0 + 0.75f, 3.22f, 0.13f), new Vector3(hx0 + 0.91f, 3.27f, 0.11f), 0.014f, 10);

        // A plate on the upper leaf with a thin red strip across it.
        B("home_trim", new Vector3(0.1f, 1.85f, 0.053f), new Vector3(0.36f, 0.14f, 0.006f));
        // The plate front is at 0.056, so the 1 mm strip centred at 0.0565 sits flush on it.
        B("furn_cloth_red", new Vector3(0.1f, 1.85f, 0.0565f), new Vector3(0.3f, 0.025f, 0.001f));

        // Sign box centered 3.72 m up: body, face and a mount on top.
        B(SignBodyKey, new Vector3(0f, sy, 0.05f), new Vector3(0.72f, 0.28f, 0.1f));
        // The face is 3 cm narrower than the body. Its front, at 0.12, is the plane just behind
        // the letters.
        B(SignBodyKey, new Vector3(0f, sy, 0.11f), new Vector3(0.69f, 0.25f, 0.02f)); // face
        B(SignBodyKey, new Vector3(0f, sy + 0.17f, 0.03f), new Vector3(0.1f, 0.06f, 0.06f)); // mount

        // EXIT: four flat letters on the face, pitch 0.14.
        Rect(Lx(0) - 0.045f + 0.011f, 0f, 0.022f, 0.14f);
        // These three bars are the arms of the E, each 0.022 thick. The middle one is shorter and
        // shifted left.
        Rect(Lx(0) + 0.011f, 0.059f, 0.068f, 0.022f);
        Rect(Lx(0) + 0.011f - 0.008f, 0f, 0.052f, 0.022f);
        Rect(Lx(0) + 0.011f, -0.059f, 0.068f, 0.022f);
        // The X is two crossed parallelograms reaching ±ym, so it is 0.14 tall like the other
        // letters.
        float lx = Lx(1) - 0.045f, rx = Lx(1) + 0.045f, ym = ShaftLip;
        Poly(rx - 0.022f, -ym, lx, ym, lx + 0.022f, ym, rx, -ym);
        Poly(lx, -ym, rx - 0.022f, ym, rx, ym, lx + 0.022f, -ym);
        Rect(Lx(2), 0f, 0.022f, 0.14f);
        // The T bar spans 0.048 to 0.07, and the stem below it runs from −0.07 up to 0.048.
        Rect(Lx(3), 0.059f, 0.09f, 0.022f);
        Rect(Lx(3), -0.011f, 0.022f, 0.118f);

        // The door and each mesh child take the slot's layer, so they share its layer-based
        // rendering and physics setup.
        var go = new GameObject("FireExitDoor") { layer = slot.layer };
        // Passing false keeps the local transform, so the meshes, built in slot-local metres, stay
        // in place under the slot.
        go.transform.SetParent(slot.transform, false);
        foreach (var kv in parts)
        {
            var child = new GameObject("Mesh_" + kv.Key) { layer = slot.layer };
            child.transform.SetParent(go.transform, false);
            // Each mesh is named by its material key, such as BR_FireExitDoor_furn_metal.
            child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh("BR_FireExitDoor_" + kv.Key));
            // The renderer is added without a material here.
            child.AddComponent<MeshRenderer>();
        }
    }

    /// <summary>Home rooms without a drop and without any of the special-room tags may roll an
    /// odd kind.</summary>
    private static bool HomeOddEligible(TileBuildContext ctx)
    {
        var spec = ctx.Spec;
        // Only HOME biome rooms qualify, and any room with a drop is left out.
        if (ctx.Biome.Id != "HOME" || spec.Drop > 0f)
        {
            return false;
        }

        // Any one of these tags removes the room from the odd roll. The list includes
        // HomeSunkenTag and HomeChasmTag.
        foreach (string t in new[]
                 {
                     "authored", "stairs", "balcony", "tall", "speakerroom", "async", "homeentrance",
                     "christmas", HomeSunkenTag, HomeChasmTag, "pitroom", "fireroom", "sunkenlounge",
                     "platformroom"
                 })
        {
            if (spec.Tags.Contains(t))
            {
                return false;
            }
        }

        return true;
    }

    private static void HomeOddSpec(TileBuildContext ctx)
    {
        // An ineligible room returns before ctx.HomeOdd is set, so it keeps whatever value it had.
        if (!HomeOddEligible(ctx))
        {
            return;
        }

        ctx.OwnStream(56606, () =>
        {
            var spec = ctx.Spec;
            float area = spec.W * spec.D;
            bool hall = spec.Tags.Contains("hall");
            // A room is small under 60 m2 of footprint, or when it has the small tag.
            bool small = area < 60f || spec.Tags.Contains("small");
            // Roomy: at least 150 m2 and at least 10 m on the shorter side.
            bool roomy = area >= 150f && Mathf.Min(spec.W, spec.D) >= 10f;
            // A pre-tagged room gets no None entry, so it always rolls an odd kind.
            bool pre = spec.Tags.Contains(HomeOddTag);

            var menu = new List<(OddKind kind, float weight)>();
            if (!pre)
            {
                // None is weighted more in halls (3) and small rooms (2.5) than elsewhere (1.6).
                menu.Add((OddKind.None, hall ? 3f : small ? 2.5f : 1.6f));
            }

            menu.Add((OddKind.Skew, hall ? 1.2f : 1f));
            menu.Add((OddKind.Ceiling, hall ? 0.8f : 1f));
            // No corner chamfer in halls.
            if (!hall)
            {
                menu.Add((OddKind.Corner, 0.7f));
            }

            if (!hall && !small)
            {
                menu.Add((OddKind.Bench, 0.7f));
            }

            // Level and Split share one gate: no halls, no small rooms, and no platforms or holes.
            if (!hall && !small && spec.Platforms.Count == 0 && spec.Holes.Count == 0)
            {
                menu.Add((OddKind.Level, 0.9f));
            }

            if (!hall && !small && spec.Platforms.Count == 0 && spec.Holes.Count == 0)
            {
                menu.Add((OddKind.Split, 0.9f));
            }

            if (roomy && spec.InteriorWalls.Count == 0)
            {
                // Arches need a roomy room with no interior walls. They weigh less when the room
                // is pre-tagged.
                menu.Add((OddKind.Arches, pre ? 0.3f : 0.8f));
            }

            // Skew and Ceiling are always on the menu, and together they weigh 2.0 in any room, so
            // total is never below 2.
            float total = 0f;
            foreach (var m in menu)
            {
                total += m.weight;
            }

            // This is a weighted pick. For example, a roomy, open, untagged non-hall room weighs
            // None 1.6, Skew 1, Ceiling 1, Corner 0.7, Bench 0.7, Level 0.9, Split 0.9 and Arches
            // 0.8, for a total of 7.6. With r = 2.0, None leaves 0.4, and Skew takes it to −0.6,
            // so Skew is picked.
            float r = ctx.Range(0f, total);
            var kind = OddKind.None;
            foreach (var m in menu)
            {
                if ((r -= m.weight) <= 0f)
                {
                    kind = m.kind;
                    break;
                }
            }

            // Each builder reports whether it changed the room. Corner tries a random corner
            // first, then the fixed (1, −1) corner. Ceiling succeeds here without building
            // anything.
            bool ok = kind switch
            {
                OddKind.Skew => OddSkew(ctx),
                OddKind.Corner => AddChamfer(ctx, ctx.Chance(0.5f) ? 1f : -1f, ctx.Chance(0.5f) ? 1f : -1f)
                                  // fall back to one fixed corner
                                  || AddChamfer(ctx, 1f, -1f),
                OddKind.Bench => OddBench(ctx),
                OddKind.Level => OddLevel(ctx),
                OddKind.Split => OddSplit(ctx),
                OddKind.Arches => OddArches(ctx),
                OddKind.HalfWall or OddKind.Ceiling => true,
                _ => false
            };
            // A failed build is recorded as None, so later steps that read HomeOdd never see a
            // kind that was not applied.
            ctx.HomeOdd = new OddState { Kind = ok ? kind : OddKind.None };
            if (ok && kind != OddKind.None)
            {
                // Only real odd kinds are logged, and at warning level.
                Plugin.Log.LogWarning($"[HomeOdd] {ctx.Root.name}: {kind}.");
            }
        });
    }
}
