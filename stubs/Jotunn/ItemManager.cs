// Stand-in for Jotunn (items), not the real library.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab ?? throw new ArgumentNullException(nameof(itemPrefab));
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            FixReference = fixReference;
        }
    }
}

namespace Jotunn.Managers
{
    // Holds the mod's items and puts their prefabs into the game's one ObjectDB (created on first use and
    // kept across scenes by the Valheim stand-in).
    public class ItemManager
    {
        private readonly Dictionary<string, CustomItem> _items = new Dictionary<string, CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemDrop == null)
            {
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (_items.ContainsKey(name))
            {
                return false;
            }
            _items[name] = customItem;
            RegisterAll();
            return true;
        }

        public CustomItem GetItem(string itemName) =>
            itemName != null && _items.TryGetValue(itemName, out CustomItem item) ? item : null;

        // Adds every held item missing from the ObjectDB (the host may call it again if it replaced the ObjectDB).
        public void RegisterAll()
        {
            ObjectDB db = ObjectDB.Ensure();
            foreach (CustomItem item in _items.Values)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
            }
        }
    }
}
