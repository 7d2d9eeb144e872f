// Stand-in for the game's Humanoid (inventory, equipment, item pick-up and attacks), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    // Runtime state, created in Awake.
    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem;
    private ItemDrop.ItemData m_ammoItem;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    private float m_lastAttackTime = -100f;
    private ZSyncAnimation m_zanim;
    private CharacterAnimEvent m_animEvent;
    private VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>The owner's first spawn adds and equips the default and random items.</summary>
    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool("addedDefaultItems", false)) return;
        GiveDefaultItems();
        zdo.Set("addedDefaultItems", true);
    }

    private void GiveDefaultItems()
    {
        if (m_defaultItems != null) foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor != null && m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield != null && m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            if (set != null && set.m_items != null) foreach (GameObject prefab in set.m_items) GiveDefaultItem(prefab);
        }
        if (m_randomItems != null)
            foreach (RandomItem random in m_randomItems)
                if (random != null && UnityEngine.Random.value <= random.m_chance) GiveDefaultItem(random.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null || !m_inventory.AddItem(prefab, 1)) return;
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        ItemDrop.ItemData added = items.FindLast(i => i.m_dropPrefab == prefab);
        if (added != null && !added.m_equipped && SlotFree(added)) EquipItem(added, false);
    }

    /// <summary>True when nothing is equipped yet where the item would go.</summary>
    private bool SlotFree(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: return m_leftItem == null;
            case ItemDrop.ItemData.ItemType.Helmet: return m_helmetItem == null;
            case ItemDrop.ItemData.ItemType.Chest: return m_chestItem == null;
            case ItemDrop.ItemData.ItemType.Legs: return m_legItem == null;
            case ItemDrop.ItemData.ItemType.Shoulder: return m_shoulderItem == null;
            case ItemDrop.ItemData.ItemType.Utility: return m_utilityItem == null;
            case ItemDrop.ItemData.ItemType.Ammo: return m_ammoItem == null;
            default: return m_rightItem == null;
        }
    }

    public Inventory GetInventory() { return m_inventory; }

    // ---- equipment ----

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem ||
            item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    /// <summary>
    /// The triggerEquipEffects argument is ignored. This stub plays no equip effects and never
    /// updates the visible equipment on the VisEquipment it holds, while the game shows the new
    /// item on the character.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_inventory == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && (m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                    m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                    m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        OnEquipmentChanged();
        return true;
    }

    /// <summary>
    /// As in EquipItem, triggerEquipEffects is ignored here. Nothing visible changes, only the slot
    /// fields and the item's m_equipped flag.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        OnEquipmentChanged();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false); UnequipItem(m_helmetItem, false); UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false); UnequipItem(m_ammoItem, false);
    }

    protected virtual void OnEquipmentChanged() { }

    /// <summary>Equips the weapon with the most damage (a bow only with matching ammo).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        if (m_inventory == null) return;
        ItemDrop.ItemData best = null; float bestDamage = -1f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon() || item.m_shared.m_attack == null) continue;
            if (!string.IsNullOrEmpty(item.m_shared.m_ammoType) && m_inventory.GetAmmoItem(item.m_shared.m_ammoType, null) == null) continue;
            float damage = item.m_shared.m_damages.GetTotalDamage();
            if (damage > bestDamage) { best = item; bestDamage = damage; }
        }
        if (best != null && best != GetCurrentWeapon()) EquipItem(best, true);
    }

    protected override float GetEquipmentArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item == null || !item.m_shared.m_useDurability) return;
        item.m_durability = Mathf.Max(0f, item.m_durability - dt);
    }

    // ---- items in the world ----

    /// <summary>Merges an item drop into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsDead() || m_inventory == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        if (drop.m_itemData == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = drop.m_itemData.m_dropPrefab;
        if (!m_inventory.AddItem(item)) return false;
        drop.m_itemData.m_stack = 0;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        if (autoequip && item.IsWeapon() && GetCurrentWeapon() == null && m_inventory.ContainsItem(item)) EquipItem(item, true);
        return true;
    }

    /// <summary>Drops an amount of an item in front of the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && IsItemEquiped(item)) UnequipItem(item, false);
        Vector3 position = transform.position + transform.forward + Vector3.up;
        ItemDrop.DropItem(item, amount, position, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Uses an item on the hovered interactable, else equips or unequips it.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        GameObject hover = GetUseTarget();
        Interactable target = hover == null ? null : hover.GetComponentInParent<Interactable>();
        if (target != null && target.UseItem(this, item)) return;
        if (IsItemEquiped(item)) UnequipItem(item, true);
        else EquipItem(item, true);
    }

    /// <summary>The object an item is used on (the player's hovered object).</summary>
    protected virtual GameObject GetUseTarget() { return null; }

    // ---- attacks ----

    /// <summary>Starts an attack with the current weapon, on a per-attack clone of its attack.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        float sinceLast = Time.time - m_lastAttackTime;
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, sinceLast, 1f)) return false;
        m_currentAttack = attack;
        m_previousAttack = attack;
        m_lastAttackTime = Time.time;
        return true;
    }

    public override bool InAttack() { return m_currentAttack != null; }

    internal virtual bool AttackHeld() { return false; }

    public Attack GetCurrentAttack() { return m_currentAttack; }

    protected override void UpdateCharacter(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone()) m_currentAttack = null;
    }

    protected override void OnDestroy()
    {
        m_currentAttack = null;
        base.OnDestroy();
    }
}
