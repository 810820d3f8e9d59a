/*
 * Finds each childless marker named BR_DeliveryShip in a generated dungeon and builds a copy of
 * the scene's ItemDropship under it. Apply gathers the markers and the ship. Build copies the
 * ship's enabled mesh renderers into a new hierarchy, using StripHoliday to thin the materials and
 * AddPart to place each piece through a matrix that centres the hull and turns its longest axis
 * upright. Measure gives bounds in any space, so Build can drop stray parts, fit the copy to the
 * bay and ceiling, sink it and add colliders. Messed slows and partly reverses the music and
 * caches the result between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BackroomsLevel0.StillLife;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0
{
    // The active delivery ship's meshes, materials and music are copied into the room at
    // each marker, scaled to fit and resting on the floor. The original ship is not changed:
    // the copies are new objects in the dungeon.
    internal static class DeliveryShipSwitch
    {
        /// <summary>
        /// A fraction of the body's unscaled height. Build multiplies it by the fit scale to lower
        /// the copy, and also uses it in the ceiling cap.
        /// </summary>
        private const float Sink = 0.07f;                    // of hull height, buried for a landed look
        private const float SizeFactor = 0.92f;              // scale factor for the fit
        /// <summary>
        /// Used only when Messed returns null and the unstretched clip plays.
        /// </summary>
        private const float MusicPitch = 0.72f;              // pitch when the clip could not be stretched
        private const float Stretch = 2.6f;                  // slow-down factor for the music
        private const float StretchedPitch = 0.86f;
        /// <summary>
        /// Marks the copied hull and door parts. DomeLight, Measure's filter and the collider pass
        /// all pick parts by this prefix.
        /// </summary>
        private const string BodyPrefix = "Body_";

        /// <summary>
        /// Matches on the material name, ignoring case. A null material counts as undecorated, so a
        /// submesh with no material slot is kept.
        /// </summary>
        private static bool Holiday(Material m)
        {
            if (m == null) return false;
            string n = m.name.ToLowerInvariant();
            return n.Contains("star") || n.Contains("christmas") || n.Contains("xmas")
                || n.Contains("holiday") || n.Contains("festive");
        }

        /// <summary>
        /// Records the part's material names in parts, then keeps only submeshes whose material is
        /// not holiday-named; submeshes past mats.Length count as having no material. It returns
        /// unchanged when nothing matches, and sets mesh to null when every submesh matches. It
        /// keeps the whole mesh when it can't read the triangles back. Otherwise it builds a copy
        /// with only the kept submeshes and shrinks mats to match. Example: three submeshes with
        /// the middle one named Star give keep = {0, 2}, a two-submesh copy and two materials.
        /// </summary>
        private static void StripHoliday(ref Mesh mesh, ref Material[] mats, List<string> parts, string name)
        {
            var names = new List<string>();
            foreach (var m in mats) names.Add(m != null ? m.name : "none");
            parts.Add(name + "[" + String.Join("/", names) + "]");
            var keep = new List<int>();
            for (int i = 0; i < mesh.subMeshCount; i++) if (!Holiday(i < mats.Length ? mats[i] : null)) keep.Add(i);
            if (keep.Count == mesh.subMeshCount) return;
            if (keep.Count == 0) { mesh = null; parts.Add("(holiday part dropped)"); return; }
            if (!mesh.isReadable) { parts.Add("(holiday submesh kept: mesh not readable)"); return; }
            // The copy keeps every vertex and only its triangle lists are replaced, so the shared
            // source mesh stays as it was.
            var m2 = UnityEngine.Object.Instantiate(mesh);
            m2.name = mesh.name + "_noholiday";
            var keepMats = new Material[keep.Count];
            var keepTris = new List<int[]>();
            foreach (int i in keep) keepTris.Add(mesh.GetTriangles(i));
            // Setting the count first creates the slots, and the loop then packs kept submesh
            // keep[k] into slot k, with its material at the same index.
            m2.subMeshCount = keep.Count;
            for (int k = 0; k < keep.Count; k++) { m2.SetTriangles(keepTris[k], k); keepMats[k] = mats[keep[k]]; }
            mesh = Plugin.Keep(m2);
            mats = keepMats;
            parts.Add("(holiday submesh removed)");
        }

        // a warm HDRP point light inside the hull. Its position is measured from the meshes
        // (dome-glass bounds when the skin has them); only when there is no glass does it
        // fall back to a height above the hull bounds.
        private static void DomeLight(Transform model, List<string> parts)
        {
            // Searches Body_ parts in hierarchy order and stops at the first submesh whose
            // material name contains glass.
            Vector3 dome = Vector3.zero; bool found = false;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mf.name.StartsWith(BodyPrefix)) continue;
                var mats = mr.sharedMaterials;
                // Bounded by both counts, so a renderer with fewer materials than submeshes never
                // indexes past the array.
                for (int i = 0; i < mf.sharedMesh.subMeshCount && i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].name.ToLowerInvariant().Contains("glass"))
                    {
                        var b = mf.sharedMesh.GetSubMesh(i).bounds;
                        // The submesh centre goes from mesh space through world space into the
                        // model root's local space.
                        dome = model.InverseTransformPoint(mf.transform.TransformPoint(b.center));
                        found = true; break;
                    }
                }
                if (found) break;
            }
            if (!found)
            {
                // no glass: 0.3 m above the top of the body bounds, centred over them
                var hull = Measure(model, model.worldToLocalMatrix, BodyPrefix);
                // Example: body bounds centred at (0, 2, 0) with their top at y = 4 put the light
                // at (0, 4.3, 0).
                dome = new Vector3(hull.center.x, hull.max.y + 0.3f, hull.center.z);
            }
            parts.Add(found ? "(dome light in the glass)" : "(dome light over the hull: no glass found)");
            var light = new GameObject("ShipLight_Dome");
            // Parenting with worldPositionStays false makes localPosition the model-space point
            // found above, and the light then follows the model's later scaling.
            light.transform.SetParent(model, false);
            light.transform.localPosition = dome;
            var l = light.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.68f, 0.32f);
            l.range = 6f;
            // HDRP takes its intensity and range from HDAdditionalLightData, so range is set here
            // as well as on the Light.
            var hd = light.AddComponent<HDAdditionalLightData>();
            hd.intensity = 300f;
            hd.range = 6f;
        }

        public static void Apply(Dungeon dungeon)
        {
            if (dungeon == null) return;
            var markers = new List<Transform>();
            // Only childless markers count. Build gives each marker a tilt child, so a second
            // Apply skips markers that already hold a ship.
            foreach (var t in dungeon.GetComponentsInChildren<Transform>(true))
                if (t.name == "BR_DeliveryShip" && t.childCount == 0) markers.Add(t);
            if (markers.Count == 0) return;

            // The first ItemDropship found, inactive ones included, is the source for every
            // marker. The static flag limits the missing-ship warning to one per session.
            var ship = UnityEngine.Object.FindObjectOfType<ItemDropship>(true);
            if (ship == null)
            {
                if (!loggedMiss)
                {
                    loggedMiss = true;
                    Plugin.Log.LogWarning("[DeliveryShip] no delivery ship in the scene: the room stays empty.");
                }
                return;
            }
            // The music source is chosen once and shared by all markers.
            var music = FindMusic(ship);

            foreach (var m in markers) Build(ship.transform, music, m);
        }

        // The ship's music, slowed down, with short passages played backwards at
        // irregular intervals.
        private static AudioClip Messed(AudioClip song)
        {
            // Cached per source clip: the same song returns the stored result, while a different
            // song replaces the cache.
            if (messed != null && messedFrom == song) return messed;
            var stretchedClip = AudioStretch.Get(song, Stretch);
            // A null from the stretcher or a failed GetData returns null, and Build then plays the
            // original clip at MusicPitch.
            if (stretchedClip == null) return null;
            int ch = stretchedClip.channels, sr = stretchedClip.frequency, n = stretchedClip.samples;
            // Interleaved buffer of n frames times ch channels.
            var d = new float[n * ch];
            if (!stretchedClip.GetData(d, 0)) return null;
            // A fixed seed puts the reversed passages at the same places on every run.
            var rng = new System.Random(0x5D1F);
            // Fade length is a fiftieth of a second, for example 882 frames at 44100 Hz.
            int fade = sr / 50;
            // The first reversal starts 8 to 14 seconds in.
            int pos = (int)(sr * (8 + rng.NextDouble() * 6));
            while (pos < n)
            {
                // Each passage lasts 0.8 to 1.4 seconds. A passage that would reach the end stops
                // the loop, so the tail is never reversed.
                int len = (int)(sr * (0.8 + rng.NextDouble() * 0.6));
                if (pos + len >= n) break;
                // Swaps frame i with frame len-1-i in every channel, reversing the passage in
                // place. With an odd len, the middle frame stays put.
                for (int i = 0; i < len / 2; i++)
                    for (int k = 0; k < ch; k++)
                    {
                        int a = (pos + i) * ch + k, b = (pos + len - 1 - i) * ch + k;
                        (d[a], d[b]) = (d[b], d[a]);
                    }
                // A linear ramp up from silence at both ends of the reversed passage softens the
                // splices. It is capped at half the passage so the two ramps never overlap.
                for (int i = 0; i < fade && i < len / 2; i++)
                {
                    float g = (float)i / fade;
                    for (int k = 0; k < ch; k++) { d[(pos + i) * ch + k] *= g; d[(pos + len - 1 - i) * ch + k] *= g; }
                }
                // The next passage starts 12 to 22 seconds after this one ends.
                pos += len + (int)(sr * (12 + rng.NextDouble() * 10));
            }
            var c = AudioClip.Create(song.name + "_messed", n, ch, sr, false);
            c.SetData(d, 0);
            messed = Plugin.Keep(c); messedFrom = song;
            return messed;
        }

        /// <summary>
        /// Cache for Messed: the processed clip and the clip it came from.
        /// </summary>
        private static AudioClip messed, messedFrom;
        private static bool loggedMiss, loggedFit;

        /// <summary>
        /// Returns the first source whose object or clip name contains music. Failing that, it
        /// returns the source with the longest clip, or null when no source has a clip.
        /// </summary>
        private static AudioSource FindMusic(ItemDropship ship)
        {
            AudioSource best = null;
            foreach (var a in ship.GetComponentsInChildren<AudioSource>(true))
            {
                if (a.clip == null) continue;
                string n = (a.name + " " + a.clip.name).ToLowerInvariant();
                if (n.Contains("music")) return a;
                if (best == null || a.clip.length > best.clip.length) best = a;
            }
            return best;
        }

        private static void Build(Transform src, AudioSource music, Transform marker)
        {
            // NameToLayer returns -1 when no layer is named Room, and the colliders then use layer
            // 0.
            int catLayer = LayerMask.NameToLayer("Room");
            var root = new GameObject("DeliveryShipModel");
            var tilt = new GameObject("DeliveryShipTilt");     // the ship's tilt, on a parent of its own
            tilt.transform.SetParent(marker, false);
            // The seed comes from the marker's x and z rounded to tenths of a metre, so each
            // marker gets a repeatable tilt.
            var rnd = new System.Random(unchecked(Mathf.RoundToInt(marker.position.x * 10f) * 73856093 ^ Mathf.RoundToInt(marker.position.z * 10f) * 19349663));
            float ap = 2f + (float)rnd.NextDouble();            // 2-3 degrees
            float az = (float)rnd.NextDouble() * 360f;
            // Wrapping the pitch in turns of az and -az leans the ship ap degrees toward a random
            // horizontal direction, with no net turn about y.
            tilt.transform.localRotation = Quaternion.Euler(0f, az, 0f) * Quaternion.Euler(ap, 0f, 0f) * Quaternion.Euler(0f, -az, 0f);
            root.transform.SetParent(tilt.transform, false);

            // the hull: the mesh named "ItemShip", else the largest mesh
            MeshFilter hull = null;
            // A mesh named ItemShip takes the place over any earlier pick. Until one appears, the
            // mesh with the largest bounds diagonal is kept, and once it is chosen, larger
            // non-ItemShip meshes can't replace it.
            foreach (var mf in src.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && (hull == null
                    || mf.name == "ItemShip"
                    || hull.name != "ItemShip" && mf.sharedMesh.bounds.size.sqrMagnitude > hull.sharedMesh.bounds.size.sqrMagnitude))
                    hull = mf;
            if (hull == null) { UnityEngine.Object.Destroy(root); return; }
            var hs = hull.sharedMesh.bounds.size;
            // Picks the hull mesh's longest local axis, with ties going to x and then y. For
            // example, size (3, 1, 9) picks forward.
            var long_ = hs.x >= hs.y && hs.x >= hs.z ? Vector3.right : hs.y >= hs.z ? Vector3.up : Vector3.forward;
            var dir = hull.transform.TransformDirection(long_).normalized;
            // Flipped into the upper half, so the turn toward up is at most 90 degrees.
            if (dir.y < 0) dir = -dir;
            var lay = Quaternion.FromToRotation(dir, Vector3.up);
            var center = hull.transform.TransformPoint(hull.sharedMesh.bounds.center);
            // the placement matrix carries both the rotation and the offset from the hull centre
            var rot = Matrix4x4.Rotate(lay) * Matrix4x4.Translate(-center);

            var dropped = new List<string>();
            // LOD 0 only; holiday decorations and stray cylinders are skipped
            foreach (var mf in src.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;
                string mn = mf.name.ToLowerInvariant();
                // Names containing lod1 or lod2 are skipped, so only the base detail level is
                // copied.
                if (mn.Contains("lod1") || mn.Contains("lod2")) continue;
                if (mn.Contains("christmas") || mn.Contains("xmas") || mn.Contains("star") || mn.Contains("holiday")
                    || mn == "cylinder") { dropped.Add("(skipped " + mf.name + ")"); continue; }
                // The hull and door parts get the Body_ prefix, which makes them count for bounds,
                // the dome light and colliders.
                bool solid = mf == hull || mn.StartsWith("door");
                var mesh = mf.sharedMesh;
                var mats = mr.sharedMaterials;
                StripHoliday(ref mesh, ref mats, dropped, mf.name);
                if (mesh == null) continue;
                // rot times the part's world matrix gives its pose relative to the centred,
                // upright hull, and AddPart applies that as its local transform under root.
                AddPart(root.transform, (solid ? BodyPrefix : "") + mf.name,
                    mesh, mats, rot * mf.transform.localToWorldMatrix, solid);
            }
            if (root.transform.childCount == 0)
            {
                Plugin.Log.LogWarning("[DeliveryShip] nothing to copy from the ship: " + String.Join(", ", dropped));
                UnityEngine.Object.Destroy(root);
                return;
            }
            // The light has no MeshFilter, so it never changes body bounds or the stray-part pass.
            DomeLight(root.transform, dropped);

            // bounds of the body parts only; a part lying more than 1 m clear of them is dropped
            var bounds = Measure(root.transform, root.transform.worldToLocalMatrix, BodyPrefix);
            var keep = bounds;
            keep.Expand(1f);
            // Walks a copy of the child list because children are destroyed inside the loop.
            // DestroyImmediate removes them before the later measurements.
            foreach (var t in new List<Transform>(root.transform.Cast<Transform>()))
            {
                if (t.name.StartsWith(BodyPrefix) || t.GetComponent<MeshFilter>() == null) continue;
                var tb = Measure(t, root.transform.worldToLocalMatrix, null);
                if (!keep.Intersects(tb)) { dropped.Add("(dropped " + t.name + ")"); UnityEngine.Object.DestroyImmediate(t.gameObject); }
            }

            // turn so the longer horizontal side runs along z
            bool lengthOnX = bounds.size.x > bounds.size.z;
            float long_m = lengthOnX ? bounds.size.x : bounds.size.z;
            float wide_m = lengthOnX ? bounds.size.z : bounds.size.x;
            float high_m = bounds.size.y;
            // A 90 degree turn about y swaps x and z, which puts the long side on z.
            root.transform.localRotation = lengthOnX ? Quaternion.Euler(0, 90f, 0) : Quaternion.identity;
            float ceiling = CeilingAbove(marker);
            // fit to the 8.5 x 7.5 m bay, capped by the ceiling
            float fit = Mathf.Min(1f, 8.5f / long_m, 7.5f / wide_m);
            // Leaves 0.4 m of clearance above the part of the hull that stays above the floor.
            if (ceiling > 0f) fit = Mathf.Min(fit, (ceiling - 0.4f) / (high_m * (1f - Sink)));
            fit *= SizeFactor;
            root.transform.localScale = Vector3.one * fit;
            // The body centre's horizontal offset, turned and scaled the same way as root, so
            // subtracting it centres the body over the marker.
            var lb = root.transform.localRotation * new Vector3(bounds.center.x, 0, bounds.center.z) * fit;
            // Puts the scaled body's lowest point on the marker, then lowers it by Sink of its
            // scaled height. For example, min.y = -3, height 6 and fit 0.46 give y ≈ 1.38 - 0.19 =
            // 1.19.
            root.transform.localPosition = new Vector3(-lb.x, -bounds.min.y * fit - Sink * high_m * fit, -lb.z);
            // the placed body's bounds in the marker's space
            var settled = Measure(root.transform, marker.worldToLocalMatrix, BodyPrefix);

            // a box collider on every body part at least 0.6 m across
            const float collMin = 0.6f;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.name.StartsWith(BodyPrefix)) continue;
                var b = mf.sharedMesh.bounds;
                // Uses the part's world scale, so a 1 m mesh at fit 0.46 measures 0.46 m and gets
                // no collider.
                var spec = Vector3.Scale(b.size, mf.transform.lossyScale);
                if (Mathf.Max(spec.x, spec.y, spec.z) < collMin) continue;
                var cob = new GameObject("Col_Clear") { layer = catLayer >= 0 ? catLayer : 0 };
                cob.transform.SetParent(mf.transform, false);
                var cox = cob.AddComponent<BoxCollider>();
                // The box uses the mesh's own bounds on a child of the part, so it inherits the
                // part's transform and scale.
                cox.center = b.center; cox.size = b.size;
            }

            // the ship's music, played from the centre of the placed body
            if (music != null && music.clip != null)
            {
                var mo = new GameObject("DeliveryShipMusic");
                // Parented beside root under the tilt object, then moved to the settled body's
                // centre in world space.
                mo.transform.SetParent(root.transform.parent, false);
                mo.transform.position = marker.TransformPoint(settled.center);
                var m = mo.AddComponent<AudioSource>();
                m.clip = Messed(music.clip) ?? music.clip;
                m.outputAudioMixerGroup = music.outputAudioMixerGroup;
                m.loop = true;
                // The pitch depends on whether processing failed and the original clip is playing.
                m.pitch = m.clip == music.clip ? MusicPitch : StretchedPitch;
                m.volume = 0.5f;
                m.spatialBlend = 1f;
                m.rolloffMode = AudioRolloffMode.Linear;
                m.minDistance = 5f;
                m.maxDistance = 20f;
                m.dopplerLevel = 0f;
                m.spread = 60f;
                m.gameObject.AddComponent<AudioDistortionFilter>().distortionLevel = 0.45f;
                // Added after the volume is set, because SameFloorOnly records the current volume
                // in Awake, which runs inside AddComponent.
                m.gameObject.AddComponent<SameFloorOnly>();
                AudioOcclusion.Add(m.gameObject, false, false);
                m.playOnAwake = true;
                AudioCull.Add(m.gameObject, AudioCull.Priority.Music);
                // A random start point, at least 1 s before the clip's end, or 0 for short clips.
                m.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, m.clip.length - 1f));
            }

            if (!loggedFit)
            {
                loggedFit = true;
            }
        }

        // one copied mesh part, placed by the given matrix
        static void AddPart(Transform parent, string name, Mesh mesh, Material[] mats, Matrix4x4 m, bool solid)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Splits the matrix into its parts: column 3 is the translation, and rotation and
            // scale come from the rest.
            go.transform.localPosition = (Vector3)m.GetColumn(3);
            go.transform.localRotation = m.rotation;
            go.transform.localScale = m.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        // bounds filtered to (optionally) the body meshes, in the given matrix's space
        static Bounds Measure(Transform root, Matrix4x4 into, string prefix)
        {
            var min = Vector3.one * float.MaxValue; var max = Vector3.one * float.MinValue;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (prefix != null && !mf.name.StartsWith(prefix)) continue;
                // Joins mesh-to-world with world-to-target, so the result can be in root, marker
                // or any other space.
                var m = into * mf.transform.localToWorldMatrix;
                var b = mf.sharedMesh.bounds;
                // Transforms all eight corners of the mesh's local box, with bit 0 choosing x, bit
                // 1 y and bit 2 z. A rotated part still ends up inside the enclosing box.
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
            }
            var r = new Bounds(); r.SetMinMax(min, max); return r;
        }

        // the ceiling height above the marker, ignoring triggers; 0 when nothing is hit
        static float CeilingAbove(Transform marker)
        {
            // Pushes pending transform changes to physics so newly generated room colliders are
            // where the ray expects them.
            Physics.SyncTransforms();
            // The ray starts 0.5 m above the marker and reaches 15 m on all layers. The 0.5 m is
            // added back so a hit 3.2 m along gives 3.7.
            if (!Physics.Raycast(marker.position + Vector3.up * 0.5f, Vector3.up, out var hit, 15f, -1, QueryTriggerInteraction.Ignore))
                return 0f;
            return hit.distance + 0.5f;
        }
    }

    // Mutes the music while the listener is more than a floor's height above or below it.
    internal sealed class SameFloorOnly : MonoBehaviour
    {
        AudioSource src;
        /// <summary>
        /// baseVolume is the volume captured in Awake, and next is the time of the next check.
        /// </summary>
        float baseVolume, next;

        void Awake()
        {
            src = GetComponent<AudioSource>();
            if (src != null) baseVolume = src.volume;
        }

        void Update()
        {
            // Checks at most four times a second.
            if (src == null || Time.time < next) return;
            next = Time.time + 0.25f;
            var ear = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            // With no listener, the volume stays as last set.
            if (ear == null) return;
            float dy = Mathf.Abs(ear.transform.position.y - transform.position.y);
            // A height difference over 4.5 m mutes the source. Otherwise the Awake volume is
            // restored, which replaces any volume change made after Awake.
            src.volume = dy > 4.5f ? 0f : baseVolume;
        }
    }
}
