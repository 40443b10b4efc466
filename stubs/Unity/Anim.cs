// Stand-in for Unity's legacy Animation, AnimationState, AnimationClip and the Animator: clips keep curves, states advance each frame and pose the transforms.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimationCullingType { AlwaysAnimate = 0 }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }

    public class AnimationClip : Object
    {
        internal struct Binding { public string path; public int kind, comp; public AnimationCurve curve; }
        internal readonly List<Binding> bindings = new List<Binding>();
        /// <summary>
        /// legacy is never read: these clips take curves and play at runtime whatever its value,
        /// while Unity's Animation component and runtime SetCurve work only with clips marked
        /// legacy.
        /// </summary>
        public bool legacy;
        public float frameRate = 60f;
        public WrapMode wrapMode;

        float len = -1f;
        public float length { get { if (len < 0f) { len = 0f; foreach (var b in bindings) len = Math.Max(len, b.curve.EndTime); } return len; } }

        // Keeps a Transform curve ("localPosition.x", "localRotation.w", "localScale.z" ...) for the child at relativePath.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // The type argument is ignored and only Transform position, rotation and scale curves
            // are kept; any other property is dropped without notice, whereas Unity binds curves
            // to any animatable property of the given component type.
            int dot = propertyName.LastIndexOf('.');
            string prop = dot < 0 ? propertyName : propertyName.Substring(0, dot);
            int kind = prop == "localPosition" || prop == "m_LocalPosition" ? 0 : prop == "localRotation" || prop == "m_LocalRotation" ? 1 : prop == "localScale" || prop == "m_LocalScale" ? 2 : -1;
            int comp = dot < 0 ? -1 : "xyzw".IndexOf(propertyName[dot + 1]);
            if (kind < 0 || comp < 0 || (kind != 1 && comp > 2)) return;
            bindings.RemoveAll(b => b.path == relativePath && b.kind == kind && b.comp == comp);
            len = -1f;
            if (curve != null) bindings.Add(new Binding { path = relativePath ?? "", kind = kind, comp = comp, curve = curve });
        }

        // Flips a rotation key's sign where it would take the long way from the previous key.
        public void EnsureQuaternionContinuity()
        {
            var rot = new Dictionary<string, AnimationCurve[]>();
            foreach (var b in bindings)
                if (b.kind == 1) { if (!rot.TryGetValue(b.path, out var a)) rot[b.path] = a = new AnimationCurve[4]; a[b.comp] = b.curve; }
            foreach (var c in rot.Values)
            {
                if (c[0] == null || c[1] == null || c[2] == null || c[3] == null) continue;
                int n = c[0].length;
                if (c[1].length != n || c[2].length != n || c[3].length != n) continue;
                for (int i = 1; i < n; i++)
                {
                    float d = 0f;
                    for (int j = 0; j < 4; j++) d += c[j][i].value * c[j][i - 1].value;
                    if (d >= 0f) continue;
                    for (int j = 0; j < 4; j++) { var key = c[j][i]; key.value = -key.value; key.inTangent = -key.inTangent; key.outTangent = -key.outTangent; c[j][i] = key; }
                }
            }
        }

        public void SampleAnimation(GameObject go, float time)
        {
            var acc = new Pose();
            Accumulate(acc, go.transform, null, time, 1f);
            acc.Apply();
        }

        internal void Accumulate(Pose acc, Transform root, Dictionary<string, Transform> cache, float time, float weight)
        {
            foreach (var b in bindings)
            {
                Transform t;
                if (cache == null || !cache.TryGetValue(b.path, out t)) { t = Resolve(root, b.path); if (cache != null) cache[b.path] = t; }
                if (t) acc.Add(t, b.kind, b.comp, b.curve.Evaluate(time), weight);
            }
        }

        static Transform Resolve(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path)) return root;
            var t = root;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; t && i < t.childCount && !next; i++) if (t.GetChild(i).name == part) next = t.GetChild(i);
                if (!next) return null;
                t = next;
            }
            return t;
        }

        // Weighted sums of the sampled components per transform, written back over the current pose.
        internal sealed class Pose
        {
            readonly Dictionary<(Transform, int), float[]> acc = new Dictionary<(Transform, int), float[]>();
            public void Add(Transform t, int kind, int comp, float v, float weight)
            {
                if (!acc.TryGetValue((t, kind), out var e)) acc[(t, kind)] = e = new float[8];
                e[comp] += v * weight; e[4 + comp] += weight;
            }
            public void Apply()
            {
                foreach (var kv in acc)
                {
                    var (t, kind) = kv.Key; var e = kv.Value;
                    if (!t) continue;
                    var p = kind == 0 ? t.localPosition : t.localScale; var r = t.localRotation;
                    float[] cur = kind == 1 ? new[] { r.x, r.y, r.z, r.w } : new[] { p.x, p.y, p.z, 0f };
                    if (kind == 1 && cur[0] * e[0] + cur[1] * e[1] + cur[2] * e[2] + cur[3] * e[3] < 0f)
                        for (int i = 0; i < 4; i++) cur[i] = -cur[i];
                    for (int i = 0; i < 4; i++)
                        if (e[4 + i] > 0f) cur[i] = e[4 + i] >= 1f ? e[i] / e[4 + i] : cur[i] * (1f - e[4 + i]) + e[i];
                    if (kind == 0) t.localPosition = new Vector3(cur[0], cur[1], cur[2]);
                    else if (kind == 2) t.localScale = new Vector3(cur[0], cur[1], cur[2]);
                    else
                    {
                        float m = Mathf.Sqrt(cur[0] * cur[0] + cur[1] * cur[1] + cur[2] * cur[2] + cur[3] * cur[3]);
                        t.localRotation = m > 1e-6f ? new Quaternion(cur[0] / m, cur[1] / m, cur[2] / m, cur[3] / m) : Quaternion.identity;
                    }
                }
            }
        }
    }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float time, speed = 1f, weight;
        public bool enabled;
        public WrapMode wrapMode;
        internal float fadeTarget = -1f, fadeRate;

        public float length => clip ? clip.length : 0f;

        public static implicit operator bool(AnimationState s) => s != null;

        internal float SampleTime()
        {
            float l = length;
            if (l <= 0f) return 0f;
            // Only Loop wraps; PingPong and every other mode clamp to the clip's ends here, while
            // Unity's PingPong plays back and forth.
            return wrapMode == WrapMode.Loop ? time - Mathf.Floor(time / l) * l : Mathf.Clamp(time, 0f, l);
        }
    }

    // A MonoBehaviour here so that the loop's Update advances its states every frame.
    public class Animation : MonoBehaviour, IEnumerable
    {
        [SerializeField] AnimationClip[] clipArr = new AnimationClip[0];
        [SerializeField] string[] clipNames = new string[0];
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        readonly List<AnimationState> order = new List<AnimationState>();
        readonly Dictionary<string, Transform> paths = new Dictionary<string, Transform>();
        /// <summary>
        /// playAutomatically is never read, so nothing plays on start, unlike Unity, which plays
        /// the default clip automatically when this is set.
        /// </summary>
        public bool playAutomatically = true;
        public AnimationCullingType cullingType;

        List<AnimationState> States()
        {
            if (order.Count != clipArr.Length)
                for (int i = order.Count; i < clipArr.Length; i++)
                {
                    var c = clipArr[i];
                    var s = new AnimationState { name = clipNames[i], clip = c, wrapMode = c ? c.wrapMode : default };
                    states[s.name] = s; order.Add(s);
                }
            return order;
        }

        public AnimationState this[string name] { get { States(); return name != null && states.TryGetValue(name, out var s) ? s : null; } }
        public IEnumerator GetEnumerator() => new List<AnimationState>(States()).GetEnumerator();

        public void AddClip(AnimationClip clip, string newName)
        {
            States();
            if (states.TryGetValue(newName, out var old)) { old.clip = clip; return; }
            var ca = new AnimationClip[clipArr.Length + 1]; clipArr.CopyTo(ca, 0); ca[clipArr.Length] = clip; clipArr = ca;
            var na = new string[clipNames.Length + 1]; clipNames.CopyTo(na, 0); na[clipNames.Length] = newName; clipNames = na;
            States();
        }

        public AnimationClip GetClip(string name) => this[name]?.clip;
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }

        public bool Play(string name)
        {
            var s = this[name];
            if (s == null) return false;
            foreach (var o in order) if (o != s) { o.enabled = false; o.weight = 0f; o.time = 0f; o.fadeTarget = -1f; }
            s.enabled = true; s.weight = 1f; s.fadeTarget = -1f;
            return true;
        }

        public void CrossFade(string name, float fadeLength = 0.3f)
        {
            var s = this[name];
            if (s == null) return;
            float rate = fadeLength > 0f ? 1f / fadeLength : float.PositiveInfinity;
            foreach (var o in order) if (o != s && o.enabled) { o.fadeTarget = 0f; o.fadeRate = rate; }
            if (!s.enabled) { s.enabled = true; s.weight = 0f; s.time = 0f; }
            s.fadeTarget = 1f; s.fadeRate = rate;
        }

        public void Stop()
        {
            foreach (var o in States()) { o.enabled = false; o.weight = 0f; o.time = 0f; o.fadeTarget = -1f; }
        }

        // Poses the transforms from the enabled states as they are now.
        public void Sample()
        {
            var acc = new AnimationClip.Pose();
            foreach (var s in States())
                if (s.enabled && s.weight > 0f && s.clip) s.clip.Accumulate(acc, transform, paths, s.SampleTime(), s.weight);
            acc.Apply();
        }

        /// <summary>
        /// States advance and pose the transforms in this Update, in script order among the other
        /// Updates, whereas Unity evaluates legacy animation after all Update calls and before
        /// LateUpdate.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var s in States())
            {
                if (!s.enabled) continue;
                if (s.fadeTarget >= 0f)
                {
                    s.weight = Mathf.MoveTowards(s.weight, s.fadeTarget, s.fadeRate * dt);
                    if (s.weight == s.fadeTarget) { if (s.fadeTarget == 0f) { s.enabled = false; s.time = 0f; } s.fadeTarget = -1f; }
                }
                s.time += dt * s.speed;
                if (s.wrapMode != WrapMode.Loop && s.wrapMode != WrapMode.ClampForever && s.speed > 0f && s.time >= s.length && s.fadeTarget < 0f)
                {
                    // Once/Default: the state stops after its last frame has been shown.
                    s.time = s.length;
                    Sample();
                    s.enabled = false; s.weight = 0f; s.time = 0f;
                }
            }
            Sample();
        }
    }
}
