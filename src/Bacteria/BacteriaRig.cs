using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BackroomsLevel0.Bacteria
{
    // Procedural pose rig for the Bacteria model. No animation clip: every bone's rest rotation is read at spawn. Each
    // LateUpdate the bones are reset to rest and posed by math. That math is driven by the measured ground speed and the
    // behaviour state.
    internal sealed class BacteriaRig : MonoBehaviour
    {
        private BacteriaAI ai;
        private Transform model;
        private Transform[] b;
        private Quaternion[] rest;

        internal float Ducking { get { return duck; } }

        // Headroom above a point: drop to the floor first, then probe upward at both sides of the body and take the higher.
        private float Clearance(Vector3 at, Vector3 up)
        {
            // A zero mask is read again on the next call.
            if (roomMask == 0) { roomMask = DungeonDiagnostics.RoomMask(); }
            int solid = roomMask;
            RaycastHit hit;
            // With no floor within 3 m below the probe start, the given point itself is used.
            Vector3 origin = Physics.Raycast(at + up * 1.2f, -up, out hit, 3f, solid, QueryTriggerInteraction.Ignore) ? hit.point : at;
            Vector3 a = transform.right * 0.35f;
            // The probe starts 0.3 above the floor, so that is added back. 99 means nothing solid
            // within 8 m.
            float left = Physics.Raycast(origin - a + up * 0.3f, up, out hit, 8f, solid, QueryTriggerInteraction.Ignore) ? hit.distance + 0.3f : 99f;
            float right = Physics.Raycast(origin + a + up * 0.3f, up, out hit, 8f, solid, QueryTriggerInteraction.Ignore) ? hit.distance + 0.3f : 99f;
            return Mathf.Max(left, right);
        }
        private float ceilingAt = 99f;
        private float headerAt = 99f;
        private float duckSide = 1f;
        private float duckUntil = -1f;
        private static int roomMask;   // read once and shared by every rig
        internal Transform GripR { get { return tipR < 0 ? null : b[tipR]; } }
        internal Transform GripL { get { return tipL < 0 ? null : b[tipL]; } }

        // Whether any arm segment comes near the vertical segment a body standing at `feet` occupies.
        internal bool ArmTouches(Vector3 feet)
        {
            if (b == null) { return false; }
            // At scale 1 the reach is 0.36.
            float reach = 0.3f + 0.06f * ai.Scale;
            Vector3 low = feet + Vector3.up * 0.4f, high = feet + Vector3.up * 1.6f;
            return Touches(upL, foreL, low, high, reach) || Touches(foreL, handL, low, high, reach) || Touches(handL, tipL, low, high, reach)
                || Touches(upR, foreR, low, high, reach) || Touches(foreR, handR, low, high, reach) || Touches(handR, tipR, low, high, reach);
        }

        private bool Touches(int from, int to, Vector3 low, Vector3 high, float reach)
        {
            if (from < 0 || to < 0) { return false; }
            Vector3 a = b[from].position, c = b[to].position;
            // Sample the segment: with two endpoints only, an elbow bent around a pillar puts both ends beside it
            // while the elbow itself is nowhere near, and the test reads the arm as clear.
            for (int s = 0; s <= 4; s++)
            {
                Vector3 p = Vector3.Lerp(a, c, s / 4f);
                // Closest point on the vertical segment between low and high. The test is
                // therefore distance to that segment, not to a single point.
                Vector3 near = new Vector3(low.x, Mathf.Clamp(p.y, low.y, high.y), low.z);
                if ((p - near).sqrMagnitude < reach * reach) { return true; }
            }
            return false;
        }
        private int root, pelvis, chest, neck, head;
        private int clavL, upL, foreL, handL, clavR, upR, foreR, handR, tipL, tipR;
        private int[] fingers;
        private int thighL, shinL, footL, thighR, shinR, footR;
        private float speed, phase, hunch, hipH, topH, nextCeiling;
        /// <summary>
        /// Without the right tip bone, a point 2.5 above the body is used.
        /// </summary>
        internal Vector3 HoldPoint { get { return tipR < 0 ? transform.position + Vector3.up * 2.5f : b[tipR].position; } }
        private Vector3 lastPos;
        private float seed, killBlendStart = -10f;
        private Vector3 headSnap, headSnapCur; private float nextHeadSnap;
        private Vector2 twL, twLTarget, twR, twRTarget; private float nextTwL, nextTwR;
        private float duck; private float duckBow;
        private bool doorway;

        private float flinch, flinchYaw;
        private float deadT;                       // how long this body has been dead
        private float lastStepSin;                 // to sense the foot crossing under the body: that is one step, not a frame
        private GameNetcodeStuff.PlayerControllerB victimSeen;      // which body the hold below was taken for
        private Vector3 victimFrom, victimAt;        // where they were standing when the kill started, and where the pull has got them to
        private bool victimTurned;                   // whether they have been turned to face it yet
        private const float KillBlendSeconds = 1.1f;
        private Quaternion[] killSnap;               // the kill pose frozen each frame, blended out of after it
        private bool snapped;                        // whether we are currently inside a kill, used to detect its end

        private Quaternion modelRest = Quaternion.identity, spinW = Quaternion.identity;

        internal BacteriaRig Init(BacteriaAI owner, Transform modelRoot, Transform[] bones)
        {
            ai = owner;
            model = modelRoot;
            b = bones;
            modelRest = model.localRotation;
            rest = new Quaternion[b.Length];
            for (int i = 0; i < b.Length; i++) { rest[i] = b[i].localRotation; }
            root = Find("_rootJoint"); pelvis = Find("Bone_01"); chest = Find("Bone.002_03");
            neck = Find("Bone.038_029"); head = Find("Bone.039_030");
            clavL = Find("Bone.003_04"); upL = Find("Bone.004_05"); foreL = Find("Bone.005_06"); handL = Find("Bone.006_07"); tipL = Find("Bone.010_010");
            clavR = Find("Bone.016_016"); upR = Find("Bone.017_017"); foreR = Find("Bone.018_018"); handR = Find("Bone.019_019"); tipR = Find("Bone.023_023");
            thighL = Find("Bone.030_032"); shinL = Find("Bone.031_033"); footL = Find("Bone.032_034");
            thighR = Find("Bone.034_036"); shinR = Find("Bone.035_037"); footR = Find("Bone.036_038");
            fingers = new[] { Find("Bone.007_08"), Find("Bone.008_00"), Find("Bone.010_010"), Find("Bone.011_011"), Find("Bone.013_013"),
                              Find("Bone.014_014"), Find("Bone.020_020"), Find("Bone.021_021"), Find("Bone.023_023"), Find("Bone.024_024"),
                              Find("Bone.026_026"), Find("Bone.027_027") };
            // Measured from the model at spawn, with a scaled guess when the pelvis bone is
            // missing.
            hipH = pelvis >= 0 ? b[pelvis].position.y - transform.position.y : 1.2f * ai.Scale;
            topH = BacteriaConfig.Height.Value;
            // Picked once, when the body is made, so the noise differs between bodies but not between frames
            seed = (int)(owner.NetworkObjectId % 1000) * 0.731f;
            lastPos = transform.position;   // seed so the first frame reads zero, not its whole distance from the origin
            return this;
        }
        private int Find(string name)
        {
            for (int i = 0; i < b.Length; i++) { if (b[i].name == name) { return i; } }
            // -1 marks a missing bone. Rot, Touches, Reach and the grip properties all skip it.
            Plugin.Log.LogWarning("[Bacteria] rig: no bone " + name); return -1;
        }

        private void Rot(int i, Vector3 axis, float degrees)
        {
            if (i < 0 || degrees == 0f) { return; }
            b[i].rotation = Quaternion.AngleAxis(degrees, axis) * b[i].rotation;
        }

        // Perlin noise in -1..1, offset per body by its seed.
        private float Noise(float x, float salt)
        {
            return (Mathf.PerlinNoise(x, seed + salt) - 0.5f) * 2f;
        }

        internal void Flinch()
        {
            flinch = 1f;
            flinchYaw = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        }

        private void LateUpdate()
        {
            // Nothing to pose before Init.
            if (ai == null || b == null) { return; }

            // The floor on dt keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f), t = Time.time, sc = ai.Scale;

            // Measured rather than read off a component, and eased so a single jump in position cannot spin the gait.
            Vector3 pos = transform.position, d = pos - lastPos; d.y = 0f; lastPos = pos;
            // Frame-rate independent easing. At 60 fps, 1 - exp(-8/60) moves about 12.5% of the
            // gap each frame.
            speed = Mathf.Lerp(speed, d.magnitude / dt, 1f - Mathf.Exp(-8f * dt));
            if (speed > 30f) { speed = 0f; }   // a teleport is not something to move at

            // Rot composes onto the current rotation, so without this reset every bone would keep
            // turning further each frame.
            for (int i = 0; i < b.Length; i++) { b[i].localRotation = rest[i]; }   // restore every rest, then pose each region
            model.localPosition = Vector3.zero;
            model.localRotation = modelRest;

            spinW = Quaternion.identity;
            Vector3 R = spinW * transform.right, U = transform.up, F = spinW * transform.forward;

            int pose = ai.State;
            bool killing = ai.isEnemyDead, gripped = ai.killVictim != null, dazed = ai.stunNormalizedTimer > 0f;
            float wake = ai.WakeProgress;
            // State 0 is fully asleep. In state 1 this fades from 1 to 0 as wake goes from 0.1 to
            // 0.95. Every other state reads 0.
            float asleep = pose == 1 ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.95f, wake)) : (pose == 0 ? 1f : 0f);
            // Zero at both ends of the wake and peaking at wake 0.5.
            float easing = pose == 1 ? Mathf.Sin(wake * Mathf.PI) : 0f;
            float awake = 1f - asleep;
            // Moving saturates at 1.2 m/s times scale. Run ramps from 0 at 4.5 m/s to 1 at 7.5 m/s
            // and is not scaled.
            float moving = killing | gripped ? 0f : Mathf.Clamp01(speed / (1.2f * sc));
            float run = killing | gripped ? 0f : Mathf.Clamp01((speed - 4.5f) / 3f);
            bool locked = awake > 0.99f && !killing && !gripped && speed < 0.4f && (pose == 3 || pose == 2);
            bool alert = pose == 3 || pose == 2;
            deadT = killing ? deadT + dt : 0f;
            // Reaches its full settle 1.2 s after death.
            float fell = Mathf.SmoothStep(0f, 1f, deadT / 1.2f);
            flinch = Mathf.MoveTowards(flinch, 0f, dt * 3f);

            float steps = Mathf.Lerp(1.3f, 2.6f, run) * sc;
            // Phase advances π per `steps` metres travelled, so the stride sine changes sign once
            // every `steps` metres. At scale 1 that is one footstep per 1.3 m walking and per 2.6
            // m running.
            phase += speed / steps * Mathf.PI * dt;
            float swing = Mathf.Sin(phase);

            // The ceiling is sampled along this body's own route: behind, here, and at three points ahead.
            if (t >= nextCeiling)
            {
                nextCeiling = t + (speed < 0.3f ? 0.3f : 0.1f);
                // Look-ahead distance is at least 1. At speed 6 it is 2.1, times scale.
                float reach = Mathf.Max(1f, speed * 0.35f);
                float left = Clearance(pos - F * 1.2f * sc, U);
                float here = Clearance(pos + F * 0.35f * sc, U);
                float ahead = Clearance(pos + F * reach * sc, U);
                float near = Clearance(pos + F * (reach + 0.8f) * sc, U);
                float far = Clearance(pos + F * (reach + 2.2f) * sc, U);
                ceilingAt = here;
                // A doorway is a passage lower than the body that is also lower than what lies behind and beyond it.
                float passage = Mathf.Min(here, Mathf.Min(ahead, near));
                float ahead2 = Mathf.Min(left, far);
                // Needs the passage lower than the body by 0.2, at least 0.3 lower than both the
                // space behind and the space far ahead, and the body moving. A uniformly low room
                // therefore never counts as a doorway.
                if (passage < topH - 0.2f && passage < ahead2 - 0.3f && moving > 0.05f)
                {
                    // Keep the side when one is already being taken, so it does not flip on every probe.
                    if (t > duckUntil) { duckSide = UnityEngine.Random.value < 0.5f ? -1f : 1f; }
                    headerAt = passage;
                    // Rough time to walk through. At speed 3 and scale 1, reach is 1.05, so (1.05
                    // + 1.6) / 3 ≈ 0.88 s. The result is clamped to 0.5–2.5 s.
                    float pass = (reach + 1.6f * sc) / Mathf.Max(1.2f, speed);
                    // Max, so a later probe never cuts a duck already in progress short.
                    duckUntil = Mathf.Max(duckUntil, t + Mathf.Clamp(pass, 0.5f, 2.5f));
                }
            }
            doorway = t < duckUntil;
            if (!doorway) { headerAt = 99f; }
            bool ducking = doorway && awake > 0.9f && !killing && !gripped;
            // Ducks in over about 0.22 s and straightens over 0.5 s.
            duck = Mathf.MoveTowards(duck, ducking ? 1f : 0f, dt * (ducking ? 4.5f : 2f));
            // While ducking, the lower of the doorway header and the current ceiling wins. 0.12 is
            // headroom kept under it.
            float floor = (duck > 0.01f ? Mathf.Min(headerAt, ceilingAt) : ceilingAt) - 0.12f;
            float drop = 0.3f * sc * duck;
            // Bend the spine so the top of the body fits under the floor line. With hipH 1.2, topH
            // 3 and floor + drop 2.1, the ratio is 0.9 / 1.8 = 0.5, giving acos 60°. The 0.15
            // clamp caps the bend near 81°. Max(0.3, ...) keeps the divisor positive when topH is
            // not above hipH.
            float bent = floor + drop >= topH ? 0f : Mathf.Acos(Mathf.Clamp((floor + drop - hipH) / Mathf.Max(0.3f, topH - hipH), 0.15f, 1f)) * Mathf.Rad2Deg;
            hunch = Mathf.MoveTowards(hunch, bent, 110f * dt);
            float through = Mathf.SmoothStep(0f, 1f, duck);
            duckBow = 18f * through;
            float shake = killing ? 0f : Mathf.Max(new[] { 0.25f + 0.5f * run, easing * 2.2f, dazed ? 2f : 0f, gripped ? 0.6f : 0f }) * awake;
            Twitch(ref twL, ref twLTarget, ref nextTwL, shake, dt);
            Twitch(ref twR, ref twRTarget, ref nextTwR, shake, dt);

            float bob = awake * moving * (6f + 22f * run);
            // The wake is the Bacteria getting up: the body lifts over the last part of it
            float lift = pose == 1 ? Mathf.Sin(Mathf.Clamp01(Mathf.InverseLerp(0.55f, 1f, wake)) * Mathf.PI) : 0f;
            Rot(pelvis, R, (bob + hunch) * 0.6f + duckBow * 0.6f + 22f * asleep - 16f * lift
                + Mathf.Sin(wake * Mathf.PI * 3f) * 8f * easing + fell * 75f);
            Rot(pelvis, U, swing * 7f * moving + flinch * 12f * flinchYaw + 22f * through * duckSide);
            Rot(pelvis, F, Mathf.Cos(phase) * 4f * moving);
            Rot(chest, R, (bob + hunch) * 0.4f + duckBow * 0.4f - flinch * 18f + 20f * asleep - 14f * lift);
            Rot(chest, F, 8f * asleep + Noise(t * 6f, 1f) * 7f * run * (1f - through) + (dazed ? Noise(t * 25f, 2f) * 10f : 0f) + Noise(t * 14f, 3f) * 9f * easing
                + 10f * through * duckSide);
            Rot(chest, U, Noise(t * 5f, 4f) * 8f * run);

            // the body sinks a little on each step, settles when dead and lowers while ducking
            model.position += U * ((Mathf.Abs(swing) - 0.5f) * 0.07f * sc * moving)
                - U * (0.9f * sc * fell) - U * drop * through;

            // The head only snaps while the body is reacting: running, waking, in state 4, dazed. Every other state holds still
            float snapW = Mathf.Max(new[] { run, easing * 1.5f, pose == 4 ? 0.6f : 0f, dazed ? 1.2f : 0f }) * (killing ? 0f : 1f);
            if (t >= nextHeadSnap)
            {
                nextHeadSnap = t + UnityEngine.Random.Range(0.08f, 0.4f);
                // A zero target when the body is calm, so the head eases back to centre.
                headSnap = snapW > 0.05f
                    ? new Vector3(UnityEngine.Random.Range(-15f, 15f), UnityEngine.Random.Range(-28f, 28f), UnityEngine.Random.Range(-32f, 32f)) * snapW
                    : Vector3.zero;
            }
            headSnapCur = Vector3.Lerp(headSnapCur, headSnap, 1f - Mathf.Exp(-30f * dt));
            float yaw = headSnapCur.y + (alert && !locked ? Mathf.Sin(t * 0.9f) * 25f * moving : 0f) + (locked ? Mathf.Sin(t * 0.7f) * 30f : 0f);
            float roll = headSnapCur.z * (1f - 0.7f * through) + (locked ? 22f : 0f) + 22f * asleep + fell * 40f + 28f * through * duckSide;
            float tilt = headSnapCur.x * (1f - 0.7f * through) + 35f * asleep - 30f * lift * lift;
            Rot(neck, R, -(bob + hunch) * 0.55f * awake + duckBow * 0.4f);
            Rot(neck, U, yaw * 0.4f);
            Rot(head, U, yaw * 0.6f);
            Rot(head, R, tilt);
            Rot(head, F, roll);

            // Swing: shoulders counter-phase to the legs, forearms trail the shoulders.
            float hang = (bob + hunch) * awake + duckBow;
            float lag = Mathf.Sin(phase - 0.7f);
            Arm(-1f, upL, foreL, twL, swing, lag, hang, moving, run, asleep, fell, duck, t, 10f);
            float laden = ai.carry != null && ai.carry.Dragging && !gripped ? 1f : 0f;
            // While dragging, the right arm keeps only 30% of its gait swing and is lifted by 14°.
            Arm(1f, upR, foreR, twR, -swing * (1f - 0.7f * laden), -lag * (1f - 0.7f * laden), hang, moving, run, asleep, fell, duck, t, 20f);
            Rot(upR, R, 14f * laden);

            for (int f = 0; f < fingers.Length; f++)
            {
                Rot(fingers[f], R, Noise(t * (1.5f + 3f * run), 30f + f) * (12f * awake + 25f * run + 30f * easing)
                    + 25f * asleep * (f % 2 == 0 ? 1f : -0.5f));
            }

            // knee bias rises with the duck: the knees do the drop instead of the feet coming off the floor
            float knee = hunch * 0.12f + 10f * run * awake + 10f * asleep + 40f * fell + 38f * through;
            Leg(-1f, thighL, shinL, footL, phase, moving, run, knee, asleep, fell);
            // Half a cycle behind the left leg.
            Leg(1f, thighR, shinR, footR, phase + Mathf.PI, moving, run, knee, asleep, fell);

            if (gripped)
            {
                KillPose(R, U, F, sc);
            }
            else
            {
                victimSeen = null;
            }

            // Must run after every pose step, KillPose included. It freezes or blends the finished
            // pose for this frame.
            KillBlend(gripped, t);

            Footsteps(swing, moving, run, awake, killing || gripped);
        }

        // A held twitch angle, eased to a fresh random target the rest of the time. Amplitude scales with k.
        private void Twitch(ref Vector2 tw, ref Vector2 target, ref float next, float k, float dt)
        {
            if (Time.time >= next)
            {
                // Larger k picks sooner. The Max(0.3, ...) caps the wait at 2 s; at k = 2 it is
                // 0.06–0.3 s.
                next = Time.time + UnityEngine.Random.Range(0.12f, 0.6f) / Mathf.Max(0.3f, k);
                target = new Vector2(UnityEngine.Random.Range(-35f, 35f), UnityEngine.Random.Range(-30f, 30f)) * k;
            }
            tw = Vector2.Lerp(tw, target, 1f - Mathf.Exp(-25f * dt));
            // The target decays toward zero, so a twitch relaxes between picks.
            target = Vector2.Lerp(target, Vector2.zero, 1f - Mathf.Exp(-6f * dt));
        }
        // The arms, shared by every pose. `hang` rotates the whole arm forward about the body's side axis, `swing` adds the
        // gait swing, `tw` layers twitches on top.
        private void Arm(float side, int up, int fore, Vector2 tw, float swing, float swingLag, float hang, float move, float run, float dormantW, float deadW, float duckW, float t, float salt)
        {
            Vector3 R = spinW * transform.right, F = spinW * transform.forward;
            float m = move * (1f - run);
            float e = -hang * 0.9f * (1f - deadW) + swing * (14f * m + 30f * run) + Noise(t * 7f, salt) * 8f * run + tw.x + 25f * dormantW - 25f * duckW;
            float f = Mathf.Cos(phase * 2f) * 8f * run + Noise(t * 9f, salt + 1f) * 9f * run + tw.y + 145f * dormantW
                    + 6f * move - 18f * duckW;
            Rot(up, R, e * (1f - deadW * 0.5f));
            Rot(up, F, side * f * (1f - deadW));
            Rot(fore, R, swingLag * (10f * m + 22f * run) + Noise(t * 11f, salt + 2f) * 8f * run + tw.x * 0.5f - 30f * duckW);
            Rot(fore, F, side * (Noise(t * 10f, salt + 3f) * 11f * run - 35f * dormantW));
        }

        // One leg: the hip swings it back and forth, the knee folds it up to clear the floor.
        private void Leg(float side, int thigh, int shin, int foot, float ph, float move, float run, float kneeBias, float dormantW, float deadW)
        {
            Vector3 R = spinW * transform.right, F = spinW * transform.forward;
            float sweep = Mathf.Lerp(20f, 38f, run) * move;
            float lift = Mathf.Lerp(25f, 60f, run) * move;
            // The knee folds only over the half of the cycle where cos is positive.
            float bend = Mathf.Max(0f, Mathf.Cos(ph)) * lift + kneeBias;
            Rot(thigh, R, -Mathf.Sin(ph) * sweep - kneeBias * 0.6f - deadW * 20f);
            Rot(thigh, F, side * 6f * dormantW);
            Rot(shin, R, bend);
            Rot(foot, R, -bend * 0.4f);
        }

        // A step sound each time the stride sine changes sign, and a camera shake for the local player when close.
        private void Footsteps(float sp, float move, float run, float awake, bool quiet)
        {
            // Once per step: the sign of the stride sine crossing, not once a frame while it stays beyond the threshold
            bool landed = !Mathf.Approximately(Mathf.Sign(sp), Mathf.Sign(lastStepSin));
            lastStepSin = sp;
            // No step while still, half asleep, or during a death or grab.
            if (!landed || quiet || move < 0.25f || awake < 0.9f) { return; }
            BacteriaSounds.Play(ai.Sfx, BacteriaSounds.Random(BacteriaSounds.StepClips), 1.1f + 0.5f * run, UnityEngine.Random.Range(0.6f, 0.7f));
            BacteriaSounds.Play(ai.bassSource != null ? ai.bassSource : ai.Sfx, BacteriaSounds.Random(BacteriaSounds.StepBass), 0.65f + 0.55f * run, UnityEngine.Random.Range(0.72f, 0.85f));

            // The shake is only for the local screen: closer when walking, further when running.
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || local.isPlayerDead || HUDManager.Instance == null) { return; }
            float d = Vector3.Distance(local.transform.position, transform.position);
            // Within 7 × scale when running, otherwise within 3 × scale.
            if ((run > 0.35f && d < 7f * ai.Scale) || d < 3f * ai.Scale) { HUDManager.Instance.ShakeCamera(ScreenShakeType.Big); }
        }

        private void KillBlend(bool killing, float t)
        {
            if (killing)
            {
                // Reallocated only when the bone count differs.
                if (killSnap == null || killSnap.Length != b.Length) { killSnap = new Quaternion[b.Length]; }
                for (int i = 0; i < b.Length; i++) { killSnap[i] = b[i].localRotation; }
                snapped = true;
                return;
            }
            // The ramp starts on the first frame after the grab ends.
            if (snapped) { snapped = false; killBlendStart = t; }    // leaving the kill: start the ramp

            float a = (t - killBlendStart) / KillBlendSeconds;
            // killBlendStart starts at -10, so before any grab the ramp already reads as done.
            if (a >= 1f || killSnap == null) { return; }             // ramp done, or nothing frozen yet: leave the pose as it is
            float k = Mathf.SmoothStep(0f, 1f, a);
            // From the frozen grab pose toward the pose just computed this frame.
            for (int i = 0; i < b.Length; i++) { b[i].localRotation = Quaternion.Slerp(killSnap[i], b[i].localRotation, k); }   // each bone back to its normal pose
        }

        // The grab: the victim is lifted from where they stood to a hold point in front of and above the body, shaken,
        // struck, and then let go, while both arms reach for the hold.
        private void KillPose(Vector3 R, Vector3 U, Vector3 F, float s)
        {
            var who = ai.killVictim;
            float t = Time.time - ai.killStart;
            // A different victim resets the start point and the facing.
            if (victimSeen != who) { victimSeen = who; victimFrom = who.transform.position; victimAt = victimFrom; victimTurned = false; }

            Vector3 from = victimFrom + Vector3.up * 1.7f;
            // Capped by the sampled ceiling less 0.3.
            float lift = Mathf.Min(2.75f * s, ceilingAt - 0.3f);
            Vector3 hold = transform.position + F * (0.85f * s) + U * lift;
            // The rise runs from 0.25 s to 0.75 s into the grab.
            float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.75f, t));
            Vector3 at = Vector3.Lerp(from, hold, u);
            Vector3 steady = at;
            // Timeline: a held pulse from 0.75 to 1.65 s, a wild shake from 1.65 to 2.05 s, then
            // the strike once killPopped is set.
            bool risen = t > 0.75f && t < 1.65f;
            float thud = risen ? Mathf.Sin(Mathf.InverseLerp(0.75f, 1.65f, t) * Mathf.PI) : 0f;
            bool wild = t > 1.65f && t < 2.05f;
            float punch = wild ? Mathf.InverseLerp(1.65f, 2.05f, t) : 0f;
            Vector3 shake = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * (0.015f + 0.05f * punch + 0.02f * thud);
            if (wild || risen)
            {
                Vector3 shorten = U * (0.18f * punch * s + 0.12f * thud * s);
                at += shake + shorten;
                // The victim follows `steady`, which carries the lift but not the random shake.
                steady += shorten;
            }
            // the raised chest, turned over, and the head behind it
            Rot(chest, R, -12f * thud); Rot(neck, R, -22f * thud);
            Rot(head, R, -18f * thud + UnityEngine.Random.Range(-4f, 4f) * thud); Rot(head, U, UnityEngine.Random.Range(-6f, 6f) * thud);
            float since = t - 2.05f;
            float bite = ai.killPopped ? Mathf.Clamp01(since / 0.22f) : 0f;
            // Back-style ease from 0 to 1 that overshoots before settling. At bite 0 it gives 1 -
            // 2.70158 + 1.70158 = 0, at bite 1 it gives 1, and at bite 0.8 it gives about 1.05.
            // The hands fly a little past their recoil offset and come back.
            float recoil = ai.killPopped ? 1f + 2.70158f * Mathf.Pow(bite - 1f, 3f) + 1.70158f * Mathf.Pow(bite - 1f, 2f) : 0f;
            // Rises over 0.06 s, then decays with a half-life of about 0.14 s.
            float punched = ai.killPopped ? Mathf.Exp(-since * 5f) * Mathf.Clamp01(since / 0.06f) : 0f;
            Rot(pelvis, R, -10f * punched); Rot(chest, R, -22f * punched); Rot(head, R, -28f * punched);
            // the arms let go of the hold after the strike
            float letGo = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((since - 0.9f) / 0.7f));
            Vector3 rH = at + (U * 0.6f + R * 0.5f) * s * recoil;
            Vector3 lH = at - U * 0.95f - F * 0.05f + (-U * 0.5f - R * 0.6f) * s * recoil;
            float arise = Mathf.Clamp01(t / 0.25f);
            float armW = arise * (1f - letGo);
            Rot(pelvis, R, (10f + 8f * punch) * armW);
            Rot(chest, F, wild ? UnityEngine.Random.Range(-6f, 6f) * punch : 0f);
            Rot(head, R, 12f * armW); Rot(head, F, 25f * armW + (wild ? UnityEngine.Random.Range(-10f, 10f) * punch : 0f));
            Reach(new[] { upR, foreR, handR }, tipR, rH, armW);
            float misc = arise * (1f - letGo);
            // The shake is subtracted back out during the wild phase.
            Reach(new[] { upL, foreL, handL }, tipL, lH + (wild ? -shake : Vector3.zero), misc);

            if (!ai.killPopped && !who.isPlayerDead && t > 0.175f)
            {
                // The victim follows the hold, eased so the pull does not jump.
                Vector3 onto = steady - Vector3.up * 1.72f;
                victimAt = Vector3.Lerp(victimAt, onto, 1f - Mathf.Exp(-10f * Time.deltaTime));
                who.transform.position = victimAt;
                // Turned only once per victim.
                if (!victimTurned)
                {
                    victimTurned = true;
                    Vector3 face = transform.position - who.transform.position;
                    face.y = 0f;
                    // LookRotation needs a non-zero direction.
                    if (face.sqrMagnitude > 0.01f) { who.transform.rotation = Quaternion.LookRotation(face); }
                }
                who.fallValue = 0f; who.fallValueUncapped = 0f;  // being carried is not falling
            }
        }

        // Move one chain's end bone toward a world-space target. CCD, four passes. Weighted, so the reach can be faded in and out.
        private void Reach(int[] chain, int effector, Vector3 target, float weight)
        {
            if (weight <= 0.001f || effector < 0) { return; }
            for (int pass = 0; pass < 4; pass++)
            {
                // From the joint nearest the end back toward the root.
                for (int c = chain.Length - 1; c >= 0; c--)
                {
                    if (chain[c] < 0) { continue; }
                    Transform joint = b[chain[c]];
                    Vector3 toEnd = b[effector].position - joint.position, toTarget = target - joint.position;
                    // A direction too short to define a rotation is skipped.
                    if (toEnd.sqrMagnitude < 0.000001f || toTarget.sqrMagnitude < 0.000001f) { continue; }
                    Quaternion turn = Quaternion.FromToRotation(toEnd, toTarget);
                    // Each joint takes only 70% of the turn, scaled by weight. Four passes move
                    // the end close but do not guarantee it reaches the target.
                    joint.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight * 0.7f) * joint.rotation;
                }
            }
        }
    }
}
