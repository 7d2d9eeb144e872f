/*
 * Exercises the summon anchor and villager claims in two ways. Most tests drive a Game session by
 * building, aiming, pressing keys and clicking, then read the rendered screen text or console
 * output. Two tests call the static rules SummonAnchor.CooldownRemaining and VillagerClaim.Allows
 * directly. Each session is disposed by using, and the tribe test restores the static Tribes.State
 * it replaces so later tests see the original store.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class AnchorTests {
    /// <summary>
    /// Shared build spot; tests aim one metre above it so the anchor itself is under the cursor.
    /// </summary>
    static readonly Vector3 AnchorSpot = new Vector3(0f, 37.65f, -3f);

    [Fact]
    public void AnchorIsBuiltFromTheInventoryAndShowsItsHoverText() {
      using var game = new Game();
      // A bare build is refused for lack of materials; game.Anchor then produces the anchor, whose
      // creator must be the local player, with no wood left in the inventory afterward.
      Assert.StartsWith("Build: missing requirements", game.Build("VC_SummonAnchor", AnchorSpot));
      SummonAnchor anchor = game.Anchor(AnchorSpot);
      Player player = Player.m_localPlayer;
      Assert.Equal(player.GetPlayerID(), anchor.GetComponent<Piece>().GetCreator());
      Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
      game.Aim(AnchorSpot + Vector3.up);
      // The hover line carries the piece name, the E prompt in rich-text markup and the Ready
      // state.
      Assert.Contains("Hover: Summon Anchor | <color=yellow><b>[E]</b></color> Summon villagers | Ready", game.Screen());
    }

    [Fact]
    public void PanelSummonsAVillagerThenRechargesAndClosesWhenThePlayerLeaves() {
      using var game = new Game();
      SummonAnchor anchor = game.Anchor(AnchorSpot);
      game.Aim(AnchorSpot + Vector3.up);
      game.Press(KeyCode.E);
      Assert.Contains("Ready to summon a villager", game.Screen());
      Assert.True(game.Click("Summon villager"));
      Villager villager = Object.FindObjectsByType<Villager>(FindObjectsSortMode.None)[0];
      Vector3 offset = villager.transform.position - anchor.transform.position;
      // Only the horizontal distance (x and z) is checked: the villager must appear 2.5 to 5
      // metres from the anchor, with 0.01 of slack on the upper bound.
      Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 2.5f, 5.01f);
      string screen = game.Screen();
      Assert.Contains(villager.Human.m_name + " has arrived.", screen);
      Assert.Contains("Button: Summon villager (disabled)", screen);
      Assert.Contains("Recharging · 60 seconds", screen);
      // Standing at z 5, eight metres from the anchor at z −3, must close the panel, so no summon
      // text remains on screen.
      game.Goto(new Vector3(0f, 37.65f, 5f));
      Assert.DoesNotContain("Summon villager", game.Screen());
    }

    [Fact]
    public void CooldownCountsWholeSecondsWithAOneSecondFloor() {
      // With a second argument of 10000 and a 60-second cooldown, 25 gives 45 and 100 gives 0. A 0
      // cooldown still leaves 0.5 at 10.5, which is the one-second floor. A time of 5 gives the
      // whole 60, and a second argument of −1 gives 0.
      Assert.Equal(45d, SummonAnchor.CooldownRemaining(25d, 10000, 60f));
      Assert.Equal(0d, SummonAnchor.CooldownRemaining(100d, 10000, 60f));
      Assert.Equal(0.5d, SummonAnchor.CooldownRemaining(10.5d, 10000, 0f), 3);
      Assert.Equal(60d, SummonAnchor.CooldownRemaining(5d, 10000, 60f));
      Assert.Equal(0d, SummonAnchor.CooldownRemaining(5d, -1, 60f));
    }

    [Fact]
    public void ClaimNeedsTheAnchorOfThePlayer() {
      using var game = new Game();
      game.Console("villager spawn Sten");
      // Without an anchor the follow claim is refused and the centre message tells the player what
      // is missing.
      Assert.Contains("Villager: Villager claim denied or pending.", game.Console("villager follow"));
      Assert.Contains("Center: Build a summon anchor before claiming villagers.", game.Screen());
      game.Anchor(AnchorSpot);
      Assert.Contains("Villager: follow", game.Console("villager follow"));
      Villager sten = Game.Villager("Sten");
      // A granted claim is stored on the villager's ZDO under vc_claimant as the player's ID.
      Assert.Equal(Player.m_localPlayer.GetPlayerID(), sten.View.GetZDO().GetLong("vc_claimant"));
      game.Aim(sten.transform.position + Vector3.up);
      Assert.Contains("Claimed by you", game.Screen());
    }

    [Fact]
    public void ClaimAdmitsTheClaimantAndItsTribeOnly() {
      // A first argument of 0 admits a nonzero second one, equal IDs admit each other, and 0 with
      // 0 is refused.
      Assert.True(VillagerClaim.Allows(0, 7));
      Assert.True(VillagerClaim.Allows(7, 7));
      Assert.False(VillagerClaim.Allows(7, 8));
      Assert.False(VillagerClaim.Allows(0, 0));
      // Tribes.State is static, so it is swapped for an empty store here and put back in finally
      // even if an assertion throws.
      var saved = Tribes.State;
      try {
        Tribes.State = new TribeStore();
        var tribe = new TribeRecord { id = "t", name = "Wolves", leader = 7 };
        tribe.members.Add(new TribeMember { id = 7, name = "A" }); tribe.members.Add(new TribeMember { id = 8, name = "B" });
        Tribes.State.tribes.Add(tribe);
        // Once 7 and 8 share a tribe, 7 admits 8, but 9 stays outside.
        Assert.True(VillagerClaim.Allows(7, 8));
        Assert.False(VillagerClaim.Allows(7, 9));
      } finally { Tribes.State = saved; }
    }

    [Fact]
    public void GathererHutCaptureWritesTheBlueprintBesideThePlugin() {
      using var game = new Game();
      string file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "GathererHut.json");
      // The file is removed first so the later read can only see what this test wrote.
      File.Delete(file);
      Assert.Contains("Gatherer hut: Aim at the placed hut first.", game.Console("gathererhut capture 8"));
      game.Anchor(AnchorSpot);
      game.Aim(AnchorSpot + Vector3.up);
      // A non-numeric radius and an unknown subcommand both fall back to the usage text.
      Assert.Contains("Gatherer hut: Use gathererhut capture 8", game.Console("gathererhut capture x"));
      Assert.Contains("Gatherer hut: Use gathererhut capture 8", game.Console("gathererhut foo"));
      Assert.Contains("Gatherer hut: Capture radius must be 1–20 metres.", game.Console("gathererhut capture 30"));
      // Within 8 metres of the aim point the only part is the anchor, so the count is 1 and the
      // JSON names its prefab.
      Assert.Contains("[Center] Captured 1 hut/plant parts. Original build preserved.", game.Console("gathererhut capture 8"));
      Assert.Contains("\"prefab\": \"VC_SummonAnchor\"", File.ReadAllText(file));
      File.Delete(file);
    }
  }
}
