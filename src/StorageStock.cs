/*
 * Keeps a cached pool of item counts summed across nearby storage containers and keyed by each
 * item's shared name, and separately counts the player's own inventory. Get rebuilds the pool only
 * when the refresh interval has passed since the last scan, so every requirement row in one menu
 * refresh shares a single scan. Invalidate forces the next Get to rebuild. Rescan skips containers
 * that are out of range, have no valid network view or inventory, or belong to a tombstone, and
 * optionally skips containers the player may not open, then sums every stack that is left.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    /// <summary>
    /// "What you have, anywhere" - pools every item held in nearby storage containers. This is what lets
    /// a crafting row read "mead base 3 / 4".
    ///
    /// Rebuilt at most once per refresh interval rather than on every requirement row.
    /// </summary>
    internal static class StorageStock
    {
        /// <summary>
        /// Private game members resolved once through Harmony. If CheckAccess cannot be resolved,
        /// the access test is skipped and the container still counts.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly MethodInfo ContainerCheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        /// <summary>
        /// Maps item name to total stack count across all counted containers. It is cleared at the
        /// start of every rescan, so results from two scans never mix.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static int _containersCounted;

        /// <summary>Containers included in the current pool; 0 means nothing nearby is accessible.</summary>
        public static int ContainersCounted => _containersCounted;

        public static int Get(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) { return 0; }

            // The interval is clamped to at least 0.25 seconds, so a setting of 0.1 or 0 behaves
            // as 0.25 instead of rescanning on every row.
            float refresh = Mathf.Max(0.25f, TorviRexPlugin.StockRefreshSeconds.Value);
            // _lastScan starts at -999, so the very first call always scans.
            if (Time.unscaledTime - _lastScan >= refresh) { Rescan(); }

            return Counts.TryGetValue(itemName, out int count) ? count : 0;
        }

        /// <summary>
        /// Pushing the timestamp far into the past makes the next Get rescan whatever the interval
        /// is. The depositor calls this after moving items.
        /// </summary>
        public static void Invalidate() => _lastScan = -999f;

        private static float _lastScan = -999f;

        private static void Rescan()
        {
            _lastScan = Time.unscaledTime; // set up front so a bad scan is not retried every frame
            Counts.Clear();
            _containersCounted = 0;

            Player local = Player.m_localPlayer;
            // With no local player the pool stays empty and ContainersCounted stays 0 until the
            // next interval.
            if (local == null)
            {
                return;
            }

            Vector3 playerPos = local.transform.position;
            float radius = TorviRexPlugin.StockRadius.Value;
            bool onlyAccessible = TorviRexPlugin.StockOnlyAccessible.Value;
            long playerId = local.GetPlayerID();

            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                try
                {
                    if (container == null || !container.isActiveAndEnabled) { continue; }

                    // A radius of zero or less turns the distance limit off, so every loaded
                    // container is considered.
                    if (radius > 0f && Vector3.Distance(playerPos, container.transform.position) > radius)
                        continue;

                    ZNetView nview = ContainerNView(container);
                    if (nview == null || !nview.IsValid()) { continue; }

                    Inventory inventory = container.GetInventory();
                    if (inventory == null) { continue; }

                    // Tombstones hold the player's gear and carry no ownership, so they are never pooled.
                    if (container.GetComponentInParent<TombStone>() != null) { continue; }

                    // With this option off, locked and warded containers are pooled as well.
                    if (onlyAccessible)
                    {
                        if (ContainerCheckAccess != null &&
                            !(bool)ContainerCheckAccess.Invoke(container, new object[] { playerId }))
                            continue;

                        // The ward check applies only to containers flagged to respect guard
                        // stones.
                        if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                            continue;
                    }

                    // A container counts once it passes every filter, even if its inventory is
                    // empty.
                    _containersCounted++;

                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (item == null || item.m_shared == null) { continue; }
                        string name = item.m_shared.m_name;
                        // For a new name TryGetValue leaves c at 0, so the first stack creates the
                        // entry. For example, stacks of 3 and 5 in two chests sum to 8.
                        Counts.TryGetValue(name, out int c);
                        Counts[name] = c + item.m_stack;
                    }
                }
                catch (Exception ex)
                {
                    // Never let stock bookkeeping break the menu.
                    TorviRexPlugin.LogOnce("stockscan", "Storage scan skipped a container: " + ex.Message);
                }
            }
        }

        /// <summary>Counts one item name across the player's own inventory (hotbar + backpack).</summary>
        public static int CountInInventory(Player player, string itemName)
        {
            if (player == null) { return 0; }
            Inventory inv = player.GetInventory();
            if (inv == null) { return 0; }

            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Matches on the exact shared name only, so stacks of every quality add together.
                if (item != null && item.m_shared != null && item.m_shared.m_name == itemName)
                    count += item.m_stack;
            }
            return count;
        }
    }
}
