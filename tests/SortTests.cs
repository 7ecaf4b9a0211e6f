/*
 * Exercises the sort buttons that the plug-in adds to the inventory screen, using a real
 * InventoryGui with the local player's bag and one chest open. Each test loads the plug-in through
 * the World base class and presses a button through its pointer handler. It then compares a
 * row-by-row text layout of the inventory with an expected string. Left clicks sort, and right
 * clicks change the mode. Settings are set in code or checked in the plug-in's config file.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static ItemDrop.ItemData;

namespace PelveZa.Tests
{
    public class SortTests : World
    {
        private InventoryGui _gui;
        private Container _chest;

        /// <summary>
        /// Builds the usual scene: the plug-in is loaded before the player exists, then the GUI
        /// shows a chest one unit along x from the origin.
        /// </summary>
        private void Open()
        {
            Load();
            MakePlayer();
            _gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            _chest = Chest(new Vector3(1, 0, 0));
            _gui.Show(_chest);
        }

        /// <summary>
        /// Finds the button by name under the player or container grid root; a missing button gives
        /// null, so callers fail with a null reference rather than an assertion.
        /// </summary>
        private GameObject Button(bool player) => (player ? _gui.m_player : _gui.m_container).Find(player ? "TorviRex_SortPlayer" : "TorviRex_SortContainer")?.gameObject;

        /// <summary>
        /// Goes through IPointerClickHandler rather than Button.onClick so the chosen mouse button
        /// reaches the handler, which lets the tests send right clicks too.
        /// </summary>
        private void Click(bool player, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => Button(player).GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = button });

        /// <summary>
        /// Lists items by row, then column, as name, stack and cell with x before y, so Wood50@21
        /// means 50 Wood at column 2, row 1.
        /// </summary>
        private static string Layout(Inventory inv)
            => string.Join(" ", inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name + i.m_stack + "@" + i.m_gridPos.x + i.m_gridPos.y));

        [Fact]
        public void ShowAddsTwoSortButtonsClonedFromTakeAll()
        {
            bool tookAll = false;
            Load();
            MakePlayer();
            _gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // The sort buttons' onClick is invoked below and must leave this flag false, so the
            // clones must not carry the take-all listener.
            _gui.m_takeAllButton.onClick.AddListener(() => tookAll = true);
            _gui.Show(null);

            foreach (bool player in new[] { true, false })
            {
                GameObject go = Button(player);
                Assert.True(go.activeSelf);
                go.GetComponent<Button>().onClick.Invoke();
                Assert.False(tookAll);
                var rect = (RectTransform)go.transform;
                // Width 140, anchored to the top-right corner of the parent, at offset (0, 4).
                Assert.Equal((140f, 1f, 1f, 1f, 1f), (rect.sizeDelta.x, rect.anchorMin.x, rect.anchorMin.y, rect.anchorMax.x, rect.anchorMax.y));
                Assert.Equal((0f, 4f), (rect.anchoredPosition.x, rect.anchoredPosition.y));
                Assert.Equal("Sort: Name", go.GetComponentInChildren<TMP_Text>(true).text);
            }
            // Only the clones are relabelled; the original button keeps its text.
            Assert.Equal("Take all", _gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true).text);

            // With sorting switched off, showing the GUI again must hide both buttons.
            TorviRexPlugin.SortEnabled.Value = false;
            _gui.Show(null);
            Assert.False(Button(true).activeSelf || Button(false).activeSelf);
        }

        [Fact]
        public void LeftClickSortsTheInventoryByNameMergingStacksAndSkippingTheHotbar()
        {
            Open();
            Inventory bag = Me.GetInventory();
            bag.AddItem(Item("Axe", 1, 1, ItemType.Tool), 0, 0);
            bag.AddItem(Item("Wood", 30), 5, 1);
            bag.AddItem(Item("Wood", 40), 7, 3);
            bag.AddItem(Item("Stone", 10), 0, 2);
            bag.AddItem(Item("Resin", 5), 1, 3);
            Click(true);
            // Row 0 is left alone, so Axe stays at (0,0). The rest fill row 1 by name, and the two
            // Wood stacks (30 + 40) merge into 50, the stack limit, plus 20.
            Assert.Equal("Axe1@00 Resin5@01 Stone10@11 Wood50@21 Wood20@31", Layout(bag));
        }

        [Fact]
        public void LockedCellsDraggedItemAndAFullInventoryStayPut()
        {
            Open();
            Inventory bag = Me.GetInventory();
            bag.AddItem(Item("Wood", 5), 6, 2);
            bag.AddItem(Item("Stone", 5), 7, 2);
            bag.AddItem(Item("Resin", 5), 7, 3);
            // Locks the Wood cell, then the GUI click picks up the Resin stack so it is being
            // dragged during the sort.
            SlotLocks.Toggle(Me, new Vector2i(6, 2));
            _gui.Click(_gui.m_playerGrid, new Vector2i(7, 3));
            Click(true);
            // Only Stone moves, to (0,1), the first free cell after the hotbar row; the locked
            // Wood and the dragged Resin keep their cells.
            Assert.Equal("Stone5@01 Wood5@62 Resin5@73", Layout(bag));

            bag.GetAllItems().Clear();
            // Names run from Tz down to Tb, so a sort would reorder them; 24 fill rows 1 to 3 and
            // the 25th lands at (0,4).
            for (int i = 0; i < 25; i++) bag.AddItem(Item("T" + (char)('z' - i), 1, 1), i % 8, 1 + i / 8); // one beyond the grid
            string before = Layout(bag);
            Click(true);
            Assert.Equal(before, Layout(bag));
        }

        [Fact]
        public void ModesOrderByTypeValueQualityPowerAndWeightThenByName()
        {
            Open();
            Inventory bag = _chest.GetInventory();
            var sword = bag.AddItem(Item("Sword", 1, 1, ItemType.OneHandedWeapon), 4, 3);
            var arrow = bag.AddItem(Item("Arrow", 50, 100, ItemType.Ammo), 3, 3);
            var shield = bag.AddItem(Item("Shield", 1, 1, ItemType.Shield), 2, 3);
            var helmet = bag.AddItem(Item("Helmet", 1, 1, ItemType.Helmet), 1, 3);
            var trophy = bag.AddItem(Item("Trophy", 1, 20, ItemType.Trophy), 0, 3);
            var meat = bag.AddItem(Item("Meat", 2, 20, ItemType.Consumable), 4, 2);
            sword.m_shared.m_damage = 30; sword.m_shared.m_value = 5; sword.m_quality = 3; sword.m_shared.m_weight = 2;
            shield.m_shared.m_blockPower = 40; shield.m_shared.m_value = 20; shield.m_quality = 2; shield.m_shared.m_weight = 4;
            helmet.m_shared.m_armor = 35; helmet.m_shared.m_value = 1; helmet.m_quality = 2; helmet.m_shared.m_weight = 3;
            arrow.m_shared.m_value = 1; arrow.m_shared.m_weight = 0.1f;
            trophy.m_shared.m_value = 10;
            meat.m_shared.m_value = 30; meat.m_shared.m_weight = 0.5f;

            // Each call sorts the layout left by the previous mode, since the bag is never reset
            // between modes.
            string Order(SortMode mode)
            {
                TorviRexPlugin.SortModeSetting.Value = mode;
                Click(false);
                return string.Join(" ", bag.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name));
            }
            Assert.Equal("Sword Arrow Shield Helmet Meat Trophy", Order(SortMode.Type));
            // Value times stack, highest first: Meat 2×30=60, Arrow 50×1=50, Shield 20, Trophy 10,
            // Sword 5, Helmet 1.
            Assert.Equal("Meat Arrow Shield Trophy Sword Helmet", Order(SortMode.Value));
            // Sword's quality of 3 leads, the two quality-2 items follow by name, and the
            // untouched items follow by name.
            Assert.Equal("Sword Helmet Shield Arrow Meat Trophy", Order(SortMode.Quality));
            // Damage, armor and block power compare on one scale: Shield 40, Helmet 35, Sword 30,
            // then the rest by name.
            Assert.Equal("Shield Helmet Sword Arrow Meat Trophy", Order(SortMode.Power));
            // Weight times stack, heaviest first: Arrow 50×0.1=5, Shield 4, Helmet 3, Sword 2,
            // Meat 2×0.5=1, and Trophy, whose weight is not set, comes last.
            Assert.Equal("Arrow Shield Helmet Sword Meat Trophy", Order(SortMode.Weight));
        }

        [Fact]
        public void LeftClickOnTheChestButtonSortsEveryChestCellAfterClaimingIt()
        {
            Open();
            Inventory box = _chest.GetInventory();
            box.AddItem(Item("Wood", 5), 4, 3);
            box.AddItem(Item("Amber", 1), 2, 2);
            ZNetView nview = _chest.GetComponent<ZNetView>();
            // The chest starts out owned by someone else, so the click has to claim it before
            // sorting.
            nview.m_owner = false;
            Click(false);
            Assert.True(nview.IsOwner());
            // Unlike the player's bag, the chest is sorted from row 0.
            Assert.Equal("Amber1@00 Wood5@10", Layout(box));
        }

        [Fact]
        public void RightClickCyclesTheModeRelabelsAndSaves()
        {
            Open();
            // The cycle starts from the default Name mode and wraps back to it after Weight.
            string[] expected = { "Type", "Value", "Quality", "Power", "Weight", "Name" };
            foreach (string mode in expected)
            {
                Click(true, PointerEventData.InputButton.Right);
                // One right click on the player button relabels both buttons.
                Assert.Equal("Sort: " + mode, Button(true).GetComponentInChildren<TMP_Text>(true).text);
                Assert.Equal("Sort: " + mode, Button(false).GetComponentInChildren<TMP_Text>(true).text);
                // Each change of mode is written to the config file at once.
                Assert.Contains("Mode = " + mode, File.ReadAllText(ConfigPath));
            }
        }
    }
}
