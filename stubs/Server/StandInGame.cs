// Stand-in for the game (Vintage Story is not available here): the host holding one server and one client in one process, and the game loop.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Server;

/// <summary>
/// Single player: a server and a client, each with its own API, world, events, network and
/// commands. Use: add block and item types (JSON), <see cref="Start"/> with the mod's assembly,
/// <see cref="Join"/> the player, place blocks, spawn entities, <see cref="Run"/> the game, send
/// <see cref="Command"/>s, read <see cref="ChatLines"/> and each side's Logger.Entries, Dispose.
/// </summary>
public class StandInGame : IDisposable
{
    public readonly string DataPath;
    public readonly int Seed, MapSizeX, MapSizeY, MapSizeZ;
    public readonly ClassRegistry Classes = new();
    public readonly CollectibleTagRegistry Tags = new();
    public readonly StandInServerApi Server;
    public readonly StandInClientApi Client;
    /// <summary>Lines the client showed in chat.</summary>
    public readonly List<string> ChatLines = new();
    /// <summary>Entity types by code (StandInAssets.AddTo fills it).</summary>
    public readonly Dictionary<AssetLocation, EntityProperties> EntityTypes = new();
    /// <summary>The privileges the player's commands run with.</summary>
    public string[] Privileges = { Privilege.controlserver, Privilege.chat };
    public int ServerTickMilliseconds = 20, ClientFrameMilliseconds = 16;
    public long ElapsedMilliseconds { get; private set; }
    /// <summary>The joined player, one per side.</summary>
    public StandInPlayer? ServerPlayer { get; private set; }
    public StandInPlayer? ClientPlayer { get; private set; }

    readonly List<JObject> blockTypes = new(), itemTypes = new();
    long nextServerTick, nextClientFrame;
    bool started;

    /// <param name="dataPath">The data folder; mod configs go to its ModConfig folder.</param>
    public StandInGame(string dataPath, int seed = 1, int mapSizeX = 1024, int mapSizeY = 256, int mapSizeZ = 1024)
    {
        DataPath = dataPath;
        (Seed, MapSizeX, MapSizeY, MapSizeZ) = (seed, mapSizeX, mapSizeY, mapSizeZ);
        Server = new StandInServerApi(this);
        Client = new StandInClientApi(this);
    }

    /// <summary>
    /// A game on a mod's build output (its assembly with assets/ beside it): the game content and the
    /// mod's assets with its patches (StandInAssets), the mod started, then the world's block fills,
    /// the player joined with the held item, and the saved entities loaded. World:
    /// { "blocks": [ { "code", "from": [x,y,z], "to": [x,y,z] } ], "entities": [ { "code", "pos": [x,y,z] } ],
    /// "player": { "pos": [x,y,z], "held": code } }; without "player" nobody joins.
    /// </summary>
    public static StandInGame FromWorld(JObject world, string dataPath, Assembly modAssembly)
    {
        var game = new StandInGame(dataPath);
        new StandInAssets(Path.Combine(Path.GetDirectoryName(modAssembly.Location)!, "assets")).AddTo(game);
        game.Start(modAssembly);
        foreach (var fill in world["blocks"] ?? new JArray())
        {
            int[] from = fill["from"]!.ToObject<int[]>()!, to = (fill["to"] ?? fill["from"])!.ToObject<int[]>()!;
            for (int x = from[0]; x <= to[0]; x++)
                for (int y = from[1]; y <= to[1]; y++)
                    for (int z = from[2]; z <= to[2]; z++) game.SetBlock((string)fill["code"]!, new BlockPos(x, y, z));
        }
        if (world["player"] is { } player)
        {
            game.Join(game.EntityTypes[new AssetLocation("game:player")], Position(player["pos"]!));
            game.Hold((string?)player["held"]);
        }
        foreach (var entity in world["entities"] ?? new JArray())
            game.SpawnEntity(game.EntityTypes[new AssetLocation((string)entity["code"]!)], Position(entity["pos"]!), loaded: true);
        return game;
    }

    static Vec3d Position(JToken xyz)
    {
        var p = xyz.ToObject<double[]>()!;
        return new Vec3d(p[0], p[1], p[2]);
    }

    /// <summary>A block type (see StandInWorld.LoadBlockType); add types before Start.</summary>
    public void AddBlockType(JObject type) => (started ? throw new InvalidOperationException("Add types before Start.") : blockTypes).Add(type);

    public void AddItemType(JObject type) => (started ? throw new InvalidOperationException("Add types before Start.") : itemTypes).Add(type);

    /// <summary>
    /// Loads the assemblies' mod systems on the server, then on the client: StartPre, Start, the
    /// block and item types, AssetsFinalize, StartServerSide / StartClientSide.
    /// </summary>
    public void Start(params Assembly[] modAssemblies)
    {
        Client.Shader ??= new ShaderAPI(Path.Combine(Path.GetDirectoryName(modAssemblies.FirstOrDefault()?.Location) ?? "", "assets"));
        foreach (StandInApi api in new StandInApi[] { Server, Client })
        {
            api.ModLoader.Load(modAssemblies, api.Side);
            var systems = api.ModLoader.Systems.ToList();
            foreach (var system in systems) system.StartPre(api);
            foreach (var system in systems) system.Start(api);
            foreach (var type in blockTypes) api.World.LoadBlockType(type);
            foreach (var type in itemTypes) api.World.LoadItemType(type);
            api.World.OnTypesLoaded();
            foreach (var system in systems) system.AssetsFinalize(api);
            foreach (var system in systems)
                if (api == Server) system.StartServerSide(Server);
                else system.StartClientSide(Client);
        }
        started = true;
    }

    /// <summary>
    /// Spawns the entity type at the position on both sides (StandInEntities.Spawn; a loaded one
    /// as read from a saved world), where each side then ticks it.
    /// </summary>
    public (Entity Server, Entity Client) SpawnEntity(EntityProperties type, Vec3d pos, Action<Entity>? setUp = null, bool loaded = false)
    {
        var server = StandInEntities.Spawn(Server, type, pos, setUp, loaded);
        Server.World.LoadedEntities.Add(server);
        var client = StandInEntities.Spawn(Client, type, pos, setUp, loaded);
        Client.World.LoadedEntities.Add(client);
        return (server, client);
    }

    /// <summary>
    /// Joins the player: its entity of the type spawns on both sides, both worlds list it, the
    /// client world's Player is it, and the server's packets for it reach the client.
    /// </summary>
    public void Join(EntityProperties playerType, Vec3d pos, string playerUid = "player")
    {
        var (server, client) = SpawnEntity(playerType, pos, entity => ((EntityPlayer)entity).PlayerUID = playerUid);
        ServerPlayer = new StandInPlayer(playerUid, (EntityPlayer)server);
        ClientPlayer = new StandInPlayer(playerUid, (EntityPlayer)client);
        Server.World.AddPlayer(ServerPlayer);
        Client.World.AddPlayer(ClientPlayer);
        Client.World.Player = ClientPlayer;
        Server.Network.ClientsByPlayerUid[playerUid] = Client.Network;
    }

    /// <summary>Places the block type with the code (e.g. "game:chimney") on both sides; "game:air" removes.</summary>
    public void SetBlock(string code, BlockPos pos)
    {
        var block = Server.World.GetBlock(new AssetLocation(code)) ?? throw new ArgumentException($"No block type {code}.", nameof(code));
        Server.World.SetBlock(block.BlockId, pos);
        Client.World.SetBlock(block.BlockId, pos);
    }

    /// <summary>Puts a stack of the item or block with the code in the player's right hand on both sides; null empties it.</summary>
    public void Hold(string? code)
    {
        foreach (var (world, player) in new[] { (Server.World, ServerPlayer!), (Client.World, ClientPlayer!) })
        {
            var collectible = code == null ? null : (CollectibleObject?)world.GetItem(new AssetLocation(code)) ?? world.GetBlock(new AssetLocation(code))
                ?? throw new ArgumentException($"No item or block {code}.", nameof(code));
            player.Entity.RightHandItemSlot.Itemstack = collectible == null ? null : new ItemStack(collectible);
        }
    }

    /// <summary>Moves the player's entity on both sides.</summary>
    public void Teleport(Vec3d pos)
    {
        ServerPlayer!.Entity.Pos.SetPos(pos.X, pos.Y, pos.Z);
        ClientPlayer!.Entity.Pos.SetPos(pos.X, pos.Y, pos.Z);
    }

    /// <summary>
    /// Runs a chat line as the player: "/..." on the server's commands, "." on the client's.
    /// Other lines go to chat; they return null.
    /// </summary>
    public TextCommandResult? Command(string line)
    {
        if (line.StartsWith('/'))
            return Server.ChatCommands.Execute(line[1..], new Caller { Player = ServerPlayer, CallerPrivileges = Privileges });
        if (line.StartsWith('.'))
            return Client.ChatCommands.Execute(line[1..], new Caller { Player = ClientPlayer, CallerPrivileges = Privileges });
        ChatLines.Add(line);
        return null;
    }

    /// <summary>Runs the game for the time: server ticks and client frames in time order.</summary>
    public void Run(double seconds)
    {
        long end = ElapsedMilliseconds + (long)Math.Round(seconds * 1000);
        while (Math.Min(nextServerTick, nextClientFrame) <= end)
        {
            ElapsedMilliseconds = Math.Min(nextServerTick, nextClientFrame);
            if (ElapsedMilliseconds == nextServerTick)
            {
                ServerTick();
                nextServerTick += ServerTickMilliseconds;
            }
            if (ElapsedMilliseconds == nextClientFrame)
            {
                ClientFrame(ClientFrameMilliseconds / 1000f);
                nextClientFrame += ClientFrameMilliseconds;
            }
        }
        ElapsedMilliseconds = end;
    }

    void ServerTick()
    {
        Server.Event.Tick(ElapsedMilliseconds);
        Server.World.TickEntities(ServerTickMilliseconds / 1000f);
    }

    void ClientFrame(float seconds)
    {
        Client.Network.DeliverPending();
        Client.Event.Tick(ElapsedMilliseconds);
        Client.World.TickEntities(seconds);
        Client.World.TickBlockParticles(seconds);
        RenderRecorder.Current.BeginFrame();
        Client.Event.Render(seconds);
    }

    /// <summary>Disposes the client's mod systems, then the server's.</summary>
    public void Dispose()
    {
        foreach (var system in Client.ModLoader.Systems.Concat(Server.ModLoader.Systems)) system.Dispose();
    }
}
