// Stand-in for the game's Beehive: makes honey, with a swarm of bees shown around it.
using UnityEngine;

public class Beehive : MonoBehaviour
{
    public GameObject m_beeEffect;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Shows the bees while the hive is a live networked object.
    public void UpdateBees()
    {
        if (m_beeEffect != null) m_beeEffect.SetActive(m_nview != null && m_nview.IsValid());
    }
}
