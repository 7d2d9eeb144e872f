// Stand-in for BepInEx's configuration file (BepInEx.Configuration), written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration {
  public abstract class ConfigEntryBase {
    public string Section { get; internal set; }
    public string Key { get; internal set; }
    public string Description { get; internal set; }
    public object DefaultValue { get; internal set; }
    public abstract object BoxedValue { get; set; }
    internal ConfigFile File;

    internal string Serialize() => Text(BoxedValue);

    internal static string Text(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    internal void Parse(string text) {
      Type type = DefaultValue.GetType();
      try { BoxedValue = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); } catch (FormatException) { } catch (OverflowException) { }
    }
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase {
    T value;
    public T Value {
      get => value;
      // This stub only stores the value and saves it, unlike BepInEx, whose setter also raises the
      // SettingChanged event.
      set { this.value = value; if (File != null && File.SaveOnConfigSet) File.Save(); }
    }
    public override object BoxedValue { get => value; set => this.value = (T)value; }
  }

  public sealed class ConfigFile {
    readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
    readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string path, bool saveOnInit) {
      ConfigFilePath = path;
      Reload();
      if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
      if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
      var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
      entry.BoxedValue = defaultValue;
      if (fromFile.TryGetValue((section, key), out string text)) entry.Parse(text);
      entries[(section, key)] = entry;
      entry.File = this;
      if (SaveOnConfigSet) Save();
      return entry;
    }

    public void Reload() {
      fromFile.Clear();
      if (!System.IO.File.Exists(ConfigFilePath)) return;
      string section = "";
      foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath)) {
        string line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) continue;
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
        int eq = line.IndexOf('=');
        if (eq > 0) fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
      }
      foreach (var pair in entries) if (fromFile.TryGetValue(pair.Key, out string text)) pair.Value.Parse(text);
    }

    public void Save() {
      var text = new StringBuilder();
      var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
      foreach (ConfigEntryBase entry in entries.Values) {
        if (!sections.TryGetValue(entry.Section, out var list)) sections[entry.Section] = list = new List<ConfigEntryBase>();
        list.Add(entry);
      }
      foreach (var section in sections) {
        text.Append('[').Append(section.Key).Append("]\n\n");
        section.Value.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        foreach (ConfigEntryBase entry in section.Value) {
          text.Append("## ").Append(entry.Description).Append('\n');
          text.Append("# Setting type: ").Append(entry.DefaultValue.GetType().Name).Append('\n');
          text.Append("# Default value: ").Append(ConfigEntryBase.Text(entry.DefaultValue)).Append('\n');
          text.Append(entry.Key).Append(" = ").Append(entry.Serialize()).Append("\n\n");
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
    }
  }
}
