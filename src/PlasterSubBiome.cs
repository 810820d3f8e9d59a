/*
 * Each round, this code picks a connected group of Level 0D tiles and re-skins them. Dark material
 * keys on their renderers and doorway tags are swapped for plaster keys, and each ceiling panel's
 * mesh is removed and replaced by generated fixture meshes. Apply filters and sorts the eligible
 * tiles, seeds a random generator from the map seed, and grows the static Region outward through
 * connected doorways. It then converts each tile in Region, passing the chosen light spots to
 * BuildFixtures. BuildFixtures merges copies of the cached templates from Unit into at most three
 * meshes per tile.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    // Each round a connected group of Level 0D rooms appears in old plaster: walls, ceiling,
    // carpet and trim get plaster materials, and the ceiling panels are replaced by
    // flush-mount fixtures.
    internal static class PlasterSubBiome
    {
        private const bool Enabled = true;
        /// <summary>
        /// Fraction of eligible rooms that caps the region size; for example, 10 eligible rooms
        /// give a cap of floor(6.0) = 6.
        /// </summary>
        private const float MaxShare = 0.6f;
        private const float SingleChance = 0.06f;

        internal const string FixtureName = "BR_PlasterLight";

        // Minimum horizontal distance between two fixtures in a room.
        private const float MinSpacing = 6.5f;
        /// <summary>
        /// Uniform scale applied to the unit templates, so the brass rim's outer profile radius of
        /// 0.206 ends up at about 0.36.
        /// </summary>
        private const float FixtureScale = 1.75f;

        // Cached glass and brass templates for one fixture.
        private static MeshBuilder unitGlassCache, unitBrassCache;

        /// <summary>
        /// True only for the three wall keys that Swap can produce, which is how DoorInfo rewrites
        /// are limited to walls.
        /// </summary>
        internal static bool IsPlasterWall(string key) =>
            key == "plaster_wall" || key == "plaster_wall_tall" || key == "plaster_wall_balcony";

        /// <summary>
        /// Tiles chosen this round. Apply clears it at the start and leaves it empty when no
        /// connected pair of rooms can be formed.
        /// </summary>
        internal static readonly HashSet<Tile> Region = new HashSet<Tile>();

        internal static void MarkUsed() { PlasterTextures.MarkUsed(); }

        // Maps a dark material key (ignoring any '~' suffix) to its plaster counterpart, or null.
        private static string Swap(string key)
        {
            if (key == null) return null;
            // Anything from the first '~' onward is stripped before lookup and not carried into
            // the result, so "dark_trim~2" becomes "plaster_trim".
            int t = key.IndexOf('~');
            switch (t < 0 ? key : key.Substring(0, t))
            {
                case "dark_wallpaper_tall":            return "plaster_wall_tall";
                case "dark_wallpaper_balcony":         return "plaster_wall_balcony";
                case "dark_wallpaper":
                case "dark_stripes":
                case "dark_dots":                      return "plaster_wall";
                case "dark_ceiling":
                case "dark_ceiling_long":              return "plaster_ceiling";
                case "dark_carpet":                    return "dark_carpet_plaster";
                case "dark_trim":                      return "plaster_trim";
                default:                               return null;
            }
        }

        /// <summary>
        /// The assignment sits in the first operand, so lit is always set. The two lit panel keys
        /// give true with lit true, the dead panel gives true with lit false, and any other key
        /// gives false.
        /// </summary>
        private static bool IsPanel(string key, out bool lit) =>
            (lit = key == "dark_panel" || key == "dark_panel_red")
            || key == "dark_panel_dead";

        internal static void Apply(Dungeon dungeon)
        {
            Region.Clear();
            if (dungeon == null) return;
            // Used only to time the summary log line.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Seeded from the round's map seed.
            System.Random rng = new System.Random(
                (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 9161);

            List<Tile> eligible = new List<Tile>();
            foreach (Tile t in dungeon.AllTiles)
            {
                if (t == null) continue;
                BiomeDef d = TileFactory.BiomeOf(t.gameObject);
                // Only L0D tiles qualify; balcony halls and tiles already in the floral region are
                // excluded, and the floral exclusion only works if that region was filled before
                // this call.
                if (d == null || d.Id != "L0D") continue;
                if (t.name.Contains("BalconyHall")) continue;
                if (FloralSubBiome.Region.Contains(t)) continue;
                eligible.Add(t);
            }
            if (eligible.Count == 0) return;
            // Sorting by name plus rounded position makes the order independent of how AllTiles
            // enumerates, so the same seed picks the same rooms.
            eligible.Sort((a, b) => string.CompareOrdinal(a.name + a.transform.position.ToString("F1"),
                                                          b.name + b.transform.position.ToString("F1")));
            var eligibleSet = new HashSet<Tile>(eligible);

            // Next(cap - 1) yields 0 to cap - 2, so target falls between 2 and cap. Three eligible
            // rooms give cap 1 and return here, while four give cap 2 and target 2.
            int cap = Mathf.Max(1, Mathf.FloorToInt(eligible.Count * MaxShare));
            if (cap < 2) return;    // too few rooms for a region
            // Between two rooms and the cap.
            int target = 2 + rng.Next(cap - 1);

            List<Tile> frontier = new List<Tile>();
            // Grow a region from each seed in shuffled order until one reaches two rooms.
            List<Tile> seeds = new List<Tile>(eligible);
            // Fisher–Yates shuffle, so the seed order depends on the round seed.
            for (int i = seeds.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                Tile tmp = seeds[i]; seeds[i] = seeds[j]; seeds[j] = tmp;
            }
            foreach (Tile seed in seeds)
            {
                // Each seed starts a fresh attempt. A seed with no eligible connected neighbour
                // ends with one room, and the next seed is tried.
                Region.Clear();
                frontier.Clear();
                Region.Add(seed);
                Grow(seed);
                while (Region.Count < target && frontier.Count > 0)
                {
                    Tile pick = frontier[rng.Next(frontier.Count)];
                    // The frontier can hold the same tile several times, once per doorway reaching
                    // it, so all copies are removed; Region.Add also rejects tiles that are
                    // already in.
                    frontier.RemoveAll(x => x == pick);
                    if (Region.Add(pick)) Grow(pick);
                }
                // The first region with two or more rooms is accepted even if the frontier ran dry
                // before reaching target.
                if (Region.Count >= 2) break;
            }
            if (Region.Count < 2) { Region.Clear(); return; }

            var cache = new Dictionary<string, Material>();
            int done = 0, lights = 0;
            foreach (Tile tile in Region)
            {
                // Fixtures go on the tile's layer unless panels were found, in which case the
                // layer of the last panel seen is used.
                int layer = tile.gameObject.layer;
                var spots = new List<(Vector3 pos, Vector3 dir, bool lit)>();
                foreach (Renderer r in tile.GetComponentsInChildren<Renderer>(true))
                {
                    string key = MaterialLibrary.KeyFromObjectName(r.gameObject.name);
                    if (key == null) continue;

                    if (IsPanel(key, out bool lit))
                    {
                        // Record each quad of the panel as a downward-facing light spot and
                        // remove the panel's mesh; fixtures go in its place.
                        var mf = r.GetComponent<MeshFilter>();
                        // Vertices can only be read from readable meshes, so unreadable panels are
                        // left in place and produce no spots.
                        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                        Vector3[] vs = mf.sharedMesh.vertices;
                        // Spots are taken into tile space because the fixture objects are parented
                        // to the tile with local coordinates.
                        Matrix4x4 l2l = tile.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                        // Vertices are read four at a time as quads; any leftover vertices past
                        // the last full group are ignored.
                        for (int i = 0; i + 3 < vs.Length; i += 4)
                        {
                            Vector3 a = l2l.MultiplyPoint3x4(vs[i]), b = l2l.MultiplyPoint3x4(vs[i + 1]),
                                    c = l2l.MultiplyPoint3x4(vs[i + 2]), d = l2l.MultiplyPoint3x4(vs[i + 3]);
                            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                            // The normal's sign depends on winding order, so it is flipped to
                            // point downward or level.
                            if (n.y > 0) n = -n;
                            spots.Add(((a + b + c + d) / 4f, n, lit));
                        }
                        // Only the mesh is cleared; the renderer and object remain.
                        mf.sharedMesh = null;   // the GameObject itself stays
                        layer = r.gameObject.layer;
                        continue;
                    }

                    string swap = Swap(key);
                    // Wood and rail pieces count as trim only when their parent is a partition
                    // spot.
                    if (swap == null && (key == "furn_wood" || key == "l0_rail"))
                    {
                        Transform p = r.transform.parent;
                        if (p != null && p.name.StartsWith("PartitionSpot")) swap = "plaster_trim";
                    }
                    if (swap == null) continue;
                    Material mat = Mat(swap);
                    if (mat == null) continue;
                    r.sharedMaterial = mat;
                    // The object is renamed to carry the new plaster key, in the same "Mesh_" form
                    // given to the fixture parts.
                    r.gameObject.name = "Mesh_" + swap;
                    done++;
                }
                // DoorInfo tags name the wall material beside a doorway; point them at the
                // plaster wall.
                foreach (Transform x in tile.GetComponentsInChildren<Transform>(true))
                {
                    if (!x.name.StartsWith("DoorInfo|")) continue;
                    string rest = x.name.Substring("DoorInfo|".Length);
                    int bar = rest.IndexOf('|');
                    // For example, "DoorInfo|dark_wallpaper|x" becomes "DoorInfo|plaster_wall|x";
                    // ceiling or trim swaps fail IsPlasterWall and leave the tag unchanged.
                    string swap = Swap(bar > 0 ? rest.Substring(0, bar) : rest);
                    if (swap != null && IsPlasterWall(swap))
                        x.name = "DoorInfo|" + swap + (bar > 0 ? rest.Substring(bar) : "");
                }

                // Light anchors in tile space; spots closest to an anchor come first.
                var anchors = new List<Vector3>();
                foreach (Transform t in tile.transform)
                    if (t.name.StartsWith("LightAnchor_"))
                        anchors.Add(tile.transform.InverseTransformPoint(t.position));
                // With no anchors, every spot scores 99, so only the first spot in the list passes
                // the keep test below.
                float DistFromAnchors(Vector3 p) { float d = 99f; foreach (Vector3 a in anchors) d = Mathf.Min(d, Flat(p, a)); return d; }
                spots.Sort((x, y) => DistFromAnchors(x.pos).CompareTo(DistFromAnchors(y.pos)));

                // Keep the first spot, then those near an anchor that are at least MinSpacing
                // from every spot already kept.
                var keep = new List<(Vector3 pos, Vector3 dir, bool lit)>();
                foreach (var s in spots)
                {
                    bool tooClose = false;
                    foreach (var k in keep) if (Flat(s.pos, k.pos) < MinSpacing) { tooClose = true; break; }
                    if (tooClose) continue;
                    // Spots within 1.5 units horizontally of an anchor are kept; the very first
                    // spot is kept regardless of its distance.
                    if (keep.Count == 0 || DistFromAnchors(s.pos) < 1.5f)
                        keep.Add(s);
                }
                // Mat is passed along so fixture materials come from the same per-call cache.
                lights += BuildFixtures(tile, keep, layer, Mat);

                // Hide the anchors' meshes and stop their lights affecting specular.
                foreach (Transform a in tile.transform)
                {
                    if (!a.name.StartsWith("LightAnchor_")) continue;
                    foreach (MeshFilter f in a.GetComponentsInChildren<MeshFilter>(true)) f.sharedMesh = null;
                    // The anchors' lights stay on; only their meshes are removed and their
                    // specular contribution turned off.
                    foreach (var hd in a.GetComponentsInChildren<HDAdditionalLightData>(true)) hd.affectSpecular = false;
                }
            }
            // A single summary line per round, listing the tile names without the "(Clone)"
            // suffix.
            Plugin.Log.LogWarning(
                $"[Plaster] {Region.Count} of {eligible.Count} Level 0D room(s) in old plaster " +
                $"this round ({done} surfaces, {lights} flush-mount lights, {sw.Elapsed.TotalMilliseconds:0} ms): " +
                string.Join(", ", new List<Tile>(Region).ConvertAll(x => x.name.Replace("(Clone)", ""))));

            // local
            void Grow(Tile t)
            {
                // Neighbours are found through connected doorways; a tile reachable by several
                // doorways is added to the frontier once per doorway.
                foreach (Doorway d in t.GetComponentsInChildren<Doorway>(true))
                {
                    Tile other = d.ConnectedDoorway != null
                        ? d.ConnectedDoorway.GetComponentInParent<Tile>() : null;
                    if (other != null && eligibleSet.Contains(other) && !Region.Contains(other)) frontier.Add(other);
                }
            }
            Material Mat(string key)
            {
                // A null result is cached too, so a missing key is looked up in MaterialLibrary
                // only once per Apply.
                if (!cache.TryGetValue(key, out Material m)) cache[key] = m = MaterialLibrary.Get(key);
                return m;
            }
        }

        /// <summary>
        /// Horizontal (XZ) distance; for example, (0,5,0) and (3,0,4) are 5 apart.
        /// </summary>
        internal static float Flat(Vector3 p, Vector3 q) => new Vector2(p.x - q.x, p.z - q.z).magnitude;

        private static int BuildFixtures(Tile t, List<(Vector3 pos, Vector3 dir, bool lit)> spots,
                                         int layer, System.Func<string, Material> mat)
        {
            // Returns 0 and creates no objects when there are no spots.
            if (spots.Count == 0) return 0;
            var brass = new MeshBuilder();
            var glass = new MeshBuilder();
            var deadGlass = new MeshBuilder();
            // The templates are shared static builders reused by every call.
            MeshBuilder unit = Unit(out var unitBrass);
            foreach (var s in spots)
            {
                // The template's downward axis is turned to face the spot's direction, then the
                // template is scaled and moved to the spot.
                var m = Matrix4x4.TRS(s.pos, Quaternion.FromToRotation(Vector3.down, s.dir),
                                      Vector3.one * FixtureScale);
                brass.Append(unitBrass, m);
                (s.lit ? glass : deadGlass).Append(unit, m);
            }
            // The fixture parts are adopted by the tile's PanelSync, if it has one.
            PanelSync sync = t.GetComponent<PanelSync>();
            void Part(MeshBuilder mb, string key)
            {
                // Empty builders make no object, so a tile with only dead panels gets no lit glass
                // object.
                if (mb.IsEmpty) return;
                var go = new GameObject("Mesh_" + key) { layer = layer };
                go.transform.SetParent(t.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_PlasterLight_" + key));
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat(key);
                // Shadows are turned off for all fixture parts.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                if (sync != null) sync.Adopt(mr);
            }
            Part(brass, "plaster_fixture_brass");
            Part(glass, "plaster_fixture_glass");
            Part(deadGlass, "plaster_fixture_glass_dead");
            // The count reported is the number of fixtures, not the number of objects created.
            return spots.Count;
        }

        // The fixture's glass shade and brass rim, built once and cached as templates.
        private static MeshBuilder Unit(out MeshBuilder brass)
        {
            // Built lazily on first use, then kept for the process lifetime.
            if (unitGlassCache == null)
            {
                var glass = new MeshBuilder();
                glass.Lathe(Vector3.zero, new[]
                {
                    new Vector2(0.001f, -0.075f), new Vector2(0.06f, -0.072f), new Vector2(0.11f, -0.063f),
                    new Vector2(0.148f, -0.049f), new Vector2(0.172f, -0.034f), new Vector2(0.184f, -0.020f),
                    new Vector2(0.186f, -0.012f),
                }, 24, 0f);
                var uBrass = new MeshBuilder();
                uBrass.Lathe(Vector3.zero, new[]
                {
                    new Vector2(0.180f, -0.016f), new Vector2(0.196f, -0.014f),
                    new Vector2(0.204f, -0.007f), new Vector2(0.206f, -0.001f),
                }, 32, 0f);
                uBrass.Disc(0f, 0f, -0.015f, 0.182f, 24, true);
                // Both caches are assigned together after both are built, so either both are null
                // or both are set.
                unitGlassCache = glass;
                unitBrassCache = uBrass;
            }
            brass = unitBrassCache;
            return unitGlassCache;
        }
    }
}
