// Stand-in for the game's client particles (Vintage Story is not available here): particle motion with block collision, and a spawn recorder.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

/// <summary>A particle the mod simulates and packs into instance buffers itself.</summary>
public abstract class ParticleBase
{
    public Vec3d Position = new();
    public Vec3f Velocity = new();
    public bool Alive;
    public float LifeLength;
    public float SecondsAlive;
    public float accum;
    public byte tickCount;
    public int lightrgbs;
    public byte ColorRed, ColorGreen, ColorBlue, ColorAlpha;
    public int VertexFlags;
    /// <summary>Share of its speed a particle keeps, reversed, on a blocked axis.</summary>
    public float Bounciness;
    /// <summary>Last step's displacement and how far the frame is into the next step, for drawing.</summary>
    public float prevPosDeltaX, prevPosDeltaY, prevPosDeltaZ;
    public float prevPosAdvance;
    protected Vec3f motion = new();
    /// <summary>The axes the last move collided on: X = 1, Y = 2, Z = 4.</summary>
    protected int flags;

    public abstract void TickNow(float dt, float physicsdt, ICoreClientAPI api, ParticlePhysics physicsSim);

    public abstract void UpdateBuffers(MeshData buffer, Vec3d cameraPos, ref int posPosition, ref int rgbaPosition, ref int flagPosition);

    /// <summary>Moves by Velocity × dt, stopped by the blocks' particle collision boxes; a blocked
    /// axis keeps Bounciness of its velocity, reversed. <paramref name="height"/> is the particle's size.</summary>
    protected void updatePositionWithCollision(float dt, ICoreClientAPI api, ParticlePhysics physicsSim, float height)
    {
        motion.Set(Velocity.X * dt, Velocity.Y * dt, Velocity.Z * dt);
        flags = physicsSim.UpdateMotion(Position, motion, height);
        Position.Set(Position.X + motion.X, Position.Y + motion.Y, Position.Z + motion.Z);
        if ((flags & 1) != 0) Velocity.X *= -Bounciness;
        if ((flags & 2) != 0) Velocity.Y *= -Bounciness;
        if ((flags & 4) != 0) Velocity.Z *= -Bounciness;
    }
}

/// <summary>Sweeps a particle's cube through the blocks' particle collision boxes.</summary>
public class ParticlePhysics
{
    static readonly int[] AxisOrder = { 1, 0, 2 };
    public IBlockAccessor BlockAccess;
    readonly BlockPos probe = new(0);
    /// <summary>Boxes near the move, six world coordinates each: x1 y1 z1 x2 y2 z2.</summary>
    readonly List<double> boxes = new();

    public ParticlePhysics(IBlockAccessor blockAccess) => BlockAccess = blockAccess;

    /// <summary>Clips <paramref name="motion"/> in place (Y, then X, then Z) for a cube of edge
    /// <paramref name="size"/> centred at <paramref name="pos"/>; returns the collided axes
    /// (X = 1, Y = 2, Z = 4), 0 when the move was free.</summary>
    public int UpdateMotion(Vec3d pos, Vec3f motion, float size)
    {
        double half = size / 2;
        Span<double> box = stackalloc double[] { pos.X - half, pos.Y - half, pos.Z - half, pos.X + half, pos.Y + half, pos.Z + half };
        Span<double> move = stackalloc double[] { motion.X, motion.Y, motion.Z };
        CollectBoxes(box, move);
        int collided = 0;
        foreach (int axis in AxisOrder)
        {
            double allowed = move[axis];
            for (int i = 0; i < boxes.Count; i += 6) allowed = Clip(axis, box, allowed, i);
            if (allowed != move[axis]) collided |= 1 << axis;
            move[axis] = allowed;
            box[axis] += allowed;
            box[axis + 3] += allowed;
        }
        motion.Set((float)move[0], (float)move[1], (float)move[2]);
        return collided;
    }

    void CollectBoxes(Span<double> box, Span<double> move)
    {
        boxes.Clear();
        int x1 = (int)Math.Floor(box[0] + Math.Min(0, move[0])), x2 = (int)Math.Floor(box[3] + Math.Max(0, move[0]));
        // One block lower too: boxes taller than a block (fences) reach up from below.
        int y1 = (int)Math.Floor(box[1] + Math.Min(0, move[1])) - 1, y2 = (int)Math.Floor(box[4] + Math.Max(0, move[1]));
        int z1 = (int)Math.Floor(box[2] + Math.Min(0, move[2])), z2 = (int)Math.Floor(box[5] + Math.Max(0, move[2]));
        for (int x = x1; x <= x2; x++)
            for (int y = y1; y <= y2; y++)
                for (int z = z1; z <= z2; z++)
                {
                    Cuboidf[]? found = BlockAccess.GetBlock(probe.Set(x, y, z))?.GetParticleCollisionBoxes(BlockAccess, probe);
                    if (found == null) continue;
                    foreach (Cuboidf c in found)
                    {
                        boxes.Add(x + c.X1); boxes.Add(y + c.Y1); boxes.Add(z + c.Z1);
                        boxes.Add(x + c.X2); boxes.Add(y + c.Y2); boxes.Add(z + c.Z2);
                    }
                }
    }

    /// <summary>The part of <paramref name="move"/> along <paramref name="axis"/> the box at
    /// <paramref name="i"/> lets through; boxes already overlapped do not block.</summary>
    double Clip(int axis, Span<double> box, double move, int i)
    {
        for (int other = 0; other < 3; other++)
        {
            if (other != axis && (box[other + 3] <= boxes[i + other] || box[other] >= boxes[i + other + 3])) return move;
        }
        if (move > 0 && box[axis + 3] <= boxes[i + axis]) return Math.Min(move, boxes[i + axis] - box[axis + 3]);
        if (move < 0 && box[axis] >= boxes[i + axis + 3]) return Math.Max(move, boxes[i + axis + 3] - box[axis]);
        return move;
    }
}

public interface IAsyncParticleManager
{
    int Spawn(IParticlePropertiesProvider particleProperties);
}

/// <summary>
/// The game's particle manager, recording only: counts the particles spawned (the rounded
/// quantity, at least 0) in all and by source, the source being a name the caller gives or the
/// properties' type name. World.SpawnParticles and async particle ticks both record here.
/// </summary>
public sealed class ParticleRecorder : IAsyncParticleManager
{
    readonly object gate = new();
    readonly Dictionary<string, int> bySource = new();

    public int Spawn(IParticlePropertiesProvider particleProperties) => Record(particleProperties);

    public int Record(IParticlePropertiesProvider properties, string? source = null)
    {
        int count = Math.Max(0, (int)Math.Round(properties.Quantity));
        source ??= properties.GetType().Name;
        lock (gate) bySource[source] = bySource.GetValueOrDefault(source) + count;
        return count;
    }

    public int CountOf(string source)
    {
        lock (gate) return bySource.GetValueOrDefault(source);
    }

    public Dictionary<string, int> BySource()
    {
        lock (gate) return new(bySource);
    }

    public void Clear()
    {
        lock (gate) bySource.Clear();
    }
}
