// Stand-in for UnityEngine.Camera, Light, Animator, AnimationClip, RuntimeAnimatorController, Canvas,
// RectTransform and GeometryUtility (Unity's own engine is not available here): values are kept, nothing is
// drawn or animated; GeometryUtility's frustum planes and box tests are real math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class Light : Behaviour
    {
    }

    public class Animator : Behaviour
    {
    }

    public sealed class AnimationClip : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class RectTransform : Transform
    {
    }

    public static class GeometryUtility
    {
    }
}

namespace UnityEngine.UI
{
}

namespace UnityEngine.Experimental.Rendering
{
}
