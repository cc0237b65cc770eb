/*
 * The client's jobs, each through the running game started by the mod's own client start on a
 * small world made for it: spheres for replicated parcels, the fog pass for a camera in smoke,
 * wisps over lit holders and candles, the square/round preference, debug markers, and the game's
 * kiln and coffin smoke suppressed by the transpilers.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Xunit;

namespace RealSmoke.Tests;

public class ClientTests
{
    /// <summary>A 13×13 stone floor, the given blocks on it and the player at the position.</summary>
    static string World(string blocks, string player) =>
        "{ \"blocks\": [ { \"code\": \"game:stone\", \"from\": [0,0,0], \"to\": [12,0,12] }" + blocks + " ], "
        + "\"player\": { \"pos\": [" + player + "] } }";

    const string PitKiln = ", { \"code\": \"game:pitkiln\", \"from\": [6,1,6] }";

    static RenderRecorder Frame => RenderRecorder.Current;

    [Fact]
    public void ClientReplicasNearThePlayerAreDrawnAsSpheresOnlyWhileThePoolHasRoom()
    {
        using var game = TestGame.Start(World(PitKiln, "6.5, 1, 2.5"));
        // Particle level 0 leaves no pool: the parcels replicate, yet nothing is spawned.
        game.Client.Settings.Int["particleLevel"] = 0;
        game.Run(3);
        game.Command("/realsmoke count");
        game.Run(0.05);
        Assert.Matches(@"[1-9]\d* on this client", game.ChatLines[^1]);
        Assert.Equal(0, Frame.InstancesOf("smokespheres"));

        game.Client.Settings.Int["particleLevel"] = 100;
        game.Run(1.5);
        var draw = Assert.Single(Frame.Draws, d => d.Program == "smokespheres");
        Assert.True(draw.Instances > 0);
        // OIT spheres: depth tested, not written, back faces culled.
        Assert.True(draw.DepthTest && !draw.DepthMask && draw.CullFace);
        // Each instance sits over the kiln (its centre taken back from the camera) and is seen.
        var camera = game.ClientPlayer!.Entity.CameraPos;
        foreach (var (center, diameter, _, alpha) in Instances(draw))
        {
            Assert.InRange(center.X + camera.X, 4, 9);
            Assert.InRange(center.Y + camera.Y, 1, 12);
            Assert.InRange(center.Z + camera.Z, 4, 9);
            Assert.True(diameter > 0 && alpha >= SphereParticleMotion.MinimumDrawnAlpha);
        }
        // The player stands beside the plume, not in it.
        Assert.Equal(0, Frame.DrawsOf("smokeimmersion"));
    }

    [Fact]
    public void ClientCameraInsideSmokeGetsTheFogPassUntilItLeaves()
    {
        // A closed 3×2×3 room around a pit kiln, the player beside it.
        using var game = TestGame.Start(World(
            ", { \"code\": \"game:stone\", \"from\": [4,1,4], \"to\": [8,4,8] }"
            + ", { \"code\": \"game:air\", \"from\": [5,1,5], \"to\": [7,2,7] }" + PitKiln, "5.5, 1, 5.5"));
        game.Run(6);
        var fog = Assert.Single(Frame.Draws, d => d.Program == "smokeimmersion");
        // A full-screen pass blended over the scene, neither depth tested nor culled.
        Assert.True(!fog.DepthTest && !fog.DepthMask && !fog.CullFace && fog.Blend);
        Assert.True((int)Frame.ProgramNamed("smokeimmersion")!.UniformValues["fadedParticleCount"] > 0);
        // Spheres under the ceiling carry its bit, so the shader cuts what pokes into the stone.
        int ceiling = 1 << SphereParticleOcclusion.BitFor(0, 1, 0);
        Assert.Contains(Instances(Frame.Draws.Single(d => d.Program == "smokespheres")), i => ((int)i.Mask & ceiling) != 0);

        game.Teleport(new Vec3d(100.5, 1, 100.5));
        game.Run(0.1);
        Assert.Equal(0, Frame.DrawsOf("smokeimmersion"));
    }

    [Fact]
    public void ClientLitHolderAndCandlesGiveWispsAnEmptyHolderNone()
    {
        using var game = TestGame.Start(World(
            ", { \"code\": \"game:torchholder-filled\", \"from\": [3,1,3] }"
            + ", { \"code\": \"game:bunchocandles-5\", \"from\": [6,1,3] }"
            + ", { \"code\": \"game:torchholder-empty\", \"from\": [9,1,3] }", "6.5, 1, 8.5"));
        game.Run(0.5);
        // Three from the holder's table defaults, one per wick of the five candles.
        Assert.Equal(3 + 5, Frame.InstancesOf("smokewisps"));
        var draw = Frame.Draws.Single(d => d.Program == "smokewisps");
        Assert.True(draw.DepthTest && !draw.DepthMask && !draw.CullFace);
        // ...and gives the later passes their depth writes and culling back.
        Assert.True(Frame.DepthMask && Frame.CullFace);

        // Emptied, the holder draws none; three candles take the five's place at once.
        game.SetBlock("game:torchholder-empty", new BlockPos(3, 1, 3));
        game.SetBlock("game:bunchocandles-3", new BlockPos(6, 1, 3));
        game.Run(0.5);
        Assert.Equal(3, Frame.InstancesOf("smokewisps"));
    }

    [Fact]
    public void ClientShapePreferenceSwitchesTheDrawnShape()
    {
        using var game = TestGame.Start(World(PitKiln, "6.5, 1, 2.5"));
        game.Run(2.5);
        var round = Frame.Draws.Single(d => d.Program == "smokespheres");

        Assert.Equal("Smoke particles are now square.", game.Command(".realsmoke square")!.StatusMessage);
        game.Run(0.1);
        var square = Frame.Draws.Single(d => d.Program == "smokespheres");
        Assert.Equal(4, square.Mesh.Data.VerticesCount);
        Assert.False(square.CullFace);
        Assert.Equal(1, Frame.ProgramNamed("smokespheres")!.UniformValues["squareParticles"]);

        game.Command(".realsmoke round");
        game.Run(0.1);
        var again = Frame.Draws.Single(d => d.Program == "smokespheres");
        Assert.Same(round.Mesh, again.Mesh);
        Assert.True(again.Mesh.Data.VerticesCount > 4 && again.CullFace);
        Assert.Equal(0, Frame.ProgramNamed("smokespheres")!.UniformValues["squareParticles"]);
    }

    [Fact]
    public void ClientDebugMarkersDrawACrossAndAVelocityLinePerParcel()
    {
        using var game = TestGame.Start(World(PitKiln, "6.5, 1, 2.5"));
        game.Run(1);
        Assert.Empty(Frame.Lines);
        game.Command("/realsmoke debug");
        game.Run(1);
        var lines = Frame.Lines;
        Assert.NotEmpty(lines);
        Assert.Equal(0, lines.Count % 4);
        // Every marker sits above the kiln's column, and its velocity line is at most a block long.
        Assert.All(lines, l => Assert.InRange(l.Origin.Y + l.Y1, 1, 20));
        Assert.All(lines.Where((_, i) => i % 4 == 3), l => Assert.True(
            Math.Sqrt(Math.Pow(l.X2 - l.X1, 2) + Math.Pow(l.Y2 - l.Y1, 2) + Math.Pow(l.Z2 - l.Z1, 2)) <= 1.0001));

        game.Command("/realsmoke debug");
        game.Run(0.5);
        Assert.Empty(Frame.Lines);
    }

    [Fact]
    public void ClientKilnAndCoffinGiveFireButNotTheGamesSmoke()
    {
        using var game = TestGame.Start(World(", { \"code\": \"game:beehivekiln\", \"from\": [6,1,6] }", "6.5, 1, 2.5"));
        foreach (var code in new[] { "game:beehivekiln", "game:stonecoffin" })
        {
            game.SetBlock(code, new BlockPos(6, 1, 6));
            game.Client.Particles.Clear();
            game.Run(0.5);
            Assert.True(game.Client.Particles.CountOf("GameFireParticles") > 0, code);
            Assert.Equal(0, game.Client.Particles.CountOf("GameSmokeParticles"));
        }
    }

    /// <summary>The frame's sphere instances: centre relative to the camera, diameter, occlusion mask, alpha.</summary>
    static IEnumerable<(Vec3f Center, float Diameter, float Mask, byte Alpha)> Instances(RecordedDraw draw)
    {
        var floats = draw.Mesh.LastUpdate!.CustomFloats.Values;
        var bytes = draw.Mesh.LastUpdate.CustomBytes.Values;
        for (int i = 0; i < draw.Instances; i++)
        {
            int f = i * SphereParticle.FloatsPerInstance;
            yield return (new Vec3f(floats[f], floats[f + 1], floats[f + 2]), floats[f + 3], floats[f + 5],
                bytes[i * SphereParticle.BytesPerInstance + 7]);
        }
    }
}
