// Stand-in for the game's API (Vintage Story is not available here): the common API root, events, logger and mod systems.
#nullable disable
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server = 1, Client = 2 }

public enum EnumLogType { Warning, Error }

public enum EnumHandling { PassThrough, Handled }

/// <summary>What both sides offer a mod.</summary>
public interface ICoreAPI
{
    EnumAppSide Side { get; }
    ILogger Logger { get; }
    IWorldAccessor World { get; }
    IEventAPI Event { get; }
    INetworkAPI Network { get; }
    IChatCommandApi ChatCommands { get; }
    IModLoader ModLoader { get; }
    /// <summary>Values mods share by key.</summary>
    Dictionary<string, object> ObjectCache { get; }
    void RegisterEntity(string className, Type entity);
    void RegisterEntityBehaviorClass(string className, Type entityBehavior);
    void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehavior);
    void RegisterBlockBehaviorClass(string className, Type blockBehavior);
    /// <summary>The folder under the game's data folder, created when missing.</summary>
    string GetOrCreateDataPath(string foldername);
    /// <summary>The file's object from GetOrCreateDataPath("ModConfig"), null when there is no file; bad JSON throws.</summary>
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);
}

public interface ILogger
{
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
}

/// <summary>Keeps every line; prints those at or above <see cref="PrintFrom"/>.</summary>
public class StandInLogger : ILogger
{
    readonly string prefix;
    public readonly List<(EnumLogType Level, string Message)> Entries = new();
    public TextWriter Output = Console.Error;
    public EnumLogType PrintFrom = EnumLogType.Warning;

    public StandInLogger(string prefix) { this.prefix = prefix; }

    public void Log(EnumLogType level, string format, params object[] args)
    {
        string message = args.Length == 0 ? format : string.Format(format, args);
        lock (Entries) Entries.Add((level, message));
        if (level >= PrintFrom) Output?.WriteLine($"[{prefix} {level}] {message}");
    }

    public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
    public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
}

public interface IEventAPI
{
    /// <summary>Calls the listener about every interval (at most once per server tick or client frame) with the seconds since its last call.</summary>
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
    void UnregisterGameTickListener(long listenerId);
}

public interface IModLoader
{
    /// <summary>The first loaded system that is a T (or exactly T without inheritance), else null.</summary>
    T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
}

/// <summary>A mod's entry points; the loader creates one per side for every non-abstract subclass.</summary>
public abstract class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void Dispose() { }
}

public interface INetworkAPI
{
    INetworkChannel RegisterChannel(string channelName);
}

public interface INetworkChannel
{
    /// <summary>Message types must be registered in the same order on both sides.</summary>
    INetworkChannel RegisterMessageType<T>();
}
