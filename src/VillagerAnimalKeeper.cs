/*
 * Lets a villager keep tamed livestock inside an assigned area. It feeds hungry animals from its
 * own inventory or from a nearby chest that accepts the food, and it kills surplus grown offspring
 * when a species has more adults than its keep count and every drop has matching storage. Tick
 * drives the work: it refreshes the throttled report, replans every three seconds or when the
 * target becomes invalid, walks to the animal or chest, checks line of sight, then acts and pauses
 * for three seconds. A Harmony patch on growing up tags newly grown animals as livestock, and only
 * tagged animals can be harvested. Keep counts, claims and the report are stored in network object
 * data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace VillageCompanion
{
    public static class AnimalKeeperRules
    {
        /// <summary>
        /// Clamps a keep count into 2..50, so 1 becomes 2 and 80 becomes 50; every species
        /// therefore keeps at least two adults.
        /// </summary>
        public static int Keep(int value) { return Math.Max(2, Math.Min(50, value)); }
        /// <summary>
        /// Adults must be strictly above the clamped keep: 3 adults with keep 2 passes, but 2
        /// adults with keep 1 fails because 1 clamps to 2.
        /// </summary>
        public static bool Harvest(bool tamed, bool young, bool offspring, bool pregnant, int adults, int keep)
        { return tamed && !young && offspring && !pregnant && adults > Keep(keep); }
    }

    public sealed class VillagerAnimalKeeper : MonoBehaviour
    {
        /// <summary>
        /// Prefab names of the species the keeper feeds and harvests; Names holds display plurals
        /// in the same order, so the two arrays must stay index-aligned.
        /// </summary>
        internal static readonly string[] Species = { "Boar", "Wolf", "Lox", "Hen" };
        internal static readonly string[] Names = { "Boars", "Wolves", "Lox", "Hens" };
        private Villager villager;
        private MonsterAI ai;
        private Character target;
        private ChestFilters foodChest;
        private ItemDrop food;
        /// <summary>
        /// True when the current target is to be killed rather than fed; Plan always sets it
        /// together with target.
        /// </summary>
        private bool harvest;
        /// <summary>
        /// nextPlan forces a replan after three seconds, and nextAction holds the villager still
        /// after an action. progressTime and progressPosition measure how long the villager has
        /// failed to move 0.35 units.
        /// </summary>
        private float nextPlan, nextAction, progressTime;
        private Vector3 progressPosition;
        private float nextReport;
        /// <summary>
        /// Maps an animal to the Time.time until which it is skipped; entries are set for 30
        /// seconds when the route or line of sight fails, and expired entries are ignored rather
        /// than removed.
        /// </summary>
        private readonly Dictionary<Character, float> blocked = new Dictionary<Character, float>();
        internal string Status = "Waiting for animals";
        private string report = "Assign a husbandry area with Class orders.";
        /// <summary>
        /// Reflected BaseAI.MoveTo with a float, Vector3, float, bool signature; Tick invokes it on
        /// the villager's own MonsterAI.
        /// </summary>
        private static readonly MethodInfo Move = AccessTools.Method(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        internal string Report(HaulArea area)
        {
            // Clients that do not own the villager only read the last report the owner published.
            if (!villager.View.IsOwner()) return villager.View.GetZDO().GetString("vc_animalReport", "Waiting for keeper report");
            // The owner rebuilds the report at most every five seconds and otherwise returns the
            // cached text.
            if (Time.time < nextReport) return report; nextReport = Time.time + 5f;
            List<string> warnings = new List<string>(); int animals = 0;
            if (area != null) foreach (Character animal in Character.GetAllCharacters())
            {
                if (animal == null || animal.IsDead() || !animal.IsTamed() || !area.Contains(animal.transform.position)) continue;
                string species = SpeciesOf(animal);
                // Unlisted species still count while they are growing, so young animals of any
                // kind appear in the report.
                if (Array.IndexOf(Species, species) < 0 && animal.GetComponent<Growup>() == null) continue;
                animals++;
                BaseAI baseAi = animal.GetComponent<BaseAI>();
                Tameable tame = animal.GetComponent<Tameable>();
                if (EffectArea.IsPointInsideArea(animal.transform.position, EffectArea.Type.Burning) != null)
                    AddWarning(warnings, species + ": damaging fire too close; move the fire or pen.");
                if (baseAi != null && baseAi.IsAlerted()) AddWarning(warnings, species + ": frightened; check enemies nearby.");
                MonsterAI animalAi = animal.GetComponent<MonsterAI>();
                // Food counts as available if any consumable item is in the villager's inventory
                // or in an unused, accessible, accepting chest near the area. These are the
                // sources Plan uses, except that Plan also requires inventory space.
                if (tame != null && tame.IsHungry() && animalAi != null)
                {
                    bool available = false;
                    foreach (ItemDrop candidate in animalAi.m_consumeItems)
                    {
                        ItemDrop.ItemData candidateData = Farming.PrefabItem(candidate);
                        if (villager.Human.GetInventory().CountItems(candidateData.m_shared.m_name) > 0) { available = true; break; }
                        foreach (ChestFilters chest in ChestFilters.Loaded)
                            if (chest != null && area.Near(chest.transform.position, Plugin.Instance.HaulDeliveryRange.Value) && chest.Accessible() && !chest.Chest.IsInUse() && chest.Accepts(candidateData)
                                && chest.Chest.GetInventory().CountItems(candidateData.m_shared.m_name) > 0) { available = true; break; }
                        if (available) break;
                    }
                    if (!available) AddWarning(warnings, species + ": hungry; stock suitable food in a marked, accessible chest.");
                }
                Procreation breeding = animal.GetComponent<Procreation>();
                // Breeding checks apply only to adults.
                if (breeding != null && animal.GetComponent<Growup>() == null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(species); GameObject compatible = breeding.m_seperatePartner != null ? breeding.m_seperatePartner : prefab;
                    int partners = SpawnSystem.GetNrOfInstances(compatible, animal.transform.position, breeding.m_partnerCheckRange, false, true);
                    // A separate partner prefab needs one nearby instance; otherwise the
                    // same-prefab count includes this animal itself, so two are needed. Species
                    // that breed without a partner never get this warning.
                    if (breeding.m_noPartnerOffspring == null && partners < (breeding.m_seperatePartner != null ? 1 : 2)) AddWarning(warnings, species + ": no breeding partner close enough.");
                    // Adults plus offspring inside the total check range are compared with the
                    // breeding cap.
                    int count = SpawnSystem.GetNrOfInstances(prefab, animal.transform.position, breeding.m_totalCheckRange, false, false);
                    if (breeding.m_offspring != null) count += SpawnSystem.GetNrOfInstances(breeding.m_offspring, animal.transform.position, breeding.m_totalCheckRange, false, false);
                    if (count >= breeding.m_maxCreatures) AddWarning(warnings, species + ": breeding population limit reached; spread pens farther apart.");
                    // Uses this villager's hauler storage lookup to flag a surplus adult whose
                    // harvest is held back only by missing output storage.
                    if (Eligible(animal, area) && Adults(species, area) > Keep(species) && !Storage(animal, base.GetComponent<VillagerHauler>().FindAnimalStorage))
                        AddWarning(warnings, species + ": extra adult waiting for matching output storage with space.");
                }
            }
            // Precedence: no area, then no animals, then no problems, then the warnings joined one
            // per line.
            report = area == null ? "Assign a husbandry area with Class orders." : animals == 0 ? "No tamed animals in the selected area." : warnings.Count == 0 ? "No husbandry problems detected." : string.Join("\n", warnings.ToArray());
            villager.View.GetZDO().Set("vc_animalReport", report); return report;
        }
        /// <summary>
        /// Many animals of one species produce the same text, so duplicates are dropped.
        /// </summary>
        private static void AddWarning(List<string> warnings, string warning) { if (!warnings.Contains(warning)) warnings.Add(warning); }

        private void Awake() { villager = GetComponent<Villager>(); ai = GetComponent<MonsterAI>(); }
        /// <summary>
        /// An unset keep count reads as 2 and is clamped again on read.
        /// </summary>
        internal int Keep(string species) { return AnimalKeeperRules.Keep(villager.View.GetZDO().GetInt("vc_keep_" + species, 2)); }
        internal void SetKeep(string species, int count)
        {
            // Only listed species can be set, and only by the owning client of a controllable
            // villager.
            if (Array.IndexOf(Species, species) < 0 || !villager.CanControl || !villager.View.IsOwner()) return;
            villager.View.GetZDO().Set("vc_keep_" + species, AnimalKeeperRules.Keep(count));
            // Dropping the target and zeroing nextPlan makes the next Tick replan with the new
            // count at once.
            villager.SaveNow(); target = null; nextPlan = 0f;
        }
        /// <summary>
        /// "Boar(Clone)" becomes "Boar"; a null animal gives an empty string.
        /// </summary>
        internal static string SpeciesOf(Character animal) { return animal == null ? "" : animal.name.Replace("(Clone)", "").Trim(); }
        /// <summary>
        /// True when key names the drop prefab of any listed species, for example a drop defined in
        /// the Boar prefab's CharacterDrop.
        /// </summary>
        internal static bool DropItem(string key)
        {
            if (ZNetScene.instance == null) return false;
            foreach (string species in Species)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(species); CharacterDrop drops = prefab == null ? null : prefab.GetComponent<CharacterDrop>();
                if (drops != null) foreach (CharacterDrop.Drop drop in drops.m_drops) if (drop.m_prefab != null && drop.m_prefab.name == key) return true;
            }
            return false;
        }
        private bool Valid(Character animal, HaulArea area)
        {
            // Rejects other villagers, animals outside the area, and animals in a private area the
            // villager cannot access.
            if (animal == null || animal.IsDead() || !animal.IsTamed() || animal.GetComponent<Villager>() != null || !area.Contains(animal.transform.position) || !PrivateArea.CheckAccess(animal.transform.position, 0f, false, true)) return false;
            ZNetView view = animal.GetComponent<ZNetView>(); float until;
            // The animal's network view must be owned locally, so the keeper only acts on and
            // claims animals this client controls; blocked animals pass again once their time
            // expires.
            return view != null && view.IsValid() && view.IsOwner() && (!blocked.TryGetValue(animal, out until) || Time.time >= until);
        }
        private bool Eligible(Character animal, HaulArea area)
        {
            if (!Valid(animal, area) || Array.IndexOf(Species, SpeciesOf(animal)) < 0) return false;
            ZDO zdo = animal.GetComponent<ZNetView>().GetZDO();
            long claim = zdo.GetLong("vc_keeperClaim", 0L);
            // Harvest needs the livestock tag from the growth patch and a claim that is zero or
            // allowed for this villager. The animal must also be adult, able to breed and not
            // pregnant, with pregnancy read through reflection.
            return zdo.GetBool("vc_livestockBorn", false) && (claim == 0L || VillagerClaim.Allows(claim, GetComponent<VillagerClaim>().Claimant))
                && animal.GetComponent<Growup>() == null && animal.GetComponent<Procreation>() != null
                && !(bool)AccessTools.Method(typeof(Procreation), "IsPregnant").Invoke(animal.GetComponent<Procreation>(), null);
        }
        /// <summary>
        /// Counts tamed adults of the species in the area without any ownership check, so animals
        /// owned elsewhere still count toward the keep limit.
        /// </summary>
        private int Adults(string species, HaulArea area)
        {
            int count = 0;
            foreach (Character animal in Character.GetAllCharacters())
                if (animal != null && !animal.IsDead() && animal.IsTamed() && SpeciesOf(animal) == species && animal.GetComponent<Growup>() == null && area.Contains(animal.transform.position)) count++;
            return count;
        }
        private bool Storage(Character animal, Func<ItemDrop.ItemData, ChestFilters> findStorage)
        {
            CharacterDrop drops = animal.GetComponent<CharacterDrop>();
            // The private m_dropsEnabled flag is read through reflection; when drops are disabled,
            // a kill would yield nothing.
            if (drops == null || !(bool)AccessTools.Field(typeof(CharacterDrop), "m_dropsEnabled").GetValue(drops)) return false;
            bool found = false;
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                if (drop.m_prefab == null) continue;
                ItemDrop prefab = drop.m_prefab.GetComponent<ItemDrop>(); if (prefab == null) continue;
                // Every drop that is an item needs its own storage, so one missing chest fails the
                // whole check; an animal with no item drops also fails.
                found = true; if (findStorage(Farming.PrefabItem(prefab)) == null) return false;
            }
            return found;
        }
        private void Plan(HaulArea area, Func<ItemDrop.ItemData, ChestFilters> storage)
        {
            // Clears the previous target and food source, and schedules the next replan for three
            // seconds later.
            target = null; food = null; foodChest = null; nextPlan = Time.time + 3f;
            foreach (Character animal in Character.GetAllCharacters())
            {
                if (!Valid(animal, area)) continue;
                if (animal.GetComponent<Growup>() != null)
                {
                    // Young animals are stamped with this villager's claimant so that the growth
                    // patch can copy the claim to the adult.
                    animal.GetComponent<ZNetView>().GetZDO().Set("vc_keeperClaim", GetComponent<VillagerClaim>().Claimant);
                    continue;
                }
                if (Array.IndexOf(Species, SpeciesOf(animal)) < 0) continue;
                Tameable tame = animal.GetComponent<Tameable>(); MonsterAI animalAi = animal.GetComponent<MonsterAI>();
                if (tame == null || animalAi == null || !tame.IsHungry()) continue;
                foreach (ItemDrop candidate in animalAi.m_consumeItems)
                {
                    ItemDrop.ItemData candidateData = Farming.PrefabItem(candidate);
                    // Food already in the inventory wins over a chest, and the first hungry animal
                    // found ends planning.
                    if (villager.Human.GetInventory().CountItems(candidateData.m_shared.m_name) > 0) { target = animal; food = candidate; harvest = false; Status = "Feeding " + SpeciesOf(animal); return; }
                    foreach (ChestFilters chest in ChestFilters.Loaded)
                        if (chest != null && area.Near(chest.transform.position, Plugin.Instance.HaulDeliveryRange.Value) && chest.Accessible() && !chest.Chest.IsInUse()
                            && chest.Accepts(candidateData) && chest.Chest.GetInventory().CountItems(candidateData.m_shared.m_name) > 0
                            && villager.Human.GetInventory().CanAddItem(candidateData, 1))
                        { target = animal; food = candidate; foodChest = chest; harvest = false; Status = "Fetching animal food"; return; }
                }
            }
            // Harvest targets are considered only when no animal needs feeding.
            foreach (Character animal in Character.GetAllCharacters())
            {
                if (Eligible(animal, area) && AnimalKeeperRules.Harvest(true, false, true, false, Adults(SpeciesOf(animal), area), Keep(SpeciesOf(animal))) && Storage(animal, storage))
                { target = animal; harvest = true; Status = "Harvesting grown " + SpeciesOf(animal); return; }
            }
            Status = "Waiting for hunger, growth or matching storage";
        }

        internal bool Tick(float dt, HaulArea area, Func<ItemDrop.ItemData, ChestFilters> storage)
        {
            Report(area);
            // During the post-action pause the villager stands still, and the method still reports
            // that it is busy.
            if (Time.time < nextAction) { villager.Human.SetMoveDir(Vector3.zero); return true; }
            if (target == null || !Valid(target, area) || Time.time >= nextPlan) Plan(area, storage);
            // False is returned only when planning found nothing to do.
            if (target == null) return false;
            Vector3 point = foodChest != null ? foodChest.transform.position : target.transform.position;
            // The target or chest must be within 2.5 units before the villager acts.
            if (Vector3.Distance(transform.position, point) > 2.5f) {
                if (progressTime == 0f || Vector3.Distance(progressPosition, transform.position) > .35f) { progressTime = Time.time; progressPosition = transform.position; }
                // Moving less than 0.35 units for 15 seconds blocks the target for 30 seconds and
                // forces a replan.
                if (Time.time - progressTime > 15f) { blocked[target] = Time.time + 30f; target = null; nextPlan = 0f; progressTime = 0f; Status = "Animal route blocked; retrying"; villager.Human.SetMoveDir(Vector3.zero); return true; }
                Move.Invoke(ai, new object[] { dt, point, 1f, false }); return true;
            }
            villager.Human.SetMoveDir(Vector3.zero); Vector3 direction = point + Vector3.up * .4f - villager.Human.GetEyePoint();
            // Casts from the eye to 0.4 units above the point; any piece, static or terrain hit
            // blocks the action, except the food chest's own colliders.
            bool blockedRoute = false; foreach (RaycastHit hit in Physics.RaycastAll(villager.Human.GetEyePoint(), direction.normalized, direction.magnitude, LayerMask.GetMask("piece", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
                if (foodChest == null || hit.collider.GetComponentInParent<Container>() != foodChest.Chest) { blockedRoute = true; break; }
            if (blockedRoute) { blocked[target] = Time.time + 30f; target = null; nextPlan = 0f; return true; }
            // Takes a single food item; the zeroed nextPlan then lets Plan find it in the
            // inventory and choose the feeding target.
            if (foodChest != null) { if (foodChest.Accessible() && !foodChest.Chest.IsInUse()) { ItemDrop.ItemData data = foodChest.Chest.GetInventory().GetItem(food.m_itemData.m_shared.m_name); if (data != null) VillagerHauler.Transfer(foodChest.Chest.GetInventory(), villager.Human.GetInventory(), data, 1); }
                foodChest = null; villager.SaveNow(); nextPlan = 0f; return true; }
            if (harvest)
            {
                // Conditions are checked again because counts, storage or pregnancy may have
                // changed during the walk.
                if (Eligible(target, area) && Adults(SpeciesOf(target), area) > Keep(SpeciesOf(target)) && Storage(target, storage))
                {
                    // Damage of max health plus one kills the animal in a single hit that is
                    // credited to the villager.
                    HitData hit = new HitData(); hit.m_damage.m_damage = target.GetMaxHealth() + 1f; hit.m_point = target.transform.position; hit.SetAttacker(villager.Human);
                    AccessTools.Method(typeof(Character), "ApplyDamage").Invoke(target, new object[] { hit, false, true, HitData.DamageModifier.Normal });
                    Plugin.Instance.Log("Animal keeper harvested grown offspring: " + SpeciesOf(target));
                }
            }
            else
            {
                Tameable tame = target.GetComponent<Tameable>();
                if (tame != null && tame.IsHungry() && villager.Human.GetInventory().CountItems(food.m_itemData.m_shared.m_name) > 0)
                {
                    // Triggers the animal's eating response through reflection, then removes
                    // exactly one item from the villager.
                    AccessTools.Method(typeof(Tameable), "OnConsumedItem").Invoke(tame, new object[] { food });
                    villager.Human.GetInventory().RemoveItem(food.m_itemData.m_shared.m_name, 1);
                    villager.SaveNow();
                    Plugin.Instance.Log("Animal keeper fed " + SpeciesOf(target) + " with " + food.name);
                }
            }
            // Every finished action clears the target, forces a replan and starts the three-second
            // pause.
            target = null; nextPlan = 0f; progressTime = 0f; nextAction = Time.time + 3f; return true;
        }
    }

    /// <summary>
    /// Adults are tagged by comparing the character list before and after a growth update.
    /// </summary>
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class TagGrownLivestock
    {
        /// <summary>
        /// Holds the characters that existed before the update, the young animal's position, and
        /// its keeper claim.
        /// </summary>
        private sealed class Growth { internal HashSet<Character> Before; internal Vector3 Position; internal long Claim; }
        private static void Prefix(Growup __instance, out object __state)
        {
            __state = null;
            Character self = __instance.GetComponent<Character>();
            ZNetView view = __instance.GetComponent<ZNetView>();
            // State is captured only for a tamed, locally owned young animal whose age already
            // exceeds its grow time, meaning this update may replace it.
            if (self == null || !self.IsTamed() || view == null || !view.IsValid() || !view.IsOwner() || __instance.GetComponent<BaseAI>().GetTimeSinceSpawned().TotalSeconds <= __instance.m_growTime) return;
            __state = new Growth { Before = new HashSet<Character>(Character.GetAllCharacters()), Position = __instance.transform.position, Claim = view.GetZDO().GetLong("vc_keeperClaim", 0L) };
        }
        private static void Postfix(object __state)
        {
            Growth started = __state as Growth;
            if (started == null) return;
            // A newly spawned tamed character of a listed species within 1 unit of the young
            // animal is taken to be its grown form.
            foreach (Character animal in Character.GetAllCharacters())
                if (!started.Before.Contains(animal) && animal.IsTamed() && Array.IndexOf(VillagerAnimalKeeper.Species, VillagerAnimalKeeper.SpeciesOf(animal)) >= 0
                    && Vector3.Distance(animal.transform.position, started.Position) < 1f)
                {
                    ZNetView view = animal.GetComponent<ZNetView>();
                    // Marks the adult as livestock and copies the claim; a zero claim leaves it
                    // free for any keeper.
                    if (view != null && view.IsOwner()) { view.GetZDO().Set("vc_livestockBorn", true); view.GetZDO().Set("vc_keeperClaim", started.Claim); }
                }
        }
    }
}
