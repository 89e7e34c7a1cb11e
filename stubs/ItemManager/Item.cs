// Small working replacement for ItemManager, the outside item registration library (no registry
// serves it): an item's prefab is added to each ObjectDB as it wakes (a Harmony prefix on
// ObjectDB.Awake, so the item is in place before the database indexes its items); the crafting
// station and required items are held as given.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public enum Configurability { Disabled, Full }

    public enum CraftingTable { Workbench }

    public class Item
    {
        public static Configurability DefaultConfigurability = Configurability.Full;
        private static readonly List<Item> s_registered = new List<Item>();

        public readonly GameObject Prefab;
        public readonly CraftingStationList Crafting = new CraftingStationList();
        public readonly RequiredItemList RequiredItems = new RequiredItemList();

        public Item(GameObject prefab, bool skipRegistering = false)
        {
            Prefab = prefab;
            if (skipRegistering) return;
            if (s_registered.Count == 0)
                new Harmony("ItemManager").Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), prefix: new HarmonyMethod(typeof(Item), nameof(AddToObjectDB)));
            s_registered.Add(this);
        }

        private static void AddToObjectDB(ObjectDB __instance)
        {
            foreach (Item item in s_registered)
                if (!__instance.m_items.Contains(item.Prefab)) __instance.m_items.Add(item.Prefab);
        }
    }

    public class CraftingStationList
    {
        public readonly List<(CraftingTable Table, int Level)> Stations = new List<(CraftingTable, int)>();
        public void Add(CraftingTable table, int level) => Stations.Add((table, level));
    }

    public class RequiredItemList
    {
        public readonly List<(string Item, int Amount)> Requirements = new List<(string, int)>();
        public void Add(string item, int amount) => Requirements.Add((item, amount));
    }
}
