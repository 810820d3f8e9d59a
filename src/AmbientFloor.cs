/*
 * Builds HDRP lighting volumes for a generated dungeon and then keeps the room volumes' weights
 * current each frame. Apply runs once per dungeon and is safe to call again. It adds one base
 * volume around all tiles and a block volume on every tile that has no marker. It then turns each
 * marker transform into a trigger box with a Volume and an AmbientFloor component, which records
 * the room's lights, panel and strength. Every marker shares one static profile and gradient sky,
 * so SetColours recolours them all together, while each instance's Update sets only its own
 * weight.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using DunGen;

namespace BackroomsLevel0
{
    //Keeps Level 0 rooms softly lit. Each BR_AmbientFloor marker gets a local HDRP volume with a warm
    //near-white gradient sky scaled by Level0AmbientMultiplier. Tiles without a marker get a block volume
    //with the black base profile, and one large base volume covers the whole dungeon.
    //
    //Every 0.5 s the marker's weight follows the power state: with power on it follows the room's panel
    //level or its powered lights; with power off it eases toward Plugin.CfgL0AmbientOff. The result is
    //scaled by the marker's strength and the tile's entry in Dim.
    internal sealed class AmbientFloor : MonoBehaviour
    {
        internal const string MarkerName = "BR_AmbientFloor";
        /// <summary>
        /// A child named with this prefix followed by a number, such as "Strength|0.5", sets the
        /// marker's strength.
        /// </summary>
        internal const string StrengthPrefix = "Strength|";
        //Strength values for the named lighting presets; unknown names get none.
        internal static string StrengthFor(string id)
        {
            if (id == "PR")
                return "0.1875";
            if (id == "OFF" || id == "HOME")
                return "0.12";
            return null;
        }

        internal static void Apply(Dungeon dungeon)
        {
            // Nothing is built when the ambient multiplier is zero or negative, or when lighting
            // preset 1 is chosen.
            if (dungeon == null || Plugin.CfgL0Ambient.Value <= 0f || Plugin.CfgL0LightingPreset.Value == 1) return;
            int layer = 0;
            // A mask of -1 (no HDRP camera data) sees every layer, so bit 0 is set and layer 0 is
            // kept.
            int mask = -1;
            var cam = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera ?? StartOfRound.Instance?.activeCamera;
            var hd = cam != null ? cam.GetComponent<HDAdditionalCameraData>() : null;
            if (hd != null) mask = hd.volumeLayerMask.value;
            //if the camera does not see the default layer, put the volumes on the first layer it does see
            if ((mask & 1) == 0) for (int b = 0; b < 32; b++) if ((mask & (1 << b)) != 0) { layer = b; break; }
            AddBase(dungeon, layer);
            foreach (var t in dungeon.AllTiles)
            {
                // Tiles that have a marker get their own volume further down. Skipping existing
                // blocks keeps a second Apply from adding duplicates.
                if (t == null || t.transform.Find(MarkerName) != null || t.transform.Find("BR_AmbientBlock") != null) continue;
                var b = t.Bounds;
                var block = new GameObject("BR_AmbientBlock") { layer = layer };
                block.transform.SetParent(t.transform, true);
                block.transform.position = b.center;
                block.transform.rotation = Quaternion.identity;
                var lossy = block.transform.lossyScale;
                var col = block.AddComponent<BoxCollider>();
                col.isTrigger = true;
                // BoxCollider size is in local units, so the world bounds are divided by the lossy
                // scale. For example, a 10 m tile under a scale of 2 gives a size of 5. The 1e-4
                // floor prevents division by zero.
                col.size = new Vector3(b.size.x / Mathf.Max(1e-4f, lossy.x), b.size.y / Mathf.Max(1e-4f, lossy.y), b.size.z / Mathf.Max(1e-4f, lossy.z));
                var v = block.AddComponent<Volume>();
                v.isGlobal = false;
                v.priority = 65f;
                // Tiles holding a FatalHole anywhere below them, inactive ones included, get a
                // wider 4 m fade instead of BlockFade.
                v.blendDistance = t.GetComponentInChildren<FatalHole>(true) != null ? 4f : BlockFade;
                v.sharedProfile = baseProfile;
            }
            int lc = 0;
            foreach (var marker in dungeon.GetComponentsInChildren<Transform>(true).Where(t => t.name == MarkerName).ToList())
            {
                // A marker that already has the component was set up by an earlier Apply.
                if (marker.GetComponent<AmbientFloor>() != null) continue;
                var tile = marker.parent != null ? marker.parent.GetComponent<Tile>() : null;
                Bounds b;
                Transform space;
                if (tile != null)
                {
                    b = tile.Bounds;
                    // Keeps the tile's horizontal extent but limits the height to floor+0.3 up to
                    // the greater of that plus 1 m and the tile origin plus 2.4. For example,
                    // min.y 0 and origin 0 give 0.3 to 2.4.
                    float fm0 = b.min.y + /*FloorRiseM*/0.3f, fx = Mathf.Max(fm0 + 1f, tile.transform.position.y + /*CeilingM*/2.4f);
                    b.SetMinMax(new Vector3(b.min.x, fm0, b.min.z), new Vector3(b.max.x, fx, b.max.z));
                    space = tile.transform;
                }
                else
                {
                    // Without a Tile parent, the box is the union of all renderers under the
                    // parent. Expand grows the size, so this adds 0.5 m on each horizontal side
                    // and 0.25 m above and below.
                    var rs = marker.parent != null ? marker.parent.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
                    if (rs.Length == 0) continue;
                    b = rs[0].bounds;
                    foreach (var r in rs) b.Encapsulate(r.bounds);
                    b.Expand(new Vector3(1f, 0.5f, 1f));
                    space = marker.parent;
                }
                marker.gameObject.layer = layer;
                // The marker is moved to the bounds centre with no rotation, so the axis-aligned
                // collider matches the world bounds.
                marker.position = b.center;
                marker.rotation = Quaternion.identity;
                var lossy = space.lossyScale;
                var col = marker.gameObject.AddComponent<BoxCollider>();
                col.isTrigger = true;
                col.size = new Vector3(b.size.x / Mathf.Max(1e-4f, lossy.x), b.size.y / Mathf.Max(1e-4f, lossy.y), b.size.z / Mathf.Max(1e-4f, lossy.z));
                var v = marker.gameObject.AddComponent<Volume>();
                v.isGlobal = false;
                v.priority = 60f;
                v.blendDistance = tile != null ? 3f : 5f;
                // Every marker uses the same shared profile, so a colour change reaches all of
                // them at once.
                v.sharedProfile = Profile();
                var af = marker.gameObject.AddComponent<AmbientFloor>();
                af.volume = v;
                foreach (Transform ch in marker)
                    if (ch.name.StartsWith(StrengthPrefix) && float.TryParse(ch.name.Substring(StrengthPrefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var st))
                        af.strength = Mathf.Clamp01(st);
                af.powerOnly = af.strength < 1f; //reduced-strength markers only follow the power switch
                if (tile != null)
                {
                    // This cut comes after powerOnly is decided, so a full-strength L0 marker ends
                    // at 0.9 and still follows its lights or panel.
                    if (TileFactory.BiomeOf(tile.gameObject)?.Id == /*L0*/"L0") af.strength *= 0.9f;
                }
                af.lights = space.GetComponentsInChildren<Light>(true).Where(l => l.transform.parent != null && l.GetComponentInParent<Transform>() != null && InPowered(l)).ToArray();
                // When a panel is found, Update uses its level and ignores the lights.
                af.panels = space.GetComponentInChildren<PanelSync>(true);
                lc++;
            }
            // The first call always logs. Later calls log only when they set up at least one room.
            if (!logged || lc > 0)
            {
                logged = true;
                Plugin.Log.LogInfo($"[Ambient] Level 0 light floor in {lc} room(s), strength x{Plugin.CfgL0Ambient.Value:0.##} (layer {LayerMask.LayerToName(layer)}, camera volume mask {mask}).");
            }
        }

        static bool InPowered(Light l)
        {
            // The walk starts at the light itself, so a light named PoweredLight also counts.
            for (var t = l.transform; t != null; t = t.parent)
                if (t.name == /*PoweredLight*/"PoweredLight") return true;
            return false;
        }

        static VolumeProfile Profile()
        {
            // Created on first use and then reused by every marker.
            if (profile != null) return profile;
            profile = NewProfile(MarkerName, out sky);
            SetColours(Plugin.CfgL0Ambient.Value);
            return profile;
        }
        static void SetColours(float k)
        {
            if (sky == null) return;
            // With k = 1, u is 0.28, so the warm white is scaled by 0.224 at the top, 0.28 in the
            // middle and 0.322 at the bottom.
            float u = BaseRadiance * k;
            var sunWhite = new Color(1f, 0.975f, 0.94f); //warm white
            sky.top.Override(sunWhite * u * 0.8f);
            sky.middle.Override(sunWhite * u);
            sky.bottom.Override(sunWhite * u * 1.15f);
            sky.gradientDiffusion.Override(1f);
            sky.multiplier.Override(1f);
        }
        static bool PowerOn()
        {
            var rm = RoundManager.Instance;
            if (rm != null && rm.powerOffPermanently) return false;
            // While no breaker is known, the scene is searched at most once every 5 s. A found
            // breaker is cached, and when none exists power counts as on.
            if (breaker == null && Time.time >= breakerLook) { breakerLook = Time.time + 5f; breaker = FindObjectOfType<BreakerBox>(); }
            return breaker == null || breaker.isPowerOn;
        }

        static VolumeProfile NewProfile(string name, out GradientSky gs)
        {
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = name;
            // Adding with true marks every parameter as overridden. Fog is added with false, so
            // only the fields set below take effect.
            var ve = p.Add<VisualEnvironment>(true);
            ve.skyType.Override((int)SkyType.Gradient);
            ve.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
            p.Add<IndirectLightingController>(true).indirectDiffuseLightingMultiplier.Override(1f);
            //fog settings: no light probe dimming and a near-black constant colour
            var fog = p.Add<Fog>(false);
            fog.globalLightProbeDimmer.Override(0f);
            fog.colorMode.Override(FogColorMode.ConstantColor);
            fog.color.Override(new Color(0.020f, 0.019f, 0.017f));
            gs = p.Add<GradientSky>(true);
            gs.gradientDiffusion.Override(1f);
            gs.multiplier.Override(1f);
            return p;
        }
        //One large volume around the whole dungeon with a black gradient sky, below the per-tile volumes,
        //so every spot of the level is covered. Its profile is created once and reused.
        static void AddBase(Dungeon dungeon, int layer)
        {
            if (dungeon.transform.Find("BR_AmbientBase") != null) return;

            // The dungeon origin is only a seed value. The first tile replaces it, so the origin
            // itself is not enclosed.
            var b = new Bounds(dungeon.transform.position, Vector3.zero);
            bool any = false;
            foreach (var t in dungeon.AllTiles)
            {
                if (t == null) continue;
                if (any) b.Encapsulate(t.Bounds);
                else
                {
                    b = t.Bounds;
                    any = true;
                }
            }
            if (!any) return;
            // Expand adds to the total size, giving a 20 m margin on each horizontal side and 10 m
            // above and below.
            b.Expand(new Vector3(40f, 20f, 40f));

            if (baseProfile == null)
            {
                baseProfile = NewProfile("BR_AmbientBase", out var bg);
                bg.top.Override(Color.black);
                bg.middle.Override(Color.black);
                bg.bottom.Override(Color.black);
            }
            var go = new GameObject("BR_AmbientBase") { layer = layer };
            go.transform.SetParent(dungeon.transform, true);
            go.transform.position = b.center;
            go.transform.rotation = Quaternion.identity;
            var bc = go.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            var lossy = go.transform.lossyScale;
            bc.size = new Vector3(b.size.x / Mathf.Max(0.0001f, lossy.x), b.size.y / Mathf.Max(0.0001f, lossy.y), b.size.z / Mathf.Max(0.0001f, lossy.z));
            var v = go.AddComponent<Volume>();
            v.isGlobal = false;
            v.priority = 55f; //below the per-tile volumes
            v.blendDistance = 0f;
            v.sharedProfile = baseProfile;
        }

        private void Update()
        {
            // Runs at most every 0.5 s. next starts at 0, so the first frame runs at once.
            if (Time.time < next || volume == null) return;
            next = Time.time + 0.5f;
            float amb = Plugin.CfgL0Ambient.Value;
            // lastAmb starts as NaN, which never equals a value, so the first tick always sets
            // colours. It is static, so after a change only the first marker to tick recolours the
            // shared sky.
            if (amb != lastAmb) { lastAmb = amb; SetColours(amb); }
            bool target;
            if (PowerOn())
            {
                if (!powerOnly)
                {
                    // Panel level above 0.3 counts as powered. Without a panel, a room with no
                    // recorded lights counts as powered; otherwise at least one enabled, active
                    // light brighter than 0.01 is needed.
                    bool power = panels != null ? panels.Level > 0.3f
                        : (lights == null || lights.Length == 0 || lights.Any(l => l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.01f));
                    target = power;
                }
                else target = true;
            }
            else target = false;
            // The Tile lookup happens once. over stays set even when no Tile is found, so a null
            // result is cached too.
            if (!over) { over = true; own = GetComponentInParent<Tile>(); }
            float dim = own != null && Dim.TryGetValue(own, out var dv) ? dv : 1f;
            // Example: power off, CfgL0AmbientOff 0.2, strength 0.9 and dim 1 give 0.18. With a
            // step of 0.5 per tick, going from 0 to 1 takes two ticks, about 1 s.
            float want = (target ? 1f : Mathf.Clamp01(Plugin.CfgL0AmbientOff.Value)) * strength * dim;
            volume.weight = Mathf.MoveTowards(volume.weight, want, 0.5f);
        }

        private bool powerOnly;
        private Volume volume;
        private Light[] lights; //the room's lights under a PoweredLight parent
        private Tile own; private bool over;
        private PanelSync panels;
        private static VolumeProfile profile;
        private static VolumeProfile baseProfile; //black sky profile: see AddBase
        private static GradientSky sky;
        private static bool logged;
        private float next, strength = 1f;
        private static float lastAmb = float.NaN;
        /// <summary>
        /// Tiles missing from this map use a factor of 1.
        /// </summary>
        internal static readonly Dictionary<Tile, float> Dim = new Dictionary<Tile, float>(); //extra weight factor per tile
        private const float BaseRadiance = 0.28f;
        private static BreakerBox breaker; private static float breakerLook;
        private const float BlockFade = 2f;
    }
}
