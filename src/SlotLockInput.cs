using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    using ReflectionMethod = System.Reflection.MethodInfo;

    /// <summary>The configured mouse button (or modifier + left-click) on an inventory slot toggles its lock</summary>
    internal static class SlotLockInput
    {
        private static readonly ReflectionMethod GetHoveredElement =
            AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");

        public static void Poll(Player player)
        {
            if (!TorviRexPlugin.SlotLockEnabled.Value) return;
            int mouseButton;
            switch (TorviRexPlugin.SlotLockClick.Value)
            {
                case LockClick.MiddleClick: mouseButton = 2; break;
                case LockClick.Mouse4: mouseButton = 3; break;
                case LockClick.Mouse5: mouseButton = 4; break;
                default: return; // Disabled = that input is off
            }
            if (!InventoryGui.IsVisible()) return;
            if (!ZInput.GetMouseButtonDown(mouseButton)) return;

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_playerGrid == null || GetHoveredElement == null) return;

            InventoryElement element = GetHoveredElement.Invoke(gui.m_playerGrid, null) as InventoryElement;
            if (element == null) return; // cursor is not over a slot
            if (ModCompat.IsSpecialSlot(element.Position)) return; // e.g. Equipment and Quick Slots (EAQS) slots

            SlotLocks.Toggle(player, element.Position);
        }
    }

    /// <summary>
    /// While the inventory is open, left-click equips / uses the item under the cursor. With the optional lock
    /// modifier held, left-click on a slot locks it instead (same result as the lock mouse button)
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class InventoryGui_OnSelectedItem_Patch
    {
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> GuiDragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.SlotLockEnabled.Value) return true;
            if (grid == null || grid != __instance.m_playerGrid) return true; // only own inventory
            if (GuiDragItem(__instance) != null) return true; // an item is being dragged - keep native
            if (TorviRexPlugin.SlotLockModifier.Value == KeyCode.None) return true;

            if (!ZInput.GetKey(TorviRexPlugin.SlotLockModifier.Value)) return true;
            if (ModCompat.IsSpecialSlot(pos)) return true; // e.g. Equipment and Quick Slots (EAQS) slots

            Player player = Player.m_localPlayer;
            if (player == null) return true;

            SlotLocks.Toggle(player, pos);
            return false;
        }
    }
}
