using System;
using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Remembers recent block-change regions for a fixed number of simulation steps.
/// </summary>
public sealed class SmokeBlockChanges
{
    private readonly Predicate<(BlockBox Box, long ExpiresAtStep)> isForgotten;
    private long stepIndex;
    private readonly List<(BlockBox Box, long ExpiresAtStep)> recentChanges = [];

    /// <summary>Creates a registry keeping each change for the given number of ordinals.</summary>
    /// <param name="lifetimeSteps">Positive retention duration in ordinals.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="lifetimeSteps"/> is less than one.</exception>
    public SmokeBlockChanges(int lifetimeSteps = 10)
    {
        // A lifetime below one would make a change expire before any step could see it.
        if (lifetimeSteps < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetimeSteps));
        }

        LifetimeSteps = lifetimeSteps;
        // The method group is converted to a delegate once here so RemoveAll does not allocate
        // every step.
        isForgotten = IsForgotten;
    }

    /// <summary>Simulation ordinals for which a remembered change is kept.</summary>
    public int LifetimeSteps { get; }

    /// <summary>Forgets changes whose retention ordinals have completed.</summary>
    public void BeginStep()
    {
        stepIndex++;
        // Removal happens after the increment, so a change added during step N with lifetime L
        // survives through step N + L - 1.
        recentChanges.RemoveAll(isForgotten);
    }

    /// <summary>Remembers a changed block region.</summary>
    /// <param name="box">Block bounds whose relationship changed.</param>
    public void Add(BlockBox box) =>
        recentChanges.Add((box, stepIndex + LifetimeSteps - 1));

    /// <summary>Whether any remembered change is near a block position.</summary>
    /// <param name="x">Block X to test.</param>
    /// <param name="y">Block Y to test.</param>
    /// <param name="z">Block Z to test.</param>
    /// <param name="horizontalMargin">Blocks outside X and Z extents included by the test.</param>
    /// <param name="verticalMargin">Blocks outside Y extents included by the test.</param>
    /// <returns><see langword="true"/> when a remembered change is nearby.</returns>
    public bool IsNear(int x, int y, int z, int horizontalMargin, int verticalMargin)
    {
        foreach ((BlockBox box, _) in recentChanges)
        {
            if (box.IsNear(x, y, z, horizontalMargin, verticalMargin))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A change is still kept on the step equal to its expiry and dropped only after it.
    /// </summary>
    private bool IsForgotten((BlockBox Box, long ExpiresAtStep) change) => change.ExpiresAtStep < stepIndex;
}
