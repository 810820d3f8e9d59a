/*
 * Builds procedural geometry for two special tile kinds, plus decorative doors and windows.
 * BuildBalconyTile makes a two-storey tile with a lower floor at -drop and an upper landing at 0.
 * A stair along the west wall leads up to the landing, which has a rail or parapet on its edge,
 * and HighWallFeatures then adds windows and doors to the upper walls. BuildChasmTile rings a deep
 * pit with ledges and has ChasmSide fill the pit sides into the shared below and belowDark
 * builders, which it then turns into mesh groups and clears. Each decorative helper gathers
 * geometry in one MeshBuilder per material and emits one MeshFilter child per material.
 */
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class TileFactory
{
	/// <summary>
	/// Hangs a decorative door on an entrance plug: a trim frame inset by <see cref="Inset"/>,
	/// a flat leaf whose face is turned <paramref name="inward"/>, and a brass knob.
	/// </summary>
	private static void PoolEntranceFakeDoor(TileBuildContext ctx, GameObject plug, Vector3 surface, Vector3 inward,
		Vector3 right, float s)
	{
		// The opening is 1.5 m wide and 3.2 m tall. P maps door-local x (across), y (up) and n
		// (out along inward) to a world point from surface, shifted by s along right, while R
		// builds the same axes as a direction for sizes.
		const float dw = 1.5f, dh = 3.2f;
		var trim = new MeshBuilder();
		Vector3 P(float x, float y, float n) => surface + right * (s + x) + Vector3.up * y + inward * n;
		Vector3 R(float x, float y, float p) => right * x + Vector3.up * y + inward * p;
		void Box(float x, float y, float q, float sx, float sy, float sd)
		{
			Vector3 v = R(sx, sy, sd);
			// Taking absolute components turns the rotated size into a positive axis-aligned box,
			// so a right or inward that points down a negative axis still gives valid dimensions;
			// this yields the door-shaped box only when right and inward lie along world axes.
			trim.SolidBox(P(x, y, q), new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)), 0, 1, true, true);
		}

		var board = new MeshBuilder(); // faces `inward`
		var brass = new MeshBuilder();
		const float f = Inset, D = 0.04f;
		// The two jambs are f wide and centred f/2 outside the opening; each rises from 0 to dh +
		// f so it meets the head.
		foreach (float sgn in new[] { -1f, 1f })
			Box(sgn * (dw / 2 + f / 2), (dh + f) / 2, 0.015f, f, dh + f, 0.03f);
		// The head spans the opening plus both jambs and sits between dh and dh + f.
		Box(0, dh + f / 2, 0.015f, dw + 2 * f, f, 0.03f);
		// The door slab also goes into the trim builder, filling the opening from the surface out
		// to depth D.
		Box(0, dh / 2, D / 2, dw, dh, D);
		// The leaf is a single quad 2 mm in front of the slab face so it does not z-fight with it,
		// and its UVs cover the whole texture.
		board.Quad(P(-dw / 2, 0, D + 0.002f), P(-dw / 2, dh, D + 0.002f), P(dw / 2, dh, D + 0.002f),
			P(dw / 2, 0, D + 0.002f), inward, new(1, 0), new(1, 1), new(0, 1), Vector2.zero);
		// The knob sits 0.15 m in from the leaf's right edge at 1.27 m up. The three tubes stack a
		// 0.05 m rose, a 0.013 m neck and a 0.038 m knob outward from the face, ending 0.095 m
		// out.
		var knob = P(dw / 2 - 0.15f, 1.27f, D);
		brass.Tube(knob, knob + inward * 0.012f, 0.05f, 14);
		brass.Tube(knob + inward * 0.012f, knob + inward * 0.05f, 0.013f, 10, false);
		brass.Tube(knob + inward * 0.05f, knob + inward * 0.095f, 0.038f, 14);
		// Each builder becomes its own child of plug, so trim, leaf and brass can carry separate
		// materials; the root name in each mesh name tells meshes from different tiles apart.
		foreach (var (key, b) in new[] { ("home_trim", trim), ("home_door", board), ("home_brass", brass) })
		{
			GameObject go = ctx.Child("Mesh_" + key, Vector3.zero, plug);
			go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(b.ToMesh(ctx.Root.name + "_PoolFakeDoor_" + key));
			go.AddComponent<MeshRenderer>();
		}
	}

	/// <summary>
	/// The lower floor, ceiling and storey walls span the whole tile. The landing covers z from
	/// half = hd - 4.6 to hd at height 0, and the stair climbs toward +z from flatZMax to half.
	/// </summary>
	private static void BuildBalconyTile(TileBuildContext ctx)
	{
		TileSpec spec = ctx.Spec;
		BiomeDef bd = ctx.Biome;
		float roofY = ctx.H, drop = spec.Drop, hw = ctx.HalfW, hd = ctx.HalfD;
		float half = hd - 4.6f;
		// There are at least four steps, each no taller than 0.26 m. For example, drop 3.2 gives
		// ceil(12.3) = 13 steps of 0.246 m and a 4.42 m run, so the stair foot lies 4.42 m before
		// the landing edge.
		int steps = Mathf.Max(4, Mathf.CeilToInt(drop / 0.26f));
		float rise = drop / steps, run = 0.34f;
		float foot = steps * run, flatZMax = half - foot;
		// The stair runs along the -x wall just inside the inset; stairXMax marks its open side,
		// which keeps posts clear below and is where the landing rail starts.
		float xMin = -hw + Inset, stairXMax = xMin + StairWidth;

		string floorKey = ctx.FloorKey, wallKey = ctx.WallKey, cl = ctx.CeilingKey;
		// The ceiling UV tile is twice the biome's ceiling tile, falling back to NarrowRampHalf
		// when the biome sets none.
		float T = bd.CeilingTile > 0 ? 2 * bd.CeilingTile : NarrowRampHalf;
		ctx.Mesh(floorKey).FlatRect(-hw, -hd, hw, hd, -drop, true, bd.FloorUvScale);
		// The 0.5 m collider sits under the lower floor with its top at exactly -drop.
		SafeTag(ctx.Collider(new(0, -drop - 0.25f, 0), new(spec.W, 0.5f, spec.D)).gameObject, bd.FloorTag);
		ctx.Mesh(cl).FlatRect(-hw, -hd, hw, hd, roofY, false, T);
		ctx.Collider(new(0, roofY - 0.06f, 0), new(spec.W, 0.12f, spec.D));

		// Upper landing at the far end: its floor at 0, its underside at -0.35 over the lower storey.
		ctx.Mesh(floorKey).FlatRect(-hw, half, hw, hd, 0, true, bd.FloorUvScale);
		// This is the landing underside as seen from the lower storey. The 0.35 m between it and
		// the landing floor is the slab depth that the posts, the lower north wall and the
		// fixtures all stop at.
		ctx.Mesh(cl).FlatRect(-hw, half, hw, hd, -0.35f, false, T);

		// Front face of the landing slab, and the slab's collider.
		ctx.Mesh(bd.TrimKey).WallRect(new(0, -0.35f, half), Vector3.back, -hw, hw, 0, 0.35f, 0f, 2.0f, 0.35f);
		// The slab collider spans -0.35 to 0 over the landing depth hd - half.
		SafeTag(ctx.Collider(new(0, -0.175f, (half + hd) / 2), new(spec.W, 0.35f, hd - half)).gameObject, bd.FloorTag);
		float balY = 1.25f;

		// Posts under the landing edge
		for (float x = -hw + 6f; x < hw - 2f; x += 7f)
		{
			// Skips any post that would land on the stair or within a metre of it.
			if (x < stairXMax + 1f) continue;
			// Posts run from the lower floor up to the landing underside, 0.6 m behind the landing
			// edge.
			var p = new Vector3(x, -drop + (drop - 0.35f) / 2, half + 0.6f);
			var sz = new Vector3(0.8f, drop - 0.35f, 0.8f);
			ctx.Mesh(wallKey).BoxSides(p, sz, drop);
			ctx.Collider(p, sz);
		}
		// Steps - solid risers under every tread.
		for (int i = 0; i < steps; i++)
		{
			// Each step is a solid block from the lower floor up to its tread, so the last one
			// tops out at drop and sits level with the landing at 0.
			float top = (i + 1) * rise;
			Vector3 p = new((xMin + stairXMax) / 2, -drop + top / 2, flatZMax + (i + 0.5f) * run);
			Vector3 sz = new(StairWidth, top, run);
			ctx.Mesh(floorKey).SolidBox(p, sz);
			ctx.Collider(p, sz);
		}
		{
			var fur = ctx.Mesh("furn_wood");
			var metal = ctx.Mesh("furn_metal");
			// Handrail along the stair's open side, on posts standing on the treads.
			FeatureFactory.HandrailBar(fur, new(stairXMax - 0.08f, 1.05f - drop, flatZMax),
				new(stairXMax - 0.08f, 1.05f, half), 0.07f);
			// Five posts are spread along the stair, and topY is the tread under each one. For
			// example, z = flatZMax + 0.2 gives ceil(0.2 / 0.34) = 1, the first tread at -drop +
			// rise, and the 1.05 m post centred 0.52 above it stands on that tread.
			for (int i = 0; i <= 4; i++)
			{
				float z = Mathf.Lerp(flatZMax + 0.2f, half - 0.2f, i / 4f);
				float topY = -drop + rise * Mathf.Ceil((z - flatZMax) / run);
				metal.SolidBox(new(stairXMax - 0.08f, topY + 0.52f, z), new(0.05f, 1.05f, 0.05f));
			}
		}
		// The edge guard runs from the stair's open side to the +x inset, leaving the top of the
		// stair open.
		float bx0 = stairXMax, bx1 = hw - Inset;
		if (spec.Tags.Contains("parapet"))
		{
			// Solid parapet along the landing edge, open at the stair top
			Vector3 pp = new((bx0 + bx1) / 2, 0.575f, half + 0.11f);
			Vector3 psz = new(bx1 - bx0, 1.15f, 0.22f);
			ctx.Mesh(wallKey).BoxSides(pp, psz, roofY);
			ctx.Mesh(bd.TrimKey).SolidBox(new(pp.x, 1.18f, pp.z), new(psz.x + 0.06f, 0.06f, 0.3f));
			ctx.Collider(pp, psz);
		}
		else
		{
			// Rail along the landing edge: top and mid rails, kick plate and posts.
			ctx.Mesh("furn_metal").SolidBox(new((bx0 + bx1) / 2, balY, half + 0.05f), new(bx1 - bx0, 0.06f, 0.06f));
			// The mid rail sits at half the top-rail height, and a 0.15 m kick plate follows at
			// floor level.
			ctx.Mesh("furn_metal").SolidBox(new((bx0 + bx1) / 2, balY / 2, half + 0.05f), new(bx1 - bx0, 0.04f, 0.04f));
			ctx.Mesh(bd.TrimKey).SolidBox(new((bx0 + bx1) / 2, 0.025f + 0.05f, half + 0.08f), new(bx1 - bx0, 0.15f, 0.14f));
			// Posts stand every 1.2 m from just inside bx0. One collider of full rail height
			// covers the whole run, so the gaps between rails cannot be walked through.
			for (float px = bx0 + 0.1f; px <= bx1; px += 1.2f)
				ctx.Mesh("furn_metal").SolidBox(new(px, balY / 2, half + 0.05f), new(0.05f, 1.25f, 0.05f));
			ctx.Collider(new((bx0 + bx1) / 2, balY / 2, half + 0.05f), new(bx1 - bx0, 1.250f, 0.2f));
		}

		// Interior partitions on the lower floor, capped with trim
		foreach (InteriorWall w in spec.InteriorWalls)
		{
			// A non-positive Height falls back to OfficeDoorW, and thickness is never below 0.08
			// m.
			float h = w.Height > 0 ? w.Height : OfficeDoorW;
			float th = Mathf.Max(0.08f, w.Thickness);
			// A wall from A to B, with y read as z, becomes an axis-aligned box along whichever
			// axis it spans more, with Length along that axis; a diagonal wall therefore comes out
			// as a straight box.
			bool units = Mathf.Abs(w.B.x - w.A.x) > Mathf.Abs(w.B.y - w.A.y);
			Vector3 bc = new((w.A.x + w.B.x) / 2, -drop + h / 2, (w.A.y + w.B.y) / 2), bs = units ? new(w.Length, h, th) : new(th, h, w.Length);
			ctx.Mesh(wallKey).BoxSides(bc, bs, drop);
			// The cap is 0.05 m tall and 0.04 m wider than the wall, centred just above its top;
			// adding 0.05 - h to the height leaves 0.05.
			ctx.Mesh(bd.TrimKey).SolidBox(new(bc.x, -drop + h + 0.05f / 2, bc.z), bs + new Vector3(0.04f, 0.05f - h, 0.04f));
			ctx.Collider(bc, bs);
		}

		// Perimeter walls of the lower and the upper storey
		int ni = 0;
		// ni is passed by ref through all eight perimeter-wall calls, so each call continues from
		// the previous value.
		var nothing = new System.Collections.Generic.List<Slot>();
		foreach (Side s in new[] { Side.South, Side.East, Side.West })
		{
			BuildPerimeterWall(ctx, s, ref ni, -drop, drop, spec.LowerDoors.FindAll(d => d.Side == s));
			BuildPerimeterWall(ctx, s, ref ni, 0, roofY, nothing);
		}
		// The lower north wall stops 0.35 m short, at the landing underside. The upper north wall
		// is the only upper wall given doors, taken from a new list copied from spec.Doors.
		BuildPerimeterWall(ctx, Side.North, ref ni, -drop, drop - 0.35f, nothing);
		BuildPerimeterWall(ctx, Side.North, ref ni, 0, roofY, new System.Collections.Generic.List<Slot>(spec.Doors));
		// Trim
		{
			var trim = ctx.Mesh(bd.TrimKey);
			// Trim bands at height 0 mark the line between storeys: full width on the south wall,
			// along the east wall up to the landing at half, and along the west wall only up to
			// the stair foot at flatZMax.
			trim.SolidBox(new(0, 0, -hd + Inset + 0.04f), new(spec.W - 0.2f, 0.16f, 0.08f));
			trim.SolidBox(new(hw - Inset - 0.04f, 0, (half - hd) / 2), new(0.08f, 0.16f, half + hd));
			trim.SolidBox(new(-hw + Inset + 0.04f, 0, (flatZMax - hd) / 2), new(0.08f, 0.16f, flatZMax + hd));
		}
		// High windows and doors, except on home-balcony tiles
		if (!spec.Tags.Contains("homebalcony")) HighWallFeatures(ctx, half);
		BuildLighting(ctx);

		// Fixtures under the landing
		for (float cx = -hw + StairWidth + 3f; cx < hw - 1.5f; cx += 7f)
			StairFixture(ctx, cx, (half + hd) / 2, -0.35f, false, false);
		// AI nodes sit on a 6 m grid over the lower floor, stopping short of the landing, with one
		// more on the landing and one midway up the stair.
		for (float x = -hw + 5f; x < hw - 2f; x += 6f)
			for (float z = -hd + 4f; z < half - 2f; z += 6f)
				AiNode(ctx, new(x, -drop + 0.3f, z));
		AiNode(ctx, new(hw * 0.4f, 0.3f, (half + hd) / 2)); // on the landing
		AiNode(ctx, new((xMin + stairXMax) / 2, -drop / 2 + 0.3f, (half + flatZMax) / 2));
		// Scrap spawns on the lower floor and on the landing.
		int si = 0;
		// Three scrap spawns go on the lower floor and one on the landing, each raised 0.2 m.
		foreach (Vector3 p in new Vector3[] {
			new(hw * 0.4f, -drop, -hd * 0.4f),
			new(-hw * 0.2f, -drop, 0),
			new(hw * 0.5f, -drop, half - 3),
			new(hw * 0.6f, 0, (half + hd) / 2),
		})
			ctx.Child("ScrapSpawn_" + si++ + "_General", p + Vector3.up * 0.2f, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 1.5f;
	}

	/// <summary>
	/// Decorative windows on the south wall and doors on the east wall, standing on the floor at 0.
	/// A door is placed only where it ends at least a metre short of <paramref name="zb"/>.
	/// </summary>
	private static void HighWallFeatures(TileBuildContext ctx, float zb, float[] windowXs = null, float[] doorZs = null)
	{
		// wz is the inner face of the south wall, and every window box is measured out from it in
		// +z.
		float hw = ctx.HalfW, hd = ctx.HalfD;
		float wz = -hd + Inset;

		var parts = new System.Collections.Generic.Dictionary<string, MeshBuilder>();
		// Builders are created lazily per material key and reused within a group.
		MeshBuilder M(string key) => parts.TryGetValue(key, out MeshBuilder b) ? b : parts[key] = new();
		// One child mesh per material under a named group.
		void Group(string name)
		{
			GameObject root = ctx.Child(name, Vector3.zero, null, ctx.Root.layer);
			foreach (var kv in parts)
			{
				GameObject go = ctx.Child("Mesh_" + kv.Key, Vector3.zero, root, ctx.Root.layer);
				go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_" + name + "_" + kv.Key));
				go.AddComponent<MeshRenderer>();
			}
			// Clearing after emitting lets the door pass start from empty builders instead of
			// emitting the windows again.
			parts.Clear();
		}
		// A box against the wall, z measured out from its face.
		void Box(MeshBuilder b, float x0, float x1, float y0, float y1, float z0, float z1) =>
			b.SolidBox(new((x0 + x1) / 2, (y0 + y1) / 2, wz + (z0 + z1) / 2),
				new(x1 - x0, y1 - y0, z1 - z0), 0, 1, true, true);

		// Windows: backing, outer frame, reveal, two sashes with glazing bars, hinges and a sill.
		float sill = 0.8f, head = sill + 2.4f, mid = (sill + head) / 2, et = 0.07f, bar = 0.12f;
		// The default windows are 1.2 m openings centred 2.2 m apart. Each runs from the sill at
		// 0.8 to the head at 3.2, with a 0.07 m reveal (et) and a 0.12 m frame (bar) around it.
		foreach (float c in windowXs ?? new float[] { -9.4f, -7.2f, -5f })
		{
			var trim = M("home_trim");
			var hinges = M("furn_metal");
			float l = c - 0.6f, rr = c + 0.6f;
			// A dark backing just proud of the wall fills the opening behind the glass.
			M("furn_metal_black").SolidBox(new(c, mid, wz + 0.005f), new(1.22f, 2.42f, 0.01f));
			// The first four boxes form a flat outer frame 0.025 m deep; the next four are reveal
			// pieces, as deep as Inset, that line the opening.
			Box(trim, l - et - bar, rr + et + bar, head + et, head + et + bar, 0, 0.025f);
			Box(trim, l - et - bar, rr + et + bar, sill - et - bar, sill - et, 0, 0.025f);
			Box(trim, l - et - bar, l - et, sill - et, head + et, 0, 0.025f);
			Box(trim, rr + et, rr + et + bar, sill - et, head + et, 0, 0.025f);
			Box(trim, l - et, rr + et, head, head + et, 0, Inset);
			Box(trim, l - et, rr + et, sill - et, sill, 0, Inset);
			Box(trim, l - et, l, sill, head, 0, Inset);
			Box(trim, rr, rr + et, sill, head, 0, Inset);
			// The outer pass is the upper sash, from mid - 0.02 to head at 0.02 to 0.055 m out.
			// The inner pass is the lower sash, from sill to mid + 0.02 at 0.05 to 0.085 m out, so
			// the two overlap by 0.04 m at the meeting rails.
			foreach (bool outer in new[] { true, false })
			{
				float lo = outer ? mid - 0.02f : sill, hi = outer ? head : mid + 0.02f, zz = outer ? 0.02f : 0.05f,
					zt = zz + 0.035f;
				float tb = outer ? 0.06f : 0.09f, tt = outer ? 0.06f : 0.05f;
				Box(trim, l, rr, hi - tt, hi, zz, zt);
				Box(trim, l, rr, lo, lo + tb, zz, zt);
				Box(trim, l, l + 0.06f, lo, hi, zz, zt);
				Box(trim, rr - 0.06f, rr, lo, hi, zz, zt);
				float xa = l + 0.06f, xb = rr - 0.06f, yb = lo + tb, yt = hi - tt, zp = zz + 0.015f;
				// The glass fills the sash inside its stiles and rails and faces +z, into the
				// room.
				M("feat_glass").Quad(new(xa, yb, wz + zp), new(xa, yt, wz + zp), new(xb, yt, wz + zp), new(xb, yb, wz + zp),
					Vector3.forward, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
				// Two vertical bars at the thirds and one horizontal bar at mid-height give six
				// panes per sash.
				for (int i = 1; i <= 2; i++)
				{
					float m = Mathf.Lerp(xa, xb, i / 3f);
					Box(trim, m - 0.011f, m + 0.011f, yb, yt, zp - 0.008f, zp + 0.012f);
				}
				float ym = (yt + yb) / 2;
				Box(trim, xa, xb, ym - 0.011f, ym + 0.011f, zp - 0.008f, zp + 0.012f);
			}
			// Two small fittings sit at c ± 0.3, on the front of the lower sash's top rail.
			foreach (float bx in new[] { c - 0.3f, c + 0.3f })
				Box(hinges, bx - 0.04f, bx + 0.04f, mid + 0.02f, mid + 0.035f, 0.085f, 0.11f);
			// A sill projecting 0.14 m sits under the frame, with a shallow apron beneath it.
			Box(trim, l - et - bar - 0.04f, rr + et + bar + 0.04f, sill - et - bar - 0.035f, sill - et - bar, 0, 0.14f);
			Box(trim, l - et - bar + 0.02f, rr + et + bar - 0.02f, sill - et - bar - 0.17f, sill - et - bar - 0.035f, 0, 0.02f);
		}
		Group("HighWindows");

		// Doors: two jambs, a head, a leaf with two panels, and a handle.
		float xw = hw - Inset;
		// The default door centres are z = -6 and 1.5. A door is kept only if its outer edge, zc +
		// 0.75 (leaf half-width) + 0.09 (jamb), is a metre short of zb; for example, zc = 1.5
		// needs zb ≥ 3.34.
		foreach (float zc in doorZs ?? new float[] { -6, 1.5f })
			if (zc + 0.75f + 0.09f <= zb - 1f)
			{
				var trim = M("home_trim");
				var hinges = M("furn_metal");
				foreach (float s in new[] { -1f, 1f })
					trim.SolidBox(new(xw - 0.015f, 1.645f, zc + s * 0.795f), new(0.03f, 3.29f, 0.09f), 0, 1, true, true);
				trim.SolidBox(new(xw - 0.015f, 3.245f, zc), new(0.03f, 0.09f, 1.68f), 0, 1, true, true);
				trim.SolidBox(new(xw - 0.02f, 1.6f, zc), new(0.04f, 3.2f, 1.5f), 0, 1, true, true);
				// Two raised panels sit on the leaf face, the lower from 0.288 to 1.632 m and the
				// upper from 1.888 to 2.976 m.
				foreach (var (y, height) in new[] { (0.96f, 1.344f), (2.432f, 1.088f) })
					trim.SolidBox(new(xw - 0.04f - 0.006f, y, zc), new(0.012f, height, 1.2f), 0, 1, true, true);
				// The handle sits 0.14 m in from the leaf's +z edge at 1.504 m: a 0.05 m neck into
				// the room, then a 0.03 m knob.
				var pp = new Vector3(xw - 0.04f, 1.504f, zc + 0.75f - 0.14f);
				hinges.Tube(pp, pp + Vector3.left * 0.05f, 0.012f, 8);
				hinges.Tube(pp + Vector3.left * 0.05f, pp + Vector3.left * 0.07f, 0.03f, 10);
			}
		Group("HighDoors");
	}

	/// <summary>
	/// The chasm's depth unit: the void floor, the light gate's Below and the bottom of the void
	/// walls are all multiples of it.
	/// </summary>
	private static float ChasmPitch => 4.85f;

	/// <summary>
	/// A tile with a pit in its middle: floor ledges round the edge, cut-away storeys down the pit's
	/// sides, a void floor far below and a fatal hole over the pit.
	/// </summary>
	private static void BuildChasmTile(TileBuildContext ctx)
	{
		TileSpec spec = ctx.Spec;
		BiomeDef bd = ctx.Biome;
		float roofY = ctx.H, hw = ctx.HalfW, hd = ctx.HalfD, pitch = ChasmPitch;
		float T = bd.CeilingTile > 0 ? 2 * bd.CeilingTile : NarrowRampHalf;
		MeshBuilder floor = ctx.Mesh(ctx.FloorKey);
		MeshBuilder ceiling = ctx.Mesh(ctx.CeilingKey);
		// The ledges are 4.4 m wide on every side.
		float pitHalfW = hw - 4.4f, pitHalfD = hd - 4.4f;
		// With pitch 4.85, voidY comes to -61.11 m.
		float voidY = -12.6f * pitch;

		// Ledges round the pit
		foreach (Rect r in new[] {
			Rect.MinMaxRect(-hw, pitHalfD, hw, hd),
			Rect.MinMaxRect(-hw, -hd, hw, -pitHalfD),
			Rect.MinMaxRect(pitHalfW, -pitHalfD, hw, pitHalfD),
			Rect.MinMaxRect(-hw, -pitHalfD, -pitHalfW, pitHalfD),
		})
		{
			// The north and south strips take the full width and the east and west strips fill
			// only the gap between them, so the four rects never overlap; each collider is a 0.5 m
			// slab with its top at 0.
			floor.FlatRect(r.xMin, r.yMin, r.xMax, r.yMax, 0, true, bd.FloorUvScale);
			SafeTag(ctx.Collider(new(r.center.x, -0.25f, r.center.y), new(r.width, 0.5f, r.height)).gameObject, bd.FloorTag);
		}
		ceiling.FlatRect(-hw, -hd, hw, hd, roofY, false, T);
		ctx.Collider(new(0, roofY - 0.06f, 0), new(spec.W, 0.12f, spec.D));

		int ni = 0;
		foreach (Side s in new[] { Side.North, Side.South, Side.East, Side.West })
			BuildPerimeterWall(ctx, s, ref ni, 0, -1, null);

		// Void floor at the bottom, and the hole that kills on the way down
		ctx.Mesh("feat_void").FlatRect(-hw, -hd, hw, hd, voidY, true, 4);
		// A catch floor sits under the void mesh, with its top at voidY.
		ctx.Collider(new(0, voidY - 0.25f, 0), new(spec.W, 0.5f, spec.D));
		FatalHole hole = ctx.Child("FatalHole", Vector3.zero, null, 0).AddComponent<FatalHole>();
		// The hole covers exactly the pit footprint and reaches down to the void floor, 61.11 m
		// with this pitch.
		hole.Size = new Vector2(2 * pitHalfW, 2 * pitHalfD);
		hole.Depth = -voidY;
		hole.NoTeleport = true;
		// Below works out to -(2 × 4.85 + 0.5) = -10.2 m.
		ctx.Root.AddComponent<ChasmLightGate>().Below = -(2 * pitch + 0.5f);

		// Styles for the cut-away storeys: other biomes whose materials are loaded, and this one
		var styles = new List<ChasmStyle>();
		// These are candidate styles for the storeys: an L0 tile borrows L0D and any other tile
		// borrows L0. A candidate counts only when its biome is found and its wall and floor
		// materials are loaded.
		foreach (string id in new[] { "HOME", "OFF", "PR", bd.Id == "L0" ? "L0D" : "L0" })
		{
			BiomeDef other = BiomeLibrary.Find(id);
			if (other != null && MaterialLibrary.Has(other.WallKey) && MaterialLibrary.Has(other.FloorKey))
				styles.Add(ChasmStyle.Of(other));
		}
		// This biome's style takes the tile's own material keys instead of the biome defaults.
		ChasmStyle own = ChasmStyle.Of(bd);
		own.Wall = ctx.WallKey;
		own.Floor = ctx.FloorKey;
		own.Ceiling = ctx.CeilingKey;

		// A single draw from ctx.Rng seeds the chasm's own generator, so the tile generator
		// advances by exactly one value however many draws the sides make.
		var rng = new System.Random(ctx.Rng.Next());
		int lamps = 0, roomLights = 0, borrowed = 0;
		// below and belowDark are shared static state; clearing them first keeps geometry from an
		// earlier tile out of this one.
		below.Clear();
		belowDark.Clear();
		foreach (Side s in new[] { Side.North, Side.East, Side.South, Side.West })
			ChasmSide(ctx, s, rng, own, styles, ref lamps, ref roomLights, ref borrowed);

		// Empty builders are skipped. Each group is excluded from the NavMesh bake through
		// NavMeshModifier.ignoreFromBuild, so the pit geometry adds no walkable surface.
		GameObject BelowGroup(string name, Dictionary<string, MeshBuilder> meshes, string suffix)
		{
			GameObject group = ctx.Child(name, Vector3.zero);
			foreach (var kv in meshes)
			{
				if (kv.Value.IsEmpty) continue;
				GameObject go = ctx.Child("Mesh_" + kv.Key, Vector3.zero, group);
				go.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(kv.Value.ToMesh(ctx.Root.name + "_" + suffix + "_" + kv.Key));
				go.AddComponent<MeshRenderer>();
			}
			group.AddComponent<NavMeshModifier>().ignoreFromBuild = true;
			return group;
		}
		BelowGroup("ChasmBelow", below, "below");
		below.Clear();
		// The dark group gets ChasmNoGlow, and both dictionaries are cleared straight after they
		// are emitted.
		BelowGroup("ChasmBelowDark", belowDark, "belowdark").AddComponent<ChasmNoGlow>();
		belowDark.Clear();

		// Void walls from the bottom of the storeys down to the void floor
		float wallBottom = -12f * pitch - 0.3f;
		// The four panels line the pit's inset walls between wallBottom at -58.5 m and voidY at
		// -61.11 m, each facing into the pit.
		MeshBuilder voidWall = ctx.Mesh("feat_void");
		Geo.Panel(voidWall, new(-hw + Inset, 0, hd - Inset), new(hw - Inset, 0, hd - Inset), voidY, wallBottom, voidY, wallBottom, Vector3.back, 4, 0);
		Geo.Panel(voidWall, new(hw - Inset, 0, -hd + Inset), new(-hw + Inset, 0, -hd + Inset), voidY, wallBottom, voidY, wallBottom, Vector3.forward, 4, 0);
		Geo.Panel(voidWall, new(hw - Inset, 0, hd - Inset), new(hw - Inset, 0, -hd + Inset), voidY, wallBottom, voidY, wallBottom, Vector3.left, 4, 0);
		Geo.Panel(voidWall, new(-hw + Inset, 0, -hd + Inset), new(-hw + Inset, 0, hd - Inset), voidY, wallBottom, voidY, wallBottom, Vector3.right, 4, 0);

		// The trim and the speaker placement share one wall plan built from ctx.
		WallPlan plan = WallPlan.Build(ctx);
		TrimBuilder.Build(ctx, plan);
		FeatureFactory.ChasmSpeaker(ctx, plan);

		// AI nodes along the ledges
		float ledge = 2.2f;
		// Nodes go every 4 m, 2.2 m in from the walls: along north and south across the full
		// width, and along east and west only over the pit's depth, so the corners are not covered
		// twice.
		for (float x = -hw + 2f; x <= hw - 2f; x += 4f)
			foreach (float z in new[] { hd - ledge, -hd + ledge })
				AiNode(ctx, new(x, 0.3f, z));
		for (float z = -pitHalfD + 2f; z <= pitHalfD - 2f; z += 4f)
			foreach (float x in new[] { hw - ledge, -hw + ledge })
				AiNode(ctx, new(x, 0.3f, z));

		int si = 0;
		foreach (Vector3 p in new Vector3[] {
			new(-hw + 1.6f, 0, hd - 1.6f),
			new(hw - 1.6f, 0, -hd + 1.6f),
			new(hw - 1.6f, 0, 0),
			new(-6, 0, -hd + 1.6f),
		})
			ctx.Child("ScrapSpawn_" + si++ + "_General", p + Vector3.up * 0.2f, null, 0).AddComponent<RandomScrapSpawn>().itemSpawnRange = 0.8f;

		// The furniture count feeds only the summary log, which also reports the light and
		// borrowed-room counters that ChasmSide accumulated through its ref parameters.
		int furniture = ChasmLedgeFurniture(ctx);
		Plugin.Log.LogInfo(string.Format("[Chasm] {0}: {1} cut-away storeys to {2:0.0} m, pit {3:0} x {4:0} m, ",
				ctx.Root.name, ChasmStoreys, voidY, 2 * pitHalfW, 2 * pitHalfD)
			+ string.Format("{0} room light(s), {1} lamp light(s), {2} room(s) from elsewhere, {3} piece(s) of furniture on the ledge.",
				roomLights, lamps, borrowed, furniture));
	}
}
