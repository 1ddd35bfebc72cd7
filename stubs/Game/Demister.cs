// Stand-in for the game's Demister: the component that clears the mist around it.
using UnityEngine;

public class Demister : MonoBehaviour
{
}
