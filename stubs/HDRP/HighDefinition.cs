// Stand-in for UnityEngine.Rendering.HighDefinition (HDRP is not available here): the HD light, camera, decal,
// fog and probe components and volume overrides keep their values; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Candela = 0, Lumen = 1, Lux = 2, Luminance = 3, Ev100 = 4, Nits = 3 }
    public enum ShadowUpdateMode { EveryFrame = 0, OnEnable = 1, OnDemand = 2 }
    public enum FrameSettingsField { Postprocess = 15, ExposureControl = 22, AtmosphericScattering = 27, Volumetrics = 28 }
    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static = 0, Dynamic = 1 }
    public enum FogColorMode { ConstantColor = 0, SkyColor = 1 }

    public class HDAdditionalLightData : MonoBehaviour { }
    public class HDAdditionalCameraData : MonoBehaviour { }
    public class DecalProjector : MonoBehaviour { }
    public class LocalVolumetricFog : MonoBehaviour { }
    public struct LocalVolumetricFogArtistParameters { }
    public class PlanarReflectionProbe : MonoBehaviour { }
    public class HDRenderPipelineAsset : RenderPipelineAsset { }
    public struct HDShadowInitParameters { }
    public sealed class VisualEnvironment : VolumeComponent { }
    public sealed class IndirectLightingController : VolumeComponent { }
    public sealed class Fog : VolumeComponent { }
    public sealed class GradientSky : VolumeComponent { }
}
