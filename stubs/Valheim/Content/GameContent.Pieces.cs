// Stand-in for the game's building pieces, the hammer's and cultivator's piece tables, crops and
// wild pickables, trees, logs and rocks, written for this project.
using System.Collections.Generic;
using UnityEngine;
using Category = Piece.PieceCategory;

public static partial class GameContent
{
    /// <summary>
    /// Builds the hammer's and cultivator's pieces, the wild pickables and the scenery, each as a
    /// box collider with a box visual, then hands both piece tables to BuildTools. The game's
    /// pieces have their own models. Here the tree, log and rock get a bare TreeBase, TreeLog or
    /// Destructible with none of their fields set.
    /// </summary>
    private static void BuildPieces()
    {
        var hammer = new List<GameObject>();
        // Wooden building parts. Floors have their top at the pivot, walls and poles stand on it.
        hammer.Add(Floor("wood_floor", 2f, 0.25f, Cost("Wood", 2)));
        hammer.Add(Floor("wood_floor_1x1", 1f, 0.25f, Cost("Wood", 1)));
        hammer.Add(Wall("woodwall", 2f, 2f, 0.2f, Cost("Wood", 2)));
        hammer.Add(Wall("woodwall_half", 2f, 1f, 0.2f, Cost("Wood", 1)));
        hammer.Add(Wall("wood_pole2", 0.2f, 2f, 0.2f, Cost("Wood", 1)));
        hammer.Add(Beam("wood_beam", 2f, Cost("Wood", 1)));
        hammer.Add(Roof("wood_roof", Cost("Wood", 2)));
        hammer.Add(Roof("wood_roof_top", Cost("Wood", 2)));
        hammer.Add(Stair("wood_stair", Cost("Wood", 2)));
        hammer.Add(WoodDoor());
        // Stone parts.
        hammer.Add(Wall("stone_wall_1x1", 1f, 1f, 1f, Cost("Stone", 3)));
        hammer.Add(Floor("stone_floor_2x2", 2f, 0.5f, Cost("Stone", 6)));
        // Furniture and crafting.
        hammer.Add(Chest());
        hammer.Add(Portal());
        hammer.Add(Workbench());

        // Wild pickables; the crops' grown forms never respawn and never hide.
        Pickable("Pickable_Mushroom", "Mushroom", 240f, true);
        Pickable("Pickable_Mushroom_yellow", "MushroomYellow", 240f, true);
        Pickable("Pickable_Mushroom_blue", "MushroomBlue", 240f, true);
        Pickable("Pickable_Mushroom_JotunPuffs", "MushroomJotunPuffs", 240f, true);
        Pickable("Pickable_Mushroom_Magecap", "MushroomMagecap", 240f, true);
        Pickable("RaspberryBush", "Raspberry", 300f, true);
        Pickable("BlueberryBush", "Blueberries", 300f, true);
        Pickable("CloudberryBush", "Cloudberry", 300f, true);
        Pickable("Pickable_Dandelion", "Dandelion", 240f, true);
        Pickable("Pickable_Thistle", "Thistle", 240f, true);
        Pickable("Pickable_Flint", "Flint", 0f, false);
        Pickable("Pickable_Stone", "Stone", 0f, false);
        Pickable("Pickable_Branch", "Wood", 0f, false);
        Pickable("Pickable_Carrot", "Carrot", 0f, false);
        Pickable("Pickable_Turnip", "Turnip", 0f, false);
        // Wild scenery: a tree, a fallen log and a rock.
        Wild("Beech1", new Vector3(0.6f, 8f, 0.6f)).AddComponent<TreeBase>();
        Wild("beech_log", new Vector3(0.6f, 0.6f, 4f)).AddComponent<TreeLog>();
        Wild("rock1", new Vector3(2f, 1.5f, 2f)).AddComponent<Destructible>();

        var cultivator = new List<GameObject>
        {
            Cultivate(),
            Sapling("sapling_carrot", "CarrotSeeds", "Pickable_Carrot"),
            Sapling("sapling_turnip", "TurnipSeeds", "Pickable_Turnip"),
        };

        BuildTools(
            Table("_HammerPieceTable", hammer, Category.Misc, Category.Crafting, Category.BuildingWorkbench, Category.BuildingStonecutter, Category.Furniture),
            Table("_CultivatorPieceTable", cultivator, Category.Misc));
    }

    private static PieceTable Table(string name, List<GameObject> pieces, params Category[] categories)
    {
        PieceTable table = Prefab(name, "Default").AddComponent<PieceTable>();
        table.m_pieces = pieces;
        foreach (Category category in categories)
        {
            table.m_categories.Add(category);
            table.m_categoryLabels.Add(category.ToString());
        }
        return table;
    }

    /// <summary>A piece: ZNetView (persistent), Piece, WearNTear, a box collider on layer piece and a placeholder mesh.</summary>
    private static Piece BuildPiece(string name, Category category, Vector3 center, Vector3 size, float health, params Piece.Requirement[] cost)
    {
        GameObject go = Networked(name, "piece", true);
        Box(go, center, size);
        Visual(go, center, size);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.Replace("_", "");
        piece.m_description = piece.m_name + "_description";
        piece.m_category = category;
        piece.m_resources = cost;
        piece.m_icon = Icon(name);
        go.AddComponent<WearNTear>().m_health = health;
        return piece;
    }

    private static void SnapPoint(GameObject piece, float x, float y, float z)
    {
        Child(piece, "_snappoint", new Vector3(x, y, z)).tag = "snappoint";
    }

    private static GameObject Floor(string name, float width, float thickness, params Piece.Requirement[] cost)
    {
        Category category = name.StartsWith("stone") ? Category.BuildingStonecutter : Category.BuildingWorkbench;
        GameObject go = BuildPiece(name, category, new Vector3(0f, -thickness / 2f, 0f), new Vector3(width, thickness, width), 400f, cost).gameObject;
        float h = width / 2f;
        SnapPoint(go, -h, 0f, -h); SnapPoint(go, h, 0f, -h); SnapPoint(go, -h, 0f, h); SnapPoint(go, h, 0f, h);
        return go;
    }

    private static GameObject Wall(string name, float width, float height, float thickness, params Piece.Requirement[] cost)
    {
        Category category = name.StartsWith("stone") ? Category.BuildingStonecutter : Category.BuildingWorkbench;
        GameObject go = BuildPiece(name, category, new Vector3(0f, height / 2f, 0f), new Vector3(width, height, thickness), 400f, cost).gameObject;
        float h = width / 2f;
        SnapPoint(go, -h, 0f, 0f); SnapPoint(go, h, 0f, 0f);
        SnapPoint(go, -h, height, 0f); SnapPoint(go, h, height, 0f);
        return go;
    }

    private static GameObject Beam(string name, float length, params Piece.Requirement[] cost)
    {
        GameObject go = BuildPiece(name, Category.BuildingWorkbench, Vector3.zero, new Vector3(length, 0.2f, 0.2f), 300f, cost).gameObject;
        SnapPoint(go, -length / 2f, 0f, 0f); SnapPoint(go, length / 2f, 0f, 0f);
        return go;
    }

    private static GameObject Roof(string name, params Piece.Requirement[] cost)
    {
        GameObject go = BuildPiece(name, Category.BuildingWorkbench, new Vector3(0f, 1f, 0f), new Vector3(2f, 0.2f, 2f), 300f, cost).gameObject;
        go.GetComponent<WearNTear>().m_noRoofWear = true;
        return go;
    }

    /// <summary>Four steps rising 2 m over 2 m along +z, one collider per tread.</summary>
    private static GameObject Stair(string name, params Piece.Requirement[] cost)
    {
        GameObject go = BuildPiece(name, Category.BuildingWorkbench, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f), 300f, cost).gameObject;
        Object.DestroyImmediate(go.GetComponent<BoxCollider>());
        for (int i = 0; i < 4; i++)
        {
            float top = (i + 1) * 0.5f;
            Box(go, new Vector3(0f, top / 2f, -0.75f + i * 0.5f), new Vector3(2f, top, 0.5f));
        }
        return go;
    }

    private static GameObject WoodDoor()
    {
        Piece piece = BuildPiece("wood_door", Category.BuildingWorkbench, new Vector3(0f, 1f, 0f), new Vector3(1.2f, 2f, 0.1f), 200f, Cost("Wood", 4));
        piece.gameObject.AddComponent<Door>().m_name = "$piece_wooddoor";
        return piece.gameObject;
    }

    private static GameObject Chest()
    {
        Piece piece = BuildPiece("piece_chest_wood", Category.Furniture, new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 0.8f), 200f, Cost("Wood", 10));
        Container chest = piece.gameObject.AddComponent<Container>();
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        return piece.gameObject;
    }

    /// <summary>The wooden portal: a solid frame and a trigger area that the portal behaviour watches.</summary>
    private static GameObject Portal()
    {
        // The portal costs wood and resin here, whereas the game's wooden portal takes fine wood,
        // greydwarf eyes and surtling cores.
        Piece piece = BuildPiece("portal_wood", Category.Misc, new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 0.5f), 400f, Cost("Wood", 20), Cost("Resin", 10));
        GameObject area = Child(piece.gameObject, "TriggerArea", new Vector3(0f, 1.5f, 0f));
        Box(area, Vector3.zero, new Vector3(2f, 2.5f, 1.5f), true);
        TeleportWorld portal = piece.gameObject.AddComponent<TeleportWorld>();
        portal.m_proximityRoot = area.transform;
        return piece.gameObject;
    }

    private static GameObject Workbench()
    {
        Piece piece = BuildPiece("piece_workbench", Category.Crafting, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), 300f, Cost("Wood", 10));
        CraftingStation station = piece.gameObject.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        // This workbench crafts without a roof, while the game's workbench needs one overhead.
        station.m_craftRequireRoof = false;
        station.m_craftRequireFire = false;
        return piece.gameObject;
    }

    /// <summary>A pickable on layer piece_nonsolid (no line-of-sight blocker); its visual child hides when picked if asked.</summary>
    private static GameObject Pickable(string name, string item, float respawnMinutes, bool hideWhenPicked)
    {
        GameObject go = Networked(name, "piece_nonsolid", true);
        Box(go, new Vector3(0f, 0.25f, 0f), new Vector3(0.5f, 0.5f, 0.5f));
        GameObject visual = Child(go, "visual", Vector3.zero);
        Visual(visual, new Vector3(0f, 0.25f, 0f), new Vector3(0.5f, 0.5f, 0.5f));
        Pickable pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = Get(item);
        pickable.m_amount = 1;
        pickable.m_respawnTimeMinutes = respawnMinutes;
        pickable.m_hideWhenPicked = hideWhenPicked ? visual : null;
        pickable.m_defaultEnabled = true;
        pickable.m_defaultPicked = false;
        return go;
    }

    /// <summary>Solid wild scenery on layer static_solid: a placeholder mesh with its collider.</summary>
    private static GameObject Wild(string name, Vector3 size)
    {
        GameObject go = Networked(name, "static_solid", true);
        Scenery(go, "visual", Vector3.zero, size);
        return go;
    }

    /// <summary>A crop sapling of the cultivator: one seed, grows into its pickable.</summary>
    private static GameObject Sapling(string name, string seed, string grown)
    {
        GameObject go = Networked(name, "piece_nonsolid", true);
        Box(go, new Vector3(0f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 0.4f));
        GameObject visual = Child(go, "healthy", Vector3.zero);
        Visual(visual, new Vector3(0f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 0.4f));
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_description = piece.m_name + "_description";
        piece.m_category = Category.Misc;
        piece.m_resources = new[] { Cost(seed, 1) };
        piece.m_cultivatedGroundOnly = true;
        piece.m_icon = Icon(name);
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = piece.m_name;
        plant.m_growTime = 3000f;
        plant.m_growTimeMax = 5000f;
        plant.m_grownPrefabs = new[] { Get(grown) };
        plant.m_attachDistance = 0f;
        plant.m_needCultivatedGround = true;
        plant.m_healthy = visual;
        return go;
    }

    /// <summary>The cultivator's ground tool: a terrain operation that cultivates where it is placed.</summary>
    private static GameObject Cultivate()
    {
        GameObject go = Networked("cultivate", "piece_nonsolid", false);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_cultivate";
        piece.m_category = Category.Misc;
        piece.m_groundOnly = true;
        piece.m_icon = Icon("cultivate");
        TerrainOp op = go.AddComponent<TerrainOp>();
        op.m_settings.m_paintCleared = true;
        op.m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
        op.m_settings.m_paintRadius = 2f;
        return go;
    }
}
