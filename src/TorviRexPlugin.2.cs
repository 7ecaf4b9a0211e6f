using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PelveZa
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class TorviRexPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "examplemodder.valheim.pelveza";
        public const string PluginName = "PelveZa";
        public const string PluginVersion = "1.4.0";

        internal static TorviRexPlugin Instance;

        // 1 - General
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<KeyCode> DepositKey;
        internal static ConfigEntry<KeyCode> DepositModifier;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<bool> AllowWhileInventoryOpen;
        // 2 - Filters
        internal static ConfigEntry<bool> IgnoreHotbar;
        internal static ConfigEntry<bool> IgnoreEquipped;
        internal static ConfigEntry<bool> DepositNonStackables;
        // 3 - Slot Locking
        internal static ConfigEntry<bool> SlotLockEnabled;
        internal static ConfigEntry<LockClick> SlotLockClick;
        internal static ConfigEntry<KeyCode> SlotLockModifier;
        internal static ConfigEntry<Color> SlotLockColor;
        // 4 - Messages
        internal static ConfigEntry<bool> CenterMessageEnabled;
        internal static ConfigEntry<bool> SummaryMessageEnabled;
        internal static ConfigEntry<string> SummaryMessage;
        internal static ConfigEntry<string> NothingToDepositMessage;
        internal static ConfigEntry<string> NoContainersMessage;
        // 5 - Center Message Tiers (1-based externally, 0-based internally)
        private const int TierCount = 6;
        private static readonly int[] DefaultTierMin = { 1, 2, 10, 50, 200, 500 };
        private static readonly string[] DefaultTierText =
        {
            "One whole item. Great Job, Jackass.",
            "Great Job, Jackass",
            "{items} items stashed. Great Job, Jackass!",
            "Look at you go! {items} items. Great Job, Jackass!",
            "{items} items?! Your back thanks you. Great Job, Jackass!",
            "{items} ITEMS ACROSS {containers} CHESTS. Odin weeps. Great Job, Jackass!!"
        };
        internal static ConfigEntry<int>[] TierMinItems;
        internal static ConfigEntry<string>[] TierMessages;

        private const string PlaceholderHelp =
            " Placeholders: {items} = number of items, {containers} = number of containers," +
            " {itemsWord} = item/items, {containersWord} = container/containers.";

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        private volatile bool _configFileChanged;
        private float _reloadAt;
        private int _order;

        private ConfigEntry<T> Bind<T>(string section, string key, string dispName, T defaultValue, string description, AcceptableValueBase range = null)
        {
            ConfigurationManagerAttributes attr = new ConfigurationManagerAttributes
            {
                DispName = dispName,           // friendly name shown by Configuration Manager
                Order = 1000 - _order++        // top-to-bottom order within the section
            };
            return Config.Bind(section, key, defaultValue, new ConfigDescription(description, range, attr));
        }

        private void Awake()
        {
            Instance = this;
            Config.SaveOnConfigSet = true;

            // 1 - General
            ModEnabled = Bind("1 - General", "Enabled", "Mod enabled", true,
                "Turn the whole mod on or off.");
            DepositKey = Bind("1 - General", "DepositKey", "Deposit key", KeyCode.F6,
                "Key that deposits your items into nearby matching containers.");
            DepositModifier = Bind("1 - General", "DepositModifier", "Deposit modifier key", KeyCode.None,
                "Optional key that must be held together with the deposit key (e.g. LeftShift). None = no modifier.");
            Radius = Bind("1 - General", "Radius", "Search radius (m)", 10f,
                "Radius in meters around you to search for containers.", new AcceptableValueRange<float>(1f, 50f));
            AllowWhileInventoryOpen = Bind("1 - General", "AllowWhileInventoryOpen", "Works with inventory open", true,
                "Allow the deposit key to work while the inventory screen is open.");

            // 2 - Filters
            IgnoreHotbar = Bind("2 - Filters", "IgnoreHotbar", "Skip hotbar", true,
                "Never deposit items in your hotbar (the top row of the inventory, slots 1-8).");
            IgnoreEquipped = Bind("2 - Filters", "IgnoreEquipped", "Skip equipped items", true,
                "Never deposit items you have equipped (weapons, tools, armor, utility items).");
            DepositNonStackables = Bind("2 - Filters", "DepositNonStackables", "Deposit non-stackables", true,
                "Also deposit non-stacking items (tools, weapons, armor) when a container already has the same item.");

            // 3 - Slot Locking
            SlotLockEnabled = Bind("3 - Slot Locking", "Enabled", "Slot locking enabled", true,
                "Allow locking inventory slots so they are never deposited.");
            SlotLockClick = Bind("3 - Slot Locking", "LockClick", "Lock mouse button", LockClick.MiddleClick,
                "Mouse button that locks / unlocks the inventory slot under the cursor (inventory open). Disabled = off.");
            SlotLockModifier = Bind("3 - Slot Locking", "LockModifierKey", "Lock modifier + left-click", KeyCode.None,
                "Optional alternative: hold this key and left-click a slot to lock / unlock it. None = off. (LeftAlt is already used by Crop Utils, Better Archery and Equipment and Quick Slots.)");
            SlotLockColor = Bind("3 - Slot Locking", "LockMarkerColor", "Lock marker color",
                new Color(0.6f, 0.2f, 0.95f, 0.5f),
                "Color of the marker drawn on locked slots (RGBA). The corner badge uses the same color at full opacity.");

            // 4 - Messages
            CenterMessageEnabled = Bind("4 - Messages", "CenterMessageEnabled", "Show center message", true,
                "Show the big center-screen message after depositing (wording set by the tiers below).");
            SummaryMessageEnabled = Bind("4 - Messages", "SummaryMessageEnabled", "Show summary message", true,
                "Show the small top-left summary / status messages.");
            SummaryMessage = Bind("4 - Messages", "SummaryMessage", "Summary text",
                "Deposited {items} {itemsWord} into {containers} {containersWord}",
                "Top-left message after a successful deposit." + PlaceholderHelp);
            NothingToDepositMessage = Bind("4 - Messages", "NothingToDepositMessage", "Nothing-to-deposit text", "Nothing to deposit",
                "Top-left message when nothing matched. Leave empty for no message.");
            NoContainersMessage = Bind("4 - Messages", "NoContainersMessage", "No-containers text", "No containers in range",
                "Top-left message when no usable containers are nearby. Leave empty for no message.");

            // 5 - Center Message Tiers
            TierMinItems = new ConfigEntry<int>[TierCount];
            TierMessages = new ConfigEntry<string>[TierCount];
            for (int i = 0; i < TierCount; i++)
            {
                int n = i + 1;
                TierMinItems[i] = Bind("5 - Center Message Tiers", "Tier" + n + "MinItems",
                    "Tier " + n + " - min items", DefaultTierMin[i],
                    "Tier " + n + " is used when at least this many items were deposited (the highest matching tier wins). 0 = tier disabled.",
                    new AcceptableValueRange<int>(0, 100000));
                TierMessages[i] = Bind("5 - Center Message Tiers", "Tier" + n + "Message",
                    "Tier " + n + " - message", DefaultTierText[i],
                    "Center-screen text for tier " + n + ". Leave empty to disable this tier." + PlaceholderHelp);
            }

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            WatchConfigFile();

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.LastWrite |
                                        NotifyFilters.FileName | NotifyFilters.Size;
                _watcher.Changed += OnConfigFileEvent;
                _watcher.Created += OnConfigFileEvent;
                _watcher.Renamed += OnConfigFileEvent;
                _watcher.IncludeSubdirectories = false;
                // No sync object: events arrive on a worker thread, we just set a flag consumed in Update on the
                // main thread.
                _watcher.SynchronizingObject = null;
                _watcher.EnableRaisingEvents = true;
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Could not watch config file for changes: " + ex.Message);
            }
        }

        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            _configFileChanged = true;
        }

        /// <summary>main thread: after a short debounce, reread the file if it changed on disk (e.g. via Configuration Manager)</summary>
        private void ReloadConfigIfChanged()
        {
            if (_configFileChanged)
            {
                _configFileChanged = false;
                _reloadAt = Time.unscaledTime + 0.5f;
            }
            if (_reloadAt > 0f && Time.unscaledTime >= _reloadAt)
            {
                _reloadAt = 0f;
                try { Config.Reload(); }
                catch (System.Exception ex) { Logger.LogWarning("Config reload failed: " + ex.Message); }
            }
        }

        private void OnDestroy()
        {
            if (_watcher != null) _watcher.Dispose();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            ReloadConfigIfChanged();

            if (!ModEnabled.Value) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            SlotLockInput.Poll(player);

            if (!ZInput.GetKeyDown(DepositKey.Value)) return;

            if (DepositModifier.Value != KeyCode.None && !ZInput.GetKey(DepositModifier.Value))
                return;

            if (!CanTakeHotkey()) return;

            Depositor.DepositNearby(player);
        }

        /// <summary>Keeps the hotkey from firing while typing in chat or while an overlay is open.</summary>
        private static bool CanTakeHotkey()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible()) return false;
            if (TextInput.IsVisible()) return false;
            if (Menu.IsVisible()) return false;
            if (Minimap.IsOpen()) return false;
            if (StoreGui.IsVisible()) return false;
            if (GameCamera.InFreeFly()) return false;
            if (!AllowWhileInventoryOpen.Value && InventoryGui.IsVisible()) return false;
            return true;
        }

        internal static void Log(string msg)
        {
            if (Instance != null) Instance.Logger.LogInfo(msg);
        }
    }
}
