// Stand-in for UnityEngine's AnimationCurve, Keyframe, Gradient and its keys (Unity's own engine is not
// available here): the keys are kept and the curve evaluates as Unity's does (Hermite segments from the
// keys' tangents).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] List<Keyframe> keyList = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => keyList.ToArray();
            set { keyList = new List<Keyframe>(value ?? new Keyframe[0]); keyList.Sort((a, b) => a.time.CompareTo(b.time)); }
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        // Adds a key with smooth tangents worked out from its neighbours; returns its index, or -1 when a key
        // already stands at that time.
        public int AddKey(float time, float value)
        {
            int i = 0;
            while (i < keyList.Count && keyList[i].time < time) i++;
            if (i < keyList.Count && keyList[i].time == time) return -1;
            keyList.Insert(i, new Keyframe(time, value));
            for (int k = Math.Max(0, i - 1); k <= Math.Min(keyList.Count - 1, i + 1); k++) Smooth(k);
            return i;
        }

        void Smooth(int i)
        {
            var k = keyList[i];
            float t = 0f;
            if (i > 0 && i < keyList.Count - 1)
            {
                var p = keyList[i - 1];
                var n = keyList[i + 1];
                if (n.time != p.time) t = (n.value - p.value) / (n.time - p.time);
            }
            else if (keyList.Count > 1)
            {
                var o = keyList[i == 0 ? 1 : i - 1];
                if (o.time != k.time) t = (o.value - k.value) / (o.time - k.time);
            }
            k.inTangent = t;
            k.outTangent = t;
            keyList[i] = k;
        }

        public float Evaluate(float time)
        {
            int n = keyList.Count;
            if (n == 0) return 0f;
            // Times before the first key or after the last always give that key's value, because
            // this stub has no preWrapMode or postWrapMode, unlike Unity, whose curves can also
            // loop or ping-pong outside their keys.
            if (time <= keyList[0].time) return keyList[0].value;
            if (time >= keyList[n - 1].time) return keyList[n - 1].value;
            int i = 1;
            while (keyList[i].time < time) i++;
            var a = keyList[i - 1];
            var b = keyList[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>
    /// This stub only keeps the keys, sorted by time, and has no Evaluate or mode, which Unity's
    /// Gradient offers.
    /// </summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var a = (T[])(keys ?? new T[0]).Clone();
            Array.Sort(a, (x, y) => time(x).CompareTo(time(y)));
            return a;
        }
    }
}
