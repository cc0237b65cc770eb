/*
 * Recovers the near and far clip distances from a 16-float perspective matrix. It falls back to
 * fixed planes when the matrix is null or short, or when it yields a zero divisor or a
 * non-positive or non-finite distance.
 */
namespace RealSmoke;

public static class SphereParticleDepth
{
    // Standard camera plane constants, used when the projection carries no decodable depth state.
    public const float FallbackNearPlane = 0.3f;
    public const float FallbackFarPlane = 1500f;

    private const int DepthScaleIndex = 10;
    private const int DepthOffsetIndex = 14;
    internal const int Matrix4Length = 16;

    public static float NearPlane(float[] projectionMatrix)
    {
        return PlaneAt(projectionMatrix, -1f, FallbackNearPlane);
    }

    public static float FarPlane(float[] projectionMatrix)
    {
        return PlaneAt(projectionMatrix, 1f, FallbackFarPlane);
    }

    private static float PlaneAt(float[] projectionMatrix, float scaleShift, float fallback)
    {
        if (projectionMatrix == null || projectionMatrix.Length < Matrix4Length) return fallback;
        var scale = projectionMatrix[DepthScaleIndex];
        var shiftedScale = scale + scaleShift;
        if (shiftedScale == 0f) return fallback;
        // Near is m[14] / (m[10] − 1) and far is m[14] / (m[10] + 1). With near 1 and far 3, m[10]
        // is −2 and m[14] is −3, giving 1 and 3.
        var plane = projectionMatrix[DepthOffsetIndex] / shiftedScale;
        return float.IsFinite(plane) && plane > 0f ? plane : fallback;
    }
}
