// Stand-in for the game's EnvMan: the environment, here the wind, the fog and the light.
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

    // The sun, and the environment now set; a test sets them.
    public Light m_dirLight;
    public EnvSetup m_currentEnv = new EnvSetup();
    // The time of day from 0 to 1; a test sets it.
    public float m_dayFraction;

    public float GetDayFraction() => m_dayFraction;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    // Each frame the game sets the current environment (here as full day).
    public void Update() => SetEnv(m_currentEnv, 1f, 0f, 0f, 0f, Time.deltaTime);

    // Sets the fog density, the ambient light and the sun from the environment's day values.
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.fogDensity = env.m_fogDensityDay;
        RenderSettings.ambientLight = env.m_ambColorDay;
        if (m_dirLight != null) m_dirLight.intensity = env.m_lightIntensityDay;
    }
}
