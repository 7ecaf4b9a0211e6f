using System;
using System.Reflection;
using HarmonyLib;

namespace PelveZa
{
    using ReflectionMethod = System.Reflection.MethodInfo;

    /// <summary>
    /// Ask other installed mods whether a grid position is one of their own special slots (EAQS quick/equipment
    /// boxes) - without them installed everything is a normal inventory slot
    /// </summary>
    internal static class ModCompat
    {
        private static bool _resolved;
        private static ReflectionMethod _eaqsIsSlotCell;

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                Type api = AccessTools.TypeByName("EquipmentAndQuickSlots.API");
                if (api != null)
                    _eaqsIsSlotCell = AccessTools.Method(api, "IsSlotCell",
                        new System.Type[] { typeof(int), typeof(int), typeof(string).MakeByRefType() });
                if (_eaqsIsSlotCell != null)
                    TorviRexPlugin.Log("Equipment and Quick Slots detected: its slots will be skipped.");
            }
            catch (Exception ex)
            {
                TorviRexPlugin.Log("EAQS compatibility lookup failed: " + ex.Message);
                _eaqsIsSlotCell = null;
            }
        }

        /// <summary>True if some installed mod reserves this inventory slot - never deposit or lock those</summary>
        public static bool IsSpecialSlot(Vector2i pos)
        {
            Resolve();
            if (_eaqsIsSlotCell != null)
            {
                try
                {
                    object[] args = new object[] { pos.x, pos.y, null };
                    return (bool)_eaqsIsSlotCell.Invoke(null, args);
                }
                catch { return false; }
            }
            return false;
        }
    }
}
