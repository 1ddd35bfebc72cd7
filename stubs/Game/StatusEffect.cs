// Stand-in for the game's StatusEffect: an effect on a character, updated while it lasts.
using UnityEngine;

public class StatusEffect : Object
{
    public Character m_character;

    public virtual void UpdateStatusEffect(float dt) { }
}
