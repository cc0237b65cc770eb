// Stand-in for the game's content (Vintage Story is not available here): the block entity classes and behaviours the mod names.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>Called for a stack a cooling block cools.</summary>
public delegate void OnStackToCool(ItemSlot slot, Vec3d pos, float targettemp, bool sizzle);

/// <summary>A block entity made only to carry behaviours ("entityClass": "Generic").</summary>
public class BlockEntityGeneric : BlockEntity { }

public class BlockEntityPitKiln : BlockEntity { }

public class BlockEntityTorchHolder : BlockEntity { }

/// <summary>A fire ("Burning"). Nothing lights fires by hand here: a placed one burns until KillFire.</summary>
public class BEBehaviorBurning : BlockEntityBehavior
{
    public bool IsBurning = true;

    public BEBehaviorBurning(BlockEntity blockentity) : base(blockentity) { }

    public void KillFire(bool consumeFuel) => IsBurning = false;
}
