// Stand-in for the game (Assembly-CSharp): the player (core members) and the player manager.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

public partial class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; private set; }

    public Transform Transform => transform;

    public override void OnStartServer()
    {
        base.OnStartServer();
        PlayerManager.Add(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (Owner != null && Owner.IsLocalClient) LocalPlayer = this;
    }

    private void OnDestroy()
    {
        PlayerManager.Remove(this);
        if (LocalPlayer == this) LocalPlayer = null;
    }
}

public class PlayerManager : MonoBehaviour
{
    private static readonly List<Player> Players = new List<Player>();

    public static PlayerManager Instance { get; private set; }

    public static List<Player> AlivePlayers
    {
        get
        {
            Players.RemoveAll(p => p == null);
            return Players.FindAll(p => !p.IsDeinitializing && p.Health > 0);
        }
    }

    internal GameObject Hud;

    private void Awake()
    {
        Instance = this;
        IslandManager.OnFirstIslandLoaded -= HandleFirstIslandLoaded;
        IslandManager.OnFirstIslandLoaded += HandleFirstIslandLoaded;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        IslandManager.OnFirstIslandLoaded -= HandleFirstIslandLoaded;
    }

    internal static void Add(Player player)
    {
        if (!Players.Contains(player)) Players.Add(player);
    }

    internal static void Remove(Player player) => Players.Remove(player);

    public static Player GetPlayerFromBodyPart(Transform bodyPart)
        => bodyPart == null ? null : bodyPart.GetComponentInParent<Player>();

    // The player's body is placed at the island's initial spawn and its HUD shown once the first island is in.
    private static void HandleFirstIslandLoaded()
    {
        Player local = Player.LocalPlayer;
        if (local != null && SpawnManager.TryGetInitialPlayerSpawn(out Vector3 position, out float rotation))
            local.Transform.SetPositionAndRotation(position, Quaternion.Euler(0f, rotation, 0f));
        if (Instance != null && Instance.Hud != null) Instance.Hud.SetActive(true);
    }
}
