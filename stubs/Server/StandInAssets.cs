// Stand-in for the game (Vintage Story is not available here): the game's content and the mods' assets, with the mods' JSON patches applied.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.Server;

/// <summary>
/// The type files (blocktypes, itemtypes, entities) by location, e.g. "game:blocktypes/pitkiln.json",
/// read from asset folders that hold one folder per domain: the game content (Content beside this
/// assembly) and each mod's assets folder. A type's code gets its file's domain. Then every
/// patch (&lt;domain&gt;/patches/*.json: arrays of { op, path, value, file }) is applied; only "add" is known.
/// </summary>
public class StandInAssets
{
    static readonly string[] TypeFolders = { "blocktypes", "itemtypes", "entities" };

    /// <summary>The game content copied beside the stand-in's assembly.</summary>
    public static readonly string GameContentPath = Path.Combine(Path.GetDirectoryName(typeof(StandInAssets).Assembly.Location)!, "Content");

    public readonly Dictionary<AssetLocation, JObject> Files = new();

    /// <param name="modAssetFolders">E.g. the mod's build output + "/assets".</param>
    public StandInAssets(params string[] modAssetFolders)
    {
        var patches = new List<JToken>();
        foreach (string domainFolder in modAssetFolders.Prepend(GameContentPath).SelectMany(folder => Directory.GetDirectories(folder).Order()))
        {
            string domain = Path.GetFileName(domainFolder);
            foreach (string folder in TypeFolders.Select(name => Path.Combine(domainFolder, name)).Where(Directory.Exists))
                foreach (string path in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Order())
                {
                    var json = JObject.Parse(File.ReadAllText(path));
                    if (!((string)json["code"]!).Contains(':')) json["code"] = domain + ":" + json["code"];
                    Files[new AssetLocation(domain, Path.GetRelativePath(domainFolder, path).Replace('\\', '/'))] = json;
                }
            string patchFolder = Path.Combine(domainFolder, "patches");
            if (Directory.Exists(patchFolder))
                foreach (string path in Directory.GetFiles(patchFolder, "*.json").Order()) patches.AddRange(JArray.Parse(File.ReadAllText(path)));
        }
        foreach (var patch in patches) Apply(patch);
    }

    /// <summary>RFC 6902 "add": sets an object member, or inserts into an array ("-" appends).</summary>
    void Apply(JToken patch)
    {
        string file = (string)patch["file"]!, path = (string)patch["path"]!;
        if ((string?)patch["op"] != "add") throw new NotSupportedException($"Patch op '{patch["op"]}' on {file}.");
        JToken target = Files.GetValueOrDefault(new AssetLocation(file)) ?? throw new InvalidOperationException($"Patch target {file} not found.");
        var keys = path.Split('/').Skip(1).Select(key => key.Replace("~1", "/").Replace("~0", "~")).ToArray();
        foreach (string key in keys[..^1])
            target = (target is JArray list ? list[int.Parse(key)] : target[key]) ?? throw new InvalidOperationException($"Patch path {path} not found in {file}.");
        var value = patch["value"]!.DeepClone();
        if (target is JArray array)
        {
            if (keys[^1] == "-") array.Add(value);
            else array.Insert(int.Parse(keys[^1]), value);
        }
        else ((JObject)target)[keys[^1]] = value;
    }

    /// <summary>Adds the block and item types to the game, and the entity types to its EntityTypes.</summary>
    public void AddTo(StandInGame game)
    {
        foreach (var (location, json) in Files)
        {
            if (location.Path.StartsWith("blocktypes/")) game.AddBlockType(json);
            else if (location.Path.StartsWith("itemtypes/")) game.AddItemType(json);
            else
            {
                EntityProperties type = StandInEntities.LoadType(json);
                game.EntityTypes[type.Code] = type;
            }
        }
    }
}
