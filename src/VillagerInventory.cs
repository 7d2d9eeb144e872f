/*
 * Lets the player open a villager's own Humanoid inventory through the game's container window and
 * guards what may leave it. Bind adds a disabled Container as a bridge and uses reflection to
 * point its private inventory and view fields at the villager, and Interact shows that bridge.
 * Starter items (Club, rag chest, rag legs) are tagged once; Locked holds each one until a
 * non-starter item of the same kind is equipped. CanTransfer combines that lock with ownership and
 * claim checks for the Harmony patches. RightClick equips items and records a chosen weapon,
 * Changed unequips items that have left and saves, and Update keeps equipped items at full
 * durability on the owning client.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace VillageCompanion;

public sealed class VillagerInventory : MonoBehaviour, Interactable
{
    /// <summary>
    /// Reflection handles to private fields, resolved once and shared by every instance and by the
    /// patches.
    /// </summary>
    internal static readonly FieldInfo ContainerInventory = AccessTools.Field(typeof(Container), "m_inventory");
    internal static readonly FieldInfo ContainerView = AccessTools.Field(typeof(Container), "m_nview");
    internal static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    internal Villager Villager;
    internal Container Bridge;
    /// <summary>
    /// When ManualWeaponControl is true, the EquipBestWeapon patch skips the game's automatic
    /// choice; ManualWeapon stays null if the player removed the chosen weapon.
    /// </summary>
    internal ItemDrop.ItemData ManualWeapon; internal bool ManualWeaponControl;
    private Inventory inventory;
    private bool tagged;
    /// <summary>
    /// Snapshot of the item list at the last change, used by Changed to find items that have left.
    /// </summary>
    private readonly List<ItemDrop.ItemData> previousItems = new();
    /// <summary>
    /// Holds item references, not prefab names, so a Club picked up later is not treated as a
    /// starter.
    /// </summary>
    private readonly HashSet<ItemDrop.ItemData> starters = new();

    private void Awake() { Villager = GetComponent<Villager>(); }
    private void Start()
    {
        // Bind must run before the subscription because it is what assigns inventory.
        Bind();
        inventory.m_onChanged += Changed;
        previousItems.AddRange(inventory.GetAllItems());
        TagStarters();
    }
    private void Bind()
    {
        inventory = Villager.Human.GetInventory();
        // The bridge is added only once, but each Bind call points it at the Human's current
        // inventory again; it stays disabled so it never acts as a world container.
        if (!Bridge) Bridge = gameObject.AddComponent<Container>();
        ContainerInventory.SetValue(Bridge, inventory); ContainerView.SetValue(Bridge, Villager.View); Bridge.m_name = Villager.Human.m_name; Bridge.enabled = false;
    }
    private void TagStarters()
    {
        // The tagged flag stops re-tagging; RestoreMetadata sets it so saved starters are not
        // replaced by a fresh scan.
        if (tagged || inventory == null) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (!item.m_dropPrefab) continue;
            string prefab = item.m_dropPrefab.name;
            if (prefab == "Club" || prefab == "ArmorRagsChest" || prefab == "ArmorRagsLegs") starters.Add(item);
        }
        tagged = true;
        Plugin.Instance.Log("Villager inventory ready: starterItems=" + starters.Count + " " + Villager.State());
    }
    internal static VillagerInventory Find(Inventory inv)
    {
        if (inv == null || Plugin.Instance == null) return null;
        foreach (Villager villager in Plugin.Instance.villagers)
            if (villager && villager.Human && ReferenceEquals(villager.Human.GetInventory(), inv)) return villager.GetComponent<VillagerInventory>();
        return null;
    }
    internal static bool IsLocked(Inventory inv, ItemDrop.ItemData item) { VillagerInventory component = Find(inv); return component && component.Locked(item); }
    internal bool Locked(ItemDrop.ItemData item)
    {
        // For example, a starter rag chest stays locked until a non-starter Chest item is
        // equipped, and the Club stays locked until any non-starter weapon is equipped.
        if (item == null || !starters.Contains(item)) return false;
        return !HasEquippedReplacement(item, inventory.GetAllItems(), starters);
    }
    internal void CaptureMetadata(VillagerSave save, List<ItemDrop.ItemData> items)
    {
        // Saves positions in items: with [Club, Sword, Rags] and the Club as a starter, Starters
        // gets 0. ManualWeapon is -1 when there is none or when the weapon is not in the list.
        for (int i = 0; i < items.Count; i++) if (starters.Contains(items[i])) save.Starters.Add(i);
        save.ManualWeaponControl = ManualWeaponControl;
        save.ManualWeapon = ManualWeapon == null ? -1 : items.IndexOf(ManualWeapon);
    }
    internal void RestoreMetadata(VillagerSave save, List<ItemDrop.ItemData> items)
    {
        Bind();
        // Saved indices are applied to the list passed in, so it must match the order used by
        // CaptureMetadata; an index past the end throws.
        starters.Clear(); foreach (int index in save.Starters) starters.Add(items[index]);
        tagged = true;
        previousItems.Clear(); previousItems.AddRange(items);
        ManualWeaponControl = save.ManualWeaponControl; ManualWeapon = save.ManualWeapon < 0 ? null : items[save.ManualWeapon];
    }

    /// <summary>
    /// A weapon is matched by any equipped weapon; any other item is matched by an equipped item of
    /// the same item type. The item itself and every original starter are skipped.
    /// </summary>
    public static bool HasEquippedReplacement(ItemDrop.ItemData item, IEnumerable<ItemDrop.ItemData> items, HashSet<ItemDrop.ItemData> originalStarters)
    {
        foreach (ItemDrop.ItemData next in items)
        {
            if (ReferenceEquals(item, next) || originalStarters.Contains(next) || !next.m_equipped) continue;
            if (item.IsWeapon() ? next.IsWeapon() : next.m_shared.m_itemType == item.m_shared.m_itemType) return true;
        }
        return false;
    }

    internal static bool CanTransfer(Inventory inv, ItemDrop.ItemData item)
    {
        VillagerInventory component = Find(inv);
        if (!component) return true;
        // Inventories that belong to no villager always pass. For villagers the checks run in
        // order: the client must own the villager, the player must control it, then the starter
        // lock applies.
        if (!component.Villager.View.IsOwner()) { Notice("This client does not own that villager."); return false; }
        if (!component.Villager.CanControl) { Notice("Only the player who claimed this villager can move its items."); return false; }
        if (component.Locked(item)) { Notice("Equip a replacement on the villager before removing this starter item."); Plugin.Instance.Log("Starter removal blocked: " + item.m_shared.m_name); return false; }
        return true;
    }

    internal static void Notice(string text)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Rejects held input, a blocking command menu, any user other than the local player, a
        // dead villager and a distance over 4 m. After this point it returns true, even when it
        // only shows a notice.
        if (hold || CommandMenu.BlockGameplay || user != Player.m_localPlayer || Villager.Human.IsDead() || Vector3.Distance(user.transform.position, transform.position) > 4f) return false;
        if (!Villager.TryClaim(Player.m_localPlayer))
        {
            VillagerClaim claim = GetComponent<VillagerClaim>();
            // The anchor hint appears only when nobody has claimed the villager and the player has
            // no settlement at this position; otherwise the pending-or-foreign message is shown.
            Notice(claim != null && claim.Claimant == 0 && Settlement.Find(Player.m_localPlayer.GetPlayerID(), transform.position) == null
                ? "Build a summon anchor before claiming villagers."
                : "Claim pending or this villager belongs to another player. Try E again once the claim resolves.");
            return true;
        }
        VillagerPersistence persistence = GetComponent<VillagerPersistence>();
        // The inventory is not shown until persistence reports that the saved items are loaded.
        if (persistence != null && !persistence.Ready) { Notice("The villager's saved inventory is still loading or could not be restored."); return true; }
        Bind(); TagStarters();
        // Renames the inventory so the container panel shows the villager's name followed by "—
        // Inventory".
        AccessTools.Field(typeof(Inventory), "m_name").SetValue(inventory, Villager.Human.m_name + " — Inventory");
        InventoryGui.instance.Show(Bridge);
        Plugin.Instance.Log("Inventory opened: " + Villager.State());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    internal void RightClick(ItemDrop.ItemData item)
    {
        // Acts only on items held in this villager's inventory and only on the client that owns
        // the villager.
        if (item == null || !inventory.ContainsItem(item) || !Villager.View.IsOwner()) return;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (!item.IsWeapon() && type != ItemDrop.ItemData.ItemType.Shield && type != ItemDrop.ItemData.ItemType.Helmet
            && type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs
            && type != ItemDrop.ItemData.ItemType.Shoulder && type != ItemDrop.ItemData.ItemType.Utility)
        { Notice("Right-click a weapon, shield, or armour item to equip it."); return; }
        bool remove = item.m_equipped;
        if (remove) Villager.Human.UnequipItem(item, true);
        else if (!Villager.Human.EquipItem(item, true)) { Notice("The villager cannot equip that item."); return; }
        // Equipping a weapon turns manual control on. Unequipping keeps it on with a null weapon,
        // so the villager is not given an automatic weapon again.
        if (item.IsWeapon()) { ManualWeaponControl = true; ManualWeapon = remove ? null : item; }
        Plugin.Instance.Log("Villager equipment=" + (item.m_equipped ? "equipped" : "unequipped") + " item=" + item.m_shared.m_name + " " + Villager.State());Villager.SaveNow();
    }

    private void Changed()
    {
        // An item that leaves while equipped is unequipped, so the villager stops wearing
        // something it no longer holds.
        foreach (ItemDrop.ItemData previous in previousItems) if (previous.m_equipped && !inventory.ContainsItem(previous)) Villager.Human.UnequipItem(previous, false);
        previousItems.Clear(); previousItems.AddRange(inventory.GetAllItems());
        // If the chosen weapon leaves the inventory, automatic weapon choice is turned back on.
        if (ManualWeapon != null && !inventory.ContainsItem(ManualWeapon)) { ManualWeapon = null; ManualWeaponControl = false; }
        Plugin.Instance.Log("Villager inventory changed: " + Villager.State());Villager.SaveNow();
    }
    private void Update()
    {
        // Runs every frame, but only on the owning client.
        if (inventory == null || !Villager.Human || !Villager.View.IsOwner()) return;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            if (item.m_equipped && item.m_shared.m_useDurability) item.m_durability = item.GetMaxDurability();
    }
    /// <summary>
    /// Removes the handler that Start added to the inventory's change event.
    /// </summary>
    private void OnDestroy() { if (inventory != null) inventory.m_onChanged -= Changed; }
}
