// Stand-in for the game's item-side managers (Assembly-CSharp): money, item registry, water, shaders, particles, projectiles.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Currency
{
    Credits
}

public static class MoneyManager
{
    private static readonly Dictionary<Currency, int> Balances = new Dictionary<Currency, int>();

    public static int GetMoney(Currency currency) => Balances.TryGetValue(currency, out int v) ? v : 0;

    public static void AddMoney(int amount, Currency currency)
    {
        Balances[currency] = GetMoney(currency) + amount;
    }

    public static bool CanAfford(int amount, Currency currency) => GetMoney(currency) >= amount;

    public static bool RemoveMoney(int amount, Player player, Currency currency)
    {
        if (!CanAfford(amount, currency))
            return false;
        Balances[currency] = GetMoney(currency) - amount;
        Debug.Log($"[MoneyManager] {(player != null ? player.name : "?")} paid {amount} {currency}; {GetMoney(currency)} left.");
        return true;
    }
}

public static class ItemManager
{
    private static readonly Dictionary<Collider, Item> ByCollider = new Dictionary<Collider, Item>();

    public static void Add(Item item, Collider pickUpCollider, Collider[] worldColliders)
    {
        Remove(item);
        if (pickUpCollider != null)
            ByCollider[pickUpCollider] = item;
        if (worldColliders != null)
            foreach (Collider c in worldColliders)
                if (c != null)
                    ByCollider[c] = item;
    }

    public static void Remove(Item item)
    {
        var stale = new List<Collider>();
        foreach (var kv in ByCollider)
            if (kv.Value == item || kv.Key == null)
                stale.Add(kv.Key);
        foreach (Collider c in stale)
            ByCollider.Remove(c);
    }

    public static Item GetItem(Collider collider) =>
        collider != null && ByCollider.TryGetValue(collider, out Item item) && item != null ? item : null;
}

public static class GameInfo
{
    internal static readonly List<Item> Items = new List<Item>();

    public static int AffectedByExplosionLayer = ~((1 << 4) | (1 << 5));
    public const int InteractableLayer = 9;

    public static Item GetSpawnable(string key)
    {
        foreach (Item item in Items)
            if (item != null && string.Equals(Key(item.name), key, StringComparison.Ordinal))
                return item;
        return null;
    }

    public static Item GetItem(byte id)
    {
        foreach (Item item in Items)
            if (item != null && item.ID == id)
                return item;
        return null;
    }

    internal static List<Fish> FishPrefabs()
    {
        var list = new List<Fish>();
        foreach (Item item in Items)
            if (item is Fish fish)
                list.Add(fish);
        return list;
    }

    private static string Key(string name) => name.Replace(" ", "").ToLowerInvariant();
}

public static class WaterManager
{
    public static float GetWaterHeight(Vector3 position) => 0f;
}

public static class ShaderManager
{
    private static readonly int CooknessId = Shader.PropertyToID("_Cookness");

    public static void SetItemCookness(List<Renderer> renderers, float cookness)
    {
        foreach (Renderer r in renderers)
            if (r != null && r.sharedMaterial != null)
                r.material.SetFloat(CooknessId, cookness);
    }
}

public static class SpriteManager
{
    public static string GetPickUpInput() => "<sprite name=\"E\">";
}

public class ParticleManager : MonoBehaviour
{
    [SerializeField] private Transform _particleHolder;
}

public enum ProjectileType
{
    SniperRifle
}

public class Projectile
{
    public Player Owner { get; }
    public bool IsLocal { get; }

    public Projectile(Player owner, bool isLocal)
    {
        Owner = owner;
        IsLocal = isLocal;
    }
}

public static class ProjectileManager
{
    private static readonly int[] Damages = { 80 };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Hit(Projectile projectile, ProjectileType type, RaycastHit hit)
    {
        Collider col = hit.collider;
        if (col == null || Server.Instance == null || !Server.Instance.IsServerInitialized)
            return;
        int damage = Damages[(int)type];
        Item item = ItemManager.GetItem(col);
        if (item is Creature creature)
        {
            creature.ServerChangeHp(damage);
            return;
        }
        Player player = PlayerManager.GetPlayerFromBodyPart(col.transform);
        if (player != null && player != projectile.Owner)
            Server.Instance.HitPlayer(player, damage, Vector3.zero, hit.point, (int)type, projectile.Owner);
    }
}
