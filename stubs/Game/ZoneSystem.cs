// Stand-in for the game's ZoneSystem: 64 m zones, which of them are loaded, and the world's locations.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();

    // One kind of location: its prefab, found by the hash m_hash.
    public class ZoneLocation
    {
        public int m_hash;
        public SoftReference<GameObject> m_prefab;
    }

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    // Zones are centred on multiples of 64: x from -32 to 32 is zone 0, from 32 to 96 zone 1.
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)System.Math.Floor((point.x + c_ZoneSize / 2) / c_ZoneSize), (int)System.Math.Floor((point.z + c_ZoneSize / 2) / c_ZoneSize));

    // The centre of a zone, at height 0.
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => m_loadedZones.Contains(zone);

    public ZoneLocation GetLocation(int hash)
    {
        foreach (var location in m_locations)
            if (location != null && location.m_hash == hash) return location;
        return null;
    }
}
