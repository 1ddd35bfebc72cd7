// Stand-in for the game's ShieldGenerator: a shield dome fed with fuel, with a warning loop when low.
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public float m_fuel = 10f;
    public float m_lowFuelLevel = 1f;
    public EffectList m_lowFuelLoopEffect = new EffectList();
    // The warning loops now playing, or null.
    public GameObject[] m_lowLoopInstances;
    public ZNetView m_nview;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateShield();
    }

    // Starts the low-fuel loops when the fuel runs low, and stops them when it is refilled.
    public void UpdateShield()
    {
        bool low = m_fuel <= m_lowFuelLevel;
        if (low && m_lowLoopInstances == null)
            m_lowLoopInstances = m_lowFuelLoopEffect.Create(transform.position, transform.rotation, transform);
        else if (!low && m_lowLoopInstances != null)
        {
            foreach (var loop in m_lowLoopInstances) if (loop != null) UnityEngine.Object.Destroy(loop);
            m_lowLoopInstances = null;
        }
    }
}
