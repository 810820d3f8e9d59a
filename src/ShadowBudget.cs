/*
 * Two per-frame helpers and a lamp-shade watcher. ScrapAudioCull pauses looping audio on grabbable
 * items when the listener is farther away than the source's max distance plus a margin, and
 * resumes only the sources it paused itself. ShadowBudget.Run is a coroutine bound to one dungeon.
 * It adjusts every shadow-casting light, hands small lamp parts to a LampShades component, and
 * then, if there are more than twelve lights, re-ranks them five times a second and fades shadows
 * in and out each frame. ReleaseAll must be called to resume any audio that Tick left paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    /// <summary>
    /// The state is static, so one pause set and one cached list are shared by every caller of Tick
    /// and ReleaseAll.
    /// </summary>
    internal static class ScrapAudioCull
    {
        /// <summary>
        /// Metres added to a source's max distance before it counts as far. For example, a source
        /// with maxDistance 20 pauses only beyond 23 m.
        /// </summary>
        private const float Margin = 3f;

        /// <summary>
        /// Only sources in this set are ever unpaused, so a source paused by other code is never
        /// resumed here.
        /// </summary>
        private static readonly HashSet<AudioSource> paused = new HashSet<AudioSource>();
        /// <summary>
        /// The working list is rebuilt at most every eight seconds and walked on every Tick.
        /// </summary>
        private static readonly List<AudioSource> loops = new List<AudioSource>();
        /// <summary>
        /// A snapshot of the last full search, reused between full searches together with newly
        /// spawned objects.
        /// </summary>
        private static readonly List<AudioSource> fullLoops = new List<AudioSource>();
        /// <summary>
        /// Both start at zero, so the first Tick that finds a listener does a full search.
        /// </summary>
        private static float nextScan, nextFull;

        internal static void Tick()
        {
            // the listener the game is currently hearing through
            AudioListener listener = StartOfRound.Instance != null
                ? StartOfRound.Instance.audioListener
                : null;
            if (listener == null)
            {
                return;
            }

            Vector3 at = listener.transform.position;

            // Between rebuilds the cached list is used as it stands, so a loop that starts on a
            // new item can take up to eight seconds to be considered.
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 8f;
                loops.Clear();

                // A full scene search runs only once a minute; in between, the loops it found
                // plus those on newly spawned objects are used.
                bool full = Time.time >= nextFull;
                // Without the round manager's spawned list there is nothing cheap to add, so the
                // full search runs instead.
                List<GameObject> spawned = RoundManager.Instance != null
                    ? RoundManager.Instance.spawnedSyncedObjects
                    : null;
                if (full || spawned == null)
                {
                    nextFull = Time.time + 60f;
                    // FindObjectsOfType returns only active objects, so items that are inactive at
                    // search time are missed until the next full search.
                    foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                    {
                        if (item == null) continue;
                        foreach (AudioSource s in item.GetComponentsInChildren<AudioSource>())
                        {
                            if (s != null && s.loop) loops.Add(s);
                        }
                    }
                    fullLoops.Clear();
                    fullLoops.AddRange(loops);
                }
                else
                {
                    // Entries destroyed since the full search compare equal to null under Unity's
                    // rules and are dropped here.
                    foreach (AudioSource s in fullLoops)
                    {
                        if (s != null) loops.Add(s);
                    }
                    foreach (GameObject spawn in spawned)
                    {
                        if (spawn == null) continue;
                        foreach (AudioSource s in spawn.GetComponentsInChildren<AudioSource>())
                        {
                            // Contains keeps sources from the snapshot from being listed twice. It
                            // is a linear search, so this step grows with the list's size.
                            if (s != null && s.loop && !loops.Contains(s)) loops.Add(s);
                        }
                    }
                }
            }

            foreach (AudioSource source in loops)
            {
                // A source that stopped looping or lost its clip is left alone and is neither
                // paused nor resumed here.
                if (source == null || !source.loop || source.clip == null)
                {
                    continue;
                }

                // Comparing squared lengths avoids a square root. For a range of 23 m, the limit
                // is 529.
                float range = source.maxDistance + Margin;
                bool far = (at - source.transform.position).sqrMagnitude > range * range;

                // Only a source that is actually playing is paused and recorded. A far source that
                // is already stopped is not added.
                if (far && source.isPlaying)
                {
                    source.Pause();
                    paused.Add(source);
                }
                else if (!far && paused.Remove(source))
                {
                    // playTime is frozen while paused, so a loop resumes where it stopped
                    source.UnPause();
                }
            }

            // Destroyed sources are purged so the set does not keep growing across the round.
            paused.RemoveWhere(delegate (AudioSource s) { return s == null; });
        }

        // Resumes every source this class paused, so none stays silent afterwards.
        internal static void ReleaseAll()
        {
            // Sources destroyed since they were paused are skipped. The set is emptied either way.
            foreach (AudioSource source in paused)
            {
                if (source != null) source.UnPause();
            }
            paused.Clear();
        }
    }

    /// <summary>
    /// Limits how many lights render shadows by spending slots: one for a spot light, two for an
    /// area light, three for a point light.
    /// </summary>
    internal static class ShadowBudget
    {
        // At most this many shadow slots are used at once.
        private const int Budget = 12;
        /// <summary>
        /// The number of lights currently chosen. It is set to min(count, 12) at start and to the
        /// chosen set's size after each pick.
        /// </summary>
        internal static int Active;
        /// <summary>
        /// Seconds between re-rankings. The fades still advance every frame.
        /// </summary>
        private const float Interval = 0.2f;
        // a point light spends this many slots
        private const int PointCost = 3;
        /// <summary>
        /// Only this many lights, nearest by raw distance, get the height and sightline weighting.
        /// </summary>
        private const int Ranked = 32;

        private static bool IsPoint(HDAdditionalLightData hd)
        {
            Light l = hd != null ? hd.GetComponent<Light>() : null;
            return l != null && l.type == LightType.Point;
        }

        // area lights spend two slots
        private static bool IsArea(HDAdditionalLightData hd)
        {
            Light l = hd != null ? hd.GetComponent<Light>() : null;
            return l != null && (l.type == LightType.Rectangle || l.type == LightType.Disc);
        }

        // Logs the shadow settings of the casting light nearest to the camera, together with
        // the pipeline's shadow atlas limits.
        private static void Diagnose(HashSet<HDAdditionalLightData> set, Vector3 at)
        {
            // Picks the light with the smallest squared distance to the given point. An empty set
            // or all-null entries log nothing.
            HDAdditionalLightData near = null;
            float best = float.MaxValue;
            foreach (HDAdditionalLightData hd in set)
            {
                if (hd == null) continue;
                float d = (hd.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; near = hd; }
            }
            if (near == null) return;

            Light l = near.GetComponent<Light>();
            string atlases = "?";
            try
            {
                // If the active pipeline asset is not an HDRP asset, the cast gives null and the
                // exception is caught, and the message is logged instead.
                HDShadowInitParameters p = (GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset)
                    .currentPlatformRenderPipelineSettings.hdShadowInitParams;
                atlases = string.Format("max shadow requests {0}, punctual atlas {1}, cached atlas {2}",
                    p.maxShadowRequests, p.punctualLightShadowAtlas.shadowAtlasResolution, p.cachedPunctualLightShadowAtlas);
            }
            catch (Exception e) { atlases = "pipeline settings unreadable: " + e.Message; }

            string look = "?";
            try
            {
                look = string.Format("shadows {0}, dimmer {1:0.00}, fade {2:0}, near {3:0.00}, update {4}, res override {5}/{6}, level {7}, layers {8}, link {9}",
                    l.shadows, near.shadowDimmer, near.shadowFadeDistance, near.shadowNearPlane,
                    near.shadowUpdateMode, near.shadowResolution.useOverride, near.shadowResolution.@override,
                    near.shadowResolution.level, near.lightlayersMask, near.linkShadowLayers);
            }
            catch (Exception e) { look = e.Message; }

            // The distance is the square root of the best squared distance. The final count is the
            // size of the set that was passed in.
            Plugin.Log.LogWarning(string.Format(
                "[ShadowDiag] nearest casting light '{0}/{1}' {2:0.0} m away: {3}, angle {4:0}, range {5:0.0}, enabled {6}/{7}; {8}; pipeline: {9}; casting now {10}.",
                near.transform.parent != null ? near.transform.parent.name : null,
                near.name, Mathf.Sqrt(best), l.type, l.spotAngle, l.range,
                l.enabled, l.gameObject.activeInHierarchy,
                look, atlases, set.Count));
        }

        /// <summary>
        /// The coroutine runs until its dungeon is destroyed. It returns early, leaving all shadows
        /// on, when the lights fit within the budget.
        /// </summary>
        internal static IEnumerator Run(Dungeon d)
        {
            // lights placed by a later step on the same frame should count too
            yield return new WaitForSeconds(2f);
            // A dungeon destroyed during the wait compares equal to null under Unity's rules.
            if (d == null) yield break;

            List<HDAdditionalLightData> lights = new List<HDAdditionalLightData>();
            // Inactive objects are included, so lights switched on later are already in the list.
            foreach (HDAdditionalLightData h in d.GetComponentsInChildren<HDAdditionalLightData>(true))
            {
                Light l = h != null ? h.GetComponent<Light>() : null;
                if (l != null && l.type != LightType.Directional && l.shadows != LightShadows.None)
                    lights.Add(h);
            }

            // Optional shadow resolution override from the config; point lights get half of it.
            int res = Plugin.CfgShadowResolution != null ? Plugin.CfgShadowResolution.Value : 0;
            // A value of zero or less leaves every size unchanged. With 1024, spot and area lights
            // get 1024 and point lights 512. With 300, point lights get max(256, 150), which is
            // 256.
            if (res > 0)
            {
                foreach (HDAdditionalLightData h in lights)
                {
                    try
                    {
                        h.SetShadowResolutionOverride(true);
                        h.SetShadowResolution(IsPoint(h) ? Mathf.Max(256, res / 2) : res);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[Shadows] resolution: " + e.Message);
                        // After the first failure, the rest of the lights are not tried either.
                        break;
                    }
                }
            }

            // Shadows are redrawn every frame.
            foreach (HDAdditionalLightData h in lights)
            {
                try { h.shadowUpdateMode = ShadowUpdateMode.EveryFrame; } catch (Exception) { }
            }

            // Shadows fade out no closer than sixty metres.
            foreach (HDAdditionalLightData h in lights)
            {
                // This only raises the distance. A light already fading at 80 m keeps 80.
                try { h.shadowFadeDistance = Mathf.Max(h.shadowFadeDistance, 60f); } catch (Exception) { }
            }

            // The lamps: point lights get a slightly larger near plane.
            List<(Vector3, Light)> points = new List<(Vector3, Light)>();
            // Only point lights are collected as lamps. Each gets a near plane of at least 0.12 m.
            foreach (HDAdditionalLightData h in lights)
            {
                if (!IsPoint(h)) continue;
                points.Add((h.transform.position, h.GetComponent<Light>()));
                try
                {
                    h.shadowNearPlane = Mathf.Max(h.shadowNearPlane, 0.12f);
                }
                catch (Exception) { }
            }
            // A lamp light sits inside its own shade and bulb meshes. Small shade, bulb, lamp or
            // glass parts around a point light are registered, and they stop casting shadows
            // while their lamp is lit.
            List<(Renderer, Light)> shades = new List<(Renderer, Light)>();
            if (points.Count > 0)
            {
                // Renderers that never cast shadows are skipped, because there is nothing to
                // switch.
                foreach (Renderer r in d.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.shadowCastingMode == ShadowCastingMode.Off) continue;
                    // Matching runs on the object name and material name together, lowercased, so
                    // "Lamp_Top|M_Fabric" matches on "lamp".
                    string n = (r.name + "|" + (r.sharedMaterial != null ? r.sharedMaterial.name : "")).ToLowerInvariant();
                    if (n.IndexOf("shade") < 0 && n.IndexOf("bulb") < 0 && n.IndexOf("lamp") < 0 && n.IndexOf("glass") < 0) continue;
                    // Bounds.Expand grows the size by 0.5 m, which is a quarter metre on each
                    // side, so a light just outside a mesh still counts as inside.
                    Bounds grown = r.bounds;
                    grown.Expand(0.5f);
                    foreach ((Vector3, Light) point in points)
                    {
                        if (point.Item2 == null || !grown.Contains(point.Item1)) continue;
                        // large meshes stay casting
                        if (r.bounds.size.magnitude >= 4f) continue;
                        shades.Add((r, point.Item2));
                        // Each renderer is paired with the first lamp that fits and is not checked
                        // against the others.
                        break;
                    }
                }
            }

            // glow materials never cast
            foreach (Renderer r in d.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.sharedMaterial == null) continue;
                // This runs over all renderers after the shade search and switches casting off
                // without pairing, so nothing here turns it back on.
                if (r.sharedMaterial.name.Contains("pr_daylight") || r.sharedMaterial.name.Contains("redglow"))
                    r.shadowCastingMode = ShadowCastingMode.Off;
            }

            if (shades.Count > 0)
            {
                // The component is added to the dungeon's own object, so it goes away with the
                // dungeon.
                d.gameObject.AddComponent<LampShades>().Pairs = shades;
            }
            if (points.Count > 0)
            {
                Plugin.Log.LogWarning(string.Format(
                    "[Shadows] {0} lamp light(s); {1} shade / bulb part(s) next to them cast no shadow while their lamp is lit.",
                    points.Count, shades.Count));
            }

            Plugin.Log.LogWarning(string.Format(
                "[Shadows] {0} light(s) may cast ({1} ceiling lights beyond rooms' first allowed so far), the nearest {2} do, at {3}.",
                lights.Count, VanillaBridge.ShadowCandidates,
                Budget, res > 0 ? res + " px" : "the game's default size"));

            // When everything fits, every light keeps casting, and no ranking or fading loop runs.
            Active = Mathf.Min(lights.Count, Budget);
            if (lights.Count <= Budget)
            {
                yield break;
            }

            // None to start with; lights near the camera are switched on as they are picked.
            foreach (HDAdditionalLightData h in lights)
            {
                // Every light starts disabled, and the first pick turns the chosen ones back on.
                h.EnableShadows(false);
            }

            // The on set holds lights with shadows enabled, including ones still fading out. The
            // want set holds this pick's choice. The dim map holds each light's fade progress from
            // 0 to 1.
            HashSet<HDAdditionalLightData> on = new HashSet<HDAdditionalLightData>();
            HashSet<HDAdditionalLightData> want = new HashSet<HDAdditionalLightData>();
            Dictionary<HDAdditionalLightData, float> dim = new Dictionary<HDAdditionalLightData, float>();
            // These arrays are allocated once and refilled at each pick.
            float[] dist = new float[lights.Count];
            int[] order = new int[lights.Count];
            float nextPick = 0f;
            // The first diagnostic comes four seconds in, then every twenty seconds.
            float nextDiag = Time.time + 4f;

            // Raw squared distance is weighted: a light far above or below the camera, or one
            // hidden behind a wall, ranks lower, and one already casting ranks a little higher.
            float[] score = new float[lights.Count];
            // Without the round there is no layer mask, so the linecast tests every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;

            while (d != null)
            {
                PlayerControllerB local = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
                // The camera is chosen from the local player's camera first, then the round's
                // active camera, then the main camera.
                Camera cam = local != null && local.gameplayCamera != null
                    ? local.gameplayCamera
                    : StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
                        ? StartOfRound.Instance.activeCamera
                        : Camera.main;

                if (cam != null && Time.time >= nextPick)
                {
                    nextPick = Time.time + Interval;
                    Vector3 eye = cam.transform.position;
                    for (int i = 0; i < lights.Count; i++)
                    {
                        order[i] = i;
                        // Missing lights get the largest value, so they sort to the end and are
                        // skipped below.
                        dist[i] = lights[i] != null
                            ? (lights[i].transform.position - eye).sqrMagnitude
                            : float.MaxValue;
                    }

                    // Only the nearest need weighing, to keep the number of linecasts small.
                    Array.Sort(dist, order);
                    int ranked = Mathf.Min(lights.Count, Ranked);
                    for (int i = 0; i < ranked; i++)
                    {
                        HDAdditionalLightData h = lights[order[i]];
                        float s = dist[i];
                        if (h != null && s < float.MaxValue)
                        {
                            // Weighting example: a light 5 m away has a score of 25. If it sits
                            // behind a wall, the score becomes 400, ranking it like a clear light
                            // 20 m away. With a vertical offset over 3.5 m the score is multiplied
                            // by 9 instead, and no linecast is cast.
                            Vector3 at = h.transform.position - Vector3.up * 0.25f;

                            // far above or below the camera
                            if (Mathf.Abs((at - eye).y) > 3.5f)
                                s *= 9f;

                            // no clear sightline to a point just below the light
                            else if (Physics.Linecast(eye, at, mask, QueryTriggerInteraction.Ignore))
                                s *= 16f;

                            // The small bonus keeps a casting light from being swapped for one
                            // with nearly the same score.
                            if (on.Contains(h)) s *= 0.8f;
                        }
                        score[i] = s;
                    }
                    // Only the weighted prefix is re-sorted. The lights after it keep their raw
                    // squared distances in raw order.
                    Array.Sort(score, order, 0, ranked);
                    for (int i = 0; i < ranked; i++)
                    {
                        // From here on, dist holds scores for the first entries and raw distances
                        // for the rest.
                        dist[i] = score[i];
                    }

                    // Points cost three slots each, so the set is filled greedily.
                    want.Clear();
                    int used = 0;
                    // The loop stops once fourteen slots are counted.
                    for (int i = 0; i < lights.Count && used < 14; i++)
                    {
                        HDAdditionalLightData h = lights[order[i]];
                        if (h == null || dist[i] == float.MaxValue) continue;
                        int cost = IsPoint(h) ? PointCost : IsArea(h) ? 2 : 1;

                        // A light already casting may stay on past the budget, up to fourteen.
                        if (used + cost <= Budget || (on.Contains(h) && used + cost <= 14))
                        {
                            want.Add(h);
                            used += cost;
                        }
                        else if (used + cost <= 14)
                        {
                            used += cost;
                        }
                    }

                    foreach (HDAdditionalLightData h in want)
                    {
                        // Lights already on are left as they are. A chosen light that was fading
                        // out simply reverses in the fade loop.
                        if (on.Contains(h))
                            continue;

                        // A new one starts fully dimmed and fades in below.
                        try { h.shadowDimmer = 0f; } catch (Exception) { }
                        // The dimmer is set to zero before shadows are enabled, so the shadow does
                        // not appear at full strength for a frame.
                        dim[h] = 0f;
                        h.EnableShadows(true);
                        on.Add(h);
                    }

                    // Active counts lights, not slots.
                    Active = want.Count;

                    // Periodic diagnostic log.
                    if (Time.time >= nextDiag)
                    {
                        // The diagnostic is timed inside the pick step, so it can run late by up
                        // to one interval.
                        nextDiag = Time.time + 20;
                        int anyCount = 0, anyEnabled = 0, anyActive = 0;
                        foreach (HDAdditionalLightData h in lights)
                        {
                            if (h == null) continue;
                            if (h.enabled) anyEnabled++;
                            if (h.gameObject.activeInHierarchy) anyActive++;
                            if (h.isActiveAndEnabled) anyCount++;
                        }
                        Plugin.Log.LogWarning(string.Format(
                            "[ShadowDiag] camera '{0}' at {1}; lights {2}: data component on {3}, object active {4}, both {5}; chosen {6}; nearest {7} m.",
                            cam.name, eye.ToString("F0"),
                            lights.Count, anyEnabled, anyActive, anyCount,
                            want.Count, dist.Length > 0 ? Mathf.Sqrt(dist[0]).ToString("0.0") : "-"));
                        if (want.Count > 0) Diagnose(want, eye);
                    }
                }

                // Shadows fade in and out over 0.3 s.
                float step = Time.deltaTime / 0.3f;
                List<HDAdditionalLightData> dead = null;
                foreach (HDAdditionalLightData h in on)
                {
                    // Removals are collected for after the loop, because a HashSet cannot be
                    // changed while it is being enumerated.
                    if (h == null) { (dead ?? (dead = new List<HDAdditionalLightData>())).Add(h); continue; }
                    float cur;
                    // A light with no entry is treated as fully faded in.
                    if (!dim.TryGetValue(h, out cur)) { cur = 1f; }
                    float target = want.Contains(h) ? 1f : 0f;
                    // A light that has finished fading out is queued for disabling. One at full
                    // strength needs no work.
                    if (cur == target)
                    {
                        if (target == 0f) (dead ?? (dead = new List<HDAdditionalLightData>())).Add(h);
                        continue;
                    }
                    cur = Mathf.MoveTowards(cur, target, step);
                    dim[h] = cur;
                    // SmoothStep eases the linear progress, so the dimmer changes slowly near 0
                    // and 1.
                    try { h.shadowDimmer = Mathf.SmoothStep(0f, 1f, cur); } catch (Exception) { }
                }
                if (dead != null)
                {
                    // Off only once fully faded out.
                    foreach (HDAdditionalLightData h in dead)
                    {
                        // Shadows are switched off only after the fade reaches zero, so they never
                        // cut out abruptly.
                        if (h != null) h.EnableShadows(false);
                        on.Remove(h);
                        dim.Remove(h);
                    }
                }

                // The loop resumes once per frame.
                yield return null;
            }
        }
    }

    /// <summary>
    /// Turns shadow casting of the parts around a lamp off while the lamp's light is lit, and
    /// back on otherwise, checked four times a second.
    /// </summary>
    internal class LampShades : MonoBehaviour
    {
        /// <summary>
        /// Each renderer is paired with the lamp light it surrounds, as filled in by
        /// ShadowBudget.Run.
        /// </summary>
        public List<(Renderer, Light)> Pairs;
        /// <summary>
        /// It starts at zero, so the first Update applies the states at once.
        /// </summary>
        private float next;

        private void Update()
        {
            if (Time.time < next || Pairs == null) return;
            next = Time.time + 0.25f;
            foreach ((Renderer, Light) kv in Pairs)
            {
                if (kv.Item1 == null) continue;
                // A lamp counts as lit only when it is active, enabled and has intensity above
                // zero. A destroyed light restores casting.
                ShadowCastingMode want = kv.Item2 != null && kv.Item2.isActiveAndEnabled && kv.Item2.intensity > 0f
                    ? ShadowCastingMode.Off
                    : ShadowCastingMode.On;
                // The mode is written only on a change, so unchanged renderers are not touched
                // every check.
                if (kv.Item1.shadowCastingMode != want)
                {
                    kv.Item1.shadowCastingMode = want;
                }
            }
        }
    }
}
