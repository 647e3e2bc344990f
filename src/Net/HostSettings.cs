using System.Collections.Generic;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace BoomLagoon.Net
{
    /// <summary>The host's settings, raid plan and greenery kills as it sends them to every client.</summary>
    public struct HostSettingsBroadcast : IBroadcast
    {
        public bool BomberEnabled;
        public float RaidIntervalSeconds;
        public float LapSeconds;
        public float Altitude;
        public float SirenLeadSeconds;
        public float KitSpawnDistance;
        public bool ShopRespectsProgression;
        public bool KillGreenery;
        public bool ShootToDetonate;
        public string RaidPlan;
        /// <summary>The island scenes whose greenery is gone, one per line.</summary>
        public string GreeneryKilled;
    }

    /// <summary>
    /// The session's shared settings: the host's own config values, its raid plan and the islands
    /// whose greenery its blasts took away. The host sends them to every client, again whenever one
    /// changes and to each client that joins; a client uses them once they have arrived.
    /// </summary>
    public class HostSettings : MonoBehaviour
    {
        private static string _raidPlan;
        private static readonly HashSet<string> GreeneryKilled =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static string _killedLines = "";

        // The host's values as last received, and the client session they arrived in.
        private static HostSettingsBroadcast _host;
        private static readonly HashSet<string> HostKilled =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static NetworkConnection _hostFor;

        private static NetworkConnection _session;
        private NetworkManager _registered;
        private HostSettingsBroadcast _sent;
        private bool _hasSent;

        public static bool IsHost => Server.Instance != null && Server.Instance.IsServerInitialized;

        private static bool FromHost => !IsHost && _hostFor != null
            && InstanceFinder.IsClientStarted && _hostFor == InstanceFinder.ClientManager.Connection;

        public static bool BomberEnabled => FromHost ? _host.BomberEnabled : Config.Bomber.Enabled.Value;
        public static float RaidIntervalSeconds => FromHost ? _host.RaidIntervalSeconds : Config.Bomber.RaidIntervalSeconds.Value;
        public static float LapSeconds => FromHost ? _host.LapSeconds : Config.Bomber.LapSeconds.Value;
        public static float Altitude => FromHost ? _host.Altitude : Config.Bomber.Altitude.Value;
        public static float SirenLeadSeconds => FromHost ? _host.SirenLeadSeconds : Config.Bomber.SirenLeadSeconds.Value;
        public static float KitSpawnDistance => FromHost ? _host.KitSpawnDistance : Config.Bomber.KitSpawnDistance.Value;
        public static bool ShopRespectsProgression => FromHost ? _host.ShopRespectsProgression : Config.Shop.RespectIslandProgression.Value;
        public static bool KillGreenery => FromHost ? _host.KillGreenery : Config.FatManBomb.BlastKillGreenery.Value;
        public static bool ShootToDetonate => FromHost ? _host.ShootToDetonate : Config.FatManBomb.ShootToDetonate.Value;

        public static string RaidPlan => FromHost ? _host.RaidPlan : _raidPlan;

        public static void SetRaidPlan(string plan)
        {
            if (IsHost) _raidPlan = plan;
        }

        public static bool IsGreeneryKilled(string islandScene) =>
            islandScene != null && (FromHost ? HostKilled : GreeneryKilled).Contains(islandScene);

        public static void MarkGreeneryKilled(string islandScene)
        {
            if (!IsHost || string.IsNullOrEmpty(islandScene) || !GreeneryKilled.Add(islandScene)) return;
            _killedLines = string.Join("\n", GreeneryKilled);
        }

        private static HostSettingsBroadcast Own() => new HostSettingsBroadcast
        {
            BomberEnabled = Config.Bomber.Enabled.Value,
            RaidIntervalSeconds = Config.Bomber.RaidIntervalSeconds.Value,
            LapSeconds = Config.Bomber.LapSeconds.Value,
            Altitude = Config.Bomber.Altitude.Value,
            SirenLeadSeconds = Config.Bomber.SirenLeadSeconds.Value,
            KitSpawnDistance = Config.Bomber.KitSpawnDistance.Value,
            ShopRespectsProgression = Config.Shop.RespectIslandProgression.Value,
            KillGreenery = Config.FatManBomb.BlastKillGreenery.Value,
            ShootToDetonate = Config.FatManBomb.ShootToDetonate.Value,
            RaidPlan = _raidPlan,
            GreeneryKilled = _killedLines,
        };

        private void Update()
        {
            NetworkManager network = InstanceFinder.NetworkManager;
            if (network == null) return;
            if (network != _registered)
            {
                _registered = network;
                network.ClientManager.RegisterBroadcast<HostSettingsBroadcast>(OnHostSettings);
                network.ServerManager.OnAuthenticationResult += OnAuthenticated;
            }

            // A new session starts with no plan and no kills.
            NetworkConnection session = network.IsServerStarted || network.IsClientStarted
                ? network.ClientManager.Connection : null;
            if (session != _session)
            {
                _session = session;
                _raidPlan = null;
                GreeneryKilled.Clear();
                _killedLines = "";
                _hasSent = false;
            }

            if (!IsHost || !network.IsServerStarted) return;
            HostSettingsBroadcast own = Own();
            if (_hasSent && own.Equals(_sent)) return;
            _sent = own;
            _hasSent = true;
            network.ServerManager.Broadcast(own);
        }

        /// <summary>A client that joins later gets the host's values at once.</summary>
        private static void OnAuthenticated(NetworkConnection connection, bool authenticated)
        {
            if (authenticated && IsHost) InstanceFinder.ServerManager.Broadcast(connection, Own());
        }

        private static void OnHostSettings(HostSettingsBroadcast message, Channel channel)
        {
            // The host's own client gets its own values back; it keeps reading its config.
            if (IsHost) return;
            _host = message;
            _hostFor = InstanceFinder.ClientManager.Connection;
            HostKilled.Clear();
            foreach (string scene in (message.GreeneryKilled ?? "").Split('\n'))
                if (scene.Length > 0) HostKilled.Add(scene);
        }
    }
}
