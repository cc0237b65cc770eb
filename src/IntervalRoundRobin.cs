/*
 * Spreads one pass over N items across ticks of an interval. A caller checks IsIntervalDue, calls
 * BeginInterval with the item count, then each tick serves the slots Advance returns, starting at
 * the old ServedCount.
 */
using System;

namespace RealSmoke;

// Carries leftover time into the next interval; a backlog of a whole interval
// or more is dropped instead of replayed.
public sealed class IntervalRoundRobin
{
	private readonly float intervalSeconds;
	private float elapsedSeconds;
	private int itemCount;

	public IntervalRoundRobin(float intervalSeconds)
	{
		if (!float.IsFinite(intervalSeconds) || intervalSeconds <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
		}
		this.intervalSeconds = intervalSeconds;
		// The first interval is due immediately.
		elapsedSeconds = intervalSeconds;
	}

	public bool IsIntervalDue => elapsedSeconds >= intervalSeconds;

	// Slots served since BeginInterval.
	public int ServedCount { get; private set; }

	public void BeginInterval(int itemCount)
	{
		this.itemCount = Math.Max(0, itemCount);
		ServedCount = 0;
		float carried = elapsedSeconds - intervalSeconds;
		// With a 0.2 s interval, elapsed 0.23 carries 0.03 forward, while elapsed 0.45 drops to 0.
		elapsedSeconds = carried < 0 || carried >= intervalSeconds ? 0 : carried;
	}

	// Returns how many further slots became due with this callback.
	public int Advance(float deltaSeconds)
	{
		// Zero, negative or non-finite deltas are ignored, so elapsed time never goes backward.
		if (float.IsFinite(deltaSeconds) && deltaSeconds > 0)
		{
			elapsedSeconds += deltaSeconds;
		}
		int target = IntervalSlicing.TargetCompleted(itemCount, elapsedSeconds, intervalSeconds);
		// Once elapsed time reaches the interval the target equals itemCount, so all remaining
		// slots come due at once.
		int due = Math.Max(0, target - ServedCount);
		ServedCount += due;
		return due;
	}
}
