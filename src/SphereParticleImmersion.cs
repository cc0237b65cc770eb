/*
 * Measures, each frame, how deep the camera stands inside a column's smoke particles, and which
 * nearby particles should lose their silhouettes. CameraPosition recovers the eye from the view
 * matrix. Measure walks the instance float and byte buffers and turns each particle's distance
 * into radii. It adds the eye's depth inside opaque spheres to the fog amount it returns, and
 * offers every visible particle within two radii to a FadedParticles set. That set keeps up to 32
 * spheres, with tints and hidden shares, in flat arrays; it replaces the faintest when full and is
 * cleared at the start of each Measure call.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Keeps a camera inside a smoke particle readable as fog, while letting a
/// particle the camera merely brushes keep its own silhouette. Both questions are
/// settled here, in render units the pass gives it, so the policy that draws a
/// particle is the policy that measures the camera standing in one.
/// </summary>
public static class SphereParticleImmersion
{
    /// <summary>
    /// The distance, in a particle's own radii, under which the silhouette is
    /// entirely hidden. The eye reaches the sphere at <c>1</c>, so hiding it from
    /// <c>1.25</c> out leaves it gone before the eye enters it.
    /// </summary>
    public const float InvisibleWithinRadii = 1.25f;

    /// <summary>
    /// The distance beyond which the silhouette is not changed at all, so a
    /// particle at a distance keeps its own shape. The band between the two is
    /// where a passing particle's silhouette fades out.
    /// </summary>
    public const float FullyVisibleBeyondRadii = 2f;

    /// <summary>
    /// The smallest radius a distance is divided by, so a zero radius never is.
    /// </summary>
    const float SmallestDivisibleRadius = 0.0001f;

    /// <summary>The eye sits inside the sphere closer than this, in radii.</summary>
    const float EyeInsideWithinRadii = 1f;
    /// <summary>
    /// A column-major 4×4 matrix: the basis columns start at 0, 4 and 8 and the translation at 12.
    /// </summary>
    const int ViewMatrixLength = 16;
    const int RightColumn = 0;
    const int UpColumn = 4;
    const int ForwardColumn = 8;
    const int TranslationColumn = 12;
    /// <summary>
    /// Each faded particle takes four floats in Spheres (x, y, z, radius) and four in Tints (three
    /// channels, hidden share).
    /// </summary>
    public const int FadedParticleCapacity = 32;
    public const int FloatsPerFadedParticle = 4;

    /// <summary>The tint's offset within an instance's bytes.</summary>
    public const int ColorByteOffset = 4;
    /// <summary>
    /// The highlight color's offset within an instance's bytes, four past the tint.
    /// </summary>
    public const int HighlightByteOffset = 8;

    /// <summary>
    /// The camera's position in world space, from the view matrix the client
    /// renders the frame with: the position whose own view-space translation is
    /// zero, i.e. the negated back-projection of that translation through the
    /// view's rotation.
    /// </summary>
    public static Vec3f CameraPosition(float[]? viewMatrix, Vec3f? output = null)
    {
        // Writes into output when one is given, so one vector can serve every frame. A null or
        // short matrix yields the origin.
        output ??= new Vec3f();
        if (viewMatrix == null || viewMatrix.Length < ViewMatrixLength)
        {
            return output.Set(0f, 0f, 0f);
        }
        // For a rigid view the translation is minus the rotated eye, so the eye is minus the
        // translation dotted with each basis column.
        float x = viewMatrix[TranslationColumn];
        float y = viewMatrix[TranslationColumn + 1];
        float z = viewMatrix[TranslationColumn + 2];
        return output.Set(
            -ProjectedOnColumn(viewMatrix, RightColumn, x, y, z),
            -ProjectedOnColumn(viewMatrix, UpColumn, x, y, z),
            -ProjectedOnColumn(viewMatrix, ForwardColumn, x, y, z));
    }

    /// <summary>
    /// How far the eye is inside the column's live particles, in radii weighted
    /// by each particle's opacity, while offering every particle close enough to
    /// have its silhouette hidden to <paramref name="faded"/>.
    /// </summary>
    public static float Measure(float[]? instanceFloats, byte[]? instanceBytes, int instanceCount,
        Vec3f camera, FadedParticles faded)
    {
        // Cleared first so that faded holds only this call's particles.
        faded.Count = 0;
        float inside = 0f;
        // The count is cut to what both buffers hold, so reads never pass either one.
        int measurable = MeasurableInstances(instanceFloats, instanceBytes, instanceCount);
        for (int i = 0; i < measurable; i++)
        {
            int slot = i * SphereParticle.FloatsPerInstance;
            // E.g. an eye 0.5 radii from a center with full alpha adds 0.5 to inside. At 1.5 radii
            // it adds nothing, but the particle is offered with a hidden share of about 0.74.
            float distance = DistanceInRadii(instanceFloats!, slot, camera);
            if (distance >= FullyVisibleBeyondRadii)
            {
                continue;
            }
            int color = i * SphereParticle.BytesPerInstance + ColorByteOffset;
            // The fourth tint byte is the alpha. Scaled to 0-1, it weights both the fog and the
            // hiding, and a transparent particle is skipped.
            float alphaShare = instanceBytes![color + 3] / 255f;
            if (alphaShare <= 0f)
            {
                continue;
            }
            if (distance < EyeInsideWithinRadii)
            {
                inside += (EyeInsideWithinRadii - distance) * alphaShare;
            }
            faded.Offer(instanceFloats!, slot, instanceBytes!, color,
                SilhouetteHidden(distance) * alphaShare);
        }
        return inside;
    }

    /// <summary>
    /// How much of a particle's silhouette the camera needs hidden at this
    /// distance, in radii: nothing once it is
    /// <see cref="FullyVisibleBeyondRadii"/> off and all of it once it is
    /// <see cref="InvisibleWithinRadii"/> off, by a smooth step between the two.
    /// </summary>
    static float SilhouetteHidden(float ratio)
    {
        // A smooth step: t is 0 at 1.25 radii and 1 at 2 radii, so the result falls from 1 (fully
        // hidden) to 0 and stays flat outside that band.
        float t = Math.Clamp(
            (ratio - InvisibleWithinRadii) / (FullyVisibleBeyondRadii - InvisibleWithinRadii),
            0f, 1f);
        return 1f - t * t * (3f - 2f * t);
    }

    /// <summary>
    /// The dot product of (x, y, z) with the first three floats of one matrix column.
    /// </summary>
    static float ProjectedOnColumn(float[] viewMatrix, int column, float x, float y, float z)
    {
        return viewMatrix[column] * x + viewMatrix[column + 1] * y + viewMatrix[column + 2] * z;
    }

    /// <summary>
    /// A negative instanceCount makes this negative too, which leaves Measure's loop empty.
    /// </summary>
    static int MeasurableInstances(float[]? instanceFloats, byte[]? instanceBytes, int instanceCount)
    {
        if (instanceFloats == null || instanceBytes == null)
        {
            return 0;
        }
        return Math.Min(instanceCount, Math.Min(
            instanceFloats.Length / SphereParticle.FloatsPerInstance,
            instanceBytes.Length / SphereParticle.BytesPerInstance));
    }

    static float DistanceInRadii(float[] instanceFloats, int slot, Vec3f camera)
    {
        float dx = instanceFloats[slot] - camera.X;
        float dy = instanceFloats[slot + 1] - camera.Y;
        float dz = instanceFloats[slot + 2] - camera.Z;
        // The fourth instance float is halved to a radius and kept off zero.
        float radius = Math.Max(instanceFloats[slot + 3] * 0.5f, SmallestDivisibleRadius);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz) / radius;
    }

    /// <summary>
    /// The spheres of the column's live particles whose silhouettes the camera
    /// needs hidden, and the tint each joins the scene with: its body color mixed
    /// towards its highlight by the highlight's alpha share.
    ///
    /// Holds at most <see cref="FadedParticleCapacity"/> of them; once full, a
    /// new particle replaces the faintest one if it needs more hiding than that.
    /// </summary>
    public sealed class FadedParticles
    {
        /// <summary>
        /// The number of current entries in Spheres and Tints; slots past it keep stale values.
        /// </summary>
        public int Count { get; internal set; }

        internal void Offer(float[] instanceFloats, int slot, byte[] instanceBytes,
            int color, float hiddenShare)
        {
            // Written as not-greater-than so that NaN is refused along with zero and negatives.
            if (!(hiddenShare > 0f))
            {
                return;
            }
            // Below capacity the new entry is appended at Count. At capacity it takes the slot
            // with the smallest hidden share, and only if its own share is strictly larger.
            int target = Count < FadedParticleCapacity ? Count : FaintestParticle();
            int offset = target * FloatsPerFadedParticle;
            if (target == Count)
            {
                Count++;
            }
            else if (!(hiddenShare > Tints[offset + 3]))
            {
                return;
            }
            Spheres[offset] = instanceFloats[slot];
            Spheres[offset + 1] = instanceFloats[slot + 1];
            Spheres[offset + 2] = instanceFloats[slot + 2];
            Spheres[offset + 3] = Math.Max(instanceFloats[slot + 3] * 0.5f,
                SmallestDivisibleRadius);
            // The highlight bytes sit four after the tint bytes; their alpha sets how far the tint
            // mixes towards the highlight.
            int highlight = color + HighlightByteOffset - ColorByteOffset;
            float mixShare = instanceBytes[highlight + 3] / 255f;
            // Channels are read in reverse byte order: the byte at color + 2 fills Tints[offset],
            // and the byte at color fills Tints[offset + 2].
            Tints[offset] = BlendedChannel(instanceBytes[color + 2], instanceBytes[highlight + 2], mixShare);
            Tints[offset + 1] = BlendedChannel(instanceBytes[color + 1], instanceBytes[highlight + 1], mixShare);
            Tints[offset + 2] = BlendedChannel(instanceBytes[color], instanceBytes[highlight], mixShare);
            Tints[offset + 3] = hiddenShare;
        }

        static float BlendedChannel(byte body, byte highlight, float highlightShare)
        {
            // E.g. body 100, highlight 200 and share 0.5 give 150 / 255.
            return (body + (highlight - body) * highlightShare) / 255f;
        }

        /// <summary>
        /// A linear scan of the hidden shares; a tie keeps the lower slot.
        /// </summary>
        int FaintestParticle()
        {
            int faintest = 0;
            for (int particle = 1; particle < Count; particle++)
            {
                if (Tints[particle * FloatsPerFadedParticle + 3]
                    < Tints[faintest * FloatsPerFadedParticle + 3])
                {
                    faintest = particle;
                }
            }
            return faintest;
        }

        /// <summary>
        /// Sized for full capacity and reused between calls; only the first Count entries are
        /// current.
        /// </summary>
        public readonly float[] Spheres = new float[FadedParticleCapacity * FloatsPerFadedParticle];
        public readonly float[] Tints = new float[FadedParticleCapacity * FloatsPerFadedParticle];
    }
}
