/*
 * Runs a two-stage in-game integration check of villager gathering and farming, driven by the
 * Start coroutine and limited to two named worlds. It waits for the player and villager prefab,
 * turns its RunFarmTests entry off, fixes the time of day, removes leftover tagged fixtures, then
 * finds a clear flat site and spawns chests, a claimed worker and mushrooms. The worker first
 * hauls a wild mushroom but must skip a planted one, then harvests a force-grown carrot and
 * replants it from a supply chest. Each Check logs and throws on failure into Fail, and both end
 * paths call Cleanup, which restores the clock and destroys this run's fixtures.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

namespace VillageCompanion
{
    // Native, owner-run integration test for farming safety. Enable with
    // [Diagnostics] RunFarmTests in VillagerCreative.
    public sealed class InGameFarmTests : MonoBehaviour
    {
        /// <summary>
        /// Every object this run creates, including the grown and replanted plants added later;
        /// Cleanup destroys all of them.
        /// </summary>
        private readonly List<GameObject> fixtures = new List<GameObject>();
        private Villager worker;
        private Container output, supplies;
        private Pickable wild, protectedResource, crop;
        private Vector3 origin;
        /// <summary>
        /// clockCaptured lets Cleanup restore the environment clock only after the prior values
        /// were saved.
        /// </summary>
        private bool clockCaptured, priorDebugTimeOfDay;
        private float priorDebugTime;
        /// <summary>
        /// Fresh id per component, written to each fixture's ZDO as vc_farmTestRun; the startup
        /// sweep removes any owned object with a non-empty tag, while Cleanup matches this exact
        /// id.
        /// </summary>
        private string testRun = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Throwing after logging aborts the current try stage, whose catch hands the exception to
        /// Fail.
        /// </summary>
        private void Check(bool ok, string label)
        {
            Plugin.Instance.Log("FARM TEST " + (ok ? "PASS " : "FAIL ") + label);
            if (!ok) throw new Exception(label);
        }
        private Vector3 Ground(Vector3 point)
        {
            // Places the point 0.1 above terrain and throws if no ground height is available,
            // failing the stage.
            if (!ZoneSystem.instance.GetGroundHeight(point, out float y)) throw new Exception("Ground unavailable");
            point.y = y + 0.1f; return point;
        }
        private GameObject Spawn(GameObject prefab, Vector3 point)
        {
            // Objects without a network view or ZDO are still tracked for cleanup but not tagged.
            var go = UnityEngine.Object.Instantiate(prefab, Ground(point), Quaternion.identity);
            fixtures.Add(go); var nview = go.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null) nview.GetZDO().Set("vc_farmTestRun", testRun);
            return go;
        }
        private bool Site()
        {
            // Tries 6 rings, nearest first, at 32 headings of 11.25 degrees (32 × 11.25 = 360), so
            // up to 192 candidates; the first passing point wins.
            foreach (float distance in new[] { 8f, 12f, 20f, 30f, 40f, 50f })
                for (int step = 0; step < 32; step++)
                {
                    var point = Ground(Player.m_localPlayer.transform.position +
                        Quaternion.Euler(0f, step * 11.25f, 0f) * Vector3.forward * distance);
                    bool flat = true;
                    // These offsets match the fixture spots: chests at 3 left and 3 back, mushroom
                    // and carrot at 2 forward and 2 right; the anchor at 6 forward is not checked.
                    foreach (var offset in new[] { Vector3.zero, Vector3.forward * 2f, Vector3.back * 3f,
                        Vector3.left * 3f, Vector3.right * 2f })
                    {
                        var footprint = Ground(point + offset);
                        // A footprint more than 1.2 above or below the centre rejects the site.
                        if (Math.Abs(footprint.y - point.y) > 1.2f) { flat = false; break; }
                        // Any collider near the footprint that is not terrain, a character or a
                        // pickable blocks the spot, so the player and existing wild plants do not.
                        foreach (var collider in Physics.OverlapSphere(footprint + Vector3.up * 0.7f, 0.65f,
                            Physics.AllLayers, QueryTriggerInteraction.Ignore))
                            if (collider.GetComponentInParent<Heightmap>() == null &&
                                collider.GetComponentInParent<Character>() == null &&
                                collider.GetComponentInParent<Pickable>() == null) { flat = false; break; }
                        if (!flat) break;
                    }
                    // Sets origin, which every later spawn is offset from.
                    if (flat) { origin = point; return true; }
                }
            return false;
        }
        private IEnumerator Start()
        {
            // Polls once per frame until the player, scene and villager prefab exist.
            while (Player.m_localPlayer == null || ZNetScene.instance == null ||
                   ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
                // The world check runs before the switch is reset, so in other worlds the config
                // entry is left as it was.
                if (ZNet.instance.GetWorldName() != "VillagerCreative" &&
                    ZNet.instance.GetWorldName() != "VillagerFlatTest")
                { Plugin.Instance.Log("FARM TEST skipped: requires VillagerCreative or VillagerFlatTest."); yield break; }
            // Persists the switch as off before any test work, so a failed run does not leave it
            // on.
            Plugin.Instance.Config.Bind("Diagnostics", "RunFarmTests", false,
                "One-time farmer and wild gathering integration checks in VillagerCreative.").Value = false;
            Plugin.Instance.Config.Save();
            yield return new WaitForSeconds(6f);
            priorDebugTimeOfDay = EnvMan.instance.m_debugTimeOfDay; priorDebugTime = EnvMan.instance.m_debugTime;
            // Saves the previous debug clock first, then pins the time of day to 0.5 for the whole
            // run.
            clockCaptured = true; EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSeconds(3f);
            // Remove only stale test fixtures owned here, leaving unrelated player work untouched.
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (view != null && view.IsValid() && view.IsOwner() &&
                    view.GetZDO().GetString("vc_farmTestRun", "") != "")
                    ZNetScene.instance.Destroy(view.gameObject);
            // C# forbids yield return inside a try with a catch, so the test is split into try
            // stages separated by waits.
            try
            {
                Check(Site(), "open flat test site found");
                var anchor = Spawn(ZNetScene.instance.GetPrefab("VC_SummonAnchor"), origin + Vector3.forward * 6f);
                // Creator and anchor owner are both set before Settlement.Refresh is called.
                anchor.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default);
                anchor.GetComponent<ZNetView>().GetZDO().Set("vc_anchorOwner", Player.m_localPlayer.GetPlayerID());
                Settlement.Refresh();
                Check(anchor.GetComponent<Piece>().m_description.Contains("claiming"), "updated anchor description registered");
                Check(ZNetScene.instance.GetPrefab("VC_VillagerMine").GetComponent<Piece>().m_description.Contains("Miner-class"), "updated mine description registered");
                var scannedDrops = LoadedResourceScan.Drops;
                var scannedPlants = LoadedResourceScan.Plants;
                // Reading Drops and Plants twice must return the same array instances.
                Check(ReferenceEquals(scannedDrops, LoadedResourceScan.Drops) && ReferenceEquals(scannedPlants, LoadedResourceScan.Plants),
                    "native discovery arrays reused within refresh interval");
                output = Spawn(ZNetScene.instance.GetPrefab("piece_chest_wood"), origin + Vector3.left * 3f).GetComponent<Container>();
                supplies = Spawn(ZNetScene.instance.GetPrefab("piece_chest_wood"), origin + Vector3.back * 3f).GetComponent<Container>();
                // SpawnAt bypasses Spawn, so the worker is tracked and tagged by hand on the next
                // line.
                worker = Plugin.Instance.SpawnAt(Ground(origin), "farm integration test");
                fixtures.Add(worker.gameObject); worker.View.GetZDO().Set("vc_farmTestRun", testRun);
                Check(worker.TryClaim(Player.m_localPlayer), "worker claimed");
                // First prefab whose pickable is enabled, not picked by default, and yields the
                // Mushroom item.
                var mushroomPrefab = ZNetScene.instance.m_prefabs.Find(p => p != null && p.GetComponent<Pickable>() != null &&
                    p.GetComponent<Pickable>().m_defaultEnabled && !p.GetComponent<Pickable>().m_defaultPicked &&
                    p.GetComponent<Pickable>().m_itemPrefab != null && p.GetComponent<Pickable>().m_itemPrefab.name == "Mushroom");
                Check(mushroomPrefab != null, "native mushroom pickable found");
                wild = Spawn(mushroomPrefab, origin + Vector3.forward * 2f).GetComponent<Pickable>();
                protectedResource = Spawn(mushroomPrefab, origin + Vector3.forward * 2f + Vector3.right * 2f).GetComponent<Pickable>();
                // Marking vc_planted makes this copy the control that Farming.Wild must reject.
                protectedResource.GetComponent<ZNetView>().GetZDO().Set("vc_planted", true);
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(2f);
            try
            {
                Check(Farming.Wild(wild) && Farming.Ready(wild), "wild mushroom eligible for gathering");
                Check(!Farming.Wild(protectedResource), "planted resource excluded");
                // The shared Plants scan must include the mushroom spawned two seconds earlier.
                Check(Array.IndexOf(LoadedResourceScan.Plants, wild) >= 0, "shared scan discovers newly spawned native mushroom");
                // Slot 0 takes Mushroom and slot 1 Carrot, so both stages deliver into the same
                // output chest.
                Check(ChestFilters.For(output).Set(0, "Mushroom") && ChestFilters.For(output).Set(1, "Carrot"), "output chest filters set");
                Check(VillagerClasses.Set(worker, "haul"), "hauler class assigned");
                var hauler = worker.GetComponent<VillagerHauler>();
                hauler.Assign(new List<Vector3> { origin }, 7f);
            }
            catch (Exception e) { Fail(e); yield break; }
            // Waits up to 100 seconds, leaving early once one mushroom arrives; the Check below
            // decides pass or fail. Counts use the item's shared name, not its prefab name.
            var deadline = Time.time + 100f;
            while (Time.time < deadline && output.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>().m_itemData.m_shared.m_name) < 1)
                yield return null;
            try
            {
                Check(output.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("Mushroom").GetComponent<ItemDrop>().m_itemData.m_shared.m_name) >= 1, "hauler harvested wild mushroom and delivered to chest");
                Check(!protectedResource.GetPicked(), "hauler left planted mushroom untouched");

                // Second stage: a native carrot planting is grown, then harvested and replanted from chest supplies.
                var cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
                // Picks the cultivator piece whose Plant can grow into a pickable yielding Carrot.
                var plantingPrefab = cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Find(p =>
                    p.GetComponent<Plant>() != null && Array.Exists(p.GetComponent<Plant>().m_grownPrefabs, g =>
                        g != null && g.GetComponent<Pickable>() != null && g.GetComponent<Pickable>().m_itemPrefab != null &&
                        g.GetComponent<Pickable>().m_itemPrefab.name == "Carrot"));
                Check(plantingPrefab != null, "native carrot planting recipe found");
                var planted = Spawn(plantingPrefab, origin + Vector3.right * 2f);
                planted.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default);
                var plant = planted.GetComponent<Plant>();
                // Sets the private status to Healthy, then calls the private Grow directly to skip
                // growth time; the grown object it returns is tracked.
                AccessTools.Field(typeof(Plant), "m_status").SetValue(plant, Plant.Status.Healthy);
                var grown = (GameObject)AccessTools.Method(typeof(Plant), "Grow").Invoke(plant, null);
                fixtures.Add(grown);
                crop = grown.GetComponent<Pickable>();
                Check(Farming.Crop(crop) && !Farming.Wild(crop), "growth preserves planted marker and recipe mapping");
                var recipe = Farming.Recipe(crop);
                Check(ChestFilters.For(supplies).Set(0, recipe.Seed.name), "planting supply chest marked");
                // Stocks 5 × recipe.Amount; if Amount is 1, 5 seeds go in and the check at the end
                // expects 4 × cost.m_amount, so 4, after one replant.
                Check(supplies.GetInventory().AddItem(recipe.Seed.gameObject, 5 * recipe.Amount), "five real planting supplies stocked");
                Check(worker.Human.GetInventory().AddItem(cultivator, 1), "cultivator supplied");
                Check(VillagerClasses.Set(worker, "harvest"), "harvester class assigned");
                // The same VillagerHauler component is reused after the class changes to harvest.
                var harvester = worker.GetComponent<VillagerHauler>();
                harvester.Assign(new List<Vector3> { origin }, 7f, true);
            }
            catch (Exception e) { Fail(e); yield break; }
            // Carrot stage waits up to 120 seconds for one carrot in the output chest.
            deadline = Time.time + 120f;
            while (Time.time < deadline && output.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("Carrot").GetComponent<ItemDrop>().m_itemData.m_shared.m_name) < 1)
                yield return null;
            try
            {
                Check(output.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("Carrot").GetComponent<ItemDrop>().m_itemData.m_shared.m_name) >= 1, "farmer harvested and delivered carrots");
                GameObject replanted = null;
                // The replant is the first Plant within 0.5 of the carrot's original spot.
                foreach (var candidate in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                    if (Vector3.Distance(candidate.transform.position, origin + Vector3.right * 2f) < 0.5f)
                    { replanted = candidate.gameObject; break; }
                Check(replanted != null, "same crop replanted at harvest position");
                fixtures.Add(replanted);
                // The piece's first resource is taken as the planting cost.
                var cost = replanted.GetComponent<Piece>().m_resources[0];
                Check(supplies.GetInventory().CountItems(cost.m_resItem.m_itemData.m_shared.m_name) == 4 * cost.m_amount, "exactly one planting cost removed from chest");
                // Zero left on the worker shows the seed went from chest to ground, not copied
                // into its inventory.
                Check(worker.Human.GetInventory().CountItems(cost.m_resItem.m_itemData.m_shared.m_name) == 0, "planting supplies consumed without duplication");
                Check(replanted.GetComponent<ZNetView>().GetZDO().GetBool("vc_planted", false), "replant tagged against wild harvesting");
                Check(!worker.View.GetZDO().GetBool("vc_replantPending", false), "pending replant cleared after success");
                Plugin.Instance.Log("FARM TEST COMPLETE");
                Cleanup();
            }
            catch (Exception e) { Fail(e); }
        }
        /// <summary>
        /// Logs the full exception, then cleans up the same as a passing run.
        /// </summary>
        private void Fail(Exception e)
        {
            Plugin.Instance.Log("FARM TEST ERROR " + e); Cleanup();
        }
        private void Cleanup()
        {
            if (clockCaptured && EnvMan.instance != null)
            { EnvMan.instance.m_debugTimeOfDay = priorDebugTimeOfDay; EnvMan.instance.m_debugTime = priorDebugTime; clockCaptured = false; }
            // Adds plants tagged with this run's id that the list does not hold, such as ones
            // created during the run.
            foreach (var plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                var nview = plant.GetComponent<ZNetView>();
                if (nview != null && nview.GetZDO() != null && nview.GetZDO().GetString("vc_farmTestRun", "") == testRun &&
                    !fixtures.Contains(plant.gameObject)) fixtures.Add(plant.gameObject);
            }
            foreach (var go in fixtures) if (go != null)
            {
                var nview = go.GetComponent<ZNetView>();
                // Networked objects go through ZNetScene so their ZDO is removed; others use a
                // plain Unity destroy. Null entries, already destroyed, are skipped.
                if (nview != null && nview.IsValid()) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
            }
            // Destroys only this component, so the test cannot restart on the same GameObject.
            Plugin.Instance.Log("FARM TEST fixtures cleaned up."); UnityEngine.Object.Destroy(this);
        }
    }
}
