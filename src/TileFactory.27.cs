/*
 * Adds office and level-zero detail to generated tiles. It places ceiling diffusers, sprinklers
 * and return grilles on the ceiling-tile grid, builds a steel fire-exit door with an EXIT sign
 * under a slot, and adds chamfered corner walls and freestanding pillars to a tile's spec.
 * Placement uses rejection sampling through ctx.Chance, ctx.Range and ctx.RangeInt with a fixed
 * attempt cap. Each candidate is tested against light fixtures, PanelBlocked and the clearance
 * helpers at the end. CeilingVents adds each diffuser's footprint to ctx.NoPanelZones. OfficeShape
 * appends to spec.InteriorWalls and spec.Blocks, so it has to run while the spec can still be
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
	internal static partial class TileFactory
	{
		internal const string DiffuserKey = "feat_diffuser";
		internal const string OldDiffuserKey = "feat_diffuser_old";
		/// <summary>
		/// FireDoorKey through VisionGlassKey name the materials that RegisterFireExitMaterials
		/// registers and that FireExitDoor groups its meshes under.
		/// </summary>
		public const string FireDoorKey = "feat_firedoor";
		public const string ExitSignKey = "feat_exitsign";
		private const string HardwareKey = "feat_firedoor_hw";
		private const string SignBodyKey = "feat_exitsign_body";
		private const string VisionGlassKey = "feat_firedoor_glass";
		/// <summary>
		/// Probabilities passed to ctx.Chance in OfficeShape. StrayPillarChance is used twice: once
		/// to allow any pillar, and again to decide whether to try for a second one.
		/// </summary>
		private const float ChamferChance = 0.5f;
		private const float StrayPillarChance = 0.35f;
		/// <summary>
		/// Side length of the square block each stray pillar adds to spec.Blocks.
		/// </summary>
		private const float StrayPillarSize = 0.95f;
		public static GameObject PoolDoorPrefab;
		private const float BalconyDepth = 4.6f;
		private const float BalconySlab = 0.35f;
		private const float StairWidth = 2.6f;
		private const float BalconyRailH = 1.25f;
		internal const string ChasmTag = "chasm";
		internal const string ChasmLightSuffix = "_chasmlight";
		internal const float ChasmLedge = 4.4f;
		private const int ChasmStoreys = 12;
		private const float ChasmRoomH = 3.6f;
		private const float ChasmSlab = 0.3f;
		private const float ChasmPlenum = 0.95f;
		internal const string ChasmGreen = "_tg";
		internal const string ChasmWarm = "_tw";
		internal const string ChasmDuct = "chasm_duct";
		internal const string ChasmInsulation = "chasm_insulation";
		internal const string ChasmInsulationPink = "chasm_insulation_pink";
		internal const string ShaftName = "PitShaft";
		private const float ShaftStretch = 3f;
		private const float HbBack = 3f;
		private const float HbFlankX = 4f;
		private const float HbFlankBackX = 3.2f;
		private const float HbBendX = 0.6f;
		private const float HbStairW = 2.3f;
		private const float HbBoxW = -6.4f;
		private const float HbBoxE = -2.5f;
		private const float HbBoxS = -2.8f;
		private const float HbBoxN = 4.8f;
		private const float HbCutZ = -0.4f;
		private const float HbCutX = -3.6f;
		private const float HbFrontEndZ = 0.2f;
		public const float HomeDoorChance = 0.45f;
		public const float HomeDoorW = 1.5f;
		public const float HomeDoorH = 3.2f;
		public static GameObject HomeDoorPrefab;
		public static GameObject HouseDoorPrefab;
		public static GameObject ClosetDoorPrefab;
		public const string InfillVisualName = "InfillVisual";
		public const string DoorInfoPrefix = "DoorInfo|";
		public const float WoodDoorChance = 0.16f;
		public const float WoodDoorW = 1.5f;
		public const float WoodDoorH = 3.3f;
		public const float OfficeDoorW = 1.7f;
		public const float OfficeDoorH = 3.3f;
		private const float OpenStairWidth = 3f;
		private const float OpenStairLanding = 4f;
		internal const string L0BalconyTag = "l0balcony";
		private const float LbTurnZ = -1.5f;
		private const float LbFlankBackX = 8f;
		private const float LbBoxW = -9f;
		private const float LbBoxE = -4.6f;
		private const float LbBoxS = -3.4f;
		private const float LbBoxN = 4.8f;
		private const float LbCutZ = -0.4f;
		private const float LbCutX = -6.2f;
		private const float LbStairW = 2.3f;
		private const float LbSwZ = -8.5f;
		private const float LbSwX = -5.5f;
		internal const float LbDoorS = -1f;
		internal const float LbDoorE = -7f;
		internal const float LbDoorW = -5.5f;
		internal const float LbDoorN = 1f;
		private const float L0ChamferChance = 0.5f;
		private const float L0PillarChance = 0.25f;
		private const float L0FinChance = 0.6f;
		internal static int L0Fins;
		public const string AngledRampTag = "angledramp";
		private const float RampCorridor = 2.4f;
		private const float RampTopLanding = 2.4f;
		private const float RampLowLanding = 3.2f;
		private const float RampDoorX = 2f;
		internal const string PartitionSpotName = "PartitionSpot";
		private const int PartitionSpots = 3;
		internal static int PartitionRooms;
		internal static int PartitionWalls;
		public const string PrSpiralTag = "prspiral";
		public const string PrFloodedTag = "prflooded";
		public const float PrSunk = 1f;
		private const float PrLedge = 4.6f;
		private const float PrSlab = 0.35f;
		private const float SpiralZ = 2.3f;
		private const float SpiralCore = 1f;
		private const float SpiralOuter = 3.1f;
		private const float SpiralHole = 3.7f;
		private const float SpiralTread = 0.3f;
		private const float SpiralStep = 22f;
		private const float FloodBalcony = 5.4f;
		private const float FloodSlab = 0.4f;
		private const float FloodStairW = 3.6f;
		private const float FloodTread = 0.36f;
		private const float RampSlope = 30f;
		public const float NarrowRampHalf = 1.2f;
		public const float DoorW = 3.4f;
		public const float DoorH = 3.6f;
		public const float StoreyHeight = 4.4f;
		public const float Inset = 0.1f;
		public const int FireExitPropId = 1231;
		public const float WorldScale = 1.35f;
		public const float MinInteriorDoorW = 2.4f;
		public const float MinInteriorDoorH = 3.3f;
		public const string BlockerPrefix = "Blocker_";
		public const string LightAnchorPrefix = "LightAnchor_";
		public const string RedAnchorTag = "Red";
		private const float RedTubeChance = 0.06f;
		public const string WarmAnchorTag = "Warm";
		private const float WarmTubeChance = 0.3f;
		public const string HumName = "Hum";
		public const string AmbientName = "Ambient";
		public const string MainEntranceName = "Slot_MainEntrance";
		public const string FireExitPrefix = "Slot_FireExit_";
		public const string VentPrefix = "Slot_Vent_";
		public const string SpawnerName = "Spawner";
		public static GameObject Root;
		public static DunGen.DoorwaySocket Socket;
		private static int roomLayer;

		/// <summary>
		/// Adds one or two diffusers only for the OFF, L0D and L0 biomes. Other biome ids get
		/// chance 0 and return before anything is built.
		/// </summary>
		private static void CeilingVents(TileBuildContext ctx, List<Vector2> fixtures) {
			BiomeDef biome = ctx.Biome; float tile = biome.CeilingTile;
			// Needs a ceiling-tile grid and a ceiling at least 3 high.
			if (tile <= 0f || ctx.H < 3f) return;
			float chance = biome.Id == "OFF" ? 0.45f
				: biome.Id == "L0D" ? 0.35f
				: biome.Id == "L0" ? 0.3f : 0f;
			if (chance <= 0f || !ctx.Chance(chance)) return;
			// A second diffuser is possible only when W*D is at least 150, for example 10 by 15,
			// and then only on a 40% roll.
			int count = ctx.Spec.W * ctx.Spec.D >= 150f && ctx.Chance(0.4f) ? 2 : 1;
			// Counts the whole tiles that fit between the centre and a 1.2 margin from each wall.
			// For HalfW 5 and tile 0.6 that is floor(3.8/0.6) = 6. Adding 0.5 before scaling puts
			// each diffuser at a tile centre, so index 2 gives x = 1.5 tiles = 0.9.
			int mx = Mathf.FloorToInt((ctx.HalfW - 1.2f)/tile);
			int mz = Mathf.FloorToInt((ctx.HalfD - 1.2f)/tile);
			if (mx < 1 || mz < 1) return;
			MeshBuilder mb = ctx.Mesh(biome.Id == "L0D" ? OldDiffuserKey : DiffuserKey);
			MeshBuilder dark = ctx.Mesh("feat_void");
			List<Vector2> placed = new List<Vector2>();
			// Stops after 24 attempts, so a room can end up with fewer diffusers than count.
			for (int a=0; placed.Count<count && a<24; a++) {
				float x = (ctx.RangeInt(-mx, mx)+0.5f)*tile, z = (ctx.RangeInt(-mz, mz)+0.5f)*tile;
				Vector2 p = new Vector2(x, z);
				// Rejects a cell if it lies within 1.5 tiles across x and 2.5 tiles along z of a
				// light fixture, within 3 units of a diffuser already placed, or where
				// PanelBlocked says so.
				if (fixtures.Exists(f => Mathf.Abs(f.x-x)<tile*1.5f && Mathf.Abs(f.y-z)<tile*2.5f) || placed.Exists(m => (m-p).magnitude<3f) || PanelBlocked(ctx, x, z)) continue;
				// The half-size is 0.02 short of half a tile, which leaves a small gap to the
				// grid.
				Diffuser(mb, dark, x, z, tile/2f - 0.02f, ctx.H);
				ctx.NoPanelZones.Add(OccupancyGrid.RectFromCenter(x, z, tile, tile));
				placed.Add(p);
			}
		}
		/// <summary>
		/// Draws a square diffuser of half-size a as nested square rings. Each ring steps inward
		/// and downward, and a dark backing shows through between them. Each loop pass moves 0.072
		/// inward and 0.014 down, so the centre plate ends with half-size a - 0.291 + 0.02. For a =
		/// 0.58 that is 0.309, at H - 0.064.
		/// </summary>
		private static void Diffuser(MeshBuilder metal, MeshBuilder dark, float x, float z, float a, float H) {
			// The dark backing is inset 0.05 and sits just below the ceiling, above every metal
			// band, so it is only visible through the ring gaps.
			dark.FlatRectUnit(x - a + 0.05f, z - a + 0.05f, x + a - 0.05f, z + a - 0.05f, H - 0.003f, false);
			Band(metal, x, z, a, H - 0.002f, a, H - 0.01f);
			Band(metal, x, z, a, H - 0.01f, a - 0.065f, H - 0.01f);
			float o = a - 0.075f; float y = H - 0.014f;
			for (int i=0; i<3; i++) {
				Band(metal, x, z, o, y, o - 0.05f, y - 0.022f);
				Band(metal, x, z, o - 0.05f, y - 0.022f, o - 0.05f, y - 0.028f);
				o -= 0.072f; y -= 0.014f;
			}
			metal.FlatRectUnit(x - o - 0.02f, z - o - 0.02f, x + o + 0.02f, z + o + 0.02f, y - 0.008f, false);
		}
		/// <summary>
		/// Builds a square ring with outer half-size o at height oy and inner half-size i at height
		/// iy, one quad per side. n is the side's outward axis and t runs along that side.
		/// </summary>
		private static void Band(MeshBuilder mb, float x, float z, float o, float oy, float i, float iy) {
			Vector3 c = new Vector3(x, 0f, z);
			foreach (var dir in new (Vector3 n, Vector3 t)[] { (Vector3.right, Vector3.forward), (Vector3.left, Vector3.back), (Vector3.forward, Vector3.left), (Vector3.back, Vector3.right) }) {
				Vector3 n = dir.n, t = dir.t;
				Vector3 p0 = c+n*o-t*o+Vector3.up*oy, p1 = c+n*o+t*o+Vector3.up*oy;
				Vector3 p2 = c+n*i+t*i+Vector3.up*iy, p3 = c+n*i-t*i+Vector3.up*iy;
				Vector3 nn = Vector3.Cross(p1-p0, p3-p0).normalized;
				// Flips the cross-product normal, whichever way the corner order produced it, so
				// it faces outward and down toward the viewer below.
				if (Vector3.Dot(nn, n+Vector3.down)<0f) nn = -nn;
				mb.Quad(p0, p1, p2, p3, nn, new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1));
			}
		}
		/// <summary>
		/// Only the exit-sign entry gets the true flag, the extra 0.35 value and a second colour.
		/// The other four entries share the same shorter form.
		/// </summary>
		internal static void RegisterFireExitMaterials() {
			MaterialLibrary.Register(FireDoorKey, null, 0.35f, 0.05f, false, new UnityEngine.Color(0.34f,0.37f,0.35f));
			MaterialLibrary.Register(HardwareKey, null, 0.55f, 0.3f, false, new UnityEngine.Color(0.58f,0.59f,0.60f));
			MaterialLibrary.Register(SignBodyKey, null, 0.45f, 0f, false, new UnityEngine.Color(0.86f,0.85f,0.80f));
			MaterialLibrary.Register(VisionGlassKey, null, 0.9f, 0.1f, false, new UnityEngine.Color(0.20f,0.24f,0.25f));
			MaterialLibrary.Register(ExitSignKey, null, 0.5f, 0f,
				true, new UnityEngine.Color(1f,0.12f,0.08f), 0.35f, new UnityEngine.Color(1f,0.1f,0.06f));
		}
		/// <summary>
		/// Builds the door in the slot's local space, with z as depth out of the wall. The
		/// dictionary m collects geometry per material key. At the end, each key becomes its own
		/// child named Mesh_ plus that key, with a MeshRenderer that gets no material here.
		/// </summary>
		private static void FireExitDoor(GameObject slot) {
			// The four letter columns sit 0.14 apart and are centred on 0, at -0.21, -0.07, 0.07
			// and 0.21.
			float LX(int i) { return -0.21f + i * 0.14f; }
			// sy is the sign's centre height. The sign face panel is centred at z 0.11 with depth
			// 0.02, so its front is at 0.12, and letters drawn at fz = 0.1225 stand 0.0025 in
			// front of it.
			float sy = 3.72f, fz = 0.1225f;
			var m = new Dictionary<string, MeshBuilder>();
			// Creates a builder for a key the first time it is asked for, so any key that is never
			// used produces no child object.
			MeshBuilder M(string key) { return m.TryGetValue(key, out var mb) ? mb : m[key] = new MeshBuilder(); }
			void Box(string key, Vector3 c, Vector3 s) { M(key).SolidBox(c, s, 0f, 1f, true, true); }
			void Poly(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3) {
				M(ExitSignKey).Quad(new Vector3(x0, sy+y0, fz), new Vector3(x1, sy+y1, fz), new Vector3(x2, sy+y2, fz), new Vector3(x3, sy+y3, fz), Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
			}
			// An axis-aligned letter stroke centred at (cx, cy), relative to the sign centre.
			void Bar(float cx, float cy, float rw, float rh) { Poly(cx-rw/2f, cy-rh/2f, cx-rw/2f, cy+rh/2f, cx+rw/2f, cy+rh/2f, cx+rw/2f, cy-rh/2f); }
			const string A="furn_metal", T=HardwareKey;
			float hx = -0.85f;
			// The frame is two 3.4 tall jambs at x = ±0.9 and a head. Thin stops sit just inside
			// it, and a threshold plate lies on the floor.
			Box(A, new Vector3(-0.9f, 1.7f, 0.035f), new Vector3(0.1f, 3.4f, 0.07f));
			Box(A, new Vector3(0.9f, 1.7f, 0.035f), new Vector3(0.1f, 3.4f, 0.07f));
			Box(A, new Vector3(0f, 3.35f, 0.035f), new Vector3(1.9f, 0.1f, 0.07f));
			Box(A, new Vector3(-0.838f, 1.65f, 0.012f), new Vector3(0.024f, 3.3f, 0.024f));
			Box(A, new Vector3(0.838f, 1.65f, 0.012f), new Vector3(0.024f, 3.3f, 0.024f));
			Box(A, new Vector3(0f, 3.288f, 0.012f), new Vector3(1.7f, 0.024f, 0.024f));
			Box(A, new Vector3(0f, 0.008f, 0.12f), new Vector3(1.8f, 0.016f, 0.24f));
			// The steel leaf and its kick plate.
			Box(FireDoorKey, new Vector3(0f, 1.65f, 0.025f), new Vector3(1.69f, 3.288f, 0.05f));
			Box(A, new Vector3(0f, 0.18f, 0.053f), new Vector3(1.58f, 0.3f, 0.006f));
			// Three hinges along the leaf edge at hx.
			foreach (float hy in new[]{0.35f, 1.65f, 2.95f})
				M(A).Tube(new Vector3(hx+0.01f, hy-0.09f, 0.06f), new Vector3(hx+0.01f, hy+0.09f, 0.06f), 0.016f, 8, true);
			// The wired vision glass.
			float vx0=-0.18f, vx1=0.18f, vy0=1.98f, vy1=2.64f;
			M(VisionGlassKey).Quad(new Vector3(vx0, vy0, 0.052f), new Vector3(vx0, vy1, 0.052f), new Vector3(vx1, vy1, 0.052f), new Vector3(vx1, vy0, 0.052f), Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
			// The wire grid uses the quarter points i/4 for i = 1 to 3, giving three vertical and
			// three horizontal wires.
			for (int i=1; i<4; i++) {
				float wx=Mathf.Lerp(vx0, vx1, i/4f), wy=Mathf.Lerp(vy0, vy1, i/4f);
				Box(A, new Vector3(wx, (vy0+vy1)/2f, 0.054f), new Vector3(0.004f, vy1-vy0, 0.002f));
				Box(A, new Vector3(0f, wy, 0.054f), new Vector3(vx1-vx0, 0.004f, 0.002f));
			}
			foreach (float fy in new[]{vy0, vy1}) Box(A, new Vector3(0f, fy, 0.058f), new Vector3(vx1-vx0+0.05f, 0.025f, 0.016f));
			foreach (float fx in new[]{vx0, vx1}) Box(A, new Vector3(fx, (vy0+vy1)/2f, 0.058f), new Vector3(0.025f, vy1-vy0, 0.016f));
			// The push bar and the closer.
			float bl=-0.71f, br=0.75f;
			// The push-bar end cases sit at bl and br with a bar tube between them. The closer
			// body and arm run along the top on the hinge side near hx.
			Box(T, new Vector3(bl+0.07f, 1.3f, 0.085f), new Vector3(0.14f, 0.18f, 0.07f));
			M(T).Tube(new Vector3(bl+0.07f, 1.21f, 0.12f), new Vector3(bl+0.07f, 1.39f, 0.12f), 0.035f, 16, true);
			Box(T, new Vector3(br-0.05f, 1.3f, 0.085f), new Vector3(0.1f, 0.15f, 0.07f));
			M(T).Tube(new Vector3(br-0.05f, 1.225f, 0.12f), new Vector3(br-0.05f, 1.375f, 0.12f), 0.035f, 16, true);
			M(T).Tube(new Vector3(bl+0.14f, 1.3f, 0.12f), new Vector3(br-0.1f, 1.3f, 0.12f), 0.03f, 16, true);
			M(T).Tube(new Vector3(hx+0.17f, 3.14f, 0.095f), new Vector3(hx+0.55f, 3.14f, 0.095f), 0.045f, 16, true);
			M(T).Tube(new Vector3(hx+0.45f, 3.17f, 0.13f), new Vector3(hx+0.75f, 3.22f, 0.13f), 0.014f, 10, true);
			M(T).Tube(new Vector3(hx+0.75f, 3.22f, 0.13f), new Vector3(hx+0.91f, 3.27f, 0.11f), 0.014f, 10, true);
			// A small plaque with a red stripe, placed between the push bar (1.3) and the glass
			// (from 1.98).
			Box("home_trim", new Vector3(0.1f, 1.85f, 0.053f), new Vector3(0.36f, 0.14f, 0.006f));
			Box("furn_cloth_red", new Vector3(0.1f, 1.85f, 0.0565f), new Vector3(0.3f, 0.025f, 0.001f));
			// The EXIT sign above the door.
			Box(SignBodyKey, new Vector3(0f, sy, 0.05f), new Vector3(0.72f, 0.28f, 0.1f));
			Box(SignBodyKey, new Vector3(0f, sy, 0.11f), new Vector3(0.69f, 0.25f, 0.02f));
			Box(SignBodyKey, new Vector3(0f, sy+0.17f, 0.03f), new Vector3(0.1f, 0.06f, 0.06f));
			// The E is an upright with three arms. The middle arm is offset 0.008 to the left.
			Bar(LX(0)-0.045f+0.011f, 0f, 0.022f, 0.14f);
			Bar(LX(0)+0.011f, 0.059f, 0.068f, 0.022f);
			Bar(LX(0)+0.011f-0.008f, 0f, 0.052f, 0.022f);
			Bar(LX(0)+0.011f, -0.059f, 0.068f, 0.022f);
			float xl=LX(1)-0.045f, xr=LX(1)+0.045f, xh=0.07f;
			// The X is two crossing strokes, each 0.022 wide, drawn as parallelograms.
			Poly(xr-0.022f, -xh, xl, xh, xl+0.022f, xh, xr, -xh);
			Poly(xl, -xh, xr-0.022f, xh, xr, xh, xl+0.022f, -xh);
			Bar(LX(2), 0f, 0.022f, 0.14f);
			Bar(LX(3), 0.059f, 0.09f, 0.022f);
			Bar(LX(3), -0.011f, 0.022f, 0.118f);
			GameObject go = new GameObject("FireExitDoor") { layer = slot.layer };
			// Passing false keeps the local coordinates, so the whole door is placed relative to
			// the slot.
			go.transform.SetParent(slot.transform, false);
			foreach (var kv in m) {
				GameObject part = new GameObject("Mesh_"+kv.Key) { layer = slot.layer };
				part.transform.SetParent(go.transform, false);
				var mf = part.AddComponent<MeshFilter>();
				mf.sharedMesh = Plugin.Keep(kv.Value.ToMesh("BR_FireExitDoor_"+kv.Key));
				part.AddComponent<MeshRenderer>();
			}
		}
		/// <summary>
		/// Skips tiles with any of the listed tags. Rooms of at least 80 area may get one or two
		/// corner chamfers, and rooms of at least 100 may get one or two stray pillars.
		/// </summary>
		private static void OfficeShape(TileBuildContext ctx) {
			TileSpec spec = ctx.Spec;
			if (new[] { "hall", "authored", "stairs", "ramp", "speakerroom", "async", "checkin" }.Any(t => spec.Tags.Contains(t))) return;
			float area = spec.W*spec.D;
			if (area >= 80f && ctx.Chance(ChamferChance)) {
				var cs = new List<Vector2>{ new Vector2(1,1), new Vector2(-1,1), new Vector2(1,-1), new Vector2(-1,-1) };
				// A Fisher-Yates shuffle, so the corner that gets chamfered varies. A corner that
				// fails is skipped and the next one is tried.
				for (int i=cs.Count-1;i>0;i--){int j=ctx.RangeInt(0,i+1);var t=cs[i];cs[i]=cs[j];cs[j]=t;}
				int want = ctx.Chance(0.3f)?2:1, did=0;
				foreach (var c in cs) { if (did>=want) break; if (AddChamfer(ctx, c.x, c.y)) did++; }
			}
			// Freestanding pillars off the walkways.
			if (area >= 100f && ctx.Chance(StrayPillarChance)) {
				int want = ctx.Chance(StrayPillarChance) ? 2 : 1;
				for (int a=0, done=0; done<want && a<30; a++) {
					float margin = 2.5f;
					// The 2.5 margin needs half-extents of at least 3.5. Smaller rooms give up on
					// pillars entirely.
					if (ctx.HalfW-margin<1f || ctx.HalfD-margin<1f) break;
					float cx = ctx.Range(-ctx.HalfW+margin, ctx.HalfW-margin), cz = ctx.Range(-ctx.HalfD+margin, ctx.HalfD-margin);
					var p = new Vector2(cx, cz);
					// Keeps pillars at least 2.2 from the centre and off every door-to-centre
					// path.
					if (p.magnitude < 2.2f || !OffWalkways(spec, p, 1.8f)) continue;
					float s = StrayPillarSize;
					// The footprint grown by 1.4 must not meet any partition.
					if (!PartitionClear(ctx, Grow(OccupancyGrid.RectFromCenter(cx, cz, s, s), 1.4f))) continue;
					// Blocks hold centre x, centre z, width and depth.
					spec.Blocks.Add(new Vector4(cx, cz, s, s)); done++;
				}
			}
		}
		/// <summary>
		/// Makes up to 6 tries at a corner rectangle with random legs cw and ch. Each leg is at
		/// most 0.4 of the room size and at most 7.5. The rectangle, grown by margins, must keep
		/// clear of slot points, doorway zones and partitions.
		/// </summary>
		private static bool AddChamfer(TileBuildContext ctx, float sx, float sz) {
			TileSpec spec = ctx.Spec;
			float vw = spec.W, vh = spec.D;
			for (int attempt=0; attempt<6; attempt++) {
				float cw = ctx.Range(2.4f, Mathf.Min(0.4f*vw, 7.5f));
				float ch = ctx.Range(2.4f, Mathf.Min(0.4f*vh, 7.5f));
				// Catches rooms where a leg cannot reach 2.4, for example W = 5, which caps cw at
				// 2.0.
				if (cw < 2.4f || ch < 2.4f) return false;
				float hw=ctx.HalfW, hh=ctx.HalfD;
				Rect corner = Rect.MinMaxRect(sx>0?hw-cw:-hw, sz>0?hh-ch:-hh, sx>0?hw:-hw+cw, sz>0?hh:-hh+ch);
				if (!SlotsClear(spec, Grow(corner, 2.3f))
					|| !DoorwaysClear(spec, Grow(corner, 0.3f))
					|| !PartitionClear(ctx, Grow(corner, 0.6f))) continue;
				// The diagonal wall runs from a point on the north or south wall, cw in from the
				// side wall, to a point on the east or west wall, ch in from that end. Both points
				// are inset 0.05. For sx = sz = 1, hw = 6, hh = 5, cw = 3, ch = 2.5, this gives B
				// = (3, 4.95) and C = (5.95, 2.5).
				var jointB = new Vector2(sx*(hw-cw), sz*(hh-0.05f));
				var jointC = new Vector2(sx*(hw-0.05f), sz*(hh-ch));
				var miA = new Vector3(jointC.x-jointB.x, 0f, jointC.y-jointB.y);
				Vector3 mn = Vector3.Cross(Vector3.up, miA);
				var mc = (jointB+jointC)/2f;
				// Orders the endpoints so that Cross(up, B→C) points toward the room centre. In
				// the example mn = (-2.45, 0, -2.95) and the dot product is about 21.95, which is
				// positive, so there is no swap.
				if (mn.x*-mc.x + mn.z*-mc.y < 0f) { var sw=jointC; jointC=jointB; jointB=sw; }
				spec.InteriorWalls.Add(new InteriorWall(jointB.x, jointB.y, jointC.x, jointC.y){ Thickness = 0.15f, Chamfer = true });
				return true;
			}
			return false;
		}
		/// <summary>
		/// Places sprinklers on every fourth ceiling cell in each direction. Larger rooms also get
		/// one to three dark return grilles.
		/// </summary>
		private static void OfficeCeiling(TileBuildContext ctx, List<Vector2> fixtures)
		{
			float tile = ctx.Biome.CeilingTile > 0f ? ctx.Biome.CeilingTile : 0.6f;
			// The fixture test box is m across x and m + tile along z.
			bool NearFixture(float x, float z, float m) { foreach (var f in fixtures) if (Mathf.Abs(f.x-x)<m && Mathf.Abs(f.y-z)<m+tile) return true; return false; }
			float H = ctx.H;
			int mx = Mathf.FloorToInt(ctx.HalfW/tile), mz = Mathf.FloorToInt(ctx.HalfD/tile);
			var mr = ctx.Mesh("off_sprinkler");
			int sox = ctx.RangeInt(0,4), soz = ctx.RangeInt(0,4);
			for (int ix=-mx; ix<mx; ix++) for (int iz=-mz; iz<mz; iz++) {
				// The random phases shift the lattice. With sox = 1, the columns used are ix = -1,
				// 3, -5 and so on.
				if (((ix+64+sox)&3)!=0 || ((iz+64+soz)&3)!=0) continue;
				float x=(ix+.5f)*tile, z=(iz+.5f)*tile;
				// Heads stay at least 0.6 from the walls.
				if (Mathf.Abs(x)>ctx.HalfW-0.6f || Mathf.Abs(z)>ctx.HalfD-0.6f || NearFixture(x,z,tile) || PanelBlocked(ctx,x,z)) continue;
				// Each head is an escutcheon disc, a short drop pipe and a head disc.
				mr.Disc(x, z, H-0.004f, 0.06f, 12, true);
				mr.Cylinder(new Vector3(x, H-0.13f, z), 0.014f, 0.126f, 8, false, false, 1f);
				mr.Cylinder(new Vector3(x, H-0.145f, z), 0.042f, 0.015f, 12, true, true, 1f);
			}
			// The return-air grilles.
			if (ctx.Spec.W*ctx.Spec.D < 50f) return;
			var dark = ctx.Mesh("off_return");
			int k = ctx.RangeInt(1,4);
			for (int a=0, done=0; done<k && a<20; a++) {
				int ix = ctx.RangeInt(-mx+1, mx-1), iz = ctx.RangeInt(-mz+1, mz-1);
				bool longi = ctx.Chance(0.4f);
				// A lengthwise grille spans two cells along z, so it is centred on a cell boundary
				// and has half-depth tile - 0.02.
				float cx = (ix+0.5f)*tile, cz = (longi ? iz+1f : iz+0.5f)*tile;
				float sx = tile/2f-0.02f, sz = (longi ? tile : tile/2f)-0.02f;
				if (NearFixture(cx, cz, tile*1.5f) || PanelBlocked(ctx, cx, cz)) continue;
				dark.FlatRectUnit(cx-sx, cz-sz, cx+sx, cz+sz, H-0.008f, false);
				done++;
			}
		}
		/// <summary>
		/// Fails if any door, fire-exit, vent or lower-door slot point falls inside r.
		/// </summary>
		internal static bool SlotsClear(TileSpec t, Rect r) { foreach (var list in new[]{t.Doors,t.FireExits,t.Vents,t.LowerDoors}) foreach (var s in list) { var p=SlotPoint(t,s); if (r.Contains(new Vector2(p.x,p.z))) return false; } return true; }
		/// <summary>
		/// Doors, lower doors and fire exits reserve 4.6 along the wall and 3.2 inward. Vents
		/// reserve 2 by 1.5.
		/// </summary>
		internal static bool DoorwaysClear(TileSpec t, Rect r) {
			foreach (var list in new[] { t.Doors, t.LowerDoors, t.FireExits }) foreach (var s in list)
				if (SlotZone(t, s, 4.6f, 3.2f).Overlaps(r)) return false;
			foreach (var s in t.Vents) if (SlotZone(t, s, 2f, 1.5f).Overlaps(r)) return false;
			return true;
		}
		// A doorway slot's space: `width` along the wall, `depth` normal to it,
		// centred on the slot.
		private static Rect SlotZone(TileSpec t, Slot s, float width, float depth) {
			float hw = t.W/2f, hh = t.D/2f, o = s.Offset;
			// Offset is measured along x on the north and south walls and along z on the east and
			// west walls. Any side not named here takes the west branch.
			switch (s.Side) {
				case Side.North: return Rect.MinMaxRect(o - width/2, hh - depth, o + width/2, hh);
				case Side.South: return Rect.MinMaxRect(o - width/2, -hh, o + width/2, -hh + depth);
				case Side.East:  return Rect.MinMaxRect(hw - depth, o - width/2, hw, o + width/2);
				default:         return Rect.MinMaxRect(-hw, o - width/2, -hw + depth, o + width/2);
			}
		}
		/// <summary>
		/// Rejects p if it lies within clear + 1.5 of a slot point, or within clear of the segment
		/// from that slot to the centre. With a slot at (0, 5), p = (1.5, 1) and clear 1.8, tt =
		/// 20/25 = 0.8, so the nearest point is (0, 1). That is 1.5 away, which is less than 1.8,
		/// so p is rejected.
		/// </summary>
		private static bool OffWalkways(TileSpec t, Vector2 p, float clear) {
			foreach (var list in new[] { t.Doors, t.FireExits, t.Vents }) foreach (var s in list) {
				var dp = SlotPoint(t, s); var dp2=new Vector2(dp.x,dp.z);
				if (Vector2.Distance(p, dp2) < clear+1.5f) return false;
				// Distance to the whole inward segment from the slot to the room centre.
				var d=-dp2; float tt=Mathf.Clamp01(Vector2.Dot(p-dp2,d)/Mathf.Max(0.0001f,d.sqrMagnitude));
				if (Vector2.Distance(p, dp2+d*tt) < clear) return false;
			}
			return true;
		}
	}
}
