// Stand-in for the game Valheim's world objects (Pickable, Plant, Destructible, TreeBase, TreeLog,
// DungeonGenerator, Teleport, TeleportWorld) and its EffectList, written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Effects spawned on events; the stand-in shows none.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Spawns nothing, ignores every argument and always returns an empty array, and HasEffects is
    /// always false; the game's EffectList instantiates each enabled effect prefab.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return new GameObject[0];
    }

    public bool HasEffects() => false;
}

/// <summary>Something growing or lying in the world that the player picks (ZDO bool "picked").</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_useInteractAnimation;
    public bool m_tarPreventsPicking;
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    public bool m_harvestable;

    private ZNetView m_nview;
    private bool m_picked;
    // 0 disabled, 1 enabled, 2 not set (m_defaultEnabled decides).
    private int m_enabled = 2;
    private float m_nextRespawnCheck;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_enabled == 2) m_enabled = m_defaultEnabled ? 1 : 0;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("Pick", RPC_Pick);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetInt("pickedSet", 0) == 0)
        {
            zdo.Set("pickedSet", 1);
            zdo.Set("picked", m_defaultPicked);
            if (m_defaultPicked) zdo.Set("picked_time", NowMs());
        }
        SetPicked(zdo.GetBool("picked", m_defaultPicked));
    }

    private static long NowMs() => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.timeAsDouble * 1000.0);

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool picked = m_nview.GetZDO().GetBool("picked", m_picked);
        if (picked != m_picked) SetPicked(picked);
        if (!m_picked || m_respawnTimeMinutes <= 0f || !m_nview.IsOwner() || Time.time < m_nextRespawnCheck) return;
        m_nextRespawnCheck = Time.time + 1f;
        long pickedAt = m_nview.GetZDO().GetLong("picked_time", 0L);
        if (NowMs() - pickedAt >= (long)(m_respawnTimeMinutes * 60000f))
        {
            m_nview.GetZDO().Set("picked", false);
            SetPicked(false);
        }
    }

    public bool GetPicked() => m_picked;

    public bool GetEnabled() => m_enabled != 0;

    public bool CanBePicked() => m_enabled != 0 && !m_picked && m_nview != null && m_nview.IsValid();

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null && m_hideWhenPicked.activeSelf == picked) m_hideWhenPicked.SetActive(!picked);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        m_nview.InvokeRPC("Pick", 0);
        return true;
    }

    /// <summary>On the owner: spawns the item (amount + bonus) and extra drops as local drops and marks the pickable picked.</summary>
    private void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_picked || m_enabled == 0) return;
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        if (m_itemPrefab != null) ItemDrop.SpawnStacks(m_itemPrefab, Math.Max(1, m_amount + bonus), at, Quaternion.identity);
        if (m_extraDrops != null)
            foreach (GameObject extra in m_extraDrops.GetDropList()) ItemDrop.SpawnStacks(extra, 1, at, Quaternion.identity);
        m_pickEffector.Create(transform.position, Quaternion.identity);
        m_nview.GetZDO().Set("picked", true);
        m_nview.GetZDO().Set("picked_time", NowMs());
        SetPicked(true);
        // Crops that neither respawn nor hide a part are used up.
        if (m_hideWhenPicked == null && m_respawnTimeMinutes <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab == null ? null : m_itemPrefab.GetComponent<ItemDrop>();
        return drop != null ? drop.m_itemData.m_shared.m_name : name.Replace("(Clone)", "");
    }

    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[E] Pick";
}

/// <summary>A planted crop or sapling: after m_growTime seconds it is replaced by a grown prefab.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public float m_attachDistance;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public EffectList m_growEffect = new EffectList();

    private ZNetView m_nview;
    /// <summary>
    /// Nothing ever changes m_status, so the plant always counts as Healthy and grows on time; the
    /// game checks sunlight, space, biome and temperature and marks the plant unhealthy.
    /// </summary>
    private Status m_status = Status.Healthy;
    private float m_nextCheck;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner()) return;
        if (m_nview.GetZDO().GetLong("plantTime", 0L) == 0L) m_nview.GetZDO().Set("plantTime", NowMs());
    }

    private static long NowMs() => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.timeAsDouble * 1000.0);

    /// <summary>
    /// Returns m_growTime and ignores m_growTimeMax; the game picks a grow time between the two for
    /// each plant.
    /// </summary>
    public float GetGrowTime() => m_growTime;

    public double TimeSincePlanted()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return 0.0;
        return (NowMs() - m_nview.GetZDO().GetLong("plantTime", NowMs())) / 1000.0;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        if (m_status == Status.Healthy && TimeSincePlanted() >= GetGrowTime()) Grow();
    }

    public Status GetStatus() => m_status;

    /// <summary>Replaces the plant by one of its grown prefabs (locally owned) and returns it; null if it cannot grow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject Grow()
    {
        if (m_status != Status.Healthy || m_grownPrefabs == null || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return null;
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        m_growEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
        return grown;
    }

    public string GetHoverText()
    {
        return m_name + " (" + (m_status == Status.Healthy ? "Healthy" : m_status.ToString()) + ")";
    }

    public string GetHoverName() => m_name;
}

/// <summary>
/// Holds only fields, so hits do nothing; the game's Destructible takes damage and breaks.
/// </summary>
public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_trunk;
    public GameObject m_stub;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

/// <summary>Generates dungeon interiors in the game; the stand-in generates nothing.</summary>
public class DungeonGenerator : MonoBehaviour
{
    public int m_maxRooms = 3;
    public int m_minRooms = 1;
    public void Generate() { }
}

/// <summary>A doorway that moves the player to a linked point (dungeon entrances).</summary>
public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "Enter";
    public GameObject m_enterText;
    public Teleport m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || character == null) return false;
        character.transform.position = m_targetPoint.transform.position + m_targetPoint.transform.forward;
        character.transform.rotation = m_targetPoint.transform.rotation;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_hoverText + "\n[E] Enter";
    public string GetHoverName() => m_hoverText;
}

/// <summary>A portal; the stand-in keeps its tag in the ZDO and does not move anyone.</summary>
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public Transform m_proximityRoot;
    public EffectList m_connected = new EffectList();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString("tag", "") : "";

    /// <summary>
    /// Does nothing and returns false; in the game, interacting with a portal opens a dialog to set
    /// its tag.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => "Portal " + GetText();
    public string GetHoverName() => "Portal";
}
