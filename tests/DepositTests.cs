/*
 * Drives the deposit key (F6) through Press, then checks where stacks end up and which TopLeft and
 * Center messages Me receives. Scene fills the bag with Wood in two cells, Stone and an axe, and
 * places chests at known distances so the totals can be traced. Stacks move only into chests that
 * already hold the same item and are in range. Other tests set a modifier key, open one blocking
 * UI at a time, or set up one item or chest for each exclusion rule and expect nothing to move.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PelveZa.Tests
{
    public class DepositTests : World
    {
        private Container _chestA, _chestB, _chestC;

        private void Scene()
        {
            Load();
            MakePlayer();
            Inventory bag = Me.GetInventory();
            bag.AddItem(Item("Wood", 10), 0, 0);
            bag.AddItem(Item("Wood", 30), 0, 1);
            bag.AddItem(Item("Stone", 20), 1, 1);
            bag.AddItem(Item("Axe", 1, 1, ItemDrop.ItemData.ItemType.Tool), 2, 1);
            // A is 3 away and holds Wood, B is 6 away and holds Stone, and C is 20 away, which
            // these tests treat as out of range.
            _chestA = Chest(new Vector3(3, 0, 0), Item("Wood", 45));
            _chestB = Chest(new Vector3(0, 0, 6), Item("Stone", 1));
            _chestC = Chest(new Vector3(20, 0, 0), Item("Wood", 5));
        }

        private static int Count(Container c, string name) => c.GetInventory().CountItems(name, -1, false);
        /// <summary>
        /// Takes the newest TopLeft message, because a deposit also sends Center messages.
        /// </summary>
        private string LastTopLeft => Me.m_messages.Last(m => m.type == MessageHud.MessageType.TopLeft).text;

        [Fact]
        public void DepositKeyMovesStacksIntoNearbyChestsThatHoldThem()
        {
            Scene();
            Press(KeyCode.F6);

            // The 30 Wood from cell (0,1) fill A's 45 up to 50, and the remaining 25 start a
            // second stack; the 10 in cell (0,0) stay in the bag.
            Assert.Equal(new[] { 50, 25 }, _chestA.GetInventory().GetAllItems().Select(i => i.m_stack));
            Assert.Equal(21, Count(_chestB, "Stone"));
            Assert.Equal(5, Count(_chestC, "Wood"));
            Assert.Equal(10, Me.GetInventory().CountItems("Wood", -1, false));
            Assert.Equal(new Vector2i(0, 0).ToString(), Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "Wood").m_gridPos.ToString());
            // 50 = 30 Wood + 20 Stone, spread over A and B; the axe has no matching chest.
            Assert.Contains((MessageHud.MessageType.Center, "Look at you go! 50 items. Great Job, Jackass!"), Me.m_messages);
            Assert.Equal("Deposited 50 items into 2 containers", LastTopLeft);

            // The 10 Wood at (0,0) are still not moved, so a second press finds nothing to
            // deposit.
            Press(KeyCode.F6);
            Assert.Equal("Nothing to deposit", LastTopLeft);

            // Moving out to (100, 0, 100) leaves no chest in range.
            Me.transform.position = new Vector3(100, 0, 100);
            Press(KeyCode.F6);
            Assert.Equal("No containers in range", LastTopLeft);
        }

        [Fact]
        public void ModifierMustBeHeldWhenSet()
        {
            Scene();
            // With a modifier set, F6 alone sends no message at all.
            TorviRexPlugin.DepositModifier.Value = KeyCode.LeftShift;
            Press(KeyCode.F6);
            Assert.Empty(Me.m_messages);

            UnityEngine.Input.Release(KeyCode.F6);
            UnityEngine.Input.Press(KeyCode.LeftShift);
            Press(KeyCode.F6);
            Assert.Equal("Deposited 50 items into 2 containers", LastTopLeft);
        }

        [Fact]
        public void OpenUiOrFocusBlocksTheKey()
        {
            Scene();
            Chat chat = new GameObject("Chat").AddComponent<Chat>();
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            TextInput prompt = new GameObject("TextInput").AddComponent<TextInput>();
            // Each action turns on one blocker. The loop checks that the key does nothing while
            // that blocker is on, then resets it before the next one.
            Action[] block =
            {
                () => chat.m_focused = true,
                () => global::Console.s_visible = true,
                () => prompt.RequestText(null, "x", 10),
                () => Menu.s_visible = true,
                () => Minimap.s_open = true,
                () => StoreGui.s_visible = true,
                () => GameCamera.s_freeFly = true,
                () => { TorviRexPlugin.AllowWhileInventoryOpen.Value = false; gui.Show(null); },
            };
            foreach (Action on in block)
            {
                on();
                Press(KeyCode.F6);
                Assert.Empty(Me.m_messages);
                Reset(chat, gui, prompt);
            }
            // Reset sets AllowWhileInventoryOpen back to true, so an open inventory by itself no
            // longer blocks the key.
            gui.Show(null);
            Press(KeyCode.F6);
            Assert.NotEmpty(Me.m_messages);
        }

        /// <summary>
        /// Undoes every blocker in the list, so each loop pass starts with nothing blocking.
        /// </summary>
        private static void Reset(Chat chat, InventoryGui gui, TextInput prompt)
        {
            chat.m_focused = false;
            global::Console.s_visible = Menu.s_visible = Minimap.s_open = StoreGui.s_visible = GameCamera.s_freeFly = false;
            prompt.Answer("");
            gui.Hide();
            TorviRexPlugin.AllowWhileInventoryOpen.Value = true;
        }

        [Fact]
        public void ItemsAndChestsThatTheRulesExcludeAreLeftAlone()
        {
            Load();
            MakePlayer();
            Inventory bag = Me.GetInventory();
            var equipped = bag.AddItem(Item("Sword", 1, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon), 0, 1);
            equipped.m_equipped = true;
            // Arrows stack to 100, so they are held back by a rule other than the non-stackable
            // one.
            bag.AddItem(Item("Arrow", 20, 100, ItemDrop.ItemData.ItemType.Ammo), 1, 1);
            bag.AddItem(Item("Axe", 1, 1, ItemDrop.ItemData.ItemType.Tool), 2, 1);
            var dragged = bag.AddItem(Item("Resin", 5), 3, 1);
            bag.AddItem(Item("Stone", 5), 4, 1);
            bag.AddItem(Item("Flint", 5), 5, 1);
            bag.AddItem(Item("Coal", 5), 6, 1);
            bag.AddItem(Item("Tar", 5), 7, 1);
            // Non-stackables stay in the bag, so the single sword and axe are kept even though the
            // chest at (1,0,0) holds both.
            TorviRexPlugin.DepositNonStackables.Value = false;
            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.Show(null);
            gui.m_playerGrid.m_inventory = bag;
            // Clicks the Resin's cell (3,1) in the open player grid; after that the Resin must
            // stay in the bag.
            gui.Click(gui.m_playerGrid, new Vector2i(3, 1));

            Chest(new Vector3(1, 0, 0), Item("Sword", 1, 1), Item("Arrow", 1, 100), Item("Axe", 1, 1), Item("Resin", 1));
            Container tomb = Chest(new Vector3(2, 0, 0), Item("Stone", 1));
            tomb.gameObject.AddComponent<TombStone>();
            Chest(new Vector3(2, 0, 1), Item("Flint", 1)).SetInUse(true);
            Container locked = Chest(new Vector3(2, 0, 2), Item("Coal", 1));
            locked.m_privacy = Container.PrivacySetting.Private;
            locked.GetComponent<Piece>().m_creator = 99;
            // Stone matches only a tombstone, Flint only a chest in use, Coal only a private chest
            // made by creator 99, and Tar only a chest that checks guard stones with creator 99's
            // stone present. Each chest is therefore excluded for a single reason.
            Container warded = Chest(new Vector3(3, 0, 0), Item("Tar", 1));
            warded.m_checkGuardStone = true;
            new GameObject("guard_stone").AddComponent<PrivateArea>().m_creator = 99;

            Press(KeyCode.F6);
            Assert.Equal("Nothing to deposit", Me.m_messages.Last().text);
            // 47 = 1 sword + 20 arrows + 1 axe + 5 each of Resin, Stone, Flint, Coal and Tar, so
            // nothing left the bag.
            Assert.Equal(47, bag.GetAllItems().Sum(i => i.m_stack));
        }
    }
}
