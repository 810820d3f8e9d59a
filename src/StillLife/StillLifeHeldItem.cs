using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0.StillLife
{
    /// <summary>
    /// What a Still Life carries in its right hand, as a crewmate would: the look of one of the game's
    /// one-handed store items, picked from the seed so every machine shows the same one. Only the
    /// meshes are copied: it can't be grabbed, used or dropped.
    /// </summary>
    internal class StillLifeHeldItem : MonoBehaviour
    {
        private Transform hand;
        private Transform held;
        private Vector3 offset;
        private Quaternion turn;

        internal void Init(MaskedPlayerEnemy ai, System.Random rng)
        {
            Item item = Pick(rng);
            foreach (Transform t in ai.GetComponentsInChildren<Transform>(true)) {
                if (t.name == "hand.R") {
                    hand = t;
                    break;
                }
            }
            if (item == null || hand == null) {
                enabled = false;
                return;
            }
            // Kept under the Still Life's root, not the hand, so the stretched body doesn't shear it;
            // LateUpdate carries it along with the hand.
            Transform from = item.spawnPrefab.transform;
            held = new GameObject("HeldItem_" + item.itemName).transform;
            held.SetParent(transform, false);
            held.localScale = from.localScale;
            foreach (MeshRenderer r in item.spawnPrefab.GetComponentsInChildren<MeshRenderer>(true)) {
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null || !r.enabled) {
                    continue;
                }
                // Each part keeps its pose against the item's root.
                var part = new GameObject(r.name) { layer = hand.gameObject.layer };
                part.transform.SetParent(held, false);
                part.transform.localPosition = from.InverseTransformPoint(r.transform.position);
                part.transform.localRotation = Quaternion.Inverse(from.rotation) * r.transform.rotation;
                part.transform.localScale = Vector3.Scale(r.transform.lossyScale,
                    new Vector3(1f / from.lossyScale.x, 1f / from.lossyScale.y, 1f / from.lossyScale.z));
                part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
            offset = item.positionOffset;
            turn = Quaternion.Euler(item.rotationOffset);
        }

        /// <summary>
        /// A one-handed store item: the one ForcedHeldItem names, or a random one.
        /// </summary>
        private static Item Pick(System.Random rng)
        {
            var items = new List<Item>();
            var all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all != null) {
                foreach (Item i in all) {
                    if (i != null && i.spawnPrefab != null && !i.isScrap && !i.twoHanded) {
                        items.Add(i);
                    }
                }
            }
            string forced = StillLifeConfig.ForcedHeldItem;
            if (forced != "Random") {
                return items.Find(i => string.Equals(i.itemName, forced, StringComparison.OrdinalIgnoreCase));
            }
            return items.Count > 0 ? items[rng.Next(items.Count)] : null;
        }

        /// <summary>
        /// After the Animator and StillLifeArms have posed the hand, the item is set on it with its
        /// holding offsets, the way the game sets a held item on a player's hand.
        /// </summary>
        private void LateUpdate()
        {
            if (hand == null || held == null) return;
            held.rotation = hand.rotation * turn;
            held.position = hand.position + hand.rotation * offset;
        }
    }
}
