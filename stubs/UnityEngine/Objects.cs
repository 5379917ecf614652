// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms and their life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        internal bool m_destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object obj ? this == obj : o is null && this == null;
        public override int GetHashCode() => _id;
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float delay)
        {
            if (obj is not null) Engine.s_pendingDestroys.Add((Time.time + delay, obj));
        }

        public static void DestroyImmediate(Object obj) => obj?.DestroyNow();
        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyNow() => m_destroyed = true;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, position, rotation, true);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, default, default, false);

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, true, default, default, false);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        internal GameObject(string name, Transform t) { this.name = name; transform = t; Attach(t); }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
        }

        internal IReadOnlyList<Component> Components => _components;
        internal void Detach(Component c) => _components.Remove(c);

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Turning the object off calls nothing here, whereas Unity calls OnDisable on its enabled
        /// behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Engine.Register(c);
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Awaken(mb);
            return c;
        }

        public T GetComponent<T>() => _components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject._components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in t.Children) Collect(child, includeInactive, list);
        }

        internal void SetActiveSilently(bool value) => _active = value;

        private bool _destroying;

        // Every OnDestroy runs while the object is still whole; then all of it is gone.
        internal override void DestroyNow()
        {
            if (_destroying) return;
            _destroying = true;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in _components.ToList()) c.CallOnDestroy();
            foreach (Component c in _components) { c.m_destroyed = true; Engine.Unregister(c); }
            transform.SetParentSilently(null);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void CallOnDestroy()
        {
            if (!m_destroyed && this is MonoBehaviour mb && mb.m_awake) Engine.Call(mb, "OnDestroy");
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) { gameObject.DestroyNow(); return; }
            CallOnDestroy();
            base.DestroyNow();
            Engine.Unregister(this);
            gameObject.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: changing it runs no OnEnable or OnDisable, as it would in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awake, m_started;

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive object; this stub has no such check
        /// and starts it anyway, running it to its first yield at once.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Routine = routine, Owner = this };
            if (routine.MoveNext()) Engine.s_coroutines.Add(co);
            return co;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal IReadOnlyList<Transform> Children => _children;
        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        /// <summary>
        /// Only direct children whose name matches exactly are found; unlike Unity, a path with
        /// slashes is not followed.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 inv = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return _parent is null ? inv : inv * _parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        internal void SetParentSilently(Transform p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            _parent?._children.Add(this);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            SetParentSilently(p is null || p.m_destroyed ? null : p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = _parent is null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (gameObject is not null && gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Fixed here, and unlike Unity it cannot be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        /// <summary>
        /// A constant 0.02 here, equal to the fixed step, whereas Unity's deltaTime is the measured
        /// time of each frame.
        /// </summary>
        public static float deltaTime => 0.02f;
    }

    /// <summary>Copies a hierarchy the way Instantiate does: public and [SerializeField] fields are copied,
    /// references inside the copied hierarchy are pointed at the copies, and the rest starts fresh.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3 pos, Quaternion rot, bool place)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && pair.Key is not Transform)
                    CopyFields(c, pair.Value, map);
            Transform t = copy.transform;
            if (parent is not null)
            {
                t.SetParentSilently(parent);
                if (worldPositionStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            }
            if (place) { t.position = pos; t.rotation = rot; }
            Engine.Wake(copy);
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var t = new Transform
            {
                localPosition = src.transform.localPosition,
                localRotation = src.transform.localRotation,
                localScale = src.transform.localScale,
            };
            var go = new GameObject(src.name, t) { layer = src.layer };
            if (!src.activeSelf) go.SetActiveSilently(false);
            map[src] = go;
            map[src.transform] = t;
            foreach (Component c in src.Components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                Engine.Register(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParentSilently(t);
            return go;
        }

        // Unity's rule: public or [SerializeField] fields; the stand-ins' own properties count too.
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField)) || (type.Assembly == typeof(Object).Assembly && f.Name.StartsWith("<")))
                        && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                // Delegates are shared with the original here; Unity does not serialize delegate
                // fields, so a real clone would not get them.
                case string or Delegate: return v;
            }
            Type type = v.GetType();
            if (type.IsValueType) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map), i);
                return na;
            }
            if (v is IList list && type.IsGenericType)
            {
                var nl = (IList)Activator.CreateInstance(type);
                map[v] = nl;
                foreach (object item in list) nl.Add(CopyValue(item, map));
                return nl;
            }
            // A reference type that is neither a list nor [Serializable] is shared with the
            // original here, whereas Unity does not copy such fields and the clone keeps the value
            // its own constructor gave.
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return v;
            object copy = Activator.CreateInstance(type, true);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }
}
