/*
 * Runs a one-time in-game check of the knockout arrow, rope dragging and feeding, but only in the
 * world named "VillagerCreative". The Start coroutine first clears the config flag, removes tagged
 * leftovers, and finds a flat, open lane. It then spawns a claimed archer plus a boar and a deer,
 * and steps through timed stages that each end in Check calls. Any failed Check throws, which
 * routes to Fail; success and failure both end in Cleanup and SupplyTestVillagers, so the spawned
 * fixtures, the player's position and the extra mushrooms are undone either way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace VillageCompanion
{
    public sealed class InGameKnockoutTests : MonoBehaviour
    {
        /// <summary>
        /// Set once the fixtures exist and reset to null in Cleanup, so they only point at live
        /// test characters while a run is in progress.
        /// </summary>
        internal static Character ExclusiveTarget;
        internal static Character ExclusiveArcher;
        internal static Character ExclusiveUnsupported;
        private Villager archer;
        private Character boar;
        private Character deer;
        /// <summary>
        /// Position, rotation and mushroom count captured before anything changes, so Cleanup can
        /// put the player back exactly as found.
        /// </summary>
        private Vector3 originalPlayer;
        private Quaternion originalRotation;
        /// <summary>
        /// Only set once the drag stage teleports the player, so an early failure leaves the player
        /// where they stood.
        /// </summary>
        private bool movedPlayer;
        private int originalMushrooms;

        /// <summary>
        /// Every stage reports through this method; throwing on failure hands control to the
        /// stage's catch, which calls Fail.
        /// </summary>
        private void Check(bool ok, string label)
        {
            Plugin.Instance.Log("KNOCKOUT TEST " + (ok ? "PASS " : "FAIL ") + label);
            if (!ok) throw new Exception(label);
        }
        /// <summary>
        /// Sets the rigidbody position and zeroes its velocity as well as the transform, so the
        /// physics body doesn't snap back or keep drifting after the teleport.
        /// </summary>
        private void MovePlayer(Vector3 position, Quaternion rotation)
        {
            Player player = Player.m_localPlayer;
            Rigidbody body = player.GetComponent<Rigidbody>();
            body.position = position; body.linearVelocity = Vector3.zero;
            player.transform.position = position; player.transform.rotation = rotation;
        }
        /// <summary>
        /// Lifts the point 0.2 units above the terrain height; throws when no height is available,
        /// and that exception surfaces in the calling stage's catch.
        /// </summary>
        private Vector3 Ground(Vector3 point)
        {
            float height;
            if (!ZoneSystem.instance.GetGroundHeight(point, out height)) throw new Exception("Ground unavailable");
            point.y = height + 0.2f; return point;
        }
        /// <summary>
        /// Tries 24 candidate centres, three distances by eight compass angles, and stops at the
        /// first one that works. For each centre it samples seven ground points spaced one unit
        /// apart across the lane. A centre is accepted only if no collider other than terrain or a
        /// character lies within 1.2 units of any sample, and the height spread stays under 1.2.
        /// For example, samples between y=80.1 and y=80.9 give a spread of 0.8, which passes.
        /// </summary>
        private bool Site(out Vector3 start, out Vector3 end)
        {
            Player player = Player.m_localPlayer;
            foreach (float distance in new[] { 12f, 18f, 24f })
                foreach (float angle in new[] { 0f, 45f, 90f, 135f, 180f, 225f, 270f, 315f })
                {
                    Vector3 ahead = Quaternion.Euler(0, angle, 0) * Vector3.forward;
                    Vector3 center = player.transform.position + ahead * distance;
                    Vector3 side = Vector3.Cross(Vector3.up, ahead);
                    bool clear = true; float minimum = float.MaxValue, maximum = float.MinValue;
                    for (int offset = -3; offset <= 3; offset++)
                    {
                        Vector3 point = Ground(center + side * offset);
                        minimum = Mathf.Min(minimum, point.y); maximum = Mathf.Max(maximum, point.y);
                        foreach (Collider collider in Physics.OverlapSphere(point + Vector3.up, 1.2f, ~0, QueryTriggerInteraction.Ignore))
                            if (!collider.GetComponentInParent<Heightmap>() && !collider.GetComponentInParent<Character>()) { clear = false; break; }
                    }
                    // The firing end and the target end sit at the outer samples, six units apart
                    // across the lane.
                    if (clear && maximum - minimum < 1.2f) { start = Ground(center - side * 3f); end = Ground(center + side * 3f); return true; }
                }
            start = end = Vector3.zero; return false;
        }
        /// <summary>
        /// Each yield sits between separate try blocks, because C# does not allow a yield return
        /// inside a try that has a catch clause.
        /// </summary>
        private IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab("VC_KnockoutArrow") == null) yield return null;
            yield return new WaitForSeconds(5);
            // Resets the flag before the test runs so the test won't start again on a later load,
            // even if this run fails.
            if (ZNet.instance.GetWorldName() != "VillagerCreative") yield break;
            Plugin.Instance.Config.Bind("Diagnostics", "RunKnockoutTests", false, "One-time knockout arrow, drag and feeding checks in VillagerCreative.").Value = false;
            Plugin.Instance.Config.Save();
            originalPlayer = Player.m_localPlayer.transform.position;
            originalRotation = Player.m_localPlayer.transform.rotation;
            originalMushrooms = Player.m_localPlayer.GetInventory().CountItems("$item_mushroom");

            try
            {
                // Copies the lists first because destroying entries while enumerating could change
                // the underlying collections. Villagers from an earlier run are matched either by
                // their tester flag or by name, arrow count and a fixed position.
                foreach (Villager leftover in new List<Villager>(Plugin.Instance.villagers))
                    if (leftover != null && leftover.View.GetZDO() != null && (leftover.View.GetZDO().GetBool("vc_koTester") || (leftover.Human.m_name == "Frida" && leftover.Human.GetInventory().CountItems("Knockout Arrow") == 1 && Vector3.Distance(leftover.transform.position, new Vector3(-246.7f, 79.6f, -10.2f)) < 3f))) ZNetScene.instance.Destroy(leftover.gameObject);
                foreach (Character leftover in new List<Character>(Character.GetAllCharacters()))
                {
                    ZNetView view = leftover == null ? null : leftover.GetComponent<ZNetView>();
                    if (view != null && view.GetZDO() != null && view.GetZDO().GetBool("vc_koFixture")) ZNetScene.instance.Destroy(leftover.gameObject);
                }
                Vector3 firing, targetSite;
                Check(Site(out firing, out targetSite), "clear test firing lane found");
                archer = Plugin.Instance.SpawnAt(firing, "knockout arrow test");
                Check(archer.TryClaim(Player.m_localPlayer), "test archer claimed");
                archer.View.GetZDO().Set("vc_koTester", true);
                // The boar is the tameable target and the deer is a control animal that must stay
                // unaffected; both are tagged so a later run can remove them.
                boar = Instantiate(ZNetScene.instance.GetPrefab("Boar"), targetSite, Quaternion.identity).GetComponent<Character>();
                deer = Instantiate(ZNetScene.instance.GetPrefab("Deer"), Ground(targetSite + Vector3.forward * 3f), Quaternion.identity).GetComponent<Character>();
                boar.GetComponent<ZNetView>().GetZDO().Set("vc_koFixture", true); deer.GetComponent<ZNetView>().GetZDO().Set("vc_koFixture", true);
                ExclusiveTarget = boar; ExclusiveArcher = archer.Human; ExclusiveUnsupported = deer;
                // Disabling the boar's AI keeps it from wandering out of the lane before the shot
                // lands.
                boar.GetComponent<MonsterAI>().enabled = false;
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(2); float healthBefore = boar.GetHealth();
            try
            {
                Vector3 eye = archer.Human.GetEyePoint();
                Check(VillagerBowDefense.ClearShot(archer.Human, boar, eye), "open firing lane permits shot");
                GameObject wall = new GameObject("Diagnostic arrow obstruction");
                try
                {
                    // SyncTransforms makes the new collider visible to physics queries
                    // immediately, without waiting for the next physics step.
                    wall.transform.position = (eye + boar.GetCenterPoint()) * 0.5f; wall.AddComponent<BoxCollider>().size = new Vector3(2, 3, 2);
                    Physics.SyncTransforms();
                    Check(!VillagerBowDefense.ClearShot(archer.Human, boar, eye), "solid wall blocks archer line of sight");
                    wall.GetComponent<BoxCollider>().enabled = false; Physics.SyncTransforms();
                    Check(VillagerBowDefense.ClearShot(archer.Human, boar, eye), "removing wall restores line of sight");
                }
                finally { Destroy(wall); }
                Inventory inventory = archer.Human.GetInventory();
                Check(inventory.AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1) && inventory.AddItem(ObjectDB.instance.GetItemPrefab("VC_KnockoutArrow"), 1), "bow and knockout arrow supplied");
                Check(archer.Human.EquipItem(inventory.GetItem("$item_bow")), "bow equipped");
                ItemDrop.ItemData arrow = inventory.GetAllItems().Find(i => ChestFilters.ItemKey(i) == "VC_KnockoutArrow");
                Check(archer.Human.EquipItem(arrow) && archer.Human.GetAmmoItem() == arrow, "knockout ammo selected");
                archer.SetDefense(new List<Vector3> { archer.transform.position });
                VillagerBowDefense brain = archer.GetComponent<VillagerBowDefense>();
                // Pushing the next scan time to float.MaxValue stops the defense component from
                // choosing a new target, so both it and the native AI stay locked on the boar.
                AccessTools.Field(typeof(VillagerBowDefense), "nextScan").SetValue(brain, float.MaxValue);
                AccessTools.Field(typeof(VillagerBowDefense), "target").SetValue(brain, boar);
                AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(archer.GetComponent<MonsterAI>(), boar);
            }
            catch (Exception e) { Fail(e); yield break; }
            // Waits up to 60 seconds for an arrow to land; a timeout falls through to the sleeping
            // check below, which then fails.
            float stop = Time.time + 60;
            while (Time.time < stop && boar != null && KnockoutAnimal.For(boar) != null && !KnockoutAnimal.For(boar).Sleeping) yield return null;
            KnockoutAnimal knockout = KnockoutAnimal.For(boar);
            try
            {
                Check(knockout != null && knockout.Sleeping, "real NPC arrow put boar to sleep in one hit");
                Check(Mathf.Approximately(boar.GetHealth(), healthBefore), "knockout caused no health damage");
                Check(!VillagerBowDefense.Hostile(archer.Human, boar) && !BaseAI.IsEnemy(archer.Human, boar), "bow and native melee targeting exclude protected animal");
                Check(archer.Human.GetInventory().CountItems("Knockout Arrow") == 1, "NPC knockout arrow not consumed");
                // A 100-blunt melee hit on the boar and a marker-only hit on the deer are checked
                // after the one-second wait: the boar's health must be unchanged and the deer must
                // not be knocked out.
                HitData melee = new HitData(); melee.m_damage.m_blunt = 100; melee.SetAttacker(archer.Human); boar.Damage(melee);
                HitData markerOnly = new HitData(); markerOnly.m_statusEffectHash = KnockoutArrow.HitMarker; markerOnly.SetAttacker(archer.Human); deer.Damage(markerOnly);
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(1);
            try
            {
                TextMesh bubble = boar.GetComponentInChildren<TextMesh>();
                Check(bubble != null && bubble.gameObject.activeSelf && bubble.text == "Z z z", "sleep indicator visible while knocked out");
                Check(boar.GetHealth() == healthBefore, "in-flight or forced villager damage blocked");
                Check(KnockoutAnimal.For(deer) == null && !deer.IsDead(), "non-tameable deer unaffected");
                // Destroying the component and looking it up again checks that the sleep end time
                // stored on the world object survives and is restored.
                long until = knockout.Data.GetLong("vc_koUntil"); DestroyImmediate(knockout);
                knockout = KnockoutAnimal.For(boar);
                Check(knockout.Sleeping && knockout.Data.GetLong("vc_koUntil") == until, "sleep and protection restored from world record");
                Vector3 towardArcher = (archer.transform.position - boar.transform.position).normalized; towardArcher.y = 0;
                // Places the player four units from the boar on the archer's side, facing the
                // archer, so the drag pulls the boar back along the cleared lane.
                MovePlayer(Ground(boar.transform.position + towardArcher * 4f), Quaternion.LookRotation(towardArcher, Vector3.up)); movedPlayer = true;
                Check(knockout.ToggleDrag(Player.m_localPlayer), "rope attached to sleeping animal");
                Check(!boar.GetComponent<Rigidbody>().detectCollisions, "dragged boar ignores obstacle collisions");
            }
            catch (Exception e) { Fail(e); yield break; }
            Vector3 dragStart = boar.transform.position; yield return new WaitForSeconds(2);
            try
            {
                // A move of more than 0.7 units in two seconds counts as a real drag.
                Check(Vector3.Distance(dragStart, boar.transform.position) > 0.7f, "drag physically moved sleeping boar");
                Check(knockout.ToggleDrag(Player.m_localPlayer) && knockout.Data.GetLong("vc_koDrag") == 0, "rope released");
                Check(boar.GetComponent<Rigidbody>().detectCollisions, "releasing rope restores normal collisions");
                // Three mushrooms are added; the first feed succeeds and the immediate second one
                // must be refused by the cooldown.
                Check(Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Mushroom"), 3), "test feed supplied");
                ItemDrop.ItemData food = Player.m_localPlayer.GetInventory().GetItem("$item_mushroom");
                Check(knockout.Feed(Player.m_localPlayer, food), "first suitable feed consumed");
                Check(!knockout.Feed(Player.m_localPlayer, food), "feed cooldown prevents repeat consumption");
                // Backdates the end time (milliseconds of world time) to one second ago, forcing a
                // wake-up on the next update.
                knockout.Data.Set("vc_koUntil", (long)((ZNet.instance.GetTimeSeconds() - 1) * 1000.0));
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(1);
            try
            {
                Check(!knockout.Sleeping && knockout.Protected && !boar.IsTamed(), "timeout wakes animal wild but protected");
                Check(knockout.Knockout(archer.Human), "one further arrow can renew sleep");
                // Clearing the last feed time bypasses the cooldown; these two feeds plus the
                // earlier one use up all three mushrooms and complete taming.
                for (int i = 0; i < 2; i++)
                {
                    knockout.Data.Set("vc_koFeedAt", 0L);
                    Check(knockout.Feed(Player.m_localPlayer, Player.m_localPlayer.GetInventory().GetItem("$item_mushroom")), "additional food builds taming progress");
                }
                Check(boar.IsTamed() && !knockout.Sleeping && knockout.Data.GetLong("vc_koDrag") == 0, "feeding completion wakes native tamed boar");
                Check(Player.m_localPlayer.GetInventory().CountItems("$item_mushroom") == originalMushrooms, "exactly three added foods consumed");
                Plugin.Instance.Log("KNOCKOUT TEST COMPLETE"); Cleanup(); SupplyTestVillagers();
            }
            catch (Exception e) { Fail(e); }
            yield break;
        }
        /// <summary>
        /// Gives every controllable villager within 40 units a bow and a stack of knockout arrows,
        /// equips them and saves them. Existing arrows are kept rather than topped up.
        /// </summary>
        private void SupplyTestVillagers()
        {
            foreach (Villager villager in Plugin.Instance.villagers)
            {
                if (villager == null || !villager.CanControl || Vector3.Distance(villager.transform.position, Player.m_localPlayer.transform.position) > 40) continue;
                Inventory inventory = villager.Human.GetInventory();
                ItemDrop.ItemData bow = inventory.GetAllItems().Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
                if (bow == null && inventory.AddItem(ObjectDB.instance.GetItemPrefab("Bow"), 1)) bow = inventory.GetItem("$item_bow");
                if (bow != null) villager.Human.EquipItem(bow);
                if (!inventory.GetAllItems().Exists(i => ChestFilters.ItemKey(i) == "VC_KnockoutArrow")) inventory.AddItem(ObjectDB.instance.GetItemPrefab("VC_KnockoutArrow"), 20);
                ItemDrop.ItemData arrow = inventory.GetAllItems().Find(i => ChestFilters.ItemKey(i) == "VC_KnockoutArrow");
                if (arrow != null) villager.Human.EquipItem(arrow);
                villager.SaveNow();
                Plugin.Instance.Log("KNOCKOUT TEST NPC EQUIPPED " + villager.Human.m_name + " selected=" + ChestFilters.ItemKey(villager.Human.GetAmmoItem()));
            }
        }
        /// <summary>
        /// Logs the full exception, then runs the same teardown as a successful run.
        /// </summary>
        private void Fail(Exception e)
        {
            Plugin.Instance.Log("KNOCKOUT TEST ERROR " + e);
            Cleanup(); SupplyTestVillagers();
        }
        private void Cleanup()
        {
            ExclusiveUnsupported = null; ExclusiveArcher = null; ExclusiveTarget = null;
            if (archer != null) ZNetScene.instance.Destroy(archer.gameObject);
            if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
            if (deer != null) ZNetScene.instance.Destroy(deer.gameObject);
            if (movedPlayer && Player.m_localPlayer != null) MovePlayer(originalPlayer, originalRotation);
            if (Player.m_localPlayer != null)
            {
                Inventory inventory = Player.m_localPlayer.GetInventory();
                // Removes only mushrooms above the starting count. For example, a start of 2 and a
                // failure after three were added and one was eaten leaves 4, so 2 are removed.
                int extra = inventory.CountItems("$item_mushroom") - originalMushrooms;
                if (extra > 0) inventory.RemoveItem("$item_mushroom", extra);
            }
            Plugin.Instance.Log("KNOCKOUT TEST cleanup finished.");
        }
    }
}
