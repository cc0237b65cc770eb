/*
 * Exposes two smoke queries to other mods as plain delegates stored under string keys in an object
 * cache, so callers need only standard delegate types to use them. Publish stores the delegates
 * and Withdraw removes them. Both queries funnel through SmokeAmountNear, which checks the calling
 * thread and the inputs before calling the supplied sphere function.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Smoke.Simulation;

namespace RealSmoke;

/// <summary>
/// Cross-mod smoke queries, published on the Vintage Story server object cache.
/// Call-only by design: another mod may request a snapshot, but RealSmoke never
/// executes untrusted callbacks during its simulation.
/// </summary>
public sealed class SmokeQueryApi
{
    /// <summary>Total smoke within a requested sphere.</summary>
    public const string SmokeAmountNearKey = "realsmoke:smokeAmountNear";

    /// <summary>True when the sphere contains at least the supplied amount.</summary>
    public const string IsSmokeNearKey = "realsmoke:isSmokeNear";

    /// <summary>
    /// Largest radius a query may cover; larger requests are clamped.
    /// </summary>
    public const double MaximumRadius = 16.0;

    /// <summary>
    /// IsSmokeNear never tests against a lower threshold than this, so a minimumAmount of 0 or -5
    /// still needs at least 1 unit of smoke.
    /// </summary>
    private const int LeastAmountThatIsSmoke = 1;
    private readonly Func<SmokeQuerySphere, int> amountInSphere;
    /// <summary>
    /// Captured at construction; every query compares the current thread against it.
    /// </summary>
    private readonly int simulationThreadId;

    public SmokeQueryApi(Func<SmokeQuerySphere, int> amountInSphere, int simulationThreadId)
    {
        this.amountInSphere = amountInSphere;
        this.simulationThreadId = simulationThreadId;
    }

    public void Publish(IDictionary<string, object> objectCache)
    {
        // These delegates are bound to this instance, so the cache keeps it reachable until
        // Withdraw removes them.
        objectCache[SmokeAmountNearKey] = new Func<double, double, double, double, int>(SmokeAmountNear);
        objectCache[IsSmokeNearKey] = new Func<double, double, double, double, int, bool>(IsSmokeNear);
    }

    public static void Withdraw(IDictionary<string, object> objectCache)
    {
        objectCache.Remove(SmokeAmountNearKey);
        objectCache.Remove(IsSmokeNearKey);
    }

    public int SmokeAmountNear(double x, double y, double z, double radius)
    {
        // Keep broadphase access deterministic without reentrancy. A Parallel
        // Tasks game tick using these keys fails fast instead of racing the
        // simulation.
        if (Environment.CurrentManagedThreadId != simulationThreadId)
        {
            throw new InvalidOperationException(
                $"{SmokeAmountNearKey} and {IsSmokeNearKey} must be called on "
                + "the server main thread, where smoke is simulated.");
        }

        // Non-finite coordinates or a negative radius yield 0 rather than an exception; a radius
        // of 40 is clamped to 16.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)
            || !double.IsFinite(radius) || radius < 0)
        {
            return 0;
        }

        return amountInSphere(new SmokeQuerySphere(
            x, y, z, Math.Min(radius, MaximumRadius)));
    }

    public bool IsSmokeNear(double x, double y, double z, double radius, int minimumAmount)
        => SmokeAmountNear(x, y, z, radius) >= Math.Max(minimumAmount, LeastAmountThatIsSmoke);
}
