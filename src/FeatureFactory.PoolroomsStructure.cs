/*
 * Builds the geometry for pool-themed tiles. PlatformRoom builds a raised platform room: railings,
 * posts, a dropped ceiling strip with stairs, and a windowed front wall. PoolEntrance dresses the
 * back wall and claims the south-facing walls. PoolroomsStructure runs the structure passes, then
 * visits each floor hole in turn to add its pool edge, steps, water, sign, ladder, spout and
 * palms. Each helper emits meshes, colliders and blocked grid cells through the TileBuildContext.
 * The PoolTiled flag is set for each hole and read by PillarSkirts, then cleared after the loop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
	internal static partial class FeatureFactory
	{
		// The locals of PlatformRoom that its local functions Box, Seg and WaterRise read.
		private struct PlatformScope
		{
			/// <summary>
			/// Build context through which the helpers get meshes and colliders.
			/// </summary>
			public TileBuildContext ctx;

			public MeshBuilder floor;

			public MeshBuilder wall;

			/// <summary>
			/// Set to the wood mesh by PlatformRoom.
			/// </summary>
			public MeshBuilder cap;

			/// <summary>
			/// Ceiling height, copied from ctx.H.
			/// </summary>
			public float H;

			/// <summary>
			/// Front-wall z span. It stays zero until PlatformRoom assigns it, which happens before
			/// the first WaterRise call.
			/// </summary>
			public float fz0;

			public float fz1;
		}

		/// <summary>
		/// Lays out a fixed room plan in tile coordinates. It builds three raised floor boxes, a
		/// half-wall railing at z 1.4, and two posts. It adds a dropped ceiling strip on the -x
		/// side with three stair fixtures, then a front wall from x 2.2 to 8.6 with three window
		/// openings, and finally claims the matching perimeter wall.
		/// </summary>
		private static void PlatformRoom(TileBuildContext ctx, WallPlan plan)
		{
			float halfW = ctx.HalfW;
			float halfD = ctx.HalfD;
			float h = ctx.H;
			// The back edge sits 0.1 in from the tile's far side.
			float backZ = halfD - 0.1f;
			// Top height passed to Seg for the full-height railing runs.
			float curbTop = 1.39f;
			MeshBuilder floor = ctx.Mesh(ctx.FloorKey);
			MeshBuilder wall = ctx.Mesh(ctx.WallKey);
			MeshBuilder wood = ctx.Mesh(WoodKey);
			MeshBuilder trim = ctx.Mesh(ctx.Biome.TrimKey);
			// Box, Seg and WaterRise are this method's local functions. Their bodies are
			// RaisedFloor, HalfWall and FrontWallBox, which read the captured locals through
			// PlatformScope.
			PlatformScope scope = new PlatformScope { ctx = ctx, floor = floor, wall = wall, cap = wood, H = h };
			// scope is captured and passed by ref, so the fz0 and fz1 assigned further down are
			// visible to the later WaterRise calls. Any WaterRise call placed before those
			// assignments would see zero.
			void Box(float x0, float z0, float x1, float z1, float top) => RaisedFloor(x0, z0, x1, z1, top, ref scope);
			void Seg(Vector3 a, Vector3 b, float t0, float t1, bool hole, float capA = 0f, float capB = 0f) => HalfWall(a, b, t0, t1, hole, capA, capB, ref scope);
			void WaterRise(float x0, float x1, float y0, float y1) => FrontWallBox(x0, x1, y0, y1, ref scope);
			// Main platform, 0.44 high, from z 1.5 to the back edge. A 0.22 step sits in front of
			// it for |x| ≤ 1.6. A small 0.22 ledge sits at x 4.5–4.95.
			Box(-4.5f, 1.5f, 4.5f, backZ, 0.44f);
			Box(-1.6f, 1.05f, 1.6f, 1.5f, 0.22f);
			Box(4.5f, 3.9f, 4.95f, 6.1f, 0.22f);
			float railZ = 1.4f;
			float railLeft = -4.6f;
			float railRight = 4.6f;
			// The rail at z 1.4 is split into two runs. The gap between x -1.7 and 1.7 lines up
			// with the 0.22 step box.
			Seg(new Vector3(railLeft, 0f, railZ), new Vector3(-1.7f, 0f, railZ), curbTop, curbTop, hole: false, 0.15f, 0.15f);
			Seg(new Vector3(1.7f, 0f, railZ), new Vector3(railRight, 0f, railZ), curbTop, curbTop, hole: false, 0.15f, 0.15f);
			// Short returns run from the rail forward to z 0.25. Their top slopes from curbTop
			// down to 0.95.
			Seg(new Vector3(-1.7f, 0f, railZ), new Vector3(-1.7f, 0f, 0.25f), curbTop, 0.95f, hole: false, -0.15f);
			Seg(new Vector3(1.7f, 0f, railZ), new Vector3(1.7f, 0f, 0.25f), curbTop, 0.95f, hole: false, -0.15f);
			Seg(new Vector3(railLeft, 0f, railZ), new Vector3(railLeft, 0f, 5.5f), curbTop, curbTop, hole: false, -0.15f);
			// The left side past z 5.5 is a segment with hole set and zero tops.
			Seg(new Vector3(railLeft, 0f, 5.5f), new Vector3(railLeft, 0f, backZ), 0f, 0f, hole: true);
			// The right rail breaks between z 3.8 and 6.2, and stubs run out to x 5.75 at both
			// ends. This frames the opening at the ledge box spanning z 3.9–6.1.
			Seg(new Vector3(railRight, 0f, railZ), new Vector3(railRight, 0f, 3.8f), curbTop, curbTop, hole: false, -0.15f, 0.15f);
			Seg(new Vector3(railRight, 0f, 6.2f), new Vector3(railRight, 0f, backZ), curbTop, curbTop, hole: false, 0.15f);
			Seg(new Vector3(railRight, 0f, 3.8f), new Vector3(5.75f, 0f, 3.8f), curbTop, 0.95f, hole: false, -0.15f);
			Seg(new Vector3(railRight, 0f, 6.2f), new Vector3(5.75f, 0f, 6.2f), curbTop, 0.95f, hole: false, -0.15f);
			// Blocks the grid over the platform area, from x -4.9 to 6 and z 0 to the back edge.
			ctx.Grid.Mark(Rect.MinMaxRect(-4.9f, 0f, 6f, halfD), Cell.Blocked);
			float dropY;
			float fz0;
			foreach (float postX in new float[2] { -2.2f, 2.2f })
			{
				// Each post stands on the platform top (0.44) and reaches the ceiling. For h = 3
				// it is 2.56 tall, centred at y 1.72.
				Vector3 postCenter = new Vector3(postX, (0.44f + h) / 2f, 4.6f);
				Vector3 postSize = new Vector3(0.18f, h - 0.44f, 0.18f);
				trim.SolidBox(postCenter, postSize, 0f, 1f, false, false);
				// SoundClear is on only while the post colliders are created.
				ctx.SoundClear = true;
				ctx.Collider(postCenter, postSize, 0f);
				ctx.SoundClear = false;
			}
			Geo.HomeFan(ctx, 0f, 5.4f, h, ctx.RangeInt(0, 3), FanRod(ctx, 0f));
			float dropX = -5.6f;
			// The dropped ceiling sits 0.7 below h over x from -halfW to -5.6.
			dropY = h - 0.7f;
			ctx.Mesh(ctx.CeilingKey).FlatRect(-halfW, -halfD, dropX, halfD, dropY, false, BrickUv);
			Geo.Panel(wall, new Vector3(dropX, 0f, -halfD), new Vector3(dropX, 0f, halfD), dropY, h, dropY, h, Vector3.right, ctx.WallV);
			// Spans -halfW to dropX. With halfW 9 it is 3.4 wide, centred at x -7.3.
			ctx.Collider(new Vector3((dropX - halfW) / 2f, (dropY + h) / 2f, 0f), new Vector3(halfW + dropX, h - dropY, 2f * halfD));
			// Extends 0.4 past the drop edge.
			ctx.NoPanelZones.Add(Rect.MinMaxRect(-halfW, -halfD, dropX + 0.4f, halfD));
			foreach (float stairZ in new float[3] { -5.5f, 0f, 5.5f })
			{
				// Stairs are centred in the strip under the dropped ceiling, at z -5.5, 0 and 5.5.
				TileFactory.StairFixture(ctx, (dropX - halfW) / 2f, stairZ, dropY);
			}
			// The front wall is 0.15 thick, starting 0.1 in from the front edge.
			fz0 = -halfD + 0.1f;
			float fz1 = fz0 + 0.15f;
			scope.fz0 = fz0;
			scope.fz1 = fz1;
			float runMin = 2.2f;
			float runMax = 8.6f;
			float sillY = 0.9f;
			float headY = 2.7f;
			float[] mullions = new float[3] { 3.5f, 5.4f, 7.3f };
			// The sill band runs below 0.9 and the head band from 2.7 up to h. The loop fills the
			// piers between 0.9-wide openings centred on the mullions. Traced: 2.2–3.05,
			// 3.95–4.95, 5.85–6.85, and then 7.75–8.6 after the loop.
			WaterRise(runMin, runMax, 0f, sillY);
			WaterRise(runMin, runMax, headY, h);
			float cursor = runMin;
			foreach (float mullion in mullions)
			{
				WaterRise(cursor, mullion - 0.45f, sillY, headY);
				cursor = mullion + 0.45f;
			}
			WaterRise(cursor, runMax, sillY, headY);
			// A thin 0.135-high strip is laid along the front of the wall.
			trim.SolidBox(new Vector3((runMin + runMax) / 2f, 0.0675f, fz1 + 0.01f), new Vector3(runMax - runMin, 0.135f, 0.02f), 0f, 1f, true, false);
			ctx.Grid.Mark(Rect.MinMaxRect(runMin - 0.1f, -halfD, runMax + 0.1f, fz1 + 0.15f), Cell.Blocked);
			// Takes the first perimeter face whose normal points in +z. If there is none, no wall
			// is claimed.
			WallFace wallFace = plan.Faces.Find((WallFace f) => f.Perimeter && f.N.z > 0.9f);
			if (wallFace != null)
			{
				float latA = wallFace.Lateral(new Vector3(runMin, 0f, fz0));
				float latB = wallFace.Lateral(new Vector3(runMax, 0f, fz0));
				// Claims the window run's lateral span with 0.2 of margin each side, over the full
				// height.
				plan.ClaimWall(wallFace, Mathf.Min(latA, latB) - 0.2f, Mathf.Max(latA, latB) + 0.2f, 0f, h);
			}
		}

		/// <summary>
		/// Decorates the back wall. It adds a trim bar with brackets, a green lens tube and light
		/// anchors, plus plants and vines in the corners and a small black plate. It then claims
		/// every wall facing -z and finishes with Lifebuoy.
		/// </summary>
		private static void PoolEntrance(TileBuildContext ctx, WallPlan plan)
		{
			float halfW = ctx.HalfW;
			float halfD = ctx.HalfD;
			float h = ctx.H;
			float backZ = halfD - 0.1f;
			// The bar sits 0.28 below the ceiling, capped at 3.72. For example, h 3.5 gives 3.22
			// and h 5 gives 3.72.
			float barY = Mathf.Min(h - 0.28f, 3.7199998f);
			MeshBuilder trimMesh = ctx.Mesh("home_trim");
			MeshBuilder lens = ctx.Mesh("pr_lens_green");
			MeshBuilder metal = ctx.Mesh("furn_metal");
			trimMesh.SolidBox(new Vector3(0f, barY, backZ - 0.05f), new Vector3(1.7f, 0.13f, 0.1f), 0f, 1f, true, true);
			foreach (float side in new float[2] { -1f, 1f })
			{
				// Brackets sit at x ±0.83, just inside the 1.7-wide bar.
				metal.SolidBox(new Vector3(side * 0.83f, barY - 0.02f, backZ - 0.11f), new Vector3(0.05f, 0.12f, 0.12f), 0f, 1f, true, true);
			}
			lens.Tube(new Vector3(-0.8f, barY - 0.03f, backZ - 0.13f), new Vector3(0.8f, barY - 0.03f, backZ - 0.13f), 0.035f, 12, true);
			ctx.Child("LightAnchor_S_bar_lamp", new Vector3(0f, barY - 0.25f, backZ - 0.45f));
			ctx.Child("LightAnchor_S_box_fill", new Vector3(0f, h - 0.3f, (0f - halfD) * 0.3f));
			// Two plants always go in the back corners. A third is added 60% of the time, on a
			// random side 2.2 in from the front.
			FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2((0f - halfW) + 0.55f, halfD - 0.7f), ctx.Range(0f, 360f), 0f);
			FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(halfW - 0.55f, halfD - 0.75f), ctx.Range(0f, 360f), 0f);
			if (ctx.Chance(0.6f))
			{
				FurnitureFactory.PlaceFixed(ctx, PoolroomsPieces.Plant(ctx), new Vector2(ctx.Chance(0.5f) ? ((0f - halfW) + 0.55f) : (halfW - 0.55f), (0f - halfD) + 2.2f), ctx.Range(0f, 360f), 0f);
			}
			foreach (float vineSide in new float[2] { -1f, 1f })
			{
				Vines(ctx, new Vector3(vineSide * (halfW - 0.6f), 0f, backZ), Vector3.right, Vector3.back, 0.9f, h - 0.02f, ctx.Range(1.2f, 2f));
			}
			ctx.Mesh("furn_metal_black").SolidBox(new Vector3(1.3f, 1.75f, backZ - 0.01f), new Vector3(0.15f, 0.15f, 0.02f), 0f, 1f, true, true);
			foreach (WallFace face in plan.Faces)
			{
				// A face counts when its normal z is below -0.5. It is claimed along its whole
				// length and height.
				if (face.N.z < -0.5f)
				{
					plan.ClaimWall(face, 0f, face.Len, 0f, h);
				}
			}
			Lifebuoy(ctx, plan);
		}

		/// <summary>
		/// Runs the shared structure passes first, then the tag-driven extras and lighting. After
		/// that it handles each non-gutter hole. Diving and basin holes get their own builders.
		/// Other holes get a shaped pool with coping, steps, water, sign, ladder, at most one spout
		/// and palms.
		/// </summary>
		private static void PoolroomsStructure(TileBuildContext ctx, WallPlan plan)
		{
			RoundedRoom(ctx, plan);
			PoolroomsNewStructure(ctx, plan);
			PolishStructure(ctx, plan);
			if (ctx.Spec.Tags.Contains("alcove"))
			{
				AlcoveShelf(ctx, plan);
			}
			if (ctx.Spec.Tags.Contains("soffit"))
			{
				Soffit(ctx);
			}
			if (ctx.Spec.Tags.Contains("diving"))
			{
				DivingStructure(ctx, plan);
			}
			// A skylight counts only when the drypool tag is absent. Either a skylight or the
			// sunroom tag suppresses WallLights.
			bool skylight = ctx.Spec.Tags.Contains("skylight") && !ctx.Spec.Tags.Contains("drypool");
			bool skylit = ctx.Spec.Tags.Contains("sunroom");
			if (ctx.Biome.NoCeilingLights && !skylight && !skylit)
			{
				WallLights(ctx, plan);
			}
			AmbientFill(ctx, skylight);
			// Chance is only drawn when the pool tag is present. The spout flag is cleared after
			// the first spout, so a tile gets at most one.
			bool spout = ctx.Spec.Tags.Contains("pool") && ctx.Chance(0.4f);
			// edge is true only for the first hole that reaches PoolShape. Holes handled as diving
			// or basin leave it unchanged, so the L and round shape choices apply to that first
			// pool alone.
			bool edge = true;
			bool signPlaced = false;
			bool palms = false;
			foreach (FloorHole hole in ctx.Spec.Holes)
			{
				if (IsGutter(hole))
				{
					continue;
				}
				Rect holeRect = HoleRectOf(ctx, hole);
				// Must be set before PillarSkirts, which picks its UVs from it. It is reset after
				// the loop.
				PoolTiled = TileFactory.VanillaPools.Contains(hole);
				PillarSkirts(ctx, holeRect, hole.Depth);
				if (ctx.Spec.Tags.Contains("diving"))
				{
					DivingPool(ctx, holeRect, hole.Depth);
					continue;
				}
				if (ctx.Spec.Tags.Contains("basin"))
				{
					Basin(ctx, holeRect, hole.Depth);
					continue;
				}
				List<Vector3> ring = PoolShape(ctx, holeRect, hole.Depth, edge);
				bool lShape = edge && ctx.Spec.Tags.Contains("poolL");
				bool round = edge && (ctx.Spec.Tags.Contains("poolRound") || ctx.Spec.Tags.Contains("poolRounded"));
				edge = false;
				bool moat = ctx.Spec.Tags.Contains("moat");
				if (!moat)
				{
					CopingAlong(ctx, ring);
				}
				// Steps are added to dry holes and to any hole deeper than 1.2, including moats.
				if (hole.Dry || hole.Depth > 1.2f)
				{
					PoolSteps(ctx, holeRect, hole.Depth);
				}
				if (hole.Dry)
				{
					continue;
				}
				if (!moat)
				{
					PoolWater(ctx, holeRect, hole.Depth);
				}
				// Moat holes get no coping or water, only the sign and the spout.
				if (moat)
				{
					if (!signPlaced)
					{
						signPlaced = NoDivingSign(ctx, holeRect);
					}
					if (spout)
					{
						Spout(ctx, holeRect);
						spout = false;
					}
					continue;
				}
				// The last argument is true only when the tile has none of the poolL, poolRound or
				// poolRounded tags.
				PolishPool(ctx, holeRect, hole.Depth, !lShape && !round && !ctx.Spec.Tags.Contains("poolL") && !ctx.Spec.Tags.Contains("poolRound") && !ctx.Spec.Tags.Contains("poolRounded"));
				if (!signPlaced)
				{
					signPlaced = NoDivingSign(ctx, holeRect);
				}
				// The ladder goes 27% along an L pool, at the centre of a round one, and otherwise
				// at NaN, which PoolLadder turns into a random z.
				PoolLadder(ctx, holeRect, hole.Depth, lShape ? (holeRect.yMin + holeRect.height * 0.27f) : (round ? holeRect.center.y : float.NaN));
				if (spout)
				{
					Spout(ctx, holeRect);
					spout = false;
				}
				if (!palms)
				{
					Rect pool = holeRect;
					ctx.OwnStream(631205, delegate
					{
						// Once PoolPalms returns true, later holes skip palms.
						palms = PoolPalms(ctx, pool);
					});
				}
			}
			PoolTiled = false;
		}

		/// <summary>
		/// Tries to paint a no-diving decal on the deck beside one side of the rect. It returns
		/// true on the first side that passes the checks, or false if none does.
		/// </summary>
		private static bool NoDivingSign(TileBuildContext ctx, Rect r)
		{
			List<(Vector2, Vector2, float)> sides = new List<(Vector2, Vector2, float)>
			{
				(new Vector2(r.center.x, r.yMax), Vector2.up, r.width),
				(new Vector2(r.center.x, r.yMin), Vector2.down, r.width),
				(new Vector2(r.xMax, r.center.y), Vector2.right, r.height),
				(new Vector2(r.xMin, r.center.y), Vector2.left, r.height)
			};
			// Shuffles the four sides so the first one tried is random.
			for (int i = sides.Count - 1; i > 0; i--)
			{
				int j = ctx.RangeInt(0, i + 1);
				(sides[i], sides[j]) = (sides[j], sides[i]);
			}
			foreach (var side in sides)
			{
				Vector2 mid = side.Item1;
				Vector2 outward = side.Item2;
				float span = side.Item3;
				// Sides shorter than 1.5 are skipped.
				if (span < 1.5f)
				{
					continue;
				}
				Vector2 along = new Vector2(outward.y, 0f - outward.x);
				// Slides along the side by up to ±30% of (span - 0.9), then 0.525 outward. A side
				// 4 long moves at most ±0.93.
				Vector2 spot = mid + along * ctx.Range(-0.3f, 0.3f) * (span - 0.9f) + outward * 0.525f;
				// The spot must stay more than 1 inside the tile edges.
				if (!(Mathf.Abs(spot.x) > ctx.HalfW - 1f) && !(Mathf.Abs(spot.y) > ctx.HalfD - 1f))
				{
					Vector2 probe = spot + outward * 0.25f;
					// Probes 0.25 further out. It checks an area 0.95 along the side by 0.35
					// across, which must be walkable.
					Rect clearance = OccupancyGrid.RectFromCenter(probe.x, probe.y, Mathf.Abs(along.x) * 0.9f + Mathf.Abs(outward.x) * 0.3f + 0.05f, Mathf.Abs(along.y) * 0.9f + Mathf.Abs(outward.y) * 0.3f + 0.05f);
					if (!ctx.Grid.IsWalkable(clearance))
					{
						continue;
					}
					Vector3 center = new Vector3(spot.x, 0.004f, spot.y);
					Vector3 facing = new Vector3(0f - outward.x, 0f, 0f - outward.y);
					// The quad is 0.9 along the side and 0.45 deep, laid 0.004 above the floor and
					// oriented toward the pool.
					Vector3 across = Vector3.Cross(Vector3.up, facing) * 0.45f;
					Vector3 offset = facing * 0.225f;
					ctx.Mesh("pr_nodiving").Quad(center - across - offset, center - across + offset, center + across + offset, center + across - offset, Vector3.up, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
					return true;
				}
			}
			return false;
		}

		private static void PoolWater(TileBuildContext ctx, Rect r, float depth)
		{
			// Water is placed at zero offset.
			PoolWaterAt(ctx, r, 0f, depth);
		}

		private static void AmbientFill(TileBuildContext ctx, bool skylit = false)
		{
			// Uses one or two anchor columns and rows. W 12 gives ceil(1.33) = 2 columns, at
			// -halfW + 3 and -halfW + 9.
			int cols = Mathf.Clamp(Mathf.CeilToInt(ctx.Spec.W / 9f), 1, 2);
			int rows = Mathf.Clamp(Mathf.CeilToInt(ctx.Spec.D / 9f), 1, 2);
			for (int i = 0; i < cols; i++)
			{
				for (int j = 0; j < rows; j++)
				{
					// Names are numbered i*rows+j with a _fill or _sky_fill suffix. Each anchor
					// sits 0.25 below the ceiling, centred in its cell.
					ctx.Child("LightAnchor_S_amb" + (i * rows + j) + ((!skylit) ? "_fill" : "_sky_fill"), new Vector3((0f - ctx.HalfW) + (i + 0.5f) * ctx.Spec.W / cols, ctx.H - 0.25f, (0f - ctx.HalfD) + (j + 0.5f) * ctx.Spec.D / rows));
				}
			}
		}

		private static Rect HoleRectOf(TileBuildContext ctx, FloorHole h)
		{
			// Keeps the hole 0.6 inside the tile. Hole X 8, SX 4 with halfW 9 gives minX 6 and
			// maxX 8.4.
			float minX = Mathf.Max(h.X - h.SX / 2f, 0f - ctx.HalfW + 0.6f);
			float maxX = Mathf.Min(h.X + h.SX / 2f, ctx.HalfW - 0.6f);
			float minZ = Mathf.Max(h.Z - h.SZ / 2f, 0f - ctx.HalfD + 0.6f);
			float maxZ = Mathf.Min(h.Z + h.SZ / 2f, ctx.HalfD - 0.6f);
			// Guarantees at least 0.2 width and depth, even when clamping inverts the bounds.
			return Rect.MinMaxRect(minX, minZ, Mathf.Max(minX + 0.2f, maxX), Mathf.Max(minZ + 0.2f, maxZ));
		}

		private static void PillarSkirts(TileBuildContext ctx, Rect hole, float depth)
		{
			// Blocks are read as (x, z, size x, size z). Only blocks whose centre lies in the hole
			// get a skirt, from the floor down to -depth.
			foreach (Vector4 block in ctx.Spec.Blocks)
			{
				if (hole.Contains(new Vector2(block.x, block.y)))
				{
					ctx.Mesh(PoolWallKey(ctx)).BoxSides(new Vector3(block.x, (0f - depth) / 2f, block.y), new Vector3(block.z, depth, block.w), PoolTiled ? PoolUv : ctx.WallV, PoolTiled ? PoolUv : 2f);
				}
			}
		}

		private static void PoolSteps(TileBuildContext ctx, Rect r, float d)
		{
			float width = Mathf.Min(2.4f, r.width - 0.4f);
			float centerX = r.center.x;
			// For d 1.5 this gives 4 steps with a rise of 0.3. The tops land at -1.2, -0.9, -0.6
			// and -0.3, so the top step stays one rise below the deck.
			int steps = Mathf.Max(2, Mathf.CeilToInt(d / 0.3f) - 1);
			float rise = d / (steps + 1);
			// Treads are at most 0.45, shrunk so that all the steps fit in 60% of the hole's
			// length.
			float run = Mathf.Min(0.45f, r.height * 0.6f / steps);
			MeshBuilder floorMesh = ctx.Mesh(PoolFloorKey(ctx));
			for (int i = 0; i < steps; i++)
			{
				float top = (0f - d) + rise * (i + 1);
				// Each step box runs from the pool floor up to its top, starting at r.yMin. Lower
				// steps reach further in z: step i is run × (steps - i) deep.
				float depthZ = run * (steps - i);
				Vector3 center = new Vector3(centerX, ((0f - d) + top) / 2f, r.yMin + depthZ / 2f);
				Vector3 size = new Vector3(width, top + d, depthZ);
				floorMesh.SolidBox(center, size, 0f, PoolUv, true, false);
				// The step colliders get the biome floor tag.
				TileFactory.SafeTag(ctx.Collider(center, size).gameObject, ctx.Biome.FloorTag);
			}
			FloorStain(ctx, new Vector3(r.center.x + ctx.Range(-1f, 1f), 0f - d, r.center.y + ctx.Range(-1f, 1f)), ctx.Range(0.6f, 1.2f), -1);
			ctx.Mesh("feat_void").Disc(r.center.x, r.center.y + r.height * 0.25f, 0f - d + 0.004f, 0.09f, 12, false);
		}

		/// <summary>
		/// Traces a trim tube around the rect edge at y -0.02, closing back to the first corner.
		/// </summary>
		private static void Coping(TileBuildContext ctx, Rect r)
		{
			MeshBuilder mb = ctx.Mesh("home_trim");
			Vector3[] corners = new Vector3[4]
			{
				new Vector3(r.xMin, -0.02f, r.yMin),
				new Vector3(r.xMax, -0.02f, r.yMin),
				new Vector3(r.xMax, -0.02f, r.yMax),
				new Vector3(r.xMin, -0.02f, r.yMax)
			};
			for (int i = 0; i < 4; i++)
			{
				mb.Tube(corners[i], corners[(i + 1) % 4], 0.055f, 10, true);
			}
		}

		private static void PoolLadder(TileBuildContext ctx, Rect r, float depth, float atZ = float.NaN)
		{
			MeshBuilder metal = ctx.Mesh("furn_metal");
			MeshBuilder rubber = ctx.Mesh("furn_rubber");
			float xMax = r.xMax;
			// A NaN atZ means a random z within ±25% of the hole's length from its centre.
			float z = (float.IsNaN(atZ) ? (r.center.y + ctx.Range((0f - r.height) * 0.25f, r.height * 0.25f)) : atZ);
			float deckX = xMax + 0.4f;
			float poolX = xMax - 0.13f;
			// The ladder reaches at most 1.2 down, and stops 0.12 short of the floor in shallower
			// pools.
			float bottom = 0f - Mathf.Min(depth - 0.12f, 1.2f);
			// Two rails sit 0.28 either side of z. Each rises 0.78 on the deck, bends over to
			// 0.95, and drops inside the pool wall.
			foreach (float offset in new float[2] { -0.28f, 0.28f })
			{
				float railZ = z + offset;
				List<Vector3> path = new List<Vector3>
				{
					new Vector3(deckX, 0f, railZ),
					new Vector3(deckX, 0.78f, railZ)
				};
				path.AddRange(MeshBuilder.Bend(new Vector3(deckX, 0.78f, railZ), Vector3.up, Vector3.left, 0.17f));
				path.Add(new Vector3(poolX + 0.17f, 0.95f, railZ));
				path.AddRange(MeshBuilder.Bend(new Vector3(poolX + 0.17f, 0.95f, railZ), Vector3.left, Vector3.down, 0.17f));
				path.Add(new Vector3(poolX, bottom, railZ));
				metal.SweepTube(path, 0.026f, 12, false, true);
				metal.Cylinder(new Vector3(deckX, 0f, railZ), 0.055f, 0.018f, 12, true, false);
				metal.Cylinder(new Vector3(deckX, 0.018f, railZ), 0.036f, 0.03f, 12, true, false);
				// A rubber bumper runs from each rail to the wall, 0.12 above the rail's foot.
				rubber.Tube(new Vector3(poolX, bottom + 0.12f, railZ), new Vector3(xMax - 0.004f, bottom + 0.12f, railZ), 0.022f, 10, true);
			}
			// Rungs are placed every 0.3 while still 0.15 above the bottom. With bottom -1.2 that
			// gives -0.3, -0.6 and -0.9.
			for (float rungY = -0.3f; rungY > bottom + 0.15f; rungY -= 0.3f)
			{
				metal.SolidBox(new Vector3(poolX - 0.04f, rungY, z), new Vector3(0.16f, 0.03f, 0.57f), 0f, 1f, true, true);
			}
			// Blocks a 0.6 by 1 patch of deck beside the ladder.
			ctx.Grid.Mark(Rect.MinMaxRect(xMax, z - 0.5f, xMax + 0.6f, z + 0.5f), Cell.Blocked);
		}

		/// <summary>
		/// Builds one pipe that pours into the pool near its -x side. It then adds a PoolSpout with
		/// a looping 3D audio source at the mouth.
		/// </summary>
		private static void Spout(TileBuildContext ctx, Rect r)
		{
			MeshBuilder pipe = ctx.Mesh("pr_pipe");
			MeshBuilder metal = ctx.Mesh("furn_metal");
			MeshBuilder valve = ctx.Mesh("pr_valve");
			float z = r.center.y + ctx.Range(-1f, 1f);
			float h = ctx.H;
			Vector3 mouth;
			float radius;
			// 35% of the time the spout is a thick pipe (radius 0.15) standing 0.55 outside the
			// edge. Its mouth lands at xMin - 0.15 + reach, so 0.75–1.05 inside the pool.
			if (ctx.Chance(0.35f))
			{
				radius = 0.15f;
				float baseX = r.xMin - 0.55f;
				float topY = ctx.Range(1.5f, 1.9f);
				float reach = ctx.Range(0.9f, 1.2f);
				List<Vector3> path = new List<Vector3>
				{
					new Vector3(baseX, 0f, z),
					new Vector3(baseX, topY - 0.4f, z)
				};
				path.AddRange(MeshBuilder.Bend(new Vector3(baseX, topY - 0.4f, z), Vector3.up, Vector3.right, 0.4f));
				Vector3 crown = new Vector3(baseX + reach, topY, z);
				path.Add(crown);
				path.AddRange(MeshBuilder.Bend(crown, Vector3.right, Vector3.down, 0.4f));
				mouth = new Vector3(baseX + reach + 0.4f, topY - 0.4f - 0.25f, z);
				path.Add(mouth);
				pipe.SweepTube(path, radius, 18, false, true);
				FloorFlange(pipe, metal, new Vector3(baseX, 0f, z), radius);
				Coupling(pipe, new Vector3(baseX, 0.35f, z), Vector3.up, radius);
				Vector3 valveAt = new Vector3(baseX, 0.95f, z);
				pipe.Tube(valveAt - Vector3.up * 0.12f, valveAt + Vector3.up * 0.12f, radius + 0.045f, 16, true);
				metal.Tube(valveAt, valveAt + Vector3.back * 0.3f, 0.018f, 6, true);
				ValveWheel(valve, valveAt + Vector3.back * 0.3f, Vector3.back, 0.17f);
				Coupling(pipe, crown - Vector3.right * reach * 0.5f, Vector3.right, radius);
				ctx.Collider(new Vector3(baseX, topY / 2f, z), new Vector3(2f * radius + 0.1f, topY, 2f * radius + 0.1f));
				ctx.Grid.Mark(OccupancyGrid.RectFromCenter(baseX, z, 1f, 1f), Cell.Blocked);
			}
			else
			{
				radius = 0.085f;
				float mouthX = r.xMin + 0.55f;
				float mouthY = ctx.Range(1.7f, 2.3f);
				float dropX = mouthX - 1.1f;
				float runY = mouthY + 0.6f;
				List<Vector3> path = new List<Vector3>
				{
					new Vector3(dropX, h, z),
					new Vector3(dropX, runY + 0.3f, z)
				};
				path.AddRange(MeshBuilder.Bend(new Vector3(dropX, runY + 0.3f, z), Vector3.down, Vector3.right, 0.3f));
				Vector3 elbow = new Vector3(mouthX - 0.3f, runY, z);
				path.Add(elbow);
				path.AddRange(MeshBuilder.Bend(elbow, Vector3.right, Vector3.down, 0.3f));
				mouth = new Vector3(mouthX, mouthY + 0.06f, z);
				path.Add(mouth);
				pipe.SweepTube(path, radius, 16, false, true);
				pipe.Tube(new Vector3(dropX, h, z), new Vector3(dropX, h - 0.04f, z), 0.17f, 16, true);
				Vector3 valveAt;
				Vector3 hangerAt;
				// Six bolts are placed at 60° steps on a 0.13 circle around the ceiling plate.
				for (int i = 0; i < 6; i++)
				{
					float angle = i * 3.1415927f / 3f;
					Vector3 bolt = new Vector3(dropX + Mathf.Cos(angle) * 0.13f, h - 0.04f, z + Mathf.Sin(angle) * 0.13f);
					metal.Tube(bolt, bolt + Vector3.down * 0.025f, 0.012f, 6, true);
				}
				Vector3 ceilingAt = new Vector3(dropX, h, z);
				Vector3 bendAt = new Vector3(dropX, runY + 0.3f, z);
				Coupling(pipe, Vector3.Lerp(ceilingAt, bendAt, 0.3f), Vector3.down, radius);
				valveAt = Vector3.Lerp(ceilingAt, bendAt, 0.65f);
				pipe.Tube(valveAt - Vector3.up * 0.09f, valveAt + Vector3.up * 0.09f, radius + 0.035f, 14, true);
				metal.Tube(valveAt, valveAt + Vector3.right * 0.24f, 0.014f, 6, true);
				ValveWheel(valve, valveAt + Vector3.right * 0.24f, Vector3.right, 0.13f);
				Vector3 runStart = new Vector3(dropX + 0.3f, runY, z);
				Coupling(pipe, Vector3.Lerp(runStart, elbow, 0.5f), Vector3.right, radius);
				hangerAt = Vector3.Lerp(runStart, elbow, 0.25f);
				metal.Tube(new Vector3(hangerAt.x, h, hangerAt.z), hangerAt + Vector3.up * (radius + 0.02f), 0.01f, 6, true);
				metal.Tube(hangerAt - Vector3.right * 0.03f, hangerAt + Vector3.right * 0.03f, radius + 0.018f, 14, true);
			}
			metal.Tube(mouth, mouth - Vector3.up * 0.06f, radius * 0.65f, 14, true);
			metal.Tube(mouth - Vector3.up * 0.05f, mouth - Vector3.up * 0.075f, radius * 0.8f, 14, true);
			GameObject spoutObj = ctx.Child("PrSpout", mouth - Vector3.up * 0.08f, null, 0);
			// The fall height runs from just below the mouth down to PoolSurface.
			spoutObj.AddComponent<PoolSpout>().Fall = mouth.y - 0.08f - PoolSurface;
			AudioSource audio = spoutObj.AddComponent<AudioSource>();
			audio.clip = PoolSpout.PourClip;
			audio.loop = true;
			audio.playOnAwake = true;
			audio.spatialBlend = 1f;
			audio.rolloffMode = AudioRolloffMode.Linear;
			audio.minDistance = 1f;
			// Linear rolloff, heard from 1 to 11 units away.
			audio.maxDistance = 11f;
			audio.volume = 0.16f;
			audio.dopplerLevel = 0f;
			AudioCull.Add(spoutObj, AudioCull.Priority.Water);
			AudioOcclusion.Add(spoutObj, false);
		}

		private static void FloorFlange(MeshBuilder pipe, MeshBuilder metal, Vector3 at, float r)
		{
			// The ring is 0.05 tall. Eight bolts sit at 45° steps, 0.06 out from the pipe radius.
			pipe.Tube(at, at + Vector3.up * 0.05f, r + 0.09f, 18, true);
			for (int i = 0; i < 8; i++)
			{
				float angle = i * 3.1415927f / 4f;
				Vector3 bolt = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (r + 0.06f) + Vector3.up * 0.05f;
				metal.Tube(bolt, bolt + Vector3.up * 0.03f, 0.014f, 6, true);
			}
		}

		private static void Coupling(MeshBuilder mb, Vector3 c, Vector3 dir, float r)
		{
			// The sleeve is 0.1 long and slightly wider than the pipe.
			mb.Tube(c - dir * 0.05f, c + dir * 0.05f, r + 0.018f, 14, true);
		}

		private static void ValveWheel(MeshBuilder mb, Vector3 hub, Vector3 axis, float wr)
		{
			// Crosses with up unless the axis is near vertical, where forward is used, so u never
			// degenerates.
			Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
			Vector3 v = Vector3.Cross(axis, u);
			// Rim(18) equals Rim(0), so the 18 rim segments close the loop.
			Vector3 Rim(int i) { float th = i * Mathf.PI * 2 / 18; return hub + (u * Mathf.Cos(th) + v * Mathf.Sin(th)) * wr; }
			for (int i = 0; i < 18; i++)
				mb.Tube(Rim(i), Rim(i + 1), 0.016f, 6);
			// Integer division picks rim indices 0, 4, 9 and 13 for the spokes.
			for (int s = 0; s < 4; s++)
				mb.Tube(hub, Rim(s * 18 / 4), 0.011f, 5, true);
			mb.Tube(hub - axis * 0.02f, hub + axis * 0.02f, 0.03f, 10, true);
		}

		/// <summary>
		/// Surrounds the basin with a 0.55-high, 0.45-thick kerb and adds steps. It then lays a
		/// board that reaches 2.1 over the basin from its back edge, with a column and side rails.
		/// </summary>
		private static void Basin(TileBuildContext ctx, Rect r, float d)
		{
			MeshBuilder kerbm = ctx.Mesh("pr_kerb");
			void Kerb(float x0, float z0, float x1, float z1)
			{
				var at = new Vector3((x0 + x1) / 2, 0.275f, (z0 + z1) / 2);
				var size = new Vector3(x1 - x0, 0.55f, z1 - z0);
				kerbm.SolidBox(at, size, 0, 2f, true, false);
				ctx.Collider(at, size);
				ctx.Grid.Mark(Rect.MinMaxRect(x0 - 0.1f, z0 - 0.1f, x1 + 0.1f, z1 + 0.1f), Cell.Blocked);
			}
			Kerb(r.xMin - 0.45f, r.yMax, r.xMax + 0.45f, r.yMax + 0.45f);
			Kerb(r.xMin - 0.45f, r.yMin - 0.45f, r.xMin, r.yMax);
			Kerb(r.xMax, r.yMin - 0.45f, r.xMax + 0.45f, r.yMax);
			// The front kerb leaves a 2.4 gap centred on x, in front of the steps that PoolSteps
			// centres there.
			Kerb(r.xMin, r.yMin - 0.45f, r.center.x - 1.2f, r.yMin);
			Kerb(r.center.x + 1.2f, r.yMin - 0.45f, r.xMax, r.yMin);
			PoolSteps(ctx, r, d);

			MeshBuilder m = ctx.Mesh(PlateKey), mg = ctx.Mesh(MetalKey);
			float wx = r.center.x;
			// The board runs from 0.225 beyond the back kerb line to 2.1 inside the basin, at
			// height 0.87.
			float zOut = r.yMax + 0.225f, zBack = r.yMax - 2.1f, top = 0.87f;
			m.SolidBox(new Vector3(wx, top, (zOut + zBack) / 2), new Vector3(0.5f, 0.06f, zOut - zBack), 0, 1f, true, true);
			ctx.Mesh("pr_column").SolidBox(new Vector3(wx, (ColumnW + top) / 2, zOut - 0.3f), new Vector3(0.3f, top - ColumnW, 0.3f), 0, 1f, true, false);
			foreach (float sx in new[] { -0.36f, 0.36f })
			{
				// Each rail runs from ColumnW up to about 1.6, then out and down to the board
				// surface.
				Vector3 a = new Vector3(wx + sx, ColumnW, zOut + 0.1f), b = new Vector3(wx + sx, 1.5999999f, zOut - 0.1f);
				Vector3 c = new Vector3(wx + sx, 1.55f, zOut - 0.75f), e = new Vector3(wx + sx, top + 0.03f, zOut - 1.05f);
				mg.Tube(a, b, 0.025f, 8, true); mg.Tube(b, c, 0.025f, 8, true); mg.Tube(c, e, 0.025f, 8, true);
			}
			ctx.Collider(new Vector3(wx, top, (zOut + zBack) / 2), new Vector3(0.5f, 0.06f, zOut - zBack));
		}
	}
}
