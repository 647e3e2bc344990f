// Stand-in for the game (Assembly-CSharp): online island state, the island manager and islands.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

public class OnlineIslandManager : NetworkBehaviour
{
    public const byte NoMini = byte.MaxValue;

    public static OnlineIslandManager Instance { get; private set; }
    public static byte CurIsland;
    public static byte CurMini = NoMini;
    public static byte MaxIslandUnlocked = 1;
    public static bool TeleportPlayers { get; private set; }
    public static bool TeleportToMini { get; private set; }

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static void ToggleTeleportPlayers(bool teleport, bool toMini)
    {
        TeleportPlayers = teleport;
        TeleportToMini = teleport && toMini;
    }

    // The host's progress: reaching one of the game's islands unlocks its level.
    public static void UnlockIsland(byte island)
    {
        if (island < IslandManager.GameIslandCount && island > MaxIslandUnlocked) MaxIslandUnlocked = island;
    }

    // The game's own travel (server): the players are sent to one of its islands and teleported once it is in.
    public void TravelToIsland(byte island)
    {
        if (!IsServerInitialized || IslandManager.Instance == null) return;
        CurIsland = island;
        CurMini = NoMini;
        UnlockIsland(island);
        ToggleTeleportPlayers(true, false);
        IslandManager.Instance.LoadIsland(island);
    }
}

[Serializable]
public class IslandInfo
{
    public string SceneName;
    public Vector3 IslandPosition;
}

public class IslandManager : MonoBehaviour
{
    public const int GameIslandCount = 6;

    private static IslandManager _instance;
    public static Action OnFirstIslandLoaded;

    [SerializeField] private IslandInfo[] _islandInfos;

    public static IslandManager Instance => _instance;
    public static bool IsLoading { get; internal set; }
    public static bool IsInitialized { get; internal set; }

    internal IslandInfo[] IslandInfos { get => _islandInfos; set => _islandInfos = value; }

    private void Awake()
    {
        _instance = this;
        if (_islandInfos == null || _islandInfos.Length == 0)
        {
            _islandInfos = new IslandInfo[GameIslandCount];
            for (int i = 0; i < GameIslandCount; i++)
                _islandInfos[i] = new IslandInfo
                {
                    SceneName = "Island" + i,
                    IslandPosition = new Vector3(-2000f + 800f * i, 0f, 2000f)
                };
        }
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public IslandInfo GetIslandInfo(int index)
        => _islandInfos != null && index >= 0 && index < _islandInfos.Length ? _islandInfos[index] : null;

    // How far the current island sits from its recorded position; world items are rebased by it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCurIslandMovedDiff()
    {
        if (Island.CurIsland == null) return Vector3.zero;
        IslandInfo info = _islandInfos[OnlineIslandManager.CurIsland];
        return Island.CurIsland.transform.position - info.IslandPosition;
    }

    // The game's native load of one of its own islands (a build scene).
    public void LoadIsland(byte index) => StartCoroutine(Load(index));

    private IEnumerator Load(byte index)
    {
        IslandInfo info = GetIslandInfo(index);
        if (info == null || string.IsNullOrEmpty(info.SceneName))
        {
            Debug.LogError($"IslandManager: island {index} has no scene.");
            yield break;
        }
        IsLoading = true;
        Island previous = Island.CurIsland;
        Island.CurIsland = null;
        if (previous != null && previous.gameObject.scene != gameObject.scene)
            yield return SceneManager.UnloadSceneAsync(previous.gameObject.scene);
        AsyncOperation op = SceneManager.LoadSceneAsync(info.SceneName, LoadSceneMode.Additive);
        if (op != null) yield return op;
        IsLoading = false;
        if (Island.CurIsland == null)
        {
            Debug.LogError($"IslandManager: scene '{info.SceneName}' holds no island.");
            yield break;
        }
        if (!IsInitialized)
        {
            IsInitialized = true;
            OnFirstIslandLoaded?.Invoke();
        }
        if (OnlineIslandManager.TeleportPlayers)
        {
            bool toMini = OnlineIslandManager.TeleportToMini;
            Vector3 position = toMini ? SpawnManager.MiniSpawnPos : SpawnManager.MainSpawnPos;
            float rotation = toMini ? SpawnManager.MiniSpawnRot : SpawnManager.MainSpawnRot;
            if (Server.Instance != null)
                foreach (Player player in PlayerManager.AlivePlayers)
                    Server.Instance.TeleportPlayer(player, position, rotation);
            if (Player.LocalPlayer != null && BoatManager.Instance != null)
            {
                Vector3 pos = Player.LocalPlayer.Transform.position;
                BoatManager.Instance.TryMoveBoat(SpawnManager.GetBoatSpawnPos(pos), SpawnManager.GetBoatSpawnRot(pos));
            }
            OnlineIslandManager.ToggleTeleportPlayers(false, false);
        }
    }
}

public class Island : MonoBehaviour
{
    public static Island CurIsland;
    public static Island MiniIsland;
    public static Vector3 MiniPos;

    public bool HasAppliedMiniPosition { get; private set; }

    private void Awake()
    {
        CurIsland = this;
        SpawnManager.FindSpawnPoints(this);
    }

    private void OnDestroy()
    {
        if (CurIsland == this) CurIsland = null;
    }
}

public class IslandSpawner : MonoBehaviour
{
    [SerializeField] private byte _islandIndex;
}
