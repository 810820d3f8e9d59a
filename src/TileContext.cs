/*
 * Carries the working state for building one tile. It holds the spec and biome, one seeded random
 * stream, an occupancy grid sized to the tile, and the wall, floor and ceiling material variants
 * chosen at construction. Builders append geometry to MeshBuilders that are shared per material
 * key, or per shift variant and key. They add box colliders under a single Colliders child and
 * claim floor space through TryClaim. Every random helper draws from the same Rng, so the order in
 * which builders call them decides what a given seed produces. The small types after the class are
 * plain data for walls, openings, platforms and floor holes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace BackroomsLevel0
{
    /// <summary>
    /// Mutable state while a tile is being populated. One context per tile, builders read and
    /// write it in sequence, collecting one mesh per material key.
    /// </summary>
    internal sealed class TileBuildContext
    {
        public readonly TileSpec Spec;
        public readonly BiomeDef Biome;
        public readonly GameObject Root;
        public readonly GameObject Colliders;
        /// <summary>
        /// Kept so that OwnStream can derive repeatable side streams from the same seed.
        /// </summary>
        private readonly int seed;
        public readonly OccupancyGrid Grid;
        /// <summary>
        /// Height comes from the spec when it is positive, otherwise from the biome.
        /// </summary>
        public readonly float H;
        /// <summary>
        /// This starts equal to H but stays writable, unlike H.
        /// </summary>
        public float WallV;
        public readonly float HalfW, HalfD;
        public readonly int RoomLayer;

        /// <summary>While set, new colliders are named <see cref="SoundClearName"/>.</summary>
        public bool SoundClear;
        public bool SpeakerPlaced;
        public float Cove;
        public const string SoundClearName = "Col_Clear";
        public bool HomeCeiling;
        public int HomeDetails;
        public int HomeDetailTarget;
        public int CupboardSpots;

        // ---- shift meshes ------------------------------------------------------------------------
        public const int ShiftVariants = 3;

        /// <summary>The variant of each biome key picked for this tile.</summary>
        public readonly string WallKey, FloorKey, CeilingKey;

        /// <summary>
        /// The setter is private because only OwnStream swaps the stream, and it restores the
        /// original afterwards.
        /// </summary>
        public Random Rng { get; private set; }

        /// <summary>
        /// The variant is clamped into 0..ShiftVariants-1, so 5 becomes 2 and -1 becomes 0. A
        /// builder is created on first request for each (variant, key) pair, and the same builder
        /// is returned after that.
        /// </summary>
        public MeshBuilder ShiftMesh(int variant, string key)
        {
            variant = Mathf.Clamp(variant, 0, ShiftVariants - 1);
            // An empty key falls back to this tile's chosen wall variant, then to the biome's base
            // wall key.
            if (string.IsNullOrEmpty(key)) key = WallKey ?? Biome.WallKey;
            if (!shiftMeshes.TryGetValue((variant, key), out var mb))
                shiftMeshes[(variant, key)] = mb = new MeshBuilder();
            return mb;
        }

        public IEnumerable<KeyValuePair<(int, string), MeshBuilder>> ShiftMeshes => shiftMeshes;

        /// <summary>
        /// Defaults to float.MaxValue, which places no Z limit until a builder lowers it.
        /// </summary>
        public float UpperFloorMaxZ = float.MaxValue;
        /// <summary>
        /// This value is read into collider names as "Col_" + Stage, so it should be set before the
        /// colliders of each build phase are made.
        /// </summary>
        public string Stage = "Shell";
        public readonly List<OpeningRecord> Openings = new List<OpeningRecord>();
        public readonly List<Rect> NoPanelZones = new List<Rect>();
        public readonly List<Rect> Footprints = new List<Rect>();
        public readonly List<WallSeg> WallSegs = new List<WallSeg>();
        public readonly List<InteriorWall> Partitions = new List<InteriorWall>();
        public readonly List<ScrapPoint> ScrapPoints = new List<ScrapPoint>();
        public readonly Dictionary<Side, float> WallPhase = new Dictionary<Side, float>();

        private readonly Dictionary<string, MeshBuilder> meshes = new Dictionary<string, MeshBuilder>();
        private readonly Dictionary<(int, string), MeshBuilder> shiftMeshes = new Dictionary<(int, string), MeshBuilder>();

        /// <summary>
        /// The steps run in a required order. Rng must exist before the PickVariant calls because
        /// they draw from it. Root and RoomLayer must be set before Child creates the Colliders
        /// object.
        /// </summary>
        public TileBuildContext(TileSpec spec, BiomeDef biome, GameObject root, int roomLayer, int seed)
        {
            Spec = spec;
            Biome = biome;
            Root = root;
            RoomLayer = roomLayer;
            Rng = new Random(seed);
            this.seed = seed;
            // For example, a spec height of 0 in L0 gives H = 4.2.
            H = spec.Height > 0f ? spec.Height : biome.CeilingHeight;
            WallV = H;
            HalfW = spec.W / 2f;
            HalfD = spec.D / 2f;
            // With CellSize 0.25, a 12 m by 8 m tile gives a 48 by 32 cell grid.
            Grid = new OccupancyGrid(spec.W, spec.D);
            Colliders = Child("Colliders", Vector3.zero);
            // These consume random numbers in the order wall, floor, ceiling. Reordering them
            // changes which variants a given seed yields.
            WallKey = PickVariant(biome.WallKey);
            FloorKey = PickVariant(biome.FloorKey);
            CeilingKey = PickVariant(biome.CeilingKey);
        }

        /// <summary>
        /// VariantsOf returns the base key if it is registered, plus consecutive key~1, key~2 and
        /// so on. With l0_wallpaper and l0_wallpaper~1 registered, each is chosen half the time. If
        /// nothing is registered, the key comes back unchanged and no random number is drawn.
        /// </summary>
        private string PickVariant(string key)
        {
            var variants = MaterialLibrary.VariantsOf(key);
            return variants.Count != 0 ? variants[Rng.Next(variants.Count)] : key;
        }

        public IEnumerable<KeyValuePair<string, MeshBuilder>> Meshes => meshes;

        /// <summary>
        /// Each key maps to one builder, so every call with the same key appends to the same mesh.
        /// An empty key uses the same wall fallback as ShiftMesh.
        /// </summary>
        public MeshBuilder Mesh(string key)
        {
            if (string.IsNullOrEmpty(key)) key = WallKey ?? Biome.WallKey;
            if (!meshes.TryGetValue(key, out var mb))
                meshes[key] = mb = new MeshBuilder();
            return mb;
        }

        /// <summary>
        /// SetParent with worldPositionStays false makes localPos relative to the parent, which
        /// defaults to Root. The layer defaults to the tile's RoomLayer.
        /// </summary>
        public GameObject Child(string name, Vector3 localPos, GameObject parent = null, int? layer = null)
        {
            var go = new GameObject(name);
            go.layer = layer ?? RoomLayer;
            go.transform.SetParent((parent ?? Root).transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        /// <summary>A box collider under the tile's Colliders object.</summary>
        public BoxCollider Collider(Vector3 center, Vector3 size, float yawDegrees = 0f, string tag = null)
        {
            // The name is "Col_Clear" while SoundClear is set, otherwise "Col_" followed by Stage,
            // for example "Col_Shell".
            var colliderObject = Child(SoundClear ? SoundClearName : "Col_" + Stage, center, Colliders);
            colliderObject.transform.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
            if (tag != null) colliderObject.tag = tag;
            var c = colliderObject.AddComponent<BoxCollider>();
            // Absolute values turn a size given with a negative axis into a positive box extent.
            c.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            return c;
        }

        /// <summary>A wall/floor/pillar: textured mesh plus its own collider.</summary>
        public void Solid(string key, Vector3 center, Vector3 size, float yawDegrees = 0f,
            bool collider = true, bool top = true, bool bottom = false, float uvScale = 1f)
        {
            // The mesh and the collider share one centre, size and yaw, so the visible box and the
            // solid box match.
            Mesh(key).SolidBox(center, size, yawDegrees, uvScale, top, bottom);
            if (collider) Collider(center, size, yawDegrees);
        }

        /// <summary>Blocks the footprint on the grid if it is still free.</summary>
        public bool TryClaim(float cx, float cz, float sx, float sz)
        {
            // IsFree fails unless the rect is inside the tile and every covered cell is Free. A
            // Reserved cell therefore rejects the claim too, and a failed claim marks nothing.
            var r = OccupancyGrid.RectFromCenter(cx, cz, sx, sz);
            if (!Grid.IsFree(r)) return false;
            Grid.Mark(r, Cell.Blocked);
            return true;
        }

        public void AddScrapPoint(Vector3 pos, ScrapKind kind, bool exact, float range = 1.5f)
        {
            ScrapPoints.Add(new ScrapPoint { Position = pos, Kind = kind, Exact = exact, Range = range });
        }

        /// <summary>
        /// Returns a value from min up to, but not including, max, because NextDouble is below 1.
        /// </summary>
        public float Range(float min, float max) => Mathf.Lerp(min, max, (float)Rng.NextDouble());

        /// <summary>
        /// The upper bound is exclusive, so RangeInt(0, 3) yields 0, 1 or 2.
        /// </summary>
        public int RangeInt(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);

        /// <summary>
        /// A p of 0 or less never succeeds, and a p of 1 or more always does.
        /// </summary>
        public bool Chance(float p) => Rng.NextDouble() < p;

        /// <summary>Runs the action on its own random stream derived from the tile seed, then restores the shared one.</summary>
        public void OwnStream(int salt, Action action)
        {
            // The stream seeded from seed XOR salt does not depend on how many draws came before,
            // so an action's output stays stable when earlier builders change. A salt of 0 replays
            // the constructor's sequence from the start. The finally block restores the shared
            // stream even if the action throws.
            var saved = Rng;
            Rng = new Random(seed ^ salt);
            try { action(); }
            finally { Rng = saved; }
        }

        /// <summary>
        /// The list must be non-empty, because with zero items Next returns 0 and list[0] throws.
        /// </summary>
        public T Pick<T>(IList<T> list) => list[Rng.Next(list.Count)];
    }

    internal struct Slot
    {
        public Side Side;
        public float Offset;

        public Slot(Side side, float offset)
        {
            Side = side;
            Offset = offset;
        }
    }

    /// <summary>
    /// Door sets Bottom to 0 with a default Top of 3.2 and Width of 1.8. Window defaults to the
    /// band 1.2 to 2.8 with Width 2.
    /// </summary>
    internal struct WallOpening
    {
        public OpeningKind Kind;
        public float Center, Width, Bottom, Top;
        public bool Arch;
        public bool Flat;

        public static WallOpening Door(float center, float width = 1.8f, float top = 3.2f)
            => new WallOpening { Kind = OpeningKind.Door, Center = center, Width = width, Bottom = 0f, Top = top };

        public static WallOpening Window(float center, float width = 2f, float bottom = 1.2f, float top = 2.8f)
            => new WallOpening { Kind = OpeningKind.Window, Center = center, Width = width, Bottom = bottom, Top = top };
    }

    internal sealed class InteriorWall
    {
        public Vector2 A, B;
        public string MaterialKey;
        public float Height;
        public bool Chamfer;
        public float Thickness = 0.15f;
        public readonly List<WallOpening> Openings = new List<WallOpening>();

        public InteriorWall(float ax, float az, float bx, float bz)
        {
            A = new Vector2(ax, az);
            B = new Vector2(bx, bz);
        }

        /// <summary>
        /// Unlike BiomeDef.With, this changes the wall itself and returns the same instance, which
        /// lets calls be chained.
        /// </summary>
        public InteriorWall With(WallOpening o)
        {
            Openings.Add(o);
            return this;
        }

        public float Length => Vector2.Distance(A, B);
    }

    internal struct Platform
    {
        public float X0, Z0, X1, Z1;
        public float Height;

        /// <summary>
        /// Height defaults to 0.45 when not given.
        /// </summary>
        public Platform(float x0, float z0, float x1, float z1, float height = 0.45f)
        {
            X0 = x0;
            Z0 = z0;
            X1 = x1;
            Z1 = z1;
            Height = height;
        }
    }

    internal struct FloorHole
    {
        public float X, Z, SX, SZ;
        public float Depth;
        public bool Dry;

        /// <summary>
        /// Dry is assigned explicitly because a struct constructor must set every field.
        /// </summary>
        public FloorHole(float x, float z, float sx, float sz, float depth)
        {
            Dry = false;
            X = x;
            Z = z;
            SX = sx;
            SZ = sz;
            Depth = depth;
        }

        /// <summary>Deeper than six metres.</summary>
        public bool Fatal => Depth > 6f;
    }
}
