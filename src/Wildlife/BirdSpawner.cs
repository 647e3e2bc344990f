/*
 * Adds one seagull ItemSpawner under the lagoon's bird marker each time the lagoon scene loads.
 * OnLagoonLoaded finds IslandHolder/BirdSpawners/SeagullSpawner and leaves it alone if it already
 * has a child. It then finds and caches a Seagull Item and hands off to CreateSpawnerFor.
 * CreateSpawnerFor builds an inactive GameObject with a trigger box and an ItemSpawner, writes the
 * spawner's private fields by reflection, and only then activates it. The FieldInfo lookups and
 * the prefab cache are static, so they are shared across scene loads and across instances.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoomLagoon.Wildlife
{
    public class BirdSpawner : LagoonSceneComponent
    {
        private const string MarkerParentName = "BirdSpawners";
        private const string MarkerName       = "SeagullSpawner";

        /// <summary>
        /// Each constant is written into the matching private ItemSpawner field. Its C# type must
        /// match that field exactly, because FieldInfo.SetValue throws on a mismatch, and
        /// OnLagoonLoaded catches that throw and logs it.
        /// </summary>
        private const bool  SpawnsDeadCreature = false;
        private const int   StartFrequencyForRadio = 98;
        private const bool  UseRandomRotation  = true;
        private const int   MaxItemsSpawned    = 3;
        private const bool  SpawnInstant       = true;
        private const bool  OnlySpawnOnce      = false;
        private const bool  SpawnInAir         = true;
        private const float SpawnDelaySeconds  = 180f;
        private const int   SpawnCount         = 1;

        /// <summary>
        /// Local size of the trigger box. The spawner object has unit local scale, so the box's
        /// world size also scales with the marker's scale.
        /// </summary>
        private static readonly Vector3 SpawnBoxSize = new Vector3(50f, 1f, 50f);

        /// <summary>
        /// Each lookup is resolved once, when the class is first used. A renamed field gives null,
        /// which SetField reports and skips instead of throwing.
        /// </summary>
        private static readonly FieldInfo IsActiveField
            = typeof(ItemSpawner).GetField("_isActive", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ItemToSpawnField
            = typeof(ItemSpawner).GetField("_itemToSpawn", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnsDeadCreatureField
            = typeof(ItemSpawner).GetField("_spawnsDeadCreature", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo StartFrequencyForRadioField
            = typeof(ItemSpawner).GetField("_startFrequencyForRadio", BindingFlags.Instance | BindingFlags.NonPublic);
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

        /// <summary>
        /// Static cache kept across scene loads. Unity's == reports a destroyed object as null, so
        /// a destroyed match is searched for again.
        /// </summary>
        private static Item _seagullPrefab;

        protected override void OnLagoonLoaded(Scene scene)
        {
            var islandHolder = SceneUtil.FindIslandHolder(scene);
            if (islandHolder == null) return;

            var marker = islandHolder.transform.Find($"{MarkerParentName}/{MarkerName}");
            if (marker == null)
            {
                Plugin.Log?.LogWarning($"[Wildlife] '{MarkerParentName}/{MarkerName}' marker not found; skipping bird spawner.");
                return;
            }

            // Any existing child, whatever it is, counts as a spawner already present, so further
            // load events for this marker do not stack another one.
            if (marker.childCount > 0)
                return;

            // The search runs only until a match is found. After that, the cached Item is reused
            // on every later load.
            EnsureSeagullPrefab();
            if (_seagullPrefab == null)
            {
                Plugin.Log?.LogWarning("[Wildlife] 'Seagull' Item prefab not found in memory; skipping bird spawner.");
                return;
            }

            // Exceptions, such as a SetValue type mismatch, are logged here, so the rest of the
            // scene load is unaffected.
            try
            {
                CreateSpawnerFor(marker);
                Plugin.Log?.LogInfo("[Wildlife] Created seagull spawner.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[Wildlife] Failed to create seagull spawner: {e}");
            }
        }

        private static void CreateSpawnerFor(Transform marker)
        {
            var go = new GameObject("SeagullItemSpawner");
            // Passing false for worldPositionStays, together with the zeroed local transform
            // below, puts the spawner exactly on the marker.
            go.transform.SetParent(marker, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale    = Vector3.one;
            // Deactivated before components are added, so ItemSpawner's Awake and OnEnable are
            // deferred until its fields are filled in. The SetActive(true) at the end then runs
            // them with these values.
            go.SetActive(false);

            var box = go.AddComponent<BoxCollider>();
            // A trigger collider, so the box marks an area without blocking physics.
            box.isTrigger = true;
            box.size      = SpawnBoxSize;
            box.center    = Vector3.zero;

            var spawner = go.AddComponent<ItemSpawner>();

            SetField(IsActiveField,              spawner, true);
            SetField(ItemToSpawnField,           spawner, _seagullPrefab);
            SetField(SpawnsDeadCreatureField,    spawner, SpawnsDeadCreature);
            SetField(StartFrequencyForRadioField, spawner, StartFrequencyForRadio);
            SetField(UseRandomRotationField,     spawner, UseRandomRotation);
            SetField(MaxItemsSpawnedField,       spawner, MaxItemsSpawned);
            SetField(SpawnInstantField,          spawner, SpawnInstant);
            SetField(OnlySpawnOnceField,         spawner, OnlySpawnOnce);
            SetField(SpawnInAirField,            spawner, SpawnInAir);
            SetField(SpawnDelayField,            spawner, SpawnDelaySeconds);
            SetField(SpawnCountField,            spawner, SpawnCount);
            // Points the spawner at the box created above.
            SetField(SpawnBoxField,              spawner, box);

            go.SetActive(true);
        }

        private static void SetField(FieldInfo field, object target, object value)
        {
            // A missing field leaves ItemSpawner's own default for that one setting, while the
            // other settings are still applied.
            if (field == null)
            {
                Plugin.Log?.LogWarning("[Wildlife] ItemSpawner field layout changed; a bird spawner setting was skipped.");
                return;
            }
            field.SetValue(target, value);
        }

        private static void EnsureSeagullPrefab()
        {
            if (_seagullPrefab != null)
                return;

            // FindObjectsOfTypeAll also returns inactive objects and loaded assets. The first Item
            // whose name contains Seagull, in any case, is taken, and the order of results is not
            // defined.
            foreach (var item in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (item == null)
                    continue;
                if (item.name.IndexOf("Seagull", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _seagullPrefab = item;
                return;
            }
        }
    }
}
