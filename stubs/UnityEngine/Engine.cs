// Stand-in for the Unity engine (UnityEngine): the player loop. Engine.Run advances time in fixed steps and runs
// the behaviours' messages, the rigidbodies, coroutines and deferred destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Component> s_components = new List<Component>();
        internal static readonly List<(float at, Object obj)> s_pendingDestroys = new List<(float, Object)>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Component c) => s_components.Add(c);
        internal static void Unregister(Component c) => s_components.Remove(c);

        /// <summary>Live components of a type on active objects, in creation order.</summary>
        public static IEnumerable<T> All<T>() => s_components.Where(c => !c.m_destroyed && c.gameObject.activeInHierarchy).OfType<T>();

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (!mb.m_awake) Awaken(mb);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            mb.m_awake = true;
            Call(mb, "Awake");
        }

        internal static void Call(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {type.Name}.{message}: {e.InnerException}"); }
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour mb in s_components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.m_destroyed || !mb.m_awake || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.m_started) { mb.m_started = true; Call(mb, "Start"); }
                if (!mb.m_destroyed) Call(mb, message);
            }
        }

        /// <summary>Lets the given seconds pass, one fixed step (Time.fixedDeltaTime) at a time.</summary>
        public static void Run(float seconds)
        {
            int steps = Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < steps; i++) Step();
        }

        /// <summary>
        /// Each step is one whole frame with exactly one FixedUpdate before Update, whereas Unity
        /// may run no fixed step or several in one rendered frame.
        /// </summary>
        private static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            Each("FixedUpdate");
            foreach (Rigidbody body in All<Rigidbody>().ToList())
                if (!body.isKinematic) body.Integrate(Time.fixedDeltaTime);
            Each("Update");
            // A coroutine resumes once per step whatever it yielded, so a yielded wait of any
            // length lasts one step here, unlike Unity.
            foreach (Coroutine co in s_coroutines.ToList())
                if (co.Owner == null || !co.Routine.MoveNext()) s_coroutines.Remove(co);
            Each("LateUpdate");
            foreach (var pending in s_pendingDestroys.Where(p => p.at <= Time.time).ToList())
            {
                s_pendingDestroys.Remove(pending);
                pending.obj.DestroyNow();
            }
        }
    }
}
