/*
 * Exercises the developer builder tool and the creative-tools diagnostics. Sessions are started
 * with or without a written config file, the tool is picked up, and the outcome is read back from
 * screen text, console output, scene objects and ZDO values. The areas covered are the catalog
 * GUI, piece filtering and paging, requirement waiving, saved placements and the setup of the
 * creative worlds. Settings returns a callback that the Game constructor receives with a world
 * name. DevBuilder.Catalog and DevBuilder.Table are static and are read directly; one test appends
 * to the catalog.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VillageCompanion.Tests {
  public class BuilderTests {
    /// <summary>
    /// Same file that Settings writes, looked up under BepInEx's config path; read to see whether
    /// BuildCreativeBase was switched off.
    /// </summary>
    static string Config => Path.Combine(Paths.ConfigPath, "local.valheim.villagecompanion.cfg");

    /// <summary>
    /// The callback creates the directory, then overwrites the whole file with a [Diagnostics]
    /// header followed by the given lines.
    /// </summary>
    static Action<string> Settings(string lines) => dir => {
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), "[Diagnostics]\n" + lines);
    };

    static bool CatalogOpen(Game game) => game.Screen().Contains("GUI Box: Developer Builder catalog — F8 to close");

    [Fact]
    public void SpawnedBuilderIsAToolWithoutDurabilityOrRecipeThatShowsTheCatalogButton() {
      using var game = new Game();
      // The catalog button must appear only once the tool is held.
      Assert.DoesNotContain("Builder catalog (F8)", game.Screen());
      game.Pickup("VC_DevBuilder", 1);
      ItemDrop.ItemData tool = Player.m_localPlayer.GetRightItem();
      Assert.Equal("Developer Builder", tool.m_shared.m_name);
      Assert.False(tool.m_shared.m_useDurability);
      // No recipe in ObjectDB may produce the tool, so it cannot be crafted.
      Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == "VC_DevBuilder");
      Assert.Contains("GUI Button: Builder catalog (F8)", game.Screen());
    }

    [Fact]
    public void CatalogOpensWithF8SearchesBlocksInputAndClosesWhenTheToolIsPutAway() {
      using var game = new Game();
      game.Pickup("VC_DevBuilder", 1);
      game.Press(KeyCode.F8);
      string screen = game.Screen();
      // A fresh catalog has an empty search field, a single page and both paging buttons.
      foreach (string line in new[] { "GUI TextField: ", "GUI Label: Page 1 / 1", "GUI Button: Previous", "GUI Button: Next" })
        Assert.Contains(line, screen);
      // The label index doubles as the Piece.PieceCategory value, so category 4 below is Wild
      // resources.
      Assert.Equal(new[] { "Buildings", "Crafting", "Furniture", "Plants", "Wild resources", "Trees", "Rocks & props", "World structures" },
        DevBuilder.Table.m_categoryLabels);
      // Typing into the focused field filters the table: five wild-resource pieces remain, and
      // every remaining piece name contains mushroom, ignoring case.
      game.Do(() => Engine.SetFocusedInput("mushroom"), 0.1f);
      Assert.Contains("GUI TextField: mushroom", game.Screen());
      PieceTable menu = Player.m_localPlayer.GetRightItem().m_shared.m_buildPieces;
      Assert.Equal(5, menu.GetAvailablePieces((Piece.PieceCategory)4).Count);
      Assert.All(menu.m_pieces, p => Assert.Contains("mushroom", p.name, StringComparison.OrdinalIgnoreCase));

      Vector3 start = Player.m_localPlayer.transform.position;
      // While the catalog is open, holding W does not move the player and the cursor stays
      // visible; after F8 closes it, the same input moves the player more than a metre forward.
      Input.Hold(KeyCode.W); game.Wait(0.5f); Input.Release(KeyCode.W);
      Assert.Equal(start, Player.m_localPlayer.transform.position);
      Assert.True(Cursor.visible);
      game.Press(KeyCode.F8);
      Assert.False(CatalogOpen(game));
      Assert.False(Cursor.visible);
      Input.Hold(KeyCode.W); game.Wait(0.5f); Input.Release(KeyCode.W);
      Assert.True(Player.m_localPlayer.transform.position.z > start.z + 1f);

      Assert.True(game.Click("Builder catalog (F8)"));
      Assert.True(CatalogOpen(game));
      game.Press(KeyCode.Tab);
      // Taking the tool out of the right hand from the inventory must remove the button and clear
      // the input block.
      Assert.True(game.Item("player", "VC_DevBuilder", right: true));
      game.Press(KeyCode.Tab);
      Assert.DoesNotContain("Builder catalog", game.Screen());
      Assert.False(DevBuilderCatalogUI.BlockInput);
    }

    [Fact]
    public void BuilderPlacesCatalogPiecesFreeAndSavedWhileTheHammerStillCosts() {
      using var game = new Game();
      game.Pickup("VC_DevBuilder", 1);
      var pieces = new[] { "VC_Dev_woodwall", "VC_Dev_Pickable_Mushroom", "VC_Dev_location_WoodHouse1" };
      for (int i = 0; i < pieces.Length; i++)
        Assert.StartsWith("Built " + pieces[i], game.Build(pieces[i], new Vector3(i * 6f, 37.65f, 8f)));
      Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems());
      Assert.Equal(Player.m_localPlayer.GetPlayerID(), Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
        .First(p => p.name.StartsWith("VC_Dev_woodwall")).GetCreator());

      game.Pickup("Hammer", 1);
      game.Press(KeyCode.Tab);
      game.Item("player", "Hammer", right: true);
      game.Press(KeyCode.Tab);
      // The hammer does not offer catalog copies and still charges the normal wall its two wood.
      Assert.Equal("Build: VC_Dev_woodwall is not a piece of the build tool.", game.Build("VC_Dev_woodwall", new Vector3(0f, 37.65f, 12f)));
      Assert.Equal("Build: missing requirements for woodwall (2 Wood).", game.Build("woodwall", new Vector3(0f, 37.65f, 12f)));

      game.Restart();
      // After a restart each placed piece exists exactly once, so the placements were saved.
      foreach (string piece in pieces)
        Assert.Single(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.name.StartsWith(piece));
    }

    [Fact]
    public void CreativeToolsGiveAHammerFreeBuildingAndAClaimedTracedFollowerInVillagerCreative() {
      using var game = new Game("VillagerCreative", Settings("CreativeTools = true\n"));
      Vector3 home = Player.m_localPlayer.transform.position;
      game.Console("spawn Wood 5"); game.Console("spawn Stone 2");
      game.Goto(home + Vector3.forward * 3f); game.Wait(0.6f); game.Goto(home);
      Assert.StartsWith("Built", game.Build("VC_SummonAnchor", home + Vector3.back * 3f));
      game.Wait(3f);
      Assert.Contains("CREATIVE TEST hammer supplied; inventory=True", game.Output);
      // The READY line confirms one hammer, free building and a named follower, which must be the
      // only villager, flagged as a path tester and claimed by the player.
      Assert.Matches("CREATIVE TEST READY hammerCount=1 freeBuild=True follower=\\S+ id=", game.Output);
      Villager follower = Object.FindObjectsByType<Villager>(FindObjectsSortMode.None).Single();
      Assert.True(follower.View.GetZDO().GetBool("vc_pathTester"));
      Assert.Equal(Player.m_localPlayer.GetPlayerID(), follower.View.GetZDO().GetLong("vc_claimant"));
      // Splitting the output on the trace prefix gives one more part than there are matches. The
      // difference taken after 4.1 seconds is therefore the number of new traces, which must be 2
      // or 3.
      int traces = game.Output.Split("PATH TRACE npc=" + follower.Human.m_name).Length;
      game.Wait(4.1f);
      Assert.InRange(game.Output.Split("PATH TRACE npc=" + follower.Human.m_name).Length - traces, 2, 3);
      Assert.StartsWith("Built woodwall", game.Build("woodwall", home + Vector3.right * 4f));
    }

    [Fact]
    public void CreativeToolsStopAfterTheHammerInTheFlatWorldAndDoNothingElsewhere() {
      using (var game = new Game("VillagerFlatTest", Settings("CreativeTools = true\n"))) {
        // The 1600 stone is picked up before the tools run. The log then reports inventory=False,
        // and exactly one Hammer ItemDrop lies in the world.
        game.Pickup("Stone", 1600);
        game.Wait(3f);
        Assert.Contains("CREATIVE TEST hammer supplied; inventory=False", game.Output);
        Assert.Contains("CREATIVE FLAT READY hammer repaired; freeBuild=True", game.Output);
        Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("Hammer"));
        game.Wait(2f);
        Assert.DoesNotContain("PATH TRACE", game.Output);
        Assert.Empty(Object.FindObjectsByType<Villager>(FindObjectsSortMode.None));
      }
      // In an ordinary world the setting must do nothing: no CREATIVE output and no free building.
      using (var game = new Game("Meadows", Settings("CreativeTools = true\n"))) {
        game.Wait(3.5f);
        Assert.DoesNotContain("CREATIVE", game.Output);
        Assert.False(Player.m_localPlayer.NoCostCheat());
      }
    }

    [Fact]
    public void CreativeBaseWaitsForAClearSiteThenPlacesTheRoomAndClearsTheSetting() {
      using var game = new Game("VillagerCreative", Settings("CreativeTools = true\nBuildCreativeBase = true\n"));
      game.Pickup("VC_DevBuilder", 1);
      game.Aim(new Vector3(0f, 38f, -20f));
      foreach (float angle in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f })
        WorldHost.Build("VC_Dev_woodwall", Quaternion.Euler(0f, angle, 0f) * Vector3.back * 14f + Vector3.up * 37.65f, angle);
      game.Wait(3f);
      Assert.Contains("CREATIVE BASE ERROR System.Exception: No clear 6x8 metre footprint within 18 metres", game.Output);
      // A failed attempt leaves the setting on, so the next start tries again.
      Assert.Contains("BuildCreativeBase = true", File.ReadAllText(Config));

      game.Restart();
      game.Wait(3f);
      // After the restart the 55-piece room stands at z 10, the setting is off, the door state is
      // 1, the room has two stair pieces, and the chest's first filter slot is Wood.
      Assert.Contains("CREATIVE BASE READY pieces=55 centre=(0.00, 37.80, 10.00)", game.Output);
      Assert.Contains("BuildCreativeBase = false", File.ReadAllText(Config));
      Door door = Object.FindObjectsByType<Door>(FindObjectsSortMode.None).Single();
      Assert.Equal(1, door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state));
      Assert.Equal(2, Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.name.StartsWith("wood_stair")));
      Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("piece_chest_wood"));
      Assert.Equal("Wood", ChestFilters.For(chest).Get(0));
    }

    [Fact]
    public void CatalogCopiesEachKindOfWorldPrefabIntoItsCategoryAndSkipsCreaturesItemsAndProjectiles() {
      using var game = new Game();
      int Category(string name) => (int)DevBuilder.Catalog.Single(p => p.name == "VC_Dev_" + name).GetComponent<Piece>().m_category;
      // The category of each copy is read from its Piece. The Beech1 tree and the beech_log both
      // fall under Trees (5), and the crypt location falls under World structures (7).
      Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 5, 6, 7 }, new[] { "woodwall", "piece_workbench", "piece_chest_wood", "sapling_carrot",
        "Pickable_Mushroom", "Beech1", "beech_log", "rock1", "location_Crypt2" }.Select(Category));
      // Creatures, the player, villagers, items, tools and projectiles get no catalog copy.
      foreach (string skipped in new[] { "Boar", "Player", "VC_Villager", "Wood", "Hammer", "VC_DevBuilder", "bow_projectile" })
        Assert.DoesNotContain(DevBuilder.Catalog, p => p.name == "VC_Dev_" + skipped);
      Assert.All(DevBuilder.Catalog, p => Assert.Empty(p.GetComponent<Piece>().m_resources));
      GameObject crypt = DevBuilder.Catalog.Single(p => p.name == "VC_Dev_location_Crypt2");
      // The crypt copy keeps only its Piece and ZNetView behaviours, ordered by type name, and
      // none of its colliders are triggers.
      Assert.Equal(new[] { typeof(Piece), typeof(ZNetView) }, crypt.GetComponentsInChildren<MonoBehaviour>(true).Select(c => c.GetType()).OrderBy(t => t.Name));
      Assert.DoesNotContain(crypt.GetComponentsInChildren<Collider>(true), c => c.isTrigger);
    }

    [Fact]
    public void FilterMatchesNamesOrDisplayNamesAndPagesEachCategoryNinetyAtATime() {
      using var game = new Game();
      // The upper-case display-name token matches both wall pieces, so filtering ignores case.
      Assert.Equal(1, DevBuilder.Filter("$PIECE_WOODWALL", 0));
      Assert.Equal(new[] { "VC_Dev_woodwall", "VC_Dev_woodwall_half" }, DevBuilder.Table.m_pieces.Select(p => p.name));
      GameObject rock = DevBuilder.Catalog.Single(p => p.name == "VC_Dev_rock1");
      // 199 extra copies give the rock category 200 entries, which split into pages of 90, 90 and
      // 20. Page 3 holding only 20 rocks shows rock1 was the category's only entry before.
      for (int i = 0; i < 199; i++) DevBuilder.Catalog.Add(rock);
      game.Pickup("VC_DevBuilder", 1);
      game.Press(KeyCode.F8);
      Assert.Contains("Page 1 / 3", game.Screen());
      // Page 1 shows every other category in full plus the first 90 rocks. With N catalog entries
      // before the additions, that is (N − 1) + 90 = N + 89.
      Assert.Equal(DevBuilder.Catalog.Count - 199 + 89, DevBuilder.Table.m_pieces.Count);
      // The third Next press on the last page leaves the view on page 3.
      game.Click("Next"); game.Click("Next"); game.Click("Next");
      Assert.Contains("Page 3 / 3", game.Screen());
      Assert.Equal(Enumerable.Repeat(rock, 20), DevBuilder.Table.m_pieces);
      game.Click("Previous");
      Assert.Contains("Page 2 / 3", game.Screen());
      Assert.Equal(90, DevBuilder.Table.m_pieces.Count);
      game.Do(() => Engine.SetFocusedInput("zzz"), 0.1f);
      // A search with no matches still reports one page, and the table is empty.
      Assert.Contains("Page 1 / 1", game.Screen());
      Assert.Empty(DevBuilder.Table.m_pieces);
    }

    [Fact]
    public void RequirementsAreWaivedOnlyForCatalogCopiesWhileTheToolIsHeld() {
      using var game = new Game();
      Player player = Player.m_localPlayer;
      Piece mine = ZNetScene.instance.GetPrefab("VC_Dev_VC_VillagerMine").GetComponent<Piece>();
      Piece wall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
      // Copy requirements are waived only while the builder is held; a normal wall stays
      // unaffordable, and equipping a club restores the check for the copy.
      Assert.False(player.HaveRequirements(mine, Player.RequirementMode.CanBuild));
      game.Pickup("VC_DevBuilder", 1);
      Assert.True(player.HaveRequirements(mine, Player.RequirementMode.CanBuild));
      Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
      game.Pickup("Club", 1);
      game.Press(KeyCode.Tab);
      game.Item("player", "Club", right: true);
      Assert.False(player.HaveRequirements(mine, Player.RequirementMode.CanBuild));
    }

    [Fact]
    public void BaseSiteSkipsBlockedFootprintsButNotCharacters() {
      using var game = new Game("VillagerCreative");
      game.Goto(new Vector3(0f, 37.65f, 15f));
      game.Console("villager spawn Sten");
      game.Goto(new Vector3(0f, 37.65f, 0f));
      // A wall at z 10 blocks the footprint used in the clear case, while Sten near z 15 does not
      // count as a blocker, so the site moves to z 18.
      Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), new Vector3(0f, 37.65f, 10f), Quaternion.identity);
      string log = game.Do(() => CreativeBaseBuilder.Place(Player.m_localPlayer));
      Assert.Contains("CREATIVE BASE site=(0.00, 37.80, 18.00) terrainVariation=0.00", log);
      Assert.Contains("CREATIVE BASE READY pieces=55", log);
    }
  }
}
