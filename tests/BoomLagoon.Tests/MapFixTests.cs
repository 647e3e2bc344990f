/*
 * Checks the map-loader fixes for the custom lagoon. Loading it must find the island, resolve the
 * spawn point and complete initialisation without moving the island. The map loader's Update must
 * stop working once maps are registered and triggers verified. The radar must show a coloured,
 * iconed dot per custom island, or a plain one when the icon file can't be read. Private members
 * are reached through Harmony's AccessTools, and a Harmony postfix counts UpdateRadar calls. Each
 * fact undoes what it touched in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoomLagoon.Example;
using BoomLagoon.MapLoaderFixes;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BoomLagoon.Tests
{
    public class MapFixTests
    {
        /// <summary>
        /// Index the map loader assigned to the lagoon map; First throws if the map isn't
        /// registered.
        /// </summary>
        private static byte LagoonIndex => HTFMapLoader.Plugin.Maps.First(m => m.Id == LagoonLayout.MapId).Index;

        [Fact]
        public void CustomMap_FoundFromSpawner_SpawnResolved_LoadCompleted_NoRebase()
        {
            Host.Ensure();
            // IsInitialized is cleared through its setter by reflection, so loading the lagoon
            // must raise OnFirstIslandLoaded again, which count records.
            MethodInfo setInitialized = AccessTools.PropertySetter(typeof(IslandManager), "IsInitialized");
            bool wasInitialized = IslandManager.IsInitialized;
            int raised = 0;
            Action count = () => raised++;
            setInitialized.Invoke(null, new object[] { false });
            IslandManager.OnFirstIslandLoaded += count;
            try
            {
                LagoonLayout.Travel(holder =>
                {
                    // The holder moves to x 40 and the main spawn sits at (5, 2, -8) inside it, so
                    // the expected world spawn is (45, 2, -8).
                    holder.position = new Vector3(40f, 0f, 0f);
                    LagoonLayout.Child(holder, SpawnManager.MainSpawnPointName).transform.localPosition = new Vector3(5f, 2f, -8f);
                });

                var spawn = new Vector3(45f, 2f, -8f);
                Assert.Contains(CustomIslands.All, e => e.Id == LagoonLayout.MapId && e.Index == LagoonIndex);
                Assert.Equal(LagoonIndex, OnlineIslandManager.CurIsland);
                Assert.True(IslandManager.IsInitialized);
                Assert.Equal(1, raised);
                Assert.True(SpawnManager.TryGetInitialPlayerSpawn(out Vector3 position, out _));
                Assert.Equal(spawn, position);
                // No teleport is requested and the moved difference is zero: the island isn't
                // rebased, and the local player already stands on the spawn.
                Assert.False(OnlineIslandManager.TeleportPlayers);
                Assert.Equal(spawn, Player.LocalPlayer.Transform.position);
                Assert.Equal(Vector3.zero, IslandManager.Instance.GetCurIslandMovedDiff());
                Assert.Contains("[Spawn] Resolving spawns on custom island", Host.LogText());
            }
            finally
            {
                IslandManager.OnFirstIslandLoaded -= count;
                // Restored only when the load left it false, since a successful load leaves it
                // true.
                if (!IslandManager.IsInitialized) setInitialized.Invoke(null, new object[] { wasInitialized });
            }
        }

        [Fact]
        public void MapLoader_UpdateSkippedOnceRegisteredAndVerified()
        {
            Host.Ensure();
            LagoonLayout.Travel(holder => { });
            var loader = UnityEngine.Object.FindAnyObjectByType<HTFMapLoader.Plugin>();
            // FieldRefAccess returns a by-reference accessor, so the same delegate reads the
            // private flag and, below, assigns it.
            var verified = AccessTools.FieldRefAccess<HTFMapLoader.Plugin, bool>("_verifiedRegisteredTriggers");
            var harmony = new Harmony("boomlagoon.tests.maploader");
            MethodInfo updateRadar = AccessTools.Method(typeof(HTFMapLoader.Plugin), "UpdateRadar");
            // The postfix counts UpdateRadar calls. Harmony patches are global, so it is removed
            // in finally.
            harmony.Patch(updateRadar, postfix: new HarmonyMethod(typeof(MapFixTests), nameof(CountRadarUpdate)));
            try
            {
                // Once verified, 0.2 s of frames run without a single UpdateRadar call.
                _radarUpdates = 0;
                Engine.Run(0.2f);
                Assert.True(verified(loader));
                Assert.Equal(0, _radarUpdates);
                Assert.Contains("[MapLoader] Maps registered and triggers verified; its Update is idle from here.", Host.LogText());

                // Clearing the flag makes the next frame verify again and update the radar once.
                // It then goes idle, so the count stays 1 after another 0.2 s.
                verified(loader) = false;
                Engine.Step(1f / 30f);
                Assert.True(verified(loader));
                Assert.Equal(1, _radarUpdates);
                Engine.Run(0.2f);
                Assert.Equal(1, _radarUpdates);
            }
            finally
            {
                harmony.Unpatch(updateRadar, HarmonyPatchType.Postfix, harmony.Id);
            }
        }

        /// <summary>
        /// Written by the static postfix, so it has to be static too; it is reset before each
        /// measurement.
        /// </summary>
        private static int _radarUpdates;
        private static void CountRadarUpdate() => _radarUpdates++;

        [Fact]
        public void Radar_DotPerCustomIsland_ColouredIconedAndMovedWithIsland()
        {
            Host.Ensure();
            LagoonLayout.Travel(holder => { });
            IslandInfo info = IslandManager.Instance.GetIslandInfo(LagoonIndex);
            // The island position is saved so finally can move the island back.
            Vector3 was = info.IslandPosition;
            GameObject radar = BuildRadar();
            try
            {
                Engine.Step(1f / 30f);
                Image dot = LagoonDot(radar);
                Assert.NotNull(radar.GetComponent<CustomIslandDots>());
                ColorUtility.TryParseHtmlString("#2FB8C8", out Color colour);
                Assert.Equal(colour, dot.color);
                Assert.Equal("BoomLagoon_RadarIcon_" + LagoonLayout.MapId, dot.sprite.name);

                // The island sits 600 units along x and 300 along z from the player. The dot lands
                // at (20, 10, 0): both offsets are divided by 30, with z shown on the dot's y.
                info.IslandPosition = Player.LocalPlayer.Transform.position + new Vector3(600f, 0f, 300f);
                Engine.Step(1f / 30f);
                Assert.True(dot.enabled);
                Assert.True(Vector3.Distance(new Vector3(20f, 10f, 0f), dot.transform.localPosition) < 0.01f);

                // Switched off, the radar hides the custom dots with its own.
                AccessTools.FieldRefAccess<RadarUI, bool>("_isOn")(radar.GetComponent<RadarUI>()) = false;
                Engine.Step(1f / 30f);
                Assert.False(dot.enabled);
            }
            finally
            {
                info.IslandPosition = was;
                UnityEngine.Object.Destroy(radar);
                Engine.Step(1f / 30f);
            }
        }

        [Fact]
        public void Radar_UnreadablePngKeepsPlainDot()
        {
            Host.Ensure();
            LagoonLayout.Travel(holder => { });
            // Icon file beside the plugin assembly; its bytes are kept so finally can rewrite it.
            string png = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Maps", "TournamentLagoon", "radar-icon.png");
            byte[] bytes = File.ReadAllBytes(png);
            // The private static asset cache is cleared so the corrupt file is read instead of a
            // cached sprite, and cleared again afterwards.
            var cache = (System.Collections.IDictionary)AccessTools.Field(
                AccessTools.Inner(typeof(CustomIslandDots), "MapAssets"), "Cache").GetValue(null);
            GameObject radar = null;
            try
            {
                File.WriteAllText(png, "not a png");
                cache.Clear();
                radar = BuildRadar();
                Engine.Step(1f / 30f);
                Image dot = LagoonDot(radar);
                // A failed load leaves the dot with the same sprite as the radar's Spawn dot.
                Assert.Same(radar.transform.Find("Spawn").GetComponent<Image>().sprite, dot.sprite);
                Assert.Contains("isn't a readable PNG; keeping the plain dot.", Host.LogText());
            }
            finally
            {
                File.WriteAllBytes(png, bytes);
                cache.Clear();
                UnityEngine.Object.Destroy(radar);
                Engine.Step(1f / 30f);
            }
        }

        // A radar as the game's HUD holds it: "Spawn" and "Hub" dots under the RadarUI.
        private static GameObject BuildRadar()
        {
            // Built inactive and activated only after RadarUI is added, so the component starts up
            // with the Spawn and Hub children present.
            var radar = new GameObject("TestRadar", typeof(RectTransform));
            radar.SetActive(false);
            foreach (string name in new[] { "Spawn", "Hub" })
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(radar.transform, false);
                // Each dot gets a sprite made from a blank 4x4 texture, giving the lagoon dot
                // something to copy.
                go.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            }
            radar.AddComponent<RadarUI>();
            radar.SetActive(true);
            return radar;
        }

        /// <summary>
        /// Finds the lagoon's dot by the HTFML_Radar_ prefix plus map id, inactive ones included.
        /// Single fails if there are none or several.
        /// </summary>
        private static Image LagoonDot(GameObject radar)
            => radar.GetComponentsInChildren<Image>(true).Single(i => i.name == "HTFML_Radar_" + LagoonLayout.MapId);
    }
}
