/*
 * Decides, once per generated dungeon, which optional pieces stay active. Apply walks every
 * transform under the dungeon, inactive ones included. A VariantSet keeps one of its Variant
 * children, and a name listed in Keep survives with that probability. Every RarePoolPalms node is
 * gathered during the walk so that at most one is shown afterwards. Each roll is seeded from the
 * map seed plus a name and a rounded position.
 */
using DunGen;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

/// Two switches, told apart by name. Rare pieces each keep a chance of standing, rolled from the map
/// seed and their position. A VariantSet keeps exactly one of its Variant children.
internal static class RareSwitch
{
	public const string VariantSetName = "VariantSet";
	public const string VariantName = "Variant";

	/// <summary>
	/// This holds the last dungeon processed, and Apply returns at once for null or for that same
	/// dungeon again.
	/// </summary>
	static Dungeon done;

	public static void Apply(Dungeon dungeon)
	{
		if (dungeon == null || dungeon == done) return;
		done = dungeon;

		var seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
		var tally = new SortedDictionary<string, (int kept, int total)>();
		var palms = new List<Transform>();
		foreach (var node in dungeon.GetComponentsInChildren<Transform>(true))
		{
			if (node.name == "RarePoolPalms") { palms.Add(node); continue; }
			if (node.name == VariantSetName)
			{
				var options = new List<Transform>();
				foreach (Transform child in node)
					if (child.name == VariantName) options.Add(child);
				// Positions are rounded to tenths, so an x of 12.34 feeds 123 into the hash. The
				// seed is multiplied by 41 here and by 37 in the rare-piece roll below.
				var roll = new System.Random(seed * 41 + MusicSpeaker.StableHash(
					"set" + Mathf.RoundToInt(node.position.x * 10) + "," + Mathf.RoundToInt(node.position.z * 10)));
				int pick = options.Count > 0 ? roll.Next(options.Count) : 0;
				for (int i = 0; i < options.Count; i++)
					options[i].gameObject.SetActive(i == pick);
				continue;
			}
			if (!Keep.TryGetValue(node.name, out var probability)) continue;
			var mesh = node.GetComponentInChildren<MeshFilter>(true);
			// The roll uses the centre of the first mesh's bounds in world space, and falls back
			// to the node's own position when there is no mesh.
			var pivot = mesh != null && mesh.sharedMesh != null
				? mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center)
				: node.position;
			var seedHash = seed * 37 + MusicSpeaker.StableHash(node.name
				+ Mathf.RoundToInt(pivot.x * 10) + "," + Mathf.RoundToInt(pivot.z * 10));
			bool keep = new System.Random(seedHash).NextDouble() < probability;
			if (node.name == "RareFurniturePile")
			{
				node.GetComponentsInChildren<Renderer>(true);
			}
			node.gameObject.SetActive(keep);
			if (!keep && node.name == "LayoutPiece")
			{
				var box = node.GetComponentInChildren<BoxCollider>(true);
				// This is only used for the log line. A box whose longer side is under 1.3 and
				// whose shorter side is over 0.3 reads as a pillar, so 1.0 by 0.5 is a pillar and
				// 4 by 0.2 is a wall.
				bool isPillar = box != null && Mathf.Max(box.size.x, box.size.z) < 1.3f && Mathf.Min(box.size.x, box.size.z) > 0.3f;
				Plugin.Log.LogInfo($"[LayoutPieces] missing this map: a {(isPillar ? "pillar or block" : "wall")} in {node.GetComponentInParent<Tile>()?.name.Replace("(Clone)", "")} at ({pivot.x:0.0}, {pivot.z:0.0}).");
			}
			if (keep && node.name == "RareFurniturePile")
			{
				var tile = node.GetComponentInParent<Tile>();
				if (tile != null)
				{
					foreach (Transform t in tile.transform)
					{
						// A kept furniture pile hides the direct children of its tile whose names
						// begin with PartitionSpot.
						if (t.name.StartsWith("PartitionSpot")) t.gameObject.SetActive(false);
					}
				}
			}
			tally.TryGetValue(node.name, out var k);
			tally[node.name] = (k.kept + (keep ? 1 : 0), k.total + 1);
		}

		if (palms.Count > 0)
		{
			var roll = new System.Random(seed * 43 + 631205);
			// This roll is seeded from the map seed alone. There is a 60% chance that one palm
			// group, chosen uniformly, is shown; otherwise pick is -1 and every group is hidden.
			int pick = roll.NextDouble() < 0.6 ? roll.Next(palms.Count) : -1; // some maps carry none
			for (int i = 0; i < palms.Count; i++) palms[i].gameObject.SetActive(i == pick);
			tally["RarePoolPalms"] = (pick >= 0 ? 1 : 0, palms.Count);
		}
	}

	static readonly Dictionary<string, double> Keep = new Dictionary<string, double>
	{
		["FilmChairPair"] = 0.30,
		["RareConference"] = 0.25,
		["RareSunken"] = 0.40,
		["RareChairPile"] = 0.35,
		["RareFurniturePile"] = 0.40,
		["RareLampNook"] = 0.35,
		["RareBookNook"] = 0.25,
		["L0DDinnerTable"] = 0.35,
		["LayoutPiece"] = 0.94,
		["HomeHallNiche"] = 0.50,
		["RareFallenTiles"] = 0.45,
		["RareEntranceFeature"] = 0.50,
		["L0SoffitSpot"] = 0.45,
		["L0DaisSpot"] = 0.40,
		["L0BenchSpot"] = 0.45,
		["L0CeilingChair"] = 0.015,
		["L0PaperScatter"] = 0.40,
		["L0WallChair"] = 0.12,
		["PrFurniture"] = 0.15,
		["PrTableGroup"] = 0.80,    // scattered reading tables, common
		["CarpetStain"] = 0.80,
		["EmptyFrames"] = 0.70,
		["OffDetail"] = 0.70,
	};
}
