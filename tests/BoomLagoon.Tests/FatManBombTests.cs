/*
 * Holds xUnit facts for the Fat Man bomb target, plus the Find and Count helpers that
 * BlastRuleTests imports statically. The facts load the lagoon through LagoonLayout.Travel and
 * detonate a FatManBombTarget in three ways: locally, from a joined remote client, and as a client
 * of a remote host. Each is then followed through engine time: activation count, Detonation
 * broadcast, screen flash, delayed scaled blast, cloud and effects, refusal window and respawn.
 * The last fact checks that greenery survives an off-island impact, is removed by the bomb, and
 * stays removed after the map loads again.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BoomLagoon.Example;
using BoomLagoon.Explosives;
using FishNet;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoomLagoon.Tests
{
    public class FatManBombTests
    {
        /// <summary>
        /// Searches every root object of the scene, inactive children included, and returns the
        /// first T on an object with that name. First throws when none matches, which fails the
        /// test.
        /// </summary>
        internal static T Find<T>(Scene scene, string name) where T : Component =>
            scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<T>(true)).First(c => c.name == name);

        /// <summary>
        /// Counts literal occurrences in the whole log; escaping makes parentheses and dots match
        /// as written. Facts count before and after acting, because the log keeps growing across
        /// tests.
        /// </summary>
        internal static int Count(string text) => Regex.Matches(Host.LogText(), Regex.Escape(text)).Count;

        [Fact]
        public void Detonation_FlashThenScaledBlastCloudFireSound_RefusedUntilRespawn()
        {
            Host.Ensure();
            Scene lagoon = LagoonLayout.Travel(h => LagoonLayout.AddBomb(h));
            var bomb = Find<FatManBombTarget>(lagoon, "FatManBomb");
            var cloud = Find<Transform>(lagoon, "MushroomCloud").gameObject;
            // Prefix of the scaled blast line for the bomb at (0, 3, 0). Comparing counts before
            // and after shows exactly one new blast.
            const string scaled = "ServerExplode 'FatManBomb' at (0.00, 3.00, 0.00): damage 2000, damageRadius 70,";
            int blasts = Count(scaled);
            // A joined client observes the Detonation broadcast and later sends its own; it leaves
            // in finally.
            var client = FishNet.RemoteClient.Join();
            try
            {
                // Right after TryDetonate the activation is counted and one Detonation reaches the
                // client, but the bomb is not yet Detonated. The flash comes first, and the blast
                // follows within half a second.
                Assert.True(bomb.TryDetonate(null));
                Assert.Equal(1, bomb.ActivationCount);
                Assert.Single(client.Received.OfType<FatManBombManager.Detonation>());
                var flash = Resources.FindObjectsOfTypeAll<ScreenFlash>().Single();
                Assert.True(flash.enabled);
                // One 1/30 s step lets the flash draw its GUI overlay this frame with non-zero
                // alpha and start a looping sound.
                Engine.Step(1f / 30f);
                Assert.Equal(Time.frameCount, GUI.LastDrawnFrame);
                Assert.True(GUI.LastDrawnColor.a > 0f);
                Assert.Contains(flash.GetComponents<AudioSource>(), s => s.isPlaying && s.loop);
                Assert.False(bomb.Detonated);

                Engine.Run(0.5f);
                Assert.True(bomb.Detonated);
                Assert.Equal(blasts + 1, Count(scaled));
                Assert.True(cloud.activeSelf);
                Assert.True(cloud.GetComponent<ParticleSystem>().isPlaying);
                Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude), p => p.name == "LavaExplosion(Clone)" && p.isPlaying);
                Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude), s => s.name == "BoomLagoon_OneShotSfx3D" && s.isPlaying);
                // After the blast the mesh is hidden and any further TryDetonate is refused.
                Assert.False(bomb.GetComponent<MeshRenderer>().enabled);
                Assert.False(bomb.TryDetonate(null));

                // Two seconds before RespawnAfterDetonationSeconds elapses the bomb still refuses.
                // After the remaining two seconds Detonated clears and the mesh shows again.
                Engine.Run(Config.FatManBomb.RespawnAfterDetonationSeconds.Value - 2f);
                Assert.False(bomb.TryDetonate(null));
                Engine.Run(2f);
                Assert.False(bomb.Detonated);
                Assert.True(bomb.GetComponent<MeshRenderer>().enabled);

                // A client's shot asks the host, which decides.
                client.Broadcast(new FatManBombManager.Detonation { Position = bomb.transform.position });
                Assert.Equal(2, bomb.ActivationCount);
                // A second request while the first is still running is ignored, so the count stays
                // at 2.
                client.Broadcast(new FatManBombManager.Detonation { Position = bomb.transform.position });
                Assert.Equal(2, bomb.ActivationCount);
                Engine.Run(0.5f);
                Assert.True(bomb.Detonated);
                // EnsureBombForRaid resets the bomb at once, without waiting out the respawn time.
                bomb.EnsureBombForRaid();
                Assert.False(bomb.Detonated);
            }
            finally
            {
                // Leaving in finally keeps an extra connection from reaching later tests.
                client.Leave();
            }
        }

        [Fact]
        public void OnAClient_TryDetonateAsksTheHost_AndTheHostsWordRunsItWithoutABlast()
        {
            Host.Ensure();
            var bomb = Find<FatManBombTarget>(LagoonLayout.Travel(h => LagoonLayout.AddBomb(h)), "FatManBomb");
            int blasts = Count("ServerExplode");
            try
            {
                // As a client of a remote host, TryDetonate returns true but only sends a
                // Detonation to the host, so nothing is activated locally.
                NetworkManager.StartClientOfRemoteHost();
                Assert.True(bomb.TryDetonate(null));
                Assert.Equal(0, bomb.ActivationCount);
                Assert.Single(RemoteHost.Received.OfType<FatManBombManager.Detonation>());

                // The host's broadcast runs the detonation here (count 1, Detonated after 0.5 s),
                // yet the log gains no ServerExplode line.
                RemoteHost.Broadcast(new FatManBombManager.Detonation { Position = bomb.transform.position });
                Assert.Equal(1, bomb.ActivationCount);
                Engine.Run(0.5f);
                Assert.True(bomb.Detonated);
                Assert.Equal(blasts, Count("ServerExplode"));
            }
            finally
            {
                // StartHost restores the host role that later tests rely on.
                NetworkManager.StartHost();
                Engine.Run(0.1f);
            }
        }

        [Fact]
        public void Greenery_SparedByOffIslandImpact_GoneAtTheBlast_HiddenAgainOnReload()
        {
            Host.Ensure();
            Scene lagoon = LagoonLayout.Travel(h => { LagoonLayout.AddBomb(h); LagoonLayout.AddGreenery(h); });
            // Half a second lets the loaded greenery settle before the baseline count of 'Blew
            // away' lines is taken.
            Engine.Run(0.5f);
            int wipes = Count("Blew away");
            var holder = SceneUtil.FindIslandHolder(lagoon).transform;
            // An impact 900 units out, with false as the last argument, detonates without adding
            // any 'Blew away' line.
            var impact = FatManBombTarget.CreateImpactPoint(holder, new Vector3(900f, -0.5f, 0f), false);
            Assert.True(impact.TryDetonate(null));
            Engine.Run(0.5f);
            Assert.True(impact.Detonated);
            Assert.Equal(wipes, Count("Blew away"));
            // After DisposeImpactPoint and one step, Unity's overloaded == reports the destroyed
            // target as null.
            impact.DisposeImpactPoint();
            Engine.Step(0.1f);
            Assert.True(impact == null);

            Assert.True(Find<FatManBombTarget>(lagoon, "FatManBomb").TryDetonate(null));
            Engine.Run(0.5f);
            // The bomb's blast records TournamentLagoon as greenery-killed, hides leaves and
            // foliage, swaps the sand to a scorched material and leaves no LagoonGrass instances.
            Assert.True(Net.HostSettings.IsGreeneryKilled("TournamentLagoon"));
            Assert.False(Find<Transform>(lagoon, "PalmLeafs").gameObject.activeSelf);
            Assert.False(Find<Transform>(lagoon, "Foliage").gameObject.activeSelf);
            Assert.EndsWith("(Scorched)", Find<MeshRenderer>(lagoon, "Sand").sharedMaterial.name);
            Assert.Equal(0, InstanceManager.InstanceCount("LagoonGrass"));

            // Loading the map again with greenery only: the recorded kill hides it once more.
            lagoon = LagoonLayout.Travel(h => LagoonLayout.AddGreenery(h));
            Engine.Run(0.5f);
            Assert.False(Find<Transform>(lagoon, "PalmLeafs").gameObject.activeSelf);
            Assert.EndsWith("(Scorched)", Find<MeshRenderer>(lagoon, "Sand").sharedMaterial.name);
            Assert.Equal(0, InstanceManager.InstanceCount("LagoonGrass"));
        }
    }
}
