// The start: plays the loader's and the game's part for one deposit, then prints what came out.
using System;
using System.IO;
using BepInEx;
using PelveZa;
using UnityEngine;

BaseUnityPlugin.ConfigRoot = Path.Combine(Path.GetTempPath(), "pelveza-example", "config");

// The loader: the plug-in on its own GameObject.
new GameObject("BepInEx_Manager").AddComponent<TorviRexPlugin>();

// The game: a local player with a few stacks, and a chest 3 m away that already holds wood.
Player player = new GameObject("Player").AddComponent<Player>();
player.m_playerName = "Ragnar";
Player.m_localPlayer = player;
Inventory bag = player.GetInventory();
bag.AddItem(Item("$item_wood", 10, 50), 0, 0);
bag.AddItem(Item("$item_wood", 30, 50), 0, 1);
bag.AddItem(Item("$item_stone", 20, 50), 1, 1);
bag.AddItem(Item("$item_axe_bronze", 1, 1), 2, 1);

var chestObject = new GameObject("piece_chest_wood");
chestObject.transform.position = new Vector3(3f, 0f, 0f);
Container chest = chestObject.AddComponent<Container>();
chest.GetInventory().AddItem(Item("$item_wood", 45, 50), 0, 0);

Engine.Frame();
UnityEngine.Input.Press(KeyCode.F6);
Engine.Frame();

System.Console.WriteLine();
foreach (var (type, text) in player.m_messages) System.Console.WriteLine("Message (" + type + "): " + text);
Print("Player", bag);
Print("Chest", chest.GetInventory());

static ItemDrop.ItemData Item(string name, int stack, int maxStack)
    => new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack } };

static void Print(string title, Inventory inventory)
{
    System.Console.WriteLine(title + ":");
    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        System.Console.WriteLine("  " + item.m_gridPos + " " + item.m_shared.m_name + " x" + item.m_stack);
}
