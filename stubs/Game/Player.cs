// Stand-in for the game's Player: the local player, the ship it steers, and its messages and skills.
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Ship m_controlledShip;
    public bool m_teleporting, m_inBed, m_noPlacementCost, m_spawned;
    public Skills m_skills;
    // The last message shown to the player, and where.
    public string m_lastMessage;
    public MessageHud.MessageType m_lastMessageType;

    public Ship GetControlledShip() => m_controlledShip;
    public bool IsTeleporting() => m_teleporting;
    public bool InBed() => m_inBed;
    public bool NoCostCheat() => m_noPlacementCost;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, UnityEngine.Object icon = null)
    {
        m_lastMessageType = type;
        m_lastMessage = msg;
    }

    public Skills GetSkills()
    {
        if (m_skills == null) m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        return m_skills;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills().RaiseSkill(skill, value);

    // Called once the player has come into the world.
    public void OnSpawned() { m_spawned = true; }

    // The biome the player is in; a test sets it.
    public Heightmap.Biome m_currentBiome;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
}
