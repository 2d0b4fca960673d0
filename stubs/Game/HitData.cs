// Stands in for the game's HitData: one hit (damage parts, point, direction, attacker) and its nested damage types.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning, Freezing, Poisoned, Structural, Turret, Catapult, CinderFire, AshlandOcean }

    /// <summary>
    /// Lacks the game's Weak, VeryWeak, SlightlyWeak and Ignore modifiers.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, VeryResistant, SlightlyResistant, Immune }

    /// <summary>
    /// Unlike the game's flag set, this has no Chop, Pickaxe, Lightning or Spirit type, so
    /// GetModifier never reads m_lightning or m_spirit, LargestType never picks them, and
    /// DamageModifiers holds no chop or pickaxe entry.
    /// </summary>
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Poison }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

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

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Poison: return m_poison;
                default: return DamageModifier.Normal;
            }
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public short m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public float m_backstabBonus = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_radius;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public int m_variant;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    // The attacker as it was set, also for characters without a network id.
    private Character m_attackerCharacter;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    // Armour is a rule of the game; the plain stand-in leaves the damage as it is.
    public void ApplyArmor(float ac)
    {
    }

    // Reports the modifier of the largest damage part; scaling damage by it is a rule of the game, left out.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = modifiers.GetModifier(LargestType());
    }

    private DamageType LargestType()
    {
        DamageType largest = DamageType.Blunt;
        float most = m_damage.m_blunt;
        void Check(DamageType type, float value) { if (value > most) { most = value; largest = type; } }
        Check(DamageType.Slash, m_damage.m_slash);
        Check(DamageType.Pierce, m_damage.m_pierce);
        Check(DamageType.Fire, m_damage.m_fire);
        Check(DamageType.Frost, m_damage.m_frost);
        Check(DamageType.Poison, m_damage.m_poison);
        return largest;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        m_attackerCharacter = attacker;
    }

    public bool HaveAttacker() => GetAttacker() != null;

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null && m_attackerCharacter.GetZDOID() == m_attacker) return m_attackerCharacter;
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance != null ? instance.GetComponent<Character>() : null;
    }
}
