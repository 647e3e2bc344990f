using FishNet.Object.Synchronizing;
using HarmonyLib;
using System;
using UnityEngine;

namespace BoomLagoon.Flares
{
    /// <summary>
    /// The host's marker over a Badball that's really a flare: a skin index of
    /// its own, synced to clients, which dress the flare as it starts on their
    /// side.
    /// </summary>
    internal static class FlareMark
    {
        private const string BaseItem = FlareDefinition.BaseItemKey;
        /// <summary>
        /// Missing lookups for these are tolerated; CopyHoldPose and CopyLooks log and keep the
        /// Badball's settings.
        /// </summary>
        private const string BodyItem = FlareDefinition.HoldPoseItemKey;   // the flare borrows its grip from this item
        private const string SoundItem = FlareDefinition.LooksItemKey;  // and its icon pose and sounds from this one

        /// <summary>
        /// A flare is recognised only by this skin on a Badball; the skin is synced and saved, so
        /// it carries the flare across clients and loads.
        /// </summary>
        internal const byte Skin = FlareDefinition.Marker;
        internal const string FlareName = FlareDefinition.DisplayName;

        private static Item _basePrefab;

        /// <summary>The Badball prefab a flare is made of.</summary>
        public static Item BasePrefab
            => _basePrefab != null ? _basePrefab : (_basePrefab = GameInfo.GetSpawnable(BaseItem));

        /// <summary>True for a Badball this mod has turned into a flare.</summary>
        public static bool IsFlare(Item item)
        {
            if (item == null || item.CurSkin != Skin)
                return false;

            var prefab = BasePrefab;
            // The ID check keeps any other item that happens to have the same skin index from
            // counting as a flare.
            return prefab != null && item.ID == prefab.ID;
        }

        /// <summary>Host only: marks a freshly spawned Badball as a flare.</summary>
        public static void HostMark(Item item)
        {
            // Setting the synced skin is what lets clients recognise the flare when it starts on
            // their side.
            item._curSkin.Value = Skin;
            Dress(item);
        }

        /// <summary>Dresses a flare; safe to call any number of times.</summary>
        public static void Dress(Item item)
        {
            if (!IsFlare(item))
                return;

            try
            {
                FlareModel.DressItem(item, GameInfo.GetSpawnable(BodyItem), GameInfo.GetSpawnable(SoundItem));
            }
            catch (Exception ex)
            {
                // Any failure while dressing leaves a working Badball rather than a half-built
                // item.
                Plugin.Log?.LogError($"[Flare] Couldn't dress a Badball as a flare; it stays a Badball: {ex}");
            }
        }
    }

    // Wherever the game names an item, a flare is called a flare.
    [HarmonyPatch(typeof(Item), "GetName")]
    internal static class FlareNamePatch
    {
        private static void Postfix(Item __instance, ref string __result)
        {
            if (FlareMark.IsFlare(__instance))
                __result = FlareMark.FlareName;
        }
    }

    // Clients dress a flare as it starts on their side; the synced skin tells
    // them which Badballs are flares.
    [HarmonyPatch(typeof(Item), "OnStartClient")]
    internal static class FlareSpawnPatch
    {
        /// <summary>
        /// Runs as a prefix so the flare is dressed before the game's own client start runs.
        /// </summary>
        private static void Prefix(Item __instance)
            => FlareMark.Dress(__instance);
    }

    // A saved flare keeps its skin index; loading it marks the Badball as a
    // flare again and arms it where it lies.
    [HarmonyPatch(typeof(Item), "LoadFromSave")]
    internal static class FlareLoadPatch
    {
        private static void Postfix(Item __instance, SavedItem savedItem)
        {
            // A null save entry is skipped, since a null skin index never equals the flare's.
            if (savedItem?.SkinIndex != FlareMark.Skin)
                return;

            var prefab = FlareMark.BasePrefab;
            if (prefab == null || __instance.ID != prefab.ID)
                return;

            FlareMark.HostMark(__instance);
            // Arming waits for the flare to settle, so it arms wherever it was saved.
            __instance.GetComponent<AirRaidFlare>()?.HostArmLoose();
        }
    }
}
