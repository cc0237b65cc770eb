using System;
using Vintagestory.GameContent;

namespace RealSmoke;

/// <summary>
/// Compiles the configured block-state predicates. Most use their reflection
/// getter; torch holders are ruled here by their block rather than by name alone.
/// </summary>
public static class BlockStatePredicate
{
   private const string TorchHolderFilled = "Filled";

   /// <summary>
   /// Returns the configured predicate. An empty attribute always holds.
   /// </summary>
   public static Func<bool> Create(object target, string attribute)
   {
      if (string.IsNullOrEmpty(attribute))
         return () => true;

      if (target is BlockEntityTorchHolder torchHolder && attribute == TorchHolderFilled)
      {
         // The torch holder's Block is read on every call, so the predicate follows block swaps
         // between filled and empty.
         return () =>
         {
            return torchHolder.Block is BlockTorchHolder block && !block.Empty;
         };
      }

      return ReflectionHelper.CreateGetter<bool>(target, attribute);
   }
}
