// Stand-in for the game (Vintage Story is not available here): the server and client API objects, the class registry and the mod loader.
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Server;

/// <summary>What one side's API holds; <see cref="StandInGame"/> makes one per side.</summary>
public abstract class StandInApi : ICoreAPI
{
    protected StandInApi(StandInGame game, EnumAppSide side)
    {
        Game = game;
        Side = side;
        Logger = new StandInLogger(side.ToString());
        World = new StandInWorld(this, game.Seed, game.MapSizeX, game.MapSizeY, game.MapSizeZ);
    }

    public StandInGame Game { get; }
    public EnumAppSide Side { get; }
    public StandInLogger Logger { get; }
    public StandInWorld World { get; }
    public StandInEvents Event { get; } = new();
    public StandInNetwork Network { get; } = new();
    public StandInChatCommands ChatCommands { get; } = new();
    public StandInModLoader ModLoader { get; } = new();
    public Dictionary<string, object> ObjectCache { get; } = new();
    public ClassRegistry Classes => Game.Classes;
    public CollectibleTagRegistry Tags => Game.Tags;

    ILogger ICoreAPI.Logger => Logger;
    IWorldAccessor ICoreAPI.World => World;
    IEventAPI ICoreAPI.Event => Event;
    INetworkAPI ICoreAPI.Network => Network;
    IChatCommandApi ICoreAPI.ChatCommands => ChatCommands;
    IModLoader ICoreAPI.ModLoader => ModLoader;

    public void RegisterEntity(string className, Type entity) => Classes.EntityClasses[className] = entity;
    public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => Classes.EntityBehaviorClasses[className] = entityBehavior;
    public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehavior) => Classes.BlockEntityBehaviorClasses[className] = blockEntityBehavior;
    public void RegisterBlockBehaviorClass(string className, Type blockBehavior) => Classes.BlockBehaviorClasses[className] = blockBehavior;

    public string GetOrCreateDataPath(string foldername) => Directory.CreateDirectory(Path.Combine(Game.DataPath, foldername)).FullName;

    public T LoadModConfig<T>(string filename)
    {
        string path = Path.Combine(GetOrCreateDataPath("ModConfig"), filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path))! : default!;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        File.WriteAllText(Path.Combine(GetOrCreateDataPath("ModConfig"), filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }
}

public class StandInServerApi : StandInApi, ICoreServerAPI
{
    public StandInServerApi(StandInGame game) : base(game, EnumAppSide.Server) { }

    public CollectibleTagRegistry CollectibleTagRegistry => Tags;
    IServerWorldAccessor ICoreServerAPI.World => World;
    IServerEventAPI ICoreServerAPI.Event => Event;
    IServerNetworkAPI ICoreServerAPI.Network => Network;
}

public class StandInClientApi : StandInApi, ICoreClientAPI
{
    public StandInClientApi(StandInGame game) : base(game, EnumAppSide.Client)
    {
        World.AsyncParticleManager = Particles;
    }

    /// <summary>Where World.SpawnParticles and the blocks' particle ticks go.</summary>
    public ParticleRecorder Particles { get; } = new();

    public bool IsGamePaused { get; set; }
    public ClientSettings Settings { get; } = new();
    public IRenderAPI Render { get; set; } = new RenderAPI();
    /// <summary>Start sets a ShaderAPI on the first mod assembly's assets folder unless one is set.</summary>
    public IShaderAPI Shader { get; set; } = null!;
    public IAmbientManager Ambient { get; set; } = new AmbientManager();
    IClientWorldAccessor ICoreClientAPI.World => World;
    IClientEventAPI ICoreClientAPI.Event => Event;
    IClientNetworkAPI ICoreClientAPI.Network => Network;

    /// <summary>
    /// The line goes to the game's ChatLines list instead of a chat window, so a caller can read it
    /// back.
    /// </summary>
    public void ShowChatMessage(string message) => Game.ChatLines.Add(message);
}

/// <summary>Classes by the names JSON and Register* calls give them.</summary>
public class ClassRegistry
{
    public readonly Dictionary<string, Type> BlockClasses = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Type> ItemClasses = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Type> BlockEntityClasses = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Type> BlockBehaviorClasses = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Type> BlockEntityBehaviorClasses = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Type> EntityClasses = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Type> EntityBehaviorClasses = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The registered class, else the stand-in's game class Vintagestory.GameContent.{name} or {prefix}{name} (any case).</summary>
    public Type? Resolve(Dictionary<string, Type> registered, string name, string prefix)
        => registered.GetValueOrDefault(name) ?? typeof(ClassRegistry).Assembly.GetTypes().FirstOrDefault(type =>
            type.Namespace == "Vintagestory.GameContent"
            && (type.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || type.Name.Equals(prefix + name, StringComparison.OrdinalIgnoreCase)));
}

public class StandInModLoader : IModLoader
{
    readonly List<ModSystem> systems = new();

    public IEnumerable<ModSystem> Systems => systems;

    public T? GetModSystem<T>(bool withInheritance = true) where T : ModSystem
        => (T?)systems.Find(system => withInheritance ? system is T : system.GetType() == typeof(T));

    /// <summary>Creates every non-abstract ModSystem in the assemblies that should load on the side.</summary>
    public void Load(IEnumerable<Assembly> assemblies, EnumAppSide side)
    {
        // Systems are created and started in the assemblies' type order; the game instead sorts
        // them by ExecuteOrder, which this loader never reads.
        foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
        {
            if (type.IsAbstract || !type.IsSubclassOf(typeof(ModSystem)) || type.GetConstructor(Type.EmptyTypes) == null) continue;
            var system = (ModSystem)Activator.CreateInstance(type)!;
            if (system.ShouldLoad(side)) systems.Add(system);
        }
    }
}
