// Stand-in for Unity's player loop and Time: the host ticks it; one fixed step, one frame, then the end-of-frame destroys.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only when the host calls Tick or Run, and each tick is one fixed step long, not a
    /// real-time frame as in Unity.
    /// </summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Fixed at 1/60 and read-only; Unity's value defaults to 0.02 and can be set.
        /// </summary>
        public static float fixedDeltaTime { get; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Always 1 and read-only, unlike Unity's settable timeScale.
        /// </summary>
        public static float timeScale { get; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class EngineLoop
    {
        static readonly List<Component> ticking = new List<Component>();
        internal static readonly List<(float at, Object obj)> pendingDestroy = new List<(float, Object)>();

        static readonly Comparer<Component> order = Comparer<Component>.Create((a, b) =>
        {
            int c = Messages.Of(a.GetType()).order.CompareTo(Messages.Of(b.GetType()).order);
            return c != 0 ? c : a.id.CompareTo(b.id);
        });
        internal static void Register(Component c)
        {
            if (!Messages.Of(c.GetType()).ticks) return;
            int i = ticking.BinarySearch(c, order);
            ticking.Insert(i < 0 ? ~i : i, c);
        }
        internal static void Unregister(Component c)
        {
            int i = ticking.BinarySearch(c, order);
            if (i >= 0) ticking.RemoveAt(i);
        }

        static void Phase(int message)
        {
            var snap = ticking.ToArray();
            foreach (var c in snap)
                if (c.on && !c.started && !c.destroyed) { c.started = true; Messages.Of(c.GetType()).Call(c, Messages.Start); }
            foreach (var c in snap)
                if (c.on && c.started && !c.destroyed) Messages.Of(c.GetType()).Call(c, message);
        }

        public static void Tick()
        {
            float dt = Time.fixedDeltaTime, sdt = dt * Time.timeScale, frame = Time.time + sdt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            while (sdt > 0f && Time.fixedTime + dt <= frame + dt * 1e-3f)
            {
                Time.fixedTime += dt;
                Time.time = Time.fixedTime;
                Time.deltaTime = dt;
                Phase(Messages.FixedUpdate);
            }
            Time.time = frame;
            Time.deltaTime = sdt;
            Phase(Messages.Update);
            Phase(Messages.LateUpdate);
            var due = pendingDestroy.FindAll(p => p.at <= Time.time);
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) if (p.obj) p.obj.DestroyNow();
        }

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / Time.fixedDeltaTime - 1e-4);
            for (int i = 0; i < n; i++) Tick();
        }
    }
}
