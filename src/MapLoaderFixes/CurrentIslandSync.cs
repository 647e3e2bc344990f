using UnityEngine;

namespace BoomLagoon.MapLoaderFixes
{
    /// <summary>
    /// Keeps the current island in step with the server save: the lagoon's custom island index is
    /// handed out at run time, so a save made on the lagoon is put back on its present index.
    /// </summary>
    public class CurrentIslandSync : MonoBehaviour
    {
        public static bool IsLagoonIndex(byte index)
        {
            return false;
        }
    }
}
