/*
 * Grows a tile spec in place by a factor. Each footprint side is rounded to an even size, kept no
 * smaller than before and capped at 32, and every door, vent, block, wall, hole and platform
 * position is rescaled by the real per-axis growth.
 */
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static class LayoutScale
    {
        public static void Enlarge(TileSpec s, float factor)
        {
            float NW = Mathf.Clamp(Mathf.Round(s.W * factor / 2f) * 2f, s.W, 32f);
            float ND = Mathf.Clamp(Mathf.Round(s.D * factor / 2f) * 2f, s.D, 32f);
            // The ratios use the rounded sizes rather than factor, and are taken before W and D
            // are overwritten: W 12 at factor 1.5 gives fx 1.5, but W 24 gives 36, clamped to 32,
            // so fx is about 1.33.
            float fx = NW / s.W, fz = ND / s.D;
            Slot ScSlot(Slot sl)
            {
                return new Slot(sl.Side, sl.Offset * ((sl.Side == Side.North || sl.Side == Side.South) ? fx : fz));
            }
            s.W = NW; s.D = ND;
            for (int i = 0; i < s.Doors.Count; i++) s.Doors[i] = ScSlot(s.Doors[i]);
            for (int i = 0; i < s.FireExits.Count; i++) s.FireExits[i] = ScSlot(s.FireExits[i]);
            for (int i = 0; i < s.Vents.Count; i++) s.Vents[i] = ScSlot(s.Vents[i]);
            for (int i = 0; i < s.Blocks.Count; i++) { Vector4 v = s.Blocks[i]; s.Blocks[i] = new Vector4(v.x * fx, v.y * fz, v.z, v.w); }
            foreach (InteriorWall w in s.InteriorWalls)
            {
                float oldLen = w.Length;
                w.A = new Vector2(w.A.x * fx, w.A.y * fz);
                w.B = new Vector2(w.B.x * fx, w.B.y * fz);
                // Openings are shifted by the wall's own length change; a near-zero old length
                // leaves them in place.
                float along = (oldLen > 0.001f) ? w.Length / oldLen : 1f;
                for (int i = 0; i < w.Openings.Count; i++) { WallOpening o = w.Openings[i]; o.Center *= along; w.Openings[i] = o; }
            }
            for (int i = 0; i < s.Holes.Count; i++) { FloorHole h = s.Holes[i]; s.Holes[i] = new FloorHole(h.X * fx, h.Z * fz, h.SX, h.SZ, h.Depth) { Dry = h.Dry }; }
            for (int i = 0; i < s.Platforms.Count; i++) { Platform p = s.Platforms[i]; s.Platforms[i] = new Platform(p.X0 * fx, p.Z0 * fz, p.X1 * fx, p.Z1 * fz, p.Height); }
        }
    }
}
