/*
 * Wires the customizers into the game through Harmony postfixes and drives the world-space name
 * tags. Ships and banner pieces get their customizer components when they wake. Steering a ship
 * can write the favorite sail URL through ShipCustomizer.SetSailUrl, and the steering hover text
 * gains the name from ShipCustomizer.ShipName. ShipNameTags keeps a pool of TextMeshPro labels
 * under the HUD root and refreshes its list of named ships once a second. On each Tick it places
 * labels at the screen position of a point above each ship in range.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelveZa
{
    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class Ship_Awake_Customizer_Patch
    {
        private static void Postfix(Ship __instance)
        {
            // Checked first so that an existing component is never duplicated.
            if (__instance.GetComponent<ShipCustomizer>() == null)
                __instance.gameObject.AddComponent<ShipCustomizer>();
        }
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class Piece_Awake_Banner_Patch
    {
        private static void Postfix(Piece __instance)
        {
            // Only pieces in the Banner comfort group qualify, and those without a ZNetView are
            // skipped.
            if (__instance.m_comfortGroup != Piece.ComfortGroup.Banner) return;
            if (__instance.GetComponent<ZNetView>() == null) return;
            if (__instance.GetComponent<BannerCustomizer>() == null)
                __instance.gameObject.AddComponent<BannerCustomizer>();
        }
    }

    // When you start steering a ship, puts the favorite sail image on it,
    // unless the ship already shows that image.
    [HarmonyPatch(typeof(ShipControlls), "Interact")]
    internal static class ShipControlls_Interact_Favorite_Patch
    {
        private static void Postfix(ShipControlls __instance, Humanoid character, bool repeat, bool __result)
        {
            try
            {
                // Acts only after an interaction that succeeded, never on repeat calls while it is
                // held, and only for the local player.
                if (!__result || repeat || character == null || character != Player.m_localPlayer) return;
                if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.ApplyFavoriteWhenSteering.Value) return;

                // A null setting counts as empty, and whitespace is trimmed, so a blank setting
                // does nothing.
                string fav = (TorviRexPlugin.FavoriteSailUrl.Value ?? "").Trim();
                if (fav.Length == 0) return;

                // Uses the controls' own ship reference, falling back to a Ship among the parents
                // when it isn't set.
                Ship ship = __instance.m_ship != null ? __instance.m_ship : __instance.GetComponentInParent<Ship>();
                ShipCustomizer custom = ship != null ? ship.GetComponent<ShipCustomizer>() : null;
                if (custom == null) return;

                // The write is skipped when the ship already stores this exact URL, so steering
                // again doesn't rewrite the value or the setter's name.
                if (ShipData.Get(ship.GetComponent<ZNetView>(), ShipData.ImageUrlKey) == fav) return;
                custom.SetSailUrl(fav);
            }
            catch (Exception ex)
            {
                // LogOnce takes a key, so a recurring failure is logged once instead of on every
                // interaction.
                TorviRexPlugin.LogOnce("favoritesail", "Favorite sail failed: " + ex.Message);
            }
        }
    }

    // First line of the steering hover text: the ship's name in bold.
    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    internal static class ShipControlls_GetHoverText_Name_Patch
    {
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.ShipNamesEnabled.Value) return;
            Ship ship = __instance.m_ship != null ? __instance.m_ship : __instance.GetComponentInParent<Ship>();
            ShipCustomizer custom = ship != null ? ship.GetComponent<ShipCustomizer>() : null;
            if (custom == null) return;
            string name = custom.ShipName;
            if (name.Length == 0) return;
            // For example, the name Wave and original text "[E] Use" give Wave in bold on its own
            // line above "[E] Use".
            __result = "<b>" + name + "</b>\n" + __result;
        }
    }

    /// <summary>
    /// World-space ship name tags: one HUD label per named ship out to a distance,
    /// re-projected every frame. The ship list rescans once a second (finding
    /// every ship in the scene each frame would be wasteful).
    /// </summary>
    internal static class ShipNameTags
    {
        private static readonly List<ShipCustomizer> Ships = new List<ShipCustomizer>();
        private static readonly List<TextMeshProUGUI> Labels = new List<TextMeshProUGUI>();

        private const float RescanEvery = 1f;
        /// <summary>
        /// The next unscaled time a rescan is due. It starts at 0, so the first Tick scans.
        /// </summary>
        private static float _nextScan;

        public static void Tick()
        {
            try
            {
                // Any disabled setting, or a missing HUD or player, hides every pooled label
                // rather than leaving stale ones on screen.
                if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.ShipNamesEnabled.Value
                    || !TorviRexPlugin.ShowShipNameTags.Value
                    || Hud.instance == null || Hud.instance.m_rootObject == null
                    || Player.m_localPlayer == null)
                {
                    HideFrom(0);
                    return;
                }

                // Unscaled time keeps the rescan going even when game time is slowed or paused.
                if (Time.unscaledTime >= _nextScan)
                {
                    _nextScan = Time.unscaledTime + RescanEvery;
                    Ships.Clear();
                    foreach (ShipCustomizer sc in UnityEngine.Object.FindObjectsByType<ShipCustomizer>(FindObjectsSortMode.None))
                    {
                        // Only ships that are named at scan time are kept, so a newly named ship
                        // appears at the next scan, within about a second.
                        if (sc != null && sc.ShipName.Length > 0) Ships.Add(sc);
                    }
                }

                Camera cam = Utils.GetMainCamera();
                RectTransform parent = Hud.instance.m_rootObject.transform as RectTransform;
                Canvas canvas = Hud.instance.m_rootObject.GetComponentInParent<Canvas>();
                if (cam == null || parent == null || canvas == null)
                {
                    HideFrom(0);
                    return;
                }
                // RectTransformUtility expects a null camera for an overlay canvas and the
                // canvas's camera otherwise.
                Camera eventCam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                float range = TorviRexPlugin.ShipNameTagDistance.Value;
                Vector3 playerPos = Player.m_localPlayer.transform.position;

                int used = 0;
                foreach (ShipCustomizer sc in Ships)
                {
                    // Unity's null check catches ships destroyed since the last scan. The name is
                    // read again because it can be cleared between scans.
                    if (sc == null) continue;
                    string name = sc.ShipName;
                    if (name.Length == 0) continue;
                    if (Vector3.Distance(playerPos, sc.transform.position) > range) continue;

                    Vector3 anchor = sc.transform.position + Vector3.up * TorviRexPlugin.ShipNameTagHeight.Value;
                    Vector3 screenPos = cam.WorldToScreenPoint(anchor);
                    // A non-positive depth means the point is behind the camera, where the
                    // projected x and y would be mirrored.
                    if (screenPos.z <= 0f) continue;
                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,
                            new Vector2(screenPos.x, screenPos.y), eventCam, out Vector2 localPos)) continue;

                    // used counts the labels shown this frame, and each shown ship takes the next
                    // pooled label.
                    TextMeshProUGUI label = GetLabel(used++, parent);
                    label.text = name;
                    label.fontSize = TorviRexPlugin.ShipNameTagFontSize.Value;
                    label.color = TorviRexPlugin.ShipNameTagColor.Value;
                    label.rectTransform.anchoredPosition = localPos;
                    if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
                }
                // For example, with five labels pooled and two ships shown, labels 0 and 1 are
                // used and labels 2 to 4 are hidden.
                HideFrom(used);
            }
            catch (Exception ex)
            {
                TorviRexPlugin.LogOnce("shiptags", "Ship name tag error: " + ex.Message);
            }
        }

        private static TextMeshProUGUI GetLabel(int index, RectTransform parent)
        {
            // Grows the pool up to index, and also replaces a pooled label that Unity reports as
            // destroyed.
            while (Labels.Count <= index || Labels[index] == null)
            {
                TextMeshProUGUI label = ClockHud.CreateHudText("TorviRex_ShipName", parent);
                GameObject go = label.gameObject;
                RectTransform rt = go.transform as RectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // The pivot sits at bottom center and the text is bottom-aligned, so the name
                // rises above the projected point.
                rt.pivot = new Vector2(0.5f, 0f);
                rt.sizeDelta = new Vector2(500f, 50f);
                label.alignment = TextAlignmentOptions.Bottom;
                label.raycastTarget = false;
                label.enableAutoSizing = false;
                label.overflowMode = TextOverflowModes.Overflow;
                label.fontStyle = FontStyles.Bold;
                // Created hidden; Tick sets its text and position before activating it.
                go.SetActive(false);
                if (Labels.Count <= index) Labels.Add(label);
                else Labels[index] = label;
            }
            return Labels[index];
        }

        private static void HideFrom(int index)
        {
            for (int i = index; i < Labels.Count; i++)
            {
                if (Labels[i] != null && Labels[i].gameObject.activeSelf)
                    Labels[i].gameObject.SetActive(false);
            }
        }
    }
}
