// Stand-in for the game Valheim's item types (ItemDrop, its ItemData and SharedData, Vector2i and
// the Interactable/Hoverable interfaces), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Grid position of an item in an inventory.</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 65537 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>An item lying in the world; its data describes the stack.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;

    private ZNetView m_nview;
    private float m_spawnTime;
    private bool m_loaded;

    private const float AutoPickupRange = 2f;
    private const float AutoPickupDelay = 0.5f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(PrefabName(gameObject));
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
            ItemDrop source = prefab.GetComponent<ItemDrop>();
            if (source != null && source != this && source.m_itemData != null) m_itemData.m_shared = source.m_itemData.m_shared;
        }
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetInt("stack", -1) >= 0) LoadFromZDO(m_itemData, zdo);
            else if (m_nview.IsOwner()) SaveToZDO(m_itemData, zdo);
        }
        m_loaded = true;
    }

    private void Start()
    {
        // Settle on the ground or on a piece below, as a falling item would.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 from = transform.position + Vector3.up * 0.5f;
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 100f, mask, QueryTriggerInteraction.Ignore) && hit.point.y < transform.position.y)
            transform.position = hit.point + Vector3.up * 0.1f;
    }

    private void Update()
    {
        if (!m_autoPickup || m_nview == null || !m_nview.IsValid()) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !CanPickup()) return;
        if (Vector3.Distance(player.transform.position, transform.position) > AutoPickupRange) return;
        player.Pickup(gameObject, true, true);
    }

    internal static string PrefabName(GameObject go)
    {
        return go == null ? "" : go.name.Replace("(Clone)", "").Trim();
    }

    /// <summary>Writes the item's data into the drop's ZDO, so the drop is saved and shared.</summary>
    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        if (item == null || zdo == null) return;
        zdo.Set("stack", item.m_stack);
        zdo.Set("durability", item.m_durability);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i, pair.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        if (item == null || zdo == null) return;
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName ?? "");
        int count = zdo.GetInt("dataCount", 0);
        item.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    /// <summary>Spawns a locally owned drop of the item's prefab holding a copy of the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>Spawns drops of a prefab totalling amount, each up to the maximum stack size.</summary>
    public static List<ItemDrop> SpawnStacks(GameObject prefab, int amount, Vector3 position, Quaternion rotation)
    {
        List<ItemDrop> drops = new List<ItemDrop>();
        ItemDrop source = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (source == null) return drops;
        ItemData data = source.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        int max = Math.Max(1, data.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            int stack = Math.Min(amount, max);
            ItemDrop drop = DropItem(data, stack, position, rotation);
            if (drop == null) break;
            drops.Add(drop);
            amount -= stack;
            position += Vector3.up * 0.3f;
        }
        return drops;
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_loaded) return false;
        if (autoPickupDelay && Time.time - m_spawnTime < AutoPickupDelay) return false;
        return m_itemData != null && m_itemData.m_stack > 0;
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    /// <summary>
    /// Here the hover text is fixed English, unlike Valheim, which builds it from localization
    /// tokens and shows the bound input key.
    /// </summary>
    public string GetHoverText()
    {
        string text = GetHoverName();
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return text + "\n[E] Pick up";
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>One stack of an item: per-instance values plus the data shared by all of its kind.</summary>
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public float m_lastAttackTime;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon
                || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch || type == ItemType.Tool;
        }

        public bool IsTwoHanded()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow;
        }

        public bool IsEquipable()
        {
            ItemType type = m_shared.m_itemType;
            return IsWeapon() || type == ItemType.Shield || type == ItemType.Helmet || type == ItemType.Chest
                || type == ItemType.Legs || type == ItemType.Hands || type == ItemType.Shoulder
                || type == ItemType.Utility || type == ItemType.Ammo || type == ItemType.Customization;
        }

        public bool HavePrimaryAttack() => m_shared.m_attack != null;
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null;

        public bool IsStackable() => m_shared.m_maxStackSize > 1;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        /// <summary>
        /// Here weight is only base weight times stack (0.5 per item in a stack of 10 gives 5),
        /// unlike Valheim, which also scales it by quality through m_scaleWeightByQuality.
        /// </summary>
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetNonStackedWeight() => m_shared.m_weight;

        /// <summary>
        /// This stub returns the base damages unchanged and ignores quality and m_damagesPerLevel,
        /// unlike Valheim, which adds the per-level damages for each quality above 1.
        /// </summary>
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public float GetBaseBlockPower() => m_shared.m_blockPower;
        /// <summary>
        /// Here block power ignores quality and m_blockPowerPerLevel, unlike Valheim, which adds
        /// the per-level bonus to the base before applying the skill factor. For example,
        /// m_blockPower 10 with skillFactor 1 gives 15 here at any quality.
        /// </summary>
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower * (1f + skillFactor * 0.5f);
        /// <summary>
        /// Deflection force likewise ignores m_deflectionForcePerLevel here, while Valheim adds it
        /// for each quality above 1.
        /// </summary>
        public float GetDeflectionForce() => m_shared.m_deflectionForce;

        /// <summary>
        /// Here the tooltip is only the name and description, unlike Valheim, whose tooltip also
        /// lists stats such as weight, durability and damage.
        /// </summary>
        public string GetTooltip() => m_shared.m_name + "\n" + m_shared.m_description;

        public override string ToString() => m_shared.m_name + " x" + m_stack;

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
        }

        /// <summary>Data every item of one kind shares (a class: items keep a reference to it).</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public float m_movementModifier;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public bool m_dodgeable;
            public bool m_blockable;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public List<string> m_consumeStatusEffect;
        }
    }
}
