// Stand-in for the game's MessageHud: where a message to the player is shown.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
