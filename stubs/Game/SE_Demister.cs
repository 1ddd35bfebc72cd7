// Stand-in for the game's SE_Demister: the Wisplight's effect, which keeps its wisp beside the character.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public GameObject m_ballInstance;

    // Makes the wisp from its prefab if there is none yet, beside the character.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ballInstance == null) m_ballInstance = Instantiate(m_ballPrefab, m_character.transform.position, Quaternion.identity);
    }
}
