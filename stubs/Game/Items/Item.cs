// Stand-in for the game's items (Assembly-CSharp): held, stored, thrown, skinned, saved and spawned.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public enum ImpactSoundType
{
    Default,
    Wood,
    Plastic
}

[Serializable]
public class HandTransforms
{
    public bool Exists;
    public Vector3 HandPos;
    public Quaternion HandRot;
    public Quaternion[] FingerRots;
    public Transform Parent;

    public HandTransforms(bool exists, Vector3 handPos, Quaternion handRot, Quaternion[] fingerRots, Transform parent)
    {
        Exists = exists;
        HandPos = handPos;
        HandRot = handRot;
        FingerRots = fingerRots;
        Parent = parent;
    }
}

public class Item : NetworkBehaviour
{
    [SerializeField] private byte _id;
    [SerializeField] private string _label;
    [SerializeField] private int _price;
    [SerializeField] protected List<Renderer> _renderers = new List<Renderer>();
    [SerializeField] private Collider[] _worldColliders = new Collider[0];
    [SerializeField] private Collider _pickUpCollider;
    [SerializeField] private Mesh _mesh;
    [SerializeField] private float _modelHeight = 0.2f;
    [SerializeField] private float _buoyancy = 1f;
    [SerializeField] private bool _ignoredBySeagulls;
    [SerializeField] private HandTransforms _handTransformsRight;
    [SerializeField] private HandTransforms _handTransformsLeft;
    [SerializeField] private Vector3 _heldPos;
    [SerializeField] private Vector3 _heldRot;
    [SerializeField] private Vector3 _drawAnimStartPos;
    [SerializeField] private Vector3 _drawAnimStartRot;
    [SerializeField] private float _inventoryMeshScale = 1f;
    [SerializeField] private Vector3 _inventoryMeshRot;
    [SerializeField] private Vector3 _inventoryMeshPos;
    [SerializeField] private ImpactSoundType _impactSoundType;
    [SerializeField] private AudioClip _waterCollisionAudio;

    public readonly SyncVar<byte> _curSkin = new SyncVar<byte>();
    public readonly SyncVar<Player> _syncedHolder = new SyncVar<Player>();

    public byte ID => _id;
    public int Price => _price;
    public Rigidbody Rig { get; private set; }
    public Explosive Explosive { get; private set; }
    public Player LastPlayer { get; private set; }
    public byte CurSkin => _curSkin.Value;
    public Player SyncedHolder => _syncedHolder.Value;
    public HandTransforms HandTransformsRight => _handTransformsRight;
    public Vector3 HeldPos => _heldPos;
    public Vector3 HeldRot => _heldRot;
    public Vector3 DrawAnimStartPos => _drawAnimStartPos;
    public Vector3 DrawAnimStartRot => _drawAnimStartRot;
    public float InventoryMeshScale => _inventoryMeshScale;
    public Vector3 InventoryMeshRot => _inventoryMeshRot;
    public Vector3 InventoryMeshPos => _inventoryMeshPos;
    public ImpactSoundType ImpactSoundType => _impactSoundType;
    public AudioClip WaterCollisionAudio => _waterCollisionAudio;

    protected virtual void Awake()
    {
        Rig = GetComponent<Rigidbody>();
        Explosive = GetComponent<Explosive>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        ItemManager.Add(this, _pickUpCollider, _worldColliders);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
        ItemManager.Add(this, _pickUpCollider, _worldColliders);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName()
    {
        if (!string.IsNullOrEmpty(_label))
            return _label;
        string n = name;
        return n.EndsWith("(Clone)", StringComparison.Ordinal) ? n.Substring(0, n.Length - 7).TrimEnd() : n;
    }

    public void SetSyncedHolder(Player holder, bool thrown)
    {
        Player prev = _syncedHolder.Value;
        if (holder != null)
            LastPlayer = holder;
        _syncedHolder.Value = holder;
        if (Rig != null)
            Rig.isKinematic = holder != null;
        if (holder != null || prev == null)
            return;
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
            r.enabled = true;
        foreach (Collider c in _worldColliders)
            if (c != null)
                c.enabled = true;
        if (_pickUpCollider != null)
            _pickUpCollider.enabled = true;
        transform.SetParent(Server.Instance != null ? Server.Instance.DynamicObjectsHolder : null, true);
        if (thrown && Rig != null)
            Rig.linearVelocity = prev.transform.forward * 8f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSave(SavedItem savedItem)
    {
        if (savedItem == null)
            return;
        transform.position = savedItem.Position;
        transform.rotation = savedItem.Rotation;
        _curSkin.Value = savedItem.SkinIndex;
    }

    public void DestroyItem()
    {
        Player holder = SyncedHolder;
        if (holder != null && holder.Holding.HeldItem == this)
            holder.Holding.SetHeldItem(null);
        if (holder != null)
            holder.Inventory.Remove(this);
        ItemManager.Remove(this);
        if (IsSpawned)
            Despawn();
        else
            Destroy(gameObject);
    }

    protected virtual void FixedUpdate()
    {
        if (Rig == null || Rig.isKinematic || SyncedHolder != null || _buoyancy <= 0f)
            return;
        Vector3 p = Rig.position;
        float water = WaterManager.GetWaterHeight(p);
        if (p.y >= water)
            return;
        Rig.position = new Vector3(p.x, water, p.z);
        transform.position = Rig.position;
        Vector3 v = Rig.linearVelocity;
        Rig.linearVelocity = new Vector3(v.x * 0.9f, Mathf.Max(0f, v.y), v.z * 0.9f);
    }
}
