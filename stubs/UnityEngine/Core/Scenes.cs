// Stand-in for the Unity engine (UnityEngine): scenes and SceneManager (scene builders are stand-in only), Resources,
// Debug (to the console) and Application (plain values).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        public int Handle, BuildIndex;
        public string Name, Path;
        public bool Loaded, Building, Unloading, Valid = true;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => SceneManager.Get(m_Handle);

        public string name => Data?.Name;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.Loaded ?? false;
        public bool IsValid() => Data?.Valid ?? false;

        /// <summary>
        /// Only validity is checked, so a scene whose builder is still running (valid but not yet
        /// loaded) gives its current roots here, whereas Unity also throws ArgumentException for a
        /// scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid()) throw new ArgumentException("The scene is invalid.");
            return Data.Roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly Dictionary<int, SceneData> s_ByHandle = new Dictionary<int, SceneData>();
        static readonly Dictionary<string, (int index, Action build)> s_Builders = new Dictionary<string, (int, Action)>(StringComparer.OrdinalIgnoreCase);
        static SceneData s_Active, s_Ddol;
        static int s_NextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            // The stub always starts with one loaded, active scene named "Main" at build index 0
            // and with no builder, whereas Unity starts with the first scene of the build.
            s_Active = NewScene("Main", "Main", 0);
            s_Active.Loaded = true;
            s_Loaded.Add(s_Active);
        }

        static SceneData NewScene(string name, string path, int buildIndex)
        {
            var sd = new SceneData { Handle = ++s_NextHandle, Name = name, Path = path, BuildIndex = buildIndex };
            s_ByHandle[sd.Handle] = sd;
            return sd;
        }

        internal static SceneData Get(int handle) => handle != 0 && s_ByHandle.TryGetValue(handle, out var sd) ? sd : null;
        internal static SceneData ActiveData => s_Active;
        internal static SceneData DontDestroyData
        {
            get
            {
                if (s_Ddol == null) { s_Ddol = NewScene("DontDestroyOnLoad", "", -1); s_Ddol.Loaded = true; }
                return s_Ddol;
            }
        }
        internal static IEnumerable<SceneData> AllLoaded()
        {
            foreach (var sd in s_Loaded.ToArray()) yield return sd;
            if (s_Ddol != null) yield return s_Ddol;
        }

        internal static void MoveRoot(GameObject go, SceneData to)
        {
            if (ReferenceEquals(go.m_Scene, to)) return;
            go.m_Scene?.Roots.Remove(go);
            go.m_Scene = to;
            to.Roots.Add(go);
            Engine.Refresh(go);
        }

        // Stand-in only: registers what loading sceneName builds (buildIndex -1 for a bundle scene).
        public static void RegisterSceneBuilder(string sceneName, int buildIndex, Action build) => s_Builders[sceneName] = (buildIndex, build);

        public static int sceneCount => s_Loaded.Count;
        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Loaded.Count) throw new ArgumentException("The scene index is out of range.");
            return new Scene(s_Loaded[index].Handle);
        }
        public static Scene GetSceneByName(string name)
        {
            foreach (var sd in s_Loaded)
                if (string.Equals(sd.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(sd.Path, name, StringComparison.OrdinalIgnoreCase))
                    return new Scene(sd.Handle);
            return default;
        }

        static void SetActive(SceneData sd)
        {
            var old = s_Active;
            if (ReferenceEquals(old, sd)) return;
            s_Active = sd;
            var h = activeSceneChanged;
            if (h != null)
                foreach (UnityAction<Scene, Scene> d in h.GetInvocationList())
                {
                    try { d(new Scene(old?.Handle ?? 0), new Scene(sd?.Handle ?? 0)); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var sd = scene.Data;
            if (go is null || !go) throw new ArgumentException("The GameObject is null or destroyed.");
            if (sd == null || !sd.Loaded) throw new ArgumentException("The scene is invalid or not loaded.");
            if (!(go.transform.m_Parent is null)) throw new ArgumentException("Gameobject is not a root in a scene");
            MoveRoot(go, sd);
        }

        static bool TryFind(string sceneNameOrPath, out string name, out (int index, Action build) builder)
        {
            name = sceneNameOrPath == null ? null : System.IO.Path.GetFileNameWithoutExtension(sceneNameOrPath);
            builder = default;
            if (name == null) return false;
            if (s_Builders.TryGetValue(sceneNameOrPath, out builder) || s_Builders.TryGetValue(name, out builder)) return true;
            Debug.LogError("Scene '" + sceneNameOrPath + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return false;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!TryFind(sceneName, out var name, out var b)) return null;
            var op = new AsyncOperation();
            void Tick()
            {
                if (!op.allowSceneActivation) { Engine.Post(Tick); return; }
                DoLoad(name, sceneName, b, mode);
                op.Complete();
            }
            Engine.Post(Tick);
            return op;
        }

        static void DoLoad(string name, string path, (int index, Action build) builder, LoadSceneMode mode)
        {
            var sd = NewScene(name, path, builder.index);
            sd.Building = true;
            s_Loaded.Add(sd);
            var previous = s_Active;
            s_Active = sd;
            if (mode == LoadSceneMode.Single)
                foreach (var old in s_Loaded.ToArray())
                    if (!ReferenceEquals(old, sd)) DoUnload(old);
            try { builder.build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            sd.Building = false;
            sd.Loaded = true;
            if (mode == LoadSceneMode.Single || previous == null || !previous.Loaded) { s_Active = previous; SetActive(sd); }
            else s_Active = previous;
            foreach (var root in sd.Roots.ToArray()) Engine.Refresh(root);
            var h = sceneLoaded;
            if (h != null)
                foreach (UnityAction<Scene, LoadSceneMode> d in h.GetInvocationList())
                {
                    try { d(new Scene(sd.Handle), mode); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var sd = scene.Data;
            if (sd == null || !sd.Loaded || sd.Unloading || ReferenceEquals(sd, s_Ddol)) return null;
            if (s_Loaded.FindAll(s => !s.Unloading).Count <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + sd.Path + "(build index: " + sd.BuildIndex + "), is not supported. Please use SceneManager.LoadScene() to switch to another scene.");
                return null;
            }
            sd.Unloading = true;
            var op = new AsyncOperation();
            Engine.Post(() => { DoUnload(sd); op.Complete(); });
            return op;
        }

        static void DoUnload(SceneData sd)
        {
            if (!sd.Valid) return;
            foreach (var root in sd.Roots.ToArray()) Engine.DestroyNow(root);
            sd.Roots.Clear();
            sd.Loaded = false;
            sd.Valid = false;
            s_Loaded.Remove(sd);
            if (ReferenceEquals(s_Active, sd)) SetActive(s_Loaded.Count > 0 ? s_Loaded[0] : null);
            var h = sceneUnloaded;
            if (h != null)
                foreach (UnityAction<Scene> d in h.GetInvocationList())
                {
                    try { d(new Scene(sd.Handle)); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> s_Assets = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<Object> s_AssetSet = new HashSet<Object>();

        static string Key(string path) => (path ?? "").Replace('\\', '/').Trim().Trim('/');

        // Stand-in only: registers an asset under a Resources path; a GameObject becomes a prefab (in no scene, never woken).
        public static void Register(string path, Object asset)
        {
            if (asset is null) throw new ArgumentNullException(nameof(asset));
            if (asset is GameObject go && go.RootScene != null) Object.MakePrefab(go);
            var key = Key(path);
            if (!s_Assets.TryGetValue(key, out var list)) s_Assets[key] = list = new List<Object>();
            list.Add(asset);
            s_AssetSet.Add(asset);
        }

        internal static bool IsAsset(Object o) => s_AssetSet.Contains(o);

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!s_Assets.TryGetValue(Key(path), out var list)) return null;
            foreach (var a in list)
            {
                if (a.m_Destroyed) continue;
                if (systemTypeInstance.IsInstanceOfType(a)) return a;
                if (a is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance))
                {
                    var c = go.GetComponent(systemTypeInstance);
                    if (!(c is null)) return c;
                }
            }
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var o in Object.s_All.ToArray())
                if (!o.m_Destroyed && o is T t) result.Add(t);
            return result.ToArray();
        }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        [ThreadStatic] static bool s_InCallback;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        static void Write(LogType type, object message, string stack)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(string.IsNullOrEmpty(stack) ? text : text + Environment.NewLine + stack);
            if (s_InCallback) return;
            s_InCallback = true;
            try { Application.RaiseLog(text, stack ?? "", type); }
            finally { s_InCallback = false; }
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            foreach (var ev in new[] { logMessageReceived, logMessageReceivedThreaded })
                if (ev != null)
                    foreach (LogCallback h in ev.GetInvocationList())
                    {
                        try { h(condition, stackTrace, type); }
                        catch (Exception e) { Console.WriteLine(e); }
                    }
        }

        public static int targetFrameRate { get; set; } = -1;
    }
}
