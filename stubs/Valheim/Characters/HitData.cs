// Stand-in for the game's HitData (one hit: damage by type, point, direction, attacker), written for this project.
using System;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>Damage to characters: every type but chop and pickaxe.</summary>
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public DamageTypes Clone() { return this; }

        /// <summary>Armour takes the physical and elemental types down by the same rule each.</summary>
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f) return;
            float total = m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float reduced = ArmorReduced(total, armor);
            Modify(reduced / total);
        }

        /// <summary>Less than half the damage in armour subtracts; more scales down by damage/(4·armour).</summary>
        private static float ArmorReduced(float damage, float armor)
        {
            if (armor < damage / 2f) return damage - armor;
            return damage * Mathf.Clamp01(damage / (armor * 4f));
        }
    }

    public DamageTypes m_damage;
    /// <summary>
    /// Nothing in these stubs' damage path reads the push force, stagger multiplier, the dodge and
    /// block flags or the status effect hash. The game uses them for knockback, stagger, dodging,
    /// blocking and effects applied on hit.
    /// </summary>
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;

    [NonSerialized] private Character m_attackerCharacter;

    public HitData() { }

    public HitData Clone() { return (HitData)MemberwiseClone(); }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker == null ? ZDOID.None : attacker.GetZDOID();
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance == null ? null : instance.GetComponent<Character>();
    }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public void ApplyArmor(float armor) { m_damage.ApplyArmor(armor); }

    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
}
