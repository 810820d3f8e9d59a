using System.Collections.Generic;
using System.Globalization;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    // Gives some open passages a smaller opening than the full 3.4 x 3.6 m doorway: each side's wall
    // is drawn in across the gap, in the doorway's own wall material, leaving a narrower or lower
    // hole. Also records the arched openings, and fits the elevation steps that were left for it to
    // the openings it settled. Everything is in the doorway's own frame: x across, y up from its
    // floor, +z out of its tile.
    internal static class DoorwaySizes
    {
        private const float HalfW = TileFactory.DoorW / 2f, DoorH = TileFactory.DoorH;
        private const float NarrowChance = 0.3f;   // an open passage gets a smaller opening this often
        private const float MinW = 1.4f;           // never narrower than this
        private const float LowerChance = 0.4f;    // a smaller opening also comes down this often
        private const float MinH = 2.5f;           // and never lower than this

        /// <summary>Each smaller opening: its x edges, its top (trim), the doorway's full top, the wall
        /// material and the wall's u at the doorway centre and v repeat height.</summary>
        internal static readonly Dictionary<Doorway, (float lo, float hi, float trim, float top, string mat, float mid, float height)> Sized =
            new Dictionary<Doorway, (float lo, float hi, float trim, float top, string mat, float mid, float height)>();

        /// <summary>Each arched opening: the springing height, the top the wall above reaches, the
        /// arches (start, end, rise) along x, and the half width of a pier between them.</summary>
        internal static readonly Dictionary<Doorway, (float spring, float top, List<(float start, float end, float rise)> arches, float pier)> ArchShape =
            new Dictionary<Doorway, (float spring, float top, List<(float start, float end, float rise)> arches, float pier)>();

        internal static void Apply(Dungeon dungeon)
        {
            Sized.Clear();
            ArchShape.Clear();
            if (dungeon == null) return;
            // The map seed plus a fixed offset, so every client sizes the same doorways.
            var rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 4817);
            var seen = new HashSet<Doorway>();
            int sized = 0, steps = 0;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                foreach (Doorway d in tile.UsedDoorways)
                {
                    Doorway other = d != null ? d.ConnectedDoorway : null;
                    // Each connected pair once, from whichever side comes first.
                    if (other == null || !seen.Add(d) || !seen.Add(other)) continue;
                    foreach (Doorway a in new[] { d, other })
                        if (a.transform.Find(ElevationSubBiome.ArchMarkName) != null)
                            ArchShape[a] = (DoorH - HalfW, DoorH, new List<(float start, float end, float rise)> { (-HalfW, HalfW, HalfW) }, 0f);
                    if (Reach(other, out _, out _) && SizeOne(d, rng, DoorH, -HalfW, HalfW, out _, out _, out _, true)) sized++;
                }
            }
            // The steps whose seal walls were left for this pass get them now, fitted to the
            // low doorway's opening.
            foreach (var (low, high, h) in ElevationSubBiome.PendingSteps)
            {
                if (low == null || high == null) continue;
                var s = Sized.TryGetValue(low, out var v) ? v : (-HalfW, HalfW, DoorH, DoorH, null, 0f, 1f);
                ElevationSubBiome.SealGeometry(low, high, h, s.lo, s.hi, s.trim);
                steps++;
            }
            Plugin.Log.LogInfo($"[DoorSizes] {sized} passage(s) given a smaller opening, {ArchShape.Count} arched doorway(s), {steps} step seal(s) fitted.");
        }

        /// <summary>
        /// Settles one doorway's opening within zMin..zMax across and dz high, sometimes narrower
        /// and lower than that, and draws its wall in round it (with mirror, on the connected
        /// doorway's side too). False when the doorway keeps its full opening or cannot be sized.
        /// </summary>
        internal static bool SizeOne(Doorway d, System.Random rng, float dz, float zMin, float zMax,
            out float lo, out float hi, out float top, bool mirror)
        {
            lo = -HalfW; hi = HalfW; top = DoorH;
            if (!Reach(d, out _, out _)) return false;
            if (rng.NextDouble() < NarrowChance)
            {
                float w = Mathf.Lerp(MinW, 2f * HalfW, (float)rng.NextDouble());
                float c = ((float)rng.NextDouble() * 2f - 1f) * (HalfW - w / 2f);
                lo = c - w / 2f; hi = c + w / 2f;
                if (rng.NextDouble() < LowerChance) top = Mathf.Lerp(MinH, DoorH, (float)rng.NextDouble());
            }
            lo = Mathf.Max(lo, zMin); hi = Mathf.Min(hi, zMax); top = Mathf.Min(top, dz);
            if (hi - lo > 2f * HalfW - 0.01f && top > DoorH - 0.01f) return false;
            Fill(d, lo, hi, top);
            Doorway other = d.ConnectedDoorway;
            if (mirror && other != null && Reach(other, out _, out _))
            {
                // The same hole seen from the other side: its x runs the other way.
                float a = other.transform.InverseTransformPoint(d.transform.TransformPoint(new Vector3(lo, 0f, 0f))).x;
                float b = other.transform.InverseTransformPoint(d.transform.TransformPoint(new Vector3(hi, 0f, 0f))).x;
                Fill(other, Mathf.Min(a, b), Mathf.Max(a, b), top);
            }
            return true;
        }

        /// <summary>
        /// Whether this pass can size the doorway: an open doorway (no door, no arch) whose wall is
        /// named by its DoorInfo marker. half and up are how far its opening reaches across and up.
        /// </summary>
        internal static bool Reach(Doorway d, out float half, out float up)
        {
            half = HalfW; up = DoorH;
            return d != null && d.UsedDoorPrefabInstance == null && d.transform.Find(ElevationSubBiome.ArchMarkName) == null
                && Info(d, out _, out _, out _);
        }

        /// <summary>
        /// In a template lower than a doorway, closes the part of the opening above the ceiling with
        /// a cap at ceiling height through the wall.
        /// </summary>
        internal static void SoffitCaps(TileBuildContext ctx, GameObject go)
        {
            if (ctx.H >= DoorH) return;
            foreach (Doorway d in go.GetComponentsInChildren<Doorway>(true))
            {
                if (d.transform.Find(ElevationSubBiome.ArchMarkName) != null) continue;
                var mb = new MeshBuilder();
                float y = ctx.H;
                mb.Quad(new Vector3(-HalfW, y, -TileFactory.Inset), new Vector3(HalfW, y, -TileFactory.Inset), new Vector3(HalfW, y, 0f), new Vector3(-HalfW, y, 0f),
                    Vector3.down, new Vector2(-HalfW / 2f, 0f), new Vector2(HalfW / 2f, 0f), new Vector2(HalfW / 2f, TileFactory.Inset / 2f), new Vector2(-HalfW / 2f, TileFactory.Inset / 2f));
                GameObject cap = ctx.Child("Mesh_" + (ctx.CeilingKey ?? ctx.Biome.CeilingKey), Vector3.zero, d.gameObject);
                cap.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(go.name + "_SoffitCap"));
                cap.AddComponent<MeshRenderer>();
            }
        }

        // "DoorInfo|wall|u at the centre|v repeat height[|paint]"
        private static bool Info(Doorway d, out string key, out float mid, out float height)
        {
            key = null; mid = 0f; height = 1f;
            foreach (Transform t in d.transform)
            {
                if (!t.name.StartsWith(TileFactory.DoorInfoPrefix)) continue;
                string[] p = t.name.Substring(TileFactory.DoorInfoPrefix.Length).Split('|');
                if (p.Length < 3 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out mid)
                    || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out height) || height <= 0.01f) return false;
                key = p[0];
                return MaterialLibrary.Get(key) != null;
            }
            return false;
        }

        // This side's wall drawn in round the opening lo..hi, up to trim, with its reveals and colliders.
        private static void Fill(Doorway d, float lo, float hi, float trim)
        {
            Info(d, out string key, out float mid, out float height);
            float t = TileFactory.Inset;
            var mb = new MeshBuilder();
            var wall = new Vector3(0f, 0f, -t);
            mb.WallRect(wall, Vector3.back, -HalfW, lo, 0f, DoorH, mid, 2f, height);
            mb.WallRect(wall, Vector3.back, hi, HalfW, 0f, DoorH, mid, 2f, height);
            mb.WallRect(wall, Vector3.back, lo, hi, trim, DoorH, mid, 2f, height);
            // The reveals and the soffit run through this side's wall to the doorway plane.
            Vector2 U(float x, float y) => new Vector2((mid + x) / 2f, y / height);
            mb.Quad(new Vector3(lo, 0f, -t), new Vector3(lo, trim, -t), new Vector3(lo, trim, 0f), new Vector3(lo, 0f, 0f), Vector3.right,
                U(lo, 0f), U(lo, trim), U(lo + t, trim), U(lo + t, 0f));
            mb.Quad(new Vector3(hi, 0f, 0f), new Vector3(hi, trim, 0f), new Vector3(hi, trim, -t), new Vector3(hi, 0f, -t), Vector3.left,
                U(hi - t, 0f), U(hi - t, trim), U(hi, trim), U(hi, 0f));
            if (trim < DoorH - 0.001f)
                mb.Quad(new Vector3(lo, trim, -t), new Vector3(hi, trim, -t), new Vector3(hi, trim, 0f), new Vector3(lo, trim, 0f), Vector3.down,
                    U(lo, trim), U(hi, trim), U(hi, trim + t), U(lo, trim + t));
            var root = new GameObject("BR_DoorwaySize") { layer = d.gameObject.layer };
            root.transform.SetParent(d.transform, false);
            var part = new GameObject("Mesh_" + key) { layer = d.gameObject.layer };
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(part, mb.ToMesh("BR_DoorwaySize_" + key));
            part.AddComponent<MeshRenderer>().sharedMaterial = MaterialLibrary.Get(key);
            foreach (var (x0, x1, y0) in new[] { (-HalfW, lo, 0f), (hi, HalfW, 0f), (lo, hi, trim) })
            {
                if (x1 - x0 < 0.01f || DoorH - y0 < 0.01f) continue;
                var box = root.AddComponent<BoxCollider>();
                box.center = new Vector3((x0 + x1) / 2f, (y0 + DoorH) / 2f, -t / 2f);
                box.size = new Vector3(x1 - x0, DoorH - y0, t);
            }
            Sized[d] = (lo, hi, trim, DoorH, key, mid, height);
        }
    }
}
