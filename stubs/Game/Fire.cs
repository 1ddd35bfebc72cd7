// Stand-in for the game's Fire: the Ashlands' spreading fire; every live fire is kept in a list.
using System.Collections.Generic;
using UnityEngine;

public class Fire : MonoBehaviour
{
    public static readonly List<Fire> s_fires = new List<Fire>();
    public SmokeSpawner m_smokeSpawner;
    // What each burn makes: puffs and sparks.
    public EffectList m_hitEffect = new EffectList();

    public void Awake()
    {
        s_fires.Add(this);
        if (m_smokeSpawner == null) m_smokeSpawner = GetComponentInChildren<SmokeSpawner>();
    }

    public void OnDestroy() { s_fires.Remove(this); }
}
