// Stand-in for the game's ZDOMan: keeps the ZDOs of the world and finds them by zone.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    // This game's session id: the owner of the ZDOs it makes.
    public static long m_sessionID = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_position = position, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_uid = ZDOID.None;
    }

    // The ZDOs whose zone lies within `area` zones of `sector`, in either direction.
    public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (System.Math.Abs(zone.x - sector.x) <= area && System.Math.Abs(zone.y - sector.y) <= area)
                sectorObjects.Add(zdo);
        }
    }
}
