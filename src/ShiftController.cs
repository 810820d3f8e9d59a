using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Shift variation for a tile. The tile holds up to three child groups
    /// named Shift_0, Shift_1 and Shift_2; one shows at a time. The schedule
    /// is seeded from the tile's position and driven by the shared clock, so
    /// every client picks the same group. It moves to another group at random
    /// intervals of 25-70s, but the switch only happens while the local
    /// camera is a few metres away or more and the tile is outside its view.
    /// Clients joining late land on the right group, since the schedule is
    /// advanced from the shared clock every update.
    /// </summary>
    internal sealed class ShiftController : MonoBehaviour
    {
        public const string GroupPrefix = "Shift_";

        private const float MinInterval = 25f;
        private const float MaxInterval = 70f;
        private const float NearDistance = 8f;
        private const float RetryEvery = 1f;

        private readonly List<GameObject> groups = new List<GameObject>();
        private readonly Plane[] planes = new Plane[6];
        private int current;
        private int due;
        private System.Random rng;
        private double nextShift;
        private float nextCheck;
        private Bounds bounds;
        private bool boundsReady;

        private void Start()
        {
            // Only Shift_0, Shift_1 and Shift_2 are looked up, so a fourth group is never found
            // and stays as the scene left it.
            for (int i = 0; i < 3; i++)
            {
                Transform child = transform.Find(GroupPrefix + i);
                if (child != null) groups.Add(child.gameObject);
            }
            // With fewer than two groups there is nothing to move to, and Advance needs at least
            // two so Next(Count - 1) has a range to draw from.
            if (groups.Count < 2)
            {
                enabled = false;
                return;
            }
            Restart();
            // The first group shows at once without the visibility check, since nothing has been
            // drawn yet.
            current = due;
            for (int i = 0; i < groups.Count; i++) groups[i].SetActive(i == current);
        }

        private void Restart()
        {
            // Reseeding from the position alone makes every client rebuild the same sequence of
            // picks and intervals from time zero.
            rng = new System.Random(SharedRandom.Seed(transform.position, 51));
            due = 0;
            nextShift = Interval();
            Advance(SharedRandom.Clock);
        }

        private double Interval() => MinInterval + rng.NextDouble() * (MaxInterval - MinInterval);

        /// <summary>Steps the schedule forward to "now" without changing set.</summary>
        private void Advance(double now)
        {
            while (nextShift <= now)
            {
                // Draws from the other groups only: a pick at or past the current one shifts up by
                // one, so with three groups and due = 1 the results 0, 1 map to 0, 2.
                int pick = rng.Next(groups.Count - 1);
                if (pick >= due) pick++;
                due = pick;
                nextShift += Interval();
            }
        }

        private void Update()
        {
            double now = SharedRandom.Clock;
            // A clock that has jumped back more than one interval behind the schedule cannot be
            // stepped backwards, so the schedule is rebuilt from zero.
            if (now < nextShift - MaxInterval - RetryEvery) Restart();
            Advance(now);
            // The visibility test runs at most once per second, and only while a switch is
            // pending.
            if (current == due || Time.time < nextCheck) return;
            nextCheck = Time.time + RetryEvery;

            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            Camera cam = player != null ? player.gameplayCamera : Camera.main;
            if (cam == null) return;
            if (!boundsReady)
            {
                var tile = GetComponent<Tile>();
                // The bounds are read once and cached; a tile that moves afterwards keeps the old
                // box.
                bounds = tile != null ? tile.Bounds : new Bounds(transform.position, Vector3.one * 10f);
                boundsReady = true;
            }
            Vector3 pos = cam.transform.position;
            // Within 8 m of the box the swap is held off even if the camera faces away.
            if (bounds.SqrDistance(pos) < NearDistance * NearDistance) return;
            GeometryUtility.CalculateFrustumPlanes(cam, planes);
            if (GeometryUtility.TestPlanesAABB(planes, bounds)) return;
            groups[current].SetActive(false);
            groups[due].SetActive(true);
            current = due;
        }
    }
}
