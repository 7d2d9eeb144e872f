// Stand-in for BepInEx's chain loader (BepInEx.Bootstrap), written for this project: it loads the plug-in
// assemblies, creates one manager GameObject and adds each [BepInPlugin] class to it, so that Awake runs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static GameObject ManagerObject { get; private set; }
    public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new Dictionary<string, BaseUnityPlugin>();

    /// <summary>Host-only: loads each assembly and starts the plug-ins it declares.</summary>
    public static void Start(params string[] assemblyPaths) {
      PluginInfos.Clear();
      ManagerObject = new GameObject("BepInEx_Manager");
      UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
      foreach (string path in assemblyPaths) {
        Assembly assembly = Assembly.LoadFrom(path);
        foreach (Type type in assembly.GetTypes()) {
          var info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
          if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
          PluginInfos[info.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
      }
    }
  }
}
