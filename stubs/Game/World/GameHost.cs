// Stand-in for the game (Assembly-CSharp): the boot of a host session (stand-in-only entry point).
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameHost
{
    public const string LitShaderName = "Universal Render Pipeline/Lit";

    // Registers the game's assets, builds its managers in "Main", starts the FishNet host and spawns the local player.
    public static void StartHost()
    {
        if (Server.Instance != null) return;
        RegisterAssets();
        RegisterIslandScenes();

        NetworkObject(new GameObject("Server")).AddComponent<Server>();
        NetworkObject(new GameObject("OnlineIslandManager")).AddComponent<OnlineIslandManager>();
        var managers = new GameObject("Managers");
        managers.AddComponent<IslandManager>();
        PlayerManager players = managers.AddComponent<PlayerManager>();
        managers.AddComponent<SaveManager>();
        managers.AddComponent<InstanceManager>();
        BoatManager boats = managers.AddComponent<BoatManager>();
        players.Hud = BuildHud();

        NetworkManager.StartHost();

        GameObject player = NetworkObject(new GameObject("Player"));
        player.transform.position = SpawnManager.MainSpawnPos;
        CapsuleCollider body = player.AddComponent<CapsuleCollider>();
        body.height = 1.8f;
        body.radius = 0.4f;
        player.AddComponent<Player>();
        InstanceFinder.ServerManager.Spawn(player, InstanceFinder.ClientManager.Connection);

        var boat = new GameObject("Boat");
        boat.transform.SetPositionAndRotation(SpawnManager.GetBoatSpawnPos(player.transform.position), SpawnManager.GetBoatSpawnRot(player.transform.position));
        boat.AddComponent<BoxCollider>().size = new Vector3(2.5f, 1.5f, 6f);
        Rigidbody rb = boat.AddComponent<Rigidbody>();
        rb.useGravity = false;
        boats.Boat = boat.AddComponent<Boat>();
        boats.Boat.Rigidbody = rb;
    }

    private static GameObject NetworkObject(GameObject go)
    {
        go.AddComponent<NetworkObject>();
        return go;
    }

    private static void RegisterAssets()
    {
        GameAssets.RegisterItems();
        Resources.Register("Audio/MainMixer/Master", new AudioMixerGroup { name = "Master" });
        Resources.Register("Audio/MainMixer/FX", new AudioMixerGroup { name = "FX" });
        var fontMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Underdog-Regular Atlas Material" };
        Resources.Register("Fonts/Latin_BD_Underdog", ScriptableObject.CreateInstance<TMP_FontAsset>().Named("Latin_BD_Underdog", fontMaterial));
        Resources.Register("Fonts/Underdog-Regular Atlas Material", fontMaterial);
        Resources.Register("Materials/UIBlur", new Material(Shader.Find("UI/Blur")) { name = "UIBlur" });
        var texture = new Texture2D(16, 16) { name = "Ui" };
        Sprite ui = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
        ui.name = "Ui";
        Resources.Register("Sprites/Ui", ui);
    }

    private static TMP_FontAsset Named(this TMP_FontAsset font, string name, Material material)
    {
        font.name = name;
        font.material = material;
        return font;
    }

    // The game's own islands are build scenes: an IslandHolder with its Island and player spawn point.
    private static void RegisterIslandScenes()
    {
        for (int i = 0; i < IslandManager.GameIslandCount; i++)
        {
            int index = i;
            SceneManager.RegisterSceneBuilder("Island" + index, index + 1, () =>
            {
                IslandInfo info = IslandManager.Instance.GetIslandInfo(index);
                var holder = new GameObject("IslandHolder");
                holder.transform.position = info.IslandPosition;
                var spawn = new GameObject(SpawnManager.MainSpawnPointName).transform;
                spawn.SetParent(holder.transform, false);
                spawn.localPosition = new Vector3(0f, 1f, -20f);
                holder.AddComponent<Island>();
            });
        }
    }

    // The player's HUD with the radar; it stays hidden until the first island is in.
    private static GameObject BuildHud()
    {
        var hud = new GameObject("HUD");
        hud.SetActive(false);
        hud.AddComponent<Canvas>();
        var radar = new GameObject("Radar", typeof(RectTransform));
        radar.transform.SetParent(hud.transform, false);
        foreach (string dot in new[] { "Spawn", "Hub" })
        {
            var go = new GameObject(dot, typeof(RectTransform));
            go.transform.SetParent(radar.transform, false);
            go.AddComponent<Image>().color = dot == "Spawn" ? Color.green : Color.white;
        }
        radar.AddComponent<RadarUI>();
        return hud;
    }
}
