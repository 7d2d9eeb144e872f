// The start: does the host's part (starts the world, loads the plug-in through the Chainloader) and
// reads one player action per line from standard input (README.md lists the lines).
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// Frame is the fixed time step: Run advances the engine in slices of this size, and every handled
/// action except /wait is followed by one such slice so that its effects can take place before the
/// next line is read.
/// </summary>
static class Program {
  const float Frame = 0.05f;

  static void Main(string[] args) {
    string world = "Meadows", data = "gamedata";
    // The bound i + 1 < args.Length means a flag is read only when a value follows it; a trailing
    // flag without a value and any unknown word are skipped.
    for (int i = 0; i + 1 < args.Length; i++) {
      if (args[i] == "--world") world = args[++i];
      else if (args[i] == "--data") data = args[++i];
    }
    // The game root is set before the plug-in loads because the plug-in's config file path is
    // built from Paths.ConfigPath, which derives from GameRootPath.
    Paths.SetGameRoot(data);
    Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "VillageCompanion.dll"));
    WorldHost.Start(world, Paths.GameRootPath);
    // One second of frames (20 steps of 0.05) runs before any input is read.
    Run(1f);
    string line;
    while ((line = System.Console.ReadLine()) != null) {
      line = line.Trim();
      if (line.Length == 0) continue;
      if (line == "/quit") break;
      // A malformed line throws here and is reported without ending the loop: a missing word gives
      // an index error, and a bad number gives a format error.
      try { Act(line); } catch (Exception e) { System.Console.WriteLine("Host: " + e.Message); }
    }
    WorldHost.Quit();
  }

  static void Act(string line) {
    // A line without a leading slash is handed to WorldHost.Console whole, and then one frame
    // runs.
    if (!line.StartsWith("/")) { WorldHost.Console(line); Run(Frame); return; }
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // rest is everything after the command word with its inner spaces kept, so element names such
    // as "Open Door" reach Click and Drop intact.
    string rest = line.Substring(words[0].Length).Trim();
    switch (words[0]) {
      // /wait returns early, so it gets no extra frame. Run always steps at least once: "/wait
      // 0.12" leaves 0.07, then 0.02, then -0.03, which is three frames (0.15 s), and "/wait 0"
      // still runs one.
      case "/wait": Run(Number(words[1])); return;
      case "/key": Input.Press(Key(words[1])); break;
      case "/hold": Input.Hold(Key(words[1])); break;
      case "/release": Input.Release(Key(words[1])); break;
      case "/aim": WorldHost.Aim(Point(words, 1)); break;
      case "/goto": WorldHost.Goto(Point(words, 1)); break;
      case "/click": Report(Engine.Click(rest, false), rest); break;
      case "/rclick": Report(Engine.Click(rest, true), rest); break;
      case "/drop": Report(Engine.Drop(rest), rest); break;
      // For "/item Wood right" the second argument is null and right is true. For "/item Wood 3"
      // it is "3" and right is false.
      case "/item": WorldHost.ClickItem(words[1], words.Length > 2 && words[2] != "right" ? words[2] : null, words[words.Length - 1] == "right"); break;
      case "/type": Engine.SetFocusedInput(rest); break;
      // The form is /build name x y z [angle]; without a sixth word the angle is 0.
      case "/build": System.Console.WriteLine(WorldHost.Build(words[1], Point(words, 2), words.Length > 5 ? Number(words[5]) : 0f)); break;
      case "/join": WorldHost.Join(rest); break;
      case "/remove": System.Console.WriteLine(WorldHost.Remove(Point(words, 1))); break;
      // words[3..] passes all remaining words as the call's arguments; a false result means no
      // handler was found.
      case "/rpc": if (!WorldHost.Rpc(words[1], words[2], words[3..])) System.Console.WriteLine("Host: no handler " + words[2]); break;
      case "/screen": foreach (string shown in WorldHost.Screen()) System.Console.WriteLine("Screen: " + shown); break;
      // An unknown command returns before the trailing Run, so it advances no time.
      default: System.Console.WriteLine("Host: unknown line " + words[0]); return;
    }
    Run(Frame);
  }

  static void Run(float seconds) {
    // The 0.0001 tolerance absorbs float rounding from repeated subtraction, so 1f gives 20 frames
    // rather than an extra 21st.
    do { Engine.Step(Frame); seconds -= Frame; Sent(); } while (seconds > 0.0001f);
  }

  /// <summary>Prints what the server sent to each remote player.</summary>
  static void Sent() {
    foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
      foreach (ZRoutedRpc.RoutedCall call in peer.m_received) System.Console.WriteLine("To " + peer.m_playerName + ": " + call);
      // Clearing after printing means each received call is printed exactly once.
      peer.m_received.Clear();
    }
  }

  static void Report(bool found, string name) { if (!found) System.Console.WriteLine("Host: no visible UI element " + name); }
  /// <summary>
  /// InvariantCulture makes "0.5" parse the same way whatever the machine's locale.
  /// </summary>
  static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
  static Vector3 Point(string[] words, int at) => new Vector3(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));
  /// <summary>
  /// The parse is case-insensitive, so "space" and "Space" both work; an unknown name throws, and
  /// that error is caught in Main.
  /// </summary>
  static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
}
