using System;
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0.StillLife
{
    /// <summary>
    /// The Still Life's gangly look: its outstretched limbs, hunched spine and shrugged shoulders. Runs after the
    /// Animator in LateUpdate, on the Masked's body, whose bones are named after the game's player rig.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    internal class StillLifeArms : MonoBehaviour
    {
        // Arms, legs and hands: the lower limb (after the first) is stretched.
        private readonly List<Transform> bones = new List<Transform>();
        /// <summary>
        /// Parallel lists: index i of bones, rest and stretch always describe the same bone, since
        /// Push adds to all three together.
        /// </summary>
        private readonly List<Vector3> rest = new List<Vector3>();
        private readonly List<float> stretch = new List<float>();
        // Hunch and bent fingers: a rotation held past the Animator.
        private readonly List<Transform> bent = new List<Transform>();
        /// <summary>
        /// Same rule for bent, bend, baseRot and written; Bend fills all four at once.
        /// </summary>
        private readonly List<Quaternion> bend = new List<Quaternion>();
        private readonly List<Quaternion> baseRot = new List<Quaternion>();
        /// <summary>
        /// The rotation last written by LateUpdate, used to tell whether the Animator has posed the
        /// bone since.
        /// </summary>
        private readonly List<Quaternion> written = new List<Quaternion>();
        // The hunch shrugs the shoulders too.
        private readonly List<Transform> shrugged = new List<Transform>();
        private readonly List<Vector3> shrugRest = new List<Vector3>();
        private readonly List<float> shrugBy = new List<float>();

        // How far the arms and hands are stretched on an ordinary Still Life.
        internal const float Stretch = 1.25f;
        // The slighter stretch of a Still Life that passes for a real crewmate.
        private const float NearNormalStretch = 1.08f;
        /// <summary>
        /// Chances are compared against NextDouble, which is in [0, 1): 0 never fires and 1 always
        /// does.
        /// </summary>
        private const double NearNormalChance = 0.15;
        private const double LopsidedChance = 0.45;
        private const double HunchChance = 0.45;
        private const double DeadHandsChance = 0.5;

        /// <summary>Whether a Still Life rolls to look nearly like a normal crewmate: no lopsided limbs, hunch or limp hands.</summary>
        internal static bool NearNormal(ulong id)
        {
            if (StillLifeExtras.ForceForTesting) {
                return false;
            }
            // Seeded only from the id and the map seed, so the same Still Life gets the same
            // answer on every machine in the same round. The constants differ from Start's, so
            // this roll doesn't follow Start's sequence.
            System.Random rng = new System.Random(unchecked((int)id * 7727 ^ 319649 ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0)));
            return rng.NextDouble() < NearNormalChance;
        }

        private void Start()
        {
            // One walk over the hierarchy, keeping the first transform of each name, so bones are
            // looked up by name without searching again for each one.
            Dictionary<string, Transform> all = new Dictionary<string, Transform>();
            // True includes inactive children, so bones under disabled objects are found too.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) {
                // On a duplicate name, the first one met in the walk wins.
                if (!all.ContainsKey(t.name)) {
                    all[t.name] = t;
                }
            }

            MaskedPlayerEnemy crewman = GetComponent<MaskedPlayerEnemy>();
            // Without a MaskedPlayerEnemy the id is 0, and the look then depends on the map seed
            // alone.
            long networkId = crewman != null ? (long) crewman.NetworkObjectId : 0;
            unchecked {
                // Multiplication binds tighter than XOR; id 0 gives 438487 ^ mapSeed. Overflow
                // wraps.
                int seed = (int) networkId * 92821 ^ 438487 ^ (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);
                System.Random rng = new System.Random(seed);
                Transform Bone(string name) { return all.TryGetValue(name, out Transform t) ? t : null; }
                float Between(float min, float max) { return min + (float) rng.NextDouble() * (max - min); }

                // Every roll below is drawn whether or not it ends up used, so each value stays
                // tied to its place in the sequence. Adding or reordering a roll changes every
                // Still Life's look for a given seed.
                bool lopsided = rng.NextDouble() < LopsidedChance;
                // which: 0 and 1 are the left and right arm (the limb sides below), 2 and 3 the
                // left and right leg; one in four picks an arm.
                int which = rng.NextDouble() < 0.25 ? rng.Next(2) : 2 + rng.Next(2);
                // An arm's extra stretch goes on top of the general one; a leg's is its only
                // stretch.
                float side = which < 2 ? Between(NearNormalStretch, 1.2f) : Between(1.04f, 1.09f);
                bool hunched = rng.NextDouble() < HunchChance;
                float hunch = Between(0.03f, 0.06f);
                // Rolled but unused, keeping the order of the rolls after it.
                Between(8f, 16f);
                float spine = Between(6f, 12f);
                bool deadHands = rng.NextDouble() < DeadHandsChance;
                bool clenched = rng.NextDouble() < 0.4;
                float bend = Between(35f, 65f);
                float twist = Between(-1f, 1f);
                // NearNormal returns false under ForceForTesting, so these forced values are kept.
                if (StillLifeExtras.ForceForTesting) {
                    lopsided = hunched = true;
                    deadHands = true;
                }

                bool nearNormal = NearNormal((ulong) networkId);
                if (nearNormal) {
                    lopsided = false;
                    hunched = false;
                    deadHands = false;
                }
                // E.g. a lopsided left arm with side 1.15: arm.L_lower and hand.L get 1.25 × 1.15
                // = 1.4375.
                float general = nearNormal ? NearNormalStretch : Stretch;

                (string name, int side)[] limbs = {("arm.L_lower", 0), ("hand.L", 0), ("arm.R_lower", 1), ("hand.R", 1)};
                foreach ((string name, int s) in limbs) {
                    Push(Bone(name), general * (lopsided && which == s ? side : 1f));
                }
                if (lopsided && which >= 2) {
                    string s = which == 2 ? "L" : "R";
                    // The lower leg goes by several names across rigs; the first one present is
                    // used.
                    Transform shin = Find(all, "shin." + s, "calf." + s, "leg." + s + "_lower", "thigh." + s + "_lower");
                    Transform foot = Find(all, "foot." + s);
                    Push(shin, side);
                    Push(foot, side);
                }

                if (hunched) {
                    foreach (string s in new[] {"L", "R"}) {
                        Shrug(Bone("shoulder." + s), hunch);
                    }
                    // twist × 3 gives a sideways lean between -3 and 3 degrees.
                    Bend(Bone("spine.002"), Quaternion.Euler(spine, 0, twist * 3));
                    Bend(Bone("spine.003"), Quaternion.Euler(spine * 0.6f, 0, 0));
                }

                if (deadHands) {
                    foreach (string s in new[] {"L", "R"}) {
                        Transform hand = Bone("hand." + s);
                        if (hand == null) {
                            continue;
                        }
                        foreach (Transform t in hand.GetComponentsInChildren<Transform>(true)) {
                            // The hand itself, anything carrying a Renderer, and anything with
                            // "item" in its name are left unbent.
                            if (t == hand || t.GetComponent<Renderer>() != null ||
                                t.name.IndexOf("item", StringComparison.OrdinalIgnoreCase) >= 0) {
                                continue;
                            }
                            bool thumb = t.name.IndexOf("thumb", StringComparison.OrdinalIgnoreCase) >= 0;
                            // A clench curls the fingers toward the palm, the thumb across it; without
                            // one they trail limp.
                            float turn = s == "L" ? 1 : -1;
                            Quaternion rot = clenched
                                ? Quaternion.Euler(-12, 0, turn * (thumb ? 25 : 12))
                                : Quaternion.Euler(thumb ? bend * 0.5f : bend, 0, 0);
                            Bend(t, rot);
                        }
                    }
                }
            }
            // With no bones found there is nothing to hold each frame, so LateUpdate is switched
            // off.
            if (bones.Count == 0 && bent.Count == 0 && shrugged.Count == 0) enabled = false;
        }

        private static Transform Find(Dictionary<string, Transform> all, params string[] names)
        {
            foreach (string n in names) {
                if (all.TryGetValue(n, out Transform t)) {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Missing bones are dropped here, which keeps the parallel lists aligned.
        /// </summary>
        private void Push(Transform t, float k)
        {
            if (t == null) return;
            bones.Add(t); rest.Add(t.localPosition); stretch.Add(k);
        }

        private void Shrug(Transform t, float up)
        {
            if (t == null) return;
            shrugged.Add(t); shrugRest.Add(t.localPosition); shrugBy.Add(up);
        }

        private void Bend(Transform t, Quaternion q)
        {
            if (t == null) return;
            bent.Add(t); bend.Add(q); baseRot.Add(t.localRotation); written.Add(t.localRotation);
        }

        private void LateUpdate()
        {
            // The shrug is applied first: a child's stretch is carried from the moved parent.
            for (int i = 0; i < shrugged.Count; i++) {
                // E.g. a rise of 0.05 under a parent scaled 0.5 moves 0.1 local units. The Max
                // keeps a zero scale from dividing by zero.
                if (shrugged[i] != null) {
                    // Converted to the parent's space, so the rise is the same in whatever units the
                    // rig carries it.
                    shrugged[i].localPosition = shrugRest[i] + Vector3.up * (shrugBy[i] / Mathf.Max(0.0001f,
                        shrugged[i].parent != null ? shrugged[i].parent.lossyScale.y : 1f));
                }
            }
            for (int i = 0; i < bones.Count; i++) {
                if (bones[i] != null) {
                    // Overwritten every frame from the rest captured in Start, so position keys
                    // the Animator sets on these bones are replaced. E.g. rest (0, 0.3, 0) × 1.25
                    // gives (0, 0.375, 0).
                    bones[i].localPosition = rest[i] * stretch[i];
                }
            }
            for (int i = 0; i < bent.Count; i++) {
                Transform t = bent[i];
                if (t == null) continue;
                // A changed rotation means the Animator posed the bone this frame, so that pose
                // becomes the new base. Otherwise the old base is reused, which keeps the bend
                // from compounding frame after frame.
                if (t.localRotation != written[i]) {
                    baseRot[i] = t.localRotation;
                }
                written[i] = t.localRotation = baseRot[i] * bend[i];
            }
        }
    }
}
