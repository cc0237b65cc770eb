// Stand-in for the game's API (Vintage Story is not available here): the client API root, world, events, settings and network.
#nullable disable
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    new IClientEventAPI Event { get; }
    new IClientNetworkAPI Network { get; }
    bool IsGamePaused { get; }
    ClientSettings Settings { get; }
    IRenderAPI Render { get; }
    IShaderAPI Shader { get; }
    IAmbientManager Ambient { get; }
    /// <summary>Prints a line in the player's chat.</summary>
    void ShowChatMessage(string message);
}

public interface IClientWorldAccessor : IWorldAccessor
{
    IClientPlayer Player { get; }
}

/// <summary>The client's settings by type; particleLevel is 100 unless set.</summary>
public class ClientSettings
{
    public Dictionary<string, int> Int { get; } = new() { ["particleLevel"] = 100 };
}

public interface IClientEventAPI : IEventAPI
{
    /// <summary>Runs the renderer's OnRenderFrame every frame at the stage.</summary>
    void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
    void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    /// <summary>Raised when the player reloads shaders.</summary>
    event Func<bool> ReloadShader;
}

public interface IClientNetworkAPI : INetworkAPI
{
    IClientNetworkChannel GetChannel(string channelName);
}

public interface IClientNetworkChannel : INetworkChannel
{
    /// <summary>Called with each message of type T the server sends on this channel.</summary>
    IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
}
