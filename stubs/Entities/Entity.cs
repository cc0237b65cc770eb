// Stand-in for the game's API (Vintage Story is not available here): entities, entity types and entity behaviours.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

namespace Vintagestory.API.Common.Entities;

public enum EnumDespawnReason { Removed }

public class EntityDespawnData
{
    public EnumDespawnReason Reason;
}

/// <summary>Where an entity is and how it faces and moves (blocks, radians, blocks per tick).</summary>
public class EntityPos
{
    public double X, Y, Z;
    public float Yaw, Pitch, Roll;
    public Vec3d Motion = new();

    public Vec3d XYZ => new(X, Y, Z);

    public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
}

/// <summary>An entity type: its class, size, eye height, attributes and the behaviours of each side.</summary>
public class EntityProperties
{
    public AssetLocation Code = null!;
    public string Class = "EntityAgent";
    public float EyeHeight;
    /// <summary>Width (x) and height (y) of the selection box.</summary>
    public Vec2f SelectionBoxSize = new(0.5f, 0.5f);
    public JsonObject? Attributes;
    public EntityClientProperties Client = new();
    public EntityServerProperties Server = new();
}

/// <summary>One side's part of a type; an entity's own copy holds the behaviour instances.</summary>
public class EntitySidedProperties
{
    /// <summary>Each entry: "code" names the behaviour; the whole entry is its attributes.</summary>
    public JsonObject[] BehaviorsAsJsonObj = Array.Empty<JsonObject>();
    public List<EntityBehavior> Behaviors = new();
}

public class EntityClientProperties : EntitySidedProperties
{
    public CompositeShape? Shape;
    public float Size = 1;
}

public class EntityServerProperties : EntitySidedProperties { }

/// <summary>
/// A thing in the world. Initialize makes the behaviours its side's JSON names (classes registered
/// with RegisterEntityBehaviorClass, else the game's EntityBehavior{code}); the host ticks it and
/// despawns it (see <see cref="StandInEntities"/>).
/// </summary>
public class Entity
{
    public ICoreAPI Api = null!;
    public IWorldAccessor World = null!;
    public AssetLocation Code = null!;
    public EntityProperties Properties = null!;
    public EntitySidedProperties SidedProperties = new();
    public EntityPos Pos = new();
    public Vec3d LocalEyePos = new();
    public Cuboidf SelectionBox = new();
    public bool Alive = true;
    public bool OnGround;
    /// <summary>Whether the server keeps this entity's animation poses (AnimManager.Animator).</summary>
    public bool requirePosesOnServer;
    public IAnimationManager? AnimManager;
    /// <summary>Why the entity should despawn, when it should.</summary>
    public EntityDespawnData? DespawnReason;

    public virtual bool StoreWithChunk => true;
    public virtual bool ShouldDespawn => !Alive;

    public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        Properties = properties;
        Api = api;
        World = api.World;
        Code = properties.Code;
        LocalEyePos.Y = properties.EyeHeight;
        float half = properties.SelectionBoxSize.X / 2;
        SelectionBox = new Cuboidf(-half, 0, -half, half, properties.SelectionBoxSize.Y, half);
        var side = api.Side == EnumAppSide.Server ? (EntitySidedProperties)properties.Server : properties.Client;
        SidedProperties = new EntitySidedProperties { BehaviorsAsJsonObj = side.BehaviorsAsJsonObj };
        var registry = (api as StandInApi)?.Classes ?? new ClassRegistry();
        foreach (var json in side.BehaviorsAsJsonObj)
        {
            string code = json["code"].AsString() ?? "";
            var type = registry.Resolve(registry.EntityBehaviorClasses, code, "EntityBehavior")
                ?? throw new InvalidOperationException($"{Code}: no entity behavior class '{code}'.");
            var behavior = (EntityBehavior)Activator.CreateInstance(type, this)!;
            behavior.Initialize(properties, json);
            AddBehavior(behavior);
        }
    }

    public virtual void AfterInitialized(bool onFirstSpawn)
    {
        foreach (var behavior in SidedProperties.Behaviors.ToArray()) behavior.AfterInitialized(onFirstSpawn);
    }

    public virtual void OnGameTick(float dt)
    {
        foreach (var behavior in SidedProperties.Behaviors.ToArray()) behavior.OnGameTick(dt);
    }

    public virtual void OnEntityLoaded()
    {
        foreach (var behavior in SidedProperties.Behaviors.ToArray()) behavior.OnEntityLoaded();
    }

    public virtual void OnEntityDespawn(EntityDespawnData despawn)
    {
        foreach (var behavior in SidedProperties.Behaviors.ToArray()) behavior.OnEntityDespawn(despawn);
    }

    public void AddBehavior(EntityBehavior behavior) => SidedProperties.Behaviors.Add(behavior);

    public T? GetBehavior<T>() where T : EntityBehavior
    {
        foreach (var behavior in SidedProperties.Behaviors)
            if (behavior is T match) return match;
        return null;
    }

    public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;
}

public abstract class EntityBehavior
{
    public Entity entity;

    protected EntityBehavior(Entity entity) { this.entity = entity; }

    /// <summary>attributes: the behaviour's entry in the type's JSON.</summary>
    public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
    public virtual void AfterInitialized(bool onFirstSpawn) { }
    public virtual void OnGameTick(float deltaTime) { }
    public virtual void OnEntityLoaded() { }
    public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
    public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
    public abstract string PropertyName();
}
