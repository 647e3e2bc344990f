/*
 * Serves as the entry point BepInEx loads. Awake stores the logger, binds every config group,
 * applies Harmony patches, and then attaches the plugin's feature components to its own
 * GameObject. Reflect and SceneUtil are shared helpers: Reflect builds field accessors that come
 * back null instead of throwing when a game field is absent, and SceneUtil finds the IslandHolder
 * root, tests horizontal distance and resolves the local player's position.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BoomLagoon.Wildlife;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon
{
    /// <summary>
    /// BepInEx loads this plugin only when the plugin named by HTFMapLoaderGuid is installed, and
    /// it loads that plugin first.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(HTFMapLoaderGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so every patch this plugin applies is grouped under it.
        /// </summary>
        public const string PluginGuid    = "melrevo.howtofish.boomlagoon";
        public const string PluginName    = "BoomLagoon";
        public const string PluginVersion = "1.4.0";
        private const string HTFMapLoaderGuid  = "com.howtofish.maploader";

        /// <summary>
        /// Assigned first in Awake. Other code logs through ?., so anything logged before Awake is
        /// silently dropped.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // Must come before any setting is read: SkipIdleUpdate and Telemetry.Enabled read
            // false until they are bound, so reading them earlier would skip both the idle patch
            // and telemetry.
            BindConfig();
            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // SaveServer postfix. The idle skip goes through Install instead, and only when its
            // setting is on.
            _harmony.PatchAll();
            if (BoomLagoon.Config.MapLoader.SkipIdleUpdate.Value)
                MapLoaderFixes.MapLoaderIdleSkip.Install(_harmony);

            // AddComponent runs each component's Awake and OnEnable immediately, so they start in
            // this order. ClamSpawner and BirdSpawner subscribe to sceneLoaded in their OnEnable.
            gameObject.AddComponent<Net.HostSettings>();
            gameObject.AddComponent<MapLoaderFixes.IslandLoadCompletion>();
            gameObject.AddComponent<MapLoaderFixes.CurrentIslandSync>();

            gameObject.AddComponent<ClamSpawner>();
            gameObject.AddComponent<BirdSpawner>();
            gameObject.AddComponent<Amenities.BakedPurchasableWiring>();
            gameObject.AddComponent<Amenities.ShopProgressionFilter>();

            gameObject.AddComponent<Amenities.SellerNpcSpawner>();

            gameObject.AddComponent<Ramps.RampBooster>();
            gameObject.AddComponent<Explosives.FatManBombManager>();
            gameObject.AddComponent<Explosives.BomberManager>();
            gameObject.AddComponent<Explosives.RaidKit>();
            gameObject.AddComponent<Explosives.IslandFoliage>();
            gameObject.AddComponent<Surfaces.DecalReceivers>();
            gameObject.AddComponent<Surfaces.FootstepSurfaces>();

            gameObject.AddComponent<Flares.FlareShop>();
            AddTelemetry();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void AddTelemetry()
        {
            if (!BoomLagoon.Config.Telemetry.Enabled.Value)
                return;

            if (BoomLagoon.Config.Telemetry.ProbeMethods.Value)
                Diagnostics.PerfProbes.Install(_harmony);
            gameObject.AddComponent<Diagnostics.PerfTelemetry>();
            gameObject.AddComponent<Diagnostics.SceneCensus>();
        }

        private void BindConfig()
        {
            // The bare Config here is BaseUnityPlugin's ConfigFile for this plugin.
            BoomLagoon.Config.Bind(Config);
        }
    }

    /// <summary>
    /// FieldRef accessors for engine/helper fields this plugin reads.
    /// When a BepInEx/Assembly-CSharp update removes a field, the lookup
    /// returns null, and callers skip the work (degraded behaviour) instead
    /// of throwing. Each miss is logged when the accessor is created.
    /// </summary>
    internal static class Reflect
    {
        /// <summary>
        /// The returned FieldRef takes no argument and yields a ref to the static field. A null
        /// return must be checked before it is invoked.
        /// </summary>
        public static HarmonyLib.AccessTools.FieldRef<T> StaticField<T>(System.Type owner, string name)
        {
            var f = HarmonyLib.AccessTools.Field(owner, name);
            if (f == null)
            {
                Plugin.Log?.LogWarning(
                    $"[Reflect] {owner.Name}.{name} is gone; the code that reads it will stand down.");
                return null;
            }
            return HarmonyLib.AccessTools.StaticFieldRefAccess<T>(f);
        }

        /// <summary>
        /// Same contract for instance fields: the delegate takes the owner instance and yields a
        /// ref to its field.
        /// </summary>
        public static HarmonyLib.AccessTools.FieldRef<TOwner, TField> Field<TOwner, TField>(string name)
        {
            var f = HarmonyLib.AccessTools.Field(typeof(TOwner), name);
            if (f == null)
            {
                Plugin.Log?.LogWarning(
                    $"[Reflect] {typeof(TOwner).Name}.{name} is gone; the code that reads it will stand down.");
                return null;
            }
            return HarmonyLib.AccessTools.FieldRefAccess<TOwner, TField>(f);
        }
    }
    internal static class SceneUtil
    {
        public const float ZoneRadius = 240f;

        /// <summary>
        /// Checks root objects only, case-insensitively, and returns the first match, or null. An
        /// IslandHolder nested under another object is not found.
        /// </summary>
        public static GameObject FindIslandHolder(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root != null && string.Equals(root.name, "IslandHolder",
                    System.StringComparison.OrdinalIgnoreCase))
                    return root;
            }
            return null;
        }

        /// <summary>
        /// Unity gives buildIndex -1 to scenes that are not in the build settings, such as scenes
        /// loaded from AssetBundles. An invalid scene returns false.
        /// </summary>
        public static bool IsBundleScene(Scene scene) => scene.IsValid() && scene.buildIndex < 0;

        /// <summary>
        /// Ignores height and compares squared distances. For example, dx 144 and dz 192 give 20736
        /// + 36864 = 57600, which equals 240 squared, and this counts as inside because the test is
        /// &lt;=.
        /// </summary>
        public static bool WithinZone(Vector3 center, Vector3 pos)
        {
            float dx = pos.x - center.x;
            float dz = pos.z - center.z;
            return dx * dx + dz * dz <= ZoneRadius * ZoneRadius;
        }

        /// <summary>
        /// The current player position, preferring
        /// <c>Player.LocalPlayer.Transform</c>; only falls back to
        /// <c>Camera.main</c> when no local player exists yet.
        /// </summary>
        public static bool TryGetLocalPosition(out Vector3 position)
        {
            Player local = Player.LocalPlayer;
            if (local != null && local.Transform != null)
            {
                position = local.Transform.position;
                return true;
            }
            var cam = Camera.main;
            if (cam != null)
            {
                position = cam.transform.position;
                return true;
            }
            // On false the out value is Vector3.zero, so callers must check the return value
            // before using the position.
            position = default;
            return false;
        }

        /// <summary>
        /// Removes one trailing, case-sensitive "(Clone)" and any spaces before it. "Clam (Clone)"
        /// becomes "Clam", "A(Clone)(Clone)" becomes "A(Clone)", and null or empty is returned as
        /// it is.
        /// </summary>
        public static string StripClone(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            const string suffix = "(Clone)";
            return name.EndsWith(suffix, System.StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length).TrimEnd()
                : name;
        }
    }
}
