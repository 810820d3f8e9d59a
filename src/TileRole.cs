using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>A door position: a side of the tile and an offset along it.</summary>
    struct Slot
    {
        public Side Side;
        public float Offset;
        public Slot(Side side, float offset) { Side = side; Offset = offset; }
    }

    /// <summary>An opening in a wall: a door or a window centred on Center,
    /// Width wide, from Bottom to Top.</summary>
    struct WallOpening
    {
        public OpeningKind Kind;
        public float Center;
        public float Width;
        public float Bottom;
        public float Top;
        public bool Arch;
        public bool Flat;
        public bool Exact;

        /// <summary>
        /// The defaults give a 1.8 m wide opening from the floor up to 3.2 m; Center is an offset
        /// along the wall.
        /// </summary>
        public static WallOpening Door(float center, float width = 1.8f, float top = 3.2f)
        {
            return new WallOpening { Kind = OpeningKind.Door, Center = center, Width = width,
                                     Bottom = 0f, Top = top };
        }

        /// <summary>
        /// The defaults give a 2 m wide opening from 1.2 m to 2.8 m, 1.6 m tall.
        /// </summary>
        public static WallOpening Window(float center, float width = 2f, float bottom = 1.2f, float top = 2.8f)
        {
            return new WallOpening { Kind = OpeningKind.Window, Center = center, Width = width,
                                     Bottom = bottom, Top = top };
        }
    }

    /// <summary>One interior wall from A to B, with its openings.</summary>
    sealed class InteriorWall
    {
        public Vector2 A, B;
        public float Thickness = 0.15f;
        public string MaterialKey;
        public float Height;
        public readonly List<WallOpening> Openings = new List<WallOpening>();
        public bool Chamfer;
        public InteriorWall(float ax, float az, float bx, float bz)
        {
            A = new Vector2(ax, az);
            B = new Vector2(bx, bz);
        }
        /// <summary>
        /// Returns the wall itself, so openings can be chained.
        /// </summary>
        public InteriorWall With(WallOpening o) { Openings.Add(o); return this; }
        public float Length { get { return Vector2.Distance(A, B); } }
    }

    /// <summary>A raised section of the floor between (X0, Z0) and (X1, Z1).</summary>
    struct Platform
    {
        public float X0, Z0, X1, Z1;
        public float Height;
        /// <summary>
        /// The height defaults to 0.45 m.
        /// </summary>
        public Platform(float x0, float z0, float x1, float z1, float height = 0.45f)
        { X0 = x0; Z0 = z0; X1 = x1; Z1 = z1; Height = height; }
    }

    /// <summary>A hole in the tile's floor; deeper than 6 m it is fatal.</summary>
    struct FloorHole
    {
        public float X, Z;              // local centre
        public float SX, SZ;            // the opening itself
        public float Depth;
        public bool Dry;
        public FloorHole(float x, float z, float sx, float sz, float depth)
        {
            // A struct constructor must assign every field, including Dry.
            Dry = false;
            X = x; Z = z; SX = sx; SZ = sz; Depth = depth;
        }
        /// <summary>
        /// A depth of exactly 6 m is not fatal.
        /// </summary>
        public bool Fatal { get { return Depth > 6f; } }
    }

    // ------------------------------------------------------------------ TileSpec
    // The runtime description of one tile.  Plain data.
    sealed class TileSpec
    {
        public string Name;
        public float W;            // width along local X
        public float D;            // depth along local Z
        public float Height;       // 0 = use the biome ceiling height
        public TileRole Role = TileRole.Main;
        public float MainWeight = 1f;
        public float BranchWeight = 1f;
        public float ConnectionChance = -1f;
        public readonly List<Slot> Doors = new List<Slot>();
        public readonly List<Vector4> Blocks = new List<Vector4>();
        public DunGen.TileRepeatMode Repeat;
        public BiomeDef Look;
        public readonly List<InteriorWall> InteriorWalls = new List<InteriorWall>();
        public readonly List<Platform> Platforms = new List<Platform>();
        public readonly List<FloorHole> Holes = new List<FloorHole>();
        public float Drop;
        public float StageDoorH;
        public float Sunk;
        public readonly List<(Vector4 rect, float floor)> Soffits = new List<(Vector4, float)>();
        public readonly List<Vector3> InnerDoors = new List<Vector3>();
        public readonly List<Slot> LowerDoors = new List<Slot>();
        public readonly List<Slot> StageDoors = new List<Slot>();
        public readonly List<Slot> FireExits = new List<Slot>();
        public readonly List<Slot> Vents = new List<Slot>();

        public int MinScrap = 1;
        public bool Hazards = true;
        public readonly HashSet<string> Tags = new HashSet<string>();
        public bool MainEntrance;

        public TileSpec Tag(params string[] tags)
        {
            // Duplicate tags are ignored; returns the spec itself for chaining.
            for (int i = 0; i < tags.Length; i++) Tags.Add(tags[i]);
            return this;
        }
    }
}
