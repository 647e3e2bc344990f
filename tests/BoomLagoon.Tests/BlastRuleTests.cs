/*
 * Exercises the blast rules with xUnit facts that run against the one shared host started by
 * Host.Ensure. Spawn puts networked objects in place, and most outcomes are checked by searching
 * the plugin log text. The first fact compares a plain dynamite blast with one whose object is
 * renamed. The second stages fish, clams, birds and a diver around an underwater impact point
 * while lowering the dead-fish cap. The third fires a sniper hit at the bomb mesh. Config values
 * and spawned objects are put back or destroyed afterwards, because the host and its config
 * outlive each test.
 */
using System.Linq;
using BoomLagoon.Example;
using BoomLagoon.Explosives;
using FishNet;
using UnityEngine;
using Xunit;
using static BoomLagoon.Tests.FatManBombTests;

namespace BoomLagoon.Tests
{
    public class BlastRuleTests
    {
        /// <summary>
        /// Instantiates a Resources prefab at the point with no rotation, under the server's
        /// dynamic objects holder. It then spawns it through the FishNet server manager so it is
        /// network-initialized, and returns the requested component.
        /// </summary>
        private static T Spawn<T>(string path, Vector3 at) where T : Component
        {
            var go = Object.Instantiate(Resources.Load<GameObject>(path), at, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
            InstanceFinder.ServerManager.Spawn(go);
            return go.GetComponent<T>();
        }

        [Fact]
        public void OnlyAnItemNamedFatManBomb_IsScaledByTheMultiplier()
        {
            Host.Ensure();
            var plain = Spawn<Item>("items/purchasable/Dynamite", new Vector3(500f, 5f, 0f));
            plain.Explosive.ServerForceExplosion(null);
            Assert.Contains("ServerExplode 'Dynamite(Clone)' at (500.00, 5.00, 0.00): damage 100, damageRadius 3.5, forceRadius 2.5, itemForce 1000,", Host.LogText());

            // A separate x position keeps this blast's log line apart from the first one, since
            // Assert.Contains searches the whole log.
            var named = Spawn<Item>("items/purchasable/Dynamite", new Vector3(520f, 5f, 0f));
            // Renaming alone switches on the scaling. Against the plain blast every figure is 20
            // times larger: damage 100 to 2000, damageRadius 3.5 to 70, forceRadius 2.5 to 50,
            // itemForce 1000 to 20000.
            named.name = "FatManBomb";
            named.Explosive.ServerForceExplosion(null);
            Assert.Contains("ServerExplode 'FatManBomb' at (520.00, 5.00, 0.00): damage 2000, damageRadius 70, forceRadius 50, itemForce 20000, boatForce 20000, playerForce 1000, screenShake 20000,", Host.LogText());
        }

        [Fact]
        public void UnderwaterFatManBlast_CapsDeadFish_CooksAndDownsBirdsOnTheIslandOnly_HitsEachDiverOnce()
        {
            Host.Ensure();
            var lagoon = LagoonLayout.Travel(h => { });
            var blast = new Vector3(100f, -0.5f, 100f);
            for (int i = 0; i < 3; i++)
                Spawn<Fish>("items/creatures/Sardine", blast + new Vector3(300f, 0f, i)).ServerChangeHp(1000);
            // Baseline of server-initialized dead fish. The cap below is set two above it, so
            // exactly two more fit, which the 'spawning 2/10' log line checks.
            int deadBefore = Object.FindObjectsByType<Fish>(FindObjectsInactive.Exclude).Count(f => f.IsServerInitialized && f.IsDead);
            // Clams and seagulls sit 150 and 400 units from the blast. The final asserts expect
            // only the 150-unit ones to be cooked (Cookness 1) and only the near bird to die.
            var nearClam = Spawn<Creature>("items/creatures/Clam", blast + new Vector3(150f, 0f, 0f));
            var farClam = Spawn<Creature>("items/creatures/Clam", blast + new Vector3(400f, 0f, 0f));
            var nearBird = Spawn<Bird>("items/creatures/Seagull", blast + new Vector3(0f, 20f, 150f));
            var farBird = Spawn<Bird>("items/creatures/Seagull", blast + new Vector3(0f, 20f, 400f));
            Assert.True(nearBird.IsFlying && farBird.IsFlying);

            // A Player built by hand with a body capsule and a Head sphere, 5 units out and 2
            // below the blast. It has two colliders, yet one blast must count it once.
            var diver = new GameObject("TestDiver");
            diver.transform.position = blast + new Vector3(5f, -2f, 0f);
            diver.AddComponent<CapsuleCollider>();
            LagoonLayout.Child(diver.transform, "Head").AddComponent<SphereCollider>();
            diver.AddComponent<Player>();
            InstanceFinder.ServerManager.Spawn(diver);

            // The cap is saved and restored in finally because Config values are shared by every
            // test in the process.
            int cap = Config.FatManBomb.MaxDeadFishOnMap.Value;
            Config.FatManBomb.MaxDeadFishOnMap.Value = deadBefore + 2;
            try
            {
                // TryDetonate only accepts the request; Detonated turns true after engine time
                // passes, half a second here.
                var impact = FatManBombTarget.CreateImpactPoint(SceneUtil.FindIslandHolder(lagoon).transform, blast, true);
                Assert.True(impact.TryDetonate(null));
                Engine.Run(0.5f);
                Assert.True(impact.Detonated);
                Assert.Equal(1, Count("TestDiver hit for 2000"));

                // With the cap reached the underwater pass is off, so the game's own pass hits the diver.
                int ownHits = Count("Underwater blast hit");
                // The first blast's two fish have reached the cap. The diver is hit again (count
                // 2), while the underwater-hit count stays at ownHits.
                var again = FatManBombTarget.CreateImpactPoint(SceneUtil.FindIslandHolder(lagoon).transform, blast, true);
                Assert.True(again.TryDetonate(null));
                Engine.Run(0.5f);
                Assert.Equal(2, Count("TestDiver hit for 2000"));
                Assert.Equal(ownHits, Count("Underwater blast hit"));
            }
            finally
            {
                Config.FatManBomb.MaxDeadFishOnMap.Value = cap;
                Object.Destroy(diver);
            }
            // Log and creature state are read before the cleanup destroys the creatures and every
            // dead fish, so later tests start without them.
            string log = Host.LogText();
            float[] cooked = { nearClam.Cookness, farClam.Cookness, nearBird.Cookness };
            bool[] dead = { nearBird.IsDead, farBird.IsDead };
            foreach (Creature c in new Creature[] { nearClam, farClam, nearBird, farBird }
                .Concat(Object.FindObjectsByType<Fish>(FindObjectsInactive.Exclude).Where(f => f.IsDead)))
                Object.Destroy(c.gameObject);
            // The first blast saw deadBefore dead fish under a cap of deadBefore + 2, so it
            // spawned 2 of its 10.
            Assert.Contains($"{deadBefore} dead fish already on the map (cap {deadBefore + 2}); spawning 2/10.", log);
            Assert.Matches(@"ServerExplode .FatManBomb. at \(100.00, -0.50, 100.00\).*underwater True, .*dead fish 2\b", log);
            // Order is near clam, far clam, near bird: only the 150-unit creatures are cooked.
            Assert.Equal(new[] { 1f, 0f, 1f }, cooked);
            Assert.Equal(new[] { true, false }, dead);
            Assert.Contains("[FatManBomb] Underwater blast hit 1 player(s)", log);
        }

        [Fact]
        public void ShotOnTheBombMesh_DoesNothing_WhileShootToDetonateIsOff()
        {
            Host.Ensure();
            var lagoon = LagoonLayout.Travel(h => LagoonLayout.AddBomb(h));
            var bomb = Find<FatManBombTarget>(lagoon, "FatManBomb");
            // A raycast down from 20 units above must hit the bomb's own collider first, so the
            // projectile hit below really lands on the bomb mesh.
            Assert.True(Physics.Raycast(bomb.transform.position + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 50f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore));
            Assert.Same(bomb.gameObject, hit.collider.gameObject);

            // A sniper hit on the mesh must leave ActivationCount at 0 and the bomb undetonated,
            // even after half a second.
            ProjectileManager.Hit(new Projectile(Player.LocalPlayer, true), ProjectileType.SniperRifle, hit);
            Engine.Run(0.5f);
            Assert.Equal(0, bomb.ActivationCount);
            Assert.False(bomb.Detonated);
        }
    }
}
