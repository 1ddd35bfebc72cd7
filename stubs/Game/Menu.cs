// Stand-in for the game's Menu: the in-game menu, open or not.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}
