// Stands in for the game's Inventory: a grid of width x height slots holding a plain list of items.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Items sit in a flat list, and a slot is free when no item's grid position matches it; empty
/// slots are searched row by row, from y 0 and x 0. AddItem first tops up other stacks with the
/// same name and quality, then puts any rest into the first free slot. CanAddItem only checks that
/// there is enough stack room or any free slot. Save writes each item's fields in a fixed order,
/// and Load reads them back in that order. Load rebuilds each item through the prefab-hash AddItem,
/// which keeps the saved slot, caps the stack at the maximum and raises no change event; Load
/// raises one event when it ends. Adds by name or hash return null when ObjectDB.instance is
/// missing. The other changes call m_onChanged, and the weight and slot flags are ignored.
/// </summary>
public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(item => item.m_shared.m_name == name);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public bool CheatedDamagingItemEquipped() => m_inventory.Exists(item => item.m_equipped && item.m_cheated);

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.m_shared.m_weight * item.m_stack;
        return weight;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.Find(item => item.m_shared.m_ammoType == ammoName
            && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)));

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindStack(ItemDrop.ItemData item) =>
        m_inventory.Find(other => other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality
            && other.m_stack < other.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
                room += Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        return room >= stack || FindEmptySlot().x >= 0;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = FindStack(item);
        while (stack != null && item.m_stack > 0)
        {
            int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
            stack = FindStack(item);
        }
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) { Changed(); return false; }
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool equipped = false) =>
        AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, equipped, true);

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool equipped, bool stackItems)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_equipped = equipped;
        if (position.x >= 0 && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        return AddItem(item) ? item : null;
    }

    /// <summary>Puts back an item read by Load, at its own slot.</summary>
    public ItemDrop.ItemData AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality,
        int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_gridPos = pos;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        m_inventory.Add(item);
        return item;
    }

    // Up to amount of the item goes into the slot, as a new stack there or onto the same item there, and is taken from the
    // item, which leaves its inventory once its stack is 0.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (!fromInventory.ContainsItem(item) || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moved);
        }
        else if (there != item && there.m_shared.m_name == item.m_shared.m_name && there.m_quality == item.m_quality)
        {
            amount = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return false;
            there.m_stack += amount;
        }
        else return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(item => !item.m_equipped);
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int prefabHash = pkg.ReadInt();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int j = 0; j < pairs; j++) customData[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            AddItem(prefabHash, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp);
        }
        Changed();
    }

    private void Changed() => Changed(false, false);

    private void Changed(bool updateWeight, bool updateSlots) => m_onChanged?.Invoke();
}
