// Stand-in for the game Valheim's inventory window (InventoryGui), its item grids (InventoryGrid)
// and its crafting panel, written for this project. The window is built of UI objects so that the
// host's clicks and the mod's panels find it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The window is assembled in code on Awake, instead of coming from the game's prefab. It keeps
/// only the two grids, the take-all and stack buttons, and a list of recipes that need no station,
/// with no tooltips, split dialog or upgrades. Each frame, Update opens or closes the window and
/// then redraws the grids and recipes. Cell clicks come back through InventoryGrid callbacks, and a
/// dragged item is held in m_dragItem until the next click or drop.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_playerName;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public float m_autoCloseDistance = 0f;

    private Container m_currentContainer;
    private bool m_hasContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private TMP_Text m_dragLabel;
    private int m_showFrame = -1;
    private RectTransform m_recipeListRoot;
    private Button m_craftButton;
    private TMP_Text m_recipeName;
    private Recipe m_selectedRecipe;
    private readonly List<Recipe> m_availableRecipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        if (GetComponent<Canvas>() == null) gameObject.AddComponent<Canvas>();
        Build();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Build()
    {
        m_inventoryRoot = Panel("Inventory", transform, new Vector2(1300f, 700f), Vector2.zero);
        RectTransform outside = Panel("DropOutside", m_inventoryRoot, new Vector2(1920f, 1080f), Vector2.zero);
        outside.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        outside.gameObject.AddComponent<DropOutsideZone>().m_gui = this;

        m_player = Panel("PlayerInventory", m_inventoryRoot, new Vector2(600f, 420f), new Vector2(-320f, -100f));
        m_playerName = Label(m_player, "Title", "Inventory", new Vector2(0f, 190f), 24f);
        m_playerGrid = Grid("PlayerGrid", m_player);

        m_container = Panel("Container", m_inventoryRoot, new Vector2(600f, 420f), new Vector2(320f, -100f));
        m_containerName = Label(m_container, "Title", "Container", new Vector2(0f, 190f), 24f);
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_takeAllButton = MakeButton(m_container, "TakeAll", "Take all", new Vector2(-110f, -180f));
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton = MakeButton(m_container, "StackAll", "Place stacks", new Vector2(110f, -180f));
        m_stackAllButton.onClick.AddListener(OnStackAll);

        RectTransform crafting = Panel("Crafting", m_inventoryRoot, new Vector2(600f, 200f), new Vector2(-320f, 230f));
        m_recipeListRoot = Panel("RecipeList", crafting, new Vector2(280f, 180f), new Vector2(-150f, 0f));
        m_recipeName = Label(crafting, "RecipeName", "", new Vector2(150f, 40f), 18f);
        m_recipeName.rectTransform.sizeDelta = new Vector2(280f, 100f);
        m_craftButton = MakeButton(crafting, "Craft", "Craft", new Vector2(150f, -60f));
        m_craftButton.onClick.AddListener(OnCraft);

        m_dragLabel = Label(m_inventoryRoot, "DragItem", "", new Vector2(0f, 320f), 20f);
        m_dragLabel.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    internal static RectTransform Panel(string name, Transform parent, Vector2 size, Vector2 position)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
        Image image = go.GetComponent<Image>();
        image.color = new Color(0.15f, 0.12f, 0.1f, 0.95f);
        image.type = Image.Type.Sliced;
        return rt;
    }

    internal static TMP_Text Label(Transform parent, string name, string text, Vector2 position, float size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(400f, 40f);
        rt.anchoredPosition = position;
        TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.raycastTarget = false;
        return label;
    }

    private static Button MakeButton(Transform parent, string name, string text, Vector2 position)
    {
        RectTransform rt = Panel(name, parent, new Vector2(200f, 40f), position);
        Button button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = rt.GetComponent<Image>();
        Label(rt, "Text", text, Vector2.zero, 20f).rectTransform.sizeDelta = new Vector2(190f, 36f);
        return button;
    }

    private InventoryGrid Grid(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(560f, 320f);
        rt.anchoredPosition = new Vector2(0f, 0f);
        InventoryGrid grid = go.AddComponent<InventoryGrid>();
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.gameObject.activeSelf;
    }

    public bool IsContainerOpen() => m_hasContainer && m_currentContainer != null;

    /// <summary>The container open in the window (null when none).</summary>
    public Container GetCurrentContainer() => m_hasContainer ? m_currentContainer : null;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        m_currentContainer = container;
        m_hasContainer = container != null;
        m_showFrame = Time.frameCount;
        SetupDragItem(null, null, 1);
        m_inventoryRoot.gameObject.SetActive(true);
        m_container.gameObject.SetActive(m_hasContainer);
        Refresh();
    }

    public void Hide()
    {
        if (!IsVisible()) return;
        SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_hasContainer = false;
        m_container.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible())
        {
            if (player != null && !player.IsDead() && ZInput.GetButtonDown("Inventory") && !Console.IsVisible()) Show(null);
            return;
        }
        if (player == null || player.IsDead() || (m_hasContainer && m_currentContainer == null)) { Hide(); return; }
        if (Time.frameCount != m_showFrame
            && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use") || Input.GetKeyDown(KeyCode.Escape)))
        {
            Hide();
            return;
        }
        if (m_hasContainer && m_autoCloseDistance > 0f
            && Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance)
        {
            Hide();
            return;
        }
        UpdateItemDrag();
        Refresh();
    }

    private void Refresh()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory playerInventory = player.GetInventory();
        m_playerName.text = player.GetPlayerName();
        m_playerGrid.UpdateInventory(playerInventory, player, m_dragItem);
        UpdateRecipeList(player);
        if (IsContainerOpen() && m_currentContainer.GetInventory() != null)
        {
            m_containerName.text = InventoryGrid.Localize(m_currentContainer.GetInventory().m_name);
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        }
    }

    /// <summary>Recipes that need no crafting station and whose materials the player knows, one button each.</summary>
    private void UpdateRecipeList(Player player)
    {
        List<Recipe> available = new List<Recipe>();
        if (ObjectDB.instance != null)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_craftingStation == null && Known(player, recipe)) available.Add(recipe);
        if (!available.SequenceEqual(m_availableRecipes))
        {
            m_availableRecipes.Clear(); m_availableRecipes.AddRange(available);
            foreach (Transform child in m_recipeListRoot) Destroy(child.gameObject);
            for (int i = 0; i < available.Count; i++)
            {
                Recipe recipe = available[i];
                Button button = MakeButton(m_recipeListRoot, recipe.m_item.name, InventoryGrid.DisplayName(recipe.m_item.m_itemData), new Vector2(0f, 70f - i * 45f));
                button.onClick.AddListener(() => m_selectedRecipe = recipe);
            }
        }
        if (!m_availableRecipes.Contains(m_selectedRecipe)) m_selectedRecipe = null;
        m_recipeName.text = m_selectedRecipe == null ? "" : InventoryGrid.DisplayName(m_selectedRecipe.m_item.m_itemData) + " x" + m_selectedRecipe.m_amount + "\n" + Requirements(m_selectedRecipe);
        m_craftButton.interactable = m_selectedRecipe != null && HaveRequirements(player, m_selectedRecipe);
    }

    private static bool Known(Player player, Recipe recipe)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem != null && !player.IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name)) return false;
        return true;
    }

    private static bool HaveRequirements(Player player, Recipe recipe)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem != null && player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        return true;
    }

    private static string Requirements(Recipe recipe)
    {
        List<string> parts = new List<string>();
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem != null) parts.Add(requirement.m_amount + " " + InventoryGrid.DisplayName(requirement.m_resItem.m_itemData));
        return string.Join(", ", parts);
    }

    /// <summary>Crafts the selected recipe: takes its materials and adds its items to the player's inventory.</summary>
    private void OnCraft()
    {
        // Crafting here finishes at once on the click. The game's window runs a crafting timer
        // before the item is added.
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe == null || !HaveRequirements(player, m_selectedRecipe)
            || !player.GetInventory().CanAddItem(m_selectedRecipe.m_item.gameObject, m_selectedRecipe.m_amount)) return;
        foreach (Piece.Requirement requirement in m_selectedRecipe.m_resources)
            if (requirement.m_resItem != null) player.GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        player.GetInventory().AddItem(m_selectedRecipe.m_item.gameObject, m_selectedRecipe.m_amount);
    }

    private void OnTakeAll()
    {
        if (IsContainerOpen() && Player.m_localPlayer != null) m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    private void OnStackAll()
    {
        if (IsContainerOpen() && Player.m_localPlayer != null) m_currentContainer.StackAll();
    }

    private Inventory OtherInventory(Inventory inventory)
    {
        Player player = Player.m_localPlayer;
        Inventory playerInventory = player == null ? null : player.GetInventory();
        Inventory containerInventory = IsContainerOpen() ? m_currentContainer.GetInventory() : null;
        if (ReferenceEquals(inventory, playerInventory)) return containerInventory;
        if (ReferenceEquals(inventory, containerInventory)) return playerInventory;
        return null;
    }

    private static void UnequipFromPlayer(Inventory inventory, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player != null && item != null && item.m_equipped && ReferenceEquals(player.GetInventory(), inventory))
            player.UnequipItem(item, false);
    }

    /// <summary>A left click on a grid cell: picks an item up, or puts the dragged one down (move, stack or swap).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || grid == null) return;
        Inventory target = grid.GetInventory();
        if (target == null) return;
        if (m_dragItem != null)
        {
            ItemDrop.ItemData dragged = m_dragItem;
            Inventory source = m_dragInventory;
            int amount = m_dragAmount;
            SetupDragItem(null, null, 1);
            if (source == null || !source.ContainsItem(dragged) || ReferenceEquals(item, dragged)) return;
            if (!ReferenceEquals(source, target)) UnequipFromPlayer(source, dragged);
            bool stacks = item != null && item.m_shared.m_name == dragged.m_shared.m_name && item.m_quality == dragged.m_quality
                && item.m_shared.m_maxStackSize > 1;
            if (item == null || stacks) target.MoveItemToThis(source, dragged, amount, pos.x, pos.y);
            else if (amount >= dragged.m_stack)
            {
                if (!ReferenceEquals(source, target)) UnequipFromPlayer(target, item);
                Inventory.Swap(source, dragged, target, item);
            }
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                Inventory other = OtherInventory(target);
                if (other == null) return;
                UnequipFromPlayer(target, item);
                other.MoveItemToThis(target, item);
                break;
            case InventoryGrid.Modifier.Split:
                // Shift splits off half the stack straight away, for example 7 becomes a drag of
                // 3. The game instead opens a split dialog with a slider to choose the amount.
                SetupDragItem(item, target, item.m_stack > 1 ? item.m_stack / 2 : 1);
                break;
            case InventoryGrid.Modifier.Drop:
                player.DropItem(target, item, item.m_stack);
                break;
            default:
                SetupDragItem(item, target, item.m_stack);
                break;
        }
    }

    /// <summary>A right click: equips or unequips the player's item, or takes a container item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (player == null || item == null || grid == null) return;
        Inventory inventory = grid.GetInventory();
        if (ReferenceEquals(inventory, player.GetInventory()))
        {
            // Only equipable items react here. The game's right click uses the item through the
            // player, so food is eaten and other consumables take effect.
            if (!item.IsEquipable()) return;
            if (item.m_equipped) player.UnequipItem(item, true);
            else player.EquipItem(item, true);
        }
        else if (inventory != null) player.GetInventory().MoveItemToThis(inventory, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemDrag()
    {
        if (m_dragItem != null && (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))) SetupDragItem(null, null, 1);
        bool dragging = m_dragItem != null;
        if (m_dragLabel.gameObject.activeSelf != dragging) m_dragLabel.gameObject.SetActive(dragging);
        if (dragging) m_dragLabel.text = "Dragging " + InventoryGrid.DisplayName(m_dragItem) + " x" + m_dragAmount;
    }

    /// <summary>The dragged item was released outside the window: the player drops it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = m_dragItem;
        Inventory inventory = m_dragInventory;
        int amount = m_dragAmount;
        SetupDragItem(null, null, 1);
        if (player == null || item == null || inventory == null || !inventory.ContainsItem(item)) return;
        UnequipFromPlayer(inventory, item);
        player.DropItem(inventory, item, amount);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item == null ? null : inventory;
        m_dragAmount = amount;
        if (m_dragLabel != null)
        {
            m_dragLabel.gameObject.SetActive(item != null);
            m_dragLabel.text = item == null ? "" : "Dragging " + InventoryGrid.DisplayName(item) + " x" + amount;
        }
    }

    /// <summary>
    /// Host-only: clicks in a grid ("player" or "container") on the first item whose prefab or
    /// display name is item, or on the first empty cell when item is empty, as the game's grid
    /// does (left: pick up / put down, with Ctrl held move to the other inventory, with Shift
    /// split; right: OnRightClickItem). False when the window or the item is not there.
    /// </summary>
    public bool ClickItem(string grid, string item, bool right)
    {
        if (!IsVisible()) return false;
        InventoryGrid target = grid == "container" ? m_containerGrid : grid == "player" ? m_playerGrid : null;
        if (target == null || (target == m_containerGrid && !IsContainerOpen())) return false;
        Refresh();
        Inventory inventory = target.GetInventory();
        if (inventory == null) return false;
        ItemDrop.ItemData found = null;
        Vector2i pos;
        if (string.IsNullOrEmpty(item))
        {
            pos = inventory.FindEmptySlot();
            if (pos.x < 0) return false;
        }
        else
        {
            found = Find(inventory, item);
            if (found == null) return false;
            pos = found.m_gridPos;
        }
        if (right)
        {
            if (found == null) return false;
            OnRightClickItem(target, found, pos);
        }
        else OnSelectedItem(target, found, pos, InventoryGrid.HeldModifier());
        Refresh();
        return true;
    }

    private static ItemDrop.ItemData Find(Inventory inventory, string name)
    {
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                if (item == null) continue;
                if (string.Equals(ItemDrop.PrefabName(item.m_dropPrefab), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(InventoryGrid.DisplayName(item), name, StringComparison.OrdinalIgnoreCase)) return item;
            }
        return null;
    }

    /// <summary>A full-window element behind the panels: a drop on it is a drop outside.</summary>
    private sealed class DropOutsideZone : MonoBehaviour, IDropHandler, IPointerClickHandler
    {
        internal InventoryGui m_gui;
        public void OnDrop(PointerEventData data) { if (m_gui != null) m_gui.OnDropOutside(); }
        public void OnPointerClick(PointerEventData data) { if (m_gui != null && m_gui.m_dragItem != null) m_gui.OnDropOutside(); }
    }
}

/// <summary>One inventory shown as a grid of cells, each a clickable UI element.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public float m_elementSpace = 70f;

    private Inventory m_inventory;
    private readonly List<Slot> m_slots = new List<Slot>();

    public Inventory GetInventory() => m_inventory;

    internal static string DisplayName(ItemDrop.ItemData item) => Localize(item.m_shared.m_name);

    internal static string Localize(string text)
    {
        return Localization.instance != null && text != null ? Localization.instance.Localize(text) : text;
    }

    internal static Modifier HeldModifier()
    {
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return Modifier.Move;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return Modifier.Split;
        return Modifier.Select;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        if (!ReferenceEquals(inventory, m_inventory) || m_slots.Count != (inventory == null ? 0 : inventory.GetWidth() * inventory.GetHeight()))
            Rebuild(inventory);
        foreach (Slot slot in m_slots) slot.Show(m_inventory.GetItemAt(slot.m_pos.x, slot.m_pos.y), dragItem);
    }

    private void Rebuild(Inventory inventory)
    {
        foreach (Slot slot in m_slots) if (slot != null) Destroy(slot.gameObject);
        m_slots.Clear();
        m_inventory = inventory;
        if (inventory == null) return;
        int w = inventory.GetWidth(), h = inventory.GetHeight();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Vector2 at = new Vector2((x - (w - 1) / 2f) * m_elementSpace, ((h - 1) / 2f - y) * m_elementSpace);
                // Cells are plain panels with a text label placed by m_elementSpace. The game's
                // grid clones an element prefab that shows an icon, amount, durability bar and
                // quality.
                RectTransform rt = InventoryGui.Panel("Empty", transform, new Vector2(64f, 64f), at);
                rt.GetComponent<Image>().color = new Color(0.3f, 0.25f, 0.2f, 1f);
                Slot slot = rt.gameObject.AddComponent<Slot>();
                slot.m_grid = this;
                slot.m_pos = new Vector2i(x, y);
                slot.m_label = InventoryGui.Label(rt, "Label", "", Vector2.zero, 14f);
                slot.m_label.rectTransform.sizeDelta = new Vector2(64f, 64f);
                m_slots.Add(slot);
            }
    }

    private void Clicked(Vector2i pos, bool right)
    {
        if (m_inventory == null) return;
        ItemDrop.ItemData item = m_inventory.GetItemAt(pos.x, pos.y);
        if (right) { if (item != null) m_onRightClick?.Invoke(this, item, pos); }
        else m_onSelected?.Invoke(this, item, pos, HeldModifier());
    }

    private void Dropped(Vector2i pos)
    {
        if (m_inventory == null) return;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
    }

    /// <summary>A cell: named after the item's prefab (or "Empty"), labelled with name and stack.</summary>
    private sealed class Slot : MonoBehaviour, IPointerClickHandler, IDropHandler
    {
        internal InventoryGrid m_grid;
        internal Vector2i m_pos;
        internal TMP_Text m_label;

        internal void Show(ItemDrop.ItemData item, ItemDrop.ItemData dragItem)
        {
            string name = item == null ? "Empty" : ItemDrop.PrefabName(item.m_dropPrefab);
            if (gameObject.name != name) gameObject.name = name;
            string text = "";
            if (item != null)
            {
                text = DisplayName(item);
                if (item.m_stack > 1) text += " x" + item.m_stack;
                if (item.m_equipped) text += " (equipped)";
                if (ReferenceEquals(item, dragItem)) text += " (dragging)";
            }
            if (m_label.text != text) m_label.text = text;
        }

        public void OnPointerClick(PointerEventData data)
        {
            m_grid.Clicked(m_pos, data.button == PointerEventData.InputButton.Right);
        }

        public void OnDrop(PointerEventData data) => m_grid.Dropped(m_pos);
    }
}
