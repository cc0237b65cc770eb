// Stand-in for the game (Vintage Story is not available here): entity types from JSON, and spawning or loading entities.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Server;

/// <summary>
/// Makes entities for a host, which keeps them, calls OnGameTick every server tick (client frame),
/// and despawns one whose ShouldDespawn is true: entity.OnEntityDespawn(entity.DespawnReason).
/// Players: spawn a "game:player" type entity per side, wrap it in a <see cref="StandInPlayer"/>,
/// and join it before ticking.
/// </summary>
public static class StandInEntities
{
    /// <summary>The type of dropped items.</summary>
    public static readonly EntityProperties ItemType = new() { Code = new AssetLocation("game:item"), Class = "EntityItem", SelectionBoxSize = new Vec2f(0.25f, 0.25f) };

    /// <summary>
    /// An entity type from its JSON: code, class (default EntityAgent), eyeHeight,
    /// selectionBoxSize or collisionBoxSize {x, y}, attributes, client {shape, size, behaviors},
    /// server {behaviors}; each behaviour is { "code": ..., its attributes... }.
    /// </summary>
    public static EntityProperties LoadType(JObject json) => new()
    {
        Code = new AssetLocation((string)json["code"]!),
        Class = (string?)json["class"] ?? "EntityAgent",
        EyeHeight = (float?)json["eyeHeight"] ?? 0,
        SelectionBoxSize = (json["selectionBoxSize"] ?? json["collisionBoxSize"])?.ToObject<Vec2f>() ?? new Vec2f(0.5f, 0.5f),
        Attributes = json["attributes"] is { } attributes ? new JsonObject(attributes) : null,
        Client = new EntityClientProperties
        {
            Shape = json["client"]?["shape"]?.ToObject<CompositeShape>(),
            Size = (float?)json["client"]?["size"] ?? 1,
            BehaviorsAsJsonObj = Behaviors(json["client"])
        },
        Server = new EntityServerProperties { BehaviorsAsJsonObj = Behaviors(json["server"]) }
    };

    /// <summary>
    /// Creates an entity of the type (class registered with RegisterEntity, else the stand-in's class
    /// of that name) at the position on the api's side; setUp runs before Initialize (e.g. to give an
    /// EntityItem its stack). Then AfterInitialized, and the OnEntitySpawn event, or for a
    /// <paramref name="loaded"/> entity (one read from a saved world) OnEntityLoaded and its event.
    /// </summary>
    public static Entity Spawn(ICoreAPI api, EntityProperties type, Vec3d pos, Action<Entity>? setUp = null, bool loaded = false)
    {
        var entity = (Entity)Activator.CreateInstance(EntityClass(api, type.Class))!;
        entity.Pos.SetPos(pos.X, pos.Y, pos.Z);
        setUp?.Invoke(entity);
        entity.Initialize(type, api, 0);
        entity.AfterInitialized(!loaded);
        var events = (api as StandInApi)?.Event;
        if (loaded)
        {
            entity.OnEntityLoaded();
            events?.FireEntityLoaded(entity);
        }
        else events?.FireEntitySpawn(entity);
        return entity;
    }

    static Type EntityClass(ICoreAPI api, string className)
        => (api as StandInApi)?.Classes.EntityClasses.GetValueOrDefault(className)
            ?? typeof(Entity).Assembly.GetTypes().FirstOrDefault(type => type.IsAssignableTo(typeof(Entity))
                && (type.Name.Equals(className, StringComparison.OrdinalIgnoreCase) || type.Name.Equals("Entity" + className, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException($"No entity class '{className}'.");

    static JsonObject[] Behaviors(JToken? side)
        => (side?["behaviors"] as JArray)?.Select(entry => new JsonObject(entry)).ToArray() ?? Array.Empty<JsonObject>();
}
