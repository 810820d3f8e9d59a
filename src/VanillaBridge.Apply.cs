/*
 * Rewires every generated tile template so it uses the vanilla content gathered in a Found
 * instance: materials, glass, minimap meshes, lights, props, entrances, scrap groups, hazards and
 * audio mixers. Apply derives the shared panel emission and the alpha-clip source first, then
 * builds the material library from them, because later steps read materials back out of that
 * library by key. Connector templates only get material swaps. Each full template then goes
 * through one long pass in which renderer keys, biome, tile tags and child object names decide
 * what is attached or changed. RoomLayer, MapLayer and FindGroup supply layers and item groups to
 * that pass, and ChasmStrength reads a strength from an anchor name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.Rendering;

namespace BackroomsLevel0
{
    /// <summary>
    /// Patches the generated templates with materials, lights, props and spawn pieces
    /// taken from the already-loaded vanilla content.
    /// </summary>
    static partial class VanillaBridge
    {
        /// <summary>
        /// Must run after the vanilla scan has filled f, and before templates are instantiated,
        /// because every edit is made on the templates themselves rather than on spawned copies.
        /// </summary>
        static void Apply(RoundManager rm, Found f)
        {
            // vanilla panel emission strength, 8 when none was measured
            float panelMax = f.MaxEmission > 0.5f ? f.MaxEmission : 8f;
            // With a measured maximum of 8 and a brightness setting of 1, this gives a warm white
            // of about (8, 7.68, 6.72). Negative settings clamp to 0, which turns the panels
            // black.
            PanelSync.BaseEmission = new Color(1f, 0.96f, 0.84f) * panelMax
                * Mathf.Max(0f, Plugin.CfgPanelBrightness.Value);

            // take the richest alpha-tested HDRP/Lit instance loaded - double
            // sided beats single, normal map beats none.
            Material cutSrc = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit"
                    && m.IsKeywordEnabled("_ALPHATEST_ON") && !m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
                .OrderByDescending(m => (m.IsKeywordEnabled("_DOUBLESIDED_ON") ? 2 : 0)
                    + (m.IsKeywordEnabled("_NORMALMAP") ? 1 : 0)).FirstOrDefault();
            // A missing source is not an error: alpha-clip specs then fall through to the other
            // sources in the selector below.
            Plugin.Log.LogInfo("[Maps] alpha-clip source: " + (cutSrc != null
                ? cutSrc.name + (cutSrc.IsKeywordEnabled("_DOUBLESIDED_ON") ? " (double sided)" : "")
                : "none (cut-out leaves render solid)"));

            // The source for each spec is chosen in this order. Alpha-clip specs use cutSrc.
            // Masked specs whose key starts with "pr_" or "plaster_", or contains "ceiling", use
            // the mask-capable Lit source. Everything else uses f.LitSource. For example,
            // "plaster_wall" with a mask map gets LitMaskSource, but only when one was found.
            MaterialLibrary.BuildAll(spec => MakeMaterial(
                spec.AlphaClip && cutSrc != null ? cutSrc
                : spec.MaskMap != null && f.LitMaskSource != null
                    && (spec.Key.StartsWith("pr_") || spec.Key.Contains("ceiling") || spec.Key.StartsWith("plaster_"))
                    ? f.LitMaskSource : f.LitSource, spec));
            // Logged after the build so the log records which mask source the build actually used.
            Plugin.Log.LogInfo("[Maps] mask-map source: " + (f.LitMaskSource != null
                ? f.LitMaskSource.name : "none (Poolrooms tile shine from its smoothness only)"));

            // Glass: a copy of the vanilla see-through panel.
            Material glassSrc = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit"
                    && m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
                .FirstOrDefault();
            // without one, glass panes are hidden
            GlassAvailable = glassSrc != null;
            // GlassAvailable is read again in both template loops below to hide glass and haze
            // renderers, so it has to be set before either loop runs.
            if (glassSrc != null)
            {
                // The copy keeps the vanilla shader and transparency keywords. Clearing the four
                // texture slots afterwards leaves only the flat tint and the surface values set
                // below.
                Material g = new Material(glassSrc) { name = "BR_feat_glass" };
                foreach (string textureProp in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap" })
                    if (g.HasProperty(textureProp)) g.SetTexture(textureProp, null);
                // An alpha of 0.16 keeps the pane mostly see-through. Black emission stops the
                // copied panel from glowing.
                if (g.HasProperty("_BaseColor")) g.SetColor("_BaseColor", new Color(0.62f, 0.72f, 0.76f, 0.16f));
                if (g.HasProperty("_Smoothness")) g.SetFloat("_Smoothness", 0.95f);
                if (g.HasProperty("_Metallic")) g.SetFloat("_Metallic", 0f);
                if (g.HasProperty("_EmissiveColor")) g.SetColor("_EmissiveColor", Color.black);
                // Registers the copy under GlassKey, so renderers resolved through the library
                // with that key receive it.
                MaterialLibrary.Override(GlassKey, Plugin.Keep(g));
                Plugin.Log.LogInfo("[Glass] using a copy of vanilla '" + glassSrc.name + "' for glass.");
            }
            else Plugin.Log.LogInfo("[Glass] no vanilla transparent material found: glass panes are hidden.");

            // Receives the glass source, which may be null, and the brightest RGB channel of the
            // panel colour (8 in the example above; alpha is ignored).
            PoolroomsLight.Build(glassSrc, PanelSync.BaseEmission.maxColorComponent);
            // The log text is written for the case where a "pool_water" material is registered.
            if (MaterialLibrary.Get("pool_water") != null)
                Plugin.Log.LogInfo("[Water] no mansion water material found; the Poolrooms use their own water.");

            // minimap: every room piece also gets a map mesh in the radar material.
            int roomLayer = RoomLayer(rm);
            // The first radar material in dictionary order whose name contains "White", ignoring
            // case. If none matches, the fallback material is used.
            Material radarMat = f.RadarMaterials.Keys.FirstOrDefault(m => m.name.IndexOf("White", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? RadarMap.Fallback();
            // The rendering-layer mask is copied from a sampled vanilla map mesh, or set to 0 when
            // none was sampled.
            uint radarMask = f.RadarSample != null ? f.RadarSample.renderingLayerMask : 0;

            // the vanilla map camera, for the log below
            Camera mapCam = StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null
                    ? StartOfRound.Instance.mapScreen.mapCamera : null;

            // Counters that exist only for the summary logs after the loop.
            int radarPieces = 0, radarVerts = 0, warned = 0;
            // When no group contains "General", the first group is used instead. If there are no
            // item groups at all, general is null and scrap spawner assignment is skipped.
            ItemGroup general = FindGroup(f, "General") ?? f.ItemGroups.FirstOrDefault();
            // Both Tabletop and Small fall back to general when no group with that name exists.
            ItemGroup tabletop = FindGroup(f, "Tabletop") ?? general;
            ItemGroup small = FindGroup(f, "Small") ?? general;
            // Every group except general, including the tabletop and small groups, so unsuffixed
            // spawners can also draw from those.
            List<ItemGroup> themed = f.ItemGroups.Where(g => g != general).ToList();
            // Copied once so every RandomMapObject below receives the same set.
            List<GameObject> hazards = new List<GameObject>(f.HazardPrefabs);
            // Declared outside the template loop, so the themed rotation continues across
            // templates instead of restarting for each one.
            int spawnerIdx = 0;
            // Connector renderers only get library materials swapped in. A renderer whose name
            // yields no key keeps the material it already has.
            foreach (GameObject tmpl in TileFactory.ConnectorTemplates)
            {
                // every registered key, glass included
                foreach (MeshRenderer r in tmpl.GetComponentsInChildren<MeshRenderer>(true))
                {
                    string key = MaterialLibrary.KeyFromObjectName(r.gameObject.name);
                    if (key != null) r.sharedMaterial = MaterialLibrary.Get(key);
                    if (key == GlassKey && !GlassAvailable) r.enabled = false;
                }
            }

            // The full per-template pass. Later steps depend on earlier ones, for example on
            // materials and layers already being set.
            foreach (GameObject tmpl in TileFactory.Templates.Values)
            {
                // The biome can be null. Every biome-dependent check below guards against that.
                BiomeDef biome = TileFactory.BiomeOf(tmpl);

                // Hooks are found by exact or prefixed object name. Lists of this kind are built
                // before attaching anything.
                foreach (Transform statue in tmpl.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name == "PoolStatue").ToList())
                    CrewmateStatue.Attach(statue);
                foreach (Transform sunk in tmpl.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name.StartsWith("SunkCrewmate|")).ToList())
                {
                    CrewmateStatue.AttachSunk(sunk, tmpl.transform);
                }

                // Each keyed renderer is resolved through the library. When a key is unknown, the
                // biome's wall material stands in and the miss is counted for the warning at the
                // end.
                foreach (MeshRenderer r in tmpl.GetComponentsInChildren<MeshRenderer>(true))
                {
                    string key = MaterialLibrary.KeyFromObjectName(r.gameObject.name);
                    if (key == null) continue;
                    Material mat = MaterialLibrary.Get(key);
                    if (mat == null)
                    {
                        // never leave a vanilla HDRP material on generated geometry
                        warned++;
                        mat = MaterialLibrary.Get(biome != null ? biome.WallKey : null);
                    }
                    if (key == GlassKey && !GlassAvailable) r.enabled = false;
                    // Haze casts no shadows, is hidden without glass, is excluded from navmesh
                    // baking, and moves to layer 2, Unity's built-in Ignore Raycast layer.
                    if (key == "pr_haze")
                    {
                        r.shadowCastingMode = ShadowCastingMode.Off;
                        if (!GlassAvailable) r.enabled = false;
                        // The existence check stops a second modifier being added when the same
                        // template is patched again.
                        if (r.GetComponent<NavMeshModifier>() == null)
                            r.gameObject.AddComponent<NavMeshModifier>().ignoreFromBuild = true;
                        r.gameObject.layer = 2;
                    }
                    r.sharedMaterial = mat;   // Renderer.material instances would leak with every regeneration
                }
                // RadarMap.Build reports how many vertices it generated. Templates that produced
                // none are left out of the counts.
                if (radarMat != null)
                {
                    int v = RadarMap.Build(tmpl, radarMat, radarMask, MapLayer);
                    if (v > 0) { radarPieces++; radarVerts += v; }
                }
                // Relayering only happens when RoomLayer chose a layer other than the named "Room"
                // layer. Only objects with a renderer or collider move.
                if (roomLayer != LayerMask.NameToLayer("Room"))
                    foreach (Transform t in tmpl.GetComponentsInChildren<Transform>(true))
                        if (t.GetComponent<MeshRenderer>() != null || t.GetComponent<Collider>() != null)
                        {
                            // Minimap meshes keep the layer passed to RadarMap.Build, so the map
                            // camera still sees them.
                            if (t.name is "RadarMap") continue;
                            t.gameObject.layer = roomLayer;
                        }

                // When the template has no spec, del is null, so every later tag test checks for
                // null first. A "balcony" tag also counts as tall.
                bool tall = TileFactory.TemplateSpec.TryGetValue(tmpl, out TileSpec del)
                        && (del.Tags.Contains("balcony") || del.Tags.Contains("tall"));
                bool speakerRoom = del != null && del.Tags.Contains("speakerroom");
                bool balcony = del != null && del.Tags.Contains("balcony");
                // the template's own look applies to Poolrooms, speaker rooms and "ownlight" tiles
                BiomeDef look = biome != null
                        && (biome.Id == "PR" || speakerRoom || (del != null && del.Tags.Contains("ownlight")))
                        && del?.Look != null
                    ? del.Look : biome;
                bool litBiome = biome != null && (biome.Id == "HOME" || biome.Id == "PR" || biome.Id == "OFF");
                // Lit biomes take their strength from AmbientFloor.StrengthFor. An L0 tile only
                // gets a strength child when tagged "ambient85". Other L0 tiles get a bare
                // BR_AmbientFloor.
                if (biome != null && (biome.Id == "L0" || litBiome))
                {
                    // ambient floor, skipped on chasm and christmas tiles
                    if (del == null || !del.Tags.Contains("chasm") && !del.Tags.Contains("christmas"))
                    {
                        // Checking for an existing BR_AmbientFloor keeps a repeated Apply from
                        // adding a second one.
                        if (tmpl.transform.Find("BR_AmbientFloor") == null)
                        {
                            Transform amb = new GameObject("BR_AmbientFloor").transform;
                            amb.SetParent(tmpl.transform, false);
                            if (litBiome)
                                new GameObject("Strength|" + AmbientFloor.StrengthFor(biome.Id))
                                    .transform.SetParent(amb, false);
                            else if (del != null && del.Tags.Contains("ambient85"))
                                new GameObject("Strength|0.85").transform.SetParent(amb, false);
                        }
                    }
                }

                // Without a vanilla light template, no anchor lights are attached, and fireplace
                // lights below are skipped too.
                if (f.LightTemplate != null)
                {
                    foreach (Transform anchor in tmpl.GetComponentsInChildren<Transform>(true)
                        .Where(t => t.name.StartsWith("LightAnchor_")).ToList())
                    {
                        bool exteriorFix = anchor.name.Contains("_porch");
                        bool redWindow = anchor.name.EndsWith("_redwin");
                        // The tint is red for "_redwin" anchors, the porch tint for "_porch"
                        // anchors, and otherwise the look's tint. Trace for an L0 balcony tile (so
                        // also tall) with look intensity I: I × 1.35 × 1.25 × 1.4 × AnchorDim =
                        // about 2.36·I·dim. A non-"_S" anchor on that tile gets 1.9 × 1.3 = 2.47
                        // times the look range. Exit-glow anchors use 0.22 instead of 1.9.
                        AttachLight(f.LightTemplate, anchor,
                            redWindow ? RedWindowTint : exteriorFix ? PorchTint : (look?.LightTint ?? Color.white),
                            (look?.LightIntensity ?? 1f) * (tall ? 1.35f : 1f)
                                * (balcony ? 1.25f : 1f)
                                * (look != null && look.Id == "L0" && (tall || balcony || (del != null && del.Tags.Contains("homeentrance"))) ? 1.4f : 1f)
                                * AnchorDim(anchor.name),
                            (look?.LightRange ?? 0f) * (anchor.name.Contains(ExitGlowSuffix) ? 0.22f
                                : tall && !anchor.name.Contains("_S") ? 1.9f : 1f)
                            * (balcony ? 1.3f : 1f),
                            speakerRoom,
                            !exteriorFix && !redWindow && look != null && look.Id == "L0" ? -1f
                                : !exteriorFix && !redWindow && look != null && look.Id == "OFF" ? OfficeKelvinUp
                                : 0f,
                            biome == null || (biome.Id == "PR" && !(look != null && look.Panels == PanelShape.Round)),
                            biome != null && biome.Id == "L0" && !exteriorFix && !redWindow);
                    }
                }
                // lampshades light up when the tile carries a lamp anchor
                if (biome != null && biome.Id == "HOME" && MaterialLibrary.Get("home_lampshade_lit") != null
                    && tmpl.GetComponentsInChildren<Transform>(true).Any(t => t.name.StartsWith("LightAnchor_")
                        && (t.name.EndsWith("S_lamp") || t.name.Contains("_floorlamp") || t.name.Contains("_foyer_lamp")
                            || t.name.Contains("_warmlamp"))))
                    foreach (MeshRenderer r in tmpl.GetComponentsInChildren<MeshRenderer>(true))
                        if (r.name == "Mesh_home_lampshade")
                            r.sharedMaterial = MaterialLibrary.Get("home_lampshade_lit");

                // features: vanilla props and clones
                VanillaProps.AttachAll(tmpl);
                // Clone hooks name their source after "VanillaClone|". AttachClone resolves the
                // name against f.Clones.
                foreach (Transform hook in tmpl.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("VanillaClone|")).ToList())
                    AttachClone(hook, f.Clones);
                // paintings rotate by template name and hook position
                string tileName = tmpl.name;
                // The painting index comes from a hash of the template name plus the hook's local
                // position at one decimal. The same tile and hook therefore always map to the same
                // painting. When the list is empty, the single f.Painting is used.
                foreach (Transform hook in tmpl.GetComponentsInChildren<Transform>(true).Where(t => t.name == "VanillaPainting").ToList())
                    AttachPainting(hook, f.Paintings.Count > 0
                        ? f.Paintings[Mathf.Abs(MusicSpeaker.StableHash(tileName + hook.localPosition.ToString("F1"))) % f.Paintings.Count]
                        : f.Painting);
                foreach (Transform hook in tmpl.GetComponentsInChildren<Transform>(true).Where(t => t.name == "VanillaTv").ToList())
                    AttachTv(hook, f.Television);
                foreach (Transform hook in tmpl.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("GrimeDecal_")).ToList())
                    AttachGrime(hook, f.DecalTemplate);

                // vanilla room acoustics
                if (f.ReverbTemplate != null)
                    RoomReverb.Attach(tmpl, f.ReverbTemplate, f.VanillaReverbs);

                // the pool water sheets: once one is attached, the tile's own copies are hidden
                List<Transform> waterLayers = tmpl.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name == "PrPoolWater").ToList();
                // OR-accumulates, so one successful attachment is enough to hide all
                // "PrPoolWaterOwn" objects. If none succeeds, the tile keeps its own water.
                bool havePoolWater = false;
                foreach (Transform restyle in waterLayers)
                    havePoolWater |= AttachPoolWater(restyle, f);
                if (havePoolWater)
                    foreach (Transform hide in tmpl.GetComponentsInChildren<Transform>(true).Where(t => t.name == "PrPoolWaterOwn").ToList())
                        hide.gameObject.SetActive(false);

                // Both fireplace children are matched by name in a snapshot of the hierarchy.
                foreach (Transform child in tmpl.GetComponentsInChildren<Transform>(true).ToList())
                {
                    // fireplace: light and vanilla fire audio
                    if (child.name == "FireLight" && f.LightTemplate != null) { AttachFireLight(f.LightTemplate, child); continue; }
                    // The clip is always replaced, even when f.FireClip is null. The mixer group
                    // is only set when one was found.
                    if (child.name == "FireplaceAudio" && child.TryGetComponent<AudioSource>(out var fa))
                    {
                        fa.clip = f.FireClip;
                        if (f.Mixer != null) fa.outputAudioMixerGroup = f.Mixer;
                        continue;
                    }
                }
                // This pass takes a fresh snapshot because the previous steps added objects to the
                // hierarchy.
                foreach (Transform child in tmpl.GetComponentsInChildren<Transform>(true).ToList())
                {
                    if (child == null) continue;   // reaped when its (destroyed) feature parent died
                    if (child.name == "Slot_MainEntrance")
                    {
                        // The slot is compared with null again after filling, because Unity's ==
                        // reports destroyed objects as null. Doors and fire visuals are only added
                        // to slots that still exist.
                        FillSpawner(child, f.MainEntrance, Facing(f.MainEntrance, typeof(EntranceTeleport)));
                        // sync entrances additionally get entrance doors
                        if (del != null && del.Tags.Contains("syncentrance") && child != null)
                        {
                            AttachEntranceDoors(child, f);
                        }
                    }
                    else if (child.name.StartsWith("Slot_FireExit_")) { FillSpawner(child, f.FireExit, Facing(f.FireExit, typeof(EntranceTeleport)));
                        if (child != null) AttachFireVisuals(child, f);
                    }
                    else if (child.name.StartsWith("Slot_Vent_")) FillSpawner(child, f.Vent, Facing(f.Vent, typeof(EnemyVent)));
                    else if (child.name == "BreakerBox") FillBreaker(child, f.BreakerBox, f.BreakerRotation, f.BreakerMount);
                    else if (child.name == "Slot_Apparatus") FillApparatus(child, f.Apparatus, f.ApparatusRotation);
                }

                // Suffixes pick a fixed group. Unsuffixed spawners take general, except that every
                // third spawner (index 2, 5, 8, …) takes themed[0], themed[1], themed[2 % count]
                // and so on. Suffixed spawners advance the index too.
                foreach (RandomScrapSpawn spawner in tmpl.GetComponentsInChildren<RandomScrapSpawn>(true))
                {
                    // With no general group, spawners keep whatever items they already had.
                    if (general == null) break;
                    string sname = spawner.gameObject.name;
                    if (sname.EndsWith("_Tabletop")) spawner.spawnableItems = tabletop;
                    else if (sname.EndsWith("_Small")) spawner.spawnableItems = small;
                    else if (sname.EndsWith("_General")) spawner.spawnableItems = general;
                    else spawner.spawnableItems = themed.Count == 0 || spawnerIdx % 3 != 2
                        ? general
                        : themed[(spawnerIdx / 3) % themed.Count];
                    spawnerIdx++;
                }
                // Each map object's own prefab list is replaced entirely by the vanilla hazards,
                // which leaves it empty if none were found.
                foreach (RandomMapObject rmo in tmpl.GetComponentsInChildren<RandomMapObject>(true))
                {
                    rmo.spawnablePrefabs.Clear();
                    rmo.spawnablePrefabs.AddRange(hazards);
                }

                // feature audio rides the vanilla mixer
                if (f.Mixer != null)
                {
                    // These feature components are expected to share their GameObject with an
                    // AudioSource.
                    foreach (ChristmasTreeMusic xm in tmpl.GetComponentsInChildren<ChristmasTreeMusic>(true))
                        xm.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
                    foreach (RoomSpeakerSync rs in tmpl.GetComponentsInChildren<RoomSpeakerSync>(true))
                        rs.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
                    foreach (PoolSpout sp in tmpl.GetComponentsInChildren<PoolSpout>(true))
                        sp.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
                    foreach (MusicSpeaker sd in tmpl.GetComponentsInChildren<MusicSpeaker>(true))
                        sd.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
                }
                // the tile's constant audio layers share the same mixer
                foreach (string layerName in new[] { "Hum", "Ambient", "FlickerAudio" })
                {
                    // Transform.Find only matches these names as direct children of the template
                    // root.
                    Transform layer = tmpl.transform.Find(layerName);
                    if (layer != null && f.Mixer != null)
                        layer.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
                }
                // These two mixer loops are separate from the one above but follow the same rule:
                // they only run when a mixer was found.
                if (f.Mixer != null)
                    foreach (RedWindowHum rw in tmpl.GetComponentsInChildren<RedWindowHum>(true))
                        rw.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
                if (f.Mixer != null)
                    foreach (PoolSlosh sl in tmpl.GetComponentsInChildren<PoolSlosh>(true))
                        sl.GetComponent<AudioSource>().outputAudioMixerGroup = f.Mixer;
            }

            // Only reported when some renderer's key was missing from the library.
            if (warned > 0) Plugin.Log.LogWarning($"{warned} renderers referenced unregistered material keys (fell back to the biome wall).");
            // One summary line combining the map camera mask, the vanilla radar materials with
            // their counts, a sample mesh and the totals from the loop.
            Plugin.Log.LogInfo($"[Radar] map camera mask {(mapCam != null ? mapCam.cullingMask.ToString() : "?")} (MapRadar layer {MapLayer}); vanilla map meshes: " +
                              $"{f.RadarRenderers} ({string.Join(", ", f.RadarMaterials.Select(kv => $"'{kv.Key.name}' [{kv.Key.shader?.name}] x{kv.Value}"))})" +
                              (f.RadarSample != null ? $", e.g. '{f.RadarSample.transform.root.name}/{f.RadarSample.name}' size {f.RadarSample.bounds.size}" : "") +
                              $"; map meshes built for {radarPieces} templates ({radarVerts} vertices) in '{(radarMat != null ? radarMat.name : "none")}'.");
            // The loop continues without a main entrance, but entrance slots are then filled from
            // null. The error makes that visible.
            if (f.MainEntrance == null) Plugin.Log.LogError("No vanilla main entrance prefab found - players will not be able to enter the Backrooms!");
            Plugin.Log.LogInfo("The Complex templates patched with vanilla pieces.");
        }

        /// <summary>Dedicated map layer, 14 when no MapRadar layer exists.</summary>
        static int MapLayer => LayerMask.NameToLayer("MapRadar") >= 0 ? LayerMask.NameToLayer("MapRadar") : 14;

        /// <summary>
        /// Room pieces must sit on a layer the navmesh bake includes; the bake layermask
        /// is read to verify that, falling back to the first layer it includes.
        /// </summary>
        static int RoomLayer(RoundManager rm)
        {
            // When no layer is named "Room", layer 8 is assumed.
            int room = LayerMask.NameToLayer("Room");
            if (room < 0) room = 8;
            try
            {
                // The private bake mask is read by reflection. Any failure here, such as a missing
                // field, is caught below and the room layer is kept.
                int mask = (int)AccessTools.Field(typeof(RoundManager), "dungeonLayermask").GetValue(rm);
                // Example: room 8 with mask 0x100 returns 8. With mask 0x1 the loop returns 0, the
                // lowest set bit. With mask 0 it falls through and returns room.
                if ((mask & (1 << room)) != 0) return room;
                for (int i = 0; i < 32; i++)
                {
                    if ((mask & (1 << i)) != 0)
                    {
                        Plugin.Log.LogWarning($"Room layer not in the navmesh bake mask ({mask}); using layer {i} instead.");
                        return i;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read RoundManager.dungeonLayermask: " + ex.Message); }
            return room;
        }

        /// <summary>
        /// Case-insensitive substring match, first hit in ItemGroups order, so "small" also matches
        /// a group named "SmallItems".
        /// </summary>
        static ItemGroup FindGroup(Found f, string namePart)
            => f.ItemGroups.FirstOrDefault(g => g.name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Strength from a chasm anchor name (`_k25_1g` -> 0.25), 1 when absent or unreadable.</summary>
        static float ChasmStrength(string anchor)
        {
            // LastIndexOf means that only the final "_k" in the name is read.
            int at = anchor.LastIndexOf("_k");
            if (at < 0) return 1f;
            int end = anchor.IndexOf('_', at + 2);
            // Both "x_k_" (no digits) and "x_k" (no closing underscore, so end is -1) fail this
            // test and return 1. "x_kab_" fails the parse and also returns 1.
            if (end <= at + 2 || !int.TryParse(anchor.Substring(at + 2, end - at - 2), out int pct))
                return 1f;
            // Out-of-range values are clamped, so "_k150_" gives 1 and "_k-20_" gives 0.
            return Mathf.Clamp01(pct / 100f);
        }
    }
}
