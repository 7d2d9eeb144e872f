// Stand-in for the game's network view component (ZNetView), written for this project.
// Binds its object to a ZDO on Awake (a new one owned by this peer, or the saved one that
// ZNetScene.CreateObjects pre-binds) and runs object RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    /// <summary>The ZDO the next ZNetView to wake binds to (set by ZNetScene.CreateObjects).</summary>
    internal static ZDO s_nextZDO;
    /// <summary>While set, waking views bind no ZDO (used to rebuild a saved location's scenery).</summary>
    internal static bool s_suppressInit;

    private ZDO m_zdo;
    private Dictionary<int, Action<long, object[]>> m_functions;

    static ZNetView()
    {
        Engine.Resetting += () => { s_nextZDO = null; s_suppressInit = false; };
    }

    private void Awake()
    {
        m_functions = new Dictionary<int, Action<long, object[]>>();
        if (s_suppressInit) return;
        if (s_nextZDO != null)
        {
            m_zdo = s_nextZDO;
            s_nextZDO = null;
            if (m_syncInitialScale && m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) != Vector3.zero)
                transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        m_zdo.m_created = true;
        ZNetScene.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDO zdo = m_zdo;
        m_zdo = null;
        ZNetScene.RemoveInstance(zdo, this);
        // A temporary object that goes away takes its ZDO with it; a persistent one stays saved.
        if (!m_persistent && zdo.IsOwner() && !ZNetScene.ShuttingDown && ZDOMan.instance != null)
            ZDOMan.instance.RemoveZDO(zdo);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public void ResetZDO() { m_zdo = null; }

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID());
    }

    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).Trim() : name;
    }

    // RPC registration

    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0)));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1), ZRoutedRpc.Arg<V>(a, 2)));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1), ZRoutedRpc.Arg<V>(a, 2), ZRoutedRpc.Arg<B>(a, 3)));

    public void Unregister(string name)
    {
        if (m_functions != null) m_functions.Remove(name.GetStableHashCode());
    }

    private void Add(string name, Action<long, object[]> handler)
    {
        if (m_functions == null) m_functions = new Dictionary<int, Action<long, object[]>>();
        m_functions[name.GetStableHashCode()] = handler;
    }

    // RPC invocation: the owner's handler runs at once; a call to an object a remote peer owns is
    // routed to that peer.

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null && m_zdo.HasOwner() && !m_zdo.IsOwner() && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), method, parameters);
        else HandleRPC(ZNet.GetUID(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        HandleRPC(ZNet.GetUID(), method, parameters);

    /// <summary>Runs the handler with the given sender (host use: an RPC from a remote peer).</summary>
    public bool HandleRPC(long sender, string method, params object[] parameters)
    {
        if (m_zdo == null || m_functions == null) return false;
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) return false;
        handler(sender, parameters ?? new object[0]);
        return true;
    }
}
