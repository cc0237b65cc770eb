/*
 * Converts elapsed time into how many items of a pass should be done by now, and bounds how many
 * of those one callback may take.
 */
using System;

namespace RealSmoke;

public static class IntervalSlicing {
	// Based on cumulative elapsed time, so frames totalling one interval
	// process every item once.
	public static int TargetCompleted(int itemCount, float elapsedSeconds, float intervalSeconds) {
		if (itemCount <= 0 || !float.IsFinite(elapsedSeconds) || !float.IsFinite(intervalSeconds)
				|| intervalSeconds <= 0) {
			return 0;
		}
		// E.g. 10 items after 0.05 of 0.2 s gives 2.5, truncated to 2; the result never exceeds
		// itemCount.
		return (int) Math.Clamp(itemCount * elapsedSeconds / intervalSeconds, 0f, itemCount);
	}

	public static int BoundedDueCount(int targetCompleted, int alreadyCompleted, int maximumPerCallback) {
		// E.g. target 7, done 3, max 2 gives 2; a negative maximum acts as 0.
		return Math.Clamp(targetCompleted - alreadyCompleted, 0, Math.Max(0, maximumPerCallback));
	}
}
