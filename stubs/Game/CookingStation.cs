// Stand-in for the game's CookingStation: ovens and cooking racks, with the steam of their slots.
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    // The food slots; each may carry a steam ParticleSystem.
    public Transform[] m_slots = new Transform[0];
    public ParticleSystem[] m_donePS = new ParticleSystem[0];
    public ParticleSystem[] m_burntPS = new ParticleSystem[0];
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
}
