/*
 * Exercises the plugin's crafting features through the game's own entry points: requirement slots
 * filled by InventoryGui.SetupRequirement, Player requirement checks and resource use, and
 * crafting-station interaction. Each class builds a scene with Load and MakePlayer and places
 * chests at fixed x positions with known Wood counts. Between assertions it flips TorviRexPlugin
 * config values, so one scene covers both the on and the off cases. Most checks first advance
 * Engine.Frame, because chest totals are cached and are only rescanned after time passes or after
 * a deposit.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace PelveZa.Tests
{
    /// <summary>
    /// Checks how a requirement slot reports Wood held in Me's bag plus nearby chests, either
    /// merged into the slot's own number or as a separate line below the slot.
    /// </summary>
    public class StockDisplayTests : World
    {
        private Transform _slot;

        /// <summary>
        /// Wood for the stock checks: 2 in the bag, 4 at x=5, 3 at x=40, 10 in a private chest made
        /// by creator 99 at x=6, and 5 in a tombstone chest at x=7. Which of these count depends on
        /// the accessibility and radius settings.
        /// </summary>
        private void Scene()
        {
            Load();
            MakePlayer();
            Me.GetInventory().AddItem(Item("Wood", 2), 0, 1);
            Chest(new Vector3(5, 0, 0), Item("Wood", 4));
            Chest(new Vector3(40, 0, 0), Item("Wood", 3));
            Container other = Chest(new Vector3(6, 0, 0), Item("Wood", 10));
            other.m_privacy = Container.PrivacySetting.Private;
            other.GetComponent<Piece>().m_creator = 99;
            Chest(new Vector3(7, 0, 0), Item("Wood", 5)).gameObject.AddComponent<TombStone>();
            // The slot needs a res_amount child with TMP text, because Setup reads the number back
            // from it and the stock line is looked up under the same slot.
            _slot = new GameObject("res", typeof(RectTransform)).transform;
            var amount = new GameObject("res_amount", typeof(RectTransform));
            amount.transform.SetParent(_slot, false);
            amount.AddComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// Advances two seconds so the cached chest totals are rescanned, fills the slot for a Wood
        /// requirement of need, and returns the slot's amount text.
        /// </summary>
        private string Setup(int need, bool craft = true)
        {
            Engine.Frame(2f);
            var req = new Piece.Requirement { m_resItem = Prefab("Wood"), m_amount = need };
            InventoryGui.SetupRequirement(_slot, req, Me, craft, 1, 1);
            return _slot.Find("res_amount").GetComponent<TMP_Text>().text;
        }

        /// <summary>
        /// Looked up fresh on each access, and null while the slot has no TorviRex_Stock child.
        /// </summary>
        private TMP_Text Line => _slot.Find("TorviRex_Stock")?.GetComponent<TMP_Text>();

        [Fact]
        public void SlotNumberShowsBagPlusAccessibleChests()
        {
            Scene();
            // 9 = 2 in the bag + 4 at x=5 + 3 at x=40; the private chest and the tombstone chest
            // are left out.
            Assert.Equal("9/4", Setup(4));
            TorviRexPlugin.StockOnlyAccessible.Value = false;
            // Counting inaccessible chests adds the private chest's 10, giving 19, while the
            // tombstone chest's 5 is still left out.
            Assert.Equal("19/4", Setup(4));
            TorviRexPlugin.StockOnlyAccessible.Value = true;
            TorviRexPlugin.StockRadius.Value = 10f;
            // A radius of 10 drops the chest at x=40, leaving 2 + 4 = 6.
            Assert.Equal("6/4", Setup(4));
            // With craft false the slot shows only the required amount, with no stock figure.
            Assert.Equal("4", Setup(4, craft: false));
        }

        [Fact]
        public void LineBelowSlotShowsTotalsInEnoughOrShortColour()
        {
            Scene();
            TorviRexPlugin.StockDisplay.Value = StockDisplayMode.LineBelowSlot;
            Setup(4);
            // 7 box = 4 + 3 from the two accessible chests; rich-text tags scale the second line
            // to 80%.
            Assert.Equal("9 total\n<size=80%>2 bag | 7 box</size>", Line.text);
            Assert.Equal(TorviRexPlugin.StockEnoughColor.Value, Line.color);
            Assert.True(Line.gameObject.activeSelf);
            // Needing 12 when only 9 are available switches the line to the short colour.
            Setup(12);
            Assert.Equal(TorviRexPlugin.StockShortColor.Value, Line.color);

            // Hiding the requirement must also hide the extra line, because it is a separate child
            // of the slot.
            InventoryGui.HideRequirement(_slot);
            Assert.False(Line.gameObject.activeSelf);
            Setup(4);
            // Switching back to InSlotNumber must deactivate a line left over from the earlier
            // mode.
            TorviRexPlugin.StockDisplay.Value = StockDisplayMode.InSlotNumber;
            Setup(4);
            Assert.False(Line.gameObject.activeSelf);
        }

        [Fact]
        public void TheTwoLineFormatSurvivesAReloadOfTheFile()
        {
            Scene();
            TorviRexPlugin.StockDisplay.Value = StockDisplayMode.LineBelowSlot;
            // The radius is changed by editing the config file, not the entry. The line keeps its
            // two-line form, with 4 box from the chest at x=5 only.
            EditConfig("StorageRadius", "10");
            Setup(4);
            Assert.Equal("6 total\n<size=80%>2 bag | 4 box</size>", Line.text);
        }

        [Fact]
        public void CountsAreRescannedAfterRefreshSecondsOrAtOnceAfterADeposit()
        {
            Scene();
            Setup(4);
            // The chest at x=5 is found by its position, since Scene keeps no reference to it.
            Container near = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.transform.position.x == 5);
            // Adds one Wood at grid cell (4,3), so that chest holds 5 and the true total becomes
            // 10.
            near.GetInventory().AddItem(Item("Wood", 1), 4, 3);
            var req = new Piece.Requirement { m_resItem = Prefab("Wood"), m_amount = 4 };
            // Called without advancing time, so the cached total of 9 is still shown.
            InventoryGui.SetupRequirement(_slot, req, Me, true, 1, 1);
            Assert.Equal("9/4", _slot.Find("res_amount").GetComponent<TMP_Text>().text);
            // Setup advances two seconds, and the rescan then picks up the added Wood.
            Assert.Equal("10/4", Setup(4));

            Me.GetInventory().AddItem(Item("Wood", 3), 1, 1);
            // The deposit key forces an immediate rescan, so the next call with no time passed
            // already shows 13 = 10 + the 3 just added to the bag.
            Press(KeyCode.F6);
            InventoryGui.SetupRequirement(_slot, req, Me, true, 1, 1);
            Assert.Equal("13/4", _slot.Find("res_amount").GetComponent<TMP_Text>().text);
        }
    }

    /// <summary>
    /// Checks that recipe and build checks count and take Wood from nearby chests, and that the
    /// game's own result returns when a chest is excluded, the plugin is off or another crafting
    /// mod is flagged.
    /// </summary>
    public class CraftFromContainersTests : World
    {
        private Container _a, _b;
        private Recipe _recipe;

        private void Scene()
        {
            Load();
            MakePlayer();
            Me.GetInventory().AddItem(Item("Wood", 2), 0, 1);
            // 2 in the bag, 4 in _a at x=5 and 3 in _b at x=15, which is 9 in all against a recipe
            // needing 5.
            _a = Chest(new Vector3(5, 0, 0), Item("Wood", 4));
            _b = Chest(new Vector3(15, 0, 0), Item("Wood", 3));
            _recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = Prefab("Wood"), m_amount = 5 } } };
            Engine.Frame(2f);
        }

        private static int Wood(Inventory inv) => inv.CountItems("Wood", -1, false);

        [Fact]
        public void CraftingCountsAndTakesFromTheNearestChestsFirst()
        {
            Scene();
            Assert.True(Me.HaveRequirementItems(_recipe, false, 1));
            // Ownership of _a is cleared first, so the last assertion shows that taking items from
            // the chest claims its ZNetView.
            _a.GetComponent<ZNetView>().m_owner = false;
            Me.ConsumeResources(_recipe.m_resources, 1);
            // The bag's 2 go first, then 3 of _a's 4 because _a is nearest, and _b at x=15 is
            // untouched: (0, 1, 3).
            Assert.Equal((0, 1, 3), (Wood(Me.GetInventory()), Wood(_a.GetInventory()), Wood(_b.GetInventory())));
            Assert.True(_a.GetComponent<ZNetView>().IsOwner());
        }

        [Fact]
        public void BuildChecksCountChestsWhileDiscoverAndIsKnownStayTheGamesOwn()
        {
            Scene();
            var piece = new GameObject("piece").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab("Resin"), m_amount = 1 } };
            // The Resin exists only in _a and never in the bag, so only checks that count chests
            // can succeed.
            _a.GetInventory().AddItem(Item("Resin", 1), 3, 3);
            Engine.Frame(2f);
            _recipe.m_resources[0].m_resItem = piece.m_resources[0].m_resItem;
            // The recipe check with its second argument true stays false, because it does not
            // count the chest's Resin.
            Assert.False(Me.HaveRequirementItems(_recipe, true, 1));
            // IsKnown also ignores the chest and stays false.
            Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.IsKnown));
            // CanBuild counts the chest's 1 Resin.
            Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            piece.m_resources[0].m_amount = 5; // some of each is enough to almost build
            Assert.True(Me.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild));
            // With CraftAllowBuilding off, both build modes fall back to counting the bag only.
            TorviRexPlugin.CraftAllowBuilding.Value = false;
            Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild));
            piece.m_resources[0].m_amount = 1;
            Assert.False(Me.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void RequirementColoursCountChestsWhenOn()
        {
            Scene();
            var slot = new GameObject("res", typeof(RectTransform)).transform;
            var amount = new GameObject("res_amount", typeof(RectTransform));
            amount.transform.SetParent(slot, false);
            TMP_Text text = amount.AddComponent<TextMeshProUGUI>();
            // Stock display is off, so only the requirement colouring is being tested.
            TorviRexPlugin.StockEnabled.Value = false;
            InventoryGui.SetupRequirement(slot, _recipe.m_resources[0], Me, true, 1, 1);
            // Green is 1 because 9 Wood across the bag and chests covers the 5 needed.
            Assert.Equal(1f, text.color.g);
            TorviRexPlugin.CraftFixColors.Value = false;
            InventoryGui.SetupRequirement(slot, _recipe.m_resources[0], Me, true, 1, 1);
            // With CraftFixColors off the game's own colouring applies. Only the bag's 2 count,
            // which is short of 5, so green drops to 0.
            Assert.Equal(0f, text.color.g);
        }

        [Fact]
        public void CartsShipsUnbuiltChestsAnotherModOrOffLeaveTheGamesResult()
        {
            Scene();
            // Needing 7 out of 9 means that losing either chest (4 or 3) makes the check fail.
            _recipe.m_resources[0].m_amount = 7;
            // Each check advances two seconds, so changed settings and chest state are rescanned
            // first.
            bool Have() { Engine.Frame(2f); return Me.HaveRequirementItems(_recipe, false, 1); }
            Assert.True(Have());

            // A Vagon on _a counts as moving, which leaves 2 + 3 = 5.
            Vagon cart = _a.gameObject.AddComponent<Vagon>();
            Assert.False(Have());
            TorviRexPlugin.CraftIgnoreMoving.Value = false;
            Assert.True(Have());
            TorviRexPlugin.CraftIgnoreMoving.Value = true;
            Object.Destroy(cart);
            // Parenting _a under a Ship excludes it as well; the world position is kept, so its
            // distance does not change.
            _a.transform.SetParent(new GameObject("karve").AddComponent<Ship>().transform, true);
            Assert.False(Have());
            _a.transform.SetParent(null, true);

            // With creator 0, _b is excluded while CraftOnlyPlayerBuilt is on, which leaves 2 + 4
            // = 6.
            _b.GetComponent<Piece>().m_creator = 0;
            Assert.False(Have());
            TorviRexPlugin.CraftOnlyPlayerBuilt.Value = false;
            Assert.True(Have());

            // Flagging another crafting mod makes the plugin stand aside, so the game's bag-only
            // count of 2 applies.
            TorviRexPlugin.OtherCraftModLoaded = true;
            Assert.False(Have());
            TorviRexPlugin.OtherCraftModLoaded = false;
            TorviRexPlugin.CraftEnabled.Value = false;
            Assert.False(Have());
        }
    }

    /// <summary>
    /// Checks that interacting with a crafting station repairs Me's worn items, plays the done
    /// effect once and reports how many items were repaired.
    /// </summary>
    public class AutoRepairTests : World
    {
        private CraftingStation _station;
        private ItemDrop.ItemData _sword, _shield;

        private void Scene()
        {
            Load();
            MakePlayer();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            _station = new GameObject("forge").AddComponent<CraftingStation>();
            _sword = Me.GetInventory().AddItem(Item("Sword", 1, 1), 0, 1);
            // Only the sword is worn; the shield is already at full durability.
            _sword.m_durability = 40f;
            _shield = Me.GetInventory().AddItem(Item("Shield", 1, 1), 1, 1);
        }

        [Fact]
        public void UsingTheStationRepairsWornItems()
        {
            Scene();
            Assert.True(_station.Interact(Me, false, false));
            Assert.Equal((100f, 100f), (_sword.m_durability, _shield.m_durability));
            Assert.Equal(1, _station.m_repairItemDoneEffects.m_played);
            // Only the sword needed repair, so the message counts 1 and uses the singular form.
            Assert.Equal((MessageHud.MessageType.Center, "Repaired 1 item"), Me.m_messages.Single());
            _sword.m_durability = 10f;
            _shield.m_durability = 10f;
            _station.Interact(Me, false, false);
            // Two worn items produce the plural form.
            Assert.Equal("Repaired 2 items", Me.m_messages.Last().text);
        }

        [Fact]
        public void NothingIsRepairedWhenARuleSaysNo()
        {
            Scene();
            // Another player's interaction must repair nothing, including that player's worn axe.
            Player other = MakePlayer(id: 2, name: "Bjorn");
            other.GetInventory().AddItem(Item("Axe", 1, 1), 0, 1).m_durability = 5f;
            _station.Interact(other, false, false);
            // A call with the second argument true also repairs nothing.
            _station.Interact(Me, true, false);
            _sword.m_shared.m_canBeRepaired = false;
            _station.Interact(Me, false, false);
            _sword.m_shared.m_canBeRepaired = true;
            TorviRexPlugin.AutoRepairEnabled.Value = false;
            _station.Interact(Me, false, false);
            TorviRexPlugin.AutoRepairEnabled.Value = true;
            TorviRexPlugin.OtherRepairModLoaded = true;
            _station.Interact(Me, false, false);
            // After every case above the sword is still at 40, no effect has played and no message
            // was sent.
            Assert.Equal(40f, _sword.m_durability);
            Assert.Equal(0, _station.m_repairItemDoneEffects.m_played);
            Assert.Empty(Me.m_messages);
        }
    }
}
