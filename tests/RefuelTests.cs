/*
 * Builds a small scene of a chest, a fireplace, a smelter and an oven around a player, and checks
 * how automatic refuelling moves fuel and ore from storage into stations. Each test calls Scene
 * first, then changes the plug-in's settings and advances the engine. Fuel and queued ore are read
 * back from each station's networked data, and chest contents by item count.
 */
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace PelveZa.Tests
{
    public class RefuelTests : World
    {
        private Container _chest;
        private Fireplace _fire;
        private Smelter _smelter;
        private CookingStation _oven;

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        private static float Fuel(Component c) => Zdo(c).GetFloat(ZDOVars.s_fuel);
        private static int Queued(Smelter s) => (int)Zdo(s).GetFloat("queued");
        private int InChest(string name) => _chest.GetInventory().CountItems(name, -1, false);

        private static T Station<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Processors get no fuel item, so only their fill setting can put anything in; each has
        /// one conversion whose input is the given prefab.
        /// </summary>
        private static Smelter Processor(string name, Vector3 at, string input)
        {
            Smelter s = Station<Smelter>(name, at);
            s.m_fuelItem = null;
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Prefab(input) });
            return s;
        }

        private void Scene()
        {
            Load();
            MakePlayer();
            _chest = Chest(new Vector3(5, 0, 0), Item("Wood", 30), Item("Coal", 20), Item("CopperOre", 12));
            _fire = Station<Fireplace>("fire_pit", new Vector3(8, 0, 0));
            _fire.m_fuelItem = Prefab("Wood");
            Zdo(_fire).Set(ZDOVars.s_fuel, 2f);
            _smelter = Station<Smelter>("smelter", new Vector3(0, 0, 10));
            _smelter.m_fuelItem = Prefab("Coal");
            _smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Prefab("CopperOre"), m_to = Prefab("Copper") });
            // At x 30 the oven lies well outside the default radius of 10 from the rest of the
            // scene, so it stays empty until a test moves it.
            _oven = Station<CookingStation>("piece_oven", new Vector3(30, 0, 0));
            _oven.m_fuelItem = Prefab("Wood");
        }

        [Fact]
        public void TopsUpStationsInRangeFromTheChestOncePerInterval()
        {
            Scene();
            TorviRexPlugin.RefuelShowMessage.Value = true;
            Engine.Frame();
            // The fire goes from 2 to 10 using 8 wood (30 to 22); the smelter takes 19 coal,
            // leaving one in the chest; 10 ore are queued, leaving 2; the distant oven gets
            // nothing.
            Assert.Equal((10f, 19f, 10, 0f), (Fuel(_fire), Fuel(_smelter), Queued(_smelter), Fuel(_oven)));
            Assert.Equal((22, 1, 2), (InChest("Wood"), InChest("Coal"), InChest("CopperOre")));
            Assert.Equal((MessageHud.MessageType.TopLeft, "Refilled 2 stations"), Me.m_messages.Single());

            Zdo(_fire).Set(ZDOVars.s_fuel, 0f);
            // Four seconds after the fire is emptied it is still at 0, and after the fifth second
            // the next pass refills it, so passes are spaced by an interval rather than run every
            // frame.
            Engine.Frame(4f);
            Assert.Equal(0f, Fuel(_fire));
            Engine.Frame(1f);
            Assert.Equal(10f, Fuel(_fire));
        }

        [Fact]
        public void EachKindOfStationIsFilledOnlyWithItsSettingOn()
        {
            Scene();
            _chest.GetInventory().AddItem(Item("Sap", 5), 0, 3);
            _chest.GetInventory().AddItem(Item("RoundLog", 5), 1, 3);
            _chest.GetInventory().AddItem(Item("Barley", 5), 2, 3);
            _chest.GetInventory().AddItem(Item("Flax", 5), 3, 3);
            Smelter eitr = Processor("eitrrefinery", new Vector3(1, 0, 1), "Sap");
            Smelter kiln = Processor("charcoal_kiln", new Vector3(1, 0, 2), "RoundLog");
            Smelter mill = Processor("windmill", new Vector3(1, 0, 3), "Barley");
            Smelter wheel = Processor("piece_spinningwheel", new Vector3(1, 0, 4), "Flax");
            var settings = new[] { TorviRexPlugin.FillEitrRefinery, TorviRexPlugin.FillKilns, TorviRexPlugin.FillWindmills, TorviRexPlugin.FillSpinningWheels,
                TorviRexPlugin.FillSmelters, TorviRexPlugin.RefuelFireplaces, TorviRexPlugin.RefuelSmelters, TorviRexPlugin.RefuelOvens };
            // With all eight settings off and the oven moved into range, one frame changes nothing
            // and the fire keeps its starting 2.
            foreach (var s in settings) s.Value = false;
            _oven.transform.position = new Vector3(3, 0, 0);
            Engine.Frame();
            Assert.Equal("0 0 0 0 0 2 0 0", State());

            // Settings are switched on one at a time, each followed by 6 s, longer than the refuel
            // interval, so every switch gets its own pass.
            for (int i = 0; i < settings.Length; i++)
            {
                settings[i].Value = true;
                Engine.Frame(6f);
            }
            // Each processor queues 4 of its 5 items because one per chest is left; the smelter
            // queues 10 ore, the fire and oven end at 10 and the smelter's fuel at 19.
            Assert.Equal("4 4 4 4 10 10 19 10", State());

            string State() => string.Join(" ", new[] { Queued(eitr), Queued(kiln), Queued(mill), Queued(wheel), Queued(_smelter) }.Select(q => q.ToString())
                .Concat(new[] { Fuel(_fire), Fuel(_smelter), Fuel(_oven) }.Select(f => f.ToString())));
        }

        [Fact]
        public void BelowPercentReserveLastItemInventoryAndExclusions()
        {
            Scene();
            TorviRexPlugin.RefuelSmelters.Value = TorviRexPlugin.FillSmelters.Value = false;
            Fireplace low = Station<Fireplace>("hearth", new Vector3(6, 0, 0));
            low.m_fuelItem = Prefab("Wood");
            Zdo(low).Set(ZDOVars.s_fuel, 4f);
            Zdo(_fire).Set(ZDOVars.s_fuel, 6f);
            // At 50 percent the fire at 6 of 10 is left alone, while the hearth at 4 of 10 is
            // topped up with 6 wood (30 to 24).
            TorviRexPlugin.RefuelBelowPercent.Value = 50f;
            Engine.Frame();
            Assert.Equal((6f, 10f), (Fuel(_fire), Fuel(low)));

            TorviRexPlugin.RefuelBelowPercent.Value = 100f;
            TorviRexPlugin.RefuelKeepReserve.Value = 5;
            // Removing 16 leaves 8 wood; with a reserve of 5 plus the one kept per chest only 2
            // may go, so the fire reaches 2 and the chest keeps 6.
            _chest.GetInventory().RemoveItem("Wood", 16);
            Zdo(_fire).Set(ZDOVars.s_fuel, 0f);
            Engine.Frame(6f);
            Assert.Equal((6, 2f), (InChest("Wood"), Fuel(_fire)));

            TorviRexPlugin.RefuelKeepReserve.Value = 0;
            // With the reserve at 0 only the last item is kept, so 5 more wood go in (fire 7,
            // chest 1); turning that rule off lets the final piece go too.
            Engine.Frame(6f);
            Assert.Equal((1, 7f), (InChest("Wood"), Fuel(_fire)));
            TorviRexPlugin.RefuelLeaveOnePerChest.Value = false;
            Engine.Frame(6f);
            Assert.Equal((0, 8f), (InChest("Wood"), Fuel(_fire)));

            Me.GetInventory().AddItem(Item("Wood", 10), 0, 1);
            // The fire pit is excluded by name, so only the emptied hearth is filled, drawing all
            // 10 wood from the player's inventory.
            TorviRexPlugin.RefuelUseInventory.Value = true;
            TorviRexPlugin.RefuelExcluded.Value = "fire_pit";
            Zdo(low).Set(ZDOVars.s_fuel, 0f);
            Engine.Frame(6f);
            Assert.Equal((8f, 10f, 0), (Fuel(_fire), Fuel(low), Me.GetInventory().CountItems("Wood", -1, false)));
        }

        [Fact]
        public void NothingIsTakenWhenOffAnotherModOrDead()
        {
            Scene();
            TorviRexPlugin.RefuelEnabled.Value = false;
            Engine.Frame(6f);
            TorviRexPlugin.RefuelEnabled.Value = true;
            TorviRexPlugin.OtherRefuelModLoaded = true;
            Engine.Frame(6f);
            TorviRexPlugin.OtherRefuelModLoaded = false;
            Me.OnDeath();
            Engine.Frame(6f);
            // Each of the three blocking cases runs longer than an interval, yet the chest's stock
            // is unchanged from the start.
            Assert.Equal((30, 20, 12), (InChest("Wood"), InChest("Coal"), InChest("CopperOre")));
        }
    }
}
