/*
 * Exercises the air-raid feature end to end in the simulated engine: each test calls Host.Ensure,
 * sets up a lagoon or island scene, then advances simulated time with Engine.Step or Engine.Run
 * and polls conditions through RunUntil. The tests share static state
 * (Config.Bomber.RaidIntervalSeconds, HostSettings' raid plan, the AirRaids queue and RaidKit's
 * private fields), so any test that changes it restores it in a finally block. Covered are the
 * siren and HUD countdown, a raid queued to a chosen point, queue bookkeeping, flight-plan text
 * and FlightLeg math, and loading the raid kit from a bundle.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoomLagoon.Example;
using BoomLagoon.Explosives;
using BoomLagoon.Net;
using TMPro;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class AirRaidTests
    {
        /// <summary>
        /// Polls done before each 0.1 s step and once more after the last step, so a condition that
        /// is already true returns at once without stepping. The loop runs roughly maxSeconds / 0.1
        /// steps, which is about 20 for 2 s. It returns false on timeout and leaves the assert to
        /// the caller.
        /// </summary>
        internal static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds; t += 0.1f)
            {
                if (done()) return true;
                Engine.Step(0.1f);
            }
            return done();
        }

        /// <summary>
        /// Finds the scene's root object named IslandHolder; LINQ's First throws
        /// InvalidOperationException when there is none, which fails the test at once.
        /// </summary>
        internal static Transform Holder(UnityEngine.SceneManagement.Scene scene) =>
            scene.GetRootGameObjects().First(r => r.name == "IslandHolder").transform;

        /// <summary>
        /// Only active labels are searched, so a hidden HUD gives null; HudText then gives null,
        /// which fails Assert.Matches.
        /// </summary>
        private static TextMeshProUGUI HudLabel() =>
            UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude)
                .FirstOrDefault(l => l.transform.root.name == "BoomLagoon_BombTimerHud");

        private static string HudText() => HudLabel()?.text;

        /// <summary>
        /// Horizontal distance with y dropped: a point at (60, 5, 40) is 0 from x 60, z 40.
        /// </summary>
        private static float Flat(Vector3 a, float x, float z) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(x, z));

        [Fact]
        public void LagoonRaid_SirenAtLead_BombFallsOntoFatManBomb_HudCountsDown()
        {
            Host.Ensure();
            // Saved here and put back in the finally block, because the config is static and other
            // tests read it.
            float interval = Config.Bomber.RaidIntervalSeconds.Value;
            Config.Bomber.RaidIntervalSeconds.Value = 30f;
            try
            {
                Transform holder = Holder(LagoonLayout.Travel(h => { LagoonLayout.AddBomb(h); LagoonLayout.AddBomber(h); }));
                // 30 s rounds up to one whole 40 s lap.
                Assert.Contains("[Bomber] Ready: raid every 40s, lap 40s", Host.LogText());
                Transform plane = holder.Find("Bomber/BombPlane");
                Transform bomb = plane.Find("ABomb");
                Vector3 size = bomb.lossyScale;
                AudioSource siren = holder.Find("AirRaidSiren").GetComponent<AudioSource>();

                // Waits up to 60 s of simulated time for the first siren.
                Assert.True(RunUntil(() => siren.isPlaying, 60f));
                double sirenAt = BomberRaid.NetTime();
                // One 1/30 s frame lets the HUD catch up with the siren before its text is read.
                Engine.Step(1f / 30f);
                // The pattern has two spaces after "bomb". Both 0:14 and 0:15 are accepted, since
                // the drop comes 14.9 to 15.2 s after the siren, as checked below.
                Assert.Matches(@"^Next bomb  0:1[45]$", HudText());
                // The warning red only climbs over the final second before the drop.
                Assert.Equal(Color.white, HudLabel().color);

                // At 14.5 s after the siren the countdown is inside the final second before the
                // drop, so the label has left white.
                Assert.True(RunUntil(() => BomberRaid.NetTime() - sirenAt >= 14.5, 15f));
                Assert.NotEqual(Color.white, HudLabel().color);
                // Release shows up as the bomb being reparented off the plane.
                Assert.True(RunUntil(() => bomb.parent != plane, 16f));
                Assert.InRange(BomberRaid.NetTime() - sirenAt, 14.9, 15.2);
                float released = bomb.position.y;
                Engine.Run(1f);
                // Within 1 s of release the bomb must fall more than 3 m.
                Assert.True(bomb.position.y < released - 3f);
                Assert.Equal("BOMB INCOMING", HudText());

                // After the hit the bomb is back under the plane, and its world scale matches the
                // value taken before the raid to within 0.001.
                Assert.True(RunUntil(() => bomb.parent == plane, 15f));
                Assert.Contains("[Bomber] ABomb hit the FatManBomb; detonating.", Host.LogText());
                Assert.True((bomb.lossyScale - size).magnitude < 0.001f);
            }
            finally
            {
                Config.Bomber.RaidIntervalSeconds.Value = interval;
            }
        }

        [Fact]
        public void QueuedRaid_FliesOut_DropsOnImpactPointAtWater_Completes()
        {
            Host.Ensure();
            Transform holder = Holder(LagoonLayout.Travel(h => { LagoonLayout.AddBomb(h); LagoonLayout.AddBomber(h); }));
            Transform plane = holder.Find("Bomber/BombPlane");
            Transform bomb = plane.Find("ABomb");
            Transform cloud = holder.Find("MushroomCloud");
            // Recorded before the raid so that the cloud's later position can be checked against
            // where the map placed it.
            Vector3 cloudPlace = cloud.position;
            try
            {
                // The y of 5 is not carried over: the plan's Target holds only x and z, and the
                // impact point is checked at y -0.5 further down.
                Assert.True(AirRaids.Enqueue(new Vector3(60f, 5f, 40f)));
                // Parse may give null while no plan is set; comparing a null Vector2? with a
                // Vector2 gives false, so polling goes on.
                Assert.True(RunUntil(() => BomberFlightPlan.Parse(HostSettings.RaidPlan)?.Target == new Vector2(60f, 40f), 10f));
                BomberFlightPlan leg = BomberFlightPlan.Parse(HostSettings.RaidPlan);
                Assert.False(leg.Home);
                // The outbound leg must last at least 5 s from TStart to TArrive.
                Assert.True(leg.TArrive - leg.TStart >= 5d);

                Assert.True(RunUntil(() => bomb.parent != plane, 80f));
                // The drop comes no earlier than the planned arrival and lands within 1 m of the
                // target, measured flat.
                Assert.True(BomberRaid.NetTime() >= leg.TArrive);
                Assert.True(Flat(bomb.position, 60f, 40f) < 1f);
                // Single also fails the test unless there is exactly one impact-point target.
                FatManBombTarget impact = UnityEngine.Object.FindObjectsByType<FatManBombTarget>(FindObjectsInactive.Exclude)
                    .Single(t => t.IsImpactPoint);
                Assert.True(Flat(impact.transform.position, 60f, 40f) < 0.01f);
                Assert.Equal(-0.5f, impact.transform.position.y, 3);

                Assert.True(RunUntil(() => AirRaids.QueuedCount == 0, 20f));
                Assert.Contains("detonated; removed from the queue (0 left).", Host.LogText());
                // Once the queue is empty, the raid plan turns into a home leg.
                Assert.True(RunUntil(() => BomberFlightPlan.Parse(HostSettings.RaidPlan)?.Home == true, 10f));

                // The FatManBomb's own blast shows its cloud where the map placed it, not at the point's.
                Assert.True(holder.Find("FatManBomb").GetComponent<FatManBombTarget>().TryDetonate(null));
                Engine.Run(0.5f);
                Assert.True(cloud.gameObject.activeSelf);
                Assert.True((cloud.position - cloudPlace).magnitude < 0.001f);
            }
            finally
            {
                // Recall empties the queue and SetRaidPlan(null) drops the plan, so no raid or leg
                // carries over into later tests.
                AirRaids.Recall();
                HostSettings.SetRaidPlan(null);
            }
        }

        [Fact]
        public void Queue_DequeueClearRecall_KeepOnlyWhatTheyShould()
        {
            Host.Ensure();
            // Starts from an empty queue, whatever earlier tests left behind.
            AirRaids.Recall();
            // Three entries, the middle one a home raid; ids rise with each enqueue.
            AirRaidQueue.Entry first = AirRaidQueue.Enqueue(false, new Vector2(1f, 1f));
            AirRaidQueue.Entry second = AirRaidQueue.Enqueue(true, Vector2.zero);
            AirRaidQueue.Enqueue(false, new Vector2(3f, 3f));
            Assert.True(second.Id > first.Id);
            // TryActivate takes the waiting entry that matches the predicate, here the home raid,
            // and makes it Active.
            Assert.True(AirRaidQueue.TryActivate(e => e.Home, out AirRaidQueue.Entry active));
            Assert.Same(second, active);

            // Dequeue drops the oldest raid that is not in the air.
            Assert.True(AirRaids.Dequeue());
            // The count goes from 3 to 2: first is gone, and the active entry still counts.
            Assert.Equal(2, AirRaids.QueuedCount);
            Assert.False(AirRaidQueue.AnyWaiting(e => e == first));
            // ClearQueue leaves the raid in the air.
            AirRaids.ClearQueue();
            // Only the active home raid is still counted.
            Assert.Equal(1, AirRaids.QueuedCount);
            Assert.Same(second, AirRaidQueue.Active);
            Assert.False(AirRaids.Dequeue());
            // Recall empties everything and owes nothing.
            AirRaids.Recall();
            Assert.Equal(0, AirRaids.QueuedCount);
            Assert.Null(AirRaidQueue.Active);
            Assert.False(AirRaidQueue.Owed);
            // A NaN coordinate is refused, so nothing is queued.
            Assert.False(AirRaids.Enqueue(new Vector3(float.NaN, 0f, 0f)));
        }

        [Fact]
        public void FlightPlan_RoundTripsAndRejectsBadText_FlightLegMeasuresItsPath()
        {
            // TStart has more digits than a float can hold, so the exact double comparison below
            // checks that the text keeps full double precision.
            var plan = new BomberFlightPlan
            {
                Seq = 7, TStart = 1234.56789012345, TArrive = 1250.1, Home = false, TargetX = 60.25f, TargetZ = -40f,
                StartX = 1f, StartZ = 2f, StartDirX = 0.6f, StartDirZ = 0.8f, FromLapSeconds = 40f, ToLapSeconds = 30f,
                Lap = 30f, Period = 30f, Done = true,
            };
            string text = plan.Serialize();
            BomberFlightPlan back = BomberFlightPlan.Parse(text);
            // Serializing the parsed plan again must give the same text.
            Assert.Equal(text, back.Serialize());
            Assert.Equal(plan.TStart, back.TStart);
            Assert.True(back.Done);
            // A trailing extra field, a letter O inside a number, or a stray leading character
            // each make Parse return null instead of a partial plan.
            Assert.Null(BomberFlightPlan.Parse(text + ",1"));
            Assert.Null(BomberFlightPlan.Parse(text.Replace("60.25", "6O.25")));
            Assert.Null(BomberFlightPlan.Parse("x" + text));

            // A straight leg: its length is the chord; 100 m at 10 and 30 m/s takes 5 s.
            var leg = new FlightLeg(Vector2.zero, Vector2.right, new Vector2(100f, 0f), Vector2.right, 1f);
            Assert.Equal(100f, leg.Length, 2);
            // 5 s is 100 m at 20 m/s, the mean of the two speeds.
            Assert.Equal(5d, leg.Duration(10d, 30d), 3);
            // Halfway along the leg, the point is 50 m out and still heading along +x.
            leg.Sample(0.5f, out Vector2 mid, out Vector2 dir, out _);
            Assert.Equal(50f, mid.x, 1);
            Assert.Equal(1f, dir.x, 3);
            // Speeding up from a 1 s lap to a 1/3 s lap covers 0.375 of the way at half time.
            Assert.Equal(0.375f, FlightLeg.DistanceFraction(0.5f, 1f, 1f / 3f, out float scale), 4);
            Assert.Equal(1f, scale, 4);
            // A time fraction of 2 still gives 1, so the result never runs past the end of the
            // leg.
            Assert.Equal(1f, FlightLeg.DistanceFraction(2f, 1f, 1f, out _), 4);
        }

        [Fact]
        public void RaidKit_WithoutBundleWarns_WithBundleFliesQueuedRaidAndGoes()
        {
            Host.Ensure();
            // Reads RaidKit's private static fields by name; a renamed field gives null here, and
            // SetValue then throws.
            FieldInfo Field(string name) => typeof(RaidKit).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            // The bundle is expected in a RaidKit folder beside the plugin assembly, and the
            // warning checked below must name this exact path.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "RaidKit", "boomlagoon_raidkit");
            try
            {
                // As on a machine without the kit: nothing loaded and no bundle file.
                Field("_bomberPrefab").SetValue(null, null);
                Field("_failed").SetValue(null, false);
                if (File.Exists(bundle)) File.Delete(bundle);
                // Travels to island 1 and waits until loading ends and the current island sits in
                // scene Island1.
                OnlineIslandManager.Instance.TravelToIsland(1);
                Assert.True(RunUntil(() => !IslandManager.IsLoading && Island.CurIsland != null
                    && Island.CurIsland.gameObject.scene.name == "Island1", 10f));
                Engine.Run(0.5f);
                // The target is 80 m and 60 m off the island's origin in x and z.
                Vector3 spot = Island.CurIsland.transform.position + new Vector3(80f, 0f, 60f);
                Assert.True(AirRaids.Enqueue(spot));
                Engine.Run(1f);
                // The missing bundle is reported with its full path, and no kit object is created.
                Assert.Contains("[RaidKit] Raid kit bundle not found at " + bundle, Host.LogText());
                Assert.Null(GameObject.Find("BoomLagoonRaidKit"));

                // After RegisterRaidKit, _failed is cleared again before waiting; the kit must
                // then appear within 2 s in the island's scene.
                LagoonLayout.RegisterRaidKit();
                Field("_failed").SetValue(null, false);
                Assert.True(RunUntil(() => GameObject.Find("BoomLagoonRaidKit") != null, 2f));
                GameObject kit = GameObject.Find("BoomLagoonRaidKit");
                Assert.Contains("[RaidKit] Loaded the raid kit (cloud found, siren found, fade found).", Host.LogText());
                Assert.Equal("Island1", kit.scene.name);
                Transform bomb = kit.transform.Find("Bomber/BombPlane/ABomb");
                BomberFade fade = kit.GetComponentInChildren<BomberFade>();
                // The bomber starts fully faded out and becomes visible within 6 s.
                Assert.Equal(0f, fade.Alpha);
                Assert.True(RunUntil(() => fade.Alpha > 0f, 6f));

                // Release is checked by the name of the bomb's parent, since the bomb was found
                // under the kit's Bomber/BombPlane path.
                Assert.True(RunUntil(() => bomb.parent.name != "BombPlane", 80f));
                Assert.True(Flat(bomb.position, spot.x, spot.z) < 1f);

                Assert.True(RunUntil(() => AirRaids.QueuedCount == 0, 20f));
                // kit == null goes through UnityEngine.Object equality, which becomes true once
                // the kit is destroyed after the raid.
                Assert.True(RunUntil(() => kit == null, 15f));
                Assert.Contains("[RaidKit] Bomber unloaded.", Host.LogText());
            }
            finally
            {
                AirRaids.Recall();
                HostSettings.SetRaidPlan(null);
                // Registered again so that later tests find the raid kit in place.
                LagoonLayout.RegisterRaidKit();
            }
        }
    }
}
