using System;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>
/// A 0.25-unit XZ grid over a tile's footprint, used to place pieces
/// without overlap. Cell states rank Free &lt; Reserved &lt; Blocked &lt; Occupied.
/// Cell indices are (i, j) with i the X index and j the Z index; the centre
/// of a cell is (-HalfW + (i + 0.5) * CellSize, -HalfD + (j + 0.5) * CellSize).
/// </summary>
internal sealed class OccupancyGrid
{
    public const float CellSize = 0.25f;

    /// <summary>Half of the grid's width and depth, local to the tile.</summary>
    public readonly float HalfW, HalfD;
    public readonly int Nx, Nz;

    private readonly Cell[,] cells;

    public OccupancyGrid(float w, float d)
    {
        HalfW = w / 2; HalfD = d / 2;
        // A 10-unit side gives 40 cells. A side under 0.125 rounds to 0 and is clamped to 1, so
        // the grid is never empty.
        Nx = Mathf.Max(1, Mathf.RoundToInt(w / CellSize));
        Nz = Mathf.Max(1, Mathf.RoundToInt(d / CellSize));
        cells = new Cell[Nx, Nz];
    }

    public Cell this[int i, int j] => cells[i, j];

    /// <summary>Hypothetical-placement support: place a piece inside, read
    /// the verdict, and put the grid back if the candidate wasn't taken.</summary>
    public Cell[,] Snapshot() => (Cell[,])cells.Clone();
    /// <summary>
    /// Expects an array from Snapshot of this same grid. A smaller one leaves the remaining cells
    /// as they were, and a larger one throws.
    /// </summary>
    public void Restore(Cell[,] from) => Array.Copy(from, cells, cells.Length);

    /// <summary>Keep the stronger state per cell.</summary>
    public void Merge(Cell[,] other)
    {
        for (int i = 0; i < Nx; i++)
            for (int j = 0; j < Nz; j++)
                if ((byte)other[i, j] > (byte)cells[i, j]) cells[i, j] = other[i, j];
    }

    /// <summary>Keep the weaker state per cell.</summary>
    public void Intersect(Cell[,] other)
    {
        for (int i = 0; i < Nx; i++)
            for (int j = 0; j < Nz; j++)
                if ((byte)other[i, j] < (byte)cells[i, j]) cells[i, j] = other[i, j];
    }

    /// <summary>The centre of (i, j), local to the tile.</summary>
    public Vector2 CellCenter(int i, int j) =>
        new(-HalfW + (i + 0.5f) * CellSize, -HalfD + (j + 0.5f) * CellSize);

    private void Range(Rect r, out int i0, out int i1, out int j0, out int j1)
    {
        // An edge lying exactly on a cell line doesn't claim the next cell. With HalfW 5, x from
        // -0.3 to 0.3 gives i from 18 to 21. Out-of-tile parts are clamped onto the border cells.
        i0 = Mathf.Clamp(Mathf.FloorToInt((r.xMin + HalfW) / CellSize), 0, Nx - 1);
        i1 = Mathf.Clamp(Mathf.CeilToInt((r.xMax + HalfW) / CellSize) - 1, 0, Nx - 1);
        j0 = Mathf.Clamp(Mathf.FloorToInt((r.yMin + HalfD) / CellSize), 0, Nz - 1);
        j1 = Mathf.Clamp(Mathf.CeilToInt((r.yMax + HalfD) / CellSize) - 1, 0, Nz - 1);
    }

    public static Rect RectFromCenter(float cx, float cz, float sx, float sz) =>
        new(cx - sx / 2, cz - sz / 2, sx, sz);

    /// <summary>The footprint lies fully inside the tile, at least
    /// `margin` from its edges.</summary>
    public bool InsideTile(Rect r, float margin = 0f) =>
        r.xMin >= -HalfW + margin && r.xMax <= HalfW - margin &&
            r.yMin >= -HalfD + margin && r.yMax <= HalfD - margin;

    /// <summary>The footprint lies inside the tile and every cell it
    /// overlaps is Free.</summary>
    public bool IsFree(Rect r)
    {
        // Checked first because Range clamps, and would otherwise judge an overhanging footprint
        // by its border cells.
        if (!InsideTile(r)) return false;
        Range(r, out int i0, out int i1, out int j0, out int j1);
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
                if (cells[i, j] != Cell.Free) return false;
        return true;
    }

    /// <summary>The footprint lies inside the tile and no cell it overlaps
    /// is Blocked.</summary>
    public bool IsWalkable(Rect r)
    {
        if (!InsideTile(r)) return false;
        Range(r, out int i0, out int i1, out int j0, out int j1);
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
                if (cells[i, j] == Cell.Blocked) return false;
        return true;
    }

    public void Mark(Rect r, Cell state = Cell.Blocked)
    {
        // Mark only ever raises a cell's state. Lowering it takes Restore or Intersect.
        Range(r, out int i0, out int i1, out int j0, out int j1);
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
                if (state > cells[i, j]) cells[i, j] = state;
    }

    /// <summary>Mark a path between two tile-local points with a square
    /// brush of the given width.</summary>
    public void MarkPath(Vector2 a, Vector2 b, float width, Cell state = Cell.Reserved)
    {
        float length = Vector2.Distance(a, b);
        // A stamp every half cell, so a brush at least one cell wide leaves no gaps. A length of 2
        // gives 16 steps and 17 stamps, and a zero length stamps the same spot twice.
        int steps = Mathf.Max(1, Mathf.CeilToInt(length / (CellSize / 2)));
        for (int i = 0; i <= steps; i++)
        {
            var c = Vector2.Lerp(a, b, i / (float)steps);
            Mark(RectFromCenter(c.x, c.y, width, width), state);
        }
    }

    /// <summary>Random Free placement for an sx-by-sz footprint, retrying
    /// up to `attempts`; false on failure. The predicate rides along so the
    /// caller can demand more than mere Free.</summary>
    public bool TryFind(System.Random rng, float sx, float sz, out Vector2 center,
        int attempts = 40, Func<Vector2, bool> accept = null)
    {
        for (int a = 0; a < attempts; a++)
        {
            // A footprint larger than the tile still yields a candidate. Snapping can also push
            // one over the edge. InsideTile in IsFree rejects both.
            float cx = Mathf.Lerp(-HalfW + sx / 2, HalfW - sx / 2, (float)rng.NextDouble());
            float cz = Mathf.Lerp(-HalfD + sz / 2, HalfD - sz / 2, (float)rng.NextDouble());
            // Snap to cells so odd-cell footprints land on grid.
            cx = Mathf.Round(cx / CellSize) * CellSize;
            cz = Mathf.Round(cz / CellSize) * CellSize;
            var c = new Vector2(cx, cz);
            if (IsFree(RectFromCenter(cx, cz, sx, sz)) && (accept == null || accept(c)))
            {
                center = c;
                return true;
            }
        }
        center = default;
        return false;
    }

    public float DistanceToEdge(Vector2 p) =>
        Mathf.Min(Mathf.Min(HalfW - Mathf.Abs(p.x), HalfD - Mathf.Abs(p.y)), float.MaxValue);
}
