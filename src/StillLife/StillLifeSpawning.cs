/*
 * After each level finishes generating, the code swaps the current level's enemy list for a copy
 * that includes the Still Life enemy type. The two static fields remember which level was changed
 * and its untouched list, so Restore can put that list back. Restore runs when the ship leaves,
 * before a new level loads, when StartOfRound is destroyed, and at the start of each Apply. In the
 * mod's own dungeon, Masked entries are turned into Still Life entries with raised rarity.
 * Elsewhere, one entry is added with the configured vanilla rarity.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace BackroomsLevel0.StillLife;

internal static class StillLifeSpawning
{
	/// <summary>
	/// These two fields are set together only after a swap succeeds, and Restore clears both.
	/// </summary>
	private static SelectableLevel changedLevel;

	private static List<SpawnableEnemyWithRarity> original;

	private const int NoMaskedRarity = 6;

	private static void Apply(RoundManager rm)
	{
		// Undoing any earlier swap first means a repeat call cannot stack entries or save an
		// already changed list as the original.
		Restore();
		EnemyType type = StillLifeRegistry.Type;
		SelectableLevel level = rm.currentLevel;
		if (type == null || level == null || level.Enemies == null || !level.spawnEnemiesAndScrap)
		{
			return;
		}
		DunGen.DungeonGenerator generator = (rm.dungeonGenerator != null) ? rm.dungeonGenerator.Generator : null;
		DunGen.Graph.DungeonFlow flow = (Plugin.ExtendedFlow != null) ? Plugin.ExtendedFlow.DungeonFlow : null;
		bool ours = DungeonDiagnostics.IsOurDungeon(generator?.CurrentDungeon, generator?.DungeonFlow, flow);
		List<SpawnableEnemyWithRarity> list = new List<SpawnableEnemyWithRarity>(level.Enemies);
		int boosted = 0;
		if (ours)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (IsMasked(list[i]?.enemyType))
				{
					// The new entry takes the Masked entry's place in the list, so the Masked
					// enemy can no longer spawn here.
					list[i] = new SpawnableEnemyWithRarity(type, BigLobbyBoost(level, Boosted(list[i].rarity)));
					boosted++;
				}
			}
			if (boosted == 0)
			{
				// An empty enemy list is left unchanged rather than given a Still Life entry as
				// its only enemy.
				if (list.Count == 0)
				{
					return;
				}
				list.Add(new SpawnableEnemyWithRarity(type, BigLobbyBoost(level, 6)));
				boosted = 1;
			}
		}
		else
		{
			int rarity = StillLifeConfig.VanillaRarity.Value;
			if (rarity <= 0 || list.Count == 0)
			{
				return;
			}
			list.Add(new SpawnableEnemyWithRarity(type, rarity));
			boosted = 1;
		}
		// The original list object is kept, not copied, and Restore assigns it back.
		original = level.Enemies;
		changedLevel = level;
		level.Enemies = list;
		// The spawn counters are reset so that counts from an earlier round do not carry over.
		type.numberSpawned = 0;
		type.hasSpawnedAtLeastOne = false;
	}

	private static int Boosted(int rarity)
	{
		if (rarity <= 0)
		{
			return rarity;
		}
		// For rarity 10 this gives max(13, 14) = 14, and for rarity 5 it gives max(8, 7) = 8.
		return Math.Max(rarity + 3, (int)Math.Round(rarity * 1.4));
	}

	private static int BigLobbyBoost(SelectableLevel level, int rarity)
	{
		if (rarity <= 0 || level == null || StartOfRound.Instance == null)
		{
			return rarity;
		}
		int players = StartOfRound.Instance.connectedPlayersAmount + 1;
		string risk = level.riskLevel ?? "";
		bool hardLevel = risk.StartsWith("A") || risk.StartsWith("S");
		// The boost applies only with five or more players on a level whose risk level starts with
		// A or S. For example, 20 becomes max(22, 25) = 25.
		if (players <= 4 || !hardLevel)
		{
			return rarity;
		}
		return Math.Max(rarity + 2, (int)Math.Round(rarity * 1.25));
	}

	private static void Restore()
	{
		if (changedLevel != null && original != null)
		{
			changedLevel.Enemies = original;
		}
		changedLevel = null;
		original = null;
	}

	private static bool IsMasked(EnemyType t)
	{
		// The Still Life type itself is excluded, so one of its own entries is never treated as
		// Masked.
		return t != null && t != StillLifeRegistry.Type && t.enemyPrefab != null && t.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null;
	}

	[HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
	private static class ApplyPatch
	{
		[HarmonyPostfix]
		private static void Postfix(RoundManager __instance)
		{
			// Any exception is logged and swallowed, so a failure leaves the level list unchanged.
			try
			{
				Apply(__instance);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("[Still Life] could not change the enemy list: " + e);
			}
		}
	}

	[HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
	private static class RestoreOnLeave
	{
		[HarmonyPostfix]
		private static void Postfix()
		{
			Restore();
		}
	}

	[HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
	private static class RestoreOnLoad
	{
		[HarmonyPrefix]
		private static void Prefix()
		{
			Restore();
		}
	}

	[HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
	private static class RestoreOnQuit
	{
		[HarmonyPrefix]
		private static void Prefix()
		{
			Restore();
		}
	}
}
