/*
 * Checks the lagoon shop setup. Purchasables get their assets and display names, their
 * interactable layer, and outline lists pruned to live models, and the log prints a summary line
 * with counts. A seller NPC with ID 201 appears on an empty GunShopSeller marker. Stock above the
 * unlocked island level is hidden while RespectIslandProgression is on. Private fields are read
 * and set through reflection, and Find searches inactive objects too.
 */
using System.Linq;
using System.Reflection;
using BoomLagoon.Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoomLagoon.Tests
{
    /// <summary>A purchasable whose asset field has another type than the asset at its Resources path.</summary>
    internal class MislabeledPurchasable : Purchasable
    {
#pragma warning disable CS0169
        /// <summary>
        /// The field has the same name as ItemPurchasable's asset field but a Bait type, so wiring
        /// it gives the null result that the second test expects to be logged and counted as
        /// failed. The warning is suppressed because only reflection touches the field.
        /// </summary>
        [SerializeField] private Bait _itemToPurchase;
#pragma warning restore CS0169
    }

    public class ShopTests
    {
        /// <summary>
        /// This is Interactable's private list of models to outline, read to check pruning and set
        /// to plant a destroyed model.
        /// </summary>
        private static readonly FieldInfo Outline = AccessTools.Field(typeof(Interactable), "_modelsToOutline");
        private static readonly FieldInfo ItemField = AccessTools.Field(typeof(ItemPurchasable), "_itemToPurchase");

        /// <summary>
        /// Find searches every root, including inactive children, and returns the first match by
        /// GameObject name. It throws if there is none.
        /// </summary>
        private static T Find<T>(Scene scene, string name) where T : Component =>
            scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<T>(true)).First(c => c.name == name);

        /// <summary>
        /// Taking the last matching log line keeps summaries from earlier travels in the same log
        /// out of the check.
        /// </summary>
        private static string LastLine(string start) =>
            Host.LogText().Split('\n').Last(l => l.Contains(start));

        [Fact]
        public void ShopWiring_WiresAssetsAndNames_RestoresLayer_PrunesOutline()
        {
            Host.Ensure();
            Scene lagoon = LagoonLayout.Travel(h => LagoonLayout.AddShop(h));

            // The pistol purchasable must hold the very asset loaded from its Resources path.
            Assert.Same(Resources.Load<Item>("items/purchasable/Pistol"), ItemField.GetValue(Find<ItemPurchasable>(lagoon, "Pistol (Purchasable)")));
            var hotDog = Find<BoatBaitPurchase>(lagoon, "Hot Dog (Purchasable)");
            Assert.Same(Resources.Load<Bait>("baits/island 1/HotDog"), AccessTools.Field(typeof(BoatBaitPurchase), "_bait").GetValue(hotDog));
            var motor = Find<MotorPurchasable>(lagoon, "BigMotor (Purchasable)");
            // Hover fills HoverText, and "name-wired" shows up as the spaced "Big Motor" on its
            // first line.
            motor.Hover();
            Assert.StartsWith("Big Motor\n", motor.HoverText);

            Assert.Equal(GameInfo.InteractableLayer, hotDog.gameObject.layer);
            // The hot dog's outline list is reduced to its single live model.
            Assert.Equal("HotDogModel", Assert.Single((GameObject[])Outline.GetValue(hotDog)).name);
            hotDog.Hover();
            Vector3 at = hotDog.transform.position;
            // A ray cast from 2 units behind toward the hot dog must hit it, which needs the
            // restored interactable layer.
            Assert.Same(hotDog, Interactable.Cast(new Ray(at + Vector3.back * 2f, Vector3.forward)));

            // Four purchasables are seen, and nothing fails.
            Assert.Contains("seen=4, asset-wired=3, outline-repaired=1, name-wired=1, failed=0.", LastLine("[BakedShop] Purchasables"));
        }

        [Fact]
        public void ShopWiring_KeepsHeldAsset_CountsMissingAsset_PrunesDestroyedModel()
        {
            Host.Ensure();
            Item knife = Resources.Load<Item>("items/purchasable/Knife");
            Scene lagoon = LagoonLayout.Travel(h =>
            {
                // The pistol already holds the knife, so wiring must keep it, and asset-wired
                // stays 0.
                var held = LagoonLayout.Child(h, "Pistol (Purchasable)").AddComponent<ItemPurchasable>();
                ItemField.SetValue(held, knife);
                LagoonLayout.Child(h, "Dynamite (Purchasable)").AddComponent<MislabeledPurchasable>();
                GameObject gone = LagoonLayout.Child(h, "Lost Model");
                // The crate's outline points at a model that is destroyed before the checks. The
                // list comes out empty, and that is counted as outline-repaired=1.
                Outline.SetValue(LagoonLayout.Child(h, "Crate (Purchasable)").AddComponent<BoatBaitPurchase>(), new[] { gone });
                Object.Destroy(gone);
            });

            Assert.Same(knife, ItemField.GetValue(Find<ItemPurchasable>(lagoon, "Pistol (Purchasable)")));
            Assert.Empty((GameObject[])Outline.GetValue(Find<BoatBaitPurchase>(lagoon, "Crate (Purchasable)")));
            Assert.Contains("returned null for 'Dynamite (Purchasable)'", Host.LogText());
            Assert.Contains("seen=3, asset-wired=0, outline-repaired=1, name-wired=0, failed=1.", LastLine("[BakedShop] Purchasables"));
        }

        [Fact]
        public void Seller_SitsOnMarkerWithId201()
        {
            Host.Ensure();
            Scene lagoon = LagoonLayout.Travel(h => LagoonLayout.AddShop(h));

            Transform marker = Find<Transform>(lagoon, "GunShopSeller");
            NPC npc = Assert.Single(marker.GetComponentsInChildren<NPC>(true));
            // The seller is placed at the marker's position, active, with ID 201.
            Assert.Equal(201, npc.ID);
            Assert.True(npc.gameObject.activeInHierarchy);
            Assert.Equal(marker.position, npc.transform.position);
        }

        [Fact]
        public void Seller_OccupiedMarkerGetsNone()
        {
            Host.Ensure();
            // Because the marker already has a "Shopkeeper" child, no NPC is added and childCount
            // stays at 1.
            Scene lagoon = LagoonLayout.Travel(h =>
                LagoonLayout.Child(LagoonLayout.Child(h, "GunShopSeller").transform, "Shopkeeper"));

            Transform marker = Find<Transform>(lagoon, "GunShopSeller");
            Assert.Equal(1, marker.childCount);
            Assert.Empty(marker.GetComponentsInChildren<NPC>(true));
        }

        [Fact]
        public void Progression_HidesStockAboveUnlockedLevel_ShowsItAsLevelsUnlock_OptionOffShowsAll()
        {
            Host.Ensure();
            byte unlocked = OnlineIslandManager.MaxIslandUnlocked;
            bool respect = Config.Shop.RespectIslandProgression.Value;
            string[] names = { "Beer (Purchasable)", "Pistol (Purchasable)", "Smg (Purchasable)", "Sniperrifle (Purchasable)", "Crate (Purchasable)" };
            try
            {
                // At unlocked level 2, Smg and Sniperrifle are hidden and the other three show.
                // Raising the level to 3 shows Smg.
                OnlineIslandManager.MaxIslandUnlocked = 2;
                Scene lagoon = LagoonLayout.Travel(h =>
                {
                    foreach (string n in names) LagoonLayout.Child(h, n).AddComponent<ItemPurchasable>();
                });
                // Shown reads activeSelf in the same order as names.
                bool[] Shown() => names.Select(n => Find<ItemPurchasable>(lagoon, n).gameObject.activeSelf).ToArray();

                Assert.Equal(new[] { true, true, false, false, true }, Shown());
                OnlineIslandManager.MaxIslandUnlocked = 3;
                // Visibility is read again only after 0.6 s, so the change must apply within that
                // time, not at once.
                Engine.Run(0.6f);
                Assert.Equal(new[] { true, true, true, false, true }, Shown());
                // Turning the option off shows all five.
                Config.Shop.RespectIslandProgression.Value = false;
                Engine.Run(0.6f);
                Assert.All(Shown(), Assert.True);
            }
            finally
            {
                OnlineIslandManager.MaxIslandUnlocked = unlocked;
                Config.Shop.RespectIslandProgression.Value = respect;
            }
        }
    }
}
