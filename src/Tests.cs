/*
 * Two one-shot in-game diagnostics run only in the world named "VillagerFlatTest". Each Start
 * coroutine waits until the local player and DevBuilder.Table exist, then clears and saves its
 * Diagnostics config flag before running any check. GathererReloadTest inspects the gatherer hut
 * at a fixed position after a reload, with an optional branch that reassigns workers instead of
 * checking. InGameDevBuilderTests verifies the builder tool, places and removes temporary catalog
 * pieces, and exercises catalog filtering. Checks throw on failure, and the exceptions are caught
 * and logged as ERROR lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion;

/// <summary>Reload-only tests for saved gatherer hut state.</summary>
public sealed class GathererReloadTest : MonoBehaviour
{
    /// <summary>
    /// Polls once per frame until the player and builder table exist, leaves in any other world,
    /// then waits 6 s before checking.
    /// </summary>
    private IEnumerator Start()
    {
        while (Player.m_localPlayer == null || DevBuilder.Table == null) yield return null;
        if (ZNet.instance.GetWorldName() != "VillagerFlatTest") yield break;
        yield return new WaitForSeconds(6f);
        // Bind returns the config entry, so assigning Value clears the flag, and Save persists it
        // before the checks.
        Plugin.Instance.Config.Bind("Diagnostics", "TestGathererReload", false,
            "One-time gatherer reload checks.").Value = false;
        Plugin.Instance.Config.Save();
        try { GathererHutJob job = null;
            // Picks the hut within 1 m of the fixed fixture position. If several match, the last
            // one found wins.
            foreach (var h in FindObjectsByType<GathererHutJob>(FindObjectsSortMode.None))
                if (Vector3.Distance(h.transform.position, new Vector3(-270f, 37.65f, -70f)) < 1f) job = h;
            // Logs the raw state only when a hut was found, so a missing hut still reaches the
            // throw below.
            if (job != null) Plugin.Instance.Log($"GATHERER RELOAD STATE owner={job.Claimant} working={job.Working()} sample={job.Sample} stock={job.Stock()} destroyed={job.Data.GetBool("vc_hutDestroyed", false)} slots={job.Slot(0)},{job.Slot(1)}");
            // When the repair flag is set, it is cleared and saved first. Up to two controllable
            // fixture villagers are then looked up by name and assigned, and the coroutine ends
            // without running the checks.
            if (Plugin.Instance.Config.Bind("Diagnostics", "ReassignGathererFixture", false,
                    "Repair test fixture assignment once after a failed old build.").Value && job != null)
            { Plugin.Instance.Config.Bind("Diagnostics", "ReassignGathererFixture", false,
                      "Repair test fixture assignment once after a failed old build.").Value = false;
              Plugin.Instance.Config.Save(); var workers = new System.Collections.Generic.List<Villager>();
              for (int wi = 0; wi < 2; wi++) { var v = Plugin.Instance.villagers.Find(
                      x => x != null && x.Human.m_name == (wi == 0 ? "Birger" : "Leif") && x.CanControl); if (v != null) workers.Add(v); }
              // Assign reports failure through its message, which is wrapped into the exception
              // and logged by the catch.
              if (!job.Assign(Player.m_localPlayer, workers, out var reassignMsg)) throw new Exception("Fixture repair: " + reassignMsg);
              Plugin.Instance.Log("GATHERER FIXTURE REASSIGNED; save/reload again to verify"); CommandMenu.Instance.OpenHut(job); yield break; }
            // Passing requires the local player as claimant, exactly 2 working haulers and an
            // empty Sample. A null hut fails here too.
            if (job == null || job.Data == null || job.Claimant != Player.m_localPlayer.GetPlayerID() || job.Working() != 2 || job.Sample != "") throw new Exception("Hut ownership, mode or two-worker assignment did not survive reload");
            if (job.Stock() < 1) throw new Exception("Saved output missing");
            // The output container must still be 4 wide by 2 high after reload.
            if (job.Storage.GetInventory().GetWidth() != 4 || job.Storage.GetInventory().GetHeight() != 2)
                throw new Exception("Output grid dimensions incorrect");
            Plugin.Instance.Log($"GATHERER RELOAD PASS ownership, biome mode and two working haulers persisted; output={job.Stock()} grid=4x2 progress={job.Data.GetFloat("vc_hutProgress", 0)}");
            // Opens the hut menu so the restored state can also be inspected by hand.
            CommandMenu.Instance.OpenHut(job);
        } catch (Exception ex) { Plugin.Instance.Log("GATHERER RELOAD ERROR " + ex); }
    }
}

/// <summary>In-game, one-shot developer builder checks for VillagerFlatTest.</summary>
public sealed class InGameDevBuilderTests : MonoBehaviour
{
    /// <summary>
    /// Clears its flag before the 4 s wait, so a later restart does not repeat the run.
    /// </summary>
    private IEnumerator Start()
    {
        while (Player.m_localPlayer == null || DevBuilder.Table == null)
            yield return null;
        if (ZNet.instance.GetWorldName() != "VillagerFlatTest")
            yield break;
        Plugin.Instance.Config.Bind("Diagnostics", "RunDevBuilderTests", false,
            "One-time developer builder checks in VillagerFlatTest.").Value = false;
        Plugin.Instance.Config.Save();
        yield return new WaitForSeconds(4f);

        // Collects every spawned instance so the finally block can destroy them even when a check
        // throws.
        var temporary = new List<GameObject>();
        try
        {
            var tool = ObjectDB.instance.GetItemPrefab("VC_DevBuilder");
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            // The builder tool must exist, must not use durability, and must have no recipe
            // producing it.
            if (tool == null || tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability ||
                ObjectDB.instance.m_recipes.Exists(r => r != null && r.m_item == tool.GetComponent<ItemDrop>()))
                throw new Exception("Tool item/durability/recipe invariant failed");
            // The native hammer must keep its own build table and its durability.
            if (hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces == DevBuilder.Table ||
                !hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability)
                throw new Exception("Native hammer mutated");
            var inventory = Player.m_localPlayer.GetInventory();
            // Adds the tool only when none is carried, so reruns do not stack copies, then finds
            // it and equips it.
            if (!inventory.GetAllItems().Exists(existing => ChestFilters.ItemKey(existing) == "VC_DevBuilder")) inventory.AddItem(tool, 1);
            var item = inventory.GetAllItems().Find(data => ChestFilters.ItemKey(data) == "VC_DevBuilder") ??
                throw new Exception("Tool inventory insertion failed");
            Player.m_localPlayer.EquipItem(item, false);
            if (!DevBuilder.Holding(Player.m_localPlayer)) throw new Exception("Equipped builder detection failed");
            Plugin.Instance.Log("DEV BUILDER TEST PASS spawn registration, equipped detection, no recipe, infinite durability, native hammer unchanged");

            // Every catalog piece must cost nothing to build.
            foreach (var go in DevBuilder.Catalog)
                if (go.GetComponent<Piece>().m_resources.Length != 0) throw new Exception("Nonfree catalog item " + go.name);

            var searches = new[] { "woodwall", "Pickable_Mushroom", "sapling", "location_WoodHouse" };
            var index = 0;
            foreach (var search in searches)
            {
                // Takes the first catalog name containing the search text, ignoring case.
                var source = DevBuilder.Catalog.Find(p => p.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ??
                    throw new Exception("Missing catalog entry for " + search);
                // Turns the no-cost cheat off so HaveRequirements tests the piece's real cost, and
                // the finally block restores the earlier setting.
                var free = Player.m_localPlayer.NoCostCheat();
                Player.m_localPlayer.SetNoPlacementCost(false);
                try { if (!Player.m_localPlayer.HaveRequirements(source.GetComponent<Piece>(), Player.RequirementMode.CanBuild))
                        throw new Exception("Free requirements failed " + search); }
                finally { Player.m_localPlayer.SetNoPlacementCost(free); }
                // Samples are spaced 12 m apart along world x: 30, 42, 54 and 66 m from the
                // player.
                var position = Player.m_localPlayer.transform.position + new Vector3(30f + index * 12f, 0f, 0f);
                // The success result is not checked, and the height is used as returned.
                ZoneSystem.instance.GetGroundHeight(position, out var height);
                position.y = height;
                var instance = UnityEngine.Object.Instantiate(source, position, Quaternion.identity);
                temporary.Add(instance);
                var view = instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.m_persistent ||
                    instance.GetComponentsInChildren<Renderer>(true).Length == 0)
                    throw new Exception("Placement/network/visual failure " + source.name);
                // A pickable must have at least one enabled renderer on an active object.
                if (instance.GetComponent<Pickable>() != null && !Array.Exists(instance.GetComponentsInChildren<Renderer>(true), r => r.enabled && r.gameObject.activeInHierarchy))
                    throw new Exception("Hidden fresh resource " + source.name);
                if (instance.GetComponent<Pickable>() != null)
                    foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
                        Plugin.Instance.Log($"DEV BUILDER RESOURCE bounds={r.bounds} root={instance.transform.position} scale={instance.transform.lossyScale}");
                Plugin.Instance.Log("DEV BUILDER TEST PASS temporary placement " + source.name + " renderers=" +
                    instance.GetComponentsInChildren<Renderer>(true).Length + " persistent=true");
                index++;
            }
            // Filtering on "mushroom" for page 0 must leave a non-empty table in which every name
            // matches. Filter("", 0) then restores the full list.
            DevBuilder.Filter("mushroom", 0);
            if (DevBuilder.Table.m_pieces.Count == 0 ||
                DevBuilder.Table.m_pieces.Exists(p => p.name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) < 0))
                throw new Exception("Search filter failed");
            DevBuilder.Filter("", 0);
            Plugin.Instance.Log("DEV BUILDER TEST PASS search and pagination; tool retained for user; total=" + DevBuilder.Catalog.Count);
        }
        catch (Exception ex) { Plugin.Instance.Log("DEV BUILDER TEST ERROR " + ex); }
        finally
        {
            // Temporary pieces are removed through ZNetScene; the tool stays in the player's
            // inventory.
            foreach (var placed in temporary)
                if (placed != null) ZNetScene.instance.Destroy(placed);
        }
    }
}
