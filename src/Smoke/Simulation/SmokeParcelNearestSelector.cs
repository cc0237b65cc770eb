using System;
using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Ranks interested parcels nearest-first before the bandwidth cap removes records. Nearness is plain
/// distance to the centre. A comparison bound once and reused index arrays keep allocations off the hot path.
/// </summary>
public sealed class SmokeParcelNearestSelector
{
   private readonly Comparison<int> nearestFirst; // bound once

   private List<SmokeParcelHandle> rankingParcels;
   private double[] distancesSquared = Array.Empty<double>();
   private int[] rankedIndices = Array.Empty<int>();
   private SmokeParcelHandle[] rankedParcels = Array.Empty<SmokeParcelHandle>();
   private SmokeParcelReplicationSource[] rankedSources = Array.Empty<SmokeParcelReplicationSource>();

   public SmokeParcelNearestSelector()
   {
      nearestFirst = CompareNearestFirst;
   }

   /// <summary>Sorts parcels and sources together by ascending squared distance from the centre (tie-broken by slot then generation for a stable, reproducible order); a positive limit going on to trim the list to that cap.</summary>
   public void SortNearestFirst(List<SmokeParcelHandle> parcels, List<SmokeParcelReplicationSource> sources,
      double centerX, double centerY, double centerZ, int limit)
   {
      if (parcels.Count != sources.Count)
         throw new ArgumentException("Parcel handles and sources must have matching counts.");

      int count = parcels.Count;
      // A limit of zero or less keeps every parcel.
      int keep = limit <= 0 ? count : Math.Min(limit, count);
      EnsureCapacity(count);
      for (int index = 0; index < count; index++)
      {
         distancesSquared[index] = FiniteDistanceSquaredOrInfinity(sources[index], centerX, centerY, centerZ);
         rankedIndices[index] = index;
      }
      // Visible only for this Sort, then cleared so no caller list is retained.
      rankingParcels = parcels;
      rankedIndices.AsSpan(0, count).Sort(nearestFirst);
      rankingParcels = null;
      // Copying through scratch arrays first keeps the in-place write from overwriting entries not
      // yet read.
      for (int rank = 0; rank < keep; rank++)
      {
         rankedParcels[rank] = parcels[rankedIndices[rank]];
         rankedSources[rank] = sources[rankedIndices[rank]];
      }
      for (int rank = 0; rank < keep; rank++)
      {
         parcels[rank] = rankedParcels[rank];
         sources[rank] = rankedSources[rank];
      }
      parcels.RemoveRange(keep, count - keep);
      sources.RemoveRange(keep, count - keep);
   }

   private int CompareNearestFirst(int first, int second)
   {
      int distance = distancesSquared[first].CompareTo(distancesSquared[second]);
      if (distance != 0) return distance;
      var firstParcel = rankingParcels[first];
      var secondParcel = rankingParcels[second];
      int slot = firstParcel.SlotId.CompareTo(secondParcel.SlotId);
      return slot != 0 ? slot : firstParcel.Generation.CompareTo(secondParcel.Generation);
   }

   private static double FiniteDistanceSquaredOrInfinity(in SmokeParcelReplicationSource source,
      double centerX, double centerY, double centerZ)
   {
      // A non-finite position or a coordinate too large to square puts the parcel at an effectively
      // unbounded distance, so it ranks last.
      double dx = source.PositionX - centerX, dy = source.PositionY - centerY, dz = source.PositionZ - centerZ;
      double squared = dx * dx + dy * dy + dz * dz;
      return double.IsFinite(squared) ? squared : double.PositiveInfinity;
   }

   /// <summary>
   /// Arrays only grow, so the largest list seen stays allocated for reuse.
   /// </summary>
   private void EnsureCapacity(int parcelCount)
   {
      if (distancesSquared.Length >= parcelCount) return;
      distancesSquared = new double[parcelCount];
      rankedIndices = new int[parcelCount];
      rankedParcels = new SmokeParcelHandle[parcelCount];
      rankedSources = new SmokeParcelReplicationSource[parcelCount];
   }
}
