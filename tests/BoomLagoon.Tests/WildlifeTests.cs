/*
 * Checks the wildlife spawners on the lagoon. Each empty zone under CreatureSpawners gets one clam
 * spawner whose dead clams land inside the zone's box. The seagull marker gets one spawner with a
 * flying gull. A zone that already has a child gets no spawner, and a missing bird marker only
 * logs a skip.
 */
using BoomLagoon.Example;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class WildlifeTests
    {
        public WildlifeTests() => Host.Ensure();

        /// <summary>
        /// Holder travels with the given setup action and returns the lagoon's island holder.
        /// </summary>
        private static Transform Holder(System.Action<Transform> dress) =>
            SceneUtil.FindIslandHolder(LagoonLayout.Travel(dress)).transform;

        [Fact]
        public void Clams_OneSpawnerPerZone_DeadClamsAppearInEachZone()
        {
            Transform zones = Holder(LagoonLayout.AddWildlife).Find("CreatureSpawners");
            // AddWildlife gives two zones.
            Assert.Equal(2, zones.childCount);
            foreach (Transform zone in zones)
            {
                ItemSpawner spawner = Assert.Single(zone.GetComponentsInChildren<ItemSpawner>());
                Assert.NotEmpty(spawner.Spawned);
                foreach (Item clam in spawner.Spawned)
                {
                    Assert.Contains("Clam", clam.name);
                    // Spawned clams are dead creatures.
                    Assert.True(((Creature)clam).IsDead);
                    // Anywhere in the zone's box, which its scale sizes (8 x 8 m).
                    Vector3 d = clam.transform.position - zone.position;
                    // Half of the 8 m box is 4, so a clam exactly on the edge still passes.
                    Assert.True(Mathf.Abs(d.x) <= 4f && Mathf.Abs(d.z) <= 4f);
                }
            }
        }

        [Fact]
        public void Seagulls_SpawnerUnderTheMarker_SeagullsFlyInTheAir()
        {
            Transform marker = Holder(LagoonLayout.AddWildlife).Find("BirdSpawners/SeagullSpawner");
            ItemSpawner spawner = Assert.Single(marker.GetComponentsInChildren<ItemSpawner>());
            Bird gull = Assert.IsType<Bird>(Assert.Single(spawner.Spawned));
            Assert.Contains("Seagull", gull.name);
            Assert.True(gull.IsFlying);
            // The gull must be above 10 units in height.
            Assert.True(gull.transform.position.y > 10f);
        }

        [Fact]
        public void Wildlife_OccupiedZoneAndMissingMarker_GetNoSpawner()
        {
            Transform zones = Holder(h =>
            {
                Transform z = LagoonLayout.Child(h, "CreatureSpawners").transform;
                LagoonLayout.Child(z, "OpenZone");
                // "BusyZone" already has a "Rock" child, so it counts as occupied and the log
                // reports one spawner.
                LagoonLayout.Child(LagoonLayout.Child(z, "BusyZone").transform, "Rock");
            }).Find("CreatureSpawners");
            Assert.Single(zones.Find("OpenZone").GetComponentsInChildren<ItemSpawner>());
            Assert.Empty(zones.Find("BusyZone").GetComponentsInChildren<ItemSpawner>());
            Assert.Contains("[Wildlife] Created 1 clam spawner(s)", Host.LogText());
            // No BirdSpawners marker is set up here, so the bird spawner is skipped with this
            // message.
            Assert.Contains("'BirdSpawners/SeagullSpawner' marker not found; skipping bird spawner.", Host.LogText());
        }
    }
}
