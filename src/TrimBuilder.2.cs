using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0 {
    // Trim builders: opening casings, window sashes and baseboards.
    internal static class TrimBuilder {
        // Trim geometry shared between builder and placers.
        public const float CasingW = 0.06f;
        public const float CasingProud = 0.01f;
        public const float SillDepth = 0.07f;
        public const float SillH = 0.04f;
        public const float BaseH = 0.135f;
        public const float BaseT = 0.02f;
        // Architraves are buried 5 mm into the wall so the faces never coincide.
        private const float Embed = 0.005f;
        public const string GlassFrameKey = "feat_glass_frame";
        // White biomes: architraves around every window with a small inset lip,
        // plus sashes built from the outward face.
        public const string WhiteWindowKey = "feat_window_white";
        private const float WhiteLip = 0.006f;
        private const float SashInset = 0.004f;
        public static void Build(TileBuildContext ctx, WallPlan plan) {
            MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
            MeshBuilder glassFrame = ctx.Mesh(GlassFrameKey);
            foreach (var f in plan.Faces) {
                var gaps = new List<Vector2>();
                foreach (var o in f.Openings) {
                    // Lateral position of the opening centre along this face, in metres from the
                    // face origin.
                    float sc = f.Lateral(o.Center);
                    bool win = o.Kind == OpeningKind.Window;
                    if (o.Arch) {
                        // Arched window: one sill slab through the wall, built once from the outward face.
                        if (win && Vector3.Dot(f.N, o.Normal) > 0f) {
                            // The slab is 4 cm wider than the opening and 8 cm deeper than the
                            // wall, so it stands out on both sides.
                            trim.SolidBox(o.Center + Vector3.up * (o.Bottom + 0.022f), new Vector3(o.Width + SillH, 0.044f, o.WallThickness + 0.08f), WallPlan.Yaw(f.A), 1f, true, true);
                        }
                    } else if (win && WhiteWindows(ctx)) {
                        var mb = ctx.Mesh(WhiteWindowKey);
                        Frame(mb, f, sc, o.Width, o.Bottom, o.Top, true, WhiteLip);
                        // Sashes sit mid-wall; only the outward face builds them.
                        if (Vector3.Dot(f.N, o.Normal) > 0f) {
                            // Depth is half the wall thickness inward, which puts the sashes at
                            // the wall's midplane. The width is 8 mm narrower than the opening.
                            Sashes(mb, f, sc, o.Width - 0.008f, o.Bottom + SashInset, o.Top - SashInset, -o.WallThickness * 0.5f);
                        }
                    } else if (win || !o.Perimeter) {
                        Frame(win ? glassFrame : ctx.Mesh(ctx.WallKey), f, sc, o.Width, o.Bottom, o.Top, win);
                    }
                    // Doors break the baseboard. Perimeter doors leave only the clear width; other
                    // doors also leave out the casing on each side. Windows never break it.
                    if (!win)
                        gaps.Add(o.Perimeter ? new Vector2(sc - o.Width * 0.5f, sc + o.Width * 0.5f)
                                             : new Vector2(sc - o.Width * 0.5f - CasingW, sc + o.Width * 0.5f + CasingW));
                }
                // No baseboard on the part of a face that lies beyond the upper floor's edge.
                if (ctx.UpperFloorMaxZ < float.MaxValue) {
                    float zc = ctx.UpperFloorMaxZ;
                    if (Mathf.Abs(f.A.z) < 0.5f) {
                        // Face runs along x: either it lies wholly beyond the upper floor edge or
                        // wholly within it, so it is gapped entirely or not at all.
                        if (f.O.z > zc + CasingProud) gaps.Add(new Vector2(-1f, f.Len + 1f));
                    } else {
                        // Face runs along z, so the cut falls partway along it. Example: O.z = 2,
                        // A.z = -1, zc = 0.5 gives s = 1.5.
                        float s = (zc - f.O.z) / f.A.z;          // face parameter where the plane reaches z = zc
                        // Which end gets the gap depends on the sign of A.z. The range is
                        // stretched past both ends by 1 so the gap always reaches the end of the
                        // face.
                        gaps.Add(f.A.z > 0f ? new Vector2(s, f.Len + 1f) : new Vector2(-1f, s));
                    }
                }
                Baseboard(trim, f, f.Len, gaps);
            }
            foreach (var f in plan.PillarFaces) Baseboard(trim, f, f.Len, null);
        }
        // Casing ring plus a sill in front of the pane for windows.
        public static void Frame(MeshBuilder mb, WallFace f, float sc, float w, float bottom, float top, bool window, float lip = 0f) {
            // A positive lip pulls every casing edge inward by that amount, so the frame overlaps
            // the opening's reveal.
            float hw = w * 0.5f - lip;
            float t = top - lip, b = bottom + lip;
            WallPlan.Piece(mb, f, sc - hw - CasingW - lip, sc - hw, b, t + CasingW + lip, -Embed, CasingProud);
            WallPlan.Piece(mb, f, sc + hw, sc + hw + CasingW + lip, b, t + CasingW + lip, -Embed, CasingProud);
            WallPlan.Piece(mb, f, sc - hw - CasingW - lip, sc + hw + CasingW + lip, t, t + CasingW + lip, -Embed, CasingProud);
            if (window) {
                // The sill runs the full casing width, reaches SillH below the opening bottom, and
                // projects SillDepth from the face.
                WallPlan.Piece(mb, f, sc - hw - CasingW - lip, sc + hw + CasingW + lip, bottom - SillH, b, -Embed, SillDepth);
            }
        }
        public static bool WhiteWindows(TileBuildContext ctx) {
            return (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D") && !ctx.Spec.Tags.Contains("async");
        }
        // Two sashes split by a central mullion: each has side stiles, a top
        // rail, a deeper bottom rail, one vertical and two horizontal glazing
        // bars - all shallow boxes at 'depth' in from the face.
        public static void Sashes(MeshBuilder mb, WallFace f, float sc, float w, float bottom, float top, float depth) {
            void Box(float x0, float x1, float y0, float y1, float z0, float z1) {
                mb.SolidBox(f.Point((x0 + x1) * 0.5f, (z0 + z1) * 0.5f, (y0 + y1) * 0.5f), new Vector3(x1 - x0, y1 - y0, z1 - z0), WallPlan.Yaw(f.A), 1f, true, true);
            }
            // Stiles and rails are 5 cm deep. Glazing bars are 3 cm deep, so they stay recessed
            // inside the frame.
            float z0 = depth - 0.025f, z1 = depth + 0.025f;
            float zm0 = depth - 0.015f, zm1 = depth + 0.015f;
            float left = sc - w * 0.5f, right = sc + w * 0.5f;
            // The central mullion is 7 cm wide. The two sashes below start at its edges.
            Box(sc - 0.035f, sc + 0.035f, bottom, top, z0, z1);
            foreach (var (xl, xr) in new[] { (left, sc - 0.035f), (sc + 0.035f, right) }) {
                // Side stiles, top rail, bottom rail, then the glazing bars.
                Box(xl, xl + 0.055f, bottom, top, z0, z1);
                Box(xr - 0.055f, xr, bottom, top, z0, z1);
                Box(xl + 0.055f, xr - 0.055f, top - 0.055f, top, z0, z1);
                Box(xl + 0.055f, xr - 0.055f, bottom, bottom + 0.0715f, z0, z1);
                float xir0 = xl + 0.055f, xir1 = xr - 0.055f;
                float yib0 = bottom + 0.0715f, yib1 = top - 0.055f;
                float cx = (xir0 + xir1) * 0.5f;
                Box(cx - 0.013f, cx + 0.013f, yib0, yib1, zm0, zm1);
                for (int i = 1; i <= 2; i++) {
                    // With i = 1 and 2, the two horizontal bars split the glazed height into
                    // thirds.
                    float y = yib0 + (yib1 - yib0) * i / 3f;
                    Box(xir0, xir1, y - 0.013f, y + 0.013f, zm0, zm1);
                }
            }
        }
        // Baseboard across a face, broken where it meets an opening's casing.
        private static void Baseboard(MeshBuilder mb, WallFace f, float len, List<Vector2> gaps) {
            float from = 0f;
            if (gaps != null) {
                // Sorting by start lets one forward sweep handle overlapping gaps. 'from' only
                // grows, so a gap nested inside an earlier one adds nothing.
                gaps.Sort((p, q) => p.x.CompareTo(q.x));
                foreach (var gap in gaps) {
                    // The piece is clamped to len, so a gap starting past the face end still
                    // closes the last run.
                    if (gap.x > from) WallPlan.Piece(mb, f, from, Mathf.Min(gap.x, len), 0f, BaseH, 0f, BaseT);
                    from = Mathf.Max(from, gap.y);
                }
            }
            if (from < len) WallPlan.Piece(mb, f, from, len, 0f, BaseH, 0f, BaseT);
        }
    }
}
