// Stand-in for the game's API (Vintage Story is not available here): the server API root, world, events and network.
#nullable disable
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        CollectibleTagRegistry CollectibleTagRegistry { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface IServerEventAPI : IEventAPI
    {
        /// <summary>A block in the chunk changed.</summary>
        event Action<Vec3i, IWorldChunk, EnumChunkDirtyReason> ChunkDirty;
        /// <summary>Chunk column coordinates (X, 0, Z).</summary>
        event Action<Vec3i> ChunkColumnUnloaded;
        event Action<IServerPlayer> PlayerDisconnect;
        event Action<Entity> OnEntitySpawn;
        event Action<Entity> OnEntityLoaded;
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        /// <summary>Serialises the message with protobuf-net; each player's client decodes it.</summary>
        void SendPacket<T>(T message, params IServerPlayer[] players);
        /// <summary>Sends bytes already serialised as a T; the client decodes them into a T.</summary>
        void SendPacket<T>(T message, byte[] data, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }
}

namespace Vintagestory.Server
{
    /// <summary>The server's map; the mod patches its block entity change report.</summary>
    public class ServerWorldMap
    {
        /// <summary>The game calls this when a block entity changes (patchable: never inlined).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void MarkBlockEntityDirty(BlockPos pos) { }
    }
}
