// Stand-in for the game's ZSFX: a sound effect with the game's own volume handling.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    // Multiplies the sound's volume: 1 is as made.
    public float m_volumeModifier = 1f;

    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
}
