/*
 * Precomputes per-step factors for parcel following: a finite, non-negative step length,
 * exponential drift and brake decays, and a transport blend that rises toward one. A 3.5 s step
 * gives about 0.63.
 */
using System;

namespace RealSmoke;

public readonly struct SphereParticleFollowStep
{
    public const int UpdateGroupCount = 4;

    internal const float TransportResponseSeconds = 3.5f;
    internal const float DriftDecaySeconds = 2.0f;
    internal const float BrakeSeconds = 0.5f;

    public readonly int UpdateGroup;
    public readonly float Seconds;
    public readonly float TransportBlend;
    public readonly float DriftDecay;
    public readonly float BrakeDecay;

    public SphereParticleFollowStep(float seconds, int updateGroup = 0)
    {
        UpdateGroup = updateGroup;
        Seconds = SphereParticleMotion.NonNegativeFinite(seconds);
        TransportBlend =
            1f - MathF.Exp(-Seconds / TransportResponseSeconds);
        DriftDecay = MathF.Exp(-Seconds / DriftDecaySeconds);
        BrakeDecay = MathF.Exp(-Seconds / BrakeSeconds);
    }
}
