// Stand-in for UnityEngine.Object: names and instance ids, a destroyed object comparing equal to
// null, Destroy deferred to the end of the frame (or a delay), DestroyImmediate, Instantiate as a
// clone of a GameObject hierarchy with its components' serialized fields, DontDestroyOnLoad and
// FindObjectsByType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public partial class Object
    {
        static int s_NextId;
        [NonSerialized] internal int m_InstanceID = --s_NextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] string m_Name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsAlive(Object o) => o is not null && !o.m_Destroyed;
        public static implicit operator bool(Object exists) => IsAlive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xa = IsAlive(x), ya = IsAlive(y);
            if (!xa || !ya) return xa == ya;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys the object at the end of the first frame at least t game seconds from now.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here, so every live object is destroyed. Unity
            // refuses to destroy an asset unless that argument is true.
            if (IsAlive(obj)) obj.DestroyNow();
        }

        /// <summary>Marks the object destroyed; GameObjects and components override this.</summary>
        internal virtual void DestroyNow() => m_Destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            if (go.transform.parent != null) Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            else go.m_DontDestroyOnLoad = true;
        }

        // ---- Instantiate ----------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            // Every component is set up before any of them wakes, as in one prefab instantiation.
            GameObject.s_ActivationSuspended++;
            GameObject root;
            try { root = CloneInto(source, map, parent, worldPositionStays, pose); }
            finally { GameObject.s_ActivationSuspended--; }
            GameObject.RefreshActivation(root);
            return map[original];
        }

        static GameObject CloneInto(GameObject source, Dictionary<Object, Object> map, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            GameObject root = CloneHierarchy(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);

            Transform t = root.transform;
            if (pose is (Vector3 p, Quaternion q))
            {
                if (parent != null) t.SetParent(parent, false);
                t.SetPositionAndRotation(p, q);
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    Transform st = source.transform;
                    Vector3 wp = st.position; Quaternion wr = st.rotation;
                    t.SetParent(parent, false);
                    t.SetPositionAndRotation(wp, wr);
                }
                else t.SetParent(parent, false);
            }
            else if (source.transform.parent != null)
            {
                // A clone of a child object starts at the original's world pose, as a root.
                t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                t.localScale = source.transform.lossyScale;
            }

            return root;
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component copy = c is Transform ? go.ReplaceTransform(c.GetType()) : go.AttachComponent(c.GetType(), activate: false);
                copy.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>A copy of a non-scene object (mesh, material...): its fields, arrays copied.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = --s_NextId;
            foreach (FieldInfo f in SerializedFields(GetType(), all: true))
                f.SetValue(copy, CloneValue(f.GetValue(this), null, 0));
            return copy;
        }

        // Built-in (stand-in) components copy all their fields, game scripts only their public and
        // [SerializeField] ones; arrays, lists and [Serializable] classes are copied and references
        // into the cloned hierarchy point at the copies.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool builtIn = from.GetType().Assembly == typeof(Object).Assembly;
            foreach (FieldInfo f in SerializedFields(from.GetType(), builtIn))
                f.SetValue(to, CloneValue(f.GetValue(from), map, 0));
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> s_Fields = new();

        internal static FieldInfo[] SerializedFields(Type type, bool all)
        {
            if (s_Fields.TryGetValue((type, all), out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
#pragma warning disable SYSLIB0050 // [NonSerialized] is how Unity's serializer, too, skips a field
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
#pragma warning restore SYSLIB0050
                    if (all || f.IsPublic || f.IsDefined(typeof(SerializeField), true)) list.Add(f);
                }
            }
            return s_Fields[(type, all)] = list.ToArray();
        }

        static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var copy) ? copy : o;
                case string: return value;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(CloneValue(arr.GetValue(i), map, depth + 1), i);
                    return arr;
            }
            Type type = value.GetType();
            if (type.IsValueType || depth > 8) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CloneValue(item, map, depth + 1));
                return list;
            }
            // An object of a class without [Serializable] is kept by reference, so the clone
            // shares it with the original, unless it is an array or a List. Unity's serializer
            // does not copy such a field, so the clone keeps the value its own construction gave
            // it.
            if (!type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type)) return value;
            object clone = Activator.CreateInstance(type, true);
            foreach (FieldInfo f in SerializedFields(type, type.Assembly == typeof(Object).Assembly))
                f.SetValue(clone, CloneValue(f.GetValue(value), map, depth + 1));
            return clone;
        }

        // ---- Find -----------------------------------------------------------------------------

        /// <summary>The live objects of type T on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_All)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && c is T tc) found.Add(tc);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return found.ToArray();
        }
    }
}
