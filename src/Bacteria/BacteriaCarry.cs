using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0.Bacteria;

// Attached to the Bacteria model so it moves along with it. The torso is
// welded to one hand and the legs, torn off at the thighs, are held by the
// other. The body is dropped when the drag time runs out, when the creature
// reaches home, when it goes after someone, when a player takes the body,
// or when the creature dies.
[DefaultExecutionOrder(100)]
internal sealed class BacteriaCarry : MonoBehaviour
{
    private const float WaitForBody = 4f;
    private const float LegsHeldMin = 3f;
    private const float LegsHeldMax = 5f;
    private float legsDropAt;
    private BacteriaAI ai;

    private Transform gripR;
    private Transform gripL;
    private GameNetcodeStuff.PlayerControllerB victim;
    private float tornAt;
    private float dropAt;
    private float nextBleed;
    private DeadBodyInfo body;
    private bool lowerHeld;
    // A body that spawned before it could be taken; held still until its turn.
    private DeadBodyInfo frozen;
    private BodyPieces pieceKeeper;
    private bool placeLegs;
    private Vector3 lastBleed;
    private readonly List<Rigidbody> legParts = new List<Rigidbody>();
    private Quaternion holdRot = Quaternion.identity;

    // Anything the creature is doing to the victim counts.
    private bool Killing => ai.inSpecialAnimation || ai.killVictim != null;

    internal bool Dragging => body != null;

    internal BacteriaCarry Init(BacteriaAI owner, Transform handR, Transform handL)
    {
        ai = owner;
        gripR = Grip("BacteriaGripR", handR);
        gripL = Grip("BacteriaGripL", handL);
        return this;
    }

    private Transform Grip(string name, Transform bone)
    {
        var g = new GameObject(name).transform;
        // Without a bone, the grip hangs from the creature itself.
        g.SetParent(bone != null ? bone : transform, false);
        return g;
    }

    internal void OnTear(PlayerControllerB p)
    {
        // A new kill drops whatever is carried now.
        Drop("new kill");
        victim = p;
        tornAt = Time.time;
    }

    private void Update()
    {
        if (victim != null && body == null)
        {
            var b = victim.deadBody;
            if (b != null && b.gameObject.activeInHierarchy && !b.deactivated)
                Take(b);
            else if (Time.time - tornAt > WaitForBody)
            {
                victim = null;
                // The body never came, so a frozen one is let go.
                Unfreeze();
            }
        }

        if (body == null) return;
        // A player holding the body's grab object ends the carry at once.
        bool taken = body.grabBodyObject != null && body.grabBodyObject.isHeld;
        if (body.deactivated || taken || ai == null || ai.isEnemyDead)
        {
            Drop(taken ? "taken by a player" : "dead");
            return;
        }
        // The legs are let go on time, or when the creature turns lethal.
        if (lowerHeld)
        {
            // The special animation stops the legs timer.
            if (ai.inSpecialAnimation) legsDropAt = 0f;
            else if (legsDropAt <= 0f)
                legsDropAt = Time.time + UnityEngine.Random.Range(LegsHeldMin, LegsHeldMax);
            // While legsDropAt is zero the timer is off, so during the special animation only the
            // state check can let the legs go; the timer restarts with a fresh 3 to 5 seconds once
            // it ends.
            if ((legsDropAt > 0f && Time.time > legsDropAt) || (ai.State == 4 && !Killing))
                ReleaseLower();
        }
        if (Time.time > dropAt) { Drop("tired of it"); return; }
        // With the legs still held, this drop waits for them to be let go first, which may happen
        // just above in the same frame.
        if (!Killing && (ai.State == 4 || ai.State == 3)
            && !lowerHeld) { Drop("after someone"); return; }
        // Not right after the tear: the body may spawn beside home.
        if (Time.time - tornAt > 5f
            && Vector3.Distance(transform.position, ai.Home) < 3f) { Drop("home"); return; }
        if (Time.time >= nextBleed) Bleed();
    }

    // Puts the owner's suit on the dead body.
    private static void MatchSuit(DeadBodyInfo b)
    {
        var owner = b != null ? b.playerScript : null;
        if (owner == null) return;
        var worn = owner.thisPlayerModel != null ? owner.thisPlayerModel.sharedMaterial : null;
        var all = StartOfRound.Instance != null ? StartOfRound.Instance.unlockablesList.unlockables : null;
        // When the model has no material, the suit is looked up by ID, bounds-checked against the
        // unlockables list.
        if (worn == null && all != null && owner.currentSuitID >= 0 && owner.currentSuitID < all.Count)
            worn = all[owner.currentSuitID].suitMaterial;
        if (worn == null) return;

        // What the body's renderers wear first names which materials count as clothing.
        var skin = new HashSet<string>();
        foreach (var r in b.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (r.sharedMaterials.Length > 0 && r.sharedMaterials[0] != null)
                skin.Add(Base(r.sharedMaterials[0].name));
        foreach (var r in b.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                // Slot 0 is always replaced, and so is any slot whose base name matches some
                // renderer's first material.
                if (i == 0 || (mats[i] != null && skin.Contains(Base(mats[i].name))))
                    mats[i] = worn;
            }
            r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Instanced copies are named like "Suit (Instance)"; stripping that lets them match "Suit".
    /// </summary>
    private static string Base(string n)
        => n.Replace(" (Instance)", "").Trim();

    // Applied again a little later, after anything else has set the suit.
    private IEnumerator MatchSuitSoon(DeadBodyInfo b)
    {
        // One frame and then half a second; the body may be gone by then, hence the null check.
        yield return null;
        yield return new WaitForSeconds(0.5f);
        if (b != null) MatchSuit(b);
    }

    // Removes the blood effects and decals the body carries.
    private void StripBodyBlood(DeadBodyInfo b)
    {
        var roots = new List<Transform> { b.transform };
        if (pieceKeeper != null) roots.Add(pieceKeeper.transform);
        foreach (var root in roots)
        {
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Emission is stopped and cleared before the object is deactivated.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.gameObject.SetActive(false);
            }
            foreach (var d in root.GetComponentsInChildren<DecalProjector>(true))
                d.enabled = false;
        }
        if (b.bodyBloodDecals != null)
            foreach (var go in b.bodyBloodDecals)
                if (go != null) go.SetActive(false);
    }

    private void Unfreeze()
    {
        if (frozen != null)
            foreach (var r in frozen.GetComponentsInChildren<Rigidbody>(true))
            {
                // Velocity is zeroed so the body doesn't resume the motion it had when frozen.
                r.isKinematic = false;
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
            }
        frozen = null;
    }

    private void Take(DeadBodyInfo b)
    {
        // A body frozen while waiting must be dynamic again before it is carried.
        if (frozen == b) Unfreeze();
        MatchSuit(b);
        StartCoroutine(MatchSuitSoon(b));
        // Without parts there is nothing to hold. The victim is cleared, so this body is not tried
        // again.
        if (b.bodyParts == null || b.bodyParts.Length == 0) { victim = null; return; }

        // The joints linking the thighs to the rest of the body are cut.
        var withheld = new HashSet<Joint>();
        foreach (var j in b.GetComponentsInChildren<Joint>(true))
            if (j.name.StartsWith("thigh") && j.connectedBody != null
                && !j.connectedBody.name.StartsWith("thigh")
                && !j.connectedBody.name.StartsWith("shin"))
                withheld.Add(j);

        // Destroy only takes effect at the end of the frame, so the cut joints would still be
        // found here; passing the cut set is what keeps them out of the grouping.
        List<List<Rigidbody>> pieces = Pieces(b, withheld);
        foreach (var j in withheld) Destroy(j);

        List<Rigidbody> top = null;
        // The largest group is taken as the torso; on a tie the first group found wins.
        foreach (var p in pieces)
            if (top == null || p.Count > top.Count) top = p;
        Rigidbody meat = null;
        if (top != null)
            foreach (var r in top)
                if (meat == null || r.position.y > meat.position.y) meat = r;
        if (meat == null) { victim = null; return; }

        body = b;

        // The torso hangs from the right hand's grip, keeping the rotation
        // it had relative to the creature.
        holdRot = Quaternion.Inverse(transform.rotation) * meat.rotation;
        gripR.rotation = transform.rotation * holdRot;
        body.attachedTo = gripR;
        body.attachedLimb = meat;
        body.matchPositionExactly = true;

        legParts.Clear();
        lowerHeld = false;
        foreach (var p in pieces)
            if (!ReferenceEquals(p, top))
            {
                // The root-most part of each other piece stands for it.
                Rigidbody low = null;
                foreach (var r in p)
                    if (low == null || low.transform.IsChildOf(r.transform)) low = r;
                if (low != null) legParts.Add(low);
            }
        if (legParts.Count > 0)
        {
            // The legs are moved under their own object and held by the left hand.
            var pk = new GameObject("BacteriaTornLegs");
            pk.transform.SetParent(b.transform.parent, false);
            pieceKeeper = pk.AddComponent<BodyPieces>();
            pieceKeeper.Init(b);
            foreach (var r in legParts)
            {
                // World position is kept, so the legs don't jump when moved under the new parent.
                r.transform.SetParent(pk.transform, true);
                r.interpolation = RigidbodyInterpolation.Interpolate;
                r.isKinematic = true;
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
            }
            {
                // The root-most part of the torso stands in for the pelvis.
                Rigidbody pelvis = null;
                foreach (var r in top)
                    if (pelvis == null || pelvis.transform.IsChildOf(r.transform)) pelvis = r;
                RebindLegs(b, pelvis != null ? pelvis.transform : null);
            }
            lowerHeld = true;
            legsDropAt = 0f;
            // Placed now, and once more in LateUpdate after animation has moved the hand.
            PlaceLegs();
            placeLegs = true;
        }

        // Completely floppy while carried.
        Calm(b, true);
        // Runs after the legs object exists, so the legs' colliders are included.
        IgnoreOwnBody(b, true);

        // The game would cover the body with its own blood.
        body.bodyBleedingHeavily = false;
        if (body.bodyBloodDecals != null)
            foreach (var d in body.bodyBloodDecals) if (d != null) d.SetActive(false);
        StripBodyBlood(b);
        // Starting here means the first splat comes only after the body has moved 0.7 units.
        lastBleed = meat.position;
        // 75% to 125% of the configured time, e.g. 20 s gives 15 to 25 s.
        dropAt = Time.time + UnityEngine.Random.Range(
            BacteriaConfig.DragSeconds.Value * 0.75f, BacteriaConfig.DragSeconds.Value * 1.25f);
        // Stops Update from looking for the body again.
        victim = null;
    }

    private void LateUpdate()
    {
        if (body != null && gripR != null)
            gripR.rotation = transform.rotation * holdRot;
        if (placeLegs && lowerHeld) { placeLegs = false; PlaceLegs(); }
    }

    // Spaced side by side around the left hand's grip.
    private Vector3 LegSpot(int i) => gripL.position
        + transform.right * ((i - (legParts.Count - 1) * 0.5f) * 0.16f);

    private void PlaceLegs()
    {
        if (gripL == null) return;
        for (int i = 0; i < legParts.Count; i++)
            if (legParts[i] != null)
            {
                legParts[i].position = LegSpot(i);
                // Setting both moves the transform at once and keeps the rigidbody in step with it
                // for the next physics step.
                legParts[i].transform.position = LegSpot(i);
            }
    }

    // Leaves blood on the floor where the body is being dragged.
    private void Bleed()
    {
        nextBleed = Time.time + 0.3f;
        var limb = body.attachedLimb;
        var gore = body.playerScript;
        if (limb == null || gore == null || StartOfRound.Instance == null) return;
        // Standing still puts nothing down.
        if ((limb.position - lastBleed).sqrMagnitude < 0.7f * 0.7f) return;
        lastBleed = limb.position;
        Vector3 floor;
        // The ray starts 0.2 above the limb so a limb touching the floor still finds it.
        if (FloorBelow(limb.position + Vector3.up * 0.2f, 8f, out floor))
            BacteriaKillFx.Splat(gore, floor, UnityEngine.Random.Range(0.23f, 0.62f), false);
    }

    // The nearest upward-facing surface below, ignoring the creature and the body.
    private bool FloorBelow(Vector3 from, float range, out Vector3 point)
    {
        point = default;
        var hits = Physics.RaycastAll(from, Vector3.down, range,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        foreach (var h in hits)
        {
            var hit = h.collider.transform;
            if (hit.IsChildOf(transform)) continue;
            if (body != null && hit.IsChildOf(body.transform)) continue;
            if (pieceKeeper != null && hit.IsChildOf(pieceKeeper.transform)) continue;
            if (h.normal.y < 0.5f) continue; // a ceiling, a wall: not the ground
            if (h.distance >= best) continue;
            best = h.distance;
            point = h.point;
        }
        // False when every hit was skipped or nothing was hit.
        return best < float.MaxValue;
    }

    private void FixedUpdate()
    {
        if (!lowerHeld || gripL == null) return;
        for (int i = 0; i < legParts.Count; i++)
        {
            var l = legParts[i];
            if (l != null) l.MovePosition(LegSpot(i));
        }
    }

    // Skinned meshes are posed by their bone arrays, so bones on the wrong side
    // of the tear are replaced by stand-ins that follow the right piece.
    private void RebindLegs(DeadBodyInfo b, Transform pelvis)
    {
        var legRoots = legParts.ConvertAll(r => r.transform);
        bool InLeg(Transform t)
        {
            foreach (var r in legRoots)
                if (t == r || t.IsChildOf(r)) return true;
            return false;
        }
        // Meshes centred below this height belong to the legs.
        float hips = 0;
        // Average height of the leg roots, e.g. roots at 0.9 and 1.1 give 1.0. legParts is never
        // empty here, so there is no division by zero.
        foreach (var r in legRoots) hips += r.position.y / legRoots.Count;

        var renderers = b.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // A body with fewer than two skinned meshes is left unbound.
        if (renderers.Length < 2) return;

        var standIn = new Dictionary<Transform, Transform>();
        foreach (var skin in renderers)
        {
            bool leg = skin.bounds.center.y < hips;
            if (!leg && pelvis == null) continue;
            var bones = skin.bones;
            if (bones == null) continue;
            bool changed = false;
            for (int i = 0; i < bones.Length; i++)
            {
                var t = bones[i];
                // Bones already on the mesh's own side of the tear are kept.
                if (t == null || InLeg(t) == leg) continue;
                if (!standIn.TryGetValue(t, out var alt))
                {
                    alt = new GameObject("LegsStandIn_" + t.name).transform;
                    alt.SetParent(pieceKeeper.transform, false);
                    alt.SetPositionAndRotation(t.position, t.rotation);
                    alt.localScale = t.lossyScale;
                    pieceKeeper.Follow(alt, leg ? legRoots
                        : new List<Transform> { pelvis });
                    standIn[t] = alt;
                }
                bones[i] = alt;
                changed = true;
            }
            if (changed)
            {
                skin.bones = bones;
                if (skin.rootBone != null && standIn.TryGetValue(skin.rootBone, out var newRoot))
                    skin.rootBone = newRoot;
                // Keeps the bounds computed every frame, since the bones now lie far apart.
                skin.updateWhenOffscreen = true;
            }
        }
    }

    // Groups the body's parts by the joints still linking them.
    private static List<List<Rigidbody>> Pieces(DeadBodyInfo b, HashSet<Joint> cut)
    {
        var links = new Dictionary<Rigidbody, List<Rigidbody>>();
        void Link(Rigidbody x, Rigidbody y)
        {
            if (x == null || y == null) return;
            if (!links.TryGetValue(x, out var l)) links[x] = l = new List<Rigidbody>();
            l.Add(y);
        }
        foreach (var j in b.GetComponentsInChildren<Joint>(true))
        {
            if (cut.Contains(j)) continue;
            var mine = j.GetComponent<Rigidbody>();
            // Links go both ways so the walk below finds a piece from any of its parts.
            Link(mine, j.connectedBody);
            Link(j.connectedBody, mine);
        }

        var pieces = new List<List<Rigidbody>>();
        var seen = new HashSet<Rigidbody>();
        foreach (var b0 in b.bodyParts)
        {
            if (b0 == null || seen.Contains(b0)) continue;
            // A part with no remaining joints forms a group of its own.
            var group = new List<Rigidbody> { b0 };
            seen.Add(b0);
            var q = new Queue<Rigidbody>();
            q.Enqueue(b0);
            while (q.Count > 0)
            {
                if (!links.TryGetValue(q.Dequeue(), out var near)) continue;
                foreach (var r in near)
                {
                    // seen.Add is false for a part already grouped, so each part ends up in
                    // exactly one group.
                    if (r == null || !seen.Add(r)) continue;
                    group.Add(r);
                    q.Enqueue(r);
                }
            }
            pieces.Add(group);
        }
        return pieces;
    }

    // Keeps the creature's colliders from hitting the body it carries.
    private void IgnoreOwnBody(DeadBodyInfo b, bool ignore)
    {
        if (b == null) return;
        var mine = GetComponentsInChildren<Collider>(true);
        var theirs = new List<Collider>(b.GetComponentsInChildren<Collider>(true));
        if (pieceKeeper != null) theirs.AddRange(pieceKeeper.GetComponentsInChildren<Collider>(true));
        foreach (var c in theirs)
            foreach (var m in mine)
                if (c != null && m != null && c.enabled && m.enabled)
                    Physics.IgnoreCollision(c, m, ignore);
    }

    // Damping while carried, restored when let go.
    private static void Calm(DeadBodyInfo b, bool on)
    {
        if (b == null || b.bodyParts == null) return;
        foreach (var r in b.bodyParts)
        {
            if (r == null) continue;
            r.drag = on ? 3f : 0.05f;
            r.angularDrag = on ? 6f : 0.05f;
            r.maxAngularVelocity = on ? 6f : 7f;
            r.solverIterations = on ? 20 : 6;
        }
    }

    // Lets the legs fall where they were held.
    private void ReleaseLower()
    {
        // Calling this a second time does nothing.
        if (!lowerHeld) return;
        lowerHeld = false;

        foreach (var leg in legParts)
        {
            if (leg == null) continue;
            leg.isKinematic = false;
            // Every rigidbody under the leg is reset, not only the root.
            foreach (var b in leg.GetComponentsInChildren<Rigidbody>(true))
            {
                b.velocity = Vector3.zero;
                b.angularVelocity = Vector3.zero;
                b.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            }
            FloorOnly(leg);
        }
        legParts.Clear();
    }

    // The leg's colliders collide with the level's layers only.
    private static void FloorOnly(Rigidbody leg)
    {
        // A fixed mask is used when StartOfRound is absent.
        int floor = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 2305;
        foreach (var c in leg.GetComponentsInChildren<Collider>(true))
        {
            if (c == null) continue;
            c.enabled = true;
            c.isTrigger = false;
            c.includeLayers = floor;
            c.excludeLayers = ~floor;
        }
    }

    internal void Drop(string why)
    {
        // Cleared even with no body, so a pending pickup is also cancelled.
        victim = null;
        if (body == null) return;
        ReleaseLower();
        // Left alone if something other than the grip now holds the body.
        if (body.attachedTo == gripR) { body.attachedTo = null; body.attachedLimb = null; }
        if (body.bodyParts != null)
            foreach (var r in body.bodyParts)
                if (r != null && !r.isKinematic) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
        Calm(body, false);
        body.bodyBleedingHeavily = true;
        body = null;
        // Only the reference is dropped; the legs object stays in the scene.
        pieceKeeper = null;
    }

    private void OnDestroy()
    {
        // A body still frozen while waiting must not stay kinematic.
        Unfreeze();
        Drop("gone");
    }

    // A victim's body that spawns before it is taken is held still until then.
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SpawnDeadBody")]
    private static class OnSpawnBody
    {
        [HarmonyPostfix]
        private static void Postfix(GameNetcodeStuff.PlayerControllerB deadPlayerController)
        {
            // Runs inside the game's death routine: an error here must not break it.
            try
            {
                if (deadPlayerController == null || deadPlayerController.deadBody == null) return;
                foreach (var ai in BacteriaAI.All)
                {
                    var car = ai != null ? ai.GetComponent<BacteriaCarry>() : null;
                    // Only a creature waiting on this player and carrying nothing yet.
                    if (car == null || car.victim != deadPlayerController || car.body != null) continue;
                    var b = deadPlayerController.deadBody;
                    foreach (var r in b.GetComponentsInChildren<Rigidbody>(true))
                    {
                        r.velocity = Vector3.zero;
                        r.angularVelocity = Vector3.zero;
                        r.isKinematic = true;
                        // Limits how hard an overlap can push the frozen body out.
                        r.maxDepenetrationVelocity = 1f;
                    }
                    car.IgnoreOwnBody(b, true);
                    car.frozen = b;
                    // Only the first matching creature freezes the body.
                    break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Bacteria] body spawn hold failed: " + e.Message); }
        }
    }
}
