/*
 * Checks the villager console commands against one villager. Claimed spawns it at the anchor and
 * puts it on guard. Each test then issues commands through game.Console, lets time pass, and
 * checks positions with Flat or reads inventory, physics and minimap state. Flat ignores height,
 * so carrying and uneven ground do not distort distances.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class OrderTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    /// <summary>
    /// Spawns a villager and sets it to guard, asserting the console's reply. The caller disposes
    /// the returned game.
    /// </summary>
    static (Game, Villager) Claimed(string name = "Sten") {
      var game = new Game();
      game.Anchor(AnchorSpot);
      game.Console("villager spawn " + name);
      Assert.Contains("Villager: guard", game.Console("villager guard"));
      return (game, Game.Villager(name));
    }

    /// <summary>
    /// Horizontal distance only, so (0, 5, 0) and (3, 0, 4) are 5 apart.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void FollowWalksAfterThePlayer() {
      var (game, sten) = Claimed();
      using (game) {
        Assert.Contains("Villager: follow", game.Console("villager follow"));
        game.Goto(new Vector3(10f, 37.65f, 3f));
        float before = Flat(sten.transform.position, Player.m_localPlayer.transform.position);
        game.Wait(5f);
        // Over 5 s the villager must close more than 4 m of the gap.
        Assert.True(Flat(sten.transform.position, Player.m_localPlayer.transform.position) < before - 4f);
      }
    }

    [Fact]
    public void GuardAndPlaceStayWithinTheGuardRadius() {
      var (game, sten) = Claimed();
      using (game) {
        Vector3 post = sten.transform.position;
        game.Goto(new Vector3(12f, 37.65f, 0f));
        game.Wait(8f);
        // Guard keeps the villager within 5.5 m of its post for 8 s even though the player moved
        // 12 m away, and Place is checked the same way below.
        Assert.True(Flat(sten.transform.position, post) <= 5.5f);
        Assert.Contains("Villager: place", game.Console("villager place"));
        post = sten.transform.position;
        game.Wait(8f);
        Assert.True(Flat(sten.transform.position, post) <= 5.5f);
      }
    }

    [Fact]
    public void CarryHoldsTheVillagerAboveThePlayer() {
      var (game, sten) = Claimed();
      using (game) {
        Assert.Contains("Villager: carry", game.Console("villager carry"));
        game.Goto(new Vector3(6f, 37.65f, 6f));
        game.Wait(0.5f);
        Vector3 player = Player.m_localPlayer.transform.position;
        // Carry keeps the villager 2 m above the player, to within 0.2 m, and turns off its
        // MonsterAI.
        Assert.True(Vector3.Distance(sten.transform.position, player + Vector3.up * 2f) < 0.2f);
        Assert.False(sten.GetComponent<MonsterAI>().enabled);
      }
    }

    [Fact]
    public void CollectPicksUpLooseItemsOnlyWhenOn() {
      var (game, sten) = Claimed();
      using (game) {
        Assert.Contains("Villager: Use villager collect on/off.", game.Console("villager collect"));
        // Moves the player so the villager stands 3 m ahead of it before the stone is spawned.
        game.Goto(sten.transform.position - Player.m_localPlayer.transform.forward * 3f);
        game.Console("spawn Stone 3");
        game.Wait(2f);
        // Collecting is off by default, so two seconds later the villager holds no stone.
        Assert.Equal(0, sten.Human.GetInventory().CountItems("$item_stone"));
        Assert.Contains("Villager: collect", game.Console("villager collect on"));
        game.Wait(2f);
        Assert.Equal(3, sten.Human.GetInventory().CountItems("$item_stone"));
      }
    }

    [Fact]
    public void GiveUnloadAndRemove() {
      var (game, sten) = Claimed();
      using (game) {
        Assert.Contains("Villager: Use villager give SwordBronze (test equipment is spawned).", game.Console("villager give"));
        Assert.Contains("Villager: Unknown item prefab.", game.Console("villager give Nothing"));
        Assert.Contains("Villager: give", game.Console("villager give SwordBronze"));
        Inventory inventory = sten.Human.GetInventory();
        // A given weapon is equipped as soon as it arrives.
        Assert.True(inventory.GetAllItems().Single(i => i.m_dropPrefab.name == "SwordBronze").m_equipped);
        // Removal is refused while the villager holds collected items, and after unloading only
        // equipped items remain.
        Assert.Contains("Villager: Unload collected items before removal.", game.Console("villager remove"));
        Assert.Contains("Villager: unload", game.Console("villager unload"));
        Assert.All(inventory.GetAllItems(), i => Assert.True(i.m_equipped));
        Assert.Contains("name=Sten mode=guard", game.Console("villager status"));
        Assert.Contains("Villager: remove", game.Console("villager remove"));
        game.Wait(0.1f);
        // After removal the villager is gone, and commands find no one in range.
        Assert.Null(Game.Villager("Sten"));
        Assert.Contains("Villager: No villager within 30m.", game.Console("villager follow"));
      }
    }

    [Fact]
    public void CommandsReachTheNearestVillagerWithin30Metres() {
      var (game, near) = Claimed("Near");
      using (game) {
        // Far spawns near x = 20 and Near near the anchor. From x = 35 Far is the closer of the
        // two, and from x = −40 both are beyond 30 m.
        game.Goto(new Vector3(20f, 37.65f, 0f));
        game.Console("villager spawn Far");
        game.Console("villager guard");
        game.Goto(new Vector3(0f, 37.65f, 0f));
        Assert.Contains("name=Near", game.Console("villager status"));
        game.Goto(new Vector3(35f, 37.65f, 3f));
        Assert.Contains("name=Far", game.Console("villager status"));
        game.Goto(new Vector3(-40f, 37.65f, 0f));
        Assert.Contains("Villager: No villager within 30m.", game.Console("villager status"));
      }
    }

    [Fact]
    public void ErrorPathsPrintTheirMessages() {
      var (game, sten) = Claimed();
      using (game) {
        Assert.Contains("Villager: Unknown command. Use villager help.", game.Console("villager dance"));
        // testfarm and testbase each refuse and name the thing they require.
        Assert.Contains("Villager: testfarm requires VillagerCreative.", game.Console("villager testfarm"));
        Assert.Contains("Villager: testbase requires VillagerTest.", game.Console("villager testbase"));
      }
    }

    [Fact]
    public void VillagersHaveAPinAndLetPlayersPassUnlessFollowing() {
      var (game, sten) = Claimed();
      using (game) {
        game.Wait(1f);
        Assert.Contains(Minimap.instance.GetPins(), pin => pin.m_name == "Sten");
        Collider body = sten.GetComponent<Collider>(), player = Player.m_localPlayer.GetComponent<Collider>();
        // The player can pass through a guarding villager because collisions between the two are
        // ignored, and following turns collision back on.
        Assert.True(Physics.GetIgnoreCollision(body, player));
        game.Console("villager follow");
        game.Wait(1f);
        Assert.False(Physics.GetIgnoreCollision(body, player));
        // Removing the villager also removes its minimap pin.
        game.Console("villager remove");
        game.Wait(0.2f);
        Assert.DoesNotContain(Minimap.instance.GetPins(), pin => pin.m_name == "Sten");
      }
    }
  }
}
