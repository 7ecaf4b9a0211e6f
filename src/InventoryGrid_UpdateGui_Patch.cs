/*
 * Marks locked slots in the player's inventory grid after each UI refresh. The postfix walks the
 * grid's private element list and asks SlotLocks whether each position is locked for the local
 * player. It then shows or hides a full-cell tint and a corner badge, creating each image only the
 * first time it is needed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelveZa
{
    // Visual only: after the vanilla UI refresh, tint each locked player inventory slot
    // and show a small badge in its top-left corner.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        private const string OverlayName = "TorviRex_LockTint";
        private const string BadgeName = "TorviRex_LockBadge";
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        private static void Postfix(InventoryGrid __instance)
        {
            InventoryGui ui = InventoryGui.instance;
            // Only the player's own grid is marked; other grids are skipped.
            if (ui == null || __instance != ui.m_playerGrid)
            {
                return;
            }

            List<InventoryElement> elements = Elements(__instance);
            if (elements == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // With the mod or locking off, or no local player, every slot counts as unlocked,
            // which hides markers made earlier.
            bool active = TorviRexPlugin.ModEnabled.Value && TorviRexPlugin.SlotLockEnabled.Value && player != null;
            Color baseColor = TorviRexPlugin.SlotLockColor.Value;
            // The badge is the configured colour at full opacity while the tint keeps the
            // configured alpha: (1, 0, 0, 0.3) gives a 30% red wash and a solid red badge.
            Color badgeColor = new Color(baseColor.r, baseColor.g, baseColor.b, 1f);
            foreach (InventoryElement element in elements)
            {
                if (element == null)
                {
                    continue;
                }

                bool locked = active && SlotLocks.IsLocked(player, element.Position);

                Image tint = GetOrCreate(element.transform, OverlayName, locked, true);
                // Null when the slot is unlocked and never had a tint.
                if (tint != null)
                {
                    tint.gameObject.SetActive(locked);
                    if (locked)
                    {
                        tint.color = baseColor;
                    }
                }

                Image badge = GetOrCreate(element.transform, BadgeName, locked, false);
                if (badge != null)
                {
                    badge.gameObject.SetActive(locked);
                    if (locked)
                    {
                        badge.color = badgeColor;
                    }
                }
            }
        }

        private static Image GetOrCreate(Transform parent, string name, bool needed, bool fullTint)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                return existing.GetComponent<Image>();
            }

            if (!needed)
            {
                return null;
            }

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            if (fullTint)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // Fills the cell inset by 2 units per side; as first sibling it draws beneath the
                // slot's other children.
                rect.offsetMin = new Vector2(2f, 2f);
                rect.offsetMax = new Vector2(-2f, -2f);
                rect.SetAsFirstSibling();
            }
            else
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                // A 9 by 9 square pinned 3 units in from the top-left corner, drawn above the
                // other children as last sibling.
                rect.sizeDelta = new Vector2(9f, 9f);
                rect.anchoredPosition = new Vector2(3f, -3f);
                rect.SetAsLastSibling();
            }

            Image img = go.GetComponent<Image>();
            // Clicks pass through the markers to the slot itself.
            img.raycastTarget = false;
            return img;
        }
    }
}
