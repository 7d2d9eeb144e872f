/*
 * Loads the VillagerFlatTest world with TestGathererHut set true in the config and waits 4.5 s. It
 * then expects the pass line with 110 parts, and expects the saved config to read TestGathererHut
 * = false.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace VillageCompanion.Tests {
  public class DiagnosticTests {
    [Fact]
    public void HutPlacementCheckStartedFromItsSettingPassesInTheFlatWorldAndClearsTheSetting() {
      using var game = new Game("VillagerFlatTest", dir => {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "local.valheim.villagecompanion.cfg"), "[Diagnostics]\nTestGathererHut = true\n");
      });
      game.Wait(4.5f);
      Assert.Contains("GATHERER HUT TEST PASS parts=110 single persistent network object", game.Output);
      Assert.Contains("TestGathererHut = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, "local.valheim.villagecompanion.cfg")));
    }
  }
}
