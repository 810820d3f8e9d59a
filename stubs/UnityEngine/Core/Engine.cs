// Stand-in for the part of Unity's engine that drives scripts (Unity itself is not available here): the
// object registry, MonoBehaviour's order (Awake and OnEnable when added to an active object, Start before
// the first Update, Update/LateUpdate each frame, coroutines, Invoke, OnDisable, OnDestroy), Instantiate's
// copy of an object tree, deferred Destroy, and Engine.RunFrames, the one entry a host program calls to run
// frames and advance Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly HashSet<Object> awoken = new HashSet<Object>();
        static readonly HashSet<Object> enabledCalled = new HashSet<Object>();
        static readonly HashSet<Object> started = new HashSet<Object>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Invocation> invocations = new List<Invocation>();

        /// <summary>Frames run so far by <see cref="RunFrames"/>.</summary>
        public static int Frames => Time.frameCount;

        internal static void Register(GameObject g) => objects.Add(g);
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(g => !g.destroyed).ToList();

        internal static string PathOf(GameObject g)
        {
            var s = g.name;
            for (var t = g.transform.parent; t != null; t = t.parent) s = t.gameObject.name + "/" + s;
            return "/" + s;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (var g in AllObjects())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) { yield return g; continue; }
                foreach (var c in g.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- lifecycle ----

        static void Call(Object target, string method)
        {
            var m = FindMethod(target.GetType(), method, Type.EmptyTypes);
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        internal static MethodInfo FindMethod(Type t, string name, Type[] args)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
            {
                var m = t.GetMethod(name, AnyInstance | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Awake(ScriptableObject o)
        {
            Call(o, "Awake");
            Call(o, "OnEnable");
        }

        static bool Live(Component c) => !c.destroyed && c.owner != null && c.owner.activeInHierarchy && (!(c is Behaviour b) || b.enabled);

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb) || !c.owner.activeInHierarchy) return;
            Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (awoken.Add(mb)) Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled && mb.owner.activeInHierarchy && enabledCalled.Add(mb)) Call(mb, "OnEnable");
        }

        static void Sleep(MonoBehaviour mb)
        {
            if (enabledCalled.Remove(mb)) Call(mb, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || b.owner == null || !b.owner.activeInHierarchy) return;
            if (b.enabled) Wake(mb); else Sleep(mb);
        }

        internal static void ActiveChanged(GameObject g, bool wasActive)
        {
            bool now = g.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var c in TreeComponents(g).ToList())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (now && mb.owner.activeInHierarchy) Wake(mb);
                else if (!now)
                {
                    Sleep(mb);
                    routines.RemoveAll(r => r.Owner == mb);
                }
            }
        }

        static IEnumerable<Component> TreeComponents(GameObject g)
        {
            foreach (var c in g.components.ToArray()) yield return c;
            foreach (Transform child in g.transform.Children.ToArray())
                foreach (var c in TreeComponents(child.gameObject)) yield return c;
        }

        internal static void SendMessage(GameObject g, string method, object value)
        {
            foreach (var c in g.components.ToArray())
            {
                if (!(c is MonoBehaviour)) continue;
                var m = value == null ? FindMethod(c.GetType(), method, Type.EmptyTypes) : null;
                object[] args = null;
                if (m == null)
                {
                    for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                        m = t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == 1);
                    args = new[] { value };
                }
                m?.Invoke(c, args);
            }
        }

        // ---- destruction ----

        internal static void Destroy(Object obj, float delay)
        {
            if (obj is null || obj.destroyed) return;
            pendingDestroy.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in Enumerable.Reverse(g.components.ToArray())) DestroyComponent(c);
                g.transform.parent?.Children.Remove(g.transform);
                g.destroyed = true;
                objects.Remove(g);
                return;
            }
            if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            if (obj is Component comp) { DestroyComponent(comp); comp.owner?.components.Remove(comp); return; }
            Call(obj, "OnDisable");
            Call(obj, "OnDestroy");
            obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Sleep(mb);
                if (awoken.Remove(mb)) Call(mb, "OnDestroy");
                routines.RemoveAll(r => r.Owner == mb);
                invocations.RemoveAll(i => i.Owner == mb);
                started.Remove(mb);
            }
            c.destroyed = true;
        }

        static void FlushDestroys(bool all)
        {
            var due = pendingDestroy.Where(p => all || p.at <= Time.time).ToList();
            foreach (var p in due) pendingDestroy.Remove(p);
            foreach (var p in due) DestroyNow(p.obj);
        }

        // ---- cloning (Instantiate) ----

        internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation, bool worldPositionStays = false)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original is GameObject g0 ? g0 : (original as Component)?.owner;
            if (srcRoot == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(srcRoot, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);

            copy.name = srcRoot.name + "(Clone)";
            var t = copy.transform;
            var st = srcRoot.transform;
            if (setPose)
            {
                t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
                t.localScale = st.localScale;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.lossyScale;
                    t.SetParent(parent, true);
                }
                else
                {
                    t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
                    t.SetParent(parent, false);
                }
            }
            else
            {
                t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.localScale;
            }
            if (copy.activeInHierarchy)
                foreach (var c in TreeComponents(copy).ToList())
                    if (c is MonoBehaviour mb && mb.owner.activeInHierarchy) Wake(mb);
            return original is GameObject ? copy : (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.tag = src.tag;
            dst.layer = src.layer;
            dst.hideFlags = src.hideFlags;
            if (!src.activeSelf) dst.SetActive(false);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.owner = dst;
                nc.name = dst.name;
                dst.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.Children)
            {
                var cd = CopyTree(child.gameObject, map);
                cd.transform.SetParent(dst.transform, false);
                cd.transform.localPosition = child.localPosition;
                cd.transform.localRotation = child.localRotation;
                cd.transform.localScale = child.localScale;
            }
            return dst;
        }

        static readonly Assembly stubAssembly = typeof(Engine).Assembly;

        // Unity copies serialized fields: for the engine's own (stand-in) types every field, for script
        // types the public and [SerializeField] ones. References into the copied tree point at the copy.
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !(t.Assembly == stubAssembly)) continue;
                    if (!Serialized(f, t)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map, t.Assembly == stubAssembly));
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).SetEnabledSilently(sb.enabled);
        }

        static bool Serialized(FieldInfo f, Type owner)
        {
            if (owner.Assembly == stubAssembly) return true;
            if (f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.IsValueType) return true;
            return t.IsSerializable && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object Remap(object v, Dictionary<object, object> map, bool engineType)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map, engineType), i);
                return na;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var item in list) nl.Add(Remap(item, map, engineType));
                return nl;
            }
            if (engineType && !t.IsValueType && !t.IsSerializable) return v;
            if (t.IsValueType && (t.Namespace ?? "").StartsWith("UnityEngine")) return v;
            if (!t.IsSerializable) return engineType ? v : null;
            // a [Serializable] class or struct: copied by value, with its own fields remapped
            var copy = t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true);
            object boxed = copy;
            foreach (var f in t.GetFields(AnyInstance))
                f.SetValue(boxed, Remap(f.GetValue(v), map, engineType));
            return boxed;
        }

        static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            for (var t = original.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, CopyData(f.GetValue(original)));
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) Awake(so);
            return copy;
        }

        static object CopyData(object v)
        {
            if (v is Array a) return a.Clone();
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) nl.Add(x);
                return nl;
            }
            return v;
        }

        internal static void MakePrimitive(GameObject g, PrimitiveType type) => PrimitiveFactory?.Invoke(g, type);

        /// <summary>Set by the rendering stand-in: adds the mesh and collider of a primitive.</summary>
        public static Action<GameObject, PrimitiveType> PrimitiveFactory;

        // ---- coroutines and Invoke ----

        sealed class Routine
        {
            public MonoBehaviour Owner;
            public Coroutine Handle;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Waiting;
            public float WaitUntilTime;
            public bool EndOfFrame;
        }

        sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At, Repeat;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            if (e == null) return null;
            var r = new Routine { Owner = owner, Handle = new Coroutine() };
            r.Stack.Push(e);
            routines.Add(r);
            Step(r);
            return r.Handle;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c)
        {
            foreach (var r in routines.Where(r => r.Owner == owner && r.Handle == c).ToList()) Finish(r);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            foreach (var r in routines.Where(r => r.Owner == owner && r.Stack.Contains(e)).ToList()) Finish(r);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var r in routines.Where(r => r.Owner == owner).ToList()) Finish(r);
        }

        static void Finish(Routine r)
        {
            routines.Remove(r);
            r.Handle.done = true;
        }

        static bool Ready(Routine r)
        {
            switch (r.Waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= r.WaitUntilTime;
                case WaitForSecondsRealtime _: return Time.time >= r.WaitUntilTime;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Coroutine co: return co.done;
                default: return true;
            }
        }

        // Runs a routine until its next wait; returns when it waits or ends.
        static void Step(Routine r)
        {
            while (true)
            {
                if (r.Stack.Count == 0) { Finish(r); return; }
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(r); return; }
                if (!routines.Contains(r)) return;
                if (!more) { r.Stack.Pop(); continue; }
                var y = top.Current;
                r.EndOfFrame = false;
                switch (y)
                {
                    case WaitForSecondsRealtime w: r.Waiting = w; r.WaitUntilTime = Time.time + w.waitTime; return;
                    case CustomYieldInstruction c: if (!c.keepWaiting) continue; r.Waiting = c; return;
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case WaitForSeconds w: r.Waiting = w; r.WaitUntilTime = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: r.Waiting = null; r.EndOfFrame = true; return;
                    case AsyncOperation op: if (op.isDone) continue; r.Waiting = op; return;
                    case Coroutine co: if (co.done) continue; r.Waiting = co; return;
                    default: r.Waiting = null; return;
                }
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay, float repeat)
            => invocations.Add(new Invocation { Owner = owner, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method)
            => invocations.RemoveAll(i => i.Owner == owner && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => invocations.Any(i => i.Owner == owner && (method == null || i.Method == method));

        // ---- the frame loop ----

        static IEnumerable<MonoBehaviour> LiveBehaviours() =>
            AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().Where(Live).ToList();

        /// <summary>Runs <paramref name="count"/> frames of <paramref name="deltaTime"/> seconds each.</summary>
        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        static void Frame(float dt)
        {
            Time.Advance(dt);
            foreach (var mb in LiveBehaviours())
                if (Live(mb) && awoken.Contains(mb) && started.Add(mb)) Call(mb, "Start");
            foreach (var mb in LiveBehaviours()) if (Live(mb) && started.Contains(mb)) Call(mb, "Update");
            foreach (var inv in invocations.Where(i => i.At <= Time.time).ToList())
            {
                if (inv.Repeat > 0) inv.At += inv.Repeat; else invocations.Remove(inv);
                if (!inv.Owner.destroyed) FindMethod(inv.Owner.GetType(), inv.Method, Type.EmptyTypes)?.Invoke(inv.Owner, null);
            }
            foreach (var r in routines.ToList())
                if (routines.Contains(r) && !r.EndOfFrame && Ready(r)) Step(r);
            foreach (var mb in LiveBehaviours()) if (Live(mb) && started.Contains(mb)) Call(mb, "LateUpdate");
            foreach (var r in routines.Where(r => r.EndOfFrame).ToList())
                if (routines.Contains(r)) { r.EndOfFrame = false; Step(r); }
            FlushDestroys(false);
        }

        /// <summary>Destroys what is pending now, as the end of a frame would.</summary>
        public static void FlushPendingDestroys() => FlushDestroys(false);

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
