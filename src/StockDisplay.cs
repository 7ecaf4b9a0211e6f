/*
 * Adds "have / stored / total" figures to each crafting or building requirement, running after the
 * game fills in a requirement slot. It reads the needed amount, counts the player's inventory and
 * the pooled storage from StorageStock, and formats the result. Inline mode rewrites the slot's
 * existing res_amount text in place. Line mode writes into a separate label cloned from res_amount
 * and hung below the slot. That label is found by a fixed object name, so it is created once per
 * slot and reused on every later refresh. A second patch hides it whenever the game hides the
 * slot.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelveZa
{
    /// <summary>
    /// Shows player inventory + nearby storage inside the crafting and build menus, next to each requirement.
    ///
    /// Either rewrites the existing res_amount text after Valheim fills it, or hangs a separate label
    /// below the requirement slot.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class InventoryGui_SetupRequirement_Patch
    {
        /// <summary>
        /// The same name is used to create the per-slot label and to find it again, so FindLabel
        /// relies on no other child of the slot carrying it.
        /// </summary>
        private const string LabelName = "TorviRex_Stock";

        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player,
            bool craft, int quality, int craftMultiplier, bool __result)
        {
            try
            {
                // __result is the original method's return value. When it is false, or any setting
                // or missing input rules display out, a leftover label is hidden and nothing else
                // runs.
                bool show = __result
                            && TorviRexPlugin.ModEnabled.Value
                            && TorviRexPlugin.StockEnabled.Value
                            && (craft || TorviRexPlugin.StockInBuildMenu.Value)
                            && elementRoot != null && req != null && req.m_resItem != null
                            && player != null;

                TMP_Text label = FindLabel(elementRoot);

                // Two display modes:
                //   LineBelowSlot - a second label under each vanilla slot (res_name_icon / res_amount)
                //   InSlotNumber  - merge the count into the existing res_amount text, no new lines at all
                bool useLabel = TorviRexPlugin.StockDisplay.Value == StockDisplayMode.LineBelowSlot;

                // A label left over from line mode is hidden in inline mode, so the two displays
                // never show at once.
                if (!show || !useLabel)
                {
                    if (label != null) { label.gameObject.SetActive(false); }
                }

                if (!show) { return; }

                // res_amount comes first - CreateLabel clones its font settings - and is always wanted.
                TMP_Text amountText = FindAmountText(elementRoot);

                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                // The need is read from the game's freshly written text before that text is
                // overwritten below, so it matches what the game itself shows.
                int reqAmount = ReadNeed(amountText, req, quality, craftMultiplier);
                int havePlayer = StorageStock.CountInInventory(player, itemName);
                int haveStorage = StorageStock.Get(itemName);
                int haveTotal = havePlayer + haveStorage;

                if (!useLabel)
                {
                    if (amountText != null)
                    {
                        // The format is applied to the game's own text on every call. Overflow
                        // lets a longer string spill past the slot box instead of being cut off.
                        amountText.text = Format(TorviRexPlugin.StockAmountFormat.Value, reqAmount, havePlayer, haveStorage, haveTotal);
                        amountText.overflowMode = TextOverflowModes.Overflow;
                    }
                    return;
                }
                // LineBelowSlot mode needs its own caption line.
                if (label == null)
                {
                    // This only happens on a slot's first display in line mode. Later calls find
                    // the label by name.
                    label = CreateLabel(elementRoot, amountText);
                }

                if (label == null) { return; }
                // Only the first label shown in the session triggers the dump.
                LogLayoutOnce(elementRoot);

                label.text = Format(TorviRexPlugin.StockFormat.Value, reqAmount, havePlayer, haveStorage, haveTotal);
                // Colour compares total with need. For example, need 4 and total 3 picks the short
                // colour, while total 4 picks the enough colour.
                label.color = haveTotal >= reqAmount
                    ? TorviRexPlugin.StockEnoughColor.Value
                    : TorviRexPlugin.StockShortColor.Value;
                label.fontSize = TorviRexPlugin.StockFontSize.Value;

                RectTransform rect = (RectTransform)label.transform;
                // Offsets are measured from the bottom-centre anchor set in CreateLabel. They are
                // reapplied on every call, so config changes show on the next refresh.
                rect.anchoredPosition = new Vector2(TorviRexPlugin.StockOffsetX.Value,
                                                    TorviRexPlugin.StockOffsetY.Value);

                if (!label.gameObject.activeSelf) { label.gameObject.SetActive(true); }
            }
            catch (Exception ex)
            {
                // The error is logged once under its key, and the menu keeps working without stock
                // text.
                TorviRexPlugin.LogOnce("stockui", "Crafting stock display error: " + ex);
            }
        }

        internal static TMP_Text FindLabel(Transform elementRoot)
        {
            if (elementRoot == null) { return null; }
            Transform t = elementRoot.Find(LabelName);
            return t != null ? t.GetComponent<TMP_Text>() : null;
        }

        private static TMP_Text FindAmountText(Transform elementRoot)
        {
            Transform t = elementRoot.Find("res_amount");
            return t != null ? t.GetComponent<TMP_Text>() : null;
        }

        /// <summary>
        /// Copies the vanilla "2/4" text so font, colors, outline all match without guessing.
        /// </summary>
        private static TMP_Text CreateLabel(Transform elementRoot, TMP_Text template)
        {
            GameObject go;
            if (template != null)
            {
                // Cloning under elementRoot with worldPositionStays false keeps the copy's layout
                // relative to the slot.
                go = UnityEngine.Object.Instantiate(template.gameObject, elementRoot, false);
                // Drop any child objects the template carried (tooltips etc.).
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.Destroy(go.transform.GetChild(i).gameObject);
                }
            }
            else
            {
                // Vanilla requirement slots always carry res_amount, but build the look ourselves just
                // in case an update renames it - a bare TMP_Text would match nothing in the build menu.
                go = ClockHud.CreateHudText(LabelName, elementRoot).gameObject;
            }

            go.name = LabelName;
            TMP_Text text = go.GetComponent<TMP_Text>();
            // If no TMP_Text ends up on the object, null is returned and the caller skips the
            // label for this call.
            if (text == null) { return null; }

            RectTransform rect = (RectTransform)go.transform;
            // Anchors at the slot's bottom centre with a top pivot, so the label's top edge meets
            // the slot's bottom edge before the offsets move it.
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);           // hangs just below the requirement slot
            rect.sizeDelta = new Vector2(120f, 40f);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;

            text.alignment = TextAlignmentOptions.Top;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            text.raycastTarget = false;
            text.enableAutoSizing = false;
            SetNoWrap(text);

            // Moving the label to the last sibling draws it above the slot's other children.
            rect.SetAsLastSibling();
            return text;
        }

        private static void SetNoWrap(TMP_Text text)
        {
            // TMP 4.0 replaced enableWordWrapping with textWrappingMode; support both, harmlessly.
            try
            {
                // The property is looked up by name at runtime, so one build works whichever of
                // the two wrapping properties the loaded TextMeshPro has.
                PropertyInfo modern = typeof(TMP_Text).GetProperty("textWrappingMode");
                if (modern != null && modern.PropertyType.IsEnum)
                {
                    modern.SetValue(text, Enum.ToObject(modern.PropertyType, 0), null); // 0 == NoWrap
                    return;
                }

                PropertyInfo legacy = typeof(TMP_Text).GetProperty("enableWordWrapping");
                if (legacy != null) { legacy.SetValue(text, false, null); }
            }
            catch
            {
                // Purely cosmetic.
            }
        }

        /// <summary>
        /// Prefers the plain number Valheim just wrote into res_amount; falls back to the recipe amount.
        /// </summary>
        private static int ReadNeed(TMP_Text amountText, Piece.Requirement req, int quality, int craftMultiplier)
        {
            // A '/' means the text is not a plain number, so the recipe amount is used instead.
            // For example, "<color=red>4</color>" strips to "4" and returns 4, while "2/4" falls
            // back to the recipe.
            if (amountText != null && amountText.text != null && amountText.text.IndexOf('/') < 0 &&
                int.TryParse(StripTags(amountText.text), NumberStyles.Integer, CultureInfo.InvariantCulture, out int shown))
            {
                return shown;
            }
            // A multiplier below 1 counts as 1. For example, a recipe amount of 2 with multiplier
            // 3 gives 6.
            return req.GetAmount(quality) * Math.Max(1, craftMultiplier);
        }

        private static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) { return s; }

            StringBuilder sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (char ch in s)
            {
                // Drops everything from '<' through '>' and keeps the rest, so an unclosed '<'
                // drops the remainder of the string. The result is trimmed.
                if (ch == '<') { inTag = true; }
                else if (ch == '>') { inTag = false; }
                else if (!inTag) { sb.Append(ch); }
            }
            return sb.ToString().Trim();
        }

        private static string Format(string template, int need, int have, int stored, int total)
        {
            if (string.IsNullOrEmpty(template)) { return string.Empty; }
            // A literal \n in the config becomes a real newline first. {missing} never goes
            // negative: need 4 with total 1 gives 3, and need 4 with total 6 gives 0. Any other
            // braces stay as typed.
            return template
                .Replace("\\n", "\n")
                .Replace("{need}", need.ToString())
                .Replace("{have}", have.ToString())
                .Replace("{stored}", stored.ToString())
                .Replace("{total}", total.ToString())
                .Replace("{missing}", Math.Max(0, need - total).ToString());
        }

        private static bool _loggedLayout;

        /// <summary>
        /// One-shot dump of the requirement slot hierarchy, so panels that clip the new row can be
        /// adjusted from a player's log instead of a guess.
        /// </summary>
        private static void LogLayoutOnce(Transform elementRoot)
        {
            // The flag is static, so the dump runs at most once per session.
            if (_loggedLayout) { return; }
            _loggedLayout = true;
            try
            {
                StringBuilder sb = new StringBuilder("Requirement slot layout: ");
                sb.Append(Path(elementRoot));
                RectTransform self = elementRoot as RectTransform;
                if (self != null) { sb.Append(" size=").Append(self.rect.size); }

                for (int i = 0; i < elementRoot.childCount; i++)
                {
                    Transform child = elementRoot.GetChild(i);
                    RectTransform rt = child as RectTransform;
                    sb.Append(" | ").Append(child.name);
                    if (rt != null) { sb.Append(" pos=").Append(rt.anchoredPosition).Append(" size=").Append(rt.rect.size); }
                }
                TorviRexPlugin.Log(sb.ToString());
            }
            catch { }
        }

        private static string Path(Transform t)
        {
            string s = t.name;
            int guard = 0;
            // Walks up at most four parents, so the logged path holds up to five names and ends at
            // the slot.
            while (t.parent != null && guard++ < 4) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }
    }

    /// <summary>
    /// Hides the stock label when Valheim hides its requirement slot.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "HideRequirement")]
    internal static class InventoryGui_HideRequirement_Patch
    {
        private static void Postfix(Transform elementRoot)
        {
            // Only the line-mode label is touched here; inline text lives in res_amount itself.
            TMP_Text label = InventoryGui_SetupRequirement_Patch.FindLabel(elementRoot);
            if (label != null) { label.gameObject.SetActive(false); }
        }
    }
}
