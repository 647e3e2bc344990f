/*
 * Checks the air-raid flare end to end. It covers buying it from the FlarePurchasable pad over the
 * bomb, and how holding it, setting it down, picking it up, throwing it and its burn-out add and
 * remove raids queued in AirRaids. It also covers spawning, saving and reloading a flare. Both
 * facts advance time with Engine.Step and Engine.Run and read results from AirRaids.QueuedCount
 * and the log. Credits, player position, save directory, the bomber switch and queued raids are
 * restored in finally blocks because every test shares them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoomLagoon.Example;
using BoomLagoon.Explosives;
using BoomLagoon.Flares;
using UnityEngine;
using Xunit;

namespace BoomLagoon.Tests
{
    public class FlareTests
    {
        /// <summary>
        /// Sets the Credits balance exactly, by removing the whole current amount before adding the
        /// new one.
        /// </summary>
        static void SetCredits(int amount)
        {
            MoneyManager.RemoveMoney(MoneyManager.GetMoney(Currency.Credits), null, Currency.Credits);
            MoneyManager.AddMoney(amount, Currency.Credits);
        }

        /// <summary>
        /// Expects the flare to be built on the badball spawnable with skin 241, renamed, given the
        /// BoomLagoon_Flare mesh on its Flare child, and playing its FlareSmoke particles. Callers
        /// step one frame first so the dressing has run.
        /// </summary>
        static void AssertDressedAndSmoking(Item flare)
        {
            Assert.Equal("Air Raid Flare", flare.GetName());
            Assert.Equal(GameInfo.GetSpawnable("badball").ID, flare.ID);
            Assert.Equal(241, flare.CurSkin);
            Assert.Equal("BoomLagoon_Flare", flare.transform.Find("Flare").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.True(flare.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "FlareSmoke").isPlaying);
        }

        [Fact]
        public void Flare_BoughtOnTheFatManBomb_SetDownCallsARaid_PickedUpCallsItOff_BurnsOutAtDetonation()
        {
            Host.Ensure();
            LagoonLayout.Travel(h => { LagoonLayout.AddBomb(h); LagoonLayout.AddBomber(h); });
            Player player = Player.LocalPlayer;
            Vector3 home = player.transform.position;
            int credits = MoneyManager.GetMoney(Currency.Credits);
            Item flare = null;
            try
            {
                var pad = Object.FindObjectsByType<FlarePurchasable>(FindObjectsSortMode.None).Single();
                Vector3 bomb = GameObject.Find("FatManBomb").transform.position;
                // The pad shares the bomb's x and z, so it stands directly over it.
                Assert.Equal(new Vector2(bomb.x, bomb.z), new Vector2(pad.transform.position.x, pad.transform.position.z));
                // A ray from 2 units behind the pad must hit the pad itself, so nothing in front
                // blocks the interaction.
                Interactable cast = Interactable.Cast(new Ray(pad.transform.position + Vector3.back * 2f, Vector3.forward));
                Assert.Same(pad, cast);
                pad.Hover();
                Assert.Contains("Air Raid Flare\n$500", pad.HoverText);

                // With 499 credits, one short of the 500 price, interacting gives nothing and
                // takes nothing.
                SetCredits(499);
                pad.Interact(player);
                Assert.Null(player.Holding.HeldItem);
                Assert.Equal(499, MoneyManager.GetMoney(Currency.Credits));

                // With 600 credits the player ends up holding the flare with 100 left (600 - 500).
                SetCredits(600);
                pad.Interact(player);
                flare = player.Holding.HeldItem;
                Assert.NotNull(flare);
                Assert.Same(player, flare.SyncedHolder);
                Assert.Equal(100, MoneyManager.GetMoney(Currency.Credits));
                Engine.Step(1f / 30f);
                AssertDressedAndSmoking(flare);
                // A held flare queues no raid, even after a second.
                Engine.Run(1f);
                Assert.Equal(0, AirRaids.QueuedCount);

                // Setting it down queues one raid within 1.5 s and logs its x and z rounded to
                // whole units.
                player.Holding.DropHeldItem(false);
                Engine.Run(1.5f);
                Assert.Equal(1, AirRaids.QueuedCount);
                Vector3 spot = flare.transform.position;
                Assert.Contains($"[Flare] Flare down at ({spot.x:F0}, {spot.z:F0}): air raid #", Host.LogText());

                Assert.True(player.Holding.PickUp(flare));
                Assert.Equal(0, AirRaids.QueuedCount);
                Assert.Contains("[Flare] Flare was picked up: air raid #", Host.LogText());

                player.Holding.DropHeldItem(true);
                // A thrown flare arms once it has settled, or after five seconds wherever it is.
                for (int i = 0; i < 12 && AirRaids.QueuedCount == 0; i++) Engine.Run(0.5f);
                Assert.Equal(1, AirRaids.QueuedCount);
                // Takes the number from the latest 'called in' line so the burn-out message can be
                // matched to this raid.
                int raid = int.Parse(Regex.Matches(Host.LogText(), @"air raid #(\d+) called in").Last().Groups[1].Value);
                // The player is moved 150 units off in x and z. Then up to 90 one-second runs pass
                // until the raid's detonation destroys the flare and empties the queue.
                Server.Instance.TeleportPlayer(player, flare.transform.position + new Vector3(150f, 1f, 150f), 0f);
                for (int i = 0; i < 90 && flare != null; i++) Engine.Run(1f);
                Assert.True(flare == null);
                Assert.Equal(0, AirRaids.QueuedCount);
                Assert.Contains($"[Flare] Air raid #{raid} detonated; the flare that called it in burnt out.", Host.LogText());
            }
            finally
            {
                // Teleport, destroy, recall and credits are all undone even when an assert fails
                // midway.
                Server.Instance.TeleportPlayer(player, home, 0f);
                if (flare != null) flare.DestroyItem();
                AirRaids.Recall();
                SetCredits(credits);
            }
        }

        [Fact]
        public void SpawnFlare_ArmsWhereItLies_ASavedFlareReArmsOnLoad_RefusedWithRaidsOff()
        {
            Host.Ensure();
            LagoonLayout.Travel(h => LagoonLayout.AddBomb(h));
            string saves = SaveManager.SaveDirectory;
            // Saves go to a folder in the test root; the previous directory is put back in
            // finally.
            SaveManager.SaveDirectory = Path.Combine(Host.Root, "FlareSaves");
            var loaded = new List<Item>();
            try
            {
                // A spawned flare has no holder and arms where it lies, queuing one raid within
                // 1.5 s.
                Item flare = AirRaids.SpawnFlare(new Vector3(40f, 2f, 30f), Quaternion.identity);
                Assert.Null(flare.SyncedHolder);
                Engine.Step(1f / 30f);
                AssertDressedAndSmoking(flare);
                Engine.Run(1.5f);
                Assert.Equal(1, AirRaids.QueuedCount);

                // The server is saved while the flare exists. Destroying it then removes its raid
                // within one step and logs why.
                SaveManager.SaveServer();
                flare.DestroyItem();
                Engine.Step(1f / 30f);
                Assert.Equal(0, AirRaids.QueuedCount);
                Assert.Contains("[Flare] Flare is gone: air raid #", Host.LogText());

                // Items present before loading are snapshotted so that only the ones the load adds
                // are destroyed in finally.
                var before = Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
                Assert.True(SaveManager.LoadServer());
                loaded.AddRange(Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Except(before));
                // Exactly one AirRaidFlare must exist after loading, at the saved x and z. It
                // dresses and re-arms like a new flare.
                Item again = Object.FindObjectsByType<AirRaidFlare>(FindObjectsSortMode.None).Single().GetComponent<Item>();
                Assert.Equal(new Vector2(40f, 30f), new Vector2(again.transform.position.x, again.transform.position.z));
                Engine.Step(1f / 30f);
                AssertDressedAndSmoking(again);
                Engine.Run(1.5f);
                Assert.Equal(1, AirRaids.QueuedCount);

                // With bombers disabled in the config, SpawnFlare refuses and returns null.
                Config.Bomber.Enabled.Value = false;
                Assert.Null(AirRaids.SpawnFlare(new Vector3(0f, 2f, 0f), Quaternion.identity));
            }
            finally
            {
                Config.Bomber.Enabled.Value = true;
                SaveManager.SaveDirectory = saves;
                foreach (Item item in loaded) if (item != null) item.DestroyItem();
                AirRaids.Recall();
            }
        }
    }
}
