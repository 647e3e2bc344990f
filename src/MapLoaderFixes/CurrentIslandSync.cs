using System;
using BoomLagoon.Explosives;
using BoomLagoon.Save;
using UnityEngine;

namespace BoomLagoon.MapLoaderFixes
{
    /// <summary>
    /// Keeps the current island in step with the server save: the lagoon's custom island index is
    /// handed out at run time, so a save made on the lagoon is put back on its present index.
    /// </summary>
    public class CurrentIslandSync : MonoBehaviour
    {
        private ServerSave _seen;
        private bool _pending;

        public static bool IsLagoonIndex(byte index)
            => TryGetLagoonIndex(out byte lagoon) && lagoon == index;

        private static bool TryGetLagoonIndex(out byte index)
        {
            foreach (CustomIslands.Entry e in CustomIslands.All)
            {
                if (!string.Equals(e.Id, RaidIsland.LagoonMapId, StringComparison.OrdinalIgnoreCase)) continue;
                index = e.Index;
                return true;
            }
            index = 0;
            return false;
        }

        // A save recorded on the lagoon under an older index waits until the map loader has registered it.
        private void Update()
        {
            ServerSave save = SaveManager.CurServerSave;
            if (save != _seen)
            {
                _seen = save;
                _pending = save != null && LagoonSaveStore.ReadActiveMapId(save) == RaidIsland.LagoonMapId;
            }
            if (!_pending || !TryGetLagoonIndex(out byte lagoon)) return;

            _pending = false;
            if (save.CurIsland == lagoon) return;
            Plugin.Log?.LogInfo(
                $"[Save] The save was made on the lagoon as island {save.CurIsland}; its index is now {lagoon}.");
            OnlineIslandManager.CurIsland = lagoon;
        }
    }
}
