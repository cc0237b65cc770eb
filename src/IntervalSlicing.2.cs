using System;

namespace RealSmoke;

/// <summary>
/// Measures an interval's elapsed game time and spreads equal item costs across calls.
/// Clock deltas are additive; callbacks never supply a fixed completed count.
/// </summary>
public static class IntervalSlicing
{
   public static int TargetCompleted(int itemCount, float elapsedSeconds, float intervalSeconds)
   {
      if (itemCount <= 0 || !float.IsFinite(elapsedSeconds) || !float.IsFinite(intervalSeconds) ||
          intervalSeconds <= 0f)
      {
         return 0;
      }
      // Linear progress, e.g. 10 items, 0.1 s elapsed of a 0.2 s interval: target 5. The result is
      // clamped to [0, itemCount].
      float target = itemCount * elapsedSeconds / intervalSeconds;
      return (int)Math.Clamp(target, 0f, itemCount);
   }

   public static int BoundedDueCount(int targetCompleted, int alreadyCompleted, int maximumPerCallback)
      => Math.Clamp(targetCompleted - alreadyCompleted, 0, Math.Max(0, maximumPerCallback));
}

/// <summary>
/// A restartable round-robin interval. Callers may split one notified interval
/// across later event or heartbeat callbacks without assuming a clock rate.
/// </summary>
public sealed class IntervalRoundRobin
{
   private readonly float intervalSeconds;
   private float elapsedSeconds;
   private int itemCount;

   public int ServedCount { get; private set; }

   public IntervalRoundRobin(float intervalSeconds)
   {
      if (!float.IsFinite(intervalSeconds) || intervalSeconds <= 0f)
         throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
      this.intervalSeconds = intervalSeconds;
      // Starting at a full interval makes the very first check due.
      elapsedSeconds = intervalSeconds;
   }

   public bool IsIntervalDue => elapsedSeconds >= intervalSeconds;

   public void BeginInterval(int itemCount)
   {
      this.itemCount = Math.Max(0, itemCount);
      ServedCount = 0;
      // Overshoot carries into the next interval. If a whole interval or more is left over, the
      // clock resets to zero instead of serving several intervals at once.
      float remaining = elapsedSeconds - intervalSeconds;
      bool restartsIntervalOverdue = remaining >= intervalSeconds;
      elapsedSeconds = remaining < 0f || restartsIntervalOverdue ? 0f : remaining;
   }

   public int Advance(float deltaSeconds)
   {
      // Non-finite or non-positive deltas are ignored, so time never runs backwards.
      if (float.IsFinite(deltaSeconds) && deltaSeconds > 0f)
         elapsedSeconds += deltaSeconds;
      int targetCompleted = IntervalSlicing.TargetCompleted(itemCount, elapsedSeconds, intervalSeconds);
      int dueCount = Math.Max(0, targetCompleted - ServedCount);
      ServedCount += dueCount;
      return dueCount;
   }
}
