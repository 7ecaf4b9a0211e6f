/*
 * Moves items from the player's inventory into nearby containers that already hold an item of the
 * same name. DepositNearby collects usable containers sorted nearest first, snapshots the
 * inventory, and filters each slot through the keep rules. For each slot it walks the containers
 * and claims network ownership before MoveInto tops up matching partial stacks and then fills
 * empty cells. Any successful move invalidates the storage-stock cache so the menus show fresh
 * counts, and the totals feed the tiered centre message and the top-left summary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelveZa
{
    /// <summary>
    /// The deposit walk.
    /// </summary>
    internal static class Depositor
    {
        /// <summary>
        /// Private game members resolved once through Harmony. If CheckAccess cannot be resolved,
        /// the access test is skipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> GuiCurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> GuiDragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly MethodInfo ContainerCheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });

        /// <summary>Moves every eligible slot into nearby storage.</summary>
        public static void DepositNearby(Player player)
        {
            // player must not be null; it is used here without a check.
            Inventory inventory = player.GetInventory();
            if (inventory == null) { return; }

            List<Container> containers = FindContainers(player);
            if (containers.Count == 0)
            {
                // Both counts are passed as zero, so {items} and {containers} read 0.
                Notify(player, TorviRexPlugin.NoContainersMessage.Value, 0, 0);
                return;
            }

            // Never move the stack the player is mid-drag on; the engine owns it until it is released.
            ItemDrop.ItemData dragItem = InventoryGui.instance != null
                ? GuiDragItem(InventoryGui.instance) : null;

            HashSet<long> locked = SlotLocks.GetLocks(player);

            // Snapshot first - MoveItemToThis mutates the inventory's item list underneath us.
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>(inventory.GetAllItems());

            int moved = 0;
            // Uses a set, so a container filled from several slots counts once in {containers}.
            HashSet<Container> touched = new HashSet<Container>();

            foreach (ItemDrop.ItemData item in snapshot)
            {
                if (!ShouldDeposit(item, dragItem, locked)) { continue; }

                // Nearest-first order means the closest matching container receives items before
                // farther ones.
                foreach (Container host in containers)
                {
                    // A MoveInto on an earlier container can have emptied this slot already.
                    if (!inventory.ContainsItem(item)) { break; }

                    Inventory storage = host.GetInventory();
                    // Only containers already holding an item of that name receive it; a container
                    // holding other items is passed over.
                    if (!storage.ContainsItemByName(item.m_shared.m_name)) { continue; }

                    // Only write into a container whose ownership this client holds; skip rather than
                    // scribble over another player's storage out from under them.
                    if (!EnsureOwnership(host)) { continue; }

                    // Returns the units actually moved, which can be fewer than the stack when the
                    // target fills up.
                    int amount = MoveInto(inventory, storage, item);
                    if (amount <= 0) { continue; }

                    moved += amount;
                    touched.Add(host);
                }
            }

            if (moved > 0)
            {
                StorageStock.Invalidate();

                // Tiered center-screen extra: the heaviest tier whose item floor the haul cleared.
                if (TorviRexPlugin.CenterMessageEnabled.Value)
                {
                    string tier = PickTier(moved);
                    if (!string.IsNullOrEmpty(tier))
                        player.Message(MessageHud.MessageType.Center, Format(tier, moved, touched.Count));
                }

                // The top-left summary comes after the centre message, and each has its own
                // switch.
                Notify(player, TorviRexPlugin.SummaryMessage.Value, moved, touched.Count);
            }
            else
            {
                Notify(player, TorviRexPlugin.NothingToDepositMessage.Value, 0, 0);
            }
        }

        /// <summary>Gear, favourites, and anything the player chose to keep.</summary>
        private static bool ShouldDeposit(ItemDrop.ItemData item, ItemDrop.ItemData dragItem, HashSet<long> lockedSlots)
        {
            if (item == null || item.m_shared == null) { return false; }
            if (ReferenceEquals(item, dragItem)) { return false; }

            // Equipped items stay only while this setting is on.
            if (TorviRexPlugin.IgnoreEquipped.Value && item.m_equipped) { return false; }

            // m_gridPos.y is the hotbar row; pack slots run 1..3, which matches the "rows 2-4" wording.
            if (TorviRexPlugin.IgnoreHotbar.Value && item.m_gridPos.y == 0) { return false; }

            if (TorviRexPlugin.IgnoreAmmo.Value && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
                return false;

            // Special slots are kept regardless of any setting.
            if (ModCompat.IsSpecialSlot(item.m_gridPos))
                return false;

            if (TorviRexPlugin.SlotLockEnabled.Value && lockedSlots.Contains(SlotLocks.Key(item.m_gridPos)))
                return false;

            // A max stack size of 1 or less marks single items such as gear, which stay unless the
            // setting allows them.
            if (!TorviRexPlugin.DepositNonStackables.Value && item.m_shared.m_maxStackSize <= 1)
                return false;

            return true;
        }

        // ── Finding storage ──────────────────────────────────────────────────────

        private static List<Container> FindContainers(Player player)
        {
            // The radius is applied as given, so zero or less keeps only containers at the
            // player's exact position.
            float radius = TorviRexPlugin.Radius.Value;
            Vector3 playerPos = player.transform.position;
            long playerId = player.GetPlayerID();

            // The container the player has open is in use by them, so it still counts as a target.
            Container current = InventoryGui.instance != null ? GuiCurrentContainer(InventoryGui.instance) : null;

            List<KeyValuePair<float, Container>> ranked = new List<KeyValuePair<float, Container>>();

            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container == null || !container.isActiveAndEnabled) { continue; }

                float dist = Vector3.Distance(playerPos, container.transform.position);
                if (dist > radius) { continue; }

                ZNetView nview = ContainerNView(container);
                if (nview == null || !nview.IsValid()) { continue; }
                if (container.GetInventory() == null) { continue; }

                // Tombstones hold the player's gear and carry no ownership - never pour into one.
                if (container.GetComponentInParent<TombStone>() != null) { continue; }
                // A container that is in use is skipped unless it is the one this player has open.
                if (container.IsInUse() && container != current) { continue; }

                if (ContainerCheckAccess != null &&
                    !(bool)ContainerCheckAccess.Invoke(container, new object[] { playerId }))
                    continue;

                if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                    continue;

                ranked.Add(new KeyValuePair<float, Container>(dist, container));
            }

            // Sorts by distance ascending, which sets the fill order in DepositNearby.
            ranked.Sort((a, b) => a.Key.CompareTo(b.Key));

            List<Container> nearest = new List<Container>(ranked.Count);
            foreach (KeyValuePair<float, Container> pair in ranked)
                nearest.Add(pair.Value);

            return nearest;
        }

        private static bool EnsureOwnership(Container c)
        {
            ZNetView nview = ContainerNView(c);
            if (nview == null || !nview.IsValid()) { return false; }
            // Ownership is read again after the claim, so when ownership has not passed to this
            // client the result is false and the caller skips the container.
            if (!nview.IsOwner()) { nview.ClaimOwnership(); }
            return nview.IsOwner();
        }

        /// <summary>
        /// Quality and world level must match as well, so a quality-2 stack never tops up a
        /// quality-1 stack of the same name.
        /// </summary>
        private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
            => a.m_shared.m_name == b.m_shared.m_name
               && a.m_quality == b.m_quality
               && a.m_worldLevel == b.m_worldLevel;

        private static int MoveInto(Inventory from, Inventory target, ItemDrop.ItemData item)
        {
            // Clamped to 1, so an item reporting a max stack of 0 still moves one unit per empty
            // cell.
            int perStack = Math.Max(1, item.m_shared.m_maxStackSize);
            int moved = 0;

            // Top matching partial stacks up first.
            if (perStack > 1)
            {
                foreach (ItemDrop.ItemData existing in new List<ItemDrop.ItemData>(target.GetAllItems()))
                {
                    // Once the whole stack has left the source, the item is gone and nothing
                    // remains to place.
                    if (!from.ContainsItem(item)) { return moved; }
                    if (!SameStack(existing, item) || existing.m_stack >= perStack) { continue; }

                    // For example, with a max stack of 50, an existing stack of 45 and 20 carried,
                    // 5 move here.
                    int amount = Math.Min(item.m_stack, perStack - existing.m_stack);
                    moved += MoveSlot(from, target, item, amount, existing.m_gridPos.x, existing.m_gridPos.y);
                }
            }

            // Then fill empties, row by row.
            int width = target.GetWidth();
            int height = target.GetHeight();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!from.ContainsItem(item)) { return moved; }
                    if (target.GetItemAt(x, y) != null) { continue; }

                    // For example, 120 carried with a max stack of 50 fills three empty cells with
                    // 50, 50 and 20.
                    int amount = Math.Min(item.m_stack, perStack);
                    moved += MoveSlot(from, target, item, amount, x, y);
                }
            }

            return moved;
        }

        private static int MoveSlot(Inventory from, Inventory target, ItemDrop.ItemData item, int amount, int x, int y)
        {
            if (amount <= 0) { return 0; }

            // Counts moved units by comparing the stack before and after the move, and treats an
            // item that has left the source as fully moved.
            int before = item.m_stack;
            target.MoveItemToThis(from, item, amount, x, y);

            int after = from.ContainsItem(item) ? item.m_stack : 0;
            return Math.Max(0, before - after);
        }

        // ── Messages ─────────────────────────────────────────────────────────────

        private static string PickTier(int items)
        {
            // Picks the message with the highest threshold the haul reaches. Tiers with a
            // threshold of zero or less or a blank text are ignored. For example, thresholds 10,
            // 50 and 100 with 60 moved give the 50 tier, and on equal thresholds the earlier one
            // wins.
            string best = null;
            int bestMin = -1;
            for (int i = 0; i < TorviRexPlugin.TierMinItems.Length; i++)
            {
                int need = TorviRexPlugin.TierMinItems[i].Value;
                string text = TorviRexPlugin.TierMessages[i].Value;
                if (need <= 0 || string.IsNullOrEmpty(text)) { continue; }
                if (items >= need && need > bestMin) { bestMin = need; best = text; }
            }
            return best;
        }

        private static string Format(string template, int items, int containers)
        {
            // A null or empty template is returned unchanged, and Notify then shows nothing.
            if (string.IsNullOrEmpty(template)) { return template; }
            return template
                .Replace("{items}", items.ToString())
                .Replace("{containers}", containers.ToString())
                .Replace("{itemsWord}", items == 1 ? "item" : "items")
                .Replace("{containersWord}", containers == 1 ? "container" : "containers");
        }

        private static void Notify(Player player, string template, int items, int containers)
        {
            // This switch gates only the top-left messages; the centre message has its own switch.
            if (!TorviRexPlugin.SummaryMessageEnabled.Value) { return; }

            string text = Format(template, items, containers);
            if (!string.IsNullOrEmpty(text))
                player.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
