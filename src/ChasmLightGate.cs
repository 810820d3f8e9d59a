/*
 * Turns off a chasm tile's deepest lights unless the player's audio listener is in or near the
 * tile. Start picks the lights once, and Update then checks five times a second, changing the
 * lights only when the wanted state flips.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace BackroomsLevel0
{
    internal sealed class ChasmLightGate : MonoBehaviour
    {
        public float Below = -10f;
        private readonly List<Light> lights = new List<Light>();
        private Tile tile;
        private bool? on;
        private float next;

        private void Start()
        {
            tile = GetComponent<Tile>();
            // Inactive children count too; a light qualifies by its height in this object's local
            // space, so -10 means more than 10 local units below the origin.
            foreach (Light l in GetComponentsInChildren<Light>(true))
                if (transform.InverseTransformPoint(l.transform.position).y < Below)
                    lights.Add(l);
            Plugin.Log.LogInfo($"[Chasm] {lights.Count} light(s) below the 2nd floor switch with the player being in the room.");
        }

        private void Update()
        {
            if (Time.time < next || tile == null) return;
            next = Time.time + 0.2f;
            AudioListener al = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            // Expand grows the full size, so the box reaches 2 units past each side and 1 unit
            // above and below.
            Bounds b = tile.Bounds; b.Expand(new Vector3(4f, 2f, 4f));
            bool want = al != null && b.Contains(al.transform.position);
            // on starts null, so the first check always applies a state.
            if (on.HasValue && on.Value == want) return;
            on = want;
            foreach (Light L in lights)
            {
                if (L == null) continue;
                if (L.GetComponent<Animator>() == null && L.transform.parent != null)
                    L.gameObject.SetActive(want);
                else
                    L.enabled = want;
            }
        }
    }
}
