// Stand-in for the game Valheim's building pieces and item database (Piece, PieceTable, Recipe,
// ObjectDB, CraftingStation, WearNTear, Door), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100,
    }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public bool m_enabled = true;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_clipEverything;
    public bool m_clipGround;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_allowRotatedOverlap;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_targetNonPlayerBuilt = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public EffectList m_placeEffect = new EffectList();
    public GameObject m_destroyedLootPrefab;

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    internal static void ResetStatics() => s_allPieces.Clear();

    public static List<Piece> GetAllPieces() => s_allPieces;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
    }

    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece == null || !piece.gameObject.activeInHierarchy || Vector3.Distance(point, piece.transform.position) >= radius) continue;
            piece.GetSnapPoints(points);
            pieces.Add(piece);
        }
    }

    /// <summary>The piece's direct children named "_snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.name == "_snappoint") points.Add(child);
        }
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
    }

    public void SetCreator(long uid)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public void SetCreator(long uid, PlatformUserID platformUserID) => SetCreator(uid);

    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public bool CanBeRemoved()
    {
        if (!m_canBeRemoved) return false;
        Container container = GetComponent<Container>();
        return container == null || container.CanBeRemoved();
    }

    /// <summary>Spawns the recoverable resources as drops.</summary>
    public void DropResources()
    {
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Requirement requirement in m_resources)
            if (requirement != null && requirement.m_recover && requirement.m_resItem != null && requirement.m_amount > 0)
                ItemDrop.SpawnStacks(requirement.m_resItem.gameObject, requirement.m_amount, at, Quaternion.identity);
    }

    public string GetHoverName() => m_name;
}

/// <summary>The pieces a building tool can place, by category.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public bool m_hideAdvancedMenu;
    public Skills.SkillType m_skill;

    private List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    private Piece.PieceCategory m_selectedCategory;
    private int m_selectedPiece;

    /// <summary>Sorts the table's enabled pieces by category: known ones (or all with no placement cost), and only buildable ones when hideUnavailable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces = new List<List<Piece>>();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go == null ? null : go.GetComponent<Piece>();
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && (knownRecipies == null || !knownRecipies.Contains(piece.m_name))) continue;
            if (hideUnavailable && player != null && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) continue;
            int category = (int)piece.m_category;
            if (!m_useCategories || category < 0 || category >= (int)Piece.PieceCategory.Max) category = 0;
            m_availablePieces[category].Add(piece);
        }
    }

    public List<Piece> GetPiecesInSelectedCategory() => GetAvailablePieces(m_selectedCategory);

    public List<Piece> GetAvailablePieces(Piece.PieceCategory category)
    {
        int index = (int)category;
        return index >= 0 && index < m_availablePieces.Count ? m_availablePieces[index] : new List<Piece>();
    }

    public int GetAvailablePiecesInCategory(Piece.PieceCategory category) => GetAvailablePieces(category).Count;

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;

    public void SetCategory(int index) => m_selectedCategory = (Piece.PieceCategory)Mathf.Clamp(index, 0, (int)Piece.PieceCategory.Max - 1);

    public Piece GetSelectedPiece()
    {
        List<Piece> pieces = GetPiecesInSelectedCategory();
        return m_selectedPiece >= 0 && m_selectedPiece < pieces.Count ? pieces[m_selectedPiece] : null;
    }

    public void SetSelected(int index) => m_selectedPiece = index;

    /// <summary>The table's piece with this prefab name (available or not), or null.</summary>
    public Piece GetPiece(string prefabName)
    {
        foreach (GameObject go in m_pieces)
            if (go != null && go.name == prefabName) return go.GetComponent<Piece>();
        return null;
    }

    public bool HaveAvailablePiece(Piece piece)
    {
        foreach (List<Piece> list in m_availablePieces) if (list.Contains(piece)) return true;
        return false;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

/// <summary>The item database: item prefabs by name hash and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Items added to m_items after the last UpdateRegisters are found too.
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) { m_itemByHash[hash] = item; return item; }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> result = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith ?? "")) result.Add(drop);
        }
        return result;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;

    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);
    internal static void ResetStatics() => s_allStations.Clear();

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return true;
        return false;
    }

    /// <summary>
    /// Always returns 1, whatever extensions stand nearby; the game's CraftingStation adds one
    /// level for each extension attached to it.
    /// </summary>
    public int GetLevel() => 1;
}

/// <summary>Health of a placed piece; destroying it removes the object and its ZDO.</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        UpdateVisual();
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    }

    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);

    /// <summary>Damage lowers the stored health; at zero the piece is destroyed.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null || m_destroyed) return;
        // Subtracts the raw total damage with no resistances or tool-tier check, and a non-owner
        // simply returns; the game's WearNTear applies the piece's damage modifiers and passes the
        // hit to the owner.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        UpdateVisual();
        if (health <= 0f) Destroy(hit, false);
    }

    public void Repair()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_health);
        UpdateVisual();
    }

    /// <summary>Removal by a player: drops what the piece is made of and destroys it.</summary>
    public void Remove()
    {
        if (m_piece != null && !m_piece.CanBeRemoved()) return;
        Destroy(null, false);
    }

    /// <summary>Destroys the piece through ZNetScene.Destroy, first dropping its resources and contents unless blockDrop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (!blockDrop)
        {
            if (m_piece != null) m_piece.DropResources();
            Container container = GetComponent<Container>();
            if (container != null && container.enabled) container.DropAllItems();
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    private void UpdateVisual()
    {
        float percentage = GetHealthPercentage();
        GameObject active = percentage > 0.75f ? m_new : percentage > 0.25f ? m_worn : m_broken;
        if (active == null) return;
        foreach (GameObject state in new[] { m_new, m_worn, m_broken })
            if (state != null && state != active && state.activeSelf) state.SetActive(false);
        if (!active.activeSelf) active.SetActive(true);
    }
}

/// <summary>A door: ZDO int state 0 closed, 1 or -1 open (swung to the back or the front).</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();

    private ZNetView m_nview;
    private int m_appliedState = int.MinValue;
    private readonly Dictionary<BoxCollider, Bounds> m_closedBoxes = new Dictionary<BoxCollider, Bounds>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        UpdateState();
    }

    private void Update() => UpdateState();

    private int GetState()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;
    }

    /// <summary>
    /// Applies the ZDO state at once. An open door swings its leaf aside: each solid box collider
    /// turns a quarter about its hinge edge, clearing the doorway (other solid colliders are off).
    /// </summary>
    private void UpdateState()
    {
        int state = GetState();
        if (state == m_appliedState) return;
        m_appliedState = state;
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            BoxCollider box = collider as BoxCollider;
            if (box == null) { collider.enabled = state == 0; continue; }
            if (!m_closedBoxes.TryGetValue(box, out Bounds closed))
            {
                closed = new Bounds(box.center, box.size);
                m_closedBoxes[box] = closed;
            }
            if (state == 0) { box.center = closed.center; box.size = closed.size; continue; }
            Vector3 size = closed.size;
            box.size = new Vector3(size.z, size.y, size.x);
            box.center = closed.center + new Vector3(-size.x / 2f + size.z / 2f, 0f, Mathf.Sign(state) * size.x / 2f);
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_nview == null || !m_nview.IsValid()) return false;
        if (m_keyItem != null && GetState() == 0 && character.GetInventory().GetItem(m_keyItem.m_itemData.m_shared.m_name) == null)
        {
            character.Message(MessageHud.MessageType.Center, "Locked");
            return true;
        }
        if (m_canNotBeClosed && GetState() != 0) return false;
        Vector3 toUser = (character.transform.position - transform.position).normalized;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, toUser) < 0f);
        return true;
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = GetState() == 0 ? (forward ? 1 : -1) : 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
        (state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
        UpdateState();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => m_name + "\n[E] " + (GetState() == 0 ? "Open" : "Close");

    public string GetHoverName() => m_name;
}
