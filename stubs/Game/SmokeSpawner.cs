// Stand-in for the game's SmokeSpawner: sends up a smoke puff every m_interval seconds.
using System.Collections.Generic;
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
    // Every spawner now in the world.
    public static readonly List<SmokeSpawner> Instances = new List<SmokeSpawner>();
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    public float m_lastSpawnTime;

    public void Awake() { Instances.Add(this); }
    public void OnDestroy() { Instances.Remove(this); }

    // One puff: a copy of the smoke prefab, or a bare Smoke when there is none.
    public void Spawn(float time)
    {
        m_lastSpawnTime = time;
        GameObject go;
        if (m_smokePrefab != null) go = UnityEngine.Object.Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
        else { go = new GameObject("smoke"); go.transform.position = transform.position; }
        if (go.GetComponent<Smoke>() == null) go.AddComponent<Smoke>();
    }
}
