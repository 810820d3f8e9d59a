// Stand-in for UnityEngine's object model (Unity's own engine is not available here): Object, Component,
// Behaviour, MonoBehaviour, GameObject and Transform with a real object tree. Lifecycle, cloning and the
// frame loop live in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum Space { World = 0, Self = 1 }

    public class Object
    {
        int instanceId;
        internal bool destroyed;
        string nameField = "";

        public Object() { Engine.Track(this, ref instanceId); }
        // Gives an object made without its constructor (a copy of an asset) its id and place in the registry.
        internal void Track() => Engine.Track(this, ref instanceId);

        // A component's name is its GameObject's name, as in Unity.
        public string name
        {
            get => this is Component c && c.owner != null ? c.owner.name : nameField;
            set { if (this is Component c && c.owner != null) c.owner.name = value; else nameField = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// Does nothing in this stub. Unity moves the object's root into a separate scene so that
        /// it survives the loading of another scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, false, Vector3.zero, Quaternion.identity, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => Engine.FindObjects(typeof(T), false).OfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.FindObjects(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects(typeof(T), false).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                Engine.Structure++;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => enabledField && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            Engine.Awake(o);
            return o;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Awake(o);
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf_ = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Register(this);
            AddComponentInternal(typeof(Transform), false);
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        // The first component, kept at hand.
        Transform transformField;
        public Transform transform => transformField;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when a tag that is not
        /// defined in the project's tag list is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        // A prefab asset (Engine.MakePrefab) stands in no scene: it is never active in the hierarchy and its
        // scripts get no calls; its copies do.
        internal bool isAsset;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // activeInHierarchy worked out once in a pass over every object, where nothing changes (Engine's frame).
        int activePass;
        bool activeThen;
        internal bool ActiveInPass(int pass)
        {
            if (activePass == pass) return activeThen;
            activeThen = activeSelf_ && !isAsset && (transform.parent == null || transform.parent.gameObject.ActiveInPass(pass));
            activePass = pass;
            return activeThen;
        }
        /// <summary>
        /// Every object outside a prefab asset reports the active scene here. Unity gives the scene
        /// the object actually belongs to, which can differ from the active one when several scenes
        /// are loaded.
        /// </summary>
        public UnityEngine.SceneManagement.Scene scene => transform.root.gameObject.isAsset ? default : UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        /// <summary>
        /// A tag that is not defined in the project simply compares false here, while Unity reports
        /// an error for it.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            Engine.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => AddComponentInternal(componentType, true);

        internal Component AddComponentInternal(Type componentType, bool lifecycle)
        {
            Engine.Structure++;
            if (lifecycle)
                foreach (var req in componentType.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                    foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                        if (t != null && GetComponent(t) == null) AddComponent(t);
            // A Transform of another kind (RectTransform) takes the place of the object's Transform.
            if (components.Count > 0 && typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                nt.owner = this;
                nt.TakeOver(transform);
                components[0] = transformField = nt;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            if (components.Count == 1) transformField = (Transform)c;
            if (lifecycle) Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        // A prefab asset is in no scene, but its active children are searched as a scene's would be.
        bool ActiveInTree => activeSelf_ && (isAsset || transform.parent == null || transform.parent.gameObject.ActiveInTree);

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !ActiveInTree) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (var g in child.gameObject.Descendants(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in DescendantsFromSelf(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInChildren(Type t, bool includeInactive) { foreach (var g in DescendantsFromSelf(includeInactive)) { var c = g.GetComponent(t); if (c != null) return c; } return null; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => DescendantsFromSelf(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        // Unity always searches the object it is asked on, active or not; includeInactive decides which
        // children (and, for the InParent searches, which parents) are searched.
        IEnumerable<GameObject> DescendantsFromSelf(bool includeInactive)
        {
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (var g in child.gameObject.Descendants(includeInactive)) yield return g;
        }

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            yield return this;
            for (var t = transform.parent; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Ancestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }

        public static GameObject Find(string name) => Engine.AllObjects().FirstOrDefault(g => g.activeInHierarchy && (g.name == name || Engine.PathOf(g).EndsWith("/" + name.TrimStart('/'))));
        /// <summary>
        /// A tag that is not defined in the project gives an empty array here, unlike Unity, which
        /// throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.AllObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Engine.MakePrimitive(g, type);
            return g;
        }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
}
