/*
 * Starts the mod in the stand-in game the way the example does: the game's content, the mod's
 * assets and patches, a world of block fills, the player. The mod's config and the recorder are
 * process-wide, so the tests run one at a time and each game gets its own data folder.
 */
using Newtonsoft.Json.Linq;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Client;
using Vintagestory.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealSmoke.Tests;

public static class TestGame
{
    /// <summary>A game on the given world JSON (the example's world format), started with the mod.</summary>
    public static StandInGame Start(string worldJson)
    {
        RenderRecorder.Reset();
        string dataPath = Path.Combine(Path.GetTempPath(), "realsmoke-tests", Guid.NewGuid().ToString("N"));
        return StandInGame.FromWorld(JObject.Parse(worldJson), dataPath, typeof(ModSystem).Assembly);
    }

    /// <summary>The server's mod system, as the game created it.</summary>
    public static ModSystem ServerMod(this StandInGame game) => game.Server.ModLoader.GetModSystem<ModSystem>()!;

    public static SmokeController Smoke(this StandInGame game) => game.ServerMod().SmokeController!;
}
