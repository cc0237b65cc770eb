/*
 * The start: the example program, run on a small world file with typed lines, as a user runs it.
 */
using System.Reflection;
using Xunit;

namespace RealSmoke.Tests;

public class ExampleTests
{
    [Fact]
    public void TypedLinesReachTheModThroughTheExample()
    {
        // Each run writes its world to a new file name built from a fresh GUID, so tests that run
        // at the same time never share or overwrite a world file.
        string world = Path.Combine(Path.GetTempPath(), $"realsmoke-world-{Guid.NewGuid():N}.json");
        File.WriteAllText(world, """
            { "blocks": [ { "code": "game:stone", "from": [0, 0, 0], "to": [8, 0, 8] },
                          { "code": "game:pitkiln", "from": [4, 1, 4], "to": [4, 1, 4] } ],
              "player": { "pos": [2.5, 1, 2.5] } }
            """);
        // The waits set the clock printed in brackets. "wait 3" gives the [3.0s] report, the next
        // "wait 1" gives [4.0s] with the held torch and placed candle's wisps and the debug lines,
        // and the last gives [5.0s], after the despawn.
        string output = RunExample(world, "wait 3", "hold game:torch", "place game:candle 6 1 6",
            "/realsmoke debug 40", ".realsmoke square", "wait 1", "remove 4 1 4", "hold", "/realsmoke despawn", "wait 1");

        Assert.Matches(@"\[3\.0s\] parcels: [1-9]\d* on the server, [1-9]\d* on this client\. \| frame: .*smokespheres 1 draws [1-9]", output);
        Assert.Contains("Authoritative parcel markers enabled within 40 blocks.", output);
        Assert.Contains("Smoke particles are now square.", output);
        Assert.Matches(@"\[4\.0s\] .*smokewisps 1 draws [1-9].*debug lines [1-9]", output);
        Assert.Matches(@"Despawned [1-9]\d* smoke parcels\.", output);
        Assert.Contains("[5.0s] parcels: 0 on the server", output);
    }

    static string RunExample(string worldPath, params string[] lines)
    {
        // The example is found by its assembly name, and Invoke hands the world path to its entry
        // point as the only command-line argument.
        var entry = Assembly.Load("Example").EntryPoint!;
        // Both streams are put back in finally, so a throwing entry point cannot leave later tests
        // reading these lines or writing into this StringWriter.
        TextReader stdin = Console.In;
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(string.Join('\n', lines)));
            Console.SetOut(output);
            entry.Invoke(null, new object[] { new[] { worldPath } });
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
        return output.ToString();
    }
}
