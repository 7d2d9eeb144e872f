// Stand-in for the game's network session (ZNet, ZNetPeer) and routed RPCs (ZRoutedRpc), written
// for this project. This process is the server; remote players are peers the host adds, and
// their routed RPCs are delivered by the host. The world's ZDOs are saved to and loaded from
// <dataDir>/worlds/<world>.db.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_server;

    /// <summary>Routed RPCs sent to this peer (host use: what the remote client received).</summary>
    public readonly List<ZRoutedRpc.RoutedCall> m_received = new List<ZRoutedRpc.RoutedCall>();

    public long GetUID() => m_uid;
}

public class ZNet : MonoBehaviour
{
    private const string FileMagic = "VCWORLD";
    private const int FileVersion = 1;
    /// <summary>A new world starts on day 1 in the morning (fraction 0.3 of a 1800 s day).</summary>
    private const double NewWorldTime = 1800.0 * 1.3;

    private static ZNet s_instance;
    private static long s_uid;

    public static ZNet instance => s_instance;

    private string m_worldName = "";
    private string m_dataDir = "";
    private long m_worldUID;
    private bool m_isServer = true;
    private double m_netTimeAtStart;
    private double m_unityTimeAtStart;
    private List<ZNetPeer> m_peers;
    internal List<KeyValuePair<string, Vector3>> m_savedLocationRecords;

    static ZNet()
    {
        Engine.Resetting += () => { s_instance = null; s_uid = 0L; };
    }

    private void Awake()
    {
        s_instance = this;
        m_peers = new List<ZNetPeer>();
        m_savedLocationRecords = new List<KeyValuePair<string, Vector3>>();
        m_netTimeAtStart = NewWorldTime;
        m_unityTimeAtStart = Time.timeAsDouble;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        // A peer's reference position follows its character.
        if (ZDOMan.instance == null) return;
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character != null) peer.m_refPos = character.GetPosition();
        }
        // As the game hands objects over: a persistent object outside its owner's active area
        // passes to the player (this one first, then the peers) whose area holds it.
        if (m_peers.Count == 0) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!zdo.Persistent || Holds(zdo.GetOwner(), zdo.GetPosition())) continue;
            if (Holds(s_uid, zdo.GetPosition())) zdo.SetOwner(s_uid);
            else foreach (ZNetPeer peer in m_peers) if (Holds(peer.m_uid, zdo.GetPosition())) { zdo.SetOwner(peer.m_uid); break; }
        }
    }

    /// <summary>A player's active area: its 64 m zone and the eight around it.</summary>
    private bool Holds(long uid, Vector3 point)
    {
        ZNetPeer peer = uid == s_uid ? null : GetPeer(uid);
        if (uid != s_uid && peer == null) return false;
        Vector3 at = peer == null ? GetReferencePosition() : peer.m_refPos;
        return Mathf.Abs(Zone(point.x) - Zone(at.x)) <= 1 && Mathf.Abs(Zone(point.z) - Zone(at.z)) <= 1;
    }

    private static int Zone(float coordinate) => Mathf.FloorToInt((coordinate + 32f) / 64f);

    /// <summary>Where this peer's view of the world is centred: the local player.</summary>
    public Vector3 GetReferencePosition() =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    /// <summary>
    /// Host-only: starts this process as the server of the named world, loading
    /// &lt;dataDir&gt;/worlds/&lt;world&gt;.db when it exists.
    /// </summary>
    public static ZNet StartServer(string world, string dataDir)
    {
        s_uid = NewID();
        var go = new GameObject("_NetworkRoot");
        ZNet net = go.AddComponent<ZNet>();
        net.m_worldName = world;
        net.m_dataDir = dataDir;
        new ZDOMan();
        new ZRoutedRpc(true);
        WorldGenerator.Initialize(world);
        if (!net.LoadWorld()) net.m_worldUID = NewID();
        return net;
    }

    private static long NewID()
    {
        long id = 0;
        var random = new System.Random();
        while (id == 0) id = random.NextInt64(1, long.MaxValue);
        return id;
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;

    /// <summary>Host use: the data folder this world is saved under.</summary>
    public string GetDataDir() => m_dataDir;

    public string GetWorldPath() => Path.Combine(m_dataDir ?? "", "worlds", m_worldName + ".db");

    public double GetTimeSeconds() => m_netTimeAtStart + (Time.timeAsDouble - m_unityTimeAtStart);

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    /// <summary>Sets the network clock (host use, e.g. to skip time).</summary>
    public void SetNetTime(double seconds)
    {
        m_netTimeAtStart = seconds;
        m_unityTimeAtStart = Time.timeAsDouble;
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public int GetNrOfPlayers() => m_peers.Count + 1;

    /// <summary>Host-only: a remote player connects; its character ZDO is set by the caller.</summary>
    public ZNetPeer AddPeer(string playerName)
    {
        var peer = new ZNetPeer { m_uid = NewID(), m_playerName = playerName ?? "" };
        m_peers.Add(peer);
        return peer;
    }

    /// <summary>
    /// Host-only: a remote player disconnects: its character goes, the other objects it owned
    /// return to the server.
    /// </summary>
    public void RemovePeer(long uid)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null) return;
        m_peers.Remove(peer);
        if (ZDOMan.instance == null) return;
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        GameObject body = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(peer.m_characterID);
        if (body != null) ZNetScene.instance.Destroy(body);
        else if (character != null) ZDOMan.instance.DestroyZDO(character);
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (zdo.GetOwner() == uid) zdo.SetOwner(s_uid);
    }

    /// <summary>Leaving the world: saves, then the scene shuts down.</summary>
    public void Shutdown()
    {
        SaveWorld(true);
        if (ZNetScene.instance != null) ZNetScene.instance.Shutdown();
    }

    /// <summary>Writes every persistent ZDO, the clock and the placed locations to the world file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (ZDOMan.instance == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.SyncTransforms();
        var pkg = new ZPackage();
        pkg.Write(FileMagic);
        pkg.Write(FileVersion);
        pkg.Write(m_worldUID);
        pkg.Write(GetTimeSeconds());
        WriteLocations(pkg);
        var saved = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (ShouldSave(zdo)) saved.Add(zdo);
        pkg.Write(saved.Count);
        foreach (ZDO zdo in saved) zdo.Save(pkg);
        string path = GetWorldPath();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, pkg.GetArray());
        File.Move(temp, path, true);
        Debug.Log("World saved: " + m_worldName + " (" + saved.Count + " objects)");
    }

    private static bool ShouldSave(ZDO zdo)
    {
        ZNetView view = ZNetScene.FindView(zdo);
        return view != null ? view.m_persistent : true;
    }

    private static void WriteLocations(ZPackage pkg)
    {
        var records = new List<KeyValuePair<string, Vector3>>();
        if (ZoneSystem.instance != null)
        {
            foreach (var location in ZoneSystem.instance.GetLocationList())
                if (location.m_placed && location.m_location != null)
                    records.Add(new KeyValuePair<string, Vector3>(location.m_location.m_prefabName, location.m_position));
        }
        // Locations saved earlier but not known this session stay in the file.
        if (s_instance != null)
            foreach (var record in s_instance.m_savedLocationRecords)
                if (!records.Exists(r => r.Key == record.Key && Vector3.Distance(r.Value, record.Value) < 0.5f)) records.Add(record);
        pkg.Write(records.Count);
        foreach (var record in records)
        {
            pkg.Write(record.Key);
            pkg.Write(record.Value);
        }
    }

    private bool LoadWorld()
    {
        string path = GetWorldPath();
        if (!File.Exists(path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        if (pkg.ReadString() != FileMagic || pkg.ReadInt() != FileVersion)
            throw new InvalidDataException("Not a world file of this version: " + path);
        m_worldUID = pkg.ReadLong();
        SetNetTime(pkg.ReadDouble());
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string name = pkg.ReadString();
            m_savedLocationRecords.Add(new KeyValuePair<string, Vector3>(name, pkg.ReadVector3()));
        }
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) ZDOMan.instance.AddLoaded(ZDO.Load(pkg));
        Debug.Log("World loaded: " + m_worldName + " (" + count + " objects)");
        return true;
    }

    /// <summary>True when the world file had a location of this name placed at this spot.</summary>
    internal bool WasLocationSaved(string prefabName, Vector3 position)
    {
        foreach (var record in m_savedLocationRecords)
            if (record.Key == prefabName && Vector3.Distance(record.Value, position) < 0.5f) return true;
        return false;
    }
}

/// <summary>
/// RPCs addressed to peers by id. Handlers run on this process at once; calls addressed to a
/// remote peer are recorded on that peer; the host delivers a remote peer's calls with Deliver.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedCall
    {
        public long m_sender;
        public string m_method;
        public object[] m_parameters;
        public override string ToString() => m_method + "(" + string.Join(", ", m_parameters) + ")";
    }

    private static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    static ZRoutedRpc()
    {
        Engine.Resetting += () => s_instance = null;
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    public long GetServerPeerID() => ZNet.GetUID();

    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0)));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2)));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<B>(a, 3)));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Action<long, object[]> handler) => m_functions[name.GetStableHashCode()] = handler;

    /// <summary>Sends to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        parameters = parameters ?? new object[0];
        long self = ZNet.GetUID();
        if (targetPeerID == self || targetPeerID == Everybody) Handle(self, methodName, parameters);
        if (ZNet.instance == null || targetPeerID == self) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID)
                peer.m_received.Add(new RoutedCall { m_sender = self, m_method = methodName, m_parameters = parameters });
    }

    /// <summary>Host-only: a remote peer's routed RPC arrives at this server.</summary>
    public bool Deliver(long senderPeerID, string methodName, params object[] parameters) =>
        Handle(senderPeerID, methodName, parameters ?? new object[0]);

    private bool Handle(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var handler)) return false;
        handler(sender, parameters);
        return true;
    }

    internal static T Arg<T>(object[] args, int index)
    {
        object value = index < args.Length ? args[index] : null;
        if (value is T typed) return typed;
        if (value == null) return default(T);
        if (value is string id && typeof(T) == typeof(ZDOID))
            return (T)(object)new ZDOID(long.Parse(id.Split(':')[0]), uint.Parse(id.Split(':')[1]));
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
            return (T)Convert.ChangeType(value, typeof(T));
        return (T)value;
    }
}
