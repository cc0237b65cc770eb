/*
 * Computes how a smoke parcel's velocity changes over one substep, and sorts buoyancy into rising,
 * sinking or neutral. ApplyForces adds buoyant lift, a seeded random walk, drag relative to the
 * wind and optional settling damping, in that order, and writes the result back through the ref
 * velocity. ApplyDensityPush is a separate call that nudges the same velocity away from crowded
 * neighbor cells. Non-finite inputs and deltas are replaced with zero before they enter any sum
 * here.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>
    /// Pure smoke motion forces. GasUtils supplies only the drag step; density, exhale,
    /// turbulence, spread, and expansion pressure remain RealSmoke-owned replacements.
    /// </summary>
    public static class SmokeMotion
    {
        /// <summary>Legacy smoke-over-air particle drag coefficient.</summary>
        private const float SmokeDragCoefficient = 0.2f;

        /// <summary>Ambient-sign velocity units accelerated per buoyancy unit and second.</summary>
        private const float BuoyancyAccelerationScale = 0.005f;

        /// <summary>World speed units per second for each unit of VS wind strength.</summary>
        public const double AirSpeedPerWindStrength = 1.6;

        /// <summary>Push velocity per excess amount-unit and second.</summary>
        private const double DensityPushPerAmount = 0.004;

        /// <summary>A parcel "fills" its cell once its amount exceeds this value.</summary>
        private const float FullCellAmount = 124.99999f;

        /// <summary>Settling dampens motion; linear decay with this rate per second.</summary>
        private const double SettlingDampingPerSecond = 2.0;

        /// <summary>Seeded random walk: random value acts as a displacement impulse times this scale.</summary>
        private const double RandomWalkScale = 2.0;

        /// <summary>Buoyancy below this magnitude counts as neither rising nor sinking.</summary>
        private const float NeutralBuoyancy = 3f;

        /// <summary>
        /// One physics substep. Returns nothing. Velocities are in blocks per second, displacement
        /// is velocity times the caller's delta. <paramref name="randomX"/>/<paramref name="randomY"/>/<paramref name="randomZ"/>
        /// are values in [0, 1] from the caller's seeded generator.
        /// </summary>
        public static void ApplyForces(
            float deltaTime,
            float environmentTemperature,
            float amount,
            float energy,
            double windX,
            double windZ,
            double randomX,
            double randomY,
            double randomZ,
            bool isSettling,
            ref double velocityX,
            ref double velocityY,
            ref double velocityZ)
        {
            // Each component is read through FiniteComponent, so a NaN or infinite incoming
            // velocity restarts from zero on that axis.
            double vx = FiniteComponent(velocityX);
            double vy = FiniteComponent(velocityY);
            double vz = FiniteComponent(velocityZ);
            // A negative, zero or non-finite delta becomes zero, which makes the buoyancy and
            // random-walk terms vanish and the settling damping factor exactly 1.
            float dt = SafeDeltaTime(deltaTime);

            float buoyancy = SmokeThermodynamics.Buoyancy(amount, energy, environmentTemperature);
            // Example: buoyancy 10 over dt 0.1 adds 10 × 0.005 × 0.1 = 0.005 to the vertical
            // velocity, and negative buoyancy pulls down the same way.
            vy += buoyancy * BuoyancyAccelerationScale * dt;

            // Each random value is centered on 0.5, so 0.5 adds nothing, while 1.0 with dt 0.1
            // adds (1.0 − 0.5) × 0.1 × 2 = 0.1.
            vx += RandomDisplacement(randomX, dt);
            vy += RandomDisplacement(randomY, dt);
            vz += RandomDisplacement(randomZ, dt);

            // Wind is turned into a horizontal air speed, so strength 1 becomes 1.6 blocks per
            // second.
            double airX = FiniteComponent(windX) * AirSpeedPerWindStrength;
            double airZ = FiniteComponent(windZ) * AirSpeedPerWindStrength;
            // Drag acts on horizontal velocity relative to the moving air, and the air speed is
            // added back afterwards, so horizontal drag pulls a parcel toward the wind speed
            // rather than toward rest. Vertical speed is dragged as it is, because the air here
            // has no vertical component.
            double relativeX = vx - airX;
            double relativeZ = vz - airZ;
            GasUtils.ApplyDrag(ref relativeX, ref vy, ref relativeZ, SmokeDragCoefficient, dt);
            vx = relativeX + airX;
            vz = relativeZ + airZ;

            if (isSettling)
            {
                // The factor is clamped at zero: dt 0.1 keeps 80% of the velocity, and any dt of
                // 0.5 or more stops the parcel outright.
                double damping = Math.Max(0.0, 1.0 - SettlingDampingPerSecond * dt);
                vx *= damping;
                vy *= damping;
                vz *= damping;
            }

            velocityX = vx;
            velocityY = vy;
            velocityZ = vz;
        }

        /// <summary>Classifies buoyancy behavior for broad spatial regions.</summary>
        public static int BuoyancySign(float buoyancy)
        {
            // Example: 2.5 and NaN give 0, 4 gives 1, and −3 gives −1, because the neutral band
            // does not include its edge.
            return float.IsFinite(buoyancy) && Math.Abs(buoyancy) >= NeutralBuoyancy
                ? Math.Sign(buoyancy)
                : 0;
        }

        /// <summary>
        /// Smoke in neighboring cells pushes this parcel away from them. Closed faces report
        /// this cell's own excess vertically and its own amount horizontally.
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
            float dt = SafeDeltaTime(deltaTime);
            // Only the amount above a full cell counts as excess: 130 gives about 5.00001, and
            // anything at or below 124.99999 gives zero.
            float ownExcess = Math.Max(0.0f, ownCellAmount - FullCellAmount);

            // Faces past the end of a short span are skipped, so fewer than six amounts push only
            // on the faces given.
            for (int faceIndex = 0; faceIndex < SmokeCellFaces.FaceCount && faceIndex < neighborAmountsByFace.Length; faceIndex++)
            {
                Vec3i offset = BlockFacing.ALLFACES[faceIndex].Normali;
                // Open faces read the neighbor's amount. A closed vertical face pushes with this
                // cell's own excess and a closed horizontal face with its whole own amount, so two
                // closed opposite faces with equal values cancel.
                float neighborAmount = (openFaceBits & (1 << faceIndex)) != 0
                    ? neighborAmountsByFace[faceIndex]
                    : offset.Y != 0 ? ownExcess : ownCellAmount;
                if (!float.IsFinite(neighborAmount)) continue;

                // The push points away from the face: a neighbor amount of 50 behind the +X face
                // with dt 0.1 gives −50 × 0.004 × 0.1 = −0.02 on X.
                double push = -neighborAmount * DensityPushPerAmount * dt;
                velocityX = FiniteComponent(velocityX) + offset.X * push;
                velocityY = FiniteComponent(velocityY) + offset.Y * push;
                velocityZ = FiniteComponent(velocityZ) + offset.Z * push;
            }
        }

        private static float SafeDeltaTime(float deltaTime)
        {
            return float.IsFinite(deltaTime) && deltaTime > 0.0f ? deltaTime : 0.0f;
        }

        private static double RandomDisplacement(double randomValue, float deltaTime)
        {
            if (!double.IsFinite(randomValue)) return 0.0;
            return (randomValue - 0.5) * deltaTime * RandomWalkScale;
        }

        private static double FiniteComponent(double value)
        {
            return double.IsFinite(value) ? value : 0.0;
        }
    }
}
