using System.Collections.Generic;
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

    // The mansion water is murky; the pools keep its look but let the floor show through.
    private static void ClearerWater(Material m)
    {
        if (!m.HasProperty("_BaseColor")) return;
        Color c = m.GetColor("_BaseColor");
        c.a = Mathf.Min(c.a, WaterOpacity);
        m.SetColor("_BaseColor", c);
    }

    // A copy keeps only what shows: its colliders and network objects go, so it blocks and spawns nothing.
    private static void Strip(GameObject copy)
    {
        foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        foreach (Unity.Netcode.NetworkObject no in copy.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true)) Object.DestroyImmediate(no);
    }

    /// <summary>
    /// A "VanillaClone|source|mode" hook gets a copy of the mansion object of that name. Its scale
    /// is the box to fill: "wall" fills all three sides round the hook, "floorlong" and "floorwide"
    /// stand the copy on the floor with its longer side along z or x and fit it to the footprint.
    /// </summary>
    private static void AttachClone(Transform hook, Dictionary<string, GameObject> clones)
    {
        string[] p = hook.name.Split('|');
        if (p.Length < 3 || !clones.TryGetValue(p[1], out GameObject source) || source == null) return;
        Vector3 box = hook.localScale;
        hook.localScale = Vector3.one;
        GameObject copy = Object.Instantiate(source, hook, false);
        copy.name = source.name;
        copy.SetActive(true);
        Strip(copy);
        bool floor = p[2].StartsWith("floor");
        if (!Fit(copy, hook, floor ? new Vector3(box.x, 0f, box.z) : box, floor, p[2] == "floorlong"))
            Plugin.Log.LogWarning($"[Clone] '{source.name}' has no mesh to fit in {hook.name}.");
    }

    /// <summary>A mansion painting on a "VanillaPainting" hook, as tall as the hook's y scale.</summary>
    private static void AttachPainting(Transform hook, MeshFilter painting)
    {
        if (painting == null) return;
        float h = hook.localScale.y;
        hook.localScale = Vector3.one;
        Fit(MeshCopy(painting, hook), hook, new Vector3(0f, h, 0f), false, false);
    }

    /// <summary>The mansion television at its own size, standing on a "VanillaTv" hook.</summary>
    private static void AttachTv(Transform hook, MeshFilter television)
    {
        if (television == null)
        {
            if (!loggedTvMissing) { loggedTvMissing = true; Plugin.Log.LogWarning("[CRT] no mansion television found: TV cabinets stay bare."); }
            return;
        }
        Fit(MeshCopy(television, hook), hook, Vector3.zero, true, false);
    }

    private static GameObject MeshCopy(MeshFilter source, Transform hook)
    {
        var copy = new GameObject(source.name) { layer = hook.gameObject.layer };
        copy.transform.SetParent(hook, false);
        copy.transform.localScale = source.transform.lossyScale;
        copy.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        var r = copy.AddComponent<MeshRenderer>();
        MeshRenderer from = source.GetComponent<MeshRenderer>();
        if (from != null) r.sharedMaterials = from.sharedMaterials;
        return copy;
    }

    /// <summary>
    /// Turns and scales a copy under its hook so its meshes fill size in the hook's frame. On a
    /// wall the copy's thinnest side is turned onto z and it is centred on the hook; on the floor
    /// its longer side goes along z (alongZ) or x and it stands on y = 0. Axes of size above 0 are
    /// matched; the others take the smallest of those scales, or 1 when none is given.
    /// </summary>
    internal static bool Fit(GameObject copy, Transform hook, Vector3 size, bool floor, bool alongZ)
    {
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        if (!MeshBounds(copy, hook, out Bounds b)) { Object.DestroyImmediate(copy); return false; }
        Vector3 s = b.size;
        if (floor) { if (s.x > s.z == alongZ) copy.transform.localRotation = Quaternion.Euler(0f, 90f, 0f); }
        else if (s.x < s.y && s.x < s.z) copy.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        else if (s.y < s.z) copy.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        MeshBounds(copy, hook, out b);
        // The scale goes on a holder between hook and copy, so it works along the hook's axes.
        var holder = new GameObject("Fit") { layer = hook.gameObject.layer };
        holder.transform.SetParent(hook, false);
        copy.transform.SetParent(holder.transform, false);
        Vector3 k = Vector3.zero;
        float least = float.MaxValue;
        for (int i = 0; i < 3; i++)
            if (size[i] > 0f && b.size[i] > 0.0001f) { k[i] = size[i] / b.size[i]; least = Mathf.Min(least, k[i]); }
        if (least == float.MaxValue) least = 1f;
        for (int i = 0; i < 3; i++) if (k[i] == 0f) k[i] = least;
        holder.transform.localScale = k;
        Vector3 c = Vector3.Scale(b.center, k);
        holder.transform.localPosition = floor ? new Vector3(-c.x, -b.min.y * k.y, -c.z) : -c;
        return true;
    }

    // The box round every mesh under go, in space's frame; false when there is none.
    private static bool MeshBounds(GameObject go, Transform space, out Bounds b)
    {
        b = default;
        bool any = false;
        Matrix4x4 toSpace = space.worldToLocalMatrix;
        foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            Matrix4x4 m = toSpace * mf.transform.localToWorldMatrix;
            Bounds mb = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        return any;
    }
}
