// Stand-in for the game's content (Vintage Story is not available here): the block classes the mod names.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>The particles the game's own fires give, told apart by type name in the particle recorder.</summary>
public class GameFireParticles : AdvancedParticleProperties { }

public class GameSmokeParticles : AdvancedParticleProperties { }

/// <summary>
/// Candles in a bunch. The block ticks its own flames and, unlike a plain block, does not pass the
/// particle tick on to its block behaviours (the mod's postfix does).
/// </summary>
public class BlockBunchOCandles : Block
{
    readonly GameFireParticles flame = new() { ParticleModel = EnumParticleModel.Quad, LifeLength = NatFloat.createUniform(0.3f, 0.1f) };

    public override bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
    {
        isWindAffected = true;
        return true;
    }

    public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        flame.basePos.Set(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
        manager.Spawn(flame);
    }
}

/// <summary>A torch holder; variant "state" empty or filled.</summary>
public class BlockTorchHolder : Block
{
    public bool Empty => Variant["state"] == "empty";
}

/// <summary>
/// A part of a multiblock structure; variants dx, dy, dz give its offset from the control block
/// ("n1" is -1, "p1" or "1" is +1).
/// </summary>
public class BlockMultiblock : Block
{
    Vec3i? offsetInv;

    /// <summary>Added to the part's position, gives the control block's.</summary>
    public Vec3i OffsetInv => offsetInv ??= new Vec3i(-Offset("dx"), -Offset("dy"), -Offset("dz"));

    int Offset(string group)
    {
        string value = Variant[group] ?? "0";
        return value.StartsWith('n') ? -int.Parse(value[1..]) : int.Parse(value.TrimStart('p'));
    }
}
