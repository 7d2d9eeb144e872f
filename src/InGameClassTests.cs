/*
 * Spawns two test villagers beside the local player and checks villager classes, the class buttons
 * in the inventory panel and the command menu's class selection. It runs only after the local
 * player, the net scene and the "VC_Villager" prefab exist, and only in the world named
 * "VillagerCreative". The steps run in three try blocks with waits between them. Check logs PASS
 * or FAIL and throws on a failed check, so the first failure ends the run through Fail, which
 * cleans up. After a full pass it waits 15 seconds and then Cleanup despawns the fixtures and
 * removes the component. Private members of VillagerClassUI and CommandMenu are reached through
 * Harmony's AccessTools reflection.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
namespace VillageCompanion;

public sealed class InGameClassTests : MonoBehaviour
{
    /// <summary>
    /// Spawned villagers in spawn order, so index 0 is the first and index 1 the second; Cleanup
    /// destroys each one that still exists.
    /// </summary>
    private readonly List<Villager> fixtures = new();

    private IEnumerator Start()
    {
        while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
        if (ZNet.instance.GetWorldName() != "VillagerCreative") { Destroy(this); yield break; }
        // The RunClassTests setting is turned off and saved before any check runs, so the tests
        // run only once even if a later step throws.
        Plugin.Instance.Config.Bind("Diagnostics", "RunClassTests", false, "One-time class menu tests in VillagerCreative.").Value = false;
        Plugin.Instance.Config.Save();
        yield return new WaitForSeconds(6f);

        try
        {
            for (int i = 0; i < 2; i++)
            {
                // Spawn points are 3 and 5 metres to the player's right (i=0 gives 3, i=1 gives
                // 5), then set to 0.2 above the ground height.
                Vector3 point = Player.m_localPlayer.transform.position + Vector3.right * (3 + i * 2);
                ZoneSystem.instance.GetGroundHeight(point, out float ground); point.y = ground + .2f;
                Villager villager = Plugin.Instance.SpawnAt(point, "class integration test"); fixtures.Add(villager);
                // Each fixture must be claimable by the local player; a false result throws and
                // ends the run.
                Check(villager.TryClaim(Player.m_localPlayer), "test villager claimed");
            }
        }
        catch (System.Exception e) { Fail(e); yield break; }
        yield return new WaitForSeconds(2f);

        try
        {
            Villager first = fixtures[0], second = fixtures[1];
            Check(VillagerClasses.Get(first) == "defender", "new villager defaults to defender");
            // For every class key, the value must come back from the ZDO string "vc_class" and
            // must survive a switch to follow mode; guard mode is set again before the next key.
            foreach (string key in VillagerClasses.Keys)
            {
                Check(VillagerClasses.Set(first, key) && first.View.GetZDO().GetString("vc_class", "") == key, "class stored in native world record: " + key);
                first.SetMode("follow");
                Check(VillagerClasses.Get(first) == key, "follow preserves class: " + key);
                first.SetMode("guard");
            }
            Check(!VillagerClasses.Set(first, "invalid"), "invalid class rejected");
            // Setting "haul" first means the later click on the "harvest" button makes a visible
            // change.
            VillagerClasses.Set(first, "haul");
            Check(first.GetComponent<VillagerInventory>().Interact(Player.m_localPlayer, false, false), "native villager inventory opened");
        }
        catch (System.Exception e) { Fail(e); yield break; }
        yield return new WaitForSeconds(3f);

        try
        {
            VillagerClassUI ui = Plugin.Instance.GetComponent<VillagerClassUI>();
            // Reads the private root object that VillagerClassUI shows inside the open inventory.
            GameObject classRoot = (GameObject)AccessTools.Field(typeof(VillagerClassUI), "root").GetValue(ui);
            Check(classRoot != null && classRoot.activeInHierarchy, "class controls visible in inventory");
            // Counts every Button under root, so it expects exactly one button per class key.
            Check(classRoot.GetComponentsInChildren<Button>().Length == VillagerClasses.Keys.Length, "all class choices present");
            classRoot.transform.Find("harvest").GetComponent<Button>().onClick.Invoke();
            Check(VillagerClasses.Get(fixtures[0]) == "harvest", "inventory button changes class");
            InventoryGui.instance.Hide();

            CommandMenu menu = CommandMenu.Instance;
            AccessTools.Method(typeof(CommandMenu), "EnsureUI").Invoke(menu, null);
            var selection = (List<Villager>)AccessTools.Field(typeof(CommandMenu), "selection").GetValue(menu);
            // fixtures[0] is now "harvest" and fixtures[1] has its default class, so this
            // selection mixes classes.
            selection.AddRange(fixtures);
            AccessTools.Method(typeof(CommandMenu), "ConfirmClassSelection").Invoke(menu, null);
            Check(selection.Count == 0, "mixed classes rejected and selection cleared");
            Check(AccessTools.Field(typeof(CommandMenu), "stage").GetValue(menu).ToString() == "SelectVillager", "mixed classes return to selection");
            // A selection holding one villager always has a single class, which should open the
            // orders panel.
            selection.Add(fixtures[0]);
            AccessTools.Method(typeof(CommandMenu), "ConfirmClassSelection").Invoke(menu, null);
            GameObject classPanel = (GameObject)AccessTools.Field(typeof(CommandMenu), "classPanel").GetValue(menu);
            Check(classPanel != null && classPanel.activeInHierarchy, "matching class opens orders panel");
            Check(CommandMenu.Choosing, "class orders unlocks cursor");
            Plugin.Instance.Log("CLASS TEST COMPLETE");
        }
        catch (System.Exception e) { Fail(e); yield break; }
        yield return new WaitForSeconds(15f);
        Cleanup();
    }

    private void Check(bool result, string label)
    {
        Plugin.Instance.Log("CLASS TEST " + (result ? "PASS " : "FAIL ") + label);
        if (!result) throw new System.Exception(label);
    }
    /// <summary>
    /// Logs the exception and cleans up; the caller then ends the coroutine with yield break.
    /// </summary>
    private void Fail(System.Exception e) { Plugin.Instance.Log("CLASS TEST ERROR " + e); Cleanup(); }
    private void Cleanup()
    {
        if (InventoryGui.instance) InventoryGui.instance.Hide();
        // Close is private, so it is called through reflection.
        if (CommandMenu.Instance) AccessTools.Method(typeof(CommandMenu), "Close").Invoke(CommandMenu.Instance, null);
        foreach (Villager villager in fixtures) if (villager) ZNetScene.instance.Destroy(villager.gameObject);
        Plugin.Instance.Log("CLASS TEST fixtures cleaned up.");
        // Destroying the component also stops its running coroutine.
        Object.Destroy(this);
    }
}
