// Stand-in for the game's Humanoid: a character with an inventory and items in hand.
public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    // The item in the right hand: the weapon or tool in use.
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}
