// Stand-in for the game's BaseAI (senses, enemies, steering without path-finding, patrol point), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 15f;
    public bool m_mistVision;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_passiveAggresive;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();

    // Runtime state, created in Awake.
    protected Character m_character;
    protected ZNetView m_nview;
    private List<Vector3> m_path = new List<Vector3>();
    private bool m_lastFindPathResult;
    private Vector3 m_lastFindPathTarget;
    private Vector3 m_randomMoveTarget;
    private bool m_haveRandomMoveTarget;
    private float m_randomMoveUpdateTimer;
    private float m_randomMoveStartTime;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_path = new List<Vector3>();
        m_randomMoveStartTime = Time.time + m_randomMoveInterval;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_alerted = zdo.GetBool("alert", false);
        if (!m_nview.IsOwner()) return;
        if (zdo.GetLong("spawntime", 0L) == 0L) zdo.Set("spawntime", NowTicks());
        if (!zdo.GetBool("spawnpointSet", false)) { zdo.Set("spawnpoint", transform.position); zdo.Set("spawnpointSet", true); }
    }

    private static long NowTicks()
    {
        double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        return TimeSpan.FromSeconds(seconds).Ticks + 1;
    }

    /// <summary>The AI of every enabled, locally owned, living character runs each frame.</summary>
    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt) { return true; }

    public TimeSpan GetTimeSinceSpawned()
    {
        if (m_nview == null || !m_nview.IsValid()) return TimeSpan.Zero;
        long spawned = m_nview.GetZDO().GetLong("spawntime", 0L);
        if (spawned == 0L) return TimeSpan.Zero;
        return new TimeSpan(Math.Max(0L, NowTicks() - spawned));
    }

    // ---- patrol point ----

    public void SetPatrolPoint() { SetPatrolPoint(transform.position); }

    private void SetPatrolPoint(Vector3 point)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("patrol", true);
        m_nview.GetZDO().Set("patrolPoint", point);
        m_haveRandomMoveTarget = false;
    }

    public void ResetPatrolPoint()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("patrol", false);
        m_haveRandomMoveTarget = false;
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = transform.position;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool("patrol", false)) return false;
        point = m_nview.GetZDO().GetVec3("patrolPoint", transform.position);
        return true;
    }

    protected Vector3 GetSpawnPoint()
    {
        if (m_nview == null || !m_nview.IsValid()) return transform.position;
        return m_nview.GetZDO().GetVec3("spawnpoint", transform.position);
    }

    // ---- alert ----

    public bool IsAlerted() { return m_alerted; }

    protected void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
    }

    // ---- movement ----

    private bool HavePath(Vector3 target)
    {
        // HavePath always reports success in this stub. In the game, it asks the path-finding
        // system whether the target can be reached.
        m_lastFindPathTarget = target;
        m_lastFindPathResult = true;
        return true;
    }

    /// <summary>Steers straight toward the point; true once within dist of it (horizontally).</summary>
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // This stub steers in a straight line toward the point. The game follows a path found on
        // its navigation mesh, so here obstacles and water are not walked around, and m_avoidWater
        // and m_avoidFire have no effect.
        m_lastFindPathTarget = point;
        m_lastFindPathResult = true;
        m_path.Clear();
        m_path.Add(point);
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        float distance = offset.magnitude;
        if (distance <= Mathf.Max(0.05f, dist)) { StopMoving(); return true; }
        Vector3 dir = offset / distance;
        float speed = run ? m_character.m_runSpeed : (m_character.m_speed > 0f ? m_character.m_speed : m_character.m_walkSpeed);
        float step = speed * Mathf.Max(dt, 0.0001f);
        float remaining = distance - dist * 0.5f;
        float scale = step > remaining && step > 0f ? Mathf.Clamp01(remaining / step) : 1f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir * scale);
        m_character.SetLookDir(dir, 0f);
        return false;
    }

    /// <summary>Wanders to random points within distance of a point, a new one every interval;
    /// a creature that has just appeared stands until its first interval has passed.</summary>
    private void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (Time.time < m_randomMoveStartTime) { StopMoving(); return; }
        m_randomMoveUpdateTimer -= dt;
        Vector3 fromCenter = m_randomMoveTarget - point; fromCenter.y = 0f;
        if (!m_haveRandomMoveTarget || m_randomMoveUpdateTimer <= 0f || fromCenter.magnitude > distance + 0.01f)
        {
            Vector2 circle = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, distance);
            m_randomMoveTarget = point + new Vector3(circle.x, 0f, circle.y);
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(m_randomMoveTarget, out ground)) m_randomMoveTarget.y = ground;
            m_haveRandomMoveTarget = true;
            m_randomMoveUpdateTimer = UnityEngine.Random.Range(m_randomMoveInterval * 0.5f, Mathf.Max(0.5f, m_randomMoveInterval));
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, run);
    }

    protected void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }

    protected bool MoveToPoint(float dt, Vector3 point, float dist, bool run) { return MoveTo(dt, point, dist, run); }
    protected void Wander(float dt, Vector3 point, float distance, bool run) { RandomMovementArroundPoint(dt, point, distance, run); }

    protected void LookAt(Vector3 point)
    {
        if (m_character == null) return;
        m_character.SetLookDir(point - m_character.GetEyePoint(), 0f);
    }

    // ---- enemies ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        if (m_character == null) return null;
        return FindClosestCreature(transform, m_character.GetEyePoint(), m_hearRange, m_viewRange, m_viewAngle,
            IsAlerted(), m_mistVision, m_passiveAggresive, true, true, true, null);
    }

    /// <summary>The nearest enemy of me that it can hear or see, among onlyTargets when given.</summary>
    public static Character FindClosestCreature(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, bool passiveAggresive, bool includePlayers, bool includeTamed, bool includeEnemies,
        List<Character> onlyTargets)
    {
        Character self = me == null ? null : me.GetComponent<Character>();
        List<Character> candidates = onlyTargets ?? Character.GetAllCharacters();
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character candidate in candidates)
        {
            if (candidate == null || candidate == self || candidate.IsDead()) continue;
            if (!includePlayers && candidate.IsPlayer()) continue;
            if (!includeTamed && candidate.IsTamed()) continue;
            if (includeEnemies && self != null && !IsEnemy(self, candidate)) continue;
            float distance = Vector3.Distance(me.position, candidate.transform.position);
            if (distance >= bestDistance) continue;
            bool sensed = distance <= hearRange || CanSeeTarget(me, eyePoint, viewRange, viewAngle, alerted, mistVision, candidate);
            if (!sensed) continue;
            best = candidate;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>In range, inside the view cone (any direction when alerted), and in line of sight.</summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (me == null || target == null) return false;
        Vector3 center = target.GetCenterPoint();
        Vector3 delta = center - eyePoint;
        if (delta.magnitude > viewRange) return false;
        if (!alerted && viewAngle < 360f)
        {
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            Vector3 forward = new Vector3(me.forward.x, 0f, me.forward.z);
            if (flat.sqrMagnitude > 0.0001f && forward.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > viewAngle * 0.5f) return false;
        }
        // The mistVision argument is ignored in this stub. In the game, mist blocks a creature's
        // sight unless it has mist vision.
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "viewblock", "Default_small");
        foreach (RaycastHit hit in Physics.RaycastAll(eyePoint, delta.normalized, delta.magnitude, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(me) || hit.collider.transform.IsChildOf(target.transform)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Players, player-spawned and tamed characters are on one side; every other faction except
    /// the Dverger is their enemy. Characters of the other factions are not enemies of each other.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayerSide = PlayerSide(a), bPlayerSide = PlayerSide(b);
        if (aPlayerSide == bPlayerSide) return false;
        Character other = aPlayerSide ? b : a;
        return other.GetFaction() != Character.Faction.Dverger;
    }

    private static bool PlayerSide(Character character)
    {
        Character.Faction faction = character.GetFaction();
        return faction == Character.Faction.Players || faction == Character.Faction.PlayerSpawned || character.IsTamed();
    }

    /// <summary>Walks away from the players and despawns once none is within 64 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MoveAwayAndDespawn(float dt, bool run)
    {
        Player closest = null; float closestDistance = float.MaxValue;
        foreach (Player player in Player.GetAllPlayers())
        {
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < closestDistance) { closest = player; closestDistance = distance; }
        }
        if (closest == null || closestDistance > 64f)
        {
            if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
            return true;
        }
        Vector3 away = transform.position - closest.transform.position; away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = transform.forward;
        MoveTo(dt, transform.position + away.normalized * 10f, 0f, run);
        return false;
    }

    protected bool Despawn(float dt, bool run) { return MoveAwayAndDespawn(dt, run); }
}
