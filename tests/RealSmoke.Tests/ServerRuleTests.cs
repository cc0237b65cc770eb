/*
 * The rules and error paths the server jobs rest on: when a vent is refused and when a fire is put
 * out, the debug radius and the privilege, the query API's inputs and thread, the pump's idle
 * cases, which carried smoke the config switches off, bad smoke attributes on items and entities,
 * asphyxiation outside survival and after a clear recheck, and the replication range.
 */
using RealSmoke.Config;
using RealSmoke.Smoke;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace RealSmoke.Tests;

/// <summary>
/// Each fact builds a fresh game and disposes it through its using declaration. Some facts change
/// RealSmokeConfig.Instance, which is shared across the whole process, so they depend on the serial
/// test run that TestGame sets up.
/// </summary>
public class ServerRuleTests
{
    [Fact]
    public void VentIsRefusedIntoASolidFaceACrowdedHalfOrAnUnloadedChunk()
    {
        // The only block is stone at (31,2,7), directly above the source at (31,1,7), so venting
        // upward meets a solid face.
        using var game = TestGame.Start("""{ "blocks": [ { "code": "game:stone", "from": [31,2,7] } ] }""");
        var (source, content) = (new BlockPos(31, 1, 7), SmokeUtils.ContentAtTemperature(250));
        // The local wrapper varies only the target's x and y. The source, z of 7, temperature 250
        // and content stay fixed, and amount is passed by ref so the test sees what is left after
        // each call.
        bool Vent(int x, int y, ref int amount)
            => SmokeUtils.TryVentSmoke(game.Server.World, game.Smoke(), game.Server.World.Rand, source, 0.5, null, new BlockPos(x, y, 7), 250, content, ref amount);
        // Each expectation is a tuple of the returned bool and the amount after the call. A
        // refusal leaves amount at 20; a success lowers it by what was vented.
        int amount = 20;
        Assert.Equal((false, 20), (Vent(31, 2, ref amount), amount)); // stone above
        Assert.Equal((true, 0), (Vent(30, 1, ref amount), amount)); // open air to the west takes it all
        // Amount is set back to 20, so this second vent west fails only because of the parcel the
        // first vent left there.
        amount = 20;
        Assert.Equal((false, 20), (Vent(30, 1, ref amount), amount)); // 20 units now sit in its near half
        // With 32-block chunk columns, column x 1 begins at block 32, so the source's east
        // neighbour at x 32 lies in the unloaded column.
        game.Server.World.UnloadColumn(1, 0);
        Assert.Equal((false, 20), (Vent(32, 1, ref amount), amount)); // east lies in the unloaded column
        // Only the successful vent to the west made a parcel; none of the three refusals added
        // one.
        Assert.Equal(1, game.Smoke().ParcelCount);
    }

    [Fact]
    public void FireIsPutOutOnceItsBacklogPassesSixTicksOfProductionOrTwentyFourForMultiVents()
    {
        // Each pair of asserts sits on either side of a limit: 6 × 10 = 60 for a single vent and
        // 24 × 10 = 240 for a multi-vent. Reaching the limit keeps the fire lit; only exceeding it
        // puts the fire out.
        Assert.False(SmokeUtils.ShouldExtinguish(60, 10, isMultiVent: false));
        Assert.True(SmokeUtils.ShouldExtinguish(61, 10, isMultiVent: false));
        Assert.False(SmokeUtils.ShouldExtinguish(240, 10, isMultiVent: true));
        Assert.True(SmokeUtils.ShouldExtinguish(241, 10, isMultiVent: true));
        Assert.False(SmokeUtils.ShouldExtinguish(18, 1, isMultiVent: false)); // small fires get at least 3 × 6
        Assert.True(SmokeUtils.ShouldExtinguish(19, 1, isMultiVent: false));
    }

    [Fact]
    public void DebugRadiusMustLieIn1To1500AndCommandsNeedControlServer()
    {
        using var game = TestGame.Start("""{ "player": { "pos": [7.5, 1, 7.5] } }""");
        // Both values just outside 1..1500 get the same error status and message.
        foreach (string radius in new[] { "0", "1501" })
            Assert.Equal((EnumCommandStatus.Error, "Radius must be between 1 and 1500 blocks."), Reply(game.Command("/realsmoke debug " + radius)!));
        Assert.Equal("Authoritative parcel markers enabled within 1 blocks.", game.Command("/realsmoke debug 1")!.StatusMessage);
        // The same command with a different radius turns the markers off when they are on. Sending
        // it again turns them back on, so debug acts as a toggle.
        Assert.Equal("Authoritative parcel markers disabled.", game.Command("/realsmoke debug 1500")!.StatusMessage);
        Assert.Equal("Authoritative parcel markers enabled within 1500 blocks.", game.Command("/realsmoke debug 1500")!.StatusMessage);
        // With only chat privilege, disable is refused and the config still reports Enabled, so
        // the privilege check comes before the command's effect.
        game.Privileges = new[] { Privilege.chat };
        Assert.Equal(EnumCommandStatus.Error, game.Command("/realsmoke disable")!.Status);
        Assert.True(RealSmokeConfig.Instance.Enabled);

        static (EnumCommandStatus, string) Reply(TextCommandResult result) => (result.Status, result.StatusMessage);
    }

    [Fact]
    public void QueryApiClampsTheRadiusAnswersZeroForBadInputAndRefusesOtherThreads()
    {
        using var game = TestGame.Start("""{ "blocks": [] }""");
        Jobs.Emit(game, 7.5, 3.5, 7.5, 20);
        // The query functions are fetched from the server's ObjectCache by string key and cast to
        // delegates. The cast throws if the registered signature differs.
        var amountNear = (Func<double, double, double, double, int>)game.Server.ObjectCache["realsmoke:smokeAmountNear"];
        var isSmokeNear = (Func<double, double, double, double, int, bool>)game.Server.ObjectCache["realsmoke:isSmokeNear"];
        // The requested radius of 100 is cut to 16. The point 22.5 − 7.5 = 15 blocks away is
        // inside it; the one at 24.5 − 7.5 = 17 is not.
        Assert.Equal(20, amountNear(22.5, 3.5, 7.5, 100)); // 15 away: inside the 16 the radius is cut to
        Assert.Equal(0, amountNear(24.5, 3.5, 7.5, 100)); // 17 away
        // A NaN coordinate, a negative radius and an infinite radius all answer 0 rather than
        // throwing.
        Assert.Equal(0, amountNear(double.NaN, 3.5, 7.5, 2));
        Assert.Equal(0, amountNear(7.5, 3.5, 7.5, -1));
        Assert.Equal(0, amountNear(7.5, 3.5, 7.5, double.PositiveInfinity));
        Assert.False(isSmokeNear(24.5, 3.5, 7.5, 2, 0)); // no smoke is never "smoke near", whatever the minimum
        // A negative minimum at the emission point answers true, because the 20 units there are
        // real smoke.
        Assert.True(isSmokeNear(7.5, 3.5, 7.5, 2, -5));
        Exception? offThread = null;
        // The lambda stores the exception in offThread, and Join completes before the assert reads
        // it. A call from a thread other than the server's is expected to raise
        // InvalidOperationException.
        var thread = new Thread(() => offThread = Record.Exception(() => amountNear(7.5, 3.5, 7.5, 2)));
        thread.Start();
        thread.Join();
        Assert.IsType<InvalidOperationException>(offThread);
    }

    [Fact]
    public void PumpMovesNothingWhenItsOutputIsClosedOrItIsNotWorking()
    {
        // There are two air cells over stone. The one at (4,1,4) sits under a chimney capped by
        // stone at y 3. The one at (10,1,10) sits under a block whose pump behaviour is set with
        // isWorking false.
        using var game = Jobs.StartWith("""
            { "blocks": [ { "code": "game:stone", "from": [3,0,3], "to": [11,1,11] }, { "code": "game:air", "from": [4,1,4] }, { "code": "game:air", "from": [10,1,10] },
              { "code": "realsmoke:chimney", "from": [4,2,4] }, { "code": "game:stone", "from": [4,3,4] }, { "code": "rstest:idlechimney", "from": [10,2,10] } ] }
            """, """
            [ { "code": "rstest:idlechimney", "entityClass": "Generic", "entityBehaviors": [ { "name": "BlockEntityBehaviorRealGasPump", "properties": { "isWorking": "false" } } ] } ]
            """);
        Jobs.Emit(game, 4.5, 1.5, 4.5, 20);
        Jobs.Emit(game, 10.5, 1.5, 10.5, 20);
        game.Run(2.5);
        // After 2.5 s both parcels still exist, and every parcel stays below y 2, the level of the
        // pump blocks.
        Assert.Equal(2, Jobs.Parcels(game).Count);
        Jobs.AllParcels(game, p => p.Position.Y < 2);
    }

    [Fact]
    public void OnlyGroundSmokeOutlivesDisableEquippedEmittersAndOnlySmokingItemsAreAttached()
    {
        using var game = TestGame.Start("""{ "player": { "pos": [3.5, 1, 3.5], "held": "game:torch" } }""");
        // With equipped emitters disabled, the torch the player holds gives no smoke, while a
        // dropped torch still does.
        RealSmokeConfig.Instance.DisableEquippedEmitters = true;
        // Dropped stone gets no carried behaviour; only the dropped torch does.
        Assert.False(Jobs.Drop(game, "game:stone", 7.5, 1, 7.5).HasBehavior<EntityBehaviorRealSmokeCarried>());
        Assert.True(Jobs.Drop(game, "game:torch", 11.5, 1, 11.5, loaded: true).HasBehavior<EntityBehaviorRealSmokeCarried>());
        game.Run(4);
        // Every parcel is expected within 2 blocks of the dropped torch.
        Jobs.AllParcels(game, p => Jobs.Near(p, 11.5, 11.5, 2)); // none from the player at (3.5, 3.5)
    }

    [Fact]
    public void BadRealSmokeCarriedAttributesAreLoggedAndTheirItemsGiveNoSmoke()
    {
        // Three items are defined: one with a non-numeric temperature, one whose when names no
        // known value, and one whose when mixes a known and an unknown value.
        using var game = Jobs.StartWith("""{ "player": { "pos": [7.5, 1, 7.5] } }""", items: """
            [ { "code": "rstest:hottorch", "attributes": { "realSmokeCarried": { "smokeProduction": 4, "temperature": "hot", "when": [ "held" ] } } },
              { "code": "rstest:oddtorch", "attributes": { "realSmokeCarried": { "smokeProduction": 4, "temperature": 600, "when": [ "sometimes" ] } } },
              { "code": "rstest:smokytorch", "attributes": { "realSmokeCarried": { "smokeProduction": 4, "temperature": 600, "when": [ "held", "smoky" ] } } } ]
            """);
        var errors = game.Server.Logger.Entries.Where(e => e.Level == EnumLogType.Error).Select(e => e.Message).ToList();
        Assert.Contains("RealSmoke: realSmokeCarried.temperature on rstest:hottorch must be a finite number; the item gives no smoke.", errors);
        Assert.Contains("RealSmoke: realSmokeCarried.when on rstest:oddtorch must list at least one of held, worn or ground; the item gives no smoke.", errors);
        Assert.Contains("RealSmoke: realSmokeCarried.when on rstest:smokytorch has unknown value 'smoky', which is ignored.", errors);
        // The item with the bad temperature gives no smoke while held. The item with one bad when
        // value still smokes, because held remains valid.
        game.Hold("rstest:hottorch");
        game.Run(2.5);
        Assert.Equal(0, game.Smoke().ParcelCount);
        game.Hold("rstest:smokytorch");
        game.Run(2.5);
        Assert.NotEqual(0, game.Smoke().ParcelCount);
    }

    [Fact]
    public void BadEntityEmitterConfigIsWarnedAboutAndGivesNoSmoke()
    {
        using var game = TestGame.Start("""{ "blocks": [] }""");
        // Neither emitter smokes over 3 s. The checks compare only the start of each warning, so
        // the rest of the message can change.
        Jobs.SpawnType(game, """{ "code": "rstest:dud", "server": { "behaviors": [ { "code": "realsmokeemitter", "smokeProduction": 0, "temperature": 600 } ] } }""", 3.5, 1, 3.5);
        Jobs.SpawnType(game, """{ "code": "rstest:unlit", "server": { "behaviors": [ { "code": "realsmokeemitter", "smokeProduction": 4, "temperature": 600, "isSmoking": "IsLit" } ] } }""", 11.5, 1, 11.5);
        game.Run(3);
        Assert.Equal(0, game.Smoke().ParcelCount);
        var warnings = game.Server.Logger.Entries.Where(e => e.Level == EnumLogType.Warning).Select(e => e.Message).ToList();
        Assert.Contains(warnings, w => w.StartsWith("RealSmoke: realsmokeemitter.smokeProduction on rstest:dud must be a whole number of at least 1"));
        Assert.Contains(warnings, w => w.StartsWith("RealSmoke: realsmokeemitter.isSmoking on rstest:unlit names 'IsLit'"));
    }

    [Fact]
    public void LeavingSurvivalGivesTheAirBackAtOnce()
    {
        using var game = TestGame.Start(Jobs.Cell);
        var breath = game.ServerPlayer!.Entity.GetBehavior<EntityBehaviorBreathe>()!;
        // Running 2.8 s first places the emission just before the 3 s sample. One more second is
        // then enough for the player to lose air.
        game.Run(2.8);
        Jobs.Emit(game, 7.5, 2.5, 7.5, 64);
        game.Run(1);
        Assert.False(breath.HasAir);
        game.ServerPlayer.CurrentGameMode = EnumGameMode.Creative;
        // Air returns within 0.05 s of switching to creative, without waiting for the next 3 s
        // sample.
        game.Run(0.05);
        Assert.True(breath.HasAir);
    }

    [Fact]
    public void AClearRecheckDropsTheFirstDenseReading()
    {
        using var game = TestGame.Start(Jobs.Cell);
        var breath = game.ServerPlayer!.Entity.GetBehavior<EntityBehaviorBreathe>()!;
        game.Run(2.8);
        Jobs.Emit(game, 7.5, 2.5, 7.5, 64); // dense at the first check, 3 s
        game.Run(0.4);
        game.Command("/realsmoke despawn"); // clear at the recheck, 3.5 s
        game.Run(0.3);
        // Sampling is back to every 3 s, so this smoke is not read at 4 s.
        Jobs.Emit(game, 7.5, 2.5, 7.5, 64);
        // This runs to 4.3 s. The second emission, made at 3.7 s, is not sampled before then, so
        // the player still has air.
        game.Run(0.6);
        Assert.True(breath.HasAir);
    }

    [Fact]
    public void OnlyParcelsNearThePlayerAreReplicated()
    {
        // The kiln at x 7 is about 293 blocks from the player. It produces parcels on the server,
        // but the client receives none.
        using var game = TestGame.Start("""{ "blocks": [ { "code": "game:pitkiln", "from": [7,1,7] } ], "player": { "pos": [300.5, 1, 7.5] } }""");
        game.Run(2.5);
        var (server, client) = Jobs.Counts(game);
        Assert.Equal(0, client);
        Assert.NotEqual(0, server);
        game.Teleport(new Vec3d(3.5, 1, 3.5));
        // Within 0.4 s of the teleport, before the kiln releases more, the client must hold
        // exactly the server's earlier count, so nearness alone decides replication.
        game.Run(0.4); // before the kiln's next release
        Assert.Equal((server, server), Jobs.Counts(game));
    }
}
