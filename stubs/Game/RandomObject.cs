// Stand-in for the game's RandomObject: of the objects in m_objects, one is picked and the rest are off.
using UnityEngine;

public class RandomObject : MonoBehaviour
{
    public GameObject[] m_objects = new GameObject[0];

    // Rolls on Unity's shared random numbers which one stays.
    public void Randomize(Vector3 pos, Location loc, DungeonGenerator dg)
    {
        if (m_objects.Length == 0) return;
        int pick = System.Math.Min((int)(Random.value * m_objects.Length), m_objects.Length - 1);
        for (int i = 0; i < m_objects.Length; i++)
            if (m_objects[i] != null) m_objects[i].SetActive(i == pick);
    }

    // All of them back on.
    public void Reset()
    {
        foreach (var o in m_objects) if (o != null) o.SetActive(true);
    }
}
