// Stand-in for the game's Minimap: the map's mode and how far around the player it uncovers.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    // The radius the last UpdateExplore uncovered.
    public float m_lastExploreRadius;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    // Uncovers the map around the player, m_exploreRadius far.
    public void UpdateExplore(float dt, Player player)
    {
        if (player == null) return;
        m_lastExploreRadius = m_exploreRadius;
    }
}
