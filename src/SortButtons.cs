/*
 * Adds two sort buttons to the inventory screen, one on the player panel and one on the container
 * panel, by cloning the game's take-all button. A Harmony postfix on InventoryGui.Show calls
 * Ensure every time the screen opens. Ensure creates any missing button once, shows or hides both
 * according to the enable settings, applies their configured offsets again and relabels them with
 * the current mode. The buttons are kept in static fields so later calls reuse them.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace PelveZa
{
    internal static class SortButtons
    {
        private const string PlayerButtonName = "TorviRex_SortPlayer";
        private const string ContainerButtonName = "TorviRex_SortContainer";

        /// <summary>
        /// Reads the private m_currentContainer field; OpenContainer returns null when no GUI
        /// instance exists.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        private static GameObject _playerButton;
        private static GameObject _containerButton;

        public static Container OpenContainer()
        {
            return InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null;
        }

        /// <summary>
        /// New buttons are made only while sorting is enabled, but existing buttons are still
        /// updated while it is disabled so that they get hidden. Without a take-all button there is
        /// nothing to clone, so the method stops.
        /// </summary>
        public static void Ensure(InventoryGui gui)
        {
            var enabled = TorviRexPlugin.ModEnabled.Value && TorviRexPlugin.SortEnabled.Value;
            if (gui == null || gui.m_takeAllButton == null)
            {
                return;
            }

            if (enabled && _playerButton == null && gui.m_player != null)
            {
                _playerButton = Create(gui, gui.m_player, PlayerButtonName, true);
            }
            if (enabled && _containerButton == null && gui.m_container != null)
            {
                _containerButton = Create(gui, gui.m_container, ContainerButtonName, false);
            }

            if (_playerButton != null)
            {
                _playerButton.SetActive(enabled);
                Place(_playerButton, true);
            }
            if (_containerButton != null)
            {
                _containerButton.SetActive(enabled);
                Place(_containerButton, false);
            }

            RefreshLabels();
        }

        private static GameObject Create(InventoryGui gui, RectTransform parent, string name, bool forPlayer)
        {
            var go = UnityEngine.Object.Instantiate(gui.m_takeAllButton.gameObject, parent, false);
            go.name = name;

            // The copied button still carries its Localize and UIGamePad components;
            // destroy those so they leave our label alone.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                var type = mb.GetType().Name;
                if (type == "Localize" || type == "UIGamePad")
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            var button = go.GetComponent<Button>();
            if (button != null)
            {
                // A new event drops the take-all action the clone carried over, and
                // SortButtonClick handles the clicks instead.
                button.onClick = new Button.ButtonClickedEvent();
                button.interactable = true;
            }

            var click = go.AddComponent<SortButtonClick>();
            click.ForPlayer = forPlayer;

            var rect = (RectTransform)go.transform;
            // The width is fixed at 140. The height stays the template's, or 32 if the template
            // has none.
            rect.sizeDelta = new Vector2(140f, rect.sizeDelta.y > 0f ? rect.sizeDelta.y : 32f);
            return go;
        }

        private static void Place(GameObject go, bool forPlayer)
        {
            var rect = (RectTransform)go.transform;
            // The anchor is the panel's top-right corner and the pivot is the button's
            // bottom-right, so an offset of (0,0) places the button just above the panel's
            // top-right corner.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0f);
            var offset = forPlayer
                ? new Vector2(TorviRexPlugin.SortPlayerOffsetX.Value, TorviRexPlugin.SortPlayerOffsetY.Value)
                : new Vector2(TorviRexPlugin.SortChestOffsetX.Value, TorviRexPlugin.SortChestOffsetY.Value);
            rect.anchoredPosition = offset;
        }

        public static void RefreshLabels()
        {
            // The label shows the enum name, for example "Sort: Weight".
            var label = "Sort: " + TorviRexPlugin.SortModeSetting.Value;
            SetLabel(_playerButton, label);
            SetLabel(_containerButton, label);
        }

        private static void SetLabel(GameObject go, string text)
        {
            if (go == null)
            {
                return;
            }
            var label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class InventoryGui_Show_SortButtons_Patch
    {
        /// <summary>
        /// Errors are logged once, so a failure here does not stop the inventory from opening.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                SortButtons.Ensure(__instance);
            }
            catch (Exception ex)
            {
                TorviRexPlugin.LogOnce("sortbuttons", "Creating sort buttons failed: " + ex);
            }
        }
    }
}
