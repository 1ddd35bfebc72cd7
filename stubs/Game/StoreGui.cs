// Stand-in for the game's StoreGui: the trader's store screen, open or not.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}
