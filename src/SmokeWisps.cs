using System;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Util;

namespace RealSmoke;

/// <summary>
/// Pure, GL-free geometry for the wispy smoke. A wisp is a strip of quads — a "ribbon" — that the
/// shader bends and sways; this class builds the ribbon and writes each wisp's instance data.
/// </summary>
public static class SmokeWisps
{
    /// Offset x, y, z; height, width, seed and strength; four light channels: eleven floats
    /// shipped per wisp.
    public const int FloatsPerInstance = 11;
    private const int MinimumSegments = 1;
    private const int IndicesPerSegment = 6;
    private const int QuarterTurnsPerCircle = 4;
    /// The ribbon's two edges across, scaled in the shader by the wisp's width, which is its
    /// height times WidthPerHeight.
    private const float LeftEdge = -1;
    private const float RightEdge = 1;
    private const float WidthPerHeight = 0.08f;
    /// <summary>How much the ribbon widens toward its tip, handed to the shader.</summary>
    public const float WidenTowardTip = 1f;
    /// <summary>The widest either edge ever lies from the centreline, in column heights.</summary>
    public static float WidestHalfWidthPerHeight => WidthPerHeight;
    /// The tightest radius the three sway components together can bend a wisp to, in column
    /// heights.
    public static float TightestBendRadiusPerHeight
    {
        get
        {
            // One wavelength per half height gives a wavenumber of pi in column heights.
            float wavenumber = (float)Math.Tau * SwayWavelengthsAlongWisp;
            return 1 / (
                LargestSwayCurvature(SwayAmplitudePerHeight, wavenumber) +
                LargestSwayCurvature(SecondarySwayShare * SwayAmplitudePerHeight,
                    wavenumber * SecondarySwayRatio) +
                LargestSwayCurvature(SwayAmplitudePerHeight, wavenumber * DepthSwayRatio));
        }
    }
    /// <summary>
    /// Sway amplitude as a fraction of a column's height.
    /// </summary>
    public const float SwayAmplitudePerHeight = 0.12f;
    /// <summary>
    /// Sine periods along a wisp's height.
    /// </summary>
    public const float SwayWavelengthsAlongWisp = 0.5f;
    /// <summary>
    /// Second sway harmonic's share of <see cref="SwayAmplitudePerHeight"/>.
    /// </summary>
    public const float SecondarySwayShare = 0.3f;
    /// <summary>
    /// Second harmonic's wavenumber over the fundamental's.
    /// </summary>
    public const float SecondarySwayRatio = 2;
    /// <summary>
    /// Depth harmonic's wavenumber over the fundamental's.
    /// </summary>
    public const float DepthSwayRatio = 0.8f;
    /// <summary>
    /// Fraction by which a wisp's height may vary, full range downward. A line of equal-height
    /// columns read as a bench, so each wisp gets its own from the block seed.
    /// </summary>
    private const float HeightVariance = 0.35f;
    /// <summary>
    /// Fraction by which a wisp's strength may vary, downward with its seed.
    /// </summary>
    private const float StrengthVariance = 0.5f;
    /// <summary>
    /// Bearing jitter as a share of one column's angular slot.
    /// </summary>
    private const float BearingJitterShare = 0.2f;
    /// <summary>
    /// The innermost column's distance as a share of the outermost's.
    /// </summary>
    private const float InnermostSpreadShare = 0.5f;
    private const float LightChannelScale = 1f / 255f;

    // The three attributes' interleaved footprints, declared once: the renderer sets them on the
    // instance mesh, so the layout and the writer cannot drift apart.
    public static readonly int[] FloatInterleaveSizes = { 3, 4, 4 };    // offset x, y, z; height width seed strength; four light channels
    public static readonly int[] FloatInterleaveOffsets = { 0, 3 * 4, 7 * 4 };

    /// <summary>
    /// A strip of quads from one edge to the other, rising from 0 to 1 in
    /// <paramref name="segments"/> steps.
    /// </summary>
    public static MeshData BuildRibbon(int segments)
    {
        // Zero or negative segment counts still build one quad, so the mesh is never empty.
        int segmentCount = Math.Max(segments, MinimumSegments);
        // Two vertices per row, one row more than segments: 16 segments give 34 vertices.
        int vertexCount = (segmentCount + 1) * 2;
        var ribbon = new MeshData(vertexCount, segmentCount * IndicesPerSegment,
            nonUv: false, rgba: false, rgba2: false, stack: false);
        for (int step = 0; step <= segmentCount; step++) {
            float alongRibbon = step / (float)segmentCount;
            AddRibbonVertex(ribbon, LeftEdge, alongRibbon);
            AddRibbonVertex(ribbon, RightEdge, alongRibbon);
        }
        for (int segment = 0; segment < segmentCount; segment++) {
            int topLeft = segment * 2;
            // Vertices alternate left and right per row, so topLeft + 2 and + 3 are the row above;
            // two triangles fill each quad.
            ribbon.AddIndices(topLeft, topLeft + 1, topLeft + 3,
                              topLeft, topLeft + 3, topLeft + 2);
        }
        return ribbon;
    }

    /// <summary>Rotates a point in the block for the block's horizontal facing; north stays as
    /// it is.</summary>
    public static (float X, float Z) RotateToFacing(float x, float z, string facing) => facing switch
    {
        "west" => RotateQuarterTurns(x, z, 1),
        "south" => RotateQuarterTurns(x, z, 2),
        "east" => RotateQuarterTurns(x, z, 3),
        _ => (x, z)
    };

    public static (float X, float Z) RotateQuarterTurns(float x, float z, int quarterTurns)
    {
        // Wraps negative turns too: -1 becomes 3.
        int turns = ((quarterTurns % QuarterTurnsPerCircle) + QuarterTurnsPerCircle) % QuarterTurnsPerCircle;
        return turns switch
        {
            1 => (z, 1 - x),
            2 => (1 - x, 1 - z),
            3 => (1 - z, x),
            _ => (x, z)
        };
    }

    /// <summary>The number at the end of <paramref name="text"/>, or -1 when it has none.</summary>
    public static int TrailingNumber(string text)
    {
        if (string.IsNullOrEmpty(text)) return -1;
        int end = text.Length;
        while (end > 0 && char.IsAsciiDigit(text[end - 1])) end--;
        // A run too long for an int fails to parse and yields -1 like no number at all.
        return end < text.Length && int.TryParse(text.AsSpan(end), out int value) ? value : -1;
    }

    /// <summary>The value paired with the first pattern <paramref name="code"/> matches, in the order
    /// given. <paramref name="fallback"/> covers an unset code and a block that matches
    /// nothing.</summary>
    public static T FirstMatch<T>(
        (string Pattern, T Value)[] candidates, string? code, T fallback)
    {
        if (code == null) return fallback;
        foreach ((string pattern, T value) in candidates) {
            if (WildcardUtil.Match(pattern, code)) return value;
        }
        return fallback;
    }

    /// <summary>
    /// Stable across reloads and across machines (no string hashing, which is randomised on .NET);
    /// a value in [0, 1).
    /// </summary>
    public static float Seed(int blockX, int blockY, int blockZ, int wisp)
    {
        uint hash = unchecked(((uint)blockX * 0x8DA6B343u)
                            ^ ((uint)blockY * 0xD8163841u)
                            ^ ((uint)blockZ * 0xCB1AB31Fu)
                            ^ ((uint)wisp * 0x165667B1u));
        // Finalising mix, so that neighbouring blocks and wisps get unrelated seeds.
        hash = unchecked((hash ^ (hash >> 15)) * 0x2C1B3C6Du);
        hash = unchecked((hash ^ (hash >> 12)) * 0x297A2D39u);
        hash = unchecked(hash ^ (hash >> 15));
        // Keeps the top 24 bits, which a float holds exactly, so the result stays below 1.
        return (hash >> 8) * (1f / 0x01000000u);
    }

    /// <param name="rangeBlocks">Compared squared, so there is no square root per wisp per
    /// frame.</param>
    public static bool IsInRange(double dx, double dy, double dz, float rangeBlocks)
    {
        return dx * dx + dy * dy + dz * dz <= (double)rangeBlocks * rangeBlocks;
    }

    /// <param name="shape">The fire's columns, numbered from <paramref name="firstWispOrdinal"/>
    /// onward. Bearing, spread and every seed are computed here from the block and the wisp
    /// number rather than carried per column.</param>
    /// <returns>The new value of <paramref name="written"/>, advanced past the columns appended.</returns>
    public static int Write(float[] instances, int written, int capacity,
        in SmokeWispShape shape, int firstWispOrdinal, int blockX, int blockY, int blockZ,
        double eyeX, double eyeY, double eyeZ, int lightRgbs)
    {
        for (int wispAtSource = 0; wispAtSource < shape.Count && written < capacity;
            wispAtSource++, written++) {
            int wisp = firstWispOrdinal + wispAtSource;
            // Even and odd seed slots per wisp keep the two values independent.
            float source = Seed(blockX, blockY, blockZ, wisp * 2);
            float fraction = Seed(blockX, blockY, blockZ, wisp * 2 + 1);
            float bearing = Bearing(wispAtSource, shape.Count,
                Seed(blockX, blockY, blockZ, -1 - firstWispOrdinal), source);
            // Radius runs from half to the whole spread; the same fraction shortens the column, so
            // far columns are the shorter ones.
            float radius = shape.Spread * (InnermostSpreadShare + (1 - InnermostSpreadShare) * fraction);
            float height = shape.Height * (1 - HeightVariance * fraction);
            int instance = written * FloatsPerInstance;
            instances[instance] = (float)(blockX - eyeX) + shape.OriginX + radius * MathF.Cos(bearing);
            instances[instance + 1] = (float)(blockY - eyeY) + shape.OriginY;
            instances[instance + 2] = (float)(blockZ - eyeZ) + shape.OriginZ + radius * MathF.Sin(bearing);
            instances[instance + 3] = height;
            instances[instance + 4] = height * WidthPerHeight;
            instances[instance + 5] = source;
            // Strength runs from 1 down to 0.5.
            instances[instance + 6] = 1 - StrengthVariance * source;
            WriteLight(instances, instance + 7, lightRgbs);
        }
        return written;
    }

    private static float Bearing(int wisp, int wispCount, float fireTurn, float wispSeed)
    {
        float jitter = (wispSeed - 0.5f) * 2 * BearingJitterShare;
        // Wisps sit in equal slots around the circle, each moved at most a fifth of a slot, so
        // neighbours never swap places.
        return (wisp + fireTurn + jitter) / wispCount * MathF.Tau;
    }

    /// <summary>An upper bound on the curvature one sway component of this amplitude and
    /// wavenumber adds.</summary>
    private static float LargestSwayCurvature(float amplitude, float wavenumber) =>
        amplitude * (2 + 4 * wavenumber + wavenumber * wavenumber);

    private static void AddRibbonVertex(MeshData ribbon, float edge, float alongRibbon)
    {
        int offset = ribbon.VerticesCount * 3;
        ribbon.xyz[offset] = edge;
        ribbon.xyz[offset + 1] = alongRibbon;
        ribbon.xyz[offset + 2] = 0;
        ribbon.VerticesCount++;
    }

    private static void WriteLight(float[] instances, int slot, int lightRgbs)
    {
        // Each of the four light bytes, normalised to 0..1.
        for (int i = 0; i < 4; i++) {
            // Byte i goes to channel i, lowest byte first.
            instances[slot + i] = ((lightRgbs >> (i * 8)) & 0xFF) * LightChannelScale;
        }
    }
}
