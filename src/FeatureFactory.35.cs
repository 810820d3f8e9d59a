/*
 * Builds gameplay fixtures into a tile through the shared TileBuildContext, which holds the mesh
 * builders keyed by material name, the colliders, the placement grid and the child objects.
 * SteelDoorway makes a framed doorway with two mirrored leaves, each with a hinge pivot, glass,
 * trim, a lever and an interaction trigger. AsyncOutpost lays out a whole room: shell, lights,
 * consoles, racks, an apparatus with a spawn slot, hoses running from the apparatus to the racks,
 * two steel doorways, and the scrap and AI points. BreakerSlot retries wall spans until one is
 * free and claims it for a breaker prop. ChasmSpeaker retunes the filters on a wall speaker, and
 * NeedlePixel shades one texel of a striped needle texture.
 */
using System;
using System.Collections.Generic;
using DunGen;
using DunGen.Adapters;
using UnityEngine;

namespace BackroomsLevel0
{
    // Gameplay-facing details layered on top of the parametric pieces.
    internal static partial class FeatureFactory
    {
        /// <summary>
        /// Name of the child that AsyncOutpost places at the apparatus marker and that carries the
        /// spawner.
        /// </summary>
        public const string ApparatusSlotName = "Slot_Apparatus";

        public const float OutpostHalfX = 9f, OutpostHalfZ = 7f;
        public const float OutpostWall = 0.35f, OutpostFloor = 0.12f, OutpostSill = 1.7f,
                           OutpostHead = 3.5f;

        /// <summary>
        /// Assigned to GlobalProp.PropGroupID on the breaker box created by BreakerSlot.
        /// </summary>
        public const int BreakerPropId = 1640;
        public const string BreakerSlotName = "BreakerBox";

        public const string ChristmasTag = "christmas";
        internal const string Needles = "xmas_needles", NeedlesLight = "xmas_needles_light",
                              Skirt = "xmas_skirt", LedRed = "xmas_led_red", LedGreen = "xmas_led_green",
                              LedWarm = "xmas_led_warm", Star = "xmas_star", BaubleRed = "xmas_bauble_red",
                              BaubleGold = "xmas_bauble_gold", BaubleSilver = "xmas_bauble_silver",
                              WrapRed = "xmas_wrap_red", WrapGreen = "xmas_wrap_green",
                              WrapBlue = "xmas_wrap_blue", Ribbon = "xmas_ribbon";

        static Texture2D needleTex;

        internal const float ChristmasChamfer = 9f, PitX = 0f, PitZ = 0.5f, PitW = 7f, PitD = 5f, PitDepth = 0.5f;
        const string PlateKey = "home_trim";
        internal const string VoidKey = "feat_void";
        internal const string DoorKey = "feat_door";
        internal const string MetalKey = "furn_metal";
        internal const string WoodKey = "furn_wood";
        internal const string PaperKey = "furn_paper";
        internal const string SignKey = "feat_sign";
        internal const string PosterKey = "feat_poster";
        internal const string WaterKey = "feat_water";
        internal const string StainKey = "feat_stain";
        internal const float DoorW = 1.5f, DoorH = 3.2f, SlabD = 0.05f,
                             RiseH = 0.24f, Tread = 0.4f,
                             CurbH = 0.15f, CurbT = 0.14f,
                             RailH = 0.95f, MinWallMargin = 0.12f;
        /// <summary>
        /// VoidLift is the hinge's local X offset and is also subtracted from the leaf width.
        /// DecalLift pushes the hose sleeves just off the rack plumbing plane.
        /// </summary>
        const float VoidLift = 0.003f, DecalLift = 0.005f;
        /// <summary>
        /// Used as strip thickness for the door window trim and as a small offset in outpost
        /// positions.
        /// </summary>
        internal const float PanelLift = 0.02f;
        internal const string FireplaceName = "Fireplace", FireLightName = "FireLight",
                              FireAudioName = "FireplaceAudio";
        internal const float FireRoomSplitX = 5f, FireRoomOpeningW = 10f, FireRoomOpeningTop = 3.8f,
                             FireRoomOpeningCentreZ = -0.5f, FireRoomPlatformH = 0.52f;
        const float BrickUv = 1.2f;

        internal const string GrimePrefix = "GrimeDecal_";

        const string HomeDoorKey = "home_door", HomeLouverKey = "home_door_louver", BrassKey = "home_brass",
                     HomeWindowKey = "home_window";
        const float ClosetW = 1.4f, ClosetH = 3.1f;

        internal const string SmokeLedName = "SmokeDetectorLed";

        internal const string HomeSetTag = "homeset";
        internal const string SconceSuffix = "_sconce";
        const string SconceGlassKey = "home_sconce";
        const string GapKey = "furn_metal_black";
        public const string HomeEntranceTag = "homeentrance";
        const float HouseHW = 6f, HouseDepth = 3f, Eave = 4.4f, Ridge = 6.4f;
        const float HallHW = 1.9f, HallH = 4f, FrontDoorHW = 1.7f, FrontDoorTop = 3.6f,
                             DeckH = 0.12f, DeckD = 2.4f;

        internal const string NicheLightSuffix = "_niche";

        public const string CheckInTag = "checkin";
        const float CheckInK = 1.18f, CheckInA = CheckInK * 6.6f, CheckInB = CheckInK * 7f;
        const float NicheChance = 0.2f, SunPaintingChance = 0.04f;
        const float PlatH = 0.44f, PlatX = 4.5f, PlatZ0 = 1.5f, GuardH = 0.95f, PlatWallT = 0.2f;
        public const string PoolWaterName = "PoolWater";
        static AudioClip lapClip;
        public const string PoolEntranceTag = "poolentrance";

        internal const string PrPoolWaterName = "PrPoolWater", PrPoolWaterOwnName = "PrPoolWaterOwn";
        internal const float PoolSurface = -0.18f;
        internal const string StatueName = "PoolStatue";

        public const string RoundedTag = "rounded";
        internal const string PowerlineTag = "powerline";
        const float ArcX = 2f, ArcZ0 = -14f, ArcBay = 4f, ColumnW = 0.55f;
        const float HalfWallH = 1.45f, HalfWallT = 0.22f, BeamY0 = 2.6f, BeamY1 = 3.55f,
                             BeamT = 0.42f, NotchR = 0.75f, NotchLift = 0.12f;
        const int ShiftVariantCount = 3;
        public const string FanRotorName = "FanRotor";
        public const string SpeakerName = "MusicSpeaker", SpeakerGroupName = "SpeakerUnit";

        public const string DormantSpeakerName = "SpeakerUnitDormant";
        const float SpeakerMinArea = 120f;
        internal const string DefaultTrack = "Still Life", HomeTrack = "OldHome";

        internal const float SunkenDepth = 0.75f;
        const float SunkenBarW = 9f, SunkenBarD = 3f, SunkenArmW = 4f, SunkenArmEnd = 3.5f;

        const float WallBand = 0.25f;

        const float LockerW = 0.52f, LockerH = 1.85f, LockerD = 0.48f;
        const string LockerBody = "pr_locker";

        /// <summary>
        /// The frame is t = 0.37 deep along Z. Its jambs are 0.06 wide at x = ±(hw − 0.03), so
        /// their inner faces sit at ±(hw − 0.06), where the leaves hinge. The head bar spans
        /// heights 3.24 to 3.30.
        /// </summary>
        static void SteelDoorway(TileBuildContext ctx, Vector3 centre, float width)
        {
            float t = 0.37f, hw = width / 2;
            var frame = ctx.Mesh("async_cabinet");
            frame.SolidBox(centre + new Vector3(-hw + 0.03f, 1.65f, 0),
                           new Vector3(0.06f, 3.3f, t), 0f, 1, true);
            frame.SolidBox(centre + new Vector3(hw - 0.03f, 1.65f, 0),
                           new Vector3(0.06f, 3.3f, t), 0f, 1, true);
            frame.SolidBox(centre + new Vector3(0, 3.27f, 0),
                           new Vector3(width, 0.06f, t), 0f, 1, true);
            ctx.Mesh(MetalKey).SolidBox(centre + new Vector3(0, 0.06f, 0),
                           new Vector3(width, 0.12f, t), 0f, 1, true);
            // The threshold is the only frame part given an explicit collider in this method.
            ctx.Collider(centre + new Vector3(0, 0.06f, 0), new Vector3(width, 0.12f, t));

            // Twin hinged leaves inside the frame.
            float aperture = hw - 0.06f - VoidLift - 0.0015f;   // clear width per leaf
            const float bodyY = 0.124f;
            // The leaf runs from 0.124, just above the 0.12 threshold top, to 3.236, just below
            // the 3.24 underside of the head bar.
            const float bodyH = 3.112f;                         // 3.112 m slab
            foreach (float sign in new float[] { 1f, -1f })
            {
                Vector3 u = Vector3.right * sign;
                var door2 = new GameObject(sign > 0f ? "SteelDoor" : "SteelDoorR") { layer = 0 };
                door2.transform.SetParent(ctx.Root.transform, false);
                door2.transform.localPosition = centre + new Vector3(-sign * (hw - 0.06f), 0, 0);
                // For sign = 1, Cross(right, up) is forward, so local X points right. For sign =
                // −1 it is back, which turns the leaf 180°, so local X points left. Both leaves
                // therefore grow toward the centre from their own jamb.
                door2.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(u, Vector3.up), Vector3.up);

                var hinge = new GameObject("Hinge") { layer = 0 };
                hinge.transform.SetParent(door2.transform, false);
                var slab = new GameObject("Slab") { layer = 0 };
                slab.transform.SetParent(hinge.transform, false);
                // The hinge is shifted 0.03 along local Z and the slab shifted back by the same
                // amount. The slab stays on the leaf plane while the Hinge origin, where the hinge
                // pins are drawn, sits to one side. Rotating Hinge swings the slab about that
                // edge.
                float inward = sign > 0f ? 0.03f : -0.03f;
                hinge.transform.localPosition = new Vector3(VoidLift, 0, inward);
                slab.transform.localPosition = new Vector3(0, 0, -inward);

                var body = new MeshBuilder();
                // Part adds one 0.06-thick box of the leaf body. The four calls leave a window
                // hole between 35% and 65% of the width and between 55% and 82% of the height.
                // With aperture 1.2355, that is x ≈ 0.432 to 0.803 and y ≈ 1.836 to 2.676.
                void Part(float x0, float x1, float y0, float y1)
                {
                    body.SolidBox(new Vector3((x0 + x1) / 2, (y0 + y1) / 2, 0), new Vector3(x1 - x0, y1 - y0, 0.06f), 0f, 1f, true, true);
                }
                Vector3 bodyCentre = new Vector3(aperture / 2, bodyY + bodyH / 2, 0);
                float lipW = aperture * 0.35f, panelX = aperture * 0.65f,
                      panelY0 = bodyY + bodyH * 0.55f, panelY1 = bodyY + bodyH * 0.82f;
                Part(0, lipW, bodyY, bodyY + bodyH);
                Part(panelX, aperture, bodyY, bodyY + bodyH);
                Part(lipW, panelX, bodyY, panelY0);
                Part(lipW, panelX, panelY1, bodyY + bodyH);

                var windows = new MeshBuilder();
                // Sheet adds one glass quad 4 mm off the leaf centre on the given side. Its X ends
                // swap with facing, so each quad winds toward its own normal.
                void Sheet(float facing)
                {
                    float xa = facing > 0f ? lipW : panelX, xb = facing > 0f ? panelX : lipW, z = facing * 0.004f;
                    windows.Quad(
                        new Vector3(xa, panelY0, z),
                        new Vector3(xa, panelY1, z),
                        new Vector3(xb, panelY1, z),
                        new Vector3(xb, panelY0, z),
                        new Vector3(0, 0, facing), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                }
                Sheet(1f);
                Sheet(-1f);

                var mat = new MeshBuilder();
                // Each face gets trim around the window, a kick plate and a round rose. The trim
                // strips are 0.04 longer than the hole so the corners overlap, and they sit at z =
                // ±0.036, just past the 0.03 half-thickness. The rose is at x = aperture − CurbT
                // and height 1.4115.
                foreach (float facing in new float[] { 1f, -1f })
                {
                    var nrm = new Vector3(0, 0, facing);
                    foreach (float y in new float[] { panelY0, panelY1 })
                        mat.SolidBox(new Vector3((lipW + panelX) / 2, y, facing * 0.036f),
                                     new Vector3(panelX - lipW + 0.04f, PanelLift, 0.012f), 0, 1, true, false);
                    foreach (float x in new float[] { lipW, panelX })
                        mat.SolidBox(new Vector3(x, (panelY0 + panelY1) / 2, facing * 0.036f),
                                     new Vector3(PanelLift, panelY1 - panelY0, 0.012f), 0, 1, true, false);
                    mat.SolidBox(new Vector3(aperture / 2, 0.274f, facing * 0.034f),
                                 new Vector3(aperture - 0.06f, 0.3f, 0.006f), 0, 1, true, false);   // kick plate
                    Vector3 paT = new Vector3(aperture - CurbT, 1.4115f, facing * 0.06f / 2);
                    mat.Tube(paT, paT + nrm * 0.012f, 0.045f, 12, true);
                    // The lever mesh is built around its own origin: a stem out along the face
                    // normal, a bar running 0.16 toward the hinge side, and a return leg. It sits
                    // on a separate "Lever" child placed on the rose face, so it can be moved
                    // apart from the slab.
                    var leverI = new MeshBuilder();
                    leverI.Tube(Vector3.zero, nrm * 0.043f, 0.013f, 8, false);
                    leverI.Tube(nrm * 0.043f + Vector3.right * 0.01f, nrm * 0.043f + Vector3.left * 0.16f, 0.014f, 10, true);
                    leverI.Tube(nrm * 0.043f + Vector3.left * 0.16f, nrm * 0.012f + Vector3.left * 0.16f, 0.012f, 8, true);
                    var lever = new GameObject("Lever") { layer = 0 };
                    lever.transform.SetParent(slab.transform, false);
                    lever.transform.localPosition = paT + nrm * 0.012f;
                    UnitMesh(ctx, lever, MetalKey, leverI);
                }
                // Three hinge pins at 0.35 above the bottom, mid-height and 0.35 below the top,
                // drawn at z = inward so they line up with the Hinge pivot.
                foreach (float y in new float[] { bodyY + 0.35f, bodyY + bodyH / 2, bodyY + bodyH - 0.35f })
                    mat.Tube(new Vector3(0, y - 0.08f, inward), new Vector3(0, y + 0.08f, inward),
                             0.01f, 8, true);   // hinges

                UnitMesh(ctx, slab, "async_cabinet", body);
                UnitMesh(ctx, slab, "feat_glass", windows);
                UnitMesh(ctx, slab, MetalKey, mat);

                // The solid collider matches the leaf body. The interaction trigger below uses the
                // same face but is 0.36 deep, so it can be reached from either side.
                var tip = slab.AddComponent<BoxCollider>();
                tip.center = bodyCentre;
                tip.size = new Vector3(aperture, bodyH, 0.06f);
                int trigLayer = LayerMask.NameToLayer("InteractableObject");
                // NameToLayer returns −1 when the layer is not defined, in which case layer 9 is
                // used.
                var trig = new GameObject("DoorInteract") { layer = trigLayer >= 0 ? trigLayer : 9 };
                trig.transform.SetParent(slab.transform, false);
                trig.transform.localPosition = bodyCentre;
                // Assigning a tag that is not defined throws in Unity, so the failure is swallowed
                // and the trigger keeps its default tag.
                try { trig.tag = "InteractTrigger"; } catch (Exception) { }
                var c = trig.AddComponent<BoxCollider>();
                c.isTrigger = true;
                c.size = new Vector3(aperture, bodyH, 0.36f);
                door2.AddComponent<HomeDoor>();
            }
        }
        /// <summary>
        /// The room spans ±8.825 by ±6.825, with the floor top at t = OutpostFloor. The
        /// NoPanelZones entry and the blocked grid rectangle both reach slightly past the walls, so
        /// other tile content stays clear of the room.
        /// </summary>
        static void AsyncOutpost(TileBuildContext ctx)
        {
            float hw = 8.825f, hd = 6.825f, H = ctx.H, t = OutpostFloor;
            ctx.Mesh("async_floor").FlatRect(-hw, -hd, hw, hd, t, true, BrickUv);
            var wall = ctx.Mesh("async_concrete");
            wall.WallRect(new Vector3(0, 0, -hd), Vector3.back, -hw, hw, 0f, t, 0, 2, H);
            wall.WallRect(new Vector3(0, 0, hd), Vector3.forward, -hw, hw, 0f, t, 0, 2, H);
            wall.WallRect(new Vector3(-hw, 0, 0), Vector3.left, -hd, hd, 0f, t, 0, 2, H);
            wall.WallRect(new Vector3(hw, 0, 0), Vector3.right, -hd, hd, 0f, t, 0, 2, H);
            ctx.Collider(new Vector3(0, t / 2, 0), new Vector3(2 * hw, t, 2 * hd));
            ctx.NoPanelZones.Add(Rect.MinMaxRect(-9.3f, -7.3f, 9.3f, 7.3f));
            ctx.Mesh("async_ceiling").FlatRect(-hw, -hd, hw, hd, H - 0.03f, false, BrickUv);

            // Six ceiling panels sit on a 3×2 grid. Light anchors are made only for the outer
            // columns (x ≠ 0), giving four anchors, C0 to C3. The two middle panels get no anchor.
            int lightIdx = 0;
            foreach (float x in new float[] { -5.5f, 0f, 5.5f })
            {
                foreach (float z in new float[] { -3f, 3f })
                {
                    ctx.Mesh("async_panel").FlatRectUnit(x - OutpostWall, z - 0.7f, x + OutpostWall, z + 0.7f, H - 0.035f, false);
                    if (x != 0f)
                        ctx.Child($"LightAnchor_C{lightIdx++}", new Vector3(x, H - 0.06f, z), null, null);
                }
            }
            // Consoles stand 0.506 in from the wall: four along the −Z wall, and two each on the
            // −X and +X walls, turned 90° and 270° to face inward.
            float inset = 0.506f;
            foreach (float x in new float[] { -6.45f, -4.2f, 4.2f, 6.45f })
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.ControlConsole(ctx), new Vector2(x, -hd + inset), 0f, t);
            foreach (float sz in new float[] { -1.12f, 1.12f })
            {
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.ControlConsole(ctx), new Vector2(-hw + inset, sz), 90f, t);
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.ControlConsole(ctx), new Vector2(hw - inset, sz), 270f, t);
            }
            const float RackDepth = 0.56f;
            // Six racks at x = −8.2 + i·1.1, that is −8.2 to −2.7, centred RackDepth in from the
            // +Z wall and turned to face into the room.
            for (int i = 0; i < 6; i++)
                FurnitureFactory.PlaceFixed(ctx, AsyncPieces.EquipmentRack(ctx),
                    new Vector2(-8.2f + i * 1.1f, hd - RackDepth), 180f, t);
            // squareY = 6.825 − 0.4725 − 0.02 = 6.3325. The desk backs onto the same wall as the
            // racks, with the chair 0.95 in front of it.
            float squareY = hd - 0.4725f - PanelLift;
            FurnitureFactory.PlaceFixed(ctx, OfficePieces.Desk(ctx, 1.4f, 0.70f, true), new Vector2(1.7f, squareY), 180f, t);
            FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), new Vector2(1.7f, squareY - 0.95f), 0f, t);
            FurnitureFactory.PlaceFixed(ctx, StoragePieces.CardboardStack(ctx, 3), new Vector2(7.9f, 6f), 0f, t);
            var apparatus = AsyncPieces.ApparatusMachine(ctx);
            var ca = FurnitureFactory.PlaceFixed(ctx, apparatus, new Vector2(0f, 0.3f), 180f, t);
            // If the apparatus has no marker named "apparatus", slot stays default, so its Pos is
            // zero and the slot lands at the machine's origin.
            FurniturePiece.Marker slot = default;
            foreach (var m in apparatus.Markers)
                if (m.Name == "apparatus")
                    slot = m;
            // ca is the placement matrix PlaceFixed returns. MultiplyPoint3x4 turns the
            // machine-local marker into tile-local space.
            var slotObj = ctx.Child(ApparatusSlotName, ca.MultiplyPoint3x4(slot.Pos), null, 0);
            ctx.Child("Spawner", Vector3.zero, slotObj, 0).AddComponent<SpawnSyncedObject>();

            const float cfg = 1.35f, tube = 0.03f * cfg;
            var rub = ctx.Mesh("furn_rubber");
            // Three hose glands sit on the machine base, scaled by cfg, and are moved into tile
            // space. Because the machine is rotated, they are sorted by x so that gland i runs to
            // rack 3 + i (x = −4.9, −3.8, −2.7) in matching left-to-right order.
            var gland = new List<Vector3>();
            for (int i = 0; i < 3; i++)
                gland.Add(ca.MultiplyPoint3x4(new Vector3(-0.2f + i * 0.2f, 0.03f, -0.9f) * cfg));
            gland.Sort((a, b) => a.x.CompareTo(b.x));
            // plumbZ = 6.825 − 1.12 + 0.02 = 5.725, the Z plane where each hose turns to drop to
            // the racks.
            float plumbZ = hd - 2f * RackDepth + PanelLift;
            for (int i = 0; i < 3; i++)
            {
                Vector3 g = gland[i];
                float racked = -8.2f + (3 + i) * 1.1f;
                // Each run steps its crossing Z by 0.18, so the three horizontal legs do not
                // overlap. For i = 0, dist = 4.425, and for i = 2, dist = 4.785.
                float dist = plumbZ - 1.3f + i * 0.18f, y = g.y;
                rub.Tube(g, new Vector3(g.x, y, dist), tube, 8, true);
                rub.Tube(new Vector3(g.x, y, dist), new Vector3(racked, y, dist), tube, 8, true);
                rub.Tube(new Vector3(racked, y, dist), new Vector3(racked, y, plumbZ), tube, 8, true);
                // The last leg goes from gland height to t + OutpostWall at the rack. A thicker
                // 0.16-long sleeve is then drawn at t + 0.3.
                rub.Tube(new Vector3(racked, y, plumbZ), new Vector3(racked, t + OutpostWall, plumbZ + 0.01f), tube, 8, true);
                rub.Tube(new Vector3(racked - 0.08f, t + 0.3f, plumbZ + DecalLift),
                         new Vector3(racked + 0.08f, t + 0.3f, plumbZ + DecalLift), tube * 1.6f, 8, true);
            }

            // The −Z doorway is centred at x = 0 and 2.6 wide. The +Z one is at x = 5 and 2.4
            // wide, right of where the rack row ends.
            SteelDoorway(ctx, new Vector3(0f, 0f, -7f), 2.6f);
            SteelDoorway(ctx, new Vector3(5f, 0f, 7f), 2.4f);

            // Two hazard strips, 1 m wide and 0.4 tall, on the inner −Z wall flank the 2.6 m
            // doorway (x = ±1.3). A U range of 0 to 2 repeats the texture twice across each strip.
            var hz = ctx.Mesh("async_hazard");
            foreach (float x0 in new[] { -2.4f, 1.4f })
                hz.Quad(
                    new Vector3(x0, t, -hd + 0.004f), new Vector3(x0, t + 0.4f, -hd + 0.004f),
                    new Vector3(x0 + 1f, t + 0.4f, -hd + 0.004f), new Vector3(x0 + 1f, t, -hd + 0.004f),
                    Vector3.forward, new Vector2(0, 0), new Vector2(0, 1), new Vector2(2, 1), new Vector2(2, 0));

            ctx.Grid.Mark(Rect.MinMaxRect(-9.4f, -7.4f, 9.4f, 7.4f), Cell.Blocked);
            // Four general scrap points resting on the floor slab (t + SlabD).
            foreach (var (sx, sz) in new[] { (-2.2f, -3.6f), (2.6f, -3.2f), (-6.2f, 0f), (6f, 3.8f) })
                ctx.AddScrapPoint(new Vector3(sx, t + SlabD, sz), ScrapKind.General, true, 1.5f);
            // The third AI node reuses Eave (4.4) as its Z coordinate.
            foreach (var (sx, sz) in new[] { (-2.5f, -4f), (2.5f, -4f), (0f, Eave) })
                ctx.Child("AINode_Outpost", new Vector3(sx, t + 0.3f, sz), null, 0).tag = "AINode";
        }
        /// <summary>
        /// Returns true only when a breaker box is placed. Drop tiles, hall, stairs and anomaly
        /// tiles, and tiles with none of the Main, Cap or Goal roles are rejected before any
        /// attempt.
        /// </summary>
        static bool BreakerSlot(TileBuildContext ctx, WallPlan plan)
        {
            TileSpec spec = ctx.Spec;
            if (spec.Drop > 0f || spec.Tags.Contains("hall") || spec.Tags.Contains("stairs") || spec.Tags.Contains("anomaly"))
                return false;
            if ((spec.Role & (TileRole.Main | TileRole.Cap | TileRole.Goal)) == 0)
                return false;
            // The span is capped at 3.5 or 0.2 below the ceiling. For H = 3, top = 2.8.
            float top = Mathf.Min(3.5f, ctx.H - 0.2f);
            // Up to ten attempts are made. A null face ends the search at once, while a span that
            // is not found or not free just moves on to the next attempt.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                WallFace face = PickFace(ctx, plan, DoorH, false);
                if (face == null)
                    return false;
                // Looks for a 2 m run of wall free between heights 0.2 and top. start is where the
                // run begins along the face.
                if (!FindSpan(ctx, plan, face, 2f, 0.2f, top, Tread, out float start))
                    continue;
                float mid = start + 1f;
                Vector3 probe = face.Point(mid, 1.1f, 0f);
                // Claims a 1.6 × 1.6 floor area around the span midpoint before the wall span is
                // reserved. If the claim fails, the wall is left unclaimed.
                if (!ctx.TryClaim(probe.x, probe.z, 1.6f, 1.6f))
                    continue;
                plan.ClaimWall(face, start, start + 2f, 0.2f, top);
                var box = ctx.Child(BreakerSlotName, face.Point(mid, 0f, 0f), null, 0);
                // The box sits at the foot of the wall at the span midpoint and faces along the
                // face normal.
                box.transform.localRotation = Quaternion.LookRotation(face.N, Vector3.up);
                var prop = box.AddComponent<GlobalProp>();
                prop.PropGroupID = BreakerPropId;
                prop.MainPathWeight = 1f;
                prop.BranchPathWeight = 1f;
                // A constant curve of 1 over depth, together with equal main and branch weights,
                // gives every depth and path the same weight.
                prop.DepthWeightScale = AnimationCurve.Constant(0f, 1f, 1f);
                ctx.Child("Spawner", Vector3.zero, box, 0).AddComponent<SpawnSyncedObject>();
                return true;
            }
            return false;
        }
        internal static void ChasmSpeaker(TileBuildContext ctx, WallPlan plan)
        {
            // If WallSpeaker places nothing, no filters are changed.
            if (!WallSpeaker(ctx, plan, true, "Still Life Slowed", -1f))
                return;
            // Searches all descendants, including inactive ones, for loop objects by name prefix.
            // Only the filters those objects actually have are changed.
            foreach (Transform tr in ctx.Root.GetComponentsInChildren<Transform>(true))
            {
                if (!tr.name.StartsWith("MusicSpeakerLoop:"))
                    continue;
                if (tr.TryGetComponent(out AudioLowPassFilter lowPass))
                    lowPass.cutoffFrequency = 2700f;
                if (tr.TryGetComponent(out AudioHighPassFilter highPass))
                    highPass.cutoffFrequency = 450f;
                if (tr.TryGetComponent(out AudioDistortionFilter distortion))
                    distortion.distortionLevel = 0.3f;
            }
        }
        static Color NeedlePixel(int x, int y, float u, float v)
        {
            // Frac(u·22 − v·3.5) gives 22 slanted stripes across U. For u = v = 0.5, stripe =
            // frac(9.25) = 0.25.
            float stripe = TexBake.Frac(u * 22f - v * 3.5f);
            // The ramp within each stripe is softened and brightens toward v = 1. At u = v = 0.5:
            // 0.62 + 0.38 × 0.156 × 0.8 ≈ 0.668.
            float shade = 0.62f + 0.38f * Mathf.SmoothStep(0f, 1f, stripe) * (0.6f + 0.4f * v);
            // Half a period later, a dark line darkens 8% of each stripe to 0.7. At u = v = 0.5
            // the phase is 0.75, so that pixel is left alone.
            if (TexBake.Frac(u * 22f - v * 3.5f + 0.5f) < 0.08f)
                shade *= 0.7f;
            // The bottom 6% of V is darkened.
            if (v < 0.06f)
                shade *= 0.6f;
            // Per-pixel noise from the hash, seeded with 361, scales the shade around 0.92. The
            // result is grey so that colour comes from whatever tints it.
            shade *= 0.92f + TextureFactory.Hash(x, y, 361) * 0.12f;
            return new Color(shade, shade, shade);
        }
    }
}
