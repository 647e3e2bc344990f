// Stand-in for the game's server object (Assembly-CSharp): shop purchases and player hits.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public partial class Server : NetworkBehaviour
{
    public void BuyItem(byte itemId, Player player, Item heldItem, Vector3 position, Quaternion rotation, bool dropInWorld)
    {
        RpcLogic___BuyItem___2166136261(itemId, player, heldItem, position, rotation, dropInWorld);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyItem___2166136261(byte itemId, Player player, Item heldItem, Vector3 position, Quaternion rotation, bool dropInWorld)
    {
        Item prefab = GameInfo.GetItem(itemId);
        if (!IsServerInitialized || prefab == null || player == null || player.IsDeinitializing || player.Holding.HeldItem != heldItem)
            return;
        if (!MoneyManager.RemoveMoney(prefab.Price, player, Currency.Credits))
            return;
        Item made = Instantiate(prefab, position, rotation, DynamicObjectsHolder);
        if (!dropInWorld)
        {
            if (heldItem != null)
            {
                if (!player.Inventory.ServerTryStoreHeldItem(heldItem))
                    heldItem.SetSyncedHolder(null, false);
                player.Holding.SetHeldItem(null);
            }
            made.SetSyncedHolder(player, false);
        }
        Spawn(made.gameObject);
        if (!dropInWorld)
            player.Holding.SetHeldItem(made);
        Debug.Log($"[Server] {player.name} bought '{made.GetName()}' for {prefab.Price} {Currency.Credits}.");
    }

    public void HitPlayer(Player player, int damage, Vector3 force, Vector3 point, int hitType, Player attacker)
    {
        if (!IsServerInitialized || player == null || player.IsDeinitializing)
            return;
        player.ServerTakeHit(damage, force);
        Debug.Log($"[Server] {player.name} hit for {damage} at {point} by {(attacker != null ? attacker.name : "nobody")}; health {player.Health}.");
    }
}
