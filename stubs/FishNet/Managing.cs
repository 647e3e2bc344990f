// Stand-in for FishNet (FishNet, FishNet.Managing.*): this process as host, or as a client of a host the run plays.
// Stand-in-only: NetworkManager.StartHost() (server + own client, ClientId 0, IsLocalClient) initializes the
// NetworkBehaviours of loaded scenes (OnStartServer, OnStartClient) and of scenes loaded later, before other
// sceneLoaded listeners. StartClientOfRemoteHost(): no server; own client (ClientId 1); scene behaviours
// client-side only. Starting again first stops the running session (every object deinitialized); objects this
// process's own client owned are owned by its new client.
// RemoteHost (client mode): Broadcast(msg) to this client's handlers; Received = what this client sent the server.
// RemoteClient (host mode): Join() (OnAuthenticationResult true); Received = what the server sent it; Broadcast(msg)
// to the server's handlers; Leave().
// Broadcasts are delivered at once, inside the sending call; handler exceptions are logged. A connection not yet
// authenticated gets nothing, as in FishNet.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => Managing.NetworkManager.Current;
        public static ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
        public static ClientManager ClientManager => NetworkManager != null ? NetworkManager.ClientManager : null;
        public static TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
    }

    public static class RemoteHost
    {
        public static List<object> Received { get; } = new List<object>();

        public static void Broadcast<T>(T message) where T : struct, IBroadcast =>
            Client().ClientManager.Receive(message);

        internal static void Add(Dictionary<Type, Delegate> handlers, Type type, Delegate handler, bool add) =>
            handlers[type] = add ? Delegate.Combine(handlers.TryGetValue(type, out var d) ? d : null, handler) : Delegate.Remove(handlers.TryGetValue(type, out var e) ? e : null, handler);

        internal static void Deliver(Dictionary<Type, Delegate> handlers, Type type, params object[] args)
        {
            if (handlers.TryGetValue(type, out var d) && d != null)
                foreach (var handler in d.GetInvocationList())
                {
                    try { handler.DynamicInvoke(args); }
                    catch (Exception e) { Debug.LogException(e.InnerException ?? e); }
                }
        }

        private static NetworkManager Client()
        {
            var nm = NetworkManager.Current;
            if (nm == null || !nm.IsClientStarted || nm.IsServerStarted) throw new InvalidOperationException("Not a client of a remote host.");
            return nm;
        }
    }

    public sealed class RemoteClient
    {
        public NetworkConnection Connection { get; }
        public List<object> Received { get; } = new List<object>();

        private RemoteClient(NetworkConnection connection)
        {
            Connection = connection;
        }

        public static RemoteClient Join()
        {
            var nm = NetworkManager.Current;
            if (nm == null || !nm.IsServerStarted) throw new InvalidOperationException("Not a host.");
            var client = new RemoteClient(new NetworkConnection(nm.NextClientId++, false));
            nm.ServerManager.Connect(client.Connection, client);
            return client;
        }

        public void Broadcast<T>(T message) where T : struct, IBroadcast
        {
            if (Connection.IsActive) NetworkManager.Current.ServerManager.Receive(Connection, message);
        }

        public void Leave() => NetworkManager.Current?.ServerManager.Disconnect(Connection);
    }
}

namespace FishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public static readonly NetworkConnection EmptyConnection = new NetworkConnection(-1, false);
        internal static NetworkManager Current;
        internal int NextClientId;
        internal NetworkConnection HostClient;
        private readonly List<NetworkObject> _spawned = new List<NetworkObject>();

        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public bool IsServerStarted => ServerManager != null && ServerManager.Started;
        public bool IsClientStarted => ClientManager != null && ClientManager.Started;

        private void Awake() => Setup();

        private void Setup()
        {
            if (Current == null) Current = this;
            if (ServerManager != null) return;
            ServerManager = gameObject.AddComponent<ServerManager>();
            ClientManager = gameObject.AddComponent<ClientManager>();
            TimeManager = gameObject.AddComponent<TimeManager>();
            ServerManager.NetworkManager = ClientManager.NetworkManager = this;
        }

        public static NetworkManager StartHost() => Begin(true);

        public static NetworkManager StartClientOfRemoteHost() => Begin(false);

        private static NetworkManager Begin(bool host)
        {
            if (Current == null)
            {
                var go = new GameObject("NetworkManager");
                DontDestroyOnLoad(go);
                Current = go.AddComponent<NetworkManager>();
            }
            var nm = Current;
            nm.Setup();
            var own = new HashSet<NetworkObject>(nm._spawned.Where(n => n != null && n.Owner.IsLocalClient));
            nm.Stop();
            SceneManager.sceneLoaded -= nm.OnSceneLoaded;
            SceneManager.sceneLoaded += nm.OnSceneLoaded;
            RemoteHost.Received.Clear();
            nm.TimeManager.Begin();
            nm.NextClientId = 0;
            nm.HostClient = new NetworkConnection(nm.NextClientId++, host) { Connected = true, IsAuthenticated = true };
            nm.ServerManager.Started = host;
            nm.ClientManager.Begin(host ? nm.HostClient : new NetworkConnection(nm.NextClientId++, true) { Connected = true, IsAuthenticated = true });
            if (host) nm.ServerManager.Connect(nm.HostClient, null);
            foreach (var nb in FindObjectsByType<NetworkBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                nm.InitializeSceneBehaviour(nb, own);
            return nm;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsServerStarted || IsClientStarted)
                foreach (var root in scene.GetRootGameObjects())
                    foreach (var nb in root.GetComponentsInChildren<NetworkBehaviour>(true))
                        InitializeSceneBehaviour(nb);
        }

        private void InitializeSceneBehaviour(NetworkBehaviour nb, HashSet<NetworkObject> ownedByThisClient = null)
        {
            if (nb == null || nb.IsSpawned) return;
            var nob = NetworkObject.FindFor(nb.transform) ?? nb.gameObject.AddComponent<NetworkObject>();
            var owner = ownedByThisClient != null && ownedByThisClient.Contains(nob) ? ClientManager.Connection : null;
            if (!nob.IsSpawned) Initialize(nob, owner, IsServerStarted, IsClientStarted);
        }

        internal static NetworkObject NobOf(GameObject go) => go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>();

        internal void Initialize(NetworkObject nob, NetworkConnection owner, bool asServer, bool asClient)
        {
            nob.Behaviours.Clear();
            foreach (var nb in nob.GetComponentsInChildren<NetworkBehaviour>(true))
                if (NetworkObject.FindFor(nb.transform) == nob)
                {
                    nob.Behaviours.Add(nb);
                    nb.Attach(nob);
                }
            nob.Owner = owner;
            nob.IsSpawned = true;
            nob.IsDeinitializing = nob.IsDestroying = false;
            _spawned.Add(nob);
            nob.IsServerInitialized = asServer;
            // Only OnStartServer and OnStartClient run here, whereas FishNet also calls
            // OnStartNetwork before them and the ownership callbacks OnOwnershipServer and
            // OnOwnershipClient.
            if (asServer)
                foreach (var nb in nob.Behaviours)
                    Call(nb.OnStartServer);
            if (!asClient) return;
            nob.IsClientInitialized = true;
            foreach (var nb in nob.Behaviours)
                Call(nb.OnStartClient);
        }

        internal static void Deinitialize(NetworkObject nob)
        {
            if (!nob.IsSpawned) return;
            // Unlike FishNet, no OnStopClient, OnStopServer or OnStopNetwork callbacks run when an
            // object is deinitialized here.
            nob.IsDeinitializing = true;
            nob.IsServerInitialized = nob.IsClientInitialized = nob.IsSpawned = false;
            Current?._spawned.Remove(nob);
        }

        private static void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void Stop()
        {
            foreach (var nob in _spawned.ToList())
            {
                if (nob == null) continue;
                Deinitialize(nob);
                nob.IsDeinitializing = false;
            }
            _spawned.Clear();
            foreach (var conn in ServerManager.Clients.Values.ToList()) ServerManager.Disconnect(conn);
            ServerManager.Started = false;
            ClientManager.End();
        }
    }
}

namespace FishNet.Managing.Server
{
    public sealed class ServerManager : MonoBehaviour
    {
        internal NetworkManager NetworkManager;
        private readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();
        private readonly Dictionary<NetworkConnection, RemoteClient> _remote = new Dictionary<NetworkConnection, RemoteClient>();

        public bool Started { get; internal set; }
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<NetworkConnection, bool> OnAuthenticationResult;

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            // A GameObject without a NetworkObject gets one added and is spawned, whereas FishNet
            // refuses to spawn it and logs a warning.
            var nob = Started && go != null ? NetworkManager.NobOf(go) : null;
            if (nob == null || nob.IsSpawned) Debug.LogWarning($"Cannot spawn {go}: no server or spawned already.");
            else NetworkManager.Initialize(nob, ownerConnection, true, NetworkManager.IsClientStarted);
        }

        public void Despawn(GameObject go)
        {
            var nob = Started && go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null || !nob.IsSpawned) return;
            NetworkManager.Deinitialize(nob);
            Destroy(go);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast =>
            RemoteHost.Add(_handlers, typeof(T), handler, true);

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast =>
            RemoteHost.Add(_handlers, typeof(T), handler, false);

        public void Broadcast<T>(T message) where T : struct, IBroadcast
        {
            if (!Started) Debug.LogWarning($"Cannot send broadcast {typeof(T).Name}: the server is not active.");
            foreach (var conn in Clients.Values.ToList()) Broadcast(conn, message);
        }

        public void Broadcast<T>(NetworkConnection connection, T message) where T : struct, IBroadcast
        {
            if (!Started || connection == null || !connection.IsActive || !connection.IsAuthenticated) return;
            if (connection.IsLocalClient) NetworkManager.ClientManager.Receive(message);
            else if (_remote.TryGetValue(connection, out var client)) client.Received.Add(message);
        }

        internal void Receive<T>(NetworkConnection from, T message)
        {
            if (Started) RemoteHost.Deliver(_handlers, typeof(T), from, message, Channel.Reliable);
        }

        internal void Connect(NetworkConnection conn, RemoteClient client)
        {
            conn.Connected = true;
            Clients[conn.ClientId] = conn;
            if (client != null) _remote[conn] = client;
            conn.IsAuthenticated = true;
            OnAuthenticationResult?.Invoke(conn, true);
        }

        internal void Disconnect(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            conn.Connected = false;
            _remote.Remove(conn);
        }
    }
}

namespace FishNet.Managing.Client
{
    public sealed class ClientManager : MonoBehaviour
    {
        internal NetworkManager NetworkManager;
        private readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();
        private NetworkConnection _connection;

        public bool Started { get; private set; }
        public NetworkConnection Connection => _connection ?? NetworkManager.EmptyConnection;

        internal void Begin(NetworkConnection connection)
        {
            _connection = connection;
            Started = true;
        }

        internal void End()
        {
            if (!Started) return;
            Started = false;
            _connection.Connected = false;
            _connection = null;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => RemoteHost.Add(_handlers, typeof(T), handler, true);

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => RemoteHost.Add(_handlers, typeof(T), handler, false);

        public void Broadcast<T>(T message) where T : struct, IBroadcast
        {
            if (!Started) Debug.LogWarning($"Cannot send broadcast {typeof(T).Name}: the client is not active.");
            else if (NetworkManager.IsServerStarted) NetworkManager.ServerManager.Receive(Connection, message);
            else RemoteHost.Received.Add(message);
        }

        internal void Receive<T>(T message)
        {
            if (Started) RemoteHost.Deliver(_handlers, typeof(T), message, Channel.Reliable);
        }
    }
}

namespace FishNet.Managing.Timing
{
    // Ticks at TickRate counted from the session's start on the engine clock (Time.timeAsDouble); refreshed by the
    // component's Update message and whenever read in a later frame.
    public sealed class TimeManager : MonoBehaviour
    {
        private double _start = double.NaN, _last = double.NaN, _percent;
        /// <summary>
        /// No OnPreTick, OnTick or OnPostTick events are raised here, whereas FishNet's TimeManager
        /// raises them on every tick.
        /// </summary>
        private uint _tick;

        /// <summary>
        /// The tick rate is always 30, which is FishNet's default, whereas FishNet lets it be
        /// configured.
        /// </summary>
        public ushort TickRate { get; private set; } = 30;
        public double TickDelta => 1d / TickRate;
        public uint Tick { get { Refresh(); return _tick; } }

        public double GetTickPercentAsDouble()
        {
            Refresh();
            return _percent;
        }

        internal void Begin()
        {
            _start = Time.timeAsDouble;
            _last = double.NaN;
        }

        private void Update() => Refresh();

        private void Refresh()
        {
            double now = Time.timeAsDouble;
            if (double.IsNaN(_start) || now == _last) return;
            _last = now;
            double ticks = Math.Max(0d, now - _start) / TickDelta;
            _tick = (uint)Math.Floor(ticks);
            _percent = ticks - _tick;
        }
    }
}
