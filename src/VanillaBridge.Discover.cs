/*
 * Discover searches the dungeon flows known to the round manager, except the plugin's own extended
 * flow, for vanilla assets to reuse and gathers them into one Found record. Each distinct tile
 * prefab of each flow is scanned in turn; every search runs only while its slot is still empty, so
 * the order of flows and tiles decides which asset wins. Flow names gate the special searches:
 * "Level1" tiles supply the facility entrance doors and the fire-exit visuals, and "Level2" tiles
 * supply the mansion water, fireplace sound, bookcase, drawer, paintings and television. After the
 * tile loop, loaded prefabs found through Resources.FindObjectsOfTypeAll fill a missing breaker
 * box or apparatus, and a decal material is picked the same way. The static loggedFireNames,
 * Level2Sounds and HomeDoor.MansionDrawer keep their values between calls.
 */
using System; using System.Collections.Generic; using System.Linq; using GameNetcodeStuff; using UnityEngine; using UnityEngine.Audio; using UnityEngine.Rendering.HighDefinition; using Unity.Netcode; using DunGen;
using Unity.AI.Navigation;
namespace BackroomsLevel0 {
    static partial class VanillaBridge {
        /// <summary>
        /// rm.dungeonFlowTypes is read without a null check on rm. The record is always returned,
        /// and any slot whose search found nothing stays null or default.
        /// </summary>
        static Found Discover(RoundManager rm) {
            Found f = new Found();
            List<DunGen.Graph.DungeonFlow> flows = new List<DunGen.Graph.DungeonFlow>();
            // Null entries are skipped and flows are deduplicated by reference, so a flow listed
            // in several entries is scanned once.
            if (rm.dungeonFlowTypes != null) foreach (var idt in rm.dungeonFlowTypes)
                if (idt?.dungeonFlow != null && idt.dungeonFlow != Plugin.ExtendedFlow.DungeonFlow && !flows.Contains(idt.dungeonFlow)) flows.Add(idt.dungeonFlow);
            // Lower scores are better. Both start at int.MaxValue so the first HDRP/Lit material
            // always takes the slot; the strict < keeps the earlier material on a tie.
            int best = int.MaxValue, bestMask = int.MaxValue;
            foreach (var flow in flows) {
                // Distinct only removes repeats within one flow, so a tile shared by two flows is
                // scanned once per flow.
                foreach (var tile in TilePrefabs(flow).Distinct()) {
                    VanillaProps.Scan(tile);
                    foreach (var r in tile.GetComponentsInChildren<AudioReverbTrigger>(true)) {
                        // Only preset-driven volumes are kept (usePreset == -1 with a preset set);
                        // ship-room and elevator-prop triggers are skipped.
                        if (r == null || r.reverbPreset == null || r.elevatorTriggerForProps || r.isShipRoom || r.usePreset != -1) continue;
                        if (!f.VanillaReverbs.Contains(r.reverbPreset)) f.VanillaReverbs.Add(r.reverbPreset);
                        // A trigger without a Collider can still add its preset but never becomes
                        // the template.
                        if (f.ReverbTemplate == null && r.GetComponent<Collider>() != null) f.ReverbTemplate = r; // first volume: never aboard
                    }
                    foreach (var renderer in tile.GetComponentsInChildren<Renderer>(true)) { // radar-map colours in use
                        if (renderer is MeshRenderer && renderer.gameObject.layer == MapLayer && renderer.sharedMaterial != null) {
                            f.RadarRenderers++;
                            // Counts map-layer MeshRenderers per shared material; for example, a
                            // material seen on three such renderers maps to 3, and RadarRenderers
                            // holds the total.
                            f.RadarMaterials[renderer.sharedMaterial] = f.RadarMaterials.TryGetValue(renderer.sharedMaterial, out var c) ? c + 1 : 1;
                            if (f.RadarSample == null) f.RadarSample = renderer;
                        }
                        // The water search runs only in Level2 flows and stops once WaterMaterial
                        // is set. A match on either the material name or the shader name is
                        // enough.
                        foreach (var m in renderer.sharedMaterials) { if (m != null && m.shader != null && f.WaterMaterial == null && flow.name.Contains("Level2")) {
                            bool watery = m.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 || m.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0;
                            if (watery) { f.WaterMaterial = m; f.WaterRenderer = renderer; f.WaterTile = tile.transform;
                                // A QuicksandTrigger marked isWater is preferred, then any
                                // QuicksandTrigger in the tile; WaterTrigger stays null if the
                                // tile has neither.
                                f.WaterTrigger = tile.GetComponentsInChildren<QuicksandTrigger>(true).FirstOrDefault(q => q.isWater) ?? tile.GetComponentInChildren<QuicksandTrigger>(true);
                                Plugin.Log.LogInfo($"[Water] mansion water: material '{m.name}', shader '{m.shader.name}' (tile {tile.name})"); } }
                        if (m == null || m.shader == null || m.shader.name != "HDRP/Lit") continue;
                        if (m.HasProperty("_EmissiveColor")) f.MaxEmission = Mathf.Max(f.MaxEmission, m.GetColor("_EmissiveColor").maxColorComponent);
                        // Example: a material with two BadKeywords enabled and renderQueue 2450
                        // scores 2, while one with no such keywords but renderQueue 3000 scores
                        // 100, so the first wins.
                        int bad = BadKeywords.Count(m.IsKeywordEnabled) + (m.renderQueue > 2450 ? 100 : 0); // painted/decal/blade material, not opaque prop
                        if (bad < best) { best = bad; f.LitSource = m; }
                        // The mask source is scored separately and must have both normal-map and
                        // mask-map keywords enabled, so it can differ from LitSource.
                        if (bad < bestMask && m.IsKeywordEnabled("_NORMALMAP") && m.IsKeywordEnabled("_MASKMAP")) { bestMask = bad; f.LitMaskSource = m; }
                    }}
                    if (f.FireVisuals == null && flow.name.Contains("Level1")) {
                        // Prop group 1231 is tried first; otherwise the anchor is the first
                        // interior-side EntranceTeleport whose id is not 0. The search stops once
                        // FireVisuals is set.
                        var entrance = tile.GetComponentsInChildren<GlobalProp>(true).FirstOrDefault(g => g.PropGroupID == 1231)?.transform
                            ?? tile.GetComponentsInChildren<EntranceTeleport>(true).FirstOrDefault(e => !e.isEntranceToBuilding && e.entranceId != 0)?.transform;
                        if (entrance != null) FindFireVisuals(f, tile, entrance, false);
                        // Fallback: the blocker and connector prefabs on each doorway are checked
                        // as candidates, because the visuals may live there instead of in the tile
                        // itself.
                        if (f.FireVisuals == null) foreach (var door in tile.GetComponentsInChildren<Doorway>(true)) {
                            var g = new List<GameObject>();
                            if (door.BlockerPrefabWeights != null) g.AddRange(door.BlockerPrefabWeights.Where(w => w?.GameObject != null).Select(w => w.GameObject));
                            if (door.ConnectorPrefabWeights != null) g.AddRange(door.ConnectorPrefabWeights.Where(w => w?.GameObject != null).Select(w => w.GameObject));
                            // A link qualifies if its name contains "fire", if it spawns an
                            // interior-side teleport with a non-zero id, or if it carries prop
                            // group 1231.
                            foreach (var link in g) if (link.name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0
                                || link.GetComponentsInChildren<SpawnSyncedObject>(true).Any(s => s.spawnPrefab != null && s.spawnPrefab.GetComponentInChildren<EntranceTeleport>(true) is { isEntranceToBuilding: false, entranceId: not 0 })
                                || link.GetComponentsInChildren<GlobalProp>(true).Any(r => r.PropGroupID == 1231)) {
                                // The first SpawnSyncedObject in the link is used as the anchor,
                                // or the link root if it has none.
                                var anchor = link.GetComponentsInChildren<SpawnSyncedObject>(true).FirstOrDefault()?.transform ?? link.transform;
                                FindFireVisuals(f, link, anchor, true);
                                if (f.FireVisuals != null) break;
                            }
                            // Leaves the doorway loop as soon as a link has produced visuals.
                            if (f.FireVisuals != null) break;
                        }
                        // The flag makes this diagnostic print once per process. It lists at most
                        // 60 distinct root/name pairs taken from every loaded Transform, not just
                        // this tile.
                        if (f.FireVisuals == null && !loggedFireNames) { loggedFireNames = true;
                            Plugin.Log.LogInfo("[Fire] no emergency lights found; transforms seen: " + string.Join(", ", Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("emergency", StringComparison.OrdinalIgnoreCase) >= 0).Select(t => $"{t.root.name}/{t.name}").Distinct().Take(60)));
                        }
                    }
                    // Looks for the fireplace sound in Level2 tiles; the search ends at the first
                    // matching source in the tile.
                    if (f.FireClip == null && flow.name.Contains("Level2"))
                        foreach (var src in tile.GetComponentsInChildren<AudioSource>(true)) {
                            if (src.clip == null) continue;
                            string snd = src.clip.name + " " + src.gameObject.name;
                            // Capped at 60 entries and never cleared here, so it can fill across
                            // several calls; the warning at the end prints it.
                            if (Level2Sounds.Count < 60) Level2Sounds.Add(snd);
                            // The clip name and object name are matched together, so "FireCrackle
                            // Fireplace" matches while "FireExit Door" is rejected by the exit and
                            // door exclusions.
                            if ((snd.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0 || snd.IndexOf("crackl", StringComparison.OrdinalIgnoreCase) >= 0)
                                && snd.IndexOf("exit", StringComparison.OrdinalIgnoreCase) < 0 && snd.IndexOf("door", StringComparison.OrdinalIgnoreCase) < 0) {
                                f.FireClip = src.clip;
                                Plugin.Log.LogInfo($"[Fire] mansion fireplace sound: clip '{src.clip.name}' on '{src.gameObject.name}' (tile {tile.name})");
                                break;
                            }
                        }
                    if (flow.name.Contains("Level2")) // mansion bookcase for the trick wall
                        foreach (var t in tile.GetComponentsInChildren<Transform>(true))
                            if (CloneSources.Contains(t.name) && !f.Clones.ContainsKey(t.name)) {
                                // The first transform found for each CloneSources name is kept;
                                // later tiles cannot replace it.
                                f.Clones[t.name] = t.gameObject;
                                Plugin.Log.LogWarning($"[Clone] mansion '{t.name}' found in {tile.name} (components: {string.Join(", ", t.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct())}).");
                            }
                    // Only runs in Level2 tiles whose name contains "Library", and only until a
                    // bookcase is stored under MansionBookcase.
                    if (flow.name.Contains("Level2") && tile.name.Contains("Library") && !f.Clones.ContainsKey(MansionBookcase)) {
                        Transform bestShelf = null; float bestY = 0f;
                        foreach (var mr in tile.GetComponentsInChildren<MeshRenderer>(true)) {
                            // Skips renderers that have no material whose name starts with
                            // "BookShelfTex".
                            if (mr.sharedMaterials.All(m => m == null || !m.name.StartsWith("BookShelfTex"))) continue;
                            // The world-space bounds height is compared, so the prefab's own
                            // placement and scale affect which shelf wins.
                            float y = mr.bounds.size.y; if (y > bestY) { bestY = y; bestShelf = mr.transform; } // tallest of them
                        }
                        if (bestShelf != null) {
                            f.Clones[MansionBookcase] = bestShelf.gameObject;
                            Plugin.Log.LogWarning($"[Clone] mansion bookcase '{bestShelf.name}' (under '{bestShelf.parent?.name}') in {tile.name}, bounds {bestShelf.GetComponent<MeshRenderer>().bounds.size}.");
                        }
                    }
                    // HomeDoor.MansionDrawer is static, so a drawer found in an earlier call stops
                    // this search in every later one.
                    if (HomeDoor.MansionDrawer == null && flow.name.Contains("Level2") && tile.name.IndexOf("bedroom", StringComparison.OrdinalIgnoreCase) >= 0) // a usable mansion drawer for the spawn room
                    {
                        // Triggers inside the bedroom tile and triggers inside the prefabs its
                        // spawners create are both collected.
                        var triggers = tile.GetComponentsInChildren<AnimatedObjectTrigger>(true).ToList();
                        foreach (var spawner in tile.GetComponentsInChildren<SpawnSyncedObject>(true))
                            if (spawner.spawnPrefab != null) triggers.AddRange(spawner.spawnPrefab.GetComponentsInChildren<AnimatedObjectTrigger>(true));
                        // A trigger qualifies only if its first open sound is set and its Describe
                        // text matches "drawer" or "dresser".
                        var drawer = triggers.FirstOrDefault(a => a.boolTrueAudios is { Length: > 0 } && a.boolTrueAudios[0] != null
                            && System.Text.RegularExpressions.Regex.IsMatch(Describe(a), "drawer|dresser", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                        // Every collected trigger is logged, even when none qualifies.
                        if (triggers.Count > 0) Plugin.Log.LogWarning($"[Drawers] {tile.name} triggers: {string.Join("; ", triggers.Select(Describe))}");
                        if (drawer != null) { HomeDoor.MansionDrawer = drawer; Plugin.Log.LogWarning($"[Drawers] mansion drawer found in {tile.name}: {Describe(drawer)}"); }
                    }
                    if (flow.name.Contains("Level2"))
                        foreach (var mr in tile.GetComponentsInChildren<MeshRenderer>(true)) {
                            var mat = mr.sharedMaterial; if (mat == null) continue;
                            var mesh = mr.GetComponent<MeshFilter>(); if (mesh == null || mesh.sharedMesh == null) continue;
                            // A renderer counts as a painting if its material name or its parent's
                            // name contains "Painting".
                            if (mat.name.IndexOf("Painting", StringComparison.OrdinalIgnoreCase) < 0 && (mr.transform.parent == null || mr.transform.parent.name.IndexOf("Painting", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                            // Mesh bounds are scaled by the absolute local scale only, so parent
                            // scaling is ignored and negative scales do not produce negative
                            // sizes.
                            var sz = Vector3.Scale(mesh.sharedMesh.bounds.size, Abs(mr.transform.localScale));
                            float thin = Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z)), wide = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                            // Flat and large enough: a 1.2 × 0.8 × 0.05 size gives thin 0.05 ≤ 0.3
                            // and wide 1.2 ≥ 0.2, so it is kept; a second renderer that shares an
                            // already kept material is skipped.
                            if (thin > 0.25f * wide || wide < 0.2f || f.Paintings.Exists(p => p.GetComponent<MeshRenderer>().sharedMaterial == mat)) continue;
                            f.Paintings.Add(mesh);
                            Plugin.Log.LogInfo($"[Painting] mansion painting #{f.Paintings.Count}: '{mr.name}' material '{mat.name}' under '{mr.transform.parent?.name}' in {tile.name}, size {sz}");
                        }
                    if (f.Painting == null && flow.name.Contains("Level2"))
                        foreach (var mr in tile.GetComponentsInChildren<MeshRenderer>(true))
                            if (mr.sharedMaterial != null && mr.sharedMaterial.name == "WallFallingDownPainting") {
                                var mf = mr.GetComponent<MeshFilter>();
                                if (mf != null && mf.sharedMesh != null) { f.Painting = mf; Plugin.Log.LogInfo($"[Painting] mansion painting: mesh '{mf.sharedMesh.name}' bounds {mf.sharedMesh.bounds.size}, scale {mf.transform.localScale} (tile {tile.name})"); break; }
                            }
                    if (f.Television == null && flow.name.Contains("Level2"))
                        foreach (var mf in tile.GetComponentsInChildren<MeshFilter>(true))
                            if (mf.name == "Television" && mf.sharedMesh != null && mf.GetComponent<MeshRenderer>() != null) {
                                f.Television = mf;
                                Plugin.Log.LogInfo($"[CRT] mansion television: mesh '{mf.sharedMesh.name}', materials [{string.Join(", ", mf.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m != null ? m.name : "none"))}], scale {mf.transform.localScale.x:0.####} (tile {tile.name})");
                                break;
                            }
                    if (f.LightTemplate == null)
                        foreach (var t in tile.GetComponentsInChildren<Transform>(true))
                            if (t.CompareTag("PoweredLight") && t.GetComponentInChildren<Animator>(true) != null) {
                                var light = t.GetComponentInChildren<Light>(true);
                                if (light != null && light.type != LightType.Directional) { f.LightTemplate = t.gameObject; break; }
                            }
                    // Uses the first non-null mixer group from any AudioSource in the first tile
                    // that has one.
                    if (f.Mixer == null) f.Mixer = tile.GetComponentsInChildren<AudioSource>(true).Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g != null);
                    foreach (var spawner in tile.GetComponentsInChildren<SpawnSyncedObject>(true)) {
                        var prefab = spawner.spawnPrefab;
                        if (prefab == null) continue;
                        var teleport = prefab.GetComponentInChildren<EntranceTeleport>(true);
                        // Only interior-side teleports are considered; teleports marked as the
                        // entrance to the building are ignored.
                        if (teleport != null && !teleport.isEntranceToBuilding) {
                            var prop = spawner.GetComponentInParent<DunGen.GlobalProp>(true);
                            bool isShip = prop != null && prop.PropGroupID == 1231;
                            // Id 0 outside prop group 1231 is the main entrance; ??= keeps the
                            // first prefab found.
                            if (teleport.entranceId == 0 && !isShip) f.MainEntrance ??= prefab;
                            if (teleport.entranceId == 0 && !isShip && f.EntranceDoors == null && flow.name.Contains("Level1")) {
                                var doors = tile.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.StartsWith("FactoryEntranceTeleVisualDoors"));
                                if (doors != null) { f.EntranceDoors = doors; var inv = Quaternion.Inverse(tile.transform.rotation);
                                    // The spawner and door-parent poses are stored relative to the
                                    // tile, which is inverse tile rotation times world rotation,
                                    // so they can be reapplied wherever a tile is placed.
                                    f.DoorsSpawnerPos = tile.transform.InverseTransformPoint(spawner.transform.position); f.DoorsSpawnerRot = inv * spawner.transform.rotation;
                                    f.DoorsParentPos = tile.transform.InverseTransformPoint(doors.parent.position); f.DoorsParentRot = inv * doors.parent.rotation;
                                    Plugin.Log.LogInfo($"[Entrance] facility entrance doors: '{doors.name}' in {tile.name}."); }
                            } else if (teleport.entranceId == 1 || isShip) f.FireExit ??= prefab;
                            if ((teleport.entranceId == 1 || isShip) && f.FireVisuals == null && flow.name.Contains("Level1")) FindFireVisuals(f, tile, spawner.transform, false);
                        }
                        // Vents, the apparatus and the breaker box are recognised by a component
                        // inside the spawned prefab, whatever the teleport checks above decided.
                        if (f.Vent == null && prefab.GetComponentInChildren<EnemyVent>(true) != null) f.Vent = prefab;
                        if (f.Apparatus == null && prefab.GetComponentInChildren<LungProp>(true) != null) { f.Apparatus = prefab;
                            // Stored relative to the tile, the same way as the door poses.
                            f.ApparatusRotation = Quaternion.Inverse(tile.transform.rotation) * spawner.transform.rotation;
                            Plugin.Log.LogInfo($"[Apparatus] vanilla prefab '{prefab.name}' (tile {tile.name}), rotation {f.ApparatusRotation.eulerAngles}"); }
                        if (f.BreakerBox == null && prefab.GetComponentInChildren<BreakerBox>(true) != null) { f.BreakerBox = prefab;
                            f.BreakerRotation = Quaternion.Inverse(tile.transform.rotation) * spawner.transform.rotation;
                            // The physics measurement is tried first, and the other measurement
                            // runs only if its result is not Valid. If either one throws,
                            // BreakerMount keeps whatever it held before and a warning is logged.
                            try { f.BreakerMount = MeasureBreakerMountPhysics(tile, spawner.transform, f.BreakerRotation);
                                if (!f.BreakerMount.Valid) f.BreakerMount = MeasureBreakerMount(tile, spawner.transform, f.BreakerRotation); }
                            catch (Exception e) { Plugin.Log.LogWarning($"[Breaker] could not measure the vanilla mounting: {e.Message}"); }}
                    }
                    // Item groups are deduplicated by reference.
                    foreach (var spawnable in tile.GetComponentsInChildren<RandomScrapSpawn>(true)) if (spawnable.spawnableItems != null && !f.ItemGroups.Contains(spawnable.spawnableItems)) f.ItemGroups.Add(spawnable.spawnableItems);
                    foreach (var map in tile.GetComponentsInChildren<RandomMapObject>(true))
                        foreach (var prefab in map.spawnablePrefabs) if (prefab != null && prefab.GetComponentInChildren<Turret>(true) == null) f.HazardPrefabs.Add(prefab);
                }
            }
            // The object conditions use Unity's object truth test, so a destroyed asset logs as
            // "none".
            Plugin.Log.LogInfo($"Vanilla discovery: flows={flows.Count} litMaterial={(f.LitSource ? f.LitSource.name : "none")} " +
                $"maxEmission={f.MaxEmission:0.##} light={(f.LightTemplate ? f.LightTemplate.name : "none")} " +
                $"mainEntrance={(f.MainEntrance ? f.MainEntrance.name : "none")} fireExit={(f.FireExit ? f.FireExit.name : "none")} vent={(f.Vent ? f.Vent.name : "none")} itemGroups=[{string.Join(", ", f.ItemGroups.Select(g => g.name))}] " +
                $"hazards={f.HazardPrefabs.Count} mixer={(f.Mixer ? f.Mixer.name : "none")}");
            // Fallback: a BreakerBox whose root is outside any valid scene, meaning a prefab asset
            // rather than a scene instance, and carries a NetworkObject. BreakerRotation and
            // BreakerMount are not set on this path.
            if (f.BreakerBox == null) foreach (var bb in Resources.FindObjectsOfTypeAll<BreakerBox>()) { var root = bb.transform.root.gameObject; if (!root.scene.IsValid() && root.GetComponent<NetworkObject>() != null) { f.BreakerBox = root; break; } }
            Plugin.Log.LogInfo("[Breaker] vanilla prefab: " + (f.BreakerBox != null ? f.BreakerBox.name : "none"));
            // The same fallback for the apparatus; ApparatusRotation keeps its default here.
            if (f.Apparatus == null) foreach (var lp in Resources.FindObjectsOfTypeAll<LungProp>()) {
                var root = lp.transform.root.gameObject; if (!root.scene.IsValid() && root.GetComponent<NetworkObject>() != null) { f.Apparatus = root; Plugin.Log.LogInfo($"[Apparatus] fallback prefab: {root.name}"); break; } }
            // Runs on every call regardless of flows. The first loaded projector whose material
            // shader name contains "Decal" supplies the template.
            foreach (var d in Resources.FindObjectsOfTypeAll<DecalProjector>()) // grime decals for corridor walls
                if (d != null && d.material != null && d.material.shader != null && d.material.shader.name.Contains("Decal")) {
                    f.DecalTemplate = d.material; Plugin.Log.LogInfo($"[Grime] decal material template: '{d.material.name}' ({d.material.shader.name})"); break; }
            if (f.DecalTemplate == null) Plugin.Log.LogWarning("[Grime] no vanilla decal material found; Level 0D walls get no grime decals.");
            // The collected sound names are logged so a missing fireplace clip can be traced.
            if (f.FireClip == null) Plugin.Log.LogWarning("[Fire] no mansion fireplace sound found; the fireplace is silent. Mansion sounds seen: " + string.Join(" | ", Level2Sounds));
            return f;
        }
    }
}
