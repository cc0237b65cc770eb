/*
 * Immutable value snapshot of one smoke parcel, which the parcel store copies into and out of its
 * per-field arrays. Every property is init-only, so a changed parcel is expressed as a new
 * instance passed back to the store. The last four constructor parameters default to zero or false
 * for callers that do not track them.
 */
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

public readonly struct SmokeParcelState(FastVec3d position)
{
    /// <summary>
    /// Step at which the parcel entered its current anchor.
    /// </summary>
    public long AnchoredAtStep { get; init; }

    /// <summary>
    /// Set from the primary-constructor parameter, so both constructors store the position through
    /// this initializer; the other properties start at their default values unless assigned.
    /// </summary>
    public FastVec3d Position { get; init; } = position;
    public FastVec3d Velocity { get; init; }
    public FastVec3d PreviousPosition { get; init; }

    public float Amount { get; init; }
    public float Energy { get; init; }
    public float CarbonContent { get; init; }
    public float MoistureContent { get; init; }
    public float UnburntContent { get; init; }
    public float Lifetime { get; init; }
    public float SourceBlockHeight { get; init; }
    public int HighestBlockHeightReached { get; init; }
    public bool IsOutside { get; init; }
    public bool IsSemiporous { get; init; }

    public float EnvironmentTemperature { get; init; }
    public bool HasCollided { get; init; }
    public float TimeSinceDissipation { get; init; }
    public float TimeSinceSpread { get; init; }

    /// <summary>
    /// Chains to the position-only constructor first, then assigns every other property;
    /// AnchoredAtStep has no parameter and stays 0 unless an object initializer sets it, as the
    /// store's ReadDense does.
    /// </summary>
    public SmokeParcelState(
        FastVec3d position,
        FastVec3d velocity,
        FastVec3d previousPosition,
        float amount,
        float energy,
        float carbonContent,
        float moistureContent,
        float unburntContent,
        float lifetime,
        float sourceBlockHeight,
        int highestBlockHeightReached,
        bool isOutside,
        bool isSemiporous,
        float environmentTemperature = 0f,
        bool hasCollided = false,
        float timeSinceDissipation = 0f,
        float timeSinceSpread = 0f)
        : this(position)
    {
        Velocity = velocity;
        PreviousPosition = previousPosition;
        Amount = amount;
        Energy = energy;
        CarbonContent = carbonContent;
        MoistureContent = moistureContent;
        UnburntContent = unburntContent;
        Lifetime = lifetime;
        SourceBlockHeight = sourceBlockHeight;
        HighestBlockHeightReached = highestBlockHeightReached;
        IsOutside = isOutside;
        IsSemiporous = isSemiporous;
        EnvironmentTemperature = environmentTemperature;
        HasCollided = hasCollided;
        TimeSinceDissipation = timeSinceDissipation;
        TimeSinceSpread = timeSinceSpread;
    }
}
