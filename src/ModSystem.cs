/*
 * Wires the mod into the game on both sides. StartPre loads the mod config and applies Harmony
 * patches. Start registers behavior classes and the shared network channel with its four message
 * types. The side-specific starts then attach handlers: the server builds the SmokeController, the
 * replication service and the cross-mod query API and drives them from one 20 ms tick, while the
 * client turns incoming batches into particles, debug markers and chat replies. A one-second poll
 * on each side re-reads config files, and on the server a changed Enabled flag is broadcast to
 * every client.
 */
using HarmonyLib;
using RealSmoke.Config;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Server;

namespace RealSmoke;

/// <summary>
/// Entry point for the RealSmoke mod.
/// </summary>
public class ModSystem : Vintagestory.API.Common.ModSystem
{
    /// <summary>Mod identifier. Keep in sync with modinfo.json.</summary>
    public const string ModId = "realsmoke";
    /// <summary>
    /// The Harmony id equals the mod id, so StartPre can detect whether patches under it already
    /// exist before patching.
    /// </summary>
    private const string HarmonyId = ModId;
    /// <summary>
    /// Both sides look the channel up by this name after Start has registered it, so the name must
    /// be identical on client and server.
    /// </summary>
    private const string ParcelReplicationChannelName = "realsmokeparcels";
    private const int ConfigPollIntervalMilliseconds = 1000;
    /// <summary>
    /// Bounds for the debug radius argument; IsValidCommandRadius accepts 1 through 1500 inclusive.
    /// </summary>
    private const int MinimumCommandRadius = 1;
    private const int MaximumCommandRadius = 1500;
    private const int DefaultDebugRadius = 32;

    /// <summary>
    /// Set only on the instance that actually applied patches, so Dispose unpatches at most once.
    /// </summary>
    private Harmony? harmony;
    private ICoreServerAPI? sapi;
    private ICoreClientAPI? capi;
    /// <summary>
    /// Created in StartServerSide and left null on a client, which is why server-only members reach
    /// it with null-forgiving access.
    /// </summary>
    private SmokeController? smokeController;
    private IServerNetworkChannel? parcelReplicationChannel;
    private SmokeParcelReplicationService? replicationService;
    private SmokeParcelDebugRenderer? debugRenderer;

    /// <summary>
    /// Server-side smoke simulation. Used by RealSmoke behaviors
    /// and by the cross-mod query registration.
    /// </summary>
    public SmokeController? SmokeController => smokeController;

    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);
        // The config is loaded before anything reads RealSmokeConfig.Instance, and the Enabled
        // state is published from the freshly loaded values before any side-specific start runs.
        ConfigManager.EnsureModConfigLoaded(api);
        ConfigManager.PublishEnabled(api);

        // If patches under this id already exist, for example from another instance of this system
        // in the same process, patching is skipped and harmony stays null.
        if (!Harmony.HasAnyPatches(HarmonyId))
        {
            harmony = new Harmony(HarmonyId);
            harmony.PatchAll(typeof(ModSystem).Assembly);
        }
    }

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterEntity("EntitySmoke", typeof(EntitySmokeLegacy));

        api.RegisterEntityBehaviorClass(
            "entityasphyxiate",
            typeof(EntityBehaviorAsphyxiate));
        api.RegisterEntityBehaviorClass(
            "realsmokecarried",
            typeof(EntityBehaviorRealSmokeCarried));
        api.RegisterEntityBehaviorClass(
            "realsmokeemitter",
            typeof(EntityBehaviorRealSmokeEmitter));

        api.RegisterBlockEntityBehaviorClass(
            "BlockEntityBehaviorRealSmokeEmitter",
            typeof(BlockEntityBehaviorRealSmokeEmitter));
        api.RegisterBlockEntityBehaviorClass(
            BlockEntityBehaviorRealGasPump.ClassName,
            typeof(BlockEntityBehaviorRealGasPump));
        api.RegisterBlockEntityBehaviorClass(
            "BlockEntityBehaviorSmokeWisps",
            typeof(BlockEntityBehaviorSmokeWisps));
        api.RegisterBlockBehaviorClass(
            "SmokeWisps",
            typeof(BlockBehaviorSmokeWisps));
        // Start runs on both sides, so the channel and its message types exist on each before
        // StartClientSide attaches handlers and StartServerSide sends packets.
        var parcelReplicationChannel = api.Network.RegisterChannel(
            ParcelReplicationChannelName);
        parcelReplicationChannel.RegisterMessageType<SmokeParcelReplicationBatch>();
        parcelReplicationChannel.RegisterMessageType<SmokeParcelDebugBatch>();
        parcelReplicationChannel.RegisterMessageType<SmokeConfigUpdate>();
        parcelReplicationChannel.RegisterMessageType<SmokeParcelCountReport>();
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        base.AssetsFinalize(api);

        // Item stack attributes are server-owned. Compile the item catalog
        // there only.
        if (api.Side != EnumAppSide.Server) return;
        // Each collectible is passed through CarriedSmokeConfig.For once, with the logger for
        // reporting; the returned value is not kept here.
        foreach (var collectible in api.World.Collectibles)
            CarriedSmokeConfig.For(collectible, api.Logger);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        capi = api;

        // The client preference file must exist before its first re-read.
        ClientConfigManager.TryToLoadClientConfig(api);

        var parcelDebugState = new SmokeParcelDebugState();
        var particleSpawner = new SmokeParcelParticleSpawner(api, 0.2f);
        var parcelReplicationChannel = api.Network.GetChannel(
            ParcelReplicationChannelName);
        // The count handler adds this client's own replica count to the server figure, so the chat
        // line compares both. A config update overwrites the client's Enabled flag with the
        // server's value.
        parcelReplicationChannel.SetMessageHandler<SmokeParcelReplicationBatch>(
                particleSpawner.OnReplicationReceived)
            .SetMessageHandler<SmokeParcelDebugBatch>(parcelDebugState.Apply)
            .SetMessageHandler<SmokeConfigUpdate>(update =>
                RealSmokeConfig.Instance.Enabled = update.Enabled)
            .SetMessageHandler<SmokeParcelCountReport>(report =>
                api.ShowChatMessage(
                    $"Alive smoke parcels: {report.ServerParcelCount} on the server, "
                    + $"{particleSpawner.ReplicaCount} on this client."));
        debugRenderer = new SmokeParcelDebugRenderer(api, parcelDebugState);
        api.Event.RegisterRenderer(
            debugRenderer,
            EnumRenderStage.Opaque,
            "realsmoke-parcel-debug");
        // The spawner ticks every 10 ms, independently of the one-second preference poll below.
        api.Event.RegisterGameTickListener(particleSpawner.OnTick, SmokeParcelParticleSpawner.SliceMilliseconds);
        api.Event.RegisterGameTickListener(_ =>
            {
                ClientConfigManager.PollClientConfig(api);
            },
            ConfigPollIntervalMilliseconds);
        RegisterClientCommands(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        sapi = api;
        // The controller must exist first because the replication service and the query API both
        // capture it.
        smokeController = new SmokeController(api);
        parcelReplicationChannel = api.Network.GetChannel(
            ParcelReplicationChannelName);
        replicationService = new SmokeParcelReplicationService(
            api, smokeController, parcelReplicationChannel);
        // The thread id captured here belongs to the thread running StartServerSide, and
        // SmokeQueryApi rejects calls made from any other thread.
        var smokeQueryApi = new SmokeQueryApi(
            sphere => smokeController.GetSmokeAmount(in sphere),
            System.Environment.CurrentManagedThreadId);
        smokeQueryApi.Publish(api.ObjectCache);
        // One 20 ms listener advances the simulation slice, the replication slice and the emitter
        // schedule through serverSchedule, so all three are driven from one place.
        api.Event.RegisterGameTickListener(delta =>
        {
            serverSchedule.Advance(delta,
                smokeController.AdvanceServerSlice,
                replicationService.OnReplicationSliceTick,
                EmitterTickSchedule.Advance);
        }, SmokeServerSchedule.SliceMilliseconds);

        // Both spawned and loaded entities are checked, so entities restored from saved chunks get
        // the carried-smoke behavior as well as new ones.
        api.Event.OnEntitySpawn += entity =>
            EntityBehaviorRealSmokeCarried.AttachIfCarryingSmoke(entity, api.Logger);
        api.Event.OnEntityLoaded += entity =>
            EntityBehaviorRealSmokeCarried.AttachIfCarryingSmoke(entity, api.Logger);

        // Polling and then publishing means a hand edit of the mod config file reaches clients
        // within about one second.
        api.Event.RegisterGameTickListener(_ =>
        {
            ConfigManager.PollModConfig(api);
            PublishConfigIfChanged();
        }, ConfigPollIntervalMilliseconds);
        RegisterCommands(api);
    }

    public override void Dispose()
    {
        // Side-specific steps below are guarded, because only one side's fields are set on a given
        // instance.
        ClientConfigManager.UnloadModClientConfig();
        ConfigManager.UnloadModConfig();
        if (debugRenderer != null)
            capi?.Event.UnregisterRenderer(debugRenderer, EnumRenderStage.Opaque);
        // Query keys are withdrawn before the controller is disposed, so other mods lose access
        // first.
        if (sapi != null)
            SmokeQueryApi.Withdraw(sapi.ObjectCache);
        smokeController?.Dispose();
        // Does nothing unless this instance applied the patches in StartPre.
        harmony?.UnpatchAll(HarmonyId);
        base.Dispose();
    }

    private void RegisterCommands(ICoreServerAPI api)
    {
        // Every subcommand needs the controlserver privilege. count and debug also need a player
        // caller, because their replies are sent to that player; debug's radius defaults to 32
        // when omitted.
        api.ChatCommands.Create("realsmoke")
            .RequiresPrivilege(Privilege.controlserver)
            .WithDescription("Commands for RealSmoke mod.")
            .BeginSub("disable")
                .WithDescription("Disables RealSmoke temporarily, removing all smoke and pausing smoke emission.")
                .HandleWith(_ =>
                {
                    SetEnabled(false);
                    return TextCommandResult.Success("RealSmoke temporarily disabled. Persistent changes can be made via the modconfig file.");
                })
            .EndSub()
            .BeginSub("enable")
                .WithDescription("Enables RealSmoke mod.")
                .HandleWith(_ =>
                {
                    SetEnabled(true);
                    return TextCommandResult.Success("RealSmoke temporarily enabled. Persistent changes can be made via the modconfig file.");
                })
            .EndSub()
            .BeginSub("despawn")
                .WithDescription("Despawns every smoke parcel in the world.")
                .HandleWith(_ => DespawnAllSmoke())
            .EndSub()
            .BeginSub("count")
                .WithDescription(
                    "Reports how many smoke parcels are alive on the "
                    + "server and on your client.")
                .RequiresPlayer()
                .HandleWith(args => ReportParcelCount((IServerPlayer)args.Caller.Player))
            .EndSub()
            .BeginSub("debug")
                .WithDescription(
                    "Toggles authoritative parcel markers. "
                    + "Usage: /realsmoke debug [radius]")
                .WithArgs(api.ChatCommands.Parsers.OptionalInt(
                    "radius", DefaultDebugRadius))
                .RequiresPlayer()
                .HandleWith(args
                    => ToggleParcelDebug(
                        (IServerPlayer)args.Caller.Player,
                        (args[0] as int?) ?? DefaultDebugRadius))
            .EndSub();
    }

    /// <summary>Adds client-private visual preferences.</summary>
    private static void RegisterClientCommands(ICoreClientAPI api)
    {
        // Runs with only the chat privilege and changes just this client's own particle shape.
        api.ChatCommands.Create("realsmoke")
            .RequiresPrivilege(Privilege.chat)
            .WithDescription("Client-side RealSmoke preferences.")
            .BeginSub("square")
            .WithDescription("Draws smoke particles as flat squares.")
            .HandleWith(_ => SetParticleShape(api, true))
            .EndSub()
            .BeginSub("round")
            .WithDescription("Draws smoke particles as spheres.")
            .HandleWith(_ => SetParticleShape(api, false))
            .EndSub();
    }

    private static TextCommandResult SetParticleShape(ICoreClientAPI api, bool square)
    {
        // The preference goes through ClientConfigManager, the same store the one-second client
        // poll re-reads.
        ClientConfigManager.SetSquareSmokeParticles(api, square);
        return TextCommandResult.Success(
            square ? "Smoke particles are now square." : "Smoke particles are now round.");
    }

    /// <summary>
    /// Example: 32 passes, while 0 and 1501 fail.
    /// </summary>
    private static bool IsValidCommandRadius(int radius)
        => radius is >= MinimumCommandRadius and <= MaximumCommandRadius;

    private static TextCommandResult InvalidRadius()
        => TextCommandResult.Error(
            $"Radius must be between {MinimumCommandRadius} and "
            + $"{MaximumCommandRadius} blocks.");

    private TextCommandResult DespawnAllSmoke()
    {
        // Commands are registered in StartServerSide after smokeController is created, so it is
        // set whenever this handler runs.
        var removed = smokeController!.DespawnAllSmoke();
        return TextCommandResult.Success($"Despawned {removed} smoke parcels.");
    }

    private TextCommandResult ReportParcelCount(IServerPlayer player)
    {
        var report = new SmokeParcelCountReport
        {
            ServerParcelCount = smokeController!.ParcelCount
        };
        // The client prints the count together with its own replica count, so the command itself
        // returns an empty success message.
        parcelReplicationChannel!.SendPacket(report, player);
        return TextCommandResult.Success(string.Empty);
    }

    private TextCommandResult ToggleParcelDebug(IServerPlayer player, int radius)
    {
        if (!IsValidCommandRadius(radius)) return InvalidRadius();
        // The returned flag picks the reply: true means markers are now on for this player.
        var enabled = replicationService!.ToggleDebug(player, radius);
        return TextCommandResult.Success(enabled
            ? $"Authoritative parcel markers enabled within {radius} blocks."
            : "Authoritative parcel markers disabled.");
    }

    private void SetEnabled(bool enabled)
    {
        // Sets the in-memory flag, then shares it through the same path the config poll uses.
        RealSmokeConfig.Instance.Enabled = enabled;
        PublishConfigIfChanged();
    }

    private void PublishConfigIfChanged()
    {
        // Broadcasts only when ConfigManager reports a change, so polls with no edit send nothing.
        if (!ConfigManager.PublishIfChanged(sapi)) return;
        parcelReplicationChannel!.BroadcastPacket(new SmokeConfigUpdate
        {
            Enabled = RealSmokeConfig.Instance.Enabled
        });
    }
    /// <summary>
    /// Field initializers run before any Start method, so serverSchedule exists when the server
    /// tick listener first fires, even though it is declared last.
    /// </summary>
    private readonly SmokeServerSchedule serverSchedule =
        new SmokeServerSchedule();
    /// <summary>One scheduler for steady gaseous streams across all pumps.</summary>
    public EmitterTickSchedule EmitterTickSchedule { get; } =
        new EmitterTickSchedule();
}
