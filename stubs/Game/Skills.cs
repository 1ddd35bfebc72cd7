// Stand-in for the game's Skills: a player's skills, here a record of what was raised.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Jump, Sneak, Run, Swim }

    // How many raises each skill got, and the sum of their amounts.
    public readonly Dictionary<SkillType, int> m_raises = new Dictionary<SkillType, int>();
    public readonly Dictionary<SkillType, float> m_raised = new Dictionary<SkillType, float>();

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        m_raises.TryGetValue(skillType, out int count);
        m_raised.TryGetValue(skillType, out float sum);
        m_raises[skillType] = count + 1;
        m_raised[skillType] = sum + factor;
    }
}
