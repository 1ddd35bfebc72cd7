// Stand-in for the game's ItemDrop: an item lying in the world, and the item data type that others use.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
    }

    // What every item of a kind shares: its name and how it wears.
    public class SharedData
    {
        public string m_name = "";
        public bool m_useDurability;
        public float m_useDurabilityDrain = 1f;
    }
}
