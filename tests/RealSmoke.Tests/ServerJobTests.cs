/*
 * One short test per server job, through the mod as the stand-in game starts it, each on a small
 * world made for it. The stand-in has no projectile entity, so a stuck projectile is not run.
 * Smoke drifts at random, so positions are checked loosely: on the side it was vented to.
 */
using Newtonsoft.Json.Linq;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Server;
using Xunit;

namespace RealSmoke.Tests;

public class ServerJobTests
{
    const string Floor = """{ "code": "game:stone", "from": [0,0,0], "to": [15,0,15] }""";

    [Fact]
    public void PitKilnVentsAbove()
    {
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}}, { "code": "game:pitkiln", "from": [7,1,7] } ] }""");
        game.Run(2.5);
        // Every parcel has risen past y 2 and stays within 0.75 of the kiln's column centre (7.5,
        // 7.5) on both X and Z.
        Jobs.AllParcels(game, p => p.Position.Y > 2 && Jobs.Near(p, 7.5, 7.5, 0.75));
    }

    [Fact]
    public void CoveredPitKilnVentsSidewaysThroughItsOpenSide()
    {
        // A stone shell fills 6..8 on X and Z and 1..2 on Y. The air block at (8,1,7), on the east
        // face, is its only opening.
        using var game = TestGame.Start($$"""
            { "blocks": [ {{Floor}}, { "code": "game:stone", "from": [6,1,6], "to": [8,2,8] }, { "code": "game:air", "from": [8,1,7] },
              { "code": "game:pitkiln", "from": [7,1,7] } ] }
            """);
        game.Run(2.5);
        // x > 8 puts each parcel in the east opening block or past it, so none left through any
        // other side.
        Jobs.AllParcels(game, p => p.Position.X > 8);
    }

    [Fact]
    public void CoveredFurnaceVentsThroughItsFront()
    {
        // Faces north, so its front is south; it may vent only above or through the front.
        using var game = Jobs.StartWith($$"""
            { "blocks": [ {{Floor}}, { "code": "game:stone", "from": [7,2,7] }, { "code": "rstest:furnace-north", "from": [7,1,7] } ] }
            """, """
            [ { "code": "rstest:furnace", "variantgroups": [ { "code": "side", "states": [ "north" ] } ], "entityClass": "Generic", "sideSolid": { "all": false },
                "entityBehaviors": [ { "name": "Burning" }, { "name": "BlockEntityBehaviorRealSmokeEmitter", "properties": { "smokeProduction": 10,
                  "isSmoking": "IsBurning", "temperature": 900, "canVentSideways": false, "canVentFront": true } } ] } ]
            """);
        // The stone at (7,2,7) covers the top and sideways venting is off, so the south front is
        // the only way out.
        game.Run(2.5);
        // z > 8 is south of the furnace block, and the X bound keeps the parcels in line with its
        // front.
        Jobs.AllParcels(game, p => p.Position.Z > 8 && Math.Abs(p.Position.X - 7.5) < 0.75);
    }

    [Fact]
    public void CoveredPitKilnVentsTowardTheChimneyBesideIt()
    {
        // Open on all four sides; the chimney is reached only through the east one.
        using var game = TestGame.Start($$"""
            { "blocks": [ {{Floor}}, { "code": "game:stone", "from": [7,2,7] }, { "code": "realsmoke:chimney", "from": [8,3,7] } ] }
            """);
        game.Run(1.5); // the chimney finds its output before the fire's first chimney search
        // The kiln is only placed now, after the run above, so its first chimney search already
        // finds the chimney's output.
        game.SetBlock("game:pitkiln", new BlockPos(7, 1, 7));
        game.Run(2.5);
        // 7.75 is a quarter block east of the kiln's centre, toward the chimney's column at x = 8.
        Jobs.AllParcels(game, p => p.Position.X > 7.75);
    }

    [Fact]
    public void SealedPitKilnIsPutOut()
    {
        using var game = TestGame.Start($$"""
            { "blocks": [ {{Floor}}, { "code": "game:stone", "from": [6,1,6], "to": [8,2,8] }, { "code": "game:pitkiln", "from": [7,1,7] } ] }
            """);
        // The burning behaviour is fetched before any run, so the same object is checked while
        // burning and after going out.
        var fire = game.Server.World.GetBlockEntity(new BlockPos(7, 1, 7))!.GetBehavior<BEBehaviorBurning>()!;
        game.Run(5);
        Assert.True(fire.IsBurning); // at most 60 units stored: 6 ticks of production
        game.Run(3);
        Assert.False(fire.IsBurning);
        // Once the fire is out, no parcels are left alive.
        Assert.Equal(0, game.Smoke().ParcelCount);
    }

    [Fact]
    public void ChimneyPumpsSmokeFromBelowItToAboveIt()
    {
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}}, { "code": "realsmoke:chimney", "from": [7,2,7] } ] }""");
        // The parcel starts half a block below the chimney block at y = 2. After 1.5 s every
        // parcel must be above 2.7 and still over the chimney's column.
        Jobs.Emit(game, 7.5, 1.5, 7.5, 20);
        game.Run(1.5);
        Jobs.AllParcels(game, p => p.Position.Y > 2.7 && Jobs.Near(p, 7.5, 7.5, 0.75));
    }

    [Fact]
    public void HeldTorchSmokesAtThePlayersEyes()
    {
        // The player stands at y 1 holding a torch, so parcels above 2.5 are near eye level or
        // higher.
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}} ], "player": { "pos": [7.5, 1, 7.5], "held": "game:torch" } }""");
        game.Run(4);
        Jobs.AllParcels(game, p => p.Position.Y > 2.5 && Jobs.Near(p, 7.5, 7.5, 0.75));
    }

    [Fact]
    public void WornItemSmokesAtThePlayersEyes()
    {
        using var game = Jobs.StartWith($$"""{ "blocks": [ {{Floor}} ], "player": { "pos": [7.5, 1, 7.5] } }""", items: """
            [ { "code": "rstest:censer", "attributes": { "realSmokeCarried": { "smokeProduction": 4, "temperature": 500, "when": [ "worn" ] } } } ]
            """);
        // The censer goes straight into slot 3 of the character inventory and nothing is held, so
        // any smoke here comes from the "worn" case.
        game.ServerPlayer!.InventoryManager.GetOwnInventory("character")![3].Itemstack = new ItemStack(game.Server.World.GetItem(new AssetLocation("rstest:censer"))!);
        game.Run(3);
        Jobs.AllParcels(game, p => p.Position.Y > 2.5 && Jobs.Near(p, 7.5, 7.5, 0.75));
    }

    [Fact]
    public void DroppedTorchGetsTheBehaviourAndSmokes()
    {
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}} ] }""");
        // The behaviour must already be attached when the item entity spawns, before any game time
        // runs.
        Assert.True(Jobs.Drop(game, "game:torch", 7.5, 1, 7.5).HasBehavior<EntityBehaviorRealSmokeCarried>());
        game.Run(4);
        // The torch lies on the ground, so y > 1 only asks that the smoke sits above the floor.
        Jobs.AllParcels(game, p => p.Position.Y > 1 && Jobs.Near(p, 7.5, 7.5, 0.75));
    }

    [Fact]
    public void EntityEmitterSmokesAboveIt()
    {
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}} ] }""");
        Jobs.SpawnType(game, """{ "code": "rstest:smoker", "server": { "behaviors": [ { "code": "realsmokeemitter", "smokeProduction": 4, "temperature": 600 } ] } }""", 7.5, 1, 7.5);
        game.Run(3);
        // This range is 1.25, looser than the 0.75 used for blocks, around the spawned entity's
        // column.
        Jobs.AllParcels(game, p => p.Position.Y > 1.5 && Jobs.Near(p, 7.5, 7.5, 1.25));
    }

    [Fact]
    public void DenseSmokeTakesTheSurvivalPlayersAirAndGivesItBack()
    {
        // Shut in the cell, the player has the smoke kept at their eyes, with no room for it to
        // drift away.
        using var game = TestGame.Start(Jobs.Cell);
        var breath = game.ServerPlayer!.Entity.GetBehavior<EntityBehaviorBreathe>()!;
        game.Run(2.8);
        Jobs.Emit(game, 7.5, 2.5, 7.5, 64); // at the eyes just before the first check at 3 s
        game.Run(1);
        // At 3.8 s one dense check has already taken the air.
        Assert.False(breath.HasAir);
        var talked = game.ServerPlayer.Entity.talkUtil.Talked;
        Assert.Empty(talked);
        // A parcel cools and sinks below the eyes within some 3 s, so more smoke follows until the
        // first cough, on the 15th dense check, at 10.5 s.
        for (int i = 0; i < 4; i++)
        {
            Jobs.Emit(game, 7.5, 2.5, 7.5, 64);
            game.Run(2);
        }
        // The loop ends at 2.8 + 1 + 4 × 2 = 11.8 s, past the first cough, and exactly one talk, a
        // cough, has happened.
        Assert.Equal(EnumTalkType.Cough, Assert.Single(talked));
        game.Command("/realsmoke despawn");
        game.Run(2.5);
        // After the despawn, 2.5 s without smoke gives the air back.
        Assert.True(breath.HasAir);
    }

    [Fact]
    public void CommandsReplyAsTheModWrites()
    {
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}}, { "code": "game:pitkiln", "from": [7,1,7] } ], "player": { "pos": [3.5, 1, 3.5] } }""");
        game.Run(2.5);
        int count = game.Smoke().ParcelCount;
        Assert.NotEqual(0, count);
        // The command's own status stays empty. The count arrives later as a chat line, which the
        // 0.1 s run delivers.
        Assert.Equal("", game.Command("/realsmoke count")!.StatusMessage);
        game.Run(0.1);
        // The player stands close enough that the client holds the same count as the server.
        Assert.Equal($"Alive smoke parcels: {count} on the server, {count} on this client.", game.ChatLines[^1]);
        Assert.Equal($"Despawned {count} smoke parcels.", game.Command("/realsmoke despawn")!.StatusMessage);
        Assert.Equal("RealSmoke temporarily disabled. Persistent changes can be made via the modconfig file.", game.Command("/realsmoke disable")!.StatusMessage);
        game.Run(2.5);
        // While disabled, 2.5 s is long enough for the kiln's parcels to be gone.
        Assert.Equal(0, game.Smoke().ParcelCount);
        Assert.Equal("RealSmoke temporarily enabled. Persistent changes can be made via the modconfig file.", game.Command("/realsmoke enable")!.StatusMessage);
        game.Run(2.5);
        Assert.NotEqual(0, game.Smoke().ParcelCount);
        // With no range given, the markers cover 32 blocks.
        Assert.Equal("Authoritative parcel markers enabled within 32 blocks.", game.Command("/realsmoke debug")!.StatusMessage);
        game.Run(0.3);
        Assert.NotEmpty(RenderRecorder.Current.Lines);
        Assert.Equal("Authoritative parcel markers disabled.", game.Command("/realsmoke debug")!.StatusMessage);
    }

    [Fact]
    public void QueryApiAnswersOtherModsUntilDispose()
    {
        // No using here, because the test calls Dispose itself and then checks the cache it
        // captured earlier.
        var game = TestGame.Start($$"""{ "blocks": [ {{Floor}} ] }""");
        var cache = game.Server.ObjectCache;
        Jobs.Emit(game, 7.5, 3.5, 7.5, 20);
        var amountNear = (Func<double, double, double, double, int>)cache["realsmoke:smokeAmountNear"];
        var isSmokeNear = (Func<double, double, double, double, int, bool>)cache["realsmoke:isSmokeNear"];
        // All 20 units were emitted at y 3.5, within radius 2 of the queried point at y 3.
        Assert.Equal(20, amountNear(7.5, 3, 7.5, 2));
        Assert.True(isSmokeNear(7.5, 3, 7.5, 2, 20));
        // 20 passes and 21 fails, so the threshold counts as reached when the amount equals it.
        Assert.False(isSmokeNear(7.5, 3, 7.5, 2, 21));
        game.Dispose();
        Assert.DoesNotContain("realsmoke:smokeAmountNear", cache.Keys);
        Assert.DoesNotContain("realsmoke:isSmokeNear", cache.Keys);
    }

    [Fact]
    public void AssetsFinalizeLogsABadRealSmokeCarriedAttribute()
    {
        using var game = Jobs.StartWith($$"""{ "blocks": [ {{Floor}} ] }""", items: """
            [ { "code": "rstest:badtorch", "attributes": { "realSmokeCarried": { "smokeProduction": 0, "temperature": 600, "when": [ "held" ] } } } ]
            """);
        // A smokeProduction of 0 is rejected, and the message is logged at error level while the
        // assets are finalized.
        Assert.Contains((EnumLogType.Error, "RealSmoke: realSmokeCarried.smokeProduction on rstest:badtorch must be a whole number of at least 1; the item gives no smoke."),
            game.Server.Logger.Entries);
    }

    [Fact]
    public void SavedLegacySmokeEntityIsRetired()
    {
        using var game = TestGame.Start($$"""{ "blocks": [ {{Floor}} ], "entities": [ { "code": "realsmoke:smoke", "pos": [7.5, 2, 7.5] } ] }""");
        var legacy = Assert.Single(game.Server.World.LoadedEntities.OfType<EntitySmokeLegacy>());
        game.Run(0.1);
        // After 0.1 s the loaded legacy entity is gone, with Removed as its despawn reason.
        Assert.DoesNotContain(legacy, game.Server.World.LoadedEntities);
        Assert.Equal(EnumDespawnReason.Removed, legacy.DespawnReason!.Reason);
    }
}

/// <summary>Worlds, parcels and entities for the server tests.</summary>
internal static class Jobs
{
    /// <summary>The player shut in a cell one block wide and two high at (7, 1..2, 7).</summary>
    public const string Cell = """
        { "blocks": [ { "code": "game:stone", "from": [6,0,6], "to": [8,3,8] }, { "code": "game:air", "from": [7,1,7], "to": [7,2,7] } ],
          "player": { "pos": [7.5, 1, 7.5] } }
        """;

    /// <summary>As TestGame.Start, with block and item types (JSON arrays) added to the game's before the mod starts; no held item.</summary>
    public static StandInGame StartWith(string worldJson, string blocks = "[]", string items = "[]")
    {
        // Resetting the recorder keeps draws left by an earlier game out of this game's frames.
        RenderRecorder.Reset();
        // Each game gets its own data folder under the temp path, named by a fresh GUID.
        var game = new StandInGame(Path.Combine(Path.GetTempPath(), "realsmoke-tests", Guid.NewGuid().ToString("N")));
        new StandInAssets(Path.Combine(Path.GetDirectoryName(typeof(ModSystem).Assembly.Location)!, "assets")).AddTo(game);
        // The extra types are added before Start, so the mod sees them when it starts and checks
        // assets such as realSmokeCarried.
        foreach (var type in JArray.Parse(blocks)) game.AddBlockType((JObject)type);
        foreach (var type in JArray.Parse(items)) game.AddItemType((JObject)type);
        game.Start(typeof(ModSystem).Assembly);
        var world = JObject.Parse(worldJson);
        foreach (var fill in world["blocks"] ?? new JArray())
        {
            // Fills cover from..to on each axis, ends included, and to defaults to from, which
            // places one block. Fills run in listed order, so a later one overwrites an earlier
            // one.
            int[] from = fill["from"]!.ToObject<int[]>()!, to = (fill["to"] ?? fill["from"])!.ToObject<int[]>()!;
            for (int x = from[0]; x <= to[0]; x++)
                for (int y = from[1]; y <= to[1]; y++)
                    for (int z = from[2]; z <= to[2]; z++) game.SetBlock((string)fill["code"]!, new BlockPos(x, y, z));
        }
        // A player joins only when the world gives a position.
        if (world["player"]?["pos"]?.ToObject<double[]>() is { } pos)
            game.Join(game.EntityTypes[new AssetLocation("game:player")], new Vec3d(pos[0], pos[1], pos[2]));
        return game;
    }

    public static List<SmokeParcelState> Parcels(StandInGame game)
    {
        var states = new List<SmokeParcelState>();
        // The centre (8,8,8) with both ranges at 512 takes in every parcel of these 16-block
        // worlds. The handle list is thrown away.
        game.Smoke().CopyParcelsInRange(new Vec3d(8, 8, 8), 512, 512, new List<SmokeParcelHandle>(), states);
        return states;
    }

    /// <summary>There is smoke, and every parcel is where it should be.</summary>
    public static void AllParcels(StandInGame game, Func<SmokeParcelState, bool> where)
    {
        var parcels = Parcels(game);
        // Assert.All passes on an empty list, so smoke must exist before the positions mean
        // anything.
        Assert.NotEmpty(parcels);
        Assert.All(parcels, p => Assert.True(where(p), $"parcel at {p.Position}"));
    }

    /// <summary>
    /// The check is a square around (x, z), not a circle. X and Z are tested separately, with the
    /// edges included.
    /// </summary>
    public static bool Near(SmokeParcelState parcel, double x, double z, double range)
        => Math.Abs(parcel.Position.X - x) <= range && Math.Abs(parcel.Position.Z - z) <= range;

    /// <summary>A still parcel at the world's temperature.</summary>
    public static void Emit(StandInGame game, double x, double y, double z, int amount)
        => Assert.True(game.Smoke().TryEmitParcel(SmokeParcelOperations.Create(new FastVec3d(x, y, z), default, amount,
            game.Server.World.Temperature, new SmokeContent(0.5f, 0.2f, 0.1f), (float)y, (int)y), out _));

    /// <summary>A stack of the item or block lying on the ground, spawned (or loaded) on both sides; the server's entity.</summary>
    public static Entity Drop(StandInGame game, string code, double x, double y, double z, bool loaded = false)
        => game.SpawnEntity(StandInEntities.ItemType, new Vec3d(x, y, z), entity =>
        {
            // The code is looked up as an item first and as a block only when no item has it.
            var location = new AssetLocation(code);
            ((EntityItem)entity).Itemstack = new ItemStack((CollectibleObject?)game.Server.World.GetItem(location) ?? game.Server.World.GetBlock(location)!);
            entity.OnGround = true;
        }, loaded).Server;

    public static Entity SpawnType(StandInGame game, string typeJson, double x, double y, double z)
        => game.SpawnEntity(StandInEntities.LoadType(JObject.Parse(typeJson)), new Vec3d(x, y, z)).Server;

    /// <summary>The parcel counts on the server and the client, from /realsmoke count's chat line.</summary>
    public static (int Server, int Client) Counts(StandInGame game)
    {
        // DeliverPending hands over the reply packet without running game time.
        game.Command("/realsmoke count");
        game.Client.Network.DeliverPending();
        var words = game.ChatLines[^1].Split(' ');
        // "Alive smoke parcels: 5 on the server, 4 on this client." splits so that word 3 is "5"
        // and word 7 is "4".
        return (int.Parse(words[3]), int.Parse(words[7]));
    }
}
