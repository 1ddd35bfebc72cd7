// Stand-in for the game's InventoryGui: the inventory screen, open or not.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}
