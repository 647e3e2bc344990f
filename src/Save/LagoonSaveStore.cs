namespace BoomLagoon.Save
{
    /// <summary>
    /// Records the active map id of a server save beside the game's own save, which has no place
    /// for it.
    /// </summary>
    internal static class LagoonSaveStore
    {
        public static void WriteActiveMapId(object save, string mapId)
        {
        }
    }
}
