/*
 * Checks how server saves record the lagoon map. AfterLagoonSave points SaveManager at a test
 * folder, travels to the lagoon, saves, runs the test body, and restores the folder even if the
 * body throws. One test saves again on Island0 and expects no map id. The other rewrites the saved
 * island index to a stale value and expects loading to correct it on the next frame.
 */
using System.IO;
using System.Linq;
using BoomLagoon.Example;
using BoomLagoon.Save;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// This is the index that the map loader gave the lagoon's map id. First throws if no
        /// registered map has that id.
        /// </summary>
        private static byte LagoonIndex => HTFMapLoader.Plugin.Maps.First(m => m.Id == LagoonLayout.MapId).Index;

        /// <summary>Saves on the lagoon into a test save folder, runs the test's body, and puts the folder back.</summary>
        private static void AfterLagoonSave(System.Action body)
        {
            Host.Ensure();
            string was = SaveManager.SaveDirectory;
            SaveManager.SaveDirectory = Path.Combine(Host.Root, "Saves");
            try
            {
                // The empty action travels to a lagoon with nothing added to it.
                LagoonLayout.Travel(holder => { });
                SaveManager.SaveServer();
                body();
            }
            finally
            {
                SaveManager.SaveDirectory = was;
            }
        }

        [Fact]
        public void Save_OnLagoonRecordsItsId_ElsewhereRecordsNone()
        {
            AfterLagoonSave(() =>
            {
                Assert.Equal(LagoonLayout.MapId, LagoonSaveStore.ReadActiveMapId(SaveManager.CurServerSave));

                OnlineIslandManager.Instance.TravelToIsland(0);
                // The loop waits up to 100 frames of 1/30 s, about 3.3 s, for the island load to
                // finish.
                for (int i = 0; i < 100 && (IslandManager.IsLoading || Island.CurIsland == null); i++)
                    Engine.Step(1f / 30f);
                Assert.Equal("Island0", Island.CurIsland.gameObject.scene.name);
                Assert.Equal(0, OnlineIslandManager.CurIsland);
                SaveManager.SaveServer();
                Assert.Null(LagoonSaveStore.ReadActiveMapId(SaveManager.CurServerSave));
                // Saving again on Island0 leaves a single file in the test folder.
                Assert.Single(Directory.GetFiles(SaveManager.SaveDirectory));
            });
        }

        [Fact]
        public void Load_LagoonSaveAfterItsIndexChanged_ReturnsToLagoon()
        {
            AfterLagoonSave(() =>
            {
                string path = SaveManager.ServerSavePath();
                // The stale index is one above the real one: for example, 5 becomes 6. The byte
                // cast would turn 255 into 0.
                byte stale = (byte)(LagoonIndex + 1);
                // The file's JSON "CurIsland" value is swapped for the stale index, while the
                // stored map id stays the lagoon's.
                File.WriteAllText(path, File.ReadAllText(path).Replace($"\"CurIsland\": {LagoonIndex}", $"\"CurIsland\": {stale}"));

                Assert.True(SaveManager.LoadServer());
                // Right after loading, the stale index is in effect. One step later it has been
                // corrected, and the log names both numbers.
                Assert.Equal(stale, OnlineIslandManager.CurIsland);
                Engine.Step(1f / 30f);
                Assert.Equal(LagoonIndex, OnlineIslandManager.CurIsland);
                Assert.Contains($"[Save] The save was made on the lagoon as island {stale}; its index is now {LagoonIndex}.", Host.LogText());
            });
        }
    }
}
