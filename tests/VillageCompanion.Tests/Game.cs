// Test helper: starts a world with the plug-in loaded as the start (example/) does, in a fresh data
// folder, and acts through the same inputs.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VillageCompanion.Tests {
  sealed class Game : IDisposable {
    public readonly string Data = Path.Combine(Path.GetTempPath(), "vc-tests", Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new StringWriter();
    readonly TextWriter original = System.Console.Out;
    readonly string world;

    public Game(string world = "Meadows", Action<string> beforeLoad = null) {
      this.world = world;
      Engine.Reset();
      Directory.CreateDirectory(Data);
      System.Console.SetOut(output);
      Paths.SetGameRoot(Data);
      beforeLoad?.Invoke(Paths.ConfigPath);
      Chainloader.Start(typeof(Plugin).Assembly.Location);
      WorldHost.Start(world, Data);
      Wait(1f);
    }

    public string Output => output.ToString();

    public void Wait(float seconds) {
      do { Engine.Step(0.05f); seconds -= 0.05f; } while (seconds > 0.0001f);
    }

    public string Console(string line) {
      int start = output.GetStringBuilder().Length;
      WorldHost.Console(line); Wait(0.05f);
      return output.ToString().Substring(start);
    }

    public string Do(Action act, float seconds = 0.05f) {
      int start = output.GetStringBuilder().Length;
      act(); Wait(seconds);
      return output.ToString().Substring(start);
    }

    public string Build(string prefab, Vector3 at) => WorldHost.Build(prefab, at, 0f);
    public void Goto(Vector3 at) { WorldHost.Goto(at); Wait(0.05f); }
    public void Aim(Vector3 at) { WorldHost.Aim(at); Wait(0.1f); }
    public void Press(KeyCode key) { Input.Press(key); Wait(0.1f); }
    public bool Click(string name) { bool found = Engine.Click(name, false); Wait(0.1f); return found; }
    public bool Item(string grid, string item, bool right = false) { bool done = WorldHost.ClickItem(grid, item, right); Wait(0.1f); return done; }
    public string Screen() => string.Join("\n", WorldHost.Screen());

    /// <summary>Spawns items in front of the player and walks over them.</summary>
    public void Pickup(string prefab, int count) {
      Vector3 at = Player.m_localPlayer.transform.position;
      Console("spawn " + prefab + " " + count);
      Goto(at + Player.m_localPlayer.transform.forward * 3f); Wait(1f); Goto(at);
    }

    /// <summary>Builds a Summon Anchor with materials the player picks up first.</summary>
    public SummonAnchor Anchor(Vector3 at) {
      Pickup("Wood", 5); Pickup("Stone", 2);
      Assert.StartsWith("Built", Build("VC_SummonAnchor", at));
      Wait(0.1f);
      return UnityEngine.Object.FindObjectsByType<SummonAnchor>(FindObjectsSortMode.None)[0];
    }

    /// <summary>Quits (the world is saved) and starts the same world again from the same data folder.</summary>
    public void Restart(Action loaded = null) {
      WorldHost.Quit();
      Engine.Reset();
      Paths.SetGameRoot(Data);
      Chainloader.Start(typeof(Plugin).Assembly.Location);
      WorldHost.Start(world, Data);
      loaded?.Invoke();
      Wait(1f);
    }

    /// <summary>Spawns a villager in front of the player, claims it and picks its class in its inventory window.</summary>
    public Villager Classed(string name, string className) {
      Console("villager spawn " + name);
      Console("villager follow");
      Villager villager = Villager(name);
      Wait(1f);
      Aim(villager.transform.position + Vector3.up);
      Press(KeyCode.E);
      Assert.True(Click(className));
      Press(KeyCode.Escape);
      return villager;
    }

    public static Villager Villager(string name) =>
      Array.Find(UnityEngine.Object.FindObjectsByType<Villager>(FindObjectsSortMode.None), v => v.Human.m_name == name);

    public void Dispose() {
      System.Console.SetOut(original);
      Engine.Reset();
      try { Directory.Delete(Data, true); } catch (IOException) { }
    }
  }
}
