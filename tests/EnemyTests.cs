// The two enemies, in the live round and once the ship has left.
using System.Linq;
using BackroomsLevel0.Bacteria;
using BackroomsLevel0.StillLife;
using DunGen;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

namespace BackroomsLevel0.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these tests take turns on the one
    /// live round and whatever each one leaves behind in it.
    /// </summary>
    [Collection("Round")]
    public class EnemyTests
    {
        // Still Life
        [Fact]
        public void StillLifeTakesTheMaskedsPlaceHereAtABoostedWeight()
        {
            var enemies = Host.RoundManager.currentLevel.Enemies;
            Assert.DoesNotContain(enemies, e => e.enemyType.enemyName == "Masked");
            // Assert.Single fails on zero matches or on more than one, so this checks that there
            // is exactly one Still Life entry and that its rarity is 42.
            Assert.Equal(42, Assert.Single(enemies, e => e.enemyType == StillLifeRegistry.Type).rarity);
            // The spawn prefab must be in the network config's prefab list, or spawning it through
            // the round manager would not work over the network.
            Assert.Contains(Host.Network.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == StillLifeRegistry.Type.enemyPrefab);
            Assert.NotNull(StillLifeRegistry.Type.enemyPrefab.GetComponentInChildren<StillLifeBehaviour>(true));
        }

        // Still Life: a noise heard draws it there, at a run until its RunSeconds are up, then winded at a walk
        [Fact]
        public void StillLifeWalksToANoiseRunningUntilWinded()
        {
            // Sums the straight legs between nav-mesh path corners, e.g. corners (0,0,0), (3,0,4),
            // (3,0,10) give 5 + 6 = 11; a partial or failed path gives 0, which the 15-30 m filter
            // below rejects.
            float Walk(Vector3 a, Vector3 b)
            {
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(a, b, -1, path) || path.status != NavMeshPathStatus.PathComplete) return 0f;
                return path.corners.Zip(path.corners.Skip(1), Vector3.Distance).Sum();
            }
            // Horizontal distance only, so a noise point on the floor and the agent's position at
            // another height still count as close.
            float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
            // two AI nodes out of the player's sight, some way apart on the nav mesh
            var nodes = Host.RoundManager.insideAINodes.Select(n => n.transform.position)
                .OrderByDescending(p => Vector3.Distance(p, Round.Player.transform.position)).Take(20).ToList();
            // First throws if no pair has a path between 15 and 30 m, which fails the test before
            // anything is spawned.
            var (spawn, noise) = nodes.SelectMany(s => nodes.Select(n => (s, n))).First(p => Walk(p.s, p.n) is > 15f and < 30f);
            Host.RoundManager.SpawnEnemyGameObject(spawn, 0f, -1, StillLifeRegistry.Type);
            // The spawned Still Life is read back as the newest entry in SpawnedEnemies; the cast
            // throws if it is not a MaskedPlayerEnemy.
            var ai = (MaskedPlayerEnemy)Host.RoundManager.SpawnedEnemies.Last();
            float runSeconds = StillLifeConfig.RunSeconds.Value;
            // A 1-second run lets the switch to walking happen inside the 90 frames below; the old
            // value is put back in finally so later tests see the configured one.
            StillLifeConfig.RunSeconds.Value = 1f;
            try
            {
                Engine.RunFrames(60);
                // The straight-line distance is never longer than the 15-30 m path, so a noise
                // range of 40 always reaches the enemy.
                for (int i = 0; i < 10; i++) Host.RoundManager.PlayAudibleNoise(noise, 40f, 1f);
                Engine.RunFrames(30);
                Assert.Equal(7f, ai.agent.speed);
                // With RunSeconds at 1, windedTime must have started and the agent must have
                // dropped from the 7 run speed to the 3.8 walk speed.
                Engine.RunFrames(90);
                Assert.True(ai.GetComponent<StillLifeBehaviour>().windedTime > 0f);
                Assert.Equal(3.8f, ai.agent.speed);
                // Polls at most 120 times 5 frames and stops once within 1.8 m; the assertion then
                // allows up to 2 m.
                for (int i = 0; i < 120 && Flat(ai.transform.position - noise) > 1.8f; i++) Engine.RunFrames(5);
                Assert.True(Flat(ai.transform.position - noise) < 2f, $"stopped at {ai.transform.position}, {Flat(ai.transform.position - noise)} from the noise");
            }
            finally
            {
                StillLifeConfig.RunSeconds.Value = runSeconds;
                // Destroying the enemy in finally keeps a failed assertion from leaving it in the
                // shared round for the next test.
                Object.Destroy(ai.gameObject);
            }
        }

        // Still Life: a stare cut short (it leaves the chase) lets go of the Stunned pose
        [Fact]
        public void StillLifeStareCutShortClearsItsStunnedPose()
        {
            var spawn = Host.RoundManager.insideAINodes.Select(n => n.transform.position)
                .OrderByDescending(p => Vector3.Distance(p, Round.Player.transform.position)).First();
            Host.RoundManager.SpawnEnemyGameObject(spawn, 0f, -1, StillLifeRegistry.Type);
            var ai = (MaskedPlayerEnemy)Host.RoundManager.SpawnedEnemies.Last();
            try
            {
                Engine.RunFrames(5);
                // Reading creatureAnimator after one frame checks that entering state 1 sets
                // Stunned, and that going back to state 0 clears it again.
                ai.stunNormalizedTimer = -1f;    // no real stun running
                Assert.Equal(0, ai.currentBehaviourStateIndex);
                ai.SetMovingTowardsTargetPlayer(Round.Player);
                ai.SwitchToBehaviourState(1);
                Engine.RunFrames(1);
                Assert.True(ai.creatureAnimator.GetBool("Stunned"));
                ai.SwitchToBehaviourState(0);
                Engine.RunFrames(1);
                Assert.False(ai.creatureAnimator.GetBool("Stunned"));
            }
            finally { Object.Destroy(ai.gameObject); }
        }

        // Bacteria registration, bestiary and nest
        [Fact]
        public void BacteriaIsRegisteredWithItsBestiaryEntry()
        {
            // On failure, the message lists every log line tagged [Bacteria], so the reason
            // registration was skipped is shown.
            Assert.True(BacteriaRegistry.Type != null, "no Bacteria: " + string.Join(" ", Round.Log("[Bacteria]")));
            Assert.NotNull(BacteriaRegistry.Type.enemyPrefab.GetComponent<BacteriaAI>());
            Assert.Contains(Host.Network.NetworkConfig.Prefabs.Prefabs, p => p.Prefab == BacteriaRegistry.Type.enemyPrefab);
            Assert.Contains(Host.Terminal.enemyFiles, f => f.creatureName == "Bacteria");
            // Exactly one nest line must be logged for the landing, whether it reads "nest this
            // landing" or "nest in".
            Assert.Single(Round.Log("[Bacteria]").Where(l => l.Contains("nest this landing") || l.Contains("nest in")));
        }

        // Bacteria AI
        [Fact]
        public void SpawnedBacteriaGetsItsRigAndCarry()
        {
            Assert.True(BacteriaRegistry.Type != null, "no Bacteria: " + string.Join(" ", Round.Log("[Bacteria]")));
            Host.RoundManager.SpawnEnemyGameObject(Round.Player.transform.position + Round.Player.transform.forward * 8f, 0f, -1, BacteriaRegistry.Type);
            var ai = (BacteriaAI)Host.RoundManager.SpawnedEnemies.Last();
            try
            {
                Engine.RunFrames(2);
                Assert.NotNull(ai.GetComponent<BacteriaRig>());
                Assert.NotNull(ai.GetComponent<BacteriaCarry>());
            }
            finally { Object.Destroy(ai.gameObject); }
        }

        // Bacteria AI: footsteps in its nest wake it, it comes at the player and its touch asks for the grab
        [Fact]
        public void BacteriaWokenByFootstepsComesForThePlayerAndGrabs()
        {
            var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Picks the smallest tile whose bounds contain the point raised 0.5 m; b is a copy of
            // the struct, so Expand(0.6f) grows only it, by 0.3 m on each side.
            Tile Room(Vector3 p) => Round.Tiles.Where(t => { var b = t.Bounds; b.Expand(0.6f); return b.Contains(p + Vector3.up * 0.5f); })
                .OrderBy(t => t.Bounds.size.x * t.Bounds.size.y * t.Bounds.size.z).FirstOrDefault();
            // two AI nodes in one room, 7-11 m apart in plain view: its nest and the player
            var nodes = Host.RoundManager.insideAINodes.Select(n => n.transform.position).ToList();
            // The pair must be 7-11 m apart, within 0.5 m of height, in one tile, and have no
            // collider between points 1 m above each, trigger colliders ignored.
            var (spawn, spot) = nodes.SelectMany(s => nodes.Select(n => (s, n))).First(p => Vector3.Distance(p.s, p.n) is > 7f and < 11f
                && Mathf.Abs(p.s.y - p.n.y) < 0.5f && Room(p.s) == Room(p.n) && !Physics.Linecast(p.s + Vector3.up, p.n + Vector3.up, mask, QueryTriggerInteraction.Ignore));
            Host.RoundManager.SpawnEnemyGameObject(spawn, 0f, -1, BacteriaRegistry.Type);
            var ai = (BacteriaAI)Host.RoundManager.SpawnedEnemies.Last();
            var harmony = new Harmony("tests.bacteria");
            // A Harmony prefix that returns void still lets the original run, so these two only
            // count calls to OnCollideWithPlayer and BacteriaCarry.FixedUpdate.
            harmony.Patch(AccessTools.Method(typeof(BacteriaAI), nameof(BacteriaAI.OnCollideWithPlayer)), new HarmonyMethod(typeof(EnemyTests), nameof(Touched)));
            harmony.Patch(AccessTools.Method(typeof(BacteriaCarry), "FixedUpdate"), new HarmonyMethod(typeof(EnemyTests), nameof(Stepped)));
            float wakeSeconds = BacteriaConfig.WakeSeconds.Value;
            BacteriaConfig.WakeSeconds.Value = 1f;
            try
            {
                Round.PlayerInside(spot);
                Engine.RunFrames(2);
                // Before any noise the Bacteria must still be Dormant, so the waking below comes
                // from the footsteps.
                Assert.Equal(BacteriaAI.Dormant, ai.State);
                // walking footsteps every few frames until it has hold of the player
                for (int i = 0; i < 200 && ai.killVictim == null; i++)
                {
                    // The noise range of 13 is more than the 11 m farthest pair, so every noise at
                    // the player's spot reaches the nest.
                    Host.RoundManager.PlayAudibleNoise(spot, 13f, 0.6f, 0, false, 6);
                    Engine.RunFrames(5);
                }
                float near = Vector3.Distance(ai.transform.position, Round.Player.transform.position);
                // The message gives the state name, the distance and the touch count, to tell a
                // Bacteria that never woke from one that never reached the player.
                Assert.True(ai.killVictim == Round.Player && near < 2f, $"{BacteriaAI.StateNames[ai.State]} {near} m off, touched {touches}");
                Assert.Same(ai, Round.Player.inAnimationWithEnemy);
                // Both patched methods must have been reached, showing that the touch went through
                // OnCollideWithPlayer and that the carry ran.
                Assert.True(touches > 0 && carrySteps > 0);
            }
            finally
            {
                BacteriaConfig.WakeSeconds.Value = wakeSeconds;
                // Unpatching, cancelling the animation with the player, and then destroying the
                // enemy, all in finally, hand the next test an unpatched game and a free player.
                harmony.UnpatchAll("tests.bacteria");
                ai.CancelSpecialAnimationWithPlayer();
                Object.Destroy(ai.gameObject);
                Round.PlayerInside();
            }
        }

        // Bacteria AI: another creature walking through its nest wakes it within a few seconds
        [Fact]
        public void BacteriaWokenByACreatureWalkingThroughItsNest()
        {
            var spawn = Host.RoundManager.insideAINodes.Select(n => n.transform.position)
                .OrderByDescending(p => Vector3.Distance(p, Round.Player.transform.position)).First();
            Host.RoundManager.SpawnEnemyGameObject(spawn, 0f, -1, BacteriaRegistry.Type);
            var ai = (BacteriaAI)Host.RoundManager.SpawnedEnemies.Last();
            var crawler = Host.RoundManager.currentLevel.Enemies.Select(e => e.enemyType).First(t => t.enemyName == "Crawler");
            Host.RoundManager.SpawnEnemyGameObject(spawn, 0f, -1, crawler);
            var walker = Host.RoundManager.SpawnedEnemies.Last();
            try
            {
                Engine.RunFrames(2);
                Assert.Equal(BacteriaAI.Dormant, ai.State);
                // The crawler spawned at the same node must start inside the nest, or the walk
                // below would test nothing.
                Assert.True(ai.nest.Contains(walker.transform.position));
                // five seconds of the crawler walking at 2 m/s inside the nest
                for (int i = 0; i < 300 && ai.State == BacteriaAI.Dormant; i++)
                {
                    // Each frame the crawler is put back on the spawn point and given 2 m/s, so it
                    // reads as walking without leaving the nest; 300 frames at most.
                    walker.transform.position = spawn;
                    walker.agent.velocity = Vector3.forward * 2f;
                    Engine.RunFrames(1);
                }
                Assert.NotEqual(BacteriaAI.Dormant, ai.State);
            }
            finally
            {
                Object.Destroy(walker.gameObject);
                Object.Destroy(ai.gameObject);
            }
        }

        /// <summary>
        /// Static because Harmony calls the prefixes as static methods; they are never reset, so
        /// the test only asks that each is above zero.
        /// </summary>
        static int touches, carrySteps;
        static void Touched() => touches++;
        static void Stepped() => carrySteps++;

        // Infection of the dead
        [Fact]
        public void DeadMonstersInsideAreInfected()
        {
            Assert.True(BacteriaRegistry.Type != null, "no Bacteria: " + string.Join(" ", Round.Log("[Bacteria]")));
            var type = Host.RoundManager.currentLevel.Enemies.Select(e => e.enemyType).First(t => t.enemyName == "Crawler");
            for (int i = 0; i < 12; i++)
                Host.RoundManager.SpawnEnemyGameObject(Round.Player.transform.position + Vector3.right * i, 0f, -1, type);
            // The last 12 spawned enemies are the crawlers just placed 1 m apart to the player's
            // right.
            var dead = Host.RoundManager.SpawnedEnemies.Skip(Host.RoundManager.SpawnedEnemies.Count - 12).ToList();
            dead.ForEach(e => e.isEnemyDead = true);
            Engine.RunFrames(5, 1f);
            // Contains passes if at least one of the 12 has a BacteriaGrowth, not necessarily all
            // of them.
            Assert.Contains(dead, e => e.GetComponent<BacteriaGrowth>() != null);
        }
    }

    [Collection("Ship left")]
    public class ShipLeftTests
    {
        // 41 and 42. Still Life leaves our interior's list with the ship; in the game's own interior the Bacteria
        // joins the list for the round, at the Jester's weight, and leaves it with the ship
        [Fact]
        public void EnemyListsAreRestoredWhenTheShipLeaves()
        {
            var enemies = Host.Moon.SelectableLevel.Enemies;
            // Before any round, the moon's own list has Masked at 30 and no Still Life entry.
            Assert.Equal(30, Assert.Single(enemies, e => e.enemyType.enemyName == "Masked").rarity);
            Assert.DoesNotContain(enemies, e => e.enemyType == StillLifeRegistry.Type);

            Host.PlayRound(1f);
            Assert.Null(Host.Picked);
            // Exactly one Bacteria entry must be in the round's level, checked before the ship
            // leaves.
            Assert.Equal(30, Assert.Single(Host.RoundManager.currentLevel.Enemies, e => e.enemyType.enemyName == "Bacteria").rarity);
            Host.ShipLeaves();
            // After ShipLeaves the moon's list must no longer hold any Bacteria entry.
            Assert.DoesNotContain(Host.Moon.SelectableLevel.Enemies, e => e.enemyType.enemyName == "Bacteria");
        }
    }
}
