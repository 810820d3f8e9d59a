using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BackroomsLevel0.Bacteria;

/// <summary>
/// The kill's effects, borrowed from the Ghost Girl's ragdoll: her kill sound and blood splash, plus pools of the
/// victim's own blood on the floor around the body.
/// </summary>
internal static class BacteriaKillFx
{
    /// <summary>The index of the cut-in-half body among the game's ragdolls.</summary>
    internal const int HalfBody = 7;

    private const int GirlBody = 1;

    private static readonly AccessTools.FieldRef<PlayerControllerB, int> BloodIndex =
        AccessTools.FieldRefAccess<PlayerControllerB, int>("currentBloodIndex");

    private static ParticleSystem splash;
    private static bool searched;
    private static AudioClip popClip;

    /// <summary>
    /// Looked up once: searched is set before the search, so a missing splash is not searched for
    /// again and its warnings log only once.
    /// </summary>
    private static ParticleSystem Splash()
    {
        if (searched)
        {
            return splash;
        }
        searched = true;

        // Either list or slot may be absent; any gap leaves splash null rather than throwing.
        List<GameObject> bodies = StartOfRound.Instance != null ? StartOfRound.Instance.playerRagdolls : null;
        if (bodies != null && bodies.Count > GirlBody && bodies[GirlBody] != null)
        {
            DeadBodyInfo girl = bodies[GirlBody].GetComponent<DeadBodyInfo>();
            splash = girl != null ? girl.bloodSplashParticle : null;
        }
        if (splash == null)
        {
            Plugin.Log.LogWarning("[Bacteria] the Ghost Girl's blood splash was not found: no blood burst.");
        }
        if (bodies == null || bodies.Count <= HalfBody)
        {
            Plugin.Log.LogWarning("[Bacteria] the cut-in-half body is missing from this game version.");
        }
        return splash;
    }

    private static AudioClip PopClip()
    {
        // Runs the one-time search first, so its warnings appear even when only the sound is
        // wanted.
        Splash();
        // A missing clip has no flag, so it is looked up and warned about again on every call.
        if (popClip != null)
        {
            return popClip;
        }
        List<GameObject> bodies = StartOfRound.Instance != null ? StartOfRound.Instance.playerRagdolls : null;
        if (bodies != null && bodies.Count > GirlBody && bodies[GirlBody] != null)
        {
            DeadBodyInfo girl = bodies[GirlBody].GetComponent<DeadBodyInfo>();
            popClip = girl != null && girl.playAudioOnDeath != null ? girl.playAudioOnDeath.clip : null;
        }
        if (popClip == null)
        {
            Plugin.Log.LogWarning("[Bacteria] the Ghost Girl's kill sound was not found.");
        }
        return popClip;
    }

    /// <summary>
    /// The kill sound, played from the given source and transmitted over walkie-talkies, then the blood burst and the
    /// pools on the floor.
    /// </summary>
    internal static void Explode(PlayerControllerB victim, Vector3 waist, Vector3 forward, AudioSource source)
    {
        AudioClip clip = PopClip();
        // With no source or clip the kill is silent, but the blood still follows.
        if (source != null && clip != null)
        {
            // PlayOneShot takes the source's current pitch, so it is reset first.
            source.pitch = 1f;
            source.PlayOneShot(clip, BacteriaConfig.Volume.Value);
            // Radios carry the sound at the same configured volume as the local play.
            WalkieTalkie.TransmitOneShotAudio(source, clip, BacteriaConfig.Volume.Value);
        }
        BloodBurst(waist, forward);
        SpatterFloor(victim, waist);
    }

    /// <summary>
    /// Three copies of the Ghost Girl's splash: one straight up, one forward and up, one backward and down.
    /// </summary>
    internal static void BloodBurst(Vector3 waist, Vector3 forward)
    {
        ParticleSystem src = Splash();
        if (src == null)
        {
            return;
        }
        Burst(src, waist, Quaternion.LookRotation(Vector3.up), 1.8f);
        Burst(src, waist + forward * 0.2f + Vector3.up * 0.35f, Quaternion.LookRotation(forward + Vector3.up), 1.3f);
        Burst(src, waist - Vector3.up * 0.3f, Quaternion.LookRotation(-forward + Vector3.up * 0.5f), 1.3f);
    }

    private static void Burst(ParticleSystem src, Vector3 pos, Quaternion rot, float scale)
    {
        GameObject copy = Object.Instantiate(src.gameObject, pos, rot);
        copy.name = "BacteriaBloodBurst";
        copy.SetActive(true);
        copy.transform.localScale = Vector3.one * scale;

        // Every emitter plays once in world space; sub-emitters keep their own settings, the others become a single
        // spherical burst.
        foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            // Hierarchy scaling lets the copy's localScale enlarge the particles too.
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // World space: particles already emitted do not follow the copy's transform.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // Sub-emitters get only the one-shot and world-space settings; their bursts and shapes
            // stay as they were.
            if (IsSubEmitter(copy, ps))
            {
                continue;
            }
            m.duration = 0.2f;
            m.startDelay = 0f;
            m.startSpeed = new ParticleSystem.MinMaxCurve(3.5f * scale, 8f * scale);
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            m.gravityModifier = 1.6f;
            // The burst tops out at 70 * 1.8 = 126 particles, so the cap is raised to at least
            // 200.
            m.maxParticles = Mathf.Max(m.maxParticles, 200);
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 0f;
            e.rateOverDistance = 0f;
            // Counts scale with the burst: 1.8 gives 81 to 126 particles, 1.3 gives 58 to 91.
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(45f * scale), (short)(70f * scale)) });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.12f;
            sh.radiusThickness = 1f;
        }

        // Play(true) starts the root's children with it.
        copy.GetComponent<ParticleSystem>()?.Play(true);
        // Six seconds outlasts the 0.2 s burst plus the longest 1.3 s lifetime.
        Object.Destroy(copy, 6f);
    }

    private static bool IsSubEmitter(GameObject root, ParticleSystem ps)
    {
        // Only systems inside the copy, and only enabled sub-emitter modules, count as owners.
        foreach (ParticleSystem owner in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.SubEmittersModule subs = owner.subEmitters;
            if (!subs.enabled)
            {
                continue;
            }
            for (int i = 0; i < subs.subEmittersCount; i++)
            {
                if (subs.GetSubEmitterSystem(i) == ps)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Fourteen pools on the floor around the waist: three large ones close by, the rest smaller the further out they
    /// lie. Each is a kept copy of one of the victim's own pools.
    /// </summary>
    private static void SpatterFloor(PlayerControllerB victim, Vector3 waist)
    {
        // Floor() reads StartOfRound's mask, so it is needed before any raycast.
        if (victim == null || StartOfRound.Instance == null)
        {
            return;
        }
        for (int i = 0; i < 14; i++)
        {
            // The first three land within 0.4 of the waist, the rest between 0.5 and 2.6.
            float along = i < 3 ? Random.Range(0f, 0.4f) : Random.Range(0.5f, 2.6f);
            // A zero vector from insideUnitCircle normalizes to zero, putting that pool straight
            // below.
            Vector2 dir = Random.insideUnitCircle.normalized * along;
            // Cast from 0.3 above waist height down 4; a miss skips the pool, so fewer than
            // fourteen can appear.
            if (!Floor(waist + new Vector3(dir.x, 0.3f, dir.y), 4f, out Vector3 point))
            {
                continue;
            }
            // The first three are the big ones near the body; the rest taper off with distance.
            float size = i < 3
                ? Random.Range(0.6f, 0.9f)
                : Mathf.Lerp(0.55f, 0.25f, along / 2.6f) * Random.Range(0.8f, 1.2f);
            // At along 0.5 the base size is about 0.49, at 2.6 it is 0.25, each then varied by 0.8
            // to 1.2.
            Splat(victim, point, size, keep: true);
        }
    }

    /// <summary>The floor under a point: the level's, never an enemy's, a player's or a body's.</summary>
    private static bool Floor(Vector3 from, float range, out Vector3 point)
    {
        point = default;
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, range,
                     StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            // Surfaces tilted past 60 degrees are not floor; RaycastAll gives no order, so only a
            // nearer hit than the best is kept.
            if (hit.normal.y < 0.5f || hit.distance >= best)
            {
                continue;
            }
            Collider col = hit.collider;
            if (col.GetComponentInParent<EnemyAI>() != null
                || col.GetComponentInParent<PlayerControllerB>() != null
                || col.GetComponentInParent<DeadBodyInfo>() != null)
            {
                continue;
            }
            best = hit.distance;
            point = hit.point;
        }
        // False when no hit passed, leaving point at its default.
        return best < float.MaxValue;
    }

    /// <summary>
    /// One of the victim's own blood pools, laid flat on the floor at a point. With keep, a copy is placed instead and
    /// the victim's pool is left alone.
    /// </summary>
    internal static void Splat(PlayerControllerB p, Vector3 floor, float size, bool keep = false)
    {
        if (p == null || p.playerBloodPooledObjects == null || p.playerBloodPooledObjects.Count == 0
            || StartOfRound.Instance == null)
        {
            return;
        }
        // The modulo keeps a stored index valid if the pool list is shorter than it.
        int idx = BloodIndex(p) % p.playerBloodPooledObjects.Count;
        // The index advances here so the next splat takes the next pool in turn.
        BloodIndex(p) = (idx + 1) % p.playerBloodPooledObjects.Count;

        GameObject pool = p.playerBloodPooledObjects[idx];
        if (keep && pool != null)
        {
            // A copy under the dungeon root, so it goes with the level; the victim's pool index stays where it was.
            Transform home = RoundManager.Instance != null && RoundManager.Instance.dungeonGenerator != null
                && RoundManager.Instance.dungeonGenerator.Root != null
                    ? RoundManager.Instance.dungeonGenerator.Root.transform
                    : StartOfRound.Instance.bloodObjectsContainer;
            pool = Object.Instantiate(pool, home);
            pool.name = "BacteriaFloorBlood";
            BloodIndex(p) = idx;
        }
        if (pool == null)
        {
            return;
        }
        Transform t = pool.transform;
        if (!keep)
        {
            // The pool itself goes to the round's blood container.
            t.SetParent(StartOfRound.Instance.bloodObjectsContainer);
        }
        // The pool's forward axis points down at the floor; the random z turn below spins it about
        // that axis.
        t.rotation = Quaternion.LookRotation(Vector3.down, Vector3.up);
        t.position = floor + Vector3.up * 0.45f;

        Vector3 e = t.localEulerAngles;
        e.z = Random.Range(-180f, 180f);
        t.localEulerAngles = e;
        // Width and length vary by 0.1 each so pools are not round copies of one another.
        t.localScale = new Vector3(size + Random.Range(-0.1f, 0.1f), size + Random.Range(-0.1f, 0.1f), 0.55f);

        pool.SetActive(true);
    }

    /// <summary>Stops a particle system's emission after a given time, then removes itself.</summary>
    private sealed class StopAfter : MonoBehaviour
    {
        private ParticleSystem ps;
        private float at;

        internal void Init(ParticleSystem p, float seconds)
        {
            ps = p;
            at = Time.time + seconds;
        }

        private void Update()
        {
            if (Time.time < at)
            {
                return;
            }
            if (ps != null)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            Destroy(this);
        }
    }
}
