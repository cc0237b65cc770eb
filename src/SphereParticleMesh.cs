/*
 * Generates the sphere mesh shared by all sphere particles, and the instance buffers that hold
 * their per-particle data. BuildParticle makes the twelve icosahedron directions, finds the twenty
 * faces by edge length and orients them outward. It then subdivides them the requested number of
 * times, appending new directions to the same list, so triangle indices always point into it.
 * Assemble turns the directions into vertices at radius 0.5 with spherical texture coordinates.
 * CreateInstanceBuffer and AttachInstanceBuffers allocate zeroed float, byte and flag arrays per
 * pool slot; the latter also sets the interleaved, instanced layout.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Builds the mesh every sphere particle of one <see cref="SphereParticleSystem"/>
/// is drawn from, and the per-instance buffers its particles are written into.
/// </summary>
/// <remarks>
/// An <b>icosphere</b>, not a UV sphere: triangles spread almost evenly over the
/// surface instead of crowding into the poles.
/// </remarks>
public static class SphereParticleMesh
{
    /// <summary>
    /// The radius every vertex of the mesh lies at.
    /// </summary>
    public const float UnitRadius = 0.5f;

    /// <summary>
    /// Every vertex gets this same color value, with all bits set.
    /// </summary>
    const int WhiteVertexColor = unchecked((int)0xFFFFFFFF);
    /// <summary>
    /// About 1.618, the ratio of a golden rectangle's long side to its short side.
    /// </summary>
    static readonly float GoldenRatio = (1f + MathF.Sqrt(5f)) / 2f;
    const int CornersPerTriangle = 3;

    /// <summary>
    /// Builds one particle's mesh: an icosahedron's twenty faces, each split into four by
    /// the midpoints of its own edges, <paramref name="subdivisions"/> times over.
    /// </summary>
    /// <remarks>
    /// Every direction ends on the unit sphere, so the surface stays round.
    /// <paramref name="subdivisions"/> of zero is the bare icosahedron.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="subdivisions"/> is negative.
    /// </exception>
    public static MeshData BuildParticle(int subdivisions)
    {
        if (subdivisions < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(subdivisions), subdivisions,
                "a particle cannot be coarser than the icosahedron it is subdivided from");
        }
        // n passes give 20 × 4^n faces on 10 × 4^n + 2 vertices, e.g. two passes give 320 faces on
        // 162 vertices.
        var directions = IcosahedronDirections();
        var triangles = IcosahedronTriangles(directions);
        for (int pass = 0; pass < subdivisions; pass++)
        {
            // SubdivideOnce appends midpoints to directions in place, so this same list must reach
            // Assemble.
            triangles = SubdivideOnce(directions, triangles);
        }
        return Assemble(directions, triangles);
    }

    /// <summary>
    /// The mesh <paramref name="directions"/> and <paramref name="triangles"/> describe:
    /// each direction at <see cref="UnitRadius"/>, with its azimuth and inclination as
    /// texture coordinates.
    /// </summary>
    static MeshData Assemble(List<Vec3f> directions, List<int> triangles)
    {
        // The capacities are exact: one vertex per direction and one index per triangle corner.
        var meshData = new MeshData(directions.Count, triangles.Count,
            false, true, true, false);
        foreach (var direction in directions)
        {
            meshData.AddVertex(
                direction.X * UnitRadius,
                direction.Y * UnitRadius,
                direction.Z * UnitRadius,
                Azimuth(direction),
                Inclination(direction),
                WhiteVertexColor);
        }
        // Indices are copied three to a face, in the winding that AddOutwardFacing and
        // SubdivideOnce chose.
        foreach (int corner in triangles)
        {
            meshData.AddIndex(corner);
        }
        return meshData;
    }

    /// <summary>
    /// The vertex's angle around the Y axis, [0, 1] over a full turn.
    /// </summary>
    static float Azimuth(Vec3f direction)
    {
        // Atan2 gives -π to π; dividing by 2π and adding 0.5 maps that to 0-1, e.g. +X gives 0.5
        // and -X gives 0 or 1.
        return MathF.Atan2(direction.Z, direction.X) / (2 * MathF.PI) + 0.5f;
    }

    /// <summary>
    /// How far from the mesh's +Y pole this vertex is, [0, 1].
    /// </summary>
    static float Inclination(Vec3f direction)
    {
        // Clamped because a normalized Y can land a hair past ±1, where Acos returns NaN. +Y gives
        // 0 and -Y gives 1.
        return MathF.Acos(Math.Clamp(direction.Y, -1f, 1f)) / MathF.PI;
    }

    static List<Vec3f> IcosahedronDirections()
    {
        // Three mutually perpendicular golden rectangles, each standing on a different
        // plane.
        var directions = new List<Vec3f>();
        // Two signs times two sides times three placements give twelve vertices: the cyclic
        // permutations of (±1, ±φ, 0), normalized.
        foreach (int sign in new[] { -1, 1 })
        {
            foreach (int side in new[] { -1, 1 })
            {
                directions.Add(Normalized(side, sign * GoldenRatio, 0));
                directions.Add(Normalized(0, side, sign * GoldenRatio));
                directions.Add(Normalized(sign * GoldenRatio, 0, side));
            }
        }
        return directions;
    }

    /// <summary>
    /// Every triangle whose three vertices are pairwise neighbours: the icosahedron's
    /// twenty faces, each wound counter-clockwise viewed from outside.
    /// </summary>
    static List<int> IcosahedronTriangles(List<Vec3f> directions)
    {
        var triangles = new List<int>();
        // On an icosahedron the next-closest pair lies φ times an edge apart, so a 1% slack cannot
        // admit a non-edge.
        float shortestEdge = ShortestSeparation(directions);
        for (int first = 0; first < directions.Count; first++)
        {
            // Ordering first < second < third visits each triple once, so each of the twenty faces
            // is added exactly once, out of at most 220 triples.
            for (int second = first + 1; second < directions.Count; second++)
            {
                if (!Adjacent(directions, first, second, shortestEdge))
                {
                    continue;
                }
                for (int third = second + 1; third < directions.Count; third++)
                {
                    if (Adjacent(directions, first, third, shortestEdge)
                        && Adjacent(directions, second, third, shortestEdge))
                    {
                        AddOutwardFacing(triangles, directions, first, second, third);
                    }
                }
            }
        }
        return triangles;
    }

    /// <summary>
    /// The distance between the two closest of all <paramref name="directions"/>: the
    /// icosahedron's edge length.
    /// </summary>
    static float ShortestSeparation(List<Vec3f> directions)
    {
        float shortest = float.MaxValue;
        for (int first = 0; first < directions.Count; first++)
        {
            for (int second = first + 1; second < directions.Count; second++)
            {
                shortest = MathF.Min(shortest, (directions[second] - directions[first]).Length());
            }
        }
        return shortest;
    }

    /// <summary>
    /// True when <paramref name="first"/> and <paramref name="second"/> are at the
    /// <paramref name="edgeLength"/> apart -- the 1% is slack for the directions' own
    /// float arithmetic.
    /// </summary>
    static bool Adjacent(List<Vec3f> directions, int first, int second, float edgeLength)
    {
        // Plain lengths are compared, matching how shortestEdge was measured.
        return (directions[second] - directions[first]).Length() <= edgeLength * 1.01f;
    }

    /// <summary>
    /// Records <paramref name="first"/>, <paramref name="second"/> and
    /// <paramref name="third"/> so their face's own winding is counter-clockwise when
    /// viewed from outside the sphere, whichever order the triangles' three vertices
    /// were found in.
    /// </summary>
    static void AddOutwardFacing(List<int> triangles, List<Vec3f> directions,
        int first, int second, int third)
    {
        var a = directions[first];
        var b = directions[second];
        var c = directions[third];
        // (b - a) x (c - a) points the way the face's own front faces -- counter-clockwise
        // when viewed along the cross -- and a point on the unit sphere points the same way
        // from its own center that a viewer outside it sees the face from.
        bool outward = (b - a).Cross(c - a).Dot(a + b + c) > 0;
        // The first index stays first, and swapping the other two reverses the winding when the
        // found order faced inward.
        triangles.Add(first);
        triangles.Add(outward ? second : third);
        triangles.Add(outward ? third : second);
    }

    /// <summary>
    /// Splits every face of <paramref name="triangles"/> into four by its own edges'
    /// midpoints, pushed back out onto the unit sphere.
    /// </summary>
    /// <remarks>
    /// Midpoints are shared between the faces of one pass that meet at an edge.
    /// </remarks>
    static List<int> SubdivideOnce(List<Vec3f> directions, List<int> triangles)
    {
        // A fresh table per pass: its keys are index pairs of this pass's faces, so midpoints are
        // shared within a pass only.
        var midpoints = new Dictionary<(int, int), int>();
        var refined = new List<int>(triangles.Count * 4);
        for (int corner = 0; corner < triangles.Count; corner += CornersPerTriangle)
        {
            int a = triangles[corner];
            int b = triangles[corner + 1];
            int c = triangles[corner + 2];
            int ab = Midpoint(directions, midpoints, a, b);
            int bc = Midpoint(directions, midpoints, b, c);
            int ca = Midpoint(directions, midpoints, c, a);
            // Three corner triangles and the middle one, each listed in the parent's rotational
            // order, so the outward winding carries over to all four.
            refined.AddRange(new[] { a, ab, ca });
            refined.AddRange(new[] { b, bc, ab });
            refined.AddRange(new[] { c, ca, bc });
            refined.AddRange(new[] { ab, bc, ca });
        }
        return refined;
    }

    /// <summary>
    /// The vertex between <paramref name="from"/> and <paramref name="to"/>, created on
    /// the unit sphere once and reused by every face sharing this edge.
    /// </summary>
    static int Midpoint(List<Vec3f> directions, Dictionary<(int, int), int> midpoints,
        int from, int to)
    {
        // Ordering the pair lets both faces on an edge, which walk it in opposite directions, find
        // the same key; without it each edge would get two coincident vertices.
        var edge = from < to ? (from, to) : (to, from);
        if (midpoints.TryGetValue(edge, out int existing))
        {
            return existing;
        }
        // Two adjacent unit vectors sum to a nonzero vector along their midpoint, so normalizing
        // the sum lands it on the sphere between them.
        var midpoint = directions[from] + directions[to];
        directions.Add(Normalized(midpoint.X, midpoint.Y, midpoint.Z));
        midpoints[edge] = directions.Count - 1;
        return midpoints[edge];
    }

    /// <summary>
    /// Needs a nonzero vector, since the length is a divisor; every caller here passes one.
    /// </summary>
    static Vec3f Normalized(float x, float y, float z)
    {
        float length = MathF.Sqrt(x * x + y * y + z * z);
        return new Vec3f(x / length, y / length, z / length);
    }

    /// <summary>
    /// A column's per-instance buffer data, sized for <paramref name="poolSize"/>
    /// particles and zeroed.
    /// </summary>
    public static MeshData CreateInstanceBuffer(int poolSize)
    {
        // All arrays start zeroed; Flags gets one int per particle and is read per instance.
        return new MeshData(true)
        {
            CustomFloats = InstanceFloats(poolSize),
            CustomBytes = InstanceBytes(poolSize),
            Flags = new int[poolSize],
            FlagsInstanced = true,
        };
    }

    /// <summary>
    /// Attaches a column's per-instance float and byte buffers, sized for
    /// <paramref name="poolSize"/> particles, to <paramref name="sphere"/>.
    /// </summary>
    public static void AttachInstanceBuffers(MeshData sphere, int poolSize)
    {
        // The floats are interleaved per instance with a stride of FloatsPerInstance × 4 bytes,
        // using SphereParticle's sizes and offsets, and are marked instanced and not static.
        var instanceOffsets = InstanceFloats(poolSize);
        instanceOffsets.Instanced = true;
        instanceOffsets.StaticDraw = false;
        instanceOffsets.InterleaveSizes = SphereParticle.FloatInterleaveSizes;
        instanceOffsets.InterleaveStride = SphereParticle.FloatsPerInstance * sizeof(float);
        instanceOffsets.InterleaveOffsets = SphereParticle.FloatInterleaveOffsets;
        sphere.CustomFloats = instanceOffsets;

        var instanceLook = InstanceBytes(poolSize);
        // The bytes are converted to normalized floats, so 0-255 arrive as 0-1, with a stride of
        // BytesPerInstance.
        instanceLook.Conversion = DataConversion.NormalizedFloat;
        instanceLook.Instanced = true;
        instanceLook.StaticDraw = false;
        instanceLook.InterleaveSizes = SphereParticle.ByteInterleaveSizes;
        instanceLook.InterleaveStride = SphereParticle.BytesPerInstance;
        instanceLook.InterleaveOffsets = SphereParticle.ByteInterleaveOffsets;
        sphere.CustomBytes = instanceLook;

        sphere.Flags = new int[poolSize];
        sphere.FlagsInstanced = true;
    }

    static CustomMeshDataPartFloat InstanceFloats(int poolSize)
    {
        // Count is the full length, so every slot counts as data from the start; a pool of zero
        // gives empty arrays.
        int length = poolSize * SphereParticle.FloatsPerInstance;
        return new CustomMeshDataPartFloat
        {
            Values = new float[length],
            Count = length,
        };
    }

    static CustomMeshDataPartByte InstanceBytes(int poolSize)
    {
        int length = poolSize * SphereParticle.BytesPerInstance;
        return new CustomMeshDataPartByte
        {
            Values = new byte[length],
            Count = length,
        };
    }
}
