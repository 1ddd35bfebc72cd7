// Stand-in for the game's EffectFade: drives an effect's sound, setting its volume from a base each frame.
using UnityEngine;

public class EffectFade : MonoBehaviour
{
    public AudioSource m_audioSource;
    // The volume set on the sound each frame, taken from the sound when the fader wakes.
    public float m_baseVolume = 1f;

    public void Awake()
    {
        m_audioSource = GetComponentInChildren<AudioSource>();
        if (m_audioSource != null) m_baseVolume = m_audioSource.volume;
    }

    public void Update()
    {
        if (m_audioSource != null) m_audioSource.volume = m_baseVolume;
    }
}
