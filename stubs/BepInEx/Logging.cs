// Stand-in for BepInEx's log source (BepInEx.Logging), written for this project: lines go to standard
// output and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging {
  public sealed class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public void LogInfo(object data) { Write("Info   ", data); }
    public void LogWarning(object data) { Write("Warning", data); }
    public void LogError(object data) { Write("Error  ", data); }
    public void LogDebug(object data) { Write("Debug  ", data); }

    void Write(string level, object data) {
      string line = "[" + level + ":" + SourceName + "] " + data;
      System.Console.WriteLine(line);
      Directory.CreateDirectory(Paths.BepInExRootPath);
      File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
    }
  }
}
