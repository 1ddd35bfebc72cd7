// Stand-in for the game's TeleportWorld: a portal.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
}
