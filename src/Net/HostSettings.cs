using System.Collections.Generic;
using UnityEngine;

namespace BoomLagoon.Net
{
    /// <summary>
    /// The session's shared settings: the host's own config values, its raid plan and the islands
    /// whose greenery its blasts took away.
    /// </summary>
    public class HostSettings : MonoBehaviour
    {
        private static string _raidPlan;
        private static readonly HashSet<string> GreeneryKilled =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public static bool IsHost => Server.Instance != null && Server.Instance.IsServerInitialized;

        public static bool BomberEnabled => Config.Bomber.Enabled.Value;
        public static float RaidIntervalSeconds => Config.Bomber.RaidIntervalSeconds.Value;
        public static float LapSeconds => Config.Bomber.LapSeconds.Value;
        public static float Altitude => Config.Bomber.Altitude.Value;
        public static float SirenLeadSeconds => Config.Bomber.SirenLeadSeconds.Value;
        public static float KitSpawnDistance => Config.Bomber.KitSpawnDistance.Value;
        public static bool ShopRespectsProgression => Config.Shop.RespectIslandProgression.Value;
        public static bool KillGreenery => Config.FatManBomb.BlastKillGreenery.Value;
        public static bool ShootToDetonate => Config.FatManBomb.ShootToDetonate.Value;

        public static string RaidPlan => _raidPlan;

        public static void SetRaidPlan(string plan)
        {
            if (IsHost) _raidPlan = plan;
        }

        public static bool IsGreeneryKilled(string islandScene) =>
            islandScene != null && GreeneryKilled.Contains(islandScene);

        public static void MarkGreeneryKilled(string islandScene)
        {
            if (IsHost && !string.IsNullOrEmpty(islandScene)) GreeneryKilled.Add(islandScene);
        }
    }
}
