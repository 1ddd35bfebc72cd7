// Stand-in for the game's Pickable: something picked by hand (a mushroom, a thistle, a crop), which drops its item.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Picked once: m_amount and the bonus of its item are dropped at its spot.
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        m_picked = true;
        for (int i = 0; i < m_amount + bonus; i++)
            UnityEngine.Object.Instantiate(m_itemPrefab, transform.position, Quaternion.identity);
    }
}
