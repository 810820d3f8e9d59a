using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Bridged geometry between the level's tiles: two doorways a few metres apart get a
/// little room or a raised deck built between them, with lights and wall materials taken from
/// the tiles they join, and the join recorded in NeighbourOpenings.Links.</summary>
internal static partial class BridgeCorridors
{
	internal static bool InRoom(int s, Vector3 p)
	{
		// The point must lie inside the overall box and, when parts are listed for that bridge,
		// inside at least one of them.
		if (!RoomBoxes.TryGetValue(s, out Bounds box) || !box.Contains(p)) return false;
		if (!RoomParts.TryGetValue(s, out List<Bounds> parts)) return true;
		foreach (var q in parts) if (q.Contains(p)) return true;
		return false;
	}
	/// <summary>The end tiles of every bridge a point lies in or beside, plus the end tile
	/// nearest to the point.</summary>
	internal static List<Tile> EndsAt(Vector3 p, out Tile nearest)
	{
		// The returned list is a shared buffer that is cleared on the next call, so callers must
		// copy it if they need to keep it.
		List<Tile> ends = endsBuf;
		ends.Clear();
		nearest = null;
		float best = float.MaxValue;
		for (int i = 0; i < Spans.Count; i++)
		{
			var (path, ta, tb) = Spans[i];
			if (path == null || path.Length < 2 || ta == null || tb == null) continue;
			bool inRoom = InRoom(i, p);
			// The centreline test only runs when the room boxes miss the point.
			if (!inRoom) for (int j = 0; j + 1 < path.Length && !inRoom; j++)
			{
				// near the path's centreline: 2.3 m to the side, from 0.6 m below to 4.6 m above
				var d = path[j]; var dn = (path[j + 1] - d); float t = dn.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - d, dn) / dn.sqrMagnitude);
				Vector3 cl = d + dn * t, f = p - cl;
				float fy = f.y; f.y = 0f;
				inRoom = f.magnitude <= 2.3f && fy > -0.6f && fy < 4.6f;
			}
			// Each end tile is added once across all bridges; nearest stays null when no bridge
			// holds the point.
			if (inRoom)
				foreach (var (tl, ep) in new[] { (ta, path[0]), (tb, path[path.Length - 1]) })
				{
					if (!ends.Contains(tl)) ends.Add(tl);
					float sq = (ep - p).sqrMagnitude;
					// Distance is measured to the path end belonging to that tile, not to the tile
					// itself.
					if (sq < best) { best = sq; nearest = tl; }
				}
		}
		return ends;
	}

	/// <summary>Makes `to` e's ConnectedDoorway, moves e to its tile's used doorways, hides its
	/// blockers and shows its connectors, and records the Links pair in both directions - also
	/// with the tile `to` was already connected to.</summary>
	private static void JoinExtra(Doorway e, Doorway to)
	{
		void Link(Tile x, Tile y)
		{
			if (!NeighbourOpenings.Links.TryGetValue(x, out var l)) NeighbourOpenings.Links[x] = l = new List<Tile>();
			if (!l.Contains(y)) l.Add(y);
		}
		Connected.SetValue(e, to);
		// Removing and then adding only when absent keeps repeated joins from duplicating the
		// doorway.
		e.Tile.UnusedDoorways.Remove(e);
		if (!e.Tile.UsedDoorways.Contains(e)) e.Tile.UsedDoorways.Add(e);
		foreach (var g in e.BlockerSceneObjects) if (g != null) g.SetActive(false);
		foreach (var g in e.ConnectorSceneObjects) if (g != null) g.SetActive(true);
		Link(e.Tile, to.Tile); Link(to.Tile, e.Tile);
		// This is read after e is connected, and to's own connection is left as it was, so e's
		// tile is also linked to the tile on the far side of `to`.
		var back = to.ConnectedDoorway;
		if (back != null && back.Tile != null) { Link(e.Tile, back.Tile); Link(back.Tile, e.Tile); }
	}
	/// <summary>The index into RBox.V that a doorway on the given edge pins.</summary>
	private static int BoundIdx(int edge) => edge == 2 ? 3 : edge == 1 ? 2 : edge == 0 ? 1 : 0;

	/// <summary>A doorway facing along a world axis, with the box edge it sits on; null when skewed.</summary>
	private static RDoor AxisDoor(Doorway d)
	{
		Vector3 f = Flat(d.transform.forward);
		var door = new RDoor { D = d, P = d.transform.position };
		// A flattened forward component above 0.98 counts as aligned with that axis.
		if (Mathf.Abs(f.x) > 0.98f) { door.F = new Vector3(Mathf.Sign(f.x), 0f, 0f); door.Edge = f.x > 0f ? 3 : 1; }
		else if (Mathf.Abs(f.z) > 0.98f) { door.F = new Vector3(0f, 0f, Mathf.Sign(f.z)); door.Edge = f.z > 0f ? 0 : 2; }
		else return null;
		return door;
	}
	/// <summary>Fits r's sides around both doorways: each doorway pins the side it sits on, the
	/// other axis spans 2.25 m either side of the doorways, padded to RoomMinDim. False when the
	/// pins clash, a pinned pair is under 3 m apart or doesn't hold the doorways, or a side
	/// grows past RoomMaxDim.</summary>
	private static bool SolveBox(RDoor a, RDoor b, RBox r)
	{
		const float half = 2.25f;
		foreach (var door in new[] { a, b })
		{
			int idx = BoundIdx(door.Edge);
			float v = door.Edge == 0 || door.Edge == 2 ? door.P.z : door.P.x;
			// A side pinned by the first doorway must agree with the second within 3 cm, so two
			// doorways on the same side must be in line.
			if (r.Fixed[idx] && Mathf.Abs(r.V[idx] - v) > 0.03f) return false;
			r.V[idx] = v; r.Fixed[idx] = true;
		}
		float[] lo = { float.MaxValue, float.MaxValue }, hi = { float.MinValue, float.MinValue };
		foreach (var door in new[] { a, b })
		{
			// A doorway on a z side (edge 0 or 2) spans along x. For example, doorways at x = 10
			// and x = 12 on edge 0 give 7.75 to 14.25, which is 6.5 m.
			int ax = door.Edge == 0 || door.Edge == 2 ? 0 : 1;
			float v = ax == 0 ? door.P.x : door.P.z;
			lo[ax] = Mathf.Min(lo[ax], v - half);
			hi[ax] = Mathf.Max(hi[ax], v + half);
		}
		for (int ax = 0; ax < 2; ax++)
		{
			int iMin = ax, iMax = ax + 2;
			bool any = lo[ax] <= hi[ax];
			if (r.Fixed[iMin] && r.Fixed[iMax])
			{
				if (r.V[iMax] - r.V[iMin] < 3f) return false;
				if (any && (lo[ax] < r.V[iMin] - 0.01f || hi[ax] > r.V[iMax] + 0.01f)) return false;
			}
			else if (r.Fixed[iMin])
			{
				if (any && lo[ax] < r.V[iMin] - 0.01f) return false;
				// The free side goes to whichever is farther: the end of the doorway span or the
				// pinned side plus RoomMinDim.
				r.V[iMax] = Mathf.Max(any ? hi[ax] : float.MinValue, r.V[iMin] + RoomMinDim);
			}
			else if (r.Fixed[iMax])
			{
				if (any && hi[ax] > r.V[iMax] + 0.01f) return false;
				r.V[iMin] = Mathf.Min(any ? lo[ax] : float.MaxValue, r.V[iMax] - RoomMinDim);
			}
			else
			{
				if (!any) return false;
				r.V[iMin] = lo[ax]; r.V[iMax] = hi[ax];
				float pad = RoomMinDim - (r.V[iMax] - r.V[iMin]);
				// Any shortfall below RoomMinDim is split equally between the two sides, so the
				// span stays centred.
				if (pad > 0f) { r.V[iMin] -= pad / 2f; r.V[iMax] += pad / 2f; }
			}
			if (r.V[iMax] - r.V[iMin] > RoomMaxDim) return false;
		}
		return true;
	}
	private static bool RoomCandidate(Doorway a, Doorway b)
	{
		RDoor da = AxisDoor(a), db = AxisDoor(b);
		if (da == null || db == null) return false;
		if (Mathf.Abs(da.P.y - db.P.y) > MaxRoomDy) return false;
		// The fitted box is thrown away; this only checks that a box can be fitted.
		return SolveBox(da, db, new RBox());
	}
	/// <summary>Overlap with positive volume: touching faces don't count.</summary>
	private static bool Strict(Bounds a, Bounds b) =>
		a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y && a.min.z < b.max.z && b.min.z < a.max.z;
	/// <summary>Whether the box between yBot and yTop stays out of the other rooms, out of the
	/// inner part of its own end tiles, and 2.2 m clear of every path already built.</summary>
	private static bool BoxFits(RBox r, float yBot, float yTop, List<Bounds> rooms, List<Vector3[]> built, Tile ta, Tile tb)
	{
		var box = new Bounds();
		// The box is shrunk 6 cm on every side so that walls flush with a neighbour don't count as
		// overlapping it.
		box.SetMinMax(new Vector3(r.V[0] + 0.06f, yBot, r.V[1] + 0.06f), new Vector3(r.V[2] - 0.06f, yTop, r.V[3] - 0.06f));
		bool Hit(Tile t)
		{
			if (t == null) return false;
			Bounds inner = t.Bounds;
			inner.Expand(-0.7f);
			return Strict(box, inner);
		}
		// Rooms are skipped by exact Bounds equality, so this 0.24 m shrink must match the one
		// used when the rooms list was built.
		Bounds ownA = ta != null ? ta.Bounds : default, ownB = tb != null ? tb.Bounds : default;
		ownA.Expand(-0.24f); ownB.Expand(-0.24f);
		foreach (var room in rooms)
		{
			if (ta != null && room == ownA) continue;
			if (tb != null && room == ownB) continue;
			if (Strict(box, room)) return false;
		}
		// End tiles are tested only against their interior shrunk by 0.7 m, so the box may reach
		// into a tile's outer rim.
		if (Hit(ta) || Hit(tb)) return false;
		foreach (var path in built)
			foreach (var q in path)
				if (q.x > r.V[0] - 2.2f && q.x < r.V[2] + 2.2f && q.z > r.V[1] - 2.2f && q.z < r.V[3] + 2.2f && q.y > yBot - 1f && q.y < yTop) return false;
		return true;
	}
	/// <summary>A seeded 40% roll per doorway pair: the same map seed builds the same rooms.</summary>
	private static bool RoomRoll(Candidate c)
	{
		int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
		Vector3 a = c.A.transform.position, b = c.B.transform.position;
		// The position weights differ between A and B, so swapping the pair can change the result.
		// With no StartOfRound the seed is 0.
		return new System.Random(seed ^ 21233 ^ Mathf.RoundToInt(a.x * 7f + a.z * 13f + b.x * 17f + b.z * 3f + a.y * 5f)).NextDouble() < 0.4f;
	}

	/// <summary>Plans a raised half for the high doorway's side of the room: a deck along its edge
	/// and a ramp down to yL at one end or the other, kept clear of the low zone, with its rails
	/// and the walk points that prove it. False when the rise or the room doesn't allow it.</summary>
	private static bool PlanDeck(RBox r, RDoor hi, R2 lowZone, float yL, float yH, System.Random rng,
		List<(R2, float, float, Vector3, bool)> solids, List<Vector3> walk, List<(Vector3, Vector3, float)> rails,
		List<(Vector3, Vector3, float)> slopes, List<(Vector3, Vector3, Vector3, float)> ramps, out string what)
	{
		what = null;
		float rise = yH - yL;
		if (rise < Tread || rise > DeckMaxDy) return false;
		int e = hi.Edge;
		float Rn(float from, float to) => Mathf.Lerp(from, to, (float)rng.NextDouble());
		Vector3 At(float s, float d, float y)
		{
			Vector3 x = r.Start(e) + RBox.T(e) * s + RBox.N(e) * d;
			x.y = y;
			return x;
		}
		float len = r.Len(e), depth = r.Len((e + 1) % 4);
		// For example, a rise of 1.5 m gives a ramp of 3.45 m; the ramp is never shorter than 2.4
		// m.
		float rampL = Mathf.Max(2.4f, rise * 2.3f), rampW = 1.6f;
		// This leaves 1.2 m of floor beyond the ramp's foot, and the deck must still fit in at
		// least 2.2 m.
		float room = depth - rampL - 1.2f;
		// The side must be at least 4.1 m long: the 1.6 m ramp plus 2.5 m.
		if (room < 2.2f || len < rampW + 2.5f) return false;
		float deckD = Mathf.Clamp(depth * Rn(0.42f, 0.55f), 2.2f, room);
		R2 deck = r.Strip(e, 0f, len, 0f, deckD);
		if (lowZone.Hits(deck, 0.2f)) return false;
		// The random draws happen in a fixed order, so the same rng gives the same deck. The
		// output lists are only appended to when true is returned.
		bool startFirst = rng.NextDouble() < 0.5;
		for (int k = 0; k < 2; k++)
		{
			bool atStart = (k == 0) == startFirst;
			float s0 = atStart ? 0f : len - rampW, s1 = s0 + rampW, mid = (s0 + s1) / 2f, inner = atStart ? s1 : s0;
			R2 ramp = r.Strip(e, s0, s1, deckD, deckD + rampL);
			// An end whose ramp comes within 0.4 m of the low zone is skipped, and the other end
			// is tried.
			if (lowZone.Hits(ramp, 0.4f)) continue;
			solids.Add((deck, yL, yH, Vector3.zero, false));
			Vector3 top = At(mid, deckD, yH), foot = At(mid, deckD + rampL, yL);
			slopes.Add((top, foot, rampW - 0.1f));
			ramps.Add((top, foot, RBox.T(e), rampW));
			// the deck's open edge beside the ramp, then the ramp's inner side
			if (atStart) rails.Add((At(s1, deckD - 0.07f, 0f), At(len, deckD - 0.07f, 0f), yH));
			else rails.Add((At(0f, deckD - 0.07f, 0f), At(s0, deckD - 0.07f, 0f), yH));
			float railS = atStart ? inner + 0.07f : inner - 0.07f;
			rails.Add((At(railS, deckD - 0.07f, yH), At(railS, deckD + rampL, yL), float.NaN));
			// Walk points run from 0.6 m past the ramp's foot, up the ramp, to 1 m in front of the
			// doorway and then the doorway itself, since F is a unit axis vector.
			walk.Add(At(mid, deckD + rampL + 0.6f, yL));
			walk.Add(foot);
			walk.Add(top);
			walk.Add(hi.P + hi.F);
			walk.Add(hi.P);
			what = $"a raised half {rise:0.0} m up ({deckD:0.0} m deep), a {rampL:0.0} m ramp along the {(atStart ? "one" : "other")} side wall";
			return true;
		}
		return false;
	}

	/// <summary>The PoweredLight of a tile's first ordinary light anchor (with wall, an "_omni"
	/// one) whose light isn't clearly red; null when there is none.</summary>
	private static Transform CeilingLight(Tile tile, bool wall)
	{
		const string prefix = "LightAnchor_";
		foreach (var t in tile.GetComponentsInChildren<Transform>(true))
		{
			string n = t.name;
			if (!n.StartsWith(prefix) || wall != n.EndsWith("_omni") || n.EndsWith("_lamp") || n.Contains("_porch") || n.EndsWith("_up")
				|| n.EndsWith("_fill") || n.EndsWith("_niche") || n.Contains("Xmas") || n.StartsWith(prefix + "T") || n.StartsWith(prefix + "C")
				|| n.StartsWith(prefix + "Red") || n.StartsWith(prefix + "Warm") || n.EndsWith("_redwin")) continue;
			Transform powered = t.Find("PoweredLight");
			Light light = powered != null ? powered.GetComponentInChildren<Light>(true) : null;
			// A light counts as red when r is more than 1.5 times g. For example, (1, 0.5, 0.5) is
			// skipped, while (1, 0.8, 0.6) is kept.
			if (light != null && !(light.color.r > 1.5f * Mathf.Max(light.color.g, 0.01f))) return powered;
		}
		return null;
	}
	/// <summary>A ceiling panel at c in the look's panel shape (round ones get a trim ring), glowing
	/// at the panel material's base emission.</summary>
	private static void CorridorFixture(GameObject go, BiomeDef look, Vector3 c, Vector3 along, Vector3 across, Vector3 down, Func<Vector3, float, Vector3> snap)
	{
		Vector3 P(Vector3 p) => snap(p, 0.012f);
		Vector3 T(Vector3 p) => snap(p, 0.008f);
		// Without the panel material, neither the panel nor its trim is built.
		if (MaterialLibrary.Get(look.PanelKey) == null) return;
		var panel = new MeshBuilder();
		float size = Mathf.Max(0.2f, look.PanelSize);
		if (look.Panels == PanelShape.Round)
		{
			const int segs = 20;
			var trim = new MeshBuilder();
			var uc = new Vector2(0.5f, 0.5f);
			for (int i = 0; i < segs; i++)
			{
				float a0 = i * Mathf.PI * 2f / segs, a1 = (i + 1) * Mathf.PI * 2f / segs;
				Vector3 r0 = along * Mathf.Cos(a0) + across * Mathf.Sin(a0), r1 = along * Mathf.Cos(a1) + across * Mathf.Sin(a1);
				// Each segment is a quad with both centre corners at c, which makes a fan
				// triangle. The trim ring is 7 cm wide.
				panel.Quad(P(c), P(c + r0 * (size / 2f)), P(c + r1 * (size / 2f)), P(c), down,
					uc, uc + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 0.5f, uc + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 0.5f, uc);
				trim.Quad(T(c + r0 * (size / 2f)), T(c + r0 * (size / 2f + 0.07f)), T(c + r1 * (size / 2f + 0.07f)), T(c + r1 * (size / 2f)), down,
					Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
			}
			Part(go, look.TrimKey, trim);
		}
		else
		{
			float halfAlong, halfAcross;
			if (look.Panels == PanelShape.Square) halfAlong = halfAcross = size / 2f;
			else
			{
				float tile = look.CeilingTile > 0f ? look.CeilingTile : 0.6f;
				halfAcross = tile / 2f - 0.02f;
				// A strip panel is two ceiling tiles long and one wide, less a 2 cm gap. With 0.6
				// m tiles it is 1.16 m by 0.56 m.
				halfAlong = tile - 0.02f;
			}
			panel.Quad(P(c - along * halfAlong - across * halfAcross), P(c - along * halfAlong + across * halfAcross),
				P(c + along * halfAlong + across * halfAcross), P(c + along * halfAlong - across * halfAcross), down,
				Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
		}
		GameObject obj = Part(go, look.PanelKey, panel);
		var spec = MaterialLibrary.Spec(look.PanelKey);
		if (obj != null && spec != null)
		{
			var block = new MaterialPropertyBlock();
			// This replaces the dark start that Part gives emissive materials.
			block.SetColor("_EmissiveColor", MaterialLibrary.GlowColor(spec, PanelSync.BaseEmission) * (spec.EmissionScale * look.PanelEmission));
			obj.GetComponent<MeshRenderer>().SetPropertyBlock(block);
		}
	}
	private static Transform FindPowered(Transform t)
	{
		// The search starts at t itself and matches by name or by tag.
		for (Transform p = t; p != null; p = p.parent)
			if (p.name == "PoweredLight" || p.CompareTag("PoweredLight")) return p;
		return null;
	}
	/// <summary>The material key for a surface facing d: a wall takes the doorway's DoorInfo key when
	/// it has a material; otherwise the key itself, a key of the tile's renderers that shares its
	/// prefix, or a variant of it that has a material - else the key as given.</summary>
	private static string SurfaceKey(Doorway d, string key, bool wall = false)
	{
		const string info = "DoorInfo|";
		if (wall)
			foreach (Transform child in d.transform)
				if (child.name.StartsWith(info))
				{
					// The key is the first '|' field after the "DoorInfo|" prefix.
					string k = child.name.Substring(info.Length).Split('|')[0];
					if (MaterialLibrary.Get(k) != null) return k;
				}
		if (key == null) return null;
		if (MaterialLibrary.Get(key) != null) return key;
		string[] bits = key.Split('_');
		// The stem is the first two '_' fields. A key without '_' gives "key_".
		string stem = bits[0] + "_" + (bits.Length > 1 ? bits[1] : "");
		foreach (var mr in d.Tile.GetComponentsInChildren<MeshRenderer>(true))
		{
			string k = MaterialLibrary.KeyFromObjectName(mr.gameObject.name);
			if (k != null && (k.StartsWith(key) || k.StartsWith(stem)) && MaterialLibrary.Get(k) != null) return k;
		}
		foreach (string v in MaterialLibrary.VariantsOf(key))
			if (MaterialLibrary.Get(v) != null) return v;
		return key;
	}
	/// <summary>A child mesh object for one material key; left out (with a warning) when the key
	/// has no material. Emissive materials start dark.</summary>
	private static GameObject Part(GameObject parent, string key, MeshBuilder mb)
	{
		Material mat = MaterialLibrary.Get(key);
		// Only a missing material with geometry gets a warning; empty builders are skipped
		// silently.
		if (mat == null && !mb.IsEmpty) Plugin.Log.LogWarning($"[Bridges] no material for '{key}' in {parent.name}: that part is left out.");
		if (mat == null || mb.IsEmpty) return null;
		var go = new GameObject("Mesh_" + key) { layer = parent.layer };
		go.transform.SetParent(parent.transform, false);
		go.AddComponent<MeshFilter>().sharedMesh = OwnedMeshes.Own(go, mb.ToMesh("BR_Bridge_" + key));
		var mr = go.AddComponent<MeshRenderer>();
		mr.sharedMaterial = mat;
		if (MaterialLibrary.IsEmissive(key))
		{
			var block = new MaterialPropertyBlock();
			block.SetColor("_EmissiveColor", Color.black);
			mr.SetPropertyBlock(block);
		}
		return go;
	}

	/// <summary>Now and then a piece of furniture stretched along the longest flat run of the path,
	/// set against one of its side walls.</summary>
	private static void StretchedFurniture(GameObject go, Vector3[] path, Vector3[] left, TileSpec spec, BiomeDef look, int index)
	{
		// Offsetting by index keeps each bridge's roll separate. The draw order below is fixed, so
		// a seed always gives the same piece.
		int seed = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 7919 * (index + 1);
		var rng = new System.Random(seed);
		// About one bridge in eight gets furniture.
		if (spec == null || look == null || rng.NextDouble() > 0.12) return;
		// only flat paths get furniture
		for (int i = 0; i + 1 < path.Length; i++) if (Mathf.Abs(path[i + 1].y - path[i].y) > .05f) return;
		int run = -1; float best = 0;
		for (int i = 0; i + 1 < path.Length; i++) { float rl = Vector3.Distance(path[i], path[i + 1]); if (rl > best) { best = rl; run = i; } }
		if (run < 0 || best < 3f) return; // at least 3 m of it
		FurniturePiece piece = BridgePiece(go, spec, look, seed, rng, "BR_StretchTemp");
		// After scaling, pieces deeper than 1.25 m are dropped.
		if (piece == null || piece.IsEmpty || piece.HalfZ * 2 > 1.25f) return;

		Vector3 a = path[run], c2 = path[run + 1], along = (c2 - a).normalized;
		Vector3 across = Vector3.Cross(Vector3.up, Flat(c2 - a)).normalized;
		float sign = rng.NextDouble() < 0.5 ? 1f : -1f;
		Vector3 wall = -across * sign;
		float span = (best - L0RoomDim) / Mathf.Max(0.2f, 2f * piece.HalfX);
		// The piece's back face ends 1.64 m from the path's centreline.
		Vector3 c = (a + c2) / 2f + across * sign * (1.7f - piece.HalfZ - 0.06f);
		// Along is flipped so that wall × along points up, so the piece's local y is up and its
		// local z faces back toward the centreline.
		if (Vector3.Cross(wall, along).y < 0) along = -along; // right-handed
		Vector3 n2 = Vector3.Cross(wall, along).normalized;
		Matrix4x4 m = new Matrix4x4(new Vector4(along.x, along.y, along.z, 0), new Vector4(n2.x, n2.y, n2.z, 0), new Vector4(wall.x, wall.y, wall.z, 0), new Vector4(c.x, c.y, c.z, 1))
			* Matrix4x4.Scale(new Vector3(span, 1f, 1f)) * Matrix4x4.Translate(-piece.Pivot);
		PlacePiece(go, piece, m, "Stretched_" + piece.Name, "BR_Bridge_Stretch_" + index);
		Plugin.Log.LogInfo($"[Bridges]     stretched {piece.Name} along {best:0.0} m (x{span:0.0}).");
	}

	/// <summary>A piece of the bridges' furniture, drawn by rng and made 1.35 times its size.</summary>
	private static FurniturePiece BridgePiece(GameObject go, TileSpec spec, BiomeDef look, int seed, System.Random rng, string tempName)
	{
		GameObject temp = new GameObject(tempName);
		FurniturePiece piece;
		try
		{
			var tctx = new TileBuildContext(spec, look, temp, go.layer, seed);
			double r = rng.NextDouble();
			piece = r < 0.30 ? Level0Pieces.Couch(tctx, rng.NextDouble() < 0.5)
				: r < 0.50 ? HomePieces.Bookshelf(tctx)
				: r < 0.70 ? OfficePieces.FilingCabinet(tctx)
				: r < 0.85 ? OfficePieces.DeskUnit(tctx)
				: Level0Pieces.Chair(tctx);
		}
		finally { UnityEngine.Object.Destroy(temp); }
		return piece?.Scale(1.35f);
	}

	/// <summary>The piece set under go by m: a child per material part.</summary>
	private static void PlacePiece(GameObject go, FurniturePiece piece, Matrix4x4 m, string name, string meshName)
	{
		GameObject p = new GameObject(name) { layer = go.layer };
		p.transform.SetParent(go.transform, false);
		var whole = new MeshBuilder();
		foreach (var part in piece.Parts)
		{
			var mb = new MeshBuilder(); mb.Append(part.Value, m);
			whole.Append(part.Value, m);
			Part(p, part.Key, mb);
		}
		// One collider covers all material parts together.
		var mc = p.AddComponent<MeshCollider>();
		mc.sharedMesh = OwnedMeshes.Own(p, whole.ToMesh(meshName));
	}
	/// <summary>A forced room takes on its neighbour's constant sound: copies of the tile's hum
	/// (under the ceiling) and ambient layers at the room's centre, reaching across it, and of its
	/// reverb volume stretched over the room's box.</summary>
	private static void RoomAmbience(GameObject go, BiomeDef look, Tile tile, Vector3 centre, float size, Vector3 box, float ceil)
	{
		foreach (string layer in new[] { "Hum", "Ambient" })
		{
			Transform src = tile.transform.Find(layer);
			if (src == null || src.GetComponent<AudioSource>() == null || (layer == "Hum" && look != null && look.HumVolume <= 0f)) continue;
			GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, go.transform);
			copy.name = layer;
			copy.transform.position = layer == "Hum" ? new Vector3(centre.x, ceil - 0.1f, centre.z) : centre;
			AudioSource a = copy.GetComponent<AudioSource>();
			a.maxDistance = Mathf.Max(a.maxDistance, size);
		}
		AudioReverbTrigger reverb = tile.GetComponentInChildren<AudioReverbTrigger>(true);
		if (reverb == null || reverb.GetComponent<BoxCollider>() == null) return;
		GameObject zone = UnityEngine.Object.Instantiate(reverb.gameObject, go.transform);
		zone.transform.SetPositionAndRotation(centre, Quaternion.identity);
		zone.transform.localScale = Vector3.one;
		BoxCollider bc = zone.GetComponent<BoxCollider>();
		bc.center = Vector3.zero;
		bc.size = box;
	}

	/// <summary>Up to two pieces of furniture set against the walls of box r, each where fits
	/// allows it; returns how many stand.</summary>
	private static int FurnitureFor(GameObject go, RBox r, BiomeDef look, TileSpec spec, float yL, System.Random rng,
		List<R2> placed, Func<R2, RBox, List<Vector3>, List<R2>, bool> fits, List<Vector3> walk, List<R2> solids, int index)
	{
		if (look == null || spec == null) return 0;
		int want = rng.Next(3), got = 0;
		var taken = new List<R2>(solids);
		taken.AddRange(placed);
		for (int tries = 0; tries < 12 && got < want; tries++)
		{
			int e = rng.Next(4);
			FurniturePiece piece = BridgePiece(go, spec, look, rng.Next(), rng, "BR_RoomFurnitureTemp");
			if (piece == null || piece.IsEmpty) continue;
			float w = 2f * piece.HalfX, d = 2f * piece.HalfZ, len = r.Len(e);
			if (len < w + 0.4f) continue;
			float s = Mathf.Lerp(0.2f + w / 2f, len - 0.2f - w / 2f, (float)rng.NextDouble());
			R2 q = r.Strip(e, s - w / 2f, s + w / 2f, 0.05f, 0.05f + d);
			if (!fits(q, r, walk, taken)) continue;
			// The piece's back goes to the wall: its local z points out of the room.
			Matrix4x4 m = Matrix4x4.TRS(q.Centre(yL), Quaternion.LookRotation(-RBox.N(e), Vector3.up), Vector3.one) * Matrix4x4.Translate(-piece.Pivot);
			PlacePiece(go, piece, m, "Furniture_" + piece.Name, "BR_Room_Furniture_" + index + "_" + got);
			placed.Add(q);
			taken.Add(q);
			got++;
		}
		return got;
	}

	/// <summary>A footprint fits when it stays inside the box, clear of what is taken by 0.3 m and
	/// 0.9 m from the walk.</summary>
	private static bool FurnitureFits(R2 q, RBox r, List<Vector3> walk, List<R2> taken)
	{
		if (q.x0 < r.V[0] || q.z0 < r.V[1] || q.x1 > r.V[2] || q.z1 > r.V[3]) return false;
		foreach (R2 t in taken) if (t.Hits(q, 0.3f)) return false;
		foreach (Vector3 p in walk)
			if (p.x > q.x0 - 0.9f && p.x < q.x1 + 0.9f && p.z > q.z0 - 0.9f && p.z < q.z1 + 0.9f) return false;
		return true;
	}

	private static Vector3 Flat2(Vector3 v) => new Vector3(v.x, 0f, v.z);
	/// <summary>A quad as two triangles, each wound to face n.</summary>
	private static void SafeQuad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
	{
		void Tri(Vector3 p, Vector3 q, Vector3 r, Vector2 up, Vector2 uq, Vector2 ur)
		{
			// Each triangle is flipped on its own to face n, so the input corner order doesn't
			// matter. A degenerate triangle is left as given.
			if (Vector3.Dot(Vector3.Cross(q - p, r - p), n) < 0) { var t = r; r = q; q = t; var x = ur; ur = uq; uq = x; }
			mb.AddTriangles(new[] { p, q, r }, new[] { n, n, n }, new[] { up, uq, ur }, new[] { 0, 1, 2 });
		}
		Tri(a, b, c, ua, ub, uc); Tri(a, c, d, ua, uc, ud);
	}
}
