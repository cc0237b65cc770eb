/*
 * Splits an offered smoke amount between topping up a nearby parcel and creating new parcels, and
 * reports what was accepted and what is left over. Calculate checks its inputs, fills the nearby
 * parcel first, then cuts the rest into parcels of eachVentAmount with at most one smaller tail
 * parcel. GetCreatedAmount reads back each created parcel's share.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Pure emission arithmetic. Computes the transfer/create outcome
/// from the offered amount; decides nothing about burn rate / modifiers / sounds.
/// </summary>
public readonly struct SmokeEmissionPlan
{
   public const int SingleVentTransferLimit = 16;
   /// <summary>
   /// A leftover below this does not get its own parcel and stays in RemainingAmount instead.
   /// </summary>
   private const int MinimumCreatedAmount = 3;
   private const int MaximumTransferredTotal = 64;

   private readonly int eachVentAmount;
   private readonly int createdAmount;

   private SmokeEmissionPlan(int offeredAmount, int transferAmount, int eachVentAmount,
      int createdParcelCount, int createdAmount)
   {
      TransferAmount = transferAmount;
      this.eachVentAmount = eachVentAmount;
      CreatedParcelCount = createdParcelCount;
      this.createdAmount = createdAmount;
      AcceptedAmount = transferAmount + createdAmount;
      RemainingAmount = offeredAmount - AcceptedAmount;
   }

   public int TransferAmount { get; }
   public int AcceptedAmount { get; }
   public int RemainingAmount { get; }
   public int CreatedParcelCount { get; }

   public int GetCreatedAmount(int index)
   {
      if (index < 0 || index >= CreatedParcelCount)
         throw new ArgumentOutOfRangeException(nameof(index));
      // Every created parcel holds eachVentAmount except possibly the last, which takes the tail:
      // 26 created in parcels of 10 gives 10, 10 and 6.
      return Math.Min(eachVentAmount, createdAmount - index * eachVentAmount);
   }

   public static SmokeEmissionPlan Calculate(int offeredAmount, int? nearbyParcelAmount,
      bool isMultiVent, int eachVentAmount, int availableParcelSlots)
   {
      if (offeredAmount < 0)
         throw new ArgumentOutOfRangeException(nameof(offeredAmount));
      if (eachVentAmount < MinimumCreatedAmount)
         throw new ArgumentOutOfRangeException(nameof(eachVentAmount));
      if (availableParcelSlots < 0)
         throw new ArgumentOutOfRangeException(nameof(availableParcelSlots));

      // A single vent emits nothing beside a nearby cloud larger than the transfer limit.
      if (!isMultiVent && nearbyParcelAmount is > SingleVentTransferLimit)
         return new SmokeEmissionPlan(offeredAmount, 0, eachVentAmount, 0, 0);

      // The nearby parcel is topped up to at most 64 in total. Example: offered 50, nearby 40,
      // multi-vent, each 10 and three slots gives transfer 24 and remaining 26. That makes two
      // full parcels, then a third for the leftover 6, so all 50 are accepted.
      int transferAmount = nearbyParcelAmount is { } nearbyAmount
         ? Math.Min(offeredAmount, Math.Max(0, MaximumTransferredTotal - nearbyAmount))
         : 0;
      int remaining = offeredAmount - transferAmount;

      // A single vent creates at most one parcel however many slots are free.
      int slots = isMultiVent ? availableParcelSlots : Math.Min(availableParcelSlots, 1);
      int createdParcelCount = Math.Min(slots, remaining / eachVentAmount);
      if (createdParcelCount < slots && remaining - createdParcelCount * eachVentAmount >= MinimumCreatedAmount)
         createdParcelCount++;
      int createdAmount = Math.Min(remaining, createdParcelCount * eachVentAmount);

      return new SmokeEmissionPlan(offeredAmount, transferAmount, eachVentAmount,
         createdParcelCount, createdAmount);
   }
}
