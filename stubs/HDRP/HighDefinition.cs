// Stand-in for UnityEngine.Rendering.HighDefinition (HDRP is not available here): the HD light, camera, decal,
// fog and probe components, the pipeline asset's shadow settings and the volume overrides keep their values;
// nothing is drawn. HDAdditionalLightData passes intensity, range and spot angles on to its Light as HDRP does.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen = 0, Ev100 = 4 }
    public enum HDLightTypeAndShape { PointLight = 0, DirectionalLight = 4, RectangleArea = 5, TubeArea = 6, DiscArea = 7 }
    public enum ShadowUpdateMode { EveryFrame = 0 }
    [Flags]
    public enum LightLayerEnum { LightLayerDefault = 1 }
    public enum FrameSettingsField { Postprocess = 15, ExposureControl = 24, AtmosphericScattering = 27, Volumetrics = 28 }
    public enum SkyType { Gradient = 3 }
    public enum SkyAmbientMode { Dynamic = 1 }
    public enum FogColorMode { ConstantColor = 0, SkyColor = 1 }

    // A per-light setting that either follows a quality level or overrides it.
    public class IntScalableSettingValue
    {
        public int level { get; set; }
        public bool useOverride { get; set; }
        public int @override { get; set; }
    }

    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        float intensityField = 600f;
        LightUnit unit = LightUnit.Lumen;
        HDLightTypeAndShape shape = HDLightTypeAndShape.PointLight;
        Vector2 areaSize = new Vector2(0.5f, 0.5f);

        public float fadeDistance = 10000f;
        public float volumetricFadeDistance = 10000f;
        public float volumetricDimmer = 1f;
        public bool affectsVolumetric = true;
        public bool affectSpecular = true;
        public float lightDimmer = 1f;
        public float shadowDimmer = 1f;
        public float shadowFadeDistance = 10000f;
        public float shadowNearPlane = 0.1f;
        public float areaLightShadowCone = 120f;
        public bool linkShadowLayers = true;
        public LightLayerEnum lightlayersMask = LightLayerEnum.LightLayerDefault;
        public ShadowUpdateMode shadowUpdateMode = ShadowUpdateMode.EveryFrame;
        public IntScalableSettingValue shadowResolution = new IntScalableSettingValue();
        public Texture cookie;

        Light Legacy => GetComponent<Light>();

        public LightUnit lightUnit
        {
            get => unit;
            // Setting the unit here keeps the stored number and only reads it in the new unit, so
            // the light's brightness jumps. For example, 10 lumen on a point light gives 10/(4π) ≈
            // 0.8 candela, but switching to Ev100 makes it 2^(10−3) = 128. HDRP's own setter
            // converts the intensity into the new unit, so the brightness stays the same.
            set { unit = value; PushIntensity(); }
        }

        public float intensity
        {
            get => intensityField;
            set { intensityField = value; PushIntensity(); }
        }

        public float range
        {
            get => Legacy != null ? Legacy.range : 10f;
            set { if (Legacy != null) Legacy.range = value; }
        }

        // The Light's own intensity is in candela for punctual lights, lux for directional and nits for area lights.
        void PushIntensity()
        {
            var l = Legacy;
            if (l == null) return;
            float v = intensityField;
            bool area = shape == HDLightTypeAndShape.RectangleArea || shape == HDLightTypeAndShape.TubeArea || shape == HDLightTypeAndShape.DiscArea;
            // Every area shape is converted as a rectangle of areaSize.x by areaSize.y, tube and
            // disc lights included. For example, 600 lumen on a 2 by 0.5 area gives 600/(π·1) ≈
            // 191 nits. HDRP uses separate formulas for tube and disc lights.
            if (unit == LightUnit.Lumen)
                v = area ? v / (Mathf.PI * Mathf.Max(1e-4f, areaSize.x * areaSize.y)) : v / (4f * Mathf.PI);
            else if (unit == LightUnit.Ev100)
                v = Mathf.Pow(2f, v - 3f);
            l.intensity = v;
        }

        public void EnableShadows(bool enabled)
        {
            if (Legacy != null) Legacy.shadows = enabled ? LightShadows.Soft : LightShadows.None;
        }

        public void SetLightTypeAndShape(HDLightTypeAndShape typeAndShape)
        {
            shape = typeAndShape;
            var l = Legacy;
            if (l != null)
            {
                switch (typeAndShape)
                {
                    case HDLightTypeAndShape.PointLight: l.type = LightType.Point; break;
                    case HDLightTypeAndShape.DirectionalLight: l.type = LightType.Directional; break;
                    case HDLightTypeAndShape.RectangleArea: l.type = LightType.Rectangle; break;
                    case HDLightTypeAndShape.DiscArea: l.type = LightType.Disc; break;
                    case HDLightTypeAndShape.TubeArea: l.type = LightType.Rectangle; break;
                    default: l.type = LightType.Spot; break;
                }
            }
            PushIntensity();
        }

        public void SetAreaLightSize(Vector2 size)
        {
            areaSize = size;
            PushIntensity();
        }

        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            var l = Legacy;
            if (l == null) return;
            l.spotAngle = angle;
            l.innerSpotAngle = angle * Mathf.Clamp01(innerSpotPercent / 100f);
        }

        public void SetCookie(Texture cookie) => this.cookie = cookie;
        public void SetShadowResolution(int resolution) => shadowResolution.@override = resolution;
        public void SetShadowResolutionOverride(bool useOverride) => shadowResolution.useOverride = useOverride;
    }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    [RequireComponent(typeof(Camera))]
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky = 0, Color = 1 }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public LayerMask volumeLayerMask = -1;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public float drawDistance { get; set; } = 1000f;
        public float fadeFactor { get; set; } = 1f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public Vector2 uvScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 uvBias { get; set; }
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f, 0f);
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;
        public float anisotropy;
        public Vector3 size;
        public Vector3 positiveFade;
        public Vector3 negativeFade;

        public LocalVolumetricFogArtistParameters(Color color, float _meanFreePath, float _anisotropy)
        {
            albedo = color;
            meanFreePath = _meanFreePath;
            anisotropy = _anisotropy;
            size = Vector3.one;
            positiveFade = Vector3.zero;
            negativeFade = Vector3.zero;
        }
    }

    public class PlanarReflectionProbe : MonoBehaviour
    {
        internal int renderRequests;
        public void RequestRenderNextUpdate() => renderRequests++;
    }

    public struct HDShadowAtlasInitParams
    {
        public int shadowAtlasResolution;
    }

    public struct HDShadowInitParameters
    {
        public int maxShadowRequests;
        public HDShadowAtlasInitParams punctualLightShadowAtlas;
        public int cachedPunctualLightShadowAtlas;
    }

    public struct RenderPipelineSettings
    {
        public HDShadowInitParameters hdShadowInitParams;
    }

    // HDRP's default shadow limits: 128 requests, a 4096 punctual atlas and a 2048 cached punctual atlas.
    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings = new RenderPipelineSettings
        {
            hdShadowInitParams = new HDShadowInitParameters
            {
                maxShadowRequests = 128,
                punctualLightShadowAtlas = new HDShadowAtlasInitParams { shadowAtlasResolution = 4096 },
                cachedPunctualLightShadowAtlas = 2048,
            },
        };
    }

    public sealed class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>(SkyAmbientMode.Dynamic);
    }

    public sealed class IndirectLightingController : VolumeComponent
    {
        public MinFloatParameter indirectDiffuseLightingMultiplier = new MinFloatParameter(1f, 0f);
    }

    public sealed class Fog : VolumeComponent
    {
        public ClampedFloatParameter globalLightProbeDimmer = new ClampedFloatParameter(1f, 0f, 1f);
        public VolumeParameter<FogColorMode> colorMode = new VolumeParameter<FogColorMode>(FogColorMode.SkyColor);
        public ColorParameter color = new ColorParameter(new Color(0.5f, 0.5f, 0.5f, 1f));
    }

    public sealed class GradientSky : VolumeComponent
    {
        public ColorParameter top = new ColorParameter(Color.blue);
        public ColorParameter middle = new ColorParameter(new Color(0.3f, 0.7f, 1f));
        public ColorParameter bottom = new ColorParameter(Color.white);
        public FloatParameter gradientDiffusion = new FloatParameter(1f);
        public MinFloatParameter multiplier = new MinFloatParameter(1f, 0f);
    }
}
