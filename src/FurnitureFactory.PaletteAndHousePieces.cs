/*
 * Builds the loose-furniture palette for level-0 tiles and three house or kitchen pieces made from
 * primitive shapes. Level0Palette draws one heavily weighted seat from a list of unique kinds,
 * sometimes adds a second, then adds several accessible kinds without repeats; Turned sets each
 * kind's turning limits. RangeCounter, PantryCounter and HouseDining each create a FurniturePiece
 * and add geometry in local space, with y up and fronts facing +z. Each then adds one collision
 * box and a tabletop scrap spot. Every random choice is read from the TileBuildContext passed in.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Furniture factory — free-standing loose furniture: one guaranteed
    /// unique piece (chair, couch, waiting chairs...) plus weighted fill from
    /// the accessible office and level-0 props.
    /// </summary>
    internal static partial class FurnitureFactory
    {
        // ---- shared helpers -------------------------------------------

        static List<Kind> Level0Palette(TileBuildContext ctx)
        {
            // Candidates for the guaranteed piece. The Turned arguments set the angle limit and
            // free turn for each kind.
            var unique = new List<Kind>
            {
                Turned(K("l0 chair", 1f, Place.Floor,
                    c => Level0Pieces.Chair(c)), 35f, 180f),
                Turned(K("l0 couch red", 1f, Place.Wall, c => Level0Pieces.Couch(c, true)), 18f),
                Turned(K("l0 couch green", 1f, Place.Wall, c => Level0Pieces.Couch(c, false)), 18f),
                Turned(K("lone chair", 1f, Place.Floor,
                    c => OfficePieces.Chair(c)), 35f, 180f),
                Turned(K("lounge couch", 0.7f, Place.Wall, c => LoungePieces.Couch(c)), 15f),
                Turned(K("waiting chairs", 0.7f, Place.Wall, c => OfficeAdditions.WaitingChairs(c)), 10f),
            };
            // Fill candidates. Each pick is removed from this list, so the same kind never appears
            // twice in the fill.
            var accessible = new List<Kind>
            {
                Turned(K("armchair", 1f, Place.Floor, c => LoungePieces.Armchair(c)), 30f, 180f),
                Turned(K("old chair", 1f, Place.Floor, c => OldPieces.OldChair(c)), 40f, 180f),
                Turned(K("mesh chair", 0.8f, Place.Floor, c => OpenOfficePieces.MeshChair(c)), 45f, 180f),
                Turned(K("plastic chair", 0.6f, Place.Floor, c => PoolroomsPieces.PlasticChair(c)), 45f, 180f),
                Turned(K("coffee table", 0.8f, Place.Center, c => LoungePieces.CoffeeTable(c)), 0f, 30f),
                Turned(K("end table", 0.8f, Place.Floor, c => OfficeLobbyPieces.EndTable(c)), 12f, 30f),
                Turned(K("floor lamp", 0.7f, Place.Floor, c => LoungePieces.FloorLamp(c)), 0f, 180f),
                Turned(K("nightstand", 0.6f, Place.Wall, c => OldPieces.Nightstand(c)), 15f),
                Turned(K("bookshelf", 0.6f, Place.Wall, c => HomePieces.Bookshelf(c)), 8f),
                Turned(K("filing cabinet", 0.7f, Place.Wall, c => OfficePieces.FilingCabinet(c)), 10f),
                Turned(K("lateral cabinet", 0.5f, Place.Wall, c => OfficeAdditions.LateralCabinet(c, c.Chance(0.5f))), 8f),
                Turned(K("shelving", 0.5f, Place.Wall, c => StoragePieces.Shelving(c)), 6f),
                Turned(K("desk", 0.6f, Place.Floor, c => OfficePieces.DeskUnit(c)), 15f, 25f),
                Turned(K("tanker desk", 0.4f, Place.Floor, c => OfficeMore.TankerDesk(c)), 12f, 25f),
                Turned(K("water dispenser", 0.5f, Place.Wall, c => OfficeMore.WaterDispenser(c)), 10f),
                Turned(K("trash can", 0.6f, Place.Floor, c => OfficeMore.TrashCan(c)), 0f, 180f),
                Turned(K("potted plant", 0.5f, Place.Floor, c => OfficeExtras.PottedPlant(c)), 0f, 180f),
                Turned(K("stacked chairs", 0.4f, Place.Wall, c => OfficeExtras.StackedChairs(c)), 15f),
            };

            var pool = new List<Kind>();
            // The chosen unique kind gets a weight between 1.4 and 2.2, well above the fill
            // weights of 0.5 to 1.3, so it makes up most of the placements.
            var first = PickKind(ctx, unique);
            first.Weight = ctx.Range(1.4f, 2.2f);
            pool.Add(first);
            // With a 35% chance, a second unique kind is picked by uniform index rather than
            // through PickKind. It is dropped if it shares the first kind's name, so the pool
            // holds one or two unique kinds.
            if (ctx.Chance(0.35f))
            {
                var alt = unique[ctx.RangeInt(0, unique.Count)];
                if (alt.Name != first.Name)
                {
                    alt.Weight = ctx.Range(0.6f, 1.2f);
                    pool.Add(alt);
                }
            }
            // The number of fill kinds comes from ctx.RangeInt(2, 5). The Count check stops the
            // loop early if the accessible list runs out.
            int fill = ctx.RangeInt(2, 5);
            for (int i = 0; i < fill && accessible.Count > 0; i++)
            {
                var k = PickKind(ctx, accessible);
                accessible.Remove(k);
                k.Weight = ctx.Range(0.5f, 1.3f);
                pool.Add(k);
            }
            return pool;
        }

        /// <summary>
        /// Sets the turn limits on the given kind and returns the same kind, so calls can be nested
        /// inside the list initializers. TurnChance is fixed at 0.45 for every kind.
        /// </summary>
        static Kind Turned(Kind k, float wallDeg, float freeDeg = 0f)
        {
            k.AngleMax = wallDeg;
            k.FreeTurn = freeDeg;
            k.TurnChance = 0.45f;
            return k;
        }

        /// <summary>
        /// Kitchen counter with a 0.76-wide range unit at x = divider, flanked by a cabinet run on
        /// each side.
        /// </summary>
        static FurniturePiece RangeCounter(TileBuildContext ctx)
        {
            var p = new FurniturePiece("range_counter");

            // The range sits 0.2 off centre, so one cabinet run is longer than the other.
            float counterLen = ctx.Chance(0.5f) ? 2.0f : 2.3f;
            float divider = ctx.Chance(0.5f) ? -0.2f : 0.2f;

            p.Top("furn_rubber", new Vector3(0f, ClaimMargin, -0.05f),
                new Vector3(counterLen - 0.02f, 0.1f, 0.5f));
            foreach (float side in new[] { -1f, 1f })
            {
                // The left run spans from -counterLen/2 to divider-0.38, and the right run from
                // divider+0.38 to counterLen/2, leaving exactly the range width between them.
                // Example: with length 2.0 and divider -0.2, the left run is -1.0 to -0.58 (0.42
                // long) and the right run is 0.18 to 1.0 (0.82 long).
                float s0 = side < 0f ? -counterLen / 2f : divider + 0.38f;
                float s1 = side < 0f ? divider - 0.38f : counterLen / 2f;
                float len = s1 - s0;
                float c = (s0 + s1) / 2f;
                // Skips a run too short to hold a cabinet. With the lengths chosen above, each run
                // is at least 0.42.
                if (len < 0.2f) continue;
                p.Top("l0_cab_wood", new Vector3(c, 0.48f, -0.02f),
                    new Vector3(len, 0.76f, 0.56f), 0.006f);
                // About one door per 0.45 of length, with at least one. Example: 0.42 gives 1
                // door, and 0.82 rounds 1.82 up to 2 doors.
                int doors = Mathf.Max(1, Mathf.RoundToInt(len / 0.45f));
                for (int i = 0; i < doors; i++)
                {
                    float dw = len / doors;
                    float dx = s0 + (i + 0.5f) * dw;
                    Kit.PanelFront(p, "l0_cab_wood",
                        new Vector3(dx, 0.4f, 0.28f), dw - 0.03f, 0.54f, 0.02f);
                    p.Top("l0_cab_wood", new Vector3(dx, 0.77f, 0.285f),
                        new Vector3(dw - 0.03f, 0.13f, 0.02f), 0.005f);
                    // The knob sits 0.07 in from the outer edge, switching sides on alternate
                    // doors so neighbouring doors mirror each other.
                    Kit.Knob(p, "home_brass", new Vector3(dx + (i % 2 == 0 ? dw / 2f - 0.07f : -dw / 2f + 0.07f), 0.6f, 0.295f),
                        0.014f, 0.022f);
                    Kit.Knob(p, "home_brass", new Vector3(dx, 0.775f, 0.295f), 0.012f, 0.02f);
                }
                p.Top("furn_plastic", new Vector3(c, 0.875f, 0.01f),
                    new Vector3(len + 0.02f, 0.03f, 0.62f));
            }

            // Range body, oven front, dark window and handle rod, all centred on divider. The rod
            // is inset 0.08 from each side edge.
            p.Top("home_trim", new Vector3(divider, 0.47f, 0f),
                new Vector3(0.76f, 0.94f, 0.58f), 0.008f);
            p.Top("furn_metal_black", new Vector3(divider, 0.47f, 0.302f),
                new Vector3(0.7f, 0.5f, 0.02f), 0.01f);
            p.Top("home_can_dead", new Vector3(divider, 0.5f, 0.314f),
                new Vector3(0.5f, 0.26f, 0.004f), 0.002f);
            p.Rod("furn_metal", new Vector3(divider - 0.38f + 0.08f, 0.76f, 0.34f),
                new Vector3(divider + 0.38f - 0.08f, 0.76f, 0.34f), 0.011f, 8);

            p.Top("home_trim", new Vector3(divider, 0.13f, 0.3f),
                new Vector3(0.7f, 0.14f, 0.02f), 0.006f);

            p.Top("furn_metal_black", new Vector3(divider, 0.945f, 0f),
                new Vector3(0.74f, 0.01f, 0.56f), 0.002f);
            // Four burners, each drawn as three stacked rings. Every inner ring is 0.028 smaller
            // in radius and 0.0005 higher than the one below. The rear burners (z < 0) start at
            // radius 0.1 and the front burners at 0.08.
            foreach (float x in new[] { -0.18f, 0.18f })
                foreach (float z in new[] { -0.12f, 0.12f })
                    for (int i = 0; i < 3; i++)
                        p.Cylinder("furn_metal", new Vector3(divider + x, 0.952f + i * 0.0005f, z),
                            (z < 0f ? 0.1f : 0.08f) - i * 0.028f, 0.006f, 16, true, false);

            // Back control panel with four knobs spaced 0.16 apart and centred on the range.
            p.Top("home_trim", new Vector3(divider, 1.04f, -0.24f),
                new Vector3(0.76f, 0.18f, 0.08f), 0.006f);
            for (int i = 0; i < 4; i++)
                Kit.Knob(p, "furn_metal_black", new Vector3(divider - 0.24f + i * 0.16f, 1.04f, -0.195f),
                    0.02f, 0.025f);
            // Thin backsplash running the full counter length at the rear edge.
            p.Top("furn_plastic", new Vector3(0f, 0.96f, -0.28f),
                new Vector3(counterLen, 0.14f, 0.015f));

            // One box covers the whole counter, range included, up to the worktop height of 0.89.
            p.Collide(new Vector3(0f, 0.445f, 0f), new Vector3(counterLen, 0.89f, 0.62f), 0f);
            // The spot is placed 0.75 from the range toward the counter's centre. Example: divider
            // -0.2 gives x 0.55, which lies inside the longer right run (0.18 to 1.0).
            float sideSign = divider < 0f ? 0.75f : -0.75f;
            p.AddSpot(new Vector3(divider + sideSign, 0.89f, ClaimMargin), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Kitchen pantry unit: a 1.3-wide base with drawers on the left and a door on the right,
        /// topped with canisters, a box and a leaning board.
        /// </summary>
        static FurniturePiece PantryCounter(TileBuildContext ctx)
        {
            var p = new FurniturePiece("pantry_counter");
            p.Top("furn_rubber", new Vector3(0f, ClaimMargin, -0.05f),
                new Vector3(1.28f, 0.1f, 0.5f));
            p.Top("l0_cab_paint", new Vector3(0f, 0.48f, -0.02f),
                new Vector3(1.3f, 0.76f, 0.56f), 0.006f);
            for (int i = 0; i < 3; i++)
            {
                // Three drawer fronts at heights 0.22, 0.43 and 0.64, each with its handle 0.04
                // above centre.
                float z = 0.22f + i * 0.21f;
                p.Top("l0_cab_paint", new Vector3(-0.325f, z, 0.285f),
                    new Vector3(0.61f, 0.18f, 0.02f), 0.005f);
                Kit.BarHandle(p, "furn_metal", new Vector3(-0.325f, z + 0.04f, 0.296f),
                    0.14f, false, 0.018f, 0.006f);
            }
            Kit.PanelFront(p, "l0_cab_paint", new Vector3(0.325f, 0.43f, 0.28f),
                0.61f, 0.62f, 0.02f);
            Kit.BarHandle(p, "furn_metal", new Vector3(0.56f, 0.55f, 0.296f),
                0.14f, true, 0.018f, 0.006f);
            p.Top("home_stretch_wood", new Vector3(0f, 0.88f, 0.01f),
                new Vector3(1.33f, 0.05f, 0.62f), 0.006f);
            p.Top("l0_cab_wood_dark", new Vector3(-0.35f, 1.02f, -0.1f),
                new Vector3(0.42f, 0.22f, 0.26f), 0.03f);
            // Three canisters shrinking in radius (0.07, 0.058, 0.046) and height (0.24, 0.20,
            // 0.16). Each lid's y is 0.905 plus that canister's height, so it sits on top.
            // Example: 0.905 + 0.24 = 1.145.
            for (int i = 0; i < 3; i++)
            {
                float r = 0.07f - i * 0.012f;
                p.Cylinder("home_trim", new Vector3(0.08f + i * 0.17f, 0.905f, -0.16f), r, 0.24f - i * 0.04f, 14);
                p.Cylinder("furn_wood", new Vector3(0.08f + i * 0.17f, 1.145f - i * 0.04f, -0.16f), r + 0.005f, 0.025f, 14);
            }
            // The board is tipped -12 degrees about x so it leans against the back.
            p.Box("home_stretch_wood", new Vector3(0.45f, 1.1f, -0.23f),
                new Vector3(0.3f, 0.4f, 0.025f), Quaternion.Euler(-12f, 0f, 0f));
            // The collider top (0.91) matches the worktop, and the scrap spot sits on it at 0.905.
            p.Collide(new Vector3(0f, 0.455f, 0f), new Vector3(1.33f, 0.91f, 0.62f), 0f);
            p.AddSpot(new Vector3(0.05f, 0.905f, 0.12f), ScrapKind.Tabletop);
            return p;
        }

        /// <summary>
        /// Dining table with chairs along both long sides and one at each end;
        /// the table is longer for three or more chairs per side.
        /// </summary>
        static FurniturePiece HouseDining(TileBuildContext ctx, int perSide)
        {
            var p = new FurniturePiece("house_dining");
            float len = perSide >= 3 ? 2.1f : 1.6f;
            float wid = 0.92f;
            float top = 0.76f;
            float th = 0.045f;
            float m = 0.11f;
            // The top is three planks across the width, each wid/3 minus a 0.004 gap. Their z
            // centres land at about -0.307, 0 and 0.307. The planks run between two end boards,
            // each m wide, added next.
            for (int i = 0; i < 3; i++)
            {
                float x = -wid / 2f + (i + 0.5f) * (wid / 3f);
                p.Top("home_rail_wood", new Vector3(0f, top - th / 2f, x),
                    new Vector3(len - 2f * m, th, wid / 3f - 0.004f), 0.004f);
            }
            foreach (float side in new[] { -1f, 1f })
                p.Top("home_rail_wood", new Vector3(side * (len / 2f - m / 2f), top - th / 2f, 0f),
                    new Vector3(m, th, wid + 0.02f), 0.006f);
            // Legs are inset 0.16 from the ends and 0.1 from the sides.
            float hx = len / 2f - 0.16f;
            float hz = wid / 2f - 0.1f;
            float legTop = top - th - 0.06f;
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Each leg is stacked from the top down: a square block under the top, a
                    // turned collar, a tapered shaft ending 0.1 above the floor, and a short round
                    // foot.
                    Vector3 c = new Vector3(sx * hx, 0f, sz * hz);
                    p.Box("home_rail_wood", c + Vector3.up * (top - th - 0.07f), new Vector3(0.085f, 0.14f, 0.085f));
                    p.Cylinder("home_rail_wood", c + Vector3.up * (top - th - 0.2f), 0.05f, 0.06f, 12);
                    p.Leg("home_rail_wood", c + Vector3.up * (top - th - 0.2f), c + Vector3.up * 0.1f, 0.07f, 0.045f);
                    p.Cylinder("home_rail_wood", c, 0.035f, 0.1f, 10);
                }
            // Aprons under the top on all four sides, then a low stretcher at 0.16 running
            // lengthwise with crosspieces at each leg pair.
            foreach (float sz in new[] { -1f, 1f })
                p.Top("home_rail_wood", new Vector3(0f, legTop, sz * hz), new Vector3(2f * hx, 0.12f, 0.025f), 0.004f);
            foreach (float sx in new[] { -1f, 1f })
                p.Top("home_rail_wood", new Vector3(sx * hx, legTop, 0f), new Vector3(0.025f, 0.12f, 2f * hz), 0.004f);
            p.Top("home_rail_wood", new Vector3(0f, 0.16f, 0f), new Vector3(2f * hx, 0.05f, 0.05f), 0.004f);
            foreach (float sx in new[] { -1f, 1f })
                p.Top("home_rail_wood", new Vector3(sx * hx, 0.16f, 0f), new Vector3(0.05f, 0.05f, 2f * hz), 0.004f);
            // The collider covers only the table. The chairs merged below add no collision box
            // here.
            p.Collide(new Vector3(0f, top / 2f, 0f), new Vector3(len, top, wid), 0f);
            p.AddSpot(new Vector3(ctx.Range(-0.4f, 0.4f), top, ctx.Range(-0.15f, 0.15f)), ScrapKind.Tabletop);

            // Chairs are spaced evenly along the length. Example: length 1.6 with two chairs per
            // side gives spacing 0.8, with chairs at x = -0.4 and 0.4.
            float spacing = len / perSide;
            for (int i = 0; i < perSide; i++)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    var c = Level0Pieces.Chair(ctx);
                    // If the chair builder returns null, that seat is simply left empty.
                    if (c == null) continue;
                    // One chair in five is pulled 0.15 to 0.3 further out and given up to 15
                    // degrees of extra yaw on top of the base ±6.
                    float extra = ctx.Chance(0.2f) ? ctx.Range(0.15f, 0.3f) : 0f;
                    float rotJitter = ctx.Range(-6f, 6f) + (extra > 0f ? ctx.Range(-15f, 15f) : 0f);
                    // Chairs are placed 0.2 beyond the table edge. The two sides get opposite
                    // headings, 0 and 180 degrees.
                    p.Merge(c, new Vector3(-len / 2f + (i + 0.5f) * spacing, 0f,
                            side * (wid / 2f + 0.2f + extra)),
                        (side < 0f ? 0f : 180f) + rotJitter);
                }
            }
            // One chair at each end, 0.25 past the table edge, turned 90 or 270 degrees with
            // slight jitter.
            foreach (float sx in new[] { -1f, 1f })
            {
                var c = Level0Pieces.Chair(ctx);
                if (c != null)
                    p.Merge(c, new Vector3(sx * (len / 2f + 0.25f), 0f, 0f),
                        (sx < 0f ? 90f : 270f) + ctx.Range(-6f, 6f));
            }
            return p;
        }
    }
}
