// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, attributes and logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_next;
        internal int _id;
        internal bool _destroyed;
        string _name = "";

        public Object() { _id = NextId(); }
        internal static int NextId() => ++s_next;
        internal static bool Alive(Object o) => o is not null && !o._destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool x = Alive(a), y = Alive(b);
            return x && y ? ReferenceEquals(a, b) : x == y;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Clone(original, parent, false, true, position, rotation);

        // Unlike Unity (end of frame), Destroy takes effect immediately.
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject g) g.Kill();
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c) c.Kill();
            else obj._destroyed = true;
        }

        // Nothing to do here: there are no scene loads.
        public static void DontDestroyOnLoad(Object target) { }

        // Live objects/components on GameObjects active in the hierarchy (inactive ones are excluded).
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var r = new List<T>();
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (!g.activeInHierarchy) continue;
                if (g is T gt) r.Add(gt);
                else r.AddRange(g._comps.OfType<T>());
            }
            if (sortMode == FindObjectsSortMode.InstanceID) r.Sort((a, b) => a._id.CompareTo(b._id));
            return r.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _comps = new List<Component>();
        internal bool _active = true, _dying;
        readonly Transform _t;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _t = new Transform();
            Add(_t);
            All.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _t;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => _active && !_destroyed && (_t._parent is null || _t._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _t;
            var c = (Component)Activator.CreateInstance(type, true);
            Add(c);
            if (c is MonoBehaviour) Wake(this);
            return c;
        }

        internal void Add(Component c)
        {
            c._go = this;
            _comps.Add(c);
            if (c is MonoBehaviour m) EngineLoop.Behaviours.Add(m);
        }

        // Awake for behaviours not yet awoken, on this object and its children, when active in the hierarchy.
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (Component c in g._comps.ToArray())
                if (c is MonoBehaviour m && !m._awoken && !m._destroyed && g.activeInHierarchy)
                {
                    m._awoken = true;
                    EngineLoop.Call(m, EngineLoop.Hook.Awake);
                }
            foreach (Transform ch in g._t._children.ToArray()) Wake(ch.gameObject);
        }

        internal void Kill()
        {
            if (_dying) return;
            _dying = true;
            foreach (Component c in _comps.ToArray()) (c as MonoBehaviour)?.Die();
            foreach (Transform ch in _t._children.ToArray()) ch.gameObject.Kill();
            foreach (Component c in _comps) c._destroyed = true;
            _comps.Clear();
            _t.Attach(null);
            _destroyed = true;
            All.Remove(this);
        }

        public Component GetComponent(Type type) => _comps.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public T GetComponent<T>() => GetComponent(typeof(T)) is T r ? r : default;
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(l, includeInactive);
            return l.ToArray();
        }
        void Collect<T>(List<T> l, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            l.AddRange(_comps.OfType<T>());
            foreach (Transform ch in _t._children) ch.gameObject.Collect(l, inactive);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name; set { if (_go is not null) _go.name = value; } }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);

        internal void Kill()
        {
            (this as MonoBehaviour)?.Die();
            _destroyed = true;
            _go?._comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag; Unity also calls OnEnable or OnDisable on the
        /// behaviour when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && _go is not null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _dying;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => EngineLoop.Schedule(this, methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => EngineLoop.Cancel(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.Pending(this, methodName);

        // OnDestroy only for behaviours that had Awake, and only once.
        internal void Die()
        {
            if (_dying) return;
            _dying = true;
            if (_awoken) EngineLoop.Call(this, EngineLoop.Hook.OnDestroy);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public static class Debug
    {
        /// <summary>
        /// Writes to the process's standard error stream, whereas Unity sends the message to its
        /// own console and log.
        /// </summary>
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
