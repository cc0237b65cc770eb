/*
 * Holds one smoke parcel's full state as an immutable value. SmokeParcelStore hands parcels out in
 * this form through TryGet and takes them back through TryCreate and TrySet, while it keeps each
 * field in its own array.
 */
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;
/// <summary>
/// Every property is init-only, so changing a parcel means building a modified copy, for example
/// with a with-expression, and writing it back through the store.
/// </summary>
public readonly struct SmokeParcelState
{
    public FastVec3d Position
    {
        get;
        init;
    }

    public FastVec3d Velocity
    {
        get;
        init;
    }

    public FastVec3d PreviousPosition
    {
        get;
        init;
    }

    public float Amount
    {
        get;
        init;
    }

    public float Energy
    {
        get;
        init;
    }

    public float CarbonContent
    {
        get;
        init;
    }

    public float MoistureContent
    {
        get;
        init;
    }

    public float UnburntContent
    {
        get;
        init;
    }

    public float Lifetime
    {
        get;
        init;
    }

    public float SourceBlockHeight
    {
        get;
        init;
    }

    public int HighestBlockHeightReached
    {
        get;
        init;
    }

    public bool IsOutside
    {
        get;
        init;
    }

    public bool IsSemiporous
    {
        get;
        init;
    }

    public float EnvironmentTemperature
    {
        get;
        init;
    }

    public bool HasCollided
    {
        get;
        init;
    }

    public float TimeSinceDissipation
    {
        get;
        init;
    }

    public float TimeSinceSpread
    {
        get;
        init;
    }

    /// <summary>
    /// The store copies this value into its array in TryCreate and TrySet. On creation the store
    /// then replaces it with long.MinValue, so a value given to TryCreate does not survive.
    /// </summary>
    public long AnchoredAtStep
    {
        get;
        init;
    }

    public byte WindShelteredSteps
    {
        get;
        init;
    }

    /// <summary>
    /// Position-only constructor: every other numeric field starts at zero and both flags start at
    /// false.
    /// </summary>
    public SmokeParcelState(FastVec3d position)
        : this(position, default, default, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0, isOutside: false, isSemiporous: false)
    {
    }

    /// <summary>
    /// AnchoredAtStep and WindShelteredSteps are not parameters. They start at zero and are set
    /// through an object initializer, as the store's ReadDense does.
    /// </summary>
    public SmokeParcelState(FastVec3d position, FastVec3d velocity, FastVec3d previousPosition, float amount, float energy, float carbonContent, float moistureContent, float unburntContent, float lifetime, float sourceBlockHeight, int highestBlockHeightReached, bool isOutside, bool isSemiporous, float environmentTemperature = 0f, bool hasCollided = false, float timeSinceDissipation = 0f, float timeSinceSpread = 0f)
    {
        AnchoredAtStep = 0L;
        WindShelteredSteps = 0;
        Position = position;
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
