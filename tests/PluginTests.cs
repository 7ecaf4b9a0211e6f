using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PelveZa.Tests
{
    public class PluginTests : World
    {
        [Fact]
        public void LoadBindsEverySettingIntoTheFileAppliesEveryPatchAndLogs()
        {
            Load();

            string cfg = File.ReadAllText(ConfigPath);
            for (int section = 1; section <= 14; section++)
                Assert.Contains("[" + section + " - ", cfg);
            Assert.Contains("DepositKey = F6", cfg);
            Assert.Contains("Radius = 10", cfg);
            Assert.Contains("LockMarkerColor = 9933F280", cfg);
            int patchClasses = typeof(TorviRexPlugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(TorviRexPlugin.PluginGuid));
            Assert.Equal(19, patchClasses);
            Assert.Equal(18, patched); // two patches share InventoryGui.SetupRequirement
            Assert.Contains("[Info   :K-RaldeTra] K-RaldeTra 1.14.0 loaded.", Log.ToString());

            Object.Destroy(Plugin.gameObject);
            Plugin = null;
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(TorviRexPlugin.PluginGuid));
        }
            [Fact]
        public void EditingTheFileIsReloadedHalfASecondAfterTheLastChangeAndClamped()
        {
            Load();
            Edit("Radius = 25");
            Assert.Equal(25f, TorviRexPlugin.Radius.Value);
            Edit("Radius = 200");
            Assert.Equal(50f, TorviRexPlugin.Radius.Value);

            Object.Destroy(Plugin.gameObject);
            Load();
            Assert.Equal(50f, TorviRexPlugin.Radius.Value);
        }

        private void Edit(string line)
        {
            string[] lines = File.ReadAllLines(ConfigPath);
            File.WriteAllLines(ConfigPath, lines.Select(l => l.StartsWith("Radius = ") ? line : l));
            float before = TorviRexPlugin.Radius.Value;
            for (int i = 0; i < 100 && TorviRexPlugin.Radius.Value == before; i++)
            {
                Thread.Sleep(20);
                Engine.Frame(0.1f);
            }
        }

        [Theory]
        [InlineData("aedenthorn.CraftFromContainers")]
        [InlineData("Tekla.AutoRepair")]
        [InlineData("aedenthorn.AutoFuel")]
        public void AnotherModLoadedBeforeStartRaisesItsFlagAndWarns(string guid)
        {
            Chainloader.PluginInfos[guid] = null;
            Load();
            Assert.Equal(guid == "aedenthorn.CraftFromContainers", TorviRexPlugin.OtherCraftModLoaded);
            Assert.Equal(guid == "Tekla.AutoRepair", TorviRexPlugin.OtherRepairModLoaded);
            Assert.Equal(guid == "aedenthorn.AutoFuel", TorviRexPlugin.OtherRefuelModLoaded);
            Assert.Contains("[Warning:K-RaldeTra] Another", Log.ToString());
            Assert.Contains("(" + guid + ")", Log.ToString());
        }
    }
}
