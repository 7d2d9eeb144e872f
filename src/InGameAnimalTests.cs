/*
 * Runs a staged live check of the animal keeper, and only in the world named VillagerCreative. A
 * coroutine waits for the player and prefabs and finds a clear site. It spawns two chests, a
 * claimed villager and two tamed Boars, then moves through feeding, forced pregnancy, birth,
 * growth and slaughter stages, with timed waits between them. Each stage runs its Check calls
 * inside try/catch, and the first failed Check ends the coroutine through Fail and Cleanup. The
 * waits sit between the try blocks because C# does not allow yield return inside a try that has a
 * catch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion
{
    // One-time live test for VillagerCreative, enabled by the Diagnostics
    // RunAnimalTests setting. It creates disposable Boars, validates
    // hunger/fertility/birth/offspring/meat rules, then cleans up every fixture.
    public sealed class InGameAnimalTests : MonoBehaviour
    {
        private Villager worker;
        private Container output;
        private Container supplies;
        /// <summary>
        /// The two founding Boars; the keeper must never kill them.
        /// </summary>
        private Character first;
        private Character second;
        /// <summary>
        /// The newborn found after the second Procreate call.
        /// </summary>
        private Character baby;
        /// <summary>
        /// The grown Boar that replaces baby after GrowUpdate; it is a separate character from
        /// baby.
        /// </summary>
        private Character adult;
        private Vector3 origin;
        /// <summary>
        /// Every object this run created, including the villager, baby and adult, which are added
        /// by hand. Cleanup destroys exactly this list.
        /// </summary>
        private readonly List<GameObject> fixtures = new List<GameObject>();
        /// <summary>
        /// This run's id, written as vc_animalTestRun into each fixture's ZDO. The stale sweep in
        /// Start only checks that the tag is non-empty, so leftovers from any earlier run match.
        /// </summary>
        private readonly string run = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Logs PASS or FAIL. On failure it throws with the check name as the message, which sends
        /// control to the enclosing stage's catch and from there to Fail.
        /// </summary>
        private void Check(bool value, string name)
        {
            Plugin.Instance.Log("ANIMAL TEST " + (value ? "PASS " : "FAIL ") + name);
            if (!value) throw new Exception(name);
        }

        /// <summary>
        /// The instance is added to fixtures before its ZDO is tagged, so Cleanup covers it even if
        /// a later step in the stage throws.
        /// </summary>
        private GameObject Spawn(string prefab, Vector3 point)
        {
            // Place the fixture just above the ground.
            float ground;
            ZoneSystem.instance.GetGroundHeight(point, out ground);
            point.y = ground + 0.1f;
            GameObject instance = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab(prefab), point, Quaternion.identity);
            fixtures.Add(instance);
            instance.GetComponent<ZNetView>().GetZDO().Set("vc_animalTestRun", run);
            return instance;
        }

        /// <summary>
        /// Searches four rings (8, 12, 20 and 30 units) in 32 directions 11.25 degrees apart, which
        /// covers the full 360 degrees. The nearest ring is tried first, and the first clear
        /// candidate is written to origin.
        /// </summary>
        private bool Site()
        {
            // Find open, level ground near the player so no existing
            // structure is disturbed.
            float[] distances = { 8f, 12f, 20f, 30f };
            foreach (float distance in distances)
            {
                for (int angle = 0; angle < 32; angle++)
                {
                    Vector3 center = Player.m_localPlayer.transform.position +
                        Quaternion.Euler(0f, angle * 11.25f, 0f) *
                        Vector3.forward * distance;
                    float ground;
                    ZoneSystem.instance.GetGroundHeight(center, out ground);
                    center.y = ground + 0.1f;
                    bool clear = true;

                    // These probes sit where Start places fixtures: the villager at zero, the
                    // chests at left 3 and back 3, and the Boars at right 2 and forward 2.
                    Vector3[] offsets = {
                        Vector3.zero, Vector3.left * 3f, Vector3.back * 3f,
                        Vector3.right * 2f, Vector3.forward * 2f
                    };
                    foreach (Vector3 offset in offsets)
                    {
                        Vector3 point = center + offset;
                        float pointGround;
                        ZoneSystem.instance.GetGroundHeight(point, out pointGround);
                        // A probe whose ground differs from the center's by more than 1.2 rejects
                        // the whole candidate as too uneven.
                        if (Math.Abs(pointGround - ground) > 1.2f)
                        {
                            clear = false; break;
                        }

                        // The 0.65 sphere is centered 0.8 above the probe's ground, so it covers
                        // about 0.15 to 1.45 above the surface.
                        point.y = pointGround + 0.8f;
                        // ~0 queries every layer, and trigger colliders are ignored.
                        foreach (Collider overlap in Physics.OverlapSphere(
                            point, 0.65f, ~0, QueryTriggerInteraction.Ignore))
                        {
                            // Terrain, characters and pickables don't block
                            // the site; anything else does.
                            if (overlap.GetComponentInParent<Heightmap>() != null ||
                                overlap.GetComponentInParent<Character>() != null ||
                                overlap.GetComponentInParent<Pickable>() != null) continue;
                            clear = false; break;
                        }
                    }
                    if (clear) { origin = center; return true; }
                }
            }
            return false;
        }

        private IEnumerator Start()
        {
            // Polls once per frame until the local player, the scene and the VC_Villager prefab
            // all exist.
            while (Player.m_localPlayer == null || ZNetScene.instance == null ||
                   ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
            if (ZNet.instance.GetWorldName() != "VillagerCreative")
            {
                // Destroy(this) removes only this component. In any other world the config switch
                // is left unchanged.
                Destroy(this); yield break;
            }
            // Consume the switch immediately. A failed or timing-out test must
            // not run again on subsequent launches.
            Plugin.Instance.Config.Bind("Diagnostics", "RunAnimalTests", false,
                "One-time animal keeper checks in VillagerCreative.").Value = false;
            Plugin.Instance.Config.Save();

            // The sweep after this wait destroys only objects this client owns that carry any
            // non-empty vc_animalTestRun tag.
            yield return new WaitForSeconds(6f);
            // Remove fixtures left by earlier test runs without touching
            // ordinary world content.
            foreach (ZNetView stale in UnityEngine.Object.FindObjectsByType<ZNetView>(
                FindObjectsSortMode.None))
                if (stale != null && stale.IsValid() && stale.IsOwner() &&
                    stale.GetZDO().GetString("vc_animalTestRun", "") != "")
                    ZNetScene.instance.Destroy(stale.gameObject);
            try
            {
                Check(Site(), "open site found");
                output = Spawn("piece_chest_wood", origin + Vector3.left * 3f)
                    .GetComponent<Container>();
                supplies = Spawn("piece_chest_wood", origin + Vector3.back * 3f)
                    .GetComponent<Container>();
                // The villager comes from SpawnAt rather than Spawn, so it is added to fixtures
                // and tagged by hand.
                worker = Plugin.Instance.SpawnAt(origin, "animal integration test");
                fixtures.Add(worker.gameObject);
                worker.View.GetZDO().Set("vc_animalTestRun", run);
                // TryClaim returns true only when the claim holds and this client owns the
                // villager.
                Check(worker.TryClaim(Player.m_localPlayer), "keeper claimed");
                first = Spawn("Boar", origin + Vector3.forward * 2f).GetComponent<Character>();
                second = Spawn("Boar", origin + Vector3.right * 2f).GetComponent<Character>();
                first.SetTamed(true); second.SetTamed(true);
                // A random move range of zero keeps the Boars near origin; later searches only
                // look within 8 units of it.
                first.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
                second.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(2f);

            // Behavioral fetch test: stock real food and let the normal
            // keeper job fetch it and feed both adults.
            try
            {
                Check(VillagerClasses.Set(worker, "animal"), "animal class set");
                // A target of three lets both founders and the grown offspring survive until the
                // target drops to two.
                worker.GetComponent<VillagerAnimalKeeper>().SetKeep("Boar", 3);
                Check(ChestFilters.For(output).ToggleAll(), "output chest marked All");
                Check(ChestFilters.For(supplies).Set(0, "Raspberry"), "food chest marked");
                // Ten Raspberries are stocked; the food check later expects eight to remain.
                Check(supplies.GetInventory().AddItem(
                    ObjectDB.instance.GetItemPrefab("Raspberry"), 10), "real animal food stocked");
                Check(first.GetComponent<Tameable>().IsHungry() &&
                    second.GetComponent<Tameable>().IsHungry(), "founders initially hungry");
                worker.GetComponent<VillagerHauler>().Assign(new List<Vector3> { origin }, 7f, false);
                Check(worker.AnimalKeeping, "grid area activates keeper job");
            }
            catch (Exception e) { Fail(e); yield break; }
            // Waits up to 120 seconds, polling each frame, for both founders to stop being hungry.
            float deadline = Time.time + 120f;
            while (Time.time < deadline && (first.GetComponent<Tameable>().IsHungry() ||
                   second.GetComponent<Tameable>().IsHungry())) yield return null;
            try
            {
                // This re-check after the loop is what turns a timeout into a failure.
                Check(!first.GetComponent<Tameable>().IsHungry() &&
                    !second.GetComponent<Tameable>().IsHungry(), "keeper physically fetched food and fed both founders");
                // CountItems matches on the shared display name, not the prefab name.
                string food = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // Food the keeper is still carrying counts too: 10 stocked minus one per founder
                // leaves 8 across the chest and the keeper's inventory.
                Check(supplies.GetInventory().CountItems(food) +
                      worker.Human.GetInventory().CountItems(food) == 8,
                    "exactly two real food consumed");

                // Invoke the native breeding step directly instead of waiting
                // for love points to accumulate.
                var breed = first.GetComponent<Procreation>();
                // Cancels every pending Invoke on this Procreation component, so only the
                // reflective calls below drive breeding.
                breed.CancelInvoke();
                breed.m_pregnancyChance = -1f;
                breed.m_requiredLovePoints = 1;
                // Procreate and IsPregnant are private, so they are reached through Harmony's
                // AccessTools reflection.
                AccessTools.Method(typeof(Procreation), "Procreate")
                    .Invoke(breed, null);
                Check((bool)AccessTools.Method(typeof(Procreation), "IsPregnant")
                    .Invoke(breed, null), "fed adults enter native pregnancy");
                // With zero duration, the second Procreate call after the wait delivers the
                // offspring.
                breed.m_pregnancyDuration = 0f;
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(2f);
            try
            {
                // Characters present before the call are recorded. The baby is the first new
                // character with a Growup component within 8 units of origin.
                var before = new HashSet<Character>(Character.GetAllCharacters());
                AccessTools.Method(typeof(Procreation), "Procreate")
                    .Invoke(first.GetComponent<Procreation>(), null);
                foreach (Character created in Character.GetAllCharacters())
                    if (!before.Contains(created) && created.GetComponent<Growup>() != null &&
                        Vector3.Distance(created.transform.position, origin) < 8f)
                    { baby = created; break; }
                if (baby != null) { fixtures.Add(baby.gameObject); baby.GetComponent<ZNetView>().GetZDO().Set("vc_animalTestRun", run); }
                Check(baby != null && baby.IsTamed(), "native birth produces tame baby");
                baby.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
                Check(!AnimalKeeperRules.Harvest(true, true, true, false, 3, 2), "baby excluded from slaughter");
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(5f);
            try
            {
                // The keeper has had five seconds to act; the baby must still be alive.
                Check(baby != null && !baby.IsDead(), "keeper leaves actual baby alive");
                var beforeGrowth = new HashSet<Character>(Character.GetAllCharacters());
                // A negative grow time, followed by a direct GrowUpdate call, forces growth at
                // once. The grown Boar is a new character and is found by diffing against the
                // snapshot.
                baby.GetComponent<Growup>().m_growTime = -1f;
                AccessTools.Method(typeof(Growup), "GrowUpdate").Invoke(
                    baby.GetComponent<Growup>(), null);
                foreach (Character created in Character.GetAllCharacters())
                    if (!beforeGrowth.Contains(created) && VillagerAnimalKeeper.SpeciesOf(created) == "Boar" &&
                        Vector3.Distance(created.transform.position, origin) < 8f)
                    { adult = created; break; }
                if (adult != null) { fixtures.Add(adult.gameObject); adult.GetComponent<ZNetView>().GetZDO().Set("vc_animalTestRun", run); }
                // The vc_livestockBorn ZDO flag must carry over to the grown form.
                Check(adult != null && adult.GetComponent<ZNetView>().GetZDO().GetBool("vc_livestockBorn"), "grown baby retains offspring identity");
                adult.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(8f);
            try
            {
                Check(adult != null && !adult.IsDead(), "keep three preserves third grown adult");
                // Lowering the target to two makes the grown offspring the one excess adult.
                worker.GetComponent<VillagerAnimalKeeper>().SetKeep("Boar", 2);
            }
            catch (Exception e) { Fail(e); yield break; }
            // Waits up to 120 seconds for at least one RawMeat to reach the output chest.
            deadline = Time.time + 120f;
            string meat = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_name;
            while (Time.time < deadline && output.GetInventory().CountItems(meat) < 1) yield return null;
            try
            {
                Check(output.GetInventory().CountItems(meat) > 0, "excess grown offspring slaughtered and meat delivered");
                Check(first != null && second != null && !first.IsDead() && !second.IsDead(), "founding breeding pair preserved");
                // Confirms that the lowered keep target of two was stored.
                Check(worker.GetComponent<VillagerAnimalKeeper>().Keep("Boar") == 2,
                    "configured adult target stored");
                Plugin.Instance.Log("ANIMAL TEST COMPLETE");
                Cleanup();
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// The logged exception includes its type, message and stack trace, then all fixtures are
        /// removed.
        /// </summary>
        private void Fail(Exception e)
        {
            Plugin.Instance.Log("ANIMAL TEST ERROR " + e);
            Cleanup();
        }

        /// <summary>
        /// Networked fixtures are removed through ZNetScene so their ZDOs go too; anything without
        /// a valid view is destroyed locally. The test component then removes itself.
        /// </summary>
        private void Cleanup()
        {
            foreach (GameObject fixture in fixtures)
            {
                if (fixture == null) continue;
                ZNetView view = fixture.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) ZNetScene.instance.Destroy(fixture);
                else Destroy(fixture);
            }
            Plugin.Instance.Log("ANIMAL TEST fixtures cleaned up.");
            Destroy(this);
        }
    }
}
