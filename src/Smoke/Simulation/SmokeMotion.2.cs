using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Every input is sanitised, so a non-finite velocity component, step length or random value
/// contributes zero rather than spreading NaN through later steps.
/// </summary>
public static class SmokeMotion
{
    private const float SmokeDragCoefficient = 0.20f;
    private const float BuoyancyAccelerationScale = 0.005f;
    private const float WindImpulseScale = 0.5f;
    private const double DensityPushPerAmount = 0.004;
    // Dead band around zero buoyancy inside which the buoyancy sign is neutral.
    private const float NeutralBuoyancy = 3f;

    public static void ApplyNonWindForces(
        float deltaTime,
        float environmentTemperature,
        float amount,
        float energy,
        double randomX,
        double randomY,
        double randomZ,
        ref double velocityX,
        ref double velocityY,
        ref double velocityZ)
    {
        // Non-finite components restart at zero before forces are added.
        var velocityXValue = FiniteComponent(velocityX);
        var velocityYValue = FiniteComponent(velocityY);
        var velocityZValue = FiniteComponent(velocityZ);

        var safeDeltaTime = SafeDeltaTime(deltaTime);
        var buoyancy = SmokeThermodynamics.Buoyancy(amount, energy, environmentTemperature);
        // Buoyancy acts only on the vertical axis; with amount 64 and buoyancy 10, a 0.1 s step
        // adds 10 * 0.005 * 0.1 = 0.005.
        velocityYValue += buoyancy * BuoyancyAccelerationScale * safeDeltaTime;
        // Random values are expected in [0, 1]; 0.5 maps to no displacement.
        velocityXValue += RandomDisplacement(randomX, safeDeltaTime);
        velocityYValue += RandomDisplacement(randomY, safeDeltaTime);
        velocityZValue += RandomDisplacement(randomZ, safeDeltaTime);

        // Drag is applied after every force, so it also damps this step's buoyancy and jitter.
        GasUtils.ApplyDrag(
            ref velocityXValue,
            ref velocityYValue,
            ref velocityZValue,
            SmokeDragCoefficient,
            safeDeltaTime);

        velocityX = velocityXValue;
        velocityY = velocityYValue;
        velocityZ = velocityZValue;
    }

    /// <summary>
    /// 1 rising, -1 falling, 0 neutrally buoyant. Neutral is a band, not a point, and NaN is neutral.
    /// </summary>
    public static int BuoyancySign(float buoyancy)
    {
        // The band is exclusive: a buoyancy of exactly 3 or -3 already counts as rising or
        // falling.
        return !float.IsFinite(buoyancy) || Math.Abs(buoyancy) < NeutralBuoyancy ? 0 : Math.Sign(buoyancy);
    }

    /// <summary>
    /// Pressure from the amounts either side. An open face pushes with its neighbor's amount; a closed
    /// horizontal face pushes with the parcel's own cell amount, and a closed vertical face is skipped.
    /// </summary>
    public static void ApplyDensityPush(
        float deltaTime,
        ReadOnlySpan<float> neighborAmountsByFace,
        int openFaceBits,
        float ownCellAmount,
        ref double velocityX,
        ref double velocityY,
        ref double velocityZ)
    {
        var safeDeltaTime = SafeDeltaTime(deltaTime);
        // The bound on the span length lets callers pass fewer than six amounts; the missing faces
        // push nothing.
        for (var faceIndex = 0; faceIndex < 6 && faceIndex < neighborAmountsByFace.Length; faceIndex++)
        {
            var face = BlockFacing.ALLFACES[faceIndex].Normali;
            var open = (openFaceBits & (1 << faceIndex)) != 0;
            // A closed vertical face gives no push, so vertical pressure never comes from the
            // parcel's own cell.
            if (!open && face.Y != 0) continue;

            var neighborAmount = open ? neighborAmountsByFace[faceIndex] : ownCellAmount;
            if (!float.IsFinite(neighborAmount)) continue;

            // The push points away from the face, so denser neighbours drive the parcel the other
            // way; an amount of 10 over a 0.1 s step gives 0.004.
            var push = -neighborAmount * DensityPushPerAmount * safeDeltaTime;
            velocityX = FiniteComponent(velocityX) + face.X * push;
            velocityY = FiniteComponent(velocityY) + face.Y * push;
            velocityZ = FiniteComponent(velocityZ) + face.Z * push;
        }
    }

    public static void ApplyWind(float deltaTime, double windX, double windZ, ref double velocityX, ref double velocityZ)
    {
        var safeDeltaTime = SafeDeltaTime(deltaTime);
        // Wind only moves the horizontal axes; a wind of 2 over a 0.1 s step adds 0.1.
        velocityX = FiniteComponent(velocityX) + FiniteComponent(windX) * safeDeltaTime * WindImpulseScale;
        velocityZ = FiniteComponent(velocityZ) + FiniteComponent(windZ) * safeDeltaTime * WindImpulseScale;
    }

    private static float SafeDeltaTime(float deltaTime)
    {
        // A negative, zero or non-finite step becomes zero, which turns every force into a no-op.
        return float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;
    }

    /// <summary>
    /// A random displacement centred on zero, scaled by the step's duration; a non-finite random
    /// value contributes nothing.
    /// </summary>
    private static double RandomDisplacement(double randomValue, float deltaTime) =>
        !double.IsFinite(randomValue) ? 0d : (randomValue - 0.5d) * deltaTime;

    private static double FiniteComponent(double value)
    {
        return !double.IsFinite(value) ? 0d : value;
    }
}
