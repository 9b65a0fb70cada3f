// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: components added
// at run time (Awake and OnEnable at once, Start before the first Update, RequireComponent
// honoured), component queries including interfaces, activation with
// OnEnable/OnDisable, layers, tags, primitives, and MonoBehaviour coroutines. Unity's messages
// (Awake, Update, OnCollisionEnter...) are found by name, private ones included.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject : Object
    {
        /// <summary>Every live GameObject.</summary>
        internal static readonly HashSet<GameObject> s_All = new(ReferenceEqualityComparer.Instance);
        /// <summary>While above zero (inside Instantiate), activation waits.</summary>
        internal static int s_ActivationSuspended;

        [NonSerialized] internal readonly List<Component> m_Components = new();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_All.Add(this);
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer number is stored here as given, unlike Unity, which logs an error and keeps
        /// the old layer when the value is outside 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is taken as a tag here, and null becomes "Untagged". Unity instead throws
        /// when the tag is not defined in its tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != before) RefreshActivation(this);
        }

        /// <summary>Brings every component of the hierarchy in line with its activeInHierarchy.</summary>
        internal static void RefreshActivation(GameObject go)
        {
            if (s_ActivationSuspended > 0 || go.m_Destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (go.activeInHierarchy != active || go.m_Destroyed) return;
                if (c.m_Destroyed) continue;
                if (active) c.Activate();
                else
                {
                    c.Deactivate();
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (go.activeInHierarchy != active || go.m_Destroyed) return;
                if (!child.m_Destroyed) RefreshActivation(child.m_GameObject);
            }
        }

        // ---- components ------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            return AttachComponent(componentType, activate: true);
        }

        internal Component AttachComponent(Type componentType, bool activate)
        {
            if (componentType.IsAbstract) throw new ArgumentException($"Cannot add abstract component {componentType.Name}");
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAttached();
            if (activate && s_ActivationSuspended == 0 && activeInHierarchy) c.Activate();
            return c;
        }

        /// <summary>Swaps the Transform for one of a derived type (RectTransform), keeping the hierarchy.</summary>
        internal Transform ReplaceTransform(Type type)
        {
            if (m_Transform.GetType() == type) return m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            Transform old = m_Transform;
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform child in t.m_Children) child.m_Parent = t;
            old.m_Children.Clear();
            old.m_Destroyed = true;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            return t;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_Transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                T found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive);
        }
        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            foreach (Transform child in m_Transform.m_Children)
                if (!child.m_Destroyed) child.m_GameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_GameObject.m_Components)
                    if (!c.m_Destroyed && c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        /// <summary>A named primitive: a mesh filter holding a unit mesh, a renderer and a fitting collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            // Children first, then this object's components, each disabled before it is destroyed.
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            foreach (Component c in m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                c.Deactivate();
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c.m_Awoken) c.OnDestroyed();
                c.m_Destroyed = true;
            }
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_EnabledNow;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value);
        }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        /// <summary>Whether OnEnable is due when the object is active (Behaviour.enabled).</summary>
        internal virtual bool WantsEnabled => true;
        /// <summary>Right after the component joins its GameObject, before it wakes.</summary>
        internal virtual void OnAttached() { }
        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
        internal virtual void OnDestroyed() { }

        internal void Activate()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                OnAwake();
                if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            }
            if (WantsEnabled && !m_EnabledNow)
            {
                m_EnabledNow = true;
                OnEnabled();
            }
        }

        internal void Deactivate()
        {
            if (!m_EnabledNow) return;
            m_EnabledNow = false;
            OnDisabled();
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Deactivate();
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_Awoken) OnDestroyed();
            m_Destroyed = true;
            m_GameObject.m_Components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || !m_Awoken || !m_GameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => m_EnabledNow && !m_Destroyed;
        internal override bool WantsEnabled => m_Enabled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal Action m_Update, m_LateUpdate, m_FixedUpdate;
        [NonSerialized] internal int m_Order;

        internal override void OnAwake()
        {
            MessageTable table = MessageTable.For(GetType());
            m_Order = table.Order;
            m_Update = table.Bind(this, table.Update);
            m_LateUpdate = table.Bind(this, table.LateUpdate);
            m_FixedUpdate = table.Bind(this, table.FixedUpdate);
            EngineLoop.Register(this);
            EngineLoop.Invoke(this, table.Awake);
        }
        internal override void OnEnabled() => EngineLoop.Invoke(this, MessageTable.For(GetType()).OnEnable);
        internal override void OnDisabled() => EngineLoop.Invoke(this, MessageTable.For(GetType()).OnDisable);
        internal override void OnDestroyed()
        {
            EngineLoop.s_Dirty = true;
            EngineLoop.Invoke(this, MessageTable.For(GetType()).OnDestroy);
        }

        /// <summary>Runs Start once (a Start returning IEnumerator becomes a coroutine).</summary>
        internal void RunStart()
        {
            m_Started = true;
            MethodInfo start = MessageTable.For(GetType()).Start;
            if (start == null) return;
            try
            {
                if (start.Invoke(this, null) is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
        }

        /// <summary>Calls the named message (one argument, or none) if this script has it (for
        /// OnCollisionEnter and the like).</summary>
        internal bool CallMessage(string name, object arg)
        {
            MethodInfo m = MessageTable.For(GetType()).Find(name, arg?.GetType());
            if (m == null) return false;
            try { m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            return true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    /// <summary>The Unity messages one script type answers, found once by reflection.</summary>
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> s_Tables = new();
        readonly Type m_Type;
        readonly Dictionary<(string, Type), MethodInfo> m_Found = new();
        public readonly MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
        public readonly int Order;

        MessageTable(Type type)
        {
            m_Type = type;
            Awake = Find("Awake", null);
            OnEnable = Find("OnEnable", null);
            Start = Find("Start", null);
            Update = Find("Update", null);
            LateUpdate = Find("LateUpdate", null);
            FixedUpdate = Find("FixedUpdate", null);
            OnDisable = Find("OnDisable", null);
            OnDestroy = Find("OnDestroy", null);
            Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        }

        public static MessageTable For(Type type)
        {
            if (!s_Tables.TryGetValue(type, out var table)) s_Tables[type] = table = new MessageTable(type);
            return table;
        }

        /// <summary>The instance method of that name taking the argument's type (or nothing).</summary>
        public MethodInfo Find(string name, Type argType)
        {
            if (m_Found.TryGetValue((name, argType), out var cached)) return cached;
            MethodInfo found = null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = m_Type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && argType != null && ps[0].ParameterType.IsAssignableFrom(argType)) { found = m; break; }
                    if (ps.Length == 0) found ??= m;
                }
            }
            return m_Found[(name, argType)] = found;
        }

        public Action Bind(MonoBehaviour target, MethodInfo m)
            => m == null || m.ReturnType != typeof(void) ? null : (Action)m.CreateDelegate(typeof(Action), target);
    }
}
