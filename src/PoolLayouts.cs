/*
 * Builds the indoor-pool tile specs at full size, then shrinks each one in place before returning
 * them. Each room is made through Room, and its features are added in room-local coordinates:
 * floor holes for pools, door, fire-exit and vent slots on the walls, and square pillar blocks.
 * After the whole list is filled, Shrink rescales each room's footprint and all feature positions
 * and hole sizes by the same per-axis ratios, so rooms keep their layout.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // The indoor swimming pool.
    //
    // Tile keys: weight = rarity (lower = rarer).
    internal static class PoolLayouts
    {
        // Level-0 scale: smaller rooms and smaller pools.
        private const float Scale = 0.85f;

        public static List<TileSpec> Specs()
        {
            var list = new List<TileSpec>();

            var pool = Room("PoolHall", 24f, 20f, TileRole.Main | TileRole.Goal, 1.2f, "large");
            pool.Holes.Add(new FloorHole(0f, 0f, 12f, 8f, 0.9f));
            // Slot offsets run along the wall, and each side's offset is scaled separately in
            // Shrink.
            pool.Doors.Add(W(0f)); pool.Doors.Add(E(0f)); pool.Doors.Add(N(-7f)); pool.Doors.Add(S(7f));
            // The four pillars sit at x ±8.5 and z ±6.5, outside the 12 by 8 pool, which spans x
            // ±6 and z ±4.
            foreach (float bx in new float[] { -8.5f, 8.5f }) foreach (float bz in new float[] { -6.5f, 6.5f })
                pool.Blocks.Add(new Vector4(bx, bz, 0.9f, 0.9f));
            pool.FireExits.Add(N(7f));
            pool.Vents.Add(S(-7f));
            pool.MinScrap = 3;
            list.Add(pool);

            var lanes = Room("LapPool", 12f, 26f, TileRole.Main, 1.0f);
            lanes.Holes.Add(new FloorHole(0f, 0f, 5f, 16f, 1.2f));
            lanes.Doors.Add(N(0f)); lanes.Doors.Add(S(0f)); lanes.Doors.Add(E(-10f)); lanes.Doors.Add(W(10f));
            lanes.FireExits.Add(W(-8f));
            lanes.Vents.Add(E(8f));
            lanes.MinScrap = 2;
            list.Add(lanes);

            var wading = Room("WadingRoom", 16f, 16f, TileRole.Main, 1.2f);
            wading.Holes.Add(new FloorHole(0f, 0f, 10f, 10f, 0.35f)); // shallow: knee-deep only
            wading.Doors.Add(N(0f)); wading.Doors.Add(S(0f)); wading.Doors.Add(E(0f)); wading.Doors.Add(W(0f));
            wading.FireExits.Add(N(-5f));
            wading.Vents.Add(S(5f));
            wading.MinScrap = 2;
            list.Add(wading);

            // ---- pool alternatives ----
            var twin = Room("TwinPools", 22f, 16f, TileRole.Main | TileRole.Goal, 1.0f, "large");
            // The two 5-wide pools span x 3 to 8 on each side, leaving a 6-wide dry walkway
            // between them.
            twin.Holes.Add(new FloorHole(-5.5f, 0f, 5f, 8f, 0.7f));
            twin.Holes.Add(new FloorHole(5.5f, 0f, 5f, 8f, 0.7f));
            twin.Doors.Add(N(0f)); twin.Doors.Add(S(0f)); twin.Doors.Add(E(0f)); twin.Doors.Add(W(0f));
            twin.FireExits.Add(N(-7f));
            twin.Vents.Add(S(7f));
            twin.MinScrap = 3;
            list.Add(twin);

            var steps = Room("StepPools", 16f, 12f, TileRole.Main, 1.0f);
            // Three equal pools deepen from west to east: 0.3, 0.6, then 0.9.
            steps.Holes.Add(new FloorHole(-5f, 0f, 3f, 4f, 0.3f));
            steps.Holes.Add(new FloorHole(0f, 0f, 3f, 4f, 0.6f));
            steps.Holes.Add(new FloorHole(5f, 0f, 3f, 4f, 0.9f));
            steps.Doors.Add(N(0f)); steps.Doors.Add(S(0f));
            steps.FireExits.Add(W(4f));
            steps.MinScrap = 2;
            list.Add(steps);

            var fountain = Room("Fountain", 12f, 12f, TileRole.Main, 1.5f);
            fountain.Holes.Add(new FloorHole(0f, 0f, 3f, 3f, 0.5f));
            fountain.Doors.Add(N(0f)); fountain.Doors.Add(S(0f)); fountain.Doors.Add(E(0f)); fountain.Doors.Add(W(0f));
            list.Add(fountain);

            var arches = Room("ArchedGallery", 20f, 12f, TileRole.Main, 1.2f, "lounge");
            foreach (float ax in new float[] { -6f, -2f, 2f, 6f }) arches.Blocks.Add(new Vector4(ax, 0f, 0.7f, 0.7f));
            arches.Doors.Add(W(0f)); arches.Doors.Add(E(0f)); arches.Doors.Add(N(-5f)); arches.Doors.Add(S(5f));
            arches.FireExits.Add(N(5f));
            arches.Vents.Add(S(-5f));
            arches.MinScrap = 2;
            list.Add(arches);

            var channel = Room("ChannelHall", 6f, 20f, TileRole.Main, 2.0f, "hall");
            channel.Holes.Add(new FloorHole(1.4f, 0f, 1.4f, 14f, 0.4f)); // thigh-deep strip along the east wall
            channel.Doors.Add(N(0f)); channel.Doors.Add(S(0f));
            channel.FireExits.Add(W(4f));
            list.Add(channel);

            var tileHall = Room("TileHall", 6f, 14f, TileRole.Main, 2.5f, "hall"); // dry hallway
            tileHall.Doors.Add(N(0f)); tileHall.Doors.Add(S(0f)); tileHall.Doors.Add(E(3f));
            tileHall.FireExits.Add(W(-3f));
            list.Add(tileHall);

            var tileCorner = Room("TileCorner", 10f, 10f, TileRole.Main, 1.5f, "hall");
            tileCorner.Doors.Add(S(0f)); tileCorner.Doors.Add(E(0f));
            tileCorner.Vents.Add(N(-2f));
            list.Add(tileCorner);

            // A rare room with a deep pit at its heart.
            var deep = Room("DeepEnd", 16f, 18f, TileRole.Main, 0.3f);
            // This overrides the DisallowImmediate default that Room sets.
            deep.Repeat = TileRepeatMode.Disallow; // found once
            deep.Holes.Add(new FloorHole(0f, -3f, 10f, 6f, 0.8f));     // the deep section
            // At a depth of 45 this hole is far deeper than any other here; every other depth is
            // 1.2 or less.
            deep.Holes.Add(new FloorHole(0f, 3.5f, 6f, 5f, 45f));      // abyss into the unknown
            deep.Doors.Add(S(0f)); deep.Doors.Add(W(-5f)); deep.Doors.Add(E(-5f));
            deep.Vents.Add(N(-5f));
            deep.Hazards = false;
            deep.MinScrap = 2;
            list.Add(deep);

            // ---- dead-end rooms, hazard-free ----
            var changing = Room("ChangingRoom", 8f, 8f, TileRole.Cap, 1.2f, "small");
            // Cap rooms have only a south door, so the layout can only reach them from one side.
            changing.Doors.Add(S(0f));
            changing.FireExits.Add(N(0f));
            changing.MinScrap = 2;
            changing.Hazards = false;
            list.Add(changing);

            var pump = Room("PumpRoom", 6f, 8f, TileRole.Cap, 1f, "storage", "small");
            pump.Doors.Add(S(0f));
            pump.MinScrap = 2;
            pump.Hazards = false;
            list.Add(pump);

            // Level-0 scale: smaller rooms and smaller pools.
            foreach (TileSpec s in list) Shrink(s, Scale);
            return list;
        }

        private static void Shrink(TileSpec s, float k)
        {
            // Sizes are rounded to even numbers and kept at least 6. For PoolHall, 24 gives 20.4,
            // so 10.2 rounds to 10 and NW is 20. Depth 20 gives 17, and 8.5 rounds to the even 8,
            // so ND is 16. For ChannelHall, width 6 gives 5.1, so 2.55 rounds to 3 and the width
            // stays 6.
            float NW = Mathf.Max(6f, Mathf.Round(s.W * k / 2f) * 2f);
            float ND = Mathf.Max(6f, Mathf.Round(s.D * k / 2f) * 2f);
            // These ratios are taken before W and D are overwritten. For PoolHall, fx is 20/24,
            // about 0.83, and fz is 16/20, or 0.8: door N(-7) moves to about -5.83, and the 12 by
            // 8 pool becomes 10 by 6.4.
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
            // Hole sizes are scaled along with their positions, but depth is kept.
            for (int i = 0; i < s.Holes.Count; i++) { FloorHole h = s.Holes[i]; s.Holes[i] = new FloorHole(h.X * fx, h.Z * fz, h.SX * fx, h.SZ * fz, h.Depth); }
        }

        /// <summary>
        /// These make wall slots; the offset runs along the named side, and the sign gives the
        /// direction from its centre.
        /// </summary>
        private static Slot N(float o) { return new Slot(Side.North, o); }
        private static Slot S(float o) { return new Slot(Side.South, o); }
        private static Slot E(float o) { return new Slot(Side.East, o); }
        private static Slot W(float o) { return new Slot(Side.West, o); }

        /// <summary>
        /// Every room gets the same main-path and branch weight, a DisallowImmediate repeat mode
        /// and a 0.6 connection chance, and callers may override these afterwards.
        /// </summary>
        private static TileSpec Room(string name, float w, float d, TileRole role, float weight, params string[] tags)
        {
            var s = new TileSpec
            {
                Name = name, W = w, D = d, Role = role,
                MainWeight = weight, BranchWeight = weight,
                Repeat = TileRepeatMode.DisallowImmediate,
                ConnectionChance = 0.6f,
            };
            s.Tag(tags);
            return s;
        }
    }
}
