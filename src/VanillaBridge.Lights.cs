/*
 * Clones a fixture light prefab under a named anchor transform and retunes its lights to suit that
 * anchor. The one method first picks a colour and an intensity multiplier from patterns in the
 * anchor's name, the call flags, the HOME tile's tags and geometry, a ceiling-entrance check and
 * the brightness setting. It then walks every Light in the clone to set colour temperature, range,
 * fade, volumetrics, shadows, spot angles and area-light shape. Finally it rotates and moves the
 * clone so its light sits on the anchor. Static flags shared across the partial class make each
 * diagnostic log line print once, and ShadowCandidates is a shared counter this method increments.
 */
namespace BackroomsLevel0;

using System;
using System.Linq;
using System.Text.RegularExpressions;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Random = System.Random;

internal static partial class VanillaBridge
{
    /// <summary>
    /// The intensity argument multiplies the prefab's own intensity, and a positive range only ever
    /// lowers the light's range. A positive kelvinUp raises colour temperature, while a negative
    /// one switches untinted anchors to L0Light and widens spots. The poolrooms flag set to false
    /// allows the near-flush placement for plain numbered anchors. noSpecular turns off specular
    /// unless L0Shine is set.
    /// </summary>
    private static void AttachLight(GameObject source, Transform anchor, Color tint, float intensity, float range,
        bool white = false, float kelvinUp = 0f, bool poolrooms = true, bool noSpecular = false)
    {
        // Omni anchors have their spot converted to a point light inside the per-light loop below.
        var omni = anchor.name.EndsWith(OmniSuffix);
        var anchorName = anchor.name;
        // The clone is parented to the anchor, but its position and rotation are overwritten at
        // the end of the method.
        var copy = UnityEngine.Object.Instantiate(source, anchor, false);
        copy.name = "PoweredLight";
        copy.SetActive(true);
        Strip(copy);
        // Clearing every tag also clears the IndirectLightSource tag, so Xmas copies keep lights
        // that the loop below would otherwise destroy. Tag errors are swallowed.
        if (anchor.name.Contains("Xmas"))
        {
            foreach (var animator in copy.GetComponentsInChildren<Animator>(true))
                UnityEngine.Object.DestroyImmediate(animator);
            foreach (var piece in copy.GetComponentsInChildren<Transform>(true))
                try { piece.gameObject.tag = "Untagged"; } catch (System.Exception) { }
            copy.name = "TreeLight";
        }
        // Starts 30% of the way from near-white toward the tint. For example, a red tint (1,0,0)
        // gives (1, 0.686, 0.658).
        var lightColour = Color.Lerp(new Color(1f, 0.98f, 0.94f), tint, 0.3f);
        if (anchor.name.StartsWith("LightAnchor_C")) lightColour = new Color(0.62f, 0.86f, 1f);
        if (anchor.name.StartsWith("LightAnchor_Red")) lightColour = new Color(0.82f, 0.30f, 0.26f);
        if (anchor.name.StartsWith("LightAnchor_Warm")) lightColour = new Color(1f, 0.78f, 0.50f);
        // These checks run in order and later ones win, so a _foyer name overrides any prefix
        // colour.
        if (anchor.name.Contains("_foyer")) lightColour = anchor.name.Contains("_foyer_lamp") ? new Color(1f, 0.80f, 0.56f) : new Color(0.86f, 0.92f, 1f);
        var homeWhite = false;
        var foyerLamp = false;
        {
        // HOME recolouring is skipped entirely for the white (troffer) option.
        if (!white)
        {
            var anchorTag = anchor.name;
            var sconce = anchorTag.Contains("_sconce") || anchorTag.Contains("Xmas") || anchorTag.EndsWith("_redwin") || anchorTag.StartsWith("LightAnchor_Red");
            var interiorAnchor = anchorTag.Contains("_foyer") || anchorTag.Contains("_porch") || anchorTag.Contains("_lamp") || anchorTag.EndsWith("_niche");
            // Sconce, Xmas and red-window anchors skip the tile lookup, so they never take the
            // HOME path.
            var home = sconce ? null : anchor.GetComponentInParent<Tile>(true)?.gameObject;
            var hmBiome = home != null ? TileFactory.BiomeOf(home) : null;
            if (hmBiome is { Id: "HOME" })
            {
                var pos = home!.transform.position;
                // The seed depends only on the map seed, the tile name and its rounded x/z
                // position. Every anchor in one tile therefore draws the same warmth.
                var seed = (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) * 31;
                var h = new Random(seed + MusicSpeaker.StableHash(home.name + Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z)));
                var warmth = (float)h.NextDouble();
                // A warmth of 0 gives (1, 0.99, 0.975) and a warmth of 1 gives pure white, so 0.5
                // gives (1, 0.995, 0.9875).
                lightColour = Color.Lerp(new Color(1f, 0.99f, 0.975f), Color.white, warmth);
                // Interior anchors get a flat 0.66. Others blend from WaterOpacity toward 0.54 by
                // warmth, then take a further 0.68.
                intensity *= interiorAnchor ? 0.66f : Mathf.Lerp(WaterOpacity, 0.54f, warmth) * 0.68f;
                // hmspec stays null for tiles missing from TemplateSpec, which is why each tag
                // check below tests it.
                TileFactory.TemplateSpec.TryGetValue(home, out var hmspec);
                var hallTint = new Color(1f, 0.93f, 0.84f);
                // The tag adjustments stack, so a tile tagged both greatroom and openstair ends at
                // 0.85 × 0.85 of the intensity.
                if (hmspec != null && hmspec.Tags.Contains("homebalcony"))
                { lightColour = Color.Lerp(lightColour, new Color(1f, 0.9f, 0.78f), WaterOpacity); intensity *= 0.88f; }
                if (hmspec != null && hmspec.Tags.Contains("greatroom"))
                { lightColour = Color.Lerp(lightColour, hallTint, 0.45f); intensity *= 0.85f; }
                if (hmspec != null && hmspec.Tags.Contains("mediaroom"))
                { lightColour = Color.Lerp(lightColour, hallTint, 0.45f); intensity *= 0.9f; }
                if (hmspec != null && hmspec.Tags.Contains("openstair"))
                { lightColour = Color.Lerp(lightColour, hallTint, 0.5f); intensity *= 0.85f; }
                if (hmspec != null && hmspec.Tags.Contains("stairs"))
                    intensity *= WaterOpacity;
                if (hmspec != null && !interiorAnchor)
                {
                    var local = home.transform.InverseTransformPoint(anchor.position);
                    var p2 = new Vector2(local.x, local.z);
                    // This is the distance from the anchor to the nearest outer edge of a W × D
                    // footprint centred on the tile origin, in tile-local x/z. It is then reduced
                    // to the distance to any nearer interior wall segment.
                    float edge = Mathf.Min(hmspec.W / 2f - Mathf.Abs(local.x), hmspec.D / 2f - Mathf.Abs(local.z));
                    foreach (var iw in hmspec.InteriorWalls)
                    {
                        var iw2 = iw.B - iw.A;
                        // Projects onto the wall segment clamped to its ends. The 0.0001 floor
                        // avoids dividing by zero for a zero-length wall.
                        var wt = Mathf.Clamp01(Vector2.Dot(p2 - iw.A, iw2) / Mathf.Max(0.0001f, iw2.sqrMagnitude));
                        edge = Mathf.Min(edge, Vector2.Distance(p2, iw.A + iw2 * wt));
                    }
                    // Dims lights that sit close to walls. An edge of 0.4 m or less gives 0.45, an
                    // edge of 1.2 m gives (1.2-0.4)/1.6 = 0.5 and so 0.725, and 2 m or more leaves
                    // intensity unchanged.
                    if (edge < 2f) intensity *= Mathf.Lerp(0.45f, 1f, Mathf.Clamp01((edge - 0.4f) / 1.6f));
                }
                // foyerLamp is only ever set on this HOME path. It later forces a point light,
                // skips the 15 m minimum range and skips the wide-spot rule.
                foyerLamp = anchorTag.EndsWith("S_lamp") || anchorTag.Contains("_floorlamp") || anchorTag.Contains("_foyer_lamp") || anchorTag.Contains("_warmlamp");
                if (foyerLamp)
                    lightColour = new Color(1f, 0.8f, 0.58f);
                // homeWhite later disables colour temperature and blocks the porch and warmlamp
                // recolours.
                homeWhite = true;
                if (!homeLightLogged)
                {
                    homeLightLogged = true;
                    Plugin.Log.LogWarning($"[Lights] HOME lights: white per room (e.g. {home.name}: colour {lightColour}, x{intensity:0.00}).");
                }
            }
        }
        // These overrides run in sequence with later ones winning, for example white beats exit
        // glow and chasm beats white.
        if (anchor.name.EndsWith("_cz"))
            lightColour = Color.white;
        if (!homeWhite && anchor.name.Contains("_porch"))
            lightColour = new Color(1f, 0.84f, 0.62f);
        if (!homeWhite && anchor.name.Contains("_warmlamp"))
            lightColour = anchor.name.Contains("_l0dlamp") ? new Color(1f, 0.88f, 0.72f) : new Color(1f, 0.76f, 0.50f);
        if (anchor.name.EndsWith("_redwin"))
            lightColour = RedWindowTint;
        var exitGlow = anchor.name.Contains(ExitGlowSuffix);
        if (exitGlow)
            lightColour = new Color(1f, 0.10f, 0.06f);
        if (white)
        {
            lightColour = new Color(0.97f, 0.99f, 1f);
            intensity *= 1.2f;
        }
        var chasm = anchor.name.EndsWith("_chasmlight") && (anchor.name.Contains("_tg") || anchor.name.Contains("_tw"));
        if (chasm)
            lightColour = anchor.name.Contains("_tg") ? new Color(0.80f, 0.90f, 0.74f) : new Color(1f, 0.88f, WaterOpacity);
        // Anchors listed here keep their own colour when a negative kelvinUp would otherwise
        // replace it with L0Light.
        var friendlyTint = exitGlow || anchor.name.EndsWith("_cz") || anchor.name.Contains("_porch") || anchor.name.Contains("_warmlamp") || anchor.name.EndsWith("_redwin") || anchor.name.Contains("_foyer") || chasm || anchor.name.Contains("Xmas") || anchor.name.StartsWith("LightAnchor_C") || anchor.name.StartsWith("LightAnchor_Red") || anchor.name.StartsWith("LightAnchor_Warm");
        if (kelvinUp < 0f && !friendlyTint)
            lightColour = L0Light;
        var poolSconce = anchor.name.StartsWith("LightAnchor_S_pool");
        // Pool sconces are also pushed 900 K cooler in the loop below.
        if (poolSconce) intensity *= 0.38f;
        var atEntrance = false;
        // Any ancestor holding a direct child named BR_SyncEntranceLights marks the anchor as an
        // entrance. The entrance colour then overrides every earlier choice.
        for (var p = anchor.parent; p != null; p = p.parent)
            if (p.Find("BR_SyncEntranceLights") != null) { atEntrance = true; break; }
        if (atEntrance)
        {
            lightColour = new Color(1f, 0.92f, 0.8f);
            intensity *= 0.65f;
        }
        // The brightness setting is floored at zero, so a negative value yields dark lights rather
        // than negative intensity.
        intensity *= Mathf.Max(0f, Plugin.CfgLightBrightness.Value);
        var lights = copy.GetComponentsInChildren<Light>(true);
        foreach (var light in lights)
        {
            // Indirect-source lights are removed outright, with their HD data destroyed before the
            // Light itself.
            if (light.CompareTag("IndirectLightSource"))
            {
                var extra = light.GetComponent<HDAdditionalLightData>();
                if (extra != null) UnityEngine.Object.DestroyImmediate(extra);
                UnityEngine.Object.DestroyImmediate(light);
                continue;
            }
            light.color = lightColour;
            // Turning colour temperature off makes the RGB colour chosen above the final colour.
            // Otherwise a positive kelvinUp adds to the prefab's temperature, capped at 6600 K, so
            // 4000 K + 3000 gives 6600 K.
            if (white || homeWhite || exitGlow || atEntrance || (kelvinUp < 0f && !friendlyTint))
                light.useColorTemperature = false;
            else if (kelvinUp > 0f && light.useColorTemperature)
                light.colorTemperature = Mathf.Min(light.colorTemperature + kelvinUp, 6600f);
            if (poolSconce && light.useColorTemperature)
                light.colorTemperature = Mathf.Min(light.colorTemperature + 900f, 6600f);
            var data = light.GetComponent<HDAdditionalLightData>();
            // Logged once, before scaling, so the message shows the prefab's own values next to
            // the multiplier about to apply.
            if (!loggedLight)
            {
                loggedLight = true;
                Plugin.Log.LogInfo($"[Lights] vanilla fixture light: type {light.type}, colour temperature "
                    + $"{(light.useColorTemperature ? light.colorTemperature.ToString("0") + " K" : "off")}"
                    + $"{(light.type == LightType.Spot ? " (" + light.spotAngle.ToString("0") + " deg)" : "")}, "
                    + $"intensity {(data != null ? data.intensity : light.intensity):0.##}, "
                    + $"range {(data != null ? data.range : light.range):0.#} m; using x{intensity:0.##}, "
                    + $"range cap {(range > 0f ? range : 0f):0.#} m");
            }
            if (data != null)
            {
                data.intensity *= intensity;
                if (range > 0f && data.range > range) data.range = range;
                // This runs after the range cap, so HOME non-lamp lights end at least 15 m even
                // when a smaller range was passed.
                if (homeWhite && !foyerLamp) data.range = Mathf.Max(data.range, 15f);
                data.volumetricDimmer = Mathf.Min(data.volumetricDimmer, 0.6f);
                if (noSpecular && !L0Shine) data.affectSpecular = false;
                data.fadeDistance = Mathf.Min(data.fadeDistance, 50f);
                data.volumetricFadeDistance = Mathf.Min(data.volumetricFadeDistance, 25f);
                data.shadowFadeDistance = Mathf.Min(data.shadowFadeDistance, 25f);
            }
            else
            {
                light.intensity *= intensity;
                if (range > 0f && light.range > range) light.range = range;
            }
            if (omni || foyerLamp)
            {
                // The cone's solid angle is taken before the type change. A 120° spot gives
                // half-angle 60°, cos 0.5, about π sr, so 4π/Ω = 4 is capped to 3 and then
                // multiplied by 0.45 for ×1.35. Only Lumen units are rescaled, and cones under 0.1
                // sr are left alone.
                var coneSr = 2f * Mathf.PI * (1f - Mathf.Cos(light.spotAngle * 0.5f * Mathf.Deg2Rad));
                var convertCone = data != null && data.lightUnit == LightUnit.Lumen;
                var convertIntensity = data != null ? data.intensity : light.intensity;
                light.type = LightType.Point;
                if (convertCone && coneSr > 0.1f)
                    data.intensity = convertIntensity * Mathf.Min(3f, 4f * Mathf.PI / coneSr) * 0.45f;
                if (!loggedOmni)
                {
                    loggedOmni = true;
                    Plugin.Log.LogInfo($"[Lights] Poolrooms sconce: one point light (was a down and an up spot), unit "
                        + $"{(data != null ? data.lightUnit.ToString() : "?")}, "
                        + $"intensity {convertIntensity:0.#} -> {(data != null ? data.intensity : light.intensity):0.#}.");
                }
            }
            if (data != null && (omni || anchor.name.EndsWith("_fill")))
            {
                data.affectsVolumetric = false;
            }
            // Under a negative kelvinUp, unless preset 1 or haze is on, volumetrics are turned off
            // everywhere except tiles tagged syncentrance.
            if (data != null && kelvinUp < 0f && Plugin.CfgL0LightingPreset.Value != 1 && !Plugin.CfgL0LightHaze.Value)
            {
                var anchorTile = anchor.GetComponentInParent<Tile>(true);
                TileSpec anchorSpec;
                if (!(anchorTile != null && TileFactory.TemplateSpec.TryGetValue(anchorTile.gameObject, out anchorSpec) && anchorSpec.Tags.Contains("syncentrance")))
                    data.affectsVolumetric = false;
            }
            if (data != null && anchor.name.EndsWith("_niche"))
            {
                data.range = Mathf.Min(data.range, 4f);
                data.fadeDistance = Mathf.Min(data.fadeDistance, 20f);
                data.affectsVolumetric = false;
            }
            if (data != null && anchor.name.EndsWith("_chasmlight"))
            {
                data.range = Mathf.Min(data.range, 8f);
                data.fadeDistance = 70f;
                data.affectsVolumetric = false;
            }
            if (data != null && anchor.name.Contains("_sconce"))
            {
                data.range = Mathf.Min(data.range, 5f);
                data.fadeDistance = Mathf.Min(data.fadeDistance, 25f);
                // Sconces get this fixed warm colour, overriding anything chosen earlier.
                light.color = new Color(1f, 0.86f, 0.66f);
            }
            // Any name containing "lamp" in any case counts as a lamp, and lamps with no shadows
            // are switched to soft shadows.
            var shadowLamp = anchor.name.IndexOf("lamp", StringComparison.OrdinalIgnoreCase) >= 0 || anchor.name.EndsWith("_redwin");
            if (shadowLamp && light.shadows == LightShadows.None)
                light.shadows = LightShadows.Soft;
            // Besides _0 anchors and lamps, only spots whose name after the prefix is a plain
            // numbered form keep shadows. For example Warm12_cz or T-3 match, but 12_fill does
            // not. Anchors ending in _0 are not counted as candidates.
            var castsShadow = anchor.name.EndsWith("_0") || shadowLamp
                || (light.type == LightType.Spot && Regex.IsMatch(
                    anchor.name.StartsWith("LightAnchor_") ? anchor.name.Substring("LightAnchor_".Length) : anchor.name,
                    @"^((Red|Warm|C)?\d+(_dz|_cz|_housetube)?|[ST]-?\d+)$"));
            if (!castsShadow)
                light.shadows = LightShadows.None;
            else if (!anchor.name.EndsWith("_0"))
                ShadowCandidates++;
            // Street cones are rebuilt as fixed shadowed volumetric spots regardless of the shadow
            // decision above.
            if (anchor.name.EndsWith("_street_cone"))
            {
                light.type = LightType.Spot;
                light.useColorTemperature = false;
                light.color = new Color(1f, 0.84f, 0.62f);
                light.spotAngle = 95f;
                light.innerSpotAngle = 40f;
                if (data != null)
                {
                    data.range = 11f;
                    data.fadeDistance = 60f;
                    data.affectsVolumetric = true;
                    data.volumetricDimmer = 4f;
                    data.volumetricFadeDistance = 50f;
                    data.EnableShadows(true);
                    data.shadowFadeDistance = 40f;
                }
                else
                {
                    light.shadows = LightShadows.Soft;
                }
            }
            if (data != null && anchor.name.EndsWith("_statue_lamp"))
            {
                data.affectsVolumetric = true;
                data.volumetricDimmer = 2.5f;
                data.volumetricFadeDistance = 40f;
            }
            if (anchor.name.EndsWith("_hctop") || anchor.name.EndsWith("_hcfill"))
            {
                var top = anchor.name.EndsWith("_hctop");
                if (top) light.color = new Color(0.92f, 0.96f, 1f);
                if (top && light.useColorTemperature) light.colorTemperature = 5800f;
                if (light.type == LightType.Spot)
                {
                    light.spotAngle = top ? 175f : 160f;
                    light.innerSpotAngle = top ? 100f : 45f;
                }
                if (data != null)
                {
                    data.affectSpecular = false;
                    if (top)
                    {
                        data.intensity *= 1.6f;
                        data.range = 30f;
                        data.fadeDistance = Mathf.Max(data.fadeDistance, 80f);
                    }
                    else
                    {
                        data.intensity *= 0.4f;
                        data.range = Mathf.Min(data.range, 7f);
                    }
                    // Of the _hctop/_hcfill pair, only fill anchors containing _hz_hcfill keep
                    // volumetric haze.
                    var ceiling = !top && anchor.name.Contains("_hz_hcfill");
                    data.affectsVolumetric = ceiling;
                    if (ceiling) { data.volumetricDimmer = 1.6f; data.volumetricFadeDistance = 40f; }
                }
                else if (top)
                {
                    light.intensity *= 1.6f;
                    light.range = 34f;
                }
            }
            if (anchor.name.Contains("_foyer") && !anchor.name.Contains("_foyer_lamp") && light.type == LightType.Spot)
            {
                light.spotAngle = 115f;
                light.innerSpotAngle = 30f;
                if (data != null)
                {
                    data.affectsVolumetric = true;
                    data.volumetricDimmer = 2f;
                    data.volumetricFadeDistance = 30f;
                }
            }
            // This runs after the foyer rule, so a negative kelvinUp can widen a foyer spot from
            // 115° to 170°. Upward spots are exempt.
            if (kelvinUp < 0f && light.type == LightType.Spot && !anchor.name.EndsWith("_up"))
                light.spotAngle = Mathf.Max(light.spotAngle, 170f);
            if (homeWhite && !foyerLamp && light.type == LightType.Spot && !anchor.name.Contains("_foyer") && !anchor.name.EndsWith("_up"))
            {
                light.spotAngle = 170f;
                light.innerSpotAngle = 110f;
            }
            // The area light is sized from the anchor's world scale, which is why the anchor's
            // scale is only reset to one at the end. A lumen intensity is saved and restored
            // across the shape change.
            if (anchor.name.EndsWith("_redwin") && data != null)
            {
                var redIntensity = data.intensity;
                var keptUnit = data.lightUnit;
                data.SetLightTypeAndShape(HDLightTypeAndShape.RectangleArea);
                var m_Size = new Vector2(anchor.lossyScale.x, anchor.lossyScale.y);
                data.SetAreaLightSize(m_Size);
                if (keptUnit == LightUnit.Lumen) { data.lightUnit = LightUnit.Lumen; data.intensity = redIntensity; }
                data.range = Mathf.Max(data.range, 14f);
                data.shadowNearPlane = 0.05f;
                data.affectsVolumetric = false;
            }
            // White troffers become 1.2 m square area lights, with lumen intensity raised by 15%.
            if (white && data != null && !omni && !anchor.name.EndsWith("_up"))
            {
                var trofferIntensity = data.intensity;
                var trofferUnit = data.lightUnit;
                data.SetLightTypeAndShape(HDLightTypeAndShape.RectangleArea);
                var m_Size2 = new Vector2(1.2f, 1.2f);
                data.SetAreaLightSize(m_Size2);
                if (trofferUnit == LightUnit.Lumen)
                {
                    data.lightUnit = LightUnit.Lumen;
                    data.intensity = trofferIntensity * 1.15f;
                }
                data.areaLightShadowCone = 179f;
                data.affectsVolumetric = false;
                if (!loggedAreaLight)
                {
                    loggedAreaLight = true;
                    Plugin.Log.LogInfo($"[Lights] Speaker Room troffers: rectangle area lights, unit "
                        + $"{data.lightUnit}, intensity {trofferIntensity:0.#} -> {data.intensity:0.#}, "
                        + $"range {data.range:0.#} m.");
                }
            }
        }
        var upFacing = anchor.name.EndsWith("_up");
        // The rotation comes from the source prefab, not the anchor, and _up anchors flip it 180°
        // about x.
        copy.transform.rotation = upFacing
            ? Quaternion.Euler(180f, 0f, 0f) * source.transform.rotation
            : source.transform.rotation;

        // The offset of the first non-indirect light from the clone root is subtracted below so
        // that the light itself, not the prefab root, lands on the anchor.
        var srcLight = copy.GetComponentsInChildren<Light>(true)
                           .FirstOrDefault(l => !l.CompareTag("IndirectLightSource"))
                       ?? copy.GetComponentInChildren<Light>(true);
        var anchorOffset = srcLight != null
            ? srcLight.transform.position - copy.transform.position
            : Vector3.zero;
        // This uses the name saved before cloning and a narrower pattern than the shadow rule (no
        // _housetube, no minus sign). Unprefixed names never match.
        var regionVanilla = System.Text.RegularExpressions.Regex.IsMatch(
            anchorName.StartsWith("LightAnchor_") ? anchorName.Substring("LightAnchor_".Length) : "",
            @"^((Red|Warm)?\d+(_dz|_cz)?|[ST]\d+)$");
        // Normally the light sits 0.15 m below the anchor (above it for _up). For non-poolrooms
        // plain numbered anchors it sits 0.015 m above instead, so an anchor at y=3 gives 3.015
        // rather than 2.85.
        var lift = !upFacing && !poolrooms && regionVanilla ? -0.015f : 0.15f;
        copy.transform.position = anchor.position
            + (upFacing ? Vector3.up : Vector3.down) * lift
            - anchorOffset;
        // Red-window lights take the anchor's exact pose. The anchor scale is reset only after the
        // area size has been read from it.
        if (anchor.name.EndsWith("_redwin") && srcLight != null)
        {
            srcLight.transform.rotation = anchor.rotation;
            srcLight.transform.position = anchor.position;
            anchor.localScale = Vector3.one;
        }
        }
    }
}
