// Stand-in for the game's DungeonDB: every dungeon room, found by its hash.
using System.Collections.Generic;
using UnityEngine;

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public readonly Dictionary<int, RoomData> m_roomByHash = new Dictionary<int, RoomData>();

    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public RoomData GetRoom(int hash) => m_roomByHash.TryGetValue(hash, out var room) ? room : null;
}
