// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour and the inspector attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal bool m_ActiveSelf = true;
        internal SceneData m_Scene;
        internal readonly List<Component> m_Components = new List<Component>(2);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name;
            components ??= Type.EmptyTypes;
            Type tt = Array.Exists(components, t => t == typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            m_Components.Add(Engine.CreateComponent(tt, this));
            m_Scene = SceneManager.ActiveData;
            m_Scene.Roots.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        GameObject(string name, Type transformType, bool detached)
        {
            m_Name = name;
            m_Components.Add(Engine.CreateComponent(transformType, this));
        }

        internal static GameObject CreateDetached(string name, Type transformType) => new GameObject(name, transformType, true);

        // Stand-in only: a new prefab-state GameObject (in no scene, never woken; children and components added later stay asleep).
        public static GameObject CreatePrefab(string name) => new GameObject(name, typeof(Transform), true);

        internal SceneData RootScene
        {
            get
            {
                var t = transform;
                while (!(t.m_Parent is null)) t = t.m_Parent;
                return t.m_GameObject.m_Scene;
            }
        }

        public GameObject gameObject => this;
        public Transform transform => m_Components.Count > 0 ? m_Components[0] as Transform : null;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool isStatic { get; set; }
        public Scene scene => new Scene(RootScene?.Handle ?? 0);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed) return false;
                var p = transform?.m_Parent;
                return p is null ? m_Scene != null : p.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            Engine.Refresh(this);
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type '" + componentType + "'.");
                return null;
            }
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform();
                return componentType.IsInstanceOfType(transform) ? transform : null;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("The component " + componentType.Name + " can't be added because " + name + " already contains the same component.");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = Engine.CreateComponent(componentType, this);
            if (c is null) return null;
            m_Components.Add(c);
            if (Engine.IsLive(this)) Engine.Activate(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => AddComponent(typeof(T)) as T;

        void ReplaceTransform()
        {
            var old = transform;
            var rt = (RectTransform)Engine.CreateComponent(typeof(RectTransform), this);
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            rt.m_Children = old.m_Children;
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            if (!(old.m_Parent is null)) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            m_Components[0] = rt;
            old.MarkDestroyed();
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return !(component is null); }
        public Component[] GetComponents(Type type) => Collect(type, true, false, false).ToArray();
        public T[] GetComponents<T>() => Cast<T>(Collect(typeof(T), true, false, false));
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public Component GetComponentInChildren(Type type, bool includeInactive = false) => First(Collect(type, includeInactive, true, true));
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)First(Collect(typeof(T), includeInactive, true, true));
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, includeInactive, true, false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Cast<T>(Collect(typeof(T), includeInactive, true, false));
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public Component GetComponentInParent(Type type, bool includeInactive = false) => First(CollectUp(type, includeInactive, true));
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)First(CollectUp(typeof(T), includeInactive, true));
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => CollectUp(type, includeInactive, false).ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Cast<T>(CollectUp(typeof(T), includeInactive, false));

        static Component First(List<Component> list) => list.Count > 0 ? list[0] : null;
        static T[] Cast<T>(List<Component> list)
        {
            var a = new T[list.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)list[i];
            return a;
        }

        List<Component> Collect(Type type, bool includeInactive, bool children, bool firstOnly)
        {
            var list = new List<Component>();
            CollectDown(type, list, includeInactive || !children, children, firstOnly);
            return list;
        }

        void CollectDown(Type type, List<Component> list, bool includeInactive, bool children, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) { list.Add(c); if (firstOnly) return; }
            if (!children) return;
            foreach (var child in transform.m_Children.ToArray())
            {
                child.m_GameObject.CollectDown(type, list, includeInactive, true, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }

        List<Component> CollectUp(Type type, bool includeInactive, bool firstOnly)
        {
            var list = new List<Component>();
            for (var t = transform; !(t is null); t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) { list.Add(c); if (firstOnly) return list; }
            }
            return list;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string first = name.TrimStart('/'), rest = null;
            int slash = first.IndexOf('/');
            if (slash >= 0) { rest = first.Substring(slash + 1); first = first.Substring(0, slash); }
            foreach (var scene in SceneManager.AllLoaded())
                foreach (var root in scene.Roots.ToArray())
                {
                    var found = rest == null ? FindActive(root, first, name.StartsWith("/")) : root.m_Name == first ? root.transform.Find(rest)?.m_GameObject : null;
                    if (!(found is null) && found.activeInHierarchy) return found;
                }
            return null;
        }

        static GameObject FindActive(GameObject go, string name, bool rootOnly)
        {
            if (!go.activeInHierarchy) return null;
            if (go.m_Name == name) return go;
            if (rootOnly) return null;
            foreach (var c in go.transform.m_Children.ToArray())
            {
                var f = FindActive(c.m_GameObject, name, false);
                if (!(f is null)) return f;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_OnEnabled, m_Started, m_InLive;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        internal override string GetNameCore() => m_GameObject is null ? m_Name : m_GameObject.m_Name;
        internal override void SetNameCore(string value) { if (m_GameObject is null) m_Name = value; else m_GameObject.m_Name = value; }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_EnabledFlag = true;

        public bool enabled
        {
            get => m_EnabledFlag;
            set
            {
                if (m_EnabledFlag == value) return;
                m_EnabledFlag = value;
                if (m_Destroyed || m_GameObject is null) return;
                if (value) { if (m_Awoken && Engine.IsLive(m_GameObject)) Engine.Activate(this); }
                else Engine.Disable(this);
            }
        }

        public bool isActiveAndEnabled => m_OnEnabled && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_Coroutines.ToArray())
                if (ReferenceEquals(co.m_Root, routine)) Engine.StopCoroutine(co);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_Owner, this)) Engine.StopCoroutine(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_Coroutines.ToArray()) Engine.StopCoroutine(co);
        }

        public static void print(object message) => Debug.Log(message);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3;
        }
    }
}
