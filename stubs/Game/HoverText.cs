// Stand-in for the game's HoverText: the text shown when the player looks at an object.
using UnityEngine;

public class HoverText : MonoBehaviour
{
    public string m_text = "";
}
