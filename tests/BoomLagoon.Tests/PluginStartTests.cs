/*
 * Checks that starting the host through Host.Ensure loads the plugin through the BepInEx
 * chainloader and leaves three game methods patched by Harmony under the plugin's GUID. It also
 * checks that four components sit on the plugin object and that the config file holds every player
 * entry. The config test binds Config to an edited copy of that file and binds the real file again
 * in a finally block, so later tests read the default values.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace BoomLagoon.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void Start_LoadsThroughChainloaderAndPatchesAndAddsComponents()
        {
            Host.Ensure();

            Assert.Contains("BoomLagoon 1.4.0 loaded.", Host.LogText());
            var plugin = Chainloader.PluginInfos[Plugin.PluginGuid].Instance;
            // Each method must list the plugin GUID among its Harmony patch owners. Harmony
            // returns null patch info for an unpatched method, so an unpatched target fails here
            // with an exception rather than a failed assertion.
            foreach (var target in new[]
            {
                AccessTools.Method(typeof(ExplosionManager), "ServerExplode"),
                AccessTools.Method(typeof(Item), "GetName"),
                AccessTools.Method(typeof(SaveManager), "SaveServer"),
            })
            {
                var info = Harmony.GetPatchInfo(target);
                Assert.Contains(Plugin.PluginGuid, info.Owners);
            }
            Assert.NotNull(plugin.GetComponent<Net.HostSettings>());
            Assert.NotNull(plugin.GetComponent<Explosives.BomberManager>());
            Assert.NotNull(plugin.GetComponent<Flares.FlareShop>());
            Assert.NotNull(plugin.GetComponent<Surfaces.FootstepSurfaces>());
        }

        [Fact]
        public void Config_WritesEveryPlayerEntry_ReadsBackEdits_ClampsRanges()
        {
            Host.Ensure();
            string text = File.ReadAllText(Host.ConfigFilePath);
            // Besides sections and values, the list holds the description line ("##") and
            // default-value line ("#") that BepInEx writes above a setting, shown here for
            // RaidIntervalSeconds.
            foreach (string entry in new[]
            {
                "[Ramp]", "Enabled = true", "BoostSpeed = 20", "RequireDriver = true",
                "[FatManBomb]", "BlastKillAllBirds = true", "BlastKillGreenery = true",
                "SpawnDeadFishCount = 10", "MaxDeadFishOnMap = 10", "BlastCooksAll = true", "CookedLevel = 1",
                "[Bomber]", "RaidIntervalSeconds = 300", "[Shop]", "RespectIslandProgression = true",
                "# Default value: 300", "## Seconds between air raids.",
            })
                Assert.Contains(entry, text);

            // The edits go into a copy so the real config file keeps its defaults.
            string copy = Path.Combine(Host.Root, "edited.cfg");
            File.WriteAllText(copy, text
                .Replace("BoostSpeed = 20", "BoostSpeed = 80")
                .Replace("SpawnDeadFishCount = 10", "SpawnDeadFishCount = 999"));
            try
            {
                // Read back from the copy, 80 stays 80, but 999 comes back as 200, so that entry's
                // range caps it.
                Config.Bind(new ConfigFile(copy, true));
                Assert.Equal(80f, Config.RampBoost.BoostSpeed.Value);
                Assert.Equal(200, Config.FatManBomb.SpawnDeadFishCount.Value);
            }
            finally
            {
                // Binding the host file again restores BoostSpeed 20 and the other defaults that
                // the remaining tests expect.
                Config.Bind(new ConfigFile(Host.ConfigFilePath, true));
            }
            Assert.Equal(20f, Config.RampBoost.BoostSpeed.Value);
        }
    }
}
