// Stand-in for Unity's object model: Object with its null rules, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Every live Object, assets included, in creation order; destroyed ones are swept out by the engine.
        internal static readonly List<Object> All = new List<Object>();
        private static int _nextId;
        internal int _id;
        [NonSerialized] internal bool _dead;
        private string _name = "";
        public HideFlags hideFlags;

        public Object() { _id = ++_nextId; All.Add(this); }
        public virtual string name { get => _name; set => _name = value ?? ""; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null || x._dead, yn = y is null || y._dead;
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => exists is not null && !exists._dead;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && _dead);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is not null && !obj._dead) Engine.Pending.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// Any live Object is added to Engine.Kept here, child or not. Unity applies this only to
        /// root GameObjects, or components on them, and logs a warning for anything else.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target) Engine.Kept.Add(target); }

        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Engine.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Engine.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        // A shallow copy with a new identity; assets that own arrays copy them in OnCloned.
        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            copy._dead = false;
            copy.name = name + "(Clone)";
            All.Add(copy);
            copy.OnCloned();
            return copy;
        }
        internal virtual void OnCloned() { }

        internal static bool Found(Object o, bool includeInactive) =>
            !o._dead && (o is not Component c || (c._go is not null && (includeInactive || c._go.activeInHierarchy)));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            All.OfType<T>().Where(o => Found(o, includeInactive) && !(o is GameObject g && !includeInactive && !g.activeInHierarchy)).ToArray();
    }

    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        private int _layer;
        private string _tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform transform) { this.name = name; Attach(transform); }
        internal void Attach(Component c)
        {
            c._go = this;
            if (c is Transform t) _transform = t;
            _components.Add(c);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// Physics.Live shifts 1 by this value, and C# masks an int shift count to five bits, so a
        /// layer of 32 tests the same mask bit as layer 0.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }
        /// <summary>
        /// Any string is stored and no tag is checked. Unity throws a UnityException when the tag
        /// is not defined in its tag list.
        /// </summary>
        public string tag { get => _tag; set => _tag = value; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (_dead) return false;
                for (var t = _transform; t is not null; t = t._parent) if (!t._go._activeSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (_activeSelf == value || _dead) return;
            _activeSelf = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) && _transform is not RectTransform)
            {
                // A RectTransform takes the plain Transform's place, with its placement, parent and children.
                Transform old = _transform, rt = new RectTransform();
                rt._go = this;
                rt._lp = old._lp; rt._lr = old._lr; rt._ls = old._ls;
                rt._parent = old._parent;
                if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
                rt._children.AddRange(old._children);
                foreach (var child in rt._children) child._parent = rt;
                _components[_components.IndexOf(old)] = _transform = rt;
                old._dead = true;
                return rt;
            }
            if (typeof(Transform).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"Can't add component '{componentType.Name}' to {name}");
                return null;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) Engine.UpdateState(mb);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in _components) if (c is T t && !c._dead) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._dead) return c; return null; }
        public T[] GetComponents<T>() => _components.Where(c => !c._dead).OfType<T>().ToArray();

        // This object and its descendants (depth first), or this and its ancestors.
        internal IEnumerable<Component> Down(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in _components.ToArray()) if (!c._dead) yield return c;
            foreach (var child in _transform._children.ToArray())
                foreach (var c in child._go.Down(includeInactive)) yield return c;
        }
        internal IEnumerable<Component> Up(bool includeInactive)
        {
            for (var t = _transform; t is not null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                    foreach (var c in t._go._components.ToArray()) if (!c._dead) yield return c;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Down(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Down(includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Up(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Up(includeInactive).OfType<T>().ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>().height = 2f; break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;
        public override string name { get => _go?.name ?? base.name; set { if (_go is not null) _go.name = value; else base.name = value; } }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb && _go is not null) Engine.UpdateState(mb); }
        }
        public bool isActiveAndEnabled => _enabled && !_dead && _go is not null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken, _onEnabled, _started;
        [NonSerialized] internal Engine.Messages _messages;
        public MonoBehaviour() { Engine.Behaviours.Add(this); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine gives null here without any message. Unity throws a
            // NullReferenceException for it.
            if (routine == null) return null;
            if (_go is null || !_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Engine.Start(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Message(so, "Awake");
            Engine.Message(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => !o._dead).ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        /// <summary>
        /// Unity also has a three-type constructor that fills m_Type2. None exists here, so m_Type2
        /// stays null unless it is set as a named argument.
        /// </summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
    }
}
