// Stand-in for the game's own assembly (global namespace): plain working versions of the game types the
// plug-in uses, holding their state in this one process. Not the real game; no networking, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    public static string GetPrefabName(GameObject obj)
    {
        string n = obj.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
    public static Camera GetMainCamera() => UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKey(key);
    public static bool GetMouseButtonDown(int button) => UnityEngine.Input.GetMouseButtonDown(button);
}

public class Localization
{
    public static Localization instance;
    /// <summary>Host side: token (without '$') to text.</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>
    /// In this stub a token with no translation comes back as the bare word. The game shows it in
    /// square brackets, so an unknown "$item_wood" gives "[item_wood]".
    /// </summary>
    public string Localize(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Groups[1].Value);
}

// ---------------- items and inventories ----------------

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_value;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public bool m_canBeRepaired = true;
            public float m_damage, m_armor, m_blockPower;
        }

        public struct DamageTypes
        {
            public float m_total;
            public float GetTotalDamage() => m_total;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public float m_durability = 100f;

        /// <summary>
        /// This getter and the three below it ignore quality in this stub. The game adds a
        /// per-level amount for each quality above 1.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public DamageTypes GetDamage() => new DamageTypes { m_total = m_shared.m_damage };
        public float GetArmor() => m_shared.m_armor;
        public float GetBaseBlockPower() => m_shared.m_blockPower;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    /// <summary>Host side: the world level that matchWorldLevel compares with.</summary>
    public static int s_worldLevel;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public int m_changes;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    /// <summary>Host side: puts an item into the cell (x, y).</summary>
    public ItemDrop.ItemData AddItem(ItemDrop.ItemData item, int x, int y)
    {
        // This stub places the item without checking the bounds or what the cell holds. The game
        // stacks onto a matching item there or refuses the cell.
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed(true, true);
        return item;
    }

    private bool Matches(ItemDrop.ItemData i, string name, int quality, bool matchWorldLevel)
        => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= s_worldLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed(false, false);
        return removed;
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
        => worn.AddRange(m_inventory.Where(i => i.m_shared.m_maxDurability > 0f && i.m_durability < i.GetMaxDurability()));

    /// <summary>Moves up to amount of item from fromInventory onto a matching stack in (x, y), or into it when empty.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0 || !fromInventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_worldLevel != item.m_worldLevel) return false;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            AddItem(copy, x, y);
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed(false, false);
        Changed(false, false);
        return true;
    }

    private void Changed(bool a, bool b) => m_changes++;
}

// ---------------- characters ----------------

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center }
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Character : MonoBehaviour
{
    /// <summary>Host side: the messages shown to this character, in order.</summary>
    public readonly List<(MessageHud.MessageType type, string text)> m_messages = new List<(MessageHud.MessageType, string)>();
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null) => m_messages.Add((type, msg));
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID = 1;
    public string m_playerName = "Player";
    public bool m_dead;
    private CraftingStation m_currentStation;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsDead() => m_dead;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    internal void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>The game's death: the player dies (host side calls it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => m_dead = true;

    private static string NameOf(Piece.Requirement r) => r.m_resItem.m_itemData.m_shared.m_name;

    /// <summary>Discover: has the player ever seen each item (carries one). Otherwise: carries enough of each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            // With discover set, this stub asks whether the item is carried now. The game checks
            // the player's list of known materials, which stays filled after the items are gone.
            if (discover ? !m_inventory.HaveItem(NameOf(r)) : m_inventory.CountItems(NameOf(r), -1, true) < r.GetAmount(qualityLevel) * amount)
                return false;
        }
        return true;
    }

    /// <summary>CanBuild: carries enough of each. IsKnown and CanAlmostBuild: carries some of each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            // This stub treats IsKnown like CanAlmostBuild, by whether the item is carried. The
            // game checks known materials for IsKnown.
            if (mode != RequirementMode.CanBuild ? !m_inventory.HaveItem(NameOf(r)) : m_inventory.CountItems(NameOf(r), -1, true) < r.GetAmount(0))
                return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null)
                m_inventory.RemoveItem(NameOf(r), r.GetAmount(qualityLevel) * multiplier, itemQuality, false);
    }
}

// ---------------- network objects ----------------

public static class ZDOVars
{
    /// <summary>
    /// The game keeps this as a stable hash of the name, while this stub uses the name string
    /// itself as the ZDO key.
    /// </summary>
    public static readonly string s_fuel = "fuel";
}

public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public string GetString(string key, string defaultValue = "") => _values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    public float GetFloat(string key, float defaultValue = 0f) => _values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
    public void Set(string key, string value) => _values[key] = value;
    public void Set(string key, float value) => _values[key] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();
    /// <summary>Host side: whether this process owns the object.</summary>
    public bool m_owner = true;
    private Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    /// <summary>A copy is a new network object: its own ZDO and handlers.</summary>
    internal override object Clone()
    {
        var copy = (ZNetView)base.Clone();
        copy.m_zdo = new ZDO();
        copy.m_functions = new Dictionary<string, Delegate>();
        return copy;
    }

    public bool IsValid() => m_zdo != null && !m_destroyed;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Calls the handler registered under method in this process, the local peer (0) as sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        // This stub calls the handler at once in this process. The game routes the call over the
        // network to the peer that owns the object, passing the caller's peer ID as sender.
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { 0L }.Concat(parameters).ToArray());
    }
}

public class TombStone : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public int m_width = 5, m_height = 4;
    public bool m_checkGuardStone;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Vagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>Public chests open to all; private ones to the player who built the piece.</summary>
    private bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponentInParent<Piece>();
        return piece != null && piece.m_creator == playerID;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    /// <summary>False when the point lies in an active ward that doesn't let the local player in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea ward in UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            if (!ward.isActiveAndEnabled || Vector3.Distance(ward.transform.position, point) > ward.m_radius + radius) continue;
            // This stub counts a ward as active when its component is active and enabled, and it
            // flashes nothing. The game reads the ward's own on or off state and flashes a denying
            // ward when flash is set.
            if (ward.m_creator != id && !ward.m_permitted.Contains(id)) return false;
        }
        return true;
    }
}
