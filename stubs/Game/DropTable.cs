// Stand-in for the game's DropTable: the items something drops when it breaks.
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
    }

    // Every drop, m_stackMin times (at least once).
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        foreach (var drop in m_drops)
        {
            if (drop.m_item == null) continue;
            for (int i = 0; i < System.Math.Max(1, drop.m_stackMin); i++) list.Add(drop.m_item);
        }
        return list;
    }
}
