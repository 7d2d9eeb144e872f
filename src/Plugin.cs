/*
 * Bootstraps the companion NPC system: it binds settings, attaches UI and optional diagnostic
 * components, and registers the `villager` and `gathererhut` console commands. Each frame,
 * `Update` exports a pending icon preview. It then builds the networked villager prefab once per
 * loaded scene and, on an interval, asks `RuinSpawning` to try a natural spawn. `Register` clones
 * the player prefab into an inactive template, swaps its player logic for `Humanoid` and
 * `MonsterAI` copied field by field, and adds it to the scene's prefab tables so that spawned
 * copies can be recreated by name hash. Console commands act only on the nearest claimed villager
 * that this client owns.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VillageCompanion {
  [BepInPlugin("local.valheim.villagecompanion", "Village Companion", "0.18.2")]
  public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Set in Awake so that other components can reach the config entries, the villager list and
    /// the spawn helpers without a reference.
    /// </summary>
    internal static Plugin Instance;
    internal ConfigEntry<float> Health, GuardRadius, LogInterval, SummonCooldown, BowDefenseRange, HaulBrushRadius, HaulDeliveryRange, MineOreSeconds, MineWorkSeconds, MineRestSeconds, KnockoutSeconds, KnockoutFeedSeconds;
    ConfigEntry<bool> AutoSpawn; internal ConfigEntry<bool> BuildCreativeBase; ConfigEntry<float> SpawnInterval, SpawnChance; ConfigEntry<int> SpawnLimit; ConfigEntry<string> DefenderIconPreviewPath;
    internal ConfigEntry<int> PersistenceTestPhase;
    /// <summary>
    /// Time.time of the next allowed ruin spawn attempt. Register pushes it 10 seconds out after
    /// each registration, so the first attempt in a world waits at least that long.
    /// </summary>
    float nextRuinAttempt;
    /// <summary>
    /// template is the villager prefab clone that every spawn copies. root is the inactive,
    /// scene-surviving parent that holds it and the other registered templates.
    /// </summary>
    GameObject template, root;
    /// <summary>
    /// Records which ZNetScene the template was registered into. A mismatch means the world
    /// changed, so registration must run again and spawning is refused until it does.
    /// </summary>
    ZNetScene registeredScene;
    /// <summary>
    /// Only read here by Nearest, which skips null entries left by destroyed villagers.
    /// </summary>
    internal readonly List<Villager> villagers = new List<Villager>();

    void Awake() {
      Instance = this;
      DefenderIconPreviewPath = Config.Bind("Diagnostics", "DefenderIconPreviewPath", "", "Optional PNG export of the actual defender class icon; cleared after export.");
      Health = Config.Bind("Villager", "Health", 200f, "Starting health.");
      GuardRadius = Config.Bind("Villager", "GuardRadius", 5f, "Idle wandering radius around the spawn/guard point in metres. Combat can leave this radius.");
      LogInterval = Config.Bind("Diagnostics", "Interval", 10f, "Seconds between state logs; minimum 1.");
      AutoSpawn = Config.Bind("NaturalSpawning", "Enabled", true, "Spawn only near surviving abandoned hut/town ruins in Meadows.");
      SpawnInterval = Config.Bind("NaturalSpawning", "Interval", 120f, "Seconds between ruin spawn attempts on the owning client.");
      SpawnChance = Config.Bind("NaturalSpawning", "Chance", 30f, "Percent chance per ruin spawn attempt.");
      SpawnLimit = Config.Bind("NaturalSpawning", "NearbyLimit", 2, "Maximum loaded villagers within 100 metres of a ruin.");
      SummonCooldown = Config.Bind("SummonAnchor", "CooldownSeconds", 60f, "Cooldown per anchor after a successful summon. Minimum 1 second.");
      BowDefenseRange = Config.Bind("Villager", "BowDefenseRange", 30f, "Sight range in metres for turret-style bow defense; clamped to 5-60.");
      HaulBrushRadius = Config.Bind("Hauling", "BrushRadius", 4f, "Radius in metres of the work-area paint brush; clamped to 2-10.");
      HaulDeliveryRange = Config.Bind("Hauling", "DeliveryRange", 60f, "Search for loaded marked chests this far from the painted work area.");
      MineOreSeconds=Config.Bind("Mining","CopperOreSeconds",600f,"Working seconds per miner for one copper/tin. Iron takes 2x, silver 3x, flametal 4.5x. Minimum 60; no offline catch-up.");
      MineWorkSeconds=Config.Bind("Mining","WorkSeconds",240f,"Seconds inside before resting outside. Minimum 30.");
      MineRestSeconds=Config.Bind("Mining","RestSeconds",60f,"Rest duration outside the mine. Minimum 10.");
      KnockoutSeconds=Config.Bind("Taming","SleepSeconds",600f,"One knockout arrow sleeps a wild tameable animal for this many world seconds; minimum 30.");
      KnockoutFeedSeconds=Config.Bind("Taming","FeedCooldownSeconds",10f,"Cooldown between hand feeds; minimum 1 second.");
      gameObject.AddComponent<CommandMenu>(); gameObject.AddComponent<Tribes>(); gameObject.AddComponent<SettlementNetwork>();
      // The setting is an integer phase, but here it only switches the extra test component on for
      // any value above 0.
      bool routineExtraTests = Config.Bind("Diagnostics", "RoutineExtraPhase", 0, "0 off; 1 role/miner checks, 2 saved settlement verification in VillagerFlatTest.").Value>0;
      if(routineExtraTests) gameObject.AddComponent<InGameRoutineExtraTests>();
      gameObject.AddComponent<ChestFilterUI>();
      gameObject.AddComponent<VillagerClassUI>();
      gameObject.AddComponent<DevBuilderCatalogUI>();
      bool routineTests=Config.Bind("Diagnostics","RunRoutineTests",false,"One-time settlement routine checks in VillagerFlatTest.").Value;
      if(routineTests) gameObject.AddComponent<InGameRoutineTests>();
      if(Config.Bind("Diagnostics","CaptureGathererHut",false,"One-time capture of the hut beside the player in VillagerFlatTest.").Value) gameObject.AddComponent<HutCaptureTest>();
      if(Config.Bind("Diagnostics","TestGathererHut",false,"One-time composite hut placement in VillagerFlatTest.").Value) gameObject.AddComponent<HutPlacementTest>();
      bool gathererProductionTest = Config.Bind("Diagnostics", "TestGathererProduction", false, "One-time gatherer production checks in VillagerFlatTest.").Value;
      if (gathererProductionTest) gameObject.AddComponent<GathererProductionTest>();
      bool gathererReloadTest = Config.Bind("Diagnostics", "TestGathererReload", false, "One-time gatherer reload checks.").Value;
      if (gathererReloadTest) gameObject.AddComponent<GathererReloadTest>();
      // Args[0] is the command word, so "gathererhut capture" captures with the default 8 m radius
      // and "gathererhut capture 12" uses 12 m. A radius that does not parse, or a missing or
      // different first word, is reported through the log rather than thrown to the console.
      new Terminal.ConsoleCommand("gathererhut", "capture [radius metres]: aim at hut to capture its build and nearby plants", (args) => { try { float captureRadius=8f; if(args.Args.Length>2 && !float.TryParse(args.Args[2],out captureRadius)) throw new ArgumentException("Use gathererhut capture 8"); if(args.Args.Length<2 || args.Args[1]!="capture") throw new ArgumentException("Use gathererhut capture 8"); GathererHut.Capture(captureRadius); } catch(Exception e){ Log("Gatherer hut: "+e.Message); } });
      bool devBuilderTests=Config.Bind("Diagnostics","RunDevBuilderTests",false,"One-time developer builder checks in VillagerFlatTest.").Value;
      if(devBuilderTests) gameObject.AddComponent<InGameDevBuilderTests>();
      bool defenseTests=Config.Bind("Diagnostics","RunDefenseTests",false,"One-time wall archers versus troll test in VillagerFlatTest.").Value;
      if(defenseTests) gameObject.AddComponent<InGameDefenseTests>();
      bool animalTests=Config.Bind("Diagnostics","RunAnimalTests",false,"One-time animal keeper checks in VillagerCreative.").Value;
      if(animalTests) gameObject.AddComponent<InGameAnimalTests>();
      bool classTests=Config.Bind("Diagnostics","RunClassTests",false,"One-time class menu tests in VillagerCreative.").Value;
      if(classTests) gameObject.AddComponent<InGameClassTests>();
      PersistenceTestPhase=Config.Bind("Diagnostics","PersistenceTestPhase",0,"Test-world only: 1 creates a saved checkpoint; 2 verifies it after restarting; 0 cleans up normal checks.");
      BuildCreativeBase = Config.Bind("Diagnostics", "BuildCreativeBase", false, "One-time request: place a test room near the player in VillagerCreative, then reset this flag.");
      if(Config.Bind("Diagnostics","RunInGameTests",false,"Run destructive integration checks in a disposable world; never enable in a normal save.").Value) gameObject.AddComponent<InGameTests>();
      if(Config.Bind("Diagnostics","RunMineTests",false,"Run temporary miner integration checks in VillagerTest only.").Value) gameObject.AddComponent<InGameMineTests>();
      if(Config.Bind("Diagnostics","RunBaseTests",false,"Build a small test cabin and exercise door pathing in VillagerTest only.").Value) gameObject.AddComponent<InGameBaseTests>();
      if(Config.Bind("Diagnostics","CreativeTools",false,"Only in VillagerCreative: supply a hammer, enable free building, and prepare one persistent path-test follower with route logs.").Value) gameObject.AddComponent<CreativeTestTools>();
      if(Config.Bind("Diagnostics","RunPatrolTests",false,"One-time patrol and player collision checks in VillagerCreative only.").Value) gameObject.AddComponent<InGamePatrolTests>();
      if(Config.Bind("Diagnostics","RunKnockoutTests",false,"One-time knockout arrow, drag and feeding checks in VillagerCreative.").Value) gameObject.AddComponent<InGameKnockoutTests>();
      if(Config.Bind("Diagnostics","RunFarmTests",false,"One-time farmer and wild gathering integration checks in VillagerCreative.").Value) gameObject.AddComponent<InGameFarmTests>();
      // Command handles every subcommand. Only spawn and help work without a villager nearby.
      new Terminal.ConsoleCommand("villager", "spawn [name] | follow | guard | carry | place | collect on/off | give [prefab] | unload | status | remove", Command);
      Logger.LogInfo("Village Companion loaded. Console: villager spawn. Experimental; use a test world.");
    }
    internal void Log(string message) { Logger.LogInfo(message); }

    void Update() {
      string previewPath = DefenderIconPreviewPath.Value;
      // The export waits until ObjectDB has the ShieldWood prefab, which the icon presumably
      // depends on. A failed icon build is retried every frame; a failed write is logged and the
      // path cleared, so the rest of Update still runs.
      if (previewPath != "" && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("ShieldWood") != null) {
        var preview = VillagerClasses.DefenderIcon();
        if (preview != null) {
          try { System.IO.File.WriteAllBytes(previewPath, preview.texture.EncodeToPNG()); Log("Defender shield/spear icon exported: " + previewPath); }
          catch (Exception e) { Logger.LogError("Defender icon export failed: " + e.Message); }
          DefenderIconPreviewPath.Value = ""; Config.Save();
        }
      }
      // Leaving a world drops the recorded scene, so the next world's ZNetScene triggers a fresh
      // Register.
      if (ZNetScene.instance == null) { registeredScene = null; return; }
      if (ObjectDB.instance == null) return;
      EnsureRegistration();
      // Ruin spawning needs a built template, a local player and the zone system. The attempt time
      // is advanced before the call, so a throwing attempt still waits a full interval before
      // retrying.
      if (template != null && AutoSpawn.Value && Player.m_localPlayer != null && ZoneSystem.instance != null && Time.time >= nextRuinAttempt) {
        // The interval is floored at 10 s, so a setting of 5 still waits 10 s between attempts.
        nextRuinAttempt = Time.time + Mathf.Max(10f, SpawnInterval.Value);
        // Chance is clamped to 0–100 percent and the nearby limit to 1–20 villagers, so a limit of
        // 0 still allows one.
        try { RuinSpawning.TrySpawn(this, Mathf.Clamp(SpawnChance.Value, 0f, 100f), Mathf.Clamp(SpawnLimit.Value, 1, 20)); }
        catch (Exception e) { Logger.LogError("Ruin spawning failed: " + e); }
      }
    }
    /// <summary>
    /// Runs Register at most once per ZNetScene instance. Update calls it every frame, so until the
    /// Club item prefab exists, or while Register keeps throwing, registeredScene stays unset and
    /// the next frame tries again.
    /// </summary>
    internal void EnsureRegistration() {
      if (ZNetScene.instance == null || ObjectDB.instance == null || registeredScene == ZNetScene.instance) return;
      // The Club prefab is one of the villager's default items. Waiting for it means ObjectDB is
      // populated before the template is built.
      if (ObjectDB.instance.GetItemPrefab("Club") == null) return;
      try { Register(); registeredScene = ZNetScene.instance; }
      catch (Exception e) { Logger.LogError("Prefab setup failed: " + e); }
    }

    /// <summary>
    /// Shallow-copies every public instance field visible on the given type from source to target
    /// through reflection, so reference-type values end up shared rather than duplicated. Readonly
    /// fields cannot be set this way, and m_nViewOverride is left at the target's own value.
    /// </summary>
    static void CopyFields(Component source, Component target, Type type) {
      foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
        if (field.IsInitOnly || field.Name == "m_nViewOverride") continue;
        field.SetValue(target, field.GetValue(source));
      }
    }

    /// <summary>
    /// Rebuilds all templates from scratch. An earlier root and everything under it is destroyed
    /// first, so a second registration does not leave stale templates behind.
    /// </summary>
    void Register() {
      if (root != null) Destroy(root);
      // The root stays inactive, so the clones under it do not run their component startup while
      // they are being edited. DontDestroyOnLoad keeps it alive across scene loads.
      root = new GameObject("VillageCompanion_Templates"); root.SetActive(false); DontDestroyOnLoad(root);
      GameObject playerPrefab = ZNetScene.instance.GetPrefab("Player");
      GameObject skeleton = ZNetScene.instance.GetPrefab("Skeleton");
      if (playerPrefab == null || skeleton == null) throw new Exception("Player or Skeleton prefab missing.");
      // Instantiating under the inactive root keeps the clone inactive in the hierarchy even after
      // the template.SetActive(true) call further down. Copies instantiated without a parent come
      // out active.
      template = UnityEngine.Object.Instantiate(playerPrefab, root.transform, false); template.name = "VC_Villager";
      Player clonedPlayer = template.GetComponent<Player>(); Humanoid human = template.AddComponent<Humanoid>();
      // The player's Character and Humanoid settings are moved onto a plain Humanoid before the
      // Player component is removed. This keeps movement, body and effect configuration while
      // dropping local-player behaviour.
      CopyFields(clonedPlayer, human, typeof(Character)); CopyFields(clonedPlayer, human, typeof(Humanoid));
      UnityEngine.Object.DestroyImmediate(clonedPlayer);
      Component controller = template.GetComponent("PlayerController"); if (controller != null) UnityEngine.Object.DestroyImmediate(controller);
      // Health is floored at 1, so a configured 0 or a negative value still yields a living
      // villager.
      human.m_name = "Villager"; human.m_faction = Character.Faction.Players; human.m_health = Mathf.Max(1f, Health.Value);
      // Emptying the random gear pools and listing fixed default items gives every villager the
      // same club and rag armour instead of a random loadout.
      human.m_randomWeapon = new GameObject[0]; human.m_randomArmor = new GameObject[0]; human.m_randomShield = new GameObject[0];
      human.m_randomSets = new Humanoid.ItemSet[0]; human.m_randomItems = new Humanoid.RandomItem[0];
      human.m_defaultItems = new[] { ObjectDB.instance.GetItemPrefab("Club"), ObjectDB.instance.GetItemPrefab("ArmorRagsChest"), ObjectDB.instance.GetItemPrefab("ArmorRagsLegs") };
      // Without this, the equipment visuals would keep treating the clone as the player they were
      // copied from.
      var visEquipment = template.GetComponent<VisEquipment>(); if (visEquipment != null) { visEquipment.m_isPlayer = false; visEquipment.m_playerComponent = null; }
      // The skeleton's AI serves as a ready-made base: its BaseAI and MonsterAI fields are copied
      // onto the villager's new MonsterAI before the overrides below.
      MonsterAI monster = template.AddComponent<MonsterAI>(); Component sourceMonster = skeleton.GetComponent<MonsterAI>();
      CopyFields(sourceMonster, monster, typeof(BaseAI)); CopyFields(sourceMonster, monster, typeof(MonsterAI));
      // Replacing the effect lists with empty ones silences the idle, alert, wake and sleep
      // effects inherited from the skeleton.
      monster.m_idleSound = new EffectList(); monster.m_alertedEffects = new EffectList(); monster.m_wakeupEffects = new EffectList(); monster.m_sleepEffects = new EffectList();
      // With GuardRadius 5, the villager wanders within 5 m but sees 15 m because of the floor.
      // With GuardRadius 20, both values are 20.
      monster.m_attackPlayerObjects = false; monster.m_enableHuntPlayer = false; monster.m_randomMoveRange = Mathf.Max(1f, GuardRadius.Value); monster.m_viewRange = Mathf.Max(15f, GuardRadius.Value);
      monster.m_afraidOfFire = false; monster.m_avoidFire = false; monster.m_sleeping = false;
      // A persistent, non-distant ZNetView saves villagers with the world. Their private
      // day-despawn and event-creature flags are cleared through reflection so that the AI does
      // not remove them.
      var view = template.GetComponent<ZNetView>(); view.m_persistent = true; view.m_distant = false; typeof(MonsterAI).GetField("m_despawnInDay", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(monster, false); typeof(MonsterAI).GetField("m_eventCreature", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(monster, false);
      template.AddComponent<Villager>(); template.AddComponent<VillagerInventory>(); template.AddComponent<VillagerBowDefense>(); template.AddComponent<VillagerHauler>(); template.AddComponent<VillagerAnimalKeeper>();
      template.AddComponent<VillagerClassIcon>();
      // SetActive only changes the template's own flag. It stays dormant under the inactive root,
      // but copies made from it start active.
      template.AddComponent<VillagerClaim>(); template.AddComponent<VillagerPersistence>(); template.AddComponent<VillagerMiner>(); template.AddComponent<VillagerRoutine>(); template.SetActive(true);

      // Adding the template to both m_prefabs and the private name-hash table lets the network
      // layer recreate saved or remote villagers from the stable hash of "VC_Villager".
      ZNetScene.instance.m_prefabs.Add(template);
      var named = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      Dictionary<int, GameObject> dictionary = (Dictionary<int, GameObject>)named.GetValue(ZNetScene.instance);
      dictionary[StringExtensionMethods.GetStableHashCode("VC_Villager")] = template;
      SummonAnchor.Register(root.transform);
      VillagerMine.Register(root.transform);
      KnockoutArrow.Register(root.transform);
      DevBuilder.Register(root.transform);
      GathererHut.Register(root.transform);
      // Delays the first natural spawn attempt in a newly loaded world.
      nextRuinAttempt = Time.time + 10f;
      Log("Registered persistent Viking NPC prefab with MonsterAI and saved character claims.");
    }
    /// <summary>
    /// Shared spawn entry point, named by a random pick from VillagerNames. It throws rather than
    /// returning null when the template belongs to a previous scene or was never built, and the
    /// reason string only goes to the log.
    /// </summary>
    internal Villager SpawnAt(Vector3 position, string reason) {
      if (template == null || ZNetScene.instance != registeredScene) throw new Exception("Villager prefab is not ready.");
      GameObject instance = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
      Villager villager = instance.GetComponent<Villager>(); villager.SetName(VillagerNames.Choose()); Log("Spawn source=" + reason + " " + villager.State()); return villager;
    }
    /// <summary>
    /// Finds the closest tracked villager strictly under 30 m from the local player, or null.
    /// Callers must ensure that Player.m_localPlayer exists.
    /// </summary>
    Villager Nearest() {
      Villager best = null; float bestDistance = 30f;
      foreach (Villager villager in villagers) { if (villager == null) continue; float d = Vector3.Distance(villager.transform.position, Player.m_localPlayer.transform.position); if (d < bestDistance) { bestDistance = d; best = villager; } }
      return best;
    }
    void Command(Terminal.ConsoleEventArgs args) {
      try {
        if (Player.m_localPlayer == null) { args.Context.AddString("Enter a world first."); return; }
        // This check runs before the mode is lowercased, so only the exact lowercase word
        // "testfarm" starts the farm test. Only one instance may run at a time.
        if (args.Args.Length>1 && args.Args[1]=="testfarm") { if(ZNet.instance.GetWorldName()!="VillagerCreative") throw new Exception("testfarm requires VillagerCreative."); if(GetComponent<InGameFarmTests>()!=null) throw new Exception("A farm test is already running."); gameObject.AddComponent<InGameFarmTests>(); args.Context.AddString("Running temporary farmer and gathering checks."); return; }
        string mode = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "help";
        // Re-running testbase while a base test component exists only prints the message again and
        // adds no second test.
        if(mode=="testbase") { if(ZNet.instance.GetWorldName()!="VillagerTest") throw new Exception("testbase requires VillagerTest."); if(GetComponent<InGameBaseTests>()==null) gameObject.AddComponent<InGameBaseTests>(); args.Context.AddString("Building a test cabin and checking door routes."); return; }
        if (mode == "spawn") {
          if (template == null || ZNetScene.instance != registeredScene) throw new Exception("NPC prefab is not ready.");
          // The new villager appears 3 m in front of the player and 1 m up, and starts in follow
          // mode. Any words after "spawn" are joined into its name, so "villager spawn Old Tom"
          // names it "Old Tom".
          GameObject npc = UnityEngine.Object.Instantiate(template, Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 3f + Vector3.up, Quaternion.identity);
          npc.GetComponent<Villager>().SetName(args.Args.Length > 2 ? string.Join(" ", args.Args, 2, args.Args.Length - 2) : VillagerNames.Choose());
          npc.GetComponent<Villager>().SetMode("follow");
          args.Context.AddString("Villager spawned. Commands affect the nearest villager within 30m.");
          return;
        }
        if (mode=="help") { args.Context.AddString("villager spawn [name], follow, guard, carry, place, collect on/off, give [item prefab], unload, status, remove"); return; }
        // Every remaining mode needs a nearby villager that the local player can claim and whose
        // network object this client owns. Without ownership, the changes made below would not be
        // the authoritative state.
        Villager villager = Nearest(); if (villager == null) throw new Exception("No villager within 30m.");
        if (!villager.TryClaim(Player.m_localPlayer)) throw new Exception("Villager claim denied or pending.");
        if (!villager.View.IsOwner()) throw new Exception("This client does not own this NPC. Run commands on its owning client.");
        // "place" is an alias that puts the villager in guard mode.
        if (mode == "follow" || mode == "guard" || mode == "carry" || mode=="place") villager.SetMode(mode == "place" ? "guard" : mode);
        else if(mode=="collect") {
          // Requires exactly one argument, "on" or "off", compared case-sensitively.
          if(args.Args.Length != 3 || (args.Args[2]!="on" && args.Args[2]!="off")) throw new Exception("Use villager collect on/off.");
          villager.collect=args.Args[2]=="on";
        }
        else if (mode == "give") {
          if (args.Args.Length != 3) throw new Exception("Use villager give SwordBronze (test equipment is spawned).");
          GameObject prefab = ObjectDB.instance.GetItemPrefab(args.Args[2]); if (prefab == null) throw new Exception("Unknown item prefab.");
          // Adds one of the named item and then lets the humanoid pick its best weapon, so a
          // weapon given this way can replace the club.
          if (!villager.Human.GetInventory().AddItem(prefab, 1)) throw new Exception("Inventory full.");
          villager.Human.EquipBestWeapon(null, null, null, null);
        } else if (mode == "unload") {
          Inventory inv = villager.Human.GetInventory();
          // Iterates over a copy because RemoveItem changes the inventory during the loop.
          // Equipped items and locked items stay; everything else drops at the player's position,
          // 1 m up.
          foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems())) { if (item.m_equipped || VillagerInventory.IsLocked(inv, item)) continue; ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity); inv.RemoveItem(item); }
        } else if (mode == "status") args.Context.AddString(villager.State()); else if (mode == "remove") { if (villager.Human.GetInventory().GetAllItems().Exists(i => !i.m_equipped)) throw new Exception("Unload collected items before removal."); ZNetScene.instance.Destroy(villager.gameObject); }
        else throw new Exception("Unknown command. Use villager help.");
        // Every successful mode except spawn, help and the test commands ends here with a state
        // log and a console echo. Any exception above is reported to the console and the error log
        // instead.
        Log("Command=" + mode + " " + villager.State()); args.Context.AddString("Villager: " + mode);
      } catch (Exception e) { args.Context.AddString("Villager: " + e.Message); Logger.LogError(e); }
    }
  }
}
