// Stand-in for the game's ParticleMist: the Mistlands mist, emitted by its particle system.
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public ParticleSystem m_ps;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}
