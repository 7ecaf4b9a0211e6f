/*
 * Sets up the plugin and runs its per-frame features. Awake binds every setting into the BepInEx
 * config file, then applies all Harmony patches in the assembly and starts a watcher on the config
 * file. Start checks which other plugins are loaded and raises the back-off flags. OnDestroy
 * removes the watcher and the patches. Settings live in internal static ConfigEntry fields that
 * other classes read through .Value, so they see the current value after an in-game edit or a file
 * reload. The file watcher only raises a flag from a background thread, and Update turns that flag
 * into a delayed reload on the main thread. Update then runs the HUD ticks, slot-lock input,
 * refuelling and finally the deposit hotkey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelveZa
{
    /// <summary>
    /// Registers the class with BepInEx under the three constants below. The GUID is also passed to
    /// Harmony in Awake, so the same string identifies both the plugin and its patches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class TorviRexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so changing it changes which patches UnpatchAll
        /// removes in OnDestroy and what other plugins see in the loaded-plugin list.
        /// </summary>
        public const string PluginGuid = "jdoe.valheim.pelveza";
        /// <summary>
        /// Used together with PluginVersion only in the load message at the end of Awake, apart
        /// from the attribute.
        /// </summary>
        public const string PluginName = "K-RaldeTra";
        public const string PluginVersion = "1.14.0";

        /// <summary>
        /// Assigned first thing in Awake. The static helpers Log and LogOnce reach the plugin's
        /// logger through it and do nothing while it is still null.
        /// </summary>
        internal static TorviRexPlugin Instance;

        // ---------------- Config: 1 - General ----------------
        internal static ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// Read in Update with ZInput.GetKeyDown, so one press triggers one deposit rather than one
        /// per frame while held.
        /// </summary>
        internal static ConfigEntry<KeyCode> DepositKey;
        /// <summary>
        /// KeyCode.None makes Update skip the modifier test entirely. Any other key must be held
        /// down in the same frame the deposit key goes down.
        /// </summary>
        internal static ConfigEntry<KeyCode> DepositModifier;
        /// <summary>
        /// The AcceptableValueRange clamps both in-game edits and values read from the file, so a
        /// hand-edited 200 is read back as 50.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        /// <summary>
        /// Consulted only as the last check in CanTakeHotkey. The chat, console, menu, map and
        /// other checks there block the key whatever this is set to.
        /// </summary>
        internal static ConfigEntry<bool> AllowWhileInventoryOpen;

        // ---------------- Config: 2 - Filters ----------------
        internal static ConfigEntry<bool> IgnoreHotbar;
        internal static ConfigEntry<bool> IgnoreEquipped;
        internal static ConfigEntry<bool> DepositNonStackables;
        /// <summary>
        /// Bound after IgnoreEquipped but before DepositNonStackables in Awake. The configuration
        /// manager lists entries by bind order, not by the order of these field declarations.
        /// </summary>
        internal static ConfigEntry<bool> IgnoreAmmo;

        // ---------------- Config: 3 - Slot Locking ----------------
        internal static ConfigEntry<bool> SlotLockEnabled;
        internal static ConfigEntry<LockClick> SlotLockClick;
        internal static ConfigEntry<KeyCode> SlotLockModifier;
        /// <summary>
        /// Default is a half-transparent purple with alpha 0.5. The description states that the
        /// corner badge uses the same RGB at full opacity.
        /// </summary>
        internal static ConfigEntry<Color> SlotLockColor;

        // ---------------- Config: 4 - Messages ----------------
        internal static ConfigEntry<bool> CenterMessageEnabled;
        internal static ConfigEntry<bool> SummaryMessageEnabled;
        internal static ConfigEntry<string> SummaryMessage;
        internal static ConfigEntry<string> NothingToDepositMessage;
        internal static ConfigEntry<string> NoContainersMessage;

        // ---------------- Config: 5 - Center Message Tiers ----------------
        private const int TierCount = 6;
        /// <summary>
        /// Parallel to DefaultTierText, and both must hold exactly TierCount entries. Awake indexes
        /// them with i from 0 to TierCount-1, so a shorter array would throw
        /// IndexOutOfRangeException while binding. Index 0 is Tier1, so Tier1 defaults to 1 item
        /// and Tier6 to 500.
        /// </summary>
        private static readonly int[] DefaultTierMin = { 1, 2, 10, 50, 200, 500 };
        /// <summary>
        /// Default center-screen texts, one per tier. The {items} and {containers} tokens are
        /// written to the config file as literal braces and are the placeholders listed in
        /// PlaceholderHelp.
        /// </summary>
        private static readonly string[] DefaultTierText =
        {
            "One whole item. Great Job, Jackass.",
            "Great Job, Jackass",
            "{items} items stashed. Great Job, Jackass!",
            "Look at you go! {items} items. Great Job, Jackass!",
            "{items} items?! Your back thanks you. Great Job, Jackass!",
            "{items} ITEMS ACROSS {containers} CHESTS. Odin weeps. Great Job, Jackass!!"
        };
        /// <summary>
        /// Filled in Awake with one entry per tier, keyed Tier1MinItems to Tier6MinItems, so the
        /// array index is always the tier number minus one.
        /// </summary>
        internal static ConfigEntry<int>[] TierMinItems;
        /// <summary>
        /// Same indexing as TierMinItems. Entry i is bound right after TierMinItems[i], so a tier's
        /// count and text always share an index.
        /// </summary>
        internal static ConfigEntry<string>[] TierMessages;

        /// <summary>
        /// Starts with a space because Awake appends it directly after each tier's description
        /// sentence.
        /// </summary>
        private const string PlaceholderHelp =
            " Placeholders: {items} = number of items, {containers} = number of containers, {itemsWord} = item/items, {containersWord} = container/containers.";

        // ---------------- Config: 6 - Crafting Stock ----------------
        internal static ConfigEntry<bool> StockEnabled;
        internal static ConfigEntry<bool> StockInBuildMenu;
        internal static ConfigEntry<string> StockFormat;
        /// <summary>
        /// Chooses between the two text settings below. StockAmountFormat applies to InSlotNumber
        /// and StockFormat to LineBelowSlot, according to their descriptions.
        /// </summary>
        internal static ConfigEntry<StockDisplayMode> StockDisplay;
        internal static ConfigEntry<string> StockAmountFormat;
        internal static ConfigEntry<Color> StockEnoughColor;
        internal static ConfigEntry<Color> StockShortColor;
        internal static ConfigEntry<float> StockFontSize;
        internal static ConfigEntry<float> StockOffsetX;
        internal static ConfigEntry<float> StockOffsetY;
        /// <summary>
        /// Range 0–500 m. Unlike the other radius settings its floor is 0, which the description
        /// gives a special meaning instead of an empty search area.
        /// </summary>
        internal static ConfigEntry<float> StockRadius;
        /// <summary>
        /// The 0.25 s floor caps recounting at four times per second while a crafting screen is
        /// open.
        /// </summary>
        internal static ConfigEntry<float> StockRefreshSeconds;
        internal static ConfigEntry<bool> StockOnlyAccessible;

        // ---------------- Config: 7 - Craft From Containers ----------------
        internal static ConfigEntry<bool> CraftEnabled;
        internal static ConfigEntry<bool> CraftAllowBuilding;
        internal static ConfigEntry<float> CraftRadius;
        internal static ConfigEntry<bool> CraftIgnoreMoving;
        internal static ConfigEntry<bool> CraftOnlyPlayerBuilt;
        internal static ConfigEntry<bool> CraftFixColors;

        // ---------------- Config: 8 - Auto Refuel ----------------
        internal static ConfigEntry<bool> RefuelEnabled;
        /// <summary>
        /// Clamped to 1–120 seconds, so the check can never run more often than once per second.
        /// </summary>
        internal static ConfigEntry<float> RefuelInterval;
        internal static ConfigEntry<float> RefuelRadius;
        internal static ConfigEntry<bool> RefuelFireplaces;
        internal static ConfigEntry<bool> RefuelOvens;
        internal static ConfigEntry<bool> RefuelSmelters;
        /// <summary>
        /// The range starts at 1, so this threshold can never be set to zero through the config.
        /// </summary>
        internal static ConfigEntry<float> RefuelBelowPercent;
        /// <summary>
        /// Clamped to 0–10000. The default of 0 holds nothing back.
        /// </summary>
        internal static ConfigEntry<int> RefuelKeepReserve;
        internal static ConfigEntry<bool> RefuelLeaveOnePerChest;
        internal static ConfigEntry<bool> RefuelUseInventory;
        internal static ConfigEntry<string> RefuelExcluded;
        internal static ConfigEntry<bool> RefuelShowMessage;
        /// <summary>
        /// The five Fill* switches cover station inputs such as ore, wood, barley and flax. The
        /// Refuel* switches above cover fuel, so a smelter can be fuelled without being fed ore.
        /// </summary>
        internal static ConfigEntry<bool> FillSmelters;
        internal static ConfigEntry<bool> FillEitrRefinery;
        internal static ConfigEntry<bool> FillKilns;
        internal static ConfigEntry<bool> FillWindmills;
        internal static ConfigEntry<bool> FillSpinningWheels;

        // ---------------- Config: 9 - Death Message ----------------
        internal static ConfigEntry<bool> DeathMessageEnabled;
        /// <summary>
        /// A single string. The description asks for several messages to be joined with | and for
        /// {name} as the only placeholder.
        /// </summary>
        internal static ConfigEntry<string> DeathMessages;
        internal static ConfigEntry<DeathChatChannel> DeathMessageChannel;

        // ---------------- Config: 10 - Auto Repair ----------------
        internal static ConfigEntry<bool> AutoRepairEnabled;
        internal static ConfigEntry<bool> AutoRepairShowMessage;

        // ---------------- Config: 11 - Clock ----------------
        internal static ConfigEntry<bool> ClockEnabled;
        internal static ConfigEntry<string> ClockFormat;
        /// <summary>
        /// Clamped to 1–60. At 1 the minutes are shown as they are.
        /// </summary>
        internal static ConfigEntry<int> ClockMinuteStep;
        internal static ConfigEntry<ClockAnchor> ClockPosition;
        internal static ConfigEntry<float> ClockOffsetX;
        internal static ConfigEntry<float> ClockOffsetY;
        internal static ConfigEntry<float> ClockFontSize;
        internal static ConfigEntry<Color> ClockColor;

        // ---------------- Config: 12 - Ships & Banners ----------------
        internal static ConfigEntry<KeyCode> ShipEditModifier;
        /// <summary>
        /// Its description also covers Off, meaning no downloads at all. TrustedPlayers below is
        /// only meant to matter for the TrustedPlayersOnly choice.
        /// </summary>
        internal static ConfigEntry<CustomImageSource> ImagesFrom;
        /// <summary>
        /// A comma-separated list of character names held as one plain string.
        /// </summary>
        internal static ConfigEntry<string> TrustedPlayers;
        internal static ConfigEntry<string> FavoriteSailUrl;
        internal static ConfigEntry<bool> ApplyFavoriteWhenSteering;
        internal static ConfigEntry<bool> ShipNamesEnabled;
        internal static ConfigEntry<bool> ShowShipNameTags;
        internal static ConfigEntry<float> ShipNameTagDistance;
        internal static ConfigEntry<float> ShipNameTagHeight;
        internal static ConfigEntry<float> ShipNameTagFontSize;
        /// <summary>
        /// Declared before the banner settings but bound after them in Awake, so it is listed after
        /// BannerFlipImage in the configuration manager, because Order follows bind order.
        /// </summary>
        internal static ConfigEntry<Color> ShipNameTagColor;
        internal static ConfigEntry<bool> BannerFitImage;
        internal static ConfigEntry<bool> BannerFlipImage;

        // ---------------- Config: 13 - Sorting ----------------
        internal static ConfigEntry<bool> SortEnabled;
        internal static ConfigEntry<SortMode> SortModeSetting;
        internal static ConfigEntry<bool> SortSkipHotbar;
        internal static ConfigEntry<bool> SortMergeStacks;
        internal static ConfigEntry<float> SortPlayerOffsetX;
        internal static ConfigEntry<float> SortPlayerOffsetY;
        internal static ConfigEntry<float> SortChestOffsetX;
        internal static ConfigEntry<float> SortChestOffsetY;

        // ---------------- Config: 14 - Camera ----------------
        internal static ConfigEntry<float> BoatZoomMultiplier;

        // Detected at startup. If another mod of the same kind is installed, this
        // one backs off so the two don't count chests / repair / double-fuel.
        internal static bool OtherCraftModLoaded;
        /// <summary>
        /// Like OtherCraftModLoaded, set only in Start and never cleared, so the result holds for
        /// the rest of the session.
        /// </summary>
        internal static bool OtherRefuelModLoaded;
        internal static bool OtherRepairModLoaded;

        /// <summary>
        /// GUIDs that Start looks up in BepInEx's loaded-plugin dictionary. A match has to be the
        /// exact key, so an entry with different spelling is never detected.
        /// </summary>
        private static readonly string[] RepairMods =
        {
            "mtsukn.AutoRepair",
            "Tekla.AutoRepair",
            "aedenthorn.AutoRepair"
        };

        /// <summary>
        /// Any single match sets OtherCraftModLoaded. Every entry is still checked, so two matching
        /// plugins produce two warnings.
        /// </summary>
        private static readonly string[] CraftFromContainerMods =
        {
            "com.mikeg.valheim.nearbycrafting",
            "aedenthorn.CraftFromContainers",
            "Azumatt.AzuCraftyBoxes",
            "org.bepinex.plugins.craftfromcontainers",
            "com.maxsch.valheim.MultiUserChest"
        };

        /// <summary>
        /// Scanned the same way as the other two lists and feeds OtherRefuelModLoaded.
        /// </summary>
        private static readonly string[] RefuelMods =
        {
            "simplifydave.autorefillfires",
            "aedenthorn.AutoFuel"
        };

        /// <summary>
        /// Wraps Config.Bind so each entry carries a display name and a sort order for the
        /// configuration manager. Each call takes the current _order and then increments it, so the
        /// first setting bound gets Order 1000, the second 999, and so on. Higher values are listed
        /// first, so settings keep the order Awake binds them in. acceptableValue may be null,
        /// which means no range check.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, string dispName, T defaultValue, string description, AcceptableValueBase acceptableValue = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                DispName = dispName,
                Order = 1000 - _order++
            };
            // The section and key form the identity in the config file. The display name and Order
            // affect only how the entry is shown, so they can change without losing saved values.
            return Config.Bind(section, key, defaultValue,
                new ConfigDescription(description, acceptableValue, attributes));
        }

        /// <summary>
        /// Created in Awake with the plugin GUID as its id and used in OnDestroy to remove exactly
        /// these patches.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Kept so OnDestroy can dispose it. It may be null if WatchConfigFile failed before
        /// assigning it.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Written from the watcher's callbacks on a thread-pool thread and read on the main
        /// thread, hence volatile. It means only that at least one event happened, not how many.
        /// </summary>
        private volatile bool _configFileChanged;
        /// <summary>
        /// Unscaled time at which the pending reload should run. A value of 0 means no reload is
        /// pending.
        /// </summary>
        private float _reloadAt;
        /// <summary>
        /// Counter behind the falling Order values that Bind hands out. Only Bind touches it.
        /// </summary>
        private int _order;

        /// <summary>
        /// Runs once when BepInEx adds the plugin component. Instance is set before anything that
        /// may log, and every entry is bound before PatchAll. This order ensures no patched method
        /// can run while the static ConfigEntry fields are still null. The watcher starts last.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            // Values are saved when set.
            Config.SaveOnConfigSet = true;

            // Checked in Update only after the clock, boat camera and ship name tags have ticked,
            // so turning it off does not stop those three there.
            ModEnabled = Bind(
                "1 - General", "Enabled",
                "Mod enabled", true,
                "Turn the whole mod on or off.");

            DepositKey = Bind(
                "1 - General", "DepositKey",
                "Deposit key", KeyCode.F6,
                "Key that deposits your items into nearby matching containers.");

            DepositModifier = Bind(
                "1 - General", "DepositModifier",
                "Deposit modifier key", KeyCode.None,
                "Optional key that must be held together with the deposit key (e.g. LeftShift). None = no modifier.");

            // The range makes a zero or negative search radius impossible. Anything read outside
            // 1–50 is clamped to the nearest bound.
            Radius = Bind(
                "1 - General", "Radius",
                "Search radius (m)", 10f,
                "Radius in meters around you to search for containers.",
                new AcceptableValueRange<float>(1f, 50f));


            AllowWhileInventoryOpen = Bind(
                "1 - General", "AllowWhileInventoryOpen",
                "Works with inventory open", true,
                "Allow the deposit key to work while the inventory screen is open.");

            IgnoreHotbar = Bind(
                "2 - Filters", "IgnoreHotbar",
                "Skip hotbar", true,
                "Never deposit items in your hotbar (the top row of the inventory, slots 1-8).");

            IgnoreEquipped = Bind(
                "2 - Filters", "IgnoreEquipped",
                "Skip equipped items", true,
                "Never deposit items you have equipped (weapons, tools, armor, utility items).");

            IgnoreAmmo = Bind(
                "2 - Filters", "IgnoreAmmo",
                "Skip ammo", true,
                "Never deposit ammo (arrows, bolts and other ammo you can equip), even if a chest already has the same kind.");

            DepositNonStackables = Bind(
                "2 - Filters", "DepositNonStackables",
                "Deposit non-stackables", true,
                "Also deposit non-stacking items (tools, weapons, armor) when a container already has the same item.");

            SlotLockEnabled = Bind(
                "3 - Slot Locking", "Enabled",
                "Slot locking enabled", true,
                "Allow locking inventory slots so they are never deposited.");

            SlotLockClick = Bind(
                "3 - Slot Locking", "LockClick",
                "Lock mouse button", LockClick.MiddleClick,
                "Mouse button that locks / unlocks the inventory slot under the cursor (inventory open). Disabled = off.");

            // Defaults to None, so the modifier plus left-click path is off until a key is chosen.
            // The middle-click path in SlotLockClick works on its own.
            SlotLockModifier = Bind(
                "3 - Slot Locking", "LockModifierKey",
                "Lock modifier + left-click", KeyCode.None,
                "Optional alternative: hold this key and left-click a slot to lock / unlock it. None = off. " +
                "(LeftAlt is already used by Crop Utils, Better Archery and Equipment and Quick Slots.)");

            SlotLockColor = Bind(
                "3 - Slot Locking", "LockMarkerColor",
                "Lock marker color", new Color(0.6f, 0.2f, 0.95f, 0.5f),
                "Color of the marker drawn on locked slots (RGBA). The corner badge uses the same color at full opacity.");

            CenterMessageEnabled = Bind(
                "4 - Messages", "CenterMessageEnabled",
                "Show center message", true,
                "Show the big center-screen message after depositing (wording set by the tiers below).");

            SummaryMessageEnabled = Bind(
                "4 - Messages", "SummaryMessageEnabled",
                "Show summary message", true,
                "Show the small top-left summary / status messages.");

            SummaryMessage = Bind(
                "4 - Messages", "SummaryMessage",
                "Summary text", "Deposited {items} {itemsWord} into {containers} {containersWord}",
                "Top-left message after a successful deposit. Placeholders: {items} = number of items, {containers} = number of containers, {itemsWord} = item/items, {containersWord} = container/containers.");

            NothingToDepositMessage = Bind(
                "4 - Messages", "NothingToDepositMessage",
                "Nothing-to-deposit text", "Nothing to deposit",
                "Top-left message when nothing matched. Leave empty for no message.");

            NoContainersMessage = Bind(
                "4 - Messages", "NoContainersMessage",
                "No-containers text", "No containers in range",
                "Top-left message when no usable containers are nearby. Leave empty for no message.");

            // Both arrays are sized by TierCount. The loop reads DefaultTierMin and
            // DefaultTierText with the same index, so all four arrays must agree on length.
            TierMinItems = new ConfigEntry<int>[TierCount];
            TierMessages = new ConfigEntry<string>[TierCount];
            for (int i = 0; i < TierCount; i++)
            {
                // Config keys and display names are 1-based while the arrays are 0-based. For
                // example, i = 2 binds Tier3MinItems with default DefaultTierMin[2] = 10, and
                // Tier3Message with the third default text.
                int tier = i + 1;
                // Clamped to 0–100000. Six entries are bound whatever their values, and the
                // description assigns 0 the meaning of a disabled tier.
                TierMinItems[i] = Bind(
                    "5 - Center Message Tiers", "Tier" + tier + "MinItems",
                    "Tier " + tier + " - min items", DefaultTierMin[i],
                    "Tier " + tier + " is used when at least this many items were deposited (the highest matching tier wins). 0 = tier disabled.",
                    new AcceptableValueRange<int>(0, 100000));
                // Bound right after its MinItems partner, so Order values alternate count,
                // message, count, message. Each tier's two settings therefore sit together in the
                // configuration manager.
                TierMessages[i] = Bind(
                    "5 - Center Message Tiers", "Tier" + tier + "Message",
                    "Tier " + tier + " - message", DefaultTierText[i],
                    "Center-screen text for tier " + tier + ". Leave empty to disable this tier." + PlaceholderHelp);
            }

            StockEnabled = Bind(
                "6 - Crafting Stock", "Enabled",
                "Show stock at crafting", true,
                "Under each required material at a crafting station, show how many you carry and how many are in your storage boxes.");

            StockInBuildMenu = Bind(
                "6 - Crafting Stock", "ShowInBuildMenu",
                "Also show in build menu", false,
                "Also show the stock line under build-piece requirements (hammer, hoe, cultivator).");

            StockDisplay = Bind(
                "6 - Crafting Stock", "Display",
                "Where to show it", StockDisplayMode.InSlotNumber,
                "InSlotNumber = replace the number on each ingredient slot (always visible). LineBelowSlot = an extra line under the slot (can be cut off by the crafting panel).");

            StockAmountFormat = Bind(
                "6 - Crafting Stock", "SlotNumberFormat",
                "Slot number text", "{total}/{need}",
                "Text for the ingredient slot's number when Display = InSlotNumber. Default shows have (bag + chests) / need. Placeholders: {need}, {have}, {stored}, {total}, {missing}.");

            StockFormat = Bind(
                "6 - Crafting Stock", "Format",
                "Line below slot text", "{total} total\n<size=80%>{have} bag | {stored} box</size>",
                "Text shown under each requirement. Placeholders: {need} = amount required, {have} = in your inventory, {stored} = in storage boxes, {total} = have + stored, {missing} = how many more you need (0 if enough). \\n = new line. Unity rich text tags like <size=80%> and <color=#ff0> work.");

            StockEnoughColor = Bind(
                "6 - Crafting Stock", "EnoughColor",
                "Color when you have enough", new Color(0.55f, 0.95f, 0.55f, 1f),
                "Text color when inventory + storage covers the requirement.");

            StockShortColor = Bind(
                "6 - Crafting Stock", "ShortColor",
                "Color when short", new Color(1f, 0.55f, 0.35f, 1f),
                "Text color when inventory + storage is not enough.");

            StockFontSize = Bind(
                "6 - Crafting Stock", "FontSize",
                "Font size", 14f,
                "Font size of the stock text.",
                new AcceptableValueRange<float>(6f, 40f));

            StockOffsetX = Bind(
                "6 - Crafting Stock", "OffsetX",
                "Position offset X", 0f,
                "Move the stock text left (-) or right (+), in UI pixels.",
                new AcceptableValueRange<float>(-300f, 300f));

            StockOffsetY = Bind(
                "6 - Crafting Stock", "OffsetY",
                "Position offset Y", -2f,
                "Move the stock text up (+) or down (-), in UI pixels. 0 = just below the requirement slot.",
                new AcceptableValueRange<float>(-300f, 300f));

            StockRadius = Bind(
                "6 - Crafting Stock", "StorageRadius",
                "Storage search radius (m)", 0f,
                "Only count containers within this many meters of you. 0 = every container currently loaded around you (roughly your whole base).",
                new AcceptableValueRange<float>(0f, 500f));

            // Bound with a 0.25–10 s range, so a file value of 0 cannot make the count run every
            // frame.
            StockRefreshSeconds = Bind(
                "6 - Crafting Stock", "RefreshSeconds",
                "Storage refresh interval (s)", 1f,
                "How often storage boxes are re-counted while a crafting screen is open.",
                new AcceptableValueRange<float>(0.25f, 10f));

            StockOnlyAccessible = Bind(
                "6 - Crafting Stock", "OnlyAccessibleContainers",
                "Only count chests you can open", true,
                "Skip private chests you don't own and chests in wards you can't access. Graves are never counted.");

            CraftEnabled = Bind(
                "7 - Craft From Containers", "Enabled",
                "Craft from containers", true,
                "Crafting and upgrading can use materials from nearby containers. Your inventory is used first, then the nearest containers.");

            CraftAllowBuilding = Bind(
                "7 - Craft From Containers", "AllowBuilding",
                "Build from containers", true,
                "Building (hammer, hoe, cultivator) can also use materials from nearby containers.");

            // Its description names crafting, building and auto-refuel fuel, so this one value
            // sets the container reach for all three. Auto-refuel also has its own station radius,
            // RefuelRadius.
            CraftRadius = Bind(
                "7 - Craft From Containers", "ContainerRadius",
                "Container radius (m)", 30f,
                "How far from you (in meters) containers are used for crafting, building and auto-refuel fuel.",
                new AcceptableValueRange<float>(1f, 100f));

            CraftIgnoreMoving = Bind(
                "7 - Craft From Containers", "IgnoreCartsAndShips",
                "Ignore carts and ships", true,
                "Don't use containers on carts or ships (safer in multiplayer).");

            CraftOnlyPlayerBuilt = Bind(
                "7 - Craft From Containers", "OnlyPlayerBuiltContainers",
                "Only player-built containers", true,
                "Only use containers built by players, so dungeon and world loot chests are never touched.");

            CraftFixColors = Bind(
                "7 - Craft From Containers", "CountContainersInRequirementColors",
                "Requirement colors count containers", true,
                "Requirement slots only flash red when your inventory AND nearby containers together are short.");

            RefuelEnabled = Bind(
                "8 - Auto Refuel", "Enabled",
                "Auto refuel", true,
                "Every few seconds, top up fuel in nearby fires, ovens and smelters, and fill smelters, refineries, kilns, windmills and spinning wheels with their inputs, all from nearby containers.");

            RefuelInterval = Bind(
                "8 - Auto Refuel", "IntervalSeconds",
                "Check every (s)", 5f,
                "How often (in seconds) to check nearby fuel levels.",
                new AcceptableValueRange<float>(1f, 120f));

            RefuelRadius = Bind(
                "8 - Auto Refuel", "Radius",
                "Refuel radius (m)", 20f,
                "Fires, ovens, smelters and other processors within this many meters of you get refilled.",
                new AcceptableValueRange<float>(1f, 100f));

            RefuelFireplaces = Bind(
                "8 - Auto Refuel", "Fires",
                "Refuel fires", true,
                "Campfires, hearths, braziers, bonfires, torches, sconces, hot tubs and anything else that burns fuel.");

            RefuelOvens = Bind(
                "8 - Auto Refuel", "Ovens",
                "Refuel ovens", true,
                "Stone ovens and other cooking stations that use fuel.");

            RefuelSmelters = Bind(
                "8 - Auto Refuel", "Smelters",
                "Refuel smelters", true,
                "Fuel for smelters, blast furnaces (coal) and eitr refineries (sap).");

            FillSmelters = Bind(
                "8 - Auto Refuel", "FillSmelterOre",
                "Fill smelters & furnaces with ore", true,
                "Add ore and scrap (copper, tin, iron, silver, black metal, flametal...) to smelters and blast furnaces.");

            FillEitrRefinery = Bind(
                "8 - Auto Refuel", "FillEitrRefinery",
                "Fill eitr refineries", true,
                "Add soft tissue to eitr refineries.");

            FillKilns = Bind(
                "8 - Auto Refuel", "FillKilns",
                "Fill charcoal kilns", true,
                "Add wood to charcoal kilns. Careful: this turns the wood in your chests into coal. Use KeepReserve to hold some back.");

            FillWindmills = Bind(
                "8 - Auto Refuel", "FillWindmills",
                "Fill windmills", true,
                "Add barley to windmills.");

            FillSpinningWheels = Bind(
                "8 - Auto Refuel", "FillSpinningWheels",
                "Fill spinning wheels", true,
                "Add flax to spinning wheels.");

            // Percent of max fuel. With the default of 100, any station that is not completely
            // full is eligible.
            RefuelBelowPercent = Bind(
                "8 - Auto Refuel", "RefillBelowPercent",
                "Refill below (%)", 100f,
                "Only refuel when fuel drops below this percent of max. 100 = keep everything topped off.",
                new AcceptableValueRange<float>(1f, 100f));

            // Applies per item kind, not as a total. With 10, each of wood, ore, coal and the rest
            // keeps 10 in the containers.
            RefuelKeepReserve = Bind(
                "8 - Auto Refuel", "KeepReserve",
                "Keep in reserve", 0,
                "Leave at least this many of each fuel or input item (wood, ore, coal...) in your containers.",
                new AcceptableValueRange<int>(0, 10000));

            RefuelLeaveOnePerChest = Bind(
                "8 - Auto Refuel", "LeaveOneInEachChest",
                "Leave 1 in each chest", true,
                "Never take the last fuel/input item out of a chest, so F6 auto-deposit still knows that chest is where it goes.");

            RefuelUseInventory = Bind(
                "8 - Auto Refuel", "UseInventoryFuel",
                "Also use your inventory", false,
                "If the containers run out, also take fuel and inputs (ore, wood...) from your own inventory.");

            RefuelExcluded = Bind(
                "8 - Auto Refuel", "ExcludedObjects",
                "Never refuel these", "",
                "Comma-separated prefab names to never refuel, e.g. piece_groundtorch_wood, piece_brazierceiling01.");

            RefuelShowMessage = Bind(
                "8 - Auto Refuel", "ShowMessage",
                "Show refuel message", false,
                "Show a small top-left message when something was refueled.");

            DeathMessageEnabled = Bind(
                "9 - Death Message", "Enabled",
                "Announce your deaths", true,
                "When you die, post a message in chat.");

            DeathMessages = Bind(
                "9 - Death Message", "Messages",
                "Death message(s)", "I WAS AN IDIOT AND I DIED HAHAHAHAHAHA",
                "What you say in chat when you die. Separate several with | and one is picked at random. {name} = your character's name.");

            DeathMessageChannel = Bind(
                "9 - Death Message", "Channel",
                "Chat channel", DeathChatChannel.Shout,
                "Shout = everyone in the world sees it. Normal = only players near you.");

            AutoRepairEnabled = Bind(
                "10 - Auto Repair", "Enabled",
                "Auto repair at stations", true,
                "When you open a crafting station, repair everything in your inventory that station can repair.");

            AutoRepairShowMessage = Bind(
                "10 - Auto Repair", "ShowMessage",
                "Show repair message", true,
                "Show \"Repaired N items\" when something was repaired.");

            ClockEnabled = Bind(
                "11 - Clock", "Enabled",
                "Show clock", true,
                "Show an in-game 12-hour clock with the current weather.");

            ClockFormat = Bind(
                "11 - Clock", "Format",
                "Clock text", "{time}  |  {weather}",
                "Placeholders: {time} = e.g. 7:45 PM, {weather} = current weather, {conditions} = Cold/Freezing/Wet, {day} = day number. \\n = new line. Example: Day {day}  {time}  {weather} ({conditions})");

            ClockMinuteStep = Bind(
                "11 - Clock", "MinuteStep",
                "Round minutes to", 1,
                "Show the time in steps of this many minutes (1 = every minute, 5 = 7:45, 7:50...).",
                new AcceptableValueRange<int>(1, 60));

            ClockPosition = Bind(
                "11 - Clock", "Position",
                "Screen position", ClockAnchor.TopCenter,
                "Which corner/edge of the screen the clock sits in.");

            ClockOffsetX = Bind(
                "11 - Clock", "OffsetX",
                "Offset X", 0f,
                "Move the clock left (-) or right (+), in UI pixels.",
                new AcceptableValueRange<float>(-2000f, 2000f));

            ClockOffsetY = Bind(
                "11 - Clock", "OffsetY",
                "Offset Y", -10f,
                "Move the clock up (+) or down (-), in UI pixels.",
                new AcceptableValueRange<float>(-2000f, 2000f));

            ClockFontSize = Bind(
                "11 - Clock", "FontSize",
                "Font size", 22f,
                "Clock text size.",
                new AcceptableValueRange<float>(8f, 60f));

            ClockColor = Bind(
                "11 - Clock", "Color",
                "Text color", new Color(1f, 0.93f, 0.75f, 1f),
                "Clock text color.");

            // Defaults to LeftAlt, unlike the slot-lock modifier, which defaults to None.
            ShipEditModifier = Bind(
                "12 - Ships & Banners", "EditModifierKey",
                "Edit modifier key", KeyCode.LeftAlt,
                "Hold this while looking at a ship or banner: + Use sets the image, + Shift + Use names a ship. None = no key needed.");

            ImagesFrom = Bind(
                "12 - Ships & Banners", "ShowImagesFrom",
                "Show custom images from", CustomImageSource.Everyone,
                "Everyone = show every custom sail/banner. TrustedPlayersOnly = only images set by you or the players listed below. Off = never download or show custom images. (Your game downloads the image from its URL, so that site sees your IP.)");

            TrustedPlayers = Bind(
                "12 - Ships & Banners", "TrustedPlayers",
                "Trusted players", "",
                "Comma-separated character names whose images you'll see when ShowImagesFrom = TrustedPlayersOnly.");

            FavoriteSailUrl = Bind(
                "12 - Ships & Banners", "FavoriteSailUrl",
                "Favorite sail image URL", "",
                "If set, this image is put on the sail when you take the helm of a ship.");

            ApplyFavoriteWhenSteering = Bind(
                "12 - Ships & Banners", "ApplyFavoriteWhenSteering",
                "Apply favorite when steering", true,
                "Put your favorite sail image on any ship you start steering.");

            ShipNamesEnabled = Bind(
                "12 - Ships & Banners", "ShipNames",
                "Ship names", true,
                "Allow naming ships and show their names.");

            ShowShipNameTags = Bind(
                "12 - Ships & Banners", "ShowNameTags",
                "Floating ship names", true,
                "Show ship names floating above the ships.");

            ShipNameTagDistance = Bind(
                "12 - Ships & Banners", "NameTagDistance",
                "Name visible within (m)", 10f,
                "Ship names only show when you're within this many meters of the ship.",
                new AcceptableValueRange<float>(1f, 300f));

            ShipNameTagHeight = Bind(
                "12 - Ships & Banners", "NameTagHeight",
                "Name height above ship (m)", 9f,
                "How high above the ship the name floats.",
                new AcceptableValueRange<float>(0f, 40f));

            ShipNameTagFontSize = Bind(
                "12 - Ships & Banners", "NameTagFontSize",
                "Name font size", 26f,
                "Floating name size.",
                new AcceptableValueRange<float>(8f, 60f));

            BannerFitImage = Bind(
                "12 - Ships & Banners", "BannerFitImage",
                "Fit image to banner", true,
                "Show the whole custom image once across hanging banners (fixes the cut-in-half, mirrored look of the game's banner layout).");

            BannerFlipImage = Bind(
                "12 - Ships & Banners", "BannerFlipImage",
                "Flip banner image", false,
                "Mirror custom banner images left-to-right. Turn on if your banner image shows up backwards.");

            // Bound after BannerFitImage and BannerFlipImage even though the field is declared
            // before them.
            ShipNameTagColor = Bind(
                "12 - Ships & Banners", "NameTagColor",
                "Name color", new Color(1f, 0.85f, 0.4f, 1f),
                "Floating name color.");

            SortEnabled = Bind(
                "13 - Sorting", "Enabled",
                "Sort buttons", true,
                "Show a Sort button on your inventory and on open chests. Left-click sorts, right-click changes the sort mode.");

            SortModeSetting = Bind(
                "13 - Sorting", "Mode",
                "Sort by", SortMode.Name,
                "Name = A to Z. Type = weapons, ammo, shields, armor, utility, tools, food, fish, materials, trophies. Value = most valuable stacks first. Quality = highest upgrade level first. Power = strongest damage / armor / block first. Weight = heaviest stacks first.");

            SortSkipHotbar = Bind(
                "13 - Sorting", "SkipHotbar",
                "Keep hotbar in place", true,
                "Don't move items in your hotbar (top row) when sorting your inventory. Locked slots never move either.");

            SortMergeStacks = Bind(
                "13 - Sorting", "MergeStacks",
                "Merge partial stacks", true,
                "Combine partial stacks of the same item while sorting.");

            SortPlayerOffsetX = Bind(
                "13 - Sorting", "InventoryButtonOffsetX",
                "Inventory button X", 0f,
                "Move your inventory's Sort button left (-) or right (+).",
                new AcceptableValueRange<float>(-1500f, 1500f));

            SortPlayerOffsetY = Bind(
                "13 - Sorting", "InventoryButtonOffsetY",
                "Inventory button Y", 4f,
                "Move your inventory's Sort button up (+) or down (-).",
                new AcceptableValueRange<float>(-1500f, 1500f));

            SortChestOffsetX = Bind(
                "13 - Sorting", "ChestButtonOffsetX",
                "Chest button X", 0f,
                "Move the chest Sort button left (-) or right (+).",
                new AcceptableValueRange<float>(-1500f, 1500f));

            SortChestOffsetY = Bind(
                "13 - Sorting", "ChestButtonOffsetY",
                "Chest button Y", 4f,
                "Move the chest Sort button up (+) or down (-).",
                new AcceptableValueRange<float>(-1500f, 1500f));

            // Clamped to 1–10. At 1 the boat zoom limit equals the game's normal limit, as the
            // description states.
            BoatZoomMultiplier = Bind(
                "14 - Camera", "BoatZoomMultiplier",
                "Boat zoom-out multiplier", 3f,
                "How far you can zoom the camera out while on a boat, as a multiple of the game's normal limit. 1 = vanilla, 3 = triple.",
                new AcceptableValueRange<float>(1f, 10f));

            // Patches every Harmony patch class in this assembly under the plugin GUID. The call
            // comes after all settings are bound so patched code never reads an unbound entry.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // Started after binding and patching. If it fails the plugin still loads; only
            // reloading on file changes is lost.
            WatchConfigFile();
            // Logged only when Awake reaches its end, so a missing line points to an exception
            // earlier in binding or patching.
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Watches only this plugin's own config file, by its directory plus an exact file-name
        /// filter. LastWrite and Size catch in-place saves. FileName together with the Created and
        /// Renamed events catches editors that save by writing a new file and renaming or
        /// recreating it. Every handler only sets a flag.
        /// </summary>
        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                _watcher.Changed += OnConfigFileEvent;
                _watcher.Created += OnConfigFileEvent;
                _watcher.Renamed += OnConfigFileEvent;
                _watcher.IncludeSubdirectories = false;
                // With no synchronizing object the events arrive on thread-pool threads. That is
                // why the handler does no Unity or config work itself.
                _watcher.SynchronizingObject = null;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing directory, disables reloading on file changes.
                // In-game edits are still saved because SaveOnConfigSet is on.
                Logger.LogWarning("Could not watch config file for changes: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs off the main thread for every Changed, Created or Renamed event. It only sets the
        /// volatile flag that ReloadConfigIfChanged picks up on the next frame.
        /// </summary>
        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            _configFileChanged = true;
        }

        /// <summary>
        /// Called every frame from Update. Each time the flag is seen, it is cleared and the
        /// deadline moves to now + 0.5 s, so a burst of events keeps pushing the reload back. For
        /// example, events seen at 10.0 s and 10.3 s set _reloadAt to 10.5 and then 10.8. The
        /// reload runs on the first frame at or after 10.8, and _reloadAt then returns to 0.
        /// </summary>
        private void ReloadConfigIfChanged()
        {
            // The file watcher may fire several times while an editor is
            // saving, so wait half a second after the last change and reload
            // once on the main thread.
            if (_configFileChanged)
            {
                _configFileChanged = false;
                // Unscaled time keeps the half-second delay the same when the game is paused or
                // the time scale changes.
                _reloadAt = Time.unscaledTime + 0.5f;
            }

            // The > 0 test matters because 0 marks that nothing is scheduled. Without it the
            // unscaled clock would satisfy the second condition on every frame.
            if (_reloadAt > 0f && Time.unscaledTime >= _reloadAt)
            {
                // Reset before Reload, so a reload that throws is not retried every frame. A new
                // file event is needed to try again.
                _reloadAt = 0f;
                try
                {
                    // Reads the file back into every bound entry, so the static fields show the
                    // edited values from the next .Value read on.
                    Config.Reload();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Config reload failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs once after Awake, before the first Update. The lookups happen here rather than in
        /// Awake so that plugins loaded after this one have been registered too.
        /// </summary>
        private void Start()
        {
            // Each list is scanned in full. A match sets the flag and logs a warning naming the
            // GUID, and a second match just logs again.
            foreach (string modId in CraftFromContainerMods)
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(modId))
                {
                    OtherCraftModLoaded = true;
                    Logger.LogWarning("Another craft-from-containers mod is installed (" + modId + "). This mod's Craft From Containers is turned OFF to avoid counting chests twice. Remove that mod to use ours.");
                }
            }
            foreach (string modId in RepairMods)
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(modId))
                {
                    OtherRepairModLoaded = true;
                    Logger.LogWarning("Another auto-repair mod is installed (" + modId + "). This mod's Auto Repair is turned OFF. Remove that mod to use ours.");
                }
            }
            foreach (string modId in RefuelMods)
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(modId))
                {
                    OtherRefuelModLoaded = true;
                    Logger.LogWarning("Another auto-refuel mod is installed (" + modId + "). This mod's Auto Refuel is turned OFF to avoid double refueling. Remove that mod to use ours.");
                }
            }
        }

        /// <summary>
        /// Both fields are null-checked because Awake may not have reached them. UnpatchAll(Id)
        /// removes only patches registered under this plugin's Harmony id and leaves other plugins'
        /// patches in place.
        /// </summary>
        private void OnDestroy()
        {
            if (_watcher != null)
            {
                // Disposing stops further events, so no flag is set after the plugin is gone.
                _watcher.Dispose();
            }
            if (_harmony != null)
            {
                _harmony.UnpatchAll(_harmony.Id);
            }
        }

        private void Update()
        {
            // Runs before any enabled or player check, so config edits are picked up even in the
            // main menu or with the mod disabled.
            ReloadConfigIfChanged();
            // These three tick every frame ahead of the ModEnabled check and are called without a
            // player, so they must handle having no local player themselves.
            ClockHud.Tick();
            BoatCamera.Apply();
            ShipNameTags.Tick();
            if (!ModEnabled.Value)
            {
                return;
            }
            // Null while no character is loaded, such as in the main menu or during loading.
            // Everything below needs a player.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Slot-lock input and refuelling run every frame with a player, whether or not the
            // deposit key is pressed. Each receives the player rather than looking it up again.
            SlotLockInput.Poll(player);
            Refueler.Tick(player);

            // The cheapest test runs first, so most frames end here without touching the UI
            // checks.
            if (!ZInput.GetKeyDown(DepositKey.Value, false))
            {
                return;
            }

            // With DepositModifier = LeftShift, F6 alone does nothing and Shift+F6 deposits. With
            // None this test is skipped.
            if (DepositModifier.Value != KeyCode.None && !ZInput.GetKey(DepositModifier.Value, false))
            {
                return;
            }

            // Checked only after the key combination matched, so the UI state is queried only on
            // frames where a deposit could happen.
            if (!CanTakeHotkey())
            {
                return;
            }

            // Runs at most once per key press, because GetKeyDown is true only on the frame the
            // key goes down.
            Depositor.DepositNearby(player);
        }

        /// <summary>
        /// Returns false when the key press belongs to other UI: typing in chat, the console or a
        /// text box, or an open menu, map, trader window or free-fly camera. Any one of these
        /// blocks the deposit. The inventory screen blocks it only when AllowWhileInventoryOpen is
        /// off.
        /// </summary>
        private static bool CanTakeHotkey()
        {
            // Chat.instance is null-checked before use. The remaining checks are static calls made
            // without an instance.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible())
            {
                return false;
            }
            if (TextInput.IsVisible())
            {
                return false;
            }
            if (Menu.IsVisible())
            {
                return false;
            }
            if (Minimap.IsOpen())
            {
                return false;
            }
            if (StoreGui.IsVisible())
            {
                return false;
            }
            if (GameCamera.InFreeFly())
            {
                return false;
            }
            // The last check, so when the inventory is open and allowed, all the earlier blockers
            // still apply.
            if (!AllowWhileInventoryOpen.Value && InventoryGui.IsVisible())
            {
                return false;
            }
            // Reached only when no blocker matched.
            return true;
        }

        /// <summary>
        /// Info-level logging for other classes. It silently drops the message if called before
        /// Awake has set Instance.
        /// </summary>
        internal static void Log(string msg)
        {
            if (Instance != null)
            {
                Instance.Logger.LogInfo(msg);
            }
        }

        /// <summary>
        /// Keys already reported by LogOnce. The set is static and never cleared, so each key warns
        /// at most once for as long as the game process runs.
        /// </summary>
        private static readonly HashSet<string> LoggedKeys = new HashSet<string>();

        internal static void LogOnce(string key, string msg)
        {
            // HashSet.Add returns false for a key already present, which suppresses the repeat.
            // Because of the short-circuit, a call made while Instance is null does not record its
            // key, so the same warning can still appear later.
            if (Instance == null || !LoggedKeys.Add(key))
            {
                return;
            }
            // Logs at Warning level, unlike Log, which uses Info.
            Instance.Logger.LogWarning(msg);
        }
    }
}
