/*
 * The server simulation's jobs, run in the stand-in game from ModSystem's own 20 ms tick: parcels
 * are emitted into the SmokeController the mod built and read back through its queries.
 */
using RealSmoke.Config;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.MathTools;
using Vintagestory.Server;
using Xunit;

namespace RealSmoke.Tests;

public class SimulationTests
{
    /// <summary>A stone floor at y 0 and the fills, each "code x1 y1 z1 x2 y2 z2".</summary>
    static StandInGame Start(params string[] fills)
    {
        var blocks = fills.Prepend("game:stone 0 0 0 15 0 15").Select(fill => fill.Split(' ')).Select(f =>
            $$"""{ "code": "{{f[0]}}", "from": [ {{f[1]}}, {{f[2]}}, {{f[3]}} ], "to": [ {{f[4]}}, {{f[5]}}, {{f[6]}} ] }""");
        return TestGame.Start($$"""{ "blocks": [ {{string.Join(", ", blocks)}} ] }""");
    }

    static SmokeParcelHandle Emit(SmokeController smoke, double x, double y, double z, int amount, float temperature = 300)
    {
        Assert.True(smoke.TryEmitParcel(SmokeParcelOperations.Create(new FastVec3d(x, y, z), default, amount, temperature,
            new SmokeContent(0.5f, 0.1f, 0), (float)y, (int)y), out var parcel));
        return parcel;
    }

    [Fact]
    public void SmokeInTheOpenRisesAndThinsOut()
    {
        using var game = Start();
        var smoke = game.Smoke();
        Emit(smoke, 8.5, 1.5, 8.5, 32);
        game.Run(3);
        var parcels = Jobs.Parcels(game);
        Assert.NotEmpty(parcels);
        Assert.All(parcels, p => Assert.True(p.Position.Y > 3 && p.IsOutside, $"{p.Position} outside {p.IsOutside}"));
        int left = smoke.GetSmokeAmount(new SmokeQueryCylinder(new Vec3d(8.5, 1, 8.5), 8, 16));
        Assert.InRange(left, 1, 30);
    }

    [Fact]
    public void SmokeInAClosedRoomStaysInGathersUnderTheCeilingAndMerges()
    {
        // Stone room with air inside x, z 2..6 and y 1..3; the ceiling is at y 4.
        using var game = Start("game:stone 1 1 1 7 4 7", "game:air 2 1 2 6 3 6");
        RealSmokeConfig.Instance.DissipationRate = 0;
        var smoke = game.Smoke();
        foreach (var (x, z) in new[] { (3.5, 3.5), (3.9, 3.5), (3.5, 3.9) }) Emit(smoke, x, 2.6, z, 24);
        game.Run(4);
        var room = new SmokeQueryBox(2, 1, 2, 7, 4, 7);
        Assert.Equal(72, smoke.GetSmokeAmount(room));
        Assert.False(smoke.SmokeAmountExceeds(room, 72));
        Assert.True(smoke.ParcelCount < 3, $"{smoke.ParcelCount} parcels");
        Assert.All(Jobs.Parcels(game), p => Assert.InRange(p.Position.Y, 3.5, 4));
    }

    [Fact]
    public void RemovingAWallBlockLetsTheSmokeEscape()
    {
        // A closed one-block shaft of air at x 4, z 4, y 1..3.
        using var game = Start("game:stone 3 1 3 5 4 5", "game:air 4 1 4 4 3 4");
        RealSmokeConfig.Instance.DissipationRate = 0;
        var smoke = game.Smoke();
        Emit(smoke, 4.5, 3.5, 4.5, 30);
        var outside = new SmokeQueryBox(5, 0, 0, 16, 32, 16);
        game.Run(1);
        Assert.Equal(30, smoke.GetSmokeAmount(new SmokeQueryBox(4, 1, 4, 5, 4, 5)));
        game.SetBlock("game:air", new BlockPos(5, 3, 4));
        // The field of the smoke's cell notices the change within 30 steps; then the smoke drifts out,
        // mostly within 4 to 6 seconds, now and then after more than 8.
        for (int step = 0; step < 40 && smoke.GetSmokeAmount(outside) < 30; step++) game.Run(0.5);
        Assert.Equal(30, smoke.GetSmokeAmount(outside));
    }

    [Fact]
    public void AParcelOverAnUnloadedChunkIsRemoved()
    {
        using var game = Start();
        var smoke = game.Smoke();
        var near = Emit(smoke, 8.5, 3.5, 8.5, 20);
        var far = Emit(smoke, 40.5, 3.5, 8.5, 20);
        game.Run(0.5);
        Assert.True(smoke.TryGetParcel(far, out _));
        game.Server.World.UnloadColumn(1, 0);
        // The parcel's environment sample, read while the chunk was loaded, is kept up to 10 steps.
        game.Run(1.2);
        Assert.True(smoke.TryGetParcel(near, out _));
        Assert.False(smoke.TryGetParcel(far, out _));
    }

    [Fact]
    public void ALoweredMaxSmokeParcelsEvictsTheSmallestParcels()
    {
        using var game = Start();
        var smoke = game.Smoke();
        var parcels = new[] { 16, 40, 8, 24 }.Select((amount, i) => Emit(smoke, 2.5 + 4 * i, 2.5, 8.5, amount)).ToArray();
        RealSmokeConfig.Instance.MaxSmokeParcels = 2;
        game.Run(0.02);
        Assert.Equal(new[] { false, true, false, true }, parcels.Select(p => smoke.TryGetParcel(p, out _)));
        // A new parcel at the cap evicts the smallest present, and transfers top the nearest up to 64.
        var third = Emit(smoke, 6.5, 6.5, 8.5, 30);
        Assert.False(smoke.TryGetParcel(parcels[3], out _));
        Assert.True(smoke.TryTransferIntoNearestParcel(new SmokeQuerySphere(6.5, 6.5, 8.5, 1), 40, 300, default, out int moved, out int rest));
        Assert.Equal((34, 6), (moved, rest));
        Assert.True(smoke.TryGetParcelAmount(third, out float amount) && amount == 64);
    }
}
