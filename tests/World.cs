// Test helper: a fresh scene per test, the plug-in loaded as the loader does, and small builders.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using PelveZa;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveZa.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor and Dispose bracket every
    /// test with a reset scene and console.
    /// </summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Collects everything written to the console during the test, so tests can inspect log
        /// output.
        /// </summary>
        protected readonly StringWriter Log = new StringWriter();
        protected TorviRexPlugin Plugin;
        protected Player Me;
        /// <summary>
        /// The real stdout is kept here so that Dispose can restore it after the redirect.
        /// </summary>
        private readonly TextWriter _stdout = System.Console.Out;

        protected World()
        {
            Engine.Reset();
            // Static singletons and visibility flags are cleared so that no UI or player state
            // carries over from a previous test.
            Player.m_localPlayer = null;
            InventoryGui.instance = null;
            Hud.instance = null;
            EnvMan.instance = null;
            Chat.instance = null;
            TextInput.instance = null;
            GameCamera.instance = null;
            global::Console.s_visible = Menu.s_visible = Minimap.s_open = StoreGui.s_visible = GameCamera.s_freeFly = false;
            Chainloader.PluginInfos.Clear();
            // A fresh temporary directory per test means each test starts with no .cfg file and
            // default settings.
            BaseUnityPlugin.ConfigRoot = Path.Combine(Path.GetTempPath(), "pelveza-tests", Guid.NewGuid().ToString("N"));
            System.Console.SetOut(Log);
        }

        /// <summary>The loader's part: the plug-in on a GameObject, then its first frame (Start).</summary>
        protected void Load()
        {
            // The loader's object name is kept, and the component is added before the flags below
            // are reset.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<TorviRexPlugin>();
            // All three flags are reset to false for each load.
            TorviRexPlugin.OtherCraftModLoaded = TorviRexPlugin.OtherRefuelModLoaded = TorviRexPlugin.OtherRepairModLoaded = false;
            // A single long frame lets the plug-in run Start and any time-based work.
            Engine.Frame(10f);
        }

        protected string ConfigPath => Path.Combine(BaseUnityPlugin.ConfigRoot, TorviRexPlugin.PluginGuid + ".cfg");

        /// <summary>The player's part: a setting edited in the .cfg file (under every section that has the key), then the frame that sees the change.</summary>
        protected void EditConfig(string key, string value)
        {
            // Only lines that begin with exactly the key followed by " = " are replaced; other
            // lines, including comments, are written back unchanged.
            File.WriteAllLines(ConfigPath, File.ReadAllLines(ConfigPath).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l));
            Thread.Sleep(500); // the file watcher reports off the main thread
            // A zero-length frame lets the main thread handle the change without advancing game
            // time.
            Engine.Frame(0f);
        }

        protected Player MakePlayer(Vector3 at = default, long id = 1, string name = "Ragnar")
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            Player p = go.AddComponent<Player>();
            p.m_playerID = id;
            p.m_playerName = name;
            // Only the first player created becomes the local player and Me; later calls add other
            // players without replacing them.
            Player.m_localPlayer ??= p;
            Me ??= p;
            return p;
        }

        /// <summary>
        /// Items default to materials that stack to 50.
        /// </summary>
        protected static ItemDrop.ItemData Item(string name, int stack, int maxStack = 50, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
            => new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack, m_itemType = type } };

        protected static ItemDrop Prefab(string name, string itemName = null)
        {
            ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = itemName ?? name;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            // The prefab stays inactive, so it acts as a template and not as a live drop.
            drop.gameObject.SetActive(false);
            return drop;
        }

        /// <summary>A player-built chest at the point, holding the given stacks.</summary>
        protected static Container Chest(Vector3 at, params ItemDrop.ItemData[] items)
        {
            var go = new GameObject("piece_chest_wood");
            go.transform.position = at;
            // The creator ID matches the default player ID of 1 used by MakePlayer.
            go.AddComponent<Piece>().m_creator = 1;
            Container c = go.AddComponent<Container>();
            // Items are placed five per row, so the sixth item goes to (0,1).
            for (int i = 0; i < items.Length; i++) c.GetInventory().AddItem(items[i], i % 5, i / 5);
            return c;
        }

        protected static void Frames(int count, float seconds = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Engine.Frame(seconds);
        }

        protected static void Press(KeyCode key)
        {
            // A key press only counts once a frame has run after it.
            UnityEngine.Input.Press(key);
            Engine.Frame();
        }

        public virtual void Dispose()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            Engine.Reset();
            System.Console.SetOut(_stdout);
        }
    }
}
