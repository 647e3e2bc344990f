// Stand-in for the game's explosives (Assembly-CSharp): explosion settings, forced explosions and the server blast.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[Serializable]
public class ExplosionInfo
{
    [SerializeField] private int _damage = 100;
    [SerializeField] private float damageRadius = 3.5f;
    [SerializeField] private float _forceRadius = 2.5f;
    [SerializeField] private float _itemForce = 1000f;
    [SerializeField] private float _boatForce = 1000f;
    [SerializeField] private float _playerForce = 50f;
    [SerializeField] private float _screenShakeAmount = 1000f;
    [SerializeField] private Vector2Int _underwaterFishMinMax = new Vector2Int(1, 3);
    [SerializeField] private bool _hasUnderwaterExplosion = true;
    [SerializeField] private bool _onlyExplodeOnce = true;

    public int Damage => _damage;
    public float DamageRadius => damageRadius;
    public float ForceRadius => _forceRadius;
    public float ItemForce => _itemForce;
    public float BoatForce => _boatForce;
    public float PlayerForce => _playerForce;
    public float ScreenShakeAmount => _screenShakeAmount;
    public Vector2Int UnderwaterFishMinMax => _underwaterFishMinMax;
    public bool HasUnderwaterExplosion => _hasUnderwaterExplosion;
    public bool OnlyExplodeOnce => _onlyExplodeOnce;
}

public class Explosive : MonoBehaviour
{
    [SerializeField] private ExplosionInfo _info = new ExplosionInfo();
    private bool _hasExploded;

    public Player PlayerWhoForcedExplosion { get; private set; }

    public void ServerForceExplosion(Player player)
    {
        if (_hasExploded && _info.OnlyExplodeOnce)
            return;
        Item item = GetComponent<Item>();
        if (item == null || !item.IsServerInitialized)
            return;
        PlayerWhoForcedExplosion = player;
        _hasExploded = true;
        ExplosionManager.ServerExplode(item, _info);
    }
}

public static class ExplosionManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ServerExplode(Item item, ExplosionInfo info)
    {
        if (item == null || info == null || !item.IsServerInitialized)
            return;
        Vector3 center = item.transform.position;
        Player thrower = item.Explosive != null && item.Explosive.PlayerWhoForcedExplosion != null
            ? item.Explosive.PlayerWhoForcedExplosion : item.LastPlayer;
        bool underwater = center.y < WaterManager.GetWaterHeight(center);
        bool underwaterPass = info.HasUnderwaterExplosion && underwater;

        int creaturesHit = 0;
        foreach (Creature c in Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude))
        {
            if (c == item || !c.IsServerInitialized || c.IsDead)
                continue;
            if ((c.transform.position - center).sqrMagnitude > info.DamageRadius * info.DamageRadius)
                continue;
            c.ServerChangeHp(info.Damage);
            creaturesHit++;
        }

        var players = new HashSet<Player>();
        var bodies = new HashSet<Rigidbody>();
        float reach = Mathf.Max(info.DamageRadius, info.ForceRadius);
        foreach (Collider col in Physics.OverlapSphere(center, reach, GameInfo.AffectedByExplosionLayer))
        {
            if (col == null || col.transform.IsChildOf(item.transform))
                continue;
            float dist = Vector3.Distance(center, col.transform.position);
            Vector3 dir = (col.transform.position - center).normalized;
            Player player = PlayerManager.GetPlayerFromBodyPart(col.transform);
            if (player != null)
            {
                if (!underwaterPass && dist <= info.DamageRadius && players.Add(player) && Server.Instance != null)
                    Server.Instance.HitPlayer(player, info.Damage, dir * info.PlayerForce, col.transform.position, 0, thrower);
                continue;
            }
            Rigidbody rb = col.attachedRigidbody;
            if (rb == null || rb.isKinematic || dist > info.ForceRadius || !bodies.Add(rb))
                continue;
            float force = rb.GetComponent<Boat>() != null ? info.BoatForce : info.ItemForce;
            rb.AddExplosionForce(force, center, info.ForceRadius);
        }

        int fish = 0;
        if (underwaterPass)
        {
            Vector2Int mm = info.UnderwaterFishMinMax;
            fish = Random.Range(mm.x, mm.y + 1);
            List<Fish> kinds = GameInfo.FishPrefabs();
            for (int i = 0; i < fish && kinds.Count > 0; i++)
            {
                Vector3 pos = center + Random.insideUnitSphere * Mathf.Max(info.DamageRadius, 0.5f);
                Fish dead = Object.Instantiate(kinds[Random.Range(0, kinds.Count)], pos, Random.rotation,
                    Server.Instance != null ? Server.Instance.DynamicObjectsHolder : null);
                dead.ServerChangeHp(dead.MaxHp);
                InstanceFinder.ServerManager.Spawn(dead.gameObject);
            }
        }

        Debug.Log($"[ExplosionManager] ServerExplode '{item.name}' at {center}: damage {info.Damage}, damageRadius {info.DamageRadius}, " +
            $"forceRadius {info.ForceRadius}, itemForce {info.ItemForce}, boatForce {info.BoatForce}, playerForce {info.PlayerForce}, " +
            $"screenShake {info.ScreenShakeAmount}, underwater {underwater}, creatures hit {creaturesHit}, players hit {players.Count}, " +
            $"bodies pushed {bodies.Count}, dead fish {fish}");
        item.DestroyItem();
    }
}
