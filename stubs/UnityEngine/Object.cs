// Stand-in for UnityEngine's core object model (the engine is not available here):
// Object with names, the "destroyed == null" rule, Destroy (deferred to the end of the frame),
// Instantiate (clones a whole hierarchy and its components' fields, remapping inner references),
// and FindObjectsOfType over a registry of live objects.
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
        private static int s_nextId = 1;
        private static readonly List<(Object obj, float due)> s_pendingDestroy = new List<(Object, float)>();

        internal bool m_destroyed;
        internal bool m_destroyQueued;
        private readonly int m_id = s_nextId++;
        private string m_name = string.Empty;

        public virtual string name { get => m_name; set => m_name = value ?? string.Empty; }
        public override string ToString() => $"{name} ({GetType().Name})";

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_destroyed);
        public override int GetHashCode() => m_id;

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.m_destroyQueued) return;
            obj.m_destroyQueued = true;
            s_pendingDestroy.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub and any object is destroyed. Unity refuses
        /// to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// The body is empty in this stub. Unity moves the target's root object into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { m_destroyed = true; }

        internal static void ProcessPendingDestroys()
        {
            // OnDestroy handlers may queue more; those due now go in the same pass.
            for (bool again = true; again;)
            {
                again = false;
                foreach (var p in s_pendingDestroy.ToArray())
                {
                    if (p.due > Time.time) continue;
                    s_pendingDestroy.Remove(p);
                    if (!p.obj.m_destroyed) { p.obj.DestroyNow(); again = true; }
                }
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_components.ToArray())
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, true, (position, rotation));

        private static Object CloneObject(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // plain assets (textures, materials, sprites...): shallow copy of their fields
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneGameObject(srcGo, map);
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform))
                    CopyFields(sc, pair.Value, map);
            clone.name = srcGo.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, worldStays);
            if (pose.HasValue) { clone.transform.position = pose.Value.Item1; clone.transform.rotation = pose.Value.Item2; }
            clone.RefreshActivation();
            return map[original];
        }

        private static GameObject CloneGameObject(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocalFrom(src.transform);
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(cc, false);
                if (c is Behaviour b) ((Behaviour)cc).m_enabled = b.m_enabled;
                cc.name = go.name;
                map[c] = cc;
            }
            foreach (Transform child in src.transform.m_children.ToArray())
            {
                var cg = CloneGameObject(child.gameObject, map);
                cg.transform.AttachToParent(go.transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fieldCache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] CopyableFields(Type type)
        {
            if (s_fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Unity copies public and [SerializeField] fields; the stand-ins' own auto-properties count as serialized too.
                    bool standInProperty = t.Assembly == typeof(Object).Assembly && f.Name.EndsWith("k__BackingField");
                    if (!f.IsPublic && !standInProperty && f.GetCustomAttribute<SerializeField>() == null) continue;
                    // Only runtime listeners exist here, and a copy never gets those: the clone keeps its own new event.
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            return s_fieldCache[type] = list.ToArray();
        }

        private static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in CopyableFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case Array arr:
                    var na = (Array)arr.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return na;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) nl.Add(CopyValue(item, map));
                    return nl;
                // Any other reference value, such as an instance of a serializable class, ends up
                // shared between the original and the clone in this stub. Unity's Instantiate
                // copies serializable class fields by value.
                default: return v;
            }
        }
    }
}
