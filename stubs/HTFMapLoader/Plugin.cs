// Stand-in for HTF Map Loader (com.howtofish.maploader): registers Maps/**/map.json packs as custom islands and loads their bundle scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HTFMapLoader
{
    [BepInPlugin(Guid, "HTF Map Loader", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.howtofish.maploader";
        public const string SpawnerPrefix = "HTFML_IslandPosition_";
        public const string RadarDotPrefix = "HTFML_Radar_";
        public const float TriggerRadius = 120f;

        private static readonly FieldInfo IslandIndexField =
            typeof(IslandSpawner).GetField("_islandIndex", BindingFlags.Instance | BindingFlags.NonPublic);

        private static Plugin _instance;
        private readonly List<MapPack> _maps = new List<MapPack>();
        private bool _registered;
        private bool _verifiedRegisteredTriggers;
        private bool _travelling;

        public static IReadOnlyList<MapPack> Maps => _instance != null ? _instance._maps : (IReadOnlyList<MapPack>)new MapPack[0];

        private void Awake()
        {
            _instance = this;
            Logger.LogInfo("HTF Map Loader ready; maps are registered once the game is up.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!_registered)
            {
                if (IslandManager.Instance == null) return;
                RegisterMaps();
                _registered = true;
            }
            if (!_verifiedRegisteredTriggers && IsGameplayWorldReady())
                _verifiedRegisteredTriggers = VerifyRegisteredTriggers();
            UpdateRadar();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsGameplayWorldReady()
            => Player.LocalPlayer != null && IslandManager.Instance != null && IslandManager.IsInitialized
               && !IslandManager.IsLoading && Island.CurIsland != null;

        private void RegisterMaps()
        {
            string root = Path.Combine(Paths.PluginPath, "Maps");
            string[] files = Directory.Exists(root) ? Directory.GetFiles(root, "map.json", SearchOption.AllDirectories) : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            IslandManager manager = IslandManager.Instance;
            foreach (string file in files)
            {
                MapPack map = MapPack.Read(file, out string error);
                if (map == null)
                {
                    Logger.LogWarning($"Skipping '{file}': {error}");
                    continue;
                }
                if (_maps.Exists(m => string.Equals(m.Id, map.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.LogWarning($"Skipping '{file}': map id '{map.Id}' is already registered.");
                    continue;
                }
                IslandInfo[] infos = manager.IslandInfos ?? new IslandInfo[0];
                map.Index = (byte)Math.Max(infos.Length, IslandManager.GameIslandCount);
                Array.Resize(ref infos, map.Index + 1);
                infos[map.Index] = new IslandInfo { SceneName = map.Scene, IslandPosition = map.Position };
                manager.IslandInfos = infos;
                _maps.Add(map);
                CreateSpawner(map, manager.gameObject.scene);
                Logger.LogInfo($"Registered map '{map.Id}' as island {map.Index} (scene '{map.Scene}', bundle '{map.Bundle}').");
            }
            Logger.LogInfo($"Registered {_maps.Count} custom map(s).");
        }

        private void CreateSpawner(MapPack map, Scene scene)
        {
            var go = new GameObject(SpawnerPrefix + map.Id);
            if (scene.IsValid() && go.scene != scene) SceneManager.MoveGameObjectToScene(go, scene);
            go.transform.position = map.Position;
            go.SetActive(false);
            IslandIndexField.SetValue(go.AddComponent<IslandSpawner>(), map.Index);
            var trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = TriggerRadius;
            go.AddComponent<TravelTrigger>().MapId = map.Id;
            go.SetActive(true);
            map.Spawner = go;
        }

        // Every registered island keeps its spawner, its travel trigger and its published info.
        private bool VerifyRegisteredTriggers()
        {
            int repaired = 0;
            IslandManager manager = IslandManager.Instance;
            foreach (MapPack map in _maps)
            {
                if (map.Spawner == null || map.Spawner.GetComponent<TravelTrigger>() == null)
                {
                    if (map.Spawner != null) Destroy(map.Spawner);
                    CreateSpawner(map, manager.gameObject.scene);
                    repaired++;
                }
                if (manager.GetIslandInfo(map.Index) == null)
                {
                    IslandInfo[] infos = manager.IslandInfos;
                    if (infos.Length <= map.Index) Array.Resize(ref infos, map.Index + 1);
                    infos[map.Index] = new IslandInfo { SceneName = map.Scene, IslandPosition = map.Position };
                    manager.IslandInfos = infos;
                    repaired++;
                }
            }
            Logger.LogInfo($"Verified {_maps.Count} registered trigger(s); repaired {repaired}.");
            return true;
        }

        // Finds the radar and adds a dot per registered map (coloured from its map.json); the radar shows and moves it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateRadar()
        {
            RadarUI radar = FindAnyObjectByType<RadarUI>();
            if (radar == null || _maps.Count == 0) return;
            MapDot[] dots = radar.IslandDots;
            if (dots == null) return;
            MapDot template = Array.Find(dots, d => d != null && d.Dot != null);
            foreach (MapPack map in _maps)
            {
                if (dots.Length <= map.Index) Array.Resize(ref dots, map.Index + 1);
                if (dots[map.Index] != null || template == null) continue;
                GameObject go = Instantiate(template.Dot.gameObject, template.Dot.transform.parent, false);
                go.name = RadarDotPrefix + map.Id;
                Image image = go.GetComponent<Image>();
                if (map.HasColor) image.color = map.Color;
                dots[map.Index] = new MapDot(image);
                dots[map.Index].Hide();
            }
            radar.IslandDots = dots;
        }

        // Travels the session to a registered custom island: its pack's bundle, then its scene.
        public static bool TravelTo(string mapId)
        {
            Plugin loader = _instance;
            if (loader != null && !loader._registered && IslandManager.Instance != null)
            {
                loader.RegisterMaps();
                loader._registered = true;
            }
            MapPack map = loader == null ? null : loader._maps.Find(m => string.Equals(m.Id, mapId, StringComparison.OrdinalIgnoreCase));
            if (map == null || loader._travelling)
            {
                loader?.Logger.LogWarning($"Can't travel to '{mapId}': {(map == null ? "no such registered map" : "already travelling")}.");
                return false;
            }
            loader.StartCoroutine(loader.Travel(map));
            return true;
        }

        private IEnumerator Travel(MapPack map)
        {
            _travelling = true;
            try
            {
                Logger.LogInfo($"Travelling to '{map.Id}' (island {map.Index}).");
                IslandManager.IsLoading = true;
                OnlineIslandManager.CurIsland = map.Index;
                OnlineIslandManager.CurMini = OnlineIslandManager.NoMini;
                OnlineIslandManager.ToggleTeleportPlayers(true, false);
                Island previous = Island.CurIsland;
                Island.CurIsland = null;
                if (previous != null && IslandManager.Instance != null && previous.gameObject.scene != IslandManager.Instance.gameObject.scene)
                    yield return SceneManager.UnloadSceneAsync(previous.gameObject.scene);
                if (map.LoadedBundle == null)
                {
                    AssetBundleCreateRequest read = AssetBundle.LoadFromFileAsync(map.BundlePath);
                    yield return read;
                    map.LoadedBundle = read.assetBundle;
                    if (map.LoadedBundle == null)
                    {
                        Logger.LogError($"Couldn't open the bundle '{map.BundlePath}' of map '{map.Id}'.");
                        IslandManager.IsLoading = false;
                        yield break;
                    }
                }
                Island.CurIsland = null;
                AsyncOperation load = SceneManager.LoadSceneAsync(map.Scene, LoadSceneMode.Additive);
                if (load == null)
                {
                    Logger.LogError($"The bundle of map '{map.Id}' holds no scene '{map.Scene}'.");
                    IslandManager.IsLoading = false;
                    yield break;
                }
                yield return load;
                Scene scene = SceneManager.GetSceneByName(map.Scene);
                Island island = null;
                GameObject holder = null;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    island = island != null ? island : root.GetComponentInChildren<Island>(true);
                    if (holder == null || string.Equals(root.name, "IslandHolder", StringComparison.OrdinalIgnoreCase)) holder = root;
                }
                if (island == null && holder != null) island = holder.AddComponent<Island>();
                Island.CurIsland = island;
                OnlineIslandManager.CurIsland = map.Index;
                IslandManager.IsLoading = false;
                Logger.LogInfo($"Loaded map '{map.Id}' from scene '{map.Scene}' (build index {scene.buildIndex}).");
            }
            finally
            {
                _travelling = false;
            }
        }

        // Sailing into a custom island's zone with the local player at the helm takes the session there.
        private class TravelTrigger : MonoBehaviour
        {
            public string MapId;

            private void OnTriggerEnter(Collider other)
            {
                Boat boat = other.GetComponentInParent<Boat>();
                if (boat == null || boat.Driver == null || boat.Driver != Player.LocalPlayer) return;
                MapPack map = _instance?._maps.Find(m => m.Id == MapId);
                if (map != null && OnlineIslandManager.CurIsland != map.Index) TravelTo(MapId);
            }
        }
    }

    public class MapPack
    {
        public string Id;
        public string Scene;
        public string Bundle;
        public string Folder;
        public Vector3 Position;
        public bool HasColor;
        public Color Color;
        public byte Index;
        internal GameObject Spawner;
        internal AssetBundle LoadedBundle;

        public string BundlePath => Path.Combine(Folder, Bundle);

        internal static MapPack Read(string file, out string error)
        {
            error = null;
            JObject json;
            try
            {
                json = JObject.Parse(File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            var map = new MapPack
            {
                Id = (string)json["id"],
                Scene = (string)(json["scene"] ?? json["sceneName"]),
                Bundle = (string)(json["bundle"] ?? json["bundleFile"] ?? json["bundleName"]),
                Folder = Path.GetDirectoryName(file)
            };
            if (string.IsNullOrEmpty(map.Id) || string.IsNullOrEmpty(map.Scene) || string.IsNullOrEmpty(map.Bundle))
            {
                error = "map.json needs \"id\", \"scene\" and \"bundle\"";
                return null;
            }
            if (json["position"] is JArray p && p.Count == 3) map.Position = new Vector3((float)p[0], (float)p[1], (float)p[2]);
            string colour = (string)json["radarColor"];
            if (!string.IsNullOrWhiteSpace(colour) && ColorUtility.TryParseHtmlString(colour.Trim(), out Color c))
            {
                c.a = 1f;
                map.HasColor = true;
                map.Color = c;
            }
            return map;
        }
    }
}
