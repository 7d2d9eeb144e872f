// Stand-in for the game's MonsterAI (follow, target, attack, eat, sleep, wander), written for this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    /// <summary>
    /// Never read here, whereas in the game this flag makes the creature go after players on its
    /// own.
    /// </summary>
    public bool m_enableHuntPlayer;
    /// <summary>
    /// Never read here, and m_targetStatic is never set, so these creatures never attack player
    /// buildings, which the game's MonsterAI does when this is set.
    /// </summary>
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public float m_minAttackInterval = 1f;
    public bool m_sleeping;
    /// <summary>
    /// Never read here, so a sleeping creature wakes only through OnDamaged or Wakeup, whereas the
    /// game also wakes it when a target comes within this range.
    /// </summary>
    public float m_wakeupRange = 5f;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    [SerializeField] private bool m_despawnInDay;
    [SerializeField] private bool m_eventCreature;

    // Runtime state, created in Awake.
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private float m_updateTargetTimer;
    private float m_timeSinceSensedTarget;
    private float m_timeSinceAttacking;

    protected override void Awake()
    {
        base.Awake();
        m_targetCreature = null;
        m_targetStatic = null;
        m_follow = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_timeSinceAttacking += dt;
        if (m_despawnInDay && !EnvMan.IsNight()) { Despawn(dt, true); return true; }
        if (IsSleeping()) { StopMoving(); return true; }
        Humanoid humanoid = m_character as Humanoid;
        if (UpdateConsume(humanoid, dt)) return true;
        bool canHearTarget, canSeeTarget;
        UpdateTarget(humanoid, dt, out canHearTarget, out canSeeTarget);
        if (m_targetCreature != null) { Engage(humanoid, dt, canSeeTarget); return true; }
        if (m_follow != null) { Follow(m_follow, dt); return true; }
        Vector3 center;
        if (!GetPatrolPoint(out center)) center = GetSpawnPoint();
        Wander(dt, center, m_randomMoveRange, false);
        return true;
    }

    private void Follow(GameObject target, float dt)
    {
        float distance = Vector3.Distance(target.transform.position, transform.position);
        if (distance < 3f) { StopMoving(); return; }
        MoveToPoint(dt, target.transform.position, 3f, distance > 10f);
    }

    /// <summary>Walks to the target and attacks it with the current weapon when in reach.</summary>
    private void Engage(Humanoid humanoid, float dt, bool canSeeTarget)
    {
        if (humanoid != null && humanoid.GetCurrentWeapon() == null) humanoid.EquipBestWeapon(m_targetCreature, null, null, null);
        ItemDrop.ItemData weapon = humanoid == null ? null : humanoid.GetCurrentWeapon();
        bool ranged = weapon != null && (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || !string.IsNullOrEmpty(weapon.m_shared.m_ammoType));
        float reach = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        if (ranged) reach = Mathf.Max(reach, Mathf.Min(20f, m_viewRange));
        reach += m_targetCreature.GetRadius();
        Vector3 offset = m_targetCreature.transform.position - transform.position; offset.y = 0f;
        if (offset.magnitude > reach || (ranged && !canSeeTarget))
        {
            MoveToPoint(dt, m_targetCreature.transform.position, Mathf.Max(0.5f, reach * 0.8f), true);
            return;
        }
        StopMoving();
        LookAt(m_targetCreature.GetCenterPoint());
        if (humanoid == null || humanoid.InAttack() || m_timeSinceAttacking < m_minAttackInterval) return;
        if (humanoid.StartAttack(m_targetCreature, false)) m_timeSinceAttacking = 0f;
    }

    /// <summary>Keeps, finds or drops the target; reports whether it can be heard and seen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        // A passive-aggressive creature looks for enemies only once something alerted it.
        if (m_targetCreature == null && m_updateTargetTimer <= 0f && (!m_passiveAggresive || IsAlerted()))
        {
            m_updateTargetTimer = 1f;
            Character enemy = FindEnemy();
            if (enemy != null) { m_targetCreature = enemy; m_timeSinceSensedTarget = 0f; }
        }
        if (m_targetCreature == null)
        {
            // Calm down some time after the last enemy was sensed.
            m_timeSinceSensedTarget += dt;
            if (IsAlerted() && m_timeSinceSensedTarget > 20f) SetAlerted(false);
            return;
        }
        float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
        canHearTarget = distance <= m_hearRange;
        canSeeTarget = CanSeeTarget(transform, m_character.GetEyePoint(), m_viewRange, m_viewAngle, true, m_mistVision, m_targetCreature);
        if (canHearTarget || canSeeTarget) { m_timeSinceSensedTarget = 0f; SetAlerted(true); }
        else m_timeSinceSensedTarget += dt;
        if (m_timeSinceSensedTarget > 30f || (m_maxChaseDistance > 0f && distance > m_maxChaseDistance)) m_targetCreature = null;
    }

    /// <summary>A hurt creature turns on its attacker and becomes alert.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDamaged(float damage, Character attacker)
    {
        if (IsSleeping()) Wakeup();
        SetAlerted(true);
        m_timeSinceSensedTarget = 0f;
        if (attacker != null && attacker != m_character && !attacker.IsDead() && m_targetCreature == null && IsEnemy(m_character, attacker))
            m_targetCreature = attacker;
    }

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        m_targetStatic = null;
    }

    public Character GetTargetCreature() { return m_targetCreature; }
    public StaticTarget GetStaticTarget() { return m_targetStatic; }

    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }

    public bool IsSleeping() { return m_sleeping; }

    public void Sleep()
    {
        m_sleeping = true;
        StopMoving();
    }

    public void Wakeup()
    {
        // Only clears the flag: m_wakeupEffects are never played here, unlike the game, which
        // plays them on waking.
        m_sleeping = false;
    }

    /// <summary>The diet: items whose prefab or shared name is in m_consumeItems.</summary>
    public bool CanConsume(ItemDrop.ItemData item)
    {
        if (item == null || m_consumeItems == null) return false;
        foreach (ItemDrop food in m_consumeItems)
        {
            if (food == null) continue;
            if (item.m_dropPrefab != null && food.gameObject.name == item.m_dropPrefab.name) return true;
            if (food.m_itemData != null && food.m_itemData.m_shared != null && item.m_shared != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        }
        return false;
    }

    /// <summary>A hungry tameable animal walks to food lying nearby and eats it.</summary>
    private bool UpdateConsume(Humanoid humanoid, float dt)
    {
        Tameable tameable = GetComponent<Tameable>();
        if (tameable == null || m_consumeItems == null || m_consumeItems.Count == 0 || !tameable.IsHungry() || m_targetCreature != null) return false;
        m_consumeSearchTimer -= dt;
        if (m_consumeTarget == null && m_consumeSearchTimer <= 0f)
        {
            m_consumeSearchTimer = Mathf.Max(1f, m_consumeSearchInterval);
            m_consumeTarget = FindFood();
        }
        if (m_consumeTarget == null) return false;
        if (!MoveToPoint(dt, m_consumeTarget.transform.position, m_consumeRange, false)) return true;
        ItemDrop food = m_consumeTarget;
        m_consumeTarget = null;
        ZNetView view = food.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) return true;
        if (food.m_itemData.m_stack > 1) food.m_itemData.m_stack--;
        else if (ZNetScene.instance != null && view != null && view.IsValid()) ZNetScene.instance.Destroy(food.gameObject);
        else Destroy(food.gameObject);
        tameable.OnConsumedItem(food);
        return true;
    }

    private ItemDrop FindFood()
    {
        ItemDrop best = null; float bestDistance = m_consumeSearchRange;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_consumeSearchRange))
        {
            ItemDrop drop = collider == null ? null : collider.GetComponentInParent<ItemDrop>();
            if (drop == null || !CanConsume(drop.m_itemData)) continue;
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance <= bestDistance) { best = drop; bestDistance = distance; }
        }
        return best;
    }
}
