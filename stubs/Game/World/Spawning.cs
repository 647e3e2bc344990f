// Stand-in for the game (Assembly-CSharp): player spawns and the boat.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnManager : MonoBehaviour
{
    public const string MainSpawnPointName = "MainPlayerSpawnPoint";
    public const string MiniSpawnPointName = "MiniPlayerSpawnPoint";
    private const float BoatDistance = 12f;

    private static Transform _mainPlayerSpawnPoint;
    private static Transform _miniPlayerSpawnPoint;

    public static Vector3 MainSpawnPos => _mainPlayerSpawnPoint != null ? _mainPlayerSpawnPoint.position
        : Island.CurIsland != null ? Island.CurIsland.transform.position + Vector3.up : Vector3.up;
    public static float MainSpawnRot => _mainPlayerSpawnPoint != null ? _mainPlayerSpawnPoint.eulerAngles.y : 0f;
    public static Vector3 MiniSpawnPos => _miniPlayerSpawnPoint != null ? _miniPlayerSpawnPoint.position : Island.MiniPos + Vector3.up;
    public static float MiniSpawnRot => _miniPlayerSpawnPoint != null ? _miniPlayerSpawnPoint.eulerAngles.y : 0f;

    // An island publishes the spawn points its scene holds.
    internal static void FindSpawnPoints(Island island)
    {
        foreach (Transform t in island.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == MainSpawnPointName) _mainPlayerSpawnPoint = t;
            else if (t.name == MiniSpawnPointName) _miniPlayerSpawnPoint = t;
        }
    }

    // The game's spawn points live in its build scenes; an island from elsewhere has none it knows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetInitialPlayerSpawn(out Vector3 position, out float rotation)
    {
        position = Vector3.zero;
        rotation = 0f;
        Island island = Island.CurIsland;
        if (island == null || island.gameObject.scene.buildIndex < 0) return false;
        Transform point = _mainPlayerSpawnPoint;
        if (point == null || point.gameObject.scene != island.gameObject.scene) return false;
        position = point.position;
        rotation = point.eulerAngles.y;
        return true;
    }

    // On the water beside the player, away from the island's centre.
    public static Vector3 GetBoatSpawnPos(Vector3 playerPos)
    {
        Vector3 pos = playerPos + AwayFromIsland(playerPos) * BoatDistance;
        pos.y = 0f;
        return pos;
    }

    public static Quaternion GetBoatSpawnRot(Vector3 playerPos) => Quaternion.LookRotation(AwayFromIsland(playerPos));

    private static Vector3 AwayFromIsland(Vector3 playerPos)
    {
        Vector3 centre = Island.CurIsland != null ? Island.CurIsland.transform.position : Vector3.zero;
        Vector3 away = playerPos - centre;
        away.y = 0f;
        return away.sqrMagnitude < 0.01f ? Vector3.forward : away.normalized;
    }
}

public class BoatManager : MonoBehaviour
{
    public static BoatManager Instance { get; private set; }

    public Boat Boat;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public bool TryMoveBoat(Vector3 position, Quaternion rotation)
    {
        if (Boat == null || Boat.HasDriver) return false;
        Boat.transform.SetPositionAndRotation(position, rotation);
        if (Boat.Rigidbody != null)
        {
            Boat.Rigidbody.linearVelocity = Vector3.zero;
            Boat.Rigidbody.angularVelocity = Vector3.zero;
        }
        return true;
    }
}

// A boat floats at the water line; its speed is capped at MaxSpeed and the water slows it.
public class Boat : MonoBehaviour
{
    public const float DefaultMaxSpeed = 50f;

    public Rigidbody Rigidbody;
    public Player Driver;
    public float MaxSpeed = DefaultMaxSpeed;
    public float WaterDrag = 0.5f;

    public bool HasDriver => Driver != null;
    public float Speed => Rigidbody != null ? Rigidbody.linearVelocity.magnitude : 0f;

    private void Awake()
    {
        if (Rigidbody == null) Rigidbody = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (Rigidbody == null || Rigidbody.isKinematic) return;
        Vector3 v = Rigidbody.linearVelocity;
        v.y = 0f;
        v *= Mathf.Clamp01(1f - WaterDrag * Time.fixedDeltaTime);
        if (v.magnitude > MaxSpeed) v = v.normalized * MaxSpeed;
        Rigidbody.linearVelocity = v;
        Vector3 p = transform.position;
        if (p.y != 0f) transform.position = new Vector3(p.x, 0f, p.z);
    }
}
