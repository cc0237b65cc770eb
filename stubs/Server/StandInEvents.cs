// Stand-in for the game (Vintage Story is not available here): one side's events, tick listeners and renderers.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Server;

/// <summary>The events of one side; the game loop calls <see cref="Tick"/> and, on the client, <see cref="Render"/>.</summary>
public class StandInEvents : IServerEventAPI, IClientEventAPI
{
    sealed class Listener
    {
        public required Action<float> Callback;
        public required int Interval;
        public required long Last;
    }

    readonly Dictionary<long, Listener> listeners = new();
    readonly List<(IRenderer Renderer, EnumRenderStage Stage)> renderers = new();
    long nextListenerId = 1, now;

    public event Action<Vec3i, IWorldChunk, EnumChunkDirtyReason>? ChunkDirty;
    public event Action<Vec3i>? ChunkColumnUnloaded;
    public event Action<IServerPlayer>? PlayerDisconnect;
    public event Action<Entity>? OnEntitySpawn;
    public event Action<Entity>? OnEntityLoaded;
    public event Func<bool>? ReloadShader;

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        listeners[nextListenerId] = new Listener { Callback = onGameTick, Interval = millisecondInterval, Last = now + initialDelayOffsetMs };
        return nextListenerId++;
    }

    public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

    /// <summary>Calls every listener whose interval has passed at game time nowMs, with the seconds since its last call.</summary>
    public void Tick(long nowMs)
    {
        now = nowMs;
        foreach (var (id, listener) in listeners.ToArray())
        {
            if (!listeners.ContainsKey(id) || now - listener.Last < listener.Interval) continue;
            float seconds = (now - listener.Last) / 1000f;
            listener.Last = now;
            listener.Callback(seconds);
        }
    }

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string? profilingName = null)
        => renderers.Add((renderer, renderStage));

    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage)
        => renderers.Remove((renderer, renderStage));

    /// <summary>One frame: every renderer, stage by stage, in RenderOrder.</summary>
    public void Render(float deltaTime)
    {
        foreach (var (renderer, stage) in renderers.OrderBy(r => r.Stage).ThenBy(r => r.Renderer.RenderOrder).ToArray())
            renderer.OnRenderFrame(deltaTime, stage);
    }

    public void FireChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason) => ChunkDirty?.Invoke(chunkCoord, chunk, reason);
    public void FireChunkColumnUnloaded(Vec3i chunkCoord) => ChunkColumnUnloaded?.Invoke(chunkCoord);
    public void FireEntitySpawn(Entity entity) => OnEntitySpawn?.Invoke(entity);
    public void FireEntityLoaded(Entity entity) => OnEntityLoaded?.Invoke(entity);
}
