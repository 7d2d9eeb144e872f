/*
 * Turns the wooden chest prefab into a buildable mine piece: it hides the chest's visuals,
 * attaches MineModel's model, and registers the result with ZNetScene and the hammer's build list.
 * Each placed mine keeps its claimant, chosen ore, progress and miner slots in its ZDO, so every
 * peer reads the same state. The peer that owns the mine checks it once per second in Update and
 * adds one ore to the chest inventory whenever the accumulated working time reaches the ore's
 * interval. Harmony prefixes send chest interaction, hover text, hammer removal and destruction to
 * the mine's own handling.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace VillageCompanion
{
    public sealed class VillagerMine : MonoBehaviour, Hoverable
    {
        internal ZNetView View;
        internal Container Storage;
        /// <summary>
        /// Time.time before which Update does nothing, so the slot and production work runs at most
        /// once per second.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Zero means there is no baseline yet. It is reset whenever this peer stops qualifying, so
        /// the first tick after gaining ownership counts zero elapsed time instead of the whole
        /// gap.
        /// </summary>
        private double previousTime;
        /// <summary>
        /// While true, the Container.Interact prefix lets the real chest UI open instead of the
        /// mine menu.
        /// </summary>
        internal bool OpeningStorage;
        internal static GameObject Template;
        /// <summary>
        /// Kept current by Awake and OnDestroy, so it holds only mine components that exist in the
        /// scene.
        /// </summary>
        internal static readonly List<VillagerMine> Loaded = new List<VillagerMine>();
        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Storage = GetComponent<Container>();
            Loaded.Add(this);
        }
        private void OnDestroy() { Loaded.Remove(this); }
        /// <summary>
        /// Must run after ZNetScene and ObjectDB exist. It throws if the chest prefab or any
        /// renderer material is missing.
        /// </summary>
        internal static void Register(Transform root)
        {
            GameObject chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (chest == null) throw new System.Exception("Chest building prefab unavailable.");
            GameObject mine = Object.Instantiate(chest, root, false);
            mine.name = "VC_VillagerMine";
            // The first non-null shared material is saved before all chest renderers are hidden,
            // and MineModel colours the replacement model with it.
            Material colour = null;
            foreach (Renderer renderer in mine.GetComponentsInChildren<Renderer>(true))
            {
                if (colour == null && renderer.sharedMaterial != null) colour = renderer.sharedMaterial;
                renderer.enabled = false;
            }
            foreach (Collider stale in mine.GetComponentsInChildren<Collider>(true)) stale.enabled = false;
            if (colour == null) throw new System.Exception("Mine piece material unavailable.");
            MineModel.Attach(mine, colour);
            // The chest colliders are disabled, so this box is the piece's only placement surface:
            // 2 by 1.5 wide, running from y 0 to y 0.1.
            GameObject footing = new GameObject("Mine placement footing");
            footing.transform.SetParent(mine.transform, false);
            footing.layer = mine.layer;
            BoxCollider foundation = footing.AddComponent<BoxCollider>();
            foundation.center = new Vector3(0, 0.05f, 0); foundation.size = new Vector3(2, 0.1f, 1.5f);
            Piece piece = mine.GetComponent<Piece>();
            piece.m_name = "Village Mine";
            piece.m_description = "Requires discovered copper. Assign up to three Miner-class villagers with pickaxes. Produces discovered ore during active work, with rest breaks. Press E for ore and output.";
            piece.m_icon = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.GetIcon();
            piece.m_category = Piece.PieceCategory.Misc; piece.m_craftingStation = null; piece.m_enabled = true;
            piece.m_resources = new Piece.Requirement[] { Requirement("Wood", 20), Requirement("Stone", 10), Requirement("CopperOre", 1) };
            Container output = mine.GetComponent<Container>();
            output.m_name = "Mine output"; output.m_width = 4; output.m_height = 2; output.m_autoDestroyEmpty = false;
            output.m_defaultItems = new DropTable(); output.m_open = null; output.m_closed = null;
            WearNTear wear = mine.GetComponent<WearNTear>(); wear.m_health = 1000; wear.m_noRoofWear = true; wear.m_supports = false;
            // Relies on MineModel.Attach having created a child named VC_MineModel, otherwise
            // .gameObject throws. Every wear state shows the same model.
            GameObject visual = mine.transform.Find("VC_MineModel").gameObject;
            wear.m_new = visual; wear.m_worn = visual; wear.m_broken = visual;
            // Removed right away so the template, and every copy built from it, carries no chest
            // LOD or lid animator.
            foreach (LODGroup lod in mine.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
            foreach (Animator animator in mine.GetComponentsInChildren<Animator>(true)) Object.DestroyImmediate(animator);
            mine.GetComponent<ZNetView>().m_persistent = true;
            mine.AddComponent<VillagerMine>(); mine.SetActive(true);
            ZNetScene.instance.m_prefabs.Add(mine);
            // m_namedPrefabs is private and is read by reflection. Storing the prefab under its
            // name's stable hash lets ZNetScene recreate placed mines when they load.
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            named[mine.name.GetStableHashCode()] = mine;
            var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Drops null entries and any earlier mine entry first, so registering again does not
            // list the piece twice.
            pieces.m_pieces.RemoveAll(p => p == null || p.name == mine.name);
            pieces.m_pieces.Add(mine);
            Template = mine;
            Plugin.Instance.Log("Registered Village Mine: copper discovery gate, three miners, brown burial-chamber model.");
        }
        private static Piece.Requirement Requirement(string item, int amount)
        {
            return new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
        }
        internal ZDO Data { get { return View == null ? null : View.GetZDO(); } }
        /// <summary>
        /// Zero means nobody has claimed the mine yet. Acquire stores the first user here.
        /// </summary>
        internal long Claimant { get { return Data == null ? 0 : Data.GetLong("vc_mineClaimant", 0); } }
        /// <summary>
        /// Without a ZDO, or before any selection, the mine produces copper ore.
        /// </summary>
        internal string Ore { get { return Data == null ? "CopperOre" : Data.GetString("vc_mineOre", "CopperOre"); } }
        internal Vector3 Entrance { get { return transform.TransformPoint(MineModel.EntranceOffset); } }
        /// <summary>
        /// Slots are spread sideways around slot 1. Slot 0 sits 1.2 units to one side, slot 2 sits
        /// 1.2 units to the other, and all of them are 1.8 units out from the entrance, raised 0.3
        /// above the ground when a ground height is found.
        /// </summary>
        internal Vector3 Exit(int slot)
        {
            Vector3 side = Vector3.Cross(Vector3.up, MineModel.Outward);
            Vector3 point = transform.TransformPoint(MineModel.EntranceOffset + MineModel.Outward * 1.8f + side * ((slot - 1) * 1.2f));
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out ground)) point.y = ground + .3f;
            return point;
        }
        /// <summary>
        /// True only if the ore is one MineRules supports, its prefab exists, and the player knows
        /// its item by shared name.
        /// </summary>
        internal static bool Discovered(Player player, string ore)
        {
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(ore);
            return player != null && MineRules.Supported(ore) && prefab != null && player.IsKnownMaterial(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }
        /// <summary>
        /// The checks run in order and the first failure sets the message. Copper must be known
        /// whatever ore is selected.
        /// </summary>
        internal bool CanUse(Player player, out string result)
        {
            result = "";
            if (player == null || player.IsDead() || Data == null || Data.GetBool("vc_mineDestroyed", false)) { result = "Mine unavailable."; return false; }
            if (!VillagerClaim.Allows(Claimant, player.GetPlayerID())) { result = "This mine belongs to another character."; return false; }
            if (!Discovered(player, "CopperOre")) { result = "Obtain copper ore yourself before using a mine."; return false; }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) { result = "This area is protected."; return false; }
            return true;
        }
        /// <summary>
        /// Ownership may not change within the same frame, so a failed claim returns a retry
        /// message instead of writing to a ZDO this peer does not own.
        /// </summary>
        private bool Acquire(Player player, out string result)
        {
            if (!CanUse(player, out result)) return false;
            if (!View.IsOwner()) View.ClaimOwnership();
            if (!View.IsOwner()) { result = "Mine ownership pending. Try again."; return false; }
            if (Claimant == 0) { Data.Set("vc_mineClaimant", player.GetPlayerID()); Data.Set("vc_mineClaimantName", player.GetPlayerName()); }
            RememberDiscoveries(player);
            return true;
        }
        /// <summary>
        /// Only sets flags and never clears them, so an ore stays unlocked for the mine once any
        /// qualifying user has known it.
        /// </summary>
        private void RememberDiscoveries(Player player)
        {
            foreach (string candidate in MineRules.Ores)
                if (Discovered(player, candidate)) Data.Set("vc_mineKnown_" + candidate, true);
        }
        /// <summary>
        /// Progress resets only when the ore actually changes. Picking the current ore again keeps
        /// its progress.
        /// </summary>
        internal bool SelectOre(Player player, string ore, out string result)
        {
            if (!Acquire(player, out result)) return false;
            if (!Discovered(player, ore)) { result = "Obtain that ore yourself first."; return false; }
            if (Ore != ore) { Data.Set("vc_mineOre", ore); Data.Set("vc_mineProgress", 0f); }
            result = "Producing " + Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(ore).GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + ".";
            Plugin.Instance.Log("Mine ore selected=" + ore + " id=" + View.GetZDO().m_uid);
            return true;
        }
        internal ZDOID Slot(int index) { return Data == null ? ZDOID.None : Data.GetZDOID("vc_miner" + index); }
        /// <summary>
        /// Clears slots whose villager ZDO no longer exists or whose vc_mineID now points at a
        /// different mine. Only the owner writes.
        /// </summary>
        private void CleanSlots()
        {
            if (Data == null || ZDOMan.instance == null || !View.IsOwner()) return;
            for (int index = 0; index < MineRules.Capacity; index++)
            {
                ZDOID id = Slot(index);
                if (id == ZDOID.None) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || zdo.GetZDOID("vc_mineID") != Data.m_uid) Data.Set("vc_miner" + index, ZDOID.None);
            }
        }
        internal int AssignedCount()
        {
            int count = 0;
            for (int index = 0; index < MineRules.Capacity; index++) if (Slot(index) != ZDOID.None) count++;
            return count;
        }
        /// <summary>
        /// Every villager is checked before any slot changes, so one invalid villager rejects the
        /// whole group.
        /// </summary>
        internal bool Assign(Player player, List<Villager> villagers, out string result)
        {
            if (Vector3.Distance(transform.position, player.transform.position) > 60f) { result = "Mine is too far away."; return false; }
            if (!Acquire(player, out result)) return false;
            CleanSlots();
            List<Villager> selected = new List<Villager>();
            foreach (Villager villager in villagers)
            {
                if (villager == null || !villager.CanControl || !villager.View.IsOwner() || !VillagerMiner.HasPickaxe(villager))
                { result = "Every selected villager needs a pickaxe in their inventory and must belong to you."; return false; }
                // Villagers already bound to this mine are skipped, so choosing them again takes
                // no extra slot.
                if (villager.GetComponent<VillagerMiner>().MineID != Data.m_uid) selected.Add(villager);
            }
            if (selected.Count > 0 && !MineRules.CanReserve(AssignedCount(), selected.Count))
            { result = "A mine can hold only three assigned miners. Select a smaller group."; return false; }
            foreach (Villager villager in selected)
            {
                VillagerMiner miner = villager.GetComponent<VillagerMiner>();
                // Each newcomer first leaves any earlier mine, then takes the lowest free slot.
                // With slots [A, empty, B], the next villager goes into slot 1.
                miner.Leave(false);
                for (int index = 0; index < MineRules.Capacity; index++)
                {
                    if (Slot(index) != ZDOID.None) continue;
                    Data.Set("vc_miner" + index, villager.View.GetZDO().m_uid);
                    miner.Assign(this, index);
                    break;
                }
            }
            result = "Mining assigned · " + AssignedCount() + "/3 miners.";
            Plugin.Instance.Log(result + " mine=" + Data.m_uid);
            return true;
        }
        internal void Remove(ZDOID villager)
        {
            if (Data == null || !View.IsOwner()) return;
            for (int index = 0; index < MineRules.Capacity; index++) if (Slot(index) == villager) Data.Set("vc_miner" + index, ZDOID.None);
        }
        /// <summary>
        /// The message is set in advance because short-circuit evaluation skips Acquire when the
        /// player is too far, leaving the distance message as the result.
        /// </summary>
        internal void Open(Player player)
        {
            string result = "Move closer to the mine.";
            if (Vector3.Distance(player.transform.position, transform.position) > 4f || !Acquire(player, out result))
            { VillagerInventory.Notice(result); return; }
            CommandMenu.Instance.OpenMine(this);
        }
        /// <summary>
        /// The flag is set around the real chest interaction so MineInteraction lets it through.
        /// The finally block clears it even if Interact throws.
        /// </summary>
        internal void Collect(Player player)
        {
            string result;
            if (!CanUse(player, out result)) { VillagerInventory.Notice(result); return; }
            OpeningStorage = true;
            try { Storage.Interact(player, false, false); }
            finally { OpeningStorage = false; }
        }
        /// <summary>
        /// At night every miner is skipped, so the count is 0. Otherwise a miner counts only if not
        /// paused, still bound here, inside, holding a pick, loaded in the scene, alive and ready.
        /// </summary>
        internal int WorkingCount()
        {
            int count = 0;
            for (int index = 0; index < MineRules.Capacity; index++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(Slot(index));
                if (zdo == null || Settlement.Night || Settlement.Paused(zdo) || zdo.GetZDOID("vc_mineID") != Data.m_uid || !zdo.GetBool("vc_mineInside", false) || !zdo.GetBool("vc_minePick", false)) continue;
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                Villager villager = instance == null ? null : instance.GetComponent<Villager>();
                if (villager != null && !villager.Human.IsDead() && villager.GetComponent<VillagerPersistence>().Ready) count++;
            }
            return count;
        }
        private void Update()
        {
            // Only the owning peer of a mine that is still standing advances production.
            if (Data == null || !View.IsOwner() || Data.GetBool("vc_mineDestroyed", false)) { previousTime = 0; return; }
            if (Time.time < nextTick) return;
            nextTick = Time.time + 1f;
            double now = Time.timeAsDouble;
            double elapsed = previousTime == 0 ? 0 : now - previousTime;
            previousTime = now;
            CleanSlots();
            // When the claimant is the local player, their newly found ores are recorded in the
            // ZDO, so a later owner can use those flags.
            Player localPlayer = Player.m_localPlayer; if (localPlayer != null && localPlayer.GetPlayerID() == Claimant) RememberDiscoveries(localPlayer);
            // Uses the flags stored in the ZDO rather than any player's knowledge, so an ore stays
            // blocked until some claimant visit records it.
            if (!Data.GetBool("vc_mineKnown_" + Ore, false)) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Ore);
            if (prefab == null) return;
            Inventory inventory = Storage.GetInventory();
            double interval = MineRules.Interval(Ore, Plugin.Instance.MineOreSeconds.Value);
            // MineRules.Advance gets the elapsed time, the number of working miners, the interval
            // and whether the output has room, and returns the new progress.
            double progress = MineRules.Advance(Data.GetFloat("vc_mineProgress", 0f), elapsed, WorkingCount(), interval, inventory.CanAddItem(prefab, 1));
            // At most one ore per tick. Subtracting the interval keeps any overflow: with an
            // interval of 300 and progress of 305, one ore is added and 5 carries over.
            if (progress >= interval && inventory.CanAddItem(prefab, 1) && inventory.AddItem(prefab, 1))
            {
                progress -= interval;
                Plugin.Instance.Log("Mine produced ore=" + Ore + " mine=" + Data.m_uid + " workers=" + WorkingCount());
            }
            Data.Set("vc_mineProgress", (float)progress);
        }
        /// <summary>
        /// Falls back to the copper name when the stored ore is unsupported, and assumes
        /// MineRules.Names matches MineRules.Ores index by index. The 8 stacks match the 4 by 2
        /// output set in Register.
        /// </summary>
        internal string Status()
        {
            return AssignedCount() + "/3 miners · " + WorkingCount() + " working\n" + MineRules.Names[System.Array.IndexOf(MineRules.Ores, MineRules.Supported(Ore) ? Ore : "CopperOre")] + " · 1 per miner / " + (MineRules.Interval(Ore, Plugin.Instance.MineOreSeconds.Value) / 60.0).ToString("0.#") + " working minutes\nOutput: " + Storage.GetInventory().GetAllItems().Count + "/8 stacks";
        }
        /// <summary>
        /// Setting the destroyed flag first makes Update and CanUse treat the mine as unusable
        /// while its miners are released.
        /// </summary>
        internal void ReleaseAll()
        {
            if (Data == null) return;
            Data.Set("vc_mineDestroyed", true);
            for (int index = 0; index < MineRules.Capacity; index++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(Slot(index));
                if (zdo == null) continue;
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                VillagerMiner miner = instance == null ? null : instance.GetComponent<VillagerMiner>();
                if (miner != null)
                {
                    // The owning peer releases its miner directly. Any other peer asks the owner
                    // over RPC.
                    if (miner.GetComponent<ZNetView>().IsOwner()) miner.Leave(true);
                    else miner.GetComponent<ZNetView>().InvokeRPC("VC_MineRelease");
                }
                else
                {
                    // A villager that is not loaded is released by editing its ZDO directly: it is
                    // unbound, set outside, switched to guard mode and moved to its slot's exit.
                    zdo.Set("vc_mineID", ZDOID.None); zdo.Set("vc_mineInside", false); zdo.Set("vc_mode", "guard"); zdo.SetPosition(Exit(index));
                }
                Data.Set("vc_miner" + index, ZDOID.None);
            }
            Plugin.Instance.Log("Mine removed: all miners released id=" + Data.m_uid);
        }
        public string GetHoverName() { return "Village Mine"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText() { return "Village Mine\n<color=yellow><b>[E]</b></color> Ore and output\n" + AssignedCount() + "/3 miners"; }
    }
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class MineInteraction
    {
        /// <summary>
        /// Returning false skips the chest's own Interact. Only a plain press by the local player
        /// while the command menu is not blocking opens the mine menu.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            VillagerMine mine = __instance.GetComponent<VillagerMine>();
            if (mine == null || mine.OpeningStorage) return true;
            __result = false;
            if (!hold && character == Player.m_localPlayer && !CommandMenu.BlockGameplay) { mine.Open(Player.m_localPlayer); __result = true; }
            return false;
        }
    }
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class MineDestroyed
    {
        /// <summary>
        /// Runs before the piece is destroyed, while its ZDO and slots can still be read.
        /// </summary>
        private static void Prefix(WearNTear __instance)
        {
            VillagerMine mine = __instance.GetComponent<VillagerMine>();
            if (mine != null) mine.ReleaseAll();
        }
    }
    [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
    internal static class MineDestroyedOnPeer
    {
        /// <summary>
        /// Also releases miners on peers that learn of the destruction only when the ZDO is
        /// removed.
        /// </summary>
        private static void Prefix(ZNetScene __instance, ZDO zdo)
        {
            ZNetView view = __instance.FindInstance(zdo);
            if (view == null) return;
            VillagerMine mine = view.GetComponent<VillagerMine>();
            if (mine != null) mine.ReleaseAll();
        }
    }
    [HarmonyPatch(typeof(Container), "CanBeRemoved")]
    internal static class MineHammerRemoval
    {
        /// <summary>
        /// Mines always report that they can be removed, without the chest's own check.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (__instance.GetComponent<VillagerMine>() == null) return true;
            __result = true;
            return false;
        }
    }
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class MineHoverText
    {
        private static bool Prefix(Container __instance, ref string __result)
        {
            VillagerMine mine = __instance.GetComponent<VillagerMine>();
            if (mine == null) return true;
            __result = mine.GetHoverText(); return false;
        }
    }
    [HarmonyPatch(typeof(Container), "GetHoverName")]
    internal static class MineHoverName
    {
        private static bool Prefix(Container __instance, ref string __result)
        {
            if (__instance.GetComponent<VillagerMine>() == null) return true;
            __result = "Village Mine"; return false;
        }
    }
}
