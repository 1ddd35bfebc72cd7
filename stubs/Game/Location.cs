// Stand-in for the game's Location: the root of a place's prefab (a ruin, a camp, a dungeon entrance).
using UnityEngine;

public class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome;
    public bool m_useCustomInteriorTransform;
    public Transform m_interiorTransform;
    public DungeonGenerator m_generator;
}
