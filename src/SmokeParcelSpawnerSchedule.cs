/*
 * Chooses which spread-out job runs on a tick and clamps how many seconds a spawn round is
 * credited with.
 */
namespace RealSmoke;

public static class SmokeParcelSpawnerSchedule
{
  const float LongestCreditedRoundSeconds = 2f;

  public static float CreditedRoundSeconds(float secondsSinceLastRound)
  {
    return float.IsNaN(secondsSinceLastRound)
      ? 0f
      : System.Math.Clamp(
      secondsSinceLastRound,
      0f,
      LongestCreditedRoundSeconds);
  }

  public static SmokeParcelSpawnerPass ChoosePass(
    bool decodeDue,
    bool preparationDue,
    SmokeParcelSpawnerPass lastPass)
  {
    if (!decodeDue)
    {
      return preparationDue
        ? SmokeParcelSpawnerPass.Preparation
        : SmokeParcelSpawnerPass.None;
    }
    if (!preparationDue)
      return SmokeParcelSpawnerPass.Decode;
    // When both jobs are due they alternate, so neither can starve the other.
    return lastPass is SmokeParcelSpawnerPass.Decode
      ? SmokeParcelSpawnerPass.Preparation
      : SmokeParcelSpawnerPass.Decode;
  }
}
