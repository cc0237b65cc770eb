using System;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Measures how high a continuous world origin may rise before a fixed wisp
/// shape would intersect client collision boxes above the block it is in.
/// </summary>
public static class SmokeWispClearance
{
  const float GapBelowObstacle = 0.05f;

  /// <summary>
  /// Scans collision-capable block layers from bottom to top and stops at the
  /// first overlapping obstacle, keeping a 0.05 block unit gap below it.
  /// </summary>
  public static float Measure(
    double originX,
    double originY,
    double originZ,
    float height,
    Func<int, int, int, Cuboidf[]?> collisionBoxesAt)
  {
    // Non-finite or non-positive heights give no clearance.
    if (!float.IsFinite(height) || height <= 0f)
      return 0f;
    var blockX = (int)Math.Floor(originX);
    var blockZ = (int)Math.Floor(originZ);
    var withinX = (float)(originX - blockX);
    var withinZ = (float)(originZ - blockZ);
    var firstLayer = (int)Math.Floor(originY);
    // Layers run up to the one holding the top of the wisp, so an obstacle anywhere along the
    // height is found.
    var lastLayer = (int)Math.Floor(originY + height);
    for (var layer = firstLayer; layer <= lastLayer; layer++)
    {
      var obstacle = LowestBottomAbove(
        collisionBoxesAt(blockX, layer, blockZ),
        layer,
        originY,
        withinX,
        withinZ);
      if (obstacle < double.MaxValue)
      {
        // The first layer with a hit holds the lowest obstacle because layers go upward; clearance
        // is clamped to 0..height, so a box just above the origin gives zero.
        return (float)Math.Clamp(
          obstacle - originY - GapBelowObstacle, 0, height);
      }
    }
    return height;
  }

  static double LowestBottomAbove(
    Cuboidf[]? boxes,
    int blockY,
    double originY,
    float withinBlockX,
    float withinBlockZ)
  {
    var lowest = double.MaxValue;
    if (boxes is null)
      return lowest;
    foreach (var box in boxes)
    {
      if (box is null)
        continue;
      // Only boxes covering the origin's column position count, and only those whose bottom is at
      // or above the origin.
      var overlaps = withinBlockX >= box.X1 && withinBlockX <= box.X2 &&
        withinBlockZ >= box.Z1 && withinBlockZ <= box.Z2;
      var bottom = blockY + box.Y1;
      if (overlaps && bottom >= originY)
      {
        lowest = Math.Min(lowest, bottom);
      }
    }
    return lowest;
  }
}
