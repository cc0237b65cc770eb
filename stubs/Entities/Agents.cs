// Stand-in for the game's API (Vintage Story is not available here): agents, players' entities, dropped items and projectiles.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public class DamageSource { }

/// <summary>An entity with hands.</summary>
public class EntityAgent : Entity
{
    public ItemSlot RightHandItemSlot = new();
    public ItemSlot LeftHandItemSlot = new();
    /// <summary>Radians.</summary>
    public float BodyYawServer;
}

/// <summary>A player's entity; its gear is the player's "character" inventory.</summary>
public class EntityPlayer : EntityAgent
{
    public string PlayerUID = "";
    public EntityTalkUtil talkUtil = new();

    /// <summary>The player of this side's world with the entity's PlayerUID.</summary>
    public IPlayer? Player => World?.PlayerByUid(PlayerUID);

    /// <summary>The eyes' position.</summary>
    public Vec3d CameraPos => new(Pos.X, Pos.Y + LocalEyePos.Y, Pos.Z);
}

/// <summary>A dropped stack.</summary>
public class EntityItem : Entity
{
    public ItemStack? Itemstack;
}

public interface IProjectile
{
    /// <summary>Whether it sticks in a block.</summary>
    bool Stuck { get; set; }
    ItemStack? ProjectileStack { get; set; }
}

public enum EnumTalkType { Cough }

/// <summary>Keeps what the entity said, in order.</summary>
public class EntityTalkUtil
{
    public readonly List<EnumTalkType> Talked = new();

    public void Talk(EnumTalkType talkType) => Talked.Add(talkType);
}
