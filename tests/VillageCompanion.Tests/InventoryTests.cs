/*
 * Exercises the villager inventory panel. Opened spawns a villager near an anchor, optionally
 * claims it with villager follow, then aims and presses E so the panel is open. The facts drag or
 * right-click items through game.Item, click buttons, and read the screen, the log and ZDO keys
 * such as vc_claimant and vc_class. Static rules on VillagerInventory and VillagerClasses are also
 * called directly. Two facts write a config file before load to drive the defender icon export.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class InventoryTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    /// <summary>
    /// With claim false, villager follow is skipped, so the E press itself must claim. The 1 s wait
    /// comes before aiming at the villager's current position.
    /// </summary>
    static (Game, Villager) Opened(string name = "Sten", bool claim = true) {
      var game = new Game();
      game.Anchor(AnchorSpot);
      game.Console("villager spawn " + name);
      if (claim) game.Console("villager follow");
      Villager villager = Game.Villager(name);
      game.Wait(1f);
      game.Aim(villager.transform.position + Vector3.up);
      game.Press(KeyCode.E);
      return (game, villager);
    }

    /// <summary>
    /// Returns the first item whose drop prefab has this name, or null when the villager has none.
    /// </summary>
    static ItemDrop.ItemData Item(Villager villager, string prefab) =>
      villager.Human.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

    [Fact]
    public void EOpensTheInventoryOfAClaimedVillagerWithItsStarters() {
      var (game, sten) = Opened();
      using (game) {
        Assert.Contains("Inventory opened: name=Sten", game.Output);
        string screen = game.Screen();
        Assert.Contains("Sten — Inventory", screen);
        // A new villager carries a club plus rag chest and legs.
        foreach (string starter in new[] { "Club", "ArmorRagsChest", "ArmorRagsLegs" }) Assert.NotNull(Item(sten, starter));
        Assert.True(InventoryGui.IsVisible());
      }
    }

    [Fact]
    public void EClaimsAnUnclaimedVillagerFirst() {
      var (game, sten) = Opened(claim: false);
      using (game) {
        // E on an unclaimed villager writes the local player's id into vc_claimant and still opens
        // the panel.
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), sten.View.GetZDO().GetLong("vc_claimant"));
        Assert.True(InventoryGui.IsVisible());
      }
    }

    [Fact]
    public void NothingOpensFartherThanFourMetresOrForAnotherPlayersVillager() {
      using var game = new Game();
      game.Anchor(AnchorSpot);
      game.Console("villager spawn Sten");
      Villager sten = Game.Villager("Sten");
      // With its AI off, the villager stays put, so the distances below hold exactly.
      sten.GetComponent<MonsterAI>().enabled = false;
      // 4.5 m back along the player's facing is beyond the 4 m reach, so Interact returns false
      // and nothing opens.
      game.Goto(sten.transform.position - Player.m_localPlayer.transform.forward * 4.5f);
      Assert.False(sten.GetComponent<VillagerInventory>().Interact(Player.m_localPlayer, false, false));
      Assert.False(InventoryGui.IsVisible());
      // At 2 m but claimed by 42, Interact returns true, yet the panel stays closed and a hint
      // shows instead.
      sten.View.GetZDO().Set("vc_claimant", 42L);
      sten.View.GetZDO().Set("vc_claimantName", "Ulla");
      game.Goto(sten.transform.position - Player.m_localPlayer.transform.forward * 2f);
      Assert.True(sten.GetComponent<VillagerInventory>().Interact(Player.m_localPlayer, false, false));
      game.Wait(0.1f);
      Assert.False(InventoryGui.IsVisible());
      Assert.Contains("Claim pending or this villager belongs to another player. Try E again once the claim resolves.", game.Screen());
    }

    [Fact]
    public void RightClickEquipsArmourAndWeaponsAndAHandPickedWeaponStays() {
      var (game, sten) = Opened();
      using (game) {
        // The true flag is a right-click. The starter chest begins equipped, so the first
        // right-click unequips it and logs that, and the second equips it again.
        Assert.True(game.Item("container", "ArmorRagsChest", true));
        Assert.False(Item(sten, "ArmorRagsChest").m_equipped);
        Assert.Contains("Villager equipment=unequipped item=", game.Output);
        game.Item("container", "ArmorRagsChest", true);
        Assert.True(Item(sten, "ArmorRagsChest").m_equipped);
        game.Console("villager give Wood");
        // Wood cannot be equipped, so the right-click only shows a hint.
        game.Item("container", "Wood", true);
        Assert.Contains("Center: Right-click a weapon, shield, or armour item to equip it.", game.Screen());
        // A given sword is equipped at once. A club picked by right-click then stays equipped when
        // another sword arrives.
        game.Console("villager give SwordBronze");
        Assert.True(Item(sten, "SwordBronze").m_equipped);
        game.Item("container", "Club", true);
        Assert.True(Item(sten, "Club").m_equipped);
        game.Console("villager give SwordBronze");
        Assert.True(Item(sten, "Club").m_equipped);
      }
    }

    [Fact]
    public void StarterItemsStayUntilAReplacementIsEquipped() {
      var (game, sten) = Opened();
      using (game) {
        // The starter club cannot be dragged out while nothing replaces it.
        game.Item("container", "Club"); game.Item("player", null);
        Assert.NotNull(Item(sten, "Club"));
        Assert.Contains("Center: Equip a replacement on the villager before removing this starter item.", game.Screen());
        // After hiding, the given sword becomes the replacement. E reopens the panel on the
        // still-aimed villager, and the same drag now moves the club to the player.
        InventoryGui.instance.Hide(); game.Wait(0.1f);
        game.Console("villager give SwordBronze");
        game.Press(KeyCode.E);
        game.Item("container", "Club"); game.Item("player", null);
        Assert.Null(Item(sten, "Club"));
        Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("$item_club"));
      }
    }

    [Fact]
    public void ItemsMoveBothWaysUnderTheVillagerRules() {
      var (game, sten) = Opened();
      using (game) {
        // The panel is closed so Pickup fills the player's inventory before E reopens it.
        InventoryGui.instance.Hide(); game.Wait(0.1f);
        game.Pickup("Wood", 4);
        game.Aim(sten.transform.position + Vector3.up); game.Press(KeyCode.E);
        game.Item("player", "Wood"); game.Item("container", null);
        Assert.Equal(4, sten.Human.GetInventory().CountItems("$item_wood"));
        // The click succeeds, but Place stacks moves nothing and only shows the drag hint.
        Assert.True(game.Click("Place stacks"));
        Assert.Contains("Center: Drag items into the villager inventory to give them equipment or supplies.", game.Screen());
        // Take all returns the 4 wood and leaves the villager's three starter items.
        Assert.True(game.Click("Take all"));
        Assert.Equal(4, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
        Assert.Equal(3, sten.Human.GetInventory().GetAllItems().Count);
        ItemDrop.ItemData club = Item(sten, "Club");
        // Durability set to 1 is back at its maximum within 0.1 s.
        club.m_durability = 1f; game.Wait(0.1f);
        Assert.Equal(club.GetMaxDurability(), club.m_durability);
        game.Console("villager give SwordBronze");
        ItemDrop.ItemData sword = Item(sten, "SwordBronze");
        Assert.True(sword.m_equipped);
        // Dragging the equipped sword out unequips it, and the item shows up in the player's
        // inventory.
        game.Item("container", "SwordBronze"); game.Item("player", null);
        Assert.False(sword.m_equipped);
        Assert.Contains(sword, Player.m_localPlayer.GetInventory().GetAllItems());
      }
    }

    [Fact]
    public void ClassPanelShowsAndSetsTheClass() {
      var (game, sten) = Opened();
      using (game) {
        string screen = game.Screen();
        Assert.Contains("Class: Defender", screen);
        foreach (string name in new[] { "Defender", "Harvester", "Hauler", "Miner", "Animal keeper" }) Assert.Contains("Button: " + name, screen);
        // Harvester sets vc_class to harvest and vc_mode to guard.
        Assert.True(game.Click("Harvester"));
        Assert.Equal("harvest", sten.View.GetZDO().GetString("vc_class"));
        Assert.Equal("guard", sten.View.GetZDO().GetString("vc_mode"));
        screen = game.Screen();
        Assert.Contains("Class set to Harvester. Use > to assign work.", screen);
        Assert.Contains("Class: Harvester", screen);
        // Once another id holds the claim, the class buttons show as disabled.
        sten.View.GetZDO().Set("vc_claimant", 42L);
        game.Wait(0.1f);
        Assert.Contains("Button: Miner (disabled)", game.Screen());
      }
    }

    [Fact]
    public void ClassIconShowsAboveTheHeadWithinThirtyFiveMetres() {
      using var game = new Game();
      game.Console("villager spawn Sten");
      Villager sten = Game.Villager("Sten");
      sten.GetComponent<MonsterAI>().enabled = false;
      game.Wait(0.2f);
      Transform icon = sten.transform.Find("VillagerClassIcon");
      Assert.True(icon.gameObject.activeSelf);
      // The icon is a child 2.65 m above the villager's base, checked to two decimals.
      Assert.Equal(sten.transform.position.y + 2.65f, icon.position.y, 2);
      Assert.NotNull(icon.GetComponent<SpriteRenderer>().sprite);
      // At 40 m, beyond 35, the icon hides. At 4 m it also hides while vc_mineInside is true.
      game.Goto(sten.transform.position + new Vector3(40f, 0f, 0f));
      Assert.False(icon.gameObject.activeSelf);
      game.Goto(sten.transform.position + new Vector3(4f, 0f, 0f));
      sten.View.GetZDO().Set("vc_mineInside", true);
      game.Wait(0.1f);
      Assert.False(icon.gameObject.activeSelf);
    }

    [Fact]
    public void DefenderIconIsExportedOnceAndTheSettingCleared() {
      // A unique temp file name keeps runs from sharing the output.
      string png = Path.Combine(Path.GetTempPath(), "vc-defender-" + System.Guid.NewGuid().ToString("N") + ".png");
      using var game = new Game(beforeLoad: dir => {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), "[Diagnostics]\nDefenderIconPreviewPath = " + png + "\n");
      });
      Assert.Contains("Defender shield/spear icon exported: " + png, game.Output);
      byte[] bytes = File.ReadAllBytes(png);
      // The file starts with the PNG signature bytes 0x89, P, N, G.
      Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4).ToArray());
      // Bytes 16 to 19 hold the big-endian IHDR width, so the icon is 128 pixels wide.
      Assert.Equal(128, (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19]);
      // After export, the live config holds the setting empty, so the export happens once.
      Assert.Contains("DefenderIconPreviewPath = \n", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "local.valheim.villagecompanion.cfg")));
      File.Delete(png);
    }

    [Fact]
    public void AnUnwritableDefenderIconPathLeavesRuinSpawningRunning() {
      // The path points into a directory that is never created, so the export cannot be written.
      using var game = new Game(beforeLoad: dir => {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), "[Diagnostics]\nDefenderIconPreviewPath = " + Path.Combine(dir, "missing", "icon.png") +
          "\n[NaturalSpawning]\nEnabled = true\nInterval = 10\nChance = 100\nNearbyLimit = 1\n");
      });
      // 21 s spans two 10 s intervals at 100% chance, so a ruin spawn still appears despite the
      // failed export.
      game.Wait(21f);
      Assert.Contains("Spawn source=ruin:WoodHouse2", game.Output);
    }

    [Fact]
    public void ReplacementRulesMatchWeaponsAndEachArmourKind() {
      // Builds bare ItemData carrying only a type and an equipped flag.
      ItemDrop.ItemData Make(ItemDrop.ItemData.ItemType type, bool equipped) => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type }, m_equipped = equipped };
      var club = Make(ItemDrop.ItemData.ItemType.OneHandedWeapon, false);
      var chest = Make(ItemDrop.ItemData.ItemType.Chest, true);
      var legs = Make(ItemDrop.ItemData.ItemType.Legs, true);
      var starters = new HashSet<ItemDrop.ItemData> { club, chest, legs };
      var bow = Make(ItemDrop.ItemData.ItemType.Bow, true);
      var troll = Make(ItemDrop.ItemData.ItemType.Chest, true);
      var helmet = Make(ItemDrop.ItemData.ItemType.Helmet, true);
      var spear = Make(ItemDrop.ItemData.ItemType.TwoHandedWeapon, false);
      // An unequipped two-handed spear and the other starters do not replace the club, but an
      // equipped non-starter bow does.
      Assert.False(VillagerInventory.HasEquippedReplacement(club, new[] { club, chest, legs, spear }, starters));
      Assert.True(VillagerInventory.HasEquippedReplacement(club, new[] { club, bow }, starters));
      // A helmet is another armour kind and does not replace the starter chest, while an equipped
      // troll chest does. A chest never replaces legs.
      Assert.False(VillagerInventory.HasEquippedReplacement(chest, new[] { chest, legs, helmet }, starters));
      Assert.True(VillagerInventory.HasEquippedReplacement(chest, new[] { chest, troll }, starters));
      Assert.False(VillagerInventory.HasEquippedReplacement(legs, new[] { legs, troll }, starters));
    }

    [Fact]
    public void TransfersAreRefusedForOtherOwnersAndOtherClaimants() {
      var (game, sten) = Opened();
      using (game) {
        InventoryGui.instance.Hide();
        Inventory inventory = sten.Human.GetInventory();
        game.Console("villager give Wood");
        ItemDrop.ItemData wood = Item(sten, "Wood");
        Assert.True(VillagerInventory.CanTransfer(inventory, wood));
        // Wood may leave, but the starter club may not while it has no replacement.
        Assert.False(VillagerInventory.CanTransfer(inventory, Item(sten, "Club")));
        // A foreign claimant refuses the move with one message. A ZDO owner other than this client
        // refuses it with another.
        sten.View.GetZDO().Set("vc_claimant", 42L);
        Assert.False(VillagerInventory.CanTransfer(inventory, wood));
        Assert.Contains("Only the player who claimed this villager can move its items.", game.Screen());
        sten.View.GetZDO().SetOwner(77L);
        Assert.False(VillagerInventory.CanTransfer(inventory, wood));
        Assert.Contains("This client does not own that villager.", game.Screen());
        // Moving into the player's own inventory is still allowed.
        Assert.True(VillagerInventory.CanTransfer(Player.m_localPlayer.GetInventory(), wood));
      }
    }

    [Fact]
    public void ClassFallsBackToTheOlderModeKey() {
      using var game = new Game();
      game.Console("villager spawn Sten");
      Villager sten = Game.Villager("Sten");
      ZDO zdo = sten.View.GetZDO();
      // When vc_class is unknown, the class comes from vc_mode: farm maps to harvest, and guard
      // and follow both map to defender.
      foreach (var (mode, expected) in new[] { ("farm", "harvest"), ("haul", "haul"), ("mine", "mine"), ("animal", "animal"), ("guard", "defender"), ("follow", "defender") }) {
        zdo.Set("vc_class", "unknown"); zdo.Set("vc_mode", mode);
        Assert.Equal(expected, VillagerClasses.Get(sten));
      }
      // A valid vc_class wins over vc_mode.
      zdo.Set("vc_class", "haul"); zdo.Set("vc_mode", "farm");
      Assert.Equal("haul", VillagerClasses.Get(sten));
    }
  }
}
