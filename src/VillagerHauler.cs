/*
 * Drives a villager's MonsterAI so that it carries loose items, mine output and harvested plants
 * from its work area into matching chests nearby. A Harmony prefix on MonsterAI.UpdateAI calls
 * Tick every AI update. Tick clears any combat target, re-plans about once a second, and follows
 * one job in a fixed priority: deliver, pick up, empty a mine, fetch seeds, then harvest. It walks
 * toward that job's target through a reflected MoveTo and acts once close enough. Plan sets the
 * per-job target fields, the action methods clear them, and both share the cargo and blocked maps.
 * Farmers add a replant step kept in the villager's ZDO, and loaded drops and plants come from a
 * scene scan cached for half a second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion
{
    public sealed class VillagerHauler : MonoBehaviour
    {
        /// <summary>
        /// Resolved once by exact parameter list (float, Vector3, float, bool); every call below
        /// passes delta time, goal, 1f and false.
        /// </summary>
        private static readonly MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// Tick clears both this and m_targetCreature on every update it handles, so the AI does
        /// not chase creatures while working.
        /// </summary>
        private static readonly MethodInfo SetTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
        private static readonly System.Reflection.FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private Villager villager;
        private MonsterAI ai;
        private HaulArea area;
        private ItemDrop pickup;
        private VillagerMine sourceMine;
        private Pickable resource;
        private ChestFilters seedSource;
        private CropRecipe cropRecipe;
        private float nextHarvest;
        /// <summary>
        /// Units of each inventory item that this hauler itself added by pickup or mine collection.
        /// Only these are delivered, so tools and other items already carried stay put.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, int> cargo = new Dictionary<ItemDrop.ItemData, int>();
        private ChestFilters destination;
        private ItemDrop.ItemData deliveryItem;
        /// <summary>
        /// Object mapped to the Time.time until which IsBlocked skips it. Expired entries stay in
        /// the map but compare false; Assign and Restore empty it.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, float> blocked = new Dictionary<UnityEngine.Object, float>();
        internal string Status = "Idle";
        private Vector3 roam;
        /// <summary>
        /// lastProgress and progressTime form the stuck watchdog in Tick; a progressTime of 0 means
        /// "not started yet".
        /// </summary>
        private Vector3 lastProgress;
        private bool hasRoam;
        private float nextPlan;
        private float roamUntil;
        private float progressTime;
        internal string HusbandryReport() => GetComponent<VillagerAnimalKeeper>().Report(area);
        internal ChestFilters FindAnimalStorage(ItemDrop.ItemData item) => FindStorage(item);

        private void Awake()
        {
            villager = GetComponent<Villager>();
            ai = GetComponent<MonsterAI>();
        }

        internal void Assign(List<Vector3> stamps, float radius) => Assign(stamps, radius, false);
        internal void Assign(List<Vector3> stamps, float radius, bool farm) => Assign(stamps, radius, farm, 0f);
        /// <summary>
        /// A radius of -1 means the stamps are already grid cells and the given yaw is kept. Any
        /// other radius is clamped to 2..10 and the painted stamps are converted to a grid with yaw
        /// 0; for example, 15 becomes 10.
        /// </summary>
        internal void Assign(List<Vector3> stamps, float radius, bool farm, float yaw)
        {
            // The exception messages are written as instructions for the player.
            if (stamps == null || stamps.Count == 0) throw new ArgumentException("Paint a hauling area first.");
            if (farm && !HasCultivator()) throw new ArgumentException("Give each farmer a cultivator first.");
            area = radius == -1f ? new HaulArea(stamps, -1f, yaw) : new HaulArea(HaulArea.ConvertPainted(stamps, Mathf.Clamp(radius, 2f, 10f)), -1f, 0f);
            // The yaw goes to the ZDO and not to VillagerSave, so Restore reads it back from here.
            villager.View.GetZDO().Set("vc_areaGridYaw", area.Yaw);
            villager.SetMode(VillagerClasses.Get(villager) == "animal" ? "animal" : farm ? "farm" : "haul");
            // Drops every current job and sets nextPlan to 0, so the next Tick re-plans at once
            // inside the new area.
            villager.collect = false; resource = null; seedSource = null; cropRecipe = null; pickup = null; sourceMine = null; destination = null; deliveryItem = null; hasRoam = false; blocked.Clear(); nextPlan = 0f; SetStatus("Seeking items");
            Plugin.Instance.Log("Haul area assigned: villager=" + villager.Human.m_name + " stamps=" + area.Stamps.Count + " brushRadius=" + area.Radius);
            villager.SaveNow();
        }

        /// <summary>
        /// Cargo is saved by index into the given item list. Items that are not in the list, and
        /// zero amounts, are skipped, and amounts are capped at the current stack size.
        /// </summary>
        internal void Capture(VillagerSave save, List<ItemDrop.ItemData> items)
        {
            // A BrushRadius of -1 marks a grid area, which matches the -1 branch of Assign.
            if (area != null) { save.Area.AddRange(area.Stamps); save.BrushRadius = area.Grid ? -1 : area.Radius; }
            foreach (KeyValuePair<ItemDrop.ItemData, int> pair in cargo)
            {
                int i = items.IndexOf(pair.Key);
                if (i >= 0 && pair.Value > 0) save.Cargo[i] = Math.Min(pair.Value, pair.Key.m_stack);
            }
        }

        internal void Restore(VillagerSave save, List<ItemDrop.ItemData> items)
        {
            area = save.Area.Count == 0 ? null : new HaulArea(save.Area, save.BrushRadius, villager.View.GetZDO().GetFloat("vc_areaGridYaw", 0f));
            // Older painted areas are turned into a grid with yaw 0. Only the ZDO owner writes the
            // reset yaw back.
            if (area != null && !area.Grid)
            {
                area = new HaulArea(HaulArea.ConvertPainted(area.Stamps, area.Radius), -1, 0);
                if (villager.View.IsOwner()) villager.View.GetZDO().Set("vc_areaGridYaw", 0f);
                Plugin.Instance.Log("Converted saved work area to grid: " + villager.Human.m_name + " cells=" + area.Stamps.Count);
            }
            cargo.Clear();
            // Expects each saved index to be valid for items; amounts are capped at that item's
            // stack.
            foreach (KeyValuePair<int, int> pair in save.Cargo) cargo[items[pair.Key]] = Math.Min(pair.Value, items[pair.Key].m_stack);
            pickup = null; sourceMine = null; destination = null; deliveryItem = null; hasRoam = false; blocked.Clear(); nextPlan = 0f; progressTime = 0f; Status = "Seeking items"; resource = null;
            seedSource = null;
            cropRecipe = null;
        }

        private void SetStatus(string text)
        {
            // Logs only when the text changes, because Tick and Plan set a status on most updates.
            if (Status == text) return;
            Status = text;
            Plugin.Instance.Log("Hauler " + villager.Human.m_name + " status=" + text + " cargo=" + CargoCount());
        }

        internal int CargoCount() { int count = 0; foreach (int amount in cargo.Values) count += amount; return count; }

        private bool IsBlocked(UnityEngine.Object obj) => obj != null && blocked.TryGetValue(obj, out float until) && until > Time.time;

        /// <summary>
        /// Considers loaded chests within HaulDeliveryRange of the area that are Available for the
        /// item, and skips mine storage. The nearest one wins, but a chest that does not list the
        /// item explicitly gets 100000 added. For example, an explicit chest 40 m away scores 40
        /// and a catch-all chest 5 m away scores 100005, so the explicit chest wins. Returns null
        /// when there is no area or no match.
        /// </summary>
        internal ChestFilters FindStorage(ItemDrop.ItemData item)
        {
            if (area == null) return null;
            ChestFilters best = null;
            float bestDistance = float.MaxValue;
            foreach (ChestFilters filter in ChestFilters.Loaded)
            {
                if (filter == null || IsBlocked(filter) || !area.Near(filter.transform.position, Plugin.Instance.HaulDeliveryRange.Value) || !filter.Available(item)) continue;
                if (filter.GetComponent<VillagerMine>() != null) continue;
                float distance = Vector3.Distance(transform.position, filter.transform.position) + (filter.Explicit(item) ? 0f : 100000f);
                if (distance < bestDistance) { best = filter; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// Removes entries whose item has left the inventory or is empty, and caps the rest at
        /// their stack. The keys are copied first because the loop changes the dictionary.
        /// </summary>
        private void CleanCargo()
        {
            Inventory inventory = villager.Human.GetInventory();
            foreach (ItemDrop.ItemData key in new List<ItemDrop.ItemData>(cargo.Keys))
                if (!inventory.ContainsItem(key) || key.m_stack <= 0) cargo.Remove(key);
                else cargo[key] = Math.Min(cargo[key], key.m_stack);
        }

        /// <summary>
        /// Delivery comes first: the first cargo item with a storage target returns at once.
        /// Otherwise a still-valid current pickup is kept. Failing that, drops, mines and plants
        /// are scanned against one shared best distance, so the nearest job across all three kinds
        /// wins, and a later winner clears the fields set by an earlier one.
        /// </summary>
        private void Plan()
        {
            // The next plan is one second away unless an action resets nextPlan to 0. pickup is
            // left set on purpose so the check below can keep it.
            nextPlan = Time.time + 1f; CleanCargo(); resource = null; seedSource = null; cropRecipe = null; sourceMine = null; destination = null; deliveryItem = null;
            foreach (ItemDrop.ItemData item in cargo.Keys)
            {
                // Equipped or locked items stay with the villager even if they count as cargo.
                if (item.m_equipped || VillagerInventory.IsLocked(villager.Human.GetInventory(), item)) continue;
                ChestFilters f = FindStorage(item);
                if (f != null) { destination = f; deliveryItem = item; pickup = null; SetStatus("Delivering " + Localization.instance.Localize(item.m_shared.m_name)); return; }
            }
            if (pickup != null && ValidPickup(pickup) && FindStorage(pickup.m_itemData) != null) return;
            pickup = null;
            float best = float.MaxValue; bool foundUsefulResource = false;
            foreach (ItemDrop drop in LoadedResourceScan.Drops)
            {
                if (!ValidPickup(drop)) continue;
                // Set before the capacity and storage checks, so the status can tell "nothing
                // here" apart from "nothing deliverable".
                foundUsefulResource = true;
                if (!villager.Human.GetInventory().CanAddItem(drop.m_itemData, 1)) continue;
                if (FindStorage(drop.m_itemData) == null) continue;
                float d = Vector3.Distance(transform.position, drop.transform.position); if (d < best) { pickup = drop; best = d; }
            }
            // Only plain haulers empty mines; farmers and animal keepers skip them.
            if (!villager.Farming && !villager.AnimalKeeping)
            foreach (VillagerMine mine in VillagerMine.Loaded)
            {
                if (!ValidMine(mine)) continue;
                foreach (ItemDrop.ItemData item in mine.Storage.GetInventory().GetAllItems())
                {
                    if (!MineRules.Supported(ChestFilters.ItemKey(item))) continue;
                    foundUsefulResource = true;
                    if (!villager.Human.GetInventory().CanAddItem(item, 1) || FindStorage(item) == null) continue;
                    // Distance is measured to the mine entrance, so every supported item in one
                    // mine gives the same score.
                    float d = Vector3.Distance(transform.position, mine.Entrance);
                    if (d < best) { sourceMine = mine; pickup = null; best = d; }
                }
            }
            // nextHarvest puts a 3 second pause between harvests; animal keepers never harvest.
            if (!villager.AnimalKeeping && Time.time >= nextHarvest) foreach (Pickable candidate in LoadedResourceScan.Plants)
            {
                if (!ValidResource(candidate)) continue;
                foundUsefulResource = true;
                ItemDrop prefab = candidate.m_itemPrefab.GetComponent<ItemDrop>();
                if (prefab == null || FindStorage(Farming.PrefabItem(prefab)) == null) continue;
                CropRecipe recipe = villager.Farming ? Farming.Recipe(candidate) : null;
                ChestFilters seeds = null;
                // A farmer who carries fewer seeds than the recipe needs skips the plant unless
                // the seeds fit in the inventory and FindSeeds finds a chest. When one is found,
                // seedSource is set, and Tick goes to that chest before the plant.
                if (recipe != null && SeedCount(recipe) < recipe.Amount && (!villager.Human.GetInventory().CanAddItem(recipe.Seed.m_itemData, recipe.Amount) || (seeds = FindSeeds(recipe)) == null)) continue;
                float d = Vector3.Distance(transform.position, candidate.transform.position);
                if (d < best) { best = d; resource = candidate; cropRecipe = recipe; seedSource = seeds; sourceMine = null; pickup = null; }
            }
            if (sourceMine != null) SetStatus("Collecting mine output");
            else if (resource != null) SetStatus(seedSource != null ? "Fetching planting supplies" : (villager.Farming ? "Harvesting and replanting" : "Gathering wild resources"));
            else if (pickup != null) SetStatus("Collecting " + Localization.instance.Localize(pickup.m_itemData.m_shared.m_name));
            else if (CargoCount() > 0) SetStatus("Waiting for matching storage with space");
            else if (foundUsefulResource) SetStatus(villager.Farming ? "Needs seeds or matching harvest storage" : "No usable matching chest");
            else SetStatus("Roaming work area");
        }

        /// <summary>
        /// Rejects quest items and items held by a Humanoid or lying in a Container. Farmers take
        /// only crop yields and animal keepers only animal drops. The drop's ZNetView must be owned
        /// locally before it can be picked up.
        /// </summary>
        private bool ValidPickup(ItemDrop item)
        {
            if (item == null || area == null || IsBlocked(item) || !area.Contains(item.transform.position) ||
                item.m_itemData.m_shared.m_questItem || item.GetComponentInParent<Humanoid>() != null ||
                item.GetComponentInParent<Container>() != null) return false;
            if (villager.Farming && !Farming.CropYield(ChestFilters.ItemKey(item.m_itemData))) return false;
            if (villager.AnimalKeeping && !VillagerAnimalKeeper.DropItem(ChestFilters.ItemKey(item.m_itemData))) return false;
            ZNetView view = item.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() && item.CanPickup(false);
        }

        /// <summary>
        /// The mine's claim must allow the local player, and its storage must be accessible and not
        /// open.
        /// </summary>
        private bool ValidMine(VillagerMine mine)
        {
            if (mine == null || area == null || IsBlocked(mine) || !area.Contains(mine.Entrance) ||
                mine.Data == null || mine.Data.GetBool("vc_mineDestroyed", false)) return false;
            Player player = Player.m_localPlayer;
            ChestFilters filters = ChestFilters.For(mine.Storage);
            return player != null && VillagerClaim.Allows(mine.Claimant, player.GetPlayerID()) && filters != null && filters.Accessible() && !mine.Storage.IsInUse();
        }

        private bool HasCultivator()
            => villager.Human.GetInventory().GetAllItems().Exists(i => ChestFilters.ItemKey(i) == "Cultivator");

        private int SeedCount(CropRecipe recipe) => villager.Human.GetInventory().CountItems(recipe.Seed.m_itemData.m_shared.m_name);

        private bool ValidResource(Pickable pickable)
            => pickable != null && area != null && !IsBlocked(pickable) && area.Contains(pickable.transform.position) && Farming.Ready(pickable) &&
               (villager.Farming ? Farming.Crop(pickable) : Farming.Wild(pickable));

        /// <summary>
        /// Ranked like FindStorage, but the chest must accept the seed item and already hold at
        /// least the recipe amount. It reads area without a null check; both callers run only from
        /// Tick after its area check.
        /// </summary>
        private ChestFilters FindSeeds(CropRecipe recipe)
        {
            ChestFilters best = null;
            float bestDistance = float.MaxValue;
            foreach (ChestFilters filter in ChestFilters.Loaded)
            {
                if (filter == null || filter.GetComponent<VillagerMine>() != null || IsBlocked(filter) || !area.Near(filter.transform.position, Plugin.Instance.HaulDeliveryRange.Value) || !filter.Accessible() ||
                    filter.Chest.IsInUse() || !filter.Accepts(Farming.PrefabItem(recipe.Seed)) ||
                    filter.Chest.GetInventory().CountItems(recipe.Seed.m_itemData.m_shared.m_name) < recipe.Amount) continue;
                float distance = Vector3.Distance(transform.position, filter.transform.position) + (filter.Explicit(Farming.PrefabItem(recipe.Seed)) ? 0 : 100000);
                if (distance < bestDistance) { bestDistance = distance; best = filter; }
            }
            return best;
        }

        private void FetchSeeds()
        {
            // Whatever happens, nextPlan is set to 0 so Plan checks again on the next tick.
            if (seedSource == null || cropRecipe == null || !seedSource.Accessible() || seedSource.Chest.IsInUse()) { nextPlan = 0f; return; }
            ItemDrop.ItemData seed = seedSource.Chest.GetInventory().GetItem(cropRecipe.Seed.m_itemData.m_shared.m_name);
            // Takes only the shortfall; for example, a recipe amount of 1 with 0 carried moves 1
            // seed.
            int missing = cropRecipe.Amount - SeedCount(cropRecipe);
            if (missing > 0 && seed != null) Transfer(seedSource.Chest.GetInventory(), villager.Human.GetInventory(), seed, missing);
            nextPlan = 0f; villager.SaveNow();
        }

        /// <summary>
        /// Replanting is a small state machine kept in the ZDO, so it survives a reload. While a
        /// replant is pending this returns true and Tick does nothing else. The steps are: get
        /// seeds from a chest, walk within 2 m of the spot, pass the ward check, then place the
        /// crop and clear the flag.
        /// </summary>
        private bool ReplantPending()
        {
            ZDO data = villager.View.GetZDO();
            if (!data.GetBool("vc_replantPending", false)) return false;
            Vector3 position = data.GetVec3("vc_replantPosition", transform.position);
            if (area == null || !area.Contains(position)) { SetStatus("Pending crop outside current farm area"); return true; }
            GameObject prefab = ZNetScene.instance.GetPrefab(data.GetString("vc_replantPrefab", ""));
            Piece pendingPiece = prefab == null ? null : prefab.GetComponent<Piece>();
            // Only pieces built from exactly one resource can be replanted.
            if (pendingPiece == null || pendingPiece.m_resources.Length != 1) { SetStatus("Pending crop prefab unavailable"); return true; }
            Piece.Requirement requirement = pendingPiece.m_resources[0];
            if (villager.Human.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                CropRecipe recipe = new CropRecipe { Prefab = prefab, Seed = requirement.m_resItem, Amount = requirement.m_amount };
                ChestFilters source = FindSeeds(recipe);
                if (source == null) { villager.Human.SetMoveDir(Vector3.zero); SetStatus("Waiting for replant supplies"); return true; }
                // Moves one step per tick toward the chest and takes seeds once within 2.5 m.
                if (Vector3.Distance(transform.position, source.transform.position) > 2.5f) MoveTo.Invoke(ai, new object[] { Time.deltaTime, source.transform.position, 1f, false });
                else
                { ItemDrop.ItemData seed = source.Chest.GetInventory().GetItem(requirement.m_resItem.m_itemData.m_shared.m_name); if (seed != null) Transfer(source.Chest.GetInventory(), villager.Human.GetInventory(), seed, requirement.m_amount - SeedCount(recipe)); villager.SaveNow(); }
                return true;
            }
            if (Vector3.Distance(transform.position, position) > 2f) { MoveTo.Invoke(ai, new object[] { Time.deltaTime, position, 1f, false }); return true; }
            // When access is refused the flag stays set, so the check runs again on every tick.
            if (!PrivateArea.CheckAccess(position, 0, false, true)) { SetStatus("Farm area protected"); return true; }
            // If placing fails, the pending flag stays set and the error shows in the status, so
            // it is tried again on the next tick.
            try
            {
                GameObject result = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                result.GetComponent<Piece>().SetCreator(GetComponent<VillagerClaim>().Claimant);
                ZNetView resultView = result.GetComponent<ZNetView>(); resultView.GetZDO().Set("vc_planted", true);
                string testRun = data.GetString("vc_farmTestRun", ""); if (testRun != "") resultView.GetZDO().Set("vc_farmTestRun", testRun);
                // Seeds are removed only after the new piece has been placed and tagged.
                villager.Human.GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
                data.Set("vc_replantPending", false); villager.SaveNow();
                nextPlan = 0f;
                Plugin.Instance.Log("Farmer replanted " + prefab.name + " villager=" + villager.Human.m_name);
            }
            catch (Exception ex) { SetStatus("Replant pending: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Checks line of sight from the eyes to a point 0.3 m above the plant; a plant hidden
        /// behind pieces, static solids or terrain is skipped for 30 s.
        /// </summary>
        private void HarvestResource()
        {
            if (!ValidResource(resource)) { nextPlan = 0f; return; }
            Vector3 position = resource.transform.position;
            if (Physics.Linecast(villager.Human.GetEyePoint(), position + Vector3.up * 0.3f, LayerMask.GetMask("piece", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
            {
                blocked[resource] = Time.time + 30f;
                nextPlan = 0f;
                return;
            }
            // Farmers must carry enough seeds before harvesting so the replant can follow at once;
            // this also ensures cropRecipe is set for the ZDO writes below.
            if (villager.Farming && (cropRecipe == null || SeedCount(cropRecipe) < cropRecipe.Amount)) { nextPlan = 0f; return; }
            if (!Farming.Harvest(resource)) { nextPlan = 0f; return; }
            if (villager.Farming)
            {
                ZDO data = villager.View.GetZDO();
                data.Set("vc_replantPosition", position); data.Set("vc_replantPrefab", cropRecipe.Prefab.name); data.Set("vc_replantPending", true);
                villager.SaveNow();
            }
            // The plant target is dropped and harvesting pauses for 3 s before Plan looks for the
            // next one.
            nextHarvest = Time.time + 3f; resource = null; nextPlan = 0f;
        }

        /// <summary>
        /// Loops over a copy of the mine inventory because Transfer changes it. Stack sizes are
        /// recorded before each transfer so cargo gains exactly what each stack grew by, whether
        /// the items merged into a stack or filled a new one. It stops after the first item type
        /// that moved, so each visit takes one type.
        /// </summary>
        private void CollectMine()
        {
            if (!ValidMine(sourceMine)) { sourceMine = null; nextPlan = 0f; return; }
            Inventory inventory = villager.Human.GetInventory();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(sourceMine.Storage.GetInventory().GetAllItems()))
            {
                if (!MineRules.Supported(ChestFilters.ItemKey(item)) || FindStorage(item) == null) continue;
                Dictionary<ItemDrop.ItemData, int> before = new Dictionary<ItemDrop.ItemData, int>();
                foreach (ItemDrop.ItemData carried in inventory.GetAllItems()) before[carried] = carried.m_stack;
                int moved = Transfer(sourceMine.Storage.GetInventory(), inventory, item, item.m_stack);
                foreach (ItemDrop.ItemData carried in inventory.GetAllItems())
                {
                    before.TryGetValue(carried, out int existing); int added = carried.m_stack - existing;
                    if (added <= 0) continue;
                    cargo.TryGetValue(carried, out int known); cargo[carried] = known + added;
                }
                if (moved > 0) Plugin.Instance.Log("Hauler mine pickup: " + villager.Human.m_name + " amount=" + moved + " mine=" + sourceMine.Data.m_uid);
                if (moved > 0) break;
            }
            sourceMine = null;
            nextPlan = 0f;
            villager.SaveNow();
        }

        private void Collect()
        {
            if (!ValidPickup(pickup)) { pickup = null; nextPlan = 0f; return; }
            // Drops more than 2.5 m above or below the villager, or out of sight, are skipped for
            // 30 s.
            if (Mathf.Abs((pickup.transform.position - transform.position).y) > 2.5f ||
                Physics.Linecast(villager.Human.GetEyePoint(), pickup.transform.position + Vector3.up * 0.2f, LayerMask.GetMask("piece", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
            {
                blocked[pickup] = Time.time + 30f; pickup = null; nextPlan = 0f; return;
            }
            Inventory inventory = villager.Human.GetInventory();
            // The stack sizes recorded before Pickup let cargo count only the units this pickup
            // added.
            Dictionary<ItemDrop.ItemData, int> before = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) before[item] = item.m_stack;
            if (villager.Human.Pickup(pickup.gameObject, false, false))
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    before.TryGetValue(item, out int old); int added = item.m_stack - old;
                    if (added <= 0) continue;
                    cargo.TryGetValue(item, out int known); cargo[item] = known + added;
                    Plugin.Instance.Log("Hauler pickup: " + villager.Human.m_name + " item=" + ChestFilters.ItemKey(item) + " amount=" + added);
                }
            }
            else blocked[pickup] = Time.time + 10f;
            pickup = null; nextPlan = 0f; villager.SaveNow();
        }

        /// <summary>
        /// Tries each target slot, row by row, asking for the remaining amount each time. The
        /// amount moved is worked out from how much the source stack shrank, and a stack that left
        /// the source counts as 0 left. For example, with 30 available and 20 asked, a first slot
        /// that takes 20 leaves 10, so moved is 20 and the loops stop. Returns 0 for missing,
        /// equipped or locked items and for amounts of zero or less.
        /// </summary>
        internal static int Transfer(Inventory source, Inventory target, ItemDrop.ItemData item, int amount)
        {
            int available = source.ContainsItem(item) ? item.m_stack : 0;
            amount = Math.Min(amount, available);
            if (amount <= 0 || item.m_equipped || VillagerInventory.IsLocked(source, item)) return 0;
            int moved = 0;
            for (int y = 0; y < target.GetHeight() && moved < amount; y++)
                for (int x = 0; x < target.GetWidth() && moved < amount; x++)
                {
                    target.MoveItemToThis(source, item, amount - moved, x, y);
                    moved = available - (source.ContainsItem(item) ? item.m_stack : 0);
                }
            return moved;
        }

        private void Deliver()
        {
            // Moves up to the cargo-tracked amount, not the whole stack, so units that were
            // already carried stay.
            if (destination == null || deliveryItem == null || !cargo.TryGetValue(deliveryItem, out int amount) || !destination.Available(deliveryItem)) { nextPlan = 0f; return; }
            int moved = Transfer(villager.Human.GetInventory(), destination.Chest.GetInventory(), deliveryItem, amount);
            if (moved > 0)
            {
                cargo[deliveryItem] -= moved;
                if (cargo[deliveryItem] <= 0) cargo.Remove(deliveryItem);
                Plugin.Instance.Log("Hauler delivered: " + villager.Human.m_name + " item=" + ChestFilters.ItemKey(deliveryItem) + " amount=" + moved + " chest=" + destination.View.GetZDO().m_uid);
            }
            else blocked[destination] = Time.time + 10f;
            destination = null; deliveryItem = null; nextPlan = 0f; villager.SaveNow();
        }

        /// <summary>
        /// Returns false when the villager has no work mode, no area, no ZDO ownership, or is dead;
        /// the normal UpdateAI then runs. Returning true means this method handled the update.
        /// Arrival radii are 2.5 m for chests and 1.8 m for drops, mines and plants.
        /// </summary>
        internal bool Tick(float dt)
        {
            if (!villager.Hauling && !villager.Farming && !villager.AnimalKeeping) return false;
            if (area == null || !villager.View.IsOwner() || villager.Human.IsDead()) return false;
            Target.SetValue(ai, null);
            SetTarget.Invoke(ai, new object[] { null });
            if (villager.Farming && !HasCultivator()) { villager.Human.SetMoveDir(Vector3.zero); SetStatus("Needs cultivator"); return true; }
            // A pending replant takes over the whole tick until it finishes or reports why it
            // cannot.
            if (villager.Farming && ReplantPending()) return true;
            if (Time.time >= nextPlan) Plan();

            Vector3 goal; UnityEngine.Object currentTarget;
            if (destination != null && deliveryItem != null) { goal = destination.transform.position; currentTarget = destination; if (Vector3.Distance(transform.position, goal) < 2.5f) { villager.Human.SetMoveDir(Vector3.zero); Deliver(); return true; } }
            else if (pickup != null)
            {
                goal = pickup.transform.position; currentTarget = pickup;
                if (Vector3.Distance(transform.position, goal) < 1.8f) { villager.Human.SetMoveDir(Vector3.zero); Collect(); return true; }
            }
            else if (sourceMine != null)
            {
                goal = sourceMine.Entrance; currentTarget = sourceMine;
                if (Vector3.Distance(transform.position, goal) < 1.8f) { villager.Human.SetMoveDir(Vector3.zero); CollectMine(); return true; }
            }
            else if (seedSource != null)
            {
                goal = seedSource.transform.position; currentTarget = seedSource;
                if (Vector3.Distance(transform.position, goal) < 2.5f) { villager.Human.SetMoveDir(Vector3.zero); FetchSeeds(); return true; }
            }
            else if (resource != null)
            {
                goal = resource.transform.position; currentTarget = resource;
                if (Vector3.Distance(transform.position, goal) < 1.8f) { villager.Human.SetMoveDir(Vector3.zero); HarvestResource(); return true; }
            }
            else
            {
                // The animal keeper runs only when no hauling job is active; if it does not handle
                // the tick, the villager roams.
                if (villager.AnimalKeeping)
                {
                    VillagerAnimalKeeper keeper = GetComponent<VillagerAnimalKeeper>();
                    if (keeper.Tick(dt, area, FindStorage)) { SetStatus(keeper.Status); return true; }
                    SetStatus(keeper.Status);
                }
                currentTarget = null;
                // A new roam point is picked when there is none, after 12 s, or within 1.5 m of
                // the old one: a random stamp, an offset inside 0.8 of the area radius, then
                // snapped to ground height.
                if (!hasRoam || Time.time > roamUntil || Vector3.Distance(transform.position, roam) < 1.5f)
                {
                    Vector3 stamp = area.Stamps[UnityEngine.Random.Range(0, area.Stamps.Count)];
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * area.Radius * 0.8f;
                    roam = stamp + new Vector3(offset.x, 0, offset.y);
                    if (ZoneSystem.instance.GetGroundHeight(roam, out float height)) roam.y = height;
                    hasRoam = true; roamUntil = Time.time + 12f;
                }
                goal = roam;
            }

            // The watchdog restarts whenever the villager has moved more than 0.35 m since the
            // last mark.
            if (Vector3.Distance(lastProgress, transform.position) > 0.35f || progressTime == 0f) { lastProgress = transform.position; progressTime = Time.time; }
            // After 15 s without that much movement, the current target is skipped for 30 s, all
            // jobs are dropped, and Plan runs on the next tick.
            if (Time.time - progressTime > 15f)
            {
                if (currentTarget != null) { blocked[currentTarget] = Time.time + 30f; SetStatus("Route blocked; retrying"); }
                pickup = null; sourceMine = null; resource = null; seedSource = null; destination = null; deliveryItem = null; hasRoam = false; nextPlan = 0f; progressTime = Time.time;
                villager.Human.SetMoveDir(Vector3.zero);
                return true;
            }
            MoveTo.Invoke(ai, new object[] { dt, goal, 1f, false });
            return true;
        }
    }

    /// <summary>
    /// Runs first among prefixes. A gatherer hut job gets the first chance, then the hauler.
    /// Returning false skips the original UpdateAI and reports it as handled; __0 is its delta-time
    /// argument.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class VillagerHaulAI
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
        {
            if (GathererHutJob.WorkerTick(__instance.GetComponent<Villager>(), __0)) { __result = true; return false; }
            VillagerHauler hauler = __instance.GetComponent<VillagerHauler>();
            if (hauler == null || !hauler.Tick(__0)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Caches one scene-wide object list per component type and shares it among all haulers.
    /// </summary>
    internal static class LoadedResourceScan
    {
        private static class Snapshot<T> where T : UnityEngine.Object
        {
            private static T[] items = new T[0];
            private static ZNetScene scene;
            private static float lastScan = float.NegativeInfinity;
            internal static T[] Get()
            {
                // Returns an empty array and resets the cache when no ZNetScene exists.
                ZNetScene active = ZNetScene.instance; float now = Time.time;
                if (active == null) { items = new T[0]; scene = null; lastScan = float.NegativeInfinity; return items; }
                // Rescans when the scene instance changes, when time goes backwards, or once 0.5 s
                // have passed; until then every caller gets the same array.
                if (!ReferenceEquals(scene, active) || now < lastScan || now - lastScan >= .5f)
                { items = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None); scene = active; lastScan = now; }
                return items;
            }
        }
        internal static ItemDrop[] Drops { get { return Snapshot<ItemDrop>.Get(); } }
        internal static Pickable[] Plants { get { return Snapshot<Pickable>.Get(); } }
    }
}
