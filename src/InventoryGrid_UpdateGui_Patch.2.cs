/*
 * After InventoryGrid runs UpdateGui, this Harmony postfix walks the player grid's cells and shows
 * or hides two child images on each: a full-cell tint and an opaque corner badge. A cell is marked
 * only when ModEnabled and SlotLockEnabled are on, a local player exists, and SlotLocks.IsLocked
 * reports that cell's position. GetOrCreate builds each image the first time a locked cell needs
 * it and finds it again by name on later updates, so cells that were never locked get no extra
 * objects.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PelveZa
{
    // Tints inventory grid cells whose slot is locked.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        /// <summary>
        /// Accessor for the grid's private m_elements list, built once and reused on every update.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// These names are how GetOrCreate finds its earlier children again, so renaming them
        /// leaves images already built unmanaged.
        /// </summary>
        private const string OverlayName = "TorviRex_LockTint";
        private const string BadgeName = "TorviRex_LockBadge";

        private static void Postfix(InventoryGrid __instance)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the player's own grid is decorated; any other grid returns untouched.
            if (gui == null || __instance != gui.m_playerGrid)
            {
                return;
            }

            List<InventoryElement> elements = Elements(__instance);
            if (elements == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // When this is false, locked is false for every cell, so images already built are
            // hidden rather than left visible.
            bool active = TorviRexPlugin.ModEnabled.Value
                && TorviRexPlugin.SlotLockEnabled.Value
                && player != null;

            Color tint = TorviRexPlugin.SlotLockColor.Value;
            // Keeps the configured hue but forces alpha to 1, so a tint of (1, 0, 0, 0.3) still
            // gives a solid red badge.
            Color badgeColor = new Color(tint.r, tint.g, tint.b, 1f);

            foreach (InventoryElement element in elements)
            {
                if (element == null)
                {
                    continue;
                }

                bool locked = active && SlotLocks.IsLocked(player, element.Position);

                // Passing locked as needed means unlocked cells only hide existing images and
                // never create new ones.
                Image overlay = GetOrCreate(element.transform, OverlayName, locked, fullTint: true);
                if (overlay != null)
                {
                    overlay.gameObject.SetActive(locked);
                    if (locked)
                    {
                        overlay.color = tint;
                    }
                }

                Image badge = GetOrCreate(element.transform, BadgeName, locked, fullTint: false);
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

        // 'fullTint' = true fills the whole cell; false makes a small corner badge.
        private static Image GetOrCreate(Transform parent, string name, bool needed, bool fullTint)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                // May be null if a same-named child has no Image, which callers check before use.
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
                // Slight inset so the default tile border still shows around the tint.
                rect.offsetMin = new Vector2(2f, 2f);
                rect.offsetMax = new Vector2(-2f, -2f);
                // As the first sibling it draws behind the cell's other children.
                go.transform.SetAsFirstSibling();
            }
            else
            {
                // Small lock badge in the top-left corner.
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(9f, 9f);
                rect.anchoredPosition = new Vector2(3f, -3f);
                // As the last sibling it draws over the rest of the cell.
                go.transform.SetAsLastSibling();
            }

            Image image = go.GetComponent<Image>();
            // Keeps the images from taking pointer events meant for the cell underneath.
            image.raycastTarget = false;
            return image;
        }
    }
}
