// Stand-in for the game's SpawnArea: the area a spawner brings creatures out over.
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public EffectList m_spawnEffects = new EffectList();
}
