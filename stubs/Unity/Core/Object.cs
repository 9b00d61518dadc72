// Unity engine stand-in for BrasaVia: UnityEngine.Object — names, life and death of engine objects,
// Instantiate (clones a tree with its components and serialized fields), Destroy, DontDestroyOnLoad, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), bb = Alive(b);
            if (!aa || !bb) return aa == bb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ── Destroy ──────────────────────────────────────────────────────────
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed like scene objects; Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineLoop.DestroyNow(obj);

        /// <summary>
        /// Moves the whole root to the don't-destroy scene even when target sits under a parent;
        /// Unity acts only on root objects and logs a warning otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject._scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        // ── Instantiate ──────────────────────────────────────────────────────
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null, false);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Clone(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
            => Clone(original, parent, worldPositionStays, null);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, Action<Transform> place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                var map = new Dictionary<Object, Object> { [so] = copy };
                CopySerializedFields(so, copy, map);
                copy.name = so.name + "(Clone)";
                return copy;
            }
            GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
            var mapping = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject clone = CloneTree(srcGo, mapping, pairs);
            clone.name = srcGo.name + "(Clone)";
            foreach (var (from, to) in pairs)
                CopySerializedFields(from, to, mapping);
            var src = srcGo.transform;
            if (parent != null)
            {
                clone.transform.SetParent(parent, false);
                if (worldPositionStays && place == null) { clone.transform.position = src.position; clone.transform.rotation = src.rotation; }
            }
            place?.Invoke(clone.transform);
            EngineLoop.Register(clone);
            if (parent != null) EngineLoop.Refresh(clone);   // under a parent Register leaves the lifecycle to the root; the clone starts its own
            return original is GameObject ? clone : mapping[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, constructing: true);
            if (src.transform.GetType() != typeof(Transform))   // e.g. a RectTransform: the clone gets the same kind
                go.ReplaceTransform((Transform)Activator.CreateInstance(src.transform.GetType(), true));
            go._activeSelf = src._activeSelf;
            go.tag = src.tag;
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            pairs.Add((src.transform, go.transform));
            foreach (var c in src._components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                if (c is Behaviour b) ((Behaviour)nc)._enabled = b._enabled;
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (Transform child in src.transform)
            {
                var cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.SetParent(go.transform, false);
            }
            return go;
        }

        internal static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object) || t == typeof(ScriptableObject))
                    break;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    if (!TryCopyValue(f.GetValue(from), f.FieldType, map, 0, out object v)) continue;
                    f.SetValue(to, v);
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.DeclaringType.Assembly == typeof(Object).Assembly;
        }

        private static bool TryCopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            if (v == null) return true;
            if (v is Object o) { result = map.TryGetValue(o, out var m) ? m : o; return true; }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return true;
            if (depth > 8) return false;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopyValue(arr.GetValue(i), t.GetElementType(), map, depth + 1, out var e)) na.SetValue(e, i);
                result = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v)
                    nl.Add(TryCopyValue(e, t.GetGenericArguments()[0], map, depth + 1, out var ce) ? ce : null);
                result = nl;
                return true;
            }
            // A cloned UnityEvent starts empty here, so persistent listeners set on the original
            // are lost; Unity's Instantiate copies them.
            if (v is Events.UnityEventBase) { result = Activator.CreateInstance(t, true); return true; }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var copy = Activator.CreateInstance(t, true);
                CopySerializedFields(v, copy, map);
                result = copy;
                return true;
            }
            return false;
        }

        // ── Find ─────────────────────────────────────────────────────────────
        internal static IEnumerable<Object> AllLive(Type type, bool includeInactive)
        {
            foreach (var go in EngineLoop.GameObjects.ToList())
            {
                if (!Alive(go) || go.IsAssetTree) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go._components.ToList())
                    if (Alive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)AllLive(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)AllLive(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => AllLive(type, false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
            => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object
            => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => AllLive(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => AllLive(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored and results come in EngineLoop order; Unity sorts by instance ID
        /// when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
    }

    /// <summary>Data asset; not part of any scene.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.CallMessage(so, "Awake");
            EngineLoop.CallMessage(so, "OnEnable");
            return so;
        }
    }
}
