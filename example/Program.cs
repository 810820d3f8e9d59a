// The start: loads the plug-in as BepInEx would and plays one round as the game would, then prints what came out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;

// An argument names the game folder as a full path; without one, a folder under the system temp
// path is used.
string gameFolder = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "BackroomsLevel0Game");
Console.WriteLine("Game folder: " + gameFolder);
// The plug-in is loaded before the game starts and the round plays, because each step uses what
// the earlier ones set up.
Host.LoadPlugin(gameFolder);
Host.StartGame();
// 20 seconds on each side of the presses, so 1200 frames at 30 per second, on a moon tagged
// "Vanilla" and "Wasteland".
Host.PlayRound(20f, "Vanilla", "Wasteland");
// The ship leaves only after PlayRound has taken its counts.
Host.ShipLeaves();

Console.WriteLine();
Console.WriteLine($"== The plug-in's log: {Host.PluginLog.Count} lines (shown above; all of it in {Path.Combine(BepInEx.Paths.BepInExRootPath, "TheComplex.log")})");
// Prints "none" when no interior was picked.
Console.WriteLine($"== Interior picked: {Host.Picked?.DungeonName ?? "none"} on {Host.Moon.SelectableLevel.PlanetName}");
Console.WriteLine($"== Tiles placed: {Host.TilesByBiome.Values.Sum()}");
foreach (var kv in Host.TilesByBiome.OrderBy(kv => kv.Key)) Console.WriteLine($"   {kv.Key,-8} {kv.Value}");
Console.WriteLine("== Components on the tiles, by kind");
foreach (var kv in Host.ComponentsByKind.OrderByDescending(kv => kv.Value)) Console.WriteLine($"   {kv.Key,-28} {kv.Value}");
Console.WriteLine("== Named messages (sent / handled)");
// The union lists a name counted in only one dictionary, and GetValueOrDefault shows 0 for the
// other side.
foreach (var name in Host.MessagesSent.Keys.Union(Host.MessagesHandled.Keys).OrderBy(n => n))
    Console.WriteLine($"   {name,-20} {Host.MessagesSent.GetValueOrDefault(name)} / {Host.MessagesHandled.GetValueOrDefault(name)}");
// Lists every registered network prefab that carries an EnemyAI, so enemies registered by the
// plug-ins appear here with the vanilla ones.
Console.WriteLine("== Registered: enemies " + string.Join(", ", Host.Network.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab.GetComponent<EnemyAI>()).Where(e => e != null).Select(e => e.enemyType.enemyName)));
Console.WriteLine("   items " + string.Join(", ", Host.StartOfRound.allItemsList.itemsList.Select(i => i.itemName)));
Console.WriteLine("   store " + string.Join(", ", Host.Terminal.buyableItemsList.Select(i => i.itemName + " (" + i.creditsWorth + ")")));
Console.WriteLine("== Spawned: enemies " + string.Join(", ", Host.SpawnedEnemies));
Console.WriteLine("   scrap " + string.Join(", ", Host.SpawnedScrap));
