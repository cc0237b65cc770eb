/*
 * Rotates points in a block's unit square to suit a horizontal facing, and picks a value by
 * wildcard match against a block code.
 */
using Vintagestory.API.Util;

namespace RealSmoke;

public static class BlockVariantPoints
{
	private const int QuarterTurnsPerCircle = 4;

	// Rotates a point in the unit square around its centre to match a horizontal facing.
	public static (float X, float Z) RotateToFacing(float x, float z, string facing)
	{
		// North and any unrecognised facing leave the point unchanged.
		return facing switch {
			"west" => RotateQuarterTurns(x, z, 1),
			"south" => RotateQuarterTurns(x, z, 2),
			"east" => RotateQuarterTurns(x, z, 3),
			_ => (x, z),
		};
	}

	// Rotates a point in the unit square around its centre.
	public static (float X, float Z) RotateQuarterTurns(float x, float z, int quarterTurns)
	{
		// Normalises negative or large counts into 0–3, e.g. -1 becomes 3 and 5 becomes 1.
		int turns = ((quarterTurns % QuarterTurnsPerCircle) + QuarterTurnsPerCircle) % QuarterTurnsPerCircle;
		return turns switch {
			1 => (z, 1 - x),
			2 => (1 - x, 1 - z),
			3 => (1 - z, x),
			_ => (x, z),
		};
	}

	// Returns the value of the first candidate whose wildcard pattern matches the code.
	public static T FirstMatch<T>((string Pattern, T Value)[] candidates, string code, T fallback)
	{
		if (code == null)
		{
			return fallback;
		}
		// Candidates are tried in array order, so the first matching pattern wins over later ones.
		foreach (var (pattern, value) in candidates)
		{
			if (WildcardUtil.Match(pattern, code))
			{
				return value;
			}
		}
		return fallback;
	}
}
