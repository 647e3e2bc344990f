// Stand-in for the game's player (Assembly-CSharp): health, hands, the held item and the inventory.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

public partial class Player : NetworkBehaviour
{
    [SerializeField] private int _health = 100;

    public int Health => _health;
    public PlayerHands Hands => Part<PlayerHands>();
    public PlayerHolding Holding => Part<PlayerHolding>();
    public PlayerInventory Inventory => Part<PlayerInventory>();

    private T Part<T>() where T : Component
    {
        T part = GetComponent<T>();
        return part != null ? part : gameObject.AddComponent<T>();
    }

    internal void ServerTakeHit(int damage, Vector3 force)
    {
        _health = Mathf.Max(0, _health - damage);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && !body.isKinematic)
            body.linearVelocity += force / Mathf.Max(body.mass, 0.01f);
    }
}

public class PlayerHands : MonoBehaviour
{
    public void PrepareForItemPickup(byte itemId)
    {
    }
}

public class PlayerHolding : MonoBehaviour
{
    private static readonly Vector3 HandOffset = new Vector3(0.3f, 1.2f, 0.4f);

    public Item HeldItem { get; private set; }
    public Item UninitializedHeldItem => HeldItem != null && !HeldItem.IsSpawned ? HeldItem : null;

    public void SetHeldItem(Item item)
    {
        HeldItem = item;
        if (item == null)
            return;
        item.transform.SetParent(transform, false);
        item.transform.localPosition = HandOffset + item.HeldPos;
        item.transform.localRotation = Quaternion.Euler(item.HeldRot);
        if (item.Rig != null)
            item.Rig.isKinematic = true;
    }

    // Sets the held item down where it is, or throws it.
    public void DropHeldItem(bool thrown)
    {
        Item item = HeldItem;
        if (item == null)
            return;
        HeldItem = null;
        item.SetSyncedHolder(null, thrown);
    }

    // Picks a loose item up into empty hands.
    public bool PickUp(Item item)
    {
        if (HeldItem != null || item == null || item.SyncedHolder != null)
            return false;
        item.SetSyncedHolder(GetComponent<Player>(), false);
        SetHeldItem(item);
        return true;
    }
}

public class PlayerInventory : MonoBehaviour
{
    public const int Slots = 4;
    private readonly List<Item> _items = new List<Item>();

    public bool ServerTryStoreHeldItem(Item item)
    {
        _items.RemoveAll(i => i == null);
        if (item == null || _items.Count >= Slots || _items.Contains(item))
            return false;
        _items.Add(item);
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
        foreach (Renderer r in item.GetComponentsInChildren<Renderer>())
            r.enabled = false;
        foreach (Collider c in item.GetComponentsInChildren<Collider>())
            c.enabled = false;
        return true;
    }

    internal void Remove(Item item) => _items.Remove(item);
}
