using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BackroomsLevel0;

internal static partial class VanillaBridge
{
    /// <summary>
    /// Adds a trigger volume and, when the source assets exist, a water surface under the marker;
    /// returns true only if the surface was built, while the volume is added either way.
    /// </summary>
    private static bool AttachPoolWater(Transform marker, Found f)
    {
        // The marker's scale gives the pool footprint; reset it so the children stay unscaled.
        Vector3 requestedScale = marker.localScale;
        marker.localScale = Vector3.one;

        float width = requestedScale.x, length = requestedScale.z;
        // Scale y sets the depth below the marker. With y = 2 the box spans -1.82 to 0.05: height
        // 1.87, centred at -0.885.
        float waterSurface = -requestedScale.y + 0.18f;
        float waterFloor = 0.05f;

        GameObject waterVolumeObject;
        if (f.WaterTrigger != null)
        {
            waterVolumeObject = Object.Instantiate(f.WaterTrigger.gameObject, marker, false);
            // The children are copied to a list first, so destroying them does not change the set
            // being enumerated.
            foreach (Transform child in waterVolumeObject.transform.Cast<Transform>().ToList())
                Object.DestroyImmediate(child.gameObject);
            // Drops the copied shape and visuals, so only the box collider added below defines the
            // volume.
            foreach (Component component in waterVolumeObject.GetComponents<Component>())
                if (component is Collider or MeshRenderer or MeshFilter) Object.DestroyImmediate(component);
        }
        else
        {
            waterVolumeObject = new GameObject("PoolWaterVolume") { layer = LayerMask.NameToLayer("Triggers") };
            waterVolumeObject.transform.SetParent(marker, false);
            var emergencyTrigger = waterVolumeObject.AddComponent<QuicksandTrigger>();
            emergencyTrigger.isWater = true;
            emergencyTrigger.isInsideWater = true;
        }

        // Fetched again so both branches share one path; a copied trigger may lack this component,
        // hence the null check.
        var waterTrigger = waterVolumeObject.GetComponent<QuicksandTrigger>();
        if (waterTrigger != null)
        {
            waterTrigger.isWater = true;  // force water behaviour even if the borrowed field was tweaked
            waterTrigger.isInsideWater = true;
        }
        waterVolumeObject.name = "PoolWaterVolume";
        // The copy keeps the source's local pose, so the pose is reset to sit exactly on the
        // marker.
        waterVolumeObject.transform.localPosition = Vector3.zero;
        waterVolumeObject.transform.localRotation = Quaternion.identity;
        waterVolumeObject.transform.localScale = Vector3.one;

        var box = waterVolumeObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0, (waterSurface + waterFloor) / 2f, 0);
        box.size = new Vector3(width, waterFloor - waterSurface, length);

        // Static flag, so this logs once per process, not once per pool.
        if (!loggedWaterVolume)
        {
            loggedWaterVolume = true;
            var source = waterVolumeObject.GetComponent<QuicksandTrigger>();
            Plugin.Log.LogInfo("[Water] pool water volume from " +
                              (f.WaterTrigger != null ? $"the mansion's '{f.WaterTrigger.name}'" : "defaults (no mansion trigger found)") +
                              $": isWater {source?.isWater}, isInsideWater {source?.isInsideWater}, hinderance {source?.movementHinderance:0.##}, sinking {source?.sinkingSpeedMultiplier:0.##}, " +
                              $"audio {source?.audioClipIndex}, layer {LayerMask.LayerToName(waterVolumeObject.layer)}, " +
                              $"components [{string.Join(", ", waterVolumeObject.GetComponents<Component>().Select(c => c.GetType().Name))}]");
        }

        // Rebuild the ocean renderer's mesh in the marker's local space.
        Mesh waterRendererMesh = f.WaterRenderer != null ? f.WaterRenderer.GetComponent<MeshFilter>()?.sharedMesh : null;
        if (waterRendererMesh == null || f.WaterMaterial == null || f.WaterTile == null) return false;
        // One material is shared by every pool and built only on the first call.
        if (poolWaterMaterial == null)
        {
            poolWaterMaterial = Plugin.Keep(new Material(f.WaterMaterial) { name = "BR_pool_water_vanilla" });
            ClearerWater(poolWaterMaterial);
        }

        // Preserve the renderer's original rotation and fit its horizontal axes to the requested footprint.
        Quaternion rotationToMarker = Quaternion.Inverse(f.WaterTile.rotation) * f.WaterRenderer.transform.rotation;
        Vector3 rendererScale = f.WaterRenderer.transform.lossyScale;
        Vector3 meshSize = waterRendererMesh.bounds.size;
        Vector3 horizontalScale = Vector3.one;
        for (int axis = 0; axis < 3; axis++)
        {
            Vector3 axisInMarker = Vector3.zero;
            axisInMarker[axis] = 1f;
            axisInMarker = rotationToMarker * axisInMarker;
            float horizontalWeight = Mathf.Abs(axisInMarker.x), vertical = Mathf.Abs(axisInMarker.y), depth = Mathf.Abs(axisInMarker.z);
            // Axes that map mostly onto the vertical, or a flat mesh axis, keep their scale; this
            // also avoids dividing by zero.
            if ((vertical >= horizontalWeight && vertical >= depth) || meshSize[axis] < 0.0001f)
            {
                horizontalScale[axis] = rendererScale[axis]; // keep the original vertical displacement
                continue;
            }
            // A mesh 10 units across fitted to a width of 4 gives a scale of 0.4.
            horizontalScale[axis] = (horizontalWeight >= depth ? width : length) / meshSize[axis];
        }

        // Centre the fitted mesh bounds on the marker and put their top at its origin.
        Vector3 fittedMin = Vector3.one * float.MaxValue, fittedMax = Vector3.one * float.MinValue;
        Bounds sourceBounds = waterRendererMesh.bounds;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of the corner index choose the min or max side on x, y and z.
            var point = sourceBounds.center + Vector3.Scale(sourceBounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
            Vector3 fitted = rotationToMarker * Vector3.Scale(point, horizontalScale);
            fittedMin = Vector3.Min(fittedMin, fitted);
            fittedMax = Vector3.Max(fittedMax, fitted);
        }
        var surface = new GameObject("PoolWaterVanilla") { layer = marker.gameObject.layer };
        surface.transform.SetParent(marker, false);
        surface.transform.localRotation = rotationToMarker;
        surface.transform.localScale = horizontalScale;
        // Fitted x from 2 to 6 gives x = -4, which centres it; subtracting max y puts the top at
        // the marker.
        surface.transform.localPosition = new Vector3(-(fittedMin.x + fittedMax.x) / 2f, -fittedMax.y, -(fittedMin.z + fittedMax.z) / 2f);
        surface.AddComponent<MeshFilter>().sharedMesh = waterRendererMesh;
        var surfaceRenderer = surface.AddComponent<MeshRenderer>();
        surfaceRenderer.sharedMaterial = poolWaterMaterial;
        surfaceRenderer.shadowCastingMode = ShadowCastingMode.Off;
        return true;
    }
    private static void AttachGrime(Transform marker, Material template)
    {
        if (template == null || marker.GetComponent<DecalProjector>() != null) return; // already attached
        // Name suffix 0–35 picks one of the 36 materials; any other suffix is skipped.
        if (!int.TryParse(marker.name.Substring("GrimeDecal_".Length), out int number) || number < 0 || number >= 36) return;

        if (grimeMaterials == null)
        {
            // Built once from the first template; later templates are ignored.
            grimeMaterials = new Material[36];
            for (int n = 0; n < grimeMaterials.Length; n++)
            {
                var m = new Material(template) { name = "BR_Grime" + n };
                m.SetTexture("_BaseColorMap", GrimeTextures.Get(n));
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_NormalMap")) m.SetTexture("_NormalMap", null);
                if (m.HasProperty("_MaskMap")) m.SetTexture("_MaskMap", null);
                // Drop metal and shine so the decals read as matte grime.
                foreach (var p in new[] { "_Metallic", "_MetallicRemapMin", "_MetallicRemapMax", "_EmissiveExposureWeight" })
                    if (m.HasProperty(p)) m.SetFloat(p, 0f);
                foreach (var p in new[] { "_Smoothness", "_SmoothnessRemapMin", "_SmoothnessRemapMax" })
                    if (m.HasProperty(p)) m.SetFloat(p, 0.12f);
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
                grimeMaterials[n] = Plugin.Keep(m);
            }
        }

        // Marker scale may be mirrored; the projector takes the absolute size.
        Vector3 requested = marker.localScale;
        marker.localScale = Vector3.one;

        var dp = marker.gameObject.AddComponent<DecalProjector>();
        dp.material = grimeMaterials[number];
        // Projection depth is fixed at 0.3 whatever the marker's z.
        dp.size = new Vector3(Mathf.Abs(requested.x), Mathf.Abs(requested.y), 0.3f);
        dp.pivot = Vector3.zero;
        // Flip the UVs on mirrored axes instead.
        dp.uvScale = new Vector2(requested.x < 0 ? -1 : 1, requested.y < 0 ? -1 : 1);
        // Scale -1 with bias 1 maps u to 1 - u, mirroring the texture within the same area.
        dp.uvBias = new Vector2(requested.x < 0 ? 1 : 0, requested.y < 0 ? 1 : 0);
        // The marker's z scale is reused as opacity, clamped to 0–1.
        dp.fadeFactor = Mathf.Clamp01(requested.z);
        dp.drawDistance = 35f;
        dp.startAngleFade = 50f;
        dp.endAngleFade = 75f;
    }

    private static void AttachFireLight(GameObject source, Transform anchor)
    {
        // Copy the source light, then strip its animators so this anchor stays lit.
        AttachLight(source, anchor, Color.white, 0.5f, 9f, false, 0f, true, false);
        // Relies on the copy being the anchor's last child.
        Transform copiedFire = anchor.GetChild(anchor.childCount - 1);
        foreach (var fireAnimator in copiedFire.GetComponentsInChildren<Animator>(true))
            Object.DestroyImmediate(fireAnimator);
        foreach (var copiedTag in copiedFire.GetComponentsInChildren<Transform>(true))
            if (copiedTag.CompareTag("PoweredLight"))
                copiedTag.tag = "Untagged";   // Keep it out of the powered-light set.
        foreach (var flame in copiedFire.GetComponentsInChildren<Light>(true))
        {
            flame.color = new Color(1f, 0.52f, 0.2f);
            Vector3 downward = anchor.parent != null ? -anchor.parent.forward : -anchor.forward;
            // Points out of the wall and down: with a level forward, about 29° below horizontal.
            flame.transform.rotation = Quaternion.LookRotation((downward + Vector3.down * 0.55f).normalized, Vector3.up);
            if (flame.type == LightType.Spot) { flame.spotAngle = 150f; flame.innerSpotAngle = 40f; }
            // Forced on in case the copied light or its object was off.
            flame.enabled = true;
            flame.gameObject.SetActive(true);
        }
    }
}
