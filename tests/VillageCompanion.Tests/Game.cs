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

    public Game(string world = "Meadows", Action<string> beforeLoad = null) {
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

    public void Dispose() {
      System.Console.SetOut(original);
      Engine.Reset();
      try { Directory.Delete(Data, true); } catch (IOException) { }
    }
  }
}
