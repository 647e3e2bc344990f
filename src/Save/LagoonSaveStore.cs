using System.IO;

namespace BoomLagoon.Save
{
    /// <summary>
    /// Records the active map id of a server save beside the game's own save, which has no place
    /// for it.
    /// </summary>
    internal static class LagoonSaveStore
    {
        private static string PathFor(ServerSave save)
            => Path.ChangeExtension(SaveManager.ServerSavePath(save.Name), ".boomlagoon");

        public static void WriteActiveMapId(ServerSave save, string mapId)
        {
            string path = PathFor(save);
            if (mapId == null) File.Delete(path);
            else File.WriteAllText(path, mapId);
        }

        public static string ReadActiveMapId(ServerSave save)
        {
            string path = PathFor(save);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }
}
