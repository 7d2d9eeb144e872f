/*
 * Picks a display name from a fixed pool, preferring names that no living registered villager
 * already uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VillageCompanion {
  internal static class VillagerNames {
    internal static string Choose() {
      HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (Villager villager in Plugin.Instance.villagers)
        if (villager != null && villager.Human != null && !villager.Human.IsDead())
          used.Add(villager.Human.m_name);
      List<string> unused = new List<string>();
      foreach (string name in Pool) if (!used.Contains(name)) unused.Add(name);
      // The comparison ignores case. When all 30 pool names are taken, a random pool name is
      // reused, and the integer Range excludes its upper bound, so every index can be drawn.
      return unused.Count > 0
          ? unused[UnityEngine.Random.Range(0, unused.Count)]
          : Pool[UnityEngine.Random.Range(0, Pool.Length)];
    }

    internal static readonly string[] Pool = {
      "Arne", "Birger", "Bo", "Erik", "Frode", "Gorm", "Halfdan", "Harald",
      "Knud", "Leif", "Njal", "Roar", "Rune", "Torsten", "Ulf",
      "Astrid", "Bodil", "Frida", "Gro", "Estrid", "Hilda", "Gudrun", "Gunhild",
      "Helga", "Inga", "Liv", "Signe", "Sigrid", "Tora", "Thyra"
    };
  }
}
