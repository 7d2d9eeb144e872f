// Stand-in for the game's Projectile (a flying arrow that falls and hits the first thing it passes), written for this project.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_ttl = 4f;
    /// <summary>
    /// Setup stores this value, but it is never used, so a hit here makes no noise, whereas in the
    /// game a projectile hit alerts nearby creatures.
    /// </summary>
    public float m_hitNoise = 50f;

    // Runtime state, set by Setup.
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_launched;
    private bool m_didHit;
    private float m_age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        m_launched = true;
        m_age = 0f;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);
    }

    public Character GetOwner() { return m_owner; }

    /// <summary>Moves along the falling path and stops at the first collider it crosses.</summary>
    private void FixedUpdate()
    {
        if (!m_launched || m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl) { Remove(); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 to = from + m_vel * dt;
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        if (distance > 0.00001f)
        {
            RaycastHit[] hits = Physics.RaycastAll(from, delta / distance, distance, -1, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                if (m_owner != null && hit.collider.transform.IsChildOf(m_owner.transform)) continue;
                Character victim = hit.collider.GetComponentInParent<Character>();
                if (victim != null && m_owner != null && !m_owner.IsPlayer() && !BaseAI.IsEnemy(m_owner, victim)) continue;
                OnHit(hit, victim);
                return;
            }
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel.normalized, Vector3.up);
    }

    private void OnHit(RaycastHit hit, Character victim)
    {
        m_didHit = true;
        transform.position = hit.point;
        if (victim != null && !victim.IsDead() && m_originalHitData != null)
        {
            HitData data = m_originalHitData.Clone();
            data.m_point = hit.point;
            data.m_dir = m_vel.normalized;
            victim.Damage(data);
        }
        Remove();
    }

    private void Remove()
    {
        m_launched = false;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
