using HarmonyLib;
using UnityEngine;
using BoomLagoon.Explosives;
using BoomLagoon.MapLoaderFixes;

namespace BoomLagoon.Save
{
    /// <summary>
    /// After the server save, records the active map id in it: the lagoon's
    /// id while the current island is the lagoon, otherwise none.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveServer))]
    internal static class RecordSavedIslandPatch
    {
        /// <summary>
        /// A postfix, so it runs after SaveServer has produced CurServerSave and writes the map id
        /// into that save.
        /// </summary>
        [HarmonyPostfix]
        private static void Record()
        {
            var island = OnlineIslandManager.Instance;
            var save = SaveManager.CurServerSave;
            if (save == null || island == null)
                return;

            bool lagoon = CurrentIslandSync.IsLagoonIndex(OnlineIslandManager.CurIsland);
            // A null id is written whenever the current island is not the lagoon.
            LagoonSaveStore.WriteActiveMapId(save, lagoon ? RaidIsland.LagoonMapId : null);
        }
    }
}
