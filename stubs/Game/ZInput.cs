// Stand-in for the game's ZInput: the game's named buttons (keyboard and controller).
using System.Collections.Generic;

public class ZInput
{
    // Stands in for the host: the buttons now held down, by name, e.g. "JoyLStick".
    public static readonly HashSet<string> m_heldButtons = new HashSet<string>();

    public static bool GetButton(string name) => m_heldButtons.Contains(name);
}
