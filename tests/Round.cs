// The round the tests look at: the plug-in loaded and one round played through the example's Host, once
// for the assembly (Unity's stand-in state is static). The tests of the "Round" collection see the live round;
// the "Ship left" collection, run last, lets the ship leave.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DunGen;
using Example;
using GameNetcodeStuff;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BackroomsLevel0.Tests.ShipLeftLast", "BackroomsLevel0.Tests")]

namespace BackroomsLevel0.Tests
{
    public sealed class Round
    {
        // The game folder, beside the tests' build (each checkout has its own; the texture cache is kept from run to run).
        public static readonly string Game = Path.Combine(AppContext.BaseDirectory, "Game");
        public static string Config => Path.Combine(Game, "BepInEx", "config");
        public static string Plugins => Path.Combine(Game, "BepInEx", "plugins", "BackroomsLevel0");

        static bool played;

        public Round() => Play();

        internal static void Play()
        {
            if (played) return;
            played = true;
            Prepare();
            Host.LoadPlugin(Game);
            Host.StartGame();
            Host.PlayRound(10f, "Vanilla", "Wasteland");
        }

        // The files the host would find: the plug-in's config with old and changed values, LethalLevelLoader's
        // config with this interior's old section, and media in the plug-in's folder (a song, a groan, a video).
        static void Prepare()
        {
            foreach (var dir in new[] { Config, Path.Combine(Game, "BepInEx", "plugins") })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Config);
            File.Delete(Path.Combine(Game, "BepInEx", "TheComplex_perf.csv"));
            File.WriteAllText(Path.Combine(Config, "backrooms.level0.interior.cfg"),
                "[Spawning]\nLevelTags = Vanilla:100, Custom:60\n\n[Generation]\nMainPathLengthMin = 12\nMainPathLengthMax = 34\nLoopConnectionChance = 0.9\n");
            File.WriteAllText(Path.Combine(Config, "imabatby.lethallevelloader.cfg"),
                "[Backrooms Level 0 - Experimentation]\nEnabled = true\n\n[General]\nLogLevel = 1\n");
            Directory.CreateDirectory(Path.Combine(Plugins, "Music"));
            Wav(Path.Combine(Plugins, "Music", "Still Life.wav"), 22050, 1.5f);
            Directory.CreateDirectory(Path.Combine(Plugins, "Sounds"));
            Wav(Path.Combine(Plugins, "Sounds", "complex_groan1.wav"), 22050, 1f);
            Directory.CreateDirectory(Path.Combine(Plugins, "Video"));
            File.WriteAllBytes(Path.Combine(Plugins, "Video", "tv_clips.mp4"), new byte[16]);
        }

        /// <summary>A mono 16-bit PCM WAV file of a 440 Hz tone.</summary>
        internal static void Wav(string path, int rate, float seconds)
        {
            int n = (int)(rate * seconds);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 12000));
        }

        internal static PlayerControllerB Player => Host.StartOfRound.localPlayerController;
        internal static IEnumerable<Tile> Tiles => Host.Dungeon.AllTiles;

        /// <summary>The dungeon's objects whose names start with <paramref name="prefix"/>.</summary>
        internal static IEnumerable<Transform> Named(string prefix) =>
            Host.Dungeon.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith(prefix));

        /// <summary>The number that follows <paramref name="before"/> in the log line holding both it and <paramref name="text"/>.</summary>
        internal static int Number(string before, string text) =>
            int.Parse(Regex.Match(Log(text).Single(l => l.Contains(before)), Regex.Escape(before) + @"\s*(-?\d+)").Groups[1].Value);

        /// <summary>Puts the player inside the interior at <paramref name="at"/> (at the main entrance by default).</summary>
        internal static void PlayerInside(Vector3? at = null)
        {
            Player.TeleportPlayer(at ?? Object.FindObjectsOfType<EntranceTeleport>().First(e => e.entranceId == 0 && !e.isEntranceToBuilding).entrancePoint.position);
            Player.isInsideFactory = true;
        }

        /// <summary>The plug-in's detailed log (BepInEx/TheComplex.log), the lines holding <paramref name="text"/>.</summary>
        internal static List<string> Log(string text)
        {
            using var reader = new StreamReader(new FileStream(Path.Combine(Game, "BepInEx", "TheComplex.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var lines = new List<string>();
            for (string line; (line = reader.ReadLine()) != null;) if (line.Contains(text)) lines.Add(line);
            return lines;
        }
    }

    [CollectionDefinition("Round")]
    public sealed class RoundCollection : ICollectionFixture<Round> { }

    public sealed class ShipLeft
    {
        public ShipLeft()
        {
            Round.Play();
            Host.ShipLeaves();
        }
    }

    [CollectionDefinition("Ship left")]
    public sealed class ShipLeftCollection : ICollectionFixture<ShipLeft> { }

    /// <summary>Runs the "Ship left" collection after every other.</summary>
    public sealed class ShipLeftLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.Contains("Ship left") ? 1 : 0);
    }
}
