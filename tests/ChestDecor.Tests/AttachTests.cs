/*
 * Drives the attachment feature of the chest editor through its UI. Each test opens the editor
 * with K, switches tabs and presses buttons by their text, then checks the player's wood, the
 * attach count from TestLabSupport and the child transforms on the chest. An engine frame follows
 * every click so UI and game state catch up before the next assertion. The player starts with 20
 * wood and the bronze sword attachment costs 2, and the inventory and refund checks rely on both
 * numbers.
 */
using System.IO;
using System.Linq;
using ChestDecor.Example;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ChestDecor.Tests
{
    public class AttachTests : ChestTest
    {
        /// <summary>
        /// Presses the first button whose text matches, is enabled in the hierarchy and passes
        /// Program.Shown, and fails the test if Click returns false.
        /// </summary>
        static void Click(string text)
        {
            Assert.True(KyUi.Root.Descendants().OfType<Button>().First(b => b.text == text && b.enabledInHierarchy && Program.Shown(b)).Click());
            EngineLoop.Frame();
        }

        /// <summary>
        /// Counts only wood lying within 2 units of the player, so refunds dropped at the player
        /// are told apart from drops elsewhere.
        /// </summary>
        static int WoodAtThePlayer() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.name.StartsWith("Wood(") && Vector3.Distance(d.transform.position, Player.m_localPlayer.transform.position) < 2f).Sum(d => d.m_itemData.m_stack);

        static int Wood() => Player.m_localPlayer.GetInventory().CountItems("$item_wood");

        [Fact]
        public void AttachPaysFromTheInventoryAndDestroyingTheChestDropsTheCostBack()
        {
            Press(KeyCode.K);
            Click("Attach items");
            Click("Attach");
            // The inventory falls from 20 to 18, so attaching the sword cost 2 wood.
            Assert.Equal(18, Wood());
            Assert.Equal(1, TestLabSupport.Call("chestdecor.attachCount", "piece_chest_wood"));
            Assert.NotNull(_world.Chest.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "ChestDecor_SwordBronze"));

            Input.Tap(KeyCode.Escape); EngineLoop.Frame();
            _world.Chest.GetComponent<WearNTear>().Destroy(null, false);
            // Unlike WoodAtThePlayer, this sums wood drops anywhere in the scene.
            var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("Wood(")).Sum(d => d.m_itemData.m_stack);
            // The expected 12 is 10 plus the 2 wood paid for the attachment, so destroying the
            // chest gives back what was spent on it.
            Assert.Equal(10 + 2, dropped);
        }

        [Fact]
        public void AttachIsRefusedWhenTheRecipeIsUnknown()
        {
            // With no known recipes the sword's recipe is unknown, so no shown, enabled Attach
            // button may appear and no wood is taken.
            Player.m_localPlayer.m_knownRecipes.Clear();
            Press(KeyCode.K);
            Click("Attach items");
            Assert.DoesNotContain(KyUi.Root.Descendants().OfType<Button>(), b => b.text == "Attach" && b.enabledInHierarchy && b.parent.style.display != DisplayStyle.None);
            Assert.Equal(20, Wood());
        }

        /// <summary>
        /// Reads the item names of the displayed rows on page 1. Each row holds an Attach button,
        /// and the row's second child is the label with the name.
        /// </summary>
        internal static string[] Listed() => KyUi.Root.Q("chestdecor-page-1").Descendants().OfType<Button>().Where(b => b.text == "Attach" && b.parent.style.display != DisplayStyle.None)
            .Select(b => ((Label)b.parent.Children().ElementAt(1)).text).ToArray();

        [Fact]
        public void TheListIsFilteredSearchedAndPaged()
        {
            Press(KeyCode.K);
            Click("Attach items");
            // Page one shows 8 rows and '>' moves to a page holding only the sapling. The Weapons
            // filter narrows the list to three items, and 'All' plus a search for 'torch' leaves
            // only the ground torch.
            Assert.Equal(8, Listed().Length);
            Click(">");
            Assert.Equal(new[] { "$prop_pinetree_sapling (plant)" }, Listed());
            Click("Weapons");
            Assert.Equal(new[] { "$item_axe_bronze", "$item_shield_wood", "$item_sword_bronze" }, Listed());
            Click("All");
            KyUi.Root.Q("chestdecor-page-1").Descendants().OfType<TextField>().First().value = "torch";
            EngineLoop.Frame();
            Assert.Equal(new[] { "$piece_groundtorch" }, Listed());

            // With tree saplings switched off, a search for 'sapling' lists nothing, though the
            // sapling was listed on page two above.
            ChestDecor.Configuration.ModSettings.IncludeTreeSaplings.Value = false;
            KyUi.Root.Q("chestdecor-page-1").Descendants().OfType<TextField>().First().value = "sapling";
            EngineLoop.Frame();
            Assert.Empty(Listed());
        }

        /// <summary>
        /// Attach is pressed twice in each case. Free keeps all 20 wood and attaches both. With 1
        /// wood left, neither 2-wood attach can be paid and none is made. With a limit of 1, the
        /// first pays 2, leaving 18, and the second is refused.
        /// </summary>
        [Theory]
        [InlineData("free", 20, 2)]
        [InlineData("too poor", 1, 0)]
        [InlineData("chest full", 18, 1)]
        public void TheCostRulesDecideWhatIsPaidAndWhetherItIsAttached(string rule, int woodAfter, int attached)
        {
            var inventory = Player.m_localPlayer.GetInventory();
            switch (rule)
            {
                case "free": ChestDecor.Configuration.ModSettings.FreeAttachments.Value = true; break;
                case "too poor": inventory.RemoveItem("$item_wood", 19); break;
                case "chest full": ChestDecor.Configuration.ModSettings.MaxAttachments.Value = 1; break;
            }
            Press(KeyCode.K);
            Click("Attach items");
            // The button is found through the row labelled with the sword's name, so both clicks
            // target the sword.
            var attach = KyUi.Root.Descendants().OfType<Label>().First(l => l.text == "$item_sword_bronze").parent.Q<Button>();
            attach.Click(); EngineLoop.Frame();
            attach.Click(); EngineLoop.Frame();
            Assert.Equal(woodAfter, Wood());
            Assert.Equal(attached, TestLabSupport.Call("chestdecor.attachCount", "piece_chest_wood"));
        }

        void AttachSword()
        {
            Press(KeyCode.K);
            Click("Attach items");
            Click("Attach");
        }

        /// <summary>
        /// Finds the chest child named ChestDecor_SwordBronze, whose local position the position
        /// tab changes.
        /// </summary>
        static Transform Holder(GameObject chest) => chest.GetComponentsInChildren<Transform>().First(t => t.name == "ChestDecor_SwordBronze");

        /// <summary>
        /// Sets the axis-th slider on page 2, the position tab, then runs a frame so the attachment
        /// moves.
        /// </summary>
        static void Slide(int axis, float value)
        {
            KyUi.Root.Q("chestdecor-page-2").Descendants().OfType<Slider>().ElementAt(axis).value = value;
            EngineLoop.Frame();
        }

        [Fact]
        public void PositionTabMovesSavesRevertsAndResetsAnAttachment()
        {
            AttachSword();
            Click("Position items");
            var start = Holder(_world.Chest).localPosition;
            Slide(0, 0.3f);
            var moved = Holder(_world.Chest).localPosition;
            Assert.NotEqual(start, moved);
            // Save keeps the moved position; a later slide changes it and Revert brings back the
            // saved one, not the start.
            Click("Save");
            Slide(0, -0.2f);
            Assert.NotEqual(moved, Holder(_world.Chest).localPosition);
            Click("Revert");
            Assert.Equal(moved, Holder(_world.Chest).localPosition);

            // A second object on the same ZDO shows the saved position, so the position is read
            // from the chest's shared data.
            var copy = OtherClientsChest();
            Assert.Equal(moved, Holder(copy).localPosition);

            // Reset item returns the attachment to the position it had when first attached.
            Click("Reset item");
            Assert.Equal(start, Holder(_world.Chest).localPosition);
        }

        [Fact]
        public void PlacementIsHeldOutsideTheChestWithinTenCentimetres()
        {
            // The box is centred at x 0 with width 1, so its face is at x 0.5; a target at x 5 is
            // clamped to 0.6, which is 0.1 beyond that face.
            var chest = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.6f));
            Assert.Equal(0.6f, ChestDecor.Features.Attachments.Infrastructure.PlacementLimits.Clamp(new Vector3(5f, 0.4f, 0f), chest, 0, Vector3.zero).x, 4);
            // A point at x 0.1 lies inside the box; with the last argument at x 0.6 the expected x
            // is 0.4.
            Assert.Equal(0.4f, ChestDecor.Features.Attachments.Infrastructure.PlacementLimits.Clamp(new Vector3(0.1f, 0.4f, 0f), chest, 0, new Vector3(0.6f, 0.4f, 0f)).x, 4);
        }

        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 0)]
        public void RemovingAnAttachmentRefundsItsCostOnlyWithRefundOnRemove(bool refund, int woodBack)
        {
            // The attachment is removed in both cases, but only with refunds on are its 2 wood
            // dropped near the player.
            ChestDecor.Configuration.ModSettings.RefundOnRemove.Value = refund;
            AttachSword();
            Click("Position items");
            Click("Remove");
            Assert.Equal(0, TestLabSupport.Call("chestdecor.attachCount", "piece_chest_wood"));
            Assert.Equal(woodBack, WoodAtThePlayer());
        }

        [Fact]
        public void HammerRemovalHandsTheCostToTheRemoverOnce()
        {
            AttachSword();
            Input.Tap(KeyCode.Escape); EngineLoop.Frame();
            var wear = _world.Chest.GetComponent<WearNTear>();
            // RPC_Remove is not public, so reflection calls it with the local UID, as a removal by
            // this player; the chest is then destroyed too.
            typeof(WearNTear).GetMethod("RPC_Remove", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(wear, new object[] { ZNet.GetUID(), false });
            wear.Destroy(null, false);
            // Exactly 2 wood near the player means the cost was handed back once, and the destroy
            // did not hand it back again.
            Assert.Equal(2, WoodAtThePlayer());
        }
    }
}
