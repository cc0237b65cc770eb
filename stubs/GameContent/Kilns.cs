// Stand-in for the game's content (Vintage Story is not available here): the beehive kiln and the stone coffin, whose client ticks give the game's own fire and smoke.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/*
 * The mod's transpilers look in these two client ticks for "ldc.i4.s 9; bne.un" and "ldc.i4.6; blt"
 * (the long branch forms), so each guards the smoke with a comparison over a block of more than
 * 127 bytes of IL. This needs an optimised build: a debug build compares with ceq instead.
 */

/// <summary>A beehive kiln ("BeeHiveKiln"): nine door flames and, tenth, chimney smoke every 50 ms while it burns.</summary>
public class BlockEntityBeeHiveKiln : BlockEntity
{
    public bool IsBurning = true;
    readonly GameFireParticles fire = new() { LifeLength = NatFloat.createUniform(0.5f, 0.2f) };
    readonly GameSmokeParticles smoke = new() { LifeLength = NatFloat.createUniform(6f, 2f), GravityEffect = NatFloat.createUniform(-0.02f, 0) };

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Client) RegisterGameTickListener(OnClientTick50ms, 50);
    }

    void OnClientTick50ms(float dt)
    {
        if (!IsBurning) return;
        var rand = Api.World.Rand;
        for (int j = 0; j < 10; j++)
        {
            if (j == 9)
            {
                smoke.basePos.Set(Pos.X + 0.3 + rand.NextDouble() * 0.4, Pos.Y + 3.0, Pos.Z + 0.3 + rand.NextDouble() * 0.4);
                smoke.Velocity[0] = NatFloat.createUniform((float)(rand.NextDouble() - 0.5) * 0.1f, 0.05f);
                smoke.Velocity[1] = NatFloat.createUniform(0.3f + (float)rand.NextDouble() * 0.1f, 0.05f);
                smoke.Velocity[2] = NatFloat.createUniform((float)(rand.NextDouble() - 0.5) * 0.1f, 0.05f);
                smoke.Size = NatFloat.createUniform(0.5f + (float)rand.NextDouble() * 0.5f, 0.2f);
                Api.World.SpawnParticles(smoke);
            }
            else
            {
                fire.basePos.Set(Pos.X + 0.1 + j * 0.1, Pos.Y + 0.2, Pos.Z + 0.5);
                Api.World.SpawnParticles(fire);
            }
        }
    }
}

/// <summary>A stone coffin ("StoneCoffin"): six flames and two smoke puffs every 50 ms while it burns.</summary>
public class BlockEntityStoneCoffin : BlockEntity
{
    public bool IsBurning = true;
    readonly GameFireParticles fire = new() { LifeLength = NatFloat.createUniform(0.5f, 0.2f) };
    readonly GameSmokeParticles smoke = new() { LifeLength = NatFloat.createUniform(6f, 2f), GravityEffect = NatFloat.createUniform(-0.02f, 0) };

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Client) RegisterGameTickListener(onClientTick50ms, 50);
    }

    void onClientTick50ms(float dt)
    {
        if (!IsBurning) return;
        var rand = Api.World.Rand;
        for (int j = 0; j < 8; j++)
        {
            if (j >= 6)
            {
                smoke.basePos.Set(Pos.X + 0.2 + rand.NextDouble() * 0.6, Pos.Y + 1.0, Pos.Z + 0.2 + rand.NextDouble() * 0.6);
                smoke.Velocity[0] = NatFloat.createUniform((float)(rand.NextDouble() - 0.5) * 0.1f, 0.05f);
                smoke.Velocity[1] = NatFloat.createUniform(0.3f + (float)rand.NextDouble() * 0.1f, 0.05f);
                smoke.Velocity[2] = NatFloat.createUniform((float)(rand.NextDouble() - 0.5) * 0.1f, 0.05f);
                smoke.Size = NatFloat.createUniform(0.5f + (float)rand.NextDouble() * 0.5f, 0.2f);
                Api.World.SpawnParticles(smoke);
            }
            else
            {
                fire.basePos.Set(Pos.X + 0.2 + j * 0.1, Pos.Y + 0.5, Pos.Z + 0.5);
                Api.World.SpawnParticles(fire);
            }
        }
    }
}
