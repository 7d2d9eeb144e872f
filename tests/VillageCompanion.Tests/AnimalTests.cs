/*
 * Exercises the animal-keeper villager role through a Game session. Keeper claims Sten, makes him
 * an animal keeper and paints his husbandry area. Chest builds a storage chest beside that area,
 * and Spawn and Still place animals. Each test then lets game time pass and checks feeding,
 * breeding, harvesting, the husbandry report or the keep-count rules. Several tests first edit
 * prefab components (grow time, breeding timings, random movement) so that these events fit into
 * seconds of simulated time. Keeper hands back an undisposed Game, which every test wraps in
 * using.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class AnimalTests {
    static readonly Vector3 ChestSpot = new Vector3(6f, 37.65f, 8f);

    /// <summary>An animal keeper given a painted 10 x 10 m area ahead (x -4..4, z 4..12) through the command menu.</summary>
    static (Game, Villager) Keeper() {
      var game = new Game();
      // A claim needs the player's anchor (see AnchorTests); it is placed at z −10, behind the
      // area painted below.
      game.Anchor(new Vector3(0f, 37.65f, -10f));
      game.Console("villager spawn Sten");
      game.Console("villager follow");
      Villager sten = Game.Villager("Sten");
      game.Wait(1f);
      game.Aim(sten.transform.position + Vector3.up);
      game.Press(KeyCode.E);
      // The role is picked from the villager's own menu, and the screen then asks for a husbandry
      // area.
      Assert.True(game.Click("Animal keeper"));
      game.Wait(0.1f);
      Assert.Contains("Text: Assign a husbandry area with Class orders.", game.Screen());
      game.Press(KeyCode.Tab);
      game.Console("villager follow");
      game.Wait(1f);
      // Period opens the command menu; choosing Class orders, clicking Sten and pressing E brings
      // up his orders, where Tend animals starts painting.
      game.Press(KeyCode.Period);
      game.Click("Class orders");
      game.Aim(sten.transform.position + Vector3.up);
      game.Press(KeyCode.Mouse0);
      game.Press(KeyCode.E);
      Assert.True(game.Click("Tend animals"));
      Input.Hold(KeyCode.Mouse0);
      // Holding Mouse0 while aiming at a 5 × 5 grid of points, x −4..4 and z 4..12 in 2-metre
      // steps, marks the area one aim at a time.
      for (int x = -4; x <= 4; x += 2) for (int z = 4; z <= 12; z += 2) game.Aim(new Vector3(x, 37.65f, z));
      Input.Release(KeyCode.Mouse0);
      game.Press(KeyCode.E);
      return (game, sten);
    }

    /// <summary>A chest built beside the pen, taking all items, holding what the player puts in it.</summary>
    static void Chest(Game game, string item, int count) {
      // Ten wood covers the chest's cost, so the following build must start with Built.
      game.Pickup("Wood", 10);
      Assert.StartsWith("Built", game.Build("piece_chest_wood", ChestSpot));
      // A null item skips stocking and leaves the chest empty, as the harvest test needs for the
      // meat.
      if (item != null) game.Pickup(item, count);
      // The player stands two metres south of the chest and aims 0.4 metres above its base before
      // opening it with E.
      game.Goto(ChestSpot - new Vector3(0f, 0f, 2f));
      game.Aim(ChestSpot + Vector3.up * 0.4f);
      game.Press(KeyCode.E);
      Assert.True(game.Click("All: OFF"));
      // LeftControl is held around the click on the player's stack; the chest counts checked later
      // in the tests depend on this transfer.
      Input.Hold(KeyCode.LeftControl);
      if (item != null) game.Item("player", item);
      Input.Release(KeyCode.LeftControl);
      game.Press(KeyCode.Tab);
    }

    /// <summary>
    /// Picks the first Container that also carries a Piece, meaning a built one, and throws if
    /// there is none.
    /// </summary>
    static Inventory ChestInventory() =>
      Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.GetComponent<Piece>() != null).GetInventory();

    static Character Spawn(string prefab, Vector3 at) =>
      Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

    [Fact]
    public void KeeperFeedsHungryTamedAnimalsWithFoodFromAChest() {
      var (game, sten) = Keeper();
      using (game) {
        Assert.Contains("mode=animal", game.Console("villager status"));
        Chest(game, "Raspberry", 3);
        game.Goto(new Vector3(0f, 37.65f, 6f));
        Character boar = Spawn("Boar", new Vector3(0f, 37.65f, 8f));
        // Tamed animals begin hungry, which gives the keeper something to do.
        game.Console("tame");
        Assert.True(boar.GetComponent<Tameable>().IsHungry());
        game.Wait(20f);
        Assert.Contains("Animal keeper fed Boar with Raspberry", game.Output);
        Assert.False(boar.GetComponent<Tameable>().IsHungry());
        // One raspberry is used for the feeding, so 3 stocked become 2.
        Assert.Equal(2, ChestInventory().CountItems("$item_raspberry"));
      }
    }

    [Fact]
    public void FedAdultsBreedAndTheirYoungGrowUpAsLivestock() {
      var (game, sten) = Keeper();
      using (game) {
        // The Boar prefab is edited before spawning so both spawned boars share the short timings,
        // letting breeding happen within the polling loop below.
        Procreation breeding = ZNetScene.instance.GetPrefab("Boar").GetComponent<Procreation>();
        breeding.m_updateInterval = 1f; breeding.m_requiredLovePoints = 1; breeding.m_pregnancyChance = 0f; breeding.m_pregnancyDuration = 2f;
        ZNetScene.instance.GetPrefab("Boar_piggy").GetComponent<Growup>().m_growTime = 1f;
        Chest(game, "Raspberry", 3);
        game.Goto(new Vector3(0f, 37.65f, 6f));
        Spawn("Boar", new Vector3(-1f, 37.65f, 8f)); Spawn("Boar", new Vector3(1f, 37.65f, 8f));
        game.Console("tame");
        // Polls one second at a time for at most 60 seconds and stops as soon as a piglet exists;
        // the First call after it throws if none appeared.
        for (int i = 0; i < 60 && !Character.GetAllCharacters().Any(c => c.name.StartsWith("Boar_piggy")); i++) game.Wait(1f);
        Character piggy = Character.GetAllCharacters().First(c => c.name.StartsWith("Boar_piggy"));
        Assert.True(piggy.IsTamed());
        game.Wait(11f);
        // The "Boar(" prefix skips Boar_piggy. The vc_livestockBorn flag on the ZDO marks an adult
        // that grew from offspring during the 11-second wait with a 1-second grow time.
        Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("Boar(") && c.GetComponent<ZNetView>().GetZDO().GetBool("vc_livestockBorn"));
      }
    }

    [Fact]
    public void KeeperHarvestsGrownOffspringBeyondTheKeepCountAndStoresTheMeat() {
      var (game, sten) = Keeper();
      using (game) {
        ZNetScene.instance.GetPrefab("Boar_piggy").GetComponent<Growup>().m_growTime = 1f;
        // Zero random movement keeps the animals where they are spawned, inside the area.
        foreach (string prefab in new[] { "Boar", "Boar_piggy" }) ZNetScene.instance.GetPrefab(prefab).GetComponent<MonsterAI>().m_randomMoveRange = 0f;
        Chest(game, null, 0);
        game.Goto(new Vector3(0f, 37.65f, 6f));
        // Two adults plus one piglet; with the default keep count of 2, the piglet grown into a
        // third boar is the one harvested.
        Spawn("Boar", new Vector3(-2f, 37.65f, 8f)); Spawn("Boar", new Vector3(2f, 37.65f, 8f)); Spawn("Boar_piggy", new Vector3(0f, 37.65f, 10f));
        game.Console("tame");
        // Do with an empty action runs 30 seconds of game time and returns the output written
        // meanwhile.
        string output = game.Do(() => { }, 30f);
        Assert.Contains("Animal keeper harvested grown offspring: Boar", output);
        Assert.Equal(1, ChestInventory().CountItems("$item_rawmeat"));
        Assert.Equal(1, ChestInventory().CountItems("$item_leatherscraps"));
        // After the harvest, one raw meat and one leather scrap are in the chest and only the two
        // original adults remain.
        Assert.Equal(2, Character.GetAllCharacters().Count(c => c.name.StartsWith("Boar")));
      }
    }

    /// <summary>The Husbandry area panel of the keeper's inventory window.</summary>
    static string Report(Game game, Villager keeper) {
      // The player steps two metres back along their facing before aiming at the keeper. The
      // screen is read before Tab closes the window.
      game.Goto(keeper.transform.position - Player.m_localPlayer.transform.forward * 2f);
      game.Aim(keeper.transform.position + Vector3.up);
      game.Press(KeyCode.E);
      string screen = game.Screen();
      game.Press(KeyCode.Tab);
      Assert.Contains("Text: Husbandry area", screen);
      return screen;
    }

    static Character Still(string prefab, Vector3 at) {
      Character animal = Spawn(prefab, at);
      // With its MonsterAI disabled, the animal is not moved by its AI and keeps the position the
      // test gave it.
      animal.GetComponent<MonsterAI>().enabled = false;
      return animal;
    }

    [Fact]
    public void HusbandryPanelReportsTheAreaAndItsProblems() {
      var (game, sten) = Keeper();
      using (game) {
        game.Wait(5f);
        Assert.Contains("No tamed animals in the selected area.", Report(game, sten));
        game.Goto(new Vector3(0f, 37.65f, 6f));
        Still("Boar", new Vector3(-1f, 37.65f, 8f));
        game.Console("tame");
        game.Wait(5f);
        // A lone boar with no chest reports both problems, joined by " / ".
        Assert.Contains("Boar: hungry; stock suitable food in a marked, accessible chest. / Boar: no breeding partner close enough.", Report(game, sten));
        // Ten raspberries and a second boar one metre away remove both the hunger and the missing
        // partner within 25 seconds.
        Chest(game, "Raspberry", 10);
        game.Goto(new Vector3(0f, 37.65f, 6f));
        Still("Boar", new Vector3(0f, 37.65f, 8f));
        game.Console("tame");
        game.Wait(25f);
        Assert.Contains("Text: No husbandry problems detected.", Report(game, sten));
        // Eight more boars, ten in all, must raise the population-limit warning.
        for (int i = 0; i < 8; i++) Still("Boar", new Vector3(i - 4f, 37.65f, 10f));
        game.Console("tame");
        game.Wait(5f);
        Assert.Contains("Boar: breeding population limit reached; spread pens farther apart.", Report(game, sten));
      }
    }

    [Fact]
    public void KeepCountsAreClampedAndOnlyExtraGrownOffspringAreCulled() {
      var (game, sten) = Keeper();
      using (game) {
        game.Press(KeyCode.Period);
        game.Click("Class orders");
        game.Aim(sten.transform.position + Vector3.up);
        game.Press(KeyCode.Mouse0);
        game.Press(KeyCode.E);
        // The keep count starts at 2. Minus cannot take it lower, and two presses of plus raise it
        // to 4, which is also stored on Sten's ZDO.
        Assert.Contains("Text: Boars: 2", game.Screen());
        game.Click("−");
        Assert.Contains("Text: Boars: 2", game.Screen());
        game.Click("+"); game.Click("+");
        Assert.Contains("Text: Boars: 4", game.Screen());
        Assert.Equal(4, sten.View.GetZDO().GetInt("vc_keep_Boar"));
        // Keep clamps the count: 0 becomes 2 and 80 becomes 50.
        Assert.Equal(2, AnimalKeeperRules.Keep(0));
        Assert.Equal(50, AnimalKeeperRules.Keep(80));
        // The baseline flags true, false, true, false with 3 animals allow a harvest. A keep of 0
        // still allows it because it counts as 2, but 2 animals against that same 2 do not.
        // Flipping any one flag refuses it.
        Assert.True(AnimalKeeperRules.Harvest(true, false, true, false, 3, 2));
        Assert.True(AnimalKeeperRules.Harvest(true, false, true, false, 3, 0));
        Assert.False(AnimalKeeperRules.Harvest(true, false, true, false, 2, 0));
        Assert.False(AnimalKeeperRules.Harvest(true, false, false, false, 3, 2));
        Assert.False(AnimalKeeperRules.Harvest(true, true, true, false, 3, 2));
        Assert.False(AnimalKeeperRules.Harvest(true, false, true, true, 3, 2));
        Assert.False(AnimalKeeperRules.Harvest(false, false, true, false, 3, 2));
      }
    }
  }
}
