/*
 * Follows knockout taming end to end. Armed writes a [Taming] config section before load, crafts
 * the arrows from the Tab menu, right-clicks them into use and spawns an animal 4 m ahead. Shoot
 * draws, re-aims and releases, and E presses E with an optional modifier. Both return the log
 * output. The facts trace one animal through sleep, the drag rope, feeding to tame, cancelling
 * protection, and refusals, reading log lines, hover text and ZDO keys.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class KnockoutTests {
    /// <summary>Crafts knockout arrows, equips them with the bow, and aims at a wild animal 4 m ahead.</summary>
    static (Game, Character) Armed(string animal = "Boar", string settings = "") {
      var game = new Game(beforeLoad: dir => {
        Directory.CreateDirectory(dir);
        // Settings adds lines under [Taming], for example SleepSeconds = 30.
        File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), "[Taming]\n" + settings);
      });
      // Exactly one recipe's worth of wood, resin and mushroom is picked up, plus a bow.
      game.Pickup("Wood", 8); game.Pickup("Resin", 2); game.Pickup("Mushroom", 1); game.Pickup("Bow", 1);
      game.Press(KeyCode.Tab);
      Assert.True(game.Click("Knockout Arrow"));
      Assert.Contains("Knockout Arrow x20 / 8 Wood, 2 Resin, 1 Mushroom", game.Screen());
      Assert.True(game.Click("Craft"));
      Assert.True(game.Item("player", "VC_KnockoutArrow", true));
      game.Press(KeyCode.Tab);
      var target = Object.Instantiate(ZNetScene.instance.GetPrefab(animal), new Vector3(0f, 37.65f, 4f), Quaternion.identity).GetComponent<Character>();
      game.Aim(target.GetCenterPoint());
      return (game, target);
    }

    /// <summary>Draws the bow, aims again at the animal and lets go.</summary>
    static string Shoot(Game game, Character target) {
      // Only output logged in the 0.5 s after release is returned.
      Input.Hold(KeyCode.Mouse0); game.Wait(0.6f);
      game.Aim(target.GetCenterPoint());
      return game.Do(() => Input.Release(KeyCode.Mouse0), 0.5f);
    }

    /// <summary>E on the aimed animal, with a modifier key held.</summary>
    static string E(Game game, KeyCode modifier = KeyCode.None) {
      // KeyCode.None is the default, so plain E runs through the same path.
      Input.Hold(modifier);
      string output = game.Do(() => Input.Press(KeyCode.E), 0.1f);
      Input.Release(modifier);
      return output;
    }

    static ZDO Data(Character animal) => animal.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void CraftedArrowPutsAWildBoarToSleepWithoutDamage() {
      var (game, boar) = Armed();
      using (game) {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        // The craft used all 8 wood and gave 20 arrows.
        Assert.Equal(0, inventory.CountItems("$item_wood"));
        Assert.Equal(20, inventory.CountItems("Knockout Arrow"));
        // Holding the draw alone logs no KNOCKOUT; the line appears only after release.
        Input.Hold(KeyCode.Mouse0); game.Wait(1f);
        Assert.DoesNotContain("KNOCKOUT", game.Output);
        game.Aim(boar.GetCenterPoint());
        string shot = game.Do(() => Input.Release(KeyCode.Mouse0), 0.5f);
        // The hit leaves health at 10, spends one arrow, and logs the shooter as owner.
        Assert.Contains("KNOCKOUT animal=$enemy_boar owner=" + Player.m_localPlayer.GetPlayerID() + " health=10", shot);
        Assert.Equal(10f, boar.GetHealth());
        Assert.Equal(19, inventory.CountItems("Knockout Arrow"));
        Assert.True(boar.GetComponent<MonsterAI>().m_sleeping);
        Assert.Equal("Z z z", boar.GetComponentInChildren<TextMesh>().text);
        // The default sleep is 600 s, and a boar needs 3 feeds.
        Assert.Contains("Hover: Boar | Asleep · 600s · Food 0/3 | [E] Attach drag rope   [Shift+E] Feed | [Alt+E] Cancel taming protection", game.Screen());
      }
    }

    [Fact]
    public void RopePullsTheSleeperLetsGoOnEOrPastTwelveMetresAndDropsWhenItWakes() {
      // SleepSeconds 30 means the later 28 s wait, plus the time already spent, outlasts the
      // sleep.
      var (game, boar) = Armed(settings: "SleepSeconds = 30\n");
      using (game) {
        Shoot(game, boar);
        Assert.Contains("KNOCKOUT DRAG attached=True animal=$enemy_boar", E(game));
        Assert.NotNull(boar.GetComponentInChildren<LineRenderer>());
        // Walking 8 m off and waiting 4 s pulls the boar to between 1.5 m and 3 m from the player.
        game.Goto(new Vector3(8f, 37.65f, 0f)); game.Wait(4f);
        Assert.InRange(Vector3.Distance(boar.transform.position, Player.m_localPlayer.transform.position), 1.5f, 3f);
        game.Aim(boar.GetCenterPoint());
        Assert.Contains("KNOCKOUT DRAG attached=False animal=$enemy_boar", E(game));
        // The rope is reattached. Walking to 30 m, beyond 12, lets go and clears vc_koDrag.
        E(game);
        game.Goto(new Vector3(30f, 37.65f, 0f));
        Assert.Equal(0L, Data(boar).GetLong("vc_koDrag"));
        game.Goto(boar.transform.position + new Vector3(3f, 0f, 0f)); game.Aim(boar.GetCenterPoint());
        E(game);
        // Waking drops the rope but leaves taming protection on.
        game.Wait(28f);
        Assert.False(boar.GetComponent<MonsterAI>().m_sleeping);
        Assert.Equal(0L, Data(boar).GetLong("vc_koDrag"));
        Assert.True(KnockoutAnimal.IsProtected(boar));
      }
    }

    [Fact]
    public void ThreeFeedsFromItsDietTameItWithACooldownBetween() {
      var (game, boar) = Armed();
      using (game) {
        Shoot(game, boar);
        // Raspberry is in a boar's diet; thistle is not.
        game.Pickup("Raspberry", 3); game.Pickup("Thistle", 1);
        game.Aim(boar.GetCenterPoint());
        Assert.Contains("KNOCKOUT FEED animal=$enemy_boar progress=1/3", E(game, KeyCode.LeftShift));
        // An immediate second feed is refused by the cooldown and consumes nothing, so two
        // raspberries remain.
        E(game, KeyCode.LeftShift);
        Assert.Contains("Center: Wait a moment before feeding again.", game.Screen());
        Inventory inventory = Player.m_localPlayer.GetInventory();
        Assert.Equal(2, inventory.CountItems("$item_raspberry"));
        game.Wait(10f);
        // Selects the thistle's hotbar slot, Alpha1 plus its grid column, and is refused as
        // outside the diet.
        game.Press(KeyCode.Alpha1 + inventory.GetItem("$item_thistle").m_gridPos.x);
        Assert.Contains("Center: This animal needs food from its normal diet.", game.Screen());
        Assert.Contains("progress=2/3", E(game, KeyCode.LeftShift));
        game.Wait(10f);
        // The third feed, after another 10 s, reaches 3/3, tames the boar and wakes it.
        string last = E(game, KeyCode.LeftShift);
        Assert.Contains("progress=3/3", last);
        Assert.Contains("KNOCKOUT TAMED animal=$enemy_boar", last);
        Assert.True(boar.IsTamed());
        Assert.False(boar.GetComponent<MonsterAI>().m_sleeping);
      }
    }

    [Fact]
    public void AltECancelsProtectionAndWakesIt() {
      var (game, boar) = Armed();
      using (game) {
        Shoot(game, boar);
        E(game, KeyCode.LeftAlt);
        Assert.False(KnockoutAnimal.IsProtected(boar));
        Assert.False(boar.GetComponent<MonsterAI>().m_sleeping);
        Assert.Contains("Hover: Boar ( Wild, Hungry )", game.Screen());
      }
    }

    [Fact]
    public void TheMarkerRemovesAllDamageAndKnocksOutOnlyTameableAnimals() {
      using var game = new Game();
      // A deer is never knocked out. The marked hit deals no damage and adds no KnockoutAnimal.
      var deer = Object.Instantiate(ZNetScene.instance.GetPrefab("Deer"), new Vector3(0f, 37.65f, 4f), Quaternion.identity).GetComponent<Character>();
      var hit = new HitData { m_statusEffectHash = KnockoutArrow.HitMarker };
      hit.m_damage.m_pierce = 5f; hit.SetAttacker(Player.m_localPlayer);
      deer.Damage(hit);
      Assert.Equal(10f, deer.GetHealth());
      Assert.Null(deer.GetComponent<KnockoutAnimal>());
      // Without the marker, the same 5 pierce takes health from 10 to 5.
      hit.m_statusEffectHash = 0;
      deer.Damage(hit);
      Assert.Equal(5f, deer.GetHealth());
    }

    [Fact]
    public void GuardsLeaveTheSleeperAloneAndAnotherOwnerIsRefused() {
      var (game, boar) = Armed();
      using (game) {
        Shoot(game, boar);
        // A guard villager spending 5 s near the sleeper leaves it alive at 10 health.
        game.Anchor(new Vector3(-4f, 37.65f, 0f));
        game.Console("villager spawn Sten");
        game.Console("villager guard");
        game.Wait(5f);
        Assert.False(boar.IsDead());
        Assert.Equal(10f, boar.GetHealth());
        // A second player's knockout is refused, and vc_tameOwner keeps the local player's id.
        WorldHost.Join("Ulla");
        Player ulla = Player.GetAllPlayers().Find(p => p != Player.m_localPlayer);
        Assert.False(KnockoutAnimal.For(boar).Knockout(ulla));
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), Data(boar).GetLong("vc_tameOwner"));
      }
    }

    [Fact]
    public void FeedsNeededPerSpecies() {
      using var game = new Game();
      foreach (var (species, feeds) in new[] { ("Boar", 3), ("Wolf", 5), ("Lox", 8), ("Hen", 3) }) {
        var animal = Object.Instantiate(ZNetScene.instance.GetPrefab(species), new Vector3(20f, 37.65f, 20f), Quaternion.identity).GetComponent<Character>();
        Assert.Equal(feeds, KnockoutAnimal.For(animal).RequiredFood);
      }
    }
  }
}
