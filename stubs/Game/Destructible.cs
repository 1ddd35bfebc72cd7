// Stand-in for the game's Destructible: something that breaks when hit enough, such as a spawner.
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_destroyed;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Breaks it: its ZDO and object go.
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}
