// Stand-in for the game's API (Vintage Story is not available here): collectible tags.
#nullable disable
namespace Vintagestory.API.Common;

/// <summary>A set of registered tags (at most 64 here).</summary>
public readonly struct TagSet
{
    readonly ulong bits;
    internal TagSet(ulong bits) { this.bits = bits; }

    /// <summary>True when the sets share a tag.</summary>
    public bool Overlaps(TagSet other) => (bits & other.bits) != 0;
}

public class CollectibleTagRegistry
{
    readonly Dictionary<string, int> indexByTag = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterTags(params string[] tags)
    {
        foreach (var tag in tags)
        {
            if (indexByTag.ContainsKey(tag)) continue;
            if (indexByTag.Count == 64) throw new InvalidOperationException("The stand-in holds at most 64 tags.");
            indexByTag[tag] = indexByTag.Count;
        }
    }

    /// <summary>Throws for a tag nobody registered.</summary>
    public TagSet CreateTagSet(params string[] tags)
    {
        ulong bits = 0;
        foreach (var tag in tags)
        {
            if (!indexByTag.TryGetValue(tag, out int index))
                throw new ArgumentException($"Tag '{tag}' is not registered.", nameof(tags));
            bits |= 1UL << index;
        }
        return new TagSet(bits);
    }
}
