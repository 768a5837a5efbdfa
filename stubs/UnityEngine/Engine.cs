// Stand-in for Unity's player loop (stand-in only: Engine.Frame and Engine.Reset), with coroutines, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Frame advances Time, gives new behaviours Start, runs fixed steps from accumulated time,
    /// then Update, waiting coroutines, the Ticked hooks and LateUpdate, and last ends objects
    /// whose destroy delay is due. UpdateState and Refresh send Awake, OnEnable and OnDisable as
    /// activity changes. DestroyNow ends objects at once and only marks them dead. Sweep, run at
    /// the end of a frame in which something died, then drops dead entries from the shared lists.
    /// Clone copies a GameObject tree and points references inside it at the copies through a map
    /// from originals to copies.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        internal static readonly List<Object> Kept = new List<Object>();
        // Per-frame hooks of the other areas (playables, audio).
        internal static event Action<float, float> Ticked;
        internal static event Action Cleared;

        // Runs one frame of the given length: Start, FixedUpdate, Update, coroutines, animation, LateUpdate, destroys.
        public static void Frame(float seconds)
        {
            Time.Advance(seconds);
            foreach (var b in Behaviours.ToArray())
                if (!b._started && b._awoken && b.isActiveAndEnabled)
                {
                    b._started = true;
                    if (Call(b, Table(b).Start, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            Time._fixedLeft += Time.deltaTime;
            while (Time._fixedLeft >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                Time._fixedLeft -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Each(t => t.FixedUpdate, "FixedUpdate");
                Time.inFixedTimeStep = false;
            }
            Each(t => t.Update, "Update");
            foreach (var c in Routines.ToArray())
                if (!c._done && c._owner && c._owner._go.activeInHierarchy) Step(c);
            Routines.RemoveAll(c => c._done || !c._owner);
            Ticked?.Invoke(Time.deltaTime, Time.unscaledDeltaTime);
            Each(t => t.LateUpdate, "LateUpdate");
            for (int guard = 0; guard < 100; guard++)
            {
                var due = Pending.Where(p => p.at <= Time.time).ToList();
                if (due.Count == 0) break;
                Pending.RemoveAll(p => p.at <= Time.time);
                foreach (var p in due) DestroyNow(p.obj);
            }
            if (_deaths > 0) Sweep();
        }

        // Ends every object (OnDisable and OnDestroy run) and clears the loop, the registry and the clock.
        public static void Reset()
        {
            foreach (var g in Object.All.OfType<GameObject>().Where(g => !g._dead && g._transform._parent is null).ToArray()) DestroyNow(g);
            foreach (var o in Object.All.ToArray()) DestroyNow(o);
            Behaviours.Clear(); Routines.Clear(); Pending.Clear(); Kept.Clear();
            Object.All.Clear();
            RenderTexture.active = null;
            Physics.All.Clear();
            Cleared?.Invoke();
            Time.Reset();
        }

        private static int _deaths;
        private static void Sweep()
        {
            _deaths = 0;
            Object.All.RemoveAll(o => o._dead);
            Behaviours.RemoveAll(b => b._dead);
            Physics.All.RemoveAll(c => c._dead);
            Kept.RemoveAll(o => o._dead);
        }

        // The per-frame messages of a type, found once.
        internal sealed class Messages { public MethodInfo Start, FixedUpdate, Update, LateUpdate; }
        private static readonly Dictionary<Type, Messages> Tables = new Dictionary<Type, Messages>();
        private static Messages Table(MonoBehaviour b)
        {
            if (b._messages != null) return b._messages;
            var t = b.GetType();
            if (!Tables.TryGetValue(t, out var m))
                Tables[t] = m = new Messages { Start = Find(t, "Start"), FixedUpdate = Find(t, "FixedUpdate"), Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate") };
            return b._messages = m;
        }
        private static void Each(Func<Messages, MethodInfo> message, string name)
        {
            foreach (var b in Behaviours.ToArray())
            {
                var m = message(Table(b));
                if (m != null && b._started && b.isActiveAndEnabled) Call(b, m, name);
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }

        // Sends a message found by name; an exception is written to standard error and goes no further.
        internal static object Message(Object target, string name) => Call(target, Find(target.GetType(), name), name);
        /// <summary>
        /// Unity logs such an exception through its own log and carries on; here it is written
        /// straight to standard error instead.
        /// </summary>
        private static object Call(Object target, MethodInfo m, string name)
        {
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(target, name, e.InnerException ?? e); }
            catch (Exception e) { Report(target, name, e); }
            return null;
        }
        internal static void Report(object target, string message, Exception e) =>
            Console.Error.WriteLine($"Exception in {target.GetType().Name}.{message}: {e}");

        // Brings one behaviour in line with its object's activity: Awake once, then OnEnable or OnDisable.
        internal static void UpdateState(MonoBehaviour b)
        {
            if (b._dead || b._go is null) return;
            bool active = b._go.activeInHierarchy;
            if (active && !b._awoken)
            {
                b._awoken = true;
                Message(b, "Awake");
                if (b._dead) return;
                active = b._go.activeInHierarchy;
            }
            bool on = active && b._enabled && b._awoken;
            if (on && !b._onEnabled) { b._onEnabled = true; Message(b, "OnEnable"); }
            else if (!on && b._onEnabled) { b._onEnabled = false; Message(b, "OnDisable"); }
            if (!active) foreach (var c in Routines) if (c._owner == (object)b) c._done = true;
        }
        internal static void Refresh(GameObject go)
        {
            foreach (var c in go.Down(true).ToList()) if (c is MonoBehaviour b) UpdateState(b);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o._dead) return;
            _deaths++;
            switch (o)
            {
                case GameObject g:
                    foreach (var child in g._transform._children.ToArray()) DestroyNow(child._go);
                    foreach (var c in g._components.ToArray()) End(c);
                    foreach (var c in g._components) c._dead = true;
                    g._transform._parent?._children.Remove(g._transform);
                    g._dead = true;
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the transform component is not permitted. Destroy the GameObject '{t.name}' instead.");
                    break;
                case Component c:
                    End(c);
                    c._dead = true;
                    c._go?._components.Remove(c);
                    break;
                case ScriptableObject so:
                    Message(so, "OnDisable");
                    Message(so, "OnDestroy");
                    so._dead = true;
                    break;
                default:
                    o._dead = true;
                    break;
            }
        }
        private static void End(Component c)
        {
            if (c is not MonoBehaviour b || b._dead) return;
            if (b._onEnabled) { b._onEnabled = false; Message(b, "OnDisable"); }
            if (b._awoken) Message(b, "OnDestroy");
            foreach (var r in Routines) if (r._owner == (object)b) r._done = true;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            Routines.Add(c);
            Step(c);
            return c;
        }

        // Runs a coroutine until it waits; what it yields says what it waits for.
        private static void Step(Coroutine c)
        {
            while (!c._done)
            {
                if (Time.frameCount < c._frame) return;
                if (c._waitTime >= 0f && (c._realtime ? Time.unscaledTime : Time.time) < c._waitTime) return;
                if (c._waitOn is Coroutine w0 && !w0._done) return;
                if (c._waitOn is AsyncOperation w1 && !w1.isDone) return;
                c._waitTime = -1f; c._waitOn = null;
                var top = c._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    var n = top.GetType().Name;
                    Report(c._owner, n.StartsWith("<") && n.IndexOf('>') > 1 ? n.Substring(1, n.IndexOf('>') - 1) : n, e);
                    c._done = true;
                    return;
                }
                if (!more)
                {
                    c._stack.Pop();
                    if (c._stack.Count == 0) c._done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: c._waitTime = Time.time + w.m_Seconds; c._realtime = false; c._frame = Time.frameCount + 1; return;
                    case WaitForSecondsRealtime w: c._waitTime = Time.unscaledTime + w.waitTime; c._realtime = true; c._frame = Time.frameCount + 1; return;
                    case Coroutine inner: c._waitOn = inner; if (!inner._done) return; continue;
                    case AsyncOperation op: c._waitOn = op; c._frame = Time.frameCount + 1; return;
                    case IEnumerator nested: c._stack.Push(nested); continue;
                    default: c._frame = Time.frameCount + 1; return;
                }
            }
        }

        // Instantiate: a deep copy of a GameObject tree, or a shallow copy of any other object.
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original._dead) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = original.CloneAsset();
                if (copy is ScriptableObject so) { Message(so, "Awake"); Message(so, "OnEnable"); }
                return copy;
            }
            var src = original as GameObject ?? ((Component)original)._go;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            foreach (var pair in map)
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            root.name = src.name + "(Clone)";
            var t = root._transform;
            Vector3 wp = src._transform.position; Quaternion wr = src._transform.rotation;
            if (parent is not null) t.Link(parent);
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (parent is null || worldSpace) { t.position = wp; t.rotation = wr; }
            Refresh(root);
            return map[original];
        }
        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var st = src._transform;
            var go = new GameObject(src.name, (Transform)Activator.CreateInstance(st.GetType(), true))
            { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, _activeSelf = src._activeSelf };
            var t = go._transform;
            t._lp = st._lp; t._lr = st._lr; t._ls = st._ls;
            map[src] = go; map[st] = t;
            foreach (var c in src._components)
            {
                if (c is Transform || c._dead) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.hideFlags = c.hideFlags;
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in st._children) CopyTree(child._go, map)._transform.Link(t);
            return go;
        }

        private static readonly Assembly Self = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly object Skip = new object();

        // The fields Unity would serialize: public or [SerializeField] ones of serializable types; all but readonly and [NonSerialized] ones for the engine's own types.
        private static FieldInfo[] Fields(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform)
                 && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if ((t.Assembly == Self || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))
                        list.Add(f);
                }
            return FieldCache[type] = list.ToArray();
        }
        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Assembly == Self);
        }
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b) ((Behaviour)dst)._enabled = b._enabled;
            foreach (var f in Fields(src.GetType()))
            {
                var v = CopyValue(f.GetValue(src), map, 0);
                if (v != Skip) f.SetValue(dst, v);
            }
        }
        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (depth > 10 || !Serializable(t)) return Skip;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = CopyValue(a.GetValue(i), map, depth + 1); if (e != Skip) n.SetValue(e, i); }
                return n;
            }
            if (v is IList list)
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var item in list) { var e = CopyValue(item, map, depth + 1); n.Add(e == Skip ? null : e); }
                return n;
            }
            var fields = Fields(t);
            if (t.IsValueType && fields.All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum)) return v;
            object copy = t.IsValueType ? v : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            foreach (var f in fields)
            {
                var e = CopyValue(f.GetValue(v), map, depth + 1);
                if (e != Skip) f.SetValue(copy, e);
            }
            return copy;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) => m_Seconds = seconds; }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done, _realtime;
        internal int _frame;
        internal float _waitTime = -1f;
        internal object _waitOn;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;
        public float waitTime { get; set; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }
    public class AsyncOperation : YieldInstruction
    {
        internal bool _done;
        public bool isDone => _done;
        /// <summary>
        /// In Unity a handler added after the operation has finished is called at once; in this
        /// stub a late handler is never called, because Finish raises the event only when it runs.
        /// </summary>
        public event Action<AsyncOperation> completed;
        internal void Finish() { _done = true; completed?.Invoke(this); }
    }
}
