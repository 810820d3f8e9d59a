/*
 * Builds the wall features, room walls and entrance house for house-themed tiles. Each single wall
 * feature picks a face with PickFace and a free stretch with FindSpan, then retries a fixed number
 * of times. On success it claims that stretch in the WallPlan, may mark the floor grid, emits
 * geometry into mesh builders fetched by key from the context, and returns true. Room-wall methods
 * describe openings as Cut lists, which BuildStacked groups into lower/upper pairs before handing
 * them to BuildFurred. HomeEntrance builds the house shell, hallway, porch, porch lights and yard
 * in sequence, and RegisterEntranceMaterials registers the ent_ keys that the entrance meshes use.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal static partial class FeatureFactory
    {
        /// <summary>A bifold closet door of four louvered panels with a pair of brass knobs.</summary>
        private static bool BifoldCloset(TileBuildContext ctx, WallPlan plan, WallFace only, float at = -1f)
        {
            // The width is drawn once, before the retry loop, so every attempt tries to fit the
            // same door.
            float w = ctx.Range(DeckD, 2.8f);
            // There are up to ten attempts. A missing face ends the search at once, while a failed
            // span or an unwalkable floor moves on to the next attempt.
            for (int t = 0; t < 10; t++)
            {
                // When a face is passed in, every attempt reuses it. Otherwise PickFace is asked
                // for a face with w + 1.2 of length.
                WallFace face = only ?? FeatureFactory.PickFace(ctx, plan, w + 1.2f, false);
                if (face == null)
                {
                    return false;
                }

                float s0;
                if (at >= 0f)
                {
                    s0 = at - w / 2f - 0.09f;
                }
                else if (!FeatureFactory.FindSpan(ctx, plan, face, w + 0.18f, 0f, ClosetH - 0.01f, FeatureFactory.Tread, out s0))
                {
                    continue;
                }

                float s1 = s0 + 0.09f;
                float s2 = s1 + w;
                // The floor rectangle runs along the opening and is widened by 0.1 at each end. It
                // is tested on normal placement and always marked Reserved once a placement
                // succeeds.
                Rect mask = WallPlan.FaceRect(face, s1 - 0.1f, s2 + 0.1f, CurbH, 1.1f);
                if (at >= 0f || ctx.Grid.IsWalkable(mask))
                {
                    // The claim covers the outline too, from s0 to s2 + 0.09, and runs up to just
                    // under ClosetH.
                    plan.ClaimWall(face, s0, s2 + 0.09f, 0f, ClosetH - 0.01f);
                    ctx.Grid.Mark(mask, Cell.Reserved);
                    MeshBuilder louver = ctx.Mesh(FeatureFactory.HomeLouverKey);
                    MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                    // A gap quad fills the opening from 0 to 3 high, behind the panels.
                    FeatureFactory.FaceQuad(ctx.Mesh(FeatureFactory.GapKey), face, s1, s2, 0f, 3f, 0.006f);
                    const int k = 4;
                    // Each of the four panels is w/4 wide, with a 0.006 inset at both edges that
                    // leaves a 0.012 seam. With w = 2.4 the first panel runs from s1 + 0.006 to s1
                    // + 0.594.
                    float panel = w / k;
                    for (int i = 0; i < k; i++)
                    {
                        float a = s1 + (i * panel) + 0.006f;
                        float b = s1 + ((i + 1) * panel) - 0.006f;
                        // Each panel has a lower louver (0.03–1.45) and an upper louver
                        // (1.55–2.99), with a trim rail filling the 1.45–1.55 band between them.
                        FeatureFactory.PartQuad(louver, face, a, b, 0.03f, 1.45f, 0.03f, 0f, 1f, 0.03f, 0.5f);
                        FeatureFactory.PartQuad(louver, face, a, b, 1.55f, 2.99f, 0.03f, 0f, 1f, 0.5f, 0.97f);
                        WallPlan.Piece(trim, face, a, b, 1.45f, 1.55f, 0f, FeatureFactory.SunPaintingChance);
                    }

                    FeatureFactory.FaceOutline(trim, face, s1 - 0.09f, s2 + 0.09f, 0f, ClosetH - 0.01f, 0.09f, 0.025f);
                    MeshBuilder brass = ctx.Mesh(FeatureFactory.BrassKey);
                    // The knobs sit 0.06 either side of s1 + 2·panel, the seam between the second
                    // and third panels, which is the door's centre, at height 1.3.
                    brass.Cylinder(face.Point(s1 + (2f * panel) - 0.06f, 0.06f, 1.3f), 0.025f, FeatureFactory.SlabD, 10, true, true, 1f);
                    brass.Cylinder(face.Point(s1 + (2f * panel) + 0.06f, 0.06f, 1.3f), 0.025f, FeatureFactory.SlabD, 10, true, true, 1f);
                    return true;
                }
            }

            return false;
        }

        /// <summary>A framed window behind three louvered shutter panels, with a sill below.</summary>
        private static bool ShutterWindow(TileBuildContext ctx, WallPlan plan)
        {
            // The window top is kept 0.45 below the tile height and capped at 4.05, and the window
            // is 0.85 tall. H = 4 gives 2.7–3.55, and H = 6 gives 3.2–4.05.
            float y1 = Mathf.Min(ctx.H - 0.45f, 4.05f);
            float y0 = y1 - 0.85f;
            float w = ctx.Range(FeatureFactory.DeckD, 3.3f);
            for (int t = 0; t < 8; t++)
            {
                WallFace face = FeatureFactory.PickFace(ctx, plan, w + 1.2f, true);
                if (face == null)
                {
                    return false;
                }

                float s;
                if (FeatureFactory.FindSpan(ctx, plan, face, w + 0.16f, y0 - 0.08f, y1 + 0.08f, 0.3f, out s))
                {
                    // pad is the left edge of the glass, 0.08 in from the claimed start.
                    float pad = s + 0.08f;
                    float right = pad + w;
                    plan.ClaimWall(face, s, right + 0.08f, y0 - 0.08f, y1 + 0.08f);
                    MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                    MeshBuilder louver = ctx.Mesh(FeatureFactory.HomeLouverKey);
                    FeatureFactory.FaceQuad(ctx.Mesh(FeatureFactory.HomeWindowKey), face, pad, right, y0, y1, 0.008f, true);
                    float panel = w / 3f;
                    // Dividing by the window height ties the final louver argument to the window's
                    // size, so taller windows get a larger value.
                    float slat = (y1 - y0) / FeatureFactory.ClosetH;
                    for (int seg = 0; seg < 3; seg++)
                    {
                        FeatureFactory.PartQuad(louver, face, pad + (seg * panel) + 0.025f, pad + ((seg + 1) * panel) - 0.025f, y0 + FeatureFactory.PanelLift, y1 - FeatureFactory.PanelLift, FeatureFactory.PanelLift, 0.1f, 0.9f, 0.3f, 0.3f + slat);
                        // Only the two inner seams get a mullion, because the outer edges are
                        // covered by the outline.
                        if (seg > 0)
                        {
                            WallPlan.Piece(trim, face, pad + (seg * panel) - 0.025f, pad + (seg * panel) + 0.025f, y0, y1, 0f, 0.035f);
                        }
                    }

                    FeatureFactory.FaceOutline(trim, face, pad - 0.08f, right + 0.08f, y0 - 0.08f, y1 + 0.08f, 0.08f, 0.03f);
                    // The sill is a 0.03-tall strip directly under the frame's bottom border, as
                    // wide as the outline.
                    WallPlan.Piece(trim, face, pad - 0.08f, right + 0.08f, y0 - 0.08f - 0.03f, y0 - 0.08f, 0f, 0.07f);
                    return true;
                }
            }

            return false;
        }

        private static bool BaseboardHeater(TileBuildContext ctx, WallPlan plan)
        {
            // The width is drawn once, between ClosetW and 2.6.
            float w = ctx.Range(FeatureFactory.ClosetW, 2.6f);
            for (int t = 0; t < 8; t++)
            {
                WallFace face = FeatureFactory.PickFace(ctx, plan, w + 1f, true);
                if (face == null)
                {
                    return false;
                }

                float s;
                if (FeatureFactory.FindSpan(ctx, plan, face, w + 0.1f, 0f, FeatureFactory.Tread, 0.25f, out s))
                {
                    // The floor strip in front of the heater is tested only after a span has been
                    // found. A blocked strip retries instead of failing.
                    Rect mask = WallPlan.FaceRect(face, s, s + w + 0.1f, 0.12f, 0.3f);
                    if (!ctx.Grid.IsWalkable(mask))
                    {
                        continue;
                    }

                    plan.ClaimWall(face, s, s + w + 0.1f, 0f, FeatureFactory.Tread);
                    // Here the strip is marked Blocked, unlike the closet's Reserved.
                    ctx.Grid.Mark(mask, Cell.Blocked);
                    float left = s + FeatureFactory.SlabD;
                    float right = left + w;
                    MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                    MeshBuilder gap = ctx.Mesh(FeatureFactory.GapKey);
                    // The body runs between the two end caps, which are a little taller (0.278)
                    // and deeper (0.105) than the 0.27-high, 0.095-deep body.
                    WallPlan.Piece(trim, face, left + 0.04f, right - 0.04f, FeatureFactory.SlabD, 0.27f, 0f, 0.095f);
                    WallPlan.Piece(trim, face, left, left + 0.04f, 0.015f, 0.278f, 0f, 0.105f);
                    WallPlan.Piece(trim, face, right - 0.04f, right, 0.015f, 0.278f, 0f, 0.105f);
                    // Two 0.01-high gap strips at 0.225 and 0.245 are drawn on the face shifted by
                    // 0.095, the same value given to the body piece. They are inset 0.06 from each
                    // end.
                    FeatureFactory.FaceQuad(gap, FeatureFactory.Shifted(face, 0.095f), left + 0.06f, right - 0.06f, 0.225f, 0.225f + 0.01f, 0.002f);
                    FeatureFactory.FaceQuad(gap, FeatureFactory.Shifted(face, 0.095f), left + 0.06f, right - 0.06f, 0.245f, 0.245f + 0.01f, 0.002f);
                    return true;
                }
            }

            return false;
        }

        private static bool LongVent(TileBuildContext ctx, WallPlan plan)
        {
            // The width is drawn between 1.6 and DeckD. The vent band runs from 0.18 up to 0.18 +
            // h = 0.54, and the claim starts at the floor.
            float w = ctx.Range(1.6f, FeatureFactory.DeckD);
            const float h = 0.36f;
            for (int t = 0; t < 8; t++)
            {
                WallFace face = FeatureFactory.PickFace(ctx, plan, w + 1f, true);
                if (face == null)
                {
                    return false;
                }

                float s;
                if (FeatureFactory.FindSpan(ctx, plan, face, w + 0.08f, 0f, 0.18f + h, 0.25f, out s))
                {
                    plan.ClaimWall(face, s, s + w + 0.08f, 0f, 0.18f + h);
                    float left = s + FeatureFactory.SunPaintingChance;
                    float right = left + w;
                    // There are about w/0.6 slats, with a minimum of two. For w = 1.6 the count is
                    // round(2.67) = 3, giving a pitch of about 0.533.
                    int slats = Mathf.Max(2, Mathf.RoundToInt(w / 0.6f));
                    float pitch = w / slats;
                    MeshBuilder vent = ctx.Mesh("home_register");
                    MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
                    for (int i = 0; i < slats; i++)
                    {
                        FeatureFactory.PartQuad(vent, face, left + (i * pitch), left + ((i + 1) * pitch), FeatureFactory.HalfWallT, 0.5f, 0.008f, 0.08f, 0.92f, 0.12f, 0.88f);
                    }

                    // The outline starts back at s, because left was offset forward by the same
                    // amount.
                    FeatureFactory.FaceOutline(trim, face, left - FeatureFactory.SunPaintingChance, right + FeatureFactory.SunPaintingChance, 0.18f, 0.18f + h, FeatureFactory.SunPaintingChance, 0.014f);
                    return true;
                }
            }

            return false;
        }

        /// <summary>Great room walls: an arched recess between two windowed bays on the back wall, and railed balcony arches on the side walls.</summary>
        private static void GreatRoomWalls(TileBuildContext ctx, WallPlan plan)
        {
            float h = ctx.H;
            // Each wall is built only when the plan has a perimeter face in that direction.
            WallFace back = FeatureFactory.PerimFace(plan, Vector3.back);
            if (back != null)
            {
                // All back-wall cuts are placed symmetrically about the face's centre c.
                float c = back.Len / 2f;
                // The cuts are a central 4.2-wide arch up to 5 and two 2.2-wide bays (c±2.9 to
                // c±5.1) up to 3.7. Each bay is paired with an upper opening on the same span,
                // starting at Eave. Because a bay and its upper opening share S0 and S1,
                // BuildStacked treats them as one stacked column.
                var cuts = new List<FeatureFactory.Cut>
                {
                    new FeatureFactory.Cut { S0 = c - 2.1f, S1 = c + 2.1f, Y0 = 0f, Y1 = 5f, Depth = 0.6f, Arch = true },
                    new FeatureFactory.Cut { S0 = c - 5.1f, S1 = c - 2.9f, Y0 = 0f, Y1 = 3.7f, Depth = 0.6f },
                    new FeatureFactory.Cut { S0 = c + 2.9f, S1 = c + 5.1f, Y0 = 0f, Y1 = 3.7f, Depth = 0.6f },
                    new FeatureFactory.Cut { S0 = c - 5.1f, S1 = c - 2.9f, Y0 = FeatureFactory.Eave, Y1 = Mathf.Min(h - 0.6f, 5.7f), Depth = FeatureFactory.OutpostWall },
                    new FeatureFactory.Cut { S0 = c + 2.9f, S1 = c + 5.1f, Y0 = FeatureFactory.Eave, Y1 = Mathf.Min(h - 0.6f, 5.7f), Depth = FeatureFactory.OutpostWall }
                };
                FeatureFactory.BuildStacked(ctx, plan, back, 0f, back.Len, 0.6f, cuts);
                // ±4 is the centre of each bay: (2.9 + 5.1)/2 = 4. Each bay gets a 1.5-wide
                // moulding and a 2.24-wide trim strip at 4.37–4.405.
                foreach (float dc in new[] { c - 4f, c + 4f })
                {
                    FeatureFactory.Moulding(ctx, back, dc - 0.75f, dc + 0.75f, 0.8f, FeatureFactory.DoorH, 0f);
                    WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), back, dc - 0.75f - 0.37f, dc + 0.75f + 0.37f, 4.37f, 4.405f, 0.25f, 0.65f);
                }
            }

            foreach (Vector3 n in new[] { Vector3.left, Vector3.right })
            {
                WallFace side = FeatureFactory.PerimFace(plan, n);
                if (side == null)
                {
                    continue;
                }

                // The lateral positions of z = -HalfD and z = 0.3 are measured along the side face
                // and clamped to [0, Len]. Min/Max make the result independent of the face's
                // direction. For example, a0 = 8 and a1 = 0.5 give l = 0.5, r = 8 and c = 4.25.
                float a0 = side.Lateral(new Vector3(0f, 0f, -ctx.HalfD));
                float a1 = side.Lateral(new Vector3(0f, 0f, 0.3f));
                float l = Mathf.Max(0f, Mathf.Min(a0, a1));
                float r = Mathf.Min(side.Len, Mathf.Max(a0, a1));
                float c = (l + r) / 2f;
                // A shallow lower opening (0.9–2.9, depth 0.12) and an upper arch (from 3.4) share
                // one span, so they form a stacked pair. With D = 0.6 the lower opening is backed
                // 0.48 deep, which is the depth where the rail stands.
                var cuts = new List<FeatureFactory.Cut>
                {
                    new FeatureFactory.Cut { S0 = c - 1.25f, S1 = c + 1.25f, Y0 = 3.4f, Y1 = Mathf.Min(h - 0.5f, 5.8f), Depth = 0.6f, Arch = true },
                    new FeatureFactory.Cut { S0 = c - 1.25f, S1 = c + 1.25f, Y0 = 0.9f, Y1 = 2.9f, Depth = 0.12f }
                };
                FeatureFactory.BuildStacked(ctx, plan, side, l, r, 0.6f, cuts);
                MeshBuilder wood = ctx.Mesh("home_rail_wood");
                // A ledge at 3.37–3.41 runs under the upper arch, and the spindles start from it.
                WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), side, c - 1.28f, c + 1.28f, 3.4f - 0.03f, 3.41f, 0f, 0.65f);
                // Spindles are spaced HalfWallT apart. The extra 0.01 keeps float accumulation
                // from dropping the last one at c + 1.1.
                for (float t = c - 1.1f; t <= c + 1.1f + 0.01f; t += FeatureFactory.HalfWallT)
                {
                    Geo.Spindle(wood, side.Point(t, 0.48f, 0f), 3.41f, 4.25f, 0.025f);
                }

                // The handrail spans the 2.5 arch width at height 4.28, just above the 4.25
                // spindle tops.
                Vector3 pa = side.Point(c - 1.25f, 0.48f, 4.28f);
                Vector3 pb = side.Point(c + 1.25f, 0.48f, 4.28f);
                wood.SolidBox((pa + pb) / 2f, new Vector3(2.5f, 0.06f, 0.09f), WallPlan.Yaw(side.A), 1f, true, true);
            }

            // Tray's result is ignored here, and HomeCeiling is set unconditionally.
            FeatureFactory.Tray(ctx, 1f);
            ctx.HomeCeiling = true;
            Plugin.Log.LogInfo($"[HomeDetail] {ctx.Root.name}: great room walls (arched door recess, bays, balcony arches).");
        }

        /// <summary>Builds a furred wall whose openings may share a span: where a lower and an upper cut share one span, the wall between and above them is filled with solid blocks or arch lintels.</summary>
        private static void BuildStacked(TileBuildContext ctx, WallPlan plan, WallFace f, float a, float b, float D, List<FeatureFactory.Cut> cuts)
        {
            // Cuts are bucketed into columns when their S0 and S1 both lie within 0.01 of the
            // bucket's first cut.
            List<List<FeatureFactory.Cut>> depths = new List<List<FeatureFactory.Cut>>();
            foreach (FeatureFactory.Cut c in cuts)
            {
                List<FeatureFactory.Cut> same = depths.Find(bucket => Mathf.Abs(bucket[0].S0 - c.S0) < 0.01f && Mathf.Abs(bucket[0].S1 - c.S1) < 0.01f);
                if (same == null)
                {
                    depths.Add(new List<FeatureFactory.Cut> { c });
                }
                else
                {
                    same.Add(c);
                }
            }

            var merged = new List<FeatureFactory.Cut>();
            foreach (List<FeatureFactory.Cut> col in depths)
            {
                // Sorting by Y0 makes col[0] the lowest opening in each column.
                col.Sort((p, q) => p.Y0.CompareTo(q.Y0));
                merged.Add(col[0]);
            }

            // When no column holds two cuts, the list goes straight to BuildFurred, one cut per
            // column, and no filling is needed.
            if (depths.TrueForAll(col => col.Count == 1))
            {
                FeatureFactory.BuildFurred(ctx, plan, f, a, b, D, merged);
                return;
            }

            var attached = new List<FeatureFactory.Cut>();
            var pairs = new List<(FeatureFactory.Cut, FeatureFactory.Cut)>();
            foreach (List<FeatureFactory.Cut> col in depths)
            {
                if (col.Count == 1)
                {
                    attached.Add(col[0]);
                    continue;
                }

                // Only the two lowest cuts of a column are used. The lower one goes to BuildFurred
                // with Custom set, and the pair is kept so the code below can fill the wall around
                // them.
                FeatureFactory.Cut inner = col[0];
                FeatureFactory.Cut outer = col[1];
                FeatureFactory.Cut custom = inner;
                custom.Custom = true;
                attached.Add(custom);
                pairs.Add((inner, outer));
            }

            FeatureFactory.BuildFurred(ctx, plan, f, a, b, D, attached);
            float yaw = WallPlan.Yaw(f.A);
            float h = ctx.H;
            MeshBuilder wall = ctx.Mesh(ctx.WallKey);
            // Block emits a wall box and a collider of the same size. It skips pieces thinner than
            // DecalLift in span or height, or thinner than 0.004 in depth, so zero-gap pairs add
            // nothing.
            void Block(float s0, float s1, float y0, float y1, float d0, float d1)
            {
                if (s1 - s0 < FeatureFactory.DecalLift || y1 - y0 < FeatureFactory.DecalLift || d1 - d0 < 0.004f)
                {
                    return;
                }

                Vector3 o = f.Point((s0 + s1) / 2f, (d0 + d1) / 2f, (y0 + y1) / 2f);
                Vector3 size = new Vector3(s1 - s0, y1 - y0, d1 - d0);
                FeatureFactory.WallBox(ctx, wall, f, s0, s1, y0, y1, d0, d1);
                ctx.Collider(o, size, yaw, null);
            }

            // Each column is filled from the floor up: backing behind the lower cut, the band
            // between the two cuts, backing behind the upper cut, then everything up to the
            // ceiling h.
            foreach ((FeatureFactory.Cut inner, FeatureFactory.Cut outer) in pairs)
            {
                // A cut shallower than the furring depth D is backed by the remaining D - Depth.
                // For example, D = 0.6 and Depth = 0.12 give a 0.48-deep backing.
                if (inner.Depth < D)
                {
                    Block(inner.S0, inner.S1, inner.Y0, inner.Y1, 0f, D - inner.Depth);
                }

                // An arched lower cut gets a lintel from its top to the upper cut's bottom, plus
                // backing if it is shallow. A square cut gets a full-depth block in that band
                // instead.
                if (inner.Arch)
                {
                    TileFactory.ArchLintel(ctx, wall, f.Point(0f, D, 0f), f.A, f.N, inner.Depth, inner.S0, inner.S1, inner.Y1, outer.Y0, 0f, false, yaw);
                    if (inner.Depth < D)
                    {
                        Block(inner.S0, inner.S1, inner.Y1, outer.Y0, 0f, D - inner.Depth);
                    }
                }
                else
                {
                    Block(inner.S0, inner.S1, inner.Y1, outer.Y0, 0f, D);
                }

                if (outer.Depth < D)
                {
                    // Behind an arched upper cut the backing runs to the ceiling, so the lintel
                    // area above it is covered too.
                    Block(outer.S0, outer.S1, outer.Y0, outer.Arch ? h : outer.Y1, 0f, D - outer.Depth);
                }

                if (outer.Arch)
                {
                    TileFactory.ArchLintel(ctx, wall, f.Point(0f, D, 0f), f.A, f.N, outer.Depth, outer.S0, outer.S1, outer.Y1, h, 0f, false, yaw);
                }
                else
                {
                    Block(outer.S0, outer.S1, outer.Y1, h, 0f, D);
                }
            }
        }

        private static void MediaRoomWalls(TileBuildContext ctx, WallPlan plan)
        {
            WallFace back = FeatureFactory.PerimFace(plan, Vector3.back);
            if (back != null)
            {
                // The built-in spans the whole back face.
                FeatureFactory.BuiltIn(ctx, plan, back, 0f, back.Len);
            }

            WallFace left = FeatureFactory.PerimFace(plan, Vector3.left);
            if (left != null)
            {
                FeatureFactory.FrameRow(ctx, plan, 2, left);
            }

            WallFace right = FeatureFactory.PerimFace(plan, Vector3.right);
            if (right != null)
            {
                // The arches occupy the stretch of the right face between z = HalfD and z = -2.6,
                // clamped to the face the same way as in GreatRoomWalls.
                float a0 = right.Lateral(new Vector3(0f, 0f, ctx.HalfD));
                float a1 = right.Lateral(new Vector3(0f, 0f, -2.6f));
                float l = Mathf.Max(0f, Mathf.Min(a0, a1));
                float r = Mathf.Min(right.Len, Mathf.Max(a0, a1));
                float span = r - l;
                const float w = 2f;
                var cuts = new List<FeatureFactory.Cut>();
                for (int i = 0; i < 2; i++)
                {
                    // The two arch centres sit at one quarter and three quarters of the span. With
                    // l = 0 and r = 8 the arches cover 1–3 and 5–7.
                    float c = l + ((i + 0.5f) * span / 2f);
                    cuts.Add(new FeatureFactory.Cut { S0 = c - (w / 2f), S1 = c + (w / 2f), Y0 = FeatureFactory.ColumnW, Y1 = 3.4f, Depth = 0.45f, Arch = true });
                }

                FeatureFactory.BuildFurred(ctx, plan, right, l, r, 0.5f, cuts);
                foreach (FeatureFactory.Cut c in cuts)
                {
                    // Each niche gets a trim ledge, a fabric cushion at 0.55–0.66, and a small
                    // scrap point at its centre.
                    WallPlan.Piece(ctx.Mesh(ctx.Biome.TrimKey), right, c.S0 - 0.03f, c.S1 + 0.03f, 0.51f, 0.55f, 0.050000012f, FeatureFactory.ColumnW);
                    WallPlan.Piece(ctx.Mesh("furn_fabric_warm"), right, c.S0 + FeatureFactory.SlabD, c.S1 - FeatureFactory.SlabD, 0.55f, 0.66f, 0.07f, FeatureFactory.LockerD);
                    ctx.AddScrapPoint(right.Point((c.S0 + c.S1) / 2f, 0.28f, 0.7f), ScrapKind.Small, true, 1.5f);
                }
            }

            // Unlike the great room, HomeCeiling is set only when Tray reports success.
            if (FeatureFactory.Tray(ctx, 0f))
            {
                ctx.HomeCeiling = true;
            }
        }

        /// <summary>A furred bump-out at one end of the back wall, holding a bifold closet.</summary>
        private static void BumpCloset(TileBuildContext ctx, WallPlan plan)
        {
            WallFace back = FeatureFactory.PerimFace(plan, Vector3.back);
            if (back == null)
            {
                return;
            }

            // The lateral position of the tile's +x edge decides the end. If it lies past the face
            // midpoint, the 4.2-long bump sits at the far end, otherwise it starts at 0.
            float a0 = back.Lateral(new Vector3(ctx.HalfW, 0f, 0f));
            float s0 = a0 > back.Len / 2f ? back.Len - 4.2f : 0f;
            float s1 = s0 + 4.2f;
            // The bump is 2.2 deep with no cuts, so its front is a plain wall.
            FeatureFactory.BuildFurred(ctx, plan, back, s0, s1, 2.2f, new List<FeatureFactory.Cut>());
            // The closet goes on the face shifted out to the bump's front, centred on the bump.
            // Passing at skips BifoldCloset's span search and walkability test, and its result is
            // ignored.
            BifoldCloset(ctx, plan, FeatureFactory.Shifted(back, 2.2f), (s0 + s1) / 2f);
        }

        private static void LivingNook(TileBuildContext ctx)
        {
            // Both pieces use fixed positions and are placed only if a 0.2 × 0.2 claim at their
            // spot succeeds.
            var recliner = new Vector2(-4.6f, FeatureFactory.FrontDoorTop);
            if (ctx.TryClaim(recliner.x, recliner.y, 0.2f, 0.2f))
            {
                FurnitureFactory.PlaceFixed(ctx, HomeSeating.Recliner(ctx, null), recliner, 145f);
            }

            var lamp = new Vector2(-6.2f, 5.2f);
            if (ctx.TryClaim(lamp.x, lamp.y, 0.2f, 0.2f))
            {
                FurnitureFactory.PlaceFixed(ctx, LoungePieces.FloorLamp(ctx), lamp);
                // The light anchor sits at the lamp's position, 1.95 up.
                ctx.Child("LightAnchor_S_nook_lamp", new Vector3(lamp.x, 1.95f, lamp.y));
            }
        }

        public static void RegisterEntranceMaterials()
        {
            // Each key gets a texture source, colour and numeric settings. ent_orange,
            // ent_streetlamp and ent_porchbulb pass a null texture function, and only
            // ent_porchbulb passes true and a second colour.
            MaterialLibrary.Register("ent_siding", () => FurnitureTextureGen.Plastic, FeatureFactory.CurbH, 0f, false, new Color(0.6f, 0.66f, 0.76f), 1f, null);
            MaterialLibrary.Register("ent_roof", () => FurnitureTextureGen.Fabric, 0.1f, 0f, false, new Color(0.2f, 0.2f, 0.21f), 1f, null);
            MaterialLibrary.Register("ent_deck", () => FurnitureTextureGen.Wood, 0.25f, 0f, false, new Color(0.55f, 0.5f, 0.45f), 1f, null);
            MaterialLibrary.Register("ent_concrete", () => FurnitureTextureGen.Plastic, 0.1f, 0f, false, new Color(0.62f, 0.61f, 0.58f), 1f, null);
            MaterialLibrary.Register("ent_orange", (Func<Texture2D>)null, 0.5f, 0f, false, new Color(0.85f, 0.32f, 0.12f), 1f, null);
            MaterialLibrary.Register("ent_mat", () => FurnitureTextureGen.Fabric, FeatureFactory.SlabD, 0f, false, new Color(0.42f, 0.28f, 0.16f), 1f, null);
            MaterialLibrary.Register("ent_lawnchair", () => FurnitureTextureGen.Plastic, 0.45f, 0f, false, new Color(0.93f, 0.93f, 0.9f), 1f, null);
            MaterialLibrary.Register("ent_streetlamp", (Func<Texture2D>)null, 0.3f, FeatureFactory.OutpostWall, false, new Color(0.11f, 0.14f, 0.12f), 1f, null);
            MaterialLibrary.Register("ent_porchbulb", (Func<Texture2D>)null, 0.6f, 0f, true, new Color(1f, 0.96f, 0.88f), 0.3f, new Color(1f, 0.92f, 0.8f));
        }

        /// <summary>The entrance tile: marks the house footprint and the door approach, then builds the house shell, hallway, porch, porch lights and yard.</summary>
        private static void HomeEntrance(TileBuildContext ctx)
        {
            float edge = ctx.HalfD;
            float halfW = ctx.HalfW;
            // zf is the house front, 3 inside the tile edge. zd is 0.1 inside the edge and is
            // passed on as the back of the side walls. zp lies DeckD in front of the house front.
            float zf = edge - 3f;
            float zd = edge - 0.1f;
            float zp = zf - FeatureFactory.DeckD;
            // The house footprint, ±6.3 wide and from just before zp to the edge, is marked
            // Blocked. A 2.6-wide lane around x = 0, reaching 0.3 further out, is then marked
            // Reserved.
            ctx.Grid.Mark(Rect.MinMaxRect(-6.3f, zp - 0.2f, 6.3f, edge), Cell.Blocked);
            ctx.Grid.Mark(Rect.MinMaxRect(-1.3f, zp - 0.5f, 1.3f, edge), Cell.Reserved);
            FeatureFactory.HouseShell(ctx, zf, zd);
            FeatureFactory.Hallway(ctx, zf, zd);
            FeatureFactory.Porch(ctx, zf, zp);
            FeatureFactory.PorchLights(ctx, zf);
            FeatureFactory.Yard(ctx, zf, zp, halfW, edge);
        }

        /// <summary>The house front: sided walls with two framed windows, the front door, side walls back to zb, a gabled roof, a chimney and a rooftop antenna.</summary>
        private static void HouseShell(TileBuildContext ctx, float zf, float zb)
        {
            MeshBuilder siding = ctx.Mesh("ent_siding");
            // Wall emits an axis-aligned siding box with a matching collider and no rotation.
            void Wall(float x0, float x1, float y0, float y1, float z0, float z1)
            {
                Vector3 o = new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f);
                Vector3 size = new Vector3(x1 - x0, y1 - y0, z1 - z0);
                siding.SolidBox(o, size, 0f, 1f, true);
                ctx.Collider(o, size, 0f, null);
            }

            MeshBuilder trim = ctx.Mesh(FeatureFactory.PlateKey);
            MeshBuilder roof = ctx.Mesh("ent_roof");
            // The front is built as two mirrored halves. Min/Max keep box sizes positive on both
            // sides.
            foreach (float s in new[] { -1f, 1f })
            {
                // From the outside in, each half has a pier from ±6 to ±Eave, a window opening
                // from ±Eave to ±2.8, and a pier from ±2.8 to the door jamb at ±1.7. The window
                // hole spans 1.3–3.3, with wall below and above it.
                float edge = s * 6f;
                float winOuter = s * FeatureFactory.Eave;
                float winInner = s * 2.8f;
                float doorJamb = s * 1.7f;
                Wall(Mathf.Min(edge, winOuter), Mathf.Max(edge, winOuter), 0f, FeatureFactory.Eave, zf, zf + 0.2f);
                Wall(Mathf.Min(winInner, doorJamb), Mathf.Max(winInner, doorJamb), 0f, FeatureFactory.Eave, zf, zf + 0.2f);
                Wall(Mathf.Min(winOuter, winInner), Mathf.Max(winOuter, winInner), 0f, 1.3f, zf, zf + 0.2f);
                Wall(Mathf.Min(winOuter, winInner), Mathf.Max(winOuter, winInner), 3.3f, FeatureFactory.Eave, zf, zf + 0.2f);
                float l = Mathf.Min(winOuter, winInner);
                float r = Mathf.Max(winOuter, winInner);
                MeshBuilder glass = ctx.Mesh("feat_glass");
                // The two glass quads face opposite ways and sit 0.004 apart, so the pane shows
                // from both sides without overlapping faces.
                FeatureFactory.VQuad(glass, new Vector3(l, 0f, zf + 0.1f), new Vector3(r, 0f, zf + 0.1f), 1.3f, 3.3f, Vector3.back);
                FeatureFactory.VQuad(glass, new Vector3(r, 0f, zf + 0.104f), new Vector3(l, 0f, zf + 0.104f), 1.3f, 3.3f, Vector3.forward);
                FeatureFactory.Frame(trim, l, r, 1.3f, 3.3f, zf, 0.09f, true);
                // The sill is 0.3 wider than the opening and projects in front of the wall.
                trim.SolidBox(new Vector3((l + r) / 2f, 1.3f - 0.04f, zf - 0.05f), new Vector3(r - l + 0.3f, 0.08f, 0.16f), 0f, 1f, true);
                // Together with the bars below, this makes a muntin grid: two vertical bars at
                // thirds spanning 1.3–3.3, and horizontal bars at 1.8, 2.3 and 2.8.
                trim.SolidBox(new Vector3((l + r) / 2f, 2.3f, zf + 0.09f - 0.02f), new Vector3(r - l, 0.06f, 0.05f), 0f, 1f, true);
                foreach (float t in new[] { 1f / 3f, 2f / 3f })
                {
                    trim.SolidBox(new Vector3(l + ((r - l) * t), 2.3f, zf + 0.09f), new Vector3(0.035f, 2f, 0.03f), 0f, 1f, true);
                }

                trim.SolidBox(new Vector3((l + r) / 2f, 1.8f, zf + 0.09f), new Vector3(r - l, 0.03f, 0.03f), 0f, 1f, true);
                trim.SolidBox(new Vector3((l + r) / 2f, 2.8f, zf + 0.09f), new Vector3(r - l, 0.03f, 0.03f), 0f, 1f, true);
                // The side walls run 0.2 thick from the front back to zb.
                Wall(s > 0f ? 5.8f : -6f, s > 0f ? 6f : -5.8f, 0f, FeatureFactory.Eave, zf, zb);
                trim.SolidBox(new Vector3(s * 5.94f, 2.2f, zf - 0.01f), new Vector3(0.16f, FeatureFactory.Eave, 0.06f), 0f, 1f, true);
            }

            // A header fills the gap between the jambs from FrontDoorTop to Eave.
            Wall(-1.7f, 1.7f, FeatureFactory.FrontDoorTop, FeatureFactory.Eave, zf, zf + 0.2f);
            FeatureFactory.Frame(trim, -0.75f, 0.75f, 0f, FeatureFactory.DoorH, zf, 0.11f, false);
            // The door is added only when a prefab exists. It is parented under the tile root in
            // the middle of the wall's 0.2 thickness.
            if (TileFactory.HouseDoorPrefab != null)
            {
                GameObject door = UnityEngine.Object.Instantiate(TileFactory.HouseDoorPrefab, ctx.Root.transform, false);
                door.name = "HouseFrontDoor";
                door.transform.localPosition = new Vector3(0f, 0f, zf + 0.1f);
            }

            // The roof overhangs 0.45 in front of the house but ends flush with zb at the back.
            const float overhang = 0.45f;
            float z0 = zf - overhang;
            float z1 = zb;
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 eave = new Vector3(side * (6f + overhang), FeatureFactory.Eave - 0.2f, 0f);
                Vector3 ridge = new Vector3(0f, FeatureFactory.Ridge, 0f);
                // The slope normal comes from the z axis crossed with the direction from eave to
                // ridge. It is flipped whenever it points down, so both slopes face up whatever
                // the sign of side.
                Vector3 normal = Vector3.Cross(new Vector3(0f, 0f, side), (ridge - eave).normalized).normalized;
                if (normal.y < 0f)
                {
                    normal = -normal;
                }

                FeatureFactory.Slab(roof, eave, ridge, z0, z1, normal, 0.12f);
                trim.Tube(new Vector3(eave.x, eave.y, z0 - FeatureFactory.PanelLift) + (normal * 0.03f), new Vector3(0f, FeatureFactory.Ridge, z0 - FeatureFactory.PanelLift) + (normal * 0.03f), 0.07f, 6, true);
                trim.SolidBox(new Vector3(eave.x, eave.y - 0.04f, (z0 + z1) / 2f), new Vector3(0.1f, 0.18f, z1 - z0), 0f, 1f, true);
            }

            // The fourth vertex repeats the third, so this quad is the front gable triangle from
            // (±6, Eave) up to the peak at 6.35, drawn 0.001 in front of the wall.
            siding.Quad(new Vector3(-6f, FeatureFactory.Eave, zf - 0.001f), new Vector3(0f, 6.35f, zf - 0.001f), new Vector3(6f, FeatureFactory.Eave, zf - 0.001f), new Vector3(6f, FeatureFactory.Eave, zf - 0.001f), Vector3.back, Vector2.zero, new Vector2(0.5f, 1f), Vector2.right, Vector2.right);

            MeshBuilder chimney = ctx.Mesh("home_chimney");
            float cz = zf + 1.7f;
            // The chimney box is 2.8 tall, centred at 5.8, so its top is at 7.2, where the three
            // pots sit.
            chimney.SolidBox(new Vector3(-2.6f, 5.8f, cz), new Vector3(0.9f, 2.8f, 0.7f), 0f, 1f, true);
            foreach (float x in new[] { -2.85f, -2.6f, -2.35f })
            {
                chimney.Cylinder(new Vector3(x, 7.2f, cz), 0.08f, FeatureFactory.HalfWallT, 8, true);
            }

            MeshBuilder pipe = ctx.Mesh(FeatureFactory.MetalKey);
            // The antenna is a mast rising ClosetW from bp, with a 1.8-wide crossbar at 1.25.
            Vector3 bp = new Vector3(1.6f, 5.8f, zf + 2.1f);
            pipe.Tube(bp, bp + (Vector3.up * FeatureFactory.ClosetW), 0.03f, 6);
            pipe.Tube(bp + new Vector3(-0.9f, 1.25f, 0f), bp + new Vector3(0.9f, 1.25f, 0f), FeatureFactory.PanelLift, 6);
            for (int i = 0; i < 6; i++)
            {
                // Six 0.5-long elements are spaced 0.3 apart along the crossbar, from x = -0.75 to
                // 0.75.
                float x = -0.75f + (i * 0.3f);
                pipe.Tube(bp + new Vector3(x, 1.25f, -0.25f), bp + new Vector3(x, 1.25f, 0.25f), 0.012f, 4);
            }
        }
    }
}
