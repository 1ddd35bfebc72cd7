// Stand-in for the game's RandomSpawn: an object in a place's prefab that is there only by chance.
using UnityEngine;

public class RandomSpawn : MonoBehaviour
{
    // The chance, in percent, that the object is there.
    public float m_chanceToSpawn = 50f;
    public bool m_wasActive = true;

    // Notes how the object was before any roll.
    public void Prepare() { m_wasActive = gameObject.activeSelf; }

    // Rolls on Unity's shared random numbers: the object stays or is switched off.
    public void Randomize(Vector3 pos, Location loc, DungeonGenerator dg)
    {
        gameObject.SetActive(Random.value * 100f <= m_chanceToSpawn);
    }

    public void Reset() { gameObject.SetActive(m_wasActive); }
}
