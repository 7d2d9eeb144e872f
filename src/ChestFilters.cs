/*
 * Keeps three item-key filters and an all flag per chest in the chest's networked ZDO and decides
 * whether an item may be hauled into that chest. A Container.Awake postfix attaches the component
 * to built, networked chests, and Loaded tracks every live instance. Edits go through Set and
 * ToggleAll, which refuse unless the local player owns the network object and passes both the
 * chest and the area access checks.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VillageCompanion {
public sealed class ChestFilters : MonoBehaviour {
  /// <summary>
  /// Filled in Awake and emptied in OnDestroy, so it holds only components that still exist.
  /// </summary>
  internal static readonly HashSet<ChestFilters> Loaded = new HashSet<ChestFilters>();
  internal Container Chest;
  internal ZNetView View;
  private static readonly MethodInfo CheckChestAccess =
    AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

  private void Awake() {
    Chest = GetComponent<Container>();
    View = GetComponent<ZNetView>();
    Loaded.Add(this);
  }

  private void OnDestroy() => Loaded.Remove(this);

  /// <summary>
  /// Returns null for villager inventories and for containers lacking a Piece or a ZNetView;
  /// otherwise reuses the existing component or adds one.
  /// </summary>
  internal static ChestFilters For(Container chest) {
    if (chest == null || chest.GetComponent<VillagerInventory>() != null) return null;
    if (chest.GetComponent<Piece>() == null || chest.GetComponent<ZNetView>() == null) return null;
    ChestFilters existing = chest.GetComponent<ChestFilters>();
    return existing != null ? existing : chest.gameObject.AddComponent<ChestFilters>();
  }

  public static string ItemKey(ItemDrop.ItemData item) {
    if (item == null || item.m_dropPrefab == null) return "";
    // For example "Wood(Clone)" becomes "Wood", so a spawned copy matches the key stored for its
    // prefab.
    return item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
  }

  /// <summary>
  /// An empty item key never matches, even with all set; all accepts any item that has a key;
  /// otherwise the key must equal a non-empty filter exactly.
  /// </summary>
  public static bool Matches(string item, string[] filters, bool all) {
    if (string.IsNullOrEmpty(item)) return false;
    if (all) return true;
    foreach (string filter in filters)
      if (!string.IsNullOrEmpty(filter) && filter == item) return true;
    return false;
  }

  internal string Get(int slot) {
    ZDO zdo = View.GetZDO();
    return zdo == null ? "" : zdo.GetString("vc_haul_filter" + slot, "");
  }

  internal bool All {
    get { return View.GetZDO() != null && View.GetZDO().GetBool("vc_haul_all"); }
  }

  /// <summary>
  /// Ignores the All flag, unlike Accepts.
  /// </summary>
  internal bool Explicit(ItemDrop.ItemData item) {
    return Matches(ItemKey(item), new[] { Get(0), Get(1), Get(2) }, false);
  }

  internal bool Accepts(ItemDrop.ItemData item) {
    return Matches(ItemKey(item), new[] { Get(0), Get(1), Get(2) }, All);
  }

  internal bool Accessible() {
    return Chest != null && Chest.GetInventory() != null && View != null
      && View.IsValid() && View.IsOwner() && Player.m_localPlayer != null
      && (bool)CheckChestAccess.Invoke(Chest, new object[] { Player.m_localPlayer.GetPlayerID() })
      && PrivateArea.CheckAccess(transform.position, 0f, false, true);
  }

  internal bool Available(ItemDrop.ItemData item) {
    // On top of access, the chest must not be in use, must accept the item, and must have room for
    // one unit.
    return Accessible() && !Chest.IsInUse() && Accepts(item) && Chest.GetInventory().CanAddItem(item, 1);
  }

  internal bool Set(int slot, string key) {
    if (slot < 0 || slot >= 3 || !Accessible()) return false;
    View.GetZDO().Set("vc_haul_filter" + slot, key ?? "");
    Plugin.Instance.Log("Chest filter: chest=" + View.GetZDO().m_uid + " slot=" + slot + " item=" + key);
    return true;
  }

  internal bool ToggleAll() {
    if (!Accessible()) return false;
    View.GetZDO().Set("vc_haul_all", !All);
    // All is read after the Set, so the log shows the new value.
    Plugin.Instance.Log("Chest filter All=" + All + " chest=" + View.GetZDO().m_uid);
    return true;
  }
}

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ChestFilterRegistration {
  /// <summary>
  /// Only containers with an inventory are offered; For rejects the rest.
  /// </summary>
  private static void Postfix(Container __instance) {
    if (__instance.GetInventory() != null) ChestFilters.For(__instance);
  }
}
}
