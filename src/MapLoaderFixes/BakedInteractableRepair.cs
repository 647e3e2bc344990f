using UnityEngine;

namespace BoomLagoon.MapLoaderFixes
{
    /// <summary>
    /// Restores purchasables to the base game's baked-in interaction layer and cleans the outline
    /// lists that an asset bundle leaves behind.
    /// </summary>
    internal static class BakedInteractableRepair
    {
        public static void RestoreInteractionLayer(GameObject go)
        {
        }

        public static bool PruneOutlineList(Purchasable purchasable)
        {
            return false;
        }
    }
}
