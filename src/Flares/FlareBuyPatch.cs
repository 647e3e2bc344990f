/*
 * A Harmony prefix on the game's server-side BuyItem RPC logic turns purchase requests carrying
 * the flare's request id into a flare sale, and skips the game's own buy code for them. The target
 * is the first declared Server method whose name starts with the RPC logic prefix and has six
 * parameters. If none is found, Prepare logs a warning and Harmony leaves the game unpatched.
 * Requests with any other id pass straight through to the original.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BoomLagoon.Explosives;
using BoomLagoon.Net;

namespace BoomLagoon.Flares;

[HarmonyPatch]
internal static class FlareBuyPatch
{
    private static MethodBase Target() =>
        AccessTools.GetDeclaredMethods(typeof(Server))
            .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___BuyItem", StringComparison.Ordinal)
                              && m.GetParameters().Length == 6);

    private static bool Prepare()
    {
        if (Target() != null) return true;
        Plugin.Log?.LogWarning("[Flare] The game's BuyItem RPC wasn't found; flares can't be bought.");
        return false;
    }

    private static MethodBase TargetMethod() => Target();

    /// <summary>
    /// The first five RPC arguments bind by position: request id, buyer, the item the buyer held,
    /// and the spawn position and rotation.
    /// </summary>
    private static bool Prefix(Server __instance, byte __0, Player __1,
                               Item __2, Vector3 __3, Quaternion __4)
    {
        if (__0 != FlareDefinition.PurchaseRequestId) return true;
        try { Sell(__instance, __1, __2, __3, __4); }
        catch (Exception e) { Plugin.Log?.LogError($"[Flare] Selling a flare failed: {e}"); }
        // Returning false skips the original for every flare request, including ones where Sell
        // bails out or throws.
        return false;
    }

    private static void Sell(Server server, Player player, Item replaced,
                             Vector3 pos, Quaternion rot)
    {
        Item flare = FlareMark.BasePrefab;
        // Refuses without charging when the prefab is absent, the buyer is going away or
        // mid-pickup, or the held item no longer matches the request or belongs to someone else.
        if (flare == null || player == null || player.IsDeinitializing
            || player.Holding.UninitializedHeldItem != null || player.Holding.HeldItem != replaced
            || (replaced != null && (replaced.IsDeinitializing
                                     || replaced.SyncedHolder != player)))
            return;

        if (!MoneyManager.CanAfford(FlareDefinition.Cost, Currency.Credits)) return;
        // The local client already prepared the pickup in FlarePurchasable.Interact, so only
        // remote buyers are prepared here.
        if (!player.Owner.IsLocalClient)
            player.Hands.PrepareForItemPickup(flare.ID);

        // Pay before anything is moved or spawned; undoing an half-finished
        // purchase over the network is not worth the extra checks on the host.
        MoneyManager.RemoveMoney(FlareDefinition.Cost, player, Currency.Credits);
        if (replaced != null)
        {
            // The old held item goes into the inventory when there's room; otherwise it is
            // released from the buyer's hand.
            if (!player.Inventory.ServerTryStoreHeldItem(replaced))
                replaced.SetSyncedHolder(null, false);
            player.Holding.SetHeldItem(null);
        }

        Item made = UnityEngine.Object.Instantiate(flare, pos, rot);
        FlareMark.HostMark(made);
        made.SetSyncedHolder(player, false);   // before Spawn
        server.Spawn(made.gameObject);
        player.Holding.SetHeldItem(made);
    }
}
