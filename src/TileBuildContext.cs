using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
    // ------------------------------------------------------------------ TileBuildContext
    // Everything a builder needs while constructing one tile instance: the runtime spec,
    // the biome, and the tile's root transform.  Geometry keyed by material is batched through
    // MeshBuilder (one Mesh per material per tile); colliders get small dedicated game objects.
    sealed class TileBuildContext
    {
        public readonly TileSpec Spec;
        public readonly BiomeDef Biome;
        public readonly GameObject Root;
        public readonly GameObject Colliders;
        private readonly int seed;
        public System.Random Rng { get; private set; }
        public readonly OccupancyGrid Grid;

        public readonly float H;                 // ceiling height
        // Top of the tile's outer perimeter walls; starts at H.
        public float WallV;
        public float WallVBase;
        public readonly float HalfW;
        public readonly float HalfD;
        public readonly int RoomLayer;
        public bool SoundClear;         // while set, Collider() names its objects SoundClearName
        public bool SpeakerPlaced;
        public float Cove;
        public const string SoundClearName = "Col_Clear";
        public WallPlan Plan;
        public bool GreenLight;
        public bool HomeCeiling;
        public int HomeDetails;
        public int HomeDetailTarget;
        public object HomeOdd;
        public int CupboardSpots;

        public const int ShiftVariants = 3;

        public readonly string WallKey;
        public readonly string FloorKey;
        internal Dictionary<InteriorWall, GameObject> RemovableWalls;
        internal string PatchKey;
        internal string SideKey;
        internal int PatchSides;
        internal Rect PatchRect;
        internal bool PatchRectOn;
        public string CeilingKey;
        internal bool? SingleFixtures;
        internal bool? LongTiles;
        internal int Touches;
        internal Dictionary<string, MeshBuilder> MeshRedirect;
        internal GameObject GroupRedirect;

        // The key names the material family of the mesh; null or empty means the wall key.
        public MeshBuilder ShiftMesh(int variant, string key)
        {
            // The variant is clamped to 0..2: 5 becomes 2 and -1 becomes 0.
            variant = Mathf.Clamp(variant, 0, ShiftVariants - 1);
            if (string.IsNullOrEmpty(key)) key = WallKey ?? Biome.WallKey;
            var pair = new System.ValueTuple<int, string>(variant, key);
            // One builder per (variant, key) pair, created on first use.
            if (!shiftMeshes.TryGetValue(pair, out var mb)) shiftMeshes[pair] = mb = new MeshBuilder();
            return mb;
        }
        public IEnumerable<KeyValuePair<System.ValueTuple<int, string>, MeshBuilder>> ShiftMeshes
        {
            get { return shiftMeshes; }
        }

        public float UpperFloorMaxZ = float.MaxValue;

        // The name of the build step currently running.  Every collider
        // Collider() creates is named "Col_" + Stage.
        public string Stage = "Shell";

        public readonly List<OpeningRecord> Openings = new List<OpeningRecord>();
        public readonly List<Rect> NoPanelZones = new List<Rect>();
        public readonly List<(Rect, float)> Soffits = new List<(Rect, float)>();
        public readonly List<Rect> Footprints = new List<Rect>();
        public readonly List<WallSeg> WallSegs = new List<WallSeg>();
        public readonly List<InteriorWall> Partitions = new List<InteriorWall>();
        public readonly List<InteriorWall> PlanWalls = new List<InteriorWall>();
        public readonly List<Platform> SpotPlatforms = new List<Platform>();
        public readonly List<ScrapPoint> ScrapPoints = new List<ScrapPoint>();
        public readonly Dictionary<Side, float> WallPhase = new Dictionary<Side, float>();

        public TileBuildContext(TileSpec spec, BiomeDef biome, GameObject root, int roomLayer, int seed)
        {
            Spec = spec;
            Biome = biome;
            Root = root;
            RoomLayer = roomLayer;
            // The same seed rebuilds the same tile, as long as the random draws happen in the same
            // order.
            Rng = new System.Random(seed);
            this.seed = seed;
            H = spec.Height > 0f ? spec.Height : biome.CeilingHeight;
            WallV = H;
            HalfW = spec.W / 2f;
            HalfD = spec.D / 2f;
            Grid = new OccupancyGrid(spec.W, spec.D);
            // Created after Root is assigned and while GroupRedirect is still null, so it hangs
            // directly under Root.
            Colliders = Child("Colliders", Vector3.zero);
            // One pick of each material per tile, shared by every call site.
            WallKey = PickVariant(biome.WallKey);
            FloorKey = PickVariant(biome.FloorKey);
            CeilingKey = PickVariant(biome.CeilingKey);
            // A biome whose trim uses its wall material follows the picked wall variant.
            if (biome.TrimKey == biome.WallKey && WallKey != biome.WallKey)
                Biome = biome.With(b => b.TrimKey = WallKey);
        }

        // A random variant of the material, or the key itself when it has none.
        string PickVariant(string key)
        {
            var v = MaterialLibrary.VariantsOf(key);
            // Nothing is drawn when the key has no variants, so that key does not advance the
            // stream.
            return v.Count > 0 ? v[Rng.Next(v.Count)] : key;
        }

        public IEnumerable<KeyValuePair<string, MeshBuilder>> Meshes { get { return meshes; } }

        private readonly Dictionary<System.ValueTuple<int, string>, MeshBuilder> shiftMeshes =
            new Dictionary<System.ValueTuple<int, string>, MeshBuilder>();
        private readonly Dictionary<string, MeshBuilder> meshes = new Dictionary<string, MeshBuilder>();

        public MeshBuilder Mesh(string key)
        {
            Touches++;
            if (string.IsNullOrEmpty(key)) key = WallKey ?? Biome.WallKey;
            // While MeshRedirect is set, geometry goes into that dictionary and does not appear in
            // Meshes.
            var d = MeshRedirect ?? meshes;
            if (!d.TryGetValue(key, out var mb)) d[key] = mb = new MeshBuilder();
            return mb;
        }

        public GameObject Child(string name, Vector3 localPos = default, GameObject parent = null, int? layer = null)
        {
            Touches++;
            var go = new GameObject(name);
            go.layer = layer ?? RoomLayer;
            // Parent precedence is the explicit parent, then GroupRedirect, then Root. The
            // position is local to that parent.
            go.transform.SetParent((parent ?? GroupRedirect ?? Root).transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        // Small dedicated collider (never part of a merged mesh).
        public BoxCollider Collider(Vector3 center, Vector3 size, float yawDegrees = 0f, string tag = null)
        {
            Touches++;
            // Child also counts a touch, so each Collider call adds two.
            var go = Child(SoundClear ? SoundClearName : "Col_" + Stage, center, GroupRedirect ?? Colliders);
            go.transform.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
            if (tag != null) go.tag = tag;
            var bc = go.AddComponent<BoxCollider>();
            // The box is built from absolute sizes; the mesh in Solid still gets the signed size.
            bc.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            return bc;
        }

        public void Solid(string key, Vector3 center, Vector3 size, float yawDegrees = 0f,
                          bool collider = true, bool top = true, bool bottom = false,
                          float uvScale = 1f)
        {
            Mesh(key).SolidBox(center, size, yawDegrees, uvScale, top, bottom);
            if (collider) Collider(center, size, yawDegrees);
        }

        // Returns false (and claims nothing) if the span is blocked.
        public bool TryClaim(float cx, float cz, float sx, float sz)
        {
            Touches++;
            var r = OccupancyGrid.RectFromCenter(cx, cz, sx, sz);
            if (!Grid.IsFree(r)) return false;
            // The whole rectangle is marked at once; a blocked span leaves the grid unchanged.
            Grid.Mark(r, Cell.Blocked);
            return true;
        }

        public void AddScrapPoint(Vector3 pos, ScrapKind kind, bool exact, float range = 1.5f)
        {
            ScrapPoints.Add(new ScrapPoint { Position = pos, Kind = kind, Exact = exact,
                                             Range = range });
        }

        // Small helpers over the tile's deterministic rng.
        public float Range(float min, float max) { return Mathf.Lerp(min, max, (float)Rng.NextDouble()); }
        public int RangeInt(int minInclusive, int maxExclusive) { return Rng.Next(minInclusive, maxExclusive); }
        /// <summary>
        /// p &lt;= 0 is never true and p &gt;= 1 is always true.
        /// </summary>
        public bool Chance(float p) { return Rng.NextDouble() < p; }

        // Runs the action on its own stream (the tile's seed xor salt) and
        // restores the tile's stream afterwards.
        public void OwnStream(int salt, Action action)
        {
            var saved = Rng;
            // Draws inside the action do not advance the tile's stream; a salt of 0 replays the
            // tile's stream from its start.
            Rng = new System.Random(seed ^ salt);
            try { action(); } finally { Rng = saved; }
        }
        /// <summary>
        /// An empty list throws.
        /// </summary>
        public T Pick<T>(IList<T> list) { return list[Rng.Next(list.Count)]; }
        // One of two or more loose values, with one draw like the list form.
        public T Pick<T>(T a, T b, params T[] more)
        {
            int i = Rng.Next(more.Length + 2);
            return i == 0 ? a : i == 1 ? b : more[i - 2];
        }
        // The tile's seed: every variant set of the tile rolls from it, so they agree.
        public int Variant { get { return seed; } }
    }
}
