/*
 * Checks the inventory slot-lock feature through an open inventory screen. Mouse clicks over
 * player-grid cells and modifier clicks toggle a lock, recorded in the player's custom data under
 * one key (for example "3,1" for one locked cell), and the key disappears when the last lock is
 * removed. Further tests confirm that locked cells are marked on the grid, that ordinary clicks
 * keep the game's own handling, that a cell another inventory plug-in reserves cannot be locked,
 * and that depositing skips a locked stack.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PelveZa.Tests
{
    public class SlotLockTests : World
    {
        private const string DataKey = "PelveZa.LockedSlots";
        private InventoryGui _gui;

        private void Open()
        {
            Load();
            MakePlayer();
            _gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            _gui.Show(null);
            Engine.Frame();
        }

        /// <summary>
        /// Sets the player grid's hovered cell, or none, then presses the button and runs a frame
        /// so the press takes effect.
        /// </summary>
        private void ClickMouse(int button, Vector2i? over)
        {
            _gui.m_playerGrid.m_hovered = over;
            UnityEngine.Input.PressMouse(button);
            Engine.Frame();
        }

        [Fact]
        public void MouseButtonOverAPlayerCellTogglesItsLock()
        {
            Open();
            // Button 2 is the middle button, the default lock click.
            ClickMouse(2, new Vector2i(3, 1));
            Assert.Equal("3,1", Me.m_customData[DataKey]);
            ClickMouse(2, new Vector2i(3, 1));
            // Unlocking the only locked cell removes the key rather than leaving an empty value.
            Assert.False(Me.m_customData.ContainsKey(DataKey));
        }

        [Fact]
        public void LockClickChoosesTheButtonAndNothingHappensClosedOrOffACell()
        {
            Open();
            // Mouse4 answers to button 3 and Mouse5 to button 4, and presses of other buttons are
            // ignored; the Mouse5 click at (0,1) unlocks the cell that Mouse4 locked.
            TorviRexPlugin.SlotLockClick.Value = LockClick.Mouse4;
            ClickMouse(2, new Vector2i(0, 1));
            Assert.False(Me.m_customData.ContainsKey(DataKey));
            ClickMouse(3, new Vector2i(0, 1));
            Assert.Equal("0,1", Me.m_customData[DataKey]);
            TorviRexPlugin.SlotLockClick.Value = LockClick.Mouse5;
            ClickMouse(4, new Vector2i(0, 1));
            Assert.False(Me.m_customData.ContainsKey(DataKey));

            // No hovered cell, the Disabled setting and a hidden inventory each leave the data
            // untouched.
            ClickMouse(4, null);
            Assert.False(Me.m_customData.ContainsKey(DataKey));
            TorviRexPlugin.SlotLockClick.Value = LockClick.Disabled;
            for (int b = 2; b <= 4; b++) ClickMouse(b, new Vector2i(0, 1));
            Assert.False(Me.m_customData.ContainsKey(DataKey));
            TorviRexPlugin.SlotLockClick.Value = LockClick.MiddleClick;
            _gui.Hide();
            ClickMouse(2, new Vector2i(0, 1));
            Assert.False(Me.m_customData.ContainsKey(DataKey));
        }

        [Fact]
        public void ACellAnotherModReservesIsNeverLocked()
        {
            Open();
            var belt = Me.GetInventory().AddItem(Item("Belt", 1, 1), 6, 3);
            // The other plug-in's API now reports (6,3) as reserved; the finally block resets it
            // so later tests see no reserved cell.
            EquipmentAndQuickSlots.API.Reserved = (6, 3);
            try
            {
                ClickMouse(2, new Vector2i(6, 3));
                TorviRexPlugin.SlotLockModifier.Value = KeyCode.LeftControl;
                UnityEngine.Input.Press(KeyCode.LeftControl);
                // Even the modifier click on the reserved cell falls back to picking up the belt.
                _gui.Click(_gui.m_playerGrid, new Vector2i(6, 3));
                Assert.False(Me.m_customData.ContainsKey(DataKey));
                Assert.Same(belt, DragItem());
            }
            finally { EquipmentAndQuickSlots.API.Reserved = null; }
        }

        [Fact]
        public void ModifierClickTogglesInsteadOfPickingUp()
        {
            Open();
            var wood = Me.GetInventory().AddItem(Item("Wood", 5), 2, 2);
            TorviRexPlugin.SlotLockModifier.Value = KeyCode.LeftControl;
            UnityEngine.Input.Press(KeyCode.LeftControl);
            // With the modifier held the click locks the cell and nothing is picked up; after
            // release the same click picks up the wood as usual.
            _gui.Click(_gui.m_playerGrid, new Vector2i(2, 2));
            Assert.Equal("2,2", Me.m_customData[DataKey]);
            Assert.Null(DragItem());

            UnityEngine.Input.Release(KeyCode.LeftControl);
            _gui.Click(_gui.m_playerGrid, new Vector2i(2, 2));
            Assert.Same(wood, DragItem());
        }

        [Fact]
        public void PlainClickContainerGridOrDraggingDoWhatTheGameDoes()
        {
            Open();
            var wood = Me.GetInventory().AddItem(Item("Wood", 5), 2, 2);
            var stone = Me.GetInventory().AddItem(Item("Stone", 5), 3, 2);
            UnityEngine.Input.Press(KeyCode.LeftControl);
            _gui.Click(_gui.m_playerGrid, new Vector2i(2, 2)); // LockModifierKey = None
            Assert.Same(wood, DragItem());

            TorviRexPlugin.SlotLockModifier.Value = KeyCode.LeftControl;
            // With the wood on the cursor, the modifier click at (3,2) is left to the game and
            // locks nothing.
            _gui.Click(_gui.m_playerGrid, new Vector2i(3, 2)); // while dragging
            Assert.False(Me.m_customData.ContainsKey(DataKey));

            _gui.Hide();
            Container chest = Chest(new Vector3(1, 0, 0), Item("Resin", 1));
            _gui.Show(chest);
            // Clicks in the container grid never lock anything; the chest's resin is picked up.
            _gui.Click(_gui.m_containerGrid, new Vector2i(0, 0));
            Assert.False(Me.m_customData.ContainsKey(DataKey));
            Assert.Equal("Resin", DragItem().m_shared.m_name);
        }

        private ItemDrop.ItemData DragItem()
            => (ItemDrop.ItemData)typeof(InventoryGui).GetField("m_dragItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_gui);

        [Fact]
        public void LocksAreSavedWithTheCharacter()
        {
            Open();
            ClickMouse(2, new Vector2i(3, 1));
            ClickMouse(2, new Vector2i(5, 2));
            Player again = new GameObject("Player").AddComponent<Player>();
            // A new player that shares only the custom data reports the same locks, so the lock
            // state lives entirely in that data.
            again.m_customData = Me.m_customData;
            Assert.True(SlotLocks.IsLocked(again, new Vector2i(3, 1)));
            Assert.True(SlotLocks.IsLocked(again, new Vector2i(5, 2)));
            Assert.False(SlotLocks.IsLocked(again, new Vector2i(1, 3)));
        }

        private Transform Cell(int x, int y) => _gui.m_playerGrid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == x && e.Position.y == y).transform;

        [Fact]
        public void LockedCellsAreMarkedOnTheGrid()
        {
            Open();
            ClickMouse(2, new Vector2i(3, 1));
            Engine.Frame();
            Transform tint = Cell(3, 1).Find("TorviRex_LockTint"), badge = Cell(3, 1).Find("TorviRex_LockBadge");
            Assert.True(tint.gameObject.activeSelf && badge.gameObject.activeSelf);
            Color c = tint.GetComponent<Image>().color, b = badge.GetComponent<Image>().color;
            // Tint and badge share one colour, with alpha 0.5 on the tint and 1 on the badge,
            // compared within 0.01 per channel.
            Assert.Equal((0.6f, 0.2f, 0.95f, 0.5f), (c.r, c.g, c.b, c.a), new Near());
            Assert.Equal((0.6f, 0.2f, 0.95f, 1f), (b.r, b.g, b.b, b.a), new Near());
            // A cell that was never locked has no marker objects at all, while a cell that is
            // unlocked again keeps them, hidden.
            Assert.Null(Cell(4, 1).Find("TorviRex_LockTint"));

            ClickMouse(2, new Vector2i(3, 1));
            Engine.Frame();
            Assert.False(tint.gameObject.activeSelf || badge.gameObject.activeSelf);

            ClickMouse(2, new Vector2i(3, 1));
            // Disabling the feature hides the markers even though the cell is locked again.
            TorviRexPlugin.SlotLockEnabled.Value = false;
            Engine.Frame();
            Assert.False(tint.gameObject.activeSelf || badge.gameObject.activeSelf);
        }

        [Fact]
        public void DepositLeavesALockedStack()
        {
            Open();
            Me.GetInventory().AddItem(Item("Wood", 30), 4, 1);
            Me.GetInventory().AddItem(Item("Wood", 20), 5, 1);
            Container chest = Chest(new Vector3(2, 0, 0), Item("Wood", 1));
            ClickMouse(2, new Vector2i(4, 1));
            // F6 deposits the unlocked stack of 20, so the chest holds 1 + 20 = 21, while the
            // locked 30 stays in its cell.
            Press(KeyCode.F6);
            Assert.Equal(21, chest.GetInventory().CountItems("Wood", -1, false));
            Assert.Equal(30, Me.GetInventory().GetItemAt(4, 1).m_stack);
        }
    }

    /// <summary>
    /// Compares four-float tuples within 0.01 per item; the constant hash leaves the comparison to
    /// Equals alone.
    /// </summary>
    internal class Near : System.Collections.Generic.IEqualityComparer<(float, float, float, float)>
    {
        private static bool Eq(float a, float b) => System.Math.Abs(a - b) < 0.01f;
        public bool Equals((float, float, float, float) a, (float, float, float, float) b)
            => Eq(a.Item1, b.Item1) && Eq(a.Item2, b.Item2) && Eq(a.Item3, b.Item3) && Eq(a.Item4, b.Item4);
        public int GetHashCode((float, float, float, float) v) => 0;
    }
}
