/*
 * Toggles inventory slot locks from two inputs. Poll checks a configured extra mouse button over
 * the hovered player-grid slot, and the OnSelectedItem prefix catches a normal slot click made
 * while a modifier key is held. Both skip slots that ModCompat reports as special, and both pass
 * the position to SlotLocks.Toggle.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    internal static class SlotLockInput
    {
        /// <summary>
        /// Resolved once by reflection. It is null if the method isn't found, and Poll then does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo GetHoveredElement
            = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");

        /// <summary>
        /// While the inventory is open, a press of the configured mouse button
        /// over a player inventory slot locks or unlocks that slot.
        /// </summary>
        public static void Poll(Player player)
        {
            if (!TorviRexPlugin.SlotLockEnabled.Value) return;

            int button;
            switch (TorviRexPlugin.SlotLockClick.Value)
            {
                // These are Unity mouse button numbers: 2 is the middle button, 3 and 4 are the
                // side buttons. Any other setting leaves Poll idle.
                case LockClick.MiddleClick: button = 2; break;
                case LockClick.Mouse4: button = 3; break;
                case LockClick.Mouse5: button = 4; break;
                default: return;
            }
            if (!InventoryGui.IsVisible()) return;
            // True only on the frame of the press, so holding the button toggles just once.
            if (!ZInput.GetMouseButtonDown(button)) return;

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_playerGrid == null || GetHoveredElement == null) return;
            // Only the player grid is asked, so container slots are never locked this way.
            InventoryElement element = GetHoveredElement.Invoke(gui.m_playerGrid, null) as InventoryElement;
            if (element == null) return;
            if (ModCompat.IsSpecialSlot(element.Position)) return;

            SlotLocks.Toggle(player, element.Position);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class InventoryGui_OnSelectedItem_Patch
    {
        /// <summary>
        /// A field accessor for the item currently being dragged.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> GuiDragItem
            = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        /// <summary>
        /// Clicking a player inventory slot while holding the slot-lock modifier
        /// toggles its lock instead of picking its item up.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.SlotLockEnabled.Value) return true;
            if (grid == null || grid != __instance.m_playerGrid) return true;
            // While an item is being dragged, the click goes to the original handler so the drop
            // still happens.
            if (GuiDragItem(__instance) != null) return true;
            // KeyCode.None turns the modifier-click path off entirely.
            if (TorviRexPlugin.SlotLockModifier.Value == KeyCode.None) return true;
            if (!ZInput.GetKey(TorviRexPlugin.SlotLockModifier.Value, false)) return true;
            if (ModCompat.IsSpecialSlot(pos)) return true;

            Player player = Player.m_localPlayer;
            if (player == null) return true;

            SlotLocks.Toggle(player, pos);
            // Returning false makes Harmony skip the original method for this click.
            return false;
        }
    }
}
