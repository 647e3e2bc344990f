// Stand-in for the game (Assembly-CSharp): the host's server object (core members).
using FishNet.Object;
using UnityEngine;

public partial class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    public Transform DynamicObjectsHolder;

    private void Awake()
    {
        Instance = this;
        if (DynamicObjectsHolder == null)
        {
            DynamicObjectsHolder = new GameObject("DynamicObjects").transform;
            DynamicObjectsHolder.SetParent(transform, false);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void TeleportPlayer(Player player, Vector3 position, float rotation)
    {
        if (player == null) return;
        player.Transform.SetPositionAndRotation(position, Quaternion.Euler(0f, rotation, 0f));
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body != null && !body.isKinematic) body.linearVelocity = Vector3.zero;
    }
}
