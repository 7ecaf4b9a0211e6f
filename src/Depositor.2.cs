using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    using ReflectionMethod = System.Reflection.MethodInfo;

    internal static class Depositor
    {
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        // Field refs on InventoryGui read the values the player actually has open (a chest's inventory, or player+their bag) rather than reopening anything.
        private static readonly AccessTools.FieldRef<InventoryGui, Container> GuiCurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> GuiDragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly ReflectionMethod ContainerCheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new System.Type[] { typeof(long) });

        /// <summary>Move matching items from the player into nearby containers, then show a status message</summary>
        public static void DepositNearby(Player player)
        {
            Inventory playerInv = player.GetInventory();
            if (playerInv == null) return;

            List<Container> containers = FindContainers(player);
            if (containers.Count == 0)
            {
                Notify(player, TorviRexPlugin.NoContainersMessage.Value, 0, 0);
                return;
            }

            // The item currently held on the cursor - never deposit it
            ItemDrop.ItemData dragItem = InventoryGui.instance != null ? GuiDragItem(InventoryGui.instance) : null;
            HashSet<long> lockedSlots = SlotLocks.GetLocks(player);

            // Snapshot, since items move across inventories while we iterate
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(playerInv.GetAllItems());
            int totalMoved = 0;
            HashSet<Container> usedContainers = new HashSet<Container>();

            foreach (ItemDrop.ItemData item in items)
            {
                if (!ShouldDeposit(item, dragItem, lockedSlots)) continue;

                foreach (Container container in containers)
                {
                    if (!playerInv.ContainsItem(item)) break; // fully moved already

                    Inventory cinv = container.GetInventory();
                    if (!cinv.ContainsItemByName(item.m_shared.m_name)) continue;

                    if (!EnsureOwnership(container)) continue;

                    int moved = MoveInto(playerInv, cinv, item);
                    if (moved > 0)
                    {
                        totalMoved += moved;
                        usedContainers.Add(container);
                    }
                }
            }

            if (totalMoved > 0)
            {
                if (TorviRexPlugin.CenterMessageEnabled.Value)
                {
                    string line = Format(PickTier(totalMoved), totalMoved, usedContainers.Count);
                    if (!string.IsNullOrEmpty(line))
                        player.Message(MessageHud.MessageType.Center, line, 0, null);
                }
                Notify(player, TorviRexPlugin.SummaryMessage.Value, totalMoved, usedContainers.Count);
            }
            else
            {
                Notify(player, TorviRexPlugin.NothingToDepositMessage.Value, 0, 0);
            }
        }

        private static bool ShouldDeposit(ItemDrop.ItemData item, ItemDrop.ItemData dragItem, HashSet<long> lockedSlots)
        {
            if (item == null || item.m_shared == null) return false;
            if (item == dragItem) return false; // never deposit the item on the cursor
            if (TorviRexPlugin.IgnoreEquipped.Value && item.m_equipped) return false;
            if (TorviRexPlugin.IgnoreHotbar.Value && item.m_gridPos.y == 0) return false; // hotbar = top inventory row
            if (ModCompat.IsSpecialSlot(item.m_gridPos)) return false; // e.g. Equipment and Quick Slots (EAQS) slots
            if (TorviRexPlugin.SlotLockEnabled.Value && lockedSlots.Contains(SlotLocks.Key(item.m_gridPos))) return false;
            if (!TorviRexPlugin.DepositNonStackables.Value && item.m_shared.m_maxStackSize <= 1) return false;
            return true;
        }

        /// <summary>Containers in radius that pass Valheim's own access checks for the player, nearest first</summary>
        private static List<Container> FindContainers(Player player)
        {
            float radius = TorviRexPlugin.Radius.Value;
            Vector3 origin = player.transform.position;
            long playerId = player.GetPlayerID();
            Container currentContainer = InventoryGui.instance != null ? GuiCurrentContainer(InventoryGui.instance) : null;

            List<KeyValuePair<float, Container>> found = new List<KeyValuePair<float, Container>>();
            foreach (Container container in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container == null) continue;
                if (!container.isActiveAndEnabled) continue;

                float distance = Vector3.Distance(origin, container.transform.position);
                if (distance > radius) continue;

                ZNetView nview = ContainerNView(container);
                if (nview == null || !nview.IsValid()) continue;

                if (container.GetInventory() == null) continue;

                // never move items into a tombstone
                if (container.GetComponentInParent<TombStone>() != null) continue;

                // skip a container the player is already interacting with, except the one with the inventory open
                if (container.IsInUse() && container != currentContainer) continue;

                // vanilla access check: public area, own chest, or permitted player
                if (ContainerCheckAccess != null && !(bool)ContainerCheckAccess.Invoke(container, new object[] { playerId })) continue;

                // respect guard stone protection
                if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)) continue;

                found.Add(new KeyValuePair<float, Container>(distance, container));
            }

            found.Sort(delegate (KeyValuePair<float, Container> a, KeyValuePair<float, Container> b)
            {
                return a.Key.CompareTo(b.Key);
            });

            List<Container> result = new List<Container>(found.Count);
            foreach (KeyValuePair<float, Container> kv in found) result.Add(kv.Value);
            return result;
        }

        /// <summary>Own the container zone so the inventory change sync reaches other players / the server</summary>
        private static bool EnsureOwnership(Container c)
        {
            ZNetView nview = ContainerNView(c);
            if (nview == null || !nview.IsValid()) return false;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            return nview.IsOwner();
        }

        private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a.m_shared.m_name == b.m_shared.m_name &&
                   a.m_quality == b.m_quality &&
                   a.m_worldLevel == b.m_worldLevel;
        }

        /// <summary>Move an item into matching stacks, then free inventory cells (top-left first), returns the amount moved</summary>
        private static int MoveInto(Inventory from, Inventory target, ItemDrop.ItemData item)
        {
            int maxStack = System.Math.Max(1, item.m_shared.m_maxStackSize);
            int moved = 0;

            // 1) top up existing matching stacks in the target
            if (maxStack > 1)
            {
                List<ItemDrop.ItemData> targetItems = new List<ItemDrop.ItemData>(target.GetAllItems());
                foreach (ItemDrop.ItemData ti in targetItems)
                {
                    if (!from.ContainsItem(item)) return moved;
                    if (SameStack(ti, item) && ti.m_stack < maxStack)
                    {
                        int amount = System.Math.Min(item.m_stack, maxStack - ti.m_stack);
                        moved += MoveSlot(from, target, item, amount, ti.m_gridPos.x, ti.m_gridPos.y);
                    }
                }
            }

            // 2) place into empty cells
            int width = target.GetWidth();
            int height = target.GetHeight();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!from.ContainsItem(item)) return moved;
                    if (target.GetItemAt(x, y) != null) continue;
                    int amount = System.Math.Min(item.m_stack, maxStack);
                    moved += MoveSlot(from, target, item, amount, x, y);
                }
            }

            return moved;
        }

        private static int MoveSlot(Inventory from, Inventory target, ItemDrop.ItemData item, int amount, int x, int y)
        {
            if (amount <= 0) return 0;
            int before = item.m_stack;
            target.MoveItemToThis(from, item, amount, x, y);
            int after = from.ContainsItem(item) ? item.m_stack : 0;
            return System.Math.Max(0, before - after);
        }

        /// <summary>The center message of the highest tier whose min-item threshold is met (null = no tier matches)</summary>
        private static string PickTier(int items)
        {
            string best = null;
            int bestMin = -1;
            for (int i = 0; i < TorviRexPlugin.TierMinItems.Length; i++)
            {
                int minItems = TorviRexPlugin.TierMinItems[i].Value;
                string text = TorviRexPlugin.TierMessages[i].Value;
                if (minItems > 0 && !string.IsNullOrEmpty(text) && items >= minItems && minItems > bestMin)
                {
                    bestMin = minItems;
                    best = text;
                }
            }
            return best;
        }

        /// <summary>Replace the placeholders: {items}, {containers}, {itemsWord}, {containersWord}</summary>
        private static string Format(string template, int items, int containers)
        {
            if (string.IsNullOrEmpty(template)) return template;
            return template
                .Replace("{items}", items.ToString())
                .Replace("{containers}", containers.ToString())
                .Replace("{itemsWord}", items == 1 ? "item" : "items")
                .Replace("{containersWord}", containers == 1 ? "container" : "containers");
        }

        private static void Notify(Player player, string template, int items, int containers)
        {
            if (!TorviRexPlugin.SummaryMessageEnabled.Value) return;
            string text = Format(template, items, containers);
            if (string.IsNullOrEmpty(text)) return;
            player.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }
    }
}
