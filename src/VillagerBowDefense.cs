/*
 * Villagers that are defending fight back, using a bow when one is equipped and melee otherwise,
 * while Harmony patches keep them tied to their defense anchor (DefenseOrigin) and adjust their
 * armor and damage. Each frame the UpdateAI prefix calls Tick, which picks a hostile in bow range,
 * turns toward it and fires, or else moves back toward the anchor through Recover. When a villager
 * is hit, the OnDamaged postfix engages that villager and related villagers within 15 m, either
 * directly or through the VC_DefenseAlert RPC to the peer that owns them. The bow code, Engage and
 * the vanilla AI all share one piece of state, MonsterAI's m_targetCreature, which is written
 * through reflection. Other patches limit target search to 10 m and pursuit to 20 m around the
 * anchor, fire bows only with a clear line and along a ballistic arc, sum armor from equipped gear
 * and scale villager damage down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VillageCompanion;

// Bow defense for villagers, plus the Harmony patches that adjust villager
// target acquisition, pursuit, armor and damage on top of the normal
// Humanoid and MonsterAI path.
public sealed class VillagerBowDefense : MonoBehaviour
{
    /// <summary>
    /// Both components are fetched once in Awake from the same GameObject, and later code uses them
    /// without null checks.
    /// </summary>
    private Villager villager;
    private MonsterAI ai;
    /// <summary>
    /// This mirrors MonsterAI's target, which AssignTarget keeps in step; Tick treats a target that
    /// is no longer hostile or is beyond range as lost.
    /// </summary>
    private Character target;
    /// <summary>
    /// Both are Time.time deadlines: nextScan limits target searches to one per 0.5 s, and nextShot
    /// spaces attack attempts by 0.5 s after a failed start or 2.5 s after a shot that started.
    /// </summary>
    private float nextScan, nextShot;
    private bool recovering;
    /// <summary>
    /// recoveryCenter is where recovery began and is the hub of the candidate ring; recoveryStation
    /// is the anchor at that moment, so recovery restarts if the anchor moves; recoveryGoal is the
    /// current move target.
    /// </summary>
    private Vector3 recoveryCenter, recoveryGoal, recoveryStation;
    /// <summary>
    /// Recovery replans when nextRecovery passes; recoveryStuck grows by 2 for each replan that
    /// makes no progress, and lastRecoveryDistance holds the squared distance to the anchor at the
    /// last replan.
    /// </summary>
    private float nextRecovery, recoveryStuck, lastRecoveryDistance;

    /// <summary>
    /// These members are resolved by name once, when the type is first used; each argument array
    /// passed to Invoke below must match the listed parameter types exactly.
    /// </summary>
    private static readonly System.Reflection.MethodInfo HavePath =
        AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) });
    private static readonly System.Reflection.MethodInfo Move =
        AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly System.Reflection.MethodInfo SetTarget =
        AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
    private static readonly System.Reflection.MethodInfo Alert =
        AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
    private static readonly System.Reflection.FieldInfo TargetField =
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    /// <summary>
    /// Tick invokes this with a null instance, so it is used as a static method; its final list
    /// argument limits the search to the characters passed in.
    /// </summary>
    private static readonly System.Reflection.MethodInfo FindCreature =
        AccessTools.Method(typeof(BaseAI), "FindClosestCreature",
            new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(List<Character>) });

    private void Awake() { villager = GetComponent<Villager>(); ai = GetComponent<MonsterAI>(); }
    /// <summary>
    /// Start runs after Awake, so villager is already set here; the RPC name must match the one
    /// DefenderRetaliation sends to allies owned by other peers.
    /// </summary>
    private void Start() => villager.View.Register<ZDOID, ZDOID>("VC_DefenseAlert", ReceiveAlert);

    private void ReceiveAlert(long sender, ZDOID victimID, ZDOID attackerID)
    {
        // Only the owning peer acts on an alert, because every peer that holds this object can
        // receive the RPC.
        if (!villager.View.IsOwner() || ZNetScene.instance == null) return;
        GameObject victimObject = ZNetScene.instance.FindInstance(victimID);
        GameObject attackerObject = ZNetScene.instance.FindInstance(attackerID);
        Villager victim = victimObject == null ? null : victimObject.GetComponent<Villager>();
        // The alert is accepted only if the sender owns the victim's ZDO, the victim is related to
        // this villager and it is within 15 m. An attacker that cannot be resolved arrives as
        // null, and Engage's hostility check then rejects it.
        if (victim == null || victim.View.GetZDO() == null || victim.View.GetZDO().GetOwner() != sender ||
            !DefenderRetaliation.Related(villager, victim) ||
            Vector3.Distance(transform.position, victim.transform.position) > 15f) return;
        DefenderRetaliation.Engage(villager, attackerObject == null ? null : attackerObject.GetComponent<Character>());
    }

    internal void RespondToAttack(Character attacker)
    {
        ItemDrop.ItemData weapon = villager.Human.GetCurrentWeapon();
        // The configured range is clamped to between 5 and 60 m; for example, a setting of 100
        // gives 60.
        float range = Mathf.Clamp(Plugin.Instance.BowDefenseRange.Value, 5f, 60f);
        // Hostile is checked before the distance, so a null attacker returns before its transform
        // is read.
        if (!villager.Defending || !villager.View.IsOwner() || weapon == null ||
            weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow ||
            !Hostile(villager.Human, attacker) ||
            Vector3.Distance(transform.position, attacker.transform.position) > range) return;
        target = attacker;
        AssignTarget(target);
        // Pushing nextScan back keeps Tick from running a new search for 0.5 s after the attacker
        // is set.
        nextScan = Time.time + 0.5f;
        Plugin.Instance.Log("Bow retaliation target=" + attacker.m_name + " distance=" + Vector3.Distance(transform.position, attacker.transform.position));
    }

    /// <summary>
    /// Setting nextRecovery to 0 makes the next recovery replan at once.
    /// </summary>
    internal void ResetRecovery() { recovering = false; nextRecovery = 0f; }
    private void AssignTarget(Character value)
    {
        // Clear the current reference first so SetTarget always applies the
        // new value, even when it appears unchanged.
        TargetField.SetValue(ai, null);
        SetTarget.Invoke(ai, new object[] { value });
    }

    internal static bool Hostile(Humanoid defender, Character candidate)
    {
        // The check is null-safe, and callers rely on that to pass targets that may be null.
        // Players, the defender itself, dead and tamed characters are excluded, as is anything
        // BaseAI does not count as an enemy.
        return candidate != null && candidate != defender && !(candidate is Player) &&
            !candidate.IsDead() && !candidate.IsTamed() && BaseAI.IsEnemy(defender, candidate);
    }

    internal static bool ClearShot(Humanoid defender, Character candidate, Vector3 origin)
    {
        if (candidate == null) return false;
        Vector3 delta = candidate.GetCenterPoint() - origin;
        // The ray checks every layer (-1) and ignores triggers. Any hit whose collider has no
        // Character parent, such as ground or a building, also blocks the shot, because it is
        // neither the defender nor the candidate.
        foreach (RaycastHit hit in Physics.RaycastAll(origin, delta.normalized, delta.magnitude, -1,
                     QueryTriggerInteraction.Ignore))
        {
            Character hitCharacter = hit.collider.GetComponentInParent<Character>();
            if (hitCharacter == defender || hitCharacter == candidate) continue;
            return false;
        }
        return true;
    }

    // Best-effort return to the defense anchor: a direct path while progress
    // is made, otherwise bounded candidates around the starting point, with
    // positions that give a clear shot at the nearest hostile preferred.
    private void Recover(float dt)
    {
        // The horizontal offset and the vertical gap to the anchor are measured separately; height
        // holds the absolute vertical difference.
        Vector3 station = villager.DefenseOrigin, offset = transform.position - station;
        float height = Mathf.Abs(offset.y); offset.y = 0f;
        // If the anchor moved more than 0.1 m (0.01 squared) since recovery began, the old plan is
        // dropped and a new one starts.
        if (recovering && (station - recoveryStation).sqrMagnitude > 0.01f) recovering = false;
        // Recovery starts only when the villager is more than 1 m from the anchor horizontally or
        // vertically and is standing on the ground.
        if (!recovering && (offset.sqrMagnitude > 1f || height > 1f) && villager.Human.IsOnGround())
        {
            recovering = true; recoveryCenter = transform.position; recoveryStation = station;
            nextRecovery = 0f; recoveryStuck = 0f; lastRecoveryDistance = float.MaxValue;
            Plugin.Instance.Log("Bow recovery started: villager=" + villager.Human.m_name +
                " center=" + recoveryCenter);
        }
        if (!recovering) { villager.Patrol(dt); return; }
        // Recovery ends within 0.8 m (0.64 = 0.8²), which is tighter than the 1 m start distance,
        // so the villager does not toggle between the two states at the edge.
        if (offset.sqrMagnitude < 0.64f && height < 1f)
        {
            recovering = false; villager.Human.SetMoveDir(Vector3.zero); return;
        }
        if (Time.time >= nextRecovery)
        {
            // The goal first resets to the current position, so if no candidate below passes, the
            // villager holds still until the next replan in 2 s.
            nextRecovery = Time.time + 2f; recoveryGoal = transform.position;
            float distance = (transform.position - station).sqrMagnitude;
            // A direct path is only tried while the villager keeps getting
            // closer to the anchor.
            recoveryStuck = distance < lastRecoveryDistance - 0.1f ? 0f : recoveryStuck + 2f;
            lastRecoveryDistance = distance;
            bool directReachable = recoveryStuck < 4f && (bool)HavePath.Invoke(
                ai, new object[] { station });
            if (directReachable) recoveryGoal = station;
            else
            {
                // This finds the nearest hostile within 15 m, since 225 is 15² and the comparison
                // uses squared distances.
                Character enemy = null; float enemyDistance = 225f;
                foreach (Character possible in Character.GetAllCharacters())
                {
                    float distanceCandidate = (possible.transform.position - transform.position).sqrMagnitude;
                    if (Hostile(villager.Human, possible) && distanceCandidate < enemyDistance)
                        { enemy = possible; enemyDistance = distanceCandidate; }
                }
                float best = float.MaxValue;
                // There are 12 candidates at 30° steps on a 3 m ring around where recovery began,
                // each snapped to ground height. A candidate is skipped if it lies more than 1.5 m
                // above or below that point or if no path reaches it.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    Vector3 candidate = recoveryCenter + Quaternion.Euler(0f, attempt * 30f, 0f) *
                        Vector3.forward * 3f;
                    ZoneSystem.instance.GetGroundHeight(candidate, out float candidateHeight);
                    candidate.y = candidateHeight;
                    if (Mathf.Abs(candidate.y - recoveryCenter.y) > 1.5f ||
                        !(bool)HavePath.Invoke(ai, new object[] { candidate })) continue;
                    // The score is the squared distance to the anchor. A clear shot from 1.6 m
                    // above the candidate subtracts 10000, so it beats any candidate without one
                    // unless their squared distances differ by more than that.
                    float score = (candidate - station).sqrMagnitude;
                    if (enemy != null && ClearShot(villager.Human, enemy, candidate + Vector3.up * 1.6f))
                        score -= 10000f;
                    if (score < best) { best = score; recoveryGoal = candidate; }
                }
            }
        }
        // The move call is issued on every call, not only on replans, so the villager keeps
        // heading for the last chosen goal.
        Move.Invoke(ai, new object[] { dt, recoveryGoal, 0.5f, false });
    }

    internal bool Tick(float dt)
    {
        // Returning false lets the vanilla UpdateAI run. The bow target is cleared first, so the
        // vanilla AI does not inherit it.
        if (villager.Human == null || !villager.View.IsOwner() || villager.Human.IsDead() ||
            !villager.Defending)
        {
            if (target != null) AssignTarget(null);
            target = null;
            return false;
        }
        ItemDrop.ItemData weapon = villager.Human.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
        {
            if (target != null) AssignTarget(null);
            target = null;
            return false;
        }
        float range = Mathf.Clamp(Plugin.Instance.BowDefenseRange.Value, 5f, 60f);
        // A search runs only when the throttle has passed and the current target is invalid or
        // beyond range. A valid target whose shot is blocked is kept.
        if (Time.time >= nextScan &&
            (!Hostile(villager.Human, target) || Vector3.Distance(transform.position, target.transform.position) > range))
        {
            nextScan = Time.time + 0.5f;
            List<Character> bowVisible = new List<Character>();
            // Pre-filter hostiles with a clear shot so the closest-creature
            // search only chooses among them.
            foreach (Character candidate in Character.GetAllCharacters())
                // New targets are only acquired within half the defense range.
                if (Hostile(villager.Human, candidate) &&
                    Vector3.Distance(transform.position, candidate.transform.position) <= range * 0.5f &&
                    ClearShot(villager.Human, candidate, villager.Human.GetEyePoint())) bowVisible.Add(candidate);
            // The search runs only if at least one hostile passed the filter, with half the range
            // as its radius and the filtered list as its candidate set.
            Character found = bowVisible.Count > 0
                ? (Character)FindCreature.Invoke(null, new object[] { transform,
                    villager.Human.GetEyePoint(), 0f, range * 0.5f, 360f, false,
                    false, true, false, false, true, bowVisible }) : null;
            // The result is checked again, so a creature that fails Hostile is never kept as the
            // target.
            if (!Hostile(villager.Human, found)) found = null;
            if (found != target) Plugin.Instance.Log("Bow defense target=" + (found == null ? "none" : found.m_name) +
                " villager=" + villager.Human.m_name);
            target = found; AssignTarget(target);
        }
        // Any of these conditions stops firing this frame: the target is invalid, out of range,
        // blocked by geometry or not visible to BaseAI.
        if (!Hostile(villager.Human, target) ||
            Vector3.Distance(transform.position, target.transform.position) > range ||
            !ClearShot(villager.Human, target, villager.Human.GetEyePoint()) ||
            !BaseAI.CanSeeTarget(transform, villager.Human.GetEyePoint(), range, 360f, false, false, target))
        {
            // Only an invalid or out-of-range target is dropped. A target that is merely blocked
            // is kept while Recover moves the villager, and Recover prefers spots with a clear
            // shot at the nearest hostile.
            if (!Hostile(villager.Human, target) ||
                Vector3.Distance(transform.position, target.transform.position) > range)
            { target = null; AssignTarget(null); }
            Recover(dt);
            return true;
        }
        // The villager stands still and stays alerted while aiming.
        villager.Human.SetMoveDir(Vector3.zero);
        Alert.Invoke(ai, new object[] { true });
        Vector3 aim = (target.GetCenterPoint() - villager.Human.GetEyePoint()).normalized;
        // The villager turns at most 3 radians per second. Firing needs a dot product above 0.985
        // between look and aim, which is within about 10° of the target.
        Vector3 look = Vector3.RotateTowards(villager.Human.GetLookDir(), aim, 3f * dt, 0f);
        villager.Human.SetLookDir(look, 0f);
        if (Time.time >= nextShot && !villager.Human.InAttack() && Vector3.Dot(look.normalized, aim) > 0.985f)
        {
            // If StartAttack does not begin an attack, the shot is tried again after 0.5 s.
            nextShot = Time.time + 0.5f;
            if (villager.Human.StartAttack(target, false))
            {
                // Space consecutive shots by an explicit reload delay.
                nextShot = Time.time + 2.5f;
                Plugin.Instance.Log("Bow defense fired: villager=" + villager.Human.m_name +
                    " target=" + target.m_name);
            }
        }
        return true;
    }
}

// When a villager is hit, it and related villagers nearby engage the attacker;
// villagers owned by another peer are alerted through an RPC.
[HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
internal static class DefenderRetaliation
{
    /// <summary>
    /// The damaged AI's second argument (__1) is used as the attacker. Only the owner of the victim
    /// reacts, so a single peer sends alerts for each hit.
    /// </summary>
    private static void Postfix(MonsterAI __instance, Character __1)
    {
        Villager victim = __instance.GetComponent<Villager>();
        if (victim == null || !victim.View.IsOwner() || !VillagerBowDefense.Hostile(victim.Human, __1)) return;
        Engage(victim, __1);
        foreach (Character character in Character.GetAllCharacters())
        {
            Villager ally = character.GetComponent<Villager>();
            // Allies must be villagers other than the victim, related to it and within 15 m. The
            // same 15 m limit is checked again in ReceiveAlert on the receiving peer.
            if (ally == null || ally == victim || !Related(ally, victim) ||
                Vector3.Distance(ally.transform.position, victim.transform.position) > 15f) continue;
            if (ally.View.IsOwner()) Engage(ally, __1);
            else ally.View.InvokeRPC("VC_DefenseAlert", victim.Human.GetZDOID(), __1.GetZDOID());
        }
    }

    internal static bool Related(Villager first, Villager second)
    {
        VillagerClaim firstClaim = first.GetComponent<VillagerClaim>();
        VillagerClaim secondClaim = second.GetComponent<VillagerClaim>();
        // Both villagers need claims, and the first claimant must be nonzero. They are related
        // when the claimants are equal or when Tribes.Share links them.
        return firstClaim != null && secondClaim != null && firstClaim.Claimant != 0L &&
            (firstClaim.Claimant == secondClaim.Claimant || Tribes.Share(firstClaim.Claimant, secondClaim.Claimant));
    }

    internal static void Engage(Villager defender, Character attacker)
    {
        // The checks repeat here because Engage is also reached from ReceiveAlert, where the
        // attacker can be null.
        if (!defender.Defending || defender.Human.IsDead() || !defender.View.IsOwner() ||
            !VillagerBowDefense.Hostile(defender.Human, attacker)) return;
        ItemDrop.ItemData weapon = defender.Human.GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            // Bow holders use RespondToAttack, which applies its own clamped range instead of the
            // 20 m anchor limit below. The villager is expected to have a VillagerBowDefense
            // component.
            defender.GetComponent<VillagerBowDefense>().RespondToAttack(attacker);
            return;
        }
        MonsterAI monster = defender.GetComponent<MonsterAI>();
        // Melee defenders engage only attackers within 20 m of the anchor, the same radius
        // DefenderPursuitLimit enforces. The target field is written directly, without SetTarget.
        if (Vector3.Distance(defender.DefenseOrigin, attacker.transform.position) > 20f) return;
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(monster, attacker);
        AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) })
            .Invoke(monster, new object[] { true });
    }
}

// Defending villagers keep a valid remembered hostile near their anchor, and
// otherwise search with narrowed senses; results beyond 10 m are dropped.
[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
internal static class DefenderAcquisition
{
    private sealed class Senses { internal float View, Hear; }

    /// <summary>
    /// Leaving __state null for villagers that are not defending makes the postfix and finalizer do
    /// nothing. A remembered hostile within 20 m of the anchor is returned without running the
    /// original search, so the 10 m postfix limit does not apply to it.
    /// </summary>
    private static bool Prefix(BaseAI __instance, ref Character __result, out object __state)
    {
        __state = null;
        Villager defender = __instance.GetComponent<Villager>();
        MonsterAI monster = __instance as MonsterAI;
        if (defender == null || monster == null || !defender.Defending) return true;
        float oldView = __instance.m_viewRange;
        Character remembered = monster.GetTargetCreature();
        if (VillagerBowDefense.Hostile(defender.Human, remembered) &&
            Vector3.Distance(defender.DefenseOrigin, remembered.transform.position) <= 20f)
        { __result = remembered; return false; }
        __state = new Senses { View = oldView, Hear = __instance.m_hearRange };
        // Narrow the senses for this search; the finalizer restores them.
        __instance.m_viewRange = 10f;
        // The hearing range is only lowered, never raised: for example, 30 becomes 10 and 6 stays
        // 6.
        __instance.m_hearRange = Mathf.Min(__instance.m_hearRange, 10f);
        return true;
    }

    private static void Postfix(BaseAI __instance, object __state, ref Character __result)
    {
        // Only results from a narrowed search are filtered, and they are measured from the
        // villager's position rather than from the anchor.
        if (__state is Senses && __result != null && Vector3.Distance(
            __instance.transform.position, __result.transform.position) >
            10f) __result = null;
    }

    private static Exception Finalizer(BaseAI __instance, object __state, Exception __exception)
    {
        // Restore the original ranges whether the search returned or threw.
        if (__state is Senses saved) { __instance.m_viewRange = saved.View; __instance.m_hearRange = saved.Hear; }
        // Returning the exception unchanged rethrows it after the ranges are restored; when it is
        // null, the method completes normally.
        return __exception;
    }
}

// Drop the target when either the target or the defender is farther than
// the pursuit radius from the defense anchor.
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class DefenderPursuitLimit
{
    /// <summary>
    /// Targets are dropped when the villager or its target strays more than 20 m from the anchor.
    /// The method's two ref bool outputs (__2, __3) are also forced to false.
    /// </summary>
    private static void Postfix(MonsterAI __instance, ref bool __2, ref bool __3)
    {
        Villager defender = __instance.GetComponent<Villager>();
        if (defender == null || !defender.Defending) return;
        Character target = __instance.GetTargetCreature();
        if (target == null) return;
        float radius = 20f;
        if (Vector3.Distance(defender.DefenseOrigin, target.transform.position) <= radius &&
            Vector3.Distance(defender.DefenseOrigin, defender.transform.position) <= radius) return;
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(__instance, null);
        __2 = false; __3 = false;
    }
}

// A villager's bow only releases when both the eye point and the projectile
// spawn point have a clear line to the target.
[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class VillagerBowReleaseLOS
{
    private static bool Prefix(Attack __instance)
    {
        // Only villagers holding a bow are filtered here; every other attacker fires as normal.
        Humanoid attacker = (Humanoid)AccessTools.Field(typeof(Attack), "m_character")
            .GetValue(__instance);
        ItemDrop.ItemData bow = (ItemDrop.ItemData)AccessTools.Field(typeof(Attack), "m_weapon")
            .GetValue(__instance);
        if (attacker == null || attacker.GetComponent<Villager>() == null ||
            bow == null || bow.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return true;
        Character target = attacker.GetComponent<MonsterAI>().GetTargetCreature();
        // Reflection writes the two out values back into this array, so spawn[0] holds the spawn
        // position after the call.
        object[] spawn = { Vector3.zero, Vector3.zero };
        AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint").Invoke(__instance, spawn);
        // Returning false skips the projectile burst. A null target fails ClearShot, so a villager
        // never releases without a target.
        return VillagerBowDefense.ClearShot(attacker, target, attacker.GetEyePoint()) &&
            VillagerBowDefense.ClearShot(attacker, target, (Vector3)spawn[0]);
    }
}

// Aim a villager's arrow along the low ballistic arc that reaches the
// target's center, given the projectile's gravity and speed.
[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class VillagerBowTrajectory
{
    /// <summary>
    /// __0 is the spawn point and __1 the direction being returned. Only villager bows with a
    /// target are re-aimed; every other case keeps the vanilla direction.
    /// </summary>
    private static void Postfix(Attack __instance, Vector3 __0, ref Vector3 __1)
    {
        Humanoid attacker = (Humanoid)AccessTools.Field(typeof(Attack), "m_character")
            .GetValue(__instance);
        ItemDrop.ItemData bow = (ItemDrop.ItemData)AccessTools.Field(typeof(Attack), "m_weapon")
            .GetValue(__instance);
        if (attacker == null || attacker.GetComponent<Villager>() == null ||
            bow == null || bow.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return;
        Character target = attacker.GetComponent<MonsterAI>().GetTargetCreature();
        if (target == null) return;
        ItemDrop.ItemData ammo = (ItemDrop.ItemData)AccessTools.Field(typeof(Attack), "m_ammoItem")
            .GetValue(__instance);
        // The projectile prefab and speed come from the ammo's attack when it has one and fall
        // back to the weapon's own attack. The speed adds both velocities.
        Attack ammoAttack = ammo == null ? null : ammo.m_shared.m_attack;
        GameObject prefab = ammoAttack != null && ammoAttack.m_attackProjectile != null
            ? ammoAttack.m_attackProjectile : __instance.m_attackProjectile;
        Projectile projectile = prefab == null ? null : prefab.GetComponent<Projectile>();
        float gravity = projectile == null ? 0f : projectile.m_gravity;
        float speed = __instance.m_projectileVel + (ammoAttack == null ? 0f : ammoAttack.m_projectileVel);
        Vector3 delta = target.GetCenterPoint() - __0;
        Vector3 flat = new Vector3(delta.x, 0f, delta.z);
        float horizontal = flat.magnitude;
        // Without gravity, speed or horizontal distance there is no arc to solve, so the vanilla
        // aim stays.
        if (gravity <= 0f || speed <= 0f || horizontal < 0.01f) return;
        float speedSquared = speed * speed;
        // This is the discriminant of the launch-angle equation tanθ = (v² ± √(v⁴ − g(gx² +
        // 2yv²)))/(gx). A negative value means the target is out of reach at this speed, and the
        // aim is left unchanged.
        float discriminant = speedSquared * speedSquared -
            gravity * (gravity * horizontal * horizontal + 2f * delta.y * speedSquared);
        if (discriminant < 0f) return;
        // The minus root gives the lower, flatter arc. For example, with v=20, g=10, x=20 and y=0,
        // the discriminant is 120000, its square root about 346.4, and the slope (400−346.4)/200 ≈
        // 0.27, or about 15° of elevation.
        float slope = (speedSquared - Mathf.Sqrt(discriminant)) / (gravity * horizontal);
        __1 = (flat.normalized + Vector3.up * slope).normalized;
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class VillagerMeleePatrolAI
{
    /// <summary>
    /// The patrol runs with the frame's delta (__0) only for an owned, alive, defending villager
    /// that the vanilla update left without a target. The postfix also runs when VillagerBowAI
    /// skipped the original.
    /// </summary>
    private static void Postfix(MonsterAI __instance, float __0)
    {
        Villager defender = __instance.GetComponent<Villager>();
        if (defender == null || !defender.Defending || !defender.View.IsOwner() ||
            defender.Human.IsDead() || __instance.GetTargetCreature() != null) return;
        ItemDrop.ItemData weapon = defender.Human.GetCurrentWeapon();
        // VillagerBowAI.Prefix owns the armed bow state; this post-patch is
        // only for melee/unarmed defenders without a target.
        if (weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            return;
        defender.Patrol(__0);
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class VillagerBowAI
{
    /// <summary>
    /// When Tick handles the frame, the original UpdateAI is skipped and reports true. Otherwise
    /// the vanilla AI runs as usual.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
    {
        VillagerBowDefense defense = __instance.GetComponent<VillagerBowDefense>();
        if (defense == null || !defense.Tick(__0)) return true;
        __result = true; return false;
    }
}

[HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
internal static class VillagerDurability
{
    /// <summary>
    /// Returning false for villagers skips the durability drain, so their equipped items never wear
    /// down.
    /// </summary>
    private static bool Prefix(Humanoid __instance) =>
        __instance.GetComponent<Villager>() == null;
}

// Villager body armor is the sum of equipped chest, legs, helmet and
// shoulder items, with status effect armor modifiers applied.
[HarmonyPatch(typeof(Character), "GetBodyArmor")]
internal static class VillagerBodyArmor
{
    /// <summary>
    /// Non-villagers use the vanilla calculation. For a villager, a chest piece with 10 armor and
    /// legs with 8 give 18 before status effect modifiers; other equipped items add nothing.
    /// </summary>
    private static bool Prefix(Character __instance, ref float __result)
    {
        Humanoid humanoid = __instance as Humanoid;
        if (humanoid == null || humanoid.GetComponent<Villager>() == null) return true;
        float armor = 0f;
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            if (item.m_equipped && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder))
                armor += item.GetArmor();
        humanoid.GetSEMan().ApplyArmorMods(ref armor);
        __result = armor;
        return false;
    }
}

/// <summary>
/// Villagers take damage through the same equipment-armor branch as players, and hits from
/// non-players do not apply a backstab bonus to them.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class VillagerArmorDamage
{
    // Vanilla tests only IsPlayer() before the armor block. The transpiler makes
    // villagers satisfy the same block, while the prefix removes the backstab
    // bonus from non-player attacks on villagers.
    private static void Prefix(Character __instance, HitData __1, out float __state)
    {
        // The original bonus is saved so that the finalizer can restore it on the shared HitData
        // after the call, even if the call throws.
        __state = __1.m_backstabBonus;
        Character attacker = __1.GetAttacker();
        if (__instance.GetComponent<Villager>() != null && attacker != null && !(attacker is Player))
            __1.m_backstabBonus = 1f;
    }

    private static Exception Finalizer(HitData __1, float __state, Exception __exception)
    {
        __1.m_backstabBonus = __state;
        return __exception;
    }

    /// <summary>
    /// The transpiler calls this in place of IsPlayer, and it receives the same Character that was
    /// on the stack.
    /// </summary>
    private static bool UsesEquipmentArmor(Character character) =>
        character.IsPlayer() || character.GetComponent<Villager>() != null;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        bool replaced = false;
        MethodInfo bodyArmor = AccessTools.Method(typeof(Character), "GetBodyArmor");
        MethodInfo isPlayer = AccessTools.Method(typeof(Character), "IsPlayer");
        // The loop looks for an IsPlayer call exactly three instructions before a GetBodyArmor
        // call; starting at 3 keeps i − 3 in range. Every match is rewritten.
        for (int i = 3; i < code.Count; i++)
        {
            if (!code[i].Calls(bodyArmor) || !code[i - 3].Calls(isPlayer)) continue;
            // The opcode becomes a plain call, because the replacement is a static method that
            // takes the instance already on the stack as its argument.
            code[i - 3].opcode = System.Reflection.Emit.OpCodes.Call;
            code[i - 3].operand = AccessTools.Method(typeof(VillagerArmorDamage), "UsesEquipmentArmor");
            replaced = true;
        }
        // If no match is found, the transpiler throws, so the patch fails outright instead of
        // leaving villagers without armor.
        if (!replaced) throw new InvalidOperationException("Native equipment armor branch was not found.");
        return code;
    }
}

// Villager attacks deal reduced damage: ranged attacks more so than melee.
public static class VillagerDamageRules
{
    public static float Multiplier(bool villager, bool ranged, bool melee)
    {
        // For example, a villager with a bow gets 0.7, one with a one- or two-handed weapon gets
        // 0.85, and any other villager attack, or any attack by a non-villager, gets 1.
        return !villager ? 1f : ranged ? 0.7f : melee ? 0.85f : 1f;
    }
}

[HarmonyPatch(typeof(Attack), "Start")]
internal static class VillagerDamageBalance
{
    /// <summary>
    /// __0 is the attacking humanoid and __5 the weapon. Both must be present, or the multiplier is
    /// left alone.
    /// </summary>
    internal static void Prefix(Attack __instance, Humanoid __0, ItemDrop.ItemData __5)
    {
        if (__0 == null || __5 == null) return;
        bool ranged = __5.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        bool melee = __5.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
            __5.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
            __5.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        float multiplier = VillagerDamageRules.Multiplier(__0.GetComponent<Villager>() != null, ranged, melee);
        // The multiplier is applied on top of the existing value rather than replacing it, so
        // other changes to the attack's damage multiplier are kept.
        __instance.m_damageMultiplier *= multiplier;
    }
}
