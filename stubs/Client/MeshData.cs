// Stand-in for the game's client mesh types (Vintage Story is not available here): vertex data, custom parts and uploaded meshes.
namespace Vintagestory.API.Client;

public enum DataConversion { Float, NormalizedFloat }

/// <summary>Extra per-vertex or per-instance data, interleaved as the sizes, offsets and stride say.</summary>
public abstract class CustomMeshDataPart<T>
{
    public T[] Values = Array.Empty<T>();
    public int Count;
    public bool Instanced;
    public bool StaticDraw = true;
    public int[]? InterleaveSizes;
    public int[]? InterleaveOffsets;
    public int InterleaveStride;
}

public class CustomMeshDataPartFloat : CustomMeshDataPart<float> { }

public class CustomMeshDataPartByte : CustomMeshDataPart<byte>
{
    public DataConversion Conversion = DataConversion.Float;
}

/// <summary>Vertices (xyz, uv, rgba, normals, flags), indices and custom parts.</summary>
public class MeshData
{
    public float[] xyz = Array.Empty<float>();
    public float[]? Uv;
    public byte[]? Rgba;
    public int[]? Normals;
    public int[] Flags = null!;
    public bool FlagsInstanced;
    public int[] Indices = Array.Empty<int>();
    public int VerticesCount;
    public int IndicesCount;
    public CustomMeshDataPartFloat CustomFloats = null!;
    public CustomMeshDataPartByte CustomBytes = null!;

    /// <summary>An empty mesh that only carries custom parts (instance buffers).</summary>
    public MeshData(bool instanced) { }

    /// <summary>xyz and indices at the capacities; uv unless <paramref name="nonUv"/>; rgba when
    /// <paramref name="rgba"/> or <paramref name="rgba2"/>; <paramref name="stack"/> adds flags.</summary>
    public MeshData(int capacityVertices, int capacityIndices, bool nonUv = false, bool rgba = true, bool rgba2 = false, bool stack = false)
    {
        xyz = new float[capacityVertices * 3];
        Indices = new int[capacityIndices];
        if (!nonUv) Uv = new float[capacityVertices * 2];
        if (rgba || rgba2) Rgba = new byte[capacityVertices * 4];
        if (stack) Flags = new int[capacityVertices];
    }

    public void AddVertex(float x, float y, float z, float u, float v, int color)
    {
        int n = VerticesCount;
        if (xyz.Length < (n + 1) * 3) Array.Resize(ref xyz, (n + 1) * 6);
        if (Uv == null || Uv.Length < (n + 1) * 2) Array.Resize(ref Uv, (n + 1) * 4);
        if (Rgba == null || Rgba.Length < (n + 1) * 4) Array.Resize(ref Rgba, (n + 1) * 8);
        xyz[n * 3] = x; xyz[n * 3 + 1] = y; xyz[n * 3 + 2] = z;
        Uv[n * 2] = u; Uv[n * 2 + 1] = v;
        BitConverter.TryWriteBytes(Rgba.AsSpan(n * 4, 4), color);
        VerticesCount++;
    }

    public void AddIndex(int index)
    {
        if (Indices.Length <= IndicesCount) Array.Resize(ref Indices, Math.Max(6, IndicesCount * 2));
        Indices[IndicesCount++] = index;
    }

    public void AddIndices(params int[] indices)
    {
        foreach (int index in indices) AddIndex(index);
    }
}

/// <summary>An uploaded mesh: the data as uploaded and the last update.</summary>
public class MeshRef : IDisposable
{
    public MeshData Data { get; }
    public MeshData? LastUpdate { get; internal set; }

    public MeshRef(MeshData data) => Data = data;

    public void Dispose() { }
}

public static class QuadMeshUtil
{
    /// <summary>A quad in the XY plane from (x, y, z), width dw and height dh, facing +Z.</summary>
    public static MeshData GetCustomQuadModelData(float x, float y, float z, float dw, float dh)
    {
        var quad = new MeshData(4, 6) { Normals = new int[4] };
        quad.AddVertex(x, y, z, 0, 0, -1);
        quad.AddVertex(x + dw, y, z, 1, 0, -1);
        quad.AddVertex(x + dw, y + dh, z, 1, 1, -1);
        quad.AddVertex(x, y + dh, z, 0, 1, -1);
        quad.AddIndices(0, 1, 2, 0, 2, 3);
        return quad;
    }
}
