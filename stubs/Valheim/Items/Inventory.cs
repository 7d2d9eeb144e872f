// Stand-in for the game Valheim's Inventory (a grid of item stacks), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Items carry a grid cell but live in one unordered list, so every cell lookup and empty-slot
/// search scans that list. Adds first top up stacks with the same shared name and quality, then
/// take the first free cell. Save and Load use their own field layout, keyed by prefab name and
/// resolved through ObjectDB, which the game's save data does not share.
/// </summary>
public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = Math.Max(1, w);
        m_height = Math.Max(1, h);
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        // topFirst is ignored, so the search always runs from the top row, left to right. The
        // game's Inventory searches from the bottom row when topFirst is false.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != null && b != null && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    /// <summary>How many of this item's kind still fit: room in matching stacks plus empty slots.</summary>
    private int Room(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (!ReferenceEquals(other, item) && SameKind(other, item)) room += Math.Max(0, max - other.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack < 0) stack = item.m_stack;
        return Room(item) >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Adds amount of the prefab's item, stacking up to the maximum; false (and nothing added) if it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0 || !CanAddItem(drop.m_itemData, amount)) return false;
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        template.m_dropPrefab = prefab;
        template.m_equipped = false;
        template.m_durability = template.GetMaxDurability();
        int max = MaxStack(template);
        while (amount > 0)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_stack = Math.Min(amount, max);
            amount -= item.m_stack;
            Place(item);
        }
        Changed();
        return true;
    }

    /// <summary>Adds the item: fills matching stacks first, then puts the rest (this same object) in an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || ContainsItem(item) || !CanAddItem(item)) return false;
        Place(item);
        Changed();
        return true;
    }

    private void Place(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!SameKind(other, item) || other.m_stack >= max) continue;
            int n = Math.Min(item.m_stack, max - other.m_stack);
            other.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack <= 0) return;
        Vector2i slot = FindEmptySlot();
        if (slot.x < 0) return;
        item.m_gridPos = slot;
        m_inventory.Add(item);
    }

    /// <summary>Adds the item at a cell (merging with a matching stack there); false if the cell holds something else.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || !Inside(x, y)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData other = GetItemAt(x, y);
        if (other == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else
        {
            if (!SameKind(other, item) || other.m_stack + amount > MaxStack(other)) return false;
            other.m_stack += amount;
        }
        Changed();
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        // matchWorldLevel is ignored, so items of every world level count. The game's Inventory
        // also compares each item's world level when the flag is set.
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string key = isPrefabName ? ItemDrop.PrefabName(item.m_dropPrefab) : item.m_shared.m_name;
            if (key == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (type != ItemDrop.ItemData.ItemType.Ammo && type != ItemDrop.ItemData.ItemType.AmmoNonEquipable
                && type != ItemDrop.ItemData.ItemType.Consumable) continue;
            if (item.m_shared.m_ammoType != ammoName) continue;
            if (matchPrefabName != null && ItemDrop.PrefabName(item.m_dropPrefab) != matchPrefabName) continue;
            return item;
        }
        return null;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // worldLevelBased is ignored, so matching stacks of any world level are taken in list
        // order. The game takes world level into account when the flag is set.
        bool changed = false;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            changed = true;
        }
        if (changed) Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves every item of the other inventory into this one, as far as they fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        if (fromInventory == null || ReferenceEquals(fromInventory, this)) return;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            MoveItemToThis(fromInventory, item);
    }

    /// <summary>Moves the item (as much of its stack as fits) from the other inventory into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || ReferenceEquals(fromInventory, this) || !fromInventory.ContainsItem(item)) return;
        int max = MaxStack(item);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!SameKind(other, item) || other.m_stack >= max) continue;
            int n = Math.Min(item.m_stack, max - other.m_stack);
            other.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x >= 0)
            {
                fromInventory.m_inventory.Remove(item);
                item.m_gridPos = slot;
                m_inventory.Add(item);
            }
        }
        else fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
    }

    /// <summary>
    /// Moves up to amount of the item into cell (x, y): into the empty cell, or onto a matching
    /// stack there. The item's own stack shrinks; it leaves the other inventory when empty.
    /// A cell holding a different item takes nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || !Inside(x, y)) return;
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0) return;
        ItemDrop.ItemData other = GetItemAt(x, y);
        if (ReferenceEquals(other, item)) return;
        if (other == null)
        {
            if (amount == item.m_stack)
            {
                fromInventory.m_inventory.Remove(item);
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount;
                part.m_equipped = false;
                part.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(part);
                item.m_stack -= amount;
            }
        }
        else
        {
            if (!SameKind(other, item)) return;
            int n = Math.Min(amount, MaxStack(other) - other.m_stack);
            if (n <= 0) return;
            other.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        if (!ReferenceEquals(fromInventory, this)) fromInventory.Changed();
        Changed();
    }

    /// <summary>Swaps two items between cells (possibly of two inventories): used by the inventory window.</summary>
    internal static void Swap(Inventory aInventory, ItemDrop.ItemData a, Inventory bInventory, ItemDrop.ItemData b)
    {
        Vector2i aPos = a.m_gridPos;
        Vector2i bPos = b.m_gridPos;
        if (!ReferenceEquals(aInventory, bInventory))
        {
            aInventory.m_inventory.Remove(a);
            bInventory.m_inventory.Remove(b);
            aInventory.m_inventory.Add(b);
            bInventory.m_inventory.Add(a);
        }
        a.m_gridPos = bPos;
        b.m_gridPos = aPos;
        aInventory.Changed();
        if (!ReferenceEquals(aInventory, bInventory)) bInventory.Changed();
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    private const int SaveVersion = 1;

    /// <summary>Writes every item in list order: prefab name, stack, durability, cell, equipped, quality, variant, crafter, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(ItemDrop.PrefabName(item.m_dropPrefab));
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Replaces the contents with the saved items; items whose prefab ObjectDB does not know are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        // The version is read and discarded, so only the layout written by Save above is
        // understood, whatever number it holds. The game's Load branches on the version to read
        // older layouts.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            int dataCount = pkg.ReadInt();
            Dictionary<string, string> data = new Dictionary<string, string>();
            for (int d = 0; d < dataCount; d++)
            {
                string key = pkg.ReadString();
                data[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = Inside(x, y) && GetItemAt(x, y) == null ? new Vector2i(x, y) : FindEmptySlot();
            if (item.m_gridPos.x < 0) continue;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }

    public override string ToString() => m_name + " (" + m_inventory.Count + " stacks)";
}
