// Stand-in for the game's Piece: a building piece, with the effect played when it is placed.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public EffectList m_placeEffect = new EffectList();
}
