using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Rare wall features. A plain wallpapered Level 0 tile may, on a dice, get wallpaper
    // stripes or dots, a double wood rail, or a wooden baseboard. The sync entrance and tiles
    // with their own look are left out. Each feature covers one region of the tile's sides
    // (round something inside it, a corner, or one side), and every run is cut around the gaps.
    //
    // Two phases: Record stores each tile's perimeter walls while it is built; Apply rolls the
    // features for all recorded tiles of a finished dungeon from the round's map seed.
    internal static class RareWallFeatures
    {
        private const float StripeChance = 0.08f;
        private const float DotChance = 0.08f;
        private const float DoubleRailChance = 0.10f;
        private const float BaseboardChance = 0.06f;
        internal const string GroupName = "BR_RareWall";

        // --------- Record ---------

        // Record the perimeter walls of a plain Level 0 tile for the later roll.
        internal static void Record(TileBuildContext ctx, WallPlan plan)
        {
            BiomeDef biome = ctx.Biome;
            if (biome == null || (biome.Id != "L0" && biome.Id != "L0D"))
                return;
            if (ctx.Spec.Tags.Contains("syncentrance") || ctx.Spec.Look != null)
                return; // the sync entrance and tiles with their own look stay out of the draw
            // Only the part of the wall key before the first '~' is compared, and a null key
            // becomes empty, so it fails the check.
            string base_ = (ctx.WallKey ?? "").Split('~')[0];
            if (base_ != "l0_wallpaper" && base_ != "dark_wallpaper")
                return;

            List<Vector3> o = new List<Vector3>();
            List<Vector3> a = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<float> len = new List<float>();
            List<bool> rail = new List<bool>();
            List<Vector4> gaps = new List<Vector4>();
            List<float> gapBottom = new List<float>();
            List<bool> gapDoor = new List<bool>();
            foreach (WallFace f in plan.Faces)
            {
                // Perimeter faces shorter than 0.3 m are never recorded, so they never get a
                // feature.
                if (!f.Perimeter || f.Len < 0.3f)
                    continue;
                // Index among recorded faces only, with skipped faces not counted. Gap x stores it
                // so Gaps can map each opening back to its face.
                int idx = o.Count;
                o.Add(f.O); a.Add(f.A); n.Add(f.N); len.Add(f.Len);
                // True when the 0.79–0.83 m band is taken anywhere between 0.3 m from each end. On
                // a face under 0.6 m both bounds meet at the midpoint: a 0.4 m face tests only s =
                // 0.2.
                rail.Add(!plan.WallFree(f, Mathf.Min(0.3f, f.Len / 2f),
                                          Mathf.Max(f.Len - 0.3f, f.Len / 2f),
                                          0.79f, 0.83f, 0f, 0f));
                for (int i = 0; i < f.Openings.Count; i++)
                {
                    OpeningRecord or = f.Openings[i];
                    // A perimeter door gets a fixed half width; every other opening keeps its own.
                    bool door = or.Kind == OpeningKind.Door && or.Perimeter;
                    // The face index rides in a float; Gaps rounds it back. A perimeter door
                    // counts as 3.4 m wide however wide the opening was.
                    gaps.Add(new Vector4(idx, f.Lateral(or.Center), door ? 1.7f : or.Width / 2f, or.Top));
                    gapBottom.Add(or.Bottom);
                    gapDoor.Add(door);
                }
            }
            // A tile with no qualifying wall gets no RareWallFaces, so Apply never sees it.
            if (o.Count == 0)
                return;
            // Both families' keys are marked used whenever any plain tile qualifies, before the
            // roll decides what is needed.
            foreach (string k in new[] { "l0_stripes", "dark_stripes",
                                         "l0_dots", "dark_dots", FeatureFactory.RailKey("L0") })
                MaterialLibrary.UsedKeys.Add(k);
            // Solids a region can centre on, as plan rects: interior walls from their two end
            // points, blocks from centre (x, y) and size (z, w).
            List<Rect> inner = new List<Rect>();
            foreach (InteriorWall w in ctx.Spec.InteriorWalls)
                inner.Add(Rect.MinMaxRect(Mathf.Min(w.A.x, w.B.x), Mathf.Min(w.A.y, w.B.y),
                                          Mathf.Max(w.A.x, w.B.x), Mathf.Max(w.A.y, w.B.y)));
            foreach (Vector4 b in ctx.Spec.Blocks)
                inner.Add(new Rect(b.x - b.z / 2f, b.y - b.w / 2f, b.z, b.w));
            RareWallFaces rec = ctx.Root.AddComponent<RareWallFaces>();
            rec.O = o.ToArray(); rec.A = a.ToArray(); rec.N = n.ToArray();
            rec.Len = len.ToArray(); rec.Rail = rail.ToArray();
            rec.Gaps = gaps.ToArray(); rec.GapBottom = gapBottom.ToArray(); rec.GapDoor = gapDoor.ToArray();
            rec.Inner = inner.ToArray();
            // A non-positive WallV falls back to the wall height; Paper divides by it for the
            // vertical texture coordinate.
            rec.H = ctx.H; rec.WallV = ctx.WallV > 0f ? ctx.WallV : ctx.H;
            rec.HalfW = ctx.HalfW; rec.HalfD = ctx.HalfD;
            rec.Dark = biome.Id == "L0D";
        }

        // --------- Apply ---------

        // Picks the sides of a tile that one feature covers.
        private static Region Roll(System.Random rng, RareWallFaces r)
        {
            Region g = default;
            // 30% around a solid, 35% a corner, 35% one side. A tile with no solids sends the
            // first 30% to the corner branch as well, so corners get 65%.
            double pl = rng.NextDouble();
            if (pl < 0.30 && r.Inner != null && r.Inner.Length > 0)
            {   // around one of the tile's interior solids, padded out
                Rect rr = r.Inner[rng.Next(r.Inner.Length)];
                // Padding ranges from 1.8 to 3.2 m.
                float pad = 1.8f + (float)rng.NextDouble() * 1.4f;
                g.Rect = Rect.MinMaxRect(rr.xMin - pad, rr.yMin - pad, rr.xMax + pad, rr.yMax + pad);
                g.RectOn = true;
                // A side joins the region when the padded rect reaches within 1 m of that edge.
                // With HalfD = 5, a rect ending at y = 4.5 passes 4 and takes North.
                float ex = r.HalfW - 1f, ez = r.HalfD - 1f;
                if (g.Rect.yMax > ez) g.Sides |= 1 << (int)Side.North;
                if (g.Rect.yMin < -ez) g.Sides |= 1 << (int)Side.South;
                if (g.Rect.xMax > ex) g.Sides |= 1 << (int)Side.East;
                if (g.Rect.xMin < -ex) g.Sides |= 1 << (int)Side.West;
                // A padded rect that reaches no edge still gets one random side.
                if (g.Sides == 0) g.Sides = 1 << rng.Next(4);
                g.How = "round something inside it";
            }
            else if (pl < 0.65)
            {  // two adjacent sides: a corner
                Side[][] pairs = new Side[][] {
                    new[] { Side.North, Side.East }, new[] { Side.East, Side.South },
                    new[] { Side.South, Side.West }, new[] { Side.West, Side.North } };
                foreach (Side s in pairs[rng.Next(4)]) g.Sides |= 1 << (int)s;
                g.How = "a corner";
            }
            else { g.Sides = 1 << rng.Next(4); g.How = "one side"; }
            return g;
        }

        // A wall counts if the region holds the side its normal belongs to.
        private static bool Covers(Region reg, Vector3 nrm)
        {
            // A normal pointing to -z marks the north wall. Anything matching none of the first
            // three tests, including a diagonal normal, counts as West.
            Side s = nrm.z < -0.9f ? Side.North :
                     nrm.z > 0.9f ? Side.South :
                     nrm.x < -0.9f ? Side.East : Side.West;
            return (reg.Sides & (1 << (int)s)) != 0;
        }

        /// <summary>
        /// Rolls and builds the features for every recorded tile of a finished dungeon. It needs
        /// StartOfRound for the seed and does nothing without it.
        /// </summary>
        internal static void Apply(Dungeon dungeon)
        {
            if (dungeon == null || StartOfRound.Instance == null)
                return;
            List<Tile> tiles = new List<Tile>();
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null || tile.GetComponent<RareWallFaces>() == null)
                    continue;
                tiles.Add(tile);
            }
            // Ordinal order by name plus position to 0.1 m gives a culture-independent draw order.
            // Each tile's draws then fall in the same place for every player.
            tiles.Sort((x, y) => string.CompareOrdinal(
                x.name + x.transform.position.ToString("F1"), y.name + y.transform.position.ToString("F1")));
            // XOR with a fixed constant gives this roll its own sequence from the same map seed.
            System.Random rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x57A1E7);
            int featured = 0;
            foreach (Tile t in tiles)
            {
                RareWallFaces r = t.GetComponent<RareWallFaces>();
                bool stripes = rng.NextDouble() < StripeChance;
                // Dots are drawn only when stripes miss, so a tile gets at most one wallpaper. The
                // number of draws per tile varies, and each one shifts every later tile.
                bool dots = !stripes && rng.NextDouble() < DotChance;
                bool dblrail = rng.NextDouble() < DoubleRailChance;
                // Dark tiles never draw a baseboard.
                bool baseboard = !r.Dark && rng.NextDouble() < BaseboardChance;
                // All three regions are rolled for every tile, even when no feature won.
                Region regPaper = Roll(rng, r), regRail = Roll(rng, r), regBoard = Roll(rng, r);

                // Applied after every draw, so plaster tiles leave the draw sequence of later
                // tiles unchanged.
                if (PlasterSubBiome.Region.Contains(t))
                {   // a plaster tile gets no wallpaper feature
                    stripes = false;
                    dots = false;
                }
                if (stripes || dots || dblrail || baseboard)
                {
                    // A group left by an earlier run on this tile is replaced.
                    Transform old = t.transform.Find(GroupName);
                    if (old != null)
                        UnityEngine.Object.Destroy(old.gameObject);
                    GameObject group = new GameObject(GroupName) { layer = t.gameObject.layer };
                    group.transform.SetParent(t.transform, false);
                    List<List<Vector4>> g = Gaps(t, r);
                    List<string> parts = new List<string>();
                    if (stripes || dots)
                    {
                        string key = stripes ? (r.Dark ? "dark_stripes" : "l0_stripes")
                                             : (r.Dark ? "dark_dots" : "l0_dots");
                        MeshBuilder mb = new MeshBuilder();
                        for (int i = 0; i < r.O.Length; i++)
                            if (Covers(regPaper, r.N[i]))
                                Paper(mb, r, i, g[i]);
                        Attach(group, key, mb, "Paper");
                        parts.Add((stripes ? "stripes" : "polka dots") + " on " + regPaper.How);
                    }
                    if (dblrail || baseboard)
                    {
                        MeshBuilder mb = new MeshBuilder();
                        for (int i = 0; i < r.O.Length; i++)
                        {
                            // Rebuilt from the recorded arrays with no openings; the gaps are
                            // passed to Run separately.
                            WallFace f = new WallFace { O = r.O[i], A = r.A[i], N = r.N[i], Len = r.Len[i], Perimeter = true };
                            if (dblrail && Covers(regRail, r.N[i]))
                            {
                                // The lower rail always sits at 0.22 m on a covered wall.
                                Run(mb, f, g[i], 0.22f, 0.045f, 0.022f);
                                if (!r.Rail[i])
                                    Run(mb, f, g[i], 0.8f, 0.045f, 0.022f); // the second board where the wall is clear
                            }
                            if (baseboard && Covers(regBoard, r.N[i]))
                                Run(mb, f, g[i], 0f, 0.12f, 0.018f);
                        }
                        Attach(group, FeatureFactory.RailKey(r.Dark ? "L0D" : "L0"), mb, "Wood");
                        if (dblrail) parts.Add("double rails on " + regRail.How);
                        if (baseboard) parts.Add("a wooden baseboard on " + regBoard.How);
                    }
                    featured++;
                    Plugin.Log.LogInfo("[RareWalls] " + t.name.Replace("(Clone)", "") + ": " + string.Join(", ", parts) + ".");
                }
            }
            Plugin.Log.LogWarning("[RareWalls] " + featured + " of " + tiles.Count + " Level 0 room(s) with a rare wall feature this round.");
        }

        // Gaps per wall: the span along the wall plus the opening's own bottom and top.
        private static List<List<Vector4>> Gaps(Tile t, RareWallFaces r)
        {
            List<List<Vector4>> res = new List<List<Vector4>>();
            for (int i = 0; i < r.O.Length; i++)
                res.Add(new List<Vector4>());
            Doorway[] ways = t.GetComponentsInChildren<Doorway>(true);
            for (int g = 0; g < r.Gaps.Length; g++)
            {
                // Rounds the face index back out of the float it was stored in.
                int i = Mathf.RoundToInt(r.Gaps[g].x);
                Doorway d = null;
                // d is read when S is called, so S may only run after d is set below.
                System.Func<Vector3, float> S = (Vector3 local) =>
                    Vector3.Dot(t.transform.InverseTransformPoint(d.transform.TransformPoint(local)) - r.O[i], r.A[i]);
                float c = r.Gaps[g].y, hw = r.Gaps[g].z, toph = r.Gaps[g].w, bot = r.GapBottom[g];
                // Other openings keep their recorded span, bottom and top.
                if (!r.GapDoor[g])
                    res[i].Add(new Vector4(c - hw, c + hw, bot, toph));
                else
                {   // find this door's doorway again to read its real width and top;
                    // the recorded doorway size wins, then the door's own box, then the recorded width.
                    Vector3 p = r.O[i] + r.A[i] * c;
                    d = null;
                    foreach (Doorway w in ways)
                    {
                        Vector3 lw = t.transform.InverseTransformPoint(w.transform.position);
                        // The first doorway within about 0.77 m in plan (squared 0.6) of the
                        // recorded centre is taken.
                        if (new Vector2(lw.x - p.x, lw.z - p.z).sqrMagnitude < 0.6f) { d = w; break; }
                    }
                    // A door with no matching or no connected doorway adds no gap, so features run
                    // across it.
                    if (d == null || d.ConnectedDoorway == null)
                        continue;
                    if (DoorwaySizes.Sized.TryGetValue(d, out var sz))
                    {
                        // Item1 and Item2 are doorway-local x edges and Item3 the top. Min and max
                        // keep the span ordered whichever way the doorway faces along the wall.
                        float s1 = S(new Vector3(sz.Item1, 0f, 0f)), s2 = S(new Vector3(sz.Item2, 0f, 0f));
                        res[i].Add(new Vector4(Mathf.Min(s1, s2), Mathf.Max(s1, s2), 0f, sz.Item3));
                    }
                    else
                    {   // this doorway's door, else the connected doorway's
                        GameObject inst = d.UsedDoorPrefabInstance != null ? d.UsedDoorPrefabInstance : d.ConnectedDoorway.UsedDoorPrefabInstance;
                        if (inst != null && DoorwayFixup.DoorSize(inst, out float dw, out float dt))
                            res[i].Add(new Vector4(c - dw / 2f, c + dw / 2f, 0f, dt));
                        else
                            res[i].Add(new Vector4(c - hw, c + hw, 0f, 3.6f));
                    }
                }
            }
            return res;
        }

        // Wallpaper quads for one wall, cut around every gap.
        private static void Paper(MeshBuilder mb, RareWallFaces r, int i, List<Vector4> gaps)
        {
            Vector3 o = r.O[i], a = r.A[i], n = r.N[i];
            float L = r.Len[i], top = r.H, V = r.WallV;
            System.Action<float, float, float, float> rect = (s0, s1, y0, y1) =>
            {
                // Slivers under 5 mm are dropped. This also drops the empty strip under a gap that
                // starts at the floor.
                if (s1 - s0 < 0.005f || y1 - y0 < 0.005f)
                    return;
                // Sits 2.5 mm in front of the wall along its normal.
                System.Func<float, float, Vector3> P = (s, y) => o + a * s + n * 0.0025f + Vector3.up * y;
                Vector3[] v = { P(s0, y0), P(s0, y1), P(s1, y1), P(s1, y0) };
                // The texture repeats every 2 m along the wall and once over WallV in height.
                Vector2[] uv = { new Vector2(s0 / 2f, y0 / V), new Vector2(s0 / 2f, y1 / V), new Vector2(s1 / 2f, y1 / V), new Vector2(s1 / 2f, y0 / V) };
                Vector3[] nn = { n, n, n, n };
                // Winding is chosen so the visible face points along n.
                int[] t3 = Vector3.Dot(Vector3.Cross(v[1] - v[0], v[2] - v[0]), n) >= 0f
                    ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
                mb.AddTriangles(v, nn, uv, t3);
            };
            // Cuts at both wall ends and at every clamped gap edge. Between two neighbouring cuts
            // the set of gaps overhead is constant, so testing the midpoint is enough.
            List<float> cuts = new List<float> { 0f, L };
            foreach (Vector4 g in gaps)
            {
                cuts.Add(Mathf.Clamp(g.x, 0f, L));
                cuts.Add(Mathf.Clamp(g.y, 0f, L));
            }
            cuts.Sort();
            for (int k = 1; k < cuts.Count; k++)
            {
                float s0 = cuts[k - 1], s1 = cuts[k], m = (s0 + s1) / 2f;
                float under = float.MaxValue, over = float.MinValue;
                // a gap only counts over its own span
                foreach (Vector4 g in gaps)
                    if (m > g.x && m < g.y)
                    { under = Mathf.Min(under, g.z); over = Mathf.Max(over, g.w); }
                // Overlapping gaps merge. Paper runs below the lowest bottom and above the highest
                // top: a gap from 0.9 to 2.1 m leaves 0–0.9 and 2.1 m up to H.
                if (under == float.MaxValue)
                    rect(s0, s1, 0f, top);
                else
                {
                    rect(s0, s1, 0f, under);
                    rect(s0, s1, over, top);
                }
            }
        }

        // A wood run along one wall, split around every gap at its height.
        private static void Run(MeshBuilder mb, WallFace f, List<Vector4> gaps, float y, float h, float proud)
        {
            List<(float a, float b)> holes = new List<(float a, float b)>();
            foreach (Vector4 g in gaps)
                if (g.z < y + h && g.w > y)
                    holes.Add((g.x - 0.04f, g.y + 0.04f));
            holes.Sort((p, q) => p.a.CompareTo(q.a));
            // The board stops 2 cm short of each wall end.
            const float l = 0.02f, r = 0.02f;
            float from = l;
            foreach ((float ga, float gb) in holes)
            {
                // Pieces of 10 cm or less are dropped.
                if (ga - from > 0.10f)
                    WallPlan.Piece(mb, f, from, ga, y, y + h, 0.001f, proud);
                // Max keeps overlapping holes from moving the start backwards.
                from = Mathf.Max(from, gb);
            }
            if (f.Len - r - from > 0.10f)
                WallPlan.Piece(mb, f, from, f.Len - r, y, y + h, 0.001f, proud);
        }

        private static void Attach(GameObject group, string key, MeshBuilder mb, string tag)
        {
            // A builder with no covered wall adds no object.
            if (mb.IsEmpty)
                return;
            Material mat = MaterialLibrary.Get(key);
            if (mat == null)
            {   // never a magenta wall: skip and say so
                Plugin.Log.LogWarning("[RareWalls] material '" + key + "' not built: skipped (never a magenta wall).");
                return;
            }
            GameObject go = new GameObject("Mesh_" + key) { layer = group.layer };
            go.transform.SetParent(group.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh(GroupName + tag));
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // One feature's region; Sides holds one bit per Side.
        private struct Region
        {
            public int Sides;
            public Rect Rect;
            public bool RectOn;
            public string How;
        }
    }

    // A tile's plain perimeter-wall data, kept for the later roll: per face the base,
    // axis and normal; the gaps; the interior solids a region can be placed around.
    internal sealed class RareWallFaces : MonoBehaviour
    {
        public Vector3[] O;        // face base (local to the tile)
        public Vector3[] A, N;     // along the wall, the wall's own normal
        public float[] Len;        // along-span, metres
        public bool[] Rail;        // the rail height is not free on this wall
        public Vector4[] Gaps;     // x = face index, y = lateral, z = half width, w = this opening's top
        public float[] GapBottom;  // per gap: its own bottom
        public bool[] GapDoor;     // per gap: a perimeter door
        public Rect[] Inner;       // interior solids, tile-local plan rects
        /// <summary>
        /// H is the paper's top, WallV the vertical texture span, and HalfW and HalfD the tile's
        /// half extents in plan x and y.
        /// </summary>
        public float H, WallV, HalfW, HalfD;
        public bool Dark;          // Level 0D material family instead of Level 0
    }
}
