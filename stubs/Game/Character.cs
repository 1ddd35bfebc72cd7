// Stand-in for the game's Character: a creature or player, with how it moves and what it is doing.
using UnityEngine;

public class Character : MonoBehaviour
{
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    public Ship m_standingOnShip;
    public bool m_inAttack, m_sitting, m_attached;
    // The last contact the physics reported while touching something.
    public Collision m_lastCollision;

    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_currentVel;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public virtual bool InAttack() => m_inAttack;
    public virtual bool IsSitting() => m_sitting;
    public bool IsAttached() => m_attached;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, UnityEngine.Object icon = null) { }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // Called by the physics each step while touching a collider; notes the contact.
    public void OnCollisionStay(Collision collision) { m_lastCollision = collision; }

    // Whether the character is inside a dungeon or cave; a test sets it.
    public bool m_inInterior;
    public bool InInterior() => m_inInterior;
}
