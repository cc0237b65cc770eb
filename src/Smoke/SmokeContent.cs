using System;

namespace RealSmoke.Smoke;

/// <summary>
/// The pollutant composition one smoke volume carries.
/// Each value is a proportion in [0, 1]; mixing weights each value by the amounts involved.
/// </summary>
public readonly struct SmokeContent
{
   private const float MinimumContent = 0f;
   private const float MaximumContent = 1f;

   public float Carbon { get; }
   public float Moisture { get; }
   public float Unburnt { get; }

   public SmokeContent(float carbon, float moisture, float unburnt)
   {
      Carbon = ClampContent(carbon);
      Moisture = ClampContent(moisture);
      Unburnt = ClampContent(unburnt);
   }

   /// <summary>
   /// Blends arriving content into this one, amount-weighting each pollutant.
   /// Returns this content unchanged for amounts that cannot describe a blend.
   /// </summary>
   public SmokeContent Mix(SmokeContent arriving, int arrivedAmount, int resultingAmount)
   {
      if (arrivedAmount <= 0 || resultingAmount <= 0 || arrivedAmount > resultingAmount)
         return this;

      // Example: 0.2 carbon at 6 present, plus 1.0 arriving at 2, makes 8 at (1.2 + 2)/8 = 0.4.
      int presentAmount = resultingAmount - arrivedAmount;
      return new SmokeContent(
         WeightedAverage(Carbon, arriving.Carbon, presentAmount, arrivedAmount, resultingAmount),
         WeightedAverage(Moisture, arriving.Moisture, presentAmount, arrivedAmount, resultingAmount),
         WeightedAverage(Unburnt, arriving.Unburnt, presentAmount, arrivedAmount, resultingAmount));
   }

   private static float WeightedAverage(float present, float arriving,
      int presentAmount, int arrivedAmount, int resultingAmount)
   {
      return (present * presentAmount + arriving * arrivedAmount) / resultingAmount;
   }

   private static float ClampContent(float value)
   {
      // NaN and infinities are pinned to the bounds, so a bad input cannot spread through later
      // mixes.
      if (float.IsNaN(value)) return MinimumContent;
      if (float.IsPositiveInfinity(value)) return MaximumContent;
      if (float.IsNegativeInfinity(value)) return MinimumContent;
      return Math.Clamp(value, MinimumContent, MaximumContent);
   }
}
