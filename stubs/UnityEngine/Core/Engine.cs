// Stand-in for the part of Unity's engine that drives scripts (Unity itself is not available here): the
// object registry, MonoBehaviour's order (Awake and OnEnable when added to an active object, Start before
// the first Update, FixedUpdate in fixed steps, Update/LateUpdate each frame, coroutines, OnDisable,
// OnDestroy), Instantiate's copy of an object tree, deferred Destroy, and Engine.RunFrames, the one entry a
// host program calls to run frames and advance Time.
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
        static readonly List<WeakReference<Object>> everything = new List<WeakReference<Object>>();
        static int nextId = 1, pruneAt = 1024, deadObjects;
        static readonly HashSet<Object> awoken = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly HashSet<Object> enabledCalled = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly HashSet<Object> started = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly List<Routine> routines = new List<Routine>();

        /// <summary>Frames run so far by <see cref="RunFrames"/>.</summary>
        public static int Frames => Time.frameCount;

        internal static void Register(GameObject g) { objects.Add(g); Structure++; }

        // Counts every change to which scripts are live (objects made, destroyed, activated, moved in the tree,
        // components added or enabled), so that a frame's list is made again only after one.
        internal static int Structure;
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(g => !g.destroyed).ToList();

        // Every object made (assets, prefabs and scene objects) for Resources.FindObjectsOfTypeAll. Unity keeps
        // an asset until it is destroyed or unloaded; here one that nothing refers to any more is let go.
        internal static void Track(Object o, ref int id)
        {
            id = nextId++;
            everything.Add(new WeakReference<Object>(o));
            if (everything.Count < pruneAt) return;
            everything.RemoveAll(w => !w.TryGetTarget(out var x) || x.destroyed);
            pruneAt = Math.Max(1024, everything.Count * 2);
        }

        internal static List<Object> AllLiveObjects()
        {
            var list = new List<Object>();
            foreach (var w in everything)
                if (w.TryGetTarget(out var o) && !o.destroyed) list.Add(o);
            return list;
        }

        /// <summary>
        /// Makes <paramref name="prefab"/> (and its tree) a prefab asset, as one loaded from the game's data: it
        /// stands in no scene (scene.IsValid() is false), is found only by Resources.FindObjectsOfTypeAll, and
        /// its scripts get no calls; Instantiate makes live copies of it. For the host's stand-ins.
        /// </summary>
        public static void MakePrefab(GameObject prefab)
        {
            bool was = prefab.activeInHierarchy;
            prefab.transform.SetParent(null, true);
            prefab.isAsset = true;
            ActiveChanged(prefab, was);
        }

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
                if (g.transform.root.gameObject.isAsset) continue;
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) { yield return g; continue; }
                foreach (var c in g.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)))
                foreach (var o in AllLiveObjects())
                    if (o is ScriptableObject && type.IsInstanceOfType(o)) yield return o;
        }

        // ---- lifecycle ----

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static void Call(Object target, string method)
        {
            var m = Message(target.GetType(), method);
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                // Any message that returns an IEnumerator is started as a coroutine here, Update
                // and LateUpdate included; Unity runs Start that way but reports an error for an
                // Update written as a coroutine.
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        static MethodInfo Message(Type t, string name)
        {
            if (!messages.TryGetValue((t, name), out var m)) messages[(t, name)] = m = FindMethod(t, name, Type.EmptyTypes);
            return m;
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

        // [DefaultExecutionOrder] orders scripts within each step of a frame.
        static int Order(MonoBehaviour mb)
        {
            var t = mb.GetType();
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Awake(ScriptableObject o)
        {
            if (awoken.Add(o)) Call(o, "Awake");
            if (!o.destroyed && enabledCalled.Add(o)) Call(o, "OnEnable");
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
            Structure++;
            bool now = g.activeInHierarchy;
            if (now == wasActive) return;
            var list = TreeComponents(g).OfType<MonoBehaviour>().ToList();
            foreach (var mb in now ? list.Where(m => m.owner.activeInHierarchy).OrderBy(Order).ToList() : list)
            {
                if (now) Wake(mb);
                else
                {
                    // Deactivating an object stops its scripts' coroutines.
                    Sleep(mb);
                    foreach (var r in routines.Where(r => r.Owner == mb).ToList()) Finish(r);
                }
            }
        }

        static IEnumerable<Component> TreeComponents(GameObject g)
        {
            foreach (var c in g.components.ToArray()) yield return c;
            foreach (Transform child in g.transform.Children.ToArray())
                foreach (var c in TreeComponents(child.gameObject)) yield return c;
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
            Structure++;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in Enumerable.Reverse(g.components.ToArray())) DestroyComponent(c);
                g.transform.parent?.Children.Remove(g.transform);
                g.destroyed = true;
                // Destroyed objects leave the list in batches (AllObjects skips them meanwhile).
                if (++deadObjects > 1024 && deadObjects > objects.Count / 2) { objects.RemoveAll(x => x.destroyed); deadObjects = 0; }
                return;
            }
            if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            if (obj is Component comp) { DestroyComponent(comp); comp.owner?.components.Remove(comp); return; }
            if (enabledCalled.Remove(obj)) Call(obj, "OnDisable");
            if (awoken.Remove(obj)) Call(obj, "OnDestroy");
            obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            Structure++;
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Sleep(mb);
                if (awoken.Remove(mb)) Call(mb, "OnDestroy");
                foreach (var r in routines.Where(r => r.Owner == mb).ToList()) Finish(r);
                started.Remove(mb);
            }
            c.destroyed = true;
        }

        static void FlushDestroys(bool all)
        {
            float now = Time.time;
            var due = pendingDestroy.Where(p => all || p.at <= now).ToList();
            pendingDestroy.RemoveAll(p => all || p.at <= now);
            foreach (var p in due) DestroyNow(p.obj);
        }

        // ---- cloning (Instantiate) ----

        internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation, bool worldPositionStays = false)
        {
            if (original is null) throw new ArgumentException("Instantiate was given no object to copy.");
            GameObject srcRoot = original is GameObject g0 ? g0 : (original as Component)?.owner;
            if (srcRoot == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(srcRoot, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);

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
            // The copy goes live only now, whole and in place: Awake and OnEnable as Unity calls them.
            copy.isAsset = false;
            Structure++;
            if (copy.activeInHierarchy)
                foreach (var c in TreeComponents(copy).OfType<MonoBehaviour>().OrderBy(Order).ToList())
                    if (c.owner.activeInHierarchy) Wake(c);
            return original is GameObject ? copy : (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name);
            // Held out of the scene while it is built, so that no script wakes before every field is copied.
            dst.isAsset = true;
            if (src.transform.GetType() != typeof(Transform)) dst.AddComponentInternal(src.transform.GetType(), false);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.tag = src.tag;
            dst.layer = src.layer;
            dst.isStatic = src.isStatic;
            dst.hideFlags = src.hideFlags;
            if (!src.activeSelf) dst.SetActive(false);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.owner = dst;
                dst.components.Add(nc);
                Structure++;
                map[c] = nc;
            }
            foreach (var child in src.transform.Children)
            {
                var cd = CopyTree(child.gameObject, map);
                cd.transform.SetParent(dst.transform, false);
                cd.isAsset = false;
                Structure++;
                cd.transform.localPosition = child.localPosition;
                cd.transform.localRotation = child.localRotation;
                cd.transform.localScale = child.localScale;
            }
            return dst;
        }

        static readonly Assembly stubAssembly = typeof(Engine).Assembly;

        // Unity copies serialized fields: for the engine's own (stand-in) types every field, for script
        // types the public and [SerializeField] ones. References into the copied tree point at the copy.
        // A Transform's place in the tree and its pose are the copy's own (a RectTransform's fields are copied).
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
            {
                bool engineType = t.Assembly == stubAssembly;
                foreach (var f in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                    if (Serialized(f, engineType)) f.SetValue(dst, Remap(f.GetValue(src), map, engineType));
            }
        }

        static bool Serialized(FieldInfo f, bool engineType)
        {
            if (engineType) return !f.IsNotSerialized;
            if (f.IsNotSerialized || f.IsInitOnly) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.IsValueType) return true;
            return t.IsSerializable && t != typeof(object) && !t.IsAbstract && !t.IsInterface && !t.IsGenericTypeDefinition
                && !(t.IsGenericType && t.Assembly != stubAssembly) && !typeof(Delegate).IsAssignableFrom(t);
        }

        static readonly Dictionary<Type, bool> plainTypes = new Dictionary<Type, bool>();

        // A value that holds no reference anywhere inside it is copied as it is.
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            if (plainTypes.TryGetValue(t, out bool p)) return p;
            plainTypes[t] = true;
            p = t.GetFields(AnyInstance).All(f => Plain(f.FieldType));
            plainTypes[t] = p;
            return p;
        }

        static object Remap(object v, Dictionary<object, object> map, bool engineType)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (Plain(t) || v is Delegate) return v;
            var coll = CopyCollection(v, x => Remap(x, map, engineType));
            if (coll != null) return coll;
            bool own = t.Assembly == stubAssembly;
            if (!t.IsSerializable && !t.IsValueType) return engineType ? v : null;
            // a [Serializable] class or a struct: copied by value, with its own fields remapped
            var copy = t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true);
            object boxed = copy;
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                    if (own || engineType ? !f.IsNotSerialized : Serialized(f, false))
                        f.SetValue(boxed, Remap(f.GetValue(v), map, engineType || own));
            return boxed;
        }

        static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            Object copy;
            if (type.GetConstructor(AnyInstance, null, Type.EmptyTypes, null) != null) copy = (Object)Activator.CreateInstance(type, true);
            else
            {
                copy = (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                copy.Track();
            }
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, CopyData(f.GetValue(original)));
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) Awake(so);
            return copy;
        }

        static object CopyData(object v) => v == null ? null : CopyCollection(v, CopyData) ?? v;

        // A copy of an array, List, Dictionary or HashSet with each item passed through itemCopy; null for
        // anything else.
        static object CopyCollection(object v, Func<object, object> itemCopy)
        {
            var t = v.GetType();
            if (v is Array a)
            {
                if (Plain(t.GetElementType())) return a.Clone();
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(itemCopy(a.GetValue(i)), i);
                return na;
            }
            if (!t.IsGenericType || t.Namespace != "System.Collections.Generic") return null;
            var def = t.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) nl.Add(itemCopy(item));
                return nl;
            }
            if (def != typeof(Dictionary<,>) && def != typeof(HashSet<>)) return null;
            var comparer = t.GetProperty("Comparer").GetValue(v);
            var copy = Activator.CreateInstance(t, comparer);
            if (copy is IDictionary nd)
            {
                foreach (DictionaryEntry e in (IDictionary)v) nd[itemCopy(e.Key)] = itemCopy(e.Value);
                return nd;
            }
            var add = t.GetMethod("Add");
            foreach (var item in (IEnumerable)v) add.Invoke(copy, new[] { itemCopy(item) });
            return copy;
        }

        internal static void MakePrimitive(GameObject g, PrimitiveType type) => PrimitiveFactory?.Invoke(g, type);

        /// <summary>Set by the rendering stand-in: adds the mesh and collider of a primitive.</summary>
        public static Action<GameObject, PrimitiveType> PrimitiveFactory;

        // ---- coroutines ----

        sealed class Routine
        {
            public MonoBehaviour Owner;
            public Coroutine Handle;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Waiting;
            public float WaitUntilTime;
            public bool EndOfFrame, FixedStep;
            public int SteppedFrame;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            if (e == null) throw new NullReferenceException("routine is null");
            if (!owner.owner.activeInHierarchy)
            {
                Debug.LogError("Cannot start a coroutine on '" + owner.name + "': its game object is not active.");
                return null;
            }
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
                case CustomYieldInstruction c: return !c.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Coroutine co: return co.done;
                default: return true;
            }
        }

        // Runs a routine until its next wait; returns when it waits or ends. A yielded IEnumerator runs as a
        // nested routine, and the outer one goes on when it ends.
        static void Step(Routine r)
        {
            r.SteppedFrame = Time.frameCount;
            while (true)
            {
                if (r.Stack.Count == 0)
                {
                    // A routine that waits on this one goes on at once, in the same frame.
                    Finish(r);
                    foreach (var w in routines.Where(x => x.Waiting == r.Handle).ToList()) Step(w);
                    return;
                }
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(r); return; }
                if (!routines.Contains(r)) return;
                if (!more) { r.Stack.Pop(); continue; }
                var y = top.Current;
                r.EndOfFrame = r.FixedStep = false;
                r.Waiting = null;
                switch (y)
                {
                    case CustomYieldInstruction c: if (!c.keepWaiting) continue; r.Waiting = c; return;
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case WaitForSeconds w: r.Waiting = w; r.WaitUntilTime = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: r.EndOfFrame = true; return;
                    case WaitForFixedUpdate _: r.FixedStep = true; return;
                    case AsyncOperation op: if (op.isDone) continue; r.Waiting = op; return;
                    case Coroutine co: if (co.done) continue; r.Waiting = co; return;
                    default: return;
                }
            }
        }

        // ---- the frame loop ----

        static int livePass, liveAt = -1;
        static List<MonoBehaviour> liveList;
        static List<MonoBehaviour> LiveBehaviours()
        {
            if (liveAt == Structure) return liveList;
            liveAt = Structure;
            int pass = ++livePass;
            var found = new List<MonoBehaviour>();
            foreach (var g in objects)
                if (!g.destroyed && g.ActiveInPass(pass))
                    foreach (var c in g.components)
                        if (c is MonoBehaviour mb && !mb.destroyed && mb.owner != null && mb.owner.ActiveInPass(pass) && mb.enabled) found.Add(mb);
            return liveList = found.OrderBy(Order).ToList();
        }

        /// <summary>Runs <paramref name="count"/> frames of <paramref name="deltaTime"/> seconds each.</summary>
        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        // One frame in Unity's order: Start for scripts new since the last frame, the fixed steps that fit into
        // the time passed (each: FixedUpdate, the physics step's trigger messages, then coroutines waiting for
        // the fixed update), Update, coroutines waiting on null/seconds/conditions, LateUpdate,
        // coroutines waiting for the end of the frame, then the objects whose Destroy fell due.
        static void Frame(float dt)
        {
            // Every frame lasts exactly dt seconds of game time, whatever real time passes, so
            // runs repeat exactly; in Unity deltaTime follows the real time between frames.
            Time.Advance(dt);
            // One list a frame: a script made during the frame has no Start yet, so it gets no Update or LateUpdate.
            var live = LiveBehaviours();
            foreach (var mb in live)
                if (Live(mb) && awoken.Contains(mb) && started.Add(mb)) Call(mb, "Start");
            List<MonoBehaviour> fixedUpdates = null;
            while (Time.NextFixedStep())
            {
                fixedUpdates = fixedUpdates ?? live.Where(mb => Message(mb.GetType(), "FixedUpdate") != null).ToList();
                foreach (var mb in fixedUpdates) if (Live(mb) && started.Contains(mb)) Call(mb, "FixedUpdate");
                Physics.Step();
                foreach (var r in routines.Where(r => r.FixedStep).ToList())
                    if (routines.Contains(r)) { r.FixedStep = false; Step(r); }
            }
            foreach (var mb in live) if (Live(mb) && started.Contains(mb)) Call(mb, "Update");
            foreach (var r in routines.ToList())
                if (routines.Contains(r) && !r.EndOfFrame && !r.FixedStep && r.SteppedFrame < Time.frameCount && Ready(r)) Step(r);
            AI.NavMeshAgent.StepAll(dt);
            foreach (var mb in live) if (Live(mb) && started.Contains(mb)) Call(mb, "LateUpdate");
            foreach (var r in routines.Where(r => r.EndOfFrame).ToList())
                if (routines.Contains(r)) { r.EndOfFrame = false; Step(r); }
            FlushDestroys(false);
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
