// Stand-in for the game's Room: the root of a dungeon room's prefab.
using UnityEngine;

public class Room : MonoBehaviour
{
}
