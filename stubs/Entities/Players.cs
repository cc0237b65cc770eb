// Stand-in for the game's API (Vintage Story is not available here): players, game modes and connection states.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumGameMode { Survival, Creative }

    public interface IPlayer
    {
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }
}

namespace Vintagestory.API.Server
{
    public enum EnumClientState { Playing }

    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
    }
}

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer { }
}

namespace Vintagestory.Server
{
    /// <summary>
    /// A player of one side (make one per side, each with that side's entity): survival mode,
    /// playing, with a 15-slot "character" (gear) inventory.
    /// </summary>
    public class StandInPlayer : IServerPlayer, IClientPlayer, IWorldPlayerData
    {
        public StandInPlayer(string playerUid, EntityPlayer entity)
        {
            PlayerUID = playerUid;
            Entity = entity;
            entity.PlayerUID = playerUid;
            InventoryManager.Inventories[GlobalConstants.characterInvClassName] = new InventoryGeneric(15, GlobalConstants.characterInvClassName);
        }

        public string PlayerUID { get; }
        public EntityPlayer Entity { get; }
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;
        public PlayerInventoryManager InventoryManager { get; } = new();
        public IWorldPlayerData WorldData => this;
        IPlayerInventoryManager IPlayer.InventoryManager => InventoryManager;
    }
}
