/*
 * Feeds the shared wisp-source tracker from blocks that have wicks instead of block entities.
 * Initialize reads the wick list, the count variant, the turn flag and the height from the
 * behaviour's JSON. OnLoaded keeps the client API, which stays null on the server. Each client
 * particle tick looks up the tracker once and caches it, keys the block by its position, and
 * refreshes that source. When the refresh reports false, the tick adds a new source, and
 * WickShapesAt builds its wick shapes from the block's variant and position.
 */
using RealSmoke.Smoke.Simulation;

using System;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Gives a wick-lit block the same wisps a candle puts out – one per wick, the wick count taken
/// from the block's <c>wickCountVariant</c>, the wick coordinates scaled from voxels to blocks.
/// On each client particle tick the block refreshes its source in the shared tracker; it counts
/// as always lit.
///
/// The bunch-o-candles block keeps its own particle tick, so a Harmony postfix
/// (<see cref="BlockBunchOCandles_Patch"/>) forwards that tick to this behaviour.
/// </summary>
public class BlockBehaviorSmokeWisps : BlockBehavior
{
    /// <summary>The voxels the wick coordinates are authored in (one block = 16 voxels).</summary>
    const float VoxelsPerBlock = 16f;

    /// <summary>Fallback wisp height, in blocks.</summary>
    const float DefaultHeight = 0.45f;

    /// <summary>One wisp per wick.</summary>
    const int WispsPerWick = 1;

    /// <summary>No horizontal spread: each wisp rises straight from its wick.</summary>
    const float WickSpread = 0f;

    /// <summary>
    /// A block turned by its position rotates about the y axis in quarter turns – one of this many.
    /// </summary>
    const int WickRotationCount = 4;

    /// <summary>
    /// Null outside the client, because OnLoaded assigns it with an as-cast; the tick reads it with
    /// a null-conditional.
    /// </summary>
    ICoreClientAPI capi;

    /// <summary>The block's wicks, in voxel coordinates – one smoke column each.</summary>
    float[][] wicksInVoxels = Array.Empty<float[]>();

    /// <summary>How many wicks a block displays is the trailing number of this type variant; null for all of them.</summary>
    string wickCountVariant;

    /// <summary>
    /// Whether the block's wicks are rotated about the y axis by a quarter-turn count hashed from its position.
    /// </summary>
    bool turnsWithPosition;

    /// <summary>
    /// The wisp height in blocks, from the JSON "height" entry or DefaultHeight.
    /// </summary>
    float height;
    /// <summary>
    /// Looked up lazily on the first tick and then reused; it stays null and is retried on each
    /// tick while the mod system or its wisps are absent.
    /// </summary>
    SmokeWispSightings sourceTracker;

    public BlockBehaviorSmokeWisps(Block block) : base(block) { }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);

        // With no "wicks" entry the list is empty, so WickShapesAt returns no shapes.
        wicksInVoxels = properties["wicks"].AsObject<float[][]>(Array.Empty<float[]>());
        wickCountVariant = properties["wickCountVariant"].AsString();
        turnsWithPosition = properties["turnsWithPosition"].AsBool();

        height = properties["height"].AsFloat(DefaultHeight);
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        capi = api as ICoreClientAPI;
    }

    public override bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, ref EnumHandling handling)
    {
        // Claiming the tick means the block always gets client particle ticks, even though it has
        // no particles of its own.
        handling = EnumHandling.Handled;
        return true;
    }

    public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        sourceTracker ??= capi?.ModLoader.GetModSystem<SphereParticleSystem>(true)?.Wisps?.Sightings;
        if (sourceTracker is null) return;

        // The key is built from the position, so a block ticked again refreshes its existing entry
        // rather than adding a second one.
        long key = SmokeWispSightings.KeyFor(pos.X, pos.InternalY, pos.Z);
        long now = Environment.TickCount64;
        // Only when Refresh returns false is a new source built, so the shapes and position copy
        // are made once per entry and not on every tick.
        if (!sourceTracker.Refresh(key, block.BlockId, now)) sourceTracker.Add(key, block.BlockId, now, new SmokeWispSource(
            pos.Copy(), AlwaysLit, WickShapesAt(pos)));  // a block always draws its fire, so its wisps always rise
    }

    /// <summary>The block's wicks in block coordinates – as many as the count variant names (or all
    /// of them), turned by the position's quarter turns where the block turns with its position.</summary>
    private SmokeWispShape[] WickShapesAt(BlockPos pos)
    {
        // For example, a count variant value ending in 3 gives three wicks.
        int wickCount = wickCountVariant is null
            ? wicksInVoxels.Length
            : SmokeWisps.TrailingNumber(block.Variant[wickCountVariant]);

        // A position hash in 0..3, so each placed block keeps the same turn on every tick.
        int quarterTurns = turnsWithPosition ? GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, WickRotationCount) : 0;

        // The clamp keeps the count inside the authored list: a variant naming 5 wicks with only 3
        // listed gives 3 shapes, and a negative count gives none.
        var shapes = new SmokeWispShape[Math.Clamp(wickCount, 0, wicksInVoxels.Length)];
        for (int i = 0; i < shapes.Length; i++)
        {
            // Each entry is read as x, y, z in voxels; (8, 10, 4) becomes (0.5, 0.625, 0.25)
            // blocks before the turn.
            float[] offsetInVoxels = wicksInVoxels[i];
            (float turnedX, float turnedZ) = BlockVariantPoints.RotateQuarterTurns(
                offsetInVoxels[0] / VoxelsPerBlock, offsetInVoxels[2] / VoxelsPerBlock, quarterTurns);
            shapes[i] = SmokeWispShape.Create(WispsPerWick, height, WickSpread,
                turnedX, offsetInVoxels[1] / VoxelsPerBlock, turnedZ);
        }
        return shapes;
    }

    /// <summary>
    /// A single shared delegate, so every source this behaviour adds tests as lit.
    /// </summary>
    static readonly Func<bool> AlwaysLit = () => true;
}
