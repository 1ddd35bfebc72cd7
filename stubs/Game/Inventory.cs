// Stand-in for the game's Inventory: a list of item stacks, counted and taken from by item name.
using System.Collections.Generic;

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    // Takes up to `amount` from the stacks of that name; emptied stacks go.
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory)
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = System.Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
    }
}
