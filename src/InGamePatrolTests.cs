/*
 * Runs a staged in-game check of a villager's patrol, stationary guarding and bow combat next to
 * the local player, only in the world named VillagerCreative. Start is one coroutine: try blocks
 * with catches hold the checks, and the waits sit between them because C# forbids yield return
 * inside a try that has a catch. The first failed Check throws, Fail logs the error and calls
 * Cleanup, and the coroutine ends. The two Harmony prefixes at the end fill the static counters
 * only while CombatWorker is set. The combat stage reads those counters to tell hits and kills by
 * the test archer from others.
 */
using System.Collections; using System.Collections.Generic; using HarmonyLib; using UnityEngine;
namespace VillageCompanion
{
    public sealed class InGamePatrolTests : MonoBehaviour
    {
        /// <summary>
        /// Static fields shared with the Harmony prefixes below; a null CombatWorker turns both
        /// prefixes off.
        /// </summary>
        internal static Character CombatWorker; internal static int BoarHits; internal static int BoarDeaths;
        /// <summary>
        /// Keyed by boar ZDOID, this holds the latest attacker of each boar, so the death prefix
        /// can tell whose hit came last.
        /// </summary>
        internal static readonly Dictionary<ZDOID, Character> LastBoarAttackers = new Dictionary<ZDOID, Character>();
        Villager worker; GameObject testBoar; List<Vector3> route; float originalBowRange;

        /// <summary>
        /// Logs PASS or FAIL, then throws on failure, so the enclosing catch ends the whole run at
        /// the first failed check.
        /// </summary>
        void Check(bool ok, string name) { Plugin.Instance.Log("PATROL TEST " + (ok ? "PASS " : "FAIL ") + name); if (!ok) throw new System.Exception(name); }
        /// <summary>
        /// Horizontal distance only; the Vector3 arguments are struct copies, so zeroing y does not
        /// touch the callers' vectors, e.g. (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        float Distance(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
        /// <summary>
        /// Tries 3 distances times 8 headings, 24 candidates, nearest ring first, for seven ground
        /// points one metre apart across the heading. Each candidate is rejected if a ground lookup
        /// fails, a non-terrain non-character collider overlaps any point, or the ground height
        /// spread reaches 1.2 m; the first candidate that passes becomes route.
        /// </summary>
        bool FindRoute()
        {
            Vector3 forward = Player.m_localPlayer.transform.forward; forward.y = 0; forward.Normalize();
            foreach (float distance in new[] { 14f, 20f, 26f })
            foreach (float degrees in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                Vector3 direction = Quaternion.Euler(0, degrees, 0) * forward; Vector3 center = Player.m_localPlayer.transform.position + direction * distance;
                // side is the horizontal unit vector at right angles to direction, so lateral
                // -3..3 spans six metres centred on center.
                Vector3 side = Vector3.Cross(Vector3.up, direction); var path = new List<Vector3>(); float minimum = float.MaxValue, maximum = float.MinValue; bool blocked = false;
                for (int lateral = -3; lateral <= 3; lateral++)
                {
                    Vector3 p = center + side * lateral;
                    if (!ZoneSystem.instance.GetGroundHeight(p, out float ground)) { blocked = true; break; }
                    p.y = ground + 0.1f; minimum = Mathf.Min(minimum, ground); maximum = Mathf.Max(maximum, ground);
                    foreach (Collider c in Physics.OverlapSphere(p + Vector3.up, 1.2f, -1, QueryTriggerInteraction.Ignore))
                    {
                        // Terrain and characters, the player included, do not block a point; any
                        // other solid collider within 1.2 m does.
                        if (c.GetComponentInParent<Heightmap>() == null && c.GetComponentInParent<Character>() == null) { blocked = true; break; }
                    }
                    path.Add(p);
                }
                // Ground heights from 10.0 to 11.1 give a spread of 1.1 and pass; 10.0 to 11.2
                // fails.
                if (!blocked && maximum - minimum < 1.2f) { route = path; return true; }
            }
            return false;
        }

        IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
            yield return new WaitForSeconds(5f); if (ZNet.instance.GetWorldName() != "VillagerCreative") yield break;
            // Stores the RunPatrolTests setting as false and saves it before any test step, so it
            // stays off even if a later step fails.
            Plugin.Instance.Config.Bind("Diagnostics","RunPatrolTests",false,"One-time patrol and player collision checks in VillagerCreative only.").Value = false; Plugin.Instance.Config.Save();
            try
            {
                // Captured first so Cleanup can put back the configured range after the temporary
                // changes below.
                originalBowRange = Plugin.Instance.BowDefenseRange.Value;
                Check(FindRoute(), "clear six-metre test route found");
                worker = Plugin.Instance.SpawnAt(route[0], "patrol test");
                Check(worker.TryClaim(Player.m_localPlayer), "temporary patrol worker claimed");
            }
            catch (System.Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(2f);
            try
            {
                worker.IgnorePlayerCollisions();
                int paired = 0;
                // Every enabled, non-trigger pair between worker and player must ignore
                // collisions; paired counts them, so finding no such pairs fails instead of
                // passing.
                foreach (Collider mine in worker.GetComponentsInChildren<Collider>())
                    foreach (Collider theirs in Player.m_localPlayer.GetComponentsInChildren<Collider>())
                        if (!mine.isTrigger && !theirs.isTrigger && mine.enabled && theirs.enabled) { paired++; Check(Physics.GetIgnoreCollision(mine, theirs), "player physical collision pair ignored"); }
                Check(paired > 0, "physical player/villager colliders present");
                // The ray starts three metres along +z from the collider centre and points back,
                // so it must hit the body within six metres; ignoring the player must leave the
                // collider active.
                Collider body = worker.GetComponent<Collider>(); Check(body.enabled && body.Raycast(new Ray(body.bounds.center + Vector3.forward * 3f, Vector3.back), out _, 6f), "villager collider still accepts interaction rays");
                // Toggling the collider here sets up the later check that the ignore pairs survive
                // a re-enable.
                body.enabled = false; body.enabled = true;
                // Passes a copy, so route keeps the endpoints the following checks measure
                // against.
                worker.SetDefense(new List<Vector3>(route));
                Plugin.Instance.Log("PATROL TEST ROUTE start=" + route[0] + " end=" + route[route.Count - 1]);
            }
            catch (System.Exception e) { Fail(e); yield break; }
            // Each leg gets 40 seconds; the Check after the wait measures the final distance, so a
            // timeout becomes a failure.
            float deadline = Time.time + 40f;
            while (Time.time < deadline && Distance(worker.transform.position, route[route.Count - 1]) > 1f) yield return null;
            try { Check(Distance(worker.transform.position, route[route.Count - 1]) <= 1f, "club patrol reached far endpoint through one-metre waypoints"); }
            catch (System.Exception e) { Fail(e); yield break; }
            deadline = Time.time + 40f;
            while (Time.time < deadline && Distance(worker.transform.position, route[0]) > 1f) yield return null;
            try
            {
                Check(Distance(worker.transform.position, route[0]) <= 1f, "club patrol reversed and returned");
                Collider body = worker.GetComponent<Collider>();
                foreach (Collider theirs in Player.m_localPlayer.GetComponentsInChildren<Collider>()) if (!theirs.isTrigger && theirs.enabled) Check(Physics.GetIgnoreCollision(body, theirs), "collision ignore restored after collider re-enable");
                // Twenty arrows are added; the combat stage later requires the count to still be
                // 20.
                Check(worker.Human.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1), "bow supplied");
                Check(worker.Human.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 20), "bow test supplied arrows");
                ItemDrop.ItemData bow = worker.Human.GetInventory().GetItem("$item_bow", -1, false);
                Check(bow != null && worker.Human.EquipItem(bow, false), "bow equipped");
                // Shrinks the bow range to 5 and pushes the private nextScan of this worker's
                // VillagerBowDefense to float.MaxValue, then reassigns the route so the bow patrol
                // starts from the current spot.
                Plugin.Instance.BowDefenseRange.Value = 5f; AccessTools.Field(typeof(VillagerBowDefense), "nextScan").SetValue(worker.GetComponent<VillagerBowDefense>(), float.MaxValue); Plugin.Instance.Log("PATROL TEST bow acquisition suppressed on temporary worker only"); worker.SetDefense(new List<Vector3>(route));
            }
            catch (System.Exception e) { Fail(e); yield break; }
            deadline = Time.time + 40f;
            while (Time.time < deadline && worker != null && Distance(worker.transform.position, route[route.Count - 1]) > 1f) yield return null;
            try { Check(Distance(worker.transform.position, route[route.Count - 1]) <= 1f, "bow patrol reached far endpoint"); }
            catch (System.Exception e) { Fail(e); yield break; }
            deadline = Time.time + 40f;
            while (Time.time < deadline && worker != null && Distance(worker.transform.position, route[0]) > 1f) yield return null;
            // A one-point list gives the worker a stationary post at the far endpoint.
            try { Check(Distance(worker.transform.position, route[0]) <= 1f, "bow patrol reversed and returned"); worker.SetDefense(new List<Vector3> { route[route.Count - 1] }); }
            catch (System.Exception e) { Fail(e); yield break; }
            deadline = Time.time + 40f;
            while (Time.time < deadline && worker != null && Distance(worker.transform.position, route[route.Count - 1]) > 1f) yield return null;
            try { Check(Distance(worker.transform.position, route[route.Count - 1]) <= 1f, "bow guard walks to stationary assignment"); }
            catch (System.Exception e) { Fail(e); yield break; }
            // Two seconds to arrive and settle, a recorded position, then three more seconds; the
            // guard may drift less than 0.3 m in between.
            yield return new WaitForSeconds(2f);
            Vector3 standSpot = worker != null ? worker.transform.position : Vector3.zero;
            yield return new WaitForSeconds(3f);
            var boarHealth = new Dictionary<Character,float>();
            try
            {
                Check(Distance(worker.transform.position, standSpot) < 0.3f, "stationary guard remains at assigned spot");
                // Restored before selection, so boars are gathered within the normal range rather
                // than the shrunken one.
                Plugin.Instance.BowDefenseRange.Value = originalBowRange;
                // The spawned boar starts at the route's first point; selection takes every living
                // wild boar in range, not only this one.
                testBoar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), route[0], Quaternion.identity);
                foreach (Character character in Character.GetAllCharacters())
                    if (character != null && character.m_name == "$enemy_boar" && !character.IsDead() && !character.IsTamed() && Vector3.Distance(worker.transform.position, character.transform.position) < originalBowRange)
                        boarHealth[character] = character.GetHealth();
                Check(boarHealth.Count > 0, "nearby wild boars available for live bow combat");
                // A nextScan of 0 is already in the past, and setting CombatWorker switches the
                // prefixes on; the counters reset so only hits from this stage count.
                AccessTools.Field(typeof(VillagerBowDefense), "nextScan").SetValue(worker.GetComponent<VillagerBowDefense>(), 0f); CombatWorker = worker.Human;
                BoarHits = 0; BoarDeaths = 0; LastBoarAttackers.Clear();
                Plugin.Instance.Log("BOW COMBAT TEST READY boars=" + boarHealth.Count + " arrows=" + worker.Human.GetInventory().CountItems("$item_arrow_wood", -1, true));
            }
            catch (System.Exception e) { Fail(e); yield break; }
            // Up to 120 seconds; a kill comes from the death prefix or a tracked boar found dead,
            // and damage from health below its snapshot. Destroyed entries are skipped.
            deadline = Time.time + 120f; bool killed = false, damaged = false;
            while (Time.time < deadline && !killed)
            {
                if (BoarDeaths > 0) { killed = true; damaged = true; }
                foreach (var entry in boarHealth)
                {
                    if (entry.Key == null) continue;
                    if (entry.Key.IsDead()) { killed = true; damaged = true; }
                    else if (entry.Key.GetHealth() < entry.Value) damaged = true;
                }
                yield return null;
            }
            try
            {
                Check(damaged, "live bow combat damaged a nearby boar");
                Check(BoarHits > 0, "boar damage RPC attributed to test archer");
                Check(killed, "live bow combat killed a nearby boar");
                // The archer must end the fight with all 20 arrows.
                Check(worker.Human.GetInventory().CountItems("$item_arrow_wood", -1, true) == 20, "bow combat preserved arrows");
                Plugin.Instance.Log("PATROL TEST COMPLETE"); Cleanup();
            }
            catch (System.Exception e) { Fail(e); }
        }
        void Fail(System.Exception e) { Plugin.Instance.Log("PATROL TEST ERROR " + e); Cleanup(); }
        /// <summary>
        /// Clears CombatWorker first so the prefixes stop counting; the range is restored only if
        /// it was captured as a positive value, and each spawned object is destroyed only if it
        /// exists.
        /// </summary>
        void Cleanup()
        {
            CombatWorker = null;
            if (originalBowRange > 0) Plugin.Instance.BowDefenseRange.Value = originalBowRange;
            if (testBoar != null) ZNetScene.instance.Destroy(testBoar);
            if (worker != null) ZNetScene.instance.Destroy(worker.gameObject);
            Plugin.Instance.Log("PATROL TEST cleanup finished.");
        }
    }

    /// <summary>
    /// Runs before Character.RPC_Damage; __1 is its second argument, the HitData. It records the
    /// attacker of every boar hit while a test is active and counts only the test archer's hits.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class PatrolTestBoarDamage
    {
        static void Prefix(Character __instance, HitData __1)
        {
            if (InGamePatrolTests.CombatWorker == null || __instance.m_name != "$enemy_boar") return;
            Character attacker = __1.GetAttacker(); InGamePatrolTests.LastBoarAttackers[__instance.GetZDOID()] = attacker;
            if (attacker != InGamePatrolTests.CombatWorker) return;
            InGamePatrolTests.BoarHits++; Plugin.Instance.Log("BOW COMBAT TEST HIT boar=" + __instance.GetZDOID() + " healthBefore=" + __instance.GetHealth());
        }
    }
    /// <summary>
    /// Counts a boar death only when the last recorded attacker of that boar is the test archer.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class PatrolTestBoarDeath
    {
        static void Prefix(Character __instance)
        {
            if (InGamePatrolTests.CombatWorker == null || __instance.m_name != "$enemy_boar" || !InGamePatrolTests.LastBoarAttackers.TryGetValue(__instance.GetZDOID(), out Character attacker) || attacker != InGamePatrolTests.CombatWorker) return;
            InGamePatrolTests.BoarDeaths++; Plugin.Instance.Log("BOW COMBAT TEST KILL boar=" + __instance.GetZDOID() + " health=" + __instance.GetHealth());
        }
    }
}
