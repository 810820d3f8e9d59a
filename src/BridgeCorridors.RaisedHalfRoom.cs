/*
 * Geometry and placement helpers for a room whose floor is raised over half its area. One group of
 * methods tests whether a horizontal footprint is clear of door zones, solid blocks, ramps, a
 * chamber square and a partition band, or has headroom under solids and stubs. Another group emits
 * quads into the shared wall and trim mesh builders: clipped wall strips, baseboards, side walls
 * and the fill above doorway arches. All of them read the partial class's fields, such as the yL
 * floor height, the ceil height and the UV scales. Small structs bundle the axes and clip ranges
 * that callers pass by ref.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DunGen;
using LethalLevelLoader;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class BridgeCorridors
{
	private struct Candidate
	{
		public Doorway A;

		public Doorway B;

		public List<Vector3[]> Routes;

		public Vector3[] Path;

		public float Length;

		public bool StraightCeiling;

		public bool RoomOk;

		public float WA;

		public float WB;

		public float TopA;

		public float TopB;
	}
	private sealed partial class RaisedHalfRoom
	{
		/// <summary>
		/// Returns true as soon as q, grown by pad, touches any door zone, any solid footprint, any
		/// ramp's extended box, the chamber square (only while cham &gt;= 0) or the partition band
		/// (only while partition is set). Empty lists add nothing to the test.
		/// </summary>
		internal bool Blocked(R2 q, float pad)
		{
			foreach (R2 item in doorZones)
			{
				if (item.Hits(q, pad))
				{
					return true;
				}
			}
			foreach (var solid in solids)
			{
				if (solid.Item1.Hits(q, pad))
				{
					return true;
				}
			}
			foreach (var ramp in ramps)
			{
				// Each ramp is lengthened past both ends along Item3 by half of Item4 plus Tread.
				// For example, with a unit Item3 and Item4 = 2, each end moves out by 1 + Tread,
				// which keeps the landings clear.
				Vector3 reach = ramp.Item3 * (ramp.Item4 / 2f + Tread);
				Vector3 start = ramp.Item1 - reach;
				Vector3 end = ramp.Item2 + reach;
				// Min and Max give an axis-aligned box around the two extended ends, so a diagonal
				// ramp blocks its whole bounding box.
				if (new R2(Mathf.Min(start.x, end.x), Mathf.Min(start.z, end.z), Mathf.Max(start.x, end.x), Mathf.Max(start.z, end.z)).Hits(q, pad))
				{
					return true;
				}
			}
			if (cham >= 0 && chamSq.Hits(q, pad))
			{
				return true;
			}
			if (partition && band.Hits(q, pad))
			{
				return true;
			}
			return false;
		}

		internal Vector3 SnapToPanels(Vector3 p)
		{
			PanelGrid grid;
			// A null look yields a tile of 0. The test below then returns before it reads look,
			// because the || short-circuits.
			grid.tile = (look != null) ? look.CeilingTile : 0f;
			if (grid.tile <= 0.05f || look.NoCeilingLights)
			{
				return p;
			}
			float b;
			float d;
			// The default shape snaps x with a whole tile and z with half a tile. The other shapes
			// use one value for both axes.
			if (look.Panels == default(PanelShape))
			{
				b = grid.tile;
				d = grid.tile / 2f;
			}
			else if (look.Panels == PanelShape.Square)
			{
				// The panel size is rounded to whole tiles and never falls below half a tile. With
				// tile 0.6 and PanelSize 1.2 this gives round(2)·0.6/2 = 0.6. With PanelSize 0.2
				// it gives round(0.33) = 0, so the Max returns 0.3.
				b = d = Mathf.Max(grid.tile / 2f, Mathf.Round(look.PanelSize / grid.tile) * grid.tile / 2f);
			}
			else
			{
				b = d = grid.tile / 2f;
			}
			return new Vector3(SnapToGrid(p.x, b, ref grid), p.y, SnapToGrid(p.z, d, ref grid));
		}

		/// <summary>
		/// The space fails if an overlapping solid's Item3 plus 2.8 rises above bottom. For
		/// example, bottom 3.0 and Item3 0.5 give 3.3, which fails. It also fails if an overlapping
		/// stub stands higher than bottom - 0.05.
		/// </summary>
		internal bool HeadroomClear(R2 q, float bottom)
		{
			foreach (var solid in solids)
			{
				if (solid.Item1.Hits(q, 0.1f) && solid.Item3 + 2.8f > bottom)
				{
					return false;
				}
			}
			foreach (var stub in stubs)
			{
				if (stub.Item1.Hits(q, 0.05f) && stub.Item2 > bottom - 0.05f)
				{
					return false;
				}
			}
			return true;
		}

		internal void DropLightsNear(R2 q)
		{
			// Removes every light point inside q grown by 0.45 in x and z. Height is ignored, and
			// because the bounds are strict, points exactly on the border stay.
			lightPts.RemoveAll((Vector3 lp) => lp.x > q.x0 - 0.45f && lp.x < q.x1 + 0.45f && lp.z > q.z0 - 0.45f && lp.z < q.z1 + 0.45f);
		}

		internal Vector2 FloorUv(Vector3 p)
		{
			// World x and z divided by floorUv, so the floor texture repeats every floorUv units
			// and lines up across separate meshes.
			return new Vector2(p.x / floorUv, p.z / floorUv);
		}

		internal Vector2 CeilingUv(Vector3 p)
		{
			return new Vector2(p.x / ceilUv, p.z / ceilUv);
		}

		internal void FillAboveArch(Doorway door, Vector3 a, Vector3 t, Vector3 o, Vector3 n, float uBase)
		{
			ArchFrame frame;
			frame.door = door;
			frame.o = o;
			frame.uBase = uBase;
			frame.a = a;
			frame.t = t;
			// The arch outline comes from DoorwaySizes.ArchShape. Without a door or an entry
			// there, nothing is drawn.
			if (frame.door == null || !DoorwaySizes.ArchShape.TryGetValue(frame.door, out var shape))
			{
				return;
			}
			foreach (var (start, end, rise) in shape.Item3)
			{
				float half = (end - start) / 2f;
				float mid = (start + end) / 2f;
				for (int i = 0; i < 24; i++)
				{
					// The slices are spaced by cosine, so they crowd toward each segment's ends,
					// where the curve is steepest. At i = 0, u0 = start and k0 = -1, so arc0 =
					// Item1. At i = 12, u = mid and the arc peaks at Item1 + rise.
					float u0 = mid - half * Mathf.Cos(Mathf.PI * i / 24f);
					float u1 = mid - half * Mathf.Cos(Mathf.PI * (i + 1) / 24f);
					float k0 = (u0 - mid) / half;
					float k1 = (u1 - mid) / half;
					float arc0 = shape.Item1 + rise * Mathf.Sqrt(Mathf.Max(0f, 1f - k0 * k0));
					float arc1 = shape.Item1 + rise * Mathf.Sqrt(Mathf.Max(0f, 1f - k1 * k1));
					// Slices whose arc already reaches the top height Item2 would make a
					// degenerate quad, so they are skipped.
					if (shape.Item2 - Mathf.Min(arc0, arc1) < 0.003f)
					{
						continue;
					}
					Vector3 lowA = DoorwayWallPoint(u0, arc0, ref frame);
					Vector3 lowB = DoorwayWallPoint(u1, arc1, ref frame);
					Vector3 topA = DoorwayWallPoint(u0, shape.Item2, ref frame);
					Vector3 topB = DoorwayWallPoint(u1, shape.Item2, ref frame);
					SafeQuad(wall, lowA, topA, topB, lowB, n, ArchWallUv(lowA, ref frame), ArchWallUv(topA, ref frame), ArchWallUv(topB, ref frame), ArchWallUv(lowB, ref frame));
				}
			}
			if (shape.Item4 > 0f)
			{
				// A flat panel 2·Item4 wide runs from y = 0 up to Item2. It is centred midway
				// between the first segment's end and the last segment's start, and Item3 must be
				// non-empty here or the indexing throws.
				float center = (shape.Item3[0].Item2 + shape.Item3[shape.Item3.Count - 1].Item1) / 2f;
				Vector3 lowL = DoorwayWallPoint(center - shape.Item4, 0f, ref frame);
				Vector3 lowR = DoorwayWallPoint(center + shape.Item4, 0f, ref frame);
				Vector3 topL = DoorwayWallPoint(center - shape.Item4, shape.Item2, ref frame);
				Vector3 topR = DoorwayWallPoint(center + shape.Item4, shape.Item2, ref frame);
				SafeQuad(wall, lowL, topL, topR, lowR, n, ArchWallUv(lowL, ref frame), ArchWallUv(topL, ref frame), ArchWallUv(topR, ref frame), ArchWallUv(lowR, ref frame));
			}
		}

		internal Vector2 ArchWallUv(Vector3 p, ref ArchFrame frame)
		{
			// The u value is halved, like the u in WallStrip and SideWall, so the arch fill and
			// the wall runs share one texture scale. The v value is the height above yL divided by
			// wallV.
			return new Vector2((frame.uBase + Vector3.Dot(Flat2(p - frame.o) - Flat2(frame.a), frame.t)) / 2f, (p.y - yL) / wallV);
		}

		internal void WallStrip(float s0, float s1, float y0, float y1, ref WallRun run, ref ClipWindow window)
		{
			// The strip is clipped to the window first. A window that leaves less than 0.005 of
			// width or height is skipped, and that includes an empty or inverted window.
			s0 = Mathf.Max(s0, window.c0);
			s1 = Mathf.Min(s1, window.c1);
			if (s1 - s0 < 0.005f || y1 - y0 < 0.005f)
			{
				return;
			}
			Vector3 p0 = run.a + run.t * s0 + run.o;
			Vector3 p1 = run.a + run.t * s1 + run.o;
			// The u value is offset by uRun, so strips along one run continue the texture without
			// a seam.
			SafeQuad(wall, AtHeight(p0, y0), AtHeight(p0, y1), AtHeight(p1, y1), AtHeight(p1, y0), run.n, new Vector2((uRun + s0) / 2f, (y0 - yL) / wallV), new Vector2((uRun + s0) / 2f, (y1 - yL) / wallV), new Vector2((uRun + s1) / 2f, (y1 - yL) / wallV), new Vector2((uRun + s1) / 2f, (y0 - yL) / wallV));
		}

		internal void Baseboard(float s0, float s1, ref WallRun run, ref ClipWindow window)
		{
			s0 = Mathf.Max(s0, window.c0);
			s1 = Mathf.Min(s1, window.c1);
			// Baseboards shorter than 0.05 or with noBase set are skipped.
			if (noBase || s1 - s0 < 0.05f)
			{
				return;
			}
			Vector3 start = AtHeight(run.a + run.t * s0 + run.o, yL);
			Vector3 end = AtHeight(run.a + run.t * s1 + run.o, yL);
			Vector3 proud = run.n * 0.02f;
			Vector3 height = Vector3.up * 0.135f;
			// The front face sits 0.02 out along the normal and stands 0.135 tall. The next quad
			// caps its top, facing up, back to the wall.
			trim.Quad(start + proud, start + proud + height, end + proud + height, end + proud, run.n, Vector2.zero, new Vector2(0f, 0.1f), new Vector2(1f, 0.1f), new Vector2(1f, 0f));
			trim.Quad(start + height, start + proud + height, end + proud + height, end + height, Vector3.up, Vector2.zero, new Vector2(0f, 0.02f), new Vector2(1f, 0.02f), new Vector2(1f, 0f));
		}

		/// <summary>
		/// A flagged solid that has low ground beside it uses a floor at Item3 - Tread. Every other
		/// solid uses yL.
		/// </summary>
		internal float SolidFloorY((R2, float, float, Vector3, bool) sd)
		{
			if (!sd.Item5 || !LowGroundNear(sd.Item1))
			{
				return yL;
			}
			return sd.Item3 - Tread;
		}

		internal bool LowGroundNear(R2 q)
		{
			foreach (Vector3 item in walk)
			{
				if (item.y < yL + Tread && item.x > q.x0 - 0.5f && item.x < q.x1 + 0.5f && item.z > q.z0 - 0.5f && item.z < q.z1 + 0.5f)
				{
					return true;
				}
			}
			// doorZones[i] is paired with allDoors[i] by index, so both lists must keep the same
			// order. The loop stops at the shorter list.
			for (int i = 0; i < doorZones.Count && i < allDoors.Count; i++)
			{
				if (allDoors[i].P.y < yL + 0.5f && doorZones[i].Hits(q, 0f))
				{
					return true;
				}
			}
			return false;
		}

		internal bool OnRoomEdge(Vector2 c)
		{
			// The test passes within 0.05 of any edge: x against V[0] or V[2], and c.y against
			// V[1] or V[3].
			return Mathf.Abs(c.x - r.V[0]) < 0.05f || Mathf.Abs(c.x - r.V[2]) < 0.05f || Mathf.Abs(c.y - r.V[1]) < 0.05f || Mathf.Abs(c.y - r.V[3]) < 0.05f;
		}

		internal void SideWall(float a0, float a1, float y0, float y1, ref RunAxes axes, ref SideFace face)
		{
			if (!(a1 - a0 < 0.005f) && !(y1 - y0 < 0.005f))
			{
				// Unlike WallStrip, the u value here has no uRun offset. It is just a/2 along the
				// run axis.
				SafeQuad(wall, RunPoint(face.d, a0, y0, ref axes), RunPoint(face.d, a0, y1, ref axes), RunPoint(face.d, a1, y1, ref axes), RunPoint(face.d, a1, y0, ref axes), face.n, new Vector2(a0 / 2f, (y0 - yL) / wallV), new Vector2(a0 / 2f, (y1 - yL) / wallV), new Vector2(a1 / 2f, (y1 - yL) / wallV), new Vector2(a1 / 2f, (y0 - yL) / wallV));
			}
		}

		internal Vector2 WallUv(float u, float y)
		{
			return new Vector2(u / 2f, (y - yL) / wallV);
		}

		internal GameObject NewChild(string name)
		{
			GameObject child = new GameObject(name);
			child.layer = go.layer;
			// worldPositionStays false leaves a zero local position, so the child sits at go's
			// origin.
			child.transform.SetParent(go.transform, worldPositionStays: false);
			return child;
		}

		internal void TagFloor(GameObject g)
		{
			// A null or empty floorTag leaves the object untagged.
			if (!string.IsNullOrEmpty(floorTag))
			{
				TileFactory.SafeTag(g, floorTag);
			}
		}

		internal void Divider(float a0, float a1, float y0, float y1, ref DividerAxes axes)
		{
			if (!(a1 - a0 < 0.01f) && !(y1 - y0 < 0.01f))
			{
				GameObject divider = NewChild("Divider");
				// The box sits at depth pc along dAx, at the midpoint of a0..a1 along lAx, and at
				// the middle of the height range. Its size is 0.2 thick along dAx.
				divider.transform.position = axes.dAx * pc + axes.lAx * ((a0 + a1) / 2f) + Vector3.up * ((y0 + y1) / 2f);
				divider.AddComponent<BoxCollider>().size = axes.dAx * 0.2f + axes.lAx * (a1 - a0) + Vector3.up * (y1 - y0);
			}
		}

		internal Vector3 BelowCeiling(Vector3 p, float drop)
		{
			// Keeps x and z and sets y to drop below the ceiling height from CeilingAt.
			return new Vector3(p.x, CeilingAt(p) - drop, p.z);
		}
	}

	// The fields and helpers of RaisedHalfRoom that its methods read. The raised-half room builder whose
	// closure it is does not stand in this source, so nothing fills them.
	private sealed partial class RaisedHalfRoom
	{
		/// <summary>
		/// Indexes match allDoors entry for entry, as LowGroundNear relies on.
		/// </summary>
		internal List<R2> doorZones;
		/// <summary>
		/// Item1 is the footprint, Item3 the height that the headroom and floor tests read, and
		/// Item5 the flag that SolidFloorY checks.
		/// </summary>
		internal List<(R2, float, float, Vector3, bool)> solids;
		/// <summary>
		/// Item1 and Item2 are the ramp's ends and Item3 its direction. Blocked extends the ends by
		/// half of Item4 plus Tread.
		/// </summary>
		internal List<(Vector3, Vector3, Vector3, float)> ramps;
		/// <summary>
		/// The chamber square chamSq only blocks while cham &gt;= 0.
		/// </summary>
		internal int cham;
		internal R2 chamSq;
		internal bool partition;
		internal R2 band;
		internal BiomeDef look;
		internal List<(R2, float)> stubs;
		internal List<Vector3> lightPts;
		internal float floorUv, ceilUv, yL, ceil, wallV, uRun, pc;
		internal MeshBuilder wall, trim;
		internal bool noBase;
		internal List<Vector3> walk;
		internal List<RDoor> allDoors;
		internal RBox r;
		internal GameObject go;
		internal string floorTag;

		// v snapped onto the panel grid, offset by half a panel.
		internal float SnapToGrid(float v, float half, ref PanelGrid grid) => Snap(v, half, grid.tile);

		internal Vector3 AtHeight(Vector3 p, float y) => Bl(p, y);

		// A point of the doorway's wall: u across the doorway, y over its floor.
		internal Vector3 DoorwayWallPoint(float u, float y, ref ArchFrame frame) =>
			Bl(frame.door.transform.TransformPoint(new Vector3(u, 0f, 0f)) + frame.o, frame.door.transform.position.y + y);

		internal Vector3 RunPoint(float d, float l, float y, ref RunAxes axes) => P(d, l, y, axes.dAx, axes.lAx);

		// The ceiling's height over p.
		internal float CeilingAt(Vector3 p) => ceil;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vk
	{
		public int i;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vl
	{
		public int side;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vm
	{
		public int j;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vn
	{
		public int side;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vo
	{
		public Vector3 ra;

		public Vector3 n;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vq
	{
		public Vector3 t;

		public Vector3 o;

		public float ub;

		public float us;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vu
	{
		public bool twoStorey;

		public bool level;

		public float dy;

		public Vector3 fa;

		public Vector3 fb;

		public List<Vector3[]> routes;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct vw
	{
		public Vector3[] p;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct PanelGrid
	{
		public float tile;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct ArchFrame
	{
		public Doorway door;

		public Vector3 o;

		public float uBase;

		public Vector3 a;

		public Vector3 t;
	}

	/// <summary>
	/// A point at distance s along the run is a + t·s + o, and n is the face normal for its quads.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct WallRun
	{
		public Vector3 a;

		public Vector3 t;

		public Vector3 o;

		public Vector3 n;
	}

	/// <summary>
	/// The range c0..c1 clamps s0 and s1 in WallStrip and Baseboard.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ClipWindow
	{
		public float c0;

		public float c1;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct RunAxes
	{
		public Vector3 dAx;

		public Vector3 lAx;
	}

	/// <summary>
	/// The face lies at offset d along the run's dAx axis, and n is its normal.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct SideFace
	{
		public float d;

		public Vector3 n;
	}

	/// <summary>
	/// dAx sets the divider's depth axis, where it is 0.2 thick at pc. lAx sets its length axis.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct DividerAxes
	{
		public Vector3 dAx;

		public Vector3 lAx;
	}
}
