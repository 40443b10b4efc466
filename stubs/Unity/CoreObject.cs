// Stand-in for Unity's Object base, Instantiate/Destroy, ScriptableObject, Resources and the attributes: plain managed objects with a live registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every Object joins a live registry when constructed and leaves it when destroyed; Destroy
    /// queues the object for the loop's end-of-frame pass, and Instantiate rebuilds a GameObject
    /// tree, then copies component fields by reflection, remapping references inside the copied
    /// tree.
    /// </summary>
    public class Object
    {
        static int nextId;
        internal static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        internal int id;
        internal bool destroyed;
        string nm = "";

        public Object() { id = ++nextId; live[id] = this; }

        public virtual string name { get => nm; set => nm = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool na = !a, nb = !b;
            return na || nb ? na && nb : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o == null && !this;
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineLoop.pendingDestroy.Add((Time.time + Math.Max(0f, t), obj));
        }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing, since there are no scenes here; Unity keeps the target alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { destroyed = true; live.Remove(id); }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.Values.OfType<T>().Where(o => o && (!(o is Component c) || c.gameObject.activeInHierarchy) && !(o is GameObject g && !g.activeInHierarchy)).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, (position, rotation));

        static T Clone<T>(T original, Transform parent, bool stays, (Vector3 p, Quaternion r)? pose) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)MemberwiseCloneOf(original);
                copy.id = ++nextId; live[copy.id] = copy;
                foreach (var f in Fields(copy.GetType(), typeof(Object), true))
                {
                    var v = CopyValue(f.GetValue(copy), null);
                    if (v != Skip) f.SetValue(copy, v);
                }
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = BuildCopy(srcGo, map);
            root.activeSelfF = false;
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component oc && !(oc is Transform)) CopyFields(oc, (Component)kv.Value, map);
            // With worldPositionStays the copy takes the source's world position and rotation but
            // its local scale, whereas Unity also keeps the world scale.
            Transform st = srcGo.transform, rt = root.transform;
            if (pose.HasValue) { rt.SetParent(parent, false); rt.position = pose.Value.p; rt.rotation = pose.Value.r; }
            else if (stays) { rt.SetParent(parent, false); rt.position = st.position; rt.rotation = st.rotation; }
            else rt.SetParent(parent, false);
            root.SetActive(srcGo.activeSelf);
            return (T)map[original];
        }

        static object MemberwiseCloneOf(object o) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

        static GameObject BuildCopy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag };
            map[src] = go;
            Transform s = src.transform, t = go.transform;
            map[s] = t;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (var c in src.comps)
                if (!(c is Transform) && !c.destroyed) map[c] = go.AddComponentRaw(c.GetType());
            foreach (var ch in s.children)
            {
                var cg = BuildCopy(ch.gameObject, map);
                cg.transform.SetParent(t, false);
            }
            go.activeSelfF = src.activeSelfF;
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabledF = sb.enabledF;
            bool engine = !(src is MonoBehaviour);
            foreach (var f in Fields(src.GetType(), engine ? typeof(Component) : typeof(MonoBehaviour), engine))
            {
                var v = CopyValue(f.GetValue(src), map);
                if (v != Skip) f.SetValue(dst, v);
            }
        }

        static readonly Dictionary<(Type, Type, bool), FieldInfo[]> fieldCache = new Dictionary<(Type, Type, bool), FieldInfo[]>();
        static FieldInfo[] Fields(Type t, Type stop, bool all)
        {
            if (fieldCache.TryGetValue((t, stop, all), out var r)) return r;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && b != stop && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (all || f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                        l.Add(f);
            return fieldCache[(t, stop, all)] = l.ToArray();
        }

        static readonly object Skip = new object();
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            if (plain.TryGetValue(t, out var p)) return p;
            plain[t] = false;
            return plain[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
        }
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth = 0)
        {
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (Plain(t) || depth > 8) return v;
            if (v is Delegate) return Skip;
            if (t.IsArray)
            {
                var a = (Array)v;
                var e = t.GetElementType();
                if (Plain(e)) return a.Clone();
                var n = Array.CreateInstance(e, a.Length);
                for (int i = 0; i < a.Length; i++) { var x = CopyValue(a.GetValue(i), map, depth + 1); n.SetValue(x == Skip ? null : x, i); }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) { var y = CopyValue(x, map, depth + 1); n.Add(y == Skip ? null : y); }
                return n;
            }
            if (!t.IsValueType && (t.Assembly == typeof(object).Assembly || !t.IsDefined(typeof(SerializableAttribute), false))) return Skip;
            if (t.Assembly == typeof(object).Assembly) return v;
            var c = t.IsValueType ? v : MemberwiseCloneOf(v);
            foreach (var f in Fields(t, null, true))
            {
                var fv = f.GetValue(c);
                if (fv == null || Plain(f.FieldType)) continue;
                var y = CopyValue(fv, map, depth + 1);
                f.SetValue(c, y == Skip ? null : y);
            }
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Of(type).Call(so, Messages.Awake);
            Messages.Of(type).Call(so, Messages.OnEnable);
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.Values.OfType<T>().Where(o => o).ToArray();
    }

    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
