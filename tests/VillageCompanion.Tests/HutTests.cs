/*
 * Drives the Gatherer's Hut through the Game harness. Hut builds the hut from picked-up materials,
 * places and classes each named villager as a hauler, then parks the player within reach. Open
 * aims at the hut and presses E. The facts click panel buttons and read the screen and ZDO keys.
 * GathererRules is checked as plain arithmetic, and ProduceMorning, Stock and EligibleWorkers are
 * called directly to reach states the panel cannot set quickly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class HutTests {
    /// <summary>
    /// The build site. The panel opens from 3 m short of it on z but refuses at 4.6 m.
    /// </summary>
    static readonly Vector3 HutSpot = new Vector3(0f, 37.65f, 12f);

    /// <summary>An anchor, a hut built from picked-up materials, and haulers classed in their inventory panel.</summary>
    static (Game, GathererHutJob, Villager[]) Hut(params string[] haulers) {
      var game = new Game();
      game.Anchor(new Vector3(0f, 37.65f, -3f));
      game.Pickup("Mushroom", 5); game.Pickup("Wood", 10);
      Assert.StartsWith("Built", game.Build("VC_GathererHut", HutSpot));
      var workers = new Villager[haulers.Length];
      for (int i = 0; i < haulers.Length; i++) {
        // Haulers are classed 6 m apart along x, so the third stands at x = 12.
        game.Goto(new Vector3(6f * i, 37.65f, 0f));
        workers[i] = game.Classed(haulers[i], "Hauler");
      }
      game.Goto(HutSpot - new Vector3(0f, 0f, 3f));
      return (game, Object.FindFirstObjectByType<GathererHutJob>(), workers);
    }

    static void Open(Game game) { game.Aim(HutSpot + Vector3.up); game.Press(KeyCode.E); }

    [Fact]
    public void PanelChoosesTheSampleAndAssignsOneOrTwoHaulers() {
      var (game, hut, workers) = Hut("Leif", "Sten", "Ulf");
      using (game) {
        // Do returns the log output of the aim; appending Screen lets one Contains also cover the
        // hover line.
        Assert.Contains("Hover: Gatherer's Hut | <color=yellow>[E]</color> Workers, gathering and output", game.Do(() => game.Aim(HutSpot + Vector3.up)) + game.Screen());
        Open(game);
        // Opening the panel records the local player as the hut's claimant.
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), hut.Claimant);
        string screen = game.Screen();
        Assert.Contains("0/2 haulers assigned · 0 items each morning / Biome mode: Mushroom, Raspberry, Dandelion / Output 0/18", screen);
        Assert.Contains("Button: Leif\nButton: Sten\nButton: Ulf", screen);
        // > steps to MushroomYellow, the next entry in Samples. The player carries none, so giving
        // the sample is refused with a hint.
        game.Click(">");
        game.Click("Give 1 sample");
        Assert.Contains("Sample: Yellow mushroom", screen = game.Screen());
        Assert.Contains("Bring one Yellow mushroom as the sample.", screen);
        // < steps back to Mushroom. Giving it leaves the player with none of the five picked up,
        // since the build and the sample used them all.
        game.Click("<");
        game.Click("Give 1 sample");
        Assert.Contains("One sample consumed; gathering Mushroom.", game.Screen());
        Assert.Equal(0, Player.m_localPlayer.GetInventory().CountItems("$item_mushroom"));
        game.Click("Biome gathering");
        Assert.Contains("Gathering local biome resources.", game.Screen());
        // Assign with no selection is refused. The third click is refused at the cap of two, so
        // only the first two stay selected.
        game.Click("Assign");
        Assert.Contains("Select one or two different haulers.", game.Screen());
        game.Click("Leif"); game.Click("Sten"); game.Click("Ulf");
        Assert.Contains("Select at most two haulers.", game.Screen());
        game.Click("Assign");
        // Two haulers give 6, matching MorningYield(1, 2).
        Assert.Contains("2 hauler(s) assigned · 6 items each morning.", game.Screen());
        // Releasing sets vc_mode back to guard but keeps the selection. Clicking the selected
        // second hauler then deselects it, so Assign sends only the first.
        game.Click("Release workers");
        Assert.Contains("Workers released.", game.Screen());
        Assert.Equal("guard", workers[0].View.GetZDO().GetString("vc_mode"));
        game.Click("[Selected] Sten");
        game.Click("Assign");
        Assert.Contains("1 hauler(s) assigned · 3 items each morning.", game.Screen());
        game.Wait(8f);
        // The first hauler ends within 1.5 m of a point 1.5 m to the left of WorkPoint.
        Assert.True(Vector3.Distance(workers[0].transform.position, hut.WorkPoint - hut.transform.right * 1.5f) < 1.5f);
        Assert.Equal("guard", workers[1].View.GetZDO().GetString("vc_mode"));
        game.Click("Open output");
        Assert.Contains("Text: Gatherer's Hut output", game.Screen());
      }
    }

    [Fact]
    public void PanelRefusesDistanceAnotherPlayerAndAWard() {
      var (game, hut, _) = Hut();
      using (game) {
        game.Goto(HutSpot - new Vector3(0f, 0f, 4.6f));
        Open(game);
        Assert.Contains("Center: Move closer to the hut.", game.Screen());
        game.Goto(HutSpot - new Vector3(0f, 0f, 3f));
        // An enabled guard_stone whose creator is 42, not the local player, covers the hut.
        var ward = new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        ward.transform.position = HutSpot;
        ward.GetComponent<ZNetView>().GetZDO().Set("enabled", true);
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 42L);
        Open(game);
        Assert.Contains("Center: This area is protected.", game.Screen());
        // The ward goes first so the claimant refusal is the only one left. Writing 42 as
        // vc_hutClaimant gives the hut a foreign claimant.
        Object.Destroy(ward);
        hut.Data.Set("vc_hutClaimant", 42L);
        Open(game);
        Assert.Contains("Center: This hut belongs to another player or tribe.", game.Screen());
      }
    }

    [Fact]
    public void EachDawnAddsTheDaysYieldOnceAndRemovalReleasesTheWorkers() {
      var (game, hut, workers) = Hut("Leif", "Sten");
      using (game) {
        Open(game);
        game.Click("Leif"); game.Click("Sten"); game.Click("Assign");
        game.Press(KeyCode.Escape);
        // With debug time of day on, m_debugTime sets the clock directly, and each Do waits 2 s
        // for the hut to react.
        EnvMan.instance.m_debugTimeOfDay = true;
        string night = game.Do(() => EnvMan.instance.m_debugTime = 0f, 2f);
        string dawn = game.Do(() => EnvMan.instance.m_debugTime = 0.5f, 2f);
        Assert.DoesNotContain("GATHERER MORNING", night);
        Assert.Contains("GATHERER MORNING day=1 output=6 workers=2 stock=6", dawn);
        // Stock is 6, but only two items are Mushroom, so the yield is split rather than all
        // Mushroom. This fits the three-entry biome list.
        Assert.Equal(2, hut.Storage.GetInventory().CountItems("$item_mushroom"));
        // A second night-to-dawn swing logs no morning and leaves stock at 6.
        game.Do(() => EnvMan.instance.m_debugTime = 0f, 2f);
        Assert.DoesNotContain("GATHERER MORNING", game.Do(() => EnvMan.instance.m_debugTime = 0.5f, 2f));
        Assert.Equal(6, hut.Stock());
        var hit = new HitData(); hit.m_damage.m_blunt = 1000f;
        game.Do(() => hut.GetComponent<WearNTear>().Damage(hit));
        Assert.Null(Object.FindFirstObjectByType<GathererHutJob>());
        Assert.All(workers, w => Assert.Equal("guard", w.View.GetZDO().GetString("vc_mode")));
      }
    }

    [Fact]
    public void YieldGrowsWithWorkersAndTribeSizeUpToThreeDaysOfStock() {
      // For one member the yield is 3 per worker, and a third worker adds nothing past 6.
      Assert.Equal(new[] { 0, 3, 6, 6 }, new[] { 0, 1, 2, 3 }.Select(w => GathererRules.MorningYield(1, w)));
      // Daily rises 2 per member from 8 at two members. Zero members gives 6, and nine members is
      // capped at 12.
      Assert.Equal(new[] { 6, 8, 10, 12, 12 }, new[] { 0, 2, 3, 4, 9 }.Select(GathererRules.Daily));
      Assert.Equal(new[] { 4, 5, 6 }, new[] { 2, 3, 4 }.Select(m => GathererRules.MorningYield(m, 1)));
      // 30 is three times Daily(3), which is 10.
      Assert.Equal(30, GathererRules.Capacity(3));
      Assert.Equal(new[] { "Mushroom", "MushroomYellow", "MushroomBlue", "Raspberry", "Blueberries", "Cloudberry", "Dandelion", "Thistle" }, GathererRules.Samples);
      Assert.Equal(new[] { "Mushroom", "Blueberries", "Thistle" }, GathererRules.Biome(Heightmap.Biome.BlackForest));
      Assert.Equal(new[] { "MushroomJotunPuffs", "MushroomMagecap" }, GathererRules.Biome(Heightmap.Biome.Mistlands));
      Assert.Empty(GathererRules.Biome(Heightmap.Biome.Ocean));
      var (game, hut, workers) = Hut("Leif", "Sten");
      using (game) {
        Open(game);
        game.Click("Leif"); game.Click("Sten"); game.Click("Assign");
        Assert.False(hut.SelectMode(Player.m_localPlayer, "Carrot", out string refused));
        Assert.Equal("Choose a supported wild resource that cannot be cultivated.", refused);
        // Tribes.State is global, so it is restored in finally.
        var saved = Tribes.State;
        try {
          Tribes.State = new TribeStore();
          var tribe = new TribeRecord { id = "t", name = "Wolves", leader = hut.Claimant };
          foreach (long id in new[] { hut.Claimant, 8L, 9L }) tribe.members.Add(new TribeMember { id = id, name = "m" + id });
          Tribes.State.tribes.Add(tribe);
          // Four mornings at the three-member rate pass the cap, so stock stops at Capacity(3),
          // which is 30.
          for (int day = 10; day < 14; day++) hut.ProduceMorning(day);
          Assert.Equal(30, hut.Stock());
        } finally { Tribes.State = saved; }
      }
    }

    [Fact]
    public void EligibleWorkersAreLivingSettledHaulersStillGatheringForTheClaimant() {
      var (game, hut, workers) = Hut("Leif", "Sten");
      using (game) {
        Open(game);
        game.Click("Leif"); game.Click("Sten"); game.Click("Assign");
        Assert.Equal(2, hut.EligibleWorkers());
        ZDO leif = workers[0].View.GetZDO();
        // Each pair is one disqualifying value. It is set alone on the first hauler, one eligible
        // worker is expected, and then the old value is restored.
        foreach (var (key, value) in new (string, object)[] { ("vc_mode", "follow"), ("vc_class", "mine"), ("vc_anchorMissing", true),
            ("vc_claimant", 42L), ("vc_settlement", "elsewhere"), ("vc_gatherHutToken", "other") }) {
          // The getter is chosen by the new value's type so the old value round-trips.
          object before = value switch { bool => leif.GetBool(key), long => leif.GetLong(key), _ => leif.GetString(key) };
          Set(leif, key, value);
          Assert.Equal(1, hut.EligibleWorkers());
          Set(leif, key, before);
        }
        Assert.Equal(2, hut.EligibleWorkers());
        workers[0].Human.SetHealth(0f); Object.Destroy(workers[0].gameObject); game.Wait(0.1f);
        Assert.Equal(1, hut.EligibleWorkers());
      }
    }

    static void Set(ZDO zdo, string key, object value) {
      // Picks the ZDO.Set overload by runtime type. Anything that is neither bool nor long must be
      // a string, or the cast throws.
      if (value is bool flag) zdo.Set(key, flag); else if (value is long id) zdo.Set(key, id); else zdo.Set(key, (string)value);
    }
  }
}
