/*
 * Holds shared constants for many tile features: material keys, tag and object names, dimensions
 * and roll chances. It also has builders for a few features. AsyncOutpost builds an enclosed
 * control room: shell, ceiling panels, consoles, racks, a desk and an apparatus machine, all
 * through TileBuildContext mesh builders and FurnitureFactory.PlaceFixed. It then uses the
 * machine's placement matrix to place the apparatus spawn slot and route three cables to the back
 * racks, calls SteelDoorway for two double doors, and marks the room's footprint blocked in the
 * tile grid. BreakerSlot searches a WallPlan for a free two-metre wall span and claims it for a
 * DunGen global prop. ChasmSpeaker retunes audio filters on a wall speaker, and NeedlePixel
 * computes one pixel of a needle texture.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// Name of the node that AsyncOutpost places at the machine's "apparatus" marker; a
        /// SpawnSyncedObject spawner hangs under it.
        /// </summary>
        public const string ApparatusSlotName = "Slot_Apparatus";
        /// <summary>
        /// Outer half extents of the outpost. AsyncOutpost's inner half extents are these minus
        /// half of OutpostWall: 9 - 0.175 = 8.825 and 7 - 0.175 = 6.825.
        /// </summary>
        public const float OutpostHalfX = 9f;
        public const float OutpostHalfZ = 7f;
        public const float OutpostWall = 0.35f;
        /// <summary>
        /// Thickness of the outpost floor slab and of the steel door sill, so both tops sit at
        /// 0.12.
        /// </summary>
        public const float OutpostFloor = 0.12f;
        public const float OutpostSill = 1.7f;
        public const float OutpostHead = 3.5f;

        /// <summary>
        /// Prop group id written to the breaker slot's DunGen GlobalProp; every slot that should
        /// count as one breaker choice must share it.
        /// </summary>
        public const int BreakerPropId = 1640;
        public const string BreakerSlotName = "BreakerBox";

        public const string ChristmasTag = "christmas";

        internal const string Needles = "xmas_needles";
        internal const string NeedlesLight = "xmas_needles_light";
        internal const string Skirt = "xmas_skirt";

        internal const string LedRed = "xmas_led_red";
        internal const string LedGreen = "xmas_led_green";
        internal const string LedWarm = "xmas_led_warm";
        internal const string Star = "xmas_star";

        internal const string BaubleRed = "xmas_bauble_red";
        internal const string BaubleGold = "xmas_bauble_gold";
        internal const string BaubleSilver = "xmas_bauble_silver";

        internal const string WrapRed = "xmas_wrap_red";
        internal const string WrapGreen = "xmas_wrap_green";
        internal const string WrapBlue = "xmas_wrap_blue";
        internal const string Ribbon = "xmas_ribbon";
        /// <summary>
        /// Static, so one texture reference is shared by every tile built in the process.
        /// </summary>
        private static Texture2D needleTex;

        internal const float ChristmasChamfer = 9f;
        internal const float PitX = 0f;
        internal const float PitZ = 0.5f;
        internal const float PitW = 7f;
        internal const float PitD = 5f;
        internal const float PitDepth = 0.5f;

        public const string DeliveryShipTag = "deliveryship";
        public const string DeliveryShipMarker = "BR_DeliveryShip";

        public const float ShipFootW = 7.5f;
        public const float ShipFootL = 8.5f;

        internal const string L0RailKey = "l0_rail";
        // Wooden rails are the tinted maple in both Level 0 biomes and plain furniture wood elsewhere.
        internal static string RailKey(string biomeId) => biomeId == "L0" || biomeId == "L0D" ? L0RailKey : WoodKey;
        /// <summary>
        /// Overload that reads the biome id from the context and defers to the string version
        /// above.
        /// </summary>
        internal static string RailKey(TileBuildContext ctx) => RailKey(ctx.Biome.Id);
        private const float DoubleRailChance = 0.05f;
        private const float RareBaseboardChance = 0.025f;
        private const string PlateKey = "home_trim";
        internal const string L0PlateKey = "l0_plate";
        internal const string DarkPlateKey = "dark_plate";
        private const float SwitchScale = 1.3f;
        public const string FallenTilesName = "RareFallenTiles";
        private const string TBarKey = "ceiling_tbar_shade";

        internal const string VoidKey = "feat_void";
        internal const string DoorKey = "feat_door";
        internal const string MetalKey = "furn_metal";
        internal const string L0TrimmedTag = "l0trimmed";
        internal const string FakeGlassKey = "office_fake_glass";
        internal const string WoodKey = "furn_wood";
        internal const string PaperKey = "furn_paper";
        internal const string SignKey = "feat_sign";
        internal const string PosterKey = "feat_poster";
        internal const string WaterKey = "feat_water";
        internal const string StainKey = "feat_stain";

        internal const float DoorW = 1.5f;
        internal const float DoorH = 3.2f;
        internal const float SlabD = 0.05f;
        internal const float RiseH = 0.24f;
        /// <summary>
        /// Besides a stair tread depth, it serves as BreakerSlot's span clearance argument and as a
        /// 0.4 brightness slope in NeedlePixel.
        /// </summary>
        internal const float Tread = 0.4f;
        internal const float CurbH = 0.15f;
        internal const float CurbT = 0.14f;
        internal const float RailH = 0.95f;
        internal const float MinWallMargin = 0.12f;

        /// <summary>
        /// Small gap that SteelDoorway uses to offset the hinge pivot from the jamb and to shrink
        /// each leaf.
        /// </summary>
        private const float VoidLift = 0.003f;
        /// <summary>
        /// Offset that lifts the cable clip in AsyncOutpost just off the rack face.
        /// </summary>
        private const float DecalLift = 0.005f;

        /// <summary>
        /// Small offset used by AsyncOutpost to pull the desk and the cable runs slightly off the
        /// back wall.
        /// </summary>
        internal const float PanelLift = 0.02f;
        internal const string FireplaceName = "Fireplace";
        internal const string FireLightName = "FireLight";
        internal const string FireAudioName = "FireplaceAudio";

        internal const float FireRoomSplitX = 5f;
        internal const float FireRoomOpeningW = 10f;
        internal const float FireRoomOpeningTop = 3.8f;
        internal const float FireRoomOpeningCentreZ = -0.5f;
        internal const float FireRoomPlatformH = 0.52f;

        private const float BrickUv = 1.2f;
        internal const string GrimePrefix = "GrimeDecal_";
        internal const string CarpetStainName = "CarpetStain";

        private const string BarTopKey = "home_bartop";
        private const string MirrorKey = "home_mirror";
        private const string AmberKey = "home_bottle_amber";
        private const string HomeDoorKey = "home_door";
        private const string HomeLouverKey = "home_door_louver";
        private const string BrassKey = "home_brass";
        private const string HomeWindowKey = "home_window";
        private const float ClosetW = 1.4f;
        private const float ClosetH = 3.1f;
        internal const string SmokeLedName = "SmokeDetectorLed";

        internal const float FakeDoorW = 1.4f;
        internal const float FakeDoorH = 3.1f;

        internal const string HomeSetTag = "homeset";
        internal const string SconceSuffix = "_sconce";
        private const string SconceGlassKey = "home_sconce";
        private const string GapKey = "furn_metal_black";
        /// <summary>
        /// NeedlePixel uses this value (0.6) as a brightness factor, both for the base of the v
        /// gradient and for darkening the bottom strip.
        /// </summary>
        internal const float GreatRoomFurred = 0.60f;

        public const string HomeEntranceTag = "homeentrance";
        public const string VanillaPaintingMarker = "VanillaPainting";
        public const string EntranceFeatureName = "RareEntranceFeature";

        private const float HouseHW = 6f;
        private const float HouseDepth = 3f;
        private const float Eave = 4.4f;
        private const float Ridge = 6.4f;
        private const float HallHW = 1.9f;
        private const float HallH = 4f;
        private const float FrontDoorHW = 1.7f;
        private const float FrontDoorTop = 3.6f;
        private const float DeckH = 0.12f;
        private const float DeckD = 2.4f;

        public const string StreetLightSuffix = "_street_cone";
        private static Texture2D poleWood;
        private static Texture2D transformerTex;
        internal const string HallNicheName = "HomeHallNiche";
        internal const string NicheLightSuffix = "_niche";
        internal const string HomeNewTag = "homenew";
        internal const float NookWallZ = 2.8f;
        internal const float NookHalfW = 3f;
        internal const float NookOpenW = 5.2f;
        internal const float NookSill = 0.8f;
        internal const float NookTop = 3.1f;
        private const float ThermoW = 0.17f;
        private const float ThermoH = 0.22f;
        private const float ThermoD = 0.035f;
        private const float ThermoY = 1.95f;
        public const string EmptyFramesName = "EmptyFrames";
        internal const string HouseTubeSuffix = "_housetube";
        private const string VarFrameKey = "home_trim";
        private const string VarRugKey = "home_rug";
        private const string VarGateKey = "door_greengrey";
        private const string VarStudKey = "off_studwood";
        private const string VarStudBackKey = "off_studback";
        private const string VarBoardKey = "off_drywall_board";
        private const string CurtainKey = "furn_fabric_warm";
        public const string CubeRoomTag = "l0cube";

        public const string RampPitsTag = "l0ramppits";
        public const string EndWindowsTag = "l0endwindows";
        public const string TallPaperTag = "l0tallpaper";
        private const float L0SoffitDrop = 0.85f;
        private const float BeamDrop = 0.5f;

        private const float SoffitDrop = 0.55f;
        public const string SoffitTag = "soffit";

        public const string CheckInTag = "checkin";
        private const float CheckInK = 1.18f;
        private const float CheckInA = 7.7879996f;
        private const float CheckInB = 8.259999f;

        private const float NicheChance = 0.2f;

        internal const string PrivateOfficesTag = "privoffices";
        internal const float PrivateFrontZ = 1f;
        internal const float PrivateSideX = 3.7f;

        internal const string DoorSteel = "off_door_steel";
        internal const string DoorSteelDark = "off_door_steel_dark";
        internal const string DoorOak = "off_door_oak";
        internal const string DoorWhite = "off_door_white";
        internal const string Alu = "off_alu";

        public const string PhotoOfficeTag = "photooffice";
        public const string PhotoVacantTag = "ph_vacant";
        public const string PhotoHallTag = "ph_hall";
        public const string PhotoLobbyTag = "ph_lobby";
        public const string PhotoVacatedTag = "ph_vacated";
        public const string PhotoStrippedTag = "ph_stripped";
        private const float PhK = 1.2f;
        public const string RedWindowsTag = "redwindows";
        public const string RedLightSuffix = "_redwin";

        public const string StageHallTag = "stagehall";
        public const string OffColonnadeTag = "offcolonnade";
        public const string AngledLobbyTag = "angledlobby";
        public const string AtticTag = "attic";
        public const string CounterNookTag = "counternook";
        internal const string OffDetailName = "OffDetail";

        public const string BorderSoffitName = "OfficeBorderSoffit";
        public const string GlassScreenName = "OfficeGlassScreen";
        public const string TallOfficesTag = "talloffices";
        private const float TbDepth = 2.2f;
        private const float TbSlab = 0.3f;
        private const float TbBackWallZ = 4f;
        private const string AlwaysFallenTilesName = "FallenTiles";
        public const string UnfinishedTag = "unfinished";
        internal const string WallVeneer = "off_wall_veneer";
        internal const string DoorPaintPrefix = "DoorPaint_";
        public const string WindowFloorTag = "windowfloor";
        public const float WindowBand = 3.2f;
        public const float WindowSoffit = 0.55f;

        private const float SunPaintingChance = 0.04f;
        private const float PlatH = 0.44f;
        private const float PlatX = 4.5f;
        private const float PlatZ0 = 1.5f;
        private const float GuardH = 0.95f;
        private const float PlatWallT = 0.2f;

        public const string PoolEntranceTag = "poolentrance";
        internal const string PrPoolWaterName = "PrPoolWater";
        internal const string PrPoolWaterOwnName = "PrPoolWaterOwn";
        internal const float PoolSurface = -0.18f;
        private const int AlcoveArrangements = 3;
        internal const string TableGroupName = "PrTableGroup";
        internal const string DivingTag = "diving";
        private const float DivingRim = 0.8f;
        private const float DivingRimH = 0.45f;
        internal const string StatueName = "PoolStatue";
        public const string PoolPalmsName = "RarePoolPalms";
        internal const float GutterDepth = 0.33f;

        internal const string GutterWaterKey = "pr_gutter_water";
        internal const float SkylightWell = 0.7f;
        public const string RoundedTag = "rounded";
        /// <summary>
        /// Static mutable flag, so its value is shared by all callers in the process until it is
        /// reassigned.
        /// </summary>
        internal static bool PoolTiled;

        private const string FrameWhiteKey = "pr_frame_white";
        internal const float WindowSpan = 6.2f;
        internal const string PowerlineTag = "powerline";
        private const float ArcX = 2f;

        private const float ArcZ0 = -14f;
        private const float ArcBay = 4f;
        private const float ColumnW = 0.55f;
        private const float HalfWallH = 1.45f;
        private const float HalfWallT = 0.22f;
        private const float BeamY0 = 2.6f;
        private const float BeamY1 = 3.55f;
        private const float BeamT = 0.42f;
        private const float NotchR = 0.75f;
        private const float NotchLift = 0.12f;
        private const int ShiftVariantCount = 3;
        public const string FanRotorName = "FanRotor";

        private const string FanMetal = "speaker_fan_metal";
        private const string ctx_white = "home_trim";

        public const string SpeakerName = "MusicSpeaker";
        public const string SpeakerGroupName = "SpeakerUnit";
        public const string DormantSpeakerName = "SpeakerUnitDormant";

        internal const string DefaultTrack = "Still Life";
        internal const string HomeTrack = "OldHome";

        private const float SpeakerMinArea = 120f;
        internal const float SunkenDepth = 0.75f;
        private const float SunkenBarW = 9f;
        private const float SunkenBarD = 3f;
        private const float SunkenArmW = 4f;
        private const float SunkenArmEnd = 3.5f;

        public const string SyncEntranceTag = "syncentrance";
        private const float SyncWall = 8.9f;
        private const float SyncArm = 5f;
        private const float SyncColumn = 0.36f;
        private const float SyncTableLen = 2.4f;
        private const float SyncTableDepth = 0.8f;

        internal const string SyncLightMark = "BR_SyncEntranceLights";

        private const float PanelScale = 1.45f;

        public const string VaultTag = "l0vault";
        private const float WallBand = 0.25f;

        /// <summary>
        /// These counters are static, so their values accumulate across every tile built in the
        /// process rather than per tile.
        /// </summary>
        internal static int ChestRooms;
        internal static int ChestRolls;
        internal static int ChestNoFace;
        internal static int ChestNoSpan;
        internal static int ChestNoClaim;
        internal static int ChestsBuilt;

        private const float LockerW = 0.52f;
        private const float LockerH = 1.85f;
        private const float LockerD = 0.48f;

        private const string LockerBody = "pr_locker";

        /// <summary>
        /// A steel double door in a frame of the given width, centred on
        /// <paramref name="centre"/>. Each leaf swings on its own hinge.
        /// </summary>
        private static void SteelDoorway(TileBuildContext ctx, Vector3 centre, float width)
        {
            // Frame depth along z for the jambs, head and sill. Each jamb is 0.06 wide and centred
            // 0.03 in from the opening edge, so its inner face sits at ±(reach - 0.06). For width
            // 2.6 the inner faces are at ±1.24.
            float d = 0.37f;
            float reach = width / 2f;
            MeshBuilder frame = ctx.Mesh("async_cabinet");
            frame.SolidBox(centre + new Vector3(-reach + 0.03f, 1.65f, 0f),
                new Vector3(0.06f, 3.3f, d), 0f, 1f, true, false);
            frame.SolidBox(centre + new Vector3(reach - 0.03f, 1.65f, 0f),
                new Vector3(0.06f, 3.3f, d), 0f, 1f, true, false);
            frame.SolidBox(centre + new Vector3(0f, 3.27f, 0f),
                new Vector3(width, 0.06f, d), 0f, 1f, true, false);
            // The sill is centred at y 0.06 with OutpostFloor height, so its top lands at 0.12,
            // flush with the outpost floor. The collider makes it walkable.
            ctx.Mesh(MetalKey).SolidBox(centre + new Vector3(0f, 0.06f, 0f),
                new Vector3(width, OutpostFloor, d), 0f, 1f, true, false);
            ctx.Collider(centre + new Vector3(0f, 0.06f, 0f),
                new Vector3(width, OutpostFloor, d));

            // Each leaf fills half the clear opening, from jamb face to centre, minus the hinge
            // offset and a 1.5 mm gap at the meeting edge. For width 2.6: 1.3 - 0.06 - 0.003 -
            // 0.0015 = 1.2355.
            float leafW = reach - 0.06f - VoidLift - 0.0015f;
            float leafH = 3.112f;
            // Two passes build the left leaf (sgn 1, "SteelDoor") and the right leaf (sgn -1,
            // "SteelDoorR").
            foreach (float sgn in new[] { 1f, -1f })
            {
                Vector3 jamb = Vector3.right * sgn;
                GameObject slab = new GameObject(
                    sgn > 0f ? "SteelDoor" : "SteelDoorR") { layer = 0 };
                slab.transform.SetParent(ctx.Root.transform, false);
                // The pivot sits on the opposite jamb's inner face: sgn 1 puts it at x = -(reach -
                // 0.06).
                slab.transform.localPosition = centre + new Vector3(-sgn * (reach - 0.06f), 0f, 0f);
                // The rotation makes local +x point toward the centre. Cross(right, up) is
                // forward, so sgn 1 keeps the identity facing. Cross(left, up) is back, which
                // turns the right leaf 180 degrees so it also grows inward from its jamb.
                slab.transform.localRotation = Quaternion.LookRotation(
                    Vector3.Cross(jamb, Vector3.up), Vector3.up);
                GameObject hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(slab.transform, false);
                GameObject mesh = new GameObject("Slab") { layer = 0 };
                mesh.transform.SetParent(hinge.transform, false);
                // The hinge is pushed 0.03 along local z and the mesh pulled back by the same
                // amount, so the leaf stays in the frame plane while the pivot axis lies on one
                // face. The sign flips with sgn because the right leaf is rotated 180 degrees; as
                // a result, both pivots land on the world +z face.
                float toHinge = sgn > 0f ? 0.03f : -0.03f;
                hinge.transform.localPosition = new Vector3(VoidLift, 0f, toHinge);
                mesh.transform.localPosition = new Vector3(0f, 0f, -toHinge);
                MeshBuilder body = new MeshBuilder();
                // Local helper that adds one 0.06-thick box spanning x0..x1 and y0..y1 in leaf
                // space to the body mesh.
                void Part(float x0, float x1, float y0, float y1)
                    => body.SolidBox(new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f),
                        new Vector3(x1 - x0, y1 - y0, 0.06f), 0f, 1f, true, true);
                // The leaf starts at y 0.124, just above the 0.12 sill top. leafCentre is also
                // where the colliders are centred.
                Vector3 leafCentre = new Vector3(leafW / 2f, 0.124f + leafH / 2f, 0f);
                // The body is four boxes around a window: full-height stiles on 0–35% and 65–100%
                // of the width, plus rails below and above the glass. With leafH 3.112, the glass
                // runs from about y 1.836 to 2.676.
                float lo = leafW * 0.35f;
                float hi = leafW * 0.65f;
                float glassBottom = 0.124f + leafH * 0.55f;
                float glassTop = 0.124f + leafH * 0.82f;
                Part(0f, lo, 0.124f, 0.124f + leafH);
                Part(hi, leafW, 0.124f, 0.124f + leafH);
                Part(lo, hi, 0.124f, glassBottom);
                Part(lo, hi, glassTop, 0.124f + leafH);
                MeshBuilder glass = new MeshBuilder();
                // The glass is two opposite-facing quads 4 mm either side of the leaf centre, so
                // it shows from both sides inside the 0.06 slab opening.
                glass.Quad(new Vector3(lo, glassBottom, 0.004f),
                    new Vector3(lo, glassTop, 0.004f),
                    new Vector3(hi, glassTop, 0.004f),
                    new Vector3(hi, glassBottom, 0.004f),
                    Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                glass.Quad(new Vector3(hi, glassBottom, -0.004f),
                    new Vector3(hi, glassTop, -0.004f),
                    new Vector3(lo, glassTop, -0.004f),
                    new Vector3(lo, glassBottom, -0.004f),
                    Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);

                // Window frame, kick plate and lever on both faces of the leaf.
                MeshBuilder trim = new MeshBuilder();
                // side ±1 mirrors the trim onto both faces. The bars sit at 0.036, which is half
                // the leaf thickness plus half their own 0.012 depth, so they rest on the surface.
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 outward = new Vector3(0f, 0f, side);
                    foreach (float rowY in new[] { glassBottom, glassTop })
                        trim.SolidBox(new Vector3((lo + hi) / 2f, rowY, side * 0.036f),
                            new Vector3(hi - lo + 0.04f, 0.02f, 0.012f), 0f, 1f, true, false);
                    foreach (float colX in new[] { lo, hi })
                        trim.SolidBox(new Vector3(colX, (glassBottom + glassTop) / 2f, side * 0.036f),
                            new Vector3(0.02f, glassTop - glassBottom, 0.012f), 0f, 1f, true, false);
                    // The kick plate is 0.3 tall centred at 0.274, so it covers y 0.124–0.424, the
                    // bottom 0.3 of the leaf.
                    trim.SolidBox(new Vector3(leafW / 2f, 0.274f, side * 0.034f),
                        new Vector3(leafW - 0.06f, 0.3f, 0.006f), 0f, 1f, true, false);
                    // The handle rose sits 0.14 from the meeting edge at the leaf face (z =
                    // ±0.03). The lever is a separate child object of the leaf mesh, placed at the
                    // outer end of the 0.012 rose.
                    Vector3 handle = new Vector3(leafW - 0.14f, 1.4115f, side * 0.06f / 2f);
                    trim.Tube(handle, handle + outward * 0.012f, 0.045f, 12, true);
                    MeshBuilder leverMesh = new MeshBuilder();
                    leverMesh.Lever(outward, 0.043f, 0.16f, 0.012f, 0.0135f);
                    GameObject lever = new GameObject("Lever") { layer = 0 };
                    lever.transform.SetParent(mesh.transform, false);
                    lever.transform.localPosition = handle + outward * 0.012f;
                    UnitMesh(ctx, lever, MetalKey, leverMesh);
                }
                // Three hinge pins, near the bottom, middle and top, each 0.16 long. Their
                // mesh-local z of toHinge cancels the mesh's -toHinge offset, so they lie on the
                // hinge pivot axis.
                foreach (float pinY in new[] { 0.474f, 0.124f + leafH * 0.5f, 0.124f + leafH - 0.35f })
                    trim.Tube(new Vector3(0f, pinY - 0.08f, toHinge),
                        new Vector3(0f, pinY + 0.08f, toHinge), 0.01f, 8, true);

                // Body, glass and trim are baked onto the "Slab" object under their own material
                // keys. The lever meshes were already attached in the loop above.
                UnitMesh(ctx, mesh, "async_cabinet", body);
                UnitMesh(ctx, mesh, "feat_glass", glass);
                UnitMesh(ctx, mesh, MetalKey, trim);
                // Solid collider matching the leaf. The trigger below uses the same size but is
                // 0.36 thick, so it can be reached from either side of the door.
                BoxCollider col = mesh.AddComponent<BoxCollider>();
                col.center = leafCentre;
                col.size = new Vector3(leafW, leafH, 0.06f);

                // NameToLayer returns -1 when the layer is not defined, so the trigger falls back
                // to layer 9.
                int interactLayer = LayerMask.NameToLayer("InteractableObject");
                GameObject trigger = new GameObject("DoorInteract")
                {
                    layer = interactLayer >= 0 ? interactLayer : 9,
                };
                trigger.transform.SetParent(mesh.transform, false);
                trigger.transform.localPosition = leafCentre;
                // Setting a tag that is not defined in the project throws in Unity; the catch
                // leaves the trigger untagged in that case.
                try { trigger.tag = "InteractTrigger"; } catch (Exception) { }
                BoxCollider triggerBox = trigger.AddComponent<BoxCollider>();
                triggerBox.isTrigger = true;
                triggerBox.size = new Vector3(leafW, leafH, 0.36f);
                // HomeDoor goes on the outer pivot object, with the Hinge, Slab, Lever and
                // DoorInteract objects beneath it.
                slab.AddComponent<HomeDoor>();
            }
        }

        private static void AsyncOutpost(TileBuildContext ctx)
        {
            // Inner half extents: OutpostHalfX/Z minus half of OutpostWall. h is the tile height,
            // and t is both the floor thickness and the height every fixed piece stands on.
            float hw = 8.825f, hd = 6.825f, h = ctx.H, t = OutpostFloor;

            ctx.Mesh("async_floor").FlatRect(-hw, -hd, hw, hd, t, true, 1.2f);
            MeshBuilder walls = ctx.Mesh("async_concrete");
            walls.WallRect(new Vector3(0f, 0f, -hd), Vector3.back, -hw, hw, 0f, t, 0f, 2f, h, 0f);
            walls.WallRect(new Vector3(0f, 0f, hd), Vector3.forward, -hw, hw, 0f, t, 0f, 2f, h, 0f);
            walls.WallRect(new Vector3(-hw, 0f, 0f), Vector3.left, -hd, hd, 0f, t, 0f, 2f, h, 0f);
            walls.WallRect(new Vector3(hw, 0f, 0f), Vector3.right, -hd, hd, 0f, t, 0f, 2f, h, 0f);
            // The floor collider matches the floor mesh: centred at t/2 with thickness t over the
            // full inner area.
            ctx.Collider(new Vector3(0f, t / 2f, 0f), new Vector3(2f * hw, t, 2f * hd));
            // Both this no-panel zone and the blocked grid rect below extend slightly past the
            // outer wall faces at ±9.175 and ±7.175.
            ctx.NoPanelZones.Add(UnityEngine.Rect.MinMaxRect(-9.3f, -7.3f, 9.3f, 7.3f));
            // The ceiling sits 0.03 below h, and the panels below sit at h - 0.035, 5 mm lower, so
            // they render in front of the ceiling.
            ctx.Mesh("async_ceiling").FlatRect(-hw, -hd, hw, hd, h - 0.03f, false, 1.2f);

            int anchor = 0;
            // 3×2 grid of 0.7 × 1.4 panels. Only the outer columns (px ≠ 0) get light anchors, so
            // four are made, named C0..C3 in order: (-5.5,-3), (-5.5,3), (5.5,-3), (5.5,3).
            foreach (float px in new[] { -5.5f, 0f, 5.5f })
            foreach (float pz in new[] { -3f, 3f })
            {
                ctx.Mesh("async_panel").FlatRectUnit(
                    px - 0.35f, pz - 0.7f, px + 0.35f, pz + 0.7f, h - 0.035f, false);
                if (px != 0f) ctx.Child("LightAnchor_C" + anchor++, new Vector3(px, h - 0.06f, pz));
            }

            // Eight consoles in total: four against the front wall facing +z, plus two on each
            // side wall at z ±1.12, rotated 90 and 270 degrees to face inward. Each call builds a
            // fresh console piece.
            float consoleInset = 0.50600004f;
            foreach (float x in new[] { -6.45f, -4.2f, 4.2f, 6.45f })
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.ControlConsole(ctx),
                    new Vector2(x, -hd + consoleInset), 0f, t, true);
            foreach (float z in new[] { -1.12f, 1.12f })
            {
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.ControlConsole(ctx),
                    new Vector2(-hw + consoleInset, z), 90f, t, true);
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.ControlConsole(ctx),
                    new Vector2(hw - consoleInset, z), 270f, t, true);
            }

            float rackInset = 0.56f;

            // Six racks against the back wall, facing -z, at x = -8.2, -7.1, -6.0, -4.9, -3.8,
            // -2.7.
            for (int i = 0; i < 6; i++)
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.EquipmentRack(ctx),
                    new Vector2(-8.2f + i * 1.1f, hd - rackInset), 180f, t, true);

            // Desk depth offset from the back wall, pulled in by PanelLift; the chair goes 0.95 in
            // front of it.
            float zDesk = hd - 0.4725f - PanelLift;

            FurnitureFactory.PlaceFixed(ctx,
                OfficePieces.Desk(ctx, 1.4f, 0.7f, true),
                new Vector2(1.7f, zDesk), 180f, t, true);
            FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx),
                new Vector2(1.7f, zDesk - 0.95f), 0f, t, true);
            FurnitureFactory.PlaceFixed(ctx, StoragePieces.CardboardStack(ctx, 3),
                new Vector2(7.9f, 6f), 0f, t, true);

            FurniturePiece machine = AsyncPieces.ApparatusMachine(ctx);
            // PlaceFixed returns the piece-to-tile matrix, which is needed below to map the
            // machine's markers and cable ends into tile space.
            Matrix4x4 placement = FurnitureFactory.PlaceFixed(ctx,
                machine, new Vector2(0f, 0.3f), 180f, t, true);

            // If no marker is named "apparatus", slot stays default and the node lands at the
            // machine origin. If several match, the last one wins.
            FurniturePiece.Marker slot = default;
            foreach (FurniturePiece.Marker marker in machine.Markers)
                if (marker.Name == "apparatus") slot = marker;
            GameObject slotNode = ctx.Child(ApparatusSlotName, placement.MultiplyPoint3x4(slot.Pos), null, 0);
            ctx.Child("Spawner", Vector3.zero, slotNode, 0).AddComponent<SpawnSyncedObject>();

            // Cables from the machine to the racks along the back wall.
            MeshBuilder rubber = ctx.Mesh("furn_rubber");
            // Cable ends are scaled piece-local points mapped through the placement. For example,
            // i = 0 gives (-0.27, 0.0405, -1.215) before the transform. The cable radius is 0.03 ×
            // 1.35 = 0.0405.
            float cable = 1.35f;
            float rCable = 0.03f * cable;
            var ends = new List<Vector3>();
            for (int i = 0; i < 3; i++)
                ends.Add(placement.MultiplyPoint3x4(new Vector3(-0.2f + i * 0.2f, 0.03f, -0.9f) * cable));

            // Sorting by tile x makes cable i go to rack 3 + i in left-to-right order, so the runs
            // do not cross.
            ends.Sort((a, b) => a.x.CompareTo(b.x));
            // Back-wall z for the rack ends: 6.825 - 1.12 + 0.02 = 5.725.
            float zInset = hd - 2f * rackInset + PanelLift;

            for (int i = 0; i < 3; i++)
            {
                Vector3 e = ends[i];
                // Same x formula as the rack loop, so the cables end at racks 3, 4 and 5 (x -4.9,
                // -3.8, -2.7).
                float endX = -8.2f + (3 + i) * 1.1f;
                // The crossing z is staggered by 0.18 per cable (4.425, 4.605, 4.785), so the
                // three x runs stay apart.
                float stub = zInset - 1.3f + i * 0.18f;
                float leg = e.y;
                // Each cable runs along z to its stub, along x to its rack, along z to the rack,
                // then up to t + 0.35. A 1.6× thicker crosswise tube at t + 0.3 forms a clip. The
                // horizontal runs keep the end height e.y.
                rubber.Tube(e, new Vector3(e.x, leg, stub), rCable, 8, true);
                rubber.Tube(new Vector3(e.x, leg, stub), new Vector3(endX, leg, stub), rCable, 8, true);
                rubber.Tube(new Vector3(endX, leg, stub), new Vector3(endX, leg, zInset), rCable, 8, true);
                rubber.Tube(new Vector3(endX, leg, zInset), new Vector3(endX, t + 0.35f, zInset + 0.01f), rCable, 8, true);
                rubber.Tube(new Vector3(endX - 0.08f, t + 0.3f, zInset + DecalLift),
                    new Vector3(endX + 0.08f, t + 0.3f, zInset + DecalLift), rCable * 1.6f, 8, true);
            }

            // Front door centred on the -z wall, 2.6 wide (edges ±1.3). Back door at x 5 on the +z
            // wall, 2.4 wide. Both use OutpostHalfZ, the outer wall line.
            SteelDoorway(ctx, new Vector3(0f, 0f, -OutpostHalfZ), 2.6f);
            SteelDoorway(ctx, new Vector3(5f, 0f, OutpostHalfZ), 2.4f);

            MeshBuilder hazard = ctx.Mesh("async_hazard");
            // Two 1 m × 0.4 m hazard strips on the front wall's inner face, at x -2.4..-1.4 and
            // 1.4..2.4, flanking the 2.6 m door. U runs 0 to 2 across each strip.
            foreach (float x0 in new[] { -2.4f, 1.4f })
                hazard.Quad(new Vector3(x0, t, -hd + 0.004f),
                    new Vector3(x0, t + 0.4f, -hd + 0.004f),
                    new Vector3(x0 + 1f, t + 0.4f, -hd + 0.004f),
                    new Vector3(x0 + 1f, t, -hd + 0.004f),
                    Vector3.forward, new Vector2(0f, 0f), new Vector2(0f, 1f),
                    new Vector2(2f, 1f), new Vector2(2f, 0f));
            // Blocks the whole outpost footprint in the tile grid.
            ctx.Grid.Mark(UnityEngine.Rect.MinMaxRect(-9.4f, -7.4f, 9.4f, 7.4f), Cell.Blocked);

            // Four general scrap points 0.05 above the floor; the last argument passes 1.5 to
            // each.
            foreach ((float x, float z) in new[] { (-2.2f, -3.6f), (2.6f, -3.2f), (-6.2f, 0f), (6f, 3.8f) })
                ctx.AddScrapPoint(new Vector3(x, t + 0.05f, z), ScrapKind.General, true, 1.5f);

            // Three AI nodes 0.3 above the floor, each tagged "AINode".
            foreach ((float x, float z) in new[] { (-2.5f, -4f), (2.5f, -4f), (0f, 4.4f) })
                ctx.Child("AINode_Outpost", new Vector3(x, t + 0.3f, z), null, 0).tag = "AINode";
        }

        private static bool BreakerSlot(TileBuildContext ctx, WallPlan plan)
        {
            // Returns false without trying for sunken tiles, tiles tagged hall, stairs or anomaly,
            // and any role other than Main, Cap or Goal.
            TileSpec s = ctx.Spec;
            if (s.Drop > 0f || s.Tags.Contains("hall") || s.Tags.Contains("stairs") ||
                s.Tags.Contains("anomaly")) return false;
            if ((s.Role & (TileRole.Main | TileRole.Cap | TileRole.Goal)) == 0) return false;
            // Top of the wall band to claim, capped at 3.5 and kept 0.2 below the ceiling. For
            // example, H 3.0 gives 2.8.
            float headBand = Mathf.Min(3.5f, ctx.H - 0.2f);
            // Up to ten tries. A missing face ends the search at once, while a failed span or
            // floor claim moves on to the next try.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace f = PickFace(ctx, plan, 3.2f, false);
                if (f == null) return false;
                if (!FindSpan(ctx, plan, f, 2f,
                    0.2f, headBand, Tread, out float along)) continue;
                // Centred on the two-metre span.
                float span = along + 1f;
                Vector3 centre = f.Point(span, 1.1f, 0f);
                if (!ctx.TryClaim(centre.x, centre.z, 1.6f, 1.6f)) continue;
                // The wall claim runs only after the floor claim succeeds, so a failed try leaves
                // the wall free for other features.
                plan.ClaimWall(f, along, along + 2f, 0.2f, headBand);
                // The slot sits at floor level on the wall and faces along the face normal.
                GameObject slot = ctx.Child(BreakerSlotName, f.Point(span, 0f, 0f), null, 0);
                slot.transform.localRotation = Quaternion.LookRotation(f.N, Vector3.up);
                // Registers the slot in group BreakerPropId, with equal main-path and branch-path
                // weights and a depth curve fixed at 1 over 0..1.
                DunGen.GlobalProp prop = slot.AddComponent<DunGen.GlobalProp>();
                prop.PropGroupID = BreakerPropId;
                prop.MainPathWeight = 1f;
                prop.BranchPathWeight = 1f;
                prop.DepthWeightScale = AnimationCurve.Constant(0f, 1f, 1f);
                ctx.Child("Spawner", Vector3.zero, slot, 0).AddComponent<SpawnSyncedObject>();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A wall speaker on the chasm tile with a slowed track, muffled by
        /// low-pass, high-pass and light distortion filters.
        /// </summary>
        internal static void ChasmSpeaker(TileBuildContext ctx, WallPlan plan)
        {
            // Nothing happens if no wall speaker could be placed. A pitch of -1 with the slowed
            // track is passed straight to WallSpeaker.
            if (!WallSpeaker(ctx, plan, true, "Still Life Slowed", -1f)) return;

            // Searches the whole tile, inactive objects included, and retunes every
            // "MusicSpeakerLoop:" object. Each filter is set only if that component is present.
            foreach (UnityEngine.Transform child in ctx.Root.GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                if (!child.name.StartsWith("MusicSpeakerLoop:")) continue;
                if (child.TryGetComponent(out UnityEngine.AudioLowPassFilter lowpass))
                    lowpass.cutoffFrequency = 2700f;
                if (child.TryGetComponent(out UnityEngine.AudioHighPassFilter highpass))
                    highpass.cutoffFrequency = 450f;
                if (child.TryGetComponent(out UnityEngine.AudioDistortionFilter distortion))
                    distortion.distortionLevel = 0.3f;
            }
        }

        /// <summary>
        /// u and v are texture coordinates, and x and y the pixel indices that seed the noise. The
        /// result is grey with alpha 1.
        /// </summary>
        private static Color NeedlePixel(int x, int y, float u, float v)
        {
            // Short diagonal strokes read as needle clumps.
            float needle = TexBake.Frac(u * 22f - v * 3.5f);
            // Stroke brightness rises from 0.62 with the smoothed stripe phase, scaled by 0.6 +
            // 0.4v. For example, the stroke peak reaches 0.848 at v = 0 and 1.0 at v = 1.
            float bright = 0.62f + 0.38f * Mathf.SmoothStep(0f, 1f, needle)
                * (GreatRoomFurred + Tread * v);
            // Offsetting the phase by half a stripe darkens a thin band (8% of each period) by
            // 30%, separating neighbouring strokes.
            if (TexBake.Frac(u * 22f - v * 3.5f + 0.5f) < 0.08f) bright *= 0.7f;
            // The bottom 6% of the texture is dimmed to 60%.
            if (v < 0.06f) bright *= GreatRoomFurred;
            // Per-pixel variation multiplies by 0.92 plus 0.12 times a hash of (x, y) seeded with
            // 361.
            bright *= 0.92f + TextureFactory.Hash(x, y, 361) * 0.12f;
            return new Color(bright, bright, bright);
        }
    }
}
