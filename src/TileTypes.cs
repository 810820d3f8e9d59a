using UnityEngine;

namespace BackroomsLevel0
{
    // Tiny and Corridor are other names of Small.
    internal enum TileSize { Small, Normal, Large, Tiny = Small, Corridor = Small }

    // A tile has at least one role, and may have more.
    [System.Flags]
    internal enum TileRole { None = 0, Start = 1, Main = 2, Cap = 4, Goal = 8 }

    // A per-cell marker.
    internal enum Cell : byte { Free = 0, Reserved = 1, Blocked = 2, Open = Free }

    // Dead is another name of Door: every perimeter opening is recorded as a Door.
    internal enum OpeningKind { Door, Window, Dead = Door }

    /// <summary>
    /// One door or window opening, with the wall panel it sits in.
    /// </summary>
    internal struct OpeningRecord
    {
        public OpeningKind Kind;
        public bool Perimeter;
        public Vector3 Center, Normal;
        public float Width, Bottom, Top, WallThickness;
        public bool Arch;
        public InteriorWall Wall;   // the panel the opening is in
    }

    /// <summary>
    /// A wall piece running from A to B.
    /// </summary>
    internal struct WallSeg
    {
        public Vector3 A, B;
        public float Thickness;
        public float Bottom, Top;
        public string Key;
    }

    // A panel's outline. Strips is the older name of Rect: 1.2 by 0.6 strip panels.
    internal enum PanelShape { Rect, Square, Round, Strips = Rect }

    // Where loose items may spawn.
    internal enum ScrapKind { General, Tabletop, Small }

    internal enum Side { North, South, East, West }

    /// <summary>
    /// Anchor for one loose item spawn.
    /// </summary>
    internal struct ScrapPoint
    {
        public Vector3 Position;
        public ScrapKind Kind;
        public bool Exact;     // a real surface we found ourselves: the item always goes on it
        public float Range;    // how far below the anchor a surface may be and still count
    }
}
