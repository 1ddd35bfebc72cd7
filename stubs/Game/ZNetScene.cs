// Stand-in for the game's ZNetScene: the networked prefabs, and the views of the ZDOs now loaded.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    // The prefab whose name has this hash.
    public GameObject GetPrefab(int hash)
    {
        foreach (var prefab in m_prefabs)
            if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) ? view : null;

    // Removes a networked object: its ZDO and the object itself.
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}
