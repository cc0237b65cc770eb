namespace RealSmoke;

/// <summary>
/// Recovers the near and far clipping planes from a projection matrix.
/// </summary>
public static class SphereParticleDepth {
    /// <summary>Near plane before any frame has supplied a projection matrix.</summary>
    public const float FallbackNearPlane = 0.3f;
    /// <summary>Far plane before any frame has supplied a projection matrix.</summary>
    public const float FallbackFarPlane = 1500f;

    // A symmetric perspective matrix carries the frustum in the scale and offset of its depth row: z_ndc =
    // scale - offset / z_eye, so near = offset / (scale - 1) and far = offset / (scale + 1) exactly.
    private const int DepthScaleIndex = 10;
    /// <summary>
    /// Indices are column-major: 10 is row 2, column 2, and 14 is row 2, column 3.
    /// </summary>
    private const int DepthOffsetIndex = 14;
    internal const int Matrix4Length = 16;

    /// <summary>
    /// The near plane of the given projection matrix, or the fallback when it cannot be recovered.
    /// </summary>
    public static float NearPlane(float[] projectionMatrix)
        => PlaneAt(projectionMatrix, scaleShift: -1f, FallbackNearPlane);

    public static float FarPlane(float[] projectionMatrix)
        => PlaneAt(projectionMatrix, scaleShift: +1f, FallbackFarPlane);

    private static float PlaneAt(float[] projectionMatrix, float scaleShift, float fallback) {
        if (projectionMatrix is null || projectionMatrix.Length < Matrix4Length) {
            return fallback;
        }
        float scale = projectionMatrix[DepthScaleIndex];
        float offset = projectionMatrix[DepthOffsetIndex];
        float denominator = scale + scaleShift;
        // Guards against a scale of exactly ±1, which would divide by zero.
        if (denominator == 0f) {
            return fallback;
        }
        float plane = offset / denominator;
        // A negative, zero or infinite plane means the matrix is not a usable perspective matrix.
        return float.IsFinite(plane) && plane > 0f ? plane : fallback;
    }
}
