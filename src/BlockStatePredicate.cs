/*
 * Builds a condition delegate for a block entity. An empty attribute is always true, and a torch
 * holder's "Filled" is read from its current block at each call. Any other attribute becomes a
 * reflective bool getter, which is null when no bool member of that name exists.
 */
using System;
using Vintagestory.GameContent;

namespace RealSmoke;

// Vanilla torch holders expose occupancy only as 'empty'/'filled' block variants —
// there is no entity-side field.
public static class BlockStatePredicate
{
    private const string TorchHolderFilled = "Filled";

    public static Func<bool> Create(object target, string attribute)
    {
        if (string.IsNullOrEmpty(attribute))
        {
            return static () => true;
        }
        if (target is BlockEntityTorchHolder && attribute == TorchHolderFilled)
        {
            return () => target is BlockEntityTorchHolder { Block: BlockTorchHolder { Empty: false } };
        }
        return ReflectionHelper.CreateGetter<bool>(target, attribute);
    }
}
