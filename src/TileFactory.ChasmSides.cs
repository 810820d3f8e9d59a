/*
 * Builds the stacked storeys along one side of a chasm tile, working in a wall-local frame where u
 * runs along the side, t runs out from the wall toward the chasm centre and y is height. The Pt
 * closure turns that frame into world positions. ChasmSide cuts each storey into randomly sized
 * parcels, each with its own style, and gives every parcel a floor, back wall, ceiling, the
 * cluttered void above that ceiling, lights and optional halls, features and props. ChasmPartition
 * receives the same Pt and rng to build the dividing wall between two neighbouring parcels. Every
 * random choice draws from one shared rng, so the order of calls fixes the layout, and counters
 * for lamps, lights, foreign-style parcels and halls accumulate across calls.
 */
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class TileFactory
    {
        /// <summary>
        /// Builds every storey of one side, from a sill at ground level down through ChasmStoreys
        /// levels spaced ChasmPitch apart. lamps is passed on to ChasmFeature and ChasmProp, lights
        /// counts light anchors placed, and foreign counts parcels styled from styles instead of
        /// own. Adding, removing or reordering any R, Range or rng.Next call shifts every later
        /// random result.
        /// </summary>
        private static void ChasmSide(TileBuildContext ctx, Side side, System.Random rng, ChasmStyle own, System.Collections.Generic.List<ChasmStyle> styles, ref int lamps, ref int lights, ref int foreign)
        {
            float pitch = ChasmPitch, ledge = ChasmLedge;
            // n is the negated Outward direction, so t grows from the wall toward the chasm
            // centre; a is horizontal and perpendicular to n, giving the along-wall axis u.
            Vector3 n = -Outward(side);
            Vector3 a = Vector3.Cross(Vector3.up, n);
            bool evenX = side == Side.West || side == Side.South;
            // West and South sides span the full edge, from -edge to +edge, and later add end
            // walls; the other two sides stop one ledge depth short of each end. Example: with
            // edge 12 and ledge 4, e0 and e1 are -12 and 12 on the first pair and -8 and 8 on the
            // second.
            float halfPerp = evenX ? ctx.HalfD : ctx.HalfW, edge = evenX ? ctx.HalfW : ctx.HalfD, e0 = evenX ? -edge : -(edge - ledge), e1 = -e0;
            // t = 0 lies on the wall plane, halfPerp behind the tile centre; u moves along a, and
            // y is absolute height.
            System.Func<float, float, float, Vector3> Pt = (u, t, y) => -n * halfPerp + n * t + a * u + Vector3.up * y;
            // Piece passes yaw to every box whose size it gives as (u, y, t) extents; tbYaw is the
            // heading of n and points pieces out over the chasm.
            float yaw = WallPlan.Yaw(a), tbYaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
            MeshBuilder sill = BM("con_wall");
            MeshBuilder wood = BM("furn_wood");
            MeshBuilder woodRail = BM("home_rail_wood");
            MeshBuilder duct = BM(ChasmDuct);
            MeshBuilder metalBlack = BM("furn_metal_black");
            MeshBuilder pipe = BM(ChasmPipe), kraft = BM(ChasmKraft), rebar = BM(ChasmRebar), railSteel = BM(ChasmSteel);
            float R(System.Random r)
            {
                return (float)r.NextDouble();
            }

            float Range(System.Random r, float min, float max)
            {
                return Mathf.Lerp(min, max, R(r));
            }

            // FlatRect receives the world min and max of x and z, so the slab covers both corners
            // whatever the signs of a and n.
            void Slab(MeshBuilder mb, float u0, float u1, float e0, float e1,
                float y, bool up, float uv)
            {
                Vector3 p0 = Pt(u0, e0, y);
                Vector3 p1 = Pt(u1, e1, y);
                mb.FlatRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z),
                    Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z), y, up, uv);
            }

            void Piece(MeshBuilder mb, float u0, float u1, float e0, float e1,
                float y0, float y1, float vBase, float vScale, bool caps, bool ends)
            {
                // Spans under a millimetre on any axis produce no geometry, so clamped or
                // collapsed ranges are harmless.
                if (u1 - u0 < 0.001f || e1 - e0 < 0.001f || y1 - y0 < 0.001f) return;
                // The box is centred on the midpoint of the three ranges, and its size is ordered
                // (u, y, t) to match yaw.
                mb.SolidBox(Pt((u0 + u1) / 2f, (e0 + e1) / 2f, (y0 + y1) / 2f),
                    new Vector3(u1 - u0, y1 - y0, e1 - e0), yaw, 1f, caps, ends);
            }

            // Ground-level sill from -0.3 to just under 0, matching the sill under each storey's
            // floor; the storey loop starts at level 1 below it.
            Piece(sill, e0, e1, 0f, ledge, -0.3f, -0.004f, 0f, 0f, false, true);
            for (int lev = 1; lev <= ChasmStoreys; lev++)
            {
                // fy is the storey floor and top its ceiling 3.6 above. sillTop is the underside
                // of the storey above, whose sill starts 0.3 below that storey's floor at fy +
                // pitch. evenLevWood runs from 1/ChasmStoreys at the top storey to 1 at the bottom
                // and scales the depth-based chances below.
                float fy = -lev * pitch, top = fy + 3.6f, sillTop = fy + pitch - 0.3f, evenLevWood = lev / (float)ChasmStoreys;
                System.Collections.Generic.List<(float a, float b, ChasmStyle st)> parcels = new();
                // Splits e0..e1 into parcels 4 to 9 wide. When a parcel would leave less than 3,
                // it is stretched or cut to end exactly at e1, so every non-final parcel leaves at
                // least 3. Example: e1 10, e 5 and w 7 would leave -2, so w becomes 5.
                for (float e = e0; e < e1 - 0.01f;)
                {
                    float w = Range(rng, 4f, 9f);
                    if (e1 - (e + w) < 3f)
                    {
                        w = e1 - e;
                    }
                    // 14% of parcels take a random style from styles; foreign counts only picks
                    // that are a different reference from own.
                    ChasmStyle st = styles.Count > 0 && R(rng) < 0.14f ? styles[rng.Next(styles.Count)] : own;
                    if (st != own) { foreign++; }
                    parcels.Add((e, e + w, st));
                    e += w;
                }
                // Storeys 1–6 get two lit parcels and 7–8 get one. Storeys 9–10 get one when side
                // + lev is even. Storey 11 gets one when (side + lev) % 4 is 0, or is 2 and a coin
                // flip passes; deeper storeys get none. The coin flip draws from rng only in that
                // last case.
                int lightMode = lev <= 6 ? 2 : lev <= 8 ? 1 : lev <= 10 ? (((int)side + lev) % 2 == 0 ? 1 : 0) : lev == 11 && (((int)side + lev) % 4 == 0 || ((int)side + lev) % 4 == 2 && R(rng) < 0.5f) ? 1 : 0;
                // lt2 sits about half the parcel count after lt, wrapping around, and never equals
                // it: with 5 parcels and lt 3, lt2 is (3 + 2) % 5 = 0.
                int lt = lightMode > 0 ? rng.Next(parcels.Count) : -1, lt2 = lightMode > 1 && parcels.Count > 1 ? (lt + Mathf.Max(1, parcels.Count / 2)) % parcels.Count : -1;
                // kHours falls with depth from 100 to 15 and is written into the light anchor's
                // name.
                int kHours = lev <= 5 ? 100 : lev == 6 ? 90 : lev == 7 ? 75 : lev == 8 ? 55 : lev == 9 ? 35 : lev == 10 ? 20 : 15;
                // lightInset is the chance that a parcel's panel uses the lit material anyway;
                // from storey 11 down it is 0, so only anchor parcels are bright.
                float lightInset = lev <= 6 ? 0.95f : lev == 7 ? PcDrop : lev == 8 ? 0.6f : lev == 9 ? FloodSlab : lev == 10 ? 0.25f : 0f;
                for (int j = 0; j < parcels.Count; j++)
                {
                    (float ua, float ub, ChasmStyle st) = parcels[j];
                    // Materials follow the parcel's style; ceilings below storey 5 come from
                    // BMDark.
                    MeshBuilder wall = BM(st.Wall), floor = BM(st.Floor), trim = BM(st.Trim), ceil = lev > 5 ? BMDark(st.Ceiling) : BM(st.Ceiling);
                    Slab(floor, ua, ub, 0f, ledge, fy, true, st.FloorUv);
                    Piece(sill, ua, ub, 0f, ledge, fy - 0.3f, fy - 0.004f, 0f, 0f, false, true);
                    Piece(wall, ua, ub, 0f, Inset, fy, top, fy, st.WallV, false, false);
                    // Skirting trim is skipped for the L0 and L0D styles.
                    if (st.Id != "L0" && st.Id != "L0D")
                    {
                        Piece(trim, ua, ub, Inset, 0.12f, fy, fy + 0.135f, 0f, 0f, true, true);
                    }
                    // Fills the slab between this ceiling and the floor of the storey above, over
                    // the back wall's depth.
                    Piece(sill, ua, ub, 0f, Inset, top, sillTop, 0f, 0f, false, false);
                    // On West and South sides, the first and last parcels get an end wall across
                    // the full ledge depth, closing the storey's ends.
                    if (evenX && (j == 0 || j == parcels.Count - 1))
                    {
                        float ep0 = j == 0 ? e0 : e1 - Inset, ep1 = j == 0 ? e0 + Inset : e1;
                        Piece(wall, ep0, ep1, 0f, ledge, fy, top, fy, st.WallV, false, false);
                        if (st.Id != "L0" && st.Id != "L0D")
                        {
                            Piece(trim, j == 0 ? ep1 : ep0 - 0.02f, j == 0 ? ep1 + 0.02f : ep0, Inset, ledge, fy, fy + 0.135f, 0f, 0f, true, true);
                        }
                        Piece(sill, ep0, ep1, 0f, ledge, top + SoftEdgeR, sillTop, 0f, 0f, false, false);
                    }
                    const float cellNom = 1.62f;
                    // cx puts the panel on the ceiling grid (half of CeilUv) near the parcel
                    // middle, clamped 0.6 inside the parcel; cz snaps a point 0.3 past mid-depth
                    // to the same grid, measured from Inset. Example: ua 0, ub 7 and CeilUv 1.2
                    // give a step of 0.6; 3.5 / 0.6 floors to 5, and (5 + 0.5) × 0.6 = 3.3.
                    float ceStep = st.CeilUv / 2f, cx = Mathf.Clamp((Mathf.Floor((ua + ub) / 2f / ceStep) + 0.5f) * ceStep, ua + 0.6f, ub - 0.6f), cz = Inset + Mathf.Round((ledge / 2f + 0.3f - Inset) / ceStep) * ceStep;
                    // Ceiling rows 1.62 deep run out from the wall, and the last row is clipped to
                    // the ledge edge.
                    for (float r = Inset; r < ledge - 0.05f; r += cellNom)
                    {
                        float re = Mathf.Min(ledge, r + cellNom);
                        // Only the edge row can lose a tile. In 35% of cases a one-step gap is
                        // placed on the grid; if it comes within 0.6 of cx, it moves 1.5 to 2.5
                        // steps clear of the panel. It is then clamped 0.05 inside the parcel.
                        if (re >= ledge - 0.01f && R(rng) < 0.35f)
                        {
                            float g1 = Mathf.Floor(Range(rng, ua + FloodSlab, ub - ClosetDoorW) / ceStep) * ceStep, g2 = g1 + ceStep;
                            if (g2 > cx - 0.6f && g1 < cx + 0.6f)
                            {
                                g1 = g1 < cx ? cx - 2.5f * ceStep : cx + 1.5f * ceStep;
                                g2 = g1 + ceStep;
                            }
                            g1 = Mathf.Max(g1, ua + 0.05f);
                            g2 = Mathf.Min(g2, ub - 0.05f);
                            // Both sides of the gap get an underside and a top face 0.035 higher.
                            foreach ((float gs, float ge) in new[] { (ua, g1), (g2, ub) })
                            {
                                Slab(ceil, gs, ge, r, re, top, false, st.CeilUv);
                                Slab(ceil, gs, ge, r, re, top + 0.035f, true, st.CeilUv);
                            }
                            // In 55% of gaps, the missing tile hangs from the gap's inner edge r,
                            // tipped downward 35–75° with up to 10° of roll.
                            if (R(rng) < 0.55f)
                            {
                                Quaternion tilt = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.Euler(Range(rng, 35f, 75f), 0f, Range(rng, -10f, 10f));
                                MeshBuilder ft = new();
                                // The box runs from the origin along +z, so the TRS rotation
                                // swings it about its hinge edge.
                                ft.SolidBox(new Vector3(0f, 0f, (re - r) / 2f), new Vector3(g2 - g1 - 0.02f, 0.035f, re - r), 0f, st.CeilUv, true, true);
                                ceil.Append(ft, Matrix4x4.TRS(Pt((g1 + g2) / 2f, r, top), tilt, Vector3.one));
                            }
                        }
                        else
                        {
                            Slab(ceil, ua, ub, r, re, top, false, st.CeilUv);
                            Slab(ceil, ua, ub, r, re, top + 0.035f, true, st.CeilUv);
                        }
                    }
                    // The ceiling's outer lip always uses own's trim, not the parcel style.
                    Piece(BM(own.Trim), ua, ub, ledge - 0.03f, ledge, top - 0.02f, top + 0.035f, 0f, 0f, true, true);
                    bool bright = R(rng) < lightInset || j == lt || j == lt2;
                    if (!st.NoPanels)
                    {
                        MeshBuilder pm = BM(bright ? st.Panel : st.Dead);
                        // Round panels are discs of radius 0.21; other panels are a 0.78 by 1.58
                        // downward quad. Both sit a few millimetres below the ceiling face.
                        if (st.Panels == PanelShape.Round)
                        {
                            Vector3 pc = Pt(cx, cz, top - 0.012f);
                            pm.Disc(pc.x, pc.z, top - 0.012f, 0.21f, 20, true);
                        }
                        else
                        {
                            const float hw = 0.39f, hl = 0.79f;
                            pm.Quad(Pt(cx - hw, cz - hl, top - 0.006f), Pt(cx + hw, cz - hl, top - 0.006f), Pt(cx + hw, cz + hl, top - 0.006f), Pt(cx - hw, cz + hl, top - 0.006f), Vector3.down, Vector2.zero, new Vector2(1f, 0f), Vector2.one, new Vector2(0f, 1f));
                        }
                    }

                    if (j == lt || j == lt2)
                    {
                        // Only the lt and lt2 parcels get a light anchor, 0.05 below the panel.
                        // Its name carries the side, level, kHours, a ChasmTint result and
                        // ChasmLightSuffix.
                        ctx.Child("LightAnchor_S_chasm" + (int)side + "x" + lev + "_k" + kHours + ChasmTint(R(rng), lev) + ChasmLightSuffix, Pt(cx, cz, top - 0.05f));
                        lights++;
                    }

                    // The void between capY, the top of the ceiling tiles, and shelf, the
                    // underside of the storey above, is filled with joists, hangers, ducts, pipes
                    // and insulation.
                    float shelf = sillTop, capY = top + 0.035f;
                    Piece(woodRail, ua, ub, ledge - 0.14f, ledge - 0.01f, shelf - 0.3f, shelf, 0f, 0f, true, true);
                    for (float x = ua + 0.3f; x < ub - Inset; x += 0.6f)
                    {
                        Piece(wood, x - 0.035f, x + 0.035f, Inset, ledge - 0.14f, shelf - 0.26f, shelf, 0f, 0f, true, true);
                    }
                    for (float x = ua + 0.9f; x < ub - 0.3f; x += 1.2f)
                    {
                        // Each 1.2 slot gets a wooden hanger unless R falls below PlanTh; half of
                        // those hangers get a block at the bottom.
                        if (R(rng) >= PlanTh)
                        {
                            float cy = ledge - Range(rng, 0.35f, 0.7f), cc = capY + Range(rng, 0.02f, 0.12f);
                            Piece(wood, x - 0.025f, x + 0.025f, cy - 0.045f, cy + 0.045f, cc, shelf - 0.26f, 0f, 0f, true, true);
                            if (R(rng) < 0.5f)
                            {
                                Piece(wood, x - Inset, x + Inset, cy - 0.045f, cy + 0.045f, cc, cc + 0.06f, 0f, 0f, true, true);
                            }
                        }
                    }
                    // Thin black wire hangers drop every 1.2, at depths 1.1 and 2.6.
                    for (float x = ua + 0.6f; x < ub - 0.3f; x += 1.2f)
                    {
                        foreach (float hz in new[] { 1.1f, 2.6f })
                        {
                            metalBlack.Tube(Pt(x, hz, capY), Pt(x + Range(rng, -0.03f, 0.03f), hz, shelf - 0.26f), 0.004f, 4, false);
                        }
                    }
                    // The duct runs 1.5 out from the wall, its bottom 0.06 above the ceiling top.
                    float ductR = 0.17f, ductZ = 1.5f, dy = capY + ductR + 0.06f;
                    duct.Tube(Pt(ua + 0.05f, ductZ, dy), Pt(ub - 0.05f, ductZ, dy), ductR, 12, true);
                    // A pipe runs 0.9 in from the edge, 0.08 under the joist bottoms, with a drop
                    // to the ceiling and a black collar every 3.
                    float ownY = ledge - 0.9f, pt = shelf - 0.34f;
                    pipe.Tube(Pt(ua + 0.02f, ownY, pt), Pt(ub - 0.02f, ownY, pt), 0.035f, 8, false);
                    for (float x = ua + 1.5f; x < ub - 0.8f; x += 3f)
                    {
                        pipe.Tube(Pt(x, ownY, pt), Pt(x, ownY, top - 0.03f), 0.014f, 6, false);
                        metalBlack.Cylinder(Pt(x, ownY, top - 0.045f), 0.03f, 0.03f, 8, true, true, 1f);
                    }
                    // Batts fill 88% of the 0.6 joist bays. 28% are pink, and those skip the kraft
                    // facing strip underneath.
                    for (float x = ua + 0.6f; x < ub - 0.35f; x += 0.6f)
                    {
                        if (R(rng) >= 0.12f)
                        {
                            bool pinkBatt = R(rng) >= 0.72f;
                            MeshBuilder bat = BM(pinkBatt ? ChasmInsulationPink : ChasmInsulation);

                            float by0 = Range(rng, PlanTh, 1.2f), height = shelf;
                            float ty = R(rng) < 0.7f ? ledge - 0.16f : Range(rng, by0 + 1f, ledge - HbFrontEndZ);
                            foreach ((float bx0, float bx1) in new[] { (x - 0.27f, x - SoftEdgeR), (x - 0.52f, x - Inset * 3f) })
                            {
                                float dn = Range(rng, 0f, 0.035f);
                                Piece(bat, bx0, bx1, by0, ty, height - 0.25f - dn, height - 0.11f + Range(rng, -0.02f, 0.01f), 0f, 0f, true, true);
                                if (!pinkBatt)
                                {
                                    Piece(kraft, bx0 - 0.015f, bx1 + 0.015f, by0, ty, height - 0.256f - dn, height - 0.25f - dn, 0f, 0f, false, true);
                                }
                            }
                            // A batt that reaches near the edge can sag out over the chasm. It is
                            // turned to tbYaw ±40° and shifted along its own length so it spans
                            // from ds past the ledge edge back to ds − dl over the ceiling.
                            if (ty >= ledge - 0.3f && R(rng) < 0.12f)
                            {
                                float dl = Range(rng, 0.9f, MaxZoneReach), ds = Range(rng, 0.2f, 0.45f);
                                Quaternion tilt = Quaternion.Euler(0f, tbYaw + Range(rng, -40f, 40f), 0f) * Quaternion.Euler(Range(rng, 2f, 6f), 0f, Range(rng, -3f, 3f));
                                MeshBuilder fp = new();
                                fp.SolidBox(Vector3.zero, new Vector3(0.5f, 0.12f, dl), 0f, 1f, true, true);
                                bat.Append(fp, Matrix4x4.TRS(Pt(x - 0.3f, ledge, capY) + tilt * new Vector3(0f, 0.06f, ds - dl / 2f), tilt, Vector3.one));
                            }
                            // 7% of bays also get a loose batt lying on the ceiling at a skewed
                            // angle.
                            if (R(rng) < 0.07f)
                            {
                                bat.SolidBox(Pt(x - 0.3f, Range(rng, 1f, ledge - 0.8f), capY + 0.07f), new Vector3(0.5f, 0.12f, Range(rng, 0.8f, ClosetDoorW)), yaw + Range(rng, -25f, 25f), 1f, true, true);
                            }
                        }
                    }
                    // 22% of parcels get a duct curling out over the edge, with nine points from
                    // 1.2 inside to 0.45 past the ledge. Its height falls 1.2 along u², so the
                    // droop steepens outward.
                    if (R(rng) < 0.22f)
                    {
                        float ox = Range(rng, ua + 0.6f, ub - 0.6f);
                        System.Collections.Generic.List<Vector3> run = new();
                        for (int k = 0; k <= 8; k++)
                        {
                            float u = k / 8f;
                            run.Add(Pt(ox + u * Range(rng, -0.1f, Inset), Mathf.Lerp(ledge - 1.2f, ledge + 0.45f, u), Mathf.Lerp(capY + 0.3f, capY - 0.9f, u * u)));
                        }
                        duct.SweepTube(run, 0.13f, 10, true, true);
                    }
                    // rng.Next(1, 4) gives 1 to 3 loose wires hanging from the edge.
                    if (R(rng) < 0.3f)
                    {
                        for (int z = rng.Next(1, 4); z > 0; z--)
                        {
                            float wx = Range(rng, ua + 0.3f, ub - 0.3f), len = Range(rng, FloodSlab, 1.6f);
                            metalBlack.Tube(Pt(wx, ledge - 0.05f, capY + 0.2f), Pt(wx + Range(rng, -0.15f, PlanTh), ledge + Range(rng, -0.1f, Inset), capY + 0.2f - len), 0.008f, 4, false);
                        }
                    }

                    // In 35% of parcels, 2 to 5 rebar stubs just below this floor poke out past
                    // the ledge; about a third of them bend sharply down.
                    if (R(rng) < 0.35f)
                    {
                        for (int z = rng.Next(2, 6); z > 0; z--)
                        {
                            float px = Range(rng, ua + 0.2f, ub - 0.2f), topGap = fy - Range(rng, 0.08f, 0.22f), len = Range(rng, 0.08f, FloodSlab);
                            rebar.Tube(Pt(px, ledge - 0.05f, topGap), Pt(px + Range(rng, -0.04f, SoftEdgeR), ledge + len, topGap - (R(rng) < 0.35f ? Range(rng, Inset, FloodSlab) : Range(rng, 0f, SoftEdgeR))), 0.008f, 5, false);
                        }
                    }

                    // A hall needs a parcel at least 6 wide, storey 9 or above, and a 12% roll.
                    // Building one suppresses the feature and props below.
                    bool hb = ub - ua >= 6f && lev <= 9 && R(rng) < 0.12f;
                    if (hb)
                    {
                        bool left = R(rng) < 0.5f;
                        float pl = ub - ua;
                        // Position m along the parcel, measured from its left end for a left hall and from
                        // its right end otherwise.
                        float HbSlot(float m, float ua, bool left)
                        {
                            if (!left) return ub - m;
                            return ua + m;
                        }
                        // One block of the hall's walls, m0..m1 along the parcel from the hall's end and
                        // e0..e1 out from the wall.
                        void HbBulk(float m0, float m1, float e0, float e1, float y0, float y1)
                        {
                            float u0 = HbSlot(m0, ua, left), u1 = HbSlot(m1, ua, left);
                            Piece(wall, Mathf.Min(u0, u1), Mathf.Max(u0, u1), e0, e1, y0, y1, y0, st.WallV, true, true);
                        }
                        // A thin stub at the hall's end, a cross wall 1.82–1.96 from it, and a
                        // long wall at depth 1.6–1.74 running to Inset short of the far end box in
                        // a strip along the back wall. The feat_void quad, 1 wide and 2.3 tall,
                        // faces n 0.105 off the wall, 1 from the far end. chasmHalls counts built
                        // halls.
                        HbBulk(0.08f, 0.22f, Inset, ledge - 0.02f, fy, top);
                        HbBulk(1.82f, 1.96f, 1.74f, ledge - 0.02f, fy, top);
                        HbBulk(1.82f, pl - Inset, 1.6f, 1.74f, fy, top);
                        float hx = HbSlot(pl - 1f, ua, left);
                        BM("feat_void").Quad(Pt(hx - 0.5f, 0.105f, fy), Pt(hx - 0.5f, 0.105f, fy + 2.3f), Pt(hx + 0.5f, 0.105f, fy + 2.3f), Pt(hx + 0.5f, 0.105f, fy), n, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                        chasmHalls++;
                    }

                    // At the boundary with the next parcel: in 80% of cases a partition, then
                    // either a steel column with a cap plate (35%) or a wood post at the edge.
                    if (j + 1 < parcels.Count)
                    {
                        float inner = parcels[j + 1].a;
                        if (R(rng) < 0.8f)
                        {
                            ChasmPartition(ctx, Pt, a, n, inner, fy, top, rng, st, parcels[j + 1].st);
                        }
                        if (R(rng) < 0.35f)
                        {
                            Piece(railSteel, inner - Inset, inner + Inset, ledge - 0.22f, ledge - 0.02f, fy, sillTop, 0f, 0f, true, true);
                            Piece(railSteel, inner - 0.16f, inner + 0.16f, ledge - 0.28f, ledge - 0.005f, sillTop - 0.02f, sillTop, 0f, 0f, false, true);
                        }
                        else
                        {
                            Piece(woodRail, inner - 0.08f, inner + 0.08f, ledge - 0.16f, ledge - 0.005f, fy, shelf - 0.3f, 0f, 0f, true, true);
                        }
                    }

                    // Extra wood posts stand every 3 along the edge, each with a 50% chance.
                    for (float e = ua + 3f; e < ub - 1.5f; e += 3f)
                    {
                        if (R(rng) < 0.5f)
                        {
                            Piece(woodRail, e - ShaftLip, e + ShaftLip, ledge - 0.14f, ledge - 0.005f, fy, shelf - 0.3f, 0f, 0f, true, true);
                        }
                    }
                    if (!hb)
                    {
                        // The feature chance moves from WoodDoorChance at the top toward 0.08 at
                        // the bottom and needs a parcel wider than PlanMinCell. Two independent
                        // prop rolls follow, the first falling from 0.9 to 0.45.
                        if (ub - ua > PlanMinCell && R(rng) < Mathf.Lerp(WoodDoorChance, 0.08f, evenLevWood))
                        {
                            ChasmFeature(ctx, Pt, n, a, ua, ub, ledge, fy, top, tbYaw, rng, ref lamps, lev, st);
                        }
                        float pp = Mathf.Lerp(0.9f, 0.45f, evenLevWood);
                        if (R(rng) < pp)
                        {
                            ChasmProp(ctx, Pt, n, a, ua, ub, ledge, fy, tbYaw, rng, ref lamps, lev, st);
                        }
                        float lp = Mathf.Lerp(FloodSlab, Inset, evenLevWood);
                        if (R(rng) < lp)
                        {
                            ChasmProp(ctx, Pt, n, a, ua, ub, ledge, fy, tbYaw, rng, ref lamps, lev, st);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a wall across the ledge at along-wall position t, extending ShaftLip to either
        /// side. The left style goes on the −a face and the right style on the +a face, and a
        /// single roll t0 picks the opening.
        /// </summary>
        private static void ChasmPartition(TileBuildContext ctx, System.Func<float, float, float, Vector3> Pt, Vector3 a, Vector3 n, float t, float fy, float top, System.Random rng, ChasmStyle left, ChasmStyle right)
        {
            // e is the wall's reach from the back wall: usually 4.38, and in 12% of cases 72–88%
            // of ChasmLedge.
            float e = rng.NextDouble() < 0.12 ? Mathf.Lerp(0.72f, 0.88f, (float)rng.NextDouble()) * ChasmLedge : 4.38f;
            MeshBuilder wl = BM(left.Wall), wr = BM(right.Wall);
            // Adds one block from depth e0 to e1 and height y0 to y1: both side faces, an end face
            // at e1, and top and bottom faces, all in left's material except the +a side. Blocks
            // under a centimetre are skipped.
            void Piece(float e0, float e1, float y0, float y1)
            {
                if (e1 - e0 < 0.01f || y1 - y0 < 0.01f)
                {
                    return;
                }
                Vector3 p00 = Pt(t, e0, y0) - a * ShaftLip, p10 = Pt(t, e1, y0) - a * ShaftLip, p01 = Pt(t, e0, y0) + a * ShaftLip, p11 = Pt(t, e1, y0) + a * ShaftLip, h = Vector3.up * (y1 - y0);
                wl.Quad(p00, p00 + h, p10 + h, p10, -a, V(wl, left, e0, y0), V(wl, left, e0, y1), V(wl, left, e1, y1), V(wl, left, e1, y0));
                wr.Quad(p01, p01 + h, p11 + h, p11, a, V(wr, right, e0, y0), V(wr, right, e0, y1), V(wr, right, e1, y1), V(wr, right, e1, y0));
                wl.Quad(p10, p10 + h, p11 + h, p11, n, new Vector2(0f, (y0 - fy) / left.WallV), new Vector2(0f, (y1 - fy) / left.WallV), new Vector2(ShaftLip, (y1 - fy) / left.WallV), new Vector2(ShaftLip, (y0 - fy) / left.WallV));
                wl.Quad(p00 + h, p10 + h, p11 + h, p01 + h, Vector3.up, Vector2.zero, new Vector2(0f, Inset), new Vector2(Inset, Inset), new Vector2(Inset, 0f));
                wl.Quad(p00, p10, p11, p01, Vector3.down, Vector2.zero, new Vector2(0f, Inset), new Vector2(Inset, Inset), new Vector2(Inset, 0f));
            }
            // Side-face UVs: u is the depth halved, and v is the height above the floor divided by
            // the style's WallV.
            Vector2 V(MeshBuilder mb, ChasmStyle st, float tt, float y) => new(tt / 2f, (y - fy) / st.WallV);
            double t0 = rng.NextDouble();
            // For t0 in 0.4–0.49 with e over 3.2, the opening is a gap from 1 to 2.4 above the
            // floor, ClosetDoorW plus up to 0.6 wide and kept 0.6 from the end. Other rolls below
            // 0.58 give a stub 2.7–3.4 deep. Rolls from 0.58 to 0.66 give a 1.6 opening ending 0.4
            // short of e under a header from 2.7, or no partition at all when e is not over
            // StairWidth.
            if (t0 is >= 0.4 and < 0.66)
            {
                float s = (float)rng.NextDouble();
                if (t0 < 0.49 && e > 3.2f)
                {
                    float d0 = 0.9f, d1 = Mathf.Min(e - 0.6f, d0 + ClosetDoorW + s * 0.6f);
                    Piece(Inset, d0, fy, top);
                    Piece(d0, d1, fy, fy + 1f);
                    Piece(d0, d1, fy + 2.4f, top);
                    Piece(d1, e, fy, top);
                }
                else if (t0 < 0.58)
                {
                    Piece(Inset, 2.7f + s * 0.7f, fy, top);
                }
                else if (e > StairWidth)
                {
                    float high = e - 0.4f, low = high - 1.6f;
                    Piece(Inset, low, fy, top);
                    Piece(low, high, fy + 2.7f, top);
                    Piece(high, e, fy, top);
                }
            }
            else if (t0 < 0.22)
            {
                // Below 0.22: a doorway from 0.6 to 2.2 deep with a header from 2.7.
                float d0 = 0.6f, d1 = d0 + 1.6f;
                Piece(Inset, d0, fy, top);
                Piece(d0, d1, fy + 2.7f, top);
                Piece(d1, e, fy, top);
            }
            else if (t0 < 0.4 && e > 3.6f)
            {
                // For 0.22–0.4 with e over 3.6, the opening runs from 0.6 to at most 3.0 and ends
                // at least 0.5 short of e. ArchLintel fills it from 3.1 above the floor. When e is
                // 3.6 or less, this roll falls through to a solid wall.
                float d0 = 0.6f, d1 = Mathf.Min(e - 0.5f, d0 + 2.4f);
                Piece(Inset, d0, fy, top);
                Piece(d1, e, fy, top);
                ArchLintel(ctx, wl, Pt(t, 0f, 0f) + a * ShaftLip, n, a, 0.14f, d0, d1, fy + 3.1f, top, 0f, true, WallPlan.Yaw(n), 0f, 0f);
            }
            else
            {
                // Rolls of 0.66 or more, and the fall-through case, give a solid wall from Inset
                // to e.
                Piece(Inset, e, fy, top);
            }
        }
    }
}
