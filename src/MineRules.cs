/*
 * Pure numeric rules for mining: ore timing, a work and rest cycle, progress accrual and a cap of
 * Capacity workers.
 */
using System;

namespace VillageCompanion
{
  public static class MineRules
  {
    public const int Capacity = 3;
    public static readonly string[] Ores = {"CopperOre", "TinOre", "IronScrap", "SilverOre", "FlametalNew"};
    public static readonly string[] Names = {"Copper", "Tin", "Iron scrap", "Silver", "Flametal"};
    public static double Interval(string ore, double copperSeconds)
    {
      // Copper and tin weigh 1, iron scrap 2, silver 3 and flametal 4.5, and other ores never
      // finish; the base is at least 60, so silver with 40 gives 180.
      var rank = ore == "CopperOre" || ore == "TinOre" ? 1.0 : ore == "IronScrap" ? 2.0 : ore == "SilverOre" ? 3.0 : ore == "FlametalNew" ? 4.5 : 0.0;
      return rank == 0 ? double.PositiveInfinity : Math.Max(60.0, copperSeconds) * rank;
    }
    public static bool Supported(string ore)
    {
      return Array.IndexOf(Ores, ore) >= 0;
    }
    public static bool Resting(double elapsed, double work, double rest)
    {
      work = Math.Max(30.0, work);
      rest = Math.Max(10.0, rest);
      // Rest is the tail of each cycle: work 30, rest 10 and elapsed 75 give 75 mod 40 = 35, which
      // is resting.
      return Math.Max(0.0, elapsed) % (work + rest) >= work;
    }
    public static double Advance(double progress, double dt, int workers, double interval, bool space)
    {
      if (!space || workers <= 0 || double.IsInfinity(interval) || double.IsNaN(interval))
        return Math.Max(0.0, progress);
      // Progress 10, dt 5 and five workers give 10 + 2 times 3 = 16.
      return Math.Min(interval, Math.Max(0.0, progress) + Math.Min(2.0, Math.Max(0.0, dt)) * Math.Min(Capacity, workers));
    }
    public static bool CanReserve(int assigned, int incoming)
    {
      return assigned >= 0 && incoming > 0 && assigned + incoming <= Capacity;
    }
  }
}
