// Stand-in for the game (Assembly-CSharp): instanced decorations (grass) and the instance batches.
using System;
using System.Collections.Generic;
using UnityEngine;

// Splits each decoration type's placements into instancing batches and hands them to InstanceManager.
public class DecorationManager : MonoBehaviour
{
    public const int BatchSize = 1023;

    [Serializable]
    public class DecorationType
    {
        public string InstanceName;
        public Mesh Mesh;
        public List<Vector3> Positions = new List<Vector3>();
        public float Scale = 1f;
    }

    [SerializeField] private DecorationType[] _decorationTypes = new DecorationType[0];
    private bool _batchesSplit;

    public DecorationType[] DecorationTypes { get => _decorationTypes; set => _decorationTypes = value; }

    private void Start()
    {
        foreach (DecorationType type in _decorationTypes)
        {
            if (type == null || string.IsNullOrEmpty(type.InstanceName)) continue;
            var batches = new List<List<Matrix4x4>>();
            foreach (Vector3 local in type.Positions)
            {
                if (batches.Count == 0 || batches[batches.Count - 1].Count == BatchSize) batches.Add(new List<Matrix4x4>());
                batches[batches.Count - 1].Add(Matrix4x4.TRS(transform.TransformPoint(local), Quaternion.identity, Vector3.one * type.Scale));
            }
            InstanceManager.AddBatches(type.InstanceName, batches);
        }
        _batchesSplit = true;
    }

    private void OnDestroy()
    {
        foreach (DecorationType type in _decorationTypes)
            if (type != null && !string.IsNullOrEmpty(type.InstanceName)) InstanceManager.RemoveBatches(type.InstanceName);
    }
}

public class InstanceManager : MonoBehaviour
{
    private static readonly Dictionary<string, List<List<Matrix4x4>>> Entries = new Dictionary<string, List<List<Matrix4x4>>>();

    public static void AddBatches(string name, List<List<Matrix4x4>> batches) => Entries[name] = batches;

    public static void RemoveBatches(string name) => Entries.Remove(name);

    public static void ReplaceBatches(string name, List<List<Matrix4x4>> batches, Material material)
    {
        if (!Entries.ContainsKey(name)) throw new KeyNotFoundException($"No instanced type named '{name}'.");
        Entries[name] = batches ?? new List<List<Matrix4x4>>();
    }

    public static int InstanceCount(string name)
    {
        if (!Entries.TryGetValue(name, out List<List<Matrix4x4>> batches)) throw new KeyNotFoundException($"No instanced type named '{name}'.");
        int count = 0;
        foreach (List<Matrix4x4> batch in batches) count += batch.Count;
        return count;
    }
}
