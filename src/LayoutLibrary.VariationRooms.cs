/*
 * Builds the room templates as TileSpec lists: lounge rooms after reference photos, a basement
 * stair room, the variation set of tall, court and house-style rooms, and volume rooms with
 * daises, sunken floors and benches. Each list method creates a room through Room or Var, tags it,
 * fills its doors, interior walls, blocks, platforms, soffits, holes and vents, and adds it to a
 * new list that it returns. L0Basement and VariationRooms take a BiomeDef and derive each room's
 * Look from it through biome.With. Arched and the local helpers inside VariationRooms are shaping
 * steps used while the lists are built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class LayoutLibrary
    {
        /// <summary>Rooms after reference photos, kept out of enlargement.</summary>
        private static List<TileSpec> PhotoRefRoomsL0()
        {
            List<TileSpec> rs = new List<TileSpec>();

            // All three rooms pass the same Room arguments apart from name, size and weight, and
            // use TileRepeatMode.Allow, so repeats are not blocked as they are for rooms built
            // through Var.
            TileSpec pass = Room("PassThrough", 20f, 16f, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            pass.Doors.AddRange(new[] { N(-4f), S(-5f), E(-4f), W(4f) });
            // The divider gets a door from Dr and, on the next line, a window; Thickness is set
            // before the Add so the stored wall carries it.
            InteriorWall divider = HW(1f, -10f, 10f, Dr(5f, 1.6f));
            divider.With(WallOpening.Window(7f, 5f, 1f, 2.3f));
            divider.Thickness = 0.25f;
            pass.InteriorWalls.Add(divider);
            pass.InteriorWalls.Add(Half(VW(-6f, 1f, -2.5f), 1.1f, 0.2f));
            pass.Blocks.Add(new Vector4(-6f, -2.8f, 0.6f, 0.6f));
            // MinWallGap serves as one block dimension, so this block's size follows that shared
            // constant.
            pass.Blocks.Add(new Vector4(2f, 7.4f, 1.6f, MinWallGap));
            pass.Blocks.Add(new Vector4(6.5f, 7.6f, 1f, 0.8f));
            pass.Vents.Add(S(4f));
            rs.Add(pass);

            // StageRoom uses weight 0.7 instead of PowerlineWeight and has no north entry in
            // Doors; its north opening is added as a stage door.
            TileSpec stage = Room("StageRoom", 18f, 16f, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            stage.Doors.AddRange(new[] { S(1f), E(-3f), W(1f) });
            stage.Platforms.Add(new Platform(-9f, 4.5f, 9f, 8f, 0.55f));
            stage.StageDoors.Add(N(2f));
            // StageDoorH equals the 0.55 given as the platform's last value.
            stage.StageDoorH = 0.55f;
            stage.Blocks.Add(new Vector4(-6f, 3.6f, 0.7f, 0.7f));
            stage.Blocks.Add(new Vector4(6f, 3.6f, 0.7f, 0.7f));
            // The constructor's four coordinates run from (-5, -8) to (-9, -4); both change by 4,
            // so the chamfered wall lies at 45 degrees.
            stage.InteriorWalls.Add(new InteriorWall(-5f, -8f, -9f, -4f) { Thickness = 0.2f, Chamfer = true });
            stage.Vents.Add(E(3.5f));
            rs.Add(stage);

            TileSpec box = Room("BoxWalls", 22f, 16f, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            box.Doors.AddRange(new[] { N(-3f), W(2f), E(-3f) });
            // ClipDepth and MinWallGap size these blocks from shared constants rather than
            // literals.
            box.Blocks.Add(new Vector4(-7f, -7.2f, 2f, ClipDepth));
            box.Blocks.Add(new Vector4(-1f, -7.3f, MinWallGap, MinWallGap));
            box.Blocks.Add(new Vector4(5f, -7f, 2.4f, 1.8f));
            // A soffit is stored as a tuple of a rectangle and one further value, 0.9 here.
            box.Soffits.Add((new Vector4(-6f, -7.9f, -1.6f, -5.8f), 0.9f));
            box.Holes.Add(new FloorHole(-3.8f, -6.9f, 4.2f, 1.8f, 0.35f) { Dry = true });
            box.InteriorWalls.Add(new InteriorWall(7f, 8f, 11f, 4f) { Thickness = 0.2f, Chamfer = true });
            box.Vents.Add(W(-5f));
            rs.Add(box);

            return rs;
        }

        /// <summary>More rooms after reference photos: stepped walls, fins, bulkheads and half-wall bays.</summary>
        private static List<TileSpec> PhotoRefRooms()
        {
            List<TileSpec> rs = new List<TileSpec>();

            // The three half walls all start at 7 at x = -5, -2 and 1, and their Half values 2.7,
            // 1.9 and 1.05 fall in that order, giving the stepped tops; the middle one ends at
            // DoorW.
            TileSpec step = Room("StepWalls", 16f, 14f, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            step.Doors.AddRange(new[] { S(-4f), N(4f), E(-2f), W(-1f) });
            step.InteriorWalls.Add(Half(VW(-5f, 7f, 2f), 2.7f, 0.15f));
            step.InteriorWalls.Add(Half(VW(-2f, 7f, DoorW), 1.9f, 0.15f));
            step.InteriorWalls.Add(Half(VW(1f, 7f, 4.8f), 1.05f, 0.15f));
            step.Vents.Add(S(4f));
            rs.Add(step);

            TileSpec fins = Room("FinRoom", 20f, 14f, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            fins.Doors.AddRange(new[] { S(-6f), S(5f), W(0f), E(1f) });
            // Five fins spaced 3.5 apart, symmetric about x = 0, each 0.4 thick and running from 7
            // to 5.8.
            foreach (float x in new[] { -7f, -3.5f, 0f, 3.5f, 7f })
            {
                InteriorWall fin = VW(x, 7f, 5.8f);
                fin.Thickness = 0.4f;
                fins.InteriorWalls.Add(fin);
            }
            // The soffit rectangle spans x from -10 to 10, the room's full 20 width.
            fins.Soffits.Add((new Vector4(-10f, 5.55f, 10f, 7f), 0.6f));
            fins.InteriorWalls.Add(Half(HW(-2.5f, 10f, 6.5f), 1.15f, 0.15f));
            // The stub shares x = -3.5 with the second fin but runs from -4.5 to -0.5, well clear
            // of the fin's 7 to 5.8.
            InteriorWall stub = VW(-3.5f, -4.5f, -0.5f);
            stub.Thickness = 0.2f;
            fins.InteriorWalls.Add(stub);
            fins.Vents.Add(E(-4f));
            rs.Add(fins);

            TileSpec bulkhead = Room("BulkheadRoom", 18f, 16f, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            bulkhead.Doors.AddRange(new[] { N(-4f), S(3f), E(-3f), W(2f) });
            // Two bulkheads: a 0.7 soffit across the full 18 width from 2 to 2.9, and a 0.45 one
            // from -8 up to 2, meeting the first at 2.
            bulkhead.Soffits.Add((new Vector4(-9f, 2f, 9f, 2.9f), 0.7f));
            bulkhead.Soffits.Add((new Vector4(-9f, -8f, -7.8f, 2f), 0.45f));
            bulkhead.Blocks.Add(Pil(-2f, -1.5f, 0.9f));
            bulkhead.InteriorWalls.Add(Half(HW(4.5f, 9f, 4.9f), 1.15f, 0.2f));
            bulkhead.InteriorWalls.Add(Half(VW(5f, 4.38f, 1.8f), 1.15f, 0.2f));
            InteriorWall side = VW(-5.5f, -8f, -4.6f);
            side.Thickness = 0.2f;
            bulkhead.InteriorWalls.Add(side);
            bulkhead.Vents.Add(N(4f));
            rs.Add(bulkhead);

            TileSpec bays = Room("HalfWallBays", 20f, 18f, TileRole.Main, PowerlineWeight, 2, true, DunGen.TileRepeatMode.Allow)
                .Tag("lounge", NoEnlargeTag);
            // Five doors, two of them on the west wall at -3 and 5.
            bays.Doors.AddRange(new[] { N(0f), S(-5f), E(3f), W(-3f), W(5f) });
            // The first two half walls mirror each other at x = -6 and 6, both running from 9 to
            // 5.4.
            bays.InteriorWalls.Add(Half(VW(-6f, 9f, 5.4f), 1.15f, 0.15f));
            bays.InteriorWalls.Add(Half(VW(6f, 9f, 5.4f), 1.15f, 0.15f));
            bays.InteriorWalls.Add(Half(VW(-1f, -9f, -5.4f), 1.6f, 0.15f));
            bays.InteriorWalls.Add(Half(HW(1f, -10f, -6.4f), 1.6f, 0.15f));
            bays.InteriorWalls.Add(Half(VW(5.5f, -9f, -6f), 1.15f, 0.15f));
            InteriorWall cross = HW(-1.5f, 2f, 6f);
            cross.Thickness = 0.2f;
            bays.InteriorWalls.Add(cross);
            bays.Vents.Add(E(-5f));
            rs.Add(bays);

            return rs;
        }

        /// <summary>The basement stair room: drops below the floor, with its lower doors on the north and west.</summary>
        private static TileSpec L0Basement(BiomeDef biome)
        {
            // Weight 0.35, the count 1 and DisallowImmediate keep the stair room rarer than the
            // lounge rooms and stop it following itself.
            TileSpec s = Room("BasementRoom", 14f, 17f, TileRole.Main, 0.35f, 1, true, DunGen.TileRepeatMode.DisallowImmediate)
                .Tag("stairs", "l0dstair", L0BasementTag);
            s.BranchWeight = 0.14f;
            s.Drop = 4.62f;
            s.Look = biome.With(b => { b.WallKey = "home_wall"; b.FloorKey = "l0_carpet_grey"; b.TrimKey = "home_rail_wood"; });
            // Doors holds the single upper entry; the north and west entries of the dropped level
            // go into LowerDoors.
            s.Doors.Add(S(5f));
            s.LowerDoors.Add(N(-2.5f));
            s.LowerDoors.Add(W(3.5f));
            return s;
        }

        /// <summary>A variation-set room: kept out of enlargement, tagged as a variation, plus its own tags.</summary>
        private static TileSpec Var(string name, float w, float d, float weight, params string[] tags)
        {
            // Every Var room uses TileRepeatMode.DisallowImmediate; HalfWallCourt overrides this
            // after creation.
            TileSpec s = Room(name, w, d, TileRole.Main, weight, 2, true, DunGen.TileRepeatMode.DisallowImmediate)
                .Tag(NoEnlargeTag, L0VariationTag);
            // Tag is called for its effect on s and its result is not used; an empty tags array
            // leaves only the two fixed tags.
            foreach (string g in tags) s.Tag(g);
            return s;
        }

        /// <summary>A doorway on a wall's own axis, centred at a tile coordinate along it.</summary>
        private static InteriorWall Arched(InteriorWall w, float at, float width = 2.6f, float top = 3.3f)
        {
            // Picks the wall's starting coordinate along its own axis: a wall whose ends share x
            // counts as vertical and is measured from A.y, any other from A.x.
            float wc = Mathf.Approximately(w.A.x, w.B.x) ? w.A.y : w.A.x;
            // Center is relative to that start, so callers pass tile coordinates; the opening sits
            // on the floor and its arched top is at top.
            w.With(new WallOpening { Kind = OpeningKind.Door, Center = at - wc, Width = width, Bottom = 0f,
                                     Top = top, Arch = true });
            return w;
        }

        /// <summary>
        /// The variation set: tall chambers with pillars, fins, arches, low walls and a dais, a half-wall court,
        /// and the trimmed house-style rooms.
        /// </summary>
        private static List<TileSpec> VariationRooms(BiomeDef biome)
        {
            List<TileSpec> rs = new List<TileSpec>();

            // A null key is allowed: ApplyTallPaper then keeps the biome's own wall key.
            string tallKey = TeldavexTextures.TallPaperFor(biome.Id);

            // the tall wallpaper, where the biome has one
            static void ApplyTallPaper(BiomeDef b, string key) => b.WallKey = key ?? b.WallKey;
            // the tall wallpaper on plain walls, as the other tall rooms: no pilasters or arches
            static void ApplyTallLook(BiomeDef b, string key)
            {
                // These helpers are static, so they take the biome and key as parameters instead
                // of capturing biome or tallKey.
                ApplyTallPaper(b, key);
                b.Pilasters = false;
                b.Arches = false;
            }
            // a ceiling one metre higher, as the powerline room
            static void Raise(BiomeDef b) => b.CeilingHeight += 1f;
            // a tall variation room with its height and look
            static TileSpec TallVariation(string name, float w, float d, float height, BiomeDef look)
            {
                // Every TallVariation room gets RareTallWeight and the same five tags, whereas the
                // two halls below use TallWeight.
                TileSpec s = Var(name, w, d, RareTallWeight, "lounge", "tall", "sparse", "l0tallpaper", LitOnlyTag);
                s.Height = height;
                s.Look = look;
                return s;
            }
            // the biome with this room's wall, floor and trim; a null floor tag keeps the biome's
            BiomeDef R(string wall, string floor, string trim, float floorUv, string floorTag) => biome.With(b =>
            {
                // R is not static because it reads the enclosing biome; FloorUvScale is always
                // overwritten, FloorTag only when one is given.
                b.WallKey = wall; b.FloorKey = floor; b.TrimKey = trim;
                b.FloorUvScale = floorUv;
                if (floorTag != null) b.FloorTag = floorTag;
            });
            // a house room: the wood floor takes the wood step sound and plank scale of ChairRoom
            BiomeDef HL(string wall, string floor, string trim) => floor == HomeWoodFloor
                ? R(wall, floor, trim, 1.725f, "Wood") : R(wall, floor, trim, biome.FloorUvScale, null);
            // the biome's tall wallpaper for the pillar and fin halls
            BiomeDef hallLook = biome.With(b => ApplyTallPaper(b, tallKey));

            // hallLook swaps in only the tall wallpaper and leaves the biome's pilaster and arch
            // settings, unlike tallLook used by the TallVariation rooms.
            TileSpec var = Var("TallPillarHall", 26f, 22f, TallWeight, "lounge", "tall", "sparse", "l0tallpaper",
                LitOnlyTag);
            var.Height = 8.4f;
            var.Look = hallLook;
            var.Doors.AddRange(new[] { S(-8f), N(6f), E(-3f), W(4f) });
            // A 3 by 2 grid (x -7.5, 0, 7.5 by z -5.5, 0.5) gives six 1.5 square pillars; the next
            // two lines add two more at z = 6.4 on the outer columns, eight in all.
            foreach (float x in new[] { -7.5f, 0f, 7.5f })
                foreach (float z in new[] { -5.5f, 0.5f })
                    var.Blocks.Add(new Vector4(x, z, 1.5f, 1.5f));
            var.Blocks.Add(new Vector4(-7.5f, 6.4f, 1.5f, 1.5f));
            var.Blocks.Add(new Vector4(7.5f, 6.4f, 1.5f, 1.5f));
            var.Vents.Add(S(5f));
            rs.Add(var);

            var = Var("TallFinHall", 24f, 20f, TallWeight, "lounge", "tall", "sparse", "l0tallpaper", LitOnlyTag);
            var.Height = 8f;
            var.Look = hallLook;
            // Six doors: two each on south and north, one centred on east and west.
            var.Doors.AddRange(new[] { S(-9f), S(2.5f), N(-2.5f), N(9f), E(0f), W(0f) });
            // Fins alternate ends: dn true runs from 10 to 4.6, false from -10 to -4.6, so at x =
            // -6, -1.5, 3.5 and 8 they interleave from opposite sides.
            foreach ((float x, bool dn) in new[] { (-6f, true), (-1.5f, false), (3.5f, true), (8f, false) })
            {
                InteriorWall fin = dn ? VW(x, 10f, 4.6f) : VW(x, -10f, -4.6f);
                fin.Thickness = 1f;
                var.InteriorWalls.Add(fin);
            }
            var.Blocks.Add(new Vector4(-4f, 0f, 2.2f, 2.2f));
            var.Blocks.Add(new Vector4(5.5f, 0f, 2.2f, 2.2f));
            // Its ends -2.9 and 4.4 equal -4 + 1.1 and 5.5 - 1.1, the block centres offset by half
            // their 2.2 size, so it spans the gap between the two blocks.
            var.InteriorWalls.Add(Half(HW(0f, -2.9f, 4.4f), 1.15f, 0.2f));
            var.Vents.Add(E(-6f));
            rs.Add(var);

            // HalfWallCourt takes a literal weight of 1.1 and Ambient85Tag, without the tall or
            // trimmed tags.
            var = Var("HalfWallCourt", 22f, 18f, 1.1f, "lounge", Ambient85Tag, LitOnlyTag);
            // Replaces Var's DisallowImmediate so the court may be placed back to back.
            var.Repeat = DunGen.TileRepeatMode.Allow;
            // Raise adds one metre to the CeilingHeight of this room's look only.
            var.Look = biome.With(b => Raise(b));
            var.Doors.AddRange(new[] { S(-6f), N(-7f), E(-5f), W(5f) });
            // The spine is a full wall 0.7 thick; the half walls around it all use the Half values
            // 1.15 and 0.2.
            InteriorWall spine = HW(1f, -3.5f, 4.5f);
            spine.Thickness = 0.7f;
            var.InteriorWalls.Add(spine);
            var.InteriorWalls.Add(Half(VW(-3.5f, 1f, -3.4f), 1.15f, 0.2f));
            var.InteriorWalls.Add(Half(VW(4.5f, 1f, 5.2f), 1.15f, 0.2f));
            var.InteriorWalls.Add(Half(HW(-2.8f, 4.5f, 7.5f), 1.15f, 0.2f));
            var.InteriorWalls.Add(Half(VW(7f, -9f, -6.9f), 1.15f, 0.2f));
            var.InteriorWalls.Add(Half(HW(-3.5f, -11f, -7.4f), 1.15f, 0.2f));
            var.Blocks.Add(Pil(-7.2f, 4.6f, 1f));
            var.InteriorWalls.Add(Half(HW(4.6f, -6.7f, -3.6f), 1.15f, 0.2f));
            // Arched centres this 2.4 wide arch at tile coordinate 5.8; if the wall's A.y is 9,
            // Center becomes 5.8 - 9 = -3.2.
            var.InteriorWalls.Add(Arched(VW(8.2f, 9f, 2.6f), 5.8f, 2.4f, 3.3f));
            var.Vents.Add(S(4f));
            rs.Add(var);
            // tallLook also turns off pilasters and arches, so the five TallVariation rooms have
            // plain tall walls.
            BiomeDef tallLook = biome.With(b => ApplyTallLook(b, tallKey));
            TileSpec tallGallery = TallVariation("TallGallery", 9f, 26f, 8f, tallLook);
            tallGallery.Doors.AddRange(new[] { S(0f), N(-1.5f), E(-6f), W(5f) });
            // Ten candidate spots, x = ±1 by five z values; the test drops the x > 0 spot where |z
            // + 6| < 2.4 (z = -4.5) and the x < 0 spot where |z - 5| < 2.4 (z = 4.5), leaving
            // eight. The two windows are centred on the -6 and 5 passed to E and W.
            foreach (float z in new[] { -9f, -4.5f, 0f, 4.5f, 9f })
                foreach (float x in new[] { -1f, 1f })
                    if (!(x > 0f && Mathf.Abs(z + 6f) < 2.4f) && !(x < 0f && Mathf.Abs(z - 5f) < 2.4f))
                        tallGallery.Blocks.Add(new Vector4(x * 4.05f, z, 0.9f, 0.9f));
            tallGallery.Vents.Add(S(3f));
            rs.Add(tallGallery);
            TileSpec tallArchWall = TallVariation("TallArchWall", 20f, 18f, 8.2f, tallLook);
            tallArchWall.Doors.AddRange(new[] { S(-5f), S(5f), N(-4f), E(-5f), W(4f) });
            InteriorWall archDivider = HW(1f, -10f, 10f);
            archDivider.Thickness = 0.6f;
            // Center 11.5 is given directly rather than through Arched; the arch is 3.6 wide and
            // 6.2 high in a wall 0.6 thick.
            archDivider.With(new WallOpening { Kind = OpeningKind.Door, Center = 11.5f, Width = 3.6f, Bottom = 0f,
                                     Top = 6.2f, Arch = true });
            tallArchWall.InteriorWalls.Add(archDivider);
            tallArchWall.Blocks.Add(Pil(-6f, -4.5f, 1.1f));
            tallArchWall.Vents.Add(E(4f));
            rs.Add(tallArchWall);
            TileSpec tallLowWalls = TallVariation("TallLowWalls", 22f, 18f, 8.4f, tallLook);
            tallLowWalls.Doors.AddRange(new[] { S(-6f), N(5f), E(-4f), W(-3f), W(5f) });
            // partition reads the unmodified biome, so the four Half walls take the biome's
            // ordinary ceiling height rather than this room's 8.4.
            float partition = biome.CeilingHeight;
            tallLowWalls.InteriorWalls.Add(Half(VW(-3f, 9f, 1.5f, Dr(5f, 2f)), partition, 0.25f));
            tallLowWalls.InteriorWalls.Add(Half(HW(1.5f, -11f, -3f, Dr(-7f, 2f)), partition, 0.25f));
            tallLowWalls.InteriorWalls.Add(Half(VW(4.5f, -9f, -2f), partition, 0.25f));
            tallLowWalls.InteriorWalls.Add(Half(HW(-2f, 4.5f, 8.5f), partition, 0.25f));
            tallLowWalls.Vents.Add(S(5f));
            rs.Add(tallLowWalls);
            TileSpec tallDais = TallVariation("TallDais", 18f, 18f, 8f, tallLook);
            tallDais.Doors.AddRange(new[] { S(-4f), S(4f), E(-5f), W(-5f) });
            tallDais.Platforms.Add(new Platform(-9f, 1.5f, 9f, 9f, 0.45f));
            // Both pillars sit at z = 1.9, just past the 1.5 given as the dais platform's second
            // value.
            tallDais.Blocks.Add(Pil(-4.5f, 1.9f, 1.3f));
            tallDais.Blocks.Add(Pil(4.5f, 1.9f, 1.3f));
            tallDais.Vents.Add(E(5f));
            rs.Add(tallDais);
            TileSpec tallBox = TallVariation("TallBox", 20f, 20f, 8f, tallLook);
            tallBox.Doors.AddRange(new[] { S(-6f), N(6f), E(-6f), W(6f) });
            // A 4.2 square core at the centre; the half walls at ±2.1 start on its faces, since
            // 2.1 is half of 4.2.
            tallBox.Blocks.Add(new Vector4(0f, 0f, 4.2f, 4.2f));
            tallBox.InteriorWalls.Add(Half(HW(2.1f, 2.1f, 6.5f), 1.15f, 0.2f));
            tallBox.InteriorWalls.Add(Half(HW(-2.1f, -6.5f, -2.1f), 1.15f, 0.2f));
            tallBox.InteriorWalls.Add(Half(VW(6.5f, -10f, -6f), 1.15f, 0.2f));
            tallBox.Vents.Add(S(4f));
            rs.Add(tallBox);
            TileSpec pale = Var("PaleRoom", 16f, 14f, 0.35f, "lounge", "l0trimmed");
            // Floor UV 1 and a null floor tag keep the biome's floor tag for this room.
            pale.Look = R("l0_paper_pale", "l0_carpet_grey", "home_rail_wood", 1f, null);
            pale.Doors.AddRange(new[] { S(-3f), E(-2f), W(3f), N(4f) });
            pale.Vents.Add(N(-4f));
            rs.Add(pale);
            TileSpec brickEnd = Var("BrickEndRoom", 14f, 18f, 0.35f, "sparse", "l0trimmed", "innergate",
                LitOnlyTag);
            brickEnd.Look = R("l0_paper_pale", "l0_carpet_grey", "home_rail_wood", 1f, null);
            // Changed on the Look that R returned, spacing panels 1.5 times the biome's spacing.
            brickEnd.Look.PanelSpacing = biome.PanelSpacing * 1.5f;
            brickEnd.Doors.AddRange(new[] { S(0f), E(-5f), W(-5f), N(BrickGateX) });
            brickEnd.InnerDoors.Add(new Vector3(BrickGateX, 7f, 180f));
            InteriorWall on = HW(7f, -7f, 7f);
            on.Thickness = 0.5f;
            on.MaterialKey = "l0_brick";
            // Adding 7 measures the gate's tile x from the wall's -7 end, the same at-minus-start
            // rule Arched uses; Exact and Flat are set and Arch is not.
            on.With(new WallOpening { Kind = OpeningKind.Door, Center = BrickGateX + 7f, Width = BrickGateW, Bottom = 0f, Top = BrickGateH,
                                      Exact = true, Flat = true });
            brickEnd.InteriorWalls.Add(on);
            foreach (float eastX in new[] { -2.65f, 7f - 5.55f })
            {
                InteriorWall pier = VW(eastX, 7f, 9f);
                pier.Thickness = 0.35f;
                pier.MaterialKey = "l0_brick";
                brickEnd.InteriorWalls.Add(pier);
            }
            // -7 + 2.45 = -4.55, so these 0.6 thick brick walls are mirrored at ±4.55, running
            // from 7 to 5.6.
            foreach (float westX in new[] { -7f + 2.45f, 4.55f })
            {
                InteriorWall ow = VW(westX, 7f, 5.6f);
                ow.Thickness = 0.6f;
                ow.MaterialKey = "l0_brick";
                brickEnd.InteriorWalls.Add(ow);
            }
            // The two 0.45 platforms mirror each other, one from -7 to -4.85 and one from 4.85 to
            // 7.
            brickEnd.Platforms.Add(new Platform(-7f, -2.5f, -4.85f, 6.75f, 0.45f));
            brickEnd.Platforms.Add(new Platform(4.85f, -2.5f, 7f, 6.75f, 0.45f));
            brickEnd.Vents.Add(S(4f));
            rs.Add(brickEnd);
            TileSpec chair = Var("ChairRoom", 14f, 12f, 0.35f, "sparse", "l0trimmed");
            // ChairRoom sets the wood floor by hand with the 1.725 scale and Wood tag that HL
            // copies.
            chair.Look = R("home_wall", HomeWoodFloor, "l0_house_trim_dark", 1.725f, "Wood");
            chair.Doors.AddRange(new[] { S(-3f), E(2f), W(-2f) });
            chair.InteriorWalls.Add(Half(HW(5.55f, 1.9f, 5.1f), 1f, 0.9f));
            chair.Vents.Add(N(-4f));
            rs.Add(chair);
            TileSpec tile = Var("TileRoom", 14f, 14f, 0.35f, "lounge", "l0trimmed");
            // TileRoom pairs a tile floor with the Concrete floor tag.
            tile.Look = R("l0_floral_pale", "pr_tile_floor", "home_rail_wood", 1f, "Concrete");
            tile.Doors.AddRange(new[] { S(2f), N(-2f), E(-3f), W(3f) });
            tile.Blocks.Add(Pil(-2.5f, 1.5f, 0.7f));
            tile.Vents.Add(E(4f));
            rs.Add(tile);
            TileSpec kitchen = Var("HouseKitchen", 18f, 14f, HouseWeight, "lounge", "l0trimmed");
            // With l0_carpet, HL keeps the biome's floor UV scale and floor tag; only
            // HomeWoodFloor gets the Wood settings.
            kitchen.Look = HL(biome.WallKey, "l0_carpet", "l0_house_trim_dark");
            kitchen.Doors.AddRange(new[] { S(4f), E(-3f), W(-3f) });
            InteriorWall counter = VW(-2.6f, 7f, 1.6f);
            counter.Thickness = 0.55f;
            kitchen.InteriorWalls.Add(counter);
            kitchen.Blocks.Add(Pil(2.8f, 3.6f, 0.6f));
            kitchen.Vents.Add(S(-5f));
            rs.Add(kitchen);
            TileSpec greatRoom = Var("HouseGreatRoom", 22f, 16f, HouseWeight, "lounge", "l0trimmed");
            greatRoom.InteriorWalls.Add(Half(HW(-5.4f, -1.2f, 3f), 1f, 0.2f));
            greatRoom.Look = HL("l0_floral_pale", HomeWoodFloor, "home_trim");
            greatRoom.Doors.AddRange(new[] { S(-6f), S(6f), N(7f), E(0f), W(0f) });
            InteriorWall radiating = VW(3f, -8f, 8f);
            radiating.Thickness = 0.35f;
            // Arched is applied twice to radiating before it is added, giving two 2.8 wide arches
            // at tile coordinates -4.2 and MinWallGap.
            Arched(radiating, -4.2f, 2.8f, 3.2f);
            Arched(radiating, MinWallGap, 2.8f, 3.2f);
            greatRoom.InteriorWalls.Add(radiating);
            greatRoom.Vents.Add(N(-6f));
            rs.Add(greatRoom);
            TileSpec den = Var("HouseDen", 14f, 11f, HouseWeight, "lounge", "l0trimmed");
            den.Look = HL("l0_paper_pale", HomeWoodFloor, "l0_house_trim_light");
            den.Doors.AddRange(new[] { S(-3f), E(1f), N(4f) });
            den.Vents.Add(W(2f));
            rs.Add(den);
            TileSpec corner = Var("HouseCorner", 16f, 16f, HouseWeight, "lounge", "l0trimmed");
            corner.Look = HL(biome.WallKey, "l0_carpet", "l0_house_trim_light");
            // The diagonal runs from (cut - 8, 8) to (8, cut - 8), here (1, 8) to (8, 1); a larger
            // cut shortens it toward the (8, 8) corner.
            float cut = 9f;
            corner.InteriorWalls.Add(new InteriorWall(cut - 8f, 8f, 8f, cut - 8f));
            corner.Doors.AddRange(new[] { S(0f), N(-3f), E(-3f), W(3f) });
            rs.Add(corner);
            return rs;
        }

        /// <summary>The volume rooms: a dais, a sunken floor, an alcove row, benches and a goal-tagged landing.</summary>
        private static List<TileSpec> VolumeRooms()
        {
            List<TileSpec> rs = new List<TileSpec>();

            // No volume room carries NoEnlargeTag, and each uses DisallowImmediate.
            TileSpec dais = Room("DaisRoom", 14f, 10f, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.DisallowImmediate)
                .Tag("lounge");
            dais.Doors.AddRange(new[] { S(-3f), E(-2.5f), W(-2.5f) });
            dais.Platforms.Add(new Platform(-7f, 1.5f, 4.5f, 5f, 0.4f));
            dais.Blocks.Add(Pil(-4.5f, 1.5f, 0.9f));
            dais.Blocks.Add(Pil(1f, 1.5f, 1.3f));
            dais.Blocks.Add(Pil(-1.6f, 4.1f, 0.35f));
            dais.Vents.Add(S(4f));
            rs.Add(dais);

            TileSpec sunk = Room("SunkenFloor", 16f, 12f, TileRole.Main, 0.6f, 2, true, DunGen.TileRepeatMode.DisallowImmediate)
                .Tag("lounge");
            sunk.Doors.AddRange(new[] { N(-5f), S(5f), E(-3f), W(3f) });
            // Both holes are Dry and take PerimeterThickness as their last value.
            sunk.Holes.Add(new FloorHole(-1.2f, 0.9f, 8f, 5.4f, PerimeterThickness) { Dry = true });
            sunk.Holes.Add(new FloorHole(3.6f, -2.2f, 2.6f, 2.2f, PerimeterThickness) { Dry = true });
            sunk.Vents.Add(N(5f));
            rs.Add(sunk);

            TileSpec row = Room("AlcoveRow", 16f, 10f, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.DisallowImmediate)
                .Tag("lounge", "soffit");
            row.Doors.AddRange(new[] { S(-4f), S(4f), E(-2f), W(-2f) });
            // Four pillars, each tuple giving Pil its x, y and depth; the depths 0.9, 0.7, 1.15
            // and 0.9 differ from spot to spot.
            foreach ((float x, float y, float depth) in new[] { (-5.6f, 4.13f, 0.9f), (-2.9f, 4.25f, 0.7f), (MinWallGap, 3.95f, 1.15f), (5f, 4.13f, 0.9f) })
                row.Blocks.Add(Pil(x, y, depth));
            row.Vents.Add(S(0f));
            rs.Add(row);

            TileSpec bench = Room("BenchRoom", 12f, 10f, TileRole.Main, 0.7f, 2, true, DunGen.TileRepeatMode.DisallowImmediate)
                .Tag("lounge");
            bench.Doors.AddRange(new[] { S(0f), W(-2f), E(-2f) });
            // Two benches as low interior walls, 0.75 high and 0.9 thick, one along z = 4.66 and
            // one along x = -5.63, which ends at 4.36 near the first.
            bench.InteriorWalls.Add(new InteriorWall(-6f, 4.66f, 4f, 4.66f) { Thickness = 0.9f, Height = 0.75f });
            bench.Blocks.Add(Pil(-0.5f, 4.66f, 0.25f));
            bench.InteriorWalls.Add(new InteriorWall(-5.63f, -0.8f, -5.63f, 4.36f) { Thickness = 0.9f, Height = 0.75f });
            bench.Vents.Add(S(4f));
            rs.Add(bench);

            // The or of TileRole.Main and TileRole.Goal sets both flags; this is the only room
            // here passing 3 where the others pass 1 or 2.
            TileSpec land = Room("LandingRoom", 18f, 14f, TileRole.Main | TileRole.Goal, 0.6f, 3, true,
                DunGen.TileRepeatMode.DisallowImmediate).Tag("lounge", "large");
            land.Doors.AddRange(new[] { S(-4f), N(4f), E(-3f), W(-4f) });
            land.Platforms.Add(new Platform(-9f, 1.5f, -5f, 7f, 0.45f));
            // A low wall 1.1 high from x -1 to 2 at z -2, using PerimeterThickness.
            land.InteriorWalls.Add(new InteriorWall(-1f, -2f, 2f, -2f) { Thickness = PerimeterThickness, Height = 1.1f });
            land.InteriorWalls.Add(new InteriorWall(6f, -7f, 6f, -4.5f) { Thickness = 0.15f });
            land.Vents.Add(E(4f));
            rs.Add(land);

            return rs;
        }
    }
}
