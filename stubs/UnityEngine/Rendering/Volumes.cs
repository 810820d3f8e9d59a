// Stand-in for UnityEngine.Rendering's Volume, VolumeProfile, VolumeComponent, VolumeParameter, BitArray128 and
// GraphicsSettings (Unity's render pipeline core is not available here): profiles keep their components and
// parameters keep their values and override state; nothing is blended or drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        [Range(0f, 1f)] public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c.GetType() == typeof(T))) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault(c => c.GetType() == typeof(T));
            return component != null;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        // The component's parameters are its VolumeParameter fields.
        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }
        public virtual T value { get; set; }
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    // 128 flags, as HDRP's frame settings keep them.
    public struct BitArray128
    {
        ulong lo, hi;
        public bool this[uint index]
        {
            get => index < 64 ? (lo & (1UL << (int)index)) != 0 : (hi & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) lo = value ? lo | (1UL << (int)index) : lo & ~(1UL << (int)index);
                else hi = value ? hi | (1UL << (int)(index - 64)) : hi & ~(1UL << (int)(index - 64));
            }
        }
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }
}
