/*
 * Makes custom islands playable by finding them, supplying spawns, completing their load and
 * skipping position rebases. CustomIslands finds them by scanning for IslandSpawner objects whose
 * names carry a fixed prefix, and the other types ask it whether an index is custom.
 * InitialSpawnFix supplies the main spawn point when the game's own initial-spawn lookup fails on
 * such an island. IslandLoadCompletion waits after each bundle scene loads until Island.CurIsland
 * belongs to it, then marks IslandManager initialized, raises the first-load event and carries out
 * any pending teleport. IslandRebase returns a zero moved-position diff for custom or unpublished
 * islands, and the island list is rescanned at most every two seconds.
 */
using BepInEx.Logging;
using FishNet.Object;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace BoomLagoon.MapLoaderFixes
{
    // --- Find the custom islands that HTFMapLoader registers ---------------------------
    //
    // Custom islands are reported by the spawn objects they leave behind: each IslandSpawner
    // is named after its map id and carries its registered index. Enumerating every
    // IslandSpawner keeps this independent of the loader's registration order.
    internal static class CustomIslands
    {
        /// <summary>
        /// A spawner's name is this prefix followed by its map id; Refresh strips the prefix, so a
        /// spawner named HTFML_IslandPosition_reef gives the id "reef".
        /// </summary>
        public const string SpawnerPrefix = "HTFML_IslandPosition_";

        /// <summary>
        /// Seconds of unscaled time that must pass between two scans in Refresh.
        /// </summary>
        private const float ScanInterval = 2f;

        /// <summary>
        /// One custom island: its map id, the index read from its spawner, and the spawner's
        /// transform, which serves as a fallback position and as the liveness test that forces a
        /// rescan once destroyed.
        /// </summary>
        internal struct Entry
        {
            public string Id;
            public byte Index;
            public Transform Anchor;
        }

        private static readonly AccessTools.FieldRef<IslandSpawner, byte> IslandIndexRef =
            AccessTools.FieldRefAccess<IslandSpawner, byte>("_islandIndex");
        /// <summary>
        /// TryGetIslandInfo treats a null accessor like an unpublished island and returns false.
        /// </summary>
        private static readonly AccessTools.FieldRef<IslandManager> InstanceRef =
            Reflect.StaticField<IslandManager>(typeof(IslandManager), "_instance");
        private static readonly AccessTools.FieldRef<IslandManager, IslandInfo[]> IslandInfosRef =
            Reflect.Field<IslandManager, IslandInfo[]>("_islandInfos");

        /// <summary>
        /// All returns this list itself, not a copy, so a caller that keeps it sees it cleared and
        /// refilled by later rescans.
        /// </summary>
        private static readonly List<Entry> Known = new List<Entry>();
        /// <summary>
        /// Unscaled time before which Refresh returns without scanning.
        /// </summary>
        private static float _nextScan;

        public static List<Entry> All
        {
            get
            {
                // The throttle makes reading All every frame cost a scan only once per
                // ScanInterval.
                Refresh();
                return Known;
            }
        }

        public static bool IsCustomIndex(byte index)
        {
            // Linear search, and it goes through All, so it can trigger a rescan.
            foreach (Entry e in All) if (e.Index == index) return true;
            return false;
        }

        /// <summary>
        /// Reads the manager's island info for an index; false until it has been published.
        /// </summary>
        public static bool TryGetIslandInfo(int index, out IslandInfo info)
        {
            info = null;
            if (InstanceRef == null || IslandInfosRef == null) return false;

            IslandManager manager = InstanceRef();
            if (manager == null) return false;

            IslandInfo[] infos = IslandInfosRef(manager);
            // An index outside the array, or a null slot, counts as not yet published.
            if (infos == null || index < 0 || index >= infos.Length) return false;

            info = infos[index];
            return info != null;
        }

        private static void Refresh()
        {
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanInterval;

            // Any destroyed anchor invalidates the whole cache, which is rebuilt from scratch
            // below.
            foreach (Entry entry in Known)
            {
                if (entry.Anchor == null) { Known.Clear(); break; }
            }
            // A non-empty cache whose anchors are all alive is kept, so spawners added later are
            // only picked up after some cached anchor is destroyed.
            if (Known.Count > 0) return;

            // FindObjectsOfTypeAll also returns inactive objects and assets outside any scene; the
            // scene validity check below drops the latter.
            IslandSpawner[] spawners = Resources.FindObjectsOfTypeAll<IslandSpawner>();
            foreach (IslandSpawner spawner in spawners)
            {
                if (spawner == null || !spawner.gameObject.scene.IsValid()) continue;
                if (!spawner.name.StartsWith(SpawnerPrefix, StringComparison.Ordinal)) continue;

                Known.Add(new Entry
                {
                    Id = spawner.name.Substring(SpawnerPrefix.Length),
                    Index = IslandIndexRef(spawner),
                    Anchor = spawner.transform
                });
            }

            if (Known.Count > 0)
                Plugin.Log?.LogInfo($"[Island] Tracking {Known.Count} custom island(s) from HTFMapLoader.");
        }
    }

    [HarmonyPatch(typeof(SpawnManager), "TryGetInitialPlayerSpawn")]
    internal static class InitialSpawnFix
    {
        private static readonly AccessTools.FieldRef<Transform> MainPlayerSpawnPointRef =
            Reflect.StaticField<Transform>(typeof(SpawnManager), "_mainPlayerSpawnPoint");

        /// <summary>
        /// Only the first successful resolution is logged.
        /// </summary>
        private static bool _logged;

        [HarmonyPostfix]
        private static void ResolveOnCustomMap(ref Vector3 position, ref float rotation, ref bool __result)
        {
            // Postfix only repairs failures: a native true result is left alone, and without the
            // accessor there is no spawn point to read.
            if (__result || MainPlayerSpawnPointRef == null) return;

            // Every guard below must pass: loaded and client-initialized, no mini island (CurMini
            // equal to byte.MaxValue), a registered custom index, and an island in a bundle scene;
            // otherwise the original false stands.
            if (IslandManager.IsLoading || !IslandManager.IsInitialized) return;
            if (OnlineIslandManager.Instance == null || !OnlineIslandManager.Instance.IsClientInitialized) return;
            if (OnlineIslandManager.CurMini != byte.MaxValue || Island.MiniIsland != null) return;
            if (Island.CurIsland == null) return;
            if (!CustomIslands.IsCustomIndex(OnlineIslandManager.CurIsland)) return;
            if (!SceneUtil.IsBundleScene(Island.CurIsland.gameObject.scene)) return;

            Transform spawnPoint = MainPlayerSpawnPointRef();
            // The static spawn point is used only when it lives in the current island's scene, so
            // a point left from another scene is ignored.
            if (spawnPoint == null || spawnPoint.gameObject.scene != Island.CurIsland.gameObject.scene)
                return;

            position = spawnPoint.position;
            // Only yaw is taken, since the out parameter is a single float.
            rotation = spawnPoint.eulerAngles.y;
            __result = true;

            if (_logged) return;
            _logged = true;
            Plugin.Log?.LogInfo(
                $"[Spawn] Resolving spawns on custom island {OnlineIslandManager.CurIsland} at {position}.");
        }
    }

    /// <summary>
    /// Lets first-load systems learn the custom island without living inside the bundle.
    /// </summary>
    internal sealed class IslandLoadCompletion : MonoBehaviour
    {
        // HTFMapLoader's prefixed scene load repeatedly nulls Island.CurIsland while awaiting;
        // a short timeout leaves IslandManager.IsInitialized permanently false on a custom map.
        private const float SettleTimeout = 15f;

        /// <summary>
        /// Null when IsInitialized has no setter; HandleSceneLoaded then does nothing, making the
        /// whole component inert.
        /// </summary>
        private static readonly Action<bool> SetIsInitialized =
            BoolSetter("IsInitialized");
        /// <summary>
        /// Reads the static OnFirstIslandLoaded delegate so it can be invoked from outside
        /// IslandManager.
        /// </summary>
        private static readonly AccessTools.FieldRef<Action>
            FirstIslandLoadedRef = Reflect.StaticField<Action>(
                typeof(IslandManager), "OnFirstIslandLoaded");

        /// <summary>
        /// Subscription follows enable state, so a disabled or destroyed component gets no scene
        /// callbacks.
        /// </summary>
        private void OnEnable()
            => SceneManager.sceneLoaded += HandleSceneLoaded;

        private void OnDisable()
            => SceneManager.sceneLoaded -= HandleSceneLoaded;

        /// <summary>
        /// One Complete coroutine per bundle scene; other scenes are ignored.
        /// </summary>
        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (SetIsInitialized == null
                || !SceneUtil.IsBundleScene(scene)) return;
            StartCoroutine(Complete(scene));
        }

        private static IEnumerator Complete(Scene scene)
        {
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();

            // The settle timeout is counted from after the two fixed steps.
            float deadline = Time.unscaledTime + SettleTimeout;
            // Polls once per frame; if the scene unloads first the coroutine ends silently, and
            // past the deadline it gives up with a warning.
            while (!IsLive(scene))
            {
                if (!scene.IsValid() || !scene.isLoaded) yield break;
                if (Time.unscaledTime > deadline)
                {
                    Plugin.Log?.LogWarning(
                        $"[Island] Bundle scene '{scene.name}' never published an Island; "
                        + "leaving IslandManager.IsInitialized alone. If this is a "
                        + "custom map, nobody will spawn on it.");
                    yield break;
                }
                yield return null;
            }

            // The flag is set and the event raised only when not already initialized, so a native
            // load that got there first gets no second fanout.
            if (!IslandManager.IsInitialized)
            {
                SetIsInitialized(true);
                Plugin.Log?.LogInfo(
                    $"[Island] '{scene.name}' is live; IslandManager.IsInitialized set "
                    + "(HTFMapLoader bypasses the native load that would have done it, "
                    + "which is what left players bodiless).");
                RaiseFirstIslandLoaded();
            }

            // HonourPendingTeleport clears the request once it has been carried out.
            HonourPendingTeleport();
        }

        /// <summary>
        /// A scene is live once the game's current island object sits in it.
        /// </summary>
        private static bool IsLive(Scene scene)
            => Island.CurIsland != null
               && Island.CurIsland.gameObject.scene == scene;

        /// <summary>
        /// Reuses the game's own startup fanout; a throwing handler is logged, not rethrown.
        /// </summary>
        private static void RaiseFirstIslandLoaded()
        {
            // A missing accessor or an event with no subscribers leaves nothing to raise.
            Action raised = FirstIslandLoadedRef == null
                ? null : FirstIslandLoadedRef();
            if (raised == null) return;

            try
            {
                // Handlers run as one multicast call, so a throwing handler stops those after it;
                // the catch only keeps the exception out of the coroutine.
                raised();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"[Island] An OnFirstIslandLoaded handler threw: {ex}");
            }
        }

        /// <summary>
        /// Carries out a pending teleport request once the island is really ready: the server
        /// moves the live players to its spawn positions, the boat follows, and the request is cleared.
        /// </summary>
        private static void HonourPendingTeleport()
        {
            if (!OnlineIslandManager.TeleportPlayers) return;

            bool toMini = OnlineIslandManager.TeleportToMini;
            // Only the server, when it has a local player, moves every alive player, to the mini
            // or main spawn as the pending flag says.
            if (Server.Instance != null && Server.Instance.IsServerInitialized &&
                Player.LocalPlayer != null)
            {
                Vector3 position = toMini ? SpawnManager.MiniSpawnPos : SpawnManager.MainSpawnPos;
                float rotation = toMini ? SpawnManager.MiniSpawnRot : SpawnManager.MainSpawnRot;
                foreach (Player player in PlayerManager.AlivePlayers)
                    Server.Instance.TeleportPlayer(player, position, rotation);
            }

            // Any client with a local player and a boat manager moves the boat to the spawn
            // derived from the local player's position.
            if (Player.LocalPlayer != null && BoatManager.Instance != null)
            {
                Vector3 pos = Player.LocalPlayer.Transform.position;
                BoatManager.Instance.TryMoveBoat(SpawnManager.GetBoatSpawnPos(pos),
                                                 SpawnManager.GetBoatSpawnRot(pos));
            }

            // Clearing both flags keeps a later scene load from repeating the teleport.
            OnlineIslandManager.ToggleTeleportPlayers(false, false);
            Plugin.Log?.LogInfo("[Island] Honoured the pending teleport request and cleared it.");
        }

        // --- Small reflection helpers --------------------------------------------------

        private static Action<bool> BoolSetter(string property)
        {
            MethodInfo setter = AccessTools.PropertySetter(typeof(IslandManager), property);
            if (setter == null)
            {
                Plugin.Log?.LogWarning(
                    $"[Reflect] IslandManager.{property} has no setter; custom-map load completion stands down.");
                return null;
            }
            // The delegate has no target object, which works because IsInitialized is static (it
            // is read as IslandManager.IsInitialized).
            return (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>), setter);
        }
    }

    /// <summary>
    /// On a custom island, or on one whose info is not yet published, world items are
    /// restored without a moved-position rebase.
    /// </summary>
    [HarmonyPatch(typeof(IslandManager), "GetCurIslandMovedDiff")]
    internal static class IslandRebase
    {
        [HarmonyPrefix]
        private static bool NoDiffOnCustomIsland(ref Vector3 __result)
        {
            // Before the online manager exists the original runs unchanged.
            if (OnlineIslandManager.Instance == null) return true;

            byte index = OnlineIslandManager.CurIsland;
            // The original runs only for a non-custom index whose info is published; a custom
            // index, or any index without info, skips it and gets a zero diff.
            if (!CustomIslands.IsCustomIndex(index)
                && CustomIslands.TryGetIslandInfo(index, out IslandInfo _))
                return true;

            Plugin.Log?.LogInfo(
                $"[Island] Restoring legacy world items on island {index} without a moved-position rebase.");
            __result = Vector3.zero;
            return false;
        }
    }
}
