/*
 * Loads the plug-in into the test world and checks its start-up effects: the settings file it
 * writes, the Harmony patches it applies and takes off again, the delayed reload of an edited
 * file, and the flags raised when another known plug-in is already registered.
 */
using System.IO;
using System.Linq;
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
            // Sections are numbered 1 to 14, so each header must open with its number followed by
            // a dash.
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

            // Destroying the plug-in's object must take back every patch it owns, leaving no
            // patched method with its id among the owners.
            Object.Destroy(Plugin.gameObject);
            Plugin = null;
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(TorviRexPlugin.PluginGuid));
        }
        [Fact]
        public void EditingTheFileIsReloadedHalfASecondAfterTheLastChangeAndClamped()
        {
            Load();
            EditConfig("Radius", "25");
            // Three frames of 0.125 s add up to 0.375 s, short of the half-second quiet time, so
            // the old radius of 10 stays.
            Frames(3, 0.125f);
            Assert.Equal(10f, TorviRexPlugin.Radius.Value);
            EditConfig("Radius", "200");
            Frames(3, 0.125f); // 0.75 s after the first change, 0.375 s after the last
            Assert.Equal(10f, TorviRexPlugin.Radius.Value);
            // This frame brings the quiet time after the last edit to 0.5 s, so the file is read
            // and the 200 is clamped down to 50.
            Engine.Frame(0.125f);
            Assert.Equal(50f, TorviRexPlugin.Radius.Value);

            Object.Destroy(Plugin.gameObject);
            // A fresh load still reports 50, so the reloaded value outlives the plug-in instance.
            Load();
            Assert.Equal(50f, TorviRexPlugin.Radius.Value);
        }

        [Theory]
        [InlineData("aedenthorn.CraftFromContainers")]
        [InlineData("Tekla.AutoRepair")]
        [InlineData("aedenthorn.AutoFuel")]
        public void AnotherModLoadedBeforeStartRaisesItsFlagAndWarns(string guid)
        {
            // Only the key has to exist in the registry before loading; the entry itself is left
            // null.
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
