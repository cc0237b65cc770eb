using System;
using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Turns an operator rate into one replication interval's record count, then shares that many records
/// fairly among the players who need an update now. A small player keeps its own update; a heavy player
/// cannot hide inside an accidental shared cap. Leftover records from players below their fair share are
/// redistributed so the configured rate is not under-spent.
/// </summary>
public static class SmokeParcelBandwidthBudget
{
   /// <summary>Configured zero removes the operator ceiling.</summary>
   public const int Uncapped = 0;

   private const double BytesPerMegabit = 125000d; // decimal megabit per second
   private const int SmallestUsefulCap = 1;

   /// <returns>How many parcel records the operator's rate allows in one interval; zero disables the limit</returns>
   public static int RecordsPerInterval(float megabitsPerSecond, float intervalSeconds, int recordLength)
   {
      if (!(megabitsPerSecond > 0f)) return 0;
      // Example: 1 Mbit/s over 0.2 s with 40-byte records gives 25000/40 = 625 records. Any
      // positive rate allows at least one.
      double records = Math.Floor(megabitsPerSecond * BytesPerMegabit * intervalSeconds / recordLength);
      return (int)Math.Clamp(records, SmallestUsefulCap, int.MaxValue);
   }

   /// <summary>
   /// The per-player parcel cap that makes the sum of interested parcels fit the rate. Empty players have
   /// zero demand and count as fully served. The whole budget is shared by the players still needing work;
   /// a player whose demand is below its share releases the unused rate to those still waiting.
   /// </summary>
   public static int FairShareCap(List<int> demandsSortedInPlace, int recordBudget)
   {
      if (recordBudget <= 0) return 0; // limiter off
      // The caller's list is reordered. Smallest demands are settled first, and each frees its
      // unused share.
      demandsSortedInPlace.Sort();
      long remaining = recordBudget;
      for (int index = 0, count = demandsSortedInPlace.Count; index < count; index++)
      {
         long candidate = remaining / (count - index);
         int demand = demandsSortedInPlace[index];
         // The first demand over an equal split of what remains sets the cap. Example: budget 100,
         // demands 10, 50, 60 gives 10 used, then a cap of 45.
         if (demand > candidate) return (int)Math.Max(candidate, SmallestUsefulCap);
         remaining -= demand;
      }
      // Zero means no cap, since everyone fits.
      return 0; // every player is below its fair share
   }
}
