using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using Random = System.Random;

namespace BackroomsLevel0
{
    /// <summary>
    /// Random values derived from the map seed and a position, so every client computes the same
    /// ones for the same object.
    /// </summary>
    internal static class SharedRandom
    {
        // The shared clock the map's timed effects run on.
        public static double Clock
        {
            get { return MusicSpeaker.Clock; }
        }

        public static int Seed(Vector3 p, int salt)
        {
            // Without a round, the seed part is 0.
            int round = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;

            // Identical positions must give identical answers on every client and every run.
            int h = Mathf.RoundToInt(p.x * 10f) * 73856093
                  ^ Mathf.RoundToInt(p.y * 10f) * 19349663
                  ^ Mathf.RoundToInt(p.z * 10f) * 83492791;

            // Different salts give independent draws at the same position.
            return round * 31 + h + salt * 40503;
        }

        public static float Value(Vector3 p, int salt)
        {
            // A fresh generator per call makes the same position and salt always give the same
            // value, in [0, 1).
            return (float)new Random(Seed(p, salt)).NextDouble();
        }

        public static float Range(Vector3 p, int salt, float min, float max)
        {
            return min + Value(p, salt) * (max - min);
        }

        /// <summary>
        /// A position in a looping clip of the given length, taken from Clock plus a
        /// per-position offset. The modulo is done in double precision, and the result is
        /// kept slightly short of the clip's end.
        /// </summary>
        public static float LoopTime(Vector3 p, int salt, float length)
        {
            // Clips of 0.05 s or shorter always start at 0.
            if (length <= 0.05f) return 0f;
            double r = (Clock + Value(p, salt) * length) % length;
            if (r < 0) r += length;
            // Example: for a 10 s clip the result never exceeds 9.95 s.
            return Mathf.Clamp((float)r, 0f, length - 0.05f);
        }
    }

    /// <summary>
    /// Shows one of the child groups Shift_0 to Shift_2 and switches to another on a seeded
    /// schedule, but only while the camera is away from the tile and not looking at it.
    /// </summary>
    internal sealed class ShiftController : MonoBehaviour
    {
        public const string GroupPrefix = "Shift_";

        private const float MinInterval = 25f;
        private const float MaxInterval = 70f;
        private const float NearDistance = 8f;
        private const float RetryEvery = 1f;

        private int current;
        private int due;
        private System.Random rng;
        private double nextShift;
        private float nextCheck;
        private Bounds bounds;
        private bool boundsReady;
        private readonly List<GameObject> groups = new List<GameObject>();
        private readonly Plane[] planes = new Plane[6];

        private void Start()
        {
            // Missing names are skipped, so list indices need not match the name suffixes.
            for (int i = 0; i < 3; i++)
            {
                Transform t = transform.Find(GroupPrefix + i);
                if (t != null)
                {
                    groups.Add(t.gameObject);
                }
            }

            if (groups.Count < 2)
            {
                enabled = false;
                return;
            }

            Restart();
            // The first group is shown at once, whether or not the camera can see the tile.
            current = due;

            for (int i = 0; i < groups.Count; i++)
            {
                groups[i].SetActive(i == current);
            }
        }

        private void Restart()
        {
            // seeded from the map seed and position, so every client in a round agrees
            rng = new System.Random(SharedRandom.Seed(transform.position, 51));
            // Every replay starts from group 0, so clients that replay the same clock reach the
            // same group.
            due = 0;
            nextShift = Interval();
            Advance(SharedRandom.Clock);
        }

        private double Interval()
        {
            return MinInterval + rng.NextDouble() * (MaxInterval - MinInterval);
        }

        /// <summary>
        /// Steps through every shift due up to the given time, so a late join catches up to
        /// the same group. Each shift picks a group other than the one currently due.
        /// </summary>
        private void Advance(double now)
        {
            while (nextShift <= now)
            {
                // Example with three groups and group 1 due: Next(2) gives 0 or 1, and 1 becomes
                // 2, so each other group is equally likely.
                int next = rng.Next(groups.Count - 1);
                if (next >= due) next++;
                due = next;
                nextShift += Interval();
            }
        }

        private void Update()
        {
            double now = SharedRandom.Clock;

            // A rewound clock cannot replay times already spent; reseed from the new origin.
            if (now < nextShift - MaxInterval - 1)
            {
                Restart();
            }
            Advance(now);

            // Tries the pending switch at most once a second.
            if (current == due || Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + RetryEvery;

            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            Camera cam = local != null ? local.gameplayCamera : Camera.main;
            if (cam == null)
            {
                return;
            }

            // The switch waits until the camera is neither near the tile nor looking at it.
            if (!boundsReady)
            {
                Tile tile = GetComponent<Tile>();
                // Bounds are read once. Without a Tile, a 10 m cube around the object is used.
                bounds = tile != null ? tile.Bounds : new Bounds(transform.position, Vector3.one * 10f);
                boundsReady = true;
            }

            Vector3 eye = cam.transform.position;
            if (bounds.SqrDistance(eye) < NearDistance * NearDistance)
            {
                return;
            }

            GeometryUtility.CalculateFrustumPlanes(cam, planes);
            // The frustum test ignores walls, so a tile hidden behind geometry but inside the view
            // still waits.
            if (GeometryUtility.TestPlanesAABB(planes, bounds))
            {
                return;
            }

            // The old group is hidden before the new one is shown.
            groups[current].SetActive(false);
            groups[due].SetActive(true);
            current = due;
        }
    }

    /// <summary>
    /// Shows about a quarter of the sign fans in a dungeon, chosen per fan from the map seed.
    /// </summary>
    internal static class SignFanSwitch
    {
        // The name of the sign fan prop objects.
        public const string Name = "SignFan";

        // Chance for each sign fan to be kept on a given map seed.
        private const float KeepChance = 0.25f;

        public static void Apply(Dungeon dungeon)
        {
            if (dungeon == null)
            {
                return;
            }

            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            int shown = 0;
            int found = 0;

            // Inactive objects are included, so fans hidden on one map can be shown on the next.
            foreach (Transform t in dungeon.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != Name)
                {
                    continue;
                }
                found++;

                // One decision per fan, keyed on its world position, so all clients agree.
                Vector3 center;
                MeshFilter mf = t.GetComponentInChildren<MeshFilter>(true);
                // Uses the mesh's world-space bounds center when there is a mesh, otherwise the
                // object position.
                center = mf != null && mf.sharedMesh != null ? mf.transform.TransformPoint(mf.sharedMesh.bounds.center) : t.position;
                // Only x and z, rounded to 0.1 m, form the key; height does not affect the choice.
                int cx = Mathf.RoundToInt(center.x * 10f);
                int cz = Mathf.RoundToInt(center.z * 10f);

                bool keep = new System.Random(seed * 31 + MusicSpeaker.StableHash("sign" + cx + "," + cz)).NextDouble() < KeepChance;
                t.gameObject.SetActive(keep);
                if (keep)
                {
                    shown++;
                }
            }

            if (found > 0)
            {
                Plugin.Log.LogInfo(string.Format("[Signs] {0} of {1} McKee Rd sign fan(s) shown this map.", shown, found));
            }
        }
    }

    /// <summary>
    /// Spins a fan around its own vertical axis.
    /// </summary>
    internal sealed class FanSpin : MonoBehaviour
    {
        private const float DegreesPerSecond = 220f;

        private void Update()
        {
            // Scaling by deltaTime keeps the speed independent of frame rate: 220 degrees per
            // second is about 0.61 turns.
            transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }
    }
}
