/*
 * Covers the host settings the host sends to clients as HostSettingsBroadcast messages, and how
 * they steer the bomber and greenery. The first fact turns air raids off on the host and expects
 * the plane hidden, raids refused and the change sent to a joined client. The second makes this
 * game a client of a remote host and sends it a broadcast carrying a flight plan and greenery
 * kills. It checks that those values win over the local config and cannot be changed from the
 * client. Config values and the host role are restored in finally blocks.
 */
using System.Linq;
using BoomLagoon.Example;
using BoomLagoon.Explosives;
using BoomLagoon.Net;
using FishNet;
using FishNet.Managing;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class HostSettingsTests
    {
        [Fact]
        public void HostBomberOff_HidesLagoonBomberAndStopsRaids_ClientsGetEveryChange()
        {
            Host.Ensure();
            // The holder of the loaded lagoon, holding the bomb and bomber, is located through
            // AirRaidTests.Holder.
            Transform holder = AirRaidTests.Holder(LagoonLayout.Travel(h => { LagoonLayout.AddBomb(h); LagoonLayout.AddBomber(h); }));
            GameObject plane = holder.Find("Bomber/BombPlane").gameObject;
            RemoteClient client = RemoteClient.Join();
            try
            {
                Assert.True(plane.activeSelf);
                // A client that joins gets the host's values at once.
                Assert.True(client.Received.OfType<HostSettingsBroadcast>().Single().BomberEnabled);

                // Switching raids off on the host hides the plane within 0.1 s. Enqueue then
                // returns false with its log line, and the last broadcast to the client carries
                // BomberEnabled false.
                Config.Bomber.Enabled.Value = false;
                Engine.Run(0.1f);
                Assert.False(plane.activeSelf);
                Assert.Contains("[Bomber] Air raids off (host setting); bomber hidden.", Host.LogText());
                Assert.False(AirRaids.Enqueue(new Vector3(20f, 0f, 20f)));
                Assert.Contains("[Bomber] Air raids are turned off; raid not queued.", Host.LogText());
                Assert.False(client.Received.OfType<HostSettingsBroadcast>().Last().BomberEnabled);
            }
            finally
            {
                Config.Bomber.Enabled.Value = true;
                client.Leave();
            }
            // Once the setting is back on and the client has left, the plane shows again within
            // 0.1 s.
            Engine.Run(0.1f);
            Assert.True(plane.activeSelf);
        }

        [Fact]
        public void ClientOfRemoteHost_ReadsHostsPlanAndKills_OverItsOwnConfig()
        {
            Host.Ensure();
            Transform holder = AirRaidTests.Holder(LagoonLayout.Travel(h =>
            {
                LagoonLayout.AddBomb(h);
                LagoonLayout.AddBomber(h);
                LagoonLayout.AddGreenery(h);
            }));
            GameObject plane = holder.Find("Bomber/BombPlane").gameObject;
            GameObject leaves = holder.Find("PalmLeafs").gameObject;
            float interval = Config.Bomber.RaidIntervalSeconds.Value;
            try
            {
                // The local config is set to raids off and a 600 s interval before any host values
                // arrive.
                NetworkManager.StartClientOfRemoteHost();
                Config.Bomber.Enabled.Value = false;
                Config.Bomber.RaidIntervalSeconds.Value = 600f;
                Engine.Run(0.2f);
                // Before the host's values arrive the client's own config counts.
                Assert.False(HostSettings.IsHost);
                Assert.False(plane.activeSelf);

                // The plan starts one second and arrives eleven seconds after the current network
                // time, aiming at (60, 40), which the 'to (60, 40)' log line confirms.
                double now = BomberRaid.NetTime();
                string plan = new BomberFlightPlan
                {
                    Seq = 1, TStart = now + 1d, TArrive = now + 11d, TargetX = 60f, TargetZ = 40f, StartX = 150f,
                    StartDirZ = 1f, FromLapSeconds = 40f, ToLapSeconds = 30f, Lap = 30f, Period = 30f,
                }.Serialize();
                // GreeneryKilled lists map names separated by newlines; TournamentLagoon being
                // listed hides this lagoon's palm leaves.
                var host = new HostSettingsBroadcast
                {
                    BomberEnabled = true, RaidIntervalSeconds = 120f, LapSeconds = 40f, Altitude = 250f,
                    SirenLeadSeconds = 15f, KitSpawnDistance = 150f, ShopRespectsProgression = true, KillGreenery = true,
                    RaidPlan = plan, GreeneryKilled = "Island3\nTournamentLagoon",
                };
                RemoteHost.Broadcast(host);
                Engine.Run(0.2f);
                // The host's values replace the local ones: raids on, 120 s instead of 600 s, the
                // plane visible and the plan stored exactly as sent.
                Assert.True(HostSettings.BomberEnabled);
                Assert.Equal(120f, HostSettings.RaidIntervalSeconds);
                Assert.True(plane.activeSelf);
                Assert.Equal(plan, HostSettings.RaidPlan);
                Assert.Contains("[Bomber] New flight plan #1: to (60, 40)", Host.LogText());
                Assert.True(HostSettings.IsGreeneryKilled("TournamentLagoon"));
                Assert.False(leaves.activeInHierarchy);

                // A client changes neither the plan, the kills nor the queue.
                HostSettings.SetRaidPlan(null);
                HostSettings.MarkGreeneryKilled("Island1");
                Assert.Equal(plan, HostSettings.RaidPlan);
                Assert.False(HostSettings.IsGreeneryKilled("Island1"));
                // Queuing a raid is refused as well, with its own log line.
                Assert.False(AirRaids.Enqueue(new Vector3(10f, 0f, 10f)));
                Assert.Contains("[Bomber] Only the host can queue air raids.", Host.LogText());

                // A plan that fails to parse keeps the home circle.
                host.RaidPlan = "2,oops";
                RemoteHost.Broadcast(host);
                Engine.Run(0.1f);
                // The unreadable plan is logged, and the flight plan falls back to the circle
                // around the bomb.
                Assert.Contains("[Bomber] Couldn't read the host's flight plan '2,oops'", Host.LogText());
                Assert.Contains("[Bomber] Flight plan reset to the FatManBomb circle.", Host.LogText());
            }
            finally
            {
                Config.Bomber.Enabled.Value = true;
                Config.Bomber.RaidIntervalSeconds.Value = interval;
                // StartHost returns this game to the host role, which the check after finally
                // confirms.
                NetworkManager.StartHost();
                Engine.Run(0.1f);
            }
            Assert.True(HostSettings.IsHost);
        }
    }
}
