// Stand-in for the game (Vintage Story is not available here): network channels between the in-process server and client, serialised with protobuf-net.
using ProtoBuf;
using ProtoBuf.Meta;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.Server;

/// <summary>
/// One side's channels. A server send serialises the message and queues the bytes at each
/// player's client; the client decodes them into the message type when the game loop calls
/// <see cref="DeliverPending"/>, and calls that type's handler.
/// </summary>
public class StandInNetwork : IServerNetworkAPI, IClientNetworkAPI
{
    readonly Dictionary<string, Channel> channels = new();
    readonly Queue<(string Channel, Type Type, byte[] Data)> inbox = new();

    /// <summary>Server side: each connected player's client network, by player UID.</summary>
    public readonly Dictionary<string, StandInNetwork> ClientsByPlayerUid = new();
    public long PacketsSent { get; private set; }

    public INetworkChannel RegisterChannel(string channelName) => channels[channelName] = new Channel(this, channelName);

    IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => channels.GetValueOrDefault(channelName)!;
    IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => channels.GetValueOrDefault(channelName)!;

    /// <summary>Client side: decodes and handles every message that has arrived.</summary>
    public void DeliverPending()
    {
        while (inbox.Count > 0)
        {
            var (channelName, type, data) = inbox.Dequeue();
            if (channels.TryGetValue(channelName, out var channel)) channel.Deliver(type, data);
        }
    }

    sealed class Channel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly StandInNetwork network;
        readonly List<Type> messageTypes = new();
        readonly Dictionary<Type, Action<object>> handlers = new();

        public Channel(StandInNetwork network, string name) { this.network = network; ChannelName = name; }

        public string ChannelName { get; }

        public INetworkChannel RegisterMessageType<T>() { messageTypes.Add(typeof(T)); return this; }

        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
        {
            handlers[typeof(T)] = message => handler((T)message);
            return this;
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players) => SendPacket(message, Serialize(message), players);

        public void SendPacket<T>(T message, byte[] data, params IServerPlayer[] players)
        {
            CheckRegistered<T>();
            foreach (var player in players)
                if (network.ClientsByPlayerUid.TryGetValue(player.PlayerUID, out var client)) Enqueue(client, typeof(T), data);
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            CheckRegistered<T>();
            var data = Serialize(message);
            foreach (var (uid, client) in network.ClientsByPlayerUid)
                if (!Array.Exists(exceptPlayers, player => player.PlayerUID == uid)) Enqueue(client, typeof(T), data);
        }

        void CheckRegistered<T>()
        {
            if (!messageTypes.Contains(typeof(T))) throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {ChannelName}.");
        }

        void Enqueue(StandInNetwork client, Type type, byte[] data)
        {
            client.inbox.Enqueue((ChannelName, type, data));
            network.PacketsSent++;
        }

        public void Deliver(Type type, byte[] data)
        {
            if (!handlers.TryGetValue(type, out var handler)) return;
            using var stream = new MemoryStream(data);
            handler(RuntimeTypeModel.Default.Deserialize(type, stream));
        }

        static byte[] Serialize<T>(T message)
        {
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            return stream.ToArray();
        }
    }
}
