/*
 * Exercises the village mine from end to end: building and claiming it, assigning miners from the
 * command menu, the work and rest cycle, ore output, the release rules, hauling, and the MineRules
 * maths. Fast writes a config file before the world loads so that shifts are short, and Mine
 * builds a mine from picked-up materials. Mining builds on Mine: it makes Sten a Miner with a
 * pickaxe, orders Mine ore, clicks the mine through AssignAt and checks that vc_mineInside is set.
 * Tests read results from the mine's Data ZDO, its Storage inventory and the log text that Do
 * returns.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class MineTests {
    /// <summary>
    /// Mine builds here, 15 m from the anchor along z.
    /// </summary>
    static readonly Vector3 MineSpot = new Vector3(0f, 37.65f, 12f);

    /// <summary>A world with the Mining settings at their minimums (60 s ore, 30 s work, 10 s rest), or with a longer rest.</summary>
    static Game Fast(int rest = 10) => new Game(beforeLoad: dir => {
      // The directory is created first because the config file has to exist before the world
      // loads.
      Directory.CreateDirectory(dir);
      // With rest r, the config gives 30 s of work followed by r seconds of rest.
      // MinerWhoRestsOverAMinuteByItsExitWalksBackIn passes 70, so its rest lasts longer than a
      // minute.
      File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), "[Mining]\nCopperOreSeconds = 60\nWorkSeconds = 30\nRestSeconds = " + rest + "\n");
    });

    /// <summary>An anchor, then a mine built from picked-up materials.</summary>
    static VillagerMine Mine(Game game) {
      game.Anchor(new Vector3(0f, 37.65f, -3f));
      // Wood and stone for the build, plus one copper ore, which the player must have held before
      // a mine can be built.
      game.Pickup("Wood", 20); game.Pickup("Stone", 10); game.Pickup("CopperOre", 1);
      Assert.StartsWith("Built", game.Build("VC_VillagerMine", MineSpot));
      // Takes the first mine found, since each test builds only one.
      return Object.FindObjectsByType<VillagerMine>(FindObjectsSortMode.None)[0];
    }

    /// <summary>Command menu: Class orders, click each villager, E, then the class's work button.</summary>
    internal static void Order(Game game, string work, params Villager[] group) {
      MenuTests.Order(game, "Class orders", group);
      // Click fails the test when the class page has no such work button.
      Assert.True(game.Click(work));
    }

    /// <summary>A mine with Sten, a Miner with a pickaxe, assigned from the menu and gone inside.</summary>
    static (VillagerMine, Villager) Mining(Game game) {
      VillagerMine mine = Mine(game);
      Villager sten = game.Classed("Sten", "Miner");
      // The console gives the pickaxe to the nearest villager, which here is Sten.
      game.Console("villager give PickaxeAntler");
      Order(game, "Mine ore", sten);
      AssignAt(game, mine.transform.position);
      // The 8 s wait covers the walk into the mine, and the vc_mineInside check fails the setup if
      // Sten has not entered.
      game.Wait(8f);
      Assert.True(sten.View.GetZDO().GetBool("vc_mineInside"));
      return (mine, sten);
    }

    /// <summary>
    /// Aims one metre above the mine's origin, clicks, and returns that click's log, where the
    /// assignment result or refusal appears.
    /// </summary>
    static string AssignAt(Game game, Vector3 mine) { game.Aim(mine + Vector3.up); return game.Do(() => Input.Press(KeyCode.Mouse0), 0.1f); }

    [Fact]
    public void MineCannotBeBuiltBeforeCopperIsHeld() {
      using var game = new Game();
      // Placement cost is switched off, yet the mine is still refused, so having held copper is a
      // separate requirement.
      Player.m_localPlayer.SetNoPlacementCost(true);
      Assert.StartsWith("Build: missing requirements", game.Build("VC_VillagerMine", MineSpot));
      Assert.StartsWith("Built", game.Build("VC_SummonAnchor", new Vector3(0f, 37.65f, -3f)));
      game.Pickup("CopperOre", 1);
      Assert.StartsWith("Built", game.Build("VC_VillagerMine", MineSpot));
      game.Goto(MineSpot - new Vector3(0f, 0f, 3f));
      game.Aim(MineSpot + Vector3.up);
      // From 3 m away, the hover text shows the E prompt and 0 of 3 miner slots.
      Assert.Contains("Hover: Village Mine | <color=yellow><b>[E]</b></color> Ore and output | 0/3 miners", game.Screen());
    }

    [Fact]
    public void PanelOpensForItsClaimantWhoHeldCopper() {
      using var game = new Game();
      // The mine is instantiated directly, so the player has not picked up any copper yet.
      var mine = Object.Instantiate(ZNetScene.instance.GetPrefab("VC_VillagerMine"), MineSpot, Quaternion.identity).GetComponent<VillagerMine>();
      game.Goto(MineSpot - new Vector3(0f, 0f, 3f));
      game.Aim(MineSpot + Vector3.up); game.Press(KeyCode.E);
      Assert.Contains("Center: Obtain copper ore yourself before using a mine.", game.Screen());
      game.Pickup("CopperOre", 1); game.Pickup("TinOre", 1);
      // At 4.6 m the panel is refused for distance. At 3 m it opens and makes the player the
      // mine's claimant.
      game.Goto(MineSpot - new Vector3(0f, 0f, 4.6f));
      game.Aim(MineSpot + Vector3.up); game.Press(KeyCode.E);
      Assert.Contains("Center: Move closer to the mine.", game.Screen());
      game.Goto(MineSpot - new Vector3(0f, 0f, 3f));
      game.Aim(MineSpot + Vector3.up); game.Press(KeyCode.E);
      Assert.Equal(Player.m_localPlayer.GetPlayerID(), mine.Claimant);
      string screen = game.Screen();
      Assert.Contains("0/3 miners · 0 working / Copper · 1 per miner / 10 working minutes / Output: 0/8 stacks", screen);
      // The player has picked up copper and tin but no iron scrap, and only the Iron scrap button
      // is disabled.
      Assert.Contains("Button: Copper\nButton: Tin\nButton: Iron scrap (disabled)", screen);
      Assert.True(game.Click("Tin"));
      Assert.Contains("Tin · 1 per miner / 10 working minutes / Output: 0/8 stacks / Producing Tin ore.", game.Screen());
      Assert.True(game.Click("Open ore inventory"));
      Assert.Contains("Text: Mine output", game.Screen());
      game.Press(KeyCode.Escape);
      // Writing another id into vc_mineClaimant makes the mine belong to someone else, so E is
      // refused.
      mine.Data.Set("vc_mineClaimant", 42L);
      game.Aim(MineSpot + Vector3.up); game.Press(KeyCode.E);
      Assert.Contains("Center: This mine belongs to another character.", game.Screen());
    }

    [Fact]
    public void MinersWorkInsideRestByTheirExitAndProduceOreByDay() {
      using var game = Fast();
      VillagerMine mine = Mine(game);
      Villager sten = game.Classed("Sten", "Miner");
      Order(game, "Mine ore", sten);
      // Without a pickaxe the assignment is refused. Once the console gives one, the same click
      // succeeds and fills 1 of 3 slots.
      Assert.Contains("Every selected villager needs a pickaxe in their inventory and must belong to you.", AssignAt(game, mine.transform.position));
      game.Console("villager give PickaxeAntler");
      Assert.Contains("Mining assigned · 1/3 miners.", AssignAt(game, mine.transform.position));
      game.Wait(8f);
      Assert.Contains("Miner appearance: Sten inside=True", game.Output);
      // A miner inside the mine has its collider turned off.
      Assert.False(sten.GetComponent<Collider>().enabled);
      // With 30 s of work and 10 s of rest, the next 32 s cover the end of the shift. Sten comes
      // out and stands within 2.5 m of exit 0.
      string rest = game.Do(() => { }, 32f);
      Assert.Contains("Miner appearance: Sten inside=False", rest);
      Assert.True(Vector3.Distance(sten.transform.position, mine.Exit(0)) < 2.5f);
      // Over the next 45 s the rest ends and Sten goes back in. The 60 s copper time with one
      // worker then yields one copper ore in storage.
      string shift = game.Do(() => { }, 45f);
      Assert.Contains("Miner appearance: Sten inside=True", shift);
      Assert.Contains("Mine produced ore=CopperOre mine=" + mine.Data.m_uid + " workers=1", shift);
      Assert.Equal(1, mine.Storage.GetInventory().CountItems("$item_copperore"));
      Inventory output = mine.Storage.GetInventory();
      // Fills the output until AddItem refuses. With storage full, progress must stay the same
      // over 3 s even though Sten still counts as working.
      while (output.AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 1)) { }
      float progress = mine.Data.GetFloat("vc_mineProgress");
      game.Wait(3f);
      Assert.Equal(1, mine.WorkingCount());
      Assert.Equal(progress, mine.Data.GetFloat("vc_mineProgress"));
      output.RemoveAll();
      // Forcing the time of day to 0 stops work: no one counts as working, and progress holds.
      EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0f;
      progress = mine.Data.GetFloat("vc_mineProgress");
      game.Wait(3f);
      Assert.Equal(0, mine.WorkingCount());
      Assert.Equal(progress, mine.Data.GetFloat("vc_mineProgress"));
      EnvMan.instance.m_debugTimeOfDay = false;
      // Unloading leaves Sten without a pickaxe, so mining stops with a message and Sten's mode
      // becomes guard.
      Assert.Contains("Center: Sten stopped mining: needs a pickaxe.", game.Do(() => game.Console("villager unload"), 1f) + game.Screen());
      Assert.Equal("guard", sten.View.GetZDO().GetString("vc_mode"));
    }

    [Fact]
    public void MenuRefusesFarMinesOtherPlayersVillagersAndAFourthMiner() {
      using var game = new Game();
      // A 1 m guard radius keeps each spawned miner close to where it was placed.
      Plugin.Instance.GuardRadius.Value = 1f;
      VillagerMine mine = Mine(game);
      var miners = new Villager[4];
      for (int i = 0; i < 4; i++) {
        // Miners spawn 8 m apart, at x = −12, −4, 4 and 12, so each click lands on one of them.
        game.Goto(new Vector3(8f * i - 12f, 37.65f, 0f));
        miners[i] = game.Classed("M" + i, "Miner");
        game.Console("villager give PickaxeAntler");
      }
      game.Goto(Vector3.zero + Vector3.up * 37.65f); game.Wait(4f);
      Order(game, "Mine ore", miners);
      // Four selected miners are more than the mine's three slots.
      Assert.Contains("A mine can hold only three assigned miners. Select a smaller group.", AssignAt(game, mine.transform.position));
      game.Press(KeyCode.Escape);
      Order(game, "Mine ore", miners[0]);
      // Giving miners[0] another claimant while the menu waits for the mine click makes the group
      // invalid within 0.1 s.
      miners[0].View.GetZDO().Set("vc_claimant", 42L);
      Assert.Contains("Menu result=A selected villager is unavailable. Select the group again.", game.Do(() => { }, 0.1f));
      miners[0].View.GetZDO().Set("vc_claimant", Player.m_localPlayer.GetPlayerID());
      Order(game, "Mine ore", miners[0], miners[1], miners[2]);
      // From (−30, −43), the mine at (0, 12) is about 62.6 m away horizontally, and the assignment
      // is refused.
      game.Goto(mine.transform.position - new Vector3(30f, 0f, 55f));
      Assert.Contains("Mine is too far away.", AssignAt(game, mine.transform.position));
      game.Goto(Vector3.zero + Vector3.up * 37.65f);
      Assert.Contains("Mining assigned · 3/3 miners.", AssignAt(game, mine.transform.position));
      // Once three miners are assigned, even a single extra miner is refused.
      Order(game, "Mine ore", miners[3]);
      Assert.Contains("A mine can hold only three assigned miners. Select a smaller group.", AssignAt(game, mine.transform.position));
    }

    [Fact]
    public void RemovingTheMineReleasesItsMinersAtTheExitAndDropsItsOutput() {
      using var game = new Game();
      var (mine, sten) = Mining(game);
      // Three copper ore in storage should end up as one dropped stack of 3.
      mine.Storage.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 3);
      // The exit is read before removal because the mine object is gone afterwards.
      Vector3 exit = mine.Exit(0);
      string removed = game.Do(() => mine.GetComponent<WearNTear>().Remove());
      Assert.Contains("Mine removed: all miners released id=", removed);
      Assert.Null(Object.FindFirstObjectByType<VillagerMine>());
      Assert.Equal("guard", sten.View.GetZDO().GetString("vc_mode"));
      Assert.True(sten.GetComponent<Collider>().enabled);
      // Sten is released within 0.5 m of the exit, with its collider back on and its mode set to
      // guard.
      Assert.True(Vector3.Distance(sten.transform.position, exit) < 0.5f);
      Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "$item_copperore" && d.m_itemData.m_stack == 3);
    }

    [Fact]
    public void HaulerWhoseAreaHoldsTheEntranceTakesOreToAMatchingChest() {
      using var game = new Game();
      VillagerMine mine = Mine(game);
      game.Pickup("Wood", 10); game.Pickup("CopperOre", 2);
      Vector3 chestSpot = new Vector3(6f, 37.65f, 4f);
      Assert.StartsWith("Built", game.Build("piece_chest_wood", chestSpot));
      game.Goto(chestSpot - new Vector3(0f, 0f, 2.5f));
      game.Aim(chestSpot + Vector3.up * 0.4f); game.Press(KeyCode.E);
      // Drops copper ore from the player's inventory onto Filter0 in the open chest, so the chest
      // matches copper ore.
      game.Item("player", "CopperOre"); Engine.Drop("Filter0"); game.Press(KeyCode.Escape);
      mine.Storage.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 2);
      game.Goto(Vector3.up * 37.65f);
      Villager leif = game.Classed("Leif", "Hauler");
      Order(game, "Haul items", leif);
      game.Goto(new Vector3(0f, 37.65f, 14.9f));
      // Two clicks at x = ±1.5, z = 13.8 paint the hauler's area over the mine entrance, and E
      // confirms it.
      foreach (float x in new[] { 1.5f, -1.5f }) { game.Aim(new Vector3(x, 37.65f, 13.8f)); game.Press(KeyCode.Mouse0); }
      game.Press(KeyCode.E);
      string hauled = game.Do(() => { }, 20f);
      Assert.Contains("Hauler mine pickup: Leif amount=2 mine=" + mine.Data.m_uid, hauled);
      Assert.Equal(0, mine.Storage.GetInventory().CountItems("$item_copperore"));
      // The mine has its own Container, so the chest is the container without a VillagerMine.
      Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.GetComponent<VillagerMine>() == null);
      Assert.Equal(2, chest.GetInventory().CountItems("$item_copperore"));
    }

    [Fact]
    public void MinerWhoCannotReachTheEntranceForAMinuteIsReleased() {
      using var game = new Game();
      game.Anchor(new Vector3(0f, 37.65f, -3f));
      game.Pickup("Wood", 20); game.Pickup("Stone", 10); game.Pickup("CopperOre", 1);
      // The mine is built 5 m above the ground, so its entrance cannot be reached on foot.
      Vector3 ledge = MineSpot + Vector3.up * 5f;
      Assert.StartsWith("Built", game.Build("VC_VillagerMine", ledge));
      Villager sten = game.Classed("Sten", "Miner");
      game.Console("villager give PickaxeAntler");
      Order(game, "Mine ore", sten);
      Assert.Contains("Mining assigned", AssignAt(game, ledge));
      // There is no release in the first 55 s but one in the next 10, so the limit falls between
      // 55 and 65 s.
      Assert.DoesNotContain("Miner released", game.Do(() => { }, 55f));
      string released = game.Do(() => { }, 10f);
      Assert.Contains("Miner released: Sten", released);
      Assert.Contains("[Center] Sten cannot reach the mine entrance. Clear the path and assign again.", released);
      Assert.Equal("guard", sten.View.GetZDO().GetString("vc_mode"));
    }

    [Fact]
    public void MinerWhoRestsOverAMinuteByItsExitWalksBackIn() {
      using var game = Fast(70);
      (VillagerMine mine, Villager sten) = Mining(game);
      // vc_mineShift holds milliseconds. Adding 100 s, one 30 s shift plus the 70 s rest, gives
      // the moment the rest ends.
      double restEnds = sten.View.GetZDO().GetLong("vc_mineShift") / 1000.0 + 100.0;
      // Waits until 0.1 s before that moment, while Sten is still resting outside.
      game.Wait((float)(restEnds - ZNet.instance.GetTimeSeconds()) - 0.1f);
      Assert.Equal("Resting outside", sten.GetComponent<VillagerMiner>().Status);
      // Placing Sten at the exit shows that a rest of over a minute there does not count as
      // failing to reach the entrance, because Sten walks back in unreleased.
      sten.transform.position = mine.Exit(0);
      string back = game.Do(() => { }, 8f);
      Assert.DoesNotContain("Miner released", back);
      Assert.Contains("Miner appearance: Sten inside=True", back);
    }

    [Fact]
    public void MineRulesSlotsRestCycleAdvanceAndOreRanks() {
      // The expected results hold exactly when both numbers are non-negative, the second is at
      // least 1 and their sum is at most 3. So (0, 3) and (2, 1) fit, while (2, 2) and (3, 1) sum
      // to 4.
      Assert.Equal(new[] { true, true, false, false, false, false },
        new[] { (0, 3), (2, 1), (2, 2), (3, 1), (0, 0), (-1, 1) }.Select(p => MineRules.CanReserve(p.Item1, p.Item2)));
      // Each case takes its time within a cycle of work plus rest. 35 of 40 is past 30, so
      // resting, and 40 wraps to 0. 35 mod 6 = 5 reaches the 5 s of work. 250 of 300 is past 240.
      // −50 gives false.
      Assert.Equal(new[] { false, true, false, true, false, true },
        new[] { (29.0, 30.0, 10.0), (35, 30, 10), (40, 30, 10), (35, 5, 1), (-50, 30, 10), (250, 240, 60) }.Select(p => MineRules.Resting(p.Item1, p.Item2, p.Item3)));
      Assert.Equal(6, MineRules.Advance(0, 5, 4, 600, true));
      // Progress grows by time × workers, so 2 + 0.5 × 3 = 3.5. In the next case, 59 + 1 × 3 = 62
      // is capped at the 60 s interval.
      Assert.Equal(3.5, MineRules.Advance(2, 0.5, 3, 600, true));
      Assert.Equal(60, MineRules.Advance(59, 1, 3, 60, true));
      // No progress is made when the mine is inactive, has no workers or has an infinite interval,
      // and a negative start comes back as 0.
      Assert.Equal(10, MineRules.Advance(10, 1, 3, 60, false));
      Assert.Equal(10, MineRules.Advance(10, 1, 0, 60, true));
      Assert.Equal(0, MineRules.Advance(-4, 1, 0, 60, true));
      Assert.Equal(10, MineRules.Advance(10, 1, 1, MineRules.Interval("Wood", 600), true));
      // With a base of 600, the five ores need 600, 600, 1200, 1800 and 2700 s, while unsupported
      // Wood has an infinite interval and never completes.
      Assert.Equal(new[] { 600.0, 600, 1200, 1800, 2700 }, System.Array.ConvertAll(MineRules.Ores, ore => MineRules.Interval(ore, 600)));
      Assert.Equal(270, MineRules.Interval("FlametalNew", 10));
      Assert.Equal(double.PositiveInfinity, MineRules.Interval("Wood", 600));
      Assert.False(MineRules.Supported("Wood"));
    }

    [Fact]
    public void MineReleaseIsRoutedToThePeerThatOwnsTheMiner() {
      using var game = new Game();
      var (mine, sten) = Mining(game);
      ZNetPeer ann = WorldHost.Join("Ann");
      // With Sten's ZDO handed to Ann's peer, removing the mine sends Ann a routed VC_MineRelease
      // call, and Sten stays mining on this side.
      sten.View.GetZDO().SetOwner(ann.m_uid);
      game.Do(() => mine.GetComponent<WearNTear>().Remove());
      ZRoutedRpc.RoutedCall call = ann.m_received.Single(c => c.m_method == "VC_MineRelease");
      Assert.True(sten.Mining);
      // Taking ownership back and replaying Ann's call through HandleRPC performs the release
      // here.
      sten.View.GetZDO().SetOwner(ZNet.GetUID());
      Assert.Contains("Miner released: Sten", game.Do(() => sten.View.HandleRPC(call.m_sender, call.m_method)));
      Assert.Equal("guard", sten.View.GetZDO().GetString("vc_mode"));
    }
  }
}
