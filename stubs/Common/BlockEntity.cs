// Stand-in for the game's API (Vintage Story is not available here): block entities and their behaviours.
#nullable disable
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

namespace Vintagestory.API.Common;

/// <summary>Made by the world for a block type with an entity class; its behaviours come from the type.</summary>
public abstract class BlockEntity
{
    public ICoreAPI Api = null!;
    public BlockPos Pos = null!;
    public Block Block = null!;
    public List<BlockEntityBehavior> Behaviors = new();
    readonly List<long> tickListeners = new();

    /// <summary>Initialises every behaviour with its JSON properties.</summary>
    public virtual void Initialize(ICoreAPI api)
    {
        Api = api;
        foreach (var behavior in Behaviors) behavior.Initialize(api, behavior.properties);
    }

    public T GetBehavior<T>() where T : class
    {
        foreach (var behavior in Behaviors)
            if (behavior is T match) return match;
        return null;
    }

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
    {
        long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval);
        tickListeners.Add(id);
        return id;
    }

    public virtual void OnBlockRemoved()
    {
        foreach (var behavior in Behaviors) behavior.OnBlockRemoved();
        StopTicking();
    }

    public virtual void OnBlockUnloaded()
    {
        foreach (var behavior in Behaviors) behavior.OnBlockUnloaded();
        StopTicking();
    }

    void StopTicking()
    {
        foreach (long id in tickListeners) Api.Event.UnregisterGameTickListener(id);
        tickListeners.Clear();
    }
}

public abstract class BlockEntityBehavior
{
    public BlockEntity Blockentity;
    /// <summary>The properties the block type gives this behaviour.</summary>
    public JsonObject properties = null!;

    protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

    public BlockPos Pos => Blockentity.Pos;
    public Block Block => Blockentity.Block;

    public virtual void Initialize(ICoreAPI api, JsonObject properties)
    {
        this.properties = properties;
    }

    public virtual void OnBlockRemoved() { }
    public virtual void OnBlockUnloaded() { }
}
