// Stand-in for the game (Assembly-CSharp): the server save, written to and read from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using FishNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

[Serializable]
public class SavedItem
{
    public byte ID;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
    public byte SkinIndex;
}

[Serializable]
public class ServerSave
{
    public string Name = "Server";
    public byte CurIsland;
    public byte MaxIslandUnlocked = 1;
    public List<SavedItem> Items = new List<SavedItem>();
}

public class SaveManager : MonoBehaviour
{
    public static ServerSave CurServerSave { get; private set; }
    public static string SaveDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Saves");

    public static string ServerSavePath(string name = "Server") => Path.Combine(SaveDirectory, name + ".json");

    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
    {
        Formatting = Formatting.Indented,
        Converters = { new UnityMathConverter() }
    };

    // Builds CurServerSave from the session (island progress and the loose world items) and writes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer()
    {
        var save = new ServerSave
        {
            Name = CurServerSave?.Name ?? "Server",
            CurIsland = OnlineIslandManager.CurIsland,
            MaxIslandUnlocked = OnlineIslandManager.MaxIslandUnlocked
        };
        foreach (Item item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
        {
            if (item == null || !item.IsServerInitialized || item.IsDeinitializing || item.SyncedHolder != null) continue;
            save.Items.Add(new SavedItem
            {
                ID = item.ID,
                Position = item.transform.position,
                Rotation = item.transform.rotation,
                SkinIndex = (byte)item.CurSkin
            });
        }
        CurServerSave = save;
        Directory.CreateDirectory(SaveDirectory);
        File.WriteAllText(ServerSavePath(save.Name), JsonConvert.SerializeObject(save, Json));
    }

    // Reads a server save back: progress and current island, then the world items (rebased by the island's move).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadServer(string name = "Server")
    {
        string path = ServerSavePath(name);
        if (!File.Exists(path)) return false;
        ServerSave save = JsonConvert.DeserializeObject<ServerSave>(File.ReadAllText(path), Json);
        if (save == null) return false;
        CurServerSave = save;
        OnlineIslandManager.MaxIslandUnlocked = save.MaxIslandUnlocked;
        OnlineIslandManager.CurIsland = save.CurIsland;
        Vector3 diff = IslandManager.Instance != null ? IslandManager.Instance.GetCurIslandMovedDiff() : Vector3.zero;
        foreach (SavedItem saved in save.Items)
        {
            Item prefab = GameInfo.GetItem(saved.ID);
            if (prefab == null)
            {
                Debug.LogWarning($"SaveManager: no item with ID {saved.ID}; skipped.");
                continue;
            }
            Transform parent = Server.Instance != null ? Server.Instance.DynamicObjectsHolder : null;
            var placed = new SavedItem { ID = saved.ID, Position = saved.Position + diff, Rotation = saved.Rotation, SkinIndex = saved.SkinIndex };
            Item item = UnityEngine.Object.Instantiate(prefab, placed.Position, placed.Rotation, parent);
            InstanceFinder.ServerManager.Spawn(item.gameObject);
            item.LoadFromSave(placed);
        }
        return true;
    }

    private class UnityMathConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(Vector3) || t == typeof(Quaternion);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            float[] v = value is Vector3 p ? new[] { p.x, p.y, p.z } : new[] { ((Quaternion)value).x, ((Quaternion)value).y, ((Quaternion)value).z, ((Quaternion)value).w };
            serializer.Serialize(writer, v);
        }

        public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
        {
            float[] v = JArray.Load(reader).ToObject<float[]>();
            return t == typeof(Vector3) ? (object)new Vector3(v[0], v[1], v[2]) : new Quaternion(v[0], v[1], v[2], v[3]);
        }
    }
}
