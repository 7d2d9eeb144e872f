/*
 * Builds a small wooden cabin, a stair, a door, a chest and a mine beside the player in the
 * VillagerTest world, then runs timed in-game checks of a villager following through that door and
 * hauling wood into the chest, logging PASS or FAIL lines and a final tally. InGameBaseTests
 * drives everything from its Start coroutine: it builds, pauses for viewing, then runs phases that
 * teleport the player and poll the NPC's position once a second against time limits. Cleanup
 * removes only the temporary worker and drop and restores the player, leaving the structure in the
 * world. CreativeTestTools prepares the creative worlds with a hammer, free placement and a
 * persistent follower tagged in its ZDO, and its Update logs that follower's pathfinding state
 * every two seconds.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VillageCompanion
{
    // One-shot automated checks executed in the running game.
    public sealed class InGameBaseTests : MonoBehaviour
    {
        /// <summary>
        /// Cabin anchor: 16 m along +x from the player's start, with y just above the highest
        /// sampled ground; P, LocalZ and Inside all measure from it.
        /// </summary>
        private Vector3 origin;
        /// <summary>
        /// Player start pose, which Cleanup uses to put the player back.
        /// </summary>
        private Vector3 originalPlayer;
        private Quaternion originalRotation;
        private Door door;
        private Container chest;
        private Villager npc;
        private GameObject drop;
        /// <summary>
        /// Counted by Check and reported in the final COMPLETE line.
        /// </summary>
        private int passes;
        private int failures;

        /// <summary>
        /// Local point at floor level plus 0.15 m; for example P(0, -7) lies 3 m outside the door
        /// wall at local z -4.
        /// </summary>
        private Vector3 P(float x, float z)
        {
            return origin + new Vector3(x, 0.15f, z);
        }

        private void Check(bool ok, string label)
        {
            Plugin.Instance.Log("BASE TEST " + (ok ? "PASS " : "FAIL ") + label);
            if (ok) passes++; else failures++;
        }

        /// <summary>
        /// Throws when the prefab is missing, so Start's catch logs it and cleans up. Each piece is
        /// credited to the local player, has support and roof wear disabled, and is tagged
        /// vc_baseTest so that a later run's startup sweep can remove it.
        /// </summary>
        private GameObject Build(string name, Vector3 point, Quaternion rotation)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) throw new Exception("Missing test-base prefab " + name);

            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, rotation);
            Piece piece = instance.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID(), default(Splatform.PlatformUserID));
            WearNTear wear = instance.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
            }
            ZNetView view = instance.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null) view.GetZDO().Set("vc_baseTest", true);
            return instance;
        }

        /// <summary>
        /// Holds each prefab name whose measured size has already been logged, so it is logged only
        /// once.
        /// </summary>
        private readonly HashSet<string> loggedPieces = new HashSet<string>();

        /// <summary>
        /// Measures the combined renderer bounds of the spawned piece and shifts it so that the
        /// bottom of the bounds sits at baseCentre.y and its x/z centre lies on baseCentre. For
        /// example, a wall whose pivot is 1 m above its lowest point is moved up 1 m.
        /// </summary>
        private GameObject Upright(string name, Vector3 baseCentre, Quaternion rotation)
        {
            GameObject instance = Build(name, baseCentre, rotation);
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) throw new Exception("No geometry for " + name);
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers) bounds.Encapsulate(renderer.bounds);
            if (loggedPieces.Add(name)) Plugin.Instance.Log("BASE TEST piece " + name + " size=" + bounds.size + " pivot offset=" + (bounds.center - baseCentre));

            // Stand the piece on its exact base and centre it on the wall/corner line.
            instance.transform.position += new Vector3(
                baseCentre.x - bounds.center.x, baseCentre.y - bounds.min.y, baseCentre.z - bounds.center.z);
            // PostInit may have snapped the spawn ZDO; persist the corrected values.
            instance.GetComponent<ZNetView>().GetZDO().SetPosition(instance.transform.position);
            return instance;
        }

        /// <summary>
        /// True when the NPC is within the cabin interior: walls stand at x ±3 and z ±4, so this
        /// box keeps a margin from them, and z &gt; -2 excludes an NPC that only stands in the
        /// doorway at -4.
        /// </summary>
        private bool Inside()
        {
            return LocalZ() > -2f && LocalZ() < 3.5f && Mathf.Abs(npc.transform.position.x - origin.x) < 2.5f;
        }

        /// <summary>
        /// Teleports the player by setting both the transform and the rigidbody, clears velocity,
        /// and turns the player level toward target. The private look yaw, look direction and pitch
        /// are written by reflection so that the character's look state agrees with the new
        /// rotation.
        /// </summary>
        private void MovePlayer(Vector3 point, Vector3 target)
        {
            Player player = Player.m_localPlayer;
            Rigidbody body = player.GetComponent<Rigidbody>();
            player.transform.position = point;
            body.position = point;
            body.linearVelocity = Vector3.zero;
            Quaternion look = Quaternion.LookRotation(
                new Vector3(target.x - point.x, 0f, target.z - point.z), Vector3.up);
            player.transform.rotation = look;
            body.rotation = look;
            AccessTools.Field(typeof(Character), "m_lookYaw").SetValue(player, look);
            AccessTools.Field(typeof(Character), "m_lookDir").SetValue(player, look * Vector3.forward);
            AccessTools.Field(typeof(Player), "m_lookPitch").SetValue(player, 12f);
        }

        /// <summary>
        /// Writes the door state into its ZDO, then calls the private UpdateState so the door
        /// reacts at once; 0 is used for closed and 1 for open in the phases below.
        /// </summary>
        private void DoorState(int state)
        {
            door.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, state);
            AccessTools.Method(typeof(Door), "UpdateState").Invoke(door, null);
        }

        private float LocalZ() { return npc.transform.position.z - origin.z; }

        private IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_VillagerMine") == null) yield return null;
            yield return new WaitForSeconds(8f);
            // Runs only in the VillagerTest world; in any other world the component removes
            // itself.
            if (ZNet.instance.GetWorldName() != "VillagerTest") { Plugin.Instance.Log("BASE TEST skipped: requires VillagerTest."); UnityEngine.Object.Destroy(this); yield break; }
            originalPlayer = Player.m_localPlayer.transform.position;
            originalRotation = Player.m_localPlayer.transform.rotation;
            // C# allows no yield inside a try that has a catch, so the waits sit between separate
            // try blocks; any exception while building logs an error and ends the run through
            // Cleanup.
            try
            {
                // Remove a temporary team left behind by an interrupted earlier run.
                foreach (ZNetView stale in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (stale.IsValid() && stale.IsOwner() && stale.GetZDO().GetBool("vc_baseTest", false)) ZNetScene.instance.Destroy(stale.gameObject);

                // Sample the ground under the whole footprint and anchor the
                // structure just above its highest point.
                origin = originalPlayer + Vector3.right * 16f;
                // Start values for the search of the highest and lowest ground height.
                float min = 10000f; float max = -10000f;
                // Samples a 7 by 11 grid of points 1 m apart covering x -3..3 and z -5..5, the
                // walls plus the stair in front of the door.
                for (int dx = -3; dx <= 3; dx++) for (int dz = -5; dz <= 5; dz++)
                {
                    float height;
                    if (!ZoneSystem.instance.GetGroundHeight(origin + new Vector3(dx, 0f, dz), out height)) throw new Exception("No test-base ground");
                    max = Mathf.Max(max, height); min = Mathf.Min(min, height);
                }
                // Sets the anchor 0.10 m above the highest sample, so no floor tile sinks into the
                // terrain; heights from 30.2 to 31.0 give origin.y 31.1.
                origin.y = max + 0.10f;
                Plugin.Instance.Log("BASE TEST building 6x8m cabin at " + origin + " terrain variation=" + (max - min));

                // Places 2 m floor tiles at x -2, 0, 2 and z -3, -1, 1, 3, covering 6 by 8 m, with
                // a second layer 4 m up as the ceiling.
                for (int dx = -2; dx <= 2; dx += 2)
                    for (int dz = -3; dz <= 3; dz += 2)
                    { Build("wood_floor", origin + new Vector3(dx, 0f, dz), Quaternion.identity); Build("wood_floor", origin + new Vector3(dx, 4f, dz), Quaternion.identity); }
                // Two wall courses, at y 0 and y 2: side walls at x ±3 turned 90 degrees, end
                // walls at z ±4, with the bottom centre slot of the z -4 end left open for the
                // door.
                for (int y = 0; y <= 2; y += 2)
                {
                    for (int z = -3; z <= 3; z += 2)
                    { Upright("woodwall", origin + new Vector3(-3f, y, z), Quaternion.Euler(0f, 90f, 0f)); Upright("woodwall", origin + new Vector3(3f, y, z), Quaternion.Euler(0f, 90f, 0f)); }
                    for (int x = -2; x <= 2; x += 2)
                    {
                        Upright("woodwall", origin + new Vector3(x, y, 4f), Quaternion.identity);
                        if (x != 0 || y != 0) Upright("woodwall", origin + new Vector3(x, y, -4f), Quaternion.identity);
                    }
                }
                // The stair sits 1 m below the floor, just outside the doorway.
                Build("wood_stair", origin + new Vector3(0f, -1f, -5f), Quaternion.identity);
                door = Upright("wood_door", origin + new Vector3(0f, 0f, -4f), Quaternion.identity).GetComponent<Door>();
                // This chest stands at local z 2.5, inside the Inside() box, so the haul phase can
                // require the NPC to be indoors when delivery completes.
                chest = Build("piece_chest_wood", P(0f, 2.5f), Quaternion.Euler(0f, 180f, 0f)).GetComponent<Container>();
                ChestFilters.For(chest).Set(0, "Wood");


                // Build the mine clear of the cabin.
                Vector3 mine = origin + new Vector3(-10f, 0f, 0f);
                float mineHeight; ZoneSystem.instance.GetGroundHeight(mine, out mineHeight);
                mine.y = mineHeight + 0.10f;
                Build("VC_VillagerMine", mine, Quaternion.Euler(0f, 180f, 0f));
                // Puts the player 7 m in front of the mine, facing it, for the viewing pause.
                MovePlayer(mine + new Vector3(0f, 0.2f, -7f), mine);
                DoorState(1); // visual observation state

                Plugin.Instance.Log("BASE TEST VISUAL READY: compact mine plus cabin retained for inspection; 60-second pause.");
            }
            catch (Exception ex)
            {
                Plugin.Instance.Log("BASE TEST ERROR " + ex);
                // Cleanup destroys this component; yield break then ends the coroutine.
                Cleanup(); yield break;
            }
            yield return new WaitForSeconds(60f); // slow visual pass for correction before runtime checks

            try
            {
                // The NPC starts outside at local z -7, is claimed by the player and set to
                // follow; the player is then placed inside at z 2, facing the door.
                npc = Plugin.Instance.SpawnAt(P(0f, -7f), "door path test");
                npc.TryClaim(Player.m_localPlayer); npc.SetMode("follow");
                MovePlayer(P(0f, 2f), P(0f, -4f));
                Plugin.Instance.Log("BASE TEST PHASE open door follow into cabin");
            }
            catch (Exception ex) { Plugin.Instance.Log("BASE TEST ERROR " + ex); Cleanup(); yield break; }

            // Each phase polls once a second for up to 40 s, and the Check after the loop judges
            // the final state, so a timeout is reported as FAIL, not thrown.
            float end = Time.time + 40f;
            while (Time.time < end && !Inside()) yield return new WaitForSeconds(1f);
            Check(Inside(), "follow entered open doorway; local=" + (npc.transform.position - origin));
            MovePlayer(P(0f, -9f), P(0f, 0f)); // leader exits; NPC must come out too
            end = Time.time + 40f;
            while (Time.time < end && LocalZ() > -5.5f) yield return new WaitForSeconds(1f);
            // A follower stops 3 m short of its leader, here at -6. -5.5 is beyond the outside
            // stair, so passing this check means the NPC left the doorway, not just stood in it.
            Check(LocalZ() < -5.5f, "follow exited open doorway; localZ=" + LocalZ());

            // With the door entirely closed the same follow must stop outside.
            DoorState(0);
            // With the door closed, the player goes back inside, and after a fixed 15 s the NPC is
            // expected to still be outside.
            MovePlayer(P(0f, 2f), P(0f, -4f));
            Plugin.Instance.Log("BASE TEST PHASE closed door follow; observing without opening it");
            yield return new WaitForSeconds(15f);
            Check(!Inside(), "closed door blocks passage; local=" + (npc.transform.position - origin));
            // Logs whether the door state became non-zero during the closed-door phase; this is
            // only an observation and is not counted.
            Plugin.Instance.Log("BASE TEST OBSERVATION NPC opened closed door=" + (door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) != 0));

            // Reopens the door and repeats the same inside-and-back-out round trip.
            DoorState(1);
            end = Time.time + 40f;
            while (Time.time < end && !Inside()) yield return new WaitForSeconds(1f);
            Check(Inside(), "follow resumed after door opened; local=" + (npc.transform.position - origin));
            MovePlayer(P(0f, -9f), P(0f, 0f));
            end = Time.time + 40f;
            while (Time.time < end && LocalZ() > -5.5f) yield return new WaitForSeconds(1f);
            Check(LocalZ() < -5.5f, "worker returned outside before hauling");
            npc.SetMode("guard");

            // Builds a stack of three wood from the item prefab, with its drop prefab set, and
            // drops it 1 m above local z -7, outside the door.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            item.m_stack = 3;
            drop = ItemDrop.DropItem(item, 3, P(0f, -7f) + Vector3.up, Quaternion.identity).gameObject;
            VillagerHauler hauler = npc.GetComponent<VillagerHauler>();
            // Gives the hauler one point, the drop location, as its assignment.
            var stamps = new List<Vector3>(); stamps.Add(P(0f, -7f));
            hauler.Assign(stamps, 3f);
            Plugin.Instance.Log("BASE TEST PHASE haul outside wood into indoor chest through open doorway");
            // Waits up to 65 s, and the loop ends as soon as the chest counts three items with the
            // shared name $item_wood.
            end = Time.time + 65f;
            while (Time.time < end && chest.GetInventory().CountItems("$item_wood") < 3) yield return new WaitForSeconds(1f);
            // Passes only when exactly three wood have arrived and the NPC is inside the cabin.
            Check(chest.GetInventory().CountItems("$item_wood") == 3 && Inside(), "hauler crossed doorway and delivered three wood; local=" + (npc.transform.position - origin));
            Check(npc.GetComponent<VillagerHauler>().CargoCount() == 0, "hauler cargo cleared");
            Plugin.Instance.Log("BASE TEST COMPLETE passes=" + passes + " failures=" + failures);
            Cleanup();
        }

        /// <summary>
        /// Removes the drop and the NPC if they exist, returns the player to the start point 0.2 m
        /// up, and destroys this component; the cabin, chest and mine stay in the world.
        /// </summary>
        private void Cleanup()
        {
            if (drop != null) ZNetScene.instance.Destroy(drop);
            if (npc != null) ZNetScene.instance.Destroy(npc.gameObject);
            // The target is a point ahead along the original rotation, so MovePlayer restores the
            // original heading, level only.
            if (Player.m_localPlayer != null) MovePlayer(originalPlayer + Vector3.up * 0.2f, originalPlayer + originalRotation * Vector3.forward);
            // The cabin/chest/mine and their durable ZDO blessing are intentionally
            // retained for visual inspection. The temporary traversal worker is not.
            Plugin.Instance.Log("BASE TEST temporary worker/drop cleaned up; cabin, chest and mine kept in VillagerTest.");
            UnityEngine.Object.Destroy(this);
        }
    }

    public sealed class CreativeTestTools : MonoBehaviour
    {
        /// <summary>
        /// Follower marked with vc_pathTester in its ZDO, so a later load finds and reuses it.
        /// </summary>
        private Villager worker;
        /// <summary>
        /// Earliest time for the next trace line in Update.
        /// </summary>
        private float nextRecord;
        private Vector3 previousPosition;

        private IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_Villager") == null) yield return null;
            yield return new WaitForSeconds(3f);
            // VillagerFlatTest gets only the hammer and free placement; VillagerCreative also gets
            // the follower and the optional base; any other world removes the component.
            bool miningTest = ZNet.instance.GetWorldName() == "VillagerFlatTest";
            if (!miningTest && ZNet.instance.GetWorldName() != "VillagerCreative") { UnityEngine.Object.Destroy(this); yield break; }

            Player player = Player.m_localPlayer;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            // Hammers are recognised through ChestFilters.ItemKey; if the inventory refuses one, a
            // copy is dropped 2 m in front of the player.
            if (!player.GetInventory().GetAllItems().Exists(delegate(ItemDrop.ItemData i) { return ChestFilters.ItemKey(i) == "Hammer"; }))
            {
                bool added = player.GetInventory().AddItem(hammer, 1);
                if (!added) { ItemDrop.ItemData copy = hammer.GetComponent<ItemDrop>().m_itemData.Clone(); copy.m_dropPrefab = hammer; ItemDrop.DropItem(copy, 1, player.transform.position + player.transform.forward * 2f + Vector3.up, Quaternion.identity); }
                Plugin.Instance.Log("CREATIVE TEST hammer supplied; inventory=" + added);
            }
            // Turns on free placement and repairs every hammer carried to full durability.
            player.SetNoPlacementCost(true);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) if (ChestFilters.ItemKey(item) == "Hammer") item.m_durability = item.GetMaxDurability();

            if (miningTest)
            {
                Plugin.Instance.Log("CREATIVE FLAT READY hammer repaired; freeBuild=" + player.NoCostCheat());
                yield break;
            }

            // Reuses the first valid tagged villager, so a new follower is not spawned on each
            // load.
            foreach (Villager candidate in Plugin.Instance.villagers)
                if (candidate != null && candidate.View.IsValid() && candidate.View.GetZDO().GetBool("vc_pathTester", false)) { worker = candidate; break; }
            if (worker == null)
            {
                // A new follower goes 3 m ahead of the player, 0.15 m above the ground when a
                // height is found, and SaveNow stores it with its tag.
                Vector3 clear = player.transform.position + player.transform.forward * 3f;
                float ground; if (ZoneSystem.instance.GetGroundHeight(clear, out ground)) clear.y = ground + 0.15f;
                worker = Plugin.Instance.SpawnAt(clear, "creative path test");
                worker.View.GetZDO().Set("vc_pathTester", true); worker.TryClaim(player); worker.SetMode("follow");
                worker.SaveNow();
            }
            previousPosition = worker.transform.position;
            Plugin.Instance.Log("CREATIVE TEST READY hammerCount=" + player.GetInventory().CountItems(hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " freeBuild=" + player.NoCostCheat() + " follower=" + worker.Human.m_name + " id=" + worker.View.GetZDO().m_uid);
            // Pieces placed in a local creative world persist, so the base is
            // only built when explicitly requested through the config flag.
            if (Plugin.Instance.BuildCreativeBase.Value)
            {
                // The flag is cleared and the config saved only when Place returns without
                // throwing, so a failed build is tried again on the next load.
                try { CreativeBaseBuilder.Place(player); Plugin.Instance.BuildCreativeBase.Value = false; Plugin.Instance.Config.Save(); }
                catch (Exception ex)
                {
                    Plugin.Instance.Log("CREATIVE BASE ERROR " + ex);
                }
            }
        }

        private void Update()
        {
            // Stops when there is no worker or player, when the worker's view is invalid, or
            // before the two-second gate has passed.
            if (worker == null || Player.m_localPlayer == null || !worker.View.IsValid() || Time.time < nextRecord) return;
            nextRecord = Time.time + 2f;
            BaseAI ai = worker.GetComponent<BaseAI>();
            // Reads BaseAI's private current path, last pathfinding result and last target by
            // reflection.
            List<Vector3> path = (List<Vector3>)AccessTools.Field(typeof(BaseAI), "m_path").GetValue(ai);
            bool found = (bool)AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult").GetValue(ai);
            Vector3 target = (Vector3)AccessTools.Field(typeof(BaseAI), "m_lastFindPathTarget").GetValue(ai);
            string doorInfo = "none";
            // Reports the first door found within 5 m of the worker; if that door's view is
            // invalid, the loop still stops and the report stays none.
            foreach (Door d in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                if (Vector3.Distance(d.transform.position, worker.transform.position) > 5f) continue;
                ZNetView v = d.GetComponent<ZNetView>();
                if (v != null && v.IsValid()) doorInfo = d.transform.position.ToString("F2") + ":state=" + v.GetZDO().GetInt(ZDOVars.s_state, 0);
                break;
            }
            // Movement is measured against the position recorded at the previous trace, two
            // seconds earlier.
            Plugin.Instance.Log("PATH TRACE npc=" + worker.Human.m_name + " pos=" + worker.transform.position.ToString("F2") + " moved=" + Vector3.Distance(previousPosition, worker.transform.position).ToString("F2") + " player=" + Player.m_localPlayer.transform.position.ToString("F2") + " target=" + target.ToString("F2") + " pathFound=" + found + " points=" + path.Count + " door=" + doorInfo + " " + worker.State());
            previousPosition = worker.transform.position;
        }
    }
}
