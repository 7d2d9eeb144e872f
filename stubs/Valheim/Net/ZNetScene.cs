// Stand-in for the game's networked scene (ZNetScene), written for this project. Knows the
// network prefabs by name hash, maps ZDOs to their live objects, creates objects for ZDOs that
// have none (saved ones after a restart) and destroys objects together with their ZDOs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    /// <summary>Live objects by ZDO, across scenes (a view may wake before the scene exists).</summary>
    private static readonly Dictionary<ZDO, ZNetView> s_instances = new Dictionary<ZDO, ZNetView>();
    internal static bool ShuttingDown;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    static ZNetScene()
    {
        Engine.Resetting += () => { s_instance = null; s_instances.Clear(); ShuttingDown = false; };
    }

    private void Awake()
    {
        s_instance = this;
        ShuttingDown = false;
        if (m_namedPrefabs == null) m_namedPrefabs = new Dictionary<int, GameObject>();
        IndexPrefabs();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>Host-only: adds a prefab to m_prefabs and to the name-hash lookup.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>Host-only: indexes every prefab of m_prefabs and m_nonNetViewPrefabs by name hash.</summary>
    public void IndexPrefabs()
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }

    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();

    public bool IsAreaReady(Vector3 point) => true;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        ZNetView view = zdo == null ? null : FindView(zdo);
        return view == null ? null : view.gameObject;
    }

    public ZNetView FindInstance(ZDO zdo) => FindView(zdo);

    public bool HaveInstance(ZDO zdo) => FindView(zdo) != null;

    internal static ZNetView FindView(ZDO zdo)
    {
        if (zdo == null || !s_instances.TryGetValue(zdo, out ZNetView view)) return null;
        return view != null ? view : null;
    }

    internal static void AddInstance(ZDO zdo, ZNetView view) { s_instances[zdo] = view; }

    internal static void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (s_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) s_instances.Remove(zdo);
    }

    /// <summary>
    /// Removes a networked object for every peer: OnZDODestroyed runs (here, on this process),
    /// then the ZDO and the object go. Objects without a view are simply destroyed.
    /// </summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo) ZDOMan.instance.DestroyZDO(zdo);
            else OnZDODestroyed(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>A ZDO was destroyed: its live object goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        ZNetView view = FindView(zdo);
        s_instances.Remove(zdo);
        if (view != null) UnityEngine.Object.Destroy(view.gameObject);
    }

    private void Update()
    {
        SyncTransforms();
        CreateObjects();
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        if (ZDOMan.instance != null)
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
                (zdo.Distant ? distant : near).Add(zdo);
        RemoveObjects(near, distant);
    }

    /// <summary>Copies every live object's transform into its ZDO (this process sees every peer's objects).</summary>
    internal void SyncTransforms()
    {
        foreach (var pair in s_instances)
        {
            ZNetView view = pair.Value;
            if (view == null) continue;
            pair.Key.SetPosition(view.transform.position);
            pair.Key.SetRotation(view.transform.rotation);
            pair.Key.Persistent = view.m_persistent;
        }
    }

    /// <summary>
    /// Creates the objects of ZDOs that have not had one this session (saved ZDOs after a
    /// restart, or ZDOs created without an object) from their prefab hash, the ZDO pre-bound.
    /// ZDOs whose prefab is not known yet wait for a later frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjects()
    {
        if (ZDOMan.instance == null || ShuttingDown) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.m_created || FindView(zdo) != null) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            CreateObject(zdo, prefab);
        }
    }

    private void CreateObject(ZDO zdo, GameObject prefab)
    {
        zdo.m_created = true;
        GameObject go = null;
        ZNetView.s_nextZDO = zdo;
        try
        {
            go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to create " + prefab.name + " for " + zdo + ": " + e);
        }
        finally
        {
            ZNetView.s_nextZDO = null;
        }
        if (go != null && FindView(zdo) == null)
        {
            Debug.LogWarning("Created " + prefab.name + " did not bind its ZDO " + zdo.m_uid + "; removed.");
            UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>Unloads live objects whose ZDO is in neither list (out of range); they load again later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        var gone = new List<ZDO>();
        foreach (var pair in s_instances)
            if (pair.Value == null || !keep.Contains(pair.Key)) gone.Add(pair.Key);
        foreach (ZDO zdo in gone)
        {
            ZNetView view = FindView(zdo);
            s_instances.Remove(zdo);
            if (view == null) continue;
            zdo.m_created = false;
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    /// <summary>Leaving the world: every networked object goes; the ZDOs stay for saving.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        ShuttingDown = true;
        foreach (ZNetView view in new List<ZNetView>(s_instances.Values))
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        s_instances.Clear();
    }
}
