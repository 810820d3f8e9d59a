/*
 * Builds one furnished room of a tile through a TileBuildContext. SpeakerRoom lays out a mirror
 * wall over a counter, a hanging lamp with a fan rotor, three speakers linked by floor cables to a
 * wall switch, and a two-faced exit sign. It then calls SpeakerRoomFittings for wall bands,
 * slatted windows, cords, an openable cabinet, a whiteboard and chairs. Most geometry goes to mesh
 * builders fetched by material key. The rotor, the cabinet and each speaker's audio become their
 * own child objects with components attached. Floor areas under fixed pieces are marked Blocked on
 * ctx.Grid, and positions are local to the tile centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        private static void SpeakerRoom(TileBuildContext ctx)
        {
            // Floor keeps x and z but sets y to 0.017, the same height the cable sampler clamps
            // to, so cable endpoints passed through it lie on the floor.
            Vector3 Floor(Vector3 bx) => new Vector3(bx.x, 17f / 1000f, bx.z);
            float b = ctx.H; float c = ctx.HalfW; float d = ctx.HalfD;
            // f is the -x wall's inner face, 0.1 in from -HalfW; the mirror spans z from g to h
            // and y from i = 0.65 to j = 3.5. With HalfD = 8, for example, g is -6.8.
            float e = 1f / 10f; float f = -c + e; float g = (-d + (6f / 5f));
            float h = d - PlatX; float i = 13f / 20f; float j = 35f / 10f;

            ctx.Mesh("speaker_mirror").Quad(                                     // mirror panel on the platform wall
                new Vector3(f + (3f / 250f), i, g), new Vector3(f + (3f / 250f), j, g), new Vector3(f + (3f / 250f), j, h), new Vector3(f + (3f / 250f), i, h),
                Vector3.right, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            MeshBuilder mt = ctx.Mesh(MetalKey);
            // Frame bars stand 0.015 off the wall, just proud of the mirror at 0.012: the top bar
            // spans the mirror depth plus 0.04, and the side bars sit at g - 0.012 and h + 0.012,
            // running from i to j.
            mt.SolidBox(new Vector3(f + (3f / 200f), j + (3f / 250f), (g + h) / 2f), new Vector3(3f / 100f, 3f / 125f, h - g + 0.04f), 0f, 1f);
            mt.SolidBox(new Vector3(f + (3f / 200f), (i + j) / 2f, g - (3f / 250f)), new Vector3(3f / 100f, j - i, 3f / 125f), 0f, 1f);
            mt.SolidBox(new Vector3(f + (3f / 200f), (i + j) / 2f, h + (3f / 250f)), new Vector3(3f / 100f, j - i, 3f / 125f), 0f, 1f);
            MeshBuilder tdMat = ctx.Mesh(ctx.Biome.TrimKey);
            tdMat.SolidBox(new Vector3(f + (2f / 25f), i - ThermoD, (g + h) / 2f), new Vector3(2f / 12.5f, 7f / 100f, h - g + (1f / 5f)), 0f, 1f);   // trim ledge under the mirror
            // This box fills from the floor up to the ledge's underside, i - 0.07 = 0.58 tall and
            // centred at half that height, so the ledge reads as a solid counter.
            tdMat.SolidBox(new Vector3(f + 0.04f, (i - (7f / 100f)) / 2f, (g + h) / 2f), new Vector3(2f / 25f, i - (7f / 100f), h - g + (1f / 5f)), 0f, 1f);
            // One collider covers the whole counter from the floor to height i, rather than one
            // per box.
            ctx.Collider(new Vector3(f + (2f / 25f), i / 2f, (g + h) / 2f), new Vector3(2f / 12.5f, i, h - g + (1f / 5f)));

            // Blocks a 0.5-wide strip along the -x wall that reaches 0.2 past the counter at each
            // end, so grid-based placement keeps clear of it.
            ctx.Grid.Mark(Rect.MinMaxRect(f, g - (1f / 5f), f + (1f / 2f), h + (1f / 5f)), Cell.Blocked);
            Vector3 lamp = new Vector3(TbSlab, 0f, TbSlab);                                 // hanging lamp with the fan rotor
            // The lamp stack hangs from ceiling height b: a 0.5 rod, then cylinders, with the
            // rotor hub 0.8 below the ceiling.
            mt.Tube(new Vector3(lamp.x, b, lamp.z), new Vector3(lamp.x, b - (1f / 2f), lamp.z), 9f / 200f, 12, true);
            ctx.Mesh(MetalKey).Cylinder(new Vector3(lamp.x, b - PanelLift, lamp.z), 4f / 25f, PanelLift, 16, false, true);
            ctx.Mesh(MetalKey).Cylinder(new Vector3(lamp.x, b - (37f / 50f), lamp.z), 19f / 100f, 1f / 5f, 24, true, true);
            ctx.Mesh(MetalKey).Cylinder(new Vector3(lamp.x, b - (11f / 20f), lamp.z), 4f / 25f, 1f / 20f, 20, true, true);
            BuildFanRotor(ctx, new Vector3(lamp.x, b - (4f / 5f), lamp.z));

            // Spots are (x, z) floor positions; their order fixes the cable chain below, since
            // jacks[0] to jacks[2] follow it.
            Vector2[] speakers = { new Vector2((-31f / 10f), -2f), new Vector2(12f / 5f, 23f / 10f), new Vector2(16f / 5f, -5f) };
            List<Vector3> jacks = new List<Vector3>();

            foreach (Vector2 sp in speakers)
            {
                Vector2 toFan = new Vector2(0f, -1f / 2f) - sp;
                // Yaw turns each speaker to face the floor point (0, -0.5): Atan2(x, z) measures
                // from +z toward +x, matching Unity's yaw. For the speaker at (-3.1, -2), toFan is
                // (3.1, 1.5) and the yaw is about 64 degrees.
                float yaw = Mathf.Atan2(toFan.x, toFan.y) * Mathf.Rad2Deg;
                FurniturePiece piece = SpeakerPieces.PASpeaker(ctx, true, false);
                Matrix4x4 w = FurnitureFactory.PlaceFixed(ctx, piece, sp, yaw, 0f, true);
                // The cable socket is CableBack scaled by 1.35, taken through the placement matrix
                // w, so the cable starts behind the speaker whatever its yaw.
                jacks.Add(w.MultiplyPoint3x4(SpeakerPieces.CableBack * (27f / 20f)));
                foreach (FurniturePiece.Marker m in piece.Markers)
                {
                    // Only markers named speaker_audio get a sound source, at the marker's
                    // transformed position; a piece without such a marker gets no audio.
                    if (m.Name == "speaker_audio")
                    {
                        AddRoomSpeakerAudio(ctx, w.MultiplyPoint3x4(m.Pos));
                    }
                }
            }

            Vector3 play = new Vector3(c - e - PanelLift, DivingRimH, -6.8f);                // play switch
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(play + Vector3.left * (1f / 100f), new Vector3(PanelLift, CurbT, 9f / 100f), 0f, 1f);
            // Seeding from the spec name makes each cable's sideways bend repeatable for that
            // name; each Cable call draws one number, so changing the order or count of calls
            // shifts every later cable.
            System.Random rng = new System.Random(ctx.Spec.Name.GetHashCode());
            void Cable(Vector3 a, Vector3 aw)                                                // drooping cable that skims the floor
            {
                Vector3 dir = aw - a;
                // The offset is horizontal and perpendicular to the run, with a random size in
                // [-1.2, 1.2) scaled down for runs shorter than 6: a run 3 long gets at most ±0.6.
                // A vertical or zero-length run gives a zero cross product and so no offset.
                Vector3 off = Vector3.Cross(Vector3.up, dir).normalized * ((float)rng.NextDouble() * (12f / 5f) - (6f / 5f)) * Mathf.Min(1f, dir.magnitude / 6f);
                Vector3 c1 = Vector3.Lerp(a, aw, TbSlab) + off;
                // c2 takes the offset with the opposite sign, scaled by GreatRoomFurred, so for a
                // positive factor the two control points bend to opposite sides.
                Vector3 c2 = Vector3.Lerp(a, aw, SkylightWell) - off * GreatRoomFurred;
                List<Vector3> pts = new List<Vector3> { a };
                // Samples the cubic Bezier at 18 even steps, 19 points with a; each y is raised to
                // at least 0.017 so no part of the cable sinks below the floor.
                for (int q = 1; q <= 18; q++) { float t = q / 18f; float u = 1f - t; Vector3 v = u * u * u * a + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * aw; v.y = Mathf.Max(17f / 1000f, v.y); pts.Add(v); }
                ctx.Mesh("furn_rubber").SweepTube(pts, 2f / 125f, 8, true, true);
            }
            // Only the first cable starts at a jack's real height; the later links run floor to
            // floor and end PanelLift west of the switch.
            Cable(jacks[0], Floor(jacks[1]));
            Cable(Floor(jacks[1]), Floor(jacks[2]));
            Cable(Floor(jacks[2]), new Vector3(play.x - PanelLift, 17f / 1000f, play.z));
            // A straight lead rises from that floor point to 0.03 west of the switch centre.
            ctx.Mesh("furn_rubber").Tube(new Vector3(play.x - PanelLift, 17f / 1000f, play.z), play + Vector3.left * (3f / 100f), 2f / 125f, 6, true);

            float rimZ = d - e; Vector3 exit = new Vector3(-3.5f, 3.95f, rimZ - DivingRimH);   // exit sign on two hangers
            foreach (float dx in new float[] { -11f / 50f, 11f / 50f })
            {
                // Each hanger runs from the wall face at rimZ to exit.z + 0.06, the back face of
                // the 0.12-deep sign.
                mt.Tube(new Vector3(exit.x + dx, exit.y + (3f / 50f), rimZ), new Vector3(exit.x + dx, exit.y + (3f / 50f), exit.z + (3f / 50f)), 1f / 125f, 6, true);
                // A small plate at the wall end of each hanger, set DecalLift off the wall.
                mt.SolidBox(new Vector3(exit.x + dx, exit.y + (3f / 50f), rimZ - DecalLift), new Vector3(1f / 20f, 1f / 20f, 1f / 100f), 0f, 1f);
            }
            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(exit, new Vector3(33f / 50f, 7f / 25f, 3f / 25f), 0f, 1f, true, true);
            foreach (float side in new float[] { -1f, 1f })
            {
                // Each face sits 0.062 from the centre, 0.002 proud of the box; the x corners swap
                // with side so each quad winds toward its own normal, back for -1 and forward for
                // +1.
                float frontZ = exit.z + side * (31f / 500f);
                ctx.Mesh("feat_exit").Quad(
                    new Vector3(exit.x - side * TbSlab, exit.y - (3f / 25f), frontZ), new Vector3(exit.x - side * TbSlab, exit.y + (3f / 25f), frontZ),
                    new Vector3(exit.x + side * TbSlab, exit.y + (3f / 25f), frontZ), new Vector3(exit.x + side * TbSlab, exit.y - (3f / 25f), frontZ),
                    side < 0f ? Vector3.back : Vector3.forward, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            }

            ctx.Mesh(ctx.Biome.TrimKey).SolidBox(new Vector3(-4f / 5f, 8f / 5f, rimZ - (1f / 125f)), new Vector3(3f / 25f, 19f / 100f, 2f / 125f), 0f, 1f);

            SpeakerRoomFittings(ctx);
        }

        private static void AddRoomSpeakerAudio(TileBuildContext ctx, Vector3 at)
        {
            // The audio host is a child object at the marker point; RoomSpeakerSync and
            // AudioOcclusion are then attached to or registered with this object.
            GameObject go = ctx.Child("RoomSpeakerAudio", at, null, 0);
            AudioSource src = go.AddComponent<AudioSource>();
            // With playOnAwake off, the looping source stays silent until other code starts it.
            src.playOnAwake = false;
            src.loop = true;
            // Fully 3D: full volume within 3, logarithmic falloff out to 32 and no Doppler pitch
            // shift. Priority 160 ranks below Unity's default of 128, so these sources are dropped
            // first when voices run short.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 3f;
            src.maxDistance = 32f;
            src.dopplerLevel = 0f;
            src.spread = 40f;
            src.priority = 160;
            go.AddComponent<RoomSpeakerSync>();
            AudioOcclusion.Add(go);
        }

        private static void BuildFanRotor(TileBuildContext ctx, Vector3 at)
        {
            // The root sits at the given point and all rotor geometry is built around its local
            // zero, so any rotation of the root turns hub and blades together about the lamp axis.
            GameObject root = ctx.Child(FanRotorName, at, null, 0);
            FurniturePiece fan = new FurniturePiece("fan_rotor");
            fan.Cylinder(FanMetal, new Vector3(0f, -0.05f, 0f), ThermoW, 0.07f, 24, true, true);
            fan.Cylinder("speaker_cab", new Vector3(0f, -0.06f, 0f), 0.11f, 0.075f, 20, true, true);
            // Eight blades at 45-degree steps; cant applies a 6-degree turn about the blade's own
            // long axis before the yaw, pitching each blade. A blade is 2.1 long and centred 1.22
            // out, so it spans 0.17 to 2.27, and the tip block at 2.29 caps it.
            for (int i = 0; i < 8; i++)
            {
                Quaternion r = Quaternion.Euler(0f, i * 45f, 0f);
                Quaternion cant = r * Quaternion.Euler(6f, 0f, 0f);
                fan.Top(FanMetal, r * new Vector3(1.22f, -0.03f, 0f), new Vector3(2.1f, 0.045f, ThermoW), PanelLift, cant);
                fan.Top("speaker_cab", r * new Vector3(2.29f, -0.03f, 0f), new Vector3(0.09f, 0.06f, 0.19f), 0.015f, cant);
            }
            // One child mesh per material key in the piece; names carry the tile root's name and
            // the key, so each mesh gets a distinct name.
            foreach (KeyValuePair<string, MeshBuilder> kv in fan.Parts)
            {
                GameObject child = ctx.Child("Mesh_" + kv.Key, Vector3.zero, root, 0);
                child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_FanRotor_" + kv.Key));
                child.AddComponent<MeshRenderer>();
            }
            root.AddComponent<FanSpin>();
        }

        private static void SpeakerRoomFittings(TileBuildContext ctx)
        {
            float h = ctx.H; float halfW = ctx.HalfW; float halfD = ctx.HalfD;
            // The 0.1 inset puts fz, ex, wx and nz on the inner faces of the +z, +x, -x and -z
            // walls.
            float inset = 1f / 10f; float fz = halfD - inset; float ex = halfW - inset; float wx = -halfW + inset; float nz = -halfD + inset;
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            MeshBuilder metal = ctx.Mesh(MetalKey);
            MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
            wall.SolidBox(new Vector3(0f, 23f / 5f, fz - 3f / 100f), new Vector3(2f * halfW - 2f * inset, 1f / 20f, 3f / 50f), 0f, 1f);   // wall band running round the room
            wall.SolidBox(new Vector3(0f, 23f / 5f, nz + 3f / 100f), new Vector3(2f * halfW - 2f * inset, 1f / 20f, 3f / 50f), 0f, 1f);
            // The ±x bands are 0.12 shorter than the inner depth, so they end against the
            // 0.06-deep ±z bands instead of overlapping them.
            wall.SolidBox(new Vector3(ex - 3f / 100f, 23f / 5f, 0f), new Vector3(3f / 50f, 1f / 20f, 2f * halfD - 2f * inset - 3f / 25f), 0f, 1f);
            wall.SolidBox(new Vector3(wx + 3f / 100f, 23f / 5f, 0f), new Vector3(3f / 50f, 1f / 20f, 2f * halfD - 2f * inset - 3f / 25f), 0f, 1f);
            // void windows: trim frame, void pane and 12 blind slats each
            foreach (float wxp in new float[] { -3f / 5f, 34f / 10f })
            {
                trim.SolidBox(new Vector3(wxp, 111f / 20f, fz - 3f / 250f), new Vector3(27f / 25f, 29f / 50f, 3f / 125f), 0f, 1f); // thin trim frame
                // Layers step into the room: frame face at fz - 0.012, pane at fz - 0.026, slats
                // at fz - 0.032 and the centre rod at fz - 0.04.
                ctx.Mesh(VoidKey).SolidBox(new Vector3(wxp, 111f / 20f, fz - 13f / 500f), new Vector3(1f, 1f / 2f, 2f / 500f), 0f, 1f);
                for (int i = 0; i < 12; i++)
                {
                    // Slat centres split the 0.5-tall pane, 5.3 to 5.8, into 12 equal bands: i = 0
                    // gives about 5.321 and i = 11 about 5.779.
                    float sy = 53f / 10f + (i + 1f / 2f) * (1f / 2f) / 12f;
                    metal.SolidBox(new Vector3(wxp, sy, fz - 8f / 250f), new Vector3(1f, 7f / 500f, 11f / 500f), 0f, 1f);
                }
                metal.SolidBox(new Vector3(wxp, 111f / 20f, fz - 0.04f), new Vector3(2f / 125f, 1f / 2f, PanelLift), 0f, 1f);
            }
            // pull switch and its cord
            float cordZ = fz - 3f / 100f;
            float switchX = SwitchScale;
            float switchTop = 21f / 4f;
            float cordX = 47f / 20f;
            // The switch rod drops from ceiling height h to just above the switch box at
            // switchTop.
            metal.Tube(new Vector3(switchX, h, cordZ), new Vector3(switchX, switchTop + 3f / 50f, cordZ), 9f / 500f, 8, true);
            trim.SolidBox(new Vector3(switchX, switchTop, fz - ThermoD), new Vector3(3f / 25f, 3f / 25f, 7f / 100f), 0f, 1f);
            List<Vector3> cord = new List<Vector3> { new Vector3(switchX + 3f / 50f, switchTop, cordZ) };
            for (int i = 0; i <= 8; i++)
            {
                // A quarter arc of radius TbSlab: a = 0 gives (cordX - f, switchTop), level with
                // the cord's start, and a = pi/2 gives (cordX, switchTop - f), so the cord turns
                // from horizontal to straight down before its last point at 4.1.
                float a = i / 8f * Mathf.PI / 2f;
                float f = TbSlab;
                cord.Add(new Vector3(cordX - f + Mathf.Sin(a) * f, switchTop - f + Mathf.Cos(a) * f, cordZ));
            }
            cord.Add(new Vector3(cordX, 41f / 10f, cordZ));
            metal.SweepTube(cord, 9f / 500f, 8, true, false);
            // The pull knob hangs at 3.98, just below where the cord ends.
            trim.SolidBox(new Vector3(cordX, 199f / 50f, fz - 3f / 100f), new Vector3(7f / 100f, 11f / 50f, 3f / 50f), 0f, 1f);
            // Each value in this loop is used as the y of a bracket at the switch's x.
            foreach (float baseX in new float[] { Ridge, 23f / 4f })
                metal.SolidBox(new Vector3(switchX, baseX, fz - PanelLift), new Vector3(3f / 50f, 0.025f, 0.04f), 0f, 1f);
            metal.SolidBox(new Vector3(7f / 4f, switchTop, fz - PanelLift), new Vector3(0.025f, 3f / 50f, 0.04f), 0f, 1f);
            // red jack cable from the west wall over to a wall box
            float jz = fz - PanelLift;
            float wcx = wx + 1f / 20f;
            float boxX = -13f / 10f;
            float boxY = 33f / 10f;
            List<Vector3> jack = new List<Vector3>();
            jack.Add(new Vector3(wcx, h, jz));
            jack.Add(new Vector3(wcx, 87f / 20f, jz));
            const float jr0 = CurbH;
            // Both arc loops start at i = 1 because i = 0 would repeat the point just added; this
            // arc turns the cable from falling to running +x and ends at (wcx + jr0, 4.35 - jr0).
            for (int i = 1; i <= 6; i++)
            {
                float a = i / 6f * Mathf.PI / 2f;
                jack.Add(new Vector3(wcx + jr0 - Mathf.Cos(a) * jr0, 87f / 20f - Mathf.Sin(a) * jr0, jz));
            }
            // jz1 is a height: the horizontal run toward the box sits at y 4.2.
            float jz1 = 21f / 5f;
            jack.Add(new Vector3(boxX - WallBand, jz1, jz));
            const float jr1 = WallBand;
            // The second arc is centred at (boxX - jr1, jz1 - jr1); it turns the run from +x to
            // straight down and ends on x = boxX.
            for (int i = 1; i <= 6; i++)
            {
                float a = i / 6f * Mathf.PI / 2f;
                jack.Add(new Vector3(boxX - jr1 + Mathf.Sin(a) * jr1, jz1 - jr1 + Mathf.Cos(a) * jr1, jz));
            }
            jack.Add(new Vector3(boxX, boxY + 13f / 100f, jz));
            ctx.Mesh("speaker_jack_red").SweepTube(jack, 3f / 250f, 6, true, true);
            // Clips hold the horizontal run at height jz1.
            foreach (float hx in new float[] { -22f / 5f, -16f / 5f, -2f })
                metal.SolidBox(new Vector3(hx, jz1, fz - 3f / 200f), new Vector3(0.025f, 1f / 20f, ThermoD), 0f, 1f);
            metal.SolidBox(new Vector3(boxX, boxY + DivingRimH, fz - 3f / 200f), new Vector3(1f / 20f, 0.025f, ThermoD), 0f, 1f);
            trim.SolidBox(new Vector3(boxX, boxY, fz - 3f / 100f), new Vector3(CurbT, 1f / 5f, 3f / 50f), 0f, 1f);

            trim.SolidBox(new Vector3(boxX, boxY + 1f / 25f, fz - 13f / 200f), new Vector3(11f / 100f, 2f / 25f, 3f / 250f), 0f, 1f);
            ctx.Mesh("speaker_mirror").SolidBox(new Vector3(boxX, boxY - 1f / 20f, fz - 33f / 500f), new Vector3(1f / 10f, 3f / 50f, 3f / 200f), 0f, 1f);

            // openable cabinet, whiteboard, chairs
            OpenableCabinet(ctx, new Vector3(87f / 20f, 0f, fz - PanelLift), Vector3.back);
            // Yaw arguments to PlaceFixed here are degrees, as with the speakers.
            FurnitureFactory.PlaceFixed(ctx, Whiteboard(), new Vector2(51f / 20f, fz - 11f / 20f), 195, 0f, true);
            FurnitureFactory.PlaceFixed(ctx, FoldingChair(true), new Vector2(279f / 50f, fz - 11f / 20f), 268, 0f, true);
            FurnitureFactory.PlaceFixed(ctx, FoldingChair(true), new Vector2(547f / 100f, fz - 1f / 2f), 272, 0f, true);
            FurnitureFactory.PlaceFixed(ctx, FoldingChair(false), new Vector2(wx + GreatRoomFurred, Ridge), -90, 0f, true);
            // Blocks the +x end of the +z wall, 1.2 deep, covering the cabinet, whiteboard and
            // first two chairs, plus a 1.2-wide strip on the -x wall.
            ctx.Grid.Mark(Rect.MinMaxRect(1.6f, fz - 1.2f, ex, fz), Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(wx, 29f / 5f, wx + 1.2f, 7f), Cell.Blocked);
        }

        private static void OpenableCabinet(TileBuildContext ctx, Vector3 origin, Vector3 normal)
        {
            // cabinet carcass with two hinged doors, each with a pull handle and an interact trigger
            const string body = "sync_white";
            // The carcass uses the tile root's layer; the doors below use layer 0 apart from their
            // interact triggers.
            GameObject box = ctx.Child("FF3Cabinet", origin, null, ctx.Root.layer);
            box.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);   // +z is the front, flush to the wall plane
            Dictionary<string, MeshBuilder> parts = new Dictionary<string, MeshBuilder>();
            // Gets or creates one builder per material key, so all boxes of one key merge into one
            // mesh.
            MeshBuilder M(string key) => parts.TryGetValue(key, out MeshBuilder b) ? b : parts[key] = new MeshBuilder();
            // Each board adds its box to the body mesh and its own BoxCollider child with the same
            // centre and size.
            void Board(Vector3 bc, Vector3 size)
            {
                M(body).SolidBox(bc, size, 0f, 1f, true, true);
                GameObject col = new GameObject("Col_Clear") { layer = ctx.Root.layer };
                col.transform.SetParent(box.transform, false);
                col.transform.localPosition = bc;
                col.AddComponent<BoxCollider>().size = size;
            }
            foreach (float ex in new float[] { -37f / 50f, 37f / 50f })                      // side panels
                Board(new Vector3(ex, 5f / 4f, SyncColumn), new Vector3(2f / 100f, 23f / 10f, 18f / 25f));
            Board(new Vector3(0f, 239f / 100f, SyncColumn), new Vector3(3f / 2f, 2f / 100f, 18f / 25f));   // ceiling
            Board(new Vector3(0f, 11f / 100f, SyncColumn), new Vector3(3f / 2f, 2f / 100f, 18f / 25f));    // floor closing the carcass
            Board(new Vector3(0f, 5f / 4f, 1f / 100f), new Vector3(3f / 2f, 23f / 10f, 2f / 100f));        // back panel against the wall
            float railZ = 13f / 10f;
            Board(new Vector3(0f, railZ - 1f / 100f, SyncColumn), new Vector3(73f / 50f, 2f / 100f, 34f / 50f));   // middle shelf
            M(GapKey).SolidBox(new Vector3(0f, 5f / 100f, GutterDepth), new Vector3(73f / 50f, 1f / 10f, 33f / 50f), 0f, 1f); // dark gap under the carcass
            M(body).SolidBox(new Vector3(0f, 121f / 50f, SyncColumn), new Vector3(38f / 25f, 1f / 25f, 37f / 50f), 0f, 1f); // top band
            // Each leaf is half the 1.5 width less a gap on both sides, 0.742 wide, and 2.292
            // tall.
            const float thick = 3f / 200f, gap = 1f / 250f;
            float leafW = 3f / 4f - 2f * gap;
            float leafH = 23f / 10f - 2f * gap;
            int cabIL = LayerMask.NameToLayer("InteractableObject");
            for (int side = 0; side < 2; side++)
            {
                bool right = side == 1;
                float s = right ? -1f : 1f;                                                  // hinge sign
                GameObject hingeGo = new GameObject("CabinetDoorLocker" + (right ? "R" : "")) { layer = 0 };
                hingeGo.transform.SetParent(box.transform, false);
                // Hinges sit at x = ∓0.746 on the carcass front plane, z 0.72 plus half a leaf
                // thickness. With s, the left leaf runs from -0.746 to -0.004 and the right
                // mirrors it, leaving 0.008 at the centre.
                hingeGo.transform.localPosition = new Vector3(right ? 3f / 4f - gap : -3f / 4f + gap, 0f, 18f / 25f + thick / 2f);
                GameObject swing = new GameObject("Hinge") { layer = 0 };
                swing.transform.SetParent(hingeGo.transform, false);
                GameObject doorSlot = new GameObject("Slab") { layer = 0 };
                doorSlot.transform.SetParent(swing.transform, false);
                // The swing moves +thick/2 and the slab moves back -thick/2, so the leaf stays
                // centred on the hinge object while the swing's pivot lies on the leaf's front
                // face at the hinge edge.
                swing.transform.localPosition = new Vector3(0f, 0f, thick / 2f);
                doorSlot.transform.localPosition = new Vector3(0f, 0f, -thick / 2f);
                MeshBuilder doorM = new MeshBuilder(), doorL = new MeshBuilder();
                // The leaf's bottom is at 0.104 (0.1 plus the gap) and its top at 2.396.
                Vector3 leafC = new Vector3(s * leafW / 2f, 1f / 10f + gap + leafH / 2f, 0f);
                doorM.SolidBox(leafC, new Vector3(leafW, leafH, thick), 0f, 1f, true, true);
                // The pull sits 0.06 in from the leaf's free edge, on its front face.
                float pullX = s * (leafW - 3f / 50f); float pullY = SwitchScale; float pullZ = thick / 2f;
                // pull handle: two mounting stubs and the grip
                foreach (float hy in new float[] { pullY - 9f / 100f, pullY + 9f / 100f })
                    doorL.SolidBox(new Vector3(pullX, hy, pullZ + 9f / 500f), new Vector3(7f / 500f, 7f / 500f, 9f / 250f), 0f, 1f, true, true);
                doorL.SolidBox(new Vector3(pullX, pullY, pullZ + 0.04f), new Vector3(2f / 125f, 7f / 25f, 7f / 500f), 0f, 1f, true, true);
                foreach (KeyValuePair<string, MeshBuilder> kv in new[] { new KeyValuePair<string, MeshBuilder>(body, doorM), new KeyValuePair<string, MeshBuilder>(MetalKey, doorL) })
                {
                    GameObject child = new GameObject("Mesh_" + kv.Key) { layer = 0 };
                    child.transform.SetParent(doorSlot.transform, false);
                    // Mesh names include the side index, so the two doors' meshes get different
                    // names.
                    child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_FF3CabDoor" + side + kv.Key));
                    child.AddComponent<MeshRenderer>();
                }
                BoxCollider slabCol = doorSlot.AddComponent<BoxCollider>();
                slabCol.center = leafC;
                slabCol.size = new Vector3(leafW, leafH, thick);

                // NameToLayer returns -1 for an undefined layer; layer 9 is used then.
                GameObject interact = new GameObject("DoorInteract") { layer = cabIL >= 0 ? cabIL : 9 }; // child of the slab; just the interact trigger collider
                interact.transform.SetParent(doorSlot.transform, false);
                interact.transform.localPosition = leafC;                              // follows the hinge at the door's centre
                // Unity throws when assigning an undefined tag, so the failure is ignored and the
                // trigger keeps its default tag.
                try { interact.tag = "InteractTrigger"; } catch (Exception) { }
                BoxCollider trigger = interact.AddComponent<BoxCollider>(); trigger.isTrigger = true;
                trigger.size = new Vector3(leafW, leafH, thick + TbSlab);                  // a little deeper than the door for a reliable hit
                // HomeDoor is added to the hinge object after its swing, slab, collider and
                // trigger children exist.
                hingeGo.AddComponent<HomeDoor>();
            }
            // Carcass meshes are built only after every board and the gap box have been added, so
            // each key yields one merged mesh.
            foreach (KeyValuePair<string, MeshBuilder> kv in parts)
            {
                GameObject child = new GameObject("Mesh_" + kv.Key) { layer = ctx.Root.layer };
                child.transform.SetParent(box.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_FF3Cab" + kv.Key));
                child.AddComponent<MeshRenderer>();
            }
            Transform parent = ctx.Root.transform;
            // si runs across both loops, and CupboardSpots rises once per point, four in all.
            int si = 0;
            // There are two spots on the carcass floor and two on the middle shelf, and si
            // alternates Small and General, so each level gets one of each. Points go from box space
            // to world space and then into the root's local space, because the box is rotated.
            foreach (float top in new float[] { 3f / 25f, railZ })
                foreach (float x in new float[] { -3f / 8f, 3f / 8f })
                { Vector3 w = box.transform.TransformPoint(new Vector3(x, top + 3f / 100f, SyncColumn)); ctx.AddScrapPoint(parent.InverseTransformPoint(w), si++ % 2 == 0 ? ScrapKind.Small : ScrapKind.General, true, 3f / 2f); ctx.CupboardSpots++; }
        }

        private static FurniturePiece Whiteboard()
        {
            FurniturePiece piece = new FurniturePiece("ff3_whiteboard");
            piece.Top("home_trim", new Vector3(0f, 27f / 20f, 0f), new Vector3(6f / 5f, L0SoffitDrop, 1f / 40f), 4f / 1000f);
            // The loop value z is used as a y: bars at 0.925 and 1.775 frame the panel centred at
            // 1.35, with uprights at x ±0.6.
            foreach (float z in new float[] { 37f / 40f, 71f / 40f })
                piece.Top(MetalKey, new Vector3(0f, z, 0f), new Vector3(123f / 100f, 1f / 40f, ThermoD), 4f / 1000f);
            foreach (float x in new float[] { -3f / 5f, 3f / 5f })
                piece.Top(MetalKey, new Vector3(x, 27f / 20f, 0f), new Vector3(1f / 40f, 44f / 50f, ThermoD), 4f / 1000f);
            // A tray 0.04 in front at height 0.895, with a block resting on it at x WallBand.
            piece.Top(MetalKey, new Vector3(0f, 179f / 200f, 0.04f), new Vector3(6f / 5f, 3f / 200f, 7f / 100f), VoidLift);
            piece.Top("speaker_cab", new Vector3(WallBand, 91f / 100f, 0.04f), new Vector3(2f / 25f, PanelLift, 3f / 100f), VoidLift);
            // Each side gets a leg from 0.08 to 1.675, a foot rod along z at 0.07 and two rubber
            // feet at z ±0.28.
            foreach (float lx in new float[] { -16f / 25f, 16f / 25f })
            {
                piece.Rod(MetalKey, new Vector3(lx, 2f / 25f, 0f), new Vector3(lx, 67f / 40f, 0f), 2f / 125f);
                piece.Rod(MetalKey, new Vector3(lx, 7f / 100f, -3f / 10f), new Vector3(lx, 7f / 100f, TbSlab), 2f / 125f);
                foreach (float fz in new float[] { -7f / 25f, 7f / 25f })
                    piece.Cylinder("furn_rubber", new Vector3(lx, 0f, fz), 3f / 100f, 1f / 20f, 10);
            }
            // cross bar between the legs
            piece.Rod(MetalKey, new Vector3(-16f / 25f, DivingRimH, 0f), new Vector3(16f / 25f, DivingRimH, 0f), 3f / 250f);
            // Two colliders: one around the board and one covering the lower frame and feet.
            piece.Collide(new Vector3(0f, 27f / 20f, 0f), new Vector3(13f / 10f, L0SoffitDrop, 2f / 25f), 0f);
            piece.Collide(new Vector3(0f, Tread, 0f), new Vector3(13f / 10f, 4f / 5f, GreatRoomFurred), 0f);
            return piece;
        }
    }
}
