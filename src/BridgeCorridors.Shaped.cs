using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
	static partial class BridgeCorridors
	{
		/// <summary>
		/// Builds a forced room between two doorways, shaped round what is already built there.
		/// False, with the reason in <paramref name="what"/>, when no shape fits.
		/// </summary>
		static bool TryShaped(
			Transform root, Candidate c, int index, List<Bounds> rooms, List<Vector3[]> built,
			RDoor da, RDoor db, RBox box,
			DunGen.Doorway style, DunGen.Doorway other, BiomeDef look,
			float yL, float ceil, System.Random rng, out string what)
		{
			what = null;
			float hw = 1.7f;
			float H = MaxDrop;
			// The band each cell is tested in: 0.4 m below the floor to 0.1 m above the ceiling.
			float mhL = yL - 0.4f, mhC = ceil + 0.10f;
			// The wall being dressed: its direction, its offset and where its texture starts
			Vector3 along = Vector3.zero, nudge = Vector3.zero;
			float uBase = 0f, uSign = 0f;

			RBox reg = new RBox();
			// Copied so growing the free sides leaves the caller's box as it was.
			for (int q = 0; q < 4; q++) { reg.V[q] = box.V[q]; reg.Fixed[q] = box.Fixed[q]; }
			// Grow every free side towards the largest room size, by at most four metres
			for (int s = 0; s < 4; s++)
				if (!reg.Fixed[s])
				{
					int back = (s + 2) % 4;
					float sgn = s < 2 ? -1f : 1f;
					// Sides are grown in order, so a max side sees the span already widened by its
					// opposite. A span at or beyond RoomMaxDim gives a negative need and that side
					// stays put.
					float need = RoomMaxDim - Mathf.Abs(reg.V[back] - reg.V[s]);
					reg.V[s] += sgn * Mathf.Max(0f, Mathf.Min(4f, need));
				}

			List<float> xs = Lines(0, 2), zs = Lines(1, 3);
			int nx = xs.Count - 1, nz = zs.Count - 1;
			// Fewer than five cells on an axis can never hold the 5x5 block the opening step
			// needs.
			if (nx < 5 || nz < 5) { what = "no shape round the way in fits"; return false; }
			bool[,] cand = new bool[nx, nz];
			for (int x = 0; x < nx; x++)
				for (int z = 0; z < nz; z++)
				{
					RBox s = new RBox();
					s.V[0] = xs[x]; s.V[1] = zs[z]; s.V[2] = xs[x + 1]; s.V[3] = zs[z + 1];
					cand[x, z] = BoxFits(s, mhL, mhC, rooms, built, c.A.Tile, c.B.Tile);
				}

			List<ValueTuple<int, int>> ma = Mouth(da), mb = Mouth(db);
			if (ma == null || mb == null) { what = "no shape round the way in fits"; return false; }
			// One blocked cell in front of either doorway fails the whole room.
			foreach (var m in ma)
				if (!cand[m.Item1, m.Item2]) { what = "something stands in front of a doorway"; return false; }
			foreach (var m in mb)
				if (!cand[m.Item1, m.Item2]) { what = "something stands in front of a doorway"; return false; }
			bool[,] shape = Reach(cand);

			// Open the shape: keep the cells that sit in a full 5x5 block, grow them back out,
			// add the doorway mouths and keep what is still reachable
			bool[,] keep = new bool[nx, nz];
			// A 5x5 erosion: cells within two of the grid's edge are never kept. The next loop
			// dilates by the same block, so any neck under five cells (2.5 m) wide disappears.
			for (int x = 0; x < nx; x++)
				for (int z = 0; z < nz; z++)
				{
					bool c5 = true;
					for (int i = x - 2; i <= x + 2 && c5; i++)
						for (int j = z - 2; j <= z + 2 && c5; j++)
							if (i < 0 || j < 0 || i >= nx || j >= nz || !shape[i, j]) c5 = false;
					keep[x, z] = c5;
				}
			bool[,] add = new bool[nx, nz];
			for (int x = 0; x < nx; x++)
				for (int z = 0; z < nz; z++)
					if (keep[x, z])
						for (int i = x - 2; i <= x + 2; i++)
							for (int j = z - 2; j <= z + 2; j++)
								if (i >= 0 && j >= 0 && i < nx && j < nz) add[i, j] = true;
			// The opening can erase a mouth narrower than five cells, so the mouths go back in
			// before reachability is taken again.
			foreach (var m in ma) add[m.Item1, m.Item2] = true;
			foreach (var m in mb) add[m.Item1, m.Item2] = true;
			shape = Reach(add);
			// Checked again after the opening, since removing narrow necks can cut the second
			// doorway off.
			foreach (var m in mb)
				if (!shape[m.Item1, m.Item2])
				{ what = "no way round between the doorways is wide enough"; return false; }

			int count = 0;
			for (int x = 0; x < nx; x++)
				for (int z = 0; z < nz; z++)
					if (shape[x, z]) count++;
			// Cells are 0.5 m square: 47 cells (11.75 m2) fail, 48 cells (12 m2) pass.
			if (count * 0.5f * 0.5f < 12f) { what = "the space round the way in is too small"; return false; }

			// Which shape it is, for the log
			int notches = 0;
			for (int i = 1; i < nx; i++)
				for (int j = 1; j < nz; j++)
				{
					// Three of the four cells round a grid corner being inside marks an inner
					// corner of the outline.
					int k = (Inside(i - 1, j - 1) ? 1 : 0) + (Inside(i, j - 1) ? 1 : 0)
					      + (Inside(i - 1, j) ? 1 : 0) + (Inside(i, j) ? 1 : 0);
					if (k == 3) notches++;
				}
			// A box has no inner corner, an L one, and a C, T or Z two; three or more counts as
			// irregular.
			string shapeName = notches == 0 ? "box" : notches == 2 ? "C/T/Z" : notches == 1 ? "L" : "irregular";

			// What the forced room is dressed as: the biome's own floor, ceiling, walls and trim,
			// with the wall height taken from the doorway's info marker where it has one
			float wallV = look == null ? RoomMinDim : look.Id == "PR" ? 2f : look.CeilingHeight;
			foreach (Transform t in style.transform)
				if (t.name.StartsWith("DoorInfo|"))
				{
					string[] f = t.name.Substring("DoorInfo|".Length).Split('|');
					// Invariant culture so a decimal point parses the same on every locale; values
					// of 0.01 or less keep the fallback.
					if (f.Length >= 3 && float.TryParse(f[2], NumberStyles.Float,
						    CultureInfo.InvariantCulture, out float vv) && vv > 0.01f)
						wallV = vv;
					// Only the first DoorInfo marker is read, whether or not its third field
					// parses.
					break;
				}
			float floorUv = look != null && look.FloorUvScale > 0 ? look.FloorUvScale : 2f;
			float ceilUv = look != null && look.CeilingUvScale > 0 ? look.CeilingUvScale
			       : look != null && look.CeilingTile > 0 ? 2f * look.CeilingTile : 1.2f;
			string floorKey = SurfaceKey(style, look != null ? look.FloorKey : null, false);
			string ceilKey = SurfaceKey(style, look != null ? look.CeilingKey : null, false);
			string wallKey = SurfaceKey(style, look != null ? look.WallKey : null, true);
			string trimKey = SurfaceKey(style, look != null ? look.TrimKey : null, false);
			bool noBase = look != null && (look.Id == "L0" || look.Id == "L0D" || look.Id == "PR");
			MeshBuilder floorMb = new MeshBuilder(), ceilMb = new MeshBuilder();
			MeshBuilder wall = new MeshBuilder(), trim = new MeshBuilder();

			// Floor and ceiling in strips (one run per row, then joined where the rows match)
			List<ValueTuple<int, int, int, int>> rag = new List<ValueTuple<int, int, int, int>>();
			Dictionary<ValueTuple<int, int>, int> col =
				new Dictionary<ValueTuple<int, int>, int>();
			for (int z = 0; z < nz; z++)
			{
				Dictionary<ValueTuple<int, int>, int> back =
					new Dictionary<ValueTuple<int, int>, int>();
				for (int x = 0; x < nx; x++)
				{
					if (!Inside(x, z)) continue;
					int x2 = x;
					while (x + 1 < nx && Inside(x + 1, z)) x++;
					int x1 = x;
					// Extends a strip only when the previous row had a run with exactly the same
					// ends. col is replaced each row, so a strip never spans a row gap. A strip is
					// first column, last column, first row, last row, all inclusive, hence the +1
					// when reading xs and zs.
					if (col.TryGetValue(ValueTuple.Create(x2, x1), out int i))
					{
						var v = rag[i];
						rag[i] = ValueTuple.Create(v.Item1, v.Item2, v.Item3, z);
						back[ValueTuple.Create(x2, x1)] = i;
					}
					else
					{
						rag.Add(ValueTuple.Create(x2, x1, z, z));
						back[ValueTuple.Create(x2, x1)] = rag.Count - 1;
					}
				}
				col = back;
			}
			foreach (var strip in rag)
			{
				float x0 = xs[strip.Item1], x1e = xs[strip.Item2 + 1];
				float z0 = zs[strip.Item3], z1e = zs[strip.Item4 + 1];
				Vector3 fa = InRoom(x0, yL, z0), fb = InRoom(x1e, yL, z0);
				Vector3 fc = InRoom(x1e, yL, z1e), fd = InRoom(x0, yL, z1e);
				SafeQuad(floorMb, fa, fb, fc, fd, Vector3.up, Luv(fa), Luv(fb), Luv(fc), Luv(fd));
				Vector3 up = Vector3.up * (ceil - yL);
				// Corners are wound the other way so the ceiling faces down.
				SafeQuad(ceilMb, fa + up, fd + up, fc + up, fb + up, Vector3.down, La(fa), La(fd), La(fc), La(fb));
			}

			// Doorways: each one is resized to what the room leaves it
			Dictionary<RDoor, ValueTuple<float, float, float>> kid =
				new Dictionary<RDoor, ValueTuple<float, float, float>>();
			foreach (RDoor door in new[] { da, db })
			{
				float dz = ceil - door.P.y - Tread, zMin = -hw - 0.2f, zMax = hw + 0.2f;
				// Each entry holds the opening's two ends along the door's local x and its height.
				kid[door] = DoorwaySizes.SizeOne(
					door.D, rng, dz, zMin, zMax, out float zn, out float zx, out float zu, false
				)
					? ValueTuple.Create(zn, zx, zu)
					: ValueTuple.Create(-hw, hw, H); // Not resized: the full opening
			}

			// The walls round the outside, each doorway cut out of the wall it is in
			List<ValueTuple<Vector3, Vector3, Vector3>> gills = new List<ValueTuple<Vector3, Vector3, Vector3>>(); // a, b, outward
			for (int i = 0; i <= nx; i++)
				for (int side = 0; side < 2; side++)
					for (int z = 0; z < nz;)
					{
						if (!Gap(z, i, side)) { z++; continue; }
						int z2 = z;
						for (; z + 1 < nz && Gap(z + 1, i, side); z++) { }
						gills.Add(ValueTuple.Create(
							InRoom(xs[i], 0f, zs[z2]), InRoom(xs[i], 0f, zs[z + 1]),
							side == 0 ? Vector3.right : Vector3.left
						));
						z++;
					}
			for (int j = 0; j <= nz; j++)
				for (int side = 0; side < 2; side++)
					for (int x = 0; x < nx;)
					{
						if (!GapX(x, j, side)) { x++; continue; }
						int x2 = x;
						for (; x + 1 < nx && GapX(x + 1, j, side); x++) { }
						gills.Add(ValueTuple.Create(
							InRoom(xs[x2], 0f, zs[j]), InRoom(xs[x + 1], 0f, zs[j]),
							side == 0 ? Vector3.forward : Vector3.back
						));
						x++;
					}
			float lens = 0f;
			ValueTuple<Vector3, Vector3, Vector3> longest = default;
			foreach (var g in gills)
			{
				Vector3 ra = g.Item1, rb = g.Item2, outward = g.Item3;
				Vector3 run = rb - ra;
				along = run.normalized;
				float len = Vector3.Distance(ra, rb);
				// Openings along it: this room's doorways at their new size
				List<ValueTuple<float, float, float, float>> hole =
					new List<ValueTuple<float, float, float, float>>();
				foreach (RDoor dd in new[] { da, db })
				{
					// Only doorways facing the wall's outward direction, within about 8 degrees,
					// and lying on its plane within 1 cm.
					if (Vector3.Dot(dd.F, outward) < 0.99f) continue;
					if (Mathf.Abs(Vector3.Dot(dd.P - ra, outward)) > 0.01f) continue;
					float xp = Vector3.Dot(Flat2(dd.P) - ra, along);
					// The whole opening width must lie on this run.
					if (xp - hw < -0.01f || xp + hw > len + 0.01f) continue;
					ValueTuple<float, float, float> sz = kid[dd];
					float lo = Vector3.Dot(Flat2(dd.D.transform.TransformPoint(new Vector3(sz.Item1, 0, 0))) - ra, along);
					float hi2 = Vector3.Dot(Flat2(dd.D.transform.TransformPoint(new Vector3(sz.Item2, 0, 0))) - ra, along);
					// Min and max because the door's local x may run either way along the wall.
					// The ends are clamped to the run, and the height is measured from the
					// doorway's own floor.
					hole.Add(ValueTuple.Create(Mathf.Max(0f, Mathf.Min(lo, hi2)), Mathf.Min(len, Mathf.Max(lo, hi2)), dd.P.y, dd.P.y + sz.Item3));
				}
				// Sorted by start so the pieces below run along the wall in order; s0 expects the
				// openings not to overlap.
				hole.Sort((x, y) => x.Item1.CompareTo(y.Item1));
				nudge = hole.Count > 0 ? outward * 0.003f : Vector3.zero; // Only where doorways set back

				// The texture runs along the wall on whichever axis it runs
				uBase = Mathf.Abs(along.x) > 0.5f ? ra.x : ra.z;
				uSign = Mathf.Abs(along.x) > 0.5f ? Mathf.Sign(along.x) : Mathf.Sign(along.z);

				float s0 = 0f;
				foreach (var h in hole)
				{
					// The wall up to the doorway, then below and above the opening
					WallPiece(s0, h.Item1, yL, ceil);
					WallSolid(s0, h.Item1);
					WallPiece(h.Item1, h.Item2, yL, h.Item3);
					WallPiece(h.Item1, h.Item2, h.Item4, ceil);
					s0 = h.Item2;
				}
				WallPiece(s0, len, yL, ceil);
				WallSolid(s0, len);
				// Only runs without a doorway count. lens stays 0 when every run has one, and the
				// wall lamp is then dropped.
				if (hole.Count == 0 && len > lens)
				{
					lens = len;
					longest = ValueTuple.Create(ra, rb, outward);
				}

				// A piece of this wall from s0 to s1 along it, y0 to y1 high, facing into the room.
				void WallPiece(float s0, float s1, float y0, float y1)
				{
					if (s1 - s0 < 0.005f || y1 - y0 < 0.005f) return;
					Vector3 p0 = ra + along * s0 + nudge, p1 = ra + along * s1 + nudge;
					float u0 = (uBase + uSign * s0) / 2f, u1 = (uBase + uSign * s1) / 2f;
					SafeQuad(wall, Bl(p0, y0), Bl(p0, y1), Bl(p1, y1), Bl(p1, y0), outward,
						new Vector2(u0, (y0 - yL) / wallV), new Vector2(u0, (y1 - yL) / wallV),
						new Vector2(u1, (y1 - yL) / wallV), new Vector2(u1, (y0 - yL) / wallV));
				}

				// The baseboard along a solid stretch of this wall; the plain looks have none.
				void WallSolid(float s0, float s1)
				{
					if (noBase || s1 - s0 < 0.05f) return;
					Vector3 a = Bl(ra + along * s0 + nudge, yL), b = Bl(ra + along * s1 + nudge, yL);
					Vector3 o = outward * 0.02f, h = Vector3.up * 0.135f;
					trim.Quad(a + o, a + o + h, b + o + h, b + o, outward, Vector2.zero, new Vector2(0f, 0.1f), new Vector2(1f, 0.1f), new Vector2(1f, 0f));
					trim.Quad(a + h, a + o + h, b + o + h, b + h, Vector3.up, Vector2.zero, new Vector2(0f, 0.02f), new Vector2(1f, 0.02f), new Vector2(1f, 0f));
				}
			}
			// A strip of floor into each doorway, just under the room's floor
			foreach (RDoor dd in new[] { da, db })
			{
				// 5 cm narrower than the opening on each side.
				Vector3 across = Vector3.Cross(Vector3.up, dd.F) * (hw - 0.05f);
				Vector3 lift = Vector3.down * 0.004f;
				Vector3 inside = -dd.F * L0RoomDim;
				Vector3 a0 = dd.P + across + lift, b0 = dd.P - across + lift;
				Vector3 c0 = dd.P - across + inside + lift, d0 = dd.P + across + inside + lift;
				SafeQuad(floorMb, a0, b0, c0, d0, Vector3.up, ApronUv(a0), ApronUv(b0), ApronUv(c0), ApronUv(d0));
			}

			int layer = UnityEngine.LayerMask.NameToLayer("Room");
			// NameToLayer returns -1 when no layer has that name, and 8 is used then.
			GameObject go = new GameObject("ForcedRoom_" + index) { layer = layer >= 0 ? layer : 8 };
			go.transform.SetParent(root, false);
			Part(go, floorKey, floorMb);
			Part(go, ceilKey, ceilMb);
			Part(go, wallKey, wall);
			Part(go, trimKey, trim);
			// The ambient floor marker, with its strength where the biome has one
			if (look != null && (look.Id == "L0" || AmbientFloor.StrengthFor(look.Id) != null))
			{
				Transform floor = new GameObject("BR_AmbientFloor").transform;
				floor.SetParent(go.transform, false);
				string k = AmbientFloor.StrengthFor(look.Id);
				if (k != null)
					new GameObject("Strength|" + k).transform.SetParent(floor, false);
			}

			// The floor collider, and a shell of walls and ceiling
			string tag = look != null ? look.FloorTag : null;
			GameObject collision = Det("Collision");
			collision.AddComponent<MeshCollider>().sharedMesh = OwnedMeshes.Own(collision,
				floorMb.ToMesh("BR_Room_Col_" + index));
			if (!string.IsNullOrEmpty(tag)) TileFactory.SafeTag(collision, tag);
			MeshBuilder shell = new MeshBuilder();
			shell.Append(wall, Matrix4x4.identity);
			shell.Append(ceilMb, Matrix4x4.identity);
			GameObject sh = Det("CollisionShell");
			sh.AddComponent<MeshCollider>().sharedMesh = OwnedMeshes.Own(sh,
				shell.ToMesh("BR_Room_Shell_" + index));

			// One part per strip, each with a slab under it
			List<Bounds> parts = new List<Bounds>();
			foreach (var q in rag)
			{
				Bounds b = new Bounds();
				b.SetMinMax(InRoom(xs[q.Item1], yL - Tread, zs[q.Item3]), InRoom(xs[q.Item2 + 1], ceil + 0.1f, zs[q.Item4 + 1]));
				parts.Add(b);
				GameObject floor = Det("FloorSlab");
				floor.transform.position = InRoom(b.center.x, yL - MinStraight, b.center.z);
				floor.AddComponent<BoxCollider>().size = new Vector3(b.size.x, Tread, b.size.z);
				if (!string.IsNullOrEmpty(tag)) TileFactory.SafeTag(floor, tag);
			}

			// Where the room's lights stand
			List<Vector3> lightsOver = new List<Vector3>();
			// Largest first: lights take the first two, and the ambience and RoomParts also read
			// this order.
			parts.Sort((x, y) => (y.size.x * y.size.z).CompareTo(x.size.x * x.size.z));
			Vector3 Room(Vector3 p, float h) => InRoom(p.x, h, p.z);
			bool row = look != null && look.NoCeilingLights;
			// Up to two lights, one over each of the two largest parts that are big enough
			int lit = 0, tried = 0;
			float cp = look != null ? look.CeilingTile : 0f;
			for (int k = 0; k < Mathf.Min(2, parts.Count); k++)
			{
				Bounds part = parts[k];
				// The first part needs 4 m2, the second 12 m2; a part skipped here counts in
				// neither lit nor tried.
				if (part.size.x * part.size.z < (k == 0 ? 4f : 12f))
					continue;
				tried++;
				Vector3 o = Room(part.center, yL);
				// Snap onto the ceiling's panel grid where the panel still fits the part
				if (cp > 0.05f && !row)
				{
					// Reached only when cp > 0.05, which needs look to be non-null, since cp is 0
					// without a biome. n and m are the lamp's half extents in x and z.
					float n = look.Panels == PanelShape.Strips ? cp : look.Panels == PanelShape.Square
							? Mathf.Max(cp / 2f, Mathf.Round(look.PanelSize / cp) * cp / 2f) : cp / 2f;
					float m = look.Panels == PanelShape.Strips ? cp / 2f : n;
					// Snaps the footprint's edge onto the panel grid, then shifts back by the half
					// extent. With cp 1.2, n 0.6 and o.x 3.1: round(2.5 / 1.2) = 2, so x becomes
					// 3.0.
					Vector3 snapped = InRoom(Mathf.Round((o.x - n) / cp) * cp + n, yL,
						Mathf.Round((o.z - m) / cp) * cp + m);
					if (snapped.x - n >= part.min.x + 0.2f && snapped.x + n <= part.max.x - 0.2f
						&& snapped.z - m >= part.min.z + 0.2f && snapped.z + m <= part.max.z - 0.2f)
						o = snapped;
				}
				double more = look != null && look.Id == "L0D" ? 0.4 : 0.75;
				// A light that loses this roll counts as tried but not lit.
				if (rng.NextDouble() > more) continue;
				Transform prefab = CeilingLight(style.Tile, row) ?? CeilingLight(other.Tile, row);
				// With no light prefab on either tile, no later part gets one either.
				if (prefab == null) break;
				GameObject li = UnityEngine.Object.Instantiate(prefab.gameObject, go.transform);
				li.name = "PoweredLight";
				if (row)
				{
					// No ceiling lights: one lamp beside the longest plain wall
					if (lens < 1f) { UnityEngine.Object.Destroy(li); continue; }
					Light beam = prefab.GetComponentInChildren<Light>(true);
					// The Light's offset inside its prefab, taken off so the Light itself, not the
					// root, lands on the spot.
					Vector3 beamAt = beam != null ? beam.transform.position - prefab.position : Vector3.zero;
					// Midpoint of the longest plain wall, 0.25 m along its outward vector.
					Vector3 at = (longest.Item1 + longest.Item2) / 2f + longest.Item3 * 0.25f;
					li.transform.position = InRoom(at.x, yL + DeckMaxDy, at.z) - beamAt;
				}
				else
				{
					// Hung from the ceiling, offset as in its own prefab
					Transform holder = prefab.parent;
					// Keeps the prefab's own offset from its parent; with no parent it hangs Clear
					// below the ceiling.
					Vector3 mouth = holder != null ? prefab.position - holder.position : Vector3.down * Clear;
					Vector3 at = InRoom(o.x, ceil - 0.03f, o.z);
					li.transform.SetPositionAndRotation(at + mouth, prefab.rotation);
				}
				// Forced rooms are dimmer, L0 rooms more so
				foreach (HDAdditionalLightData l in li.GetComponentsInChildren<HDAdditionalLightData>(true))
					l.lightDimmer *= 0.4f * (look != null && look.Id == "L0" ? L0RoomDim : 1f);
				li.SetActive(true);
				if (!row && look != null)
					CorridorFixture(go, look, InRoom(o.x, ceil, o.z),
						Vector3.right, Vector3.forward, Vector3.down, (p, y) => InRoom(p.x, ceil - y, p.z));
				lightsOver.Add(li.transform.position);
				lit++;
				if (row) break;
			}

			// Ambience over the largest part
			Bounds mini = parts.Count > 0 ? parts[0] : new Bounds(InRoom(xs[0], yL, zs[0]), Vector3.one);
			RoomAmbience(go, look, style.Tile,
				InRoom(mini.center.x, (yL + ceil) / 2f, mini.center.z),
				Mathf.Max(mini.size.x, mini.size.z),
				new Vector3(mini.size.x, ceil - yL + 0.4f, mini.size.z), ceil);

			// Walk path between the doorways, through the cells
			Dictionary<ValueTuple<int, int>, ValueTuple<int, int>> prev =
				new Dictionary<ValueTuple<int, int>, ValueTuple<int, int>>();
			// The middle mouth cell of each doorway starts and ends the search.
			ValueTuple<int, int> startCell = ma[ma.Count / 2], endCell = mb[mb.Count / 2];
			Queue<ValueTuple<int, int>> queue = new Queue<ValueTuple<int, int>>();
			queue.Enqueue(startCell);
			// The start is its own predecessor, which is what ends the walk back below.
			prev[startCell] = startCell;
			// Four-way breadth-first search, so the route is a shortest one in cells.
			while (queue.Count > 0)
			{
				var v = queue.Dequeue();
				if (v.Equals(endCell)) break;
				foreach (var d in new[] { ValueTuple.Create(1, 0), ValueTuple.Create(-1, 0), ValueTuple.Create(0, 1), ValueTuple.Create(0, -1) })
				{
					var w = ValueTuple.Create(v.Item1 + d.Item1, v.Item2 + d.Item2);
					if (!Inside(w.Item1, w.Item2) || prev.ContainsKey(w)) continue;
					prev[w] = v;
					queue.Enqueue(w);
				}
			}
			List<Vector3> route = new List<Vector3>();
			// When the end cell is not reached the route is empty, and the walk is just the two
			// doorway points.
			if (prev.ContainsKey(endCell))
			{
				var v = endCell;
				while (true)
				{
					route.Add(InRoom((xs[v.Item1] + xs[v.Item1 + 1]) / 2f, yL, (zs[v.Item2] + zs[v.Item2 + 1]) / 2f));
					if (v.Equals(startCell)) break;
					v = prev[v];
				}
			}
			route.Reverse();
			List<Vector3> walk = new List<Vector3> { da.P };
			for (int i = 0; i < route.Count; i++)
			{
				// Drops points where the direction does not change, keeping only corners; the
				// first and last cells always stay.
				if (i != 0 && i != route.Count - 1
					&& Vector3.Dot((route[i] - route[i - 1]).normalized,
					               (route[i + 1] - route[i]).normalized) >= 0.99f)
					continue;
				walk.Add(route[i]);
			}
			walk.Add(db.P);

			// What the room is furnished with, for the log
			List<string> found = new List<string>();
			HashSet<ValueTuple<int, int>> mouths = new HashSet<ValueTuple<int, int>>(ma);
			foreach (var m in mb) mouths.Add(m);
			// Solid blocks: area, bottom, top, and whether the top gets a cap
			List<ValueTuple<R2, float, float, bool>> solidsS = new List<ValueTuple<R2, float, float, bool>>();
			// Nothing hangs lower than this over the doorways
			float floorTop = yL + 2.8f;
			// At least 2.8 m above the floor, and 0.25 m above the top of each doorway opening.
			foreach (var kv in kid)
				floorTop = Mathf.Max(floorTop, kv.Key.P.y + kv.Value.Item3 + 0.25f);

			// Pillars, clear of the walls, the walk and the doorways
			if (Roll() < 0.35f)
			{
				int want = Roll() < 0.5f ? 1 : 2, got = 0;
				float half = Between(RoomMargin, 0.75f) / 2f;
				for (int tries = 0; tries < 30 && got < want; tries++)
				{
					Vector3 at = InRoom(Between(xs[0] + 1.1f, xs[nx] - 1.1f), yL, Between(zs[0] + 1.1f, zs[nz] - 1.1f));
					R2 pillar = new R2(at.x - half, at.z - half, at.x + half, at.z + half);
					R2 around = new R2(pillar.x0 - 0.6f, pillar.z0 - 0.6f, pillar.x1 + 0.6f, pillar.z1 + 0.6f);
					if (FitsRoom(around, false) && DistToWalk(walk, at) >= MinDrop + half
						&& !NearMouth(pillar, StairW) && !Blocked(pillar))
					{
						solidsS.Add(ValueTuple.Create(pillar, yL, ceil, false));
						got++;
					}
				}
				if (got > 0) found.Add(got == 1 ? "a pillar" : "two pillars");
			}

			// Partition walls in L0 rooms: off a wall or free-standing, full height or half height
			if (look != null && (look.Id == "L0" || look.Id == "L0D") && Roll() < Tread)
			{
				int want = Roll() < 0.6f ? 1 : 2, got = 0;
				for (int tries = 0; tries < 40 && got < want; tries++)
				{
					float len = Between(1.6f, MaxDrop), thick = MinStraight;
					R2 part;
					if (Roll() < 0.7f && gills.Count > 0)
					{
						var g = gills[rng.Next(gills.Count)];
						float glen = Vector3.Distance(g.Item1, g.Item2);
						// The foot must stay 1.2 m from each end of the run.
						if (glen < 3f) continue;
						Vector3 dir = (g.Item2 - g.Item1).normalized;
						Vector3 foot = g.Item1 + dir * Between(1.2f, glen - 1.2f);
						Vector3 tip = foot + g.Item3 * len;
						Vector3 side = Vector3.Cross(Vector3.up, g.Item3) * (thick / 2f);
						// The bounds of all four corners, taken in two passes.
						part = new R2(Mathf.Min(foot.x - side.x, tip.x + side.x), Mathf.Min(foot.z - side.z, tip.z + side.z),
							Mathf.Max(foot.x - side.x, tip.x + side.x), Mathf.Max(foot.z - side.z, tip.z + side.z));
						part = new R2(Mathf.Min(part.x0, Mathf.Min(foot.x + side.x, tip.x - side.x)),
							Mathf.Min(part.z0, Mathf.Min(foot.z + side.z, tip.z - side.z)),
							Mathf.Max(part.x1, Mathf.Max(foot.x + side.x, tip.x - side.x)),
							Mathf.Max(part.z1, Mathf.Max(foot.z + side.z, tip.z - side.z)));
					}
					else
					{
						Vector3 mid = InRoom(Between(xs[0] + 2f, xs[nx] - 2f), 0f, Between(zs[0] + 2f, zs[nz] - 2f));
						part = Roll() < 0.5f
							? new R2(mid.x - len / 2f, mid.z - thick / 2f, mid.x + len / 2f, mid.z + thick / 2f)
							: new R2(mid.x - thick / 2f, mid.z - len / 2f, mid.x + thick / 2f, mid.z + len / 2f);
					}
					if (!FitsRoom(part, false) || NearMouth(part, 1.2f)) continue;
					bool onWalk = false;
					// Five samples from one corner of the footprint to the other; any one within
					// 1.3 m of the walk rejects it.
					for (int k = 0; k <= 4 && !onWalk; k++)
						if (DistToWalk(walk, InRoom(Mathf.Lerp(part.x0, part.x1, k / 4f), yL,
							    Mathf.Lerp(part.z0, part.z1, k / 4f))) < 1.3f)
							onWalk = true;
					if (onWalk) continue;
					float height = new[] { 1.2f, 1.7f, 2.3f, 99f }[rng.Next(4)];
					// 99 stands for full height, and any height leaving under 0.4 m to the ceiling
					// goes full height too. Anything lower gets a cap.
					float top = height > 50f || yL + height > ceil - 0.4f ? ceil : yL + height;
					// Only full-height partitions go through Blocked.
					if (top >= ceil && Blocked(part)) continue;
					solidsS.Add(ValueTuple.Create(part, yL, top, top < ceil - 0.01f));
					got++;
				}
				if (got > 0) found.Add(got == 1 ? "a partition wall" : "two partition walls");
			}

			// Pilasters along one or two plain walls
			if (Roll() < 0.35f && gills.Count > 0)
			{
				float width = Between(0.35f, L0RoomDim), depth = Between(Clear, 0.35f);
				int got = 0;
				int walls = Roll() < 0.5f ? 2 : 1;
				for (int wi = 0; wi < walls; wi++)
				{
					var g = gills[rng.Next(gills.Count)];
					float glen = Vector3.Distance(g.Item1, g.Item2);
					Vector3 dir = (g.Item2 - g.Item1).normalized;
					int n = 2 + rng.Next(3);
					for (int k = 0; k < n; k++)
					{
						// Two to four pilasters, evenly spaced along the run and jittered.
						float pos = glen * (k + 1) / (n + 1) + Between(-0.3f, Tread);
						if (pos - width / 2f < Tread || pos + width / 2f > glen - Tread) continue;
						Vector3 p0 = g.Item1 + dir * (pos - width / 2f);
						Vector3 p1 = g.Item1 + dir * (pos + width / 2f) + g.Item3 * depth;
						R2 pilaster = new R2(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z), Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z));
						if (!FitsRoom(pilaster, false) || NearMouth(pilaster, Tread)
							|| DistToWalk(walk, pilaster.Centre(yL)) < 0.9f || Blocked(pilaster))
							continue;
						bool byDoor = false;
						foreach (RDoor dd in new[] { da, db })
							if (Vector3.Distance(Flat2(dd.P), Flat2(pilaster.Centre(0f))) < hw + 1f) byDoor = true;
						if (byDoor) continue;
						solidsS.Add(ValueTuple.Create(pilaster, yL, ceil, false));
						got++;
					}
				}
				if (got > 0) found.Add(got + " pilaster(s)");
			}

			// A soffit along one wall, above anything it would cut into
			float deep = Mathf.Max(floorTop, ceil - Between(0.35f, 1f));
			// The soffit's underside never comes below floorTop, and it needs at least 0.2
			// of height.
			if (Roll() < 0.25f && gills.Count > 0 && ceil - deep >= 0.2f)
			{
				var g = gills[rng.Next(gills.Count)];
				float reach = Between(0.4f, 1.3f);
				Vector3 tip = g.Item2 + g.Item3 * reach;
				R2 soffit = new R2(Mathf.Min(g.Item1.x, tip.x), Mathf.Min(g.Item1.z, tip.z), Mathf.Max(g.Item1.x, tip.x), Mathf.Max(g.Item1.z, tip.z));
				bool free = true;
				// Only a capped solid whose top reaches within 5 cm of the soffit's underside
				// stands in its way.
				foreach (var sb in solidsS)
					if (sb.Item1.Hits(soffit, 0.05f) && sb.Item3 > deep - 0.05f && sb.Item4) free = false;
				if (FitsRoom(soffit, true) && free && !Blocked(soffit))
				{
					solidsS.Add(ValueTuple.Create(soffit, deep, ceil, false));
					found.Add("soffit");
				}
			}

			// Ceiling beams across the largest strip, only where both ends meet a wall
			float beamLow = Mathf.Max(floorTop, ceil - Between(Tread, 0.7f));
			if (Roll() < 0.22f && rag.Count > 0 && ceil - beamLow >= 0.2f)
			{
				var big = rag[0];
				// Area counted in cells; the first strip wins a tie.
				foreach (var st in rag)
					if ((st.Item2 - st.Item1 + 1) * (st.Item4 - st.Item3 + 1) > (big.Item2 - big.Item1 + 1) * (big.Item4 - big.Item3 + 1))
						big = st;
				float bx0 = xs[big.Item1], bx1 = xs[big.Item2 + 1];
				float bz0 = zs[big.Item3], bz1 = zs[big.Item4 + 1];
				// Beams run across the strip's shorter side.
				bool acrossX = bx1 - bx0 <= bz1 - bz0;
				float beamW = Between(0.25f, 0.6f);
				int want = 1 + rng.Next(3), got = 0;
				for (int k = 0; k < want; k++)
				{
					float at = acrossX ? Mathf.Lerp(bz0, bz1, (k + 1f) / (want + 1f)) : Mathf.Lerp(bx0, bx1, (k + 1f) / (want + 1f));
					at += Between(-0.4f, 0.4f);
					R2 beam = acrossX ? new R2(bx0, at - beamW / 2f, bx1, at + beamW / 2f) : new R2(at - beamW / 2f, bz0, at + beamW / 2f, bz1);
					// Both ends must meet the outside: the strip ends on the grid's edge or beside
					// a cell outside the shape.
					bool walled = acrossX
						? (big.Item1 == 0 || !Inside(big.Item1 - 1, CellZ(at))) && (big.Item2 == nx - 1 || !Inside(big.Item2 + 1, CellZ(at)))
						: (big.Item3 == 0 || !Inside(CellX(at), big.Item3 - 1)) && (big.Item4 == nz - 1 || !Inside(CellX(at), big.Item4 + 1));
					if (!walled || Blocked(beam)) continue;
					bool free = true;
					// Only capped solids stop a beam.
					foreach (var sb in solidsS)
						if (sb.Item1.Hits(beam, 0.05f) && sb.Item4) free = false;
					if (!free) continue;
					solidsS.Add(ValueTuple.Create(beam, beamLow, ceil, false));
					got++;
				}
				if (got > 0) found.Add(got == 1 ? "a ceiling beam" : got + " ceiling beams");
			}

			// The solids' faces, undersides, caps and colliders
			MeshBuilder solidWalls = new MeshBuilder(), solidUnder = new MeshBuilder(), caps = new MeshBuilder();
			foreach (var sb in solidsS)
			{
				R2 r = sb.Item1;
				float y0 = sb.Item2, y1 = sb.Item3;
				bool capped = sb.Item4;
				Vector3 p00 = InRoom(r.x0, 0f, r.z0), p10 = InRoom(r.x1, 0f, r.z0);
				Vector3 p11 = InRoom(r.x1, 0f, r.z1), p01 = InRoom(r.x0, 0f, r.z1);
				foreach (var e in new[]
				{
					ValueTuple.Create(p00, p10, Vector3.back), ValueTuple.Create(p10, p11, Vector3.right),
					ValueTuple.Create(p11, p01, Vector3.forward), ValueTuple.Create(p01, p00, Vector3.left)
				})
				{
					// u is the position along the face, halved so the texture repeats every 2 m; v
					// repeats every wallV metres above the floor.
					float uA = Vector3.Dot(e.Item1, Vector3.Cross(Vector3.up, e.Item3));
					float uB = Vector3.Dot(e.Item2, Vector3.Cross(Vector3.up, e.Item3));
					SafeQuad(solidWalls, Room(e.Item1, y0), Room(e.Item1, y1), Room(e.Item2, y1), Room(e.Item2, y0), e.Item3,
						new Vector2(uA / 2f, (y0 - yL) / wallV), new Vector2(uA / 2f, (y1 - yL) / wallV),
						new Vector2(uB / 2f, (y1 - yL) / wallV), new Vector2(uB / 2f, (y0 - yL) / wallV));
				}
				// Only solids that start above the floor, soffits and beams, get an underside.
				if (y0 > yL + 0.01f)
					SafeQuad(solidUnder, Room(p00, y0), Room(p10, y0), Room(p11, y0), Room(p01, y0), Vector3.down,
						UnderUv(p00), UnderUv(p10), UnderUv(p11), UnderUv(p01));
				// The cap is 5 cm thick and 2 cm wider than the solid on each side.
				if (capped)
					caps.SolidBox(r.Centre(y1 + 0.025f), new Vector3(r.x1 - r.x0 + 0.04f, 0.05f, r.z1 - r.z0 + 0.04f), 0f, 1f, true, false);
				GameObject detail = Det("Detail");
				detail.transform.position = r.Centre((y0 + y1) / 2f);
				detail.AddComponent<BoxCollider>().size = r.Size(y1 - y0);
			}
			Part(go, wallKey, solidWalls);
			Part(go, ceilKey, solidUnder);
			Part(go, FeatureFactory.RailKey(look != null ? look.Id : null), caps);

			// Furniture in the largest strip, round the solids
			if (rag.Count > 0)
			{
				var big = rag[0];
				foreach (var st in rag)
					if ((st.Item2 - st.Item1 + 1) * (st.Item4 - st.Item3 + 1) > (big.Item2 - big.Item1 + 1) * (big.Item4 - big.Item3 + 1))
						big = st;
				RBox ctx = new RBox();
				ctx.V[0] = xs[big.Item1];
				ctx.V[1] = zs[big.Item3];
				ctx.V[2] = xs[big.Item2 + 1];
				ctx.V[3] = zs[big.Item4 + 1];
				List<R2> cur = new List<R2>();
				foreach (var sb in solidsS) cur.Add(sb.Item1);
				int pieces = FurnitureFor(go, ctx, look, SpecOf(style.Tile), yL, rng, new List<R2>(), FurnitureFits, walk, cur, index);
				if (pieces > 0) found.Add(pieces == 1 ? "a piece of furniture" : pieces + " pieces of furniture");
			}

			// The way through, tagged the same as every corridor's
			try { GameObject pn = new GameObject("AINode") { tag = "AINode" };
				Nodes.Add(pn);
				pn.transform.SetParent(go.transform, false);
				// The middle of the route, or the centre of the largest part when there is no
				// route, raised by 0.2.
				pn.transform.position = (route.Count > 0 ? route[route.Count / 2]
					: mini.center) + Vector3.up * 0.2f; } catch (UnityEngine.UnityException) { }
			Join(c.A, c.B);
			Vector3[] span = walk.ToArray();
			// Each end sits 2 m back against its doorway's flattened forward.
			Built.Add(ValueTuple.Create(root, span,
				c.A.transform.position - Flat(c.A.transform.forward) * 2f,
				c.B.transform.position - Flat(c.B.transform.forward) * 2f));
			Spans.Add(ValueTuple.Create(span, c.A.Tile, c.B.Tile));
			ForcedCulling.Register(go, new[] { c.A.Tile, c.B.Tile });
			Bounds outer = new Bounds();
			outer.SetMinMax(InRoom(xs[0], yL - Tread, zs[0]),
				InRoom(xs[nx], ceil + 0.10f, zs[nz]));
			// Indexed by the Spans entry just added, so this must stay after Spans.Add.
			RoomBoxes[Spans.Count - 1] = outer;
			RoomParts[Spans.Count - 1] = new List<Bounds>(parts);
			foreach (Bounds p in parts)
			{
				Bounds shrunk = p;
				// Bounds.Expand takes the change in total size, so each face moves in by 0.12 m.
				shrunk.Expand(-0.24f); // Later rooms may come a little closer than the walls
				rooms.Add(shrunk);
			}
			// A doorway counts as resized when its opening ends at least 0.3 m under H.
			what = $"forced room, {shapeName}-shaped round what was in the way ({count * 0.5f * 0.5f:0} m2 in {xs[nx] - xs[0]:0.0} x {zs[nz] - zs[0]:0.0} m), ceiling {ceil - yL:0.0} m, level, {kid.Count(q => q.Value.Item3 < H - 0.3f)} doorway(s) resized; {(found.Count == 0 ? "bare" : string.Join(", ", found))}; "
				+ $"{lit} of {tried} light(s) on, dressed as {style.Tile.name.Replace("(Clone)", "")}";
			return true;

			// The grid lines of the grown box along one axis, about 0.5 m apart.
			List<float> Lines(int lo, int hi) => Ladder(reg.V[lo], reg.V[hi], reg.Fixed[hi]);

			// The row of cells just inside the box in front of a doorway, across its width.
			List<ValueTuple<int, int>> Mouth(RDoor d)
			{
				var cells = new List<ValueTuple<int, int>>();
				bool spansX = d.Edge == 0 || d.Edge == 2;
				for (int x = 0; x < nx; x++)
					for (int z = 0; z < nz; z++)
					{
						float cx = (xs[x] + xs[x + 1]) / 2f, cz = (zs[z] + zs[z + 1]) / 2f;
						float acrossD = spansX ? cx - d.P.x : cz - d.P.z, depth = spansX ? cz - d.P.z : cx - d.P.x;
						if (Mathf.Abs(acrossD) < hw && Mathf.Abs(depth) < 0.6f) cells.Add(ValueTuple.Create(x, z));
					}
				return cells.Count > 0 ? cells : null;
			}

			// The open cells reached from the first doorway's mouth, four ways.
			bool[,] Reach(bool[,] open)
			{
				var seen = new bool[nx, nz];
				var todo = new Queue<ValueTuple<int, int>>();
				foreach (var m in ma)
					if (open[m.Item1, m.Item2] && !seen[m.Item1, m.Item2]) { seen[m.Item1, m.Item2] = true; todo.Enqueue(m); }
				while (todo.Count > 0)
				{
					var v = todo.Dequeue();
					foreach (var d in new[] { ValueTuple.Create(1, 0), ValueTuple.Create(-1, 0), ValueTuple.Create(0, 1), ValueTuple.Create(0, -1) })
					{
						int x = v.Item1 + d.Item1, z = v.Item2 + d.Item2;
						if (x < 0 || z < 0 || x >= nx || z >= nz || !open[x, z] || seen[x, z]) continue;
						seen[x, z] = true;
						todo.Enqueue(ValueTuple.Create(x, z));
					}
				}
				return seen;
			}

			bool Inside(int i, int j) => i >= 0 && j >= 0 && i < nx && j < nz && shape[i, j];
			Vector3 InRoom(float x, float y, float z) => new Vector3(x, y, z);
			Vector2 Luv(Vector3 p) => new Vector2(p.x / floorUv, p.z / floorUv);
			Vector2 La(Vector3 p) => new Vector2(p.x / ceilUv, p.z / ceilUv);
			Vector2 ApronUv(Vector3 p) => Luv(p);
			Vector2 UnderUv(Vector3 p) => La(p);

			// A wall on grid line i beside row z: side 0 has the room on its +x side, side 1 on its -x side.
			bool Gap(int z, int i, int side) => side == 0 ? Inside(i, z) && !Inside(i - 1, z) : Inside(i - 1, z) && !Inside(i, z);
			// A wall on grid line j beside column x: side 0 has the room on its +z side, side 1 on its -z side.
			bool GapX(int x, int j, int side) => side == 0 ? Inside(x, j) && !Inside(x, j - 1) : Inside(x, j - 1) && !Inside(x, j);

			// A child of the room for a collider.
			GameObject Det(string name)
			{
				var child = new GameObject(name) { layer = go.layer };
				child.transform.SetParent(go.transform, false);
				return child;
			}

			float Roll() => (float)rng.NextDouble();
			float Between(float a, float b) => Mathf.Lerp(a, b, Roll());

			// q stands on cells of the room only, and off the doorways' mouths unless it hangs high.
			bool FitsRoom(R2 q, bool high)
			{
				if (q.x0 < xs[0] || q.z0 < zs[0] || q.x1 > xs[nx] || q.z1 > zs[nz]) return false;
				for (int x = 0; x < nx; x++)
					for (int z = 0; z < nz; z++)
						if (xs[x + 1] > q.x0 && xs[x] < q.x1 && zs[z + 1] > q.z0 && zs[z] < q.z1
							&& (!Inside(x, z) || (!high && mouths.Contains(ValueTuple.Create(x, z))))) return false;
				return true;
			}

			// The level distance from p to the walk path.
			float DistToWalk(List<Vector3> path, Vector3 p)
			{
				float best = float.MaxValue;
				for (int i = 0; i + 1 < path.Count; i++)
				{
					Vector3 a = Flat2(path[i]), ab = Flat2(path[i + 1]) - a;
					float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(Flat2(p) - a, ab) / ab.sqrMagnitude);
					best = Mathf.Min(best, Vector3.Distance(Flat2(p), a + ab * t));
				}
				return best;
			}

			// Whether q, grown by pad, reaches the metre in front of either doorway's opening.
			bool NearMouth(R2 q, float pad)
			{
				foreach (RDoor dd in new[] { da, db })
				{
					Vector3 side = Vector3.Cross(Vector3.up, dd.F) * hw, a = dd.P - side, b = dd.P + side + dd.F;
					if (new R2(a.x, a.z, b.x, b.z).Hits(q, pad)) return true;
				}
				return false;
			}

			// Whether a light hangs within 0.3 m of q.
			bool Blocked(R2 q) => lightsOver.Exists(l => l.x > q.x0 - 0.3f && l.x < q.x1 + 0.3f && l.z > q.z0 - 0.3f && l.z < q.z1 + 0.3f);

			int CellX(float x) { int i = 0; while (i < nx - 1 && xs[i + 1] <= x) i++; return i; }
			int CellZ(float z) { int j = 0; while (j < nz - 1 && zs[j + 1] <= z) j++; return j; }
		}
	}
}
