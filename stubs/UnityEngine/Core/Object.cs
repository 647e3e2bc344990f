// Stand-in for the Unity engine (UnityEngine): Object (identity, destroyed == null), Instantiate as a deep copy, Destroy, Find*.
// Notes for the other stand-ins:
// - Instantiate builds each copied component/asset through its parameterless constructor (field initializers run; components
//   already know their gameObject), then copies every instance field declared below the core types (Object, Component,
//   Behaviour, MonoBehaviour, Transform), auto-property backing fields included, except [NonSerialized] fields and delegates.
//   Values: Object references inside the copied hierarchy are remapped to the copies, other Objects are kept; arrays and List<T>
//   become new collections whose elements follow the same rule; [Serializable] classes/structs outside the system assemblies
//   are deep-copied by the same rule; other collections (Dictionary, HashSet, ...) keep the copy's own initializer value (as
//   Unity, which does not serialize them); any other reference is kept (shared).
// - Then every copied Object gets OnCloned(original) (internal virtual, override it for fix-ups), then the copy wakes if active.
// - Messages are found by name on any Component subclass (see Engine), so engine components may implement them privately.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        internal static readonly List<Object> s_All = new List<Object>();
        static int s_NextId, s_DeadCount;
        internal int m_InstanceID;
        internal string m_Name = "";
        internal bool m_Destroyed;

        public Object() { RegisterObject(); }

        internal void RegisterObject()
        {
            if (m_InstanceID != 0) return;
            m_InstanceID = --s_NextId;
            m_Name ??= "";
            s_All.Add(this);
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            if (++s_DeadCount > 1024 && s_DeadCount > s_All.Count / 2) { s_All.RemoveAll(o => o.m_Destroyed); s_DeadCount = 0; }
        }

        /// <summary>
        /// GetNameCore and SetNameCore as written here never check m_Destroyed, so on a destroyed
        /// Object the base getter still returns the stored name and the setter still stores a new
        /// one, whereas Unity throws MissingReferenceException for either.
        /// </summary>
        public string name { get => GetNameCore(); set => SetNameCore(value); }
        internal virtual string GetNameCore() => m_Name;
        internal virtual void SetNameCore(string value) => m_Name = value;
        public HideFlags hideFlags { get; set; }

        internal virtual void OnCloned(Object original) { }

        static bool IsAlive(Object o) => !o.m_Destroyed;
        static bool CompareBaseObjects(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return !IsAlive(a);
            if (an) return !IsAlive(b);
            return a.m_InstanceID == b.m_InstanceID;
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);
        public override bool Equals(object other) => (other is Object || other == null) && CompareBaseObjects(this, other as Object);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null) return;
            Engine.QueueDestroy(obj, t);
        }
        /// <summary>
        /// allowDestroyingAssets is never read and is not passed on to Engine.DestroyNow, whereas
        /// Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            if (!(go.transform.m_Parent is null))
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneManager.MoveRoot(go, SceneManager.DontDestroyData);
        }

        // Stand-in only: takes a GameObject out of its scene (and parent) and makes it a prefab: in no scene, never woken.
        public static void MakePrefab(GameObject go)
        {
            var t = go.transform;
            if (!(t.m_Parent is null)) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
            go.m_Scene?.Roots.Remove(go);
            go.m_Scene = null;
            Engine.Refresh(go);
        }

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, true, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Cloner.Instantiate(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Cloner.Instantiate(original, parent, true, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindFirst(typeof(T), false);

        static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var list = Find(typeof(T), includeInactive, false);
            var result = new T[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)list[i];
            return result;
        }

        static Object FindFirst(Type type, bool includeInactive)
        {
            var list = Find(type, includeInactive, true);
            return list.Count > 0 ? list[0] : null;
        }

        // Live objects in loaded scenes (not prefabs, not DontSave), in creation order.
        static List<Object> Find(Type type, bool includeInactive, bool firstOnly)
        {
            var result = new List<Object>();
            foreach (var o in s_All.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o) || (o.hideFlags & HideFlags.DontSave) != 0) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                if (!(go is null))
                {
                    if ((go.hideFlags & HideFlags.DontSave) != 0) continue;
                    var scene = go.RootScene;
                    if (scene == null || !scene.Loaded || (!includeInactive && !go.activeInHierarchy)) continue;
                }
                else if (Resources.IsAsset(o)) continue;
                result.Add(o);
                if (firstOnly) break;
            }
            return result;
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Call(so, Engine.FindMessage(type, "Awake", null));
            Engine.Call(so, Engine.FindMessage(type, "OnEnable", null));
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        static readonly object Skip = new object();
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original.m_Destroyed) throw new MissingReferenceException("The object of type '" + original.GetType().Name + "' has been destroyed but you are still trying to access it.");
            var map = new Dictionary<Object, Object>();
            var visited = new Dictionary<object, object>(new RefEq());
            GameObject src = original as GameObject ?? (original as Component)?.m_GameObject;
            if (src is null)
            {
                var type = original.GetType();
                var asset = (Object)FormatterServices.GetUninitializedObject(type);
                asset.RegisterObject();
                map[original] = asset;
                CopyFields(original, asset, map, visited);
                asset.m_Name = original.name + "(Clone)";
                asset.hideFlags = original.hideFlags;
                asset.OnCloned(original);
                if (asset is ScriptableObject)
                {
                    Engine.Call(asset, Engine.FindMessage(type, "Awake", null));
                    Engine.Call(asset, Engine.FindMessage(type, "OnEnable", null));
                }
                return asset;
            }

            var copy = CloneTree(src, map);
            copy.m_Name = src.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map, visited);
            foreach (var kv in map) kv.Value.OnCloned(kv.Key);

            Transform st = src.transform, t = copy.transform;
            if (!(parent is null) && parent)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
                if (hasPose) { t.position = pos; t.rotation = rot; }
                else if (worldStays)
                {
                    t.position = st.position;
                    t.rotation = st.rotation;
                    t.localScale = Transform.Divide(st.lossyScale, parent.lossyScale);
                }
            }
            else
            {
                copy.m_Scene = SceneManager.ActiveData;
                copy.m_Scene.Roots.Add(copy);
                t.localPosition = hasPose ? pos : st.position;
                t.localRotation = hasPose ? rot : st.rotation;
            }
            Engine.Refresh(copy);
            return original is GameObject ? copy : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.transform;
            var go = GameObject.CreateDetached(src.m_Name, st.GetType());
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            t.hideFlags = st.hideFlags;
            map[st] = t;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var d = Engine.CreateComponent(c.GetType(), go);
                if (d is null) continue;
                d.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)d).m_EnabledFlag = b.m_EnabledFlag;
                go.m_Components.Add(d);
                map[c] = d;
            }
            foreach (var child in st.m_Children)
            {
                if (child.m_Destroyed) continue;
                var cg = CloneTree(child.m_GameObject, map);
                cg.transform.m_Parent = t;
                t.m_Children.Add(cg.transform);
            }
            return go;
        }

        static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(object) || t == typeof(ValueType);

        static FieldInfo[] Fields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !IsCore(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return s_Fields[type] = list.ToArray();
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = CopyValue(f.GetValue(src), map, visited);
                if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
            }
        }

        static bool IsSystem(Type t)
        {
            var n = t.Assembly.GetName().Name;
            return t.Assembly == typeof(object).Assembly || n.StartsWith("System") || n == "mscorlib" || n == "netstandard";
        }

        static bool IsCustomSerializable(Type t) => t.IsSerializable && !t.IsPrimitive && !t.IsEnum && !IsSystem(t);

        static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> visited)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (t.IsValueType && !IsCustomSerializable(t)) return v;
            if (!t.IsValueType && visited.TryGetValue(v, out var done)) return done;
            if (t.IsArray)
            {
                var a = (Array)v;
                var et = t.GetElementType();
                if (a.Rank != 1 || (et.IsValueType && !IsCustomSerializable(et))) return visited[v] = a.Clone();
                var n = Array.CreateInstance(et, a.Length);
                visited[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, visited), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)v;
                var n = (IList)Activator.CreateInstance(t, l.Count);
                visited[v] = n;
                foreach (var e in l) n.Add(CopyValue(e, map, visited));
                return n;
            }
            if (IsCustomSerializable(t))
            {
                object copy = t.IsValueType ? v : FormatterServices.GetUninitializedObject(t);
                if (!t.IsValueType) visited[v] = copy;
                CopyFields(v, copy, map, visited);
                return copy;
            }
            if (v is IEnumerable) return Skip;
            return v;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}
