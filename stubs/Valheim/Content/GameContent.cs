// Stand-in for the game's prefab content (creatures, items, pieces, pickables, locations), written
// for this project. Every prefab is a plain GameObject with its components and fields set, kept under
// one inactive root "Prefabs" so that no prefab itself ever wakes. Missing art is a blank placeholder:
// a small empty mesh with bounds, one shared material, a small blank icon per item.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameContent
{
    /// <summary>The inactive root holding every prefab.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>Prefabs with a ZNetView (creatures, items, pieces, pickables, projectiles).</summary>
    public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();

    /// <summary>Item prefabs (ItemDrop), for ObjectDB.</summary>
    public static readonly List<GameObject> ItemPrefabs = new List<GameObject>();

    public static readonly List<Recipe> Recipes = new List<Recipe>();

    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
    private static Material s_material;

    static GameContent()
    {
        Engine.Resetting += Clear;
    }

    /// <summary>Builds every prefab (again, after a reset).</summary>
    public static void Build()
    {
        Clear();
        Root = new GameObject("Prefabs");
        Root.SetActive(false);
        Object.DontDestroyOnLoad(Root);
        s_material = new Material(Shader.Find("Standard")) { name = "placeholder" };
        BuildItems();
        BuildPieces();
        BuildCreatures();
        BuildLocations();
    }

    private static void Clear()
    {
        if (Root != null) Object.DestroyImmediate(Root);
        Root = null;
        NetworkPrefabs.Clear();
        ItemPrefabs.Clear();
        Recipes.Clear();
        Locations.Clear();
        s_byName.Clear();
    }

    /// <summary>A prefab of this content by name, or null.</summary>
    public static GameObject Get(string name)
    {
        return s_byName.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    private static ItemDrop Drop(string name) => Get(name).GetComponent<ItemDrop>();

    // ---- building blocks ----

    private static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.SetParent(Root.transform, false);
        s_byName[name] = go;
        return go;
    }

    /// <summary>A prefab with a ZNetView, known to ZNetScene.</summary>
    private static GameObject Networked(string name, string layer, bool persistent)
    {
        GameObject go = Prefab(name, layer);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        NetworkPrefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    /// <summary>An empty mesh whose bounds are the given box.</summary>
    private static Mesh BoxMesh(string name, Vector3 center, Vector3 size)
    {
        return new Mesh { name = name, bounds = new Bounds(center, size) };
    }

    /// <summary>A MeshFilter and MeshRenderer drawing a placeholder box.</summary>
    private static MeshRenderer Visual(GameObject go, Vector3 center, Vector3 size)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(go.name, center, size);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = s_material;
        return renderer;
    }

    /// <summary>A blank 4x4 icon of its own, tinted from the name so that icons differ.</summary>
    private static Sprite Icon(string name)
    {
        var texture = new Texture2D(4, 4) { name = name + "_icon" };
        int hash = name.GetStableHashCode();
        var colour = new Color32((byte)hash, (byte)(hash >> 8), (byte)(hash >> 16), 255);
        var pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        texture.SetPixels32(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static Piece.Requirement Cost(string item, int amount)
    {
        return new Piece.Requirement { m_resItem = Drop(item), m_amount = amount, m_recover = true };
    }
}
