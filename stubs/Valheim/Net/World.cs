// Stand-in for the game's world and terrain (ZoneSystem with its locations, Location,
// Heightmap, TerrainComp, TerrainOp, TerrainModifier, WorldGenerator), written for this
// project. The world is flat: the ground is at ZoneSystem.GroundHeight everywhere, all of it
// Meadows. Terrain paint (cultivated ground) is kept in one saved ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    /// <summary>Height of the flat ground everywhere in the world.</summary>
    public const float GroundHeight = 37.65f;

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius;
        public int m_quantity = 1;
        public bool m_unique;

        public ZoneLocation() { }

        public ZoneLocation(string prefabName, GameObject prefab, float exteriorRadius)
        {
            m_prefabName = prefabName;
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab);
            m_exteriorRadius = exteriorRadius;
        }
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private List<LocationInstance> m_locationInstances;

    static ZoneSystem()
    {
        Engine.Resetting += () => s_instance = null;
    }

    private void Awake()
    {
        s_instance = this;
        m_locationInstances = new List<LocationInstance>();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public float GetGroundHeight(Vector3 p) => GroundHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GroundHeight;
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height)
    {
        height = GroundHeight;
        return true;
    }

    /// <summary>
    /// This is always true, whereas the game answers true only for zones it has loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l != null && l.m_prefabName == name);

    /// <summary>Placed locations (with those of the world file whose location is known).</summary>
    public List<LocationInstance> GetLocationList()
    {
        MergeSaved();
        return new List<LocationInstance>(m_locationInstances);
    }

    /// <summary>Host-only: makes a location known to the world.</summary>
    public ZoneLocation AddLocation(ZoneLocation location)
    {
        if (location != null && !m_locations.Contains(location)) m_locations.Add(location);
        return location;
    }

    /// <summary>
    /// Host-only: places a known location. Its prefab is instantiated there; when the world file
    /// already had it, its networked parts come back from their saved ZDOs instead, so only its
    /// scenery is built again.
    /// </summary>
    public bool PlaceLocation(string prefabName, Vector3 position, Quaternion rotation)
    {
        ZoneLocation location = GetLocation(prefabName);
        if (location == null) return false;
        MergeSaved();
        if (m_locationInstances.Exists(i => i.m_location == location && Vector3.Distance(i.m_position, position) < 0.5f))
            return true;
        bool saved = ZNet.instance != null && ZNet.instance.WasLocationSaved(prefabName, position);
        GameObject asset = location.m_prefab.GetAssetForHost();
        if (asset != null) Spawn(asset, position, rotation, saved);
        m_locationInstances.Add(new LocationInstance { m_location = location, m_position = position, m_placed = true });
        return true;
    }

    private static void Spawn(GameObject asset, Vector3 position, Quaternion rotation, bool networkedPartsSaved)
    {
        if (!networkedPartsSaved)
        {
            UnityEngine.Object.Instantiate(asset, position, rotation);
            return;
        }
        ZNetView.s_suppressInit = true;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(asset, position, rotation); }
        finally { ZNetView.s_suppressInit = false; }
        foreach (ZNetView view in go.GetComponentsInChildren<ZNetView>(true))
            if (view != null) UnityEngine.Object.DestroyImmediate(view.gameObject);
    }

    private void MergeSaved()
    {
        if (ZNet.instance == null) return;
        foreach (var record in ZNet.instance.m_savedLocationRecords)
        {
            ZoneLocation location = GetLocation(record.Key);
            if (location == null) continue;
            if (m_locationInstances.Exists(i => i.m_location == location && Vector3.Distance(i.m_position, record.Value) < 0.5f)) continue;
            m_locationInstances.Add(new LocationInstance { m_location = location, m_position = record.Value, m_placed = true });
        }
    }
}

/// <summary>The root component of a location prefab.</summary>
public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 10f;
    public float m_interiorRadius;
    public bool m_noBuild = true;
    public bool m_clearArea = true;
}

public class WorldGenerator
{
    private static WorldGenerator s_instance;
    public static WorldGenerator instance => s_instance;

    private readonly string m_worldName;

    static WorldGenerator()
    {
        Engine.Resetting += () => s_instance = null;
    }

    private WorldGenerator(string worldName) { m_worldName = worldName; }

    /// <summary>Host use: the world's generator (created by ZNet.StartServer).</summary>
    public static void Initialize(string worldName) { s_instance = new WorldGenerator(worldName); }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// Every point is Meadows, whereas the game's generator picks the biome from the world seed and
    /// the point's position.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy) => Heightmap.Biome.Meadows;

    public float GetHeight(float wx, float wy) => ZoneSystem.GroundHeight;
}

/// <summary>A square piece of flat terrain, m_width * m_scale metres wide, centred on its object.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    static Heightmap()
    {
        Engine.Resetting += () => s_heightmaps.Clear();
    }

    private void Awake() { s_heightmaps.Add(this); }

    private void OnDestroy() { s_heightmaps.Remove(this); }

    private float HalfSize => m_width * m_scale * 0.5f;

    private bool Overlaps(Vector3 point, float radius)
    {
        Vector3 c = transform.position;
        float half = HalfSize + radius;
        return Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half;
    }

    public static Biome FindBiome(Vector3 point) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.Overlaps(point, 0f)) return heightmap;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.Overlaps(point, radius) && !heightmaps.Contains(heightmap)) heightmaps.Add(heightmap);
    }

    public Biome GetBiome(Vector3 point) => FindBiome(point);

    public float GetHeight(Vector3 worldPos) => ZoneSystem.GroundHeight;

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = ZoneSystem.GroundHeight;
        return Overlaps(worldPos, 0f);
    }

    public bool IsCultivated(Vector3 worldPos) => Overlaps(worldPos, 0f) && TerrainComp.IsCultivated(worldPos);

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = GetComponent<TerrainComp>();
        return compiler != null ? compiler : gameObject.AddComponent<TerrainComp>();
    }
}

/// <summary>
/// Applies terrain operations. The ground stays flat; paint (dirt, cultivated, paved) is kept
/// as a list of painted areas in one saved world ZDO, the latest area covering a point wins.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    private struct Paint
    {
        public Vector3 m_center;
        public float m_radius;
        public bool m_square;
        public TerrainModifier.PaintType m_type;
    }

    /// <summary>
    /// All the world's paint goes into this one ZDO, whereas the game keeps a terrain compiler ZDO
    /// for each zone, holding that zone's height and paint data.
    /// </summary>
    private const string PrefabName = "_TerrainCompiler";
    private const string PaintKey = "paint";
    private static readonly List<Paint> s_paint = new List<Paint>();
    private static ZDOMan s_loadedFrom;
    private static ZDO s_zdo;

    static TerrainComp()
    {
        Engine.Resetting += () => { s_paint.Clear(); s_loadedFrom = null; s_zdo = null; };
    }

    /// <summary>
    /// Only the paint settings are used. The level, raise and smooth settings and the forward
    /// vector are ignored, so the ground never changes height, whereas in the game these settings
    /// reshape the terrain.
    /// </summary>
    public void DoOperation(Vector3 pos, Vector3 forward, TerrainOp.Settings modifier)
    {
        if (modifier == null || !modifier.m_paintCleared) return;
        Load();
        var paint = new Paint { m_center = pos, m_radius = modifier.m_paintRadius, m_square = modifier.m_square, m_type = modifier.m_paintType };
        if (s_paint.Count > 0 && SameArea(s_paint[s_paint.Count - 1], paint)) return;
        s_paint.Add(paint);
        Store();
    }

    internal static bool IsCultivated(Vector3 point)
    {
        Load();
        for (int i = s_paint.Count - 1; i >= 0; i--)
            if (Covers(s_paint[i], point)) return s_paint[i].m_type == TerrainModifier.PaintType.Cultivate;
        return false;
    }

    private static bool SameArea(Paint a, Paint b) =>
        a.m_center == b.m_center && a.m_radius == b.m_radius && a.m_square == b.m_square && a.m_type == b.m_type;

    private static bool Covers(Paint paint, Vector3 point)
    {
        float dx = point.x - paint.m_center.x, dz = point.z - paint.m_center.z;
        if (paint.m_square) return Mathf.Abs(dx) <= paint.m_radius && Mathf.Abs(dz) <= paint.m_radius;
        return dx * dx + dz * dz <= paint.m_radius * paint.m_radius;
    }

    private static void Load()
    {
        if (s_loadedFrom == ZDOMan.instance) return;
        s_loadedFrom = ZDOMan.instance;
        s_paint.Clear();
        s_zdo = null;
        if (ZDOMan.instance == null) return;
        int hash = PrefabName.GetStableHashCode();
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (zdo.GetPrefab() == hash) { s_zdo = zdo; break; }
        byte[] data = s_zdo == null ? null : s_zdo.GetByteArray(PaintKey);
        if (data == null) return;
        var pkg = new ZPackage(data);
        for (int i = pkg.ReadInt(); i > 0; i--)
            s_paint.Add(new Paint { m_center = pkg.ReadVector3(), m_radius = pkg.ReadSingle(), m_square = pkg.ReadBool(), m_type = (TerrainModifier.PaintType)pkg.ReadInt() });
    }

    private static void Store()
    {
        if (ZDOMan.instance == null) return;
        if (s_zdo == null || ZDOMan.instance.GetZDO(s_zdo.m_uid) != s_zdo)
        {
            s_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, PrefabName.GetStableHashCode());
            s_zdo.Persistent = true;
        }
        var pkg = new ZPackage();
        pkg.Write(s_paint.Count);
        foreach (Paint paint in s_paint)
        {
            pkg.Write(paint.m_center);
            pkg.Write(paint.m_radius);
            pkg.Write(paint.m_square);
            pkg.Write((int)paint.m_type);
        }
        s_zdo.Set(PaintKey, pkg.GetArray());
    }
}

/// <summary>A terrain operation placed in the world (e.g. the cultivator's): applies itself once, then goes.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType = TerrainModifier.PaintType.Dirt;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
    }

    public Settings m_settings = new Settings();

    private void Start()
    {
        float radius = Mathf.Max(Mathf.Max(m_settings.m_levelRadius, m_settings.m_paintRadius), Mathf.Max(m_settings.m_raiseRadius, m_settings.m_smoothRadius));
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, radius, heightmaps);
        foreach (Heightmap heightmap in heightmaps)
            heightmap.GetAndCreateTerrainCompiler().DoOperation(transform.position, transform.forward, m_settings);
        if (GetComponent<ZNetView>() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }

    public bool m_paintCleared = true;
    public TerrainModifier.PaintType m_paintType;
    public float m_paintRadius = 2f;
}
