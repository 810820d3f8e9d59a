/*
 * Builds hand-authored room tiles in three families: two lounge rooms, four tall or sparse lounge
 * rooms (two of them sharing an optional tall-wallpaper look), and five office rooms grouped under
 * one "photooffice" tag with their own floor, wall and trim looks. Each builder makes a tile with
 * Room, tags it, overrides height or look where needed, then fills doors, vents, blocks, holes,
 * platforms and interior walls and returns the list. Snap copies a tile's size, height, feature
 * lists and interior walls so that the tile can be changed and later put back with Restore.
 */
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class LayoutLibrary
{
    private static System.Collections.Generic.List<TileSpec> FeelRooms()
    {
        var rooms = new System.Collections.Generic.List<TileSpec>();
        var stall = Room("StallRoom", 16f, 12f, TileRole.Main, 0.6f, 2).Tag("lounge");
        stall.Doors.AddRange(new[] { S(-4f), S(4f), E(-3f), W(-3f) });
        // Five low partitions, each running along z from its (x, z) start to z = 6. For example,
        // (-5.3, 1.5) gives a wall 4.5 long at x = -5.3.
        foreach (var (x, z) in new[] { (-5.3f, 1.5f), (-2.9f, 2.6f), (0.9f, 1.0f), (2.6f, 3.1f), (5.5f, 2.0f) })
        {
            stall.InteriorWalls.Add(new InteriorWall(x, z, x, 6f) { Thickness = 0.15f, Height = 1.15f });
        }

        stall.Vents.Add(S(0f));
        rooms.Add(stall);
        var sunken = Room("SunkenHall", 8f, 20f, TileRole.Main, 0.6f, 2).Tag("lounge");
        sunken.Doors.AddRange(new[] { N(0f), S(0f), E(-7f), W(7f) });
        sunken.Holes.Add(new FloorHole(-0.7f, 0.8f, 5.6f, 9f, 0.3f) { Dry = true });
        sunken.Vents.Add(E(7f));
        rooms.Add(sunken);
        return rooms;
    }

    private static System.Collections.Generic.List<TileSpec> RefRooms(BiomeDef biome)
    {
        var rooms = new System.Collections.Generic.List<TileSpec>();
        // TallPaperFor may give null for this biome. Then tallLook is null and the cube and ramp
        // rooms get no Look of their own.
        string? tallKey = TeldavexTextures.TallPaperFor(biome.Id);
        // The one BiomeDef built here is assigned to both the cube and the ramp rooms, with
        // WallKey replaced by the tall paper key.
        BiomeDef? tallLook = tallKey is null ? null : biome.With(b => b.WallKey = tallKey);
        var cube = Room("CubeRoom", 10f, 9f, TileRole.Main, 0.6f, 2).Tag("lounge", "tall", "l0cube", "l0tallpaper");
        // Height is set after Room, so these values replace whatever height Room gave the tile.
        cube.Height = 7f;
        cube.Look = tallLook;
        cube.Doors.AddRange(new[] { S(-2f), W(-1f), E(-2.5f) });
        cube.Blocks.Add(new UnityEngine.Vector4(-3.4f, 2.1f, 0.75f, 0.75f));
        cube.Vents.Add(S(3f));
        rooms.Add(cube);
        var ramp = Room("RampPitRoom", 12f, 10f, TileRole.Main, 0.6f, 2).Tag("lounge", "tall", "l0ramppits", "l0tallpaper");
        ramp.Height = 5.6f;
        ramp.Look = tallLook;
        ramp.Doors.AddRange(new[] { S(-3f), E(-3f), W(-2f) });
        ramp.Platforms.Add(new Platform(-6f, 2f, -2.2f, 5f, 0.6f));
        ramp.Holes.Add(new FloorHole(1.6f, -0.6f, 2f, 5.6f, 0.7f) { Dry = true });
        ramp.Holes.Add(new FloorHole(3.6f, -1.1f, 2f, 5f, 0.7f) { Dry = true });
        ramp.InteriorWalls.Add(new InteriorWall(-1.4f, -1.6f, 0.2f, -1.6f) { Thickness = 0.3f, Height = 1.05f });
        ramp.InteriorWalls.Add(new InteriorWall(4.9f, 2.6f, 4.9f, 5f) { Thickness = 0.15f, Height = 3.4f });
        ramp.Vents.Add(S(4f));
        rooms.Add(ramp);
        // Unlike the other two "tall" rooms, the vault gets no Look, even though it is tagged
        // "tall".
        var vault = Room("VaultRoom", 10f, 14f, TileRole.Main, 0.6f, 3).Tag("lounge", "tall", "large", "l0vault");
        vault.Height = 6f;
        vault.Doors.AddRange(new[] { S(-1.5f), E(-3f), W(1f) });
        vault.Vents.Add(S(3f));
        rooms.Add(vault);
        var hall = Room("SparseHall", 6f, 18f, TileRole.Main, 0.7f, 2).Tag("lounge", "sparse", "l0endwindows");
        hall.Doors.AddRange(new[] { S(0f), E(-5f), W(2f) });
        hall.Blocks.Add(new UnityEngine.Vector4(2.6f, 1.5f, 0.9f, 4.5f));
        hall.Blocks.Add(new UnityEngine.Vector4(2.7f, 6.2f, 0.6f, 3f));
        hall.Blocks.Add(Pil(-1.9f, -2.5f, 0.75f));
        hall.Vents.Add(E(-8f));
        rooms.Add(hall);
        return rooms;
    }

    private static System.Collections.Generic.List<TileSpec> OfficePhotoRooms(BiomeDef off)
    {
        var photo = new System.Collections.Generic.List<TileSpec>();
        const string PGrp = "photooffice";
        // Main | Goal combines both role flags, so this is the one tile in this file that carries
        // the Goal role.
        var vacant = Room("VacantFloor", 28f, 22f, TileRole.Main | TileRole.Goal, 1f, 4).Tag("office", "large", "authored", PGrp, "ph_vacant");
        // With off null, the ?. leaves Look null. The same holds for every office room below.
        vacant.Look = off?.With(b => { b.FloorKey = "off_carpet_loop"; b.FloorUvScale = 1.2f; });
        // The wall spans x -14 to 14 at z = 4.5, the full 28 width of the room. It gets two
        // openings: a flat Door-kind gap 7 wide from floor to 3.6, and one made by
        // WallOpening.Door.
        vacant.InteriorWalls.Add(
            new InteriorWall(-14f, 4.5f, 14f, 4.5f).With(new WallOpening { Kind = OpeningKind.Door, Center = 17f, Width = 7f, Bottom = 0f, Top = 3.6f, Flat = true }).With(WallOpening.Door(4f, 2.4f, 3.2f)));
        vacant.Blocks.Add(new UnityEngine.Vector4(-4.5f, -2.5f, 3.6f, 0.9f));
        vacant.Doors.AddRange(new[] { S(-8f), S(7f), W(-4f), E(-2f), N(-6f), N(8f) });
        vacant.Vents.Add(S(0f));
        photo.Add(vacant);
        var hall = Room("PilasterHall", 6f, 30f, TileRole.Main, 1f, 1).Tag("hall", "office", "authored", PGrp, "ph_hall");
        hall.Look = off?.With(b => { b.FloorKey = "off_carpet_slate"; b.FloorUvScale = 2.4f; b.CeilingKey = "home_ceiling"; b.TrimKey = "home_trim"; });
        // Each pass adds a left pilaster at pz and a right one 3.6 further along z, so the two
        // sides alternate. For example, pz = -12.6 puts the right one at -9.0, and pz = 9 puts it
        // at 12.6. That makes eight blocks in all.
        foreach (float pz in new[] { -12.6f, -5.4f, 1.8f, 9f })
        {
            hall.Blocks.Add(new UnityEngine.Vector4(-2.78f, pz, 0.44f, 0.7f));
            hall.Blocks.Add(new UnityEngine.Vector4(2.78f, pz + 3.6f, 0.44f, 0.7f));
        }

        hall.Doors.AddRange(new[] { N(0f), S(0f), E(-5.4f), W(5.4f) });
        photo.Add(hall);
        var mail = Room("MailLobby", 16f, 13f, TileRole.Main, 1f, 2).Tag("office", "authored", PGrp, "ph_lobby");
        mail.Look = off?.With(b => { b.FloorKey = "off_carpet_gray"; b.WallKey = "off_wall_warm"; });
        mail.Doors.AddRange(new[] { W(-3f), S(4f), E(-2f), N(4.5f) });
        photo.Add(mail);
        var vac = Room("VacatedRoom", 16f, 11f, TileRole.Main, 1f, 2).Tag("office", "authored", PGrp, "ph_vacated");
        // FloorTag is set to "Concrete" apart from the visual floor key "off_lvt".
        vac.Look = off?.With(b => { b.FloorKey = "off_lvt"; b.FloorTag = "Concrete"; b.FloorUvScale = 2.4f; });
        vac.Blocks.Add(Pil(2.5f, -0.8f, 0.55f));
        vac.Doors.AddRange(new[] { S(-4f), N(-5f), E(-2f), W(2f) });
        photo.Add(vac);
        var stripped = Room("StrippedRoom", 22f, 16f, TileRole.Main, 1f, 3).Tag("office", "authored", PGrp, "ph_stripped");
        stripped.Look = off?.With(b => { b.FloorKey = "off_carpet_loop"; b.FloorUvScale = 1.2f; });
        // Splits the room along x = 4 from z -8 to 8, leaving one flat Door-kind gap 6.5 wide and
        // 3.6 high.
        stripped.InteriorWalls.Add(
            new InteriorWall(4f, -8f, 4f, 8f).With(new WallOpening { Kind = OpeningKind.Door, Center = 7.5f, Width = 6.5f, Bottom = 0f, Top = 3.6f, Flat = true }));
        stripped.Doors.AddRange(new[] { W(0f), S(-5f), N(-4f), E(5f) });
        photo.Add(stripped);
        foreach (var pr in photo)
        {
            pr.MainWeight *= 1.0f;
            pr.BranchWeight *= 1.0f;
        }

        return photo;
    }

    /// <summary>
    /// Name and tag sets use the default string comparer, so lookups are ordinal and
    /// case-sensitive.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> L0DDropped = new()
    {
        "RohnerRoom", "Colonnade", "ArcadeHall", "ArchWindowRoom", "BenchRoom", "Cloister"
    };
    private static readonly System.Collections.Generic.HashSet<string> L0DKeepExact = new() { "Hallway", "Corner", "Closet", "Alcove" };
    private static readonly System.Collections.Generic.HashSet<string> L0DSafeTags = new()
    {
        "lounge", "hall", "small", "storage", "large", "radiator"
    };
    /// <summary>
    /// Window tells a window from another opening, and At and Width give its place and size along a
    /// wall.
    /// </summary>
    private readonly struct Hole
    {
        public readonly bool Window;
        public readonly float At, Width;
        public Hole(bool window, float at, float width) { Window = window; At = at; Width = width; }
    }
    /// <summary>
    /// A snapshot of a TileSpec. The constructor copies its size, height and feature lists into new
    /// lists. List entries are shared, not cloned, except for interior walls, which are rebuilt.
    /// Tags, Look and weights are not captured.
    /// </summary>
    private sealed class Snap
    {
        private readonly float w, d, h;
        private readonly System.Collections.Generic.List<Slot> doors, fire, vents, stage;
        private readonly System.Collections.Generic.List<UnityEngine.Vector4> blocks;
        private readonly System.Collections.Generic.List<FloorHole> holes;
        private readonly System.Collections.Generic.List<Platform> plats;
        private readonly System.Collections.Generic.List<InteriorWall> walls = new();
        public Snap(TileSpec s)
        {
            w = s.W;
            d =
            s.D;
            h = s.Height;
            doors = new(s.Doors);
            fire =
            new(s.FireExits);
            vents = new(s.Vents);
            stage =
            new(s.StageDoors);
            blocks =
            new(s.Blocks);
            holes =
            new(s.Holes);
            plats =
            new(s.Platforms);
            // Each wall is rebuilt from its endpoints, Thickness, MaterialKey, Height and Chamfer.
            // Its Openings entries are appended as they are. Later edits to the tile's wall
            // objects therefore do not reach the snapshot.
            foreach (InteriorWall src in s.InteriorWalls)
            {
                var c = new InteriorWall(src.A.x, src.A.y, src.B.x, src.B.y)
                {
                    Thickness = src.Thickness,
                    MaterialKey =
                    src.MaterialKey,
                    Height = src.Height,
                    Chamfer = src.Chamfer
                };
                c.Openings.AddRange(src.Openings);
                walls.Add(c);
            }
        }
        /// <summary>
        /// Writes the snapshot back into s. The lists are cleared and refilled in place, so s keeps
        /// the same list objects. Any code that holds a reference to s.Doors and the like still
        /// sees the restored contents.
        /// </summary>
        public void Restore(TileSpec s)
        {
            s.W = w;
            s.D =
            d;
            s.Height = h;
            Refill(s.Doors, doors);
            Refill(s.FireExits, fire);
            Refill(s.Vents, vents);
            Refill(s.StageDoors, stage);
            Refill(s.Blocks, blocks);
            Refill(s.Holes, holes);
            Refill(s.Platforms, plats);
            // New wall objects are made on each call, so Restore can run more than once without
            // the tile and the snapshot sharing walls.
            s.InteriorWalls.Clear();
            foreach (InteriorWall src in walls)
            {
                var c = new InteriorWall(src.A.x, src.A.y, src.B.x, src.B.y)
                {
                    Thickness = src.Thickness,
                    MaterialKey =
                    src.MaterialKey,
                    Height = src.Height,
                    Chamfer = src.Chamfer
                };
                c.Openings.AddRange(src.Openings);
                s.InteriorWalls.Add(c);
            }
        }
        /// <summary>
        /// Clears first, then copies. If to and from are the same list, the Clear empties both and
        /// the result is an empty list.
        /// </summary>
        internal static void Refill<T>(System.Collections.Generic.List<T> to, System.Collections.Generic.List<T> from) { to.Clear(); to.AddRange(from); }
    }
    /// <summary>
    /// A wall segment described by its axis-aligned bounds and thickness, with flags for its
    /// orientation and for whether it lies on the room's perimeter.
    /// </summary>
    private sealed class Seg
    {
        public Box Bounds;
        public float Thickness;
        public bool Vertical, Perimeter;
    }
    /// <summary>
    /// Axis-aligned extents on x and z. Nothing here enforces X0 ≤ X1 or Z0 ≤ Z1.
    /// </summary>
    private struct Box
    {
        public float X0, X1, Z0, Z1;
    }
}
