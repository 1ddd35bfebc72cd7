// Stand-in for the game's Ashlands heat blur effect: how strongly the air shimmers.
using UnityEngine;

public class HeatDistortion : MonoBehaviour
{
    public static HeatDistortion instance;
    public float m_intensity = 1f;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}
