// Stand-in for the game's BaseAI: a creature's mind, here whom it is after.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    // Every creature mind now in the world.
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();
    public Character m_targetCreature;

    public void Awake() { BaseAIInstances.Add(this); }
    public void OnDestroy() { BaseAIInstances.Remove(this); }

    public Character GetTargetCreature() => m_targetCreature;
}
