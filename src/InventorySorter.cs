/*
 * Rearranges an inventory's items in place. Sort collects the items that may move, can merge
 * partial stacks through MergeStacks, orders the items with the comparison from Comparer, and then
 * gives them new grid cells, filling free cells from the top left. For the player inventory, one
 * predicate keeps the hotbar row, another add-on's slots and locked slots out of both the item
 * list and the list of target cells, so those cells and their contents stay where they are. The
 * code itself changes only m_gridPos and stack counts, then calls the inventory's private Changed
 * method through reflection so the game picks up the new layout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    internal static class InventorySorter
    {
        /// <summary>
        /// The method is looked up once. If it is not found the field stays null and Sort skips the
        /// refresh.
        /// </summary>
        private static readonly System.Reflection.MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });

        /// <summary>
        /// isPlayer turns on the slot protections; every cell of a chest can be used. A null
        /// inventory returns at once.
        /// </summary>
        public static void Sort(Inventory inv, bool isPlayer)
        {
            if (inv == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // Decides for each cell whether the sorter must leave it alone. It is checked twice:
            // items in these cells are never collected, and these cells are never offered as
            // targets, so they keep exactly what they hold. Row y == 0 counts as the hotbar.
            Func<Vector2i, bool> special = pos =>
            {
                if (!isPlayer)
                {
                    return false;
                }
                if (TorviRexPlugin.SortSkipHotbar.Value && pos.y == 0)
                {
                    return true;
                }
                if (ModCompat.IsSpecialSlot(pos))
                {
                    return true;
                }
                return player != null && TorviRexPlugin.SlotLockEnabled.Value && SlotLocks.IsLocked(player, pos);
            };

            // The item held on the cursor is left out, so it is neither moved nor merged, and its
            // cell counts as occupied below.
            var drag = InventoryGui.instance != null
                ? AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem")(InventoryGui.instance)
                : null;

            var items = new List<ItemDrop.ItemData>();
            foreach (var item in inv.GetAllItems())
            {
                if (item != null && item != drag && !special(item.m_gridPos))
                {
                    items.Add(item);
                }
            }
            // With nothing to move, the inventory is left as it is and no refresh is sent.
            if (items.Count == 0)
            {
                return;
            }

            // Merging runs before sorting so that emptied stacks are already gone from items and
            // from the inventory.
            if (TorviRexPlugin.SortMergeStacks.Value)
            {
                MergeStacks(inv, items);
            }

            items.Sort(Comparer(TorviRexPlugin.SortModeSetting.Value));

            var free = new List<Vector2i>();
            // Cells holding items that stay put, such as the dragged item and items in protected
            // cells, are recorded so they are never given out.
            var occupied = new HashSet<long>();
            foreach (var item in inv.GetAllItems())
            {
                if (item != null && !items.Contains(item))
                {
                    occupied.Add(SlotLocks.Key(item.m_gridPos));
                }
            }
            // Cells are listed row by row, left to right. With the hotbar skipped on an 8-wide
            // grid and nothing occupied, the first sorted item lands on (0,1) and the ninth on
            // (0,2).
            for (var y = 0; y < inv.GetHeight(); y++)
            {
                for (var x = 0; x < inv.GetWidth(); x++)
                {
                    var pos = new Vector2i(x, y);
                    if (!special(pos) && !occupied.Contains(SlotLocks.Key(pos)))
                    {
                        free.Add(pos);
                    }
                }
            }

            // If there are too few usable cells, no position changes, although any stacks merged
            // above stay merged.
            if (free.Count < items.Count)
            {
                return;
            }

            // Item i takes free cell i, and the remaining free cells stay empty.
            for (var i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = free[i];
            }

            if (InventoryChanged != null)
            {
                InventoryChanged.Invoke(inv, new object[] { false, false });
            }
        }

        /// <summary>
        /// Tops up earlier partial stacks from later ones, walking items in their current order.
        /// targets maps a key to the latest stack of that key that still has room. Items whose max
        /// stack is 1 or less, and equipped items, are skipped. Example with max 50, stacks 30 then
        /// 40: 20 moves, giving 50 and 20, and the 20 stack becomes the new target.
        /// </summary>
        private static void MergeStacks(Inventory inv, List<ItemDrop.ItemData> items)
        {
            var targets = new Dictionary<string, ItemDrop.ItemData>();
            var emptied = new List<ItemDrop.ItemData>();
            foreach (var item in items)
            {
                var max = item.m_shared.m_maxStackSize;
                if (max <= 1 || item.m_equipped)
                {
                    continue;
                }
                // Stacks merge only when name, quality and world level all match.
                var key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_worldLevel;
                ItemDrop.ItemData target;
                if (targets.TryGetValue(key, out target) && target.m_stack < max)
                {
                    var moved = Math.Min(max - target.m_stack, item.m_stack);
                    target.m_stack += moved;
                    item.m_stack -= moved;
                    if (item.m_stack <= 0)
                    {
                        emptied.Add(item);
                        continue;
                    }
                }
                // A full stack removes the key, so the next partial stack starts a new target.
                if (item.m_stack < max)
                {
                    targets[key] = item;
                }
                else
                {
                    targets.Remove(key);
                }
            }
            // Removal waits until after the loop because items is being enumerated above, and
            // dropping each emptied stack from items keeps Sort from placing it.
            foreach (var item in emptied)
            {
                items.Remove(item);
                inv.RemoveItem(item);
            }
        }

        private static string DisplayName(ItemDrop.ItemData item)
        {
            var name = item.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>
        /// Takes the largest of total damage, armor and base block power, starting from 0. An
        /// exception keeps the best value reached before it.
        /// </summary>
        private static float Power(ItemDrop.ItemData item)
        {
            var best = 0f;
            try
            {
                best = Math.Max(best, item.GetDamage().GetTotalDamage());
                best = Math.Max(best, item.GetArmor());
                best = Math.Max(best, item.GetBaseBlockPower());
            }
            catch
            {
            }
            return best;
        }

        /// <summary>
        /// Gives Type mode its group order: weapons, ammo, shields, armor, utility and trinkets,
        /// torches and tools, consumables, fish, materials, trophies, then everything else at 10.
        /// </summary>
        private static int TypeOrder(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 0;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 1;
                case ItemDrop.ItemData.ItemType.Shield:
                    return 2;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return 3;
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 4;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 5;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 6;
                case ItemDrop.ItemData.ItemType.Fish:
                    return 7;
                case ItemDrop.ItemData.ItemType.Material:
                    return 8;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 9;
                default:
                    return 10;
            }
        }

        /// <summary>
        /// Every mode breaks ties with byName: the localized name compared case-insensitively in
        /// the current culture, then higher quality first, then larger stack first. A mode with no
        /// case of its own uses byName.
        /// </summary>
        private static Comparison<ItemDrop.ItemData> Comparer(SortMode mode)
        {
            Comparison<ItemDrop.ItemData> byName = (a, b) =>
            {
                var compare = string.Compare(DisplayName(a), DisplayName(b), StringComparison.CurrentCultureIgnoreCase);
                if (compare != 0)
                {
                    return compare;
                }
                compare = b.m_quality.CompareTo(a.m_quality);
                return compare != 0 ? compare : b.m_stack.CompareTo(a.m_stack);
            };

            switch (mode)
            {
                case SortMode.Type:
                    return (a, b) =>
                    {
                        var compare = TypeOrder(a).CompareTo(TypeOrder(b));
                        return compare != 0 ? compare : byName(a, b);
                    };
                case SortMode.Value:
                    return (a, b) =>
                    {
                        // b is compared with a so the highest total comes first, and the long cast
                        // keeps value times stack from overflowing int. Example: 20 × 50 = 1000
                        // ranks before 500 × 1 = 500.
                        var compare = ((long)b.m_shared.m_value * b.m_stack).CompareTo((long)a.m_shared.m_value * a.m_stack);
                        return compare != 0 ? compare : byName(a, b);
                    };
                case SortMode.Quality:
                    return (a, b) =>
                    {
                        var compare = b.m_quality.CompareTo(a.m_quality);
                        return compare != 0 ? compare : byName(a, b);
                    };
                case SortMode.Power:
                    return (a, b) =>
                    {
                        // Power is worked out again on every comparison, highest first.
                        var compare = Power(b).CompareTo(Power(a));
                        return compare != 0 ? compare : byName(a, b);
                    };
                case SortMode.Weight:
                    return (a, b) =>
                    {
                        // Heaviest stack first: weight 2 × 30 = 60 comes before 10 × 1 = 10.
                        var compare = (b.m_shared.m_weight * b.m_stack).CompareTo(a.m_shared.m_weight * a.m_stack);
                        return compare != 0 ? compare : byName(a, b);
                    };
                default:
                    return byName;
            }
        }
    }
}
