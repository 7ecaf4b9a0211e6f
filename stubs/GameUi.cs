// Stand-in for the game's UI, stations, ships and world types (global namespace): plain state and the
// game's own small steps the plug-in patches around. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>Host side: the cell the cursor is over, if any.</summary>
    public Vector2i? m_hovered;

    /// <summary>Builds one element per cell of the inventory under this grid's transform.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // This stub only builds the cells, once. The game also sets each element's icon, stack
        // amount and durability on every call.
        if (m_inventory == null || m_elements.Count == m_inventory.GetWidth() * m_inventory.GetHeight()) return;
        for (int y = 0; y < m_inventory.GetHeight(); y++)
            for (int x = 0; x < m_inventory.GetWidth(); x++)
            {
                var go = new GameObject("Element (" + x + "," + y + ")", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                InventoryElement e = go.AddComponent<InventoryElement>();
                e.Position = new Vector2i(x, y);
                m_elements.Add(e);
            }
    }

    private InventoryElement GetHoveredElement()
        => m_hovered is Vector2i p ? m_elements.FirstOrDefault(e => e.Position.x == p.x && e.Position.y == p.y) : null;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Button m_takeAllButton;
    public RectTransform m_player, m_container;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private bool m_visible;

    /// <summary>The game's prefab: player and container panels with their grids, and a take-all button with a label.</summary>
    private void Awake()
    {
        instance = this;
        if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        m_player = Panel("Player", transform);
        m_container = Panel("Container", transform);
        m_playerGrid = Panel("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = Panel("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        RectTransform take = Panel("TakeAll", m_container);
        m_takeAllButton = take.gameObject.AddComponent<Button>();
        take.sizeDelta = new Vector2(100f, 30f);
        Panel("Text", take).gameObject.AddComponent<TextMeshProUGUI>().text = "Take all";
    }

    private static RectTransform Panel(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>While open, the grids are brought up to date every frame.</summary>
    private void Update()
    {
        if (!m_visible) return;
        m_playerGrid.UpdateGui(Player.m_localPlayer, m_dragItem);
        m_containerGrid.UpdateGui(Player.m_localPlayer, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        m_playerGrid.m_inventory = Player.m_localPlayer?.GetInventory();
        m_containerGrid.m_inventory = container?.GetInventory();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_dragItem = null;
    }

    /// <summary>A click on a grid cell: picks the item there up to drag it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, int mod)
    {
        // This stub only picks an item up. In the game this step also drops a dragged item onto
        // the cell, splits stacks and moves items with a modifier key.
        if (m_dragItem == null && item != null) m_dragItem = item;
    }

    /// <summary>Host side: a left click on cell pos of grid, as the grid reports it to the gui.</summary>
    public void Click(InventoryGrid grid, Vector2i pos)
        => OnSelectedItem(grid, grid.m_inventory?.GetItemAt(pos.x, pos.y), pos, 0);

    /// <summary>
    /// In this stub only the item's repair flag counts. The game also needs a current crafting
    /// station that can repair the item.
    /// </summary>
    private bool CanRepair(ItemDrop.ItemData item) => item != null && item.m_shared.m_canBeRepaired;

    /// <summary>Writes the needed amount into the slot's "res_amount" text, red when the player is short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        elementRoot.gameObject.SetActive(true);
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int need = req.GetAmount(quality) * craftMultiplier;
        amount.text = need.ToString();
        // A requirement with no item throws here, where the game skips it. When the player is
        // short, the text stays red in this stub, while the game makes it blink between red and
        // white.
        bool enough = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) >= need;
        amount.color = enough ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 0f, 0f, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideRequirement(Transform elementRoot) => elementRoot.gameObject.SetActive(false);
}

public class EffectList
{
    public int m_played;
    /// <summary>
    /// In this stub this spawns nothing and returns an empty array. The game instantiates the
    /// list's effect prefabs at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        m_played++;
        return new GameObject[0];
    }
}

public class CraftingStation : MonoBehaviour
{
    public EffectList m_repairItemDoneEffects = new EffectList();

    /// <summary>Using the station makes it the player's current one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // This stub only sets the current station. The game also checks that the station is usable
        // and opens the crafting panel.
        if (repeat) return false;
        if (user is Player p) p.SetCraftingStation(this);
        return true;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    /// <summary>Host side: free-fly camera on.</summary>
    public static bool s_freeFly;
    public float m_maxDistanceBoat = 6f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
    public static bool InFreeFly() => s_freeFly;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;

    /// <summary>The game's HUD: a screen-space canvas with a root object and the hover-name text.</summary>
    private void Awake()
    {
        instance = this;
        if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        ((RectTransform)transform).sizeDelta = new Vector2(1920f, 1080f);
        gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        m_rootObject = new GameObject("root", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        var root = (RectTransform)m_rootObject.transform;
        root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.sizeDelta = Vector2.zero;
        var hover = new GameObject("HoverName", typeof(RectTransform));
        hover.transform.SetParent(m_rootObject.transform, false);
        m_hoverName = hover.AddComponent<TextMeshProUGUI>();
    }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight, m_isWet;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayFraction = 0.5f;
    public int m_day = 1;
    public EnvSetup m_currentEnv;
    private void Awake() => instance = this;
    public float GetDayFraction() => m_dayFraction;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public int GetDay() => m_day;
    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    /// <summary>Host side: the lines sent, in order.</summary>
    public readonly List<(Talker.Type type, string text)> m_sent = new List<(Talker.Type, string)>();
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
    /// <summary>
    /// This stub only records the line, while the game sends it to other players.
    /// </summary>
    public void SendText(Talker.Type type, string text) => m_sent.Add((type, text));
}

public class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Minimap
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_receiver;
    private bool m_visible;
    public string m_topic;
    /// <summary>Host side: the text the prompt opened with, for the player to edit.</summary>
    public string m_text;
    public int m_charLimit;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_receiver = sender; m_topic = topic; m_charLimit = charLimit; m_visible = true;
        m_text = sender?.GetText();
    }

    /// <summary>Host side: the player types text into the open prompt and confirms.</summary>
    public void Answer(string text)
    {
        TextReceiver r = m_receiver;
        m_receiver = null;
        m_visible = false;
        r?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    public ComfortGroup m_comfortGroup;
    public long m_creator;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class Ship : MonoBehaviour
{
    public GameObject m_sailObject;
    internal Humanoid m_controller;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (GetComponent<ZNetView>() == null) gameObject.AddComponent<ZNetView>();
    }
    private bool HaveControllingPlayer() => m_controller != null;
}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Ship m_ship;

    /// <summary>Takes the helm.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // This stub hands over the helm at once. The game asks the ship's owner for control over
        // the network and attaches the player to the helm.
        if (repeat || m_ship == null) return false;
        m_ship.m_controller = character;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "[E] Steer";
    public string GetHoverName() => "Rudder";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();

    public void AddFuel(float amount)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Math.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel) + amount));
    }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        // In this stub this handler and the ore handler below run in any process and play no
        // effect. The game's handlers do nothing unless this process owns the object.
        m_nview.Register("RPC_AddFuel", sender =>
        {
            ZDO zdo = m_nview.GetZDO();
            if (m_fuelItem != null) zdo.Set(ZDOVars.s_fuel, Math.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f));
        });
        m_nview.Register<string, bool>("RPC_AddOre", (sender, name, effects) =>
        {
            int queued = GetQueueSize();
            if (queued >= m_maxOre || !m_conversion.Any(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == name)) return;
            m_nview.GetZDO().Set("item" + queued, name);
            m_nview.GetZDO().Set("queued", queued + 1f);
        });
    }

    private int GetQueueSize() => (int)m_nview.GetZDO().GetFloat("queued");
}

public class CookingStation : MonoBehaviour
{
    public bool m_useFuel = true;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", sender =>
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_fuel, Math.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f));
        });
    }
}
