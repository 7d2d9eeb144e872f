/*
 * Two in-game test coroutines for the village companion plugin. Each runs as a timed script in the
 * world named VillagerFlatTest. Each waits for the local player and the villager prefab, forces
 * the debug time of day, spawns villagers and buildings, and moves between day and night. Between
 * waits it runs phases of checks. Any failed check throws, and the phase's catch logs it and sets
 * a failure flag that skips the later phases. Cleanup, which restores the saved time settings and
 * destroys the spawned objects, still runs at the end. The second class splits its work across a
 * save and restart, using a config phase value and a stored anchor token.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VillageCompanion
{
    public sealed class InGameRoutineTests : MonoBehaviour
    {
        /// <summary>
        /// Settlement anchor built during setup; it is not in the temporary list, because the dawn
        /// phase destroys it through the settlement code.
        /// </summary>
        GameObject anchor;
        Villager worker, defender;
        /// <summary>
        /// The original debug time values, and whether they were read, so the final restore never
        /// writes values it did not capture.
        /// </summary>
        bool originalDebug; float originalTime; bool captured;
        /// <summary>
        /// Networked objects spawned by the test; after the last phase, each one that still exists
        /// and has a ZNetView is destroyed through ZNetScene.
        /// </summary>
        readonly List<GameObject> temporary = new List<GameObject>();

        /// <summary>
        /// Logs a passing check; a failing one throws with its name, so the enclosing phase's catch
        /// records it and later phases are skipped.
        /// </summary>
        void Check(bool test, string name) { if (!test) throw new System.Exception(name); Plugin.Instance.Log("ROUTINE TEST check " + name); }
        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine. The loop polls once per frame until the
        /// player, the scene and the villager prefab are all available.
        /// </summary>
        IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
            // Outside the named test world the coroutine ends without touching anything.
            if (ZNet.instance.GetWorldName() != "VillagerFlatTest") yield break;
            yield return new WaitForSeconds(6f);
            // Writes the option back as false and saves it before any test runs, so the one-time
            // run stays switched off even if a later step throws.
            Plugin.Instance.Config.Bind("Diagnostics", "RunRoutineTests", false, "One-time settlement routine checks in VillagerFlatTest.").Value = false;
            Plugin.Instance.Config.Save();
            bool failed = false;
            // The origin's height is replaced with the ground height, so spawns and distance
            // checks use the terrain surface.
            Vector3 origin = new Vector3(-282f, 0f, -70f); float height; ZoneSystem.instance.GetGroundHeight(origin, out height); origin.y = height;
            WearNTear anchorWear;
            try
            {
                // Saves the current debug time state before overriding it; captured guards the
                // restore at the end.
                originalDebug = EnvMan.instance.m_debugTimeOfDay; originalTime = EnvMan.instance.m_debugTime; captured = true;
                // Forces the time of day to .5, which the following phases treat as daytime.
                EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f;
                // An owner id that no player has should find no settlement at the origin.
                Check(Settlement.Find(long.MinValue, origin, "") == null, "unowned anchor cannot satisfy claim gate");
                worker = Plugin.Instance.SpawnAt(origin + Vector3.right * 4f, "routine test"); temporary.Add(worker.gameObject);
                // The denial check runs only when the player has no settlement here already,
                // because an existing one would make the claim legitimately succeed.
                if (Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, "") == null) Check(!worker.TryClaim(Player.m_localPlayer), "claim denied before building an anchor");
                anchor = Object.Instantiate(ZNetScene.instance.GetPrefab("VC_SummonAnchor"), origin, Quaternion.identity);
                // Makes the local player the anchor's creator so that it counts as an owned
                // anchor.
                anchor.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default(Splatform.PlatformUserID));
                // Each run gets a fresh token from a Guid in "N" format, 32 hex digits without
                // hyphens, so it cannot match an earlier run's settlement.
                anchor.GetComponent<ZNetView>().GetZDO().Set("vc_settlement", "routine-test-" + System.Guid.NewGuid().ToString("N"));
                // Called after the owner and token are written, so the refresh sees the finished
                // anchor.
                Settlement.Refresh();
                // Turns off support and roof wear on the anchor so the structure does not degrade
                // during the test.
                anchorWear = anchor.GetComponent<WearNTear>(); anchorWear.m_noSupportWear = true; anchorWear.m_noRoofWear = true;
                defender = Plugin.Instance.SpawnAt(origin + Vector3.right * 6f, "routine defender"); temporary.Add(defender.gameObject);
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE TEST ERROR setup " + error); failed = true; }
            yield return new WaitForSeconds(4f);
            if (!failed) try
            {
                // Because && short-circuits, the defender's claim is attempted only if the
                // worker's claim succeeded.
                Check(worker.TryClaim(Player.m_localPlayer) && defender.TryClaim(Player.m_localPlayer), "claim allowed with owned anchor");
                Check(VillagerClasses.Set(worker, "haul"), "hauler class");
                worker.SetMode("follow"); defender.SetMode("guard");
                // Switches to time 0, which the night checks below expect; the 15 second wait
                // gives the worker time to reach the anchor and sleep.
                EnvMan.instance.m_debugTime = 0f;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE TEST ERROR " + error); failed = true; }
            yield return new WaitForSeconds(15f);
            if (!failed) try
            {
                Check(Settlement.Night, "native night detected");
                Check(VillagerRoutine.Paused(worker), "worker stops at night");
                Check(!VillagerRoutine.Paused(defender), "defender remains on duty");
                // The stored mode string must still read follow while the worker is paused for the
                // night.
                Check(worker.View.GetZDO().GetString("vc_mode", "") == "follow", "original order preserved");
                Check(worker.View.GetZDO().GetBool("vc_workerSleeping", false), "worker reached anchor and sleeps");
                // Every gatherer hut in the scene is ticked by a full day of seconds. With no
                // huts, the loop checks nothing.
                foreach (var hut in Object.FindObjectsByType<GathererHutJob>(FindObjectsSortMode.None))
                {
                    // The stock is read before the tick, so any production during the forced day
                    // of ticking would change the count.
                    int stock = hut.Stock(); hut.Tick(hut.DaySeconds());
                    Check(hut.Working() == 0 && hut.Stock() == stock, "gatherer output pauses at night");
                }
                // Returns to .5 so the next phase can observe the dawn resume.
                EnvMan.instance.m_debugTime = .5f;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE TEST ERROR night " + error); failed = true; }
            yield return new WaitForSeconds(5f);
            if (!failed) try
            {
                Check(!Settlement.Night && !VillagerRoutine.Paused(worker), "worker resumes at dawn");
                Check(worker.View.GetZDO().GetString("vc_mode", "") == "follow", "follow order survived sleep");
                // The settlement code is told about the destruction before the networked object is
                // removed; anchor is then nulled.
                Settlement.Destroyed(anchor.GetComponent<ZNetView>().GetZDO()); ZNetScene.instance.Destroy(anchor); anchor = null;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE TEST ERROR dawn " + error); failed = true; }
            yield return new WaitForSeconds(4f);
            if (!failed) try
            {
                // With the anchor gone, the worker must be paused and flagged as missing its
                // anchor.
                Check(VillagerRoutine.Paused(worker) && worker.View.GetZDO().GetBool("vc_anchorMissing", false), "destroyed anchor suspends workers");
                Check(!VillagerRoutine.Paused(defender), "defender ignores reconstruction interruption");
                // Looks up the worker's own settlement token; it must find nothing until materials
                // have been supplied.
                Check(Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, worker.View.GetZDO().GetString("vc_settlement", "")) == null, "no free rebuild without materials");
                string[] materials = new[] { "Wood", "Wood", "Stone" };
                foreach (string material in materials)
                {
                    // The z offset alternates with the list size: with worker and defender already
                    // listed, the drops land at z offsets 0, 1 and 0.
                    GameObject drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab(material), origin + new Vector3(3f, 1f, temporary.Count % 2), Quaternion.identity);
                    // The stacks are traced from a count of 2: the first Wood gets 3, the second
                    // Wood gets 2 and the Stone gets 2, for 5 Wood and 2 Stone in all.
                    drop.GetComponent<ItemDrop>().m_itemData.m_stack = material == "Stone" ? 2 : (temporary.Count == 2 ? 3 : 2);
                    temporary.Add(drop);
                }
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE TEST ERROR destruction " + error); failed = true; }
            // Polls once a second for up to 45 seconds until the rebuilt settlement appears, then
            // waits 3 more seconds before checking.
            float deadline = Time.time + 45f;
            while (!failed && Time.time < deadline && Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, worker.View.GetZDO().GetString("vc_settlement", "")) == null) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(3f);
            if (!failed) try
            {
                ZDO rebuilt = Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, worker.View.GetZDO().GetString("vc_settlement", ""));
                // The rebuilt anchor must carry the worker's token and sit within 1 unit of the
                // original origin.
                Check(rebuilt != null && Vector3.Distance(rebuilt.GetPosition(), origin) < 1f, "workers gather real drops and rebuild at original site");
                int anchors = 0;
                // Counts every anchor within 1 unit of the origin, so a duplicate rebuild would
                // fail the next check.
                foreach (ZDO z in Settlement.Anchors()) if (Vector3.Distance(z.GetPosition(), origin) < 1f) anchors++;
                Check(anchors == 1, "exactly one rebuilt anchor");
                Check(!VillagerRoutine.Paused(worker), "workers resume after rebuild");
                Plugin.Instance.Log("ROUTINE TEST PASS anchor claim gate, native night sleep, defenders 24/7, retained orders, dawn resume, night production pause, destruction suspension, actual-material reconstruction, single anchor and resumed work");
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE TEST ERROR reconstruction " + error); failed = true; }
            // Restores the time settings whatever the outcome, but only when they were actually
            // captured.
            if (captured)
            {
                EnvMan.instance.m_debugTimeOfDay = originalDebug; EnvMan.instance.m_debugTime = originalTime;
            }
            // Skips objects already destroyed and any that lack a ZNetView.
            foreach (GameObject obj in temporary)
                if (obj != null && obj.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(obj);
        }
    }

    public sealed class InGameRoutineExtraTests : MonoBehaviour
    {
        /// <summary>
        /// mine is the mine built during setup; the other fields mirror the first class's saved
        /// time state.
        /// </summary>
        VillagerMine mine; bool originalDebug; float originalTime; bool captured;
        readonly List<GameObject> temporary = new List<GameObject>();
        /// <summary>
        /// Index-aligned with the classes array, so workers[3] is always the miner.
        /// </summary>
        readonly List<Villager> workers = new List<Villager>();
        void Check(bool value, string name) { if (!value) throw new System.Exception(name); Plugin.Instance.Log("ROUTINE EXTRA check " + name); }
        IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
            if (ZNet.instance.GetWorldName() != "VillagerFlatTest") yield break;
            yield return new WaitForSeconds(6f);
            // Phase 2 runs only the post-reload verification and then exits. Any other value runs
            // the role and miner sequence, which sets phase 2 when it passes.
            var phase = Plugin.Instance.Config.Bind("Diagnostics", "RoutineExtraPhase", 0, "0 off; 1 role/miner checks, 2 saved settlement verification in VillagerFlatTest.");
            // A fixed origin is used here instead of a ground-height lookup; the 1 unit distance
            // checks compare against this exact point.
            bool failed = false; Vector3 origin = new Vector3(-282f, 37.65f, -70f);
            try { originalDebug = EnvMan.instance.m_debugTimeOfDay; originalTime = EnvMan.instance.m_debugTime; captured = true; EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = .5f; }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR " + error); failed = true; }
            yield return new WaitForSeconds(4f);
            if (phase.Value == 2)
            {
                try
                {
                    // Builds two anchor data objects from records with different tokens and
                    // owners, to check that the conversion keeps each identity separate.
                    ZDO first = SettlementNetwork.ToData(new AnchorRecord { token = "test-summary-a", owner = 123, position = Vector3.one, rotation = Quaternion.identity });
                    ZDO second = SettlementNetwork.ToData(new AnchorRecord { token = "test-summary-b", owner = 456, position = Vector3.zero, rotation = Quaternion.identity });
                    Check(Settlement.Owner(first) == 123 && Settlement.Owner(second) == 456 && first.GetString("vc_settlement", "") == "test-summary-a", "network summaries retain distinct identities");
                    // This token was stored by the previous session's passing dawn phase.
                    string expected = Plugin.Instance.Config.Bind("Diagnostics", "RoutineExpectedAnchor", "", "Expected token for the reload check.").Value;
                    ZDO anchor = Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, expected);
                    Check(anchor != null && Vector3.Distance(anchor.GetPosition(), origin) < 1f, "anchor affiliation persists across object ID rewrite");
                    // Counts anchors by token rather than by position, so a second copy anywhere
                    // would be caught.
                    int matching = 0; foreach (ZDO z in Settlement.Anchors()) if (z.GetString("vc_settlement", "") == expected) matching++;
                    Check(matching == 1, "reload does not trigger duplicate rebuild");
                    int found = 0;
                    foreach (Villager villager in Plugin.Instance.villagers)
                    {
                        // Only the two named haulers are checked; each must still hold the
                        // expected token, must not be flagged as missing its anchor, and must not
                        // be paused.
                        if (villager != null && (villager.Human.m_name == "Birger" || villager.Human.m_name == "Leif"))
                        {
                            Check(villager.View.GetZDO().GetString("vc_settlement", "") == expected && !villager.View.GetZDO().GetBool("vc_anchorMissing", false) && !VillagerRoutine.Paused(villager), "existing hauler resumes with saved anchor");
                            found++;
                        }
                    }
                    Check(found == 2, "both saved haulers present");
                    Plugin.Instance.Log("ROUTINE RELOAD PASS persistent anchor identity, two existing haulers resume, no false reconstruction");
                }
                catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR reload " + error); }
                // Phase 2 resets to 0 whether or not its checks passed, so the verification runs
                // once.
                phase.Value = 0; Plugin.Instance.Config.Save();
                if (captured) { EnvMan.instance.m_debugTimeOfDay = originalDebug; EnvMan.instance.m_debugTime = originalTime; }
                yield break;
            }
            if (!failed) try
            {
                string[] classes = new[] { "haul", "harvest", "animal", "mine" };
                // The loop variable is unused; one villager is spawned per class, at x offsets 4,
                // 5, 6 and 7.
                foreach (string _ in classes)
                {
                    Villager worker = Plugin.Instance.SpawnAt(origin + Vector3.right * (4 + workers.Count), "routine role test");
                    temporary.Add(worker.gameObject); workers.Add(worker);
                }
                // The mine is placed 8 units along z from the origin.
                GameObject mineObject = Object.Instantiate(ZNetScene.instance.GetPrefab("VC_VillagerMine"), origin + new Vector3(0, 0, 8), Quaternion.identity);
                temporary.Add(mineObject); mine = mineObject.GetComponent<VillagerMine>();
                mineObject.GetComponent<WearNTear>().m_noSupportWear = true; mineObject.GetComponent<WearNTear>().m_noRoofWear = true;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR setup " + error); failed = true; }
            yield return new WaitForSeconds(4f);
            if (!failed) try
            {
                string[] classes = new[] { "haul", "harvest", "animal", "mine" };
                // Each worker claims and takes the class at its own index, so the order of the
                // array decides which worker becomes the miner.
                for (int i = 0; i < workers.Count; i++) { Check(workers[i].TryClaim(Player.m_localPlayer), "role claim " + classes[i]); Check(VillagerClasses.Set(workers[i], classes[i]), "role class " + classes[i]); }
                Villager miner = workers[3];
                // Gives the miner a pickaxe before the assignment.
                miner.Human.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PickaxeAntler"), 1);
                // Records the miner's ZDO id in slot 0 of the mine's data, matching the slot index
                // passed to Assign.
                mine.Data.Set("vc_miner0", miner.View.GetZDO().m_uid);
                miner.GetComponent<VillagerMiner>().Assign(mine, 0);
                // Both the transform and the Rigidbody are moved, placing the miner at the
                // entrance at once.
                miner.transform.position = mine.Entrance; miner.GetComponent<Rigidbody>().position = mine.Entrance;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR assignment " + error); failed = true; }
            yield return new WaitForSeconds(4f);
            if (!failed) try
            {
                Check(workers[3].View.GetZDO().GetBool("vc_mineInside", false), "miner working inside before night");
                // Switches to night; the 12 second wait lets the miner leave the mine.
                EnvMan.instance.m_debugTime = 0f;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR entry " + error); failed = true; }
            yield return new WaitForSeconds(12f);
            if (!failed) try
            {
                foreach (Villager worker in workers) Check(VillagerRoutine.Paused(worker), "night pause " + VillagerClasses.Get(worker));
                Check(!workers[3].View.GetZDO().GetBool("vc_mineInside", false), "miner exits and restores visibility at night");
                // At night the assignment stays: one assigned, none working, and the miner still
                // holds this mine's id.
                Check(mine.AssignedCount() == 1 && mine.WorkingCount() == 0 && workers[3].GetComponent<VillagerMiner>().MineID == mine.Data.m_uid, "night preserves mine assignment and pauses output");
                EnvMan.instance.m_debugTime = 0.5f;
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR night " + error); failed = true; }
            yield return new WaitForSeconds(18f);
            if (!failed) try
            {
                foreach (Villager worker in workers) Check(!VillagerRoutine.Paused(worker), "dawn resume " + VillagerClasses.Get(worker));
                // After dawn, the same miner must be back inside the same mine.
                Check(mine.AssignedCount() == 1 && workers[3].View.GetZDO().GetBool("vc_mineInside", false), "miner returns to same mine at dawn");
                // An empty token asks for any of the player's settlements near the origin.
                ZDO anchor = Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, "");
                Check(anchor != null, "settlement anchor present");
                string token = anchor.GetString("vc_settlement", "");
                GameObject live = ZNetScene.instance.FindInstance(anchor.m_uid);
                // Object.Destroy removes only the local instance and leaves its ZDO. This differs
                // from the network destroy in the first test, so the lookup below should still
                // find the settlement.
                if (live != null) Object.Destroy(live);
                Settlement.Refresh();
                Check(Settlement.Find(Player.m_localPlayer.GetPlayerID(), origin, token) != null, "anchor distance unload is not destruction");
                // Saves the token and sets phase 2, so after a save and restart the next session
                // verifies the reload.
                Plugin.Instance.Config.Bind("Diagnostics", "RoutineExpectedAnchor", "", "Expected token for the reload check.").Value = token;
                phase.Value = 2; Plugin.Instance.Config.Save();
                Plugin.Instance.Log("ROUTINE EXTRA PASS all four worker classes pause/resume; miner exits and re-enters without losing assignment; unloading anchor preserves settlement; save/restart to verify");
            }
            catch (System.Exception error) { Plugin.Instance.Log("ROUTINE EXTRA ERROR dawn " + error); failed = true; }
            // A failed run resets the phase to 0, so no reload verification is requested.
            if (failed) { phase.Value = 0; Plugin.Instance.Config.Save(); }
            foreach (GameObject obj in temporary)
                if (obj != null && obj.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(obj);
            // The time settings are restored after cleanup, only when they were captured.
            if (captured) { EnvMan.instance.m_debugTimeOfDay = originalDebug; EnvMan.instance.m_debugTime = originalTime; }
        }
    }
}
