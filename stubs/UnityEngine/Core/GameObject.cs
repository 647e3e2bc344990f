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

        public Transform transform => m_Components.Count > 0 ? m_Components[0] as Transform : null;
        /// <summary>
        /// Any int is stored here, unlike Unity, which only accepts layers 0 to 31 and logs an
        /// error for a value outside that range.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored, and CompareTag below is a plain string comparison; Unity throws
        /// when a tag that is not defined in the project is assigned, and it logs an error when one
        /// is compared.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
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

        /// <summary>
        /// On a destroyed object this stub returns silently, unlike Unity, which throws
        /// MissingReferenceException for a destroyed GameObject.
        /// </summary>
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
        public T[] GetComponents<T>() => Cast<T>(Collect(typeof(T), true, false, false));

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)First(Collect(typeof(T), includeInactive, true, true));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Cast<T>(Collect(typeof(T), includeInactive, true, false));

        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)First(CollectUp(typeof(T), includeInactive, true));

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
        internal override string GetNameCore() => m_GameObject is null ? m_Name : m_GameObject.m_Name;
        internal override void SetNameCore(string value) { if (m_GameObject is null) m_Name = value; else m_GameObject.m_Name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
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

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_Owner, this)) Engine.StopCoroutine(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_Coroutines.ToArray()) Engine.StopCoroutine(co);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}
