// Stand-in for the game's API (Vintage Story is not available here): asset and type codes "domain:path".
#nullable disable
namespace Vintagestory.API.Common;

/// <summary>A code in a domain ("game" when none is given); kept lower case, compared by value.</summary>
public class AssetLocation : IEquatable<AssetLocation>
{
    public string Domain { get; set; }
    public string Path { get; set; }

    public AssetLocation(string domainAndPath)
    {
        int colon = domainAndPath.IndexOf(':');
        Domain = colon < 0 ? "game" : domainAndPath[..colon].ToLowerInvariant();
        Path = domainAndPath[(colon + 1)..].ToLowerInvariant();
    }

    public AssetLocation(string domain, string path) : this(domain + ":" + path) { }

    /// <summary>A copy whose path starts with the prefix and ends with the appendix, each added only when missing.</summary>
    public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix)
        => new(Domain, (Path.StartsWith(prefix) ? Path : prefix + Path) + (Path.EndsWith(appendix) ? "" : appendix));

    /// <summary>Lets Newtonsoft read a code string into an AssetLocation member.</summary>
    public static implicit operator AssetLocation(string code) => new(code);

    public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
    public override bool Equals(object obj) => Equals(obj as AssetLocation);
    public override int GetHashCode() => HashCode.Combine(Domain, Path);
    public override string ToString() => Domain + ":" + Path;
}
