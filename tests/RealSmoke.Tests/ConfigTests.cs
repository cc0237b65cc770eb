/*
 * The config jobs through the running game (ModSystem as the stand-in starts it), then the rules
 * they rest on: the poll re-reads a file only when its write time or length changed, the mod's own
 * writes are not taken as edits, a bad file keeps the values and warns once, and PublishIfChanged
 * reports a change of Enabled once. The server's poll runs at every whole second of game time.
 */
using Newtonsoft.Json.Linq;
using RealSmoke.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Server;
using Xunit;

namespace RealSmoke.Tests;

public class ConfigTests
{
    const string World = """{ "blocks": [ { "code": "game:stone", "from": [ 0, 0, 0 ], "to": [ 15, 0, 15 ] } ], "player": { "pos": [ 8, 1, 8 ] } }""";
    const string ServerFile = "realsmoke.json", ClientFile = "realsmoke-client.json";

    static string PathOf(StandInGame game, string file) => Path.Combine(game.DataPath, "ModConfig", file);

    static JObject Read(StandInGame game, string file) => JObject.Parse(File.ReadAllText(PathOf(game, file)));

    static void Edit(StandInGame game, string file, Action<JObject> edit)
    {
        var json = Read(game, file);
        edit(json);
        File.WriteAllText(PathOf(game, file), json.ToString());
    }

    [Fact]
    public void EditingEnabledReachesTheClientWithinASecond()
    {
        using var game = TestGame.Start(World);
        Edit(game, ServerFile, json => json["Enabled"] = false);
        game.Run(1.0); // the poll at 1000 ms takes the edit; the client's next frame is at 1008 ms
        Assert.False(RealSmokeConfig.Instance.Enabled);
        // Both sides share Instance here; put back what a client's own copy would still hold, so
        // only the SmokeConfigUpdate message can turn it off.
        RealSmokeConfig.Instance.Enabled = true;
        game.Run(0.01);
        Assert.False(RealSmokeConfig.Instance.Enabled);
    }

    [Fact]
    public void MissingFilesAreCreatedWithDefaults()
    {
        using var game = TestGame.Start(World);
        Assert.True(JToken.DeepEquals(JObject.FromObject(new RealSmokeConfig()), Read(game, ServerFile)));
        Assert.True(JToken.DeepEquals(JObject.FromObject(new RealSmokeClientConfig()), Read(game, ClientFile)));
        Assert.Contains(game.Server.Logger.Entries, entry => entry.Message.Contains("No realsmoke.json"));
    }

    [Fact]
    public void AnExistingFileIsLoadedAndItsMissingFieldsWrittenBack()
    {
        string dataPath = Path.Combine(Path.GetTempPath(), "realsmoke-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dataPath, "ModConfig"));
        File.WriteAllText(Path.Combine(dataPath, "ModConfig", ServerFile), """{ "Enabled": false, "MaxSmokeParcels": 9 }""");
        RenderRecorder.Reset();
        using var game = StandInGame.FromWorld(JObject.Parse(World), dataPath, typeof(ModSystem).Assembly);
        Assert.False(RealSmokeConfig.Instance.Enabled);
        Assert.Equal(9, RealSmokeConfig.Instance.MaxSmokeParcels);
        Assert.Equal(16, (int)Read(game, ServerFile)["MaxChimneyHeight"]!);
        game.Run(1.1);
        Assert.False(RealSmokeConfig.Instance.Enabled);
    }

    [Fact]
    public void PollTakesAnEditOnceWhenWriteTimeOrLengthChanged()
    {
        using var game = TestGame.Start(World);
        string path = PathOf(game, ServerFile);
        long length = new FileInfo(path).Length;
        var stamp = File.GetLastWriteTimeUtc(path).AddSeconds(5);

        // Same length, later write time.
        Edit(game, ServerFile, json => json["MaxChimneyHeight"] = 17);
        File.SetLastWriteTimeUtc(path, stamp);
        Assert.Equal(length, new FileInfo(path).Length);
        game.Run(1.1);
        Assert.Equal(17, RealSmokeConfig.Instance.MaxChimneyHeight);

        // Taken once: a command after it holds over the next polls.
        game.Command("/realsmoke disable");
        game.Run(2);
        Assert.False(RealSmokeConfig.Instance.Enabled);

        // Other length, same write time: the whole file is taken again, Enabled included.
        Edit(game, ServerFile, json => json["MaxChimneyHeight"] = 170);
        File.SetLastWriteTimeUtc(path, stamp);
        game.Run(1);
        Assert.Equal(170, RealSmokeConfig.Instance.MaxChimneyHeight);
        Assert.True(RealSmokeConfig.Instance.Enabled);
    }

    [Fact]
    public void ABadFileKeepsTheValuesAndWarnsOncePerEdit()
    {
        using var game = TestGame.Start(World);
        game.Command("/realsmoke disable");
        File.WriteAllText(PathOf(game, ServerFile), """{ "Enabled": tru""");
        game.Run(3.1);
        Assert.False(RealSmokeConfig.Instance.Enabled);
        Assert.Single(game.Server.Logger.Entries, entry => entry.Level == EnumLogType.Warning && entry.Message.Contains("Could not read the edited"));

        File.WriteAllText(PathOf(game, ServerFile), """{ "MaxSmokeParcels": 7 }""");
        game.Run(1);
        Assert.Equal(7, RealSmokeConfig.Instance.MaxSmokeParcels);
        Assert.True(RealSmokeConfig.Instance.Enabled);
    }

    [Fact]
    public void ClientPollSkipsItsOwnWriteAndTakesAnEdit()
    {
        using var game = TestGame.Start(World);
        game.Command(".realsmoke square");
        var written = RealSmokeClientConfig.Instance;
        game.Run(1.1);
        Assert.Same(written, RealSmokeClientConfig.Instance); // not re-read

        Edit(game, ClientFile, json => json["ClientSmokeThickness"] = 12.5);
        game.Run(1);
        Assert.Equal(12.5f, RealSmokeClientConfig.Instance.ClientSmokeThickness);
        Assert.True(RealSmokeClientConfig.Instance.SquareSmokeParticles);
    }

    [Fact]
    public void PublishIfChangedReportsEachChangeOnce()
    {
        using var game = TestGame.Start(World);
        long sent = game.Server.Network.PacketsSent;
        game.Command("/realsmoke disable");
        game.Command("/realsmoke disable");
        Assert.Equal(sent + 1, game.Server.Network.PacketsSent);

        // Compared with the value last published, not the last one seen.
        RealSmokeConfig.Instance.Enabled = true;
        RealSmokeConfig.Instance.Enabled = false;
        Assert.False(ConfigManager.PublishIfChanged(null));
        RealSmokeConfig.Instance.Enabled = true;
        Assert.True(ConfigManager.PublishIfChanged(null));
        Assert.False(ConfigManager.PublishIfChanged(null));
    }
}
