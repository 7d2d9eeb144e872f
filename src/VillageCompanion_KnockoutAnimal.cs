/*
 * Lets a player knock out a wild tameable animal with marked arrow hits, keep it asleep and
 * protected for that player, feed it until it tames, or drag it on a rope. Knockout writes the
 * owner, a protection flag and a wake-up time into the networked ZDO, and the other state
 * (Sleeping, food count, drag holder) is read back from those keys so every client sees the same
 * state. The ZDO owner drives the AI sleep, moves the dragged body in FixedUpdate and wakes the
 * animal when the timer lapses, while every client draws the label, rope and sideways pose
 * locally. Harmony patches turn marked hits into knockouts, keep villagers and protected animals
 * from fighting, freeze the AI, stop natural taming and despawning, and route hover and
 * interaction here.
 */
using HarmonyLib;
using UnityEngine;
namespace VillageCompanion
{
    // Owner-controlled, reversible anesthesia. The animal is a grounded ghost while
    // dragging so it has no collision or gravity.
    public sealed class KnockoutAnimal : MonoBehaviour
    {
        /// <summary>
        /// Character and network view of the same object, cached in Awake.
        /// </summary>
        internal Character Animal;
        internal ZNetView View;
        MonsterAI ai;
        Tameable tameable;
        LineRenderer rope;
        Material ropeMaterial;
        TextMesh sleepLabel;
        Transform sleepingVisual;
        /// <summary>
        /// Local transform and animator speed of the visual, saved before posing so RestorePose can
        /// put them back.
        /// </summary>
        Vector3 visualPosition;
        Quaternion visualRotation;
        Animator visualAnimator;
        float animatorSpeed;
        /// <summary>
        /// True while the visual is rolled and frozen; guards RestorePose so it only undoes a pose
        /// that was applied.
        /// </summary>
        bool posed;
        Rigidbody dragBody;
        /// <summary>
        /// Whether ghost physics is applied now, plus the rigidbody flags it replaced, restored
        /// when dragging ends.
        /// </summary>
        bool ghostDragging;
        bool previousCollisions;
        bool previousGravity;

        /// <summary>
        /// Null when there is no view or ZDO; every state property and action checks this first.
        /// </summary>
        internal ZDO Data => View == null ? null : View.GetZDO();
        internal bool Protected => Data != null && Data.GetBool("vc_tameProtected") && !Animal.IsTamed();
        /// <summary>
        /// vc_koUntil is in milliseconds of server time: knocked out at 100.5 s for 30 s stores
        /// 130500. Sleeping also requires Protected, so clearing protection wakes the animal at
        /// once.
        /// </summary>
        internal bool Sleeping => Protected && Data.GetLong("vc_koUntil") > (long)(ZNet.instance.GetTimeSeconds() * 1000);
        internal static KnockoutAnimal For(Character animal)
        {
            // Only tameable animals with MonsterAI that are not villagers get the component; an
            // existing one is reused so repeated calls never stack components.
            if (animal == null || animal.GetComponent<Tameable>() == null || animal.GetComponent<MonsterAI>() == null || animal.GetComponent<Villager>() != null) return null;
            var value = animal.GetComponent<KnockoutAnimal>();
            return value == null ? animal.gameObject.AddComponent<KnockoutAnimal>() : value;
        }
        internal static bool IsProtected(Character animal)
        {
            var view = animal == null ? null : animal.GetComponent<ZNetView>();
            // Static form of Protected that needs no component, used by the patches on any
            // character.
            return animal != null && !animal.IsTamed() && view != null && view.GetZDO() != null && view.GetZDO().GetBool("vc_tameProtected");
        }
        void Awake() { Animal = GetComponent<Character>(); View = GetComponent<ZNetView>(); ai = GetComponent<MonsterAI>(); tameable = GetComponent<Tameable>(); }
        internal bool Knockout(Character attacker)
        {
            // Only the ZDO owner writes the knockout, and tamed or dead animals refuse it.
            if (Data == null || !View.IsOwner() || Animal.IsTamed() || Animal.IsDead()) return false;
            var player = attacker as Player; var claim = attacker == null ? null : attacker.GetComponent<VillagerClaim>();
            // The owner id comes from a player attacker or from the claimant on an attacker's
            // VillagerClaim; anything else gives 0 and is refused.
            long owner = player != null ? player.GetPlayerID() : claim == null ? 0 : claim.Claimant;
            // Another owner's protected animal cannot be taken over; the same owner hitting again
            // just extends the timer.
            if (owner == 0 || (Protected && Data.GetLong("vc_tameOwner") != owner)) return false;
            Data.Set("vc_tameOwner", owner); Data.Set("vc_tameProtected", true);
            // Sleep lasts at least 30 s: a setting of 20 at server time 100 s stores 130000.
            Data.Set("vc_koUntil", (long)((ZNet.instance.GetTimeSeconds() + System.Math.Max(30f, Plugin.Instance.KnockoutSeconds.Value)) * 1000));
            ApplySleep(true);
            Plugin.Instance.Log("KNOCKOUT animal=" + Animal.m_name + " owner=" + owner + " health=" + Animal.GetHealth());
            return true;
        }
        void ApplySleep(bool value)
        {
            // On waking, drag physics and the pose are undone before the AI is woken.
            if (!value) { SetDragPhysics(false); RestorePose(); }
            // Sleep and Wakeup are reached by reflection, and only when the AI flag differs.
            if (ai.m_sleeping != value) AccessTools.Method(typeof(MonsterAI), value ? "Sleep" : "Wakeup").Invoke(ai, null);
            // Falling asleep also clears the move direction, the current target and the alerted
            // state.
            if (value) { Animal.SetMoveDir(Vector3.zero); AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, null); AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(ai, new object[] { false }); }
            ai.m_sleeping = value;
            var animation = GetComponent<ZSyncAnimation>();
            if (animation != null) animation.SetBool("sleeping", value);
            // vc_koVisual marks that sleep was applied, so the owner's Update can tell when an
            // expired timer still needs a wake.
            if (View.IsOwner() && Data != null) Data.Set("vc_koVisual", value);
        }
        bool Control(Player player)
        {
            // Control requires a living player who owns the protection and stands within 8 m.
            if (player == null || player.IsDead() || !Protected || Data.GetLong("vc_tameOwner") != player.GetPlayerID() || Vector3.Distance(player.transform.position, transform.position) > 8f) return false;
            // Respect ward access at the animal's position.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, true)) return false;
            // Ownership is claimed so later ZDO writes stick; if it is not yet granted this
            // returns false and the action waits.
            if (!View.IsOwner()) View.ClaimOwnership();
            return View.IsOwner();
        }
        /// <summary>
        /// Wolves need 5 feeds, lox 8, every other animal 3.
        /// </summary>
        internal int RequiredFood => Animal.m_name == "$enemy_wolf" ? 5 : Animal.m_name == "$enemy_lox" ? 8 : 3;
        internal bool Feed(Player player, ItemDrop.ItemData item)
        {
            if (!Control(player) || !Sleeping) return false;
            double now = ZNet.instance.GetTimeSeconds();
            // vc_koFeedAt holds the end of the feed cooldown in milliseconds.
            if (Data.GetLong("vc_koFeedAt") > (long)(now * 1000)) { VillagerInventory.Notice("Wait a moment before feeding again."); return false; }
            // The item must still be in the inventory and pass the AI's own CanConsume check.
            if (item == null || !player.GetInventory().ContainsItem(item) || !(bool)AccessTools.Method(typeof(MonsterAI), "CanConsume").Invoke(ai, new object[] { item }))
            { VillagerInventory.Notice("This animal needs food from its normal diet."); return false; }
            player.GetInventory().RemoveItem(item, 1);
            int count = Data.GetInt("vc_koFood") + 1; Data.Set("vc_koFood", count);
            // The cooldown is at least 1 s whatever the setting.
            Data.Set("vc_koFeedAt", (long)((now + System.Math.Max(1f, Plugin.Instance.KnockoutFeedSeconds.Value)) * 1000));
            Plugin.Instance.Log("KNOCKOUT FEED animal=" + Animal.m_name + " progress=" + count + "/" + RequiredFood);
            // With RequiredFood 3, the third accepted feed tames the animal.
            if (count >= RequiredFood)
            {
                AccessTools.Method(typeof(Tameable), "Tame").Invoke(tameable, null);
                // Taming clears protection, the timer and the drag holder, then wakes the animal.
                Data.Set("vc_tameProtected", false); Data.Set("vc_koUntil", 0L); Data.Set("vc_koDrag", 0L); ApplySleep(false);
                Plugin.Instance.Log("KNOCKOUT TAMED animal=" + Animal.m_name);
            }
            return true;
        }
        internal bool ToggleDrag(Player player)
        {
            if (!Control(player) || !Sleeping) return false;
            // A rope held by another player cannot be taken or released.
            long current = Data.GetLong("vc_koDrag"); if (current != 0 && current != player.GetPlayerID()) return false;
            // Physics is switched here for immediate effect; Update and FixedUpdate keep it in
            // sync afterwards.
            Data.Set("vc_koDrag", current == 0 ? player.GetPlayerID() : 0L); SetDragPhysics(current == 0);
            Plugin.Instance.Log("KNOCKOUT DRAG attached=" + (current == 0) + " animal=" + Animal.m_name); return true;
        }
        internal bool Cancel(Player player)
        { if (!Control(player)) return false; Data.Set("vc_tameProtected", false); Data.Set("vc_koUntil", 0L); Data.Set("vc_koDrag", 0L); Data.Set("vc_koFood", 0); ApplySleep(false); return true; }
        internal string Hover()
        {
            // Remaining seconds round up: until 130000 at time 127.2 s shows 3s.
            string state = Sleeping ? "Asleep · " + System.Math.Ceiling(Data.GetLong("vc_koUntil") / 1000.0 - ZNet.instance.GetTimeSeconds()) + "s" : "Awake · protected for taming";
            return Animal.GetHoverName() + "\n" + state + " · Food " + Data.GetInt("vc_koFood") + "/" + RequiredFood + "\n[E] " + (Data.GetLong("vc_koDrag") == 0 ? "Attach drag rope" : "Release rope") + "   [Shift+E] Feed\n[Alt+E] Cancel taming protection";
        }
        void Update()
        {
            // Without data, or once dead, local drag and pose changes are undone and nothing else
            // runs.
            if (Data == null || Animal == null || Animal.IsDead()) { SetDragPhysics(false); RestorePose(); return; }
            bool sleeping = Sleeping;
            // The label is created once, lazily, as a child of the animal.
            if (sleeping && sleepLabel == null) { var label = new GameObject("Knockout sleep indicator"); label.transform.SetParent(transform, false); sleepLabel = label.AddComponent<TextMesh>(); sleepLabel.text = "Z z z"; sleepLabel.anchor = TextAnchor.MiddleCenter; sleepLabel.alignment = TextAlignment.Center; sleepLabel.fontSize = 48; sleepLabel.characterSize = 0.045f; sleepLabel.color = new Color(0.8f, 0.92f, 1f); }
            if (sleepLabel != null)
            {
                sleepLabel.gameObject.SetActive(sleeping);
                // The label bobs 0.08 above and below a point 0.35 over the head.
                sleepLabel.transform.position = Animal.GetTopPoint() + Vector3.up * (0.35f + Mathf.Sin(Time.time * 2) * .08f);
                // Copying the camera rotation keeps the text facing the viewer.
                if (Camera.main != null) sleepLabel.transform.rotation = Camera.main.transform.rotation;
            }
            // The owner reapplies sleep every frame while asleep; after expiry a true vc_koVisual
            // triggers one wake and rope release, and ApplySleep(false) clears the flag so it runs
            // once.
            if (View.IsOwner()) { if (sleeping) ApplySleep(true); else if (Data.GetBool("vc_koVisual")) { Data.Set("vc_koDrag", 0L); ApplySleep(false); } }
            long holderID = Data.GetLong("vc_koDrag"); Player holder = null;
            // A holder counts only while the animal sleeps and the player is present and alive.
            if (sleeping && holderID != 0) foreach (var p in Player.GetAllPlayers()) if (p.GetPlayerID() == holderID && !p.IsDead()) { holder = p; break; }
            // Every client switches ghost physics from the shared drag id, not only the owner.
            SetDragPhysics(holder != null);
            if (rope != null) rope.enabled = holder != null;
            if (holder == null) return;
            // The rope and its material are created once; the material is kept so OnDestroy can
            // free it.
            if (rope == null)
            {
                rope = new GameObject("Taming rope").AddComponent<LineRenderer>(); rope.transform.SetParent(transform, false);
                ropeMaterial = new Material(Shader.Find("Sprites/Default")); rope.sharedMaterial = ropeMaterial;
                rope.positionCount = 2; rope.startWidth = rope.endWidth = .04f; rope.startColor = rope.endColor = new Color(.45f, .28f, .12f);
            }
            // The rope runs from the animal's center to about 1 m above the holder's feet.
            rope.SetPosition(0, Animal.GetCenterPoint()); rope.SetPosition(1, holder.transform.position + Vector3.up);
        }
        // The owner physically pulls the valid animal; no knockback force is added.
        void FixedUpdate()
        {
            // Only the owner moves the body; other clients get the synced position.
            if (Data == null || !View.IsOwner() || !Sleeping) return;
            long holderID = Data.GetLong("vc_koDrag");
            if (holderID == 0) return;
            Player holder = null;
            foreach (var p in Player.GetAllPlayers()) if (p.GetPlayerID() == holderID && !p.IsDead()) { holder = p; break; }
            // A missing holder or one beyond 12 m releases the rope by clearing the key.
            if (holder == null || Vector3.Distance(holder.transform.position, transform.position) > 12f)
            {
                Data.Set("vc_koDrag", 0L);
                return;
            }
            var body = GetComponent<Rigidbody>();
            if (body == null) return;
            var collider = GetComponent<Collider>();
            // Trail distance is at least 2, or collider extents plus 1: extents of magnitude 1.5
            // give 2.5.
            float distance = collider == null ? 2f : Mathf.Max(2f, collider.bounds.extents.magnitude + 1f);
            // The target point is behind the holder along their facing.
            var target = holder.transform.position - holder.transform.forward * distance;
            var step = target - body.position; step.y = 0;
            // Horizontal movement is capped at 3 units per second, 0.06 per step at a 0.02 s fixed
            // step.
            var next = body.position + Vector3.ClampMagnitude(step, 3f * Time.fixedDeltaTime);
            // Follow terrain or valid structure support without ever enabling physics collision.
            float floor = float.MinValue; var origin = new Vector3(next.x, holder.transform.position.y + .8f, next.z);
            // A 20 m ray starts 0.8 above the holder's height at the next position and hits
            // terrain and built pieces.
            foreach (var hit in Physics.RaycastAll(origin, Vector3.down, 20f, LayerMask.GetMask("terrain", "piece"), QueryTriggerInteraction.Ignore))
                if (hit.normal.y > .35f) floor = Mathf.Max(floor, hit.point.y);
            // With no floor the animal follows the holder's height, otherwise it rests 0.1 above
            // the floor.
            float desiredY = floor == float.MinValue ? holder.transform.position.y : floor + .1f;
            // Vertical change is limited to 5 units per second so steps and slopes are climbed
            // smoothly.
            next.y = Mathf.MoveTowards(body.position.y, desiredY, 5f * Time.fixedDeltaTime);
            // Velocity is zeroed and the position set directly, so gravity and momentum never
            // build up while dragged.
            body.linearVelocity = Vector3.zero; body.position = next;
        }
        void SetDragPhysics(bool dragging)
        {
            // Repeated calls with the same state do nothing, so the saved flags are taken only
            // once.
            if (dragging == ghostDragging) return;
            if (dragging)
            {
                // Without a rigidbody ghostDragging stays false and the next call tries again.
                dragBody = GetComponent<Rigidbody>(); if (dragBody == null) return;
                previousCollisions = dragBody.detectCollisions; previousGravity = dragBody.useGravity;
                dragBody.detectCollisions = false; dragBody.useGravity = false; ghostDragging = true;
            }
            else
            {
                if (dragBody != null) { dragBody.detectCollisions = previousCollisions; dragBody.useGravity = previousGravity; }
                ghostDragging = false;
            }
        }
        void LateUpdate()
        {
            if (Animal == null) return;
            // The pose depends only on shared state, so every client poses the animal the same
            // way.
            bool sleeping = Sleeping && !Animal.IsDead();
            if (sleeping && !posed)
            {
                // m_visual is private, so it is read by reflection.
                var visual = (GameObject)AccessTools.Field(typeof(Character), "m_visual").GetValue(Animal);
                // A visual that is the root itself is not rolled, since that would turn the whole
                // character; posed stays false and this retries next frame.
                if (visual == null || visual.transform == transform) return;
                sleepingVisual = visual.transform; visualPosition = sleepingVisual.localPosition; visualRotation = sleepingVisual.localRotation;
                visualAnimator = visual.GetComponentInChildren<Animator>();
                // The animator is frozen so the rolled model holds still.
                if (visualAnimator != null) { animatorSpeed = visualAnimator.speed; visualAnimator.speed = 0f; }
                posed = true;
            }
            if (sleeping && posed && sleepingVisual != null)
            {
                // Speed is forced to zero each frame in case other code changes it.
                if (visualAnimator != null) visualAnimator.speed = 0f;
                // Roll the model onto its side; the parent transform is not moved.
                sleepingVisual.localRotation = visualRotation * Quaternion.Euler(0, 0, 85);
                // The position is reset before the offset below, so offsets never add up across
                // frames.
                sleepingVisual.localPosition = visualPosition;
                // Rest the lowest skinned mesh just above the bottom of the collider.
                var renderers = sleepingVisual.GetComponentsInChildren<Renderer>(); float bottom = float.MaxValue;
                // Only enabled skinned meshes decide the lowest point.
                foreach (var renderer in renderers) if (renderer is SkinnedMeshRenderer && renderer.enabled) bottom = Mathf.Min(bottom, renderer.bounds.min.y);
                var collider = GetComponent<Collider>();
                // With the collider bottom at 10.0 and the mesh bottom at 9.6, the visual rises
                // 0.43.
                if (collider != null && bottom != float.MaxValue) sleepingVisual.position += Vector3.up * (collider.bounds.min.y + .03f - bottom);
            }
            else RestorePose();
        }
        void RestorePose()
        {
            if (!posed) return;
            if (sleepingVisual != null) { sleepingVisual.localPosition = visualPosition; sleepingVisual.localRotation = visualRotation; }
            if (visualAnimator != null) visualAnimator.speed = animatorSpeed;
            posed = false;
        }
        /// <summary>
        /// Undoes local changes and destroys the created rope, material and label.
        /// </summary>
        void OnDestroy() { SetDragPhysics(false); RestorePose(); if (ropeMaterial != null) Destroy(ropeMaterial); if (rope != null) Destroy(rope.gameObject); if (sleepLabel != null) Destroy(sleepLabel.gameObject); }
        void OnDisable() { SetDragPhysics(false); RestorePose(); }
    }
    /// <summary>
    /// Every tameable gets the component on Awake; For filters out villagers and animals without
    /// MonsterAI.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Awake")] internal static class KnockoutRegistration { static void Postfix(Tameable __instance) { KnockoutAnimal.For(__instance.GetComponent<Character>()); } }
    // Knockout projectiles carry no damage or push, only the knockout marker.
    [HarmonyPatch(typeof(Projectile), "Setup")] internal static class KnockoutProjectile
    {
        /// <summary>
        /// A shot counts when its item key matches or its hit already carries the marker; damage
        /// and push are zeroed and the marker set.
        /// </summary>
        static void Prefix(HitData __3, ItemDrop.ItemData __5)
        { if (ChestFilters.ItemKey(__5) == "VC_KnockoutArrow" || __3.m_statusEffectHash == KnockoutArrow.HitMarker) { __3.m_damage = default(HitData.DamageTypes); __3.m_pushForce = 0f; __3.m_statusEffectHash = KnockoutArrow.HitMarker; } }
    }
    // Bow projectiles retain their ammo item; catch them in Attack as well.
    [HarmonyPatch(typeof(Attack), "ModifyDamage")] internal static class KnockoutAttackMarker
    {
        static void Postfix(Attack __instance, HitData __0)
        {
            // m_ammoItem is private and read by reflection.
            var ammo = (ItemDrop.ItemData)AccessTools.Field(typeof(Attack), "m_ammoItem").GetValue(__instance);
            if (ChestFilters.ItemKey(ammo) != "VC_KnockoutArrow") return;
            __0.m_damage = default(HitData.DamageTypes); __0.m_statusEffectHash = KnockoutArrow.HitMarker; __0.m_pushForce = 0f;
        }
    }
    [HarmonyPatch(typeof(Character), "RPC_Damage")] internal static class KnockoutDamage
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Character __instance, HitData __1)
        {
            var attacker = __1.GetAttacker();
            // For the designated test target, villager hits from anyone but the designated archer
            // are dropped.
            if (__instance == InGameKnockoutTests.ExclusiveTarget && attacker != null && attacker.GetComponent<Villager>() != null && attacker != InGameKnockoutTests.ExclusiveArcher)
                return false;
            // For the unsupported test target, villager hits without the marker are dropped.
            if (__instance == InGameKnockoutTests.ExclusiveUnsupported && __1.m_statusEffectHash != KnockoutArrow.HitMarker && attacker != null && attacker.GetComponent<Villager>() != null)
                return false;
            // Marked hits never deal damage: the original handler is skipped even when Knockout
            // refuses.
            if (__1.m_statusEffectHash == KnockoutArrow.HitMarker)
            {
                var component = KnockoutAnimal.For(__instance);
                if (component != null) component.Knockout(attacker);
                return false;
            }
            // Villagers never injure an owner-protected animal.
            return !(KnockoutAnimal.IsProtected(__instance) && attacker != null && attacker.GetComponent<Villager>() != null);
        }
    }
    // Villagers and owner-protected animals never treat each other as enemies;
    // all other pairs keep their normal IsEnemy result.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class KnockoutProtection
    {
        static bool Prefix(Character __0, Character __1, ref bool __result)
        {
            // && binds tighter than ||, so this is two mirrored checks: villager against protected
            // animal either way round.
            if (__0 != null && __0.GetComponent<Villager>() != null && KnockoutAnimal.IsProtected(__1) ||
                __1 != null && __1.GetComponent<Villager>() != null && KnockoutAnimal.IsProtected(__0))
            { __result = false; return false; }
            return true;
        }
    }
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")] internal static class KnockoutSleepAI
    { // Only a sleeping knockout animal is paralyzed. Other animals retain normal AI.
    /// <summary>
    /// A sleeping knockout animal skips its AI, stops moving and reports the update as handled.
    /// </summary>
    [HarmonyPriority(Priority.High)] static bool Prefix(MonsterAI __instance, ref bool __result) { var ko = __instance.GetComponent<KnockoutAnimal>(); if (ko == null || !ko.Sleeping) return true; ko.Animal.SetMoveDir(Vector3.zero); __result = true; return false; }
    }
    // Suppress the taming clock and wild-despawn calls for protected animals.
    [HarmonyPatch(typeof(Tameable), "TamingUpdate")] internal static class KnockoutManualTaming { static bool Prefix(Tameable __instance) { return !KnockoutAnimal.IsProtected(__instance.GetComponent<Character>()); } }
    /// <summary>
    /// Protected animals never run the move-away-and-despawn routine.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn")] internal static class KnockoutNoDespawn { static bool Prefix(BaseAI __instance) { return !KnockoutAnimal.IsProtected(__instance.GetComponent<Character>()); } }
    /// <summary>
    /// While protected, awake or asleep, the hover text is replaced by this component's status and
    /// key hints.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "GetHoverText")] internal static class KnockoutHover { static bool Prefix(Tameable __instance, ref string __result) { var ko = __instance.GetComponent<KnockoutAnimal>(); if (ko == null || !ko.Protected) return true; __result = ko.Hover(); return false; } }
    [HarmonyPatch(typeof(Tameable), "Interact")] internal static class KnockoutInteraction
    {
        static bool Prefix(Tameable __instance, Humanoid __0, bool __1, ref bool __result)
        {
            var ko = __instance.GetComponent<KnockoutAnimal>(); var player = __0 as Player;
            if (ko == null || !ko.Protected || player == null) return true;
            // __1 is the hold flag; holding the key does nothing and reports false.
            __result = false; if (__1) return false;
            // Alt cancels, Shift feeds the first inventory item CanConsume accepts (from a copied
            // list), and a plain press toggles the rope.
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) __result = ko.Cancel(player);
            else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            { ItemDrop.ItemData item = null; foreach (var candidate in new System.Collections.Generic.List<ItemDrop.ItemData>(player.GetInventory().GetAllItems())) if ((bool)AccessTools.Method(typeof(MonsterAI), "CanConsume").Invoke(__instance.GetComponent<MonsterAI>(), new object[] { candidate })) { item = candidate; break; } if (item != null) __result = ko.Feed(player, item); }
            else __result = ko.ToggleDrag(player);
            return false;
        }
    }
    /// <summary>
    /// Using an item on a protected animal feeds it; Feed rejects non-players.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "UseItem")] internal static class KnockoutFeedItem { static bool Prefix(Tameable __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result) { var ko = __instance.GetComponent<KnockoutAnimal>(); if (ko == null || !ko.Protected) return true; __result = ko.Feed(__0 as Player, __1); return false; } }
}
