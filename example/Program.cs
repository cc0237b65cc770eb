/*
 * The start: plays the game's part. Builds the stand-in game on the mod's build output with the
 * world file given (or world.json), then reads lines until standard input ends: "/..." and "."
 * commands, "wait <seconds>", "place <code> <x> <y> <z>", "remove <x> <y> <z>", "tp <x> <y> <z>",
 * "hold [<code>]". Prints command replies, chat lines and, after each wait, one status line.
 * Log warnings and errors are printed by the loggers.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

string worldPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "world.json");
using var game = StandInGame.FromWorld(JObject.Parse(File.ReadAllText(worldPath)),
    Path.Combine(AppContext.BaseDirectory, "data"), typeof(RealSmoke.ModSystem).Assembly);
int chatShown = 0;

for (string? line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case null: break;
            case "wait":
                game.Run(double.Parse(words[1], CultureInfo.InvariantCulture));
                ShowChat();
                Console.WriteLine(Status());
                break;
            case "place": game.SetBlock(words[1], new BlockPos(Int(2), Int(3), Int(4))); break;
            case "remove": game.SetBlock("game:air", new BlockPos(Int(1), Int(2), Int(3))); break;
            case "tp": game.Teleport(new Vec3d(Num(1), Num(2), Num(3))); break;
            case "hold": game.Hold(words.ElementAtOrDefault(1)); break;
            default:
                var result = game.Command(line);
                if (result != null) Console.WriteLine($"{line} -> {result.Status} {result.StatusMessage}".TrimEnd());
                break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        Console.WriteLine($"{line} -> {e.Message}");
    }
    ShowChat();

    int Int(int i) => int.Parse(words[i], CultureInfo.InvariantCulture);
    double Num(int i) => double.Parse(words[i], CultureInfo.InvariantCulture);
}

void ShowChat()
{
    for (; chatShown < game.ChatLines.Count; chatShown++) Console.WriteLine("chat: " + game.ChatLines[chatShown]);
}

// Parcels and replicas as the mod counts them (its count report, taken out of chat), the last
// frame's draws by program, its debug lines with their extent, and the particles spawned so far.
string Status()
{
    int before = game.ChatLines.Count;
    game.Command("/realsmoke count");
    game.Client.Network.DeliverPending();
    string parcels = game.ChatLines.Count > before ? game.ChatLines[^1].Replace("Alive smoke parcels: ", "") : "?";
    game.ChatLines.RemoveRange(before, game.ChatLines.Count - before);

    var frame = RenderRecorder.Current;
    string draws = string.Join(", ", frame.Draws.GroupBy(d => d.Program)
        .Select(g => $"{g.Key} {g.Count()} draws {g.Sum(d => d.Instances)} instances"));
    string lines = frame.Lines.Count == 0 ? "none" : $"{frame.Lines.Count} from {Extent(Math.Min)} to {Extent(Math.Max)}";
    string particles = string.Join(", ", game.Client.Particles.BySource().Select(p => $"{p.Key} {p.Value}"));
    return $"[{game.ElapsedMilliseconds / 1000.0:0.0}s] parcels: {parcels} | frame: {(draws == "" ? "nothing" : draws)}; "
        + $"fog pass {(frame.DrawsOf("smokeimmersion") > 0 ? "on" : "off")}; debug lines {lines} | particles: {(particles == "" ? "none" : particles)}";

    string Extent(Func<double, double, double> pick) => string.Join(",", new[]
    {
        frame.Lines.Select(l => (double)l.Origin.X + pick(l.X1, l.X2)).Aggregate(pick),
        frame.Lines.Select(l => (double)l.Origin.Y + pick(l.Y1, l.Y2)).Aggregate(pick),
        frame.Lines.Select(l => (double)l.Origin.Z + pick(l.Z1, l.Z2)).Aggregate(pick)
    }.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture)));
}
