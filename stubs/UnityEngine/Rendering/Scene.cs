// Stand-in for UnityEngine.Camera, Light, Animator, AnimationClip, RuntimeAnimatorController, Canvas,
// RectTransform and GeometryUtility (Unity's own engine is not available here): values are kept, nothing is
// drawn or animated; GeometryUtility's frustum planes and box tests are real math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum RenderMode { WorldSpace = 2 }

    public sealed class Camera : Behaviour
    {
        // The enabled camera tagged MainCamera, as Unity answers Camera.main.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        float? aspectSet;
        // Without a set aspect it follows the target texture (or 16:9 without one).
        public float aspect
        {
            get => aspectSet ?? (targetTexture != null && targetTexture.height > 0 ? (float)targetTexture.width / targetTexture.height : 16f / 9f);
            set => aspectSet = value;
        }

        // Drawing is the engine's part: the target is cleared to the background colour and nothing else is drawn.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill((u, v) => backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var b) && b;
    }

    // A clip holds curves on the transforms below the object it is sampled on; SampleAnimation applies them.
    public sealed class AnimationClip : Object
    {
        readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();

        public AnimationClip() { name = ""; }

        public float length => curves.Count == 0 ? 0f : curves.Max(c => c.curve.keys.Length == 0 ? 0f : c.curve.keys[c.curve.keys.Length - 1].time);

        // Transform curves: localPosition.x/y/z, localScale.x/y/z, localEulerAngles(Raw).x/y/z (m_ names too).

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, property, curve) in curves)
            {
                var t = path.Length == 0 ? go.transform : go.transform.Find(path);
                if (t == null) continue;
                string p = property.StartsWith("m_") ? char.ToLowerInvariant(property[2]) + property.Substring(3) : property;
                int dot = p.LastIndexOf('.');
                if (dot < 0) continue;
                int axis = "xyz".IndexOf(p[dot + 1]);
                if (axis < 0) continue;
                float v = curve.Evaluate(time);
                switch (p.Substring(0, dot))
                {
                    case "localPosition": { var x = t.localPosition; x[axis] = v; t.localPosition = x; break; }
                    case "localScale": { var x = t.localScale; x[axis] = v; t.localScale = x; break; }
                    case "localEulerAngles":
                    case "localEulerAnglesRaw":
                    case "localEulerAnglesBaked": { var x = t.localEulerAngles; x[axis] = v; t.localEulerAngles = x; break; }
                }
            }
        }
    }

    // The clips an animator controller plays; a controller asset lists them (set where the asset is made).
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The rect in local space: sizeDelta plus the anchors' span of the parent's rect, placed about the pivot.
        public Rect rect
        {
            get
            {
                var size = sizeDelta;
                if (parent is RectTransform p) size += Vector2.Scale(anchorMax - anchorMin, p.rect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            var t = camera.transform;
            Vector3 pos = t.position, fwd = t.forward, up = t.up, right = t.right;
            float n = camera.nearClipPlane, f = camera.farClipPlane;
            if (camera.orthographic)
            {
                float hh = camera.orthographicSize, hw = hh * camera.aspect;
                planes[0] = new Plane(right, pos - right * hw);
                planes[1] = new Plane(-right, pos + right * hw);
                planes[2] = new Plane(up, pos - up * hh);
                planes[3] = new Plane(-up, pos + up * hh);
            }
            else
            {
                float tanV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tanH = tanV * camera.aspect;
                planes[0] = new Plane(Vector3.Cross(up, fwd - right * tanH).normalized, pos);
                planes[1] = new Plane(Vector3.Cross(fwd + right * tanH, up).normalized, pos);
                planes[2] = new Plane(Vector3.Cross(fwd - up * tanV, right).normalized, pos);
                planes[3] = new Plane(Vector3.Cross(right, fwd + up * tanV).normalized, pos);
            }
            planes[4] = new Plane(fwd, pos + fwd * n);
            planes[5] = new Plane(-fwd, pos + fwd * f);
        }

        // True when the box is inside or crosses every plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var n = p.normal;
                var e = bounds.extents;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (p.GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }
            return true;
        }
    }
}

// src/ imports UnityEngine.UI and UnityEngine.Experimental.Rendering without naming a type of them; one
// type each stands so the namespaces exist.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0 }
}
