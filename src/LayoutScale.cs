/*
 * Scales a room spec's footprint in place to an even width and depth that never shrink and are
 * capped at 32, then rescales each placed element by the actual width and depth ratios. Pillars,
 * inner doors and pool holes move but keep their size, while soffits and platforms stretch.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    /// Enlarges a room specification by a factor on both horizontal axes, keeping every part of
    /// the layout — doors, pillars, interior walls and openings, pool holes, platforms and trim —
    /// consistent with the new footprint.
    internal static class LayoutScale
    {
        public static void Enlarge(TileSpec s, float factor)
        {
            // Rounds the half-size, so the result is even; e.g. W 12 × 1.3 gives 7.8, rounded to
            // 8, so 16.
            float nw = Mathf.Clamp(Mathf.Round(s.W * factor / 2f) * 2f, s.W, 32f);
            float nd = Mathf.Clamp(Mathf.Round(s.D * factor / 2f) * 2f, s.D, 32f);
            // The true ratio after rounding and clamping (16/12 ≈ 1.33), not the factor; it must
            // be taken before W is overwritten.
            float fx = nw / s.W;
            float fz = nd / s.D;

            // Slots keep their role along the connected edge: North/South offsets run along X.
            Slot Sc(Slot sl) => new Slot(sl.Side, sl.Offset * ((sl.Side == Side.North || sl.Side == Side.South) ? fx : fz));

            s.W = nw;
            s.D = nd;
            for (int i = 0; i < s.Doors.Count; i++) s.Doors[i] = Sc(s.Doors[i]);
            for (int i = 0; i < s.FireExits.Count; i++) s.FireExits[i] = Sc(s.FireExits[i]);
            for (int i = 0; i < s.StageDoors.Count; i++) s.StageDoors[i] = Sc(s.StageDoors[i]);
            for (int i = 0; i < s.Vents.Count; i++) s.Vents[i] = Sc(s.Vents[i]);

            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Vector4 b = s.Blocks[i];
                s.Blocks[i] = new Vector4(b.x * fx, b.y * fz, b.z, b.w);
            }
            foreach (InteriorWall wall in s.InteriorWalls)
            {
                float oldLen = wall.Length;
                wall.A = new Vector2(wall.A.x * fx, wall.A.y * fz);
                wall.B = new Vector2(wall.B.x * fx, wall.B.y * fz);
                // Opening centres lie along the wall, so they follow its length ratio; a near-zero
                // old length keeps them unchanged.
                float r = oldLen > 0.001f ? wall.Length / oldLen : 1f;
                for (int i = 0; i < wall.Openings.Count; i++)
                {
                    var o = wall.Openings[i];
                    o.Center *= r;
                    wall.Openings[i] = o;
                }
            }
            for (int i = 0; i < s.InnerDoors.Count; i++)
            {
                Vector3 d = s.InnerDoors[i];
                s.InnerDoors[i] = new Vector3(d.x * fx, d.y * fz, d.z);
            }
            for (int i = 0; i < s.Soffits.Count; i++)
            {
                var (blk, depth) = s.Soffits[i];
                s.Soffits[i] = (new Vector4(blk.x * fx, blk.y * fz, blk.z * fx, blk.w * fz), depth);
            }
            for (int i = 0; i < s.Holes.Count; i++)
            {
                FloorHole h = s.Holes[i];
                // Dry is not a constructor argument, so it is copied separately.
                s.Holes[i] = new FloorHole(h.X * fx, h.Z * fz, h.SX, h.SZ, h.Depth) { Dry = h.Dry };
            }
            for (int i = 0; i < s.Platforms.Count; i++)
            {
                Platform p = s.Platforms[i];
                s.Platforms[i] = new Platform(p.X0 * fx, p.Z0 * fz, p.X1 * fx, p.Z1 * fz, p.Height);
            }
        }
    }
}
