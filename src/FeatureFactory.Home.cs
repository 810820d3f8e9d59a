/*
 * Builds the home-style dressing for a room tile: an L-shaped bar with a back bar, mirror and
 * bottles, closet and decorative doors, a stair flight, a high window strip, ceiling fixtures and
 * a light switch marker beside a door. Each builder writes into named meshes from the
 * TileBuildContext and adds colliders. It also records what it uses in shared state: wall spans
 * claimed on the WallPlan, cells marked Blocked or Reserved on ctx.Grid, and rectangles added to
 * ctx.NoPanelZones, so later builders in the same room steer around them. Placement is driven by
 * ctx's random calls, so the number and order of those calls shapes the result. ApplyHome runs the
 * details in a fixed order, and most placers retry a fixed number of times, returning false when
 * nothing fits.
 */
using System;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Home room details: bar counter, closets, stairs, windows and ceiling fixtures.
    internal static partial class FeatureFactory
    {
        // Bar counter with a return, a back bar with a mirror and bottle shelves, and stools.
        static void HomeBar(TileBuildContext ctx, WallPlan plan)
        {
            // Coordinates are room-local and centred on the tile. x0 sits 0.1 m in from the -X
            // wall and h sits 0.1 m in from the +Z wall, so the counter and back bar start just
            // off those two walls.
            float hw = ctx.HalfW, hd = ctx.HalfD, H = ctx.H, m = .1f, x0 = -hw + m, h = hd - m;
            // The front leg of the counter runs along X at z = cx, and the return runs along Z at
            // x = wz up to z = wall. t is the body height, and kick is the plinth height under
            // every cabinet body.
            const float cx = 2f, wz = 1.5f, wall = FireRoomOpeningTop, t = 1.4445001f, kick = .12f;
            var wood = ctx.Mesh("old_wood_dark");
            // Raises the visible wood body by kick so a recessed plinth can be drawn beneath it in
            // the gap mesh, while the collider keeps the full size from the floor up.
            void Body(Vector3 p, Vector3 size)
            {
                wood.SolidBox(p + Vector3.up * (kick / 2), new Vector3(size.x, size.y - kick, size.z), 0, 1, false, false);
                ctx.Collider(p, size);
            }
            var gap = ctx.Mesh(GapKey);
            var top = ctx.Mesh(BarTopKey);
            var brass = ctx.Mesh(BrassKey);
            const float ox = .31f;
            // ox is half the 0.62 m body depth. xB reaches the return's outer face (wz + ox), so
            // the front leg runs right to the corner.
            float xA = x0, xB = wz + ox;
            Body(new Vector3((xA + xB) / 2, t / 2, cx), new Vector3(xB - xA, t, .62f));
            // The return starts at the back face of the front leg (cx + ox), so the two bodies
            // meet without overlapping; its length is wall - cx - ox.
            Body(new Vector3(wz, t / 2, (cx + ox + wall) / 2), new Vector3(.62f, t, wall - cx - ox));
            // The plinths are 0.06 m shallower and offset 0.03 m, so they stay flush at the back
            // and sit recessed on the customer-facing sides (-Z of the front leg, +X of the
            // return).
            gap.SolidBox(new Vector3((xA + xB) / 2, kick / 2, cx + .03f), new Vector3(xB - xA, kick, .56f), 0, 1, false, false);
            gap.SolidBox(new Vector3(wz - .03f, kick / 2, (cx + wall) / 2), new Vector3(.56f, kick, wall - cx), 0, 1, false, false);
            // The tops are 0.93 m deep over 0.62 m bodies and shifted toward the customer side, so
            // they overhang the faces the stools and foot rail sit against.
            MeshBuilderRealism.RoundedBox(top, new Vector3((xA + xB + WallBand) / 2, t + ThermoD, cx - .125f + .03f), new Vector3(xB + WallBand - xA, .07f, .93f), PanelLift);
            MeshBuilderRealism.RoundedBox(top, new Vector3(wz + .125f - .03f, t + ThermoD, (cx + ox + .03f + wall) / 2), new Vector3(.93f, .07f, wall - cx - ox - .03f), PanelLift);
            // Board battens on the outer faces of both counter legs.
            for (float y1 = xA + .65f; y1 < xB - TbSlab; y1 += SwitchScale)
                MeshBuilderRealism.RoundedBox(wood, new Vector3(y1, (kick + t) / 2, cx - ox - .015f), new Vector3(.1f, t - kick, .03f), .008f);
            // Same batten spacing as the front leg, laid out along Z on the return's +X face.
            for (float y1 = cx + ox + GreatRoomFurred; y1 < wall - .2f; y1 += SwitchScale)
                MeshBuilderRealism.RoundedBox(wood, new Vector3(wz + ox + .015f, (kick + t) / 2, y1), new Vector3(.03f, t - kick, .1f), .008f);
            // Brass foot rail along both counter faces, with brackets back to the counter.
            const float tf = TbSlab;
            // wt is how far the foot rail stands off the counter faces.
            float tube = .03f, wt = .2f;
            // The rail path runs from near xA along the front face, turns just outside the corner,
            // and runs along the return to near the wall, all at height tf.
            var s1 = new Vector3(xA + tf, tf, cx - ox - wt);
            var s2 = new Vector3(wz + ox + wt, tf, cx - ox - wt);
            var e2 = new Vector3(wz + ox + wt, tf, wall - tf);
            brass.SweepTube(new[] { s1, s2, e2 }, tube);
            // Brackets are set every 1.2 m and bridge from the counter face at cx - ox out to the
            // rail.
            for (float y1 = s1.x; y1 < s2.x - .1f; y1 += 1.2f)
                brass.Tube(new Vector3(y1, tf, cx - ox), new Vector3(y1, tf, s1.z), .014f, 8);
            // The return's brackets start at the wall end and step back toward the corner,
            // stopping once they reach cx.
            for (float z1 = e2.z; z1 > cx; z1 -= 1.2f)
                brass.Tube(new Vector3(wz + ox, tf, z1), new Vector3(s2.x, tf, z1), .014f, 8);
            // The blocked footprint extends 1 m in front of the front leg, which covers the foot
            // rail and the stools placed later 0.55 m out.
            ctx.Grid.Mark(Rect.MinMaxRect(xA, cx - ox - 1f, xB + DivingRimH, cx + ox), Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(wz - ox, cx, wz + ox + DivingRimH, wall), Cell.Blocked);
            // The back bar runs from the -X end to 0.9 m short of the return's inner face (wz -
            // ox), leaving a walkway behind the counter.
            float hx = xA;
            float sx = wz - ox - .9f;
            // Back bar: cabinet run with a kick plinth, a counter top and board seams.
            float bd = .675f, hhh = 1.215f;
            // Centres the cabinet run so its back face sits at h, against the +Z wall.
            float barz = h - bd / 2;
            wood.SolidBox(new Vector3((hx + sx) / 2, (hhh + kick) / 2, barz), new Vector3(sx - hx, hhh - kick, bd), 0, 1, false, false);
            gap.SolidBox(new Vector3((hx + sx) / 2, kick / 2, barz + .03f), new Vector3(sx - hx, kick, bd - .06f), 0, 1, false, false);
            MeshBuilderRealism.RoundedBox(top, new Vector3((hx + sx) / 2, hhh + .03f, barz - .03f), new Vector3(sx - hx, .06f, bd + .06f), .015f);
            // The collider includes the 0.06 m top, so it reaches hhh + 0.06.
            ctx.Collider(new Vector3((hx + sx) / 2, (hhh + .06f) / 2, barz), new Vector3(sx - hx, hhh + .06f, bd));
            // The cabinet front face is at h - bd; nudging it 0.004 m into the room puts the seams
            // and pulls in front of the wood.
            float wallZ = h - bd - .004f;
            // Cabinets are about 0.8 m wide, with at least two. For example, a 3.3 m run gives
            // round(4.125) = 4 cabinets of 0.825 m.
            int shakerCount = Mathf.Max(2, Mathf.RoundToInt((sx - hx) / .8f));
            float m1 = (sx - hx) / shakerCount;
            // Board seams on the cabinet fronts.
            for (int i = 1; i < shakerCount; i++)
                gap.SolidBox(new Vector3(hx + i * m1, (hhh + kick) / 2, wallZ), new Vector3(.012f, hhh - kick - 0.04f, .01f), 0, 1, false, false);
            // A single horizontal seam 0.22 m below the top runs across the whole run.
            gap.SolidBox(new Vector3((hx + sx) / 2, hhh - .22f, wallZ), new Vector3(sx - hx, .012f, .01f), 0, 1, false, false);
            // Each pull is 0.16 m long and centred on its cabinet.
            for (int i = 0; i < shakerCount; i++) // brass pull per cabinet
                brass.Tube(new Vector3(hx + (i + .5f) * m1 - .08f, hhh - SyncColumn, wallZ - PanelLift), new Vector3(hx + (i + .5f) * m1 + .08f, hhh - SyncColumn, wallZ - PanelLift), .01f, 6);
            // Blocks the back bar plus 0.1 m in front of it.
            ctx.Grid.Mark(Rect.MinMaxRect(hx, h - bd - .1f, sx, h), Cell.Blocked);
            // The mirror starts above the back bar, rises at most 1.5 m and stops at least 0.5 m
            // below the ceiling. It is inset OutpostWall from each end of the back bar.
            float capTop = hhh + DivingRimH, windowTop = Mathf.Min(H - .5f, capTop + 1.5f),
                winX0 = hx + OutpostWall, winX1 = sx - OutpostWall;
            // Mirror, frame, shelves and shelf bottles appear only when the inset span is wider
            // than 1.2 m.
            if (winX1 - winX0 > 1.2f)
            {
                // The quad faces -Z, into the room, and sits PanelLift off the wall so it does not
                // fight with the wall surface.
                ctx.Mesh(MirrorKey).Quad(new Vector3(winX0, capTop, h - PanelLift), new Vector3(winX0, windowTop, h - PanelLift),
                    new Vector3(winX1, windowTop, h - PanelLift), new Vector3(winX1, capTop, h - PanelLift), -Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                // 8 cm wood frame around the mirror.
                MeshBuilderRealism.RoundedBox(wood, new Vector3((winX0 + winX1) / 2, capTop - .04f, h - .03f), new Vector3(winX1 - winX0 + .16f, .08f, .06f), .012f);
                MeshBuilderRealism.RoundedBox(wood, new Vector3((winX0 + winX1) / 2, windowTop + .04f, h - .03f), new Vector3(winX1 - winX0 + .16f, .08f, .06f), .012f);
                MeshBuilderRealism.RoundedBox(wood, new Vector3(winX0 - .04f, (capTop + windowTop) / 2, h - .03f), new Vector3(.08f, windowTop - capTop, .06f), .012f);
                MeshBuilderRealism.RoundedBox(wood, new Vector3(winX1 + .04f, (capTop + windowTop) / 2, h - .03f), new Vector3(.08f, windowTop - capTop, .06f), .012f);
                var plastic = ctx.Mesh("furn_plastic_clear");
                var porcelain = ctx.Mesh(MetalKey);
                // The two shelves sit at the fractions GutterDepth and SkylightWell of the
                // mirror's height.
                foreach (float ftp in new[] { capTop + (windowTop - capTop) * GutterDepth, capTop + (windowTop - capTop) * SkylightWell })
                {
                    plastic.SolidBox(new Vector3((winX0 + winX1) / 2, ftp, h - CurbH), new Vector3(winX1 - winX0 - .1f, PanelLift, .26f), 0, 1, true, true);
                    // Two metal brackets under each clear shelf.
                    foreach (float curtain in new[] { winX0 + WallBand, winX1 - WallBand })
                        porcelain.SolidBox(new Vector3(curtain, ftp - .03f, h - .12f), new Vector3(.03f, 0.04f, .2f), 0, 1, true, true);
                    // Bottles are inset CurbH from each mirror edge and stand 0.01 m above the
                    // shelf.
                    Bottles(ctx, winX0 + CurbH, winX1 - CurbH, ftp + .01f, h - CurbH);
                }
            }
            // A short row of bottles stands on the back bar top near its -X end.
            Bottles(ctx, hx + Tread, hx + 1.6f, hhh + .06f, h - bd * GreatRoomFurred);
            // Claim the perimeter walls behind the back bar and the counter return.
            foreach (WallFace f in plan.Faces)
            {
                // Only perimeter faces are claimed; the claimed spans run floor to ceiling, so
                // nothing else goes on them.
                if (!f.Perimeter) continue;
                // A normal pointing -Z is the +Z wall behind the back bar; its claim runs from hx
                // to just past the return's outer face.
                if (f.N.z < -.9f)
                {
                    // Lateral measures along the face's own direction, so lo and hi are ordered
                    // with Min/Max and then clamped to 0..f.Len.
                    float lo = f.Lateral(new Vector3(hx, 0, h)), hi = f.Lateral(new Vector3(wz + ox + TbSlab, 0, h));
                    plan.ClaimWall(f, Mathf.Max(0, Mathf.Min(lo, hi)), Mathf.Min(f.Len, Mathf.Max(lo, hi)), 0, H);
                }
                else if (f.N.x > .9f)
                {
                    // The -X wall is claimed from just in front of the counter's front face back
                    // to the +Z wall.
                    float lo = f.Lateral(new Vector3(hx, 0, cx - ox - TbSlab)), hi = f.Lateral(new Vector3(hx, 0, h));
                    plan.ClaimWall(f, Mathf.Max(0, Mathf.Min(lo, hi)), Mathf.Min(f.Len, Mathf.Max(lo, hi)), 0, H);
                }
            }
            // The aisle between the counter legs and the back bar is marked Reserved, not Blocked
            // like the furniture footprints.
            ctx.Grid.Mark(Rect.MinMaxRect(hx, cx + ox, wz - ox, h - bd - .1f), Cell.Reserved);
            // Up to four stools are placed 1.4 m apart, starting 1 m in and stopping Tread short
            // of xB, each with a random yaw of ±20°. For example, a 4 m front leg gets stools at 1
            // m, 2.4 m and 3.8 m only if 3.8 < 4 - Tread.
            int stools = 0;
            // Bar stools along the front of the counter.
            for (float x2 = xA + 1f; x2 < xB - Tread && stools < 4; x2 += 1.4f, stools++)
                FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Stool(ctx), new Vector2(x2, cx - ox - .55f), ctx.Range(-20, 20));
            // Logs the built counter length, back bar length and stool count for the room.
            Plugin.Log.LogInfo($"[HomeBar] {ctx.Root.name}: bar counter {xB - xA:0.0} m with a return, back bar {sx - hx:0.0} m, "
                + $"{stools} stool(s).");
        }

        /// <summary>
        /// Walks along X with a random step of 0.13 to 0.22 m, skipping some positions with chance
        /// CurbH. Each bottle is a 10-segment lathe of a six-point profile that closes to a 0.001 m
        /// tip at the top. Radius 0.032 to 0.042 m and height 0.18 to 0.26 m are both scaled by
        /// 1.35, so the straight body reaches 62% of the height before the shoulder narrows.
        /// </summary>
        static void Bottles(TileBuildContext ctx, float x0, float x1, float y, float z)
        {
            for (float x = x0; x < x1; x += ctx.Range(.13f, .22f))
            {
                if (ctx.Chance(CurbH))
                    continue;
                // Spirits silhouette: squat base, long neck.
                var m = ctx.Mesh(ctx.Chance(.5f) ? AmberKey : "furn_bottle");
                float r = ctx.Range(.032f, .042f) * 1.35f, bh = ctx.Range(.18f, .26f) * 1.35f;
                m.Lathe(new Vector3(x, y, z + ctx.Range(-.04f, .04f)), new Vector2[]
                {
                    new Vector2(r, 0), new Vector2(r, bh * .62f), new Vector2(r * .55f, bh * .75f),
                    new Vector2(r * .32f, bh * .82f), new Vector2(r * .3f, bh), new Vector2(.001f, bh),
                }, 10);
            }
        }

        // Closets, niches, cupboards, furniture, stairs, windows, outlets, switches and
        // wall/ceiling details.
        static void ApplyHome(TileBuildContext ctx, WallPlan plan, TileSize size)
        {
            // Halls get at most one closet, and only while ctx.HomeDetails is below
            // ctx.HomeDetailTarget. Closet rooms get zero to two, and other rooms get one 15% of
            // the time.
            bool cl = ctx.Spec.Tags.Contains("closets");
            bool hall = ctx.Spec.Tags.Contains("hall");
            int want = hall
                ? (ctx.HomeDetails < ctx.HomeDetailTarget && ctx.Chance(.15f) ? 1 : 0)
                : cl ? (ctx.Chance(.6f) ? 1 : 0) + (ctx.Chance(.1f) ? 1 : 0) : (ctx.Chance(.15f) ? 1 : 0);
            for (int i = 0; i < want; i++) ClosetDoor(ctx, plan);
            // Only halls count their closets toward the shared HomeDetails budget.
            if (hall) ctx.HomeDetails += want;
            HallNiches(ctx, plan);
            Cupboards(ctx, plan, size);
            // Built-in furniture only in rooms that don't place their own.
            var ht = ctx.Spec.Tags;
            // These tags mark rooms that furnish themselves, so HomeDrawerFurniture is skipped for
            // them.
            bool geoHost = ht.Contains("hall") || ht.Contains("stairs") || ht.Contains("authored")
                || ht.Contains("bedroom") || ht.Contains("kitchen") || ht.Contains("workshop")
                || ht.Contains("wine") || ht.Contains("utility");
            bool houseGym = ht.Contains("gym") || ht.Contains("bath") || ht.Contains("play");
            // Gym, bath and play rooms pass 0.7 to HomeDrawerFurniture; the others pass
            // OutpostWall.
            if (!geoHost)
                HomeDrawerFurniture(ctx, plan, size, houseGym ? .7f : OutpostWall);
            // Stairs are always built when tagged; otherwise they are a chance only in Large rooms
            // without ctx.HomeCeiling.
            if (ctx.Spec.Tags.Contains("stairs") || (size == TileSize.Large && !ctx.HomeCeiling && ctx.Chance(OutpostWall)))
                CarpetStairs(ctx, plan);
            // Small rooms never roll a high window.
            if (size != TileSize.Small && ctx.Chance(GreatRoomFurred)) BasementWindow(ctx, plan);
            WallOutlets(ctx, plan, size);
            // The working switch is tried only when none of these tags is present. Because of the
            // || short-circuit, RoomSwitch is never called otherwise, and a decorative SwitchPlate
            // is rolled whenever the working switch is skipped or finds no spot.
            bool centrepiece = true;
            foreach (string k in new[] { "authored", "stairs", "balcony", "tall",
                "speakerroom", "async", HomeEntranceTag, ChristmasTag, "homesunken", "homechasm", "pitroom", "fireroom", "sunkenlounge", "platformroom", "homelevels" })
                if (ctx.Spec.Tags.Contains(k)) centrepiece = false;
            if (!centrepiece || !RoomSwitch(ctx, plan))
                if (ctx.Chance(GreatRoomFurred))
                    SwitchPlate(ctx, plan, size);
            HomeThermostat(ctx, plan, size);
            CeilingDetails(ctx);
            // Wall details draw from their own random stream.
            ctx.OwnStream(4251259, () => HomeWallDetails(ctx, plan, size));
            // This closet door is built into a shift group variant rather than the static meshes.
            if (ctx.Chance(hall ? .08f : OutpostWall))
                ClosetDoor(ctx, plan, shift: true, variant: ctx.RangeInt(1, 3));

            // Runs last, after every call above that can create shift meshes.
            EnsureShiftGroups(ctx);
        }

        // A working light switch beside one of the room's doors: a marker on the wall at switch
        // height, facing out of it, that RoomLightSwitch turns into the ship's switch model once
        // the room is built. False when no door has a free spot beside it.
        static bool RoomSwitch(TileBuildContext ctx, WallPlan plan)
        {
            // Plate size and centre height come from RoomLightSwitch, so the claimed wall span
            // matches the model it later swaps in.
            float w = RoomLightSwitch.PlateW, h = RoomLightSwitch.PlateH, y = RoomLightSwitch.CentreY;
            foreach (WallFace f in plan.Faces)
                foreach (OpeningRecord o in f.Openings)
                {
                    if (o.Kind != OpeningKind.Door) continue;
                    // c is the door centre measured along the face.
                    float c = f.Lateral(o.Center);
                    // The plate sits 0.15 m clear of the door's edge, on whichever side is free.
                    foreach (float side in new[] { 1f, -1f })
                    {
                        // The plate centre is offset by half the door, 0.15 m and half the plate.
                        // For a 0.9 m door and a 0.08 m plate, that is 0.64 m either side of c.
                        // The +1 side is tried first.
                        float s = c + side * (o.Width / 2f + 0.15f + w / 2f);
                        // The 0.05 m margin keeps the plate clear of anything already claimed.
                        if (!plan.WallFree(f, s - w / 2f, s + w / 2f, y - h / 2f, y + h / 2f, 0.05f)) continue;
                        plan.ClaimWall(f, s - w / 2f, s + w / 2f, y - h / 2f, y + h / 2f);
                        GameObject marker = ctx.Child(RoomLightSwitch.MarkerName, f.Point(s, 0f, y));
                        // Points the marker's forward along the wall normal, out into the room.
                        marker.transform.localRotation = Quaternion.LookRotation(f.N);
                        marker.AddComponent<RoomLightSwitch>();
                        // Stops at the first free spot, so at most one switch is placed per room.
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// WallOutlets is always told the room is Large here, whatever the tile size.
        /// </summary>
        internal static void ApplyL0BalconyRoom(TileBuildContext ctx, WallPlan plan)
        {
            WallSpeaker(ctx, plan);
            if (ctx.Chance(SunPaintingChance))
                SunPainting(ctx, plan, 1.75f);
            WallOutlets(ctx, plan, TileSize.Large);
        }

        /// <summary>
        /// Same as the L0 balcony room, plus a 60% chance of a decorative switch plate.
        /// </summary>
        internal static void ApplySunkenRoom(TileBuildContext ctx, WallPlan plan)
        {
            WallSpeaker(ctx, plan);
            if (ctx.Chance(SunPaintingChance))
                SunPainting(ctx, plan, 1.75f);
            WallOutlets(ctx, plan, TileSize.Large);
            if (ctx.Chance(.6f))
                SwitchPlate(ctx, plan, TileSize.Large);
        }

        /// <summary>
        /// Adds ceiling fixtures and balcony details on top of the sunken-room set.
        /// </summary>
        internal static void ApplyBalconyRoom(TileBuildContext ctx, WallPlan plan)
        {
            WallSpeaker(ctx, plan);
            if (ctx.Chance(SunPaintingChance))
                SunPainting(ctx, plan, 1.75f);
            WallOutlets(ctx, plan, TileSize.Large);
            if (ctx.Chance(.6f))
                SwitchPlate(ctx, plan, TileSize.Large);
            CeilingDetails(ctx);
            HomeBalconyDetails(ctx, plan);
        }

        static void CeilingDetails(TileBuildContext ctx)
        {
            // Each fixture reserves its spot through CeilingSpot, so the two fixtures and any
            // earlier stair void never overlap.
            float H = ctx.H;
            // Smoke detector: a trim head with a blinking red LED on a light-only child object.
            if (ctx.Chance(.4f) && CeilingSpot(ctx, .5f, out var dsp))
            {
                // The body sits below a thin, wider flange flush with the ceiling.
                ctx.Mesh("home_trim").Cylinder(new Vector3(dsp.x, H - .045f, dsp.y), .075f, .045f, 18, false, true);
                ctx.Mesh("home_trim").Cylinder(new Vector3(dsp.x, H - .012f, dsp.y), .085f, .012f, 18, false, true);
                // The LED gets its own MeshBuilder rather than a shared mesh key, so it becomes a
                // separate mesh on the child object that LedBlink drives.
                var ledMesh = new MeshBuilder();
                ledMesh.Disc(dsp.x + ThermoD, dsp.y, H - .0465f, .006f, 8, true);
                var led = ctx.Child(SmokeLedName, Vector3.zero);
                var ledView = ctx.Child("Mesh_home_led_red", Vector3.zero, led);
                ledView.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(ledMesh.ToMesh(ctx.Root.name + "_SmokeLed"));
                ledView.AddComponent<MeshRenderer>();
                led.AddComponent<LedBlink>();
            }

            // Ceiling register in a trim frame.
            if (ctx.Chance(.5f) && CeilingSpot(ctx, .7f, out var sl))
            {
                // longSide swaps the register's half extents and its UV layout, so the texture
                // follows the long axis in both orientations.
                bool longSide = ctx.Chance(.5f);
                float hx = longSide ? TbSlab : ThermoW, hz = longSide ? ThermoW : TbSlab;
                // The frame is 0.02 m wider than the grille on every side and 0.016 m deep.
                ctx.Mesh("home_trim").SolidBox(new Vector3(sl.x, H - 0.008f, sl.y), new Vector3(2 * hx + .04f, .016f, 2 * hz + .04f), 0, 1, false, true);
                var reg = ctx.Mesh("home_register");
                if (longSide)
                    reg.Quad(new Vector3(sl.x - hx, H - .017f, sl.y - hz), new Vector3(sl.x - hx, H - .017f, sl.y + hz),
                        new Vector3(sl.x + hx, H - .017f, sl.y + hz), new Vector3(sl.x + hx, H - .017f, sl.y - hz), Vector3.down,
                        new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                else
                    reg.Quad(new Vector3(sl.x - hx, H - .017f, sl.y - hz), new Vector3(sl.x - hx, H - .017f, sl.y + hz),
                        new Vector3(sl.x + hx, H - .017f, sl.y + hz), new Vector3(sl.x + hx, H - .017f, sl.y - hz), Vector3.down,
                        new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
            }
        }

        // Picks a ceiling spot clear of other panel zones and registers it.
        static bool CeilingSpot(TileBuildContext ctx, float clear, out Vector2 p)
        {
            // Makes 12 tries at a random point kept 1.2 m inside the walls, each testing a square
            // of half-size clear against every recorded zone.
            for (int i = 0; i < 12; i++)
            {
                p = new Vector2(ctx.Range(-ctx.HalfW + 1.2f, ctx.HalfW - 1.2f),
                                ctx.Range(-ctx.HalfD + 1.2f, ctx.HalfD - 1.2f));
                var r = new Rect(p.x - clear, p.y - clear, 2 * clear, 2 * clear);
                bool cramp = false;
                foreach (var z in ctx.NoPanelZones)
                    if (z.Overlaps(r)) { cramp = true; break; }
                // Adding the square to NoPanelZones makes later CeilingSpot calls avoid it.
                if (!cramp) { ctx.NoPanelZones.Add(r); return true; }
            }
            // On failure, p is zero and the caller skips the fixture.
            p = default;
            return false;
        }

        // A door leaf in a trim frame with a handle or a knob; decoration only.
        internal static void FakeHouseDoor(TileBuildContext ctx, WallFace f, float s0)
        {
            // The leaf is 1.4 m wide and 3.1 m tall; the trim is 0.09 m wide and reaches 3.19 m,
            // matching ClosetDoor's dimensions. This method claims no wall or floor; the caller
            // owns s0.
            float s1 = s0 + 1.4f;
            FaceQuad(ctx.Mesh(ctx.Chance(.5f) ? HomeDoorKey : HomeLouverKey), f, s0, s1, 0, 3.1f, ThermoD, true);
            FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, s0 - .09f, s1 + .09f, 0, 3.1899998f, .09f, 0.025f);
            // The handle always sits 0.12 m in from the s1 edge.
            float hs = s1 - .12f;
            if (ctx.Chance(.5f))
                HouseHandle(ctx.Mesh(MetalKey), f, hs, 1.2337999f, ThermoD, true, -1, 1.35f);
            else
                ClosetKnob(ctx.Mesh(BrassKey), f, hs, 1.2337999f, ThermoD, 2.025f);
        }

        // A closet door on a free wall span, optionally as part of a shift group.
        static bool ClosetDoor(TileBuildContext ctx, WallPlan plan, bool shift = false, int variant = 0)
        {
            // Makes up to 10 tries. A null face ends the search at once, while a face without a
            // fitting span moves on to the next try.
            for (int tries = 0; tries < 10; tries++)
            {
                var f = PickFace(ctx, plan, 2.6f);
                if (f == null)
                    return false;
                // The 1.58 m span is the 1.4 m leaf plus 0.09 m of trim on each side, floor to
                // trim top.
                if (FindSpan(ctx, plan, f, 1.5799999f, 0, 3.1899998f, Tread, out float a0))
                {
                    // a1 is where the leaf starts, after the left trim.
                    float a1 = a0 + .09f, b1 = a1 + 1.4f;
                    // The floor strip in front of the door must be walkable, so no door opens
                    // behind placed furniture.
                    var door = WallPlan.FaceRect(f, a1 - .1f, b1 + .1f, CurbH, 1.1f);
                    if (ctx.Grid.IsWalkable(door))
                    {
                        plan.ClaimWall(f, a0, b1 + .09f, 0, 3.1899998f);
                        // Shifted doors leave the floor unreserved.
                        if (!shift) ctx.Grid.Mark(door, Cell.Reserved);
                        string hk = ctx.Chance(.5f) ? HomeDoorKey : HomeLouverKey;
                        // Shift doors put every mesh under the variant's shift meshes so the whole
                        // door can be swapped as a group.
                        var dm = shift ? ctx.ShiftMesh(variant, hk) : ctx.Mesh(hk);
                        var dt = shift ? ctx.ShiftMesh(variant, ctx.Biome.TrimKey) : ctx.Mesh(ctx.Biome.TrimKey);
                        var lm = shift ? ctx.ShiftMesh(variant, BrassKey) : ctx.Mesh(BrassKey);
                        FaceQuad(dm, f, a1, b1, 0, 3.1f, ThermoD, true);
                        FaceOutline(dt, f, a1 - .09f, b1 + .09f, 0, 3.1899998f, .09f, 0.025f);
                        // The handle goes 0.12 m from either edge. The direction passed to
                        // HouseHandle is -1 on the far half and 1 on the near half, so the lever
                        // points toward the door's centre.
                        float hs = ctx.Chance(.5f) ? b1 - .12f : a1 + .12f;
                        bool kind = ctx.Chance(.5f);
                        const float top = 1.2337999f;
                        var mm = shift ? ctx.ShiftMesh(variant, MetalKey) : ctx.Mesh(MetalKey);
                        // A stacked pair adds a second handle at 1.6 m, with chance WallBand.
                        foreach (float p in ctx.Chance(WallBand) ? new[] { top, 1.6f } : new[] { top }) // single handle or stacked pair
                            if (kind)
                                HouseHandle(mm, f, hs, p, ThermoD, true, hs > (a1 + b1) / 2 ? -1 : 1, 1.35f);
                            else
                                ClosetKnob(lm, f, hs, p, ThermoD, 2.025f);
                        return true;
                    }
                }
            }
            return false;
        }

        // A stair flight along one wall: solid steps, balusters, a newel post, a handrail and a
        // void above the top end.
        static bool CarpetStairs(TileBuildContext ctx, WallPlan plan)
        {
            float H = ctx.H;
            // Rounding up means the top step reaches the ceiling. For a 3 m ceiling and a 0.25 m
            // rise, that is 12 treads.
            int nTreads = Mathf.CeilToInt(H / RiseH);
            float span = nTreads * BeamT;
            // Makes up to 16 tries. A wall span that is not free or a floor claim that fails moves
            // to the next try; no face ends the search.
            for (int tries = 0; tries < 16; tries++)
            {
                var f = PickFace(ctx, plan, span + 1.4f, true);
                if (f == null)
                    return false;
                // Keeps GreatRoomFurred clear at each end of the face.
                float a0 = ctx.Range(GreatRoomFurred, f.Len - span - GreatRoomFurred);
                if (!plan.WallFree(f, a0, a0 + span, 0, H, TbSlab, .12f)) continue;
                var rect = WallPlan.FaceRect(f, a0 - .1f, a0 + span + .1f, PanelLift, 1.77f);
                // The floor is claimed before the wall, so a failed floor claim leaves the wall
                // untouched.
                if (!Claim(ctx, rect)) continue;
                plan.ClaimWall(f, a0, a0 + span, 0, H);
                float yaw = WallPlan.Yaw(f.A);
                var fm = ctx.Mesh(ctx.FloorKey);
                var dm = ctx.Mesh(ctx.Biome.TrimKey);
                var wm = ctx.Mesh(WoodKey);
                const float depth = .77f, railD = 1.4399999f;
                for (int i = 0; i < nTreads; i++)
                {
                    // The last step is clamped to H when nTreads * RiseH overshoots.
                    float riseTop = Mathf.Min((i + 1) * RiseH, H), c = a0 + (i + .5f) * BeamT;
                    // Each step is a solid block from the floor, 1.5 m deep and centred 0.77 m
                    // out, so its outer face is at 1.52 m.
                    fm.SolidBox(f.Point(c, depth, riseTop / 2), new Vector3(BeamT, riseTop, 1.5f), yaw, 1, true, false);
                    ctx.Collider(f.Point(c, depth, riseTop / 2), new Vector3(BeamT, riseTop, 1.5f), yaw);
                    // Trim panel on the open side of each step.
                    dm.SolidBox(f.Point(c, 1.54f, riseTop / 2), new Vector3(BeamT, riseTop, .04f), yaw, 1, false, false);
                    // Balusters go on every other step, and only where their 1 m top stays 0.1 m
                    // under the ceiling.
                    if (i % 2 == 0 && riseTop + 1f < H - .1f)
                        wm.Cylinder(f.Point(c, railD, riseTop), .025f, .95f, 8, false, false, 1f); // baluster
                }
                // Newel post at the foot of the open side.
                wm.SolidBox(f.Point(a0 + .08f, railD, .62f), new Vector3(.14f, 1.24f, .14f), yaw, 1, true, false);
                ctx.Collider(f.Point(a0 + .08f, railD, .62f), new Vector3(.14f, 1.24f, .14f), yaw);
                // Handrail following the stair profile, kept below the ceiling.
                const float rt = .06f;
                // The rail climbs RiseH for every BeamT, the same pitch as the steps, starting 1.2
                // m up. Its length along the wall is the smaller of the flight and the run that
                // climbs H - 1.15.
                float rAlong = Mathf.Min(span, (H - 1.15f) / RiseH * BeamT);
                var rail0 = f.Point(a0 + .08f, railD, 1.2f);
                var rail1 = f.Point(a0 + rAlong, railD, 1.2f + rAlong / BeamT * RiseH);
                Bar(wm, rail0, rail1, rt);
                // Void above the top end of the flight.
                float sx = Mathf.Max(a0, a0 + span - 3.2f);
                var vp = f.Point((sx + a0 + span) / 2, depth, H + GreatRoomFurred);
                ctx.Mesh(VoidKey).SolidBox(vp, new Vector3(a0 + span - sx, 1.24f, 1.6f), yaw, 1, false, true);
                // Recording the footprint plus 0.5 m at each end keeps CeilingSpot fixtures off
                // the stairwell.
                ctx.NoPanelZones.Add(WallPlan.FaceRect(f, a0 - .5f, a0 + span + .5f, 0, 2.1f));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exposes the square bar builder to other files.
        /// </summary>
        internal static void HandrailBar(MeshBuilder mb, Vector3 p0, Vector3 p1, float t) { Bar(mb, p0, p1, t); }

        /// <summary>
        /// Builds a square-section bar t wide from p0 to p1 out of four side quads. u is horizontal
        /// and perpendicular to the bar, and v is perpendicular to both.
        /// </summary>
        static void Bar(MeshBuilder mb, Vector3 p0, Vector3 p1, float t)
        {
            Vector3 ax = (p1 - p0).normalized;
            Vector3 u = Vector3.Cross(Vector3.up, ax).normalized * (t / 2);
            Vector3 v = Vector3.Cross(ax, u).normalized * (t / 2);
            // Each side quad gets its own outward normal.
            Vector3[] o = { -u - v, u - v, u + v, -u + v };
            for (int k = 0; k < 4; k++)
            {
                Vector3 c = o[k], nx = o[(k + 1) % 4];
                // The sum of two adjacent corner offsets points out through the middle of the side
                // between them.
                Vector3 n = (c + nx).normalized;
                mb.Quad(p0 + c, p1 + c, p1 + nx, p0 + nx, n,
                    Vector2.zero,
                    new Vector2(1, 0),
                    Vector2.one,
                    new Vector2(0, 1));
            }
        }

        // A high window strip on a perimeter wall.
        static bool BasementWindow(TileBuildContext ctx, WallPlan plan)
        {
            // WindowPass stays set only while the inner builder runs; finally clears it on every
            // return path, including a throw.
            plan.WindowPass = true;
            try { return BasementWindowInner(ctx, plan); }
            finally { plan.WindowPass = false; }
        }

        static bool BasementWindowInner(TileBuildContext ctx, WallPlan plan)
        {
            // The window strip is 0.5 m tall, with its top SkylightWell below the ceiling. It is
            // abandoned if its bottom would fall below BeamY0.
            float z0 = ctx.H - SkylightWell, z1 = z0 - .5f;
            if (z1 < BeamY0) return false;
            for (int tries = 0; tries < 8; tries++)
            {
                var f = PickFace(ctx, plan, 2.3f, true);
                if (f == null) return false;
                // The 1.44 m span is the 1.3 m glass plus 0.07 m of trim on each side.
                if (FindSpan(ctx, plan, f, 1.4399999f, z1 - .07f, z0 + .07f, TbSlab, out float a0))
                {
                    float a1 = a0 + .07f, a2 = a1 + 1.3f;
                    plan.ClaimWall(f, a0, a2 + .07f, z1 - .07f, z0 + .07f);
                    FaceQuad(ctx.Mesh(HomeWindowKey), f, a1, a2, z1, z0, .012f, true);
                    FaceOutline(ctx.Mesh(ctx.Biome.TrimKey), f, a1 - .07f, a2 + .07f, z1 - .07f, z0 + .07f, .07f, .03f);
                    // A centre mullion 2 × PanelLift wide sits at a1 + 0.65, the middle of the 1.3
                    // m glass.
                    FaceQuad(ctx.Mesh(ctx.Biome.TrimKey), f, a1 + .65f - PanelLift, a1 + .65f + PanelLift, z1, z0, PanelLift, false);
                    // Records the face and the claimed span in plan.Windows.
                    plan.Windows.Add((f, a0, a2 + .07f));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the face moved d along its normal. Only O, N, A, Len and Perimeter carry over;
        /// other fields keep their defaults.
        /// </summary>
        static WallFace Shifted(WallFace f, float d) =>
            new WallFace { O = f.O + f.N * d, N = f.N, A = f.A, Len = f.Len, Perimeter = f.Perimeter };

        /// <summary>
        /// Returns the first perimeter face whose normal has a dot product above 0.9 with n, or
        /// null when none match.
        /// </summary>
        static WallFace PerimFace(WallPlan plan, Vector3 n) =>
            plan.Faces.Find(f => f.Perimeter && Vector3.Dot(f.N, n) > .9f);

        static int HomeDetailTarget(TileBuildContext ctx)
        {
            var s = ctx.Spec;
            // A room counts as small when tagged so or when W × D is under 40.
            bool small = s.Tags.Contains("small") || s.W * s.D < 40f;
            if (s.Tags.Contains("hall"))
            {
                double r = ctx.Range(0f, 1f);
                // Halls get -1 half the time, 1 about 38% of the time and 2 about 12% of the time.
                return r < .5 ? -1 : r < .88f ? 1 : 2;
            }
            // Other rooms draw from RangeInt(1, 3) when small and RangeInt(3, 6) otherwise.
            return small ? ctx.RangeInt(1, 3) : ctx.RangeInt(3, 6);
        }
    }
}
