// Stand-in for the game's WearNTear: the wear of a built piece; every live one is kept in a list.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public ZNetView m_nview;

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    public void OnDestroy() { s_allInstances.Remove(this); }
}
