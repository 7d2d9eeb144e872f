/*
 * Drives the villager command menu through simulated input in a running Game and checks what it
 * logs, shows on screen and writes to the villagers' ZDOs. Two spawns a pair of villagers, Pick
 * aims at one and clicks until the log names it, and Order chains the whole path: Period opens the
 * panel, a button chooses the command, each villager is clicked and E confirms. Most tests build
 * on these helpers in that order. They read results three ways: the text Do returns, the text
 * Screen returns, and values such as vc_mode on a villager's ZDO. The last test checks the
 * haul-area grid maths directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class MenuTests {
    /// <summary>
    /// Two places the anchor here, and every ground point in this file uses the same height, as
    /// Ground does.
    /// </summary>
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    /// <summary>Sten and Bo, spawned following the player, standing apart in front of it.</summary>
    internal static (Game, Villager, Villager) Two() {
      // The game is returned undisposed, so each caller owns it and wraps it in a using block.
      var game = new Game();
      game.Anchor(AnchorSpot);
      game.Console("villager spawn Sten");
      // Moving three metres along x before spawning Bo keeps the two villagers apart, so a click
      // aimed at one lands on that one.
      game.Goto(new Vector3(3f, 37.65f, 0f));
      game.Console("villager spawn Bo");
      // The two-second wait lets both spawns settle before they are looked up by name.
      game.Wait(2f);
      return (game, Game.Villager("Sten"), Game.Villager("Bo"));
    }

    /// <summary>Aims at the villager and clicks; again if it walked off the crosshair.</summary>
    internal static string Pick(Game game, Villager villager) {
      string log = "";
      // Up to five tries, stopping as soon as a click's log names this villager, so a villager
      // that wandered off the crosshair is aimed at again. The first pass always runs because the
      // empty log cannot match. If no try matches, the last click's log is returned and the
      // caller's assertion fails on it.
      for (int i = 0; i < 5 && !log.Contains("villager=" + villager.Human.m_name); i++) {
        // Aims one metre above the villager's origin, at the body rather than at its feet.
        game.Aim(villager.transform.position + Vector3.up);
        // The 0.1 s wait after the click gives the menu time to log the selection before the loop
        // checks it.
        log = game.Do(() => Input.Press(KeyCode.Mouse0), 0.1f);
      }
      return log;
    }

    /// <summary>Opens the menu, presses the command's button, picks the villagers and presses E.</summary>
    internal static string Order(Game game, string button, params Villager[] villagers) {
      game.Press(KeyCode.Period);
      // Click reports whether a button with that label was found, so asserting it stops the test
      // early when the menu does not offer the command.
      Assert.True(game.Click(button));
      // Pick's log is ignored here; tests that need it call Pick themselves.
      foreach (Villager villager in villagers) Pick(game, villager);
      // E confirms the selection, and its log holds the results (assignments, inspect lines) that
      // callers check.
      return game.Do(() => Input.Press(KeyCode.E), 0.1f);
    }

    /// <summary>
    /// Reads the villager's current order as stored on its ZDO (follow, guard, carry and so on), so
    /// a test can check an order without waiting for movement.
    /// </summary>
    static string Mode(Villager villager) => villager.View.GetZDO().GetString("vc_mode");

    [Fact]
    public void PeriodOpensThePanelAndGameplayInputWaitsUntilItIsClosed() {
      using var game = new Game();
      // Opening the panel puts the menu in its Menu stage.
      Assert.Contains("Menu stage=Menu", game.Do(() => Input.Press(KeyCode.Period)));
      Assert.Contains("Text: Villager commands", game.Screen());
      Vector3 start = Player.m_localPlayer.transform.position;
      // Holding W for half a second while the panel is open must leave the player exactly where it
      // was, so movement input is held back.
      Input.Hold(KeyCode.W); game.Wait(0.5f); Input.Release(KeyCode.W);
      Assert.Equal(start, Player.m_localPlayer.transform.position);
      // Tab would normally open the inventory, but with the panel open it must not.
      game.Press(KeyCode.Tab);
      Assert.False(InventoryGui.IsVisible());
      game.Press(KeyCode.Period);
      Assert.DoesNotContain("Villager commands", game.Screen());
      // A Tab pressed right after the panel closes is still ignored, while one pressed 0.2 s later
      // opens the inventory. Gameplay input therefore resumes only after a short delay.
      game.Press(KeyCode.Tab);
      Assert.False(InventoryGui.IsVisible());
      game.Wait(0.2f);
      game.Press(KeyCode.Tab);
      Assert.True(InventoryGui.IsVisible());
      // With the inventory open, Period must not open the panel over it.
      game.Press(KeyCode.Period);
      Assert.DoesNotContain("Villager commands", game.Screen());
      game.Press(KeyCode.Tab);
      // For F5 and for M, opening that window closes the panel, and Period pressed while the
      // window is up does not reopen it. The second press of the key closes the window. The 0.3 s
      // wait before each round clears the delay left by the previous close.
      foreach (KeyCode window in new[] { KeyCode.F5, KeyCode.M }) {
        game.Wait(0.3f);
        game.Press(KeyCode.Period);
        Assert.Contains("Villager commands", game.Screen());
        game.Press(window);
        Assert.DoesNotContain("Villager commands", game.Screen());
        game.Press(KeyCode.Period);
        Assert.DoesNotContain("Villager commands", game.Screen());
        game.Press(window);
      }
      game.Wait(0.3f);
      game.Press(KeyCode.Period);
      // Escape also closes the panel, after which W moves the player again.
      game.Press(KeyCode.Escape);
      Assert.DoesNotContain("Villager commands", game.Screen());
      Input.Hold(KeyCode.W); game.Wait(0.5f); Input.Release(KeyCode.W);
      Assert.NotEqual(start, Player.m_localPlayer.transform.position);
    }

    [Fact]
    public void ClicksToggleTheSelectionOfClaimableVillagersOnly() {
      var (game, sten, bo) = Two();
      using (game) {
        game.Press(KeyCode.Period);
        // Choosing Follow me moves the menu to the SelectVillager stage for the follow command,
        // where clicks build the selection.
        Assert.Contains("Menu stage=SelectVillager command=follow", game.Do(() => game.Click("Follow me")));
        Assert.Contains("Menu selection=added villager=Sten", Pick(game, sten));
        Assert.Contains("Follow me · 1 selected", game.Screen());
        // Clicking the same villager again, still under the crosshair, removes it and leaves the
        // selection empty.
        Assert.Contains("Menu selection=removed villager=Sten", game.Do(() => Input.Press(KeyCode.Mouse0), 0.1f));
        // E with nothing selected is refused with a hint instead of an order.
        game.Do(() => Input.Press(KeyCode.E), 0.5f);
        Assert.Contains("Center: Click at least one villager before pressing E.", game.Screen());
        // Giving Bo a claimant id that is not the local player's makes the click add nothing, and
        // the screen names the owner taken from vc_claimantName.
        bo.View.GetZDO().Set("vc_claimant", 42L);
        bo.View.GetZDO().Set("vc_claimantName", "Ulla");
        game.Aim(bo.transform.position + Vector3.up);
        Assert.DoesNotContain("selection=added", game.Do(() => Input.Press(KeyCode.Mouse0)));
        Assert.Contains("Villager claim denied or pending. Only its claimant can give orders.", game.Screen());
        Assert.Contains("Center: This villager belongs to Ulla.", game.Screen());
        game.Press(KeyCode.Escape);
        // A claimant of 0 lets Bo be selected again below.
        bo.View.GetZDO().Set("vc_claimant", 0L);
        Order(game, "Class orders", sten, bo);
        game.Click("Defend");
        // Bo is destroyed while the Defend order waits for a ground click, which makes the group
        // invalid. The menu reports this, and Sten's mode stays follow.
        ZNetScene.instance.Destroy(bo.gameObject);
        game.Wait(0.1f);
        Assert.Contains("A selected villager is unavailable. Select the group again.", game.Screen());
        Assert.Equal("follow", Mode(sten));
      }
    }

    [Fact]
    public void ImmediateOrdersReachEverySelectedVillager() {
      var (game, sten, bo) = Two();
      using (game) {
        // Inspect logs one line per selected villager and shows the group's combined inventory
        // count on screen.
        string log = Order(game, "Inspect villager", sten, bo);
        Assert.Contains("Menu inspect name=Sten", log);
        Assert.Contains("Menu inspect name=Bo", log);
        Assert.Contains("2 villagers selected · 6 inventory items", game.Screen());
        GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
        // Sten gets 3 wood and Bo gets 2, so Unload should drop 3 + 2 = 5 wood at the player's
        // feet.
        sten.Human.GetInventory().AddItem(wood, 3);
        bo.Human.GetInventory().AddItem(wood, 2);
        Order(game, "Unload items", sten, bo);
        Assert.Contains("Unload items assigned to 2 villagers.", game.Screen());
        Vector3 feet = Player.m_localPlayer.transform.position;
        // Sums stack sizes of the wood drops within 2 m of the player's feet, so the total is 5
        // even if the drops are split into several stacks.
        int dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
          .Where(d => d.m_itemData.m_shared.m_name == "$item_wood" && Vector3.Distance(d.transform.position, feet) < 2f)
          .Sum(d => d.m_itemData.m_stack);
        Assert.Equal(5, dropped);
        Assert.Equal(3, sten.Human.GetInventory().GetAllItems().Count);
        Order(game, "Place villager", sten, bo);
        Assert.Contains("Place villager assigned to 2 villagers.", game.Screen());
        // Place villager stores guard as the mode of both villagers.
        Assert.Equal(("guard", "guard"), (Mode(sten), Mode(bo)));
        Order(game, "Follow me", sten, bo);
        Assert.Contains("Follow me assigned to 2 villagers.", game.Screen());
        Assert.Equal(("follow", "follow"), (Mode(sten), Mode(bo)));
        game.Wait(1f);
        Order(game, "Carry villager", sten, bo);
        Assert.Contains("Carry villager assigned to 2 villagers.", game.Screen());
        Assert.Equal(("carry", "carry"), (Mode(sten), Mode(bo)));
        game.Wait(0.1f);
        // Carrying holds Bo two metres above the player, to within 0.1 m, one tenth of a second
        // after the order.
        Assert.True(Vector3.Distance(bo.transform.position, Player.m_localPlayer.transform.position + Vector3.up * 2f) < 0.1f);
      }
    }

    [Fact]
    public void ClassOrdersNeedOneClassAndSetTheKeepCountOfTheGroup() {
      var (game, sten, bo) = Two();
      using (game) {
        // Both villagers are claimed by the local player before the class checks.
        sten.TryClaim(Player.m_localPlayer); bo.TryClaim(Player.m_localPlayer);
        // With Bo set to animal and Sten not, the group mixes classes, so E is refused and the
        // selection is cleared to 0.
        VillagerClasses.Set(bo, "animal");
        Order(game, "Class orders", sten, bo);
        Assert.Contains("Select villagers of the same class. Please reselect your group.", game.Screen());
        Assert.Contains("Class orders · 0 selected", game.Screen());
        Pick(game, sten);
        // Sten alone forms a one-class group, which opens the defender page with its buttons.
        game.Press(KeyCode.E);
        string screen = game.Screen();
        Assert.Contains("Text: Defender · 1 selected", screen);
        Assert.Contains("Button: Defend", screen);
        Assert.Contains("Button: Stop work / stand here", screen);
        game.Click("Reselect villagers");
        Assert.Contains("Class orders · 0 selected", game.Screen());
        game.Press(KeyCode.Escape);
        VillagerClasses.Set(sten, "animal");
        // Only Bo's boar count is set to 10, so the shared Boars line shows Mixed.
        bo.GetComponent<VillagerAnimalKeeper>().SetKeep("Boar", 10);
        Order(game, "Class orders", sten, bo);
        screen = game.Screen();
        Assert.Contains("Text: Animal keeper · 2 selected", screen);
        Assert.Contains("Button: Tend animals", screen);
        Assert.Contains("Text: Boars: Mixed", screen);
        Assert.Contains("Text: Hens: 2", screen);
        // Pressing − on a mixed count gives the whole group 2, and two presses of + then give 4.
        // The value is written to each keeper, which is why Bo's Keep reads 4.
        game.Click("−");
        Assert.Contains("Text: Boars: 2", game.Screen());
        game.Click("+"); game.Click("+");
        Assert.Contains("Text: Boars: 4", game.Screen());
        Assert.Equal(4, bo.GetComponent<VillagerAnimalKeeper>().Keep("Boar"));
        // The rule clamps a requested 51 down to 50.
        Assert.Equal(50, AnimalKeeperRules.Keep(51));
        // Stop work / stand here gives the whole group the same order as Place villager.
        game.Click("Stop work / stand here");
        Assert.Contains("Place villager assigned to 2 villagers.", game.Screen());
      }
    }

    [Fact]
    public void DefendClicksAGuardSpotOrDragsAPatrolRoute() {
      var (game, sten, bo) = Two();
      using (game) {
        Order(game, "Class orders", sten, bo);
        // Defend moves the menu to the Ground stage, where the next click or drag picks a
        // location.
        Assert.Contains("Menu stage=Ground command=defend", game.Do(() => game.Click("Defend")));
        // The player stands at (3, 0) after Two, so this point is 65 m ahead and out of range. The
        // hint asks for ground within 60 m, and a click there assigns nothing.
        game.Aim(new Vector3(3f, 37.65f, 65f));
        Assert.Contains("Aim at clear ground within 60 metres", game.Screen());
        Assert.DoesNotContain("Defense assigned", game.Do(() => Input.Press(KeyCode.Mouse0), 0.1f));
        Vector3 spot = new Vector3(1f, 37.65f, 8f);
        game.Aim(spot);
        Assert.Contains("Click: guard this spot", game.Screen());
        // A plain click on valid ground gives both villagers a one-point route, and both reach
        // within 1 m of it in 3 s.
        game.Press(KeyCode.Mouse0);
        Assert.Contains("Guard spot assigned to 2 villagers.", game.Screen());
        game.Wait(3f);
        foreach (Villager villager in new[] { sten, bo }) {
          Assert.True(Vector3.Distance(villager.transform.position, spot) < 1f);
          Assert.Contains("routePoints=1 ", villager.State());
        }
        // Selects only Sten by hand, with a single click instead of Pick.
        game.Press(KeyCode.Period);
        game.Click("Class orders");
        game.Aim(sten.transform.position + Vector3.up);
        game.Press(KeyCode.Mouse0);
        game.Press(KeyCode.E);
        game.Click("Defend");
        game.Aim(new Vector3(-4f, 37.65f, 6f));
        // A drag released 75 m away is dropped, and a retry hint is shown.
        Input.Hold(KeyCode.Mouse0);
        game.Aim(new Vector3(3f, 37.65f, 75f));
        Input.Release(KeyCode.Mouse0);
        game.Wait(0.1f);
        Assert.Contains("Center: Release over valid ground to confirm. Try again.", game.Screen());
        // A drag across three points 4 m apart gives the one selected villager a three-point
        // patrol route.
        game.Aim(new Vector3(-4f, 37.65f, 6f));
        Input.Hold(KeyCode.Mouse0);
        game.Aim(new Vector3(0f, 37.65f, 6f));
        game.Aim(new Vector3(4f, 37.65f, 6f));
        Input.Release(KeyCode.Mouse0);
        game.Wait(0.1f);
        Assert.Contains("Patrol route assigned to 1 villagers.", game.Screen());
        // Picks whichever villager holds three route points, so the checks do not assume which
        // villager the single click selected.
        Villager walker = sten.State().Contains("routePoints=3") ? sten : bo;
        // Within 5 s the walker logs reaching waypoint 2, and its state shows a route marker.
        Assert.Contains("Patrol waypoint=2 name=" + walker.Human.m_name, game.Do(() => { }, 5f));
        Assert.Contains("marker=True", walker.State());
      }
    }

    /// <summary>Drags over the ground through the given points, one frame each.</summary>
    static void Drag(Game game, System.Collections.Generic.IEnumerable<Vector3> path) {
      // The first point is aimed through game.Aim and presses the mouse button. Later points go
      // through WorldHost.Aim, with a 0.05 s wait after each, so the held drag samples every point
      // once.
      bool first = true;
      foreach (Vector3 point in path) {
        if (first) { game.Aim(point); Input.Hold(KeyCode.Mouse0); first = false; }
        else WorldHost.Aim(point);
        game.Wait(0.05f);
      }
      // The extra wait before release lets the last point register, and the wait after it lets the
      // menu finish the route.
      game.Wait(0.05f);
      Input.Release(KeyCode.Mouse0);
      game.Wait(0.1f);
    }

    /// <summary>
    /// A point on flat ground at the anchor's height.
    /// </summary>
    static Vector3 Ground(float x, float z) => new Vector3(x, 37.65f, z);

    [Fact]
    public void PatrolPointsAreOneToSixMetresApartUpTo64PointsAnd100Metres() {
      var (game, sten, bo) = Two();
      using (game) {
        Order(game, "Class orders", sten);
        game.Click("Defend");
        // Traced with the 1–6 m spacing, 10.5 lies 0.5 m from 10 and 20 lies 7 m from 13, so the
        // four points fit 10, 13, 18 and (18, 15.9). The last of these is 5.9 m from 18.
        Drag(game, new[] { Ground(10f, 10f), Ground(10.5f, 10f), Ground(13f, 10f), Ground(20f, 10f), Ground(18f, 10f), Ground(18f, 15.9f) });
        Assert.Contains("Defense assigned: points=4 start=(10.0, 37.7, 10.0) end=(18.0, 37.7, 15.9)", game.Output);
        Order(game, "Class orders", bo);
        game.Click("Defend");
        // Seventy points 1.5 m apart all meet the spacing rule, and the route stops at 64.
        Drag(game, Enumerable.Range(0, 70).Select(i => Ground(i % 2 * 1.5f, 20f)));
        Assert.Contains("routePoints=64 ", bo.State());
        Order(game, "Class orders", bo);
        game.Click("Defend");
        // The points alternate between x = 0 and 5.9. Seventeen of them span 16 × 5.9 = 94.4 m,
        // and an eighteenth at 5.9 would reach 100.3 m, past 100, so it is dropped. The appended
        // 5.5 adds 5.5 m for a total of 99.9 m and becomes point 18.
        Drag(game, Enumerable.Range(0, 18).Select(i => Ground(i % 2 * 5.9f, 20f)).Append(Ground(5.5f, 20f)));
        Assert.Contains("Defense assigned: points=18 start=(0.0, 37.7, 20.0) end=(5.5, 37.7, 20.0)", game.Output);
      }
    }

    [Fact]
    public void GuardSpotsNeedTerrainNotTooSteepWithin60Metres() {
      var (game, sten, bo) = Two();
      using (game) {
        // A 4 m box with a Heightmap, centred 1 m below ground height, forms a block whose flat
        // top sits at 38.65 and whose sides are vertical.
        var slope = new GameObject("Slope");
        slope.AddComponent<Heightmap>();
        slope.transform.position = new Vector3(-6f, 36.65f, 12f);
        slope.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
        // A wood wall at x = 8 gives a built piece to aim at.
        Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), Ground(8f, 12f), Quaternion.identity);
        Order(game, "Class orders", sten);
        game.Click("Defend");
        // The refused points are the block's side face at x = −4, the top of the wall, and a spot
        // 60.1 m from the player at (3, 0).
        foreach (Vector3 refused in new[] { new Vector3(-4f, 37.9f, 12f), new Vector3(8f, 38.65f, 12f), Ground(3f, 60.1f) }) {
          game.Aim(refused);
          Assert.Contains("Aim at clear ground within 60 metres", game.Screen());
        }
        // The flat top of the Heightmap block is accepted.
        game.Aim(new Vector3(-6f, 38.65f, 12f));
        Assert.Contains("Click: guard this spot", game.Screen());
        // Aiming half a metre up Bo's body still offers a guard spot.
        game.Aim(bo.transform.position + Vector3.up * 0.5f);
        Assert.Contains("Click: guard this spot", game.Screen());
        // A spot 59.9 m away is inside the limit and gives a one-point route.
        game.Aim(Ground(3f, 59.9f));
        game.Press(KeyCode.Mouse0);
        Assert.Contains("Defense assigned: points=1 start=(3.0, 37.7, 59.9)", game.Output);
      }
    }

    [Fact]
    public void PaintedCellsSnapToTheTwoMetreGrid() {
      // Cells are 2 m wide with centres on odd coordinates, so 3.4 snaps to 3 and −0.5 to −1,
      // while y passes through unchanged.
      Assert.Equal(new Vector3(3f, 5f, -1f), HaulArea.GridCell(new Vector3(3.4f, 5f, -0.5f), Vector3.zero, 0f));
      // With the grid origin at (10, 10) and the grid turned 90 degrees, (10.2, 10.7) lands on the
      // centre (11, 11).
      Vector3 turned = HaulArea.GridCell(new Vector3(10.2f, 2f, 10.7f), new Vector3(10f, 0f, 10f), 90f);
      Assert.Equal(11f, turned.x, 3); Assert.Equal(2f, turned.y, 3); Assert.Equal(11f, turned.z, 3);
      // For the cell centred at (1, 1), corner 0 is (0, 0), corner 1 lies 2 m along z and corner 3
      // lies 2 m along x. Index 4 wraps back to corner 0.
      Vector3 cell = new Vector3(1f, 0f, 1f), corner = HaulArea.CellCorner(cell, 0f, 0);
      Assert.Equal((0f, 0f), (corner.x, corner.z));
      Assert.Equal(new Vector3(0f, 0f, 2f), HaulArea.CellCorner(cell, 0f, 1) - corner);
      Assert.Equal(new Vector3(2f, 0f, 0f), HaulArea.CellCorner(cell, 0f, 3) - corner);
      Assert.Equal(corner, HaulArea.CellCorner(cell, 0f, 4));
      // Each cell becomes one quad: four vertices and the triangles (0, 1, 2) and (0, 2, 3). The
      // second cell's indices are offset by 4.
      Mesh mesh = HaulArea.GridMesh(new System.Collections.Generic.List<Vector3> { cell, new Vector3(3f, 0f, 1f) }, 0f);
      Assert.Equal(8, mesh.vertexCount);
      Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 }, mesh.triangles);
    }
  }
}
