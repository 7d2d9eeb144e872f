/*
 * Checks plugin start-up, the settings file and the villager console command on a fresh Game.
 * Start-up log lines and the number of Harmony-patched methods confirm that every prefab and patch
 * registered. The settings test reads the written config, then starts a second Game whose
 * beforeLoad callback writes an edited copy, so the edited value is what gets loaded.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace VillageCompanion.Tests {
  public class StartTests {
    /// <summary>
    /// Returns the first non-player character with this display name, or null.
    /// </summary>
    static Character Named(string name) => Character.GetAllCharacters().FirstOrDefault(c => !c.IsPlayer() && c.m_name == name);

    [Fact]
    public void LoadsAndRegistersEveryPrefab() {
      using var game = new Game();
      string output = game.Output;
      Assert.Contains("Village Companion loaded. Console: villager spawn. Experimental; use a test world.", output);
      Assert.Contains("Registered persistent Viking NPC prefab with MonsterAI and saved character claims.", output);
      Assert.Contains("Registered Summon Anchor", output);
      Assert.Contains("Registered Village Mine", output);
      Assert.Contains("Registered Knockout Arrow", output);
      Assert.Contains("DEV BUILDER READY", output);
      Assert.Contains("GATHERER HUT READY parts=110", output);
      Assert.DoesNotContain("Prefab setup failed", output);
      Assert.DoesNotContain("HarmonyException", output);
      // Counts every method Harmony has patched in the process, so adding or removing a patch
      // changes this number.
      Assert.Equal(59, HarmonyLib.Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void SettingsFileHoldsEveryBindingAndEditedValuesApply() {
      string config = null;
      using (var game = new Game()) {
        config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "local.valheim.villagecompanion.cfg"));
        // Each key must appear with its default value. DefenderIconPreviewPath is expected to be
        // empty.
        foreach (string key in new[] { "Health = 200", "GuardRadius = 5", "BowDefenseRange = 30", "CooldownSeconds = 60", "BrushRadius = 4", "DeliveryRange = 60",
            "CopperOreSeconds = 600", "SleepSeconds = 600", "NearbyLimit = 2", "RunInGameTests = false", "PersistenceTestPhase = 0", "DefenderIconPreviewPath = " })
          Assert.Contains(key, config);
        Assert.Contains("## Starting health.", config);
        Assert.Contains("[NaturalSpawning]", config);
      }
      using (var game = new Game(beforeLoad: dir => {
        Directory.CreateDirectory(dir);
        // Only Health changes, from 200 to 350, and the spawned villager must start with 350.
        File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), config.Replace("Health = 200", "Health = 350"));
      })) {
        game.Console("villager spawn Sten");
        game.Wait(0.5f);
        Assert.Equal(350f, Named("Sten").GetHealth());
      }
    }

    [Fact]
    public void VillagerCommandPrintsUsageAndSpawnsNamedVillagers() {
      using var game = new Game();
      const string usage = "villager spawn [name], follow, guard, carry, place, collect on/off, give [item prefab], unload, status, remove";
      Assert.Contains(usage, game.Console("villager"));
      Assert.Contains(usage, game.Console("villager help"));
      // Everything after "spawn" becomes the name, so "Old Bjorn" keeps its space.
      Assert.Contains("Villager spawned. Commands affect the nearest villager within 30m.", game.Console("villager spawn Old Bjorn"));
      Character bjorn = Named("Old Bjorn");
      Assert.NotNull(bjorn);
      Transform player = Player.m_localPlayer.transform;
      Vector3 offset = bjorn.transform.position - player.position;
      // The villager lands 2 to 4 m away on the ground plane and more than 2 m along the player's
      // facing, so it is in front of the player.
      Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 2f, 4f);
      Assert.True(Vector3.Dot(offset, player.forward) > 2f);
      game.Console("villager spawn");
      // An unnamed spawn takes a name from the private static Pool on VillagerNames, which is read
      // by reflection.
      var pool = (string[])typeof(Plugin).Assembly.GetType("VillageCompanion.VillagerNames").GetField("Pool", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      Assert.Contains(Character.GetAllCharacters(), c => !c.IsPlayer() && pool.Contains(c.m_name));
    }
  }
}
