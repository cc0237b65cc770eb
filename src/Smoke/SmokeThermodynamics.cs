namespace RealSmoke.Smoke;

/// <summary>
/// Temperature and the energy it carries for one smoke parcel, and the buoyancy that
/// follows from its temperature over its surrounding air, divided by density.
/// </summary>
public static class SmokeThermodynamics
{
   public const float SpecificHeat = 1.5f;
   public const float KelvinOffset = 273.15f;
   public const float Density = 1.3f;
   public const float MinimumAmount = 0.0001f;

   /// <summary>The thermal energy one amount of smoke at the given temperature carries.</summary>
   public static float Energy(float temperature, float amount)
   {
      // Energy uses absolute temperature. Example: 20° with amount 2 gives 293.15 × 2 × 1.5 =
      // 879.45.
      return (temperature + KelvinOffset) * amount * SpecificHeat;
   }

   /// <summary>
   /// The temperature one amount of smoke carrying the given energy reaches, falling back
   /// to the one supplied when the amount is effectively empty or the result is not finite.
   /// </summary>
   public static float Temperature(float amount, float energy, float fallback)
   {
      // Below MinimumAmount, dividing by the amount would give huge or infinite temperatures.
      if (!float.IsFinite(amount) || !float.IsFinite(energy) || amount < MinimumAmount)
         return fallback;

      float temperature = UnguardedTemperature(amount, energy);
      return float.IsFinite(temperature) ? temperature : fallback;
   }

   /// <summary>
   /// How strongly a parcel rises or settles. Its sign follows its temperature against its
   /// environment's, so side by side in one air column a hot parcel rises while a cold one settles.
   /// </summary>
   public static float Buoyancy(float amount, float energy, float environmentTemperature)
   {
      float environment = float.IsFinite(environmentTemperature) ? environmentTemperature : 0f;
      // An empty parcel falls back to the environment temperature, so its buoyancy is zero rather
      // than extreme.
      return (Temperature(amount, energy, environment) - environment) / Density;
   }

   /// <summary>
   /// The temperature these energy and amount figures carry, without any guard; an empty or
   /// invalid amount gives a non-finite result. Prefer <see cref="Temperature"/>.
   /// </summary>
   public static float UnguardedTemperature(float amount, float energy)
   {
      return energy / (amount * SpecificHeat) - KelvinOffset;
   }
}
