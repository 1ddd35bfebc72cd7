// Stand-in for the game's EnvMan: the environment, here the wind.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    public float m_windIntensity = 0.5f;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
}
