// Stand-in for the game's item spawner (Assembly-CSharp): spawns copies of an item inside its box on a timer.
using System.Collections.Generic;
using FishNet;
using UnityEngine;

public class ItemSpawner : MonoBehaviour
{
    [SerializeField] private bool _isActive = true;
    [SerializeField] private Item _itemToSpawn;
    [SerializeField] private bool _spawnsDeadCreature;
    [SerializeField] private int _startFrequencyForRadio;
    [SerializeField] private bool _useRandomRotation;
    [SerializeField] private int _maxItemsSpawned = 1;
    [SerializeField] private bool _spawnInstant;
    [SerializeField] private bool _onlySpawnOnce;
    [SerializeField] private bool _spawnInAir;
    [SerializeField] private float _spawnDelay = 60f;
    [SerializeField] private int _spawnCount = 1;
    [SerializeField] private BoxCollider _spawnBox;

    private readonly List<Item> _spawned = new List<Item>();
    private float _timer;
    private bool _started;
    private bool _spawnedOnce;

    public IReadOnlyList<Item> Spawned => _spawned;

    private void Update()
    {
        if (!_isActive || _itemToSpawn == null || Server.Instance == null || !Server.Instance.IsServerInitialized)
            return;
        if (_onlySpawnOnce && _spawnedOnce)
            return;
        if (!_started)
        {
            _started = true;
            _timer = _spawnInstant ? 0f : _spawnDelay;
        }
        _timer -= Time.deltaTime;
        if (_timer > 0f)
            return;
        _timer = _spawnDelay;
        _spawned.RemoveAll(i => i == null);
        int n = Mathf.Min(_spawnCount, _maxItemsSpawned - _spawned.Count);
        for (int i = 0; i < n; i++)
            _spawned.Add(SpawnOne());
        _spawnedOnce = true;
    }

    private Item SpawnOne()
    {
        Vector3 pos = transform.position;
        if (_spawnBox != null)
        {
            Vector3 half = _spawnBox.size * 0.5f;
            Vector3 local = _spawnBox.center + new Vector3(Random.Range(-half.x, half.x),
                _spawnInAir ? Random.Range(-half.y, half.y) : -half.y, Random.Range(-half.z, half.z));
            pos = _spawnBox.transform.TransformPoint(local);
        }
        Quaternion rot = _useRandomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : transform.rotation;
        Item item = Instantiate(_itemToSpawn, pos, rot, Server.Instance.DynamicObjectsHolder);
        if (_spawnsDeadCreature && item is Creature creature)
            creature.ServerChangeHp(creature.MaxHp);
        if (!_spawnInAir && item.Rig != null)
            item.Rig.isKinematic = true;
        InstanceFinder.ServerManager.Spawn(item.gameObject);
        return item;
    }
}
