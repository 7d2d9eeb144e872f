/*
 * Tests villager farming three ways: a full harvest-and-replant loop driven through the menus, the
 * crop catalogue and ownership rules called directly, and a farmer held back until it has seeds.
 * Ripen jumps the network clock ahead so planted crops can be ready. Spawn instantiates a pickable
 * directly, without a build. The tests that need a villager, chests or an area borrow HaulTests'
 * Worker, Chest, Order and Place.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class FarmTests {
    static readonly Vector3 Crop = new Vector3(3f, 37.65f, 5f);

    /// <summary>
    /// Sets network time 3600 s past its current value.
    /// </summary>
    static void Ripen() { ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 3600.0); }

    static Pickable Spawn(string prefab, Vector3 at) =>
      Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Pickable>();

    [Fact]
    public void FarmersHarvestPlantedCropsReplantThemWithChestSeedsAndDeliverTheProduce() {
      var (game, sten) = HaulTests.Worker("Harvester");
      using (game) {
        game.Pickup("Wood", 20); game.Pickup("CarrotSeeds", 3); game.Pickup("Carrot", 1); game.Pickup("Cultivator", 1);
        Assert.StartsWith("Built", game.Build("sapling_carrot", Crop));
        Container seeds = HaulTests.Chest(game, new Vector3(9f, 37.65f, 1f), "CarrotSeeds", true);
        Container produce = HaulTests.Chest(game, new Vector3(-4f, 37.65f, 1f), "Carrot");
        // The first order is refused because Sten has no cultivator. The cultivator is then moved
        // in through Sten's window, and the same order succeeds.
        Assert.Contains("Give every selected farmer a cultivator first.", HaulTests.Order(game, sten, "Farm crops", Crop - new Vector3(0.6f, 0f, 0.6f)));
        game.Goto(sten.transform.position - new Vector3(0f, 0f, 2f)); game.Wait(0.2f);
        game.Aim(sten.transform.position + Vector3.up);
        game.Press(KeyCode.E);
        game.Item("player", "Cultivator"); game.Item("container", null);
        game.Press(KeyCode.Escape);
        Assert.Contains("Farming area assigned to 1 villagers.", HaulTests.Order(game, sten, "Farm crops", Crop - new Vector3(0.6f, 0f, 0.6f)));
        Ripen();
        game.Wait(15f);
        Assert.Contains("Farmer replanted sapling_carrot villager=Sten", game.Output);
        // After 15 s the seed chest holds one carrot seed and the produce chest one carrot. Single
        // then requires exactly one plant in the world, within 1 cm of the first crop.
        Assert.Equal(1, seeds.GetInventory().CountItems("$item_carrotseeds"));
        Assert.Equal(1, produce.GetInventory().CountItems("$item_carrot"));
        Plant replant = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Single();
        Assert.True(Vector3.Distance(replant.transform.position, Crop) < 0.01f);
        ZDO zdo = replant.GetComponent<ZNetView>().GetZDO();
        // The replanted crop records the local player as creator and carries vc_planted.
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), zdo.GetLong("creator"));
        Assert.True(zdo.GetBool("vc_planted"));
      }
    }

    [Fact]
    public void TheCatalogueHoldsCultivatorCropsAndOnlyOwnedOrPlantedOnesAreCrops() {
      using var game = new Game();
      Pickable carrot = Spawn("Pickable_Carrot", Crop), mushroom = Spawn("Pickable_Mushroom", Crop + Vector3.right);
      CropRecipe recipe = Farming.Recipe(carrot);
      Assert.Equal(("sapling_carrot", "CarrotSeeds", 1), (recipe.Prefab.name, recipe.Seed.name, recipe.Amount));
      Assert.Equal("sapling_turnip", Farming.Recipe(Spawn("Pickable_Turnip", -Crop)).Prefab.name);
      Assert.Null(Farming.Recipe(mushroom));
      Assert.True(Farming.CropYield("Turnip"));
      Assert.False(Farming.CropYield("Mushroom"));
      // Replantable refuses both argument pairs.
      Assert.False(FarmingRules.Replantable(240f, false));
      Assert.False(FarmingRules.Replantable(0f, true));
      // The carrot counts as a crop only once its creator is the local player. It stops counting
      // when vc_farmCreator holds another id, and vc_planted makes the mushroom no longer wild.
      Assert.False(Farming.Crop(carrot));
      Assert.True(Farming.Wild(mushroom));
      Assert.False(Farming.Crop(mushroom));
      ZDO carrotData = carrot.GetComponent<ZNetView>().GetZDO();
      carrotData.Set("creator", Player.m_localPlayer.GetPlayerID());
      Assert.True(Farming.Crop(carrot));
      carrotData.Set("vc_farmCreator", 42L);
      Assert.False(Farming.Crop(carrot));
      mushroom.GetComponent<ZNetView>().GetZDO().Set("vc_planted", true);
      Assert.False(Farming.Wild(mushroom));
      // Harvest succeeds once and leaves the carrot not ready, so a second call returns false.
      Assert.True(Farming.Ready(carrot));
      Assert.True(Farming.Harvest(carrot));
      Assert.False(Farming.Ready(carrot));
      Assert.False(Farming.Harvest(carrot));
    }

    [Fact]
    public void AFarmerHarvestsOnlyWithSeedsToReplant() {
      var (game, sten) = HaulTests.Worker("Harvester");
      using (game) {
        game.Console("villager give Cultivator");
        // The area is assigned directly with the farming flag true, bypassing the menu, and the
        // only chest accepts Carrot.
        sten.GetComponent<VillagerHauler>().Assign(new List<Vector3> { Crop }, -1f, true, 0f);
        HaulTests.Place(new Vector3(-4f, 37.65f, 1f), "Carrot");
        Pickable carrot = Spawn("Pickable_Carrot", Crop);
        carrot.GetComponent<ZNetView>().GetZDO().Set("creator", Player.m_localPlayer.GetPlayerID());
        // Without seeds the carrot stays unpicked for 5 s and the status shows the wait. After
        // seeds are given, it is picked or removed within 8 s and replanted, and Sten holds no
        // seeds afterwards.
        game.Wait(5f);
        Assert.False(carrot.GetPicked());
        Assert.Contains("job=Needs seeds or matching harvest storage", game.Console("villager status"));
        game.Console("villager give CarrotSeeds");
        game.Wait(8f);
        Assert.True(carrot == null || carrot.GetPicked());
        Assert.Contains("Farmer replanted sapling_carrot villager=Sten", game.Output);
        Assert.Equal(0, sten.Human.GetInventory().CountItems("$item_carrotseeds"));
      }
    }
  }
}
