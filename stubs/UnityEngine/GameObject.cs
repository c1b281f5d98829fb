// Stand-in for UnityEngine's GameObject / Component / Behaviour / MonoBehaviour (the engine is not available here):
// game objects hold components and a Transform hierarchy; activation state is tracked for real, and the
// user script messages (Awake, OnEnable, OnDisable, OnDestroy; Start/Update/LateUpdate via EngineLoop)
// are private methods found by reflection and cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Lower orders get Start/Update/LateUpdate earlier in the frame (0 by default).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type form exists here, whereas Unity also has constructors taking two or
        /// three required types (m_Type1, m_Type2). Creation and AddComponent therefore honour just
        /// m_Type0.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t)
                                                          || t.GetCustomAttributes<RequireComponent>(true).Any(r => r.m_Type0 == typeof(RectTransform)));
            Init(rect);
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect) { this.name = name; Init(rect); }

        private void Init(bool rect)
        {
            m_transform = rect ? new RectTransform() : new Transform();
            AttachComponent(m_transform, false);
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        internal SceneManagement.Scene m_scene = SceneManagement.SceneManager.GetActiveScene();
        public SceneManagement.Scene scene => m_transform.root.gameObject.m_scene;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivation();
        }

        // Runs Awake / OnEnable / OnDisable on this subtree so that each behaviour's state matches the hierarchy.
        internal void RefreshActivation()
        {
            if (m_destroyed) return;
            bool active = activeInHierarchy;
            foreach (var c in m_components.ToArray())
                if (c is Behaviour b && !b.m_destroyed) b.SyncState(active);
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.RefreshActivation();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(RectTransform).IsAssignableFrom(componentType)) return EnsureRectTransform();
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform;
            foreach (var req in componentType.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c, true);
            return c;
        }

        private RectTransform EnsureRectTransform()
        {
            if (m_transform is RectTransform rt) return rt;
            var old = m_transform;
            rt = new RectTransform();
            rt.CopyLocalFrom(old);
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (var ch in rt.m_children) ch.m_parent = rt;
            old.m_children.Clear();
            old.m_parent = null;
            old.m_destroyed = true;
            m_components[m_components.IndexOf(old)] = rt;
            rt.m_gameObject = this;
            rt.name = name;
            m_transform = rt;
            return rt;
        }

        internal void AttachComponent(Component c, bool runLifecycle)
        {
            c.m_gameObject = this;
            c.name = name;
            m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            if (runLifecycle && c is Behaviour b) b.SyncState(activeInHierarchy);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_transform.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            m_transform.DetachFromParent();
            m_transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(transform, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(transform, includeInactive, result);
        }
        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.m_components) if (!c.m_destroyed && c is T tc) list.Add(tc);
            foreach (var child in t.m_children) CollectInChildren(child, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a Transform here destroys its whole game object, whereas Unity refuses to
            // destroy a Transform component and logs an error.
            if (this is Transform && m_gameObject != null && !m_gameObject.m_destroyed) { m_gameObject.DestroyNow(); return; }
            if (this is Behaviour b) b.Teardown();
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_running;   // OnEnable called and OnDisable not yet

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && !m_destroyed) SyncState(m_gameObject.activeInHierarchy);
            }
        }
        public bool isActiveAndEnabled => m_running && !m_destroyed;

        internal void SyncState(bool goActive)
        {
            if (goActive && !m_awoken)
            {
                m_awoken = true;
                Messages.Send(this, "Awake");
                if (m_destroyed) return;
            }
            bool want = goActive && m_enabled && m_awoken;
            if (want == m_running) return;
            m_running = want;
            if (!want && !goActive && this is MonoBehaviour mb) mb.StopAllCoroutines();
            Messages.Send(this, want ? "OnEnable" : "OnDisable");
        }

        internal void Teardown()
        {
            if (m_running) { m_running = false; Messages.Send(this, "OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_awoken) Messages.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); m_coroutines.Remove(routine); } }
        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray()) co.Stop();
            m_coroutines.Clear();
        }
    }

    // Finds and calls the engine messages (Awake, Start, Update...) that scripts declare, usually as private methods.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (s_cache.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Object); t = t.BaseType)
            {
                // Only parameterless methods are matched. A message declared with parameters is
                // therefore never called, unlike Unity, which passes an argument to messages such
                // as OnApplicationPause.
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_cache[(type, message)] = m;
        }

        internal static void Send(Object c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try
            {
                var result = m.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb && message == "Start") mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, c); }
        }
    }
}
