// Stand-in for BepInEx 5 (BepInEx, BepInEx.Bootstrap): the plugin base type, its attributes, Paths and the chainloader
// that creates the manager object and adds every plugin whose hard dependencies are present, in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists here, while BepInEx 5 also defines SoftDependency = 2 for
        /// optional dependencies.
        /// </summary>
        [Flags] public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType() + " because it has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Stand-in only: BepInEx's preloader sets these paths from the game's folder before the game starts.
        public static void Initialize(string gameRootPath, string pluginPath)
        {
            Paths.BepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = pluginPath;
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger.OpenLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            var unityLog = new ManualLogSource("Unity Log");
            Application.logMessageReceived += (text, stack, type) => unityLog.Write(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error,
                string.IsNullOrEmpty(stack) ? text : text + Environment.NewLine + stack, console: false);
        }

        public static void Start()
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
            {
                Type[] types;
                try { types = Load(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var type in types)
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    // When a GUID is found twice, this stub keeps the one from the last DLL in
                    // path order and gives no message, whereas BepInEx 5 keeps the highest version
                    // and logs that it skips the others.
                    found[metadata.GUID] = new PluginInfo
                    {
                        Metadata = metadata, Type = type,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                    };
                }
            }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var loading = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g)) LoadPlugin(guid, found, loading);
            Log.LogMessage("Chainloader startup complete");
        }

        static void LoadPlugin(string guid, Dictionary<string, PluginInfo> found, HashSet<string> loading)
        {
            if (PluginInfos.ContainsKey(guid) || !loading.Add(guid)) return;
            var info = found[guid];
            foreach (var dep in info.Dependencies)
            {
                if (found.ContainsKey(dep.DependencyGUID)) LoadPlugin(dep.DependencyGUID, found, loading);
                if (!PluginInfos.ContainsKey(dep.DependencyGUID) && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {dep.DependencyGUID}");
                    return;
                }
            }
            Log.LogInfo($"Loading [{info}]");
            PluginInfos[guid] = info;
            try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type); }
            catch (Exception e)
            {
                PluginInfos.Remove(guid);
                Log.LogError($"Error loading [{info}] : {e}");
            }
        }

        // An assembly that this process already holds (the stand-ins, or one the host referenced) is used as it is.
        static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(file);
        }
    }
}
