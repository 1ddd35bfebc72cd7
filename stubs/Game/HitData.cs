// Stand-in for the game's HitData: one hit, its damage by type, tool tier, skill and where it landed.
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public float m_pushForce;
    public float m_radius;
    public Collider m_hitCollider;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Character m_attackerCharacter;

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    /// <summary>
    /// Returns the stored character as it is; in Valheim the attacker is looked up each time from
    /// its network id through the scene.
    /// </summary>
    public Character GetAttacker() => m_attackerCharacter;
    public HitData Clone() => (HitData)MemberwiseClone();
    public bool CheckToolTier(int minToolTier) => m_toolTier >= minToolTier;

    public float GetTotalDamage()
    {
        var d = m_damage;
        return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }

    // Each damage type is scaled by its modifier; the modifier reported is the pickaxe one.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= Factor(modifiers.m_blunt); m_damage.m_slash *= Factor(modifiers.m_slash);
        m_damage.m_pierce *= Factor(modifiers.m_pierce); m_damage.m_chop *= Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= Factor(modifiers.m_pickaxe); m_damage.m_fire *= Factor(modifiers.m_fire);
        m_damage.m_frost *= Factor(modifiers.m_frost); m_damage.m_lightning *= Factor(modifiers.m_lightning);
        m_damage.m_poison *= Factor(modifiers.m_poison); m_damage.m_spirit *= Factor(modifiers.m_spirit);
        significantModifier = modifiers.m_pickaxe;
    }

    static float Factor(DamageModifier m) =>
        m == DamageModifier.Resistant ? 0.5f : m == DamageModifier.VeryResistant ? 0.25f : m == DamageModifier.Weak ? 1.5f :
        m == DamageModifier.VeryWeak ? 2f : m == DamageModifier.Immune || m == DamageModifier.Ignore ? 0f : 1f;
}
