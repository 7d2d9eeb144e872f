// Stand-in for the game Valheim's Container (chests), DropTable and TombStone, written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A storage piece: an inventory kept in its ZDO ("items", base64 of an Inventory.Save package).</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Keeps the chest's inventory in its ZDO as base64 and reloads it whenever that string
    /// changes, and Interact opens the inventory window locally. Unlike Valheim, which asks the
    /// owner over RPC before opening and syncs an in-use flag, this stub counts the chest as in use
    /// only while the local window shows it, so two players can have it open at once.
    /// </summary>
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>
    /// Never read in this stub, whereas in Valheim setting it also makes opening the chest require
    /// access under any ward that covers it.
    /// </summary>
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_loading;
    private string m_lastData = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetBool("addedDefaultItems", false))
        {
            AddDefaultItems();
            zdo.Set("addedDefaultItems", true);
        }
        Load();
    }

    private void AddDefaultItems()
    {
        if (m_defaultItems == null) return;
        m_loading = true;
        try { foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item); }
        finally { m_loading = false; }
        Save();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString("items", "");
        if (data != m_lastData) Load();
        bool inUse = IsInUse();
        if (m_open != null && m_open.activeSelf != inUse) m_open.SetActive(inUse);
        if (m_closed != null && m_closed.activeSelf == inUse) m_closed.SetActive(!inUse);
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !inUse && m_inventory.NrOfItems() == 0)
            ZNetScene.instance.Destroy(gameObject);
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set("items", m_lastData);
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string data = m_nview.GetZDO().GetString("items", "");
        m_lastData = data;
        if (string.IsNullOrEmpty(data)) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(Convert.FromBase64String(data))); }
        finally { m_loading = false; }
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>True while the container is open in the inventory window.</summary>
    public bool IsInUse()
    {
        InventoryGui gui = InventoryGui.instance;
        return gui != null && InventoryGui.IsVisible() && gui.IsContainerOpen() && ReferenceEquals(gui.GetCurrentContainer(), this);
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_inventory == null) return false;
        Player player = character as Player;
        if (player == null || player != Player.m_localPlayer) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "You don't have access to this.");
            return true;
        }
        if (InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>A chest can be removed only when it is empty and nobody has it open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        return !IsInUse() && (m_inventory == null || m_inventory.NrOfItems() == 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        long creator = m_piece != null ? m_piece.GetCreator() : 0L;
        return creator == 0L || creator == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0) text += " (empty)";
        if (Player.m_localPlayer != null && !CheckAccess(Player.m_localPlayer.GetPlayerID())) return text + "\nNo access";
        return text + "\n[E] Open";
    }

    /// <summary>"Place stacks": the player's items of kinds the container already holds go into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_inventory == null) return;
        Inventory from = player.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
        {
            if (item.m_equipped || m_inventory.GetItem(item.m_shared.m_name, item.m_quality) == null) continue;
            int before = item.m_stack;
            m_inventory.MoveItemToThis(from, item);
            moved += before - (from.ContainsItem(item) ? item.m_stack : 0);
        }
        player.Message(MessageHud.MessageType.Center, moved > 0 ? "Stacked " + moved + " items" : "Nothing to stack");
    }

    /// <summary>Moves everything into the character's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character)
    {
        if (character == null || m_inventory == null) return false;
        Player player = character as Player;
        if (player != null && !CheckAccess(player.GetPlayerID())) return false;
        character.GetInventory().MoveAll(m_inventory);
        return true;
    }

    /// <summary>Spawns the contents as drops (used when the container is destroyed).</summary>
    public void DropAllItems()
    {
        if (m_inventory == null) return;
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    private void OnDestroy()
    {
        if (m_inventory != null) m_inventory.m_onChanged -= OnContainerChanged;
    }
}

/// <summary>A weighted table of items with a count range and a chance.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>Prefabs to drop, one entry per item.</summary>
    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        foreach (KeyValuePair<GameObject, int> pick in Roll())
            for (int i = 0; i < pick.Value; i++) result.Add(pick.Key);
        return result;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        foreach (KeyValuePair<GameObject, int> pick in Roll())
        {
            ItemDrop drop = pick.Key.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = pick.Key;
            item.m_stack = Math.Max(1, Math.Min(pick.Value, Math.Max(1, item.m_shared.m_maxStackSize)));
            item.m_durability = item.GetMaxDurability();
            result.Add(item);
        }
        return result;
    }

    private List<KeyValuePair<GameObject, int>> Roll()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        List<DropData> pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            DropData data = Pick(pool);
            if (data.m_item == null) continue;
            int stack = Math.Max(1, UnityEngine.Random.Range(data.m_stackMin, data.m_stackMax + 1));
            result.Add(new KeyValuePair<GameObject, int>(data.m_item, stack));
            if (m_oneOfEach) pool.Remove(data);
        }
        return result;
    }

    private static DropData Pick(List<DropData> pool)
    {
        float total = 0f;
        foreach (DropData data in pool) total += Math.Max(0f, data.m_weight);
        if (total <= 0f) return pool[UnityEngine.Random.Range(0, pool.Count)];
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (DropData data in pool)
        {
            roll -= Math.Max(0f, data.m_weight);
            if (roll <= 0f) return data;
        }
        return pool[pool.Count - 1];
    }
}

/// <summary>A dead player's grave: a container owned by that player.</summary>
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "Grave";
    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("ownerName", ownerName ?? "");
        m_nview.GetZDO().Set("owner", ownerUID);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner", 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName", "") : "";

    public string GetHoverText() => m_text + " " + GetOwnerName() + "\n[E] Open";
    public string GetHoverName() => m_text + " " + GetOwnerName();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Only opens the container here, whereas in Valheim interacting with one's own grave takes
        // all its items at once when they fit.
        return m_container != null && m_container.Interact(character, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
