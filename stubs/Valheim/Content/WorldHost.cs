// Stand-in for the game's own start of a world (what the game does when a player starts a world as
// its server) and the host's entry points for player actions, written for this project.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class WorldHost
{
    /// <summary>Meadows ruins placed when a world starts: name and position (one within 110 m of the start).</summary>
    private static readonly (string name, Vector3 position)[] s_ruins =
    {
        ("WoodHouse2", new Vector3(60f, ZoneSystem.GroundHeight, 60f)),
        ("WoodHouse1", new Vector3(300f, ZoneSystem.GroundHeight, 0f)),
        ("WoodHouse2", new Vector3(-250f, ZoneSystem.GroundHeight, 250f)),
        ("WoodHouse1", new Vector3(0f, ZoneSystem.GroundHeight, -320f)),
    };

    /// <summary>
    /// Starts the named world as its server (loading &lt;dataDir&gt;/worlds/&lt;world&gt;.db when
    /// present): content, network, scene, items, zones and terrain, the game's windows, the camera,
    /// the local player at the origin, then the objects saved with the world.
    /// </summary>
    public static void Start(string world, string dataDir)
    {
        GameContent.Build();
        ZNet.StartServer(world, dataDir);
        ZNetScene scene = Create<ZNetScene>("_ZNetScene", s => s.m_prefabs = new List<GameObject>(GameContent.NetworkPrefabs));
        Create<ObjectDB>("_ObjectDB", db =>
        {
            db.m_items = new List<GameObject>(GameContent.ItemPrefabs);
            db.m_recipes = new List<Recipe>(GameContent.Recipes);
        });
        Create<ZoneSystem>("_ZoneSystem", z => z.m_locations = new List<ZoneSystem.ZoneLocation>(GameContent.Locations));
        CreateTerrain();
        Create<EnvMan>("_EnvMan");
        Create<Minimap>("_Minimap");
        Create<MessageHud>("_MessageHud");
        Create<Chat>("_Chat");
        Create<Menu>("_Menu");
        Create<Console>("_Console");
        Create<InventoryGui>("_InventoryGui");
        CreateCamera();
        SpawnPlayer();
        foreach (var ruin in s_ruins) ZoneSystem.instance.PlaceLocation(ruin.name, ruin.position, Quaternion.identity);
        scene.CreateObjects();
    }

    /// <summary>A component on its own new object, set up by init before it wakes.</summary>
    private static T Create<T>(string name, Action<T> init = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        init?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    /// <summary>Flat ground: a large box on layer terrain whose top is at the world's ground height.</summary>
    private static void CreateTerrain()
    {
        Heightmap heightmap = Create<Heightmap>("Terrain", h => { h.m_width = 8192; h.m_scale = 1f; });
        GameObject ground = heightmap.gameObject;
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.position = new Vector3(0f, ZoneSystem.GroundHeight, 0f);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -5f, 0f);
        box.size = new Vector3(8192f, 10f, 8192f);
    }

    /// <summary>The main camera; GameCamera keeps it at the local player's eye, looking where the player looks.</summary>
    private static void CreateCamera()
    {
        var go = new GameObject("_GameCamera");
        go.tag = "MainCamera";
        go.AddComponent<Camera>();
        go.AddComponent<GameCamera>();
    }

    private static void SpawnPlayer()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = Object.Instantiate(prefab, new Vector3(0f, ZoneSystem.GroundHeight, 0f), Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(player.GetPlayerID(), "Player");
    }

    private static Player LocalPlayer()
    {
        if (Player.m_localPlayer == null) throw new InvalidOperationException("No local player.");
        return Player.m_localPlayer;
    }

    /// <summary>Types a line into the game's console.</summary>
    public static void Console(string line)
    {
        if (global::Console.instance == null) throw new InvalidOperationException("No console.");
        global::Console.instance.TryRunCommand(line);
    }

    /// <summary>Turns the local player's view to look at a point.</summary>
    public static void Aim(Vector3 point) => LocalPlayer().SetLook(point);

    /// <summary>Moves the local player to a point.</summary>
    public static void Goto(Vector3 position) => LocalPlayer().Teleport(position);

    /// <summary>
    /// Places a piece of the held build tool's table (else the hammer's or the cultivator's, as
    /// the player takes up the tool) as the player does: the requirements are checked
    /// (Player.HaveRequirements) and taken from the player's inventory, the player is its creator.
    /// </summary>
    public static string Build(string prefab, Vector3 position, float yaw)
    {
        Player player = LocalPlayer();
        var tables = new List<PieceTable> { player.GetRightItem()?.m_shared.m_buildPieces };
        foreach (string tool in new[] { "Hammer", "Cultivator" })
        {
            GameObject item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(tool);
            if (item != null) tables.Add(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        }
        PieceTable table = tables.Find(t => t != null && t.m_pieces.Exists(p => p != null && p.name == prefab));
        GameObject source = table == null ? null : table.m_pieces.Find(p => p != null && p.name == prefab);
        if (source == null) return "Build: " + prefab + " is not a piece of the build tool.";
        Piece piece = source.GetComponent<Piece>();
        if (piece == null || piece.m_resources == null) return "Build: " + prefab + " has no requirements.";
        GameObject placed = player.PlacePiece(piece, position, Quaternion.Euler(0f, yaw, 0f));
        if (placed == null) return "Build: missing requirements for " + prefab + " (" + Requirements(piece) + ").";
        return "Built " + prefab + " at " + placed.transform.position;
    }

    private static string Requirements(Piece piece)
    {
        var parts = new List<string>();
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement != null && requirement.m_resItem != null)
                parts.Add(requirement.m_amount + " " + requirement.m_resItem.name);
        return string.Join(", ", parts);
    }

    /// <summary>
    /// A remote player connects: a peer with its own player character, whose ZDO (with its own
    /// "playerID") that peer owns.
    /// </summary>
    public static ZNetPeer Join(string playerName)
    {
        ZNetPeer peer = ZNet.instance.AddPeer(playerName);
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 2f)
            : new Vector3(2f, ZoneSystem.GroundHeight, 2f);
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        long id = 0;
        while (id == 0 || id == (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0)) id = new System.Random().NextInt64(1, long.MaxValue);
        player.SetPlayerID(id, playerName);
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(peer.m_uid);
        peer.m_characterID = zdo.m_uid;
        peer.m_refPos = at;
        System.Console.WriteLine("Player " + playerName + " connected (peer " + peer.m_uid + ", player " + id + ").");
        return peer;
    }

    /// <summary>The hammer's remove: the removable piece at a point within the player's reach goes (WearNTear.Remove).</summary>
    public static string Remove(Vector3 point)
    {
        if (Vector3.Distance(LocalPlayer().GetEyePoint(), point) > 8f) return "Remove: out of reach.";
        foreach (Collider collider in Physics.OverlapSphere(point, 0.5f))
        {
            Piece piece = collider.GetComponentInParent<Piece>();
            WearNTear wear = piece == null ? null : piece.GetComponent<WearNTear>();
            if (wear == null || !piece.CanBeRemoved()) continue;
            wear.Remove();
            return "Removed " + piece.name;
        }
        return "Remove: no removable piece there.";
    }

    /// <summary>A joined remote player's game client sends a routed RPC (text arguments, converted to the handler's types).</summary>
    public static bool Rpc(string playerName, string method, string[] args)
    {
        ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_playerName == playerName);
        if (peer == null) throw new InvalidOperationException("No remote player " + playerName + ".");
        return ZRoutedRpc.instance.Deliver(peer.m_uid, method, args);
    }

    /// <summary>What the screen shows: visible UI texts and buttons, the centre message, the hover text.</summary>
    public static List<string> Screen()
    {
        List<string> lines = Engine.VisibleUI();
        string center = MessageHud.instance == null ? "" : MessageHud.instance.GetCenterMessage();
        if (!string.IsNullOrEmpty(center)) lines.Add("Center: " + center);
        string hover = Player.m_localPlayer == null ? "" : Player.m_localPlayer.GetHoveringText();
        if (!string.IsNullOrEmpty(hover)) lines.Add("Hover: " + Localization.instance.Localize(hover).Replace("\n", " | "));
        return lines;
    }

    /// <summary>Clicks in the inventory window's grid ("player" or "container") as the game's grid does.</summary>
    public static bool ClickItem(string grid, string item, bool right)
    {
        bool done = InventoryGui.instance != null && InventoryGui.instance.ClickItem(grid, item, right);
        if (!done) System.Console.WriteLine("Host: no " + (item ?? "empty slot") + " in the " + grid + " grid.");
        return done;
    }

    /// <summary>Leaves the world: it is saved.</summary>
    public static void Quit()
    {
        if (ZNet.instance != null) ZNet.instance.SaveWorld(true);
    }
}
