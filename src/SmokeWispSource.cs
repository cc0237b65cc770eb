using System;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Retains a loaded column bottom, its paired lit state, and copies of its
/// fixed shapes.
/// </summary>
public sealed class SmokeWispSource
{
  public BlockPos Position { get; }
  public Func<bool> IsLit { get; }
  public SmokeWispShape[] Shapes { get; }
  public SmokeWispShape[] ClearShapes { get; }
  /// <summary>
  /// True once ClearShapes has been derived from real geometry.
  /// </summary>
  public bool IsClearanceMeasured { get; set; }

  public SmokeWispSource(
    BlockPos position,
    Func<bool> isLit,
    SmokeWispShape[] shapes)
  {
    Position = position;
    IsLit = isLit;
    Shapes = shapes;
    // ClearShapes starts as a copy of the array so clearance results can replace its elements
    // without touching Shapes.
    ClearShapes = (SmokeWispShape[])shapes.Clone();
  }
}
