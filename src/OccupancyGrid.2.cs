using System;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    /// <summary>The decision layer: grid-based reservations, always failing closed.</summary>
    internal sealed class OccupancyGrid
    {
        /// <summary>A quarter of a metre per cell.</summary>
        public const float CellSize = 0.25f;

        public readonly float HalfW, HalfD;
        public readonly int Nx, Nz;
        /// <summary>
        /// Cell values are compared by order, so a later Cell member counts as a stronger
        /// reservation than an earlier one.
        /// </summary>
        private readonly Cell[,] cells;

        /// <summary>Every cell in the rect is unclaimed (and the rect is inside the tile).</summary>
        public bool IsFree(Rect r)
        {
            // A rect reaching past the tile edge is never free, even if its clamped cells are.
            if (!InsideTile(r, 0f)) return false;
            int i0, i1, j0, j1;
            Range(r, out i0, out i1, out j0, out j1);
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                    if (cells[i, j] != Cell.Free) return false;
            return true;
        }

        /// <summary>Mark cells with a state; never downgrades a stronger reservation.</summary>
        public void Mark(Rect r, Cell state)
        {
            int i0, i1, j0, j1;
            Range(r, out i0, out i1, out j0, out j1);
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                    if (state > cells[i, j]) cells[i, j] = state;
        }

        public OccupancyGrid(float w, float d)
        {
            HalfW = w / 2f;
            HalfD = d / 2f;
            // Rounded, so a width that is not a multiple of 0.25 leaves the grid slightly larger
            // or smaller than the tile; at least one cell either way.
            Nx = Mathf.Max(1, Mathf.RoundToInt(w / CellSize));
            Nz = Mathf.Max(1, Mathf.RoundToInt(d / CellSize));
            cells = new Cell[Nx, Nz];
        }

        // ---- indexing -------------------------------------------------------------------------
        public Cell this[int i, int j] => cells[i, j];

        /// <summary>The centre of a cell in tile-local metres.</summary>
        public Vector2 CellCenter(int i, int j) =>
            new Vector2(-HalfW + (i + 0.5f) * CellSize, -HalfD + (j + 0.5f) * CellSize);

        // ---- queries and claims ---------------------------------------------------------------
        private void Range(Rect r, out int i0, out int i1, out int j0, out int j1)
        {
            i0 = Mathf.Clamp(Mathf.FloorToInt((r.xMin + HalfW) / CellSize), 0, Nx - 1);
            // Ceil minus one makes the max edge exclusive: a rect ending exactly on a cell
            // boundary does not touch the next cell, e.g. xMax+HalfW = 1.0 gives cell 3, not 4.
            i1 = Mathf.Clamp(Mathf.CeilToInt((r.xMax + HalfW) / CellSize) - 1, 0, Nx - 1);
            j0 = Mathf.Clamp(Mathf.FloorToInt((r.yMin + HalfD) / CellSize), 0, Nz - 1);
            // Clamping means rects outside the tile still map to edge cells instead of throwing.
            j1 = Mathf.Clamp(Mathf.CeilToInt((r.yMax + HalfD) / CellSize) - 1, 0, Nz - 1);
        }

        /// <summary>A footprint rect centered at (cx,cz).</summary>
        public static Rect RectFromCenter(float cx, float cz, float sx, float sz)
            => new Rect(cx - sx / 2f, cz - sz / 2f, sx, sz);

        /// <summary>The rect lies inside the tile, at least <paramref name="margin"/> from every edge.</summary>
        public bool InsideTile(Rect r, float margin = 0f)
            => r.xMin >= -HalfW + margin && r.xMax <= HalfW - margin &&
               r.yMin >= -HalfD + margin && r.yMax <= HalfD - margin;

        /// <summary>Every cell in the rect is legal to build on (and the rect is inside the tile).</summary>
        public bool IsWalkable(Rect r)
        {
            if (!InsideTile(r, 0f)) return false;
            int i0, i1, j0, j1;
            Range(r, out i0, out i1, out j0, out j1);
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                    if (cells[i, j] == Cell.Blocked) return false;
            return true;
        }

        public void MarkPath(Vector2 a, Vector2 b, float width, Cell state = Cell.Reserved)
        {
            // Samples every half cell along the segment so consecutive squares overlap and leave
            // no gaps; a 2 m path takes 16 steps, 17 stamps.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / (CellSize * 0.5f)));
            for (int k = 0; k <= steps; k++)
            {
                var p = Vector2.Lerp(a, b, (float)k / steps);
                Mark(RectFromCenter(p.x, p.y, width, width), state);
            }
        }

        /// <summary>
        /// Pick a random free placement on grid alignment for a footprint of size
        /// (sx,sz). <paramref name="accept"/> gets the chance to veto a spot that is free.
        /// Fails rather than returning something illegal.
        /// </summary>
        public bool TryFind(Random rng, float sx, float sz, out Vector2 center, int attempts = 40,
            Func<Vector2, bool> accept = null)
        {
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // A footprint wider than the tile reverses the Lerp bounds; IsFree then rejects
                // every spot.
                var x = Mathf.Lerp(-HalfW + sx / 2f, HalfW - sx / 2f, (float)rng.NextDouble());
                var z = Mathf.Lerp(-HalfD + sz / 2f, HalfD - sz / 2f, (float)rng.NextDouble());

                // Snap to the grid: Round, not Floor, so spots aren't biased toward the tile's min corner.
                x = Mathf.Round(x / CellSize) * CellSize;
                // Snapping can push the rect past the tile edge; IsFree rejects those spots and
                // the attempt is spent.
                z = Mathf.Round(z / CellSize) * CellSize;

                var c = new Vector2(x, z);
                var r = RectFromCenter(x, z, sx, sz);

                if (!IsFree(r)) continue;
                // The veto runs only after the spot is known free, so accept sees only legal
                // candidates.
                if (accept != null && !accept(c)) continue;

                center = c;
                return true;
            }

            // On failure the out value is zero, which is also the tile centre; callers must check
            // the return value.
            center = Vector2.zero;
            return false;
        }

        public float DistanceToEdge(Vector2 p)
        {
            var dx = HalfW - Mathf.Abs(p.x);
            var dz = HalfD - Mathf.Abs(p.y);
            // Negative when the point lies outside the tile.
            return Mathf.Min(dx, dz, float.MaxValue);
        }
    }
}
