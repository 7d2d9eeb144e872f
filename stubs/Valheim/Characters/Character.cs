// Stand-in for the game's Character (health, damage, death, movement and looking), written for this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters,
        PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 4f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public GameObject m_visual;
    public Transform m_eye;

    // Runtime state, created in Awake.
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    private SEMan m_seman;
    private BaseAI m_baseAI;
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_grounded;
    private bool m_dead;
    private bool m_turnToLook;
    private Quaternion m_lookYaw = Quaternion.identity;
    private Vector3 m_lookDir = Vector3.forward;

    static Character()
    {
        Engine.Resetting += () => s_characters.Clear();
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_lookDir = m_lookYaw * Vector3.forward;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("Damage", RPC_Damage);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && float.IsNaN(zdo.GetFloat("health", float.NaN))) zdo.Set("health", GetMaxHealth());
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    /// <summary>The owner moves the body each frame along the move direction and keeps it on the ground.</summary>
    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_dead) return;
        float dt = Time.fixedDeltaTime;
        UpdateMotion(dt);
        UpdateCharacter(dt);
    }

    /// <summary>Per-frame work of subclasses on the owner (attacks).</summary>
    protected virtual void UpdateCharacter(float dt) { }

    private void UpdateMotion(float dt)
    {
        Vector3 position = transform.position;
        Vector3 step = m_moveDir; step.y = 0f;
        if (step.sqrMagnitude > 1f) step.Normalize();
        // In this stub the owner moves the transform directly to the next point, then snaps it to
        // the found ground height. There is no acceleration, jumping, swimming or collision, and
        // only a door counts as an obstacle. The game instead drives the Rigidbody's velocity
        // through physics.
        if (step.sqrMagnitude > 0.000001f && !Blocked(position, step * GetMoveSpeed() * dt)) position += step * GetMoveSpeed() * dt;
        bool followGround = m_body == null || m_body.useGravity;
        if (followGround)
        {
            float ground;
            m_grounded = FindGround(position, out ground);
            if (m_grounded) position.y = ground;
        }
        if (position != transform.position)
        {
            transform.position = position;
            if (m_body != null) m_body.position = position;
        }
        if (m_turnToLook) { transform.rotation = m_lookYaw; m_turnToLook = false; }
    }

    /// <summary>A door just ahead stops the walker (a closed one's leaf stands in the doorway; other pieces are walked through).</summary>
    private bool Blocked(Vector3 from, Vector3 move)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(from + Vector3.up * 0.5f, move, move.magnitude + GetRadius(), LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
            if (hit.collider.GetComponentInParent<Door>() != null) return true;
        return false;
    }

    private float GetMoveSpeed()
    {
        if (m_run) return m_runSpeed > 0f ? m_runSpeed : m_speed;
        return m_speed > 0f ? m_speed : m_walkSpeed;
    }

    /// <summary>
    /// Height of the ground under a point: the highest solid collider (not a character) within a
    /// step above it and below, else the world's ground height.
    /// </summary>
    private bool FindGround(Vector3 point, out float height)
    {
        height = 0f;
        bool found = false;
        Vector3 origin = point + Vector3.up * 1f;
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle", "Default_small");
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, 200f, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.collider.GetComponentInParent<Character>() != null) continue;
            if (!found || hit.point.y > height) { height = hit.point.y; found = true; }
        }
        if (found) return true;
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out height);
    }

    // ---- identity ----

    public virtual bool IsPlayer() { return false; }
    public Faction GetFaction() { return m_faction; }
    public string GetGroup() { return m_group; }
    public bool IsBoss() { return m_boss; }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public BaseAI GetBaseAI()
    {
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
        return m_baseAI;
    }

    public SEMan GetSEMan() { return m_seman; }

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("tamed", tamed);
    }

    // ---- health ----

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("health", Mathf.Min(health, GetMaxHealth()));
    }

    public float GetMaxHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat("max_health", m_health);
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealthPercentage() { return GetHealth() / Mathf.Max(1f, GetMaxHealth()); }

    public void Heal(float hp, bool showText = true)
    {
        // The showText argument is ignored here, so no floating heal number appears, unlike in the
        // game.
        if (m_dead || hp <= 0f) return;
        SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    public bool IsDead() { return m_dead; }

    // ---- damage ----

    /// <summary>Sends the hit to the owner of this character.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Damage(ZNet.GetUID(), hit);
        else m_nview.InvokeRPC("Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // This stub applies only the backstab bonus and, for players, armour. The hit's
        // resistances, blocking, dodging, stagger and push force are all ignored, and ApplyDamage
        // always gets DamageModifier.Normal. The game uses all of these when a character takes a
        // hit.
        if (m_dead || m_nview == null || !m_nview.IsOwner() || IsInvulnerable()) return;
        BaseAI ai = GetBaseAI();
        if (hit.m_backstabBonus > 1f && ai != null && !ai.IsAlerted()) hit.ApplyModifier(hit.m_backstabBonus);
        if (IsPlayer())
        {
            float bodyArmor = GetBodyArmor();
            hit.ApplyArmor(bodyArmor);
        }
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    protected virtual bool IsInvulnerable() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid()) return;
        float damage = hit.GetTotalDamage();
        float health = GetHealth() - damage;
        SetHealth(health);
        MonsterAI monster = GetBaseAI() as MonsterAI;
        if (monster != null) monster.OnDamaged(damage, hit.GetAttacker());
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        if (m_dead) return;
        // In the game a player who dies drops a tombstone and respawns at their spawn point. This
        // stub instead refills health on the spot and shows a message.
        if (IsPlayer())
        {
            // The player respawns where it fell, with full health.
            SetHealth(GetMaxHealth());
            Message(MessageHud.MessageType.Center, "You died");
            return;
        }
        m_dead = true;
        SetHealth(0f);
        SetMoveDir(Vector3.zero);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = GetEquipmentArmor();
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }

    /// <summary>Armour of the worn equipment; Humanoid sums its armour items.</summary>
    protected virtual float GetEquipmentArmor() { return 0f; }

    public virtual bool InAttack() { return false; }

    // ---- movement and looking ----

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public void SetRun(bool run) { m_run = run; }
    public bool IsRunning() { return m_run; }

    public bool IsOnGround()
    {
        if (m_body != null && !m_body.useGravity) return false;
        float ground;
        if (!FindGround(transform.position, out ground)) return m_grounded;
        return Mathf.Abs(transform.position.y - ground) < 0.1f;
    }

    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        // The turnSpeed argument is ignored. The yaw snaps to the new direction on the owner's
        // next FixedUpdate, while the game turns the character toward it gradually at the given
        // speed.
        if (dir.sqrMagnitude < 0.000001f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.000001f) m_lookYaw = Quaternion.LookRotation(flat.normalized, Vector3.up);
        m_turnToLook = true;
    }

    public Vector3 GetLookDir() { return m_lookDir; }
    protected Quaternion GetLookYaw() { return m_lookYaw; }
    protected void SetLookFields(Quaternion yaw, Vector3 dir) { m_lookYaw = yaw; m_lookDir = dir; }

    public Vector3 GetTopPoint()
    {
        Collider collider = GetComponent<Collider>();
        if (collider != null) { Bounds bounds = collider.bounds; return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z); }
        return transform.position + Vector3.up * 1.8f;
    }

    public Vector3 GetCenterPoint()
    {
        Collider collider = GetComponent<Collider>();
        if (collider != null) return collider.bounds.center;
        return transform.position + Vector3.up * 0.9f;
    }

    public Vector3 GetEyePoint()
    {
        if (m_eye != null) return m_eye.position;
        float height = GetTopPoint().y - transform.position.y;
        return transform.position + Vector3.up * Mathf.Max(0.3f, height * 0.9f);
    }

    public float GetRadius()
    {
        Collider collider = GetComponent<Collider>();
        return collider == null ? 0.5f : Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.z);
    }

    // ---- hover and messages ----

    public string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null) return tameable.GetHoverText();
        return GetHoverName();
    }

    public string GetHoverName()
    {
        if (Localization.instance != null) return Localization.instance.Localize(m_name);
        return m_name;
    }

    public virtual void Message(MessageHud.MessageType type, string msg) { }
}
