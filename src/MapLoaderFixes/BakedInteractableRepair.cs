using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoomLagoon.MapLoaderFixes
{
    /// <summary>
    /// Restores purchasables to the base game's baked-in interaction layer and cleans the outline
    /// lists that an asset bundle leaves behind.
    /// </summary>
    internal static class BakedInteractableRepair
    {
        private static readonly FieldInfo ModelsToOutline = AccessTools.Field(typeof(Interactable), "_modelsToOutline");

        public static void RestoreInteractionLayer(GameObject go) => go.layer = GameInfo.InteractableLayer;

        public static bool PruneOutlineList(Purchasable purchasable)
        {
            var models = (GameObject[])ModelsToOutline.GetValue(purchasable);
            var kept = Array.FindAll(models, m => m != null);
            if (kept.Length == models.Length) return false;
            ModelsToOutline.SetValue(purchasable, kept);
            return true;
        }
    }
}
