// Stand-in for the game's creature prefabs (the player, the skeleton archer and the Meadows animals),
// written for this project.
using System.Collections.Generic;
using UnityEngine;
using Faction = Character.Faction;

public static partial class GameContent
{
    private static void BuildCreatures()
    {
        BuildPlayer();

        Humanoid skeleton = Creature("Skeleton", "$enemy_skeleton", Faction.Undead, 40f, 1.8f, 0.4f);
        skeleton.m_defaultItems = new[] { Get("skeleton_bow") };
        skeleton.m_randomWeapon = new[] { Get("skeleton_sword") };
        Drops(skeleton, "TrophySkeleton", 0.1f);

        Humanoid boar = Animal("Boar", "$enemy_boar", 10f, 0.8f, 0.5f, "boar_base_attack", false, "Raspberry", "Mushroom", "Blueberries", "Carrot");
        Drops(boar, "RawMeat", 1f, "LeatherScraps", 1f, "TrophyBoar", 0.1f);
        Livestock(boar, "Boar_piggy", "$enemy_boarpiggy", 5f);
        // In the game the deer is driven by AnimalAI and flees rather than fighting, whereas here
        // it gets a MonsterAI and a weapon like the other animals.
        Humanoid deer = Animal("Deer", "$enemy_deer", 10f, 1.5f, 0.5f, "deer_base_attack", true, "Raspberry", "Blueberries");
        Drops(deer, "DeerMeat", 1f, "DeerHide", 1f, "TrophyDeer", 0.1f);
        Humanoid wolf = Animal("Wolf", "$enemy_wolf", 80f, 1f, 0.5f, "wolf_bite", false, "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat");
        Drops(wolf, "WolfMeat", 1f, "TrophyWolf", 0.1f);
        Livestock(wolf, "Wolf_cub", "$enemy_wolfcub", 20f);
        Humanoid lox = Animal("Lox", "$enemy_lox", 1000f, 3f, 1.5f, "lox_bite", true, "Cloudberry", "Blueberries", "Raspberry");
        Drops(lox, "LoxMeat", 1f, "TrophyLox", 0.1f);
        Livestock(lox, "Lox_Calf", "$enemy_loxcalf", 100f);
        Humanoid hen = Animal("Hen", "$enemy_hen", 5f, 0.5f, 0.25f, "hen_peck", true, "CarrotSeeds", "TurnipSeeds");
        Drops(hen, "Feathers", 1f);
        Livestock(hen, "Chicken", "$enemy_chicken", 2f);
        Humanoid troll = Creature("Troll", "$enemy_troll", Faction.ForestMonsters, 600f, 4.5f, 1.2f);
        troll.m_defaultItems = new[] { Get("troll_punch") };
        troll.GetComponent<MonsterAI>().m_minAttackInterval = 2f;
        Drops(troll, "TrollHide", 1f, "TrophyFrostTroll", 0.1f);
    }

    /// <summary>The player: Player, ZNetView (not saved), Rigidbody, capsule, VisEquipment, Skills, "Visual".</summary>
    private static void BuildPlayer()
    {
        GameObject go = Body("Player", false, 1.8f, 0.4f);
        go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        Setup(player, "Human", Faction.Players, 25f);
        player.m_speed = 4f;
        player.m_walkSpeed = 1.6f;
        player.m_runSpeed = 7f;
        VisEquipment equipment = go.GetComponent<VisEquipment>();
        equipment.m_isPlayer = true;
        equipment.m_playerComponent = player;
    }

    /// <summary>A networked body on layer character: Rigidbody, capsule, ZSyncAnimation, a "Visual" child and an eye.</summary>
    private static GameObject Body(string name, bool persistent, float height, float radius)
    {
        GameObject go = Networked(name, "character", persistent);
        go.AddComponent<Rigidbody>().useGravity = true;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, height / 2f, 0f);
        capsule.height = height;
        capsule.radius = radius;
        go.AddComponent<ZSyncAnimation>();
        GameObject visual = Child(go, "Visual", Vector3.zero);
        visual.AddComponent<Animator>();
        SkinnedMeshRenderer skin = visual.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = BoxMesh(name + "_body", new Vector3(0f, height / 2f, 0f), new Vector3(radius * 2f, height, radius * 2f));
        skin.sharedMaterial = s_material;
        Child(go, "EyePos", new Vector3(0f, height * 0.9f, 0f));
        return go;
    }

    private static void Setup(Character character, string token, Faction faction, float health)
    {
        character.m_name = token;
        character.m_faction = faction;
        character.m_health = health;
        character.m_visual = character.transform.Find("Visual").gameObject;
        character.m_eye = character.transform.Find("EyePos");
    }

    /// <summary>A saved creature: a Humanoid with a MonsterAI that hunts within sight.</summary>
    private static Humanoid Creature(string name, string token, Faction faction, float health, float height, float radius)
    {
        GameObject go = Body(name, true, height, radius);
        Humanoid humanoid = go.AddComponent<Humanoid>();
        Setup(humanoid, token, faction, health);
        humanoid.m_speed = 2f;
        humanoid.m_walkSpeed = 1.6f;
        humanoid.m_runSpeed = 5f;
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = 30f;
        ai.m_viewAngle = 90f;
        ai.m_hearRange = 5f;
        ai.m_randomMoveRange = 10f;
        ai.m_randomMoveInterval = 5f;
        ai.m_alertRange = 20f;
        ai.m_maxChaseDistance = 60f;
        ai.m_enableHuntPlayer = false;
        ai.m_attackPlayerObjects = true;
        ai.m_minAttackInterval = 1f;
        return humanoid;
    }

    /// <summary>A Meadows animal: a natural weapon and a diet; a passive one fights only when hurt.</summary>
    private static Humanoid Animal(string name, string token, float health, float height, float radius, string weapon, bool passive, params string[] diet)
    {
        Humanoid animal = Creature(name, token, Faction.AnimalsVeg, health, height, radius);
        animal.m_defaultItems = new[] { Get(weapon) };
        MonsterAI ai = animal.GetComponent<MonsterAI>();
        ai.m_passiveAggresive = passive;
        ai.m_attackPlayerObjects = false;
        ai.m_consumeItems = new List<ItemDrop>();
        foreach (string food in diet) ai.m_consumeItems.Add(Drop(food));
        return animal;
    }

    /// <summary>
    /// A tameable adult that breeds young of half its size, with its diet and weapon; the young
    /// grow up into the adult.
    /// </summary>
    private static void Livestock(Humanoid adult, string young, string token, float health)
    {
        adult.gameObject.AddComponent<Tameable>().m_fedDuration = 600f;
        CapsuleCollider body = adult.GetComponent<CapsuleCollider>();
        MonsterAI ai = adult.GetComponent<MonsterAI>();
        Humanoid child = Animal(young, token, health, body.height / 2f, body.radius / 2f, adult.m_defaultItems[0].name, true);
        child.GetComponent<MonsterAI>().m_consumeItems = ai.m_consumeItems;
        child.gameObject.AddComponent<Tameable>().m_fedDuration = 600f;
        Growup growup = child.gameObject.AddComponent<Growup>();
        growup.m_growTime = 3000f;
        growup.m_grownPrefab = adult.gameObject;
        Procreation procreation = adult.gameObject.AddComponent<Procreation>();
        procreation.m_offspring = child.gameObject;
        procreation.m_maxCreatures = 10;
        procreation.m_pregnancyChance = 0.5f;
        procreation.m_pregnancyDuration = 60f;
        procreation.m_requiredLovePoints = 4;
    }

    /// <summary>Death drops: pairs of item prefab name and chance, one of each.</summary>
    private static void Drops(Character character, params object[] pairs)
    {
        CharacterDrop drops = character.gameObject.AddComponent<CharacterDrop>();
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get((string)pairs[i]), m_amountMin = 1, m_amountMax = 1, m_chance = (float)pairs[i + 1] });
    }
}
