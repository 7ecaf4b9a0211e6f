using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    /// <summary>
    /// Keeps nearby fireplaces, smelters and ovens topped up from nearby containers and,
    /// if enabled, the player's own inventory.
    ///
    /// It does not react to station events. It runs on a timer and only refills a station
    /// once its fuel has dropped below the configured threshold.
    /// </summary>
    internal static class Refueler
    {
        private static float _nextRun;
        private static string _excludedRaw;

        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireplaceNView =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterNView =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookingNView =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        /// <summary>Private in the game - counting the queue through it keeps us on the game's own
        /// view of how full a station is.</summary>
        private static readonly MethodInfo SmelterGetQueueSize =
            AccessTools.Method(typeof(Smelter), "GetQueueSize");

        private static readonly HashSet<string> Excluded =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Tick(Player player)
        {
            if (!TorviRexPlugin.RefuelEnabled.Value || TorviRexPlugin.OtherRefuelModLoaded || player == null || player.IsDead())
                return;
            if (Time.time < _nextRun)
                return;
            _nextRun = Time.time + Mathf.Max(1f, TorviRexPlugin.RefuelInterval.Value);
            try { Run(player); }
            catch (Exception ex) { TorviRexPlugin.LogOnce("refuel", "Auto-refuel error: " + ex); }
        }

        private static void Run(Player player)
        {
            RefreshExcluded();
            Vector3 origin = player.transform.position;
            float radius = TorviRexPlugin.RefuelRadius.Value;
            float threshold = Mathf.Clamp01(TorviRexPlugin.RefuelBelowPercent.Value / 100f);
            FuelPool pool = null;
            int touched = 0;

            if (TorviRexPlugin.RefuelFireplaces.Value)
            {
                foreach (Fireplace fp in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
                {
                    if (fp == null || fp.m_infiniteFuel || fp.m_fuelItem == null || fp.m_maxFuel <= 0f ||
                        !InRange(fp, origin, radius) || IsExcluded(fp.gameObject))
                        continue;
                    int missing = MissingFuel(FireplaceNView(fp), fp.m_maxFuel, threshold);
                    if (missing <= 0)
                        continue;

                    int taken = TakeItem(ref pool, player, FuelName(fp.m_fuelItem), missing);
                    if (taken <= 0)
                        continue;
                    fp.AddFuel(taken);
                    touched++;
                }
            }

            foreach (Smelter smelter in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
            {
                if (smelter == null || !InRange(smelter, origin, radius) || IsExcluded(smelter.gameObject))
                    continue;
                ZNetView nview = SmelterNView(smelter);
                if (nview == null || !nview.IsValid())
                    continue;
                bool didSomething = false;

                // --- fuel ---
                if (TorviRexPlugin.RefuelSmelters.Value && smelter.m_fuelItem != null && smelter.m_maxFuel > 0)
                {
                    int missing = MissingFuel(nview, smelter.m_maxFuel, threshold);
                    if (missing > 0)
                    {
                        int taken = TakeItem(ref pool, player, FuelName(smelter.m_fuelItem), missing);
                        // One RPC per unit.
                        for (int i = 0; i < taken; i++)
                            nview.InvokeRPC("RPC_AddFuel");
                        didSomething |= taken > 0;
                    }
                }

                // --- ore / kiln wood / seeds / reeds ---
                ProcessorKind kind = Classify(smelter);
                if (FillInputsFor(kind) && smelter.m_maxOre > 0 && smelter.m_conversion != null)
                    didSomething |= FillInputs(ref pool, player, smelter, nview) > 0;

                if (didSomething)
                    touched++;
            }

            if (TorviRexPlugin.RefuelOvens.Value)
            {
                foreach (CookingStation cs in UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None))
                {
                    if (cs == null || !cs.m_useFuel || cs.m_fuelItem == null || cs.m_maxFuel <= 0 ||
                        !InRange(cs, origin, radius) || IsExcluded(cs.gameObject))
                        continue;
                    ZNetView nview = CookingNView(cs);
                    int missing = MissingFuel(nview, cs.m_maxFuel, threshold);
                    if (missing <= 0)
                        continue;
                    int taken = TakeItem(ref pool, player, FuelName(cs.m_fuelItem), missing);
                    if (taken <= 0)
                        continue;
                    // One RPC per unit, as for the smelters.
                    for (int i = 0; i < taken; i++)
                        nview.InvokeRPC("RPC_AddFuel");
                    touched++;
                }
            }

            if (touched > 0 && TorviRexPlugin.RefuelShowMessage.Value)
                player.Message(MessageHud.MessageType.TopLeft,
                    "Refilled " + touched + " station" + (touched == 1 ? "" : "s"));
        }

        /// <summary>What a Smelter component is, so the input fill can be limited per type.</summary>
        private enum ProcessorKind { Smelter, EitrRefinery, Kiln, Windmill, SpinningWheel }

        private static ProcessorKind Classify(Smelter s)
        {
            string n = Utils.GetPrefabName(s.gameObject).ToLowerInvariant();
            if (n.Contains("eitrrefinery")) return ProcessorKind.EitrRefinery;
            if (n.Contains("kiln")) return ProcessorKind.Kiln;
            if (n.Contains("windmill")) return ProcessorKind.Windmill;
            if (n.Contains("spinningwheel")) return ProcessorKind.SpinningWheel;
            return ProcessorKind.Smelter;
        }

        private static bool FillInputsFor(ProcessorKind kind)
        {
            switch (kind)
            {
                case ProcessorKind.EitrRefinery: return TorviRexPlugin.FillEitrRefinery.Value;
                case ProcessorKind.Kiln: return TorviRexPlugin.FillKilns.Value;
                case ProcessorKind.Windmill: return TorviRexPlugin.FillWindmills.Value;
                case ProcessorKind.SpinningWheel: return TorviRexPlugin.FillSpinningWheels.Value;
                default: return TorviRexPlugin.FillSmelters.Value;
            }
        }

        /// <summary>
        /// Tops up a station's input slot from its recipes, in the recipes' own order,
        /// until the slot is full or nothing more can be found.
        /// </summary>
        private static int FillInputs(ref FuelPool pool, Player player, Smelter s, ZNetView nview)
        {
            int queued = SmelterGetQueueSize != null ? (int)SmelterGetQueueSize.Invoke(s, null) : 0;
            int free = s.m_maxOre - queued;
            if (free <= 0)
                return 0;

            int placed = 0;
            foreach (Smelter.ItemConversion c in s.m_conversion)
            {
                if (free <= 0)
                    break;
                if (c == null || c.m_from == null)
                    continue;
                string material = FuelName(c.m_from);
                string prefab = c.m_from.gameObject.name;
                if (string.IsNullOrEmpty(material) || string.IsNullOrEmpty(prefab))
                    continue;

                int taken = TakeItem(ref pool, player, material, free);
                for (int i = 0; i < taken; i++)
                    nview.InvokeRPC("RPC_AddOre", prefab, false);
                free -= taken;
                placed += taken;
            }
            return placed;
        }

        private static bool InRange(Behaviour c, Vector3 origin, float radius)
        {
            return c.isActiveAndEnabled && Vector3.Distance(origin, c.transform.position) <= radius;
        }

        /// <summary>
        /// How many units are missing once the level is below the threshold. This reads the
        /// synced ZDO rather than the station's local field.
        /// </summary>
        private static int MissingFuel(ZNetView nview, float maxFuel, float threshold)
        {
            if (nview == null || !nview.IsValid())
                return 0;
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return 0;
            float have = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (have >= maxFuel * threshold && threshold < 1f)
                return 0;
            return Mathf.FloorToInt(maxFuel - have);
        }

        private static string FuelName(ItemDrop drop)
        {
            return (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                ? drop.m_itemData.m_shared.m_name
                : null;
        }

        /// <summary>
        /// Takes up to <paramref name="amount"/> of the named material from nearby containers
        /// and then, if enabled, from the player's inventory.
        /// </summary>
        /// <remarks>
        /// Spare is counted per container before anything is removed, so a chest is only
        /// touched when something can actually be taken from it.
        /// </remarks>
        private static int TakeItem(ref FuelPool pool, Player player, string fuelName, int amount)
        {
            if (string.IsNullOrEmpty(fuelName) || amount <= 0)
                return 0;

            if (pool == null)
                pool = new FuelPool
                {
                    Containers = ContainerSource.FindAround(player.transform.position, TorviRexPlugin.CraftRadius.Value),
                    PlayerInventory = TorviRexPlugin.RefuelUseInventory.Value ? player.GetInventory() : null
                };

            int taken = 0;
            int leave = TorviRexPlugin.RefuelLeaveOnePerChest.Value ? 1 : 0;

            // Only what can actually be taken is counted as supply.
            int spare = 0;
            foreach (Container c in pool.Containers)
            {
                if (c == null) continue;
                Inventory inv = c.GetInventory();
                if (inv != null) spare += Math.Max(0, inv.CountItems(fuelName, -1, false) - leave);
            }

            int want = Math.Min(Math.Max(0, spare - Math.Max(0, TorviRexPlugin.RefuelKeepReserve.Value)), amount);
            if (want > 0)
                taken += ContainerSource.Remove(pool.Containers, fuelName, want, -1, false, leave);

            if (taken < amount && pool.PlayerInventory != null)
            {
                // Whatever is still missing comes from the player's own inventory.
                int fromPlayer = Math.Min(pool.PlayerInventory.CountItems(fuelName, -1, false), amount - taken);
                if (fromPlayer > 0)
                {
                    pool.PlayerInventory.RemoveItem(fuelName, fromPlayer, -1, false);
                    taken += fromPlayer;
                }
            }

            return taken;
        }

        private static void RefreshExcluded()
        {
            string raw = TorviRexPlugin.RefuelExcluded.Value ?? string.Empty;
            if (raw == _excludedRaw)
                return;
            _excludedRaw = raw;
            Excluded.Clear();
            foreach (string part in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length > 0)
                    Excluded.Add(name);
            }
        }

        /// <summary>
        /// Excludes match by prefab name rather than display name.
        /// </summary>
        private static bool IsExcluded(GameObject go)
        {
            if (Excluded.Count == 0)
                return false;
            return Excluded.Contains(Utils.GetPrefabName(go));
        }

        /// <summary>The containers and inventory that fuel is taken from during one pass.</summary>
        private class FuelPool
        {
            public List<Container> Containers;
            public Inventory PlayerInventory;
        }
    }
}
