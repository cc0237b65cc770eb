// Stand-in for the game's API (Vintage Story is not available here): wildcard matching of codes.
using System.Text.RegularExpressions;

namespace Vintagestory.API.Util;

public static class WildcardUtil
{
    /// <summary>
    /// Whether the whole text matches the pattern, ignoring case: '*' stands for any run of
    /// characters, and a pattern starting with '@' is a regular expression.
    /// </summary>
    public static bool Match(string pattern, string text)
    {
        string regex = pattern.StartsWith('@') ? pattern[1..] : Regex.Escape(pattern).Replace("\\*", ".*");
        return Regex.IsMatch(text, "^(?:" + regex + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
