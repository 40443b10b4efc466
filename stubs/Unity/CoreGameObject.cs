// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour: component lists, activation and the script messages found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Components sit in a per-object list that starts with the Transform, and each activation
    /// change, addition or destroy runs Sync or Kill, which call Awake, OnEnable, OnDisable and
    /// OnDestroy by reflection.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeSelfF = true;
        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity rejects a tag that is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelfF = active;
            transform = new Transform();
            transform.go = this;
            comps.Add(transform);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
        public bool activeSelf => activeSelfF;
        public bool activeInHierarchy => activeSelfF && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfF) return;
            bool before = activeInHierarchy;
            activeSelfF = value;
            if (before != activeInHierarchy) SyncTree(transform);
        }
        internal static void SyncTree(Transform t)
        {
            foreach (var c in t.gameObject.comps.ToArray()) c.Sync();
            foreach (var ch in t.children.ToArray()) SyncTree(ch);
        }

        internal Component AddComponentRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            EngineLoop.Register(c);
            return c;
        }
        public Component AddComponent(Type componentType)
        {
            var c = AddComponentRaw(componentType);
            c.Sync();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(transform, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> l)
        {
            l.AddRange(t.gameObject.comps.OfType<T>());
            foreach (var ch in t.children)
                if (inactive || ch.gameObject.activeSelfF) Collect(ch, inactive, l);
        }
        public T GetComponentInParent<T>()
        {
            // Ancestors are searched whether active or not, while Unity's GetComponentInParent
            // without includeInactive skips inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            activeSelfF = false;
            if (wasActive) foreach (var c in comps.ToArray()) c.Sync();
            foreach (var c in comps.ToArray()) c.Kill();
            transform.SetParent(null, false);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, on, started;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal virtual bool WantsOn => go.activeInHierarchy;
        internal void Sync()
        {
            if (destroyed || go == null) return;
            var m = Messages.Of(GetType());
            if (!awoken && go.activeInHierarchy) { awoken = true; m.Call(this, Messages.Awake); }
            if (destroyed) return;
            bool want = WantsOn;
            if (want && !on) { on = true; m.Call(this, Messages.OnEnable); }
            else if (!want && on) { on = false; m.Call(this, Messages.OnDisable); }
        }
        internal void Kill()
        {
            if (destroyed) return;
            if (on) { on = false; Messages.Of(GetType()).Call(this, Messages.OnDisable); }
            if (destroyed) return;
            if (awoken) Messages.Of(GetType()).Call(this, Messages.OnDestroy);
            go.comps.Remove(this);
            EngineLoop.Unregister(this);
            base.DestroyNow();
        }
        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here; Unity refuses it and logs an error.
            if (this is Transform) return;
            Kill();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledF = true;
        public bool enabled { get => enabledF; set { if (enabledF == value) return; enabledF = value; Sync(); } }
        internal override bool WantsOn => enabledF && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    internal sealed class Messages
    {
        internal const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;
        static readonly string[] names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        readonly MethodInfo[] methods = new MethodInfo[names.Length];
        internal int order;
        internal bool ticks;

        internal static Messages Of(Type t)
        {
            if (cache.TryGetValue(t, out var m)) return m;
            m = new Messages();
            for (int i = 0; i < names.Length; i++)
                for (var b = t; b != null && b != typeof(Component) && b != typeof(ScriptableObject) && m.methods[i] == null; b = b.BaseType)
                    m.methods[i] = b.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            m.order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            m.ticks = m.methods[Start] != null || m.methods[FixedUpdate] != null || m.methods[Update] != null || m.methods[LateUpdate] != null;
            return cache[t] = m;
        }
        internal void Call(object target, int i)
        {
            var mi = methods[i];
            if (mi == null) return;
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
