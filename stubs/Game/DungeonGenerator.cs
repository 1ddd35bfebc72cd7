// Stand-in for the game's DungeonGenerator: builds a dungeon from rooms, rolled from its seed.
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public bool m_useCustomInteriorTransform;
    public bool m_addBaseSeedToRandomSpawn;
    public int m_seed;

    public int GetSeed() => m_seed;
}
