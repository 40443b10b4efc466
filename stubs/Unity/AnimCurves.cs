// Stand-in for Unity's AnimationCurve, Keyframe, Gradient and WrapMode: keyed values with real Hermite evaluation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Loop and ClampForever exist, while Unity's WrapMode also has Default, Once and
    /// PingPong; curves here have no wrap settings and always clamp.
    /// </summary>
    public enum WrapMode { Loop = 2, ClampForever = 8 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> k = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) { if (keys != null) foreach (var key in keys) AddKey(key); }

        public int length => k.Count;
        internal Keyframe this[int i] { get => k[i]; set => k[i] = value; }
        internal float EndTime => k.Count > 0 ? k[k.Count - 1].time : 0f;

        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < k.Count && k[i].time < key.time) i++;
            if (i < k.Count && k[i].time == key.time) return -1;
            k.Insert(i, key);
            return i;
        }

        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }

        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));

        // Both tangents of key i become the mean of the slopes to its neighbours.
        public void SmoothTangents(int i, float weight)
        {
            // The weight argument is never read, so each call uses the plain mean of the slopes;
            // Unity's SmoothTangents applies the weight.
            var c = k[i];
            float sl = i > 0 ? Slope(i - 1, i) : float.NaN, sr = i + 1 < k.Count ? Slope(i, i + 1) : float.NaN;
            float t = float.IsNaN(sl) ? (float.IsNaN(sr) ? 0f : sr) : float.IsNaN(sr) ? sl : (sl + sr) * 0.5f;
            c.inTangent = c.outTangent = t;
            k[i] = c;
        }
        float Slope(int a, int b) => k[b].time != k[a].time ? (k[b].value - k[a].value) / (k[b].time - k[a].time) : 0f;

        // Cubic Hermite between the keys around t; clamped before the first and after the last key.
        public float Evaluate(float t)
        {
            int n = k.Count;
            if (n == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[n - 1].time) return k[n - 1].value;
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (k[mid].time <= t) lo = mid; else hi = mid; }
            Keyframe a = k[lo], b = k[hi];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public float time;
        /// <summary>
        /// The colour is dropped, unlike Unity's key, which stores colour and time; alpha keys
        /// likewise drop their alpha.
        /// </summary>
        public GradientColorKey(Color col, float time) { this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            ck = (GradientColorKey[])colorKeys.Clone(); Array.Sort(ck, (a, b) => a.time.CompareTo(b.time));
            ak = (GradientAlphaKey[])alphaKeys.Clone(); Array.Sort(ak, (a, b) => a.time.CompareTo(b.time));
        }
    }
}
