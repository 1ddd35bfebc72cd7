// Stand-in for the game's Plant: a crop or sapling, updated in rounds by the game.
using UnityEngine;

public class Plant : MonoBehaviour
{
    // The time of the plant's last update; 0 before the first.
    public float m_updateTime;
    // How many updates the plant got.
    public int m_updates;

    // One round: a plant whose last update is more than 10 s old is skipped, and stays skipped,
    // since its update time is never moved on again.
    public void SUpdate(float time)
    {
        if (m_updateTime > 0f && time - m_updateTime > 10f) return;
        m_updateTime = time;
        m_updates++;
    }

    // What the plant grows into, the effect it plays as it grows up, and its view.
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public EffectList m_growEffect = new EffectList();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Grown up: the grow effect plays, one of the grown prefabs is made in its place and the plant goes.
    public void Grow()
    {
        m_growEffect.Create(transform.position, transform.rotation);
        UnityEngine.Object.Instantiate(m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        UnityEngine.Object.Destroy(gameObject);
    }
}
