// Stand-in for FishNet (FishNet.Object, .Object.Synchronizing, .Connection, .Transporting, .Broadcast): networked
// behaviours, their objects, connections and synchronized values, all in one process (see Managing.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal bool Connected;
        public int ClientId { get; }
        public bool IsLocalClient { get; }
        public bool IsValid => ClientId >= 0;
        public bool IsActive => IsValid && Connected;
        public bool IsAuthenticated { get; internal set; }

        internal NetworkConnection(int clientId, bool isLocalClient)
        {
            ClientId = clientId;
            IsLocalClient = isLocalClient;
        }
    }
}

namespace FishNet.Object.Synchronizing
{
    public abstract class SyncBase
    {
        [NonSerialized] internal NetworkBehaviour Behaviour;

        internal abstract SyncBase CopyFor(NetworkBehaviour behaviour);
    }

    // [Serializable] like FishNet's: Instantiate copies it by value, so each copy of an object has its own.
    [Serializable]
    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);

        [field: NonSerialized] public event OnChanged OnChange;
        [SerializeField] private T _value;

        public SyncVar() { }

        public SyncVar(T initialValue)
        {
            _value = initialValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                var nob = Behaviour != null ? Behaviour.NetworkObject : null;
                if (nob == null || !nob.IsSpawned) _value = value;
                else if (!nob.IsServerInitialized) Debug.LogWarning($"Cannot set a SyncVar of {Behaviour} on a client.");
                else Change(value, true, nob.IsClientInitialized);
            }
        }

        internal void Change(T next, bool asServer, bool asClient)
        {
            T prev = _value;
            if (EqualityComparer<T>.Default.Equals(prev, next)) return;
            _value = next;
            if (asServer) OnChange?.Invoke(prev, next, true);
            if (asClient) OnChange?.Invoke(prev, next, false);
        }

        internal override SyncBase CopyFor(NetworkBehaviour behaviour) => new SyncVar<T>(_value) { Behaviour = behaviour };
    }
}

namespace FishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] internal readonly List<NetworkBehaviour> Behaviours = new List<NetworkBehaviour>();
        [NonSerialized] private NetworkConnection _owner;
        public bool IsSpawned { get; internal set; }
        public bool IsServerInitialized { get; internal set; }
        public bool IsClientInitialized { get; internal set; }
        public bool IsDeinitializing { get; internal set; }
        public bool IsDestroying { get; internal set; }
        public NetworkConnection Owner { get => _owner ?? NetworkManager.EmptyConnection; internal set => _owner = value; }

        internal static NetworkObject FindFor(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var nob = t.GetComponent<NetworkObject>();
                if (nob != null) return nob;
            }
            return null;
        }

        // Destroying an object sends OnDisable to all its components (while it is still active) before any OnDestroy:
        // from then on its behaviours report IsDeinitializing/IsDestroying.
        private void OnDisable()
        {
            if (IsSpawned && enabled && gameObject.activeInHierarchy) IsDeinitializing = IsDestroying = true;
        }

        private void OnDestroy()
        {
            IsDestroying = true;
            NetworkManager.Deinitialize(this);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private NetworkObject _nob;

        public NetworkObject NetworkObject => _nob != null ? _nob : NetworkObject.FindFor(transform);
        public bool IsSpawned => _nob != null && _nob.IsSpawned;
        public bool IsServerInitialized => _nob != null && _nob.IsServerInitialized;
        public bool IsClientInitialized => _nob != null && _nob.IsClientInitialized;
        public bool IsDeinitializing => _nob != null && _nob.IsDeinitializing;
        public bool IsDestroying => _nob != null && _nob.IsDestroying;
        public NetworkConnection Owner => _nob != null ? _nob.Owner : NetworkManager.EmptyConnection;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }

        public void Spawn(GameObject go) => InstanceFinder.ServerManager?.Spawn(go);
        public void Despawn() => InstanceFinder.ServerManager?.Despawn(NetworkObject?.gameObject);

        // Binds this behaviour's SyncVars to it (a SyncVar still shared with another object gets its own copy).
        internal void Attach(NetworkObject nob)
        {
            _nob = nob;
            for (var type = GetType(); type != typeof(NetworkBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!(field.GetValue(this) is SyncBase sync)) continue;
                    if (sync.Behaviour == null || sync.Behaviour == this) sync.Behaviour = this;
                    else field.SetValue(this, sync.CopyFor(this));
                }
        }
    }
}
