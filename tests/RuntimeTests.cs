// The components that run in the rooms while the round is played, and the tape's use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using Xunit;
using Object = UnityEngine.Object;

namespace BackroomsLevel0.Tests
{
    /// <summary>
    /// The facts share the played round with RoundTests, and none of them runs in parallel with
    /// another.
    /// </summary>
    [Collection("Round")]
    public class RuntimeTests
    {
        /// <summary>
        /// Field reads a private instance field by reflection. The cast unboxes, so T must be the
        /// field's exact type, and an unknown name makes GetValue fail.
        /// </summary>
        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Send writes the payload into a 32-byte temporary buffer and sends it as a named message
        /// to the server id, which the host handles itself; the payload must fit in 32 bytes.
        /// </summary>
        static void Send(string message, Action<FastBufferWriter> write)
        {
            using var w = new FastBufferWriter(32, Allocator.Temp);
            write(w);
            Host.Network.CustomMessagingManager.SendNamedMessage(message, NetworkManager.ServerClientId, w);
        }

        // Lights, panels, hum and flicker
        [Fact]
        public void FlickerScheduleFollowsTheFixturesSpotAndTheMapSeed()
        {
            int seed = Host.StartOfRound.randomMapSeed;
            // Next builds a fixture at the fixed spot (3, 0, 7) with a child Light, lets
            // LightFlicker run for one frame under the given seed, then reads its private "next".
            double Next(int mapSeed)
            {
                Host.StartOfRound.randomMapSeed = mapSeed;
                var fixture = new GameObject("L0D_Fixture");
                fixture.transform.position = new Vector3(3f, 0f, 7f);
                new GameObject("Tube").AddComponent<Light>().transform.SetParent(fixture.transform, false);
                var flicker = fixture.AddComponent<LightFlicker>();
                Engine.RunFrames(1);
                Object.Destroy(fixture);
                return Field<double>(flicker, "next");
            }
            try
            {
                double first = Next(seed);
                Assert.True(first > 0);
                // The same seed and spot must give the same schedule, and seed + 1 must give a
                // different one; the round's seed is restored afterwards.
                Assert.Equal(first, Next(seed));
                Assert.NotEqual(first, Next(seed + 1));
            }
            finally { Host.StartOfRound.randomMapSeed = seed; }
        }

        // Seeded props and the guide ping lever
        [Fact]
        public void GuidePingStateSentAsANamedMessageComesBackAndIsApplied()
        {
            bool was = SyncPing.Enabled;
            // GetValueOrDefault gives 0 when "BR_PingSet" was never handled, so the count works
            // even on first use.
            int sets = Host.MessagesHandled.GetValueOrDefault("BR_PingSet");
            Send("BR_PingReq", w => w.WriteValueSafe(!was));
            Assert.Equal(!was, SyncPing.Enabled);
            // The request must come back as exactly one more "BR_PingSet" message, and the state
            // must be flipped by the time Send returns.
            Assert.Equal(sets + 1, Host.MessagesHandled["BR_PingSet"]);
            Engine.RunFrames(1);
            var lever = Host.Dungeon.GetComponentInChildren<SyncPingLever>();
            // After a frame, the lever's tip offers the opposite of the new state: a ping that was
            // on and is now off reads "Turn on".
            Assert.Equal(was ? "Turn on guide ping : [E]" : "Turn off guide ping : [E]", lever.GetComponentInChildren<InteractTrigger>().hoverTip);
        }

        // TVs playing video
        [Fact]
        public void TvPlaysTheVideoWhenItsScheduleIsOnAndThePlayerNear()
        {
            Round.PlayerInside();
            // The TV is copied from the first template that holds a TvScreen, inactive ones
            // included. The "TV_ALWAYS" name and a spot 1 m ahead of the player satisfy the fact's
            // schedule and nearness conditions.
            var tv = Object.Instantiate(TileFactory.Templates.Values.Select(t => t.GetComponentInChildren<TvScreen>(true)).First(t => t != null).gameObject);
            tv.name = "TV_ALWAYS";
            tv.transform.position = Round.Player.transform.position + Vector3.forward;
            tv.SetActive(true);
            try
            {
                // The loop polls for up to 70 RunFrames calls until a VideoPlayer appears on the
                // TV.
                for (int i = 0; i < 70 && tv.GetComponent<VideoPlayer>() == null; i++) Engine.RunFrames(1, 2f);
                var video = tv.GetComponent<VideoPlayer>();
                Assert.NotNull(video);
                Assert.EndsWith("/tv_clips.mp4", video.url);
                Assert.Equal("BR_TvVideo", video.targetTexture.name);
            }
            finally { Object.Destroy(tv); }
        }

        [Fact]
        public void TvProgramFollowsTheSharedSeed()
        {
            string Program(int seed)
            {
                var p = new TvProgram(seed, 0);
                // The program is advanced through 120 times, from 0 to 595 s in 5 s steps, and
                // each state is written as index, clip flag, clip and start time.
                return string.Join(" ", Enumerable.Range(0, 120).Select(t => { p.Advance(t * 5.0); return $"{p.Index}:{p.IsClip}:{p.Clip}:{p.Start:0.00}"; }));
            }
            Assert.Equal(Program(42), Program(42));
            Assert.NotEqual(Program(42), Program(43));
        }

        // Openable doors
        [Fact]
        public void DoorOpenedByRequestOpens()
        {
            // The chosen door has a hinge, is not a drawer, and currently offers "Open", so the
            // request below opens it.
            var door = Host.Dungeon.GetComponentsInChildren<HomeDoor>()
                .First(d => d.transform.Find(HomeDoor.HingeName) != null && !d.name.StartsWith(HomeDoor.DrawerPrefix)
                            && d.GetComponentInChildren<InteractTrigger>().hoverTip.StartsWith("Open"));
            Transform hinge = door.transform.Find(HomeDoor.HingeName);
            Quaternion closed = hinge.localRotation;
            int sets = Host.MessagesHandled.GetValueOrDefault("BR_DoorSet");
            // The payload is written as the door's private id, true and 1f, in that order.
            Send("BR_DoorReq", w => { w.WriteValueSafe(Field<int>(door, "id")); w.WriteValueSafe(true); w.WriteValueSafe(1f); });
            Assert.Equal(sets + 1, Host.MessagesHandled["BR_DoorSet"]);
            Engine.RunFrames(60);
            // After 60 frames, the hinge must have turned between 90 and 110 degrees from its
            // closed rotation.
            Assert.InRange(Quaternion.Angle(closed, hinge.localRotation), 90f, 110f);
            Assert.StartsWith("Close", door.GetComponentInChildren<InteractTrigger>().hoverTip);
        }

        // Openable doors: a locker plays the locker's open clips when it opens and its close clips when it closes
        [Fact]
        public void LockerPlaysItsOpenSoundOpeningAndCloseSoundClosing()
        {
            var door = Host.Dungeon.GetComponentsInChildren<HomeDoor>(true).First(d => d.name.StartsWith(HomeDoor.LockerPrefix));
            var locker = new GameObject("StorageLocker", typeof(AudioSource), typeof(AnimatedObjectTrigger)).GetComponent<AnimatedObjectTrigger>();
            locker.thisAudioSource = locker.GetComponent<AudioSource>();
            locker.boolTrueAudios = new[] { AudioClip.Create("LockerOpen", 4410, 1, 44100, false) };
            locker.boolFalseAudios = new[] { AudioClip.Create("LockerClose", 4410, 1, 44100, false) };
            // These three private static fields are read, saved, cleared, and restored in finally.
            var found = new[] { "lockerSearched", "lockerOpen", "lockerClose" }.Select(f => typeof(HomeDoor).GetField(f, BindingFlags.NonPublic | BindingFlags.Static)).ToList();
            var kept = found.Select(f => f.GetValue(null)).ToList();
            found.ForEach(f => f.SetValue(null, null));    // search again, and find the locker above
            var harmony = new HarmonyLib.Harmony("tests.locker");
            // OneShot runs as a Harmony prefix on PlayOneShot(clip, volume), recording each clip's
            // name before the call goes on.
            harmony.Patch(typeof(AudioSource).GetMethod(nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) }),
                new HarmonyLib.HarmonyMethod(typeof(RuntimeTests), nameof(OneShot)));
            var play = typeof(HomeDoor).GetMethod("PlaySound", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                played.Clear();
                play.Invoke(door, new object[] { true });
                play.Invoke(door, new object[] { false });
                // The door's PlaySound(true) must play the open clip, then PlaySound(false) the
                // close clip, in that order.
                Assert.Equal(new[] { "LockerOpen", "LockerClose" }, played);
            }
            finally
            {
                harmony.UnpatchAll("tests.locker");
                for (int i = 0; i < found.Count; i++) found[i].SetValue(null, kept[i]);
                Object.Destroy(locker.gameObject);
            }
        }

        /// <summary>
        /// The list is static because the Harmony prefix must be static; a null clip is recorded as
        /// "null".
        /// </summary>
        static readonly List<string> played = new();
        static void OneShot(AudioClip clip) => played.Add(clip != null ? clip.name : "null");

        // Audio culling
        [Fact]
        public void LoopingSoundsPauseOutOfRangeAndComeBack()
        {
            Round.PlayerInside();
            Engine.RunFrames(40);
            // After 40 frames inside, the first culled source that loops and is playing is chosen.
            var near = Host.Dungeon.GetComponentsInChildren<AudioCull>().Select(c => c.GetComponent<AudioSource>()).First(s => s.loop && s.isPlaying);
            try
            {
                Round.Player.isInsideFactory = false;
                // The player is marked outside and moved 50 m beyond the source's maxDistance.
                Round.Player.TeleportPlayer(near.transform.position + Vector3.right * (near.maxDistance + 50f));
                Engine.RunFrames(40);
                Assert.False(near.isPlaying);
            }
            finally { Round.PlayerInside(); }
            Engine.RunFrames(40);
            // Back inside, the same source must be playing again within 40 frames.
            Assert.True(near.isPlaying);
        }

        // The tape item in use
        [Fact]
        public void TapeClickedTwiceLaysAStripOnTheFloor()
        {
            Round.PlayerInside();
            Item item = Host.Terminal.buyableItemsList.Single(i => i.itemName == "Tape");
            var roll = Object.Instantiate(item.spawnPrefab, Round.Player.transform.position, Quaternion.identity).GetComponent<TapeRollItem>();
            roll.gameObject.SetActive(true);
            roll.playerHeldBy = Round.Player;
            Transform eye = Round.Player.gameplayCamera.transform;
            int strips = Object.FindObjectsOfType<MeshFilter>().Count(m => m.name == "TapeStrip");
            try
            {
                Engine.RunFrames(1);
                // The first use aims steeply down and the second aims less steeply, so the two
                // clicks give the two ends of one strip.
                eye.rotation = Quaternion.LookRotation(Round.Player.transform.forward + Vector3.down * 1.5f);
                roll.ItemActivate(true, true);
                Engine.RunFrames(1);
                eye.rotation = Quaternion.LookRotation(Round.Player.transform.forward + Vector3.down * 0.8f);
                roll.ItemActivate(true, true);
                var strip = Object.FindObjectsOfType<MeshFilter>().Where(m => m.name == "TapeStrip").ToList();
                Assert.Equal(strips + 1, strip.Count);
                // The newest strip must be one quad of 4 vertices, and one "[Tape] laid" line must
                // say "24 left".
                Assert.Equal(4, strip.Last().sharedMesh.vertexCount);
                Assert.Single(Round.Log("[Tape] laid").Where(l => l.Contains("24 left")));
            }
            finally { Object.Destroy(roll.gameObject); eye.localRotation = Quaternion.identity; }
        }

        // 10-11. Network prefabs: the round's scrap (the plug-in's signs among it) is spawned, a copy of an unregistered prefab is not
        [Fact]
        public void RoundsScrapIsSpawnedAndAnUnregisteredObjectIsRefusedWithAnError()
        {
            // Null entries in the round's scrap are skipped; every other piece must have a spawned
            // NetworkObject.
            Assert.All(Host.RoundManager.spawnedScrap.Where(s => s != null), s => Assert.True(s.GetComponent<NetworkObject>().IsSpawned));
            var stray = new GameObject("Stray").AddComponent<NetworkObject>();
            var errors = new List<string>();
            // Only error-level log messages are collected, and the handler is removed in finally.
            Action<string, LogType> seen = (text, type) => { if (type == LogType.Error) errors.Add(text); };
            Debug.LogWritten += seen;
            try
            {
                stray.Spawn();
                Assert.False(stray.IsSpawned);
                // Spawning the stray must leave it unspawned and log an error that starts with its
                // name.
                Assert.Contains(errors, e => e.StartsWith("Stray was not spawned"));
            }
            finally { Debug.LogWritten -= seen; Object.Destroy(stray.gameObject); }
        }
    }
}
