/*
 * Patches the game through Harmony to add four features. A real click on the crafting station the
 * local player is using restores their worn items' durability. The boat camera's max zoom is
 * scaled from the value read when each camera wakes. A HUD label is refreshed from EnvMan every
 * quarter second. Requirement checks raise CraftScope.CountDepth so CountItems and HaveItem on the
 * local inventory add what ContainerSource finds in nearby usable containers. ConsumeResources
 * raises ConsumeDepth so RemoveItem by name takes the shortfall from those containers and leaves
 * vanilla only the carried amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace PelveZa
{
    /// <summary>Repairs every equipped item of the local player to full durability
    /// when they interact with the crafting station they are using. Off by default;
    /// skipped when another repair mod is loaded.</summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    internal static class CraftingStation_Interact_AutoRepair_Patch
    {
        // InventoryGui.CanRepair is private.
        private static readonly MethodInfo CanRepair = AccessTools.Method(
            typeof(InventoryGui), "CanRepair", new[] { typeof(ItemDrop.ItemData) });

        /// <summary>
        /// Harmony fills __instance with the station, and fills user and repeat from Interact's own
        /// arguments, matched by name; the repair runs after vanilla Interact has finished.
        /// </summary>
        private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
        {
            // The whole body sits in one try, so a failure in the reflective call or a game API is
            // reported through LogOnce instead of escaping into Interact's caller.
            try
            {
                if (repeat) return; // only on a real click
                if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.AutoRepairEnabled.Value) return;
                if (TorviRexPlugin.OtherRepairModLoaded) return;

                // The pattern match rejects a null or non-player user and binds player in one
                // step; remote players are then filtered out.
                if (!(user is Player player) || player != Player.m_localPlayer) return;
                // Repairs happen only when the clicked station is the one the player is currently
                // using, not for any station they touch.
                if (player.GetCurrentCraftingStation() != __instance) return;

                InventoryGui gui = InventoryGui.instance;
                // CanRepair is null when the reflective lookup found no matching method, so the
                // loop below would have nothing to call.
                if (gui == null || CanRepair == null) return;

                var worn = new List<ItemDrop.ItemData>();
                // GetWornItems fills the list it is given, so a fresh list per click keeps counts
                // from earlier clicks out.
                player.GetInventory().GetWornItems(worn);

                int repaired = 0;
                foreach (var item in worn)
                {
                    if (item == null) continue;
                    // Invoke returns the result boxed, and the cast unboxes it; items the GUI
                    // would refuse to repair here are left untouched.
                    if (!((bool)CanRepair.Invoke(gui, new object[] { item }))) continue; // valid & repairable
                    float max = item.GetMaxDurability();
                    // Example: durability 80 with max 100 becomes 100 and counts once; an item
                    // already at 100 is skipped, so it never inflates the count.
                    if (item.m_durability >= max) continue; // already full
                    item.m_durability = max;
                    repaired++;
                }

                // Nothing needed repair, so no effect plays and no message appears; clicking a
                // station with intact gear stays silent.
                if (repaired <= 0) return;

                // Effect feedback: the station's repair-done effect prefab.
                if (__instance.m_repairItemDoneEffects != null)
                    __instance.m_repairItemDoneEffects.Create(__instance.transform.position, Quaternion.identity);

                // The message pluralizes by count: 1 gives "Repaired 1 item", 3 gives "Repaired 3
                // items".
                if (TorviRexPlugin.AutoRepairShowMessage.Value)
                    player.Message(MessageHud.MessageType.Center,
                        $"Repaired {repaired} item{(repaired == 1 ? "" : "s")}");
            }
            catch (Exception e)
            {
                // Only the exception message is logged, under the "autorepair" key.
                TorviRexPlugin.LogOnce("autorepair", "Auto-repair failed: " + e.Message);
            }
        }
    }

    /// <summary>Scales the camera's max zoom distance while on a boat by
    /// BoatZoomMultiplier (vanilla value when the mod is disabled).</summary>
    internal static class BoatCamera
    {
        /// <summary>
        /// The camera whose vanilla value is stored; Apply compares it with GameCamera.instance to
        /// notice a new camera.
        /// </summary>
        private static GameCamera _camera;
        /// <summary>
        /// -1 marks "not captured yet"; Apply does nothing while this is zero or below.
        /// </summary>
        private static float _vanillaMax = -1f;
        /// <summary>
        /// Keeps the vanilla value from being logged more than once per session.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// Reads m_maxDistanceBoat before any scaling, so the stored value is the unscaled one.
        /// Calling it again on a camera already scaled would store the scaled value, which is why
        /// Apply only recaptures when the instance changes.
        /// </summary>
        public static void Capture(GameCamera cam)
        {
            if (cam == null) return;
            _camera = cam;
            _vanillaMax = cam.m_maxDistanceBoat;
            if (!_logged)
            {
                _logged = true;
                TorviRexPlugin.Log("Boat camera: vanilla max zoom on boats is " + _vanillaMax + " m.");
            }
            // The multiplier is applied straight away, so a new camera starts with the scaled
            // zoom.
            Apply();
        }

        /// <summary>
        /// Repeated calls write the field only when it differs from the target, so calling this
        /// often changes nothing once the value is in place.
        /// </summary>
        public static void Apply()
        {
            try
            {
                GameCamera cam = GameCamera.instance;
                if (cam == null) return;
                // Capture itself ends in Apply, and by then cam equals _camera, so the multiplier
                // still lands on this call and the recursion stops after one step.
                if (cam != _camera) { Capture(cam); return; }
                if (_vanillaMax <= 0f) return;
                // The multiplier is clamped to at least 1, so zoom is never shortened. Example:
                // with a vanilla value of 10, a multiplier of 2.5 gives 25, while 0.5 gives 10. A
                // disabled mod also gives 10, which restores vanilla.
                float m = TorviRexPlugin.ModEnabled.Value
                    ? Mathf.Max(1f, TorviRexPlugin.BoatZoomMultiplier.Value)
                    : 1f;
                float target = _vanillaMax * m;
                // The approximate comparison avoids rewriting a value that already matches after
                // float rounding.
                if (!Mathf.Approximately(cam.m_maxDistanceBoat, target))
                    cam.m_maxDistanceBoat = target;
            }
            catch (Exception e)
            {
                TorviRexPlugin.LogOnce("boatcam", "Boat camera error: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Every new GameCamera passes itself to BoatCamera as soon as Awake finishes, before Apply has
    /// ever touched it.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class GameCamera_Awake_BoatZoom_Patch
    {
        private static void Postfix(GameCamera __instance) => BoatCamera.Capture(__instance);
    }

    /// Custom in-game time display (opt-in). Shows the in-game time in 12-hour format
    /// (e.g. "8:56 PM") with the current weather and conditions, from a configurable
    /// template. Read-only: it only observes <c>EnvMan.GetDayFraction()</c> and
    /// <c>EnvMan.GetCurrentEnvironment()</c>. Lives in its own GameObject parented to
    /// Hud.m_rootObject; Tick is called once per frame.
    internal static class ClockHud
    {
        /// <summary>
        /// Also the lookup key Create uses to find an existing label under the HUD root.
        /// </summary>
        private const string ObjectName = "TorviRex_Clock";
        /// <summary>
        /// Unscaled time keeps the refresh going while the game's time scale is changed or zero.
        /// </summary>
        private const float UpdateInterval = 0.25f;      // text refresh cadence (seconds), unscaled time

        /// <summary>
        /// Null until Create succeeds; Unity's == reports a destroyed label as null, so losing the
        /// HUD leads to a fresh Create on the next Tick.
        /// </summary>
        private static TextMeshProUGUI _text;
        /// <summary>
        /// Starts at 0, so the first visible Tick refreshes at once.
        /// </summary>
        private static float _nextUpdate;

        // Weather name -> friendly display name (only entries where the raw name is ugly/unclear).
        private static readonly Dictionary<string, string> WeatherNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Clear", "Clear" }, { "Twilight_Clear", "Clear" }, { "Heath clear", "Clear" },
                { "nofogts", "Clear" }, { "Mistlands_clear", "Clear" },
                { "Misty", "Misty" }, { "Ashlands_misty", "Misty" },
                { "DeepForest Mist", "Forest Mist" },
                { "Darklands_dark", "Dark" },
                { "Rain", "Rain" }, { "LightRain", "Light Rain" },
                { "Mistlands_rain", "Rain" }, { "SwampRain", "Swamp Rain" },
                { "ThunderStorm", "Thunderstorm" }, { "Mistlands_thunder", "Thunderstorm" },
                { "Snow", "Snow" }, { "Twilight_Snow", "Snow" },
                { "SnowStorm", "Snowstorm" }, { "Twilight_SnowStorm", "Snowstorm" },
                { "Ashrain", "Ash Rain" }, { "Ashlands_ashrain", "Ash Rain" },
                { "Ashlands_storm", "Ash Storm" }, { "Ashlands_CinderRain", "Cinder Rain" },
                { "Eikthyr", "Boss Storm" }, { "GDKing", "Eerie" },
                { "Bonemass", "Toxic" }, { "Moder", "Blizzard" },
                { "GoblinKing", "Ominous" }, { "Queen", "Ominous" },
                { "Fader", "Inferno" },
                { "Crypt", "Crypt" }, { "SunkenCrypt", "Sunken Crypt" },
                { "Caves", "Cave" },
                { "InfectedMine", "Infested Mine" },
            };

        /// <summary>Called once per frame. Creates the clock lazily,
        /// then keeps it positioned/tinted/toggled from config and refreshes its text.</summary>
        public static void Tick()
        {
            // Any exception is caught per frame and logged once under "clock", so a bad config
            // value cannot break the frame loop.
            try
            {
                // Shown only when the mod and the clock are enabled and there is a live
                // world (Hud root + EnvMan instance + local player). Otherwise hide it but
                // keep the GameObject so re-enabling just flips SetActive back.
                if (!TorviRexPlugin.ModEnabled.Value || !TorviRexPlugin.ClockEnabled.Value
                    || Hud.instance == null || Hud.instance.m_rootObject == null
                    || EnvMan.instance == null || Player.m_localPlayer == null)
                {
                    // SetActive is called only on a real change of state, not every frame.
                    if (_text != null && _text.gameObject.activeSelf)
                        _text.gameObject.SetActive(false);
                    return;
                }

                if (_text == null)
                    Create();
                // Create can still leave _text null when an object with that name exists but
                // carries no TextMeshProUGUI.
                if (_text == null) return;

                if (!_text.gameObject.activeSelf)
                    _text.gameObject.SetActive(true);

                // Example: a refresh at 10.00 s sets the next to 10.25 s, and frames in between
                // return here. Layout and config changes therefore show within a quarter second;
                // after being hidden, a stale _nextUpdate lets the first frame refresh at once.
                if (Time.unscaledTime < _nextUpdate) return;
                _nextUpdate = Time.unscaledTime + UpdateInterval;

                // Layout is reapplied on every refresh, so position, size and color changes from
                // config show without re-creating the label.
                ApplyLayout();
                _text.text = BuildText();
            }
            catch (Exception e)
            {
                TorviRexPlugin.LogOnce("clock", "Clock error: " + e.Message);
            }
        }

        /// <summary>
        /// Runs only from Tick after the live-world checks, so Hud.instance and its root are not
        /// null here.
        /// </summary>
        private static void Create()
        {
            Transform root = Hud.instance.m_rootObject.transform;
            Transform existing = root.Find(ObjectName);   // survive re-creation after reloads
            if (existing != null)
                _text = existing.GetComponent<TextMeshProUGUI>();
            else
                _text = CreateHudText(ObjectName, root);

            if (_text == null) return;
            GameObject go = _text.gameObject;

            _text.raycastTarget = false;     // never eat clicks/hover on the HUD behind it
            // Rich text lets TMP tags written in the format template render as styling.
            _text.richText = true;
            _text.enableAutoSizing = false;
            // Overflow draws text past the 600 by 40 box instead of cutting it off or shrinking
            // it.
            _text.overflowMode = TextOverflowModes.Overflow;

            // Enough height for two lines (time + weather) and wide enough for
            // any alignment.
            ((RectTransform)go.transform).sizeDelta = new Vector2(600f, 40f);
            // Positioning right away keeps the label from appearing for a frame at the
            // RectTransform's default place.
            ApplyLayout();
        }

        /// <summary>Copies the vanilla hover-name font/material so HUD labels match the game.</summary>
        internal static TextMeshProUGUI CreateHudText(string name, Transform parent)
        {
            // The object stays inactive while its RectTransform, parent and TMP component are set
            // up, and is activated once at the end.
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            // With worldPositionStays false, the local position, scale and rotation stay relative
            // to the HUD root rather than being adjusted to keep a world pose.
            go.transform.SetParent(parent, false);

            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            TMP_Text vanilla = Hud.instance != null ? Hud.instance.m_hoverName : null;
            // Without a hover-name label or font, TMP's default font and material stay in place.
            if (vanilla != null && vanilla.font != null)
            {
                text.font = vanilla.font;
                text.fontSharedMaterial = vanilla.fontSharedMaterial;
            }

            go.SetActive(true);
            return text;
        }

        /// <summary>Pivots/alignment per configured corner + offsets.</summary>
        private static void ApplyLayout()
        {
            // Runs only after _text is known to be non-null, from Tick and Create.
            RectTransform rt = (RectTransform)_text.transform;
            Vector2 pivot;
            TextAlignmentOptions align;

            // The default branch covers the top-center position and any value not listed, giving a
            // top-center pivot.
            switch (TorviRexPlugin.ClockPosition.Value)
            {
                case ClockAnchor.TopLeft:     pivot = new Vector2(0f, 1f); align = TextAlignmentOptions.TopLeft; break;
                case ClockAnchor.TopRight:    pivot = new Vector2(1f, 1f); align = TextAlignmentOptions.TopRight; break;
                case ClockAnchor.BottomLeft:  pivot = new Vector2(0f, 0f); align = TextAlignmentOptions.BottomLeft; break;
                case ClockAnchor.BottomCenter:pivot = new Vector2(0.5f, 0f); align = TextAlignmentOptions.Bottom; break;
                case ClockAnchor.BottomRight: pivot = new Vector2(1f, 0f); align = TextAlignmentOptions.BottomRight; break;
                default:                      pivot = new Vector2(0.5f, 1f); align = TextAlignmentOptions.Top; break;
            }

            // Anchors and pivot share one point, so the offsets are measured from that screen
            // corner and the text grows away from it. Example: BottomRight with offsets (-20, 20)
            // puts the label's bottom-right corner 20 units left of and above the screen corner.
            rt.anchorMin = pivot;
            rt.anchorMax = pivot;
            rt.pivot = pivot;
            rt.anchoredPosition = new Vector2(TorviRexPlugin.ClockOffsetX.Value, TorviRexPlugin.ClockOffsetY.Value);

            _text.alignment = align;
            // Font size and color are read from config on every refresh, like the position.
            _text.fontSize = TorviRexPlugin.ClockFontSize.Value;
            _text.color = TorviRexPlugin.ClockColor.Value;
        }

        private static string BuildText()
        {
            EnvMan env = EnvMan.instance;

            // In-game time from EnvMan, read-only.
            int totalMinutes = Mathf.FloorToInt(Mathf.Repeat(env.GetDayFraction(), 1f) * 24f * 60f);
            // Repeat wraps the day fraction into [0,1). Example: 0.8725 × 1440 = 1256.4, floored
            // to 1256; with a step of 5 it snaps to 1255, giving hour24 20 and minute 55, so "8:55
            // PM". The clamp to 1 keeps the modulo from dividing by zero.
            int step = Mathf.Max(1, TorviRexPlugin.ClockMinuteStep.Value);
            int snapped = totalMinutes - (totalMinutes % step);   // display only
            int hour24 = (snapped / 60) % 24;
            int minute = snapped % 60;
            // Hour 0 becomes "12 AM" and hour 12 becomes "12 PM"; hours 13–23 map to 1–11 PM.
            int hour12 = hour24 % 12; if (hour12 == 0) hour12 = 12;
            string ampm = hour24 < 12 ? "AM" : "PM";
            string time = hour12 + ":" + minute.ToString("00") + " " + ampm;

            EnvSetup setup = env.GetCurrentEnvironment();
            // With no current environment both the weather and the conditions come out empty.
            string weather = setup != null ? Friendly(setup.m_name) : "";
            // The template below turns a literal backslash-n into a newline, and a null format
            // falls back to "{time}". Example: "{time} ({weather})" with empty weather gives "8:55
            // PM ()"; removing "()" and trimming leaves "8:55 PM".
            string conds = Conditions(setup, EnvMan.IsNight());

            // Template tokens: {time}, {weather}, {conditions}, {day}; empty
            // "()" and "[]" left by empty tokens are removed.
            return (TorviRexPlugin.ClockFormat.Value ?? "{time}")
                .Replace("\\n", "\n")
                .Replace("{time}", time)
                .Replace("{weather}", weather)
                .Replace("{conditions}", conds)
                .Replace("{day}", env.GetDay().ToString())
                .Replace("()", "").Replace("[]", "").Trim();
        }

        /// <summary>Comma-separated conditions of the current environment
        /// ("Freezing" or "Cold", and "Wet"); empty when none apply.</summary>
        private static string Conditions(EnvSetup setup, bool night)
        {
            // With no environment the result is empty, which the template's "()" and "[]" removal
            // can then tidy away.
            if (setup == null) return "";
            var parts = new List<string>(2);
            // Freezing wins over cold, so at most one of them is shown. Example: a night with only
            // m_isColdAtNight gives "Cold"; freezing and wet gives "Freezing, Wet".
            bool freezing = setup.m_isFreezing
                || (night && setup.m_isFreezingAtNight);
            if (freezing) parts.Add("Freezing");
            else if (setup.m_isCold || (night && setup.m_isColdAtNight)) parts.Add("Cold");
            if (setup.m_isWet) parts.Add("Wet");
            // No conditions joins to an empty string.
            return string.Join(", ", parts.ToArray());
        }

        private static string Friendly(string raw)
        {
            // Null or empty names return empty, so the dictionary lookup never sees a null key.
            if (string.IsNullOrEmpty(raw)) return "";
            // The lookup ignores case, so "clear" and "CLEAR" both map to "Clear".
            if (WeatherNames.TryGetValue(raw, out string known)) return known;

            // Fallback: last "_" segment (drops biome prefixes like "Heath_", "Meadows_"),
            // then split camelCase into words.
            string s = raw;
            // A trailing underscore (u at the last index) keeps the whole name, since the segment
            // after it would be empty.
            int u = s.LastIndexOf('_');
            if (u >= 0 && u < s.Length - 1) s = s.Substring(u + 1);

            // Example: "Swamp_heavyFog" is cut to "heavyFog", the first letter is uppercased, and
            // a space goes before "F" because it follows a lowercase letter, giving "Heavy Fog".
            // Runs of capitals such as "ABC" are never split.
            var sb = new StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i > 0 && char.IsUpper(c) && char.IsLower(s[i - 1]))
                    sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }
    }

    // ------------------------------------------------------------------
    // Crafting-inventory augmentation: containers count as local materials
    // ------------------------------------------------------------------

    /// <summary>
    /// One cached scan of the usable containers near the local player, shared
    /// by every count/take below.
    /// A usable container is one the player could walk to and open (tombs and
    /// containers in use by others are skipped).
    /// </summary>
    internal static class ContainerSource
    {
        /// <summary>
        /// The container list is rebuilt at most once per second of unscaled time.
        /// </summary>
        private const float CacheSeconds = 1f;
        /// <summary>
        /// GetContainers returns this very list, so callers see its contents change on the next
        /// rebuild and must not keep it across frames.
        /// </summary>
        private static readonly List<Container> Cached = new List<Container>();
        /// <summary>
        /// Far in the past, so the first GetContainers call always rebuilds.
        /// </summary>
        private static float _cachedAt = -999f;

        /// <summary>Per-frame memo of container counts by name/quality/world level.
        /// Also cleared with the container cache.</summary>
        private static readonly Dictionary<string, int> CountMemo = new Dictionary<string, int>();
        /// <summary>
        /// -1 never equals a real frame count, so the first Count call clears the memo and takes
        /// this frame.
        /// </summary>
        private static int _memoFrame = -1;

        /// <summary>Nearby usable containers, nearest first. Never null, may be empty.</summary>
        public static List<Container> GetContainers()
        {
            // Expired or invalidated caches are rebuilt before destroyed entries are pruned.
            if (Time.unscaledTime - _cachedAt >= CacheSeconds)
                Rebuild();
            // Drop destroyed containers.
            for (int i = Cached.Count - 1; i >= 0; i--)
                if (Cached[i] == null) Cached.RemoveAt(i);
            // The backward walk above keeps indices valid while removing; Unity's == reports
            // destroyed containers as null, which is what removes them.
            return Cached;
        }

        /// <summary>Forget the cache right now.</summary>
        public static void Invalidate()
        {
            // Resetting the stamp forces the next GetContainers call to rescan, and the memo is
            // cleared so counts are recomputed too.
            _cachedAt = -999f;
            CountMemo.Clear();
        }

        private static void Rebuild()
        {
            // Stamp + clear memos even on a null local player.
            _cachedAt = Time.unscaledTime;
            CountMemo.Clear();
            Cached.Clear();
            Player player = Player.m_localPlayer;
            // With no local player the list stays empty but the stamp is set, so no rescan happens
            // for another second.
            if (player == null) return;
            // CraftRadius from config sets the search sphere around the player's current position.
            Cached.AddRange(FindAround(player.transform.position, TorviRexPlugin.CraftRadius.Value));
        }

        /// <summary>
        /// The field accessor is built once when the type first initializes and reads the private
        /// field without reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> GuiCurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// When this lookup returns null, IsUsable skips the container's own access check and
        /// relies on the other checks.
        /// </summary>
        private static readonly MethodInfo ContainerCheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        /// <summary>Mirrors what Container.Interact would allow a human player to use.</summary>
        private static bool IsUsable(Container c, long playerId, Container openContainer)
        {
            // A missing or invalid network view means the container cannot be synced, so it is
            // never offered.
            ZNetView nview = ContainerNView(c);
            if (nview == null || !nview.IsValid()) return false;
            if (c.GetInventory() == null) return false;

            // Death stashes.
            if (c.GetComponentInParent<TombStone>() != null) return false;
            // Someone else already has it open right now. Let our own open GUI pass.
            if (c.IsInUse() && c != openContainer) return false;

            // With CraftIgnoreMoving on, storage on wagons or ships is left out.
            if (TorviRexPlugin.CraftIgnoreMoving.Value)
            {
                if (c.m_wagon != null) return false;                      // moving wagon
                if (c.GetComponentInParent<Vagon>() != null) return false;  // standalone wagon nearby
                if (c.GetComponentInParent<Ship>() != null) return false;   // on a ship
            }

            if (TorviRexPlugin.CraftOnlyPlayerBuilt.Value)
            {
                // Only storage that some player built/placed into the world.
                Piece piece = c.GetComponentInParent<Piece>();
                // A container with no Piece in its parents fails this check as well as one not
                // placed by a player.
                if (piece == null || !piece.IsPlacedByPlayer()) return false;
            }

            // Re-check the container's own access rules and ward locks.
            if (ContainerCheckAccess != null && !(bool)ContainerCheckAccess.Invoke(c, new object[] { playerId }))
                return false;
            // Ward access is checked only for containers that opt into guard stones, at the
            // container's own position.
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                return false;

            return true;
        }

        /// <summary>How many of an item the nearby containers hold.</summary>
        public static int Count(string name, int quality, bool matchWorldLevel)
        {
            // An empty or null name returns 0 without touching the memo.
            if (string.IsNullOrEmpty(name)) return 0;
            // The memo holds only within one frame, so the many counts of the same item during one
            // requirement check scan the containers once.
            if (_memoFrame != Time.frameCount)
            {
                _memoFrame = Time.frameCount;
                CountMemo.Clear();
            }
            // Example key: an item named X at quality 2 with world-level matching is "X|2|1".
            string memoKey = name + "|" + quality + "|" + (matchWorldLevel ? "1" : "0");
            if (CountMemo.TryGetValue(memoKey, out int n)) return n;
            int total = 0;
            foreach (var c in GetContainers())
            {
                Inventory inv = c.GetInventory();
                // Each container's count is taken from its own inventory, which is not the local
                // one, so the CountItems postfix adds nothing and this never recurses.
                if (inv != null) total += inv.CountItems(name, quality, matchWorldLevel);
            }
            CountMemo[memoKey] = total;
            return total;
        }

        /// <summary>Does any nearby container hold at least one of this item?</summary>
        public static bool Have(string name, bool matchWorldLevel)
        {
            // Returns on the first container holding the item, nearest first.
            foreach (var c in GetContainers())
            {
                Inventory inv = c.GetInventory();
                if (inv != null && inv.HaveItem(name, matchWorldLevel)) return true;
            }
            return false;
        }

        /// <summary>
        /// Move up to <paramref name="amount"/> of an item out of the nearby containers.
        /// Claims ownership of each container because only the owning client may
        /// change its inventory in multiplayer. Returns how much was taken.
        /// </summary>
        public static int Remove(string name, int amount, int itemQuality, bool worldLevelBased)
            => Remove(GetContainers(), name, amount, itemQuality, worldLevelBased);

        /// <summary>
        /// Same as the nearest-only overload, but removal follows the supplied
        /// list order, keeps <paramref name="keepPerContainer"/> in each container
        /// and stops at <paramref name="amount"/>.
        /// </summary>
        public static int Remove(
            List<Container> containers, string name, int amount, int itemQuality, bool worldLevelBased,
            int keepPerContainer = 0)
        {
            // Containers are drained in list order; from GetContainers that order is nearest
            // first.
            int remaining = amount;
            foreach (var container in containers)
            {
                if (remaining <= 0) break;
                if (container == null) continue;
                Inventory inv = container.GetInventory();
                if (inv == null) continue;

                int available = inv.CountItems(name, itemQuality, worldLevelBased);
                // Example: a container with 10, keep 3 and 20 still needed gives usable 7, so 7
                // are taken and 13 remain for the next container.
                int usable = available - Math.Max(0, keepPerContainer);
                if (usable <= 0) continue;
                // Ownership is claimed only once the container is known to have something to give,
                // so empty containers are never claimed.
                if (!ClaimOwnership(container)) continue; // not ours and we could not take it

                int take = Math.Min(usable, remaining);
                inv.RemoveItem(name, take, itemQuality, worldLevelBased);
                int after = inv.CountItems(name, itemQuality, worldLevelBased);
                // The count after removal measures what really left, so a partial removal lowers
                // remaining by the true amount rather than by take.
                int removed = available - after; // what actually left the container
                remaining -= Math.Max(0, removed);
            }
            // The memo is cleared so later counts in the same frame see the removal.
            CountMemo.Clear();
            StorageStock.Invalidate();
            // Example: asked for 20 with containers yielding 7 and 5, the result is 12.
            return amount - remaining;
        }

        /// <summary>Takes local ownership of a container's network object.
        /// Returns false if it is not valid or we do not own it afterwards.</summary>
        public static bool ClaimOwnership(Container c)
        {
            ZNetView nview = ContainerNView(c);
            if (nview == null || !nview.IsValid()) return false;
            // The claim is attempted only when another client holds the container.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            // The result is whatever IsOwner reports right after the claim, and Remove skips the
            // container when it is false.
            return nview.IsOwner();
        }

        /// <summary>
        /// Not cached: every call scans the whole scene, which is why GetContainers caches the
        /// result for a second.
        /// </summary>
        public static List<Container> FindAround(Vector3 origin, float radius)
        {
            var result = new List<Container>();

            Player player = Player.m_localPlayer;
            if (player == null) return result;
            // The player id is passed to the container's own access check.
            long playerId = player.GetPlayerID();

            // The container the player has open in the GUI stays usable for them.
            Container openContainer = InventoryGui.instance != null
                ? GuiCurrentContainer(InventoryGui.instance)
                : null;

            var found = new List<KeyValuePair<float, Container>>();
            // FindObjectsSortMode.None returns the containers in no particular order, hence the
            // distance sort below.
            foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                // The try is per container, so one container that throws is skipped without ending
                // the scan.
                try
                {
                    if (c == null || !c.isActiveAndEnabled) continue;

                    float d = Vector3.Distance(origin, c.transform.position);
                    // The distance test runs before the costlier usability checks; a container
                    // exactly at the radius is kept.
                    if (d > radius) continue;
                    if (!IsUsable(c, playerId, openContainer)) continue;

                    found.Add(new KeyValuePair<float, Container>(d, c));
                }
                catch (Exception e)
                {
                    TorviRexPlugin.LogOnce("containersource", "Skipped a container while scanning: " + e.Message);
                }
            }
            // Nearest first.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            // Sorting by the distance key is ascending; List.Sort is not stable, so containers at
            // equal distance may come in either order.
            foreach (var kv in found) result.Add(kv.Value);

            return result;
        }
    }

    /// <summary>Shared gate state for the count/consume patches below.</summary>
    internal static class CraftScope
    {
        /// <summary>
        /// Depth counters, not bools, so nested checks keep the scope open
        /// until the outermost one finishes.
        /// </summary>
        public static int CountDepth;
        /// <summary>
        /// Raised for the length of a ConsumeResources call; while it is above zero the count
        /// patches add nothing.
        /// </summary>
        public static int ConsumeDepth;

        /// <summary>
        /// OtherCraftModLoaded turns the feature off even when config enables it.
        /// </summary>
        public static bool CraftingEnabled => TorviRexPlugin.ModEnabled.Value
                                              && TorviRexPlugin.CraftEnabled.Value
                                              && !TorviRexPlugin.OtherCraftModLoaded;

        /// <summary>
        /// Building needs crafting enabled as well as CraftAllowBuilding.
        /// </summary>
        public static bool BuildingEnabled => CraftingEnabled && TorviRexPlugin.CraftAllowBuilding.Value;

        public static bool IsLocalPlayer(Player p) => p != null && p == Player.m_localPlayer;

        /// <summary>
        /// Reference equality with the player's own inventory keeps container inventories from ever
        /// being augmented.
        /// </summary>
        public static bool IsLocalInventory(Inventory inv)
        {
            Player player = Player.m_localPlayer;
            return player != null && inv != null && inv == player.GetInventory();
        }
    }

    /// <summary>Count-side scope for crafting checks (not discovery).</summary>
    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class Player_HaveRequirementItems_Patch
    {
        /// <summary>
        /// __state carries whether this call raised the depth to the Finalizer, so only raised
        /// calls lower it again; discovery checks are never augmented.
        /// </summary>
        private static void Prefix(Player __instance, bool discover, out bool __state)
        {
            __state = !discover
                      && CraftScope.CraftingEnabled
                      && CraftScope.IsLocalPlayer(__instance);
            if (__state) CraftScope.CountDepth++;
        }

        /// <summary>
        /// Finalizers run even when the original method throws; returning __exception rethrows it
        /// unchanged after the depth is restored.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) CraftScope.CountDepth--;
            return __exception;
        }
    }

    /// <summary>
    /// Count-side scope for building checks through HaveRequirements(Piece,...),
    /// except the IsKnown mode.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class Player_HaveRequirementsPiece_Patch
    {
        // IsKnown mode only asks whether the piece is known, so it is left unaugmented; other
        // modes count containers.
        private static void Prefix(Player __instance, Player.RequirementMode mode, out bool __state)
        {
            __state = mode != Player.RequirementMode.IsKnown
                      && CraftScope.BuildingEnabled
                      && CraftScope.IsLocalPlayer(__instance);
            if (__state) CraftScope.CountDepth++;
        }

        // Lowers the depth only when the Prefix raised it, whether or not HaveRequirements threw.
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) CraftScope.CountDepth--;
            return __exception;
        }
    }

    /// <summary>
    /// Colors the requirement lines by the augmented counts.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    internal static class InventoryGui_SetupRequirement_Color_Patch
    {
        /// <summary>
        /// The craft flag picks which gate applies: crafting requirements or building requirements.
        /// </summary>
        private static void Prefix(Player player, bool craft, out bool __state)
        {
            __state = TorviRexPlugin.CraftFixColors.Value
                      && (craft ? CraftScope.CraftingEnabled : CraftScope.BuildingEnabled)
                      && CraftScope.IsLocalPlayer(player);
            if (__state) CraftScope.CountDepth++;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) CraftScope.CountDepth--;
            return __exception;
        }
    }

    // ------------------------------------------------------------------
    // Count path: Inventory.CountItems / HaveItem
    // ------------------------------------------------------------------

    /// <summary>Add the container count into the result while a crafting check runs.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    internal static class Inventory_CountItems_Patch
    {
        /// <summary>
        /// Runs after vanilla has counted the carried items, so __result already holds the carried
        /// amount.
        /// </summary>
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (CraftScope.CountDepth <= 0) return;
            // Inside a consume the RemoveItem prefix needs carried counts only, so nothing is
            // added here.
            if (CraftScope.ConsumeDepth > 0) return; // consume pass owns its own math
            if (!CraftScope.IsLocalInventory(__instance)) return;

            // Example: 3 carried and 10 in containers make the check see 13.
            try { __result += ContainerSource.Count(name, quality, matchWorldLevel); }
            catch (Exception e) { TorviRexPlugin.LogOnce("countitems", "Counting container items failed: " + e.Message); }
        }
    }

    /// <summary>Add containers into HaveItem(name) while a crafting check runs.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    internal static class Inventory_HaveItem_Patch
    {
        // Containers are consulted only when vanilla reports the item missing from the carried
        // inventory.
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            if (__result || CraftScope.CountDepth <= 0 || CraftScope.ConsumeDepth > 0) return;
            if (!CraftScope.IsLocalInventory(__instance)) return;

            // A failure leaves __result false, as vanilla reported.
            try { __result = ContainerSource.Have(name, matchWorldLevel); }
            catch (Exception e) { TorviRexPlugin.LogOnce("haveitem", "Checking container items failed: " + e.Message); }
        }
    }

    // ------------------------------------------------------------------
    // Consume path: carried first, containers for the remainder
    // ------------------------------------------------------------------

    /// <summary>
    /// Wraps the whole consume call so removals during it may draw from
    /// nearby containers.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class Player_ConsumeResources_Patch
    {
        /// <summary>
        /// The gate uses CraftingEnabled and the local player only; ConsumeDepth then covers every
        /// RemoveItem made during the call.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = CraftScope.CraftingEnabled && CraftScope.IsLocalPlayer(__instance);
            if (__state) CraftScope.ConsumeDepth++;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // The depth is restored even when ConsumeResources throws, so later removals are not
            // drawn from containers.
            if (__state) CraftScope.ConsumeDepth--;
            return __exception;
        }
    }

    /// <summary>
    /// During a consume, takes whatever the carried inventory lacks from the
    /// containers and lets vanilla remove only the carried amount.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class Inventory_RemoveItemByName_Patch
    {
        // amount is passed by ref, so lowering it here changes how many vanilla removes from the
        // carried inventory.
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (CraftScope.ConsumeDepth <= 0 || amount <= 0) return;
            if (!CraftScope.IsLocalInventory(__instance)) return;

            try
            {
                // ConsumeDepth is above zero here, so the CountItems postfix adds nothing and this
                // is the carried amount only.
                int carried = __instance.CountItems(name, itemQuality, worldLevelBased);
                // When carried items cover the whole amount, vanilla removes them all and
                // containers are untouched.
                if (carried >= amount) return; // nothing to draw from containers

                // Example: 10 needed with 4 carried takes 6 from containers, and vanilla then
                // removes the 4 carried.
                int need = amount - carried;
                // Taken from the cached nearest-first list with nothing kept back in any
                // container.
                int found = ContainerSource.Remove(name, need, itemQuality, worldLevelBased);
                if (found < need)
                    TorviRexPlugin.LogOnce("consumeshort", $"Containers had {need - found} fewer {name} than expected while crafting/building.");
                // Vanilla removes what we left it. Covers both full success and a shortfall.
                amount = carried;
            }
            catch (Exception e) { TorviRexPlugin.LogOnce("consume", "Taking materials from containers failed: " + e.Message); }
        }
    }
}
