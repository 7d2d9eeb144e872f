/*
 * Turns a villager into a mine worker whose whole assignment lives in the villager's ZDO. Assign
 * writes the mine ID, slot, exit, entrance, inside flag, pickaxe flag and shift start into it.
 * Update, on the owning peer only, then walks the villager to the entrance and hides it while
 * inside. It brings the villager out during rest periods and calls Leave when the mine, pickaxe,
 * slot or path fails. Non-owners only mirror visibility from the inside flag, and a network RPC
 * lets a mine's owner ask for release. Two Harmony prefixes suspend normal AI for mining villagers
 * and lock the mine piece until copper is discovered, and a coroutine test runs the full cycle in
 * test worlds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion
{
    public sealed class VillagerMiner : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the assigned mine's ZDOID. ZDOID.None means unassigned, and every other mine
        /// key is only meaningful while this is set.
        /// </summary>
        internal const string MineKey = "vc_mineID";
        private Villager villager;
        private MonsterAI ai;
        private Rigidbody body;
        private bool hidden;
        private bool gravity;
        internal string Status = "Idle";
        private bool registered;
        /// <summary>
        /// Enabled states recorded at hide time, so showing again returns each renderer and
        /// collider to its earlier state instead of forcing it on.
        /// </summary>
        private readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
        /// <summary>
        /// Set only by Assign. The stuck check at the end of Update requires 60 seconds past this
        /// before giving up.
        /// </summary>
        private double lastAssignmentTime;
        /// <summary>
        /// Together with lastProgress, this forms the stuck detector: the timer restarts whenever
        /// the villager moves far enough from the last progress point.
        /// </summary>
        private float noProgressSince;
        private Vector3 lastProgress;
        /// <summary>
        /// Cached once. Because UpdateAI is skipped for mining villagers, this call is what
        /// actually steers them toward the entrance.
        /// </summary>
        private static readonly MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        /// <summary>
        /// Null while the view has no ZDO, so callers check Data before reading keys.
        /// </summary>
        private ZDO Data => villager.View.GetZDO();
        internal ZDOID MineID => Data == null ? ZDOID.None : Data.GetZDOID(MineKey);

        /// <summary>
        /// Scans the whole inventory, not just equipped items; any item with the Pickaxes skill
        /// type counts.
        /// </summary>
        internal static bool HasPickaxe(Villager villager)
        {
            foreach (ItemDrop.ItemData item in villager.Human.GetInventory().GetAllItems())
                if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes) return true;
            return false;
        }

        /// <summary>
        /// Register is tried in both Awake and Start because the ZDO may not exist yet in Awake;
        /// the registered flag keeps the RPC from being bound twice.
        /// </summary>
        private void Awake() { villager = GetComponent<Villager>(); ai = GetComponent<MonsterAI>(); body = GetComponent<Rigidbody>(); Register(); }
        private void Start() { Register(); }
        private void Register()
        {
            if (registered || Data == null) return;
            villager.View.Register("VC_MineRelease", ReleaseRequest);
            registered = true;
        }
        /// <summary>
        /// Only the owner acts. It releases with a teleport if the mine ZDO is gone locally, or if
        /// the sender owns the mine and has flagged it destroyed; requests for a live mine are
        /// ignored.
        /// </summary>
        private void ReleaseRequest(long sender)
        {
            if (!villager.View.IsOwner() || MineID == ZDOID.None) return;
            ZDO mine = ZDOMan.instance.GetZDO(MineID);
            if (mine == null || (mine.GetOwner() == sender && mine.GetBool("vc_mineDestroyed", false))) Leave(true);
        }

        /// <summary>
        /// Writes every mine key and then saves at once. The shift start is stored as whole
        /// milliseconds, so 1234.5678 s becomes 1234567, which Update divides back to 1234.567.
        /// Follow and patrol targets are cleared so the AI has nothing else to pursue, and the
        /// inside flag starts false so the villager first walks.
        /// </summary>
        internal void Assign(VillagerMine mine, int slot)
        {
            villager.SetMode("mine");
            villager.collect = false;
            Data.Set(MineKey, mine.Data.m_uid);
            Data.Set("vc_mineSlot", slot);
            Data.Set("vc_mineExit", mine.Exit(slot));
            Data.Set("vc_mineEntrance", mine.Entrance);
            Data.Set("vc_mineInside", false);
            Data.Set("vc_minePick", true);
            Data.Set("vc_mineShift", (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            lastAssignmentTime = Time.timeAsDouble;
            noProgressSince = Time.time;
            lastProgress = transform.position;
            ai.SetFollowTarget(null);
            ai.ResetPatrolPoint();
            Status = "Walking to mine";
            villager.SaveNow();
        }
        /// <summary>
        /// Snaps to ground height plus 0.3 when the zone system can supply it; otherwise the given
        /// height is kept. Velocities are zeroed so physics does not carry old momentum past the
        /// jump.
        /// </summary>
        private void Teleport(Vector3 position)
        {
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out ground)) position.y = ground + 0.3f;
            if (body != null) { body.position = position; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            transform.position = position;
        }
        /// <summary>
        /// Frees the slot if the mine object is loaded, clears the assignment keys and unhides. The
        /// exit defaults to the current position when the key is missing. A villager that was
        /// inside is always moved to the exit, since it would otherwise reappear at the entrance.
        /// Mode falls back to guard only if still mining, so a leave caused by a mode change keeps
        /// that new mode.
        /// </summary>
        internal void Leave(bool teleport)
        {
            if (Data == null) { SetHidden(false); return; }
            ZDOID old = MineID;
            Vector3 exit = Data.GetVec3("vc_mineExit", transform.position);
            bool inside = Data.GetBool("vc_mineInside", false);
            GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(old);
            VillagerMine mine = instance == null ? null : instance.GetComponent<VillagerMine>();
            if (mine != null) mine.Remove(Data.m_uid);
            Data.Set(MineKey, ZDOID.None);
            Data.Set("vc_mineInside", false);
            Data.Set("vc_minePick", false);
            SetHidden(false);
            if (teleport || inside) Teleport(exit);
            Status = "Idle";
            if (villager.Mining) villager.SetMode("guard");
            villager.SaveNow();
            Plugin.Instance.Log("Miner released: " + villager.Human.m_name + " formerMine=" + old + " position=" + transform.position);
        }
        /// <summary>
        /// Hiding disables every child renderer and collider, suspends gravity and motion, and
        /// turns off the AI. When already hidden, only renderers are re-disabled each call, which
        /// catches renderers added since and records their prior state once.
        /// </summary>
        private void SetHidden(bool value)
        {
            if (hidden == value)
            {
                if (value) foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) { if (!renderers.ContainsKey(renderer)) renderers[renderer] = renderer.enabled; renderer.enabled = false; }
                return;
            }
            hidden = value;
            if (value)
            {
                // Cleared first so entries from an earlier hide cannot be restored over newer
                // states.
                renderers.Clear(); colliders.Clear();
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) { renderers[renderer] = renderer.enabled; renderer.enabled = false; }
                foreach (Collider collider in GetComponentsInChildren<Collider>(true)) { colliders[collider] = collider.enabled; collider.enabled = false; }
                if (body != null) { gravity = body.useGravity; body.useGravity = false; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                ai.enabled = false;
                villager.Human.SetMoveDir(Vector3.zero);
            }
            else
            {
                // Null checks skip components destroyed while hidden.
                foreach (KeyValuePair<Renderer, bool> pair in renderers) if (pair.Key != null) pair.Key.enabled = pair.Value;
                foreach (KeyValuePair<Collider, bool> pair in colliders) if (pair.Key != null) pair.Key.enabled = pair.Value;
                if (body != null) body.useGravity = gravity;
                ai.enabled = true;
            }
            // Reached only on a real change, because repeated calls return early above.
            Plugin.Instance.Log("Miner appearance: " + villager.Human.m_name + " inside=" + value);
        }
        /// <summary>
        /// Brings an inside miner out to the exit but keeps the assignment keys, so mining can
        /// resume once the routine ends.
        /// </summary>
        internal void SuspendForRoutine()
        {
            if (Data != null && Data.GetBool("vc_mineInside", false))
            {
                Data.Set("vc_mineInside", false);
                SetHidden(false);
                Teleport(Data.GetVec3("vc_mineExit", transform.position));
                villager.SaveNow();
            }
        }
        /// <summary>
        /// Hidden only when both the inside flag and an assignment exist, so a stale inside flag
        /// alone never hides a villager.
        /// </summary>
        internal void RestoreVisibility() { if (Data != null) SetHidden(Data.GetBool("vc_mineInside", false) && MineID != ZDOID.None); }
        private void Update()
        {
            // Waits for persistence to finish restoring so saved keys are not acted on before they
            // are loaded.
            if (Data == null || !GetComponent<VillagerPersistence>().Ready) return;
            if (!villager.View.IsOwner()) { RestoreVisibility(); return; }
            if (VillagerRoutine.Paused(villager)) { SuspendForRoutine(); Status = "Settlement routine"; return; }
            // A villager left in mining mode without a mine drops back to guard.
            if (MineID == ZDOID.None) { SetHidden(false); if (villager.Mining) villager.SetMode("guard"); return; }
            if (villager.Human.IsDead() || !villager.Mining) { Leave(false); return; }
            ZDO mine = ZDOMan.instance.GetZDO(MineID);
            if (mine == null || mine.GetBool("vc_mineDestroyed", false)) { Leave(true); return; }
            bool pick = HasPickaxe(villager);
            // Published every frame so other peers can read pickaxe state.
            Data.Set("vc_minePick", pick);
            if (!pick) { Leave(true); VillagerInventory.Notice(villager.Human.m_name + " stopped mining: needs a pickaxe."); return; }
            GameObject instance = ZNetScene.instance.FindInstance(MineID);
            VillagerMine current = instance == null ? null : instance.GetComponent<VillagerMine>();
            // The mine ZDO exists but its object is not loaded nearby, so the villager waits
            // instead of being released.
            if (current == null) { RestoreVisibility(); Status = "Waiting for mine area"; return; }
            // Clamped to the three slots 0 to 2. If the mine's slot no longer holds this
            // villager's uid, the reservation was lost and the villager leaves.
            int slot = Mathf.Clamp(Data.GetInt("vc_mineSlot", 0), 0, 2);
            if (current.Slot(slot) != Data.m_uid) { Leave(true); return; }
            double now = ZNet.instance.GetTimeSeconds();
            // A missing key defaults to now, which treats the shift as just started.
            double start = Data.GetLong("vc_mineShift", (long)(now * 1000.0)) / 1000.0;
            bool resting = MineRules.Resting(now - start, Plugin.Instance.MineWorkSeconds.Value, Plugin.Instance.MineRestSeconds.Value);
            bool inside = Data.GetBool("vc_mineInside", false);
            if (resting)
            {
                // Coming out for rest resets the progress point, and resting keeps the stuck timer
                // fresh, so walking back in afterwards is not judged against time spent inside or resting.
                if (inside) { Data.Set("vc_mineInside", false); SetHidden(false); Teleport(current.Exit(slot)); villager.SaveNow(); lastProgress = transform.position; }
                // The stuck timer is refreshed while resting, so rest time never counts as lack of
                // progress.
                Status = "Resting outside"; noProgressSince = Time.time;
                // Looked up by reflection on each resting frame; the villager wanders within 1.5
                // units of its exit.
                AccessTools.Method(typeof(BaseAI), "RandomMovementArroundPoint", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }).Invoke(ai, new object[] { Time.deltaTime, current.Exit(slot), 1.5f, false });
                return;
            }
            // Pins both body and transform to the entrance every frame, so the hidden villager
            // cannot drift and later emerges from the entrance.
            if (inside) { SetHidden(true); if (body != null) { body.position = current.Entrance; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } transform.position = current.Entrance; Status = "Mining " + current.Ore; return; }
            SetHidden(false);
            Status = "Walking to mine";
            Vector3 delta = transform.position - current.Entrance; delta.y = 0f;
            // Arrival means horizontal distance at most 1.8 (1.8² = 3.24) and height difference
            // under 3. For example, an offset of (1.2, 0, 1.2) gives 2.88 and enters, while (1.5,
            // 0, 1.2) gives 3.69 and keeps walking.
            if (delta.sqrMagnitude <= 3.24f && Mathf.Abs(transform.position.y - current.Entrance.y) < 3f)
            { Data.Set("vc_mineInside", true); SetHidden(true); villager.SaveNow(); noProgressSince = Time.time; lastProgress = transform.position; return; }
            MoveTo.Invoke(ai, new object[] { Time.deltaTime, current.Entrance, 1f, false });
            // Only movement beyond about 0.71 units (√0.5) from the last progress point counts and
            // restarts the timer.
            if ((transform.position - lastProgress).sqrMagnitude > 0.5f) { lastProgress = transform.position; noProgressSince = Time.time; }
            // Both limits must pass: 60 seconds without progress and 60 seconds since this
            // instance's last Assign.
            if (Time.time - noProgressSince > 60f && Time.timeAsDouble - lastAssignmentTime > 60.0) { Leave(false); VillagerInventory.Notice(villager.Human.m_name + " cannot reach the mine entrance. Clear the path and assign again."); }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MinerMovement
    {
        /// <summary>
        /// Returning false skips the original UpdateAI for mining villagers, leaving their movement
        /// to VillagerMiner.Update. Other creatures run normally.
        /// </summary>
        private static bool Prefix(MonsterAI __instance)
        {
            Villager villager = __instance.GetComponent<Villager>();
            return villager == null || !villager.Mining;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class MineBuildDiscovery
    {
        // For pieces carrying VillagerMine, reports missing requirements and skips the original
        // until VillagerMine.Discovered finds copper ore known to this player. All other pieces
        // fall through to the normal check.
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (piece == null || piece.GetComponent<VillagerMine>() == null || VillagerMine.Discovered(__instance, "CopperOre")) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Check logs each result and throws on failure, so the enclosing try hands off to Fail for
    /// cleanup. The waits sit between separate try blocks because C# forbids yield return inside a
    /// try that has a catch.
    /// </summary>
    public sealed class InGameMineTests : MonoBehaviour
    {
        private readonly List<Villager> miners = new List<Villager>();
        private VillagerMine mine;
        private Container deliveryChest;
        /// <summary>
        /// The player's live known-material set, obtained by reflection; originalKnown is a copy
        /// that Cleanup writes back into this same set.
        /// </summary>
        private HashSet<string> known;
        private HashSet<string> originalKnown;

        private void Check(bool ok, string label)
        {
            Plugin.Instance.Log("IN-GAME MINE TEST " + (ok ? "PASS " : "FAIL ") + label);
            if (!ok) throw new Exception(label);
        }
        private System.Collections.IEnumerator Start()
        {
            while (Player.m_localPlayer == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab("VC_VillagerMine") == null) yield return null;
            yield return new WaitForSeconds(8f);
            // Runs only in the two test worlds, and only after an 8 second settle.
            if (ZNet.instance.GetWorldName() != "VillagerTest" && ZNet.instance.GetWorldName() != "VillagerCreative") { Plugin.Instance.Log("MINE TEST skipped: requires a villager test world."); yield break; }
            try
            {
                known = (HashSet<string>)AccessTools.Field(typeof(Player), "m_knownMaterial").GetValue(Player.m_localPlayer);
                originalKnown = new HashSet<string>(known);
                // Forgets every mine ore so the mine starts locked and the discovery checks below
                // are meaningful.
                foreach (string ore in MineRules.Ores)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(ore);
                    if (prefab != null) known.Remove(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                }

                // Places the mine 9 units ahead on the horizontal view direction, rotated to face
                // the player.
                Vector3 forward = Camera.main.transform.forward; forward.y = 0; forward.Normalize();
                Vector3 position = Player.m_localPlayer.transform.position + forward * 9f;
                Check(ZoneSystem.instance.GetGroundHeight(position, out float ground), "dry mine ground");
                position.y = ground + 0.1f;
                mine = Instantiate(ZNetScene.instance.GetPrefab("VC_VillagerMine"), position, Quaternion.LookRotation(-forward, Vector3.up)).GetComponent<VillagerMine>();
                Transform model = mine.transform.Find("VC_MineModel");
                Check(model != null && model.GetComponentsInChildren<MeshFilter>().Length > 0, "native burial chamber meshes attached");
                Check(model.GetComponentInChildren<MeshRenderer>().sharedMaterial.name.StartsWith("VC_MineBrown_"), "mine uses private brown materials");
                Check(model.GetComponentInChildren<Teleport>(true) == null && model.GetComponentInChildren<DungeonGenerator>(true) == null, "mine has no dungeon or teleport behavior");

                Check(!mine.SelectOre(Player.m_localPlayer, "CopperOre", out _), "mine locked before copper discovery");
                Check(!Player.m_localPlayer.HaveRequirements(mine.GetComponent<Piece>(), Player.RequirementMode.IsKnown), "hammer build locked before copper discovery");
                known.Add(ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                Check(mine.SelectOre(Player.m_localPlayer, "CopperOre", out _), "copper discovery unlocks mine");
                Check(!mine.SelectOre(Player.m_localPlayer, "TinOre", out _), "undiscovered tin rejected");

                Vector3 outward = mine.transform.TransformDirection(MineModel.Outward), side = Vector3.Cross(Vector3.up, outward);
                // Four villagers stand 4 units out from the entrance at side offsets -1.5, -0.5,
                // 0.5 and 1.5.
                for (int i = 0; i < 4; i++) miners.Add(Plugin.Instance.SpawnAt(mine.Entrance + outward * 4f + side * (i - 1.5f), "mine test"));
            }
            catch (Exception e) { Fail(e); yield break; }

            Plugin.Instance.Log("MINE VISUAL PREVIEW READY: mine in front of camera for 25 seconds.");
            yield return new WaitForSeconds(25f);
            try
            {
                foreach (Villager miner in miners) Check(miner.TryClaim(Player.m_localPlayer), "miner claimed " + miner.Human.m_name);
                Check(!mine.Assign(Player.m_localPlayer, new List<Villager> { miners[0] }, out _), "assignment rejected without pickaxe");
                foreach (Villager miner in miners) Check(miner.Human.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PickaxeAntler"), 1), "pickaxe supplied " + miner.Human.m_name);
                // Four exceeds the three slots, and the count of zero shows that none of the group
                // was reserved.
                Check(!mine.Assign(Player.m_localPlayer, new List<Villager>(miners), out _) && mine.AssignedCount() == 0, "four-miner group rejected atomically");
                Check(mine.Assign(Player.m_localPlayer, miners.GetRange(0, 3), out _) && mine.AssignedCount() == 3, "three miners reserved");
                Check(!mine.Assign(Player.m_localPlayer, new List<Villager> { miners[3] }, out _) && mine.AssignedCount() == 3, "fourth miner rejected");
            }
            catch (Exception e) { Fail(e); yield break; }
            float deadline = Time.time + 55f;
            while (Time.time < deadline && mine.WorkingCount() != 3) yield return null;
            try
            {
                Check(mine.WorkingCount() == 3, "miners walked to entrance and vanished");
                foreach (Villager miner in miners.GetRange(0, 3)) Check(!miner.GetComponent<Collider>().enabled, "inside miner collider hidden " + miner.Human.m_name);
                double oreSeconds = MineRules.Interval("CopperOre", Plugin.Instance.MineOreSeconds.Value);
                Check(oreSeconds == 600.0, "normal copper balance is ten working minutes");
                // Progress is set one second short of the 600-second interval, so the next working
                // tick produces one ore.
                mine.Data.Set("vc_mineProgress", (float)oreSeconds - 1f);
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(3f);
            try
            {
                Check(mine.Storage.GetInventory().CountItems("$item_copperore") == 1, "working miners generated one native copper ore");
                // Back-dates each shift start by the larger of 30 and the work seconds, plus one;
                // with 300 work seconds the shift starts 301 seconds ago.
                foreach (Villager miner in miners.GetRange(0, 3)) miner.View.GetZDO().Set("vc_mineShift", (long)((ZNet.instance.GetTimeSeconds() - Math.Max(30f, Plugin.Instance.MineWorkSeconds.Value) - 1) * 1000.0));
            }
            catch (Exception e) { Fail(e); yield break; }
            yield return new WaitForSeconds(2f);
            try
            {
                Check(mine.WorkingCount() == 0, "miners pause production while resting");
                foreach (Villager miner in miners.GetRange(0, 3))
                    Check(!miner.View.GetZDO().GetBool("vc_mineInside", true) && miner.GetComponent<Collider>().enabled, "resting miner emerged " + miner.Human.m_name);
                // Restarting the shift now ends the rest so the miners walk back in.
                foreach (Villager miner in miners.GetRange(0, 3))
                    miner.View.GetZDO().Set("vc_mineShift", (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            }
            catch (Exception e) { Fail(e); yield break; }
            deadline = Time.time + 30f;
            while (Time.time < deadline && mine.WorkingCount() != 3) yield return null;
            try
            {
                Check(mine.WorkingCount() == 3, "rested miners returned inside");
                foreach (Villager miner in miners.GetRange(0, 3))
                {
                    // Save and restore round trip: the assignment must survive being reloaded from
                    // the ZDO.
                    miner.SaveNow();
                    miner.GetComponent<VillagerPersistence>().Restore();
                    Check(miner.Mining && miner.GetComponent<VillagerMiner>().MineID == mine.Data.m_uid, "saved miner assignment restored " + miner.Human.m_name);
                }

                Vector3 outward = mine.transform.TransformDirection(MineModel.Outward), side = Vector3.Cross(Vector3.up, outward);
                Vector3 chestPosition = mine.Entrance + outward * 6f + side * 4f;
                Check(ZoneSystem.instance.GetGroundHeight(chestPosition, out float ground), "hauler chest ground");
                chestPosition.y = ground + 0.1f;
                deliveryChest = Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), chestPosition, Quaternion.identity).GetComponent<Container>();
                deliveryChest.GetComponent<WearNTear>().m_noRoofWear = true; deliveryChest.GetComponent<WearNTear>().m_noSupportWear = true;
                VillagerHauler hauler = miners[3].GetComponent<VillagerHauler>();
                hauler.Assign(new List<Vector3> { mine.Entrance }, 4f);
                ItemDrop.ItemData mined = mine.Storage.GetInventory().GetAllItems()[0];
                // An unfiltered chest must not be chosen, so the later filter is what makes
                // delivery possible.
                Check(hauler.FindStorage(mined) == null, "unmarked chest rejects mined ore");
                Check(ChestFilters.For(deliveryChest).Set(0, "CopperOre"), "destination chest marked for copper");
                Check(hauler.FindStorage(mined) == ChestFilters.For(deliveryChest), "matching copper chest selected");
                Plugin.Instance.Log("MINE HAUL ROUTE READY entrance=" + mine.Entrance + " chest=" + chestPosition + " hauler=" + miners[3].transform.position);
            }
            catch (Exception e) { Fail(e); yield break; }
            deadline = Time.time + 75f;
            while (Time.time < deadline && deliveryChest.GetInventory().CountItems("$item_copperore") != 1) yield return null;
            try
            {
                Check(deliveryChest.GetInventory().CountItems("$item_copperore") == 1, "hauler walked to mine and delivered copper to filtered chest");
                Check(mine.Storage.GetInventory().CountItems("$item_copperore") == 0, "mine output removed exactly once");
                Check(miners[3].GetComponent<VillagerHauler>().CargoCount() == 0 && miners[3].Human.GetInventory().CountItems("$item_copperore") == 0, "hauler cargo empty after delivery");
                Check(miners[3].Human.GetInventory().CountItems("$item_club") == 1, "hauler keeps starter weapon");
                // Destroy is invoked by reflection on WearNTear; the loop below expects release in
                // the same frame.
                AccessTools.Method(typeof(WearNTear), "Destroy").Invoke(mine.GetComponent<WearNTear>(), new object[] { null, true });
                foreach (Villager miner in miners.GetRange(0, 3)) Check(!miner.Mining && miner.GetComponent<VillagerMiner>().MineID == ZDOID.None && miner.GetComponent<Collider>().enabled, "destruction immediately released miner " + miner.Human.m_name);
                Plugin.Instance.Log("IN-GAME MINE TEST COMPLETE");
                Cleanup();
            }
            catch (Exception e) { Fail(e); }
        }

        private void Fail(Exception e) { Plugin.Instance.Log("IN-GAME MINE TEST ERROR " + e); Cleanup(); }
        /// <summary>
        /// Each object is guarded by a null check, so cleanup works after a failure at any stage,
        /// and the known-material set is refilled in place.
        /// </summary>
        private void Cleanup()
        {
            if (deliveryChest != null) { deliveryChest.GetInventory().RemoveAll(); ZNetScene.instance.Destroy(deliveryChest.gameObject); }
            if (mine != null && mine.Data != null) { mine.Storage.GetInventory().RemoveAll(); mine.ReleaseAll(); ZNetScene.instance.Destroy(mine.gameObject); }
            foreach (Villager miner in miners) if (miner != null) ZNetScene.instance.Destroy(miner.gameObject);
            miners.Clear();
            if (known != null && originalKnown != null) { known.Clear(); foreach (string value in originalKnown) known.Add(value); }
            Plugin.Instance.Log("MINE TEST cleanup finished.");
        }
    }
}
