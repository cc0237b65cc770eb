/*
 * Answers whether a candidate sphere would push a block neighbourhood past a volume limit. Clear
 * must run before each round of Add or AddLive calls, or the last round's volumes carry over.
 * AddLive weights each live sphere by its remaining fade and opacity. IsCrowded then sums the
 * candidate's own volume and the 27 cells around it against 14 stacked layers per cell.
 * CountedRadius gives spawners one lifetime-averaged radius to pass in.
 */
using System;

namespace RealSmoke;

// Counts every live sphere into a hashed 3D grid keyed by integer world-block coordinates. The key
// comes from the block coordinates alone, so colocated or nested spheres share one cell. The table
// never grows: the fixed 2^18-entry bound caps memory, and a key that collides with another cell
// merges their volumes.
public sealed class SphereParticleCrowding
{
    public const float MaximumStackedLayers = 14f;
    public const float SmallestCountedRadius = 0.5f;

    private const int NeighborhoodReach = 1;
    private const int NeighborhoodWidth = 2 * NeighborhoodReach + 1;
    private const float NeighborhoodVolume = NeighborhoodWidth * NeighborhoodWidth * NeighborhoodWidth;
    private const int CellTableBits = 18;
    private const int CellTableSize = 1 << CellTableBits;
    private const int CellKeyBits = 21;
    private const long CellKeyMask = (1L << CellKeyBits) - 1;
    private const ulong MixMultiplierA = 0xBF58476D1CE4E5B9UL;
    private const ulong MixMultiplierB = 0x94D049BB133111EBUL;

    /// <summary>
    /// Zero marks an empty slot; Add relies on this to record each slot only once in filledSlots.
    /// </summary>
    private readonly float[] particleVolumeByCell = new float[CellTableSize];
    private readonly int[] filledSlots = new int[CellTableSize];
    private int filledSlotCount;

    // Every update drops the whole grid first. One cheap pass over the slots actually filled last
    // frame, instead of clearing the table itself.
    public void Clear()
    {
        for (var index = 0; index < filledSlotCount; index++)
        {
            particleVolumeByCell[filledSlots[index]] = 0f;
        }

        filledSlotCount = 0;
    }

    public void Add(double x, double y, double z, float radius, float presence = 1f)
    {
        // The negated test also rejects NaN presence, and presence above 1 counts as 1.
        if (!IsValid(x, y, z, radius) || !(presence > 0f)) return;
        var slot = CellSlot(Cell(x), Cell(y), Cell(z));
        // Only the first volume since Clear records the slot, so filledSlotCount never exceeds the
        // table size.
        if (particleVolumeByCell[slot] == 0f) filledSlots[filledSlotCount++] = slot;
        particleVolumeByCell[slot] += CountedVolume(radius) * Math.Min(presence, 1f);
    }

    public void AddLive(
        double x,
        double y,
        double z,
        float countedRadius,
        float ageFraction,
        float opacityMultiplier)
    {
        Add(
            x,
            y,
            z,
            countedRadius,
            SphereParticleMotion.FadeOutRemaining(ageFraction) *
            SphereParticleMotion.UnitShare(opacityMultiplier));
    }

    public bool IsCrowded(double x, double y, double z, float countedRadius)
    {
        // A non-finite position or a negative or NaN radius reports crowded.
        if (!IsValid(x, y, z, countedRadius)) return true;
        var cellX = Cell(x);
        var cellY = Cell(y);
        var cellZ = Cell(z);
        // Starts from the candidate's own volume, so the candidate counts against the limit along
        // with its neighbours.
        var stackedVolume = CountedVolume(countedRadius);
        for (var deltaX = -NeighborhoodReach; deltaX <= NeighborhoodReach; deltaX++)
        {
            for (var deltaY = -NeighborhoodReach; deltaY <= NeighborhoodReach; deltaY++)
            {
                for (var deltaZ = -NeighborhoodReach; deltaZ <= NeighborhoodReach; deltaZ++)
                {
                    stackedVolume += particleVolumeByCell[
                        CellSlot(cellX + deltaX, cellY + deltaY, cellZ + deltaZ)];
                }
            }
        }

        // The limit is 27 × 14 = 378. Ninety radius-1 neighbours make a radius-1 candidate crowded
        // (91 × about 4.19 ≈ 381), while 89 do not (≈ 377).
        return stackedVolume > NeighborhoodVolume * MaximumStackedLayers;
    }

    // Radius whose volume equals the sphere's volume averaged over its life, with growth capped at
    // a radius of two blocks.
    public static float CountedRadius(float startRadius, float growthRate, float lifeSeconds)
    {
        var initialRadius = SphereParticleMotion.RadiusAt(startRadius, 0f, 0f);
        var linearRate = float.IsNaN(growthRate) ? 0f : Math.Max(growthRate, 0f);
        // Zero, negative or NaN growth, or a life that is not positive, keeps the initial radius.
        if (linearRate == 0d || !(lifeSeconds > 0f)) return initialRadius;
        if (double.IsPositiveInfinity(linearRate) || float.IsPositiveInfinity(lifeSeconds))
        {
            return SphereParticleMotion.MaximumRadius;
        }

        const double cappedRadius = SphereParticleMotion.MaximumRadius;
        // The time at which linear growth reaches the cap of 2, or the whole life if it never
        // does.
        var growingSeconds = Math.Min(lifeSeconds, (cappedRadius - initialRadius) / linearRate);
        // This is the integral of r³ over the growing phase, where r = r0 + k·t. With r0 0.5, k
        // 0.5 and life 2: growth runs all 2 s, the integral is (1.5⁴ − 0.5⁴) / 2 = 2.5, and the
        // cube root of 2.5 / 2 is about 1.08.
        var growthAreaIntegral =
            (Math.Pow(initialRadius + linearRate * growingSeconds, 4) -
             Math.Pow(initialRadius, 4)) /
            (4d * linearRate);
        // The capped phase adds 2³ for each remaining second of life.
        var saturatedAreaIntegral = cappedRadius * cappedRadius * cappedRadius * (lifeSeconds - growingSeconds);
        return (float)Math.Clamp(
            Math.Cbrt((growthAreaIntegral + saturatedAreaIntegral) / lifeSeconds),
            initialRadius,
            cappedRadius);
    }

    private static bool IsValid(double x, double y, double z, float radius)
    {
        return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z) &&
               float.IsFinite(radius) && radius >= 0f;
    }

    private static float CountedVolume(float radius)
    {
        // Radii below 0.5 count as 0.5, so tiny spheres still register; volume grows with the cube
        // of the radius.
        var countedRadius = Math.Max(radius, SmallestCountedRadius);
        return 4.18879020479f * countedRadius * countedRadius * countedRadius;
    }

    private static int Cell(double coordinate)
    {
        return (int)Math.Floor(coordinate);
    }

    // Packs the three cells into 21-bit fields, mixes them and keeps the top 18 bits. Mixing decorrelates
    // neighbouring cells, so two walls whose cells differ by one do not crowd each other into the
    // same bucket. Infinite positions are rejected at every entry point above, so Floor stays finite.
    private static int CellSlot(int cellX, int cellY, int cellZ)
    {
        // Masking to 21 bits wraps coordinates, so cells 2²¹ apart share a key.
        var key = (cellX & CellKeyMask) |
                  ((cellY & CellKeyMask) << CellKeyBits) |
                  ((cellZ & CellKeyMask) << 2 * CellKeyBits);
        var mixed = ((long)key ^ ((long)key >>> 30)) * unchecked((long)MixMultiplierA);
        mixed = (mixed ^ (mixed >>> 27)) * unchecked((long)MixMultiplierB);
        // The unsigned shift by 46 leaves 18 bits, so the slot always lies in [0, 2¹⁸).
        return unchecked((int)((mixed ^ (mixed >>> 31)) >>> 64 - CellTableBits));
    }
}
