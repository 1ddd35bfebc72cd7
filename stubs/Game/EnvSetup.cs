// Stand-in for the game's EnvSetup: one environment's fog and light, here only the day's.
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensityDay = 0.01f;
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f);
    public float m_lightIntensityDay = 1f;
}
