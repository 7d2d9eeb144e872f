/*
 * Tests hauling: chest filters set in the chest window, haulers carrying drops and wild pickings
 * to chests, storage choice, pickup rules and the geometry of painted areas. Worker, Order and
 * Chest are shared setup that FarmTests also uses. Worker makes a classed villager by an anchor;
 * Order opens class orders, clicks a job, drags over cells and presses E. Chest builds a chest,
 * sets its filter and can store the player's stack. Place builds a filtered chest through
 * ChestFilters without menus, and the last two tests call HaulArea with no world.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class HaulTests {
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f), Origin = new Vector3(0f, 37.65f, 0f);
    /// <summary>
    /// Three cells forming an L; SpawnInCells aims at them.
    /// </summary>
    static readonly Vector3[] Cells = { new Vector3(3f, 37.65f, 5f), new Vector3(5f, 37.65f, 5f), new Vector3(5f, 37.65f, 7f) };

    /// <summary>A claimed villager whose class the player picks in its inventory window.</summary>
    internal static (Game, Villager) Worker(string className) {
      var game = new Game();
      game.Anchor(AnchorSpot);
      game.Aim(new Vector3(0f, 38f, 6f));
      return (game, game.Classed("Sten", className));
    }

    /// <summary>Class orders for the villager, the work button, then the cells painted by dragging; returns what E prints.</summary>
    internal static string Order(Game game, Villager villager, string work, params Vector3[] cells) {
      MenuTests.Order(game, "Class orders", villager);
      Assert.True(game.Click(work));
      // The aim moves to the first cell before the button goes down, so the drag starts there.
      // With no cells, the press and release happen wherever the aim already is.
      if (cells.Length > 0) game.Aim(cells[0]);
      Input.Hold(KeyCode.Mouse0);
      foreach (Vector3 cell in cells) game.Aim(cell);
      Input.Release(KeyCode.Mouse0);
      game.Wait(0.1f);
      // Returns the log written while E is pressed plus the screen text, so callers can match
      // either a log line or a centre message.
      return game.Do(() => Input.Press(KeyCode.E), 0.1f) + game.Screen();
    }

    /// <summary>
    /// Builds a chest and opens it; the filter item (from the player's grid) goes on slot 1, or "All" is
    /// switched on; with store, the player's stack of the filter item is then moved into the chest.
    /// </summary>
    internal static Container Chest(Game game, Vector3 at, string filter, bool store = false) {
      Assert.StartsWith("Built", game.Build("piece_chest_wood", at));
      // The player stands 1 m left of and 1.5 m in front of the chest and aims 0.4 m above its
      // base to open it.
      game.Goto(at + new Vector3(-1f, 0f, -1.5f));
      game.Aim(at + Vector3.up * 0.4f);
      game.Press(KeyCode.E);
      if (filter == "All") game.Click("All: OFF");
      else if (filter != null) { game.Item("player", filter); Engine.Drop("Filter0"); }
      if (store) { game.Item("player", filter); game.Item("container", null); }
      game.Press(KeyCode.Escape);
      game.Goto(Origin);
      // The chest is found by exact position equality with at.
      return Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.transform.position == at);
    }

    /// <summary>A hauler and a chest filtered to Stone, with wood left for the chests beyond the first.</summary>
    static (Game, Villager, Container) StoneHauler(int wood) {
      var (game, sten) = Worker("Hauler");
      // The single Stone becomes the filter item, and the wood pays for chests.
      game.Pickup("Wood", wood); game.Pickup("Stone", 1);
      return (game, sten, Chest(game, new Vector3(9f, 37.65f, 1f), "Stone"));
    }

    /// <summary>Spawn lines typed while facing the painted cells, so what they spawn lands there.</summary>
    static void SpawnInCells(Game game, params string[] lines) {
      // Standing at z 2 and aiming at z 9 makes the console spawns land among Cells.
      game.Goto(new Vector3(4f, 37.65f, 2f));
      game.Aim(new Vector3(4f, 37.65f, 9f));
      foreach (string line in lines) game.Console(line);
    }

    static int Count(Container chest, string item) => chest.GetInventory().CountItems(item);

    [Fact]
    public void ChestFilterPanelStoresClearsAndTogglesAndRefusesWithoutOwnership() {
      using var game = new Game();
      game.Pickup("Wood", 12);
      Vector3 at = new Vector3(0f, 37.65f, 3f);
      game.Build("piece_chest_wood", at);
      game.Aim(at + Vector3.up * 0.4f);
      game.Press(KeyCode.E);
      string screen = game.Screen();
      foreach (string shown in new[] { "Haul filters", "Button: Filter2", "All: OFF", "Right-click to clear" }) Assert.Contains(shown, screen);
      game.Item("player", "Wood");
      // Dropping wood on Filter0 logs the filter and stores Wood in vc_haul_filter0. The player
      // keeps both remaining wood, and a drop on the HaulFilters panel consumes nothing either.
      string log = game.Do(() => Engine.Drop("Filter0"));
      Assert.Matches(@"Chest filter: chest=\S+ slot=0 item=Wood", log);
      ZDO zdo = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)[0].GetComponent<ZNetView>().GetZDO();
      Assert.Equal("Wood", zdo.GetString("vc_haul_filter0"));
      Assert.Contains("Button: Filter0\nText: Wood", game.Screen());
      Inventory own = Player.m_localPlayer.GetInventory();
      Assert.Equal(2, own.CountItems("$item_wood"));
      game.Item("player", "Wood");
      game.Do(() => Engine.Drop("HaulFilters"));
      Assert.Equal(2, own.CountItems("$item_wood"));
      // A right click clears the slot to an empty string, and All then switches on.
      Engine.Click("Filter0", true); game.Wait(0.1f);
      Assert.Equal("", zdo.GetString("vc_haul_filter0"));
      Assert.Contains("Chest filter All=True", game.Do(() => Engine.Click("All: OFF", false)));
      // Once another peer owns the chest, the All toggle is refused with a message and vc_haul_all
      // stays true.
      zdo.SetOwner(WorldHost.Join("Ulla").m_uid);
      game.Click("All: ON");
      Assert.Contains("Center: Chest filters require access and local ownership.", game.Screen());
      Assert.True(zdo.GetBool("vc_haul_all"));
    }

    [Fact]
    public void HaulersCarryDropsAndWildPickingsToTheNamedChestBeforeAnAllChest() {
      var (game, sten, named) = StoneHauler(20);
      using (game) {
        Container all = Chest(game, new Vector3(2f, 37.65f, 1f), "All");
        // Pressing E with nothing painted only prompts for an area.
        Assert.Contains("Center: Paint an area before pressing E.", Order(game, sten, "Haul items"));
        game.Press(KeyCode.Escape);
        Assert.Contains("Hauling area assigned to 1 villagers.", Order(game, sten, "Haul items", Cells));
        // After 15 s the three stones are in the Stone chest and the mushroom is the only item in
        // the All chest. Sten then carries nothing.
        SpawnInCells(game, "spawn Stone 3", "spawn Pickable_Mushroom");
        game.Goto(new Vector3(-3f, 37.65f, -3f));
        game.Wait(15f);
        Assert.Contains("Hauler pickup: Sten item=Stone amount=3", game.Output);
        Assert.Matches(@"Hauler delivered: Sten item=Mushroom amount=1 chest=", game.Output);
        Assert.Equal(3, Count(named, "$item_stone"));
        Assert.Equal(1, Count(all, "$item_mushroom"));
        Assert.Equal(1, all.GetInventory().NrOfItems());
        Assert.Contains("cargo=0", game.Console("villager status"));
      }
    }

    [Fact]
    public void WithoutAMatchingChestHaulersWait() {
      var (game, sten, named) = StoneHauler(10);
      using (game) {
        Order(game, sten, "Haul items", Cells);
        // Wood has no matching chest, so Sten waits empty-handed. Stone is then spawned, and the
        // loop waits up to 5 s for its pickup.
        SpawnInCells(game, "spawn Wood 2");
        game.Wait(3f);
        Assert.Contains("job=No usable matching chest cargo=0", game.Console("villager status"));
        game.Console("spawn Stone 2");
        for (int i = 0; i < 50 && !game.Output.Contains("Hauler pickup: Sten item=Stone"); i++) game.Wait(0.1f);
        game.Goto(new Vector3(8f, 37.65f, -0.5f));
        game.Aim(named.transform.position + Vector3.up * 0.4f);
        // While the player holds the Stone chest open, Sten keeps its two stones and waits. After
        // Escape they reach the chest within 5 s.
        game.Press(KeyCode.E);
        game.Wait(3f);
        Assert.Contains("job=Waiting for matching storage with space cargo=2", game.Console("villager status"));
        game.Press(KeyCode.Escape);
        game.Wait(5f);
        Assert.Equal(2, Count(named, "$item_stone"));
      }
    }

    /// <summary>
    /// Turns an item prefab into ItemData through Farming.PrefabItem for the FindStorage calls.
    /// </summary>
    static ItemDrop.ItemData ItemOf(string prefab) => Farming.PrefabItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>());

    internal static ChestFilters Place(Vector3 at, string filter) {
      ChestFilters chest = ChestFilters.For(Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity).GetComponent<Container>());
      // "All" switches the all flag on; any other name goes into slot 0.
      if (filter == "All") chest.ToggleAll(); else chest.Set(0, filter);
      return chest;
    }

    [Fact]
    public void FindStoragePrefersANamedFilterWithinDeliveryRangeOfTheArea() {
      var (game, sten) = Worker("Hauler");
      using (game) {
        VillagerHauler hauler = sten.GetComponent<VillagerHauler>();
        // The area is one cell at (1, 1). The All chest sits 3 m off, the Stone chest 59 m and the
        // Wood chest 62 m.
        hauler.Assign(new List<Vector3> { new Vector3(1f, 37.65f, 1f) }, -1f, false, 0f);
        ChestFilters near = Place(new Vector3(1f, 37.65f, 4f), "All");
        ChestFilters far = Place(new Vector3(1f, 37.65f, 60f), "Stone");
        Place(new Vector3(1f, 37.65f, 63f), "Wood");
        game.Wait(0.1f);
        // Stone picks the far named chest over the near All chest, but Wood picks the All chest
        // over the Wood chest 3 m further out. Clearing the Stone filter sends Stone to the All
        // chest, and switching All off leaves no chest at all.
        Assert.Same(far, hauler.FindStorage(ItemOf("Stone")));
        Assert.Same(near, hauler.FindStorage(ItemOf("Wood")));
        far.Set(0, "");
        Assert.Same(near, hauler.FindStorage(ItemOf("Stone")));
        near.ToggleAll();
        Assert.Null(hauler.FindStorage(ItemOf("Stone")));
      }
    }

    [Fact]
    public void OnlyOwnedLooseDropsInTheAreaQualifyAndFarmersTakeOnlyCropYields() {
      var (game, sten) = Worker("Harvester");
      using (game) {
        VillagerHauler hauler = sten.GetComponent<VillagerHauler>();
        // ValidPickup is private, so it is bound to this hauler as a delegate.
        var valid = AccessTools.MethodDelegate<System.Func<ItemDrop, bool>>(AccessTools.Method(typeof(VillagerHauler), "ValidPickup"), hauler);
        ItemDrop Drop(string prefab, float x) => Object.Instantiate(ObjectDB.instance.GetItemPrefab(prefab), new Vector3(x, 37.8f, 1f), Quaternion.identity).GetComponent<ItemDrop>();
        hauler.Assign(new List<Vector3> { new Vector3(1f, 37.65f, 1f) }, -1f, false, 0f);
        // The drops at x 1 and 0.5 lie in the cell and x 2.5 lies outside. The drop at 1.5 is
        // inside but owned by another peer, and the one at 0.5 is parented under Sten.
        ItemDrop stone = Drop("Stone", 1f), outside = Drop("Stone", 2.5f), remote = Drop("Stone", 1.5f), held = Drop("Stone", 0.5f), carrot = Drop("Carrot", 1f);
        remote.GetComponent<ZNetView>().GetZDO().SetOwner(WorldHost.Join("Ulla").m_uid);
        held.transform.SetParent(sten.transform, true);
        Assert.True(valid(stone));
        Assert.False(valid(outside));
        Assert.False(valid(remote));
        Assert.False(valid(held));
        Assert.True(valid(carrot));
        // Assigning a farming area without a cultivator throws ArgumentException. Once Sten has
        // one, the stone stops being valid while the carrot stays valid.
        Assert.Throws<System.ArgumentException>(() => hauler.Assign(new List<Vector3> { new Vector3(1f, 37.65f, 1f) }, -1f, true, 0f));
        game.Console("villager give Cultivator");
        hauler.Assign(new List<Vector3> { new Vector3(1f, 37.65f, 1f) }, -1f, true, 0f);
        Assert.False(valid(stone));
        Assert.True(valid(carrot));
      }
    }

    [Fact]
    public void HaulAreaCellsCirclesAndRange() {
      var cell = new HaulArea(new[] { new Vector3(1f, 10f, 1f) }, -1f);
      Assert.True(cell.Grid);
      // For the cell at (1, 1), x 1.9 and y 17.9 are inside, while x 2.1, y 18 and z 2.3 are not.
      // A third argument of 45 brings z 2.3 in.
      Assert.True(cell.Contains(new Vector3(1.9f, 17.9f, 0.1f)));
      Assert.False(cell.Contains(new Vector3(2.1f, 10f, 1f)));
      Assert.False(cell.Contains(new Vector3(1f, 18f, 1f)));
      Assert.False(cell.Contains(new Vector3(1f, 10f, 2.3f)));
      Assert.True(new HaulArea(new[] { new Vector3(1f, 10f, 1f) }, -1f, 45f).Contains(new Vector3(1f, 10f, 2.3f)));
      // Near reaches the range beyond the area: x 62.4 passes and 62.5 fails for the cell, and z
      // 63 passes for the radius 3 circle.
      Assert.True(cell.Near(new Vector3(62.4f, 10f, 1f), 60f));
      Assert.False(cell.Near(new Vector3(62.5f, 10f, 1f), 60f));
      var circle = new HaulArea(new[] { Vector3.zero }, 3f);
      Assert.True(circle.Contains(new Vector3(2.9f, 0f, 0f)));
      // (2.2, 0, 2.2) lies about 3.11 from the centre, outside radius 3.
      Assert.False(circle.Contains(new Vector3(2.2f, 0f, 2.2f)));
      Assert.True(circle.Near(new Vector3(0f, 0f, 63f), 60f));
      // A radius of 25 reads back as 10.
      Assert.Equal(10f, new HaulArea(new[] { Vector3.zero }, 25f).Radius);
    }

    [Fact]
    public void PaintedCirclesBecomeTheTwoMetreCellsTheyTouch() {
      // With origin zero, cells centre on odd coordinates: x 3.4 falls in the cell at 3, z −0.5 in
      // the one at −1, and y passes through unchanged. An origin of (0.5, 0.5) shifts the centres
      // to 3.5 and 1.5.
      Assert.Equal(new Vector3(3f, 7f, -1f), HaulArea.GridCell(new Vector3(3.4f, 7f, -0.5f), Vector3.zero, 0f));
      Assert.Equal(new Vector3(3.5f, 0f, 1.5f), HaulArea.GridCell(new Vector3(3.4f, 0f, 1f), new Vector3(0.5f, 0f, 0.5f), 0f));
      // Two identical points with radius 2 give eight distinct cells. Both lists are sorted by x
      // then z first, so ConvertPainted's order does not matter.
      List<Vector3> cells = HaulArea.ConvertPainted(new[] { new Vector3(0f, 5f, 0f), new Vector3(0f, 5f, 0f) }, 2f);
      var expected = new[] { (-1f, -1f), (-1f, 1f), (-1f, 3f), (1f, -1f), (1f, 1f), (1f, 3f), (3f, -1f), (3f, 1f) };
      Assert.Equal(expected.Select(c => new Vector3(c.Item1, 5f, c.Item2)).OrderBy(v => v.x).ThenBy(v => v.z),
        cells.OrderBy(v => v.x).ThenBy(v => v.z));
    }
  }
}
