/*
 * Asks another add-on, if it is loaded, whether a player-inventory cell belongs to it. Its API
 * method is found by reflection on first use, and the outcome, found or not, is kept for the rest
 * of the session. The sorter calls IsSpecialSlot for every cell it considers.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace PelveZa
{
    /// <summary>
    /// Protect other mods' inventory UI. Today: Equipment and Quick Slots (EAQS) adds its
    /// own slots to the player inventory grid, so our sorter must leave those slots untouched.
    /// </summary>
    internal static class ModCompat
    {
        private static bool _resolved;
        private static MethodInfo _eaqsIsSlotCell;

        /// <summary>
        /// _resolved is set before the lookup, so a lookup that fails is never tried again.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            _resolved = true;
            try
            {
                var eaqs = AccessTools.TypeByName("EquipmentAndQuickSlots.API");
                if (eaqs != null)
                {
                    _eaqsIsSlotCell = AccessTools.Method(
                        eaqs,
                        "IsSlotCell",
                        new Type[] { typeof(int), typeof(int), typeof(string).MakeByRefType() });
                }
                if (_eaqsIsSlotCell != null)
                {
                    TorviRexPlugin.Log("Equipment and Quick Slots detected: its slots will be skipped.");
                }
            }
            catch (Exception ex)
            {
                TorviRexPlugin.Log("EAQS compatibility lookup failed: " + ex.Message);
                _eaqsIsSlotCell = null;
            }
        }

        public static bool IsSpecialSlot(Vector2i pos)
        {
            Resolve();
            if (_eaqsIsSlotCell == null)
            {
                return false;
            }
            try
            {
                // The third element receives the method's out string, which is not read.
                var args = new object[] { pos.x, pos.y, null };
                return (bool)_eaqsIsSlotCell.Invoke(null, args);
            }
            catch
            {
                // If the call fails, the cell is treated as an ordinary cell and sorting goes on.
                return false;
            }
        }
    }
}
