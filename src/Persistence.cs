/*
 * Stores each villager's job, inventory, equipment and hauling state as one encoded string on its
 * ZDO, and loads it back. Restore runs one frame after Start and again whenever this client gains
 * ownership. It checks the snapshot before changing anything, and on success, or when nothing is
 * stored, it sets Ready and calls Save at once. Owners then save every two seconds, and Harmony
 * prefixes save all villagers before a world save and scene shutdown. Further prefixes call
 * EnsureRegistration before objects are created and keep claimed villagers from despawning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using VillageCompanion;

namespace VillageCompanion
{
  public sealed class VillagerPersistence : MonoBehaviour
  {
    internal const string SnapshotKey = "vc_snapshot_v1";
    Villager villager;
    bool restoring;
    /// <summary>
    /// Set by a failed restore and cleared only by a successful one; while it is set, Save writes
    /// nothing, which keeps the stored snapshot.
    /// </summary>
    bool failed;
    bool lastOwner;
    float nextSave;
    internal bool Ready;

    void Awake()
    {
      villager = GetComponent<Villager>();
      // Ownership held from the start is no gain, so the first Update leaves the restore to Start.
      lastOwner = villager.View.IsOwner();
    }

    IEnumerator Start()
    {
      yield return null;
      Restore();
    }

    internal void Restore()
    {
      var z = villager.View.GetZDO();
      if (z == null)
        return;
      var encoded = z.GetString(SnapshotKey, "");
      restoring = true;
      try
      {
        if (!string.IsNullOrEmpty(encoded))
        {
          var save = VillagerSaveCodec.Decode(encoded);
          var currentInventory = villager.Human.GetInventory();
          // The snapshot is first loaded into a scratch inventory of the same size; if the item
          // count differs, it throws before the live inventory is touched.
          var test = new Inventory("Villager restore validation", null, currentInventory.GetWidth(), currentInventory.GetHeight());
          test.Load(new ZPackage(save.Inventory));
          if (test.GetAllItems().Count != save.ItemCount)
            throw new InvalidDataException("Saved items could not all be loaded; original snapshot retained.");
          // The owner unequips through Human before the inventory is replaced, and loaded items
          // then lose their equipped flags so that only the saved indices re-equip.
          if (villager.View.IsOwner())
            villager.Human.UnequipAllItems();
          currentInventory.Load(new ZPackage(save.Inventory));
          var all = currentInventory.GetAllItems();
          foreach (var it in all)
            it.m_equipped = false;
          GetComponent<VillagerInventory>().RestoreMetadata(save, all);
          // Indices are positions in GetAllItems order as Capture recorded them; the owner equips
          // for real and fails the restore on any refusal, while others only set the flag.
          foreach (var idx in save.Equipped)
            if (villager.View.IsOwner())
            {
              if (!villager.Human.EquipItem(all[idx], false))
                throw new InvalidDataException("Saved equipment could not be equipped.");
            }
            else
              all[idx].m_equipped = true;
          GetComponent<VillagerHauler>().Restore(save, all);
          villager.RestoreJob(save);
          Plugin.Instance.Log("Villager restored: " + villager.State());
        }
        failed = false;
        Ready = true;
        lastOwner = villager.View.IsOwner();
      }
      catch (Exception e)
      {
        failed = true;
        Ready = false;
        Plugin.Instance.Log("Villager restore failed; saved snapshot preserved: " + e);
      }
      finally
      {
        restoring = false;
        lastOwner = villager.View.IsOwner();
      }
      if (Ready)
        Save();
    }

    internal string Capture()
    {
      var s = new VillagerSave();
      villager.CaptureJob(s);
      var inv = villager.Human.GetInventory();
      var all = inv.GetAllItems();
      s.ItemCount = all.Count;
      var pkg = new ZPackage();
      inv.Save(pkg);
      s.Inventory = pkg.GetArray();
      for (var i = 0; i < all.Count; i++)
        if (all[i].m_equipped)
          s.Equipped.Add(i);
      GetComponent<VillagerInventory>().CaptureMetadata(s, all);
      GetComponent<VillagerHauler>().Capture(s, all);
      return VillagerSaveCodec.Encode(s);
    }

    internal void Save()
    {
      // Nothing is written before a successful restore, after a failed one, mid-restore, for a
      // missing or dead body, or by a non-owner.
      if (!Ready || failed || restoring || villager.Human == null || villager.Human.IsDead() || !villager.View.IsOwner() || villager.View.GetZDO() == null)
        return;
      try
      {
        var encoded = Capture();
        var z = villager.View.GetZDO();
        if (z.GetString(SnapshotKey, "") != encoded)
          z.Set(SnapshotKey, encoded);
      }
      catch (Exception e)
      {
        Plugin.Instance.Log("Villager save failed; previous snapshot retained: " + e);
      }
    }

    void Update()
    {
      if (villager.View.GetZDO() == null)
        return;
      var owner = villager.View.IsOwner();
      // Gaining ownership re-runs Restore, so the new owner loads the stored snapshot before its
      // periodic saves.
      if (owner && !lastOwner)
        Restore();
      lastOwner = owner;
      if (!Ready)
        return;
      if (owner && Time.time >= nextSave)
      {
        nextSave = Time.time + 2f;
        Save();
      }
    }

    internal static void SaveAll()
    {
      if (Plugin.Instance != null)
        foreach (var v in Plugin.Instance.villagers)
          if (v != null)
          {
            var p = v.GetComponent<VillagerPersistence>();
            if (p != null)
              p.Save();
          }
    }
  }

  [HarmonyPatch(typeof(ZNet), "SaveWorld")]
  static class SaveVillagersWithWorld { static void Prefix() { VillagerPersistence.SaveAll(); } }

  [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
  static class SaveVillagersBeforeShutdown { static void Prefix() { VillagerPersistence.SaveAll(); } }

  [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
  static class SaveVillagersBeforeUnload
  {
    /// <summary>
    /// Calls SaveNow for each villager whose ZDO is in neither list passed to RemoveObjects.
    /// </summary>
    static void Prefix(List<ZDO> __0, List<ZDO> __1)
    {
      if (Plugin.Instance == null)
        return;
      foreach (var v in Plugin.Instance.villagers)
        if (v != null && v.View.GetZDO() != null && !__0.Contains(v.View.GetZDO()) && !__1.Contains(v.View.GetZDO()))
          v.SaveNow();
    }
  }

  [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
  static class PersistentVillagerPrefab { static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.EnsureRegistration(); } }

  [HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn")]
  static class ClaimedVillagerNoDespawn
  {
    /// <summary>
    /// Returning false skips the original method, so only villagers with no claim or with Claimant
    /// 0 can despawn.
    /// </summary>
    static bool Prefix(BaseAI __instance)
    {
      var claim = __instance.GetComponent<VillagerClaim>();
      return claim == null || claim.Claimant == 0L;
    }
  }
}
