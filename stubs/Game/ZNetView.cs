// Stand-in for the game's ZNetView: ties a GameObject to its ZDO and carries the object's RPCs.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // While set, a new view does not set itself up: no ZDO, so it is not a networked object.
    public static bool m_forceDisableInit;
    public ZDO m_zdo;
    // The RPC handlers, by the hash of their name.
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // Gets a ZDO of its own, owned by this session, with the prefab hash of its name. A copy of a
    // prefab starts clean: no ZDO and no handlers of the prefab's.
    public void Awake()
    {
        m_zdo = null;
        m_functions = new Dictionary<int, Delegate>();
        if (m_forceDisableInit) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_zdo = ZDOMan.instance != null ? ZDOMan.instance.CreateNewZDO(transform.position, prefab)
            : new ZDO { m_position = transform.position, m_prefab = prefab };
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // The object is gone, so the view no longer stands for its ZDO.
    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ReferenceEquals(ZNetScene.instance.FindInstance(m_zdo), this))
            ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        m_zdo?.Set("scale", scale);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // Calls the handler registered under the name, with this session as the sender. Nothing is
    // sent over a network: the parameters reach the handler as they are.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
