using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Put on a fixture root to keep its light panel the same brightness as its lights, make it stutter with them,
    /// and take the hum with it when it switches off (a lightless fixture makes no sound).
    /// </summary>
    internal sealed class PanelSync : MonoBehaviour
    {
        public static Color BaseEmission = new Color(1.0f, 0.96f, 0.84f) * 8f;
        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        // The base colour of a dead panel when the biome's dead skin has no tint of its own.
        private static readonly Color DefaultDeadTint = new Color(0.55f, 0.55f, 0.52f);
        /// <summary>
        /// These six lists are parallel, indexed as one panel; CollectPart appends to every one of
        /// them, and anything else that adds or removes a panel must do the same.
        /// </summary>
        private readonly List<Renderer> glowing = new List<Renderer>();
        private readonly List<float> glowScale = new List<float>();
        private readonly List<Color> glowColor = new List<Color>();
        private readonly List<Color> liveTint = new List<Color>();
        private readonly List<Color> deadTint = new List<Color>();
        private readonly List<Transform> glowFixture = new List<Transform>();
        private readonly Dictionary<Transform, float> fixtureLevel = new Dictionary<Transform, float>();
        private Light[] lights;
        private float[] baseIntensity;
        private AudioSource hum;
        private float humVolume;
        /// <summary>
        /// A negative value means Apply has not run; callers then use 1.
        /// </summary>
        private float last = -1f;
        private float hush = 1f;
        private Color pendingTint = Color.white;
        private MaterialPropertyBlock block;
        private readonly HashSet<Renderer> dead = new HashSet<Renderer>();
        // The tube behind each submesh of a panel whose glass was split by tube
        private readonly Dictionary<Renderer, Transform[]> perTube = new Dictionary<Renderer, Transform[]>();
        private LightFlicker[] lf;
        private BulbFlicker[] bf;
        private float nextScan;      // the next full poll while nothing is stuttering
        private float fastUntil;     // until this, update every frame - something is stuttering
        private float flicker = 1f;
        private bool split;                       // the glass is cut (kept so it isn't cut twice)
        private bool fixtureDirty;                // a fixture's level changed - the glow with it runs in LateUpdate
        private bool airHum;                      // open air: the hum does not follow the tubes
        private bool[] tubes;                     // which lights are tubes - measured once
        private float nextHumPlace;
        private const float TallHum = 0.55f;      // an L0 hum with a reverb filter is turned down by this
        // The hum's own place, gone back to when no tube or more than two are lit.
        private Vector3? humHome;

        // Whether some light in this fixture is flickering or stuttering now
        private bool Fast()
        {
            if (lf != null)
                foreach (LightFlicker l in lf) if (l != null && l.isActiveAndEnabled) return true;
            if (bf != null)
                foreach (BulbFlicker l in bf) if (l != null && l.isActiveAndEnabled) return true;
            return false;
        }

        private void Start()
        {
            lf = GetComponentsInChildren<LightFlicker>(true);
            bf = GetComponentsInChildren<BulbFlicker>(true);
            nextScan = UnityEngine.Random.value * 0.15f; // spread the rescans, not all together
            BiomeDef biome = TileFactory.BiomeOf(gameObject);
            void Collect(Transform child, Transform fixture) => CollectPart(child, fixture, biome);
            foreach (Transform child in transform)
            {
                // Parts directly under a Fixture_ child belong to that fixture transform, the key
                // SetFixture uses.
                if (child.name.StartsWith("Fixture_"))
                {
                    foreach (Transform part in child) Collect(part, child);
                    continue;
                }
                else if (child.name == "ChasmBelow")
                {
                    foreach (Transform part in child) Collect(part, null);
                    continue;
                }
                Collect(child, null);
                // A child without a renderer has its children looked at, one level down only.
                if (child.GetComponent<Renderer>() == null) // a mesh under it
                    foreach (Transform part in child) Collect(part, null);
            }
            Transform humT = transform.Find("Hum");
            if (humT != null) hum = humT.GetComponent<AudioSource>();
            bool air = biome != null && biome.AirHum;
            airHum = air;
            bool up = biome != null && (biome.Id == "L0" || biome.Id == "L0D");
            bool overhead = biome != null && biome.Id == "OFF";
            AudioClip clip = air ? HumLibrary.Air
                : up && HumLibrary.ClipL0 != null ? HumLibrary.ClipL0
                : overhead && HumLibrary.ClipOff != null ? HumLibrary.ClipOff
                : HumLibrary.Clip;
            if (hum != null && clip != null) hum.clip = clip;
            if (hum != null)
            {
                humVolume = Plugin.CfgHumVolume.Value * (biome != null ? biome.HumVolume : 1f);
                if (clip != null && (clip == HumLibrary.ClipL0 || clip == HumLibrary.ClipOff)) humVolume *= 1.25f;
                // With config 1 and biome 1, an L0 clip through a reverb filter gives 1.25 × 0.765
                // × 0.55 ≈ 0.53.
                if (up) humVolume *= 0.765f;
                if (up && hum.GetComponent<AudioReverbFilter>() != null) humVolume *= TallHum;
                // Each fixture's hum is detuned a little, by its place, so they don't ring as one note.
                if (up) hum.pitch *= SharedRandom.Range(transform.position, 19210, 0.95f, 1.05f);
                // An open-air biome uses the air clip even when it is null, and then stays silent.
                if (air && clip == null) humVolume = 0f;
                hum.volume = humVolume;
                // A zero volume disables the source, and every later volume write checks humVolume
                // > 0.
                if (humVolume <= 0f) { hum.enabled = false; }
                else if (!hum.isPlaying && GetComponent<AudioCull>() == null) hum.Play();
                if (hum.clip != null) hum.time = SharedRandom.LoopTime(hum.transform.position, 11, hum.clip.length); // the loop starts where the fixture is
            }
            // The fixture's own ambient loop, if it has one.
            Transform ambT = transform.Find("Ambient");
            if (ambT != null && ambT.TryGetComponent(out AudioSource amb) && amb.clip != null)
            {
                if (amb.volume <= 0f) amb.enabled = false;
                else
                {
                    if (!amb.isPlaying && amb.GetComponent<AudioCull>() == null) amb.Play();
                    amb.time = SharedRandom.LoopTime(amb.transform.position, 12, amb.clip.length);
                }
            }
            // Lights under a FireFlicker are left out of the level and the tubes.
            lights = GetComponentsInChildren<Light>(true).Where(l => l.GetComponentInParent<FireFlicker>(true) == null).ToArray(); // the fire's lights belong to the FireFlicker
            baseIntensity = new float[lights.Length];
            // The floor keeps the ratio in Update finite; a light built at 0 that later lights
            // reads as 1.5, the cap.
            for (int i = 0; i < lights.Length; i++) baseIntensity[i] = Mathf.Max(lights[i].intensity, 0.0001f);
            block = new MaterialPropertyBlock();
            // The pending tint is reset before the call, because with the block made, TintGlow
            // multiplies glowColor rather than folding again; it must follow collection so
            // glowColor is filled.
            if (pendingTint != Color.white) { Color t = pendingTint; pendingTint = Color.white; TintGlow(t); } // a tint that came before Start
            Apply(1f);
        }

        /// <summary>
        /// Multiplies the glow colour of every collected panel by an absolute colour.
        /// If Start has not run, the colour is folded into the pending tint, which Start applies.
        /// </summary>
        public void TintGlow(Color mul)
        {
            // A null block means Start has not run; tints multiply together, with alpha forced to
            // 1.
            if (block == null) { pendingTint = new Color(pendingTint.r * mul.r, pendingTint.g * mul.g, pendingTint.b * mul.b, 1f); return; }
            for (int i = 0; i < glowColor.Count; i++)
            {
                Color c = glowColor[i];
                glowColor[i] = new Color(c.r * mul.r, c.g * mul.g, c.b * mul.b, c.a);
            }
            Apply(last < 0f ? 1f : last);
        }

        /// <summary>
        /// One mesh, looked at: an emissive panel joins glowing, with its glow scale and colour, its fixture,
        /// and its live and dead base colours.
        /// </summary>
        private void CollectPart(Transform child, Transform fixture, BiomeDef biome)
        {
            float mul = biome != null ? biome.PanelEmission : 1f;
            string key = MaterialLibrary.KeyFromObjectName(child.name);
            if (key == null || !MaterialLibrary.IsEmissive(key)) return;
            Renderer r = child.GetComponent<Renderer>();
            // A renderer is never collected twice, and a dead one never rejoins.
            if (r == null || dead.Contains(r) || glowing.Contains(r)) return;
            glowing.Add(r);
            glowScale.Add(MaterialLibrary.Spec(key).EmissionScale * mul);
            glowColor.Add(MaterialLibrary.GlowColor(MaterialLibrary.Spec(key), BaseEmission));
            glowFixture.Add(fixture); // null on the tile's own glass
            Color fixtureTint = MaterialLibrary.Spec(key).Tint;
            Color deadColor = fixtureTint;
            // Only the biome's own panel gets a separate dead colour; for any other panel dead
            // equals live, so the base colour never moves.
            if (biome != null && key == biome.PanelKey)
            {
                // The biome's own dead skin if it has a tint
                MaterialSpec dead = MaterialLibrary.Spec(biome.DeadPanelKey);
                // A white tint counts as no tint.
                deadColor = dead != null && dead.Tint != Color.white ? dead.Tint : DefaultDeadTint;
            }
            liveTint.Add(fixtureTint);
            deadTint.Add(deadColor);
        }

        /// <summary>A mesh built after Start, joined to the glowing panels.</summary>
        public void Adopt(Renderer r)
        {
            // Before Start nothing is done.
            if (r == null || block == null) return;
            CollectPart(r.transform, null, TileFactory.BiomeOf(gameObject));
            Apply(last < 0f ? 1f : last); // set on these too
        }

        /// <summary>A panel over a light the game took away: there is no light left for it to be in step with - it stays dark.</summary>
        public void Kill(Renderer r)
        {
            if (r == null) return;
            dead.Add(r);
            // With its block cleared, the panel shows its material's own values, and Apply skips
            // it from now on.
            r.SetPropertyBlock(null);
        }

        /// <summary>
        /// Cut the fixture's glass by tube: each triangle goes to the submesh of the tube nearest to it, and goes
        /// down with that tube.
        /// </summary>
        public bool SplitByLight(List<Light> tubes)
        {
            // The cut is tried only once, even if the first try split nothing; later calls just
            // report whether any panel was split.
            if (split) return perTube.Count > 0;
            split = true;
            if (block == null || tubes.Count < 2)
            {
                Plugin.Log.LogInfo($"[Flicker] {name}: glass not split ({tubes.Count} tube(s), started {block != null}).");
                return false;
            }
            BiomeDef region = TileFactory.BiomeOf(gameObject);
            if (region == null || string.IsNullOrEmpty(region.PanelKey)) return false;
            string meshName = "Mesh_" + region.PanelKey;
            string refusal = $"none named {meshName}";
            for (int i = 0; i < glowing.Count; i++)
            {
                Renderer r = glowing[i];
                // Only the tile's own glass of the biome's panel mesh is cut; glass under a
                // Fixture_ child follows its fixture's level instead.
                if (r == null || r.name != meshName || glowFixture[i] != null || dead.Contains(r)) { if (r != null && r.name == meshName) refusal = "a fixture of its own, or dead"; continue; }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) { refusal = "no mesh"; continue; }
                if (!mf.sharedMesh.isReadable) { refusal = "mesh not readable"; continue; }
                Mesh m = mf.sharedMesh;
                // Exactly one submesh and one material are required, because the cut replaces
                // every submesh and every material slot.
                if (m.subMeshCount != 1 || r.sharedMaterials.Length != 1) { refusal = $"{m.subMeshCount} submeshes"; continue; }

                Vector3[] verts = m.vertices;
                int[] tris = m.triangles;
                Matrix4x4 toWorld = mf.transform.localToWorldMatrix;
                var byTube = new List<int>[tubes.Count];
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 c = toWorld.MultiplyPoint3x4((verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f);
                    int best = -1; float bestD = float.MaxValue; // the panel is on the ceiling, the lights hang in it, so by the horizontal
                    for (int k = 0; k < tubes.Count; k++)
                    {
                        if (tubes[k] == null) continue;
                        Vector3 p = tubes[k].transform.position;
                        // Squared distance in x and z only, so the tube's height does not count;
                        // on a tie the lower index wins.
                        float d = (p.x - c.x) * (p.x - c.x) + (p.z - c.z) * (p.z - c.z);
                        if (d < bestD) { bestD = d; best = k; }
                    }
                    // A triangle with no tube (every tube null) is dropped from the copy.
                    if (best >= 0) (byTube[best] ??= new List<int>()).AddRange(new[] { tris[t], tris[t + 1], tris[t + 2] });
                }
                var used = new List<Transform>();
                // This local hides the split field, which was already set above; the copy leaves
                // the shared mesh untouched.
                var split = UnityEngine.Object.Instantiate(m);
                split.name = m.name + "_ByTube";
                int submeshes = 0;
                foreach (var t in byTube) if (t != null) submeshes++;
                if (submeshes < 2) { refusal = "one tube over it all"; UnityEngine.Object.Destroy(split); continue; }
                split.subMeshCount = submeshes;
                int s = 0;
                // Submesh s is the s-th tube, by index, that got any triangles, so used[s] is the
                // tube for submesh s, and Apply reads perTube in that order.
                for (int k = 0; k < byTube.Length; k++) if (byTube[k] != null) { split.SetTriangles(byTube[k], s++, false); used.Add(tubes[k].transform); }
                split.RecalculateBounds();
                mf.sharedMesh = OwnedMeshes.Own(mf.gameObject, split);
                // The same material in every slot, one per submesh.
                var panelMats = new Material[submeshes];
                for (int s2 = 0; s2 < submeshes; s2++) panelMats[s2] = r.sharedMaterial;
                r.sharedMaterials = panelMats;
                // The whole-renderer block is cleared because Apply now sets one block per
                // submesh.
                r.SetPropertyBlock(null);
                perTube[r] = used.ToArray();
            }
            Plugin.Log.LogInfo(perTube.Count > 0 ? $"[Flicker] {name}: fixture glass split by tube ({tubes.Count} tube(s))." : $"[Flicker] {name}: glass not split ({refusal}).");
            if (perTube.Count > 0) Apply(last < 0f ? 1f : last);
            return perTube.Count > 0;
        }

        /// <summary>Caps the panel's level by a flicker's level.</summary>
        public void Flicker(float level)
        {
            flicker = level;
            // The cap stays until the next call.
            fastUntil = Time.time + 3f; // hold the fast mode while it lasts
        }

        /// <summary>
        /// The level of one fixture's tube: only the glass that belongs to that fixture (or to that tube, on a split
        /// panel) moves with it.
        /// </summary>
        public void SetFixture(Transform fixture, float level)
        {
            // The fixture must not be null, because it is a dictionary key; a fixture without an
            // entry counts as 1.
            if (fixtureLevel.TryGetValue(fixture, out float old) && old == level) return;
            fixtureLevel[fixture] = level;
            // Before Start the level is only stored; Start's first Apply picks it up.
            if (block != null) fixtureDirty = true; // applied in LateUpdate, once for all the callbacks of the frame
        }

        /// <summary>Every stutter that moved this frame has moved its bits of the glass; one pass, after them all.</summary>
        private void LateUpdate()
        {
            if (!fixtureDirty) return;
            fixtureDirty = false;
            Apply(last);
        }

        public float Level => last;

        private void Update()
        {
            // The full poll runs every frame only while something on this fixture is stuttering (or just did);
            // otherwise 0.15 s apart.
            if (Time.time >= fastUntil && Time.time < nextScan && !Fast()) { Hush(); return; }
            nextScan = Time.time + 0.15f;
            if (Time.time >= nextHumPlace) { nextHumPlace = Time.time + 1f; PlaceHum(); }
            float level = 1f;
            if (lights.Length > 0)
            {
                level = 0f;
                for (int i = 0; i < lights.Length; i++)
                {
                    Light l = lights[i];
                    if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                    // A light brighter than it was built counts up to 1.5: 3 over a base of 2
                    // gives 1.5, and 4 over 2 still gives 1.5. Skipped lights count 0, so with all
                    // of them off the level is 0.
                    level = Mathf.Max(level, Mathf.Clamp(l.intensity / baseIntensity[i], 0f, 1.5f));
                }
            }
            level = Mathf.Min(level, flicker);
            // Changes of 0.01 or less leave the blocks alone; a bigger change keeps per-frame
            // polling for another 3 s.
            if (Mathf.Abs(level - last) > 0.01f) { Apply(level); fastUntil = Time.time + 3f; }
            else if (hum != null && humVolume > 0f) // the hum tracks its own fixture's tubes
            {
                // For example humVolume 0.4, last 0.8, tube level 0.5 and hush 1 give 0.4 × 0.5 ×
                // 1 = 0.2.
                float wanted = humVolume * Mathf.Min(Mathf.Clamp01(last), TubeLevel()) * hush;
                if (Mathf.Abs(hum.volume - wanted) > 0.001f) hum.volume = wanted;
            }
            Hush();
        }

        /// <summary>
        /// The brightness of this fixture's own tubes (lights under a LightAnchor_ whose id starts with a digit, or in
        /// L0 with S or T and a digit or dash), as a fraction of what each was built with. Always 1 for an open-air hum.
        /// </summary>
        private float TubeLevel()
        {
            if (airHum) return 1f;
            // Measured once, for the lights found in Start.
            if (tubes == null)
            {
                BiomeDef region = TileFactory.BiomeOf(gameObject);
                bool cavern = region != null && (region.Id == "L0" || region.Id == "L0D");
                tubes = new bool[lights.Length];
                for (int i = 0; i < lights.Length; i++)
                    for (Transform a = lights[i] != null ? lights[i].transform : null; a != null && a != transform; a = a.parent)
                        if (a.name.StartsWith("LightAnchor_"))
                        {
                            // 12 is the length of "LightAnchor_".
                            string id = a.name.Substring(12);
                            // One prefix is stripped first, so "Warm3" becomes "3" and counts as a
                            // tube, and in L0 "CS1" becomes "S1".
                            foreach (string prefix in new[] { "Red", "Warm", "C" }) if (id.StartsWith(prefix)) { id = id.Substring(prefix.Length); break; }
                            tubes[i] = id.Length > 0 && char.IsDigit(id[0]);
                            if (!tubes[i] && cavern && id.Length > 1 && (id[0] == 'S' || id[0] == 'T') && (char.IsDigit(id[1]) || id[1] == '-')) { tubes[i] = true; break; }
                            // Only the nearest LightAnchor_ above the light decides; a light with
                            // none below this root is not a tube.
                            break;
                        }
            }
            float level = 0f;
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (tubes[i] && l != null && l.enabled && l.gameObject.activeInHierarchy)
                    level = Mathf.Max(level, Mathf.Clamp01(l.intensity / baseIntensity[i]));
            }
            // A fixture outside open air with no tube-named anchors always gets 0 here, so Apply
            // keeps its hum silent even while the panel is lit.
            return level;
        }

        /// <summary>
        /// In L0, puts the hum on the first lit tube while one or two are lit, and back at its own place otherwise.
        /// </summary>
        private void PlaceHum()
        {
            if (hum == null || lights == null) return;
            BiomeDef region = TileFactory.BiomeOf(gameObject);
            if (region == null || (region.Id != "L0" && region.Id != "L0D")) return;
            // The tubes array must exist before it is indexed below.
            if (tubes == null) TubeLevel(); // the tubes are measured
            // The first call records the hum's place at that time as its home.
            humHome ??= hum.transform.localPosition;
            Light single = null;
            int lit = 0;
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (!tubes[i] || l == null || !l.enabled || !l.gameObject.activeInHierarchy || l.intensity <= 0f) continue;
                lit++;
                single ??= l;
            }
            // The first lit tube is the one with the lowest index; single is non-null whenever lit
            // is 1 or more. The parent exists because Hum was found under this root.
            Vector3 wanted = lit >= 1 && lit <= 2
                ? hum.transform.parent.InverseTransformPoint(single.transform.position)
                : humHome.Value;
            // Only set when the place actually changes.
            if ((hum.transform.localPosition - wanted).sqrMagnitude > 0.01f) hum.transform.localPosition = wanted;
        }

        /// <summary>
        /// Fades the hum out while the listener is inside the tree's music, and back in after.
        /// </summary>
        private void Hush()
        {
            float want = ChristmasTreeMusic.ListenerInside ? 0f : 1f;
            if (Mathf.Approximately(hush, want)) return;
            // At 1.5 per second, a full fade takes about 0.67 s; once settled, the early return
            // stops the volume being rewritten.
            hush = Mathf.MoveTowards(hush, want, Time.deltaTime * 1.5f);
            if (hum != null && humVolume > 0f) hum.volume = humVolume * Mathf.Min(Mathf.Clamp01(last), TubeLevel()) * hush;
        }

        /// <summary>
        /// Sets each panel's emission and base colour for the level (times its fixture's or tube's own level), and the
        /// hum's volume with it.
        /// </summary>
        private void Apply(float level)
        {
            last = level;
            for (int i = 0; i < glowing.Count; i++)
            {
                Renderer r = glowing[i];
                if (r == null || dead.Contains(r)) continue; // a light the game killed leaves a dead panel
                if (perTube.TryGetValue(r, out Transform[] tubesHere))
                    for (int s = 0; s < tubesHere.Length; s++)
                    {
                        float f = tubesHere[s] != null && fixtureLevel.TryGetValue(tubesHere[s], out float l) ? l : 1f;
                        // Reading the block first keeps whatever else is already set on that
                        // submesh.
                        r.GetPropertyBlock(block, s);
                        // For example glowScale 2, level 0.5 and f 0.5 give the glow colour × 0.5.
                        block.SetColor(EmissiveId, glowColor[i] * (glowScale[i] * level * f));
                        // The clamp keeps a level above 1 at the live tint.
                        block.SetColor(BaseColorId, Color.Lerp(deadTint[i], liveTint[i], Mathf.Clamp01(level * f)));
                        r.SetPropertyBlock(block, s);
                    }
                else
                {
                    float f = glowFixture[i] != null && fixtureLevel.TryGetValue(glowFixture[i], out float l) ? l : 1f;
                    r.GetPropertyBlock(block);
                    block.SetColor(EmissiveId, glowColor[i] * (glowScale[i] * level * f));
                    block.SetColor(BaseColorId, Color.Lerp(deadTint[i], liveTint[i], Mathf.Clamp01(level * f)));
                    r.SetPropertyBlock(block);
                }
            }
            if (hum != null && humVolume > 0f) hum.volume = humVolume * Mathf.Min(Mathf.Clamp01(level), TubeLevel()) * hush;
        }
    }
}
