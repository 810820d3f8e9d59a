/*
 * Ties the glow of a tile's emissive panels and the volume of its hum to how bright the tile's
 * real lights are at any moment. Start collects the renderers whose material is emissive, grouping
 * those under a Fixture_ child by that fixture, then chooses and starts the hum and ambient loops
 * and records each light's starting intensity. Update turns the brightest live light's ratio to
 * its starting intensity into a level. Apply writes that level into every collected renderer's
 * emission through one shared property block and scales the hum by it. SetFixture dims one
 * fixture's panels on top of the shared level, and the hum fades out while the listener is inside
 * the Christmas tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using LethalLevelLoader;
using UnityEngine;

namespace BackroomsLevel0
{
    internal sealed class PanelSync : MonoBehaviour
    {
        private Light[] lights;
        /// <summary>
        /// Starting intensity of each entry in lights at the same index, floored at 0.0001 so the
        /// ratio in Update never divides by zero.
        /// </summary>
        private float[] baseIntensity;
        private AudioSource hum;
        /// <summary>
        /// Hum volume at full glow and no fade. Apply and Update scale it, and a value of 0 means
        /// the hum was disabled and is left alone.
        /// </summary>
        private float humVolume;
        /// <summary>
        /// One block reused for every renderer. It stays null until the end of Start, and
        /// SetFixture uses that to decide whether Apply may run yet.
        /// </summary>
        private MaterialPropertyBlock block;

        void Start()
        {
            var biome = TileFactory.BiomeOf(gameObject);
            // Without a biome, panels glow at their material's own emission scale.
            var biomeGlow = biome != null ? biome.PanelEmission : 1f;

            // Only renderers whose material is an emissive one in the material library glow;
            // any other renderer is never touched.
            void Collect(Transform child, Transform fixture)
            {
                var material = MaterialLibrary.KeyFromObjectName(child.name);
                if (material == null || !MaterialLibrary.IsEmissive(material))
                {
                    return;
                }

                var renderer = child.GetComponent<Renderer>();
                if (renderer == null)
                {
                    return;
                }

                // The four glow lists are parallel: index i in each describes the same renderer,
                // so entries must always be added to all four together.
                glowing.Add(renderer);
                // For example, a material EmissionScale of 2 in a biome with PanelEmission 0.5
                // stores 1.
                glowScale.Add(MaterialLibrary.Spec(material).EmissionScale * biomeGlow);
                glowColor.Add(MaterialLibrary.GlowColor(MaterialLibrary.Spec(material), BaseEmission));
                // A null fixture means the panel follows only the shared level, and SetFixture
                // never affects it.
                glowFixture.Add(fixture);
            }

            // Only direct children are scanned, plus the direct children of Fixture_ and
            // ChasmBelow groups; renderers nested deeper are not collected.
            foreach (Transform child in transform)
            {
                if (child.name.StartsWith("Fixture_"))
                {
                    foreach (Transform panel in child)
                    {
                        Collect(panel, child);
                    }
                    continue;
                }

                if (child.name == "ChasmBelow")
                {
                    foreach (Transform panel in child)
                    {
                        Collect(panel, null);
                    }
                    continue;
                }

                Collect(child, null);
            }

            var hum = transform.Find("Hum");
            if (hum != null)
            {
                this.hum = hum.GetComponent<AudioSource>();
            }

            var airHum = biome != null && biome.AirHum;
            var level0 = biome != null && (biome.Id == "L0" || biome.Id == "L0D");
            var off = biome != null && biome.Id == "OFF";
            // Air-hum biomes take the Air clip even when it is null. Level 0 and OFF take their
            // own clip only when it is loaded, and otherwise fall back to the general clip.
            var clip = airHum ? HumLibrary.Air : level0 && HumLibrary.ClipL0 != null ? HumLibrary.ClipL0 :
                off && HumLibrary.ClipOff != null ? HumLibrary.ClipOff : HumLibrary.Clip;
            // A null clip leaves whatever clip the Hum source already had.
            if (this.hum != null && clip != null)
            {
                this.hum.clip = clip;
            }

            if (this.hum != null)
            {
                // For example, a HumVolume setting of 0.18 with a biome HumVolume of 1 gives 0.18,
                // raised to 0.225 below when the Level 0 or OFF clip was chosen.
                humVolume = Plugin.CfgHumVolume.Value * (biome != null ? biome.HumVolume : 1f);
                if (clip != null && (clip == HumLibrary.ClipL0 || clip == HumLibrary.ClipOff))
                {
                    humVolume *= 1.25f;
                }

                // An air-hum biome with no Air clip loaded goes silent instead of playing the clip
                // already on the source.
                if (airHum && clip == null)
                {
                    humVolume = 0f;
                }

                // The Apply(1f) call at the end of Start overwrites this with the level and fade
                // factors.
                this.hum.volume = humVolume;

                // A zero volume disables the source. Apply and Update then skip it, because both
                // require humVolume above zero.
                if (humVolume <= 0f)
                {
                    this.hum.enabled = false;
                }
                else
                {
                    // Sources that carry an AudioCull are not started here.
                    if (!this.hum.isPlaying && this.hum.GetComponent<AudioCull>() == null)
                    {
                        this.hum.Play();
                    }
                }

                // Start at a position-seeded point of the loop instead of retriggering.
                if (this.hum.clip != null)
                {
                    this.hum.time = SharedRandom.LoopTime(this.hum.transform.position, 11, this.hum.clip.length);
                }
            }

            var ambient = transform.Find("Ambient");
            if (ambient != null && ambient.TryGetComponent<AudioSource>(out var ambientSource) && ambientSource.clip != null)
            {
                // The Ambient source keeps the volume it already has; this code only disables it,
                // starts it, or offsets its playback position.
                if (ambientSource.volume <= 0f)
                {
                    ambientSource.enabled = false;
                }
                else
                {
                    if (!ambientSource.isPlaying && ambientSource.GetComponent<AudioCull>() == null)
                    {
                        ambientSource.Play();
                    }

                    // Passes 12 where the hum passes 11, so the two sources on one tile get
                    // separate offsets from the same position.
                    ambientSource.time = SharedRandom.LoopTime(ambientSource.transform.position, 12, ambientSource.clip.length);
                }
            }

            // Lights under a FireFlicker never count toward the lit level.
            lights = GetComponentsInChildren<Light>(true).Where(l => l.GetComponentInParent<FireFlicker>(true) == null).ToArray();
            baseIntensity = new float[lights.Length];
            for (var i = 0; i < lights.Length; i++)
            {
                baseIntensity[i] = Mathf.Max(lights[i].intensity, 0.0001f);
            }

            block = new MaterialPropertyBlock();
            // Writes full glow at once and sets last to 1, so the first Update re-applies only if
            // the lights already differ from their starting intensity by more than 0.01.
            Apply(1f);
        }

        private readonly List<Renderer> glowing = new List<Renderer>();
        private readonly List<float> glowScale = new List<float>();
        private readonly List<Color> glowColor = new List<Color>();
        private readonly List<Transform> glowFixture = new List<Transform>();
        /// <summary>
        /// Glow fraction per fixture, set through SetFixture; fixtures absent from this map glow at
        /// 1.
        /// </summary>
        private readonly Dictionary<Transform, float> fixtureLevel = new Dictionary<Transform, float>();
        /// <summary>
        /// Level last written by Apply. It is -1 only until the Apply(1f) call in Start.
        /// </summary>
        private float last = -1f;
        /// <summary>
        /// Hum fade factor, which Update moves between 1 and 0.
        /// </summary>
        private float hush = 1f;

        // Emission colour at full glow.
        public static Color BaseEmission = new Color(1f, 0.96f, 0.84f) * 8f;
        private static readonly int EmissiveId = Shader.PropertyToID("_EmissiveColor");

        /// <summary>Sets the glow fraction of the panels belonging to one fixture.</summary>
        public void SetFixture(Transform fixture, float level)
        {
            // Before Start has run, the value is only stored, and the Apply(1f) call in Start then
            // uses it.
            fixtureLevel[fixture] = level;
            if (block != null)
            {
                Apply(last);
            }
        }

        /// <summary>Current fraction of full glow.</summary>
        public float Level => last;

        void Update()
        {
            var level = 1f;
            // A tile without lights stays at level 1.
            if (lights.Length > 0)
            {
                // If every light is disabled, inactive or destroyed, the level drops to 0.
                level = 0f;
                for (var i = 0; i < lights.Length; i++)
                {
                    var l = lights[i];
                    if (l == null || !l.enabled || !l.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // For example, a base intensity of 2 and a current intensity of 1 give 0.5,
                    // while a current intensity of 4 gives 2, clamped to 1.5. Panels can therefore
                    // glow up to 1.5 times, while the hum is capped at 1 by Clamp01.
                    level = Mathf.Max(level, Mathf.Clamp(l.intensity / baseIntensity[i], 0f, 1.5f));
                }
            }

            // The 0.01 dead band avoids rewriting every property block each frame for tiny
            // changes.
            if (Mathf.Abs(level - last) > 0.01f)
            {
                Apply(level);
            }

            // Inside the tree the hum fades out, and back in on leaving.
            var target = ChristmasTreeMusic.ListenerInside ? 0f : 1f;
            if (!Mathf.Approximately(hush, target))
            {
                // At 1.5 per second a full fade takes about two thirds of a second. The hum volume
                // is rewritten only while the fade is moving, and it uses the last applied level.
                hush = Mathf.MoveTowards(hush, target, Time.deltaTime * 1.5f);
                if (hum != null && humVolume > 0f)
                {
                    hum.volume = humVolume * Mathf.Clamp01(last) * hush;
                }
            }
        }

        private void Apply(float level)
        {
            last = level;
            for (var i = 0; i < glowing.Count; i++)
            {
                var r = glowing[i];
                // Destroyed renderers are skipped, but their slots stay so that the parallel
                // indices still line up.
                if (r == null) { continue; }
                var fixtureLevel = 1f;
                if (glowFixture[i] != null && this.fixtureLevel.TryGetValue(glowFixture[i], out var fl)) { fixtureLevel = fl; }
                // Reading the renderer's current block first keeps any other properties already
                // set on it, so only the emissive colour is replaced.
                r.GetPropertyBlock(block);
                // For example, scale 1, level 0.5 and fixture 0.8 multiply the stored colour by
                // 0.4.
                block.SetColor(EmissiveId, glowColor[i] * (glowScale[i] * level * fixtureLevel));
                r.SetPropertyBlock(block);
            }

            if (hum != null && humVolume > 0f)
            {
                hum.volume = humVolume * Mathf.Clamp01(level) * hush;
            }
        }
    }
}
