// Stand-in for the BepInEx loader's plug-in attribute, base class and paths, written for this project.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
  }

  public static class Paths {
    public static string GameRootPath { get; private set; } = ".";
    public static string BepInExRootPath => System.IO.Path.Combine(GameRootPath, "BepInEx");
    public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
    public static string PluginPath => System.IO.Path.Combine(BepInExRootPath, "plugins");

    /// <summary>Host-only: points every path at the given data folder.</summary>
    public static void SetGameRoot(string dataDir) { GameRootPath = System.IO.Path.GetFullPath(dataDir); }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    ConfigFile config;
    ManualLogSource logger;
    BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
    /// <summary>
    /// In this stub the config file is created lazily on first access, unlike BepInEx, which
    /// creates it in the plug-in's constructor.
    /// </summary>
    public ConfigFile Config => config ??= new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
    protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);
  }
}
