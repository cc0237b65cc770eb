namespace RealSmoke;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;

/// <summary>
/// Makes smoke wisps rise from the wicks of a block that is always lit, such as candles and torches.
/// Each wick's position is given in voxels in the behavior's <c>wicks</c> property.
/// </summary>
public class BlockBehaviorSmokeWisps(Block block) : BlockBehavior(block)
{
    /// <summary>Block-model voxels per block.</summary>
    private const float VoxelsPerBlock = 16f;

    /// <summary>Default wisp height in blocks.</summary>
    private const float DefaultHeight = 0.45f;

    /// <summary>One wisp per wick.</summary>
    private const int WispsPerWick = 1;

    /// <summary>Wicks have no spread.</summary>
    private const float WickSpread = 0f;

    /// <summary>The number of quarter-turns a block can be rotated by.</summary>
    private const int WickRotationCount = 4;

    /// <summary>
    /// The variant whose trailing number gives how many wicks are lit; <c>null</c> to use all of them.
    /// </summary>
    private string? wickCountVariant;

    /// <summary>Whether the wicks turn by a rotation derived from the block's position.</summary>
    private bool turnsWithPosition;

    private float height;
    private ICoreClientAPI? capi;

    /// <summary>Every sighted wick, shared through the particle system's wisp renderer.</summary>
    private SmokeWispSightings? sightings;

    /// <summary>This block's wick positions in voxels — x, y and z.</summary>
    private float[][] wicksInVoxels = [];

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);

        // Each wick is an [x, y, z] triple in voxels; WickShapesAt reads indexes 0 to 2, so every
        // entry needs three values.
        this.wicksInVoxels = properties["wicks"].AsObject(System.Array.Empty<float[]>());
        this.wickCountVariant = properties["wickCountVariant"].AsString();
        this.turnsWithPosition = properties["turnsWithPosition"].AsBool(false);
        // The height in blocks a wisp rises to, 0.45 when the property is absent.
        this.height = properties["height"].AsFloat(DefaultHeight);
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        this.capi = api as ICoreClientAPI;
    }

    /// <summary>The block always takes client particle ticks.</summary>
    public override bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, ref EnumHandling handling)
    {
        handling = EnumHandling.Handled;
        return true;
    }

    /// <summary>Refreshes this block's sighting, or adds it with its wick shapes.</summary>
    public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        // Looked up on the first tick and then kept; while the particle system or its wisp
        // renderer is absent it stays null, is tried again next tick, and no wisps are drawn.
        this.sightings ??= (this.capi as ICoreAPI)?.ModLoader.GetModSystem<SphereParticleSystem>(true)?.Wisps?.Sightings;
        if (this.sightings is null) return;

        // The key uses InternalY, so it names this block's cell the same way on every tick.
        long key = SmokeWispSightings.KeyFor(pos.X, pos.InternalY, pos.Z);
        long now = System.Environment.TickCount64;
        // Once Refresh accepts the key, the tick ends here, and the shapes are built only when a
        // sighting is added.
        if (this.sightings.Refresh(key, this.block.BlockId, now)) return;

        // The block is treated as always lit.
        this.sightings.Add(key, this.block.BlockId, now, new SmokeWispSource(pos.Copy(), AlwaysLit, WickShapesAt(pos)));
    }

    /// <summary>
    /// The shapes of this block's lit wicks at <paramref name="pos"/>, turned by a position-derived number of
    /// quarter-turns when <see cref="turnsWithPosition"/> is set.
    /// </summary>
    private SmokeWispShape[] WickShapesAt(BlockPos pos)
    {
        // With a count variant, its value's trailing number sets how many wicks are lit, counted
        // from the start of the wick list.
        int wickCount = this.wickCountVariant is null
            ? this.wicksInVoxels.Length
            : SmokeWisps.TrailingNumber(this.block.Variant[this.wickCountVariant]);

        // A rotation derived from the position, the same for a block every time.
        int quarterTurns = this.turnsWithPosition ? GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, WickRotationCount) : 0;

        // The count is clamped to the listed wicks: 5 with 3 wicks listed gives 3, and a negative
        // count gives none.
        var shapes = new SmokeWispShape[System.Math.Clamp(wickCount, 0, this.wicksInVoxels.Length)];
        for (int i = 0; i < shapes.Length; i++)
        {
            // Voxels become block fractions by dividing by 16: voxel 8 sits at 0.5 of a block.
            float[] wick = this.wicksInVoxels[i];
            (float x, float z) = SmokeWisps.RotateQuarterTurns(wick[0] / VoxelsPerBlock, wick[2] / VoxelsPerBlock, quarterTurns);

            shapes[i] = SmokeWispShape.Create(
                WispsPerWick,
                this.height, WickSpread,
                x, wick[1] / VoxelsPerBlock, z);
        }

        return shapes;
    }

    /// <summary>The wicks of this block are always lit.</summary>
    private static readonly System.Func<bool> AlwaysLit = () => true;
}
