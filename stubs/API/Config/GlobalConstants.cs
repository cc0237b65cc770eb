// Stand-in for the game's API (Vintage Story is not available here): fixed names the game uses.
namespace Vintagestory.API.Config;

public static class GlobalConstants
{
    /// <summary>The class name of a player's worn-gear (character) inventory.</summary>
    public const string characterInvClassName = "character";
}
