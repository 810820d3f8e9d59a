/*
 * Builds the chasm parts of a tile: furniture along the tile's four ledges, the storeys of bays
 * stacked down each chasm side, and the floor slab with its holes cut out. ChasmSide works
 * downward one storey at a time and splits each storey into bays. Between neighbouring bays it
 * calls ChasmPartition, and inside each bay it calls ChasmProp, passing both its local Pt mapping
 * so all three share one side-relative frame: u along the wall, e out from it, y up. Geometry
 * collects in two static dictionaries of mesh builders keyed by material and reached through BM
 * and BMDark, so every call with the same key appends to one builder. The lamp, light and
 * foreign-bay counters are threaded through by ref. BuildFloor subtracts each HoleRect from one
 * full slab before building the holes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// For each side, with 60% odds, makes up to 8 tries to place one piece, or two when
        /// ctx.Chance(FloodSlab) succeeds, and returns the total placed. A try is dropped when its
        /// offset u lies within SpiralOuter of the side's middle, when it lies within StairWidth of
        /// a piece already placed on this side, or when the chosen piece comes back null or empty.
        /// A dropped try still uses up one of the 8.
        /// </summary>
        private static int ChasmLedgeFurniture(TileBuildContext ctx)
        {
            // When true, the chair and couch bands take the OldPieces variants.
            bool oldStyle = ctx.Biome.Id == "L0D";
            int furniture = 0;
            foreach (Side side in new[] { Side.North, Side.East, Side.South, Side.West })
            {
                if (!ctx.Chance(0.6f)) continue;
                // n points into the tile from this side, and a = up × n runs along the side;
                // together they turn (u, p) into tile space.
                Vector3 n = -Outward(side);
                Vector3 a = Vector3.Cross(Vector3.up, n);
                bool alongZ = side == Side.North || side == Side.South;
                // hp is the tile's half-size across this side, which is the distance from the
                // centre to the side; hpp is its half-size along the side.
                float hp = alongZ ? ctx.HalfD : ctx.HalfW;
                float hpp = alongZ ? ctx.HalfW : ctx.HalfD;
                // Yaw in degrees from +Z that turns a piece to face inward along n.
                float Wyaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
                var placed = new List<Vector2>();
                int want = ctx.Chance(FloodSlab) ? 2 : 1;
                for (int tries = 0; want > 0 && tries < 8; tries++)
                {
                    // East and West sides keep 4.4 + 1 clear at each end, North and South only 2.
                    // For example, with hpp = 10, u ranges over ±8 on North/South and ±4.6 on
                    // East/West.
                    float Limit = alongZ
                    ? hpp - 2f
                    : hpp - 4.4f - 1f;
                    float u = ctx.Range(-Limit, Limit);
                    if (Mathf.Abs(u) < SpiralOuter) continue;
                    if (placed.Exists(v => Mathf.Abs(v.x - u) < StairWidth)) continue;
                    // The cumulative bands give chair 35%, couch 20%, bookshelf 17%, floor lamp
                    // 14% and nightstand 14%.
                    var r = ctx.Rng.NextDouble();
                    FurniturePiece piece = r < 0.35 ? (oldStyle ? OldPieces.OldChair(ctx) : Level0Pieces.Chair(ctx))
                    : r < 0.55 ? (oldStyle ? OldPieces.OldCouch(ctx) : Level0Pieces.Couch(ctx, ctx.Chance(0.5f)))
                        : r < 0.72 ? HomePieces.Bookshelf(ctx)
                        : r < 0.86 ? LoungePieces.FloorLamp(ctx)
                        : OldPieces.Nightstand(ctx);
                    if (piece == null || piece.IsEmpty) continue;
                    bool seat = r < 0.35;
                    float p0 = piece.HalfZ * WorldScale;
                    // p is the distance inward from the side. Half of the chairs are pulled out to
                    // 1.4–2.8; every other piece sits against the wall at Inset plus its scaled
                    // half-depth plus 0.05.
                    float p = seat && ctx.Chance(0.5f) ? ctx.Range(1.4f, 2.8f) : Inset + p0 + 0.05f;
                    const float maxP = 3f;
                    // Keeps the piece's far edge within 3 of the side. For example, with p0 = 0.5
                    // and p = 2.8, the far edge is at 3.3, so p falls back to the wall position.
                    if (p + p0 > maxP) p = Inset + p0 + 0.05f;
                    // Starts on the side line (-n·hp), then moves p inward and u along the side.
                    Vector3 c = -n * hp + n * p + a * u;
                    // Only chairs pulled away from the wall get a random turn of up to ±120°;
                    // everything else faces straight inward.
                    float yaw = seat && p > 1.3f
                        ? Wyaw + ctx.Range(-120f, 120f) : Wyaw;
                    FurnitureFactory.PlaceFixed(
                        ctx, piece, new Vector2(c.x, c.z), yaw, 0f);
                    // Spacing checks read only the x component (u) of these entries.
                    placed.Add(new Vector2(u, p));
                    furniture++;
                    want--;
                }
            }
            return furniture;
        }

        /// <summary>
        /// Builds one chasm side: a top slab from y -0.3 to 0, then ChasmStoreys storeys, with
        /// storey k's floor at -k·ChasmPitch. Each storey is split into bays; a bay draws either
        /// its own style or one from the pool and gets floor, walls, ceiling, panels, joists,
        /// insulation, ducts and props. Bays drawn from the pool add to foreign, light anchors add
        /// to lights, and ChasmProp adds lamp anchors to lamps.
        /// </summary>
        private static void ChasmSide(TileBuildContext ctx, Side side,
            System.Random rng,
            ChasmStyle own, List<ChasmStyle> styles,
            ref int lamps, ref int lights, ref int foreign)
        {
            float Pitch = ChasmPitch;
            const int Storeys = ChasmStoreys;
            // doorFree is the ledge depth outward from the side wall, so e runs from 0 to 4.4. It
            // is also the length trimmed from each end of the East and West sides.
            const float doorFree = 4.4f;
            bool alongZ = side == Side.North || side == Side.South;
            Vector3 n = -Outward(side);
            Vector3 a = Vector3.Cross(Vector3.up, n);
            float halfPerp = alongZ ? ctx.HalfD : ctx.HalfW;
            float edge = alongZ ? ctx.HalfW : ctx.HalfD;
            // North and South span the whole edge; East and West stop doorFree short of each
            // corner, which is the depth of the North and South ledges.
            float lo = alongZ ? -edge : -(edge - doorFree);
            float hi = -lo;
            float yaw = WallPlan.Yaw(a);
            float outwardYaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
            var wood = BM("con_wall");
            var woodFurn = BM("furn_wood");
            var woodTrim = BM("home_rail_wood");
            var ductB = BM(ChasmDuct);
            var metalB = BM("furn_metal_black");

            // Maps side-local (u along the side, e out from the wall, y height) to tile space.
            Vector3 Pt(float u, float e, float y)
            {
                return -n * halfPerp + n * e + a * u + Vector3.up * y;
            }


            Box(wood, lo, hi, 0f, doorFree, -0.3f, -0.004f, 0f, 0f, false, true);
            for (int k = 1; k <= Storeys; k++)
            {
                // top is the ceiling height, 3.6 above this storey's floor. nextFloor lies 0.3
                // below the floor of the storey above, at the underside of that storey's slab.
                float fy = -k * Pitch;
                float top = fy + 3.6f;
                float nextFloor = fy + Pitch - 0.3f;
                // Rises from 1/Storeys at the first storey to 1 at the deepest; it lowers the prop
                // odds with depth.
                float integrity = k / (float)Storeys;

                // Each bay draws its style from the style pool.
                var bays = new List<(float a, float b, ChasmStyle st)>();
                // Bays are 4–9 wide. When less than 3 would remain after a bay, that bay takes the
                // rest, so the last bay ends exactly at hi. For example, with hi = 10, pos0 = 4
                // and width = 8, the remainder is -2, so width becomes 6.
                float pos0 = lo;
                while (pos0 < hi - 0.01f)
                {
                    float width = Range(4f, 9f);
                    if (hi - (pos0 + width) < 3f) width = hi - pos0;
                    // 14% of bays draw a random pool style. A bay counts as foreign only when the
                    // drawn object differs from own.
                    var st = styles.Count > 0 && NextDouble() < 0.14f
                        ? styles[rng.Next(styles.Count)] : own;
                    if (!ReferenceEquals(st, own)) foreign++;
                    bays.Add((pos0, pos0 + width, st));
                    pos0 += width;
                }

                // Sets how many bays carry a light anchor. Storeys up to 6 get 2 and storeys 7–8
                // get 1. Storeys 9–10 get 1 when side+k is even, else 0. Storey 11 gets 1 when
                // (side+k) % 4 is 0, or with 50% odds when it is 2. Deeper storeys get none.
                int solids = k > 6
                    ? (k > 8 ? (k > 10 ? (k == 11
                        && (((int)side + k) % 4 == 0
                        || ((int)side + k) % 4 == 2 && NextDouble() < 0.5f)
                        ? 1
                        : 0) : ((int)side + k) % 2 == 0 ? 1 : 0) : 1) : 2;

                // secondSolid sits about half the bay count past pillar, wrapped around. Its
                // offset is at least 1, so it never equals pillar; for example, with 5 bays and
                // pillar 3, it is (3+2) % 5 = 0.
                int pillar = solids > 0 ? rng.Next(bays.Count) : -1;
                int secondSolid = solids > 1 && bays.Count > 1
                    ? (pillar + Mathf.Max(1, bays.Count / 2)) % bays.Count : -1;
                // keepPct is 100 down to storey 5, then 90, 75, 55, 35 and 20 for storeys 6–10,
                // and 15 deeper; it is carried in the anchor name.
                int keepPct = k > 5
                    ? (k == 10 ? 20 : k == 9 ? 35 : k == 8 ? 55
                        : k == 7 ? 75 : k == 6 ? 90 : 15) : 100;
                // The chance that a bay's panel uses the lit material: 0.95 down to storey 6, then
                // 0.75, 0.6, 0.4 and 0.25 for storeys 7–10, and 0 deeper, so only the solid bays
                // stay lit there.
                float litChance = k > 6
                    ? (k == 10 ? 0.25f : k == 9 ? 0.4f : k == 8 ? 0.6f
                        : k == 7 ? 0.75f : 0f) : 0.95f;

                for (int bi = 0; bi < bays.Count; bi++)
                {
                    var (ba, bb, bs) = bays[bi];
                    var wall = BM(bs.Wall);
                    var floor = BM(bs.Floor);
                    var trim = BM(bs.Trim);
                    // Ceilings below storey 5 go into the separate dark builder set.
                    var ceilB = k > 5 ? BMDark(bs.Ceiling)
                        : BM(bs.Ceiling);
                    // Each bay gets a floor across the ledge depth, a slab beneath it, a back-wall
                    // band up to top, skirting trim, and a wood band from the ceiling up to the
                    // next storey's slab.
                    Flat(floor, ba, bb, 0f, doorFree, fy, true, bs.FloorUv);
                    Box(wood, ba, bb, 0f, doorFree, fy - 0.3f, fy - 0.004f, 0f, 0f, false, true);
                    Box(wall, ba, bb, 0f, Inset, fy, top, fy, bs.WallV, false, false);
                    Box(trim, ba, bb, Inset, 0.12f, fy, fy + 0.135f, 0f, 0f, true, true);
                    Box(wood, ba, bb, 0f, Inset, top, nextFloor, 0f, 0f, false, false);
                    // Only North and South close off their ends, with an Inset-thick end wall at
                    // the first and last bay that spans the full ledge depth; the shortened East
                    // and West sides run up against these.
                    if (side == Side.North || side == Side.South)
                    {
                        if (bi == 0 || bi == bays.Count - 1)
                        {
                            // untied and tied are the outer and inner faces of the end wall; the
                            // 0.02 trim sits on the inner face.
                            float untied = bi == 0 ? lo : hi - Inset;
                            float tied = bi == 0 ? lo + Inset : hi;
                            Box(wall, untied, tied, 0f, doorFree, fy, top, fy, bs.WallV, false, false);
                            Box(trim, bi == 0 ? tied : untied - 0.02f,
                                bi == 0 ? tied + 0.02f : untied,
                                Inset, doorFree, fy, fy + 0.135f, 0f, 0f, true, true);
                            Box(wood, untied, tied, 0f, doorFree, top, nextFloor, 0f, 0f, false, false);
                            Box(wood, untied, tied, 0f, doorFree, fy - 0.3f, fy, 0f, 0f, false, false);
                        }
                    }

                    // The ceiling: a few squares are tumbled slabs, hung
                    // askew like tiles that gave way.
                    const float slatStep = 1.62f;
                    var slats = ceilB;
                    // The ceiling is laid in 1.62-deep strips starting at Inset. Only the strip
                    // that reaches doorFree can get a 0.81-wide gap, with 35% odds, and 55% of
                    // those gaps also drop a tilted slab. Each strip is laid twice, 0.035 apart
                    // with opposite flags, to give a top face and a bottom face.
                    for (float x = Inset; x < doorFree - 0.05f;
                         x += slatStep)
                    {
                        float x2 = Mathf.Min(doorFree, x + slatStep);
                        if (x2 >= doorFree - 0.01f && NextDouble() < 0.35f)
                        {
                            // Keeps the gap FloodSlab from the bay's start and 1.4 from its end.
                            float xp = Range(ba + FloodSlab, bb - 1.4f);
                            float pieceEnd = xp + 0.81f;
                            foreach (var (px, pe) in new[] {
                                (ba, xp), (pieceEnd, bb) })
                            {
                                Flat(slats, px, pe, x, x2,
                                    top, false, bs.CeilUv);
                                Flat(slats, px, pe, x, x2,
                                    top + 0.035f, true, bs.CeilUv);
                            }
                            if (NextDouble() < 0.55f)
                            {
                                // Turns by the wall yaw, then pitches 35–75° and rolls ±10°.
                                // Offsetting the centre by half the strip depth along the tilted
                                // axis leaves the slab hinged at the strip's inner edge x.
                                var tilt = Quaternion.AngleAxis(yaw, Vector3.up)
                                    * Quaternion.Euler(
                                        Range(35f, 75f), 0f, Range(-10f, 10f));
                                slats.SolidBox(Pt((xp + pieceEnd) / 2f,
                                        x, top) + tilt * new Vector3(
                                        0f, 0f, (x2 - x) / 2f),
                                    new Vector3(pieceEnd - xp - 0.02f, 0.035f,
                                        x2 - x),
                                    yaw, 1f, true, true);
                            }
                        }
                        else
                        {
                            Flat(slats, ba, bb, x, x2, top, false, bs.CeilUv);
                            Flat(slats, ba, bb, x, x2, top + 0.035f, true, bs.CeilUv);
                        }
                    }

                    // The lip trim always uses the side's own style, so the edge looks the same
                    // across foreign bays.
                    var flour = BM(own.Trim);
                    Box(flour, ba, bb, doorFree - 0.03f, doorFree,
                        top - 0.02f, top + 0.035f, 0f, 0f, true, true);

                    // Solid bays always keep their panel lit.
                    bool keep = NextDouble() < litChance
                                || bi == pillar || bi == secondSolid;
                    // The panel centre lies mid-bay and 0.3 past the middle of the ledge depth.
                    float cxF = (ba + bb) / 2f,
                        cyF = doorFree / 2f + 0.3f;
                    // Styles with NoPanels skip the panel, but solid bays still get their light
                    // anchors.
                    if (!bs.NoPanels)
                    {
                        var panelB = BM(keep ? bs.Panel : bs.Dead);
                        if (bs.Panels == PanelShape.Round)
                        {
                            Vector3 pc = Pt(cxF, cyF, top - 0.012f);
                            panelB.Disc(pc.x, pc.z, top - 0.012f, 0.21f, 20, true);
                        }
                        else
                        {
                            // The rectangular panel is 0.78 by 1.58, faces down, and uses 0–1 UVs.
                            const float halfU = 0.39f, halfE = 0.79f;
                            panelB.Quad(Pt(cxF - halfU, cyF - halfE, top - 0.006f),
                                Pt(cxF + halfU, cyF - halfE, top - 0.006f),
                                Pt(cxF + halfU, cyF + halfE, top - 0.006f),
                                Pt(cxF - halfU, cyF + halfE, top - 0.006f),
                                Vector3.down, Vector2.zero, new Vector2(1f, 0f),
                                Vector2.one, new Vector2(0f, 1f));
                        }
                    }
                    if (bi == pillar || bi == secondSolid)
                    {
                        // The name carries the side index, storey, keepPct, an optional ChasmTint
                        // suffix and ChasmLightSuffix. For example, side 2 at storey 3 gives
                        // "LightAnchor_S_chasm2x3_k100" followed by the suffixes. The anchor sits
                        // 0.05 below the ceiling.
                        ctx.Child(
                            "LightAnchor_S_chasm"
                            + ((int)side).ToString()
                            + "x" + k.ToString()
                            + "_k" + keepPct.ToString()
                            + ChasmTint(NextDouble(), k) + ChasmLightSuffix,
                            Pt(cxF, cyF, top - 0.05f));
                        lights++;
                    }

                    // Under the storey above, a wood beam runs along the lip and joists cross from
                    // the wall every 0.6, starting 0.3 into the bay.
                    float railY = nextFloor;
                    float ceilTop = top + 0.035f;
                    const float interval = 0.6f;
                    Box(woodTrim, ba, bb, doorFree - 0.14f, doorFree - 0.01f,
                        railY - 0.3f, railY, 0f, 0f, true, true);
                    for (float xo = ba + 0.3f; xo < bb - Inset;
                         xo += interval)
                        Box(woodFurn, xo - 0.035f, xo + 0.035f,
                            Inset, doorFree - 0.14f,
                            railY - 0.26f, railY, 0f, 0f, true, true);

                    // The duct runs the bay's length at e = 1.5, raised its radius plus
                    // RedTubeChance above the ceiling top.
                    const float tubeFrac = 1.5f, tubeR = 0.17f;
                    float tubeZ = ceilTop + tubeR + RedTubeChance;
                    ductB.Tube(Pt(ba + 0.05f, tubeFrac, tubeZ),
                        Pt(bb - 0.05f, tubeFrac, tubeZ), tubeR,
                        Storeys, true);
                    // Batts sit between the joists: staggerU - 0.3 falls on a joist, and the two
                    // boxes flank it. A slot is skipped 12% of the time, and 72% of batts are
                    // yellow, the rest pink.
                    const float staggerInt = 0.6f;
                    float staggerU = ba + staggerInt;
                    while (staggerU < bb - 0.35f)
                    {
                        if (!(NextDouble() < 0.12f))
                        {
                            var insulation = BM(NextDouble() < 0.72f
                                ? ChasmInsulation : ChasmInsulationPink);
                            float lo2 = Range(0.15f, NarrowRampHalf);
                            // 70% of batts run to 0.16 short of the lip; the rest stop at a random
                            // point at least 1 past their start.
                            float hi2 = NextDouble() < 0.7f
                                ? doorFree - 0.16f : Range(lo2 + 1f, doorFree - 0.2f);
                            Box(insulation, staggerU - 0.27f, staggerU - 0.04f,
                                lo2, hi2, railY - 0.25f, railY - 0.11f,
                                0f, 0f, true, true);
                            Box(insulation, staggerU - 0.56f + 0.04f, staggerU - 0.3f,
                                lo2, hi2, railY - 0.25f, railY - 0.11f,
                                0f, 0f, true, true);
                            // A batt reaching within 0.3 of the lip has a 12% chance of a flap
                            // hanging over the edge. The flap is built at the origin, then placed
                            // at the lip turned outward ±40° and tipped 2–6°.
                            if (hi2 >= doorFree - 0.3f
                                && NextDouble() < 0.12f)
                            {
                                float hgt = Range(0.9f, 1.3f);
                                float ub = Range(0.2f, 0.45f);
                                var sag = Quaternion.Euler(0f,
                                        outwardYaw + Range(-40f, 40f), 0f)
                                    * Quaternion.Euler(
                                        Range(2f, 6f), 0f, Range(-3f, 3f));
                                var vb = new MeshBuilder();
                                vb.SolidBox(Vector3.zero,
                                    new Vector3(0.5f, 0.12f, hgt), 0f, 1f, true, true);
                                insulation.Append(vb,
                                    Matrix4x4.TRS(
                                        Pt(staggerU - 0.3f,
                                            doorFree, ceilTop)
                                        + sag * new Vector3(
                                            0f, RedTubeChance,
                                            ub - hgt / 2f),
                                        sag, Vector3.one));
                            }
                            // 7% chance of a loose batt lying askew on top of the ceiling.
                            if (NextDouble() < 0.07f)
                                insulation.SolidBox(
                                    Pt(staggerU - 0.3f,
                                        Range(1f, doorFree - 0.8f),
                                        ceilTop + 0.07f),
                                    new Vector3(0.5f, 0.12f,
                                        Range(0.8f, 1.4f)),
                                yaw + Range(-25f, 25f), 1f, true, true);
                        }
                        staggerU += staggerInt;
                    }
                    // 22% chance of a drooping duct through 9 points, from doorFree -
                    // NarrowRampHalf out to doorFree + HomeDoorChance. Its height drops by the
                    // square of the step from ceilTop + 0.3 to ceilTop - 0.9, so it bends downward
                    // more steeply toward its end.
                    if (NextDouble() < 0.22f)
                    {
                        float xa = Range(ba + staggerInt,
                            bb - staggerInt);
                        var dropQuery = new List<Vector3>();
                        for (int s = 0; s <= 8; s++)
                        {
                            float hs = s / 8f;
                            dropQuery.Add(Pt(xa + hs * Range(-0.1f, Inset),
                                Mathf.Lerp(doorFree - NarrowRampHalf,
                                    doorFree + HomeDoorChance, hs),
                                Mathf.Lerp(ceilTop + 0.3f,
                                    ceilTop - 0.9f, hs * hs)));
                        }
                        ductB.SweepTube(dropQuery, 0.13f, 10, true, true);
                    }

                    // 30% chance of 1–3 thin hanging wires of radius 0.008 near the lip;
                    // rng.Next(1, 4) yields 1, 2 or 3.
                    if (NextDouble() < 0.3f)
                    {
                        int cnt = rng.Next(1, 4);
                        for (; cnt > 0; cnt--)
                        {
                            float x = Range(ba + 0.3f,
                                bb - 0.3f);
                            float dr = Range(FloodSlab, 1.6f);
                            metalB.Tube(Pt(x, doorFree - 0.05f,
                                    ceilTop + HbFrontEndZ),
                                Pt(x + Range(-0.15f, 0.15f),
                                    doorFree + Range(-0.1f, Inset),
                                    ceilTop + HbFrontEndZ - dr),
                                0.008f, 4, false);
                        }
                    }

                    // Every boundary between two bays gets a post; 80% of them also get a
                    // partition whose two faces take the styles of the bays on either side.
                    if (bi + 1 < bays.Count)
                    {
                        float pu = bays[bi + 1].a;
                        if (NextDouble() < 0.8f)
                            ChasmPartition(ctx, Pt,
                                a, n, pu, fy, top,
                                rng, bs, bays[bi + 1].st);
                        Box(woodTrim, pu - 0.08f, pu + 0.08f,
                            doorFree - 0.16f, doorFree - 0.005f,
                            fy, railY - 0.3f, 0f, 0f, true, true);
                    }
                    // Extra posts every 3, each at half odds, stopping 1.5 short of the bay's end.
                    for (float xcm = ba + 3f; xcm < bb - 1.5f;
                         xcm += 3f)
                    {
                        if (NextDouble() >= 0.5f) continue;
                        Box(woodTrim, xcm - 0.07f, xcm + 0.07f,
                            doorFree - 0.14f, doorFree - 0.005f,
                            fy, railY - 0.3f, 0f, 0f, true, true);
                    }

                    // Two independent prop rolls: the first drops from 0.9 to 0.45 with depth, the
                    // second moves from FloodSlab to Inset.
                    if (NextDouble() < Mathf.Lerp(0.9f, 0.45f, integrity))
                        ChasmProp(
                            ctx, Pt,
                            n, a, ba, bb, doorFree, fy, outwardYaw,
                            rng, ref lamps, k, bs);
                    if (NextDouble() < Mathf.Lerp(FloodSlab, Inset,
                        integrity))
                        ChasmProp(
                            ctx, Pt,
                            n, a, ba, bb, doorFree, fy, outwardYaw,
                            rng, ref lamps, k, bs);
                }
            }
        }

        /// <summary>A wall between two neighbouring bays, open toward
        /// the chasm edge; sometimes with a doorway near the back wall
        /// or a wide arch under a lintel.</summary>
        private static void ChasmPartition(
            TileBuildContext ctx, Func<float, float, float, Vector3> Pt,
            Vector3 a, Vector3 n, float u, float fy, float top,
            System.Random rng, ChasmStyle left, ChasmStyle right)
        {
            // openR is how far the wall reaches out from the back wall. Three times in four it is
            // 4.38, just short of the 4.4 ledge; otherwise it is 45–80% of 4.4, from 1.98 to 3.52,
            // leaving the edge open.
            float openR = rng.NextDouble() < 0.25
                ? Mathf.Lerp(0.45f, 0.8f, (float)rng.NextDouble()) * 4.4f
                : 4.38f;
            var wl = BM(left.Wall);
            var wr = BM(right.Wall);
            // Builds a 0.14-thick slab spanning e from ea to eb and y from ya to yb at u. The left
            // face uses the left bay's wall and the right face the right bay's; the edge cap, top
            // and bottom all go to the left builder. Spans under 0.01 are skipped.
            void Piece(float ea, float eb, float ya, float yb)
            {
                if (eb - ea < 0.01f || yb - ya < 0.01f) return;
                Vector3 L0u = Pt(u, ea, ya) - a * 0.07f;
                Vector3 L1u = Pt(u, eb, ya) - a * 0.07f;
                Vector3 R0u = Pt(u, ea, ya) + a * 0.07f;
                Vector3 R1u = Pt(u, eb, ya) + a * 0.07f;
                Vector3 up = Vector3.up * (yb - ya);
                wl.Quad(L0u, L0u + up, L1u + up, L1u, -a,
                    V(wl, left, ea, ya), V(wl, left, ea, yb),
                    V(wl, left, eb, yb), V(wl, left, eb, ya));
                wr.Quad(R0u, R0u + up, R1u + up, R1u, a,
                    V(wr, right, ea, ya), V(wr, right, ea, yb),
                    V(wr, right, eb, yb), V(wr, right, eb, ya));
                wl.Quad(L1u, L1u + up, R1u + up, R1u, n,
                    new Vector2(0f, (ya - fy) / left.WallV),
                    new Vector2(0f, (yb - fy) / left.WallV),
                    new Vector2(0.07f, (yb - fy) / left.WallV),
                    new Vector2(0.07f, (ya - fy) / left.WallV));
                wl.Quad(L0u + up, L1u + up, R1u + up, R0u + up, Vector3.up,
                    Vector2.zero, new Vector2(0f, Inset), new Vector2(Inset, Inset),
                    new Vector2(Inset, 0f));
                wl.Quad(L0u, L1u, R1u, R0u, Vector3.down, Vector2.zero,
                    new Vector2(0f, Inset), new Vector2(Inset, Inset),
                    new Vector2(Inset, 0f));
            }

            // The texture repeats every 2 units outward and every WallV units up from the floor.
            Vector2 V(MeshBuilder mb, ChasmStyle st, float o, float y)
            {
                return new Vector2(o / 2f, (y - fy) / st.WallV);
            }

            // Below 0.22 gives a doorway. From 0.22 to 0.4 gives an arch, but only when openR >
            // 3.6, which only the 4.38 case meets; everything else is a plain wall.
            double kind = rng.NextDouble();
            if (kind < 0.22)
            {
                // A doorway near the back wall.
                float ea = 0.6f, eb = ea + 1.6f;
                // The doorway runs from e 0.6 to 2.2 and is 2.7 high. When openR is under 2.2, the
                // third piece has a negative span and Piece skips it.
                Piece(Inset, ea, fy, top);
                Piece(ea, eb, fy + 2.7f, top);
                Piece(eb, openR, fy, top);
            }
            else if (kind < 0.4 && openR > 3.6f)
            {
                // A wide arch with a lintel across the opening.
                const float lintelBottom = 3.1f;
                // With openR = 4.38, hi = min(3.88, 3.0) = 3.0, so the arch spans e 0.6–3.0 under
                // a lintel from 3.1 up to top.
                float lo = 0.6f, hi = Mathf.Min(openR - 0.5f, lo + 2.4f);
                Piece(Inset, lo, fy, top);
                Piece(hi, openR, fy, top);
                ArchLintel(ctx, wl,
                    Pt(u, 0f, 0f) + a * 0.07f, n, a, 0.14f,
                    lo, hi, fy + lintelBottom, top, 0f, true,
                    WallPlan.Yaw(n));
            }
            else
                Piece(Inset, openR, fy, top);
        }

        /// <summary>Something on a ledge: a fake door, a low block of
        /// wall, or a piece of furniture, sometimes knocked over or
        /// sunk into the floor.</summary>
        private static void ChasmProp(
            TileBuildContext ctx, Func<float, float, float, Vector3> Pt,
            Vector3 n, Vector3 a,
            float ua, float ub, float e, float fy, float faceYaw,
            System.Random rng, ref int lamps, int storey,
            ChasmStyle st)
        {
            // Every roll comes from the side's rng, so the props follow that generator's sequence.
            float R()
            {
                return (float)rng.NextDouble();
            }

            float Rng(float lo, float hi)
            {
                return Mathf.Lerp(lo, hi, R());
            }

            // Keeps the prop 1 in from each end of the bay.
            float u = Rng(ua + 1f, ub - 1f);
            // pick selects a fake door below 0.14 and a low wall from 0.14 to 0.22. Furniture
            // takes the rest: seats to 0.46, lamp or plant to 0.58, couch or desk to 0.7, shelf or
            // cabinet to 0.8, nightstand or cabinet to 0.9, then couch or bookshelf.
            var pick = R();
            if (pick < 0.14)
            {
                var (faceTex, _, knobTex, _, _) = FeatureFactory.FakeDoorStyle(ctx);
                // The door face is 1.1 by 2.6, set 0.12 off the wall, with 0.08 jambs and a head
                // 1.26 wide (1.1 + 2·0.08).
                const float w = 1.1f, h = 2.6f;
                float w2 = w / 2f;
                float h2 = h / 2f;
                BM(faceTex).Quad(Pt(u - w2, 0.12f, fy),
                    Pt(u - w2, 0.12f, fy + h),
                    Pt(u + w2, 0.12f, fy + h),
                    Pt(u + w2, 0.12f, fy),
                    n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                var frameB = BM(st.Trim);
                float frameYaw = WallPlan.Yaw(a);
                foreach (float end in new[] { u - w2 - 0.04f, u + w2 + 0.04f })
                    frameB.SolidBox(Pt(end, 0.115f, fy + h2 + 0.04f),
                        new Vector3(0.08f, h + 0.08f, 0.03f), frameYaw, 1f,
                        true, false);
                frameB.SolidBox(Pt(u, 0.115f, fy + h + 0.04f), new Vector3(1.26f, 0.08f, 0.03f),
                    frameYaw, 1f, true, false);
                BM(knobTex).Cylinder(Pt(u + w2 - Inset, 0.16f, fy + 1f),
                    0.035f, 0.05f, 8, true, true, 1f);
                return;
            }

            if (pick < 0.22)
            {
                // The block starts between 1 and e - 2.5 (that upper limit is at least 1.1), runs
                // NarrowRampHalf–2.4 long, stops no nearer than FloodSlab to the lip, and is
                // centred 0.6 above the floor.
                float lo = Rng(1f, Mathf.Max(1.1f, e - 2.5f));
                float p0 = Mathf.Min(e - FloodSlab, lo + Rng(NarrowRampHalf, 2.4f));
                BM(st.Wall).SolidBox(Pt(u, (lo + p0) / 2f, fy + 0.6f),
                    new Vector3(p0 - lo, NarrowRampHalf, 0.16f),
                    WallPlan.Yaw(n), 1f, true, false);
                return;
            }

            // p lies between 1 and e - 1, with the upper limit at least 1.05.
            float p = Rng(1f, Mathf.Max(1.05f, e - 1f));
            Vector3 c = Pt(u, p, fy);
            bool lying = false;
            bool upright = false;
            bool wall = false;
            bool cans = false;
            bool isHome = st.Id == "HOME";
            bool isOffice = st.Id == "OFF";
            bool isPool = st.Id == "PR";
            FurniturePiece f;
            // The chair band picks a piece by style id: home armchair, office chair, pool plastic
            // chair, or otherwise a Level 0 or old chair at even odds.
            if (pick < 0.46)
            {
                f = isHome ? HomeSeating.Armchair(ctx)
                    : isOffice ? OfficePieces.Chair(ctx)
                    : isPool ? (FurniturePiece)PoolroomsPieces.PlasticChair(ctx)
                    : (ctx.Chance(0.5f)
                        ? Level0Pieces.Chair(ctx)
                        : OldPieces.OldChair(ctx));
                lying = rng.NextDouble() < 0.6;
            }
            else if (pick < 0.58)
            {
                f = isPool ? (FurniturePiece)PoolroomsPieces.Plant(ctx)
                    : LoungePieces.FloorLamp(ctx);
                cans = !isPool;
            }
            else if (pick < 0.7)
            {
                f = isHome ? HomeSeating.Couch(ctx)
                    : isOffice ? OfficePieces.DeskUnit(ctx)
                    : Level0Pieces.Couch(
                        ctx, (rng.NextDouble() < 0.5));
                wall = true;
            }
            else if (pick < 0.8)
            {
                f = isOffice ? OfficePieces.FilingCabinet(ctx)
                    : HomePieces.Bookshelf(ctx);
                wall = true;
                lying = rng.NextDouble() < 0.25;
            }
            else if (pick < 0.9)
            {
                f = rng.NextDouble() < 0.5
                    ? OldPieces.Nightstand(ctx)
                    : OfficePieces.FilingCabinet(ctx);
                upright = rng.NextDouble() < 0.5;
            }
            else
            {
                f = rng.NextDouble() < 0.5
                    ? Level0Pieces.Couch(ctx, false)
                    : HomePieces.Bookshelf(ctx);
                upright = true;
            }

            if (f == null || f.IsEmpty) return;
            // Pieces are scaled to world size before their half-depth and pivot are used below.
            f.Scale(WorldScale);
            // Wall pieces face the ledge exactly; when standing, they are pushed back so their
            // rear touches Inset + 0.03.
            float yaw = wall ? faceYaw : faceYaw + Rng(-70f, 70f);
            if (wall && !lying)
                c = Pt(u, Inset + f.HalfZ + 0.03f, fy);
            var bq = Quaternion.Euler(0f, yaw, 0f);
            float liftZ = 0f;
            // A lying piece is tipped ±90° about its local X axis and lifted by HalfZ so it rests
            // on the floor.
            if (lying)
            {
                bq *= Quaternion.Euler(
                    rng.NextDouble() < 0.5 ? 90f : -90f, 0f, 0f);
                liftZ = f.HalfZ;
            }

            // Translate(-Pivot) is applied first, moving the pivot to the origin before the piece
            // is turned and placed.
            var Yw = Matrix4x4.TRS(c + Vector3.up * liftZ, bq,
                                Vector3.one)
                * Matrix4x4.Translate(-f.Pivot);
            // Upright pieces sink 30–60% of their height and tilt up to ±18°, and their parts go
            // through AppendClipped with two heights just below the floor.
            if (upright)
            {
                float sink = f.Height * Rng(0.3f, 0.6f);
                var Yw2 = Matrix4x4.TRS(c + Vector3.down * sink,
                        bq * Quaternion.Euler(
                            Rng(-18f, 18f), 0f, Rng(-18f, 18f)),
                        Vector3.one)
                    * Matrix4x4.Translate(-f.Pivot);
                foreach (var (t, piece) in f.Parts)
                    BM(t).AppendClipped(piece, Yw2, fy - 0.08f, fy - 0.25f);
                return;
            }

            foreach (var (t, piece) in f.Parts)
                BM(t).Append(piece, Yw);
            // Lamp anchors go only on standing floor lamps on storeys 2–9, with 60% odds, 1.95
            // above the base. lamps is the ref counter, so the cap of 4 covers every call that
            // shares it.
            if (cans && !lying && lamps < 4 && storey >= 2 && storey <= 9
                && rng.NextDouble() < 0.6)
            {
                ctx.Child("LightAnchor_S_chasmlamp" + lamps + "_lamp",
                    c + Vector3.up * 1.95f);
                lamps++;
            }
        }

        /// <summary>Rarely tints a chasm light green or warm; the
        /// suffix is carried on the anchor name.</summary>
        private static string ChasmTint(float roll, int storey)
        {
            // Rolls below 0.083 give green, except on storeys 1–2, which get warm; rolls from
            // 0.083 to 0.208 give warm; higher rolls give no suffix.
            if (roll < 0.083f) return storey > 2 ? ChasmGreen : ChasmWarm;
            if (roll < 0.208f) return ChasmWarm;
            return "";
        }

        /// <summary>One mesh builder per material key for the chasm.</summary>
        private static MeshBuilder BM(string key)
        {
            // Creates the builder on first use; later calls with the same key return that same
            // builder.
            if (!below.TryGetValue(key, out var m))
                below[key] = m = new MeshBuilder();
            return m;
        }

        private static MeshBuilder BMDark(string key)
        {
            // Same as BM, but uses the belowDark dictionary.
            if (!belowDark.TryGetValue(key, out var m))
                belowDark[key] = m = new MeshBuilder();
            return m;
        }

        internal static void RegisterChasmMaterials()
        {
            // Registers the duct as tinted metal and the two insulation colours as fabric under
            // their chasm keys.
            MaterialLibrary.Register(ChasmDuct, () => FurnitureTextureGen.Metal, 0.55f, 0f, false, new Color(0.78f, 0.78f, 0.76f));
            MaterialLibrary.Register(ChasmInsulation, () => FurnitureTextureGen.Fabric, 0.02f, 0f, false, new Color(0.95f, 0.8f, 0.36f));
            MaterialLibrary.Register(ChasmInsulationPink, () => FurnitureTextureGen.Fabric, 0.02f, 0f, false, new Color(0.92f, 0.62f, 0.64f));
        }

        /// <summary>Floor for this tile: full slab with every hole
        /// carved out, then the holes themselves.</summary>
        private static void BuildFloor(TileBuildContext ctx)
        {
            // Starts from one rectangle covering the whole tile and cuts every hole out of it.
            TileSpec spec = ctx.Spec;
            float hw = ctx.HalfW, hd = ctx.HalfD;
            var pieces = new List<Rect>
            {
                Rect.MinMaxRect(-hw, -hd, hw, hd)
            };
            foreach (var h in spec.Holes)
                pieces = Subtract(pieces, HoleRect(ctx, h));
            foreach (var r in pieces)
            {
                // Pieces thinner than 0.01 are skipped. Each remaining piece gets a floor mesh and
                // a 0.5-thick collider whose top is at y = 0, since its centre is at -0.25.
                if (r.width < 0.01f || r.height < 0.01f) continue;
                ctx.Mesh(ctx.FloorKey).FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, 0f, true, ctx.Biome.FloorUvScale);
                var topSlab = ctx.Collider(new Vector3(r.center.x, -0.25f, r.center.y), new Vector3(r.width, 0.5f, r.height));
                SafeTag(topSlab.gameObject, ctx.Biome.FloorTag);
            }

            // Hole geometry is built after the solid floor.
            foreach (FloorHole h in spec.Holes) BuildHole(ctx, h);
        }

        internal static Rect HoleRect(TileBuildContext ctx, FloorHole h)
        {
            // Clamps the hole to 0.6 inside each tile edge and keeps it at least 0.2 wide in each
            // direction. For example, with HalfW = 10, X = 9 and SX = 4, x0 = 7 and x1 = min(11,
            // 9.4) = 9.4.
            float x0 = Mathf.Max(h.X - h.SX / 2f, -ctx.HalfW + 0.6f);
            float x1 = Mathf.Min(h.X + h.SX / 2f, ctx.HalfW - 0.6f);
            float z0 = Mathf.Max(h.Z - h.SZ / 2f, -ctx.HalfD + 0.6f);
            float z1 = Mathf.Min(h.Z + h.SZ / 2f, ctx.HalfD - 0.6f);
            return Rect.MinMaxRect(x0, z0, Mathf.Max(x0 + 0.2f, x1), Mathf.Max(z0 + 0.2f, z1));
        }
    }
}
