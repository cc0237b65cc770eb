// Stand-in for the game's API (Vintage Story is not available here): collectibles, items, blocks and block behaviours.
#nullable disable
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

/// <summary>What blocks and items share: code, attributes, held and ground transforms, behaviours.</summary>
public abstract class CollectibleObject
{
    public AssetLocation Code = null!;
    public JsonObject Attributes;
    public ModelTransform TpHandTransform;
    public ModelTransform TpOffHandTransform;
    public ModelTransform GroundTransform;
    public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

    public abstract int Id { get; }

    public T GetBehavior<T>() where T : CollectibleBehavior
    {
        foreach (var behavior in CollectibleBehaviors)
            if (behavior is T match) return match;
        return null;
    }

    /// <summary>Called on each side once every type is loaded.</summary>
    public virtual void OnLoaded(ICoreAPI api)
    {
        foreach (var behavior in CollectibleBehaviors) behavior.OnLoaded(api);
    }

    public override string ToString() => Code?.ToString() ?? GetType().Name;
}

public class Item : CollectibleObject
{
    public int ItemId;
    public CompositeShape Shape;
    public override int Id => ItemId;
}

public abstract class CollectibleBehavior
{
    protected CollectibleBehavior(CollectibleObject collObj) { }
    public virtual void Initialize(JsonObject properties) { }
    public virtual void OnLoaded(ICoreAPI api) { }
}

public abstract class BlockBehavior : CollectibleBehavior
{
    public Block block;
    protected BlockBehavior(Block block) : base(block) { this.block = block; }

    public virtual bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, ref EnumHandling handling)
    {
        handling = EnumHandling.PassThrough;
        return false;
    }

    public virtual void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking) { }
}

/// <summary>A block entity behaviour named by a block type, with its JSON properties.</summary>
public class BlockEntityBehaviorType
{
    public string Name = "";
    public JsonObject properties = null!;
}

/// <summary>Index lookups that answer null for a missing key.</summary>
public class RelaxedReadOnlyDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull
{
    public new TValue this[TKey key]
    {
        get => TryGetValue(key, out var value) ? value : default;
        set => base[key] = value!;
    }
}

/// <summary>A few flags by index; All is true when every one is set.</summary>
public class SmallBoolArray
{
    readonly bool[] values;
    public SmallBoolArray(bool[] values) { this.values = values; }
    public bool this[int index] { get => values[index]; set => values[index] = value; }
    public bool All => Array.TrueForAll(values, v => v);
}

public class Block : CollectibleObject
{
    public int BlockId;
    public override int Id => BlockId;
    public RelaxedReadOnlyDictionary<string, string> Variant = new();
    /// <summary>Per face, in BlockFacing order.</summary>
    public SmallBoolArray SideSolid = new(new bool[6]);
    /// <summary>Null for no boxes. The getters return these very arrays on every call.</summary>
    public Cuboidf[] CollisionBoxes, SelectionBoxes, ParticleCollisionBoxes;
    /// <summary>Per face; null: 1 on a solid side, 0 otherwise.</summary>
    public float[] LiquidBarrierOnSides;
    public string EntityClass;
    public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
    public BlockEntityBehaviorType[] BlockEntityBehaviors;
    public TagSet Tags;
    public CompositeShape Shape;
    public bool Liquid;
    protected ICoreAPI api;

    public bool IsLiquid() => Liquid;

    public override void OnLoaded(ICoreAPI api)
    {
        this.api = api;
        base.OnLoaded(api);
    }

    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
    public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => ParticleCollisionBoxes ?? CollisionBoxes;

    public virtual bool SideIsSolid(BlockPos pos, int faceIndex) => SideSolid[faceIndex];

    public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type) => SideSolid[facing.Index] ? 1 : 0;

    public virtual float GetLiquidBarrierHeightOnSide(BlockFacing face, BlockPos pos)
        => LiquidBarrierOnSides?[face.Index] ?? (SideSolid[face.Index] ? 1 : 0);

    public T GetBEBehavior<T>(BlockPos pos) where T : BlockEntityBehavior
        => api?.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<T>();

    /// <summary>True when a behaviour claims the tick (client).</summary>
    public virtual bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
    {
        isWindAffected = false;
        foreach (var behavior in BlockBehaviors)
        {
            var handling = EnumHandling.PassThrough;
            bool result = behavior.ShouldReceiveClientParticleTicks(world, player, pos, ref handling);
            if (handling != EnumHandling.PassThrough) return result;
        }
        return false;
    }

    public virtual void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        foreach (var behavior in BlockBehaviors)
            behavior.OnAsyncClientParticleTick(manager, pos, windAffectednessAtPos, secondsTicking);
    }
}
