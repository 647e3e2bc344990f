using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BoomLagoon.Diagnostics;
using FishNet.Object;
using BoomLagoon.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BoomLagoon.Explosives
{
    /// <summary>
    /// An air raid for islands without their own bomber. It loads a bomber, a mushroom cloud and a
    /// siren from a bundle in the mod's folder. It brings the bomber in beside the island while the
    /// host's raid wants it, and fades it out again afterwards. Without the bundle, air raids only
    /// fly where the map has its own bomber.
    /// </summary>
    public class RaidKit : MonoBehaviour
    {
        private const string BundleFolder = "RaidKit";
        private const string BundleFile = "boomlagoon_raidkit";
        private const string FadeMaterialName = "M_BomberFade";
        private const float FadeSeconds = 5f;
        /// <summary>
        /// How long the bomber waits before it starts to fade in.
        /// </summary>
        private const float AppearDelaySeconds = 5f;
        /// <summary>
        /// The kit is checked this often rather than every frame.
        /// </summary>
        private const float CheckInterval = 0.25f;
        private static AssetBundle _bundle;
        private static GameObject _bomberPrefab;
        private static GameObject _cloudPrefab;
        private static GameObject _sirenPrefab;
        private static Material _fadeMaterial;
        private static bool _loading;
        private static bool _failed;

        private GameObject _holder;
        private BomberRaid _raid;
        private BomberFade _fade;
        private bool _leaving;
        private float _nextCheck;
        private string _planRaw;
        private BomberFlightPlan _plan;
        private Island _hostIsland;

        /// <summary>
        /// The bundle's fade material. It is null until the bundle has loaded, or if the bundle has
        /// none.
        /// </summary>
        internal static Material FadeMaterial => _fadeMaterial;

        /// <summary>
        /// Waits for a load that is already running. If nothing has been loaded yet and no load has
        /// failed, it starts the load and waits for that.
        /// </summary>
        internal static IEnumerator EnsureLoaded()
        {
            // The flag is static, so every kit instance waits on the one shared load instead of
            // opening the bundle a second time.
            while (_loading)
                yield return null;
            // A failed load is never retried, because _failed stays set for the rest of the
            // session and Update also stops starting loads.
            if (_bomberPrefab == null && !_failed)
                yield return Load();
        }

        private void Update()
        {
            // Unscaled time keeps the check running while the game is paused or time-scaled.
            if (Time.unscaledTime < _nextCheck)
                return;
            _nextCheck = Time.unscaledTime + CheckInterval;

            // This runs before the wanted check, so that on an island change the host's plan is
            // already cleared when Wanted reads it.
            HostWatchIsland();

            // Whatever destroyed the kit also destroyed the raid with it.
            if (_holder == null && _raid != null)
                Forget();

            // The server is gone or the players are back in the lagoon: remove the kit at once.
            if (_holder != null && (Server.Instance == null || RaidIsland.IsLagoon))
            {
                // No fade here, so the kit vanishes in the same check even when a bomb is still
                // falling.
                Object.Destroy(_holder);
                Forget();
                return;
            }

            // Only one branch below runs per check. A kit that is wanted and already present, and
            // not leaving, is left alone.
            bool wanted = Wanted();
            if (wanted && _holder == null)
            {
                // While the load runs, this check does nothing and the spawn waits for a later
                // check after the prefab arrives.
                if (_bomberPrefab != null && !_failed)
                    Spawn();
                else if (!_loading && !_failed)
                    StartCoroutine(Load());
            }
            else if (wanted && _leaving)
            {
                // The raid was wanted again before the fade finished, take it back.
                _leaving = false;
                // A zero delay means the take-back starts at once, without the appear delay a
                // fresh spawn gets.
                _fade?.FadeIn(FadeSeconds, 0f);
            }
            else if (!wanted && _holder != null && !_leaving
                && (_raid == null || !_raid.Busy)) // never under a bomb still falling
            {
                // Set before FadeOut so the next checks do not start a second fade while this one
                // runs.
                _leaving = true;
                // Fade the bomber out before the kit is removed.
                if (_fade != null)
                    _fade.FadeOut(FadeSeconds, Despawn);
                else
                    Despawn();
            }
        }

        /// <summary>
        /// When the players move to another island, the host clears its raid plan and releases
        /// the active raid.
        /// </summary>
        private void HostWatchIsland()
        {
            Island island = RaidIsland.Current;
            // Reference comparison, so the body runs once per island change, including the change
            // to or from null.
            if (island == _hostIsland)
                return;
            _hostIsland = island;
            // The island is recorded on every machine, so a client that later becomes host does
            // not react to an old change.
            if (!HostSettings.IsHost)
                return;
            if (!string.IsNullOrEmpty(HostSettings.RaidPlan))
                HostSettings.SetRaidPlan(null);
            AirRaidQueue.ReleaseActive("the players left its island");
        }

        /// <summary>
        /// Whether this machine wants the kit now. That is only on an island whose map has no
        /// bomber of its own, with the server up and bombers enabled.
        /// </summary>
        private bool Wanted()
        {
            // Mirrors the teardown conditions in Update, so a kit that is removed is not wanted
            // again in the same check.
            if (Server.Instance == null || RaidIsland.Current == null || RaidIsland.IsLagoon
                || !HostSettings.BomberEnabled)
                return false;
            // The map's own bomber takes precedence over the kit.
            BomberRaid own = BomberRaid.Instance;
            // IsKit tells the kit's own BomberRaid apart from a map bomber, so the kit's raid does
            // not veto itself.
            if (own != null && !own.IsKit)
                return false;
            // On the host, a raid still owed or waiting for an island it can fly over wants
            // the kit. Otherwise the host's plan decides, until its bomber has settled home.
            if (HostSettings.IsHost
                && (AirRaidQueue.Owed || AirRaidQueue.AnyWaiting(RaidIsland.CanFly)))
                return true;
            BomberFlightPlan plan = CurrentPlan();
            // A plan that parses to null, or has settled home by network time, releases the kit on
            // this machine.
            return plan != null && !plan.SettledHome(BomberRaid.NetTime());
        }

        /// <summary>
        /// The parsed plan, re-parsed only when the host's message itself changed.
        /// </summary>
        private BomberFlightPlan CurrentPlan()
        {
            string raw = HostSettings.RaidPlan;
            // Null and unchanged strings compare equal here, so an absent plan is parsed only
            // once, not every check.
            if (raw != _planRaw)
            {
                _planRaw = raw;
                _plan = BomberFlightPlan.Parse(raw);
            }
            return _plan;
        }

        /// <summary>
        /// Creates the bomber beside the island, together with the cloud and the siren when the
        /// bundle has them. It then fades the bomber in and rigs the raid on it.
        /// </summary>
        private void Spawn()
        {
            // Bails out before creating anything, so a failed attempt simply retries on the next
            // check.
            if (!RaidIsland.TryGetCenter(out Vector3 center))
                return;
            Scene scene = RaidIsland.Scene;
            if (!scene.IsValid() || !scene.isLoaded)
                return;

            // For example, a centre at (0,0,0) with the lagoon origin far along -Z and a distance
            // of 800 puts the holder at (0,0,-800).
            Vector3 offset = SpawnDirection(center) * HostSettings.KitSpawnDistance;
            Vector3 origin = center + offset;
            // The bomber keeps the island centre's height whatever the direction vector held.
            origin.y = center.y;

            _holder = new GameObject("BoomLagoonRaidKit");
            // Moving it into the island's scene means it is unloaded along with that scene.
            SceneManager.MoveGameObjectToScene(_holder, scene);
            _holder.transform.position = origin;

            GameObject planeObject = Object.Instantiate(_bomberPrefab, _holder.transform);
            planeObject.name = Config.Bomber.RootName;
            planeObject.transform.localPosition = Vector3.zero;
            GameObject cloudObject = _cloudPrefab != null
                ? Object.Instantiate(_cloudPrefab, _holder.transform) : null;
            if (cloudObject != null)
                cloudObject.name = Config.FatManBomb.MushroomCloudObjectName;
            GameObject sirenObject = _sirenPrefab != null
                ? Object.Instantiate(_sirenPrefab, _holder.transform) : null;
            // A siren prefab without an AudioSource still spawns, but the raid then gets a null
            // siren.
            AudioSource siren = sirenObject != null ? sirenObject.GetComponent<AudioSource>() : null;
            if (siren != null)
                GameAudio.Route(siren);

            // Hand the kit and its cloud to the bomb manager before rigging the raid.
            FatManBombManager.UseRaidKit(this, cloudObject);

            Transform planeTransform = BomberManager.FindChild(planeObject.transform, Config.Bomber.PlaneName);
            Transform bombTransform = BomberManager.FindChild(planeObject.transform, Config.Bomber.BombName);
            // This marks the whole kit as failed, not only this spawn, so no later island tries
            // again this session.
            if (planeTransform == null || bombTransform == null)
            {
                Plugin.Log?.LogWarning("[RaidKit] The kit's bomber is missing its plane or bomb; no air raid here.");
                Object.Destroy(_holder);
                Forget();
                _failed = true;
                return;
            }

            _fade = planeObject.AddComponent<BomberFade>();
            // The material can be null when the bundle lacks it. BomberFade receives it as is.
            _fade.Init(_fadeMaterial, false);
            _fade.FadeIn(FadeSeconds, AppearDelaySeconds);
            _leaving = false;

            // The fade goes on before the raid, so the bomber is already set to fade in when the
            // raid starts.
            _raid = planeObject.AddComponent<BomberRaid>();
            _raid.Init(planeObject.GetComponent<Animation>(), planeTransform, bombTransform,
                siren, true, _holder.transform);
            Plugin.Log?.LogInfo($"[RaidKit] Bomber brought in at {origin}, {HostSettings.KitSpawnDistance:F0} m from the island's centre.");
        }

        /// <summary>
        /// The side the bomber comes from. It is the bearing from the island toward the lagoon's
        /// origin, or +X when there is none.
        /// </summary>
        private static Vector3 SpawnDirection(Vector3 center)
        {
            if (RaidIsland.TryGetLagoonOrigin(out Vector3 lagoon))
            {
                Vector3 toLagoon = lagoon - center;
                toLagoon.y = 0f;
                // Within 1 m of the lagoon origin the bearing is unreliable, so +X is used
                // instead.
                if (toLagoon.sqrMagnitude > 1f)
                    return toLagoon.normalized;
            }
            return Vector3.right;
        }

        /// <summary>
        /// Removes the kit. On the host, it also clears the raid plan.
        /// </summary>
        private void Despawn()
        {
            if (_holder != null)
                Object.Destroy(_holder);
            Forget();
            // Only the host owns the plan. Clients just drop their local kit and wait for the
            // host's plan to change.
            if (HostSettings.IsHost && !string.IsNullOrEmpty(HostSettings.RaidPlan))
                HostSettings.SetRaidPlan(null);
            Plugin.Log?.LogInfo("[RaidKit] Bomber unloaded.");
        }

        private void Forget()
        {
            // Only references are cleared. Destroying the holder is up to the caller.
            _holder = null;
            _raid = null;
            _fade = null;
            _leaving = false;
        }

        /// <summary>
        /// Loads the bundle from the mod's folder asynchronously. It picks out the bomber, the
        /// cloud, the siren and the fade material.
        /// </summary>
        private static IEnumerator Load()
        {
            _loading = true;
            try
            {
                // The bundle path is relative to the plugin DLL, not to the working directory.
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                string path = Path.Combine(Path.Combine(folder, BundleFolder), BundleFile);
                if (!File.Exists(path))
                {
                    _failed = true;
                    Plugin.Log?.LogWarning($"[RaidKit] Raid kit bundle not found at {path}; air raids only fly over the lagoon.");
                    yield break;
                }

                // A bundle opened earlier is reused, because Unity refuses to load the same bundle
                // file twice.
                if (_bundle == null)
                {
                    AssetBundleCreateRequest read = AssetBundle.LoadFromFileAsync(path);
                    yield return read;
                    _bundle = read.assetBundle;
                    if (_bundle == null)
                    {
                        _failed = true;
                        Plugin.Log?.LogWarning($"[RaidKit] Couldn't open the raid kit bundle at {path}.");
                        yield break;
                    }
                }

                AssetBundleRequest request = _bundle.LoadAllAssetsAsync();
                yield return request;

                // Names are matched without regard to case. If two assets share a name, the last
                // one wins.
                foreach (Object asset in request.allAssets)
                {
                    if (asset is Material material && Is(material.name, FadeMaterialName))
                        _fadeMaterial = material;
                    if (asset is GameObject prefab)
                    {
                        if (Is(prefab.name, Config.Bomber.RootName))
                            _bomberPrefab = prefab;
                        else if (Is(prefab.name, Config.FatManBomb.MushroomCloudObjectName))
                            _cloudPrefab = prefab;
                        else if (Is(prefab.name, Config.Bomber.SirenName))
                            _sirenPrefab = prefab;
                    }
                }

                // The cloud, siren and fade are optional, but without the bomber the kit cannot
                // work at all.
                if (_bomberPrefab == null)
                {
                    _failed = true;
                    Plugin.Log?.LogWarning("[RaidKit] The raid kit bundle has no Bomber prefab.");
                    yield break;
                }

                Plugin.Log?.LogInfo($"[RaidKit] Loaded the raid kit (cloud {(_cloudPrefab != null ? "found" : "MISSING")}, siren {(_sirenPrefab != null ? "found" : "MISSING")}, fade {(_fadeMaterial != null ? "found" : "MISSING")}).");
            }
            finally
            {
                // finally runs when a yield break exits, or when the coroutine is stopped, so
                // waiters in EnsureLoaded are always released.
                _loading = false;
            }
        }

        private static bool Is(string name, string wanted) =>
            string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase);
    }
}
