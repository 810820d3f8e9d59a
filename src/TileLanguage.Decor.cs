/*
 * Builds procedural furniture for office and pool tiles. Each public method takes a
 * TileBuildContext and draws its random choices from it in the order the calls appear. It lays out
 * bevelled boxes and rods by material name in the piece's own coordinates, adds collision boxes
 * and sometimes a scrap spot, and returns the finished FurniturePiece. The desk and the standalone
 * mesh chair share AddMeshChair, which adds chair geometry into an existing piece at an offset and
 * yaw. The conference table instead merges whole pieces from OfficePieces.Chair.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Two decor households, as data.
    ///
    /// OpenOfficePieces: open office desks, shelving, conference
    /// furniture and boards. MeshChair is the shared primitive — a
    /// wire-mesh swivel chair used on its own and around the desks.
    ///
    /// PoolPieces: the furniture around the pool.
    /// </summary>
    internal static class OpenOfficePieces
    {
        /// <summary>
        /// Material name shared by every dark metal part of the office pieces.
        /// </summary>
        const string Black = "furn_metal_black";
        /// <summary>
        /// Desktop surface height. The bench desk top is centred at 0.725 and is 0.03 thick, so its
        /// surface sits at 0.74. Monitor feet, paper, the chair standing on the desk and the
        /// tabletop scrap spots all sit on this value.
        /// </summary>
        const float Top = 0.74f;

        /// <summary>Swivel chair: five-leg base on casters, column,
        /// seat, mesh back and arms.</summary>
        public static FurniturePiece MeshChair(TileBuildContext ctx)
        {
            // AddMeshChair only adds visuals, so the standalone chair gets its own colliders. One
            // box runs from the floor to 0.5 and covers base and seat; a thin slab from 0.5 to 1.1
            // at z -0.25 covers the back.
            var p = new FurniturePiece("mesh_chair");
            AddMeshChair(p, Vector3.zero, 0f);
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(0.6f, 0.5f, 0.58f));
            p.Collide(new Vector3(0f, 0.8f, -0.25f), new Vector3(0.5f, 0.6f, 0.08f));
            return p;
        }

        /// <summary>
        /// Adds one chair's geometry to p, turned by yaw about Y and moved to at. The chair faces
        /// local +z and its back is at -z. No colliders are added here, so every caller adds its
        /// own.
        /// </summary>
        static void AddMeshChair(FurniturePiece p, Vector3 at, float yaw)
        {
            var rot = Quaternion.Euler(0f, yaw, 0f);
            // Maps a point in chair-local space to piece space by rotating it by the yaw and then
            // offsetting it.
            Vector3 P(float x, float y, float z) => at + (rot * new Vector3(x, y, z));
            // Five legs on casters, radiating at 36/108/…/324.
            for (int i = 0; i < 5; i++)
            {
                // Leg i points at yaw + 36 + 72·i, so the five legs stay evenly spread whatever
                // way the chair faces. The legs are placed from dir rather than through P, but dir
                // already carries the yaw.
                var a = rot * Quaternion.Euler(0f, i * 72f + 36f, 0f);
                var dir = a * Vector3.forward;
                p.BevelBox(Black, at + dir * 0.16f + Vector3.up * 0.065f,
                    new Vector3(0.04f, 0.035f, 0.32f), 0.008f, a);
                // The caster is a short fat rod across the leg's tip, 0.31 out and 0.044 long. It
                // runs along the leg's local X, so it lies perpendicular to the leg.
                p.Rod("furn_rubber", at + dir * 0.31f + Vector3.up * 0.03f
                    - (a * Vector3.right * 0.022f),
                    at + dir * 0.31f + Vector3.up * 0.03f
                    + (a * Vector3.right * 0.022f), 0.03f, 8);
            }
            // Gas column from just above the leg hub up to the seat plate.
            p.Rod(Black, P(0f, 0.07f, 0f), P(0f, 0.42f, 0f), 0.024f, 8);
            p.BevelBox(Black, P(0f, 0.43f, 0f), new Vector3(0.3f, 0.03f, 0.3f),
                0.008f, rot);
            // The seat is nudged 0.02 toward the front (+z) of the chair.
            p.BevelBox("off_seat", P(0f, 0.475f, 0.02f), new Vector3(0.5f, 0.06f, 0.48f),
                0.025f, rot);
            // sgn here is a half-width, ±0.23, not a unit sign. Each back upright starts at 0.6 of
            // it (±0.138) under the seat, bends out at 0.62 and rises to 1.02.
            foreach (float sgn in new float[] { -0.23f, 0.23f })
            {
                p.Rod(Black, P(sgn * 0.6f, 0.45f, -0.2f), P(sgn, 0.62f, -0.27f),
                    0.016f, 8);
                p.Rod(Black, P(sgn, 0.62f, -0.27f), P(sgn, 1.02f, -0.31f),
                    0.016f, 8);
            }
            // Top crossbar joining the two back uprights at 1.02.
            p.Rod(Black, P(-0.23f, 1.02f, -0.31f), P(0.23f, 1.02f, -0.31f),
                0.018f, 8);
            // Mesh back: a grid backing stands in for the woven filling.
            p.BevelBox("off_mesh", P(0f, 0.82f, -0.29f), new Vector3(0.44f, 0.4f, 0.015f),
                0.004f, rot * Quaternion.Euler(-6f, 0f, 0f));
            // Arms.
            foreach (float s in new float[] { -0.28f, 0.28f })
            {
                // The arm post leans out from 0.8 of the arm offset (±0.224) at seat height to the
                // pad position at ±0.28.
                p.Rod(Black, P(s * 0.8f, 0.44f, -0.04f), P(s, 0.66f, -0.04f), 0.014f, 8);
                p.BevelBox(Black, P(s, 0.67f, 0f), new Vector3(0.07f, 0.03f, 0.24f),
                    0.01f, rot);
            }
        }

        public static FurniturePiece BenchDesk(TileBuildContext ctx)
        {
            // Open layouts: desks backed together in pairs. Three lengths;
            // the longer ones get a third set of leg supports.
            var p = new FurniturePiece("bench_desk");
            // The desk length is picked first. Leg frames, monitor range, chair count and the
            // extra screen all derive from it.
            float length = ctx.Pick(2.4f, 2.8f, 3.2f);
            const float depth = 1.4f;
            float hl = length / 2f, hd = depth / 2f;
            // Desktop centred at 0.725 with thickness 0.03, so its surface lands exactly on Top.
            p.BevelBox("off_desktop", new Vector3(0f, 0.725f, 0f), new Vector3(length, 0.03f, depth), 0.006f);
            // Only the 2.8 and 3.2 lengths exceed 2.6 and get a centre leg frame at x 0. The 2.4
            // desk keeps just the two end frames.
            int suppXs = length > 2.6f ? 3 : 2;
            foreach (float x in suppXs == 3 ? new float[] { -hl + 0.06f, 0f, hl - 0.06f } : new float[] { -hl + 0.06f, hl - 0.06f })
            {
                foreach (float z in new float[] { -hd + 0.08f, hd - 0.08f })
                {
                    // Legs are 0.71 tall, centred at 0.355, so they reach the underside of the
                    // desktop.
                    p.BevelBox(Black, new Vector3(x, 0.355f, z), new Vector3(0.04f, 0.71f, 0.04f), 0.008f);
                }
                // Cross rail along the depth joining each frame's two legs just under the top.
                p.BevelBox(Black, new Vector3(x, 0.69f, 0f), new Vector3(0.04f, 0.04f, depth - 0.12f), 0.008f);
            }
            // Long beam along the length tying all the leg frames together.
            p.BevelBox(Black, new Vector3(0f, 0.68f, 0f), new Vector3(length - 0.1f, 0.05f, 0.04f), 0.008f);
            // The divider screen down the middle, capped by a metal rail.
            // Long tables sometimes get a cross screen as well.
            p.BevelBox("furn_fabric_charcoal", new Vector3(0f, 0.92f, 0f), new Vector3(length - 0.12f, 0.36f, 0.025f), 0.006f);
            // Cap rail for the screen. The screen spans 0.92 ± 0.18, so its top is 1.10 and the
            // rail is centred just above it at 1.105.
            p.BevelBox(Black, new Vector3(0f, 1.105f, 0f), new Vector3(length - 0.1f, 0.012f, 0.03f), 0.008f);
            // Because of short-circuiting, Chance is only drawn for long desks. The 2.4 desk
            // therefore consumes one fewer random draw here.
            if (length > 2.6f && ctx.Chance(0.5f))
            {
                p.BevelBox("furn_fabric_charcoal", new Vector3(0f, 0.92f, 0f), new Vector3(0.025f, 0.36f, depth - 0.2f), 0.006f);
            }
            // Monitors: a few, each on a foot and a stem near the screen.
            int heads = ctx.RangeInt(0, 3);
            for (int i = 0; i < heads; i++)
            {
                // Monitor x is kept 0.4 in from each end so the 0.56-wide screen stays over the
                // desk.
                float x = ctx.Range(-hl + 0.4f, hl - 0.4f);
                // Either side of the divider.
                float side = ctx.Chance(0.5f) ? 1f : -1f;
                // zc is ±0.18. The stem is set 0.03 closer to the divider than the foot centre, at
                // 0.15 on the +z side, and the screen is centred at 1.04.
                float zc = side * 0.18f;
                p.BevelBox(Black, new Vector3(x, Top + 0.005f, zc), new Vector3(0.2f, 0.01f, 0.16f), 0.003f);
                p.Rod(Black, new Vector3(x, Top, zc - side * 0.03f), new Vector3(x, 0.94f, zc - side * 0.03f), 0.012f);
                p.BevelBox(Black, new Vector3(x, 1.04f, zc), new Vector3(0.56f, 0.33f, 0.025f), 0.004f);
            }
            if (ctx.Chance(0.5f))
            {
                // Paper z is always drawn from 0.25–0.5, so the sheet only ever lands on the +z
                // half of the desk.
                p.BevelBox("furn_paper", new Vector3(ctx.Range(-hl + 0.3f, hl - 0.3f),
                    Top + 0.003f, ctx.Range(0.25f, 0.5f)), new Vector3(0.21f, 0.004f, 0.29f),
                    0.008f, Quaternion.Euler(0f, ctx.Range(-30f, 30f), 0f));
            }
            // One box covers desktop, frames and screen, up to 1.11, just over the 1.111 rail top.
            // Monitors sit inside it only where they fit below that.
            p.Collide(new Vector3(0f, 0.555f, 0f), new Vector3(length, 1.11f, depth));
            // Chairs each side, pulled out: some stations empty, some
            // chairs turned at odd angles, and now and then one chair
            // standing up on the desktop.
            int sets = Mathf.RoundToInt(length / 0.9f);
            // lonely is a station index across both sides, from k's running count. -1 means no
            // chair stands on the desk.
            int lonely = ctx.Chance(0.17f) ? ctx.RangeInt(0, sets * 2) : -1;
            int k = 0;
            foreach (float sgn in new float[] { -1f, 1f })
            {
                for (int i = 0; i < sets; i++)
                {
                    // Stations are centred in equal slices of the length. With length 2.4 and 3
                    // sets, x is -0.8, 0 and 0.8.
                    float x = -hl + (i + 0.5f) * length / sets;
                    if (k == lonely)
                    {
                        // The chair on the desk stands on the desktop at z ±0.37 and spins freely.
                        // Its collider is left unrotated.
                        AddMeshChair(p, new Vector3(x, Top, sgn * (0.37f)),
                            ctx.Range(0f, 360f));
                        p.Collide(new Vector3(x, Top + 0.5f, sgn * 0.37f), new Vector3(0.6f, 1f, 0.6f));
                    }
                    else if (ctx.Chance(0.55f))
                    {
                        float pull = ctx.Range(0.35f, 0.75f);
                        // The chair is pulled out 0.35–0.75 past the desk edge, so z is ±1.05 to
                        // ±1.45, with up to 0.15 sideways jitter.
                        var pos = new Vector3(x + ctx.Range(-0.15f, 0.15f), 0f, sgn * (hd + pull));
                        // Chairs face local +z. Those on the +z side are turned 180 so both rows
                        // face the desk, then jittered ±35.
                        float yaw = (sgn > 0f ? 180f : 0f) + ctx.Range(-35f, 35f);
                        AddMeshChair(p, pos, yaw);
                        p.Collide(pos + Vector3.up * 0.5f, new Vector3(0.6f, 1f, 0.6f), yaw);
                    }
                    // k advances for every station, including empty ones, so lonely always maps to
                    // one fixed position.
                    k++;
                }
            }
            p.AddSpot(new Vector3(ctx.Range(-hl + 0.3f, hl - 0.3f), Top, 0.45f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece WireShelf(TileBuildContext ctx)
        {
            // Wire metal shelving: five levels, now and then a cardboard box.
            var p = new FurniturePiece("wire_shelf");
            float length = ctx.Pick(0.9f, 1.2f);
            const float depth = 0.45f, height = 1.8f;
            float hl = length / 2f, hd = depth / 2f;
            foreach (float x in new float[] { -hl, hl })
            {
                foreach (float z in new float[] { -hd, hd })
                {
                    // Four corner posts from the floor to 1.8.
                    p.Rod("furn_metal", new Vector3(x, 0f, z), new Vector3(x, height, z), 0.013f);
                }
            }
            for (int i = 0; i < 5; i++)
            {
                // Levels sit at 0.15, 0.55, 0.95, 1.35 and 1.75.
                float y = 0.15f + i * 0.4f;
                if (y > height - 0.02f) y = height - 0.02f;
                foreach (float z in new float[] { -hd, hd })
                {
                    p.Rod("furn_metal", new Vector3(-hl, y, z), new Vector3(hl, y, z), 0.007f, 4);
                }
                foreach (float x in new float[] { -hl, hl })
                {
                    p.Rod("furn_metal", new Vector3(x, y, -hd), new Vector3(x, y, hd), 0.007f, 4);
                }
                // Deck wires every 0.1 starting 0.1 in from the left end, stopping 0.05 short of
                // the right. A 0.9 shelf gets wires at -0.35 to 0.35, eight in all.
                for (float x = -hl + 0.1f; x < hl - 0.05f; x += 0.1f)
                {
                    p.Rod("furn_metal", new Vector3(x, y - 0.01f, -hd), new Vector3(x, y - 0.01f, hd), 0.004f, 4);
                }
                // The bottom level never gets a box. Each higher level has its own 20% chance.
                if (i > 0 && ctx.Chance(0.2f))
                {
                    p.BevelBox("furn_cardboard", new Vector3(ctx.Range(-hl + 0.2f, hl - 0.2f),
                        y + 0.12f, 0f), new Vector3(0.36f, 0.24f, 0.3f), 0.01f,
                        Quaternion.Euler(0f, ctx.Range(-10f, 10f), 0f));
                }
            }
            // The collider is padded by 0.03 to cover the post radius on both sides.
            p.Collide(new Vector3(0f, height / 2f, 0f), new Vector3(length + 0.03f, height, depth + 0.03f));
            // The scrap spot sits at 0.55, the height of the second level.
            p.AddSpot(new Vector3(0f, 0.55f, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece ConferenceTable(TileBuildContext ctx)
        {
            // Boat-shaped table of dark wood with chairs around it: a long
            // top narrowing in steps toward both ends.
            var p = new FurniturePiece("conference_table");
            float length = ctx.Pick(3.6f, 4.2f);
            const float depth = 1.3f;
            float hl = length / 2f;
            // The straight middle of the top covers the central half of the length, from -0.25·L
            // to 0.25·L.
            p.BevelBox("off_oxblood", new Vector3(0f, 0.715f, 0f),
                new Vector3(length * 0.5f, 0.05f, depth), 0.01f);
            for (int i = 0; i < 4; i++)
            {
                // Four step slabs per side, each L/16 long, fill 0.25·L to 0.5·L.
                float a = 0.25f + i * 0.0625f, b = a + 0.0625f;
                // Width shrinks with the square of the step: w = depth·(1 − 0.03·(i+1)²). That
                // gives 1.261, 1.144, 0.949 and 0.676 for depth 1.3.
                float w = depth * (1f - 0.12f * ((i + 1) * (i + 1)) / 4f);
                foreach (float sgn in new float[] { -1f, 1f })
                {
                    // The extra 0.002 in length makes adjacent slabs overlap.
                    p.BevelBox("off_oxblood",
                        new Vector3(sgn * length * (a + b) / 2f, 0.715f, 0f),
                        new Vector3(length * 0.0625f + 0.002f, 0.05f, w), 0.01f);
                }
            }
            foreach (float sx in new float[] { -hl * 0.45f, hl * 0.45f })
            {
                // Two pedestals at ±0.45 of the half-length carry the top; they run from the floor
                // to 0.69, under the top.
                p.BevelBox("off_oxblood", new Vector3(sx, 0.345f, 0f), new Vector3(0.45f, 0.69f, 0.55f), 0.01f);
            }
            // The collider spans 0.95 of the length, short of the narrowed tips, and rises to
            // 0.74.
            p.Collide(new Vector3(0f, 0.37f, 0f), new Vector3(length * 0.95f, 0.74f, depth));
            // Both lengths round to 4 seats per side: 3.6 → 4 and 4.2 → 4.
            int seats = Mathf.RoundToInt(length / 1.0f);
            foreach (float sgn in new float[] { -1f, 1f })
            {
                for (int i = 0; i < seats; i++)
                {
                    if (!ctx.Chance(0.85f)) continue;
                    float x = -hl + (i + 0.5f) * length / seats;
                    float yaw = (sgn > 0f ? 180f : 0f) + ctx.Range(-12f, 12f);
                    // Chairs sit 0.45 beyond the table edge, at z ±1.1.
                    var pos = new Vector3(x, 0f, sgn * (depth / 2f + 0.45f));
                    p.Merge(OfficePieces.Chair(ctx), pos, yaw);
                }
            }
            // Sometimes a chair at each head of the table.
            if (ctx.Chance(0.6f))
            {
                foreach (float sgn in new float[] { -1f, 1f })
                {
                    // The +x head chair gets yaw 270 and the -x one gets 90, each turned toward
                    // the table.
                    float yaw = sgn > 0f ? 270f : 90f;
                    p.Merge(OfficePieces.Chair(ctx), new Vector3(sgn * (hl + 0.45f), 0f, 0f), yaw);
                }
            }
            p.AddSpot(new Vector3(0.3f, Top, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece LowCabinet(TileBuildContext ctx)
        {
            // Low metal cabinet on four feet, with a rubber seam down the
            // front and two handles.
            var p = new FurniturePiece("low_cabinet");
            float length = ctx.Pick(0.8f, 1f);
            const float depth = 0.45f, height = 0.72f;
            // The body starts 0.06 up, on the feet, so it is 0.66 tall and centred at 0.39.
            p.BevelBox(Black, new Vector3(0f, 0.06f + (height - 0.06f) / 2f, 0f),
                new Vector3(length, height - 0.06f, depth), 0.008f);
            foreach (float x in new float[] { -length / 2f + 0.04f, length / 2f - 0.04f })
            {
                foreach (float z in new float[] { -depth / 2f + 0.04f, depth / 2f - 0.04f })
                {
                    p.BevelBox(Black, new Vector3(x, 0.03f, z), new Vector3(0.03f, 0.06f, 0.03f), 0.008f);
                }
            }
            // The seam sits 0.001 proud of the front (+z) face.
            p.BevelBox("furn_rubber", new Vector3(0f, 0.06f + (height - 0.06f) / 2f, depth / 2f + 0.001f),
                new Vector3(0.006f, height - 0.1f, 0.004f), 0.008f);
            foreach (float x in new float[] { -0.04f, 0.04f })
            {
                // Vertical handles just either side of the seam, 0.02 in front of the face.
                p.Rod("furn_metal", new Vector3(x, height - 0.2f, depth / 2f + 0.02f),
                    new Vector3(x, height - 0.08f, depth / 2f + 0.02f), 0.006f);
            }
            p.Collide(new Vector3(0f, height / 2f, 0f), new Vector3(length, height, depth));
            // The scrap spot is on the top surface.
            p.AddSpot(new Vector3(0f, height, 0f), ScrapKind.Tabletop);
            return p;
        }

        public static FurniturePiece DarkBoard(TileBuildContext ctx)
        {
            // Dark board: a thin panel with a metal frame along all four
            // edges.
            var p = new FurniturePiece("dark_board");
            float w = ctx.Pick(1.5f, 1.8f), h = 0.95f;
            // The panel runs from the floor to 0.95 and is offset 0.012 toward +z.
            p.BevelBox("off_board", new Vector3(0f, h / 2f, 0.012f), new Vector3(w, h, 0.012f), 0.008f);
            foreach (float y in new float[] { 0.012f, h - 0.012f })
            {
                // The top and bottom frame rails are 0.024 longer than the board so they cover the
                // side rails' ends.
                p.BevelBox("furn_metal", new Vector3(0f, y, 0.014f), new Vector3(w + 0.024f, 0.024f, 0.028f), 0.004f);
            }
            foreach (float x in new float[] { -w / 2f, w / 2f })
            {
                p.BevelBox("furn_metal", new Vector3(x, h / 2f, 0.014f), new Vector3(0.024f, h, 0.028f), 0.004f);
            }
            p.Collide(new Vector3(0f, h / 2f, 0.015f), new Vector3(w + 0.03f, h, 0.03f));
            return p;
        }
    }

    /// <summary>The pool tile's sets, as data.</summary>
    internal static class PoolPieces
    {
        /// <summary>
        /// Material name shared by the white frames, slats, tub and towels.
        /// </summary>
        const string White = "home_trim";

        public static FurniturePiece Lounger(TileBuildContext ctx)
        {
            // Chaise: frame rails, flat slats, wheels at the head end and
            // a raised backrest.
            var p = new FurniturePiece("lounger");
            foreach (float sx in new float[] { -0.3f, 0.3f })
            {
                // Side rails at x ±0.3 carry the slat bed at 0.3 from z -0.4 to 0.95.
                p.Rod(White, new Vector3(sx, 0.3f, -0.4f), new Vector3(sx, 0.3f, 0.95f), 0.022f);
                // Foot-end legs at z 0.85. The head end instead rests on the wheels.
                p.Rod(White, new Vector3(sx, 0.03f, 0.85f), new Vector3(sx, 0.3f, 0.85f), 0.022f);
                // Each wheel is a short rod along X of radius 0.07, centred at 0.08 so it touches
                // the floor.
                p.Rod(White, new Vector3(sx - 0.02f, 0.08f, -0.35f),
                    new Vector3(sx + 0.02f, 0.08f, -0.35f), 0.07f, 10);
            }
            for (int i = 0; i < 9; i++)
            {
                // Nine slats at a 0.14 pitch cover z -0.35 to 0.77.
                p.BevelBox(White, new Vector3(0f, 0.33f, -0.35f + i * 0.14f),
                    new Vector3(0.62f, 0.025f, 0.11f), 0.008f);
            }
            // The backrest is tilted 48 about X. Each offset along local -z moves a slat up and
            // back from the pivot at z -0.48.
            var slope = Quaternion.Euler(48f, 0f, 0f);
            for (int i = 0; i < 5; i++)
            {
                p.BevelBox(White, new Vector3(0f, 0.38f, -0.48f)
                    + (slope * new Vector3(0f, 0f, -0.06f - i * 0.12f)),
                    new Vector3(0.62f, 0.025f, 0.1f), 0.008f, slope);
            }
            p.Collide(new Vector3(0f, 0.4f, 0.1f), new Vector3(0.66f, 0.80f, 1.95f));
            p.AddSpot(new Vector3(0.1f, 0.36f, 0.4f), ScrapKind.Small);
            return p;
        }

        public static FurniturePiece LifeguardChair(TileBuildContext ctx)
        {
            // Tall chair: angled poles, rung ladder on the near side, a
            // seat deck on top with a backrest.
            var p = new FurniturePiece("lifeguard_chair");
            foreach (float sx in new float[] { -0.4f, 0.4f })
            {
                // Each pole leans from a foot at x ±0.46, z ±0.42 in to ±0.4, ±0.15 at 1.7.
                p.Rod(White, new Vector3(sx * 1.15f, 0f, 0.42f), new Vector3(sx, 1.7f, 0.15f), 0.035f);
                p.Rod(White, new Vector3(sx * 1.15f, 0f, -0.42f), new Vector3(sx, 1.7f, -0.15f), 0.035f);
            }
            for (int i = 1; i <= 4; i++)
            {
                float y = i * 0.36f;
                // Rungs follow the front (+z) poles. At y 0.36 the lerp factor is 0.212, giving z
                // 0.363 and half-width 0.447, so each rung meets both poles.
                var pZ = Mathf.Lerp(0.42f, 0.15f, y / 1.7f);
                var pW = Mathf.Lerp(0.46f, 0.4f, y / 1.7f);
                p.BevelBox(White, new Vector3(0f, y, pZ), new Vector3(2f * pW, 0.035f, 0.12f), 0.008f);
            }
            p.BevelBox(White, new Vector3(0f, 1.73f, 0f), new Vector3(0.74f, 0.05f, 0.46f), 0.015f);
            p.BevelBox(White, new Vector3(0f, 2.08f, -0.24f), new Vector3(0.7f, 0.64f, 0.05f), 0.015f);
            // The stripe sits at -0.212, just in front of the backrest face at -0.215.
            p.BevelBox("pool_trim", new Vector3(0f, 2.2f, -0.212f), new Vector3(0.6f, 0.12f, 0.006f), 0.008f);
            foreach (float sx in new float[] { -0.36f, 0.36f })
            {
                // Armrests rise from the seat deck toward the back.
                p.Rod(White, new Vector3(sx, 1.75f, 0.18f), new Vector3(sx, 2f, 0.12f), 0.02f);
            }
            p.Collide(new Vector3(0f, 2.3f * 0.5f, 0f), new Vector3(1f, 2.3f, 0.95f));
            return p;
        }

        public static FurniturePiece TowelBench(TileBuildContext ctx)
        {
            // Wooden slat bench, folded towels stacked on it.
            var p = new FurniturePiece("towel_bench");
            for (int i = 0; i < 4; i++)
            {
                p.BevelBox("furn_wood", new Vector3(0f, 0.41f, -0.15f + i * 0.1f),
                    new Vector3(1.4f, 0.03f, 0.08f), 0.006f);
            }
            foreach (float sx in new float[] { -0.6f, 0.6f })
            {
                p.BevelBox("furn_wood", new Vector3(sx, 0.2f, 0f), new Vector3(0.06f, 0.4f, 0.36f), 0.008f);
                p.BevelBox("furn_wood", new Vector3(sx, 0.05f, 0f), new Vector3(0.07f, 0.04f, 0.38f), 0.008f);
            }
            // The stack is at x -0.3. Each towel sits 0.082 above the last, 0.01 narrower, and is
            // twisted a little.
            int towels = ctx.RangeInt(2, 5);
            for (int i = 0; i < towels; i++)
            {
                p.BevelBox(White, new Vector3(-0.3f, 0.465f + i * 0.082f, 0f),
                    new Vector3(0.45f - i * 0.01f, 0.08f, 0.3f), 0.03f,
                    Quaternion.Euler(0f, ctx.Range(-6f, 6f), 0f));
            }
            p.Collide(new Vector3(0f, 0.25f, 0f), new Vector3(1.4f, 0.5f, 0.4f));
            // The scrap spot is on the empty +x half of the bench, clear of the towels.
            p.AddSpot(new Vector3(0.35f, 0.44f, 0f), ScrapKind.Small);
            return p;
        }

        public static FurniturePiece Palm(TileBuildContext ctx)
        {
            // Tub and a trunk that won't reach the ceiling, seven fronds.
            var p = new FurniturePiece("palm");
            // The tub runs from the floor to 0.6; the rim slab caps it.
            p.BevelBox(White, new Vector3(0f, 0.3f, 0f), new Vector3(0.55f, 0.6f, 0.55f), 0.03f);
            p.BevelBox(White, new Vector3(0f, 0.6f, 0f), new Vector3(0.6f, 0.04f, 0.6f), 0.015f);
            float trunk = ctx.Range(1.4f, 2f);
            // Segment count scales with height: 1.4 → 8 and 2.0 → 11.
            int segs = Mathf.RoundToInt(trunk / 0.18f);
            for (int i = 0; i < segs; i++)
            {
                // Each segment fills 0.9 of its step, leaving a gap that reads as trunk rings. The
                // radius narrows 0.002 per segment.
                p.Rod("furn_wood", new Vector3(0f, 0.6f + i * trunk / segs, 0f),
                    new Vector3(0f, 0.6f + (i + 0.9f) * trunk / segs, 0f), 0.05f - i * 0.002f);
            }
            for (int i = 0; i < 7; i++)
            {
                // Seven fronds at 51 spacing cover 357, with ±10 jitter each.
                float yaw = i * 51f + ctx.Range(-10f, 10f);
                // The inner half of each frond pitches up 20 (pa); the outer half droops 30 (pb).
                var pa = Quaternion.Euler(-20f, yaw, 0f);
                var pb = Quaternion.Euler(30f, yaw, 0f);
                var top = new Vector3(0f, 0.6f + trunk, 0f);
                p.BevelBox("furn_plant", top + pa * new Vector3(0f, 0f, 0.25f),
                    new Vector3(0.24f, 0.02f, 0.5f), 0.006f, pa);
                // The outer half starts where the 0.5-long inner half ends and is centred 0.2
                // along the drooping direction.
                p.BevelBox("furn_plant", top + pa * new Vector3(0f, 0f, 0.5f) + pb * new Vector3(0f, 0f, 0.2f),
                    new Vector3(0.2f, 0.02f, 0.42f), 0.006f, pb);
            }
            // Only the tub collides; the trunk and fronds are left without colliders.
            p.Collide(new Vector3(0f, 0.3f, 0f), new Vector3(0.55f, 0.6f, 0.55f));
            return p;
        }
    }
}
