// Stand-in for the game's Attack (one swing or shot of a weapon), written for this project.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public float m_attackHitNoise = 30f;
    public float m_triggerDelay = 0.3f;
    public float m_attackDuration = 0.8f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_skillAccuracy;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;

    // Runtime state of one attack, set by Start.
    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private Rigidbody m_body;
    [NonSerialized] private ZSyncAnimation m_zanim;
    [NonSerialized] private CharacterAnimEvent m_animEvent;
    [NonSerialized] private VisEquipment m_visEquipment;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private ItemDrop.ItemData m_ammoItem;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered;
    [NonSerialized] private bool m_done;

    public Attack() { }

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (character == null || weapon == null) return false;
        m_character = character; m_body = body; m_zanim = zanim; m_animEvent = animEvent; m_visEquipment = visEquipment;
        m_weapon = weapon; m_ammoItem = null;
        if (IsProjectileAttack() && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) &&
            character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType, null) == null && character.GetAmmoItem() == null)
        {
            character.Message(MessageHud.MessageType.Center, "Out of " + weapon.m_shared.m_ammoType);
            return false;
        }
        // This stub neither checks nor spends stamina or eitr. The game refuses an attack the
        // character lacks stamina for and spends m_attackStamina when it starts.
        m_time = 0f; m_triggered = false; m_done = false;
        if (m_zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }

    /// <summary>Advances the attack: it hits or fires after the trigger delay and ends after its duration.</summary>
    public void Update(float dt)
    {
        if (m_done) return;
        if (m_character == null || m_character.IsDead()) { m_done = true; return; }
        // Here the hit fires on a timer after m_triggerDelay. In the game, an animation event
        // starts it, so m_animEvent goes unused in this stub.
        m_time += dt;
        // A player's bow draw fires when the attack is released.
        if (!m_triggered && m_time >= (m_bowDraw ? Mathf.Max(m_triggerDelay, m_drawDurationMin) : m_triggerDelay) && !(m_bowDraw && m_character.AttackHeld()))
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_triggered && m_time >= Mathf.Max(m_attackDuration, m_triggerDelay)) m_done = true;
    }

    public bool IsDone() { return m_done; }

    private bool IsProjectileAttack()
    {
        return m_attackType == AttackType.Projectile || m_attackProjectile != null ||
            (m_weapon != null && m_weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
    }

    private void OnAttackTrigger()
    {
        if (IsProjectileAttack())
        {
            ItemDrop.ItemData ammo;
            if (!UseAmmo(out ammo)) return;
            FireProjectileBurst();
            m_character.DrainEquipedItemDurability(m_weapon, 1f);
        }
        else DoMeleeAttack();
    }

    /// <summary>Takes one piece of the weapon's ammunition from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        m_ammoItem = null;
        string ammoType = m_weapon == null ? null : m_weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(ammoType)) return true;
        Inventory inventory = m_character.GetInventory();
        ItemDrop.ItemData ammo = m_character.GetAmmoItem();
        if (ammo == null || !inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != ammoType) ammo = inventory.GetAmmoItem(ammoType, null);
        if (ammo == null || ammo.m_stack <= 0) return false;
        inventory.RemoveItem(ammo, 1);
        ammoItem = ammo;
        m_ammoItem = ammo;
        return true;
    }

    /// <summary>Spawns the projectiles of one shot along the aim direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        Vector3 spawnPoint, aimDir;
        GetProjectileSpawnPoint(out spawnPoint, out aimDir);
        Attack ammoAttack = m_ammoItem == null ? null : m_ammoItem.m_shared.m_attack;
        GameObject prefab = ammoAttack != null && ammoAttack.m_attackProjectile != null ? ammoAttack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.m_shared.m_damages);
        hit.m_pushForce = m_forceMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_dir = aimDir;
        hit.SetAttacker(m_character);
        ModifyDamage(hit, 1f);
        // The draw percentage, m_projectileVelMin, the accuracy fields and m_projectileBursts are
        // ignored here. The game scales speed with bow draw, scatters shots by accuracy and fires
        // repeated bursts.
        float speed = m_projectileVel + (ammoAttack == null ? 0f : ammoAttack.m_projectileVel);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject shot = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir, Vector3.up));
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(m_character, aimDir * speed, m_attackHitNoise, hit.Clone(), m_weapon, m_ammoItem);
        }
    }

    /// <summary>Arrows leave in front of the eyes along the character's look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        aimDir = m_character.GetLookDir();
        if (aimDir.sqrMagnitude < 0.0001f) aimDir = m_character.transform.forward;
        aimDir.Normalize();
        Vector3 flat = new Vector3(aimDir.x, 0f, aimDir.z);
        if (flat.sqrMagnitude < 0.0001f) flat = m_character.transform.forward;
        spawnPoint = m_character.GetEyePoint() + flat.normalized * 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        hitData.m_damage.Modify(m_damageMultiplier * damageFactor);
        hitData.m_pushForce *= m_forceMultiplier;
    }

    /// <summary>Hits every character in front within range that the attacker may hurt.</summary>
    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position;
        Vector3 forward = m_character.transform.forward; forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
        MonsterAI ai = m_character.GetComponent<MonsterAI>();
        Character aiTarget = ai == null ? null : ai.GetTargetCreature();
        bool hitSomething = false;
        // This stub's melee hits only characters. The game's melee test also strikes other
        // damageable objects, such as trees and building pieces.
        foreach (Character victim in new List<Character>(Character.GetAllCharacters()))
        {
            if (victim == null || victim == m_character || victim.IsDead()) continue;
            if (m_character.IsPlayer() ? victim.IsPlayer() : (victim != aiTarget && !BaseAI.IsEnemy(m_character, victim))) continue;
            Vector3 offset = victim.transform.position - origin; offset.y = 0f;
            if (offset.magnitude > m_attackRange + victim.GetRadius() + 0.5f) continue;
            if (offset.sqrMagnitude > 0.01f && Vector3.Angle(forward, offset) > Mathf.Max(m_attackAngle, 60f) * 0.5f) continue;
            HitData hit = new HitData();
            hit.m_damage = m_weapon.m_shared.m_damages;
            hit.m_pushForce = 1f;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = offset.normalized;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.SetAttacker(m_character);
            ModifyDamage(hit, 1f);
            victim.Damage(hit);
            hitSomething = true;
        }
        if (hitSomething) m_character.DrainEquipedItemDurability(m_weapon, 1f);
    }
}
