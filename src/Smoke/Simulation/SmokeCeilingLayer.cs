using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Ceiling-bounded spreading of stacked smoke.
/// </summary>
public static class SmokeCeilingLayer
{
    /// <summary>Heaviness at which a layer's shareable depth is cut in half.</summary>
    private const float HalfwayBuoyancy = 10f;

    /// <summary>Deepest depth below the ceiling at which a resting layer settles.</summary>
    private const double DeepestRestingDepth = 0.875;

    /// <summary>
    /// Depth below a cell's ceiling at which its resting smoke settles.
    /// </summary>
    /// <returns>Blocks below the cell's ceiling the resting smoke takes.</returns>
    public static double RestingDepth(float amountInCell, float buoyancy)
    {
        double top = LayerDepth(amountInCell);
        // Depth blends from 0.125 toward the layer depth by buoyancy share, e.g. layer 0.5 and
        // buoyancy 10 give 0.125 + 0.375 * 0.5 = 0.3125.
        return 0.125 + (top - 0.125) * ShareOfLayerBelow(buoyancy);
    }

    private static double LayerDepth(float amountInCell)
    {
        // The negated test also sends NaN and negative amounts to the shallowest depth.
        if (!(amountInCell > 0f))
        {
            return 0.125;
        }

        // An amount of 50 gives 0.4; amounts of about 109 or more hit the 0.875 cap.
        return Math.Clamp(amountInCell * (double)SmokeParcelLimits.VolumePerAmount, 0.125, DeepestRestingDepth);
    }

    private static double ShareOfLayerBelow(float buoyancy)
    {
        if (float.IsNaN(buoyancy))
        {
            // NaN buoyancy is treated as weightless, taking the full layer depth.
            return 1d;
        }

        double weight = Math.Abs(buoyancy);
        // Infinite weight gives no share, so the smoke settles at 0.125.
        return double.IsInfinity(weight) ? 0d : HalfwayBuoyancy / (HalfwayBuoyancy + weight);
    }
}
