/*
 * Turns a storage container into a gatherer hut whose state lives in its networked data object: a
 * claimant, an identity token, an optional sample resource, a rotating cursor and two worker
 * slots. Player actions pass through Acquire, which checks range, claim and ward access and takes
 * network ownership before any menu, mode change, assignment or storage opening. The owning
 * instance polls the day clock about once a second and, on the night-to-day edge, fills the
 * container from a biome or sample pool, capped by tribe size and paid at most once per day
 * number. Haulers find their hut by token through a static list of loaded huts and walk to a point
 * beside it. Harmony patches route container interaction, hover text and destruction to the hut,
 * and a test component drives the whole cycle in one test world.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace VillageCompanion {
    public sealed class GathererHutJob : MonoBehaviour {
        /// <summary>
        /// Key on the worker's data that holds this hut's ZDOID; Assign sets it and Release clears
        /// it.
        /// </summary>
        internal const string JobKey = "vc_gatherHut";
        /// <summary>
        /// Key on the worker's data that holds a copy of the hut's Token; Working, EligibleWorkers
        /// and Release match workers to the hut by comparing it with Token.
        /// </summary>
        internal const string TokenKey = "vc_gatherHutToken";
        internal ZNetView View;
        internal Container Storage;
        /// <summary>
        /// True only while Collect calls Storage.Interact, so the HutInteract prefix lets the real
        /// container UI open instead of reopening the hut menu.
        /// </summary>
        internal bool OpeningStorage;
        /// <summary>
        /// Every awake hut on this machine; WorkerTick searches it by token, so a worker whose hut
        /// is not loaded here stands still.
        /// </summary>
        private static readonly List<GathererHutJob> Loaded = new List<GathererHutJob>();
        /// <summary>
        /// False until the first clock observation, which only records the phase so that loading or
        /// gaining ownership in daytime pays nothing.
        /// </summary>
        private bool clockReady;
        private bool wasNight;
        /// <summary>
        /// Time.time before which Update skips, limiting clock checks to about one per second.
        /// </summary>
        private float nextTick;
        internal ZDO Data { get { return View == null ? null : View.GetZDO(); } }
        /// <summary>
        /// 0 means unclaimed; Acquire writes the first acquiring player's ID and never overwrites
        /// it.
        /// </summary>
        internal long Claimant { get { return Data == null ? 0L : Data.GetLong("vc_hutClaimant", 0L); } }
        /// <summary>
        /// Empty string means biome mode; otherwise the single item key the hut produces.
        /// </summary>
        internal string Sample { get { return Data == null ? "" : Data.GetString("vc_hutSample", ""); } }
        /// <summary>
        /// World position 4 units along the hut's local forward axis; Working counts haulers within
        /// 6 of it, and WorkerTick places each slot 1.5 to either side.
        /// </summary>
        internal Vector3 WorkPoint { get { return transform.TransformPoint(new Vector3(0f, 0f, 4f)); } }
        void Awake() { View = GetComponent<ZNetView>(); Storage = GetComponent<Container>(); Loaded.Add(this); }
        void OnDestroy() { Loaded.Remove(this); }
        internal string Token { get { return Data == null ? "" : Data.GetString("vc_hutToken", ""); } }
        /// <summary>
        /// Counts as 1 when Tribes.Of returns no tribe, so yield and capacity scale from a single
        /// member.
        /// </summary>
        internal int Members() { var tribe = Tribes.Of(Claimant); return tribe == null ? 1 : tribe.members.Count; }
        /// <summary>
        /// Reads the private day length by reflection and falls back to 1800 when the environment
        /// manager or field is missing; Tick divides server time by it, e.g. 5400 s / 1800 = day 3.
        /// </summary>
        internal double DaySeconds() {
            var field = AccessTools.Field(typeof(EnvMan), "m_dayLengthSec");
            var value = EnvMan.instance == null || field == null ? null : field.GetValue(EnvMan.instance);
            return value == null ? 1800.0 : System.Convert.ToDouble(value);
        }

        /// <summary>
        /// Gate for every player action. Order matters: distance (4 units), claim, ward access,
        /// then ownership, so nothing is written unless all pass. The default message also covers a
        /// dead player or missing data.
        /// </summary>
        internal bool Acquire(Player player, out string result) {
            result = "Move closer to the hut.";
            if (player == null || player.IsDead() || Data == null ||
                Vector3.Distance(player.transform.position, transform.position) > 4f) return false;
            if (!VillagerClaim.Allows(Claimant, player.GetPlayerID())) { result = "This hut belongs to another player or tribe."; return false; }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) { result = "This area is protected."; return false; }
            if (!View.IsOwner()) View.ClaimOwnership();
            // Checked again after claiming because ownership may not be granted at once; the
            // writes below are done only by the owner.
            if (!View.IsOwner()) { result = "Ownership pending; try again."; return false; }
            if (Claimant == 0L) Data.Set("vc_hutClaimant", player.GetPlayerID());
            // Claimant and token are set only when empty, so later acquisitions by allowed players
            // keep them; workers copy this token in Assign.
            if (Token == "") Data.Set("vc_hutToken", System.Guid.NewGuid().ToString("N"));
            result = ""; return true;
        }
        /// <summary>
        /// Shows the Acquire refusal as a notice, otherwise opens the hut menu.
        /// </summary>
        internal void Open(Player player) {
            string reason;
            if (!Acquire(player, out reason)) VillagerInventory.Notice(reason);
            else CommandMenu.Instance.OpenHut(this);
        }
        /// <summary>
        /// Resolves the worker in slot 0 or 1. A loaded villager whose own token matches the slot's
        /// stored token wins; next the stored ZDOID if the slot has no token or that object's token
        /// still matches; last a scan of all settlement objects for the token. Returns ZDOID.None
        /// when nothing matches.
        /// </summary>
        internal ZDOID Slot(int slot) {
            if (Data == null) return ZDOID.None;
            var directToken = Data.GetString("vc_hutWorkerToken" + slot, "");
            if (directToken != "") foreach (var villager in Plugin.Instance.villagers)
                if (villager != null && villager.View.GetZDO() != null && villager.View.GetZDO().GetString("vc_gatherWorkerToken", "") == directToken)
                    return villager.View.GetZDO().m_uid;
            var uid = Data.GetZDOID("vc_hutWorker" + slot);
            var saved = ZDOMan.instance.GetZDO(uid);
            // With no stored token the saved ZDOID is returned unchecked, which is ZDOID.None for
            // an empty slot.
            if (directToken == "" || (saved != null && saved.GetString("vc_gatherWorkerToken", "") == directToken)) return uid;
            foreach (var candidate in Settlement.World()) if (candidate.GetString("vc_gatherWorkerToken", "") == directToken) {
                // Only the owner persists the corrected ZDOID; other machines still return it for
                // this call.
                if (View.IsOwner()) Data.Set("vc_hutWorker" + slot, candidate.m_uid); return candidate.m_uid;
            }
            return ZDOID.None;
        }
        /// <summary>
        /// Sums stack sizes, not slots, so capacity limits the number of items.
        /// </summary>
        internal int Stock() {
            var count = 0;
            if (Storage.GetInventory() != null) foreach (var item in Storage.GetInventory().GetAllItems()) count += item.m_stack;
            return count;
        }
        /// <summary>
        /// Sample mode yields the single sample key; biome mode yields the keys from
        /// GathererRules.Biome for the hut's position. Keys without an item prefab are dropped, so
        /// the pool can be empty.
        /// </summary>
        internal List<string> Pool() {
            var pool = new List<string>();
            var biomeKeys = Sample == "" ? GathererRules.Biome(WorldGenerator.instance.GetBiome(transform.position)) : new[] { Sample };
            foreach (var key in biomeKeys)
                if (ObjectDB.instance.GetItemPrefab(key) != null) pool.Add(key);
            return pool;
        }
        /// <summary>
        /// An empty sample switches to biome mode at no cost. A non-empty one must be listed in
        /// GathererRules.Samples and costs one matching item from the player. Reselecting the
        /// active mode returns true without consuming anything.
        /// </summary>
        internal bool SelectMode(Player player, string sample, out string result) {
            if (!Acquire(player, out result)) return false;
            if (sample != "" && System.Array.IndexOf(GathererRules.Samples, sample) < 0) {
                result = "Choose a supported wild resource that cannot be cultivated.";
                return false;
            }
            if (Sample == sample) { result = "That gathering mode is already active."; return true; }
            if (sample != "") {
                var prefab = ObjectDB.instance.GetItemPrefab(sample);
                if (prefab == null) { result = "Resource unavailable."; return false; }
                var name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // The sample is counted and removed by the item's shared name.
                if (player.GetInventory().CountItems(name, -1, true) < 1) { result = "Bring one " + Label(sample) + " as the sample."; return false; }
                player.GetInventory().RemoveItem(name, 1, -1, true);
            }
            Data.Set("vc_hutSample", sample);
            // Progress and cursor are reset so rotation starts from the first entry of the new
            // pool.
            Data.Set("vc_hutProgress", 0f);
            Data.Set("vc_hutCursor", 0);
            result = sample == "" ? "Gathering local biome resources." : "One sample consumed; gathering " + Label(sample) + ".";
            return true;
        }
        /// <summary>
        /// Localized display name of an item key, or the raw key when no prefab exists.
        /// </summary>
        internal static string Label(string key) {
            var prefab = ObjectDB.instance.GetItemPrefab(key);
            return prefab == null ? key : Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }
        /// <summary>
        /// Validates all haulers before writing any job data: one or two distinct workers, each
        /// alive, controllable, of class "haul" and within 60 units. Slot order follows list order.
        /// </summary>
        internal bool Assign(Player player, List<Villager> workers, out string result) {
            if (!Acquire(player, out result)) return false;
            // For example [a, a] is rejected as a duplicate pair.
            if (workers == null || workers.Count < 1 || workers.Count > 2 ||
                workers.Count == 2 && workers[0] == workers[1]) {
                result = "Select one or two different haulers."; return false;
            }
            foreach (var worker in workers) {
                if (worker == null || worker.Human.IsDead() || !worker.CanControl || VillagerClasses.Get(worker) != "haul" ||
                    Vector3.Distance(worker.transform.position, transform.position) > 60f) {
                    result = "Choose one or two living haulers you or your tribe own within 60 metres."; return false;
                }
            }
            // Ownership of every worker is taken before Release, so a pending claim returns
            // without clearing the current assignment.
            foreach (var worker in workers) {
                if (!worker.View.IsOwner()) worker.View.ClaimOwnership();
                if (!worker.View.IsOwner()) { result = "Worker ownership pending; try again."; return false; }
            }
            // Puts previous haulers back in guard mode and clears both slots, so slot 1 is empty
            // when only one worker is assigned now.
            Release();
            for (var slot = 0; slot < workers.Count; slot++) {
                var worker = workers[slot];
                worker.SetMode("gather");
                worker.collect = false;
                var saved = worker.View.GetZDO();
                // An existing worker token is kept, so the worker's identity stays the same across
                // reassignments; the slot token is copied from it.
                if (saved.GetString("vc_gatherWorkerToken", "") == "") saved.Set("vc_gatherWorkerToken", System.Guid.NewGuid().ToString("N"));
                saved.Set(JobKey, Data.m_uid);
                saved.Set(TokenKey, Token);
                Data.Set("vc_hutWorker" + slot, saved.m_uid);
                Data.Set("vc_hutWorkerToken" + slot, saved.GetString("vc_gatherWorkerToken", ""));
                worker.SaveNow();
            }
            Data.Set("vc_hutProgress", 0f);
            // The message uses the number of workers just assigned, not EligibleWorkers.
            result = workers.Count + " hauler(s) assigned · " + GathererRules.MorningYield(Members(), workers.Count) + " items each morning.";
            return true;
        }
        /// <summary>
        /// Owner-only. Finds every object carrying this hut's token through ZDOMan's private object
        /// table. It falls back to the two slots when that table can't be read or the token is
        /// empty. Each one is unlinked and set to guard mode; a live villager is updated only if
        /// this machine owns it.
        /// </summary>
        internal void Release() {
            if (Data == null || !View.IsOwner()) return;
            var field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            var objects = field == null ? null : field.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            var releasing = new List<ZDO>();
            if (objects != null && Token != "") {
                foreach (var saved in objects.Values) if (saved.GetString(TokenKey, "") == Token) releasing.Add(saved);
            }
            else for (var slot = 0; slot < 2; slot++) {
                var saved = ZDOMan.instance.GetZDO(Slot(slot));
                if (saved != null) releasing.Add(saved);
            }
            foreach (var saved in releasing) {
                saved.Set(JobKey, ZDOID.None);
                saved.Set(TokenKey, "");
                saved.Set("vc_mode", "guard");
                var instance = ZNetScene.instance.FindInstance(saved.m_uid);
                var villager = instance == null ? null : instance.GetComponent<Villager>();
                if (villager != null && villager.View.IsOwner()) { villager.SetMode("guard"); villager.SaveNow(); }
            }
            // Both slots are always cleared, whatever was found above.
            for (var slot = 0; slot < 2; slot++) { Data.Set("vc_hutWorker" + slot, ZDOID.None); Data.Set("vc_hutWorkerToken" + slot, ""); }
            Data.Set("vc_hutProgress", 0f);
        }
        /// <summary>
        /// Returns 0 at night. Otherwise it counts slots whose worker carries this token, is not
        /// paused, is in gather mode with class "haul", is claim-compatible, is loaded and alive,
        /// and stands within 6 units of WorkPoint. The production path uses EligibleWorkers
        /// instead.
        /// </summary>
        internal int Working() {
            var count = 0;
            if (Settlement.Night) return 0;
            if (Data == null) return count;
            for (var slot = 0; slot < 2; slot++) {
                var saved = ZDOMan.instance.GetZDO(Slot(slot));
                if (saved == null || Token == "" || saved.GetString(TokenKey, "") != Token || Settlement.Paused(saved) ||
                    saved.GetString("vc_mode", "") != "gather" || saved.GetString("vc_class", "") != "haul" ||
                    !VillagerClaim.Allows(saved.GetLong("vc_claimant", 0L), Claimant)) continue;
                var instance = ZNetScene.instance.FindInstance(saved.m_uid);
                var villager = instance == null ? null : instance.GetComponent<Villager>();
                if (villager != null && !villager.Human.IsDead() && Vector3.Distance(villager.transform.position, WorkPoint) < 6f) count++;
            }
            return count;
        }
        /// <summary>
        /// Like Working but with no night or distance condition, so sleeping haulers still count.
        /// It also excludes workers flagged with a missing anchor, dead ones (health of 0 or less
        /// when not loaded) and those for whom Settlement.Find returns null.
        /// </summary>
        internal int EligibleWorkers() {
            var count = 0;
            if (Data == null || Token == "") return 0;
            for (var slot = 0; slot < 2; slot++) {
                var saved = ZDOMan.instance.GetZDO(Slot(slot));
                if (saved == null || saved.GetString(TokenKey, "") != Token ||
                    saved.GetString("vc_mode", "") != "gather" || saved.GetString("vc_class", "") != "haul" ||
                    saved.GetBool("vc_anchorMissing", false) || !VillagerClaim.Allows(saved.GetLong("vc_claimant", 0L), Claimant)) continue;
                var instance = ZNetScene.instance.FindInstance(saved.m_uid);
                var villager = instance == null ? null : instance.GetComponent<Villager>();
                if ((villager == null ? saved.GetFloat("health", 0f) <= 0f : villager.Human.IsDead()) ||
                    Settlement.Find(saved.GetLong("vc_claimant", 0L), saved.GetPosition(), saved.GetString("vc_settlement", "")) == null) continue;
                count++;
            }
            return count;
        }
        /// <summary>
        /// Pays the morning for one day number. The paid marker is written before production, so a
        /// repeat call with the same or an earlier day pays nothing, even if the pool is empty or
        /// nothing fits.
        /// </summary>
        internal void ProduceMorning(int day) {
            if (Data == null || !View.IsOwner() || Storage.GetInventory() == null || Data.GetInt("vc_hutPaidMorning", int.MinValue) >= day) return;
            Data.Set("vc_hutPaidMorning", day);
            var pool = Pool();
            if (pool.Count == 0) return;
            var capacity = GathererRules.Capacity(Members());
            var yield = GathererRules.MorningYield(Members(), EligibleWorkers());
            var produced = 0;
            // Each iteration adds one item and stops at the yield, at capacity or at inventory
            // refusal, e.g. stock 16, capacity 18, yield 6 adds two items.
            for (var n = 0; n < yield && Stock() < capacity; n++) {
                // Abs and modulo keep the stored cursor in range if the pool shrank, e.g. cursor 3
                // with a 2-entry pool picks entry 1.
                var cursor = System.Math.Abs(Data.GetInt("vc_hutCursor", 0) % pool.Count);
                var prefab = ObjectDB.instance.GetItemPrefab(pool[cursor]);
                // If the item fails to fit, the batch ends without advancing the cursor, so the
                // same resource comes first next morning.
                if (!Storage.GetInventory().CanAddItem(prefab, 1) || !Storage.GetInventory().AddItem(prefab, 1)) {
                    break;
                }
                Data.Set("vc_hutCursor", (cursor + 1) % pool.Count);
                produced++;
            }
            if (produced > 0) Plugin.Instance.Log("GATHERER MORNING day=" + day + " output=" + produced + " workers=" + EligibleWorkers() + " stock=" + Stock());
        }
        /// <summary>
        /// The first call only records the phase; after that, production runs only on a
        /// night-to-day transition, with the current day number.
        /// </summary>
        internal void ObserveClock(int day, bool night) {
            if (!clockReady) { clockReady = true; wasNight = night; return; }
            if (wasNight && !night) ProduceMorning(day);
            wasNight = night;
        }
        /// <summary>
        /// The day number is floor(server seconds / day length); dt is unused.
        /// </summary>
        internal void Tick(double dt) { ObserveClock((int)System.Math.Floor(ZNet.instance.GetTimeSeconds() / DaySeconds()), Settlement.Night); }
        void Update() {
            // Non-owners clear clockReady, so after ownership changes the first observation is a
            // baseline, not a transition.
            if (Data == null || !View.IsOwner()) { clockReady = false; return; }
            if (Time.time < nextTick) return;
            nextTick = Time.time + 1f;
            Tick(0.0);
        }
        /// <summary>
        /// Builds the menu text. The hauler count and yield use EligibleWorkers, and the capacity
        /// uses tribe size.
        /// </summary>
        internal string Status() {
            var pool = Pool();
            var resource = pool.Count == 0 ? "No supported forage in this biome; supply a sample." :
                string.Join(", ", pool.ConvertAll(Label).ToArray());
            var eligible = EligibleWorkers();
            return eligible + "/2 haulers assigned · " + GathererRules.MorningYield(Members(), eligible) + " items each morning\n" +
                (Sample == "" ? "Biome mode: " : "Sample mode: ") + resource + "\nOutput " + Stock() + "/" + GathererRules.Capacity(Members()) +
                " · Sleep preserves yield; no offline catch-up";
        }
        /// <summary>
        /// The flag makes the HutInteract prefix pass through to the container; finally resets it
        /// even if Interact throws.
        /// </summary>
        internal void Collect(Player player) {
            string reason;
            if (!Acquire(player, out reason)) { VillagerInventory.Notice(reason); return; }
            OpeningStorage = true;
            try { Storage.Interact(player, false, false); }
            finally { OpeningStorage = false; }
        }

        /// <summary>
        /// Returns false when the hut job does not drive this worker (not the owner, not in gather
        /// mode, persistence not ready), and true when it handled the frame. Combat and follow
        /// targets are cleared each call so the AI does not wander off.
        /// </summary>
        internal static bool WorkerTick(Villager worker, float dt) {
            if (worker == null || !worker.View.IsOwner() || worker.View.GetZDO().GetString("vc_mode", "") != "gather") return false;
            var persistence = worker.GetComponent<VillagerPersistence>();
            if (persistence != null && !persistence.Ready) return false;
            var token = worker.View.GetZDO().GetString(TokenKey, "");
            // A gathering worker with no hut token reverts to guard mode.
            if (token == "") { worker.SetMode("guard"); return true; }
            var hut = Loaded.Find(h => h != null && h.Token == token);
            var monster = worker.GetComponent<MonsterAI>();
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(monster, null);
            monster.SetFollowTarget(null);
            if (hut == null) { worker.Human.SetMoveDir(Vector3.zero); return true; }
            // A destroyed hut, or one whose slots no longer resolve to this worker, sends the
            // worker back to guard mode.
            if (hut.Data.GetBool("vc_hutDestroyed", false) || hut.Slot(0) != worker.View.GetZDO().m_uid && hut.Slot(1) != worker.View.GetZDO().m_uid) {
                worker.SetMode("guard"); return true;
            }
            var point = hut.WorkPoint;
            var side = hut.Slot(0) == worker.View.GetZDO().m_uid ? 0 : 1;
            // Slot 0 stands 1.5 units to the hut's left and slot 1 to its right, so two haulers
            // don't share a spot.
            point += hut.transform.right * (side == 0 ? -1.5f : 1.5f);
            // Within 1.4 units the worker stops; otherwise it walks by calling BaseAI.MoveTo
            // through reflection.
            if (Vector3.Distance(worker.transform.position, point) < 1.4f) worker.Human.SetMoveDir(Vector3.zero);
            else {
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }).Invoke(monster, new object[] { dt, point, 1f, false });
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    static class HutInteract {
        /// <summary>
        /// Replaces container interaction for huts unless Collect is opening storage. The result is
        /// true only for a non-hold use by the local player, and returning false skips the original
        /// method.
        /// </summary>
        static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result) {
            var job = __instance.GetComponent<GathererHutJob>();
            if (job == null || job.OpeningStorage) return true;
            __result = !hold && character == Player.m_localPlayer;
            if (__result) job.Open(Player.m_localPlayer);
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    static class HutHover {
        /// <summary>
        /// Hut containers show fixed hover text instead of the container's own.
        /// </summary>
        static bool Prefix(Container __instance, ref string __result) {
            if (__instance.GetComponent<GathererHutJob>() == null) return true;
            __result = "Gatherer's Hut\n<color=yellow>[E]</color> Workers, gathering and output";
            return false;
        }
    }
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    static class HutDestroy {
        /// <summary>
        /// Marks the hut destroyed before Release, so WorkerTick returns its workers to guard mode;
        /// Release itself only acts on the owner.
        /// </summary>
        static void Prefix(WearNTear __instance) {
            var job = __instance.GetComponent<GathererHutJob>();
            if (job == null || job.Data == null) return;
            job.Data.Set("vc_hutDestroyed", true);
            job.Release();
        }
    }
    [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
    static class HutPeerDestroy {
        /// <summary>
        /// Same handling when the hut's data object is destroyed and the hut is loaded on this
        /// machine.
        /// </summary>
        static void Prefix(ZNetScene __instance, ZDO zdo) {
            var instance = __instance.FindInstance(zdo);
            var job = instance == null ? null : instance.GetComponent<GathererHutJob>();
            if (job == null) return;
            job.Data.Set("vc_hutDestroyed", true);
            job.Release();
        }
    }

    public sealed class GathererProductionTest : MonoBehaviour {
        /// <summary>
        /// A failed check throws to abort the current phase; passed checks are logged.
        /// </summary>
        void Check(bool value, string name) { if (!value) throw new System.Exception(name); Plugin.Instance.Log("MORNING TEST check " + name); }
        void Clear(GathererHutJob hut) { hut.Storage.GetInventory().RemoveAll(); }
        System.Collections.IEnumerator Start() {
            while (Player.m_localPlayer == null || DevBuilder.Table == null) yield return null;
            // Runs only in the "VillagerFlatTest" world, after the local player and
            // DevBuilder.Table exist.
            if (ZNet.instance.GetWorldName() != "VillagerFlatTest") yield break;
            yield return new WaitForSeconds(6f);
            // Sets the config entry to false and saves it, so the checks run once.
            Plugin.Instance.Config.Bind("Diagnostics", "TestGathererProduction", false, "One-time gatherer production checks in VillagerFlatTest.").Value = false;
            Plugin.Instance.Config.Save();
            var player = Player.m_localPlayer;
            var originalPosition = player.transform.position;
            GameObject hutObject = null;
            var workers = new List<Villager>();
            var failed = false;
            // The debug time settings are saved here and restored at the end, while time is held
            // at 0.5 for the checks.
            var lockedDay = EnvMan.instance.m_debugTimeOfDay;
            var lockedTime = EnvMan.instance.m_debugTime;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            try {
                var anchor = new Vector3(-274f, 37.65f, -77f);
                hutObject = Object.Instantiate(ZNetScene.instance.GetPrefab("VC_GathererHut"), anchor, Quaternion.identity);
                var hut = hutObject.GetComponent<GathererHutJob>();
                // The player is placed 3 units from the hut, inside Acquire's 4-unit range.
                var playerSpot = anchor + new Vector3(0f, 0.2f, 3f);
                player.transform.position = playerSpot;
                player.GetComponent<Rigidbody>().position = playerSpot;
                string reason;
                Check(hut.Acquire(player, out reason), "temporary hut ownership");
                for (var i = 0; i < 2; i++) {
                    workers.Add(Plugin.Instance.SpawnAt(hut.WorkPoint + new Vector3(i * 2f, 0f, 0f), "morning test"));
                }
            } catch (System.Exception e) { Plugin.Instance.Log("MORNING TEST ERROR setup " + e); failed = true; }
            yield return new WaitForSeconds(4f);
            if (!failed) {
                try {
                    var hut = hutObject.GetComponent<GathererHutJob>();
                    string reason;
                    foreach (var worker in workers) {
                        Check(worker.TryClaim(player), "worker claim");
                        Check(VillagerClasses.Set(worker, "haul"), "hauler class");
                    }
                    var playerSpot = hut.transform.position + new Vector3(0f, 0.2f, 3f);
                    player.transform.position = playerSpot;
                    player.GetComponent<Rigidbody>().position = playerSpot;
                    Check(hut.Assign(player, new List<Villager> { workers[0] }, out reason), "one-hauler assignment: " + reason);
                    // Negative day numbers lie above the int.MinValue default of the marker, so
                    // each new value is a fresh morning; repeating -100 tests the marker.
                    hut.ProduceMorning(-100);
                    Check(hut.Stock() == 3, "one hauler produces half daily yield");
                    hut.ProduceMorning(-100);
                    Check(hut.Stock() == 3, "same morning never pays twice");
                    Check(hut.Assign(player, workers, out reason), "two-hauler assignment");
                    hut.ProduceMorning(-99);
                    Check(hut.Stock() == 9, "two haulers produce full daily yield");
                    hut.ProduceMorning(-98); hut.ProduceMorning(-97);
                    Check(hut.Stock() == 18, "three-day storage cap");
                    hut.ProduceMorning(-96);
                    Check(hut.Stock() == 18, "full storage cannot overflow");
                    Clear(hut);
                    // After Release the marker is at -95, so reassigning and paying -95 again must
                    // add nothing.
                    hut.Release(); hut.ProduceMorning(-95);
                    Check(hut.Stock() == 0, "zero workers produce nothing");
                    hut.Assign(player, new List<Villager> { workers[0] }, out reason); hut.ProduceMorning(-95);
                    Check(hut.Stock() == 0, "assignment cannot repeat a processed morning");
                    hut.ProduceMorning(-94);
                    Check(hut.Stock() == 3, "next morning with one worker");
                    // Follow mode fails the gather-mode test in EligibleWorkers, so -93 adds
                    // nothing.
                    workers[0].SetMode("follow"); hut.ProduceMorning(-93);
                    Check(hut.Stock() == 3, "reassigned worker excluded");
                    Check(GathererRules.MorningYield(1, 1) == 3 && GathererRules.MorningYield(2, 1) == 4 &&
                        GathererRules.MorningYield(3, 1) == 5 && GathererRules.MorningYield(4, 1) == 6 &&
                        GathererRules.MorningYield(4, 2) == 12, "half yield retains tribe scaling");
                    hut.Assign(player, workers, out reason);
                    // With both anchors flagged missing, stock must stay at the 3 left from -94.
                    workers[0].View.GetZDO().Set("vc_anchorMissing", true);
                    workers[1].View.GetZDO().Set("vc_anchorMissing", true);
                    hut.ProduceMorning(-92);
                    Check(hut.Stock() == 3, "missing anchor blocks output");
                    foreach (var worker in workers) worker.View.GetZDO().Set("vc_anchorMissing", false);
                    Clear(hut);
                    // Moves debug time to 0, which the next phase expects to be night; production
                    // must then come only from the Update clock.
                    EnvMan.instance.m_debugTime = 0f;
                } catch (System.Exception e) { Plugin.Instance.Log("MORNING TEST ERROR " + e); failed = true; }
            }
            yield return new WaitForSeconds(16f);
            if (!failed) {
                try {
                    var hut = hutObject.GetComponent<GathererHutJob>();
                    Check(Settlement.Night && hut.Stock() == 0 && hut.Working() == 0 && hut.EligibleWorkers() == 2,
                        "night sleep preserves assigned production without overnight output");
                    // Returning to 0.5 gives the Update polling a night-to-day edge, which should
                    // pay one batch of 6.
                    EnvMan.instance.m_debugTime = 0.5f;
                } catch (System.Exception e) { Plugin.Instance.Log("MORNING TEST ERROR night " + e); failed = true; }
            }
            yield return new WaitForSeconds(5f);
            if (!failed) {
                try {
                    var hut = hutObject.GetComponent<GathererHutJob>();
                    Check(!Settlement.Night && hut.Stock() == 6,
                        "native dawn delivers full batch despite sleep");
                    var paid = hut.Data.GetInt("vc_hutPaidMorning", int.MinValue);
                    // Calling again with the stored day proves the persisted marker blocks a
                    // repeat.
                    hut.ProduceMorning(paid);
                    Check(hut.Stock() == 6, "saved paid-morning marker prevents repeated output");
                    Plugin.Instance.Log("MORNING TEST PASS one/two/zero workers, half tribe-scaled yield, cap, reassignment, missing anchor, native night-to-dawn batch, sleep preserves yield and persisted daily duplicate protection");
                } catch (System.Exception e) { Plugin.Instance.Log("MORNING TEST ERROR dawn " + e); }
            }
            // Cleanup and restoring the player and time run whether or not a phase failed.
            foreach (var worker in workers) if (worker != null) ZNetScene.instance.Destroy(worker.gameObject);
            if (hutObject != null) ZNetScene.instance.Destroy(hutObject);
            player.transform.position = originalPosition;
            player.GetComponent<Rigidbody>().position = originalPosition;
            EnvMan.instance.m_debugTimeOfDay = lockedDay;
            EnvMan.instance.m_debugTime = lockedTime;
        }
    }
}
