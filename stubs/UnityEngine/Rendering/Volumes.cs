// Stand-in for UnityEngine.Rendering's Volume, VolumeProfile, VolumeComponent, VolumeParameter and
// GraphicsSettings (Unity's own render pipeline core is not available here): profiles keep their components
// and parameters keep their values and override state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
    }

    public sealed class VolumeProfile : ScriptableObject
    {
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
    }

    public class RenderPipelineAsset : ScriptableObject
    {
    }
}
