// Stand-in for the game's item prefabs (materials, food, weapons, tools, armour, ammunition) and
// their recipes, written for this project.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;
using DamageTypes = HitData.DamageTypes;

public static partial class GameContent
{
    /// <summary>
    /// Every item is built through Item, which gives it the same box collider and box visual, and a
    /// weight of 0.5 when it stacks or 2 when it does not. Weapon, Bow, Armor and Tool then add
    /// their settings on top. The game's items carry their own models and weights instead.
    /// </summary>
    private const string ArrowAmmo = "$ammo_arrows";

    private static readonly string[] s_materials =
    {
        "Wood", "Stone", "Resin", "Flint", "CopperOre", "TinOre", "IronScrap", "SilverOre", "FlametalNew",
        "Dandelion", "Thistle", "CarrotSeeds", "TurnipSeeds", "LeatherScraps", "DeerHide", "TrollHide", "Feathers",
    };

    private static readonly string[] s_food =
    {
        "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomJotunPuffs", "MushroomMagecap", "Raspberry",
        "Blueberries", "Cloudberry", "Carrot", "Turnip", "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat",
    };

    private static readonly string[] s_trophies = { "TrophyBoar", "TrophyDeer", "TrophySkeleton", "TrophyWolf", "TrophyFrostTroll", "TrophyLox" };

    private static void BuildItems()
    {
        foreach (string name in s_materials) Item(name, ItemType.Material, 50);
        foreach (string name in s_food)
        {
            ItemDrop.ItemData.SharedData food = Item(name, ItemType.Consumable, 50);
            // Every food here gives the same 10 health, 10 stamina, 900 s duration and 1 regen,
            // while the game's foods each have their own values.
            food.m_food = 10f; food.m_foodStamina = 10f; food.m_foodBurnTime = 900f; food.m_foodRegen = 1f;
        }
        foreach (string name in s_trophies) Item(name, ItemType.Trophy, 20);

        // One-handed weapons; the club is the villagers' starter.
        Weapon("Club", ItemType.OneHandedWeapon, SkillType.Clubs, new DamageTypes { m_blunt = 12f, m_chop = 6f }, 100f);
        Weapon("SwordBronze", ItemType.OneHandedWeapon, SkillType.Swords, new DamageTypes { m_slash = 35f }, 200f);
        Weapon("SpearFlint", ItemType.OneHandedWeapon, SkillType.Spears, new DamageTypes { m_pierce = 20f }, 100f);
        Weapon("SpearBronze", ItemType.OneHandedWeapon, SkillType.Spears, new DamageTypes { m_pierce = 35f }, 200f);
        Weapon("PickaxeAntler", ItemType.TwoHandedWeapon, SkillType.Pickaxes, new DamageTypes { m_pierce = 5f, m_pickaxe = 20f }, 100f);

        // Bows draw and take "$ammo_arrows"; the arrow carries the projectile.
        Bow("Bow", new DamageTypes { m_pierce = 22f }, 100f);
        Bow("BowFineWood", new DamageTypes { m_pierce = 32f }, 200f);
        ItemDrop.ItemData.SharedData arrow = Item("ArrowWood", ItemType.Ammo, 100, "$item_arrow_wood");
        arrow.m_ammoType = ArrowAmmo;
        arrow.m_damages = new DamageTypes { m_pierce = 22f };
        arrow.m_attack.m_attackProjectile = ArrowProjectile();
        arrow.m_attack.m_projectileVel = 5f;

        ItemDrop.ItemData.SharedData shield = Item("ShieldWood", ItemType.Shield, 1);
        Durable("ShieldWood", 100f);
        shield.m_blockPower = 10f;
        shield.m_armor = 0f;

        Armor("ArmorRagsChest", ItemType.Chest, 1f, 200f);
        Armor("ArmorRagsLegs", ItemType.Legs, 1f, 200f);
        Armor("HelmetTrollLeather", ItemType.Helmet, 6f, 400f);
        Armor("ArmorTrollLeatherChest", ItemType.Chest, 6f, 400f);
        Armor("ArmorTrollLeatherLegs", ItemType.Legs, 6f, 400f);
        Armor("CapeTrollHide", ItemType.Shoulder, 1f, 400f);

        // Creatures' natural weapons (not dropped, not crafted).
        Weapon("boar_base_attack", ItemType.OneHandedWeapon, SkillType.None, new DamageTypes { m_slash = 5f }, 100f);
        Weapon("deer_base_attack", ItemType.OneHandedWeapon, SkillType.None, new DamageTypes { m_blunt = 2f }, 100f);
        Weapon("wolf_bite", ItemType.OneHandedWeapon, SkillType.None, new DamageTypes { m_slash = 20f }, 100f);
        Weapon("lox_bite", ItemType.OneHandedWeapon, SkillType.None, new DamageTypes { m_blunt = 40f }, 100f);
        Weapon("hen_peck", ItemType.OneHandedWeapon, SkillType.None, new DamageTypes { m_pierce = 2f }, 100f);
        Weapon("troll_punch", ItemType.OneHandedWeapon, SkillType.None, new DamageTypes { m_blunt = 50f }, 100f);
        Weapon("skeleton_sword", ItemType.OneHandedWeapon, SkillType.Swords, new DamageTypes { m_slash = 15f }, 100f);
        // The skeleton's bow shoots arrows of its own: it has no ammunition to run out of.
        Bow("skeleton_bow", new DamageTypes { m_pierce = 22f }, 100f);
        Drop("skeleton_bow").m_itemData.m_shared.m_ammoType = "";
        Drop("skeleton_bow").m_itemData.m_shared.m_attack.m_attackProjectile = arrow.m_attack.m_attackProjectile;
    }

    /// <summary>Builds the tools once their piece tables exist (BuildPieces calls this).</summary>
    private static void BuildTools(PieceTable hammerTable, PieceTable cultivatorTable)
    {
        Tool("Hammer", hammerTable);
        Tool("Cultivator", cultivatorTable);
        AddRecipe("Club", 1, Cost("Wood", 6));
        AddRecipe("Hammer", 1, Cost("Wood", 3), Cost("Stone", 2));
        // No recipe here names a crafting station, and the cultivator costs wood and stone. In the
        // game, the bow, flint spear and wooden shield need a workbench, and the cultivator takes
        // core wood and bronze at a forge.
        AddRecipe("Cultivator", 1, Cost("Wood", 5), Cost("Stone", 5));
        AddRecipe("Bow", 1, Cost("Wood", 10), Cost("LeatherScraps", 8));
        AddRecipe("ArrowWood", 20, Cost("Wood", 8));
        AddRecipe("SpearFlint", 1, Cost("Wood", 5), Cost("Flint", 10));
        AddRecipe("ShieldWood", 1, Cost("Wood", 10), Cost("Resin", 4));
    }

    /// <summary>"$item_" and the lower-case prefab name (e.g. "$item_copperore").</summary>
    private static string Token(string name) => "$item_" + name.ToLowerInvariant();

    /// <summary>An item prefab: ItemDrop, ZNetView, Rigidbody, a collider on layer item and a blank icon.</summary>
    private static ItemDrop.ItemData.SharedData Item(string name, ItemType type, int maxStack, string token = null)
    {
        GameObject go = Networked(name, "item", true);
        go.AddComponent<Rigidbody>();
        Box(go, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
        Visual(go, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token ?? Token(name);
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { Icon(name) };
        shared.m_weight = maxStack > 1 ? 0.5f : 2f;
        ItemPrefabs.Add(go);
        return shared;
    }

    /// <summary>Gives the item of this prefab a durability that use wears down.</summary>
    private static void Durable(string name, float durability)
    {
        ItemDrop.ItemData item = Drop(name).m_itemData;
        item.m_shared.m_useDurability = true;
        item.m_shared.m_maxDurability = durability;
        item.m_durability = durability;
    }

    private static ItemDrop.ItemData.SharedData Weapon(string name, ItemType type, SkillType skill, DamageTypes damage, float durability)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, type, 1);
        Durable(name, durability);
        shared.m_skillType = skill;
        shared.m_damages = damage;
        // Every melee weapon, creature attacks included, swings with the same animation, stamina,
        // range and angle here, while the game gives each weapon its own attack, such as a poke
        // for spears.
        shared.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_longsword",
            m_attackStamina = 10f, m_attackRange = 1.8f, m_attackAngle = 90f,
        };
        shared.m_aiAttackRange = 2f;
        shared.m_aiAttackInterval = 1.5f;
        return shared;
    }

    private static void Bow(string name, DamageTypes damage, float durability)
    {
        ItemDrop.ItemData.SharedData bow = Item(name, ItemType.Bow, 1);
        Durable(name, durability);
        bow.m_skillType = SkillType.Bows;
        bow.m_damages = damage;
        bow.m_ammoType = ArrowAmmo;
        bow.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire",
            m_attackStamina = 0f, m_bowDraw = true, m_drawDurationMin = 0.4f, m_attackProjectile = null,
            m_projectileVel = 55f, m_projectileVelMin = 2f, m_projectileAccuracy = 2f, m_projectileAccuracyMin = 20f,
            m_skillAccuracy = true, m_useCharacterFacing = true, m_useCharacterFacingYAim = true,
        };
        bow.m_aiAttackRange = 30f;
        bow.m_aiAttackRangeMin = 5f;
        bow.m_aiAttackInterval = 2.5f;
    }

    private static void Armor(string name, ItemType type, float armor, float durability)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, type, 1);
        Durable(name, durability);
        shared.m_armor = armor;
    }

    private static void Tool(string name, PieceTable table)
    {
        ItemDrop.ItemData.SharedData tool = Item(name, ItemType.Tool, 1);
        Durable(name, 100f);
        tool.m_buildPieces = table;
        tool.m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = "swing_hammer", m_attackStamina = 5f };
    }

    /// <summary>The flying arrow: Projectile and a non-persistent ZNetView.</summary>
    private static GameObject ArrowProjectile()
    {
        GameObject go = Networked("bow_projectile", "Default", false);
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_gravity = 5f;
        projectile.m_ttl = 4f;
        Visual(go, Vector3.zero, new Vector3(0.05f, 0.05f, 0.8f));
        return go;
    }

    private static void AddRecipe(string item, int amount, params Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Drop(item);
        recipe.m_amount = amount;
        recipe.m_enabled = true;
        recipe.m_resources = resources;
        Recipes.Add(recipe);
    }
}
