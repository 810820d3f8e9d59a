using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    // Visible trim + baseboard, consuming the OpeningRecord ledger.
    static class TrimBuilder
    {
        // Casing geometry: wide, shallow, proud of the wall by a sliver.
        public const float CasingW = 0.06f, CasingProud = 0.01f;

        // Window sill geometry — a shelf you can lean on.
        public const float SillDepth = 0.07f, SillH = 0.04f;

        // Baseboard strip.
        public const float BaseH = 0.135f, BaseT = 0.02f;

        // Embed the casing a touch into the wall.
        const float Embed = 0.005f;
        public const string GlassFrameKey = "feat_glass_frame";   // window frame

        public const string WhiteWindowKey = "feat_window_white";
        public const string DarkWindowKey = "feat_window_darkwood";  // Dark Level 0 mullion/sash material
        const float WhiteLip = 0.006f;   // how far the casing overlaps into the opening

        const float SashInset = 0.004f;

        public static void Build(TileBuildContext ctx, WallPlan plan)
        {
            var mb = ctx.Mesh(ctx.Biome.TrimKey);
            // Glass frame gets a plain MeshBuilder too: an empty one is a no-op, same as TrimKey.
            ctx.Mesh(GlassFrameKey);

            // Every face, pillars included, for the corner wraps.
            var faces = new List<WallFace>(plan.Faces);
            // Pillar faces come after the wall faces, and CornerWrap breaks ties by list index, so
            // this order decides which strip of a meeting pair wraps.
            faces.AddRange(plan.PillarFaces);

            // Outside OFF both stay false, so other biomes always keep baseboards and
            // trim-coloured pillar strips.
            bool bare = false, whiteCols = false;
            // The office biome rolls its trim choices on a stream of their own.
            if (ctx.Biome.Id == "OFF") ctx.OwnStream(31514, () =>
            {
                bare = ctx.Chance(0.12f);                  // baseboard off
                whiteCols = ctx.Chance(0.30f);             // pillar baseboards in the wall material
            });
            bool baseboard = !FeatureFactory.NoBaseboard(ctx) && !bare;

            // Casings on a removable wall go into one mesh per wall piece and material.
            var pending = new Dictionary<(GameObject, string), MeshBuilder>();
            // Openings with no wall, or whose wall has no live removable piece, draw into the
            // tile's shared mesh. Otherwise openings on the same piece with the same key share one
            // builder.
            MeshBuilder CasingMesh(string key, OpeningRecord rec)
            {
                if (rec.Wall == null || ctx.RemovableWalls == null || !ctx.RemovableWalls.TryGetValue(rec.Wall, out var piece) || piece == null)
                    return ctx.Mesh(key);
                if (!pending.TryGetValue((piece, key), out var b))
                    pending[(piece, key)] = b = new MeshBuilder();
                return b;
            }
            foreach (var f in plan.Faces)
            {
                var gaps = new List<Vector2>();   // baseboard breaks at openings (and pillared ends)
                foreach (var o in f.Openings)
                {
                    // The opening centre's distance along the face from its origin, which is what
                    // Frame and the baseboard gaps measure in.
                    float sc = f.Lateral(o.Center);
                    bool window = o.Kind == OpeningKind.Window;
                    // An arch sill is 0.044 tall and centred 0.022 above Bottom, so its underside
                    // sits on the opening. Its depth of thickness + 0.08 stands 0.04 proud of each
                    // face.
                    if (o.Arch)
                    {
                        // An arched window gets only a sill, on the side its normal faces.
                        if (window && Vector3.Dot(f.N, o.Normal) > 0f)
                            CasingMesh(ctx.Biome.TrimKey, o).SolidBox(o.Center + Vector3.up * (o.Bottom + 0.022f), new Vector3(o.Width + SillH, 0.044f, o.WallThickness + 0.08f), WallPlan.Yaw(f.A));
                    }
                    else if (window && WhiteWindows(ctx))
                    {
                        // White window frame, plus sashes on the side the opening faces.
                        var fm = CasingMesh(WindowKey(ctx), o);
                        Frame(fm, f, sc, o.Width, o.Bottom, o.Top, window: true, WhiteLip);
                        // Sashes go in once, from the face the opening's normal agrees with, at
                        // half the wall thickness. That is mid-wall, where both faces' frames
                        // surround them. Width less 0.008 matches the 0.004 SashInset kept top and
                        // bottom.
                        if (Vector3.Dot(f.N, o.Normal) > 0f)
                            Sashes(fm, f, sc, o.Width - 0.008f, o.Bottom + SashInset, o.Top - SashInset, -o.WallThickness * 0.5f);
                    }
                    else if (window && ctx.Spec.Tags.Contains("alcove") && Mathf.Abs(o.Bottom - 1.85f) < CasingProud)
                    {
                        // A high alcove slit is just a gap — nothing drawn around it.
                    }
                    else if (!window && o.Perimeter)
                    {
                        // Perimeter doorway — no casing; skip straight to the baseboard gap below.
                    }
                    else
                    {
                        // Windows take the glass frame. Door casings take their wall's colour: the
                        // tile wall key with no wall, else the wall's material, else the patch or
                        // main key at the opening centre.
                        Frame(
                            CasingMesh(window ? GlassFrameKey : o.Wall == null ? ctx.WallKey : o.Wall.MaterialKey ?? WallPatches.KeyAt(ctx, o.Center.x, o.Center.z), o),
                            f, sc, o.Width, o.Bottom, o.Top, window, WhiteLip);
                    }
                    // Windows leave the baseboard running beneath them. A casing-free perimeter
                    // door breaks exactly its width; others break past both casings. Example: a
                    // 0.9 door at sc 2.0 breaks 1.55–2.45, or 1.49–2.51 with casing.
                    if (!window)  // doors break the baseboard's run, casing included
                        gaps.Add(o.Perimeter
                            ? new Vector2(sc - o.Width * 0.5f, sc + o.Width * 0.5f)
                            : new Vector2(sc - o.Width * 0.5f - CasingW, sc + o.Width * 0.5f + CasingW));
                }
                // float.MaxValue means the tile has no upper floor.
                if (ctx.UpperFloorMaxZ < float.MaxValue)
                {
                    float z = ctx.UpperFloorMaxZ;       // where the upper floor ends
                    if (Mathf.Abs(f.A.z) < 0.5f)        // a wall running along x: either beyond the step or nothing
                    {
                        // A gap from −1 to Len+1 covers the whole face, so no strip is drawn. The
                        // CasingProud margin keeps a wall lying on the step line.
                        if (f.O.z > z + CasingProud) gaps.Add(new Vector2(-1f, f.Len + 1f));
                    }
                    else                                // a wall running along z: up to the step, then beyond it
                    {
                        // Solves O.z + A.z·t = z. Either way the gap covers the stretch with z
                        // beyond UpperFloorMaxZ. Example: O.z 0, A.z −1, z −3 gives t2 3, so no
                        // baseboard before 3.
                        float t2 = (z - f.O.z) / f.A.z; // walking along +A from the face origin
                        gaps.Add(f.A.z > 0f ? new Vector2(t2, f.Len + 1f) : new Vector2(-1f, t2));
                    }
                }
                if (baseboard) Baseboard(mb, f, f.Len, gaps, CornerWrap(f, faces)); // a baseboard across an opening dead-ends where you walk through it
            }
            // Pillar faces get no gaps. With whiteCols their strips go into the wall-material mesh
            // instead of the trim mesh.
            if (baseboard) foreach (var pf in plan.PillarFaces)
                Baseboard(whiteCols ? ctx.Mesh(ctx.WallKey) : mb, pf, pf.Len, null, CornerWrap(pf, faces));
            foreach (var e in pending)
            {
                // Builders that stayed empty make no child object.
                if (!e.Value.IsEmpty)
                {
                    var ch = ctx.Child($"Mesh_{e.Key.Item2}", Vector3.zero, e.Key.Item1);
                    ch.AddComponent<MeshFilter>().sharedMesh =
                        Plugin.Keep(e.Value.ToMesh($"{ctx.Root.name}_CasingInPiece{e.Key.Item1.GetInstanceID()}_{e.Key.Item2}"));
                    ch.AddComponent<MeshRenderer>();
                }
            }
        }

        // A proud rectangular frame around an opening — two vertical strips and a pelmet up top, plus a
        // sill shelf that only windows get.
        public static void Frame(MeshBuilder mb, WallFace f, float sc, float w, float bottom, float top, bool window, float lip = 0.006f)
        {
            // The casing overlaps the opening by lip on all sides. Example: w 0.9 and lip 0.006
            // give half 0.444, so the left strip spans sc−0.51 to sc−0.444. The uprights run up
            // through the pelmet band so the corners close.
            float half = w * 0.5f - lip, pelmet = top - lip, sillH = bottom + lip;
            WallPlan.Piece(mb, f, sc - half - CasingW - lip, sc - half, sillH, pelmet + CasingW + lip, -Embed, CasingProud);
            WallPlan.Piece(mb, f, sc + half, sc + half + CasingW + lip, sillH, pelmet + CasingW + lip, -Embed, CasingProud);
            WallPlan.Piece(mb, f, sc - half - CasingW - lip, sc + half + CasingW + lip, pelmet, pelmet + CasingW + lip, -Embed, CasingProud);
            // A sill on window openings only: full casing width, so the two meet with no gap.
            if (window)
                WallPlan.Piece(mb, f, sc - half - CasingW - lip, sc + half + CasingW + lip, bottom - SillH, sillH, -Embed, SillDepth);
        }

        // Dark Level 0 windows take the dark-wood material; every other biome the white one.
        internal static string WindowKey(TileBuildContext ctx) =>
            ctx.Biome != null && ctx.Biome.Id == "L0D" ? DarkWindowKey : WhiteWindowKey;

        // Level 0 biomes frame their windows in white, unless the tile is tagged "async".
        public static bool WhiteWindows(TileBuildContext ctx) =>
            (ctx.Biome.Id == "L0" || ctx.Biome.Id == "L0D") && !ctx.Spec.Tags.Contains("async");

        // A two-pane sash with a centre rail and muntins, sized to this opening.
        public static void Sashes(MeshBuilder mb, WallFace f, float sc, float w, float bottom, float top, float depth)
        {
            void Box(float x0, float x1, float y0, float y1, float z0, float z1) =>
                mb.SolidBox(f.Point((x0 + x1) * 0.5f, (z0 + z1) * 0.5f, (y0 + y1) * 0.5f), new Vector3(x1 - x0, y1 - y0, z1 - z0), WallPlan.Yaw(f.A));

            // Frame members fill depth ±0.025 (5 cm). Muntins are ±0.015 deep and 2·bar = 0.026
            // wide, so they sit inside the frame's depth.
            float bk = depth - 0.025f, fr = depth + 0.025f, bar = 0.013f, barN = depth - 0.015f, barF = depth + 0.015f;
            float gl = sc - w / 2f, gr = sc + w / 2f;
            Box(sc - 0.035f, sc + 0.035f, bottom, top, bk, fr);                   // rail
            foreach (var (l, r) in new[] { (gl, sc - 0.035f), (sc + 0.035f, gr) })
            {
                // The glass opening inside the stiles, header and bottom rail. The bottom rail is
                // taller (0.0715) than the others (0.055).
                float idl = l + 0.055f, idr = r - 0.055f, idb = bottom + 0.0715f, idt = top - 0.055f;
                Box(l, l + 0.055f, bottom, top, bk, fr);                            // stile
                Box(r - 0.055f, r, bottom, top, bk, fr);                            // stile
                Box(l + 0.055f, r - 0.055f, top - 0.055f, top, bk, fr);             // header
                Box(l + 0.055f, r - 0.055f, bottom, bottom + 0.0715f, bk, fr);      // sill
                float bx = (idl + idr) / 2f;
                Box(bx - bar, bx + bar, idb, idt, barN, barF);              // vertical muntin
                for (int k = 1; k <= 2; k++)
                {
                    // k = 1 and 2 cut the glass into thirds. With the vertical muntin that makes
                    // six panes per sash.
                    float y = idb + (idt - idb) * k / 3f;
                    Box(idl, idr, y - bar, y + bar, barN, barF);            // horizontal muntin
                }
            }
        }

        // What a baseboard line's ends wrap around at each corner — a strip's end tucks a hair past
        // the plane it meets, so the baseboard wraps into the wall instead of ending in free air.
        static (float start, float end) CornerWrap(WallFace f, List<WallFace> all)
        {
            // Endpoints within 6 cm in plan meet. Height is ignored.
            bool Near(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).sqrMagnitude < 0.06f * 0.06f;
            float start = 0f, end = 0f;
            var a0 = f.O; var a1 = f.O + f.A * f.Len;
            foreach (var g in all)
            {
                if (g == f) continue;
                var b0 = g.O; var b1 = g.O + g.A * g.Len;
                // The end reaches BaseT (the strip's own thickness) further. This happens only
                // where the neighbour's normal lies within 60° of this face's direction.
                if ((Near(a1, b0) || Near(a1, b1)) && Vector3.Dot(g.N, f.A) > 0.5f) end = BaseT;
                if (Near(a0, b0) && Vector3.Dot(g.N, -f.A) > 0.5f && all.IndexOf(f) < all.IndexOf(g)) start = BaseT; // the lower index wraps so the pair closes
            }
            return (start, end);
        }

        // A run along a wall's base, split at its openings so a doorway has no strip
        // running through it.
        static void Baseboard(MeshBuilder mb, WallFace f, float len, List<Vector2> gaps, (float start, float end) wrap = default)
        {
            float s = 0f;
            if (gaps != null)
            {
                // Sorts the caller's list in place.
                gaps.Sort((p, q) => p.x.CompareTo(q.x));
                foreach (var g in gaps)
                {
                    // s is the furthest point any gap has covered, so overlapping gaps merge. A
                    // gap starting at or before s draws nothing.
                    if (g.x > s)
                        WallPlan.Piece(mb, f, s == 0f ? -wrap.start : s, Mathf.Min(g.x, len), 0f, BaseH, 0f, BaseT);
                    s = Mathf.Max(s, g.y);
                }
            }
            // A gap running past len removes the tail and the end wrap with it.
            if (s < len)
                WallPlan.Piece(mb, f, s == 0f ? -wrap.start : s, len + wrap.end, 0f, BaseH, 0f, BaseT);
        }
    }
}
