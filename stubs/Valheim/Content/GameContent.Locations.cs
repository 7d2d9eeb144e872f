// Stand-in for the game's location prefabs (the Crypt2 burial chamber and the Meadows house ruins),
// written for this project. A location is a root with a Location component; its networked parts are
// copies of piece prefabs, its scenery plain meshes.
using UnityEngine;

public static partial class GameContent
{
    private static void BuildLocations()
    {
        Crypt();
        // A small ruined house: four floor tiles, a broken back wall and one side wall.
        Ruin("WoodHouse1", 8f,
            Part("wood_floor", -1f, 0f, -1f, 0f), Part("wood_floor", 1f, 0f, -1f, 0f),
            Part("wood_floor", -1f, 0f, 1f, 0f), Part("wood_floor", 1f, 0f, 1f, 0f),
            Part("woodwall", -1f, 0f, 2f, 0f), Part("woodwall", 1f, 0f, 2f, 0f),
            Part("woodwall", -2f, 0f, -1f, 90f), Part("woodwall", -2f, 0f, 1f, 90f),
            Part("wood_pole2", 2f, 0f, -2f, 0f));
        // A longer ruin with stone footings.
        Ruin("WoodHouse2", 10f,
            Part("wood_floor", 0f, 0f, -2f, 0f), Part("wood_floor", 0f, 0f, 0f, 0f), Part("wood_floor", 0f, 0f, 2f, 0f),
            Part("woodwall", 1f, 0f, 0f, 90f), Part("woodwall", 1f, 0f, 2f, 90f), Part("woodwall", 0f, 0f, 3f, 0f),
            Part("stone_wall_1x1", -1.5f, 0f, -3.5f, 0f), Part("stone_wall_1x1", 1.5f, 0f, -3.5f, 0f),
            Part("stone_floor_2x2", -3f, 0f, 0f, 0f));
    }

    private struct LocationPart
    {
        public string Prefab;
        public Vector3 Position;
        public float Yaw;
    }

    private static LocationPart Part(string prefab, float x, float y, float z, float yaw)
    {
        return new LocationPart { Prefab = prefab, Position = new Vector3(x, y, z), Yaw = yaw };
    }

    private static GameObject LocationRoot(string name, float exteriorRadius)
    {
        GameObject root = Prefab(name, "Default");
        root.AddComponent<Location>().m_exteriorRadius = exteriorRadius;
        Locations.Add(new ZoneSystem.ZoneLocation(name, root, exteriorRadius) { m_biome = Heightmap.Biome.Meadows });
        return root;
    }

    /// <summary>A Meadows ruin made of copies of piece prefabs (networked, no creator).</summary>
    private static void Ruin(string name, float exteriorRadius, params LocationPart[] parts)
    {
        GameObject root = LocationRoot(name, exteriorRadius);
        foreach (LocationPart part in parts)
        {
            GameObject copy = Object.Instantiate(Get(part.Prefab), root.transform, false);
            copy.name = part.Prefab;
            copy.transform.localPosition = part.Position;
            copy.transform.localRotation = Quaternion.Euler(0f, part.Yaw, 0f);
        }
    }

    /// <summary>
    /// The burial chamber: an entrance arch and a wide step around a doorway at (0, 0, 3) facing +z
    /// (out of the chamber), an outlying pillar, and a generated interior far below with its own door.
    /// </summary>
    private static void Crypt()
    {
        GameObject root = LocationRoot("Crypt2", 12f);
        Scenery(root, "entrance_arch", new Vector3(0f, 0f, 1.5f), new Vector3(5f, 4f, 3f));
        Scenery(root, "entrance_step", new Vector3(0f, 0f, 4f), new Vector3(6f, 0.5f, 1.5f));
        Scenery(root, "pillar", new Vector3(8f, 0f, -6f), new Vector3(1f, 4f, 1f));
        Teleport door = Door(root, new Vector3(0f, 0f, 3f));

        GameObject interior = Child(root, "Interior", new Vector3(0f, -5000f, 0f));
        interior.AddComponent<DungeonGenerator>();
        Scenery(interior, "room", Vector3.zero, new Vector3(10f, 5f, 10f));
        Teleport exit = Door(interior, new Vector3(0f, 0f, 4f));
        door.m_targetPoint = exit;
        exit.m_targetPoint = door;
    }

    /// <summary>A scenery mesh standing on its position (MeshFilter, MeshRenderer, collider).</summary>
    private static void Scenery(GameObject parent, string name, Vector3 position, Vector3 size)
    {
        GameObject go = Child(parent, name, position);
        Vector3 center = new Vector3(0f, size.y / 2f, 0f);
        Visual(go, center, size);
        Box(go, center, size);
    }

    private static Teleport Door(GameObject parent, Vector3 position)
    {
        GameObject go = Child(parent, "Teleport", position);
        Box(go, new Vector3(0f, 1.25f, 0f), new Vector3(2f, 2.5f, 0.5f), true);
        Teleport teleport = go.AddComponent<Teleport>();
        teleport.m_hoverText = "$location_enter";
        return teleport;
    }
}
