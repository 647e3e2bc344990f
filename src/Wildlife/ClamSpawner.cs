/*
 * Gives every empty direct child of IslandHolder/CreatureSpawners its own clam ItemSpawner
 * whenever the lagoon scene loads. The flow mirrors BirdSpawner: a cached Clam Item is found once,
 * and CreateSpawnerFor builds each spawner inactive, fills its private fields by reflection, and
 * then activates it. The settings differ from the seagull's: spawn-dead true, in-air false, a 20 s
 * delay, a unit box and a cap of 3 written to each zone's spawner.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Wildlife
{
    public class ClamSpawner : LagoonSceneComponent
    {
        private const string SpawnerZonesParentName = "CreatureSpawners";

        /// <summary>
        /// Each zone's spawner gets its own cap of 3, so five zones carry five separate caps.
        /// </summary>
        private const int   MaxPerZone         = 3;
        private const float SpawnDelaySeconds  = 20f;

        private static readonly FieldInfo IsActiveField
            = typeof(ItemSpawner).GetField("_isActive", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ItemToSpawnField
            = typeof(ItemSpawner).GetField("_itemToSpawn", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnsDeadCreatureField
            = typeof(ItemSpawner).GetField("_spawnsDeadCreature", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo UseRandomRotationField
            = typeof(ItemSpawner).GetField("_useRandomRotation", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo MaxItemsSpawnedField
            = typeof(ItemSpawner).GetField("_maxItemsSpawned", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnInstantField
            = typeof(ItemSpawner).GetField("_spawnInstant", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo OnlySpawnOnceField
            = typeof(ItemSpawner).GetField("_onlySpawnOnce", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnInAirField
            = typeof(ItemSpawner).GetField("_spawnInAir", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnDelayField
            = typeof(ItemSpawner).GetField("_spawnDelay", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnCountField
            = typeof(ItemSpawner).GetField("_spawnCount", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnBoxField
            = typeof(ItemSpawner).GetField("_spawnBox", BindingFlags.Instance | BindingFlags.NonPublic);

        private static Item _clamPrefab;

        protected override void OnLagoonLoaded(Scene scene)
        {
            var islandHolder = SceneUtil.FindIslandHolder(scene);
            if (islandHolder == null) return;

            var spawnerZonesParent = islandHolder.transform.Find(SpawnerZonesParentName);
            // A missing CreatureSpawners child means no clams and no log line, unlike the warning
            // BirdSpawner gives for a missing marker.
            if (spawnerZonesParent == null)
                return;

            EnsureClamPrefab();
            if (_clamPrefab == null)
            {
                Plugin.Log?.LogWarning("[Wildlife] 'Clam' Item prefab not found in memory; skipping clam spawners.");
                return;
            }

            int count = 0;
            // Iterates direct children only, in sibling order. New spawners are parented to the
            // zone rather than to spawnerZonesParent, so this enumeration is not disturbed.
            foreach (Transform zone in spawnerZonesParent)
            {
                // A zone that already has a child is treated as done, so repeated load events add
                // nothing.
                if (zone.childCount > 0)
                    continue;
                // Failures are caught per zone: each one is logged with the zone name and the loop
                // moves on, and count includes only the zones that succeeded.
                try
                {
                    CreateSpawnerFor(zone);
                    count++;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError($"[Wildlife] Failed to create clam spawner for '{zone.name}': {e}");
                }
            }

            if (count > 0)
                Plugin.Log?.LogInfo($"[Wildlife] Created {count} clam spawner(s) around the shoreline.");
        }

        private static void CreateSpawnerFor(Transform zone)
        {
            var go = new GameObject("ClamItemSpawner");
            go.transform.SetParent(zone, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale    = Vector3.one;
            go.SetActive(false);

            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // A unit box with unit local scale, so the zone transform's own scale decides the
            // covered area. For example, a zone scaled 4x1x6 gives a 4x1x6 box.
            box.size      = Vector3.one;
            box.center    = Vector3.zero;

            var spawner = go.AddComponent<ItemSpawner>();

            SetField(IsActiveField,            spawner, true);
            SetField(ItemToSpawnField,         spawner, _clamPrefab);
            // These literals must stay bool and int so they match the field types; a float where
            // an int is expected would make SetValue throw.
            SetField(SpawnsDeadCreatureField,  spawner, true);
            SetField(UseRandomRotationField,   spawner, true);
            SetField(MaxItemsSpawnedField,     spawner, MaxPerZone);
            SetField(SpawnInstantField,        spawner, true);
            SetField(OnlySpawnOnceField,       spawner, false);
            SetField(SpawnInAirField,          spawner, false);
            SetField(SpawnDelayField,          spawner, SpawnDelaySeconds);
            SetField(SpawnCountField,          spawner, 1);
            SetField(SpawnBoxField,            spawner, box);

            // Activated last, after every field is set, so ItemSpawner's Awake and OnEnable see
            // the configured values.
            go.SetActive(true);
        }

        private static void SetField(FieldInfo field, object target, object value)
        {
            // Skips only this one setting; the others still apply, and the spawner is still
            // activated.
            if (field == null)
            {
                Plugin.Log?.LogWarning("[Wildlife] ItemSpawner field layout changed; a clam spawner setting was skipped.");
                return;
            }
            field.SetValue(target, value);
        }

        private static void EnsureClamPrefab()
        {
            if (_clamPrefab != null)
                return;

            // Takes the first Item whose name contains Clam, in any case. FindObjectsOfTypeAll
            // returns results in no defined order, so a different matching name could be picked.
            foreach (var item in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (item == null)
                    continue;
                if (item.name.IndexOf("Clam", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _clamPrefab = item;
                return;
            }
        }
    }
}
