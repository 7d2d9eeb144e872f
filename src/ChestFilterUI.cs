/*
 * Shows a three-slot haul filter panel beside the open chest in the inventory screen and turns
 * drags and clicks on it into filter edits. Each frame, Update hides the panel or builds it once,
 * driven by the ChestFilters component of the open chest, and refreshes the icons and labels from
 * that chest's stored keys. The slot handlers and the UpdateItemDrag patch all lead to Edit, which
 * reads the dragged item by reflection, stores its key and ends the drag, and lastEditFrame lets
 * only one edit through per frame. The OnDropOutside patch keeps a release over the panel from
 * being handled as a drop outside the inventory.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VillageCompanion {
public sealed class ChestFilterUI : MonoBehaviour {
  /// <summary>
  /// Set in Awake and cleared in OnDestroy; the slot component and both patches reach the panel
  /// only through this field and do nothing while it is null.
  /// </summary>
  internal static ChestFilterUI Instance;
  private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
  private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
  /// <summary>
  /// Invoked with a null item and a null inventory to end the current drag once a filter has been
  /// stored.
  /// </summary>
  private static readonly MethodInfo ClearDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
  private GameObject root;
  /// <summary>
  /// Indexed by filter slot 0 to 2, the same numbering ChestFilters.Get and Set use; Build fills
  /// all three.
  /// </summary>
  private readonly RectTransform[] slots = new RectTransform[3];
  private readonly Image[] icons = new Image[3];
  private readonly TextMeshProUGUI[] names = new TextMeshProUGUI[3];
  private TextMeshProUGUI allLabel;
  private InventoryGui gui;
  private ChestFilters filters;
  private TMP_FontAsset font;
  /// <summary>
  /// Frame number of the last accepted edit; the initial -1 never equals a real frame count, so the
  /// first edit always passes.
  /// </summary>
  private int lastEditFrame = -1;

  private void Awake() => Instance = this;

  private void Update() {
    // The panel is parented under the previous screen's hierarchy, so it is dropped when the
    // screen object changes and rebuilt lazily for the new one.
    if (gui != InventoryGui.instance) {
      if (root != null) Destroy(root);
      root = null; gui = InventoryGui.instance;
    }
    Container chest = gui == null ? null : (Container)VillagerInventory.CurrentContainer.GetValue(gui);
    filters = InventoryGui.IsVisible() ? ChestFilters.For(chest) : null;
    // Hides the panel when the inventory is closed, when the open container is not a filterable
    // chest (For returns null), or when the chest has no network data yet.
    if (filters == null || filters.View.GetZDO() == null) {
      if (root != null) root.SetActive(false);
      return;
    }
    if (root == null) Build();
    root.SetActive(true);
    // Repositioned every frame to the point 12 units right of and 10 below the container grid's
    // top-right corner, which matches the offset of (12, -10) that Build sets.
    root.GetComponent<RectTransform>().position = gui.m_container.TransformPoint(
      new Vector3(gui.m_container.rect.xMax + 12f, gui.m_container.rect.yMax - 10f));
    for (int i = 0; i < 3; i++) {
      string key = filters.Get(i);
      // A key that no longer resolves to an item prefab shows its raw text without an icon; an
      // empty key shows the placeholder prompt.
      GameObject prefab = string.IsNullOrEmpty(key) ? null : ObjectDB.instance.GetItemPrefab(key);
      ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
      icons[i].sprite = drop == null ? null : drop.m_itemData.GetIcon();
      icons[i].enabled = drop != null;
      names[i].text = drop == null ? (key == "" ? "Drop item\nfilter" : key)
        : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
    }
    allLabel.text = filters.All ? "All: ON" : "All: OFF";
  }

  /// <summary>
  /// Screen-space hit test for ChestFilterNoDrop; false whenever the panel is hidden or not yet
  /// built.
  /// </summary>
  internal bool PointerInside(Vector2 point) {
    return root != null && root.activeInHierarchy
      && RectTransformUtility.RectangleContainsScreenPoint(root.GetComponent<RectTransform>(), point);
  }

  /// <summary>
  /// Runs on left-button release during a drag and applies the dragged item to whichever slot rect
  /// contains the pointer; a pointer outside all three slots changes nothing.
  /// </summary>
  internal void DropAtPointer() {
    if (filters == null || gui == null || root == null || !root.activeInHierarchy
        || lastEditFrame == Time.frameCount) return;
    Vector2 point = ZInput.pointerPosition;
    for (int i = 0; i < 3; i++) if (RectTransformUtility.RectangleContainsScreenPoint(slots[i], point)) {
      Edit(i, false); return;
    }
  }

  /// <summary>
  /// With clear true this writes an empty key. Otherwise it takes the key of the dragged item and
  /// returns without change if nothing is dragged, the item is no longer in its drag inventory, or
  /// the key is empty.
  /// </summary>
  internal void Edit(int slot, bool clear) {
    if (filters == null || lastEditFrame == Time.frameCount) return;
    string key = "";
    if (!clear) {
      ItemDrop.ItemData item = (ItemDrop.ItemData)DragItem.GetValue(gui);
      Inventory inventory = (Inventory)DragInventory.GetValue(gui);
      if (item == null || inventory == null || !inventory.ContainsItem(item)) return;
      key = ChestFilters.ItemKey(item);
      if (key == "") return;
    }
    // The frame is claimed before Set, so even a refused Set blocks a second handler firing for
    // the same release from repeating the edit or the notice.
    lastEditFrame = Time.frameCount;
    if (!filters.Set(slot, key)) { VillagerInventory.Notice("Chest filters require access and local ownership."); return; }
    // Only the drag state is reset; the filter records an item key, and this code moves no item.
    if (!clear) ClearDrag.Invoke(gui, new object[] { null, null, 1 });
  }

  private void Build() {
    // Reuses the first font found on the game's own inventory labels, inactive ones included; Text
    // falls back to its default when none is found.
    foreach (TextMeshProUGUI text in gui.GetComponentsInChildren<TextMeshProUGUI>(true))
      if (text.font != null) { font = text.font; break; }
    root = Box("HaulFilters", gui.m_container.parent, new Vector2(160f, 330f), Vector2.zero,
      new Color(.2f, .14f, .08f, .98f));
    RectTransform rt = root.GetComponent<RectTransform>();
    // Top-right anchor with a top-left pivot hangs the panel off the right edge of its parent.
    rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0f, 1f);
    rt.anchoredPosition = new Vector2(12f, -10f);
    Text(root.transform, "Haul filters", new Vector2(150f, 28f), new Vector2(0f, 143f), 20f);
    for (int i = 0; i < 3; i++) {
      // Slots stack in the left half at y 96, 26 and -44 (96 - i*70), and each name label sits at
      // x 35 on the same row.
      GameObject slot = Box("Filter" + i, root.transform, new Vector2(58f, 58f), new Vector2(-40f, 96f - i * 70f), Color.white);
      slots[i] = slot.GetComponent<RectTransform>();
      Button button = slot.AddComponent<Button>(); button.targetGraphic = slot.GetComponent<Image>();
      CommandMenu.StyleButton(button);
      // The index tells the slot's click and drop handlers which filter to edit.
      ChestFilterSlot filterSlot = slot.AddComponent<ChestFilterSlot>(); filterSlot.Index = i;
      GameObject icon = Box("Icon", slot.transform, new Vector2(48f, 48f), Vector2.zero, Color.white);
      // The icon ignores raycasts so pointer events reach the slot's Button and ChestFilterSlot
      // underneath.
      icons[i] = icon.GetComponent<Image>(); icons[i].raycastTarget = false; icons[i].preserveAspect = true;
      names[i] = Text(root.transform, "Drop item\nfilter", new Vector2(82f, 60f), new Vector2(35f, 96f - i * 70f), 15f);
    }
    GameObject all = Box("All", root.transform, new Vector2(138f, 38f), new Vector2(0f, -103f), Color.white);
    Button allButton = all.AddComponent<Button>(); allButton.targetGraphic = all.GetComponent<Image>();
    CommandMenu.StyleButton(allButton);
    allLabel = Text(all.transform, "All: OFF", new Vector2(130f, 34f), Vector2.zero, 20f);
    // The label is not changed here; the next Update reads the new flag and rewrites it.
    allButton.onClick.AddListener(() => {
      if (filters != null && !filters.ToggleAll())
        VillagerInventory.Notice("Chest filters require access and local ownership.");
    });
    Text(root.transform, "Right-click to clear", new Vector2(150f, 25f), new Vector2(0f, -144f), 13f);
  }

  /// <summary>
  /// Image centred on its parent, offset by pos and sized by size.
  /// </summary>
  private GameObject Box(string name, Transform parent, Vector2 size, Vector2 pos, Color color) {
    GameObject item = new GameObject(name, typeof(RectTransform), typeof(Image));
    item.transform.SetParent(parent, false); RectTransform rt = item.GetComponent<RectTransform>();
    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, .5f); rt.sizeDelta = size; rt.anchoredPosition = pos;
    item.GetComponent<Image>().color = color; return item;
  }

  private TextMeshProUGUI Text(Transform parent, string value, Vector2 size, Vector2 pos, float fontSize) {
    GameObject item = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
    item.transform.SetParent(parent, false); RectTransform rt = item.GetComponent<RectTransform>();
    rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f); rt.sizeDelta = size; rt.anchoredPosition = pos;
    TextMeshProUGUI text = item.GetComponent<TextMeshProUGUI>();
    if (font != null) text.font = font;
    text.text = value; text.fontSize = fontSize; text.color = new Color(1f, .78f, .3f);
    // Labels ignore raycasts so they never take clicks meant for the buttons and slots beneath
    // them.
    text.alignment = TextAlignmentOptions.Center; text.raycastTarget = false;
    return text;
  }

  private void OnDestroy() { if (root != null) Destroy(root); Instance = null; }
}

public sealed class ChestFilterSlot : MonoBehaviour, IPointerClickHandler, IDropHandler {
  internal int Index;
  /// <summary>
  /// A right click clears the slot; any other button assigns the dragged item, which Edit ignores
  /// when nothing is being dragged.
  /// </summary>
  public void OnPointerClick(PointerEventData data) {
    if (ChestFilterUI.Instance != null) ChestFilterUI.Instance.Edit(Index, data.button == PointerEventData.InputButton.Right);
  }
  public void OnDrop(PointerEventData data) {
    if (ChestFilterUI.Instance != null) ChestFilterUI.Instance.Edit(Index, false);
  }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
internal static class ChestFilterDrag {
  /// <summary>
  /// Runs before each drag update as a second route alongside OnDrop and OnPointerClick;
  /// lastEditFrame stops both from editing on the same release.
  /// </summary>
  private static void Prefix() {
    if (ChestFilterUI.Instance != null && ZInput.GetMouseButtonUp(0)) ChestFilterUI.Instance.DropAtPointer();
  }
}

[HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
internal static class ChestFilterNoDrop {
  /// <summary>
  /// Returning false skips the game's OnDropOutside while the pointer is over the panel, so
  /// releasing an item there does not count as dropping it outside.
  /// </summary>
  private static bool Prefix() {
    return ChestFilterUI.Instance == null || !ChestFilterUI.Instance.PointerInside(ZInput.pointerPosition);
  }
}
}
